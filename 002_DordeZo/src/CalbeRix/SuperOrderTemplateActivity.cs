/*
 * An Android screen for a client's order together with a companion credit, shown as one list of
 * per-product lines. OnCreate reads the order and credit ids from the intent, leaves for the main
 * activity if either is missing, and then sets up the buttons, projection panels, ship date and
 * title from the order's type, presale flag and the Config settings. PrepareList fills _details
 * with one LineStruct per product, in this order: client history through FillList, then the order
 * and credit details, then the projection's details. The next-service-date button opens a date
 * picker and recalculates the client's sales projection on a thread-pool thread, then refreshes
 * the list on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.OS;
using Android.Views;
using Android.Widget;
using DrameTia;

namespace CalbeRix
{
    // * activity creation and configuration
    [Activity(Label = "@string/addSalesItems", MainLauncher = false, LaunchMode = global::Android.Content.PM.LaunchMode.SingleTop)]
    [IntentFilter(new[] { ourIntentAction },
        Categories = new[] { Android.Content.Intent.CategoryDefault })]
    public partial class SuperOrderTemplateActivity : ElmetroScannerActivity, DatePickerDialog.IOnDateSetListener
    {
        // Keys for the intent extras; OnCreate reads the order id and credit id through the first
        // two.
        private const string orderIdIntent = "orderId";
        private const string creditIdIntent = "creditId";
        private const string aspreSalesIntent = "asPresale";
        private const string lastProductIdIntent = "lastProductIdIntent";
        private const string changedInHistoryIntent = "changedInHistoryIntent";

        // Action string registered by the IntentFilter above, so the screen can be started by
        // action name.
        const string ourIntentAction = "elmetro.ordertemplate";

        // Buttons and labels are looked up and hooked up in InitializeActivity, so they are null
        // until it has run.
        Button _prodButton;
        Button _catsButton;
        Button _searchButton;
        Button _doneButton;
        Button _sendButton;

        TextView _clientName;
        TextView _lines;
        TextView _subtotal;
        TextView _tax;
        TextView _discount;
        TextView _total;
        TextView _totalQty;
        TextView _shipDate;

        ListView _listView;

        Button nextServiceDateButton;

        // order to finish
        Order _order;
        // Credit whose details PrepareList merges with the order's details; OnCreate leaves the
        // screen if it is not found.
        Order _credit;
        // Next-delivery order, set in OnCreate only when Config.GenerateProjection is on and the
        // order is not itself a projection. Its details supply the Ordered lines, and whether it
        // is set decides if NextDeliveryRequired is evaluated.
        Order _projection;
        // The client's sales projection, or null if the client has none; it drives the
        // next-service-date button when projections are not generated.
        ClientSalesProjection clientProjection;
        // True only when the client has an extra property whose key is VENDOR and whose value is
        // YES, both compared case-insensitively; stays false when the client has no extra
        // properties.
        bool _isVendor;
        int lastProductId;

        ListAdapter adapter;
        Filter currentFilter;
        bool sent;
        DatePickerDialogFragment dialog;
        bool fromSend;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // Must run first: it inflates the layout and assigns the view fields that the rest of
            // OnCreate writes to.
            InitializeActivity();

            // The extra is read as an object and converted through its string form, so it works
            // whether it was stored as a number or as text, e.g. "42" gives 42. If the extra is
            // missing, id 0 is looked up instead.
            int orderId = 0;
            if (Intent.Extras != null && Intent.Extras.Get(orderIdIntent) != null)
                orderId = Convert.ToInt32(Intent.Extras.Get(orderIdIntent).ToString());

            _order = Order.Orders.FirstOrDefault(x => x.OrderId == orderId);

            // Without an order nothing below can run, so the failure is logged, the main activity
            // is shown and OnCreate returns early.
            if (_order == null)
            {
                string s = "Not found order in Order Template";
                Logger.CreateLog(s);
                GoBackToMainActivity();
                return;
            }

            // The credit is required just like the order and is looked up and handled the same
            // way.
            int creditId = 0;
            if (Intent.Extras != null && Intent.Extras.Get(creditIdIntent) != null)
                creditId = Convert.ToInt32(Intent.Extras.Get(creditIdIntent).ToString());

            _credit = Order.Orders.FirstOrDefault(x => x.OrderId == creditId);

            if (_credit == null)
            {
                string s = "Not found credit in Order Template";
                Logger.CreateLog(s);
                GoBackToMainActivity();
                return;
            }

            // May be null; every later use is guarded by a null check or reached only through the
            // button that is wired up when it is non-null.
            clientProjection = ClientSalesProjection.List.FirstOrDefault(x => x.Client.ClientId == _order.Client.ClientId);

            // The activity's hash code identifies this instance in the log alongside the order's
            // unique id.
            Logger.CreateLog("Activity full template with id: " + GetHashCode().ToString() + " for order id: " + _order.UniqueId);
            
            if(_order.Client.ExtraProperties != null)
            {
                var item = _order.Client.ExtraProperties.FirstOrDefault(x => x.Item1.ToUpperInvariant() == "VENDOR");
                
                _isVendor = item != null && item.Item2.ToUpperInvariant() == "YES";
            }

            _clientName.Text = _order.Client.ClientName;

            // Invisible rather than Gone, so the label keeps its space; this happens only when
            // both discount flags of the client are false.
            if (!_order.Client.UseDiscount && !_order.Client.UseDiscountPerLine)
                _discount.Visibility = ViewStates.Invisible;


            // A Dexed, Voided or Finished order gets its product-adding buttons disabled, so no
            // lines can be added from here.
            if(this._order.Dexed || this._order.Voided || this._order.Finished)
            {
                _catsButton.Enabled = false;
                _prodButton.Enabled = false;
                _searchButton.Enabled = false;
            }


            // Non-presale path: the projection panel and Send are hidden and Done is shown. The
            // service-day panel is hidden and then shown again only in the else-if branch below.
            if (!_order.AsPresale)
            {
                var salesProjectionView = FindViewById<LinearLayout>(Resource.Id.salesProjectionLinearLayout);
                salesProjectionView.Visibility = ViewStates.Gone;
                _sendButton.Visibility = ViewStates.Gone;
                _doneButton.Visibility = ViewStates.Visible;

                var dailyServiceView = FindViewById<LinearLayout>(Resource.Id.nextServiceDayLinearLayout);
                dailyServiceView.Visibility = ViewStates.Gone;
                // The projection is the customer's stored one if there is one, otherwise a
                // calculated next-delivery order; after that the projection panel is made visible.
                if(Config.GenerateProjection && _projection == null && !this._order.IsProjection)
                {
                    _projection = Order.GetProjectionForCustomer(_order.Client);
                    if (_projection == null)
                        _projection = Order.CalculateNextDeliveryOrder(_order.Client);
                    

                    salesProjectionView.Visibility = ViewStates.Visible;
                    // DateTime.MinValue means no date, and then the label keeps its layout text.
                    // For a Tuesday ship date the label reads the nextDelivery string, then
                    // "Tuesday", then the short date.
                    if (_projection.ShipDate != DateTime.MinValue)
                        _shipDate.Text = GetString(Resource.String.nextDelivery) + " " + _projection.ShipDate.DayOfWeek + " " + _projection.ShipDate.ToShortDateString();
                }
                else if (!Config.GenerateProjection && clientProjection != null)
                {
                    dailyServiceView.Visibility = ViewStates.Visible;
                    nextServiceDateButton = FindViewById<Button>(Resource.Id.nextServiceDateButton);
                    nextServiceDateButton.Click += NextServiceDateButton_Click;
                    nextServiceDateButton.Text = clientProjection.NextServiceDate != DateTime.MinValue ? clientProjection.NextServiceDate.ToShortDateString() : "";
                }
            }
            else
            {
                // Bill orders skip both the projection setup and the service-day setup, so those
                // panels stay as the layout defines them.
                if (this._order.OrderType != OrderType.Bill)
                {
                    var dailyServiceView = FindViewById<LinearLayout>(Resource.Id.nextServiceDayLinearLayout);
                    dailyServiceView.Visibility = ViewStates.Gone;

                    // Same projection lookup as in the non-presale path, but the projection
                    // panel's visibility is not changed here.
                    if (Config.GenerateProjection && _projection == null && !_order.IsProjection)
                    {
                        _projection = Order.GetProjectionForCustomer(_order.Client);
                        if (_projection == null)
                            _projection = Order.CalculateNextDeliveryOrder(_order.Client);

                        if (_projection.ShipDate != DateTime.MinValue)
                            _shipDate.Text = GetString(Resource.String.nextDelivery) + " " + _projection.ShipDate.DayOfWeek + " " + _projection.ShipDate.ToShortDateString();
                    }
                    else if (!Config.GenerateProjection && clientProjection != null)
                    {
                        dailyServiceView.Visibility = ViewStates.Visible;
                        nextServiceDateButton = FindViewById<Button>(Resource.Id.nextServiceDateButton);
                        nextServiceDateButton.Click += NextServiceDateButton_Click;
                        nextServiceDateButton.Text = clientProjection.NextServiceDate != DateTime.MinValue ? clientProjection.NextServiceDate.ToShortDateString() : "";
                    }
                }

                // The order's own ship date, when set, overwrites any label text that came from
                // the projection above.
                if (_order.ShipDate != DateTime.MinValue)
                    _shipDate.Text = GetString(Resource.String.nextDelivery) + " " + _order.ShipDate.DayOfWeek + " " + _order.ShipDate.ToShortDateString();

                // Presale orders are submitted with Send instead of Done.
                _sendButton.Visibility = ViewStates.Visible;
                _doneButton.Visibility = ViewStates.Gone;
            }

            UpdateUi(true);


            // Display order's name
            SetActivityTitle();

            // The intent is disposed only after every read of its extras above.
            Intent.Dispose();
        }

        // The picker opens on the projection's next service date, or on tomorrow when that date is
        // unset. DateSet hands over the chosen DateTime as its sender argument.
        private void NextServiceDateButton_Click(object sender, EventArgs e)
        {
            var date = clientProjection.NextServiceDate;
            if (date == DateTime.MinValue)
                date = DateTime.Today.AddDays(1);

            var dialog = new DatePickerDialogFragment(this, date);
            dialog.DateSet += (object sender1, EventArgs e1) =>
            {
                var ndate = (DateTime)sender1;
                SetNextServiceDate(ndate);
            };
            dialog.Show(FragmentManager, null);
        }

        // The recalculation runs on a thread-pool thread so the UI thread stays free while the
        // indeterminate progress dialog is shown. Every view update goes back through
        // RunOnUiThread, because Android views may only be touched on the UI thread.
        private void SetNextServiceDate(DateTime date)
        {
            var progress = ProgressDialog.Show(this, GetString(Resource.String.message_title), "Calculating sales projection", true);

            void TaskAction(object stt)
            {
                try
                {
                    clientProjection.SetNextServiceDate(date);
                }
                catch (Exception ex)
                {
                    // On failure the error is tracked, the dialog is hidden and an error message
                    // is shown. The finally block below still runs after the return, so the button
                    // and the list are refreshed in both cases.
                    TrackError(ex);
                    RunOnUiThread(() =>
                    {
                        progress.Hide();
                        this.DisplayDialog(GetString(Resource.String.error_title), "Error calculating the sales projection for the next service date");
                    });
                    return;
                }

                finally
                {
                    RunOnUiThread(() =>
                    {
                        progress.Hide();
                        // The label reads the date back from the projection after the call, not
                        // the date that was picked.
                        nextServiceDateButton.Text = clientProjection.NextServiceDate != DateTime.MinValue ? clientProjection.NextServiceDate.ToShortDateString() : "";

                        // Redraws the list with the recalculated projection values; adapter is
                        // used here, so it must already be set when a date is picked.
                        adapter.NotifyDataSetChanged();
                    });
                }
            }

            System.Threading.ThreadPool.QueueUserWorkItem(TaskAction);
        }

        // The title depends on the order type and the presale flag; the quote title applies only
        // to presale orders of type Order. Any other type, such as Bill, keeps the activity's
        // existing title.
        private void SetActivityTitle()
        {
            if (_order.OrderType == OrderType.Order)
            {
                if (_order.AsPresale)
                {
                    if (_order.IsQuote)
                        SetTitle(Resource.String.quote_order);
                    else
                        SetTitle(Resource.String.sales_order);
                }
                else
                    SetTitle(Resource.String.title_order);
            }
            else if (_order.OrderType == OrderType.Credit)
            {
                if (_order.AsPresale)
                    SetTitle(Resource.String.title_sales_credit);
                else
                    SetTitle(Resource.String.title_credit);
            }
            else if (_order.OrderType == OrderType.Return)
            {
                if (_order.AsPresale)
                    SetTitle(Resource.String.credit_sales_title);
                else
                    SetTitle(Resource.String.credit_title);
            }
        }
        
        // Inflates the superorder_template layout, caches its views in fields and hooks the click
        // handlers. When Config.HidePriceInTransaction is set, all four money labels are removed
        // from the layout.
        void InitializeActivity()
        {
            SetContentView(Resource.Layout.superorder_template);

            _prodButton = FindViewById<Button>(Resource.Id.prodButton);
            _catsButton = FindViewById<Button>(Resource.Id.catsButton);
            _searchButton = FindViewById<Button>(Resource.Id.searchButton);
            _doneButton = FindViewById<Button>(Resource.Id.doneButton);
            _sendButton = FindViewById<Button>(Resource.Id.sendButton);
            _clientName = FindViewById<TextView>(Resource.Id.clientNameLabel);
            _lines = FindViewById<TextView>(Resource.Id.linesTextView);
            _subtotal = FindViewById<TextView>(Resource.Id.texttotal1);
            _tax = FindViewById<TextView>(Resource.Id.texttotal2);
            _discount = FindViewById<TextView>(Resource.Id.textdiscount);
            _total = FindViewById<TextView>(Resource.Id.texttotal3);
            _listView = FindViewById<ListView>(Resource.Id.listView1);
            _totalQty = FindViewById<TextView>(Resource.Id.totalQty);
            _shipDate = FindViewById<TextView>(Resource.Id.shipDate);

            _prodButton.Click += ProdButton_Click;
            _catsButton.Click += CatButton_Click;
            _doneButton.Click += DoneButton_Click;
            _searchButton.Click += SearchButton_Click;
            _sendButton.Click += SendButton_Click;

            if (Config.HidePriceInTransaction)
            {
                _subtotal.Visibility = ViewStates.Gone;
                _tax.Visibility = ViewStates.Gone;
                _discount.Visibility = ViewStates.Gone;
                _total.Visibility = ViewStates.Gone;
            }
        }
        
        // Chooses new_quote_2 only for a presale Order marked as a quote, and new_order_2
        // otherwise; the check reads the fields of _order.
        private void UpdateTemplateName(Order order)
        {
            if (_order.AsPresale && _order.OrderType == OrderType.Order && _order.IsQuote)
                SetTitle(Resource.String.new_quote_2);
            else
                SetTitle(Resource.String.new_order_2);
        }

        // One entry per product id, rebuilt from scratch by PrepareList; entries are always found
        // by product id, so a product never appears twice.
        List<LineStruct> _details;

        // The order of steps matters. The entry for a product is created by the first source that
        // mentions it, and that creation is when its UDF flags are read; later sources only fill
        // in or add to its lines.
        void PrepareList()
        {
            _details = new List<LineStruct>();

            // history
            var historyItems = OrderHistory.History.Where(x => x.ClientId == _order.Client.ClientId).OrderByDescending(x => x.When).ToList();
            // Runs after _details has been reset, because FillList appends history entries to it.
            FillList();

            // order
            var details = _order.Details.ToList();
            // Credit details are appended after the order details, so for the same product the
            // order's lines are met first.
            details.AddRange(_credit.Details);

            // force line
            foreach (var item in details)
            {
                // First pass: collect the ids that other details point to through
                // RelatedOrderDetail, adding each id only once.
                if(item.RelatedOrderDetail > 0 && !relatedIds.Contains(item.RelatedOrderDetail))
                {
                    relatedIds.Add(item.RelatedOrderDetail);
                }
            }

            foreach (var item in details)
            {
                // A detail counts as related when another detail names its OrderDetailId.
                bool isRelated = relatedIds.Contains(item.OrderDetailId);

                // find the line structure

                var _detail = _details.FirstOrDefault(x=> x.Product.ProductId == item.Product.ProductId);
                // The first detail for a product creates the entry. Each UDF flag is true only
                // when the product's value is exactly "1", so "0", empty or missing gives false.
                if (_detail == null)
                {
                    _detail = new LineStruct { Product = item.Product };

                    string forceCount = DataAccess.GetSingleUDF("countRequired", item.Product.ExtraPropertiesAsString);
                    _detail.CountRequired = !string.IsNullOrEmpty(forceCount) && forceCount == "1" ? true : false;

                    // handle if item must enter a value for dumps defined in UDF property dumpRequired=1
                    string forceDump = DataAccess.GetSingleUDF("dumpRequired", item.Product.ExtraPropertiesAsString);
                    _detail.DumpRequired = !string.IsNullOrEmpty(forceDump) && forceDump == "1" ? true : false;

                    // handle if item must enter a value for returns defined in UDF property returnRequired=1
                    string forceReturn = DataAccess.GetSingleUDF("returnRequired", item.Product.ExtraPropertiesAsString);
                    _detail.ReturnRequired = !string.IsNullOrEmpty(forceReturn) && forceReturn == "1" ? true : false;

                    // handle if item must enter a value for next delivery defined in UDF property nextDeliveryRequired=1
                    if (_projection != null && !_order.AsPresale)
                    {
                        string dailyDelivery = DataAccess.GetSingleUDF("nextDeliveryRequired", item.Product.ExtraPropertiesAsString);
                        _detail.NextDeliveryRequired = !string.IsNullOrEmpty(dailyDelivery) && dailyDelivery == "1" ? true : false;
                    }

                    // handle if item must enter a value for invoice defined in UDF property invoiceRequired=1
                    string invoiceRequired = DataAccess.GetSingleUDF("invoiceRequired", item.Product.ExtraPropertiesAsString);
                    _detail.InvoiceRequired = !string.IsNullOrEmpty(invoiceRequired) && invoiceRequired == "1" ? true : false;

                    _details.Add(_detail);
                }
                // Handling of force lines
                else
                {
                    // For a product already in the list, a related detail's quantity is added to
                    // the existing line and the loop moves on: damaged credit goes to Damaged,
                    // other credit to Returns, a sale to Sold. For example, Sold at 2 plus a
                    // related sale of 3 gives 5. A detail that is not related falls through and
                    // replaces the matching line below.
                    if (isRelated)
                    {
                        if (item.IsCredit)
                        {
                            if (item.Damaged)
                            {
                                _detail.Damaged.Qty += item.Qty;
                                continue;
                            }
                            else
                            {
                                _detail.Returns.Qty += item.Qty;
                                continue;
                            }
                        }
                        else
                        {
                            _detail.Sold.Qty += item.Qty;
                            continue;
                        }
                    }
                }

                _detail.IsRelatedLine = isRelated;

                // previous
                var prev = historyItems.FirstOrDefault(x => x.ProductId == item.Product.ProductId);
                if (prev != null)
                    _detail.Previous = prev.New_Qty;

                // line
                var line = item.CreateLineBasedOnOrderDetail();
                line.IsRelatedItem = isRelated;
                if (line.IsCredit)
                {
                    if (line.Damaged)
                    {
                        // A null ExtraFields is treated as an empty string so that Contains can be
                        // called on it.
                        if(!(item.ExtraFields?? "").Contains("countedQty"))
                        {
                            _detail.Damaged = line;
                        }
                        else
                        {
                            _detail.Counted = line;
                            var countedQty = DataAccess.GetSingleUDF("countedQty", _detail.Counted.OrderDetail.ExtraFields);
                            if (!string.IsNullOrEmpty(countedQty))
                            {
                                // For a Counted line the quantity stored in countedQty replaces
                                // the line's own Qty, e.g. "4" gives 4. An empty value keeps the
                                // line's Qty.
                                _detail.Counted.Qty = Convert.ToSingle(countedQty);
                            }
                        }
                    }
                    else
                        _detail.Returns = line;
                }
                else
                    _detail.Sold = line;

                // Every slot still empty gets a blank line. The CreateLine flag triples are the
                // same ones used everywhere in this code: Sold and Ordered use
                // (false,false,false), Returns (true,false,false), Damaged (true,true,false) and
                // Counted (true,true,true).
                if (_detail.Sold == null)
                    _detail.Sold = CreateLine(item.Product, false, false, false);
                
                if (_detail.Returns == null)
                    _detail.Returns = CreateLine(item.Product, true, false, false);
                
                if (_detail.Damaged == null)
                    _detail.Damaged = CreateLine(item.Product, true, true, false);

                if (_detail.Counted == null)
                    _detail.Counted = CreateLine(item.Product, true, true, true);

                if (_detail.Ordered == null)
                    _detail.Ordered = CreateLine(item.Product, false, false, false);
            }

            // Projection products missing from the list get new entries with blank lines and their
            // UDF flags, but no Previous value.
            if (_projection != null)
            {
                foreach (var item in _projection.Details)
                {
                    // find the line structure
                    var _detail = _details.FirstOrDefault(x => x.Product.ProductId == item.Product.ProductId);
                    if (_detail == null)
                    {
                        _detail = new LineStruct
                        {
                            Product = item.Product, 
                            Sold = CreateLine(item.Product, false, false, false),
                            Returns = CreateLine(item.Product, true, false, false),
                            Damaged = CreateLine(item.Product, true, true, false),
                            Counted = CreateLine(item.Product, true, true, true),
                        };

                        string forceCount = DataAccess.GetSingleUDF("countRequired", item.Product.ExtraPropertiesAsString);
                        _detail.CountRequired = !string.IsNullOrEmpty(forceCount) && forceCount == "1" ? true : false;

                        // handle if item must enter a value for dumps defined in UDF property dumpRequired=1
                        string forceDump = DataAccess.GetSingleUDF("dumpRequired", item.Product.ExtraPropertiesAsString);
                        _detail.DumpRequired = !string.IsNullOrEmpty(forceDump) && forceDump == "1" ? true : false;

                        // handle if item must enter a value for returns defined in UDF property returnRequired=1
                        string forceReturn = DataAccess.GetSingleUDF("returnRequired", item.Product.ExtraPropertiesAsString);
                        _detail.ReturnRequired = !string.IsNullOrEmpty(forceReturn) && forceReturn == "1" ? true : false;

                        // handle if item must enter a value for next delivery defined in UDF property nextDeliveryRequired=1
                        if (_projection != null && !_order.AsPresale)
                        {
                            string dailyDelivery = DataAccess.GetSingleUDF("nextDeliveryRequired", item.Product.ExtraPropertiesAsString);
                            _detail.NextDeliveryRequired = !string.IsNullOrEmpty(dailyDelivery) && dailyDelivery == "1" ? true : false;
                        }

                        // handle if item must enter a value for invoice defined in UDF property invoiceRequired=1
                        string invoiceRequired = DataAccess.GetSingleUDF("invoiceRequired", item.Product.ExtraPropertiesAsString);
                        _detail.InvoiceRequired = !string.IsNullOrEmpty(invoiceRequired) && invoiceRequired == "1" ? true : false;

                        _details.Add(_detail);
                    }

                    // ordered
                    _detail.Ordered = item.CreateLineBasedOnOrderDetail();
                }
            }
        }

        // Builds entries from the client's history, newest first. When
        // Config.DaysOfProjectionInTemplate is positive, only entries after now minus that many
        // days count, e.g. 30 keeps the last 30 days. With no history at all,
        // FillFromExternalInvoice runs instead and nothing else happens.
        void FillList()
        {
            List<OrderHistory> historyItems = null;
            if (Config.DaysOfProjectionInTemplate > 0)
            {
                DateTime fromDate = DateTime.Now.AddDays(-Config.DaysOfProjectionInTemplate);
                historyItems = OrderHistory.History.Where(x => x.ClientId == _order.Client.ClientId && x.When > fromDate).OrderByDescending(x => x.When).ToList();
            }
            else
            {
                historyItems = OrderHistory.History.Where(x => x.ClientId == _order.Client.ClientId).OrderByDescending(x => x.When).ToList();
            }

            if (historyItems.Count == 0)
            {
                FillFromExternalInvoice();
                return;
            }

            var products = Product.GetProductVisibleToClient(_order.Client);

            foreach (var item in historyItems)
            {
                // skip if it is not visible to the client

                if (!products.Contains(item.Product))
                    continue;


                // Because the history is sorted newest first, the first entry seen for a product
                // creates its line and later, older entries for the same product are skipped.
                var _detail = _details.FirstOrDefault(x => x.Product.ProductId == item.ProductId);
                if (_detail == null)
                {
                    // The product is looked up again by id; entries whose product cannot be found,
                    // or that are related products, are left out.
                    var product = Product.Find(item.ProductId, false);

                    // skip related product
                    if (product == null || product.IsRelatedProduct)
                        continue;


                    _detail = new LineStruct { Product = product };
                    _detail.Sold = CreateLine(product, false, false, false);
                    _detail.Returns = CreateLine(product, true, false, false);
                    _detail.Damaged = CreateLine(product, true, true, false);
                    _detail.Counted = CreateLine(product, true, true, true);
                    _detail.Ordered = CreateLine(product, false, false, false);

                    // Previous is the newest New_Qty, converted to float.
                    _detail.Previous = Convert.ToSingle(item.New_Qty);

                    string forceCount = DataAccess.GetSingleUDF("countRequired", product.ExtraPropertiesAsString);
                    _detail.CountRequired = !string.IsNullOrEmpty(forceCount) && forceCount == "1" ? true : false;

                    // handle if item must enter a value for dumps defined in UDF property dumpRequired=1
                    string forceDump = DataAccess.GetSingleUDF("dumpRequired", product.ExtraPropertiesAsString);
                    _detail.DumpRequired = !string.IsNullOrEmpty(forceDump) && forceDump == "1" ? true : false;

                    // handle if item must enter a value for returns defined in UDF property returnRequired=1
                    string forceReturn = DataAccess.GetSingleUDF("returnRequired", product.ExtraPropertiesAsString);
                    _detail.ReturnRequired = !string.IsNullOrEmpty(forceReturn) && forceReturn == "1" ? true : false;

                    // handle if item must enter a value for next delivery defined in UDF property nextDeliveryRequired=1
                    if(_projection != null && !_order.AsPresale)
                    {
                        string dailyDelivery = DataAccess.GetSingleUDF("nextDeliveryRequired", product.ExtraPropertiesAsString);
                        _detail.NextDeliveryRequired = !string.IsNullOrEmpty(dailyDelivery) && dailyDelivery == "1" ? true : false;
                    }

                    // handle if item must enter a value for invoice defined in UDF property invoiceRequired=1
                    string invoiceRequired = DataAccess.GetSingleUDF("invoiceRequired", product.ExtraPropertiesAsString);
                    _detail.InvoiceRequired = !string.IsNullOrEmpty(invoiceRequired) && invoiceRequired == "1" ? true : false;

                    _details.Add(_detail);
                }
            }
        }
    }
}
