/*
 * Shows a searchable list of inventory products, each with a nested table of its truck inventory
 * rows, and lets the user print an inventory summary. OnCreate fills the products list once, shows
 * the rounded total of current inventory, and then calls Filter, which rebuilds the outer adapter
 * from that list. The search text and the showingAll toggle are both read by Filter, so each
 * change to either re-runs it. Each outer row creates an InventoryAdapter2 for its product's truck
 * rows, and that adapter drops rows whose tracked quantities are all zero before display.
 */
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Widget;
using DrameTia;
using System;
using System.Collections.Generic;
using System.Linq;
using Console = System.Console;
using Thread = System.Threading.Thread;

namespace CalbeRix
{
    [Activity(Label = "@string/currInvSummary", MainLauncher = false, LaunchMode = LaunchMode.SingleTop)]
    [IntentFilter(new[] { "elmetro.inventorySummry" }, Categories = new[] { "android.intent.category.DEFAULT" })]
    public class CurrentInventorySummaryActivity : ElmetroActivity
    {
        ListView listView;
        Button filter;
        SearchView searchView;
        // Starts empty so the Contains check in Filter matches every name until the user types a
        // query.
        string searchCriteria = "";
        Button print;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            InitializeActivity();

            // Only inventory-type products are kept, and of those any with both CategoryId and
            // RequestedLoadInventory equal to zero are skipped.
            foreach (Product prod in Product.Products.Where(x => x.ProductType == ProductType.Inventory))
            {
                if (prod.CategoryId == 0 && prod.RequestedLoadInventory == 0)
                    continue;
                products.Add(prod);
            }

            // The total is taken over the kept products only, rounded to Config.Round decimal
            // places, and appended to the localized label text.
            currentInvTotal.Text = GetString(Resource.String.currentinversion) + Math.Round(products.Sum(x => x.CurrentInventory), Config.Round).ToString();

            // Runs after products is filled; showingAll is still false here, so the first list
            // shows only products that have truck inventory rows.
            Filter();

            // Without warehouse data the toggle is hidden, so the list stays limited to products
            // that have truck rows.
            if (!Config.ShowWarehouseInvInSummary)
            {
                filter.Visibility = Android.Views.ViewStates.Gone;
            }
        }

        List<Product> products = new List<Product>();
        TextView currentInvTotal;

        // Must run before anything touches listView, filter or currentInvTotal, since those fields
        // are only assigned here.
        void InitializeActivity()
        {
            SetContentView(Resource.Layout.CurrentInventorySummary);

            listView = FindViewById<ListView>(Resource.Id.listView);
            filter = FindViewById<Button>(Resource.Id.filter);
            searchView = FindViewById<SearchView>(Resource.Id.searchView);
            print = FindViewById<Button>(Resource.Id.print);

            filter.Click += Filter_Click;
            print.Click += Print_Click;

            searchView.SetQueryHint(GetString(Resource.String.search));
            searchView.SetIconifiedByDefault(true);
            searchView.QueryTextChange += SearchBar_QueryTextChange;

            // Each column header below opens a help dialog that explains that column, using the
            // same title for all of them.
            var uomBtn = FindViewById<TextView>(Resource.Id.uomBtn);
            uomBtn.Click += delegate
            {
                this.DisplayDialog(GetString(Resource.String.help), GetString(Resource.String.inventorysummary_uom));
            };

            var wohBtn = FindViewById<TextView>(Resource.Id.wohBtn);
            wohBtn.Click += delegate
            {
                this.DisplayDialog(GetString(Resource.String.help), GetString(Resource.String.inventorysummary_wh));
            };

            var iw = FindViewById<TextView>(Resource.Id.iw);
            iw.Click += delegate
            {
                this.DisplayDialog(GetString(Resource.String.help), GetString(Resource.String.inventorysummary_initial));
            };

            var tp = FindViewById<TextView>(Resource.Id.tp);
            tp.Click += delegate
            {
                this.DisplayDialog(GetString(Resource.String.help), GetString(Resource.String.inventorysummary_transferpri));
            };


            var tpp = FindViewById<TextView>(Resource.Id.tpp);
            tpp.Click += delegate
            {
                this.DisplayDialog(GetString(Resource.String.help), GetString(Resource.String.inventorysummary_trasnferprint));
            };

            var tc = FindViewById<TextView>(Resource.Id.tc);
            tc.Click += delegate
            {
                this.DisplayDialog(GetString(Resource.String.help), GetString(Resource.String.inventorysummary_transferc));
            };

            var sales = FindViewById<TextView>(Resource.Id.sales);
            sales.Click += delegate
            {
                this.DisplayDialog(GetString(Resource.String.help), GetString(Resource.String.inventorysummary_sales));
            };

            var rets = FindViewById<TextView>(Resource.Id.rets);
            rets.Click += delegate
            {
                this.DisplayDialog(GetString(Resource.String.help), GetString(Resource.String.inventorysummary_returns));
            };

            currentInvTotal = FindViewById<TextView>(Resource.Id.currentInvTotal);
        }

        private void Print_Click(object sender, System.EventArgs e)
        {
            // The lambda returns the text produced by PrintAllReports: empty means every print
            // succeeded, otherwise it is the error text.
            PrinterProvider.PrintDocument(this, (number) =>
            {
                return PrintAllReports(number);
            }, 1);
        }

        // Prints the summary number times, numbering copies from 1, and stops at the first failure
        // with the print-problem text.
        string PrintAllReports(int number)
        {
            // A requested count below one is reported as a print problem without touching the
            // printer.
            if (number < 1)
                return GetString(Resource.String.printproblem);

            // Makes sure at least one company exists, because the first company is selected as the
            // one the report prints for.
            if (CompanyInfo.Companies.Count == 0)
                CompanyInfo.Companies.Add(CompanyInfo.CreateDefaultCompany());

            CompanyInfo.SelectedCompany = CompanyInfo.Companies[0];

            int invno = 1;

            int inumber = 1;

            // inumber is 2 when settlement reports are enabled and 1 otherwise; it is passed
            // unchanged to every InventorySummary call.
            if (Config.PrintInvSettReport)
                inumber++;

            IPrinter printer = PrinterProvider.CurrentPrinter();

            // Example: number 2 with PrintInvSettReport on calls InventorySummary(1, 2), then (2,
            // 2). With the setting off the loop prints nothing and the method returns an empty
            // string, which counts as success.
            for (int i = 0; i < number; i++)
            {
                if (Config.PrintInvSettReport)
                {
                    if (!printer.InventorySummary(invno, inumber))
                        return GetString(Resource.String.printproblem);
                    invno++;
                }
            }

            return string.Empty;
        }

        private void Filter_Click(object sender, EventArgs e)
        {
            // Flips between showing every product and showing only products with truck inventory
            // rows.
            showingAll = !showingAll;
            Filter();
        }

        private void SearchBar_QueryTextChange(object sender, SearchView.QueryTextChangeEventArgs e)
        {
            // Stored in upper case so Filter can match without regard to case, since it also
            // upper-cases each product name.
            searchCriteria = e.NewText.ToUpperInvariant();
            Filter();
        }

        // False by default, so the limited view comes first and the button offers to show all
        // lines.
        bool showingAll;
        private void Filter()
        {
            // With showingAll set, only the name search limits the list; products without truck
            // rows stay in.
            var tmp = products.Where(x => x.Name.ToUpperInvariant().Contains(searchCriteria)).ToList();

            if (showingAll)
            {
                listView.Adapter = new InventoryAdapter(this, tmp);
                filter.Text = GetString(Resource.String.showlinesinv);
            }
            else
            {
                // In the limited view a product needs at least one truck inventory row, plus a
                // name match when a search is active.
                if (!string.IsNullOrEmpty(searchCriteria))
                {
                    listView.Adapter = new InventoryAdapter(this, products.Where(x => x.ProductInv.TruckInventories.Count > 0 && x.Name.ToUpperInvariant().Contains(searchCriteria)).ToList());
                }
                else
                    listView.Adapter = new InventoryAdapter(this, products.Where(x => x.ProductInv.TruckInventories.Count > 0).ToList());

                // The button text names the view a tap would switch to, not the one now shown.
                filter.Text = GetString(Resource.String.showalllinesinv);
            }
        }

        // Outer adapter with one row per product; GetItem gives no object, so rows are looked up
        // by position in ProductList.
        class InventoryAdapter : BaseAdapter
        {
            CurrentInventorySummaryActivity activity;
            public List<Product> ProductList { get; set; }
            public InventoryAdapter(CurrentInventorySummaryActivity context, List<Product> list)
            {
                this.activity = context;
                this.ProductList = list;
            }
            public override int Count
            {
                get
                {
                    return ProductList.Count;
                }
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
            /// Reuses convertView when Android passes one and only inflates a new line layout when
            /// it is null.
            /// </summary>
            public override Android.Views.View GetView(int position, Android.Views.View convertView, Android.Views.ViewGroup parent)
            {
                bool newView = convertView == null;

                var view = convertView;
                if (view == null)
                    view = activity.LayoutInflater.Inflate(Resource.Layout.CurrentInventoryLineItem, parent, false);

                TextView productName = view.FindViewById<TextView>(Resource.Id.name);
                NonScrollListView tlines = view.FindViewById<NonScrollListView>(Resource.Id.tlines);

                Product prod = ProductList[position];
                productName.Text = prod.Name;

                // A new inner adapter is set on each bind, so the nested list always reflects this
                // position's product even in a recycled row.
                tlines.Adapter = new InventoryAdapter2(activity, ProductList[position].ProductInv.TruckInventories, prod);

                return view;
            }
        }

        // Inner adapter listing one product's truck inventory rows; it keeps the product id so
        // each bind can look up on-hand data.
        class InventoryAdapter2 : BaseAdapter
        {
            CurrentInventorySummaryActivity activity;
            public List<TruckInventory> ProductList { get; set; }
            public Product Product { get; set; }
            public int prodId;

            public InventoryAdapter2(CurrentInventorySummaryActivity context, List<TruckInventory> list, Product line)
            {
                this.activity = context;
                try
                {
                    // A row is treated as empty when unloaded, dumps, returns, sales, loaded,
                    // requested, beginning, current and transfer quantities are all zero.
                    var tmp = list.Where(x => x.Unloaded == 0 && x.OnCreditDump == 0 && x.OnCreditReturn == 0 && x.OnSales == 0 && x.Loaded == 0 && x.RequestedLoad == 0 && x.BeginingInventory == 0 && x.CurrentQty == 0 && x.TransferredOff == 0 && x.TransferredOn == 0).ToList();
                    // Removal works on the list passed in, which is the product's own
                    // TruckInventories list, so empty rows leave that list as well; any exception
                    // here is ignored and the list is used as it stands.
                    foreach (var toRemove in tmp)
                        list.Remove(toRemove);
                }
                catch (Exception)
                {
                    //doesn't matter is the try fails
                }

                this.ProductList = list;
                this.Product = line;
                prodId = line.ProductId;
            }
            public override int Count
            {
                get
                {
                    return ProductList.Count;
                }
            }

            public override Java.Lang.Object GetItem(int position)
            {
                return null;
            }

            public override long GetItemId(int position)
            {
                return position;
            }

            public override Android.Views.View GetView(int position, Android.Views.View convertView, Android.Views.ViewGroup parent)
            {
                bool newView = convertView == null;

                var view = convertView;
                if (view == null)
                    view = activity.LayoutInflater.Inflate(Resource.Layout.InventoryLot, parent, false);

                TextView lot = view.FindViewById<TextView>(Resource.Id.lotLbl);
                TextView exp = view.FindViewById<TextView>(Resource.Id.expLbl);
                TextView binv = view.FindViewById<TextView>(Resource.Id.binvLbl);
                TextView reqqty = view.FindViewById<TextView>(Resource.Id.reqqtyLbl);
                TextView loadedQty = view.FindViewById<TextView>(Resource.Id.loadedqtyLbl);
                TextView on = view.FindViewById<TextView>(Resource.Id.onLbl);
                TextView off = view.FindViewById<TextView>(Resource.Id.offLbl);
                TextView sales = view.FindViewById<TextView>(Resource.Id.salesLbl);
                TextView ret = view.FindViewById<TextView>(Resource.Id.retqtyLbl);
                TextView cQty = view.FindViewById<TextView>(Resource.Id.cqtyLbl);
                TextView oh = view.FindViewById<TextView>(Resource.Id.oh);
                TextView warehouseInv = view.FindViewById<TextView>(Resource.Id.warehouseinv);

                // OH and warehouse labels follow the same setting that controls the activity's
                // toggle button.
                if (Config.ShowWarehouseInvInSummary)
                {
                    warehouseInv.Visibility = oh.Visibility = Android.Views.ViewStates.Visible;
                }
                else
                {
                    warehouseInv.Visibility = oh.Visibility = Android.Views.ViewStates.Gone;
                }

                TruckInventory pric = ProductList[position];
                lot.Text = "Lot: " + pric.Lot;

                // DateTime.MinValue marks a row with no expiration, so the label is left blank.
                exp.Text = pric.Expiration != DateTime.MinValue ? "Exp: " + pric.Expiration.ToShortDateString() : "";
                // The product is looked up again by id on each bind, so OH and warehouse figures
                // come from the current Product.Products entry.
                Product prod = DrameTia.Product.Products.Where(x => x.ProductId == prodId).FirstOrDefault();
                if (prod != null)
                {
                    oh.Text = "OH: " + prod.OnHand.ToString();
                    warehouseInv.Text = "Warehouse Inv: " + prod.CurrentWarehouseInventory.ToString();
                }
                binv.Text = pric.BeginingInventory.ToString();
                reqqty.Text = pric.RequestedLoad.ToString();
                loadedQty.Text = pric.Loaded.ToString();
                on.Text = pric.TransferredOn.ToString();
                off.Text = pric.TransferredOff.ToString();
                sales.Text = pric.OnSales.ToString();
                ret.Text = pric.OnCreditReturn.ToString();
                // Only the current quantity is rounded to Config.Round places; the other
                // quantities are shown as stored.
                cQty.Text = Math.Round(pric.CurrentQty, Config.Round).ToString();

                // Lot and expiration labels are shown only for products that track lots.
                if (prod.UseLot)
                {
                    lot.Visibility = exp.Visibility = Android.Views.ViewStates.Visible;
                }
                else
                {
                    lot.Visibility = exp.Visibility = Android.Views.ViewStates.Gone;
                }

                return view;
            }
        }
    }
}
