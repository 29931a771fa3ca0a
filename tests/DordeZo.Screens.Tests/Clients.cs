/*
 * Drives the app's client screens through the shared AppFixture, one device command at a time.
 * Each step checks the screen text the command answers, or the app's own objects read on its UI
 * thread through app.Run. Anything that must reach the server is checked by counting the files of
 * one kind the server replacement holds before the action, then reading the newest one after it.
 * One app and one data folder serve the whole App collection. So every client a test adds gets a
 * name no other test uses, and changed settings, tables or the route day are put back through
 * app.With or a finally.
 */
using System;
using System.IO;
using System.Linq;
using DrameTia;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;
using static DordeZo.Screens.Tests.AppFixture;

namespace DordeZo.Screens.Tests
{
	// The clients tab and what a client's details open: new and edited clients, bill-to, pictures, no service,
	// surveys, asset tracking, departments, and the time sheet of the main menu. Server data: Corner Market 1001
	// (Maria Lopez, invoices A-0991 and A-0995), Sunrise Deli 1002, Lakeside Gas 1003, Main St Pharmacy 1004,
	// Westside School 1005; salesman 1's route has Corner Market and Sunrise Deli on Tuesday, Lakeside Gas on Thursday.
	[Collection("App")]
	public class Clients
	{
		readonly AppFixture app;

		public Clients(AppFixture app)
		{
			this.app = app;
		}

		#region helpers

		// the camera's next shot: a small picture, handed to the device's camera
		void NextPhoto()
		{
			// The file goes next to the server folder, in the temp folder, under a new Guid name,
			// so no two shots share a path.
			var path = Path.Combine(app.ServerFolder, "..", Guid.NewGuid().ToString("N") + ".png");
			// An 8 by 6 solid red picture is enough for the app to list and show it.
			using (var image = new Image<Rgba32>(8, 6, new Rgba32(200, 30, 30)))
				image.SaveAsPng(path);
			app.Do("photo " + path);
		}

		/// <summary>
		/// Only the name, contact and first address line are filled, and the client starts with no
		/// location; the assert proves the save went back to the main screen.
		/// </summary>
		void AddClient(string name, string contact)
		{
			app.Home();
			app.Do("menu Add client");
			app.Do("type nameText " + name);
			app.Do("type contactText " + contact);
			app.Do("type address1Text 77 Park Ln");
			app.Do("tap btnSave");
			Assert.Equal("MainActivity", app.Current);
		}

		Client Find(string name)
		{
			// FirstOrDefault answers null for a name no client has, which the refused-client test
			// relies on.
			return app.Run(() => Client.Clients.FirstOrDefault(x => x.ClientName == name));
		}

		#endregion

		[Fact]
		public void ClientsTabShowsARouteDayAllClientsAndFindsOne()
		{
			// DayOfWeek counts from Sunday as 0, so this is the Tuesday of the current week; on a
			// Friday (5) it is today minus 5 plus 2, three days back.
			var tuesday = DateTime.Today.AddDays(-(int)DateTime.Today.DayOfWeek + 2);
			var screen = app.Home();
			// A button reading "Show route" means all clients are listed, so it is tapped to get
			// the route view before a day is picked.
			if (screen.Contains("viewButton [Button] \"Show route\""))
				app.Do("tap viewButton");
			try
			{
				app.Do("tap selectButton");
				app.Do("dialog " + tuesday.ToString("yyyy-MM-dd"));
				screen = app.Do("dialog OK");
				// On the Tuesday picked, the route rows show the two Tuesday clients, each
				// followed by its number after the bar.
				Assert.Contains("Corner Market | 1", screen);
				Assert.Contains("Sunrise Deli | 2", screen);

				// Tapping again lists every client, and the button's label turns back to "Show
				// route".
				screen = app.Do("tap viewButton");
				Assert.Contains("viewButton [Button] \"Show route\"", screen);
				foreach (var name in new[] { "Corner Market", "Lakeside Gas", "Main St Pharmacy", "Sunrise Deli", "Westside School" })
					Assert.Contains(name, screen);

				// the search box filters by name or address: "oak" is Corner Market's 12 Oak Ave
				screen = app.Do("type searchView oak");
				Assert.Contains("clientlist [ListView] 1 rows", screen);
				Assert.Contains("#0 Corner Market", screen);
				// Typing nothing empties the search box, so the search dialog that follows looks
				// through the whole list.
				app.Do("type searchView");

				app.Do("tap searchButton");
				app.Do("type pricebreak deli");
				screen = app.Do("dialog Continue");
				Assert.Contains("clientlist [ListView] 1 rows", screen);
				Assert.Contains("Sunrise Deli", app.Do("row clientlist 0"));
				Assert.Equal("ClientDetailsActivity", app.Current);
			}
			finally
			{
				// The route day is set back to today, so that later tests of the collection see
				// the day they expect.
				app.Home();
				app.Do("tap selectButton");
				app.Do("dialog " + DateTime.Today.ToString("yyyy-MM-dd"));
				app.Do("dialog OK");
			}
		}

		[Fact]
		public void ClientDetailsShowTheClientAndItsOpenInvoices()
		{
			var screen = app.OpenClient("Corner Market");
			Assert.Contains("#1 Contact: Maria Lopez", screen);
			Assert.Contains("#2 Ship to: 12 Oak Ave, Springfield", screen);
			Assert.Contains("#3 Phone number: 555-0201", screen);
			Assert.Contains("Deliver at the back door", screen);
			Assert.Contains("invoiceList [ListView] 2 rows", screen);
			Assert.Contains("A-0995 | Date: 11/27/2026 | Due date: 12/27/2026 | Amount$60.00 | Balance: $60.00", screen);
			Assert.Contains("A-0991 | Date: 11/20/2026 | Due date: 12/20/2026 | Amount$120.00 | Balance: $120.00", screen);

			// Row finds the row index of invoice A-0991 in the list, whatever order the two
			// invoices are shown in.
			app.Do("row invoiceList " + Row(screen, "A-0991"));
			Assert.Equal("InvoiceDetailsActivity", app.Current);
			app.Do("back");
			Assert.Equal("ClientDetailsActivity", app.Current);
		}

		[Fact]
		public void AddedClientIsListedAndReachesTheServerWithItsFirstVisit()
		{
			app.Home();
			app.Do("menu Add client");
			Assert.Equal("AddClientActivity", app.Current);
			app.Do("type nameText Parkview Cafe");
			app.Do("type contactText Ana Ruiz");
			app.Do("type phoneText 555-0300");
			app.Do("type emailText ana@parkview.test");
			app.Do("type address1Text 77 Park Ln");
			app.Do("type cityText Springfield");
			app.Do("type stateText IL");
			app.Do("type zipText 62701");
			app.Do("tap btnSave");
			Assert.Equal("MainActivity", app.Current);

			var screen = app.OpenClient("Parkview Cafe");
			Assert.Contains("#1 Contact: Ana Ruiz", screen);
			Assert.Contains("#2 Ship to: 77 Park Ln  Springfield IL 62701", screen);

			// the server learns of the client with the first thing sent for it, a no service here
			int sent = app.Received("orders").Length;
			app.NoService("Opens next week");
			app.SendOrders();
			Assert.Equal(sent + 1, app.Received("orders").Length);
			var text = app.LastReceived("orders", sent);
			Assert.Contains("<Name>Parkview Cafe</Name>", text);
			Assert.Contains("<ContactPhone>555-0300</ContactPhone>", text);
			Assert.Contains("<Address1>77 Park Ln</Address1>", text);
			// The email typed is not sent as a field of its own but as "email=..." inside
			// ExtraFields.
			Assert.Contains("<ExtraFields>email=ana@parkview.test</ExtraFields>", text);
			Assert.Contains("<Comments>Opens next week</Comments>", text);
		}

		[Fact]
		public void AddedClientWithATaxRateNotANumberIsAskedForIt()
		{
			app.Home();
			app.Do("menu Add client");
			app.Do("type nameText Willow Market");
			app.Do("type address1Text 9 Birch Rd");
			app.Do("check taxcheckBox");
			// "7%" is not a number and the save is refused; the client stays unsaved until a plain
			// 7 is typed.
			app.Do("type taxRateET 7%");
			Assert.Contains("Invalid Tax Rate", app.Do("tap btnSave"));
			app.Do("dialog OK");
			Assert.Equal("AddClientActivity", app.Current);
			app.Do("type taxRateET 7");
			app.Do("tap btnSave");
			Assert.Equal("MainActivity", app.Current);
			Assert.Equal(7f, Find("Willow Market").TaxRate);
		}

		[Fact]
		public void BillToAddressTakesTheShipToAndIsChangedBeforeSaving()
		{
			app.Home();
			app.Do("menu Add client");
			app.Do("type nameText Harbor Bakery");
			app.Do("type address1Text 5 Dock St");
			app.Do("type cityText Chatham");
			app.Do("type stateText IL");
			app.Do("type zipText 62629");
			app.Do("tap changeBillingBtn");
			Assert.Equal("AddClientBillToActivity", app.Current);

			// Checking the box fills the bill-to fields from the ship-to typed on the client
			// screen.
			var screen = app.Do("check checkbox");
			Assert.Contains("etAddress1 [EditText] \"5 Dock St\"", screen);
			Assert.Contains("etCity [EditText] \"Chatham\"", screen);
			app.Do("type etAddress1 PO Box 12");
			app.Do("tap save");
			Assert.Equal("AddClientActivity", app.Current);
			app.Do("tap btnSave");

			var client = Find("Harbor Bakery");
			// Addresses are kept as five bar-separated parts: the first line, an empty part, city,
			// state and zip. Only the first line differs between bill-to and ship-to.
			Assert.Equal("PO Box 12||Chatham|IL|62629", client.BillToAddress);
			Assert.Equal("5 Dock St||Chatham|IL|62629", client.ShipToAddress);
		}

		[Fact]
		public void EditedClientShowsItsNewContact()
		{
			AddClient("Lakeview Diner", "Tom Hale");
			var screen = app.OpenClient("Lakeview Diner");
			Assert.Contains("#1 Contact: Tom Hale", screen);

			app.Do("menu Edit client");
			Assert.Equal("EditClientActivity", app.Current);
			app.Do("type ContacttEditText Luis Ruiz");
			app.Do("type PhoneEditText 555-0399");
			// The edit screen's save button is named saveOrderButton; it saves the client and goes
			// back to its details.
			screen = app.Do("tap saveOrderButton");
			Assert.Equal("ClientDetailsActivity", app.Current);
			Assert.Contains("#1 Contact: Luis Ruiz", screen);
			Assert.Contains("#3 Phone number: 555-0399", screen);
		}

		// an emptied tax rate leaves the client's rate as it was and the edit is saved
		[Fact]
		public void EditedClientWithAnEmptyTaxRateIsSaved()
		{
			AddClient("Elm Pantry", "Ada Moss");
			app.OpenClient("Elm Pantry");
			app.Do("menu Edit client");
			app.Do("type ContacttEditText Ben Cole");
			app.Do("check taxableCheckBox");
			// Typing nothing empties the tax rate after the taxable box is checked.
			app.Do("type taxRateEditText");
			var screen = app.Do("tap saveOrderButton");
			Assert.Equal("ClientDetailsActivity", app.Current);
			Assert.Contains("#1 Contact: Ben Cole", screen);
		}

		[Fact]
		public void ClientPicturesAreTakenShownAndSentToTheServer()
		{
			app.OpenClient("Westside School");
			var screen = app.Do("menu Add images");
			Assert.Equal("ClientImagesActivity", app.Current);
			Assert.Contains("listView [ListView] 0 rows", screen);

			NextPhoto();
			Assert.Contains("listView [ListView] 1 rows", app.Do("tap takeImage"));
			screen = app.Do("tap imageView");
			Assert.Equal("ViewImageActivity", app.Current);
			Assert.Contains("mPhotoView [PhotoView] picture", screen);
			app.Do("back");

			int sent = app.Received("clientpictures").Length;
			app.Do("tap doneButton");
			Assert.Equal("ClientDetailsActivity", app.Current);
			Assert.Equal(sent + 1, app.Received("clientpictures").Length);
			// Single asserts the school has exactly one picture, the one just taken.
			var picture = app.Run(() => Client.Find(1005).ImageList.Single());
			var text = app.LastReceived("clientpictures", sent);
			// Text gives each zip entry as its name, a newline, then its text. So the zip holds
			// the png named after the picture and an ordersImgMap entry whose text begins with the
			// client id 1005 and the picture.
			Assert.Contains(picture + ".png", text);
			Assert.Contains("ordersImgMap\n1005," + picture, text);

			// the client's pictures come back from the server; one deleted is no longer sent
			Assert.Contains("listView [ListView] 1 rows", app.Do("menu Add images"));
			app.Do("tap deleteButton");
			Assert.Contains("listView [ListView] 0 rows", app.Do("dialog Yes"));
			app.Do("tap doneButton");
			// LastReceived with sent + 1 also asserts that a second clientpictures file arrived
			// after the deletion.
			Assert.DoesNotContain(picture, app.LastReceived("clientpictures", sent + 1));
		}

		[Fact]
		public void OrderPicturesAreTakenAndShown()
		{
			app.With(() => Config.CaptureImages = true, () => Config.CaptureImages = false, () =>
			{
				app.OpenClient("Main St Pharmacy");
				app.Do("menu Make order");
				// The order the menu just made is the last of Order.Orders; its id is kept to find
				// it again after the shot.
				var order = app.Run(() => Order.Orders.Last().OrderId);
				app.Do("menu View captured LSP images");
				Assert.Equal("ViewCapturedImagesActivity", app.Current);

				NextPhoto();
				Assert.Contains("imagelist [ListView] 1 rows", app.Do("tap takeImage"));
				var picture = app.Run(() => Order.Orders.First(x => x.OrderId == order).ImageList.Single());
				// The shot is stored as a file under the order image path, named as listed in the
				// order's ImageList.
				Assert.True(File.Exists(app.Run(() => Path.Combine(Config.OrderImageStorePath, picture))));
				Assert.Contains("mPhotoView [PhotoView] picture " + picture, app.Do("tap img"));
				app.Do("back");
				app.Do("tap doneButton");
				Assert.Equal("PreviouslyOrderedTemplateActivity", app.Current);
			});
		}

		[Fact]
		public void NoServiceWithAPictureAndAReasonIsSent()
		{
			app.With(() => Config.CaptureImages = true, () => Config.CaptureImages = false, () =>
			{
				app.OpenClient("Sunrise Deli");
				app.Do("menu No service");
				Assert.Equal("NoServiceActivity", app.Current);
				NextPhoto();
				Assert.Contains("imageList [ListView] 1 rows", app.Do("tap takeImage"));
				app.Do("type reasonText Store closed for inventory");
				var screen = app.Do("tap doneButton");
				Assert.Equal("ClientDetailsActivity", app.Current);
				Assert.Contains("Sunrise Deli | No service | Amount$0.00 | Finished", screen);

				// Both counts come before sending: the no service goes as one orders file, and its
				// picture as one orderimages file.
				int sent = app.Received("orders").Length, images = app.Received("orderimages").Length;
				app.SendOrders();
				Assert.Equal(sent + 1, app.Received("orders").Length);
				var text = app.LastReceived("orders", sent);
				Assert.Contains("<ClientID>1002</ClientID>", text);
				// The no service reaches the server as an order of OrderType 6 for client 1002.
				Assert.Contains("<OrderType>6</OrderType>", text);
				Assert.Contains("<Comments>Store closed for inventory</Comments>", text);
				Assert.Equal(images + 1, app.Received("orderimages").Length);
			});
		}

		[Fact]
		public void SurveyAnswersAreKeptOnTheOrder()
		{
			// The questions are one setting, separated by semicolons; emptying it afterwards
			// removes the survey for other tests.
			app.With(() => Config.SurveyQuestions = "Shelves clean?;Posters up?", () => Config.SurveyQuestions = string.Empty, () =>
			{
				app.OpenClient("Main St Pharmacy");
				app.Do("menu Make order");
				// The order object is kept so its ExtraFields can be read after the survey is
				// saved.
				var order = app.Run(() => Order.Orders.Last());
				var screen = app.Do("menu Take survey");
				Assert.Equal("SurveyLiteActivity", app.Current);
				// Both questions start answered No.
				Assert.Contains("#0 Shelves clean? | (x) No | ( ) Yes", screen);
				Assert.Contains("#1 Posters up? | (x) No | ( ) Yes", screen);
				app.Do("check checkBoxYes");
				app.Do("tap buttonSave");
				Assert.Equal("PreviouslyOrderedTemplateActivity", app.Current);
				// The answers are kept on the order as question and Y or N pairs, in question
				// order; only the first was changed to Yes.
				Assert.Equal("Shelves clean?;Y;Posters up?;N", app.Run(() => DataAccess.GetSingleUDF("SurveyQuestions", order.ExtraFields)));
			});
		}

		[Fact]
		public void ContainerCensusIsAskedBeforeLeavingTheOrderAndKept()
		{
			// The client's extra properties are kept before Survey=1 is added to them, so the
			// reset step can give the client back exactly what it had.
			string flags = null;
			app.With(() =>
			{
				Config.UseDisolSurvey = true;
				Config.VelbevikSurveyProducts = "101,102";
				var client = Client.Find(1004);
				flags = client.ExtraPropertiesAsString;
				client.ExtraPropertiesAsString = DataAccess.SyncSingleUDF("Survey", "1", flags);
			}, () =>
			{
				Config.UseDisolSurvey = false;
				Config.VelbevikSurveyProducts = string.Empty;
				Client.Find(1004).ExtraPropertiesAsString = flags;
			}, () =>
			{
				app.OpenClient("Main St Pharmacy");
				app.Do("menu Make order");
				var order = app.Run(() => Order.Orders.Last());
				app.Do("tap productsButton");
				app.Do("row listView 0");
				app.Do("row product_list_view " + Row(app.Screen(), "Cola 12oz"));
				app.Do("tap addToOrderButtonId");
				// Leaving an order that has a product, for a client flagged for the survey, asks
				// for the container census first.
				Assert.Contains("Debe completar una encuesta", app.Do("back"));

				app.Do("dialog Yes");
				Assert.Equal("NewCensoDeEnvasesActivity", app.Current);
				var screen = app.Do("check useVRSwitch");
				// The census lists the products of VelbevikSurveyProducts, 101 and 102, each with
				// three counts at zero.
				Assert.Contains("#0 COLA12 | Cola 12oz | 0 | 0 | 0", screen);
				Assert.Contains("#1 ORNG12 | Orange Soda 12oz | 0 | 0 | 0", screen);
				app.Do("tap fullAmount");
				// "6x" is refused with a message, and a second tap with 6 is taken.
				app.Do("type dialogEditText 6x");
				Assert.Contains("Invalid value", app.Do("dialog OK"));
				app.Do("dialog OK");
				app.Do("tap fullAmount");
				app.Do("type dialogEditText 6");
				Assert.Contains("#0 COLA12 | Cola 12oz | 6 | 0 | 0", app.Do("dialog OK"));
				app.Do("tap saveButton");
				// Each listed product is kept as its id and three counts separated by semicolons,
				// and the products are separated by a slash.
				Assert.Equal("101;6;0;0/102;0;0;0", app.Run(() => DataAccess.GetSingleUDF("CensoDeEnvases", order.ExtraFields)));

				// done once, the order is left without asking again
				app.Do("back");
				Assert.Equal("ClientDetailsActivity", app.Current);
				// The order is sent so it is not left unsent for later tests; the time sheet test
				// shows an unsent order blocks clocking out.
				app.SendOrders();
			});
		}

		// the visit's asset tracking picks the asset from the company's assets (AssetProductListActivity, searched) and counts it
		[Fact]
		public void AssetCountsOfAVisitAreKept()
		{
			// the company adds assets its clients hold, a crate and a cooler, to its products
			var products = Path.Combine(app.ServerFolder, "tables", "PRODUCTS.txt");
			// The products table is kept as it was, so the finally can write it back and sync the
			// phone without the two assets.
			var before = File.ReadAllText(products);
			File.AppendAllText(products, "901|Plastic crate|CRATE|012345000901|0|0|0|EA|0|0|1|1|5.00|0|||3\n"
				+ "902|Cooler|COOLER|012345000902|0|0|0|EA|0|0|1|1|250.00|0|||3\n");
			try
			{
				// The sync brings the two new products to the phone before the visit starts.
				app.Sync();
				app.With(() => Config.AssetTracking = true, () => Config.AssetTracking = false, () =>
				{
					app.Visit("Sunrise Deli");
					app.Do("menu Asset tracking order");
					Assert.Equal("AssetTrackingActivity", app.Current);

					// an asset found by the visit's search ("o": several products, one asset) and picked but not counted is not kept
					app.Do("tap searchButton");
					app.Do("type textBox12Number o");
					var screen = app.Do("dialog OK");
					Assert.Equal("AssetProductListActivity", app.Current);
					Assert.Contains("listView [ListView] 1 rows", screen);
					app.Do("row listView 0");
					Assert.Contains("Cooler | On hand: 0", app.Screen());
					Assert.Contains("linesTV [TextView] \"Lines: 1\"", app.Screen());
					app.Do("tap doneButton");
					Assert.Equal("BatchActivity", app.Current);
					// Picking the cooler without counting it leaves no asset tracking entry for
					// client 1002.
					Assert.False(app.Run(() => AssetTracking.List.Any(x => x.Client.ClientId == 1002)));

					app.Do("menu Asset tracking order");
					screen = app.Do("tap productButton");
					Assert.Equal("AssetProductListActivity", app.Current);
					// The product button lists only the two assets, crate and cooler.
					Assert.Contains("listView [ListView] 2 rows", screen);
					app.Do("tap searchButton");
					app.Do("type input crate");
					screen = app.Do("dialog OK");
					Assert.Contains("listView [ListView] 1 rows", screen);
					app.Do("row listView " + Row(screen, "Plastic crate"));
					Assert.Equal("AssetTrackingActivity", app.Current);

					// Each entry names a field and its value: the field is tapped, the number
					// typed and the dialog closed. The screen after the last one is kept for the
					// checks below.
					foreach (var count in new[] { "staysTV 4", "insTV 10", "outsTV 3" })
					{
						app.Do("tap " + count.Split(' ')[0]);
						app.Do("type textBox12Number " + count.Split(' ')[1]);
						screen = app.Do("dialog OK");
					}
					// The counts read 4 stays, 10 ins and 3 outs with nothing on hand. The 11 is 4
					// + 10 - 3, and its value at $5.00 each is $55.00, the total cost.
					Assert.Contains("Plastic crate | On hand: 0 | Cost: $5.00 | OH Value: $55.00 | 0 | 4 | 10 | 3 | 11 | Over / Short: 4", screen);
					Assert.Contains("totalCostTV [TextView] \"Total Cost: 55\"", screen);
					app.Do("tap doneButton");
					Assert.Equal("BatchActivity", app.Current);
					// The phone's asset_tracking.cvs separates fields with the character U+0014;
					// the one row for client 1002 and product 901 is picked.
					var kept = File.ReadAllLines(app.Run(() => Path.Combine(Config.DataPath, "asset_tracking.cvs")))
						.Select(x => x.Split('\u0014')).Single(x => x[0] == "1002" && x[2] == "901");
					// From the eighth field on, each of the three counts is followed by a 1.
					Assert.Equal(new[] { "4", "1", "10", "1", "3", "1" }, kept.Skip(7));
				});
			}
			finally
			{
				File.WriteAllText(products, before);
				app.Sync();
			}
		}

		// a client without a location (one just added) gets the phone's position from its menu (a presale company), and
		// the server gets it
		[Fact]
		public void SetLocationSendsThePhonesPositionToTheServer()
		{
			// A client added on the phone has no location yet.
			AddClient("Birch Bakery", "Liam Ortiz");
			app.With(() => Config.PreSale = true, () =>
			{
				Config.PreSale = false;
				// The device position is cleared after the job, so no later test finds one set.
				Xamarin.Essentials.Geolocation.DeviceLocation = null;
			}, () =>
			{
				app.OpenClient("Birch Bakery");
				int sent = app.Received("clientlocations").Length;
				// The location command sets the position the device reports.
				app.Do("location 39.7817 -89.6501");
				Assert.Contains("Location sent succesfully!", app.Do("menu Set location"));
				app.Do("dialog OK");
				// The server keeps the location as client id, latitude and longitude separated by
				// bars.
				Assert.Equal(Find("Birch Bakery").ClientId + "|39.7817|-89.6501", app.LastReceived("clientlocations", sent));
			});
		}

		[Fact]
		public void DepartmentsOfAClientAreAddedRenamedAndDeactivated()
		{
			app.With(() => Config.SalesByDepartment = true, () => Config.SalesByDepartment = false, () =>
			{
				app.OpenClient("Westside School");
				app.Do("menu Manage departments");
				Assert.Equal("ManageDepartmentsActivity", app.Current);
				foreach (var name in new[] { "Bakery", "Dairy" })
				{
					app.Do("tap manageDepartmentsAddDepartment");
					app.Do("type editTextDialogUserInput " + name);
					app.Do("dialog OK");
				}

				// a name the client has already is refused
				app.Do("tap manageDepartmentsAddDepartment");
				app.Do("type editTextDialogUserInput Dairy");
				Assert.Contains("Client Westside School already has a department named Dairy", app.Do("dialog OK"));
				// Closing the message leaves the dialog, and the list still has only the two
				// departments.
				var screen = app.Do("dialog OK");
				Assert.Contains("manageDepartmentsList [ListView] 2 rows", screen);

				// The switch of the first row, Bakery, asks to delete it; Yes turns the department
				// off rather than removing it.
				app.Do("check manageDepartmentStoreSwitch");
				Assert.Contains("Delete department?", app.Screen());
				app.Do("dialog Yes");
				// The first row is renamed to Bread; in the list, ( ) marks a department off and
				// (x) one on.
				app.Do("tap manageDepartmentStoreEditImg");
				app.Do("type editTextDialogUserInput Bread");
				screen = app.Do("dialog OK");
				Assert.Contains("#0 Bread | ( )", screen);
				Assert.Contains("#1 Dairy | (x)", screen);
				app.Do("tap manageDepartmentsSavebtn");
				Assert.Equal("ClientDetailsActivity", app.Current);

				// Names get " (off)" when not active and are sorted, so the check doesn't depend
				// on list order.
				var departments = app.Run(() => ClientDepartment.GetDepartmentsForClient(Client.Find(1005)).Select(x => x.Name + (x.IsActive ? "" : " (off)")).OrderBy(x => x).ToList());
				Assert.Equal(new[] { "Bread (off)", "Dairy" }, departments);
			});
		}

		[Fact]
		public void TimeSheetClocksInTakesABreakAndClocksOutOnceTheOrdersAreSent()
		{
			app.With(() => Config.TimeSheetCustomization = true, () => Config.TimeSheetCustomization = false, () =>
			{
				app.Do("menu Time sheet");
				Assert.Equal("TimeSheetActivity", app.Current);
				var screen = app.Do("tap clockIn");
				// Once clocked in, the Clock in button is disabled.
				Assert.Contains("clockIn [Button] \"Clock in\" (disabled)", screen);
				Assert.Contains("sessionInfo [TextView] \"Clock in: ", screen);
				Assert.Contains("sessionInfo [TextView] \"On break\"", app.Do("tap startBreak"));
				screen = app.Do("tap endBreak");
				// Ending the break lists it as a Break row and disables End break again.
				Assert.Contains("#0 Break | ", screen);
				Assert.Contains("endBreak [Button] \"End break\" (disabled)", screen);

				// an order not sent keeps the salesman clocked in
				app.OpenClient("Westside School");
				// The no service is an order not yet sent, which blocks clocking out.
				app.NoService("Gate locked");
				app.Do("menu Time sheet");
				Assert.Contains("toast: Clock out is disabled", app.Do("tap clockOut"));

				app.SendOrders();
				int sent = app.Received("sessions").Length;
				app.Do("menu Time sheet");
				screen = app.Do("tap clockOut");
				Assert.Contains("sessionDuration [TextView] \"Clock out: ", screen);
				// The line ending right after the label shows Clock in is no longer disabled.
				Assert.Contains("clockIn [Button] \"Clock in\"\n", screen);
				Assert.Equal(sent + 1, app.Received("sessions").Length);
				// the session's first row: id, salesman, clock in, clock out...
				Assert.NotEqual("0", app.LastReceived("sessions", sent).Split(',')[3]);
				// Clocking out clears the app's current session.
				Assert.Null(app.Run(() => Session.session));
			});
		}

		[Fact]
		public void NewClientIsRefusedWithoutANameWithAnotherClientsNameOrABadEmail()
		{
			app.Home();
			app.Do("menu Add client");
			// A blank name is refused first.
			Assert.Contains("Client name cannot be blank", app.Do("tap btnSave"));
			app.Do("dialog OK");
			// The name typed differs from Corner Market's only in case and spacing, and is still
			// taken as that client's name.
			app.Do("type nameText  corner market ");
			Assert.Contains("There is a client with same name", app.Do("tap btnSave"));
			app.Do("dialog OK");
			app.Do("type nameText Birch Books");
			app.Do("type emailText birch.books");
			Assert.Contains("Invalid Email Address Format", app.Do("tap btnSave"));
			app.Do("dialog OK");
			Assert.Equal("AddClientActivity", app.Current);
			// After the three refusals nothing was saved under the new name.
			Assert.Null(Find("Birch Books"));
		}

		[Fact]
		public void EditedClientIsRefusedWithoutANameOrWithAnotherClientsName()
		{
			AddClient("Maple Grill", "Eva Stone");
			app.OpenClient("Maple Grill");
			app.Do("menu Edit client");
			app.Do("type ClientNameEditText");
			// An emptied name is refused, and so is the name of another client.
			Assert.Contains("Provide clients name", app.Do("tap saveOrderButton"));
			app.Do("dialog OK");
			app.Do("type ClientNameEditText Sunrise Deli");
			Assert.Contains("One client exist", app.Do("tap saveOrderButton"));
			app.Do("dialog OK");
			Assert.Equal("EditClientActivity", app.Current);
			// The client is still found under its old name, so neither refused save changed it.
			Assert.NotNull(Find("Maple Grill"));
		}

		[Fact]
		public void BillToCancelledLeavesTheShipToAsBillTo()
		{
			app.Home();
			app.Do("menu Add client");
			app.Do("type nameText Cedar Florist");
			app.Do("type address1Text 9 Rose Ct");
			app.Do("tap changeBillingBtn");
			app.Do("type etAddress1 PO Box 99");
			app.Do("tap btnCancel");
			Assert.Equal("AddClientActivity", app.Current);
			app.Do("tap btnSave");
			// Cancel drops the bill-to typed; the ship-to, which has only a first line here,
			// becomes the bill-to with its other parts empty.
			Assert.Equal("9 Rose Ct||||", Find("Cedar Florist").BillToAddress);
		}

		[Fact]
		public void NoServiceNeedsAReasonAndThePictureTheCompanyAsksFor()
		{
			// without pictures: the observations are the reason, none makes no order
			app.OpenClient("Corner Market");
			int orders = app.Run(() => Order.Orders.Count);
			// Without pictures, No service opens a dialog, and accepting it with no comment is
			// refused.
			app.Do("menu No service");
			Assert.Contains("You have made no comment", app.Do("dialog Accept"));
			app.Do("dialog OK");
			Assert.Equal(orders, app.Run(() => Order.Orders.Count));

			app.With(() =>
			{
				Config.CaptureImages = true;
				Config.ImageInNoServiceMandatory = true;
			}, () =>
			{
				Config.CaptureImages = false;
				Config.ImageInNoServiceMandatory = false;
			}, () =>
			{
				app.OpenClient("Corner Market");
				app.Do("menu No service");
				// The reason is checked before the picture, so the image message only shows once a
				// reason is typed.
				Assert.Contains("Please enter the no service reason", app.Do("tap doneButton"));
				app.Do("dialog OK");
				app.Do("type reasonText Closed");
				Assert.Contains("Image required", app.Do("tap doneButton"));
				app.Do("dialog OK");
				Assert.Equal("NoServiceActivity", app.Current);

				// left before it is done, the no service is dropped
				app.Do("back");
				// Backing out of the unfinished no service leaves the order count as it was before
				// the test.
				Assert.Equal(orders, app.Run(() => Order.Orders.Count));
			});
		}

		[Fact]
		public void ClientSearchWithoutMatchSaysSoAndKeepsTheList()
		{
			app.AllClients();
			// The full list shows every client not flagged SalesmanClient; a search with no match
			// keeps all of them listed.
			int rows = app.Run(() => Client.Clients.Count(x => !x.SalesmanClient));
			app.Do("tap searchButton");
			app.Do("type pricebreak zzz");
			var screen = app.Do("dialog Continue");
			Assert.Contains("No results found", screen);
			Assert.Contains("clientlist [ListView] " + rows + " rows", screen);
			app.Do("dialog OK");
		}
	}
}
