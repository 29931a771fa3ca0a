using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Android.App;
using Android.Content;
using DrameTia;
using Xunit;

namespace DordeZo.Screens.Tests
{
	// Transactions, invoices and payments, as salesman 1 works them from the main screen's tabs and menu and from a
	// client's details. Server data: Corner Market owes A-0991 (120.00: 48 Cola at 1.25, 40 Chips at 1.50) and A-0995
	// (60.00); Lakeside Gas owes A-0998 (95.40), is on today's route and bought Pretzels on three Thursdays
	// (ORDERHISTORY) and on 12/01 (A-0998's lines).
	[Collection("App")]
	public class Money : IDisposable
	{
		readonly AppFixture app;

		public Money(AppFixture app)
		{
			this.app = app;
		}

		// each test leaves the main screen on its clients tab, as back does there
		public void Dispose()
		{
			Home();
		}

		#region helpers

		// the main screen with no dialog left open on it (the last message answered OK)
		string Home()
		{
			try
			{
				var screen = app.Home();
				for (int i = 0; i < 5 && screen.Contains("\ndialog"); i++)
					screen = app.Do(screen.Contains("[OK]") ? "dialog OK" : "back");
				Assert.DoesNotContain("\ndialog", screen);
				return screen.Contains("*Clients") ? screen : app.Do("tap Clients");
			}
			catch (Exception e)
			{
				throw new Exception("stuck at " + app.Screen(), e);
			}
		}

		// a company setting as the server's ConfigSettings set it, put back after the job
		void With(Action set, Action reset, Action job)
		{
			app.Run(() =>
			{
				set();
				return 0;
			});
			try
			{
				job();
			}
			finally
			{
				app.Run(() =>
				{
					reset();
					return 0;
				});
				Home();
			}
		}

		// the invoice's details from the invoices tab
		string OpenInvoice(string number)
		{
			Home();
			var screen = app.Do("tap Invoices");
			return app.Do("row listView1 " + Row(screen, "Order: " + number));
		}

		// the row of the first list on the screen that shows the text
		static int Row(string screen, string text)
		{
			var line = screen.Split('\n').First(x => x.Contains(text) && x.TrimStart().StartsWith("#"));
			return int.Parse(line.Trim().Substring(1).Split(' ')[0]);
		}

		// the client's details from the clients tab (all clients shown when he is not on today's route)
		string OpenClient(string name)
		{
			Home();
			var screen = app.Do("tap Clients");
			if (!screen.Contains(" " + name + " |") && !screen.Contains(" " + name + "\n"))
				screen = app.Do("tap viewButton");
			screen = app.Do("row clientlist " + Row(screen, " " + name));
			Assert.Equal("ClientDetailsActivity", app.Current);
			Assert.Contains("#0 " + name, screen);
			return screen;
		}

		// one way of paying in the payment screen: the method's place in the drop-down (0 cash, 1 check), amount, number
		string AddComponent(int method, string amount, string number = null)
		{
			app.Do("tap PaymentSetValuesActivityLayoutAddPayment");
			app.Do("pick PaymentSetValuesCellLayoutPaymentMethodSpinner " + method);
			app.Do("type PaymentSetValuesCellLayoutAmount " + amount);
			if (number != null)
				app.Do("type PaymentSetValuesCellLayoutCheckNumber " + number);
			return app.Do("dialog OK");
		}

		// a cash payment of the invoice taken from its details, kept in the payments tab
		void PayInCash(string number, string amount)
		{
			OpenInvoice(number);
			app.Do("menu Payment");
			AddComponent(0, amount);
			app.Do("tap PaymentSetValuesActivityLayoutSavePayment");
			Home();
		}

		// the payments tab's Send payments, answered Yes
		string SendPayments()
		{
			Home();
			app.Do("tap Payments");
			app.Do("tap PaymentFragmentLayoutSendPayments");
			return app.Do("dialog Yes");
		}

		// every payment in the payments tab taken out, as the user deletes them one by one
		void DeletePayments()
		{
			Home();
			var screen = app.Do("tap Payments");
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
			OpenClient("Lakeside Gas");
			var screen = app.Do("menu Make order");
			Assert.StartsWith("Pretzels 3oz", screen.Split('\n').First(x => x.Contains("#0")).Trim().Substring(3));
			app.Do("tap +");
			app.Do("type qtyEntry " + qty);
			app.Do("dialog OK");
			Home();
		}

		// the orders taken and not sent go, as the transactions tab sends them
		void SendOrders()
		{
			Home();
			app.Do("tap Transactions");
			app.Do("tap button2");
			app.Do("dialog Send");
			Home();
		}

		// the contents of the zipped files the server kept of one kind, newest last
		string[] ReceivedTexts(string kind)
		{
			return app.Received(kind).OrderBy(x => x).Select(file =>
			{
				using (var zip = new ZipArchive(new MemoryStream(File.ReadAllBytes(file))))
				using (var reader = new StreamReader(zip.Entries[0].Open()))
					return reader.ReadToEnd();
			}).ToArray();
		}

		#endregion

		#region invoices

		[Fact]
		public void InvoicesTab_ListsTheServersOpenInvoicesAndTheirTotal()
		{
			Home();
			var screen = app.Do("tap Invoices");
			Assert.Contains("Corner Market | Order: A-0991 | $120.00 | 12/20/2026 | $120.00", screen);
			Assert.Contains("Corner Market | Order: A-0995 | $60.00", screen);
			Assert.Contains("Lakeside Gas | Order: A-0998 | $95.40", screen);
			Assert.Contains("Invoices pending total: $275.40", screen);
		}

		[Fact]
		public void InvoiceDetails_ShowsTheInvoicesLines()
		{
			var screen = OpenInvoice("A-0991");
			Assert.Equal("InvoiceDetailsActivity", app.Current);
			Assert.Contains("\"Corner Market\"", screen);
			Assert.Contains("Order number: A-0991", screen);
			Assert.Contains("Order total: $120.00", screen);
			Assert.Contains("Cola 12oz | Quantity: 48 | Price: $1.25 | UoM: Each | Total: $60.00", screen);
			Assert.Contains("Potato Chips 2oz | Quantity: 40 | Price: $1.50 | UoM: Each | Total: $60.00", screen);
			Home();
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
			AddComponent(0, "50");
			screen = AddComponent(1, "20", "777");
			Assert.Contains("Cash: $50.00", screen);
			Assert.Contains("Check: $20.00 #777", screen);
			Assert.Contains("Payments: $70.00", screen);
			Assert.Contains("Balance: $50.00", screen);
			app.Do("tap PaymentSetValuesActivityLayoutSavePayment");
			Assert.Equal("InvoiceDetailsActivity", app.Current);
			Home();
			screen = app.Do("tap Payments");
			Assert.Contains("Corner Market | A-0991 | Cash, Check | $70.00", screen);
			DeletePayments();
		}

		[Fact]
		public void PaymentsTab_TakesAClientsPaymentAndSendsItToTheServer()
		{
			DeletePayments();
			int sent = app.Received("payments").Length;
			var screen = app.Do("tap PaymentFragmentLayoutAddPayment");
			Assert.Equal("PaymentSelectClientActivity", app.Current);
			Assert.Contains("Corner Market", screen);
			Assert.DoesNotContain("Sunrise Deli", screen);
			app.Do("row listView " + Row(screen, "Lakeside Gas"));
			app.Do("check checkBox");
			app.Do("tap addPayment");
			AddComponent(0, "95.40");
			screen = app.Do("tap PaymentSetValuesActivityLayoutSavePayment");
			Assert.Equal("MainActivity", app.Current);
			Assert.Contains("Lakeside Gas | A-0998 | Cash | $95.40", screen);

			screen = SendPayments();
			Assert.Contains("Payments sent successfully", screen);
			Assert.Contains("PaymentFragmentLayoutList [ListView] 0 rows", screen);
			Assert.Equal(sent + 1, app.Received("payments").Length);
			var xml = ReceivedTexts("payments").Last();
			Assert.Contains("<ClientId>1003</ClientId>", xml);
			Assert.Contains("95.4", xml);
		}

		[Fact]
		public void PaymentSelectClient_SearchNarrowsTheClients()
		{
			DeletePayments();
			app.Do("tap PaymentFragmentLayoutAddPayment");
			var screen = app.Do("type searchView corn");
			Assert.Contains("#0 Corner Market", screen);
			Assert.DoesNotContain("Lakeside Gas", screen);
			Home();
		}

		// SelectInvoiceActivity from the client's details: what is still open of each invoice after the payments taken
		[Fact]
		public void SelectInvoice_ShowsWhatIsLeftAfterAPartialPaymentAndDropsAPaidInvoice()
		{
			DeletePayments();
			OpenClient("Corner Market");
			var screen = app.Do("menu Invoice");
			Assert.Equal("SelectInvoiceActivity", app.Current);
			Assert.Contains("#0 Invoice number: A-0991 | Date: 11/20/2026 | Balance: $120.00", screen);
			Assert.Contains("#1 Invoice number: A-0995 | Date: 11/27/2026 | Balance: $60.00", screen);

			app.Do("check checkBox");
			screen = app.Do("tap addPayment");
			Assert.Contains("Documents: A-0991", screen);
			AddComponent(0, "50");
			app.Do("tap PaymentSetValuesActivityLayoutSavePayment");

			OpenClient("Corner Market");
			screen = app.Do("menu Invoice");
			Assert.Contains("Invoice number: A-0991 | Date: 11/20/2026 | Balance: $70.00", screen);

			app.Do("check checkBox");
			screen = app.Do("tap addPayment");
			Assert.Contains("Open: $70.00", screen);
			AddComponent(0, "70");
			app.Do("tap PaymentSetValuesActivityLayoutSavePayment");

			OpenClient("Corner Market");
			screen = app.Do("menu Invoice");
			Assert.DoesNotContain("A-0991", screen);
			Assert.Contains("#0 Invoice number: A-0995", screen);
			DeletePayments();
		}

		[Fact]
		public void SentPayments_ShowsThePaymentsSentAndSendsThemAgain()
		{
			DeletePayments();
			PayInCash("A-0995", "25");
			SendPayments();
			Home();
			var screen = app.Do("menu Sent payments");
			Assert.Equal("SentPaymentsInPackageActivity", app.Current);
			Assert.Contains("#0 Corner Market | Cash | ( )  | $25.00", screen);
			int sent = app.Received("payments").Length;
			screen = app.Do("check checkBoxTransfer");
			Assert.Contains("#0 Corner Market | Cash | (x)  | $25.00", screen);
			app.Do("tap button2");
			screen = app.Do("dialog Yes");
			Assert.Contains("Payments sent successfully", screen);
			Assert.Equal(sent + 1, app.Received("payments").Length);
			Home();
		}

		// No screen of the app opens the list of sent payment packages: it is opened as Android opens a declared activity.
		[Fact]
		public void SentPaymentPackagesList_OpensAPackagesPayments()
		{
			DeletePayments();
			PayInCash("A-0995", "12");
			SendPayments();
			Home();
			app.Run(() =>
			{
				var main = Host.Current;
				main.StartActivity(new Intent(main, typeof(Config).Assembly.GetType("CalbeRix.SentPaymentPackagesListActivity")));
				return 0;
			});
			var screen = app.Do("screen");
			Assert.Equal("SentPaymentPackagesListActivity", app.Current);
			Assert.Contains("#0 " + DateTime.Today.ToString("M/d/yyyy"), screen);
			screen = app.Do("row 0");
			Assert.Equal("SentPaymentsInPackageActivity", app.Current);
			Assert.Contains("Corner Market | Cash | ( )  | $12.00", screen);
			Home();
		}

		#endregion

		#region transactions

		[Fact]
		public void TransactionsTab_ListsTheOrdersTakenAndSendsThem()
		{
			SendOrders();
			TakeOrder("10");
			int sent = app.Received("orders").Length;
			var screen = app.Do("tap Transactions");
			Assert.Contains("Lakeside Gas | Sales order:  | Total: $18.55", screen);
			Assert.Contains("textView3 [TextView] \"Orders: 1  Total: $18.55\"", screen);
			app.Do("tap button2");
			screen = app.Do("dialog Send");
			Assert.Contains("Result sending OK", screen);
			Assert.Contains("No orders to send", screen);
			Assert.Equal(sent + 1, app.Received("orders").Length);
		}

		[Fact]
		public void NewTransactionsFragment_SendsTheSelectedOrder()
		{
			With(() => Config.BetaFragments = true, () => Config.BetaFragments = false, () =>
			{
				SendOrders();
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
				screen = app.Do("dialog 0");
				Assert.Contains("Transactions sent", screen);
				Assert.Equal(sent + 1, app.Received("orders").Length);
				Assert.Contains("<Qty>6</Qty>", ReceivedTexts("orders").Last());
			});
		}

		[Fact]
		public void SentOrders_ShowsThePackagesTheirOrdersAndTheLines()
		{
			SendOrders();
			TakeOrder("7");
			SendOrders();
			var screen = app.Do("menu Sent orders");
			Assert.Equal("SentOrdersPackagesActivity", app.Current);
			Assert.Contains("#0 " + DateTime.Today.ToString("M/d/yyyy"), screen);
			screen = app.Do("row 0");
			Assert.Equal("SentOrdersOrdersInPackageActivity", app.Current);
			Assert.Contains("Lakeside Gas | Invoice | $12.25", screen);
			screen = app.Do("row orderList " + Row(screen, "Lakeside Gas"));
			Assert.Equal("SentOrdersOrdersListActivity", app.Current);
			Assert.Contains("\"Lakeside Gas\"", screen);
			Assert.Contains("Pretzels 3oz  7 x $1.75", screen);

			app.Do("back");
			int sent = app.Received("orders").Length;
			app.Do("tap sentPackageButton");
			screen = app.Do("dialog Yes");
			Assert.Contains("dialog \"Success\"", screen);
			Assert.Equal(sent + 1, app.Received("orders").Length);
			Home();
		}

		#endregion

		#region sales history

		// the full template's line menu: Config.GenerateProjection picks SalesHistoryActivity, else ProjectionSalesHistoryActivity
		string SalesHistoryFromFullTemplate()
		{
			OpenClient("Lakeside Gas");
			app.Do("menu Make order");
			Assert.Equal("SuperOrderTemplateActivity", app.Current);
			app.Do("tap Pretzels 3oz");
			return app.Do("dialog Product sales history");
		}

		[Fact]
		public void SalesHistory_ShowsTheClientsPastVisitsOfTheProduct()
		{
			With(() => Config.UseFullTemplate = Config.GenerateProjection = true, () => Config.UseFullTemplate = Config.GenerateProjection = false, () =>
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
			With(() => Config.UseFullTemplate = true, () => Config.UseFullTemplate = false, () =>
			{
				var screen = SalesHistoryFromFullTemplate();
				Assert.Equal("ProjectionSalesHistoryActivity", app.Current);
				Assert.Contains("Product: Pretzels 3oz", screen);
				Assert.Contains("Customer: Lakeside Gas", screen);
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
			With(() =>
			{
				Config.OrderScreen = "CategoriesActivityNewCatalog";
				Config.SalesHistoryForCredits = true;
			}, () =>
			{
				Config.OrderScreen = string.Empty;
				Config.SalesHistoryForCredits = false;
			}, () =>
			{
				OpenClient("Lakeside Gas");
				app.Do("menu Make order");
				app.Do("tap Snacks");
				app.Do("tap Pretzels 3oz");
				var screen = app.Do("dialog Sales history");
				Assert.Equal("SimpleSalesHistoryActivity", app.Current);
				Assert.Contains("productnameTextView [TextView] \"Pretzels 3oz\"", screen);
				Assert.Contains("clientnameTextView [TextView] \"Lakeside Gas\"", screen);
				Assert.Contains("#0 Tuesday, 12/1/2026 | 34 | $1.75", screen);
			});
		}

		[Fact]
		public void SalesHistoryByDepartment_OpensFromTheDepartmentsTemplate()
		{
			With(() => Config.SalesByDepartment = true, () => Config.SalesByDepartment = false, () =>
			{
				OpenClient("Sunrise Deli");
				app.Do("menu Make order");
				app.Do("tap newDepartmentTv");
				app.Do("type popup_input Bar " + Guid.NewGuid().ToString("N").Substring(0, 6));
				app.Do("dialog OK");
				app.Do("tap additemsButton");
				app.Do("tap catsButton");
				app.Do("row listView 0");
				var screen = app.Do("row 0");
				Assert.Contains("Cola 12oz | Price: $1.15", screen);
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
			Assert.Contains("The amount is invalid", screen);
			app.Do("dialog OK");
			screen = AddComponent(0, "");
			Assert.Contains("The amount is invalid", screen);
			app.Do("dialog OK");
			screen = AddComponent(0, "0");
			Assert.Contains("The amount is invalid", screen);
			app.Do("dialog OK");
			Assert.Contains("PaymentSetValuesActivityLayoutPaymentList [ListView] 0 rows", app.Screen());
			Assert.Equal(0, app.Run(() => InvoicePayment.List.Count));
			Home();
		}

		[Fact]
		public void PaymentOverTheOpenBalance_IsKeptWholeAndLeavesNothingOpen()
		{
			DeletePayments();
			OpenInvoice("A-0995");
			app.Do("menu Payment");
			var screen = AddComponent(0, "150");
			Assert.Contains("Payments: $150.00", screen);
			Assert.Contains("Balance: $0.00", screen);
			app.Do("tap PaymentSetValuesActivityLayoutSavePayment");
			Assert.Equal(150, app.Run(() => InvoicePayment.List.Single().TotalPaid));
			OpenClient("Corner Market");
			screen = app.Do("menu Invoice");
			Assert.DoesNotContain("A-0995", screen);
			DeletePayments();
		}

		[Fact]
		public void SendingPayments_WhenTheServerCantBeReached_KeepsThem()
		{
			DeletePayments();
			PayInCash("A-0995", "30");
			int port = app.Run(() => Config.Port);
			app.Run(() => Config.Port = 1);
			string screen;
			try
			{
				screen = SendPayments();
			}
			finally
			{
				app.Run(() => Config.Port = port);
			}
			Assert.Contains("Payment send failed", screen);
			Assert.Contains("Corner Market | A-0995 | Cash | $30.00", screen);
			DeletePayments();
		}

		[Fact]
		public void SentPayments_SendWithNothingSelected_AsksToSelect()
		{
			Home();
			app.Do("menu Sent payments");
			var screen = app.Do("tap button2");
			Assert.Contains("Select the payments to send", screen);
			Home();
		}

		#endregion
	}
}
