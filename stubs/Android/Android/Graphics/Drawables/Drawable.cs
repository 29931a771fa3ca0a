// Stand-in for Android.Graphics.Drawables.Drawable (Mono.Android), written from the app's calls.
using System;

namespace Android.Graphics.Drawables
{
	public abstract class Drawable : Java.Lang.Object
	{
	}
}
