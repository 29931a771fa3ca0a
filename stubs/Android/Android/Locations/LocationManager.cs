// Stand-in for Android.Locations.LocationManager (Mono.Android): this machine has no location provider.
using System;

namespace Android.Locations
{
	public class LocationManager : Java.Lang.Object
	{
		public const string PassiveProvider = "passive";

		// made by Context.GetSystemService(Context.LocationService)
		internal LocationManager()
		{
		}

		/// <summary>
		/// Ignores both arguments and is always null.
		/// </summary>
		public string GetBestProvider(Criteria criteria, bool enabledOnly)
		{
			return null;
		}
	}
}
