using System;
using System.IO;
using DrameTia;

namespace DordeZo.Tests
{
	// The app's host for the rule tests, started once: a device data folder of its own, the app's resources (the
	// PDF's titles come from them) and the settings read back.
	static class AppHost
	{
		class StartActivity : Android.App.Activity
		{
		}

		static readonly object gate = new object();
		static bool started;

		public static void Start()
		{
			lock (gate)
			{
				if (started)
					return;
				// A fresh data folder for every run, so files left by earlier runs are never read
				// back.
				Android.App.Host.DataFolder = Path.Combine(Path.GetTempPath(), "dordezo-data-" + Guid.NewGuid().ToString("N"));
				Android.App.Host.AppAssembly = typeof(Config).Assembly;
				Android.App.Host.ResourcesFolder = Path.Combine(RepositoryFolder(), "002_DordeZo", "Resources");
				Android.App.Host.Start(typeof(StartActivity));
				// Only the first call gets here, so the settings are read once for the whole run.
				Config.Initialize();
				started = true;
			}
		}

		static string RepositoryFolder([System.Runtime.CompilerServices.CallerFilePath] string path = null)
		{
			// Three folders up from this file's path, e.g. "<root>/tests/DordeZo.Tests/AppHost.cs"
			// gives "<root>".
			return Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(path)));
		}
	}
}
