// Stand-in for Android.Views.Window (Mono.Android): an activity's or dialog's window; its keyboard mode and flags change nothing on the device.
using System;
using Android.Content;

namespace Android.Views
{
	public class Window : Java.Lang.Object
	{
		internal Window(Context context)
		{
		}

		public virtual void SetSoftInputMode([Android.Runtime.GeneratedEnum] SoftInput mode)
		{
		}

		public virtual void SetFlags([Android.Runtime.GeneratedEnum] WindowManagerFlags flags, [Android.Runtime.GeneratedEnum] WindowManagerFlags mask)
		{
		}
	}
}
