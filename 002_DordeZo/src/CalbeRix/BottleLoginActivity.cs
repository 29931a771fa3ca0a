/*
 * Shows a sign-in screen where picking a route fills in its driver id, and the typed password is
 * checked against the matching salesman's stored value after DES encryption and Base64 encoding.
 * OnCreate builds the views, loads trucks, fills the route spinner and asks for storage, camera
 * and location permissions. A passed check hands off to ContinueSigIn, which runs the server calls
 * on a thread-pool thread and tracks progress in a step counter. It then goes back to the UI
 * thread to show an error dialog or move on. With the self-service module enabled it may swap the
 * launcher icon, reprices orders and opens a self-service screen; otherwise it opens the main
 * activity and closes the task's other activities.
 */
using System;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Net;
using Android.OS;
using Android.Views;
using System.Threading;
using Android.Widget;
using DrameTia;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Android.Support.V4.App;
using DeviceAPI.Library;
using Xamarin.Essentials;

namespace CalbeRix
{
    [Activity(Label = "Login")]
    [IntentFilter(new[] { "elmetro.BottleLoginActivity" }, Categories = new[] { "android.intent.category.DEFAULT" })]
    public class BottleLoginActivity : ElmetroActivity
    {
        // Requested together once in OnCreate with request code 0; the result comes back through
        // OnRequestPermissionsResult.
        readonly string[] permissionGroup = new string[] {
           Android.Manifest.Permission.ReadExternalStorage,
           Android.Manifest.Permission.WriteExternalStorage,
           Android.Manifest.Permission.Camera,
           Android.Manifest.Permission.AccessFineLocation
        };

        // Bound in InitializeActivity; choosing a route here writes that truck's driver id into
        // salesmanIdET.
        Spinner routeSpinner;

        EditText LoginConfigPassword;
        EditText salesmanIdET;

        Button singinConfigButton;
        TextView needHelp;
        LinearLayout supportContact;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            // Android requires window features to be requested before content is set, and
            // SetContentView runs later inside InitializeActivity, so these two calls must stay
            // first.
            RequestWindowFeature(WindowFeatures.NoTitle);
            Window.SetFlags(WindowManagerFlags.Fullscreen, WindowManagerFlags.Fullscreen);

            base.OnCreate(savedInstanceState);

            // Order matters: InitializeActivity binds routeSpinner before PopulateSpinners uses
            // it, and GetTrucks fills Truck.Trucks, which PopulateSpinners reads.
            InitializeActivity();
            GetRoutesAndSalesman();
            PopulateSpinners();

            try
            {
                // Any exception from the permission request is swallowed so the screen still
                // opens.
                ActivityCompat.RequestPermissions(this, permissionGroup, 0);
            }
            catch (Exception )
            {
            }
        }

        void GetRoutesAndSalesman()
        {
            DataAccessEx.GetTrucks();
        }

        public void PopulateSpinners()
        {
            List<string> routeList = new List<string>();
            foreach (var item in Truck.Trucks)
            {
                routeList.Add(item.Name);
            }
            // The placeholder is appended last because SpinnerAdapter reports one item fewer,
            // hiding it from the dropdown while SetSelection(Count - 1) still shows it as the
            // initial text. Example: 3 trucks give a list of 4, the adapter reports 3, and index 3
            // displays the placeholder.
            routeList.Add("Select Route...");

            SpinnerAdapter spinnerAdapter = new SpinnerAdapter(this, Resource.Layout.simple_spinner_dropdown_item, routeList);
            spinnerAdapter.SetDropDownViewResource(Android.Resource.Layout.SimpleSpinnerDropDownItem);
            routeSpinner.Adapter = spinnerAdapter;

            // The handler is attached before SetSelection, so the initial selection can fire it
            // with the placeholder text; the lookup only finds a truck whose name equals that
            // text, so the id field is normally left as it is.
            routeSpinner.ItemSelected += RouteSpinner_ItemSelected;
            routeSpinner.SetSelection(routeList.Count - 1);
        }

        void RouteSpinner_ItemSelected(object sender, AdapterView.ItemSelectedEventArgs e)
        {
            string routeName = routeSpinner.SelectedItem.ToString();
            // If several trucks share a name, the first one in Truck.Trucks wins.
            var truck = Truck.Trucks.FirstOrDefault(x => x.Name == routeName);
            if (truck != null)
                salesmanIdET.Text = truck.DriverId.ToString();
        }

        public override bool OnKeyDown(Keycode keyCode, KeyEvent e)
        {
            // Back and Escape are consumed by returning true; the exit choice calls FinishAffinity
            // to close every activity in this task, while the back choice has no handler and only
            // dismisses the dialog.
            if (keyCode == Keycode.Back || keyCode == Keycode.Escape)
            {
                this.DisplayDialog(GetString(Resource.String.areyousure), GetString(Resource.String.selectoption), false,
                    GetString(Resource.String.exit), GetString(Resource.String.back),
                    (sender1, e1) =>
                    {
                        FinishAffinity();
                    }
                    , null);
                return true;
            }
            return base.OnKeyDown(keyCode, e);
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, Android.Content.PM.Permission[] grantResults)
        {
            // Xamarin.Essentials needs the results forwarded here so its own permission requests
            // can complete.
            Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }

        void InitializeActivity()
        {
            SetContentView(Resource.Layout.bottle_configuration);

            routeSpinner = FindViewById<Spinner>(Resource.Id.routeSpinner);

            LoginConfigPassword = FindViewById<EditText>(Resource.Id.LoginConfigPassword);
            salesmanIdET = FindViewById<EditText>(Resource.Id.salesmanIdET);

            singinConfigButton = FindViewById<Button>(Resource.Id.singinConfigButton);
            needHelp = FindViewById<TextView>(Resource.Id.needHelp);
            supportContact = FindViewById<LinearLayout>(Resource.Id.supportContact);

            singinConfigButton.Click += SinginConfigButton_Click;
            supportContact.Click += SupportContact_Click;
            needHelp.Click += NeedHelp_Click;

            // Selecting all on focus lets typing replace an id that was filled in from the route.
            salesmanIdET.SetSelectAllOnFocus(true);
        }

        void NeedHelp_Click(object sender, EventArgs e)
        {
            Android.App.AlertDialog.Builder builder = new Android.App.AlertDialog.Builder(this);
            builder.SetTitle(GetString(Resource.String.chooseoption));
            List<string> actionItems = new List<string>() { GetString(Resource.String.sendlog), GetString(Resource.String.exportdb), GetString(Resource.String.remote) };

            builder.SetItems(actionItems.ToArray(),
            (sender1, e1) =>
            {
                // Which is the index into actionItems, so 0, 1 and 2 must follow the order of that
                // list.
                if (e1.Which == 0)
                {
                    SendLog();
                }
                else if (e1.Which == 1)
                {
                    ExportData("");
                }
                else if (e1.Which == 2)
                {
                    RemoteControl();
                }
            });

            builder.SetNegativeButton(GetString(Resource.String.cancel), (sender1, e1) =>
            {
            });
            var dlg = builder.Create();
            builder.SetCancelable(true);
            dlg.Show();
        }

        protected override void OnStart()
        {
            base.OnStart();
            // States are keyed by the activity's full type name; only on the first visit is
            // SignedIn derived from whether any other state exists, and this activity's state is
            // then added at the front.
            ActivityState state = ActivityState.GetState(GetType().FullName);
            if (state == null)
            {
                if (ActivityState.States.Count > 0)
                    Config.SignedIn = true;
                else
                    Config.SignedIn = false;

                state = new ActivityState();
                state.ActivityType = GetType().FullName;
                ActivityState.AddFirstState(state);
            }
        }

        protected override void OnResume()
        {
            base.OnResume();
        }

        void SupportContact_Click(object sender, EventArgs e)
        {
            CallSupport();
        }

        void CallSupport()
        {
            try
            {
                // ActionDial only opens the dialer with the number filled in and places no call; a
                // device with no dialer makes StartActivity throw, which is logged and reported
                // below.
                Intent intent = new Intent(Intent.ActionDial);
                intent.SetData(Android.Net.Uri.Parse("tel:15555550100"));
                StartActivity(intent);
            }
            catch (Exception ex)
            {
                Logger.CreateLog(ex);
                this.DisplayDialog(GetString(Resource.String.information), "Error trying to call Elmetro Support. Please make sure your device have the ability to make calls.");
            }
        }

        void SinginConfigButton_Click(object sender, EventArgs e)
        {
            // SaveConfiguration parses the id text and stores it in Config.SalesmanId; it returns
            // false for text that is not a whole number in int range.
            if (!SaveConfiguration())
            {
                this.DisplayDialog(GetString(Resource.String.information), GetString(Resource.String.validvaluemsg));
                return;
            }

            // This second parse of the same text cannot fail, because SaveConfiguration just
            // succeeded on it.
            int salesmanId = Convert.ToInt32(salesmanIdET.Text);
            var s = Salesman.FullList.FirstOrDefault(x => x.Id == salesmanId);

            if (s == null)
            {
                this.DisplayDialog(GetString(Resource.String.information), "There was an error getting the list of Salesman. Please reinstall the app.");
                return;
            }

            // A blank password is compared as an empty string without encrypting, so it matches
            // only a salesman whose stored password is empty.
            var pass = !string.IsNullOrEmpty(LoginConfigPassword.Text) ? EncryptString(LoginConfigPassword.Text) : string.Empty;

            if (s.Password != pass)
            {
                this.DisplayDialog(GetString(Resource.String.information), "Authentication Failed. Password incorrect");
                return;
            }
            ContinueSigIn();
        }

        // Encryption is deterministic because key and IV are fixed, which is what lets the result
        // be compared with the stored Salesman.Password. DES needs 8-byte keys, and the key here
        // is the UTF-8 bytes of strPassword, so a string of another byte length makes
        // CreateEncryptor throw. With the default CBC mode and PKCS7 padding, the ciphertext is
        // the input length rounded up to the next multiple of 8: 5 bytes give 8 bytes and 12
        // Base64 characters, while 8 bytes give 16 bytes and 24 characters. Failures are logged
        // and rethrown, so the return runs only after the stream has been filled.
        public static string EncryptString(string inputString)
        {
            System.IO.MemoryStream memStreamBinary = null;
            try
            {
                byte[] salt = new byte[0];
                byte[] baIV = { 0x0c, 0x15, 0x2b, 0x11, 0x39, 0x23, 0x43, 0x1b };
                string strPassword = "CHANGEME"; //Password to decode your data     
                salt = Encoding.UTF8.GetBytes(strPassword);
                // plaintext string to encode.
                byte[] baPlainText = Encoding.UTF8.GetBytes(inputString);
                // Create an instance of our encryption object
                var desObj = new System.Security.Cryptography.DESCryptoServiceProvider();
                memStreamBinary = new System.IO.MemoryStream();
                var transform = desObj.CreateEncryptor(salt, baIV);
                var cryptoStream = new System.Security.Cryptography.CryptoStream(memStreamBinary, transform, System.Security.Cryptography.CryptoStreamMode.Write);
                // Write the secure string to the memory stream object.
                cryptoStream.Write(baPlainText, 0, baPlainText.Length);
                // Writes the padded last block; without it that block would never reach
                // memStreamBinary and the Base64 result would be short.
                cryptoStream.FlushFinalBlock();
            }
            catch (Exception ex)
            {
                Logger.CreateLog(ex);
                throw;
            }
            // Make sure you have sufficient bytes to read inside memory stream 
            // object and save it as base64 string.
            return Convert.ToBase64String(memStreamBinary.ToArray());
        }

        void ContinueSigIn()
        {
            // The indeterminate dialog is shown on the UI thread before the work is queued; later
            // changes to it go through RunOnUiThread.
            ProgressDialog progressDialog = ProgressDialog.Show(this, "", "Loading", true);

            ThreadPool.QueueUserWorkItem(stt =>
            {
                // step records progress: 0 means it failed before the authorization check
                // finished, 1 means that check ran, 2 means salesman settings loaded, and 3 means
                // everything finished; the finally block chooses the outcome from it.
                int step = 0;
                try
                {
                    DataAccess.ButlerClearData();

                    DataAccess.GetUserSettingLine();

                    DataAccess.CheckAuthorization();
                    step = 1;

                    if (!Config.AuthorizationFailed)
                    {
                        DataAccess.GetSalesmanSettings(false);
                        step = 2;
                        
                        if (Config.EnableSelfServiceModule)
                        {
                            // The worker thread cannot touch views, so the message change is
                            // posted to the UI thread.
                            RunOnUiThread(() => {
                                progressDialog.SetMessage("Downloading Data");
                            });

                            DataAccessEx.DownloadStaticData();
                        }
                        step = 3;
                    }
                }
                catch (Exception ex)
                {
                    Logger.CreateLog(ex);
                }
                finally
                {
                    // This block runs even after an exception, so the icon check and hiding the
                    // dialog happen whether or not the downloads finished.
                    if (Config.EnableSelfServiceModule)
                    {                        
                        ChangeIcon();
                    }

                    RunOnUiThread(() =>
                    {
                        progressDialog.Hide();
                    });

                    // Outcomes are checked in this order. Step 0 shows the site error, a failed
                    // authorization shows its own message, and step 1 or 2 shows invalid user.
                    // Only step 3 signs in. Example: if GetSalesmanSettings throws, step stays 1
                    // and, with authorization passed, the invalid-user dialog appears.
                    if (step == 0)
                    {
                        RunOnUiThread(() =>
                        {
                            this.DisplayDialog(GetString(Resource.String.information), GetString(Resource.String.erroraccessingsite));
                        });
                    }
                    else if (Config.AuthorizationFailed)
                    {
                        RunOnUiThread(() =>
                        {
                            this.DisplayDialog(GetString(Resource.String.information), GetString(Resource.String.authorizationFailed));
                        });
                    }
                    else if (step < 3)
                    {
                        RunOnUiThread(() =>
                        {
                            this.DisplayDialog(GetString(Resource.String.information), GetString(Resource.String.invaliduser));
                        });
                    }
                    else
                    {
                        // SignedIn is set only when self-service is off, while ButlerSignedIn is
                        // set in both cases; SaveSettings persists both.
                        Config.SignedIn = !Config.EnableSelfServiceModule;
                        Config.ButlerSignedIn = true;
                        Config.SaveSettings();

                        RunOnUiThread(() =>
                        {
                            if (Config.EnableSelfServiceModule)
                            {
                                // No clients gives the invalid-user dialog, several open the
                                // client list, and exactly one goes straight to its order.
                                if (Client.Clients.Count == 0)
                                {
                                    this.DisplayDialog(GetString(Resource.String.information), GetString(Resource.String.invaliduser));
                                    return;
                                }
                                else if (Client.Clients.Count > 1)
                                {
                                    StartActivity(new Intent(this, typeof(SelfServiceClientListActivity)));
                                }
                                else
                                {
                                    var client = Client.Clients.First();
                                    client.EnsureInvoicesAreLoaded();
                                    client.EnsurePreviouslyOrdered();
                                    // An order already held for this client is reused; otherwise a
                                    // batch clocked in now is saved, and a presale order is
                                    // created that points at it through BatchId.
                                    var order = Order.Orders.FirstOrDefault(x => x.Client.ClientId == client.ClientId);
                                    if (order == null)
                                    {
                                        var batch = new Batch(client);
                                        batch.Client = client;
                                        batch.ClockedIn = DateTime.Now;
                                        batch.Save();

                                        var compList = SalesmanAvailableCompany.GetCompanies(Config.SalesmanId, client.ClientId);
                                        order = new Order(client, true)
                                        {
                                            AsPresale = true,
                                            OrderType = DrameTia.OrderType.Order,
                                            SalesmanId = Config.SalesmanId,
                                            BatchId = batch.Id
                                        };

                                        // When the salesman has companies available for this
                                        // client, the first one in the list becomes the order's
                                        // company.
                                        if (compList.Count > 0)
                                        {
                                            order.CompanyName = compList[0].CompanyName;
                                            order.CompanyId = compList[0].CompanyId;
                                        }

                                        order.Save();
                                    }
                                    // Reprices every order in Order.Orders, not only the one just
                                    // found or created.
                                    UpdateOrderPrices();

                                    Intent i = new Intent(this, typeof(SelfServiceCheckOutActivity));

                                    // An order with no details goes to the template screen, one
                                    // with details to checkout; in both cases the order id travels
                                    // in the intent extra.
                                    if (order.Details.Count == 0)
                                        i = new Intent(this, typeof(SelfServiceTemplateActivity));

                                    i.PutExtra("orderIdIntent", order.OrderId);
                                    StartActivity(i);
                                }
                            }
                            else
                            {
                                // Asks MainActivity to download data, then FinishAffinity closes
                                // this and the task's other activities so Back cannot return to
                                // the login.
                                Intent toMainActivity = new Intent(this, typeof(MainActivity));
                                toMainActivity.PutExtra("DownloadDataIntent", "1");
                                StartActivity(toMainActivity);
                                FinishAffinity();
                            }
                        });
                    }
                }
            });
        }

        // Maps the gateway host to a short code; a host with no case keeps its own text as the
        // code, and a null or empty gateway skips the rest. The code and port form the Icons_Sets
        // key, for example code "2" and port 8080 give "2_8080", and the icon name found there is
        // passed to SetTheIcon.
        void ChangeIcon()
        {
            string uDest = Config.IPAddressGateway;
            switch (uDest)
            {
                case "app.routeserver.example":
                    uDest = "1";
                    break;
                case "demo.routeserver.example":
                    uDest = "2";
                    break;
                case "server18.routeserver.example":
                    uDest = "3";
                    break;
                case "server21.routeserver.example":
                    uDest = "4";
                    break;
                case "server23.routeserver.example":
                    uDest = "5";
                    break;
                case "client6.routeserver.example":
                    uDest = "6";
                    break;
                case "sandbox.routeserver.example":
                    uDest = "7";
                    break;
                case "server25.routeserver.example":
                    uDest = "8";
                    break;
                case "office.routeserver.example":
                    uDest = "20";
                    break;
            }

            if (!string.IsNullOrEmpty(uDest))
            {
                int port = Config.Port;
                string currAccount = uDest + "_" + port;

                string IconToActivate = null;
                // A missing key leaves IconToActivate null, and then nothing changes.
                Config.Icons_Sets.TryGetValue(currAccount, out IconToActivate);
                if (IconToActivate != null)
                {
                    try
                    {
                        SetTheIcon(IconToActivate);
                    }
                    catch (Exception exx)
                    {
                        Logger.CreateLog("Error changing icon in main activity ==>" + exx.ToString());
                    }
                }
            }
        }

        // Called from ContinueSigIn's worker thread, so the sleep below blocks that thread and not
        // the UI. Of the three launcher components, the name picks one, and null or an
        // unrecognised name picks the default. If the chosen one is already enabled nothing
        // happens. Otherwise a dialog is posted and, after four seconds, the chosen component is
        // enabled and the other two disabled. DontKillApp keeps the process running through the
        // switch, and any exception is ignored.
        void SetTheIcon(string Icon = null)
        {
            List<ComponentName> icons = new List<ComponentName>();

            ComponentName IconToUse = null;

            ComponentName SET_Icon_Default = new ComponentName(this, "crc641e9f8a8aa66b1777.Icon_Default");
            ComponentName SET_Icon_Test1 = new ComponentName(this, "crc641e9f8a8aa66b1777.Icon_Test1");
            ComponentName SET_Icon_SytaLio = new ComponentName(this, "crc641e9f8a8aa66b1777.Icon_SytaLio");

            icons.Add(SET_Icon_Default);
            icons.Add(SET_Icon_Test1);
            icons.Add(SET_Icon_SytaLio);

            if (Icon == null)
            {
                //Default icon
                IconToUse = SET_Icon_Default;
            }
            else
            {
                switch (Icon)
                {
                    case "Test1":
                        IconToUse = SET_Icon_Test1;
                        break;
                    case "SytaLio":
                        IconToUse = SET_Icon_SytaLio;
                        break;
                    default:
                        IconToUse = SET_Icon_Default;
                        break;
                }
            }

            // Picks the chosen component back out of the list, so activeIcon is always IconToUse.
            ComponentName activeIcon = icons.Where(x => x == IconToUse).FirstOrDefault();

            try
            {
                // Disable all if the one that we want is not active
                if (this.PackageManager.GetComponentEnabledSetting(activeIcon) != ComponentEnabledState.Enabled)
                {
                    RunOnUiThread(() =>
                    {
                        this.DisplayDialog(GetString(Resource.String.areyousure), GetString(Resource.String.newicondetected));
                    });

                    Thread.Sleep(4000);

                    // The target is enabled before the others are disabled.
                    this.PackageManager.SetComponentEnabledSetting(activeIcon, ComponentEnabledState.Enabled, ComponentEnableOption.DontKillApp);

                    foreach (ComponentName comp in icons)
                    {
                        if (comp != activeIcon)
                        {
                            this.PackageManager.SetComponentEnabledSetting(comp, ComponentEnabledState.Disabled, ComponentEnableOption.DontKillApp);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        // For each detail, the expected price comes from the product, and Price takes the client's
        // special offer price when one exists, else the expected price. Both are then multiplied
        // by the unit-of-measure conversion. Example: expected 2.00, offer 1.50 and conversion 12
        // give ExpectedPrice 24.00, Price 18.00 and FromOfferPrice true. Discounts are
        // recalculated from these prices before each order is saved.
        void UpdateOrderPrices()
        {
            foreach (Order order in Order.Orders)
            {
                foreach (var detail in order.Details)
                {
                    double expectedPrice = Product.GetPriceForProduct(detail.Product, order, false, false, true);

                    detail.ExpectedPrice = expectedPrice;
                    double p = 0;
                    if (Offer.ProductHasSpecialPriceForClient(detail.Product, order.Client, out p))
                    {
                        detail.Price = p;
                        detail.FromOfferPrice = true;
                    }
                    else
                    {
                        detail.Price = detail.ExpectedPrice;
                        detail.FromOfferPrice = false;
                    }

                    if (detail.UnitOfMeasure != null)
                    {
                        detail.ExpectedPrice = detail.ExpectedPrice * detail.UnitOfMeasure.Conversion;
                        detail.Price = detail.Price * detail.UnitOfMeasure.Conversion;
                    }
                }

                order.RecalculateDiscounts();
                order.Save();
            }
        }

        // Empty or non-numeric text, or a value outside the int range, makes Convert.ToInt32
        // throw; the error is logged, false is returned and Config.SalesmanId keeps its old value.
        bool SaveConfiguration()
        {
            try
            {
                int salesmanId = Convert.ToInt32(salesmanIdET.Text);
                Config.SalesmanId = salesmanId;
            }
            catch (Exception ex)
            {
                Logger.CreateLog(ex);
                return false;
            }

            return true;
        }

        // Reports one item fewer than it holds, so the list passed in must end with the
        // placeholder entry that should stay out of the dropdown.
        public class SpinnerAdapter : ArrayAdapter
        {
            public SpinnerAdapter(Context context, int resource, List<string> listOfObject) : base(context, resource, listOfObject) { }

            public override int Count
            {
                get
                {
                    return base.Count - 1;
                }
            }
        }
    }
}
