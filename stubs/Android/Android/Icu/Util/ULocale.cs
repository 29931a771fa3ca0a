// Stand-in for Android.Icu.Util.ULocale (Mono.Android): the app only names its namespace or the type itself, with no member.
using System;

namespace Android.Icu.Util
{
	public sealed class ULocale : Java.Lang.Object
	{
	}
}
