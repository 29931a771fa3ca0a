// Stand-in for Android's Android.Support.V4.App.FragmentActivity (Mono.Android), plain object for the device host.
using System;

namespace Android.Support.V4.App
{
	public class FragmentActivity : Android.App.Activity
	{
	}
}
