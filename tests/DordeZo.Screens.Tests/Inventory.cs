using System;
using System.IO;
using System.Linq;
using DrameTia;
using Printer;
using Xunit;

namespace DordeZo.Screens.Tests
{
	// The truck's inventory, the route and the end of the day, as salesman 1 does them from the main screen.
	// The server loads Truck 10 (site 10) with Cola 96, Orange Soda 48, Water 48, Chips 36, Pretzels 24.
	[Collection("App")]
	public class Inventory
	{
		const int Cola = 101;

		readonly AppFixture app;

		public Inventory(AppFixture app)
		{
			this.app = app;
		}

		float Stock(int productId)
		{
			return app.Run(() => Product.Find(productId, true).CurrentInventory);
		}

		// a company setting as the server's ConfigSettings set it; the screen in front draws its menu again
		void SetFlag(Action set)
		{
			app.Run(() =>
			{
				set();
				Android.App.Host.Current.InvalidateOptionsMenu();
				return 0;
			});
		}

		string OpenInventory(string button)
		{
			app.Home();
			app.Do("menu Inventory");
			return app.Do("tap " + button);
		}

		string OpenEndOfDay()
		{
			app.Home();
			app.Do("menu End of day");
			var screen = app.Do("dialog Yes");
			Assert.Equal("EndOfDayActivity", app.Current);
			return screen;
		}

		// the last step of the end of day screen, then the next day's sync, which brings a new load
		void EndTheDay()
		{
			Assert.Equal("EndOfDayActivity", app.Current);
			app.Do("tap endOfDayButton");
			app.Do("dialog Yes");
			Assert.Contains("EOD done", app.Screen());
			app.Do("dialog OK");
			Sync();
		}

		// the day ended with its steps left to the app
		void NewDay()
		{
			OpenEndOfDay();
			EndTheDay();
		}

		void Sync()
		{
			Assert.Contains("Data sync success", app.Do("menu Sync data"));
			app.Do("dialog OK");
			app.Home();
		}

		// the pending load accepted, or the next day's when none is pending
		void AcceptTheLoad()
		{
			if (!app.Run(() => DataAccess.PendingLoadToAccept))
				NewDay();
			OpenInventory("InventoryMainActivityAcceptLoad");
			app.Do("tap saveButton");
			app.Do("dialog OK");
			app.Do("tap doneButton");
		}

		void HaveStock()
		{
			if (Stock(Cola) < 20)
				AcceptTheLoad();
		}

		#region one test per screen

		[Fact]
		public void TruckInventorySummaryShowsTheServersLoad()
		{
			var screen = OpenInventory("InventoryMainActivityCheckInventory");
			Assert.Equal("CurrentInventorySummaryActivity", app.Current);
			var cola = screen.Split('\n').First(x => x.Contains("Cola 12oz"));
			Assert.Contains("| 96 |", cola);
			Assert.Contains("Current inventory: " + app.Run(() => Product.Products.Where(x => x.ProductType == ProductType.Inventory).Sum(x => x.CurrentInventory)), screen);
		}

		[Fact]
		public void AcceptLoadPutsTheLoadOnTheTruck()
		{
			if (!app.Run(() => DataAccess.PendingLoadToAccept))
				NewDay();
			float before = Stock(Cola);
			var screen = OpenInventory("InventoryMainActivityAcceptLoad");
			Assert.Contains("Total load: 252", screen);
			app.Do("tap saveButton");
			screen = app.Do("dialog OK");
			Assert.DoesNotContain("saveButton", screen);
			Assert.Equal(before + 96, Stock(Cola));
			Assert.False(app.Run(() => DataAccess.PendingLoadToAccept));
			app.Do("tap doneButton");
			Assert.Equal("MainActivity", app.Current);
		}

		[Fact]
		public void TransferOnAddsToTheTruckAndIsSent()
		{
			int sent = app.Received("transfers").Length;
			float before = Stock(Cola);
			OpenInventory("InventoryMainActivityTransferOn");
			Assert.Equal("NewTransferActivity", app.Current);
			Assert.Contains("Cola 12oz | Current inventory " + before, app.Do("tap verButton"));
			app.Do("type edit1 12");
			app.Do("dialog OK");
			app.Do("menu Submit");
			app.Do("dialog Yes");
			Assert.Contains("Transfer submitted", app.Screen());
			app.Do("dialog OK");
			Assert.Equal(before + 12, Stock(Cola));
			var files = app.Received("transfers");
			Assert.Equal(sent + 1, files.Length);
			// action On (0), from the branch (site 1) to the truck (site 10), salesman 1, 12 of product 101
			var line = File.ReadAllText(files.OrderBy(x => x).Last()).Split('\u0014');
			Assert.Equal(new[] { "0", "1", "10", "1" }, line.Take(4));
			Assert.Equal(new[] { "101", "12" }, line.Skip(5).Take(2));
		}

		[Fact]
		public void TransferOffWithLotsTakesFromTheTruck()
		{
			HaveStock();
			float before = Stock(Cola);
			SetFlag(() => Config.LoadLotInTransfer = true);
			try
			{
				OpenInventory("InventoryMainActivityTransferOff");
				Assert.Equal("TransferOnOffActivity", app.Current);
				app.Do("tap verButton");
				app.Do("type edit1 7");
				app.Do("dialog OK");
				app.Do("tap save");
				app.Do("dialog Yes");
				Assert.Equal(before - 7, Stock(Cola));
				Assert.Contains("Save\" (disabled)", app.Screen());
			}
			finally
			{
				SetFlag(() => Config.LoadLotInTransfer = false);
			}
		}

		[Fact]
		public void ViewPrintInventoryPrintsTheTruck()
		{
			HaveStock();
			var folder = Path.Combine(Path.GetTempPath(), "dordezo-printer-" + Guid.NewGuid().ToString("N"));
			using (var printer = new PrinterListener(0, folder))
			{
				string address = app.Run(() => PrinterProvider.PrinterAddress);
				SetFlag(() => PrinterProvider.PrinterAddress = "127.0.0.1:" + printer.Port);
				try
				{
					var screen = OpenInventory("InventoryMainActivityViewPrintInventory");
					Assert.Contains("Cola 12oz | " + Stock(Cola), screen);
					app.Do("tap headerNextButton");
					app.Do("dialog Print");
					var job = printer.WaitForJob(TimeSpan.FromSeconds(10));
					Assert.NotNull(job);
					Assert.Contains("Cola 12oz", File.ReadAllText(job));
				}
				finally
				{
					SetFlag(() => PrinterProvider.PrinterAddress = address);
				}
			}
		}

		[Fact]
		public void RouteReturnUnloadsTheTruck()
		{
			HaveStock();
			float before = Stock(Cola);
			OpenEndOfDay();
			Assert.Contains("Cola 12oz  Returns: 0  Dump: 0  Unload: 0", app.Do("tap routeReturnsButton"));
			app.Do("row 0");
			Assert.Equal("NewRouteReturnDetailsActivity", app.Current);
			app.Do("tap unloadButton");
			app.Do("type 0 5");
			app.Do("dialog Accept");
			Assert.Contains("Unload: 5", app.Do("back"));
			app.Do("tap RouteReturnsActivityLayoutSave");
			Assert.Equal("EndOfDayActivity", app.Current);
			Assert.Equal(before - 5, Stock(Cola));
			Assert.Equal(5, app.Run(() => Product.Find(Cola, true).UnloadedInventory));
			EndTheDay();
		}

		[Fact]
		public void EndingInventorySetsTheCountedStock()
		{
			HaveStock();
			OpenEndOfDay();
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
			Assert.Equal(9, Stock(Cola));
			EndTheDay();
		}

		[Fact]
		public void EndOfDaySendsTheDayAndEmptiesTheTruck()
		{
			HaveStock();
			int reports = app.Received("dayreports").Length;
			OpenEndOfDay();
			app.Do("tap endOfDayButton");
			app.Do("dialog Yes");
			Assert.Contains("EOD done", app.Screen());
			app.Do("dialog OK");
			Assert.Equal("MainActivity", app.Current);
			Assert.Equal(reports + 1, app.Received("dayreports").Length);
			Assert.Equal(0, Stock(Cola));
			// a closed day ends again only after the next sync
			Assert.Contains("Must sync data", app.Do("menu End of day"));
			app.Do("dialog OK");
			Sync();
			Assert.True(app.Run(() => DataAccess.PendingLoadToAccept));
		}

		// Route management (a company setting) on Truck 10's route of a day; the server answers the route saved for the
		// day, else the stops of its ROUTES: on Tuesday 2026-12-15 Corner Market and Sunrise Deli.
		string OpenRoute(string date)
		{
			app.Home();
			SetFlag(() => Config.RouteManagement = true);
			app.Do("menu Route");
			Assert.Equal("ManageRouteActivity", app.Current);
			app.Do("tap date_btn");
			app.Do("dialog " + date);
			app.Do("dialog OK");
			app.Do("tap driver_btn");
			app.Do("dialog 0");
			app.Do("dialog OK");
			return app.Do("tap refresh_btn");
		}

		void LeaveRoute()
		{
			if (app.Current == "ManageRouteActivity")
			{
				app.Do("tap cancel_btn");
				app.Do("dialog Yes");
			}
			SetFlag(() => Config.RouteManagement = false);
		}

		string SavedRoute(string day)
		{
			var file = Path.Combine(app.ServerFolder, "driverroutes", "1_" + day + ".xml");
			return File.Exists(file) ? File.ReadAllText(file) : "";
		}

		[Fact]
		public void ManageRouteSendsTheDriversRoute()
		{
			try
			{
				var screen = OpenRoute("2026-12-15");
				Assert.Contains("#0 1 | Corner Market", screen);
				Assert.Contains("#1 2 | Sunrise Deli", screen);
				app.Do("tap save_btn");
				app.Do("dialog Yes");
				Assert.Contains("Route updated successfully", app.Screen());
				app.Do("dialog OK");
				Assert.Equal("MainActivity", app.Current);
				Assert.Contains("ClientId=\"1002\"", SavedRoute("20261215"));
			}
			finally
			{
				LeaveRoute();
			}
		}

		[Fact]
		public void AddPointOfSaleToTheRoute()
		{
			try
			{
				OpenRoute("2026-12-16");
				var screen = app.Do("tap addPOS_btn");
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
			}
			finally
			{
				LeaveRoute();
			}
		}

		[Fact]
		public void AddOrderToTheRoute()
		{
			try
			{
				OpenRoute("2026-12-17");
				var screen = app.Do("tap addOrderButton");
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
			}
			finally
			{
				LeaveRoute();
			}
		}

		// a client's details from the main list, all clients shown and searched by name
		void OpenClient(string name)
		{
			var screen = app.Home();
			app.Do("type searchView " + name);
			if (screen.Contains("viewButton [Button] \"Show all\""))
				app.Do("tap viewButton");
			app.Do("row clientlist 0");
			Assert.Equal("ClientDetailsActivity", app.Current);
		}

		// the main list as the other tests find it: today's route, no search
		void RestoreClientList()
		{
			app.Home();
			app.Do("type searchView ");
			if (app.Screen().Contains("viewButton [Button] \"Show route\""))
				app.Do("tap viewButton");
		}

		// a delivery to Lakeside Gas with an order of 2 of the first product it bought before
		void DeliveryWithAnOrder()
		{
			HaveStock();
			OpenClient("Lakeside");
			app.Do("menu Deliveries");
			app.Do("dialog Yes");
			Assert.Equal("BatchActivity", app.Current);
			app.Do("menu Order");
			app.Do("tap +");
			app.Do("type qtyEntry 2");
			app.Do("dialog OK");
			app.Do("tap doneButton");
			Assert.Equal("BatchActivity", app.Current);
		}

		Order LastOrder()
		{
			return app.Run(() => Order.Orders.OrderBy(x => x.OrderId).Last());
		}

		[Fact]
		public void DeliveryBatchFinalizesItsOrder()
		{
			try
			{
				DeliveryWithAnOrder();
				var order = LastOrder();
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
				Assert.NotEqual(DateTime.MinValue, app.Run(() => Batch.List.First(x => x.Id == order.BatchId).ClockedOut));
			}
			finally
			{
				RestoreClientList();
			}
		}

		// with loads on demand (a company setting) the server's load orders of the day: L-9001, Cola 24 and Chips 12
		[Fact]
		public void AcceptLoadOrderListLoadsTheChosenOrders()
		{
			float before = Stock(Cola);
			app.Home();
			SetFlag(() => Config.SyncLoadOnDemand = true);
			try
			{
				app.Do("menu Accept load");
				var screen = app.Do("dialog OK");
				Assert.Equal("AcceptLoadOrderList", app.Current);
				Assert.Contains("Load order | Order num: L-9001 | Qty36", screen);
				app.Do("check AcceptLoadCellCheckBox");
				app.Do("tap AcceptLoadOrderNextButton");
				app.Do("dialog Yes");
				Assert.Equal("MainActivity", app.Current);
				Assert.Equal(before + 24, Stock(Cola));
				Assert.StartsWith("9001\n", File.ReadAllText(app.Received("acceptedloads").OrderBy(x => x).Last()));
			}
			finally
			{
				SetFlag(() => Config.SyncLoadOnDemand = false);
			}
		}

		// with load requests (a company setting) the end of day takes the load for the next day and sends it
		[Fact]
		public void LoadOrderRequestIsSentAtTheEndOfTheDay()
		{
			int sent = app.Received("loadorders").Length;
			SetFlag(() => Config.LoadRequest = true);
			try
			{
				OpenEndOfDay();
				app.Do("tap loadOrderButton");
				Assert.Equal("NewLoadOrderTemplateActivity", app.Current);
				app.Do("tap NewLoadOrderLayoutProductButton");
				app.Do("row 0");
				app.Do("type EditText 30");
				app.Do("dialog OK");
				var screen = app.Do("tap ProductCatalogImageActivityLayoutAdd");
				Assert.Equal("NewLoadOrderTemplateActivity", app.Current);
				Assert.Contains("Cola 12oz  Qty: 30", screen);
				app.Do("tap NewLoadOrderLayoutDoneButton");
				EndTheDay();
				var files = app.Received("loadorders");
				Assert.Equal(sent + 1, files.Length);
				Assert.Contains("\n101\u001430\u0014", File.ReadAllText(files.OrderBy(x => x).Last()));
			}
			finally
			{
				SetFlag(() => Config.LoadRequest = false);
			}
		}

		// a load line's long tap from a delivery's load order
		[Fact]
		public void LoadProjectionShowsTheProductsStock()
		{
			SetFlag(() => Config.LoadRequest = true);
			try
			{
				OpenClient("Lakeside");
				app.Do("menu Deliveries");
				app.Do("dialog Yes");
				app.Do("menu Load order");
				Assert.Equal("NewLoadOrderTemplateActivity", app.Current);
				app.Do("tap NewLoadOrderLayoutProductButton");
				app.Do("row 1");
				app.Do("type EditText 6");
				app.Do("dialog OK");
				var screen = app.Do("tap ProductCatalogImageActivityLayoutAdd");
				float truck = Stock(102);
				screen = app.Do("longrow " + LineOf(screen, "Orange Soda 12oz"));
				Assert.Equal("LoadProjectionDetailsActivity", app.Current);
				Assert.Contains("productName [TextView] \"Orange Soda 12oz\"", screen);
				Assert.Contains("OH: 400", screen);
				Assert.Contains("Truck Inventory: " + truck, screen);
				app.Do("back");
				app.Do("back");
			}
			finally
			{
				SetFlag(() => Config.LoadRequest = false);
				RestoreClientList();
			}
		}

		// the row of a list line by its text
		static int LineOf(string screen, string text)
		{
			var row = screen.Split('\n').First(x => x.Contains(text)).Trim();
			return int.Parse(row.Substring(1, row.IndexOf(' ') - 1));
		}

		// with sales by department (a company setting) the order is taken department by department
		[Fact]
		public void DepartmentBatchTakesAnOrderPerDepartment()
		{
			string department = "Dock " + Guid.NewGuid().ToString("N").Substring(0, 4);
			SetFlag(() => Config.SalesByDepartment = true);
			try
			{
				OpenClient("Lakeside");
				app.Do("menu Make order");
				Assert.Equal("BatchDepartmentActivity", app.Current);
				app.Do("tap newDepartmentTv");
				app.Do("type popup_input " + department);
				var screen = app.Do("dialog OK");
				Assert.Contains("selectedDepTV [TextView] \"" + department + "\"", screen);
				screen = app.Do("tap additemsButton");
				Assert.Equal("TemplateByDepartmentActivity", app.Current);
				Assert.Contains("Department no: " + department, screen);
				var order = LastOrder();
				Assert.Equal(department, app.Run(() => order.Department.Name));
				Assert.Contains(department, app.Run(() => ClientDepartment.GetDepartmentsForClient(Client.Find(1003)).Select(x => x.Name).ToList()));
				app.Do("tap doneButton");
				app.Do("back");
			}
			finally
			{
				SetFlag(() => Config.SalesByDepartment = false);
				RestoreClientList();
			}
		}

		#endregion

		#region the rules these jobs rest on

		[Fact]
		public void TransferOffOfMoreThanTheTruckHasIsRefused()
		{
			HaveStock();
			float stock = Stock(Cola);
			OpenInventory("InventoryMainActivityTransferOff");
			app.Do("tap verButton");
			app.Do("type edit1 " + (stock + 1));
			var screen = app.Do("dialog OK");
			Assert.Contains("Invalid value. The inventory is " + stock, screen);
			screen = app.Do("dialog OK");
			Assert.DoesNotContain("UoM: Each | UoM: Each", screen);
			app.Do("back");
			Assert.Equal(stock, Stock(Cola));
		}

		[Fact]
		public void EndOfDayStepsTheCompanyMakesMandatory()
		{
			SetFlag(() =>
			{
				Config.RouteReturnIsMandatory = true;
				Config.EndingInvIsMandatory = true;
			});
			try
			{
				int reports = app.Received("dayreports").Length;
				OpenEndOfDay();
				Assert.Contains("You must do the route return before the ending inventory", app.Do("tap makeLoadButton"));
				app.Do("dialog OK");
				Assert.Contains("Must do route return before return", app.Do("tap endOfDayButton"));
				app.Do("dialog OK");
				SetFlag(() => Config.RouteReturnIsMandatory = false);
				Assert.Contains("You must save the ending inventory before returning", app.Do("tap endOfDayButton"));
				app.Do("dialog OK");
				Assert.Equal("EndOfDayActivity", app.Current);
				Assert.Equal(reports, app.Received("dayreports").Length);
			}
			finally
			{
				SetFlag(() =>
				{
					Config.RouteReturnIsMandatory = false;
					Config.EndingInvIsMandatory = false;
				});
			}
		}

		[Fact]
		public void EndOfDayIsRefusedWhileAnOrderIsOpen()
		{
			SetFlag(() =>
			{
				Config.CanLeaveBatch = true;
				Config.MustEndOrders = true;
			});
			try
			{
				DeliveryWithAnOrder();
				var order = LastOrder();
				app.Home();
				app.Do("menu End of day");
				var screen = app.Do("dialog Yes");
				Assert.Equal("MainActivity", app.Current);
				Assert.Contains("Verify order status: Lakeside Gas", screen);
				app.Do("dialog OK");
				app.Run(() =>
				{
					order.Void();
					order.Save();
					return 0;
				});
			}
			finally
			{
				SetFlag(() =>
				{
					Config.CanLeaveBatch = false;
					Config.MustEndOrders = false;
				});
				RestoreClientList();
			}
		}

		[Fact]
		public void ABatchFinalizesNothingUnchosenAndStaysWhileAnOrderIsOpen()
		{
			try
			{
				DeliveryWithAnOrder();
				var order = LastOrder();
				Assert.Contains("Select at least one order", app.Do("tap finalizeButton"));
				app.Do("dialog OK");
				Assert.Contains("Cannot close batch", app.Do("back"));
				app.Do("dialog OK");
				Assert.Equal("BatchActivity", app.Current);
				Assert.False(app.Run(() => order.Finished));
				app.Do("check itemCheckBox");
				app.Do("tap voidButton");
				app.Do("dialog Yes");
				Assert.True(app.Run(() => order.Voided));
				app.Do("tap clockOutButton");
				app.Do("dialog Yes");
				Assert.Equal("MainActivity", app.Current);
			}
			finally
			{
				RestoreClientList();
			}
		}

		[Fact]
		public void AnOrderOfAClientAlreadyAStopIsRefused()
		{
			try
			{
				OpenRoute("2026-12-15");
				app.Do("tap addOrderButton");
				var screen = app.Do("check checkBox");
				Assert.Contains("There is already a PO in route for the same client", screen);
				app.Do("dialog OK");
				Assert.Contains("( )  | Corner Market", app.Screen());
				app.Do("back");
			}
			finally
			{
				LeaveRoute();
			}
		}

		#endregion
	}
}
