// Stand-in for Android.Support.V4.View.ViewCompat (Mono.Android): the app only names this namespace in using lines.
using System;

namespace Android.Support.V4.View
{
	internal class ViewCompat
	{
	}
}
