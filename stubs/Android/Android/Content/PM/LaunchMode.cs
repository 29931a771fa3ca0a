// Stand-in for Android.Content.PM.LaunchMode (Mono.Android): how an activity is started (see ActivityStack).
using System;

namespace Android.Content.PM
{
	public enum LaunchMode
	{
		Multiple = 0,
		SingleTop = 1,
		SingleTask = 2,
		SingleInstance = 3
	}
}
