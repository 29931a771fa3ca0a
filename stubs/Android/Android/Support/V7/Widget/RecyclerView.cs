// Stand-in for Android.Support.V7.Widget.RecyclerView (Mono.Android): the app only names this namespace in using lines.
using System;

namespace Android.Support.V7.Widget
{
	internal class RecyclerView
	{
	}
}
