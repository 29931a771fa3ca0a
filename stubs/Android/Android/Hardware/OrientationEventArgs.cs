// Stand-in for Android.Hardware.OrientationEventArgs (Mono.Android): the app only names its namespace or the type itself, with no member.
using System;

namespace Android.Hardware
{
	public class OrientationEventArgs : EventArgs
	{
	}
}
