// Stand-in for Android.App.ProgressDialog (Mono.Android): a "please wait" dialog; while one shows, the host waits for the app's background work.
using System;
using Android.Content;

namespace Android.App
{
	public class ProgressDialog : AlertDialog
	{
		public ProgressDialog(Context context) : base(context)
		{
		}

		public static ProgressDialog Show(Context context, string title, string message, bool indeterminate)
		{
			return Show(context, title, message, indeterminate, false);
		}

		public static ProgressDialog Show(Context context, string title, string message, bool indeterminate, bool cancelable)
		{
			var dialog = new ProgressDialog(context);
			dialog.TitleText = title;
			dialog.Message = message;
			dialog.SetCancelable(cancelable);
			dialog.Show();
			return dialog;
		}
	}
}
