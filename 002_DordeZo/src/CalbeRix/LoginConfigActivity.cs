/*
 * Login configuration screen: the user enters a gateway server (a short code or a host name), a
 * port and a salesman id, which SaveConfiguration writes into the static Config before
 * ContinueSigIn runs the sign-in on a worker thread. Sign-in loads user settings, checks
 * authorization, loads salesman settings and, with the self-service module on, downloads data,
 * switches the launcher icon and routes to a self-service screen; otherwise it opens MainActivity.
 * OnCreate pre-fills the fields from Config, turning known host names back into the same short
 * codes SaveConfiguration expands, and starts sign-in straight away in self-service mode. OnStart
 * and OnResume share Config.SignedIn so an already signed-in session skips this screen.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Android.Views;
using Android.OS;
using Android.App;
using Android.Content.PM;
using Android.Runtime;
using Android.Widget;
using Android.Content;
using DrameTia;
using System.Linq;
using Android.Net;
using Xamarin.Essentials;
using Android.Support.V4.App;

namespace CalbeRix
{
	[Activity(Label = "Login")]
	[IntentFilter(new[] { "elmetro.LoginConfigActivity" }, Categories = new[] { "android.intent.category.DEFAULT" })]
	public class LoginConfigActivity : ElmetroActivity
	{
		// Shows either a numeric short code or a full host name; SaveConfiguration expands the
		// codes.
		Android.Widget.EditText serverAddrET;
		Android.Widget.EditText portET;
		Android.Widget.EditText salesmanIdET;
		Android.Widget.Button singinConfigButton;
		Android.Widget.TextView needHelp;
		Android.Widget.LinearLayout supportContact;
		// Requested together at startup with request code 0; results are forwarded in
		// OnRequestPermissionsResult.
		private readonly string[] permissionGroup = {
			Android.Manifest.Permission.ReadExternalStorage,
			Android.Manifest.Permission.WriteExternalStorage,
			Android.Manifest.Permission.Camera,
			Android.Manifest.Permission.AccessFineLocation
		};


		protected override void OnCreate(Bundle savedInstanceState)
		{
			// Window features must be requested before any content is added, so this comes before
			// base.OnCreate and InitializeActivity.
			RequestWindowFeature(WindowFeatures.NoTitle);
			Window.SetFlags(WindowManagerFlags.Fullscreen, WindowManagerFlags.Fullscreen);
			base.OnCreate(savedInstanceState);

			InitializeActivity();

			try
			{
				ActivityCompat.RequestPermissions(this, permissionGroup, 0);
			}
			catch (Exception ex)
			{
			}

			// In demo mode the fields are left as the layout defines them and no automatic sign-in
			// is attempted.
			if (!DrameTia.Config.ApplicationIsInDemoMode)
			{
				// Known host names are replaced by their short code, e.g. "demo.gateway.example"
				// shows as "2"; any other host is shown unchanged.
				serverAddrET.Text = DrameTia.Config.IPAddressGateway;
				if (DrameTia.Config.IPAddressGateway == "app.gateway.example")
					serverAddrET.Text = "1";
				if (DrameTia.Config.IPAddressGateway == "demo.gateway.example")
					serverAddrET.Text = "2";

				if (DrameTia.Config.IPAddressGateway == "server18.gateway.example")
				{
					serverAddrET.Text = "3";
				}

				if (DrameTia.Config.IPAddressGateway == "server21.gateway.example")
				{
					serverAddrET.Text = "4";
				}

				if (DrameTia.Config.IPAddressGateway == "server23.gateway.example")
				{
					serverAddrET.Text = "5";
				}

				if (DrameTia.Config.IPAddressGateway == "site6.gateway.example")
				{
					serverAddrET.Text = "6";
				}

				if (DrameTia.Config.IPAddressGateway == "sandbox.gateway.example")
				{
					serverAddrET.Text = "7";
				}
				if (DrameTia.Config.IPAddressGateway == "server25.gateway.example")
				{
					serverAddrET.Text = "8";
				}

				if (DrameTia.Config.IPAddressGateway == "office.gateway.example")
				{
					serverAddrET.Text = "20";
				}

				portET.Text = DrameTia.Config.Port.ToString();
				salesmanIdET.Text = DrameTia.Config.SalesmanId.ToString();

				try
				{
					// Self-service mode signs in with the saved values without waiting for the
					// button.
					if (Config.EnableSelfServiceModule)
					{
						ContinueSigIn();
					}
				}
				catch (Exception ex)
				{
					Toast.MakeText(this, "Please check you configuration", ToastLength.Short).Show();
					Logger.CreateLog("Error trying to autologin self service ==> " + ex.ToString());
				}
			}
		}

		public override bool OnKeyDown(Keycode keyCode, KeyEvent e)
		{
			// Back and Escape ask for confirmation instead of leaving the screen; answering yes
			// finishes every activity in the task, and returning true consumes the key.
			if (keyCode == Keycode.Back || keyCode == Keycode.Escape)
			{
				this.DisplayDialog(GetString(Resource.String.information_lbl), GetString(Resource.String.exit_app_msg), false, GetString(Resource.String.yes), GetString(Resource.String.no), (s1, e1) =>
				{
					// close app
					this.FinishAffinity();
				},
				null);

				return true;
			}

			return base.OnKeyDown(keyCode, e);
		}

		public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Android.Content.PM.Permission[] grantResults)
		{
			// Passes the result to Xamarin.Essentials so permission requests made through it
			// complete.
			Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);

			base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
		}

		// Must run before any field is read, since OnCreate uses the views right after.
		void InitializeActivity()
		{
			SetContentView(Resource.Layout.LoginConfigLayout);

			serverAddrET = FindViewById<EditText>(Resource.Id.loginServerConfig);
			portET = FindViewById<EditText>(Resource.Id.loginPortConfig);
			salesmanIdET = FindViewById<EditText>(Resource.Id.loginSalesmanIdConfig);
			singinConfigButton = FindViewById<Button>(Resource.Id.buttonSingConfig);
			needHelp = FindViewById<TextView>(Resource.Id.needHelpTextView);
			supportContact = FindViewById<LinearLayout>(Resource.Id.supportContactConfig);

			singinConfigButton.Click += SinginConfigButton_Click;
			supportContact.Click += SupportContact_Click;
			needHelp.Click += NeedHelp_Click;

			// Selecting all on focus lets a stored value be overwritten by typing.
			serverAddrET.SetSelectAllOnFocus(true);
			portET.SetSelectAllOnFocus(true);
			salesmanIdET.SetSelectAllOnFocus(true);
		}

		void NeedHelp_Click(object sender, EventArgs e)
		{
			var builder = new AlertDialog.Builder(this);

			builder.SetTitle(GetString(Resource.String.choose_option_to_run));

			List<string> list = new List<string>();
			list.Add(GetString(Resource.String.send_log_file));
			list.Add(GetString(Resource.String.export_to_export_directory));
			list.Add(GetString(Resource.String.remotehelp));
			var arrayAdapter = list;

			// The position in the list chooses the action: 0 sends the log, 1 exports with an
			// empty argument, 2 starts remote help.
			builder.SetItems(arrayAdapter.ToArray(), (dialog, args) =>
			{
				if (args.Which == 0)
				{
					SendLog();
				}
				else if (args.Which == 1)
				{
					ExportData("");
				}
				else if (args.Which == 2)
				{
					RemoteControl();
				}
			});

			builder.SetNegativeButton(GetString(Resource.String.cancel), (dialog, args) =>
			{
			});

			var alert = builder.Create();
			builder.SetCancelable(true);
			alert.Show();
		}

		protected override void OnStart()
		{
			base.OnStart();

			// When this activity type has no recorded state, SignedIn becomes true only if other
			// states already exist, and this screen is then registered as the first state.
			var activityState = ActivityState.GetState(this.GetType().FullName);
			if (activityState == null)
			{
				DrameTia.Config.SignedIn = ActivityState.States.Count > 0;
				activityState = new ActivityState();
				activityState.ActivityType = GetType().FullName;

				ActivityState.AddFirstState(activityState);
			}
		}

		protected override void OnResume()
		{
			base.OnResume();

			// An already signed-in session moves straight on to the next screen.
			if (DrameTia.Config.SignedIn)
			{
				LoadNextActivity();
			}
		}

		void SupportContact_Click(object sender, EventArgs e)
		{
			CallSupport();
		}

		/// <summary>
		/// Call support number
		/// </summary>
		void CallSupport()
		{
			try
			{
				// Opens the dialer with the number filled in rather than placing the call.
				var uri = Android.Net.Uri.Parse("tel:15550100000");
				var intent = new Intent(Intent.ActionDial, uri);

				StartActivity(intent);
			}
			catch (Exception ex)
			{
				Logger.CreateLog(ex);
				this.DisplayDialog(GetString(Resource.String.sorry), "Error trying to call Elmetro Support. Please make sure your device have the ability to make calls.");
			}
		}

		void SinginConfigButton_Click(object sender, EventArgs e)
		{
			// A false result means an empty server field or a port or salesman id that is not an
			// integer.
			if (!SaveConfiguration())
			{
				this.DisplayDialog(GetString(Resource.String.sorry), GetString(Resource.String.configuration_required));
				return;
			}

			ContinueSigIn();
		}

		// Shows a modal progress dialog, then does all network work on a thread-pool thread; every
		// UI change from there goes through RunOnUiThread.
		void ContinueSigIn()
		{
			ProgressDialog progress = ProgressDialog.Show(this, "", "Loading", true);
			ThreadPool.QueueUserWorkItem(delegate (object stt)
			{
				// Progress marker: 0 means nothing finished, 1 means authorization was checked, 2
				// means salesman settings loaded, 3 means every step succeeded; the finally block
				// picks its message from it.
				int exeption = 0;

				try
				{
					DataAccess.GetUserSettingLine();
					DataAccess.CheckAuthorization();
					exeption = 1;

					if (!Config.AuthorizationFailed)
					{
						DataAccess.GetSalesmanSettings();
						exeption = 2;

						if (Config.EnableSelfServiceModule)
						{
							RunOnUiThread(() => { progress.SetMessage("Downloading Data"); });
							DataAccessEx.DownloadStaticData();
						}

						exeption = 3;
					}
				}
				catch (Exception ex)
				{
					Logger.CreateLog(ex);
				}

				finally
				{
					// Runs on the worker thread whatever the outcome, which lets SetTheIcon sleep
					// without blocking the UI.
					if (Config.EnableSelfServiceModule)
					{
						ChangeIcon();
					}

					RunOnUiThread(() => { progress.Hide(); });

					// Checked in order: a failure before authorization reports a connection
					// problem, then a rejected authorization, then any later failure as a generic
					// error.
					if (exeption == 0)
					{
						RunOnUiThread(() => { this.DisplayDialog(GetString(Resource.String.sorry), GetString(Resource.String.server_connection_fail)); });
					}
					else if (Config.AuthorizationFailed)
					{
						RunOnUiThread(() => { this.DisplayDialog(GetString(Resource.String.sorry), GetString(Resource.String.authorizaton_failed)); });
					}
					else if (exeption < 3)
					{
						RunOnUiThread(() => { this.DisplayDialog(GetString(Resource.String.sorry), GetString(Resource.String.something_wrong)); });
					}
					else
					{

						// In self-service mode the session is left not signed in, so OnResume will
						// not skip this screen later.
						Config.SignedIn = !Config.EnableSelfServiceModule;
						Config.SaveSettings();

						RunOnUiThread(() => 
						{
							if (Config.EnableSelfServiceModule)
							{
								// With no clients there is nothing to order for; more than one
								// client goes to a list to pick from.
								if (Client.Clients.Count == 0)
								{
									this.DisplayDialog(GetString(Resource.String.sorry), GetString(Resource.String.something_wrong));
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

									// Reuses the first existing order for the single client; only
									// when none exists is a new batch, clocked in now, and a
									// presale order created.
									var order = Order.Orders.FirstOrDefault(x => x.Client.ClientId == client.ClientId);

									if (order == null)
									{
										var currentBatch = new Batch(client);
										currentBatch.Client = client;
										currentBatch.ClockedIn = DateTime.Now;

										currentBatch.Save();

										var companies = SalesmanAvailableCompany.GetCompanies(Config.SalesmanId, client.ClientId);
										
										order = new Order(client, true)
										{
											AsPresale = true,
											OrderType = OrderType.Order,
											SalesmanId = Config.SalesmanId,
											BatchId = currentBatch.Id,
										};

										// The order takes the first available company; with none
										// it keeps its defaults.
										if (companies.Count > 0)
										{
											order.CompanyName = companies[0].CompanyName;
											order.CompanyId = companies[0].CompanyId;
										}

										order.Save();
									}

									// Reprices every stored order, not just the one opened here.
									UpdateOrderPrices();

									var intent = new Intent(this, typeof(SelfServiceCheckOutActivity));
									// An order with no lines opens the template screen; one with
									// lines goes to checkout, and both receive the order id.
									if (order.Details.Count == 0)
									{
										intent = new Intent(this, typeof(SelfServiceTemplateActivity));
									}

									intent.PutExtra("orderIdIntent", order.OrderId);

									StartActivity(intent);
								}
							}
							else
							{
								var intent = new Intent(this, typeof(MainActivity));
								intent.PutExtra("DownloadDataIntent", "1");

								StartActivity(intent);

								// Finishes every activity in the task so back navigation cannot
								// return to the login screen.
								this.FinishAffinity();
							}
						});
					}
				}
			});
		}

		/// <summary>
		/// Change the icon of the app depending the server you are setting to use
		/// </summary>
		void ChangeIcon()
		{
			// Turns the host into the same short code used on screen; an unknown host stays as it
			// is and is used in the lookup key unchanged.
			var ipAddress = Config.IPAddressGateway;

			switch (ipAddress)
			{
				case "app.gateway.example":
					ipAddress = "1";
					break;
				case "demo.gateway.example":
					ipAddress = "2";
					break;
				case "server18.gateway.example":
					ipAddress = "3";
					break;
				case "server21.gateway.example":
					ipAddress = "4";
					break;
				case "server23.gateway.example":
					ipAddress = "5";
					break;
				case "site6.gateway.example":
					ipAddress = "6";
					break;
				case "sandbox.gateway.example":
					ipAddress = "7";
					break;
				case "server25.gateway.example":
					ipAddress = "8";
					break;
				case "office.gateway.example":
					ipAddress = "20";
					break;
				default:
					break;
			}

			if (!String.IsNullOrEmpty(ipAddress))
			{
				var port = Config.Port;
				// The lookup key is code and port joined by an underscore, e.g. host
				// "demo.gateway.example" with port 8080 gives "2_8080".
				var ip_port = $"{ipAddress.ToString()}_{port.ToString()}";

				string newIconSet = null;

				Config.Icons_Sets.TryGetValue(ip_port, out newIconSet);

				// No icon change happens when the key has no entry in Icons_Sets.
				if (newIconSet != null)
				{
					try
					{
						SetTheIcon(newIconSet);
					}
					catch (Exception ex)
					{
						Logger.CreateLog("Error changing icon in main activity ==>" + ex.ToString());
					}
				}
			}
		}

		void SetTheIcon(string Icon = null)
		{
			// All three launcher aliases are listed so that every one but the chosen one can be
			// disabled.
			var ComponentsList = new List<ComponentName>();
			ComponentName IconToUse = null;

			var defaultAlias = new ComponentName(this, "crc641e9f8a8aa66b1777.Icon_Default");
			var test1Alias = new ComponentName(this, "crc641e9f8a8aa66b1777.Icon_Test1");
			var sytaLio = new ComponentName(this, "crc641e9f8a8aa66b1777.Icon_SytaLio");

			ComponentsList.Add(defaultAlias);
			ComponentsList.Add(test1Alias);
			ComponentsList.Add(sytaLio);

			// A null or unrecognised icon name falls back to the default alias.
			if (Icon == null)
				IconToUse = defaultAlias;
			else
			{
				switch (Icon)
				{
					case "Test1":
						IconToUse = test1Alias;
						break;
					case "SytaLio":
						IconToUse = sytaLio;
						break;
					default:
						IconToUse = defaultAlias;
						break;
				}
			}

			var iconToUseAlias = ComponentsList
									   .Where(x => x == IconToUse)
									   .FirstOrDefault();

			try
			{
				// Nothing changes when the chosen alias is already enabled, so repeat sign-ins do
				// not show the message again.
				if (PackageManager.GetComponentEnabledSetting(iconToUseAlias) != ComponentEnabledState.Enabled)
				{
					RunOnUiThread(() =>
					{
						this.DisplayDialog(GetString(Resource.String.information_lbl), GetString(Resource.String.settings_message));
					});

					// To give time to uidialog to show
					Thread.Sleep(4000);

					// The chosen alias is enabled before the others are disabled, and DontKillApp
					// keeps the running process alive while the launcher entry changes.
					PackageManager.SetComponentEnabledSetting(iconToUseAlias, ComponentEnabledState.Enabled, ComponentEnableOption.DontKillApp);

					foreach (var icon in ComponentsList)
					{
						if (icon != iconToUseAlias)
						{
							PackageManager.SetComponentEnabledSetting(icon, ComponentEnabledState.Disabled, ComponentEnableOption.DontKillApp);
						}
					}
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Update order line prices for special case
		/// </summary>
		void UpdateOrderPrices()
		{
			foreach (var item in Order.Orders)
			{
				foreach (var detail in item.Details)
				{
					// ExpectedPrice starts as the product's price for this order; Price takes the
					// client's special offer price when one exists, otherwise the expected price.
					var priceForClient = Product.GetPriceForProduct(detail.Product, item, false);
					detail.ExpectedPrice = priceForClient;
					var offerPrice = 0.0;

					if (Offer.ProductHasSpecialPriceForClient(detail.Product, item.Client, out offerPrice))
					{
						detail.Price = offerPrice;
						detail.FromOfferPrice = true;
					}
					else
					{
						detail.Price = detail.ExpectedPrice;
						detail.FromOfferPrice = false;
					}

					// Both prices are then scaled by the unit's conversion, e.g. a price of 2.50
					// with conversion 12 becomes 30.00.
					if (detail.UnitOfMeasure != null)
					{
						detail.ExpectedPrice = detail.ExpectedPrice * detail.UnitOfMeasure.Conversion;
						detail.Price = detail.Price * detail.UnitOfMeasure.Conversion;
					}
				}

				// Discounts are recomputed after all line prices change, and the order is then
				// saved.
				item.RecalculateDiscounts();
				item.Save();
			}
		}

		bool SaveConfiguration()
		{
			if (String.IsNullOrEmpty(serverAddrET.Text))
				return false;

			// The gateway is written to Config before the port and salesman id are parsed, so it
			// stays changed even when a later parse fails and false is returned.
			DrameTia.Config.IPAddressGateway = serverAddrET.Text;

			// Short codes 1 to 8 and 20 expand to their host names; any other input is kept as
			// typed.
			if (DrameTia.Config.IPAddressGateway == "1")
				DrameTia.Config.IPAddressGateway = "app.gateway.example";
			if (DrameTia.Config.IPAddressGateway == "2")
				DrameTia.Config.IPAddressGateway = "demo.gateway.example";

			if (DrameTia.Config.IPAddressGateway == "3")
			{
				DrameTia.Config.IPAddressGateway = "server18.gateway.example";
			}
			if (DrameTia.Config.IPAddressGateway == "4")
			{
				DrameTia.Config.IPAddressGateway = "server21.gateway.example";
			}
			if (DrameTia.Config.IPAddressGateway == "5")
			{
				DrameTia.Config.IPAddressGateway = "server23.gateway.example";
			}
			if (DrameTia.Config.IPAddressGateway == "6")
			{
				DrameTia.Config.IPAddressGateway = "site6.gateway.example";
			}

			if (DrameTia.Config.IPAddressGateway == "7")
			{
				DrameTia.Config.IPAddressGateway = "sandbox.gateway.example";
			}
			if (DrameTia.Config.IPAddressGateway == "8")
			{
				DrameTia.Config.IPAddressGateway = "server25.gateway.example";
			}

			if (DrameTia.Config.IPAddressGateway == "20")
			{
				DrameTia.Config.IPAddressGateway = "office.gateway.example";
			}

			try
			{
				// Text that is empty or not an integer throws here, which logs the error and
				// returns false.
				int p = Convert.ToInt32(portET.Text);
				DrameTia.Config.Port = p;
			}
			catch (Exception ex)
			{
				Logger.CreateLog(ex);
				return false;
			}

			try
			{

				// A port parsed in the step above is already stored in Config even if this parse
				// fails.
				int sid = Convert.ToInt32(salesmanIdET.Text);
				DrameTia.Config.SalesmanId = sid;
			}
			catch (Exception ex)
			{
				Logger.CreateLog(ex);
				return false;
			}

			return true;
		}
	}
}
