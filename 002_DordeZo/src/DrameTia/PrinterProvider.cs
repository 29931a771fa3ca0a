/*
 * Picks the printer class the settings name and runs a print job through dialogs. PrintDocument
 * asks for the number of copies, then uses the stored PrinterAddress or has the user choose from
 * AvailablePrinters. Print then runs the caller's print function on a pool thread while a progress
 * dialog shows, and returns to the UI thread to report any error. PrinterAddress is shared static
 * state: once chosen, every later print skips the printer choice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Preferences;
using Android.Text;
using Android.Widget;

namespace DrameTia
{
	// The printer the settings name and the way the screens print to it. The printers are network printers
	// (host:port); the device's preferences list the ones the phone has (NetworkPrinters, comma separated) and the
	// company's settings name the printer class it prints with (Config.PrinterToUse, a class of this namespace).
	public static class PrinterProvider
	{
		const string DefaultPrinter = "ZebraFourInchesPrinter1";

		/// <summary>
		/// null means not read yet; an empty string from the preferences is a read value, so the
		/// read happens once.
		/// </summary>
		static string printerAddress;

		static ISharedPreferences Preferences
		{
			get { return PreferenceManager.GetDefaultSharedPreferences(Application.Context); }
		}

		// the printer the salesman picked
		public static string PrinterAddress
		{
			get
			{
				// Setting the property changes only this cached value; nothing here writes it back
				// to the preferences.
				if (printerAddress == null)
					printerAddress = Preferences.GetString("PrinterAddress", string.Empty);
				return printerAddress;
			}
			set { printerAddress = value; }
		}

		public static string PrinterToUse
		{
			get { return Config.PrinterToUse; }
			set { Config.PrinterToUse = value; }
		}

		public static IList<PrinterDescription> AvailablePrinters()
		{
			// "a:9100, ,b:9100" gives two printers, because blank items are dropped; an unset
			// preference gives none. Name and Address are the same text.
			return Preferences.GetString("NetworkPrinters", string.Empty).Split(',').Select(x => x.Trim()).Where(x => x.Length > 0)
				.Select(x => new PrinterDescription { Name = x, Address = x }).ToList();
		}

		public static IPrinter CurrentPrinter()
		{
			string name = string.IsNullOrEmpty(PrinterToUse) ? DefaultPrinter : PrinterToUse;
			// "ZebraFourInchesPrinter1" becomes "DrameTia.ZebraFourInchesPrinter1"; a name that
			// has a dot is taken as a full type name, looked up only in this assembly.
			if (!name.Contains("."))
				name = typeof(PrinterProvider).Namespace + "." + name;
			var type = typeof(PrinterProvider).Assembly.GetType(name);
			if (type == null)
			{
				Logger.CreateLog("No printer named " + name + ", printing with " + DefaultPrinter);
				type = typeof(ZebraFourInchesPrinter1);
			}
			// The type needs a parameterless constructor and must implement IPrinter, or this
			// throws.
			return (IPrinter)Activator.CreateInstance(type);
		}

		// Asks how many copies, and the printer when none is picked yet, then prints them while a progress dialog
		// shows; print answers the error to show, or an empty string.
		public static void PrintDocument(Activity activity, Func<int, string> print, int copies)
		{
			var edit = new EditText(activity);
			edit.Text = copies.ToString();
			edit.InputType = InputTypes.ClassNumber;

			var builder = new AlertDialog.Builder(activity);
			builder.SetTitle(activity.GetString(Resource.String.print));
			builder.SetMessage(activity.GetString(Resource.String.howmanycopiesmustprint));
			builder.SetView(edit);
			builder.SetPositiveButton(activity.GetString(Resource.String.print), (sender, e) =>
			{
				int number;
				// Text that isn't a number falls back to the suggested copies.
				if (!int.TryParse(edit.Text, out number))
					number = copies;
				if (!string.IsNullOrEmpty(PrinterAddress))
				{
					Print(activity, print, number);
					return;
				}

				var printers = AvailablePrinters();
				switch (printers.Count)
				{
					case 0:
						ShowMessage(activity, activity.GetString(Resource.String.noavailableprinter));
						break;
					case 1:
						// A lone printer is taken without asking and kept for later prints.
						PrinterAddress = printers[0].Address;
						Print(activity, print, number);
						break;
					default:
						var select = new AlertDialog.Builder(activity);
						select.SetTitle(activity.GetString(Resource.String.selectprinter));
						select.SetItems(printers.Select(x => x.Name).ToArray(), (s, args) =>
						{
							// Which indexes printers in the same order as the names shown.
							PrinterAddress = printers[args.Which].Address;
							Print(activity, print, number);
						});
						select.SetNegativeButton(activity.GetString(Resource.String.cancel), (s, args) => { });
						select.Show();
						break;
				}
			});
			builder.SetNegativeButton(activity.GetString(Resource.String.cancel), (sender, e) => { });
			// The dialog closes only through its buttons.
			builder.SetCancelable(false);
			builder.Show();
		}

		static void Print(Activity activity, Func<int, string> print, int number)
		{
			var progress = ProgressDialog.Show(activity, activity.GetString(Resource.String.printing), activity.GetString(Resource.String.pleasewait), true);
			// print runs off the UI thread, so it must not touch views; it returns the error text,
			// or empty for success.
			ThreadPool.QueueUserWorkItem(state =>
			{
				string error;
				try
				{
					error = print(number);
				}
				catch (Exception ex)
				{
					// Any exception becomes the generic printer error, so the user always gets a
					// message.
					Logger.CreateLog(ex);
					error = activity.GetString(Resource.String.printererror);
				}
				// Dismissing the dialog and showing messages must happen on the UI thread.
				activity.RunOnUiThread(() =>
				{
					progress.Dismiss();
					if (!string.IsNullOrEmpty(error))
						ShowMessage(activity, error);
				});
			});
		}

		static void ShowMessage(Activity activity, string message)
		{
			var builder = new AlertDialog.Builder(activity);
			builder.SetTitle(activity.GetString(Resource.String.warning));
			builder.SetMessage(message);
			builder.SetPositiveButton(activity.GetString(Resource.String.ok), (sender, e) => { });
			builder.Show();
		}
	}
}
