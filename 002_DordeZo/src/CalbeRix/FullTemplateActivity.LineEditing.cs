/*
 * Handles edits to one product row of the order list: two price checkboxes, a discount dialog, a
 * no-delivery reason picker, a lot picker with an add-new-lot dialog, and the final commit of the
 * row into the order. State passes between these handlers through view Tag properties: a holder on
 * the checkboxes and lot button, the OdLine on the comment field and discount link, a reason Id on
 * the reason button, and expiration ticks as a long on the expiration view and date button.
 * LineHandler reads those inputs, resolves a price, submits the line through UtilAdd.Add, and
 * copies the result into both the OdLine and its OrderDetail. It then updates inventory, discounts
 * and related items, and saves the order.
 */
using Android.App;
using Android.Content;
using Android.Graphics.Drawables;
using Android.Locations;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using DrameTia;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace CalbeRix
{
    public partial class FullTemplateActivity : ElmetroScannerActivity
    {
        private partial class ListAdapter : ElmeTroTemplateAdapter
        {
            /// <summary>
            /// The checkbox Tag must hold a T1 holder. Checking it forces the price to zero, locks
            /// the field and clears PriceCB, so only one price override is active at a time.
            /// Unchecking restores a price and unlocks the field. Any exception is logged,
            /// including the one First throws when no unit matches.
            /// </summary>
            protected void FreeItemClicked(object sender, EventArgs e)
            {
                try
                {
                    CheckBox cb = sender as CheckBox;
                    T1 holder = (T1)(cb.Tag as T1);
                    if (cb.Checked)
                    {
                        // Formats with the current culture, giving "0".
                        holder.PriceET.Text = 0.0.ToString();
                        holder.PriceET.Enabled = false;

                        if (holder.PriceCB != null)
                        {
                            holder.PriceCB.Checked = false;
                        }
                    }
                    else
                    {
                        // The line's own price is used if it is positive, else the expected price:
                        // Price 0 and ExpectedPrice 4.5 give 4.5.
                        double price = holder.Line.Price > 0 ? holder.Line.Price : holder.Line.ExpectedPrice;
                        // With a unit spinner, the restored price is ExpectedPrice times the
                        // selected unit's conversion, rounded to Config.Round decimals: 2.0 × 12
                        // with 2 decimals shows 24.
                        if (holder.UoM != null)
                        {
                            String selectedUnit = holder.UoM.SelectedItem.ToString();
                            UnitOfMeasure uom = null;
                            // Matches on both unit name and the product's unit family, because the
                            // same name can exist in several families.
                            uom = UnitOfMeasure.List.First(x => x.Name == selectedUnit && x.FamilyId == holder.Line.Product.UoMFamily);
                            double price2 = Math.Round(holder.Line.ExpectedPrice * uom.Conversion, Config.Round);
                            holder.PriceET.Text = price2.ToString();
                        }
                        else
                        {
                            holder.PriceET.Text = price.ToString();
                        }
                        holder.PriceET.Enabled = true;
                    }
                }
                catch (Exception ex)
                {
                    Logger.CreateLog(ex);
                }
            }

            /// <summary>
            /// Checking uses the line's previous ordered price, locks the field and clears PriceCB.
            /// Unchecking restores the line price, or the expected price when that is not positive,
            /// and unlocks the field.
            /// </summary>
            protected void UseLastSoldPriceClicked(object sender, EventArgs e)
            {
                try
                {
                    CheckBox cb = sender as CheckBox;
                    T1 holder = (T1)(cb.Tag as T1);
                    double last = 0;
                    if (cb.Checked)
                    {
                        last = holder.Line.PreviousOrderedPrice;
                        holder.PriceET.Enabled = false;

                        if (holder.PriceCB != null)
                        {
                            holder.PriceCB.Checked = false;
                        }
                    }
                    else
                    {
                        last = holder.Line.Price > 0 ? holder.Line.Price : holder.Line.ExpectedPrice;
                        holder.PriceET.Enabled = true;
                    }
                    if (holder.UoM != null)
                    {
                        String selectedUnit = holder.UoM.SelectedItem.ToString();
                        UnitOfMeasure uom = null;
                        uom = UnitOfMeasure.List.First(x => x.Name == selectedUnit && x.FamilyId == holder.Line.Product.UoMFamily);
                        // With a unit spinner, the checked case scales the last sold price while
                        // the unchecked case scales ExpectedPrice: last 3.0 with conversion 6
                        // shows 18.
                        double price2 = Math.Round((cb.Checked ? last : holder.Line.ExpectedPrice) * uom.Conversion, Config.Round);
                        holder.PriceET.Text = price2.ToString();
                    }
                    else
                    {
                        // Without a spinner, the chosen value is shown unscaled.
                        holder.PriceET.Text = last.ToString();
                    }
                }
                catch (Exception ex)
                {
                    Logger.CreateLog(ex);
                }
            }

            /// <summary>
            /// The sender TextView's Tag must be the OdLine. OK writes DiscountType and Discount to
            /// that line and rewrites the link text. Cancel leaves the line untouched.
            /// </summary>
            protected void DiscountLink_Click(object sender, EventArgs e)
            {
                activity.RecordGAEvent("RestOfTheAddDialog Product Catalog");

                OdLine line = (sender as TextView).Tag as OdLine;

                AlertDialog.Builder builder = new AlertDialog.Builder(activity);
                builder.SetTitle(line.Product.Name);
                LayoutInflater inflater = LayoutInflater.From(activity);
                View vw = inflater.Inflate(Resource.Layout.discountlayoutdialog, null);

                RadioButton radioPer = vw.FindViewById<RadioButton>(Resource.Id.radioButton1);
                EditText edPercent = vw.FindViewById<EditText>(Resource.Id.editText1);
                TextView lblPercent = vw.FindViewById<TextView>(Resource.Id.textView1);
                RadioButton radioAmount = vw.FindViewById<RadioButton>(Resource.Id.radioButton2);
                EditText edAmount = vw.FindViewById<EditText>(Resource.Id.editText2);

                // Allows unsigned decimal numbers only in both fields.
                edPercent.InputType = Android.Text.InputTypes.ClassNumber | Android.Text.InputTypes.NumberFlagDecimal;
                edAmount.InputType = Android.Text.InputTypes.ClassNumber | Android.Text.InputTypes.NumberFlagDecimal;

                // Keeps the fields' enabled state in step with the selected radio. In percent mode
                // it also computes the preview amount; all three branches leave the label
                // invisible.
                Action act = () =>
                {
                    if (radioPer.Checked)
                    {
                        edAmount.Enabled = false;
                        edPercent.Enabled = true;
                        lblPercent.Visibility = ViewStates.Invisible;
                        double per = 0;
                        double.TryParse(edPercent.Text, out per);
                        double qty = line.Qty;

                        // For products sold by weight, presale orders multiply units by the
                        // product's unit weight, otherwise the line's actual weight replaces qty:
                        // 3 units of 2.5 give 7.5.
                        if (line.Product.SoldByWeight)
                        {
                            if (Order.AsPresale)
                                qty *= line.Product.Weight;
                            else
                                qty = line.Weight;
                        }

                        double amount = line.Price * qty;
                        // Preview is price × qty × percent / 100: price 10, qty 3 and 15 give 4.5,
                        // formatted as currency.
                        double per1 = amount * per / 100;

                        lblPercent.Text = per1.ToString("C");
                    }

                    else if (radioAmount.Checked)
                    {
                        edAmount.Enabled = true;
                        edPercent.Enabled = false;
                        lblPercent.Visibility = ViewStates.Invisible;
                    }

                    else
                    {
                        edAmount.Enabled = false;
                        edPercent.Enabled = false;
                        lblPercent.Visibility = ViewStates.Invisible;
                    }
                };

                // Recomputes the preview on every keystroke. Unlike act, a zero quantity counts as
                // 1, so price 10 with qty 0 and 20 gives 2.
                edPercent.TextChanged += (object sender1, Android.Text.TextChangedEventArgs e1) =>
                {
                    double per = 0;
                    double.TryParse(edPercent.Text, out per);
                    // Text that does not parse leaves per at 0, so the preview shows zero.
                    double qty = line.Qty == 0 ? 1 : line.Qty;

                    if (line.Product.SoldByWeight)
                    {
                        if (Order.AsPresale)
                            qty *= line.Product.Weight;
                        else
                            qty = line.Weight;
                    }

                    double amount = line.Price * qty;
                    double per1 = amount * per / 100;


                    lblPercent.Text = per1.ToString("C");
                };

                // Each click sets the other radio to the opposite state and reruns act, keeping
                // the two choices exclusive.
                radioPer.Click += (object sender1, EventArgs e1) =>
                {
                    radioAmount.Checked = !radioPer.Checked;
                    act();
                };

                radioAmount.Click += (object sender1, EventArgs e1) =>
                {
                    radioPer.Checked = !radioAmount.Checked;
                    act();
                };

                // Prefills an existing discount. Amounts are shown as stored. Percentages are
                // stored as fractions, so 0.15 is shown as 15. A zero discount leaves both radios
                // at their layout defaults.
                if (line.Discount > 0)
                {
                    if (line.DiscountType == DiscountType.Amount)
                    {
                        radioAmount.Checked = true;
                        edAmount.Text = line.Discount.ToString();
                    }
                    else
                    {
                        radioPer.Checked = true;
                        edPercent.Text = (line.Discount * 100).ToString();
                    }
                }

                // Runs once after the prefill so the enabled fields match the preselected radio.
                act();

                builder.SetView(vw);


                // Percent text is divided by 100 ("15" becomes 0.15). Any other state, including
                // neither radio checked, is stored as an Amount. Unparsable text becomes 0.
                builder.SetPositiveButton(activity.GetString(Resource.String.ok), (sender1, e1) =>
                {
                    String strVal = "";

                    if (radioPer.Checked)
                    {
                        line.DiscountType = DiscountType.Percent;
                        double per = 0;
                        double.TryParse(edPercent.Text, out per);
                        line.Discount = per / 100;

                        // The link shows the percent text as typed plus "%", while amounts are
                        // formatted as currency.
                        strVal = edPercent.Text + "%";
                    }
                    else
                    {
                        line.DiscountType = DiscountType.Amount;
                        double per = 0;
                        double.TryParse(edAmount.Text, out per);
                        line.Discount = per;

                        strVal = per.ToString("C");
                    }

                    (sender as TextView).Text = string.Format(activity.GetString(Resource.String.clickhere), strVal);
                });

                builder.SetNegativeButton(activity.GetString(Resource.String.cancel), (object sender1, DialogClickEventArgs e1) =>
                {
                });
                // Back and outside taps do not dismiss; only the two buttons close it.
                builder.SetCancelable(false);

                AlertDialog dialog = builder.Create();
                dialog.Show();
                // Set after Show so the keyboard opens with the dialog.
                dialog.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);
            }

            /// <summary>
            /// Lists No_Delivery reasons. Selecting one writes the reason Id into the sender
            /// Button's Tag and its description into the text. OK with nothing chosen (which still
            /// -1) leaves the button as it was.
            /// </summary>
            protected void SelectNoDeliveryReason(object sender, EventArgs e)
            {
                List<Reason> reasons = Reason.GetReasonsByType(ReasonType.No_Delivery);
                List<string> sourceElements = reasons.Select(x => x.Description).ToList();

                AlertDialog.Builder builder = new AlertDialog.Builder(activity);
                builder.SetTitle(activity.GetString(Resource.String.selectreason));
                int which = -1;

                builder.SetSingleChoiceItems(sourceElements.ToArray(), which, (sender1, e1) =>
                {
                    // The closure updates which on each tap, and the OK handler reads the latest
                    // value.
                    which = e1.Which;
                });

                builder.SetPositiveButton(activity.GetString(Resource.String.select), (sender1, e1) =>
                {
                    if (which != -1)
                    {
                        Button b = sender as Button;
                        b.Tag = reasons[which].Id;
                        b.Text = reasons[which].Description;
                    }
                });

                builder.SetNegativeButton(activity.GetString(Resource.String.cancel), (object s1, DialogClickEventArgs e1) =>
                {
                });

                builder.SetCancelable(true);
                AlertDialog dialog = builder.Create();
                dialog.Show();
            }

            /// <summary>
            /// The sender button's Tag must be a T2 holder. The truck inventory lots are listed by
            /// ascending expiration, behind a leading "others" entry that is preselected.
            /// </summary>
            protected void ProductLotButton_Click(object sender, EventArgs e)
            {
                T2 holder = (sender as Button).Tag as T2;

                List<TruckInventory> availableLots = holder.Line.Product.ProductInv.TruckInventories.OrderBy(x => x.Expiration).ToList();

                // Each entry shows the lot, the expiration unless it is DateTime.MinValue, a
                // newline, then the current quantity.
                List<String> sourceElements = availableLots.Select(x => activity.GetString(Resource.String.lot)
                    + x.Lot + (x.Expiration != DateTime.MinValue ? ("    Exp: " + x.Expiration.ToShortDateString()) : string.Empty) + "\n" +
                    activity.GetString(Resource.String.quantity) + x.CurrentQty.ToString()).ToList();

                AlertDialog.Builder builder = new AlertDialog.Builder(activity);
                builder.SetTitle(activity.GetString(Resource.String.selectlot));
                int which = -1;

                // Inserting at index 0 shifts every lot by one, so choice n maps to
                // availableLots[n - 1] below; choice 0 opens AddNewLot.
                sourceElements.Insert(0, activity.GetString(Resource.String.others));
                which = 0;

                builder.SetSingleChoiceItems(sourceElements.ToArray(), which, (s1, e1) =>
                {
                    which = e1.Which;
                });

                builder.SetCancelable(false);

                builder.SetPositiveButton(activity.GetString(Resource.String.ok), (s2, e2) =>
                {
                    if (which > -1)
                    {
                        if (which == 0)
                        {
                            AddNewLot(holder.Line.Product, availableLots, holder);
                        }
                        else
                        {
                            holder.LotButton.Text = availableLots[which - 1].Lot;
                            if (holder.Expiration != null)
                            {
                                holder.Expiration.Text = availableLots[which - 1].Expiration.ToShortDateString();
                                // Ticks are stored as a long, the form LineHandler and
                                // DatePicker_Click cast back from the Tag.
                                holder.Expiration.Tag = availableLots[which - 1].Expiration.Ticks;
                            }
                        }
                    }
                });

                builder.SetNegativeButton(activity.GetString(Resource.String.cancel), (s3, e3) =>
                {
                });

                AlertDialog dialog = builder.Create();
                dialog.Show();
            }

            /// <summary>
            /// Collects a new lot name and, when Config.UseLotExpiration is on, an expiration date,
            /// then writes them to the holder like an existing lot. Android dismisses an
            /// AlertDialog on button click, so a failed check shows an error and the entry is lost.
            /// </summary>
            private void AddNewLot(Product product, List<TruckInventory> availableLots, T2 t2)
            {
                AlertDialog.Builder builder = new AlertDialog.Builder(activity);
                builder.SetTitle(product.Name);

                LayoutInflater inflater = LayoutInflater.From(activity);
                View vw = inflater.Inflate(Resource.Layout.addnewlot, null);

                EditText edit1 = vw.FindViewById<EditText>(Resource.Id.editText1);
                edit1.SetSelectAllOnFocus(true);
                Button datePicker = vw.FindViewById<Button>(Resource.Id.lotExpirationPicker);
                // MinValue ticks mean "no date chosen", which the OK handler tests.
                datePicker.Tag = DateTime.MinValue.Ticks;
                datePicker.Click += DatePicker_Click;
                LinearLayout expLay = vw.FindViewById<LinearLayout>(Resource.Id.lotExpirationLayout);
                // The expiration row is hidden when lot expiration is off, so the date stays
                // MinValue.
                expLay.Visibility = Config.UseLotExpiration ? ViewStates.Visible : ViewStates.Gone;

                edit1.RequestFocus();
                builder.SetView(vw);

                builder.SetPositiveButton(activity.GetString(Resource.String.ok), (sender1, e1) =>
                {
                    if (String.IsNullOrEmpty(edit1.Text))
                    {
                        activity.DisplayDialog(activity.GetString(Resource.String.sError), activity.GetString(Resource.String.enterlot));
                        return;
                    }

                    // Exact, case-sensitive comparison against the typed text.
                    if (availableLots.FirstOrDefault(x => x.Lot == edit1.Text) != null)
                    {
                        activity.DisplayDialog(activity.GetString(Resource.String.sError), activity.GetString(Resource.String.lotexists));
                        return;
                    }

                    // The lot is stored lowercased with the invariant culture.
                    var lot = edit1.Text.ToLowerInvariant();
                    // Reads the ticks that DatePicker_Click wrote, or the MinValue default.
                    var exp = new DateTime((long)datePicker.Tag);

                    if (exp == DateTime.MinValue && Config.UseLotExpiration)
                    {
                        activity.DisplayDialog(activity.GetString(Resource.String.sError), "You must enter an expiration date");
                        return;
                    }

                    // Same destination as choosing an existing lot, so LineHandler reads both the
                    // same way.
                    t2.LotButton.Text = lot;
                    if (t2.Expiration != null)
                    {
                        t2.Expiration.Text = exp.ToShortDateString();
                        t2.Expiration.Tag = exp.Ticks;
                    }
                });

                builder.SetNegativeButton(activity.GetString(Resource.String.cancel), (sender1, e1) =>
                {
                });
                builder.SetCancelable(false);

                AlertDialog dialog = builder.Create();
                dialog.Show();
                dialog.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);
            }

            /// <summary>
            /// The button Tag must hold ticks. The picker opens on that date, and a chosen date
            /// replaces both the button text and its Tag.
            /// </summary>
            private void DatePicker_Click(object sender, EventArgs e)
            {
                Button button = sender as Button;
                DateTime tag = new DateTime((long)button.Tag);

                DatePickerDialogFragment frag = new DatePickerDialogFragment(activity, tag);

                frag.DateSet += (sender1, e1) =>
                {
                    // The fragment raises DateSet with the chosen DateTime as the sender.
                    DateTime date = (DateTime)sender1;
                    button.Text = date.ToShortDateString();
                    button.Tag = date.Ticks;
                };

                frag.Show(activity.FragmentManager, null);
            }

            // Qty, Lot, Comments, Price, FreeItem, UoM, Exp date and Reason
            protected void LineHandler(float qty, Object lotEntry, EditText commentEntry, EditText priceEntry, CheckBox freeItemEntry, Spinner uomEntry, Button expButton, int reasonId)
            {
                // Parse input fields.
                OdLine line = (OdLine)(commentEntry.Tag as OdLine);
                // The comment field's Tag carries the OdLine being edited.
                double price = line.Price;
                UnitOfMeasure nameUnitOfMeasure = null;
                string lot = string.Empty;
                string comments = commentEntry.Text;
                // Free only when a free-item checkbox exists and is checked.
                bool free = freeItemEntry != null && freeItemEntry.Checked;

                // A unit is resolved only with a spinner and a product that has a unit family.
                // First throws if the selection does not belong to that family.
                if (uomEntry != null && !String.IsNullOrEmpty(line.Product.UoMFamily))
                {
                    string selectedUnit = uomEntry.SelectedItem.ToString();
                    nameUnitOfMeasure = UnitOfMeasure.List.First(x => x.Name == selectedUnit && x.FamilyId == line.Product.UoMFamily);
                }

                // A parseable typed price takes precedence over every computed price.
                if (priceEntry != null && double.TryParse(priceEntry.Text, out price))
                {
                    price = Convert.ToDouble(priceEntry.Text);
                }
                else
                {
                    // Otherwise the price is zero for free items. For an already ordered detail,
                    // ExpectedPrice is divided by the original unit's conversion to get a base
                    // price, else the price comes from the catalog lookup. The result is then
                    // scaled to the selected unit: 24 for a 12-unit, gives 2, and a 6-unit gives
                    // 12.
                    if (free)
                    {
                        price = 0;
                    }    
                    else
                    {
                        if (line.OrderDetail != null && line.OrderDetail.Ordered > 0)
                        {
                            price = line.OrderDetail.ExpectedPrice;
                            if (line.OrderDetail.OriginalUoM != null)
                                price /= line.OrderDetail.OriginalUoM.Conversion;
                        }                            
                        else
                        {                            
                            price = Product.GetPriceForProduct(line.Product, Order, line.IsCredit, line.Damaged, true);
                        }

                        if (nameUnitOfMeasure != null)
                        {
                            price *= nameUnitOfMeasure.Conversion;
                        }
                    }
                }
                                
                // Distinguish between the two types of Lot handling (matched product lot vs EditText Lot).
                if (lotEntry != null)
                {
                    // Lot-tracked products take the lot from the picker Button; others take it
                    // from a free-text EditText. A control of the other type yields null here and
                    // throws.
                    lot = line.Product.UseLot ? (lotEntry as Button).Text : (lotEntry as EditText).Text;
                }

                DateTime lotExpDate = DateTime.MinValue;
                if (expButton != null)
                {
                    // The Tag must hold long ticks, as written by the lot picker, AddNewLot or
                    // DatePicker_Click.
                    lotExpDate = new DateTime((long)expButton.Tag);
                }

                // Add the line to the order and see if it's successful.
                // Variable added holds the OdLine added.
                var added = UtilAdd.Add(activity, Order, line, qty, price, nameUnitOfMeasure, lot, lotExpDate, comments, free, line.Damaged, activity._isVendor, Order.IsDelivery);
                // A null result means UtilAdd.Add rejected the entry, so the line, inventory and
                // order stay as they were.
                if (added == null)
                {
                    return;
                }
                if (line.OrderDetail != null)
                {
                    // The call with factor 1 runs before the detail is rewritten, and the one with
                    // -1 runs after, so they bracket the change.
                    Order.UpdateInventory(line.OrderDetail, 1);
                }                
                
                // Set the new fields in the current line.
                if (line.OrderDetail == null)
                {
                    // A new line gets a zero-quantity detail that copies price, credit and damaged
                    // flags, and it is added to the order before the fields below fill it in.
                    line.OrderDetail = new OrderDetail(line.Product, 0, Order);
                    line.OrderDetail.Price = line.Price;
                    line.OrderDetail.ExpectedPrice = line.ExpectedPrice;
                    line.OrderDetail.IsCredit = line.IsCredit;
                    line.OrderDetail.Damaged = line.Damaged;

                    Order.AddDetail(line.OrderDetail);
                }

                // The chained assignments keep the OdLine and its detail equal to what UtilAdd.Add
                // returned. FreeItem is set only on the line, and ReasonId comes from the
                // parameter.
                line.Qty = line.OrderDetail.Qty = added.Qty;
                line.Price = line.OrderDetail.Price = added.Price;
                line.Lot = line.OrderDetail.Lot = added.Lot;
                line.UoM = line.OrderDetail.UnitOfMeasure = added.UoM;
                line.Comments = line.OrderDetail.Comments = added.Comments;
                line.FreeItem = added.FreeItem;
                line.Discount = line.OrderDetail.Discount = added.Discount;
                line.DiscountType = line.OrderDetail.DiscountType = added.DiscountType;
                line.LotExp = line.OrderDetail.LotExpiration = added.LotExp;
                line.ReasonId = line.OrderDetail.ReasonId = reasonId;

                // From Special Offer
                double specialPrice = 0;
                // The price counts as an offer price only when it equals the client's special
                // price exactly; otherwise specialPrice stays 0.
                if (Offer.ProductHasSpecialPriceForClient(added.Product, Order.Client, out specialPrice, added.UoM))
                {
                    line.OrderDetail.FromOfferPrice = line.IsPriceFromSpecial = (added.Price == specialPrice);
                }
                else
                {
                    line.OrderDetail.FromOfferPrice = line.IsPriceFromSpecial = (false);
                }

                if (!line.OrderDetail.FromOfferPrice)
                {
                    // For a non-offer price, the "Offer:Buy at …" text for this special price is
                    // removed from the comments.
                    string removecomments = string.Format("Offer:Buy at {0}.", specialPrice.ToString("C"));
                    line.OrderDetail.Comments = line.Comments = line.OrderDetail.Comments.Replace(removecomments, string.Empty);
                }

                // Order: inventory, then discount recalculation on the new values, then related
                // items through AddUpdateRelated inside UpdateUi, then Save, and finally moving
                // the view to the product.
                Order.UpdateInventory(line.OrderDetail, -1);
                bool allSpecialAchieved = Order.RecalculateDiscounts();
                activity.UpdateUi(AddUpdateRelated(line));
                Order.Save();

                // Shift the workflow to the next item in products list.
                activity.SetViewToCurrentProduct(Source, line.Product);
            }


            /// <summary>
            /// A client extra property USERELATED of "NO" or "0" turns off related items, and so do
            /// credit lines unless Config.AddRelatedItemInCredit is set. The first "relateditem"
            /// property either adds a detail for that product or syncs the linked detail's
            /// quantity, and returns true. "independentrelated" fields are processed whatever the
            /// flag.
            /// </summary>
            private bool AddUpdateRelated(OdLine line)
            {
                bool addRelated = true;
                if (Order.Client.ExtraProperties != null)
                {
                    // Key and value are uppercased, so "UseRelated" with "no" also disables.
                    var e = Order.Client.ExtraProperties.FirstOrDefault(x => x.Item1.ToUpperInvariant() == "USERELATED");

                    if (e != null)
                    {
                        if (e.Item2.ToUpperInvariant() == "NO" || e.Item2.ToUpperInvariant() == "0")
                        {
                            addRelated = false;
                        }
                    }
                }

                if (addRelated && line.IsCredit && !Config.AddRelatedItemInCredit)
                    addRelated = false;

                // Each branch returns, so only the first "relateditem" entry is handled.
                if (addRelated && line.OrderDetail.Product.ExtraPropertiesAsString.Length > 0)
                {
                    foreach (var item in line.OrderDetail.Product.ExtraProperties)
                    {
                        if (item.Item1.ToLowerInvariant() == "relateditem")
                        {
                            // Add
                            if (line.OrderDetail.RelatedOrderDetail == 0)
                            {
                                // The property value is parsed as a product id; non-numeric text
                                // throws here uncaught.
                                Product product = Product.Find(Convert.ToInt32(item.Item2), true);
                                if (product == null)
                                {
                                    Logger.CreateLog("Related item of product " + Convert.ToInt32(item.Item2) + " was not found");
                                    // A missing related product is logged and reported as false,
                                    // with nothing added.
                                    return false;
                                }

                                // The related detail takes the line's quantity, price level 0, and
                                // the credit and damaged flags. It is marked Substracted and not
                                // from an offer.
                                OrderDetail detail = new OrderDetail(product, line.Qty, Order);
                                detail.Price = product.PriceLevel0;
                                detail.IsCredit = line.OrderDetail.IsCredit;
                                detail.Damaged = line.OrderDetail.Damaged;
                                detail.ExpectedPrice = detail.Price;
                                detail.FromOffer = false;
                                detail.Substracted = true;

                                if (line.UoM != null)
                                {
                                    detail.UnitOfMeasure = line.UoM;
                                    // Scaled by the line's unit: PriceLevel0 1.5 with conversion
                                    // 12 gives 18.
                                    detail.Price = product.PriceLevel0 * line.UoM.Conversion;
                                }

                                // Uses the related product's DEFAULT_LOT property, matched
                                // case-sensitively, when present.
                                var lot = product.ExtraProperties.FirstOrDefault(x => x.Item1 == "DEFAULT_LOT");

                                if (lot != null)
                                {
                                    detail.Lot = lot.Item2;
                                }

                                Order.AddDetail(detail);
                                // Storing the new detail's id makes later edits take the else
                                // branch and sync quantity instead of adding again.
                                line.OrderDetail.RelatedOrderDetail = detail.OrderDetailId;
                                return true;
                            }
                            else
                            {
                                var edit = Order.FindDetail(line.OrderDetail.RelatedOrderDetail);

                                // Only the quantity follows the parent; price and unit stay as
                                // first set.
                                edit.Qty = line.OrderDetail.Qty;
                                return true;
                            }
                        }
                    }
                }

                // This block ignores addRelated and only adds; once RelatedOrderDetail is set,
                // later edits change nothing here.
                if (line.OrderDetail.Product.NonVisibleExtraFieldsAsString.Length > 0)
                {
                    foreach (var item in line.OrderDetail.Product.NonVisibleExtraFields)
                    {
                        if (item.Item1.ToLowerInvariant() == "independentrelated")
                        {
                            // Add
                            if (line.OrderDetail.RelatedOrderDetail == 0)
                            {
                                // A non-numeric id or an unknown product (null reference) is
                                // logged, and no detail is added.
                                try
                                {
                                    int relatedProductId = Convert.ToInt32(item.Item2);
                                    Product product = Product.Products.FirstOrDefault(x => x.ProductId == relatedProductId);

                                    OrderDetail detail = new OrderDetail(product, line.OrderDetail.Qty, Order);
                                    detail.Price = product.PriceLevel0;
                                    detail.IsCredit = line.OrderDetail.IsCredit;
                                    detail.Damaged = line.OrderDetail.Damaged;
                                    detail.ExpectedPrice = detail.Price;
                                    detail.FromOffer = false;
                                    detail.Substracted = true;

                                    if (line.OrderDetail.UnitOfMeasure != null)
                                    {
                                        detail.UnitOfMeasure = line.OrderDetail.UnitOfMeasure;
                                        detail.Price = product.PriceLevel0 * line.OrderDetail.UnitOfMeasure.Conversion;
                                    }                                        

                                    var lot = product.ExtraProperties.FirstOrDefault(x => x.Item1 == "DEFAULT_LOT");

                                    if (lot != null)
                                    {
                                        detail.Lot = lot.Item2;
                                    }

                                    Order.AddDetail(detail);
                                    line.OrderDetail.RelatedOrderDetail = detail.OrderDetailId;
                                }
                                catch (Exception ex)
                                {
                                    Logger.CreateLog(ex.ToString());
                                }
                            }
                        }
                    }
                }
                // False after the independent path or when no related property matched.
                return false;
            }
        }
    }
}
