// Stand-in for Android.Webkit.MimeTypeMap (Mono.Android): the app only names its namespace or the type itself, with no member.
using System;

namespace Android.Webkit
{
	public sealed class MimeTypeMap : Java.Lang.Object
	{
	}
}
