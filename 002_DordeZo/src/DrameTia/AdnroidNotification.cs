/*
 * Creates the notification channel the app's notifications are posted to, named after the app, at
 * default importance.
 */
using System;
using Android.App;
using Android.Content;

namespace DrameTia
{
	// the channel the app's notifications (the company's push messages) come through
	public static class AdnroidNotification
	{
		const string ChannelId = "elmetro_notifications";

		public static void CreateNotificationChannel()
		{
			// The channel's user-visible name is the app's name.
			var channel = new NotificationChannel(ChannelId, Application.Context.GetString(Resource.String.app_name), NotificationImportance.Default);
			var manager = (NotificationManager)Application.Context.GetSystemService(Context.NotificationService);
			manager.CreateNotificationChannel(channel);
		}
	}
}
