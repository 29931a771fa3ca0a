// Stand-in for Android.App.Dialog (Mono.Android): a window over the current screen; while showing, the host keeps it on its activity for the device to show and press.
using System;
using Android.Content;
using Android.Views;

namespace Android.App
{
	public class Dialog : Java.Lang.Object, IDialogInterface
	{
		bool cancelable = true;
		Window window;
		Activity owner;

		public Dialog(Context context)
		{
			Context = context;
		}

		public Context Context { get; private set; }

		internal string TitleText;

		internal View ContentView;

		internal bool Cancelable
		{
			get { return cancelable; }
		}

		public bool IsShowing { get; private set; }

		public Window Window
		{
			get { return window ?? (window = new Window(Context)); }
		}

		public event EventHandler DismissEvent;

		public virtual void SetCancelable(bool flag)
		{
			cancelable = flag;
		}

		/// <summary>
		/// Empty in this stub, while Android's Dialog closes its options menu panel.
		/// </summary>
		public virtual void CloseOptionsMenu()
		{
		}

		public virtual void Show()
		{
			if (IsShowing && owner != null && owner.Dialogs.Contains(this))
				return;
			owner = Context as Activity ?? Host.Current;
			IsShowing = true;
			if (owner != null)
				owner.Dialogs.Add(this);
		}

		public virtual void Hide()
		{
			if (owner != null)
				owner.Dialogs.Remove(this);
		}

		public virtual void Dismiss()
		{
			if (!IsShowing)
				return;
			IsShowing = false;
			if (owner != null)
				owner.Dialogs.Remove(this);
			var handler = DismissEvent;
			if (handler != null)
				handler(this, EventArgs.Empty);
		}

		public virtual void Cancel()
		{
			Dismiss();
		}
	}
}
