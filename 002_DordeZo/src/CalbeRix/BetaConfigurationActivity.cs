/*
 * Loads connection, salesman and sales-history settings from the shared DrameTia.Config into this
 * screen's views on creation, and writes them back through SaveConfiguration every time the screen
 * pauses. The gateway host is kept in internetServer as a short numeric code when it matches one
 * of nine known hosts, and SaveConfiguration turns the code back into the host name before storing
 * it. Dialogs edit the gateway, LAN address, SSID and the two inventory passwords. Other rows open
 * printer and scanner setup, show or send the log, export data, import a chosen archive or clear
 * data. A server restore runs as the chain RestoreData0 to RestoreData3: each network step runs on
 * a thread-pool thread and returns to the UI thread to show the next dialog.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Text;
using Android.Text.Method;
using Android.Views;
using Android;
using ICSharpCode.SharpZipLib.Zip;
using DrameTia;
using Uri = Android.Net.Uri;
using Environment = Android.OS.Environment;
using Thread = System.Threading.Thread;
using ThreadPool = System.Threading.ThreadPool;
using File = System.IO.File;
using Android.Widget;
using Java.IO;

namespace CalbeRix
{
    /// <summary>
    /// SingleTop reuses an instance already at the top of the task instead of stacking a second
    /// configuration screen on it.
    /// </summary>
    [Activity(Label = "@string/configuration", MainLauncher = false, LaunchMode = Android.Content.PM.LaunchMode.SingleTop)]
    public class BetaConfigurationActivity : ElmetroActivity
    {
        #region Variables

        /// <summary>
        /// Request code that SelectLogo passes to StartActivityForResult when opening the logo
        /// chooser.
        /// </summary>
        private const int SELECT_LOGO = 1;

        /// <summary>
        /// Request code that OnActivityResult checks before copying the picked content to a temp
        /// file and importing it.
        /// </summary>
        private const int SELECT_FILE_TO_IMPORT = 2;

        /// <summary>
        /// Gateway host being edited. When it matches a known host it holds that host's short code
        /// instead, for example "3" for the third known host. SaveConfiguration expands the code
        /// back before storing.
        /// </summary>
        private string internetServer = "";

        /// <summary>
        /// LAN address being edited. A successful port lookup overwrites it with the same value as
        /// internetServer, short code included.
        /// </summary>
        private string lanServer = "";

        /// <summary>
        /// Cleared to empty when a port lookup succeeds; otherwise it changes only through the
        /// connection dialog.
        /// </summary>
        private string ssid = "";

        #endregion

        #region Private Methods

        #region Initialize Components
        /// <summary>
        /// View references bound once in InitializeActivity; the handlers below read them without
        /// null checks, so binding must happen before any of them runs.
        /// </summary>
        TextView configurationLayoutVersion;

        EditText configurationLayoutPort ;
        EditText configurationLayoutSalesman;
        EditText configurationLayoutSalesmanName;
        ImageView configurationLayoutAdd ;
        /// <summary>
        /// Row holding the weeks-of-history field; shown only when UseFullTemplate is set, but
        /// SaveConfiguration reads the field either way.
        /// </summary>
        LinearLayout weeksOfHistoryLayout;
		EditText weeksOfHistory;
		LinearLayout configurationLayoutPrinter;
		LinearLayout configurationLayoutScanner;
		
		LinearLayout configurationLayoutSelectLogo;
		LinearLayout configurationLayoutSetPassword;
		LinearLayout configurationLayoutSeeLog;
		LinearLayout configurationLayoutSendLog;
		LinearLayout configurationLayoutExportData;
		LinearLayout configurationLayoutRestoreData;
		LinearLayout configurationLayoutClear;

        /// <summary>
        /// Becomes true once the connection dialog's OK is pressed with a gateway different from
        /// the stored one. While it is false, ConfigurationLayoutAdd_Click reruns the port lookup
        /// before opening the dialog, so the dialog shows the port's defaults.
        /// </summary>
        bool valuesEntered = false;

        /// <summary>
        /// The views must be bound by InitializeActivity before config values are copied into them
        /// below.
        /// </summary>
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            InitializeActivity();

			configurationLayoutVersion.Text = DrameTia.Config.Version;
			configurationLayoutPort.Text = DrameTia.Config.Port.ToString(CultureInfo.InvariantCulture);
			configurationLayoutSalesman.Text = DrameTia.Config.SalesmanId.ToString(CultureInfo.InvariantCulture);
			configurationLayoutSalesmanName.Text = DrameTia.Config.VendorName.ToString(CultureInfo.InvariantCulture);
            // Raw values go into the fields first, then the gateway is compressed to its short
            // code so the connection dialog shows the code.
            internetServer = DrameTia.Config.IPAddressGateway;
            ssid = DrameTia.Config.SSID;
            lanServer = DrameTia.Config.LanAddress;

            // Nine known hosts map to the codes "1" to "8" and "20"; any other host stays as
            // stored. The checks are separate ifs, but no code equals a host name, so at most one
            // of them applies.
            if (internetServer == "app.dsdcloud.example")
            {
                internetServer = "1";
            }

            if (internetServer == "demo.dsdcloud.example")
            {
                internetServer = "2";
            }

            if (internetServer == "server18.dsdcloud.example")
            {
                internetServer = "3";
            }

            if (internetServer == "server21.dsdcloud.example")
            {
                internetServer = "4";
            }

            if (internetServer == "server23.dsdcloud.example")
            {
                internetServer = "5";
            }

			if (internetServer == "partner.dsdcloud.example")
			{
				internetServer = "6";
			}

			if (internetServer == "sandbox.dsdcloud.example")
			{
				internetServer = "7";
			}

			if (internetServer == "server25.dsdcloud.example")
			{
				internetServer = "8";
			}

			if (internetServer == "office.dsdcloud.example")
			{
				internetServer = "20";
			}

			// The salesman id is editable only when config allows the change and SupervisorId is
			// 0; a nonzero supervisor id locks the field.
			configurationLayoutSalesman.Enabled = DrameTia.Config.CanChangeSalesmanId && DrameTia.Config.SupervisorId == 0;

			configurationLayoutPort.SetSelectAllOnFocus(true);
			configurationLayoutSalesman.SetSelectAllOnFocus(true);

            // The scanner setup row is shown only when ScannerToUse is 3; any other value hides
            // it.
            configurationLayoutScanner.Visibility = DrameTia.Config.ScannerToUse == 3 ? ViewStates.Visible : ViewStates.Gone;
        }

        /// <summary>
        /// Designer class initialize
        /// </summary>
        private void InitializeActivity()
        {
            // SetContentView has to come before the FindViewById calls, since they look up views
            // in the inflated layout.
            SetContentView(Resource.Layout.BetaConfigurationLayout);

            configurationLayoutVersion = FindViewById(Resource.Id.configurationLayoutVersion) as TextView;
            configurationLayoutPort = FindViewById(Resource.Id.configurationLayoutPort) as EditText;
            configurationLayoutSalesman = FindViewById(Resource.Id.configurationLayoutSalesman) as EditText;
            configurationLayoutSalesmanName = FindViewById(Resource.Id.configurationLayoutSalesmanName) as EditText;
            configurationLayoutAdd = FindViewById(Resource.Id.configurationLayoutAdd) as ImageView;

            configurationLayoutPrinter = this.FindViewById<LinearLayout>(Resource.Id.configurationLayoutPrinter);
            configurationLayoutScanner = this.FindViewById<LinearLayout>(Resource.Id.configurationLayoutScanner);
            configurationLayoutSelectLogo = this.FindViewById<LinearLayout>(Resource.Id.configurationLayoutSelectLogo);
            configurationLayoutSetPassword = this.FindViewById<LinearLayout>(Resource.Id.configurationLayoutSetPassword);
            configurationLayoutSeeLog = this.FindViewById<LinearLayout>(Resource.Id.configurationLayoutSeeLog);
            configurationLayoutSendLog = this.FindViewById<LinearLayout>(Resource.Id.configurationLayoutSendLog);
            configurationLayoutExportData = this.FindViewById<LinearLayout>(Resource.Id.configurationLayoutExportData);
            configurationLayoutRestoreData = this.FindViewById<LinearLayout>(Resource.Id.configurationLayoutRestoreData);
            configurationLayoutClear = this.FindViewById<LinearLayout>(Resource.Id.configurationLayoutClear);

            // Leaving the port field triggers ConfigurationLayoutPort_FocusChange, which looks up
            // server defaults for the typed port.
            configurationLayoutPort.FocusChange += ConfigurationLayoutPort_FocusChange;
            configurationLayoutAdd.Click += ConfigurationLayoutAdd_Click;
            configurationLayoutPrinter.Click += SetPrinterClicked;
            configurationLayoutScanner.Click += SetupScanner_Click;
            configurationLayoutSelectLogo.Click += SetLogoClicked;
            configurationLayoutSetPassword.Click += ResetPassword_Click;
            configurationLayoutSeeLog.Click += SeeLog_Click;
            configurationLayoutSendLog.Click += SendLog_Click;
            configurationLayoutExportData.Click += ExportButton_Click;
            configurationLayoutRestoreData.Click += RestoreButton_Click;
            configurationLayoutClear.Click += CleanButton_Click;

			weeksOfHistoryLayout = this.FindViewById<LinearLayout>(Resource.Id.weeksOfHistoryLayout);
			weeksOfHistory = this.FindViewById<EditText>(Resource.Id.weeksOfHistory);
			// This value is read back in SaveConfiguration; if it has changed, the client sales
			// projection is cleared there.
			weeksOfHistory.Text = DrameTia.Config.WeeksOfSalesHistory.ToString();

			// Hiding the row does not clear the field, so the loaded value is still written back
			// on save.
			weeksOfHistoryLayout.Visibility = DrameTia.Config.UseFullTemplate ? ViewStates.Visible : ViewStates.Gone;
		}

        #region Button Events

        /// <summary>
        /// Ons the start.
        /// </summary>
        protected override void OnStart()
        {
            base.OnStart();

            // Adds an ActivityState entry keyed by this type's full name only if none exists, so
            // repeated starts keep a single entry. The Back key, opening the menu and a successful
            // restore remove it.
            ActivityState state = ActivityState.GetState(GetType().FullName);
            if (state == null)
            {
                state = new ActivityState();
                state.ActivityType = this.GetType().FullName;
                ActivityState.AddState(state);
            }
        }

        /// <summary>
        /// Ons the pause.
        /// </summary>
        protected override void OnPause()
        {
            // Edits are persisted each time the screen leaves the foreground. A salesman id that
            // does not parse makes SaveConfiguration return early, so the vendor name and week
            // count are not saved and no settings file is written on that pass.
            base.OnPause();

            SaveConfiguration();
        }

        /// <summary>
        /// Ons the resume.
        /// </summary>
        protected override void OnResume()
        {
            base.OnResume();

            // Runs on every resume, including when returning from the scanner, log, printer or
            // chooser screens.
            LoadNextActivity();
        }

        
        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            // Returning true makes the inflated menu show.
            MenuInflater.Inflate(Resource.Menu.configuration_menu, menu);
            return true;
        }

        public override bool OnMenuOpened(int featureId, IMenu menu)
        {

            // Opening the options menu drops this screen's ActivityState entry and finishes the
            // activity before the menu is handled further; OnPause still saves on the way out.
            ActivityState state = ActivityState.GetState(GetType().FullName);
            if (state != null)
                ActivityState.RemoveState(state);
            Finish();
            return base.OnMenuOpened(featureId, menu);
        }

        public override bool OnPrepareOptionsMenu(IMenu menu)
        {
            return base.OnPrepareOptionsMenu(menu);
        }
        public override bool OnKeyDown(Keycode keyCode, KeyEvent e)
        {
            // Back removes this screen's ActivityState entry before default handling closes it, so
            // later ActivityState lookups no longer find this screen.
            if (keyCode == Keycode.Back)
            {
                ActivityState state = ActivityState.GetState(GetType().FullName);
                if (state != null)
                    ActivityState.RemoveState(state);
            }
            return base.OnKeyDown(keyCode, e);
        }

        /// <summary>
        /// Configurations the layout add_ click.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">E.</param>
        private void ConfigurationLayoutAdd_Click(object sender, EventArgs e)
        {
            // Until the user has confirmed a different gateway, the port lookup is rerun first so
            // the dialog opens with the port's defaults. The null sender and args are fine because
            // the handler never reads them.
            if (!valuesEntered && configurationLayoutPort.Focusable)
                ConfigurationLayoutPort_FocusChange(null, null);

            EnterConnectionConfiguration();
        }

        void ConfigurationLayoutPort_FocusChange(object sender, Android.Views.View.FocusChangeEventArgs e)
        {
            // TryParse leaves port at 0 when the text is empty or not a number, so the lookup is
            // asked for port 0.
            int port = 0;
            int.TryParse(configurationLayoutPort.Text, out port);

            // A null result for an unknown port leaves the gateway, LAN address and SSID
            // unchanged. Only Item1 of the tuple is used here.
            Tuple<string, int> tuple = DrameTia.ElmetroCustomerList.GetConnectionInfo(port);
            if (tuple != null)
            {
                internetServer = tuple.Item1;
                if (internetServer == "app.dsdcloud.example")
                {
                    internetServer = "1";
                }

                if (internetServer == "demo.dsdcloud.example")
                {
                    internetServer = "2";
                }

                if (internetServer == "server18.dsdcloud.example")
                {
                    internetServer = "3";
                }

                if (internetServer == "server21.dsdcloud.example")
                {
                    internetServer = "4";
                }

                if (internetServer == "server23.dsdcloud.example")
                {
                    internetServer = "5";
                }

				if (internetServer == "partner.dsdcloud.example")
				{
					internetServer = "6";
				}

				if (internetServer == "sandbox.dsdcloud.example")
				{
					internetServer = "7";
				}

				if (internetServer == "server25.dsdcloud.example")
				{
					internetServer = "8";
				}

				if (internetServer == "office.dsdcloud.example")
				{
					internetServer = "20";
				}

				// The LAN address is set to the same value as the gateway, in code form when one
				// applied, and the SSID is emptied.
				lanServer = internetServer;
                ssid = "";
            }
        }

        /// <summary>
        /// Saves the configuration.
        /// </summary>
        /// <returns><c>true</c>, if configuration was saved, <c>false</c> otherwise.</returns>
        bool SaveConfiguration()
        {
            // The pre-set current port does not survive a failed parse, because TryParse writes 0
            // on failure. An empty field therefore saves port 0.
            int port = DrameTia.Config.Port;
            int.TryParse(configurationLayoutPort.Text, out port);
            DrameTia.Config.Port = port;

            // Expands the short code back to its host: "1" to "8" and "20" each map to one known
            // host. Any other text, such as a host typed by hand, is stored unchanged.
            DrameTia.Config.IPAddressGateway = internetServer;
            if (DrameTia.Config.IPAddressGateway == "1")
            {
                DrameTia.Config.IPAddressGateway = "app.dsdcloud.example";
            }

            if (DrameTia.Config.IPAddressGateway == "2")
            {
                DrameTia.Config.IPAddressGateway = "demo.dsdcloud.example";
            }

            if (DrameTia.Config.IPAddressGateway == "3")
            {
                DrameTia.Config.IPAddressGateway = "server18.dsdcloud.example";
            }

            if (DrameTia.Config.IPAddressGateway == "4")
            {
                DrameTia.Config.IPAddressGateway = "server21.dsdcloud.example";
            }

            if (DrameTia.Config.IPAddressGateway == "5")
            {
                DrameTia.Config.IPAddressGateway = "server23.dsdcloud.example";
            }

			if (DrameTia.Config.IPAddressGateway == "6")
			{
				DrameTia.Config.IPAddressGateway = "partner.dsdcloud.example";
			}

			if (DrameTia.Config.IPAddressGateway == "7")
			{
				DrameTia.Config.IPAddressGateway = "sandbox.dsdcloud.example";
			}

			if (DrameTia.Config.IPAddressGateway == "8")
			{
				DrameTia.Config.IPAddressGateway = "server25.dsdcloud.example";
			}

			if (DrameTia.Config.IPAddressGateway == "20")
			{
				DrameTia.Config.IPAddressGateway = "office.dsdcloud.example";
			}

			// The LAN address and SSID are stored as held, with no code expansion.
			DrameTia.Config.LanAddress = lanServer;
            DrameTia.Config.SSID = ssid;

            try
            {
                // Convert.ToInt32 throws on empty or non-numeric text. The save then stops and
                // returns false, and RestoreButton_Click relies on that to refuse a restore.
                int salesmanId = Convert.ToInt32(configurationLayoutSalesman.Text);
                DrameTia.Config.SalesmanId = salesmanId;
            }
            catch (Exception ex)
            {
                DrameTia.Logger.CreateLog(ex);
                return false;
            }

			DrameTia.Config.VendorName = configurationLayoutSalesmanName.Text;

			try
			{
				// Unlike the salesman id, a bad week count is only logged and the save continues.
				// A changed count, for example from 4 to 6, clears the client sales projection
				// before the new value is stored.
				int split = Convert.ToInt32(weeksOfHistory.Text);
				if (split != DrameTia.Config.WeeksOfSalesHistory)
				{
					DrameTia.ClientSalesProjection.Clear();
				}

				DrameTia.Config.WeeksOfSalesHistory = split;
			}
			catch (Exception ex)
			{
				DrameTia.Logger.CreateLog(ex);
			}

			// SaveSettings runs only if a serialized_config file already exists in CodeBase, while
			// SaveSystemSettings runs on every successful save.
			string path = Path.Combine(DrameTia.Config.CodeBase, "serialized_config");
			if (File.Exists(path))
			{
				DrameTia.Config.SaveSettings();
			}

			DrameTia.Config.SaveSystemSettings();

			return true;
        }

		#endregion

		/// <summary>
		/// Opens a non-cancelable dialog seeded from the three connection fields. OK writes the
		/// edited values back to the fields and Cancel discards them; nothing is persisted until
		/// SaveConfiguration runs.
		/// </summary>
		private void EnterConnectionConfiguration()
        {
            LayoutInflater inflater = LayoutInflater.From(this);
            View view1 = inflater.Inflate(Resource.Layout.configurationconnectionlayout, null);

            AlertDialog.Builder builder = new AlertDialog.Builder(this);
            builder.SetView(view1);
            builder.SetTitle(GetString(Resource.String.customeraddress));

            EditText intServer = view1.FindViewById<EditText>(Resource.Id.intServer);
            // These local EditTexts shadow the lanServer and ssid fields, which is why the fields
            // are reached through this.
            EditText lanServer = view1.FindViewById<EditText>(Resource.Id.lanServer);
            EditText ssid = view1.FindViewById<EditText>(Resource.Id.ssid);
            intServer.Text = internetServer;
            lanServer.Text = this.lanServer;
            ssid.Text = this.ssid;

            intServer.SetSelectAllOnFocus(true);
            lanServer.SetSelectAllOnFocus(true);
            ssid.SetSelectAllOnFocus(true);

            intServer.RequestFocus();

            builder.SetCancelable(false);
            // valuesEntered only ever moves from false to true. The typed text is compared with
            // the stored value before coding, so typing the first known host while "1" is stored
            // still counts as a change.
            builder.SetPositiveButton(GetString(Resource.String.ok), (sender1, e1) =>
            {
                if (!valuesEntered && internetServer != intServer.Text)
                    valuesEntered = true;

                internetServer = intServer.Text;

                // A typed known host is turned back into its code so internetServer stays in the
                // same form as after OnCreate.
                if (internetServer == "app.dsdcloud.example")
                {
                    internetServer = "1";
                }

                if (internetServer == "demo.dsdcloud.example")
                {
                    internetServer = "2";
                }

                if (internetServer == "server18.dsdcloud.example")
                {
                    internetServer = "3";
                }

                if (internetServer == "server21.dsdcloud.example")
                {
                    internetServer = "4";
                }

                if (internetServer == "server23.dsdcloud.example")
                {
                    internetServer = "5";
                }

				if (internetServer == "partner.dsdcloud.example")
				{
					internetServer = "6";
				}

				if (internetServer == "sandbox.dsdcloud.example")
				{
					internetServer = "7";
				}

				if (internetServer == "server25.dsdcloud.example")
				{
					internetServer = "8";
				}

				if (internetServer == "office.dsdcloud.example")
				{
					internetServer = "20";
				}

				this.lanServer = lanServer.Text;
                this.ssid = ssid.Text;
            });
            builder.SetNegativeButton(GetString(Resource.String.cancel), (sender1, e1) =>
            {
            });

            AlertDialog alertDialog = builder.Create();
            alertDialog.Show();
    		// Keeps the soft keyboard visible for the dialog so the focused gateway field can be
    		// typed into at once; this runs after Show, when the dialog's window exists.
    		alertDialog.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);
        }

        private void SetPrinterClicked(object sender, EventArgs e)
        {
            // Records the tap through RecordGAEvent before opening printer setup.
            RecordGAEvent("Set Printer button");
            
			SetupPrinter();
        }

        void SetupScanner_Click (object sender, EventArgs e)
        {
            Intent intent = new Intent(this, typeof(SetupScanner));
            StartActivity(intent);
        }

        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);

            // Only a successful result for SELECT_FILE_TO_IMPORT is handled here.
            if ((int)resultCode == (int)Result.Ok && requestCode == SELECT_FILE_TO_IMPORT)
            {
                try
                {
                    Android.Net.Uri selectedFile = data.Data;

                    // The picked content URI is copied into a temp file in 10000-byte chunks so
                    // ImportFile can open it as a zip by path.
                    string target = Path.GetTempFileName();
                    var input = ContentResolver.OpenInputStream(selectedFile);
                    FileOutputStream output = new FileOutputStream(new Java.IO.File(target));

                    byte[] data1 = new byte[10000];
                    while (true)
                    {
                        int count = input.Read(data1, 0, 10000);
                        // The copy loop stops once Read returns 0; each non-empty chunk is written
                        // with its actual count.
                        if (count == 0)
                            break;
                        output.Write(data1, 0, count);
                    }
                    input.Close();
                    output.Close();

                    ImportFile(target);
                }
                catch (Exception e)
                {
					// Any failure, from a missing Data URI to an archive that cannot be read, is
					// logged and shown with the exception's message.
					DrameTia.Logger.CreateLog(e);
					this.DisplayDialog(GetString(Resource.String.error), e.Message);
                }
            }
        }

        private void SetLogoClicked(object sender, EventArgs e)
        {
            RecordGAEvent("Set logo button");

            // An existing logo is replaced only after confirmation: Yes clears the logo fields and
            // opens the chooser, No keeps the current logo.
            if (DrameTia.Config.CompanyLogo.Length > 0)
            {
                this.DisplayDialog(GetString(Resource.String.warning), GetString(Resource.String.deletelogomessage), false, GetString(Resource.String.yes), GetString(Resource.String.no), (b, c) =>
                {
                    DeleteLogo();
                    SelectLogo();
                });
            }
            else
            {
                SelectLogo();
            }
        }

        private void DeleteLogo()
        {
            DrameTia.Config.CompanyLogo = string.Empty;
            DrameTia.Config.CompanyLogoHeight = 0;
            DrameTia.Config.CompanyLogoSize = 0;
            DrameTia.Config.CompanyLogoWidth = 0;
        }

        private void SelectLogo()
        {
            Intent intent = new Intent();
            intent.SetAction(Intent.ActionGetContent);
            // Any MIME type is offered in the chooser.
            intent.SetType("*/*");

            StartActivityForResult(Intent.CreateChooser(intent, base.GetString(Resource.String.selectlogo)), SELECT_LOGO);
        }

        private void ResetPassword_Click(object sender, EventArgs e)
        {
            AlertDialog.Builder builder = new AlertDialog.Builder(this);
            builder.SetTitle("Reset Password");

            // Item 0 edits the inventory password and any other item edits the add-inventory
            // password.
            string[] items = new string[2] { GetString(Resource.String.inventory), GetString(Resource.String.addinventory) };
            builder.SetItems(items, (sender1, e1) =>
            {
                // The outer click's sender and args are passed on, not the dialog's.
                if (e1.Which == 0)
                    SetInventoryPassword_Click(sender, e);
                else
                    AddInventoryPassword_Click(sender, e);
            });

            builder.SetNegativeButton(GetString(Resource.String.cancel), (sender1, e1) =>
            {
            });

            AlertDialog dialog = builder.Create();
            builder.SetCancelable(true);
            dialog.Show();
        }

        /// <summary>
        /// The new password reaches positiveAction only when the current entry equals
        /// currentPassword and both new entries match. The wrong-password check comes first, so it
        /// wins when both checks fail. Each failure only shows an error, and the caller's config is
        /// left unchanged.
        /// </summary>
        private void ShowChangePasswordDialog(string currentPassword, Action<string> positiveAction)
        {
            LayoutInflater inflater = LayoutInflater.From(this);
            View view1 = inflater.Inflate(Resource.Layout.PasswordLayout, null);

            AlertDialog.Builder builder = new AlertDialog.Builder(this);
            builder.SetView(view1);

            EditText current = view1.FindViewById<EditText>(Resource.Id.passwordCurrentUserEntry);
            EditText new1 = view1.FindViewById<EditText>(Resource.Id.passwordNewUserName);
            EditText new2 = view1.FindViewById<EditText>(Resource.Id.passwordNewPassword);

            // Each of the three fields is masked with the password transformation.
            current.InputType = InputTypes.TextVariationPassword;
            current.TransformationMethod = PasswordTransformationMethod.Instance;

            new1.InputType = InputTypes.TextVariationPassword;
            new1.TransformationMethod = PasswordTransformationMethod.Instance;

            new2.InputType = InputTypes.TextVariationPassword;
            new2.TransformationMethod = PasswordTransformationMethod.Instance;

            builder.SetCancelable(false);
            builder.SetPositiveButton(GetString(Resource.String.change), (sender1, e111) =>
            {
                if (current.Text != currentPassword)
                {
                    this.DisplayDialog(this.GetString(Resource.String.error), this.GetString(Resource.String.wrongpasswordmessage));
                }
                else if (new1.Text != new2.Text)
                {
                    this.DisplayDialog(this.GetString(Resource.String.error), this.GetString(Resource.String.inputsarenotthesame));
                }
                else
                {
                    positiveAction(new1.Text);
                }
            });

            // Declared before the lambda so the Cancel handler can close the dialog; Create
            // assigns it before any button can be clicked.
            AlertDialog alertDialog = null;
            builder.SetNegativeButton(GetString(Resource.String.cancel), (sender1, e1) =>
            {
                alertDialog.Cancel();
            });
            alertDialog = builder.Create();

            alertDialog.Show();
        }

        /// <summary>
        /// Handles the Click event of the ModifyPasswordButton control.
        /// </summary>
        /// <param name="sender">Source of the event.</param>
        /// <param name="e">Instance containing the event data.</param>
        private void SetInventoryPassword_Click(object sender, EventArgs e)
        {
            RecordGAEvent("Set inventory password button");

            // On success the inventory password in config is replaced with the new value.
            ShowChangePasswordDialog(DrameTia.Config.InventoryPassword, (newPassword) =>
            {
                DrameTia.Config.InventoryPassword = newPassword;
            });
        }

        /// <summary>
        /// Handles the Click event of the ModifyPasswordButton control.
        /// </summary>
        /// <param name="sender">Source of the event.</param>
        /// <param name="e">Instance containing the event data.</param>
        private void AddInventoryPassword_Click(object sender, EventArgs e)
        {
            RecordGAEvent("Add inventory password button");

            // Same flow as the inventory password, applied to AddInventoryPassword.
            ShowChangePasswordDialog(DrameTia.Config.AddInventoryPassword, (newPassword) =>
            {
                DrameTia.Config.AddInventoryPassword = newPassword;
            });
        }

        private void SeeLog_Click(object sender, EventArgs e)
        {
            // The intent is disposed right after StartActivity hands it off.
            using (Intent intent = new Intent(this, typeof(DumpLogFileActivity)))
            {
                StartActivity(intent);
            }
        }

        private void SendLog_Click(object sender, EventArgs e)
        {
            // When sending by email is enabled, the socket route below is skipped entirely.
            if (DrameTia.Config.SendLogByEmail)
            {
                SendLogByEmail();
                return;
            }

            try
            {
                // Socket exchange with a fixed host and port, run on the UI thread, in this order:
                // command name, serialized config with line breaks turned into <br>, the log file,
                // then a closing message.
                NetAccess net = new NetAccess();
                net.OpenConnection("app.dsdcloud.example", 9999);

                net.WriteStringToNetwork("SendLogFile");
                net.WriteStringToNetwork(DrameTia.Config.SerializeConfig().Replace(System.Environment.NewLine, "<br>"));

                net.SendFile(DrameTia.Config.LogFile);

                net.WriteStringToNetwork("Goodbye");

                // A one-second pause separates the final write from closing the connection.
                Thread.Sleep(1000);
                net.CloseConnection();

                this.DisplayDialog(GetString(Resource.String.done), GetString(Resource.String.sendlogmessage));
            }
            catch (Exception ex)
            {
                DrameTia.Logger.CreateLog(ex);
                this.DisplayDialog(GetString(Resource.String.error), GetString(Resource.String.senderrormessage));
            }
        }

        private void SendLogByEmail()
        {
            try
            {
                // Builds a send intent with a fixed recipient and subject. The serialized config
                // goes in as text and a copy of the log is attached.
                Intent intent = new Intent(Intent.ActionSend);
                intent.SetType("message/rfc822");
                intent.PutExtra(Intent.ExtraEmail, new[] { "iphonelog@dsdcloud.example" });
                intent.PutExtra(Intent.ExtraSubject, "Android Log File");

                string message = DrameTia.Config.SerializeConfig() + File.ReadAllText(Config.LogFile);
                if (message.Length > 400000)
                    message = DrameTia.Config.SerializeConfig() + message.Substring(message.Length / 4 * 3);

                intent.PutExtra(Intent.ExtraText, DrameTia.Config.SerializeConfig());

                // This second SetType replaces the earlier message type, so receivers are offered
                // text/plain.
                intent.SetType("text/plain");
                // Errors while copying files or starting the send are caught by this empty block,
                // so nothing is shown for them.
                try
                {
                    // The log is copied to a fixed name in the root of external storage after any
                    // earlier copy is deleted. A previous log, if present, is copied beside it but
                    // is not attached.
                    string path = Path.Combine(Environment.ExternalStorageDirectory.AbsolutePath, "elmetro_logfile.txt");
                    if (File.Exists(path))
                        File.Delete(path);

                    File.Copy(Config.LogFile, path, true);
                    if (File.Exists(DrameTia.Config.LogFilePrevious))
                        File.Copy(Config.LogFilePrevious, Path.Combine(Environment.ExternalStorageDirectory.AbsolutePath, "elmetro_logfile_1.txt"), true);

                    using (Java.IO.File file = new Java.IO.File(path))
                    using (Uri uri = Uri.FromFile(file))
                    {
                        intent.PutExtra(Intent.ExtraStream, uri);
                        StartActivity(intent);
                    }
                }
                catch
                {
                }
            }
            catch (Exception ex)
            {
				DrameTia.Logger.CreateLog(ex);
				this.DisplayDialog(GetString(Resource.String.error), ex.Message);
            }
        }

        private void ExportButton_Click(object sender, EventArgs e)
        {
            ExportData("");
        }
        
          
        private void RestoreButton_Click(object sender, EventArgs e)
        {
            // A restore needs a valid save first: a false return from a bad salesman id stops here
            // with an error asking for credentials.
            if (!SaveConfiguration())
            {
                this.DisplayDialog(GetString(Resource.String.error), GetString(Resource.String.mustinputacredentialsfirst));
                return;
            }

            RestoreData0();
        }

        /// <summary>
        /// Confirmation step. Yes cancels this dialog and moves on to RestoreData1; No does
        /// nothing.
        /// </summary>
        void RestoreData0()
        {
            AlertDialog mainDialog = null;
            mainDialog = this.DisplayDialog(GetString(Resource.String.warning), GetString(Resource.String.restorewarningmessage), false, GetString(Resource.String.yes), GetString(Resource.String.no),
                (b, c) =>
                {
                    if (mainDialog != null)
                        mainDialog.Cancel();

                    RestoreData1();
                },
                (b, c) =>
                {
                    return;
                });
        }

        void RestoreData1()
        {
            // Shows an indeterminate progress dialog while the session list is fetched. The lists
            // below are filled on the pool thread and read on the UI thread afterwards.
            var progressDialog = ProgressDialog.Show(this, GetString(Resource.String.pleasewait), GetString(Resource.String.connectingtoserver), true);
            string responseMessage = null;
            NetAccess access = new NetAccess();
            string[] availableSessionsArray = null;
            List<string> available = new List<string>();
            List<string> avaiableSource = new List<string>();
            ThreadPool.QueueUserWorkItem(state =>
            {
                try
                {
                    // Protocol order: greeting, auth string, command; one reply string is read and
                    // the connection is closed.
                    access.OpenConnection();
                    access.WriteStringToNetwork("HELO");
                    access.WriteStringToNetwork(DrameTia.Config.GetAuthString());
                    access.WriteStringToNetwork("BackgroundDataSyncAvailableSessionsCommand");

                    string buffer = access.ReadStringFromNetwork();
                    access.CloseConnection();


                    // An empty reply sets the message before throwing, so the catch keeps this
                    // message instead of the generic connection error.
                    if (string.IsNullOrEmpty(buffer))
                    {
                        responseMessage = GetString(Resource.String.norestorefoundmessage);
                        throw new Exception(GetString(Resource.String.norestorefoundmessage));
                    }

                    // The reply holds sessions separated by '|', each made of '='-separated
                    // fields: field 1 is a salesman id and field 3 a backup date. For example,
                    // with salesman id 42, "A=42=B=D" gives a label ending in D and the source key
                    // "A=42=B".
                    availableSessionsArray = buffer.Split('|');

                    var salesmanIdString = DrameTia.Config.SalesmanId.ToString(CultureInfo.InvariantCulture);
                    foreach (string session in availableSessionsArray)
                    {
                        string[] sessionArray = session.Split('=');

                        if (sessionArray.Length > 1 && sessionArray[1] == salesmanIdString)
                        {
                            
                            // Labels and source keys are added together, so index i in available
                            // matches index i in avaiableSource.
                            available.Add("Android Backup" + System.Environment.NewLine + GetString(Resource.String.backupdate) + sessionArray[3]);
                            avaiableSource.Add(string.Format("{0}={1}={2}", sessionArray[0], sessionArray[1], sessionArray[2]));
                        }
                    }

                }
                catch (Exception ex)
                {
					DrameTia.Logger.CreateLog(ex);
					if (string.IsNullOrEmpty(responseMessage))
                        responseMessage = GetString(Resource.String.cannotconnecttoserver);
                }
                finally
                {
                    // The UI continuation runs whether or not the lookup succeeded. On error it
                    // shows the message and still opens the selection dialog with whatever was
                    // collected.
                    RunOnUiThread(() =>
                    {
                        this.RunOnUiThread(() => { progressDialog.Hide(); });
                        if (!string.IsNullOrEmpty(responseMessage))
                        {
                            this.DisplayDialog(GetString(Resource.String.error), responseMessage);
                        }
                        RestoreData2(access, availableSessionsArray, available, avaiableSource);
                    });
                }

            });

        }

        /// <summary>
        /// Single-choice list with nothing preselected. OK with no selection does nothing;
        /// otherwise the chosen index picks the matching source key, and RestoreData3 reuses the
        /// same NetAccess.
        /// </summary>
        void RestoreData2(NetAccess access, string[] availableSessionsArray, List<string> available, List<string> avaiableSource)
        {
            try
            {
                AlertDialog.Builder builder = new AlertDialog.Builder(this);
                builder.SetTitle(GetString(Resource.String.selectonefile));

                // Captured by both click lambdas; -1 means nothing has been chosen yet.
                int which = -1;

                builder.SetSingleChoiceItems(available.ToArray(), -1, (sender1, e1) =>
                {
                    which = e1.Which;
                });
                builder.SetNegativeButton(GetString(Resource.String.cancel), (sender2, e2) =>
                {
                });

                AlertDialog dialog = null;
                builder.SetPositiveButton(GetString(Resource.String.ok), (sender2, e2) =>
                {
                    if (dialog != null)
                        dialog.Cancel();

                    if (which > -1)
                    {
                        string fi = avaiableSource[which];
                        RestoreData3(fi, access);
                    }
                });

                dialog = builder.Create();
                builder.SetCancelable(false);
                dialog.Show();
            }
            catch (Exception e)
            {
				DrameTia.Logger.CreateLog(e);
				this.DisplayDialog(GetString(Resource.String.done), GetString(Resource.String.cannotconnecttoserver));
            }
        }

        /// <summary>
        /// Downloads the chosen backup to a temp file on a pool thread. It then resets local data
        /// and settings, reloads config, writes this screen's values back and fetches static data.
        /// The archive is extracted into CodeBase on the UI thread only if every step succeeded.
        /// </summary>
        void RestoreData3(string fileName, NetAccess access)
        {
            var progressDialog = ProgressDialog.Show(this, GetString(Resource.String.pleasewait), GetString(Resource.String.connectingtoserver), true);
            string responseMessage = null;
            string tempFile = Path.GetTempFileName();
            ThreadPool.QueueUserWorkItem(state =>
            {
                try
                {
                    access.OpenConnection();
                    access.WriteStringToNetwork("HELO");
                    access.WriteStringToNetwork(DrameTia.Config.GetAuthString());
                    access.WriteStringToNetwork("BackgroundDataSyncSendFileCommand");
                    access.WriteStringToNetwork(fileName);

                    access.ReceiveFile(tempFile);
                    access.CloseConnection();

                    // ClearData(false, true) clears settings and data at once with no prompt.
                    // SaveConfiguration then writes the on-screen connection and salesman values
                    // back over the reset config before the static-data download.
                    ClearData(false, true);
                    Config.Initialize();
                    SaveConfiguration();

                    
                    // DownloadStaticData's return value is treated as an error message when it is
                    // non-empty.
                    responseMessage = DataAccessEx.DownloadStaticData();
                }
                catch (Exception e)
                {
					DrameTia.Logger.CreateLog(e);
					responseMessage = GetString(Resource.String.cannotconnecttoserver);
                }
                finally
                {
                    RunOnUiThread(() =>
                    {


                        // On error the temp file and this screen's ActivityState entry are left in
                        // place and the method returns after showing the message.
                        if (!String.IsNullOrEmpty(responseMessage))
                        {
                            RunOnUiThread(() => { progressDialog.Hide(); });
                            this.DisplayDialog(GetString(Resource.String.error), responseMessage);
                            return;
                        }

                        ActivityState activityState = ActivityState.GetState(GetType().FullName);
                        if (activityState != null)
                            ActivityState.RemoveState(activityState);

                        // Extraction happens only after the download and static data both
                        // succeeded; the archive overwrites matching files in CodeBase.
                        ExtractArchive(tempFile, DrameTia.Config.CodeBase);
                        DataAccess.ReceivedData = true;
                        // The route date is reset to today and app status is saved before
                        // DataAccessEx is reinitialized.
                        ClientsFragment.routeDate = DateTime.Today;
                        DrameTia.Config.SaveAppStatus();

                        DrameTia.DataAccessEx.Initialize();

                        if (File.Exists(tempFile))
                            File.Delete(tempFile);

                        RunOnUiThread(() => { progressDialog.Hide(); });

                        // OK reloads activity states, moves on through LoadNextActivity and closes
                        // this screen.
                        this.DisplayDialog(GetString(Resource.String.information), GetString(Resource.String.restorecomplete), (b, c) =>
                        {
                            ActivityState.Load();

                            this.LoadNextActivity();

                            Finish();
                        });
                    });
                }

            });
        }

        /// <summary>
        /// The picker is limited to openable content so OnActivityResult can read it through
        /// ContentResolver.OpenInputStream.
        /// </summary>
        private void ImportButton_Click(object sender, EventArgs e)
        {
            Intent intent = new Intent();
            intent.SetType("*/*");
            intent.SetAction(Intent.ActionGetContent);
            intent.AddCategory(Intent.CategoryOpenable);

            StartActivityForResult(Intent.CreateChooser(intent, GetString(Resource.String.selectlogo)), SELECT_FILE_TO_IMPORT);
        }

        /// <summary>
        /// Deletes every file in CodeBase and every subdirectory whose name does not start with
        /// '.', then extracts the archive into BasePath, not CodeBase, and reloads. If the archive
        /// placed a serialized_config in CodeBase, its settings are applied and saved.
        /// </summary>
        public void ImportFile(string path)
        {
            DirectoryInfo dir = new DirectoryInfo(DrameTia.Config.CodeBase);

            foreach (FileInfo file in dir.GetFiles())
                file.Delete();

            foreach (DirectoryInfo subDirectory in dir.GetDirectories())
            {
                if (subDirectory.Name.StartsWith("."))
                    continue;
                subDirectory.Delete(true);
            }

            // ReceivedData is set and app status saved before Config and DataAccessEx are
            // reinitialized from the extracted files.
            ExtractArchive(path, DrameTia.Config.BasePath);
            DataAccess.ReceivedData = true;
            DrameTia.Config.SaveAppStatus();
            DrameTia.Config.Initialize();
            DrameTia.DataAccessEx.Initialize();

            string tmpPath = Path.Combine(DrameTia.Config.CodeBase, "serialized_config");
            if (File.Exists(tmpPath))
            {
                string toConfig;
                using (StreamReader sr = new StreamReader(tmpPath))
                {
                    toConfig = sr.ReadToEnd();
                }
                // The imported settings text is applied through SetConfigSettings with true and
                // then persisted by SaveSettings.
                DrameTia.Config.SetConfigSettings(toConfig, true);
                DrameTia.Config.SaveSettings();
            }
        }

        /// <summary>
        /// Writes each zip entry under targetDirectory and skips any entry whose resolved full path
        /// falls outside it. Existing files are overwritten by File.Create.
        /// </summary>
        private static void ExtractArchive(string zipPath, string targetDirectory)
        {
            // An empty or null target means the current working directory.
            string baseFull = Path.GetFullPath(string.IsNullOrEmpty(targetDirectory) ? "." : targetDirectory);
            // The trailing separator makes the prefix test exact: with base /data/app, an entry
            // resolving to /data/app2/x does not start with /data/app/ and is skipped.
            string basePrefix = baseFull.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal) ? baseFull : baseFull + Path.DirectorySeparatorChar;

            using (ZipFile zip = new ZipFile(zipPath))
            {
                foreach (ZipEntry entry in zip)
                {
                    string destination = Path.GetFullPath(Path.Combine(baseFull, entry.Name));
                    // An entry such as ../x resolves above the base and is skipped here.
                    if (!destination.StartsWith(basePrefix, StringComparison.Ordinal))
                        continue;

                    if (entry.IsDirectory)
                    {
                        Directory.CreateDirectory(destination);
                        continue;
                    }

                    // Entries that are neither directories nor files are ignored.
                    if (!entry.IsFile)
                        continue;

                    // Parent folders are created because a zip may list a file without a separate
                    // directory entry for its folder.
                    Directory.CreateDirectory(Path.GetDirectoryName(destination));
                    // The entry stream and the output file are both disposed after the copy, even
                    // if it fails partway.
                    using (Stream input = zip.GetInputStream(entry))
                    using (FileStream output = File.Create(destination))
                    {
                        input.CopyTo(output);
                    }
                }
            }
        }

        /// <summary>
        /// Three options: 0 clears the log at once, 1 clears data after confirmation, and 2 clears
        /// data and settings after confirmation.
        /// </summary>
        private void CleanButton_Click(object sender, EventArgs e)
        {
            AlertDialog.Builder builder = new AlertDialog.Builder(this);
            builder.SetTitle(GetString(Resource.String.cleandatamessage));

            string[] items = new string[3] { GetString(Resource.String.clearlogdata), GetString(Resource.String.clearalldata), GetString(Resource.String.clearsettings) };
            builder.SetItems(items, (sender1, e1) =>
            {
                if (e1.Which == 0)
                    ClearLogFile();
                else if (e1.Which == 1)
                    ClearData(true);
                else if (e1.Which == 2)
                    ClearData(true, true);
            });

            builder.SetNegativeButton(GetString(Resource.String.cancel), (sender1, e1) =>
            {
            });

            AlertDialog dialog = builder.Create();
            builder.SetCancelable(true);
            dialog.Show();
        }

        private void ClearLogFile()
        {
            RecordGAEvent("Clear log button");
            Logger.ClearFile();
        }

        /// <summary>
        /// Clears the data.
        /// </summary>
        /// <param name="fromButton">If set to <c>true</c> from button.</param>
        private void ClearData(bool fromButton, bool all = false)
        {
            // The terms acceptance, sign-in and login-enable flags are captured before the reset;
            // only the confirmed button path restores them afterwards.
            bool acceptedTerms = DrameTia.Config.AcceptedTermsAndConditions;
            bool loginConfig = Config.SignedIn;
            bool enabledlogin = Config.EnableLogin;

            // Path used by restore: clears synchronously with no prompt, backup, reload or flag
            // restore.
            if (!fromButton)
            {
                if (all)
                {
                    DrameTia.Config.ClearSettings();
                }

                DataAccess.ClearData();
            }
            else
            {
                this.DisplayDialog(GetString(Resource.String.warning), GetString(Resource.String.clearmessage2), false, GetString(Resource.String.yes), GetString(Resource.String.no),
                (sender21, e21) =>
                {
                    // After Yes, a pool thread forces a backup, drops this screen's state, clears
                    // data (and settings when all is set), reloads Config and DataAccessEx,
                    // restores the three flags and saves.
                    ProgressDialog progressDialog = ProgressDialog.Show(this, GetString(Resource.String.pleasewait), "", true);
                    ThreadPool.QueueUserWorkItem(stt =>
                    {
                        try
                        {
                            DrameTia.BackgroundDataSync.ForceBackup();

                            ActivityState state = ActivityState.GetState(GetType().FullName);
                            if (state != null)
                                ActivityState.RemoveState(state);

                            if (all)
                            {
                                DrameTia.Config.ClearSettings();
                            }

                            DataAccess.ClearData();
                            Config.Initialize();
                            DataAccessEx.Initialize();
                            DrameTia.Config.AcceptedTermsAndConditions = acceptedTerms;
                            DrameTia.Config.SignedIn = loginConfig;
                            DrameTia.Config.EnableLogin = enabledlogin;
                            DrameTia.Config.SaveSettings();
                        }
                        catch (Exception ex)
                        {
                            // Errors are passed to TrackError, and the progress dialog is hidden
                            // in finally either way.
                            TrackError(ex);
                        }
                        finally
                        {
                            RunOnUiThread(() => { progressDialog.Hide(); });
                        }
                    });
                },
                null);
            }
        }

        #endregion

        #endregion
    }
}
