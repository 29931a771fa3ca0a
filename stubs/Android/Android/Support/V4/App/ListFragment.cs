// Stand-in for Android.Support.V4.App.ListFragment (Mono.Android): the support library's list fragment (the app only names it).
using System;

namespace Android.Support.V4.App
{
	public class ListFragment : Fragment
	{
	}
}
