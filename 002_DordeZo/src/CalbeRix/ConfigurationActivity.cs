/*
 * Runs the settings screen of the app. It loads values from the static Config into the form fields
 * when created, and writes them back on pause or before a restore. Its buttons lead to printer
 * setup, scanner setup, logo selection, password changes, viewing or sending the log, server
 * backup restore, data clearing and archive import. Long network and clearing work runs on
 * ThreadPool threads, and results come back through RunOnUiThread to hide progress dialogs and
 * show messages. It also adds and removes an ActivityState entry for this activity type so that
 * the app's screen tracking matches where the user is.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using Android.Telephony;
using DrameTia;
using Android.Net;
using System.Threading;
using Android.Graphics;
using Android.Database;
using Android.Print;
using System.Collections.Generic;
using ICSharpCode.SharpZipLib.Zip;
using System.IO.Compression;
using System.IO;
using static Android.OS.Environment;
using Android.Text;
using Android.Text.Method;
using Android;
using System.Linq;

namespace CalbeRix
{
	[Activity( Label = "@string/configuration", MainLauncher = false, LaunchMode = Android.Content.PM.LaunchMode.SingleTop)]
	public class ConfigurationActivity : ElmetroActivity
	{
		TextView configurationLayoutVersion;
		EditText configurationLayoutInternetServer;
		EditText configurationLayoutLanServer;
		EditText configurationLayoutPort;
		EditText configurationLayoutSSID;
		EditText configurationLayoutVendorName;
		EditText configurationLayoutVendorId;
		TextView configurationLayoutDeviceId;
		TextView configurationLayoutCurrentSSID;
		EditText configurationLayoutNextOrderId;
		Button setPrinter;
		Button setupScanner;
		Button selectLogo;
		Button resetPassword;
		Button seeLog;
		Button sendLog;
		Button exportButton;
		Button restoreButton;
		/// <summary>
		/// Request code for the logo chooser started by SelectLogo; it keeps that result apart from
		/// the import result in OnActivityResult.
		/// </summary>
		const int SELECT_LOGO = 1;
		Button cleanButton;
		/// <summary>
		/// Request code for the file chooser started by ImportButton_Click; OnActivityResult acts
		/// on this code only, and only when the result is Ok.
		/// </summary>
		const int SELECT_FILE_TO_IMPORT = 2;

		/// <summary>
		/// Each dialog in this list is dismissed and disposed in OnDestroy, with any error from
		/// that ignored.
		/// </summary>
		List<AlertDialog> dialogs = new List<Android.App.AlertDialog>();

		protected override void OnCreate(Bundle bundle)
		{

			base.OnCreate (bundle);
			// The view fields must be bound before the lines below fill them in, so this has to
			// run right after base.OnCreate.
			InitializeActivity ();

			configurationLayoutVersion.Text = Config.Version;

			// Known gateway hosts are shown as short codes, and SaveConfiguration maps the same
			// codes back. For example, "demo.example" shows as "2", and typing "2" saves
			// "demo.example". Any other host is shown and saved as it stands.
			configurationLayoutInternetServer.Text = Config.IPAddressGateway;
			if (Config.IPAddressGateway == "app.example")
				configurationLayoutInternetServer.Text = "1";
			if (Config.IPAddressGateway == "demo.example")
				configurationLayoutInternetServer.Text = "2";
			if (Config.IPAddressGateway == "server18.example")
				configurationLayoutInternetServer.Text = "3";
			if (Config.IPAddressGateway == "server21.example")
				configurationLayoutInternetServer.Text = "4";
			if (Config.IPAddressGateway == "server23.example")
				configurationLayoutInternetServer.Text = "5";
			if (Config.IPAddressGateway == "server6.example")
				configurationLayoutInternetServer.Text = "6";
			if (Config.IPAddressGateway == "sandbox.example")
				configurationLayoutInternetServer.Text = "7";
			if (Config.IPAddressGateway == "server25.example")
				configurationLayoutInternetServer.Text = "8";
			if (Config.IPAddressGateway == "office.example")
				configurationLayoutInternetServer.Text = "20";

			configurationLayoutLanServer.Text = Config.LanAddress;
			configurationLayoutPort.Text = Config.Port.ToString(System.Globalization.CultureInfo.InvariantCulture);
			configurationLayoutSSID.Text = Config.SSID;
			configurationLayoutVendorName.Text = Config.VendorName;
			configurationLayoutVendorId.Text = Config.SalesmanId.ToString(System.Globalization.CultureInfo.InvariantCulture);
			configurationLayoutDeviceId.Text = Config.DeviceId;
			// The brackets make an empty SSID visible as "[]" rather than a blank field.
			configurationLayoutCurrentSSID.Text = "[" + Config.GetSSID () + "]";

			// Salesman name and id can be edited only when salesman changes are allowed and no
			// supervisor id is set.
			configurationLayoutVendorName.Enabled = configurationLayoutVendorId.Enabled =
				Config.CanChangeSalesmanId && Config.SupervisorId == 0;

			// Invisible rather than Gone, so the button keeps its space in the layout.
			setPrinter.Visibility = Config.PrinterAvailable ? ViewStates.Visible : ViewStates.Invisible;

			// Server, LAN address, port and SSID are locked or unlocked together by the single
			// connection-settings flag.
			configurationLayoutInternetServer.Enabled = configurationLayoutPort.Enabled =
				configurationLayoutSSID.Enabled = configurationLayoutLanServer.Enabled = Config.CanModifyConnectSett;

			// The scanner row stays only for scanner type 3 and is removed from the layout for any
			// other value.
			if (Config.ScannerToUse != 3) {
				var scannerGroup = FindViewById<TableRow>(Resource.Id.scannerGroup);
				scannerGroup.Visibility = ViewStates.Gone;
			}

			// Selecting all text on focus lets a value be replaced by simply typing over it.
			configurationLayoutPort.SetSelectAllOnFocus(true);
			configurationLayoutLanServer.SetSelectAllOnFocus(true);
			configurationLayoutInternetServer.SetSelectAllOnFocus(true);
			configurationLayoutSSID.SetSelectAllOnFocus(true);
			configurationLayoutVendorId.SetSelectAllOnFocus(true);
			configurationLayoutVendorName.SetSelectAllOnFocus(true);
		}

		/// <summary>
		/// Inflates ConfigLayout, binds every widget field by resource id, and hooks the click
		/// handlers. OnDestroy later unhooks the same handlers.
		/// </summary>
		void InitializeActivity()
		{

			SetContentView (Resource.Layout.ConfigLayout);
			configurationLayoutVersion = FindViewById (Resource.Id.configurationLayoutVersion) as TextView;
			configurationLayoutInternetServer = FindViewById (Resource.Id.configurationLayoutInternetServer) as EditText;
			configurationLayoutLanServer = FindViewById (Resource.Id.configurationLayoutLanServer) as EditText;
			configurationLayoutPort = FindViewById (Resource.Id.configurationLayoutPort) as EditText;
			configurationLayoutSSID = FindViewById (Resource.Id.configurationLayoutSSID) as EditText;
			configurationLayoutVendorName = FindViewById (Resource.Id.configurationLayoutVendorName) as EditText;
			configurationLayoutVendorId = FindViewById (Resource.Id.configurationLayoutVendorId) as EditText;
			configurationLayoutDeviceId = FindViewById (Resource.Id.configurationLayoutDeviceId) as TextView;
			configurationLayoutCurrentSSID = FindViewById (Resource.Id.configurationLayoutCurrentSSID) as TextView;
			configurationLayoutNextOrderId = FindViewById (Resource.Id.configurationLayoutNextOrderId) as EditText;

			setPrinter = FindViewById (Resource.Id.setPrinter) as Button;
			setupScanner = FindViewById<Button>(Resource.Id.setupScanner);
			selectLogo = FindViewById<Button>(Resource.Id.selectLogo);
			resetPassword = FindViewById (Resource.Id.resetPassword) as Button;
			seeLog = FindViewById (Resource.Id.seeLog) as Button;
			sendLog = FindViewById (Resource.Id.sendLog) as Button;
			exportButton = FindViewById (Resource.Id.exportButton) as Button;
			restoreButton = FindViewById (Resource.Id.restoreButton) as Button;
			cleanButton = FindViewById (Resource.Id.cleanButton) as Button;

			setPrinter.Click += new System.EventHandler (SetPrinterClicked);
			setupScanner.Click += SetupScanner_Click;
			selectLogo.Click += SetLogoClicked;
			resetPassword.Click += ResetPassword_Click;
			seeLog.Click += SeeLog_Click;
			sendLog.Click += SendLog_Click;
			exportButton.Click += ExportButton_Click;
			restoreButton.Click += RestoreButton_Click;
			cleanButton.Click += CleanButton_Click;
		}

		protected override void OnStart ()
		{
			base.OnStart ();

			// Registers this activity type in ActivityState once. If an entry already exists, it
			// is left as it is, so a restart of the activity adds no duplicate.
			ActivityState state = ActivityState.GetState (GetType ().FullName);
			if (state == null) {
				state = new ActivityState ();
				state.ActivityType = GetType ().FullName;
				ActivityState.AddState (state);
			}
		}

		protected override void OnPause ()
		{
			base.OnPause ();
			// Leaving the screen saves the form. The result is ignored here, so invalid port or id
			// input only stops the save part way through.
			SaveConfiguration ();
		}

		protected override void OnResume()
		{
			base.OnResume ();
			LoadNextActivity ();
		}

		public override bool OnCreateOptionsMenu (IMenu menu)
		{
			MenuInflater.Inflate(Resource.Menu.Navigation, menu);
			return true;
		}

		/// <summary>
		/// Opening the menu removes this screen's state entry and finishes the activity before the
		/// menu is shown.
		/// </summary>
		public override bool OnMenuOpened (int featureId, IMenu menu)
		{
			ActivityState state = ActivityState.GetState (GetType ().FullName);
			if (state != null)
				ActivityState.RemoveState (state);

			Finish ();

			return base.OnMenuOpened (featureId, menu);
		}

		public override bool OnPrepareOptionsMenu (IMenu menu)
		{
			return base.OnPrepareOptionsMenu (menu);
		}

		public override bool OnKeyDown(Keycode keyCode, KeyEvent e)
		{
			// Only the Back key removes the state entry; every key is still passed on to the base
			// handler.
			if (keyCode == Keycode.Back) {
				ActivityState state = ActivityState.GetState (GetType ().FullName);
				if (state != null)
					ActivityState.RemoveState (state);
			}

			return base.OnKeyDown (keyCode, e);
		}

		void SetPrinterClicked (object sender, System.EventArgs e)
		{
			RecordGAEvent ("Set Printer button");
			// The current printer address is cleared first. If no printer is chosen afterwards,
			// for example when none are found or the chooser is cancelled, the address stays
			// empty.
			PrinterProvider.PrinterAddress = "";
			if (Config.PrinterAvailable) {
				var printers = PrinterProvider.AvailablePrinters ();

				// With 0 printers an explanation is shown, with exactly 1 it is picked without
				// asking, and with 2 or more the user chooses from a list.
				switch (printers.Count) {
				case 0:
					this.DisplayDialog (GetString (Resource.String.no_printers_available), GetString (Resource.String.no_printers_available_details));
					break;
				case 1:
					PrinterProvider.PrinterAddress = printers [0].Address;
					ConfigurePrinter ();
					break;
				default:
					SelectPrinter (printers, true, ConfigurePrinter);
					break;
				}
			}
		}

		void SelectPrinter (IList<DrameTia.PrinterDescription> printers, bool preOrder, Action doit)
		{
			// Ask which printer the user intends to print to.
			var builder = new AlertDialog.Builder (this);
			builder.SetTitle (GetString (Resource.String.available_printers_selection));
			// The names array is built in the same order as printers, so the tapped index e.Which
			// picks the matching description. The address is set before doit runs, so the callback
			// sees the chosen printer.
			builder.SetItems (printers.Select (x => x.Name).ToArray (), delegate (object sender, DialogClickEventArgs e) {
				DrameTia.PrinterDescription printer = printers [e.Which];
				PrinterProvider.PrinterAddress = printer.Address;
				doit ();
			});

			builder.SetNegativeButton (GetString (Resource.String.cancel), delegate {
			});

			builder.SetCancelable (false);
			var dialog = builder.Create ();
			dialog.Show ();
		}

		void ConfigurePrinter()
		{
			// Configure the new printer
			DrameTia.IPrinter printer = PrinterProvider.CurrentPrinter();
			// PrinterProvider.CurrentPrinter is read after PrinterAddress has been set by the
			// caller. Success or failure is reported to the user in a dialog.
			if (!printer.ConfigurePrinter())
				this.DisplayDialog (GetString (Resource.String.error_configuring_printer), GetString (Resource.String.error_configuring_printer_details));
			else 
				this.DisplayDialog (GetString (Resource.String.success), GetString (Resource.String.printer_configured));
		}

		void SetupScanner_Click (object sender, EventArgs e)
		{
			Intent intent = new Intent(this, typeof(SetupScanner));
			StartActivity(intent);
		}

		void SetLogoClicked (object sender, System.EventArgs e)
		{
			RecordGAEvent ("Set logo button");

			// An existing logo needs confirmation first. Yes clears it and then opens the chooser,
			// and No does nothing.
			if (Config.CompanyLogo.Length > 0)
				this.DisplayDialog (GetString (Resource.String.warning), GetString (Resource.String.delete_logo_text),
					false, GetString (Resource.String.yes), GetString (Resource.String.no),
					delegate {
						// Process answer
						DeleteLogo ();
						SelectLogo ();
					}, null);
			else
				SelectLogo ();
		}

		/// <summary>
		/// Resets the logo data and all three size fields together, so no stale dimensions remain
		/// once the logo is empty.
		/// </summary>
		void DeleteLogo()
		{
			Config.CompanyLogo = "";
			Config.CompanyLogoHeight = 0;
			Config.CompanyLogoSize = 0;
			Config.CompanyLogoWidth = 0;
		}

		void SelectLogo ()
		{
			var intent = new Intent ();
			intent.SetAction (Intent.ActionGetContent);
			// Any MIME type is accepted, and the choice returns to OnActivityResult with
			// SELECT_LOGO.
			intent.SetType ("*/*");
            StartActivityForResult(Intent.CreateChooser(intent, GetString(Resource.String.select_file)), SELECT_LOGO);
		}

		void ResetPassword_Click (object sender, System.EventArgs e)
		{
			var builder = new AlertDialog.Builder (this);
			builder.SetTitle ("Reset Password");
			string[] items = { GetString (Resource.String.reset_inventory_password), GetString (Resource.String.reset_add_inventory_password) };
			// Index 0 changes the inventory password, and any other index changes the
			// add-inventory password. The outer sender and e are passed on, not the dialog's own
			// arguments.
			builder.SetItems (items, delegate(object sender1, DialogClickEventArgs e1) {
				// Process answer
				if (e1.Which == 0)
				{
					SetInventoryPassword_Click (sender, e);
				}
				else
				{
					AddInventoryPassword_Click(sender, e);
				}
			});

			builder.SetNegativeButton (GetString (Resource.String.cancel), delegate(object sender1, DialogClickEventArgs e1) {
			});
			var dialog = builder.Create ();
			builder.SetCancelable (true);
			dialog.Show ();
		}

		/// <summary>
		/// Shows a three-field dialog. The typed current password must equal currentPassword
		/// exactly, and the two new entries must match each other. Only then is positiveAction
		/// called with the new text, so two empty new fields also pass. Otherwise an error is shown
		/// and nothing changes.
		/// </summary>
		private void ShowChangePasswordDialog(string currentPassword, Action<string> positiveAction)
		{
			var inflater = Android.Views.LayoutInflater.From (this);
			var view = inflater.Inflate(Resource.Layout.AlertPasswordChange, null);

			var builder = new Android.App.AlertDialog.Builder(this);
			builder.SetView(view);

			var current = view.FindViewById<EditText>(Resource.Id.password);
			var new1 = view.FindViewById<EditText>(Resource.Id.passwordNew);
			var new2 = view.FindViewById<EditText>(Resource.Id.passwordNewRep);

			// Each field is masked both through its input type and through the password
			// transformation, so the text shows as dots.
			current.InputType = InputTypes.TextVariationPassword;
			current.TransformationMethod = PasswordTransformationMethod.Instance;
			new1.InputType = InputTypes.TextVariationPassword;
			new1.TransformationMethod = PasswordTransformationMethod.Instance;
			new2.InputType = InputTypes.TextVariationPassword;
			new2.TransformationMethod = PasswordTransformationMethod.Instance;

			builder.SetCancelable (false);
			builder.SetPositiveButton(GetString(Resource.String.ok), delegate (object sender1, DialogClickEventArgs e111)
			{
				// Perform action on clicks
				if (current.Text != currentPassword)
				{
					this.DisplayDialog(GetString(Resource.String.error), GetString(Resource.String.error_invalid_password));
					return;
				}

				if (new1.Text != new2.Text) {
					this.DisplayDialog(GetString(Resource.String.error), GetString(Resource.String.error_passwords_not_match));
					return;
				}

				positiveAction(new1.Text);
			});

			// Declared before the negative handler so the lambda can capture it. It is assigned by
			// Create before the dialog is shown, so it is set by the time Cancel is tapped.
			AlertDialog alertDialog = null;
			builder.SetNegativeButton (GetString (Resource.String.cancel), delegate(object sender1, DialogClickEventArgs e1) {
				alertDialog.Cancel();
			});
			alertDialog = builder.Create();
			alertDialog.Show();
		}

		void SetInventoryPassword_Click (object sender, System.EventArgs e)
		{
			RecordGAEvent ("Set inventory password button");

			ShowChangePasswordDialog(Config.InventoryPassword, (newPassword) =>
			{
				Config.InventoryPassword = newPassword;
			});
		}

		void AddInventoryPassword_Click (object sender, System.EventArgs e)
		{
			RecordGAEvent ("Add inventory password button");

			ShowChangePasswordDialog(Config.AddInventoryPassword, (newPassword) =>
			{
				Config.AddInventoryPassword = newPassword;
			});
		}

		void SeeLog_Click (object sender, System.EventArgs e)
		{
			using (Intent intent = new Intent(this, typeof(DumpLogFileActivity))) {
				StartActivity(intent);
			}
		}

		void SendLog_Click (object sender, System.EventArgs e)
		{
			// The Config flag chooses between an email intent and a direct upload to a fixed host
			// on port 9999.
			if (Config.SendLogByEmail)
				SendLogByEmail ();
			else {
				try {
					NetAccess netAccess = new NetAccess ();
					// The upload sends the command, then the serialized config with line breaks
					// turned into "<br>", then the log file, then "Goodbye". It all runs on the
					// calling thread, and the sleep holds that thread for one second.
					netAccess.OpenConnection ("app.example", 9999);
					netAccess.WriteStringToNetwork ("SendLogFile");
					netAccess.WriteStringToNetwork (Config.SerializeConfig().Replace(System.Environment.NewLine, "<br>"));
					netAccess.SendFile (Config.LogFile);
					netAccess.WriteStringToNetwork ("Goodbye");

					// Closing the netaccess too fast may cause the server to miss the command
					Thread.Sleep (1000);

					netAccess.CloseConnection ();

					this.DisplayDialog (GetString (Resource.String.success), GetString (Resource.String.log_file_sent_successfully));
				} catch (Exception ex) {
					Logger.CreateLog (ex);
					this.DisplayDialog ( GetString(Resource.String.error), GetString(Resource.String.error_connecting_server));
				}
			}
		}

		void SendLogByEmail()
		{
			try {
				Intent email = new Intent(Android.Content.Intent.ActionSend);
				email.SetType("message/rfc822");

				email.PutExtra(Android.Content.Intent.ExtraEmail, new string[]{"iphonelog@mail.example"});
				email.PutExtra(Android.Content.Intent.ExtraSubject, "Android Log File");

				string log = Config.SerializeConfig () + System.IO.File.ReadAllText (Config.LogFile);
				// Beyond 400000 characters, only the last quarter is kept after a fresh copy of
				// the config. For example, a length of 800000 gives a start of 800000 / 4 * 3 =
				// 600000, which keeps 200000 characters.
				if (log.Length > 400000)
					log = Config.SerializeConfig() + log.Substring (log.Length / 4 * 3);

				// The mail body carries the serialized config. The log itself travels as the
				// attachment set up below.
				email.PutExtra(Android.Content.Intent.ExtraText, Config.SerializeConfig()); 
				email.SetType("text/plain");

				try {
					// The log is copied to external storage under a fixed name so the mail app can
					// read it through a file URI. Any earlier copy is deleted first.
					string storageLogFile = System.IO.Path.Combine(Android.OS.Environment.ExternalStorageDirectory.AbsolutePath, "elmetro_logfile.txt");
					if (File.Exists(storageLogFile))
						File.Delete(storageLogFile);

					File.Copy(Config.LogFile,storageLogFile, true);

					// The previous log is copied next to it when present, but only the current log
					// copy is attached.
					if (File.Exists(Config.LogFilePrevious)) {
						string storageLogFilePrevious = System.IO.Path.Combine(Android.OS.Environment.ExternalStorageDirectory.AbsolutePath, "elmetro_logfile_1.txt");
						File.Copy(Config.LogFilePrevious,storageLogFilePrevious, true);
					}

					using (var file = new Java.IO.File(storageLogFile)) {
						using (var uri = Android.Net.Uri.FromFile(file)) {
							email.PutExtra(Android.Content.Intent.ExtraStream, uri);
							StartActivity(email);
						}
					}
				} catch {
				}

			} catch (Exception ex) {
				Logger.CreateLog (ex);
				this.DisplayDialog ( GetString(Resource.String.error), ex.Message);
			}
		}

		void ExportButton_Click (object sender, System.EventArgs e)
		{
			ExportData("");
		}

		void RestoreButton_Click (object sender, System.EventArgs e)
		{
			// Form values are saved first, so the restore uses the current server and salesman id.
			// An unparsable port or id stops the restore with an error.
			if (!SaveConfiguration()) {
				this.DisplayDialog (GetString (Resource.String.error), GetString (Resource.String.save_configuration_failed_invalid_values));
				return;
			}

			RestoreData0();
		}

		/// <summary>
		/// First step of the restore chain, RestoreData0 to RestoreData3, which asks for
		/// confirmation before anything is fetched.
		/// </summary>
		private void RestoreData0()
		{
			AlertDialog mainDialog = null;
			mainDialog = this.DisplayDialog(GetString(Resource.String.warning),  GetString(Resource.String.warning_restore_data),
				false,  GetString(Resource.String.yes),  GetString(Resource.String.no),
				delegate (object sender, DialogClickEventArgs e)
				{
					mainDialog?.Cancel();
					RestoreData1();
				},
				delegate (object sender, DialogClickEventArgs e)
				{
				});
		}

		/// <summary>
		/// Fetches the list of backup sessions on a worker thread while a progress dialog is shown,
		/// then hands the filtered lists to RestoreData2 on the UI thread.
		/// </summary>
		private void RestoreData1()
		{
			var progressDialog = ProgressDialog.Show (this, GetString(Resource.String.restore_device), GetString(Resource.String.please_wait),
				true);
			string responseMessage = null;
			NetAccess netAccess = new NetAccess ();
			string[] availableSessionsArray = null;
			List<string> available = new List<string> ();
			List<string> avaiableSource = new List<string> ();

			ThreadPool.QueueUserWorkItem (delegate {
				try {
					netAccess.OpenConnection ();
					netAccess.WriteStringToNetwork ("HELO");
					netAccess.WriteStringToNetwork (Config.GetAuthString());
					netAccess.WriteStringToNetwork ("BackgroundDataSyncAvailableSessionsCommand");
					string availableSessions = netAccess.ReadStringFromNetwork ();

					netAccess.CloseConnection ();

					// An empty reply sets the no-sessions message and throws, so the catch keeps
					// that specific message instead of the generic one.
					if (string.IsNullOrEmpty (availableSessions)) {
						responseMessage =  GetString(Resource.String.there_is_no_sessions);
						throw new System.Exception ( GetString(Resource.String.there_is_no_sessions));
					}

					// Sessions are separated by '|' and fields by '='. A session counts only when
					// field 1 equals the salesman id. For example, "a=42=b=T" with salesman 42
					// adds the label "Android Backup" plus a new line and the timestamp text
					// followed by "T", and the source "a=42=b".
					availableSessionsArray = availableSessions.Split ('|');

					string salesmanCode = Config.SalesmanId.ToString (System.Globalization.CultureInfo.InvariantCulture);

					foreach (string session in availableSessionsArray) {
						string[] line = session.Split ('=');
						if (line.Length > 1) {
							if (line [1] == salesmanCode) {
								available.Add ("Android Backup" + System.Environment.NewLine +  GetString(Resource.String.timestamp) + line [3]);
								avaiableSource.Add (string.Format ("{0}={1}={2}", line [0], line [1], line [2]));
							} 
						}
					}
				} catch (System.Exception ex) {
					Logger.CreateLog (ex);

					if (string.IsNullOrEmpty (responseMessage))
						responseMessage =  GetString(Resource.String.sync_failed_retry);
					return;
				}

				finally {
					// The finally block runs whether the fetch succeeded or failed. On the UI
					// thread it hides the progress dialog, shows any error, and then opens the
					// session chooser with whatever was collected, which may be empty.
					RunOnUiThread(() =>
					{
						RunOnUiThread(() =>
						{
							progressDialog.Hide();
						});

						if (!string.IsNullOrEmpty(responseMessage))
							this.DisplayDialog(GetString(Resource.String.error), responseMessage);

						RestoreData2(netAccess, availableSessionsArray, available, avaiableSource);
					});
				}
			});
		}

		/// <summary>
		/// Shows the collected labels as a single-choice list. The chosen index selects the
		/// matching entry in avaiableSource, because both lists were filled together in the same
		/// order.
		/// </summary>
		private void RestoreData2(NetAccess netAccess, string[] availableSessionsArray, List<string> available, List<string> avaiableSource)
		{
			try {
				var alert = new Android.App.AlertDialog.Builder (this);
				alert.SetTitle ( GetString(Resource.String.available_sessions));
				var which = -1;

				alert.SetSingleChoiceItems (available.ToArray (), -1, (sender1, e1) => {
					which = e1.Which;
				});

				alert.SetNegativeButton(GetString(Resource.String.cancel), delegate(object sender2, DialogClickEventArgs e2) {
				});	
				AlertDialog dialog = null;
				alert.SetPositiveButton(GetString(Resource.String.restore), delegate(object sender2, DialogClickEventArgs e2) {
					dialog?.Cancel();

					// Restore without a selection leaves which at -1 and does nothing.
					if (which > -1) {
						string fileName = avaiableSource [which];
						RestoreData3(fileName, netAccess);
					}
				});

				dialog = alert.Create ();
				alert.SetCancelable (false);
				dialog.Show ();
			} catch (Exception ex) {
				Logger.CreateLog (ex);
				this.DisplayDialog (GetString (Resource.String.success), GetString (Resource.String.sync_failed_retry));
			}
		}

		/// <summary>
		/// Downloads the chosen backup archive to a temp file on a worker thread, wipes local data
		/// and settings, and rebuilds configuration and static data before unpacking the archive on
		/// the UI thread.
		/// </summary>
		private void RestoreData3(string fileName, NetAccess netAccess)
		{
			var progressDialog = ProgressDialog.Show (this, GetString(Resource.String.restore_device), GetString(Resource.String.please_wait),
				true);
			string responseMessage = null;
			string tempFile = System.IO.Path.GetTempFileName();

			ThreadPool.QueueUserWorkItem (delegate {
				try {
					netAccess.OpenConnection ();
					netAccess.WriteStringToNetwork ("HELO");
					netAccess.WriteStringToNetwork (Config.GetAuthString());
					netAccess.WriteStringToNetwork ("BackgroundDataSyncSendFileCommand");
					netAccess.WriteStringToNetwork (fileName);
					netAccess.ReceiveFile (tempFile);
					netAccess.CloseConnection ();

					// Clears data and settings directly, without the confirmation dialog, because
					// fromButton is false.
					ClearData(false, true);

					Config.Initialize();

					// We need to save the default configuration.
					SaveConfiguration();

					// A non-empty result from the static-data download is treated as an error
					// message in the finally block.
					responseMessage = DataAccessEx.DownloadStaticData ();

				} catch (System.Exception ex) {
					Logger.CreateLog (ex);
					responseMessage =  GetString(Resource.String.sync_failed_retry);
					return;
				}

				finally {		
					RunOnUiThread (delegate () {
						

						// On error the progress dialog is hidden and the message is shown, and the
						// downloaded archive is left in place.
						if (!string.IsNullOrEmpty (responseMessage)) {
							RunOnUiThread(() => {
								progressDialog.Hide();
							});
							this.DisplayDialog (GetString (Resource.String.error), responseMessage);
						} else {
							ActivityState state = ActivityState.GetState (GetType ().FullName);
							if (state != null)
								ActivityState.RemoveState (state);

							// The archive is unpacked into CodeBase only after the static data has
							// been downloaded. Config and DataAccessEx are then reinitialized so
							// they read the restored files.
							ExtractArchive (tempFile, Config.CodeBase);

							Config.Initialize();
							DataAccess.ReceivedData = true;
							// Show all the data available by now.
							ClientsFragment.routeDate = DateTime.Today;
							Config.SaveAppStatus();

							DataAccessEx.Initialize();


							if (File.Exists(tempFile))
								File.Delete(tempFile);

							RunOnUiThread(() => {
								progressDialog.Hide();
							});
							// Confirming the success dialog reloads saved activity states and
							// moves on to the next activity before this one closes.
							this.DisplayDialog (GetString (Resource.String.success), GetString (Resource.String.please_restart_application),
								delegate (object sender, DialogClickEventArgs e) {
									// Process answer
									ActivityState.Load ();

									// Load the next activity
									LoadNextActivity ();
									Finish ();
								});
						}
					});
				}
			});
		}

		/// <summary>
		/// Lets the user pick any openable file; the result comes back to OnActivityResult with
		/// SELECT_FILE_TO_IMPORT.
		/// </summary>
		void ImportButton_Click (object sender, System.EventArgs e)
		{
			Intent intent = new Intent();
			intent.SetType("*/*");
			intent.SetAction(Intent.ActionGetContent);
			intent.AddCategory (Intent.CategoryOpenable);
			StartActivityForResult (Intent.CreateChooser (intent, GetString (Resource.String.select_file)), SELECT_FILE_TO_IMPORT);
		}

		/// <summary>
		/// Empties CodeBase, keeping subdirectories whose names start with '.', then unpacks the
		/// archive into BasePath. After reinitializing, it applies a serialized_config file from
		/// CodeBase when one exists.
		/// </summary>
		public void ImportFile(string path)
		{
			System.IO.DirectoryInfo di = new System.IO.DirectoryInfo(Config.CodeBase);

			foreach (System.IO.FileInfo file in di.GetFiles())
			{
				file.Delete();
			}
			foreach (System.IO.DirectoryInfo subDirectory in di.GetDirectories())
			{
				if (!subDirectory.Name.StartsWith ("."))
					subDirectory.Delete(true);
			}

			ExtractArchive (path, Config.BasePath);

			// The received-data flag is saved before Config.Initialize, so the status written here
			// is what the reinitialized Config reads.
			DataAccess.ReceivedData = true;
			Config.SaveAppStatus();

			Config.Initialize();
			DataAccessEx.Initialize();

			string savedSettings = System.IO.Path.Combine (Config.CodeBase, "serialized_config");
			if (System.IO.File.Exists (savedSettings)) {
				string content;
				using (StreamReader reader = new StreamReader(savedSettings)) {
					content = reader.ReadToEnd ();
				}

				Config.SetConfigSettings (content, true);
				Config.SaveSettings ();
			}
		}

		/// <summary>
		/// Unpacks every file and directory entry of a zip under targetDirectory, or under the
		/// working directory when the target is null or empty.
		/// </summary>
		private static void ExtractArchive(string zipPath, string targetDirectory)
		{
			string baseDir = System.IO.Path.GetFullPath(string.IsNullOrEmpty(targetDirectory) ? "." : targetDirectory);
			// The trailing separator stops the prefix check below from matching a sibling folder,
			// such as "/data/app2/x" against "/data/app".
			if (!baseDir.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
				baseDir += System.IO.Path.DirectorySeparatorChar;
			Directory.CreateDirectory(baseDir);

			using (var zip = new ICSharpCode.SharpZipLib.Zip.ZipFile(zipPath)) {
				foreach (ZipEntry entry in zip) {
					string destination = System.IO.Path.GetFullPath(System.IO.Path.Combine(baseDir, entry.Name));
					// An entry whose resolved path falls outside baseDir, for example a name with
					// "../", is skipped rather than written.
					if (!destination.StartsWith(baseDir, StringComparison.Ordinal))
						continue;

					if (entry.IsDirectory) {
						Directory.CreateDirectory(destination);
						continue;
					}
					if (!entry.IsFile)
						continue;

					// Parent folders are created for each file, since an archive need not list its
					// directories before the files inside them.
					Directory.CreateDirectory(System.IO.Path.GetDirectoryName(destination));
					using (var input = zip.GetInputStream(entry))
					using (var output = File.Create(destination)) {
						input.CopyTo(output);
					}
				}
			}
		}

		void CleanButton_Click (object sender, System.EventArgs e)
		{
			var builder = new AlertDialog.Builder (this);
			builder.SetTitle (GetString (Resource.String.clear_data));
			// Index 0 clears only the log, index 1 clears transaction data, and index 2 clears
			// transaction data together with configuration.
			string[] items = { GetString (Resource.String.clear_log), GetString (Resource.String.clear_transaction), GetString (Resource.String.clear_transaction_configuration) };
			builder.SetItems (items, delegate(object sender1, DialogClickEventArgs e1) {
				// Process answer
				if (e1.Which == 0)
					ClearLogFile ();
				else if (e1.Which == 1)
					ClearData(true);
				else
					ClearData(true, true);
			});

			builder.SetNegativeButton (GetString (Resource.String.cancel), delegate(object sender1, DialogClickEventArgs e1) {
			});
			var dialog = builder.Create ();
			builder.SetCancelable (true);
			dialog.Show ();
		}

		void ClearLogFile ()
		{
			RecordGAEvent ("Clear log button");
			Logger.ClearFile ();
		}

		/// <summary>
		/// With fromButton false, data is cleared immediately on the calling thread, and settings
		/// too when all is set. With fromButton true, a confirmation is shown first and the work
		/// runs in the background.
		/// </summary>
		void ClearData(bool fromButton, bool all = false)
		{
			// We need to reset all this to TRUE again, even if all setting or data is returned to default.
			var acceptedTerms = Config.AcceptedTermsAndConditions;
			var loginConfig = Config.SignedIn;
			var enabledlogin = Config.EnableLogin;

			if (!fromButton)
			{
				if (all)
					Config.ClearSettings ();
				
				DataAccess.ClearData ();
				return;
			}


			this.DisplayDialog (GetString(Resource.String.warning), GetString(Resource.String.are_you_sure_clear_data_y_or_n),
				false,  GetString(Resource.String.yes),  GetString(Resource.String.no),
				delegate (object sender2, DialogClickEventArgs e2) {
					
					var progressDialog = ProgressDialog.Show (this, GetString (Resource.String.restore_device), "",
						true);
					ThreadPool.QueueUserWorkItem (delegate {
						try {
							// force a backup
							BackgroundDataSync.ForceBackup();

							ActivityState state = ActivityState.GetState (GetType ().FullName);
							if (state != null)
								ActivityState.RemoveState (state);

							if (all)
								Config.ClearSettings ();
							
							DataAccess.ClearData ();

							Config.Initialize();
							DataAccessEx.Initialize();
							Config.AcceptedTermsAndConditions = acceptedTerms;
							Config.SignedIn = loginConfig;
							Config.EnableLogin = enabledlogin;
							Config.SaveSettings();

							} catch (Exception ex) {
							// Any failure is passed to TrackError, and the finally block still
							// hides the progress dialog.
							TrackError(ex);
						} finally {
							RunOnUiThread (() => {
								progressDialog.Hide ();
							});
						}
					});
				}, null);

		}

		protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
		{
			base.OnActivityResult(requestCode, resultCode, data);

			if (resultCode == Result.Ok && requestCode == SELECT_FILE_TO_IMPORT) {
				try {
					Android.Net.Uri uri = data.Data;
					string newFile = System.IO.Path.GetTempFileName();
					// Copies the picked content into a temp file in 10000-byte chunks. Read
					// returns 0 only at the end of the stream, which ends the loop.
					Stream instream = ContentResolver.OpenInputStream(uri);
					Java.IO.FileOutputStream outstream = new Java.IO.FileOutputStream (new Java.IO.File (newFile));
					byte[] buffer = new byte[10000];
					while (true) {
						int len = instream.Read (buffer, 0, 10000);
						if (len==0)
							break;
						
						outstream.Write (buffer, 0, len);
					}
					instream.Close ();
					outstream.Close ();

					// The import runs on the UI thread. Any failure in the copy or the import is
					// logged and its message is shown.
					ImportFile (newFile);
				} catch (Exception ex) {
					Logger.CreateLog (ex);
					this.DisplayDialog (GetString (Resource.String.error), ex.Message);
				}
			}
		}

		/// <summary>
		/// Writes the form back into Config and returns false when the port or salesman id is not
		/// an integer, including when it is empty. Values assigned before the failing field are
		/// already stored by then.
		/// </summary>
		bool SaveConfiguration()
		{
			Config.IPAddressGateway = configurationLayoutInternetServer.Text;
			if (Config.IPAddressGateway == "1")
				Config.IPAddressGateway = "app.example";
			if (Config.IPAddressGateway == "2")
				Config.IPAddressGateway = "demo.example";
			if (Config.IPAddressGateway == "3")
				Config.IPAddressGateway = "server18.example";
			if (Config.IPAddressGateway == "4")
				Config.IPAddressGateway = "server21.example";
			if (Config.IPAddressGateway == "5")
				Config.IPAddressGateway = "server23.example";
			if (Config.IPAddressGateway == "6")
				Config.IPAddressGateway = "server6.example";
			if (Config.IPAddressGateway == "7")
				Config.IPAddressGateway = "sandbox.example";
			if (Config.IPAddressGateway == "8")
				Config.IPAddressGateway = "server25.example";
			if (Config.IPAddressGateway == "20")
				Config.IPAddressGateway = "office.example";

			Config.LanAddress = configurationLayoutLanServer.Text;

			try {
				// Convert.ToInt32 throws on empty or non-numeric text, which makes the whole save
				// report failure.
				int port = Convert.ToInt32(configurationLayoutPort.Text);
				Config.Port = port;
			} catch (Exception ex) {
				Logger.CreateLog (ex);
				return false;
			}

			Config.SSID = configurationLayoutSSID.Text;
			Config.VendorName = configurationLayoutVendorName.Text;

			// A blank next-order id leaves the last printed id unchanged. A non-numeric one is
			// only logged and does not fail the save.
			if (!string.IsNullOrEmpty (configurationLayoutNextOrderId.Text)) {
				try {
					int orderId = Convert.ToInt32 (configurationLayoutNextOrderId.Text);
					Config.LastPrintedId = orderId;
					Config.SaveLastOrderId ();
				} catch (Exception ex) {
					Logger.CreateLog (ex);
				}
			}

			try {
				int vendorId = Convert.ToInt32(configurationLayoutVendorId.Text);
				Config.SalesmanId = vendorId;
			} catch (Exception ex) {
				Logger.CreateLog (ex);
				return false;
			}

			// Full settings are saved only when a serialized_config file already exists in
			// CodeBase. System settings are saved on every successful call.
			string savedSettings = System.IO.Path.Combine (Config.CodeBase, "serialized_config");
			if (System.IO.File.Exists (savedSettings))
				Config.SaveSettings ();
			
			Config.SaveSystemSettings ();
			return true;
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();

			// Releases the managed wrappers of the bound views. Each button's click handler is
			// removed before the button is disposed.
			configurationLayoutVersion.Dispose();
			configurationLayoutInternetServer.Dispose ();
			configurationLayoutLanServer.Dispose ();
			configurationLayoutPort.Dispose ();
			configurationLayoutSSID.Dispose ();
			configurationLayoutVendorName.Dispose ();
			configurationLayoutVendorId.Dispose ();
			configurationLayoutDeviceId.Dispose ();
			configurationLayoutCurrentSSID.Dispose ();
			configurationLayoutNextOrderId.Dispose ();

			if (setPrinter != null)
				setPrinter.Click -= new System.EventHandler (SetPrinterClicked);
				
			setPrinter.Dispose ();

			if (setupScanner != null)
				setupScanner.Click -= SetupScanner_Click;
			setupScanner.Dispose ();

			if (selectLogo != null)
				selectLogo.Click -= SetLogoClicked;
			selectLogo.Dispose ();

			if (resetPassword != null)
				resetPassword.Click -= ResetPassword_Click;
			resetPassword.Dispose ();

			if (seeLog != null)
				seeLog.Click -= SeeLog_Click;
			seeLog.Dispose ();
		
			if (sendLog != null)
				sendLog.Click -= SendLog_Click;
			sendLog.Dispose ();

			if (exportButton != null)
				exportButton.Click -= ExportButton_Click;
			exportButton.Dispose ();

			if (restoreButton != null)
				restoreButton.Click -= RestoreButton_Click;
			restoreButton.Dispose ();

			if (cleanButton != null)
				cleanButton.Click -= CleanButton_Click;
			cleanButton.Dispose ();

			foreach (var dialog in dialogs)
			{
				try
				{
					if (dialog != null)
					{
						dialog.Dismiss();
						dialog.Dispose();
					}
				}
				catch { }
			}

			// A collection is forced after the disposals so the released wrappers are cleaned up
			// at once.
			System.GC.Collect ();
		}
	}
}
