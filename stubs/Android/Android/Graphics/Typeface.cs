// Stand-in for Android.Graphics.Typeface (Mono.Android): a font family and style as a TextView keeps it.
using System;

namespace Android.Graphics
{
	public class Typeface : Java.Lang.Object
	{
	}
}
