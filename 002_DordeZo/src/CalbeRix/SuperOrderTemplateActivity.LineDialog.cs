/*
 * Shows and processes the edit dialog for one order line in the template list: quantity or weight,
 * lot, comment, price, unit of measure, free-item and last-sold-price checkboxes, a per-line
 * discount link and a reason button, each shown or hidden by the order state, the line's flags and
 * Config. Values that other dialogs must change are kept on views: the lot and expiration buttons
 * hold a T2 object and ticks in their Tags, and the reason button holds a reason id.
 * ProductLotButton_Click and AddNewLot write a chosen lot back into those buttons, and
 * SelectCreditReason writes the chosen reason. The line dialog's OK handler reads these views only
 * when it is pressed, validates quantity and reason, and hands everything to LineHandler.
 */
using System;
using Java.Interop;
using ElmetroMigration;
using System.Collections.Generic;
using Android.Views;
using System.Globalization;
using Android.Widget;
using Android;
using Android.App;
using Android.Content;
using Android.OS;
using System.Linq;
using Android.Text;
using static DrameTia.OrderStatus;
using static DrameTia.Logger;
using System.Timers;
using Android.Hardware;
using ZXing.Mobile;
using Android.Support.V4.View;
using Android.Support.Design.Widget;
using Android.Content.PM;
using Android.Graphics;
using DrameTia;

namespace CalbeRix
{
    public partial class SuperOrderTemplateActivity : ElmetroScannerActivity, DatePickerDialog.IOnDateSetListener
    {
        partial class ListAdapter : ElmeTroTemplateAdapter
        {
            /// <summary>
            /// Builds the line dialog for the OdLine stored in the tapped button's Tag. The OK
            /// delegate captures the views rather than their starting values, so anything a lot or
            /// reason dialog changes while this dialog is open is what LineHandler receives.
            /// </summary>
            protected void LineHandler_Click(object sender, EventArgs e)
            {
                // A locked order opens no dialog, so none of the line can be edited.
                if (Order.Locked())
                    return;

                OdLine line = (sender as Button).Tag as OdLine;

                var alert = new AlertDialog.Builder(activity);
                alert.SetTitle(line.Product.Name);

                var inflater = LayoutInflater.From(activity);

                View view = inflater.Inflate(Resource.Layout.PriceQtyDialog, null);

                TextView qtyLabel = view.FindViewById<TextView>(Resource.Id.label);
                // Picks one of four label texts: a credit line is either damaged or a plain
                // credit, and a sales line is either presale or regular.
                if (line.IsCredit)
                {
                    if (line.Damaged)
                        qtyLabel.Text = activity.GetString(Resource.String.damagedItemQty) + ": ";
                    else
                        qtyLabel.Text = activity.GetString(Resource.String.creditItemQty) + ":";
                }
                else
                {
                    if (Order.AsPresale)
                        qtyLabel.Text = activity.GetString(Resource.String.item_presale_qty) + ":";
                    else
                        qtyLabel.Text = activity.GetString(Resource.String.item_qty) + ":";
                }

                EditText qtyEntry = view.FindViewById<EditText>(Resource.Id.qtyEntry);
                // Decimal input is the default; only presale orders with DontAllowDecimalsInQty
                // are limited to whole numbers.
                qtyEntry.InputType = InputTypes.ClassNumber | InputTypes.NumberFlagDecimal;
                if (Order.AsPresale && Config.DontAllowDecimalsInQty)
                    qtyEntry.InputType = Android.Text.InputTypes.ClassNumber;

                qtyEntry.Tag = line;
                // Formatted with the current culture, which matches the culture float.TryParse
                // uses in the OK handler.
                qtyEntry.Text = line.Qty.ToString(CultureInfo.CurrentCulture);
                // A zero quantity is prefilled as 1, except on a delivery order with per-line
                // reasons whose OrderDetail has Ordered above 0; there the 0 is kept.
                if (line.Qty == 0)
                {
                    if (!(Config.DeliveryReasonInLine && Order.IsDelivery && line.OrderDetail != null && line.OrderDetail.Ordered > 0))
                        qtyEntry.Text = "1";
                }

                // Uses the same label view as above. For non-presale orders a weight-sold product
                // shows Weight instead of Qty, which replaces the prefilled 1 as well. The OK
                // handler still passes the entered number on as n.
                var qtyLabel2 = view.FindViewById<TextView>(Resource.Id.label);
                if (!Order.AsPresale)
                {
                    if (line.Product.SoldByWeight)
                    {
                        qtyLabel2.Text = activity.GetString(Resource.String.item_weight);
                        qtyEntry.Text = line.Weight.ToString();
                    }
                }

                var lotLayout = view.FindViewById<LinearLayout>(Resource.Id.lotLayout);
                var lotButtonLayout = view.FindViewById<LinearLayout>(Resource.Id.lotButtonLayout);

                View lotEntry = null;
                Button expEntry = null;

                // Lot input appears only on non-presale, non-damaged lines: UseLot gives a picker
                // button, UseLotAsReference gives a free-text field, and any other product gets
                // none. lotEntry stays null when hidden, and that null reaches LineHandler.
                if (!Order.AsPresale && !line.Damaged)
                {
                    if (line.Product.UseLot)
                    {
                        lotLayout.Visibility = ViewStates.Gone;
                        lotButtonLayout.Visibility = ViewStates.Visible;

                        // The button shows the current lot. Its Tag carries the line plus the lot
                        // and expiration buttons, so ProductLotButton_Click can write its choice
                        // back into them. expEntry is null when expiration is off.
                        lotEntry = (Button)view.FindViewById<Button>(Resource.Id.lotButton);
                        (lotEntry as Button).Text = line.Lot;

                        var expLayout = view.FindViewById<LinearLayout>(Resource.Id.expLayout);
                        if (Config.UseLotExpiration)
                        {
                            expLayout.Visibility = ViewStates.Visible;
                            // The expiration button is display-only. Its text and its Tag ticks
                            // change only through the lot picker or AddNewLot. A LotExp of
                            // DateTime.MinValue shows as empty text.
                            expEntry = (Button)view.FindViewById<Button>(Resource.Id.expButton);
                            expEntry.Enabled = false;
                            DateTime t = line.LotExp;
                            expEntry.Text = t == DateTime.MinValue ? "" : line.LotExp.ToShortDateString();
                            expEntry.Tag = line.LotExp.Ticks;
                        }
                        else
                        {
                            expLayout.Visibility = ViewStates.Gone;
                        }
                        (lotEntry as Button).Tag = new T2
                        {
                            Line = line,
                            LotButton = lotEntry as Button,
                            Expiration = expEntry
                        };
                        (lotEntry as Button).Click += ProductLotButton_Click;                        
                    }
                    else if (line.Product.UseLotAsReference)
                    {
                        lotLayout.Visibility = line.Product.UseLotAsReference ? ViewStates.Visible : ViewStates.Gone;

                        lotEntry = view.FindViewById<EditText>(Resource.Id.lotEntry);
                        (lotEntry as EditText).SetSelectAllOnFocus(true);
                        (lotEntry as EditText).Text = line.Lot;
                        // A line with no lot yet is prefilled from the product's "DEFAULT_LOT"
                        // extra property, when that property exists and is not empty.
                        if (string.IsNullOrEmpty(line.Lot))
                        {
                            var property = line.Product.ExtraProperties.FirstOrDefault(x => x.Item1 == "DEFAULT_LOT");
                            if (property != null && !string.IsNullOrEmpty(property.Item2))
                                (lotEntry as EditText).Text = property.Item2;
                        }
                    }
                    else
                    {
                        lotLayout.Visibility = ViewStates.Gone;
                        lotButtonLayout.Visibility = ViewStates.Gone;
                    }
                }
                else
                {
                    lotLayout.Visibility = ViewStates.Gone;
                    lotButtonLayout.Visibility = ViewStates.Gone;
                }

                var commentEntry = view.FindViewById<EditText>(Resource.Id.commentEntry);
                // Invisible keeps the row's space, whereas Gone would not. The entry is still
                // tagged and passed to LineHandler, carrying whatever text the layout gives it.
                if (Config.HideItemComment)
                {
                    commentEntry.Visibility = ViewStates.Invisible;
                }
                else
                {
                    commentEntry.InputType = InputTypes.ClassText;
                    qtyEntry.SetSelectAllOnFocus(true);
                    commentEntry.Text = line.Comments;
                    if (string.IsNullOrEmpty(commentEntry.Text))
                        commentEntry.Hint = activity.GetString(Resource.String.comment_hint);
                }


                commentEntry.Tag = line;

                var priceLayout = view.FindViewById<LinearLayout>(Resource.Id.priceLayout);
                EditText priceEntry = null;

                // The price is editable when CanChangePrice allows it for this order, product and
                // credit flag, or when the activity's _isVendor is set. Otherwise the price row is
                // hidden and priceEntry stays null.
                if (CanChangePrice(Order, line.Product, line.IsCredit) || activity._isVendor)
                {
                    priceEntry = view.FindViewById<EditText>(Resource.Id.priceEntry);
                    priceEntry.InputType = InputTypes.ClassNumber | InputTypes.NumberFlagDecimal;
                    priceEntry.SetSelectAllOnFocus(true);
                    priceEntry.Text = line.Price.ToString();
                }
                else
                {
                    priceLayout.Visibility = ViewStates.Gone;
                }


                var uomLayout = view.FindViewById<LinearLayout>(Resource.Id.uomLayout);
                Spinner uomSpinner = null;

                // A unit choice is offered only for products with a UoMFamily and lines without an
                // Offer, and only if UnitOfMeasure.List has at least one unit in that family.
                if (!string.IsNullOrEmpty(line.Product.UoMFamily) && line.Offer == null)
                {
                    var validUoms = UnitOfMeasure.List.Where(x => x.FamilyId == line.Product.UoMFamily).ToList();

                    if (validUoms.Count > 0)
                    {
                        uomSpinner = view.FindViewById<Spinner>(Resource.Id.uomSpinner);
                        uomSpinner.Tag = new T1
                        {
                            Line = line,
                            PriceET = priceEntry,
                            UpdatePrice = false
                        };

                        ArrayAdapter<string> dataAdapter = new ArrayAdapter<String>(activity, Android.Resource.Layout.SimpleSpinnerItem, validUoms.Select(x => x.Name).ToArray());
                        dataAdapter.SetDropDownViewResource(Android.Resource.Layout.SimpleSpinnerDropDownItem);
                        uomSpinner.Adapter = dataAdapter;
                        // The starting unit is the line's own UoM. Failing that, credit lines
                        // start on the base unit and sales lines on the default unit. If nothing
                        // matches, the spinner stays on its first item. Example: a family of Each
                        // (base) and Case (default) starts a new sales line on Case and a new
                        // credit line on Each.
                        if (line.UoM != null)
                        {
                            int whichIsDefault = validUoms.FindIndex(x => x.Id == line.UoM.Id);
                            if (whichIsDefault != -1)
                                uomSpinner.SetSelection(whichIsDefault);
                        }
                        else
                        {
                            if (line.IsCredit)
                            {
                                int whichIsDefault = validUoms.FindIndex(x => x.IsBase);
                                if (whichIsDefault != -1)
                                    uomSpinner.SetSelection(whichIsDefault);
                            }
                            else
                            {
                                int whichIsDefault = validUoms.FindIndex(x => x.IsDefault);
                                if (whichIsDefault != -1)
                                    uomSpinner.SetSelection(whichIsDefault);
                            }
                        }

                        // The handler is attached only after the starting selection has been set.
                        uomSpinner.ItemSelected += UoM_ItemSelected;

                        // When CanChangeUoM is off, the spinner still shows the unit but cannot be
                        // changed.
                        uomSpinner.Enabled = Config.CanChangeUoM;
                    }
                    else
                    {
                        uomLayout.Visibility = ViewStates.Gone;
                    }
                }
                else
                {
                    uomLayout.Visibility = ViewStates.Gone;
                }

                CheckBox freeItem = null;

                var priceCbox = view.FindViewById<CheckBox>(Resource.Id.LSP);

                // The free-item box is offered for non-credit lines when AllowFreeItems is on and
                // the line has no Offer. It starts checked when the line's price is 0.
                if (!line.IsCredit && Config.AllowFreeItems && line.Offer == null)
                {
                    var layoutEmpty = view.FindViewById<LinearLayout>(Resource.Id.priceEmptyExtraLayout);

                    // If the price row was hidden, it is shown again to hold the checkbox, and
                    // priceEmptyExtraLayout is hidden instead.
                    if (priceLayout.Visibility == ViewStates.Gone)
                    {
                        priceLayout.Visibility = ViewStates.Visible;
                        layoutEmpty.Visibility = ViewStates.Gone;
                    }

                    freeItem = view.FindViewById<CheckBox>(Resource.Id.freeItemCheckBox);
                    freeItem.Visibility = ViewStates.Visible;
                    freeItem.Checked = line.Price == 0;

                    if (priceEntry != null)
                    {
                        priceEntry.Enabled = !freeItem.Checked;
                        // The price entry is disabled while the box is checked. Both checkbox Tags
                        // name the other checkbox through PriceCB, so each click handler can reach
                        // the opposite box.
                        freeItem.Tag = new T1
                        {
                            PriceET = priceEntry,
                            Line = line,
                            UoM = uomSpinner,
                            PriceCB = priceCbox
                        };
                        freeItem.Click += FreeItemClicked;
                    }
                    else
                    {
                        // Without an editable price, the handler gets a new EditText that is not
                        // in the dialog, so PriceET is never null.
                        freeItem.Tag = new T1
                        {
                            PriceET = new EditText(activity),
                            Line = line,
                            UoM = uomSpinner,
                            PriceCB = priceCbox
                        };
                        freeItem.Click += FreeItemClicked;
                    }
                }

                // The last-sold-price box is offered when UseLSP is on and the line has no Offer.
                // It starts checked when Price equals PreviousOrderedPrice. freeItem is null here
                // if the free-item branch did not run.
                if (Config.UseLSP && line.Offer == null)
                {
                    var layoutEmpty = view.FindViewById<LinearLayout>(Resource.Id.priceEmptyExtraLayout);

                    if (priceLayout.Visibility == ViewStates.Gone)
                    {
                        priceLayout.Visibility = ViewStates.Visible;
                        layoutEmpty.Visibility = ViewStates.Gone;
                    }

                    priceCbox.Visibility = ViewStates.Visible;
                    priceCbox.Checked = line.Price == line.PreviousOrderedPrice;
                    if (priceEntry != null)
                    {
                        priceEntry.Enabled = !priceCbox.Checked;
                        priceCbox.Tag = new T1
                        {
                            PriceET = priceEntry,
                            Line = line,
                            UoM = uomSpinner,
                            PriceCB = freeItem
                        };
                        priceCbox.Click += UseLastSoldPriceClicked;
                    }
                    else
                    {
                        priceCbox.Tag = new T1
                        {
                            PriceET = new EditText(activity),
                            Line = line,
                            UoM = uomSpinner,
                            PriceCB = freeItem
                        };
                        priceCbox.Click += UseLastSoldPriceClicked;
                    }
                }

                var priceLabel = view.FindViewById<TextView>(Resource.Id.priceLabel);

                // HidePriceInTransaction hides the label, but the discount branch below shows it
                // again for clients with UseDiscountPerLine.
                if (Config.HidePriceInTransaction)
                    priceLabel.Visibility = ViewStates.Gone;

                // Turns the label into an underlined link to DiscountLink_Click. With an
                // OrderDetail it shows CalculateDiscount as currency. Otherwise a Discount above 0
                // with DiscountType 0 shows as a percentage, and any other case shows as currency.
                // Example: Discount 5 with type 0 gives "5%"; with type 1 it gives 5 in currency.
                if (Order.Client.UseDiscountPerLine)
                {
                    priceLabel.Visibility = ViewStates.Visible;
                    priceLabel.Tag = line;
                    if (line.OrderDetail != null)
                    {
                        priceLabel.Text = string.Format(activity.GetString(Resource.String.discount_per_piece), CalculateDiscount(line.OrderDetail).ToString("C"));
                    }
                    else
                    {
                        var str = line.Discount.ToString("C");
                        if (line.Discount > 0 && line.DiscountType == 0)
                            str = line.Discount.ToString() + "%";

                        priceLabel.Text = string.Format(activity.GetString(Resource.String.discount_per_piece), str);
                    }
                    priceLabel.PaintFlags = PaintFlags.UnderlineText;
                    priceLabel.Click += DiscountLink_Click;
                }

                var deliveryReasonLayout = view.FindViewById<LinearLayout>(Resource.Id.deliveryReasonLayout);
                var deliveryReasonButton = view.FindViewById<Button>(Resource.Id.deliveryReasonButton);
                // reasonId 0 means no reason is chosen. mustSelectReason becomes true only when
                // the reason list for this case is non-empty.
                int reasonId = 0;

                bool mustSelectReason = false;

                // The delivery case needs per-line delivery reasons, a delivery order, a line
                // backed by an OrderDetail, and a non-credit line. It offers No_Delivery reasons
                // and preloads the detail's stored ReasonId.
                if (Config.DeliveryReasonInLine && Order.IsDelivery && line.OrderDetail != null && !line.IsCredit)
                {
                    var deliveryReasons = Reason.GetReasonsByType(ReasonType.No_Delivery);
                    if (deliveryReasons.Count > 0)
                    {
                        mustSelectReason = true;
                        deliveryReasonLayout.Visibility = ViewStates.Visible;
                        deliveryReasonButton.Click += SelectNoDeliveryReason;
                        reasonId = line.OrderDetail.ReasonId;
                        var reason = Reason.Find(reasonId);
                        if (reason != null)
                        {
                            deliveryReasonButton.Text = reason.Description;
                        }
                    }
                }
                else if (line.IsCredit && Config.CreditReasonInLine)
                {
                    // Credit lines with CreditReasonInLine choose from Dump reasons when damaged
                    // and Return reasons otherwise. The lambda captures this list and the button
                    // for SelectCreditReason.
                    List<Reason> reasons = new List<Reason>();
                    if (line.Damaged)
                        reasons.AddRange(Reason.GetReasonsByType(ReasonType.Dump));
                    else
                        reasons.AddRange(Reason.GetReasonsByType(ReasonType.Return));

                    if (reasons.Count > 0)
                    {
                        mustSelectReason = true;
                        deliveryReasonLayout.Visibility = ViewStates.Visible;
                        deliveryReasonButton.Click += (b, c) => { SelectCreditReason(reasons, deliveryReasonButton); };
                        if (line.OrderDetail != null)
                        {
                            reasonId = line.OrderDetail.ReasonId;
                            var reason = Reason.Find(reasonId);
                            if (reason != null)
                            {
                                deliveryReasonButton.Text = reason.Description;
                            }
                        }
                    }
                }
                // The Tag holds the current reason id as a boxed int. Reason pickers replace it,
                // and the OK handler reads it back with an int cast.
                deliveryReasonButton.Tag = reasonId;

                ((TextView)qtyEntry).SetSelectAllOnFocus(true);
                // Focus on the quantity, together with the StateAlwaysVisible soft input mode set
                // after Show, opens the dialog with the keyboard on that field.
                qtyEntry.RequestFocus();
                alert.SetView(view);
                alert.SetPositiveButton(activity.GetString(Resource.String.ok), delegate (object sender1, DialogClickEventArgs e1)
                {
                    // Empty quantity text becomes 0. Text that does not parse shows a warning and
                    // returns before the line is touched.
                    float n = 0;
                    if (((TextView)qtyEntry).Text.Length > 0)
                    {
                        if (!float.TryParse(((TextView)qtyEntry).Text, out n))
                        {
                            activity.DisplayDialog(activity.GetString(Resource.String.warning),
                                activity.GetString(Resource.String.qty_isinvalid));
                            return;
                        }

                        // Rounded to Config.Round decimals. For example, with Round 2, "3.456"
                        // becomes 3.46.
                        n = Convert.ToSingle(Math.Round(n, Config.Round));
                    }

                    reasonId = (int)deliveryReasonButton.Tag;

                    if (mustSelectReason)
                    {
                        if (!line.IsCredit)
                        {
                            // On a non-credit delivery line, a quantity that differs from Ordered
                            // needs a reason. Example: Ordered 10, n 8 and reasonId 0 show a
                            // message, and dismissing it calls LineHandler_Click again, which
                            // rebuilds the dialog from the line's current values. With n equal to
                            // 10, ReasonId is cleared to 0 whatever was picked.
                            if (line.OrderDetail.Ordered != n && reasonId == 0)
                            {
                                activity.DisplayDialog(activity.GetString(Resource.String.information), activity.GetString(Resource.String.selectNoDeliveryReason),
                                    (b, c) =>
                                    {
                                        LineHandler_Click(sender, e);
                                    });
                                return;
                            }

                            if (line.OrderDetail.Ordered == n)
                                line.OrderDetail.ReasonId = 0;
                            else
                                line.OrderDetail.ReasonId = reasonId;
                        }
                        else if (reasonId == 0)
                        {
                            // Once a credit reason list is shown, a credit line always needs a
                            // reason, whatever its quantity.
                            activity.DisplayDialog(activity.GetString(Resource.String.information), activity.GetString(Resource.String.selectNoDeliveryReason),
                                    (b, c) =>
                                    {
                                        LineHandler_Click(sender, e);
                                    });
                            return;
                        }
                    }

                    // Fields that were not shown arrive as null: lotEntry, priceEntry, freeItem,
                    // uomSpinner and expEntry.
                    LineHandler(n, lotEntry, commentEntry, priceEntry, freeItem, uomSpinner, expEntry, reasonId);
                });
                alert.SetNegativeButton(activity.GetString(Resource.String.cancel), delegate (object sender1, DialogClickEventArgs e1) {
                });
                // Without cancel-on-outside-touch, only OK or Cancel closes the dialog. Cancel
                // leaves the line unchanged.
                alert.SetCancelable(false);

                var dialog = alert.Create();
                dialog.Show();
                dialog.Window.SetSoftInputMode(Android.Views.SoftInput.StateAlwaysVisible);
            }

            /// <summary>
            /// Offers one choice from the given credit reasons. On accept it writes the reason's Id
            /// into the button's Tag and its Description into the button's Text, which the line
            /// dialog's OK handler then reads.
            /// </summary>
            private void SelectCreditReason(List<Reason> reasons, Button button)
            {
                List<string> items = reasons.Select(x => x.Description).ToList();

                var alert = new AlertDialog.Builder(activity);
                alert.SetTitle(activity.GetString(Resource.String.selectCreditReason));

                // -1 means no item is preselected, so accepting without tapping an item leaves the
                // button unchanged.
                var which = -1;
                alert.SetSingleChoiceItems(items.ToArray(), which, delegate (object sender1, DialogClickEventArgs e1)
                {
                    which = e1.Which;
                });

                alert.SetPositiveButton(activity.GetString(Resource.String.accept), delegate (object sender1, DialogClickEventArgs e1)
                {
                    if (which != -1)
                    {
                        button.Tag = reasons[which].Id;
                        button.Text = reasons[which].Description;
                    }
                });

                alert.SetNegativeButton(activity.GetString(Resource.String.cancel), delegate (object s1, DialogClickEventArgs e1)
                {
                });

                alert.SetCancelable(true);

                var dialog = alert.Create();
                dialog.Show();
            }

            /// <summary>
            /// Lot picker for the button tagged with a T2 object. It lists the product's truck
            /// inventory lots plus an "add new lot" entry, and writes the chosen lot, and its
            /// expiration when that button exists, back into the line dialog.
            /// </summary>
            protected void ProductLotButton_Click(object sender, EventArgs e)
            {
                var obj = (T2)(sender as Button).Tag;

                // Works on a copy of the product's truck inventory, sorted by Expiration
                // ascending. Lots whose expiration is DateTime.MinValue therefore come first, then
                // the earliest-expiring.
                List<TruckInventory> availableLots = new List<TruckInventory>(obj.Line.Product.ProductInv.TruckInventories).OrderBy(x => x.Expiration).ToList();

                // Each entry has two lines: the lot, followed by the expiration date when one is
                // set, and then the current quantity.
                var items = availableLots.Select(x => activity.GetString(Resource.String.lot) + x.Lot + (x.Expiration != DateTime.MinValue ? "    Exp: " + x.Expiration.ToShortDateString() : string.Empty) + "\n" + activity.GetString(Resource.String.qty) + x.CurrentQty.ToString()).ToList();

                var alert = new AlertDialog.Builder(activity);
                alert.SetTitle(activity.GetString(Resource.String.selectlot));

                var which = -1;

                // "Add new lot" sits at position 0 and is preselected, which shifts every lot down
                // one place. For example, position 3 maps to availableLots[2].
                items.Insert(0, activity.GetString(Resource.String.addNewLot));
                which = 0;
                alert.SetSingleChoiceItems(items.ToArray(), which, delegate (object sender1, DialogClickEventArgs e1)
                {
                    which = e1.Which;
                });

                alert.SetCancelable(false);
                alert.SetPositiveButton(activity.GetString(Resource.String.ok), delegate (object s2, DialogClickEventArgs e2)
                {
                    if (which > -1)
                    {
                        // Position 0 hands the same T2 target to AddNewLot. Any other position
                        // copies that lot, plus its date text and ticks when an expiration button
                        // exists.
                        if (which == 0)
                        {
                            AddNewLot(obj.Line.Product, availableLots, obj);
                        }
                        else
                        {
                            (obj.LotButton as Button).Text = availableLots[which - 1].Lot;
                            if (obj.Expiration != null)
                            {
                                (obj.Expiration as Button).Text = availableLots[which - 1].Expiration.ToShortDateString();
                                (obj.Expiration as Button).Tag = availableLots[which - 1].Expiration.Ticks;
                            }
                        }
                    }
                });
                alert.SetNegativeButton(activity.GetString(Resource.String.cancel), delegate (object s3, DialogClickEventArgs e3)
                {
                });

                var dialog = alert.Create();
                dialog.Show();
            }

            /// <summary>
            /// Asks for a new lot code and, when UseLotExpiration is on, an expiration date. After
            /// validation it writes them into the lot and expiration buttons from obj. Nothing is
            /// added to availableLots or the inventory here.
            /// </summary>
            private void AddNewLot(Product product, List<TruckInventory> availableLots, T2 obj)
            {
                var alert = new AlertDialog.Builder(activity);
                alert.SetTitle(product.Name);

                var inflater = LayoutInflater.From(activity);

                View view = inflater.Inflate(Resource.Layout.POLine_LotDialog, null);
                var edit1 = view.FindViewById<EditText>(Resource.Id.lotEntry);
                edit1.SetSelectAllOnFocus(true);

                var datePicker = view.FindViewById<Button>(Resource.Id.issueDateButton);
                // The Tag starts at DateTime.MinValue ticks. The OK handler reads the ticks back
                // from this Tag, so an untouched date button yields MinValue.
                datePicker.Tag = DateTime.MinValue.Ticks;
                datePicker.Click += DatePicker_Click;

                var expLayout = view.FindViewById<LinearLayout>(Resource.Id.expLayout);
                // The expiration row is shown only when UseLotExpiration is on.
                expLayout.Visibility = Config.UseLotExpiration ? ViewStates.Visible : ViewStates.Gone;

                edit1.RequestFocus();

                alert.SetView(view);
                alert.SetPositiveButton(activity.GetString(Resource.String.ok), delegate (object sender1, DialogClickEventArgs e1)
                {
                    // An empty lot code shows a message, and nothing is written back.
                    if (string.IsNullOrEmpty(edit1.Text))
                    {
                        activity.DisplayDialog(activity.GetString(Resource.String.information), activity.GetString(Resource.String.must_enter_lot));
                        return;
                    }

                    // The duplicate check is an exact, case-sensitive match of the typed text
                    // against the listed inventory lots.
                    if (availableLots.FirstOrDefault(x => x.Lot == edit1.Text) != null)
                    {
                        activity.DisplayDialog(activity.GetString(Resource.String.information), activity.GetString(Resource.String.lot_defined));
                        return;
                    }


                    // The stored lot is lowercased, so "AB12" becomes "ab12".
                    var lotValue = edit1.Text.ToLowerInvariant();

                    DateTime time = new DateTime((long)datePicker.Tag);

                    // An expiration date is required only when UseLotExpiration is on.
                    if (time == DateTime.MinValue && Config.UseLotExpiration)
                    {
                        activity.DisplayDialog(activity.GetString(Resource.String.information), "You must enter an expiration date");
                        return;
                    }

                    (obj.LotButton as Button).Text = lotValue;
                    // The expiration button exists only when the line dialog was built with
                    // UseLotExpiration on.
                    if (obj.Expiration != null)
                    {
                        (obj.Expiration as Button).Text = time.ToShortDateString();
                        (obj.Expiration as Button).Tag = time.Ticks;
                    }
                });
                alert.SetNegativeButton(activity.GetString(Resource.String.cancel), delegate (object sender1, DialogClickEventArgs e1)
                {
                });
                alert.SetCancelable(false);

                var dialog = alert.Create();
                dialog.Show();
                // Keeps the soft keyboard open for typing the lot code.
                dialog.Window.SetSoftInputMode(Android.Views.SoftInput.StateAlwaysVisible);
            }
        }
    }
}
