// Stand-in for Android.Preferences.PreferenceManager (Mono.Android): the app's default preferences are
// the shared preferences named after its package, as on Android.
using System;
using Android.Content;

namespace Android.Preferences
{
	public class PreferenceManager : Java.Lang.Object
	{
		public static ISharedPreferences GetDefaultSharedPreferences(Context context)
		{
			return context.GetSharedPreferences(context.PackageName + "_preferences", FileCreationMode.Private);
		}
	}
}
