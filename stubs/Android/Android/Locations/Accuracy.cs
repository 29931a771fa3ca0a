// Stand-in for Android.Locations.Accuracy (Mono.Android), written from the app's calls.
using System;

namespace Android.Locations
{
	public enum Accuracy
	{
		Fine = 1,
		Coarse = 2
	}
}
