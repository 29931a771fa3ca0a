/*
 * Shows one screen where the user adds a product line to an order or edits an existing line, with
 * quantity, price, unit of measure, lot, discount, allowance and reason. OnCreate reads the intent
 * extras, finds the order, the optional line being edited and the product, and fills every
 * control. Change handlers keep the total label in step through CalculateTotal. AddToOrderClicked
 * checks quantity, reason, price and packaging, then RestOfTheAddMethod checks price limits,
 * credit limit, lot and duplicate lines, and Continue writes the OrderDetail, related lines,
 * inventory and discounts, saves the order and opens the order list screen again. The fields
 * order, orderDetail, product, currentUoM, expectedPrice and lotExp are shared by all these
 * handlers, and a scanned barcode for the same product raises the quantity by one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Android.Widget;
using DrameTia;
using static DrameTia.DataAccess;
using static Android.Widget.AdapterView;

namespace CalbeRix
{
    /// <summary>
    /// SingleTop launch mode means that when this activity is already at the top of the task,
    /// Android hands a new launch to that instance instead of stacking a second copy.
    /// </summary>
    [Activity(Label = "@string/addItem", MainLauncher = false, LaunchMode = LaunchMode.SingleTop)]
    public class AddItemActivity : ElmetroScannerActivity
    {
        /// <summary>
        /// These keys are read in OnCreate and written back into the ActivityState record in
        /// OnStart. They are also used to pass the order id and product id to the screens opened
        /// from here. The reason and unit-of-measure keys are only read and are never saved in
        /// OnStart.
        /// </summary>
        public const string orderIdIntent = "orderId";
        public const string orderDetailIdIntent = "orderDetail";
        public const string typeIntent = "creditTypeId";
        public const string productIdIntent = "productId";
        public const string asCreditItemIntent = "asCreditItem";
        public const string consignmentCountingIntent = "consignmentCountingIntent";
        public const string addedFromQrIntent = "addedFromQrIntent";
        public const string reasonIdIntent = "reasonIdIntent";
        public const string uomIdIntent = "uomIdIntent";

        /// <summary>
        /// A null orderDetail means a new line is being added. Continue can still point it at an
        /// existing compatible line before writing, so its value can change after OnCreate.
        /// </summary>
        Order order = null;
        OrderDetail orderDetail = null;
        Product product = null;
        /// <summary>
        /// Set only by AddOffer. Continue reads it to add free units to the quantity checked
        /// against inventory for quantity-for-quantity offers.
        /// </summary>
        Offer offerDet = null;

        /// <summary>
        /// This is a copy of the product's truck inventories, taken in OnCreate and listed by the
        /// lot picker. Dialog row 0 is the "new lot" entry, so picker row n maps to availableLots[n
        /// - 1].
        /// </summary>
        List<TruckInventory> availableLots = new List<TruckInventory>();

        /// <summary>
        /// True when the type extra equals 1, or taken from the line being edited. It selects
        /// damaged reasons, turns lot handling off, and is part of the line-matching rule in
        /// IsCompatible.
        /// </summary>
        bool damaged = false;
        bool asCreditItem = false;
        bool isVendor = false;
        bool consignmentCounting = false;
        /// <summary>
        /// Starts true so that PreviousLot_ItemSelected ignores the first selection event while a
        /// line is being edited. Without it, the spinner's initial selection would overwrite the
        /// lot text loaded from that line. After the first skip it stays false.
        /// </summary>
        bool ignoreChange = true;

        /// <summary>
        /// canChangePrice and isVendor together decide whether the price field is editable. Vendor
        /// status also skips the price validation in RestOfTheAddMethod.
        /// </summary>
        bool canChangePrice;
        /// <summary>
        /// The allowance comes from GetAllowance. It is subtracted once per unit of quantity from
        /// the total, and UoMSpinner_ItemSelected shows it multiplied by the current unit's
        /// conversion.
        /// </summary>
        double allowance;
        /// <summary>
        /// True only for presale orders of weight-sold products with a positive average weight.
        /// When true, totals are multiplied by product.Weight and the average-weight fields are
        /// shown.
        /// </summary>
        bool useAvgWeight;

        /// <summary>
        /// A positive value means the line was created by a scan before this screen opened. That
        /// value is shown as the quantity or weight, and leaving with the back key or a zero
        /// quantity removes the line again.
        /// </summary>
        float addedFromQr = 0;
        /// <summary>
        /// True for non-presale, non-damaged lines of products that use lots. It decides whether
        /// RestOfTheAddMethod takes the lot from the picker button or from the free-text field.
        /// </summary>
        bool useLot;
        /// <summary>
        /// DateTime.MinValue stands for "no expiration". The lot picker and the date picker update
        /// this field, and Continue copies it onto the line together with the lot.
        /// </summary>
        DateTime lotExp = DateTime.MinValue;
        List<Reason> reasonList = new List<Reason>();
        /// <summary>
        /// Price per unit of currentUoM before any user edit. UoMSpinner_ItemSelected rescales it,
        /// FreeItemClicked restores it, and Continue stores it as ExpectedPrice only when it is
        /// positive.
        /// </summary>
        double expectedPrice;
        /// <summary>
        /// On-hand quantity in base units. Every display divides it by the selected unit's
        /// conversion: 48 on hand with a conversion of 12 shows as 4.
        /// </summary>
        float ohInBase;

        UnitOfMeasure currentUoM;
        UnitOfMeasure baseUoM;
        /// <summary>
        /// Holds at most one entry, the client's most recent invoice line for this product. It
        /// stays null unless one of the two configuration flags checked in OnCreate loads it.
        /// </summary>
        IList<InvoiceDetail> source;

        #region Controls
        EditText lotView;

        Button productDetailsButton;
        Button addToOrderButton;
        TextView randomWeightLabel;
        TextView productNameLabel;
        TextView qtyTypeLabel;
        EditText qtyLabel;
        CheckBox oneLineWeightCheckbox;
        LinearLayout averageWeightLayout;
        TextView averageWeightLabel;
        TextView avgWeightTotalLabel;

        LinearLayout uomLinearLayout;
        Spinner uomSpinner;

        LinearLayout onHand_LotLayout;
        EditText lotEditText;
        Spinner previousLot;

        LinearLayout productLotLayout;
        Button productLotSpinner;

        EditText priceLabel;
        CheckBox freeItemCheckBox;
        Button lspButton;

        CheckBox taxCheckBox;
        LinearLayout allowanceLayout;
        TextView allowanceTV;

        TextView totalLabel;
        TextView onHandLabel;

        EditText commentsLabel;

        ImageView imageView;

        LinearLayout discountPerLine;
        RadioButton discountPercentage, discountAmount;
        EditText discountPercentageQty,discountAmountQty;
        TextView discountPercentageTotal;

        LinearLayout reasonLayout;
        Button reasonButton;

        LinearLayout lotExpLayout;
        Button lotExpirationButton;

        TextView onPoText;
        LinearLayout OnPoLayout;

        Button datePicker;
        #endregion

        #region Activity methods
        /// <summary>
        /// Reads the extras, finds the order, line and product, then sets up every control from
        /// them. It leaves early, before any control is filled, when the order or the product
        /// cannot be found.
        /// </summary>
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // This must run first, because the layout and the control fields it finds are used
            // from the free-item checkbox onward.
            InitializeActivity();

            int orderId = 0;
            // Each extra is read through ToString and then converted, so an int extra and a
            // numeric string extra both work. A missing extra keeps its default of 0 or false.
            if (Intent.Extras != null && Intent.Extras.Get(orderIdIntent) != null)
            {
                orderId = Convert.ToInt32(Intent.Extras.Get(orderIdIntent).ToString());
            }
            int orderDetailId = 0;
            if (Intent.Extras != null && Intent.Extras.Get(orderDetailIdIntent) != null)
            {
                orderDetailId = Convert.ToInt32(Intent.Extras.Get(orderDetailIdIntent).ToString());
            }
            int typeId = 0;
            if (Intent.Extras != null && Intent.Extras.Get(typeIntent) != null)
            {
                typeId = Convert.ToInt32(Intent.Extras.Get(typeIntent).ToString());
            }
            if (Intent.Extras != null && Intent.Extras.Get(asCreditItemIntent) != null)
            {
                // Any value above zero marks the line as a credit item.
                asCreditItem = Convert.ToInt32(Intent.Extras.Get(asCreditItemIntent).ToString()) > 0;
            }
            int productId = 0;
            if (Intent.Extras != null && Intent.Extras.Get(productIdIntent) != null)
            {
                productId = Convert.ToInt32(Intent.Extras.Get(productIdIntent).ToString());
            }
            if (Intent.Extras != null && Intent.Extras.Get(consignmentCountingIntent) != null)
            {
                consignmentCounting = Convert.ToInt32(Intent.Extras.Get(consignmentCountingIntent).ToString()) > 0;
            }
            if (Intent.Extras != null && Intent.Extras.Get(addedFromQrIntent) != null)
            {
                // The scanned amount is kept as a float because, for weight-sold products, it
                // becomes the weight shown in the quantity field.
                addedFromQr = Convert.ToSingle(Intent.Extras.Get(addedFromQrIntent).ToString());
            }
            int reasonId = 0;
            if (Intent.Extras != null && Intent.Extras.Get(reasonIdIntent) != null)
            {
                reasonId = Convert.ToInt32(Intent.Extras.Get(reasonIdIntent).ToString());
            }
            int uomId = 0;
            if (Intent.Extras != null && Intent.Extras.Get(uomIdIntent) != null)
            {
                uomId = Convert.ToInt32(Intent.Extras.Get(uomIdIntent).ToString());
            }

            // Type 1 marks a damaged line. For an existing line this value is replaced further
            // down by the line's own Damaged flag.
            damaged = typeId == 1;
            order = Order.Orders.FirstOrDefault(x => x.OrderId == orderId);
            // Without an order nothing on this screen can work, so the failure is logged and the
            // user is sent back to the main screen before any other setup runs.
            if (order == null)
            {
                var message = "Not found intent for add item activity";
                Logger.CreateLog(message);
                GoBackToMainActivity();
                return;
            }

            if (order.Client.ExtraProperties != null)
            {
                // Both the property key and its value are compared in upper case, so "Vendor" with
                // "yes" also counts as a vendor client.
                var vendorProp = order.Client.ExtraProperties.FirstOrDefault(x => x.Item1.ToUpperInvariant() == "VENDOR");
                if (vendorProp != null && vendorProp.Item2.ToUpperInvariant() == "YES")
                    isVendor = true;
            }

            orderDetail = order.Details.FirstOrDefault(x => x.OrderDetailId == orderDetailId);
            // Invisible rather than Gone keeps the checkbox's space in the layout for order types
            // that cannot have free items.
            freeItemCheckBox.Visibility = (order.OrderType == OrderType.Order && Config.AllowFreeItems) ? ViewStates.Visible : ViewStates.Invisible;

            // An existing line brings its own product. A new line looks the product up by the id
            // extra, which yields null when that extra is absent or unknown.
            if (orderDetail != null)
                product = orderDetail.Product;
            else
                product = Product.Find(productId);

            if (product == null)
            {
                var message = "Not found product for add item activity";
                Logger.CreateLog(message);
                GoToPreviousActivity();
                return;
            }

            productNameLabel.Text = product.Name;
            // GetAllowance reads order, orderDetail and damaged, so it has to be called after all
            // three are set.
            allowance = GetAllowance();
            
            canChangePrice = Config.CanChangePrice(order, product, asCreditItem);

            // A new line starts at quantity 1 with no comments. oldqty is the quantity used to
            // scale the allowance subtracted from the first total.
            float qty = 1;
            bool isFreeBox = false;
            float oldqty = 1;
            string comments = "";
            double price;

            if (product.SoldByWeight)
            {
                randomWeightLabel.Visibility = ViewStates.Visible;
                oneLineWeightCheckbox.Visibility = ViewStates.Visible;

                // This repeats the SoldByWeight test inside its own branch, so only presale orders
                // with a positive product weight switch to average-weight mode.
                useAvgWeight = product.SoldByWeight && order.AsPresale && product.Weight > 0;
                if (useAvgWeight)
                {
                    averageWeightLayout.Visibility = ViewStates.Visible;

                    averageWeightLabel.Text = product.Weight.ToString();
                }
            }
            else
            {
                oneLineWeightCheckbox.Visibility = ViewStates.Gone;
                randomWeightLabel.Visibility = ViewStates.Gone;
            }

            // For a new line the unit comes from the uom extra when one is given, otherwise the
            // product's default unit, otherwise its base unit. The expected price is then asked
            // for in that unit.
            if (orderDetail == null)
            {

                // An id that none of the product's units has leaves currentUoM null. The unit
                // spinner setup below then falls back to the first unit.
                if (uomId != 0)
                    currentUoM = product.UnitOfMeasures.FirstOrDefault(x => x.Id == uomId);
                else
                {
                    currentUoM = product.UnitOfMeasures.FirstOrDefault(x => x.IsDefault);
                    if (currentUoM == null)
                        currentUoM = product.UnitOfMeasures.FirstOrDefault(x => x.IsBase);
                }

                bool u = false;
                expectedPrice = Product.GetPriceForProduct(product, order, out u, asCreditItem, damaged, currentUoM);

                price = expectedPrice;
            }
            else
            {
                damaged = orderDetail.Damaged;

                if (product.UseLotAsReference)
                {
                    // The prompt is copied from lotEditText before that field is filled from the
                    // line further down.
                    previousLot.Prompt = lotEditText.Text;
                }

                isFreeBox = orderDetail.IsFreeItem;
                try
                {
                    freeItemCheckBox.Checked = isFreeBox;
                }
                catch
                {
                }
                // Editing starts from the line's stored quantity, expected price, price, unit and
                // comments, so the user sees exactly what was saved.
                qty = orderDetail.Qty;

                expectedPrice = orderDetail.ExpectedPrice;
                price = orderDetail.Price;
                currentUoM = orderDetail.UnitOfMeasure;
                comments = orderDetail.Comments;

                oldqty = orderDetail.Qty;
                // For weight-sold products outside presale, the quantity field holds the line's
                // weight and its label switches to pounds. A positive scanned amount replaces the
                // stored weight.
                if (orderDetail.Product.SoldByWeight && !order.AsPresale)
                {
                    qty = orderDetail.Weight;
                    qtyTypeLabel.Text = GetString(Resource.String.lbs);

                    if (addedFromQr > 0)
                        qty = addedFromQr;
                }

                // When a consignment is edited without counting, the field shows the updated new
                // count if one was set, otherwise the old count.
                if (order.OrderType == OrderType.Consignment)
                {
                    if (!consignmentCounting)
                    {
                        if (orderDetail.ConsignmentUpdated)
                            qty = orderDetail.ConsignmentNew;
                        else
                            qty = orderDetail.ConsignmentOld;
                    }
                }
            }

            baseUoM = product.UnitOfMeasures.FirstOrDefault(x => x.IsBase);

            // On-hand depends on whether the order is presale. It is kept in base units and only
            // divided for display.
            ohInBase = product.GetInventory(order.AsPresale);
            var ohInUomSelected = ohInBase;

            if (currentUoM != null)
                ohInUomSelected = ohInBase / currentUoM.Conversion;

            // oldqty becomes base units: 2 cases with a conversion of 12 gives 24. The first total
            // subtracts allowance times this value.
            if (currentUoM != null)
                oldqty *= currentUoM.Conversion;

            if (order.AsPresale && product.SoldByWeight && useAvgWeight)
                avgWeightTotalLabel.Text = product.Weight.ToString();

            // The price can be typed only when the line is not free and price changes are allowed
            // or the client is a vendor. Offers, locking and the free-item handler can change this
            // later.
            priceLabel.Enabled = !isFreeBox && (canChangePrice || isVendor);

            // A locked order keeps the screen read-only. The add button, the free checkbox, the
            // last-price button, both lot controls, price and quantity are all disabled together.
            if (order.Locked())
            {
                addToOrderButton.Enabled = freeItemCheckBox.Enabled = lspButton.Enabled = previousLot.Enabled = lotEditText.Enabled = priceLabel.Enabled = qtyLabel.Enabled = false;
            }

            imageView.Visibility = ViewStates.Gone;

            // While a consignment line is being counted, its quantity cannot be typed here.
            if (orderDetail != null && order.OrderType == OrderType.Consignment && consignmentCounting)
            {
                qtyLabel.Enabled = false;
            }

            // Lots are skipped for presale and damaged lines. When lots are used, the UseLot mode
            // shows a picker button, and otherwise the free-text lot field is used with an
            // optional spinner of earlier lots.
            useLot = !order.AsPresale && !damaged && (product.UseLot || product.UseLotAsReference);
            if (useLot && product.UseLot)
            {
                onHand_LotLayout.Visibility = ViewStates.Gone;
                productLotLayout.Visibility = ViewStates.Visible;

                // The picker button shows the line's saved lot. A new line, or a line with no lot,
                // keeps the button's layout text.
                if (orderDetail != null && !string.IsNullOrEmpty(orderDetail.Lot))
                {
                    productLotSpinner.Text = orderDetail.Lot;
                }

                productLotSpinner.Click += ProductLotSpinner_Click;

                // The expiration date is shown only when lot expirations are configured. It is
                // filled from the line when the line has a real date, and blanked with lotExp
                // reset otherwise.
                if (Config.UseLotExpiration)
                {
                    if (orderDetail != null && orderDetail.LotExpiration != DateTime.MinValue)
                    {
                        lotExpirationButton.Text = orderDetail.LotExpiration.ToShortDateString();
                        lotExp = orderDetail.LotExpiration;
                    }
                    else
                    {
                        lotExpirationButton.Text = "";
                        lotExp = DateTime.MinValue;
                    }

                    lotExpLayout.Visibility = ViewStates.Visible;
                }
            }
            else if (useLot && product.UseLotAsReference)
            {
                // The earlier-lots spinner is shown only when the product has at least two lot
                // entries and the second is not null.
                previousLot.Visibility = (product.UseLotAsReference && product.Lots != null && product.Lots.Length > 1 && product.Lots[1] != null) ?
                        ViewStates.Visible : ViewStates.Invisible;

                if (product.UseLotAsReference)
                {
                    if (previousLot.Visibility == ViewStates.Visible)
                    {
                        if (orderDetail != null)
                            lotEditText.Text = orderDetail.Lot;

                        previousLot.ItemSelected += PreviousLot_ItemSelected;
                        // Empty and null lot entries are left out of the spinner, so spinner
                        // positions do not line up with the indexes of product.Lots.
                        ArrayAdapter<string> aa = new ArrayAdapter<string>(this,
                            Android.Resource.Layout.SimpleSpinnerItem, product.Lots.Where(x => !string.IsNullOrEmpty(x)).ToArray());
                        aa.SetDropDownViewResource(Android.Resource.Layout.SimpleSpinnerDropDownItem);
                        previousLot.Adapter = aa;
                    }
                    else
                    {
                        if (orderDetail != null)
                            lotEditText.Text = orderDetail.Lot;
                        else
                        {
                            // With no spinner and no line to edit, the product's first lot entry
                            // is used as the default lot text.
                            if (product.Lots != null && product.Lots.Length > 0 && product.Lots[0] != null)
                                lotEditText.Text = product.Lots[0];
                        }
                    }
                }
                else
                    onHand_LotLayout.Visibility = ViewStates.Gone;
            }
            else
            {
                onHand_LotLayout.Visibility = ViewStates.Gone;
                productLotLayout.Visibility = ViewStates.Gone;
            }

            bool showLsp = false;

            // The copy is what the lot picker lists and what AddNewLot checks for duplicates.
            availableLots = new List<TruckInventory>(product.ProductInv.TruckInventories);

            // The key is compared in lower case, but the value has to be exactly "yes", so "Yes"
            // does not turn the button on.
            Tuple<string, string> ss = order.Client.NonVisibleExtraProperties != null ? order.Client.NonVisibleExtraProperties.FirstOrDefault(x => x.Item1.ToLower() == "uselsp") : null;
            showLsp = ss != null && ss.Item2 == "yes";

            if ((Config.UseLSP | showLsp) || Config.UseLastUoM)
            {
                var tempList = InvoiceDetail.ClientProduct(order.Client.ClientId, product.ProductId).ToList();
                // Sorting by date descending and taking one leaves only the latest invoice line,
                // or an empty list when the client never bought the product.
                source = tempList.OrderByDescending(x => x.Date).Select(x => x).Take(1).ToList();
            }

            lspButton.Visibility = ((Config.UseLSP | showLsp) ? ViewStates.Visible : ViewStates.Invisible);

            if (Config.UseLSP | showLsp)
            {
                if (source != null && source.Count > 0)
                {
                    // The button caption is the resource text followed by the latest price in
                    // currency format. Its click handler is attached only here, so
                    // LastSoldPriceClicked always finds an entry in source.
                    lspButton.Text = GetString(Resource.String.lsp) + source.ElementAt(0).Price.ToString("C");
                    lspButton.Click += LastSoldPriceClicked;
                }
                else
                {
                    lspButton.Visibility = ViewStates.Gone;
                }
            }
            else
            {
                lspButton.Visibility = ViewStates.Gone;
            }

            // A product with no units hides the whole unit row, and currentUoM can then stay null
            // for the rest of the screen.
            if (product.UnitOfMeasures.Count == 0)
            {
                uomLinearLayout.Visibility = ViewStates.Gone;
            }
            else
            {
                if (currentUoM == null)
                {
                    currentUoM = product.UnitOfMeasures.FirstOrDefault();
                }

                // The spinner lists units by ascending conversion. UoMSpinner_ItemSelected
                // rebuilds the same sorted list to turn a position back into a unit, so the two
                // sorts must stay the same.
                var liat = product.UnitOfMeasures.OrderBy(x => x.Conversion).ToList();
                uomSpinner.ItemSelected += UoMSpinner_ItemSelected;
                ArrayAdapter<string> UomSpinnerArrayAdapter = new ArrayAdapter<string>(this,
                    Android.Resource.Layout.SimpleSpinnerItem, liat.Select(x => x.Name).ToArray());
                UomSpinnerArrayAdapter.SetDropDownViewResource(Android.Resource.Layout.SimpleSpinnerDropDownItem);
                uomSpinner.Adapter = UomSpinnerArrayAdapter;

                // The handler ignores a selection equal to currentUoM, so selecting the current
                // unit here changes no price.
                uomSpinner.SetSelection(liat.FindIndex(x => x.Id == currentUoM.Id));

                // Changing the unit also needs the screen not to be in the per-unit product
                // listing mode.
                uomSpinner.Enabled = Config.CanChangeUoM && !Config.ShowProductsPerUoM;
            }

            // For example, qty 3 at price 10 gives 30; with an average weight of 2.5 that becomes
            // 75, and an allowance of 0.5 with oldqty 1 then leaves 74.5.
            double total = qty * price;
            if (Config.AddInventoryOnPo)
                onPoText.Text = product.OnPO.ToString();

            if (order.AsPresale && product.SoldByWeight && useAvgWeight)
                total *= product.Weight;

            total -= (allowance * oldqty);

            qtyLabel.Text = qty.ToString();
            allowanceTV.Text = allowance.ToString("C");
            priceLabel.Text = PriceToString(price);
            totalLabel.Text = total.ToString("C");

            // When prices are shown with tax, the price field holds the taxed price rounded away
            // from zero. For example, 10 with a tax of 0.07 shows 10.7. The total becomes that
            // taxed price times qty, replacing the allowance-adjusted total above.
            if (Config.DisplayTaxOnCatalogAndPrint)
            {
                double tax = order.GetTaxForOneProduct(product);
                double p = price;

                p += (p * tax); //we add tax to price
                priceLabel.Text = PriceToString(Math.Round(p, Config.Round, MidpointRounding.AwayFromZero));
                totalLabel.Text = (p * qty).ToString("C");
            }

            // On-hand is rounded to the configured number of decimals and followed by the unit
            // name when a unit exists.
            if (currentUoM != null)
            {
                onHandLabel.Text = Math.Round(ohInUomSelected, Config.Round).ToString(CultureInfo.CurrentCulture) + " " + currentUoM.Name;
            }
            else
            {
                onHandLabel.Text = Math.Round(ohInUomSelected, Config.Round).ToString(CultureInfo.CurrentCulture);
            }

            if (Config.UseAllowanceForOrder(order, damaged))
                allowanceLayout.Visibility = ViewStates.Visible;

            // A line created by an offer keeps its price and unit fixed. Its quantity stays
            // editable unless the offer is price-only.
            if (orderDetail != null && orderDetail.FromOffer)
            {
                qtyLabel.Enabled = orderDetail.FromOfferType != (int)OfferType.PriceOnly;
                priceLabel.Enabled = false;
                uomSpinner.Enabled = false;
            }

            // The whole row holding the last-price button is hidden once the button itself is
            // Gone.
            if (lspButton.Visibility == ViewStates.Gone)
            {
                var layout2 = FindViewById<LinearLayout>(Resource.Id.lspLinearLayoutId);
                layout2.Visibility = ViewStates.Gone;
            }

            if (taxCheckBox.Visibility == ViewStates.Gone && allowanceLayout.Visibility == ViewStates.Gone)
            {
                var layout2 = FindViewById<LinearLayout>(Resource.Id.checkboxLinearLayoutId);
                layout2.Visibility = ViewStates.Gone;
            }

            if (Config.HideItemComment)
            {
                if (order.OrderType == OrderType.Order || order.OrderType == OrderType.Credit)
                {
                    var commentsLayout = FindViewById<LinearLayout>(Resource.Id.commentsLinearLayout);
                    commentsLayout.Visibility = ViewStates.Gone;
                }
            }

            // For a saved line, an amount discount is shown as stored. A percent discount is
            // stored as a fraction and shown times 100, so 0.15 appears as 15.
            if (order.Client.UseDiscountPerLine)
            {
                discountPerLine.Visibility = ViewStates.Visible;

                if (orderDetail != null)
                {
                    if (orderDetail.DiscountType == DiscountType.Amount)
                    {
                        discountAmount.Checked = true;
                        discountAmountQty.Text = orderDetail.Discount.ToString();
                    }
                    else
                    {
                        discountPercentage.Checked = true;
                        discountPercentageQty.Text = (orderDetail.Discount * 100).ToString();
                    }

                    // This enables the matching discount field and recomputes the total with the
                    // loaded discount.
                    EnableDisableDiscountOptions();
                }
            }
            else
            {
                discountPerLine.Visibility = ViewStates.Gone;
            }

            // The plain number input type allows no decimal point, which keeps presale quantities
            // whole when that option is set.
            if (order.AsPresale && Config.DontAllowDecimalsInQty)
            {
                qtyLabel.InputType = Android.Text.InputTypes.ClassNumber;
            }

            // With this customization on, a non-damaged credit line for a product whose Package
            // parses above 1 gets decimal quantities. Its price is replaced by the rounded credit
            // price, and the same price is written into an existing line.
            if (Config.CaribCustomization && asCreditItem && !damaged)
            {
                float p = 0;
                float.TryParse(product.Package, out p);
                if (p > 1)
                {
                    qtyLabel.InputType = Android.Text.InputTypes.ClassNumber | Android.Text.InputTypes.NumberFlagDecimal;

                    double priceInCredit = 0;
                    priceInCredit = Math.Round(Product.GetPriceForProduct(product, order.Client, false, true), Config.Round);
                    priceLabel.Text = priceInCredit.ToString();

                    if (orderDetail != null)
                        orderDetail.Price = orderDetail.ExpectedPrice = priceInCredit;
                }
            }

            // On delivery lines with in-line reasons, the reason list holds the no-delivery
            // reasons, and the line's saved reason, if any, is shown and kept in the button's Tag.
            if (Config.DeliveryReasonInLine && order.IsDelivery && orderDetail != null)
            {
                reasonList = Reason.GetReasonsByType(ReasonType.No_Delivery);
                if (reasonList.Count > 0)
                {
                    reasonLayout.Visibility = ViewStates.Visible;
                    Reason r = Reason.Find(orderDetail.ReasonId);
                    if (r != null)
                    {
                        reasonButton.Text = r.Description;
                        reasonButton.Tag = orderDetail.ReasonId;
                    }
                }
            }
            else if (Config.CreditReasonInLine && asCreditItem)
            {
                reasonList = Reason.GetReasonsByType(damaged ? ReasonType.Damaged_Items :
                    ReasonType.Credit_Return);
                if (reasonList.Count > 0)
                {
                    reasonLayout.Visibility = ViewStates.Visible;
                    if (orderDetail != null)
                    {
                        Reason r = Reason.Find(orderDetail.ReasonId);
                        if (r != null)
                        {
                            reasonButton.Text = r.Description;
                            reasonButton.Tag = orderDetail.ReasonId;
                        }
                    }
                    else
                    {
                        if (reasonId > 0)
                        {
                            Reason r = Reason.Find(reasonId);
                            if (r != null)
                            {
                                reasonButton.Text = r.Description;
                                reasonButton.Tag = reasonId;
                            }
                        }
                    }
                    reasonButton.Enabled = false;
                }
            }

            if (orderDetail != null && !string.IsNullOrEmpty(orderDetail.Comments))
            {
                commentsLabel.Text = orderDetail.Comments;
            }

            // Selecting all on focus lets a typed number replace the old value instead of being
            // appended to it.
            qtyLabel.SetSelectAllOnFocus(true);
            priceLabel.SetSelectAllOnFocus(true);

            // All extras have been read into fields by this point, and nothing later reads Intent.
            Intent.Dispose();
        }

        /// <summary>
        /// Inflates the layout, finds every control, sets input types and attaches the change and
        /// click handlers. OnCreate depends on all of this being done before it fills any value.
        /// </summary>
        void InitializeActivity()
        {
            SetContentView(Resource.Layout.AddItemActivity);
            productDetailsButton = FindViewById<Button>(Resource.Id.productDetailsButtonId);
            addToOrderButton = FindViewById<Button>(Resource.Id.addToOrderButtonId);

            productNameLabel = FindViewById<TextView>(Resource.Id.productNameLabel);
            randomWeightLabel = FindViewById<TextView>(Resource.Id.productWeightTypeLabel);
            qtyTypeLabel = FindViewById<TextView>(Resource.Id.qtyTypeLabel);
            qtyLabel = FindViewById<EditText>(Resource.Id.qtyLabel);
            oneLineWeightCheckbox = FindViewById<CheckBox>(Resource.Id.oneLineWeightCheckboxId);
            averageWeightLayout = FindViewById<LinearLayout>(Resource.Id.averageWeightLayoutId);
            averageWeightLabel = FindViewById<TextView>(Resource.Id.averageWeightLabelId);
            avgWeightTotalLabel = FindViewById<TextView>(Resource.Id.avgWeightTotalLabelId);

            uomLinearLayout = FindViewById<LinearLayout>(Resource.Id.uomLinearLayout);
            uomSpinner = FindViewById<Spinner>(Resource.Id.uomSpinner);

            onHand_LotLayout = FindViewById<LinearLayout>(Resource.Id.onHand_LotLayoutId);
            lotEditText = FindViewById<EditText>(Resource.Id.lotEditTextId);
            previousLot = FindViewById<Spinner>(Resource.Id.selectPreviousLotSpinner);

            productLotLayout = FindViewById<LinearLayout>(Resource.Id.productLotLayout);
            productLotSpinner = FindViewById<Button>(Resource.Id.productLotSpinner);

            priceLabel = FindViewById<EditText>(Resource.Id.priceLabel);
            freeItemCheckBox = FindViewById<CheckBox>(Resource.Id.freeItemCheckBoxId);
            lspButton = FindViewById<Button>(Resource.Id.lspButtonId);

            taxCheckBox = FindViewById<CheckBox>(Resource.Id.taxesCheckBoxId);
            allowanceLayout = FindViewById<LinearLayout>(Resource.Id.allowanceLayout);
            allowanceTV = FindViewById<TextView>(Resource.Id.allowanceTV);

            totalLabel = FindViewById<TextView>(Resource.Id.totalLabel);
            onHandLabel = FindViewById<TextView>(Resource.Id.onHandLabel);

            commentsLabel = FindViewById<EditText>(Resource.Id.commentsLabel);

            imageView = FindViewById<ImageView>(Resource.Id.productImageView);

            OnPoLayout = FindViewById<LinearLayout>(Resource.Id.onPoLayout);
            onPoText = FindViewById<TextView>(Resource.Id.onPoTextView);

            if (Config.AddInventoryOnPo)
                OnPoLayout.Visibility = ViewStates.Visible;
            else
                OnPoLayout.Visibility = ViewStates.Gone;

            // Quantity and price accept decimal numbers, but the number class blocks free text.
            // OnCreate can narrow quantity to whole numbers later.
            qtyLabel.InputType = Android.Text.InputTypes.NumberFlagDecimal | Android.Text.InputTypes.ClassNumber;
            priceLabel.InputType = Android.Text.InputTypes.NumberFlagDecimal | Android.Text.InputTypes.ClassNumber;
            commentsLabel.InputType = Android.Text.InputTypes.TextFlagMultiLine;

            // These handlers are removed again in OnDestroy. The discount, reason and radio
            // handlers attached below are not removed there.
            productDetailsButton.Click += ViewProductDetails;
            priceLabel.AfterTextChanged += PriceChanged;
            priceLabel.FocusChange += PriceFocusChanged;
            freeItemCheckBox.Click += FreeItemClicked;
            addToOrderButton.Click += AddToOrderClicked;
            qtyLabel.AfterTextChanged += QtyChanged;

            if (Config.HideProdOnHand)
            {
                var productOhLinearLayout = FindViewById<LinearLayout>(Resource.Id.productOhLinearLayout);
                productOhLinearLayout.Visibility = ViewStates.Gone;
            }

            // The customer on-hand row is hidden in every case.
            var customerOhLayout = FindViewById<LinearLayout>(Resource.Id.customerOhLinearLayout);
            customerOhLayout.Visibility = ViewStates.Gone;

            if (Config.HidePriceInTransaction)
            {
                priceLabel.Visibility = ViewStates.Invisible;
                allowanceTV.Visibility = ViewStates.Invisible;
            }

            discountPerLine = FindViewById<LinearLayout>(Resource.Id.discountPerLine);
            discountPercentage = FindViewById<RadioButton>(Resource.Id.discountPercentage);
            discountAmount = FindViewById<RadioButton>(Resource.Id.discountAmount);

            discountPercentageQty = FindViewById<EditText>(Resource.Id.discountPercentageQty);
            discountAmountQty = FindViewById<EditText>(Resource.Id.discountAmountQty);
            discountPercentageTotal = FindViewById<TextView>(Resource.Id.discountPercentageVal);

            discountAmountQty.InputType = Android.Text.InputTypes.ClassNumber | Android.Text.InputTypes.NumberFlagDecimal;
            discountPercentageQty.InputType = Android.Text.InputTypes.ClassNumber | Android.Text.InputTypes.NumberFlagDecimal;

            // TextChanged fires on every keystroke, so the total follows the discount as it is
            // typed.
            discountPercentageQty.TextChanged += DiscountPercentageQty_TextChanged;
            discountAmountQty.TextChanged += DiscountAmountQty_TextChanged;

            if (Config.HidePriceInTransaction)
            {
                discountAmount.Visibility = ViewStates.Invisible;
            }

            // The two radio buttons are kept exclusive by hand: a click on one sets the other to
            // the opposite state and then refreshes the discount fields.
            discountPercentage.Click += (object sender, EventArgs e) =>
            {
                discountAmount.Checked = !discountPercentage.Checked;
                EnableDisableDiscountOptions();
            };

            discountAmount.Click += (object sender, EventArgs e) =>
            {
                discountPercentage.Checked = !discountAmount.Checked;
                EnableDisableDiscountOptions();
            };

            // Both discount inputs start disabled. EnableDisableDiscountOptions enables the one
            // matching the checked radio button.
            discountPercentageQty.Enabled = false;
            discountAmountQty.Enabled = false;

            reasonLayout = FindViewById<LinearLayout>(Resource.Id.reasonLayout);
            reasonButton = FindViewById<Button>(Resource.Id.reasonButton);
            // Tag 0 means no reason has been chosen. AddToOrderClicked and Continue cast the Tag
            // back to int, so it must always hold an int.
            reasonButton.Tag = 0;
            reasonButton.Click += ReasonButton_Click;

            lotExpLayout = FindViewById<LinearLayout>(Resource.Id.lotExpLayout);
            lotExpirationButton = FindViewById<Button>(Resource.Id.lotExpirationDepartureButton);
        }
		
        /// <summary>
        /// Saves the values needed to rebuild this screen, keyed by the class's full name, but only
        /// when no such record exists yet, so later restarts keep the first record. Flags are saved
        /// as "1" or "0", which OnCreate reads back with its greater-than-zero test.
        /// </summary>
        protected override void OnStart()
        {
            base.OnStart();

            ActivityState state = ActivityState.GetState(GetType().FullName);

            if (state == null)
            {
                state = new ActivityState();
                state.ActivityType = GetType().FullName;

                state.State[orderIdIntent] = order.OrderId.ToString();
                if (orderDetail != null)
                    state.State[orderDetailIdIntent] = orderDetail.OrderDetailId.ToString();
                state.State[typeIntent] = damaged ? "1" : "0";
                if (product != null)
                    state.State[productIdIntent] = product.ProductId.ToString();
                state.State[consignmentCountingIntent] = consignmentCounting ? "1" : "0";
                state.State[asCreditItemIntent] = asCreditItem ? "1" : "0";

                if (addedFromQr > 0)
                    state.State[addedFromQrIntent] = addedFromQr.ToString();

                ActivityState.AddState(state);
            }
        }

        protected override void OnResume()
        {
            base.OnResume();

            LoadNextActivity();
        }

        /// <summary>
        /// The back key removes a line created by a scan and saves the order, so an unconfirmed
        /// scan leaves nothing behind. The screen's saved state record is dropped as well, so it is
        /// not restored. The key is then passed on to the base class.
        /// </summary>
        public override bool OnKeyDown(Keycode keyCode, KeyEvent e)
        {
            if (keyCode == Keycode.Back)
            {
                if (addedFromQr > 0 && orderDetail != null)
                {
                    order.Details.Remove(orderDetail);
                    order.Save();
                }


                ActivityState state = ActivityState.GetState(GetType().FullName);

                if (state != null)
                    ActivityState.RemoveState(state);
            }

            return base.OnKeyDown(keyCode, e);
        }

        /// <summary>
        /// Handlers are detached first, then a subset of the controls is disposed and set to null.
        /// The null checks let this run even when some fields were never set or were already
        /// cleared.
        /// </summary>
        protected override void OnDestroy()
        {
            base.OnDestroy();
            if (productDetailsButton != null)
                productDetailsButton.Click -= ViewProductDetails;

            if (priceLabel != null)
                priceLabel.AfterTextChanged -= PriceChanged;

            if (priceLabel != null)
                priceLabel.FocusChange -= PriceFocusChanged;

            if (freeItemCheckBox != null)
                freeItemCheckBox.Click -= FreeItemClicked;

            if (previousLot != null)
                previousLot.ItemSelected -= PreviousLot_ItemSelected;

            if (addToOrderButton != null)
                addToOrderButton.Click -= AddToOrderClicked;

            if (qtyLabel != null)
                qtyLabel.AfterTextChanged -= QtyChanged;

            if (lspButton != null)
                lspButton.Click -= LastSoldPriceClicked;

            if (uomSpinner != null)
                uomSpinner.ItemSelected -= UoMSpinner_ItemSelected;

            if (productNameLabel != null)
                productNameLabel.Dispose();

            if (qtyLabel != null)
                qtyLabel.Dispose();
            if (priceLabel != null)
                priceLabel.Dispose();
            if (onHandLabel != null)
                onHandLabel.Dispose();
            if (totalLabel != null)
                totalLabel.Dispose();
            if (commentsLabel != null)
                commentsLabel.Dispose();

            if (addToOrderButton != null)
                addToOrderButton.Dispose();

            if (freeItemCheckBox != null)
                freeItemCheckBox.Dispose();

            if (lspButton != null)
                lspButton.Dispose();

            if (previousLot != null)
                previousLot.Dispose();

            if (lotEditText != null)
                lotEditText.Dispose();

            if (productDetailsButton != null)
                productDetailsButton.Dispose();

            if (qtyTypeLabel != null)
                qtyTypeLabel.Dispose();

            if (uomLinearLayout != null)
                uomLinearLayout.Dispose();

            if (onHand_LotLayout != null)
                onHand_LotLayout.Dispose();

            if (uomSpinner != null)
                uomSpinner.Dispose();

            if (imageView != null)
                imageView.Dispose();

            if (allowanceTV != null)
                allowanceTV.Dispose();

            if (allowanceLayout != null)
                allowanceLayout.Dispose();

            onHand_LotLayout = null;
            uomLinearLayout = null;
            uomSpinner = null;

            productNameLabel = null;
            qtyLabel = null;
            priceLabel = null;
            onHandLabel = null;
            qtyTypeLabel = null;
            totalLabel = null;
            commentsLabel = null;

            addToOrderButton = null;
            freeItemCheckBox = null;
            lspButton = null;

            previousLot = null;
            lotEditText = null;
            productDetailsButton = null;

            allowanceTV = null;
            allowanceLayout = null;

            GC.Collect();
        }
        #endregion

        #region Auxiliary methods

        /// <summary>
        /// Returns 0 when allowances do not apply to this order. An existing line keeps its stored
        /// allowance. Otherwise the first price-list entry for this product wins: either one based
        /// on the client's price level or one tied to this client, whichever comes first in list
        /// order. With no match the result is 0.
        /// </summary>
        double GetAllowance()
        {
            if (Config.UseAllowanceForOrder(order, damaged))
            {
                if (orderDetail != null)
                {
                    return orderDetail.Allowance;
                }

                foreach (var item in ProductPrice.Pricelist)
                {
                    if (item.IsBasedOnPriceLevel && item.ProductId == product.ProductId && item.PriceLevelId == order.Client.PriceLevel)
                        return item.Allowance;

                    if (!item.IsBasedOnPriceLevel && item.ProductId == product.ProductId && item.ClientId == order.Client.ClientId)
                        return item.Allowance;
                }
            }

            return 0;
        }

        /// <summary>
        /// Uses the default numeric formatting of the current culture without rounding, so callers
        /// round beforehand when they need to.
        /// </summary>
        string PriceToString(double price)
        {
            return price.ToString();
        }

        /// <summary>
        /// Opens a single-choice list of the current reasons with nothing preselected. OK with no
        /// choice changes nothing. A choice writes the reason's Id into the button's Tag and its
        /// description into the button text, and AddToOrderClicked and Continue read that Tag
        /// later.
        /// </summary>
        void ReasonButton_Click(object sender, EventArgs e)
        {
            var options = reasonList.Select(x => x.Description).ToList();

            Android.App.AlertDialog.Builder builder = new Android.App.AlertDialog.Builder(this);
            builder.SetTitle(GetString(Resource.String.reasons));

            int which = -1;

            builder.SetSingleChoiceItems(options.ToArray(), which, (sender1, e1) =>
            {
                which = e1.Which;
            });

            builder.SetPositiveButton(GetString(Resource.String.ok), (sender1, e1) =>
            {
                if (which != -1)
                {
                    Button b = sender as Button;
                    // The dialog rows come from reasonList in the same order, so the chosen index
                    // maps straight back to a reason.
                    b.Tag = reasonList[which].Id;
                    b.Text = reasonList[which].Description;
                }
            });

            builder.SetNegativeButton(GetString(Resource.String.cancel), (s1, e1) =>
            {
            });

            builder.SetCancelable(true);

            Android.App.AlertDialog diag = builder.Create();
            diag.Show();
        }

        /// <summary>
        /// The amount discount is taken off the unit price before multiplying. For example, price
        /// 10 with a discount of 1 and qty 3 gives 27, then the average-weight factor applies and
        /// allowance times qty is subtracted. A field that does not parse counts as 0.
        /// </summary>
        void DiscountAmountQty_TextChanged(object sender, Android.Text.TextChangedEventArgs e)
        {
            float qty = 0;
            double priceholder = 0;
            double allowanceHolder = 0;

            float.TryParse(qtyLabel.Text, out qty);
            double.TryParse(priceLabel.Text, out priceholder);
            double.TryParse(allowanceTV.Text, out allowanceHolder);

            double discount = 0;
            double.TryParse(discountAmountQty.Text, out discount);

            priceholder -= discount;

            priceholder *= qty;

            if (useAvgWeight)
                priceholder *= product.Weight;

            priceholder -= (allowanceHolder * qty);

            totalLabel.Text = priceholder.ToString("C");
        }

        /// <summary>
        /// The percent is applied to the whole total from CalculateTotal. For example, a total of
        /// 200 at 10 percent shows 20 as the discount and leaves 180.
        /// </summary>
        void DiscountPercentageQty_TextChanged(object sender, Android.Text.TextChangedEventArgs e)
        {
            double priceholder = CalculateTotal();
            double discountPercent = 0;

            double.TryParse(discountPercentageQty.Text, out discountPercent);

            double percentage = (priceholder * discountPercent) / 100;

            discountPercentageTotal.Text = percentage.ToString("C");

            // The discount is rounded, formatted as currency and parsed back, so the amount
            // subtracted has the same precision as the discount amount shown.
            priceholder -= double.Parse(Math.Round(percentage, Config.Round).ToString("C"), System.Globalization.NumberStyles.Currency);

            totalLabel.Text = priceholder.ToString("C");
        }

        /// <summary>
        /// Works from the label texts rather than the fields, so it reflects whatever is currently
        /// typed. The dollar sign is removed from the allowance text before parsing, and any text
        /// that does not parse counts as 0. For example, qty 4 at price 2.5 with an allowance of
        /// 0.25 gives 10 - 1 = 9.
        /// </summary>
        double CalculateTotal()
        {
            float qty = 0;
            double priceholder = 0;
            double allowanceHolder = 0;

            string allowanceString = allowanceTV.Text.Replace('$', ' ');

            float.TryParse(qtyLabel.Text, out qty);
            double.TryParse(priceLabel.Text, out priceholder);
            double.TryParse(allowanceString, out allowanceHolder);

            priceholder *= qty;

            if (useAvgWeight)
                priceholder *= product.Weight;

            priceholder -= (allowanceHolder * qty);

            return priceholder;
        }

        /// <summary>
        /// Does nothing for clients without line discounts. Otherwise it enables only the discount
        /// input that matches the checked radio button and recomputes the total by calling that
        /// input's handler directly. Those handlers ignore their arguments, so passing nulls is
        /// fine.
        /// </summary>
        void EnableDisableDiscountOptions()
        {
            if (!order.Client.UseDiscountPerLine)
                return;

            if (discountPercentage.Checked)
            {
                discountAmountQty.Enabled = false;
                discountPercentageQty.Enabled = true;
                discountPercentageTotal.Visibility = ViewStates.Visible;

                DiscountPercentageQty_TextChanged(null, null);
            }
            else
            {
                discountAmountQty.Enabled = true;
                discountPercentageQty.Enabled = false;
                discountPercentageTotal.Visibility = ViewStates.Invisible;

                DiscountAmountQty_TextChanged(null, null);
            }

        }

        /// <summary>
        /// Each row shows the lot, its expiration when set, and its current quantity. The "new lot"
        /// row is put first and preselected. OK on row 0 opens AddNewLot, and any other row sets
        /// the lot button, the expiration text and lotExp from availableLots[which - 1].
        /// </summary>
        void ProductLotSpinner_Click(object sender, EventArgs e)
        {
            var options = availableLots.Select(x =>
                this.GetString(Resource.String.lot) + x.Lot +
                    (x.Expiration != DateTime.MinValue ? "    Exp: " + x.Expiration.ToShortDateString() : string.Empty) +
                "\n" + GetString(Resource.String.inSmallLetter) + x.CurrentQty.ToString()).ToList();

            Android.App.AlertDialog.Builder builder = new Android.App.AlertDialog.Builder(this);
            builder.SetTitle(GetString(Resource.String.selectlot));

            int which = -1;
            options.Insert(0, GetString(Resource.String.newLot));

            which = 0;

            builder.SetSingleChoiceItems(options.ToArray(), which, (s1, e1) =>
            {
                which = e1.Which;
            });

            // The dialog can only be closed with OK or Cancel, so an outside tap does not drop the
            // choice.
            builder.SetCancelable(false);

            builder.SetPositiveButton(GetString(Resource.String.ok), (s2, e2) =>
            {
                if (which == 0)
                {
                    // new lot
                    AddNewLot(product, availableLots);
                }
                else
                {
                    which--;
                    if (which > -1)
                    {
                        productLotSpinner.Text = availableLots[which].Lot;
                        lotExpirationButton.Text = availableLots[which].Expiration.ToShortDateString();
                        lotExp = availableLots[which].Expiration;
                    }
                }
            });

            builder.SetNegativeButton(GetString(Resource.String.cancel), (s3, e3) =>
            {
            });

            var diag = builder.Create();
            diag.Show();
        }

        /// <summary>
        /// Asks for a new lot name and, when lot expirations are configured, a date. The date
        /// button's Tag holds the chosen date as ticks, and MinValue ticks means no date. An empty
        /// name, a name already in availableLots, or a missing required date shows an error instead
        /// of setting the lot.
        /// </summary>
        void AddNewLot(Product product, List<TruckInventory> availableLots)
        {
            Android.App.AlertDialog.Builder alert = new Android.App.AlertDialog.Builder(this);

            alert.SetTitle(product.Name);

            LayoutInflater factory = LayoutInflater.From(this);
            View textEntryView = factory.Inflate(Resource.Layout.AddProductLotHelper, null);

            EditText edit1 = textEntryView.FindViewById<EditText>(Resource.Id.edit1);
            edit1.SetSelectAllOnFocus(true);

            datePicker = textEntryView.FindViewById<Button>(Resource.Id.LotDatePickerButton);
            datePicker.Tag = DateTime.MinValue.Ticks;

            datePicker.Click += DatePicker_Click;

            LinearLayout lotExpiracyLayout = textEntryView.FindViewById<LinearLayout>(Resource.Id.lotExpirationLayout);
            lotExpiracyLayout.Visibility = Config.UseLotExpiration ? ViewStates.Visible : ViewStates.Gone;

            edit1.RequestFocus();
            alert.SetView(textEntryView);

            alert.SetPositiveButton(Resource.String.yes, (sender1, e1) =>
            {

                if (string.IsNullOrEmpty(edit1.Text))
                {
                    ActivityExtensionMethods.DisplayDialog(this, GetString(Resource.String.error), GetString(Resource.String.emptylot));
                    return;
                }

                // The duplicate check compares the text exactly as typed, case included, although
                // the stored value is lower-cased afterward.
                if (availableLots.FirstOrDefault(x => x.Lot == edit1.Text) != null)
                {
                    ActivityExtensionMethods.DisplayDialog(this, GetString(Resource.String.error), GetString(Resource.String.errorLot));
                    return;
                }

                string lotValue = edit1.Text.ToLowerInvariant();

                DateTime date = new DateTime((long)datePicker.Tag);

                if (date == DateTime.MinValue && Config.UseLotExpiration)
                {
                    ActivityExtensionMethods.DisplayDialog(this, GetString(Resource.String.error), "You must enter an expiration date");
                    return;
                }

                // Only the picker button text and the expiration button change here.
                // RestOfTheAddMethod later reads the lot from the picker button.
                productLotSpinner.Text = lotValue;
                lotExpirationButton.Text = date.ToShortDateString();
                lotExpirationButton.Tag = date.Ticks;
            });

            alert.SetNegativeButton(Resource.String.cancel, (sender1, e1) =>
            {
            });

            alert.SetCancelable(false);

            Android.App.AlertDialog dialog = alert.Create();
            dialog.Show();
            dialog.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);
        }


        /// <summary>
        /// The picker opens on lotExp. A chosen date updates lotExp, the date button's ticks Tag
        /// that AddNewLot reads, and the main expiration text, so lotExp changes even when the
        /// new-lot dialog is cancelled afterward.
        /// </summary>
        void DatePicker_Click(object sender, EventArgs e)
        {
            DateTime current = lotExp;

            DatePickerDialogFragment frag = new DatePickerDialogFragment(this, current);

            frag.DateSet += (sender1, e1) =>
            {
                DateTime t = (DateTime)sender1;
                lotExp = t;
                datePicker.Tag = t.Ticks;
                datePicker.Text = t.ToShortDateString();
                datePicker.SetTextColor(Android.Graphics.Color.Black);

                lotExpirationButton.Text = lotExp.ToShortDateString();
            };

            frag.Show(FragmentManager, null);
        }

        /// <summary>
        /// Maps the position back through the same ascending-conversion sort used to fill the
        /// spinner. A selection equal to the current unit does nothing, which also covers the
        /// selection made during OnCreate.
        /// </summary>
        void UoMSpinner_ItemSelected(object sender, AdapterView.ItemSelectedEventArgs e)
        {
            RecordGAEvent("u of m spinner");
            Spinner spinner = (Spinner)sender;
            List<UnitOfMeasure> _uomList = product.UnitOfMeasures.OrderBy(x => x.Conversion).ToList();
            var selUoM = _uomList[e.Position];

            if (selUoM.Id != currentUoM.Id)
            {
                // The expected price is moved through the base unit. For example, 24 per case of
                // 12 becomes 2 per unit, and switching to a 6-pack turns it into 12.
                expectedPrice = expectedPrice / currentUoM.Conversion;

                currentUoM = selUoM;

                double currentPrice = 0;
                double.TryParse(priceLabel.Text, out currentPrice);

                expectedPrice = expectedPrice * currentUoM.Conversion;

                currentPrice = expectedPrice;

                bool appliedOffer = false;
                // The shown price comes from the product's price in the new unit, not from the
                // rescaled expected price. When an offer applies, the line being edited gets the
                // offer's promo name as its comment.
                currentPrice = Product.GetPriceForProduct(product, order, out appliedOffer, asCreditItem, damaged, currentUoM);

                if (appliedOffer && orderDetail != null)
                    orderDetail.Comments = Offer.ReturnOfferPromoName(orderDetail.Product, order.Client, currentUoM);

                if (freeItemCheckBox.Checked)
                    currentPrice = 0;

                priceLabel.Text = PriceToString(currentPrice);

                if (Config.DisplayTaxOnCatalogAndPrint)
                {
                    double tax = order.GetTaxForOneProduct(product);
                    double p = currentPrice;

                    p += (p * tax); //we add tax to price
                    priceLabel.Text = PriceToString(Math.Round(p, Config.Round, MidpointRounding.AwayFromZero));
                }
                // The allowance is shown per selected unit, for example 0.25 per unit becomes 3.00
                // for a case of 12, and the total is recomputed from the new labels.
                allowanceTV.Text = (allowance * currentUoM.Conversion).ToString("C");
                totalLabel.Text = CalculateTotal().ToString("C");
                CalculateTotal();

                var ohInUomSelected = ohInBase / currentUoM.Conversion;
                onHandLabel.Text = Math.Round(ohInUomSelected, Config.Round).ToString(CultureInfo.CurrentCulture) + " " + currentUoM.Name;

                // For a non-base unit the base quantity is appended, for example "4 Case  ( 48
                // Each)".
                if (!currentUoM.IsBase)
                    onHandLabel.Text += "  ( " + Math.Round(ohInBase, Config.Round) + " " + baseUoM.Name + ")";

            }
        }

        void LastSoldPriceClicked(object sender, EventArgs e)
        {
            RecordGAEvent("Last sold price button");
            // The latest invoice price is rounded to the configured decimals and put in the price
            // field. The total is then refreshed through the quantity handler.
            double pricePr = Math.Round(source.ElementAt(0).Price, Config.Round);
            priceLabel.Text = PriceToString(pricePr);
            QtyChanged(null, null);
        }

        void PriceFocusChanged(object sender, View.FocusChangeEventArgs e)
        {
            // The total is refreshed when the price field loses focus, in addition to the refresh
            // after each text change.
            if (e.HasFocus == false)
            {
                totalLabel.Text = CalculateTotal().ToString("C");
            }
        }

        void PreviousLot_ItemSelected(object sender, AdapterView.ItemSelectedEventArgs e)
        {
            RecordGAEvent("previous lot spinner");
            // When a line is being edited, the first selection event is the spinner's own initial
            // one and is skipped, so the lot loaded from the line stays in the text field.
            if (ignoreChange && orderDetail != null)
            {
                ignoreChange = false;
                return;
            }

            Spinner spinner = (Spinner)sender;

            if (product.UseLotAsReference)
            {
                lotEditText.Text = spinner.GetItemAtPosition(e.Position).ToString();
            }
        }

        /// <summary>
        /// Checking the box sets the price to 0 and locks it. Unchecking restores the expected
        /// price and unlocks the field only when price changes are allowed and the list-price
        /// setting is off. Both paths then refresh the total and the discount.
        /// </summary>
        void FreeItemClicked(object sender, EventArgs e)
        {
            RecordGAEvent("Free Item button");
            if (freeItemCheckBox.Checked)
            {
                priceLabel.Text = PriceToString(0);
                priceLabel.Enabled = false;
            }
            else
            {
                priceLabel.Text = PriceToString(expectedPrice);
                priceLabel.Enabled = (canChangePrice || isVendor) && !Config.ShowListPriceInAddItem;
            }

            QtyChanged(null, null);
            EnableDisableDiscountOptions();
        }

        void ViewProductDetails(object sender, EventArgs e)
        {
            RecordGAEvent("View product details button");
            using (Intent nextScreen = new Intent(this, typeof(ProductDetailsActivity)))
            {
                nextScreen.PutExtra("clientId", order.Client.ClientId);
                nextScreen.PutExtra(productIdIntent, product.ProductId);
                // The spinner position is passed, not a unit id, so the receiving screen has to
                // list units in the same order.
                nextScreen.PutExtra("selectedUoMPosition", uomSpinner.SelectedItemPosition);

                this.StartActivity(nextScreen);
            }
        }

        /// <summary>
        /// The handler detaches itself while it runs so that setting priceLabel.Text inside does
        /// not call it again, and the finally block reattaches it. An early return skips the
        /// discount refresh at the end, because code after finally does not run on return.
        /// </summary>
        void PriceChanged(object sender, Android.Text.AfterTextChangedEventArgs e)
        {
            try
            {
                RecordGAEvent("Price changed");
                priceLabel.AfterTextChanged -= PriceChanged;
                // Typing into a locked order's price shows an error and puts the line's saved
                // price back.
                if (order.Locked())
                {
                    ActivityExtensionMethods.DisplayDialog(this, GetString(Resource.String.error), GetString(Resource.String.ordersent2));
                    priceLabel.Text = PriceToString(orderDetail.Price);
                    return;
                }

                // An empty field or a lone minus sign is an unfinished entry, so the total shows 0
                // instead of parsing.
                if (priceLabel.Text.Length == 0)
                {
                    totalLabel.Text = (0).ToString("C");
                    return;
                }

                if (priceLabel.Text.Length == 1 && priceLabel.Text == "-")
                {
                    totalLabel.Text = (0).ToString("C");
                    return;
                }

                try
                {
                    totalLabel.Text = (CalculateTotal()).ToString("C");
                }
                catch
                {
                    totalLabel.Text = (0).ToString("C");
                }
            }
            catch
            {
            }
            finally
            {
                if (priceLabel != null)
                    priceLabel.AfterTextChanged += PriceChanged;
            }

            EnableDisableDiscountOptions();
        }

        /// <summary>
        /// Uses the same detach-and-reattach pattern as PriceChanged so that changing qtyLabel.Text
        /// here does not call the handler again. It refreshes the total and the average-weight
        /// total.
        /// </summary>
        void QtyChanged(object sender, Android.Text.AfterTextChangedEventArgs e)
        {
            RecordGAEvent("Qty changed");
            try
            {
                qtyLabel.AfterTextChanged -= QtyChanged;
                if (order.Locked())
                {
                    ActivityExtensionMethods.DisplayDialog(this, GetString(Resource.String.error), GetString(Resource.String.ordersent1));
                    qtyLabel.Text = orderDetail.Qty.ToString();
                    return;
                }
                // Weight-sold products that do not track inventory by weight accept only whole
                // counts for a new line. The dot is removed from the text and the cursor is moved
                // to the end.
                if (product.SoldByWeight && !product.InventoryByWeight && orderDetail == null)
                {
                    if (qtyLabel.Text.Contains('.'))
                    {
                        ActivityExtensionMethods.DisplayDialog(this, GetString(Resource.String.error), GetString(Resource.String.decimalsNotAllowed));

                        qtyLabel.Text = qtyLabel.Text.Replace(".", "");
                        qtyLabel.SetSelection(qtyLabel.Text.Length);
                    }
                }
                if (qtyLabel.Text.Length == 0)
                {
                    totalLabel.Text = (0).ToString("C");
                    avgWeightTotalLabel.Text = string.Empty;
                    return;
                }

                if (qtyLabel.Text.Length == 1 && qtyLabel.Text == "-")
                {
                    totalLabel.Text = (0).ToString("C");
                    avgWeightTotalLabel.Text = string.Empty;
                    return;
                }

                try
                {
                    float qty = Convert.ToSingle(qtyLabel.Text);
                    // In average-weight mode, the weight total is the product's average weight
                    // times the typed quantity.
                    if (useAvgWeight)
                        avgWeightTotalLabel.Text = (product.Weight * qty).ToString();
                    totalLabel.Text = (CalculateTotal()).ToString("C");
                }
                catch
                {
                    totalLabel.Text = (0).ToString("C");
                }
            }
            catch
            {
            }
            finally
            {
                qtyLabel.AfterTextChanged += QtyChanged;
            }

            EnableDisableDiscountOptions();
        }

        /// <summary>
        /// Sets offerDet and locks the line to the offer: the free-item option is cleared and
        /// disabled, and price and unit are locked. Quantity-for-quantity offers keep the product's
        /// normal price, and other offers use the offer's price.
        /// </summary>
        void AddOffer(float qty, Offer offer)
        {
            offerDet = offer;
            freeItemCheckBox.Checked = false;
            canChangePrice = false;
            freeItemCheckBox.Enabled = false;

            double tempprice = 0;
            if (offer.Type == OfferType.QtyQty)
                tempprice = Product.GetPriceForProduct(product, order, false, false, true);
            else
                tempprice = offer.Price;

            priceLabel.Text = PriceToString(tempprice);
            priceLabel.Enabled = false;
            uomSpinner.Enabled = false;
        }

        /// <summary>
        /// Checks run in order: quantity present and numeric, kit rule for credits, line reason,
        /// price parse, then zero quantity. A zero quantity on an existing line deletes that line.
        /// Any other input passes the packaging multiple check and then goes on to
        /// RestOfTheAddMethod.
        /// </summary>
        void AddToOrderClicked(object sender, EventArgs e)
        {
            RecordGAEvent("Add to order button");
            if (qtyLabel.Text.Length == 0)
            {
                ActivityExtensionMethods.DisplayDialog(this, GetString(Resource.String.error), GetString(Resource.String.qtyismissing));
                return;
            }

            float qty = 0;

            try
            {
                qty = Convert.ToSingle(qtyLabel.Text);
            }
            catch
            {
                ActivityExtensionMethods.DisplayDialog(this, GetString(Resource.String.error), GetString(Resource.String.qtyismissing));
                return;
            }

            // With the kit-only credit setting, a credit quantity the kit does not allow is
            // rejected, and the message names the kit product's code.
            if (Config.OnlyKitInCredit && asCreditItem && !product.AllowChangeProductKitQty(order, qty))
            {
                Product p = product.GetProductFromKit(order);
                ActivityExtensionMethods.DisplayDialog(this, GetString(Resource.String.error), string.Format(GetString(Resource.String.onlyKitInCredit), p.Code));
                return;
            }

            // On delivery lines, a quantity that differs from the ordered quantity needs a reason
            // when reasons exist. A quantity equal to the ordered one clears the reason. The
            // reason is written onto the line here, before the later checks pass.
            if (Config.DeliveryReasonInLine && order.IsDelivery && orderDetail != null)
            {
                int reasonId = (int)reasonButton.Tag;

                if (orderDetail.Ordered != qty && reasonId == 0 && reasonList.Count > 0)
                {
                    ActivityExtensionMethods.DisplayDialog(this, GetString(Resource.String.error), GetString(Resource.String.shortageNoReason));
                    return;
                }
                else if (orderDetail.Ordered == qty)
                {
                    orderDetail.ReasonId = 0;
                }
                else if (orderDetail.Ordered != qty)
                {
                    orderDetail.ReasonId = reasonId;
                }
            }
            else if (Config.CreditReasonInLine && asCreditItem)
            {
                if (reasonList.Count > 0)
                {
                    // Credit lines with a reason list need a chosen reason whenever the quantity
                    // is positive.
                    int reasonId = (int)reasonButton.Tag;
                    if (qty > 0 && reasonId == 0)
                    {
                        ActivityExtensionMethods.DisplayDialog(this, GetString(Resource.String.error), GetString(Resource.String.shortageNoReason));
                        return;
                    }
                }
            }

            double tempPrice = 0;

            try
            {
                bool appliedOffer = false;
                if (Config.DisplayTaxOnCatalogAndPrint)
                {
                    tempPrice = Product.GetPriceForProduct(product, order, out appliedOffer, asCreditItem, damaged, currentUoM);
                    // the label shows the price with its tax: a free item's or a typed price is taken from it, less the tax
                    double tax = order.GetTaxForOneProduct(product);
                    // For example, a label of 10.70 with a tax of 0.07 gives a price of 10. A
                    // label equal to the rounded taxed list price keeps the untaxed list price
                    // from the line above.
                    if ((freeItemCheckBox.Checked || priceLabel.Enabled) && double.Parse(priceLabel.Text) != Math.Round(tempPrice + tempPrice * tax, Config.Round, MidpointRounding.AwayFromZero))
                        tempPrice = double.Parse(priceLabel.Text) / (1 + tax);
                }
                else
                {
                    // Without tax display the typed price is used as it stands. A parse failure on
                    // either path shows the invalid-price message.
                    tempPrice = double.Parse(priceLabel.Text);
                }
            }
            catch
            {
                ActivityExtensionMethods.DisplayDialog(this, GetString(Resource.String.error), GetString(Resource.String.pricenotvalid));
                return;
            }

            if (qty == 0 && orderDetail == null)
            {
                ActivityExtensionMethods.DisplayDialog(this, GetString(Resource.String.error), GetString(Resource.String.qtyCannot0));
                return;
            }

            // Outside consignments and in-line delivery reasons, a zero quantity on an existing
            // line means delete. A scanned line is removed without asking. Any other line is
            // deleted only after the user confirms.
            if (qty == 0 && orderDetail != null && order.OrderType != OrderType.Consignment)
            {
                if (!Config.DeliveryReasonInLine || !order.IsDelivery)
                {
                    if (addedFromQr > 0)
                    {
                        order.Details.Remove(orderDetail);
                        order.Save();
                        Type type;

                        if (asCreditItem)
                            type = ActivityProvider.CreateActivity("OrderCreditActivity").GetType();
                        else
                            type = ActivityProvider.CreateActivity("OrderDetailsActivity", order.Client).GetType();

                        if (order.OrderType == OrderType.Consignment)
                        {
                            type = typeof(ConsignmentActivity);
                        }

                        Intent nextScreen = new Intent(this, type);
                        ActivityState.RemoveStatesUntilGetType(type.FullName);
                        nextScreen.AddFlags(ActivityFlags.ClearTop);
                        nextScreen.PutExtra(orderIdIntent, order.OrderId);
                        nextScreen.PutExtra("lastDetail", orderDetail.OrderDetailId);

                        this.StartActivity(nextScreen);
                        return;
                    }

                    ActivityExtensionMethods.DisplayDialog(this, GetString(Resource.String.error), GetString(Resource.String.deleteMessage), false,
                        GetString(Resource.String.yes), GetString(Resource.String.no), (b, c) =>
                        {
                            // The quantity is set to 0 only while the discounts are recalculated,
                            // so the discounts no longer count this line. It is put back before
                            // DeleteDetail runs.
                            float qty1 = orderDetail.Qty;
                            orderDetail.Qty = 0;

                            order.RecalculateDiscounts();

                            orderDetail.Qty = qty1;

                            order.DeleteDetail(orderDetail);
                            // A linked related line is deleted together with its main line.
                            if (orderDetail.RelatedOrderDetail != 0)
                            {
                                var related = order.Details.FirstOrDefault(x => x.OrderDetailId == orderDetail.RelatedOrderDetail);
                                if (related != null)
                                {
                                    order.DeleteDetail(related);
                                }
                            }

                            Type type;

                            if (asCreditItem)
                                type = ActivityProvider.CreateActivity("OrderCreditActivity").GetType();
                            else
                                type = ActivityProvider.CreateActivity("OrderDetailsActivity", order.Client).GetType();

                            if (order.OrderType == OrderType.Consignment)
                            {
                                type = typeof(ConsignmentActivity);
                            }

                            Intent nextScreen = new Intent(this, type);
                            ActivityState.RemoveStatesUntilGetType(type.FullName);
                            nextScreen.AddFlags(ActivityFlags.ClearTop);
                            nextScreen.PutExtra(orderIdIntent, order.OrderId);
                            nextScreen.PutExtra("lastDetail", orderDetail.OrderDetailId);

                            this.StartActivity(nextScreen);
                        });
                    return;
                }
            }


            if (product.ExtraProperties != null && !asCreditItem)
            {
                // A packaging property makes the quantity a multiple of the pack size. For
                // example, packaging 6 rejects qty 14 (remainder 2) and accepts 12. Credits skip
                // this check, and a value that is not a number is ignored.
                var packagingProp = product.ExtraProperties.FirstOrDefault(x => x.Item1.ToUpperInvariant().ToUpper() == "PACKAGING");
                if (packagingProp != null)
                {
                    int pckg = 1;
                    try
                    {
                        pckg = Convert.ToInt32(packagingProp.Item2);
                        if (qty % pckg != 0)
                        {
                            ActivityExtensionMethods.DisplayDialog(this, GetString(Resource.String.error), GetString(Resource.String.packagequantity) + pckg);
                            return;
                        }
                    }
                    catch
                    {
                        pckg = 1;
                    }
                }
            }

            RestOfTheAddMethod(qty, tempPrice);
        }

        /// <summary>
        /// Checks the free-item rules, the price limits, the credit limit and the mandatory lot,
        /// then looks for a compatible existing line. For a new line that matches one, the user
        /// chooses between replacing its quantity and adding to it. Every path that passes ends in
        /// Continue.
        /// </summary>
        void RestOfTheAddMethod(float qty, double price)
        {
            UnitOfMeasure uom = currentUoM;
            bool freeBox = freeItemCheckBox.Checked;

            if (freeBox)
            {
                // Only one other zero-price line per product is allowed. The line being edited is
                // excluded from the search.
                OrderDetail preAdded = order.Details.FirstOrDefault(x => x != orderDetail && x.Product.ProductId == product.ProductId && x.Price == 0);
                if (preAdded != null)
                {
                    ActivityExtensionMethods.DisplayDialog(this, GetString(Resource.String.error), GetString(Resource.String.productalreadyaded));
                    return;
                }

                if (Config.FreeItemsNeedComments && commentsLabel.Text.Length == 0)
                {
                    ActivityExtensionMethods.DisplayDialog(this, GetString(Resource.String.error), GetString(Resource.String.freeitemneedcom));
                    return;
                }
            }

            //Price Validation
            if (!Config.AnyPriceIsAcceptable && !isVendor)
            {
                // The list price is fetched per base unit and scaled by the unit's conversion, so
                // it can be compared with the entered price in the same unit.
                double thePrice = Product.GetPriceForProduct(product, order, asCreditItem, damaged, true);

                if (uom != null)
                    thePrice = thePrice * uom.Conversion;

                if (!freeBox)
                {

                    if (!asCreditItem)
                    {
                        var lowestPrice = product.LowestAcceptablePrice;

                        if (uom != null)
                            lowestPrice = lowestPrice * uom.Conversion;

                        // A price below the lowest acceptable price is rejected unless it equals
                        // the list price after rounding. For example, with a lowest price of 8 and
                        // a list price of 10, 7 is rejected and 10 is accepted.
                        if (price < lowestPrice && Math.Round(price, Config.Round) != Math.Round(thePrice, Config.Round))
                        {
                            ActivityExtensionMethods.DisplayDialog(this, GetString(Resource.String.error), GetString(Resource.String.pricebelowaccepted));
                            return;
                        }

                        // With this setting on, any price below the rounded list price is
                        // rejected.
                        if (Config.CanIncreasePrice && Math.Round(price, Config.Round) < Math.Round(thePrice, Config.Round))
                        {
                            ActivityExtensionMethods.DisplayDialog(this, GetString(Resource.String.error), GetString(Resource.String.pricebelowaccepted));
                            return;
                        }
                    }
                    // A zero price is accepted only when the list price also rounds to 0.
                    if (price == 0 && Math.Round(price, Config.Round) != Math.Round(thePrice, Config.Round))
                    {
                        ActivityExtensionMethods.DisplayDialog(this, GetString(Resource.String.error), GetString(Resource.String.priceNo0));
                        return;
                    }
                }
            }

            //validate over credit limit
            double totalVar = qty * price;

            // The amount checked against the credit limit is qty times price, times the average
            // weight for presale weight-sold products. A positive result from the client is the
            // amount over the limit and is shown in the error.
            if (order.AsPresale && product.SoldByWeight)
                totalVar *= product.Weight;

            double overLimit = order.Client.GetOverCreditLimit(orderDetail, totalVar, asCreditItem, order.AsPresale);

            if (overLimit > 0)
            {
                ActivityExtensionMethods.DisplayDialog(this, GetString(Resource.String.error), string.Format(GetString(Resource.String.overlimit), overLimit.ToString("C")));
                return;
            }

            // With lots in use, the picker button's text wins and the trimmed text field is the
            // fallback. Otherwise the text field is used.
            string lotValue = !string.IsNullOrEmpty(productLotSpinner.Text) ? productLotSpinner.Text : lotEditText.Text.Trim();
            string lot = useLot ? lotValue : lotEditText.Text.Trim();

            if (product.LotIsMandatory(order.AsPresale, damaged) && string.IsNullOrEmpty(lot))
            {
                ActivityExtensionMethods.DisplayDialog(this, GetString(Resource.String.error), GetString(Resource.String.lotMandatoryMessage));
                return;
            }

            // Only a new line triggers the duplicate prompt. The message names the unit, the lot
            // or both, depending on which ones are set.
            OrderDetail oldDetail = order.Details.FirstOrDefault(x => IsCompatible(x, price, lot, uom));
            if (oldDetail != null && orderDetail == null)
            {
                var text = GetString(Resource.String.serquesa);

                if (lot != String.Empty && uom != null)
                    text += " " + GetString(Resource.String.theUoMandLotFiled);
                else if (lot != String.Empty && uom == null)
                    text += " " + GetString(Resource.String.theLotFiled);
                else if (lot == String.Empty && uom != null)
                    text += " " + GetString(Resource.String.theUoMFiled);

                text += " " + GetString(Resource.String.serquesa2);

                ActivityExtensionMethods.DisplayDialog(this, GetString(Resource.String.repeatedProduct), text, false,
                     GetString(Resource.String.yes), GetString(Resource.String.no), (b, c) =>
                      {
                          // "Yes" replaces the old line's quantity with the new one. "No" adds the
                          // two together, for example 3 + 2 = 5.
                          Continue(oldDetail, qty, uom, price, lot, freeBox);
                      }, (b, c) =>
                      {
                          Continue(oldDetail, qty + oldDetail.Qty, uom, price, lot, freeBox);
                      });

                return;
            }

            Continue(oldDetail, qty, uom, price, lot, freeBox);
        }

        /// <summary>
        /// Applies the entry to the order. It adopts a matching old line (except for weight-sold
        /// products, which get their own line), checks inventory, creates or updates the line, adds
        /// split and related lines, handles consignment, inventory, allowance, discount, offer and
        /// reason data, then saves and goes back to the order screen.
        /// </summary>
        void Continue(OrderDetail oldDetail, float qty, UnitOfMeasure uom, double price, string lot, bool freeBox)
        {
            if (oldDetail != null && orderDetail == null && !product.SoldByWeight)
            {
                orderDetail = oldDetail;
            }

            //create or assign the order detail
            float idealQty = qty;

            // An existing weight-sold line outside presale whose inventory is not kept by weight
            // needs only one unit, whatever weight was typed.
            if (!order.AsPresale && orderDetail != null && product.SoldByWeight && !product.InventoryByWeight)
                idealQty = 1;

            if (uom != null)
                idealQty *= uom.Conversion;

            float condOHAdding = 0;

            // What the line already holds, in base units, is taken off the requirement. For
            // example, changing 2 cases of 12 to 3 cases needs 36 - 24 = 12 more.
            if (orderDetail != null)
            {
                condOHAdding = orderDetail.Qty;

                if (product.SoldByWeight && product.InventoryByWeight)
                    condOHAdding = orderDetail.Weight;

                if (orderDetail.UnitOfMeasure != null)
                    condOHAdding *= orderDetail.UnitOfMeasure.Conversion;

            }

            // Quantity-for-quantity offers add free units to the requirement. For example, with a
            // minimum of 10, 2 free and qty 25, the requirement grows by 2 × 2 = 4.
            if (offerDet != null)
            {
                if (offerDet.Type == OfferType.QtyQty || offerDet.Type == OfferType.QtyQtyPrice)
                {
                    int times = (int)(qty / offerDet.MinimunQty);
                    float freeQty = times * offerDet.FreeQty;
                    idealQty += freeQty;
                }
            }

            float neededQty = idealQty - condOHAdding;

            // Credits skip the inventory check, and so does the below-zero setting. The check uses
            // the on-hand quantity for the chosen lot.
            if (!Config.CanGoBelow0 && !asCreditItem && product.GetInventory(order.AsPresale, lot, true) < neededQty)
            {
                ActivityExtensionMethods.DisplayDialog(this, GetString(Resource.String.error), GetString(Resource.String.notEnoughInventory));
                return;
            }

            // With this setting the line is stored in the base unit of the same family. For
            // example, 2 cases of 12 at 24 become 24 units at 2.
            if (Config.AddItemInDefaultUoM && uom != null)
            {
                qty *= uom.Conversion;
                price /= uom.Conversion;
                expectedPrice /= uom.Conversion;
                uom = UnitOfMeasure.List.FirstOrDefault(x => x.FamilyId == uom.FamilyId && x.IsBase);
            }

            bool newDetail = orderDetail == null;

            if (orderDetail == null)
            {
                // A new line takes the credit and damaged flags, and takes a default lot from the
                // product's DEFAULT_LOT property when one exists, before it is added to the order.
                orderDetail = new OrderDetail(product, qty, order);
                orderDetail.IsCredit = asCreditItem;
                orderDetail.Damaged = damaged;

                Tuple<string, string> t = product.ExtraProperties.FirstOrDefault(x => x.Item1 == "DEFAULT_LOT");
                if (t != null)
                    orderDetail.Lot = t.Item2;

                order.AddDetail(orderDetail);
            }
            else
            {
                // An existing line is called here with 1 before its fields change. The loop
                // further down calls -1 for each line in detailsToUpdateInventory once the new
                // values are set.
                order.UpdateInventory(orderDetail, 1);
            }

            // The quantity before this edit is kept so that a consignment update can put it back.
            var oldOrdered = orderDetail.Qty;
            if (newDetail)
            {
                orderDetail.Qty = qty;

                if (Config.AddItemInDefaultUoM && uom != null)
                {
                    orderDetail.Qty = orderDetail.Qty * uom.Conversion;
                }
            }
            else if (useAvgWeight)
            {
                orderDetail.Qty = qty;
                orderDetail.Weight = (float)product.Weight * qty;
            }
            else if (product.SoldByWeight && !order.AsPresale)
            {
                orderDetail.Weight = qty;
            }
            else
            {
                orderDetail.Qty = qty;

                if (Config.AddItemInDefaultUoM && uom != null)
                {
                    orderDetail.Qty = orderDetail.Qty * uom.Conversion;
                }
            }

            // A lot brings its expiration along and is added to the product's lots.
            if (!string.IsNullOrEmpty(lot))
            {
                orderDetail.Lot = lot;
                orderDetail.LotExpiration = lotExp;
                if (lot.Length > 0)
                {
                    orderDetail.Product.AddLot(lot);
                }
            }

            orderDetail.UnitOfMeasure = uom;

            List<OrderDetail> detailsToUpdateInventory = new List<OrderDetail>();

            detailsToUpdateInventory.Add(orderDetail);

            if (expectedPrice > 0)
                orderDetail.ExpectedPrice = expectedPrice;

            // DexPrice keeps four decimals of the entered price.
            orderDetail.DexPrice = Math.Round(price, 4);
            orderDetail.IsFreeItem = freeBox;
            orderDetail.Comments = commentsLabel.Text;

            // A promo name from an offer replaces the typed comment.
            var promoMessage = Offer.ReturnOfferPromoName(orderDetail.Product, order.Client, currentUoM);
            if (!string.IsNullOrEmpty(promoMessage))
                orderDetail.Comments = promoMessage;

            // Unless the one-line option is checked, a new weight-sold line outside presale is
            // split into single-unit lines. For example, qty 3 gives the line itself plus two
            // copies, each with qty 1. Every copy is also queued for the inventory update.
            if (!order.AsPresale && product.SoldByWeight && !oneLineWeightCheckbox.Checked)
            {
                if (newDetail)
                {
                    orderDetail.Qty = 1;

                    for (int i = 0; i < qty - 1; i++)
                    {
                        OrderDetail det = new OrderDetail(product, 1, order);

                        det.Comments = orderDetail.Comments;
                        det.Damaged = orderDetail.Damaged;
                        det.Deleted = orderDetail.Deleted;
                        det.ExpectedPrice = orderDetail.ExpectedPrice;
                        det.FromOffer = orderDetail.FromOffer;
                        det.FromOfferType = orderDetail.FromOfferType;
                        det.IsCredit = orderDetail.IsCredit;
                        det.Lot = orderDetail.Lot;
                        det.Ordered = orderDetail.Ordered;
                        det.Price = price;
                        det.Qty = orderDetail.Qty;
                        det.Substracted = orderDetail.Substracted;
                        det.UnitOfMeasure = orderDetail.UnitOfMeasure;
                        det.Weight = orderDetail.Weight;
                        det.LotExpiration = orderDetail.LotExpiration;

                        order.AddDetail(det);

                        detailsToUpdateInventory.Add(det);
                    }
                }
            }

            // Related lines are added outside consignments unless the client's USERELATED property
            // is "NO" or "0". Credit lines also need the related-in-credit setting.
            bool useRelated = order.OrderType != OrderType.Consignment;

            if (order.Client.ExtraProperties != null)
            {
                var useRelatedProp = order.Client.ExtraProperties.FirstOrDefault(x => x.Item1.ToUpperInvariant() == "USERELATED");
                if (useRelatedProp != null)
                {
                    if (useRelatedProp.Item2.ToUpperInvariant() == "NO" || useRelatedProp.Item2.ToUpperInvariant() == "0")
                        useRelated = false;
                }
            }

            if (useRelated)
            {
                if (asCreditItem && !Config.AddRelatedItemInCredit)
                    useRelated = false;
            }

            if (useRelated && orderDetail.Product.ExtraPropertiesAsString.Length > 0)
            {
                foreach (var item in orderDetail.Product.ExtraProperties)
                {
                    // Each relateditem property adds one linked line at price level 0, scaled by
                    // the unit's conversion and marked Substracted. Once a line is linked, later
                    // saves only copy the main line's quantity onto it.
                    if (item.Item1.ToLowerInvariant() == "relateditem")
                    {
                        if (orderDetail.RelatedOrderDetail == 0)
                        {
                            var relp = Product.Find(Convert.ToInt32(item.Item2), true);
                            // A missing related product stops here with an error, before the order
                            // is saved.
                            if (relp == null)
                            {
                                Logger.CreateLog("Related item of product " + Convert.ToInt32(item.Item2) + " was not found");
                                ActivityExtensionMethods.DisplayDialog(this, GetString(Resource.String.error), GetString(Resource.String.relatedNotFound));
                                return;
                            }

                            var related = new OrderDetail(relp, orderDetail.Qty, order);
                            related.Price = relp.PriceLevel0;
                            related.IsCredit = orderDetail.IsCredit;
                            related.Damaged = orderDetail.Damaged;
                            related.ExpectedPrice = related.Price;
                            related.FromOffer = false;
                            related.Substracted = true;
                            if (orderDetail.UnitOfMeasure != null)
                            {
                                related.UnitOfMeasure = orderDetail.UnitOfMeasure;
                                related.Price = relp.PriceLevel0 * orderDetail.UnitOfMeasure.Conversion;
                            }

                            Tuple<string, string> t = relp.ExtraProperties.FirstOrDefault(x => x.Item1 == "DEFAULT_LOT");
                            if (t != null)
                                related.Lot = t.Item2;


                            order.AddDetail(related);

                            orderDetail.RelatedOrderDetail = related.OrderDetailId;

                        }
                        else
                        {
                            var relo = order.Details.First(x => x.OrderDetailId == orderDetail.RelatedOrderDetail);
                            relo.Qty = orderDetail.Qty;
                        }
                    }
                }
            }

            // An independentrelated field adds a linked line the same way. It is skipped when a
            // line is already linked, including one linked by the loop above, and any failure is
            // only logged.
            if (orderDetail.Product.NonVisibleExtraFieldsAsString.Length > 0)
            {
                foreach (Tuple<string, string> item in orderDetail.Product.NonVisibleExtraFields)
                {
                    if (item.Item1.ToLowerInvariant() == "independentrelated")
                    {
                        try
                        {
                            if (orderDetail.RelatedOrderDetail == 0)
                            {
                                int relatedProductId = Convert.ToInt32(item.Item2);

                                var relp = Product.Products.FirstOrDefault(x => x.ProductId == relatedProductId);
                                var related = new OrderDetail(relp, orderDetail.Qty, order);
                                related.Price = relp.PriceLevel0;
                                related.IsCredit = orderDetail.IsCredit;
                                related.Damaged = orderDetail.Damaged;
                                related.ExpectedPrice = related.Price;
                                related.FromOffer = false;
                                related.Substracted = true;
                                if (orderDetail.UnitOfMeasure != null)
                                {
                                    related.UnitOfMeasure = orderDetail.UnitOfMeasure;
                                    related.Price = relp.PriceLevel0 * orderDetail.UnitOfMeasure.Conversion;
                                }

                                Tuple<string, string> t = relp.ExtraProperties.FirstOrDefault(x => x.Item1 == "DEFAULT_LOT");
                                if (t != null)
                                    related.Lot = t.Item2;


                                order.AddDetail(related);

                                orderDetail.RelatedOrderDetail = related.OrderDetailId;
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.CreateLog(ex.ToString());
                        }
                    }
                }
            }

            orderDetail.Price = price;

            // Counting marks the line as set and counted. With batteries it also becomes a sales
            // item and, when a core product exists, the core quantity is stored in the line's
            // extra fields. Without counting, the new quantity and price go into the consignment
            // fields, the old quantity is restored, and the line is left out of the inventory
            // update.
            if (order.OrderType == OrderType.Consignment)
            {
                if (consignmentCounting)
                {
                    orderDetail.ConsignmentSet = true;
                    orderDetail.ConsignmentCounted = true;

                    if (Config.UseBattery)
                    {
                        orderDetail.ConsignmentSalesItem = true;

                        if (!Config.CoreAsCredit && Config.AddCoresInSalesItem)
                        {
                            var coreId = product.NonVisibleExtraFields.FirstOrDefault(x => x.Item1 == "core");
                            if (coreId != null)
                            {
                                var coreProd = Product.Products.FirstOrDefault(x => x.ProductId.ToString() == coreId.Item2);
                                {
                                    if (coreProd != null)
                                    {
                                        orderDetail.ExtraFields = DataAccess.SyncSingleUDF("coreQty", orderDetail.Qty.ToString(), orderDetail.ExtraFields);
                                    }
                                }
                            }
                        }
                    }
                    else if (Config.AddSalesInConsignment)
                    {
                        orderDetail.ConsignmentSalesItem = true;
                    }
                }
                else
                {
                    orderDetail.ConsignmentNew = orderDetail.Qty;
                    orderDetail.ConsignmentNewPrice = price;
                    orderDetail.Qty = oldOrdered;
                    orderDetail.ConsignmentSet = true;
                    orderDetail.ConsignmentUpdated = true;

                    detailsToUpdateInventory.Remove(orderDetail);
                }
            }

            // Inventory is applied for the line and its split copies only after their quantities
            // are final.
            foreach (var item in detailsToUpdateInventory)
                order.UpdateInventory(item, -1);

            if (Config.UseAllowanceForOrder(order, damaged))
                orderDetail.Allowance = allowance;

            if (order.Client.UseDiscountPerLine)
            {
                // A percent discount is stored as a fraction, so 15 becomes 0.15. An amount
                // discount is stored as typed, and text that does not parse gives 0.
                if (discountPercentage.Checked)
                {
                    orderDetail.DiscountType = DiscountType.Percent;

                    double per = 0;
                    double.TryParse(discountPercentageQty.Text, out per);

                    orderDetail.Discount = per / 100;
                }
                else
                {
                    orderDetail.DiscountType = DiscountType.Amount;

                    double amount = 0;
                    double.TryParse(discountAmountQty.Text, out amount);

                    orderDetail.Discount = amount;
                }

            }

            if (order.OrderType == OrderType.Order && orderDetail != null)
            {
                double price2 = 0;
                // The line counts as offer-priced only when its price equals the client's special
                // price. Otherwise the matching offer text is removed from its comments.
                if (Offer.ProductHasSpecialPriceForClient(product, order.Client, out price2, orderDetail.UnitOfMeasure))
                {
                    orderDetail.FromOfferPrice = orderDetail.Price == price2;
                }
                else
                {
                    orderDetail.FromOfferPrice = false;
                }

                if (!orderDetail.FromOfferPrice)
                {
                    var text = string.Format("Offer:Buy at {0}.", price2.ToString("C"));
                    orderDetail.Comments = orderDetail.Comments.Replace(text, "");
                }
            }

            if (Config.CreditReasonInLine && asCreditItem)
            {
                int reasonId = (int)reasonButton.Tag;
                orderDetail.ReasonId = reasonId;
            }

            // When recalculating the offer ends the line's offer status, its price and expected
            // price go back to the normal product price.
            bool wasFromOffer = false;
            wasFromOffer = orderDetail.FromOffer;
            orderDetail.CalculateOfferDetail();

            bool appliedOffer = false;
            if (!orderDetail.FromOffer && wasFromOffer)
            {
                orderDetail.Price = orderDetail.ExpectedPrice = Product.GetPriceForProduct(orderDetail.Product, order, out appliedOffer, asCreditItem, damaged, orderDetail.UnitOfMeasure);
            }

            // Discounts are recalculated for the whole order, using one of two methods chosen by a
            // configuration flag.
            if (Config.Simone)
                order.SimoneCalculateDiscount();
            else
                order.RecalculateDiscounts();

            // The customization's credit price is applied again after discounts, so the discount
            // step cannot change it.
            if (Config.CaribCustomization && orderDetail != null && orderDetail.IsCredit && !orderDetail.Damaged)
            {
                float p = 0;
                float.TryParse(product.Package, out p);
                if (p > 1)
                {
                    double priceInCredit = 0;
                    priceInCredit = Math.Round(Product.GetPriceForProduct(orderDetail.Product, order.Client, false, true), Config.Round);
                    orderDetail.Price = orderDetail.ExpectedPrice = priceInCredit;
                }
            }

            order.Save();
            Type type1;
            // Consignments return to the full or regular consignment screen, credit lines to the
            // credit screen, and other lines to the order details screen. The ClearTop flag and
            // the removed states make that screen the top of the stack, and lastDetail passes the
            // line just saved.
            if (order.OrderType == OrderType.Consignment)
            {
                if (Config.UseFullConsignment)
                    type1 = typeof(FullConsignmentActivity);
                else
                    type1 = typeof(ConsignmentActivity);
            }
            else if (asCreditItem)
                type1 = ActivityProvider.CreateActivity("OrderCreditActivity").GetType();
            else
                type1 = ActivityProvider.CreateActivity("OrderDetailsActivity", order.Client).GetType();

            Intent nextScreen1 = new Intent(this, type1);
            ActivityState.RemoveStatesUntilGetType(type1.FullName);
            nextScreen1.AddFlags(ActivityFlags.ClearTop);
            nextScreen1.PutExtra(orderIdIntent, order.OrderId);
            nextScreen1.PutExtra("lastDetail", orderDetail.OrderDetailId);

            this.StartActivity(nextScreen1);
        }

        /// <summary>
        /// Decides whether an existing line can take this entry. Any line for the same product
        /// matches in a consignment. Otherwise the product, the credit and damaged flags, the price
        /// to 2 decimals, the lot (ignoring case) and the unit id (0 when there is no unit) must
        /// all match. For example, prices 9.999 and 10.001 both round to 10.00 and so match.
        /// </summary>
        bool IsCompatible(OrderDetail detail, double price, string lot, UnitOfMeasure uom)
        {
            int productId = product.ProductId;

            if (detail == null)
            {
                return false;
            }

            if (order.OrderType == OrderType.Consignment && detail.Product.ProductId == productId)
                return true;

            if (detail.Product.ProductId != productId)
            {
                return false;
            }

            if (detail.IsCredit != asCreditItem)
            {
                return false;
            }

            if (detail.Damaged != damaged)
            {
                return false;
            }

            if (Math.Round(price, 2) != Math.Round(detail.Price, 2))
            {
                return false;
            }

            if (String.Compare(detail.Lot, lot, StringComparison.OrdinalIgnoreCase) != 0)
            {
                return false;
            }

            int c = uom != null ? uom.Id : 0;
            int d = detail.UnitOfMeasure != null ? detail.UnitOfMeasure.Id : 0;

            if (c != d)
            {
                return false;
            }

            return true;
        }

        #endregion
        #region ScannerMethods
        /// <summary>
        /// Runs on the UI thread because it changes controls. The scanner is marked busy first and
        /// released on each path shown here, for a locked order only after its dialog is dismissed.
        /// </summary>
        public override void OnDecodeData(object sender, EventArgs e)
        {
            RunOnUiThread(() =>
            {
                SetScannerWorking();

                var d = sender != null ? (string)sender : string.Empty;

                if (order == null)
                {
                    Logger.CreateLog("Null Order. Scanned data = " + d);
                    TrackError(new Exception("Null Order. Scanned data = " + d));

                    ReleaseScanner();
                    return;
                }

                if (order.Locked())
                {
                    ActivityExtensionMethods.DisplayDialog(this, GetString(Resource.String.error), GetString(Resource.String.ordersent2),
                        (b, c) =>
                        {
                            ReleaseScanner();
                        });
                    return;
                }

                // FindScannedProduct resolves the scanned data to a product for this order, and
                // only a product that is found is handled further.
                var prod = this.FindScannedProduct(d, order);

                if (prod != null)
                    HandleScannedProduct(prod, d);
            });
        }

        void HandleScannedProduct(Product prod, string data)
        {
            // A scan of another product is refused with a dialog, and the scanner is released once
            // that dialog closes.
            if (prod.ProductId != product.ProductId)
            {
                ActivityExtensionMethods.DisplayDialog(this, GetString(Resource.String.error), "You are scanning a different product. Please scan the barcode for product " + product.Name,
                                            (b, c) =>
                                            {
                                                ReleaseScanner();
                                            });

                return;
            }

            float qty = 0;

            if (qtyLabel != null)
                float.TryParse(qtyLabel.Text, out qty);
            else
                qty = 0;
            // Each scan raises the quantity by one. Text that does not parse starts from 0, so it
            // becomes 1. Setting the text runs QtyChanged, which refreshes the total.
            qty++;

            qtyLabel.Text = qty.ToString();

            ReleaseScanner();

        }

        #endregion
    }
}
