using System;
using System.IO;
using System.Linq;
using DrameTia;
using Xunit;

namespace DordeZo.Screens.Tests
{
	// The truck's inventory, the route and the end of the day, as salesman 1 does them from the main screen.
	// The server loads Truck 10 (site 10) with Cola 96, Orange Soda 48, Water 48, Chips 36, Pretzels 24.
	[Collection("App")]
	public class Inventory
	{
		/// <summary>
		/// Cola's product id, as it appears in the transfer, inventory and load order lines the
		/// server receives.
		/// </summary>
		const int Cola = 101;

		readonly AppFixture app;

		public Inventory(AppFixture app)
		{
			this.app = app;
		}

		/// <summary>
		/// Starts from the main screen whatever screen the test before left open, and returns the
		/// screen after the tap.
		/// </summary>
		string OpenInventory(string button)
		{
			app.Home();
			app.Do("menu Inventory");
			return app.Do("tap " + button);
		}

		#region one test per screen

		[Fact]
		public void TruckInventorySummaryShowsTheServersLoad()
		{
			var screen = OpenInventory("InventoryMainActivityCheckInventory");
			Assert.Equal("CurrentInventorySummaryActivity", app.Current);
			Assert.Contains("| 96 |", AppFixture.Line(screen, "Cola 12oz"));
			// The expected total is summed from the app's own inventory products, so it holds
			// whatever stock earlier tests left.
			Assert.Contains("Current inventory: " + app.Run(() => Product.Products.Where(x => x.ProductType == ProductType.Inventory).Sum(x => x.CurrentInventory)), screen);
		}

		[Fact]
		public void AcceptLoadPutsTheLoadOnTheTruck()
		{
			// A load is accepted only once; when an earlier test already took it, the day is ended
			// first so that a load is pending again.
			if (!app.Run(() => DataAccess.PendingLoadToAccept))
			{
				app.OpenEndOfDay();
				app.EndTheDay();
			}
			float before = app.Stock(Cola);
			var screen = OpenInventory("InventoryMainActivityAcceptLoad");
			// 252 is the whole load: 96 Cola + 48 Orange Soda + 48 Water + 36 Chips + 24 Pretzels.
			Assert.Contains("Total load: 252", screen);
			app.Do("tap saveButton");
			screen = app.Do("dialog OK");
			// After OK the save button is gone, so the load can't be saved twice.
			Assert.DoesNotContain("saveButton", screen);
			// The load adds to what the truck already held rather than replacing it: Cola goes up
			// by its 96.
			Assert.Equal(before + 96, app.Stock(Cola));
			Assert.False(app.Run(() => DataAccess.PendingLoadToAccept));
			app.Do("tap doneButton");
			Assert.Equal("MainActivity", app.Current);
		}

		[Fact]
		public void TransferOnAddsToTheTruckAndIsSent()
		{
			// The server's transfers are counted first, so the one this test sends is found after
			// them.
			int sent = app.Received("transfers").Length;
			float before = app.Stock(Cola);
			OpenInventory("InventoryMainActivityTransferOn");
			Assert.Equal("NewTransferActivity", app.Current);
			Assert.Contains("Cola 12oz | Current inventory " + before, app.Do("tap verButton"));
			app.Do("type edit1 12");
			app.Do("dialog OK");
			app.Do("menu Submit");
			app.Do("dialog Yes");
			Assert.Contains("Transfer submitted", app.Screen());
			app.Do("dialog OK");
			Assert.Equal(before + 12, app.Stock(Cola));
			Assert.Equal(sent + 1, app.Received("transfers").Length);
			// action On (0), from the branch (site 1) to the truck (site 10), salesman 1, 12 of product 101
			var line = app.LastReceived("transfers", sent).Split('\u0014');
			Assert.Equal(new[] { "0", "1", "10", "1" }, line.Take(4));
			// Field 4 is not checked; the product and the quantity follow it.
			Assert.Equal(new[] { "101", "12" }, line.Skip(5).Take(2));
		}

		[Fact]
		public void TransferOffWithLotsTakesFromTheTruck()
		{
			app.HaveStock();
			float before = app.Stock(Cola);
			// Lots in transfers are on only for the body; the second delegate turns them off
			// again.
			app.With(() => Config.LoadLotInTransfer = true, () => Config.LoadLotInTransfer = false, () =>
			{
				OpenInventory("InventoryMainActivityTransferOff");
				Assert.Equal("TransferOnOffActivity", app.Current);
				app.Do("tap verButton");
				app.Do("type edit1 7");
				app.Do("dialog OK");
				app.Do("tap save");
				app.Do("dialog Yes");
				Assert.Equal(before - 7, app.Stock(Cola));
				// A saved transfer can't be saved a second time.
				Assert.Contains("Save\" (disabled)", app.Screen());
			});
		}

		[Fact]
		public void ViewPrintInventoryPrintsTheTruck()
		{
			app.HaveStock();
			app.WithPrinter(printed =>
			{
				var screen = OpenInventory("InventoryMainActivityViewPrintInventory");
				Assert.Contains("Cola 12oz | " + app.Stock(Cola), screen);
				app.Do("tap headerNextButton");
				app.Do("dialog Print");
				Assert.Contains("Cola 12oz", printed());
			});
		}

		[Fact]
		public void RouteReturnUnloadsTheTruck()
		{
			app.HaveStock();
			float before = app.Stock(Cola);
			app.OpenEndOfDay();
			// All three start at 0 on a fresh day; ending the day at the end of this test keeps
			// that true for the tests after it.
			Assert.Contains("Cola 12oz  Returns: 0  Dump: 0  Unload: 0", app.Do("tap routeReturnsButton"));
			app.Do("row 0");
			Assert.Equal("NewRouteReturnDetailsActivity", app.Current);
			app.Do("tap unloadButton");
			app.Do("type 0 5");
			app.Do("dialog Accept");
			Assert.Contains("Unload: 5", app.Do("back"));
			app.Do("tap RouteReturnsActivityLayoutSave");
			Assert.Equal("EndOfDayActivity", app.Current);
			// The 5 unloaded leave the truck's stock and are kept on the product as
			// UnloadedInventory.
			Assert.Equal(before - 5, app.Stock(Cola));
			Assert.Equal(5, app.Run(() => Product.Find(Cola, true).UnloadedInventory));
			app.EndTheDay();
		}

		// the end of day's ending inventory with Cola counted 9, saved
		void CountColaNine()
		{
			app.OpenEndOfDay();
			app.Do("tap makeLoadButton");
			Assert.Equal("NewEndingInventoryActivity", app.Current);
			app.Do("tap itemQty");
			Assert.Equal("NewEndingInventoryDetailsActivity", app.Current);
			app.Do("tap qtyButton");
			app.Do("type edittext1 9");
			app.Do("dialog OK");
			Assert.Contains("Cola 12oz | 9 |", app.Do("back"));
			app.Do("tap saveButton");
			app.Do("dialog Yes");
			Assert.Contains("The ending inventory is completed", app.Screen());
			app.Do("dialog OK");
		}

		[Fact]
		public void EndingInventorySetsTheCountedStock()
		{
			app.HaveStock();
			CountColaNine();
			// The count replaces the truck's stock instead of adjusting it: whatever was there,
			// Cola is now 9.
			Assert.Equal(9, app.Stock(Cola));
			app.EndTheDay();
		}

		// with the Butler customization the ending inventory starts from the truck's stock in the default unit (Each for
		// Cola): a single Cola on the truck starts the count at 1
		[Fact]
		public void ButlerEndingInventoryStartsFromASingleUnitOnTheTruck()
		{
			app.HaveStock();
			float before = app.Stock(Cola);
			// UpdateInventory takes before - 1 off Cola's stock and leaves the single unit the
			// count should start from: with 96 on the truck, 95 go and 1 stays.
			app.Run(() => { Product.Find(Cola, true).UpdateInventory(before - 1); return 0; });
			try
			{
				app.With(() => Config.ButlerCustomization = true, () => Config.ButlerCustomization = false, () =>
				{
					var screen = app.StartActivity("NewEndingInventoryActivity");
					Assert.Contains("Cola 12oz | 1 | UoM: Each", screen);
					app.Do("back");
					// Leaving asks whether to discard the count; Yes leaves it unsaved.
					app.Do("dialog Yes");
				});
			}
			finally
			{
				// Puts the same before - 1 back, so the tests after this one find the stock they
				// had.
				app.Run(() => { Product.Find(Cola, true).UpdateInventory(before - 1, null, 1); return 0; });
			}
		}

		[Fact]
		public void EndOfDaySendsTheDayAndEmptiesTheTruck()
		{
			app.HaveStock();
			int reports = app.Received("dayreports").Length;
			app.OpenEndOfDay();
			app.Do("tap endOfDayButton");
			app.Do("dialog Yes");
			Assert.Contains("EOD done", app.Screen());
			app.Do("dialog OK");
			Assert.Equal("MainActivity", app.Current);
			Assert.Equal(reports + 1, app.Received("dayreports").Length);
			// Ending the day empties the truck, so Cola goes to 0.
			Assert.Equal(0, app.Stock(Cola));
			// a closed day ends again only after the next sync
			Assert.Contains("Must sync data", app.Do("menu End of day"));
			app.Do("dialog OK");
			app.Sync();
			// The sync brings the next day's load, which the accept load tests check for.
			Assert.True(app.Run(() => DataAccess.PendingLoadToAccept));
		}

		// Route management (a company setting) on Truck 10's route of a day, left without saving if the job didn't save
		// it; the server answers the route saved for the day, else the stops of its ROUTES: on Tuesday 2026-12-15 Corner
		// Market and Sunrise Deli.
		void OnRoute(string date, Action<string> job)
		{
			app.With(() => Config.RouteManagement = true, () => Config.RouteManagement = false, () =>
			{
				app.Do("menu Route");
				Assert.Equal("ManageRouteActivity", app.Current);
				app.Do("tap date_btn");
				app.Do("dialog " + date);
				app.Do("dialog OK");
				app.Do("tap driver_btn");
				app.Do("dialog 0");
				app.Do("dialog OK");
				try
				{
					job(app.Do("tap refresh_btn"));
				}
				finally
				{
					// A job that saved has already gone back to MainActivity; only a route still
					// on screen is cancelled, and Yes discards it.
					if (app.Current == "ManageRouteActivity")
					{
						app.Do("tap cancel_btn");
						app.Do("dialog Yes");
					}
				}
			});
		}

		string SavedRoute(string day)
		{
			// A saved route is kept as 1_ plus the day as yyyyMMdd, e.g. 1_20261215.xml; with no
			// file the result is an empty string, so Contains fails instead of throwing.
			var file = Path.Combine(app.ServerFolder, "driverroutes", "1_" + day + ".xml");
			return File.Exists(file) ? File.ReadAllText(file) : "";
		}

		[Fact]
		public void ManageRouteSendsTheDriversRoute()
		{
			OnRoute("2026-12-15", screen =>
			{
				Assert.Contains("#0 1 | Corner Market", screen);
				Assert.Contains("#1 2 | Sunrise Deli", screen);
				app.Do("tap save_btn");
				app.Do("dialog Yes");
				Assert.Contains("Route updated successfully", app.Screen());
				app.Do("dialog OK");
				Assert.Equal("MainActivity", app.Current);
				Assert.Contains("ClientId=\"1002\"", SavedRoute("20261215"));
			});
		}

		[Fact]
		public void AddPointOfSaleToTheRoute()
		{
			// Each test that saves a route uses a day of its own, so one saved route doesn't show
			// up in another test.
			OnRoute("2026-12-16", screen =>
			{
				screen = app.Do("tap addPOS_btn");
				Assert.Equal("AddPOSToRouteActivity", app.Current);
				Assert.Contains("Westside School", screen);
				app.Do("type SearchBar Westside");
				app.Do("check checkBox");
				app.Do("tap addposButton");
				screen = app.Do("dialog Yes");
				Assert.Equal("ManageRouteActivity", app.Current);
				Assert.Contains("#0 1 | Westside School", screen);
				app.Do("tap save_btn");
				app.Do("dialog Yes");
				app.Do("dialog OK");
				Assert.Contains("ClientId=\"1005\"", SavedRoute("20261216"));
			});
		}

		[Fact]
		public void AddOrderToTheRoute()
		{
			OnRoute("2026-12-17", screen =>
			{
				screen = app.Do("tap addOrderButton");
				Assert.Equal("AddOrdersToRouteActivity", app.Current);
				// the server's orders without a driver: P-7004 of Corner Market; the quote and the other drivers' stay out
				Assert.Contains("Corner Market | Order:  #: P-7004", screen);
				Assert.DoesNotContain("P-7001", screen);
				Assert.DoesNotContain("Q-7003", screen);
				app.Do("check checkBox");
				app.Do("tap addOrdersButton");
				screen = app.Do("dialog Yes");
				Assert.Equal("ManageRouteActivity", app.Current);
				Assert.Contains("Corner Market | 12 Oak Ave, Springfield | Order type cash:  #: P-7004", screen);
			});
		}

		// a delivery to Lakeside Gas with an order of 2 of the first product it bought before
		Order DeliveryWithAnOrder()
		{
			app.HaveStock();
			app.Visit("Lakeside Gas");
			app.Do("menu Order");
			app.Do("tap +");
			app.Do("type qtyEntry 2");
			app.Do("dialog OK");
			app.Do("tap doneButton");
			Assert.Equal("BatchActivity", app.Current);
			// The highest order id is the order just taken.
			return app.Run(() => Order.Orders.OrderBy(x => x.OrderId).Last());
		}

		[Fact]
		public void DeliveryBatchFinalizesItsOrder()
		{
			var order = DeliveryWithAnOrder();
			// ToString("C") formats the total in the same currency format the screen uses.
			string total = app.Run(() => order.OrderTotalCost().ToString("C"));
			Assert.Contains("Lakeside Gas | Invoice x " + total, app.Screen());
			app.Do("check itemCheckBox");
			app.Do("tap finalizeButton");
			app.Do("dialog Yes");
			Assert.Equal("FinalizeBatchActivity", app.Current);
			Assert.Contains("Lakeside Gas " + app.Run(() => order.PrintedOrderId) + " " + total, app.Screen());
			var screen = app.Do("tap finalizeactivitylayoutDone");
			Assert.Equal("BatchActivity", app.Current);
			Assert.Contains("Invoice x " + total + " | Finalized", screen);
			Assert.True(app.Run(() => order.Finished));
			app.Do("tap clockOutButton");
			app.Do("dialog Yes");
			Assert.Equal("MainActivity", app.Current);
			// Clocking out stamps the batch, so ClockedOut is no longer DateTime.MinValue.
			Assert.NotEqual(DateTime.MinValue, app.Run(() => Batch.List.First(x => x.Id == order.BatchId).ClockedOut));
		}

		// the DEX software (a company setting) on the phone takes the batch's orders from the DEX button and answers
		// which invoices it delivered: an order with no invoice number yet it refuses and the order stays not dexed;
		// printed (which numbers it) the order goes and comes back dexed
		[Fact]
		public void DexDeliversTheBatchsPrintedOrder()
		{
			app.WithPrinter(printed => app.With(() => Config.DexAvailable = Config.GeneratePreorderNum = true, () => Config.DexAvailable = Config.GeneratePreorderNum = false, () =>
			{
				app.HaveStock();
				app.Visit("Lakeside Gas");
				app.Do("menu Order");
				app.Do("tap +");
				app.Do("type qtyEntry 2");
				app.Do("dialog OK");
				app.Do("tap doneButton");
				var order = app.Run(() => Order.Orders.OrderBy(x => x.OrderId).Last());
				app.Do("check itemCheckBox");
				// The order is not printed yet, so it has no invoice number and DEX refuses it.
				Assert.Contains("no invoice number", app.Do("tap dexButton"));
				app.Do("dialog OK");
				Assert.False(app.Run(() => order.Dexed));
				app.Do("tap Lakeside Gas");
				app.Do("menu Print");
				app.Do("dialog Print");
				Assert.Contains(app.Run(() => order.PrintedOrderId), printed());
				app.Do("tap doneButton");
				app.Do("check itemCheckBox");
				app.Do("tap dexButton");
				Assert.True(app.Run(() => order.Dexed));
				app.CloseVisit();
			}));
		}

		// with loads on demand (a company setting) the server's load orders of the day: L-9001, Cola 24 and Chips 12; the
		// truck's load of the sync is then on the truck, as the inventory's accept load leaves it
		[Fact]
		public void AcceptLoadOrderListLoadsTheChosenOrders()
		{
			if (!app.Run(() => DataAccess.PendingLoadToAccept))
			{
				app.OpenEndOfDay();
				app.EndTheDay();
			}
			float before = app.Stock(Cola);
			int accepted = app.Received("acceptedloads").Length;
			app.With(() => Config.SyncLoadOnDemand = true, () => Config.SyncLoadOnDemand = false, () =>
			{
				app.Do("menu Accept load");
				var screen = app.Do("dialog OK");
				Assert.Equal("AcceptLoadOrderList", app.Current);
				// Qty36 is the load order's whole quantity, 24 Cola + 12 Chips; only the Cola part
				// is checked on the truck below.
				Assert.Contains("Load order | Order num: L-9001 | Qty36", screen);
				app.Do("check AcceptLoadCellCheckBox");
				app.Do("tap AcceptLoadOrderNextButton");
				app.Do("dialog Yes");
				Assert.Equal("MainActivity", app.Current);
				Assert.Equal(before + 24, app.Stock(Cola));
				// The server gets the order number without its L- prefix, at the start of the
				// file.
				Assert.StartsWith("9001\n", app.LastReceived("acceptedloads", accepted));
				Assert.False(app.Run(() => DataAccess.PendingLoadToAccept));

				// the server offers an accepted load no more
				app.Do("menu Accept load");
				Assert.DoesNotContain("L-9001", app.Do("dialog OK"));
			});
		}

		// with load requests (a company setting) the end of day takes the load for the next day and sends it; a line's
		// long tap shows the product's stock (LoadProjectionDetailsActivity)
		[Fact]
		public void LoadOrderRequestIsSentAtTheEndOfTheDay()
		{
			int sent = app.Received("loadorders").Length;
			app.With(() => Config.LoadRequest = true, () => Config.LoadRequest = false, () =>
			{
				app.OpenEndOfDay();
				app.Do("tap loadOrderButton");
				Assert.Equal("NewLoadOrderTemplateActivity", app.Current);
				app.Do("tap NewLoadOrderLayoutProductButton");
				app.Do("row 0");
				app.Do("type EditText 30");
				app.Do("dialog OK");
				var screen = app.Do("tap ProductCatalogImageActivityLayoutAdd");
				Assert.Equal("NewLoadOrderTemplateActivity", app.Current);
				Assert.Contains("Cola 12oz  Qty: 30", screen);

				float truck = app.Stock(Cola);
				// The long tap goes on Cola's row, whatever its place in the list.
				screen = app.Do("longrow " + AppFixture.Row(screen, "Cola 12oz"));
				Assert.Equal("LoadProjectionDetailsActivity", app.Current);
				Assert.Contains("productName [TextView] \"Cola 12oz\"", screen);
				Assert.Contains("OH: 500", screen);
				Assert.Contains("Truck Inventory: " + truck, screen);
				app.Do("back");

				app.Do("tap NewLoadOrderLayoutDoneButton");
				app.EndTheDay();
				Assert.Equal(sent + 1, app.Received("loadorders").Length);
				// The leading newline anchors the match at the start of a line, so 101 is matched
				// as the product field with its quantity of 30 and not inside another field.
				Assert.Contains("\n101\u001430\u0014", app.LastReceived("loadorders", sent));
			});
		}

		#endregion

		#region the rules these jobs rest on

		[Fact]
		public void TransferOffOfMoreThanTheTruckHasIsRefused()
		{
			app.HaveStock();
			float stock = app.Stock(Cola);
			OpenInventory("InventoryMainActivityTransferOff");
			app.Do("tap verButton");
			// One more than the truck has, e.g. 97 on a stock of 96.
			app.Do("type edit1 " + (stock + 1));
			var screen = app.Do("dialog OK");
			Assert.Contains("Invalid value. The inventory is " + stock, screen);
			screen = app.Do("dialog OK");
			Assert.DoesNotContain("UoM: Each | UoM: Each", screen);
			app.Do("back");
			// The refused quantity leaves the stock as it was.
			Assert.Equal(stock, app.Stock(Cola));
		}

		[Fact]
		public void EndOfDayStepsTheCompanyMakesMandatory()
		{
			int reports = app.Received("dayreports").Length;
			app.With(() => Config.RouteReturnIsMandatory = Config.EndingInvIsMandatory = true, () => Config.RouteReturnIsMandatory = Config.EndingInvIsMandatory = false, () =>
			{
				app.OpenEndOfDay();
				Assert.Contains("You must do the route return before the ending inventory", app.Do("tap makeLoadButton"));
				app.Do("dialog OK");
				Assert.Contains("Must do route return before return", app.Do("tap endOfDayButton"));
				app.Do("dialog OK");
				// With the route return no longer mandatory, the ending inventory still blocks the
				// end of day.
				app.Set(() => Config.RouteReturnIsMandatory = false);
				Assert.Contains("You must save the ending inventory before returning", app.Do("tap endOfDayButton"));
				app.Do("dialog OK");
				Assert.Equal("EndOfDayActivity", app.Current);
				// No day report reaches the server while a mandatory step is missing.
				Assert.Equal(reports, app.Received("dayreports").Length);
			});
		}

		// with DEX (a company setting) the app asks the DEX software to renew its licence when the day's data is sent,
		// by Send all (a company not tracking the truck) and by the end of the day: it is refused and the day goes on
		[Fact]
		public void DexLicenceRefreshIsRefusedAndTheDayGoesOn()
		{
			int refused = app.Run(() => Dex.VersatileDex.RefusedLicenseRefreshes);
			app.With(() => Config.DexAvailable = true, () => Config.DexAvailable = false, () =>
			{
				// Send all is offered only to a company that doesn't track the truck, so tracking
				// is off just around it.
				app.With(() => Config.TrackInventory = false, () => Config.TrackInventory = true, () =>
				{
					app.Do("menu Send all");
					Assert.Contains("Data sync success full", app.Do("dialog Yes"));
					app.Do("dialog OK");
				});
				app.Sync();
				app.OpenEndOfDay();
				app.EndTheDay();
			});
			// Two refused refreshes: one from Send all and one from the end of the day.
			Assert.Equal(refused + 2, app.Run(() => Dex.VersatileDex.RefusedLicenseRefreshes));
		}

		// with deliveries (a company setting) the end of day sends the truck's inventory: a counted product goes with the
		// count as its quantity and its ending inventory, not with what the loads and sales would leave
		[Fact]
		public void TheDaysInventoryReportSendsTheCountedEndingInventory()
		{
			app.HaveStock();
			int sent = app.Received("leftoverinventory").Length;
			app.With(() => Config.Delivery = true, () => Config.Delivery = false, () =>
			{
				CountColaNine();
				app.Do("tap endOfDayButton");
				app.Do("dialog Yes");
				app.Do("dialog OK");
			});
			app.Sync();
			// Cola's line is the one that starts with its product id 101 and the field separator.
			var cola = app.LastReceived("leftoverinventory", sent).Split('\n').First(x => x.StartsWith("101\u0014")).Split('\u0014');
			// Fields 1 and 15 both hold the count of 9, whatever the truck had before the count.
			Assert.Equal(new[] { "9", "9" }, new[] { cola[1], cola[15] });
		}

		// the count survives the app started again on the phone's folder (its settings, status and data read back) before
		// the end of the day: the day still sends it, counted
		[Fact]
		public void TheCountedEndingInventoryIsSentAfterARestart()
		{
			app.HaveStock();
			int sent = app.Received("leftoverinventory").Length;
			app.With(() => Config.Delivery = true, () => Config.Delivery = false, () =>
			{
				CountColaNine();
				app.Run(() =>
				{
					// Reads the settings and data back and starts the phone again on the same data
					// folder, as when the app is restarted.
					Config.Initialize();
					DataAccessEx.Initialize();
					Device.Phone.Start(AppFixture.Manifest, app.DataFolder);
					return 0;
				});
				// Delivery is set again after the settings are read back, so the end of day below
				// still runs with deliveries.
				app.Set(() => Config.Delivery = true);
				Assert.Equal("EndOfDayActivity", app.Current);
				app.Do("tap endOfDayButton");
				app.Do("dialog Yes");
				app.Do("dialog OK");
			});
			app.Sync();
			var cola = app.LastReceived("leftoverinventory", sent).Split('\n').First(x => x.StartsWith("101\u0014")).Split('\u0014');
			Assert.Equal(new[] { "9", "9", "1" }, new[] { cola[1], cola[15], cola[cola.Length - 3] });
		}

		// the summary's sales column counts a sale as the truck's quantity takes it
		[Fact]
		public void TheInventorySummaryCountsTheSales()
		{
			app.HaveStock();
			var screen = OpenInventory("InventoryMainActivityCheckInventory");
			var order = DeliveryWithAnOrder();
			string name = app.Run(() => order.Details[0].Product.Name);
			// The ordered product's sales (column 6) and stock (column 8), read from the summary
			// that was opened before the order.
			float sales = float.Parse(AppFixture.Line(screen, name).Split('|')[6]);
			float stock = float.Parse(AppFixture.Line(screen, name).Split('|')[8]);
			app.CloseVisit();
			var row = AppFixture.Line(OpenInventory("InventoryMainActivityCheckInventory"), name).Split('|');
			// The order of 2 adds 2 to the sales and takes 2 from the stock.
			Assert.Equal(new[] { sales + 2, stock - 2 }, new[] { float.Parse(row[6]), float.Parse(row[8]) });
		}

		[Fact]
		public void EndOfDayIsRefusedWhileAnOrderIsOpen()
		{
			app.With(() => Config.CanLeaveBatch = Config.MustEndOrders = true, () => Config.CanLeaveBatch = Config.MustEndOrders = false, () =>
			{
				var order = DeliveryWithAnOrder();
				app.Home();
				app.Do("menu End of day");
				var screen = app.Do("dialog Yes");
				Assert.Equal("MainActivity", app.Current);
				Assert.Contains("Verify order status: Lakeside Gas", screen);
				app.Do("dialog OK");
				// The open order is voided and saved so that it doesn't keep blocking the end of
				// day in later tests.
				app.Run(() =>
				{
					order.Void();
					order.Save();
					return 0;
				});
			});
		}

		[Fact]
		public void ABatchFinalizesNothingUnchosenAndStaysWhileAnOrderIsOpen()
		{
			var order = DeliveryWithAnOrder();
			Assert.Contains("Select at least one order", app.Do("tap finalizeButton"));
			app.Do("dialog OK");
			// The batch can't be left while its order is open.
			Assert.Contains("Cannot close batch", app.Do("back"));
			app.Do("dialog OK");
			Assert.Equal("BatchActivity", app.Current);
			Assert.False(app.Run(() => order.Finished));
			app.Do("check itemCheckBox");
			// Voiding the open order is what lets the batch clock out.
			app.Do("tap voidButton");
			app.Do("dialog Yes");
			Assert.True(app.Run(() => order.Voided));
			app.Do("tap clockOutButton");
			app.Do("dialog Yes");
			Assert.Equal("MainActivity", app.Current);
		}

		// a new order of the visit whose salesman is not chosen (a company setting) goes, the visit and its order stay
		[Fact]
		public void ABatchStaysWhenTheSalesmanOfANewOrderIsCancelled()
		{
			var order = DeliveryWithAnOrder();
			app.Set(() => Config.SelectSalesRepForInvoice = true);
			try
			{
				app.Do("menu Order");
				app.Do("dialog Cancel");
			}
			finally
			{
				// The setting is saved as well as switched off, so settings read back later, as
				// the restart test does, find it off.
				app.Set(() =>
				{
					Config.SelectSalesRepForInvoice = false;
					Config.SaveSettings();
				});
			}
			Assert.Equal("BatchActivity", app.Current);
			Assert.True(app.Run(() => Batch.List.Any(x => x.Id == order.BatchId)));
			app.Do("check itemCheckBox");
			app.Do("tap voidButton");
			app.Do("dialog Yes");
			app.Do("tap clockOutButton");
			app.Do("dialog Yes");
			Assert.Equal("MainActivity", app.Current);
		}

		[Fact]
		public void AnOrderOfAClientAlreadyAStopIsRefused()
		{
			OnRoute("2026-12-15", screen =>
			{
				app.Do("tap addOrderButton");
				screen = app.Do("check checkBox");
				// Corner Market is already a stop on 2026-12-15, so its order P-7004 is refused
				// and stays unchecked.
				Assert.Contains("There is already a PO in route for the same client", screen);
				app.Do("dialog OK");
				Assert.Contains("( )  | Corner Market", app.Screen());
				app.Do("back");
			});
		}

		#endregion
	}
}
