/*
 * Builds the quantity-entry dialogs for rows of the template list, using one shared dialog layout.
 * Each click handler reads the OdLine from the tapped button's Tag, inflates the layout, hides the
 * parts it does not use and writes the entered values back when the user confirms. The
 * counted-quantity handler stores its number in the "countedQty" extra field of the row's order
 * detail, then saves the order and refreshes the screen. The next-delivery handler also gathers
 * price, unit, comment, free-item, last-sold-price, discount and no-delivery reason. It checks the
 * quantity and reason, then passes the widgets to NextDelQtyHandler, which works out the price,
 * calls UtilAdd.Add, copies the result into the row and its detail, updates inventory and
 * discounts, refreshes the screen and saves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Text;

using Android.App;
using Android.Content;
using Android.Views;
using Android.OS;
using Android.Widget;
using Android.Database;
using Android.Database.Sqlite;
using Android.Content.Res;
using DrameTia;
using CalbeRix;
using Android.Text;
using Android.Util;


namespace CalbeRix
{
    public partial class SuperOrderTemplateActivity : ElmetroScannerActivity, DatePickerDialog.IOnDateSetListener
	{
		partial class ListAdapter : ElmeTroTemplateAdapter
        {
			/// <summary>
			/// Opens a dialog that records a counted quantity for the tapped row, and does nothing
			/// while the order is locked. The row comes from the button's Tag, so the adapter must
			/// have set that Tag to an OdLine.
			/// </summary>
			protected void CountedButton_Click(object sender, EventArgs e)
			{
				if (Order.Locked())
					return;

				OdLine line = (sender as Button).Tag as OdLine;

				AlertDialog.Builder builder = new AlertDialog.Builder(activity);
				builder.SetTitle(line.Product.Name);

				LayoutInflater inflater = LayoutInflater.From(activity);
				View view = inflater.Inflate(Resource.Layout.one_edittext_dialog, null);
				EditText edit1 = view.FindViewById<EditText>(Resource.Id.edit1);
				edit1.InputType = Android.Text.InputTypes.ClassNumber | Android.Text.InputTypes.NumberFlagDecimal;

                // The field is prefilled from the stored countedQty extra field; when there is no
                // detail, or the value is empty, it shows "0".
                if (line.OrderDetail != null)
                {
                    string value = DataAccess.GetSingleUDF("countedQty", line.OrderDetail.ExtraFields);

                    if (!String.IsNullOrEmpty(value))
                        edit1.Text = value;
                    else
                        edit1.Text = "0";
                }
                else
                    edit1.Text = "0";

				LinearLayout lotLayout = view.FindViewById<LinearLayout>(Resource.Id.linearLayoutLot);
				LinearLayout expirationDateLayout = view.FindViewById<LinearLayout>(Resource.Id.linearLayoutExpirationDate);

				// Only the quantity field and the unit picker are used here, so the lot,
				// expiration date, second lot, comment and price parts of the shared layout are
				// hidden.
				lotLayout.Visibility = ViewStates.Gone;
				expirationDateLayout.Visibility = ViewStates.Gone;

				LinearLayout lotLayout2 = view.FindViewById<LinearLayout>(Resource.Id.linearLayoutLot2);
                Button lotButton = view.FindViewById<Button>(Resource.Id.buttonLot2);
                lotLayout2.Visibility = ViewStates.Gone;

				EditText edit3 = view.FindViewById<EditText>(Resource.Id.edit3);
				edit3.Visibility = ViewStates.Gone;

				LinearLayout priceLayout = view.FindViewById<LinearLayout>(Resource.Id.linearLayoutPrice);
				priceLayout.Visibility = ViewStates.Gone;

                LinearLayout uomLayout = view.FindViewById<LinearLayout>(Resource.Id.linearLayoutUOM);
                Spinner uomSpinner = null;
                // The unit picker appears only when the product has a UoM family with at least one
                // unit in UnitOfMeasure.List. It preselects the row's current unit, or else the
                // family default; if neither is found, the spinner keeps its first item.
                if (!string.IsNullOrEmpty(line.Product.UoMFamily))
                {
                    var usableUoMs = UnitOfMeasure.List.Where(x => x.FamilyId == line.Product.UoMFamily).ToList();
                    if (usableUoMs.Count > 0)
                    {
                        uomSpinner = view.FindViewById<Spinner>(Resource.Id.spinnerUom);
                        var uomAdapter = new ArrayAdapter<string>(activity, Android.Resource.Layout.SimpleSpinnerItem, usableUoMs.Select(x => x.Name).ToArray());
                        uomAdapter.SetDropDownViewResource(Android.Resource.Layout.SimpleSpinnerDropDownItem);
                        uomSpinner.Adapter = uomAdapter;
                        if (line.UoM != null)
                        {
                            int index = usableUoMs.FindIndex(x => x.Id == line.UoM.Id);
                            if (index != -1)
                                uomSpinner.SetSelection(index);
                        }
                        else
                        {
                            int index = usableUoMs.FindIndex(x => x.IsDefault);
                            if (index != -1)
                                uomSpinner.SetSelection(index);
                        }
                        // The picker stays visible even when Config.CanChangeUoM is false, but it
                        // is then disabled, so the preselected unit is the one saved.
                        uomSpinner.Enabled = Config.CanChangeUoM;
                    }
                    else
                        uomLayout.Visibility = ViewStates.Gone;
                }
                else
                    uomLayout.Visibility = ViewStates.Gone;

                edit1.SetSelectAllOnFocus(true);
				edit1.RequestFocus();

				builder.SetView(view);
				builder.SetPositiveButton(activity.GetString(Resource.String.ok), (sender1, e1) =>
				{
					try
					{
						// Convert.ToSingle uses the current culture and throws on empty or
						// non-numeric text; the catch below then shows the format error, logs it
						// and changes nothing.
						float qty = Convert.ToSingle(edit1.Text);

                        // A row without a detail gets a new one with quantity 0, marked as credit
                        // and damaged, and added to the order before the count is stored on it.
                        if (line.OrderDetail == null)
                        {
                            line.OrderDetail = new OrderDetail(line.Product, 0, Order.Credit);
                            line.OrderDetail.IsCredit = true;
                            line.OrderDetail.Damaged = true;
                            Order.AddDetail(line.OrderDetail);
                        }

                        // The chosen unit is matched by its display name within the product's
                        // family; First throws if no unit matches, which ends in the format-error
                        // path.
                        if (uomSpinner != null && !string.IsNullOrEmpty(line.Product.UoMFamily)) //set uom, if applicable
                        {
                            string selectedUnit = uomSpinner.SelectedItem.ToString();
                            line.OrderDetail.UnitOfMeasure = UnitOfMeasure.List.First(x => x.Name == selectedUnit && x.FamilyId == line.Product.UoMFamily);
                        }
                        // The count is kept as text in the extra fields, separate from the
                        // detail's own quantity; line.Qty and line.UoM only mirror it for the list
                        // display.
                        line.OrderDetail.ExtraFields = DataAccess.SyncSingleUDF("countedQty", qty.ToString(), line.OrderDetail.ExtraFields);

                        line.Qty = qty;
                        line.UoM = line.OrderDetail.UnitOfMeasure;

                        // The order is saved first, then the screen is refreshed and scrolled back
                        // to this product.
                        Order.Save();

						activity.UpdateUi(false);

                        activity.SetViewToCurrentProduct(Source, line.Product);
					}
					catch (Exception err)
					{
						activity.DisplayDialog(activity.GetString(Resource.String.formatErrorTitle), activity.GetString(Resource.String.formatErrorBody));
						Logger.CreateLog(err);
					}
				});
				builder.SetNegativeButton(activity.GetString(Resource.String.cancel_button_title), (sender1, e1) =>
				{
				});
				// The dialog is not cancelable, so only the OK or Cancel button closes it.
				builder.SetCancelable(false);

                AlertDialog dialog = builder.Create();
				dialog.Show();

                // Shows the keyboard when the dialog opens and resizes the dialog so the fields
                // stay above it.
                dialog.Window.SetSoftInputMode(SoftInput.StateVisible | SoftInput.AdjustResize);
            }

			/// <summary>
			/// Opens the main edit dialog for a row, and does nothing while the projection is
			/// locked. If the reason check fails on confirm, this same handler is called again to
			/// reopen the dialog.
			/// </summary>
			private void NextDelQtyHandler_Click(object sender, EventArgs e)
            {
                if (Projection.Locked())
                    return;

                OdLine line = (sender as Button).Tag as OdLine;

				AlertDialog.Builder builder = new AlertDialog.Builder(activity);
				builder.SetTitle(line.Product.Name);

				LayoutInflater inflater = LayoutInflater.From(activity);
				View view = inflater.Inflate(Resource.Layout.one_edittext_dialog, null);
				TextView edit1Label = view.FindViewById<TextView>(Resource.Id.edit1Label);

				// The label depends on the kind of line: a damaged credit shows "returned", any
				// other credit shows returned quantity, a presale shows requested quantity, and
				// any other line shows delivered quantity.
				if (line.IsCredit)
				{
					if (line.Damaged)
                        edit1Label.Text = activity.GetString(Resource.String.returned) + ": ";
					else
                        edit1Label.Text = activity.GetString(Resource.String.format_qtyReturedTitle) + ":";
				}
				else if (Projection.AsPresale)
					edit1Label.Text = activity.GetString(Resource.String.format_qtyRequestedTitle) + ":";
				else
                    edit1Label.Text = activity.GetString(Resource.String.format_qtyDeliveredTitle) + ":";

                EditText edit1 = view.FindViewById<EditText>(Resource.Id.edit1);
				edit1.InputType = Android.Text.InputTypes.ClassNumber | Android.Text.InputTypes.NumberFlagDecimal;

				// In presale with decimals disallowed, the decimal flag is dropped so only whole
				// numbers can be typed.
				if (Projection.AsPresale && Config.DontAllowDecimalsInQty)
					edit1.InputType = InputTypes.ClassNumber;

				edit1.Tag = line;
				// The current quantity is formatted in the current culture, the same culture
				// float.TryParse uses on confirm.
				edit1.Text = line.Qty.ToString(CultureInfo.CurrentCulture);

				// A zero quantity is prefilled as 1, unless in-line delivery reasons apply to a
				// delivery row with a positive ordered quantity; there 0 is kept so a short
				// delivery can be entered.
				if (line.Qty == 0)
				{
					if (!Config.DeliveryReasonInLine || !Projection.IsDelivery || line.OrderDetail == null || line.OrderDetail.Ordered <= 0)
						edit1.Text = "1";
				}

				TextView editLabel = view.FindViewById<TextView>(Resource.Id.edit1Label);

				// For products sold by weight, outside presale, the same field edits the weight,
				// and its value is still passed on as qty.
				if (!Projection.AsPresale && line.Product.SoldByWeight)
				{
					editLabel.Text = activity.GetString(Resource.String.weight_string);
					edit1.Text = line.Weight.ToString();
				}

				LinearLayout lotLayout = view.FindViewById<LinearLayout>(Resource.Id.linearLayoutLot);
				LinearLayout expirationDateLayout = view.FindViewById<LinearLayout>(Resource.Id.linearLayoutExpirationDate);

				lotLayout.Visibility = ViewStates.Gone;
				expirationDateLayout.Visibility = ViewStates.Gone;
                
                LinearLayout lotLayout2 = view.FindViewById<LinearLayout>(Resource.Id.linearLayoutLot2);
                Button lotButton = view.FindViewById<Button>(Resource.Id.buttonLot2);
                lotLayout2.Visibility = ViewStates.Gone;

				// edit2 stays null in this dialog, so the branch in NextDelQtyHandler that reads
				// it never runs from here.
				object edit2 = null;

				EditText edit3 = view.FindViewById<EditText>(Resource.Id.edit3);

				// When comments are hidden, the field is made Invisible but still keeps the row as
				// its Tag, because NextDelQtyHandler finds the row through edit3.Tag.
				if (Config.HideItemComment)
				{
					edit3.Visibility = ViewStates.Invisible;
				}
				else
				{
					edit3.InputType = Android.Text.InputTypes.ClassText | Android.Text.InputTypes.TextVariationNormal;

					edit1.SetSelectAllOnFocus(true);

					edit3.Text = line.Comments;
					if (String.IsNullOrEmpty(edit3.Text))
						edit3.Hint = activity.GetString(Resource.String.add_item_comments);
				}

				edit3.Tag = line;

                LinearLayout priceLayout = view.FindViewById<LinearLayout>(Resource.Id.linearLayoutPrice);

				EditText edit4 = null;

				// The price editor is shown when the config allows a price change for this product
				// and line kind, or when the user is a vendor. Otherwise edit4 stays null and
				// NextDelQtyHandler works out the price itself.
				if (Config.CanChangePrice(Projection, line.Product, line.IsCredit) || activity._isVendor)
				{
					edit4 = view.FindViewById<EditText>(Resource.Id.edit4);
					edit4.InputType = Android.Text.InputTypes.ClassNumber | Android.Text.InputTypes.NumberFlagDecimal;
					edit4.SetSelectAllOnFocus(true);

					edit4.Text = line.Price.ToString();
				}
				else
					priceLayout.Visibility = ViewStates.Gone;

                LinearLayout uomLayout = view.FindViewById<LinearLayout>(Resource.Id.linearLayoutUOM);
                Spinner uomSpinner = null;
                // Weight-sold products and offer lines get no unit picker. Without a current unit,
                // credit lines start on the base unit and other lines on the default unit. The T1
                // tag gives UoM_ItemSelected the row and the price field, and the handler is
                // attached after the first selection is set.
                if (!line.Product.SoldByWeight && !string.IsNullOrEmpty(line.Product.UoMFamily) && line.Offer == null)
                {
                    var usableUoMs = UnitOfMeasure.List.Where(x => x.FamilyId == line.Product.UoMFamily).ToList();
                    if (usableUoMs.Count > 0)
                    {
                        uomSpinner = view.FindViewById<Spinner>(Resource.Id.spinnerUom);
                        
						uomSpinner.Tag = new T1() { Line = line, PriceET = edit4, UpdatePrice = false };
						
						var uomAdapter = new ArrayAdapter<string>(activity, Android.Resource.Layout.SimpleSpinnerItem, usableUoMs.Select(x => x.Name).ToArray());
                        uomAdapter.SetDropDownViewResource(Android.Resource.Layout.SimpleSpinnerDropDownItem);
                        uomSpinner.Adapter = uomAdapter;

                        if (line.UoM != null)
                        {
                            int index = usableUoMs.FindIndex(x => x.Id == line.UoM.Id);
                            if (index != -1)
                                uomSpinner.SetSelection(index);
                        }
                        else if (line.IsCredit)
                        {
                            int index = usableUoMs.FindIndex(x => x.IsBase);
                            if (index != -1)
                                uomSpinner.SetSelection(index);
                        }
                        else
                        {
                            int index = usableUoMs.FindIndex(x => x.IsDefault);
                            if (index != -1)
                                uomSpinner.SetSelection(index);
                        }

						uomSpinner.ItemSelected += new EventHandler<AdapterView.ItemSelectedEventArgs>(UoM_ItemSelected);

						uomSpinner.Enabled = Config.CanChangeUoM;
                    }
                    else
                        uomLayout.Visibility = ViewStates.Gone;
                }
                else 
                    uomLayout.Visibility = ViewStates.Gone;

                CheckBox freeItem = null;

                CheckBox priceCB = view.FindViewById<CheckBox>(Resource.Id.priceCb);

                // The free-item box is offered for non-credit, non-offer lines when allowed. If
                // the price section was hidden, it is shown again with only its other-price part
                // hidden, so the box can appear. The box starts checked when the price is 0, and
                // while checked the price editor is disabled.
                if (!line.IsCredit && Config.AllowFreeItems && line.Offer == null)
				{
					LinearLayout otherPriceLayout = view.FindViewById<LinearLayout>(Resource.Id.otherPriceLayout);
					if (priceLayout.Visibility == ViewStates.Gone)
					{
						priceLayout.Visibility = ViewStates.Visible;
						otherPriceLayout.Visibility = ViewStates.Gone;
                    }
					freeItem = view.FindViewById<CheckBox>(Resource.Id.freeItem);
					freeItem.Visibility = ViewStates.Visible;
					freeItem.Checked = line.Price == 0;

                    if (edit4 != null)
                    {
                        edit4.Enabled = !freeItem.Checked;
                        freeItem.Tag = new T1() { PriceET = edit4, Line = line, UoM = uomSpinner, PriceCB = priceCB };
                        freeItem.Click += new EventHandler(FreeItemClicked);
                    }
                    else
                    {
                        // Without a price editor, a new EditText that is not in the layout is put
                        // in the tag, so FreeItemClicked always has a price field to write to.
                        freeItem.Tag = new T1() { PriceET = new EditText(activity), Line = line, UoM = uomSpinner, PriceCB = priceCB };
                        freeItem.Click += new EventHandler(FreeItemClicked);
                    }
				}

                // The last-sold-price box starts checked when the current price equals the
                // previous ordered price. In its tag, PriceCB points to the free-item box, which
                // is null when that block was skipped.
                if (Config.UseLSP && line.Offer == null)
                {
                    bool lastPriceMatch = line.Price == line.PreviousOrderedPrice;

                    LinearLayout otherPriceLayout = view.FindViewById<LinearLayout>(Resource.Id.otherPriceLayout);

                    if (priceLayout.Visibility == ViewStates.Gone)
                    {
                        priceLayout.Visibility = ViewStates.Visible;
                        otherPriceLayout.Visibility = ViewStates.Gone;
                    }
                    priceCB.Visibility = ViewStates.Visible;
                    priceCB.Checked = lastPriceMatch;

                    if (edit4 != null)
                    {
                        edit4.Enabled = !priceCB.Checked;
						priceCB.Tag = new T1() { PriceET = edit4, Line = line, UoM = uomSpinner, PriceCB = freeItem };
						priceCB.Click += new EventHandler(UseLastSoldPriceClicked);
					}
                    else
                    {
						priceCB.Tag = new T1() { PriceET = new EditText(activity), Line = line, UoM = uomSpinner, PriceCB = freeItem };
						priceCB.Click += new EventHandler(UseLastSoldPriceClicked);
					}
                }

                TextView discount = view.FindViewById<TextView>(Resource.Id.discount);

                // Shows a tappable discount link when the client uses per-line discounts. With a
                // detail, the amount comes from CalculateDiscount in currency format. Without one,
                // the row's discount is shown as a percentage when it is positive and of
                // percentage type (5 becomes "5%"), and in currency otherwise.
                if (Projection.Client.UseDiscountPerLine)
                {
                    discount.Visibility = ViewStates.Visible;
                    discount.Tag = line;

                    if (line.OrderDetail != null)
                    {
                        discount.Text = string.Format(activity.GetString(Resource.String.format_price_discount), CalculateDiscount(line.OrderDetail).ToString("C"));
                    }
                    else
                    {
                        string discountText = line.Discount.ToString("C");
                        if (line.Discount > 0)
                            if (line.DiscountType == OrderDetail.DiscountTypeEnum.Percentage)
                                discountText = line.Discount.ToString() + "%";
                        
                        discount.Text = string.Format(activity.GetString(Resource.String.format_price_discount), discountText);
                    }

                    discount.PaintFlags = Android.Graphics.PaintFlags.UnderlineText;
                    discount.Click += DiscountLink_Click;
                }

                LinearLayout reasonLayout = view.FindViewById<LinearLayout>(Resource.Id.reasonLayout);
                Button reasonButton = view.FindViewById<Button>(Resource.Id.reasonButton);
                int reasonId = 0;

                // The no-delivery reasons are fetched once and used both to decide whether to show
                // the reason button and to check the reason on confirm.
                var noDeliveryReaonsList = Reason.GetReasonsByType(ReasonType.No_Delivery);
                
                if (Config.DeliveryReasonInLine && Projection.IsDelivery && line.OrderDetail != null && noDeliveryReaonsList.Count > 0)
                {
                    reasonLayout.Visibility = ViewStates.Visible;

                    reasonButton.Click += SelectNoDeliveryReason;
                    reasonId = line.OrderDetail.ReasonId;
                    var findReason = Reason.Find(reasonId);
                    if (findReason != null)
                        reasonButton.Text = findReason.Description;
                }
                // The button's Tag holds the chosen reason id, with 0 meaning none. It starts from
                // the detail's reason and is read back when the user confirms.
                reasonButton.Tag = reasonId;

                edit1.SetSelectAllOnFocus(true);
                edit1.RequestFocus();

                builder.SetView(view);
				builder.SetPositiveButton(activity.GetString(Resource.String.done), (sender1, e1) =>
				{
					// Empty text means quantity 0. Text that will not parse shows the format error
					// and closes without saving. A parsed value is rounded to Config.Round
					// decimals, so 2.346 with 2 decimals becomes 2.35.
					float qty = 0;

					if (edit1.Text.Length > 0)
					{
						if (!float.TryParse(edit1.Text, out qty))
						{
							activity.DisplayDialog(activity.GetString(Resource.String.formatErrorTitle), activity.GetString(Resource.String.formatErrorBody));
							return;
						}
						qty = Convert.ToSingle(Math.Round(qty, Config.Round));
					}

					// If the quantity differs from the ordered amount, no reason is chosen and
					// reasons exist, a message is shown and its callback reopens the dialog, with
					// nothing saved. A quantity equal to the ordered amount clears the reason; any
					// other quantity stores the chosen reason.
					if (Config.DeliveryReasonInLine && Projection.IsDelivery && line.OrderDetail != null)
					{
						reasonId = (int)reasonButton.Tag;
						if (line.OrderDetail.Ordered != qty && reasonId == 0 && noDeliveryReaonsList.Count > 0)
						{
							activity.DisplayDialog(activity.GetString(Resource.String.empty), activity.GetString(Resource.String.inform_reason_not_delivered), (b, c) =>
							{
								NextDelQtyHandler_Click(sender, e);
							});
							return;
						}
						else if (line.OrderDetail.Ordered == qty)
							line.OrderDetail.ReasonId = 0;
						else
							line.OrderDetail.ReasonId = reasonId;
					}
					NextDelQtyHandler(qty, edit2, edit3, edit4, freeItem, uomSpinner);
				});
				builder.SetNegativeButton(activity.GetString(Resource.String.cancel_button_title), (sender1, e1) =>
				{
				});
				builder.SetCancelable(false);

				AlertDialog dialog = builder.Create();
				dialog.Show();

				dialog.Window.SetSoftInputMode(SoftInput.StateVisible | SoftInput.AdjustResize);
			}

            /// <summary>
            /// Applies the confirmed dialog values to the row found in edit3.Tag, which both
            /// dialogs must have set.
            /// </summary>
            protected void NextDelQtyHandler(float qty, object edit2, EditText edit3, EditText edit4, CheckBox checkBox, Spinner spinner)
            {
                OdLine line = edit3.Tag as OdLine;

                double price = line.Price;
                UnitOfMeasure uom = null;
                string uom2 = string.Empty;

                string comment = edit3.Text;
                bool free = checkBox != null && checkBox.Checked;

                // The unit is resolved by its display name within the product's family; First
                // throws if no unit matches.
                if (spinner != null && !string.IsNullOrEmpty(line.Product.UoMFamily))
                {
                    string selectedUnit = spinner.SelectedItem.ToString();
                    uom = UnitOfMeasure.List.First(x => x.Name == selectedUnit && x.FamilyId == line.Product.UoMFamily);
                }

                // A price typed in the editor wins. A free item gets price 0. Otherwise the price
                // is worked out from the data below, and a failed TryParse that zeroes price is
                // overwritten there.
                if (edit4 != null && Double.TryParse(edit4.Text, out price))
                {
                    price = Convert.ToDouble(edit4.Text);
                }
                else if (free)
                {
                    price = 0;
                }
                else
                {
                    // For a row with a positive ordered amount, the expected price is turned into
                    // a per-base-unit price using the original unit's conversion. The result is
                    // then scaled to the chosen unit. For example, an expected price of 24 with
                    // original conversion 12 gives 2, and a chosen unit with conversion 6 gives
                    // 12.
                    if (line.OrderDetail != null && line.OrderDetail.Ordered > 0)
                    {
                        // recover the original price, which is the current price divided by the conversion
                        price = line.OrderDetail.ExpectedPrice;
                        if (line.OrderDetail.OriginalUoM != null) // if original UoM not null, take into account the price was expressed with the original UoM
                            price /= line.OrderDetail.OriginalUoM.Conversion;
                    }
                    else
                    {
                        // use the regular price and take into account that the price should be given with the original UoM
                        price = Product.GetPriceForProduct(line.Product, Projection, line.IsCredit, line.Damaged);
                    }

                    if (uom != null)
                        price *= uom.Conversion;
                }

                if(edit2 != null)
                {
                    uom2 = line.Product.UseLot ? (edit2 as Button).Text : (edit2 as EditText).Text;
                }

                // UtilAdd.Add returns the resulting line. A null result means nothing is applied,
                // and the handler leaves before touching inventory or the detail.
                OdLine addedLine = UtilAdd.Add(activity, Projection, line, qty, price, uom, uom2, DateTime.MinValue, comment, free, line.Damaged, activity._isVendor, Projection.IsDelivery);

                if (addedLine == null)
                {
                    return;
                }

                // Inventory is updated for an existing detail with 1 before its values are
                // overwritten, and with -1 once the new values are in place.
                if (line.OrderDetail != null)
                    Projection.UpdateInventory(line.OrderDetail, 1);

                // A new detail starts at quantity 0 and copies the row's price, expected price,
                // credit flag and damaged flag.
                if (line.OrderDetail == null)
                {
                    line.OrderDetail = new OrderDetail(line.Product, 0, Projection);
                    line.OrderDetail.Price = line.Price;
                    line.OrderDetail.ExpectedPrice = line.ExpectedPrice;
                    line.OrderDetail.IsCredit = line.IsCredit;
                    line.OrderDetail.Damaged = line.Damaged;
                    Projection.AddDetail(line.OrderDetail);
                }

                // The result is copied into both the row and its detail so the list and the saved
                // order agree; FreeItem is set only on the row.
                line.Qty = line.OrderDetail.Qty = addedLine.Qty;
                line.Price = line.OrderDetail.Price = addedLine.Price;
                line.Lot = line.OrderDetail.Lot = addedLine.Lot;
                line.UoM = line.OrderDetail.UnitOfMeasure = addedLine.UoM;
                line.Comments = line.OrderDetail.Comments = addedLine.Comments;
                line.FreeItem = addedLine.FreeItem;
                line.Discount = line.OrderDetail.Discount = addedLine.Discount;
                line.DiscountType = line.OrderDetail.DiscountType = addedLine.DiscountType;

                double offerPrice = 0;
                
                // The price counts as an offer price only when the client has a special price for
                // this product and unit, and the final price equals it exactly.
                if (Offer.ProductHasSpecialPriceForClient(addedLine.Product, Projection.Client, out offerPrice, addedLine.UoM))
                    line.OrderDetail.FromOfferPrice = line.IsPriceFromSpecial = addedLine.Price == offerPrice;
                else
                    line.OrderDetail.FromOfferPrice = line.IsPriceFromSpecial = false;

                // When the price is not the offer price, the "Offer:Buy at" hint with that offer
                // amount is removed from the comments of both the detail and the row.
                if (!line.OrderDetail.FromOfferPrice)
                {
                    string offerHint = $"Offer:Buy at {offerPrice.ToString("C")}.";
                    line.OrderDetail.Comments = line.Comments = line.OrderDetail.Comments.Replace(offerHint, "");
                }

                Projection.UpdateInventory(line.OrderDetail, -1);

                // Discounts are recalculated after the inventory update. The screen is then
                // refreshed using the related-projection result, the projection is saved, and the
                // list scrolls back to this product.
                bool forcedReturnsUpdated = Projection.RecalculateDiscounts();

                activity.UpdateUi(AddUpdateRelatedProjetion(line));

                Projection.Save();

                activity.SetViewToCurrentProduct(Source, line.Product);
            }
		}
	}
}
