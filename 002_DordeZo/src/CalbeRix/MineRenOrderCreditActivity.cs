/*
 * Shows and edits the credit lines of one order, found by the order id passed in the launch
 * intent. The list is built from the order's details whose IsCredit flag is set. Lines can be
 * added from category, product, search and barcode-scan screens, and quantities are set or removed
 * in place through the row adapter. The same screen handles discounts, comments, printing and
 * email. For presale credit orders it can also send the order to the server after the user picks a
 * ship date and a salesman. The order, the rebuilt lines list, relatedLines and the adapter are
 * shared state: OnCreate builds them once, OnNewIntent and RefreshList rebuild them, and quantity
 * edits write through to the order and refresh the totals via Changed. A per-type ActivityState
 * entry is added in OnStart and removed on every path that leaves the screen for good.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Android.Content.PM;
using System.IO;
using System.Globalization;
using Android.Text;
using Android.Content.Res;
using Android.Graphics;
using ZXing.Mobile;

namespace CalbeRix
{
    /// <summary>
    /// SingleTop launch mode makes an intent aimed at this screen while it is already on top arrive
    /// through OnNewIntent instead of creating a second instance. That is how the lastDetail extra
    /// from child screens and scanner intents reach the existing list.
    /// </summary>
    [Activity(Label = "@string/addCreditItems", MainLauncher = false, LaunchMode = LaunchMode.SingleTop)]
    public class MineRenOrderCreditActivity : ElmetroScannerActivity
    {
        /// <summary>
        /// Action string handed to FindScannedProduct when an incoming intent carries no lastDetail
        /// extra and is treated as scan data.
        /// </summary>
        const string ourIntentAction = "elmetro.credit";
        /// <summary>
        /// Extra keys shared with the child screens and with the ActivityState entry. orderIdIntent
        /// and lastDetailIdIntent are also the keys written in OnStart.
        /// </summary>
        public const string orderIdIntent = "orderId";
        public const string lastDetailIdIntent = "lastDetail";
        public const string aspreSalesIntent = "asPresale";
        /// <summary>
        /// Detail most recently reported back by a child screen through OnNewIntent. It is null
        /// until then, in which case the products button opens the category screen instead.
        /// </summary>
        DrameTia.OrderDetail lastDetail;
        /// <summary>
        /// Read once from the launch intent; any value above zero selects the presale menu layout
        /// in OnCreateOptionsMenu.
        /// </summary>
        bool asPresale;

        private ListView listView;
        private TextView linesNumber, qty, clientName;
        private TextView textView1;
        private TextView textView2;
        private TextView textView3;
        DatePickerDialogFragment dialog;
        private Button CreditSectionActivityLayoutProd;
        private Button CreditSectionActivityLayoutViewCats;
        private Button CreditSectionActivityLayoutSearch;
        private Button CreditSectionActivityLayoutDone;
        private Button CreditSectionActivityLayoutSendOrder;

        /// <summary>
        /// Display lines rebuilt by PrepareList. The field is reassigned to a new sorted list on
        /// every rebuild, so the adapter receives a fresh list through OnCreate or RefreshList
        /// rather than sharing this instance.
        /// </summary>
        List<DrameTia.Line> lines = new List<DrameTia.Line>();
        public DrameTia.Order order;
        /// <summary>
        /// Maps localized label keys (discount, tax, total) to the text view that shows each
        /// amount. OnCreate fills it according to discount and tax settings, and UpdateUI writes
        /// only the keys present.
        /// </summary>
        Dictionary<string, TextView> buttons = new Dictionary<string, TextView>();
        bool changed;
        /// <summary>
        /// Setting true refreshes the header totals through UpdateUI; setting false only stores the
        /// flag. The adapter sets it after every quantity change.
        /// </summary>
        public bool Changed
        {
            get
            {
                return changed;
            }
            set
            {
                changed = value;
                if (changed)
                    UpdateUI();
            }
        }

        /// <summary>
        /// Rebuilds lines from scratch, so repeated calls never duplicate rows.
        /// </summary>
        private void PrepareList()
        {
            lines.Clear();
            SyncLinesWithOrder();
        }

        /// <summary>
        /// OrderDetailIds of credit details that another detail points to through
        /// RelatedOrderDetail. The adapter disables the quantity button for these rows and ignores
        /// name taps on them.
        /// </summary>
        public List<int> relatedLines = new List<int>();

        void SyncLinesWithOrder()
        {
            var todelete = new List<DrameTia.Line>();
            // Collected over all details, credit or not, so a credit detail referenced from any
            // detail counts as related.
            var relatedIds = order.Details.Where(x => x.RelatedOrderDetail > 0).Select(x => x.RelatedOrderDetail).ToList();
            foreach (var item in order.Details)
            {
                if (!item.IsCredit)
                {
                    continue;
                }

                DrameTia.Line line = CreateLineBasedOnOrderDetail(item);

                if (relatedIds.Contains(item.OrderDetailId))
                {
                    todelete.Add(line);
                    continue;
                }
                else
                {
                    lines.Add(line);
                }
            }

            // Only the independent lines are sorted here; held-back lines are placed afterwards so
            // the sort cannot separate them from their parent.
            lines = DrameTia.SortDetails.SortedDetails(lines).ToList();
            relatedLines.Clear();

            // A held-back line whose referencing detail is not in lines (for example a non-credit
            // detail) is not inserted, but its id is still recorded in relatedLines.
            foreach (var item in todelete)
            {
                relatedLines.Add(item.OrderDetail.OrderDetailId);
                for (int i = 0; i < lines.Count; i ++)
                {
                    var elem = lines[i];
                    if (elem.OrderDetail != null && elem.OrderDetail.RelatedOrderDetail == item.OrderDetail.OrderDetailId)
                    {
                        // Inserting at i + 1 shifts later indexes, so the loop breaks immediately
                        // after the single insert.
                        lines.Insert(i + 1, item);
                        break;
                    }
                }
            }

            // Called here as well as through Changed so header counts match the rebuilt list even
            // when no edit happened.
            UpdateUI();
        }

        /// <summary>
        /// Wraps an existing detail in a display line. NewProduct is set, so the row hides the
        /// previous-order columns, and CurrentPrice is always the detail's own price.
        /// </summary>
        DrameTia.Line CreateLineBasedOnOrderDetail(DrameTia.OrderDetail orderDetail)
        {
            var line = new DrameTia.Line();
            line.NewProduct = true;
            line.Product = orderDetail.Product;
            line.PreviousOrderedDate = string.Empty;
            line.PreviousOrderedPrice = 0;
            line.PreviousOrderedQty = 0;
            
            double price = 0;
            // The special price is looked up only to set IsPriceFromSpecial, which is true when
            // the stored detail price equals the client's special price. The local price value is
            // then overwritten and not used further.
            if (DrameTia.Offer.ProductHasSpecialPriceForClient(line.Product, order.Client, out price))
            {
                line.IsPriceFromSpecial = orderDetail.Price == price;
                price = orderDetail.Price;
            }
            else
            {
                price = orderDetail.Price;
                line.IsPriceFromSpecial = false;
            }

            line.CurrentPrice = orderDetail.Price;
            
            line.OrderDetail = orderDetail;
            line.PerWeek = 0;

            return line;
        }

        /// <summary>
        /// Header labels count every detail in the line total but sum quantities only over credit
        /// details. For example, two sales details and one credit detail with Qty 4 show 3 lines
        /// and a quantity of 4.
        /// </summary>
        public void UpdateUI()
        {
            var dets = order.Details;
            linesNumber.Text = GetString(Resource.String.numberOfLines) + dets.Count.ToString(CultureInfo.CurrentCulture);
            qty.Text = GetString(Resource.String.qty) +
                dets.Sum(x => x.IsCredit ? x.Qty : 0).ToString(CultureInfo.CurrentCulture);

            // The discount is shown as an absolute value, so a negative result from
            // CalculateDiscount is displayed as a positive currency amount.
            if (buttons.ContainsKey(GetString(Resource.String.discount)))
                buttons[GetString(Resource.String.discount)].Text = GetString(Resource.String.discountLabel) + Math.Abs(order.CalculateDiscount()).ToString("C", CultureInfo.CurrentCulture);
            if (buttons.ContainsKey(GetString(Resource.String.tax)))
                buttons[GetString(Resource.String.tax)].Text = GetString(Resource.String.taxLabel) + order.CalculateTax().ToString("C", CultureInfo.CurrentCulture);
            if (buttons.ContainsKey(GetString(Resource.String.total)))
                buttons[GetString(Resource.String.total)].Text = GetString(Resource.String.totalLabel) + order.OrderTotalCost().ToString("C", CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Resolves the order from the intent extras, binds the header and footer views, builds the
        /// list and adapter, wires the buttons and sets their visibility from the order's state.
        /// Nothing is bound when the order cannot be found.
        /// </summary>
        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            SetContentView(Resource.Layout.CreditSectionActivityLayout);

            int orderId = 0;
            // Extras are read as objects and converted through their string form, so both integer
            // and string extras parse. A missing id leaves 0, which then matches no order unless
            // an order with id 0 exists.
            if (Intent.Extras != null && Intent.Extras.Get(MineRenOrderCreditActivity.orderIdIntent) != null)
                orderId = Convert.ToInt32(Intent.Extras.Get(MineRenOrderCreditActivity.orderIdIntent).ToString());

            if (Intent.Extras != null && Intent.Extras.Get(MineRenOrderCreditActivity.aspreSalesIntent) != null)
                asPresale = Convert.ToInt32(Intent.Extras.Get(MineRenOrderCreditActivity.aspreSalesIntent).ToString()) > 0;
            else
                asPresale = false;

            order = DrameTia.Order.Orders.FirstOrDefault(x => x.OrderId == orderId);
            // Leaves before any view is bound; the later lifecycle methods still run with order
            // null, and OnPrepareOptionsMenu guards for that.
            if (order == null)
            {
                string msg = "Not found intent for CreditSectionActivity";
                DrameTia.Logger.CreateLog(msg);
                GoBackToMainActivity();
                return;
            }

            listView = FindViewById<ListView>(Resource.Id.listView);
            listView.DescendantFocusability = DescendantFocusability.AfterDescendants;
            listView.ItemsCanFocus = true;
            clientName = FindViewById<TextView>(Resource.Id.criterialbl);
            linesNumber = FindViewById<TextView>(Resource.Id.linesnumberlbl);
            qty = FindViewById<TextView>(Resource.Id.itemsnumberlbl);
            textView1 = FindViewById<TextView>(Resource.Id.textView1);
            textView2 = FindViewById<TextView>(Resource.Id.textView2);
            textView3 = FindViewById<TextView>(Resource.Id.textView3);

            clientName.Text = order.Client.ClientName;

            // Assigns the amount labels in display order. With discounts allowed and a tax rate
            // above zero: discount in textView1, tax in textView2, total in textView3. Without
            // discounts and with no tax, only total is placed, in textView1. Unused text views
            // keep their layout text.
            if (DrameTia.Config.AllowDiscount)
            {
                buttons.Add(GetString(Resource.String.discount), textView1);
                if (order.TaxRate > 0)
                {
                    buttons.Add(GetString(Resource.String.tax), textView2);
                    buttons.Add(GetString(Resource.String.total), textView3);
                }
                else
                    buttons.Add(GetString(Resource.String.total), textView2);
            }
            else
            {
                if (order.TaxRate > 0)
                {
                    buttons.Add(GetString(Resource.String.tax), textView1);
                    buttons.Add(GetString(Resource.String.total), textView2);
                }
                else
                    buttons.Add(GetString(Resource.String.total), textView1);
            }

            PrepareList();

            var _lines = lines;

            // When the order has details, lines without an OrderDetail are dropped before they
            // reach the adapter; RefreshList applies the same filter unconditionally.
            if (order.Details.Count > 0)
                _lines = lines.Where(x => x.OrderDetail != null).ToList();
            adapter = new ListAdapter(this, _lines);
            adapter.Order = order;
            // The adapter holds a reference to the same relatedLines list, which PrepareList
            // clears and refills in place.
            adapter.RelatedLines = relatedLines;
            listView.Adapter = adapter;

            CreditSectionActivityLayoutProd = FindViewById<Button>(Resource.Id.CreditSectionActivityLayoutProd);
            CreditSectionActivityLayoutViewCats = FindViewById<Button>(Resource.Id.CreditSectionActivityLayoutViewCats);
            CreditSectionActivityLayoutSearch = FindViewById<Button>(Resource.Id.CreditSectionActivityLayoutSearch);
            CreditSectionActivityLayoutDone = FindViewById<Button>(Resource.Id.CreditSectionActivityLayoutDone);
            CreditSectionActivityLayoutSendOrder = FindViewById<Button>(Resource.Id.CreditSectionActivityLayoutSendOrder);
            CreditSectionActivityLayoutSendOrder.Click += PreviouslyOrderedTemplateActivityLayoutSendOrder_Click;
            CreditSectionActivityLayoutProd.Click += CreditSectionActivityLayoutProd_Click;
            CreditSectionActivityLayoutViewCats.Click += CreditSectionActivityLayoutViewCats_Click;
            CreditSectionActivityLayoutSearch.Click += CreditSectionActivityLayoutSearch_Click;
            CreditSectionActivityLayoutDone.Click += CreditSectionActivityLayoutDone_Click;

            // Presale credit orders show the send button and hide the finish button; every other
            // order shows only finish.
            bool visible = order.AsPresale && order.OrderType == DrameTia.OrderType.Credit;
            CreditSectionActivityLayoutSendOrder.Visibility = visible ? ViewStates.Visible : ViewStates.Gone;
            CreditSectionActivityLayoutDone.Visibility = visible ? ViewStates.Gone : ViewStates.Visible;

            // Orders that are dexed, voided or finished can no longer receive items: the add and
            // search buttons are disabled and greyed. Finish stays enabled but its text is greyed.
            if (order.Dexed || order.Voided || order.Finished)
            {
                CreditSectionActivityLayoutViewCats.Enabled = false;
                CreditSectionActivityLayoutSearch.Enabled = false;
                CreditSectionActivityLayoutProd.Enabled = false;
                CreditSectionActivityLayoutDone.SetTextColor(Android.Graphics.Color.Gray);
                CreditSectionActivityLayoutSearch.SetTextColor(Android.Graphics.Color.Gray);
                CreditSectionActivityLayoutViewCats.SetTextColor(Android.Graphics.Color.Gray);
                CreditSectionActivityLayoutProd.SetTextColor(Android.Graphics.Color.Gray);
            }

            // The launch intent is disposed once its extras have been read; later code reads only
            // the new intents given to OnNewIntent.
            Intent.Dispose();
        }

        /// <summary>
        /// Handler for the send button, which is visible only for presale credit orders; the same
        /// send flow is reachable from the square-payment menu item.
        /// </summary>
        private void PreviouslyOrderedTemplateActivityLayoutSendOrder_Click(object sender, EventArgs e) 
        {
            RecordGAEvent("send order button");
			SendOrders();
        }

		/// <summary>
		/// Leaves the screen with cleanup that depends on the order. A voided credit order just
		/// closes. An empty credit order is deleted silently when it has no printed id and no route
		/// entry refers to it; otherwise the user confirms voiding it. A non-empty credit order
		/// gets an invoice id when inventory is tracked and none exists. Other order types simply
		/// close. Every path removes the ActivityState entry.
		/// </summary>
		private void CreditSectionActivityLayoutDone_Click(object sender, EventArgs e)
		{
            RecordGAEvent("finish button");
            if (order.OrderType == DrameTia.OrderType.Credit)
            {
                var state = CalbeRix.ActivityState.GetState(GetType().FullName);

                if (order.Voided)
                {
                    if (state != null)
                        ActivityState.RemoveState(state);
                    Finish();
                    return;
                }
                if (order.Details.Count == 0)
                {
                    // A route entry holding this order, or an existing printed id, means the order
                    // is already known elsewhere, so it is voided and kept instead of deleted.
                    var route = DrameTia.RouteEx.Routes.FirstOrDefault(x => x.Order != null && x.Order.OrderId == order.OrderId);
                    if (string.IsNullOrEmpty(order.PrintedOrderId) && route == null)
                    {
                        order.Delete();
                        if (state != null)
                            ActivityState.RemoveState(state);
                        Finish();
                    }
                    else
                    {
                        // The void only happens on the yes button; answering no leaves the order
                        // untouched and the screen open.
                        this.DisplayDialog( GetString(Resource.String.warning), GetString(Resource.String.nolinesoncreditorder), false, GetString(Resource.String.yes), GetString(Resource.String.no), (sender1, e1) =>
                        {
                            order.Finished = true;
                            order.Void();
                            order.Save();
                            if (state != null)
                                ActivityState.RemoveState(state);
                            Finish();
                        });
                    }
                }
                else
                {
                    if (string.IsNullOrEmpty(order.PrintedOrderId) && DrameTia.Config.TrackInventory)
                    {
                        // The id is assigned once; PrintedOrderId is checked for emptiness first,
                        // so later finishes keep the same id.
                        order.PrintedOrderId = DrameTia.InvoiceIdProvider.CurrentProvider().GetId(order);

                        order.Save();
                    }

                    if (state != null)
                        ActivityState.RemoveState(state);
                    Finish();
                }

                return;
            }
            // Non-credit orders skip all cleanup and only drop the saved state.
            var state1 = ActivityState.GetState(GetType().FullName);
            if (state1 != null)
                ActivityState.RemoveState(state1);
            Finish();
		}

		/// <summary>
		/// Asks for a search term and opens the product list filtered by it, but only after
		/// checking locally that at least one product matches, so an empty result is reported here
		/// instead of on the next screen.
		/// </summary>
		private void CreditSectionActivityLayoutSearch_Click(object sender1, EventArgs e1)
		{
            RecordGAEvent("search button");
            LayoutInflater layoutInflater = LayoutInflater.From(this);
            View promptView = layoutInflater.Inflate(Resource.Layout.PromptView, null);
            Android.App.AlertDialog.Builder alertDialogBuilder = new Android.App.AlertDialog.Builder(this);
            alertDialogBuilder.SetView(promptView);

            TextView txtPrompt = promptView.FindViewById<TextView>(Resource.Id.editTextDialogUserInput);
            txtPrompt.Text = GetString(Resource.String.enterProductName);

            EditText userInput = promptView.FindViewById<EditText>(Resource.Id.editTextDialogEditText);
            userInput.Text = "";
            userInput.SetLines(1);
            userInput.SetMinLines(1);
            userInput.SetMaxLines(1);

            alertDialogBuilder.SetCancelable(false);
            alertDialogBuilder.SetPositiveButton(GetString(Resource.String.ok), (sender, e) =>
            {
                // The term is lower-cased and trimmed; names are compared lower-cased as
                // substrings, while the UPC must equal the lowered term exactly. For example,
                // "cola" matches a product named "Diet Cola" and a UPC that is exactly "cola".
                string upper = userInput.Text.ToLowerInvariant().Trim();

                IEnumerable<DrameTia.Product> query = DrameTia.Product.Products;
                // A client with a non-zero category sees only that category's product list;
                // otherwise the full product list is searched. Products with CategoryId 0 are
                // always excluded.
                if (order.Client.CategoryId != 0)
                    query = DrameTia.ClientCategoryProducts.Find(order.Client.CategoryId).Products;

                query = query.Where(x => (x.Name.ToLowerInvariant().IndexOf(upper) != -1 || x.Upc == upper) && x.CategoryId != 0);
                
                if (query.Count() == 0)
                {
                    this.DisplayDialog(GetString(Resource.String.noentries), GetString(Resource.String.thereisnoproductsearch));
                    return;
                }
                Intent i = new Intent(this, DrameTia.DataAccess.ActivityProvider.CreateActivity("ProductListActivity").GetType());
                i.PutExtra(MineRenOrderCreditActivity.orderIdIntent, order.OrderId);
                i.PutExtra("productSearch", upper);
                i.PutExtra("comingFromSearch", "yes");
                i.PutExtra("asCreditItem", "1");
                StartActivity(i);
            });

            // Declared first so the cancel lambda can capture it; it is assigned by Create before
            // the dialog is shown, so it is set by the time cancel is clicked.
            Android.App.AlertDialog alertDialog = null;
            alertDialogBuilder.SetNegativeButton(GetString(Resource.String.cancel), (sender, e) =>
            {
                alertDialog.Cancel();
            });
            alertDialog = alertDialogBuilder.Create();
            alertDialog.Show();

            // Forces the soft keyboard open so the user can type the term without tapping the
            // field.
            alertDialog.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);
        }

        private void CreditSectionActivityLayoutViewCats_Click(object sender, EventArgs e)
        {
            RecordGAEvent("cats button");
            ShowCategoryActivity();
        }

        /// <summary>
        /// Opens the product list positioned on the last detail's product and category. It falls
        /// back to the category screen when no detail has been reported back yet, and refuses while
        /// the order is locked.
        /// </summary>
        private void CreditSectionActivityLayoutProd_Click(object sender, EventArgs e)
        {
            RecordGAEvent("View Products button");
            if (order.Locked())
            {
                this.DisplayDialog(GetString(Resource.String.warning), GetString(Resource.String.ordershouldbereset));
                return;
            }

            if (lastDetail == null)
            {
                ShowCategoryActivity();
                return;
            }

            // The intent is disposed after StartActivity returns; the extras have already been
            // handed to the system by then.
            using (Intent i = new Intent(this, DrameTia.DataAccess.ActivityProvider.CreateActivity("ProductListActivity").GetType()))
            {
                i.PutExtra("CategoryId", lastDetail.Product.CategoryId);
                i.PutExtra(MineRenOrderCreditActivity.orderIdIntent, order.OrderId);
                i.PutExtra("productId", lastDetail.Product.ProductId);
                i.PutExtra("asCreditItem", "1");
                StartActivity(i);
            }
        }

        /// <summary>
        /// Opens the category screen in credit mode for this order. Here asCreditItem is passed as
        /// the integer 1, while the other launches pass the string "1".
        /// </summary>
        private void ShowCategoryActivity()
        {
            using (Intent i = new Intent(this, DrameTia.DataAccess.ActivityProvider.CreateActivity("CategoriesActivity").GetType()))
            {
                i.PutExtra(MineRenOrderCreditActivity.orderIdIntent, order.OrderId);
                i.PutExtra("asCreditItem", 1);
                StartActivity(i);
            }
        }

        /// <summary>
        /// Registers one ActivityState entry per activity type, holding the order id and the last
        /// detail id ("0" when none). An existing entry is left as is, so its values are not
        /// updated on later starts.
        /// </summary>
        protected override void OnStart()
        {
            base.OnStart();
            ActivityState activityState = CalbeRix.ActivityState.GetState(GetType().FullName);
            if (activityState == null)
            {
                activityState = new CalbeRix.ActivityState();
                activityState.ActivityType = GetType().FullName;
                activityState.State[orderIdIntent] = this.order.OrderId.ToString();
                if (lastDetail != null)
                {
                    activityState.State[lastDetailIdIntent] = lastDetail.OrderDetailId.ToString();
                }
                else
                    activityState.State[lastDetailIdIntent] = "0";

                ActivityState.AddState(activityState);
            }
        }

        /// <summary>
        /// A finished order disables all four action buttons on every resume, covering the case
        /// where a child screen finished it. LoadNextActivity is then handed control by the base
        /// class.
        /// </summary>
        protected override void OnResume()
        {
            base.OnResume();

            if (this.order.Finished)
            {
                CreditSectionActivityLayoutSearch.Enabled = CreditSectionActivityLayoutDone.Enabled = CreditSectionActivityLayoutViewCats.Enabled = CreditSectionActivityLayoutProd.Enabled = false;
            }

            LoadNextActivity();
        }

        /// <summary>
        /// Picks one of three menu layouts: presale, discount-enabled, or the plain one. The scan
        /// item, when the chosen layout has it, is shown only when the configured scanner value
        /// equals 4.
        /// </summary>
        public override bool OnCreateOptionsMenu(Android.Views.IMenu menu)
        {
            if (asPresale)
            {
                MenuInflater.Inflate(Resource.Layout.presales_item_menu, menu);
            }
            else if (DrameTia.Config.AllowDiscount)
            {
                MenuInflater.Inflate(Resource.Layout.order_item_menu, menu);
                var discountMenu = menu.FindItem(Resource.Id.discountCredit);
            }
            else
                MenuInflater.Inflate(Resource.Layout.presell_item_menu, menu);

            var scanMenu = menu.FindItem(Resource.Id.scanOrderItem);
            if (scanMenu != null)
            {
                scanMenu.SetVisible(DrameTia.Config.ScannerToUse == 4);
            }

            return true;
        }

        /// <summary>
        /// Hides items that do not apply to the credit section in the presale and discount layouts;
        /// the plain layout is left as inflated. Returns early when OnCreate found no order,
        /// because every branch reads the order.
        /// </summary>
        public override bool OnPrepareOptionsMenu(IMenu menu)
        {
            base.OnPrepareOptionsMenu(menu);
			if (order == null)
				return true;
            var finished = order.Finished;
            if (asPresale)
            {
                var _clear = menu.FindItem(Resource.Id.clearPresaleItem);
                if (_clear != null)
                {
                    // In the presale layout the clear item opens the discount dialog, so it is
                    // shown only when discounts are allowed.
                    _clear.SetVisible(DrameTia.Config.AllowDiscount);
                }
                _clear = menu.FindItem(Resource.Id.presalesMenuOptionEmail);
                if (_clear != null)
                {
                    _clear.SetVisible(false);
                }
                _clear = menu.FindItem(Resource.Id.presalesMenuOptionMultipleSignature);
                if (_clear != null)
                {
                    _clear.SetVisible(false);
                }
                _clear = menu.FindItem(Resource.Id.presalesMenuOptionMultiplePrint);
                if (_clear != null)
                {
                    _clear.SetVisible(false);
                }
                var squareMenu = menu.FindItem(Resource.Id.presellMenuOptionSquarePayment);
                if (squareMenu != null)
                {
                    squareMenu.SetTitle(this.GetString(Resource.String.squarePayment));
                }
                _clear = menu.FindItem(Resource.Id.presalesMenuOptionPrint);
                if (_clear != null)
                {
                    _clear.SetVisible(DrameTia.Config.PrinterAvailable);
                }
                _clear = menu.FindItem(Resource.Id.action_payment);
                if (_clear != null)
                {
                    _clear.SetVisible(false);
                }
                
            }
            else if (DrameTia.Config.AllowDiscount)
            {
                var _clear = menu.FindItem(Resource.Id.clearDiscount);
                if (_clear != null)
                {
                    _clear.SetVisible(false);
                }
                _clear = menu.FindItem(Resource.Id.orderMenuOptionDelete);
                if (_clear != null)
                {
                    _clear.SetVisible(false);
                }
                _clear = menu.FindItem(Resource.Id.orderMenuOptionEmail);
                if (_clear != null)
                {
                    _clear.SetVisible(false);
                }
                _clear = menu.FindItem(Resource.Id.orderMenuOptionMultiplePrint);
                if (_clear != null)
                {
                    _clear.SetVisible(false);
                }
                _clear = menu.FindItem(Resource.Id.action_payment);
                if (_clear != null)
                {
                    _clear.SetVisible(false);
                }
            }
            return true;
        }

        /// <summary>
        /// Prints the given number of copies, choosing the consignment or the order layout by order
        /// type; both are passed !order.Finished. It returns an empty string when every copy
        /// printed, or the error message if any copy failed, but keeps printing the remaining
        /// copies after a failure.
        /// </summary>
        private string PrintBatch(int number)
        {
            var printer = DrameTia.PrinterProvider.CurrentPrinter();

            var r = true;
            for (int i = 0; i < number; i++)
            {
                if (order.OrderType == DrameTia.OrderType.Consignment)
                {
                    if (!printer.PrintConsignment(order, !order.Finished, true, true, false))
                        r = false;
                }
                else if (!printer.PrintOrder(order, !order.Finished))
                    r = false;

            }

            if (!r)
                return GetString(Resource.String.errorPrintingOrder);

            return string.Empty;
        }

        /// <summary>
        /// Dispatches menu items. Each handled item returns true; anything unmatched goes to the
        /// base implementation.
        /// </summary>
        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            if (item.ItemId == Resource.Id.menu_close)
                return true;

            // The toolbar home button runs the same cleanup as the hardware back key by calling
            // OnKeyDown directly.
            if (item.ItemId == Android.Resource.Id.Home)
            {
                return this.OnKeyDown(Keycode.Back, null);
            }

            if (item.ItemId == Resource.Id.discountCredit || item.ItemId == Resource.Id.clearPresaleItem)
            {
                // An order that already has a discount is edited in its existing type without
                // asking; otherwise the user chooses a type, where item 0 is amount and item 1 is
                // percent.
                if (order.DiscountAmount > 0)
                    Discount(order.DiscountType);
                else
                {
                    RecordGAEvent("menu option Discount");
                    AlertDialog.Builder alert = new AlertDialog.Builder(this);
                    alert.SetTitle(GetString(Resource.String.addDiscount));
                    alert.SetItems(new String[] { GetString(Resource.String.discountByAmount), GetString(Resource.String.discountByPercent) }, (sender, e) =>
                    {
                        Discount(e.Which == 1 ? DrameTia.DiscountType.Percent : DrameTia.DiscountType.Amount);
                    });
                    alert.SetNegativeButton(GetString(Resource.String.cancel), delegate (object senderb, DialogClickEventArgs ec) { });
                    alert.SetCancelable(false);

                    var dialog = alert.Create();
                    dialog.Show();
                }
                return true;
            }

            if (item.ItemId == Resource.Id.presalesMenuOptionPrint)// print
            {
                // Prints one copy through PrintBatch, whose returned string reports the result.
                DrameTia.PrinterProvider.PrintDocument(this, PrintBatch, 1);
                return true;
            }

            if (item.ItemId == Resource.Id.orderMenuOptionComments || item.ItemId == Resource.Id.presalesMenuOptionAddComment)// Add comment
            {
                RecordGAEvent("menu option Add Comment");
                ShowCommentsDialog();
                return true;
            }

            if (item.ItemId == Resource.Id.preserverMenuOptionEmail ||
                item.ItemId == Resource.Id.presellMenuOptionEmail || 
                item.ItemId == Resource.Id.singaturepad_action_print_email)
            {
                RecordGAEvent("menu option Send by email");
                DrameTia.PdfHelper.SendOrderByEmail(order,this);
                return true;
            }

            if (item.ItemId == Resource.Id.presellMenuOptionSquarePayment)
            {
                RecordGAEvent("menu option send order");
                SendOrders();
                return true;
            }

            if (item.ItemId == Resource.Id.presalesMenuOptionDelete)// Clear
            {
                RecordGAEvent("menu option delete");
                // Clearing deletes the order and its batch after confirmation, removes the saved
                // state and closes the screen; nothing is deleted when the user answers no.
                this.DisplayDialog(GetString(Resource.String.warning), GetString(Resource.String.itemsWontBeTakenInAccount), false, GetString(Resource.String.yes), GetString(Resource.String.no), (sender, e) =>
                    {
                        var batch = DrameTia.Batch.List.FirstOrDefault(x => x.Id == order.BatchId);
                        if (batch != null)
                            batch.Delete();
                        order.Delete();

                        var state = CalbeRix.ActivityState.GetState(GetType().FullName);
                        if (state != null)
                            ActivityState.RemoveState(state);

                        Finish();
                    });

                return true;
            }
            return base.OnOptionsItemSelected(item);
        }

        /// <summary>
        /// Two-step dialog. The first step reads and validates the discount value and writes it to
        /// the order object; the second asks for a comment. The order is saved and the header
        /// refreshed only when the comment dialog is confirmed.
        /// </summary>
        private void Discount(DrameTia.DiscountType type)
        {
            var alert = new AlertDialog.Builder(this);
            alert.SetMessage(string.Format(GetString(Resource.String.enterDiscount), DrameTia.MyExtensions.ToString(type, this)));
            alert.SetTitle(GetString(Resource.String.discountTitle));

            var _userInput = new EditText(this);

            if (order.DiscountAmount > 0)
            {
                // Percent discounts are stored as fractions and shown as whole percentages: a
                // stored 0.15 appears as 15.
                _userInput.Text = (order.DiscountType == DrameTia.DiscountType.Percent ? order.DiscountAmount * 100 : order.DiscountAmount).ToString(CultureInfo.CurrentCulture);
                _userInput.SetSelectAllOnFocus(true);
                _userInput.SelectAll();
            }

            _userInput.InputType = InputTypes.NumberFlagDecimal;
            alert.SetView(_userInput);

            alert.SetPositiveButton(GetString(Resource.String.ok), (sender1, e1) =>
            {
                string input = _userInput.Text;
                try
                {
                    // Parsing uses the current culture. Text that does not parse throws here, and
                    // the empty catch below closes the dialog with the order unchanged.
                    var amount = Convert.ToSingle(input);
                    if (type == DrameTia.DiscountType.Percent)
                    {
                        // Entering 15 stores 0.15.
                        order.DiscountAmount = amount / 100;
                        order.DiscountType = DrameTia.DiscountType.Percent;
                    }
                    else if (type == DrameTia.DiscountType.Amount)
                    {
                        // The amount is compared with the negated order total. For a total of
                        // -50.00 the limit is 50.00, so 60 is rejected with a warning and 40 is
                        // accepted.
                        if (amount > order.OrderTotalCost()*-1)
                        {
                            this.DisplayDialog(GetString(Resource.String.warning), GetString(Resource.String.discountAmountShouldBeLessThanTotalAmount));
                            return;
                        }

                        order.DiscountAmount = amount;
                        order.DiscountType = DrameTia.DiscountType.Amount;
                    }

                    var alert1 = new AlertDialog.Builder(this);
                    alert1.SetMessage(GetString(Resource.String.enterCommentForDiscount));
                    alert1.SetTitle(GetString(Resource.String.enterCommentForDiscount));

                    var _userInput1 = new EditText(this);
                    _userInput1.Text = order.DiscountComment ?? string.Empty;
                    alert1.SetView(_userInput1);

                    // Cancelling the comment dialog skips Save and UpdateUI, although the discount
                    // fields already hold the new values in memory.
                    alert1.SetPositiveButton(GetString(Resource.String.ok), (sender2, e12) =>
                    {
                        string input1 = _userInput1.Text;
                        order.DiscountComment = input1;
                        order.Save();
                        UpdateUI();
                    });

                    alert1.SetNegativeButton(GetString(Resource.String.cancel), (sender1, e12) =>
                    {
                    });

                    alert1.SetCancelable(false);

                    var dialog1 = alert1.Create();
                    dialog1.Show();
                    dialog1.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);
                }
                catch
                {
                }
            });

            alert.SetNegativeButton(GetString(Resource.String.cancel), (sender1, e1) =>
            {
            });

            alert.SetCancelable(false);

            var dialog = alert.Create();
            dialog.Show();
            dialog.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);
        }

		/// <summary>
		/// Send flow, in order: download the salesman list, confirm with the user, pick a ship
		/// date, pick a salesman, then send. A download failure that leaves no usable list stops
		/// the flow here with an error dialog.
		/// </summary>
		private void SendOrders()
		{
			try
			{
				GetSalesmanList();
			}
			catch
			{
				this.DisplayDialog(GetString(Resource.String.error), GetString(Resource.String.cantdownloadsalesmanlist));
				return;
			}

			Android.App.AlertDialog.Builder alert = new Android.App.AlertDialog.Builder(this);
			alert.SetMessage(GetString(Resource.String.sendorder));
			alert.SetTitle(GetString(Resource.String.noentries));
			alert.SetPositiveButton(GetString(Resource.String.yes), (sender1, e1) =>
			{
				// Send order
				SelectShipDate();
			});

			alert.SetNegativeButton(GetString(Resource.String.no), (sender1, e1) =>
			{
				return;
			});

			alert.SetCancelable(true);

			Android.App.AlertDialog dialog = alert.Create();
			dialog.Show();
		}

		/// <summary>
		/// Filled by LoadSalesman and kept between sends, so a later failed download can fall back
		/// to the previous list.
		/// </summary>
		List<Salesman> SalesmanList;
		/// <summary>
		/// Downloads the salesman list over the custom protocol: greeting, auth string, command,
		/// file transfer into a temp file, then goodbye and close. Any failure is logged and
		/// rethrown only when no list is loaded yet; otherwise the earlier list stays in use and
		/// the method returns normally.
		/// </summary>
		private void GetSalesmanList()
		{
			StringBuilder errors = new StringBuilder();
			DateTime start = DateTime.Now;

			try
			{
				DrameTia.Logger.CreateLog("downloading salesman list");

				using (var netAccess = new DrameTia.NetAccess())
				{
					bool error = false;

					try
					{
						netAccess.OpenConnection();
					}
					catch (Exception ex)
					{
						DrameTia.Logger.CreateLog(ex);
						errors.Append(string.Format("Error connecting to the server {0} : {1}", DrameTia.Config.ConnectionAddress, DrameTia.Config.Port));
						// Rethrown so the outer catch decides, from whether a list already exists,
						// if the failure reaches the caller.
						throw;
					}

					netAccess.WriteStringToNetwork("HELO");
					netAccess.WriteStringToNetwork(DrameTia.Config.GetAuthString());

					// Get the proper work
					netAccess.WriteStringToNetwork("GetSalesmenListCommand");

					var salesmanFile = Path.GetTempFileName();

					// A ReceiveFile result of 0 is taken to mean no file arrived.
					error = netAccess.ReceiveFile(salesmanFile) == 0;

					if (error)
					{
						if (errors.Length > 0)
							errors.Append(System.Environment.NewLine);
						errors.Append("No salesman list file received");
					}

					DrameTia.Logger.CreateLog("got salesman");

					// I am done
					netAccess.WriteStringToNetwork("Goodbye");
					netAccess.CloseConnection();

					if (error)
					{
						DrameTia.Logger.CreateLog("error downloading salesman ");
						throw new InvalidOperationException("No salesman list file received");
					}

					LoadSalesman(salesmanFile);

					// The temp file is removed only after a successful load.
					File.Delete(salesmanFile);
				}
			}
			catch (Exception ex)
			{
				DrameTia.Logger.CreateLog(ex);

				if (SalesmanList == null || SalesmanList.Count == 0)
					throw;
			}

			var time = DateTime.Now.Subtract(start);
			DrameTia.Logger.CreateLog("Total time downloading salesman: " + time.TotalSeconds.ToString());
		}

		/// <summary>
		/// Replaces the list with the file's contents. The first line is read and discarded, then
		/// each remaining line gives an id from field 0 (parsed with the invariant culture) and a
		/// name from field 1. A line such as "12,North" yields id 12 and name "North"; extra fields
		/// are ignored, and a line with fewer than two fields throws.
		/// </summary>
		private void LoadSalesman(string salesmansFile)
		{
			SalesmanList = new List<Salesman>();
			using (var sr = new StreamReader(salesmansFile))
			{
				var line1 = sr.ReadLine();
				while ((line1 = sr.ReadLine()) != null)
				{
					var strs = line1.Split(',');

					var Id = Convert.ToInt32(strs[0], CultureInfo.InvariantCulture);
					var salesmanName = strs[1];

					SalesmanList.Add(new Salesman() { Name = salesmanName, Id = Id });
				}
			}
		}

		/// <summary>
		/// Id and display name for one entry of the downloaded list.
		/// </summary>
		class Salesman
		{
			public string Name { get; set; }
			public int Id { get; set; }
		}

		/// <summary>
		/// Opens a date picker seeded with the order's ship date, or with today when none is set,
		/// and moves on to salesman selection once a date is chosen.
		/// </summary>
		private void SelectShipDate()
		{
			var date = order.ShipDate;
			if (date == DateTime.MinValue)
				date = DateTime.Now;

			var dialog = new DatePickerDialogFragment(this, date);
			dialog.DateSet += (sender, e) =>
			{
				// The picker raises DateSet with the chosen DateTime as the sender rather than in
				// the event arguments.
				DateTime theDate = (DateTime)sender;

				SelectSalesman(theDate);
			};
			dialog.Show(FragmentManager, null);
		}

		/// <summary>
		/// Single-choice list of downloaded salesmen with nothing preselected. OK with no selection
		/// does nothing. With a selection it stores the ship date and appends the salesman id to
		/// ExtraFields, then saves and sends.
		/// </summary>
		private void SelectSalesman(DateTime date)
		{
			Android.App.AlertDialog.Builder alert = new Android.App.AlertDialog.Builder(this);

			alert.SetTitle(this.GetString(Resource.String.distroandsalesmen));

			int which = -1;

			alert.SetSingleChoiceItems(SalesmanList.Select(x => x.Name).ToArray(), -1, (e, d) =>
			{
				which = d.Which;
			});

			alert.SetCancelable(false);

			alert.SetPositiveButton(GetString(Resource.String.ok), (e, s) =>
			{
				if (which > -1)
				{
					order.ShipDate = date;

					// ExtraFields is a '|'-separated list: "A=1" becomes "A=1|Salesman=12", and an
					// empty value becomes just "Salesman=12".
					if (!string.IsNullOrEmpty(order.ExtraFields))
						order.ExtraFields = order.ExtraFields + "|Salesman=" + SalesmanList[which].Id.ToString();
					else
						order.ExtraFields = "Salesman=" + SalesmanList[which].Id.ToString();
					order.Save();

					SendIt();
				}
			});

			alert.SetNegativeButton(this.GetString(Resource.String.cancel), (e, s) =>
			{
			});

			Android.App.AlertDialog dialog = alert.Create();
			dialog.Show();
		}

		/// <summary>
		/// Lock object guarding the sent flag inside SendIt.
		/// </summary>
		private object o = new object();
		/// <summary>
		/// Sends the order's batch at most once per screen instance. It stamps EndDate if unset,
		/// sends, and reports the result in a dialog; only a successful send removes the saved
		/// state and returns to the main screen when that dialog is dismissed.
		/// </summary>
		private void SendIt()
		{
			lock (o)
			{
				// A repeat call after a success only logs and shows nothing.
				if (sent)
				{
					DrameTia.Logger.CreateLog("Order already sent");
					return;
				}
				string theMessage = this.GetString(Resource.String.orderisdone);
				string theTitle = this.GetString(Resource.String.ordersuccess);

				bool error = false;
				try
				{
					if (order.EndDate == DateTime.MinValue)
					{
						order.EndDate = DateTime.Now;
						order.Save();
					}

					// First throws when no batch matches the order's BatchId; that lands in the
					// catch and is shown as a save error, leaving sent false so the user can
					// retry.
					DrameTia.DataAccess.SendTheOrders(new DrameTia.Batch[] { DrameTia.Batch.List.First(x => x.Id == order.BatchId) });
					sent = true;
				}
				catch (Exception ex)
				{
					DrameTia.Logger.CreateLog(ex);
					theMessage = this.GetString(Resource.String.errorsavingorder);
					theTitle = this.GetString(Resource.String.error);
					error = true;
				}

				Android.App.AlertDialog.Builder alert = new Android.App.AlertDialog.Builder(this);

				alert.SetMessage(theMessage);
				alert.SetTitle(theTitle);
				alert.SetPositiveButton(this.GetString(Resource.String.ok), (sender1, e1) =>
				{

				});

				alert.SetCancelable(true);

				Android.App.AlertDialog dialog = alert.Create();
				dialog.Show();
				// Navigation waits for the dismissal so the result message is seen first; after an
				// error the screen stays open.
				dialog.DismissEvent += (object sender, EventArgs e) =>
				{
					if (!error)
					{
						var state = CalbeRix.ActivityState.GetState(this.GetType().FullName);
						if (state != null)
							ActivityState.RemoveState(state);
						GoBackToMainActivity();
					}
				};
			}
		}
		
		/// <summary>
		/// Lets the user edit the order's comment text. OK assigns the comment to the order in
		/// memory only; saving is left to later steps that call Save.
		/// </summary>
		private void ShowCommentsDialog()
		{
			LayoutInflater layoutInflater = LayoutInflater.From(this);
			View promptView = layoutInflater.Inflate(Resource.Layout.PromptView, null);
			Android.App.AlertDialog.Builder alertDialogBuilder = new Android.App.AlertDialog.Builder(this);
			alertDialogBuilder.SetView(promptView);

			EditText userInput = promptView.FindViewById<EditText>(Resource.Id.editTextDialogEditText);

			userInput.Text = order.Comments;

			alertDialogBuilder.SetCancelable(false);
			alertDialogBuilder.SetPositiveButton(GetString(Resource.String.ok), (sender, e) =>
			{
				order.Comments = userInput.Text;
			});

			Android.App.AlertDialog alertDialog = null;
			alertDialogBuilder.SetNegativeButton(GetString(Resource.String.cancel), (sender, e) =>
			{
				alertDialog.Cancel();
			});
			alertDialog = alertDialogBuilder.Create();
			alertDialog.Show();

			alertDialog.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);
		}

		/// <summary>
		/// Set only after SendTheOrders returns without throwing.
		/// </summary>
		private bool sent = false;

        /// <summary>
        /// Back-key cleanup before the default handling. A presale order with no details that is
        /// alone in its batch has its batch deleted; otherwise it gets an EndDate if it has none.
        /// Any credit order with no details is deleted. The saved state is always removed.
        /// </summary>
        public override bool OnKeyDown(Keycode keyCode, KeyEvent e)
        {
            if (keyCode == Keycode.Back)
            {
                if (order.AsPresale)
                {
                    // The batch is deleted only when this order is the only one in it, so other
                    // orders sharing the batch keep it.
                    if (order.Details.Count == 0 && DrameTia.Order.Orders.Count(x => x.BatchId == order.BatchId) == 1)
                    {
                        var batch = DrameTia.Batch.List.FirstOrDefault(x => x.Id == order.BatchId);
                        if (batch != null)
                            batch.Delete();
                    }
                    else
                    {
                        if (order.EndDate == DateTime.MinValue)
                        {
                            order.EndDate = DateTime.Now;
                            order.Save();
                        }
                    }
                }

                if (order.OrderType == DrameTia.OrderType.Credit && order.Details.Count == 0)
                {
                    order.Delete();
                }

                var state1 = ActivityState.GetState(GetType().FullName);
                if (state1 != null)
                    ActivityState.RemoveState(state1);
            }

            return base.OnKeyDown(keyCode, e);
        }

        /// <summary>
        /// Created once in OnCreate; RefreshList swaps its Lines instead of replacing it, so list
        /// position and handlers survive refreshes.
        /// </summary>
        ListAdapter adapter;

        /// <summary>
        /// Intents arriving while the screen is on top are of two kinds. A lastDetail extra above
        /// zero means a child screen changed a detail: the list is rebuilt and scrolled to that
        /// detail, which is also remembered as lastDetail. Any other intent is handed to the scan
        /// decoder.
        /// </summary>
        protected override void OnNewIntent(Android.Content.Intent intent)
        {
            base.OnNewIntent(intent);

            int lastOrderDetailId = 0;
            if (intent.Extras != null && intent.Extras.Get(MineRenOrderCreditActivity.lastDetailIdIntent) != null)
                lastOrderDetailId = Convert.ToInt32(intent.Extras.Get(MineRenOrderCreditActivity.lastDetailIdIntent).ToString());

            if (lastOrderDetailId > 0)
            {
                RefreshList();

                // The detail is looked up after the rebuild so the scroll targets the refreshed
                // list.
                lastDetail = order.Details.FirstOrDefault(x => x.OrderDetailId == lastOrderDetailId);
                if (lastDetail != null)
                    SetViewToCurrentDetail(adapter.Lines, lastDetail);

                return;
            }

            handleDecodeData(intent);
        }

        /// <summary>
        /// Rebuilds lines from the order and pushes the result and the related ids into the
        /// existing adapter, then redraws. Lines without a detail are always filtered out here.
        /// </summary>
        public void RefreshList()
        {
            PrepareList();

            var temp = lines.Where(x => x.OrderDetail != null).ToList();

            adapter.Lines = temp;
            adapter.RelatedLines = relatedLines;
            adapter.NotifyDataSetChanged();
        }

        /// <summary>
        /// Unhooks the button handlers before disposing the views and adapter so no handler keeps
        /// the activity reachable, then clears the lines and requests a garbage collection.
        /// </summary>
        protected override void OnDestroy()
        {
            base.OnDestroy();

            if (CreditSectionActivityLayoutProd != null)
                CreditSectionActivityLayoutProd.Click -= CreditSectionActivityLayoutProd_Click;
            if (CreditSectionActivityLayoutViewCats != null)
                CreditSectionActivityLayoutViewCats.Click -= CreditSectionActivityLayoutViewCats_Click;
            if (CreditSectionActivityLayoutSearch != null)
                CreditSectionActivityLayoutSearch.Click -= CreditSectionActivityLayoutSearch_Click; 
            if (CreditSectionActivityLayoutDone != null)
                CreditSectionActivityLayoutDone.Click -= CreditSectionActivityLayoutDone_Click; 
            if (CreditSectionActivityLayoutSendOrder != null)
                CreditSectionActivityLayoutSendOrder.Click -= PreviouslyOrderedTemplateActivityLayoutSendOrder_Click;

            if (listView != null)
                listView.Dispose();
            if (clientName != null)
                clientName.Dispose();
            if (linesNumber != null)
                linesNumber.Dispose();
            if (qty != null)
                qty.Dispose();
            if (textView1 != null)
                textView1.Dispose(); 
            if (textView2 != null)
                textView2.Dispose();
            if (textView3 != null)
                textView3.Dispose();
            if (adapter != null)
                adapter.Dispose();
            if (CreditSectionActivityLayoutProd != null)
                CreditSectionActivityLayoutProd.Dispose();
            if (CreditSectionActivityLayoutViewCats != null)
                CreditSectionActivityLayoutViewCats.Dispose();
            if (CreditSectionActivityLayoutSearch != null)
                CreditSectionActivityLayoutSearch.Dispose();
            if (CreditSectionActivityLayoutDone != null)
                CreditSectionActivityLayoutDone.Dispose();
            if (CreditSectionActivityLayoutSendOrder != null)
                CreditSectionActivityLayoutSendOrder.Dispose();

            if (dialog != null)
                dialog.Dispose();
            if (lines != null)
                lines.Clear();

            GC.Collect();
        }

        /// <summary>
        /// Resolves a product from a scan intent using this screen's action string and adds it the
        /// same way as a direct scan.
        /// </summary>
        void handleDecodeData(Intent i)
        {
            var product = this.FindScannedProduct(ourIntentAction, i, order);

            if (product != null)
                ScanSingleProduct(product);
        }

        /// <summary>
        /// Scanner callback. The decoded code arrives as the sender, and the lookup and dialogs run
        /// on the UI thread because they touch views.
        /// </summary>
        public override void OnDecodeData(object sender, EventArgs e)
        {
            RunOnUiThread(() =>
            {
                var code = (string)sender;

                var product = this.FindScannedProduct(code, order);
                if (product != null)
                    ScanSingleProduct(product);
            });
        }

        /// <summary>
        /// Scrolls the list to the row showing the given detail, matched by OrderDetailId. Nothing
        /// happens when the detail is null, the list is empty or no row matches.
        /// </summary>
        private void SetViewToCurrentDetail(List<DrameTia.Line> source, DrameTia.OrderDetail detail)
        {
            if (detail == null)
                return; 

            if (source == null || source.Count == 0)
                return;

            int i = -1;
            for (int j = 0; j < source.Count; j++)
            {
                if (source[j].OrderDetail != null && source[j].OrderDetail.OrderDetailId == detail.OrderDetailId)
                {
                    i = j;
                    break;
                }
            }

            if (i != -1)
            {
                // The adapter is reassigned before SetSelection so the selection applies to the
                // current data.
                listView.Adapter = adapter;
                listView.SetSelection(i);
                adapter.NotifyDataSetChanged();
            }
        }

        /// <summary>
        /// Adds one scanned unit. Without a matching credit line, it asks whether the item is
        /// returned damaged or saleable and opens the add-item screen.
        /// </summary>
        private void ScanSingleProduct(DrameTia.Product prod)
        {
            // Determine the UoM
            var conversion = (float)1;
            DrameTia.UnitOfMeasure uom = null;

            if (!string.IsNullOrEmpty(prod.UoMFamily))
            {
                // Only the base unit of the product's family is considered, so scans are always
                // counted in base units; the conversion stays 1 when the product has no family or
                // no base unit is found.
                uom = DrameTia.UnitOfMeasure.List.FirstOrDefault(x => x.FamilyId == prod.UoMFamily && x.IsBase);

                if (uom != null)
                    conversion = uom.Conversion;
            }

            // Find the line for this product
            var detail = order.Details.FirstOrDefault(x => x.Product.ProductId == prod.ProductId && (order.OrderType == DrameTia.OrderType.Credit || x.IsCredit) && x.UnitOfMeasure == uom);

            if (detail != null)
            {
                // Increments by one unit. Damaged returns and presale orders leave inventory
                // untouched; otherwise inventory is adjusted by the base-unit conversion, which is
                // 1 in the common case.
                detail.Qty = detail.Qty + 1;
                if (!detail.Damaged && !order.AsPresale)
                    detail.Product.UpdateInventory(conversion, null, 1);
                SetViewToCurrentDetail(adapter.Lines, detail);
                order.Save();
                return;
            }

            AlertDialog.Builder alert = new AlertDialog.Builder(this);
            alert.SetTitle(GetString(Resource.String.addasreturnordamaged));
            var choices = new String[] { GetString(Resource.String.iReturnAsDamaged), GetString(Resource.String.iReturnAsSaleable) };

            // Starts at 0 so the damaged option is preselected. The chosen index is passed as
            // creditTypeId plus one: 1 for damaged, 2 for saleable.
            int which = 0;
            alert.SetSingleChoiceItems(choices, which, delegate (object sender, DialogClickEventArgs args)
            {
                which = args.Which;
            });

            alert.SetPositiveButton(GetString(Resource.String.ok), delegate (object sender, DialogClickEventArgs args)
            {
                if (which > -1)
                {
                    var type = DrameTia.DataAccess.ActivityProvider.CreateActivity("AddItemActivity").GetType();
                    using (Intent intent = new Intent(this, type))
                    {
                        intent.PutExtra("productId", prod.ProductId);
                        intent.PutExtra(orderIdIntent, order.OrderId);
                        intent.PutExtra("asCreditItem", "1");
                        intent.PutExtra("creditTypeId", which + 1);
                        StartActivity(intent);
                    }
                }
            });
            alert.SetNegativeButton(GetString(Resource.String.cancel), delegate (object senderb, DialogClickEventArgs ec)
            {
            });
            var dialog = alert.Create();

            alert.SetCancelable(false);
            dialog.Show();
        }

        /// <summary>
        /// Renders credit lines and handles their taps. It reads RelatedLines to lock child rows
        /// and Order to lock everything when the order is locked, and calls back into the activity
        /// to start screens and refresh totals.
        /// </summary>
        class ListAdapter : BaseAdapter
        {
            MineRenOrderCreditActivity activity;
            public List<DrameTia.Line> Lines { get; set; }
            public List<int> RelatedLines { get; set; }
            public DrameTia.Order Order { get; set; }

            public ListAdapter(MineRenOrderCreditActivity context, List<DrameTia.Line> productWithInventoryList)
            {
                Lines = productWithInventoryList;
                activity = context;
            }

            public override int Count
            {
                get { return Lines.Count; }
            }

            /// <summary>
            /// Items are reached through Lines directly, so no Java object is returned here.
            /// </summary>
            public override Java.Lang.Object GetItem(int position)
            {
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

            /// <summary>
            /// Builds or reuses a row. Recycled rows first lose their old click handlers so each
            /// tap fires once. Every clickable part carries the same T tag, which the handlers use
            /// to find the line and the views to update.
            /// </summary>
            public override View GetView(int position, View convertView, ViewGroup parent)
            {
                var cololor = new Color(255, 140, 0);
                // Remembered before convertView is replaced so the handler removal below runs only
                // on recycled rows.
                var createFromResources = convertView == null;

                var view = convertView ?? activity.LayoutInflater.Inflate(Resource.Layout.CreditSectionActivityRowLayout, parent, false);
                var productName = view.FindViewById<TextView>(Resource.Id.CreditSectionActivityRowLayoutMyTextViewName);
                var lastSoldDate = view.FindViewById<TextView>(Resource.Id.CreditSectionActivityRowLayoutMyTextViewLastDate);
                var lastSoldQty = view.FindViewById<TextView>(Resource.Id.CreditSectionActivityRowLayoutMyTextViewLastQty);
                var lastSoldPrice = view.FindViewById<TextView>(Resource.Id.CreditSectionActivityRowLayoutMyTextViewLastPrice);
                var currentPrice = view.FindViewById<TextView>(Resource.Id.CreditSectionActivityRowLayoutMyTextViewCurrentPrice);
                var prodWeek = view.FindViewById<TextView>(Resource.Id.CreditSectionActivityRowLayoutMyTextViewPerWeek);
                var onhand = view.FindViewById<TextView>(Resource.Id.CreditSectionActivityRowLayoutMyTextViewOnHand);
                var uomTextView = view.FindViewById<TextView>(Resource.Id.CreditSectionActivityRowLayoutMyTextViewUOM);
                var uomLayout = view.FindViewById<LinearLayout>(Resource.Id.CreditSectionActivityRowLayoutMyLayoutUOM);
                var lastSoldQtyLayout = view.FindViewById<LinearLayout>(Resource.Id.HorizontalScrolllinearqty);
                var lastSoldPriceLayout = view.FindViewById<LinearLayout>(Resource.Id.HorizontalScrolllinearprice);
                productName.SetTextColor(cololor);

                lastSoldDate.SetTextColor(cololor);
                lastSoldQty.SetTextColor(cololor);
                lastSoldPrice.SetTextColor(cololor);
                currentPrice.SetTextColor(cololor);
                prodWeek.SetTextColor(cololor);
                onhand.SetTextColor(cololor);

                var line = Lines[position];

                // The unit row is hidden for lines without a detail or without a unit of measure.
                uomLayout.Visibility = line.OrderDetail == null || line.OrderDetail.UnitOfMeasure == null ? ViewStates.Gone : ViewStates.Visible;
                if (line.OrderDetail != null && line.OrderDetail.UnitOfMeasure != null)
                {
                    uomTextView.SetTextColor(cololor);
                    uomTextView.Text = activity.GetString(Resource.String.unit) + line.OrderDetail.UnitOfMeasure.Name;
                }

                var orderedTextbox = view.FindViewById<Button>(Resource.Id.CreditSectionActivityRowLayoutMyEditTextOrdered);

                // One tag instance per bind. It holds the line, the ordered button and the on-hand
                // label that SetQtyFromDialog updates. InitialQty receives the last-sold-date
                // view.
                orderedTextbox.Tag = productName.Tag = new T() { Line = line, Ordered = orderedTextbox, OnHand = onhand, InitialQty = lastSoldDate };
                
                productName.Text = line.Product.Name;

                bool res = false;
                
                if (line.OrderDetail !=  null)
                {
                    // Rows whose detail is referenced by another credit detail cannot be edited
                    // here; their quantity follows the parent.
                    res = RelatedLines.Any(x => x == line.OrderDetail.OrderDetailId);
                }

                orderedTextbox.Enabled = !res && !Order.Locked();
                
                if (!createFromResources)
                {
                    orderedTextbox.Click -= orderedTextboxHandleClick;
                    productName.Click -= ProductNameClickedHandler;
                    if (lastSoldQtyLayout != null)
                        lastSoldQtyLayout.Click -= ProductNameClickedHandler;
                    if (lastSoldPriceLayout != null)
                        lastSoldPriceLayout.Click -= ProductNameClickedHandler;
                    uomLayout.Click -= ProductNameClickedHandler;
                }

                onhand.Text = activity.GetString(Resource.String.qtyonhand) + Math.Round(line.Product.CurrentInventory, DrameTia.Config.Round).ToString(CultureInfo.CurrentCulture);

                if (Order.Locked())
                {
                    orderedTextbox.Enabled = false;
                }

                // Lines built from order details are always new, so the previous-order columns are
                // blank in this screen.
                if (line.NewProduct)
                {
                    lastSoldDate.Text = string.Empty;
                    if (lastSoldQty != null)
                    lastSoldQty.Text = string.Empty;
                    lastSoldPrice.Text = string.Empty;
                    prodWeek.Text = string.Empty;
                }
                else
                {
                    lastSoldDate.Text = activity.GetString(Resource.String.lastsolddate) + line.PreviousOrderedDate;
                    if (lastSoldQty != null)
                    lastSoldQty.Text = activity.GetString(Resource.String.qtyorderedshort) + line.PreviousOrderedQty.ToString(CultureInfo.CurrentCulture);
                    lastSoldPrice.Text = activity.GetString(Resource.String.lastsoldprice) + line.PreviousOrderedPrice.ToString("C", CultureInfo.CurrentCulture);
                    prodWeek.Text = activity.GetString(Resource.String.perweek) + line.PerWeek.ToString(CultureInfo.CurrentCulture);
                }
                // Prices are shown negated: a stored -3.50 appears as 3.50 in the row.
                currentPrice.Text = activity.GetString(Resource.String.currentprice) + (line.CurrentPrice*-1).ToString("C", CultureInfo.CurrentCulture);

                // The button shows weight for weighed products and quantity otherwise; "+" marks a
                // line with no detail yet.
                if (line.OrderDetail != null)
                {
                    if (line.Product.SoldByWeight)
                        orderedTextbox.Text = line.OrderDetail.Weight.ToString(CultureInfo.CurrentCulture);
                    else
                        orderedTextbox.Text = line.OrderDetail.Qty.ToString(CultureInfo.CurrentCulture);
                }
                else
                    orderedTextbox.Text = "+";

                productName.Click += ProductNameClickedHandler;
                orderedTextbox.Click += orderedTextboxHandleClick;
                if (lastSoldQtyLayout != null)
                {
                    lastSoldQtyLayout.Click += ProductNameClickedHandler;
                    lastSoldQtyLayout.Tag = productName.Tag;
                }

                if (lastSoldPriceLayout != null)
                {
                    lastSoldPriceLayout.Click += ProductNameClickedHandler;
                    lastSoldPriceLayout.Tag = productName.Tag;
                }

                uomLayout.Click += ProductNameClickedHandler;
                uomLayout.Tag = productName.Tag;

                var order = activity.order;
                if (order.Dexed || order.Voided || order.Finished)
                {
                    orderedTextbox.Enabled = false;
                }

                // For credit details the quantity column is repurposed to show whether the item is
                // returned damaged or saleable, overriding the text set above.
                if (line.OrderDetail != null && line.OrderDetail.IsCredit && lastSoldQty != null)
                {
                    lastSoldQty.Text = line.OrderDetail.Damaged ? activity.GetString(Resource.String.iReturnAsDamaged) : activity.GetString(Resource.String.iReturnAsSaleable);
                }

                return view;
            }

            /// <summary>
            /// Opens the add-item screen in credit mode: by detail id when the line already has a
            /// detail, otherwise by product id. Locked orders show a warning, and related child
            /// rows are ignored.
            /// </summary>
            void ProductNameClickedHandler(object sender, EventArgs e)
            {
                activity.RecordGAEvent("Product name button");
                if (activity.order.Locked())
                {
                    this.activity.DisplayDialog(activity.GetString(Resource.String.warning), activity.GetString(Resource.String.ordershouldbereset));
                    return;
                }

                var view = sender as View;
                var t = view.Tag as T;

                if (t.Line.OrderDetail != null && RelatedLines.Contains(t.Line.OrderDetail.OrderDetailId))
                    return;

                if (t.Line.OrderDetail != null)
                {
                    var type = DrameTia.DataAccess.ActivityProvider.CreateActivity("AddItemActivity").GetType();
                    Intent i = new Intent(activity, type);

                    i.PutExtra("orderDetail", t.Line.OrderDetail.OrderDetailId);
                    i.PutExtra(MineRenOrderCreditActivity.orderIdIntent, activity.order.OrderId);
                    i.PutExtra("asCreditItem", "1");

                    activity.StartActivity(i);
                    return;
                }

                var type1 = DrameTia.DataAccess.ActivityProvider.CreateActivity("AddItemActivity").GetType();
                Intent i1 = new Intent(activity, type1);

                i1.PutExtra("productId", t.Line.Product.ProductId);
                i1.PutExtra(MineRenOrderCreditActivity.orderIdIntent, activity.order.OrderId);
                i1.PutExtra("asCreditItem", "1");

                activity.StartActivity(i1);
            }
            
            /// <summary>
            /// Quantity button. Lines tied to a parent detail, and products that have a
            /// "relateditem" extra property (matched case-insensitively), go to the add-item screen
            /// so the related item is handled there. Anything else gets an inline quantity dialog,
            /// prefilled with the current weight or quantity.
            /// </summary>
            void orderedTextboxHandleClick(object sender, EventArgs e)
            {
                activity.RecordGAEvent("Set qty button");
                Button t = sender as Button;
                T theTag = t.Tag as T;

                if (theTag.Line.OrderDetail != null && theTag.Line.OrderDetail.RelatedOrderDetail > 0)
                {
                    var type = DrameTia.DataAccess.ActivityProvider.CreateActivity("AddItemActivity").GetType();
                    Intent i = new Intent(activity, type);

                    i.PutExtra("orderDetail", theTag.Line.OrderDetail.OrderDetailId);
                    i.PutExtra(MineRenOrderCreditActivity.orderIdIntent, activity.order.OrderId);
                    i.PutExtra("asCreditItem", "1");

                    activity.StartActivity(i);
                    return;
                }

                Tuple<string, string> exprop = null;
                foreach (var item in theTag.Line.Product.ExtraProperties)
                {
                    if (item.Item1.ToLowerInvariant() == "relateditem")
                    {
                        exprop = item;
                        break;
                    }
                }

                if (theTag.Line.Product.ExtraProperties != null && exprop != null)
                {
                    var type = DrameTia.DataAccess.ActivityProvider.CreateActivity("AddItemActivity").GetType();
                    Intent i = new Intent(activity, type);

                    i.PutExtra("productId", theTag.Line.Product.ProductId);
                    i.PutExtra(MineRenOrderCreditActivity.orderIdIntent, activity.order.OrderId);
                    i.PutExtra("asCreditItem", "1");

                    activity.StartActivity(i);
                    return;
                }

                Android.App.AlertDialog.Builder alert = new Android.App.AlertDialog.Builder(activity);

                alert.SetMessage(theTag.Line.Product.Name);
                alert.SetTitle(this.activity.GetString(Resource.String.quantity));

                var edit = new EditText(activity);
                // The row's tag travels with the edit box so SetQtyFromDialog can find the line
                // and views when the dialog closes.
                edit.Tag = t.Tag;

                if (t != null && t.Tag as T != null && (t.Tag as T).Line.OrderDetail != null)
                {
                    if ((t.Tag as T).Line.Product.SoldByWeight)
                        edit.Text = (t.Tag as T).Line.OrderDetail.Weight.ToString(CultureInfo.CurrentCulture);
                    else
                        edit.Text = (t.Tag as T).Line.OrderDetail.Qty.ToString(CultureInfo.CurrentCulture);
                }

                edit.SetSelectAllOnFocus(true);
                edit.InputType = InputTypes.NumberFlagDecimal;
                alert.SetView(edit);

                alert.SetPositiveButton(activity.GetString(Resource.String.set), (sender1, e1) =>
                {
                    SetQtyFromDialog(edit);
                });

                alert.SetNegativeButton(activity.GetString(Resource.String.cancel), (sender1, e1) =>
                {
                });

                alert.SetCancelable(false);

                var dialog = alert.Create();
                dialog.Show();
                dialog.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);
            }

            /// <summary>
            /// Applies the typed value to the line and order. Zero or empty text deletes the
            /// detail. For weighed products only the weight of an existing detail changes. A line
            /// without a detail gets a new one at CurrentPrice. A changed quantity is written back
            /// with an inventory adjustment. The row labels and the menu are then refreshed, and
            /// the whole list is rebuilt after a deletion.
            /// </summary>
            void SetQtyFromDialog(object sender)
            {
                EditText editText = sender as EditText;
                T theTag = editText.Tag as T;

                bool deleted = false;

                if (activity.order.Locked())
                    return;

                if (editText.Text.Length > 0)
                {
                    float currQty;
                    // Parsing uses the current culture; unparsable text shows an error and changes
                    // nothing.
                    if (!float.TryParse(editText.Text, out currQty))
                    {
                        activity.DisplayDialog(activity.GetString(Resource.String.error), activity.GetString(Resource.String.invalidNumber));
                        currQty = 0;
                        return;
                    }
                    if (currQty == 0)
                    {
                        if (theTag.Line.OrderDetail != null)
                        {
                            activity.order.DeleteDetail(theTag.Line.OrderDetail,true);
                            theTag.Line.OrderDetail = null;
                            activity.order.Save();
                            activity.Changed = true;
                            deleted = true;
                            activity.DisplayDialog(activity.GetString(Resource.String.ordersuccess), activity.GetString(Resource.String.itemRemoved));
                        }
                    }
                    else if (theTag.Line.Product.SoldByWeight)
                    {
                        if (theTag.Line.OrderDetail != null)
                        {
                            theTag.Line.OrderDetail.Weight = currQty;
                            activity.Changed = true;
                            activity.order.Save();
                        }
                    }
                    else if (theTag.Line.OrderDetail == null)
                    {
                        // Inventory is reduced only for regular orders. With inventory tracked and
                        // negative stock not allowed, the quantity is capped at stock on hand:
                        // asking for 5 with 3 on hand warns and uses 3, and with 0 or less on hand
                        // the quantity becomes 0 and no detail is created.
                        if (DrameTia.Config.TrackInventory && activity.order.OrderType == DrameTia.OrderType.Order)
                        {
                            if (theTag.Line.Product.CurrentInventory < currQty && !DrameTia.Config.CanGoBelow0)
                            {
                                activity.DisplayDialog(activity.GetString(Resource.String.warning), string.Format(activity.GetString(Resource.String.thereisonly), theTag.Line.Product.Name));
                                if (theTag.Line.Product.CurrentInventory > 0)
                                    editText.Text = theTag.Line.Product.CurrentInventory.ToString(CultureInfo.CurrentCulture);
                                else
                                    editText.Text = string.Empty;

                                currQty = theTag.Line.Product.CurrentInventory;
                            }

                            if (currQty < 0)
                                currQty = 0;

                            theTag.Line.Product.UpdateInventory(currQty, null, -1);
                        }
                        else if (activity.order.OrderType == DrameTia.OrderType.Order)
                        {
                            theTag.Line.Product.UpdateInventory(currQty, null, -1);
                        }

                        if (currQty > 0)
                        {
                            // The new detail takes the line's displayed price as both its price
                            // and its expected price.
                            theTag.Line.OrderDetail = new DrameTia.OrderDetail(theTag.Line.Product, currQty, activity.order);
                            theTag.Line.OrderDetail.Price = theTag.Line.CurrentPrice;
                            theTag.Line.OrderDetail.ExpectedPrice = theTag.Line.CurrentPrice;
                            activity.order.AddDetail(theTag.Line.OrderDetail);
                            activity.Changed = true;
                            activity.order.Save();
                        }
                    }
                    else if (theTag.Line.OrderDetail.Qty != currQty)
                    {
                        // The difference is converted to base units before adjusting stock:
                        // changing 2 to 5 with a unit conversion of 12 adds 36 to inventory.
                        // Damaged returns leave stock as is.
                        float conversion = 1;
                        if (theTag.Line.OrderDetail.UnitOfMeasure != null)
                            conversion = theTag.Line.OrderDetail.UnitOfMeasure.Conversion;

                        if (!theTag.Line.OrderDetail.Damaged)
                        {
                            theTag.Line.Product.UpdateInventory((currQty - theTag.Line.OrderDetail.Qty) * conversion, null, 1);
                        }

                        theTag.Line.OrderDetail.Qty = currQty;
                        
                        activity.Changed = true;
                        activity.order.Save();
                    }
                }
                else
                {
                    if (theTag.Line.OrderDetail != null)
                    {
                        activity.order.DeleteDetail(theTag.Line.OrderDetail, true);
                        theTag.Line.OrderDetail = null;
                        activity.order.Save();
                        activity.Changed = true;
                        deleted = true;
                    }
                }

                // The on-hand label is refreshed from the product after any inventory change
                // above, without rebinding the whole row.
                theTag.OnHand.Text = activity.GetString(Resource.String.qtyonhand) + Math.Round(theTag.Line.Product.CurrentInventory, DrameTia.Config.Round).ToString(CultureInfo.CurrentCulture);

                if (theTag.Line.OrderDetail != null)
                {
                    if (theTag.Line.Product.SoldByWeight)
                        theTag.Ordered.Text = theTag.Line.OrderDetail.Weight.ToString(CultureInfo.CurrentCulture);
                    else
                        theTag.Ordered.Text = theTag.Line.OrderDetail.Qty.ToString(CultureInfo.CurrentCulture);
                }
                else
                    theTag.Ordered.Text = "+";
                
                // Menu items can depend on the order's contents, so the menu is rebuilt after
                // every edit.
                activity.InvalidateOptionsMenu();

                // A deleted detail no longer belongs in the list, so the lines are rebuilt and the
                // row disappears.
                if (deleted)
                    activity.RefreshList();
            }

            /// <summary>
            /// Tag object shared by the clickable parts of a row. It derives from Java.Lang.Object
            /// because Android view tags must be Java objects.
            /// </summary>
            class T : Java.Lang.Object
            {
                public DrameTia.Line Line { get; set; }
                public TextView OnHand { get; set; }
                public TextView InitialQty { get; set; }
                public Button Ordered { get; set; }
            }
        }
    }
}
