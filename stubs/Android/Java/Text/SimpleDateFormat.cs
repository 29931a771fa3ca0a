// Stand-in for Java.Text.SimpleDateFormat (Mono.Android): the app only names its namespace or the type itself, with no member.
using System;

namespace Java.Text
{
	public class SimpleDateFormat : Java.Lang.Object
	{
	}
}
