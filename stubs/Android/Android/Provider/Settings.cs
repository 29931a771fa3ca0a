// Stand-in for Android.Provider.Settings (Mono.Android): of the secure settings only the device's id (Host.AndroidId).
using System;
using Android.Content;

namespace Android.Provider
{
	public sealed class Settings : Java.Lang.Object
	{
		public sealed class Secure : Java.Lang.Object
		{
			public const string AndroidId = "android_id";

			public static string GetString(ContentResolver resolver, string name)
			{
				return name == AndroidId ? Android.App.Host.AndroidId : null;
			}
		}
	}
}
