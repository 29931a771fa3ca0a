// Stand-in for Android.App.NotificationChannel (Mono.Android): a kind of notification the app posts, which the user can turn off.
using System;

namespace Android.App
{
	public class NotificationChannel : Java.Lang.Object
	{
		public NotificationChannel(string id, string name, NotificationImportance importance)
		{
			Id = id;
		}

		public string Id { get; private set; }
	}
}
