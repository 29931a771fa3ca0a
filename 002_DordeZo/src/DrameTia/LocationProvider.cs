using System;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace DrameTia
{
	// where the device is, and where a client is
	public static class LocationProvider
	{
		// null while the device has no fix
		public static Task<Location> GetCurrentLocation()
		{
			return Geolocation.GetLocationAsync();
		}

		// the place the company keeps for the client; null when it keeps none
		public static Task<Location> GetClientLocation(Client client)
		{
			if (client.Latitude == 0 && client.Longitude == 0)
				return Task.FromResult<Location>(null);
			return Task.FromResult(new Location(client.Latitude, client.Longitude));
		}
	}
}
