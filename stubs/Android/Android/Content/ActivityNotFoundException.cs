// Stand-in for Android.Content.ActivityNotFoundException (Mono.Android): no activity answers an Intent.
using System;

namespace Android.Content
{
	public class ActivityNotFoundException : Exception
	{
	}
}
