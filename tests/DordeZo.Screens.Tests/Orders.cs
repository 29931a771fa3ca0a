/*
 * Drives the app's order screens end to end through the shared AppFixture. Each test opens a
 * client, works one template with tap, type, scan, menu and dialog commands, then checks the
 * screen text and the order XML the server received after a count taken first. Config flags and
 * client or product settings are changed only inside app.With, whose second action puts them back,
 * so later tests in the one collection start from the defaults. Route tests first write the
 * server's deliveries file with Deliver and only then accept the load through AcceptLoad or
 * StartDelivery, since the load is read from that file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DrameTia;
using Xunit;
using static DordeZo.Screens.Tests.AppFixture;

namespace DordeZo.Screens.Tests
{
	// Order taking, as salesman 1 does it from a client's details: the template the company uses (Config, the
	// ActivityProvider's OrderScreen / CreditScreen), lines with quantities, totals, offers, the order sent to the server.
	// Server data: Cola 101 (1.25, UPC 012345000011, offer buy 24 get 2), Orange Soda 102 (1.20), Water 103 (0.99, case of 24),
	// Chips 201; Lakeside Gas (tax 6%) bought Pretzels and Water on 12/01; Sunrise Deli pays 1.15 for Cola.
	[Collection("App")]
	public class Orders
	{
		/// <summary>
		/// Cola 12oz's UPC, priced 1.25; scanning it adds that product, and unknown codes such as
		/// 999999999999 are tested separately.
		/// </summary>
		const string Cola = "012345000011";

		readonly AppFixture app;

		public Orders(AppFixture app)
		{
			this.app = app;
		}

		#region helpers

		/// <summary>
		/// Sets the company's order screen, and optionally its credit screen, for the job only.
		/// Both are put back to empty afterwards so other tests get the default screens again:
		/// PreviouslyOrderedTemplate for orders and NewCreditTemplate for credits.
		/// </summary>
		void WithOrderScreen(string screen, Action job, string creditScreen = "")
		{
			app.With(() =>
			{
				Config.OrderScreen = screen;
				Config.CreditScreen = creditScreen;
			}, () =>
			{
				Config.OrderScreen = string.Empty;
				Config.CreditScreen = string.Empty;
			}, job);
		}

		// the client's one-document setting (from the server's client list): its order and credit go on one document
		static bool OneDocument(string client, bool oneDoc)
		{
			// First throws if no client has that name. The flag is written on the shared client
			// object, so it stays set until the matching call with false.
			Client.Clients.First(x => x.ClientName == client).OneDoc = oneDoc;
			// Returns its argument so it can be assigned in the same expression, as in
			// Config.UseFullTemplate = OneDocument(client, true).
			return oneDoc;
		}

		/// <summary>
		/// Static, so it keeps counting across the fresh instance xUnit makes for each test, and
		/// every route order gets a distinct number, 9100, 9101 and so on.
		/// </summary>
		static int serverOrderId = 9100;

		// the server's route for salesman 1 (its deliveries file, RouteInformation): one order of the type for the client,
		// lines of product|qty|price; answers the order's number on the server
		int Deliver(int clientId, int type, params string[] lines)
		{
			// This one number serves as batch id, order id and detail prefix, and gives the
			// printed "S-" + id that tests look up rows by.
			int id = serverOrderId++;
			// Fields inside a table row are joined by the character with code 20.
			const char s = (char)20;
			var text = new System.Text.StringBuilder();
			// The file is a run of tables, BATCHES, ROUTEORDERS, ROUTEEX and ROUTEORDERDETAILS,
			// each ended by an ENDOFTABLE line.
			text.AppendLine("BATCHES").AppendLine(id + s.ToString() + clientId).AppendLine("ENDOFTABLE").AppendLine("ROUTEORDERS");
			// The order row carries the client, today's date twice, the order type (0 for an
			// order, 7 for a quote in the tests), the printed number and a fresh GUID.
			text.AppendLine(string.Join(s.ToString(), id, clientId, id, 1, "", DateTime.Today.ToString("yyyy-MM-dd"), type, "", "", "S-" + id, "", "", "", "", 0.07, "", "", "", "",
				DateTime.Today.ToString("yyyy-MM-dd"), 0, Guid.NewGuid().ToString("N")));
			text.AppendLine("ENDOFTABLE").AppendLine("ROUTEEX").AppendLine(string.Join(s.ToString(), id, clientId, DateTime.Today.ToString("yyyy-MM-dd"), 1, id));
			text.AppendLine("ENDOFTABLE").AppendLine("ROUTEORDERDETAILS");
			// One detail row per line, numbered from 1.
			for (int i = 0; i < lines.Length; i++)
			{
				var f = lines[i].Split('|');
				// The detail's own id is id + "-" + index. For a first line of order 9100 that is
				// "9100-0", which the accepted-load check in the ModifyOrderToAccept test expects
				// next to the changed quantity.
				text.AppendLine(string.Join(s.ToString(), i + 1, id, f[0], f[1], f[2], "", "False", id + "-" + i, 0, 1, 0));
			}
			text.AppendLine("ENDOFTABLE");
			Directory.CreateDirectory(Path.Combine(app.ServerFolder, "deliveries"));
			// Always written to 1.txt, salesman 1's file, so each call replaces the route of the
			// previous one.
			File.WriteAllText(Path.Combine(app.ServerFolder, "deliveries", "1.txt"), text.ToString());
			return id;
		}

		// a company that takes its route from the server when the load is accepted (menu Accept load, for a date)
		void WithRoute(Action job, Action set = null, Action reset = null)
		{
			app.With(() =>
			{
				Config.SyncLoadOnDemand = Config.Delivery = true;
				if (set != null)
					set();
			}, () =>
			{
				Config.SyncLoadOnDemand = Config.Delivery = false;
				if (reset != null)
					reset();
				File.Delete(Path.Combine(app.ServerFolder, "deliveries", "1.txt"));
			}, job);
		}

		/// <summary>
		/// Starts from home so the menu item is reachable wherever the previous step left the app;
		/// the OK answer returns the accept-load list.
		/// </summary>
		string AcceptLoad()
		{
			app.Home();
			app.Do("menu Accept load");
			return app.Do("dialog OK");
		}

		// the delivery of the server's order accepted on the truck and started from the client's details: its order
		string StartDelivery(string client, int id)
		{
			// The order is checked in the list and accepted, then opened from the client's order
			// list. Answering Yes starts the visit in BatchActivity, and tapping the customer name
			// opens the order's template.
			var screen = AcceptLoad();
			app.Do("check AcceptLoadCellCheckBox#" + Row(screen, "S-" + id));
			app.Do("tap AcceptLoadOrderNextButton");
			app.Do("dialog Yes");
			screen = app.OpenClient(client);
			app.Do("row OrderList " + Row(screen, "S-" + id));
			app.Do("dialog Yes");
			Assert.Equal("BatchActivity", app.Current);
			return app.Do("tap customerName");
		}

		// the visit ended from the order's template: its batch finalized and clocked out
		void FinishVisit()
		{
			// Done asks with an Alert only in some states, so Yes is answered only when that
			// dialog is on screen.
			if (app.Do("tap doneButton").Contains("dialog \"Alert\""))
				app.Do("dialog Yes");
			Assert.Equal("BatchActivity", app.Current);
			app.CloseVisit();
		}

		#endregion

		#region one test per screen

		[Fact]
		public void PreviouslyOrderedTemplateTakesAQuantityAndACommentAndSendsTheOrder()
		{
			// Orders already received are counted first, so LastReceived looks only at files that
			// arrive after this point.
			int before = app.Received("orders").Length;
			app.OpenClient("Lakeside Gas");
			var screen = app.Do("menu Make order");
			Assert.Equal("PreviouslyOrderedTemplateActivity", app.Current);
			Assert.Contains("Pretzels 3oz", screen);
			// Pretzels 1.75 × 5 = 8.75; 6% tax on 8.75 is 0.525, shown as 0.52, and 8.75 + 0.52
			// gives 9.27.
			app.Do("tap +");
			app.Do("type qtyEntry 5");
			screen = app.Do("dialog OK");
			Assert.Contains("Subtotal: $8.75", Line(screen, "Pretzels 3oz"));
			Assert.Contains("Lines: 1", screen);
			Assert.Contains("Tax: $0.52", screen);
			Assert.Contains("Total: $9.27", screen);
			app.Do("menu Comments");
			app.Do("type commentValue Leave at the back door");
			app.Do("dialog OK");
			app.Do("tap sendOrderButton");
			Assert.Contains("Order was sent successfully", app.Do("dialog Yes"));
			app.Do("dialog OK");
			// The sent order must carry both the quantity and the comment typed in the Comments
			// dialog.
			var sent = app.LastReceived("orders", before);
			Assert.Contains("<Qty>5</Qty>", sent);
			Assert.Contains("<Comments>Leave at the back door</Comments>", sent);
		}


		// Replace cases puts the price the client last paid on every line: Pretzels 1.75 on Lakeside Gas's 12/01 invoice
		[Fact]
		public void PreviouslyOrderedTemplatePutsTheLastSoldPriceOnEveryLine()
		{
			app.With(() => Config.LspInAllLines = true, () => Config.LspInAllLines = false, () =>
			{
				int before = app.Received("orders").Length;
				app.OpenClient("Lakeside Gas");
				app.Do("menu Make order");
				app.Do("tap +");
				app.Do("type qtyEntry 5");
				app.Do("dialog OK");
				// With LspInAllLines on, Replace cases puts the last sold price on the line; for
				// Pretzels it is 1.75, so the subtotal stays 8.75 and the sent price is 1.75.
				app.Do("menu Replace cases");
				var screen = app.Do("dialog Yes");
				Assert.Contains("Subtotal: $8.75", Line(screen, "Pretzels 3oz"));
				app.Do("tap sendOrderButton");
				app.Do("dialog Yes");
				app.Do("dialog OK");
				Assert.Contains("<Price>1.75</Price>", app.LastReceived("orders", before));
			});
		}

		[Fact]
		public void SuperOrderTemplateTakesTheSoldQuantityAndSends()
		{
			// UseFullTemplate alone, without the one-document setting, opens SuperOrderTemplate
			// for this client: 4 × 1.75 = 7.00, and 7.00 × 1.06 = 7.42.
			app.With(() => Config.UseFullTemplate = true, () => Config.UseFullTemplate = false, () =>
			{
				int before = app.Received("orders").Length;
				app.OpenClient("Lakeside Gas");
				app.Do("menu Make order");
				Assert.Equal("SuperOrderTemplateActivity", app.Current);
				app.Do("tap soldButton");
				app.Do("type qtyEntry 4");
				var screen = app.Do("dialog OK");
				Assert.Contains("Subtotal: $7.00", screen);
				Assert.Contains("Total: $7.42", screen);
				app.Do("tap sendButton");
				Assert.Contains("Orders made success", app.Do("dialog Yes"));
				app.Do("dialog OK");
				Assert.Contains("<Qty>4</Qty>", app.LastReceived("orders", before));
			});
		}

		[Fact]
		public void FullTemplateAddsAProductAtTheClientsPriceAndSends()
		{
			// UseFullTemplate together with the client's one-document setting opens FullTemplate.
			// Both are set and both are put back in one expression each, through OneDocument's
			// return value.
			app.With(() => Config.UseFullTemplate = OneDocument("Sunrise Deli", true), () => Config.UseFullTemplate = OneDocument("Sunrise Deli", false), () =>
			{
				int before = app.Received("orders").Length;
				app.OpenClient("Sunrise Deli");
				app.Do("menu Make order");
				Assert.Equal("FullTemplateActivity", app.Current);
				app.Do("tap prodButton");
				var screen = app.Do("row listView 0");
				// The product is picked from the first category's list, found by its name's row.
				app.Do("row product_list_view " + Row(screen, "Cola 12oz"));
				Assert.Equal("FullTemplateActivity", app.Current);
				app.Do("tap removeSoldButton");
				app.Do("type qtyEntry 3");
				screen = app.Do("dialog Accept");
				// The client's own price, 1.15 and not the list 1.25, is used: 3 × 1.15 = 3.45.
				Assert.Contains("Price: $1.15", Line(screen, "Cola 12oz"));
				Assert.Contains("Subtotal: $3.45", screen);
				Assert.Contains("Total currency: $3.69", screen);
				app.Do("tap sendButton");
				Assert.Contains("Success", app.Do("dialog Yes"));
				app.Do("dialog OK");
				Assert.Contains("<Price>1.15</Price>", app.LastReceived("orders", before));
			});
		}

		[Fact]
		public void NewCreditTemplateTakesAScannedDamagedItemAndSendsTheCredit()
		{
			int before = app.Received("orders").Length;
			app.OpenClient("Lakeside Gas");
			app.Do("menu Credit");
			Assert.Equal("NewCreditTemplateActivity", app.Current);
			// A scan on the credit template first asks for the detail type; OK takes the default,
			// which puts the line in as Dump.
			Assert.Contains("Select detail type", app.Do("scan " + Cola));
			var screen = app.Do("dialog OK");
			Assert.Contains("Dump", Line(screen, "Cola 12oz"));
			// A credit line is negative: −1.25, and with 6% tax −1.325 is shown as −1.32.
			Assert.Contains("Subtotal:-$1.25", screen);
			Assert.Contains("Total:-$1.32", screen);
			app.Do("tap sendOrderBtn");
			Assert.Contains("Order sent", app.Do("dialog Yes"));
			app.Do("dialog OK");
			// OrderType 1 marks the sent document as a credit.
			Assert.Contains("<OrderType>1</OrderType>", app.LastReceived("orders", before));
		}

		[Fact]
		public void CytazoTemplateSetsAQuantityFromTheTruck()
		{
			// Gives the truck stock, since Cytazo quantities are taken from the truck's inventory.
			app.HaveStock();
			WithOrderScreen("CytazoTemplateActivity", () =>
			{
				app.OpenClient("Lakeside Gas");
				app.Do("menu Make order");
				Assert.Equal("CytazoTemplateActivity", app.Current);
				app.Do("tap +");
				app.Do("type EditText 6");
				var screen = app.Do("dialog Set");
				Assert.Contains("Lines :1", screen);
				Assert.Contains("Qty Sold :6", screen);
				// 6 × 1.75 = 10.50, and 10.50 × 1.06 = 11.13; the same amount must show on the
				// client's details after Done.
				Assert.Contains("Total: $11.13", screen);
				screen = app.Do("tap PreviouslyOrderedTemplateActivityLayoutButtonDone");
				Assert.Equal("ClientDetailsActivity", app.Current);
				Assert.Contains("$11.13", Line(screen, "Amount"));
			});
		}

		// an order given its number at done, then emptied and left with back, is kept (to be voided), as done keeps it
		[Fact]
		public void CytazoTemplateKeepsAnEmptiedNumberedOrderOnBack()
		{
			app.HaveStock();
			WithOrderScreen("CytazoTemplateActivity", () =>
			{
				app.OpenClient("Lakeside Gas");
				app.Do("menu Make order");
				app.Do("tap +");
				app.Do("type EditText 6");
				app.Do("dialog Set");
				var screen = app.Do("tap PreviouslyOrderedTemplateActivityLayoutButtonDone");
				// The printed order number is taken from the client details line that holds the
				// 11.13 amount, as the text after "#: " up to the next space.
				var number = Line(screen, "Amount$11.13").Split("#: ")[1].Split(' ')[0];
				app.Do("row OrderList " + Row(screen, number));
				// Taps the line showing quantity 6 and sets it to 0, so the numbered order is
				// emptied before back is pressed.
				app.Do("tap 6");
				app.Do("type EditText 0");
				app.Do("dialog Set");
				app.Do("dialog OK");
				app.Do("back");
				Assert.Equal("ClientDetailsActivity", app.Current);
				// Order.Orders is read inside app.Run. The emptied order must still exist under
				// its printed number, and it is deleted here so it does not reach later tests.
				var order = app.Run(() => Order.Orders.FirstOrDefault(x => x.PrintedOrderId == number));
				Assert.NotNull(order);
				app.Run(() => { order.Delete(); return 0; });
			});
		}

		[Fact]
		public void CreditSectionTakesTheCreditOfAOneDocumentClient()
		{
			app.HaveStock();
			WithOrderScreen("CytazoTemplateActivity", () =>
			{
				// The one-document flag is set on the app's side through app.Run. The credit
				// screen is set to CreditSectionActivity by WithOrderScreen's third argument.
				app.Run(() => OneDocument("Sunrise Deli", true));
				app.OpenClient("Sunrise Deli");
				app.Do("menu Make order");
				app.Do("tap PreviouslyOrderedTemplateActivityLayoutButtonAddCredit");
				Assert.Equal("CreditSectionActivity", app.Current);
				// This UPC opens AddItemActivity for Orange Soda, where the quantity is typed.
				app.Do("scan 012345000028");
				app.Do("dialog OK");
				Assert.Equal("AddItemActivity", app.Current);
				app.Do("type qtyLabel 2");
				var screen = app.Do("tap addToOrderButtonId");
				Assert.Equal("CreditSectionActivity", app.Current);
				Assert.Contains("Orange Soda 12oz", screen);
				Assert.Contains("Number of lines: 1", screen);
				// 2 × 1.20 = 2.40 of credit, shown with tax as −2.57.
				Assert.Contains("Total: -$2.57", screen);
				app.Do("tap CreditSectionActivityLayoutDone");
				Assert.Equal("CytazoTemplateActivity", app.Current);
				// Puts the client's setting back inside the job, since WithOrderScreen resets only
				// the screens.
				app.Run(() => OneDocument("Sunrise Deli", false));
			}, "CreditSectionActivity");
		}

		[Fact]
		public void MineRenTemplateAddsAScannedItemAndSendsForADriver()
		{
			app.HaveStock();
			WithOrderScreen("MineRenTemplateActivity", () =>
			{
				int before = app.Received("orders").Length;
				app.OpenClient("Lakeside Gas");
				app.Do("menu Make order");
				Assert.Equal("MineRenTemplateActivity", app.Current);
				app.Do("scan " + Cola);
				Assert.Equal("AddItemActivity", app.Current);
				app.Do("type qtyLabel 10");
				var screen = app.Do("tap addToOrderButtonId");
				Assert.Contains("Lines :1", screen);
				// 10 × 1.25 = 12.50, and 12.50 × 1.06 = 13.25.
				Assert.Contains("Total: $13.25", screen);
				app.Do("tap previouslyOrderedTemplateActivityLayoutSendOrder");
				app.Do("dialog Yes");
				app.Do("dialog OK");
				// Sending asks a series of questions; "dialog 0" picks the first choice of a list
				// dialog before the result is shown.
				app.Do("dialog 0");
				Assert.Contains("Send succeed", app.Do("dialog OK"));
				app.Do("dialog OK");
				Assert.Contains("<Qty>10</Qty>", app.LastReceived("orders", before));
			});
		}

		[Fact]
		public void MineRenOrderCreditTakesAReturnAndSendsIt()
		{
			app.HaveStock();
			// An empty order screen keeps the default order template, while the credit screen
			// alone is set to MineRenOrderCreditActivity.
			WithOrderScreen("", () =>
			{
				int before = app.Received("orders").Length;
				app.OpenClient("Lakeside Gas");
				app.Do("menu Credit");
				Assert.Equal("MineRenOrderCreditActivity", app.Current);
				app.Do("scan " + Cola);
				app.Do("dialog OK");
				app.Do("type qtyLabel 3");
				var screen = app.Do("tap addToOrderButtonId");
				Assert.Contains("I return as damaged", Line(screen, "Cola 12oz"));
				// The line is a damaged return: 3 × 1.25 = 3.75, and 3.75 × 1.06 = 3.975, shown as
				// −3.97.
				Assert.Contains("Total: -$3.97", screen);
				app.Do("tap CreditSectionActivityLayoutSendOrder");
				app.Do("dialog Yes");
				app.Do("dialog OK");
				app.Do("dialog 0");
				Assert.Contains("Order success", app.Do("dialog OK"));
				app.Do("dialog OK");
				Assert.Contains("<OrderType>1</OrderType>", app.LastReceived("orders", before));
			}, "MineRenOrderCreditActivity");
		}

		[Fact]
		public void NewOrderTemplateCountsEachScanAndSends()
		{
			WithOrderScreen("NewOrderTemplateActivity", () =>
			{
				int before = app.Received("orders").Length;
				app.OpenClient("Lakeside Gas");
				app.Do("menu Make order");
				Assert.Equal("NewOrderTemplateActivity", app.Current);
				app.Do("scan " + Cola);
				// A second scan of the same code raises the line to 2, not a second line: 2 × 1.25
				// = 2.50, total 2.65.
				var screen = app.Do("scan " + Cola);
				Assert.Contains("Amount: $2.50", Line(screen, "Cola 12oz"));
				Assert.Contains("Total: $2.65", screen);
				app.Do("tap NewOrderTemplateActivityLayoutSendOrder");
				Assert.Contains("Successfully sent", app.Do("dialog Yes"));
				app.Do("dialog OK");
				Assert.Contains("<Qty>2</Qty>", app.LastReceived("orders", before));
			});
		}

		[Fact]
		public void NewOrdertemplateDetailsTakesTheLotsOfAProduct()
		{
			// UseLot follows whether an order screen is set. The set action assigns the screen
			// before calling it, giving true, and the reset clears the screen before calling it,
			// giving false, so one action serves both.
			Action lots = () => Product.Find(102, true).UseLot = Config.OrderScreen.Length > 0;
			app.With(() =>
			{
				Config.OrderScreen = "NewOrderTemplateActivity";
				lots();
			}, () =>
			{
				Config.OrderScreen = string.Empty;
				lots();
			}, () =>
			{
				app.OpenClient("Lakeside Gas");
				app.Do("menu Make order");
				// Orange Soda uses lots now, so its scan opens the details screen instead of
				// adding a line directly.
				app.Do("scan 012345000028");
				Assert.Equal("NewOrdertemplateDetailsActivity", app.Current);
				app.Do("tap addRowButton");
				app.Do("type qtyEditText 3");
				app.Do("type lotEditText L-77");
				var screen = app.Do("dialog OK");
				Assert.Contains("L-77", screen);
				screen = app.Do("tap doneButton");
				Assert.Equal("NewOrderTemplateActivity", app.Current);
				// The lot row's quantity makes the line: 3 × 1.20 = 3.60.
				Assert.Contains("Amount: $3.60", Line(screen, "Orange Soda 12oz"));
			});
		}

		// with sales by department the order is taken for a department of the client (BatchDepartmentActivity), a new one here
		[Fact]
		public void TemplateByDepartmentOrdersForANewDepartmentAndSends()
		{
			app.With(() => Config.SalesByDepartment = true, () => Config.SalesByDepartment = false, () =>
			{
				int before = app.Received("orders").Length;
				// A random suffix makes a department that the client has not had before on each
				// run.
				string department = "Kitchen " + Guid.NewGuid().ToString("N").Substring(0, 4);
				app.OpenClient("Main St Pharmacy");
				app.Do("menu Make order");
				Assert.Equal("BatchDepartmentActivity", app.Current);
				app.Do("tap newDepartmentTv");
				app.Do("type popup_input " + department);
				Assert.Contains("selectedDepTV [TextView] \"" + department + "\"", app.Do("dialog OK"));
				var screen = app.Do("tap additemsButton");
				Assert.Equal("TemplateByDepartmentActivity", app.Current);
				Assert.Contains("Department no: " + department, screen);
				// The newest order, by OrderId, must be tied to the new department, and the
				// client's department list must now include it.
				Assert.Equal(department, app.Run(() => Order.Orders.OrderBy(x => x.OrderId).Last().Department.Name));
				Assert.Contains(department, app.Run(() => ClientDepartment.GetDepartmentsForClient(Client.Find(1004)).Select(x => x.Name).ToList()));
				app.Do("tap certainProductsButton");
				screen = app.Do("row listView 0");
				app.Do("row product_list_view " + Row(screen, "Cola 12oz"));
				app.Do("tap orderedEditTextLine");
				app.Do("type dep_qsdialog_qtyEditText 20");
				screen = app.Do("dialog Save");
				// 20 × 1.25 = 25.00, shown with this client's total of 26.75.
				Assert.Contains("Subtotal: $25.00", screen);
				Assert.Contains("Total: $26.75", screen);
				screen = app.Do("tap doneButton");
				Assert.Equal("BatchDepartmentActivity", app.Current);
				Assert.Contains("Department: " + department, screen);
				// Only checked orders are sent from the department list.
				app.Do("check pickCard_check");
				app.Do("tap sendButton");
				Assert.Contains("Send order completed", app.Do("dialog Yes"));
				app.Do("dialog OK");
				Assert.Contains("<Qty>20</Qty>", app.LastReceived("orders", before));
			});
		}

		// each product's line shows its own last count in the department, not the department's latest count of any product
		[Fact]
		public void TemplateByDepartmentShowsEachProductsOwnLastCount()
		{
			app.With(() => Config.SalesByDepartment = true, () => Config.SalesByDepartment = false, () =>
			{
				string department = "Bar " + Guid.NewGuid().ToString("N").Substring(0, 4);
				app.OpenClient("Main St Pharmacy");
				app.Do("menu Make order");
				app.Do("tap newDepartmentTv");
				app.Do("type popup_input " + department);
				app.Do("dialog OK");
				// the par levels of the department and their counts, Cola's two days ago and Orange Soda's yesterday
				var pars = new List<ClientDailyParLevel>();
				var counts = new List<ParLevelHistory>();
				app.Run(() =>
				{
					var client = Client.Find(1004);
					var uniqueId = ClientDepartment.GetDepartmentsForClient(client).First(x => x.Name == department).UniqueId;
					// Each tuple holds product id, counted quantity and days ago: Cola counted 4
					// two days ago, Orange Soda 1 yesterday. If the newest count in the department
					// were shown for every line, Cola would read 1 instead of 4.
					foreach (var count in new[] { Tuple.Create(101, 4f, 2), Tuple.Create(102, 1f, 1) })
					{
						var product = Product.Find(count.Item1);
						// Par levels are for today's weekday and the new department, so the
						// template lists these two products.
						pars.Add(new ClientDailyParLevel { Id = 9000 + count.Item1, ClientId = 1004, Client = client, ProductId = product.ProductId, Product = product, DayOfWeek = (int)DateTime.Now.DayOfWeek, Department = uniqueId, Qty = 6 });
						counts.Add(new ParLevelHistory { Client = client, Product = product, Date = DateTime.Today.AddDays(-count.Item3), Counted = count.Item2, Department = uniqueId });
					}
					ClientDailyParLevel.List.AddRange(pars);
					ParLevelHistory.Histories.AddRange(counts);
					return 0;
				});
				var screen = app.Do("tap additemsButton");
				Assert.Contains("Last count qty: 4", Line(screen, "Cola 12oz"));
				Assert.Contains("Last count qty: 1", Line(screen, "Orange Soda 12oz"));
				app.Run(() =>
				{
					// The added par levels and counts are removed again, matched by reference, so
					// other tests see the lists as they were.
					ClientDailyParLevel.List.RemoveAll(x => pars.Contains(x));
					ParLevelHistory.Histories.RemoveAll(x => counts.Contains(x));
					return 0;
				});
				// Returns home, as this test ends on the template without finishing an order.
				app.Home();
			});
		}

		// the cases in and out of a visit are entered once: from the menu of its second order, the first one's are refused
		[Fact]
		public void CasesInOutFromTheMenuAreRefusedWhenAnotherOrderOfTheVisitHasThem()
		{
			app.HaveStock();
			// Water (103) is marked for cases in and out while the company requires them.
			app.With(() => { Config.MustEnterCaseInOut = true; Product.Find(103).ExtraPropertiesAsString = "caseInOut=1"; },
				() => { Config.MustEnterCaseInOut = false; Product.Find(103).ExtraPropertiesAsString = string.Empty; }, () =>
			{
				app.Visit("Lakeside Gas");
				app.Do("menu Order");
				app.Do("menu Enter case in out");
				app.Do("type PromptCasesInOutEnterDateEditText 3");
				app.Do("dialog Done");
				app.Do("back");
				app.Do("menu Order");
				// The second order of the same visit refuses the entry because the first order
				// already has the cases.
				Assert.Contains("This item was loaded in a previous order", app.Do("menu Enter case in out"));
				app.Do("dialog OK");
				app.Do("back");
				// The order left on the visit is voided and the visit clocked out, so no open
				// visit remains.
				app.Do("check itemCheckBox#0");
				app.Do("tap voidButton");
				app.Do("dialog Yes");
				app.Do("tap clockOutButton");
				app.Do("dialog Yes");
			});
		}

		[Fact]
		public void AdvancedTemplateSellsByTheCaseAndSends()
		{
			WithOrderScreen("AdvancedTemplateActivity", () =>
			{
				int before = app.Received("orders").Length;
				app.OpenClient("Lakeside Gas");
				app.Do("menu Make order");
				Assert.Equal("AdvancedTemplateActivity", app.Current);
				app.Do("tap qtyTV");
				app.Do("type editText 2");
				var screen = app.Do("dialog Don't skip");
				// The case of 24 is priced 24 × 0.99 = 23.76, and two cases give 47.52.
				Assert.Contains("UoM: Case | Price: $23.76 | 2", Line(screen, "Spring Water 16oz"));
				Assert.Contains("Subtotal: $47.52", screen);
				app.Do("menu Send order");
				Assert.Contains("Order saved", app.Do("dialog Yes"));
				app.Do("dialog OK");
				Assert.Contains("<Qty>2</Qty>", app.LastReceived("orders", before));
			});
		}

		// a case line made free and back again is priced by the case again
		[Fact]
		public void AdvancedTemplateFreeCaseLineBackToItsCasePrice()
		{
			app.With(() => Config.AllowFreeItems = true, () => Config.AllowFreeItems = false, () => WithOrderScreen("AdvancedTemplateActivity", () =>
			{
				app.OpenClient("Lakeside Gas");
				app.Do("menu Make order");
				app.Do("tap qtyTV");
				app.Do("type editText 2");
				app.Do("dialog Don't skip");
				Assert.Contains("Subtotal: $0.00", app.Do("check freeItemChk"));
				Assert.Contains("Subtotal: $47.52", app.Do("check freeItemChk"));
				app.DeleteOrder();
				app.Home();
			}));
		}

		[Fact]
		public void OffersAddTheFreeItemsOfABuyXGetYOffer()
		{
			int before = app.Received("orders").Length;
			app.OpenClient("Lakeside Gas");
			app.Do("menu Make order");
			var screen = app.Do("menu Offers");
			Assert.Equal("OffersActivity", app.Current);
			// The offer row shows a mixed buy 24, get 2 free.
			Assert.Contains("Cola 12oz | Mix | 24 | Qty free | 2", screen);
			app.Do("tap addQtyButton");
			app.Do("type EditText 48");
			// 48 bought is two lots of 24, so 4 are free: 52 units shown, charged 48 × 1.25 =
			// 60.00, and 60.00 × 1.06 = 63.60. The sent order has a paid line of 48 and a free
			// line of 4.
			screen = app.Do("dialog Add");
			Assert.Equal("PreviouslyOrderedTemplateActivity", app.Current);
			Assert.Contains("Qty: 52", screen);
			Assert.Contains("Total: $63.60", screen);
			app.Do("tap sendOrderButton");
			app.Do("dialog Yes");
			app.Do("dialog OK");
			var sent = app.LastReceived("orders", before);
			Assert.Contains("<Qty>48</Qty>", sent);
			Assert.Contains("<Qty>4</Qty>", sent);
		}

		[Fact]
		public void OrderSignatureKeepsWhoSignedTheOrder()
		{
			int before = app.Received("orders").Length;
			app.OpenClient("Lakeside Gas");
			app.Do("menu Make order");
			app.Do("tap +");
			// A line is added with the dialog's default quantity, so the order is not empty when
			// it is sent.
			app.Do("dialog OK");
			app.Do("menu Signature");
			Assert.Equal("OrderSignatureActivity", app.Current);
			// The typed name must come back in the sent order's SignatureName element.
			app.Do("type OrderSignatureLayoutSignatureName Ravi Patel");
			app.Do("tap OrderSignatureLayoutSaveButton");
			Assert.Equal("PreviouslyOrderedTemplateActivity", app.Current);
			app.Do("tap sendOrderButton");
			app.Do("dialog Yes");
			app.Do("dialog OK");
			Assert.Contains("<SignatureName>Ravi Patel</SignatureName>", app.LastReceived("orders", before));
		}

		[Fact]
		public void ModifyOrderToAcceptChangesAQuantityPrintsItAndTheServerGetsItOnAccept()
		{
			app.WithPrinter(printed => WithRoute(() =>
			{
				// A route order of 12 Cola and 6 Orange Soda for client 1004; AcceptLoadEditable
				// lets its quantities be changed before acceptance.
				int id = Deliver(1004, 0, "101|12|1.25", "102|6|1.20");
				int before = app.Received("acceptedloads").Length;
				var screen = AcceptLoad();
				Assert.Equal("AcceptLoadOrderList", app.Current);
				screen = app.Do("row AcceptLoadList " + Row(screen, "S-" + id));
				Assert.Equal("ModifyOrderToAcceptActivity", app.Current);
				Assert.Contains("Main St Pharmacy", screen);
				app.Do("tap itemInfoTextView");
				app.Do("type edit1 10");
				screen = app.Do("dialog OK option");
				// Cola lowered from 12 to 10: 10 + 6 = 16 units, and 10 × 1.25 + 6 × 1.20 = 19.70,
				// shown with tax as 21.08.
				Assert.Contains("Cola 12oz | 10 | Ordered: 12", screen);
				Assert.Contains("totalQtyTextView [TextView] \"16\"", screen);
				Assert.Contains("$21.08", screen);
				app.Do("tap printButton");
				app.Do("dialog Print");
				Assert.Contains("Cola 12oz", printed());
				screen = app.Do("tap doneButton");
				app.Do("check AcceptLoadCellCheckBox#" + Row(screen, "S-" + id));
				app.Do("tap AcceptLoadOrderNextButton");
				app.Do("dialog Yes");
				// Files are ordered by last write time, so the newest accepted-load file is the
				// one this acceptance wrote.
				var accepted = app.Received("acceptedloads").OrderBy(File.GetLastWriteTimeUtc).ToList();
				Assert.True(accepted.Count > before);
				// The newest file must hold the order id, the first detail's id "id-0" and the
				// changed quantity 10.
				Assert.Contains(id + "," + id + "-0,10", File.ReadAllText(accepted.Last()));
			}, () => Config.AcceptLoadEditable = true, () => Config.AcceptLoadEditable = false));
		}

		[Fact]
		public void QuoteFromTheRouteIsInvoicedOnTheTruck()
		{
			WithRoute(() =>
			{
				// Type 7 makes the route order a quote: 24 × 1.25 + 12 × 1.50 = 48.00, shown with
				// tax as 51.36.
				int id = Deliver(1005, 7, "101|24|1.25", "201|12|1.50");
				AcceptLoad();
				var screen = app.OpenClient("Westside School");
				screen = app.Do("row OrderList " + Row(screen, "S-" + id));
				Assert.Equal("QuoteActivity", app.Current);
				Assert.Contains("Quote lines count: 2", screen);
				Assert.Contains("Quote subtotal: $48.00", screen);
				Assert.Contains("Quote total: $51.36", screen);
				screen = app.Do("tap createInvoiceButton");
				Assert.Equal("PreviouslyOrderedTemplateActivity", app.Current);
				Assert.Contains("Lines: 2", screen);
				Assert.Contains("Total: $51.36", screen);
				// The invoice made from the quote keeps its lines and total, and its comment names
				// the quote's printed number.
				Assert.Contains("Invoice from Quote#: S-" + id, app.Run(() => Order.Orders.Last().Comments));
				FinishVisit();
			});
		}

		[Fact]
		public void QuoteMadeFromTheClientReachesTheServerAsAQuote()
		{
			app.With(() => Config.UseQuote = true, () => Config.UseQuote = false, () =>
			{
				int before = app.Received("orders").Length;
				app.OpenClient("Lakeside Gas");
				app.Do("menu Quote");
				Assert.Equal("PreviouslyOrderedTemplateActivity", app.Current);
				app.Do("tap +");
				app.Do("type qtyEntry 3");
				app.Do("dialog OK");
				app.Do("tap sendOrderButton");
				Assert.Contains("Order was sent successfully", app.Do("dialog Yes"));
				app.Do("dialog OK");
				// With UseQuote on, the order sent from the Quote menu goes out as OrderType 7.
				Assert.Contains("<OrderType>7</OrderType>", app.LastReceived("orders", before));
			});
		}

		// the labels scanned of a line count as delivered; the lines none was scanned of are listed when the order is done
		[Fact]
		public void DeliveryCheckingCountsTheLabelsScannedOfALineAndListsTheLinesNotScanned()
		{
			app.HaveStock();
			WithRoute(() =>
			{
				int id = Deliver(1001, 0, "101|3|1.25", "102|2|1.20");
				var screen = StartDelivery("Corner Market", id);
				Assert.Equal("PreviouslyOrderedTemplateActivity", app.Current);
				// With ScanDeliveryChecking on, each line starts at quantity 0 until its labels
				// are scanned.
				Assert.Contains("Qty: 0", screen);
				screen = app.Do("tap 0");
				Assert.Equal("DeliveryCheckingActivity", app.Current);
				Assert.Contains("Ordered: 3", screen);
				app.Do("scan qr 0|1");
				screen = app.Do("scan qr 0|3");
				Assert.Contains("Delivered delivered: 2", screen);
				Assert.Contains("#2 Delivery 3 of 3 | (x)", screen);
				app.Do("tap saveButton");
				screen = app.Do("dialog Save");
				Assert.Equal("PreviouslyOrderedTemplateActivity", app.Current);
				Assert.Contains("Subtotal: $2.50", Line(screen, "Cola 12oz"));

				app.Do("tap doneButton");
				// Answering No at Done lists the lines that had no label scanned: Orange Soda, and
				// not Cola.
				screen = app.Do("dialog No");
				Assert.Equal("NonScannedProductsActivity", app.Current);
				Assert.Contains("Orange Soda 12oz", screen);
				Assert.DoesNotContain("Cola 12oz", screen);
				app.Do("back");
				FinishVisit();
			}, () => Config.ScanDeliveryChecking = true, () => Config.ScanDeliveryChecking = false);
		}

		[Fact]
		public void PresaleIsPrintedOnThePrinter()
		{
			app.WithPrinter(printed =>
			{
				app.OpenClient("Lakeside Gas");
				app.Do("menu Make order");
				app.Do("tap +");
				app.Do("type qtyEntry 7");
				app.Do("dialog OK");
				app.Do("menu Print");
				app.Do("dialog Print");
				var text = printed();
				Assert.Contains("Pretzels 3oz", text);
				// 7 × 1.75 = 12.25 must appear on the printed presale; the order is deleted
				// afterwards, as it is never sent.
				Assert.Contains("12.25", text);
				app.DeleteOrder();
			});
		}

		#endregion

		#region the rules the jobs rest on

		[Fact]
		public void PresaleIsNotSentEmptyNorBelowTheCompanysMinimumAmount()
		{
			app.With(() => Config.MinimumAmount = 20, () => Config.MinimumAmount = 0, () =>
			{
				int before = app.Received("orders").Length;
				app.OpenClient("Lakeside Gas");
				app.Do("menu Make order");
				// An empty order is refused first, before the minimum amount is checked.
				Assert.Contains("Order can't be empty", app.Do("tap sendOrderButton"));
				app.Do("dialog OK");
				app.Do("tap +");
				app.Do("type qtyEntry 2");
				app.Do("dialog OK");
				// 2 × 1.75 = 3.50, and 3.50 × 1.06 = 3.71, is under the 20.00 minimum, so nothing
				// is sent.
				Assert.Contains("The minimum order amount is $20.00. This order is $3.71", app.Do("tap sendOrderButton"));
				app.Do("dialog OK");
				// The received count has not changed, so neither refused send reached the server.
				Assert.Equal(before, app.Received("orders").Length);
				app.DeleteOrder();
			});
		}

		[Fact]
		public void ScannedCodeOfNoProductGivesTheScreensMessage()
		{
			WithOrderScreen("NewOrderTemplateActivity", () =>
			{
				app.OpenClient("Lakeside Gas");
				app.Do("menu Make order");
				var screen = app.Do("scan 999999999999");
				Assert.Contains("dialog \"Attention\"", screen);
				Assert.Contains("No products found", screen);
				app.Do("dialog OK");
				// After the message, no line was added.
				Assert.Contains("Lines: 0", app.Screen());
			});
			WithRoute(() =>
			{
				int id = Deliver(1004, 0, "101|12|1.25");
				var screen = AcceptLoad();
				app.Do("row AcceptLoadList " + Row(screen, "S-" + id));
				// The route's accept screen gives its own message for the same unknown code.
				Assert.Contains("No product scanned code", app.Do("scan 999999999999"));
				app.Do("dialog OK");
			});
		}

		[Fact]
		public void QuantityOverTheTrucksStockIsRefused()
		{
			app.HaveStock();
			WithOrderScreen("CytazoTemplateActivity", () =>
			{
				// The truck stock is read first, so the quantity typed is one more than what is
				// there.
				float stock = app.Run(() => Product.Products.First(x => x.Name == "Pretzels 3oz").CurrentInventory);
				app.OpenClient("Lakeside Gas");
				app.Do("menu Make order");
				app.Do("tap +");
				app.Do("type EditText " + (stock + 1));
				var screen = app.Do("dialog Set");
				Assert.Contains("Pretzels 3oz can't have negative inventory", screen);
				app.Do("dialog OK");
				// After the refusal, the line holds the whole stock instead of the typed quantity.
				Assert.Contains("Qty Sold :" + stock, app.Screen());
				app.Do("tap PreviouslyOrderedTemplateActivityLayoutButtonDone");
			});
		}

		[Fact]
		public void OfferIsNotGivenBelowItsMinimumQuantity()
		{
			app.OpenClient("Lakeside Gas");
			app.Do("menu Make order");
			app.Do("menu Offers");
			app.Do("tap addQtyButton");
			app.Do("type EditText 23");
			// 23 is one short of the offer's 24, so Add is refused and the template gets no line.
			Assert.Contains("You need to add at least 24 items to qualify for this offer.", app.Do("dialog Add"));
			app.Do("dialog OK");
			Assert.Equal("OffersActivity", app.Current);
			app.Do("back");
			Assert.Contains("Lines: 0", app.Screen());
		}

		[Fact]
		public void PriceChangesOnlyWhereTheCompanyLetsAndNotBelowTheLowest()
		{
			WithOrderScreen("AdvancedTemplateActivity", () =>
			{
				app.OpenClient("Lakeside Gas");
				app.Do("menu Make order");
				// While UserCanChangePrices is off, the price cannot be changed. The flag is set
				// through app.Run and put back in finally, even if an assert fails.
				Assert.Contains("You cannot change the price", app.Do("tap priceTV#1"));
				app.Do("dialog OK");
				app.Run(() => Config.UserCanChangePrices = true);
				try
				{
					app.Do("tap priceTV#1");
					app.Do("type editText 0.50");
					// 0.50 is refused as below the lowest allowed price, and the line keeps 0.99;
					// 0.85 is then accepted.
					Assert.Contains("Price error", app.Do("dialog Don't skip"));
					app.Do("dialog OK");
					Assert.Contains("UoM: Each | Price: $0.99", Line(app.Screen(), "Spring Water 16oz"));
					app.Do("tap priceTV#1");
					app.Do("type editText 0.85");
					Assert.Contains("UoM: Each | 0.85 |", Line(app.Do("dialog Don't skip"), "Spring Water 16oz"));
				}
				finally
				{
					app.Run(() => Config.UserCanChangePrices = false);
				}
			});
		}

		[Fact]
		public void LoadChangesLeftWithoutSavingGoBackToTheOrderedQuantities()
		{
			WithRoute(() =>
			{
				int id = Deliver(1004, 0, "101|12|1.25");
				var screen = AcceptLoad();
				app.Do("row AcceptLoadList " + Row(screen, "S-" + id));
				app.Do("tap itemInfoTextView");
				app.Do("type edit1 5");
				app.Do("dialog OK option");
				// Leaving with back after a change asks before dropping it. Yes returns to the
				// list with the order's 12 again, not the 5 typed.
				Assert.Contains("Do you want to exit without saving?", app.Do("back"));
				screen = app.Do("dialog Yes");
				Assert.Equal("AcceptLoadOrderList", app.Current);
				Assert.Contains("Qty12", Line(screen, "S-" + id));
			}, () => Config.AcceptLoadEditable = true, () => Config.AcceptLoadEditable = false);
		}

		// the accept-load list left without accepting: no load or delivery stays pending on the device (sign out asks for none)
		[Fact]
		public void AcceptLoadLeftWithoutAcceptingLeavesNoOrderPending()
		{
			WithRoute(() =>
			{
				int id = Deliver(1004, 0, "101|12|1.25");
				// The row is looked up so the list is known to show the order; its index is not
				// used.
				Row(AcceptLoad(), "S-" + id);
				app.Do("back");
				Assert.Equal("MainActivity", app.Current);
				// No order may stay marked as a pending load after leaving without accepting.
				Assert.False(app.Run(() => Order.Orders.Any(x => x.PendingLoad)));
			});
		}

		[Fact]
		public void DeliveryCheckingRefusesARepeatedLabelAndAnotherLinesLabel()
		{
			app.HaveStock();
			WithRoute(() =>
			{
				int id = Deliver(1001, 0, "101|3|1.25");
				StartDelivery("Corner Market", id);
				app.Do("tap 0");
				app.Do("scan qr 0|2");
				Assert.Contains("Repeated scan", app.Do("scan qr 0|2"));
				app.Do("dialog OK");
				Assert.Contains("Scanned product not found", app.Do("scan qr 7|1"));
				app.Do("dialog OK");
				Assert.Contains("Delivered delivered: 1", app.Screen());
				app.Do("tap saveButton");
				app.Do("dialog Save");
				FinishVisit();
			}, () => Config.ScanDeliveryChecking = true, () => Config.ScanDeliveryChecking = false);
		}

		#endregion
	}
}
