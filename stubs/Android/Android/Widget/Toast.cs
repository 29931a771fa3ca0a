// Stand-in for Android.Widget.Toast (Mono.Android): a short message; the host keeps its text for the device to print.
using System;
using Android.App;
using Android.Content;

namespace Android.Widget
{
	public class Toast : Java.Lang.Object
	{
		readonly string text;

		Toast(string text)
		{
			this.text = text;
		}

		public static Toast MakeText(Context context, string text, ToastLength duration)
		{
			return new Toast(text);
		}

		public static Toast MakeText(Context context, int resId, ToastLength duration)
		{
			return new Toast(context.GetString(resId));
		}

		public virtual void Show()
		{
			if (Host.IsUiThread)
				Host.Toasts.Add(text);
			else
				Host.Post(() => Host.Toasts.Add(text));
		}
	}
}
