// Stand-in for Xamarin.Essentials.Geolocation (Xamarin.Essentials): the device's position. This machine has no
// GPS: the device (or a test) sets DeviceLocation; while it is null there is no fix and the answer is null.
using System;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
	public static class Geolocation
	{
		// where the device is now, given by the device; null when it has no fix
		public static Location DeviceLocation;

		public static Task<Location> GetLocationAsync()
		{
			var here = DeviceLocation;
			return Task.FromResult(here == null ? null : new Location(here.Latitude, here.Longitude));
		}
	}
}
