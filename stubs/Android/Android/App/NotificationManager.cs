// Stand-in for Android.App.NotificationManager (Mono.Android): the system's notification service; it keeps the app's channels.
using System;
using System.Collections.Generic;

namespace Android.App
{
	public class NotificationManager : Java.Lang.Object
	{
		// one service for the app, as Android has, so the channels stay
		internal static readonly NotificationManager Instance = new NotificationManager();

		// by id: a channel made again with the same id takes the place of the first
		internal readonly Dictionary<string, NotificationChannel> Channels = new Dictionary<string, NotificationChannel>();

		NotificationManager()
		{
		}

		/// <summary>
		/// Replaces the whole channel. Android keeps the first channel's settings, updating mainly
		/// its name.
		/// </summary>
		public void CreateNotificationChannel(NotificationChannel channel)
		{
			lock (Channels)
				Channels[channel.Id] = channel;
		}
	}
}
