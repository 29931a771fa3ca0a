// Stand-in for Android.App.ActionBarNavigationMode (Mono.Android): how the action bar navigates.
using System;

namespace Android.App
{
	public enum ActionBarNavigationMode
	{
		Standard = 0,
		Tabs = 2
	}
}
