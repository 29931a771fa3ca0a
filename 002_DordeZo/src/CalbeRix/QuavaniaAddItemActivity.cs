/*
 * Lets the user add a product to an order, or edit one of its lines, by entering quantity, price,
 * comments, an ideal quantity and a lot. OnCreate reads ids from the intent extras, finds the
 * order, the optional line and the product, fills the fields and wires the handlers. OnStart
 * records those ids in ActivityState, and the back key removes that record. The quantity and price
 * handlers keep the total label in step while typing. AddToOrderClicked validates the input, then
 * creates, merges or updates a line, adjusts product inventory, saves the order and the build-to
 * list, and calls FinishActivity to return to the order or credit screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;
using DrameTia;
using Android.Graphics;

namespace CalbeRix {
    /// <summary>
    /// SingleTop launch mode makes Android reuse the instance already on top of the task instead of
    /// stacking a second copy.
    /// </summary>
    [Activity(Label = "@string/addItem", MainLauncher = false, LaunchMode = LaunchMode.SingleTop)]
    public class QuavaniaAddItemActivity : ElmetroActivity {

        /// <summary>
        /// These keys name the intent extras, the entries OnStart writes into ActivityState.State,
        /// and the order id extra FinishActivity sends back.
        /// </summary>
        private const string orderIdIntent = "orderId";
        private const string orderDetailIdIntent = "orderDetail";
        /// <summary>
        /// The value under this key is a type id, and OnCreate treats the value 1 as damaged.
        /// </summary>
        private const string typeIntent = "creditTypeId";
		private const string productIdIntent = "productId";
		private const string asCreditItemIntent = "asCreditItem";

		private Order order;
		private OrderDetail orderDetail;
		private Product product;
		/// <summary>
		/// For a new line this is the price GetPriceForProduct returns; for an edited line it is
		/// the line's stored ExpectedPrice. Edits never change it, and it is written back to the
		/// line on save.
		/// </summary>
		private double expectedPrice;
		/// <summary>
		/// The current unit price. PriceChanged updates it on each valid parse, and
		/// AddToOrderClicked parses it again when priceChanged is set.
		/// </summary>
		private double price;
		/// <summary>
		/// Only FreeItemClicked sets this, and it stays true for the life of the screen. It exempts
		/// the line from the price floor checks and can make comments required.
		/// </summary>
		private bool freeBox;
		private bool damaged;
		private bool asCreditItem = false;
		/// <summary>
		/// Holds at most one invoice line, the client's most recent for this product, which
		/// LastSoldPriceClicked reads.
		/// </summary>
		IList<InvoiceDetail> source;
		private bool priceChanged;


        private TextView productNameLabel;
        private EditText qtyLabel;
        private EditText priceLabel;
        private TextView onHandLabel;
        private TextView totalLabel;
        private EditText commentsLabel;
        private Button addToOrderButton;
        private Button freeItemButton;
		private EditText idealEditText;
        private Button lspButton;
        private Button addLotButton;
        private Button productDetailsButton;
        /// <summary>
        /// Filled from the edited line, from the product's DEFAULT_LOT property, or from the lot
        /// dialog. AddToOrderClicked always copies it onto the saved line.
        /// </summary>
        private string lot = string.Empty;

        /// <summary>
        /// Error dialogs shown by AddToOrderClicked are kept here so OnDestroy can dispose them.
        /// </summary>
        List<AlertDialog> dialogs = new List<AlertDialog>();

        /// <summary>
        /// Opens a dialog with a quantity field and a lot field. For a new line only the lot is
        /// remembered; for an existing line the quantity decides whether the whole line takes the
        /// lot or the line is split.
        /// </summary>
        void AddLotButton_Click(object sender, EventArgs e)
        {

            AlertDialog.Builder builder = new AlertDialog.Builder(this);

            LinearLayout layout = new LinearLayout(this);
            layout.Orientation = Android.Widget.Orientation.Vertical;

            EditText edit1 = new EditText(this);
            EditText edit2 = new EditText(this);

            builder.SetMessage("");
            builder.SetTitle(product.Name);
            edit1.InputType = Android.Text.InputTypes.NumberFlagDecimal | Android.Text.InputTypes.ClassNumber;
            edit1.SetSelectAllOnFocus(true);
            edit2.InputType = Android.Text.InputTypes.ClassPhone;
            edit2.SetSelectAllOnFocus(true);

            edit1.Hint = GetString(Resource.String.quantity);
            // The quantity field is hidden for a new line because there is no existing quantity to
            // split.
            edit1.Visibility = (orderDetail == null) ? ViewStates.Gone : ViewStates.Visible;

            if (string.IsNullOrEmpty(lot))
            {
                edit2.Hint = GetString(Resource.String.lot);
            }
            else
            {
                edit2.Text = lot;
            }

            layout.AddView(edit1);
            layout.AddView(edit2);

            builder.SetView(layout);

            builder.SetPositiveButton(GetString(Resource.String.ok), (sender1, e1) => {

                // The typed lot is stored before the empty check, so an empty entry also clears
                // the remembered lot.
                lot = edit2.Text;
                if (string.IsNullOrEmpty(lot))
                {
                    return;
                }

                addLotButton.Text = lot;

                // Example of a split: the line holds 10 and the user enters 4. The line keeps 6,
                // and a new line of 4 with the lot copies the other fields and is marked
                // Substracted. Entering 10 relabels the whole line, and entering 12 shows an
                // error.
                if (orderDetail != null)
                {
                    // An empty or unparsable quantity leaves the line unchanged, although the
                    // button already shows the new lot.
                    if (edit1.Text.Length == 0)
                    {
                        return;
                    }

                    float qty;
                    if (!float.TryParse(edit1.Text, out qty))
                    {
                        return;
                    }

                    if (qty > orderDetail.Qty)
                    {
                        this.DisplayDialog(GetString(Resource.String.error_sign), GetString(Resource.String.only_fractionate));
                        return;
                    }
                    if (qty == orderDetail.Qty)
                    {
                        orderDetail.Lot = lot;
                        order.Save();
                        FinishActivity();
                        return;
                    }

                    // The total quantity across the two lines stays the same, so no inventory
                    // update is made here.
                    orderDetail.Qty = orderDetail.Qty - qty;

                    OrderDetail orderDet = new OrderDetail(product, qty, order);
                    orderDet.Comments = orderDetail.Comments;
                    orderDet.Damaged = orderDetail.Damaged;
                    orderDet.Deleted = orderDetail.Deleted;
                    orderDet.DexPrice = orderDetail.DexPrice;
                    orderDet.ExpectedPrice = orderDetail.ExpectedPrice;
                    orderDet.FromOffer = orderDetail.FromOffer;
                    orderDet.IsCredit = orderDetail.IsCredit;
                    orderDet.Lot = lot;
                    orderDet.Price = orderDetail.Price;
                    orderDet.Ordered = orderDetail.Ordered;
                    orderDet.Substracted = true;
                    orderDet.UnitOfMeasure = orderDetail.UnitOfMeasure;
                    orderDet.Weight = orderDetail.Weight;

                    order.AddDetail(orderDet);
                    order.Save();

                    FinishActivity();
                }


            });
            builder.SetNegativeButton(GetString(Resource.String.cancel), delegate { });
            builder.SetCancelable(false);

            

            // The soft input mode is set on the dialog's window after Show, so the keyboard opens
            // with the dialog.
            var dg = builder.Create();
            dg.Show();
            dg.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);
        }

		/// <summary>
		/// Each extra is read as an object, turned into a string and converted to an int, so both
		/// int and string extras work. Extras that are missing leave their ids at 0.
		/// </summary>
		protected override void OnCreate(Bundle bundle) {
			base.OnCreate(bundle);

			int orderId = 0;
			int orderDetailId = 0;
			int typeId = 0;
            int productId = 0;
			if (Intent.Extras != null && Intent.Extras.Get(orderIdIntent) != null) {
                orderId = Convert.ToInt32(Intent.Extras.Get(orderIdIntent).ToString());
			}
			if (Intent.Extras != null && Intent.Extras.Get(orderDetailIdIntent) != null) {
				orderDetailId = Convert.ToInt32(Intent.Extras.Get(orderDetailIdIntent).ToString());
			}
			if (Intent.Extras != null && Intent.Extras.Get(typeIntent) != null) {
				typeId = Convert.ToInt32(Intent.Extras.Get(typeIntent).ToString());
			}
			if (Intent.Extras != null && Intent.Extras.Get(asCreditItemIntent) != null) {
				// Any positive value marks the line as a credit item; OnStart stores it as "1" or
				// "0".
				asCreditItem = Convert.ToInt32(Intent.Extras.Get(asCreditItemIntent).ToString()) > 0;
            }
            if (Intent.Extras != null && Intent.Extras.Get(productIdIntent) != null) {
                productId = Convert.ToInt32(Intent.Extras.Get(productIdIntent).ToString());
            }

            // For an edited line this is later overwritten by the line's own Damaged flag.
            damaged = typeId == 1;

            order = (from x in Order.Orders
					 where x.OrderId == orderId
					 select x).FirstOrDefault();

			// When no order matches, the screen leaves before the layout is inflated. The view
			// fields then stay null, which is why OnDestroy checks each one.
			if (order == null) {
				string log = "Not found intent for PreviouslyOrderedTemplateActivity";
				Logger.CreateLog(log);
				GoBackToMainActivity();
				return;
			}

			SetContentView(Resource.Layout.QuavaniaaddItemOrderLayout);
			productNameLabel = FindViewById<TextView>(Resource.Id.productName);
			qtyLabel = FindViewById<EditText>(Resource.Id.quantityEditText);
			priceLabel = FindViewById<EditText>(Resource.Id.priceTextEdit);
			onHandLabel = FindViewById<TextView>(Resource.Id.OnHandLabel);
			totalLabel = FindViewById<TextView>(Resource.Id.totalValue);
			totalLabel.Text = "";
			commentsLabel = FindViewById<EditText>(Resource.Id.commentsLabel);
			addToOrderButton = FindViewById<Button>(Resource.Id.addToOrderButton);
			freeItemButton = FindViewById<Button>(Resource.Id.freeItemButton);
            lspButton = FindViewById<Button>(Resource.Id.lspButton);//Last sold price
            addLotButton = FindViewById<Button>(Resource.Id.addLotButton);
			idealEditText = FindViewById<EditText>(Resource.Id.idealEditText);
			idealEditText.Hint = GetString(Resource.String.ideal);
			idealEditText.Visibility = ViewStates.Visible;
			productDetailsButton = FindViewById<Button>(Resource.Id.productDetailsButton);

			// The price field is editable when either configuration flag allows it.
			priceLabel.Enabled = Config.UserCanChangePrices || Config.CanIncreasePrice;
			commentsLabel.InputType = Android.Text.InputTypes.TextFlagMultiLine;
			// Invisible hides the free item button but keeps its space in the layout.
			freeItemButton.Visibility = (order.OrderType == OrderType.Order && Config.AllowFreeItems) ? ViewStates.Visible : ViewStates.Invisible;
			qtyLabel.InputType = Android.Text.InputTypes.ClassNumber | Android.Text.InputTypes.NumberFlagDecimal;
			priceLabel.InputType = Android.Text.InputTypes.ClassNumber | Android.Text.InputTypes.NumberFlagDecimal;
			idealEditText.InputType = Android.Text.InputTypes.ClassNumber | Android.Text.InputTypes.NumberFlagDecimal;

			// A positive line id means an existing line is being edited; otherwise the product is
			// found by the productId extra.
			if (orderDetailId > 0) {
				orderDetail = (from x in order.Details
							   where x.OrderDetailId == orderDetailId
							   select x).FirstOrDefault();
				product = orderDetail.Product;
				damaged = orderDetail.Damaged;
			} else {
                product = Product.Find(productId, false);
			}

			productNameLabel.Text = product.Name;
			onHandLabel.Text = product.CurrentInventory.ToString(System.Globalization.CultureInfo.CurrentCulture);

			// A new line starts at quantity 1 with the looked-up price, so its total equals that
			// price. An edited line shows its stored values; for example, 3 at 2.50 shows a total
			// of 7.50.
			if (orderDetail == null) {
				expectedPrice = Product.GetPriceForProduct(product, order, asCreditItem, damaged);
				price = expectedPrice;
				// "C" formats as currency in the current culture. The handlers read these strings
				// back with NumberStyles.Currency.
				priceLabel.Text = expectedPrice.ToString("C");
				totalLabel.Text = expectedPrice.ToString("C");
				commentsLabel.Text = string.Empty;
				qtyLabel.Text = "1";
			} else {
				expectedPrice = orderDetail.ExpectedPrice;
				priceLabel.Text = orderDetail.Price.ToString("C");
				price = orderDetail.Price;
				qtyLabel.Text = orderDetail.Qty.ToString();
				commentsLabel.Text = orderDetail.Comments;
				totalLabel.Text = (orderDetail.Qty * orderDetail.Price).ToString("C");
			}

            lspButton.Visibility = Config.UseLSP ? ViewStates.Visible : ViewStates.Invisible;

			// The client's invoice lines for this product are sorted newest first and the first is
			// kept. The button shows the lspwidth text and that price. Its click handler is
			// attached only when such history exists; otherwise the button is hidden.
			if (Config.UseLSP) {
                IList<InvoiceDetail> tmp = InvoiceDetail.ClientProduct(order.Client.ClientId, product.ProductId).ToList();

                source = (from x in tmp
                          orderby x.Date descending
                          select x).Take(1).ToList();


                if (tmp != null && tmp.Count > 0)
                {
                    lspButton.Text = GetString(Resource.String.lspwidth) + source.ElementAt(0).Price.ToString("C");

                    lspButton.Click += LastSoldPriceClicked;
                }
                else
                {
                    lspButton.Visibility = ViewStates.Invisible;
                }
			} else {
				lspButton.Visibility = ViewStates.Invisible;
			}

			// The ideal field is prefilled from the BuildToQty entry for this client and product,
			// if one exists.
			var buildToQtyItem = BuildToQty.List.FirstOrDefault(x => x.ClientId == order.Client.ClientId && x.ProductId == product.ProductId);

			if (buildToQtyItem != null) {
				idealEditText.Text = buildToQtyItem.Qty.ToString();
			}

			productDetailsButton.Click += ViewProductDetails;

            priceLabel.AfterTextChanged += PriceChanged;
			priceLabel.FocusChange += PriceFocusChanged;
			freeItemButton.Click += FreeItemClicked;
			addToOrderButton.Click += AddToOrderClicked;
			qtyLabel.AfterTextChanged += QtyChanged;
			addLotButton.Click += AddLotButton_Click;

			// Dexed, voided or finished orders disable the inputs, but the lot and product detail
			// buttons stay enabled.
			if (order.Dexed || order.Voided || order.Finished) {
				idealEditText.Enabled = lspButton.Enabled = freeItemButton.Enabled = addToOrderButton.Enabled = priceLabel.Enabled = qtyLabel.Enabled = idealEditText.Enabled = false;
            }

            // Lot priority: the edited line's lot, then the product's DEFAULT_LOT extra property,
            // otherwise empty.
            if (orderDetail != null && !string.IsNullOrEmpty(orderDetail.Lot))
            {
                addLotButton.Text = orderDetail.Lot;
                lot = orderDetail.Lot;
            }
            else
            {
                Tuple<string, string> lotTuple = product.ExtraProperties.FirstOrDefault(x => x.Item1 == "DEFAULT_LOT");
                if (lotTuple != null)
                {
                    lot = lotTuple.Item2;
                }
            }

            if (!string.IsNullOrEmpty(lot))
            {
                addLotButton.Text = lot;
            }

            qtyLabel.SetSelectAllOnFocus(true);
            priceLabel.SetSelectAllOnFocus(true);

            // The intent is disposed only after every extra has been read above.
            Intent.Dispose();
        }


        /// <summary>
        /// State is recorded only when none exists for this activity type, so a restart does not
        /// overwrite it. The ids are stored as strings under the same keys as the intent extras.
        /// </summary>
        protected override void OnStart()
		{
			base.OnStart();

			ActivityState activityState = ActivityState.GetState(this.GetType().FullName);

			if (activityState == null)
			{
				activityState = new ActivityState();
				activityState.ActivityType = this.GetType().FullName;
				activityState.State[orderIdIntent] = order.OrderId.ToString();

                if (orderDetail != null)
                {
                    activityState.State[orderDetailIdIntent] = orderDetail.OrderDetailId.ToString();
                }

                activityState.State[typeIntent] = damaged ? "1":"0";

                if (product != null)
                {
                    activityState.State[productIdIntent] = product.ProductId.ToString();
                }
                activityState.State[asCreditItemIntent] = asCreditItem ? "1" : "0";

				ActivityState.AddState(activityState);
			}
		}

		protected override void OnResume() {
			base.OnResume();
			
			LoadNextActivity();
		}

       /// <summary>
       /// The back key drops this screen's saved state so it is not kept after the user leaves; the
       /// key is still passed to the base class.
       /// </summary>
       public override bool OnKeyDown(Keycode keyCode, KeyEvent e)
        {
            if (keyCode == Keycode.Back)
            {
                ActivityState activityState = ActivityState.GetState(this.GetType().FullName);
                if (activityState != null)
                {
                    ActivityState.RemoveState(activityState);
                }
            }

            return base.OnKeyDown(keyCode, e);
        }

        /// <summary>
        /// Handlers are detached first, then the view wrappers are disposed and the fields cleared.
        /// Every step checks for null because OnCreate can return before the views are found.
        /// </summary>
        protected override void OnDestroy() {
			base.OnDestroy();

            if (addLotButton != null)
            {
                addLotButton.Click -= AddLotButton_Click;
            }

            if (productDetailsButton != null) {
                productDetailsButton.Click -= ViewProductDetails;
            }
            if (priceLabel != null)
            {
                priceLabel.AfterTextChanged -= PriceChanged;
            }
            if (priceLabel != null) {
                priceLabel.FocusChange -= PriceFocusChanged;
            }
            if (freeItemButton != null) {
                freeItemButton.Click -= FreeItemClicked;
            }
            if (addToOrderButton != null) {
                addToOrderButton.Click -= AddToOrderClicked;
            }
            if (qtyLabel != null)
            {
                qtyLabel.AfterTextChanged -= QtyChanged;
            }
            if (lspButton != null)
            {
                lspButton.Click -= LastSoldPriceClicked;
            }

            if (productNameLabel != null)
            {
                productNameLabel.Dispose();
            }
            if (qtyLabel != null)
            {
                qtyLabel.Dispose();
            }
            if (idealEditText != null)
            {
                idealEditText.Dispose();
            }
            if (priceLabel != null)
            {
                priceLabel.Dispose();
            }
            if (onHandLabel != null)
            {
                onHandLabel.Dispose();
            }
            if (totalLabel != null)
            {
                totalLabel.Dispose();
            }
            if (commentsLabel != null)
            {
                commentsLabel.Dispose();
            }
            if (addToOrderButton != null)
            {
                addToOrderButton.Dispose();
            }
            if (freeItemButton != null)
            {
                freeItemButton.Dispose();
            }
            if (lspButton != null)
            {
                lspButton.Dispose();
            }
            if (addLotButton != null)
            {
                addLotButton.Dispose();
            }
            if (productDetailsButton != null)
            {
                productDetailsButton.Dispose();
            }

            productNameLabel = null;
            qtyLabel = null;
            priceLabel = null;
            onHandLabel = null;
            totalLabel = null;
            commentsLabel = null;
            addToOrderButton = null;
            freeItemButton = null;
            lspButton = null;
            idealEditText = null;

            productDetailsButton = null;


            // Disposes the error dialogs collected by AddToOrderClicked.
            foreach (var item in dialogs)
            {
                if (item != null)
                    item.Dispose();
            }

            System.GC.Collect();
        }

		/// <summary>
		/// Puts the most recent invoice price into the price field. Setting the text also fires
		/// PriceChanged, which updates price and priceChanged. QtyChanged is then called with null
		/// arguments to recompute the total.
		/// </summary>
		private void LastSoldPriceClicked(object sender, EventArgs e) {
			RecordGAEvent("Last sold price button");

			var lsp = source.ElementAt(0).Price;

			priceLabel.Text = lsp.ToString("C");
            QtyChanged(null, null);
		}

		/// <summary>
		/// When the field loses focus, the text is reformatted as currency; for example, "2.5"
		/// becomes "$2.50" in an en-US culture. Setting the text fires PriceChanged again. A parse
		/// failure clears the total.
		/// </summary>
		private void PriceFocusChanged(object sender, View.FocusChangeEventArgs e) {
			if (!e.HasFocus) {
                try
                {
                    double val = double.Parse(priceLabel.Text, System.Globalization.NumberStyles.Currency);
                    priceLabel.Text = val.ToString("C");
                    totalLabel.Text = (val * Convert.ToSingle(qtyLabel.Text)).ToString("C");
                }
                catch
                {
                    totalLabel.Text = "";
                }            
            }


		}

		/// <summary>
		/// Setting the zero currency text fires PriceChanged, which sets price to 0. The total is
		/// then recomputed.
		/// </summary>
		private void FreeItemClicked(object sender, EventArgs e) {
			RecordGAEvent("Free Item button");
			freeBox = true;
			priceLabel.Text = 0.0.ToString("C");
            QtyChanged(null, null);
		}

		void ViewProductDetails(object sender, EventArgs e) {
			RecordGAEvent("View product details button");

			// The using block disposes the intent after StartActivity has passed the client and
			// product ids.
			using (var intent = new Intent(this, typeof(ProductDetailsActivity))) {
				intent.PutExtra("clientId", order.Client.ClientId);
				intent.PutExtra(productIdIntent, product.ProductId);
				StartActivity(intent);
			}
		}

        /// <summary>
        /// The handler detaches itself while it runs, so its own writes to priceLabel.Text do not
        /// call it again. The finally block reattaches it on every path, returns included.
        /// </summary>
        private void PriceChanged(object sender, Android.Text.AfterTextChangedEventArgs e)
        {
            try
            {
                RecordGAEvent("Price changed");
                priceLabel.AfterTextChanged -= PriceChanged;

                // On a locked order the field is reset to the line's stored price.
                if (order.Locked())
                {
                    this.DisplayDialog(GetString(Resource.String.lockedorder), GetString(Resource.String.cannot_change_pricelocked));
                    priceLabel.Text = orderDetail.Price.ToString("C");
                    return;
                }

                // Empty text or a lone minus sign clears the total, so partly typed input is not
                // parsed.
                if (priceLabel.Text.Length == 0)
                {
                    totalLabel.Text = string.Empty;
                    return;
                }

                if (priceLabel.Text.Length == 1 && priceLabel.Text == "-")
                {
                    totalLabel.Text = string.Empty;
                    return;
                }

                try
                {
                    // A failed parse clears the total but keeps the last valid price.
                    price = double.Parse(priceLabel.Text, System.Globalization.NumberStyles.Currency);
                    totalLabel.Text = (price * Convert.ToSingle(qtyLabel.Text)).ToString("C");
                    priceChanged = true;
                }
                catch
                {
                    totalLabel.Text = "";
                }
            }
            catch
            { }
            finally
            {
                priceLabel.AfterTextChanged += PriceChanged;
            }
        }

        /// <summary>
        /// Uses the same detach and reattach guard as PriceChanged, so resetting qtyLabel.Text on a
        /// locked order does not recurse.
        /// </summary>
        private void QtyChanged(object sender, Android.Text.AfterTextChangedEventArgs e)
        {
            RecordGAEvent("Qty changed");
            try
            {
                qtyLabel.AfterTextChanged -= QtyChanged;

                if (order.Locked())
                {
                    this.DisplayDialog(GetString(Resource.String.lockedorder), GetString(Resource.String.cant_change_qtylocked));
                    qtyLabel.Text = orderDetail.Qty.ToString();
                    return;
                }

                if (qtyLabel.Text.Length == 0)
                {
                    totalLabel.Text = string.Empty;
                    return;
                }

                if (qtyLabel.Text.Length == 1 && qtyLabel.Text == "-")
                {
                    totalLabel.Text = string.Empty;
                    return;
                }

                try
                {
                    // The total is worked from the price text, not the price field; for example,
                    // 2.50 times 4 gives 10.00.
                    totalLabel.Text = (double.Parse(priceLabel.Text, System.Globalization.NumberStyles.Currency) * Convert.ToSingle(qtyLabel.Text)).ToString("C");
                }
                catch
                {
                    totalLabel.Text = "";
                }
            }
            catch
            { }
            finally
            {
                qtyLabel.AfterTextChanged += QtyChanged;
            }
        }

        /// <summary>
        /// Checks run in this order: quantity present and numeric, ideal numeric (empty counts as
        /// 0), price parsed again if edited, quantity nonzero, comments for free items, price
        /// floor, duplicate free line, zero-price rule, inventory. The first check that fails shows
        /// a dialog and returns, so nothing is saved.
        /// </summary>
        private void AddToOrderClicked(object sender, EventArgs e) {
			RecordGAEvent("Add to order button");

			if (qtyLabel.Text.Length == 0) {
                dialogs.Add(this.DisplayDialog(GetString(Resource.String.error_sign), GetString(Resource.String.empty_quantity)));
				return;
			}

            float qty = 0;
            float ideal = 0;
			try {
				qty = Convert.ToSingle(qtyLabel.Text);
			} catch {
                dialogs.Add(this.DisplayDialog(GetString(Resource.String.error_sign), GetString(Resource.String.empty_quantity)));
				return;
			}

			try {
				if (idealEditText.Text.Length > 0) {
					ideal = Convert.ToSingle(idealEditText.Text);
				} else {
					ideal = 0;
				}
			} catch {
                dialogs.Add(this.DisplayDialog(GetString(Resource.String.error_sign), GetString(Resource.String.invalid_ideal)));
				return;
			}

			try {
				// If the price was never edited, price keeps the value set in OnCreate.
				if (priceChanged) {
					price = double.Parse(priceLabel.Text, System.Globalization.NumberStyles.Currency);
				}
			} catch {
                dialogs.Add(this.DisplayDialog(GetString(Resource.String.error_sign), GetString(Resource.String.no_product_price)));
                return;
			}

			if (qty == 0) {
                dialogs.Add(this.DisplayDialog(GetString(Resource.String.error_sign), GetString(Resource.String.no_quantity)));
                return;
			}

			if (freeBox && Config.FreeItemsNeedComments && commentsLabel.Text.Length == 0) {
                dialogs.Add(this.DisplayDialog(GetString(Resource.String.lockedorder), GetString(Resource.String.free_item_need_comments)));
                return;
			}

            

            // The floor applies only when AnyPriceIsAcceptable is false and UserCanChangePrices is
            // true. Example: list price 5.00 and lowest acceptable 4.00; entering 3.50 is
            // rejected, but if the list price is itself 3.50 it passes. The second branch rejects
            // any price below the plain, non-credit, non-damaged price.
            if (!Config.AnyPriceIsAcceptable)
            {
                if (Config.UserCanChangePrices)
                {
                    if (order.OrderType == OrderType.Order && !asCreditItem && !freeBox && price < product.LowestAcceptablePrice && price != Product.GetPriceForProduct(product, order, asCreditItem, damaged))
                    {
                        dialogs.Add(this.DisplayDialog(GetString(Resource.String.lockedorder), GetString(Resource.String.price_below_acceptable_price)));
                        return;
                    }
                    

                    else if (order.OrderType == OrderType.Order && Config.CanIncreasePrice && price < Product.GetPriceForProduct(product, order, false, false))
                    {
                        dialogs.Add(this.DisplayDialog(GetString(Resource.String.lockedorder), GetString(Resource.String.price_below_acceptable_price)));
                        return;
                    }

                }
            }


            // A product may have only one zero-price line; the line being edited is excluded from
            // the search.
            if (freeBox || price == 0) {
				OrderDetail detail = (from x in order.Details
									  where x.Product.ProductId == product.ProductId && x.Price == 0 && x != orderDetail
									  select x).FirstOrDefault();

				if (detail != null) {
                    dialogs.Add(this.DisplayDialog(GetString(Resource.String.lockedorder), GetString(Resource.String.cannot_add_another_freeitem)));
                    return;
				}
            }

			// Products with these ids may have a zero price without the free item button. Any
			// other zero-price line is rejected unless any price is acceptable.
			var productIds = new List<int>{2679 , 2680, 2681, 2682 };
		    if (!productIds.Contains(product.ProductId) && !freeBox && price == 0 && !Config.AnyPriceIsAcceptable) {
                dialogs.Add(this.DisplayDialog(GetString(Resource.String.lockedorder), GetString(Resource.String.a_bill_is_not_an_item)));
                return;
            }

			OrderDetail orderDetail2 = null;


			// In this mode lines are never merged, and only inventory is checked. On-hand stock
			// plus the edited line's current quantity must cover the new quantity; for example, 5
			// on hand while editing a line of 3 allows up to 8.
			if (order.OrderType == OrderType.Order && Config.AlwaysAddItemsToOrder && !asCreditItem) {                
				if (Config.TrackInventory && product.CurrentInventory + (orderDetail != null ? orderDetail.Qty : 0) < qty && !Config.CanGoBelow0) {
                    dialogs.Add(this.DisplayDialog(GetString(Resource.String.lockedorder), GetString(Resource.String.no_enough_inventory)));
                    return;
				}
			} else {
				// od is the first line for this product of any kind, and its quantity is added
				// back before the inventory check.
				var od = (from x in order.Details
						  where x.Product.ProductId == product.ProductId
						  select x).FirstOrDefault();

                if (order.OrderType == OrderType.Order && Config.TrackInventory && !Config.CanGoBelow0 && !asCreditItem) {
					var toset = product.CurrentInventory;
					if (od != null) {
						toset = toset + od.Qty;
					}
					toset = toset - qty;

					if (toset < 0) {
                        dialogs.Add(this.DisplayDialog(GetString(Resource.String.lockedorder), GetString(Resource.String.no_enough_inventory)));
						return;
					}
				}

				// Finds a line with the same product, damaged flag, price and credit flag, to
				// merge into when nothing is being edited.
				orderDetail2 = (from x in order.Details
								where x.Product.ProductId == product.ProductId && x.Damaged == damaged && x.Price == price && x.IsCredit == asCreditItem
				                select x).FirstOrDefault();
			}

			// When merging, the matched line's quantity is replaced by the entered quantity, not
			// added to it.
			if (orderDetail2 != null && orderDetail == null) {
				orderDetail = orderDetail2;
			}

			if (orderDetail == null) {
				orderDetail = new OrderDetail(product, qty, order);
				orderDetail.Damaged = damaged;
                if (string.IsNullOrEmpty(lot))
                {
                    Tuple<string, string> lotTuple = product.ExtraProperties.FirstOrDefault(x => x.Item1 == "DEFAULT_LOT");
                    if (lotTuple != null)
                    {
                        orderDetail.Lot = lotTuple.Item2;
                    }
                }
                else
                {
                    orderDetail.Lot = lot;
                }
                
				order.AddDetail(orderDetail);
			} else {
				if (order.OrderType == OrderType.Order && !asCreditItem) {
					product.UpdateInventory(orderDetail.Qty, null, 1);
				} else if (order.OrderType == OrderType.Credit || asCreditItem) {
					if (!orderDetail.Damaged) {
						product.UpdateInventory(orderDetail.Qty, null, -1);
                    }
                }
            }

            orderDetail.Lot = lot;
			orderDetail.Qty = qty;
			orderDetail.Price = price;
			orderDetail.ExpectedPrice = expectedPrice;
            // DexPrice is rounded to four decimals; for example, 1.23456 becomes 1.2346.
            orderDetail.DexPrice = Math.Round(price, 4);
			orderDetail.Comments = commentsLabel.Text;

			if (asCreditItem) {
				orderDetail.IsCredit = true;
			}

			if (order.OrderType == OrderType.Order && !asCreditItem) {
				product.UpdateInventory(orderDetail.Qty, null, -1);
			} else if (order.OrderType == OrderType.Credit || asCreditItem) {
				if (!orderDetail.Damaged) {
					product.UpdateInventory(orderDetail.Qty, null, 1);
				}
			}
			order.Save();

			// An ideal above 0 creates or updates this client and product's BuildToQty entry, and
			// zero or empty removes it. The list is saved only when it changed.
			var buildToQtyItem = BuildToQty.List.FirstOrDefault(x => x.ClientId == order.Client.ClientId && x.ProductId == product.ProductId);
			bool changed = false;
			if (ideal > 0) {
				if (buildToQtyItem == null) {
					buildToQtyItem = new BuildToQty();
					buildToQtyItem.ClientId = order.Client.ClientId;
					buildToQtyItem.ProductId = product.ProductId;
					BuildToQty.List.Add(buildToQtyItem);
				}

				if (buildToQtyItem.Qty != ideal) {
					buildToQtyItem.Qty = ideal;
					changed = true;
				}
			} else if (buildToQtyItem != null) {
				BuildToQty.List.Remove(buildToQtyItem);
				changed = true;
			}

			if (changed) {
				BuildToQty.SaveList();
			}

			FinishActivity();
		}

		/// <summary>
		/// Credit items return to CreditSectionActivity; other lines return to the type
		/// ActivityProvider creates for "OrderDetailsActivity". Saved states above that screen are
		/// removed and ClearTop is set, so the stack unwinds to it. The order id and this line's id
		/// are passed back; after a split this is the original line's id.
		/// </summary>
		private void FinishActivity() {
			Type activityType;
			if (asCreditItem) {
				activityType = typeof(CreditSectionActivity);
			} else {
				activityType = DrameTia.DataAccess.ActivityProvider.CreateActivity("OrderDetailsActivity").GetType();
			}

			Intent intent = new Intent(this, activityType);
			ActivityState.RemoveStatesUntilGetType(activityType.FullName);
			intent.AddFlags(ActivityFlags.ClearTop);

			intent.PutExtra(orderIdIntent, order.OrderId);
			intent.PutExtra("lastDetail", orderDetail.OrderDetailId);

			StartActivity(intent);
		}
	}
}
