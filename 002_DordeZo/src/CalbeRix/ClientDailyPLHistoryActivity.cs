/*
 * Shows the par-level history of one product for one client and, when configured, lets the user
 * edit the matching daily par-level line of an order on the same screen. OnCreate reads product,
 * client, department, order and a pipe-separated line string from the intent extras, rebuilds the
 * DailyParLevelLine with CreateLine, then filters ParLevelHistory.Histories newest-first and binds
 * it to the list through the nested adapter. The new-par, counted, sold and credit buttons open
 * dialogs whose handlers change the par level and the order's sold, return and dump details,
 * adjust inventory, save the order and refresh the button captions. Done, or Back when editing is
 * enabled, returns to ClientDailyParLevelActivity with the line serialized back into the intent.
 * InitializeActivity has to run before CreateLine, because CreateLine writes into the views that
 * InitializeActivity looks up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.Icu.Text;
using Android.Icu.Util;
using Android.Locations;
using Android.OS;
using Android.Runtime;
using Android.Text;
using Android.Views;
using Android.Widget;
using GpsTracking.Utils;
using DrameTia;

namespace CalbeRix
{
    /// <summary>
    /// Other code can start this screen by the intent action named in the filter, and SingleTask
    /// launch mode keeps at most one instance in its task.
    /// </summary>
    [Activity (Label = "Par Level History", MainLauncher = false, LaunchMode = LaunchMode.SingleTask)]
    [IntentFilter(new[] { "elmetro.dailyparLevelHistory" }, Categories = new[] { "android.intent.category.DEFAULT" })]
    public class ClientDailyPLHistoryActivity : ElmetroActivity
    {
        // These extra keys are also the keys that OnStart writes into the saved ActivityState, so
        // the two stay in step.
        public const string productIdIntent = "productIdIntent";
        public const string clientIdIntent = "clientIdIntent";
        public const string lineStringIntent = "lineStringIntent";
        public const string orderIdIntent = "orderIdIntent";
        public const string departmentIdIntent = "departmentIdIntent";

        // Holds the rows shown in the list after the client, product, department and count filters
        // in OnCreate have been applied, newest first.
        List<ParLevelHistory> history = new List<ParLevelHistory>();

        TextView productName;
        TextView clientName;
        TextView averageSale;
        TextView dayOfWeekLabel;
        ListView historyList;
        Button doneButton;
        Button prodDetailsButton;
        int prodId;
        int clientId;
        // An empty string means no department filter is applied to the history.
        string departmentId;

        LinearLayout editableLayout;
        TextView cellOnHad;
        TextView cellPrice;
        TextView cellOldPrice;
        TextView oldParLabel;
        TextView newParLabel;
        TextView creditlabel;
        TextView soldFrom;
        TextView oldParButton;
        Button newParButton;
        Button countedButton;
        Button soldButton;
        Button creditButton;

        // The order whose details back the editable line; it stays null when the order id extra is
        // missing or matches no order.
        Order order;
        // Stays null when no line string was passed; every edit handler and
        // GoBackToClientDailyPLActivity dereference it.
        DailyParLevelLine line;

        // Gives each history row a fixed-layout cell, reading the rows from its own copy of the
        // list.
        class ListAdapter : BaseAdapter
        {
            protected ClientDailyPLHistoryActivity activity;

            public List<ParLevelHistory> Lines { get; set; }

            public ListAdapter(ClientDailyPLHistoryActivity context,
                List<ParLevelHistory> productWithInventoryList)
            {
                // The list is copied, so later reassignments of the activity's history field do
                // not change what this adapter shows.
                Lines = new List<ParLevelHistory>(productWithInventoryList);
                activity = context;
            }

            public override int Count
            {
                get { return Lines.Count; }
            }

            /// <summary>
            /// GetView reads rows from Lines by position, so no Java object is built per item here.
            /// </summary>
            public override Java.Lang.Object GetItem(int position)
            {
                return null;
            }

            public override long GetItemId(int position)
            {
                return position;
            }

            public override int ViewTypeCount => 1;

            public override int GetItemViewType(int position)
            {
                return 0;
            }

            /// <summary>
            /// Fills one history cell with the day name and date, old and new par, counted, sold
            /// and credit values of the row at this position.
            /// </summary>
            public override View GetView(int position, View convertView, ViewGroup parent)
            {
                int cellLayout = 0;

                cellLayout = Resource.Layout.ClientDailyPLHistoryCell;


                // A recycled convertView is reused when available; every text field is set below,
                // so a reused row keeps no value from its earlier position.
                View view = convertView ?? activity.LayoutInflater.Inflate(cellLayout, parent, false);

                var item = Lines[position];

                var dateTextView = view.FindViewById<TextView>(Resource.Id.date);
                var oldParTextView = view.FindViewById<TextView>(Resource.Id.oldPar);
                var newParTextView = view.FindViewById<TextView>(Resource.Id.newPar);
                var countedTextView = view.FindViewById<TextView>(Resource.Id.counted);
                var soldTextView = view.FindViewById<TextView>(Resource.Id.sold);
                var creditTextView = view.FindViewById<TextView>(Resource.Id.credits);

                // The stored integer is cast to System.DayOfWeek, so 1 prints as Monday, followed
                // by the date in the current culture's short format.
                dateTextView.Text = ((System.DayOfWeek)item.DayOfWeek).ToString() + ", " + item.Date.ToShortDateString();
                oldParTextView.Text = item.OldPar.ToString();
                newParTextView.Text = item.NewPar.ToString();
                countedTextView.Text = item.Counted.ToString();
                soldTextView.Text = item.Sold.ToString();
                creditTextView.Text = item.Credit.ToString();

                return view;
            }
        }

        // Reads the extras, validates client and product, rebuilds the editable line, then loads,
        // filters and shows the history with its average.
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // Create your application here
            InitializeActivity();

            // Ids default to zero when the extras are missing; Convert.ToInt32 throws if an extra
            // is present but not numeric text.
            prodId = 0;

            if (Intent.Extras != null)
            {
                if (Intent.Extras.Get(productIdIntent) != null)
                    this.prodId = Convert.ToInt32(Intent.Extras.Get(productIdIntent).ToString());
            }

            clientId = 0;

            if (Intent.Extras != null)
            {
                if (Intent.Extras.Get(clientIdIntent) != null)
                    this.clientId = Convert.ToInt32(Intent.Extras.Get(clientIdIntent).ToString());
            }

            // The department defaults to an empty string so the department filter below is
            // skipped.
            departmentId = "";

            if (Intent.Extras != null)
            {
                if (Intent.Extras.Get(departmentIdIntent) != null)
                    this.departmentId = Intent.Extras.Get(departmentIdIntent).ToString();
            }

            // With no matching client or product the screen logs the problem and leaves, and the
            // return stops the rest of OnCreate from running on null data.
            var client = Client.Find(this.clientId);

            if (client == null)
            {
                string msg = "Client not found";
                Logger.CreateLog (msg);
                GoBackToMainActivity();
                return;
            }

            var product = Product.Products.FirstOrDefault(x => x.ProductId == prodId);

            if (product == null)
            {
                string msg = "Product not found";
                Logger.CreateLog (msg);
                GoBackToMainActivity();
                return;
            }

            // The order id is read before CreateLine because CreateLine looks up the sold, return
            // and dump details inside this order.
            int orderid = 0;

            if (Intent.Extras != null)
            {
                if (Intent.Extras.Get(orderIdIntent) != null)
                    orderid = Convert.ToInt32(Intent.Extras.Get(orderIdIntent).ToString());
            }

            order = Order.Orders.FirstOrDefault(x => x.OrderId == orderid);

            string lineString = string.Empty;
            if (Intent.Extras != null)
            {
                if (Intent.Extras.Get(lineStringIntent) != null)
                {
                    lineString = Intent.Extras.Get(lineStringIntent).ToString();
                }
            }

            // CreateLine returns at once on an empty line string, leaving the editable fields at
            // their layout defaults and line null.
            CreateLine(lineString);

            // Sorting newest first here is what makes the Take below keep the most recent visits
            // rather than the oldest.
            history = ParLevelHistory.Histories
                .Where(x => x.Client.ClientId == clientId && x.Product.ProductId == this.prodId)
                .OrderByDescending(x => x.Date)
                .ToList();

            if (!string.IsNullOrEmpty(departmentId))
            {
                // The department filter runs on the already filtered list and sorts it again by
                // date, descending.
                history = history.Where(x => x.Department == departmentId).OrderByDescending(x => x.Date).ToList();
            }

            // Get only number of ParLevelHistory from config
            // 0 for all ParLevelHistory
            if (Config.ParLevelHistoryNumVisit > 0)
            {
                // With the setting at 5, only the five newest rows survive; at 0 or below all rows
                // are kept.
                history = history.Take(Config.ParLevelHistoryNumVisit).ToList();
            }

            productName.Text = product.Name;
            clientName.Text = client.ClientName;
            // The average is computed on the trimmed list, so it follows the same visit limit as
            // the rows shown.
            double avr = CalculateAverage(history);
            averageSale.Text = avr.ToString();

            historyList.Adapter = new ListAdapter(this, history);
        }


        // Adds OldPar minus Counted for each row whose OldPar is non-zero, but divides by the
        // count of all rows. For rows (10, 4), (0, 3) and (8, 8) the total is 6 + 0 = 6 and the
        // result is 6 / 3 = 2.0; an empty list returns 0.0 before any division.
        double CalculateAverage(List<ParLevelHistory> history)
        {
            if (history.Count == 0)
                return 0.0;

            double total = 0.0;

            foreach (var row in history)
            {
                // Rows with OldPar 0 add nothing, and a row counted above its old par adds a
                // negative amount, such as 5 - 7 = -2.
                if (row.OldPar != 0)
                    total += (row.OldPar-row.Counted);  
            }
            
            return Math.Round(total / history.Count, 2);
        }

        // Inflates the layout, caches every view, applies the configuration switches to their
        // visibility and wires all button handlers.
        void InitializeActivity()
        {
            SetContentView(Resource.Layout.ClientDailyPLHistory);

            productName = FindViewById<TextView>(Resource.Id.productName);
            clientName = FindViewById<TextView>(Resource.Id.clientName);
            averageSale = FindViewById<TextView>(Resource.Id.averageSale);
            dayOfWeekLabel = FindViewById<TextView>(Resource.Id.dayOfWeek);

            doneButton = FindViewById<Button>(Resource.Id.doneButton);
            prodDetailsButton = FindViewById<Button>(Resource.Id.prodDetailsButton);

            historyList = FindViewById<ListView>(Resource.Id.listView);

            // The average-sale text and its label appear only when AverageSaleInParLevel is on,
            // and the label is then retitled.
            if (!Config.AverageSaleInParLevel)
            {
                dayOfWeekLabel.Visibility = ViewStates.Gone;
                averageSale.Visibility = ViewStates.Gone;
            }
            else
            {
                dayOfWeekLabel.Visibility = ViewStates.Visible;
                averageSale.Visibility = ViewStates.Visible;

                dayOfWeekLabel.Text = "Seller rating: ";
            }

            // Checked after the block above, so hiding prices wins and removes the average even
            // when the previous block made it visible.
            if (Config.HidePriceInTransaction)
                averageSale.Visibility = ViewStates.Gone;

            editableLayout = FindViewById<LinearLayout>(Resource.Id.editableLayout);
            cellOnHad = FindViewById<TextView>(Resource.Id.cellOnHad);
            cellPrice = FindViewById<TextView>(Resource.Id.cellPrice);
            cellOldPrice = FindViewById<TextView>(Resource.Id.cellOldPrice);
            oldParLabel = FindViewById<TextView>(Resource.Id.oldParLabel);
            newParLabel = FindViewById<TextView>(Resource.Id.newParLabel);
            creditlabel = FindViewById<TextView>(Resource.Id.creditlabel);
            soldFrom = FindViewById<TextView>(Resource.Id.soldFrom);
            oldParButton = FindViewById<TextView>(Resource.Id.oldParButton);
            newParButton = FindViewById<Button>(Resource.Id.newParButton);
            countedButton = FindViewById<Button>(Resource.Id.countedButton);
            soldButton = FindViewById<Button>(Resource.Id.soldButton);
            creditButton = FindViewById<Button>(Resource.Id.creditButton);

            // With EditParInHistory off, only the Done button is hidden and editableLayout keeps
            // whatever visibility the layout gives it.
            if (Config.EditParInHistory)
            {
                editableLayout.Visibility = ViewStates.Visible;
                doneButton.Visibility = ViewStates.Visible;
            }   
            else
                doneButton.Visibility = ViewStates.Gone;

            oldParLabel.Text = GetString(Resource.String.oldpar);
            newParLabel.Text = GetString(Resource.String.newpar);
            creditlabel.Text = GetString(Resource.String.credit);

            // Handlers are attached once per inflation; they assume line and order are set, which
            // only happens when CreateLine ran on a non-empty string.
            newParButton.Click += NewParButton_Click;
            countedButton.Click += CountedButton_Click;
            soldButton.Click += SoldButton_Click;
            creditButton.Click += CreditButton_Click;
            prodDetailsButton.Click += ProdDetailsButton_Click;
            doneButton.Click += DoneButton_Click;
        }

        // Registers this screen's ids in ActivityState the first time it starts; an existing state
        // for this activity type is left as it is, so later ids do not overwrite it.
        protected override void OnStart()
        {
            base.OnStart();

            ActivityState state = ActivityState.GetState(this.GetType().FullName);

            if (state == null)
            {
                state = new ActivityState();
                state.ActivityType = this.GetType().FullName;
                state.State[productIdIntent] = prodId.ToString();
                state.State[clientIdIntent] = clientId.ToString();

                // Order and line are stored only when present, and the department id is not stored
                // at all.
                if (order != null)
                    state.State[orderIdIntent] = order.OrderId.ToString();

                if (line != null)
                    state.State[lineStringIntent] = line.ToString();

                ActivityState.AddState(state);
            }
        }

        protected override void OnResume()
        {
            base.OnResume();

            // LoadNextActivity runs on every resume, after the base class has resumed.
            LoadNextActivity();
        }

        // Back returns to the par-level screen when editing is enabled; otherwise it drops this
        // screen's saved state and lets the base class handle the key.
        public override bool OnKeyDown(Keycode keyCode, KeyEvent e)
        {
            RecordGAEvent("back button");
            if (keyCode == Keycode.Back)
            {
                if (Config.EditParInHistory)
                {
                    GoBackToClientDailyPLActivity();
                    // Returning true consumes Back, so the base class does not also close the
                    // activity.
                    return true;
                }
                else
                {
                    ActivityState state = ActivityState.GetState(this.GetType().FullName);

                    if (state != null)
                        ActivityState.RemoveState(state);
                }
            }

            return base.OnKeyDown(keyCode, e);
        }

        #region Editable

        // Parses the pipe-separated line string into a DailyParLevelLine and shows its values. It
        // reads fields 0 to 6 and 8 to 9: product id, sold, return and dump detail ids, par-level
        // id, original price, price and two list positions. For example fields 12, 34, 0, 0, 7,
        // 2.5, 2.5, ..., 3, 3 yield product 12, sold detail 34, no matching return or dump unless
        // a detail has id 0, par level 7 and price 2.5.
        void CreateLine(string s)
        {
            if (string.IsNullOrEmpty(s))
                return;

            string[] arr = s.Split('|');

            int productId = Convert.ToInt32(arr[0]);
            int soldId = Convert.ToInt32(arr[1]);
            int returnid = Convert.ToInt32(arr[2]);
            int dumpId = Convert.ToInt32(arr[3]);
            int parId = Convert.ToInt32(arr[4]);
            double originalProice = Convert.ToDouble(arr[5]);
            double price = Convert.ToDouble(arr[6]);
            int POS = Convert.ToInt32(arr[8]);
            int orginalPOS = Convert.ToInt32(arr[9]);

            line = new DailyParLevelLine();
            line.Product = Product.Find(productId, false);
            // These lookups need order to be set; an id that matches no detail leaves that part of
            // the line null, which the code below treats as no sold, return or dump.
            line.Sold = order.Details.FirstOrDefault(x => x.OrderDetailId == soldId);
            line.Return = order.Details.FirstOrDefault(x => x.OrderDetailId == returnid);
            line.Dump = order.Details.FirstOrDefault(x => x.OrderDetailId == dumpId);
            line.ParLevel = DrameTia.ClientDailyParLevel.List.FirstOrDefault(x => x.Id == parId);
            line.OriginalPrice = originalProice;
            line.Price = price;
            line.PositionInList = POS;
            line.OrginalPosInList = orginalPOS;

            // The derived sold quantity is shown only when averages are enabled and the par level
            // has been counted.
            if (Config.AverageSaleInParLevel && line.ParLevel.CountedFlag)
                soldFrom.Visibility = ViewStates.Visible;
            else
                soldFrom.Visibility = ViewStates.Gone;

            cellOnHad.Text = GetString(Resource.String.onhad) + line.Product.CurrentInventory;
            cellPrice.Text = GetString(Resource.String.pricecell) + line.OriginalPrice.ToString("C");

            oldParButton.Text = line.ParLevel.Qty.ToString();

            newParButton.Text = line.ParLevel.NewQty.ToString();
            countedButton.Text = line.ParLevel.Counted.ToString();
            soldButton.Text = "0";
            creditButton.Text = "0";

            // An uncounted par level shows "+" instead of its counted value.
            if (!line.ParLevel.CountedFlag)
                countedButton.Text = "+";

            // An existing sold detail replaces the default 0 and shows its own price instead of
            // the original price.
            if (line.Sold != null)
            {
                soldButton.Text = line.Sold.Qty.ToString();
                cellPrice.Text = GetString(Resource.String.pricecell) + line.Sold.Price.ToString("C");
            }

            // The credit caption is the return quantity plus the dump quantity, for example 2 + 1
            // = 3.
            float creditValue = 0;

            if (line.Return != null)
            {
                creditValue = line.Return.Qty;
            }

            if (line.Dump != null)
            {
                creditValue += line.Dump.Qty;
            }

            creditButton.Text = creditValue.ToString();

            // Derived from the old par minus the counted quantity and clamped at zero, so Qty 10
            // with Counted 12 shows 0.
            float sold = line.ParLevel.Qty - line.ParLevel.Counted;
            if (sold < 0)
                sold = 0;

            soldFrom.Text = GetString(Resource.String.soldqty) + sold.ToString();

            // A finished order locks all four edit buttons; otherwise only the counted button can
            // stay disabled.
            if (order.Finished)
            {
                newParButton.Enabled = countedButton.Enabled = soldButton.Enabled = creditButton.Enabled = false;
            }
            else
            {
                newParButton.Enabled = soldButton.Enabled = creditButton.Enabled = true;

                // A par level with a negative id can be counted only when AlwaysCountInPar is on.
                if (line.ParLevel.Id < 0 && !Config.AlwaysCountInPar)
                    countedButton.Enabled = false;
                else
                    countedButton.Enabled = true;
            }
        }

        // Creates or updates the detail linked to this detail through the product's relateditem
        // property. It returns true only when it adds a new related line; updating an existing
        // one, finding nothing to do, or the client turning related items off all return false. A
        // missing related product is logged and also returns false.
        protected bool AddEditRelatedItem(OrderDetail orderDetail)
        {
            bool enabled = true;

            if (order.Client.ExtraProperties != null)
            {
                // The client property key is compared case-insensitively, and a value of NO or 0
                // turns related items off for this order.
                var kvUseRelated = order.Client.ExtraProperties.FirstOrDefault(x => x.Item1.ToUpperInvariant() == "USERELATED");

                if (kvUseRelated != null)
                {
                    if (kvUseRelated.Item2.ToUpperInvariant() == "NO" || kvUseRelated.Item2.ToUpperInvariant() == "0")
                        enabled = false;
                }
            }

            // Products whose extra-property string is empty are skipped before their properties
            // are enumerated.
            if (enabled && orderDetail.Product.ExtraPropertiesAsString.Length > 0)
            {
                foreach (var kv in orderDetail.Product.ExtraProperties)
                {
                    if (kv.Item1.ToLowerInvariant() == "relateditem")
                    {
                        // A RelatedOrderDetail of 0 means no related line has been linked yet, so
                        // one is created; otherwise the linked one is updated below.
                        if (orderDetail.RelatedOrderDetail == 0)
                        {
                            Product product = Product.Find(Convert.ToInt32(kv.Item2), true);
                            if (product == null)
                            {
                                Logger.CreateLog("Related item of product " + Convert.ToInt32(kv.Item2) + " was not found");
                                return false;
                            }


                            // The related line copies the quantity and credit flag of its source
                            // line, and is priced at the related product's PriceLevel0.
                            var newLine = new OrderDetail(product, orderDetail.Qty, order);
                            newLine.Price = product.PriceLevel0;
                            newLine.IsCredit = orderDetail.IsCredit;
                            newLine.ExpectedPrice = newLine.Price;
                            newLine.FromOffer = false;
                            newLine.Substracted = true;

                            if (orderDetail.UnitOfMeasure != null)
                            {
                                newLine.UnitOfMeasure = orderDetail.UnitOfMeasure;
                                // With a unit of measure the price is scaled by its conversion, so
                                // a PriceLevel0 of 1.50 and a conversion of 12 give 18.00.
                                newLine.Price = product.PriceLevel0 * orderDetail.UnitOfMeasure.Conversion;
                            }

                            var defLot = product.ExtraProperties.FirstOrDefault(x => x.Item1 == "DEFAULT_LOT");

                            if (defLot != null)
                                newLine.Lot = defLot.Item2;

                            order.AddDetail(newLine);
                            // Storing the new id makes the next call take the update path instead
                            // of adding a second related line.
                            orderDetail.RelatedOrderDetail = newLine.OrderDetailId;

                            return true;
                        }

                        // First throws if the linked id no longer matches any detail in the order.
                        var p = order.Details.First(x => x.OrderDetailId == orderDetail.RelatedOrderDetail);
                        p.Qty = orderDetail.Qty;
                    }
                }
            }

            return false;
        }

        // Computes the sold quantity that goes with the current par-level values, clamped at zero.
        // Without AlwaysUpdateNewPar it is NewQty minus Counted, or NewQty minus Qty when not
        // counted: NewQty 12, Counted 5 gives 7. With AlwaysUpdateNewPar it is NewQty minus
        // Counted when called from the new-par path, and Qty minus Counted otherwise: Qty 10,
        // Counted 4 gives 6.
        protected float GetSoldQty(bool fromNew)
        {
            float sold = line.ParLevel.NewQty - line.ParLevel.Counted;

            if (!line.ParLevel.CountedFlag)
                sold = line.ParLevel.NewQty - line.ParLevel.Qty;

            if (Config.AlwaysUpdateNewPar)
            {
                if (fromNew)
                    sold = line.ParLevel.NewQty - line.ParLevel.Counted;
                else
                    sold = line.ParLevel.Qty - line.ParLevel.Counted;
            }

            if (sold < 0)
                sold = 0;

            return sold;
        }


        #region Actions

        // Prompts for a new par value on the product; OK parses it and applies it through
        // NewParHandler, and any parse or handler exception shows an error and is logged.
        protected void NewParButton_Click(object sender, EventArgs e)
        {
            AlertDialog.Builder builder = new Android.App.AlertDialog.Builder(this);
            builder.SetMessage(line.Product.Name);
            builder.SetTitle(GetString(Resource.String.enternewpar));

            EditText edit = new EditText(this);
            edit.InputType = InputTypes.ClassNumber | InputTypes.NumberFlagDecimal;
            edit.SetSelectAllOnFocus(true);
            edit.Text = line.ParLevel.NewQty.ToString();
            // Focus, select-all and a visible soft keyboard let the user type over the current
            // value at once.
            edit.RequestFocus();

            builder.SetView(edit);

            builder.SetPositiveButton(this.GetString(Resource.String.ok), (sender1, e1) =>
            {
                try
                {
                    float qty = Convert.ToSingle(edit.Text);

                    NewParHandler(qty);

                    cellOnHad.Text = GetString(Resource.String.onhad) + line.Product.CurrentInventory;
                    cellPrice.Text = GetString(Resource.String.pricecell) + line.OriginalPrice.ToString("C");
                }
                catch (Exception ex)
                {
                    this.DisplayDialog(GetString(Resource.String.Error), GetString(Resource.String.forvalues));
                    Logger.CreateLog(ex);
                }
            });

            builder.SetNegativeButton(this.GetString(Resource.String.cancel), (sender1, e1) =>
            {
            });

            // Not cancelable, so only OK or Cancel closes the dialog.
            builder.SetCancelable(false);

            AlertDialog dlg = builder.Create();
            dlg.Show();
            dlg.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);
        }

        // Sets the new par and rebuilds the sold detail from it. A quantity of 0 only resets the
        // par and the caption and returns without touching the sold detail or saving. Otherwise
        // the sold quantity is taken from GetSoldQty, capped by inventory, and written to a new or
        // existing sold detail before the order is saved.
        protected void NewParHandler(float qty)
        {
            if (qty == 0)
            {
                line.ParLevel.SetNewPar(0);

                newParButton.Text = "0";

                return;
            }

            line.ParLevel.SetNewPar(qty);
            var sold = GetSoldQty(true);

            // UpdateInventory is called with 1 for the old sold detail before its quantity changes
            // and with -1 after the new quantity is set, so the inventory check below runs between
            // the two calls. Adjustment items skip both calls.
            if (line.Sold != null && !line.Sold.AdjustmentItem)
            {
                order.UpdateInventory(line.Sold, 1);
            }

            // With inventory tracking on and negatives not allowed, the sold quantity is capped at
            // current inventory, for example 8 sold down to an inventory of 5.
            if (sold > line.Product.CurrentInventory && Config.TrackInventory && !Config.CanGoBelow0)
                sold = line.Product.CurrentInventory;

            // A zero sold quantity removes the sold detail and its related lines from the order
            // and clears the link on the line.
            if (sold == 0)
            {
                if (line.Sold != null)
                {
                    order.DeleteRelated(line.Sold, true);
                    order.Details.Remove(line.Sold);
                    line.Sold = null;
                }
            }
            else
            {
                if (line.Sold == null)
                {
                    // A missing sold detail is created at quantity 0 and added to the order's
                    // details directly, then filled in below.
                    var od = new OrderDetail(line.Product, 0, order);
                    od.ExpectedPrice = line.Price;
                    order.Details.Add(od);
                    line.Sold = od;
                }

                line.Sold.Qty = sold;
                line.Sold.Price = line.Price;

                if (!line.Sold.AdjustmentItem)
                    order.UpdateInventory(line.Sold, -1);

                // Keeps any related item in step with the new sold quantity.
                AddEditRelatedItem(line.Sold);
            }

            soldButton.Text = sold.ToString();

            this.newParButton.Text = qty.ToString();

            // Saved last, after the detail, related line and captions are updated.
            order.Save();
        }

        // Prompts for the counted quantity and applies it through CountedHandler, showing an error
        // and logging when parsing or the handler throws.
        protected void CountedButton_Click(object sender, EventArgs e)
        {
            AlertDialog.Builder builder = new Android.App.AlertDialog.Builder(this);
            builder.SetMessage(line.Product.Name);
            builder.SetTitle(GetString(Resource.String.enterqty));

            EditText edit = new EditText(this);
            edit.InputType = InputTypes.ClassNumber | InputTypes.NumberFlagDecimal;
            edit.SetSelectAllOnFocus(true);
            edit.Text = line.ParLevel.Counted.ToString();
            edit.RequestFocus();

            builder.SetView(edit);

            builder.SetPositiveButton(this.GetString(Resource.String.ok), (sender1, e1) =>
            {
                try
                {
                    float qty = Convert.ToSingle(edit.Text);

                    CountedHandler(qty);

                    cellOnHad.Text = GetString(Resource.String.onhad) + line.Product.CurrentInventory;
                    cellPrice.Text = GetString(Resource.String.pricecell) + line.OriginalPrice.ToString("C");
                }
                catch (Exception ex)
                {
                    this.DisplayDialog(GetString(Resource.String.Error), GetString(Resource.String.forvalues));
                    Logger.CreateLog(ex);
                }
            });

            builder.SetNegativeButton(this.GetString(Resource.String.cancel), (sender1, e1) =>
            {
            });

            builder.SetCancelable(false);

            AlertDialog dlg = builder.Create();
            dlg.Show();
            dlg.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);
        }

        // Sets the counted quantity, rebuilds the sold detail the same way NewParHandler does but
        // from GetSoldQty(false), then refreshes the captions. With AlwaysUpdateNewPar it also
        // derives a new par: Qty 10 and a count of 4 give sold 6 and new par 6 + 4 = 10, or 9 when
        // a return of 1 is included.
        protected void CountedHandler(float qty)
        {
            line.ParLevel.SetCountedQty(qty);
            var sold = GetSoldQty(false);

            if (line.Sold != null && !line.Sold.AdjustmentItem)
            {
                order.UpdateInventory(line.Sold, 1);
            }

            // The same inventory cap as in NewParHandler, applied between the two UpdateInventory
            // calls.
            if (sold > line.Product.CurrentInventory && Config.TrackInventory && !Config.CanGoBelow0)
                sold = line.Product.CurrentInventory;
            
            if (sold == 0)
            {
                if (line.Sold != null)
                {
                    order.DeleteRelated(line.Sold, true);
                    order.Details.Remove(line.Sold);
                    line.Sold = null;
                }
            }
            else
            {
                if (line.Sold == null)
                {
                    var od = new OrderDetail(line.Product, 0, order);
                    od.ExpectedPrice = line.Price;
                    order.Details.Add(od);
                    line.Sold = od;
                }

                line.Sold.Qty = sold;
                line.Sold.Price = line.Price;

                if (!line.Sold.AdjustmentItem)
                    order.UpdateInventory(line.Sold, -1);

                AddEditRelatedItem(line.Sold);
            }

            soldButton.Text = sold.ToString();
            countedButton.Text = qty.ToString();

            // Visibility is re-evaluated because setting a count can change CountedFlag.
            if (Config.AverageSaleInParLevel && line.ParLevel.CountedFlag)
                soldFrom.Visibility = ViewStates.Visible;
            else
                soldFrom.Visibility = ViewStates.Gone;

            // The caption always uses old par minus counted, even when the sold detail was
            // computed from NewQty.
            float soldValue = line.ParLevel.Qty - line.ParLevel.Counted;

            if (soldValue < 0)
                soldValue = 0;

            soldFrom.Text = GetString(Resource.String.soldqty) + soldValue.ToString();

            if (Config.AlwaysUpdateNewPar)
            {
                float newqty = sold + qty;

                // With IncludeCredInNewParCalc, returned and dumped quantities are subtracted from
                // the new par before it is clamped at zero.
                if (Config.IncludeCredInNewParCalc)
                {
                    if (line.Return != null)
                        newqty = newqty - line.Return.Qty;

                    if (line.Dump != null)
                        newqty = newqty - line.Dump.Qty;
                }

                if (newqty < 0)
                    newqty = 0;
                
                line.ParLevel.SetNewPar(newqty);

                newParButton.Text = newqty.ToString();
            }

            // Saved after the par level and sold detail are both updated.
            order.Save();
        }

        // Prompts for the sold quantity and, when the order allows price changes for this product,
        // a unit price as well. A price that fails to parse shows its own error and returns before
        // SoldHandler runs. line.Price is assigned before SoldHandler runs, so the new price stays
        // on the line even when SoldHandler refuses the quantity.
        protected void SoldButton_Click(object sender, EventArgs e)
        {
            AlertDialog.Builder builder = new Android.App.AlertDialog.Builder(this);
            builder.SetMessage(line.Product.Name);
            builder.SetTitle(GetString(Resource.String.enterqty));

            LayoutInflater inflater = LayoutInflater.From(this);
            View myLayaout = inflater.Inflate(Resource.Layout.transactionqtyandprice, null);

            EditText edit = myLayaout.FindViewById<EditText>(Resource.Id.quantity);
            edit.InputType = InputTypes.ClassNumber | InputTypes.NumberFlagDecimal;
            edit.Text = soldButton.Text;
            TextView textProd3 = myLayaout.FindViewById<TextView>(Resource.Id.uomText);
            textProd3.Text = GetString(Resource.String.soldqty);

            EditText edit1 = null;
            TextView cellOPricec = myLayaout.FindViewById<TextView>(Resource.Id.originalPriceText);
            cellOPricec.Text = GetString(Resource.String.pricecell);

            bool changePrice = Config.CanChangePrice(order, line.Product, false);

            // The price field starts from the existing sold detail's price, or from the line price
            // when no sale exists yet; without permission the whole price row is hidden and edit1
            // stays null.
            if (changePrice)
            {
                edit1 = myLayaout.FindViewById<EditText>(Resource.Id.originalPrice);
                edit1.InputType = InputTypes.ClassNumber | InputTypes.NumberFlagDecimal;
                edit1.SetSelectAllOnFocus(true);

                if (line.Sold != null)
                    edit1.Text = line.Sold.Price.ToString();
                else
                    edit1.Text = line.Price.ToString();
            }
            else
            {
                LinearLayout layout = myLayaout.FindViewById<LinearLayout>(Resource.Id.priceLayout);
                layout.Visibility = ViewStates.Gone;
            }

            edit.SetSelectAllOnFocus(true);
            edit.RequestFocus();

            builder.SetView(myLayaout);

            builder.SetPositiveButton(this.GetString(Resource.String.ok), (sender1, e1) =>
            {
                try
                {
                    float qty = Convert.ToSingle(edit.Text);

                    if (edit1 != null)
                    {
                        try
                        {
                            line.Price = Convert.ToDouble(edit1.Text);
                        }
                        catch (Exception ex)
                        {
                            Logger.CreateLog(ex);
                            this.DisplayDialog(GetString(Resource.String.Error), GetString(Resource.String.pricevaluenotvalid));
                            return;
                        }
                    }

                    SoldHandler(qty);

                    cellOnHad.Text = GetString(Resource.String.onhad) + line.Product.CurrentInventory;
                    cellPrice.Text = GetString(Resource.String.pricecell) + line.OriginalPrice.ToString("C");
                }
                catch (Exception ex)
                {
                    this.DisplayDialog(GetString(Resource.String.Error), GetString(Resource.String.forvalues));
                    Logger.CreateLog(ex);
                }
            });

            builder.SetNegativeButton(this.GetString(Resource.String.cancel), (sender1, e1) =>
            {
            });

            builder.SetCancelable(false);

            AlertDialog dlg = builder.Create();
            dlg.Show();
            dlg.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);
        }

        // Writes the entered quantity to the sold detail and, with AlwaysUpdateNewPar, derives the
        // new par from it. The inventory check covers only an increase over an existing sale: Sold
        // 3, inventory 2 and an entry of 6 give a difference of 3, 2 - 3 is below zero, and the
        // sale is refused. When no sold detail exists yet the check is skipped.
        protected void SoldHandler(float qty)
        {
            if (line.Sold != null)
            {
                float diff = qty - line.Sold.Qty;

                if (diff > 0 && (line.Product.CurrentInventory - diff < 0 && Config.TrackInventory) && !Config.CanGoBelow0)
                {
                    this.DisplayDialog(GetString(Resource.String.SalesNotAllowed), GetString(Resource.String.insufficientInventory));
                    return;
                }
            }
            
            // Zero removes the sold detail after returning its quantity through UpdateInventory,
            // unless it is an adjustment item.
            if (qty == 0)
            {
                if (line.Sold != null)
                {
                    if (!line.Sold.AdjustmentItem)
                        order.UpdateInventory(line.Sold, 1);
                    order.DeleteRelated(line.Sold, true);
                    order.Details.Remove(line.Sold);
                    line.Sold = null;
                }
            }
            else
            {
                if (line.Sold == null)
                {
                    var od = new OrderDetail(line.Product, 0, order);
                    od.ExpectedPrice = line.Price;
                    order.Details.Add(od);
                    line.Sold = od;
                }
                // The 1 and -1 calls around the quantity change move inventory from the old
                // quantity to the new one.
                if (!line.Sold.AdjustmentItem)
                    order.UpdateInventory(line.Sold, 1);
                line.Sold.Qty = qty;
                line.Sold.Price = line.Price;
                if (!line.Sold.AdjustmentItem)
                    order.UpdateInventory(line.Sold, -1);

                AddEditRelatedItem(line.Sold);
            }

            // The order is saved before the new par is derived below.
            order.Save();

            soldButton.Text = qty.ToString();

            if (Config.AlwaysUpdateNewPar)
            {
                // The new par is the sold quantity plus the counted quantity, less returns and
                // dumps when configured, for example 6 + 4 - 1 = 9.
                float newqty = qty + line.ParLevel.Counted;

                if (Config.IncludeCredInNewParCalc)
                {
                    if (line.Return != null)
                        newqty = newqty - line.Return.Qty;

                    if (line.Dump != null)
                        newqty = newqty - line.Dump.Qty;
                }

                if (newqty < 0)
                    newqty = 0;

                line.ParLevel.SetNewPar(newqty);

                newParButton.Text = newqty.ToString();
            }
        }

        // Reuses the quantity-and-price dialog for credits: the quantity field takes the dump
        // amount and the price field takes the returned amount. DefaultCreditDetType "dump", in
        // any letter case, hides the return field, and any other non-empty value hides the dump
        // field.
        protected void CreditButton_Click(object sender, EventArgs e)
        {
            AlertDialog.Builder builder = new Android.App.AlertDialog.Builder(this);

            builder.SetTitle(line.Product.Name);

            LayoutInflater inflater = LayoutInflater.From(this);
            View myLayaout = inflater.Inflate(Resource.Layout.transactionqtyandprice, null);

            TextView dump = myLayaout.FindViewById<TextView>(Resource.Id.uomText);
            dump.Text = "  " + GetString(Resource.String.dump) + ": ";

            EditText dumpEdit = myLayaout.FindViewById<EditText>(Resource.Id.quantity);
            dumpEdit.InputType = InputTypes.ClassNumber | InputTypes.NumberFlagDecimal;

            dumpEdit.Text = "0";

            if (line.Dump != null)
                dumpEdit.Text = line.Dump.Qty.ToString(System.Globalization.CultureInfo.CurrentCulture);

            TextView upmText = myLayaout.FindViewById<TextView>(Resource.Id.originalPriceText);
            upmText.Text = "  " + GetString(Resource.String.creditv) + ": ";

            EditText edit = myLayaout.FindViewById<EditText>(Resource.Id.originalPrice);
            edit.InputType = InputTypes.ClassNumber | InputTypes.NumberFlagDecimal;
            edit.SetSelectAllOnFocus(true);
            edit.Text = "0";

            if (line.Return != null)
                edit.Text = line.Return.Qty.ToString(System.Globalization.CultureInfo.CurrentCulture);

            if (!string.IsNullOrEmpty(Config.DefaultCreditDetType))
            {
                if (Config.DefaultCreditDetType.ToLower() == "dump")
                {
                    upmText.Visibility = ViewStates.Gone;
                    edit.Visibility = ViewStates.Gone;
                }
                else
                {
                    dump.Visibility = ViewStates.Gone;
                    dumpEdit.Visibility = ViewStates.Gone;
                }
            }

            dumpEdit.SetSelectAllOnFocus(true);
            dumpEdit.RequestFocus();

            builder.SetView(myLayaout);

            builder.SetPositiveButton(this.GetString(Resource.String.ok), (sender1, e1) =>
            {
                // TryParse leaves 0 on unreadable text, so bad input is treated as no credit and
                // removes that detail in CreditHandler.
                float retuns = 0;

                float.TryParse(edit.Text, out retuns);

                float dumpvalue = 0;

                float.TryParse(dumpEdit.Text, out dumpvalue);

                CreditHandler(dumpvalue, retuns);

                cellOnHad.Text = GetString(Resource.String.onhad) + line.Product.CurrentInventory;
                cellPrice.Text = GetString(Resource.String.pricecell) + line.OriginalPrice.ToString("C");
            });

            builder.SetNegativeButton(this.GetString(Resource.String.cancel), (sender1, e1) =>
            {
            });

            builder.SetCancelable(false);

            AlertDialog dlg = builder.Create();
            dlg.Show();
            dlg.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);
        }
        
        // Applies the returned and dumped quantities as two credit details on the order. Returns
        // go through UpdateInventory with 1 before and -1 after the quantity change, while dumps
        // only change the detail's quantity and price. A value of 0 deletes the matching detail
        // and its related lines.
        protected void CreditHandler(float dump, float retuns)
        {
            if (retuns == 0)
            {
                if (line.Return != null)
                {
                    order.UpdateInventory(line.Return, 1);
                    order.DeleteRelated(line.Return, true);
                    order.Details.Remove(line.Return);
                    line.Return = null;
                }
            }
            else
            {
                var rd = line.Return;

                if (rd == null)
                {
                    rd = new OrderDetail(line.Product, 0, order);
                    // Returns are credit lines marked not damaged, while dumps below are credit
                    // lines marked damaged, which is how the two are told apart.
                    rd.IsCredit = true;
                    rd.Damaged = false;
                    rd.ExpectedPrice = line.Price;
                    order.Details.Add(rd);
                    line.Return = rd;
                }

                order.UpdateInventory(line.Return, 1);
                line.Return.Qty = retuns;
                line.Return.Price = line.Price;
                order.UpdateInventory(line.Return, -1);

                AddEditRelatedItem(line.Return);
            }

            if (dump == 0)
            {
                if (line.Dump != null)
                {
                    order.DeleteRelated(line.Dump, true);
                    order.Details.Remove(line.Dump);
                    line.Dump = null;
                }
            }
            else
            {
                var dd = line.Dump;

                if (dd == null)
                {
                    dd = new OrderDetail(line.Product, 0, order);
                    dd.IsCredit = true;
                    dd.Damaged = true;
                    dd.ExpectedPrice = line.Price;
                    order.Details.Add(dd);
                    line.Dump = dd;
                }

                line.Dump.Qty = dump;
                line.Dump.Price = line.Price;

                AddEditRelatedItem(line.Dump);
            }

            order.Save();

            // The caption shows the sum of both entered values, such as 2 returned plus 1 dumped
            // giving 3.
            creditButton.Text = (retuns + dump).ToString();

            if (Config.AlwaysUpdateNewPar)
            {
                // New par starts from the counted quantity, adds any sale and, when configured,
                // subtracts credits: counted 4, sold 6, return 1 and dump 1 give 8.
                float newpar = line.ParLevel.Counted;

                if (line.Sold != null)
                    newpar += line.Sold.Qty;

                if (Config.IncludeCredInNewParCalc)
                {
                    if (line.Return != null)
                        newpar = newpar - line.Return.Qty;

                    if (line.Dump != null)
                        newpar = newpar - line.Dump.Qty;
                }

                if (newpar < 0)
                    newpar = 0;

                line.ParLevel.SetNewPar(newpar);

                newParButton.Text = newpar.ToString();
            }
        }

        // Returns to the par-level screen with the edited line serialized back, so line must be
        // set. Saved states down to that screen are removed, and ClearTop reuses its existing
        // instance instead of stacking a new one.
        public void GoBackToClientDailyPLActivity()
        {
            Intent intent = new Intent(this, typeof(ClientDailyParLevelActivity));

            ActivityState.RemoveStatesUntilGetType(
                typeof(ClientDailyParLevelActivity).FullName);

            intent.AddFlags(ActivityFlags.ClearTop);
            intent.PutExtra(lineStringIntent, line.ToString());

            this.StartActivity(intent);
            this.Finish();
        }

        #endregion
        #endregion

        // Product details take their own extra keys and integer values, not the keys this screen
        // reads.
        private void ProdDetailsButton_Click(object sender, EventArgs e)
        {
            using (var intent = new Intent(this, typeof(ProductDetailsActivity)))
            {
                intent.PutExtra("clientId", clientId);
                intent.PutExtra("productId", prodId);
                this.StartActivity(intent);
            }
        }

        // Done leaves the same way as Back does when editing is enabled.
        private void DoneButton_Click(object sender, EventArgs e)
        {
            GoBackToClientDailyPLActivity();
        }
    }
}
