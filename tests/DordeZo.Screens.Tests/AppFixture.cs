using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Communicator;
using Device;
using DrameTia;
using Printer;
using Xunit;

namespace DordeZo.Screens.Tests
{
	// The app on the device for the screens' tests, started once: the server replacement on 127.0.0.1 with its own
	// copy of the company's data, a new data folder for the phone (device dev-ana-0001, salesman 1's), the terms
	// accepted and salesman 1 signed in and synced. Every command runs on one thread, the app's UI thread.
	// Below the commands, what the screens' tests do alike: open a client, a company setting for a job, the printer,
	// the server out of reach, send, sync, the truck's load, the end of the day and what the server got.
	public class AppFixture : IDisposable
	{
		public static readonly string Manifest = Path.Combine(RepositoryFolder(), "002_DordeZo", "Properties", "AndroidManifest.xml");

		public readonly CommunicatorServer Server;
		public readonly string ServerFolder = NewFolder("server");
		public readonly string DataFolder = NewFolder("phone");
		public Phone Phone { get; private set; }

		readonly BlockingCollection<Action> work = new BlockingCollection<Action>();
		readonly Thread ui;

		public AppFixture()
		{
			// The server works on a copy, so tests that change its files (settings.txt,
			// product_images, tables) leave the build's data as it is.
			CopyFolder(Path.Combine(AppContext.BaseDirectory, "data"), ServerFolder);
			// Port 0 lets the system pick a free port; Server.Port answers it from here on.
			Server = new CommunicatorServer(ServerFolder, 0);
			Server.Start();
			ui = new Thread(() =>
			{
				// Money and numbers show in en-US on the app's thread, as the tests look for
				// "$1.25".
				CultureInfo.CurrentCulture = CultureInfo.CurrentUICulture = new CultureInfo("en-US");
				// Blocks until work comes; ends once Dispose calls CompleteAdding and the queue is
				// empty.
				foreach (var action in work.GetConsumingEnumerable())
					action();
			});
			ui.IsBackground = true;
			ui.Start();
			Run(() =>
			{
				// Set before Phone.Start, so the app starts as that device and on the server's
				// port.
				Android.App.Host.AndroidId = "dev-ana-0001";
				DrameTia.Config.Port = Server.Port;
				Phone = Phone.Start(Manifest, DataFolder);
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
					// The exception is kept, not let out, so the UI loop goes on and done is
					// always set.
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
			// An answer starting with "?" is taken as a failed command; the test stops with the
			// command and its answer.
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

		// Back to the main screen, as a user presses back (dialogs are closed first), with no message left open
		// (answered OK) and on its clients tab.
		public string Home()
		{
			for (int i = 0; i < 10 && Current != "MainActivity"; i++)
				Run(() => Phone.Do("back"));
			var screen = Screen();
			Assert.True(Current == "MainActivity", "stuck at " + screen);
			// At most 5 dialogs: OK where offered, else back.
			for (int i = 0; i < 5 && screen.Contains("\ndialog "); i++)
				screen = Do(screen.Contains("[OK]") ? "dialog OK" : "back");
			Assert.DoesNotContain("\ndialog ", screen);
			return screen.Contains("tabs: *Clients") ? screen : Do("tap Clients");
		}

		// The files the server replacement keeps of what the app sent, of one kind (orders, payments...).
		public string[] Received(string kind)
		{
			var folder = Path.Combine(ServerFolder, "received", kind);
			// No folder yet means nothing of that kind came: an empty array.
			return Directory.Exists(folder) ? Directory.GetFiles(folder, "*", SearchOption.AllDirectories) : new string[0];
		}

		// The server's tables back as its data has them, once a job sent what the server applies to them (payments,
		// consignment), so that the next sync of another test brings what it expects.
		public void RestoreServerTables()
		{
			CopyFolder(Path.Combine(AppContext.BaseDirectory, "data", "tables"), Path.Combine(ServerFolder, "tables"));
		}

		// The newest of a kind the server got, which came after the count before.
		public string LastReceived(string kind, int before)
		{
			// Paths sort by name and the last is taken as the newest; a count no greater than
			// before fails.
			var files = Received(kind).OrderBy(x => x).ToList();
			Assert.True(files.Count > before, "nothing of " + kind + " reached the server");
			return Text(files.Last());
		}

		// What the server kept of one thing it got: a zip's files as name and text, else the text.
		public static string Text(string file)
		{
			// A zip file starts with the bytes "PK"; any other file is read as text.
			if (!File.ReadAllBytes(file).Take(2).SequenceEqual(new[] { (byte)'P', (byte)'K' }))
				return File.ReadAllText(file);
			using (var zip = ZipFile.OpenRead(file))
				return string.Concat(zip.Entries.Select(x => x.Name + "\n" + new StreamReader(x.Open()).ReadToEnd()));
		}

		// The number of the first list row on the screen that shows the text.
		public static int Row(string screen, string text)
		{
			// A row line is indented and starts with "#" and its number: "  #2 Lakeside Gas" gives
			// 2.
			var line = screen.Split('\n').FirstOrDefault(x => Regex.IsMatch(x, @"^\s+#\d+ ") && x.Contains(text));
			Assert.True(line != null, text + " is in no row of:\n" + screen);
			return int.Parse(Regex.Match(line, @"#(\d+)").Groups[1].Value);
		}

		// The first line of the screen that shows the text.
		public static string Line(string screen, string text)
		{
			var line = screen.Split('\n').FirstOrDefault(x => x.Contains(text));
			Assert.True(line != null, text + " is not on:\n" + screen);
			return line;
		}

		// The main screen's clients tab with every client shown and none searched.
		public string AllClients()
		{
			Home();
			var screen = Do("type searchView");
			// Typing nothing clears the search; "Show all" shows only while the list is still
			// filtered.
			return screen.Contains("viewButton [Button] \"Show all\"") ? Do("tap viewButton") : screen;
		}

		// A client's details from the list of all clients.
		public string OpenClient(string name)
		{
			var screen = Do("row clientlist " + Row(AllClients(), name));
			Assert.Equal("ClientDetailsActivity", Current);
			Assert.Contains("#0 " + name, screen);
			return screen;
		}

		// A visit to the client (its Deliveries): the batch screen with the menu of its orders.
		public string Visit(string client)
		{
			OpenClient(client);
			Do("menu Deliveries");
			var screen = Do("dialog Yes");
			Assert.Equal("BatchActivity", Current);
			return screen;
		}

		// A no service with the comment, from the client's details.
		public void NoService(string comment)
		{
			Do("menu No service");
			Do("type dialog_input " + comment);
			Do("dialog Accept");
		}

		// The visit's order finalized on the batch screen and the batch clocked out.
		public void CloseVisit()
		{
			Do("check itemCheckBox");
			Do("tap finalizeButton");
			Do("dialog Yes");
			Do("tap finalizeactivitylayoutDone");
			Do("tap clockOutButton");
			Do("dialog Yes");
		}

		// The order on the screen deleted from its menu, so that no test order stays behind.
		public void DeleteOrder(string answer = "Confirm")
		{
			Do("menu Delete");
			Do("dialog " + answer);
		}

		// A company setting as the server's ConfigSettings set it; the screen in front draws its menu again.
		public void Set(Action set)
		{
			Run(() =>
			{
				set();
				// So the menu items that hang on the setting show or hide on the screen in front.
				Android.App.Host.Current.InvalidateOptionsMenu();
				return 0;
			});
		}

		// A company setting for the job only: put back (and saved, so that no start reads it back) after it.
		public void With(Action set, Action reset, Action job)
		{
			Home();
			Set(set);
			try
			{
				job();
			}
			finally
			{
				// In finally, so a failed assertion still puts the setting back.
				Set(() =>
				{
					reset();
					Config.SaveSettings();
				});
				Home();
			}
		}

		// The printer stand-in on 127.0.0.1 as the app's printer for the job; printed() answers the text of its next job.
		public void WithPrinter(Action<Func<string>> job)
		{
			// Port 0 gives a free port; the listener closes after the job, so printed() works only
			// inside it.
			using (var printer = new PrinterListener(0, NewFolder("printer")))
			{
				string address = Run(() => PrinterProvider.PrinterAddress);
				With(() => PrinterProvider.PrinterAddress = "127.0.0.1:" + printer.Port, () => PrinterProvider.PrinterAddress = address, () => job(() =>
				{
					// No job within 10 seconds gives null and fails the test.
					var file = printer.WaitForJob(TimeSpan.FromSeconds(10));
					Assert.NotNull(file);
					return File.ReadAllText(file);
				}));
			}
		}

		// The job with the server out of reach (a port nothing listens on), the app's port put back after it.
		public void WithServerDown(Action job)
		{
			// A port taken from the system and freed at once: nothing listens there, so the app's
			// connections are refused.
			var closed = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
			closed.Start();
			int port = Run(() => Config.Port), down = ((System.Net.IPEndPoint)closed.LocalEndpoint).Port;
			closed.Stop();
			Run(() => Config.Port = down);
			try
			{
				job();
			}
			finally
			{
				// Put back even when the job fails, so later tests reach the server.
				Run(() => Config.Port = port);
			}
		}

		// The transactions tab's Send orders: every order taken and not sent goes to the server.
		public void SendOrders()
		{
			Home();
			// With nothing to send there is no Send dialog.
			if (!Do("tap Transactions").Contains("No orders to send"))
			{
				Do("tap button2");
				Assert.Contains("Result sending OK", Do("dialog Send"));
				Do("dialog OK");
			}
			Home();
		}

		// Sync data from the main menu, answering its questions as a user (the truck's stock, if changed, stays).
		public string Sync()
		{
			Home();
			var screen = Do("menu Sync data");
			if (screen.Contains("Modified inventory?"))
				screen = Do("dialog Yes");
			Assert.Contains("Data sync success", screen);
			Do("dialog OK");
			return Home();
		}

		public float Stock(int productId)
		{
			return Run(() => Product.Find(productId, true).CurrentInventory);
		}

		// The truck has the server's load (the screens that sell from it need it): the pending load accepted, or
		// when none is pending and the truck is short of cola, the day ended and the next day's load accepted.
		public void HaveStock()
		{
			// A pending load is always accepted; without one, at least 20 of product 101 is
			// enough.
			if (!Run(() => DataAccess.PendingLoadToAccept))
			{
				if (Stock(101) >= 20)
					return;
				OpenEndOfDay();
				EndTheDay();
			}
			Home();
			Do("menu Inventory");
			Do("tap InventoryMainActivityAcceptLoad");
			Do("tap saveButton");
			Do("dialog OK");
			Do("tap doneButton");
		}

		public string OpenEndOfDay()
		{
			Home();
			Do("menu End of day");
			var screen = Do("dialog Yes");
			Assert.Equal("EndOfDayActivity", Current);
			return screen;
		}

		// The end of day screen's last step, then the next day's sync, which brings a new load.
		public void EndTheDay()
		{
			Assert.Equal("EndOfDayActivity", Current);
			Do("tap endOfDayButton");
			Do("dialog Yes");
			Assert.Contains("EOD done", Screen());
			Do("dialog OK");
			Sync();
		}

		// A screen of the app opened as Android opens a declared activity (for those no screen of the app opens).
		public string StartActivity(string activity, Action<Android.Content.Intent> extras = null)
		{
			Run(() =>
			{
				var current = Android.App.Host.Current;
				var intent = new Android.Content.Intent(current, typeof(Config).Assembly.GetType("CalbeRix." + activity));
				if (extras != null)
					extras(intent);
				current.StartActivity(intent);
				return 0;
			});
			var screen = Do("screen");
			Assert.Equal(activity, Current);
			return screen;
		}

		public void Dispose()
		{
			work.CompleteAdding();
			Server.Dispose();
		}

		/// <summary>
		/// Three folders above this source file's path as recorded at build,
		/// tests/DordeZo.Screens.Tests/AppFixture.cs, give the repository's folder, so moving the
		/// file moves Manifest.
		/// </summary>
		static string RepositoryFolder([System.Runtime.CompilerServices.CallerFilePath] string path = null)
		{
			return Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(path)));
		}

		/// <summary>
		/// A new GUID in each name gives every fixture and every printer its own empty folder.
		/// </summary>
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
				// Overwrites, so RestoreServerTables puts changed tables back; files added since
				// stay.
				File.Copy(file, target, true);
			}
		}
	}

	/// <summary>
	/// Every test class in "App" shares one AppFixture, and xUnit runs a collection's tests one at
	/// a time.
	/// </summary>
	[CollectionDefinition("App")]
	public class AppCollection : ICollectionFixture<AppFixture>
	{
	}
}
