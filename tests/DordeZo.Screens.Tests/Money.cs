/*
 * Screen tests of invoices, payments, sent orders and sales history, driven through AppFixture
 * like the catalog tests and sharing one app with them. The helpers handle navigation. OpenInvoice
 * finds an invoice's row by its text, AddComponent fills one payment line, PayInCash saves a whole
 * cash payment, and SendPayments sends and then restores the server's tables so later tests see
 * the same invoices. Most payment tests call DeletePayments first and last, because payments stay
 * on the phone between tests and would change every balance. Sends are checked by counting what
 * the server has received before and after.
 */
using System;
using System.Linq;
using DrameTia;
using Xunit;
using static DordeZo.Screens.Tests.AppFixture;

namespace DordeZo.Screens.Tests
{
	// Transactions, invoices and payments, as salesman 1 works them from the main screen's tabs and menu and from a
	// client's details. Server data: Corner Market owes A-0991 (120.00: 48 Cola at 1.25, 40 Chips at 1.50) and A-0995
	// (60.00); Lakeside Gas owes A-0998 (95.40), is on today's route and bought Pretzels on three Thursdays
	// (ORDERHISTORY) and on 12/01 (A-0998's lines).
	[Collection("App")]
	public class Money
	{
		readonly AppFixture app;

		public Money(AppFixture app)
		{
			this.app = app;
		}

		#region helpers

		// the invoice's details from the invoices tab
		string OpenInvoice(string number)
		{
			app.Home();
			var screen = app.Do("tap Invoices");
			// The row is looked up by the invoice's text through Row rather than given as a fixed
			// index.
			return app.Do("row listView1 " + Row(screen, "Invoice" + number));
		}

		// one way of paying in the payment screen: the method's place in the drop-down (0 cash, 1 check), amount, number
		string AddComponent(int method, string amount, string number = null)
		{
			app.Do("tap PaymentSetValuesActivityLayoutAddPayment");
			app.Do("pick PaymentSetValuesCellLayoutPaymentMethodSpinner " + method);
			app.Do("type PaymentSetValuesCellLayoutAmount " + amount);
			// Only a check takes a number; cash leaves it out.
			if (number != null)
				app.Do("type PaymentSetValuesCellLayoutCheckNumber " + number);
			// OK adds the line and returns the payment screen with its new totals.
			return app.Do("dialog OK");
		}

		// a cash payment of the invoice taken from its details, kept in the payments tab
		void PayInCash(string number, string amount)
		{
			OpenInvoice(number);
			app.Do("menu Payment");
			AddComponent(0, amount);
			app.Do("tap PaymentSetValuesActivityLayoutSavePayment");
			app.Home();
		}

		// the payments tab's Send payments, answered Yes (the server's invoices then put back)
		string SendPayments()
		{
			app.Home();
			app.Do("tap Payments");
			app.Do("tap PaymentFragmentLayoutSendPayments");
			var screen = app.Do("dialog Yes");
			// Sending changes the server's tables, so they are put back for the next test; the
			// screen is captured before that.
			app.RestoreServerTables();
			return screen;
		}

		// every payment in the payments tab taken out, as the user deletes them one by one
		void DeletePayments()
		{
			app.Home();
			var screen = app.Do("tap Payments");
			// Each pass deletes the first payment and taps the tab again to reread the list, until
			// the list shows 0 rows.
			while (!screen.Contains("PaymentFragmentLayoutList [ListView] 0 rows"))
			{
				app.Do("row PaymentFragmentLayoutList 0");
				app.Do("tap PaymentSetValuesActivityLayoutDeletePayment");
				app.Do("dialog Yes");
				screen = app.Do("tap Payments");
			}
		}

		// an order of Lakeside Gas with a quantity of Pretzels (1.75, tax 6%), left unsent
		void TakeOrder(string qty)
		{
			app.OpenClient("Lakeside Gas");
			var screen = app.Do("menu Make order");
			// The first row must be this product, or the quantity below would go to another line;
			// Substring(3) drops the "#0 " prefix.
			Assert.StartsWith("Pretzels 3oz", screen.Split('\n').First(x => x.Contains("#0")).Trim().Substring(3));
			app.Do("tap +");
			// At 1.75 with 6% tax, 10 give 17.50 + 1.05 = 18.55 and 6 give 10.50 + 0.63 = 11.13.
			app.Do("type qtyEntry " + qty);
			app.Do("dialog OK");
			app.Home();
		}

		#endregion

		#region invoices

		// the server's open invoices and their total; a row opens the invoice's lines (InvoiceDetailsActivity)
		[Fact]
		public void InvoicesTab_ListsTheServersOpenInvoicesAndOpensOnesLines()
		{
			app.Home();
			var screen = app.Do("tap Invoices");
			Assert.Contains("Corner Market | InvoiceA-0991 | $120.00 | 12/20/2026 | $120.00", screen);
			Assert.Contains("Corner Market | InvoiceA-0995 | $60.00", screen);
			Assert.Contains("Lakeside Gas | InvoiceA-0998 | $95.40", screen);
			// 120.00 + 60.00 + 95.40 = 275.40.
			Assert.Contains("Invoices pending total: $275.40", screen);

			screen = app.Do("row listView1 " + Row(screen, "InvoiceA-0991"));
			Assert.Equal("InvoiceDetailsActivity", app.Current);
			Assert.Contains("\"Corner Market\"", screen);
			Assert.Contains("Consignment number: A-0991", screen);
			Assert.Contains("Consignment total: $120.00", screen);
			// 48 × 1.25 = 60.00 and 40 × 1.50 = 60.00, which make the invoice's 120.00.
			Assert.Contains("Cola 12oz | Quantity: 48 | Price: $1.25 | UoM: Each | Total: $60.00", screen);
			Assert.Contains("Potato Chips 2oz | Quantity: 40 | Price: $1.50 | UoM: Each | Total: $60.00", screen);
			app.Home();
		}

		#endregion

		#region payments

		[Fact]
		public void PaymentSetValues_TakesCashAndACheckAgainstAnInvoice()
		{
			OpenInvoice("A-0991");
			var screen = app.Do("menu Payment");
			Assert.Equal("PaymentSetValuesActivity", app.Current);
			Assert.Contains("Documents: A-0991", screen);
			Assert.Contains("Open: $120.00", screen);
			// 50 in cash and 20 by check 777 make 70 paid, leaving 120 − 70 = 50 open.
			AddComponent(0, "50");
			screen = AddComponent(1, "20", "777");
			Assert.Contains("Cash: $50.00", screen);
			Assert.Contains("Check: $20.00 #777", screen);
			Assert.Contains("Payments: $70.00", screen);
			Assert.Contains("Balance: $50.00", screen);
			app.Do("tap PaymentSetValuesActivityLayoutSavePayment");
			Assert.Equal("InvoiceDetailsActivity", app.Current);
			app.Home();
			screen = app.Do("tap Payments");
			Assert.Contains("Corner Market | A-0991 | Cash, Check | $70.00", screen);
			// The payment is deleted so later tests see the invoice fully open.
			DeletePayments();
		}

		// the payment's client is found by the search of the clients that owe (PaymentSelectClientActivity)
		[Fact]
		public void PaymentsTab_TakesAClientsPaymentAndSendsItToTheServer()
		{
			DeletePayments();
			// The count of payment packages the server had before, so the test can require exactly
			// one more.
			int sent = app.Received("payments").Length;
			var screen = app.Do("tap PaymentFragmentLayoutAddPayment");
			Assert.Equal("PaymentSelectClientActivity", app.Current);
			Assert.Contains("Corner Market", screen);
			Assert.DoesNotContain("Sunrise Deli", screen);
			// "lake" leaves only the one client.
			screen = app.Do("type searchView lake");
			Assert.Contains("#0 Lakeside Gas", screen);
			Assert.DoesNotContain("Corner Market", screen);
			app.Do("row listView 0");
			app.Do("check checkBox");
			app.Do("tap addPayment");
			// The full 95.40 of that client's one invoice.
			AddComponent(0, "95.40");
			screen = app.Do("tap PaymentSetValuesActivityLayoutSavePayment");
			Assert.Equal("MainActivity", app.Current);
			Assert.Contains("Lakeside Gas | A-0998 | Cash | $95.40", screen);

			screen = SendPayments();
			Assert.Contains("Payments sent successfully", screen);
			Assert.Contains("PaymentFragmentLayoutList [ListView] 0 rows", screen);
			Assert.Equal(sent + 1, app.Received("payments").Length);
			// The package received after the earlier ones holds the client's id and the amount.
			var xml = app.LastReceived("payments", sent);
			Assert.Contains("<ClientId>1003</ClientId>", xml);
			Assert.Contains("95.4", xml);
		}

		// SelectInvoiceActivity from the client's details: what is still open of each invoice after the payments taken
		[Fact]
		public void SelectInvoice_ShowsWhatIsLeftAfterAPartialPayment()
		{
			DeletePayments();
			app.OpenClient("Corner Market");
			var screen = app.Do("menu Invoice");
			Assert.Equal("SelectInvoiceActivity", app.Current);
			Assert.Contains("#0 Invoice number: A-0991 | Date: 11/20/2026 | Balance: $120.00", screen);
			Assert.Contains("#1 Invoice number: A-0995 | Date: 11/27/2026 | Balance: $60.00", screen);

			// checkBox ticks the first invoice, so only that invoice is paid.
			app.Do("check checkBox");
			screen = app.Do("tap addPayment");
			Assert.Contains("Documents: A-0991", screen);
			AddComponent(0, "50");
			app.Do("tap PaymentSetValuesActivityLayoutSavePayment");

			app.OpenClient("Corner Market");
			screen = app.Do("menu Invoice");
			// 120 − 50 = 70 is still open, and the next payment starts from it.
			Assert.Contains("Invoice number: A-0991 | Date: 11/20/2026 | Balance: $70.00", screen);

			app.Do("check checkBox");
			screen = app.Do("tap addPayment");
			Assert.Contains("Open: $70.00", screen);
			DeletePayments();
		}

		// a payment of two orders goes to them in turn: what it leaves of the second stays open, and the client owes it
		[Fact]
		public void PaymentOfTwoOrdersLeavesTheRestOfTheSecondOpen()
		{
			DeletePayments();
			// Stock is made available and the client visited, so orders can be taken and
			// finalized.
			app.HaveStock();
			app.Visit("Sunrise Deli");
			// Two separate orders, each of 10 units of the scanned product.
			for (int i = 0; i < 2; i++)
			{
				app.Do("menu Order");
				app.Do("scan 012345000011");
				app.Do("type qtyLabel 10");
				app.Do("tap addToOrderButtonId");
				app.Do("back");
			}
			// Both orders are ticked and finalized and the clock-out is confirmed; after this the
			// client's invoice list shows them.
			app.Do("check itemCheckBox#0");
			app.Do("check itemCheckBox#1");
			app.Do("tap finalizeButton");
			app.Do("dialog Yes");
			app.Do("tap finalizeactivitylayoutDone");
			app.Do("tap clockOutButton");
			app.Do("dialog Yes");
			app.OpenClient("Sunrise Deli");
			app.Do("menu Invoice");
			app.Do("check checkBox#0");
			app.Do("check checkBox#1");
			app.Do("tap addPayment");
			// The 20 pays the first order in full and part of the second, so one invoice row
			// remains, with 4.62 open.
			AddComponent(0, "20");
			app.Do("tap PaymentSetValuesActivityLayoutSavePayment");

			app.OpenClient("Sunrise Deli");
			var screen = app.Do("menu Invoice");
			Assert.Contains("invoiceList [ListView] 1 rows", screen);
			Assert.Contains("Balance: $4.62", screen);
			app.Home();
			app.Do("tap Payments");
			// The client now owes money, so it is offered for a new payment.
			Assert.Contains("Sunrise Deli", app.Do("tap PaymentFragmentLayoutAddPayment"));
			DeletePayments();
			// Cleanup through app.Run deletes the client's finished orders and their batches.
			// ToList collects the matches before the loop deletes any order, and the lambda
			// returns 0 as the value for app.Run.
			app.Run(() =>
			{
				foreach (var order in Order.Orders.Where(x => x.Client.ClientId == 1002 && x.Finished && x.OrderType == OrderType.Order).ToList())
				{
					Batch.List.FirstOrDefault(x => x.Id == order.BatchId)?.Delete();
					order.Delete();
				}
				return 0;
			});
		}

		// The payments sent, by their package (no screen of the app opens the list of packages: it is opened as Android
		// opens a declared activity) and all from the menu, where the ones chosen are sent again.
		[Fact]
		public void SentPayments_ShowsThePaymentsSentByPackageAndSendsThemAgain()
		{
			DeletePayments();
			PayInCash("A-0995", "25");
			SendPayments();
			// The list is opened directly by its activity name; the first package is titled with
			// today's date.
			var screen = app.StartActivity("SentPaymentPackagesListActivity");
			Assert.Contains("#0 " + DateTime.Today.ToString("M/d/yyyy"), screen);
			screen = app.Do("row 0");
			Assert.Equal("SentPaymentsInPackageActivity", app.Current);
			Assert.Contains("Corner Market | Cash | ( )  | $25.00", screen);

			app.Home();
			screen = app.Do("menu Sent payments");
			Assert.Equal("SentPaymentsInPackageActivity", app.Current);
			Assert.Contains("#0 Corner Market | Cash | ( )  | $25.00", screen);
			// Sending with nothing ticked is refused.
			Assert.Contains("Select the payments to send", app.Do("tap button2"));
			app.Do("dialog OK");
			int sent = app.Received("payments").Length;
			// Ticking the payment shows (x) in its row, and sending it again adds one package at
			// the server.
			screen = app.Do("check checkBoxTransfer");
			Assert.Contains("#0 Corner Market | Cash | (x)  | $25.00", screen);
			app.Do("tap button2");
			screen = app.Do("dialog Yes");
			Assert.Contains("Payments sent successfully", screen);
			Assert.Equal(sent + 1, app.Received("payments").Length);
			app.Home();
		}

		#endregion

		#region transactions

		// the transactions tab sends the orders taken; the sent orders show by package, order and line, and go again
		[Fact]
		public void TransactionsTab_SendsTheOrdersTakenAndSentOrdersShowsThem()
		{
			// Orders already taken are sent first, so the tab then holds only the order taken
			// below.
			app.SendOrders();
			TakeOrder("10");
			int sent = app.Received("orders").Length;
			var screen = app.Do("tap Transactions");
			Assert.Contains("Lakeside Gas | Sales order:  | Total: $18.55", screen);
			Assert.Contains("textView3 [TextView] \"Orders: 1  Total: $18.55\"", screen);
			app.Do("tap button2");
			// Answering Send empties the tab, and the server receives one more package.
			screen = app.Do("dialog Send");
			Assert.Contains("Result sending OK", screen);
			Assert.Contains("No orders to send", screen);
			Assert.Equal(sent + 1, app.Received("orders").Length);

			app.Home();
			screen = app.Do("menu Sent orders");
			Assert.Equal("SentOrdersPackagesActivity", app.Current);
			Assert.Contains("#0 " + DateTime.Today.ToString("M/d/yyyy"), screen);
			screen = app.Do("row 0");
			Assert.Equal("SentOrdersOrdersInPackageActivity", app.Current);
			// The sent package shows 10 × 1.75 = 17.50, without the tax included in the tab's
			// 18.55.
			Assert.Contains("Lakeside Gas | Invoice | $17.50", screen);
			screen = app.Do("row orderList " + Row(screen, "Lakeside Gas"));
			Assert.Equal("SentOrdersOrdersListActivity", app.Current);
			Assert.Contains("\"Lakeside Gas\"", screen);
			Assert.Contains("Pretzels 3oz  10 x $1.75", screen);

			app.Do("back");
			sent = app.Received("orders").Length;
			// The package is sent again from its list, adding one more package at the server.
			app.Do("tap sentPackageButton");
			screen = app.Do("dialog Yes");
			Assert.Contains("dialog \"Success\"", screen);
			Assert.Equal(sent + 1, app.Received("orders").Length);
			app.Home();
		}

		[Fact]
		public void NewTransactionsFragment_SendsTheSelectedOrder()
		{
			// With BetaFragments on, the tab's rows have a selection box, and a select-all box
			// shows the count and total selected.
			app.With(() => Config.BetaFragments = true, () => Config.BetaFragments = false, () =>
			{
				app.SendOrders();
				TakeOrder("6");
				int sent = app.Received("orders").Length;
				var screen = app.Do("tap Transactions");
				Assert.Contains("#0 Sales order | Total: ", screen);
				Assert.Contains("Lakeside Gas", screen);
				Assert.Contains("| ( )  | $11.13", screen);
				screen = app.Do("check isSelected");
				Assert.Contains("check_all [CheckBox] (x) \"1 selected\"", screen);
				Assert.Contains("total [TextView] \"Total: $11.13\"", screen);
				app.Do("tap send");
				// Picks the send dialog's first choice.
				screen = app.Do("dialog 0");
				Assert.Contains("Transactions sent", screen);
				Assert.Equal(sent + 1, app.Received("orders").Length);
				// The package carries the order's quantity of 6.
				Assert.Contains("<Qty>6</Qty>", app.LastReceived("orders", sent));
			});
		}

		#endregion

		#region sales history

		// the full template's line menu: Config.GenerateProjection picks SalesHistoryActivity, else ProjectionSalesHistoryActivity
		string SalesHistoryFromFullTemplate()
		{
			app.OpenClient("Lakeside Gas");
			app.Do("menu Make order");
			Assert.Equal("SuperOrderTemplateActivity", app.Current);
			app.Do("tap Pretzels 3oz");
			return app.Do("dialog Product sales history");
		}

		[Fact]
		public void SalesHistory_ShowsTheClientsPastVisitsOfTheProduct()
		{
			// With both settings on, the line menu opens SalesHistoryActivity.
			app.With(() => Config.UseFullTemplate = Config.GenerateProjection = true, () => Config.UseFullTemplate = Config.GenerateProjection = false, () =>
			{
				var screen = SalesHistoryFromFullTemplate();
				Assert.Equal("SalesHistoryActivity", app.Current);
				Assert.Contains("productNameTextView [TextView] \"Pretzels 3oz\"", screen);
				Assert.Contains("clientNameTextView [TextView] \"Lakeside Gas\"", screen);
				Assert.Contains("historyList [ListView] 3 rows", screen);
				Assert.Contains("#0 Thursday, 12/3/2026 | 24 | 28 | 0 | 0 | 3 | 34 | 1", screen);
			});
		}

		[Fact]
		public void ProjectionSalesHistory_ShowsTheVisitsOfTheDayOfWeek()
		{
			// With projection off, the same menu entry opens ProjectionSalesHistoryActivity.
			app.With(() => Config.UseFullTemplate = true, () => Config.UseFullTemplate = false, () =>
			{
				var screen = SalesHistoryFromFullTemplate();
				Assert.Equal("ProjectionSalesHistoryActivity", app.Current);
				Assert.Contains("Product: Pretzels 3oz", screen);
				Assert.Contains("Customer: Lakeside Gas", screen);
				// Day index 4 lists the three Thursday visits; index 1 lists none.
				screen = app.Do("pick dayOfWeek 4");
				Assert.Contains("historyList [ListView] 3 rows", screen);
				Assert.Contains("#2 Thursday, 11/19/2026 | 24 | 30 | 0 | 4 | 30 | 2 | 0", screen);
				screen = app.Do("pick dayOfWeek 1");
				Assert.Contains("historyList [ListView] 0 rows", screen);
			});
		}

		[Fact]
		public void SimpleSalesHistory_ShowsWhatTheClientWasInvoicedOfTheProduct()
		{
			app.With(() =>
			{
				// Two settings are set in one lambda and cleared in the other.
				Config.OrderScreen = "CategoriesActivityNewCatalog";
				Config.SalesHistoryForCredits = true;
			}, () =>
			{
				Config.OrderScreen = string.Empty;
				Config.SalesHistoryForCredits = false;
			}, () =>
			{
				app.OpenClient("Lakeside Gas");
				app.Do("menu Make order");
				app.Do("tap Snacks");
				app.Do("tap Pretzels 3oz");
				var screen = app.Do("dialog Sales history");
				Assert.Equal("SimpleSalesHistoryActivity", app.Current);
				Assert.Contains("productnameTextView [TextView] \"Pretzels 3oz\"", screen);
				Assert.Contains("clientnameTextView [TextView] \"Lakeside Gas\"", screen);
				// The one invoiced sale of the product: 34 units at 1.75.
				Assert.Contains("#0 Tuesday, 12/1/2026 | 34 | $1.75", screen);
			});
		}

		[Fact]
		public void SalesHistoryByDepartment_OpensFromTheDepartmentsTemplate()
		{
			app.With(() => Config.SalesByDepartment = true, () => Config.SalesByDepartment = false, () =>
			{
				app.OpenClient("Sunrise Deli");
				app.Do("menu Make order");
				app.Do("tap newDepartmentTv");
				// A random six-character suffix gives each run a department name of its own.
				app.Do("type popup_input Bar " + Guid.NewGuid().ToString("N").Substring(0, 6));
				app.Do("dialog OK");
				app.Do("tap additemsButton");
				app.Do("tap catsButton");
				app.Do("row listView 0");
				var screen = app.Do("row 0");
				Assert.Contains("Cola 12oz | Price: $1.15", screen);
				// The first row's product name, read from the screen, is what the history screen
				// must show.
				var first = screen.Split('\n').First(x => x.Contains("#0 ")).Trim().Substring(3).Split('|')[0].Trim();
				screen = app.Do("tap prodNameTextLine");
				Assert.Equal("SalesHIstoryByDepActivity", app.Current);
				Assert.Contains("textViewProdName [TextView] \"" + first + "\"", screen);
				Assert.Contains("textViewClientName [TextView] \"Sunrise Deli\"", screen);
				Assert.Contains("textViewThursdayAverage [TextView] \"0\"", screen);
			});
		}

		#endregion

		#region rules and error paths of payments

		[Fact]
		public void PaymentSetValues_RefusesAPaymentWithoutAnAmount()
		{
			DeletePayments();
			OpenInvoice("A-0995");
			app.Do("menu Payment");
			var screen = app.Do("tap PaymentSetValuesActivityLayoutSavePayment");
			// Saving with no payment line is refused, and so is a line of 0; no InvoicePayment is
			// kept.
			Assert.Contains("The amount is invalid", screen);
			app.Do("dialog OK");
			screen = AddComponent(0, "0");
			Assert.Contains("The amount is invalid", screen);
			app.Do("dialog OK");
			Assert.Contains("PaymentSetValuesActivityLayoutPaymentList [ListView] 0 rows", app.Screen());
			Assert.Equal(0, app.Run(() => InvoicePayment.List.Count));
			app.Home();
		}

		[Fact]
		public void PaymentOverTheOpenBalance_IsKeptWholeAndLeavesNothingOpen()
		{
			DeletePayments();
			OpenInvoice("A-0995");
			app.Do("menu Payment");
			// Paying 150 against 60 open shows a balance of 0.00, but the whole 150 is kept as
			// paid and the invoice leaves the client's open list.
			var screen = AddComponent(0, "150");
			Assert.Contains("Payments: $150.00", screen);
			Assert.Contains("Balance: $0.00", screen);
			app.Do("tap PaymentSetValuesActivityLayoutSavePayment");
			Assert.Equal(150, app.Run(() => InvoicePayment.List.Single().TotalPaid));
			app.OpenClient("Corner Market");
			screen = app.Do("menu Invoice");
			Assert.DoesNotContain("A-0995", screen);
			DeletePayments();
		}

		[Fact]
		public void SendingPayments_WhenTheServerCantBeReached_KeepsThem()
		{
			DeletePayments();
			PayInCash("A-0995", "30");
			string screen = null;
			// The send runs with the server down: the failure message shows, and the payment stays
			// in the tab.
			app.WithServerDown(() => screen = SendPayments());
			Assert.Contains("Payment send failed", screen);
			Assert.Contains("Corner Market | A-0995 | Cash | $30.00", screen);
			DeletePayments();
		}

		#endregion
	}
}
