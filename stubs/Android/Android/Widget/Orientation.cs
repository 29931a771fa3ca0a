// Stand-in for Android.Widget.Orientation (Mono.Android): a LinearLayout's direction.
using System;

namespace Android.Widget
{
	public enum Orientation
	{
		Horizontal = 0,
		Vertical = 1
	}
}
