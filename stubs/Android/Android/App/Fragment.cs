// Stand-in for Android.App.Fragment (Mono.Android): a part of a screen with its own view and lifecycle, added to a container view by a FragmentTransaction.
using System;
using Android.Content;
using Android.Content.Res;
using Android.OS;
using Android.Views;

namespace Android.App
{
	public class Fragment : Java.Lang.Object
	{
		internal bool Resumed;

		public Activity Activity { get; internal set; }

		public View View { get; internal set; }

		public Resources Resources
		{
			get { return Activity.Resources; }
		}

		public FragmentManager FragmentManager
		{
			get { return Activity != null ? Activity.FragmentManager : null; }
		}

		public string GetString(int resId)
		{
			return Activity.GetString(resId);
		}

		public void StartActivity(Intent intent)
		{
			Activity.StartActivity(intent);
		}

		public virtual void OnCreate(Bundle savedInstanceState)
		{
		}

		public virtual View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			return null;
		}

		public virtual void OnResume()
		{
		}

		public virtual void OnPause()
		{
		}

		public virtual void OnDestroy()
		{
		}

		public virtual void OnLowMemory()
		{
		}
	}
}
