// Stand-in for Android.Views.WindowManagerFlags (Mono.Android): window flags.
using System;

namespace Android.Views
{
	[Flags]
	public enum WindowManagerFlags
	{
		Fullscreen = 1024
	}
}
