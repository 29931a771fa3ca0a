// Stand-in for Android.Text.Style.StyleSpan (Mono.Android): the app only names its namespace or the type itself, with no member.
using System;

namespace Android.Text.Style
{
	public class StyleSpan : Java.Lang.Object
	{
	}
}
