// Stand-in for Android.Views.KeyEvent (Mono.Android): one key press handed to OnKeyDown.
using System;

namespace Android.Views
{
	public class KeyEvent : Java.Lang.Object
	{
		public KeyEvent(KeyEventActions action, Keycode code)
		{
		}
	}
}
