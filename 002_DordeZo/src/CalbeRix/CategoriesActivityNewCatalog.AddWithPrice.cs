/*
 * Builds and runs the quantity dialog for adding or editing a catalog line at a price the caller
 * supplies. It also keeps a saved ActivityState record for this screen and routes a chosen product
 * to the credit, par-level or consignment screens. The dialog fills its controls from the line and
 * the order's settings. It hangs the line and sibling controls on view tags so click handlers can
 * reach them. On accept it passes the controls themselves to SaveLineFromDialog. OnStart adds the
 * state record only if none exists, and the Back key removes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.OS;
using Android.Views;
using Android.Content;
using Android.Widget;
using System.Globalization;
using ElmetroMigration;
using DrameTia;
using System.IO;
using Android.Util;
using Android.Graphics;
using Android.Content.Res;

namespace CalbeRix
{
    public partial class CategoriesActivityNewCatalog : ElmetroScannerActivity
    {
        /// <summary>
        /// The caller's price is used only for new lines (fromEdit false), rounded to Config.Round;
        /// edits show l.Price as stored. Damaged lines and presale orders never show lot controls.
        /// When editing, a quantity of zero removes the line.
        /// </summary>
        void RestOfTheAddDialogWithPrice(DrameTia.OdLine l, double price, bool damaged = false, bool fromEdit = false)
        {
            RecordGAEvent("RestOfTheAddDialog Product Catalog");

            AlertDialog.Builder alert = new AlertDialog.Builder(this);
            alert.SetTitle(l.Product.Name);

            LayoutInflater inflater = LayoutInflater.From(this);
            View view = inflater.Inflate(Resource.Layout.dialog_qty_items_with_uoms, null);
            var qtyEntry = view.FindViewById<EditText>(Resource.Id.dialog_quantity_edittext);
            qtyEntry.InputType = Android.Text.InputTypes.ClassNumber | Android.Text.InputTypes.NumberFlagDecimal;

            qtyEntry.SetSelectAllOnFocus(true);
            qtyEntry.Tag = l;
            // The line's current quantity is shown only when editing; a new line always starts at
            // "1".
            qtyEntry.Text = l.Qty.ToString(CultureInfo.CurrentCulture);
            if (!fromEdit)
                qtyEntry.Text = "1";

            if (order.AsPresale && Config.DontAllowDecimalsInQty)
                qtyEntry.InputType = Android.Text.InputTypes.ClassNumber;

            LinearLayout lotLayout = view.FindViewById<LinearLayout>(Resource.Id.lot_layout);
            LinearLayout buttonLayout = view.FindViewById<LinearLayout>(Resource.Id.button_lot_layout);



            // Typed as object because it ends up as the lot Button, the lot EditText, or null on
            // presale or damaged lines, and SaveLineFromDialog receives it in that form.
            object lotEntry = null;
            Button expEntry = null;

            // A lot-tracked product gets a picker button instead of free text, but only on
            // non-presale, non-damaged lines.
            bool useLotButton = !order.AsPresale && !damaged && l.Product.UseLot;

            if (!order.AsPresale && !damaged)
            {
                if (useLotButton)
                {
                    lotLayout.Visibility = ViewStates.Gone;
                    buttonLayout.Visibility = ViewStates.Visible;

                    var lotButton = view.FindViewById<Button>(Resource.Id.dialog_lot_button);
                    lotEntry = lotButton;
                    lotButton.Text = l.Lot;

                    LinearLayout expLayout = view.FindViewById<LinearLayout>(Resource.Id.lot_exp_layout);
                    if (Config.UseLotExpiration)
                    {
                        expLayout.Visibility = ViewStates.Visible;
                        expEntry = view.FindViewById<Button>(Resource.Id.lot_exp_button);
                        var lotExp = l.LotExp;
                        // DateTime.MinValue means no expiration, so the button shows empty text.
                        // The tag keeps the raw Ticks, which is 0 for MinValue.
                        expEntry.Text = lotExp != DateTime.MinValue ? lotExp.ToShortDateString() : "";
                        expEntry.Tag = lotExp.Ticks;
                    }
                    else
                        expLayout.Visibility = ViewStates.Gone;

                    // The tag bundles the line, the damaged flag, this button and the expiration
                    // button (null when expiration is off) for the lot click handler.
                    lotButton.Tag = new T3() { Line = l, Damaged = damaged, LotButton = lotButton, Expiration = expEntry };
                    lotButton.Click += new EventHandler(ProductLotButton_Click);
                }
                else
                {
                    // The free-text lot field is filled and passed on even when hidden; it is
                    // visible only when the product uses its lot as a reference.
                    lotLayout.Visibility = l.Product.UseLotAsReference ? ViewStates.Visible : ViewStates.Gone;

                    var lotEdit = view.FindViewById<EditText>(Resource.Id.dialog_lot_edittext);
                    lotEntry = lotEdit;
                    lotEdit.SetSelectAllOnFocus(true);

                    lotEdit.Text = l.Lot;


                    // The product's DEFAULT_LOT extra property is used only when the line has no
                    // lot, and only if that property has a non-empty value.
                    if (string.IsNullOrEmpty(l.Lot))
                    {
                        var tuple = l.Product.ExtraProperties.FirstOrDefault(x => x.Item1 == "DEFAULT_LOT");
                        if (tuple != null)
                        {
                            if (!string.IsNullOrEmpty(tuple.Item2))
                            {
                                lotEdit.Text = tuple.Item2;
                            }
                        }
                    }
                }
            }
            else
            {
                lotLayout.Visibility = ViewStates.Gone;
                buttonLayout.Visibility = ViewStates.Gone;
            }

            EditText commentEntry = view.FindViewById<EditText>(Resource.Id.dialog_comment_edittext);
            if (Config.HideItemComment && (order.OrderType == OrderType.Order || order.OrderType == OrderType.Credit))
                commentEntry.Visibility = ViewStates.Invisible;
            else
            {
                commentEntry.InputType = Android.Text.InputTypes.ClassText;
                qtyEntry.SetSelectAllOnFocus(true);
                commentEntry.Text = l.Comments;
                if (String.IsNullOrEmpty(commentEntry.Text))
                    commentEntry.Hint = GetString(Resource.String.sale_comments);
            }
            commentEntry.Tag = l;

            LinearLayout priceLayout = view.FindViewById<LinearLayout>(Resource.Id.price_layout);

            EditText priceEntry = null;
            // The price field exists only if the config allows a price change or the user is a
            // vendor; otherwise priceEntry stays null. For a new line, a price of 3.14159 with
            // Config.Round 2 shows "3.14".
            var canChangePrice = Config.CanChangePrice(order, l.Product, l.IsCredit);
            if (canChangePrice || isVendor)
            {
                priceEntry = view.FindViewById<EditText>(Resource.Id.dialog_price_edittext);
                priceEntry.InputType = Android.Text.InputTypes.ClassNumber | Android.Text.InputTypes.NumberFlagDecimal;
                priceEntry.SetSelectAllOnFocus(true);

                if (fromEdit)
                    priceEntry.Text = l.Price.ToString();
                else
                    priceEntry.Text = Math.Round(price, Config.Round).ToString();
            }
            else
                priceLayout.Visibility = ViewStates.Gone;

            // This one tag object is shared by the UoM spinner and, when a price field exists, the
            // free-item checkbox. Its Price may be null.
            T2 cbTag = new T2() { Price = priceEntry, Line = l };

            LinearLayout uoMLayout = view.FindViewById<LinearLayout>(Resource.Id.uom_layout);
            Spinner uomSpinner = null;
            // Units of measure are offered only for products with a UoM family and lines without
            // an offer; an empty family list hides the row.
            if (!string.IsNullOrEmpty(l.Product.UoMFamily) && l.Offer == null)
            {
                List<UnitOfMeasure> uoms = UnitOfMeasure.List.Where(x => x.FamilyId == l.Product.UoMFamily).ToList();
                if (uoms.Count > 0)
                {
                    uomSpinner = view.FindViewById<Spinner>(Resource.Id.uom_spinner);
                    var adapter = new ArrayAdapter<string>(this, Android.Resource.Layout.SimpleSpinnerItem, uoms.Select(x => x.Name).ToArray());
                    adapter.SetDropDownViewResource(Android.Resource.Layout.SimpleSpinnerDropDownItem);
                    uomSpinner.Adapter = adapter;

                    // Selection order: the line's own UoM, then the base unit for credit orders or
                    // credit items, else the family default. If the line's UoM is not in the list,
                    // the spinner keeps its first entry but the tag still holds the line's UoM.
                    if (l.UoM != null)
                    {
                        var position = uoms.FindIndex(x => x.Id == l.UoM.Id);
                        if (position != -1)
                        {
                            uomSpinner.SetSelection(position);
                        }

                        cbTag.UoM = l.UoM;
                    }
                    else if (order.OrderType == OrderType.Credit || this.asCreditItem)
                    {
                        var position = uoms.FindIndex(x => x.IsBase);
                        if (position != -1)
                        {
                            uomSpinner.SetSelection(position);
                            cbTag.UoM = uoms[position];
                        }
                    }
                    else
                    {
                        var position = uoms.FindIndex(x => x.IsDefault);
                        if (position != -1)
                        {
                            uomSpinner.SetSelection(position);
                            cbTag.UoM = uoms[position];
                        }
                    }

                    // UpdatePrice on the tag is true only for new lines.
                    cbTag.UpdatePrice = !fromEdit;

                    uomSpinner.Tag = cbTag;
                    uomSpinner.ItemSelected += UoM_ItemSelected;
                    uomSpinner.Enabled = Config.CanChangeUoM;
                }
                else
                    uoMLayout.Visibility = ViewStates.Gone;
            }
            else
                uoMLayout.Visibility = ViewStates.Gone;

            CheckBox freeItem = null;
            CheckBox usePriceCB = view.FindViewById<CheckBox>(Resource.Id.use_lsp_checkbox);
            // Free items are offered only on plain orders with the config flag on and no offer
            // attached to the line.
            if (order.OrderType == OrderType.Order && Config.AllowFreeItems && l.Offer == null)
            {
                LinearLayout freeLayout = view.FindViewById<LinearLayout>(Resource.Id.free_layout);
                if (priceLayout.Visibility == ViewStates.Gone)
                {
                    priceLayout.Visibility = ViewStates.Visible;
                    freeLayout.Visibility = ViewStates.Gone;
                }
                freeItem = view.FindViewById<CheckBox>(Resource.Id.free_checkbox);

                freeItem.Visibility = ViewStates.Visible;
                freeItem.Checked = l.FreeItem;

                if (priceEntry != null)
                {
                    priceEntry.Enabled = !freeItem.Checked;

                    cbTag.PriceCB = usePriceCB;
                    freeItem.Tag = cbTag;
                    freeItem.Click += new EventHandler(FreeItemClicked);
                }
                else
                {
                    freeItem.Tag = new T2() { Price = new EditText(this), Line = l, PriceCB = usePriceCB };
                    freeItem.Click += new EventHandler(FreeItemClicked);
                }
            }

            // The last-sold-price checkbox needs UseLSP, no offer and a previous invoice detail on
            // the line. It starts checked only when the line price equals PreviousOrderedPrice
            // exactly. Its tag points to freeItem, which may be null, while freeItem's tag points
            // back to this checkbox.
            if (Config.UseLSP && l.Offer == null && l.LastInvoiceDetail != null)
            {
                LinearLayout freeLayout = view.FindViewById<LinearLayout>(Resource.Id.free_layout);
                if (priceLayout.Visibility == ViewStates.Gone)
                {
                    priceLayout.Visibility = ViewStates.Visible;
                    freeLayout.Visibility = ViewStates.Gone;
                }
                usePriceCB.Visibility = ViewStates.Visible;
                usePriceCB.Checked = (l.Price == l.PreviousOrderedPrice);

                if (priceEntry != null)
                {
                    priceEntry.Enabled = !usePriceCB.Checked;
                    usePriceCB.Tag = new T2() { Price = priceEntry, Line = l, PriceCB = freeItem };
                    usePriceCB.Click += new EventHandler(UseLastSoldPriceClicked);
                }
                else
                {
                    usePriceCB.Tag = new T2() { Price = new EditText(this), Line = l, UoM = cbTag.UoM, PriceCB = freeItem };
                    usePriceCB.Click += new EventHandler(UseLastSoldPriceClicked);
                }
            }

            //if discount per product is allowed
            TextView discountLink = view.FindViewById<TextView>(Resource.Id.discount_link);
            // When editing, the link shows the computed discount as currency. Otherwise it shows
            // the raw value: a percentage discount of 10 shows "10%", and an amount of 10 shows 10
            // in the current culture's currency format.
            if (order.Client.UseDiscountPerLine)
            {
                if (order.OrderType == OrderType.Order || order.OrderType == OrderType.Credit || order.OrderType == OrderType.Return)
                {
                    discountLink.Visibility = ViewStates.Visible;
                    discountLink.Tag = l;
                    if (fromEdit)
                        discountLink.Text = String.Format(GetString(Resource.String.discountresult), CalculateDiscount(l).ToString("C"));
                    else
                    {
                        string discountText = l.Discount.ToString("C");
                        if (l.Discount > 0 && l.DiscountType == ClientDiscount.DiscountTypes.Percentage)
                            discountText = l.Discount.ToString() + "%";
                        discountLink.Text = String.Format(GetString(Resource.String.discountresult), discountText);
                    }
                    discountLink.PaintFlags = PaintFlags.UnderlineText;

                    discountLink.Click += DiscountLink_Click;
                }
            }

            LinearLayout reasonLayout = view.FindViewById<LinearLayout>(Resource.Id.line_no_delivery_reason_layout);
            Button reasonButton = view.FindViewById<Button>(Resource.Id.line_no_delivery_reason_button);
            int reasonId = 0;

            // Fetched once and reused by the accept handler to decide whether a reason can be
            // demanded.
            var reasonsList = Reason.GetReasonsByType(ReasonType.No_Delivery);
            if (Config.DeliveryReasonInLine && order.IsDelivery && l.OrderDetail != null && reasonsList.Count > 0)
            {
                reasonLayout.Visibility = ViewStates.Visible;
                reasonButton.Click += SelectNoDeliveryReason;
                reasonId = l.OrderDetail.ReasonId;

                var reason = Reason.Find(reasonId);
                if (reason != null)
                {
                    reasonButton.Text = reason.Description;
                }
            }
            reasonButton.Tag = reasonId;

            alert.SetView(view);

            alert.SetPositiveButton(GetString(Resource.String.accept), (sender1, e1) =>
                    {
                        // Empty text leaves tmp at 0, which is handled like an entered zero.
                        // Parsing uses the current culture, then rounds: "2.456" with Config.Round
                        // 2 becomes 2.46.
                        float tmp = 0;
                        if (qtyEntry.Text.Length > 0)
                        {
                            if (!Single.TryParse(qtyEntry.Text, out tmp))
                            {
                                this.DisplayDialog(GetString(Resource.String.qty), GetString(Resource.String.invalid_quantity));
                                return;
                            }
                            tmp = Convert.ToSingle(Math.Round(tmp, Config.Round));
                        }

                        // Zero never saves: an edited line is removed, and a new line is simply
                        // not added. The dialog closes either way.
                        if (tmp == 0)
                        {
                            if (fromEdit)
                                this.RemoveFromList(l);
                            return;
                        }

                        // With the kit-only credit rule on, credit and return items must keep a
                        // quantity the kit allows; otherwise the kit product's code is shown and
                        // nothing is saved.
                        if (Config.OnlyKitInCredit)
                        {
                            if (this.asCreditItem || this.asReturnItem)
                            {
                                if (!l.Product.AllowChangeProductKitQty(order, tmp))
                                {
                                    Product productKit = l.Product.GetProductFromKit(order);

                                    this.DisplayDialog(GetString(Resource.String.qty), string.Format(GetString(Resource.String.Kit_only_allow_this_qty), productKit.Code));

                                    return;
                                }
                            }
                        }


                        // The reason is read back from the button tag instead of the value
                        // captured when the dialog was built. A changed quantity without a reason,
                        // while reasons exist, shows a warning and reopens the dialog through
                        // RestOfTheAddDialog once it is acknowledged.
                        if (Config.DeliveryReasonInLine && order.IsDelivery && l.OrderDetail != null)
                        {
                            reasonId = (int)reasonButton.Tag;
                            if (l.OrderDetail.Ordered != tmp && reasonId == 0 && reasonsList.Count > 0)
                            {
                                this.DisplayDialog(GetString(Resource.String.reason), GetString(Resource.String.reason_is_needed), (object b,DialogClickEventArgs c) => {
                                    RestOfTheAddDialog(l, damaged, fromEdit, 0);
                                });
                                return;
                            }

                            // Delivering exactly the ordered quantity clears any reason; any other
                            // quantity stores the chosen one.
                            if (l.OrderDetail.Ordered == tmp)
                                l.OrderDetail.ReasonId = 0;
                            else
                                l.OrderDetail.ReasonId = reasonId;
                        }

                        // Receives the controls rather than parsed values, so lot, comment, price,
                        // free flag, UoM and expiration are read inside SaveLineFromDialog.
                        this.SaveLineFromDialog(tmp, lotEntry, commentEntry, priceEntry, freeItem, uomSpinner, damaged, fromEdit, reasonId, expEntry);

                        // For new lines with per-line discounts allowed, the line's discount is
                        // zeroed after saving.
                        if (Config.AllowDiscountPerLine && !fromEdit)
                            l.Discount = 0;
                    });

            alert.SetNegativeButton(GetString(Resource.String.cancel), (sender1, e1) => { });

            // Not cancelable, so only Accept or Cancel closes the dialog.
            alert.SetCancelable(false);

            // A new dialog is created only when none is showing, so a second call while one is
            // open does nothing. The soft keyboard is forced open for quantity entry.
            if (addDialog == null || (addDialog != null && !addDialog.IsShowing))
            {
                addDialog = alert.Create();
                addDialog.Show();
                addDialog.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);
            }
        }

        /// <summary>
        /// Back removes this screen's saved state so it is not restored later, and the key still
        /// goes to the base handler.
        /// </summary>
        public override bool OnKeyDown(Keycode keyCode, KeyEvent e)
        {
            if (keyCode == Keycode.Back)
            {
                ActivityState state = ActivityState.GetState(this.GetType().FullName);
                if (state != null)
                    ActivityState.RemoveState(state);
            }

            return base.OnKeyDown(keyCode, e);
        }

        /// <summary>
        /// Registers one state record per activity type name. It holds the order id in invariant
        /// culture and the credit and return flags as "1" or "0". An existing record is left
        /// untouched.
        /// </summary>
        protected override void OnStart()
        {
            base.OnStart();

            ActivityState state = ActivityState.GetState(this.GetType().FullName);
            if (state == null)
            {
                state = new ActivityState();
                state.ActivityType = this.GetType().FullName;
                state.State[orderIdIntent] = orderId.ToString(CultureInfo.InvariantCulture);
                state.State[asCreditItemIntent] = asCreditItem ? "1" : "0";
                state.State[asReturnItemIntent] = asReturnItem ? "1" : "0";

                ActivityState.AddState(state);
            }
        }

        protected override void OnResume()
        {
            base.OnResume();

            // Refreshes the list on every resume before LoadNextActivity runs.
            RefreshListView();
            LoadNextActivity();
        }

        /// <summary>
        /// defaultType 0 offers damaged and unsalable, 1 limits reasons to dump reasons and 2 to
        /// return reasons. When inline credit reasons exist, they replace the list entirely, and
        /// each reason's damaged flag comes from its DumpWindow bit.
        /// </summary>
        void SelectCreditType(Product selectedProduct, int defaultType = 0)
        {
            List<CreditType> items = new List<CreditType>();

            if (defaultType == 0)
            {
                items.Add(new CreditType() { Description = GetString(Resource.String.damaged), Damaged = true });
                items.Add(new CreditType() { Description = GetString(Resource.String.unsalable), Damaged = false });
            }

            if (Config.CreditReasonInLine)
            {
                var reasons = new List<Reason>();
                if (defaultType == 0 || defaultType == 1)
                    reasons.AddRange(Reason.GetReasonsByType(ReasonType.Dump));
                if (defaultType == 0 || defaultType == 2)
                    reasons.AddRange(Reason.GetReasonsByType(ReasonType.Return));
                if (reasons.Count > 0)
                {
                    items = new List<CreditType>();
                    foreach (var reason in reasons)
                    {
                        items.Add(new CreditType() { Description = reason.Description, Damaged = (reason.AvailableIn & (int)Reason.AvailableInTypes.DumpWindow) > 0, ReasonId = reason.Id });
                    }
                }
            }

            // With nothing to choose, for example defaultType 1 with no dump reasons,
            // AddItemActivity opens at once with defaultType as creditTypeId and reason 0.
            if (items.Count == 0)
            {
                var activityClass = DrameTia.DataAccess.ActivityProvider.CreateActivity(nameof(AddItemActivity)).GetType();
                using (Intent intent = new Intent(this, activityClass))
                {
                    intent.PutExtra("productId", selectedProduct.ProductId);
                    intent.PutExtra(CategoriesActivityNewCatalog.orderIdIntent, order.OrderId);
                    intent.PutExtra(CategoriesActivityNewCatalog.asCreditItemIntent, asCreditItem ? "1" : "0");
                    intent.PutExtra("creditTypeId", defaultType);
                    intent.PutExtra("reasonIdIntent", 0);
                    this.StartActivity(intent);
                }
            }
            else
            {

                AlertDialog.Builder builderSingle = new AlertDialog.Builder(this);
                builderSingle.SetTitle(GetString(Resource.String.select_reason));

                // Starts at 0 to match the item preselected in SetSingleChoiceItems; each tap
                // updates it. The chosen entry maps to creditTypeId 1 if damaged, otherwise 2.
                int which = 0;
                builderSingle.SetSingleChoiceItems(items.Select(x => { return x.Description; }).ToArray(), which, (sender1, e1) =>
                {
                    which = e1.Which;
                });

                builderSingle.SetPositiveButton(GetString(Resource.String.ok), (sender1, e1) =>
                    {
                        if (which > -1)
                        {
                            var activityClass = DrameTia.DataAccess.ActivityProvider.CreateActivity(nameof(AddItemActivity)).GetType();
                            using (Intent intent = new Intent(this, activityClass))
                            {
                                intent.PutExtra("productId", selectedProduct.ProductId);
                                intent.PutExtra(CategoriesActivityNewCatalog.orderIdIntent, order.OrderId);
                                intent.PutExtra(CategoriesActivityNewCatalog.asCreditItemIntent, asCreditItem ? "1" : "0");
                                intent.PutExtra("creditTypeId", items[which].Damaged ? 1 : 2);
                                intent.PutExtra("reasonIdIntent", items[which].ReasonId);
                                this.StartActivity(intent);
                            }
                        }
                    });

                builderSingle.SetNegativeButton(GetString(Resource.String.cancel), (b, c) => { });

                AlertDialog dialog = builderSingle.Create();
                builderSingle.SetCancelable(false);
                dialog.Show();
            }
        }

        void GoToParLevel(Product selectedProduct)
        {
            // A zero-quantity par level is created only when neither the hidden-item nor the
            // adjustment filter is ShowAll.
            if (hiddenItem != (int)ParLevelTypeHidden.ShowAll && adjustmentItem != (int)ParLevelTypeAdjustmentCustomization.ShowAll)
                ClientDailyParLevel.CreateNewParLevel(order.Client, selectedProduct, 0, order.DepartmentUniqueId);

            Type type = typeof(ClientDailyParLevelActivity);
            if (Config.SalesByDepartment)
                type = typeof(TemplateByDepartmentActivity);

            Intent intent = new Intent(this, type);
            // States above the target screen are dropped, and ClearTop returns to an existing
            // instance. lastProduct names the product just picked.
            ActivityState.RemoveStatesUntilGetType(type.FullName);
            intent.AddFlags(ActivityFlags.ClearTop);
            intent.PutExtra("orderId", order.OrderId);
            intent.PutExtra("lastProduct", selectedProduct.ProductId);

            if (Config.HiddenItemCustomization)
            {
                intent.PutExtra("hiddenItemIntent", hiddenItem);
                intent.PutExtra("adjustmentItemIntent", adjustmentItem);
            }

            this.StartActivity(intent);
        }

        /// <summary>
        /// Full consignment delegates to UtilAdd. Otherwise AddItemActivity opens with the order
        /// detail id if the product is already on the order, or with the product id for a new line.
        /// </summary>
        void GoToConsignment(Product selectedProduct)
        {
            if (Config.UseFullConsignment)
            {
                var type = typeof(FullConsignmentActivity);
                UtilAdd.AddNewLineInConsignment(this, selectedProduct, order, type);
            }
            else
            {
                var activityClass = DrameTia.DataAccess.ActivityProvider.CreateActivity(nameof(AddItemActivity)).GetType();
                using (Intent intent = new Intent(this, activityClass))
                {
                    var orderDetail = order.Details.FirstOrDefault(x => x.Product.ProductId == selectedProduct.ProductId);
                    if (orderDetail == null)
                        intent.PutExtra("productId", selectedProduct.ProductId);
                    else
                        intent.PutExtra("orderDetail", orderDetail.OrderDetailId);
                    intent.PutExtra(orderIdIntent, order.OrderId);
                    intent.PutExtra(consignmentCountingIntent, consignmentCounting ? "1" : "0");
                    this.StartActivity(intent);
                }
            }
        }
    }
}
