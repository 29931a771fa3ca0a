/*
 * Shows a product catalog for one order as a list, lets the user change quantities, prices and
 * free-item flags per unit of measure, and writes each change straight back into the order.
 * OnCreate reads the order, item type, category and search text from the intent. PrepareList then
 * builds one AdvancedCatalogItem per product, with one AdvancedCatalogDetail per unit of measure,
 * and binds the order's existing lines to them. Filter and SortByCriteria narrow and order that
 * list before LinesAdapter renders it. Each row hosts a DetailsLineAdapter whose handlers edit
 * Order.Details, recalculate discounts, save the order and call RefreshTotals. The activity keeps
 * its intent values in ActivityState from start until Back, and lastDetail carries the last edited
 * line back when Done is pressed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Text;
using CalbeRix;
using DrameTia;

namespace AdvancedCatalog
{
	/// <summary>
	/// SingleTop delivers a new intent for this activity to the existing instance when it is
	/// already on top, instead of creating a second one.
	/// </summary>
	[Activity (Label = "@string/products", MainLauncher =false, LaunchMode = Android.Content.PM.LaunchMode.SingleTop)]
	[IntentFilter(new[] { "elmetro.advancedCatalog" }, Categories = new[] { Android.Content.Intent.CategoryDefault })]
	public class AdvancedCatalogActivity : ElmetroActivity
	{
		// Extra keys read in OnCreate and reused as keys of the saved ActivityState in OnStart, so
		// both places must agree on these strings.
		public const string orderIdIntent = "orderIdIntent";
		public const string itemTypeIntent = "itemTypeIntent";
		public const string categoryIdIntent = "categoryIdIntent";
		public const string searchIntent = "searchIntent";

		// Rows for every product in the current scope, rebuilt from scratch by PrepareList; Filter
		// only derives narrowed copies and never changes this list.
		List<AdvancedCatalogItem> lines = new List<AdvancedCatalogItem>();
		Button doneButton;
		TextView itemsTotalTV, termsTV, subtotalTV, discountTV, taxTV, totalTV;
		SearchView searchView;
		Button filterButton;
		TextView sortBy;
		ListView listview;
		// Looked up in OnCreate from the orderId extra and read without null checks throughout, so
		// the extra must name an existing order.
		Order order;
		// Null when the categoryId extra is absent or Category.Find finds nothing; PrepareList
		// then passes 0 and OnStart saves "0".
		Category category;
		// 0 for sale lines, 1 for damaged credits and any other positive value for credits,
		// matching the mapping in PrepareList and the typeTV label.
		public int itemType = 0;
		// Search text handed over by the caller; it is applied inside PrepareList, unlike
		// searchCriteria, which the search bar changes.
		string searchCriteriaFromCategories = "";

		SortBy currentSort;
		// Bit set of FilterCatalogBy values, 0 meaning no filter; built by the filter dialog and
		// tested with a bitwise and in Filter.
		int currentFilter;
		enum SortBy
		{
			ProductName
		}

		#region Criteria
		// Each value is a distinct power of two, so values can be added into currentFilter and
		// tested one by one; for example In_Stock plus In_Offer gives 18, and 18 & 2 is nonzero.
		enum FilterCatalogBy
		{
			In_Stock = 2,
			Previously_Ordered = 4,
			Never_Ordered =  8,
			In_Offer = 16
		}

		// Order line last touched by a price or quantity edit; DoneButton_Click sends its
		// OrderDetailId, or 0 when nothing was edited.
		OrderDetail lastDetail;

		// Lowercased text from the search bar, applied by Filter on every change.
		string searchCriteria = "";

		SortCriteria selectedCriteria = SortCriteria.ProductName;
		// Member order matters: CreateSortOptions lists members by value and SortButton_Click uses
		// the enum value as the dialog row index, so each member's value must equal its position.
		enum SortCriteria
		{
			ProductName,
			ProductCode,
			Category,
			InStock,
			Qty,
			Descending,
			OrderOfEntry
		}

		// Enum.GetValues returns the members ordered by value, so row i of the sort dialog is the
		// member with value i.
		List<SortCriteria> CreateSortOptions() {
			List<SortCriteria> result = new List<SortCriteria>();
			var sortCriteriaValues = Enum.GetValues(typeof(SortCriteria));
			foreach (var item in sortCriteriaValues)
			{
				result.Add((SortCriteria)item);
			}

			return result;
		}

		// Maps a criterion to its localized label for the dialog and the sortBy text; an unknown
		// value yields an empty label.
		string SortCriteriaName(SortCriteria criteria) {
			switch (criteria)
			{
			case SortCriteria.ProductName:
				return GetString(Resource.String.ProductName);
			case SortCriteria.ProductCode:
				return GetString(Resource.String.Code);
			case SortCriteria.Category:
				return GetString(Resource.String.Category);
			case SortCriteria.InStock:
				return GetString(Resource.String.Inventory);
			case SortCriteria.Qty:
				return GetString(Resource.String.Qty);
			case SortCriteria.Descending:
				return GetString(Resource.String.Descending);
			case SortCriteria.OrderOfEntry:
				return GetString(Resource.String.OrderOfEntry);
			default:
				return "";
			}
		}

		// Opens a single-choice dialog preselected with the current criterion. Tapping a row
		// writes selectedCriteria at once; OK then relabels sortBy and calls Refresh, which
		// re-sorts the list inside PrepareList. Tapping outside the dialog doesn't close it.
		void SortButton_Click (object sender, EventArgs e)
		{
			Android.App.AlertDialog.Builder alert = new Android.App.AlertDialog.Builder(this);
			alert.SetTitle(GetString(Resource.String.SortBy));

			int whichIndex = ((int)selectedCriteria);
			alert.SetSingleChoiceItems(CreateSortOptions().Select(x => SortCriteriaName(x)).ToArray(), whichIndex, (o, args) => {
				whichIndex = args.Which;
				selectedCriteria = (SortCriteria)whichIndex;
			});

			alert.SetCancelable(false);
			alert.SetPositiveButton(GetString(Resource.String.Ok), delegate {
				sortBy.Text = GetString(Resource.String.SortBy) + SortCriteriaName(selectedCriteria);
				Refresh();
			});
			alert.SetNegativeButton(GetString(Resource.String.Cancel), delegate {
			});

			Android.App.AlertDialog diag = alert.Create();
			diag.Show();
		}

		// Returns a new ordered list for the chosen criterion and leaves source untouched; LINQ
		// ordering is stable, so ties keep their previous order.
		List<AdvancedCatalogItem> SortByCriteria (SortCriteria selectedCriteria, List<AdvancedCatalogItem> source) {
			var result = source;
			switch (selectedCriteria)
			{
			case SortCriteria.ProductName:
				result = source.OrderBy(x => x.Product.Name).ToList();
				break;
			case SortCriteria.ProductCode:
				result = source.OrderBy(x => x.Product.Code).ToList();
				break;
			case SortCriteria.Category:
				// Pairs each line with its category name in T so the list can be ordered by
				// category name and then by product name; a product whose category isn't in
				// Category.Categories gets an empty name and sorts first.
				var cU = new List<T>();
				foreach (var item in source)
				{
					var t = new T();
					var cat = Category.Categories.FirstOrDefault(x => x.CategoryId == item.Product.CategoryId);
					t.CategoryName = cat == null ? string.Empty : cat.Name;
					t.Line = item;

					cU.Add(t);
				}

				result = cU.OrderBy(x => x.CategoryName).ThenBy(x => x.Line.Product.Name).Select(x => x.Line).ToList();
				break;
			case SortCriteria.Qty:
				// Largest ordered amount first. Qty is summed over all bound details, but only
				// when the first detail is bound; otherwise the line counts as 0. Example: a case
				// detail with 2 and a unit detail with 5 gives 7.
				result = source.OrderByDescending(x => {
					if (x.Details.Count() > 0 && x.Details.FirstOrDefault().Detail != null)
					{
						return x.Details.Sum(b => b.Detail != null ? b.Detail.Qty : 0);
					}
					else
					{
						return 0;
					}
				}).ToList();
				break;
			case SortCriteria.InStock:
				// Highest stock first, using the rounded warehouse inventory.
				result = source.OrderByDescending(x => GetCurrentInventory(x.Product)).ToList();
				break;
			case SortCriteria.Descending:
				// Product name from Z to A.
				result = source.OrderByDescending(x => x.Product.Name).ToList();
				break;
			case SortCriteria.OrderOfEntry:
				// Lines already in the order come first by the OrderDetailId of their first
				// detail; unbound lines get int.MaxValue and fall to the end in their previous
				// order.
				result = source.OrderBy(x => {
					if (x.Details.Count > 0 && x.Details.FirstOrDefault().Detail != null)
						return x.Details.FirstOrDefault().Detail.OrderDetailId;

					return int.MaxValue;
				}).ToList();
				break;
			default: // Sort by product name
				result = source.OrderBy(x => x.Product.Name).ToList();
				break;
			}

			return result;
		}


		// Returns the warehouse inventory rounded to Config.Round decimals, for example 3.456 with
		// Round 2 gives 3.46.
		protected double GetCurrentInventory (Product line) {
			double cases = line.CurrentWarehouseInventory;

			// Round the final quantity 
			return Math.Round (cases, Config.Round);
		}
		#endregion Criteria


		// Views must exist before termsTV is filled, so InitializeActivity runs first. Each extra
		// is read only when present, otherwise falling back to 0 or an empty search. Filter isn't
		// run here; at creation currentFilter and searchCriteria are still empty, so the full
		// sorted list is shown.
		protected override void OnCreate (Bundle savedInstanceState)
		{
			base.OnCreate (savedInstanceState);

			InitializeActivity ();

			int orderId = 0;
			// Extras are read with Get and ToString before conversion, so the id is accepted
			// whether it was put as a number or as text.
			if (Intent.Extras != null && Intent.Extras.Get(orderIdIntent) != null)
				orderId = Convert.ToInt32(Intent.Extras.Get(orderIdIntent).ToString());

			int categoryId = 0;
			if (Intent.Extras != null && Intent.Extras.Get (categoryIdIntent) != null) {
				categoryId = Convert.ToInt32 (Intent.Extras.Get (categoryIdIntent).ToString ());
			}

			if (Intent.Extras != null && Intent.Extras.Get (searchIntent) != null) {
				searchCriteriaFromCategories = Intent.Extras.Get (searchIntent).ToString ();
			}


			if (Intent.Extras != null && Intent.Extras.Get(itemTypeIntent) != null)
				itemType = Convert.ToInt32(Intent.Extras.Get(itemTypeIntent).ToString());

			order = Order.Orders.FirstOrDefault(x => x.OrderId == orderId);
			category = Category.Find (categoryId);
			PrepareList ();
			termsTV.Text = GetString (Resource.String.Terms) + order.Term;
			listview.Adapter = new LinesAdapter (this, lines);

			RefreshTotals ();
		}

		// Binds the layout's views and hooks the search, filter, sort and done handlers. With
		// Config.HidePriceInTransaction the money fields are made Invisible rather than Gone, so
		// they keep their space in the layout.
		void InitializeActivity ()
		{
			SetContentView(Resource.Layout.AdvancedCatalog);

			doneButton = FindViewById<Button> (Resource.Id.doneButton);
			itemsTotalTV = FindViewById<TextView> (Resource.Id.itemsTotalTV);
			termsTV = FindViewById<TextView> (Resource.Id.termsTV);
			subtotalTV = FindViewById<TextView> (Resource.Id.subtotalTV);
			discountTV = FindViewById<TextView> (Resource.Id.discountTV);
			taxTV = FindViewById<TextView> (Resource.Id.taxTV);
			totalTV = FindViewById<TextView> (Resource.Id.totalTV);

			searchView = FindViewById<SearchView> (Resource.Id.searchView);
			searchView.SetIconifiedByDefault (true);
			searchView.QueryTextChange += SearchBar_QueryTextChange;

			filterButton = FindViewById<Button> (Resource.Id.filterButton);
			filterButton.Click += FilterButton_Click;

			sortBy = this.FindViewById<TextView> (Resource.Id.sortByButton);
			sortBy.Click += SortButton_Click;

			listview = FindViewById<ListView> (Resource.Id.listview);
			doneButton.Click += DoneButton_Click;

			if (Config.HidePriceInTransaction) {
				subtotalTV.Visibility = ViewStates.Invisible;
				taxTV.Visibility = ViewStates.Invisible;
				discountTV.Visibility = ViewStates.Invisible;
				totalTV.Visibility = ViewStates.Invisible;
			}
		}

		// Rebuilds lines from the order and product data, then reapplies the current filters and
		// search, which also replaces the adapter.
		public void Refresh () {
			PrepareList ();
			Filter ();
		}

		// Builds the filter dialog from FilterView. Checkboxes start from the bits in
		// currentFilter; the in-order and not-in-order boxes are hidden and never read. Clear only
		// unchecks the boxes, and nothing changes until Apply rebuilds currentFilter and calls
		// Filter.
		private void FilterButton_Click(object sender, EventArgs e)
		{
			Android.App.AlertDialog.Builder alert = new Android.App.AlertDialog.Builder(this);
			alert.SetTitle(GetString(Resource.String.Filters));

			LayoutInflater inflater = LayoutInflater.From(this);
			var filters = inflater.Inflate(Resource.Layout.FilterView, null);
			Button clearFiltersButton = filters.FindViewById<Button>(Resource.Id.clearFiltersButton);
			CheckBox inStock = filters.FindViewById<CheckBox>(Resource.Id.inStockCheckbox);
			CheckBox notInOrder = filters.FindViewById<CheckBox>(Resource.Id.notInOrderCheckbox);
			CheckBox inOrder = filters.FindViewById<CheckBox>(Resource.Id.inOrderCheckbox);
			CheckBox prevOrdered = filters.FindViewById<CheckBox>(Resource.Id.previouslyOrderedCheckbox);
			CheckBox neverOrdered = filters.FindViewById<CheckBox>(Resource.Id.neverOrderedCheckbox);
			CheckBox inOffer = filters.FindViewById<CheckBox>(Resource.Id.inOfferCheckbox);

			clearFiltersButton.Click += delegate {
				inStock.Checked = false;
				notInOrder.Checked = false;
				inOrder.Checked = false;
				prevOrdered.Checked = false;
				neverOrdered.Checked = false;
				inOffer.Checked = false;
			};

			inStock.Checked = ((currentFilter & (int)FilterCatalogBy.In_Stock) > 0);
			notInOrder.Visibility = ViewStates.Gone;
			inOrder.Visibility = ViewStates.Gone;
			prevOrdered.Checked = ((currentFilter & (int)FilterCatalogBy.Previously_Ordered) > 0);
			neverOrdered.Checked = ((currentFilter & (int)FilterCatalogBy.Never_Ordered) > 0);
			inOffer.Checked = ((currentFilter & (int)FilterCatalogBy.In_Offer) > 0);

			alert.SetView(filters);

			alert.SetPositiveButton(GetString(Resource.String.Apply), (sender1, e1) =>
			{
				// Starts from zero so unchecked boxes drop their bits; each flag is a distinct
				// bit, so adding them gives the same result as combining them with or.
				currentFilter = 0;

				if (inStock.Checked)
				{
					currentFilter += (int)FilterCatalogBy.In_Stock;
				}
				if (prevOrdered.Checked)
				{
					currentFilter += (int)FilterCatalogBy.Previously_Ordered;
				}
				if (neverOrdered.Checked)
				{
					currentFilter += (int)FilterCatalogBy.Never_Ordered;
				}
				if (inOffer.Checked)
				{
					currentFilter += (int)FilterCatalogBy.In_Offer;
				}

				Filter();
			});
			alert.SetCancelable(false);

			Android.App.AlertDialog diag = alert.Create();
			diag.Show();
			// Keeps the soft keyboard shown while the dialog is open.
			diag.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);
		}

		// Records the intent values under this activity's type name the first time it starts, so
		// ActivityState holds the order, item type, category and search it was opened with; an
		// existing entry is left as is. order must already be set, which OnCreate does.
		protected override void OnStart()
		{
			base.OnStart();

			var state = ActivityState.GetState(this.GetType().FullName);
			if (state == null)
			{
				state = new ActivityState();
				state.ActivityType = GetType().FullName;
				state.State[orderIdIntent] = order.OrderId.ToString();
				state.State[itemTypeIntent] = itemType.ToString();
				state.State[categoryIdIntent] = category != null ? category.CategoryId.ToString() : "0";
				state.State[searchIntent] = searchCriteriaFromCategories;

				ActivityState.AddState(state);
			}
		}

		protected override void OnResume()
		{
			base.OnResume();
			LoadNextActivity();
		}

		// On Back, this activity's saved state is removed before the default key handling runs.
		public override bool OnKeyDown(Keycode keyCode, KeyEvent e)
		{
			if (keyCode == Keycode.Back)
			{
				var state = ActivityState.GetState(this.GetType().FullName);
				if (state != null)
					ActivityState.RemoveState(state);
			}

			return base.OnKeyDown(keyCode, e);
		}

		// Returns to AdvancedTemplateActivity with ClearTop after dropping saved states up to that
		// type, passing the order id and the id of the last edited line, or 0 when none was
		// edited.
		private void DoneButton_Click(object sender, EventArgs e)
		{
			var type = typeof(AdvancedTemplateActivity);
			Intent intent = new Intent (this, type);
			ActivityState.RemoveStatesUntilGetType(type.FullName);
			intent.AddFlags (ActivityFlags.ClearTop);
			intent.PutExtra ("orderId", order.OrderId);
			if (lastDetail != null)
				intent.PutExtra ("lastDetail", lastDetail.OrderDetailId);
			else
				intent.PutExtra ("lastDetail", 0);
			
			StartActivity (intent);
		}

		// Each change lowercases the query and refilters, which replaces the adapter.
		private void SearchBar_QueryTextChange(object sender, SearchView.QueryTextChangeEventArgs e)
		{
			searchCriteria = e.NewText.ToLower();
			Filter();
		}

		// Applies each active filter in turn to lines, so filters combine with and; choosing both
		// Previously_Ordered and Never_Ordered leaves an empty list. The result is shown through a
		// new LinesAdapter, and lines itself is not changed.
		private void Filter()
		{
			List<AdvancedCatalogItem> categoryList = lines;

			// inventory
			if ((currentFilter & (int)FilterCatalogBy.In_Stock) > 0)
			{
				categoryList = categoryList.Where(x => x.Product.CurrentWarehouseInventory > 0).ToList();
			}

			//previously ordered
			if ((currentFilter & (int)FilterCatalogBy.Previously_Ordered) > 0)
			{
				categoryList = categoryList.Where(x => x.History.Count > 0).ToList();
			}
			//never ordered
			if ((currentFilter & (int)FilterCatalogBy.Never_Ordered) > 0)
			{
				categoryList = categoryList.Where(x => x.History.Count == 0).ToList();
			}
			//offers
			if ((currentFilter & (int)FilterCatalogBy.In_Offer) > 0)
			{
				// Gathers the listed products' ids and nonzero discount category ids and takes the
				// client's visible offers that match either. A line is kept when its product is an
				// offer product or shares a nonzero discount category with one. Example: an offer
				// on a product in discount category 5 also keeps every other line in category 5.
				var prods = categoryList.Select(x => x.Product.ProductId).ToList();
				var discCat = categoryList.Where(x => x.Product.DiscountCategoryId > 0).Select(y => y.Product.DiscountCategoryId).ToList();
				var prodsWithOffer = Offer.GetOffersVisibleToClient(order.Client).Where(x => prods.Contains(x.ProductId) || discCat.Contains(x.Product.DiscountCategoryId)).Select(x => x.Product).ToList();

				categoryList = categoryList.Where(x => prodsWithOffer.Any(y => y.ProductId == x.Product.ProductId || (y.DiscountCategoryId > 0 && y.DiscountCategoryId == x.Product.DiscountCategoryId))).ToList();
			}
			     
			
			//any text
			if (!string.IsNullOrEmpty(searchCriteria))
			{
				// The search text is split on spaces and each word is handed to MatchInName.
				var searchValues = searchCriteria.Split(' ').ToList();
				categoryList = categoryList.Where(x => x.Product.MatchInName(searchValues)).ToList();
			}

			// After the word match, the adapter also keeps only names whose lowercased text
			// contains the whole search string, spaces included; for example "red box" needs those
			// words next to each other in the name.
			listview.Adapter = new LinesAdapter(this, categoryList.Where(x => x.Product.Name.ToLowerInvariant().Contains(searchCriteria)).ToList());
		}

		// Rebuilds lines for the order. It fetches the products in scope, applies the caller's
		// search, attaches purchase history and creates one priced detail per unit of measure. It
		// then binds the order's existing lines and sorts. Every call creates new item and detail
		// objects, so an adapter still holding the old list shows old objects until it is
		// replaced.
		private void PrepareList()
		{
			lines = new List<AdvancedCatalogItem> ();

			// An itemType above 0 asks for the credit product list; the category id is 0 when no
			// category was given.
			var activeProducts = Product.GetProductListForOrder (order, itemType > 0, category != null ? category.CategoryId : 0);

			if (!string.IsNullOrEmpty (searchCriteriaFromCategories)) {
				var searchValues1 = searchCriteriaFromCategories.Split (' ').ToList ();
				activeProducts = activeProducts.Where (x => x.MatchInName (searchValues1)).ToList ();
			}

			// Client history is loaded once and cached on the client, so later rebuilds reuse it.
			if (order.Client.ClientProductHistory == null)
				order.Client.ClientProductHistory = InvoiceDetail.GetProductHistoryDictionary(order.Client, false);
			var history = order.Client.ClientProductHistory;
			foreach (var p in activeProducts)
			{
				var item = new AdvancedCatalogItem { Product = p };
				lines.Add(item);

				// History keys are matched by ProductId. Entries are sorted newest first because
				// the row view shows History[0] to History[2] as the latest purchases.
				var key = history.Keys.FirstOrDefault(x => x.ProductId == p.ProductId);
				if (key != null)
				{
					item.History = history[key].OrderByDescending(x => x.Date).ToList();
				}

				// A product without units gets a single detail with UoM null at the base price. A
				// special client price replaces both the expected and the shown price and marks
				// the detail IsFromEspecial.
				if (p.UnitOfMeasures.Count == 0)
				{
					AdvancedCatalogDetail det = new AdvancedCatalogDetail { Product = p };
					// The credit and damaged flags passed for pricing come from itemType: above 0
					// means credit and 1 means damaged.
					det.ExpectedPrice = Product.GetPriceForProduct(p, order, itemType > 0, (itemType == 1), true);
					double discountedPrice = 0;

					if (Offer.ProductHasSpecialPriceForClient(p, order.Client, out discountedPrice))
					{
						det.ExpectedPrice = discountedPrice;
						det.Price = discountedPrice;
						det.IsFromEspecial = true;
					} else {
						det.Price = det.ExpectedPrice;
					}

					item.Details.Add(det);
				}
				else
				{
					// One detail per unit; the per-unit price, special or not, is multiplied by
					// the unit's Conversion, so a base price of 2.50 with a conversion of 12 shows
					// 30.00.
					foreach (var item1 in p.UnitOfMeasures)
					{
						AdvancedCatalogDetail det = new AdvancedCatalogDetail { Product = p };
						det.ExpectedPrice = Product.GetPriceForProduct(p, order, itemType > 0, (itemType == 1), true);
						double discountedPrice = 0;

						if (Offer.ProductHasSpecialPriceForClient(p, order.Client, out discountedPrice))
						{
							det.ExpectedPrice = discountedPrice;
							det.Price = discountedPrice;
							det.IsFromEspecial = true;
						} else {
							det.Price = det.ExpectedPrice;
						}
						det.UoM = item1;

						det.ExpectedPrice *= item1.Conversion;
						det.Price *= item1.Conversion;

						item.Details.Add(det);
					}
				}
			}

			//Adding the details from the order to the list
			foreach (var item in order.Details)
			{
				// Maps each order line to this screen's item types: not credit is 0, damaged
				// credit is 1 and other credit is 2. Lines of another type, and products not in
				// the list, are skipped.
				var itType = item.IsCredit ? (item.Damaged ? 1 : 2) : 0;
				if (itType != itemType)
					continue;
				
				var line = lines.FirstOrDefault(x =>  x.Product.ProductId == item.Product.ProductId);
				if (line == null)
					continue;
				
				// The detail is chosen by unit of measure, so a line without a unit only matches a
				// product with no units. The order's own price replaces the catalog price, and
				// IsFromEspecial stays true only while that price equals the special price for
				// that unit.
				var det = line.Details.FirstOrDefault(x => EqualsUom(x.UoM, item.UnitOfMeasure));
				if (det != null)
				{
					det.Price = item.Price;
					det.Detail = item;

					//validates if is from especial
					double price = 0;
					if (Offer.ProductHasSpecialPriceForClient(item.Product, order.Client, out price, item.UnitOfMeasure))
					{
						det.IsFromEspecial = det.Price == price;
					}
				}
			}

			// Sorting comes last so the bindings made above are seen by the Qty and OrderOfEntry
			// criteria.
			lines = SortByCriteria(selectedCriteria, lines);
		}

		// Two missing units count as equal; otherwise both must exist and share an Id.
		private bool EqualsUom(UnitOfMeasure uom1, UnitOfMeasure uom2)
		{
			if (uom1 == null && uom2 == null)
				return true;
			
			return uom1 != null && uom2 != null && uom1.Id == uom2.Id;
		}

		// Rewrites the totals bar from the order; money uses the current culture's currency
		// format.
		private void RefreshTotals()
		{
			itemsTotalTV.Text = GetString (Resource.String.Qty) + order.Details.Sum(x => x.Qty).ToString();
			subtotalTV.Text = GetString (Resource.String.Subtotal) + order.CalculateItemCost().ToString("C");
			discountTV.Text = GetString (Resource.String.Discount) + order.CalculateDiscount().ToString("C");
			taxTV.Text = GetString (Resource.String.Tax) + order.CalculateTax().ToString("C");
			totalTV.Text = GetString (Resource.String.Total) + order.OrderTotalCost().ToString("C");
		}

		// Pairs a line with its category name so the category sort can order by name and then by
		// product name.
		private class T {
			public string CategoryName { get; set; }
			public AdvancedCatalogItem Line { get; set; }
		}

		// Renders one row per catalog item: name, image, item type label, up to three past
		// purchases, on-hand text and a nested list of unit details. Source is the list Filter
		// produced, and GetItem returns null, so rows are addressed by position.
		protected class LinesAdapter: BaseAdapter
		{
			protected AdvancedCatalogActivity activity;

			public List<AdvancedCatalogItem> Source { get; set; }

			public LinesAdapter(AdvancedCatalogActivity context, List<AdvancedCatalogItem> list)
			{
				this.activity = context;
				this.Source = list;
			}

			#region implemented abstract members of BaseAdapter
			public override int Count
			{
				get { return Source.Count; }
			}

			public override Java.Lang.Object GetItem (int position)
			{
				return null;
			}

			public override long GetItemId (int position)
			{
				return position;
			}

			public override  View GetView (int position, Android.Views.View convertView, ViewGroup parent)
			{
				bool newView = convertView == null;
				// Reuses a recycled row when one is given, so every field below is reset for the
				// new item because the view may still show the previous product.
				View view = convertView ?? activity.LayoutInflater.Inflate(Resource.Layout.AdvancedCatalogProduct, parent, false);
				AdvancedCatalogItem item = Source[position];

				TextView productName = view.FindViewById<TextView> (Resource.Id.productName);
				ImageView productImage = view.FindViewById<ImageView> (Resource.Id.CatalogImage);
				TextView ohTV = view.FindViewById<TextView> (Resource.Id.ohTV);
				TextView typeTV = view.FindViewById<TextView> (Resource.Id.typeTV);
				TextView neverOrderedTV = view.FindViewById<TextView> (Resource.Id.neverOrderedTV);
				LinearLayout lastOrderll = view.FindViewById<LinearLayout> (Resource.Id.lastOrederLayout);
				NonScrollListView uomsLV = view.FindViewById<NonScrollListView> (Resource.Id.uomListView);

				productName.Text = item.Product.Name;

				bool haveImage = false;
				string imageUri;
				Android.Net.Uri uri;
				// An image loading error is logged and the row still renders; haveImage then stays
				// false, so no image click is attached.
				try
				{
					imageUri = ProductImage.GetProductImage(item.Product.ProductId);
					if (imageUri != null)
					{
						uri = Android.Net.Uri.FromFile(new Java.IO.File(imageUri));
						productImage.SetImageURI(uri);
						haveImage = true;
					}
					else
					{
						productImage.SetImageResource(Resource.Drawable.nouserpic);
					}
				}
				catch (Exception ex)
				{
					Logger.CreateLog(ex);
				}

				// itemType 0 shows no label, 1 shows Damaged and any other value shows Credit.
				if (activity.itemType == 0)
				{
					typeTV.Text = "";
				}
				else if (activity.itemType == 1)
				{
					typeTV.Text = activity.GetString(Resource.String.Damaged);
				}
				else
				{
					typeTV.Text = activity.GetString(Resource.String.Credit);
				}

				// History is newest first, so index 0 is the last purchase. The second and third
				// slots are cleared when there are fewer entries, so a recycled row doesn't keep
				// old text.
				if (item.History.Count == 0)
				{
					neverOrderedTV.Visibility = ViewStates.Visible;
					lastOrderll.Visibility = ViewStates.Gone;
				}
				else
				{
					neverOrderedTV.Visibility = ViewStates.Gone;
					lastOrderll.Visibility = ViewStates.Visible;
					var dateTVProductHistory = view.FindViewById<TextView>(Resource.Id.dateProductHistoryTV);
					var qtyPriceTVProductHistory = view.FindViewById<TextView>(Resource.Id.qtyPriceProductHistoryTV);
					dateTVProductHistory.Text = item.History[0].Date.ToShortDateString();
					if (Config.HidePriceInTransaction)
					{
						qtyPriceTVProductHistory.Text = string.Format("{0}", item.History[0].Quantity);
					}
					else
					{
						qtyPriceTVProductHistory.Text = string.Format("{0} @ {1}", item.History[0].Quantity, item.History[0].Price.ToString("C"));
					}
					var date1 = view.FindViewById<TextView>(Resource.Id.dateProductHistoryTV1);
					var detail1 = view.FindViewById<TextView>(Resource.Id.qtyPriceProductHistoryTV1);
					if (item.History.Count > 1)
					{
						date1.Text = item.History[1].Date.ToShortDateString();
						if (Config.HidePriceInTransaction)
						{
							detail1.Text = string.Format("{0}", item.History[1].Quantity);
						}
						else
						{
							detail1.Text = string.Format("{0} @ {1}", item.History[1].Quantity, item.History[1].Price.ToString("C"));
						}
					}
					else
					{
						date1.Text = detail1.Text = "";
					}
					var date2 = view.FindViewById<TextView>(Resource.Id.dateProductHistoryTV2);
					var detail2 = view.FindViewById<TextView>(Resource.Id.qtyPriceProductHistoryTV2);
					if (item.History.Count > 2)
					{
						date2.Text = item.History[2].Date.ToShortDateString();
						if (Config.HidePriceInTransaction)
						{
							detail2.Text = string.Format("{0}", item.History[2].Quantity);
						}
						else
						{
							detail2.Text = string.Format("{0} @ {1}", item.History[2].Quantity, item.History[2].Price.ToString("C"));
						}
					}
					else
					{
						date2.Text = detail2.Text = "";
					}
				}

				//oh
				var oh = item.Product.GetInventory(activity.order.AsPresale, false);
				var ohText = "";
				if (item.Product.UnitOfMeasures.Count > 0)
				{
					var uom = item.Product.UnitOfMeasures.FirstOrDefault(x => x.IsDefault);
					if (uom != null)
					{
						oh /= uom.Conversion;
						ohText = uom.Name;
					}
				}
				ohTV.Text = "OH: " + Math.Round(oh, Config.Round) + " " + ohText;
				
				if (Math.Round(oh, Config.Round) <= 0)
					ohTV.SetTextColor(activity.Resources.GetColor(Resource.Color.BloodRed));
				else
					ohTV.SetTextColor(activity.Resources.GetColor(Resource.Color.DefaultText));

				// A new detail adapter is made on every bind and gets ohTV, so quantity edits can
				// update this row's on-hand text.
				uomsLV.Adapter = new DetailsLineAdapter(activity, item, ohTV);
				uomsLV.Visibility = item.Details.Count == 0 ? ViewStates.Gone : ViewStates.Visible;

				// Tags carry the current item because handlers are shared. Each handler is removed
				// before being added, so a recycled row doesn't fire twice. The image handler is
				// only added back when an image was found.
				productImage.Tag = item;
				productName.Tag = item;
				ohTV.Tag = item;

				productImage.Click -= ProductImage_Click;
				productName.Click -= ProductName_Click;
				ohTV.Click -= ProductName_Click;

				productName.Click += ProductName_Click;
				ohTV.Click += ProductName_Click;

				if (haveImage)
				{
					productImage.Click += ProductImage_Click;
				}

				return view;
			}
			#endregion

			/// <summary>
			/// Opens product details for the order's client and the tagged product.
			/// </summary>
			private void ProductName_Click (object sender, EventArgs e)
			{
				var tv = sender as TextView;
				var item = tv.Tag as AdvancedCatalogItem;

				using (Intent intent = new Intent (activity, typeof (ProductDetailsActivity)))
				{
					intent.PutExtra ("clientId", activity.order.Client.ClientId);
					intent.PutExtra ("productId", item.Product.ProductId);

					activity.StartActivity (intent);
				}
			}

			/// <summary>
			/// Records the event and opens the full image for the tagged product; this handler is
			/// attached only when an image exists.
			/// </summary>
			private void ProductImage_Click (object sender, EventArgs e)
			{
				var iv = sender as ImageView;
				var item = iv.Tag as AdvancedCatalogItem;

				activity.RecordGAEvent("ViewImage button");

				using (Intent intent = new Intent (activity, typeof (ProductImageActivity)))
				{
					intent.PutExtra ("productId", item.Product.ProductId);

					activity.StartActivity (intent);
				}
			}

			class T: Java.Lang.Object {
				public UnitOfMeasure SelectedUoM { get; set; }
				public List<UnitOfMeasure> List { get; set; }
			}

			/// <summary>
			/// Shows each unit detail of one catalog item with its price, quantity, plus and minus
			/// buttons and free-item box. Source is the item's own Details list, so edits here
			/// change the objects PrepareList built and, through Detail, the order's lines.
			/// </summary>
			protected class DetailsLineAdapter: BaseAdapter
			{
				protected AdvancedCatalogActivity activity;
				public AdvancedCatalogItem Line { get; set; }
				protected List<AdvancedCatalogDetail> Source { get; set; }
				/// <summary>
				/// Reads the activity's order on each use.
				/// </summary>
				public Order Order { get { return activity.order; } }
				public TextView OhET {get;set;}

				public DetailsLineAdapter (AdvancedCatalogActivity context, AdvancedCatalogItem line, TextView oh)
				{
					this.activity = context;
					this.Line = line;
					this.Source = line.Details;
					this.OhET = oh;
				}

				#region implemented abstract members of BaseAdapter
				public override int Count
				{
					get { return Source.Count; }
				}

				public override Java.Lang.Object GetItem (int position)
				{
					return null;
				}

				public override long GetItemId (int position)
				{
					return position;
				}

				/// <summary>
				/// Fields and tags are refreshed on every bind, but click handlers are attached
				/// only when the view is first inflated. Handlers read the detail from the tag, so
				/// a reused view acts on the detail it now shows.
				/// </summary>
				public override View GetView (int position, View convertView, ViewGroup parent)
				{
					bool newView = convertView == null;
					View view = convertView ?? activity.LayoutInflater.Inflate(Resource.Layout.AdvancedCatalogDetail, parent, false);
					AdvancedCatalogDetail item = Source[position];

					var freeItemCB = view.FindViewById<CheckBox> (Resource.Id.freeItemCB);
					var uomTV = view.FindViewById<TextView> (Resource.Id.uomInfoTV);
					var priceET = view.FindViewById<TextView> (Resource.Id.priceTV);
					var decButton = view.FindViewById<Button> (Resource.Id.decButton);
					var incButton = view.FindViewById<Button> (Resource.Id.incButton);
					var qtyET = view.FindViewById<TextView> (Resource.Id.qtyTV);

					if (!Config.AllowFreeItems)
						freeItemCB.Visibility = ViewStates.Invisible;
					
					if ( Config.HidePriceInTransaction)
						priceET.Visibility = ViewStates.Invisible;
					
					if (item.UoM != null)
					{
						uomTV.Visibility = ViewStates.Visible;
						uomTV.Text = activity.GetString (Resource.String.Uom) + item.UoM.Name;
					}
					else
					{
						uomTV.Visibility = ViewStates.Gone;
					}

					priceET.Text = activity.GetString (Resource.String.Price) + item.Price.ToString("C");
					// Shows 0 when the unit has no order line yet.
					qtyET.Text = (item.Detail != null ? item.Detail.Qty : 0).ToString();

					var t = new T {
						QtyET = qtyET,
						PriceET = priceET,
						Detail = item,
						DecButton = decButton
					};
					qtyET.Tag = t;
					decButton.Tag = t;
					incButton.Tag = t;
					priceET.Tag = t;

					if (item.Detail != null && item.Detail.IsFreeItem)
					{
						freeItemCB.Checked = true;
					}

					freeItemCB.Tag = t;

					// Minus stays disabled until the unit has an order line.
					decButton.Enabled = (item.Detail != null);
					
					if (newView)
					{
						
						freeItemCB.Click += View_Click;
						qtyET.Click += Qty_Click;
						decButton.Click += DecButton_Click;
						incButton.Click += IncButton_Click;
						priceET.Click += Price_Click;
					}

					return view;
				}
				#endregion

				/// <summary>
				/// Per-row handle stored in the tags, so the shared handlers can reach the detail
				/// and the views they update.
				/// </summary>
				class T: Java.Lang.Object {
					public AdvancedCatalogDetail Detail { get; set; }
					public TextView QtyET { get; set; }
					public TextView PriceET { get; set; }
					public Button DecButton { get; set; }
				}

				/// <summary>
				/// Checking the free-item box sets the catalog and order prices to 0 and marks the
				/// line free. Unchecking reprices from the client's product price times the unit
				/// conversion. The order is saved and totals refreshed only when the unit already
				/// has an order line. Otherwise only the shown price changes, and a later quantity
				/// edit copies it into a new line.
				/// </summary>
				void View_Click (object sender, EventArgs e)
				{
					var tag = (sender as CheckBox).Tag as T;
					var cb = sender as CheckBox;

					if (cb.Checked)
					{
						tag.Detail.Price = 0;
						tag.Detail.ExpectedPrice = 0;
						tag.PriceET.Text = activity.GetString (Resource.String.ExtendedPrice) +  tag.Detail.Price.ToString("C");

						if (tag.Detail.Detail != null)
						{
							tag.Detail.Detail.Price = 0;
							tag.Detail.Detail.ExpectedPrice = 0;
							tag.Detail.Detail.IsFreeItem = true;

							Order.Save();
							activity.RefreshTotals();
						}
					}
					else
					{
						tag.Detail.Price = Product.GetPriceForProduct(tag.Detail.Product, Order.Client, false) * (tag.Detail.UoM != null ? tag.Detail.UoM.Conversion : 1);
						tag.Detail.ExpectedPrice = tag.Detail.Price;
						tag.PriceET.Text = activity.GetString (Resource.String.ExtendedPrice) +  tag.Detail.Price.ToString("C");

						if (tag.Detail.Detail != null)
						{
							tag.Detail.Detail.Price = tag.Detail.Price;
							tag.Detail.Detail.ExpectedPrice = tag.Detail.Price;
							tag.Detail.Detail.IsFreeItem = false;

							Order.Save();
							activity.RefreshTotals();
						}
					}
				}

				/// <summary>
				/// Edits the unit price in a numeric dialog, after Config.CanChangePrice allows it.
				/// For sale lines without AnyPriceIsAcceptable, a price below the lowest acceptable
				/// price is refused unless it rounds to the default price. With CanIncreasePrice,
				/// anything below the default is refused too. Both limits scale by the unit
				/// conversion: lowest 1.00 and default 1.50 with conversion 12 give 12.00 and
				/// 18.00, so 10.00 is refused.
				/// </summary>
				void Price_Click (object sender, EventArgs e)
				{
					var tag = (sender as TextView).Tag as T;
					var item = tag.Detail;

					if (!Config.CanChangePrice (activity.order, item.Product, activity.itemType > 0))
					{
						activity.DisplayDialog(activity.GetString(Resource.String.Warning),  "You cannot change the price");
						return;
					}

					LayoutInflater inflater = LayoutInflater.From(activity);
					var newView = inflater.Inflate(Resource.Layout.numerickeyboard, null);
					Android.App.AlertDialog.Builder alert = new Android.App.AlertDialog.Builder(activity);
					alert.SetView(newView);


					TextView titleTv = newView.FindViewById<TextView>(Resource.Id.textview);
					titleTv.Text = activity.GetString(Resource.String.Price);

					var userInput = newView.FindViewById<EditText>(Resource.Id.amount);
					userInput.Text = item.Price.ToString();
					userInput.SetSelectAllOnFocus(true);

					alert.SetCancelable(false);

					alert.SetPositiveButton(activity.GetString(Resource.String.Ok), delegate
					{
						// A parse failure shows an error and leaves the price unchanged.
						double p = item.Price;
						if (!double.TryParse(userInput.Text, out p))
						{
							activity.DisplayDialog(activity.GetString(Resource.String.Error), activity.GetString(Resource.String.invalidfloatvalue));
							return;
						}

						if (!Config.AnyPriceIsAcceptable)
						{
							var defaultExpectedPrice = Product.GetPriceForProduct(item.Product, Order, (activity.itemType > 0), activity.itemType == 1, true);
							var currentLowestAllowedPrice = item.Product.LowestAcceptablePrice;

							if (item.UoM != null)
							{
								currentLowestAllowedPrice = currentLowestAllowedPrice * item.UoM.Conversion;
								defaultExpectedPrice = defaultExpectedPrice * item.UoM.Conversion;
							}

							if (activity.itemType == 0)
							{
								if (p < currentLowestAllowedPrice && Math.Round(p, Config.Round) != Math.Round(defaultExpectedPrice, Config.Round))
								{
									activity.DisplayDialog(activity.GetString(Resource.String.Warning), activity.GetString(Resource.String.PriceCannotBeLowerThanMinimum));
									return;
								}
								if (Config.CanIncreasePrice)
								{
									if (Math.Round(p, Config.Round) < Math.Round(defaultExpectedPrice, Config.Round))
									{
										activity.DisplayDialog(activity.GetString(Resource.String.Warning), activity.GetString(Resource.String.PriceCannotBeLowerThanMinimum));
										return;
									}
								}
							}
						}

						// Credit lines skip both limits. The new price goes to the catalog detail
						// and, when present, the order line. Discounts are then recalculated with
						// the Taltavel routine when that option is set, and the order is saved.
						item.Price = p;
						if (item.Detail != null)
						{
							item.Detail.Price = p;
						}

						if (Config.Taltavel)
							Order.TaltavelCalculateDiscount();
						else
							Order.RecalculateDiscounts();

						Order.Save();

						activity.RefreshTotals();

						tag.PriceET.Text = p.ToString();

						if (item.Detail != null)
							activity.lastDetail = item.Detail;
					});

					alert.SetNegativeButton(activity.GetString(Resource.String.Cancel), delegate
					{
					});

					Android.App.AlertDialog diag = alert.Create();
					diag.Show();
					diag.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);
				}

				/// <summary>
				/// Quantity dialog. On OK the entry is checked against inventory. The unit's order
				/// line is then created, changed or removed, discounts are recalculated and the
				/// order is saved. Finally the totals, on-hand text and buttons are refreshed.
				/// </summary>
				void Qty_Click (object sender, EventArgs e)
				{
					var tag = (sender as TextView).Tag as T;
					var item = tag.Detail;

					LayoutInflater inflater = LayoutInflater.From(activity);
					var newView = inflater.Inflate(Resource.Layout.numerickeyboard, null);
					Android.App.AlertDialog.Builder alert = new Android.App.AlertDialog.Builder(activity);
					alert.SetView(newView);

					var userInput = newView.FindViewById<EditText>(Resource.Id.amount);
					userInput.Text = (item.Detail != null ? item.Detail.Qty : 0).ToString();

					// Presale orders with DontAllowDecimalsInQty get a whole-number keyboard.
					if (Order.AsPresale && Config.DontAllowDecimalsInQty)
					{
						userInput.InputType = Android.Text.InputTypes.ClassNumber;
					}


					// With IxlenoCustomization on a sale detail whose Package parses above 1: if
					// any unit of measure belongs to the product's UoM family, the method returns
					// before the dialog is built, so no dialog opens. Otherwise decimals are
					// allowed and a bound line is repriced to the client's rounded price.
					if (Config.IxlenoCustomization && item.ItemType == 0)
					{
						float package = 0;
						Single.TryParse(item.Product.Package, out package);
						if (package > 1)
						{
							if (UnitOfMeasure.List.Any (x => x.FamilyId == item.Product.UoMFamily))
								return;
							userInput.InputType = Android.Text.InputTypes.ClassNumber | Android.Text.InputTypes.NumberFlagDecimal;

							if (item.Detail != null)
							{
								var dif = Product.GetPriceForProduct(item.Product, Order.Client, false, true);
								dif = Math.Round(dif, Config.Round);
								item.Detail.Price = item.Detail.ExpectedPrice = dif;
							}
						}
					}

					userInput.SetSelectAllOnFocus(true);

					alert.SetCancelable(false);

					alert.SetPositiveButton(activity.GetString(Resource.String.Ok), delegate
					{
						float qty = 0;

						if (!Single.TryParse (userInput.Text, out qty))
						{
							activity.DisplayDialog(activity.GetString(Resource.String.Error), activity.GetString(Resource.String.invalidfloatvalue));
							return;
						}
							
						// Available stock includes what this line already holds, converted to base
						// units. Example: inventory 10 and a line holding 2 cases of 6 make 22
						// available, so 3 cases (18) pass.
						float productInventory = item.Product.GetInventory(activity.order.AsPresale, false);
						float selectedQty = qty;
						if (item.UoM != null)
						{
							selectedQty = selectedQty * item.UoM.Conversion;
						}

						if (item.Detail != null)
						{
							float detailQty = item.Detail.Qty;
							if (item.UoM != null)
							{
								detailQty = detailQty * item.UoM.Conversion;
							}

							productInventory += detailQty;
						}

						// Only sale lines are checked, and only when CheckInventoryInPreSale is on
						// and CanGoBelow0 is off.
						if (Config.CheckInventoryInPreSale && !Config.CanGoBelow0 && productInventory < selectedQty && activity.itemType == 0)
						{
							activity.DisplayDialog(activity.GetString(Resource.String.Warning), activity.GetString(Resource.String.invalidinventory) + " " + item.Product.Name);
							return;
						}
						
						// A quantity of 0 hands the line's stock back to UpdateInventory with 1
						// and removes the line from the order; with no line there is nothing to
						// undo.
						if (qty == 0)
						{
							if (item.Detail != null)
							{
								Order.UpdateInventory(item.Detail, 1);
								Order.Details.Remove(item.Detail);

								item.Detail = null;
							}
						}
						else
						{
							if (item.Detail == null)
							{
								// New lines copy the catalog detail's price and unit, take their
								// credit flags from the screen's itemType and join the order.
								item.Detail = new OrderDetail(item.Product, 0, activity.order);
								item.Detail.ExpectedPrice = item.ExpectedPrice;
								item.Detail.Price = item.Price;
								item.Detail.UnitOfMeasure = item.UoM;
								item.Detail.IsCredit = activity.itemType > 0;
								item.Detail.Damaged = activity.itemType == 1;
								Order.Details.Add(item.Detail);
							}

							// UpdateInventory gets 1 with the old quantity and -1 with the new
							// one; a new line starts at 0, so only the new quantity is taken.
							Order.UpdateInventory(item.Detail, 1);
							item.Detail.Qty = qty;
							Order.UpdateInventory(item.Detail, -1);
						}

						if (Config.Taltavel)
							Order.TaltavelCalculateDiscount();
						else
							Order.RecalculateDiscounts();

						Order.Save();

						activity.RefreshTotals();

						var oh = item.Product.GetInventory(activity.order.AsPresale, false);
						var ohText = "";

						if (item.Product.UnitOfMeasures.Count > 0)
						{
							var uom = item.Product.UnitOfMeasures.FirstOrDefault(x => x.IsDefault);
							if (uom != null)
							{
								oh /= uom.Conversion;
								ohText = uom.Name;
							}
						}
						// On-hand is shown in the default unit, as in the row view.
						OhET.Text = "OH: " + Math.Round(oh, Config.Round) + " " + ohText;

						// Minus is enabled only while an order line remains.
						tag.DecButton.Enabled = (item.Detail != null);
						tag.QtyET.Text = qty.ToString();

						if (item.Detail != null)
							activity.lastDetail = item.Detail;
					});

					alert.SetNegativeButton(activity.GetString(Resource.String.Cancel), delegate
					{
					});

					Android.App.AlertDialog diag = alert.Create();
					diag.Show();
					diag.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);
				}

				/// <summary>
				/// Adds one unit. For sale lines without CanGoBelow0 it refuses when inventory
				/// minus one unit in base units would be negative, for example 5 base units left
				/// and a case of 6. The order line is created on first use with the catalog price
				/// and the screen's credit flags.
				/// </summary>
				void IncButton_Click (object sender, EventArgs e)
				{
					var tag = (sender as Button).Tag as T;
					var item = tag.Detail;

					float productInventory = item.Product.GetInventory(activity.order.AsPresale, false);
					float selectedQty = 1;
					if (item.UoM != null)
					{
						selectedQty = selectedQty * item.UoM.Conversion;
					}

					if (!Config.CanGoBelow0 && activity.itemType == 0 && productInventory - selectedQty < 0)
					{
						activity.DisplayDialog(activity.GetString(Resource.String.Warning), activity.GetString(Resource.String.notenoughitems));
						return;
					}
					
					if (item.Detail == null)
					{
						item.Detail = new OrderDetail(item.Product, 0, activity.order);
						item.Detail.ExpectedPrice = item.ExpectedPrice;
						item.Detail.Price = item.Price;
						item.Detail.UnitOfMeasure = item.UoM;
						item.Detail.IsCredit = activity.itemType > 0;
						item.Detail.Damaged = activity.itemType == 1;
						Order.Details.Add(item.Detail);
					}

					// Same 1 then -1 pattern around the change as in the quantity dialog.
					Order.UpdateInventory(item.Detail, 1);
					item.Detail.Qty++;
					Order.UpdateInventory(item.Detail, -1);

					if (Config.Taltavel)
						Order.TaltavelCalculateDiscount();
					else
						Order.RecalculateDiscounts();

					Order.Save();
					activity.RefreshTotals();

					tag.QtyET.Text = item.Detail.Qty.ToString();

					var oh = item.Product.GetInventory(activity.order.AsPresale, false);
					string ohText = null;
					if (item.Product.UnitOfMeasures.Count > 0)
					{
						var uom = item.Product.UnitOfMeasures.FirstOrDefault(x => x.IsDefault);
						if (uom != null)
						{
							oh /= uom.Conversion;
							ohText = uom.Name;
						}
					}

					if (item.Detail != null)
					{
						tag.PriceET.Text = activity.GetString (Resource.String.ExtendedPrice) + " " +  item.Detail.Price.ToString("C");
					}

					// Red is used only when the converted on-hand is exactly 0.
					if (oh == 0)
						OhET.SetTextColor(activity.Resources.GetColor(Resource.Color.BloodRed));
					else
						OhET.SetTextColor(activity.Resources.GetColor(Resource.Color.DefaultText));
					
					OhET.Text = "OH: " + Math.Round(oh, Config.Round) + (string.IsNullOrEmpty(ohText) ? string.Empty : " " + ohText);
					tag.DecButton.Enabled = true;

					if ( item.Detail != null )
						activity.lastDetail = item.Detail;
				}

				/// <summary>
				/// Removes one unit. The quantity never drops below 0, and a line that reaches 0 is
				/// removed from the order. Discounts, save and totals run even when there was no
				/// line.
				/// </summary>
				void DecButton_Click (object sender, EventArgs e)
				{
					var tag = (sender as Button).Tag as T;
					var item = tag.Detail;

					if (item.Detail != null)
					{
						Order.UpdateInventory(item.Detail, 1);
						item.Detail.Qty--;
						if (item.Detail.Qty < 0)
							item.Detail.Qty = 0;
						Order.UpdateInventory(item.Detail, -1);

						if (item.Detail.Qty == 0)
						{
							Order.Details.Remove(item.Detail);
							item.Detail = null;
						}
					}

					if (Config.Taltavel)
						Order.TaltavelCalculateDiscount();
					else
						Order.RecalculateDiscounts();

					Order.Save();
					activity.RefreshTotals();

					// Shows 0 once the line is gone.
					tag.QtyET.Text = item.Detail == null ? "0" : item.Detail.Qty.ToString();

					var oh = item.Product.GetInventory(activity.order.AsPresale, false);
					string ohText = null;
					if (item.Product.UnitOfMeasures.Count > 0)
					{
						var uom = item.Product.UnitOfMeasures.FirstOrDefault(x => x.IsDefault);
						if (uom != null)
						{
							oh /= uom.Conversion;
							ohText = uom.Name;
						}
					}

					if (item.Detail != null)
					{
						tag.PriceET.Text = activity.GetString (Resource.String.ExtendedPrice) + " " + item.Detail.Price.ToString("C");
					}
					
					OhET.Text = "OH: " + Math.Round(oh, Config.Round) + (string.IsNullOrEmpty(ohText) ? string.Empty : " " + ohText);

					if (oh == 0)
						OhET.SetTextColor(activity.Resources.GetColor(Resource.Color.BloodRed));
					else
						OhET.SetTextColor(activity.Resources.GetColor(Resource.Color.DefaultText));
					tag.DecButton.Enabled = (item.Detail != null);

					if (item.Detail != null)
						activity.lastDetail = item.Detail;
				}

				/// <summary>
				/// Applies the text of the tagged quantity view as the new quantity. Inventory is
				/// checked as in the quantity dialog, including the line's held amount, but without
				/// the CheckInventoryInPreSale condition. The order is then updated the same way.
				/// </summary>
				void Qty_TextChanged (object sender, Android.Text.TextChangedEventArgs e)
				{
					var tag = (sender as EditText).Tag as T;
					var item = tag.Detail;

					float qty = 0;

					if (!Single.TryParse (tag.QtyET.Text, out qty))
					{
						activity.DisplayDialog(activity.GetString(Resource.String.Error), activity.GetString(Resource.String.invalidfloatvalue));
						return;
					}

					float productInventory = item.Product.GetInventory(activity.order.AsPresale, false);
					float selectedQty = qty;
					if (item.UoM != null)
					{
						selectedQty = selectedQty * item.UoM.Conversion;
					}

					if (item.Detail != null)
					{
						float detailQty = item.Detail.Qty;
						if (item.UoM != null)
						{
							detailQty = detailQty * item.UoM.Conversion;
						}

						productInventory += detailQty;
					}

					if (!Config.CanGoBelow0 && activity.itemType == 0 && productInventory - selectedQty < 0)
					{
						activity.DisplayDialog(activity.GetString(Resource.String.Warning), activity.GetString(Resource.String.notenoughitems));
						return;
					}

					if (qty == 0)
					{
						if (item.Detail != null)
						{
							Order.UpdateInventory(item.Detail, 1);
							Order.Details.Remove(item.Detail);

							item.Detail = null;
						}

					}
					else
					{
						if (item.Detail == null)
						{
							item.Detail = new OrderDetail(item.Product, 0, activity.order);
							item.Detail.ExpectedPrice = item.ExpectedPrice;
							item.Detail.Price = item.Price;
							item.Detail.UnitOfMeasure = item.UoM;
							item.Detail.IsCredit = activity.itemType > 0;
							item.Detail.Damaged = activity.itemType == 1;
							Order.Details.Add(item.Detail);
						}

						Order.UpdateInventory(item.Detail, 1);
						item.Detail.Qty = qty;
						Order.UpdateInventory(item.Detail, -1);
					}

					if (Config.Taltavel)
						Order.TaltavelCalculateDiscount();
					else
						Order.RecalculateDiscounts();

					Order.Save();

					activity.RefreshTotals();

					var oh = item.Product.GetInventory(activity.order.AsPresale, false);
					var ohText = "";

					if (item.Product.UnitOfMeasures.Count > 0)
					{
						var uom = item.Product.UnitOfMeasures.FirstOrDefault(x => x.IsDefault);
						if (uom != null)
						{
							oh /= uom.Conversion;
							ohText = uom.Name;
						}
					}
					OhET.Text = "OH: " + Math.Round(oh, Config.Round) + " " + ohText;

					tag.DecButton.Enabled = (item.Detail != null);

					if (item.Detail != null)
						activity.lastDetail = item.Detail;
				}
			}
		}
	}
}
