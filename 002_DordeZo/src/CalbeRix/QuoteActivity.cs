/*
 * Shows a saved quote with its lines and totals, and lets the user reship it, void it or turn it
 * into an invoice. OnCreate reads an order id from the intent, finds the matching order in
 * Order.Orders, binds the views through InitializeActivity and fills the list and summary. Reship
 * and void flag the order finished and save it, close the matching route stop with the last known
 * location, and then recheck the buttons against order.Locked(). Creating an invoice copies the
 * quote into a new batch and trims each line to on-hand stock unless going below zero is allowed,
 * then opens BatchActivity and finishes. OnStart and the back key add and remove an ActivityState
 * entry, keyed by the class's full name, that holds the order id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.Locations;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;
using DrameTia;

namespace CalbeRix
{
    /// <summary>
    /// SingleTop reuses an instance already on top of the task, and the intent filter lets the
    /// screen be started by the "elmetro.quote" action in the default category.
    /// </summary>
    [Activity(Label = "@string/quoteLabel", MainLauncher = false, LaunchMode = LaunchMode.SingleTop), IntentFilter(new string[] { "elmetro.quote" }, Categories = new string[] { "android.intent.category.DEFAULT" })]
    public class QuoteActivity : ElmetroActivity
    {
        // Extra key used both to read the order id in OnCreate and to store it in the saved
        // ActivityState in OnStart.
        const string orderIdIntent = "orderId";

        Button createInvoiceButton;
        Button reshipButton;
        Button voidButton;

        TextView clientName;
        TextView linesTV;
        TextView qtySoldTV;
        TextView subtotalTV;
        TextView taxTV;
        TextView discountTV;
        TextView totalTV;
        ListView listView;

        // The quote being shown; stays null when the id is not found, which OnStart checks before
        // recording state.
        Order order;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            InitializeActivity();

            // The id defaults to 0 when the extra is absent; going through ToString lets both
            // numeric and string extras convert, while a non-numeric string throws
            // FormatException.
            int orderId = 0;
            if (Intent.Extras != null && Intent.Extras.Get(orderIdIntent) != null)
            {
                orderId = System.Convert.ToInt32(Intent.Extras.Get(orderIdIntent).ToString());
            }

            // Only orders already loaded in Order.Orders can be found, and the first one with a
            // matching id wins.
            order = Order.Orders.FirstOrDefault(x => x.OrderId == orderId);
            if (order == null)
            {
                var str = "Not found order in Order Template";
                Logger.CreateLog(str);
                GoBackToMainActivity();
                // Returning right after navigating away keeps the code below from dereferencing a
                // null order.
                return;
            }

            clientName.Text = order.Client.ClientName;

            // The discount line is hidden only when the client uses neither an order discount nor
            // per-line discounts; Invisible keeps its layout space.
            if (!order.Client.UseDiscount && !order.Client.UseDiscountPerLine)
            {
                discountTV.Visibility = ViewStates.Invisible;
            }

            // The adapter gets a snapshot made by ToList, so lines added to order.Details later do
            // not appear without a new adapter.
            listView.Adapter = new ListAdapter(this, order.Details.ToList(), order);
            // All three actions are enabled or disabled together from order.Locked(); each action
            // repeats this after changing the order.
            createInvoiceButton.Enabled = reshipButton.Enabled = voidButton.Enabled = !order.Locked();

            UpdateUI();
        }

        void InitializeActivity()
        {
            // The layout must be set before the FindViewById lookups below, or they would find no
            // views.
            SetContentView(Resource.Layout.Quote);

            createInvoiceButton = FindViewById<Button>(Resource.Id.createInvoiceButton);
            reshipButton = FindViewById<Button>(Resource.Id.reshipButton);
            voidButton = FindViewById<Button>(Resource.Id.voidButton);
            clientName = FindViewById<TextView>(Resource.Id.clientName);
            linesTV = FindViewById<TextView>(Resource.Id.linesTV);
            qtySoldTV = FindViewById<TextView>(Resource.Id.qtySoldTV);
            subtotalTV = FindViewById<TextView>(Resource.Id.subtotalTV);
            taxTV = FindViewById<TextView>(Resource.Id.taxTV);
            discountTV = FindViewById<TextView>(Resource.Id.discountTV);
            totalTV = FindViewById<TextView>(Resource.Id.totalTV);
            listView = FindViewById<ListView>(Resource.Id.listView);
                
            createInvoiceButton.Click += CreateInvoiceButton_Click;
            voidButton.Click += VoidButton_Click;
            reshipButton.Click += ReshipButton_Click;
        }

        void ReshipButton_Click(object sender, EventArgs e)
        {
            // The quote is changed only in the positive callback; the negative one does nothing.
            this.DisplayDialog(GetString(Resource.String.confirm), "Are you sure you want to reship this quote?", false, GetString(Resource.String.dialog_yes), GetString(Resource.String.dialog_no), (b, c) => 
            {
                // When a reship date must be chosen, all changes wait for the picker's DateSet
                // callback, and the return below stops the immediate path from also running.
                if (Config.SelectReshipDate)
                {
                    var today = DateTime.Today;
                    var diag = new DatePickerDialogFragment(this, today);
                    diag.DateSet += (p, r) =>
                    {
                        // The picked date arrives as the sender argument and is cast back to
                        // DateTime.
                        var date = (DateTime)p;
                        // This path also records ReshipDate and sets Modified, which the immediate
                        // path below does not.
                        order.EndDate = DateTime.Now;
                        order.ReshipDate = date;
                        order.Reshipped = true;
                        order.Finished = true;
                        order.Modified = true;
                        order.Save();

                        // The route stop for this order is matched by UniqueId and closed with the
                        // current time and the last known coordinates.
                        var route = RouteEx.Routes.FirstOrDefault(x => x.Order != null && x.Order.UniqueId == order.UniqueId);
                        if (route != null)
                        {
                            route.Closed = true;
                            route.When = DateTime.Now;
                            route.Latitude = DataAccess.LastLatitude;
                            route.Longitude = DataAccess.LastLongitude;
                            RouteEx.Save();
                        }

                        createInvoiceButton.Enabled = reshipButton.Enabled = voidButton.Enabled = !order.Locked();
                    };
                    diag.Show(FragmentManager, null);

                    return;
                }

                // Without date selection the quote is reshipped at once, leaving ReshipDate and
                // Modified unchanged.
                order.EndDate = DateTime.Now;
                order.Reshipped = true;
                order.Finished = true;
                order.Save();

                var route4 = RouteEx.Routes.FirstOrDefault(x => x.Order != null && x.Order.UniqueId == order.UniqueId);
                if (route4 != null)
                {
                    route4.Closed = true;
                    route4.When = DateTime.Now;
                    route4.Latitude = DataAccess.LastLatitude;
                    route4.Longitude = DataAccess.LastLongitude;
                    RouteEx.Save();
                }

                createInvoiceButton.Enabled = reshipButton.Enabled = voidButton.Enabled = !order.Locked();
            }, (b, c) => 
            {
                return;
            });
        }

        void VoidButton_Click(object sender, EventArgs e)
        {
            this.DisplayDialog(GetString(Resource.String.confirm), "Are you sure you want to void this quote?", false, GetString(Resource.String.dialog_yes),  GetString(Resource.String.dialog_no), (b, c) => 
            {
                // Every line's price and expected price are zeroed before saving, so totals
                // computed for the voided quote come out as zero.
                foreach (var item in order.Details)
                {
                    item.Price = 0;
                    item.ExpectedPrice = 0;
                } 

                order.EndDate = DateTime.Now;
                order.Voided = true;
                order.Finished = true;
                order.Modified = true;
                order.Save();

                var route = RouteEx.Routes.FirstOrDefault(x => x.Order != null && x.Order.UniqueId == order.UniqueId);
                if (route != null)
                {
                    route.Closed = true;
                    route.When = DateTime.Now;
                    route.Latitude = DataAccess.LastLatitude;
                    route.Longitude = DataAccess.LastLongitude;
                    RouteEx.Save();
                }

                createInvoiceButton.Enabled = reshipButton.Enabled = voidButton.Enabled = !order.Locked();
            }, (b, c) => 
            {
                return;
            });
        }

        void CreateInvoiceButton_Click(object sender, EventArgs e)
        {
            // Any non-voided order whose QuoteId points at this quote counts as an existing
            // invoice, so a quote can be invoiced again only after its invoice is voided.
            var order2 = Order.Orders.FirstOrDefault(x => x.QuoteId == order.OrderId && !x.Voided);
            if (order2 != null)
            {
                this.DisplayDialog(GetString(Resource.String.warning), "This estimate has already been invoiced. The invoice number is " + order2.PrintedOrderId);
                return;
            }

            // A new batch is created and saved first so that its Id exists when the invoice is
            // attached to it.
            Batch batch = new Batch(order.Client);
            batch.ClockedIn = DateTime.Now;
            batch.Client = order.Client;
            batch.Save();

            // The copy becomes a regular order linked back through QuoteId, which is the link the
            // duplicate check above looks for.
            Order order3 = order.GetOrderCopy();
            order3.BatchId = batch.Id;
            order3.IsQuote = false;
            order3.OrderType = OrderType.Order;
            order3.QuoteId = this.order.OrderId;
            order3.Comments = "Invoice from Quote#: " + this.order.PrintedOrderId;

            // copy inventory.
            foreach (var od in order.Details)
            {
                OrderDetail orderDetail = od.GetOrderDetailCopy();

                // if UseLot then we set the Qty=0 in the new order.
                if (orderDetail.Product.UseLot)
                    orderDetail.Qty = 0;

                // qtyCalc is expressed in inventory units: weight for products sold and stocked by
                // weight, then multiplied by the unit's conversion, so 3 cases at 12 per case need
                // 36.
                var qtyCalc = orderDetail.Qty;

                if (orderDetail.Product.SoldByWeight && orderDetail.Product.InventoryByWeight)
                    qtyCalc = orderDetail.Weight;

                if (orderDetail.UnitOfMeasure != null)
                    qtyCalc *= orderDetail.UnitOfMeasure.Conversion;
                
                var inventory = orderDetail.Product.GetInventory(false, orderDetail.Lot, true);
                // When stock is short and negative stock is not allowed, the line is cut to what
                // is on hand: 36 needed with 24 on hand at 12 per case gives qtyCalc 24, then 2
                // cases, and Qty becomes 2.
                if (inventory < qtyCalc && !Config.CanGoBelow0)
                {
                    qtyCalc = inventory;
                    // Negative on-hand stock is clamped to 0 so no line gets a negative quantity.
                    if (qtyCalc < 0)
                        qtyCalc = 0;

                    // calculate the Qty based on the UoM
                    if (qtyCalc > 0 && orderDetail.UnitOfMeasure != null)
                        qtyCalc /= orderDetail.UnitOfMeasure.Conversion;

                    Logger.CreateLog(String.Format("Not enough inventory for Product={0} in the order={1} (Inventory={2}, Qty={3}, NewQty={4}, Lot={5})",
                        orderDetail.Product.Name, this.order.OrderId, inventory, orderDetail.Qty, qtyCalc, orderDetail.Lot));
                    orderDetail.Qty = qtyCalc;
                }

                // Inventory is updated with a factor of -1 only for positive quantities, yet every
                // line is flagged Substracted and added to the invoice, including lines cut to
                // zero.
                if (qtyCalc > 0)
                    order3.UpdateInventory(orderDetail, -1);
                orderDetail.Substracted = true;
                order3.AddDetail(orderDetail);
            }

            order3.Save();

            // BatchActivity receives the batch id and the id of the new invoice.
            var intent = new Intent(this, typeof(BatchActivity));
            intent.PutExtra("BatchId", batch.Id);
            intent.PutExtra("GoToOrderIntent", order3.OrderId);

            // Only delivery quotes are voided and closed once invoiced; other quotes stay as they
            // are.
            if (order.IsDelivery)
            {
                order.EndDate = DateTime.Now;
                order.Finished = order.Modified = order.Voided = true;
                order.Save();

                var route = RouteEx.Routes.FirstOrDefault(x => x.Order != null && x.Order.UniqueId == order.UniqueId);
                if (route != null)
                {
                    route.Closed = true;
                    route.When = DateTime.Now;
                    route.Latitude = DataAccess.LastLatitude;
                    route.Longitude = DataAccess.LastLongitude;
                    RouteEx.Save();
                }
            }

            StartActivity(intent);

            // The saved state is removed before finishing so this quote is not restored later.
            var state = ActivityState.GetState(GetType().FullName);
            if (state != null)
                ActivityState.RemoveState(state);

            Finish();
        }

        // Fills the summary rows; any exception is passed to TrackError instead of being thrown.
        protected void UpdateUI()
        {
            try
            {
                var details = order.Details;

                linesTV.Text = GetString(Resource.String.Quote_LinesCount) + details.Count.ToString(CultureInfo.CurrentCulture);

                // mixUom turns true when two lines have different units, or a line without a unit
                // follows one that has a unit; [case, none] sets it, while [none, case] leaves it
                // false.
                bool mixUom = false;
                UnitOfMeasure uom = null;
                foreach (var item in details)
                {
                    if (item.UnitOfMeasure == null && uom != null)
                    {
                        mixUom = true;
                        break;
                    }

                    if (item.UnitOfMeasure != null && uom == null)
                        uom = item.UnitOfMeasure;

                    if (item.UnitOfMeasure != null && uom != null && item.UnitOfMeasure.Id != uom.Id)
                    {
                        mixUom = true;
                        break;
                    }
                }

                // The sold quantity is shown only when the units agree, leaving out credit lines
                // and lines that SkipDetailQty excludes for this order.
                if (!mixUom)
                {
                    float totalQty = 0;
                    foreach (var item in details)
                    {
                        if (!item.IsCredit && !item.SkipDetailQty(this.order))
                            totalQty += item.Qty;
                    }

                    qtySoldTV.Text = GetString(Resource.String.Quote_QtySold) + totalQty.ToString(CultureInfo.CurrentCulture);
                }
                else
                {
                    qtySoldTV.Visibility = ViewStates.Invisible;
                }

                // Amounts are formatted as currency in the current culture.
                subtotalTV.Text = GetString(Resource.String.Quote_Subtotal) + order.CalculateItemCost().ToString("C", CultureInfo.CurrentCulture);
                discountTV.Text = GetString(Resource.String.Quote_Discount) + order.CalculateDiscount().ToString("C", CultureInfo.CurrentCulture);
                taxTV.Text = GetString(Resource.String.Quote_Tax) + order.CalculateTax().ToString("C", CultureInfo.CurrentCulture);
                totalTV.Text = GetString(Resource.String.Quote_Total) + order.OrderTotalCost().ToString("C", CultureInfo.CurrentCulture);
            }
            catch (System.Exception exc)
            {
                TrackError(exc);
            }
        }

        // The state entry is created only when none exists for this activity type, so an existing
        // entry keeps the order id it already holds.
        protected override void OnStart()
        {
            base.OnStart();

            if (order == null)
                return;

            var state = ActivityState.GetState(GetType().FullName);

            if (state == null)
            {
                state = new ActivityState();
                state.ActivityType = GetType().FullName;
                state.State[orderIdIntent] = order.OrderId.ToString();
                ActivityState.AddState(state);
            }
        }

        protected override void OnResume()
        {
            base.OnResume();
            LoadNextActivity();
        }

        public override bool OnKeyDown(Keycode keyCode, KeyEvent e)
        {
            // The event is recorded for every key that reaches this handler, before the key is
            // checked.
            RecordGAEvent("back button");

            // Back clears the saved state and finishes, consuming the key; any other key goes to
            // the base handler.
            if (keyCode == Keycode.Back)
            {
                var state = ActivityState.GetState(GetType().FullName);
                if (state != null)
                    ActivityState.RemoveState(state);

                Finish();
                return true;
            }

            return base.OnKeyDown(keyCode, e); ;
        }

        // Read-only rows for the quote lines; no row can be edited.
        private class ListAdapter : ElmeTroTemplateAdapter
        {
            protected QuoteActivity activity;
            public List<OrderDetail> Lines { get; set; }
            public Order Order { get; set; }

            public ListAdapter(QuoteActivity context, List<OrderDetail> productWithInventoryList, Order order)
            {
                Lines = productWithInventoryList;
                this.activity = context;
                Order = order;
            }

            public override int Count
            {
                get
                {
                    return this.Lines.Count;
                }
            }

            public override Java.Lang.Object GetItem(int position)
            {
                // Rows are taken straight from Lines by position in GetView, not through GetItem.
                return null;
            }

            public override long GetItemId(int position)
            {
                return position;
            }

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
                int res = Resource.Layout.OrderRowMinimum;

                // A recycled row is reused when given, so text, visibility and colors are reset
                // for every row.
                View view = convertView ?? this.activity.LayoutInflater.Inflate(res, parent, false);

                TextView name = (TextView)view.FindViewById(Resource.Id.nameTv);
                TextView sku = view.FindViewById<TextView>(Resource.Id.skuTV);
                TextView lot = view.FindViewById<TextView>(Resource.Id.lotTV);
                TextView price = view.FindViewById<TextView>(Resource.Id.priceTextView);
                TextView returnTV = view.FindViewById<TextView>(Resource.Id.returnTV);
                TextView inventory = view.FindViewById<TextView>(Resource.Id.inventoryTV);
                TextView originalOrdered = view.FindViewById<TextView>(Resource.Id.originalQtyOrderedTv);

                TextView unitsFree = view.FindViewById<TextView>(Resource.Id.unitsFreeTv);
                TextView unitsOrdered = view.FindViewById<TextView>(Resource.Id.unitsOrderedTV);

                Button qtyButton = view.FindViewById<Button>(Resource.Id.qtyButton);
                TextView comments = view.FindViewById<TextView>(Resource.Id.commentsTV);

                if (Config.HidePriceInTransaction)
                    price.Visibility = ViewStates.Gone;

                if (Config.HideProdOnHand)
                    inventory.Visibility = ViewStates.Invisible;

                var pp = Lines[position];
                var inv = this.GetCurrentInventory(pp);

                name.Text = pp.Product.Name;
                sku.Text = pp.UnitOfMeasure != null ? this.activity.GetString(Resource.String.UOM) + pp.UnitOfMeasure.Name : "";
                lot.Text = !String.IsNullOrEmpty(pp.Lot) ? this.activity.GetString(Resource.String.LOT) + pp.Lot : "";
                // Credit lines show a negated price.
                price.Text = this.activity.GetString(Resource.String.Price) + (pp.IsCredit ? pp.Price * -1 : pp.Price).ToString("C");
                // Credit lines read Damaged or Return depending on the Damaged flag, and other
                // lines get empty text.
                returnTV.Text = pp.IsCredit ? pp.Damaged ? this.activity.GetString(Resource.String.Damaged) : this.activity.GetString(Resource.String.Return) : "";
                inventory.Text = this.activity.GetString(Resource.String.Inv) + inv.ToString();
                originalOrdered.Text = "Org. Qty=" + pp.Ordered.ToString();

                unitsFree.Text = "";
                unitsOrdered.Text = "";

                qtyButton.Text = pp.Qty.ToString();

                // Comments are hidden first so a recycled row does not keep the previous line's
                // comment.
                comments.Visibility = ViewStates.Invisible;
                if (!String.IsNullOrEmpty(pp.Comments))
                {
                    comments.Visibility = ViewStates.Visible;
                    comments.Text = "Comment:" + pp.Comments;
                }

                price.SetTextColor(Color.Black);
                name.SetTextColor(Config.ElmetroBlueColor);
                // Stock at or below zero is red, credit lines are orange, and the rest use the
                // app's blue.
                if (inv <= 0)
                    inventory.SetTextColor(Color.Red);
                else if (pp.IsCredit)
                    inventory.SetTextColor(Color.Orange);
                else
                    inventory.SetTextColor(Config.ElmetroBlueColor);

                // The quantity button only displays the value here.
                qtyButton.Enabled = false;

                return view;
            }

            /// <summary>
            /// Converts base-unit stock into the line's unit and rounds it to Config.Round
            /// decimals, so 30 units at 12 per case show as 2.5.
            /// </summary>
            protected double GetCurrentInventory(OrderDetail line)
            {
                var inventory = line.Product.CurrentInventory;
                if (line.UnitOfMeasure != null)
                    inventory /= line.UnitOfMeasure.Conversion;

                return Math.Round(inventory, Config.Round);
            }
        }
    }
}
