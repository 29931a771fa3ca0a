/*
 * Shows the product categories of one order as a two-level expandable list, and opens the catalog
 * screen for the category or search term the user picks. OnCreate reads the order id and item type
 * from intent extras, finds the order, builds the category tree, then binds the list. Parent rows
 * toggle their subcategory list, while leaf rows and subcategory rows start
 * AdvancedCatalogActivity with the order id, category id and item type. The search box filters
 * top-level category names in category mode, or opens the catalog with the query in product mode.
 * ActivityState is recorded on start and cleared on Back.
 */
using System;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Graphics;
using DrameTia;
using System.Collections.Generic;
using CalbeRix;
using static Android.Graphics.Paint;

namespace AdvancedCatalog
{
	/// <summary>
	/// Holds one top-level category with its child categories. Open is the expanded flag that
	/// GetView and Collapse read and toggle; it lives here rather than on the row, so it survives
	/// row recycling and each Refresh.
	/// </summary>
	public class AdvancedCategory : Java.Lang.Object
	{
		public Category Category { get; set; }
		public List<Category> Subcategories { get; set; }
		public bool Open { get; set; }

		/// <summary>
		/// Subcategories starts empty so FillCategoryList can add children without a null check.
		/// </summary>
		public AdvancedCategory() : base()
		{
			Subcategories = new List<Category>();
		}
	}

	public class AdvancedCatalogItem: Java.Lang.Object
    {
		public Product Product { get; set; }
		public int ItemType { get; set; }
		public List<InvoiceDetail> History { get; set; }
		public List<AdvancedCatalogDetail> Details { get; set; }

		/// <summary>
		/// Both lists start empty so callers can add entries straight away.
		/// </summary>
		public AdvancedCatalogItem() : base() 
		{
			History = new List<InvoiceDetail>();
			Details = new List<AdvancedCatalogDetail>();
		}
    }

    public class AdvancedCatalogDetail : Java.Lang.Object
    {
		public Product Product { get; set; }
		public UnitOfMeasure UoM { get; set; }
		public double ExpectedPrice { get; set; }
		public double Price { get; set; }
		public bool IsFromEspecial { get; set; }
		public OrderDetail Detail { get; set; }
		public int ItemType { get; set; }
	}

	[Activity(Label = "Categories", MainLauncher = false, LaunchMode = Android.Content.PM.LaunchMode.SingleTop)]
    [IntentFilter(new string[] { "elmetro.advancedCategories" },
      Categories = new string[] { "android.intent.category.DEFAULT" })]
    public class AdvancedCategoriesActivity : ElmetroActivity
    {
		// These keys name the extras read in OnCreate and sent to AdvancedCatalogActivity, and the
		// ActivityState entries saved in OnStart.
		public const string orderIdIntent = "orderIdIntent";
		public const string itemTypeIntent = "itemTypeIntent";

		Order order;
		int itemType;
		// Filled by FillCategoryList with the category ids of products the client ordered before,
		// each id stored once.
		List<int> previouslyOrderedCategories = new List<int>();
		TextView itemsTotalTV;
		TextView termsTV;
		TextView subtotalTV;
		TextView discountTV;
		TextView taxTV;
		TextView totalTV;
		SearchView searchView;
		RadioButton inCategories;
		RadioButton inProducts;
		ListView listview;
		List<Category> _categories = new List<Category>();
		List<AdvancedCategory> categoryList;
		// Stored lowercased; an empty value means Filter returns the full list.
		string searchCriteria = "";

		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);

			InitializeActivity();

			// Without extras, orderId stays 0 and the lookup below searches for an order with id
			// 0.
			int orderId = 0;
			if (Intent.Extras != null && Intent.Extras.Get(orderIdIntent) != null)
				orderId = Convert.ToInt32(Intent.Extras.Get(orderIdIntent).ToString());

			itemType = 0;
			if (Intent.Extras != null && Intent.Extras.Get(itemTypeIntent) != null)
				itemType = Convert.ToInt32(Intent.Extras.Get(itemTypeIntent).ToString());

			order = Order.Orders.FirstOrDefault(x => x.OrderId == orderId);

			// Must run before Refresh, because Filter reads categoryList, which is null until
			// FillCategoryList builds it.
			FillCategoryList();

			Refresh();

			termsTV.Text = "Terms: " + order.Term;
		}

		protected override void OnStart()
		{
			base.OnStart();

			// The state is keyed by this type's full name and added only once, storing the order
			// id and item type as strings.
			var activityState = ActivityState.GetState(GetType().FullName);
			if (activityState == null)
			{
				activityState = new ActivityState();
				activityState.ActivityType = this.GetType().FullName;
				activityState.State[orderIdIntent] = order.OrderId.ToString();
				activityState.State[itemTypeIntent] = itemType.ToString();
				ActivityState.AddState(activityState);
			}

			RefreshTotals();
		}

		protected override void OnResume()
		{
			base.OnResume();

			LoadNextActivity();
			// Rebuilds the adapter so the list reflects the current search text when the screen
			// returns to the front.
			Refresh();
		}

		public override bool OnKeyDown(Keycode keyCode, KeyEvent e) 
		{
		    // Back removes this screen's state, drops saved states down to
		    // AdvancedTemplateActivity, and restarts it with ClearTop, passing the order under the
		    // key "orderId". The base handler still runs afterwards.
		    if (keyCode == Keycode.Back)
			{
				var activityState = ActivityState.GetState(this.GetType().FullName);
				if (activityState != null)
					ActivityState.RemoveState(activityState);

				Type destinationClass = typeof(AdvancedTemplateActivity);

				var intent = new Intent(this, destinationClass);
				ActivityState.RemoveStatesUntilGetType(destinationClass.FullName);
				intent.AddFlags(ActivityFlags.ClearTop);
				intent.PutExtra("orderId", order.OrderId);
				StartActivity(intent);
			}

			return base.OnKeyDown(keyCode, e);
		}

		void InitializeActivity()
        {
			SetContentView(Resource.Layout.AdvancedCategoriesPage);

			itemsTotalTV = FindViewById<TextView>(Resource.Id.itemsTotalTV);
			termsTV = FindViewById<TextView>(Resource.Id.termsTV);
			subtotalTV = FindViewById<TextView>(Resource.Id.subtotalTV);
			discountTV = FindViewById<TextView>(Resource.Id.discountTV);
			taxTV = FindViewById<TextView>(Resource.Id.taxTV);
			totalTV = FindViewById<TextView>(Resource.Id.totalTV);
			searchView = FindViewById<SearchView>(Resource.Id.searchView);
			searchView.SetIconifiedByDefault(true);
			searchView.QueryTextChange += SearchBar_QueryTextChange;
			searchView.QueryTextSubmit += SearchView_QueryTextSubmit;
			inCategories = FindViewById<RadioButton>(Resource.Id.inCategories);
			inProducts = FindViewById<RadioButton>(Resource.Id.inProducts);
			listview = FindViewById<ListView>(Resource.Id.listview);

			// Only the price views are hidden; the item count and terms stay visible.
			if (Config.HidePriceInTransaction)
			{
				subtotalTV.Visibility = ViewStates.Gone;
				taxTV.Visibility = ViewStates.Gone;
				discountTV.Visibility = ViewStates.Gone;
				totalTV.Visibility = ViewStates.Gone;
			}
		}

		// Only product mode leaves this screen on submit. In category mode the text-change handler
		// has already filtered the list.
		void SearchView_QueryTextSubmit(object sender, SearchView.QueryTextSubmitEventArgs e)
		{
			searchCriteria = e.Query.ToLower();
			if (inProducts.Checked)
			{
				Intent intent = new Intent(this, typeof(AdvancedCatalogActivity));
				intent.PutExtra(orderIdIntent, order.OrderId);
				intent.PutExtra("searchIntent", searchCriteria);
				intent.PutExtra(itemTypeIntent, itemType);
				StartActivity(intent);
			}
		}

		// Each keystroke stores the lowercased text and rebuilds the adapter. In product mode
		// Filter ignores the text, so the list stays unchanged.
		void SearchBar_QueryTextChange(object sender, SearchView.QueryTextChangeEventArgs e)
		{
			searchCriteria = e.NewText.ToLower();
			Refresh();
		}
		
		// For a client with a category, only categories that contain at least one of that client
		// category's products are kept. The tree has two levels: rows come from categories whose
		// parent id is 0, and each other category attaches to its parent only if that parent is a
		// top-level row. A category whose parent is itself a subcategory, or is not in the list,
		// is dropped. Top rows are sorted by name, while subcategories keep their source order.
		void FillCategoryList()
        {
			_categories = Category.Categories;
			if (order.Client.CategoryId > 0)
			{
				var categories = ClientCategoryProducts.Find(order.Client.CategoryId).Products.Select(x => x.CategoryId).Distinct().ToList();
				var list = new List<Category>();

				foreach (var item in _categories)
				{
					if (categories.Contains(item.CategoryId))
						list.Add(item);
				}
				_categories = list;
			}

			categoryList = new List<AdvancedCategory>();

			var parents = _categories.Where(x => x.ParentCategoryId == 0);
			foreach (var item in parents)
				categoryList.Add(new AdvancedCategory { Category = item });

			var subs = _categories.Where(x => x.ParentCategoryId > 0);
			foreach (var item in subs)
			{
				var parent = categoryList.FirstOrDefault(x => x.Category.CategoryId == item.ParentCategoryId);
				if (parent != null)
					parent.Subcategories.Add(item);
			}

			categoryList = categoryList.OrderBy(x => x.Category.Name).ToList();

			// EnsurePreviouslyOrdered is called before OrderedList is read here.
			order.Client.EnsurePreviouslyOrdered();
			var list2 = order.Client.OrderedList;
			List<int> ids = null;
			if (order.Client.CategoryId != 0)
				ids = ClientCategoryProducts.Find(order.Client.CategoryId).Products.Select(x => x.ProductId).ToList();
			foreach (var item in list2)
			{
				// An entry counts only if its last line has a product with a non-zero category and
				// a quantity of at least 0. For a client with a category, the product must also be
				// in that category's product list.
				if (item.Last.Product != null && item.Last.Quantity >= 0 && item.Last.Product.CategoryId != 0 && (ids == null || ids.Contains(item.Last.Product.ProductId)))
					if (!previouslyOrderedCategories.Contains(item.Last.Product.CategoryId))
						previouslyOrderedCategories.Add(item.Last.Product.CategoryId);
			}
		}

		// Filtering applies only in category mode with non-empty text, and matches only top-level
		// names, case-insensitively. For example, "bev" keeps "Beverages". Otherwise the same
		// categoryList instance is returned.
		List<AdvancedCategory> Filter()
        {
			var list = categoryList;

			if (!inCategories.Checked)
				return list;

			if (string.IsNullOrEmpty(searchCriteria))
				return list;

			return list.Where(x => x.Category.Name.ToLower().Contains(searchCriteria)).ToList();
		}

		void Refresh()
        {
			// A new adapter is built each time. The AdvancedCategory objects are reused, so Open
			// states carry over.
			listview.Adapter = new CategoriesAdapter(this, Filter());
		}

		void RefreshTotals()
        {
			// Sums the Qty of every order detail, so items with quantity 3 and 2 give "Items
			// Total: 5".
			itemsTotalTV.Text = "Items Total: " + order.Details.Sum(x => x.Qty).ToString();
			subtotalTV.Text = "Subtotal: " + order.CalculateItemCost().ToString("C");
			discountTV.Text = "Discount: " + order.CalculateDiscount().ToString("C");
			taxTV.Text = "Tax: " + order.CalculateTax().ToString("C");
			totalTV.Text = "Total: " + order.OrderTotalCost().ToString("C");
		}

		// Binds top-level rows by position. GetItem returns null, so rows are addressed only
		// through Source.
		class CategoriesAdapter : BaseAdapter
		{
			protected AdvancedCategoriesActivity activity;
			protected List<AdvancedCategory> Source { get; set; }
			public CategoriesAdapter(AdvancedCategoriesActivity context, List<AdvancedCategory> list)
				: base()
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
			/// Tag object that pairs a row's category with its nested list, so the click handler
			/// can toggle the right one.
			/// </summary>
			class T : Java.Lang.Object
			{
				public AdvancedCategory Item { get; set; }
				public NonScrollListView ListView { get; set; }
			}

			public override View GetView(int position, View convertView, ViewGroup parent)
			{
				// A click handler is attached only when the row is first inflated. Recycled rows
				// keep it, and the Tag is reset on every bind, so a click always reads the current
				// item.
				bool newview = convertView == null;
				View view = convertView ?? activity.LayoutInflater.Inflate(Resource.Layout.AdvancedCatalogCategoryRow, parent, false);
				var item = Source[position];

				LinearLayout nameLayout = view.FindViewById<LinearLayout>(Resource.Id.nameLayout);
				ImageView arrowIV = view.FindViewById<ImageView>(Resource.Id.arrowIV);
				TextView nameTV = view.FindViewById<TextView>(Resource.Id.nameTV);
				NonScrollListView listview = view.FindViewById<NonScrollListView>(Resource.Id.listview);

				nameTV.Text = item.Category.Name;

				// Leaf rows hide the nested list and dispose of any adapter left from a previous
				// binding of this recycled row.
				if (item.Subcategories.Count == 0)
                {
					arrowIV.Visibility = ViewStates.Invisible;
					listview.Visibility = ViewStates.Gone;
					if (listview.Adapter != null)
					{
						var oldAdapter = listview.Adapter;
						listview.Adapter = null;
						oldAdapter.Dispose();
					}
				}
                else
                {
					arrowIV.Visibility = ViewStates.Visible;
					// The visibility follows the saved Open flag, so an expanded category stays
					// expanded after scrolling or Refresh.
					listview.Visibility = item.Open ? ViewStates.Visible : ViewStates.Gone;
					listview.Adapter = new SubCategoriesAdapter(activity, item.Subcategories);
				}

				var t = new T { Item = item, ListView = listview };

				nameLayout.Tag = t;

				if (newview)
				{
					nameLayout.Click += CategoryName_Click;
				}

				return view;
			}

			/// <summary>
			/// A category with children only expands or collapses. A category without children
			/// opens the catalog filtered to it.
			/// </summary>
			void CategoryName_Click(object sender, EventArgs e)
			{
				var v = sender as View;
				var t = v.Tag as T;
				if (t.Item.Subcategories.Count > 0)
				{
					Collapse(t);
					return;
				}
				Intent intent = new Intent(activity, typeof(AdvancedCatalogActivity));
				intent.PutExtra(orderIdIntent, activity.order.OrderId);
				intent.PutExtra("categoryIdIntent", t.Item.Category.CategoryId);
				intent.PutExtra(itemTypeIntent, activity.itemType);
				activity.StartActivity(intent);
			}

			void Collapse(T t)
            {
				// Toggles the stored flag first, then sets the nested list's visibility from the
				// new value.
				t.Item.Open = !t.Item.Open;
				t.ListView.Visibility = t.Item.Open ? ViewStates.Visible : ViewStates.Gone;
			}

			class SubCategoriesAdapter : BaseAdapter
			{
				protected AdvancedCategoriesActivity activity;
				protected List<Category> Source { get; set; }
				public SubCategoriesAdapter(AdvancedCategoriesActivity context, List<Category> list)
					: base()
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
				/// Subcategory rows reuse the category row layout with the arrow and nested list
				/// hidden, so they cannot expand further.
				/// </summary>
				public override View GetView(int position, View convertView, ViewGroup parent)
				{
					bool newview = convertView == null;
					View view = convertView ?? activity.LayoutInflater.Inflate(Resource.Layout.AdvancedCatalogCategoryRow, parent, false);
					var item = Source[position];

					ImageView arrowIV = view.FindViewById<ImageView>(Resource.Id.arrowIV);
					TextView nameTV = view.FindViewById<TextView>(Resource.Id.nameTV);
					NonScrollListView listview = view.FindViewById<NonScrollListView>(Resource.Id.listview);

					nameTV.Text = item.Name;

					arrowIV.Visibility = ViewStates.Invisible;
					listview.Visibility = ViewStates.Gone;

					// The category is stored in the Tag through ToJavaObject, and View_Click reads
					// it back with ToNetObject<Category>.
					view.Tag = item.ToJavaObject();

					if (newview)
						view.Click += View_Click;

					return view;
				}

				/// <summary>
				/// Opens the catalog for the tapped subcategory, with the same order id and item
				/// type as the parent screen.
				/// </summary>
				void View_Click(object sender, EventArgs e)
				{
					var v = sender as View;
					var category = (v.Tag as Java.Lang.Object).ToNetObject<Category>();
					Intent intent = new Intent(activity, typeof(AdvancedCatalogActivity));
					intent.PutExtra(orderIdIntent, activity.order.OrderId);
					intent.PutExtra("categoryIdIntent", category.CategoryId);
					intent.PutExtra(itemTypeIntent, activity.itemType);
					activity.StartActivity(intent);
				}
			}
		}
	}
}
