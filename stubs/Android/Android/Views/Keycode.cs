// Stand-in for Android.Views.Keycode (Mono.Android): the keys the device can press.
using System;

namespace Android.Views
{
	public enum Keycode
	{
		Back = 4,
		Escape = 111
	}
}
