// Stand-in for Android's Android.Support.V7.App.AppCompatActivity (Mono.Android), plain object for the device host.
using System;

namespace Android.Support.V7.App
{
	public class AppCompatActivity : Android.Support.V4.App.FragmentActivity
	{
	}
}
