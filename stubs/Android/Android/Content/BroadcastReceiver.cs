// Stand-in for Android.Content.BroadcastReceiver (Mono.Android): receives broadcast Intents on the UI thread.
using System;

namespace Android.Content
{
	public abstract class BroadcastReceiver : Java.Lang.Object
	{
		public abstract void OnReceive(Context context, Intent intent);
	}
}
