// Stand-in for Android.Content.ActivityFlags (Mono.Android): flags of an Intent that starts an activity.
using System;

namespace Android.Content
{
	[Flags]
	public enum ActivityFlags
	{
		NoHistory = 1073741824,
		ClearTop = 67108864
	}
}
