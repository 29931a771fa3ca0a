// Stand-in for Android.Content.Res.Configuration (Mono.Android): the device configuration the app reads.
using System;

namespace Android.Content.Res
{
	public class Configuration : Java.Lang.Object
	{
		public int SmallestScreenWidthDp { get; set; }
	}
}
