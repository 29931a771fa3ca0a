/*
 * Shows the categories a self-service order can be placed from, as an expandable list with search
 * and a "previously ordered" filter. OnCreate loads the order named by the intent extra and calls
 * FillCategoryList, which builds a name-sorted top-level tree plus a side list of groupings for
 * deeper levels. Every search or filter change calls Refresh, which sets a new CategoriesAdapter
 * over the result of Filter(). The nested adapters render second and third levels inside
 * NonScrollListViews. Tapping a leaf opens the catalog for that category, while tapping a category
 * that has subcategories expands or collapses it.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Android.Widget;
using CalbeRix;
using DrameTia;
using Microsoft.AppCenter.Crashes;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Essentials;
using static CalbeRix.ElmetroActivity;

namespace SelfService
{
    /// <summary>
    /// SingleTask plus the custom intent-filter action lets the activity be started by action name,
    /// with one instance per task.
    /// </summary>
    [Activity(Label = "Categories", MainLauncher = false, LaunchMode = LaunchMode.SingleTask)]
    [IntentFilter(new[] { "elmetro.SelfServiceCategoriesActivity" }, Categories = new[] { "android.intent.category.DEFAULT" })]
    public class SelfServiceCategoriesActivity : ElmetroActivity
    {
        // Used both as the intent extra key for the order id and as the key under which that id is
        // kept in the saved ActivityState.
        public const string orderIdIntent = "orderIdIntent";

        TextView clientName;
        ListView listview;
        SearchView searchview;
        TextView filter;

        Order order;
        // Groupings for parents that are not top-level, each holding the children found for it;
        // SubCategoriesAdapter looks them up to show a third level.
        List<CategoryItem> childCategoryList;
        // Name-sorted top-level items reused on every Refresh while the filter is All, so their
        // Open flags survive searches.
        List<CategoryItem> categoryList;
        // All categories, narrowed to the client's product categories when the client has a
        // category.
        List<Category> _categories = new List<Category>();
        string searchCriteria = "";
        FilterBy currentFilter = FilterBy.All;
        // Distinct category ids taken from the client's earlier order lines, filled once in
        // FillCategoryList.
        List<int> previouslyOrderedCategories = new List<int>();

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            InitializeActivity();

            // A missing extra leaves the id at 0, which is then looked up like any other id.
            int orderId = 0;
            if (Intent.Extras != null && Intent.Extras.Get(orderIdIntent) != null)
            {
                // Going through ToString accepts the extra whether it was stored as an int or as a
                // string.
                orderId = Convert.ToInt32(Intent.Extras.Get(orderIdIntent).ToString());
            }

            order = Order.Orders.FirstOrDefault(x => x.OrderId == orderId);

            // Dereferences the looked-up order, so the id must match an entry in Order.Orders.
            clientName.Text = order.Client.ClientName;

            // Must run before Refresh, because Filter reads categoryList and the previously
            // ordered ids built here.
            FillCategoryList();

            Refresh();
        }

        private void InitializeActivity()
        {
            SetContentView(Resource.Layout.SelfService_SelfServiceCategories);
            clientName = FindViewById<TextView>(Resource.Id.clientName);
            listview = FindViewById<ListView>(Resource.Id.listView);
            searchview = FindViewById<SearchView>(Resource.Id.searchView);
            filter = FindViewById<TextView>(Resource.Id.filter);


            // Subscribing here ties typing in the search box and taps on the filter label to
            // Refresh.
            searchview.SetIconifiedByDefault(true);
            searchview.QueryTextChange += SearchBar_QueryTextChange;
            filter.Click += Filter_Click;
        }

        protected override void OnStart()
        {
            base.OnStart();

            var mainActivityState = ActivityState.GetState(GetType().FullName);

            // Saves the order id only the first time this activity type is recorded; an existing
            // state is left unchanged.
            if (mainActivityState == null)
            {
                mainActivityState = new ActivityState();
                mainActivityState.ActivityType = GetType().FullName;
                mainActivityState.State[orderIdIntent] = order.OrderId.ToString();

                ActivityState.AddState(mainActivityState);
            }
        }

        protected override void OnResume()
        {
            base.OnResume();

            // Rebuilds the adapter so the list reflects the current filter and search each time
            // the screen returns.
            Refresh();

            LoadNextActivity();
        }

        private void Filter_Click(object sender, EventArgs e)
        {
            // The item order must match FilterBy: index 0 is All and index 1 is PreviouslyOrdered,
            // because the chosen index is cast straight to the enum.
            var items = new List<string> { GetString(Resource.String.all), "Previously Ordered" };

            var builder = new AlertDialog.Builder(this);
            builder.SetTitle(GetString(Resource.String.selectfile));
            builder.SetItems(items.ToArray(), (s1, e1) =>
            {
                // Only a real selection changes the filter; the Cancel button leaves the filter
                // and the label as they were.
                if (e1.Which != -1)
                {
                    currentFilter = (FilterBy)e1.Which;
                    filter.Text = "Filter: " + items[e1.Which];
                    Refresh();
                }
            });
            builder.SetNeutralButton(GetString(Resource.String.cancel), delegate
            {
            });
            builder.SetCancelable(false);
            var alert = builder.Create();

            alert.Show();
        }

        private void SearchBar_QueryTextChange(object sender, SearchView.QueryTextChangeEventArgs e)
        {
            // Stored lowercased so Filter can compare it case-insensitively against category
            // names.
            searchCriteria = e.NewText.ToLowerInvariant();
            Refresh();
        }

        private void Refresh()
        {
            // A new adapter is made on every call instead of notifying the old one.
            listview.Adapter = new CategoriesAdapter(this, Filter());
        }

        private List<CategoryItem> Filter()
        {
            // With the All filter this is the shared categoryList itself, not a copy.
            var list = categoryList;

            if (currentFilter == FilterBy.PreviouslyOrdered)
            {
                // Builds a fresh tree from only the previously ordered categories; these items are
                // new on each call, so expanded groups close again after a Refresh, and the result
                // is not sorted by name.
                var filteredCategories = _categories.Where(x => previouslyOrderedCategories.Contains(x.CategoryId)).ToList();

                list = new List<CategoryItem>();
                foreach (var item in filteredCategories.Where(x => x.ParentCategoryId == 0))
                {
                    list.Add(new CategoryItem { Category = item });
                }

                foreach (var item in filteredCategories.Where(x => x.ParentCategoryId > 0))
                {
                    // A previously ordered subcategory whose parent was not itself ordered gets
                    // that parent fetched with Category.Find and added as a top-level entry, so it
                    // can still be reached.
                    var parentCategoryItem = list.FirstOrDefault(x => x.Category.CategoryId == item.ParentCategoryId);
                    if (parentCategoryItem == null)
                    {
                        parentCategoryItem = new CategoryItem { Category = Category.Find(item.ParentCategoryId) };
                        list.Add(parentCategoryItem);
                    }
                    if (parentCategoryItem != null)
                    {
                        parentCategoryItem.Subcategories.Add(new CategoryItem
                        {
                            Category = item
                        });
                    }
                }
            }

            // Search matches only top-level names; a subcategory name matches only through its
            // parent's name.
            if (string.IsNullOrEmpty(searchCriteria)) 
                return list;
            else
                return list.Where(x => x.Category.Name.ToLowerInvariant().Contains(searchCriteria.ToLowerInvariant())).ToList();
        }

        private void FillCategoryList()
        {
            // Categories come from Category.Categories; Category.Find is used later only to fill
            // in parents that are missing from the narrowed list.
            _categories = Category.Categories;

            //Client FilterList
            if (order.Client.CategoryId > 0)
            {
                // Keeps a category only if some product assigned to the client's category belongs
                // to it. A parent that has no products directly is dropped, and its kept children
                // then go through the childCategoryList branch below.
                var clientProducts = ClientCategoryProducts.Find(order.Client.CategoryId).Products.Select(x => x.CategoryId).Distinct().ToList();
                var cats = new List<Category>();

                foreach (var item in _categories)
                {
                    if (clientProducts.Contains(item.CategoryId))
                        cats.Add(item);
                }

                _categories = cats;
            }


            categoryList = new List<CategoryItem>();
            childCategoryList = new List<CategoryItem>();

            // ParentCategoryId 0 marks a top-level category.
            foreach (var item in _categories.Where(x => x.ParentCategoryId == 0))
            {
                categoryList.Add(new CategoryItem { Category = item });
            }

            foreach (var item in _categories.Where(x => x.ParentCategoryId > 0))
            {
                // Only parents already in categoryList, which means top-level ones, take the child
                // directly.
                var parentCategoryItem = categoryList.FirstOrDefault(x => x.Category.CategoryId == item.ParentCategoryId);
                if (parentCategoryItem != null)
                {
                    parentCategoryItem.Subcategories.Add(new CategoryItem
                    {
                        Category = item
                    });
                }
                else
                {
                    // For a parent that is not top level, such as B under top-level A with child
                    // C, the branch adds an entry for B to childCategoryList holding C.
                    // SubCategoriesAdapter later finds it when it draws B under A.
                    var parent = Category.Find(item.ParentCategoryId);
                    childCategoryList.Add(new CategoryItem { Category = parent });
                    // FirstOrDefault returns the earliest entry for this parent, so all children
                    // of the same parent collect on that first entry.
                    var childParent = childCategoryList.FirstOrDefault(x => x.Category.CategoryId == parent.CategoryId);
                    childParent.Subcategories.Add(new CategoryItem
                    {
                        Category = item
                    });
                }
            }

            // Sorted only after the children are attached; only the top level is sorted.
            categoryList = categoryList.OrderBy(x => x.Category.Name).ToList();

            var orderedList = order.Client.OrderedList;
            // Null means the client has no product restriction, so every earlier order line
            // counts.
            List<int> clientProductIds = null;
            if (order.Client.CategoryId != 0)
                clientProductIds = ClientCategoryProducts.Find(order.Client.CategoryId).Products.Select(x => x.ProductId).ToList();

            foreach (var item in orderedList)
            {
                // Skips lines with no product, a negative quantity, or a product with category 0.
                if (item.Last.Product != null && !(item.Last.Quantity < 0) && item.Last.Product.CategoryId != 0)
                {
                    if (clientProductIds == null || clientProductIds.Contains(item.Last.Product.ProductId))
                    {
                        // Keeps the id list free of duplicates.
                        if(!previouslyOrderedCategories.Contains(item.Last.Product.CategoryId))
                            previouslyOrderedCategories.Add(item.Last.Product.CategoryId);
                    }
                }
            }
        }

        #region Menues
        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            MenuInflater.Inflate(Resource.Menu.SelfServiceDefaultMenu, menu);
            return true;
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            switch (item.ItemId)
            {
                case global::Android.Resource.Id.Home:
                    // The toolbar Home button goes through the same GoBack path as the hardware
                    // back key.
                    return OnKeyDown(Keycode.Back, null);

                case Resource.Id.action_advancedLog:
                    AdvancedLog();
                    return true;

                case Resource.Id.action_goToCheckout:
                    GotoCheckOut();
                    return true;

                default:
                    return false;
            }
        }

        void GotoCheckOut()
        {
            // Checkout is reached with the saved states trimmed back to the client list, or back
            // to LoginConfigActivity when there is only one client.
            Type goTo = typeof(SelfServiceClientListActivity);
            if (Client.Clients.Count == 1)
                goTo = typeof(LoginConfigActivity);

            ActivityState.RemoveStatesUntilGetType(goTo.FullName);
            var intent = new Intent(this, typeof(SelfServiceCheckOutActivity));
            // ClearTop reuses a SelfServiceCheckOutActivity already in the back stack and closes
            // the activities above it.
            intent.AddFlags(ActivityFlags.ClearTop);
            intent.PutExtra(orderIdIntent, order.OrderId);
            StartActivity(intent);
        }

        public override bool OnKeyDown(Keycode keyCode, KeyEvent e)
        {
            if (keyCode == Keycode.Back)
            {
                GoBack();
                return true;
            }

            return base.OnKeyDown(keyCode, e);
        }

        private void GoBack()
        {
            // An order with no detail lines drops this screen's saved state and leaves normally.
            // Otherwise back leads to checkout with states trimmed back to LoginConfigActivity.
            if (order.Details.Count == 0)
            {
                var state = ActivityState.GetState(GetType().FullName);
                if (state != null)
                    ActivityState.RemoveState(state);

                OnBackPressed();
            }
            else
            {
                var intent = new Intent(this, typeof(SelfServiceCheckOutActivity));
                ActivityState.RemoveStatesUntilGetType(typeof(LoginConfigActivity).FullName);
                intent.AddFlags(ActivityFlags.ClearTop);
                intent.PutExtra(orderIdIntent, order.OrderId);
                StartActivity(intent);
            }
        }
        #endregion

        // A node of the category tree; Open remembers whether its subcategory list is expanded.
        private class CategoryItem : Java.Lang.Object
        {
            public Category Category { get; set; }
            public List<CategoryItem> Subcategories { get; set; }

            public CategoryItem()
            {
                Subcategories = new List<CategoryItem>();
            }

            public bool Open { get; set; }
        }

        // Adapter for the top-level rows. Each row holds a nested NonScrollListView that shows the
        // item's subcategories through SubCategoriesAdapter.
        private class CategoriesAdapter : BaseAdapter
        {
            protected SelfServiceCategoriesActivity activity;
            protected List<CategoryItem> Source { get; set; }
            public CategoriesAdapter(SelfServiceCategoriesActivity context, List<CategoryItem> list)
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
                // Rows are drawn from Source by position inside GetView, so nothing is returned
                // here.
                return null;
            }

            public override long GetItemId(int position)
            {
                return position;
            }

            public override View GetView(int position, View convertView, ViewGroup parent)
            {
                // The click handler is attached only when a row is first inflated, so a recycled
                // row keeps a single handler.
                var firstTime = convertView == null;
                var view = convertView ?? activity.LayoutInflater.Inflate(Resource.Layout.SelfService_CategoryItem, parent, false);

                var selectedItem = Source[position];

                LinearLayout clicker = view.FindViewById<LinearLayout>(Resource.Id.clicker);
                ImageView arrowView = view.FindViewById<ImageView>(Resource.Id.arrowView);
                TextView category = view.FindViewById<TextView>(Resource.Id.category);
                NonScrollListView listview = view.FindViewById<NonScrollListView>(Resource.Id.listView);

                category.Text = selectedItem.Category.Name;

                if (selectedItem.Subcategories.Count == 0)
                {
                    arrowView.Visibility = ViewStates.Invisible;
                    listview.Visibility = ViewStates.Gone;
                }
                else
                {
                    arrowView.Visibility = ViewStates.Visible;
                    listview.Visibility = selectedItem.Open ? ViewStates.Visible : ViewStates.Gone;
                    // The nested adapter is rebuilt on every bind, so a recycled row shows the
                    // subcategories of its new item.
                    listview.Adapter = new SubCategoriesAdapter(activity, selectedItem.Subcategories);
                }

                // The tag is replaced on each bind, so the single handler always reads the item
                // now shown in the row rather than the one it was first made for.
                var tag = new T { Item = selectedItem, ListView = listview };
                clicker.Tag = tag;
                if (firstTime)
                    clicker.Click += CategoryName_Click;

                return view;
            }

            void CategoryName_Click(object sender, EventArgs e)
            {
                var tag = (sender as View).Tag as T;

                // A row that has subcategories only expands or collapses; a leaf opens the catalog
                // for its category and the current order.
                if (tag.Item.Subcategories.Count > 0)
                {
                    Collapse(tag);
                    return;
                }
                var intent = new Intent(activity, typeof(SelfServiceCatalogActivity));
                intent.PutExtra(SelfServiceCategoriesActivity.orderIdIntent, activity.order.OrderId);
                intent.PutExtra("categoryIdIntent", tag.Item.Category.CategoryId);
                activity.StartActivity(intent);
            }

            private void Collapse(T t)
            {
                // Changes the visibility directly and keeps the state in Open, so the next GetView
                // for this item draws it the same way.
                t.Item.Open = !t.Item.Open;
                t.ListView.Visibility = t.Item.Open ? ViewStates.Visible : ViewStates.Gone;
            }

            /// <summary>
            /// Wraps the item and its nested list in a Java object so both can be kept in View.Tag.
            /// </summary>
            private class T : Java.Lang.Object
            {
                public CategoryItem Item { get; set; }
                public NonScrollListView ListView { get; set; }
            }
        }

        // Adapter for the second level. When a category also has a childCategoryList entry, it
        // draws a third level from it.
        private class SubCategoriesAdapter : BaseAdapter
        {
            protected SelfServiceCategoriesActivity activity;
            protected List<CategoryItem> Source { get; set; }
            public SubCategoriesAdapter(SelfServiceCategoriesActivity context, List<CategoryItem> list)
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

            public override View GetView(int position, View convertView, ViewGroup parent)
            {
                var firstTime = convertView == null;
                var view = convertView ?? activity.LayoutInflater.Inflate(Resource.Layout.SelfService_CategoryItem, parent, false);

                var selectedItem = Source[position];

                ImageView arrowView = view.FindViewById<ImageView>(Resource.Id.arrowView);
                TextView category = view.FindViewById<TextView>(Resource.Id.category);
                NonScrollListView listview = view.FindViewById<NonScrollListView>(Resource.Id.listView);

                CategoryItem childItem = null;

                category.Text = selectedItem.Category.Name;

                // Second-level items built in FillCategoryList never hold children of their own.
                // This lookup replaces them with the grouping made for them, so their children
                // appear and Open is kept on that grouping.
                childItem = activity.childCategoryList.FirstOrDefault(x => x.Category.CategoryId == selectedItem.Category.CategoryId);
                
                if (childItem != null)
                    selectedItem = childItem;

                if (selectedItem.Subcategories.Count == 0)
                {
                    arrowView.Visibility = ViewStates.Invisible;
                    listview.Visibility = ViewStates.Gone;
                }
                else
                {
                    arrowView.Visibility = ViewStates.Visible;
                    listview.Visibility = selectedItem.Open ? ViewStates.Visible : ViewStates.Gone;

                    // The third level takes plain Category values, and the Open state of those
                    // deeper items is not used.
                    var subItems = new List<Category>();
                    foreach (var item in selectedItem.Subcategories)
                    {
                        subItems.Add(item.Category);
                    }

                    listview.Adapter = new ChildSubCategoriesAdapter(activity, subItems);

                }
                
                var tag = new T { Item = selectedItem, ListView = listview };
                // The tag and the click go on the whole row view here, unlike the top level, which
                // uses the clicker layout.
                view.Tag = tag;
                if (firstTime)
                    view.Click += View_Click;

                return view;
            }

            private void View_Click(object sender, EventArgs e)
            {
                var tag = (sender as View).Tag as T;

                // Expanding or opening the catalog follows the same rule as at the top level,
                // using the substituted grouping when there is one.
                if (tag.Item.Subcategories.Count > 0)
                {
                    Collapse(tag);
                    return;
                }
                var intent = new Intent(activity, typeof(SelfServiceCatalogActivity));
                intent.PutExtra(SelfServiceCategoriesActivity.orderIdIntent, activity.order.OrderId);
                intent.PutExtra("categoryIdIntent", tag.Item.Category.CategoryId);
                activity.StartActivity(intent);
            }

            private void Collapse(T t)
            {
                t.Item.Open = !t.Item.Open;
                t.ListView.Visibility = t.Item.Open ? ViewStates.Visible : ViewStates.Gone;
            }

            private class T : Java.Lang.Object
            {
                public CategoryItem Item { get; set; }
                public NonScrollListView ListView { get; set; }
            }
        }

        // Adapter for the third level. Its rows are always leaves: the arrow is hidden and no
        // nested list is shown.
        private class ChildSubCategoriesAdapter : BaseAdapter
        {
            protected SelfServiceCategoriesActivity activity;
            protected List<Category> Source { get; set; }
            public ChildSubCategoriesAdapter(SelfServiceCategoriesActivity context, List<Category> list)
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

            public override View GetView(int position, View convertView, ViewGroup parent)
            {
                var firstTime = convertView == null;
                var view = convertView ?? activity.LayoutInflater.Inflate(Resource.Layout.SelfService_CategoryItem, parent, false);

                var selectedItem = Source[position];

                ImageView arrowView = view.FindViewById<ImageView>(Resource.Id.arrowView);
                TextView category = view.FindViewById<TextView>(Resource.Id.category);
                NonScrollListView listview = view.FindViewById<NonScrollListView>(Resource.Id.listView);
                
                category.Text = selectedItem.Name;

                arrowView.Visibility = ViewStates.Invisible;
                listview.Visibility = ViewStates.Gone;

                // Stores the Category in the tag through ToJavaObject so the shared click handler
                // can read it back with ToNetObject.
                view.Tag = selectedItem.ToJavaObject();
                if (firstTime)
                    view.Click += View_Click;

                return view;
            }

            private void View_Click(object sender, EventArgs e)
            {
                var category = (sender as View).Tag.ToNetObject<Category>();

                // Opens the catalog for the tapped category with the same order id and category
                // extras the other levels use.
                var intent = new Intent(activity, typeof(SelfServiceCatalogActivity));
                intent.PutExtra(SelfServiceCategoriesActivity.orderIdIntent, activity.order.OrderId);
                intent.PutExtra("categoryIdIntent", category.CategoryId);
                activity.StartActivity(intent);
                
            }
        }

        // The values are the dialog indices used in Filter_Click.
        private enum FilterBy : int
        {
            All,
            PreviouslyOrdered
        }
    }
}
