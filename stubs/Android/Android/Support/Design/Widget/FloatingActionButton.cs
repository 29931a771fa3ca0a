// Stand-in for Android.Support.Design.Widget.FloatingActionButton (Mono.Android): the app only names this namespace in using lines.
using System;

namespace Android.Support.Design.Widget
{
	internal class FloatingActionButton
	{
	}
}
