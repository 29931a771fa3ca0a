// Stand-in for Android.Provider.Settings (Mono.Android): this machine has none of the secure settings the app reads.
using System;
using Android.Content;

namespace Android.Provider
{
	public sealed class Settings : Java.Lang.Object
	{
		public sealed class Secure : Java.Lang.Object
		{
			public static string GetString(ContentResolver resolver, string name)
			{
				return null;
			}
		}
	}
}
