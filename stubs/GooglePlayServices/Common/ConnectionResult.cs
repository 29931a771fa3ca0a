// Stand-in for Android.Gms.Common (Xamarin.GooglePlayServices.Basement): AddClientActivityNew imports the namespace
// and calls nothing of it; the one class here is ConnectionResult with Success, what Google Play services answer when
// they are there and up to date.
using System;

namespace Android.Gms.Common
{
	public class ConnectionResult : Java.Lang.Object
	{
		public const int Success = 0;
	}
}
