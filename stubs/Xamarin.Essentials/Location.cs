// Stand-in for Xamarin.Essentials.Location (Xamarin.Essentials): a point on the earth, and the great-circle
// distance between two of them (haversine over the mean earth radius).
using System;

namespace Xamarin.Essentials
{
	public class Location
	{
		const double EarthRadiusKilometers = 6371;

		const double MilesPerKilometer = 0.621371192237334;

		public Location(double latitude, double longitude)
		{
			Latitude = latitude;
			Longitude = longitude;
		}

		public double Latitude { get; set; }

		public double Longitude { get; set; }

		public static double CalculateDistance(Location locationStart, Location locationEnd, DistanceUnits units)
		{
			double lat1 = Radians(locationStart.Latitude);
			double lat2 = Radians(locationEnd.Latitude);
			double dLat = lat2 - lat1;
			double dLon = Radians(locationEnd.Longitude - locationStart.Longitude);

			double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) + Math.Cos(lat1) * Math.Cos(lat2) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
			double kilometers = EarthRadiusKilometers * 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));

			return units == DistanceUnits.Miles ? kilometers * MilesPerKilometer : kilometers;
		}

		static double Radians(double degrees)
		{
			return degrees * Math.PI / 180;
		}
	}
}
