using System;
using System.Linq;
using System.Text.RegularExpressions;
using DrameTia;
using Xunit;

namespace DordeZo.Screens.Tests
{
	// Consignment and par levels, as salesman 1 does them from a client's details and the end of day. The company turns
	// them on in its ConfigSettings (set here as the server sends them, put back after each test). Server data: Main St
	// Pharmacy keeps Cola 24 (1.25) and Chips 12 (1.50) in consignment; Westside School keeps Chips 10 (1.35) and has
	// the daily par levels Cola 12 and Pretzels 6 every day, with a history for Cola (11/23 and 11/30) and Cola's
	// warranty is 12 (adjustment=101, time=12).
	[Collection("App")]
	public class Consignment : IDisposable
	{
		/// <summary>
		/// The names are separated by spaces. Dispose turns every one of them off, whichever a test
		/// turned on.
		/// </summary>
		const string Settings = "UseFullConsignment PreSaleConsigment UseConsignmentLot UseBattery ParInConsignment Consignment ClientDailyPL SetParLevel";

		readonly AppFixture app;

		public Consignment(AppFixture app)
		{
			this.app = app;
		}

		// the settings and the server's consignment put back; a visit left open (a failed test) is voided and clocked out so
		// the next test can go home
		public void Dispose()
		{
			// The settings go off first, then the server's tables go back to the usual data.
			Company(Settings, false);
			app.RestoreServerTables();
			// At most 10 steps, so a screen that won't leave can't loop forever. On the full
			// consignment screen the order is deleted through its menu rather than left with back.
			for (int i = 0; i < 10 && app.Current != "BatchActivity" && app.Current != "MainActivity"; i++)
				app.Run(() => app.Phone.Do(app.Phone.Current.GetType().Name == "FullConsignmentActivity" ? "menu Delete" : "back"));
			// This answers the last step's confirmation, if one is shown.
			app.Run(() => app.Phone.Do("dialog Yes"));
			// A clock out button without "(disabled)" ends the line right after its text.
			// Otherwise orders are still on the phone and are voided first.
			if (app.Current == "BatchActivity" && !app.Screen().Contains("clockOutButton [Button] \"Clock out\"\n"))
			{
				// The row count comes from the list's header, "ordersList [ListView] n rows".
				int rows = int.Parse(Regex.Match(app.Screen(), @"ordersList \[ListView\] (\d+) rows").Groups[1].Value);
				for (int i = 0; i < rows; i++)
					app.Run(() => app.Phone.Do("check itemCheckBox#" + i));
				app.Run(() => app.Phone.Do("tap voidButton"));
				app.Run(() => app.Phone.Do("dialog Yes"));
			}
			if (app.Current == "BatchActivity")
			{
				app.Run(() => app.Phone.Do("tap clockOutButton"));
				app.Run(() => app.Phone.Do("dialog Yes"));
			}
			app.Home();
		}

		#region helpers

		// the company's settings as the server's ConfigSettings send them
		void Company(string names, bool on = true)
		{
			// Each name becomes "name=True" or "name=False". For example, "Consignment
			// ClientDailyPL" gives "Consignment=True" and "ClientDailyPL=True", one per line.
			var lines = names.Split(' ').Select(x => x + "=" + on);
			app.Run(() =>
			{
				Config.SetConfigSettings(string.Join("\n", lines), true);
				return 0;
			});
		}

		// the screen's line that shows the text, without the currency sign
		static string Line(string screen, string text)
		{
			// Takes the first line holding the text, with trailing blanks trimmed and '$' and '¤'
			// removed, so "$1.25" compares as "1.25". It throws when no line holds the text.
			return Regex.Replace(screen.Split('\n').First(x => x.Contains(text)).TrimEnd(), @"[$\u00a4]", "");
		}

		// the presale consignment of Main St Pharmacy, on the full consignment screen
		string OpenFullConsignment(string settings)
		{
			Company("UseFullConsignment PreSaleConsigment " + settings);
			app.OpenClient("Main St Pharmacy");
			var screen = app.Do("menu Consignment");
			Assert.Equal("FullConsignmentActivity", app.Current);
			return screen;
		}

		// what the server got last of one kind, its fields apart by |
		string Last(string kind, int before)
		{
			return app.LastReceived(kind, before).Replace('\u0014', '|');
		}

		#endregion

		#region one test per screen

		[Fact]
		public void FullConsignmentCountsSetsTheNewConsignmentAndSendsIt()
		{
			int before = app.Received("orders").Length;
			var screen = OpenFullConsignment("");
			Assert.EndsWith("| Price: 1.25 | Current: 1.25 | Sold | Picked | 24 | + | + | 0 | 0", Line(screen, "Cola 12oz"));
			// 36 is Cola 24 plus Chips 12.
			Assert.Contains("Left qty: 36", screen);
			app.Do("tap countedCons");
			app.Do("type dialogEditText 20");
			screen = app.Do("dialog OK");
			// old 24, new 24, counted 20, picked 4, sold 4
			Assert.EndsWith("| 24 | 24 | 20 | 4 | 4", Line(screen, "Cola 12oz"));
			Assert.Contains("Lines floating: 4", screen);
			Assert.EndsWith("Total cost: 5.35\"", Line(screen, "Total cost"));
			app.Do("tap newCons");
			app.Do("dialog Remove from consignment");
			app.Do("type dialogEditText 30");
			screen = app.Do("dialog OK");
			// A new consignment of 30 against 20 counted picks 10.
			Assert.EndsWith("| 24 | 30 | 20 | 10 | 4", Line(screen, "Cola 12oz"));
			// 42 is the new Cola 30 plus Chips 12.
			Assert.Contains("Left qty: 42", screen);
			app.Do("menu Done");
			Assert.Contains("Orders uploaded successfully", app.Do("dialog Yes"));
			app.Do("dialog OK");
			var sent = Last("orders", before);
			Assert.Contains("<ConsignmentCounted>20</ConsignmentCounted>", sent);
			Assert.Contains("<ConsignmentNew>30</ConsignmentNew>", sent);
			// Once sent, the presale consignment no longer stays on the phone.
			Assert.False(app.Run(() => Order.Orders.Any(x => x.OrderType == OrderType.Consignment && x.Client.ClientId == 1004 && x.AsPresale)));
		}

		[Fact]
		public void ConsignmentCountsTheClientsStockOnAVisit()
		{
			Company("Consignment");
			app.Visit("Main St Pharmacy");
			var screen = app.Do("menu Consignment order");
			Assert.Equal("ConsignmentActivity", app.Current);
			// 36 is Cola 24 plus Chips 12.
			Assert.Contains("Consignment: 36", screen);
			app.Do("tap ConsignmentItemInternState4EditText");
			app.Do("type 0 20");
			screen = app.Do("dialog OK");
			// old 24, sold 4, picked 0, counted 20
			Assert.EndsWith("| Cost: 1.25 | 24 | 4 | 0 | 20", Line(screen, "Cola 12oz"));
			Assert.Contains("Items market: 4", screen);
			Assert.EndsWith("Total equals: 5.35\"", Line(screen, "Total equals"));
			screen = app.Do("tap ConsignmentOrderctivityLayoutDone");
			Assert.EndsWith("Consignment x 5.35", Line(screen, "Consignment x"));
			app.CloseVisit();
		}

		[Fact]
		public void ConsignmentByLotCountsEachLot()
		{
			OpenFullConsignment("UseConsignmentLot");
			var screen = app.Do("tap countedtext");
			Assert.Equal("ConsignmentByLotActivty", app.Current);
			app.Do("tap addButton");
			app.Do("type value1 15");
			app.Do("type value2 L100");
			app.Do("dialog OK");
			app.Do("tap addButton");
			app.Do("type value1 3");
			app.Do("type value2 L200");
			screen = app.Do("dialog OK");
			// 18 is 15 + 3.
			Assert.Contains("operationValue [TextView] \"18\"", screen);
			Assert.Contains("#1 3 | L200", screen);
			screen = app.Do("tap saveButton");
			Assert.Equal("FullConsignmentActivity", app.Current);
			// old 24, new 18, counted 18, sold 6
			Assert.EndsWith("| 24 | 18 | 18 | 6 | 0", Line(screen, "Cola 12oz"));
			// The lots are kept as "lot:qty" pairs joined by commas.
			Assert.Equal("L100:15,L200:3", app.Run(() => OrderDetail.GetConsLotsAsString(Order.Orders.Single(x => x.OrderType == OrderType.Consignment
				&& x.Client.ClientId == 1004 && x.AsPresale).Details.First(x => x.Product.ProductId == 101).ConsignmentCountedLots)));
			app.DeleteOrder("Yes");
		}

		// leaving the lots with back asks to save them, and Yes keeps them on the line
		[Fact]
		public void ConsignmentByLotAsksToSaveTheLotsOnBack()
		{
			OpenFullConsignment("UseConsignmentLot");
			app.Do("tap countedtext");
			app.Do("tap addButton");
			app.Do("type value1 15");
			app.Do("type value2 L100");
			app.Do("dialog OK");
			app.Do("back");
			Assert.Equal("ConsignmentByLotActivty", app.Current);
			var screen = app.Do("dialog Yes");
			Assert.Equal("FullConsignmentActivity", app.Current);
			// old 24, new 15, counted 15, sold 9
			Assert.EndsWith("| 24 | 15 | 15 | 9 | 0", Line(screen, "Cola 12oz"));
			app.DeleteOrder("Yes");
		}

		[Fact]
		public void ConsAdjustmentKeepsTheWarrantyOfEachAdjustedItem()
		{
			OpenFullConsignment("UseBattery");
			app.Do("tap buttonMoreDetailsLine");
			app.Do("dialog Adjust");
			app.Do("dialog OK");
			app.Do("type 0 2");
			var screen = app.Do("dialog OK");
			Assert.Equal("ConsAdjustmentActivity", app.Current);
			// 12 is Cola's warranty time from the server.
			Assert.Contains("toLoadCurrencyLabel [TextView] \"12\"", screen);
			// Adjusting 2 gives one row per adjusted item.
			Assert.Contains("adjListView [ListView] 2 rows", screen);
			app.Do("type adjustNumericUpDown 1");
			app.Do("tap adjItemButton");
			app.Do("type 0 6");
			app.Do("dialog Update");
			screen = app.Do("tap doneButton");
			Assert.Equal("FullConsignmentActivity", app.Current);
			// the adjusted line counts as counted in full
			Assert.EndsWith("| 24 | 0 | 0 | + | 24", Line(screen, "Cola 12oz"));
			Assert.Equal("6", app.Run(() => DataAccess.GetSingleUDF("adjustedQty", Order.Orders.Single(x => x.OrderType == OrderType.Consignment
				&& x.Client.ClientId == 1004 && x.AsPresale).Details.First(x => x.Product.ProductId == 101).ExtraFields)));
			app.DeleteOrder("Yes");
		}

		[Fact]
		public void ClientDailyParLevelCountsSetsTheParAndSellsTheDifference()
		{
			app.HaveStock();
			Company("ClientDailyPL");
			app.Visit("Westside School");
			var screen = app.Do("menu Par order");
			Assert.Equal("ClientDailyParLevelActivity", app.Current);
			Assert.Contains("Lines: 2", screen);
			Assert.EndsWith("| 12 | 12 | + | 0 | 0", Line(screen, "Cola 12oz"));
			app.Do("tap countedBt");
			app.Do("type 0 5");
			screen = app.Do("dialog Accept");
			// par 12, new par 12, counted 5: sold 7
			Assert.EndsWith("| 12 | 12 | 5 | 7 | 0", Line(screen, "Cola 12oz"));
			app.Do("tap newBt");
			app.Do("type 12 15");
			screen = app.Do("dialog Accept");
			// Raising the new par to 15 against 5 counted makes 10.
			Assert.EndsWith("| 12 | 15 | 5 | 10 | 0", Line(screen, "Cola 12oz"));
			Assert.Contains("Sold qty: 10", screen);
			screen = app.Do("tap doneButton");
			// 10 sold × 1.25 = 12.50.
			Assert.Contains("Invoice x 12.50", Line(screen, "Invoice x"));
			// The par of today's weekday is the one the visit changed.
			var par = app.Run(() => ClientDailyParLevel.List.First(x => x.ClientId == 1005 && x.ProductId == 101 && x.MatchDayOfWeek(DateTime.Now.DayOfWeek)));
			Assert.Equal(15, par.NewQty);
			Assert.Equal(10, par.Sold);
			app.CloseVisit();
		}

		[Fact]
		public void ClientDailyPLHistoryShowsTheProductsPastVisits()
		{
			Company("ClientDailyPL");
			app.Visit("Westside School");
			var screen = app.Do("menu Par order");
			screen = app.Do("row listView " + AppFixture.Row(screen, "Cola 12oz"));
			Assert.Equal("ClientDailyPLHistoryActivity", app.Current);
			Assert.Contains("productName [TextView] \"Cola 12oz\"", screen);
			Assert.Contains("clientName [TextView] \"Westside School\"", screen);
			// the latest first: day, old par, new par, counted, sold, credit
			Assert.Contains("#0 Monday, 11/30/2026 | 12 | 14 | 2 | 10 | 0", screen);
			Assert.Contains("#1 Monday, 11/23/2026 | 12 | 12 | 4 | 8 | 0", screen);
			Assert.DoesNotContain("newParButton", screen);
			app.Do("back");
			app.Do("back");
		}

		[Fact]
		public void SetParLevelAtTheEndOfTheDayIsSentWithIt()
		{
			int before = app.Received("parlevels").Length;
			Company("SetParLevel");
			app.OpenEndOfDay();
			var screen = app.Do("tap loadParLevelButton");
			Assert.Equal("SetParLevelActivity", app.Current);
			screen = app.Do("tap active_button");
			Assert.Contains("#0 Cola 12oz | 0 | On hand:", screen);
			app.Do("tap detailsText");
			app.Do("type 0 40");
			screen = app.Do("dialog Save");
			Assert.Contains("#0 Cola 12oz | 40 |", screen);
			app.Do("tap save_button");
			screen = app.Do("dialog Yes");
			Assert.DoesNotContain("save_button", screen);
			Assert.Equal(40, app.Run(() => ParLevel.List.Single(x => x.Product.ProductId == 101).Qty));
			app.Do("back");
			app.EndTheDay();
			// Par levels go up as "productId|qty".
			Assert.Contains("101|40", Last("parlevels", before));
		}

		#endregion

		#region the rules the jobs rest on

		// leaving the consignment with nothing set throws the order away; the counted quantity must be a number, and a
		// count over the old consignment sells nothing and says by how much
		[Fact]
		public void FullConsignmentCountingRules()
		{
			OpenFullConsignment("");
			app.Do("back");
			Assert.Equal("ClientDetailsActivity", app.Current);
			// Leaving with nothing set keeps no order.
			Assert.False(app.Run(() => Order.Orders.Any(x => x.OrderType == OrderType.Consignment && x.Client.ClientId == 1004 && x.AsPresale)));

			OpenFullConsignment("");
			app.Do("tap countedCons");
			app.Do("type dialogEditText many");
			var screen = app.Do("dialog OK");
			Assert.Contains("Invalid consignment", screen);
			app.Do("dialog OK");
			app.Do("tap countedCons");
			app.Do("type dialogEditText 26");
			screen = app.Do("dialog OK");
			Assert.Contains("Cola 12oz is over the consignment by 2", screen);
			app.Do("dialog OK");
			// old 24, new 24, counted 26: nothing sold, 2 to pay back
			Assert.EndsWith("| Sold | Payment | 24 | 24 | 26 | 2 | 0", Line(screen, "Cola 12oz"));
			app.DeleteOrder("Yes");
		}

		// a new consignment over what the warehouse has is cut to the warehouse, on top of the client's old consignment
		[Fact]
		public void FullConsignmentNewOverTheWarehouseKeepsTheOldConsignment()
		{
			app.With(() => Config.CheckInventoryInPreSale = true, () => Config.CheckInventoryInPreSale = false, () =>
			{
				OpenFullConsignment("");
				app.Do("tap newCons");
				app.Do("dialog Remove from consignment");
				app.Do("type dialogEditText 600");
				Assert.Contains("Not enough inventory", app.Do("dialog OK"));
				var screen = app.Do("dialog OK");
				// old 24, warehouse 500: new 524, picked 500
				Assert.EndsWith("| 24 | 524 | + | 500 | 0", Line(screen, "Cola 12oz"));
				app.DeleteOrder("Yes");
			});
		}

		// the visit's count can't be over the old consignment nor be no number
		[Fact]
		public void ConsignmentCountRefusesMoreThanTheOldConsignment()
		{
			Company("Consignment");
			app.Visit("Westside School");
			app.Do("menu Consignment order");
			app.Do("tap ConsignmentItemInternState4EditText");
			// 11 is over Westside School's old Chips consignment of 10.
			app.Do("type 0 11");
			var screen = app.Do("dialog OK");
			Assert.Contains("Greater than old consignment", screen);
			app.Do("dialog OK");
			app.Do("tap ConsignmentItemInternState4EditText");
			app.Do("type 0 x");
			Assert.Contains("Invalid quantity", app.Do("dialog OK"));
			app.Do("dialog OK");
			screen = app.Do("tap ConsignmentOrderctivityLayoutDone");
			// Done with no valid count makes no order.
			Assert.Contains("ordersList [ListView] 0 rows", screen);
		}

		// with par in consignment the client's pars of today come as lines of their own beside the consignment; a counted
		// par sells par - counted, which the total follows, and sending sends the pars as pars and the consignment left
		[Fact]
		public void ParInConsignmentSellsTheParsAndSendsThem()
		{
			int pars = app.Received("dailyparlevels").Length;
			int consignments = app.Received("consignments").Length;
			Company("UseFullConsignment PreSaleConsigment ParInConsignment");
			app.OpenClient("Westside School");
			var screen = app.Do("menu Pickup");
			Assert.Equal("FullConsignmentActivity", app.Current);
			Assert.EndsWith("| Price: 1.75 | Par level | Consig. | Returned | 6 | + | + | 0 | 0", Line(screen, "Pretzels 3oz"));
			Assert.EndsWith("| Price: 1.35 | Suggested price: 1.35 | Consigned | Stock | Count | Assign | Picked | 10 | + | + | 0 | 0", Line(screen, "Potato Chips 2oz"));
			Assert.Contains("Left qty: 10", screen);
			// 18 is the two pars, Cola 12 and Pretzels 6. The 10 above is the Chips consignment.
			Assert.Contains("Left: 18", screen);
			app.Do("tap button2#" + AppFixture.Row(screen, "Pretzels 3oz"));
			app.Do("type consCountTxt 2");
			screen = app.Do("dialog OK");
			// 6 - 2 = 4 sold.
			Assert.EndsWith("| 6 | 6 | 2 | 4 | 0", Line(screen, "Pretzels 3oz"));
			// 4 × 1.75 = 7.00.
			Assert.EndsWith("Total cost: 7.00\"", Line(screen, "Total cost"));
			app.Do("menu Done");
			Assert.Contains("Orders uploaded successfully", app.Do("dialog Yes"));
			app.Do("dialog OK");
			Assert.Contains("|1005|202|", Last("dailyparlevels", pars));
			// The consignment left goes up as "client|product|qty|price".
			Assert.Equal("1005|201|10|1.35", Last("consignments", consignments).Trim());
			Assert.False(app.Run(() => Order.Orders.Any(x => x.OrderType == OrderType.Consignment && x.Client.ClientId == 1005)));
		}

		// a par kicked out before it is counted is a sale of what the count leaves sold, not a credit of it
		[Fact]
		public void ParInConsignmentKickedOutThenCountedSellsWhatWasSold()
		{
			int before = app.Received("orders").Length;
			Company("UseFullConsignment PreSaleConsigment ParInConsignment");
			app.OpenClient("Westside School");
			var screen = app.Do("menu Pickup");
			app.Do("tap button4#" + AppFixture.Row(screen, "Pretzels 3oz"));
			app.Do("type editText1 1");
			app.Do("dialog Accept");
			app.Do("tap button2#" + AppFixture.Row(screen, "Pretzels 3oz"));
			app.Do("type consCountTxt 2");
			screen = app.Do("dialog OK");
			// The last column is the one kicked out.
			Assert.EndsWith("| 6 | 6 | 2 | 4 | 1", Line(screen, "Pretzels 3oz"));
			app.Do("menu Done");
			app.Do("dialog Yes");
			app.Do("dialog OK");
			// The lazy match stops at the first detail end after product 202, so only the pretzels
			// line is checked.
			var line = Regex.Match(app.LastReceived("orders", before), "<ProductID>202</ProductID>.*?</OrderDetail>").Value;
			Assert.Contains("<Qty>4</Qty>", line);
			Assert.Contains("<Damaged>false</Damaged>", line);
			Assert.Contains("<IsCredit>false</IsCredit>", line);
		}

		// a warranty past the product's time is refused, and every adjusted item needs its warranty
		[Fact]
		public void ConsAdjustmentWarrantyRules()
		{
			OpenFullConsignment("UseBattery");
			app.Do("tap buttonMoreDetailsLine");
			app.Do("dialog Adjust");
			app.Do("dialog OK");
			app.Do("type 0 1");
			app.Do("dialog OK");
			app.Do("tap adjItemButton");
			// 13 is past the 12 of Cola's warranty.
			app.Do("type 0 13");
			var screen = app.Do("dialog Update");
			Assert.Contains("Past the warranty: it is 12 at most", screen);
			app.Do("dialog OK");
			screen = app.Do("tap doneButton");
			Assert.Contains("Enter the warranty of every adjusted item", screen);
			app.Do("dialog OK");
			Assert.Equal("ConsAdjustmentActivity", app.Current);
			app.Do("tap adjItemButton");
			app.Do("type 0 12");
			app.Do("dialog Update");
			app.Do("tap doneButton");
			app.DeleteOrder("Yes");
		}

		#endregion
	}
}
