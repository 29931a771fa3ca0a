/*
 * Shows the category names in a list and opens the product list screen in one of three ways:
 * tapping a category, submitting a search while the products radio button is checked, or scanning
 * a barcode that matches products. While the categories radio button is checked, typing in the
 * search view filters the list, and both filter paths keep `_categories` in step with the rows
 * shown. On start the activity adds an ActivityState entry keyed by its full type name, and it
 * removes that entry on the back key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Java.Util;
using DrameTia;
using Plugin.Media;
using Plugin.Media.Abstractions;
using ZXing.Mobile;

namespace CalbeRix
{
    [Activity(Label = "@string/categories", MainLauncher = false, LaunchMode = Android.Content.PM.LaunchMode.SingleTop)]

    public class FullCategoryActivity : ElmetroScannerActivity
    {
        Android.Widget.ListView listView;
        Android.Widget.SearchView searchView;
        ArrayAdapter<string> adapter;
        /// <summary>
        /// Row position i in the adapter maps to `_categories[i]`, unless `_searchCriteria` adds a
        /// further filter. Code that changes the rows must also update this list, or taps open the
        /// wrong category.
        /// </summary>
        List<Category> _categories;
        List<string> cats;
        RadioButton inCategories, inProducts;
        /// <summary>
        /// Set only by the OK button of the search dialog. It is always upper-cased so it can match
        /// names passed through ToUpper.
        /// </summary>
        string _searchCriteria;
        /// <summary>
        /// Holds raw text when the query changes and lower-cased text when it is submitted.
        /// RefreshListView lower-cases both sides, so either form filters the same way.
        /// </summary>
        string templateCriteria = string.Empty;
        public override bool OnKeyDown(Keycode keyCode, KeyEvent e)
        {

            if (keyCode == Android.Views.Keycode.Back)
            {
                //it fix the issue caused by the quick open in customer list when we refresh the customer
                var state = ActivityState.GetState(GetType().FullName);
                if (state != null)
                    ActivityState.RemoveState(state);
            }

            // Calls the base class for every key, so back still gets its default handling after
            // the state entry is removed.
            return base.OnKeyDown(keyCode, e);
        }

        protected override void OnStart()
        {
            base.OnStart();

            // Adds an entry only when none exists for this type name, so repeated starts never
            // create duplicates.
            var state = ActivityState.GetState(GetType().FullName);
            if (state == null)
            {
                state = new ActivityState();
                state.ActivityType = GetType().FullName;
                ActivityState.AddState(state);
            }
        }

        protected override void OnResume()
        {
            base.OnResume();
            // Runs on every resume, including the first one right after OnCreate.
            LoadNextActivity();
        }

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            SetContentView(Resource.Layout.fullcategories);

            listView = FindViewById<Android.Widget.ListView>(Resource.Id.listView);
            searchView = FindViewById<Android.Widget.SearchView>(Resource.Id.searchView);
            inCategories = FindViewById<RadioButton>(Resource.Id.radioButton1);
            inProducts = FindViewById<RadioButton>(Resource.Id.radioButton2);

            searchView.QueryTextChange += SearchBar_QueryTextChange;
            searchView.QueryTextSubmit += SearchView_QueryTextSubmit;

            // The inventory update runs only with beta features on, and it runs before the
            // categories are read.
            if (Config.BetaFeatures)
                DataAccessEx.UpdateInventory();

            _categories = Category.Categories;

            // Names are added in the same order as `_categories`, which keeps row positions
            // aligned with the list.
            cats = new List<string>();
            foreach (Category c in _categories)
                cats.Add(c.Name);

            adapter = new ArrayAdapter<string>(this, Android.Resource.Layout.SimpleListItem1, cats);
            listView.Adapter = adapter;
            listView.ItemClick += ListViewClickHandler;

            Intent.Dispose();
        }

        void SearchBar_QueryTextChange(object sender, SearchView.QueryTextChangeEventArgs e)
        {
            // In products mode, typing does nothing; only a submitted query acts.
            if (inProducts.Checked)
                return;

            // Any failure while filtering is swallowed, and the list keeps whatever it last
            // showed.
            try
            {
                templateCriteria = e.NewText;
                RefreshListView();
            }
            catch
            {
            }
        }

        private void SearchView_QueryTextSubmit(object sender, SearchView.QueryTextSubmitEventArgs e)
        {
            templateCriteria = e.Query.ToLower();

            if (inProducts.Checked)
            {
                Intent intent = new Intent(this, typeof(FullProductListActivity));
                // Sends category id 0 together with the lower-cased query text.
                intent.PutExtra("categoryIdIntent", 0);
                intent.PutExtra("searchIdIntent", templateCriteria);

                StartActivity(intent);
            }
        }

        /// <summary>
        /// Always starts again from the full Category.Categories, so deleting characters widens the
        /// results. Matching is a case-insensitive substring test: "ver" matches "Beverages".
        /// </summary>
        public void RefreshListView()
        {
            var categories = Category.Categories;

            if (!string.IsNullOrEmpty(templateCriteria))
                categories = categories.Where(x => x.Name.ToLowerInvariant().Contains(templateCriteria.ToLowerInvariant())).ToList();

            // Replacing `_categories` keeps tap positions matched to the filtered rows.
            _categories = categories;

            cats = new List<string>();
            foreach (Category c in categories)
                cats.Add(c.Name);

            adapter = new ArrayAdapter<string>(this, Android.Resource.Layout.SimpleListItem1, cats);
            listView.Adapter = adapter;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            if (listView != null)
            {
                listView.ItemClick -= ListViewClickHandler;
                listView.Dispose();
            }

            listView = null;
            GC.Collect();
        }

        void ListViewClickHandler(object sender, AdapterView.ItemClickEventArgs e)
        {
            RecordGAEvent("Category selected row");

            Category cat;
            // If the dialog filter is active, the same upper-case filter is applied again to
            // `_categories` to rebuild the list the rows came from. For example, with "BEV", row 0
            // is the first category whose upper-cased name contains "BEV".
            if (string.IsNullOrEmpty(_searchCriteria))
                cat = _categories[e.Position];
            else
                cat = _categories.Where(x => x.Name.ToUpper().Contains(_searchCriteria)).ToList()[e.Position];

            Intent intent = new Intent(this, typeof(FullProductListActivity));
            intent.PutExtra("categoryIdIntent", cat.CategoryId);

            StartActivity(intent);
        }

        private void SearchButton_Click(object sender, EventArgs e)
        {
            RecordGAEvent("Categories SearchClicked button");

            LayoutInflater layoutInflater = LayoutInflater.From(this);
            View view = layoutInflater.Inflate(Resource.Layout.inputname, null);

            AlertDialog.Builder builder = new AlertDialog.Builder(this);
            builder.SetView(view);

            TextView titleLabel = view.FindViewById<TextView>(Resource.Id.titleLabel);
            titleLabel.Text = GetString(Resource.String.search_recs);

            EditText userInput = view.FindViewById<EditText>(Resource.Id.nameEdit);
            userInput.Text = "";
            userInput.SetLines(1);
            userInput.SetMinLines(1);
            userInput.SetMaxLines(1);

            builder.SetCancelable(false);
            builder.SetPositiveButton(this.GetString(Resource.String.ok), delegate (object sender1, DialogClickEventArgs e1)
            {
                // Upper-casing the input matches it to the ToUpper comparison below and in the
                // click handler.
                _searchCriteria = userInput.Text.ToUpperInvariant();
                // Filters the current `_categories` without reassigning it. The click handler
                // depends on this, because it repeats the same filter to resolve positions. Empty
                // input shows all of `_categories`.
                var categories = _categories;
                if (!string.IsNullOrEmpty(_searchCriteria))
                {
                    categories = _categories.Where(x => x.Name.ToUpper().Contains(_searchCriteria)).ToList();
                }

                adapter = new ArrayAdapter<string>(this, Android.Resource.Layout.SimpleListItem1, categories.Select(x => x.Name).ToArray());
                listView.Adapter = adapter;
            });
            builder.SetNegativeButton(this.GetString(Resource.String.cancel), delegate (object sender1, DialogClickEventArgs e1)
            {
            });
            var dialog = builder.Create();
            dialog.Show();
            // Sets the dialog window's soft input mode to keep the keyboard shown.
            dialog.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);

        }

        public override void OnDecodeData(object sender, EventArgs e)
        {
            // The scanned barcode arrives as the event sender, not in the event args.
            string barcode = (string)sender;

            // SetScannerWorking is always paired with ReleaseScanner in the finally block, so the
            // release runs even when the lookup throws.
            SetScannerWorking();
            try
            {
                var products = this.FindScannedProducts(barcode, null);

                // Opens the product list only when at least one product matches. Otherwise, and on
                // any exception, the scan has no visible effect.
                if (products != null && products.Count() > 0)
                {
                    Intent intent = new Intent(this, typeof(FullProductListActivity));
                    intent.PutExtra("categoryIdIntent", 0);
                    intent.PutExtra("fromScannerIntent", barcode);

                    StartActivity(intent);
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                ReleaseScanner();
            }
        }
    }
}
