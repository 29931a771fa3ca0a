// Stand-in for Android.Text.Html (Mono.Android): the app only names its namespace or the type itself, with no member.
using System;

namespace Android.Text
{
	public class Html : Java.Lang.Object
	{
	}
}
