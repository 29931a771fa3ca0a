// Stand-in for Android's activity manager (not an Android type): starts the activity an Intent names, keeps the
// back stack and calls the lifecycle in Android's order (pause the old one, create/start/resume the new, stop the old).
using System;
using System.Linq;
using System.Reflection;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;

namespace Android.App
{
	internal static class ActivityStack
	{
		internal static Type Resolve(Intent intent)
		{
			if (intent.ActivityType != null)
				return intent.ActivityType;
			string name = intent.Component != null ? intent.Component.ClassName : null;
			foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
			{
				Type[] types;
				try
				{
					types = asm.GetTypes();
				}
				catch (ReflectionTypeLoadException e)
				{
					types = e.Types.Where(t => t != null).ToArray();
				}
				foreach (var t in types.Where(t => typeof(Activity).IsAssignableFrom(t) && !t.IsAbstract))
				{
					if (name != null && (t.FullName == name || t.Name == name))
						return t;
					// Only the action is matched here; categories, data and type are ignored,
					// while Android also needs each of the Intent's categories and its data to
					// match the filter.
					if (name == null && intent.Action != null && t.GetCustomAttributes<IntentFilterAttribute>().Any(f => f.Actions.Contains(intent.Action)))
						return t;
				}
			}
			return null;
		}

		static LaunchMode ModeOf(Type type)
		{
			var attribute = type.GetCustomAttribute<ActivityAttribute>();
			return attribute != null ? attribute.LaunchMode : LaunchMode.Multiple;
		}

		internal static void Launch(Intent intent, Activity from, int requestCode)
		{
			var type = Resolve(intent);
			Action<Intent> app;
			if (type == null && intent.Package != null && Host.Apps.TryGetValue(intent.Package, out app))
			{
				app(intent);
				return;
			}
			// Nothing here ever throws when no activity answers the Intent, unlike Android's
			// StartActivity, which throws ActivityNotFoundException in that case.
			if (type == null)
			{
				// another app's screen (browser, dialer, file picker): the device notes it; coming back gives no result
				Host.Outside.Add(intent.ToString());
				if (from != null && requestCode >= 0 && Host.Stack.Contains(from))
				{
					Pause(from);
					from.PendingResults.Add(Tuple.Create(requestCode, Result.Canceled, (Intent)null));
					Resume(from);
				}
				return;
			}
			var mode = ModeOf(type);
			var flags = intent.Flags;
			var top = Host.Current;

			var existing = Host.Stack.LastOrDefault(a => a.GetType() == type && !a.IsFinishing);
			bool singleTop = mode == LaunchMode.SingleTop;
			if (existing != null && ((flags & ActivityFlags.ClearTop) != 0 || mode == LaunchMode.SingleTask || mode == LaunchMode.SingleInstance))
			{
				int index = Host.Stack.IndexOf(existing);
				var above = Host.Stack.Skip(index + 1).ToList();
				if (mode == LaunchMode.Multiple)
					above.Insert(0, existing);
				else
					singleTop = true;
				foreach (var a in above)
					a.IsFinishing = true;
				Pause(top);
				for (int i = above.Count - 1; i >= 0; i--)
					Destroy(above[i]);
				top = Host.Current;
			}

			if (top != null && top == existing && singleTop)
			{
				Pause(top);
				top.OnNewIntent(intent);
				Resume(top);
				return;
			}

			Pause(top);
			var activity = (Activity)Activator.CreateInstance(type);
			var declared = type.GetCustomAttribute<ActivityAttribute>();
			if (declared != null && declared.Label != null)
				activity.Title = ResourceTable.Text(declared.Label);
			activity.Intent = intent;
			activity.Caller = requestCode >= 0 ? from : null;
			activity.RequestCode = requestCode;
			Host.Stack.Add(activity);
			activity.State = Activity.Lifecycle.Created;
			activity.OnCreate(null);
			if (activity.IsFinishing)
			{
				Destroy(activity);
				if (Host.Current != null)
					Resume(Host.Current);
				return;
			}
			activity.State = Activity.Lifecycle.Started;
			activity.OnStart();
			if (activity.Fragments != null)
				activity.Fragments.ExecutePending();
			Resume(activity);
			if (top != null && Host.Stack.Contains(top))
			{
				var attribute = top.GetType().GetCustomAttribute<ActivityAttribute>();
				if ((attribute != null && attribute.NoHistory) || (top.Intent.Flags & ActivityFlags.NoHistory) != 0)
				{
					top.IsFinishing = true;
					Destroy(top);
				}
				else
					Stop(top);
			}
		}

		internal static void Finish(Activity activity)
		{
			if (!Host.Stack.Contains(activity))
				return;
			bool wasTop = activity == Host.Current;
			Pause(activity);
			Host.Stack.Remove(activity);
			if (activity.Caller != null && activity.RequestCode >= 0)
				activity.Caller.PendingResults.Add(Tuple.Create(activity.RequestCode, activity.ResultCode, activity.ResultData));
			if (wasTop && Host.Current != null)
				Resume(Host.Current);
			Destroy(activity);
		}

		static void Pause(Activity activity)
		{
			if (activity == null || activity.State != Activity.Lifecycle.Resumed)
				return;
			activity.State = Activity.Lifecycle.Paused;
			if (activity.Fragments != null)
				activity.Fragments.Pause();
			activity.OnPause();
		}

		static void Stop(Activity activity)
		{
			Pause(activity);
			if (activity.State != Activity.Lifecycle.Paused)
				return;
			if (!activity.IsFinishing)
				activity.OnSaveInstanceState(new Bundle());
			activity.State = Activity.Lifecycle.Stopped;
			activity.OnStop();
		}

		internal static void Resume(Activity activity)
		{
			if (activity.State == Activity.Lifecycle.Resumed)
				return;
			if (activity.State == Activity.Lifecycle.Stopped)
			{
				activity.OnRestart();
				activity.OnStart();
				if (activity.Fragments != null)
					activity.Fragments.ExecutePending();
			}
			while (activity.PendingResults.Count > 0)
			{
				var result = activity.PendingResults[0];
				activity.PendingResults.RemoveAt(0);
				activity.OnActivityResult(result.Item1, result.Item2, result.Item3);
			}
			activity.State = Activity.Lifecycle.Resumed;
			activity.OnResume();
			if (activity.Fragments != null)
				activity.Fragments.Resume();
			Host.Post(activity.MakeOptionsMenu);
		}

		static void Destroy(Activity activity)
		{
			if (activity.State == Activity.Lifecycle.Resumed)
				Pause(activity);
			if (activity.State == Activity.Lifecycle.Paused || activity.State == Activity.Lifecycle.Started)
			{
				activity.State = Activity.Lifecycle.Stopped;
				activity.OnStop();
			}
			Host.Stack.Remove(activity);
			if (activity.State != Activity.Lifecycle.Destroyed)
			{
				activity.State = Activity.Lifecycle.Destroyed;
				activity.Dialogs.Clear();
				if (activity.Fragments != null)
					activity.Fragments.RemoveAll();
				activity.OnDestroy();
			}
		}
	}
}
