// Stand-in for Android.Telecom.TelecomManager (Mono.Android): the app only names its namespace or the type itself, with no member.
using System;

namespace Android.Telecom
{
	public class TelecomManager : Java.Lang.Object
	{
	}
}
