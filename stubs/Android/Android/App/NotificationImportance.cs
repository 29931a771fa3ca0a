// Stand-in for Android.App.NotificationImportance (Mono.Android): how much a channel's notifications interrupt, with Android's values.
using System;

namespace Android.App
{
	public enum NotificationImportance
	{
		Default = 3
	}
}
