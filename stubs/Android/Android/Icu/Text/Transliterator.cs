// Stand-in for Android.Icu.Text.Transliterator (Mono.Android): the app only names its namespace or the type itself, with no member.
using System;

namespace Android.Icu.Text
{
	public abstract class Transliterator : Java.Lang.Object
	{
	}
}
