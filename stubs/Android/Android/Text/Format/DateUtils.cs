// Stand-in for Android.Text.Format.DateUtils (Mono.Android): the app only names its namespace or the type itself, with no member.
using System;

namespace Android.Text.Format
{
	public class DateUtils : Java.Lang.Object
	{
	}
}
