/*
 * Handles the category screen's search box, search dialog and barcode scanner, and sends the user
 * to the screen that fits the order type and Config flags. Typing text filters the category list
 * in place, while submitting a query in product mode searches products by name or UPC. Scanner
 * input comes in through OnNewIntent or OnDecodeData, and a single resolved product goes through
 * HandleScannedProduct, which picks a destination from a fixed sequence of checks. The nested
 * ListAdapter draws each category with an expandable inner list, and it keeps the expanded state
 * on Category.Expanded so that it survives rebinding.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using DrameTia;
using static DrameTia.DataAccess;
using Android.Widget;
using Debug = System.Diagnostics.Debug;

namespace CalbeRix
{
	public partial class CategoriesActivityNewCatalog : ElmetroScannerActivity
	{
		int position = -1;
		/// <summary>
		/// Current search text. It is lowercased on submit but stored raw on each keystroke, and
		/// RefreshListView lowercases both sides before it compares.
		/// </summary>
		string templateCriteria = string.Empty;
		
		public CategoriesActivityNewCatalog ()
		{
		}

		/// <summary>
		/// Extends Java.Lang.Object so that ListAdapter.GetItem can return it; GetView reads Open
		/// together with the counts of Subcategories and products.
		/// </summary>
		class CategoryItem : Java.Lang.Object
		{
			public Category Category { get; set; }

			public List<Category> Subcategories { get; set; }

			public List<CatalogItem> Products { get; set; }

			public CategoryItem ()
			{
				// Both lists start empty rather than null, because GetView reads
				// Subcategories.Count without a null check.
				Subcategories = new List<Category> ();

				Products = new List<CatalogItem> ();
			}

			public bool Open { get; set; }
		}

		/// <summary>
		/// Acts only in product mode. It searches the client category's products when the client
		/// has one and all products otherwise, then opens a screen based on how many products
		/// match.
		/// </summary>
		void SearchView_QueryTextSubmit (object sender, SearchView.QueryTextSubmitEventArgs e)
		{
			templateCriteria = e.Query.ToLower();

			if (inProducts.Checked)
			{
				IEnumerable<Product> p = Product.Products;

				if (order.Client.CategoryId != 0)
				{
					p = ClientCategoryProducts.Find(order.Client.CategoryId).Products;
				}
				
				// The match is a case-insensitive name substring or a raw UPC substring against
				// the lowercased query, and uncategorised products (CategoryId 0) are skipped. For
				// example, "Milk" becomes "milk" and matches "Whole Milk". The query is lazy, so
				// each Count() call runs it again.
				var lst = p.Where (x => (x.Name.ToLowerInvariant ().IndexOf (templateCriteria) != -1 || x.Upc.Contains (templateCriteria)) && x.CategoryId!=0);

				if (lst.Count () == 0) {
					this.DisplayDialog(GetString(Resource.String.caption_alert), GetString(Resource.String.no_data_found));
					return;
				}
				// A single hit goes straight to AddItemActivity unless catalog and per-UoM display
				// are both on, in which case it still opens the filtered list.
				if (lst.Count () == 1) 
				{
					if (Config.UseCatalog  && Config.ShowProductsPerUoM){
						Intent intent;

						intent = new Intent (this, ActivityProvider.CreateActivity("ProductListActivity").GetType ());

						intent.PutExtra(orderIdIntent, order.OrderId );
						intent.PutExtra ("productSearch", templateCriteria);
						intent.PutExtra ("comingFromSearch", "yes");

						StartActivity (intent);
					} else{
						var activity = ActivityProvider.CreateActivity("AddItemActivity").GetType();

						// The using block disposes the intent's Java peer once StartActivity has
						// returned.
						using (var intent = new Intent(this, activity))
						{
							intent.PutExtra("productId", lst.ElementAt (0).ProductId);
							intent.PutExtra(orderIdIntent, order.OrderId );

							StartActivity (intent);
						}
					}
				} else
				{
					Intent intent;

					intent = new Intent (this, ActivityProvider.CreateActivity("ProductListActivity").GetType ());

					intent.PutExtra(orderIdIntent, order.OrderId );
					intent.PutExtra ("productSearch", templateCriteria);
					intent.PutExtra ("comingFromSearch", "yes");

					StartActivity (intent);
				}
			}
		}

		/// <summary>
		/// Filters categories live as the user types, except in product mode, where searching waits
		/// for submit; an exception is swallowed so a keystroke cannot crash the screen.
		/// </summary>
		void SearchBar_QueryTextChange (object sender, SearchView.QueryTextChangeEventArgs e)
		{
			if (inProducts.Checked)
				return;

			try{
				templateCriteria = e.NewText;
				RefreshListView();
			}
			catch{
				
			}
		}

		/// <summary>
		/// Rebuilds categoryList from FillCategoryList and applies templateCriteria, then binds a
		/// new adapter so that the list shows the filtered result.
		/// </summary>
		public void RefreshListView()
		{
			categoryList.Clear();

			FillCategoryList();

			if (!string.IsNullOrEmpty(templateCriteria))
			{
				// Case-insensitive substring filter; for example, "bev" keeps "Beverages". This
				// replaces categoryList with a new list.
				categoryList = categoryList.Where(x => x.Category.Name.ToLowerInvariant().Contains(templateCriteria.ToLowerInvariant())).ToList();
			}

			adapter = new ListAdapter (this, categoryList);
			listView.Adapter = adapter;
		}

		/// <summary>
		/// Opens the product list for the tapped category. When _searchCriteria is set, the shown
		/// rows come from a filtered list, so the tap position is mapped by filtering _categories
		/// again with the same uppercase Contains test.
		/// </summary>
		void ListViewClickHandler (object sender, AdapterView.ItemClickEventArgs e)
		{
            RecordGAEvent("Category selected row");

            Category category;

            if (string.IsNullOrEmpty(_searchCriteria))
            {
                category = categoryList[e.Position].Category;
            }
            else
            {
				category = _categories.Where(x => x.Name.ToUpper().Contains(_searchCriteria)).ToList()[e.Position];
            }

			Intent intent;

			// Par-level, consignment and full-template orders use ProductListActivity directly,
			// Load orders use the catalog, and all others use the provider's registered type.
			if (order.IsParLevel || order.OrderType == OrderType.Consignment || Config.UseFullTemplate)
			{
				intent = new Intent (this, typeof (ProductListActivity));
			} else if (order.OrderType == OrderType.Load) {
				intent = new Intent (this, typeof (ProductCatalogActivity));
			}
			else{
				intent = new Intent (this, ActivityProvider.CreateActivity("ProductListActivity").GetType ());
			}
			intent.PutExtra ("CategoryId", category.CategoryId);
			intent.PutExtra (orderIdIntent, orderId);
			// Boolean modes are passed as the strings "1" or "0", not as bool extras.
			intent.PutExtra (asCreditItemIntent, asCreditItem ? "1":"0");
			intent.PutExtra (consignmentCountingIntent, consignmentCounting ? "1":"0");
			intent.PutExtra (asReturnItemIntent, asReturnItem ? "1":"0");

			// The hidden and adjustment extras are sent only when that customization is enabled,
			// so receivers must handle their absence.
			if (Config.HiddenItemCustomization) {
				intent.PutExtra (hiddenItemIntent, hiddenItem);
				intent.PutExtra (adjustmentItemIntent, adjustmentItem);
			}

			StartActivity (intent);
		}

	    /// <summary>
	    /// Resolves the scanned product from an intent delivered with ourIntentAction and passes it
	    /// on unchanged, including null.
	    /// </summary>
	    void handleDecodeData(Intent i)
	    {
	        var p = this.FindScannedProduct (ourIntentAction, i, order);

	        HandleScannedProduct(p);
	    }

		protected override void OnNewIntent (Intent intent)
		{
			handleDecodeData (intent);

			// The intent is disposed only after handleDecodeData has finished reading it.
			intent.Dispose ();
		}

		/// <summary>
		/// The scanned text arrives as sender. Work runs on the UI thread between SetScannerWorking
		/// and ReleaseScanner, and the scanner is released on both the success path and the
		/// exception path. No match does nothing, one match is handled in place, and several
		/// matches open a list filtered by the UPC.
		/// </summary>
		public override void OnDecodeData(object sender, EventArgs e)
		{
			this.RunOnUiThread(() =>
				{
					var capturedScannedData = (string)sender;

					SetScannerWorking();
					try
					{
						var all = this.FindScannedProducts(capturedScannedData, order);

						if (all != null && all.Count > 0)
						{
							if (all.Count == 1 && all[0] !=null)
							{
								HandleScannedProduct(all[0]);
							}
							else if (all.Count > 1)
							{
								Intent intent = new Intent(this, ActivityProvider.CreateActivity("ProductListActivity").GetType());
								// The provider's list type is the default, replaced by the catalog
								// for Load orders or by ProductListActivity for par-level orders
								// or full consignment.
								if (order.OrderType == OrderType.Load)
									intent = new Intent(this, typeof(ProductCatalogActivity));
								else if (order.IsParLevel || (order.OrderType == OrderType.Consignment && Config.UseFullConsignment))
									intent = new Intent(this, typeof(ProductListActivity));

								intent.PutExtra(orderIdIntent, order.OrderId);
								intent.PutExtra("productSearch", capturedScannedData);
								intent.PutExtra("comingFromSearch", "yes");
								intent.PutExtra("isUPC", 1);
								intent.PutExtra(asCreditItemIntent, asCreditItem ? "1" : "0");

								if (Config.HiddenItemCustomization)
								{
									intent.PutExtra(hiddenItemIntent, hiddenItem);
									intent.PutExtra(adjustmentItemIntent, adjustmentItem);
								}

								StartActivity(intent);
							}
						}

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

	    /// <summary>
	    /// Checks run in order and the first that applies wins: Load goes to the catalog; par level
	    /// records the product and returns to the par-level screen; full consignment adds a line;
	    /// weight- or lot-tracked products on grouped templates go to the template details; catalog
	    /// mode goes to the catalog; credit asks for a credit type; anything else goes to
	    /// AddItemActivity. A null product does nothing.
	    /// </summary>
	    void HandleScannedProduct (DrameTia.Product product)
	    {
	        if (product != null)
	        {
	            var activity = ActivityProvider.CreateActivity("AddItemActivity").GetType();

				if (order.OrderType == OrderType.Load)
				{
					Intent intent1 = new Intent(this, typeof (ProductCatalogActivity));
					intent1.PutExtra(orderIdIntent, order.OrderId);
					intent1.PutExtra("productSearch", product.Upc);
					intent1.PutExtra("fromScannerIdIntent", product.ProductId);
					intent1.PutExtra("comingFromSearch", "yes");
					intent1.PutExtra("isUPC", 1);
					StartActivity(intent1);
					return;
				}
	            
				if (order.IsParLevel) {

					// In hidden-item or adjustment mode no par-level entry is created; only the
					// navigation happens.
					if (hiddenItem != 1 && adjustmentItem != 1) {
						ClientDailyParLevel.CreateNewParLevel (order.Client, product, 0, order.DepartmentUniqueId);
	                }

					Type newClass = typeof(ClientDailyParLevelActivity);

					if (Config.SalesByDepartment)
						newClass = typeof (TemplateByDepartmentActivity);

					Intent intent1 = new Intent (this, newClass);
					// Removing the saved states down to the target and adding ClearTop returns to
					// the existing par-level screen instead of stacking a new one.
					ActivityState.RemoveStatesUntilGetType (newClass.FullName);

					intent1.AddFlags (ActivityFlags.ClearTop);
					intent1.PutExtra (orderIdIntent, order.OrderId);
					intent1.PutExtra ("lastProduct", product.ProductId);

					if (Config.HiddenItemCustomization) {
						intent1.PutExtra (hiddenItemIntent, hiddenItem);
						intent1.PutExtra (adjustmentItemIntent, adjustmentItem);
					}

					StartActivity (intent1);

					return;
				} else if (order.OrderType == OrderType.Consignment && Config.UseFullConsignment) {
					Type d = typeof (FullConsignmentActivity);
					UtilAdd.AddNewLineInConsignment (this, product, order, d);
					return;
				}

				if (Config.ItemGroupedTemplate)
				{
					var type = order.OrderType;
					if (type == OrderType.Order || type == OrderType.Bill || type == OrderType.Credit || type == OrderType.Return)
					{
						if (product.SoldByWeight || product.UseLotAsReference || product.UseLot)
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
				}

	            // Catalog mode overrides the AddItemActivity type chosen earlier and passes the
	            // UPC as the search text.
	            if (Config.UseCatalog)
	            {
	                activity = typeof (ProductCatalogActivity);

	                Intent intent = new Intent(this, activity);
	                intent.PutExtra("orderId", order.OrderId);
	                intent.PutExtra("productSearch", product.Upc);
	                intent.PutExtra("comingFromSearch", "yes");
	                intent.PutExtra("fromScannerIdIntent", product.ProductId);
	                intent.PutExtra("isUPC", 1);
	                if (asCreditItem)
	                    intent.PutExtra(asCreditItemIntent, "1");

	                StartActivity(intent);
	                return;
	            }

				// The dialog preselects index 0 (saleable). creditTypeId is the index plus one, so
				// saleable sends 1 and damaged sends 2.
				if (asCreditItem)
				{
					AlertDialog.Builder builder = new AlertDialog.Builder(this);
					builder.SetTitle(GetString(Resource.String.select_credit_items_template_type));
					var options = new String[] {GetString(Resource.String.saleable), GetString(Resource.String.damaged)};

					int which = 0;

					builder.SetSingleChoiceItems(options, which, (sender1, e1) =>
						{
							which = e1.Which;
						});
					builder.SetPositiveButton(GetString(Resource.String.accept), (sender1, e1) =>
						{
							if (which > -1)
							{
								using (var creditIntent = new Intent(this, activity))
								{
									creditIntent.PutExtra(orderIdIntent, orderId);
									creditIntent.PutExtra("productId", product.ProductId);
									creditIntent.PutExtra(asCreditItemIntent, "1");
									creditIntent.PutExtra("fromScannerIdIntent", product.ProductId);
									creditIntent.PutExtra("creditTypeId", which + 1);
									StartActivity(creditIntent);
								}
							}
						});
					builder.SetNegativeButton(GetString(Resource.String.cancel), (b, c) =>
						{

						});

					AlertDialog dialog = builder.Create();
					builder.SetCancelable(false);
					dialog.Show();
					return;
				}

	            // Default path: open the add-item screen for this product in the current order.
	            using (var intent = new Intent(this, activity))
	            {
	                intent.PutExtra(orderIdIntent, orderId);
	                intent.PutExtra("productId", product.ProductId);

	                StartActivity(intent);
	            }
	        }
	    }

		/// <summary>
		/// A configured DefaultCreditDetType skips the dialog: "dump", in any case, means damaged,
		/// and any other non-empty value means saleable. Otherwise picking index 1 (damaged) passes
		/// true.
		/// </summary>
		void SelectCreditTypeForGroupedTemplate(Product selectedProduct)
		{
			if (!string.IsNullOrEmpty(Config.DefaultCreditDetType))
			{
				GoToGroupedItemTemplate(selectedProduct, Config.DefaultCreditDetType.ToLower() == "dump");
				return;
			}

			AlertDialog.Builder builder = new AlertDialog.Builder(this);
			var title = GetString(Resource.String.select_credit_items_template_type);
			builder.SetTitle(title);
			var options = new String[] {GetString(Resource.String.saleable), GetString(Resource.String.damaged)};

			int which = 0;

			builder.SetSingleChoiceItems(options, which, (sender1, e1) =>
				{
					which = e1.Which;

				});
			builder.SetPositiveButton(GetString(Resource.String.accept), (sender1, e1) =>
				{
					if (which > -1)
					{
						GoToGroupedItemTemplate(selectedProduct, which == 1);
					}

				});
			builder.SetNegativeButton(GetString(Resource.String.cancel), (b, c) =>
				{

				});

			AlertDialog b2 = builder.Create();
			builder.SetCancelable(false);
			b2.Show();
		}


		/// <summary>
		/// Trims the activity stack back to the order or credit template, then opens the details
		/// screen with ClearTop. itemType is 0 for non-credit, 1 for damaged credit and 2 for
		/// saleable credit.
		/// </summary>
		void GoToGroupedItemTemplate(Product product, bool damaged = false)
		{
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
			intent.PutExtra(itemTypeIntent, asCreditItem ? damaged ? 1 : 2 : 0);
			intent.PutExtra("fromCreditTemplateIntent", asCreditItem ? "1" : "0");
			StartActivity(intent);
		}

	    /// <summary>
	    /// Shows a one-line input dialog. OK uppercases the text into _searchCriteria and binds a
	    /// filtered copy of categoryList, leaving categoryList itself unchanged.
	    /// </summary>
	    void SearchButton_Click (object sender, EventArgs e)
	    {
            RecordGAEvent("Categories SearchClicked button");

            LayoutInflater factory = LayoutInflater.From(this);
            View textEntryView = factory.Inflate(Resource.Layout.alert_dialog_pos, null);
            AlertDialog.Builder builder = new AlertDialog.Builder(this);
            builder.SetView(textEntryView);
            TextView title = textEntryView.FindViewById<TextView>(Resource.Id.alert_pos_title);
            title.Text = GetString(Resource.String.enter_product_name);
            EditText userInput = textEntryView.FindViewById<EditText>(Resource.Id.txt_your_answer);
            userInput.Text = "";
            userInput.SetLines(1);
            userInput.SetMinLines(1);
            userInput.SetMaxLines(1);
            builder.SetCancelable(false);
            builder.SetPositiveButton(GetString(Resource.String.caption_ok), (sender1, e1) =>
            {
                // Empty input clears _searchCriteria, so the full list is shown again and taps
                // index categoryList directly.
                _searchCriteria = userInput.Text.ToUpperInvariant();
                var temList = categoryList;

                if (!string.IsNullOrEmpty(_searchCriteria))
                {
                    temList = categoryList.Where(x => x.Category.Name.ToUpper().Contains(_searchCriteria)).ToList();
                }

                adapter = new ListAdapter(this, temList);
                listView.Adapter = adapter;
            });
            builder.SetNegativeButton(GetString(Resource.String.cancel), (sender1, e1) =>
            {

            });

            AlertDialog alert = builder.Create();
            alert.Show();
            alert.Window.SetSoftInputMode(SoftInput.AdjustResize | SoftInput.StateVisible);
	    }

		/// <summary>
		/// Same navigation as ListViewClickHandler for a given category, except that consignment
		/// counting and full consignment choose ProductListActivity and UseFullTemplate is not
		/// checked.
		/// </summary>
		void CategorySelected(Category category)
		{
			Intent intent;

			if (consignmentCounting || order.IsParLevel || (order.OrderType==OrderType.Consignment && Config.UseFullConsignment))
			{
				intent = new Intent (this, typeof (ProductListActivity));
			} else if (order.OrderType == OrderType.Load) {
				intent = new Intent (this, typeof (ProductCatalogActivity));
			}
			else{
				intent = new Intent (this, ActivityProvider.CreateActivity("ProductListActivity").GetType ());
			}
			intent.PutExtra ("CategoryId", category.CategoryId);
			intent.PutExtra (orderIdIntent, orderId);
			intent.PutExtra (asCreditItemIntent, asCreditItem ? "1":"0");
			intent.PutExtra (consignmentCountingIntent, consignmentCounting ? "1":"0");
			intent.PutExtra (asReturnItemIntent, asReturnItem ? "1":"0");

			if (Config.HiddenItemCustomization) {
				intent.PutExtra (hiddenItemIntent, hiddenItem);
				intent.PutExtra (adjustmentItemIntent, adjustmentItem);
			}

			StartActivity (intent);
		}

		/// <summary>
		/// Holds an order line with its price field, unit of measure, price checkbox and an update
		/// flag.
		/// </summary>
		class T2 : Java.Lang.Object
		{
			public OdLine Line{ get; set; }

			public EditText Price{ get; set; }

			public UnitOfMeasure UoM{ get; set; }

			public bool UpdatePrice {get;set;}

			public CheckBox PriceCB{ get ;set; }
		}


		/// <summary>
		/// Holds an order line with a damaged flag and its lot and expiration buttons.
		/// </summary>
		class T3 : Java.Lang.Object
		{
			public OdLine Line{ get; set; }

			public bool Damaged{ get; set; }

			public Button LotButton { get; internal set; }

			public Button Expiration { get; internal set; }
		}

		partial class ListAdapter : BaseAdapter
		{
			/// <summary>
			/// The owning activity supplies the layout inflater and the order-sync methods used in
			/// GetView.
			/// </summary>
			protected CategoriesActivityNewCatalog activity;
		    public List<CategoryItem> Source { get; set; }

            public ListAdapter(CategoriesActivityNewCatalog context, List<CategoryItem> source)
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
		        // Ids are row positions, so they change whenever the source list is filtered or
		        // rebuilt.
		        return position;
		    }

		    /// <summary>
		    /// Reuses convertView when possible. On every bind it collects the category's products
		    /// from Product.Products, syncs them with the order (per UoM when configured), and
		    /// decides visibility, the nested adapter and the header tag.
		    /// </summary>
		    public override View GetView(int position, View convertView, ViewGroup parent) {
		        bool newView = convertView == null;

		        var line = Source [position];
				var vi = Resource.Layout.category_item;
				View view = convertView ?? activity.LayoutInflater.Inflate (vi, parent, false);
				LinearLayout header = view.FindViewById<LinearLayout> (Resource.Id.header);
				TextView text = view.FindViewById<TextView> (Resource.Id.text);

				text.Text = line.Category.Name;

				List<CatalogItem> productList = new List<CatalogItem>();
				var products = Product.Products.Where (x => x.CategoryId == line.Category.CategoryId);
				if (Config.ShowProductsPerUoM){
					productList = activity.SyncWithOrderperUoM (products.ToList ());
				}
				else{
					productList = activity.SyncWithOrder(products.ToList());
				}


				ImageView image = view.FindViewById<ImageView> (Resource.Id.image);
				// The arrow shows only when the row has subcategories or products. Both operands
				// of | are always evaluated, which gives the same result as || here.
				image.Visibility =  (line.Subcategories.Count > 0 | productList.Count > 0 ) ? ViewStates.Visible : ViewStates.Gone;

				NonScrollListView list = view.FindViewById<NonScrollListView> (Resource.Id.list);
				list.Visibility = ((line.Subcategories.Count > 0 | productList.Count > 0) && line.Open) ? ViewStates.Visible : ViewStates.Gone;

				// Expanded is set by Layout_Click and overrides Open, so a row the user opened
				// stays open after scrolling or rebinding.
				if (line.Category.Expanded)
				{
					list.Visibility = ViewStates.Visible;
				}

				List<Object> all = new List<Object> ();
				all.AddRange (line.Subcategories);
				all.AddRange (productList.ToList ());

				// Rows with subcategories list the subcategories first, then the products, in a
				// SublistAdapter tagged with T. Rows without them show only products, tagged with
				// T1.
				if (line.Subcategories.Count > 0)
				{
					list.Adapter = new SublistAdapter (activity, all);
					header.Tag = new T () { Item = line, Image = image, List = list, Products = productList.ToList () }; 
				} else
				{
					list.Adapter = new ProductListAdapter (activity, productList.ToList());
					header.Tag = new T1() { Item = line.Category, Image = image, List = list, Products = productList.ToList () };
				}

				// The arrow follows the final visibility, so it stays correct after the Expanded
				// override.
				if (list.Visibility == ViewStates.Gone) {
					image.SetImageResource (Resource.Drawable.arrow_right_w);
				} else {
					image.SetImageResource (Resource.Drawable.arrow_down_w);
				}

				// The click handler is attached only to newly inflated views, so a recycled header
				// never gains a second subscription; the handler reads Tag at click time, which
				// keeps it pointed at the current row.
				if (convertView == null)
				{
					header.Click += Layout_Click;

				}

		        return view;
		    }
			
			/// <summary>
			/// Toggles a row. Expanding sets Expanded, shows the list, measures its natural height
			/// and animates from 0 up to that height. Collapsing animates from the measured height
			/// down to 0 and hides the list when the animation ends.
			/// </summary>
			void Layout_Click (object sender, EventArgs e)
			{
				LinearLayout layout = sender as LinearLayout;

				if (layout.Tag is T)
				{
					var tag = layout.Tag as T;

					if (tag.List.Visibility.Equals(ViewStates.Gone))
					{
						tag.Item.Category.Expanded = true;

						tag.List.Visibility = ViewStates.Visible;
						tag.Image.SetImageResource(Resource.Drawable.arrow_down_w);
						// Unspecified specs let the non-scrolling list report its full content
						// height, which becomes the animation target.
						int widthSpec = View.MeasureSpec.MakeMeasureSpec(0, MeasureSpecMode.Unspecified);
						int heightSpec = View.MeasureSpec.MakeMeasureSpec(0, MeasureSpecMode.Unspecified);
						tag.List.Measure(widthSpec, heightSpec);

						var animator = SlideAnimator(0, tag.List.MeasuredHeight, tag.List);
						animator.Start();
					}
					else
					{
						tag.Item.Category.Expanded = false;

						int finalHeight = tag.List.MeasuredHeight;
						tag.Image.SetImageResource(Resource.Drawable.arrow_right_w);
						var animator = SlideAnimator(finalHeight, 0, tag.List);
						animator.Start();

						// Visibility becomes Gone only after the animation has finished, so the
						// shrink stays visible; setting it earlier would make the list vanish at
						// once.
						animator.AnimationEnd += (IntentSender, arg) =>
							{
								tag.List.Visibility = ViewStates.Gone;
							};
					}
				}
				else
				{
					var tag = layout.Tag as T1;
					if (tag.List.Visibility.Equals(ViewStates.Gone))
					{
						tag.Item.Expanded = true;
						tag.List.Visibility = ViewStates.Visible;
						tag.Image.SetImageResource(Resource.Drawable.arrow_down_w);
						int widthSpec = View.MeasureSpec.MakeMeasureSpec(0, MeasureSpecMode.Unspecified);
						int heightSpec = View.MeasureSpec.MakeMeasureSpec(0, MeasureSpecMode.Unspecified);
						tag.List.Measure(widthSpec, heightSpec);
						var animator = SlideAnimator(0, tag.List.MeasuredHeight, tag.List);
						animator.Start();
					}
					else
					{
						tag.Item.Expanded = false;
						int finalHeight = tag.List.MeasuredHeight;
						tag.Image.SetImageResource(Resource.Drawable.arrow_right_w);
						var animator = SlideAnimator(finalHeight, 0, tag.List);
						animator.Start();
						animator.AnimationEnd += (IntentSender, arg) =>
							{
								tag.List.Visibility = ViewStates.Gone;
							};
					}
				}
			}

			/// <summary>
			/// Builds an animator that the caller must start. On each frame it writes the animated
			/// value into LayoutParameters.Height, and assigning LayoutParameters back makes the
			/// list lay out again; for example, 0 to 300 grows the list to 300 pixels.
			/// </summary>
			private Android.Animation.ValueAnimator SlideAnimator(int start, int end, NonScrollListView list)
			{
				Android.Animation.ValueAnimator animator = Android.Animation.ValueAnimator.OfInt(start, end);
				animator.Update += (object sender, Android.Animation.ValueAnimator.AnimatorUpdateEventArgs e) =>
					{
						int value = (int)animator.AnimatedValue;
						ViewGroup.LayoutParams layoutParams = list.LayoutParameters;
						layoutParams.Height = value;
						list.LayoutParameters = layoutParams;
					};
				return animator;
			}
		}
	}
}
