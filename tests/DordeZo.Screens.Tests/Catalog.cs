/*
 * Screen tests of the product catalog, the category and product lists, and the add-item screens
 * reached from a new order. Each test drives the app through AppFixture's text commands: app.Do
 * performs one action and returns the resulting screen as text, which the asserts search, and
 * app.Current names the activity now shown. The class shares one running app with the other tests
 * in the App collection, so each test starts from Home or a new order and deletes any order it
 * adds lines to. Settings change only inside app.With, whose second lambda puts them back.
 */
using System;
using System.IO;
using DrameTia;
using Xunit;

namespace DordeZo.Screens.Tests
{
	// The catalog and the add-item screens: the main menu's product catalog (categories, products, a product's details
	// and picture) and, from a new order of Lakeside Gas (the first client of the day), its categories and products, and
	// the categories and add-item screens the company uses (Config.CategoriesScreen, AddItemScreen, OrderScreen, UseCatalog
	// from the server's settings).
	[Collection("App")]
	public class Catalog
	{
		readonly AppFixture app;

		/// <summary>
		/// xUnit passes in the fixture shared by the App collection.
		/// </summary>
		public Catalog(AppFixture app)
		{
			this.app = app;
		}

		// a new presale order of Lakeside Gas (the first client of the day), from its details' menu
		string NewOrder()
		{
			app.OpenClient("Lakeside Gas");
			return app.Do("menu Make order");
		}

		// the order on the screen is deleted from its menu, so no test order stays behind
		void DeleteOrder()
		{
			app.DeleteOrder();
			// Returns Home after the delete, so the next test's first command starts from the main
			// screen.
			app.Home();
		}

		[Fact]
		public void FullCategoryActivity_ListsFiltersAndSearchesProducts()
		{
			// The catalog lists categories first; typing in the search view filters them by name,
			// and "sna" leaves one row.
			app.Home();
			var screen = app.Do("menu Product catalog");
			Assert.Equal("FullCategoryActivity", app.Current);
			Assert.Contains("#0 Beverages", screen);
			Assert.Contains("#1 Snacks", screen);

			screen = app.Do("type searchView sna");
			Assert.Contains("listView [ListView] 1 rows", screen);
			Assert.Contains("#0 Snacks", screen);

			// radioButton2 switches the search to products: one match opens the product list
			// holding only that product.
			app.Do("check radioButton2");
			screen = app.Do("type searchView soda");
			Assert.Equal("FullProductListActivity", app.Current);
			Assert.Contains("listView [ListView] 1 rows", screen);
			Assert.Contains("#0 Orange Soda 12oz", screen);
			app.Home();
		}

		// a category's products in cases and each; a row opens the product's details (ProductDetailsActivity)
		[Fact]
		public void FullProductListActivity_ShowsTheCategorysProductsAndOpensOnesDetails()
		{
			app.Home();
			app.Do("menu Product catalog");
			// Row 0 is the first category. Its three products show both their case price and their
			// each price, and no snack appears.
			var screen = app.Do("row 0");
			Assert.Equal("FullProductListActivity", app.Current);
			Assert.Contains("listView [ListView] 3 rows", screen);
			Assert.Contains("#0 Cola 12oz | Price: $15.00 | Price: $1.25 | UoM: Case | UoM: Each", screen);
			Assert.Contains("Spring Water 16oz | Price: $23.76 | Price: $0.99", screen);
			Assert.DoesNotContain("Potato Chips", screen);

			// Tapping a product by name opens its details, with code, UPC and unit price.
			screen = app.Do("tap Orange Soda 12oz");
			Assert.Equal("ProductDetailsActivity", app.Current);
			Assert.Contains("ProductDetailsName [TextView] \"Orange Soda 12oz\"", screen);
			Assert.Contains("ProductDetailsCode [TextView] \"ORNG12\"", screen);
			Assert.Contains("UPC: 012345000028", screen);
			Assert.Contains("Unit price: $1.20", screen);
			app.Home();
		}

		[Fact]
		public void CategoriesActivity_FromTheOrderOpensTheProductsOfTheCategoryFound()
		{
			NewOrder();
			// From an order, the Categories button opens CategoriesActivity with the same
			// categories as the catalog.
			var screen = app.Do("tap categoriesButton");
			Assert.Equal("CategoriesActivity", app.Current);
			Assert.Contains("#0 Beverages", screen);
			Assert.Contains("#1 Snacks", screen);

			screen = app.Do("type searchView sna");
			Assert.Contains("listView [ListView] 1 rows", screen);
			// The one filtered row opens ProductListActivity with only that category's products.
			screen = app.Do("row 0");
			Assert.Equal("ProductListActivity", app.Current);
			Assert.Contains("Potato Chips 2oz", screen);
			Assert.Contains("Pretzels 3oz", screen);
			Assert.DoesNotContain("Cola", screen);
			// Two backs return through the product list and the categories to the order.
			app.Do("back");
			app.Do("back");
			app.Home();
		}

		[Fact]
		public void ProductListActivity_FromTheOrdersProductsButtonOpensTheLastLinesCategory()
		{
			NewOrder();
			app.Do("tap categoriesButton");
			// Row 1 of the categories, then its first product, added as the add-item screen
			// stands, makes the order's last line a snack.
			app.Do("row 1");
			app.Do("row 0");
			app.Do("tap addToOrderButtonId");

			// The Products button opens the category of the order's last line, here the two
			// snacks, without going through the categories.
			var screen = app.Do("tap productsButton");
			Assert.Equal("ProductListActivity", app.Current);
			Assert.Contains("product_list_view [ListView] 2 rows", screen);
			Assert.Contains("Pretzels 3oz", screen);

			// Row 1 of that list opens the add-item screen for its product.
			screen = app.Do("row 1");
			Assert.Equal("AddItemActivity", app.Current);
			Assert.Contains("productNameLabel [TextView] \"Pretzels 3oz\"", screen);
			app.Do("back");
			app.Do("back");
			DeleteOrder();
		}

		[Fact]
		public void AddItemActivity_AddsAQuantityInCasesToTheOrder()
		{
			// The body runs with CanChangeUoM on; the second lambda turns it off again.
			app.With(() => Config.CanChangeUoM = true, () => Config.CanChangeUoM = false, () =>
			{
				NewOrder();
				app.Do("tap categoriesButton");
				app.Do("row 0");
				var screen = app.Do("row 0");
				Assert.Equal("AddItemActivity", app.Current);
				Assert.Contains("priceLabel [EditText] \"1.25\"", screen);

				// Unit index 1 is Case, so the price field changes from the each price 1.25 to the
				// case price 15, and 2 cases give 2 × 15 = 30.00.
				screen = app.Do("pick uomSpinner 1");
				Assert.Contains("uomSpinner [Spinner] = \"Case\"", screen);
				Assert.Contains("priceLabel [EditText] \"15\"", screen);
				screen = app.Do("type qtyLabel 2");
				Assert.Contains("totalLabel [TextView] \"$30.00\"", screen);

				// Adding returns to the order, which shows one case line and the same subtotal.
				screen = app.Do("tap addToOrderButtonId");
				Assert.Equal("PreviouslyOrderedTemplateActivity", app.Current);
				Assert.Contains("Cola 12oz | UoM: Case | Price: $15.00", screen);
				Assert.Contains("subtotalValue [TextView] \"Subtotal: $30.00\"", screen);
				DeleteOrder();
			});
		}

		// the company's add-item screen: a product of Beverages, quantity 3 (and the unit where the screen asks), back in the order
		string AddWith(string screenName, string quantityField, string addButton, params string[] before)
		{
			// The screen is captured inside the body, so the order's screen can be returned after
			// the order itself has been deleted.
			string screen = null;
			app.With(() => Config.AddItemScreen = screenName, () => Config.AddItemScreen = string.Empty, () =>
			{
				NewOrder();
				app.Do("tap categoriesButton");
				app.Do("row 0");
				app.Do("row 0");
				Assert.Equal(screenName, app.Current);
				// Extra commands run on the add-item screen before the quantity is typed, such as
				// picking the unit or marking the item free.
				foreach (var command in before)
					app.Do(command);
				// Every caller adds 3; the subtotals in the asserts follow from that.
				app.Do("type " + quantityField + " 3");
				screen = app.Do("tap " + addButton);
				Assert.Equal("PreviouslyOrderedTemplateActivity", app.Current);
				DeleteOrder();
			});
			return screen;
		}

		[Fact]
		public void TommyAddItemActivity_AddsCasesAtTheCasePrice()
		{
			// 3 cases at 15.00 is 45.00.
			var screen = AddWith("TommyAddItemActivity", "addItemActivityLayout_qtyLabel", "addItemActivityLayout_addToOrderButton", "pick addItemActivityLayout_uOfM 1");
			Assert.Contains("Cola 12oz | UoM: Case | Price: $15.00", screen);
			Assert.Contains("Subtotal: $45.00", screen);
		}

		[Fact]
		public void TommyAddItemActivity_AddsAFreeItemAtNoCharge()
		{
			string screen = null;
			// With AllowFreeItems on, the free-item tap makes the 3 units a line at 0.00.
			app.With(() => Config.AllowFreeItems = true, () => Config.AllowFreeItems = false, () =>
				screen = AddWith("TommyAddItemActivity", "addItemActivityLayout_qtyLabel", "addItemActivityLayout_addToOrderButton", "tap addItemActivityLayout_freeItemButton"));
			Assert.Contains("Cola 12oz | UoM: Each | Price: $0.00", screen);
		}

		// with the prices shown with their tax, a free item is still added at no charge
		[Fact]
		public void AddItemActivity_ShowingPricesWithTaxAddsAFreeItemAtNoCharge()
		{
			string screen = null;
			// A chained assignment sets both settings together and clears both together.
			app.With(() => Config.AllowFreeItems = Config.DisplayTaxOnCatalogAndPrint = true, () => Config.AllowFreeItems = Config.DisplayTaxOnCatalogAndPrint = false, () =>
				screen = AddWith("AddItemActivity", "qtyLabel", "addToOrderButtonId", "check freeItemCheckBoxId"));
			Assert.Contains("Cola 12oz | UoM: Each | Price: $0.00", screen);
		}

		[Fact]
		public void BrivovexAddItemActivity_AddsUnitsPricedByTheirWeight()
		{
			// 3 units at 0.50 is 1.50.
			var screen = AddWith("BrivovexAddItemActivity", "qtyET", "addItemButton");
			Assert.Contains("Cola 12oz | UoM: Each | Price: $0.50", screen);
			Assert.Contains("Subtotal: $1.50", screen);
		}

		[Fact]
		public void LorsaNexAddItemActivity_AddsTheQuantityToTheOrder()
		{
			// 3 units at 1.25 is 3.75.
			var screen = AddWith("LorsaNexAddItemActivity", "qtyLabel", "addToOrderButton");
			Assert.Contains("Cola 12oz | UoM: Each | Price: $1.25", screen);
			Assert.Contains("Subtotal: $3.75", screen);
		}

		// Quavania sells from the truck only; a credit (returned goods) takes no truck stock
		[Fact]
		public void QuavaniaAddItemActivity_AddsAReturnedItemToTheCredit()
		{
			// The credit is opened from the client's menu, not through NewOrder; its own
			// categories button and two dialog answers lead to the add-item screen.
			app.With(() => Config.AddItemScreen = "QuavaniaAddItemActivity", () => Config.AddItemScreen = string.Empty, () =>
			{
				app.OpenClient("Lakeside Gas");
				app.Do("menu Credit");
				app.Do("tap categoriesBtn");
				app.Do("row 0");
				app.Do("row 0");
				app.Do("dialog 1");
				app.Do("dialog OK");
				Assert.Equal("QuavaniaAddItemActivity", app.Current);
				app.Do("type quantityEditText 3");
				var screen = app.Do("tap addToOrderButton");
				Assert.Equal("CreditSectionActivity", app.Current);
				// The returned line carries the negative current price, and the credit's total is
				// negative as well.
				Assert.Contains("Cola 12oz | I return as saleable | Current price: -$1.25", screen);
				Assert.Contains("Total: -$3.97", screen);
				// DeleteOrder is given the answer "Yes" for this screen's delete.
				app.DeleteOrder("Yes");
			});
		}

		// the advanced template's categories (AdvancedCategoriesActivity), filtered; the category's catalog adds units
		[Fact]
		public void AdvancedCatalogActivity_AddsUnitsOfAFoundCategorysProductToTheOrder()
		{
			// OrderScreen chooses the template that the new order opens in.
			app.With(() => Config.OrderScreen = "AdvancedTemplateActivity", () => Config.OrderScreen = string.Empty, () =>
			{
				NewOrder();
				Assert.Equal("AdvancedTemplateActivity", app.Current);
				var screen = app.Do("tap addSalesButton");
				Assert.Equal("AdvancedCategoriesActivity", app.Current);
				Assert.Contains("#0 Beverages", screen);
				Assert.Contains("#1 Snacks", screen);

				// inCategories makes the search filter categories, so "bev" leaves one row.
				app.Do("check inCategories");
				screen = app.Do("type searchView bev");
				Assert.Contains("listview [ListView] 1 rows", screen);
				screen = app.Do("tap Beverages");
				Assert.Equal("AdvancedCatalogActivity", app.Current);
				Assert.Contains("#0 Cola 12oz | OH: 500 Each | UoM: Each", screen);

				// Two taps of the increment button give a quantity of 2, and 2 × 1.25 = 2.50.
				app.Do("tap incButton");
				screen = app.Do("tap incButton");
				Assert.Contains("itemsTotalTV [TextView] \"Qty: 2\"", screen);
				Assert.Contains("subtotalTV [TextView] \"Subtotal: $2.50\"", screen);

				// Done returns to the template with the line at quantity 2.
				screen = app.Do("tap doneButton");
				Assert.Equal("AdvancedTemplateActivity", app.Current);
				Assert.Contains("Cola 12oz | OH: 500 Each | UoM: Each | Price: $1.25 | 2", screen);
				DeleteOrder();
			});
		}

		[Fact]
		public void ProductCatalogActivity_FromAScanInTheOrderSetsTheScannedProductsQuantity()
		{
			app.With(() => Config.UseCatalog = true, () => Config.UseCatalog = false, () =>
			{
				NewOrder();
				// With UseCatalog on, a scan in the order opens the catalog on the scanned
				// product.
				var screen = app.Do("scan 012345000028");
				Assert.Equal("ProductCatalogActivity", app.Current);
				Assert.Contains("#0 Orange Soda 12oz  On hand: 400  $1.20", screen);

				app.Do("row 0");
				// The row's dialog takes the quantity: 4 at 1.20 is 4.80.
				app.Do("type EditText 4");
				screen = app.Do("dialog OK");
				Assert.Contains("Orange Soda 12oz  On hand: 400  $1.20  Qty: 4", screen);

				screen = app.Do("tap ProductCatalogImageActivityLayoutAdd");
				Assert.Equal("PreviouslyOrderedTemplateActivity", app.Current);
				Assert.Contains("Orange Soda 12oz | UoM: Each | Price: $1.20", screen);
				Assert.Contains("Subtotal: $4.80", screen);
				DeleteOrder();
			});
		}

		// the company's categories screen (Config.CategoriesScreen) opens from the order's Categories button
		void FromTheOrdersCategories(string screenName, Action<string> job)
		{
			// Sets the company's categories screen, opens it from a new order and hands its text
			// to job; the second lambda clears the setting again.
			app.With(() => Config.CategoriesScreen = screenName, () => Config.CategoriesScreen = string.Empty, () =>
			{
				NewOrder();
				var screen = app.Do("tap categoriesButton");
				Assert.Equal(screenName, app.Current);
				job(screen);
			});
		}

		[Fact]
		public void CategoriesActivityNewSimple_OpensTheProductsOfTheCategoryFound()
		{
			FromTheOrdersCategories("CategoriesActivityNewSimple", screen =>
			{
				Assert.Contains("#0 Beverages", screen);
				app.Do("type SearchbBarCategories sna");
				screen = app.Do("row 0");
				Assert.Equal("ProductListActivity", app.Current);
				Assert.Contains("Potato Chips 2oz", screen);
			});
		}

		[Fact]
		public void CategoriesActivityNewCatalog_OpensTheProductsOfTheCategoryFound()
		{
			FromTheOrdersCategories("CategoriesActivityNewCatalog", screen =>
			{
				Assert.Contains("#1 Snacks", screen);
				app.Do("type searchView sna");
				screen = app.Do("row 0");
				Assert.Equal("ProductListActivity", app.Current);
				Assert.Contains("Pretzels 3oz", screen);
			});
		}

		// the rules and branches the jobs rest on

		[Fact]
		public void SearchingProductsFromTheCategoriesFindsNoneOneOrSeveral()
		{
			// inProducts switches the categories search to products; what happens next depends on
			// how many products match.
			NewOrder();
			app.Do("tap categoriesButton");
			app.Do("check inProducts");

			// No match shows a "Not found" dialog and stays on the screen.
			var screen = app.Do("type searchView xyz");
			Assert.Contains("dialog \"Not found\"", screen);
			app.Do("dialog OK");

			// Exactly one match opens the add-item screen for it directly.
			screen = app.Do("type searchView chips");
			Assert.Equal("AddItemActivity", app.Current);
			Assert.Contains("productNameLabel [TextView] \"Potato Chips 2oz\"", screen);
			app.Do("back");

			// Several matches open the product list with all of them, here both 12oz products.
			screen = app.Do("type searchView 12oz");
			Assert.Equal("ProductListActivity", app.Current);
			Assert.Contains("product_list_view [ListView] 2 rows", screen);
			Assert.Contains("Cola 12oz", screen);
			Assert.Contains("Orange Soda 12oz", screen);
			app.Do("back");
			app.Do("back");
			app.Home();
		}

		[Fact]
		public void AddItemRefusesNoQuantityAndPastTheCreditLimitAndAddsToTheSameLine()
		{
			NewOrder();
			app.Do("tap categoriesButton");
			app.Do("row 0");
			app.Do("row 0");

			// A quantity of 0 is refused before any credit check.
			app.Do("type qtyLabel 0");
			Assert.Contains("The quantity cannot be 0", app.Do("tap addToOrderButtonId"));
			app.Do("dialog OK");

			// Lakeside Gas owes $95.40 of its $1,000.00 limit: 900 more at $1.25 is $220.40 too much
			app.Do("type qtyLabel 900");
			Assert.Contains("Over the credit limit by $220.40", app.Do("tap addToOrderButtonId"));
			app.Do("dialog OK");

			// First 2 are added, then 3 more of the same product. Answering No to the
			// repeated-product question keeps a single line, now 2 + 3 = 5 at 1.25 = 6.25.
			app.Do("type qtyLabel 2");
			app.Do("tap addToOrderButtonId");
			app.Do("tap categoriesButton");
			app.Do("row 0");
			app.Do("row 0");
			app.Do("type qtyLabel 3");
			Assert.Contains("dialog \"Repeated product\"", app.Do("tap addToOrderButtonId"));
			var screen = app.Do("dialog No");
			Assert.Equal("PreviouslyOrderedTemplateActivity", app.Current);
			Assert.Contains("linesNumber [TextView] \"Lines: 1\"", screen);
			Assert.Contains("qty [TextView] \"Qty: 5\"", screen);
			Assert.Contains("Subtotal: $6.25", screen);
			DeleteOrder();
		}

		[Fact]
		public void ProductCatalogTakesOnlyNumbersChangesTheLineAndRemovesItAtZero()
		{
			app.With(() => Config.UseCatalog = true, () => Config.UseCatalog = false, () =>
			{
				NewOrder();
				app.Do("scan 012345000028");
				app.Do("row 0");
				// Letters are refused with "Only numbers".
				app.Do("type EditText abc");
				Assert.Contains("Only numbers", app.Do("dialog OK"));
				app.Do("dialog OK");

				app.Do("row 0");
				app.Do("type EditText 4");
				app.Do("dialog OK");
				app.Do("row 0");
				// Reopening the row shows the quantity already set, and the new value replaces it:
				// the result is 6, not 4 + 6.
				Assert.Contains("[EditText] \"4\"", app.Screen());
				app.Do("type EditText 6");
				Assert.Contains("Orange Soda 12oz  On hand: 400  $1.20  Qty: 6", app.Do("dialog OK"));

				app.Do("row 0");
				// A quantity of 0 takes the product off the catalog, and adding then leaves the
				// order with no lines.
				app.Do("type EditText 0");
				var screen = app.Do("dialog OK");
				Assert.DoesNotContain("Qty:", screen);
				screen = app.Do("tap ProductCatalogImageActivityLayoutAdd");
				Assert.Contains("linesNumber [TextView] \"Lines: 0\"", screen);
				app.Do("back");
			});
		}

		// the picture the server sent shows from the catalog's row; the server's pictures as they are now: a picture it
		// no longer has is gone from the phone
		[Fact]
		public void ProductImageActivity_ShowsThePictureTheServerHasNow()
		{
			// The server's picture folder. Renaming 101.png to 201.png makes the server's set of
			// pictures change between two updates.
			var folder = Path.Combine(app.ServerFolder, "product_images");
			app.Home();
			app.Do("menu Update product images");
			app.Do("dialog OK");
			File.Move(Path.Combine(folder, "101.png"), Path.Combine(folder, "201.png"));
			try
			{
				app.Do("menu Update product images");
				app.Do("dialog OK");
				Assert.Null(app.Run(() => ProductImage.GetProductImage(101)));

				app.Do("menu Product catalog");
				app.Do("row 1");
				// Row 1 of the catalog opens its product, and tapping the image shows the renamed
				// file.
				var screen = app.Do("tap imageView");
				Assert.Equal("ProductImageActivity", app.Current);
				Assert.Contains("photo [PhotoView] picture 201.png", screen);
			}
			finally
			{
				// The finally block puts the server's file back and updates again, so later tests
				// see the original pictures even when an assert fails.
				File.Move(Path.Combine(folder, "201.png"), Path.Combine(folder, "101.png"));
				app.Home();
				app.Do("menu Update product images");
				app.Do("dialog OK");
			}
		}

		// the company names its add-item screen in the settings the server sends at sync
		[Fact]
		public void TheAddItemScreenComesFromTheServersSettings()
		{
			var settings = Path.Combine(app.ServerFolder, "settings.txt");
			// The settings file is read first so it can be written back unchanged.
			var before = File.ReadAllText(settings);
			// There is no setter here because the setting arrives through the sync; the second
			// lambda still clears it afterwards.
			app.With(() => { }, () => Config.AddItemScreen = string.Empty, () =>
			{
				File.AppendAllText(settings, "AddItemScreen=LorsaNexAddItemActivity\n");
				try
				{
					app.Sync();
				}
				finally
				{
					// The file is restored in a finally right after the sync, so a failing sync
					// cannot leave the extra line for later tests; the app keeps the value it has
					// already taken.
					File.WriteAllText(settings, before);
				}
				NewOrder();
				app.Do("tap categoriesButton");
				app.Do("row 0");
				app.Do("row 0");
				Assert.Equal("LorsaNexAddItemActivity", app.Current);
			});
		}
	}
}
