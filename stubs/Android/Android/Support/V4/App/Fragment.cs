// Stand-in for Android.Support.V4.App.Fragment (Mono.Android): the support library's fragment (the app only names it).
using System;

namespace Android.Support.V4.App
{
	public class Fragment : Java.Lang.Object
	{
	}
}
