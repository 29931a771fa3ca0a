/*
 * Two dialog handlers for buttons in the template list, each finding its DrameTia.OdLine through
 * the clicked button's Tag. CountedButton_Click stores a counted quantity as the "countedQty"
 * extra field of a line's detail in Order, creating a credit, damaged detail when none exists.
 * NextDelQtyHandler_Click builds a larger dialog for a Projection line (quantity or weight,
 * comment, price, unit of measure, free-item and last-sold-price flags, discount link, no-delivery
 * reason) and, on save, validates the quantity and reason before calling NextDelQtyHandler.
 * NextDelQtyHandler picks the price, runs DrameTia.UtilAdd.Add, copies the result into both the
 * line and its detail, brackets the change with inventory updates, recalculates discounts, then
 * saves and refreshes. The comment EditText's Tag carries the line from the dialog into
 * NextDelQtyHandler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Text;
using Android.Text.Method;
using Android.Text.Style;
using Android.Util;
using Android.Views;
using Android.Widget;
using Android.Database;
using Android.Graphics;
using System.Globalization;
using ElmetroMigration;
using AlertDialog = Android.App.AlertDialog;
using Color = Android.Graphics.Color;
using Html = Android.Text.Html;
using Math = System.Math;
using ScrollView = Android.Widget.ScrollView;
using String = System.String;

namespace CalbeRix
{
    public partial class FullTemplateActivity : ElmetroScannerActivity
    {
        partial class ListAdapter : ElmeTroTemplateAdapter
        {
            /// <summary>
            /// Opens a quantity dialog for a counted amount; the result goes into an extra field of
            /// the line's detail in Order.
            /// </summary>
            protected void CountedButton_Click(object sender, EventArgs e)
            {
                Android.Widget.Button button = sender as Android.Widget.Button;
                DrameTia.OdLine line = button.Tag as DrameTia.OdLine;

                // A locked Order gets no dialog at all, so nothing can be edited.
                if (Order.Locked())
                    return;

                AlertDialog.Builder alert = new AlertDialog.Builder(activity);
                alert.SetTitle(line.Product.Name);

                LayoutInflater inflater = LayoutInflater.From(activity);
                View view = inflater.Inflate(Resource.Layout.inputqtydialog, null);

                EditText edit1 = view.FindViewById<EditText>(Resource.Id.editText1);
                edit1.InputType = Android.Text.InputTypes.ClassNumber | Android.Text.InputTypes.NumberFlagDecimal;

                if (line.OrderDetail != null)
                {
                    // Prefills from the stored "countedQty" field, falling back to "0" when the
                    // field is empty or the line has no detail yet.
                    var qty = DrameTia.DataAccess.GetSingleUDF("countedQty", line.OrderDetail.ExtraFields);
                    if (!string.IsNullOrEmpty(qty))
                        edit1.Text = qty;
                    else
                        edit1.Text = "0";
                }
                else
                    edit1.Text = "0";

                LinearLayout casesLayout = view.FindViewById<LinearLayout>(Resource.Id.linearLayout2);
                LinearLayout bottlesLayout = view.FindViewById<LinearLayout>(Resource.Id.linearLayout3);

                // This dialog reuses the shared quantity layout, so cases, bottles, lot, price and
                // comment inputs are hidden and only quantity and unit of measure remain.
                casesLayout.Visibility = ViewStates.Gone;
                bottlesLayout.Visibility = ViewStates.Gone;

                LinearLayout lotLayout = view.FindViewById<LinearLayout>(Resource.Id.lotLayout);
                Button lotButton = view.FindViewById<Button>(Resource.Id.lotButton);
                lotLayout.Visibility = ViewStates.Gone;

                LinearLayout priceLayout = view.FindViewById<LinearLayout>(Resource.Id.linearLayout4);
                priceLayout.Visibility = ViewStates.Gone;

                EditText edit3 = view.FindViewById<EditText>(Resource.Id.editText3);
                edit3.Visibility = ViewStates.Gone;

                LinearLayout uomLinearLayout = view.FindViewById<LinearLayout>(Resource.Id.linearLayoutUoM);
                Spinner uomSpinner = null;

                // The unit row stays visible only when the product names a family and at least one
                // unit in DrameTia.UnitOfMeasure.List belongs to it.
                if (!String.IsNullOrEmpty(line.Product.UoMFamily))
                {
                    var unitsOfMeasure = DrameTia.UnitOfMeasure.List.Where(x => x.FamilyId == line.Product.UoMFamily).ToList();
                    if (unitsOfMeasure.Count > 0)
                    {
                        uomSpinner = view.FindViewById<Spinner>(Resource.Id.spinnerUoM);

                        var adapter = new ArrayAdapter<string>(activity, Android.Resource.Layout.SimpleSpinnerItem, (from x in unitsOfMeasure select x.Name).ToArray());
                        adapter.SetDropDownViewResource(Android.Resource.Layout.SimpleSpinnerDropDownItem);
                        uomSpinner.Adapter = adapter;

                        if (line.UoM != null)
                        {
                            // The spinner indexes match unitsOfMeasure, so the line's current unit
                            // is selected by Id. Without one, the family's default unit is used,
                            // and with neither the spinner stays on its first item.
                            int idx = unitsOfMeasure.FindIndex(x => x.Id == line.UoM.Id);
                            if (idx != -1)
                            {
                                uomSpinner.SetSelection(idx);
                            }
                        }
                        else
                        {
                            int idx = unitsOfMeasure.FindIndex(x => x.IsDefault == true);
                            if (idx != -1)
                            {
                                uomSpinner.SetSelection(idx);
                            }
                        }

                        // The spinner is still shown when unit changes are not allowed; it is only
                        // disabled.
                        uomSpinner.Enabled = DrameTia.Config.CanChangeUoM;
                    }
                    else
                    {
                        uomLinearLayout.Visibility = ViewStates.Gone;
                    }
                }
                else
                {
                    uomLinearLayout.Visibility = ViewStates.Gone;
                }

                edit1.SetSelectAllOnFocus(true);
                edit1.RequestFocus();

                alert.SetView(view);
                alert.SetPositiveButton(Resource.String.ok, (sender1, e1) =>
                {
                    try
                    {
						// Convert.ToSingle throws on empty or non-numeric text, which lands in the
						// catch below and shows the invalid-entry dialog.
						float qty = Convert.ToSingle(edit1.Text);

						if (line.OrderDetail == null)
						{
							// A line without a detail gets a new one with quantity 0, marked as
							// credit and damaged, and added to Order before the extra field is
							// written to it.
							line.OrderDetail = new DrameTia.OrderDetail(line.Product, 0, Order)
							{
								IsCredit = true,
								Damaged = true
							};
							Order.AddDetail(line.OrderDetail);
						}

						if (uomSpinner != null && !string.IsNullOrEmpty(line.Product.UoMFamily))
						{
							var selectedUnit = uomSpinner.SelectedItem.ToString();
							// Maps the spinner's selected name back to a unit within the product's
							// family. First throws if no unit matches, and the catch handles it
							// like bad input.
							line.OrderDetail.UnitOfMeasure = DrameTia.UnitOfMeasure.List.First(x => x.Name == selectedUnit && x.FamilyId == line.Product.UoMFamily);
						}

						// The counted value is stored as text in ExtraFields, while line.Qty holds
						// it as a number for the list.
						line.OrderDetail.ExtraFields = DrameTia.DataAccess.SyncSingleUDF("countedQty", qty.ToString(), line.OrderDetail.ExtraFields);

						line.Qty = qty;
						line.UoM = line.OrderDetail.UnitOfMeasure;

						// Order is saved before the list is refreshed and scrolled back to this
						// product.
						Order.Save();

						activity.UpdateUi(false);
						activity.SetViewToCurrentProduct(Source, line.Product);
                    }
                    catch (Exception ex)
                    {
                        activity.DisplayDialog(activity.GetString(Resource.String.error), activity.GetString(Resource.String.invalidentry));
                        DrameTia.Logger.CreateLog(ex);
                    }
                });
                alert.SetNegativeButton(Resource.String.cancel, (sender1, e1) =>
                {

                });
                // With cancel disabled, only the two buttons close the dialog.
                alert.SetCancelable(false);
                var dialog = alert.Create();
                dialog.Show();
                // The soft-input mode is set after Show, once the dialog has a window, so the
                // keyboard pans the dialog instead of resizing it.
                dialog.Window.SetSoftInputMode(SoftInput.AdjustPan);
            }

            /// <summary>
            /// Opens the main edit dialog for a Projection line; only the positive button's handler
            /// changes data.
            /// </summary>
            protected void NextDelQtyHandler_Click(object sender, EventArgs e)
            {
                Android.Widget.Button button = sender as Android.Widget.Button;
                DrameTia.OdLine line = button.Tag as DrameTia.OdLine;

                if (Projection.Locked())
                    return;

                AlertDialog.Builder alert = new AlertDialog.Builder(activity);
                alert.SetTitle(line.Product.Name);

                LayoutInflater inflater = LayoutInflater.From(activity);
                View view = inflater.Inflate(Resource.Layout.inputqtydialog, null);

                TextView label = view.FindViewById<TextView>(Resource.Id.textView16);

                // The label names what the number means: damaged or plain credit for credit lines,
                // presale or delivery quantity otherwise.
                if (line.IsCredit)
                {
                    if (line.Damaged)
                        label.Text = activity.GetString(Resource.String.damaged) + ": ";
                    else
                        label.Text = activity.GetString(Resource.String.credit) + ":";
                }
                else
                {
                    if (Projection.AsPresale)
                        label.Text = activity.GetString(Resource.String.qtyPresale) + ":";
                    else
                        label.Text = activity.GetString(Resource.String.qtyToDeliver) + ":";
                }

                EditText edit1 = view.FindViewById<EditText>(Resource.Id.editText1);
                edit1.InputType = Android.Text.InputTypes.ClassNumber | Android.Text.InputTypes.NumberFlagDecimal;
                // Presale with decimals disallowed switches the field to whole numbers only.
                if (Projection.AsPresale && DrameTia.Config.DontAllowDecimalsInQty)
                    edit1.InputType = Android.Text.InputTypes.ClassNumber;

                edit1.Tag = line;

                edit1.Text = line.Qty.ToString(CultureInfo.CurrentCulture);

                // A zero quantity is prefilled as "1" unless the line is a delivery under per-line
                // reasons and its detail was ordered above 0. For example, a delivery line ordered
                // at 5 and set to 0 stays at "0", so a no-delivery entry is not turned into 1.
                if (line.Qty == 0)
                {
                    if (!DrameTia.Config.DeliveryReasonInLine || !Projection.IsDelivery
                        || line.OrderDetail == null || line.OrderDetail.Ordered <= 0)
                        edit1.Text = "1";
                }

                // This is the same view as label, so sold-by-weight products outside presale
                // relabel it to weight and show line.Weight in the quantity field.
                TextView weightLabel = view.FindViewById<TextView>(Resource.Id.textView16);
                if (!Projection.AsPresale && line.Product.SoldByWeight)
                {
                    weightLabel.Text = activity.GetString(Resource.String.weight);
                    edit1.Text = line.Weight.ToString();
                }

                LinearLayout casesLayout = view.FindViewById<LinearLayout>(Resource.Id.linearLayout2);
                LinearLayout bottlesLayout = view.FindViewById<LinearLayout>(Resource.Id.linearLayout3);

                casesLayout.Visibility = ViewStates.Gone;
                bottlesLayout.Visibility = ViewStates.Gone;

                EditText edit2 = null;
                EditText edit3 = view.FindViewById<EditText>(Resource.Id.editText3);
                // Invisible keeps the comment field's space in the layout, where Gone would
                // collapse it.
                if (DrameTia.Config.HideItemComment)
                {
                    edit3.Visibility = ViewStates.Invisible;
                }
                else
                {
                    edit3.InputType = Android.Text.InputTypes.ClassText;
                    edit1.SetSelectAllOnFocus(true);
                    edit3.Text = line.Comments;
                    if (string.IsNullOrEmpty(edit3.Text))
                    {
                        edit3.Hint = activity.GetString(Resource.String.comment);
                    }
                }
                // The line is tagged on the comment field even when it is hidden, because
                // NextDelQtyHandler takes the line from edit3.Tag.
                edit3.Tag = line;

                LinearLayout priceLayout = view.FindViewById<LinearLayout>(Resource.Id.linearLayout4);
                EditText edit4 = null;
                // The price field appears when the configured rule allows a price change or the
                // activity is in vendor mode; otherwise edit4 stays null, which NextDelQtyHandler
                // treats as "derive the price".
                bool changePrice = DrameTia.Config.CanChangePrice(Projection, line.Product, line.IsCredit);
                if (changePrice || activity._isVendor)
                {
                    edit4 = view.FindViewById<EditText>(Resource.Id.priceEditText);
                    edit4.InputType = Android.Text.InputTypes.ClassNumber | Android.Text.InputTypes.NumberFlagDecimal;
                    edit4.SetSelectAllOnFocus(true);
                    edit4.Text = line.Price.ToString();
                }
                else
                {
                    priceLayout.Visibility = ViewStates.Gone;
                }

                LinearLayout uomLinearLayout = view.FindViewById<LinearLayout>(Resource.Id.linearLayoutUoM);
                Spinner uomSpinner = null;

                // Weight-sold products and lines with an offer never show the unit selector.
                if (!line.Product.SoldByWeight && !String.IsNullOrEmpty(line.Product.UoMFamily) && line.Offer == null)
                {
                    var unitsOfMeasure = DrameTia.UnitOfMeasure.List.Where(x => x.FamilyId == line.Product.UoMFamily).ToList();
                    if (unitsOfMeasure.Count > 0)
                    {
                        uomSpinner = view.FindViewById<Spinner>(Resource.Id.spinnerUoM);

                        // The T1 tag gives the unit-change handler the line and the price field,
                        // which may be null.
                        uomSpinner.Tag = new T1 { Line = line, PriceET = edit4, UpdatePrice = false };
                        var adapter = new ArrayAdapter<string>(activity, Android.Resource.Layout.SimpleSpinnerItem, (from x in unitsOfMeasure select x.Name).ToArray());
                        adapter.SetDropDownViewResource(Android.Resource.Layout.SimpleSpinnerDropDownItem);
                        uomSpinner.Adapter = adapter;

                        // Selection order is the line's current unit, then the family's base unit
                        // for credit lines, then its default unit.
                        if (line.UoM != null)
                        {
                            int idx = unitsOfMeasure.FindIndex(x => x.Id == line.UoM.Id);
                            if (idx != -1)
                            {
                                uomSpinner.SetSelection(idx);
                            }
                        }
                        else if (line.IsCredit)
                        {
                            int idx = unitsOfMeasure.FindIndex(x => x.IsBase == true);
                            if (idx != -1)
                            {
                                uomSpinner.SetSelection(idx);
                            }
                        }
                        else
                        {
                            int idx = unitsOfMeasure.FindIndex(x => x.IsDefault == true);
                            if (idx != -1)
                            {
                                uomSpinner.SetSelection(idx);
                            }
                        }

                        // The selection handler is attached after the initial SetSelection call,
                        // and unit changes can be disabled by configuration.
                        uomSpinner.ItemSelected += UoM_ItemSelected;
                        uomSpinner.Enabled = DrameTia.Config.CanChangeUoM;
                    }
                    else
                    {
                        uomLinearLayout.Visibility = ViewStates.Gone;
                    }
                }
                else
                {
                    uomLinearLayout.Visibility = ViewStates.Gone;
                }

                CheckBox freeItem = null;
                CheckBox lastSoldCheckBox = view.FindViewById<CheckBox>(Resource.Id.lastSoldCheckBox);

                //Free Item Flag
                if (!line.IsCredit && DrameTia.Config.AllowFreeItems && line.Offer == null)
                {
                    // Reached only for non-credit lines without an offer when free items are
                    // allowed.
                    LinearLayout checkBoxLayout = view.FindViewById<LinearLayout>(Resource.Id.checkBoxLinearLayout);

                    // When the price row was hidden it is shown again so the flag is visible, and
                    // the separate checkbox row is hidden instead.
                    if (priceLayout.Visibility == ViewStates.Gone)
                    {
                        priceLayout.Visibility = ViewStates.Visible;
                        checkBoxLayout.Visibility = ViewStates.Gone;
                    }

                    freeItem = view.FindViewById<CheckBox>(Resource.Id.checkBox);
                    freeItem.Visibility = ViewStates.Visible;
                    // A zero price shows the line as free and disables price editing.
                    freeItem.Checked = line.Price == 0;
                    if (edit4 != null)
                    {
                        edit4.Enabled = !freeItem.Checked;
                        freeItem.Tag = new T1 { PriceET = edit4, Line = line, UoM = uomSpinner, PriceCB = lastSoldCheckBox };
                        freeItem.Click += FreeItemClicked;
                    }
                    else
                    {
                        // Without a price field, a detached EditText is tagged so the click
                        // handler still gets a non-null PriceET.
                        freeItem.Tag = new T1 { PriceET = new EditText(activity), Line = line, UoM = uomSpinner, PriceCB = lastSoldCheckBox };
                        freeItem.Click += FreeItemClicked;
                    }
                }

                // The last-sold-price flag follows the same row-visibility pattern as the
                // free-item flag.
                if (DrameTia.Config.UseLSP && line.Offer == null)
                {
                    LinearLayout checkBoxLayout = view.FindViewById<LinearLayout>(Resource.Id.checkBoxLinearLayout);

                    if (priceLayout.Visibility == ViewStates.Gone)
                    {
                        priceLayout.Visibility = ViewStates.Visible;
                        checkBoxLayout.Visibility = ViewStates.Gone;
                    }

                    lastSoldCheckBox.Visibility = ViewStates.Visible;
                    // Checked only when the current price exactly equals the previously ordered
                    // price. If both flags are set up, this later Enabled assignment decides
                    // whether the price field is editable.
                    lastSoldCheckBox.Checked = line.Price == line.PreviousOrderedPrice;
                    if (edit4 != null)
                    {
                        edit4.Enabled = !lastSoldCheckBox.Checked;
                        // Each flag's tag refers to the other checkbox through PriceCB; freeItem
                        // is null here when the free-item block was skipped.
                        lastSoldCheckBox.Tag = new T1 { PriceET = edit4, Line = line, UoM = uomSpinner, PriceCB = freeItem };
                        lastSoldCheckBox.Click += UseLastSoldPriceClicked;
                    }
                    else
                    {
                        lastSoldCheckBox.Tag = new T1 { PriceET = new EditText(activity), Line = line, UoM = uomSpinner, PriceCB = freeItem };
                        lastSoldCheckBox.Click += UseLastSoldPriceClicked;
                    }
                }

                TextView discountTV = view.FindViewById<TextView>(Resource.Id.discountTV);
                // The per-line discount link appears only for clients with per-line discounts and
                // opens DiscountLink_Click with the line as its tag.
                if (Projection.Client.UseDiscountPerLine)
                {
                    discountTV.Visibility = ViewStates.Visible;
                    discountTV.Tag = line;

                    if (line.OrderDetail != null)
                    {
                        // An existing detail shows the computed discount amount as currency.
                        discountTV.Text = string.Format(activity.GetString(Resource.String.discount), CalculateDiscount(line.OrderDetail).ToString("C"));
                        
                    }
                    else
                    {
                        var str = line.Discount.ToString("C");
                        // Without a detail, a positive discount of DiscountType 0 shows as a
                        // percent, for example 10 becomes "10%". Other cases use the culture's
                        // currency format, such as "$10.00".
                        if (line.Discount > 0 && (int)line.DiscountType == 0)
                            str = line.Discount + "%";
                        discountTV.Text = string.Format(activity.GetString(Resource.String.discount), str);
                    }

                    discountTV.PaintFlags = PaintFlags.UnderlineText;
                    discountTV.Click += DiscountLink_Click;
                }

                LinearLayout reasonLayout = view.FindViewById<LinearLayout>(Resource.Id.reasonLayout);
                Button reasonButton = view.FindViewById<Button>(Resource.Id.reasonButton);
                int reasonId = 0;

                // The no-delivery reason row needs all four: per-line reasons enabled, a delivery,
                // an existing detail, and at least one reason of that type.
                var nodeliveryList = DrameTia.Reason.GetReasonsByType(DrameTia.ReasonType.No_Delivery);
                if (DrameTia.Config.DeliveryReasonInLine && Projection.IsDelivery
                    && line.OrderDetail != null && nodeliveryList.Count > 0)
                {
                    reasonLayout.Visibility = ViewStates.Visible;
                    reasonButton.Click += SelectNoDeliveryReason;
                    reasonId = line.OrderDetail.ReasonId;
                    var r = DrameTia.Reason.Find(reasonId);
                    if (r != null)
                        reasonButton.Text = r.Description;
                }
                // The Tag always holds a boxed int, 0 when no reason applies, so the save
                // handler's cast does not fail.
                reasonButton.Tag = reasonId;

                edit1.SetSelectAllOnFocus(true);
                edit1.RequestFocus();

                alert.SetView(view);
                alert.SetPositiveButton(Resource.String.save, (sender1, e1) =>
                {
                    // An empty quantity field saves as 0.
                    float qty = 0;

                    if (edit1.Text.Length > 0)
                    {
                        // Parsing uses the current culture, the same culture used to prefill the
                        // field.
                        if (!Single.TryParse(edit1.Text, out qty))
                        {
                            activity.DisplayDialog(activity.GetString(Resource.String.error), activity.GetString(Resource.String.invalid_quantity));
                            return;
                        }

                        // Rounds to the configured number of decimals, for example 1.236 with
                        // Round = 2 becomes 1.24; Math.Round's default rounds midpoints to even.
                        qty = Convert.ToSingle(Math.Round((double)qty, DrameTia.Config.Round));
                    }

                    if (DrameTia.Config.DeliveryReasonInLine && Projection.IsDelivery
                        && line.OrderDetail != null)
                    {
                        // Reads the reason from the button's Tag, so a value stored there while
                        // the dialog was open is used.
                        reasonId = (int)reasonButton.Tag;
                        // A quantity that differs from the ordered amount with no reason chosen
                        // aborts the save. The callback passed to DisplayDialog reopens this
                        // dialog from the line's current values, so the typed quantity is not
                        // kept.
                        if (line.OrderDetail.Ordered != qty && reasonId == 0 && nodeliveryList.Count > 0)
                        {
                            activity.DisplayDialog(activity.GetString(Resource.String.warning), activity.GetString(Resource.String.doYouWish2SelectDNDReason), (b, c) =>
                            {
                                this.NextDelQtyHandler_Click(sender, e);
                            });
                            return;
                        }

                        // Matching the ordered quantity clears any reason, since nothing was
                        // withheld.
                        if (line.OrderDetail.Ordered == qty)
                            line.OrderDetail.ReasonId = 0;
                        else
                            line.OrderDetail.ReasonId = reasonId;
                    }

                    // edit2 is always null here; the remaining arguments are the dialog's
                    // controls, some of which may be null.
                    NextDelQtyHandler(qty, edit2, edit3, edit4, freeItem, uomSpinner);
                });
                alert.SetNegativeButton(Resource.String.cancel, (sender1, e1) =>
                {

                });
                alert.SetCancelable(false);
                var dialog = alert.Create();
                dialog.Show();
                dialog.Window.SetSoftInputMode(SoftInput.AdjustPan);
            }

            /// <summary>
            /// Applies a confirmed edit: derives the price, lets DrameTia.UtilAdd.Add produce the
            /// resulting line values, then writes them into the line and its detail and saves
            /// Projection.
            /// </summary>
            protected void NextDelQtyHandler(float qty, object edit2, EditText edit3, EditText edit4, CheckBox checkBox, Spinner spinner)
            {
                // The line comes from the comment field's Tag, which NextDelQtyHandler_Click
                // always sets.
                var line = edit3.Tag as DrameTia.OdLine;

                double price = line.Price;

                DrameTia.UnitOfMeasure unit = null;
                string time = string.Empty;
                string comments = edit3.Text;

                // isFree is false when the free-item checkbox was never shown.
                bool isFree = checkBox != null && checkBox.Checked;

                if (spinner != null && !String.IsNullOrEmpty(line.Product.UoMFamily))
                {
                    var selectedUnit = spinner.SelectedItem.ToString();
                    // First throws when no unit in the family has the selected name.
                    unit = DrameTia.UnitOfMeasure.List.First(x => x.Name == selectedUnit && x.FamilyId == line.Product.UoMFamily);
                }

                // A parseable price field takes precedence over the free-item flag; isFree forces
                // 0 only when there is no field or its text does not parse.
                if (edit4 != null && double.TryParse(edit4.Text, out price))
                {
                    price = Convert.ToDouble(edit4.Text);
                }
                else if (isFree)
                {
                    price = 0;
                }
                else
                {
                    // For an ordered detail, the expected price is divided by the original unit's
                    // conversion and then multiplied by the selected unit's conversion. For
                    // example, 24 with original Conversion 12 gives 2, and a selected unit with
                    // Conversion 6 gives 12.
                    if (line.OrderDetail != null && line.OrderDetail.Ordered > 0)
                    {
                        price = line.OrderDetail.ExpectedPrice;
                        if (line.OrderDetail.OriginalUoM != null)
                        {
                            price /= line.OrderDetail.OriginalUoM.Conversion;
                        }
                    }
                    else
                    {
                        price = DrameTia.Product.GetPriceForProduct(line.Product, Projection, line.IsCredit, line.Damaged, true);
                    }

                    if (unit != null)
                        price *= unit.Conversion;
                }

                DateTime lotExp = DateTime.MinValue;

                // Add returns null to stop the edit, and then neither the line nor the inventory
                // is touched.
                var l = DrameTia.UtilAdd.Add(activity, Projection, line, qty, price, unit, time, lotExp, comments, isFree, line.Damaged, activity._isVendor, Projection.IsDelivery);
                if (l == null)
                    return;

                // The inventory call with 1 runs on the detail's values before they are
                // overwritten.
                if (line.OrderDetail != null)
                {
                    Projection.UpdateInventory(line.OrderDetail, 1);
                }

                // create if not already created
                if (line.OrderDetail == null)
                {
                    // A missing detail is created at quantity 0 with the line's price, expected
                    // price and credit flags, so the copy below has a target.
                    line.OrderDetail = new DrameTia.OrderDetail(line.Product, 0.0f, Projection)
                    {
                        Price = line.Price,
                        ExpectedPrice = line.ExpectedPrice,
                        IsCredit = line.IsCredit,
                        Damaged = line.Damaged
                    };
                    Projection.AddDetail(line.OrderDetail);
                }

                // Each value from Add is written to both the line and its detail so they stay in
                // step; FreeItem goes only on the line.
                line.Qty = line.OrderDetail.Qty = l.Qty;
                line.Price = line.OrderDetail.Price = l.Price;
                line.Lot = line.OrderDetail.Lot = l.Lot;
                line.UoM = line.OrderDetail.UnitOfMeasure = l.UoM;
                line.Comments = line.OrderDetail.Comments = l.Comments;
                line.FreeItem = l.FreeItem;
                line.Discount = line.OrderDetail.Discount = l.Discount;
                line.DiscountType = line.OrderDetail.DiscountType = l.DiscountType;
                line.LotExp = line.OrderDetail.LotExpiration = l.LotExp;
                
                double p = 0;
                // The price counts as special only when the new price exactly equals the client's
                // special price for that unit.
                if (DrameTia.Offer.ProductHasSpecialPriceForClient(l.Product, Projection.Client, out p, l.UoM))
                {
                    line.OrderDetail.FromOfferPrice = line.IsPriceFromSpecial = l.Price == p;
                }
                else
                {
                    line.OrderDetail.FromOfferPrice = line.IsPriceFromSpecial = false;
                }

                if (!line.OrderDetail.FromOfferPrice)
                {
                    // When the price is not the offer price, the generated text "Offer:Buy at
                    // <price as currency>." is removed from the comments, for example "Offer:Buy
                    // at $3.50." when p is 3.5 in a US culture.
                    var comm = string.Format("Offer:Buy at {0}.", p.ToString("C"));

                    line.OrderDetail.Comments = line.Comments = line.OrderDetail.Comments.Replace(comm, "");
                }

                // The call with -1 runs on the updated values, pairing with the earlier call; a
                // newly created detail gets only this one.
                Projection.UpdateInventory(line.OrderDetail, -1);

                bool change = Projection.RecalculateDiscounts();

                // The result of AddUpdateRelatedProjetion decides the UI refresh, which runs here
                // before Projection is saved.
                activity.UpdateUi(AddUpdateRelatedProjetion(line));

                Projection.Save();
                activity.SetViewToCurrentProduct(Source, line.Product);
            }
        }
    }

}
