// Stand-in for Android.Content.IntentFilter (Mono.Android): the actions a BroadcastReceiver listens to.
using System;
using System.Collections.Generic;

namespace Android.Content
{
	public class IntentFilter : Java.Lang.Object
	{
		readonly List<string> actions = new List<string>();

		public IntentFilter(string action)
		{
			actions.Add(action);
		}

		internal bool Matches(Intent intent)
		{
			return intent.Action != null && actions.Contains(intent.Action);
		}
	}
}
