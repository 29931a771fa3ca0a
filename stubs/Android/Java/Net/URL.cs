// Stand-in for Java.Net.URL (Mono.Android): the app only names its namespace or the type itself, with no member.
using System;

namespace Java.Net
{
	public sealed class URL : Java.Lang.Object
	{
	}
}
