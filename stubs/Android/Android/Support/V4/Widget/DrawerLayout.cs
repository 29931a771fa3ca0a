// Stand-in for Android.Support.V4.Widget.DrawerLayout (Mono.Android): the app only names this namespace in using lines.
using System;

namespace Android.Support.V4.Widget
{
	internal class DrawerLayout
	{
	}
}
