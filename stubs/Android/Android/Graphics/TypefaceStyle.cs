// Stand-in for Android.Graphics.TypefaceStyle (Mono.Android), written from the app's calls.
using System;

namespace Android.Graphics
{
	public enum TypefaceStyle
	{
		Normal = 0,
		Bold = 1
	}
}
