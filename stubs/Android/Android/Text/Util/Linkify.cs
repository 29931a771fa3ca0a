// Stand-in for Android.Text.Util.Linkify (Mono.Android): the app only names its namespace or the type itself, with no member.
using System;

namespace Android.Text.Util
{
	public class Linkify : Java.Lang.Object
	{
	}
}
