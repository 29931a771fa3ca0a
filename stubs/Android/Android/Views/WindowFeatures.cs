// Stand-in for Android.Views.WindowFeatures (Mono.Android): window decorations an activity asks for.
using System;

namespace Android.Views
{
	public enum WindowFeatures
	{
		NoTitle = 1,
		ActionBar = 8
	}
}
