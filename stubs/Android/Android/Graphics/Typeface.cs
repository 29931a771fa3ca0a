// Stand-in for Android.Graphics.Typeface (Mono.Android): a font family and style as a TextView keeps it.
using System;

namespace Android.Graphics
{
	public class Typeface : Java.Lang.Object
	{
		Typeface(TypefaceStyle style)
		{
			Style = style;
		}

		public static Typeface Default { get; } = new Typeface(TypefaceStyle.Normal);

		public TypefaceStyle Style { get; private set; }

		public static Typeface Create(Typeface family, TypefaceStyle style)
		{
			return new Typeface(style);
		}
	}
}
