// Stand-in for Android.Support.V4.Graphics.Drawable.DrawableCompat (Mono.Android): the app only names this namespace in using lines.
using System;

namespace Android.Support.V4.Graphics.Drawable
{
	internal class DrawableCompat
	{
	}
}
