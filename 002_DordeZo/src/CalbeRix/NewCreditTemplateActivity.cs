/*
 * Runs the screen where a user adds credit and return lines to one order. OnCreate finds the order
 * by the id in its intent. PrepareList then builds template lines from the client's purchase
 * history, merges in the order's existing credit details through SyncLinesWithOrder, and hands the
 * result to the nested ListAdapter, which shows either every line or only lines holding details.
 * Quantity edits from the adapter's dialogs, from scans and from other activities returning
 * through OnNewIntent change OrderDetail objects on the order. Each of them puts the old quantity
 * back into inventory with UpdateInventory(detail, 1) and takes the new one out with
 * UpdateInventory(detail, -1), then saves and calls RefreshList, which rebuilds every line.
 * Presale orders add a chain of ship date, PO number and driver prompts, and SendIt sends the
 * order's batch. Leaving through back or Done runs FinalizeOrder, which may delete, void or stamp
 * the order before Finish.
 */
using System;
using Android.App;
using Android.OS;
using Android.Widget;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Xamarin.Essentials;
using Android.Content;
using Android.Views;

using DrameTia;

namespace CalbeRix
{
    /// <summary>
    /// SingleTop means an intent aimed at this activity while it is already on top is delivered to
    /// OnNewIntent instead of creating a second instance. OnNewIntent relies on this to receive the
    /// last added detail from the product screens.
    /// </summary>
    [Activity(Label = "@string/addSalesItems", MainLauncher = false, LaunchMode = Android.Content.PM.LaunchMode.SingleTop)]
    [IntentFilter(new[] { "elmetro.credittemplate" }, Categories = new[] { "android.intent.category.DEFAULT" })]
    public class NewCreditTemplateActivity : ElmetroScannerActivity
    {
        #region Fields

        // The list shows the adapter's lines, which are either all of lines or a filtered copy of
        // it.
        ListView listView;

        // Labels filled by UpdateUI with the count of credit details, their summed quantity and
        // the money totals.
        TextView linesNumber;
        TextView qty;
        TextView clientName;
        TextView subtotalLabel;
        TextView discountLabel;
        TextView taxLabel;
        TextView totalLabel;
        TextView shipDate;
        TextView orderComment;
        Dictionary<string, TextView> buttons = new Dictionary<string, TextView>();

        Button productsButton;
        Button categoriesButton;
        Button searchButton;
        Button doneButton;
        Button sendOrderButton;

        DatePickerDialogFragment dialog;

        // Extra key for the order id, used in every intent this screen sends or receives and in
        // the saved ActivityState.
        private const string orderIdIntent = "orderId";
        // Extra key for the id of the detail last added on another screen. OnNewIntent reads it
        // and Finish sends it back.
        private const string lastDetailIdIntent = "lastDetail";
        public const string fromOneDocIntent = "fromOneDoc";

        // The order being edited, looked up by id in Order.Orders during OnCreate. OnCreate
        // returns early when the lookup fails, so the handlers that dereference it only run after
        // it is found.
        Order order;
        // The detail touched most recently by a scan or reported through OnNewIntent.
        // Products_Click uses its category, and Finish passes its id on.
        OrderDetail lastDetail;
        // Replaced with a new instance on every RefreshList, so code must not keep a reference to
        // an old adapter.
        ListAdapter adapter;

        // Holds the message dialog from ShowDialogLocally so that HandleScannedProducts can close
        // it before showing the next scan result.
        public AlertDialog responseDialog;
        // While this is true, SelectCreditType returns without opening a dialog. Both of its
        // buttons set the flag back to false.
        public bool creditPopOpen;

        // The complete set of template lines after the last PrepareList. The adapter may hold a
        // filtered list built from the same line objects.
        List<TemplateLine> lines = new List<TemplateLine>();

        // Lock object for SendIt, so the check of sent and the actual send cannot overlap between
        // two callers.
        object o = new object();
        // All shows every template line. Selected shows only lines that hold at least one order
        // detail. The credit/return or show-all menu item switches between them.
        WhatToViewInList whatToViewInList;
        // Index of the row the adapter paints with Config.BlueColor. The value -1 means no row is
        // highlighted.
        int currentPosition = -1;
        
        bool isDelivery;
        // True only while the ship date picker was opened from the send flow. Its DateSet handler
        // then goes on to send instead of just saving the date.
        bool fromSend;
        // Set after SendTheOrders returns without an exception. SendIt logs and returns once it is
        // true.
        bool sent;

        // Selects which template lines the adapter receives.
        enum WhatToViewInList
        {
            All,
            Selected,
        }
        #endregion

        #region Activity Methods
        // The order of steps matters here: views must be bound before anything writes to them, and
        // the order must be found before the title, labels and list can be built.
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // Inflates the layout and binds views and click handlers. The code below writes to
            // those views, so this call must come first.
            InitializeActivity();

            // With no order id extra, the id stays 0 and the lookup below decides whether the
            // screen can continue.
            int orderId = 0;
            if (Intent.Extras != null && Intent.Extras.Get(orderIdIntent) != null)
                orderId = Convert.ToInt32(Intent.Extras.Get(orderIdIntent).ToString());

            // FirstOrDefault returns null when no order has the id, and that case is handled just
            // below.
            order = Order.Orders.FirstOrDefault(x => x.OrderId == orderId);
            if (order == null)
            {
                string msg = "Not found order in Order Template";
                Logger.CreateLog(msg);

                // The method leaves before any view or list work, because all of that dereferences
                // order.
                GoBackToMainActivity();
                return;
            }

            UpdateTemplateName(order);

            Logger.CreateLog("Activity template with id: " + GetHashCode().ToString() + " for order id: " + order.UniqueId);

            clientName.Text = order.Client.ClientName;
            // Invisible keeps the discount label's space in the layout but hides it when the
            // client uses neither order discounts nor per-line discounts.
            if (!order.Client.UseDiscount && !order.Client.UseDiscountPerLine)
                discountLabel.Visibility = ViewStates.Invisible;

            // Builds lines and, through SyncLinesWithOrder, also refreshes the totals shown by
            // UpdateUI.
            PrepareList();

            List<TemplateLine> actualLines = lines;

            // Picks the first view. An order whose only detail is the configured default item
            // shows every line. Any other order with details shows only the lines in use. An order
            // with no details keeps the field's default, All. For example, an order holding three
            // credit details opens showing only those three lines.
            if (Config.DefaultItem > 0 && order.Details.Count == 1 && order.Details[0].Product.ProductId == Config.DefaultItem)
                whatToViewInList = WhatToViewInList.All;
            else if (order.Details.Count > 0)
            {
                // A standard line counts as in use when its Detail is set, and a grouped line
                // counts when its Details list is not empty. RefreshList and the menu toggle use
                // the same test.
                actualLines = lines.Where(x => (x is StandartTemplateLine ? (((StandartTemplateLine)x).Detail != null) : (((GroupedTemplateLine)x).Details.Count > 0))).ToList();
                
                whatToViewInList = WhatToViewInList.Selected;
            }

            adapter = new ListAdapter(this, actualLines, order);

            listView.Adapter = adapter;

            // Presale orders finish by sending, so Send is shown and Done is hidden. Other orders
            // get the reverse.
            sendOrderButton.Visibility = order.AsPresale ? ViewStates.Visible : ViewStates.Gone;
            doneButton.Visibility = order.AsPresale ? ViewStates.Gone : ViewStates.Visible;

            // On a locked order the buttons that lead to adding items are disabled. OnResume
            // repeats this and also disables Done.
            if (order.Locked())
            {
                categoriesButton.Enabled = searchButton.Enabled = productsButton.Enabled = false;
            }
           
            isDelivery = order.IsDelivery;
            // The order is flagged as modified and saved every time this screen is created, even
            // when nothing else changes.
            order.Modified = true;
            order.Save();

            // DateTime.MinValue marks an unset ship date, so the label only appears once a real
            // date exists.
            if (order.AsPresale && order.ShipDate != DateTime.MinValue)
            {
                shipDate.Visibility = ViewStates.Visible;
                shipDate.Text = GetString(Resource.String.shipdate_) + order.ShipDate.ToShortDateString();
            }

            // Presale prompts run in a fixed priority: a mandatory missing ship date comes first,
            // then a mandatory missing PO number, then the driver choice when ExtraFields is
            // empty. The ship date handler itself goes on to the PO and driver prompts, so the
            // chain continues after a date is picked.
            if (order.AsPresale)
            {
                if (Config.ShipDateIsMandatory && order.ShipDate == DateTime.MinValue)
                {
                    SetShipDate();
                }
                else
                {
                    if ((Config.POIsMandatory || order.Client.POIsMandatory) && string.IsNullOrEmpty(order.PONumber))
                    {
                        GetPONumber();
                    }
                    else if (Config.SelectDriverFromPresale && string.IsNullOrEmpty(order.ExtraFields))
                    {
                        // is empty
                        SelectSalesman(order.ShipDate, false);
                    }
                }
            }

            Intent.Dispose();
        }

        // Runs on every start. It also covers the case where OnCreate found no order and went back
        // to the main activity.
        protected override void OnStart()
        {
            base.OnStart();

            if (order == null)
                return;

            // set the order gps if we have one
            if(order != null)
            {
                // The order's coordinates are overwritten with the last known position each time
                // the screen starts.
                order.Latitude = DataAccess.LastLatitude;
                order.Longitude = DataAccess.LastLongitude;
            }

            // An ActivityState entry keyed by this class name is stored once, holding the order
            // id. Finish, the send success path and the delete paths remove it again.
            ActivityState st = ActivityState.GetState(GetType().FullName);
            if (st == null)
            {
                st = new ActivityState();
                st.ActivityType = GetType().FullName;
                st.State[orderIdIntent] = order.OrderId.ToString();
                ActivityState.AddState(st);
            }
        }

        protected override void OnResume()
        {
            base.OnResume();

            // Done is also disabled here, on top of the buttons that OnCreate disables, whenever
            // the order is locked at resume time.
            if (order.Locked())
            {
                searchButton.Enabled = doneButton.Enabled = categoriesButton.Enabled = productsButton.Enabled = false;
            }

            LoadNextActivity();
        }
        #endregion

        #region View Methods
        // Every FindViewById below depends on ids in the newordertemplate layout. The Click
        // handlers attached here are detached in OnDestroy.
        void InitializeActivity()
        {
            // Set our main view for this activity
            SetContentView(Resource.Layout.newordertemplate);

            listView = FindViewById<ListView>(Resource.Id.listView);
            clientName = FindViewById<TextView>(Resource.Id.clientNameView);

            linesNumber = FindViewById<TextView>(Resource.Id.linesViewNew);
            qty = FindViewById<TextView>(Resource.Id.qty);

            subtotalLabel = FindViewById<TextView>(Resource.Id.subtotalView);
            discountLabel = FindViewById<TextView>(Resource.Id.discountView);
            totalLabel = FindViewById<TextView>(Resource.Id.totalView);

            taxLabel = FindViewById<TextView>(Resource.Id.taxView);

            shipDate = FindViewById<TextView>(Resource.Id.shipDateView);

            productsButton = FindViewById<Button>(Resource.Id.productsBtn);
            categoriesButton = FindViewById<Button>(Resource.Id.categoriesBtn);
            searchButton = FindViewById<Button>(Resource.Id.searchBtn);

            Button __backToClientButton = FindViewById<Button>(Resource.Id.backClientButton);
            doneButton = FindViewById<Button>(Resource.Id.doneButton);
            sendOrderButton = FindViewById<Button>(Resource.Id.sendOrderBtn);

            // The back-to-client button from the shared layout is not used on this screen and is
            // removed from the layout.
            __backToClientButton.Visibility = ViewStates.Gone;

            sendOrderButton.Click += SendOrder_Click;
            productsButton.Click += Products_Click;
            categoriesButton.Click += Categories_Click;
            searchButton.Click += Search_Click;
            doneButton.Click += Done_Click;

            // With prices hidden, all four money labels are removed. UpdateUI still writes their
            // text, but it is never seen.
            if (Config.HidePriceInTransaction)
            {
                subtotalLabel.Visibility = ViewStates.Gone;
                discountLabel.Visibility = ViewStates.Gone;
                totalLabel.Visibility = ViewStates.Gone;
                taxLabel.Visibility = ViewStates.Gone;
            }

            orderComment = FindViewById<TextView>(Resource.Id.orderCommentsView);
            // Invisible keeps the comment row's space in the layout, while Gone removes it
            // completely.
            if (Config.ViewAllComments)
                orderComment.Visibility = ViewStates.Invisible;
            else
                orderComment.Visibility = ViewStates.Gone;
        }

        // Chooses the title from the presale flag and the order type. Credit and Return types get
        // their own titles, and any other type falls back to the PreSale title in both branches.
        void UpdateTemplateName(Order order)
        {
            if (order.AsPresale)
            {
                if (order.OrderType == OrderType.Credit)
                    SetTitle(Resource.String.presalecredittemplate);
                else if (order.OrderType == OrderType.Return)
                    SetTitle(Resource.String.presalereturntemplate);
                else
                    SetTitle(Resource.String.PreSale);
            }
            else
            {
                if (order.OrderType == OrderType.Credit)
                    SetTitle(Resource.String.credittemplate);
                else if (order.OrderType == OrderType.Return)
                    SetTitle(Resource.String.returntemplate);
                else
                    SetTitle(Resource.String.PreSale);
            }

        }

        // Metodo que define lo que aparece en el listado
        void PrepareList()
        {
            // Every call rebuilds lines from scratch: it recomputes prices from client history and
            // then merges the order's credit details. RefreshList therefore costs a full rebuild
            // each time.
            lines.Clear();

            List<LastTwoDetails> clientItems = new List<LastTwoDetails>();
            // Only with CreditTemplate enabled does the client's history produce lines. Otherwise
            // clientItems stays empty, and only the credit details already on the order appear.
            if (Config.CreditTemplate)
            {
                // The filtered history is cached on the client object. Later calls reuse it and do
                // not read the exclusion property again until OrderedList is cleared.
                if (order.Client.OrderedList == null)
                {
                    List<int> excludedProductsIds = new List<int>();
                    // The key is matched without regard to case. The value is a comma-separated
                    // list of product ids, so "12,40" excludes products 12 and 40. A non-numeric
                    // entry makes Convert.ToInt32 throw.
                    Tuple<string, string> keyValue = order.Client.NonVisibleExtraProperties.FirstOrDefault(x => x != null && x.Item1.ToLowerInvariant() == "excludeditems");
                    if (keyValue != null)
                    {
                        var list = keyValue.Item2.Split(',').ToList();

                        foreach (var item in list)
                        {
                            excludedProductsIds.Add(Convert.ToInt32(item));
                        }
                    }

                    var fullList = InvoiceDetail.ClientOrderedItemsEx(order.Client.ClientId, true);
                    // History entries are dropped when the product id of their last detail is on
                    // the exclusion list.
                    order.Client.OrderedList = fullList.Where(x => !excludedProductsIds.Contains(x.Last.ProductId)).ToList();
                }

                clientItems = order.Client.OrderedList.ToList();
            }

            // A null list means the client has no category and nothing is restricted. Otherwise
            // only products listed for the client's category can become lines.
            List<int> clientCategoryProductIds = null;
            if(order.Client.CategoryId != 0)
            {
                clientCategoryProductIds = ClientCategoryProducts.Find(order.Client.CategoryId).Products.Select(x => x.ProductId).ToList();
            }

            // Skips history entries with no product, with a negative last quantity, with a product
            // in category 0, or with a product outside the client's category list.
            foreach (var detail in clientItems)
            {
                if (detail.Last.Product == null)
                    continue;

                if (detail.Last.Quantity < 0)
                    continue;

                if (detail.Last.Product.CategoryId == 0)
                    continue;

                if(clientCategoryProductIds != null && !clientCategoryProductIds.Contains(detail.Last.Product.ProductId))
                {
                    continue;
                }

                TemplateLine line;
                // Products sold by weight or tracked by lot get a GroupedTemplateLine, which can
                // hold several details. Other products get a StandartTemplateLine, which links a
                // single detail. Every line built here is marked as credit.
                if (detail.Last.Product.SoldByWeight || detail.Last.Product.UseLot || detail.Last.Product.UseLotAsReference)
                    line = new GroupedTemplateLine() { IsCredit = true };
                else
                    line = new StandartTemplateLine() { IsCredit = true };

                line.Product = detail.Last.Product;
                line.AsPresale = order.AsPresale;

                // A last quantity of exactly 0 still produces a line, but it is not marked as
                // previously ordered and shows no last-visit data.
                if (detail.Last.Quantity > 0)
                {
                    line.PreviouslyOrdered = true;
                    // The last price is rounded to Config.Round decimals before it is shown and
                    // compared against later.
                    line.PreviouslyOrderedPrice = Math.Round(detail.Last.Price, Config.Round);
                    line.PreviouslyOrderedUoM = UnitOfMeasure.List.FirstOrDefault(x => x.Id == detail.Last.UnitOfMeasureId);
                    line.PreviouslyOrderedQty = (float)detail.Last.Quantity;
                    line.PerWeek = detail.PerWeek;

                    line.LastVisit = detail.Last.Date;
                }

                // ExpectedPrice always keeps the product's computed price. Price takes the
                // client's special price when one exists, and IsPriceFromSpecial records which
                // source was used, so the adapter can color offer prices.
                double expectedPrice = Product.GetPriceForProduct(line.Product, order, false, false, true);
                line.ExpectedPrice = expectedPrice;
                double price = 0;
                if (Offer.ProductHasSpecialPriceForClient(line.Product, order.Client, out price))
                {
                    line.Price = price;
                    line.IsPriceFromSpecial = true;
                }
                else
                {
                    line.Price = expectedPrice;
                    line.IsPriceFromSpecial = false;
                }

                // Prices above are per base unit. For products with a UoM family they are
                // multiplied by the chosen unit's conversion. For example, a base price of 2.00
                // with a case conversion of 12 becomes 24.00.
                if (!string.IsNullOrEmpty(line.Product.UoMFamily))
                {
                    // With UseLastUoM the unit of the last purchase is used. Otherwise the
                    // product's default unit is used. If neither can be found, the prices stay per
                    // base unit and the problem is logged.
                    if (Config.UseLastUoM && detail.Last.UnitOfMeasureId > 0)
                    {
                        if (line.PreviouslyOrderedUoM != null)
                        {
                            line.ExpectedPrice = line.ExpectedPrice * line.PreviouslyOrderedUoM.Conversion;
                            line.Price = line.Price * line.PreviouslyOrderedUoM.Conversion;

                            line.UoM = line.PreviouslyOrderedUoM;
                        }
                        else
                        {
                            Logger.CreateLog("bad data, last detail with uomid=" + detail.Last.UnitOfMeasureId.ToString() + " and UoM not found");
                        }
                    }
                    else
                    {
                        UnitOfMeasure u = line.Product.UnitOfMeasures.FirstOrDefault(x => x.IsDefault);
                        if (u != null)
                        {
                            line.ExpectedPrice = line.ExpectedPrice * u.Conversion;
                            line.Price = line.Price * u.Conversion;

                            line.UoM = u;
                        }
                        else
                        {
                            Logger.CreateLog("bad data, UOM without default");
                        }
                    }
                }

                // Prices are zeroed after the unit scaling, so no price reaches the list when
                // prices are hidden.
                if (Config.HidePriceInTransaction)
                {
                    line.Price = 0;
                    line.ExpectedPrice = 0;
                }

                lines.Add(line);
            }

            SyncLinesWithOrder();
        }

        // Only credit details are merged. Each one joins the first line with the same product,
        // credit flag and damaged flag, or a new line is created for it, so a detail is never
        // dropped just because the product is missing from the history.
        void SyncLinesWithOrder()
        {
            foreach (var orderDetail in order.Details)
            {
                if (orderDetail.IsCredit)
                {
                    TemplateLine line = lines.FirstOrDefault(x => IsCompatible(orderDetail, x));
                    if (line == null)
                    {
                        // The line type follows the same rule as in PrepareList: weight or lot
                        // products get a grouped line.
                        if (orderDetail.Product.SoldByWeight || orderDetail.Product.UseLot || orderDetail.Product.UseLotAsReference)
                            line = new GroupedTemplateLine();
                        else
                            line = new StandartTemplateLine();

                        line.Product = orderDetail.Product;
                        line.AsPresale = order.AsPresale;
                        line.IsCredit = orderDetail.IsCredit;
                        // The damaged flag is copied from the detail so that IsCompatible can
                        // match later details of the same kind to this new line.
                        line.Damaged = orderDetail.Damaged;

                        if (line is StandartTemplateLine)
                        {
                            // A standard line takes its unit and expected price from the detail
                            // itself. The line is flagged as a special price only if the detail's
                            // price equals the special price scaled by the unit. For example, a
                            // special price of 1.50 with a conversion of 6 gives 9.00, and a
                            // detail priced at 9.00 is flagged.
                            line.UoM = orderDetail.UnitOfMeasure;
                            line.ExpectedPrice = orderDetail.ExpectedPrice;
                            double price = 0;
                            if (Offer.ProductHasSpecialPriceForClient(line.Product, order.Client, out price))
                            {
                                if (line.UoM != null)
                                    price *= line.UoM.Conversion;

                                line.IsPriceFromSpecial = orderDetail.Price == price;
                            }
                            else line.IsPriceFromSpecial = false;

                            (line as StandartTemplateLine).Detail = orderDetail;
                        }
                        else
                        {
                            // A new grouped line has no single detail to copy from, so its prices
                            // are computed from the product with the default unit, the same way
                            // PrepareList does it.
                            line.UoM = line.Product.UnitOfMeasures.FirstOrDefault(x => x.IsDefault);
                            line.ExpectedPrice = Product.GetPriceForProduct(line.Product, order, false, false, true);
                            double price = 0;
                            if (Offer.ProductHasSpecialPriceForClient(line.Product, order.Client, out price))
                            {
                                line.Price = price;
                                line.IsPriceFromSpecial = true;
                            }
                            else
                            {
                                line.Price = line.ExpectedPrice;
                                line.IsPriceFromSpecial = false;
                            }
                            if (line.UoM != null)
                            {
                                line.ExpectedPrice = line.ExpectedPrice * line.UoM.Conversion;
                                line.Price = line.Price * line.UoM.Conversion;
                            }

                            (line as GroupedTemplateLine).Details.Add(orderDetail);
                        }

                        lines.Add(line);
                    }
                    else
                    {
                        // A standard line holds one Detail, so a later compatible detail replaces
                        // the earlier reference. A grouped line collects every compatible detail.
                        if (line is StandartTemplateLine)
                        {
                            line.UoM = orderDetail.UnitOfMeasure;
                            line.ExpectedPrice = orderDetail.ExpectedPrice;
                            double price = 0;
                            // This overload receives the unit, so the special price is compared
                            // with the detail's price without scaling it here.
                            if (Offer.ProductHasSpecialPriceForClient(line.Product, order.Client, out price, line.UoM))
                            {
                                line.IsPriceFromSpecial = orderDetail.Price == price;
                            }
                            else line.IsPriceFromSpecial = false;

                            (line as StandartTemplateLine).Detail = orderDetail;
                        }
                        else
                            (line as GroupedTemplateLine).Details.Add(orderDetail);
                    }
                }
            }


            // The sorted result replaces lines with a new list. Adapters built after this point
            // see the new order.
            lines = SortDetails.SortedDetails(lines).ToList();



            UpdateUI();
        }

        // Two details of the same product fall on separate lines when their credit or damaged
        // flags differ. For example, a damaged credit ("Dump") and an undamaged credit ("Return")
        // of product 7 produce two lines.
        bool IsCompatible(OrderDetail orderDetail, TemplateLine line)
        {
            if (line.Product.ProductId != orderDetail.Product.ProductId)
                return false;

            if (line.IsCredit != orderDetail.IsCredit)
                return false;

            if (line.Damaged != orderDetail.Damaged)
                return false;

            return true;
        }

        // Totals are computed from the order itself, not from the template lines, and only credit
        // details are counted.
        public void UpdateUI()
        {
            try
            {
                List<OrderDetail> orderDetailsList = order.Details.Where(x => x.IsCredit).ToList();
                linesNumber.Text = GetString(Resource.String.LinesColon) + orderDetailsList.Count.ToString(CultureInfo.CurrentCulture);

                // The quantity total is shown only when the units match. A detail without a unit
                // that comes after one with a unit, or two units with different ids, stops the
                // sum. A detail without a unit that comes before the first one with a unit does
                // not. For example, [case, none] hides the total, while [none, case] shows it.
                bool shiftReq = false;
                UnitOfMeasure expected = null;
                foreach (var od in orderDetailsList)
                {
                    if(od.UnitOfMeasure == null && expected != null)
                    {
                        shiftReq = true;
                        break;
                    }

                    if (od.UnitOfMeasure != null && expected == null)
                        expected = od.UnitOfMeasure;

                    if (od.UnitOfMeasure != null && expected != null && od.UnitOfMeasure.Id != expected.Id)
                    {
                        shiftReq = true;
                        break;
                    }
                }

                if (!shiftReq)
                {
                    float quantity = 0;
                    foreach (var od in orderDetailsList)
                        {
                            // Details for which SkipDetailQty returns true are left out of the
                            // summed quantity.
                            if (od.IsCredit && !od.SkipDetailQty(order))
                                quantity = quantity + od.Qty;
                        }
                    qty.Text = GetString(Resource.String.qtyBig) + quantity.ToString(CultureInfo.CurrentCulture);
                }
                else
                {
                    // When units are mixed the quantity label is hidden, because a sum across
                    // units would add cases to single units.
                    qty.Visibility = ViewStates.Invisible;
                }

                // All money values are formatted as currency in the current culture.
                subtotalLabel.Text = GetString(Resource.String.SubtotalColon) + order.CalculateItemCost().ToString("C", CultureInfo.CurrentCulture);
                discountLabel.Text = GetString(Resource.String.DiscountColon) + order.CalculateDiscount().ToString("C", CultureInfo.CurrentCulture);
                taxLabel.Text = GetString(Resource.String.TaxColon) + order.CalculateTax().ToString("C", CultureInfo.CurrentCulture);
                totalLabel.Text = GetString(Resource.String.TotalColon) + order.OrderTotalCost().ToString("C", CultureInfo.CurrentCulture);
            }

            catch (Exception ex)
            {
                // An exception here is reported and swallowed, so some labels may keep their old
                // values.
                TrackError(ex);
            }
        }

        // Rebuilds everything: PrepareList recomputes the lines, the current view filter is
        // applied again, and a new adapter replaces the old one.
        public void RefreshList()
        {
            PrepareList();

            List<TemplateLine> actualLines;
            if (whatToViewInList == WhatToViewInList.All)
                actualLines = lines;
            else
                actualLines = lines.Where(x => (x is StandartTemplateLine ? (((StandartTemplateLine)x).Detail != null) : (((GroupedTemplateLine)x).Details.Count > 0))).ToList();

            adapter = new ListAdapter(this, actualLines, order);
            listView.Adapter = adapter;

            // NotifyDataSetChanged is skipped once the activity is finishing, and an error is
            // recorded instead.
            if (!IsFinishing)
                adapter.NotifyDataSetChanged();
            else
            {
                TrackError(new Exception("activity is finished. PreviouslyOrderedTemplateActvity line:1528"));
            }

            UpdateUI();
        }
        #endregion

        #region Compatibility methods

        // Back is intercepted and consumed, so leaving always goes through FinalizeOrder's checks.
        // The Home menu item also comes here, with a null event.
        public override bool OnKeyDown(Android.Views.Keycode keyCode, KeyEvent e)
        {
            if (keyCode == Keycode.Back)
            {
                FinalizeOrder();
                return true;
            }

            return base.OnKeyDown(keyCode, e);
        }

        // Decides how the screen may be left. Order and bill types, and locked orders, finish at
        // once. Finish sends order and bill types on to the details screen.
        void FinalizeOrder()
        {
            if (order.OrderType == OrderType.Order || order.OrderType == OrderType.Bill || order.Locked())
            {
                Finish();
                return;
            }

            // An order with no details is removed rather than kept. A presale order is taken off
            // today's route stop, and its batch and the order are deleted. A non-presale order
            // with no printed id and no route is deleted silently. Otherwise the user must confirm
            // voiding it.
            if (order.Details.Count == 0)
            {
                // 05 - 15 - 2020 ADDED TO REMOVE FROM BATCH IF EXIST
                if (order.AsPresale)
                {
                    UpdateRoute(false);

                    var batch = Batch.List.FirstOrDefault(x => x.Id == order.BatchId);
                    if (batch != null)
                    {
                        Logger.CreateLog("Batch with id=" + batch.Id + " DELETED (1 order without details)");
                        batch.Delete();
                    }

                    order.Delete();
                }
                else
                {
                    RouteEx route = RouteEx.Routes.FirstOrDefault(x => x.Order != null && x.Order.OrderId == order.OrderId);
                    // Delete if it's a preorder
                    if (string.IsNullOrEmpty(order.PrintedOrderId) && route == null)
                    {
                        order.Delete();
                        Finish();
                        return;
                    }

                    this.DisplayDialog(GetString(Resource.String.error), GetString(Resource.String.This_will_void_the_current_order_do_you_wish_to_continue_), false, GetString(Resource.String.yes), GetString(Resource.String.no),
                        (object sender1, DialogClickEventArgs e1) =>
                        {
                            // Voiding sets Finished and saves the order, so the voided order
                            // remains stored instead of being deleted.
                            order.Finished = true;
                            order.Void();
                            order.Save();
                            Finish();
                        });

                    return;
                }

            }

            if (order.AsPresale && Config.ShipDateIsMandatory)
            {
                // Year 1 is DateTime.MinValue, so this test means the ship date was never set.
                if (order.ShipDate.Year == 1)
                {
                    this.DisplayDialog(GetString(Resource.String.error), GetString(Resource.String.shipDateIsMandatory));
                    return;

                }
            }

            // With SendOrderIsMandatory, a presale order cannot be left through Done or back. Only
            // a successful SendIt leaves, through its own dismiss handler.
            if (order.AsPresale && Config.SendOrderIsMandatory)
            {
                this.DisplayDialog(GetString(Resource.String.error), GetString(Resource.String.You_need_to_send_the_order_in_order_to_finsih_));
                return;
            }

            // EndDate is stamped only the first time the order is finished. Later passes keep the
            // original time.
            if (order.EndDate == DateTime.MinValue)
            {
                order.EndDate = DateTime.Now;
                order.Save();
            }

            // 05 - 15 - 2020 ADDED
            if (order.AsPresale)
            {
                // Adds the order to today's route stop and, if configured, gives a presale order a
                // printed number once, when it has none yet.
                UpdateRoute(true);

                if (Config.GeneratePresaleNumber && string.IsNullOrEmpty(order.PrintedOrderId))
                {
                    order.PrintedOrderId = InvoiceIdProvider.CurrentProvider().GetId(order);
                    order.Save();
                }
            }

            Finish();
        }

        // For order and bill types this does not finish. It opens the details activity with
        // ClearTop instead, so if that activity is already in the task, the activities above it,
        // this one included, are closed.
        public override void Finish()
        {
            if (order != null && (order.OrderType == OrderType.Order || order.OrderType == OrderType.Bill))
            {
                var activityType = DataAccess.ActivityProvider.CreateActivity("OrderDetailsActivity", order.Client).GetType();
                Intent intent = new Intent(this, activityType);
                // ActivityState entries are removed up to the target type so the saved states
                // match the activity stack left after ClearTop.
                ActivityState.RemoveStatesUntilGetType(activityType.FullName);
                intent.AddFlags(ActivityFlags.ClearTop);
                intent.PutExtra(orderIdIntent, order.OrderId);
                // The last detail id is 0 when nothing was added on this screen.
                int lastDetailId = 0;
                if (lastDetail != null)
                    lastDetailId = lastDetail.OrderDetailId;

                intent.PutExtra(lastDetailIdIntent, lastDetailId);

                StartActivity(intent);
                return;
            }

            // The saved state for this screen is dropped before the normal finish, so it is not
            // restored later.
            ActivityState st = ActivityState.GetState(GetType().FullName);
            if (st != null)
                ActivityState.RemoveState(st);

            base.Finish();
        }

        #endregion
        #region Events
        void SendOrder_Click(object sender, EventArgs e)
        {
            RecordGAEvent("Send order button");

            SendOrder();
        }

        // Checks run in this order: the order must have details; for presale orders a comment, a
        // signature name and at least one image are required when configured. Only then is the
        // user asked to confirm.
        void SendOrder()
        {

            if (order.Details.Count == 0)
            {
                this.DisplayDialog(GetString(Resource.String.error), GetString(Resource.String.nothingToSend));
                return;
            }

            // if presale, check for billing mandatory options
            if (order.AsPresale)
            {

                if (string.IsNullOrEmpty(order.Comments) && Config.PresaleCommMandatory)
                {
                    this.DisplayDialog(GetString(Resource.String.error), GetString(Resource.String.Order_comment_is_mandatory));
                    return;
                }

                if (Config.SignatureNameRequired && string.IsNullOrEmpty(order.SignatureName))
                {
                    this.DisplayDialog(GetString(Resource.String.error), GetString(Resource.String.Signature_name_is_required));
                    return;
                }

                if (Config.CaptureImages && Config.ImageInOrderMandatory)
                {
                    if (order.ImageList.Count <= 0)
                    {
                        this.DisplayDialog(GetString(Resource.String.confirmo), GetString(Resource.String.OrderImageIsMandatory));
                        return;
                    }
                }

            }

            AlertDialog.Builder builder = new AlertDialog.Builder(this);
            builder.SetMessage(GetString(Resource.String.wantToFinalize));
            builder.SetTitle(GetString(Resource.String.confirmo));
            builder.SetPositiveButton(GetString(Resource.String.yes), (sender1, e1) =>
            {
                // ship date for 
                if (Config.PresaleShipDate)
                {
                    if (order.ShipDate.Year == 1)
                    {
                        SendWithShipDate();
                        return;
                    }
                }

                // A date that is mandatory but still unset blocks the send here with an error.
                if (Config.ShipDateIsMandatory)
                {
                    if (order.ShipDate.Year == 1)
                    {
                        this.DisplayDialog(GetString(Resource.String.error), GetString(Resource.String.shipDateIsMandatory));
                        return;
                    }
                }


                SendIt();
            });
            builder.SetNegativeButton(GetString(Resource.String.no), (sender1, e1) => { return; });
            builder.SetCancelable(true);
            var alert = builder.Create();
            alert.Show();
        }

        // Does nothing unless CloseRouteInPresale is set. Only a route stop dated today for the
        // same client is touched. close adds the order's UniqueId to the stop, and false removes
        // it.
        void UpdateRoute(bool close)
        {
            if (!Config.CloseRouteInPresale)
                return;

            RouteEx route = RouteEx.Routes.FirstOrDefault(x => x.Date.Date == DateTime.Today && x.Client != null && x.Client.ClientId == order.Client.ClientId);
            if (route != null)
            {
                if (close)
                {
                    route.AddOrderToStop(order.UniqueId);
                }
                else
                {
                    route.RemoveOrderFromStop(order.UniqueId);
                }
            }
        }

        // Both the date picker and the driver dialog can reach this method. The lock and the sent
        // flag make sure the batch is sent at most once.
        void SendIt()
        {
            lock (o)
            {
                if (sent)
                {
                    Logger.CreateLog("Order already sent");
                    return;
                }

                string title = GetString(Resource.String.Success);
                string message = GetString(Resource.String.orderSent);
                bool error = false;

                try
                {
                    if (order.EndDate == DateTime.MinValue)
                    {
                        order.EndDate = DateTime.Now;
                        order.Save();
                    }

                    if (order.AsPresale)
                    {
                        UpdateRoute(true);
                    }

                    // The presale number is assigned before the send so that it goes out with the
                    // order.
                    if (order.AsPresale && Config.GeneratePresaleNumber && string.IsNullOrEmpty(order.PrintedOrderId))
                    {
                        order.PrintedOrderId = InvoiceIdProvider.CurrentProvider().GetId(order);
                    }

                    // Sends only the batch whose id matches the order's BatchId. First throws when
                    // no batch matches, and that ends up in the catch below as a send error.
                    DataAccess.SendTheOrders(new Batch[] { Batch.List.First(x => x.Id == order.BatchId) }, null, true, false);

                    sent = true;
                }
                catch (Exception ex)
                {
                    Logger.CreateLog(ex);
                    title = GetString(Resource.String.errorSendingOrders);
                    message = GetString(Resource.String.orderSendingError);

                    error = true;
                }

                // The result dialog is shown in both cases. Only on success does dismissing it
                // clear the saved state and return to the main activity. After an error the user
                // stays on this screen.
                AlertDialog.Builder builder = new AlertDialog.Builder(this);
                builder.SetMessage(message);
                builder.SetTitle(title);
                builder.SetPositiveButton(GetString(Resource.String.OK), (sender1, e1) => { return; });
                builder.SetCancelable(true);
                AlertDialog alert = builder.Create();
                alert.Show();

                alert.DismissEvent += (object b, EventArgs c) =>
                {
                    if (!error)
                    {
                        ActivityState st = ActivityState.GetState(GetType().FullName);
                        if (st != null)
                        {
                            ActivityState.RemoveState(st);
                        }

                        GoBackToMainActivity();
                    }
                };
            }
        }

        // The salesman list is loaded first because the driver check after the date is picked
        // looks ids up in Salesman.List. If loading fails, a warning is shown and no picker opens.
        void SendWithShipDate()
        {
            if (Salesman.List == null || Salesman.List.Count == 0)
            {
                try
                {
                    DataAccess.GetSalesmanList();
                }
                catch
                {
                    this.DisplayDialog(GetString(Resource.String.warning), GetString(Resource.String.salesmanListNotAvailable));
                    return;
                }
            }

            // fromSend tells the DateSet handler to continue into the send flow instead of only
            // saving the date.
            fromSend = true;
            SetShipDate();

            return;
        }

        public void SetShipDate()
        {
            // An unset ship date opens the picker at the current date. DateTime.Today is also
            // passed to the dialog.
            DateTime dtShipDate = order.ShipDate;
            if (dtShipDate == DateTime.MinValue)
                dtShipDate = DateTime.Now;

            DatePickerDialogFragment shipDateDialog = new DatePickerDialogFragment(this, dtShipDate, DateTime.Today, GetString(Resource.String.shipdate) + ":");
            shipDateDialog.DateSet += (object sender, EventArgs e) =>
            {
                // The dialog raises DateSet with the chosen DateTime as the sender.
                var value = (DateTime)sender;

                if (!fromSend)
                {
                    order.ShipDate = value;
                    order.Save();

                    if (order.AsPresale && order.ShipDate != DateTime.MinValue)
                    {
                        shipDate.Visibility = ViewStates.Visible;
                        shipDate.Text = GetString(Resource.String.shipdate_) + order.ShipDate.ToShortDateString();
                    }
                }
                else
                {
                    // In the send flow, a stored Salesman entry counts as valid only if its id
                    // exists in Salesman.List. If a driver is required and none is valid,
                    // SelectSalesman saves the date and sends after a driver is chosen. Otherwise
                    // the date is saved and the order sent at once.
                    bool valid = false;

                    string str = DataAccess.GetSingleUDF("Salesman", order.ExtraFields);
                    if (!string.IsNullOrEmpty(str))
                    {
                        int id = Convert.ToInt32(str);
                        Salesman salesmanSelected = Salesman.List.FirstOrDefault(x => x.Id == id);
                        if (salesmanSelected != null)
                            valid = true;
                    }


                    if (Config.SelectDriverFromPresale && !valid)
                    {
                        SelectSalesman(value, true);
                    }
                    else
                    {
                        order.ShipDate = value;
                        order.Save();

                        SendIt();
                    }
                }

                // After any date choice on a presale order, the chain continues: the PO prompt
                // first if one is required, otherwise the driver prompt when ExtraFields is empty.
                if (order.AsPresale)
                {


                    if (Config.POIsMandatory || order.Client.POIsMandatory)
                    {
                        if (string.IsNullOrEmpty(order.PONumber))
                        {
                            GetPONumber();
                            return;
                        }
                    }

                    // is empty
                    if (Config.SelectDriverFromPresale && string.IsNullOrEmpty(order.ExtraFields))
                    {
                        SelectSalesman(value, false);
                    }
                }
            };

            shipDateDialog.Show(FragmentManager, null);
        }

        // Asks for a PO number, or for an invoice number on bill orders. The builder's button
        // handlers are empty on purpose, because the real handling is attached after Show.
        protected void GetPONumber()
        {
            AlertDialog.Builder alert = new AlertDialog.Builder(this);
            if(order.OrderType==OrderType.Bill)
                alert.SetTitle(GetString(Resource.String.InvoiceNumber));
            else
            {
                alert.SetMessage(GetString(Resource.String.EnterPONumberWarning));
                alert.SetTitle(GetString(Resource.String.PONumberRequired));
            }

            EditText edit = new EditText(this);
            edit.Text = order.PONumber ?? string.Empty;

            alert.SetView(edit);

            alert.SetPositiveButton(GetString(Resource.String.OK), (sender, args) =>
            {
                return;
            });

            alert.SetNegativeButton(GetString(Resource.String.Cancel), (sender, args) =>
            {
                return;
            });

            alert.SetCancelable(false);

            var responseDialog = alert.Create();

            responseDialog.Show();

            // Keeps the soft keyboard visible, so typing can start as soon as the dialog opens.
            responseDialog.Window.SetSoftInputMode(Android.Views.SoftInput.StateAlwaysVisible);

            Button b = responseDialog.GetButton((int)DialogButtonType.Positive);
            Button c = responseDialog.GetButton((int)DialogButtonType.Negative);

            // Hooking Click on the buttons fetched after Show replaces the dialog's own listener,
            // so the dialog stays open until Dismiss is called. That is what lets the validation
            // errors below keep it on screen.
            b.Click += delegate (object sender, EventArgs args)
            {
                string val = edit.Text;
                // A PONumberMaxLength of 0 means no limit. For example, with a limit of 10, a
                // 12-character entry shows an error and keeps the dialog open.
                if (Config.PONumberMaxLength > 0 && val.Length > Config.PONumberMaxLength)
                {
                    this.DisplayDialog(GetString(Resource.String.error), "The PO Number allows only " + Config.PONumberMaxLength.ToString() + " characters.");
                    return;
                }

                // The value is saved before the mandatory check, so a blank entry is stored even
                // when the check then rejects it.
                order.PONumber = val;
                order.Save();

                // Update UI PO
                UpdateUI();

                if (Config.POIsMandatory || order.Client.POIsMandatory)
                {
                    if (string.IsNullOrEmpty(order.PONumber))
                    {
                        // Show error
                        this.DisplayDialog(GetString(Resource.String.error), "PO is mandatory. Please enter it to continue.");
                        return;
                    }
                }


                responseDialog.Dismiss();

                // is empty
                if (order.AsPresale && Config.SelectDriverFromPresale && string.IsNullOrEmpty(order.ExtraFields))
                {
                    SelectSalesman(order.ShipDate, false);
                }
            };

            // Cancel is also refused while a required PO is still blank.
            c.Click += delegate (object sender, EventArgs args)
            {
                if (Config.POIsMandatory || order.Client.POIsMandatory)
                {
                    if (string.IsNullOrEmpty(order.PONumber))
                    {
                        // Show error
                        this.DisplayDialog(GetString(Resource.String.error), "PO is mandatory. Please enter it to continue.");
                        return;
                    }
                }

                responseDialog.Dismiss();
            };
        }

        // Resets fromSend, since the driver dialog now takes over the send decision through
        // sendit.
        void SelectSalesman(DateTime date, bool sendit)
        {
            fromSend = false;
            var selectedRole = SalesmanRole.Driver | SalesmanRole.DSD;
            AlertDialog.Builder builder = new AlertDialog.Builder(this);
            builder.SetTitle(GetString(Resource.String.pleaseSelectADriver));

            int which = -1;
            // Filter Salesmen by the role and by those whose site are not the branch site
            List<Salesman> salesmen = Salesman.List.Where(x => ((int)x.Roles & (int)selectedRole) > 0).OrderBy(x => x.Name).ToList();
            // Salesmen with no inventory site (id 0 or less) or with the branch site are also
            // removed.
            salesmen = salesmen.Where(x => x.InventorySiteId > 0 && x.InventorySiteId != Config.BranchSiteId).ToList();

            // The list opens with the driver already stored in ExtraFields selected, if that
            // driver survived the filters. Otherwise nothing is selected and which stays -1.
            string str = DataAccess.GetSingleUDF("Salesman", order.ExtraFields);
            if (!string.IsNullOrEmpty(str))
            {
                int id = Convert.ToInt32(str);
                Salesman salesmanSelected = salesmen.FirstOrDefault(x => x.Id == id);
                if (salesmanSelected != null)
                    which = salesmen.IndexOf(salesmanSelected);
            }

            builder.SetSingleChoiceItems(salesmen.Select(x => x.Name).ToArray(), which, (sender, e) =>
            {
                which = e.Which;
            });

            builder.SetCancelable(false);
            builder.SetPositiveButton(GetString(Resource.String.OK), (sender, e) =>
            {
                return;
            });

            builder.SetNegativeButton(GetString(Resource.String.Cancel), (sender, e) =>
            {
                return;
            });

            var responseDialog = builder.Create();
            responseDialog.Show();
            Button b1 = responseDialog.GetButton((int)DialogButtonType.Positive);
            Button b2= responseDialog.GetButton((int)DialogButtonType.Negative);
            b1.Click += delegate (object sender, EventArgs args)
            {
                // OK does nothing until a driver has been chosen, which keeps the dialog open
                // because this Click replaces the dialog's own listener.
                if (which > -1)
                {
                    // The date passed in is stored as the ship date together with the driver, even
                    // when it is unchanged.
                    order.ShipDate = date;

                    // ExtraFields holds pipe-separated name=value pairs. An existing Salesman
                    // entry is removed and the new one appended after a pipe, or written alone if
                    // nothing else remains. For example, an empty ExtraFields becomes
                    // "Salesman=9".
                    if (!string.IsNullOrEmpty(order.ExtraFields))
                    {
                        string s = DataAccess.GetSingleUDF("Salesman", order.ExtraFields);
                        if (!string.IsNullOrEmpty(s))
                        {
                            order.ExtraFields = DataAccess.RemoveSingleUDF("Salesman", order.ExtraFields);

                            if (!string.IsNullOrEmpty(order.ExtraFields))
                                order.ExtraFields = order.ExtraFields + "|Salesman=" + salesmen[which].Id;
                            else
                                order.ExtraFields = "Salesman=" + salesmen[which].Id;
                        }
                        else
                        {
                            // When ExtraFields has no Salesman entry yet, the new entry is
                            // appended after the existing pairs.
                            order.ExtraFields = order.ExtraFields + "|Salesman=" + salesmen[which].Id;
                        }
                    }
                    else
                    {
                        order.ExtraFields = "Salesman=" + salesmen[which].Id;
                    }

                    order.Save();
                    // In the send flow the order goes out right after the driver is saved.
                    if (sendit)
                        SendIt();

                    responseDialog.Dismiss();
                }
            };

            // Cancel is refused while a driver is required and no valid one is stored. Validity is
            // checked against the full Salesman.List, not the filtered list shown in the dialog.
            b2.Click += (sender, args) =>
            {
                bool valid = false;

                string s = DataAccess.GetSingleUDF("Salesman", order.ExtraFields);
                if (!string.IsNullOrEmpty(s))
                {
                    int id = Convert.ToInt32(s);
                    Salesman salesmanSelected = Salesman.List.FirstOrDefault(x => x.Id == id);
                    if (salesmanSelected != null)
                        valid = true;
                }


                if (Config.SelectDriverFromPresale && !valid)
                {
                    this.DisplayDialog(GetString(Resource.String.error), "Please select the driver to continue.");
                    return;
                }

                responseDialog.Dismiss();
            };
        }

        void Done_Click(object sender, EventArgs e)
        {
            RecordGAEvent("finish button");

            FinalizeOrder();
        }

        void Categories_Click(object sender, EventArgs e)
        {
            RecordGAEvent("cats button");

            ShowCategoryActivity();
        }

        // With no detail added yet, this falls back to the category screen. Otherwise it opens the
        // product list at the last detail's category and product, marked as credit, and also as
        // return when UseReturnInvoice applies to a return order.
        void Products_Click(object sender, EventArgs e)
        {
            RecordGAEvent("View Products button");

            if (lastDetail == null)
            {
                ShowCategoryActivity();
                return;
            }

            using (Intent intent = new Intent(this, DataAccess.ActivityProvider.CreateActivity("ProductListActivity").GetType()))
            {
                intent.PutExtra("CategoryId", lastDetail.Product.CategoryId);
                intent.PutExtra(orderIdIntent, order.OrderId);
                intent.PutExtra("productId", lastDetail.Product.ProductId);
                intent.PutExtra("asCreditItem", "1");

                if (Config.UseReturnInvoice && order.OrderType == OrderType.Return)
                {
                    intent.PutExtra("asReturnItem", "1");
                }

                StartActivity(intent);
            }
        }

        // Opens the category screen for this order with the credit flag, and the return flag under
        // the same condition as Products_Click.
        void ShowCategoryActivity()
        {
            using (Intent intent = new Intent(this, DataAccess.ActivityProvider.CreateActivity("CategoriesActivity").GetType()))
            {
                intent.PutExtra(orderIdIntent, order.OrderId);
                intent.PutExtra("asCreditItem", 1);
                if (Config.UseReturnInvoice && order.OrderType == OrderType.Return)
                {
                    intent.PutExtra("asReturnItem", "1");
                }

                StartActivity(intent);
            }
        }

        // Asks for search text in a one-line input dialog. The entry is lowercased and trimmed
        // before DoSearch.
        void Search_Click(object sender, EventArgs e)
        {
            RecordGAEvent("search button");

            LayoutInflater layoutInflater = LayoutInflater.From(this);
            View promptView = layoutInflater.Inflate(Resource.Layout.input, null);
            AlertDialog.Builder alertDialogBuilder = new AlertDialog.Builder(this);

            alertDialogBuilder.SetView(promptView);

            TextView titleView = promptView.FindViewById<TextView>(Resource.Id.textView);
            titleView.Text = GetString(Resource.String.search);

            //Normal one line input
            EditText userInput = promptView.FindViewById<EditText>(Resource.Id.editText);
            userInput.Text = "";
            userInput.SetLines(1);
            userInput.SetMinLines(1);
            userInput.SetMaxLines(1);

            alertDialogBuilder.SetCancelable(false);
            alertDialogBuilder.SetPositiveButton(GetString(Resource.String.OK), delegate
            {
                string upper = userInput.Text.ToLowerInvariant().Trim();
                DoSearch(upper);
            });

            alertDialogBuilder.SetNegativeButton(GetString(Resource.String.Cancel), (sender1, e1) => { return; });

            var alertD = alertDialogBuilder.Create();
            alertD.Show();

            alertD.Window.SetSoftInputMode(Android.Views.SoftInput.StateAlwaysVisible);
        }

        // Checks here that something matches before opening the product list, which runs its own
        // search on the same text. A product matches when its lowercased name contains the text or
        // its UPC contains it, and products in category 0 never match. For example, "cola" matches
        // "Diet Cola".
        void DoSearch(string upper)
        {
            IEnumerable<Product> products = Product.Products;
            // For clients with a category, only that category's products are searched, the same
            // restriction PrepareList applies.
            if (order.Client.CategoryId != 0)
            {
                products = ClientCategoryProducts.Find(order.Client.CategoryId).Products;
            }

            IEnumerable<Product> list = products.Where(x => (x.Name.ToLowerInvariant().IndexOf(upper) != -1 || x.Upc.Contains(upper)) && x.CategoryId != 0);

            if (list.Count() == 0)
            {
                this.DisplayDialog(GetString(Resource.String.confirmo), GetString(Resource.String.noProducts));
                return;
            }

            Intent intent = new Intent(this, DataAccess.ActivityProvider.CreateActivity("ProductListActivity").GetType());
            intent.PutExtra(orderIdIntent, order.OrderId);
            intent.PutExtra("productSearch", upper);
            intent.PutExtra("comingFromSearch", "yes");
            intent.PutExtra("asCreditItem", "1");

            if (Config.UseReturnInvoice && order.OrderType == OrderType.Return)
            {
                intent.PutExtra("asReturnItem", "1");
            }

            StartActivity(intent);
        }

        // Presale and non-presale orders use different menu resources.
        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            if (order.AsPresale)
            {
                MenuInflater.Inflate(Resource.Menu.neworderpresale, menu);
            }
            else
            {
                MenuInflater.Inflate(Resource.Menu.neworder, menu);
            }
            // The barcode reader entry is shown only when Config.ScannerToUse equals 4.
            var item = menu.FindItem(Resource.Id.cmnu_barcode_reader);
            if (item != null)
                item.SetVisible(Config.ScannerToUse == 4);


            return true;
        }

        // The system calls this before the menu is shown. Every FindItem is null-checked because
        // each menu resource holds a different set of items.
        public override bool OnPrepareOptionsMenu(IMenu menu)
        {
            base.OnPrepareOptionsMenu(menu);

            if (order == null)
                return true;

            // Here "locked" means the order is finished. This is the order's Finished flag, not
            // the Locked() check used elsewhere.
            bool locked = order.Finished;
            bool useDiscount = order.Client.UseDiscount;

            if (order.AsPresale)
            {
                var item = menu.FindItem(Resource.Id.cmnu_dicount2);
                if (item != null)
                    item.SetVisible(useDiscount);

                item = menu.FindItem(Resource.Id.cmnu_comment);
                if (item != null)
                    item.SetVisible(false);

                // For presale orders the PO item appears only when SetPO is on and the order type
                // is not Order.
                item = menu.FindItem(Resource.Id.cmnu_po);
                if (item != null)
                    item.SetVisible(Config.SetPO && order.OrderType != OrderType.Order);

                item = menu.FindItem(Resource.Id.cmnu_print);
                if (item != null)
                    item.SetVisible(Config.PrinterAvailable);

                item = menu.FindItem(Resource.Id.cmnu_sendbyemail);
                if (item != null)
                    item.SetVisible(false);
            }
            else
            {
                var item = menu.FindItem(Resource.Id.cmnu_void);
                if (item != null)
                    item.SetVisible(false);

                item = menu.FindItem(Resource.Id.cmnu_ponum);
                // For other orders, the PO and discount items disappear once the order is
                // finished, and the list toggle appears only with CreditTemplate.
                if (item != null)
                    item.SetVisible(Config.SetPO && !locked);

                item = menu.FindItem(Resource.Id.cmnu_creditreturn);
                if (item != null)
                    item.SetVisible(Config.CreditTemplate);

                item = menu.FindItem(Resource.Id.menu_sendorder);
                if (item != null)
                    item.SetVisible(false);

                item = menu.FindItem(Resource.Id.cmnu_sendbyemail);
                if (item != null)
                    item.SetVisible(false);

                item = menu.FindItem(Resource.Id.cmnu_discount);
                if (item != null)
                    item.SetVisible(useDiscount && !locked);

                item = menu.FindItem(Resource.Id.cmnu_delete_all);
                if (item != null)
                {
                    item.SetTitle("Delete All");
                    item.SetVisible(true);
                }
            }

            // The crate item needs MustEnterCaseInOut, an order or credit type, and at least one
            // product whose extra properties contain caseInOut=1 or caseInOut=0.
            var crate = menu.FindItem(Resource.Id.cmnu_crate_in_out);
            if (crate != null)
            {
                var products = Product.Products.Where(x => x.ExtraPropertiesAsString.Contains("caseInOut"));
                var prodIn = products.FirstOrDefault(x => x.ExtraPropertiesAsString.Contains("caseInOut=1"));
                var prodOut = products.FirstOrDefault(x => x.ExtraPropertiesAsString.Contains("caseInOut=0"));
                crate.SetVisible(Config.MustEnterCaseInOut && ((order.OrderType == OrderType.Order) || order.OrderType == OrderType.Credit) && ((prodIn != null) || (prodOut != null)));
            }

            var capture = menu.FindItem(Resource.Id.cmnu_capture_images);
            if (capture != null)
                capture.SetVisible(Config.CaptureImages);

            return true;
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            if (item.ItemId == Resource.Id.menuMain)
                return true;

            // Home goes through the same path as the back key, so FinalizeOrder's checks still
            // apply.
            if (item.ItemId == Android.Resource.Id.Home)
                return OnKeyDown(Keycode.Back, null);

            // Barcode reader
            if (item.ItemId == Resource.Id.cmnu_barcode_reader)
            {
                GotoBarcodeReader();
                return true;
            }

            if (item.ItemId == Resource.Id.cmnu_po || item.ItemId == Resource.Id.cmnu_ponum)
            {
                RecordGAEvent("menu option PO number");
                GetPONumber();
                return true;
            }

            // An existing discount reopens the amount dialog in its current type. Otherwise the
            // user first picks by percentage (index 0) or by amount (index 1).
            if (item.ItemId == Resource.Id.cmnu_discount || item.ItemId == Resource.Id.cmnu_dicount2)
            {
                if (order.DiscountAmount > 0)
                {
                    AskForOrderDiscount(order.DiscountType);
                }
                else
                {
                    // how apply
                    RecordGAEvent("menu option Discount");
                    AlertDialog.Builder builder = new AlertDialog.Builder(this);

                    builder.SetTitle(GetString(Resource.String.howToApplyDiscount));
                    builder.SetItems(new string[] { GetString(Resource.String.byPercentage), GetString(Resource.String.byAmount) },
                        (EventHandler<DialogClickEventArgs>)((sender, e) =>
                        {
                            AskForOrderDiscount((e.Which == 0 ? DiscountType.Percent : DiscountType.Amount));
                        }));
                    builder.SetNegativeButton(GetString(Resource.String.Cancel), (b, c) => { return; });
                    builder.SetCancelable(false);
                    var dialog = builder.Create();
                    dialog.Show();
                }

                return true;
            }

            if (item.ItemId == Resource.Id.cmnu_print)
            {
                // Prints one copy. PrintBatch returns an empty string on success or an error
                // message.
                PrinterProvider.PrintDocument(this, PrintBatch, 1);
                return true;
            }

            if (item.ItemId == Resource.Id.cmnu_addcomment || item.ItemId == Resource.Id.menu_addcomment)
            {
                RecordGAEvent("menu option Add Comment");

                ShowCommentsDialog();
                return true;
            }

            if (item.ItemId == Resource.Id.cmnu_send_by_email || item.ItemId == Resource.Id.menu_sendbyemail || (item.ItemId == Resource.Id.salesSendByEmail))
            {
                RecordGAEvent("menu option Send by email");
                PdfHelper.SendOrderByEmail(order, this);
                return true;
            }

            if (item.ItemId == Resource.Id.cmnu_sendorder)
            {
                RecordGAEvent("menu option send order");
                SendOrder();
                return true;
            }

            if (item.ItemId == Resource.Id.cmnu_delete)
            {
                RecordGAEvent("menu option delete");
                // After confirmation, a presale order is taken off its route stop. Then the batch
                // with the order's BatchId is deleted, followed by the order and the saved state,
                // and the screen finishes.
                this.DisplayDialog(GetString(Resource.String.error), GetString(Resource.String.areYouSureDelete), false, GetString(Resource.String.yes), GetString(Resource.String.no),
                      (object b, DialogClickEventArgs c) =>
                      {
                          if (order.AsPresale)
                          {
                              //remove from route and from order
                              UpdateRoute(false);
                          }

                          var batch = Batch.List.FirstOrDefault(x => x.Id == order.BatchId);
                          if (batch != null)
                              batch.Delete();

                          order.Delete();
                          ActivityState st = ActivityState.GetState(GetType().FullName);
                          if (st != null)
                              ActivityState.RemoveState(st);

                          Finish();
                      });

                return true;
            }

            // Switches between all lines and the lines in use. The current adapter gets the new
            // list, without a rebuild and without a new adapter.
            if (item.ItemId == Resource.Id.cmnu_creditreturn || item.ItemId == Resource.Id.cmnu_showall)
            {
                whatToViewInList = whatToViewInList == WhatToViewInList.All ? WhatToViewInList.Selected : WhatToViewInList.All;
                List<TemplateLine> actualLines;
                if (whatToViewInList == WhatToViewInList.All)
                    actualLines = lines;
                else
                    actualLines = lines.Where(x => (x is StandartTemplateLine ? (((StandartTemplateLine)x).Detail != null) : (((GroupedTemplateLine)x).Details.Count > 0))).ToList();

                adapter.Lines = actualLines;
                adapter.NotifyDataSetChanged();

                return true;
            }

            if (item.ItemId == Resource.Id.cmnu_shipDate)
            {
                RecordGAEvent("menu option Ship date");
                // Opened from the menu, the picker only saves the date and never sends.
                fromSend = false;
                SetShipDate();
                return true;
            }

            if (item.ItemId == Resource.Id.cmnu_BillTo)
            {
                SelectCompany();
                return true;
            }

            if (item.ItemId == Resource.Id.cmnu_signature)
            {
                RecordGAEvent("menu option signature");
                Intent intent = new Intent(this, typeof(OrderSignatureActivity));
                intent.PutExtra("ordersId", order.OrderId.ToString());
                StartActivity(intent);

                return true;
            }

            // false makes EnterCasesInOut show a prompt or an error. It never finishes the screen
            // from this path.
            if (item.ItemId == Resource.Id.cmnu_crate_in_out)
            {
                EnterCasesInOut(false);
                return true;
            }

            if (item.ItemId == Resource.Id.cmnu_capture_images)
            {
                ViewCapturedImages();
                return true;
            }

            if (item.ItemId == Resource.Id.salesViewPdf)
            {
                PdfHelper.ShowOrderPdf(order, this);
                return true;
            }
            else if (item.ItemId == Resource.Id.salesSharePdf)
            {
                // An empty path means the PDF could not be made.
                var stringPath = PdfHelper.GetOrderPdf(order, this);
                if (string.IsNullOrEmpty(stringPath))
                {
                    this.DisplayDialog(GetString(Resource.String.error), GetString(Resource.String.inExceptionMakingPdf));
                    return true;
                }

                try
                {
                    ShareFileRequest request = new ShareFileRequest();
                    request.Title = "Share Order as Pdf";
                    request.File = new ShareFile(stringPath);
                    // Xamarin.Essentials Share opens the system share sheet for the file. The
                    // returned task is not awaited.
                    Share.RequestAsync(request);

                    return true;
                }
                catch (Exception ex)
                {
                    Logger.CreateLog(ex.ToString());
                    return true;
                }
            }

            if (item.ItemId == Resource.Id.cmnu_delete_all)
            {
                this.DisplayDialog(GetString(Resource.String.confirmo), "Are you sure you want to delete all items?", false, GetString(Resource.String.yes), GetString(Resource.String.no),
                     (object b, DialogClickEventArgs c) =>
                     {
                         DeleteAllItems();
                     },
                     (object b, DialogClickEventArgs c) => { return; });

                return true;
            }

            return base.OnOptionsItemSelected(item);
        }

        // Each detail's quantity is put back into inventory before the details are cleared. Then
        // the highlight is reset and the list rebuilt.
        void DeleteAllItems()
        {
            foreach(OrderDetail det in order.Details)
            {
                order.UpdateInventory(det, 1);
            }

            order.Details.Clear();
            order.Save();

            currentPosition = -1;
            RefreshList();
        }

        void GotoBarcodeReader()
        {
            var intent = new Intent(this, typeof(BarcodeReaderActivity));
            intent.PutExtra(orderIdIntent, order.OrderId);
            StartActivity(intent);
        }

        // A percent discount is stored as a fraction, so a stored 0.15 is shown as 15, and an
        // entered 15 is stored as 0.15.
        private void AskForOrderDiscount(DiscountType e)
        {
            AlertDialog.Builder builder = new AlertDialog.Builder(this);
            builder.SetMessage(String.Format(GetString(Resource.String.enterTheDiscountFormat), e.ToString(this)));
            builder.SetTitle(GetString(Resource.String.enterTheDiscount));

            EditText edit = new EditText(this);
            if (order.DiscountAmount > 0)
            {
                float amount = order.DiscountAmount;
                if (order.DiscountType == DiscountType.Percent)
                    amount = amount * 100;

                edit.Text = amount.ToString(CultureInfo.CurrentCulture);
                edit.SetSelectAllOnFocus(true);
                edit.SelectAll();
            }

            edit.InputType = Android.Text.InputTypes.ClassNumber | Android.Text.InputTypes.NumberFlagDecimal;
            builder.SetView(edit);

            builder.SetPositiveButton(GetString(Resource.String.OK), (sender1, e1) =>
            {
                var strAmount = edit.Text;
                try
                {
                    // Convert.ToSingle parses with the current culture. Text that cannot be parsed
                    // lands in the bare catch, and the dialog closes without a message.
                    float discount = Convert.ToSingle(strAmount);
                    if (e == DiscountType.Percent)
                    {
                        order.DiscountAmount = discount / 100;
                        order.DiscountType = DiscountType.Percent;
                    }
                    else
                    {
                        // An amount is bounded by the negated order total. With an
                        // OrderTotalCost() of -50 the bound is 50, so 60 is rejected and 40 kept.
                        if (discount > (order.OrderTotalCost() * -1))
                        {
                            this.DisplayDialog(GetString(Resource.String.error), GetString(Resource.String.discountExceedsTotal));
                            return;
                        }

                        order.DiscountAmount = discount;
                        order.DiscountType = DiscountType.Amount;
                    }

                    // Comment
                    AlertDialog.Builder builder1 = new AlertDialog.Builder(this);
                    builder1.SetMessage(GetString(Resource.String.discountReasonTitle));
                    builder1.SetTitle(GetString(Resource.String.discountReasonTitle));
                    EditText edit1 = new EditText(this);
                    edit1.Text = order.DiscountComment ?? string.Empty;
                    builder1.SetView(edit1);

                    builder1.SetPositiveButton(GetString(Resource.String.OK), delegate
                    {
                        string val = edit1.Text;
                        order.DiscountComment = val;
                        order.Save();

                        UpdateUI();
                    });

                    builder1.SetNegativeButton(GetString(Resource.String.Cancel), delegate
                    {
                        return;
                    });

                    builder1.SetCancelable(false);

                    var alertDialog1 = builder1.Create();
                    alertDialog1.Show();

                    alertDialog1.Window.SetSoftInputMode(Android.Views.SoftInput.StateAlwaysVisible);

                }
                catch
                {
                    return;
                }
            });

            builder.SetNegativeButton(GetString(Resource.String.Cancel), (sender1, e1) => { return; });

            builder.SetCancelable(false);
            var alert = builder.Create();
            alert.Show();

            alert.Window.SetSoftInputMode(Android.Views.SoftInput.StateAlwaysVisible);
        }

        // Returns an empty string when every copy printed and the error text otherwise. The
        // printed order id is assigned before the first copy if it is missing and numbering
        // applies: GeneratePresaleNumber for presale orders, GeneratePreorderNum for the rest.
        string PrintBatch(int number)
        {
            IPrinter printer = PrinterProvider.CurrentPrinter();
            bool allPrinted = true;
            for (int i = 0; i < number; i++)
            {
                if (string.IsNullOrEmpty(order.PrintedOrderId))
                {
                    if ((order.AsPresale && Config.GeneratePresaleNumber) || (!order.AsPresale && Config.GeneratePreorderNum))
                    {
                        order.PrintedOrderId = InvoiceIdProvider.CurrentProvider().GetId(order);
                        order.Save();
                    }
                }

                // The second argument is true while the order is not finished.
                if (!printer.PrintOrder(order, !order.Finished))
                    allPrinted = false;
            }

            if (!allPrinted)
                return GetString(Resource.String.errorPrinting);

            return string.Empty;
        }

        void ShowCommentsDialog()
        {
            LayoutInflater layoutInflater = LayoutInflater.From(this);
            View promptView = layoutInflater.Inflate(Resource.Layout.input, null);
            AlertDialog.Builder builder = new AlertDialog.Builder(this);

            builder.SetView(promptView);

            EditText userInput = promptView.FindViewById<EditText>(Resource.Id.editText);
            userInput.Text = order.Comments;

            builder.SetCancelable(false);
            // OK only sets Comments on the order in memory. Nothing here saves it.
            builder.SetPositiveButton(GetString(Resource.String.OK), (sender, e) =>
            {
                order.Comments = userInput.Text;
            });

            // Declared before the builder callbacks so the Cancel lambda can reach the dialog,
            // which is only assigned after Create.
            AlertDialog alertDialog = null;
            builder.SetNegativeButton(GetString(Resource.String.Cancel), (sender, e) =>
            {
                alertDialog.Cancel();
            });
            alertDialog = builder.Create();

            alertDialog.Show();

            alertDialog.Window.SetSoftInputMode(Android.Views.SoftInput.StateAlwaysVisible);
        }

        private void SelectCompany()
        {
            // When the user selects a company, its name and id are copied onto the order and
            // saved. The current company id is passed as a string, or null when it is 0.
            this.SelectCompanyDialog(order.SalesmanId, order.Client.ClientId, () =>
            {
                order.CompanyName = CompanyInfo.SelectedCompany.CompanyName;
                order.CompanyId = CompanyInfo.SelectedCompany.CompanyId;
                order.Save();
            }, order.CompanyId == 0 ? null : order.CompanyId.ToString());
        }

        // Crate-in and crate-out products are found by their extra properties caseInOut=1 and
        // caseInOut=0. If neither exists, there is nothing to enter.
        void EnterCasesInOut(bool exit = true)
        {
            var products = Product.Products.Where(x => x.ExtraPropertiesAsString.Contains("caseInOut"));
            var prodIn = products.FirstOrDefault(x => x.ExtraPropertiesAsString.Contains("caseInOut=1"));
            var prodOut = products.FirstOrDefault(x => x.ExtraPropertiesAsString.Contains("caseInOut=0"));

            var state = ActivityState.GetState(GetType().FullName);

            if (prodIn == null && prodOut == null)
            {
                if (exit)
                {
                    if (state != null)
                        ActivityState.RemoveState(state);
                    Finish();
                }

                return;
            }


            OrderDetail crateInLine = null;
            OrderDetail crateOutLine = null;
            if (prodIn != null)
                crateInLine = order.Details.FirstOrDefault(x => x.Product.ProductId == prodIn.ProductId);
            if (prodOut != null)
                crateOutLine = order.Details.FirstOrDefault(x => x.Product.ProductId == prodOut.ProductId);

            // With exit, the screen finishes when every crate product that exists already has a
            // line on this order. For example, with only a crate-in product defined and a line for
            // it present, both conditions hold.
            if (exit)
            {
                bool condIn = (prodIn == null) || (prodIn != null && crateInLine != null);
                bool condOut = (prodOut == null) || (prodOut != null && crateOutLine != null);

                if (condIn && condOut)
                {
                    // we have the crate in/out in the order
                    if (exit)
                    {
                        if (state != null)
                            ActivityState.RemoveState(state);

                        Finish();
                    }
                    return;
                }
            }

                // find the batch
                var batch = Batch.List.FirstOrDefault(x => x.Id == order.BatchId);
                if (batch != null)
                {
                    // iterate all orders and see if the crate info is there
                    foreach (var ord in batch.Orders().Where(x => x.OrderId != order.OrderId && ((x.OrderType == OrderType.Order) || x.OrderType == OrderType.Credit)))
                    {
                        bool condIn = (prodIn == null) || (prodIn != null && ord.Details.FirstOrDefault(x => x.Product.ProductId == prodIn.ProductId) != null);
                        bool condOut = (prodOut == null) || (prodOut != null && ord.Details.FirstOrDefault(x => x.Product.ProductId == prodOut.ProductId) != null);

                        if (condIn && condOut)
                        {
                            // we have the crate in/out in the order
                            if (exit)
                            {
                                if (state != null)
                                    ActivityState.RemoveState(state);

                                Finish();
                                return;
                            }
                            else
                            {
                                this.DisplayDialog(GetString(Resource.String.error), GetString(Resource.String.ordersAlreadyHasCrateInformation));
                                return;
                            }

                        }
                    }
                }

            CrateInOutPromp(prodIn, crateInLine, prodOut, crateOutLine, exit, state);
        }

        // Rows for crate products that do not exist are hidden, and their field is set to null, so
        // the OK handler neither validates nor writes them.
        void CrateInOutPromp(Product prodIn, OrderDetail crateInLine, Product prodOut, OrderDetail crateOutLine, bool exit, ActivityState state)
        {
            AlertDialog.Builder builder = new AlertDialog.Builder(this);
            builder.SetTitle(GetString(Resource.String.crateInOut));

            LayoutInflater layout = LayoutInflater.From(this);
            View view = layout.Inflate(Resource.Layout.newordertemplateaddQuantity, null);

            EditText crateIn = view.FindViewById<EditText>(Resource.Id.crateInView);
            crateIn.InputType = Android.Text.InputTypes.ClassNumber | Android.Text.InputTypes.NumberFlagDecimal;
            crateIn.SetSelectAllOnFocus(true);
            if (crateInLine != null)
                crateIn.Text = crateInLine.Qty.ToString();

            if (prodIn == null)
            {
                var layout1 = view.FindViewById<LinearLayout>(Resource.Id.linearLayout1);
                layout1.Visibility = ViewStates.Gone;
                crateIn = null;
            }

            EditText crateOut = view.FindViewById<EditText>(Resource.Id.crateOutView);
            crateOut.InputType = Android.Text.InputTypes.ClassNumber | Android.Text.InputTypes.NumberFlagDecimal;
            crateOut.SetSelectAllOnFocus(true);
            if (crateOutLine != null)
                crateOut.Text = crateOutLine.Qty.ToString();

            if (prodOut == null)
            {
                var layout2 = view.FindViewById<LinearLayout>(Resource.Id.linearLayout2);
                layout2.Visibility = ViewStates.Gone;
                crateOut = null;
            }

            builder.SetView(view);

            builder.SetPositiveButton(GetString(Resource.String.OK), (sender1, e1) =>
            {
                // Every crate row that is shown must have text. A value that fails TryParse still
                // counts as 0.
                if ((crateIn != null && string.IsNullOrEmpty(crateIn.Text)) || (crateOut != null && string.IsNullOrEmpty(crateOut.Text)))
                {
                    this.DisplayDialog(GetString(Resource.String.error), GetString(Resource.String.both_fiels_are_mandatory));
                    return;
                }

                float crateInQ = 0;
                float crateOutQ = 0;
                try
                {
                    if (crateIn != null)
                    {
                        float.TryParse(crateIn.Text, out crateInQ);
                        if (crateInLine == null)
                        {
                            // A new crate-in line is a plain detail. A new crate-out line is
                            // marked as an undamaged credit. Quantities are set directly, without
                            // UpdateInventory.
                            crateInLine = new OrderDetail(prodIn, 0, order);
                            order.AddDetail(crateInLine);
                        }

                        crateInLine.Qty = crateInQ;
                    }

                    if (crateOut != null)
                    {
                        float.TryParse(crateOut.Text, out crateOutQ);
                        if (crateOutLine == null)
                        {
                            crateOutLine = new OrderDetail(prodOut, 0, order);
                            crateOutLine.IsCredit = true;
                            crateOutLine.Damaged = false;
                            order.AddDetail(crateOutLine);
                        }

                        crateOutLine.Qty = crateOutQ;

                    }

                    order.Save();

                    if (exit)
                    {
                        if (state != null)
                            ActivityState.RemoveState(state);

                        Finish();
                    }
                }
                catch (Exception ex)
                {
                    Logger.CreateLog(ex);
                    this.DisplayDialog(GetString(Resource.String.error), GetString(Resource.String.errorCrate));
                    return;
                }
            });

            builder.SetNegativeButton(GetString(Resource.String.Cancel), (sender1, e1) => { return; });
            builder.SetCancelable(false);
            var alert = builder.Create();
            alert.Show();

            alert.Window.SetSoftInputMode(Android.Views.SoftInput.StateAlwaysVisible);
        }

        void ViewCapturedImages()
        {
            Intent intent = new Intent(this, typeof(ViewCapturedImagesActivity));
            intent.PutExtra(orderIdIntent, order.OrderId);
            StartActivity(intent);
        }

        // Finds the line by reference in the list the adapter shows, highlights it, and scrolls to
        // it. Reassigning the adapter first resets the list before SetSelection moves it.
        void SetViewToCurrentDetail(List<TemplateLine> source, TemplateLine detail)
        {
            if (detail == null || source == null || source.Count == 0)
                return;

            int idx = source.IndexOf(detail);
            if(idx != -1)
            {
                currentPosition = idx;

                listView.Adapter = adapter;

                listView.SetSelection(idx);


                adapter.NotifyDataSetChanged();
            }
        }
        #endregion

        #region Protected Methods
        // Other screens return here after adding items, thanks to SingleTop. An intent for a
        // different positive order id is refused with an error and changes nothing.
        protected override void OnNewIntent(Intent intent)
        {
            base.OnNewIntent(intent);

            int oderId = 0;
            if (intent.Extras != null && intent.Extras.Get(orderIdIntent) != null)
                oderId = Convert.ToInt32(intent.Extras.Get(orderIdIntent).ToString());

            if (oderId != order.OrderId && oderId > 0)
            {
                Logger.CreateLog("MULTITHREAD PROBLEM. The Item was added in a different order. Current OrderID=" + order.OrderId + " Item OrderID=" + oderId);
                this.DisplayDialog(GetString(Resource.String.error), GetString(Resource.String.multithreadproblem));
                return;
            }

            int lastOrderDetailId = 0;
            // Only an intent carrying a last detail id triggers a save, a rebuild and a scroll.
            // Without it the list is left as it is.
            if (intent.Extras != null && intent.Extras.Get(lastDetailIdIntent) != null)
            {
                lastOrderDetailId = Convert.ToInt32(intent.Extras.Get(lastDetailIdIntent).ToString());
                lastDetail = order.Details.FirstOrDefault(x => x.OrderDetailId == lastOrderDetailId);

                order.Save();
                RefreshList();

                if (lastDetail != null)
                {
                    // The scroll target is the line that IsCompatible matches to the last detail,
                    // so a damaged and an undamaged credit of one product go to different rows.
                    TemplateLine scrollline = lines.FirstOrDefault(x => IsCompatible(lastDetail, x));
                    if (scrollline != null)
                        SetViewToCurrentDetail(adapter.Lines, scrollline);
                }
            }
        }

        // Click handlers are detached before the views and the adapter are disposed.
        protected override void OnDestroy()
        {
            base.OnDestroy();

            if (productsButton != null) productsButton.Click -= Products_Click;
            if (categoriesButton != null) categoriesButton.Click -= Categories_Click;
            if (searchButton != null) searchButton.Click -= Search_Click;
            if (doneButton != null) doneButton.Click -= Done_Click;
            if (sendOrderButton != null) sendOrderButton.Click -= SendOrder_Click;
            
            if (listView != null) listView.Dispose();
            if (clientName != null) clientName.Dispose();
            
            if (linesNumber != null) linesNumber.Dispose();
            if (qty != null) qty.Dispose();
            if (subtotalLabel != null) subtotalLabel.Dispose();
            if (discountLabel != null) discountLabel.Dispose();
            if (taxLabel != null) taxLabel.Dispose();
            if (totalLabel != null) totalLabel.Dispose();
            
            if (adapter != null) adapter.Dispose();
            
            if (productsButton != null) productsButton.Dispose();
            if (categoriesButton != null) categoriesButton.Dispose();
            if (searchButton != null) searchButton.Dispose();
            if (doneButton != null) doneButton.Dispose();
            if (sendOrderButton != null) sendOrderButton.Dispose();

            if (lines != null) lines.Clear();

            if (dialog != null) dialog.Dispose();

            // In case a new Preorder is cancelled
            if (order != null && Config.PreSale && order.AsPresale && order.OrderType != OrderType.NoService && order.Details.Count == 0 && !string.IsNullOrEmpty(order.PrintedOrderId))
            {
                // look if there are orders for this batch
                var otherOrder = Order.Orders.FirstOrDefault(x=> x.BatchId == order.BatchId && x.OrderId != order.OrderId);
                if (otherOrder == null)
                {
                    // Delete batch
                    var batch = Batch.List.FirstOrDefault(x => x.Id == order.BatchId);
                    if (batch != null)
                        batch.Delete();
                }

                order.Delete();
            }

            GC.Collect();
        }
        #endregion

        #region ElmetroScannerActivity
        public override void OnDecodeData(object sender, EventArgs e)
        {
            // The scanner callback may arrive off the UI thread, so all handling, including
            // dialogs and list updates, runs on it.
            RunOnUiThread(() =>
            {

                // The scanner is marked as working. Each exit path below calls ReleaseScanner,
                // here or in HandleScannedProducts.
                SetScannerWorking();

                // Get the result of decode from sender.
                string data = sender != null ? (string)sender : string.Empty;

                if (order == null)
                {
                    Logger.CreateLog("Null Order. Scanned data = " + data);
                    TrackError(new Exception("Null Order. Scanned data = " + data));
                    ReleaseScanner();
                    return;
                }

                if (order.Locked())
                {
                    // Show error
                    this.DisplayDialog(GetString(Resource.String.error), GetString(Resource.String.lockedOrder), (b, c) => { ReleaseScanner(); });
                    return;
                }

                List<Product> foundProducts = this.FindScannedProducts(data, order);

                if (foundProducts != null)
                    this.HandleScannedProducts(foundProducts, data);
            });
        }


        // The action receives 1 for Damaged (index 0) and 2 for Return (index 1), the same item
        // type codes the adapter sends to the details activity.
        private void SelectCreditType(Product prod, Action<int> action)
        {
            if (creditPopOpen)
                return;

            AlertDialog.Builder builder = new AlertDialog.Builder(this);

            builder.SetTitle(GetString(Resource.String.selectDetailType));
            var items = new string[] { GetString(Resource.String.Damaged), GetString(Resource.String.Return) };
            int which = 0;
            builder.SetSingleChoiceItems(items, which, (sender1, e1) =>
            {
                which = e1.Which;
            });

            builder.SetPositiveButton(GetString(Resource.String.OK), (sender1, e1) =>
            {
                creditPopOpen = false;
                if (which > -1)
                {
                    action?.Invoke(which + 1);
                }
            });

            builder.SetNegativeButton(GetString(Resource.String.Cancel), (b, c) => { creditPopOpen = false; return; });

            var alert = builder.Create();
            builder.SetCancelable(false);
            alert.Show();
        }

        // A previous result dialog is closed first, so messages from repeated scans do not pile
        // up.
        private void HandleScannedProducts(List<Product> products, string data)
        {
            if (responseDialog != null && responseDialog.IsShowing)
                responseDialog.Dismiss();

            if (products.Count == 0)
            {
                // No products founds
                this.ShowDialogLocally(GetString(Resource.String.error), GetString(Resource.String.noProductFound));
                ReleaseScanner();
                return;
            }

            // With exactly one match, the user picks the credit type. Weight or lot products then
            // open the details screen, and other products get one unit added through
            // SingleScanSroke.
            if (products.Count == 1)
            {
                var product = products[0];
                Action<int> _action = ((t) =>
                {
                    if (product.SoldByWeight || product.UseLot || product.UseLotAsReference)
                    {
                        Intent intent = new Intent(this, typeof(NewOrdertemplateDetailsActivity));
                        intent.PutExtra(orderIdIntent, order.OrderId);
                        intent.PutExtra("productIdIntent", product.ProductId);
                        intent.PutExtra("itemTypeIntent", t);
                        intent.PutExtra("fromCreditTemplateIntent", "1");

                        StartActivity(intent);
                    }
                    else
                    {
                        // Type 1 means damaged. The search looks for an existing credit detail of
                        // the same product and damage kind, so repeated scans add to it.
                        bool damaged = t == 1;
                        var detail = order.Details.FirstOrDefault(x => x.Product.ProductId == product.ProductId && x.IsCredit == true && x.Damaged == damaged);
                        SingleScanSroke(detail, product, damaged);
                    }
                });

                SelectCreditType(product, _action);
            }
            else
            {
                // Multiple products match
                Intent intent = new Intent(this, typeof(ProductListActivity));
                intent.PutExtra(orderIdIntent, order.OrderId);
                intent.PutExtra("productSearch", data);
                intent.PutExtra("comingFromSearch", "yes");
                intent.PutExtra("isUPC", 1);

                intent.PutExtra("asCreditItem", 1);

                StartActivity(intent);
            }

            // The scanner is released right after the dialog or activity starts, before the user
            // makes any choice.
            ReleaseScanner();
        }

        // Storing the dialog in the field lets the next scan close it.
        public void ShowDialogLocally(string title, string message)
        {
            AlertDialog.Builder builder = new AlertDialog.Builder(this);
            builder.SetMessage(message);
            builder.SetTitle(title);
            builder.SetPositiveButton(GetString(Resource.String.OK), (sender1, e1) => { return; });
            builder.SetCancelable(true);
            responseDialog = builder.Create();
            responseDialog.Show();
        }

        // One scan adds one default unit. For example, a default case conversion of 12 needs at
        // least 12 on hand. With too little inventory, nothing changes.
        void SingleScanSroke(OrderDetail detail, Product prod, bool damaged)
        {
            var uom = prod.UnitOfMeasures.FirstOrDefault(x => x.IsDefault);
            var addingQty = 1f;
            if (uom != null)
                addingQty *= uom.Conversion;

            if (prod.GetInventory(order.AsPresale, true) < addingQty)
            {
                if (!IsFinishing)
                    this.DisplayDialog(GetString(Resource.String.error), GetString(Resource.String.notEnoughInventoy) + "" + prod.Name);
                else
                {
                    TrackError(new Exception("activity is finished. PreviouslyOrderedTemplateActivity line:2989"));
                }

                return;
            }

            if (detail == null)
            {
                // A new detail is a credit priced with its credit and damaged flags, scaled by the
                // default unit. Price starts equal to the expected price.
                detail = new OrderDetail(prod, 0, order);
                detail.UnitOfMeasure = uom;

                detail.IsCredit = true;
                detail.Damaged = damaged;
                detail.ExpectedPrice = Product.GetPriceForProduct(prod, order, detail.IsCredit, detail.Damaged, true);
                if (uom != null)
                {
                    detail.ExpectedPrice *= uom.Conversion;
                }
                detail.Price = detail.ExpectedPrice;

                order.AddDetail(detail);
            }
            else
            {
                // Add back the quantity
                order.UpdateInventory(detail, 1);
            }

            // The increment is the default unit expressed in the detail's unit. A detail in single
            // units (conversion 1) gains 12 for a default case of 12. A detail already in cases
            // gains 1.
            float convertTo = 1;
            if (detail.UnitOfMeasure != null && uom != null)
            {
                if (detail.UnitOfMeasure.Id != uom.Id)
                {
                    convertTo = uom.Conversion;
                    convertTo /= detail.UnitOfMeasure.Conversion;
                }
            }

            detail.Qty += convertTo;
            order.UpdateInventory(detail, -1);

            lastDetail = detail;
            order.Save();
            RefreshList();
            // Scrolls to the first line in the full line list that has the scanned product.
            SetViewToCurrentProduct(lines, detail.Product);
        }

        // Matches only on product id, so it picks the first row of that product whatever its
        // damage kind.
        void SetViewToCurrentProduct(List<TemplateLine> source, Product prod)
        {
            int idx = -1;
            for(int i = 0; i < source.Count; i++)
            {
                if(source[i].Product.ProductId == prod.ProductId) {
                    idx = i;
                    break;
                }
            }

            if (idx != -1)
            {
                currentPosition = idx;

                listView.Adapter = adapter;

                listView.SetSelection(idx);


                adapter.NotifyDataSetChanged();
            }
        }
        #endregion

        #region Internal Classes
        // Shows TemplateLine rows for the activity. Item ids are simply positions, and Lines can
        // be swapped in place by the menu toggle.
        class ListAdapter : BaseAdapter
        {
            NewCreditTemplateActivity activity;
            Order order;
            
            public List<TemplateLine> Lines
            {
                get;
                set;
            }

            public ListAdapter(NewCreditTemplateActivity context, List<TemplateLine> lines, Order order)
            {
                this.activity = context;
                this.Lines = lines;
                this.order = order;
            }

            public override int Count
            {
                get { return Lines.Count; }
            }

            public override Java.Lang.Object GetItem(int position)
            {
                return Lines[position];
            }

            public override long GetItemId(int position)
            {
                return position;
            }

            /// <summary>
            /// A recycled row already has its click handlers, so they are attached only when a row
            /// is inflated. The Tag set on every call makes a reused row act on the line it
            /// currently shows.
            /// </summary>
            public override View GetView(int position, View convertView, ViewGroup parent)
            {
                bool addOnClick = false;
                if (convertView == null)
                {
                    convertView = activity.LayoutInflater.Inflate(Resource.Layout.previouslyordereditem, parent, false);
                    addOnClick = true;
                }

                var itemTitle = convertView.FindViewById<TextView>(Resource.Id.listTitle);
                var itemDescription = convertView.FindViewById<TextView>(Resource.Id.listDescription);
                var itemPriceQty = convertView.FindViewById<TextView>(Resource.Id.priceView);
                var itemCreditType = convertView.FindViewById<TextView>(Resource.Id.creditType);

                var itemUoM = convertView.FindViewById<TextView>(Resource.Id.UoMView);
                var itemWeight = convertView.FindViewById<TextView>(Resource.Id.weightView);
                var itemAmount = convertView.FindViewById<TextView>(Resource.Id.amountView);

                var itemQty = convertView.FindViewById<Button>(Resource.Id.qtyButton);

                var itemLastVisit = convertView.FindViewById<TextView>(Resource.Id.lastVisitView);
                var itemLSPrice = convertView.FindViewById<TextView>(Resource.Id.LSPView);

                if (Config.HidePriceInTransaction)
                    itemPriceQty.Visibility = ViewStates.Gone;

                TemplateLine item = Lines[position];

                bool isGrouped = item is GroupedTemplateLine;

                itemTitle.Text = item.Product.Name;
                itemDescription.Text = "OH: " + item.OH.ToString();
                // Grouped lines show no price or unit, because their details can differ from one
                // another.
                itemPriceQty.Text = isGrouped ? "" : "Price: " + item.ExpectedPrice.ToString("C");
                // The type text appears only for lines with a value: "Dump" for damaged credits,
                // "Return" for other credits.
                itemCreditType.Text = item.HasValue ? (item.IsCredit ? (item.Damaged ? "Dump" : "Return") : "") : "";
                itemUoM.Text = isGrouped ? "" : (item.UoM != null ? item.UoM.Name : "");
                itemWeight.Text = item.Product.SoldByWeight ? "Total Lb: " + item.TotalWeight.ToString() : "";
                itemAmount.Text = "Amount: " + item.Amount.ToString("C");
                itemQty.Text = item.TotalQtyString;

                itemLastVisit.Visibility = ViewStates.Invisible;
                itemLSPrice.Visibility = ViewStates.Invisible;
                if (item.PreviouslyOrdered)
                {
                    itemLastVisit.Visibility = ViewStates.Visible;
                    itemLSPrice.Visibility = ViewStates.Visible;

                    // The last-visit text shows the date, quantity and price of the last purchase,
                    // leaving the price empty when prices are hidden.
                    itemLastVisit.Text = activity.GetString(Resource.String.last_) + string.Format("{0}, {1}, {2}", item.LastVisit.ToShortDateString(), item.PreviouslyOrderedQty, Config.HidePriceInTransaction ? "" : item.PreviouslyOrderedPrice.ToString("C"));
                    itemLSPrice.Text = item.PerWeek > 0 ? activity.GetString(Resource.String.perweek) + item.PerWeek : "";
                }
                else
                {
                    itemLastVisit.Visibility = ViewStates.Invisible;
                    itemLSPrice.Visibility = ViewStates.Invisible;
                }

                itemTitle.SetTextColor(activity.Resources.GetColor(Resource.Color.productNameColor));  

                // Set text color for OH
                if (item.OH <= 0)
                    itemDescription.SetTextColor(activity.Resources.GetColor(Resource.Color.zeroCounter));
                else
                    itemDescription.SetTextColor(Android.Graphics.Color.Black);

                // for offer color
                if (item.IsPriceFromSpecial)
                    itemPriceQty.SetTextColor(activity.Resources.GetColor(Resource.Color.offerColor));
                else
                    itemPriceQty.SetTextColor(Android.Graphics.Color.Black);

                if (item.IsCredit)
                    itemCreditType.SetTextColor(activity.Resources.GetColor(Resource.Color.productNameColor));
                else
                    itemCreditType.SetTextColor(Android.Graphics.Color.Black);

                // Standard lines cannot be edited on a locked order. Grouped lines stay enabled
                // because they open a separate details screen.
                itemQty.Enabled = isGrouped || !order.Locked();

                itemQty.Tag = item;
                itemTitle.Tag = item;
                if (addOnClick)
                {
                    itemQty.Click += Qty_Click;
                    itemTitle.Click += ProductName_Click;
                }

                // The row at the activity's currentPosition is painted with Config.BlueColor. All
                // other rows are reset to white, because rows are reused.
                if (activity.currentPosition != -1 && activity.currentPosition == position)
                {
                    convertView.SetBackgroundColor(Config.BlueColor);
                }
                else
                    convertView.SetBackgroundColor(Android.Graphics.Color.White);

                // Button style: lines without a value get the blue style, lines with a value that
                // are not ready to finalize get gray, and the rest get the normal style.
                if (item.HasValue)
                {
                    if (!item.ReadyToFinalize)
                        itemQty.SetBackgroundResource(Resource.Drawable.my_custom_image_button_gray);
                    else itemQty.SetBackgroundResource(Resource.Drawable.my_custom_image_button);

                    itemQty.SetTextColor(Android.Graphics.Color.White);
                }
                else
                {
                    itemQty.SetBackgroundResource(Resource.Drawable.my_custom_image_button_blue);
                    itemQty.SetTextColor(Android.Graphics.Color.Black);
                }

                return convertView;
            }

            void ProductName_Click(object sender, EventArgs e)
            {
                // The row's Tag holds its TemplateLine. The details screen is opened for that
                // product and this order's client.
                var prod = ((sender as TextView).Tag as TemplateLine).Product;
                using (Intent intent = new Intent(activity, typeof(ProductDetailsActivity)))
                {
                    intent.PutExtra("clientId", order.Client.ClientId);
                    intent.PutExtra("productId", prod.ProductId);
                    activity.StartActivity(intent);
                }
            }

            /// <summary>
            /// A line without a value first needs a credit type. A weight or lot product goes to
            /// the details screen with type 1 for dump, 2 for return or 0 for non-credit. Any other
            /// product opens the quantity dialog.
            /// </summary>
            void Qty_Click(object sender, EventArgs e)
            {
                TemplateLine line = ((sender as Button).Tag as TemplateLine);

                if (!line.HasValue)
                {
                    SelectCreditType(line);
                    return;
                }

                if (line.Product.SoldByWeight || line.Product.UseLot || line.Product.UseLotAsReference)
                {
                    Intent intent = new Intent(activity, typeof(NewOrdertemplateDetailsActivity));
                    intent.PutExtra(orderIdIntent, order.OrderId);
                    intent.PutExtra("productIdIntent", line.Product.ProductId);
                    intent.PutExtra("itemTypeIntent", line.IsCredit ? (line.Damaged ? 1 : 2) : 0);
                    intent.PutExtra("fromCreditTemplateIntent", "1");

                    activity.StartActivity(intent);
                }
                else
                {
                    AddEditDialog(line);
                }
            }

            void SelectCreditType(TemplateLine item)
            {
                // Return orders skip the prompt, and the line keeps its current damaged flag.
                if (order.OrderType == OrderType.Return)
                {
                    ContinueQty_Click(item);
                    return;
                }

                // A configured default decides without asking: "dump", in any case, marks the line
                // as damaged, and any other value marks it as a return.
                if (!string.IsNullOrEmpty(Config.DefaultCreditDetType))
                {
                    item.Damaged = Config.DefaultCreditDetType.ToLower() == "dump";

                    ContinueQty_Click(item);
                    return;
                }

                AlertDialog.Builder builder = new AlertDialog.Builder(activity);

                builder.SetTitle(activity.GetString(Resource.String.selectDetailType));
                var items = new string[] { activity.GetString(Resource.String.Damaged), activity.GetString(Resource.String.Return) };
                int which = 0;
                builder.SetSingleChoiceItems(items, which, (sender1, e1) =>
                {
                    which = e1.Which;
                });

                builder.SetPositiveButton(activity.GetString(Resource.String.OK), (sender1, e1) =>
                {
                    if (which > -1)
                    {
                        // Index 0 is Damaged, so only that choice sets the damaged flag.
                        item.Damaged = (which == 0);
                        ContinueQty_Click(item);
                    }
                });

                builder.SetNegativeButton(activity.GetString(Resource.String.Cancel), (b, c) => { return; });

                var alert = builder.Create();
                builder.SetCancelable(false);
                alert.Show();
            }

            void ContinueQty_Click(TemplateLine item)
            {
                if (item.Product.SoldByWeight || item.Product.UseLot || item.Product.UseLotAsReference)
                {
                    Intent intent = new Intent(activity, typeof(NewOrdertemplateDetailsActivity));
                    intent.PutExtra(orderIdIntent, order.OrderId);
                    intent.PutExtra("productIdIntent", item.Product.ProductId);
                    intent.PutExtra("itemTypeIntent", item.IsCredit ? (item.Damaged ? 1 : 2) : 0);
                    intent.PutExtra("fromCreditTemplateIntent", "1");

                    activity.StartActivity(intent);
                }
                else
                {
                    AddEditDialog(item);
                }
            }

            /// <summary>
            /// Reads the line as a StandartTemplateLine. Its Detail being null decides between
            /// adding and editing, and the positive button label changes to match.
            /// </summary>
            public void AddEditDialog(TemplateLine line)
            {
                OrderDetail detail = (line as StandartTemplateLine).Detail;
                AlertDialog.Builder builder = new AlertDialog.Builder(activity);
                builder.SetTitle(line.Product.Name);
                LayoutInflater layout = LayoutInflater.From(activity);
                View view = layout.Inflate(Resource.Layout.newordertemplateaddQuantityCountAndCase, null);
                EditText qtyView = view.FindViewById<EditText>(Resource.Id.qtyView);

                qtyView.SetSelectAllOnFocus(true);

                if (line.Product.SoldByWeight)
                {
                    TextView qtyLabel = view.FindViewById<TextView>(Resource.Id.qtyLabel);
                    qtyLabel.Text = "Weight: ";
                }

                EditText lotView = view.FindViewById<EditText>(Resource.Id.productLotView);
                lotView.SetSelectAllOnFocus(true);
                Button expView = view.FindViewById<Button>(Resource.Id.productLotExpirationField);
                // The expiration button keeps its date as ticks in Tag, starting at the current
                // time. The OK handler rebuilds the DateTime from that value.
                expView.Tag = DateTime.Now.Ticks;
                expView.Click += DatePicker_Click;
                // The lot section appears only for lot products, and its expiration part only when
                // UseLotExpiration is on.
                if (!line.Product.UseLot && !line.Product.UseLotAsReference)
                {
                    LinearLayout productLotAndExpirationLayout = view.FindViewById<LinearLayout>(Resource.Id.LotandExpirationLayout);
                    productLotAndExpirationLayout.Visibility = ViewStates.Gone;
                }
                else if (!Config.UseLotExpiration)
                {
                    LinearLayout lotExpLayout = view.FindViewById<LinearLayout>(Resource.Id.expLayout);
                    lotExpLayout.Visibility = ViewStates.Gone;
                }

                Button uomView = view.FindViewById<Button>(Resource.Id.UoMView);
                uomView.Click += UomView_Click;
                // Without a unit on the line, the unit row is hidden. Both branches below still
                // set the Tag to a T holder.
                if (line.UoM == null)
                {
                    uomView.Tag = 0;
                    LinearLayout uomLayout = view.FindViewById<LinearLayout>(Resource.Id.uomLayout);
                    uomLayout.Visibility = ViewStates.Gone;
                }

                EditText priceView = view.FindViewById<EditText>(Resource.Id.priceView);
                priceView.SetSelectAllOnFocus(true);
                if (Config.HidePriceInTransaction == true)
                {
                    priceView.Visibility = ViewStates.Gone;
                }

                // Whether the price field can be edited depends on Config.CanChangePrice for this
                // order, product and credit flag.
                bool canEditPrice = Config.CanChangePrice(order, line.Product, line.IsCredit);
                priceView.Enabled = canEditPrice;

                CheckBox freeItemView = view.FindViewById<CheckBox>(Resource.Id.freeItemView);
                freeItemView.Visibility = ViewStates.Invisible;

                var lspView = view.FindViewById<CheckBox>(Resource.Id.yestedayPrice);
                freeItemView.Visibility = ViewStates.Gone;

                EditText commentView = view.FindViewById<EditText>(Resource.Id.commentView);
                commentView.SetSelectAllOnFocus(true);

                if (detail != null)
                {
                    // Weight products show the detail's weight, since their quantity is fixed at 1
                    // when saved.
                    qtyView.Text = !line.Product.SoldByWeight ? qtyView.Text = detail.Qty.ToString() : detail.Weight.ToString();
                    lotView.Text = detail.Lot != null ? detail.Lot : "";
                    expView.Text = detail.LotExpiration.ToShortDateString();
                    uomView.Text = detail.UnitOfMeasure != null ? detail.UnitOfMeasure.Name : "";
                    priceView.Text = detail.Price.ToString();
                    if (!string.IsNullOrEmpty(detail.Comments))
                        commentView.Text = detail.Comments;
                    freeItemView.Checked = detail.IsFreeItem;
                    // The last-price box starts checked when the detail's price equals the last
                    // purchase price, which drives how UomView_Click reprices.
                    lspView.Checked = detail.Price == line.PreviouslyOrderedPrice;

                    // The same holder goes to the unit button and both checkboxes, so a unit
                    // change made in UomView_Click is what the OK handler reads.
                    T viewData = new T { Line = line as StandartTemplateLine, UoM = detail.UnitOfMeasure, Price = priceView, FreeItem = freeItemView, UseLSP = lspView };
                    uomView.Tag = viewData;
                    freeItemView.Tag = viewData;
                    lspView.Tag = viewData;
                }
                else
                {
                    qtyView.Text = "1";
                    uomView.Text = line.UoM != null ? line.UoM.Name : "";
                    priceView.Text = line.Price.ToString();
                    T viewData = new T { Line = line as StandartTemplateLine, UoM = line.UoM, Price = priceView, FreeItem = freeItemView, UseLSP = lspView };
                    uomView.Tag = viewData;
                    freeItemView.Tag = viewData;
                    lspView.Tag = viewData;
                }

                qtyView.RequestFocus();

                builder.SetView(view);

                var ss = detail == null ? activity.GetString(Resource.String.A) : activity.GetString(Resource.String.Edit);
                builder.SetPositiveButton(ss, (sender1, e1) =>
                {

                    float qty = 0;
                    // An empty quantity counts as 0. Any other value must parse and is rounded to
                    // Config.Round decimals.
                    if (qtyView.Text.Length > 0)
                    {
                        if (!float.TryParse(qtyView.Text, out qty))
                        {
                            activity.DisplayDialog(activity.GetString(Resource.String.error), activity.GetString(Resource.String.theQuantityEnteredNotNum));
                            return;
                        }

                        qty = Convert.ToSingle(Math.Round(qty, Config.Round));
                    }

                    double price = 0;
                    // An empty price counts as 0, and text that does not parse is rejected.
                    if (priceView.Text.Length > 0 && !double.TryParse(priceView.Text, out price))
                    {
                        activity.DisplayDialog(activity.GetString(Resource.String.error), activity.GetString(Resource.String.theQuantityEnteredNotNum));
                        return;
                    }

                    // A quantity of 0 removes the detail instead of saving it.
                    if (qty == 0)
                    {
                        // remove
                        DeleteDetail(detail);
                        return;
                    }

                    string lot = lotView.Text;
                    DateTime lotExp = new DateTime((long)expView.Tag);
                    string comment = commentView.Text;
                    // Both prefill branches overwrite the Tag with a T, so this cast sees the
                    // holder built above and takes the unit chosen in the dialog.
                    var selectViewt = (T)uomView.Tag;
                    UnitOfMeasure uom = selectViewt.UoM;
                    AddEditValue(line, detail, qty, lot, lotExp, price, uom, comment, freeItemView.Checked);
                });

                builder.SetNegativeButton(activity.GetString(Resource.String.Cancel), (e1, e2) => { return; });


                builder.SetCancelable(false);
                var alert = builder.Create();
                alert.Show();
                alert.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);
            }

            /// <summary>
            /// Validates, then creates or updates the detail. Inventory is handled by putting the
            /// old quantity back and taking the new one out. Then it saves, highlights the row and
            /// rebuilds the list.
            /// </summary>
            void AddEditValue(TemplateLine line, OrderDetail detail, float qty, string lot, DateTime lotExp, double price, UnitOfMeasure uom, string comment, bool freeItem)
            {
                // Price validations
                if (!Config.AnyPriceIsAcceptable)
                {
                    // The reference price is computed again with the line's credit and damaged
                    // flags and scaled to the chosen unit. For example, 2.00 per unit becomes
                    // 24.00 for a case of 12.
                    double currPrice = Product.GetPriceForProduct(line.Product, order, line.IsCredit, line.Damaged, true);

                    if (uom != null)
                        currPrice *= uom.Conversion;

                    // Free items skip every price check.
                    if (!freeItem)
                    {
                        // Non-credit lines may not go below the lowest acceptable price unless the
                        // price equals the reference price after rounding. With CanIncreasePrice,
                        // anything below the reference is also rejected.
                        if (!line.IsCredit)
                        {
                            double lowestPrice = line.Product.LowestAcceptablePrice;
                            if (uom != null)
                                lowestPrice = lowestPrice * uom.Conversion;

                            if (price < lowestPrice && Math.Round(price, Config.Round) != Math.Round(currPrice, Config.Round))
                            {
                                activity.DisplayDialog(activity.GetString(Resource.String.error), activity.GetString(Resource.String.lowerThanLowestAmount));
                                return;
                            }


                            if (Config.CanIncreasePrice)
                            {
                                if (Math.Round(price, Config.Round) < Math.Round(currPrice, Config.Round))
                                {
                                    activity.DisplayDialog(activity.GetString(Resource.String.error), activity.GetString(Resource.String.lowerThanLowestAmount));
                                    return;
                                }
                            }
                        }

                        // A price of 0 is rejected unless the reference price is also 0.
                        if (price == 0 && price != currPrice)
                        {
                            activity.DisplayDialog(activity.GetString(Resource.String.error), activity.GetString(Resource.String.overridePriceCero));
                            return;
                        }
                    }
                }

                #region UseLotMandatory
                // Mandatory Lot : mandatory if the product is set with UseLot, otherwise, will me mandatory if the product is credit, damanged and the config is set
                if (line.Product.LotIsMandatory(order.AsPresale, line.Damaged) && string.IsNullOrEmpty(lot))
                {
                    activity.DisplayDialog(activity.GetString(Resource.String.error), activity.GetString(Resource.String.theProductHasMandatoryLot));
                    return;
                }
                #endregion

                #region Details Lot Expiration Info
                // With UseLotExpiration on, an expiration equal to DateTime.MinValue is rejected.
                if (Config.UseLotExpiration && lotExp == DateTime.MinValue)
                {
                    activity.DisplayDialog(activity.GetString(Resource.String.error), "The expiration is mandatory");
                    return;
                }
                #endregion

                // Aqui se crea el detalle inicial / si es que no existe.
                if (detail == null)
                {
                    // A new detail copies its credit and damaged flags from the line and is linked
                    // to the line right away.
                    detail = new OrderDetail(line.Product, 0, order);
                    detail.IsCredit = line.IsCredit;
                    detail.Damaged = line.Damaged;
                    order.AddDetail(detail);

                    (line as StandartTemplateLine).Detail = detail;
                }
                else
                {
                    // add back the quantity
                    order.UpdateInventory(detail, 1);
                }

                // For weight products the entered number is the weight, and Qty stays at 1.
                if ((line.Product.SoldByWeight))
                {
                    detail.Qty = 1;
                    detail.Weight = qty;
                }
                else
                {
                    detail.Qty = qty;
                }
                detail.Price = price;
                detail.IsFreeItem = freeItem;

                detail.Lot = lot;
                detail.LotExpiration = lotExp;
                detail.UnitOfMeasure = uom;
                detail.Comments = comment;

                // Expected price per case
                double expectedPrice = line.ExpectedPrice;
                if (line.UoM != null)
                {
                    expectedPrice = expectedPrice / line.UoM.Conversion;
                }
                detail.ExpectedPrice = expectedPrice;
                if (detail.UnitOfMeasure != null)
                {
                    detail.ExpectedPrice = detail.ExpectedPrice * detail.UnitOfMeasure.Conversion;
                }

                order.UpdateInventory(detail, -1);

                order.Save();

                // The highlight is set before the rebuild, and currentPosition keeps it on the
                // adapter that RefreshList creates.
                activity.SetViewToCurrentDetail(Lines, line);

                activity.RefreshList();
            }

            /// <summary>
            /// Stores the picked unit in the shared holder and reprices the price field unless the
            /// item is free.
            /// </summary>
            void UomView_Click(object sender, EventArgs e)
            {
                Button uomButton = sender as Button;
                var data = (T)uomButton.Tag;
                var line = data.Line;

                AlertDialog.Builder alert = new AlertDialog.Builder(activity);
                alert.SetTitle(activity.GetString(Resource.String.selectUOM));
                alert.SetItems(line.Product.UnitOfMeasures.Select(x => x.Name).ToArray(), delegate (object s1, DialogClickEventArgs e1)
                {
                    if (e1.Which != -1)
                    {
                        UnitOfMeasure uom = line.Product.UnitOfMeasures[e1.Which];
                        data.UoM = uom;
                        if (!data.FreeItem.Checked)
                        {


                            // With the last-price box unchecked, the new price is the expected
                            // price per base unit times the new conversion.
                            if (!data.UseLSP.Checked)
                            {
                                // not applied yet
                                double expectedPrice = line.ExpectedPrice;
                                if (line.UoM != null)
                                {
                                    expectedPrice = expectedPrice / line.UoM.Conversion;
                                }
                                expectedPrice = expectedPrice * uom.Conversion;
                                data.Price.Text = expectedPrice.ToString();
                            }
                            else
                            {
                                // With the box checked, the last purchase price is brought back to
                                // one base unit and scaled. For example, 30 for a case of 12 is
                                // 2.5 per unit, or 15 for a unit of 6.
                                double price = line.PreviouslyOrderedPrice;
                                if (price != 0)
                                {
                                    if (line.PreviouslyOrderedUoM != null)
                                        price = price / line.PreviouslyOrderedUoM.Conversion;
                                }

                                price = price * uom.Conversion;
                                data.Price.Text = price.ToString();

                            }
                        }

                        uomButton.Text = uom.Name;
                    }
                });

                alert.SetCancelable(false);
                var alertD = alert.Create();
                alertD.Show();
            }

            /// <summary>
            /// Opens a date picker at the date held in the button's Tag, then writes the chosen
            /// date back as text and as ticks.
            /// </summary>
            void DatePicker_Click(object sender, EventArgs e)
            {
                Button datePicker = sender as Button;
                DateTime dt = new DateTime((long)datePicker.Tag);

                DatePickerDialogFragment dialog = new DatePickerDialogFragment(activity, dt);
                dialog.DateSet += (object sender1, EventArgs e1) =>
                {
                    DateTime value = (DateTime)sender1;
                    datePicker.Text = value.ToShortDateString();
                    datePicker.Tag = value.Ticks;
                };

                dialog.Show(activity.FragmentManager, null);
            }

            /// <summary>
            /// The detail's quantity goes back into inventory before the detail is removed, the
            /// order saved and the list rebuilt.
            /// </summary>
            void DeleteDetail(OrderDetail detail)
            {
                order.UpdateInventory(detail, 1);

                order.Details.Remove(detail);
                order.Save();

                activity.RefreshList();
            }

            /// <summary>
            /// Holder for one dialog's state. It derives from Java.Lang.Object because View.Tag
            /// holds Java objects, which lets the unit button and the checkboxes carry it.
            /// </summary>
            private class T : Java.Lang.Object
            {
                public StandartTemplateLine Line { get; set; }
                public UnitOfMeasure UoM { get; set; }
                public EditText Price { get; set; }
                public CheckBox FreeItem { get; set; }
                public CheckBox UseLSP { get; set; }
            }
        }

        #endregion
    }
}
