using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Communicator;
using Device;
using Xunit;

namespace DordeZo.Screens.Tests
{
	// The app on the device for the screens' tests, started once: the server replacement on 127.0.0.1 with its own
	// copy of the company's data, a new data folder for the phone (device dev-ana-0001, salesman 1's), the terms
	// accepted and salesman 1 signed in and synced. Every command runs on one thread, the app's UI thread.
	public class AppFixture : IDisposable
	{
		public readonly CommunicatorServer Server;
		public readonly string ServerFolder = NewFolder("server");
		public readonly string DataFolder = NewFolder("phone");
		public Phone Phone { get; private set; }

		readonly BlockingCollection<Action> work = new BlockingCollection<Action>();
		readonly Thread ui;

		public AppFixture()
		{
			CopyFolder(Path.Combine(AppContext.BaseDirectory, "data"), ServerFolder);
			Server = new CommunicatorServer(ServerFolder, 0);
			Server.Start();
			ui = new Thread(() =>
			{
				CultureInfo.CurrentCulture = CultureInfo.CurrentUICulture = new CultureInfo("en-US");
				foreach (var action in work.GetConsumingEnumerable())
					action();
			});
			ui.IsBackground = true;
			ui.Start();
			Run(() =>
			{
				Android.App.Host.AndroidId = "dev-ana-0001";
				DrameTia.Config.Port = Server.Port;
				Phone = Phone.Start(Path.Combine(RepositoryFolder(), "002_DordeZo", "Properties", "AndroidManifest.xml"), DataFolder);
				return 0;
			});
			Do("tap acceptButton");
			Do("type loginPortConfig " + Server.Port);
			Do("type loginSalesmanIdConfig 1");
			Do("tap buttonSingConfig");
			// the sync ends with its dialog on the main screen; on a busy machine it may come after the device is idle
			for (int i = 0; i < 100 && !(Current == "MainActivity" && Screen().Contains("dialog \"")); i++)
			{
				Thread.Sleep(100);
				Run(() =>
				{
					Android.App.Host.RunUntilIdle();
					return 0;
				});
			}
			Do("dialog OK");
		}

		// Runs f on the app's UI thread and answers its result.
		public T Run<T>(Func<T> f)
		{
			T result = default(T);
			Exception error = null;
			using (var done = new ManualResetEventSlim())
			{
				work.Add(() =>
				{
					try
					{
						result = f();
					}
					catch (Exception e)
					{
						error = e;
					}
					done.Set();
				});
				done.Wait();
			}
			if (error != null)
				throw new Exception("on the UI thread: " + error.Message, error);
			return result;
		}

		// One device command (tap, type, menu, row, dialog, back, scan...); answers the screen after it.
		public string Do(string command)
		{
			var screen = Run(() => Phone.Do(command));
			Assert.False(screen.StartsWith("?"), command + ": " + screen);
			return screen;
		}

		public string Screen()
		{
			return Run(() => Phone.Screen());
		}

		public string Current
		{
			get { return Run(() => Phone.Current == null ? "" : Phone.Current.GetType().Name); }
		}

		// Back to the main screen, as a user presses back (dialogs are closed first).
		public string Home()
		{
			for (int i = 0; i < 10 && Current != "MainActivity"; i++)
				Run(() => Phone.Do("back"));
			Assert.Equal("MainActivity", Current);
			return Screen();
		}

		// The files the server replacement keeps of what the app sent, of one kind (orders, payments...).
		public string[] Received(string kind)
		{
			var folder = Path.Combine(ServerFolder, "received", kind);
			return Directory.Exists(folder) ? Directory.GetFiles(folder, "*", SearchOption.AllDirectories) : new string[0];
		}

		public void Dispose()
		{
			work.CompleteAdding();
			Server.Dispose();
		}

		static string RepositoryFolder([System.Runtime.CompilerServices.CallerFilePath] string path = null)
		{
			return Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(path)));
		}

		static string NewFolder(string name)
		{
			var folder = Path.Combine(Path.GetTempPath(), "dordezo-" + name + "-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			return folder;
		}

		static void CopyFolder(string from, string to)
		{
			foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
			{
				var target = Path.Combine(to, Path.GetRelativePath(from, file));
				Directory.CreateDirectory(Path.GetDirectoryName(target));
				File.Copy(file, target, true);
			}
		}
	}

	[CollectionDefinition("App")]
	public class AppCollection : ICollectionFixture<AppFixture>
	{
	}
}
