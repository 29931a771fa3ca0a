// Stand-in for Android.Graphics.Text.LineBreaker (Mono.Android): the app only names its namespace or the type itself, with no member.
using System;

namespace Android.Graphics.Text
{
	public class LineBreaker : Java.Lang.Object
	{
	}
}
