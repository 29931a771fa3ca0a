using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DrameTia;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DordeZo.Screens.Tests
{
	// The start and the session: splash to the main screen, its tabs and menu, login screens, sign out, send all,
	// configuration, reports and the log.
	[Collection("App")]
	public class Start
	{
		readonly AppFixture app;

		public Start(AppFixture app)
		{
			this.app = app;
		}

		// From the splash screen to the main screen: terms accepted, salesman 1 signed in and synced; each tab shows its part.
		[Fact]
		public void SplashToMainScreenWithSyncedClients()
		{
			var screen = app.Home();
			Assert.Contains("Lakeside Gas", screen);
			Assert.Contains("InvoiceA-0998", app.Do("tap Invoices"));
			Assert.Contains("textView3", app.Do("tap Transactions"));
			Assert.Contains("PaymentFragmentLayoutAddPayment", app.Do("tap Payments"));
			Assert.Contains("clientlist", app.Do("tap Clients"));
			// The start leaves all three flags set. The sign-out tests rely on turning them back.
			Assert.True(app.Run(() => Config.AcceptedTermsAndConditions && Config.SignedIn && DataAccess.ReceivedData));
		}

		// Each entry of the main menu opens its screen and back returns to the main screen; the entries a company
		// turns on in its settings (route, time sheet, clock in/out, load on demand) are on for this test.
		[Fact]
		public void EachMenuEntryOpensItsScreenAndBackReturns()
		{
			app.With(() => MenuSettings(true), () => MenuSettings(false), () =>
			{
				// About leaves the app, so no screen of its own is checked.
				Assert.Contains("opened outside the app: Intent { act=android.intent.action.VIEW", app.Do("menu About"));
				Open("Accept load", "AcceptLoadOrderList", "dialog OK");
				Open("Add client", "AddClientActivity");
				Open("Configuration", "ConfigurationActivity");
				Open("End of day", "EndOfDayActivity", "dialog Yes");
				Open("Inventory", "InventoryMainActivity");
				Open("Product catalog", "FullCategoryActivity");
				Open("Route", "ManageRouteActivity");
				Open("Sent payments", "SentPaymentsInPackageActivity");
				Open("Reports", "ReportsActivity");
				Open("Sent orders", "SentOrdersPackagesActivity");
				Open("Time sheet", "TimeSheetActivity");

				// The message can be on either of the two screens, so both are searched.
				Assert.Contains("Salesman clocked out", app.Do("menu Clock out") + app.Do("dialog Yes"));
				app.Do("dialog Clock back in");
				app.Do("dialog Yes");
				// After clocking back in, the main screen's saved state is "0" again.
				Assert.Equal("0", app.Run(() => CalbeRix.ActivityState.GetState(typeof(CalbeRix.MainActivity).FullName).State["clockedOutIntent"]));

				Assert.Contains("Data sync success full", app.Do("menu Update product images"));
				app.Do("dialog OK");
				// The images update may leave data to fetch, so the app syncs to get back where
				// the other tests expect it.
				app.Sync();
			});
		}

		// Send all sends every pending order to the server and leaves nothing pending; the sales report comes from
		// the server: today's sent order is in it, not when the report starts tomorrow.
		[Fact]
		public void SendAllSendsThePendingOrdersAndTheReportShowsThem()
		{
			// A unique comment finds this order among everything the server received in earlier
			// tests.
			string comment = "closed " + Guid.NewGuid().ToString("N");
			NoServiceOrder(comment);
			var number = app.Run(() => Order.Orders.Last().PrintedOrderId);
			Assert.Contains("Lakeside Gas | No service", app.Do("tap Transactions"));
			var before = app.Received("orders");

			SendAll();

			// Only what arrived during Send all is searched.
			var sent = app.Received("orders").Except(before).Select(AppFixture.Text);
			Assert.Contains(sent, x => x.Contains(comment));
			Assert.Contains("No orders to send", app.Do("tap Transactions"));

			app.Home();
			app.Do("menu Reports");
			var screen = app.Do("row ReportsLayoutList 0");
			Assert.Contains("dialog \"Sales report\"", screen);
			// The no service visit is reported with an amount of 0.00.
			Assert.Contains(DateTime.Today.ToString("yyyy-MM-dd") + " " + number + " Lakeside Gas 0.00", screen);
			app.Do("dialog OK");

			var tomorrow = DateTime.Today.AddDays(1);
			app.Do("tap SalesReportFromDate");
			app.Do("dialog " + tomorrow.ToString("yyyy-MM-dd"));
			app.Do("dialog OK");
			app.Do("tap SalesReportToDate");
			app.Do("dialog " + tomorrow.ToString("yyyy-MM-dd"));
			// The label shows the picked day in the device's short format.
			Assert.Contains(tomorrow.ToShortDateString(), app.Do("dialog OK"));
			screen = app.Do("row ReportsLayoutList 0");
			Assert.Contains("dialog \"Sales report\"", screen);
			// With the range starting tomorrow, today's order is left out.
			Assert.DoesNotContain(number + " Lakeside Gas", screen);
			app.Do("dialog OK");
			app.Home();
		}

		// Sign out is refused while an order is unsent; once sent it clears the data and returns to the login screen,
		// which keeps the server and the salesman.
		[Fact]
		public void SignOutReturnsToLogin()
		{
			NoServiceOrder("sign out");
			app.Do("menu Sign out");
			Assert.Contains("You must send all transactions before signing out", app.Screen());
			app.Do("dialog OK");
			Assert.Equal("MainActivity", app.Current);

			try
			{
				// SignOut sends the pending order first, which the refusal above requires.
				var screen = SignOut();
				Assert.Equal("LoginConfigActivity", app.Current);
				Assert.Contains("loginPortConfig [EditText] \"" + app.Server.Port + "\"", screen);
				Assert.Contains("loginSalesmanIdConfig [EditText] \"1\"", screen);
				// Both counts are never negative, so a sum of 0 means both lists are empty.
				Assert.Equal(0, app.Run(() => Client.Clients.Count + Order.Orders.Count));
				Assert.False(app.Run(() => Config.SignedIn));
				// the next start reads the settings back: the terms stay accepted
				Assert.True(app.Run(() =>
				{
					// Clearing the flag and reading the settings back proves it was saved, not
					// just kept in memory.
					Config.AcceptedTermsAndConditions = false;
					Config.Initialize();
					return Config.AcceptedTermsAndConditions;
				}));
			}
			finally
			{
				SignIn();
			}
		}

		// A salesman the server doesn't know is refused with the app's message and stays on the login screen, unauthorized.
		[Fact]
		public void AnUnknownSalesmanIsRefusedAtLogin()
		{
			SignOut();
			try
			{
				app.Do("type loginSalesmanIdConfig 9");
				Assert.Contains("Authorization failed", app.Do("tap buttonSingConfig"));
				app.Do("dialog OK");
				Assert.Equal("LoginConfigActivity", app.Current);
				Assert.True(app.Run(() => Config.AuthorizationFailed));
			}
			finally
			{
				SignIn();
			}
			// A good sign-in clears the failure flag.
			Assert.False(app.Run(() => Config.AuthorizationFailed));
		}

		// A company with login on signs out to LoginActivity: the salesman's login name is there, a wrong pin is refused,
		// the right one signs in and syncs.
		[Fact]
		public void LoginActivityChecksThePin()
		{
			app.Home();
			// Set before signing out, so the sign-out picks LoginActivity.
			app.Run(() => Config.EnableLogin = true);
			try
			{
				var screen = SignOut();
				Assert.Equal("LoginActivity", app.Current);
				Assert.Contains("username [EditText] \"ana\"", screen);
				app.Do("type pincode 9999");
				Assert.Contains("Invalid credentials", app.Do("tap signindButton"));
				app.Do("dialog OK");
				Assert.Equal("LoginActivity", app.Current);

				app.Do("type pincode 1234");
				Assert.Contains("Data sync success full", app.Do("tap signindButton"));
				app.Do("dialog OK");
				Assert.Contains("Lakeside Gas", app.Home());
			}
			finally
			{
				app.Run(() =>
				{
					Config.EnableLogin = false;
					// Saved, so the next start doesn't read login as on again.
					Config.SaveSettings();
					return 0;
				});
				SignInAgain();
			}
		}

		// A company with the Butler customization signs out to BottleLoginActivity: the route (truck) gives the salesman,
		// the password is checked against the salesmen the server sent (kept encrypted), then the app signs in and syncs.
		[Fact]
		public void BottleLoginTakesTheRouteAndPassword()
		{
			string salesmen = Path.Combine(app.ServerFolder, "tables", "SALESMEN.txt");
			string saved = File.ReadAllText(salesmen);
			string encrypted = app.Run(() => CalbeRix.BottleLoginActivity.EncryptString("4321"));
			// The server's table gets "4321" encrypted in place of the plain pin. "1234" must then
			// fail.
			File.WriteAllText(salesmen, saved.Replace("|ana@dorado.example|1234|", "|ana@dorado.example|" + encrypted + "|"));
			try
			{
				// The app needs the changed table before it signs out.
				app.Sync();
				app.Run(() => Config.ButlerCustomization = true);
				SignOut();
				Assert.Equal("BottleLoginActivity", app.Current);
				Assert.Contains("salesmanIdET [EditText] \"1\"", app.Do("pick routeSpinner 0"));
				app.Do("type LoginConfigPassword 1234");
				Assert.Contains("Authentication Failed. Password incorrect", app.Do("tap singinConfigButton"));
				app.Do("dialog OK");

				app.Do("type LoginConfigPassword 4321");
				Assert.Contains("Data sync success full", app.Do("tap singinConfigButton"));
				app.Do("dialog OK");
				Assert.Contains("Lakeside Gas", app.Home());
				Assert.True(app.Run(() => Config.ButlerSignedIn));
			}
			finally
			{
				// The table goes back before signing in again, so later syncs bring the plain pin.
				File.WriteAllText(salesmen, saved);
				app.Run(() =>
				{
					Config.ButlerCustomization = false;
					Config.SaveSettings();
					return 0;
				});
				SignInAgain();
			}
		}

		// The configuration screen saves what is typed when it is left; the app reads it back from its settings at start.
		[Fact]
		public void ConfigurationSavesTheVendorName()
		{
			var name = app.Run(() => Config.VendorName);
			app.With(() => { }, () => Config.VendorName = name, () =>
			{
				Assert.Contains("configurationLayoutDeviceId [TextView] \"dev-ana-0001\"", app.Do("menu Configuration"));
				app.Do("type configurationLayoutVendorName Ana T. route 1");
				app.Do("back");
				Assert.Equal("MainActivity", app.Current);
				Assert.Equal("Ana T. route 1", app.Run(() =>
				{
					// Cleared first, so only the saved settings can bring the name back.
					Config.VendorName = "";
					Config.Initialize();
					return Config.VendorName;
				}));
			});
		}

		// The beta configuration screen (when the company has it) saves the salesman's name the same way.
		[Fact]
		public void BetaConfigurationSavesTheSalesmanName()
		{
			var name = app.Run(() => Config.VendorName);
			app.With(() => Config.BetaConfigurationView = true, () =>
			{
				Config.BetaConfigurationView = false;
				Config.VendorName = name;
			}, () =>
			{
				Assert.Contains("configurationLayoutPort [EditText] \"" + app.Server.Port + "\"", app.Do("menu Configuration"));
				Assert.Equal("BetaConfigurationActivity", app.Current);
				app.Do("type configurationLayoutSalesmanName Ana (beta)");
				app.Do("back");
				Assert.Equal("MainActivity", app.Current);
				Assert.Equal("Ana (beta)", app.Run(() => Config.VendorName));
				// Leaving the screen saves the port shown, unchanged.
				Assert.Equal(app.Server.Port, app.Run(() => Config.Port));
			});
		}

		// See log on the configuration screen shows the app's log file.
		[Fact]
		public void SeeLogShowsTheLogFile()
		{
			app.Home();
			app.Run(() =>
			{
				Logger.CreateLog("see log " + app.Server.Port);
				return 0;
			});
			app.Do("menu Configuration");
			Assert.Contains("see log " + app.Server.Port, app.Do("tap seeLog"));
			Assert.Equal("DumpLogFileActivity", app.Current);
			app.Home();
		}

		/// <summary>
		/// The answers close the dialogs a menu entry shows before its screen. The route screen
		/// asks again when it is left.
		/// </summary>
		void Open(string entry, string activity, params string[] answers)
		{
			app.Do("menu " + entry);
			foreach (var answer in answers)
				app.Do(answer);
			Assert.Equal(activity, app.Current);
			app.Do("back");
			if (activity == "ManageRouteActivity")
				app.Do("dialog Yes");
			Assert.Equal("MainActivity", app.Current);
		}

		static void MenuSettings(bool on)
		{
			// One chained assignment sets all four settings to the same value.
			Config.RouteManagement = Config.TimeSheetCustomization = Config.UseClockInOut = Config.SyncLoadOnDemand = on;
		}

		// A no service visit to Lakeside Gas, from its details screen: a pending order.
		void NoServiceOrder(string comment)
		{
			app.OpenClient("Lakeside Gas");
			app.NoService(comment);
			app.Home();
		}

		// Send all, as a company that doesn't track the truck's inventory has it in the menu.
		void SendAll()
		{
			// Afterwards TrackInventory is put back to true.
			app.With(() => Config.TrackInventory = false, () => Config.TrackInventory = true, () =>
			{
				app.Do("menu Send all");
				Assert.Contains("Data sync success full", app.Do("dialog Yes"));
				app.Do("dialog OK");
				app.Sync();
			});
		}

		// Sends what is pending, then signs out; answers the login screen.
		string SignOut()
		{
			app.Home();
			// Sign out is refused while anything is pending: no service orders, orders with lines,
			// payments.
			if (app.Run(() => Order.Orders.Any(x => x.OrderType == OrderType.NoService || x.Details.Count > 0) || InvoicePayment.List.Count > 0))
				SendAll();
			return app.Do("menu Sign out");
		}

		// Salesman 1 signs in again on the login screen and the data syncs (after a test that signed out).
		void SignIn()
		{
			// Some tests end still signed in. There is nothing to do then.
			if (app.Current == "MainActivity")
				return;
			// Closes up to 5 open dialogs. Any line of the screen starting with "dialog" counts.
			for (int i = 0; i < 5 && Regex.IsMatch(app.Screen(), "^dialog", RegexOptions.Multiline); i++)
				app.Do("back");
			if (app.Current != "LoginConfigActivity")
				app.StartActivity("LoginConfigActivity");
			app.Do("type loginSalesmanIdConfig 1");
			Assert.Contains("Data sync success full", app.Do("tap buttonSingConfig"));
			app.Do("dialog OK");
			app.Home();
		}

		// Back to the company's own login screen (LoginConfigActivity), as the other tests have the app.
		void SignInAgain()
		{
			// Signing out first makes the login below always run on LoginConfigActivity.
			if (app.Current == "MainActivity")
				SignOut();
			SignIn();
		}
	}
}
