// Stand-in for Android.App.FragmentTransaction (Mono.Android): adds and removes fragments when committed.
using System;
using System.Collections.Generic;

namespace Android.App
{
	public class FragmentTransaction : Java.Lang.Object
	{
		readonly FragmentManager manager;
		readonly List<Action> steps = new List<Action>();

		internal FragmentTransaction(FragmentManager manager)
		{
			this.manager = manager;
		}

		public FragmentTransaction Add(int containerViewId, Fragment fragment)
		{
			steps.Add(() => manager.Add(containerViewId, fragment));
			return this;
		}

		public FragmentTransaction Remove(Fragment fragment)
		{
			steps.Add(() => manager.Remove(fragment));
			return this;
		}

		// runs when the activity starts, or next on the UI thread, as on Android
		internal int Commit()
		{
			manager.Pending.AddRange(steps);
			steps.Clear();
			Host.Post(manager.ExecutePending);
			return 0;
		}
	}
}
