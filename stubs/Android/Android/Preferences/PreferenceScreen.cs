// Stand-in for Android.Preferences.PreferenceScreen (Mono.Android): the app only names its namespace or the type itself, with no member.
using System;

namespace Android.Preferences
{
	public sealed class PreferenceScreen : Java.Lang.Object
	{
	}
}
