// Stand-in for Android.Graphics.Paint (Mono.Android): the app only names its namespace or the type itself, with no member.
using System;

namespace Android.Graphics
{
	public class Paint : Java.Lang.Object
	{
	}
}
