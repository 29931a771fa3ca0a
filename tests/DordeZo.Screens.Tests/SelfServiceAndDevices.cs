using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using DrameTia;
using Xunit;

namespace DordeZo.Screens.Tests
{
	// Self service (a company setting: the device signs in by itself and the customer orders: a client, the recently
	// ordered products, the catalog, the check out) and the device screens: the scanner pairing steps from the
	// configuration (no Bluetooth here), the barcode reader from an order's menu and the ship date's calendar.
	[Collection("App")]
	public class SelfServiceAndDevices
	{
		readonly AppFixture app;

		public SelfServiceAndDevices(AppFixture app)
		{
			this.app = app;
		}

		#region self service

		[Fact]
		public void ClientListOpensTheOrderOfTheClientPicked()
		{
			StartSelfService();
			try
			{
				var screen = app.Screen();
				foreach (var client in new[] { "Corner Market", "Lakeside Gas", "Main St Pharmacy", "Sunrise Deli", "Westside School" })
					Assert.Contains(client, screen);

				screen = app.Do("tap Main St Pharmacy");
				Assert.Equal("SelfServiceTemplateActivity", app.Current);
				Assert.Contains("clientName [TextView] \"Main St Pharmacy\"", screen);
				Assert.Contains("Lines: 0", screen);
			}
			finally
			{
				EndSelfService();
			}
		}

		[Fact]
		public void RecentlyOrderedAddsAProductToTheOrder()
		{
			StartSelfService();
			try
			{
				// Corner Market bought cola, orange soda and chips before
				var screen = app.Do("tap Corner Market");
				Assert.Contains("#0 Cola 12oz", screen);
				Assert.Contains("#1 Orange Soda 12oz", screen);
				Assert.Contains("#2 Potato Chips 2oz", screen);

				app.Do("tap qtyButton");
				app.Do("type add_line_QTY 4");
				screen = app.Do("dialog OK");
				Assert.Contains("Lines: 1", screen);
				Assert.Contains("#0 Cola 12oz | Unit of Measure: Each | $1.25 | In Stock | Qty | UoM:Each | 4", screen);
				Assert.Contains("Total: $5.35", screen);
				DeleteOrder("moorelayout");
			}
			finally
			{
				EndSelfService();
			}
		}

		[Fact]
		public void CategoriesOpenTheCatalogOfTheCategory()
		{
			StartSelfService();
			try
			{
				app.Do("tap Sunrise Deli");
				var screen = app.Do("tap catalogLayout");
				Assert.Equal("SelfServiceCategoriesActivity", app.Current);
				Assert.Contains("#0 Beverages", screen);
				Assert.Contains("#1 Snacks", screen);

				screen = app.Do("tap Snacks");
				Assert.Equal("SelfServiceCatalogActivity", app.Current);
				Assert.Contains("categoryName [TextView] \"Snacks\"", screen);
				Assert.Contains("#0 Potato Chips 2oz", screen);
				Assert.Contains("#1 Pretzels 3oz", screen);
				Assert.DoesNotContain("Cola", screen);
			}
			finally
			{
				EndSelfService();
			}
		}

		[Fact]
		public void CatalogAddsProductsAndShowsTheWarehouseStock()
		{
			StartSelfService();
			try
			{
				app.Do("tap Sunrise Deli");
				app.Do("tap catalogLayout");
				var screen = app.Do("tap Beverages");
				// the warehouse has every beverage (the sign-in's data brings its stock)
				Assert.Contains("#0 Cola 12oz | Unit of Measure: Each | $1.15 | In Stock", screen);
				Assert.DoesNotContain("Out of Stock", screen);

				app.Do("tap qtyButton");
				app.Do("type editText 6");
				screen = app.Do("dialog OK");
				Assert.Contains("#0 Cola 12oz | Unit of Measure: Each | $1.15 | In Stock | UoM: Each | Price: $1.15 | 6", screen);

				screen = app.Do("menu Close");
				Assert.Equal("SelfServiceCheckOutActivity", app.Current);
				Assert.Contains("Lines: 1", screen);
				Assert.Contains("Qty: 6", screen);
				Assert.Contains("#0 Cola 12oz | Unit of Measure: Each | $1.15 | In Stock | 6", screen);
				DeleteOrder("moreButtonLayout");
			}
			finally
			{
				EndSelfService();
			}
		}

		[Fact]
		public void CheckOutSendsTheOrderToTheServer()
		{
			StartSelfService();
			try
			{
				int sent = app.Received("orders").Length;
				AddFromCatalog("Westside School", "Snacks", 2);
				var screen = app.Do("menu Close");
				Assert.Contains("Total: $2.70", screen);

				Assert.Contains("Are you sure you want to send the order?", app.Do("tap sendButton"));
				Assert.Contains("Successful", app.Do("dialog Yes"));
				app.Do("dialog OK");
				Assert.Equal("SelfServiceClientListActivity", app.Current);

				Assert.Equal(sent + 1, app.Received("orders").Length);
				var order = LastSentOrder();
				Assert.Contains("<ClientID>1005</ClientID>", order);
				Assert.Contains("<ProductID>201</ProductID><Qty>2</Qty><Price>1.35</Price>", order);
			}
			finally
			{
				EndSelfService();
			}
		}

		// The ship date's calendar (DatePickerDialogFragment) from the check out's More: a day before today can't be
		// picked, a later one stays with the order.
		[Fact]
		public void ShipDateIsPickedOnTheCalendar()
		{
			StartSelfService();
			try
			{
				AddFromCatalog("Lakeside Gas", "Beverages", 1);
				app.Do("menu Close");
				app.Do("tap moreButtonLayout");
				var today = DateTime.Today;
				Assert.Contains("date: " + Day(today), app.Do("dialog Select Ship Date"));
				Assert.Contains("date: " + Day(today), app.Do("dialog " + Day(today.AddDays(-1))));
				app.Do("dialog " + Day(today.AddDays(3)));
				app.Do("dialog OK");

				app.Do("tap moreButtonLayout");
				Assert.Contains("date: " + Day(today.AddDays(3)), app.Do("dialog Select Ship Date"));
				app.Do("dialog Cancel");
				DeleteOrder("moreButtonLayout");
			}
			finally
			{
				EndSelfService();
			}
		}

		#endregion

		#region devices

		[Fact]
		public void ScannerSetupWalksToTheAddressStep()
		{
			app.Home();
			app.Do("menu Configuration");
			var screen = app.Do("tap setupScanner");
			Assert.Equal("SetupScanner", app.Current);
			Assert.DoesNotContain("toast", screen);
			Assert.Contains("Set up scanner: step 2", app.Do("tap nextButton"));
			Assert.Contains("Set up scanner: step 3", app.Do("tap nextButton"));
			Assert.Contains("Set up scanner: step 4", app.Do("tap nextButton"));
			app.Home();
		}

		// No Bluetooth address can be read here: the user types the scanner's and gets its barcode.
		[Fact]
		public void Step4ShowsTheAddressTypedForItsBarcode()
		{
			var screen = WalkToScannerStep(4);
			Assert.Contains("enteredAddressEdit", screen);
			app.Do("type enteredAddressEdit 00:11:22:aa:bb:cc");
			screen = app.Do("tap generateAddress");
			Assert.Contains("bluetox [TextView] \"Bluetooth address: 001122AABBCC\"", screen);
			app.Home();
		}

		// The companion app is not on the device: step 5 offers it from the store.
		[Fact]
		public void Step5OpensTheStoreForTheCompanionApp()
		{
			WalkToScannerStep(5);
			var screen = app.Do("tap bttnInstall");
			Assert.Contains("opened outside the app: Intent { act=android.intent.action.VIEW dat=http://play.google.com/store/apps/details?id=com.socketmobile.companion }", screen);
			Assert.Equal("Step5_Activity", app.Current);
			app.Home();
		}

		// No scanner connects here: step 6 stays connecting; Done goes back to the configuration without the steps.
		[Fact]
		public void Step6FinishesBackAtTheConfiguration()
		{
			var screen = WalkToScannerStep(6);
			Assert.Contains("GifImageView", screen);
			app.Do("tap finishButton");
			Assert.Equal("ConfigurationActivity", app.Current);
			app.Do("back");
			Assert.Equal("MainActivity", app.Current);
		}

		// The company's camera scanner (ScannerToUse 4) puts Scan in an order's menu.
		[Fact]
		public void ScanMenuOpensTheBarcodeReader()
		{
			app.Run(() => Config.ScannerToUse = 4);
			try
			{
				app.Home();
				app.Do("row clientlist 0");
				app.Do("menu Make order");
				var screen = app.Do("menu Scan");
				Assert.Equal("BarcodeReaderActivity", app.Current);
				Assert.Contains("Barcode Reader", screen);
				app.Do("back");
				Assert.Equal("PreviouslyOrderedTemplateActivity", app.Current);
			}
			finally
			{
				app.Run(() => Config.ScannerToUse = 0);
				app.Home();
			}
		}

		#endregion

		#region rules and error paths of self service

		// The company's least quantity and least total for an order (OrderMinimumQty, OrderMinimumTotalPrice).
		[Fact]
		public void CheckOutRefusesAnOrderUnderTheCompanysMinimums()
		{
			StartSelfService();
			try
			{
				AddFromCatalog("Main St Pharmacy", "Beverages", 2);
				app.Do("menu Close");

				app.Run(() => Config.OrderMinimumQty = 5);
				var screen = app.Do("tap sendButton");
				Assert.Contains("5 Products", screen, StringComparison.OrdinalIgnoreCase);
				app.Do("dialog OK");

				app.Run(() => { Config.OrderMinimumQty = 0; Config.OrderMinimumTotalPrice = 10; return 0; });
				screen = app.Do("tap sendButton");
				Assert.Contains("$10.00", screen);
				app.Do("dialog OK");
				Assert.Equal("SelfServiceCheckOutActivity", app.Current);
				DeleteOrder("moreButtonLayout");
			}
			finally
			{
				app.Run(() => { Config.OrderMinimumQty = 0; Config.OrderMinimumTotalPrice = 0; return 0; });
				EndSelfService();
			}
		}

		// The server can't be reached: the check out says it failed and keeps the order; it goes when the server is back.
		[Fact]
		public void CheckOutKeepsTheOrderWhenTheServerCantBeReached()
		{
			StartSelfService();
			int port = app.Run(() => Config.Port);
			try
			{
				int sent = app.Received("orders").Length;
				AddFromCatalog("Corner Market", "Snacks", 3);
				app.Do("menu Close");

				app.Run(() => Config.Port = ClosedPort());
				app.Do("tap sendButton");
				var screen = app.Do("dialog Yes");
				Assert.Contains("Failed", screen, StringComparison.OrdinalIgnoreCase);
				screen = app.Do("dialog OK");
				Assert.Equal("SelfServiceCheckOutActivity", app.Current);
				Assert.Contains("Qty: 3", screen);
				Assert.Equal(sent, app.Received("orders").Length);

				app.Run(() => Config.Port = port);
				app.Do("tap sendButton");
				Assert.Contains("Successful", app.Do("dialog Yes"));
				app.Do("dialog OK");
				Assert.Contains("<ProductID>201</ProductID><Qty>3</Qty>", LastSentOrder());
			}
			finally
			{
				app.Run(() => Config.Port = port);
				EndSelfService();
			}
		}

		// A quantity of 0 takes the line out once the customer says yes; deleting the order drops it with its visit.
		[Fact]
		public void ZeroQuantityTakesTheLineOutAndDeleteDropsTheOrder()
		{
			StartSelfService();
			try
			{
				AddFromCatalog("Sunrise Deli", "Snacks", 2);
				app.Do("menu Close");
				app.Do("tap qtyButton2");
				app.Do("type numberEdit 0");
				Assert.Contains("Are you sure you want to delete this item?", app.Do("dialog Add"));
				var screen = app.Do("dialog Yes");
				Assert.Contains("Lines: 0", screen);
				Assert.Contains("listView [ListView] 0 rows", screen);

				int orders = app.Run(() => Order.Orders.Count);
				int batches = app.Run(() => Batch.List.Count);
				DeleteOrder("moreButtonLayout");
				Assert.Equal("SelfServiceClientListActivity", app.Current);
				Assert.Equal(orders - 1, app.Run(() => Order.Orders.Count));
				Assert.Equal(batches - 1, app.Run(() => Batch.List.Count));
			}
			finally
			{
				EndSelfService();
			}
		}

		// Backing out of the catalog with lines goes to the check out; an order left there opens again for its client.
		[Fact]
		public void OrderLeftAtTheCheckOutOpensAgainForItsClient()
		{
			StartSelfService();
			try
			{
				AddFromCatalog("Sunrise Deli", "Beverages", 1);
				app.Do("back");
				app.Do("back");
				Assert.Equal("SelfServiceCheckOutActivity", app.Current);
				Assert.Contains("Are you sure you want to leave the order?", app.Do("back"));
				app.Do("dialog Yes");
				Assert.Equal("SelfServiceClientListActivity", app.Current);

				var screen = app.Do("tap Sunrise Deli");
				Assert.Equal("SelfServiceCheckOutActivity", app.Current);
				Assert.Contains("#0 Cola 12oz | Unit of Measure: Each | $1.15 | In Stock | 1", screen);
				DeleteOrder("moreButtonLayout");
			}
			finally
			{
				EndSelfService();
			}
		}

		// The categories' search and their "Previously Ordered" filter, and the search from the recently ordered screen.
		[Fact]
		public void FindingProducts()
		{
			StartSelfService();
			try
			{
				app.Do("tap Sunrise Deli");
				app.Do("tap catalogLayout");
				var screen = app.Do("type searchView SNA");
				Assert.Contains("listView [ListView] 1 rows", screen);
				Assert.Contains("#0 Snacks", screen);
				app.Do("type searchView ");
				app.Do("tap filter");
				// Sunrise Deli never ordered
				screen = app.Do("dialog Previously Ordered");
				Assert.Contains("listView [ListView] 0 rows", screen);
				app.Do("back");

				app.Do("tap srcLayout");
				app.Do("type editTextDialogUserInput water");
				screen = app.Do("dialog OK");
				Assert.Equal("SelfServiceCatalogActivity", app.Current);
				Assert.Contains("listview [ListView] 1 rows", screen);
				Assert.Contains("#0 Spring Water 16oz", screen);
			}
			finally
			{
				EndSelfService();
			}
		}

		#endregion

		// The company turns self service on and the app starts again: the login screen signs the device in by itself,
		// in the background, and shows the clients.
		void StartSelfService()
		{
			app.Home();
			Restart(true);
			for (int i = 0; i < 300 && app.Current != "SelfServiceClientListActivity"; i++)
			{
				Thread.Sleep(100);
				app.Do("screen");
			}
			Assert.Equal("SelfServiceClientListActivity", app.Current);
		}

		// Back out of self service; the company turns it off and the salesman starts the app and signs in again.
		void EndSelfService()
		{
			for (int i = 0; i < 10 && app.Current != "MainActivity"; i++)
				app.Do(app.Screen().Contains("[Yes]") ? "dialog Yes" : "back");
			Restart(false);
			app.Do("tap buttonSingConfig");
			app.Do("dialog OK");
			app.Home();
		}

		void Restart(bool selfService)
		{
			app.Run(() =>
			{
				Config.EnableSelfServiceModule = selfService;
				Device.Phone.Start(Manifest(), app.DataFolder);
				return 0;
			});
		}

		// From the client list: the client's catalog of one category, qty of its first product
		void AddFromCatalog(string client, string category, int qty)
		{
			app.Do("tap " + client);
			app.Do("tap catalogLayout");
			app.Do("tap " + category);
			app.Do("tap qtyButton");
			app.Do("type editText " + qty);
			app.Do("dialog OK");
		}

		// More, Delete Order, Yes: back to the client list
		void DeleteOrder(string more)
		{
			app.Do("tap " + more);
			app.Do("dialog Delete Order");
			app.Do("dialog Yes");
		}

		// Configuration, Setup scanner, then Next up to the step
		string WalkToScannerStep(int step)
		{
			app.Home();
			app.Do("menu Configuration");
			var screen = app.Do("tap setupScanner");
			for (int i = 1; i < step; i++)
				screen = app.Do("tap nextButton");
			return screen;
		}

		// the newest order the server got, as the app sent it (a zip of the orders' XML)
		string LastSentOrder()
		{
			var file = app.Received("orders").OrderBy(Path.GetFileName).Last();
			using (var zip = ZipFile.OpenRead(file))
				return string.Concat(zip.Entries.Select(x => new StreamReader(x.Open()).ReadToEnd()));
		}

		static int ClosedPort()
		{
			var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
			listener.Start();
			int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		static string Day(DateTime date)
		{
			return date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
		}

		static string Manifest([System.Runtime.CompilerServices.CallerFilePath] string path = null)
		{
			return Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(path))), "002_DordeZo", "Properties", "AndroidManifest.xml");
		}
	}
}
