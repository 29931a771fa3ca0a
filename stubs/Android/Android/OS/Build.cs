// Stand-in for Android.OS.Build (Mono.Android): the device's make and Android version.
using System;

namespace Android.OS
{
	public static class Build
	{
		public const string Model = "DordeZo console device";
		public const string Manufacturer = "DordeZo";

		public static class VERSION
		{
			// Android 9
			public static BuildVersionCodes SdkInt
			{
				get { return (BuildVersionCodes)28; }
			}

			public const string Release = "9";
		}
	}
}
