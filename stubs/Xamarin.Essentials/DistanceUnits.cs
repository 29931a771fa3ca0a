// Stand-in for Xamarin.Essentials.DistanceUnits (Xamarin.Essentials): the unit Location.CalculateDistance answers in.
using System;

namespace Xamarin.Essentials
{
	public enum DistanceUnits
	{
		Kilometers,
		Miles
	}
}
