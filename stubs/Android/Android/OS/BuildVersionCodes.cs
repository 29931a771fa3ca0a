// Stand-in for Android.OS.BuildVersionCodes (Mono.Android): Android versions the app compares with.
using System;

namespace Android.OS
{
	public enum BuildVersionCodes
	{
		M = 23
	}
}
