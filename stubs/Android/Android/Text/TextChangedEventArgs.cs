// Stand-in for Android.Text.TextChangedEventArgs (Mono.Android): what TextView.TextChanged tells.
using System;

namespace Android.Text
{
	public class TextChangedEventArgs : EventArgs
	{
	}
}
