// Stand-in for Android.Util.TypedValue (Mono.Android), written from the app's calls.
using System;

namespace Android.Util
{
	public class TypedValue : Java.Lang.Object
	{
		// pixels stay pixels; the app converts no other unit
		public static float ApplyDimension(ComplexUnitType unit, float value, DisplayMetrics metrics)
		{
			return value;
		}
	}
}
