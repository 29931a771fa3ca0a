// Stand-in for Android.Graphics.Drawables.ColorDrawable (Mono.Android): a view background of one colour.
using System;

namespace Android.Graphics.Drawables
{
	public class ColorDrawable : Drawable
	{
		public Color Color { get; set; }
	}
}
