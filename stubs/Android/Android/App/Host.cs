// Stand-in for the Android system around the app (not an Android type): the one UI thread with its queue,
// the activity stack, toasts, the resources folder and the device's data folder. The device and the tests drive it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Android.Content;

namespace Android.App
{
	public static class Host
	{
		static readonly object gate = new object();
		static readonly Queue<Action> queue = new Queue<Action>();
		static int running;
		static DateTime quietSince = DateTime.MaxValue;
		static Thread uiThread;

		internal static readonly List<Activity> Stack = new List<Activity>();
		internal static readonly List<KeyValuePair<Context, BroadcastReceiver>> Receivers = new List<KeyValuePair<Context, BroadcastReceiver>>();
		internal static readonly Dictionary<BroadcastReceiver, IntentFilter> Filters = new Dictionary<BroadcastReceiver, IntentFilter>();

		// what the app showed in Toasts since the last Toasts.Clear()
		public static readonly List<string> Toasts = new List<string>();

		// screens of other apps the app opened (browser, dialer, file picker), as Intent texts
		public static readonly List<string> Outside = new List<string>();

		// other apps installed on the device, by package: their version name, as the PackageManager lists them
		public static readonly Dictionary<string, string> Packages = new Dictionary<string, string>();

		// what those apps do with an Intent the app sends to their package (a screen started, a broadcast): it reaches them first
		public static readonly Dictionary<string, Action<Intent>> Apps = new Dictionary<string, Action<Intent>>();

		// exceptions the app's UI-thread work did not catch (an Android app would stop on them)
		public static readonly List<Exception> Errors = new List<Exception>();

		public static string PackageName = "com.dordezo";

		// android:versionName of the manifest
		public static string VersionName = "1.0";

		public static Assembly AppAssembly;

		// 002_DordeZo/Resources; found from the app assembly when not set
		public static string ResourcesFolder;

		// where preferences, files and the external storage of the device live
		public static string DataFolder = Path.Combine(Path.GetTempPath(), "dordezo-device");

		// how long RunUntilIdle waits for the app's background work
		public static int IdleTimeoutMs = 60000;

		// the device's own id, as Settings.Secure.AndroidId gives it
		public static string AndroidId = Environment.MachineName.ToLowerInvariant();

		static Application application;

		public static Application Application
		{
			get { return application ?? (application = new Application()); }
		}

		public static Activity Current
		{
			get { return Stack.LastOrDefault(); }
		}

		internal static bool IsUiThread
		{
			get { return uiThread == null || Thread.CurrentThread == uiThread; }
		}

		// Starts the app on the calling thread, which becomes its UI thread, and runs until the first screen is idle.
		public static void Start(Type launcher)
		{
			Stack.Clear();
			Receivers.Clear();
			Filters.Clear();
			Toasts.Clear();
			Outside.Clear();
			Errors.Clear();
			lock (gate)
			{
				queue.Clear();
				running = 0;
			}
			uiThread = Thread.CurrentThread;
			SynchronizationContext.SetSynchronizationContext(new UiSynchronizationContext());
			if (AppAssembly == null)
				AppAssembly = launcher.Assembly;
			Directory.CreateDirectory(DataFolder);
			application = new Application();
			var intent = new Intent("android.intent.action.MAIN");
			intent.ActivityType = launcher;
			Post(() => ActivityStack.Launch(intent, null, -1));
			RunUntilIdle();
		}

		public static void Post(Action action)
		{
			lock (gate)
			{
				queue.Enqueue(action);
				Monitor.PulseAll(gate);
			}
		}

		internal static void OperationStarted()
		{
			Interlocked.Increment(ref running);
		}

		internal static void OperationCompleted()
		{
			Interlocked.Decrement(ref running);
			lock (gate)
				Monitor.PulseAll(gate);
		}

		// Runs queued work on this (the UI) thread until nothing is queued, no async handler is still running
		// and no progress dialog is up.
		public static void RunUntilIdle()
		{
			var deadline = DateTime.UtcNow.AddMilliseconds(IdleTimeoutMs);
			while (DateTime.UtcNow < deadline)
			{
				Action next = null;
				lock (gate)
				{
					if (queue.Count > 0)
					{
						next = queue.Dequeue();
						quietSince = DateTime.MaxValue;
					}
					else if (running == 0 && !Busy())
					{
						if (Settled())
							return;
					}
					else
					{
						quietSince = DateTime.MaxValue;
						Monitor.Wait(gate, 50);
					}
				}
				if (next != null)
					Run(next);
			}
		}

		// idle only once nothing arrived for a short while, so work just handed to a thread can post back
		static bool Settled()
		{
			if (quietSince == DateTime.MaxValue)
				quietSince = DateTime.UtcNow;
			if (DateTime.UtcNow - quietSince >= TimeSpan.FromMilliseconds(100))
			{
				quietSince = DateTime.MaxValue;
				return true;
			}
			Monitor.Wait(gate, 20);
			return false;
		}

		static bool Busy()
		{
			var current = Current;
			return current != null && current.Dialogs.Any(d => d is ProgressDialog);
		}

		static void Run(Action action)
		{
			try
			{
				action();
			}
			catch (Exception e)
			{
				if (e is TargetInvocationException && e.InnerException != null)
					e = e.InnerException;
				Android.Runtime.AndroidEnvironment.Raise(e);
				Errors.Add(e);
			}
		}

		internal static void SendBroadcast(Intent intent)
		{
			Action<Intent> app;
			if (intent.Package != null && Apps.TryGetValue(intent.Package, out app))
			{
				Post(() => app(intent));
				return;
			}
			foreach (var r in Receivers.ToList())
			{
				IntentFilter filter;
				if (Filters.TryGetValue(r.Value, out filter) && filter.Matches(intent))
				{
					var receiver = r;
					Post(() => receiver.Value.OnReceive(receiver.Key, intent));
				}
			}
		}

		// 002_DordeZo/Resources: the setting, else walking up from the app assembly
		internal static string FindResourcesFolder()
		{
			if (ResourcesFolder != null)
				return ResourcesFolder;
			var dir = AppAssembly != null ? Path.GetDirectoryName(AppAssembly.Location) : AppContext.BaseDirectory;
			for (var d = new DirectoryInfo(dir); d != null; d = d.Parent)
			{
				var candidate = Path.Combine(d.FullName, "002_DordeZo", "Resources");
				if (Directory.Exists(candidate))
					return ResourcesFolder = candidate;
			}
			return ResourcesFolder = Path.Combine(dir, "Resources");
		}

		class UiSynchronizationContext : SynchronizationContext
		{
			public override void Post(SendOrPostCallback d, object state)
			{
				Host.Post(() => d(state));
			}

			public override void Send(SendOrPostCallback d, object state)
			{
				if (IsUiThread)
					d(state);
				else
				{
					var done = new ManualResetEventSlim();
					Host.Post(() =>
					{
						try
						{
							d(state);
						}
						finally
						{
							done.Set();
						}
					});
					done.Wait();
				}
			}

			public override void OperationStarted()
			{
				Host.OperationStarted();
			}

			public override void OperationCompleted()
			{
				Host.OperationCompleted();
			}

			public override SynchronizationContext CreateCopy()
			{
				return this;
			}
		}
	}
}
