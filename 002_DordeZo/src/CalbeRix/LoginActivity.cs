/*
 * Shows a full-screen sign-in screen that checks the typed username and PIN against the salesman
 * whose id matches Config.SalesmanId. It also offers a support call, a help request and a hidden
 * route to configuration. Each network step (loading the salesman list, fetching the communicator
 * version, sending a help request) runs on a thread-pool worker behind a "Loading" progress
 * dialog, and view or dialog updates are posted back with RunOnUiThread. The handlers share the
 * salesman lists filled by DataAccess.GetSalesmanList and the static Config settings. Startup
 * loads the list once to prefill the username, and sign-in reloads it before comparing.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using System;
using System.Linq;
using System.Threading;
using DrameTia;
using Activity = Android.App.Activity;

namespace CalbeRix
{
    [Activity(Label = "Login")]
    public class LoginActivity : ElmetroActivity
    {       
        /// <summary>
        /// These view references are bound once in InitializeActivity and then read by the click
        /// handlers and the background callbacks, so InitializeActivity must run before any of
        /// them.
        /// </summary>
        EditText usernameET;
        EditText pinCodeET;
        Button singinButton;
        TextView helpTV;
        ImageView icon;
        LinearLayout supportContact;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            // Window features must be requested before content is set, which is why this comes
            // ahead of base.OnCreate and the SetContentView call inside InitializeActivity.
            RequestWindowFeature(WindowFeatures.NoTitle);
            Window.SetFlags(WindowManagerFlags.Fullscreen, WindowManagerFlags.Fullscreen);
            base.OnCreate(savedInstanceState);
            InitializeActivity();
            // Comes after InitializeActivity because its UI callback writes the prefilled login
            // name into usernameET.
            GetSalesman();
        }
        private void InitializeActivity()
        {
            SetContentView(Resource.Layout.LoginLayout);
            usernameET = FindViewById<EditText>(Resource.Id.username);
            pinCodeET = FindViewById<EditText>(Resource.Id.pincode);
            singinButton = FindViewById<Button>(Resource.Id.signindButton);
            helpTV = FindViewById<TextView>(Resource.Id.helpTV);
            icon = FindViewById<ImageView>(Resource.Id.icon);
            supportContact = FindViewById<LinearLayout>(Resource.Id.supportContact);
            singinButton.Click += SinginButton_Click;
            helpTV.Click += HelpTV_Click;
            icon.LongClick += Icon_LongClick;
            supportContact.Click += SupportContact_Click;
            // With select-all on focus, typing into a prefilled username or PIN field replaces its
            // text instead of appending to it.
            usernameET.SetSelectAllOnFocus(true);
            pinCodeET.SetSelectAllOnFocus(true);
        }
        protected override void OnResume()
        {
            base.OnResume();
        }

        private void SupportContact_Click(object sender, EventArgs e)
        {
            CallSupport();
        }

        /// <summary>
        /// A long press on the icon opens the configuration screen, and the BetaConfigurationView
        /// setting swaps in the beta configuration activity.
        /// </summary>
        private void Icon_LongClick(object sender, View.LongClickEventArgs e)
        {
            Intent intent = new Intent(this, typeof(ConfigurationActivity));
            if (DrameTia.Config.BetaConfigurationView)
            {
                intent = new Intent(this, typeof(BetaConfigurationActivity));
            }

            StartActivity(intent);
        }

        private void HelpTV_Click(object sender, EventArgs e)
        {
            var progDialog = ProgressDialog.Show(this, "", "Loading", true);

            // Fetches the communicator version off the UI thread and picks between opening the
            // dialer and sending an automatic help request; both ways hide the progress dialog
            // first.
            System.Threading.ThreadPool.QueueUserWorkItem(state =>
            {

                try
                {
                    NetAccess.GetCommunicatorVersion();

                    // When this check returns true the help request is skipped and the dialer
                    // opens instead, and a failure while fetching the version leads to the same
                    // dialer path.
                    if (DataAccess.CheckCommunicatorVersion(DataAccess.CommunicatorVersion, "21.0.0.0"))
                    {
                        RunOnUiThread(() => { progDialog.Hide(); });
                        CallSupport();
                        return;
                    }

                }
                catch (Exception ex)
                {
                    Logger.CreateLog(ex);

                    RunOnUiThread(() => { progDialog.Hide(); });
                    CallSupport();
                    return;
                }

                // Reached only when the version was fetched and the check returned false.
                RunOnUiThread(() => { progDialog.Hide(); });
                RequestHelp();
            });
            
        }

        /// <summary>
        /// ActionDial opens the dialer with the number filled in and leaves placing the call to the
        /// user.
        /// </summary>
        void CallSupport()
        {
            var uri = Android.Net.Uri.Parse("tel:15550100000");
            var intent = new Intent(Intent.ActionDial, uri);
            StartActivity(intent);
        }

        /// <summary>
        /// Builds a non-cancelable dialog whose three fields start with the given values, so
        /// reopening it after a validation error keeps what the user had typed. Send passes the
        /// field texts to the three-argument RequestHelp.
        /// </summary>
        void HelpDialog(string name = "", string phone = "", string email = "")
        {
            Android.App.AlertDialog.Builder alert = new Android.App.AlertDialog.Builder(this);
            alert.SetTitle("Enter Information");

            LayoutInflater inflater = LayoutInflater.From(this);
            View view = inflater.Inflate(Resource.Layout.HelpDialog, null);

            EditText nameET = view.FindViewById<EditText>(Resource.Id.nameHelpDialog);
            nameET.Text = name;
            EditText phoneET = view.FindViewById<EditText>(Resource.Id.phoneHelpDialog);
            phoneET.Text = phone;
            EditText emailET = view.FindViewById<EditText>(Resource.Id.emailHelpDialog);
            emailET.Text = email;

            // Declared before the Send handler so the lambda captures this variable, which is only
            // assigned at Create below.
            Android.App.AlertDialog responseDialog = null;

            alert.SetView(view);
            alert.SetPositiveButton(GetString(Resource.String.send), (sender1, e1) =>
            {
                name = nameET.Text;
                phone = phoneET.Text;
                email = emailET.Text;

                if (responseDialog != null)
                    responseDialog.Cancel();

                RequestHelp(name, phone, email);
            });

            alert.SetNegativeButton(GetString(Resource.String.cancel), (sender1, e1) =>
            {
            });

            alert.SetCancelable(false);

            responseDialog = alert.Create();
            responseDialog.Show();
            // Keeps the soft keyboard visible while the dialog is open.
            responseDialog.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);
        }

        /// <summary>
        /// Validates and sends a help request on the calling thread. For example, name "Ann", phone
        /// "" and email "a@b" fail the check, and the error dialog's button reopens HelpDialog with
        /// "Ann" and "a@b" still filled in, repeating until all three are filled or the user
        /// cancels.
        /// </summary>
        void RequestHelp(string name, string phone, string email)
        {
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(phone) || string.IsNullOrEmpty(email))
            {
                
                this.DisplayDialog(GetString(Resource.String.error), GetString(Resource.String.fillEverything), (object b, DialogClickEventArgs c) => { HelpDialog(name, phone, email); });

                return;
            }

            // The result of DataAccess.RequestHelp decides between the success message and the
            // connection error.
            var success = DataAccess.RequestHelp(name, phone, email);

            if (success)
                this.DisplayDialog(GetString(Resource.String.emailSucceded), GetString(Resource.String.receiveContact));
            else
                this.DisplayDialog(GetString(Resource.String.connectionError), GetString(Resource.String.checkConnection));
        }

        /// <summary>
        /// Runs on the worker thread from HelpTV_Click. It reloads the salesman list and sends a
        /// help request using the stored name, phone and email of the configured salesman, and
        /// every result dialog is posted to the UI thread. Any exception is logged and shown as a
        /// connection error.
        /// </summary>
        void RequestHelp()
        {
            try
            {
                DataAccess.GetSalesmanList();

                var salesman = Salesman.List.FirstOrDefault(x => x.Id == Config.SalesmanId);

                var success = DataAccess.RequestHelp(salesman.Name, salesman.Phone, salesman.Email);

                if (success)
                    RunOnUiThread(() => { this.DisplayDialog(GetString(Resource.String.emailSucceded), GetString(Resource.String.receiveContact)); });
                else
                    RunOnUiThread(() => { this.DisplayDialog(GetString(Resource.String.connectionError), GetString(Resource.String.checkConnection)); });
            }
            catch (Exception ex)
            {
                Logger.CreateLog(ex);

                RunOnUiThread(() => { this.DisplayDialog(GetString(Resource.String.connectionError), GetString(Resource.String.checkConnection)); });
            }
        }

        void SinginButton_Click(object sender, EventArgs e)
        {
            var progDialog = ProgressDialog.Show(this, "", "Loading", true);

            ThreadPool.QueueUserWorkItem(delegate
            {
                // Records whether the list load failed so the finally block can choose between the
                // data error and the credential check.
                var errorFlag = false;

                try
                {
                    DataAccess.GetSalesmanList();
                }
                catch (Exception ex)
                {
                    Logger.CreateLog(ex);

                    errorFlag = true;
                }
                finally
                {
                    // The progress dialog is hidden whether or not the load failed.
                    RunOnUiThread(() => { progDialog.Hide(); });

                    if (errorFlag)
                        RunOnUiThread(() => { this.DisplayDialog(GetString(Resource.String.connectionError), GetString(Resource.String.cantGetData)); });
                    else
                    {
                        var salesman = Salesman.List.FirstOrDefault(x => x.Id == Config.SalesmanId);

                        // Only the salesman with the configured id is checked, and the comparison
                        // ignores case, so typing "JDoe" matches a stored "jdoe". A missing
                        // salesman is reported as invalid credentials.
                        if (salesman == null || salesman.Loginname.ToLowerInvariant() != usernameET.Text.ToLowerInvariant() || salesman.Password.ToLowerInvariant() != pinCodeET.Text.ToLowerInvariant())
                        {
                            RunOnUiThread(() => { this.DisplayDialog(GetString(Resource.String.connectionError), GetString(Resource.String.invalidCredidentials)); });
                        }
                        else
                        {
                            // These settings are saved before navigating so the signed-in state is
                            // persisted when MainActivity starts.
                            DrameTia.Config.SalesmanId = salesman.Id;
                            DrameTia.Config.VendorName = salesman.Name;
                            DrameTia.Config.EnableLogin = true;
                            DrameTia.Config.SignedIn = true;
                            DrameTia.Config.SaveSettings();

                            RunOnUiThread(() =>
                            {
                                Intent intent = new Intent(this, typeof(MainActivity));
                                // ClearTop together with FinishAffinity below removes this screen
                                // and the activities under it, so Back from MainActivity does not
                                // return to the login.
                                intent.AddFlags(ActivityFlags.ClearTop);
                                intent.PutExtra("DownloadDataIntent", "1");
                                StartActivity(intent);
                                FinishAffinity();
                            });
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Load errors here are only logged. The prefill still runs against Salesman.FullList with
        /// whatever it holds, and the username field stays unchanged when no entry matches
        /// Config.SalesmanId.
        /// </summary>
        void GetSalesman()
        {
            var progDialog = ProgressDialog.Show(this, "", "Loading", true);

            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {

                    DataAccess.GetSalesmanList();

                }
                catch (Exception ex)
                {
                    Logger.CreateLog(ex);
                }
                finally
                {
                    RunOnUiThread(() => { progDialog.Hide(); 

                    var salesman = Salesman.FullList.FirstOrDefault(x => x.Id == Config.SalesmanId);

                    if (salesman != null)
                        usernameET.Text = salesman.Loginname;
                    });
                }
            });
        }

        
    }    
}
