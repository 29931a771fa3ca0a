// Stand-in for Android.Gms.Tasks (Xamarin.GooglePlayServices.Tasks): BatchActivity imports the namespace and calls
// nothing of it; the listener a Google Play services task calls when it succeeds is the one thing here.
using System;

namespace Android.Gms.Tasks
{
	public interface IOnSuccessListener
	{
		void OnSuccess(Java.Lang.Object result);
	}
}
