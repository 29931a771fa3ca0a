// Stand-in for Android.Views.SoftInput (Mono.Android): how a window shows the on-screen keyboard (no keyboard here).
using System;

namespace Android.Views
{
	[Flags]
	public enum SoftInput
	{
		StateVisible = 4,
		StateAlwaysHidden = 3,
		StateAlwaysVisible = 5,
		AdjustResize = 16,
		AdjustPan = 32,
		IsVisible = 256
	}
}
