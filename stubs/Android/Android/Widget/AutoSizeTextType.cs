// Stand-in for Android.Widget.AutoSizeTextType (Mono.Android): whether a TextView sizes its text itself.
using System;

namespace Android.Widget
{
	public enum AutoSizeTextType
	{
		None = 0,
		Uniform = 1
	}
}
