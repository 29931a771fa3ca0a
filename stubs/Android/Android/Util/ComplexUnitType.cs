// Stand-in for Android.Util.ComplexUnitType (Mono.Android), written from the app's calls.
using System;

namespace Android.Util
{
	public enum ComplexUnitType
	{
		Px = 0
	}
}
