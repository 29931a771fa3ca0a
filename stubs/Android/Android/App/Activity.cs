// Stand-in for Android.App.Activity (Mono.Android): one screen; the host calls its lifecycle, its content view
// comes from the layout XML, and its dialogs and options menu are kept for the device to show and press.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;

namespace Android.App
{
	public class Activity : ContextThemeWrapper
	{
		internal enum Lifecycle
		{
			Created,
			Started,
			Resumed,
			Paused,
			Stopped,
			Destroyed
		}

		internal Lifecycle State;
		internal Activity Caller;
		internal int RequestCode = -1;
		internal Result ResultCode = Result.Canceled;
		internal Intent ResultData;
		internal readonly List<Tuple<int, Result, Intent>> PendingResults = new List<Tuple<int, Result, Intent>>();
		internal readonly List<Dialog> Dialogs = new List<Dialog>();
		internal Menu OptionsMenu;
		internal ViewGroup Content;
		bool backTracking;
		string title;
		ActionBar actionBar;
		FragmentManager fragmentManager;
		Window window;

		public Intent Intent { get; set; }

		public bool IsFinishing { get; internal set; }

		public Application Application
		{
			get { return Host.Application; }
		}

		public virtual LayoutInflater LayoutInflater
		{
			get { return LayoutInflater.From(this); }
		}

		public virtual MenuInflater MenuInflater
		{
			get { return new MenuInflater(); }
		}

		public virtual ActionBar ActionBar
		{
			get { return actionBar ?? (actionBar = new ActionBar(this)); }
		}

		public virtual FragmentManager FragmentManager
		{
			get { return fragmentManager ?? (fragmentManager = new FragmentManager(this)); }
		}

		// the fragment manager if the activity has used one
		internal FragmentManager Fragments
		{
			get { return fragmentManager; }
		}

		public virtual Window Window
		{
			get { return window ?? (window = new Window(this)); }
		}

		public virtual IWindowManager WindowManager
		{
			get { return new DeviceWindowManager(); }
		}

		public string Title
		{
			get { return title; }
			set { title = value; }
		}

		public void SetTitle(int titleId)
		{
			title = GetString(titleId);
		}

		/// <summary>
		/// OnCreate through OnDestroy do nothing here, so an override of one that skips its base
		/// call goes unnoticed, while Android throws SuperNotCalledException for that.
		/// </summary>
		protected internal virtual void OnCreate(Bundle savedInstanceState)
		{
		}

		protected internal virtual void OnStart()
		{
		}

		protected internal virtual void OnRestart()
		{
		}

		protected internal virtual void OnResume()
		{
		}

		protected internal virtual void OnPause()
		{
		}

		protected internal virtual void OnStop()
		{
		}

		protected internal virtual void OnDestroy()
		{
		}

		protected internal virtual void OnNewIntent(Intent intent)
		{
		}

		protected internal virtual void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
		{
		}

		protected internal virtual void OnSaveInstanceState(Bundle outState)
		{
		}

		public virtual bool OnCreateOptionsMenu(IMenu menu)
		{
			return true;
		}

		public virtual bool OnPrepareOptionsMenu(IMenu menu)
		{
			return true;
		}

		public virtual bool OnOptionsItemSelected(IMenuItem item)
		{
			return false;
		}

		public virtual bool OnMenuOpened(int featureId, IMenu menu)
		{
			return true;
		}

		public virtual void InvalidateOptionsMenu()
		{
			OptionsMenu = null;
			Host.Post(MakeOptionsMenu);
		}

		// the action bar asks for the menu when it is next drawn
		internal void MakeOptionsMenu()
		{
			if (State == Lifecycle.Resumed)
				GetOptionsMenu();
		}

		internal Menu GetOptionsMenu()
		{
			if (OptionsMenu == null)
			{
				var menu = new Menu();
				if (OnCreateOptionsMenu(menu) && OnPrepareOptionsMenu(menu))
					OptionsMenu = menu;
				else
					OptionsMenu = new Menu();
			}
			return OptionsMenu;
		}

		// Back arrives as a key down then a key up; back presses Back unless the app took the key down.
		public virtual bool OnKeyDown([GeneratedEnum] Keycode keyCode, KeyEvent e)
		{
			if (keyCode == Keycode.Back)
			{
				backTracking = true;
				return true;
			}
			return false;
		}

		internal bool OnKeyUp(Keycode keyCode, KeyEvent e)
		{
			if (keyCode == Keycode.Back && backTracking)
			{
				backTracking = false;
				OnBackPressed();
				return true;
			}
			return false;
		}

		public virtual void OnBackPressed()
		{
			Finish();
		}

		public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
		{
		}

		public virtual void SetContentView(int layoutResID)
		{
			SetContentView(LayoutInflater.Inflate(layoutResID, null));
		}

		public virtual void SetContentView(View view)
		{
			Content = new Android.Widget.FrameLayout(this);
			Content.AddView(view);
		}

		public virtual View FindViewById(int id)
		{
			return Content != null ? Content.FindViewById(id) : null;
		}

		public T FindViewById<T>(int id) where T : View
		{
			return (T)FindViewById(id);
		}

		public void RunOnUiThread(Action action)
		{
			if (Host.IsUiThread)
				action();
			else
				Host.Post(action);
		}

		/// <summary>
		/// Always true here whatever the feature, while Android's asks the window, which can refuse
		/// it or throw once content is set.
		/// </summary>
		public virtual bool RequestWindowFeature([GeneratedEnum] WindowFeatures featureId)
		{
			return true;
		}

		public override void StartActivity(Intent intent)
		{
			StartActivityForResult(intent, -1);
		}

		// the last intent's activity comes on top, the others under it in their order
		public void StartActivities(Intent[] intents)
		{
			foreach (var intent in intents)
				StartActivity(intent);
		}

		public virtual void StartActivityForResult(Intent intent, int requestCode)
		{
			Host.Post(() => ActivityStack.Launch(intent, this, requestCode));
		}

		public void SetResult([GeneratedEnum] Result resultCode)
		{
			ResultCode = resultCode;
			ResultData = null;
		}

		public void SetResult([GeneratedEnum] Result resultCode, Intent data)
		{
			ResultCode = resultCode;
			ResultData = data;
		}

		public virtual void Finish()
		{
			if (IsFinishing)
				return;
			IsFinishing = true;
			if (State != Lifecycle.Created)
				Host.Post(() => ActivityStack.Finish(this));
		}

		// finishes this activity and every one below it
		public virtual void FinishAffinity()
		{
			foreach (var activity in Host.Stack.ToArray())
				activity.Finish();
		}
	}
}
