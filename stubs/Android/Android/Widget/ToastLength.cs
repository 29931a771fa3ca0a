// Stand-in for Android.Widget.ToastLength (Mono.Android): how long a toast shows.
using System;

namespace Android.Widget
{
	public enum ToastLength
	{
		Short = 0,
		Long = 1
	}
}
