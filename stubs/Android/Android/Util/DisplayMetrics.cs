// Stand-in for Android.Util.DisplayMetrics (Mono.Android): the size and density of the screen, filled by Display.GetMetrics.
using System;

namespace Android.Util
{
	public class DisplayMetrics : Java.Lang.Object
	{
		public float Density { get; set; }

		public int HeightPixels { get; set; }

		public int WidthPixels { get; set; }

		public float Xdpi { get; set; }
	}
}
