// Stand-in for Android.Telephony.TelephonyManager (Mono.Android): the app only names its namespace or the type itself, with no member.
using System;

namespace Android.Telephony
{
	public class TelephonyManager : Java.Lang.Object
	{
	}
}
