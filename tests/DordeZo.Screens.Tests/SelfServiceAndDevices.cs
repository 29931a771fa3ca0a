using System;
using System.Globalization;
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
		/// <summary>
		/// The one app the tests of the App collection share, so each test hands it back on the
		/// main screen or its own login screen for the next one.
		/// </summary>
		readonly AppFixture app;

		public SelfServiceAndDevices(AppFixture app)
		{
			this.app = app;
		}

		#region self service

		// The client list opens the order of the client picked, with the products it ordered before.
		[Fact]
		public void ClientListOpensTheOrderOfTheClientPickedWithItsRecentlyOrderedProducts()
		{
			StartSelfService();
			try
			{
				var screen = app.Screen();
				foreach (var client in new[] { "Corner Market", "Lakeside Gas", "Main St Pharmacy", "Sunrise Deli", "Westside School" })
					Assert.Contains(client, screen);

				// Corner Market bought cola, orange soda and chips before
				screen = app.Do("tap Corner Market");
				Assert.Equal("SelfServiceTemplateActivity", app.Current);
				Assert.Contains("clientName [TextView] \"Corner Market\"", screen);
				// The products the client ordered before are listed, but none of them is on the
				// order yet.
				Assert.Contains("Lines: 0", screen);
				Assert.Contains("#0 Cola 12oz", screen);
				Assert.Contains("#1 Orange Soda 12oz", screen);
				Assert.Contains("#2 Potato Chips 2oz", screen);

				// The template screen's quantity field is add_line_QTY. The catalog's is editText
				// (see AddFromCatalog).
				app.Do("tap qtyButton");
				app.Do("type add_line_QTY 4");
				screen = app.Do("dialog OK");
				Assert.Contains("Lines: 1", screen);
				Assert.Contains("#0 Cola 12oz | Unit of Measure: Each | $1.25 | In Stock | Qty | UoM:Each | 4", screen);
				// 4 at $1.25 is $5.00. The asserted $5.35 is more than that, so the total is not
				// just the sum of the lines.
				Assert.Contains("Total: $5.35", screen);
				// An order left behind would open again for its client on the next start (see the
				// test on the check out), so it is deleted. On this screen More is "moorelayout".
				DeleteOrder("moorelayout");
			}
			finally
			{
				EndSelfService();
			}
		}

		// The categories open the catalog of one category, which adds products with the warehouse's stock; the check out
		// shows them and sends the order to the server.
		[Fact]
		public void CatalogOfACategoryAddsProductsAndTheCheckOutSendsThem()
		{
			StartSelfService();
			try
			{
				// A count taken before, so the new order is found by count, not by its content.
				int sent = app.Received("orders").Length;
				app.Do("tap Sunrise Deli");
				var screen = app.Do("tap catalogLayout");
				Assert.Equal("SelfServiceCategoriesActivity", app.Current);
				Assert.Contains("#0 Beverages", screen);
				Assert.Contains("#1 Snacks", screen);

				screen = app.Do("tap Beverages");
				Assert.Equal("SelfServiceCatalogActivity", app.Current);
				Assert.Contains("categoryName [TextView] \"Beverages\"", screen);
				// the warehouse has every beverage (the sign-in's data brings its stock)
				Assert.Contains("#0 Cola 12oz | Unit of Measure: Each | $1.15 | In Stock", screen);
				Assert.DoesNotContain("Out of Stock", screen);
				// The catalog holds only the category tapped, so no snack is listed.
				Assert.DoesNotContain("Potato Chips", screen);

				app.Do("tap qtyButton");
				app.Do("type editText 6");
				screen = app.Do("dialog OK");
				Assert.Contains("#0 Cola 12oz | Unit of Measure: Each | $1.15 | In Stock | UoM: Each | Price: $1.15 | 6", screen);

				screen = app.Do("menu Close");
				Assert.Equal("SelfServiceCheckOutActivity", app.Current);
				Assert.Contains("Lines: 1", screen);
				Assert.Contains("Qty: 6", screen);
				Assert.Contains("#0 Cola 12oz | Unit of Measure: Each | $1.15 | In Stock | 6", screen);
				// 6 at $1.15 is $6.90. The asserted $7.38 is more than the lines.
				Assert.Contains("Total: $7.38", screen);

				Assert.Contains("Are you sure you want to send the order?", app.Do("tap sendButton"));
				Assert.Contains("Successful", app.Do("dialog Yes"));
				app.Do("dialog OK");
				Assert.Equal("SelfServiceClientListActivity", app.Current);
				// Exactly one more order, not a resend of earlier ones.
				Assert.Equal(sent + 1, app.Received("orders").Length);
				var order = app.LastReceived("orders", sent);
				Assert.Contains("<ClientID>1002</ClientID>", order);
				// The price sent is the catalog price shown, $1.15.
				Assert.Contains("<ProductID>101</ProductID><Qty>6</Qty><Price>1.15</Price>", order);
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
				// A line is needed before the check out's More can be reached.
				AddFromCatalog("Lakeside Gas", "Beverages", 1);
				app.Do("menu Close");
				app.Do("tap moreButtonLayout");
				var today = DateTime.Today;
				// The calendar opens on today.
				Assert.Contains("date: " + Day(today), app.Do("dialog Select Ship Date"));
				// A day before today is refused, and the date stays today.
				Assert.Contains("date: " + Day(today), app.Do("dialog " + Day(today.AddDays(-1))));
				app.Do("dialog " + Day(today.AddDays(3)));
				// OK keeps the later day with the order.
				app.Do("dialog OK");

				app.Do("tap moreButtonLayout");
				// Opening More again shows the saved day. Cancel leaves it as it is.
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

		// The scanner pairing from the configuration, step by step: no Bluetooth address can be read here, so the user
		// types the scanner's and gets its barcode; the companion app is not on the device, so step 5 offers it from the
		// store; no scanner connects, so step 6 stays connecting and Done goes back to the configuration.
		[Fact]
		public void ScannerSetupWalksThroughItsSteps()
		{
			// The Configuration entry is in the main screen's menu.
			app.Home();
			app.Do("menu Configuration");
			var screen = app.Do("tap setupScanner");
			Assert.Equal("SetupScanner", app.Current);
			Assert.DoesNotContain("toast", screen);
			// Steps 1 to 3 need only Next.
			Assert.Contains("Set up scanner: step 2", app.Do("tap nextButton"));
			Assert.Contains("Set up scanner: step 3", app.Do("tap nextButton"));
			screen = app.Do("tap nextButton");
			Assert.Contains("Set up scanner: step 4", screen);

			Assert.Contains("enteredAddressEdit", screen);
			app.Do("type enteredAddressEdit 00:11:22:aa:bb:cc");
			// The typed address loses its colons and is upper cased: "00:11:22:aa:bb:cc" gives
			// "001122AABBCC".
			screen = app.Do("tap generateAddress");
			Assert.Contains("bluetox [TextView] \"Bluetooth address: 001122AABBCC\"", screen);

			app.Do("tap nextButton");
			screen = app.Do("tap bttnInstall");
			Assert.Contains("opened outside the app: Intent { act=android.intent.action.VIEW dat=http://play.google.com/store/apps/details?id=com.socketmobile.companion }", screen);
			// The store opens outside the app, so the pairing stays on step 5.
			Assert.Equal("Step5_Activity", app.Current);

			Assert.Contains("GifImageView", app.Do("tap nextButton"));
			app.Do("tap finishButton");
			Assert.Equal("ConfigurationActivity", app.Current);
			app.Do("back");
			Assert.Equal("MainActivity", app.Current);
		}

		// The company's camera scanner (ScannerToUse 4) puts Scan in an order's menu: the barcode reader adds the product
		// of the code scanned to the order and goes back to it; a code of no product gets the order screens' message.
		[Fact]
		public void BarcodeReaderAddsTheScannedProductToTheOrder()
		{
			// The second action undoes the first after the body.
			app.With(() => Config.ScannerToUse = 4, () => Config.ScannerToUse = 0, () =>
			{
				app.OpenClient("Lakeside Gas");
				app.Do("menu Make order");
				app.Do("menu Scan");
				Assert.Equal("BarcodeReaderActivity", app.Current);
				var screen = app.Do("scan 012345000011");
				Assert.Equal("PreviouslyOrderedTemplateActivity", app.Current);
				Assert.Contains("Cola 12oz | UoM: Each | Price: $1.25", screen);
				// The subtotal equals one cola's price, so a scan adds a quantity of 1.
				Assert.Contains("subtotalValue [TextView] \"Subtotal: $1.25\"", screen);

				app.Do("menu Scan");
				screen = app.Do("scan 999999999999");
				Assert.Contains("dialog \"Attention\"", screen);
				Assert.Contains("No products found", screen);
				screen = app.Do("dialog OK");
				Assert.Equal("PreviouslyOrderedTemplateActivity", app.Current);
				// The unknown code left the order as it was: still the one line.
				Assert.Contains("linesNumber [TextView] \"Lines: 1\"", screen);
				app.DeleteOrder();
			});
		}

		#endregion

		#region rules and error paths of self service

		// The check out refuses an order under the company's least quantity and least total (OrderMinimumQty,
		// OrderMinimumTotalPrice); when the server can't be reached it says it failed and keeps the order, which goes
		// when the server is back.
		[Fact]
		public void CheckOutRefusesAnOrderUnderTheMinimumsAndKeepsItWhileTheServerIsDown()
		{
			StartSelfService();
			try
			{
				int sent = app.Received("orders").Length;
				// Three of the first snack, which is under both minimums set below.
				AddFromCatalog("Corner Market", "Snacks", 3);
				app.Do("menu Close");

				// Run takes a function. An assignment is an expression with a value, so it needs
				// no return. The blocks below return 0.
				app.Run(() => Config.OrderMinimumQty = 5);
				var screen = app.Do("tap sendButton");
				// 3 is under 5. The message names the minimum, in any letter case.
				Assert.Contains("5 Products", screen, StringComparison.OrdinalIgnoreCase);
				app.Do("dialog OK");

				app.Run(() => { Config.OrderMinimumQty = 0; Config.OrderMinimumTotalPrice = 10; return 0; });
				screen = app.Do("tap sendButton");
				Assert.Contains("$10.00", screen);
				app.Do("dialog OK");
				// A refused order stays on the check out, unsent.
				Assert.Equal("SelfServiceCheckOutActivity", app.Current);
				// The total minimum is turned off before sending, or the sends below would be
				// refused.
				app.Run(() => Config.OrderMinimumTotalPrice = 0);

				app.WithServerDown(() =>
				{
					app.Do("tap sendButton");
					screen = app.Do("dialog Yes");
					Assert.Contains("Failed", screen, StringComparison.OrdinalIgnoreCase);
					screen = app.Do("dialog OK");
					Assert.Equal("SelfServiceCheckOutActivity", app.Current);
					Assert.Contains("Qty: 3", screen);
					// The server received nothing, yet the line is still there.
					Assert.Equal(sent, app.Received("orders").Length);
				});

				// The same order goes once the server is back.
				app.Do("tap sendButton");
				Assert.Contains("Successful", app.Do("dialog Yes"));
				app.Do("dialog OK");
				Assert.Contains("<ProductID>201</ProductID><Qty>3</Qty>", app.LastReceived("orders", sent));
			}
			finally
			{
				// Both minimums are reset even when an assert above fails, so the other tests send
				// freely.
				app.Run(() => { Config.OrderMinimumQty = 0; Config.OrderMinimumTotalPrice = 0; return 0; });
				EndSelfService();
			}
		}

		// Backing out of the catalog with lines goes to the check out; an order left there opens again for its client.
		// A quantity of 0 takes the line out once the customer says yes; deleting the order drops it with its visit.
		[Fact]
		public void OrderLeftAtTheCheckOutOpensAgainAndItsLinesAndItAreDeleted()
		{
			StartSelfService();
			try
			{
				AddFromCatalog("Sunrise Deli", "Beverages", 1);
				app.Do("back");
				// The order has a line, so backing out lands on the check out rather than the
				// client list.
				app.Do("back");
				Assert.Equal("SelfServiceCheckOutActivity", app.Current);
				Assert.Contains("Are you sure you want to leave the order?", app.Do("back"));
				app.Do("dialog Yes");
				Assert.Equal("SelfServiceClientListActivity", app.Current);

				// The kept order opens straight on the check out, not on the recently ordered
				// screen.
				var screen = app.Do("tap Sunrise Deli");
				Assert.Equal("SelfServiceCheckOutActivity", app.Current);
				Assert.Contains("#0 Cola 12oz | Unit of Measure: Each | $1.15 | In Stock | 1", screen);

				app.Do("tap qtyButton2");
				app.Do("type numberEdit 0");
				// A quantity of 0 asks before the line is taken out.
				Assert.Contains("Are you sure you want to delete this item?", app.Do("dialog Add"));
				screen = app.Do("dialog Yes");
				Assert.Contains("Lines: 0", screen);
				Assert.Contains("listView [ListView] 0 rows", screen);

				// The counts are taken before the delete, so exactly one order and one batch (the
				// visit) must go.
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

		// The categories' search and their "Previously Ordered" filter, and the search from the recently ordered screen.
		[Fact]
		public void FindingProducts()
		{
			StartSelfService();
			try
			{
				app.Do("tap Sunrise Deli");
				app.Do("tap catalogLayout");
				// The search ignores letter case: "SNA" finds Snacks.
				var screen = app.Do("type searchView SNA");
				Assert.Contains("listView [ListView] 1 rows", screen);
				Assert.Contains("#0 Snacks", screen);
				// An empty text clears the search, so the filter works on every category.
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
				// This screen's list is "listview", in lower case.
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
			// Restarting from the main screen, as the other tests leave the app.
			app.Home();
			Restart(true);
			// The sign-in runs in the background: poll up to 300 × 100 ms, 30 s, refreshing the
			// screen so app.Current follows it.
			for (int i = 0; i < 300 && app.Current != "SelfServiceClientListActivity"; i++)
			{
				Thread.Sleep(100);
				app.Do("screen");
			}
			// This fails with the screen reached if the clients never showed.
			Assert.Equal("SelfServiceClientListActivity", app.Current);
		}

		// Back out of self service; the company turns it off and the salesman starts the app and signs in again.
		void EndSelfService()
		{
			// Up to 10 steps. A Yes answers the leave and delete questions, and back does the
			// rest.
			for (int i = 0; i < 10 && app.Current != "MainActivity"; i++)
				app.Do(app.Screen().Contains("[Yes]") ? "dialog Yes" : "back");
			// Start reads EnableSelfServiceModule, so the flag is set before the restart.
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
				Device.Phone.Start(AppFixture.Manifest, app.DataFolder);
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

		static string Day(DateTime date)
		{
			// Invariant culture, so the dialog's "yyyy-MM-dd" text matches on any test machine.
			return date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
		}
	}
}
