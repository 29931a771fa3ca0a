// Stand-in for Android.Locations.Power (Mono.Android), written from the app's calls.
using System;

namespace Android.Locations
{
	public enum Power
	{
		Medium = 2
	}
}
