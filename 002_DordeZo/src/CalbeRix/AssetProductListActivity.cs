/*
 * Lists the asset products for one client, lets the user narrow the list with a name filter, and
 * lets them pick a product by tapping or scanning. It then opens the asset tracking screen for
 * that product. OnCreate reads the client, the filter and the last product from the intent extras
 * and builds the adapter. The search dialog replaces both the filter and the adapter, and
 * ItemClicked repeats the same filter so that a row position maps back to a product. Scans arrive
 * either as new intents or as decode events, and both paths end in GoToNextActivity, which creates
 * a tracking record for the client and product when none exists yet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using Java.Lang;
using DrameTia;

namespace CalbeRix
{
    [Activity(Label = "@string/products", MainLauncher = false, LaunchMode = Android.Content.PM.LaunchMode.SingleTask)]
    [IntentFilter(new[] { "elmetro.productlist" }, Categories = new[] { "android.intent.category.DEFAULT" })]
    public class AssetProductListActivity : ElmetroScannerActivity
    {
        // Action matched by the intent filter above; it is passed to FindScannedProduct when a
        // scan arrives as a new intent.
        const string ourIntentAction = "elmetro.productlist";

        private ListView listView;
        private Button searchButton;
        private ArrayAdapter<string> adapter;
        // Every asset product sorted by name, kept unfiltered; the adapter shows only the names
        // that match searchTerm.
        private List<Product> products;
        // Upper-cased filter text; when it is empty nothing is filtered out, since every name
        // contains the empty string.
        private string searchTerm;
        private int clientId;
        private int lastProductId;

        protected override void OnCreate(Android.OS.Bundle bundle)
        {
            base.OnCreate(bundle);

            if (Intent.Extras != null && Intent.Extras.Get("clientId") != null)
            {
                clientId = Convert.ToInt32(Intent.Extras.Get("clientId").ToString());
            }

            searchTerm = string.Empty;
            if (Intent.Extras != null && Intent.Extras.Get("search") != null)
            {
                // Upper-cased here because it is matched against upper-cased product names in the
                // adapter, in ItemClicked and in the search dialog.
                searchTerm = Intent.Extras.Get("search").ToString().ToUpperInvariant();
            }

            if (Intent.Extras != null && Intent.Extras.Get("lastProductId") != null)
            {
                lastProductId = Convert.ToInt32(Intent.Extras.Get("lastProductId").ToString());
            }

            // The name order set here is the row order of every adapter built from this list, so
            // positions depend on it.
            products = Product.Products.Where(x => x.ProductType == ProductType.Asset).OrderBy(x => x.Name).ToList();

            SetContentView(Resource.Layout.assetProductListActv);

            listView = FindViewById<ListView>(Resource.Id.listView);
            searchButton = FindViewById<Button>(Resource.Id.searchButton);

            // Shows the names in the same order as products, filtered by searchTerm; ItemClicked
            // relies on this order to map a tapped row back to a product.
            adapter = new ArrayAdapter<string>(this, global::Android.Resource.Layout.SimpleListItem1, products.Where(x => x.Name.ToUpper().Contains(searchTerm)).Select(x => x.Name).ToList());
            listView.Adapter = adapter;
            listView.ItemClick += ItemClicked;
            searchButton.Click += SearchButton_Click;

            Intent.Dispose();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            if (adapter != null)
            {
                adapter.Dispose();
            }
            adapter = null;

            if (listView != null)
            {
                // Handlers are detached before the views are disposed, so the views keep no
                // reference to this activity's methods.
                listView.ItemClick -= ItemClicked;
                listView.Dispose();
            }
            listView = null;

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

        void ItemClicked(object sender, ListView.ItemClickEventArgs e)
        {
            RecordGAEvent("Product selected button");

            Product product;
            // Row positions index the filtered list, so with a filter the same Where is run again
            // over products to get the same rows in the same order. For example, filter "AB" over
            // Cab, Dog, Slab gives the rows Cab, Slab, and position 1 is Slab.
            if (string.IsNullOrEmpty(searchTerm))
            {
                product = products[e.Position];
            }
            else
            {
                List<Product> orderList = products.Where(x => x.Name.ToUpper().Contains(searchTerm)).ToList();
                product = orderList[e.Position];
            }

            GoToNextActivity(product);
        }

        void handleDecodeData(Intent i)
        {
            var prod = this.FindScannedProduct(ourIntentAction, i);
            HandleScannedProduct(prod);
        }

        // With the SingleTask launch mode, a scan intent sent while this activity exists is
        // delivered here instead of creating a new instance.
        protected override void OnNewIntent(Intent intent)
        {
            handleDecodeData(intent);
            intent.Dispose();
        }

        // The sender carries the scanned code string. The work runs on the UI thread because it
        // may start an activity and changes the scanner state.
        public override void OnDecodeData(object sender, System.EventArgs e)
        {
            RunOnUiThread(() =>
            {
                SetScannerWorking();

                var code = (string)sender;
                var prod = this.FindScannedProduct(code);
                HandleScannedProduct(prod);

            });
        }

        // The scanner is released whether or not a product was found, so a failed lookup still
        // ends the scan.
        void HandleScannedProduct(Product product)
        {
            if (product != null)
            {
                GoToNextActivity(product);
            }
            ReleaseScanner();
        }

        void SearchButton_Click(object sender, EventArgs e)
        {
            RecordGAEvent("ProductList SearchClicked button");

            LayoutInflater layoutInflater = LayoutInflater.From(this);
            View view = layoutInflater.Inflate(Resource.Layout.textInputDialogLayout, null);
            Android.App.AlertDialog.Builder alertbuilder = new Android.App.AlertDialog.Builder(this);
            alertbuilder.SetView(view);
            var userdata = view.FindViewById<TextView>(Resource.Id.copy);
            userdata.Text = GetString(Resource.String.search);
            var userInput = view.FindViewById<EditText>(Resource.Id.input);
            // The dialog opens with the current filter filled in so it can be edited.
            userInput.Text = searchTerm;
            alertbuilder.SetCancelable(false);
            alertbuilder.SetPositiveButton(GetString(Resource.String.ok), delegate
                                           {
                // An empty entry clears the filter and the full product list is shown again.
                searchTerm = userInput.Text.ToUpperInvariant();
                var orderList = products;
                if (!string.IsNullOrEmpty(searchTerm))
                {
                    orderList = orderList.Where(x => x.Name.ToUpper().Contains(searchTerm)).ToList();
                }

                // The new adapter replaces the old one and keeps the name order that ItemClicked
                // reproduces.
                adapter = new ArrayAdapter<string>(this, global::Android.Resource.Layout.SimpleListItem1, orderList.Select(x => x.Name).ToArray());
                listView.Adapter = adapter;
            });
            alertbuilder.SetNegativeButton(GetString(Resource.String.cancel), delegate
                                           {

            });
            Android.App.AlertDialog alert = alertbuilder.Create();
            alert.Show();
            alert.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);
        }

        void GoToNextActivity(Product selectedProduct)
        {
            // Reuses the tracking record for this client and product if one exists, so picking the
            // same product twice adds no second record.
            AssetTracking at = AssetTracking.List.FirstOrDefault(x => x.Client.ClientId == clientId && x.Product.ProductId == selectedProduct.ProductId);
            if (at == null)
            {
                at = new AssetTracking()
                {
                    Product = selectedProduct,
                    Client = Client.Find(clientId),
                    SalesmanId = Config.SalesmanId,
                    DateVisit = DateTime.Now,
                };

                // Set after construction because it reads the Client that was looked up in the
                // initializer.
                at.ClientUniqueId = at.Client.UniqueId;

                at.Cost = selectedProduct.Cost;
                AssetTracking.List.Add(at);
            }

            var type = typeof(AssetTrackingActivity);
            var i = new Intent(this, type);
            // Stored states are cleared back to the tracking screen, and ClearTop brings its
            // running instance forward instead of stacking another one.
            ActivityState.RemoveStatesUntilGetType(type.FullName);
            i.AddFlags(ActivityFlags.ClearTop);
            i.PutExtra("lastProductId", (int)selectedProduct.ProductId);

            StartActivity(i);
        }

        void SetViewToCurrentProduct(List<Product> source, int prodId)
        {
            // -1 means not found, and in that case nothing changes. The index is into source, so
            // source must be in the adapter's row order for the selection to land on the right
            // row.
            int index = -1;
            for (int i = 0; i < source.Count; i++)
            {
                if (source[i].ProductId == prodId)
                {
                    index = i;
                    break;
                }
            }

            if (index != -1)
            {
                listView.Adapter = adapter;
                listView.SetSelection(index);
                adapter.NotifyDataSetChanged();
            }
        }
    }
}
