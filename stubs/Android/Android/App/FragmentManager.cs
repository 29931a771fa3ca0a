// Stand-in for Android.App.FragmentManager (Mono.Android): the fragments of an activity and the containers they sit in.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Views;

namespace Android.App
{
	public class FragmentManager : Java.Lang.Object
	{
		internal readonly Activity Activity;
		readonly List<KeyValuePair<int, Fragment>> added = new List<KeyValuePair<int, Fragment>>();

		internal readonly List<Action> Pending = new List<Action>();

		internal FragmentManager(Activity activity)
		{
			Activity = activity;
		}

		public Fragment FindFragmentById(int id)
		{
			return added.Where(f => f.Key == id).Select(f => f.Value).LastOrDefault();
		}

		internal FragmentTransaction BeginTransaction()
		{
			return new FragmentTransaction(this);
		}

		// Adding runs the fragment's lifecycle up to the activity's and puts its view into the container.
		internal void Add(int containerViewId, Fragment fragment)
		{
			added.Add(new KeyValuePair<int, Fragment>(containerViewId, fragment));
			fragment.Activity = Activity;
			fragment.OnCreate(null);
			var container = Activity.FindViewById(containerViewId) as ViewGroup;
			fragment.View = fragment.OnCreateView(LayoutInflater.From(Activity), container, null);
			// A missing container leaves the view unattached in this stub, while Android throws
			// IllegalArgumentException when no view has the container id.
			if (fragment.View != null && container != null)
				container.AddView(fragment.View);
			if (Activity.State == Activity.Lifecycle.Resumed)
				Resume(fragment);
		}

		internal void Remove(Fragment fragment)
		{
			if (added.RemoveAll(f => f.Value == fragment) == 0)
				return;
			Pause(fragment);
			if (fragment.View != null && fragment.View.Parent != null)
				fragment.View.Parent.RemoveView(fragment.View);
			fragment.OnDestroy();
			fragment.View = null;
		}

		internal void ExecutePending()
		{
			while (Pending.Count > 0)
			{
				var step = Pending[0];
				Pending.RemoveAt(0);
				step();
			}
		}

		internal void RemoveAll()
		{
			foreach (var f in added.ToList())
				Remove(f.Value);
		}

		internal void Resume()
		{
			foreach (var f in added.ToList())
				Resume(f.Value);
		}

		internal void Pause()
		{
			foreach (var f in added.ToList())
				Pause(f.Value);
		}

		static void Resume(Fragment fragment)
		{
			if (fragment.Resumed)
				return;
			fragment.Resumed = true;
			fragment.OnResume();
		}

		static void Pause(Fragment fragment)
		{
			if (!fragment.Resumed)
				return;
			fragment.Resumed = false;
			fragment.OnPause();
		}
	}
}
