/*
 * Shows an order's products as editable rows, each with price, on-hand stock, last-order history
 * and a quantity button. OnCreate reads the "orderId" extra, finds that order in Order.Orders and
 * builds its first rows from the order details whose quantity is zero. RefreshList replaces that
 * set with rows rebuilt from the client's product history, each priced and converted to its unit
 * of measure, then hands the new list to the nested adapter. The adapter reads the activity's
 * order, isDelivery, asPresale and currentPosition through its activity reference, and stores a
 * holder object on every row. Its dialogs (reasons, discounts, free item, delivery scan) change
 * lines or details and then redraw the list, either by a full rebuild or by a plain refresh.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Collections.Generic;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Widget;
using DrameTia;
using Android.Views;
using Android.Text;
using Android.Graphics;
using Java.Lang;
using CalbeRix;

namespace DordeZo.Activities
{
    /// <summary>
    /// SingleTop means Android reuses an instance already at the top of the task for a new launch,
    /// instead of stacking a second copy.
    /// </summary>
    [Activity(Label = "@string/nonScannedItemsString", MainLauncher = false, LaunchMode = Android.Content.PM.LaunchMode.SingleTop)]
    public class NonScannedProductsActivity : Activity
    {
        /// <summary>
        /// The order on screen, set in OnCreate. The adapter reads it as activity.order for the
        /// presale checks and the discount math.
        /// </summary>
        Order order;
        /// <summary>
        /// Row models. PrepareList_New swaps in a new List object, so the adapter only sees a
        /// rebuild after its Lines property is set again, which RefreshList does.
        /// </summary>
        List<OdLine> lines = new List<OdLine>();
        private ListAdapter adapter;
        private ListView listView;

        /// <summary>
        /// Index of the highlighted row, or -1 for none. GetView paints that row with
        /// Config.BlueColor only when Config.DeliveryScanning is off.
        /// </summary>
        int currentPosition = -1;

        /// <summary>
        /// True when RouteEx lists this order. GetView uses it, together with
        /// Config.DeliveryScanning, to colour the quantity button by scan status.
        /// </summary>
        bool isDelivery;
        /// <summary>
        /// Copied from the order once at creation. GetCurrentInventory uses it to choose warehouse
        /// stock (presale) or current stock.
        /// </summary>
        bool asPresale;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // The layout must be set before InitializeActivity looks up listView, and listView
            // must exist before AssignAdapter binds to it.
            SetContentView(Resource.Layout.noninventory_view);
            InitializeActivity();

            // Stays 0 when the extra is missing. Otherwise the extra is converted through its
            // string form, so an int or a numeric string both work: "42" becomes 42.
            int orderId = 0;
            if (Intent.Extras != null && Intent.Extras.Get("orderId") != null)
            {
                orderId = Convert.ToInt32(Intent.Extras.Get("orderId").ToString());
            }
            order = Order.Orders.Where(x => x.OrderId == orderId).FirstOrDefault();

            isDelivery = RouteEx.ContainsOrder(order.OrderId);
            asPresale = order.AsPresale;

            // Only details with Qty 0 become the first rows. For example, details with quantities
            // 0, 3 and 0 give two rows.
            var detailsWithNoQty = order.Details.Where(x => x.Qty == 0).ToList();
            foreach (var od in detailsWithNoQty)
            {
                lines.Add(od.CreateLineBasedOnOrderDetail());
            }

            // The adapter holds this same list instance. Order is set separately because the
            // constructor takes only the lines.
            adapter = new ListAdapter(this, lines);
            adapter.Order = order;
            AssignAdapter();
        }

        void InitializeActivity()
        {
            listView = FindViewById<ListView>(Resource.Id.listView1);
            // AfterDescendants together with ItemsCanFocus let the buttons inside a row take focus
            // and clicks, so the row does not absorb them.
            listView.DescendantFocusability = DescendantFocusability.AfterDescendants;
            listView.ItemsCanFocus = true;
        }

        void AssignAdapter()
        {
            listView.Adapter = adapter;
        }

        /// <summary>
        /// The list is rebuilt first and then reassigned, because PrepareList_New creates a new
        /// list object. The notify step is skipped while the activity is finishing.
        /// </summary>
        public void RefreshList()
        {
            PrepareList();
            adapter.Lines = lines;
            if (!IsFinishing)
                adapter.NotifyDataSetChanged();
        }

        void PrepareList()
        {
            PrepareList_New();
        }

        /// <summary>
        /// Builds one OdLine per product key in the client's history dictionary. Each line gets its
        /// price, unit of measure and average sale.
        /// </summary>
        void PrepareList_New()
        {
            lines = new List<OdLine>();

            // History is loaded once and cached on the client. Later rebuilds reuse it, including
            // any placeholder entries this method adds to it.
            if (order.Client.ClientProductHistory == null)
            {
                order.Client.ClientProductHistory = InvoiceDetail.GetProductHistoryDictionary(order.Client, true);
            }

            var list = order.Client.ClientProductHistory;

            // With this setting, each product that has positive inventory, a nonzero category and
            // no history entry gets a placeholder entry, so it shows as a row as well. The product
            // source is the client's category list if CategoryId > 0, and every product otherwise.
            if (Config.PopulateTemplateAuthProd)
            {
                IEnumerable<Product> productList;
                if (order.Client.CategoryId > 0)
                {
                    productList = ClientCategoryProducts.Find(order.Client.CategoryId).Products;
                }
                else
                {
                    productList = Product.Products;
                }

                foreach (Product p in productList)
                {
                    if (p.GetInventory(order.AsPresale, true) <= 0)
                        continue;

                    if (p.CategoryId == 0)
                        continue;

                    // Presence is tested by ProductId, not by reference, so a different Product
                    // instance with the same id counts as already present.
                    var pres = list.Keys.FirstOrDefault(x => x.ProductId == p.ProductId);
                    if (pres == null)
                    {
                        list.Add(p, new List<InvoiceDetail>());
                        // The placeholder is dated DateTime.MaxValue, so after the newest-first
                        // sort below it comes first in History and becomes that line's lastDetail.
                        list[p].Add(new InvoiceDetail
                        {
                            ClientId = order.Client.ClientId,
                            Date = DateTime.MaxValue,
                            ProductId = p.ProductId
                        });
                    }
                }
            }

            // Left null, meaning no filter, when the client has no category. Otherwise only
            // products in the client's category list become rows.
            List<int> categoryProducts = null;
            if (order.Client.CategoryId != 0)
                categoryProducts = ClientCategoryProducts.Find(order.Client.CategoryId).Products.Select(x => x.ProductId).ToList();

            foreach (var item in list)
            {
                Product p = item.Key;
                if (p == null)
                    continue;

                if (categoryProducts != null)
                {
                    if (!categoryProducts.Contains(p.ProductId))
                        continue;
                }

                OdLine line = new OdLine();
                line.Product = p;
                // Newest first, so FirstOrDefault further down returns the most recent invoice
                // detail.
                line.History = item.Value.OrderByDescending(x => x.Date).ToList();
                // ExpectedPrice keeps the computed price in the base unit. Price switches to the
                // client's special price when Offer reports one.
                double price = Product.GetPriceForProduct(line.Product, order, false, false, true);
                line.ExpectedPrice = price;
                double maxPrice = 0;
                if (Offer.ProductHasSpecialPriceForClient(line.Product, order.Client, out maxPrice))
                {
                    line.Price = maxPrice;
                    line.IsPriceFromSpecial = true;
                }
                else
                {
                    line.Price = price;
                    line.IsPriceFromSpecial = false;
                }

                var lastDetail = line.History.FirstOrDefault();

                // For products in a UoM family, Price is scaled by the unit's conversion. For
                // example, a base price of 2.50 with conversion 12 gives 30.00. With
                // Config.UseLastUoM and a last detail whose unit id is > 0, that unit is used,
                // with no fallback to the default if it is missing. Otherwise the family's default
                // unit is used. When no unit is found, the code logs it and Price stays in base
                // units with no UoM set.
                if (!string.IsNullOrEmpty(line.Product.UoMFamily))
                {
                    if (Config.UseLastUoM && lastDetail != null && lastDetail.UnitOfMeasureId > 0)
                    {
                        var u = UnitOfMeasure.List.FirstOrDefault(x => x.Id == lastDetail.UnitOfMeasureId);
                        if (u != null)
                        {
                            line.Price = line.Price * u.Conversion;
                            line.UoM = u;
                        }
                        else
                        {
                            Logger.CreateLog("bad data, last detail with uomid=" + lastDetail.UnitOfMeasureId + " and UoM not found");
                        }
                    }
                    else
                    {
                        UnitOfMeasure u = UnitOfMeasure.List.FirstOrDefault(x => x.FamilyId == line.Product.UoMFamily && x.IsDefault);
                        if (u != null)
                        {
                            line.Price = line.Price * u.Conversion;
                            line.UoM = u;
                        }
                        else
                        {
                            Logger.CreateLog("bad data, UOM without default");
                        }
                    }
                }

                // A client average of -1 means none is available. The fallback is the mean of the
                // history quantities: 4, 6 and 5 give 5. An empty history gives 0.
                line.AvgSale = order.Client.Average(line.Product.ProductId);
                if (line.AvgSale == -1)
                {
                    if (line.History.Count > 0)
                        line.AvgSale = line.History.Sum(x => x.Quantity) / line.History.Count;
                    else
                        line.AvgSale = 0;
                }

                // Prices are zeroed after all pricing steps, so hidden-price setups show zero
                // amounts no matter how a price was derived.
                if (Config.HidePriceInTransaction)
                {
                    line.Price = 0;
                    line.ExpectedPrice = 0;
                    line.PreviousOrderedPrice = 0;
                }
                lines.Add(line);
            }
        }

        /// <summary>
        /// Draws the rows from Lines and hosts the row dialogs. Order must be set before GetView
        /// runs, because each row reads Order.IsDelivery.
        /// </summary>
        private class ListAdapter : ElmeTroTemplateAdapter
        {

            /// <summary>
            /// Back-reference used for inflating views, reading strings and reading the activity's
            /// shared fields.
            /// </summary>
            protected NonScannedProductsActivity activity;
            public List<OdLine> Lines { get; set; }
            public Order Order { get; set; }

            public ListAdapter(NonScannedProductsActivity context, List<OdLine> productWithInventoryList)
            {
                Lines = productWithInventoryList;
                activity = context;
            }

            public override int Count
            {
                get { return Lines.Count; }
            }

            /// <summary>
            /// No item object is exposed. Rows reach their data by position through Lines and
            /// through the holder stored in each view's Tag.
            /// </summary>
            public override Java.Lang.Object GetItem(int position)
            {
                return null;
            }

            public override long GetItemId(int position)
            {
                return position;
            }

            /// <summary>
            /// The layout depends only on Order.IsDelivery, which is the same for every row, so one
            /// view type is enough for recycling.
            /// </summary>
            public override int ViewTypeCount
            {
                get
                {
                    return 1;
                }
            }

            public override int GetItemViewType(int position)
            {
                return 0;
            }

            public override View GetView(int position, View convertView, ViewGroup parent)
            {
                Android.Graphics.Color orange = new Android.Graphics.Color(255, 140, 0);

                // Click handlers are attached only to freshly inflated views. Recycled rows keep
                // their earlier subscriptions, which avoids duplicates.
                bool newOne = convertView == null;

                int resource = 0;

                // Delivery orders use the delivery-edit row layout. Every other order falls
                // through to the plain edit layout.
                if (Order.IsDelivery)
                    resource = Resource.Layout.order_detail_itemwithnorderdeliveryedit;

                if (resource == 0)
                    resource = Resource.Layout.order_detail_itemwithnorderedit;


                View view = convertView ?? activity.LayoutInflater.Inflate(resource, parent, false);

                TextView name = view.FindViewById<TextView>(Resource.Id.productNameTextView);
                TextView dateWithQty = view.FindViewById<TextView>(Resource.Id.dateWithQty);
                // Some layouts lack this view, which is why every use below checks it for null.
                TextView dateTextViewWithqty = view.FindViewById<TextView>(Resource.Id.dateTextViewWithqty);
                TextView date = view.FindViewById<TextView>(Resource.Id.dateTextView);
                TextView priceLast = view.FindViewById<TextView>(Resource.Id.priceLastTextView);
                TextView priceExpected = view.FindViewById<TextView>(Resource.Id.priceExpectedTextView);

                TextView onhand = view.FindViewById<TextView>(Resource.Id.OnHandTextView);

                TextView lot = view.FindViewById<TextView>(Resource.Id.lot);

                LinearLayout price = view.FindViewById<LinearLayout>(Resource.Id.LinearLayout3);
                LinearLayout qty = view.FindViewById<LinearLayout>(Resource.Id.LinearLayout4);

                TextView uomTextView = view.FindViewById<TextView>(Resource.Id.uomTextView);

                LinearLayout lotAndUoM = view.FindViewById<LinearLayout>(Resource.Id.lotAndUoM);

                if (Config.HidePriceInTransaction)
                {
                    date.Visibility = ViewStates.Gone;
                    priceExpected.Visibility = ViewStates.Gone;
                }

                if (Config.HideProdOnHand)
                {
                    // Invisible keeps the view's space in the row, unlike the Gone used for the
                    // hidden price fields.
                    onhand.Visibility = ViewStates.Invisible;
                }

                OdLine line = Lines[position];

                // The detail's unit is written first, and line.UoM overwrites it when set, so the
                // line's own unit wins when both exist.
                if (line.OrderDetail != null && line.OrderDetail.UnitOfMeasure != null)
                {
                    uomTextView.SetTextColor(orange);

                    uomTextView.Text = activity.GetString(Resource.String.Uom) + line.OrderDetail.UnitOfMeasure.Name;
                }
                else
                {
                    uomTextView.Text = string.Empty;
                }
                
                if (line.UoM != null)
                {
                    uomTextView.SetTextColor(orange);
                    uomTextView.Text = activity.GetString(Resource.String.Uom) + line.UoM.Name;
                }

                Button ordered = view.FindViewById<Button>(Resource.Id.OrderedTextView);

                // The same holder goes on the button and on the row, so a handler can find the
                // line and its views from either sender.
                var t = new T
                {
                    Line = line,
                    Ordered = ordered,
                    OnHand = onhand,
                    InitialQty = dateWithQty,
                    Position = position,
                    FreeItem = line.FreeItem
                };
                ordered.Tag = t;
                view.Tag = t;

                AssignEvents(newOne, view, ordered);

                name.Text = line.Product.Name;

                if (line.OrderDetail != null && !string.IsNullOrEmpty(line.OrderDetail.Lot))
                {
                    lot.Text = activity.GetString(Resource.String.Lot) + line.OrderDetail.Lot;
                }
                else
                {
                    lot.Text = string.Empty;
                }

                // On-hand is expressed in the line's unit and rounded. Zero or negative stock is
                // shown in red.
                double currentInventory = GetCurrentInventory(line);

                onhand.Text = activity.GetString(Resource.String.OnHand) + currentInventory.ToString();

                if (currentInventory <= 0)
                    onhand.SetTextColor(Color.Red);
                else
                    onhand.SetTextColor(new Color(1, 124, 186));

                // New products have no previous order, so the history fields are blanked. Other
                // rows show the last order's date, quantity with unit, price and per-week figure.
                if (line.NewProduct)
                {
                    dateWithQty.Text = string.Empty;
                    if (dateTextViewWithqty != null)
                        dateTextViewWithqty.Text = string.Empty;
                    date.Text = string.Empty;
                    priceLast.Text = string.Empty;
                }
                else
                {
                    dateWithQty.Text = activity.GetString(Resource.String.Date) + line.PreviousOrderedDate;

                    string uomname = line.PreviousUnitOfMeasure != null ? " " + line.PreviousUnitOfMeasure.Name : string.Empty;

                    if (dateTextViewWithqty != null)
                        dateTextViewWithqty.Text = activity.GetString(Resource.String.Qty) + line.PreviousOrderedQty.ToString(CultureInfo.CurrentCulture) + uomname;

                    date.Text = activity.GetString(Resource.String.Price) + line.PreviousOrderedPrice.ToString("C", CultureInfo.CurrentCulture);
                    // The PerWeek check below rewrites this text when PerWeek > 0, and hides the
                    // view otherwise.
                    priceLast.Text = activity.GetString(Resource.String.per_week) + line.PerWeek.ToString(CultureInfo.CurrentCulture);
                }

                // Credit lines show a negated price: a Price of 4 displays as the current
                // culture's currency for -4.
                if (line.OrderDetail != null && line.OrderDetail.IsCredit)
                    priceExpected.Text = activity.GetString(Resource.String.Expected) + (line.Price * -1).ToString("C", CultureInfo.CurrentCulture);
                else
                    priceExpected.Text = activity.GetString(Resource.String.Expected) + line.Price.ToString("C", CultureInfo.CurrentCulture);


                // Green marks a special client price. The credit branch further down replaces it
                // with orange.
                if (line.IsPriceFromSpecial)
                    priceExpected.SetTextColor(Color.Green);
                else
                    priceExpected.SetTextColor(new Color(1, 124, 186));


                // Weight-sold products show the detail's weight and others its quantity. "+" marks
                // a row with no order detail yet.
                if (line.OrderDetail != null)
                {
                    if (line.Product.SoldByWeight)
                        ordered.Text = line.OrderDetail.Weight.ToString(CultureInfo.CurrentCulture);
                    else
                        ordered.Text = line.OrderDetail.Qty.ToString(CultureInfo.CurrentCulture);
                }
                else
                {
                    ordered.Text = "+";
                }

                if (line.PerWeek > 0)
                {
                    priceLast.Text = activity.GetString(Resource.String.AvgPerWeekSale) + line.PerWeek.ToString(CultureInfo.CurrentCulture);
                    priceLast.Visibility = ViewStates.Visible;
                }
                else
                {
                    priceLast.Visibility = ViewStates.Invisible;
                }


                Order theOrder = activity.order;

                // On credit lines, the quantity text is replaced by the damaged or not-damaged
                // status.
                if (line.OrderDetail != null && line.OrderDetail.IsCredit)
                {
                    if (dateTextViewWithqty != null)
                        dateTextViewWithqty.Text = line.OrderDetail.Damaged ? activity.GetString(Resource.String.damaged) : activity.GetString(Resource.String.not_damaged);
                }

                dateWithQty.SetTextColor(new Color(1, 124, 186));
                // Layouts without the second history view show the ordered amount here instead, in
                // red when Ordered differs from Qty.
                if (dateTextViewWithqty == null)
                {
                    if (line.OrderDetail != null)
                    {
                        dateWithQty.Text = activity.GetString(Resource.String.Ordered) + line.OrderDetail.Ordered;
                        if (line.OrderDetail.Ordered != line.OrderDetail.Qty)
                        {
                            dateWithQty.SetTextColor(Color.Red);
                        }
                    }
                }


                // The lot/UoM strip collapses when both texts are empty, so rows without either
                // take no extra height.
                lotAndUoM.Visibility = uomTextView.Text.Length > 0 || lot.Text.Length > 0 ? ViewStates.Visible : ViewStates.Gone;

                // Credit rows turn every text orange. The other branch sets blue but leaves
                // priceExpected and onhand alone, so their green or red from above stays.
                if (line.OrderDetail != null && line.OrderDetail.IsCredit)
                {
                    Color c = orange;
                    if (name != null)
                        name.SetTextColor(c);
                    if (dateWithQty != null)
                        dateWithQty.SetTextColor(c);
                    if (dateTextViewWithqty != null)
                        dateTextViewWithqty.SetTextColor(c);
                    if (date != null)
                        date.SetTextColor(c);
                    if (priceLast != null)
                        priceLast.SetTextColor(c);
                    if (priceExpected != null)
                        priceExpected.SetTextColor(c);
                    if (onhand != null)
                        onhand.SetTextColor(c);
                }
                else
                {
                    Color cc = new Color(1, 124, 186);
                    if (name != null)
                        name.SetTextColor(cc);
                    if (dateWithQty != null)
                        dateWithQty.SetTextColor(cc);
                    if (dateTextViewWithqty != null)
                        dateTextViewWithqty.SetTextColor(cc);
                    if (date != null)
                        date.SetTextColor(cc);
                    if (priceLast != null)
                        priceLast.SetTextColor(cc);
                }

                // When delivery scanning is on for a delivery, the button shows the scan state
                // (green for checked, gray otherwise). With scanning off, only the row background
                // marks currentPosition. Scanning on for a non-delivery order sets neither colour.
                if (Config.DeliveryScanning && activity.isDelivery)
                {
                    if (line.OrderDetail != null && line.OrderDetail.DeliveryScanningChecked)
                        ordered.SetBackgroundColor(Color.ForestGreen);
                    else
                        ordered.SetBackgroundColor(Color.LightGray);
                }
                else if (!Config.DeliveryScanning)
                {
                    if (activity.currentPosition != -1 && activity.currentPosition == position)
                    {
                        view.SetBackgroundColor(Config.BlueColor);
                    }
                    else
                    {
                        view.SetBackgroundColor(Color.White);
                    }
                }

                // Presale weight-sold lines show units on the button and an estimated weight below
                // it: product weight 2.5 times Qty 4 shows 10.
                if (line.Product.SoldByWeight && theOrder.AsPresale && line.OrderDetail != null)
                {
                    double newWeight = line.OrderDetail.Product.Weight * line.OrderDetail.Qty;
                    ordered.Text = line.OrderDetail.Qty.ToString();
                    priceLast.Text = activity.GetString(Resource.String.Weight) + newWeight.ToString();
                    priceLast.Visibility = ViewStates.Visible;
                }

                // An offer line is locked when another detail is its free item, or when its own
                // price is negative.
                if (line.OrderDetail != null && line.OrderDetail.FromOffer)
                {
                    if (theOrder.Details.FirstOrDefault(x => x.OfferDetFreeItem == line.OrderDetail.OrderDetailId) != null || line.OrderDetail.Price < 0)
                        ordered.Enabled = false;
                }
                
                return view;
            }

            /// <summary>
            /// Presale orders count warehouse stock and others current stock. The total is divided
            /// by the unit's conversion and rounded to Config.Round places: 30 with conversion 12
            /// gives 2.5.
            /// </summary>
            protected double GetCurrentInventory(OdLine line)
            {
                double result =  activity.asPresale ? line.Product.CurrentWarehouseInventory : line.Product.CurrentInventory;

                if (line.UoM != null)
                {
                    result = result / line.UoM.Conversion;
                }

                return System.Math.Round(result, Config.Round);
            }

            /// <summary>
            /// Virtual so derived adapters can wire their own behaviour. The base handlers below do
            /// nothing.
            /// </summary>
            protected virtual void AssignEvents(bool newOne, View view, Button b)
            {
                if (newOne)
                {
                    view.Click += CellClickedHandler;
                    b.Click += QtyButtonHandleClick;
                }
            }

            public virtual void CellClickedHandler(object sender, System.EventArgs e)
            {
            }

            protected virtual void QtyButtonHandleClick(object sender, System.EventArgs e)
            {
            }

            /// <summary>
            /// Shows the Dump reasons as a single-choice list. The closure variable which stays -1
            /// until a row is picked, so pressing yes with no pick changes nothing. A pick stores
            /// the reason Id in the sender button's Tag and puts its description in the button
            /// text.
            /// </summary>
            void SelectCreditDumpReason(object sender, EventArgs e)
            {
                // get the reasons
                var reasons = Reason.GetReasonsByType(ReasonType.Dump);

                var reasonsDescs = reasons.Select(x => x.Description).ToList();

                AlertDialog.Builder builder = new AlertDialog.Builder(activity);
                builder.SetTitle(activity.GetString(Resource.String.select_a_reason));
                int which = -1;
                builder.SetSingleChoiceItems(reasonsDescs.ToArray(), which, (sender1, e1) =>
                {
                    which = e1.Which;
                });

                builder.SetPositiveButton(activity.GetString(Resource.String.yes), (sender1, e1) =>
                {
                    if (which != -1)
                    {
                        Button b = sender as Button;
                        b.Tag = reasons[which].Id;
                        b.Text = reasons[which].Description;
                    }
                });
                builder.SetNegativeButton(activity.GetString(Resource.String.no), (s1, e1) =>
                {

                });
                builder.SetCancelable(true);
                var dialog = builder.Create();
                dialog.Show();
            }

            /// <summary>
            /// Same flow as the dump-reason picker, but it lists Return reasons.
            /// </summary>
            void SelectCreditReturnReason(object sender, EventArgs e)
            {
                // get the reasons
                var reasons = Reason.GetReasonsByType(ReasonType.Return);

                var reasonsDescs = reasons.Select(x => x.Description).ToList();

                AlertDialog.Builder builder = new AlertDialog.Builder(activity);
                builder.SetTitle(activity.GetString(Resource.String.select_a_reason));
                int which = -1;
                builder.SetSingleChoiceItems(reasonsDescs.ToArray(), which, (sender1, e1) =>
                {
                    which = e1.Which;
                });

                builder.SetPositiveButton(activity.GetString(Resource.String.yes), (sender1, e1) =>
                {
                    if (which != -1)
                    {
                        Button b = sender as Button;
                        b.Tag = reasons[which].Id;
                        b.Text = reasons[which].Description;
                    }
                });
                builder.SetNegativeButton(activity.GetString(Resource.String.no), (s1, e1) =>
                {

                });
                builder.SetCancelable(true);
                var dialog = builder.Create();
                dialog.Show();
            }

            /// <summary>
            /// Sender is a CheckBox whose Tag is a T1. Checked: uses the previous ordered price,
            /// locks the price field and unchecks PriceCB. Unchecked: Price if positive, else
            /// ExpectedPrice, and the field is unlocked. With a unit spinner, the checked case
            /// converts the previous price, while the unchecked case converts ExpectedPrice:
            /// ExpectedPrice 1.5 with conversion 6 gives 9. If no unit matches the spinner name and
            /// family, First throws and the catch logs it.
            /// </summary>
            void UseLastSoldPriceClicked(object sender, System.EventArgs e)
            {
                try
                {
                    var checkbox = sender as CheckBox;
                    var tag = checkbox.Tag as T1;

                    double priceValue = 0.0;
                    if (checkbox.Checked)
                    {
                        priceValue = tag.Line.PreviousOrderedPrice;
                        tag.PriceET.Enabled = false;
                        if (tag.PriceCB != null)
                            tag.PriceCB.Checked = false;
                    }
                    else
                    {
                        priceValue = tag.Line.Price > 0 ? tag.Line.Price : tag.Line.ExpectedPrice;
                        tag.PriceET.Enabled = true;
                    }

                    if (tag.UoM != null)
                    {
                        string selectedUnit = tag.UoM.SelectedItem.ToString();

                        UnitOfMeasure u = null;

                        u = UnitOfMeasure.List.First(x => x.Name == selectedUnit && x.FamilyId == tag.Line.Product.UoMFamily);
                        double conv = System.Math.Round(((checkbox.Checked ? priceValue : tag.Line.ExpectedPrice) * u.Conversion), Config.Round);

                        tag.PriceET.Text = conv.ToString();
                    }
                    else
                    {
                        tag.PriceET.Text = priceValue.ToString();
                    }
                }
                catch (System.Exception ex)
                {
                    Logger.CreateLog(ex);
                }
            }

            /// <summary>
            /// Same flow as the other reason pickers, but it lists No_Delivery reasons.
            /// </summary>
            void SelectNoDeliveryReason(object sender, EventArgs e)
            {
                // get the reasons
                var reasons = Reason.GetReasonsByType(ReasonType.No_Delivery);

                var reasonsDescs = reasons.Select(x => x.Description).ToList();

                AlertDialog.Builder builder = new AlertDialog.Builder(activity);
                builder.SetTitle(activity.GetString(Resource.String.select_a_reason));
                int which = -1;
                builder.SetSingleChoiceItems(reasonsDescs.ToArray(), which, (sender1, e1) =>
                {
                    which = e1.Which;
                });

                builder.SetPositiveButton(activity.GetString(Resource.String.yes), (sender1, e1) =>
                {
                    if (which != -1)
                    {
                        Button b = sender as Button;
                        b.Tag = reasons[which].Id;
                        b.Text = reasons[which].Description;
                    }
                });
                builder.SetNegativeButton(activity.GetString(Resource.String.no), (s1, e1) =>
                {

                });
                builder.SetCancelable(true);
                var dialog = builder.Create();
                dialog.Show();
            }

            /// <summary>
            /// The sender TextView's Tag must hold the OdLine. The dialog edits that line's
            /// discount either as a percentage or as a fixed amount.
            /// </summary>
            private void DiscountLink_Click(object sender, EventArgs e)
            {
                var line = (sender as TextView).Tag as OdLine;

                AlertDialog.Builder discDialog = new AlertDialog.Builder(activity);
                discDialog.SetTitle(line.Product.Name);
                LayoutInflater layoutInflater = LayoutInflater.From(activity);
                View dialogView = layoutInflater.Inflate(Resource.Layout.UpdateDiscount, null);

                var percentage = dialogView.FindViewById<RadioButton>(Resource.Id.percentage);
                var percentageQty = dialogView.FindViewById<EditText>(Resource.Id.percentageQty);
                var percentageAmount = dialogView.FindViewById<TextView>(Resource.Id.percentageAmount);
                var amount = dialogView.FindViewById<RadioButton>(Resource.Id.amount);
                var amountQty = dialogView.FindViewById<EditText>(Resource.Id.amountQty);

                if (Config.HidePriceInTransaction)
                {
                    percentageAmount.Visibility = ViewStates.Gone;
                    amount.Visibility = ViewStates.Gone;
                }

                // Enables the field for the checked mode. In percentage mode it computes a
                // preview: quantity is weight for weight-sold lines (Qty times product weight in
                // presale, line.Weight otherwise), and value = Price × qty × percent / 100. Price
                // 2, qty 10, 15% gives 3.00.
                Action action = () =>
                {
                    if (percentage.Checked)
                    {
                        amountQty.Enabled = false;
                        percentageQty.Enabled = true;
                        percentageAmount.Visibility = ViewStates.Invisible;

                        double newPer = 0;
                        double.TryParse(percentageQty.Text, out newPer);
                        double qty = line.Qty;

                        if (line.Product.SoldByWeight)
                        {
                            if (activity.order.AsPresale)
                            {
                                qty *= line.Product.Weight;
                            }
                            else
                            {
                                qty = line.Weight;
                            }
                        }

                        double extPrice = line.Price * qty;

                        double value = extPrice * newPer / 100;

                        percentageAmount.Text = value.ToString("C");
                    }
                    else if (amount.Checked)
                    {
                        amountQty.Enabled = true;
                        percentageQty.Enabled = false;
                        percentageAmount.Visibility = ViewStates.Invisible;
                    }
                    else
                    {
                        amountQty.Enabled = false;
                        percentageQty.Enabled = false;
                        percentageAmount.Visibility = ViewStates.Invisible;
                    }
                };

                // Recomputes the preview on each keystroke. Here a Qty of 0 counts as 1, so Price
                // 2 at 10% previews 0.20. Text that does not parse counts as 0%.
                percentageQty.TextChanged += (b, c) =>
                {
                    double newPer = 0;
                    double.TryParse(percentageQty.Text, out newPer);
                    double qty = line.Qty == 0 ? 1 : line.Qty;

                    if (line.Product.SoldByWeight)
                    {
                        if (activity.order.AsPresale)
                        {
                            qty *= line.Product.Weight;
                        }
                        else
                        {
                            qty = line.Weight;
                        }
                    }

                    double extPrice = line.Price * qty;

                    double value = extPrice * newPer / 100;

                    percentageAmount.Text = value.ToString("C");
                };

                // Each radio click sets the other radio to the opposite state, then reruns action
                // to update the fields.
                percentage.Click += (b, c) =>
                {
                    amount.Checked = !percentage.Checked;

                    action();
                };

                amount.Click += (b, c) =>
                {
                    percentage.Checked = !amount.Checked;
                    action();
                };

                // Preloads the stored discount. Percentages are stored as fractions and shown
                // times 100, so 0.15 shows as 15.
                if (line.Discount > 0)
                {
                    if (line.DiscountType == DiscountType.Amount)
                    {
                        amount.Checked = true;
                        amountQty.Text = line.Discount.ToString();
                    }
                    else
                    {
                        percentage.Checked = true;
                        percentageQty.Text = (line.Discount * 100).ToString();
                    }
                }

                action();

                discDialog.SetView(dialogView);

                // Percent text is divided by 100 back to a fraction, and amounts are stored as
                // entered. Unparseable input stores 0. The link text is then reformatted with the
                // applied value.
                discDialog.SetPositiveButton(activity.GetString(Resource.String.apply), (sender1, e1) =>
                {
                    string value = "";

                    if (percentage.Checked)
                    {
                        line.DiscountType = DiscountType.Percent;
                        double newPer = 0;
                        double.TryParse(percentageQty.Text, out newPer);
                        line.Discount = newPer / 100;

                        value = percentageQty.Text + "%";
                    }
                    else
                    {
                        line.DiscountType = DiscountType.Amount;
                        double newAmount = 0;
                        double.TryParse(amountQty.Text, out newAmount);
                        line.Discount = newAmount;

                        value = newAmount.ToString("C");
                    }

                    (sender as TextView).Text = string.Format(activity.GetString(Resource.String.pre_discount), value);

                });
                discDialog.SetNegativeButton(activity.GetString(Resource.String.no), (sender1, e1) =>
                {
                });
                discDialog.SetCancelable(false);
                var dialog = discDialog.Create();
                dialog.Show();

                dialog.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);
            }

            /// <summary>
            /// Returns 0 when the client has no per-line discounts or the discount is 0, and the
            /// flat value for Amount. For Percent it returns Price × qty × fraction, with
            /// weight-sold qty as in the dialog: price 3, Qty 4, 0.1 gives 1.2.
            /// </summary>
            private double CalculateDiscount(OrderDetail od)
            {
                if (!activity.order.Client.UseDiscountPerLine)
                    return 0;

                if (od.Discount == 0)
                    return 0;

                if (od.DiscountType == DiscountType.Amount)
                    return od.Discount;

                double qty = od.Qty;

                if (od.Product.SoldByWeight)
                {
                    if (activity.order.AsPresale)
                    {
                        qty *= od.Product.Weight;
                    }
                    else
                    {
                        qty = od.Weight;
                    }
                }

                double extPrice = od.Price * qty;

                return extPrice * od.Discount;
            }

            /// <summary>
            /// Checked: the price becomes 0 and is locked, and PriceCB is unchecked. Unchecked: the
            /// price is restored and unlocked. With a unit spinner the restore uses ExpectedPrice
            /// times the unit conversion, rounded. Lookup errors are logged by the catch.
            /// </summary>
            protected void FreeItemClicked(object sender, System.EventArgs e)
            {
                try
                {
                    var checkbox = sender as CheckBox;
                    var tag = checkbox.Tag as T1;

                    if (checkbox.Checked)
                    {
                        tag.PriceET.Text = 0.ToString();
                        tag.PriceET.Enabled = false;
                        if (tag.PriceCB != null)
                            tag.PriceCB.Checked = false;
                    }
                    else
                    {
                        double priceValue = tag.Line.Price > 0 ? tag.Line.Price : tag.Line.ExpectedPrice;
                        if (tag.UoM != null)
                        {
                            string selectedUnit = tag.UoM.SelectedItem.ToString();

                            UnitOfMeasure u = null;

                            u = UnitOfMeasure.List.First(x => x.Name == selectedUnit && x.FamilyId == tag.Line.Product.UoMFamily);
                            double conv = System.Math.Round((tag.Line.ExpectedPrice * u.Conversion), Config.Round);

                            tag.PriceET.Text = conv.ToString();
                        }
                        else
                        {
                            tag.PriceET.Text = priceValue.ToString();
                        }
                        tag.PriceET.Enabled = true;
                    }
                }
                catch (System.Exception ex)
                {
                    Logger.CreateLog(ex);
                }
            }

            /// <summary>
            /// Updates on-hand and ordered text through the holder's views. InitialQty turns red
            /// when Ordered exceeds Qty outside presale. reBind rebuilds the whole list through
            /// RefreshList; otherwise it only notifies the adapter. An ObjectDisposedException from
            /// views that are already gone is logged.
            /// </summary>
            void UpdateUi(T index, bool reBind)
            {
                try
                {

                    index.OnHand.Text = activity.GetString(Resource.String.OnHand) + GetCurrentInventory(index.Line).ToString(CultureInfo.CurrentCulture);
                    if (index.Line.OrderDetail != null)
                    {
                        if (index.Line.Product.SoldByWeight)
                            index.Ordered.Text = index.Line.OrderDetail.Weight.ToString(CultureInfo.CurrentCulture);
                        else
                            index.Ordered.Text = index.Line.OrderDetail.Qty.ToString(CultureInfo.CurrentCulture);
                    }
                    else
                    {
                        index.Ordered.Text = "+";
                    }

                    if (GetCurrentInventory(index.Line) <= 0)
                        index.OnHand.SetTextColor(Color.Red);
                    else
                        index.OnHand.SetTextColor(new Color(1, 124, 186));

                    if (index.Line.OrderDetail != null)
                    {
                        if (index.Line.OrderDetail.Ordered > index.Line.OrderDetail.Qty && !activity.order.AsPresale)
                        {
                            index.InitialQty.SetTextColor(Color.Red);
                        }
                        else
                        {
                            index.InitialQty.SetTextColor(new Color(1, 124, 186));
                        }
                    }

                    if (reBind)
                        activity.RefreshList();
                    else
                        NotifyDataSetChanged();
                }
                catch (ObjectDisposedException ex)
                {
                    Logger.CreateLog(ex);
                }
            }

            /// <summary>
            /// Confirms one delivery detail. With "scanning not needed" ticked, the detail's
            /// quantity is added back through UpdateInventory, or through UpdateWarehouseInventory
            /// in presale when CheckInventoryInPreSale is set, and then Qty is set to 0. Otherwise
            /// the entry must be exactly 4 characters and match the end of the product's UPC, or an
            /// error shows and nothing is saved. Success marks the detail scanned, saves and
            /// rebuilds the list.
            /// </summary>
            protected void VisitDetail(OrderDetail detail)
            {
                AlertDialog.Builder builder1 = new AlertDialog.Builder(activity);
                LinearLayout linearLayout = new LinearLayout(activity);
                linearLayout.Orientation = Orientation.Vertical;
                EditText edit1 = new EditText(activity);
                CheckBox checkBox = new CheckBox(activity);
                TextView help = new TextView(activity);
                builder1.SetMessage("");
                builder1.SetTitle(detail.Product.Name);
                edit1.InputType = InputTypes.ClassNumber;
                edit1.SetSelectAllOnFocus(true);
                edit1.Hint = activity.GetString(Resource.String.last4ofupc);
                checkBox.Text = activity.GetString(Resource.String.scanning_not_needed);

                if (detail.DeliveryScanningChecked)
                {
                    checkBox.Checked = true;
                }

                linearLayout.AddView(edit1);
                linearLayout.AddView(checkBox);
                linearLayout.AddView(help);
                builder1.SetView(linearLayout);
                builder1.SetPositiveButton(activity.GetString(Resource.String.yes), (sender1, e1) =>
                {
                    if (checkBox.Checked)
                    {
                        float conv = 1;
                        if (detail.UnitOfMeasure != null)
                            conv = detail.UnitOfMeasure.Conversion;

                        if (!activity.order.AsPresale)
                        {
                            detail.Product.UpdateInventory(detail.Qty, detail.UnitOfMeasure);
                        }
                        else
                        {
                            if (Config.CheckInventoryInPreSale)
                                detail.Product.UpdateWarehouseInventory(detail.Qty, detail.UnitOfMeasure);
                        }

                        detail.Qty = 0;
                    }
                    else
                    {
                        string text = edit1.Text;
                        if (text.Length != 4)
                        {
                            activity.DisplayDialog(activity.GetString(Resource.String.error), activity.GetString(Resource.String.enterlast4ofupc));
                            return;
                        }

                        if (!detail.Product.Upc.EndsWith(text))
                        {
                            activity.DisplayDialog(activity.GetString(Resource.String.error), activity.GetString(Resource.String.UPCDoNotMatch));
                            return;
                        }
                    }

                    detail.DeliveryScanningChecked = true;
                    Order.Save();
                    activity.RefreshList();
                });
                builder1.SetNegativeButton(activity.GetString(Resource.String.no), (sender1, e1) =>
                {
                });
                builder1.SetCancelable(false);
                AlertDialog dialog1 = builder1.Create();
                dialog1.Show();

                dialog1.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);
            }

            /// <summary>
            /// Row holder stored in view and button Tags, linking a row's views to its OdLine and
            /// position.
            /// </summary>
            protected class T : Java.Lang.Object
            {
                public OdLine Line { get; set; }
                public TextView OnHand { get; set; }
                public TextView InitialQty { get; set; }
                public Button Ordered { get; set; }
                public int Position { get; set; }
                public bool FreeItem { get; set; }
            }

            /// <summary>
            /// Holder read by the price checkbox handlers: the price field, the line, an optional
            /// unit spinner and the other price checkbox to clear.
            /// </summary>
            class T1 : Java.Lang.Object
            {
                public EditText PriceET { get; set; }

                public OdLine Line { get; set; }

                public Spinner UoM { get; set; }

                public bool UpdatePrice { get; set; }

                public CheckBox PriceCB { get; set; }
            }
        }
    }
}
