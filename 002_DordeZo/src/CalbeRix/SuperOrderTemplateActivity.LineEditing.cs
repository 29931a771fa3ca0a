/*
 * Handles editing of single lines in the order template list: picking lot expiration dates,
 * deleting lines with their companion details, computing line discounts, repricing when the unit
 * or price checkboxes change, the discount and no-delivery-reason dialogs, and saving an edited
 * line. Each row's views carry their state in Tag: an OdLine, a T1 holder, a reason id, or a date
 * stored as ticks. LineHandler reads those values, passes them through UtilAdd.Add and copies the
 * result into both the OdLine and its OrderDetail, then calls AddUpdateRelated. Every change that
 * touches the order follows the same order: change the details, RecalculateDiscounts, Save, then
 * refresh the UI.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Graphics.Pdf;
using Android.OS;
using Android.Support.V4.Widget;
using Android.Support.V7.App;
using Android.Support.V7.Widget;
using Android.Text;
using Android.Text.Style;
using Android.Util;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using Android.Content.Res;
using Android.Webkit;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using DrameTia;
using Plugin.Media;
using Java.Util;
using Firebase.Messaging;
using SocketMobile.Capture;
using Android.Net;
using Android.Provider;
using DeviceAPI.Camera;
using EMDK.Barcode;
using Firebase;
using System.Security.Authentication;

namespace CalbeRix
{
    public partial class SuperOrderTemplateActivity : ElmetroScannerActivity, DatePickerDialog.IOnDateSetListener
    {
        partial class ListAdapter : ElmeTroTemplateAdapter
        {
            /// <summary>
            /// The button's Tag must hold a DateTime as ticks. The picker opens at that date, and
            /// DateSet writes back both the short-date text and the new ticks, so LineHandler later
            /// rebuilds the chosen expiration from expButton.Tag.
            /// </summary>
            void DatePicker_Click(object sender, EventArgs e)
            {
                var dp = sender as Button;
                DateTime dt = new DateTime((long)dp.Tag);
                var fragment = new DatePickerDialogFragment(activity, dt);
                // DateSet passes the picked DateTime as its sender, which is why sender1 is cast
                // to DateTime.
                fragment.DateSet += (sender1, e1) =>
                {
                    dp.Text = ((DateTime)sender1).ToShortDateString();
                    dp.Tag = ((DateTime)sender1).Ticks;
                };
                fragment.Show(activity.FragmentManager, null);
            }

            /// <summary>
            /// Passes the credit side of the order or the sales side to Config.CanChangePrice,
            /// depending on whether the line is a credit line.
            /// </summary>
            bool CanChangePrice(SuperOrder order, Product product, bool isCredit)
            {
                if (isCredit)
                    return Config.CanChangePrice(order.Credit, product, isCredit);
                else
                    return Config.CanChangePrice(order.Sales, product, isCredit);
            }

            /// <summary>
            /// Reads the OdLine from edit1's Tag. When the line has no OrderDetail it returns at
            /// once, with no reset and no redraw. Otherwise it removes the companion detail and the
            /// main detail, resets the row to its template defaults, recalculates, saves and
            /// redraws the list.
            /// </summary>
            void DeleteLine(EditText edit1, object edit2, EditText edit3, EditText edit4, CheckBox freeItem)
            {
                OdLine line = edit1.Tag as OdLine;

                if (line.OrderDetail == null)
                    return;
                else
                {
                    // RelatedOrderDetail holds the id of a companion detail created by
                    // AddUpdateRelated; 0 means there is none, so only positive ids are looked up
                    // and deleted.
                    if (line.OrderDetail.RelatedOrderDetail > 0)
                        Order.DeleteDetail(Order.FindDetail(line.OrderDetail.RelatedOrderDetail));
                    Order.DeleteDetail(line.OrderDetail);
                }

                // Defaults are applied first, then the detail link and the free flag are cleared,
                // so the row shows as an empty template line. Discounts are recalculated before
                // Save so the saved totals no longer count the removed detail.
                activity.SetOdLineDefaultValues(line);
                line.OrderDetail = null;
                line.FreeItem = false;
                Order.RecalculateDiscounts();
                Order.Save();
                activity.UpdateUi(true);
                NotifyDataSetChanged();
            }

            /// <summary>
            /// Asks for confirmation, and the deletion runs only inside the callback handed to
            /// DisplayDialog. Each of the Sold, Damaged and Returns slots that has a detail loses
            /// it and any companion detail. The Counted slot loses only its own detail. Unlike the
            /// other overload, the slots' OdLine values are not reset and NotifyDataSetChanged is
            /// not called here.
            /// </summary>
            public void DeleteLine(LineStruct line)
            {
                activity.DisplayDialog(activity.GetString(Resource.String.Warning), "Are you sure you want to delete this line?", false, activity.GetString(Resource.String.yes),
                                                    activity.GetString(Resource.String.donotpostalert), (sender2, e2) =>
                    {
                        if (line.Sold.OrderDetail != null)
                        {
                            // The main detail is deleted first, but its RelatedOrderDetail id is
                            // still read from the same object afterwards to find the companion.
                            Order.DeleteDetail(line.Sold.OrderDetail);
                            if (line.Sold.OrderDetail.RelatedOrderDetail > 0)
                                Order.DeleteDetail(Order.FindDetail(line.Sold.OrderDetail.RelatedOrderDetail));
                        }

                        if (line.Damaged.OrderDetail != null)
                        {
                            Order.DeleteDetail(line.Damaged.OrderDetail);
                            if (line.Damaged.OrderDetail.RelatedOrderDetail > 0)
                                Order.DeleteDetail(Order.FindDetail(line.Damaged.OrderDetail.RelatedOrderDetail));
                        }

                        if (line.Returns.OrderDetail != null)
                        {
                            Order.DeleteDetail(line.Returns.OrderDetail);
                            if (line.Returns.OrderDetail.RelatedOrderDetail > 0)
                                Order.DeleteDetail(Order.FindDetail(line.Returns.OrderDetail.RelatedOrderDetail));
                        }

                        if (line.Counted.OrderDetail != null)
                            Order.DeleteDetail(line.Counted.OrderDetail);

                        Order.RecalculateDiscounts();
                        Order.Save();
                        activity.UpdateUi(true);
                    });
            }

            /// <summary>
            /// Returns the money value of a line's discount. It returns 0 when the client has
            /// per-line discounts off or the discount is 0, and the flat value for Amount
            /// discounts. Otherwise Discount is a fraction (DiscountLink_Click stores percent/100)
            /// applied to price × quantity. For example, price 2.50, qty 4 and Discount 0.1 give 10
            /// × 0.1 = 1.00.
            /// </summary>
            double CalculateDiscount(OrderDetail od)
            {
                if (!Order.Client.UseDiscountPerLine)
                    return 0;

                if (od.Discount == 0)
                    return 0;

                if (od.DiscountType == DiscountType.Amount)
                {
                    return od.Discount;
                }

                double qty = od.Qty;
                // For products sold by weight, a presale multiplies units by the product's unit
                // weight (3 units × 2 = 6), while other orders use the detail's recorded Weight in
                // place of the quantity.
                if (od.Product.SoldByWeight)
                {
                    if (Order.AsPresale)
                        qty = qty * od.Product.Weight;
                    else
                        qty = od.Weight;
                }

                double val = od.Price * qty;

                return val * od.Discount;
            }

            /// <summary>
            /// Reprices the row when another unit is picked in the spinner whose Tag is a T1
            /// holder. While UpdatePrice is false, one selection event is swallowed and the flag is
            /// set, so only later selections change the price.
            /// </summary>
            void UoM_ItemSelected(object sender, AdapterView.ItemSelectedEventArgs e)
            {
                Spinner sp = (Spinner)sender;
                T1 Tag = (T1)sp.Tag;

                if (!Tag.UpdatePrice)
                {
                    Tag.UpdatePrice = true;
                    return;
                }

                // The typed price is only used as a gate: if the field is empty or unparseable,
                // val stays 0 and the method returns without repricing.
                double val = 0.0;

                if (Tag.PriceET != null)
                    double.TryParse(Tag.PriceET.Text, out val);

                // Vendors never get automatic repricing here, whatever the unit chosen.
                if (Tag.PriceET != null && !activity._isVendor)
                {
                    if (val == 0)
                        return;

                    string unitSel = sp.GetItemAtPosition(e.Position).ToString();
                    // First throws if no unit with that name exists in the product's UoM family.
                    UnitOfMeasure uom = UnitOfMeasure.List.First(x => (x.Name == unitSel && x.FamilyId == Tag.Line.Product.UoMFamily));

                    // Replaces the typed price with the product's base price times the unit
                    // conversion, rounded to Config.Round decimals. For example, 1.20 with
                    // conversion 12 gives 14.40.
                    double price = Product.GetPriceForProduct(Tag.Line.Product, Order.Sales, Tag.Line.IsCredit, Tag.Line.Damaged, true);
                    price = Math.Round(price * uom.Conversion, Config.Round);

                    Tag.PriceET.Text = price.ToString();
                }
            }

            /// <summary>
            /// Checking the box forces the price to 0, disables the price field and clears PriceCB.
            /// Unchecking restores a price and re-enables the field. Any exception is logged and
            /// swallowed, which can leave the row partly updated.
            /// </summary>
            protected void FreeItemClicked(object sender, EventArgs e)
            {
                try
                {
                    CheckBox chk = sender as CheckBox;
                    T1 Tag = (T1)chk.Tag;

                    if (chk.Checked)
                    {
                        Tag.PriceET.Text = 0.0.ToString();
                        Tag.PriceET.Enabled = false;
                        if (Tag.PriceCB != null)
                            Tag.PriceCB.Checked = false;
                    }
                    else
                    {
                        // Without a unit spinner, the line's own Price is restored when positive,
                        // otherwise ExpectedPrice. With a spinner, the computed price is not used:
                        // ExpectedPrice × conversion is shown instead.
                        double price = Tag.Line.Price > 0.0 ? Tag.Line.Price : Tag.Line.ExpectedPrice;
                        if (Tag.UoM != null)
                        {
                            string unitSel = Tag.UoM.SelectedItem.ToString();
                            UnitOfMeasure uom = UnitOfMeasure.List.First(x => (x.Name == unitSel && x.FamilyId == Tag.Line.Product.UoMFamily));
                            double priceForDisplay = Math.Round(Tag.Line.ExpectedPrice * uom.Conversion, Config.Round);
                            Tag.PriceET.Text = priceForDisplay.ToString();
                        }
                        else
                        {
                            Tag.PriceET.Text = price.ToString();
                        }
                        Tag.PriceET.Enabled = true;
                    }
                }
                catch (Exception ex)
                {
                    Logger.CreateLog(ex);
                }
            }

            /// <summary>
            /// When checked, the previous ordered price is shown and the field is locked. When
            /// unchecked, Price (or ExpectedPrice if Price is not positive) is shown and the field
            /// is unlocked. Failures are logged and swallowed.
            /// </summary>
            void UseLastSoldPriceClicked(object sender, EventArgs e)
            {
                try
                {
                    CheckBox chk = sender as CheckBox;
                    T1 Tag = (T1)chk.Tag;
                    double priceForDisplay = 0;

                    if (chk.Checked)
                    {
                        priceForDisplay = Tag.Line.PreviousOrderedPrice;
                        Tag.PriceET.Enabled = false;
                        if (Tag.PriceCB != null)
                            Tag.PriceCB.Checked = false;
                    }
                    else
                    {
                        priceForDisplay = Tag.Line.Price > 0.0 ? Tag.Line.Price : Tag.Line.ExpectedPrice;
                        Tag.PriceET.Enabled = true;
                    }

                    if (Tag.UoM != null)
                    {
                        string unitSel = Tag.UoM.SelectedItem.ToString();
                        UnitOfMeasure uom = UnitOfMeasure.List.First(x => (x.Name == unitSel && x.FamilyId == Tag.Line.Product.UoMFamily));
                        // With a unit spinner, only the checked case scales priceForDisplay. The
                        // unchecked case scales ExpectedPrice, so expected 2 with conversion 6
                        // shows 12 even if the line's Price differs.
                        double price = Math.Round((chk.Checked ? priceForDisplay : Tag.Line.ExpectedPrice) * uom.Conversion, Config.Round);
                        Tag.PriceET.Text = price.ToString();
                    }
                    else
                    {
                        Tag.PriceET.Text = priceForDisplay.ToString();
                    }
                }
                catch (Exception ex)
                {
                    Logger.CreateLog(ex);
                }
            }

            /// <summary>
            /// Builds a dialog to set a percent or flat discount on the OdLine held in the link's
            /// Tag. Only the OdLine and the link text change here; the order is not recalculated or
            /// saved in this method.
            /// </summary>
            private void DiscountLink_Click(object sender, EventArgs e)
            {
                activity.RecordGAEvent("RestOfTheAddDialog Product Catalog");
                OdLine line = (sender as TextView).Tag as OdLine;

                Android.App.AlertDialog.Builder builder = new Android.App.AlertDialog.Builder(activity);
                builder.SetTitle(line.Product.Name);

                LayoutInflater inflater = LayoutInflater.From(activity);
                View view = inflater.Inflate(Resource.Layout.discount_layout, null);

                RadioButton percentage = view.FindViewById<RadioButton>(Resource.Id.percentageRadioBtn);
                EditText percentageQty = view.FindViewById<EditText>(Resource.Id.percentageAmountET);
                TextView percentageAmount = view.FindViewById<TextView>(Resource.Id.percentageResultEt);

                RadioButton amount = view.FindViewById<RadioButton>(Resource.Id.amountRadioBtn);
                EditText amountQty = view.FindViewById<EditText>(Resource.Id.amountTv);

                percentageQty.InputType = Android.Text.InputTypes.ClassNumber | Android.Text.InputTypes.NumberFlagDecimal;
                amountQty.InputType = Android.Text.InputTypes.ClassNumber | Android.Text.InputTypes.NumberFlagDecimal;

                // Enables only the input that matches the chosen mode and disables both when
                // neither is chosen. In percent mode it also computes a preview as price × qty ×
                // percent / 100; for example, price 5, qty 4 and 10% give 2.00, shown as currency.
                Action action = () =>
                {
                    if (percentage.Checked)
                    {
                        amountQty.Enabled = false;
                        percentageQty.Enabled = true;
                        percentageAmount.Visibility = ViewStates.Invisible;
                        double dbl = 0.0;
                        double.TryParse(percentageQty.Text, out dbl);
                        double qty = line.Qty;
                        if (line.Product.SoldByWeight)
                        {
                            if (Order.AsPresale)
                                qty = qty * line.Product.Weight;
                            else
                                qty = line.Weight;
                        }
                        double val = line.Price * qty;
                        double percAmount = val * dbl / 100.0;
                        percentageAmount.Text = percAmount.ToString("C");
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


                // Recomputes the preview on each keystroke. Here a quantity of 0 counts as 1, so
                // an empty line previews the discount for one unit. Weight products then follow
                // the same presale and weight rule as CalculateDiscount.
                percentageQty.TextChanged += (sender2, e2) =>
                {
                    double dbl = 0.0;
                    double.TryParse(percentageQty.Text, out dbl);

                    double qty = line.Qty == 0 ? 1 : line.Qty;
                    if (line.Product.SoldByWeight)
                    {
                        if (Order.AsPresale)
                            qty = qty * line.Product.Weight;
                        else
                            qty = line.Weight;
                    }
                    double val = line.Price * qty;
                    double percAmount = val * dbl / 100.0;
                    percentageAmount.Text = percAmount.ToString("C");
                };

                // Each click sets the other radio button to the opposite state, keeping the two
                // modes exclusive, and then re-applies the field states.
                percentage.Click += (sender2, e2) =>
                {
                    amount.Checked = !(percentage.Checked);
                    action();
                };

                amount.Click += (sender2, e2) =>
                {
                    percentage.Checked = !amount.Checked;
                    action();
                };

                // Stored percentages are fractions, so 0.15 appears as 15. With no positive
                // discount, neither button is checked and the first action() call disables both
                // inputs.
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
                        percentageQty.Text = (line.Discount * 100d).ToString();
                    }
                }

                action();

                builder.SetView(view);

                // Percent mode saves the typed value divided by 100 as a Percent discount. Any
                // other state, including neither button checked, saves the parsed amount as an
                // Amount discount. Unparseable text becomes 0.
                builder.SetPositiveButton(activity.GetString(Resource.String.ok), (sender1, e1) =>
                {
                    string text = "";
                    if (percentage.Checked)
                    {
                        line.DiscountType = DiscountType.Percent;
                        double dbl = 0.0;
                        double.TryParse(percentageQty.Text, out dbl);
                        line.Discount = dbl / 100.0;
                        text = percentageQty.Text + "%";
                    }
                    else
                    {
                        line.DiscountType = DiscountType.Amount;
                        double dbl = 0.0;
                        double.TryParse(amountQty.Text, out dbl);
                        line.Discount = dbl;
                        text = dbl.ToString("C");
                    }

                    (sender as TextView).Text = string.Format(activity.GetString(Resource.String.link_discount), text);
                });

                builder.SetNegativeButton(activity.GetString(Resource.String.cancel), (sender1, e1) =>
                {

                });

                // The dialog cannot be dismissed by back or an outside tap, only by OK or Cancel.
                builder.SetCancelable(false);

                Android.App.AlertDialog diag = builder.Create();
                diag.Show();
                // Requests that the soft keyboard stay visible while the numeric inputs are
                // edited.
                diag.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);
            }

            /// <summary>
            /// Offers the No_Delivery reasons as a single-choice list. On accept, the chosen
            /// reason's Id goes into the button's Tag and its description into the button's text.
            /// </summary>
            void SelectNoDeliveryReason(object sender, EventArgs e)
            {
                var reasons = Reason.GetReasonsByType(ReasonType.No_Delivery);
                var reasonDescriptions = reasons.Select(x => x.Description).ToList();

                Android.App.AlertDialog.Builder builder = new Android.App.AlertDialog.Builder(activity);
                builder.SetTitle(activity.GetString(Resource.String.select_reason));

                // -1 means nothing is preselected; if the user accepts without choosing, the
                // button is left unchanged.
                int which = -1;
                builder.SetSingleChoiceItems(reasonDescriptions.ToArray(), which, (sender1, e1) =>
                {
                    which = e1.Which;
                });
                builder.SetPositiveButton(activity.GetString(Resource.String.accept), (sender1, e1) =>
                {
                    if (which != -1)
                    {
                        var button = sender as Button;
                        button.Tag = reasons[which].Id;
                        button.Text = reasons[which].Description;
                    }
                });

                builder.SetNegativeButton(activity.GetString(Resource.String.cancel), (s1, e1) => { });
                builder.SetCancelable(true);

                Android.App.AlertDialog diag = builder.Create();
                diag.Show();
            }

            /// <summary>
            /// Saves the edits of one row into the order. It works out the price, unit, lot,
            /// expiration, comments and free flag, and has UtilAdd.Add build the resulting line. It
            /// then creates or updates the OrderDetail, marks offer pricing, adjusts inventory, and
            /// adds or updates the related item before saving.
            /// </summary>
            protected void LineHandler(float qty, object edit2, EditText edit3, EditText edit4, CheckBox checkBox, Spinner spinner, Button expButton, int reasonId)
            {
                OdLine line = edit3.Tag as OdLine;

                double price = line.Price;
                UnitOfMeasure uom = null;

                string lot = string.Empty;
                string comments = edit3.Text;

                // The free flag only decides the price when no parseable price was typed; a typed
                // price wins even on a free line.
                bool freeItem = checkBox != null && checkBox.Checked;

                if (spinner != null && !string.IsNullOrEmpty(line.Product.UoMFamily))
                {
                    string unitSel = spinner.SelectedItem.ToString();
                    uom = UnitOfMeasure.List.First(x => (x.Name == unitSel && x.FamilyId == line.Product.UoMFamily));
                }

                // if there is not price, we use regular price
                if (edit4 != null && double.TryParse(edit4.Text, out price))
                    price = Convert.ToDouble(edit4.Text);
                else if (freeItem)
                    price = 0.0;
                else
                {
                    // Without a typed price, an already ordered detail uses its ExpectedPrice
                    // converted back to one base unit, and any other line uses the product price.
                    // The selected unit's conversion is then applied. For example, 24 per case of
                    // 12 gives 2, and with a unit of 6 that becomes 12.
                    if (line.OrderDetail != null && line.OrderDetail.Ordered > 0)
                    {
                        price = line.OrderDetail.ExpectedPrice;
                        if (line.OrderDetail.OriginalUoM != null)
                            price = price / line.OrderDetail.OriginalUoM.Conversion;
                    }
                    else
                    {
                        price = Product.GetPriceForProduct(line.Product, Order.Sales, line.IsCredit, line.Damaged, true);
                    }

                    if (uom != null)
                        price = price * uom.Conversion;
                }

                // Products that use lots take the lot from a picker button's text; other products
                // take it from a text field.
                if (edit2 != null)
                    lot = line.Product.UseLot ? (edit2 as Button).Text : (edit2 as EditText).Text;

                // With no expiration button, the expiration stays DateTime.MinValue; otherwise it
                // is rebuilt from the ticks stored by DatePicker_Click.
                DateTime exp = DateTime.MinValue;
                if (expButton != null)
                    exp = new DateTime((long)expButton.Tag);

                OdLine newLine = UtilAdd.Add(activity, Order.Sales, line, qty, price, uom, lot, exp, comments, freeItem, line.Damaged, activity._isVendor, Order.IsDelivery);

                // A null result from UtilAdd.Add leaves the line and the order untouched.
                if (newLine == null)
                    return;

                // UpdateInventory is called with 1 on the detail's old values before they are
                // overwritten, and with -1 on the new values further down; the pair brackets the
                // update.
                if (line.OrderDetail != null)
                    Order.UpdateInventory(line.OrderDetail, 1);

                if (line.OrderDetail == null)
                {
                    // A new detail starts with quantity 0 on the credit or sales side and is added
                    // to the order at once. Its fields are overwritten just below.
                    line.OrderDetail = new OrderDetail(line.Product, 0, line.IsCredit ? Order.Credit : Order.Sales)
                    {
                        Price = line.Price,
                        ExpectedPrice = line.ExpectedPrice,
                        IsCredit = line.IsCredit,
                        Damaged = line.Damaged
                    };

                    Order.AddDetail(line.OrderDetail);
                }

                // Each result field goes into both the OdLine and its OrderDetail so the row and
                // the saved order agree. FreeItem is kept only on the OdLine, and the reason id
                // comes from the caller, not from UtilAdd.Add.
                line.Qty = line.OrderDetail.Qty = newLine.Qty;
                line.Price = line.OrderDetail.Price = newLine.Price;
                line.Lot = line.OrderDetail.Lot = newLine.Lot;
                line.UoM = line.OrderDetail.UnitOfMeasure = newLine.UoM;
                line.Comments = line.OrderDetail.Comments = newLine.Comments;
                line.FreeItem = newLine.FreeItem;

                line.Discount = line.OrderDetail.Discount = newLine.Discount;
                line.DiscountType = line.OrderDetail.DiscountType = newLine.DiscountType;
                line.LotExp = line.OrderDetail.LotExpiration = newLine.LotExp;

                line.ReasonId = line.OrderDetail.ReasonId = reasonId;

                double offerPrice = 0;
                // The price counts as coming from the special offer only when it equals the
                // client's offer price exactly, as a double comparison.
                if (Offer.ProductHasSpecialPriceForClient(newLine.Product, Order.Client, out offerPrice, newLine.UoM))
                {
                    line.OrderDetail.FromOfferPrice = line.IsPriceFromSpecial = (newLine.Price == offerPrice);
                }
                else
                    line.OrderDetail.FromOfferPrice = line.IsPriceFromSpecial = false;

                // When the price did not come from the offer, the "Offer:Buy at …" text built from
                // offerPrice is removed from both comment fields.
                if (!line.OrderDetail.FromOfferPrice)
                {
                    var comment = $"Offer:Buy at {offerPrice.ToString("C")}.";
                    line.OrderDetail.Comments = line.Comments = line.OrderDetail.Comments.Replace(comment, "");
                }

                Order.UpdateInventory(line.OrderDetail, -1);

				var recalculate = Order.RecalculateDiscounts();
                // AddUpdateRelated runs before Save, so any companion detail it adds is saved too.
                // Its result is passed to UpdateUi.
                activity.UpdateUi(AddUpdateRelated(line));
                Order.Save();

                // Keeps the current product in view after the UI refresh.
                activity.SetViewToCurrentProduct(Source, line.Product);
            }

            /// <summary>
            /// Adds or syncs a companion detail for the line. It returns true only when a
            /// "relateditem" detail was added or had its quantity synced, and false in every other
            /// case, including after an "independentrelated" addition. A client extra property
            /// USERELATED of "NO" or "0", in any case, turns the "relateditem" path off, as do
            /// credit lines unless Config.AddRelatedItemInCredit is set.
            /// </summary>
            bool AddUpdateRelated(OdLine line)
            {
                bool useRelated = true;

                if (Order.Client.ExtraProperties != null)
                {
                    var value = Order.Client.ExtraProperties.FirstOrDefault(x => x.Item1.ToUpperInvariant() == "USERELATED");
                    if (value != null)
                    {
                        if (value.Item2.ToUpperInvariant() == "NO" || value.Item2.ToUpperInvariant() == "0")
                            useRelated = false;
                    }
                }
                if (useRelated && line.IsCredit && !Config.AddRelatedItemInCredit) useRelated = false;

                if (useRelated && line.OrderDetail.Product.ExtraPropertiesAsString.Length > 0)
                {
                    foreach (var kvp in line.OrderDetail.Product.ExtraProperties)
                    {
                        // The first "relateditem" property decides the outcome, because both of
                        // its branches return.
                        if (kvp.Item1.ToLowerInvariant() == "relateditem")
                        {
                            if (line.OrderDetail.RelatedOrderDetail == 0)
                            {
                                var relProduct = Product.Find(Convert.ToInt32(kvp.Item2), true);
                                // A related product that cannot be found is logged and yields
                                // false, with no detail added.
                                if (relProduct == null)
                                {
                                    Logger.CreateLog("Related item of product " + Convert.ToInt32(kvp.Item2) + " was not found");
                                    return false;
                                }

                                // The companion takes the line's quantity and PriceLevel0 scaled
                                // by the line's unit; for example, 0.10 × 24 gives 2.40.
                                // ExpectedPrice is set before that scaling, so it stays the
                                // unscaled PriceLevel0.
                                var newDetail = new OrderDetail(relProduct, line.Qty, line.IsCredit ? Order.Credit : Order.Sales);
                                newDetail.Price = relProduct.PriceLevel0;
                                newDetail.IsCredit = line.OrderDetail.IsCredit;
                                newDetail.Damaged = line.OrderDetail.Damaged;
                                newDetail.ExpectedPrice = newDetail.Price;
                                newDetail.FromOffer = false;
                                newDetail.Substracted = true;
                                if (line.UoM != null)
                                {
                                    newDetail.UnitOfMeasure = line.UoM;
                                    newDetail.Price = relProduct.PriceLevel0 * line.UoM.Conversion;
                                }
                                var defLot = relProduct.ExtraProperties.FirstOrDefault(x => x.Item1 == "DEFAULT_LOT");
                                if (defLot != null)
                                    newDetail.Lot = defLot.Item2;

                                Order.AddDetail(newDetail);

                                // Storing the new detail's id links the two details; the delete
                                // paths and later calls here follow this id.
                                line.OrderDetail.RelatedOrderDetail = newDetail.OrderDetailId;

                                return true;
                            }
                            else
                            {
                                // Once linked, only the companion's quantity is kept equal to the
                                // main detail's; its price and unit are not touched.
                                var relatedDetail = Order.FindDetail(line.OrderDetail.RelatedOrderDetail);
                                relatedDetail.Qty = line.OrderDetail.Qty;

                                return true;
                            }
                        }
                    }
                }

                // This path is not gated by USERELATED or the credit setting. It runs only while
                // no companion is linked, so after the first addition any later
                // "independentrelated" entries are skipped.
                if (line.OrderDetail.Product.NonVisibleExtraFieldsAsString.Length > 0)
                {
                    foreach (var kvp in line.OrderDetail.Product.NonVisibleExtraFields)
                    {
                        if (kvp.Item1.ToLowerInvariant() == "independentrelated" && line.OrderDetail.RelatedOrderDetail == 0)
                        {
                            try
                            {
                                // A bad id or a product that is not found, which leaves relProduct
                                // null, throws inside the try. The empty catch then swallows it,
                                // and no companion is added.
                                int relatedProductId = Convert.ToInt32(kvp.Item2);
                                var relProduct = Product.Products.FirstOrDefault(x => x.ProductId == relatedProductId);

                                var newDetail = new OrderDetail(relProduct, line.OrderDetail.Qty, line.IsCredit ? Order.Credit : Order.Sales);
                                newDetail.Price = relProduct.PriceLevel0;
                                newDetail.IsCredit = line.OrderDetail.IsCredit;
                                newDetail.Damaged = line.OrderDetail.Damaged;
                                newDetail.ExpectedPrice = newDetail.Price;
                                newDetail.FromOffer = false;
                                newDetail.Substracted = true;
                                if (line.OrderDetail.UnitOfMeasure != null)
                                {
                                    newDetail.UnitOfMeasure = line.OrderDetail.UnitOfMeasure;
                                    newDetail.Price = relProduct.PriceLevel0 * line.OrderDetail.UnitOfMeasure.Conversion;
                                }
                                var defLot = relProduct.ExtraProperties.FirstOrDefault(x => x.Item1 == "DEFAULT_LOT");
                                if (defLot != null)
                                    newDetail.Lot = defLot.Item2;

                                Order.AddDetail(newDetail);

                                line.OrderDetail.RelatedOrderDetail = newDetail.OrderDetailId;
                            }
                            catch { }
                            
                        }
                    }
                }

                // Reached when nothing was added or synced through "relateditem", even if an
                // independent companion was just added.
                return false;
            }

        }
		
	}
}
