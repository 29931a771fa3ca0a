// The device: starts the app's launcher activity on the host and takes the user's commands
// (tap, type, check, pick, row, longrow, menu, dialog, back, scan, photo, location, screen); after each one the app's
// UI thread runs until idle and the screen is written. The console program and the tests both use it.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Reflection;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Views;
using Android.Widget;

namespace Device
{
	public class Phone
	{
		// the scanner's broadcast (CalbeRix.ElmetroScannerActivity.ScanAction, BarcodeExtra and SymbologyExtra)
		public const string ScanAction = "com.dordezo.SCAN";
		public const string BarcodeExtra = "barcode";
		public const string SymbologyExtra = "symbology";

		// the extra Zebra DataWedge puts the code in, read by the screens' OnNewIntent
		public const string DataWedgeExtra = "com.motorolasolutions.emdk.datawedge.data_string";

		// Starts the app from its manifest on the calling thread (which becomes its UI thread); printers: the network
		// printers paired with the phone (host:port, comma separated), null to keep the ones it has.
		public static Phone Start(string manifestPath = null, string dataFolder = null, string printers = null)
		{
			manifestPath = manifestPath ?? Manifest.Find();
			var manifest = Manifest.Read(manifestPath);
			var app = Assembly.Load("DordeZo");
			Host.AppAssembly = app;
			Host.PackageName = manifest.Package;
			Host.VersionName = manifest.VersionName;
			Host.ResourcesFolder = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(Path.GetFullPath(manifestPath))), "Resources");
			if (dataFolder != null)
				Host.DataFolder = dataFolder;
			if (printers != null)
				PairPrinters(printers);
			var launcher = manifest.LauncherType(app);
			if (launcher == null)
				throw new InvalidOperationException("The launcher activity " + manifest.Launcher + " is not in the app");
			// the DEX software is installed on the phone beside the app
			Dex.VersatileDex.Install();
			Host.Start(launcher);
			return new Phone();
		}

		// the app finds the phone's printers in its preferences (NetworkPrinters), a file in Android's format
		static void PairPrinters(string printers)
		{
			string path = Path.Combine(Host.DataFolder, "shared_prefs", Host.PackageName + "_preferences.xml");
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			var map = File.Exists(path) ? XDocument.Load(path) : new XDocument(new XElement("map"));
			map.Root.Elements("string").Where(x => (string)x.Attribute("name") == "NetworkPrinters").Remove();
			map.Root.Add(new XElement("string", new XAttribute("name", "NetworkPrinters"), printers));
			map.Save(path);
		}

		public Activity Current
		{
			get { return Host.Current; }
		}

		public string Screen()
		{
			return Device.Screen.Write();
		}

		// Runs one command; answers the screen after it, or what was wrong with the command.
		public string Do(string line)
		{
			line = line.Trim();
			if (line.Length == 0)
				return "";
			var parts = line.Split(new[] { ' ' }, 2);
			var command = parts[0].ToLowerInvariant();
			var rest = parts.Length > 1 ? parts[1].Trim() : "";
			string problem;
			try
			{
				problem = Run(command, rest);
			}
			catch (Exception e)
			{
				Host.Errors.Add(e is TargetInvocationException && e.InnerException != null ? e.InnerException : e);
				problem = null;
			}
			if (problem != null)
				return "? " + problem + Environment.NewLine;
			Host.RunUntilIdle();
			return Screen();
		}

		string Run(string command, string rest)
		{
			var activity = Host.Current;
			if (activity == null && command != "screen")
				return "the app is closed";
			switch (command)
			{
				case "screen":
					return null;
				case "tap":
					return Tap(rest);
				case "type":
					return Type(rest);
				case "check":
					return Check(rest);
				case "pick":
					return Pick(rest);
				case "row":
					return Row(rest, false);
				case "longrow":
					return Row(rest, true);
				case "menu":
					return Menu(activity, rest);
				case "dialog":
					return Dialog(activity, rest);
				case "back":
					return Back(activity);
				case "scan":
					return Scan(activity, rest);
				case "photo":
					return Photo(rest);
				case "location":
					return Location(rest);
			}
			return "unknown command " + command + " (tap, type, check, pick, row, longrow, menu, dialog, back, scan, photo, location, screen, quit)";
		}

		// the views the user can reach: the front dialog's, else the screen's
		static View[] Roots()
		{
			var activity = Host.Current;
			var dialog = activity.Dialogs.LastOrDefault();
			if (dialog != null)
			{
				var alert = dialog as AlertDialog;
				return new[] { dialog.ContentView, alert != null ? alert.CustomTitle : null }.Where(v => v != null).ToArray();
			}
			return new View[] { activity.Content };
		}

		// a shown view by its id name ("ID#N": the N-th of that id, from 0, as in the rows of a list), else by its text,
		// else (a view made in code, without an id) by its class name
		static View Find(string name)
		{
			var shown = Roots().SelectMany(Device.Screen.Shown).ToList();
			var nth = Regex.Match(name, @"^(.+)#(\d+)$");
			if (nth.Success)
				return shown.Where(v => Device.Screen.IdName(v) == nth.Groups[1].Value).ElementAtOrDefault(int.Parse(nth.Groups[2].Value));
			return shown.FirstOrDefault(v => Device.Screen.IdName(v) == name)
				?? shown.FirstOrDefault(v => v is TextView && string.Equals(((TextView)v).Text, name, StringComparison.OrdinalIgnoreCase))
				?? shown.FirstOrDefault(v => Device.Screen.IdName(v) == null && v.GetType().Name == name);
		}

		string Tap(string name)
		{
			var activity = Host.Current;
			if (activity.Dialogs.Count == 0)
			{
				var tab = activity.ActionBar.Tabs.FirstOrDefault(t => string.Equals(Device.Screen.TabText(t), name, StringComparison.OrdinalIgnoreCase));
				if (tab != null)
				{
					activity.ActionBar.SelectTab(tab);
					return null;
				}
			}
			var view = Find(name);
			if (view == null && activity.Dialogs.Count > 0)
				return Dialog(activity, name);
			if (view == null)
				return "no view " + name + " on the screen";
			if (!view.Enabled)
				return name + " is disabled";
			if (view is EditText)
				view.RequestFocus();
			Touch(view);
			return null;
		}

		// A touch goes from the view touched up to the first that takes it: one with a click of its own, a button or a text
		// field (they take touches even without one), or a list's row.
		static void Touch(View view)
		{
			for (; view != null; view = view.Parent)
			{
				if (view.PerformClick() || view is Button || view is EditText)
					return;
				var list = view.Parent as AdapterView;
				if (list != null && !(list is Spinner))
				{
					int position = list.Children.IndexOf(view);
					list.PerformItemClick(view, position, list.RawAdapter.GetItemId(position));
					return;
				}
			}
		}

		string Type(string rest)
		{
			var parts = rest.Split(new[] { ' ' }, 2);
			var view = Find(parts[0]);
			var text = parts.Length > 1 ? parts[1] : "";
			var search = view as SearchView;
			if (search != null)
			{
				search.SetQuery(text, true);
				return null;
			}
			var edit = view as TextView;
			if (edit == null)
				return "no text field " + parts[0] + " on the screen";
			if (!edit.Enabled)
				return parts[0] + " is disabled";
			edit.RequestFocus();
			edit.Text = text;
			return null;
		}

		string Check(string name)
		{
			var view = Find(name) as CompoundButton;
			if (view == null)
				return "no check box " + name + " on the screen";
			if (!view.Enabled)
				return name + " is disabled";
			view.PerformClick();
			return null;
		}

		string Pick(string rest)
		{
			var parts = rest.Split(' ');
			int position;
			var spinner = Find(parts[0]) as Spinner;
			if (spinner == null || parts.Length < 2 || !int.TryParse(parts[1], out position))
				return "pick ID N: no drop-down " + parts[0] + " on the screen";
			if (position < 0 || position >= spinner.Count)
				return parts[0] + " has " + spinner.Count + " items";
			spinner.SetSelection(position);
			return null;
		}

		// "row ID N", or "row N" on the screen's only list
		string Row(string rest, bool longClick)
		{
			var parts = rest.Split(' ');
			int position;
			AdapterView list;
			if (parts.Length == 1 && int.TryParse(parts[0], out position))
				list = Roots().SelectMany(Device.Screen.Shown).OfType<AdapterView>().FirstOrDefault(v => !(v is Spinner));
			else
			{
				list = Find(parts[0]) as AdapterView;
				if (parts.Length < 2 || !int.TryParse(parts[1], out position))
					return "row ID N";
			}
			if (list == null)
				return "no list " + (parts.Length > 1 ? parts[0] + " " : "") + "on the screen";
			if (position < 0 || position >= list.Count)
				return "the list has " + list.Count + " rows";
			list.Rows(Device.Screen.MaxRows);
			var row = list.GetRow(position);
			long id = list.RawAdapter.GetItemId(position);
			// a row with a click of its own takes the touch, as on Android, and the list's ItemClick does not come
			if (!longClick && row.HasOnClickListeners)
				row.PerformClick();
			else if (longClick)
				list.PerformItemLongClick(row, position, id);
			else
				list.PerformItemClick(row, position, id);
			return null;
		}

		// Opens the options menu (the activity's OnMenuOpened) and picks an item by its title or id name;
		// "home" is the action bar's up button. "menu" alone only opens the menu.
		string Menu(Activity activity, string title)
		{
			if (string.Equals(title, "home", StringComparison.OrdinalIgnoreCase))
			{
				activity.OnOptionsItemSelected(new Android.Views.Menu.Item(Android.Resource.Id.Home, "home"));
				return null;
			}
			var menu = activity.GetOptionsMenu();
			var item = menu.Items.FirstOrDefault(i => i.IsVisible && (string.Equals(i.Title, title, StringComparison.OrdinalIgnoreCase) || Android.Content.Res.ResourceTable.NameOf(i.ItemId) == title));
			if (title.Length > 0 && item == null)
				return "no menu item " + title;
			if (item != null && !item.IsEnabled)
				return title + " is disabled";
			activity.OnMenuOpened((int)WindowFeatures.ActionBar, menu);
			if (item != null && !activity.IsFinishing)
				activity.OnOptionsItemSelected(item);
			return null;
		}

		// presses a button of the front dialog by its text, picks item N, or sets a date picker's date (yyyy-MM-dd)
		string Dialog(Activity activity, string choice)
		{
			var dialog = activity.Dialogs.LastOrDefault();
			if (dialog == null)
				return "no dialog is open";
			var alert = dialog as AlertDialog;
			int which;
			DateTime date;
			if (alert != null && alert.Items != null && int.TryParse(choice, out which))
			{
				if (which < 0 || which >= alert.Items.Length)
					return "the dialog has " + alert.Items.Length + " items";
				alert.PickItem(which);
				return null;
			}
			if (alert != null && alert.ContentView is DatePicker && DateTime.TryParseExact(choice, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
			{
				((DatePicker)alert.ContentView).DateTime = date;
				return null;
			}
			var button = alert != null ? alert.Buttons.Values.FirstOrDefault(b => b.Visibility == ViewStates.Visible && string.Equals(b.Text, choice, StringComparison.OrdinalIgnoreCase)) : null;
			if (button == null && alert != null && alert.Items != null)
			{
				int index = Array.FindIndex(alert.Items, i => string.Equals(i, choice, StringComparison.OrdinalIgnoreCase));
				if (index >= 0)
				{
					alert.PickItem(index);
					return null;
				}
			}
			if (button == null)
				return "the dialog has no button " + choice;
			if (!button.Enabled)
				return choice + " is disabled";
			button.PerformClick();
			return null;
		}

		// Back closes the camera scanner if it is open, else the front dialog if it may be cancelled, else goes to the
		// activity as a key press.
		string Back(Activity activity)
		{
			if (ZXing.Mobile.MobileBarcodeScanner.Close())
				return null;
			var dialog = activity.Dialogs.LastOrDefault();
			if (dialog != null)
			{
				if (dialog.Cancelable)
					dialog.Cancel();
				return null;
			}
			activity.OnKeyDown(Keycode.Back, new KeyEvent(KeyEventActions.Down, Keycode.Back));
			activity.OnKeyUp(Keycode.Back, new KeyEvent(KeyEventActions.Up, Keycode.Back));
			return null;
		}

		// The open camera scanner (ZXing.Mobile) reads the code; else the scanner broadcasts it to the screen in front
		// (ElmetroScannerActivity listens while resumed), "scan qr CODE" as a QR code; a screen that takes DataWedge intents
		// instead gets one with the action of its intent filter.
		string Scan(Activity activity, string barcode)
		{
			var broadcast = new Intent(ScanAction);
			bool qr = barcode.StartsWith("qr ", StringComparison.OrdinalIgnoreCase);
			if (qr)
			{
				barcode = barcode.Substring(3).Trim();
				broadcast.PutExtra(SymbologyExtra, "QR");
			}
			if (ZXing.Mobile.MobileBarcodeScanner.Read(barcode, qr ? ZXing.BarcodeFormat.QR_CODE : ZXing.BarcodeFormat.All_1D))
				return null;
			broadcast.PutExtra(BarcodeExtra, barcode);
			if (Host.Receivers.Any(r => r.Key == activity && Host.Filters[r.Value].Matches(broadcast)))
			{
				activity.SendBroadcast(broadcast);
				return null;
			}
			var action = activity.GetType().GetCustomAttributes<IntentFilterAttribute>().SelectMany(f => f.Actions).FirstOrDefault();
			if (action == null)
				return activity.GetType().Name + " does not take scans";
			var intent = new Intent(action);
			intent.PutExtra(DataWedgeExtra, barcode);
			intent.ActivityType = activity.GetType();
			Host.Post(() => ActivityStack.Launch(intent, null, -1));
			return null;
		}

		// "photo FILE": the picture the camera's next shot takes (Plugin.Media's CrossMedia.NextPhotoPath)
		string Photo(string file)
		{
			if (!File.Exists(file))
				return "photo FILE: no picture file " + file;
			Plugin.Media.CrossMedia.NextPhotoPath = Path.GetFullPath(file);
			return null;
		}

		// "location LATITUDE LONGITUDE": where the phone is from now on (Xamarin.Essentials' Geolocation)
		string Location(string rest)
		{
			var parts = rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			double latitude, longitude;
			if (parts.Length != 2 || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out latitude)
				|| !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out longitude))
				return "location LATITUDE LONGITUDE";
			Xamarin.Essentials.Geolocation.DeviceLocation = new Xamarin.Essentials.Location(latitude, longitude);
			return null;
		}
	}
}
