// Stand-in for Android.Widget.PopupMenu (Mono.Android): a pop-up menu (the app only names it in a using alias).
using System;

namespace Android.Widget
{
	public class PopupMenu : Java.Lang.Object
	{
	}
}
