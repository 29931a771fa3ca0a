using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Android.App;
using Android.Content;
using DrameTia;
using Microsoft.AppCenter.Crashes;

namespace CalbeRix
{
	/// <summary>
	/// The base of the app's screens: going back to the main screen or to the previous one, opening again the screens
	/// that were open when the app stopped, the analytics of the buttons, and the help options (log, export, remote help).
	/// </summary>
	public abstract class ElmetroActivity : Activity
	{
		// the main screen, named as the saved states name it
		const string MainActivityType = "CalbeRix.MainActivity";

		bool onTop;

		protected override void OnResume()
		{
			base.OnResume();
			onTop = true;
		}

		protected override void OnPause()
		{
			onTop = false;
			base.OnPause();
		}

		// the screens close themselves with OnKeyDown(Keycode.Back, null) (their Done and Home buttons): with no key
		// event there is no key up to wait for, the screen goes back now
		public override bool OnKeyDown(Android.Views.Keycode keyCode, Android.Views.KeyEvent e)
		{
			if (keyCode == Android.Views.Keycode.Back && e == null)
			{
				OnBackPressed();
				return true;
			}
			return base.OnKeyDown(keyCode, e);
		}

		// whether this screen is the one in front of the user
		public bool IsActivityOnTop()
		{
			return onTop;
		}

		public bool IMTopActivity()
		{
			return IsActivityOnTop();
		}

		public void RecordGAEvent(string eventName)
		{
			Logger.CreateLog("GA event: " + GetType().Name + " " + eventName);
		}

		public void TrackError(Exception ex)
		{
			Crashes.TrackError(ex);
		}

		// the dialogs of ActivityExtensionMethods, for the screens that call them without "this."
		public AlertDialog DisplayDialog(string title, string message, EventHandler<DialogClickEventArgs> okHandler = null)
		{
			return ActivityExtensionMethods.DisplayDialog(this, title, message, okHandler);
		}

		public AlertDialog DisplayDialog(string title, string message, bool cancelable, string positiveText, string negativeText,
			EventHandler<DialogClickEventArgs> positiveHandler, EventHandler<DialogClickEventArgs> negativeHandler = null)
		{
			return ActivityExtensionMethods.DisplayDialog(this, title, message, cancelable, positiveText, negativeText, positiveHandler, negativeHandler);
		}

		public static AlertDialog DisplayDialog(Activity activity, string title, string message, EventHandler<DialogClickEventArgs> okHandler = null)
		{
			return ActivityExtensionMethods.DisplayDialog(activity, title, message, okHandler);
		}

		public void SelectCompanyDialog(int salesmanId, int clientId, Action onSelected, string selectedCompanyId, Action onCancel = null)
		{
			ActivityExtensionMethods.SelectCompanyDialog(this, salesmanId, clientId, onSelected, selectedCompanyId, onCancel);
		}

		/// <summary>
		/// Opens the screen that was opened from this one when the app stopped, with the values it had.
		/// </summary>
		public void LoadNextActivity()
		{
			var states = ActivityState.States;
			var state = ActivityState.GetState(GetType().FullName);
			if (state == null)
				return;

			int index = states.IndexOf(state);
			if (index < 0 || index + 1 >= states.Count)
				return;

			var next = states[index + 1];
			var type = GetType().Assembly.GetType(next.ActivityType);
			if (type == null)
			{
				ActivityState.RemoveState(next);
				return;
			}

			var intent = new Intent(this, type);
			foreach (var item in next.State)
				intent.PutExtra(item.Key, item.Value);
			StartActivity(intent);
		}

		public void GoBackToMainActivity()
		{
			ActivityState.RemoveStatesUntilGetType(MainActivityType);

			var intent = new Intent(this, Type.GetType(MainActivityType));
			intent.AddFlags(ActivityFlags.ClearTop);
			StartActivity(intent);
			Finish();
		}

		public void GoToPreviousActivity()
		{
			var state = ActivityState.GetState(GetType().FullName);
			if (state != null)
				ActivityState.RemoveState(state);

			Finish();
		}

		/// <summary>
		/// Checks that the salesman's numbering of the documents is still good: not expired and not used up.
		/// When it is not, the log says so and, if asked, the user is told.
		/// </summary>
		public void VerifySequence(bool displayMessage)
		{
			if (!Config.SalesmanSeqValues)
				return;

			bool expired = Config.SalesmanSeqExpirationDate != DateTime.MinValue && Config.SalesmanSeqExpirationDate.Date < DateTime.Today;
			bool usedUp = Config.SalesmanSeqTo > 0 && Config.LastPrintedId >= Config.SalesmanSeqTo;
			if (!expired && !usedUp)
				return;

			Logger.CreateLog("Salesman sequence " + (expired ? "expired " + Config.SalesmanSeqExpirationDate.ToShortDateString() : "used up at " + Config.LastPrintedId));
			if (displayMessage)
				this.DisplayDialog(GetString(Resource.String.warning), GetString(Resource.String.noavailablesequence));
		}

		public bool IsAppInstalled(string packageName)
		{
			try
			{
				PackageManager.GetPackageInfo(packageName, 0);
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		public void SetupPrinter()
		{
			PrinterProvider.PrinterAddress = "";
			if (!Config.PrinterAvailable)
				return;

			var printers = PrinterProvider.AvailablePrinters();
			if (printers.Count == 0)
			{
				this.DisplayDialog(GetString(Resource.String.no_printers_available), GetString(Resource.String.no_printers_available_details));
				return;
			}

			if (printers.Count == 1)
			{
				PrinterProvider.PrinterAddress = printers[0].Address;
				ConfigurePrinter();
				return;
			}

			var builder = new AlertDialog.Builder(this);
			builder.SetTitle(GetString(Resource.String.available_printers_selection));
			builder.SetItems(printers.Select(x => x.Name).ToArray(), (sender, e) =>
			{
				PrinterProvider.PrinterAddress = printers[e.Which].Address;
				ConfigurePrinter();
			});
			builder.SetNegativeButton(GetString(Resource.String.cancel), delegate
			{
			});
			builder.SetCancelable(false);
			builder.Create().Show();
		}

		void ConfigurePrinter()
		{
			var printer = PrinterProvider.CurrentPrinter();
			if (!printer.ConfigurePrinter())
				this.DisplayDialog(GetString(Resource.String.error_configuring_printer), GetString(Resource.String.error_configuring_printer_details));
			else
				this.DisplayDialog(GetString(Resource.String.success), GetString(Resource.String.printer_configured));
		}

		/// <summary>
		/// The help options: send the log, export the data, remote help.
		/// </summary>
		public void AdvancedLog()
		{
			var builder = new AlertDialog.Builder(this);
			builder.SetTitle(GetString(Resource.String.choose_option_to_run));
			builder.SetItems(new[] { GetString(Resource.String.send_log_file), GetString(Resource.String.export_to_export_directory), GetString(Resource.String.remotehelp) }, (sender, e) =>
			{
				if (e.Which == 0)
					SendLog();
				else if (e.Which == 1)
					ExportData();
				else
					RemoteControl();
			});
			builder.SetNegativeButton(GetString(Resource.String.cancel), delegate
			{
			});
			builder.SetCancelable(true);
			builder.Create().Show();
		}

		/// <summary>
		/// Sends the log file, with the settings, to the server.
		/// </summary>
		public void SendLog()
		{
			var progressDialog = ProgressDialog.Show(this, GetString(Resource.String.pleasewait), GetString(Resource.String.connectingtoserver), true);
			string responseMessage = null;

			ThreadPool.QueueUserWorkItem(state =>
			{
				try
				{
					using (var net = new NetAccess())
					{
						net.OpenConnection();
						net.WriteStringToNetwork("SendLogFile");
						net.WriteStringToNetwork(Config.SerializeConfig().Replace(System.Environment.NewLine, "<br>"));
						net.SendFile(Config.LogFile);
						net.WriteStringToNetwork("Goodbye");
						net.CloseConnection();
					}
				}
				catch (Exception ex)
				{
					Logger.CreateLog(ex);
					responseMessage = GetString(Resource.String.senderrormessage);
				}
				finally
				{
					RunOnUiThread(() =>
					{
						progressDialog.Hide();
						if (responseMessage != null)
							this.DisplayDialog(GetString(Resource.String.error), responseMessage);
						else
							this.DisplayDialog(GetString(Resource.String.done), GetString(Resource.String.sendlogmessage));
					});
				}
			});
		}

		/// <summary>
		/// Zips the app's data into the export folder of the device's storage.
		/// </summary>
		public void ExportData(string fileName = "")
		{
			try
			{
				if (string.IsNullOrEmpty(fileName))
					fileName = "ElmetroExport_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");

				string exportFolder = Path.Combine(Config.ElmetroStorage, "Export");
				Directory.CreateDirectory(exportFolder);
				string target = Path.Combine(exportFolder, fileName + ".zip");

				lock (FileOperationsLocker.lockFilesObject)
				{
					var fastZip = new ICSharpCode.SharpZipLib.Zip.FastZip();
					fastZip.CreateZip(target, Config.BasePath, true, null);
				}

				this.DisplayDialog(GetString(Resource.String.done), target);
			}
			catch (Exception ex)
			{
				Logger.CreateLog(ex);
				this.DisplayDialog(GetString(Resource.String.error), ex.Message);
			}
		}

		/// <summary>
		/// Opens the remote help app, so that support can see the device.
		/// </summary>
		public void RemoteControl()
		{
			var intent = new Intent(Intent.ActionView);
			intent.SetData(Android.Net.Uri.Parse("market://details?id=com.teamviewer.quicksupport.market"));
			StartActivity(intent);
		}
	}
}
