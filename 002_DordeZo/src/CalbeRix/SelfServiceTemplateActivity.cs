/*
 * Turns a client's previously ordered products into an editable order sheet for one order, found
 * by the id passed in the intent. From that sheet the user can set quantities, sort the list,
 * search, open the catalog or checkout, and manage the order: offers, ship date, comment, PDF or
 * deletion. OnCreate finds the order, and OnStart records an ActivityState and calls
 * Refresh(true). Refresh then runs PrepareList, which builds priced OdLine rows from the client's
 * OrderedList and merges in the order's existing details through SyncLinesWithOrder, before it
 * sorts the rows and binds a fresh adapter. Every quantity edit changes order.Details, saves the
 * order and calls Refresh again, and the shared position field keeps the last edited row
 * highlighted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.Net;
using Android.OS;
using Android.Views;
using Android.Widget;
using Android.Support.V7.App;
using DrameTia;
using AlertDialog = Android.App.AlertDialog;

namespace CalbeRix
{
    /// <summary>
    /// SingleTop reuses the running instance when an intent targets this activity while it is
    /// already on top. The intent filter also lets other code start it by the action string, not
    /// just by type.
    /// </summary>
    [Activity (Label = "Recently Ordered", MainLauncher = false, LaunchMode = LaunchMode.SingleTop)]
    [global::Android.App.IntentFilter(new string[] { "elmetro.SelfServiceTemplateActivity" }, Categories = new string[] { "android.intent.category.DEFAULT" })]
    public class SelfServiceTemplateActivity : ElmetroActivity
    {
        // Extra key that carries the order id into this screen. It is reused as the key inside the
        // ActivityState record and when the id is passed on to the catalog, search and checkout
        // screens.
        public const string orderIdIntent = "orderIdIntent";
    
        #region Constructors

        TextView clientName;
        
        TextView linesTV;
        TextView qtyTV;
        TextView termTV;
        TextView subtotalTV;
        TextView discountTV;
        TextView taxTV;
        TextView totalTV;
        TextView sortByTV;
        
        // Rows for the products the client ordered before, rebuilt by PrepareList.
        // SyncLinesWithOrder replaces this list with a re-sorted copy, and Refresh binds a further
        // sorted copy of it, never this list itself.
        List<OdLine> lines = new List<OdLine>();
        
        BarButton catalogButton;
        BarButton searchButton;
        BarButton moreButton;
        
        ListView listview;
        
        // Index into adapter.Source of the row to highlight and scroll to; -1 means no row.
        // Quantity handlers set it from FindIndex, so a product missing from Source also gives -1.
        protected int position = -1;
        
        // Order being edited. It stays null when the intent's id matches no loaded order, and then
        // OnStart skips all list work.
        Order order;
        
        // Replaced on every Refresh. The quantity handlers read its Source to turn a product into
        // a row index.
        LinesAdapter adapter;

        DatePickerDialogFragment dialog;

        // Groups the image, label and layout of one bottom-bar button. Only taps on the layout are
        // forwarded, through this class's own Click event, so the sender seen by subscribers is
        // the LinearLayout.
        private class BarButton
        {
            public event EventHandler Click;
            public BarButton(ImageView img, TextView text, LinearLayout layout)
            {
                Image = img;
                Text = text;
                Layout = layout;
                Layout.Click += Layout_Click;
            }

            void Layout_Click(object sender, EventArgs e)
            {
                // The null-conditional call means a tap before anyone subscribes does nothing.
                Click?.Invoke(sender, e);
            }

            public ImageView Image { get; set; }
            public TextView Text { get; set; }
            public LinearLayout Layout { get; set; }
        }
        #endregion

        #region UI Handlers

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            InitializeActivity();

            int orderId = 0;
            // The extra is read as a Java object and parsed from its string form, so callers may
            // put it as an int or as a numeric string. Without the extra the id stays 0.
            if (Intent.Extras != null && Intent.Extras.Get(orderIdIntent) != null)
            {
                orderId = Convert.ToInt32(Intent.Extras.Get(orderIdIntent).ToString());
            }

            // Looks only among orders already loaded in memory. No match leaves the header fields
            // empty.
            order = DrameTia.Order.Orders.FirstOrDefault(x => x.OrderId == orderId);

            if (order != null)
            {
                clientName.Text = order.Client.ClientName;
                termTV.Text = GetString(Resource.String.term) + order.Term;

                // Both calls run in OnCreate, so they happen before OnStart's Refresh(true) reads
                // order.Client.OrderedList in PrepareList.
                order.Client.EnsureInvoicesAreLoaded();
                order.Client.EnsurePreviouslyOrdered();
            }
        }

        // Must run right after base.OnCreate, because every later step writes to the views looked
        // up here.
        private void InitializeActivity()
        {
            SetContentView(Resource.Layout.SelfServiceOrderTemplate);

            clientName = FindViewById<TextView>(Resource.Id.clientName);
            linesTV = FindViewById<TextView>(Resource.Id.linesTV);
            qtyTV = FindViewById<TextView>(Resource.Id.qtyTV);
            termTV = FindViewById<TextView>(Resource.Id.termTV);

            subtotalTV = FindViewById<TextView>(Resource.Id.subtotalTV);
            discountTV = FindViewById<TextView>(Resource.Id.discountTV);
            taxTV = FindViewById<TextView>(Resource.Id.taxTV);
            totalTV = FindViewById<TextView>(Resource.Id.totalTV);

            sortByTV = FindViewById<TextView>(Resource.Id.sortByTV);
            sortByTV.Click += SortByTV_Click;

            catalogButton = new BarButton(FindViewById<ImageView>(Resource.Id.catalogImage), FindViewById<TextView>(Resource.Id.catalogText), FindViewById<LinearLayout>(Resource.Id.catalogLayout));
            catalogButton.Click += CatalogButton_Click;

            searchButton = new BarButton(FindViewById<ImageView>(Resource.Id.srcImg), FindViewById<TextView>(Resource.Id.srcText), FindViewById<LinearLayout>(Resource.Id.srcLayout));
            searchButton.Click += SearchButton_Click;
            moreButton = new BarButton(FindViewById<ImageView>(Resource.Id.moreImg), FindViewById<TextView>(Resource.Id.moreText), FindViewById<LinearLayout>(Resource.Id.moorelayout));
            moreButton.Click += MoreButton_Click;

            // Invisible, not Gone, so the totals row keeps its layout space while the prices are
            // hidden.
            if (Config.HidePriceInSelfService)
            {
                subtotalTV.Visibility = ViewStates.Invisible;
                discountTV.Visibility = ViewStates.Invisible;
                taxTV.Visibility = ViewStates.Invisible;
                totalTV.Visibility = ViewStates.Invisible;
            }

            listview = FindViewById<ListView>(Resource.Id.listview);
        }

        // Asks for a keyword and opens the catalog screen in search mode for this order. Cancel
        // does nothing.
        void SearchButton_Click(object sender, EventArgs e)
        {
            LayoutInflater layoutInflater = LayoutInflater.From(this);
            View view = layoutInflater.Inflate(Resource.Layout.InputView, null);
            AlertDialog.Builder alertDialogBuilder = new AlertDialog.Builder(this);
            alertDialogBuilder.SetView(view);

            var title = view.FindViewById<TextView>(Resource.Id.dialog_title);
            title.Text = GetString(Resource.String.enter_keyword);


            var userInput = view
                .FindViewById<EditText>(Resource.Id.editTextDialogUserInput);

            userInput.Text = "";
            userInput.SetLines(1);
            userInput.SetMinLines(1);
            userInput.SetMaxLines(1);

            alertDialogBuilder.SetCancelable(false)
                .SetPositiveButton(GetString(Resource.String.ok), delegate(object sender1, DialogClickEventArgs e1)
                    {
                        // The keyword is lowercased and trimmed. An empty entry is still passed on
                        // as an empty search string.
                        string val = userInput.Text.ToLowerInvariant().Trim();

                        Intent intent = new Intent(this, typeof (SelfService.SelfServiceCatalogActivity));
		                intent.PutExtra("searchIntent", val);
                        intent.PutExtra(orderIdIntent, order.OrderId);
		                StartActivity(intent);
                    })
                .SetNegativeButton(GetString(Resource.String.cancel), delegate(object sender1, DialogClickEventArgs e1)
                {

                })
                ;

            AlertDialog alertDialog = alertDialogBuilder.Create();
            alertDialog.Show();

            // The dialog's Window is used only after Show. The flags open the soft keyboard and
            // resize the dialog around it.
            alertDialog.Window.SetSoftInputMode(SoftInput.StateVisible | SoftInput.AdjustResize);
        }

        protected override void OnStart()
        {
            base.OnStart();

            // Without an order there is nothing to record or list.
            if (order == null)
                return;

            // The state record is keyed by this activity's full type name and is only created when
            // none exists, so an existing record is kept as it is. OnKeyDown removes it on back.
            ActivityState activityState = ActivityState.GetState(GetType().FullName);
            if (activityState == null)
            {
                activityState = new ActivityState();
                activityState.ActivityType = GetType().FullName;
                activityState.State[orderIdIntent] = order.OrderId.ToString();

                ActivityState.AddState(activityState);
            }

            // Rebuilds on every start, so quantities changed in the catalog, search or checkout
            // screens show up when the user returns here.
            Refresh(true);
        }

        protected override void OnResume()
        {
            base.OnResume();

            // With exactly one client and no orders, a batch clocked in now and a presale order
            // for that client are created and saved, so the sheet has an order to edit.
            if (DrameTia.Client.Clients.Count == 1 && DrameTia.Order.Orders.Count == 0)
            {
                order = null;
                var client = DrameTia.Client.Clients.FirstOrDefault();
                
                if (order == null)
                {
                    var newBatch = new Batch(client);
                    newBatch.Client = client;
                    newBatch.ClockedIn = DateTime.Now;
                    newBatch.Save();

                    // If the salesman has any companies for this client, the first one in the
                    // returned list becomes the order's company. An empty list leaves the company
                    // fields unset.
                    List<CompanyInfo> list = DrameTia.SalesmanAvailableCompany.GetCompanies(DrameTia.Config.SalesmanId, client.ClientId);
                    order = new Order(client, true) { AsPresale = true, OrderType = OrderType.Order, SalesmanId = DrameTia.Config.SalesmanId, BatchId = newBatch.Id };

                    if (list.Count > 0)
                    {
                        order.CompanyName = list[0].CompanyName;
                        order.CompanyId = list[0].CompanyId;
                    }

                    order.Save();

                    Refresh(true);
                }

            }

            // Runs on every resume, after any order has been created automatically.
            LoadNextActivity();
        }
             

        // Member order matters: the values match the item indices of the sort dialog, which casts
        // e1.Which straight to this enum.
        private enum SortBy 
        { 
            ProductName, Category, InSock 
        }

        // Starts as ProductName, the enum's default value.
        SortBy currentSort;
        private void SortByTV_Click(object sender, EventArgs e)
        {
            List<string> values = new List<string>();
            values.Add("Product Name");
            values.Add("Category");
            values.Add("In Stock");

            // Only the last entry is removed, so indices 0 and 1 still map to ProductName and
            // Category.
            if (Config.HideOHinSelfService)
                values.RemoveAt(2);

            AlertDialog.Builder builder = new AlertDialog.Builder(this);
            builder.SetTitle(GetString(Resource.String.sortby));
            builder.SetItems(values.ToArray(), delegate(
                object s1, DialogClickEventArgs e1)
                {
                    // Skips a Which of -1 so that only a real list item changes the sort.
                    if (e1.Which != -1)
                    {
                        currentSort = (SortBy)e1.Which;
                        sortByTV.Text = GetString(Resource.String.sortby) + values[e1.Which];

                        // Refresh without rebuild re-sorts the current rows and does not re-read
                        // the client's history.
                        Refresh();
                    }
                });

            builder.SetNeutralButton(GetString(Resource.String.button_cancel), delegate(
                object b, DialogClickEventArgs c)
                {

                });

            
            builder.SetCancelable(false);
            AlertDialog alertDialog = builder.Create();
            alertDialog.Show();
        }
        
        // Used when there is a single category, so the category list is skipped and the catalog
        // opens directly for this order.
        private void SingleCategoryHandler ()
        {
            Intent intent = new Intent (this, typeof(SelfService.SelfServiceCatalogActivity));
            intent.PutExtra(orderIdIntent, order.OrderId);
            StartActivity(intent);
        }

        // With exactly one category this goes straight to the catalog. Otherwise it opens the
        // category list, and both paths pass the order id.
        private void CatalogButton_Click(object sender, EventArgs e)
        {
            if (DrameTia.Category.Categories.Count == 1)
            {
                SingleCategoryHandler ();
                return;
            }
            Intent intent = new Intent(this, typeof(SelfService.SelfServiceCategoriesActivity));
            intent.PutExtra(orderIdIntent, order.OrderId);
            StartActivity(intent);
        }

        // Header totals always come from the order itself. The row list is rebuilt from history
        // only when rebuild is true, which is needed after a detail is added or removed outside an
        // OdLine's own fields.
        private void Refresh(bool rebuild = false)
        {
            linesTV.Text = GetString(Resource.String.lines) + order.Details.Count.ToString();
            qtyTV.Text = GetString(Resource.String.qty) + order.Details.Sum(x => x.Qty).ToString();

            // "C" formats with the current culture's currency pattern.
            subtotalTV.Text = GetString(Resource.String.subtotal) + order.CalculateItemCost().ToString("C");
            discountTV.Text = GetString(Resource.String.discount) + order.CalculateDiscount().ToString("C");
            taxTV.Text = GetString(Resource.String.tax) + order.CalculateTax().ToString("C");
            totalTV.Text = GetString(Resource.String.total) + order.OrderTotalCost().ToString("C");

            if (rebuild)
            {
                PrepareList();
            }

            // A new adapter is built over a freshly sorted copy each time, so adapter.Source and
            // lines are different list objects.
            if (Config.UseElmetroAdvancedCatalog)
                adapter = new AdvancedLinesAdapter(this, Sort(lines));
            else
                adapter = new LinesAdapter(this, Sort(lines));

            listview.Adapter = adapter;

            // Scrolls to and highlights the last edited row. It stays -1 until a quantity handler
            // sets it.
            if (position != -1)
            {
                listview.SetSelection(position);
                adapter.NotifyDataSetChanged();
            }
        }

        // Pairs each row with its category name so the Category sort can order by category and
        // then by product name.
        private class T
        {
            public string CategoryName { get; set; }
            public OdLine Line { get; set; }
        }

        // Returns a new list and leaves the input untouched. The chosen order depends only on
        // currentSort.
        private List<OdLine> Sort(List<OdLine> lines)
        {
            switch (currentSort)
            {
                case SortBy.ProductName:

                    return lines.OrderBy(x => x.Product.Name).ToList();
                
                case SortBy.Category:

                    List<T> tempList = new List<T>();
                    foreach (var od in lines)
                    {
                        T t = new T();

                        var cat = Category.Categories.FirstOrDefault (x => x.CategoryId == od.Product.CategoryId);
                        // A product whose category is not loaded gets an empty name, so it sorts
                        // ahead of every named category.
                        t.CategoryName = cat == null ? string.Empty : cat.Name;
                        t.Line = od;

                        tempList.Add(t);
                    }

                    // Rows in the same category are ordered by product name.
                    return tempList.OrderBy(x => x.CategoryName).ThenBy (x => x.Line.Product.Name).Select(x => x.Line).ToList();
                    
                case SortBy.InSock:

                    // Sorting on a bool puts false before true, so rows with no warehouse stock
                    // come first. OrderBy is stable, so each group keeps its incoming order.
                    return lines.OrderBy(x => x.Product.CurrentWarehouseInventory > 0).ToList();
                
                default:

                    return lines.OrderBy (x => x.Product.Name).ToList();
            }
        }

        // Builds one OdLine per usable product in the client's order history, prices it for this
        // order, scales it to the product's default unit of measure, and then merges in the
        // order's current details.
        private void PrepareList()
        {
            lines.Clear();
            var orderedList = order.Client.OrderedList;

            // Null means no restriction. With a client category set, only products listed for that
            // category are kept.
            List<int> productIds = null;
            if (order.Client.CategoryId != 0)
            {
                productIds = DrameTia.ClientCategoryProducts.Find(
                    order.Client.CategoryId).Products.Select(x => x.ProductId).ToList ();
            }
            
            foreach (var tuple in orderedList)
            {
                if (tuple.Last.Product != null)
                {
                    // History entries with a negative quantity, products without a category, and
                    // products outside the client's category list are all skipped.
                    if (tuple.Last.Quantity < 0)
                        continue;

                    if (tuple.Last.Product.CategoryId == 0)
                        continue;

                    if (productIds != null && !productIds.Contains(tuple.Last.Product.ProductId))
                        continue;

                    var odline = new OdLine();
                    odline.Product = tuple.Last.Product;

                    // The regular price for this order is kept as ExpectedPrice. A client special
                    // price replaces only Price and sets the IsPriceFromSpecial flag.
                    double expectedPrice = Product.GetPriceForProduct(odline.Product, order, false, false, true);
                    odline.ExpectedPrice = expectedPrice;

                    double specialPrice;
                    if (Offer.ProductHasSpecialPriceForClient (odline.Product, order.Client, out specialPrice, null))
                    {
                        odline.Price = specialPrice;
                        odline.IsPriceFromSpecial = true;
                    }
                    else
                    {
                        odline.Price = expectedPrice;
                        odline.IsPriceFromSpecial = false;
                    }
                    
                    // UoM Block
                    odline.UoM = odline.Product.UnitOfMeasures.FirstOrDefault (x => x.IsDefault);
                    // Prices are per base unit and are scaled to the default unit. For example,
                    // base price 2.00 with a default conversion of 12 gives 24.00, and
                    // QtyButton_Click divides by this same conversion to get back to 2.00.
                    if (odline.UoM != null)
                    {
                        odline.Price *= odline.UoM.Conversion;
                        odline.ExpectedPrice *= odline.UoM.Conversion;
                    }
                    // UoM Block

                    lines.Add(odline);
                }
            }

            // Runs after every row exists, so each existing detail can find its product's row.
            SyncLinesWithOrder();
        }

        // Copies the order's existing details onto the matching rows. The advanced catalog keeps
        // one detail per row, while the basic list collects every detail for that product in the
        // row's Details list.
        private void SyncLinesWithOrder()
        {
            foreach (OrderDetail orderDetail in order.Details)
            {
                // Details whose product has no row, for example because it is not in the client's
                // history, are not shown on this screen.
                var line = lines.FirstOrDefault(x => x.Product.ProductId == orderDetail.Product.ProductId);
                if (line != null)
                {
	                if (Config.UseElmetroAdvancedCatalog)
	                {
		                // When several details share a product, each pass overwrites these fields,
		                // so the last detail in order.Details wins.
		                line.OrderDetail = orderDetail;
		                line.Price = orderDetail.Price;
		                line.ExpectedPrice = orderDetail.ExpectedPrice;
		                line.UoM = orderDetail.UnitOfMeasure;
		                line.Qty = orderDetail.Qty;


		                double specialPrice = 0;
		                if (Offer.ProductHasSpecialPriceForClient (line.Product, order.Client, out specialPrice, orderDetail.UnitOfMeasure))
		                {
			                // The row is flagged as special only when the stored detail price
			                // equals the special price for that detail's unit of measure.
			                line.IsPriceFromSpecial = orderDetail.Price == specialPrice;
		                }
		                else
		                {
			                line.IsPriceFromSpecial = false;
		                }
	                }
	                else
	                {
		                line.Details.Add (orderDetail);
	                }

                }
            }

            // The rows are re-sorted and the field is reassigned, so any list handed out earlier
            // is no longer the field.
            lines = SortDetails.SortedDetails(lines, true).ToList();
        }

        #endregion

        #region Utils

        // Finds the product's index in the bound, sorted list, or -1 if it is absent, for Refresh
        // to highlight.
        private void SetViewToCurrentProduct(Product prod)
        {
            position = (adapter.Source.FindIndex(x => x.Product.ProductId == prod.ProductId));
        }

        #region Menu
        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            MenuInflater.Inflate(Resource.Menu.SelfServicecatalogmenu, menu);
            return true;
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            // Home goes through the same path as a back key, including the single-client check and
            // the state removal. The key event passed on is null.
            if (item.ItemId == Android.Resource.Id.Home)
            {
                return OnKeyDown(Keycode.Back, null);
            }

            if (item.ItemId == Resource.Id.menu_log)
            {
                AdvancedLog();
                return true;
            }

            if (item.ItemId == Resource.Id.menu_order)
            {
                GotoCheckOut();
                return true;
            }

            return false;
        }

        // Drops the recorded screen states back to the client list, or back to the login setup
        // when there is only one client, and then opens checkout for this order.
        private void GotoCheckOut()
        {
            var cType = typeof(SelfServiceClientListActivity);
            if (Client.Clients.Count == 1)
            {
                cType = typeof(LoginConfigActivity);
            }

            ActivityState.RemoveStatesUntilGetType(cType.FullName);

            Intent intent = new Intent(this, typeof(SelfServiceCheckOutActivity));
            // ClearTop closes any activities above an existing checkout instance in the task.
            intent.AddFlags(ActivityFlags.ClearTop);
            intent.PutExtra(orderIdIntent, order.OrderId);
            StartActivity(intent);
        }

        // The handler maps item indices 0 to 4 to fixed actions, so the order of these strings
        // must match the if chain below.
        private void MoreButton_Click(object sender, EventArgs e)
        {
            List<string> values = new List<string>();

            values.Add("View Offers");
            values.Add("Select Ship Date");
            values.Add("Add Comment");
            values.Add("View PDF");
            values.Add("Delete Order");

            AlertDialog.Builder builder = new AlertDialog.Builder(this);
            builder.SetTitle(GetString(Resource.String.sortby));
            builder.SetItems(values.ToArray(), delegate(
                object s1, DialogClickEventArgs e1)
                {
                    if (e1.Which != -1)
                    {
                        if (e1.Which == 0)
                        {
                            GoToOffers();
                        }
                        else if (e1.Which == 1)
                        {
                            SelectShipDate();
                        }
                        else if (e1.Which == 2)
                        {
                            AddComment();
                        }
                        else if (e1.Which == 3)
                        {
                            ViewPdf();
                        }
                        else if (e1.Which == 4)
                        {
                            DeleteOrder();
                        }
                    }
                });

            builder.SetNeutralButton(GetString(Resource.String.button_cancel), delegate(
                object b, DialogClickEventArgs c)
                {

                });


            builder.SetCancelable(false);
            AlertDialog alertDialog = builder.Create();
            alertDialog.Show();
        }

        // After the user confirms, a single-client setup keeps the order but empties its details,
        // so the sheet stays usable. Otherwise the order's batch, if found, and the order itself
        // are deleted, and the app returns to the client list.
        private void DeleteOrder()
        {
            this.DisplayDialog(GetString(Resource.String.confirm), GetString(Resource.String.delete_order),
                               false, GetString(Resource.String.yes), GetString(Resource.String.no), delegate
            {
                if (DrameTia.Client.Clients.Count == 1)
                {
                    order.Details.Clear();
                    order.Save();
                    Refresh(true);
                }
                else
                {
                    var batch = DrameTia.Batch.List.FirstOrDefault(x => x.Id == order.BatchId);
                    if (batch != null)
                        batch.Delete();

                    order.Delete();
                    GoToClientList();
                }
            }, 
                          null);
        }

        // Trims the recorded states down to the client list entry and brings that activity forward
        // with ClearTop.
        private void GoToClientList()
        {
            var cType = typeof(SelfServiceClientListActivity);

            Intent intent = new Intent(this, cType);

            ActivityState.RemoveStatesUntilGetType(cType.FullName);

            intent.AddFlags(ActivityFlags.ClearTop);
            StartActivity(intent);
        }

        private void ViewPdf()
        {
            DrameTia.PdfHelper.ShowOrderPdf (order, this);
        }

        // Edits the order comment, prefilled with the current value. Only OK saves it.
        private void AddComment()
        {
            LayoutInflater layoutInflater = LayoutInflater.From(this);
            View view = layoutInflater.Inflate(Resource.Layout.InputView, null);
            AlertDialog.Builder builder = new AlertDialog.Builder(this);
            builder.SetView(view);
            
            var userInput = view
                .FindViewById<EditText>(Resource.Id.editTextDialogUserInput);

            userInput.Text = order.Comments;

            builder.SetCancelable(false);
                
            builder.SetPositiveButton(GetString(Resource.String.ok), delegate(object sender, DialogClickEventArgs e)
                {
                    order.Comments = userInput.Text;
                    order.Save();
                });

            // Declared before the negative handler so the lambda can capture it. The handler runs
            // only after Create has assigned it.
            AlertDialog alertDialog = null;

            builder.SetNegativeButton(GetString(Resource.String.cancel), delegate(object sender, DialogClickEventArgs e)
            {
                alertDialog.Cancel();
            });

            alertDialog = builder.Create();

            alertDialog.Show();

            alertDialog.Window.SetSoftInputMode(SoftInput.StateVisible | SoftInput.AdjustResize);
        }

        private void SelectShipDate()
        {
            DateTime pass = order.ShipDate;
            // A ship date whose year equals DateTime.MinValue's year counts as unset, so the
            // picker opens on today instead.
            if (pass.Year == DateTime.MinValue.Year)
                pass = DateTime.Now;
            
            var dateDiag = new DatePickerDialogFragment(this, pass, DateTime.Now, GetString(Resource.String.delivery_date) + ":");
            dateDiag.DateSet += (sender, e) => 
            {
                // The fragment reports the chosen date as the event sender. It is saved
                // immediately.
                var date = (DateTime)sender;
                order.ShipDate = date;
                order.Save();
            };
            dateDiag.Show(FragmentManager, null);
        }

        private void GoToOffers()
        {
            Intent intent = new Intent(this, typeof(OffersActivity));
            // This extra uses the key "orderId", not orderIdIntent.
            intent.PutExtra("orderId", order.OrderId);
            StartActivity(intent);
        }

        #endregion

        // Back and Escape remove this screen's recorded state before default handling.
        public override bool OnKeyDown(Keycode keyCode, KeyEvent e)
        {
            if (keyCode == Keycode.Back || keyCode == Keycode.Escape)
            {
                if (DrameTia.Client.Clients.Count == 1)
                {
                    // With a single client, back returns false before the base handler runs, so
                    // this screen's state is kept.
                    return false;
                }

                ActivityState activityState = ActivityState.GetState(GetType().FullName);
                if (activityState != null)
                {
                    ActivityState.RemoveState(activityState);
                }
            }

            return base.OnKeyDown(keyCode, e);
        }


		#region Adapter
		// Basic row adapter. Each product row shows price, stock and image, plus a nested list of
		// that product's details, one per unit of measure. The Add button adds quantity to the
		// detail for the chosen unit.
		protected class LinesAdapter : BaseAdapter
		{
			protected SelfServiceTemplateActivity activity;

            public List<OdLine> Source { get; set; }

            public LinesAdapter(SelfServiceTemplateActivity context, List<OdLine> list)
			{
				activity = context;
                Source = list;
			}

			public override int Count
			{
				get { return Source.Count; }
			}

			/// <summary>
			/// Rows read Source directly, so no Java item object is exposed.
			/// </summary>
			public override Java.Lang.Object GetItem (int position)
			{
				return null;
			}
			
			public override long GetItemId (int position)
			{
				return position;
			}

            /// <summary>
            /// Lists the details of one product row, one row per detail. Each row shows its unit, a
            /// price computed for that unit, and a button that edits the quantity.
            /// </summary>
            protected class DetailsLineAdapter : BaseAdapter
            {
                protected SelfServiceTemplateActivity activity;

                protected List<OrderDetail> Source { get; set; }

                public DetailsLineAdapter(SelfServiceTemplateActivity context, List<OrderDetail> list)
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
                    bool newView = false;
                    View view = convertView;
                    if (view == null)
                    {
                        newView = true;
                        // Inflating with the parent and false gives correct layout params without
                        // attaching the view twice.
                        view = activity.LayoutInflater.Inflate(Resource.Layout.SelfServiceDetailsLine, parent, false);
                    }

                    OrderDetail detail = Source[position];

                    TextView uomTV = view.FindViewById<TextView>(Resource.Id.uom);
                    Button qtyButton = view.FindViewById<Button>(Resource.Id.qtyButton);
                    TextView priceTV = view.FindViewById<TextView>(Resource.Id.price);

                    if (detail.UnitOfMeasure != null)
                    {
                        uomTV.Visibility = ViewStates.Visible;
                        uomTV.Text = activity.GetString(Resource.String.uom_colon) + detail.UnitOfMeasure.Name;

                        bool fromSpecial = false;
                        // The price is recomputed for the detail's unit of measure rather than
                        // read from detail.Price.
                        var price = Product.GetPriceForProduct(detail.Product, activity.order, out fromSpecial, false, false, detail.UnitOfMeasure);
                        priceTV.Visibility = ViewStates.Visible;
                        priceTV.Text = activity.GetString(Resource.String.price_tag) + price.ToString("C");
                    }
                    else
                    {
                        uomTV.Visibility = ViewStates.Invisible;
                        priceTV.Visibility = ViewStates.Invisible;
                    }

                    qtyButton.Text = detail.Qty.ToString();

                    // The tag is refreshed on every bind, so a recycled view's single handler
                    // always acts on the detail it now shows.
                    qtyButton.Tag = detail;

                    // The handler is attached only to newly inflated views. Subscribing again on
                    // recycled views would make one tap open several dialogs.
                    if (newView)
                    {
                        qtyButton.Click += QtyButton_Click1;
                    }

                    return view;
                }

                /// <summary>
                /// Edits one detail's quantity. Entering zero, or text that does not parse, asks to
                /// delete the detail, and any other value replaces the quantity.
                /// </summary>
                void QtyButton_Click1(object sender, EventArgs e)
                {
                    // Button derives from TextView, so the cast works for the quantity button.
                    OrderDetail line = (sender as TextView).Tag as OrderDetail;

                    AlertDialog.Builder builder = new AlertDialog.Builder(activity);
                    builder.SetTitle("Edit Qty");

                    LayoutInflater layoutInflater = LayoutInflater.From(activity);
                    View addView = layoutInflater.Inflate(Resource.Layout.QtyEditLayout, null);

                    var editText = addView.FindViewById<EditText>(Resource.Id.qtyET);
                    editText.Text = line.Qty.ToString();
                    editText.SetSelectAllOnFocus(true);
                    editText.RequestFocus();

                    builder.SetView(addView);

                    builder.SetPositiveButton(activity.GetString(Resource.String.button_ok), delegate(
                        object sender1, DialogClickEventArgs e1)
                        {
                            float value = 0;
                            // TryParse leaves value at 0 on bad input, which then leads to the
                            // delete prompt.
                            float.TryParse(editText.Text, out value);

                            if (value == 0)
                            {
                                Activity ctx = activity;
                                ctx.DisplayDialog(ctx.GetString(Resource.String.delete), "Are you sure you want to delete this item?", false, ctx.GetString(Resource.String.yes), ctx.GetString(Resource.String.no), delegate
                                {
                                    activity.order.Details.Remove(line);
                                    activity.order.RecalculateDiscounts();
                                    activity.order.Save();

                                    // Rebuild is needed because the removed detail still sits in
                                    // the row's Details list, and only PrepareList regenerates
                                    // those lists.
                                    activity.Refresh(true);
                                }, delegate
                                {

                                }); ;
                            }
                            else
                            {
                                // The row's Details list holds this same OrderDetail object, so a
                                // plain re-sort shows the new quantity.
                                line.Qty = value;
                                activity.order.Save();
                                activity.Refresh();
                            }
                        });

                    builder.SetNegativeButton(activity.GetString(Resource.String.button_cancel), delegate(
                        object sender1, DialogClickEventArgs e1)
                        {

                        });

                    builder.SetCancelable(false);
                    AlertDialog alertDialog = builder.Create();
                    alertDialog.Show();

                    alertDialog.Window.SetSoftInputMode(SoftInput.StateVisible | SoftInput.AdjustResize);
                    // Set after the dialog is shown. It takes effect on the next Refresh, when OK
                    // is pressed.
                    activity.position = (activity.adapter.Source.FindIndex (x => x.Product.ProductId == line.Product.ProductId));
                }
            }

            /// <summary>
            /// Binds one product row. The details panel is hidden when the product has no details
            /// in the order yet.
            /// </summary>
            public override View GetView(int position, View convertView, ViewGroup parent)
			{
                bool newView = false;
                View view = convertView;
				if (view == null)
				{
                    newView = true;
                    view = activity.LayoutInflater.Inflate(Resource.Layout.SelfServiceLine, parent, false);
				}

                OdLine line = Source[position];

                TextView nameTV = view.FindViewById<TextView>(Resource.Id.name);
                ImageView imgView = view.FindViewById<ImageView>(Resource.Id.catalogimage);
                TextView uomTV = view.FindViewById<TextView>(Resource.Id.uom);
                TextView priceTV = view.FindViewById<TextView>(Resource.Id.price);
                TextView stockTV = view.FindViewById<TextView>(Resource.Id.stock);
                Button qtyButton = view.FindViewById<Button>(Resource.Id.qtyButton);
                LinearLayout detailsLayout = view.FindViewById<LinearLayout>(Resource.Id.detailsLayout);
                NonScrollListView detailsList = view.FindViewById<NonScrollListView>(Resource.Id.detailsList);

                // Hidden price and stock use Invisible so every row keeps the same layout.
                if (Config.HidePriceInSelfService)
                    priceTV.Visibility = ViewStates.Invisible;

                if (Config.HideOHinSelfService)
                    stockTV.Visibility = ViewStates.Invisible;

                nameTV.Text = line.Product.Name;
                if (line.UoM != null)
                {
                    uomTV.Visibility = ViewStates.Visible;
                    uomTV.Text = "Unit of Measure: " + line.UoM.Name;
                }
                else
                {
                    uomTV.Visibility = ViewStates.Invisible;
                }

                priceTV.Text = line.Price.ToString("C");

                if (line.Product.CurrentWarehouseInventory > 0)
                {
                    stockTV.Text = "In Stock";
                    stockTV.SetTextColor(activity.Resources.GetColor(Resource.Color.darkgreen));
                }
                else
                {
                    stockTV.Text = "Out of Stock";
                    stockTV.SetTextColor(activity.Resources.GetColor(Resource.Color.red));
                }

                // Image lookup or decoding errors are logged, and the view keeps whatever image it
                // had, which on a recycled view may belong to an earlier row.
                try
                {
                    string productImage = ProductImage.GetProductImage (line.Product.ProductId);
                    if (productImage != null)
                    {
                        Android.Net.Uri uri = Android.Net.Uri.FromFile(new Java.IO.File(productImage));
                        imgView.SetImageURI(uri);
                    }
                    else
                    {
                        imgView.SetImageResource(Resource.Drawable.noimage);
                    }
                }
                catch (Exception ex)
                {
                    Logger.CreateLog(ex);
                }

                if (line.Details.Count == 0)
                {
                    detailsLayout.Visibility = ViewStates.Gone;
                }
                else
                {
                    detailsLayout.Visibility = ViewStates.Visible;
                    // A new nested adapter is built on each bind over the row's own Details list.
                    detailsList.Adapter = new DetailsLineAdapter(activity, line.Details);
                }

                // Tags are refreshed on every bind so the single handlers attached to recycled
                // views act on the current row.
                imgView.Tag = line;
                qtyButton.Tag = line;

                if (newView)
                {
                imgView.Click += ProductImage_Click;
                    qtyButton.Click += QtyButton_Click;
                }

                // Compared against the position in the sorted Source, the same index that the
                // handlers store.
                if (activity.position == position)
                {
                    view.SetBackgroundColor(Config.BlueColor);
                }
                else
                {
                    view.SetBackgroundColor(Color.White);
                }

                return view;
			}

            /// <summary>
            /// Holds the unit chosen in the Add dialog together with the product's units. It
            /// derives from Java.Lang.Object because View.Tag only accepts Java objects.
            /// </summary>
            private class T : Java.Lang.Object
            {
                public UnitOfMeasure SelectedUoM { get; set; }
                public List<UnitOfMeasure> List { get; set; }
            }


            /// <summary>
            /// Opens the Add Item dialog with quantity 1. On OK the entered amount is added to the
            /// detail for the chosen unit, and that detail is created and priced first if none
            /// exists.
            /// </summary>
            void QtyButton_Click(object sender, EventArgs e)
            {
                var line = (sender as TextView).Tag as OdLine;

                AlertDialog.Builder builder = new AlertDialog.Builder(activity);
                builder.SetTitle("Add Item");

                LayoutInflater layoutInflater = LayoutInflater.From(activity);
                View addView = layoutInflater.Inflate(Resource.Layout.AddLineView, null);

                var editText = addView.FindViewById<EditText>(Resource.Id.add_line_QTY);
                editText.Text = "1";

                Button uomButton = addView.FindViewById<Button>(Resource.Id.add_line_uom_button);
                LinearLayout uomLayout = addView.FindViewById<LinearLayout>(Resource.Id.add_line_line3);
                // Without units the selector is hidden and the tag holds an empty T, so
                // SelectedUoM is null and the detail is added with no unit.
                if (line.Product.UnitOfMeasures.Count == 0)
                {
                    uomLayout.Visibility = ViewStates.Gone;
                    uomButton.Tag = new T();
                }
                else
                {
                    uomLayout.Visibility = ViewStates.Visible;
                    uomButton.Text = line.UoM.Name;
                    uomButton.Tag = new T { SelectedUoM = line.UoM, List = line.Product.UnitOfMeasures };
                    uomButton.Click += UomView_Click;
                }

                var comment = addView.FindViewById<EditText>(Resource.Id.add_line_comment);

                editText.SetSelectAllOnFocus(true);
                editText.RequestFocus();

                builder.SetView(addView);

                

                builder.SetPositiveButton(activity.GetString(Resource.String.button_ok), delegate(
                    object sender1, DialogClickEventArgs e1)
                    {
                        float value = 0;
                        float.TryParse(editText.Text, out value);

                        // Zero or unparsable input closes the dialog without a change.
                        if (value == 0)
                            return;

						var selectedUom = ((uomButton.Tag as T).SelectedUoM);
                        int uomId = selectedUom != null ? selectedUom.Id : 0;

                        // Details with no unit are matched as id 0, so each unit, including none,
                        // has at most one detail per row.
                        var orderDetail = line.Details.FirstOrDefault(x => (x.UnitOfMeasure != null ? x.UnitOfMeasure.Id : 0) == uomId);

                        // block used when we didn't record this product with any qty in this order
                        if (orderDetail == null)
                        {
                            orderDetail = new OrderDetail(line.Product, 0, activity.order);
                            activity.order.AddDetail(orderDetail);
                            double price = line.Price;
							double expectedPrice = line.ExpectedPrice;
							// The row price is converted back to the base unit and then to the
							// chosen unit. For example, 24.00 at conversion 12 gives 2.00, which
							// at conversion 6 becomes 12.00.
							if (line.UoM != null)
							{
								price /= line.UoM.Conversion;
								expectedPrice /= line.UoM.Conversion;
							}
							if (selectedUom != null)
							{
								price *= selectedUom.Conversion;
								expectedPrice *= selectedUom.Conversion;
							}

							orderDetail.Price = price;
							orderDetail.ExpectedPrice = expectedPrice;
							orderDetail.UnitOfMeasure = selectedUom;
							// The comment is stored only when a new detail is created. Adding to
							// an existing detail ignores it.
							orderDetail.Comments = comment.Text;
							line.Details.Add(orderDetail);
                        }

                        // Adds to the existing quantity rather than replacing it, so entering 2 on
                        // a detail of 3 gives 5.
                        orderDetail.Qty += value;

                        activity.order.RecalculateDiscounts();
                        activity.order.Save();
                        // No rebuild is needed because the new detail was already added to the
                        // row's Details list.
                        activity.Refresh(false);
                    });



                builder.SetNegativeButton(activity.GetString(Resource.String.button_cancel), delegate(
                    object sender1, DialogClickEventArgs e1)
                    {

                    });

                builder.SetCancelable(false);
                AlertDialog alertDialog = builder.Create();
                alertDialog.Show();

                alertDialog.Window.SetSoftInputMode(SoftInput.StateVisible | SoftInput.AdjustResize);
                // Marks this row for highlighting when the dialog's OK triggers Refresh.
                activity.position = (activity.adapter.Source.FindIndex (x => x.Product.ProductId == line.Product.ProductId));
            }

            /// <summary>
            /// Lets the user pick one of the product's units. The choice is written into the shared
            /// T tag and read later by the Add dialog's OK handler.
            /// </summary>
            private void UomView_Click(object sender, EventArgs e)
            {
                Button uomButton = sender as Button;
                var t = uomButton.Tag as T;
                AlertDialog.Builder builder = new AlertDialog.Builder(activity);
                builder.SetTitle(activity.GetString(Resource.String.tap_to_select_uom));
                builder.SetItems(t.List.Select(x => x.Name).ToArray(), delegate(
                    object s1, DialogClickEventArgs e1)
                {
                    // Skips a Which of -1 so that only a real list item changes the selection.
                    if (e1.Which != -1)
                    {
                        UnitOfMeasure uom = t.List[e1.Which];
                        t.SelectedUoM = uom;

                        uomButton.Text = uom.Name;
                    }
                });

                builder.SetCancelable(false);
                AlertDialog alertDialog = builder.Create();
                alertDialog.Show();
            }

            /// <summary>
            /// Logs the tap through RecordGAEvent and opens the image screen for the tapped row's
            /// product.
            /// </summary>
            void ProductImage_Click(object sender, EventArgs e)
            {
                OdLine line = (sender as ImageView).Tag as OdLine;

                activity.RecordGAEvent("ViewImage button");

                // The using block disposes only the managed Intent wrapper, after StartActivity
                // has received it.
                using (Intent imgIntent = new Intent(activity, typeof(ProductImageActivity)))
                {
                    imgIntent.PutExtra("productId", line.Product.ProductId);
                    activity.StartActivity(imgIntent);
                }
            }
        }
		
		#endregion

        #region Advanced

        // Row adapter used when the advanced catalog is on. Each row maps to at most one
        // OrderDetail, held in line.OrderDetail, and plus, minus and a tappable quantity edit it
        // directly.
        protected class AdvancedLinesAdapter : LinesAdapter
        {
            public AdvancedLinesAdapter(SelfServiceTemplateActivity activity, List<OdLine> list)
                : base(activity, list)
            {
            }

            public override View GetView(int position, View convertView, ViewGroup parent)
            {
                bool newView = false;
                View view = convertView;
                if (view == null)
                {
                    newView = true;
                    view = activity.LayoutInflater.Inflate(Resource.Layout.SelfServiceAdvancedLine, parent, false);
                }

                OdLine line = Source[position];

                TextView nameTV = view.FindViewById<TextView>(Resource.Id.name);
                ImageView imgView = view.FindViewById<ImageView>(Resource.Id.catalogimage);
                TextView uomTV = view.FindViewById<TextView>(Resource.Id.uom);
                TextView priceTV = view.FindViewById<TextView>(Resource.Id.price);
                TextView stockTV = view.FindViewById<TextView>(Resource.Id.stock);
                Button addButton = view.FindViewById<Button>(Resource.Id.addBtn);
                Button minusButton = view.FindViewById<Button>(Resource.Id.minusBtn);
                TextView qty = view.FindViewById<TextView>(Resource.Id.qty);

                if (Config.HidePriceInSelfService)
                    priceTV.Visibility = ViewStates.Invisible;

                if (Config.HideOHinSelfService)
                    stockTV.Visibility = ViewStates.Invisible;

                nameTV.Text = line.Product.Name;
                if (line.UoM != null)
                {
                    uomTV.Visibility = ViewStates.Visible;
                    uomTV.Text = "Unit of Measure: " + line.UoM.Name;
                }
                else
                {
                    uomTV.Visibility = ViewStates.Invisible;
                }

                priceTV.Text = line.Price.ToString("C");

                if (line.Product.CurrentWarehouseInventory > 0)
                {
                    stockTV.Text = "In Stock";
                    stockTV.SetTextColor(activity.Resources.GetColor(Resource.Color.darkgreen));
                }
                else
                {
                    stockTV.Text = "Out of Stock";
                    stockTV.SetTextColor(activity.Resources.GetColor(Resource.Color.red));
                }
                // line.Qty mirrors the detail's quantity; SyncLinesWithOrder sets it from the
                // order and the handlers below keep it in step.
                qty.Text = line.Qty.ToString();
                try
                {
                    string productImage = ProductImage.GetProductImage(line.Product.ProductId);
                    if (productImage != null)
                    {
                        Android.Net.Uri uri = Android.Net.Uri.FromFile(new Java.IO.File(productImage));
                        imgView.SetImageURI(uri);
                    }
                    else
                    {
                        imgView.SetImageResource(Resource.Drawable.noimage);
                    }
                }
                catch (Exception ex)
                {
                    Logger.CreateLog(ex);
                }


                addButton.Tag = line;
                minusButton.Tag = line;
                imgView.Tag = line;
                qty.Tag = line;

                // The handlers are attached only once per inflated view. The tags set above tell
                // them which row a recycled view now shows.
                if (newView)
                {
                    addButton.Click += PlusButton_Click;
                    minusButton.Click += MinusButton_Click;
                    imgView.Click += ProductImage_Click;
                    qty.Click += Qty_Click;
                }

                if (activity.position == position)
                {
                    view.SetBackgroundColor(Config.BlueColor);
                }
                else
                {
                    view.SetBackgroundColor(Color.White);
                }

                return view;
            }
			
            /// <summary>
            /// Sets an absolute quantity. Zero or unparsable text asks to remove the detail, and
            /// any other value creates the detail if needed and then stores the value.
            /// </summary>
            void Qty_Click (object sender, EventArgs e)
            {
                var line = (sender as TextView).Tag as OdLine;

                AlertDialog.Builder builder = new AlertDialog.Builder(activity);
                builder.SetTitle("Edit Qty");

                LayoutInflater layoutInflater = LayoutInflater.From(activity);
                View addView = layoutInflater.Inflate(Resource.Layout.QtyEditLayout, null);

                var editText = addView.FindViewById<EditText>(Resource.Id.qtyET);
                editText.Text = line.Qty.ToString();
                editText.SetSelectAllOnFocus(true);
                editText.RequestFocus();

                builder.SetView(addView);

                builder.SetPositiveButton(activity.GetString(Resource.String.button_ok), delegate(
                    object sender1, DialogClickEventArgs e1)
                    {
                        float value = 0;
                        float.TryParse(editText.Text, out value);

                        if (value == 0)
                        {
                            Activity ctx = activity;
                            ctx.DisplayDialog(ctx.GetString(Resource.String.delete), "Are you sure you want to delete this item?", false, ctx.GetString(Resource.String.yes), ctx.GetString(Resource.String.no), delegate
                            {
                                // Clears both the order detail and the row's mirror, so the row
                                // shows 0 and the next edit creates a new detail.
                                activity.order.Details.Remove(line.OrderDetail);
                                line.OrderDetail = null;
                                line.Qty = 0;
                                activity.order.RecalculateDiscounts();
                                activity.order.Save();

                                // A plain re-sort is enough because the row's own fields were
                                // already updated.
                                activity.Refresh();

                            }, delegate
                            {

                            }); 
                        }
                        else
                        {
                            // The first quantity for a product creates its detail with the row's
                            // price, expected price and unit.
                            if (line.OrderDetail == null)
                            {
                                line.OrderDetail = new OrderDetail(line.Product, 0, activity.order);
                                activity.order.AddDetail(line.OrderDetail);
                                line.OrderDetail.Price = line.Price;
                                line.OrderDetail.ExpectedPrice = line.ExpectedPrice;
                                line.OrderDetail.UnitOfMeasure = line.UoM;
                            }

                            line.OrderDetail.Qty = value;
                            // The row's copy is read back from the detail, so both always hold the
                            // same value after an edit.
                            line.Qty = (float)line.OrderDetail.Qty;
                            activity.order.RecalculateDiscounts();
                            activity.order.Save();
                            activity.Refresh();
                        }
                    });

                builder.SetNegativeButton(activity.GetString(Resource.String.button_cancel), delegate(
                    object sender1, DialogClickEventArgs e1)
                    {
                        
                    });

                builder.SetCancelable(false);
                AlertDialog alertDialog = builder.Create();
                alertDialog.Show();

                alertDialog.Window.SetSoftInputMode(SoftInput.StateVisible | SoftInput.AdjustResize);
                // Highlights this row once OK triggers Refresh.
                activity.position = (activity.adapter.Source.FindIndex (x => x.Product.ProductId == line.Product.ProductId));
            }
			
            /// <summary>
            /// Opens the product image screen for the row stored in the tapped image's tag, and
            /// records the tap event first.
            /// </summary>
            void ProductImage_Click(object sender, EventArgs e)
            {
                OdLine line = (sender as ImageView).Tag as OdLine;
                
                ImageView img = (sender as ImageView);
                if (img != null)
                {
                    line = img.Tag as OdLine;
                }

                activity.RecordGAEvent("ViewImage button");

                using (Intent imgIntent = new Intent(activity, typeof(ProductImageActivity)))
                {
                    imgIntent.PutExtra("productId", line.Product.ProductId);
                    activity.StartActivity(imgIntent);
                }
            }

            /// <summary>
            /// Lowers the quantity by one. When it reaches zero the detail is removed from the
            /// order, so a row at 1 goes to 0 and loses its detail.
            /// </summary>
            void MinusButton_Click(object sender, EventArgs e)
            {
                OdLine line = (sender as Button).Tag as OdLine;

                // The row is highlighted even when nothing changes.
                activity.SetViewToCurrentProduct(line.Product);

                // A row at zero has no detail to decrement, so the handler stops here.
                if (line.Qty == 0)
                    return;

                line.OrderDetail.Qty--;
                line.Qty = (float)line.OrderDetail.Qty;

                if (line.Qty == 0)
                {
                    activity.order.Details.Remove(line.OrderDetail);
                    line.OrderDetail = null;
                }

                activity.order.RecalculateDiscounts();
                activity.order.Save();
                activity.Refresh();
            }

            /// <summary>
            /// Raises the quantity by one and creates the detail on the first tap, so a row at 0
            /// goes to 1 with a new detail priced from the row.
            /// </summary>
            void PlusButton_Click(object sender, EventArgs e)
            {
                OdLine line = (sender as Button).Tag as OdLine;

                activity.SetViewToCurrentProduct(line.Product);
                
                if (line.OrderDetail == null)
                {
                    line.OrderDetail = new OrderDetail(line.Product, 0, activity.order);
                    activity.order.AddDetail(line.OrderDetail);
                    line.OrderDetail.Price = line.Price;
                    line.OrderDetail.ExpectedPrice = line.ExpectedPrice;
                    line.OrderDetail.UnitOfMeasure = line.UoM;
                }

                line.OrderDetail.Qty++;
                line.Qty = (float)line.OrderDetail.Qty;
                
                // Discounts are recalculated before saving, so the header totals from the
                // following Refresh include them.
                activity.order.RecalculateDiscounts();
                activity.order.Save();
                activity.Refresh();
            }
        }

        #endregion

        #endregion
    }
}
