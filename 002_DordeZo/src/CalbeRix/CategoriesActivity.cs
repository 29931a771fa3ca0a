/*
 * Shows the categories an order may draw products from as a filterable, two-level expandable list,
 * and sends the user on to product lists, catalogs, item entry or template screens. OnCreate reads
 * the order id and flags from the launching intent, finds the order, and builds the list with
 * FillCategoryList. That method narrows the categories by credit, inventory and client-category
 * rules, then groups subcategories under their top-level parents. OnResume rebuilds the list each
 * time, applying the name filter typed into the search view. Choosing a category (header, sublist
 * row or list item) or scanning a barcode starts the next activity with the same order id and
 * flags. OnStart and the Back key add and remove an ActivityState record keyed by this class's
 * full name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Animation;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Views.Animations;
using Android.Widget;
using DrameTia;
using static Android.Views.ViewGroup;

namespace CalbeRix
{
	/// <summary>
	/// SingleTop means an intent sent while this activity is already on top goes to OnNewIntent of
	/// that instance, which treats it as scan data, instead of creating a second copy.
	/// </summary>
	[Activity(Label = "@string/categories", MainLauncher = false, LaunchMode = LaunchMode.SingleTop)]
	[IntentFilter(new[] { "elmetro.categories" }, Categories = new[] { Intent.CategoryDefault })]
	public class CategoriesActivity : ElmetroScannerActivity
	{
		// Action passed to FindScannedProduct in handleDecodeData; it is the same action the
		// intent filter above declares.
		private const string ourIntentAction = "elmetro.categories";

		// Extra keys read in OnCreate and forwarded to the screens opened from here; orderId,
		// asCreditItem and asReturnItem are also written into the saved ActivityState.
		public const string orderIdIntent = "orderId";
		// productIdIntent and itemTypeIntent are only put on the intent built in
		// GoToGroupedItemTemplate.
		private const string productIdIntent = "productIdIntent";
		private const string itemTypeIntent = "itemTypeIntent";
		public const string asCreditItemIntent = "asCreditItem";
		public const string asReturnItemIntent = "asReturnItem";
		public const string consignmentCountingIntent = "consignmentCountingIntent";
		public const string hiddenItemIntent = "hiddenItemIntent";
		public const string adjustmentItemIntent = "adjustmentItemIntent";

		ListView listView;
		SearchView searchView;
		ListAdapter adapter;
		// _categories is the flat filtered list, subcategories included; categoryList holds only
		// top-level items with their children attached, and both are rebuilt on every refresh.
		List<Category> _categories;
		List<CategoryItem> categoryList;

		int orderId;

		bool asCreditItem;
		bool asReturnItem;
		bool consignmentCounting;
		// Read only when Config.HiddenItemCustomization is on; in HandleScannedProduct a value of
		// 1 in either one skips creating a par level.
		int hiddenItem;
		int adjustmentItem;

		Order order;

		// Category name filter applied by RefreshListView; both sides are lowercased when
		// compared, so the stored case does not matter.
		string templateCriteria = string.Empty;

		// Uppercase filter set by the SearchButton_Click dialog; when it is non-empty,
		// ListViewClickHandler maps the clicked position into a list filtered the same way.
		string _searchCriteria;

		RadioButton inCategories;
		RadioButton inProducts;

		public override bool OnKeyDown(Keycode keyCode, KeyEvent e)
		{
			// Leaving with Back drops this screen's saved state, so the record does not outlive
			// the screen.
			if (keyCode == Keycode.Back)
			{
				var state = ActivityState.GetState(this.GetType().FullName);
				if (state != null)
					ActivityState.RemoveState(state);
			}

			return base.OnKeyDown(keyCode, e);
		}

		protected override void OnStart()
		{
			base.OnStart();

			// A state is added only if none exists for this type, so a later OnStart keeps the
			// values recorded first; OnCreate has already parsed orderId and the flags by now.
			var state = ActivityState.GetState(this.GetType().FullName);
			if (state == null)
			{
				state = new ActivityState();
				state.ActivityType = this.GetType().FullName;
				state.State[orderIdIntent] = orderId.ToString(System.Globalization.CultureInfo.InvariantCulture);
				state.State[asCreditItemIntent] = asCreditItem ? "1" : "0";
				state.State[asReturnItemIntent] = asReturnItem ? "1" : "0";
				ActivityState.AddState(state);
			}
		}

		protected override void OnResume()
		{
			base.OnResume();

			// The list is rebuilt on every resume, so inventory-based filtering uses current data
			// after returning from the screens opened here.
			RefreshListView();

			LoadNextActivity();
		}

		protected override void OnCreate(Bundle bundle)
		{
			base.OnCreate(bundle);

			// Expanded lives on the shared Category objects and forces a sublist open in GetView,
			// so clearing it makes a fresh screen start with every group collapsed.
			DrameTia.Category.ClearExpandedStatus();

			orderId = 0;
			// Each extra is read as a string and converted with Convert.ToInt32, so both "1" and 1
			// work; for example asCreditItem "1" gives 1 > 0, which is true, while a non-numeric
			// value throws.
			if (Intent.Extras != null && Intent.Extras.Get(orderIdIntent) != null)
				orderId = Convert.ToInt32(Intent.Extras.Get(orderIdIntent).ToString());

			if (Intent.Extras != null && Intent.Extras.Get(asCreditItemIntent) != null)
				asCreditItem = Convert.ToInt32(Intent.Extras.Get(asCreditItemIntent).ToString()) > 0;

			if (Intent.Extras != null && Intent.Extras.Get(consignmentCountingIntent) != null)
				consignmentCounting = Convert.ToInt32(Intent.Extras.Get(consignmentCountingIntent).ToString()) > 0;

			// asReturnItem is honoured only when return invoices are enabled; otherwise it stays
			// false.
			if (DrameTia.Config.UseReturnInvoice)
			{
				if (Intent.Extras != null && Intent.Extras.Get(asReturnItemIntent) != null)
					asReturnItem = Convert.ToInt32(Intent.Extras.Get(asReturnItemIntent).ToString()) > 0;
			}

			if (DrameTia.Config.HiddenItemCustomization && Intent.Extras != null && Intent.Extras.Get(hiddenItemIntent) != null)
				hiddenItem = Convert.ToInt32(Intent.Extras.Get(hiddenItemIntent).ToString());

			if (DrameTia.Config.HiddenItemCustomization && Intent.Extras != null && Intent.Extras.Get(adjustmentItemIntent) != null)
				adjustmentItem = Convert.ToInt32(Intent.Extras.Get(adjustmentItemIntent).ToString());

			SetContentView (Resource.Layout.CategoryListView);

			listView = FindViewById<ListView>(Resource.Id.listView);
			searchView = FindViewById<SearchView>(Resource.Id.searchView);
			inCategories = FindViewById<RadioButton>(Resource.Id.inCategories);
			inProducts = FindViewById<RadioButton>(Resource.Id.inProducts);
			// Toggling inCategories clears the name filter and rebuilds the list.
			inCategories.CheckedChange += InCategories_CheckedChange;

			searchView.QueryTextChange += SearchBar_QueryTextChange;
			searchView.QueryTextSubmit += SearchView_QueryTextSubmit;

			//orderId is sent by intent
			order = DrameTia.Order.Orders.FirstOrDefault (x => x.OrderId == orderId);

			// With no matching order (orderId stays 0 when the extra is absent), the screen logs
			// and goes back before any list or adapter is built.
			if (order == null) {
				var msg = "Not found intent for CategoriesActivity";
				DrameTia.Logger.CreateLog (msg);

				GoBackToMainActivity ();
				return;
			}

			FillCategoryList ();

			adapter = new ListAdapter (this, categoryList);
			listView.Adapter = adapter;

			listView.ItemClick += ListViewClickHandler;

			Intent.Dispose();
		}

		private void InCategories_CheckedChange(object sender, Android.Widget.CompoundButton.CheckedChangeEventArgs e)
		{
			templateCriteria = string.Empty;
			RefreshListView();
		}

		private void SearchView_QueryTextSubmit(object sender, Android.Widget.SearchView.QueryTextSubmitEventArgs e)
		{
			// In products mode the query searches products. With no match a dialog is shown, with
			// one the item screen opens directly, and with several a product list opens using the
			// query as its search.
			if (inProducts.Checked)
			{
				// The query is lowercased and then matched against lowercased names or raw UPCs;
				// for example "Cola" becomes "cola" and matches "Diet Cola".
				var tempSearch = e.Query.ToLower();
				IEnumerable<Product> list = Product.Products;
				// Clients with a category search only that category's product set instead of every
				// product.
				if (order.Client.CategoryId != 0) {
					list = ClientCategoryProducts.Find (order.Client.CategoryId).Products;
				}
				// Products with CategoryId 0 are excluded, so they are never offered from this
				// search.
				var products = list.Where(x=>(x.Name.ToLowerInvariant().IndexOf(tempSearch) != -1 || x.Upc.Contains(tempSearch)) && x.CategoryId != 0);
				if (products.Count() == 0)
				{
					this.DisplayDialog(GetString(Resource.String.notfound), GetString(Resource.String.upc_not_found));
				}
				else if (products.Count() == 1)
				{
					Type type;
					// With catalog and per-UoM display both on, even a single match opens the
					// product list so the user can pick a unit.
					if (Config.UseCatalog && Config.ShowProductsPerUoM)
					{
						var intent = new Intent (this, DrameTia.DataAccess.ActivityProvider.CreateActivity ("ProductListActivity").GetType ());

						intent.PutExtra (orderIdIntent, order.OrderId);
						intent.PutExtra ("productSearch", tempSearch);
						intent.PutExtra ("comingFromSearch", "yes"); //true

						StartActivity (intent);
						return;
					}

					type = DrameTia.DataAccess.ActivityProvider.CreateActivity("AddItemActivity").GetType();
					
					using (var x = new Intent(this, type))
					{
						x.PutExtra("productId", products.ElementAt(0).ProductId);
						x.PutExtra(orderIdIntent, order.OrderId);
						StartActivity (x);
					}
				}
				else
				{
					var intent = new Intent (this, DrameTia.DataAccess.ActivityProvider.CreateActivity ("ProductListActivity").GetType ());

					intent.PutExtra (orderIdIntent, order.OrderId);
					intent.PutExtra ("productSearch", tempSearch);
					intent.PutExtra ("comingFromSearch", "yes"); //true

					StartActivity (intent);
					return;
				}
			}
			else
			{
				// In categories mode, submit only stores the criteria; the list was already
				// refreshed by the text-change handler as the user typed.
				templateCriteria = e.Query.ToLower();
			}
		}

		void SearchBar_QueryTextChange(object sender, SearchView.QueryTextChangeEventArgs e)
		{
			// In products mode, typing does nothing until the query is submitted.
			if (inProducts.Checked)
				return;

			try
			{
				templateCriteria = e.NewText;
				RefreshListView();
			}
			catch { }
		}

		private void FillCategoryList()
		{
			// Credit items use all categories, or, when OnlyKitInCredit applies to a regular
			// order, only those holding the order's kit products, each added once.
			if (asCreditItem)
			{
				if (Config.OnlyKitInCredit && order.OrderType == OrderType.Order)
				{
					_categories = new List<Category>();
					var list = Product.GetProductsKit(order);
					foreach (var prod in list)
					{
						if (!_categories.Any(x => x.CategoryId == prod.CategoryId))
						{
							var category = Category.Find(prod.CategoryId);

							if (category != null)
								_categories.Add(category);
						}
					}
				}
				else
				{
					_categories = Category.Categories;
				}
			}
			else
			{
				// Non-credit orders that track inventory, cannot go below 0 and are not presales
				// show only categories with inventory, but only for non-par-level Order or
				// Consignment orders.
				if (!order.AsPresale && Config.TrackInventory && !Config.CanGoBelow0)
				{
					if ((order.OrderType == OrderType.Order || order.OrderType == OrderType.Consignment) && !order.IsParLevel)
					{
						_categories = Category.CategoriesWithInventory();
					}
					else
					{
						_categories = Category.Categories;
					}
				}
				else
				{
					_categories = Category.Categories;
				}
			}
						
			// For Order or Consignment orders whose client has a category, only categories
			// containing at least one product from that client category are kept.
			if ((order.OrderType == OrderType.Order || order.OrderType == OrderType.Consignment) && order.Client.CategoryId > 0)
			{
				List<int> categoryProducts = null;
				if ((order.OrderType == OrderType.Order && !order.IsParLevel) || order.OrderType == OrderType.Consignment)
				{
					if (Config.TrackInventory && !Config.CanGoBelow0)
					{
						// When stock limits apply, a product counts only if it is non-inventory or
						// has positive inventory; otherwise every product in the client category
						// counts.
						if (Config.CheckInventoryInPreSale || !order.AsPresale)
						{
							categoryProducts = ClientCategoryProducts.Find(order.Client.CategoryId).Products.Where(x => x.ProductType == ProductType.NonInventory || x.GetInventory(order.AsPresale, true) > 0).Select(x => x.CategoryId).Distinct().ToList();
						}
						else 
						{
							categoryProducts = ClientCategoryProducts.Find(order.Client.CategoryId).Products.Select(x => x.CategoryId).Distinct().ToList();
						}
					}
					else
					{
						categoryProducts = ClientCategoryProducts.Find(order.Client.CategoryId).Products.Select(x => x.CategoryId).Distinct().ToList();
					}
				}
				else
				{
					categoryProducts = ClientCategoryProducts.Find(order.Client.CategoryId).Products.Select(x => x.CategoryId).Distinct().ToList();
				}

				// The kept list preserves the order of _categories; for example ids [1,3,5,7] with
				// product categories {3,7} give [3,7].
				List<Category> categoriesToKeep = new List<Category>();
				foreach (var item in _categories)
				{
					if (categoryProducts.Contains(item.CategoryId))
					{
						categoriesToKeep.Add(item);
					}
				}

				_categories = categoriesToKeep;
			}

			// Top-level categories become list items. A subcategory is attached only if its parent
			// is a surviving top-level item, so children of a filtered-out parent, and deeper
			// levels, are dropped.
			categoryList = new List<CategoryItem> ();
			foreach (var item in _categories.Where(x=>x.ParentCategoryId == 0)) {
				categoryList.Add (new CategoryItem () { Category = item });
			}

			foreach (var item in _categories.Where(x=>x.ParentCategoryId > 0)) {
				var parentCategory = categoryList.FirstOrDefault (x => x.Category.CategoryId == item.ParentCategoryId);
				if (parentCategory != null) {
					parentCategory.Subcategories.Add (item);
				}
			}

			// Only top-level items are sorted by name; subcategories keep the order they have in
			// _categories.
			categoryList = categoryList.OrderBy (x => x.Category.Name).ToList ();
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();

			// The click handler is detached before the view is disposed and the references are
			// cleared.
			if (listView != null)
			{
				listView.ItemClick -= ListViewClickHandler;
				listView.Dispose();
			}
			listView = null;

			if (adapter != null)
			{
				adapter.Dispose();
			}
			adapter = null;

			GC.Collect();
		}

		public void RefreshListView()
		{
			// categoryList is emptied and then rebuilt from scratch, and a new adapter replaces
			// the old one.
			categoryList.Clear();
			FillCategoryList();

			if (!string.IsNullOrEmpty(templateCriteria))
			{
				// Only top-level names are matched, and a kept parent keeps all its children; for
				// example "bev" keeps "Beverages" and its subcategories but hides a "Beverage
				// Cans" row filed under "Drinks".
				categoryList = categoryList.Where(x => x.Category.Name.ToLowerInvariant().Contains(templateCriteria.ToLowerInvariant())).ToList();
			}

			adapter = new ListAdapter(this, categoryList);
			listView.Adapter = adapter;
		}

		void ListViewClickHandler (object sender, AdapterView.ItemClickEventArgs e)
		{
			RecordGAEvent ("Category selected row");

			Category category;
			// Without a search criteria the position indexes categoryList directly; with one, it
			// indexes _categories filtered by uppercase name.
			if (string.IsNullOrEmpty(_searchCriteria))
			{
				category = categoryList[e.Position].Category;
			}
			else
			{
				var tempList = _categories.Where(x => x.Name.ToUpper().Contains(_searchCriteria)).ToList();
				category = tempList[e.Position];
			}

			Intent intent;
			// Par-level, consignment or full-template orders use ProductListActivity, load orders
			// use the catalog, and others use whatever the activity provider creates for
			// "ProductListActivity".
			if (order.IsParLevel || order.OrderType == OrderType.Consignment || Config.UseFullTemplate)
				intent = new Intent(this, typeof(ProductListActivity));
			else if (order.OrderType == OrderType.Load)
				intent = new Intent(this, typeof(ProductCatalogActivity));
			else
				intent = new Intent(this, DrameTia.DataAccess.ActivityProvider.CreateActivity("ProductListActivity").GetType());		

			intent.PutExtra ("CategoryId", category.CategoryId);
			intent.PutExtra (orderIdIntent, orderId);
			// The flags are forwarded as "1"/"0" strings so the next screen receives the same mode
			// this one was opened in.
			intent.PutExtra(asCreditItemIntent, asCreditItem ? "1" : "0");
			intent.PutExtra(consignmentCountingIntent, consignmentCounting ? "1" : "0");
			intent.PutExtra(asReturnItemIntent, asReturnItem ? "1" : "0");
			if (Config.HiddenItemCustomization)
			{
				intent.PutExtra(hiddenItemIntent, hiddenItem);
				intent.PutExtra(adjustmentItemIntent, adjustmentItem);
			}
			StartActivity (intent);
		}

		void handleDecodeData (Intent i)
		{
			// The base-class lookup resolves the product from the intent using this screen's
			// action and order.
			var product = this.FindScannedProduct(ourIntentAction, i,order);

			HandleScannedProduct(product);
		}

		protected override void OnNewIntent(Intent intent)
		{
			handleDecodeData(intent);

			intent.Dispose();
		}

		public override void OnDecodeData(object sender, EventArgs e)
		{
			// The barcode arrives as the sender string, and the work is moved to the UI thread
			// because it shows dialogs and starts activities.
			RunOnUiThread(() =>
			{
				var barcode = (string)sender;

				// The scanner is marked busy during the lookup and released on both the success
				// and exception paths.
				SetScannerWorking();

				try
				{
					var productList = this.FindScannedProducts(barcode, order);
					if (productList != null && productList.Count > 0)
					{
						// A single null entry starts nothing; the code only releases the scanner.
						if (productList.Count == 1 && productList[0] != null)
							this.HandleScannedProduct(productList[0]);
						else if (productList.Count > 1)
						{
							// Several matches open a list searched by the barcode with isUPC set.
							// Load orders use the catalog, par-level or full-consignment orders
							// use ProductListActivity, and others use the provider's type.
							var intent = new Intent(this, DrameTia.DataAccess.ActivityProvider.CreateActivity("ProductListActivity").GetType());

							if (order.OrderType == OrderType.Load)
							{
								intent = new Intent(this, typeof(ProductCatalogActivity));
							}
							else if (order.IsParLevel || (order.OrderType == OrderType.Consignment && Config.UseFullConsignment))
							{
								intent = new Intent(this, typeof(ProductListActivity));
							}

							intent.PutExtra(orderIdIntent, order.OrderId);
							intent.PutExtra("productSearch", barcode);
							intent.PutExtra("comingFromSearch", "yes"); //true
							intent.PutExtra("isUPC", 1);
							intent.PutExtra(asCreditItemIntent, asCreditItem ? 1 : 0);

							if (Config.HiddenItemCustomization)
							{
								intent.PutExtra(hiddenItemIntent, hiddenItem);
								intent.PutExtra(adjustmentItemIntent, adjustmentItem);
							}

							this.StartActivity(intent);
						}
					}
					else
						this.DisplayDialog(GetString(Resource.String.notfound), GetString(Resource.String.upc_not_found));

					ReleaseScanner();
				}
				catch (Exception ex)
				{
					Logger.CreateLog(ex);
					TrackError(ex);
					ReleaseScanner();
				}
			});
		}

		void HandleScannedProduct(Product product)
		{
			// A null product is ignored. Otherwise the branches below are tried in order, and the
			// first that applies starts its screen and returns.
			if (product != null)
			{
				Type type = DrameTia.DataAccess.ActivityProvider.CreateActivity("AddItemActivity").GetType();

				if (order.OrderType == OrderType.Load)
				{
					var intent = new Intent(this, typeof(ProductCatalogActivity));

					intent.PutExtra(orderIdIntent, order.OrderId);
					intent.PutExtra("productSearch", product.Upc);
					intent.PutExtra("comingFromSearch", "yes"); //true
					intent.PutExtra("fromScannerIdIntent", product.ProductId);
					intent.PutExtra("isUPC", 1);

					StartActivity(intent);
					return;
				}

				if (order.IsParLevel)
				{
					// A new par level with quantity 0 is created unless the screen was opened for
					// hidden or adjustment items.
					if (hiddenItem != 1 && adjustmentItem != 1)
					{
						ClientDailyParLevel.CreateNewParLevel(order.Client, product, 0, order.DepartmentUniqueId);		
					}

					var parLevelActivityType = typeof(ClientDailyParLevelActivity);
					if (Config.SalesByDepartment)
						parLevelActivityType = typeof(TemplateByDepartmentActivity);

					Intent intent = new Intent(this, parLevelActivityType);
					// Saved states are trimmed back to the par-level screen, matching the ClearTop
					// flag that brings that screen forward.
					ActivityState.RemoveStatesUntilGetType(parLevelActivityType.FullName);

					intent.AddFlags(ActivityFlags.ClearTop);
					intent.PutExtra(orderIdIntent, order.OrderId);
					intent.PutExtra ("lastProduct", product.ProductId);
					if (Config.HiddenItemCustomization) {
						intent.PutExtra(hiddenItemIntent, hiddenItem);
						intent.PutExtra(adjustmentItemIntent, adjustmentItem);
					}
					StartActivity(intent);

					return;
				}

				if (order.OrderType == OrderType.Consignment && Config.UseFullConsignment)
				{
					var activityType = typeof(FullConsignmentActivity);

					UtilAdd.AddNewLineInConsignment(this, product, order, activityType);
					return;
					
				}

				if (Config.ItemGroupedTemplate)
				{
					if ((order.OrderType == OrderType.Order || order.OrderType == OrderType.Bill || order.OrderType == OrderType.Credit || order.OrderType == OrderType.Return) && (product.SoldByWeight || product.UseLotAsReference || product.UseLot))
					{
						if (asCreditItem)
						{
							SelectCreditTypeForGroupedTemplate(product);
						}
						else
						{
							GoToGroupedItemTemplate(product);
						}
						return;
					}
				}

				if (Config.UseCatalog)
				{
					var productCatalog = typeof(ProductCatalogActivity);
					Intent intent = new Intent(this, productCatalog);
					intent.PutExtra(orderIdIntent, order.OrderId);
					intent.PutExtra("productSearch", product.Upc);
					intent.PutExtra("comingFromSearch","yes"); //true
					intent.PutExtra("fromScannerIdIntent", product.ProductId);
					intent.PutExtra("isUPC",1);
					if (asCreditItem)
					{
						intent.PutExtra(asCreditItemIntent, "1");
					}

					StartActivity(intent);
					return;
				}

				if (asCreditItem)
				{
					var alert = new AlertDialog.Builder(this);

					alert.SetTitle(GetString(Resource.String.CreditTypeAlert));

					string[] items = new string[] { GetString(Resource.String.CreditTypeGood), GetString(Resource.String.CreditTypeDamaged) };
					// Good is preselected at index 0, and the chosen index plus one becomes
					// creditTypeId, so Good gives 1 and Damaged gives 2.
					int which = 0;

					alert.SetSingleChoiceItems(items, which, (sender1, e1) => { which = e1.Which; });

					alert.SetPositiveButton(GetString(Resource.String.ok), (sender1, e1) =>
					{
						if (which > -1)
						{
							using (Intent intent = new Intent(this, type))
							{
								intent.PutExtra(orderIdIntent, orderId);
								intent.PutExtra("productId", product.ProductId);
								intent.PutExtra("fromScannerIdIntent", product.ProductId);
								intent.PutExtra(asCreditItemIntent, "1");
								intent.PutExtra("creditTypeId", which + 1);

								StartActivity(intent);
							}
						}
					});

					alert.SetNegativeButton(GetString(Resource.String.cancel), (b, c) => { return; });

					AlertDialog dialog = alert.Create();

					alert.SetCancelable(false);

					dialog.Show();
					return;
				}

				using (Intent intent = new Intent(this, type))
				{
					intent.PutExtra(orderIdIntent, orderId);
					intent.PutExtra("productId", product.ProductId);
					StartActivity(intent);
				}
			}
		}

		private void SelectCreditTypeForGroupedTemplate(Product selectedProduct)
		{
			// A configured default credit type skips the dialog; "dump", in any case, counts as
			// damaged.
			if(!string.IsNullOrEmpty(Config.DefaultCreditDetType))
			{
				GoToGroupedItemTemplate(selectedProduct, Config.DefaultCreditDetType.ToLower() == "dump");
				return;
			}

			var alert = new AlertDialog.Builder(this);

			alert.SetTitle(GetString(Resource.String.CreditTypeAlert));

			string[] items = new string[] { GetString(Resource.String.CreditTypeGood), GetString(Resource.String.CreditTypeDamaged) };
			int which = 0;

			alert.SetSingleChoiceItems(items, which, (sender1, e1) => { which = e1.Which; });

			alert.SetPositiveButton(GetString(Resource.String.ok), (sender1, e1) =>
			{
				if (which > -1)
				{
					// Index 1, Damaged, is passed as damaged = true.
					GoToGroupedItemTemplate(selectedProduct, which == 1);
				}
			});

			alert.SetNegativeButton(GetString(Resource.String.cancel), (b, c) => { return; });

			AlertDialog dialog = alert.Create();

			alert.SetCancelable(false);

			dialog.Show();
		}

		private void GoToGroupedItemTemplate(Product product, bool damaged = false)
		{
			// Saved states are trimmed back to the order or credit template screen before it is
			// reached with ClearTop.
			if (!asCreditItem)
			{
				ActivityState.RemoveStatesUntilGetType(typeof(NewOrderTemplateActivity).FullName);
			}
			else
			{
				ActivityState.RemoveStatesUntilGetType(typeof(NewCreditTemplateActivity).FullName);
			}

			var intent = new Intent(this, typeof(NewOrdertemplateDetailsActivity));

			intent.AddFlags(ActivityFlags.ClearTop);
			intent.PutExtra(orderIdIntent, order.OrderId);
			intent.PutExtra(productIdIntent, product.ProductId);
			// itemType is 0 for non-credit, 1 for damaged credit and 2 for good credit; for
			// example a good credit item gives asCreditItem true and damaged false, so 2.
			intent.PutExtra(itemTypeIntent, asCreditItem ? (damaged ? 1 : 2) : 0);
			intent.PutExtra("fromCreditTemplateIntent", asCreditItem ? "1" : "0");

			StartActivity(intent);
		}

		void SearchButton_Click(object sender, EventArgs e)
		{
			RecordGAEvent ("Categories SearchClicked button");
			LayoutInflater layoutInflater = LayoutInflater.From (this);
			View promptView = layoutInflater.Inflate (Resource.Layout.InputDialog, null);

			AlertDialog.Builder alertDialogBuilder = new AlertDialog.Builder (this);
			alertDialogBuilder.SetView (promptView);

			var tempTitle = promptView.FindViewById<TextView>(Resource.Id.titleTextView);
			tempTitle.Text = GetString (Resource.String.what_category);

			var userInput = promptView.FindViewById<EditText> (Resource.Id.editText);
			userInput.Text = "";
			userInput.SetLines(1);
			userInput.SetMinLines(1);
			userInput.SetMaxLines(1);

			alertDialogBuilder.SetCancelable (false);

			// OK uppercases the input and shows only top-level categories whose uppercase name
			// contains it; empty input shows the full list again.
			alertDialogBuilder.SetPositiveButton (GetString(Resource.String.ok), (sender1, e1) => {
				// Return input text to activity
				_searchCriteria = userInput.Text.ToUpperInvariant ();

				List<CategoryItem> tempList = categoryList;
				if (!string.IsNullOrEmpty(_searchCriteria))
				{
					tempList = categoryList.Where(x => x.Category.Name.ToUpper().Contains(_searchCriteria)).ToList();
				}

				adapter = new ListAdapter (this, tempList);
				listView.Adapter = adapter;
			});

			alertDialogBuilder.SetNegativeButton (GetString(Resource.String.cancel), (sender1, e1) => { 
			});

			AlertDialog promptDialog = alertDialogBuilder.Create ();
			promptDialog.Show ();
			promptDialog.Window.SetSoftInputMode (SoftInput.StateAlwaysVisible);
		}

		void CategorySelected(Category category)
		{
			Intent intent;
			// Consignment counting, par-level orders and full consignment use ProductListActivity,
			// load orders use the catalog, and others use the provider's type; the extras match
			// those of ListViewClickHandler.
			if (consignmentCounting || order.IsParLevel || (order.OrderType == OrderType.Consignment && Config.UseFullConsignment))
				intent = new Intent(this, typeof(ProductListActivity));
			else if (order.OrderType == OrderType.Load)
				intent = new Intent(this, typeof(ProductCatalogActivity));
			else
				intent = new Intent(this, DrameTia.DataAccess.ActivityProvider.CreateActivity("ProductListActivity").GetType());

			intent.PutExtra("CategoryId", category.CategoryId);
			intent.PutExtra(orderIdIntent, orderId);
			intent.PutExtra(asCreditItemIntent, asCreditItem ? "1" : "0");
			intent.PutExtra(consignmentCountingIntent, consignmentCounting ? "1" : "0");
			intent.PutExtra(asReturnItemIntent, asReturnItem ? "1" : "0");
			if (Config.HiddenItemCustomization)
			{
				intent.PutExtra(hiddenItemIntent, hiddenItem);
				intent.PutExtra(adjustmentItemIntent, adjustmentItem);
			}
			StartActivity(intent);
		}

		// One top-level row: the category and its direct subcategories. It derives from
		// Java.Lang.Object so the adapter's GetItem can return it.
		private class CategoryItem : Java.Lang.Object
		{
			public Category Category { get; set; }

			public List<Category> Subcategories { get; set; }

			public CategoryItem ()
			{
				Subcategories = new List<Category> ();
			}

			public bool Open { get; set; }
		}

		// Renders top-level rows, each with a header, an arrow image and a nested sublist that is
		// expanded or collapsed by clicking the header.
		class ListAdapter : BaseAdapter
		{
			protected CategoriesActivity activity;

			public List<CategoryItem> Source { get; set; }

			public ListAdapter(CategoriesActivity context, List<CategoryItem> source)
			{
				activity = context;
				Source = source;
			}

			public override int Count
			{
				get { return Source.Count; }
			}

			public override Java.Lang.Object GetItem(int position)
			{
				return Source[position];
			}

			public override long GetItemId(int position)
			{
				return position;
			}

			public override View GetView(int position, View convertView, ViewGroup parent)
			{
				var item = convertView == null;
				var categoryItem = Source[position];

				int resourceLayout = Resource.Layout.CategoriesListItem;

				// Recycled views are reused, but the tag and sublist adapter are rebuilt for each
				// position. The click handler is attached only once, when the view is first
				// inflated, and reads the current item from the tag.
				View view = convertView ?? activity.LayoutInflater.Inflate(resourceLayout, parent, false);

				LinearLayout header = view.FindViewById<LinearLayout> (Resource.Id.header);

				TextView tempTitle = view.FindViewById<TextView>(Resource.Id.categoryItemTextView);

				tempTitle.Text = categoryItem.Category.Name;

				ImageView image = view.FindViewById<ImageView> (Resource.Id.imageView2);
				image.Visibility = categoryItem.Subcategories.Count > 0 ? ViewStates.Visible : ViewStates.Gone;

				var sublist = view.FindViewById<NonScrollListView> (Resource.Id.list);
				// The sublist shows when the category has children and is Open, or whenever
				// Category.Expanded is set, so an expansion made by clicking survives scrolling
				// and refreshes.
				sublist.Visibility = categoryItem.Subcategories.Count > 0 && categoryItem.Open ? ViewStates.Visible : ViewStates.Gone;
				if (categoryItem.Category.Expanded)
					sublist.Visibility = ViewStates.Visible;
				
				sublist.Adapter = new SublistAdapter (activity, categoryItem.Subcategories);
				header.Tag = new T (){ Item = categoryItem, Image = image, List = sublist };

				// The arrow follows the sublist: "right" when collapsed, "expand" when shown.
				if (sublist.Visibility == ViewStates.Gone)
					image.SetImageResource (Resource.Drawable.right);
				else
					image.SetImageResource (Resource.Drawable.expand);

				if (convertView == null)
					header.Click += Layout_Click;

				return view;
			}

			void Layout_Click (object sender, EventArgs e)
			{
				var layout = sender as LinearLayout;
				T tag = layout.Tag as T;

				// A category without children is selected at once instead of toggling.
				if (tag.Item.Subcategories.Count == 0) {
					activity.CategorySelected (tag.Item.Category);
					return;
				}

				if (tag.List.Visibility.Equals(ViewStates.Gone))
				{
					tag.Item.Category.Expanded = true;
					tag.List.Visibility = ViewStates.Visible;
					tag.Image.SetImageResource(Resource.Drawable.expand);
					// Measuring with unspecified specs gives the sublist's natural height, which
					// becomes the end of the slide-open animation.
					int widthSpec = Android.Views.View.MeasureSpec.MakeMeasureSpec(0, Android.Views.MeasureSpecMode.Unspecified);
					int heightSpec = Android.Views.View.MeasureSpec.MakeMeasureSpec(0, Android.Views.MeasureSpecMode.Unspecified);
					tag.List.Measure(widthSpec, heightSpec);
					var toAnimate = SlideAnimator(0, tag.List.MeasuredHeight, tag.List);
					toAnimate.Start();
				}
				else
				{
					tag.Item.Category.Expanded = false;
					// Collapse animates from the last measured height to 0 and hides the list only
					// once the animation ends.
					var value = tag.List.MeasuredHeight;
					tag.Image.SetImageResource(Resource.Drawable.right);
					var toAnimate = SlideAnimator (value, 0, tag.List);
					toAnimate.Start ();
					toAnimate.AnimationEnd += (object IntentSender, EventArgs arg) => {
						tag.List.Visibility = ViewStates.Gone;
					};
				}
			}

			ValueAnimator SlideAnimator(int start, int end, NonScrollListView list)
			{
				// On each frame the animated value is written into the list's layout height; for
				// example 0 to 240 grows the list from 0 to 240 pixels. The caller must call
				// Start.
				ValueAnimator animator = ValueAnimator.OfInt(start, end);

				animator.Update += (object sender, ValueAnimator.AnimatorUpdateEventArgs e) => {
					int value = (int)animator.AnimatedValue;
					ViewGroup.LayoutParams layoutParams = list.LayoutParameters;
					layoutParams.Height = value;
					list.LayoutParameters = layoutParams;
				};

				return animator;
			}

			/// <summary>
			/// Holds a row's item, arrow and sublist on the header's Tag so Layout_Click can reach
			/// them from the sender.
			/// </summary>
			class T : Java.Lang.Object
			{
				public CategoryItem Item { get; set; }

				public ImageView Image { get; set; }

				public NonScrollListView List { get; set; }
			}
		}

		// Renders the subcategory rows; each row's Tag holds its Category converted with
		// ToJavaObject, which View_Click turns back with ToNetObject before selecting it.
		private class SublistAdapter : BaseAdapter
		{
			protected CategoriesActivity activity;

			public List<Category> Source { get; set; }

			public SublistAdapter(CategoriesActivity context, List<Category> source)
			{
				activity = context;
				Source = source;
			}

			public override int Count
			{
				get { return Source.Count; }
			}

			public override Java.Lang.Object GetItem(int position)
			{
				return Source[position].ToJavaObject();
			}

			public override long GetItemId(int position)
			{
				return position;
			}

			public override View GetView(int position, View convertView, ViewGroup parent)
			{
				var item = convertView == null;
				var categoryItem = Source[position];

				int resourceLayout = Resource.Layout.CategoriesSubitemListItem;

				View view = convertView ?? activity.LayoutInflater.Inflate(resourceLayout, parent, false);

				TextView tempTitle = view.FindViewById<TextView>(Resource.Id.categoryItemTextView);

				tempTitle.Text = categoryItem.Name;

				view.Tag = Source[position].ToJavaObject();

				if (convertView == null)
					view.Click += View_Click;
				
				return view;
			}

			void View_Click (object sender, EventArgs e)
			{
				var layout = sender as View;
				var category = (layout.Tag as Java.Lang.Object).ToNetObject<Category> ();

				activity.CategorySelected (category);
			}
		}
	}
}
