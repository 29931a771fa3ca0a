// Stand-in for Android.Support.V4.App.ActivityCompat (Mono.Android): asks for permissions; the device grants them all.
using System;
using System.Linq;
using Android.App;
using Android.Content.PM;

namespace Android.Support.V4.App
{
	public class ActivityCompat : Java.Lang.Object
	{
		public static void RequestPermissions(Activity activity, string[] permissions, int requestCode)
		{
			Host.Post(() => activity.OnRequestPermissionsResult(requestCode, permissions, permissions.Select(p => Permission.Granted).ToArray()));
		}
	}
}
