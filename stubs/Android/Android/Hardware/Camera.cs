// Stand-in for Android.Hardware.Camera (Mono.Android): the app only names its namespace or the type itself, with no member.
using System;

namespace Android.Hardware
{
	public class Camera : Java.Lang.Object
	{
	}
}
