/*
 * Lists the products that can be added to one order, narrows them by category, search text,
 * par-level state or scanner input, and sends the picked product to the next screen. OnCreate
 * copies intent extras into fields and calls RefreshProductList, which loads and filters through
 * FillProductsList, sorts, and binds a fresh MyAdapter; OnResume runs the same refresh again. List
 * clicks, the adapter's own view clicks, scanner intents through OnNewIntent and decoded text
 * through OnDecodeData all lead to GoToNextActivity. That method picks a par-level, consignment,
 * grouped-template, bill, order or credit path from the order type, product flags and Config
 * switches. Two static fields remember the last Damaged/Sellable choice per order across
 * instances, and ActivityState holds a snapshot of the extras from OnStart until Back is pressed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Widget;
using Android.App;
using Android.OS;
using Android.Views;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.Runtime;
using DrameTia;
using System.Globalization;
using static DrameTia.DataAccess;
using static CalbeRix.ActivityExtensionMethods;

namespace CalbeRix
{
    /// <summary>
    /// SingleTop launch mode delivers a new intent for an instance already on top to OnNewIntent
    /// instead of creating another instance. The filter registers ourIntentAction, the same action
    /// string that handleDecodeData hands to FindScannedProduct.
    /// </summary>
    [Activity(Label = "@string/products", MainLauncher = false, LaunchMode = LaunchMode.SingleTop)]
    [IntentFilter(new string[] { ourIntentAction }, Categories = new string[] { Intent.CategoryDefault })]
    public class ProductListActivity : ElmetroScannerActivity
    {
        // searchTerm comes from the productSearch extra and is applied only when comingFromSearch
        // is non-empty.
        string searchTerm = string.Empty;
        string comingFromSearch = string.Empty;
        // Extra keys shared with the screens this activity starts. OnStart also reuses them as
        // ActivityState keys.
        public const string orderIdIntent = "orderId";
        public const string productSearchIntent = "productSearch";
        public const string comingFromSearchIntent = "comingFromSearch";
        public const string CategoryIdIntent = "CategoryId";
        public const string productIdIntent = "productId";
        public const string asCreditItemIntent = "asCreditItem";
        public const string asReturnItemIntent = "asReturnItem";
        public const string consignmentCountingIntent = "consignmentCountingIntent";
        public const string hiddenItemIntent = "hiddenItemIntent";
        public const string adjustmentItemIntent = "adjustmentItemIntent";

        // Action matched by the intent filter above and used when decoding scanner intents.
        const string ourIntentAction = "elmetro.productlist";

        // These fields are static, so they survive between instances. A Damaged/Sellable dialog
        // preselects lastSelectedOption only when it is opened for the order whose id equals
        // lastOrderId.
        private static int lastOrderId;
        private static int lastSelectedOption;

        ListView listView;
        Button searchButton;

        MyAdapter adapter;

        // Flags read from extras in OnCreate. asReturnItem is read only under
        // Config.UseReturnInvoice, and hiddenItem and adjustmentItem only under
        // Config.HiddenItemCustomization. The two ints act as modes only when they equal 1.
        bool asCreditItem;
        bool asReturnItem;
        int categoryId;
        // Read from the productId extra on each refresh and used to scroll the rebuilt list back
        // to that product.
        int lastProductId;
        bool consignmentCounting;
        int hiddenItem;
        int adjustmentItem;

        class T
        {
            public string Name { get; set; }
            public DrameTia.Product Product { get; set; }
        }

        // List currently bound to the adapter when no search filter is active. ItemClicked indexes
        // into it by list position.
        List<DrameTia.Product> products;
        List<T> t_products;
        List<string> names;

        // Resolved once in OnCreate. Every routing method dereferences it, which is why OnCreate
        // leaves the activity when no order is found.
        Order order;

        // Each extra is read with Get and converted through ToString, so a value sent either as a
        // string such as "1" or as an int parses the same way. A missing extra keeps the field's
        // default.
        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            int orderId = 0;
            if (Intent.Extras != null && Intent.Extras.Get(orderIdIntent) != null)
            {
                orderId = Convert.ToInt32(Intent.Extras.Get(orderIdIntent).ToString());               
            }

            // Looks the id up in the in-memory Order.Orders list. When nothing matches, the
            // problem is logged and control returns to the main activity before any view is
            // created.
            order = Order.Orders.FirstOrDefault(x => x.OrderId == orderId);
            if (order == null)
            {
                string problem = "Not found intent for ProductListActivity";
                Logger.CreateLog(problem);
                GoBackToMainActivity();
                return;
            }

            // Any positive number counts as true. Callers in this file send "1" or "0".
            if (Intent.Extras != null && Intent.Extras.Get(asCreditItemIntent) != null)
                asCreditItem = Convert.ToInt32(Intent.Extras.Get(asCreditItemIntent).ToString()) > 0;

            searchTerm = string.Empty;
            if (Intent.Extras != null && Intent.Extras.Get(productSearchIntent) != null)
            {
                searchTerm = Intent.Extras.Get(productSearchIntent).ToString();
            }                

            if (Intent.Extras != null && Intent.Extras.Get(consignmentCountingIntent) != null)
                consignmentCounting = Convert.ToInt32(Intent.Extras.Get(consignmentCountingIntent).ToString()) > 0;

            comingFromSearch = string.Empty;
            if (Intent.Extras != null && Intent.Extras.Get(comingFromSearchIntent) != null)
            {
                comingFromSearch = Intent.Extras.Get(comingFromSearchIntent).ToString();
            }

            // asReturnItem stays false unless return invoices are enabled, so with
            // UseReturnInvoice off every credit item is handled as a plain credit.
            if (Config.UseReturnInvoice && Intent.Extras != null && Intent.Extras.Get(asReturnItemIntent) != null)
                asReturnItem = Convert.ToInt32(Intent.Extras.Get(asReturnItemIntent).ToString()) > 0;

            if (Intent.Extras != null && Intent.Extras.Get(CategoryIdIntent) != null)
                categoryId = Convert.ToInt32(Intent.Extras.Get(CategoryIdIntent).ToString());

            // hiddenItem and adjustmentItem switch FillProductsList and GoToParLevel into their
            // special modes when they equal 1.
            if(Config.HiddenItemCustomization && Intent.Extras != null && Intent.Extras.Get(hiddenItemIntent) != null)
                hiddenItem = Convert.ToInt32(Intent.Extras.Get(hiddenItemIntent).ToString());

            if (Config.HiddenItemCustomization && Intent.Extras != null && Intent.Extras.Get(adjustmentItemIntent) != null)
                adjustmentItem = Convert.ToInt32(Intent.Extras.Get(adjustmentItemIntent).ToString());

            // The views must be found before RefreshProductList runs, because it assigns
            // listView.Adapter.
            SetContentView(Resource.Layout.ProductList);
            listView = FindViewById<ListView>(Resource.Id.product_list_view);
            searchButton = FindViewById<Button>(Resource.Id.searchButton);

            listView.ItemClick += ItemClicked;
            searchButton.Click += SearchButton_Click;

            RefreshProductList();

            Intent.Dispose();
        }

        // Rebuilds the list from scratch each time it is called. It loads through
        // FillProductsList, drops products whose CategoryId is zero or negative, sorts with
        // SortDetails, binds a new MyAdapter and scrolls to lastProductId when present. It is
        // called from OnCreate, OnResume and after every adapter view click.
        public void RefreshProductList()
        {
            if (products != null)
                products.Clear();

            FillProductsList();

            names = new List<string>();

            // Re-read on every refresh, so the scroll target follows the extra rather than the
            // last product picked on this screen.
            if (Intent.Extras != null && Intent.Extras.Get(productIdIntent) != null)
            {
                lastProductId = Convert.ToInt32(Intent.Extras.Get(productIdIntent).ToString());
            }

            products = DrameTia.SortDetails.SortedDetails(products.Where(x => x.CategoryId > 0).ToList()).ToList();

            // FindIndex returns -1 when lastProductId, 0 by default, is not in the sorted list. In
            // that case the list is not scrolled.
            var index = products.FindIndex(x => x.ProductId == lastProductId);

            // A new adapter also starts with an empty indexes map. View_Click relies on this when
            // it looks up positions.
            adapter = new MyAdapter(this, products);
            listView.Adapter = adapter;

            if (index != -1)
                listView.SetSelection(index);
        }

        // Builds the product set for the order in two filtering passes. The first pass handles
        // par-level state and the second handles search text. Both passes replace the list rather
        // than changing it in place.
        void FillProductsList()
        {
            // Product.GetProductListForOrder supplies the starting set, narrowed by the credit
            // flag and categoryId (0 when no category extra was given).
            products = Product.GetProductListForOrder(order, asCreditItem, categoryId);

            // For par-level orders of type Order there are three exclusive modes, and hiddenItem
            // wins when both flags are 1. Hidden mode excludes products already on a detail
            // flagged HiddenItem. Adjustment mode excludes those already on a detail flagged
            // AdjustmentItem. Otherwise products already in the client's par for today's weekday
            // are excluded.
            if (order.OrderType == OrderType.Order && order.IsParLevel)
            {
                if (hiddenItem == 1)
                    products = products.Where(x => !order.Details.Any(y => y.Product.ProductId == x.ProductId && y.HiddenItem)).ToList();
                else if (adjustmentItem == 1)
                    products = products.Where(x => !order.Details.Any(y => y.Product.ProductId == x.ProductId && y.AdjustmentItem)).ToList();
                else
                    products = products.Where(x => !ClientDailyParLevel.ProductInPar(order.Client.ClientId, DateTime.Now.DayOfWeek, x.ProductId)).ToList();
            }

            // Search filtering applies only when a comingFromSearch extra was given. The
            // searchTerm is used exactly as received.
            if (!string.IsNullOrEmpty(comingFromSearch))
            {
                bool searchUPC = false;

                // isUPC is an int extra, and any value above 0 switches to UPC matching.
                if (Intent.Extras != null && Intent.Extras.Get("isUPC") != null)
                {
                    searchUPC = Intent.GetIntExtra("isUPC", 0) > 0;
                }

                // In name mode the product name is lowercased while searchTerm is compared
                // unchanged, and a UPC containing the term also matches. UPC mode matches both
                // ways: a scanned "0123456789012" matches a product UPC "123456789012" because the
                // term contains the UPC.
                if (!searchUPC)
                    products = products.Where(x => x.Name.ToLowerInvariant().IndexOf(searchTerm) != -1 || x.Upc.Contains(searchTerm)).ToList();
                else
                    products = products.Where(x => (x != null && x.Upc.Contains(searchTerm)) || (!string.IsNullOrEmpty(x.Upc) && searchTerm.Contains(x.Upc))).ToList();
            }

            t_products = new List<T>();
        }

        // Back removes the ActivityState entry stored for this activity type in OnStart, then the
        // base class handles the key as usual.
        public override bool OnKeyDown([GeneratedEnum] Keycode keyCode, KeyEvent e)
        {
            if (keyCode == Keycode.Back)
            {
                var state = ActivityState.GetState(GetType().FullName);

                if (state != null)
                    ActivityState.RemoveState(state);
            }

            return base.OnKeyDown(keyCode, e);
        }

        // A snapshot is stored only when none exists for this activity type, so an existing entry
        // is never overwritten by later starts. Numbers are written with the invariant culture and
        // booleans as "1"/"0", matching the parsing in OnCreate.
        protected override void OnStart()
        {
            base.OnStart();

            var state = ActivityState.GetState(GetType().FullName);
            if (state == null)
            {
                state = new ActivityState();

                state.ActivityType = GetType().FullName;
                state.State[orderIdIntent] = order.OrderId.ToString(CultureInfo.InvariantCulture);
                state.State[productSearchIntent] = searchTerm;
                state.State[comingFromSearchIntent] = comingFromSearch;
                state.State[CategoryIdIntent] = categoryId.ToString(CultureInfo.InvariantCulture);
                state.State[productIdIntent] = lastProductId.ToString(CultureInfo.InvariantCulture);
                state.State[asCreditItemIntent] = asCreditItem ? "1" : "0";
                state.State[asReturnItemIntent] = asReturnItem ? "1" : "0";

                ActivityState.AddState(state);
            }
        }

        // The list is rebuilt every time the activity returns to the foreground, so on-hand
        // figures and the par-level filtering are recomputed after the next screen closes.
        protected override void OnResume()
        {
            base.OnResume();
            RefreshProductList();
            LoadNextActivity();
        }

		// Logs the event, then asks the scanner extension method to start a scan intent.
		void ScanHandler(object sender, EventArgs e)
		{
			RecordGAEvent("ScanHandler button");
			this.CreateMotorolaScannerIntent();
		}

		// Handlers are detached before each view is disposed, and every field is set to null
		// afterwards.
		protected override void OnDestroy()
		{
			base.OnDestroy();

			if (adapter != null)
				adapter.Dispose();
			adapter = null;

			if (listView != null)
			{
				listView.ItemClick -= ItemClicked;
				listView.Dispose();
			}
			listView = null;

			if (names != null)
				names.Clear();
			names = null;

			if (products != null)
				products.Clear();
			products = null;

			if (searchButton != null)
			{
				searchButton.Click -= SearchButton_Click;
				searchButton.Dispose();
			}
			searchButton = null;

			GC.Collect();
		}

		// With no search text the position maps straight into products. With search text, the same
		// uppercase name filter used by SearchButton_Click is reapplied so positions match the
		// filtered adapter. For example, with products [Apple, Banana, Grape] and criteria "AP",
		// the filtered list is [Apple, Grape], so position 1 resolves to Grape.
		void ItemClicked(object sender, AdapterView.ItemClickEventArgs e)
		{
			RecordGAEvent("Product selected button");

            DrameTia.Product theActualProduct;

			if (string.IsNullOrEmpty(_searchCriteria))
				theActualProduct = products[e.Position];
			else
                theActualProduct = products.Where(x => x.Name.ToUpper().Contains(_searchCriteria)).ToList()[e.Position];

            // This path refuses any product whose inventory is zero or below before routing,
            // whatever the inventory settings are.
            if (theActualProduct.GetInventory(this.order.AsPresale, true) <= 0)
            {
                DisplayDialog(this, GetString(Resource.String.error), GetString(Resource.String.thereisnoinventoryforthisitem));
                return;
            }

			GoToNextActivity(theActualProduct);
		}

        // defaultType 0 offers Damaged and Sellable, 1 narrows inline reasons to dump reasons, and
        // 2 narrows them to return reasons. When CreditReasonInLine is set and reasons exist, the
        // reasons replace the two plain choices. If the list ends up empty, AddItem opens directly
        // with creditTypeId equal to defaultType and reason 0. For example, defaultType 1 with no
        // dump reasons gives an empty list and creditTypeId 1.
        private void SelectCreditType(Product selectedProduct, int defaultType = 0)
        {
            List<CreditType> types = new List<CreditType>();

            if (defaultType == 0)
            {
                types.Add(new CreditType { Description = this.GetString(Resource.String.Damaged), Damaged = true });
                types.Add(new CreditType { Description = this.GetString(Resource.String.Sellable), Damaged = false });
            }

            if (Config.CreditReasonInLine)
            {
                List<Reason> reasons = new List<Reason>();
                if(defaultType == 0 || defaultType == 1)
                    reasons.AddRange(Reason.GetReasonsByType(ReasonType.Dump));
                if (defaultType == 0 || defaultType == 2)
                    reasons.AddRange(Reason.GetReasonsByType(ReasonType.Return));

                if (reasons.Count > 0)
                {
                    types = new List<CreditType>();
                    foreach (var item in reasons)
                    {
                        // A reason counts as damaged when its AvailableIn flags include the Credit
                        // bit, whichever list it came from. That flag later decides creditTypeId 1
                        // or 2.
                        types.Add(new CreditType { Description = item.Description, Damaged = (item.AvailableIn & (int)AvailableIn.Credit) > 0, ReasonId = item.Id });
                    }
                }
            }

            if (types.Count == 0)
            {
                Type newActivityType = ActivityProvider.CreateActivity("AddItemActivity").GetType();
                using (Intent intent = new Intent(this, newActivityType))
                {
                    intent.PutExtra(productIdIntent, selectedProduct.ProductId);
                    intent.PutExtra(orderIdIntent, order.OrderId);
                    intent.PutExtra(asCreditItemIntent, asCreditItem ? "1" : "0");
                    intent.PutExtra("creditTypeId", defaultType);
                    intent.PutExtra("reasonIdIntent", 0);

                    this.StartActivity(intent);
                }
                return;
            }

            var builder = new AlertDialog.Builder(this);
            builder.SetTitle(GetString(Resource.String.select));
            // which starts at 0, so pressing OK without touching the list picks the first entry.
            // Selecting an entry overwrites it.
            int which = 0;

            builder.SetSingleChoiceItems(types.Select(x => x.Description).ToArray(), which, delegate (object sender1, DialogClickEventArgs e1) { which = e1.Which; });

            // OK sends creditTypeId 1 for a damaged entry and 2 otherwise, together with the
            // chosen reason's id.
            builder.SetPositiveButton(GetString(Resource.String.ok), delegate (object sender1, DialogClickEventArgs e1)
            {
                if (which > -1)
                {
                    Type newActivityType = ActivityProvider.CreateActivity("AddItemActivity").GetType();
                    using (Intent intent = new Intent(this, newActivityType))
                    {
                        intent.PutExtra(productIdIntent, selectedProduct.ProductId);
                        intent.PutExtra(orderIdIntent, order.OrderId);
                        intent.PutExtra(asCreditItemIntent, asCreditItem ? "1" : "0");
                        intent.PutExtra("creditTypeId", types[which].Damaged ? 1 : 2);
                        intent.PutExtra("reasonIdIntent", types[which].ReasonId);

                        this.StartActivity(intent);
                    }
                }
            });

            builder.SetNegativeButton(GetString(Resource.String.cancel), delegate (object b, DialogClickEventArgs c) { });

            AlertDialog alert = builder.Create();
            builder.SetCancelable(false);            
            alert.Show();

        }

		// Resolves the product carried by a scanner intent for ourIntentAction against this order,
		// then hands it to the shared scan handling.
		void handleDecodeData(Intent i)
		{
			Product theProduct = this.FindScannedProduct(ourIntentAction, i, order);
			HandleScannedProduct(theProduct);
		}

		// With SingleTop, scanner intents for an instance already on top arrive here. The intent
		// is disposed after it has been handled.
		protected override void OnNewIntent(Intent intent)
		{
			handleDecodeData(intent);
			intent.Dispose();
		}

		// The decoded text arrives as the sender object. The work runs on the UI thread, and the
		// scanner is marked busy before the lookup.
		public override void OnDecodeData(object sender, EventArgs e)
		{
			RunOnUiThread(() =>
			{
				SetScannerWorking();

				string text = (string)sender;

				Product theProduct = this.FindScannedProduct(text, order);
				HandleScannedProduct(theProduct);

			});

		}


		// ReleaseScanner runs whether or not a product matched, so a failed lookup still frees the
		// scanner for the next scan.
		void HandleScannedProduct(Product product)
		{
			if (product != null)
			{
				GoToNextActivity(product);
			}
			ReleaseScanner();

		}

		// Uppercased search text from the dialog, where empty means no filter. ItemClicked reads
		// it to map a position back to a product.
		private string _searchCriteria;

		// Filters the already loaded products in memory by uppercase name and binds a new adapter
		// to the result. Nothing is reloaded, and an empty entry restores the full list.
		void SearchButton_Click(object sender, EventArgs e)
		{
			RecordGAEvent("ProductList SearchClicked button");

			LayoutInflater layoutInflater = LayoutInflater.From(this);
			View promptView = layoutInflater.Inflate(Resource.Layout.SearchDialog, null);

			// create alert dialog
			AlertDialog.Builder alertDialogBuilder = new AlertDialog.Builder(this);

			alertDialogBuilder.SetView(promptView);

			TextView txtText = promptView.FindViewById<TextView>(Resource.Id.textView1);
			txtText.Text = GetString(Resource.String.searchcriteria);

			var userInput = promptView.FindViewById<EditText>(Resource.Id.editText1);
			userInput.Text = "";

			userInput.SetLines(1);
			userInput.SetMinLines(1);
			userInput.SetMaxLines(1);

			alertDialogBuilder.SetCancelable(false);
			alertDialogBuilder.SetPositiveButton(GetString(Resource.String.ok), delegate (object sender1, DialogClickEventArgs e1)
			{
				var text = userInput.Text;

				// Stored in upper case so the later Contains against ToUpper names matches
				// regardless of the case typed.
				_searchCriteria = text.ToUpperInvariant();

				var list = this.products;

				if (!string.IsNullOrEmpty(_searchCriteria))
					list = products.Where(x => x.Name.ToUpper().Contains(_searchCriteria)).ToList();

				adapter = new MyAdapter(this, list);
				listView.Adapter = adapter;
			});

			alertDialogBuilder.SetNegativeButton(GetString(Resource.String.cancel), delegate (object sender1, DialogClickEventArgs e1)
			{
			});

			AlertDialog alertD = alertDialogBuilder.Create();
			alertD.Show();
			// Forces the soft keyboard open as soon as the dialog appears.
			alertD.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);
		}


		// The order of the checks decides the route. Par-level orders go first whatever their
		// type, then consignment, then grouped templates for weight or lot products, then bills,
		// then plain orders, then credits. An order that is not of type Order and has asCreditItem
		// false reaches the final return without starting anything.
		void GoToNextActivity(DrameTia.Product selectedProduct)
		{
			if (order.IsParLevel) //PARLEVEL
			{
				GoToParLevel(selectedProduct);
				return;
			}

			if (order.OrderType == OrderType.Consignment)
			{
				GoToConsignment(selectedProduct);
				return;
			}

			if (Config.ItemGroupedTemplate)
			{
				// Grouped templates apply only to these four order types and only to products sold
				// by weight or tracked by lot. Credit items first go through the Damaged/Sellable
				// choice.
				if ((order.OrderType == OrderType.Order || order.OrderType == OrderType.Bill || 
					order.OrderType == OrderType.Credit || order.OrderType == OrderType.Return) && 
					(selectedProduct.SoldByWeight || selectedProduct.UseLot || selectedProduct.UseLotAsReference))
				{
					if (asCreditItem)
						SelectCreditTypeForGroupedTemplate(selectedProduct);
					else
						GoToGroupedItemTemplate(selectedProduct, false);

					return;
				}
			}

			if (order.OrderType == OrderType.Bill)
			{
				GoToBill(selectedProduct);
				return;
			}

			if (order.OrderType == OrderType.Order && !asCreditItem) //ORDER
			{
				// Full-template clients return to the template screen instead of adding a single
				// item. When the client does not allow one document, SuperOrderTemplateActivity
				// replaces the provider's choice. Saved states are trimmed to that type and
				// ClearTop is used, and the product id goes in lastProductIdIntent.
				if (Config.UseFullTemplateForClient(order.Client))
				{
                    var activityType = ActivityProvider.CreateActivity("OrderDetailsActivity", order.Client).GetType();
					if (!order.Client.AllowOneDoc)
						activityType = typeof(SuperOrderTemplateActivity);
					
					Intent attmp = new Intent(this, activityType);
					ActivityState.RemoveStatesUntilGetType(activityType.FullName);
					attmp.AddFlags(ActivityFlags.ClearTop);
					attmp.PutExtra(orderIdIntent, order.OrderId);
					attmp.PutExtra("lastProductIdIntent", selectedProduct.ProductId);
					StartActivity(attmp);

					return;
				}
				//Template ends

				if (order.Client.CategoryId > 0)
				{
					var category = ClientCategoryProducts.Find(order.Client.CategoryId);
					var prdBelong = category.Products.FirstOrDefault(x => x.ProductId == selectedProduct.ProductId);
					if (prdBelong == null)
					{
						DisplayDialog(this, GetString(Resource.String.error), GetString(Resource.String.noproductincat));
						return;
					}
				}

				// Two separate inventory gates cover Inventory-type products with no stock.
				// CheckInventoryInPreSale blocks them outright. TrackInventory blocks them only
				// when going below zero is not allowed and the order is not presale.
				if (Config.CheckInventoryInPreSale && selectedProduct.GetInventory(order.AsPresale, true) <= 0 && selectedProduct.ProductType == ProductType.Inventory)
				{
					DisplayDialog(this, GetString(Resource.String.error), GetString(Resource.String.thereisnoinventoryforthisitem));
					return;
				}

				if (Config.TrackInventory && selectedProduct.GetInventory(order.AsPresale, true) <= 0 && selectedProduct.ProductType == ProductType.Inventory)
				{
					if (order.OrderType == OrderType.Order || order.OrderType == OrderType.Consignment)
					{
						if (!Config.CanGoBelow0 && !order.AsPresale)
						{
							DisplayDialog(this, GetString(Resource.String.error), GetString(Resource.String.thereisnoinventoryforthisitem));
							return;
						}
					}
				}

				// Plain order items open AddItem with only the product and order ids, so no credit
				// extras are sent.
				var type = ActivityProvider.CreateActivity("AddItemActivity").GetType();

				using (var intent = new Intent(this, type))
				{
					intent.PutExtra(ProductListActivity.productIdIntent, selectedProduct.ProductId);
					intent.PutExtra(ProductListActivity.orderIdIntent, order.OrderId);
					StartActivity(intent);
				}

				return;
			}
			else if (asCreditItem) //ON CREDIT
			{
				// The credit template route is taken only when the provider actually resolves to
				// FullTemplateActivity for a full-template credit client.
				var type = ActivityProvider.CreateActivity("OrderCreditActivity").GetType();

				if (order.OrderType == OrderType.Credit && Config.UseFullTemplateForClient(order.Client) && type.FullName == "CalbeRix.FullTemplateActivity")//TEMPLATE ORDER
				{
					Intent attmp = new Intent(this, type);
					ActivityState.RemoveStatesUntilGetType(type.FullName);
					attmp.AddFlags(ActivityFlags.ClearTop);
					attmp.PutExtra(orderIdIntent, order.OrderId);
					attmp.PutExtra("lastProductIdIntent", selectedProduct.ProductId);
					StartActivity(attmp);

					return;
				}

				// Dump and Return reasons are merged only to check whether any exist. With inline
				// reasons enabled, return invoices map return items to type 2 and others to 1.
				// Otherwise DefaultCreditDetType "dump", in any case, maps to 1, any other
				// non-empty value maps to 2, and an empty value maps to 0, which offers the full
				// choice.
				List<Reason> reasons = new List<Reason>();
                reasons.AddRange(Reason.GetReasonsByType(ReasonType.Dump));
                reasons.AddRange(Reason.GetReasonsByType(ReasonType.Return));

                if (Config.CreditReasonInLine && reasons.Count > 0)
                {
                    if (Config.UseReturnInvoice)
                    {
                        SelectCreditType(selectedProduct, asReturnItem ? 2 : 1);
                        return;
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(Config.DefaultCreditDetType))
                        {
                            SelectCreditType(selectedProduct, Config.DefaultCreditDetType.ToLower() == "dump" ? 1 : 2);
                            return;
                        }
                        else { 
                            SelectCreditType(selectedProduct, 0);
                            return;
                        }
                    }
                }
                
				// Without inline reasons, return invoices need no dialog: a non-return item is
				// damaged (creditTypeId 1) and a return item is sellable (2).
				if (Config.UseReturnInvoice)
				{
					bool damaged = false;
					if (!asReturnItem)
						damaged = true;

					Type newActivityType = ActivityProvider.CreateActivity("AddItemActivity").GetType();
					using (Intent intent = new Intent(this, newActivityType))
					{
						intent.PutExtra(productIdIntent, selectedProduct.ProductId);
						intent.PutExtra(orderIdIntent, order.OrderId);
						intent.PutExtra(asCreditItemIntent, asCreditItem ? "1" : "0");
						intent.PutExtra("creditTypeId", damaged ? 1 : 2);

						StartActivity(intent);
					}
				}
				else
				{
					if (!string.IsNullOrEmpty(Config.DefaultCreditDetType))
					{
						Type newActivityType = ActivityProvider.CreateActivity("AddItemActivity").GetType();
						using (Intent intent = new Intent(this, newActivityType))
						{
                            intent.PutExtra(productIdIntent, selectedProduct.ProductId);
                            intent.PutExtra(orderIdIntent, order.OrderId);
                            intent.PutExtra(asCreditItemIntent, asCreditItem ? "1" : "0");

                            if (Config.DefaultCreditDetType.ToLower() == "dump")
                                intent.PutExtra("creditTypeId", 1);
                            else
                                intent.PutExtra("creditTypeId", 2);

							StartActivity(intent);
						}
					} else { 
						// The dialog lists Damaged at index 0 and Sellable at index 1, so which +
						// 1 yields the same 1/2 creditTypeId used on the other paths. The last
						// choice for this order is preselected.
						var builder = new AlertDialog.Builder(this);
						builder.SetTitle(GetString(Resource.String.select));
						string[] s = { this.GetString(Resource.String.Damaged), this.GetString(Resource.String.Sellable) };
						int which = 0;

						if (order.OrderId == lastOrderId)
						{
							which = lastSelectedOption;
						}
						
						// Each selection updates the static memory, so the next product credited
						// to the same order opens with the same choice.
						builder.SetSingleChoiceItems(s, which, delegate (object sender1, DialogClickEventArgs e1)
						{
							which = e1.Which;
							lastOrderId = order.OrderId;
							lastSelectedOption = e1.Which;
						});

						builder.SetPositiveButton(GetString(Resource.String.ok), delegate (object sender1, DialogClickEventArgs e1)
						{
							if (which > -1)
							{
								Type newActivityType = ActivityProvider.CreateActivity("AddItemActivity").GetType();
								using (Intent intent = new Intent(this, newActivityType))
								{
									intent.PutExtra(productIdIntent, selectedProduct.ProductId);
									intent.PutExtra(orderIdIntent, order.OrderId);
									intent.PutExtra(asCreditItemIntent, asCreditItem ? "1" : "0");
									intent.PutExtra("creditTypeId", which + 1);

									StartActivity(intent);
								}
							}
						});

						builder.SetNegativeButton(GetString(Resource.String.cancel), delegate (object b, DialogClickEventArgs c) { });

						AlertDialog alert = builder.Create();
						builder.SetCancelable(false);
                        alert.Show();
					}
				}

				return;
			}

			return;
		}


        // Mirrors the credit dialog of GoToNextActivity but passes a damaged flag instead of a
        // creditTypeId. DefaultCreditDetType skips the dialog, and index 0 (Damaged) maps to true.
        void SelectCreditTypeForGroupedTemplate(Product selectedProduct)
        {
            if (!string.IsNullOrEmpty(Config.DefaultCreditDetType))
            {
                GoToGroupedItemTemplate(selectedProduct, Config.DefaultCreditDetType.ToLower() == "dump");
                return;
            }

            var builder = new AlertDialog.Builder(this);
            builder.SetTitle(GetString(Resource.String.select));
            string[] s = { this.GetString(Resource.String.Damaged), this.GetString(Resource.String.Sellable) };
            int which = 0;

            if (order.OrderId == lastOrderId)
            {
                which = lastSelectedOption;
            }

            builder.SetSingleChoiceItems(s, which, delegate (object sender1, DialogClickEventArgs e1)
            {
                which = e1.Which;
                lastOrderId = order.OrderId;
                lastSelectedOption = e1.Which;
            });

            builder.SetPositiveButton(GetString(Resource.String.ok), delegate (object sender1, DialogClickEventArgs e1)
            {
                if (which > -1)
                {
                    GoToGroupedItemTemplate(selectedProduct, which == 0);
                }
            });

            builder.SetNegativeButton(GetString(Resource.String.cancel), delegate (object b, DialogClickEventArgs c) { });

            AlertDialog alert = builder.Create();
            builder.SetCancelable(false);
            alert.Show();

        }

        // Trims saved states back to the order or credit template screen, then opens the grouped
        // detail screen with ClearTop. itemTypeIntent is 0 for order items, 1 for damaged credits
        // and 2 for sellable credits. The product id goes under the literal key "productIdIntent",
        // not under the productIdIntent constant's value "productId".
        void GoToGroupedItemTemplate(Product product, bool damaged = false)
        {
            if (!asCreditItem)
                ActivityState.RemoveStatesUntilGetType(typeof(NewOrderTemplateActivity).FullName);
            else
                ActivityState.RemoveStatesUntilGetType(typeof(NewCreditTemplateActivity).FullName);

            Intent attmp = new Intent(this, typeof(NewOrdertemplateDetailsActivity));
            attmp.AddFlags(ActivityFlags.ClearTop);
            attmp.PutExtra(orderIdIntent, order.OrderId);
            attmp.PutExtra("productIdIntent", product.ProductId);
            attmp.PutExtra("itemTypeIntent", asCreditItem ? (damaged ? 1 : 2) : 0);
            attmp.PutExtra("fromCreditTemplateIntent", asCreditItem ? "1" : "0");
            StartActivity(attmp);
        }

		// Outside hidden and adjustment modes, a par-level entry with quantity 0 is created for
		// the product before returning to the par screen. The target is the department template
		// when SalesByDepartment is set.
		void GoToParLevel(DrameTia.Product selectedProduct)
		{
			if(hiddenItem != 1 && adjustmentItem != 1)
				ClientDailyParLevel.CreateNewParLevel(order.Client, selectedProduct, 0, order.DepartmentUniqueId);

			Type type = typeof(ClientDailyParLevelActivity);

			if (Config.SalesByDepartment)
				type = typeof(TemplateByDepartmentActivity);

			Intent intent = new Intent(this, type);

			ActivityState.RemoveStatesUntilGetType(type.FullName);

			intent.AddFlags(ActivityFlags.ClearTop);
			intent.PutExtra(orderIdIntent, order.OrderId);
			intent.PutExtra("lastProduct", selectedProduct.ProductId);

			// Forwards the hidden and adjustment modes so the par screen can send them back when
			// it reopens this list.
			if(Config.HiddenItemCustomization)
            {
				intent.PutExtra(ProductListActivity.hiddenItemIntent, hiddenItem);
				intent.PutExtra(ProductListActivity.adjustmentItemIntent, adjustmentItem);
			}

			StartActivity(intent);
		}

		// Full consignment hands the line creation to UtilAdd with FullConsignmentActivity as the
		// target. Otherwise AddItem opens, receiving the existing order detail id when the product
		// is already on the order and the product id when it is not.
		void GoToConsignment(DrameTia.Product selectedProduct)
		{
            if (Config.UseFullConsignment)
            {
                var intentType = typeof(FullConsignmentActivity);

                DrameTia.UtilAdd.AddNewLineInConsignment(this, selectedProduct, order, intentType);
            }
            else
            {
                Type newActivityType = ActivityProvider.CreateActivity ("AddItemActivity").GetType ();
                using (var intent = new Intent(this, newActivityType))
                {
                    var scannedDetail = order.Details.FirstOrDefault(x => x.Product.ProductId == selectedProduct.ProductId); //adding the new qty pcs to the total

                    if (scannedDetail == null) //first time we see this product
                    {
                        intent.PutExtra(productIdIntent, selectedProduct.ProductId);
                    }
                    else //we already counted this product
                        intent.PutExtra("orderDetail", scannedDetail.OrderDetailId);

                    intent.PutExtra(orderIdIntent, order.OrderId);
                    intent.PutExtra(consignmentCountingIntent, consignmentCounting ? "1" : "0");
                    StartActivity(intent);
                }
            }
		}

		// Bills use the global UseFullTemplate switch rather than the per-client one. Otherwise
		// non-credit items open AddItem directly, and credit items follow the same reason,
		// return-invoice and Damaged/Sellable steps as GoToNextActivity.
		void GoToBill(DrameTia.Product selectedProduct)
		{
			if (Config.UseFullTemplate)
			{
                var type = ActivityProvider.CreateActivity("OrderDetailsActivity").GetType();
				Intent attmp = new Intent(this, type);

				ActivityState.RemoveStatesUntilGetType(type.FullName);
				attmp.AddFlags(ActivityFlags.ClearTop);
				attmp.PutExtra(orderIdIntent, order.OrderId);
				attmp.PutExtra("lastProductIdIntent", selectedProduct.ProductId);
				StartActivity(attmp);
				return;
			}

			if (!asCreditItem) //ORDER
			{
				Type newActivityType = ActivityProvider.CreateActivity("AddItemActivity").GetType();
				using (Intent intent = new Intent(this, newActivityType))
				{
					intent.PutExtra(productIdIntent, selectedProduct.ProductId);
					intent.PutExtra(orderIdIntent, order.OrderId);
					StartActivity(intent);
				}
			}
			else //ON CREDIT
			{
				var type = ActivityProvider.CreateActivity("OrderCreditActivity").GetType();

				if (order.OrderType == OrderType.Credit && Config.UseFullTemplateForClient(order.Client) && type.FullName == "CalbeRix.FullTemplateActivity")//TEMPLATE ORDER
				{
					Intent attmp = new Intent(this, type);
					ActivityState.RemoveStatesUntilGetType(type.FullName);
					attmp.AddFlags(ActivityFlags.ClearTop);
					attmp.PutExtra(orderIdIntent, order.OrderId);
					attmp.PutExtra("lastProductIdIntent", selectedProduct.ProductId);
					StartActivity(attmp);

					return;
				}

				List<Reason> reasons = new List<Reason>();
                reasons.AddRange(Reason.GetReasonsByType(ReasonType.Dump));
                reasons.AddRange(Reason.GetReasonsByType(ReasonType.Return));

                if (Config.CreditReasonInLine && reasons.Count > 0)
                {
                    if (Config.UseReturnInvoice)
                    {
                        SelectCreditType(selectedProduct, asReturnItem ? 2 : 1);
                        return;
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(Config.DefaultCreditDetType))
                        {
                            SelectCreditType(selectedProduct, Config.DefaultCreditDetType.ToLower() == "dump" ? 1 : 2);
                            return;
                        }
                        else
                        {
                            SelectCreditType(selectedProduct, 0);
                            return;
                        }
                    }
                }

				if (Config.UseReturnInvoice)
				{
					bool damaged = false;
					if (!asReturnItem)
						damaged = true;

					Type newActivityType = ActivityProvider.CreateActivity("AddItemActivity").GetType();
					using (Intent intent = new Intent(this, newActivityType))
					{
						intent.PutExtra(productIdIntent, selectedProduct.ProductId);
						intent.PutExtra(orderIdIntent, order.OrderId);
						intent.PutExtra(asCreditItemIntent, asCreditItem ? "1" : "0");
						intent.PutExtra("creditTypeId", damaged ? 1 : 2);

						StartActivity(intent);
					}
				}
                else
                {
                    if (!string.IsNullOrEmpty(Config.DefaultCreditDetType))
                    {
                        Type newActivityType = ActivityProvider.CreateActivity("AddItemActivity").GetType();
                        using (Intent intent = new Intent(this, newActivityType))
                        {
                            intent.PutExtra(productIdIntent, selectedProduct.ProductId);
                            intent.PutExtra(orderIdIntent, order.OrderId);
                            intent.PutExtra(asCreditItemIntent, asCreditItem ? "1" : "0");

                            if (Config.DefaultCreditDetType.ToLower() == "dump")
                                intent.PutExtra("creditTypeId", 1);
                            else
                                intent.PutExtra("creditTypeId", 2);

                            StartActivity(intent);
                        }
                    }
                    else { 
                        var builder = new AlertDialog.Builder(this);
                        builder.SetTitle(GetString(Resource.String.select));
                        string[] s = { this.GetString(Resource.String.Damaged), this.GetString(Resource.String.Sellable) };
                        int which = 0;

                        if (order.OrderId == lastOrderId)
                        {
                            which = lastSelectedOption;
                        }

                        builder.SetSingleChoiceItems(s, which, delegate (object sender1, DialogClickEventArgs e1)
                        {
                            which = e1.Which;
                            lastOrderId = order.OrderId;
                            lastSelectedOption = e1.Which;
                        });

                        builder.SetPositiveButton(GetString(Resource.String.ok), delegate (object sender1, DialogClickEventArgs e1)
                        {
                            if (which > -1)
                            {
                                Type newActivityType = ActivityProvider.CreateActivity("AddItemActivity").GetType();
                                using (Intent intent = new Intent(this, newActivityType))
                                {
                                    intent.PutExtra(productIdIntent, selectedProduct.ProductId);
                                    intent.PutExtra(orderIdIntent, order.OrderId);
                                    intent.PutExtra(asCreditItemIntent, asCreditItem ? "1" : "0");
                                    intent.PutExtra("creditTypeId", which + 1);

                                    StartActivity(intent);
                                }
                            }
                        });

                        builder.SetNegativeButton(GetString(Resource.String.cancel), delegate (object b, DialogClickEventArgs c) { });

                        AlertDialog alert = builder.Create();
                        builder.SetCancelable(false);
                        alert.Show();
                    }
                }

				return;
			}
		}

        // GetItem always returns null, so callers work with positions and the Tag on each view.
        // indexes maps each rendered product id to the position it was last drawn at.
        class MyAdapter : BaseAdapter
        {
            ProductListActivity activity;

            public List<DrameTia.Product> Source { get; set; }

            Dictionary<int, int> indexes = new Dictionary<int, int>();

            public MyAdapter(ProductListActivity context, List<DrameTia.Product> list)
            {
                activity = context;
                Source = list;
            }

            public override int Count
            {
                get { return Source.Count; }
            }

            public override Java.Lang.Object GetItem(int position)
            {
                return null;
            }

            public override long GetItemId(int position)
            {
                return position;
            }

            /// <summary>
            /// Recycles convertView when one is given. The click handler is attached only to newly
            /// inflated views, so a recycled view keeps a single handler, and the Tag is refreshed
            /// every time so that handler finds the product now shown.
            /// </summary>
            public override View GetView(int position, View convertView, ViewGroup parent)
            {
                bool isNewView = convertView == null;
                var product = Source[position];

                View view = convertView ?? activity.LayoutInflater.Inflate(Resource.Layout.ProductListItem, parent, false);

                TextView nameText = view.FindViewById<TextView>(Resource.Id.productNameText);
                TextView onHandText = view.FindViewById<TextView>(Resource.Id.onHandText);
                TextView onPoText = view.FindViewById<TextView>(Resource.Id.onPoText);

                string name = product.Name;
                // The displayed name is prefixed with the customer part number, for example "A12
                // Widget".
                string partNumber = product.GetPartNumberForCustomer(activity.order.Client);
                name = partNumber + " " + name;

                // Only rows that have actually been drawn get an entry. A product scrolled past
                // but never rendered has no index.
                if (indexes.ContainsKey(product.ProductId))
                    indexes[product.ProductId] = position;
                else
                    indexes.Add(product.ProductId, position);

                if (Config.AddInventoryOnPo)
                {
                    onPoText.Visibility = ViewStates.Visible;
                    onPoText.Text = "Incoming: " + product.OnPO.ToString();
                }
                else
                    onPoText.Visibility = ViewStates.Gone;

                nameText.Text = name;

                float inventory = product.GetInventory(activity.order.AsPresale, false);
                onHandText.Text = "OH: " + inventory.ToString();

                // With a default unit, on-hand is divided by its conversion: 24 on hand with a
                // conversion of 12 named "Case" shows "OH: 2 Case".
                if (Config.AlwaysShowDefaultUoM)
                {
                    var defaultUom = product.UnitOfMeasures.FirstOrDefault(x => x.IsDefault);
                    if (defaultUom != null)
                    {
                        float converted = inventory / defaultUom.Conversion;
                        onHandText.Text = "OH: " + converted.ToString() + " " + defaultUom.Name;
                    }
                    else if (product.UnitOfMeasures.Count == 1)
                    {
                        // With no default unit, a product with exactly one unit shows the
                        // unconverted inventory followed by that unit's name.
                        var uom = product.UnitOfMeasures.FirstOrDefault();
                        onHandText.Text = "OH: " + inventory.ToString() + " " + uom.Name;
                    }
                }

                // The text is still computed and then hidden, so the color logic below runs either
                // way.
                if (Config.HideProdOnHand)
                    onHandText.Visibility = ViewStates.Gone;

                view.Tag = ObjectTypeHelper.ToJavaObject<DrameTia.Product>(product);

                if (isNewView)
                    view.Click += View_Click;

                // The color uses inventory rounded to Config.Round decimals: 0.004 with Round 2
                // becomes 0 and shows red.
                if (Math.Round((double)inventory, Config.Round) <= 0)
                    onHandText.SetTextColor(activity.Resources.GetColor(Resource.Color.red));
                else
                    onHandText.SetTextColor(activity.Resources.GetColor(Resource.Color.black));

                return view;
            }

            /// <summary>
            /// Routes the tagged product and then refreshes the activity. The refresh installs a
            /// new adapter, so the position comes from this older adapter's map. The catch skips
            /// the scroll when the product id was never recorded.
            /// </summary>
            void View_Click(object sender, EventArgs e)
            {
                var product = ObjectTypeHelper.ToNetObject<DrameTia.Product>((sender as View).Tag);
                activity.GoToNextActivity(product);
                activity.RefreshProductList();

                try
                {
                    int index = indexes[product.ProductId];
                    activity.listView.SetSelection(index);
                }
                catch
                {
                }
            }
        }
	}
}
