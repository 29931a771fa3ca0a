// Stand-in for Android.InputMethodServices.Keyboard (Mono.Android): the app only names its namespace or the type itself, with no member.
using System;

namespace Android.InputMethodServices
{
	public class Keyboard : Java.Lang.Object
	{
	}
}
