/*
 * Builds and shows a modal dialog for editing one line of a previously ordered template: quantity
 * or weight, lot and expiration, comment, price, unit of measure, free-item and last-sold-price
 * checkboxes, a discount link and a no-delivery or credit reason. Each widget is set up from
 * Config flags and the line's current state, and several get a Tag object (T1, T2, the item, a
 * reason id) that click handlers later read back. On OK the quantity is parsed and checked. Zero
 * deletes the line, a missing reason reopens the dialog, and otherwise the widgets go to
 * SaveLineFromDialog. The reason pickers write the chosen id into the reason button's Tag, which
 * the OK handler reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Text;
using Android.Views;
using Android.Widget;
using ElmetroMigration;

using Android.Support.V7.App;
using Android.Support.V7.Widget;
using AlertDialog = Android.App.AlertDialog;
using System.Globalization;
using DrameTia;
using ServiceIOS.Services;

namespace CalbeRix {
	public partial class PreviouslyOrderedTemplateActivity : TemplateActivity {
		partial class ListAdapter : ElmeTroTemplateAdapter {
			/// <summary>
			/// Also called from the warning callbacks in the OK handler; each call inflates a fresh
			/// view from l.Line, so a reopened dialog shows the stored values, not what was typed
			/// before.
			/// </summary>
			void RestOfTheAddDialog(T l) {
				var builder = new AlertDialog.Builder(activity);
				builder.SetTitle(l.Line.Product.Name);

				LayoutInflater inflater = LayoutInflater.From(activity);
				View viewInflated = inflater.Inflate(Resource.Layout.templateitemadddialog, null);

				EditText qtyEntry = viewInflated.FindViewById<EditText>(Resource.Id.qtyEntry);
				// Decimals are allowed by default and narrowed to whole numbers for presale orders
				// when Config forbids decimal quantities.
				qtyEntry.InputType = InputTypes.ClassNumber | InputTypes.NumberFlagDecimal;
				if (Order.AsPresale && Config.DontAllowDecimalsInQty) {
					qtyEntry.InputType = InputTypes.ClassNumber;
				}

				// Applies to undamaged credit lines under this customization. If Package parses to
				// more than 1, decimals are allowed again and the detail's price and expected
				// price are reset to a recalculated price rounded to Config.Round. For example,
				// Package "12" gives 12 and the branch runs, while an unparsable Package leaves
				// caseQty at 0 and skips it. This runs whenever the dialog opens, even if it is
				// later cancelled.
				if (Config.CaribCustomization && l.Line.IsCredit && !l.Line.Damaged) {
					float caseQty = 0;
					float.TryParse(l.Line.Product.Package, out caseQty);
					if (caseQty > 1) {
						qtyEntry.InputType = InputTypes.ClassNumber | InputTypes.NumberFlagDecimal;

						if (l.Line.OrderDetail != null) {
							double priceForCreditNewPrice = 0;
							priceForCreditNewPrice = Math.Round(Product.GetPriceForProduct(l.Line.Product, Order.Client, false, true), Config.Round);
							l.Line.OrderDetail.ExpectedPrice = (l.Line.OrderDetail.Price = priceForCreditNewPrice);
						}
					}
				}

				qtyEntry.Tag = l;
				// Formatted with the current culture, which matches the culture float.TryParse
				// uses in the OK handler.
				qtyEntry.Text = l.Line.Qty.ToString(CultureInfo.CurrentCulture);

				// A line with no quantity is prefilled with 1, except a delivery line with an
				// ordered amount under per-line delivery reasons. There it stays 0 so a zero
				// delivery can be recorded. This is the same condition the OK handler uses before
				// deleting.
				if (l.Line.Qty == 0) {
					if (!Config.DeliveryReasonInLine || !activity.isDelivery || l.Line.OrderDetail == null || l.Line.OrderDetail.Ordered <= 0) {
						qtyEntry.Text = "1";
					}
				}

				TextView title = viewInflated.FindViewById<TextView>(Resource.Id.title);
				// For products sold by weight outside presale, the box is relabelled and shows the
				// line's Weight instead of Qty.
				if (!Order.AsPresale && l.Line.Product.SoldByWeight) {
					title.Text = activity.GetString(Resource.String.wightsecondformat);
					qtyEntry.Text = l.Line.Weight.ToString();
				}

				LinearLayout lotLayout = viewInflated.FindViewById<LinearLayout>(Resource.Id.lotLayout);
				LinearLayout productLot = viewInflated.FindViewById<LinearLayout>(Resource.Id.productLot);

				// Holds a Button when the product uses lots, an EditText when the lot is only a
				// reference, or null when no lot is shown. DeleteLine and SaveLineFromDialog
				// receive it in this untyped form.
				Java.Lang.Object lotEntry = null;
				Button expEntry = null;

				if (!activity.order.AsPresale) {
					if (!l.Line.Damaged) {
						if (l.Line.Product.UseLot || l.Line.Product.UseLotAsReference) {
							// UseLot takes precedence when both lot flags are set; the lot is
							// picked through a button handled by ProductLotButton_Click.
							if (l.Line.Product.UseLot) {
								lotLayout.Visibility = ViewStates.Gone;
								productLot.Visibility = ViewStates.Visible;
								lotEntry = viewInflated.FindViewById<Button>(Resource.Id.productLotBtn);
								(lotEntry as Button).Text = l.Line.Lot;

								LinearLayout lotLayout2 = viewInflated.FindViewById<LinearLayout>(Resource.Id.lotLayout2);

								if (Config.UseLotExpiration) {
									lotLayout2.Visibility = ViewStates.Visible;
									expEntry = viewInflated.FindViewById<Button>(Resource.Id.productLotBtn3);

									// DateTime.MinValue means no expiration and is shown as a
									// blank button. The Tag keeps the raw Ticks.
									DateTime lotExp = l.Line.LotExp;
									expEntry.Text = lotExp != DateTime.MinValue ? lotExp.ToShortDateString() : "";
									expEntry.Tag = lotExp.Ticks;
								} else {
									lotLayout2.Visibility = ViewStates.Gone;
								}

								(lotEntry as Button).Tag = new T2 { Line = l.Line, LotButton = lotEntry as Button, Expiration = expEntry };
								(lotEntry as Button).Click += ProductLotButton_Click;
							} else {
								lotLayout.Visibility = l.Line.Product.UseLotAsReference ? ViewStates.Visible : ViewStates.Gone;

								// The reference lot is typed freely and selected entirely on focus
								// for quick overwrite.
								lotEntry = viewInflated.FindViewById<EditText>(Resource.Id.lotEntry);
								(lotEntry as EditText).SetSelectAllOnFocus(true);
								(lotEntry as EditText).Text = l.Line.Lot;
								// An empty lot falls back to the product's "DEFAULT_LOT" extra
								// property, but only when that entry exists and has a non-empty
								// value.
								if (string.IsNullOrEmpty(l.Line.Lot)) {
									var dict = l.Line.Product.ExtraProperties.FirstOrDefault(x => x.Item1 == "DEFAULT_LOT");
									if (dict != null && !String.IsNullOrEmpty(dict.Item2))
										(lotEntry as EditText).Text = dict.Item2;
								}
							}

						} else {
							lotLayout.Visibility = ViewStates.Gone;
							productLot.Visibility = ViewStates.Gone;
						}
					} else {
						lotLayout.Visibility = ViewStates.Gone;
						productLot.Visibility = ViewStates.Gone;
					}
				} else {
					lotLayout.Visibility = ViewStates.Gone;
					productLot.Visibility = ViewStates.Gone;
				}

				EditText commentEntry = viewInflated.FindViewById<EditText>(Resource.Id.commentEntry);

				// With HideItemComment, the comment is hidden only for Order and Credit types.
				// Invisible keeps its space in the layout. Every other case sets the comment up
				// the same way as when the flag is off.
				if (Config.HideItemComment) {
					if (activity.order.OrderType == OrderType.Order || activity.order.OrderType == OrderType.Credit) {
						commentEntry.Visibility = ViewStates.Invisible;
					} else {
						commentEntry.InputType = InputTypes.ClassText;
						qtyEntry.SetSelectAllOnFocus(true);
						commentEntry.Text = l.Line.Comments;

						if (String.IsNullOrEmpty(commentEntry.Text))
							commentEntry.Hint = activity.GetString(Resource.String.comment);
					}
				} else {
					commentEntry.InputType = InputTypes.ClassText;
					qtyEntry.SetSelectAllOnFocus(true);
					commentEntry.Text = l.Line.Comments;

					if (String.IsNullOrEmpty(commentEntry.Text))
						commentEntry.Hint = activity.GetString(Resource.String.comment);
				}

				// Tagged with the item so DeleteLine or SaveLineFromDialog can recover the line
				// from the widget.
				commentEntry.Tag = l;

				LinearLayout priceLayout = viewInflated.FindViewById<LinearLayout>(Resource.Id.priceLayout);
				EditText priceEntry = null;

				// The price row is shown when Config allows a price change for this order, product
				// and credit state, or for vendors. Otherwise priceEntry stays null, which later
				// code checks for.
				bool changePrice = Config.CanChangePrice(activity.order, l.Line.Product, l.Line.IsCredit);
				if (changePrice || activity.isVendor) {
					priceEntry = viewInflated.FindViewById<EditText>(Resource.Id.priceEntry);
					priceEntry.InputType = InputTypes.ClassNumber | InputTypes.NumberFlagDecimal;
					priceEntry.SetSelectAllOnFocus(true);
					priceEntry.Text = l.Line.Price.ToString();
				} else {
					priceLayout.Visibility = ViewStates.Gone;
				}

				LinearLayout uomLayout = viewInflated.FindViewById<LinearLayout>(Resource.Id.uomLayout);
				Spinner uomSpinner = null;

				// A UoM spinner is offered only for products not sold by weight, with a UoM family
				// and no offer. Spinner positions match uomList indexes because the adapter is
				// built from that list in the same order.
				if (!l.Line.Product.SoldByWeight && !String.IsNullOrEmpty(l.Line.Product.UoMFamily) && l.Line.Offer == null) {
					var uomList = UnitOfMeasure.List.Where(x => x.FamilyId == l.Line.Product.UoMFamily).ToList();

					if (uomList.Count > 0) {
						uomSpinner = viewInflated.FindViewById<Spinner>(Resource.Id.uomSpinner);
						uomSpinner.Tag = new T1 { Line = l.Line, UpdatePrice = false, PriceET = priceEntry };
						var adapter = new ArrayAdapter<string>(activity, Android.Resource.Layout.SimpleSpinnerItem, uomList.Select(x => x.Name).ToArray());
						adapter.SetDropDownViewResource(Android.Resource.Layout.SimpleSpinnerDropDownItem);
						uomSpinner.Adapter = adapter;
						// Selection order: the line's own UoM, else the base unit for credits,
						// else the family's default unit. When no match is found, the spinner
						// stays on its first entry.
						if (l.Line.UoM != null) {
							int spinnerPosition = uomList.FindIndex(x => x.Id == l.Line.UoM.Id);
							if (spinnerPosition != -1) {
								uomSpinner.SetSelection(spinnerPosition);
							}
						} else if (activity.order.OrderType == OrderType.Credit || l.Line.IsCredit) {
							var defaultPosition = uomList.FindIndex(x => x.IsBase);
							if (defaultPosition != -1) {
								uomSpinner.SetSelection(defaultPosition);
							}
						} else {
							var defaultPosition = uomList.FindIndex(x => x.IsDefault);
							if (defaultPosition != -1) {
								uomSpinner.SetSelection(defaultPosition);
							}
						}

						// The handler is attached only after the initial selection has been set.
						uomSpinner.ItemSelected += UoM_ItemSelected;

						// The spinner is editable only when changing UoM is allowed and products
						// are not listed per UoM.
						uomSpinner.Enabled = Config.CanChangeUoM && !Config.ShowProductsPerUoM;
					} else {
						uomLayout.Visibility = ViewStates.Gone;
					}
				} else {
					uomLayout.Visibility = ViewStates.Gone;
				}

				// The checkbox with id useLastSoldPrice is held in freeItemCb, while the free-item
				// box is freeItem. Each box's T1 gets the other as PriceCB so the handlers can
				// uncheck it.
				var freeItemCb = viewInflated.FindViewById<CheckBox>(Resource.Id.useLastSoldPrice);
				CheckBox freeItem = null;

				// Free items apply only to Order type with AllowFreeItems and no offer. A hidden
				// price row is made visible, with its freeItemLayout part hidden.
				if (activity.order.OrderType == OrderType.Order && Config.AllowFreeItems && l.Line.Offer == null) {
					LinearLayout freeItemLayout = viewInflated.FindViewById<LinearLayout>(Resource.Id.freeItemLayout);
					if (priceLayout.Visibility == ViewStates.Gone) {
						priceLayout.Visibility = ViewStates.Visible;
						freeItemLayout.Visibility = ViewStates.Gone;
					}

					freeItem = viewInflated.FindViewById<CheckBox>(Resource.Id.freeItem);
					freeItem.Visibility = ViewStates.Visible;
					freeItem.Checked = l.Line.FreeItem;

					if (priceEntry != null) {
						priceEntry.Enabled = !freeItem.Checked;
						freeItem.Tag = new T1 { PriceCB = freeItemCb, PriceET = priceEntry, Line = l.Line, UoM = uomSpinner };
						freeItem.Click += FreeItemClicked;
					} else {
						// With no price box in the dialog, a detached EditText gives
						// FreeItemClicked a non-null target that is never displayed.
						freeItem.Tag = new T1 { PriceCB = freeItemCb, PriceET = new EditText(activity), Line = l.Line, UoM = uomSpinner };
						freeItem.Click += FreeItemClicked;
					}
				}


				// Last-sold price is offered when UseLSP is on, there is no offer and a last
				// invoice exists. It starts checked when the current price exactly equals
				// PreviousOrderedPrice.
				if (Config.UseLSP && l.Line.Offer == null && l.Line.LastInvoiceDetail != null) {
					LinearLayout freeItemLayout = viewInflated.FindViewById<LinearLayout>(Resource.Id.freeItemLayout);
					if (priceLayout.Visibility == ViewStates.Gone) {
						priceLayout.Visibility = ViewStates.Visible;
						freeItemLayout.Visibility = ViewStates.Gone;
					}

					freeItemCb.Visibility = ViewStates.Visible;
					freeItemCb.Checked = l.Line.Price == l.Line.PreviousOrderedPrice;

					if (priceEntry != null) {
						priceEntry.Enabled = !freeItemCb.Checked;
						freeItemCb.Tag = new T1 { PriceCB = freeItem, PriceET = priceEntry, Line = l.Line, UoM = uomSpinner };
						freeItemCb.Click += UseLastSoldPriceClicked;
					} else {
						freeItemCb.Tag = new T1 { PriceCB = freeItem, PriceET = new EditText(activity), Line = l.Line, UoM = uomSpinner };
						freeItemCb.Click += UseLastSoldPriceClicked;
					}
				}

				TextView discountTV = viewInflated.FindViewById<TextView>(Resource.Id.discountTV);

				// Hidden here, but the next block shows it again for clients that use per-line
				// discounts.
				if (Config.HidePriceInTransaction) {
					discountTV.Visibility = ViewStates.Gone;
				}

				if (activity.order.Client.UseDiscountPerLine) {
					if (activity.order.OrderType == OrderType.Order || activity.order.OrderType == OrderType.Credit || activity.order.OrderType == OrderType.Return) {
						discountTV.Visibility = ViewStates.Visible;
						discountTV.Tag = l.Line;

						if (l.Line.OrderDetail != null) {
							// With an order detail, the amount comes from CalculateDiscount as
							// currency. Otherwise the line's own discount is used. For example, a
							// Discount of 10 shows "10%" for Percent type and a currency string
							// for any other type.
							discountTV.Text = String.Format(activity.GetString(Resource.String.discountprice), CalculateDiscount(l.Line.OrderDetail).ToString("C"));
						} else {
							var discountStr = l.Line.Discount.ToString("C");
							if (l.Line.Discount > 0 && l.Line.DiscountType == DiscountType.Percent) {
								discountStr = l.Line.Discount.ToString() + "%";
							}
							discountTV.Text = String.Format(activity.GetString(Resource.String.discountprice), discountStr);
						}

						discountTV.PaintFlags = Android.Graphics.PaintFlags.UnderlineText;
						discountTV.Click += DiscountLink_Click;
					}
				}

				LinearLayout noDeliveryReasonLayout = viewInflated.FindViewById<LinearLayout>(Resource.Id.noDeliveryReasonLayout);
				Button noDeliveryReason = viewInflated.FindViewById<Button>(Resource.Id.noDeliveryReason);
				// A reasonId of 0 means no reason. reasonsList stays empty when no reason mode
				// applies, and the OK handler tests its Count.
				int reasonId = 0;
				List<Reason>
										reasonsList = new List<Reason>();
				// Delivery mode shows the stored reason and keeps the picker clickable so it can
				// be changed.
				if (Config.DeliveryReasonInLine && activity.isDelivery && l.Line.OrderDetail != null) {
					reasonsList = Reason.GetReasonsByType(ReasonType.No_Delivery);
					if (reasonsList.Count > 0) {
						noDeliveryReasonLayout.Visibility = ViewStates.Visible;
						noDeliveryReason.Click += SelectNoDeliveryReason;
						reasonId = l.Line.OrderDetail.ReasonId;
						var reasonSelected = Reason.Find(reasonId);
						if (reasonSelected != null) {
							noDeliveryReason.Text = reasonSelected.Description;
						}
					}
				} else if (Config.CreditReasonInLine && l.Line.IsCredit) {
					reasonsList = Reason.GetReasonsByType(l.Line.Damaged ? ReasonType.CreditDamage : ReasonType.CreditNotSalable);
					if (reasonsList.Count > 0 && l.Line.OrderDetail != null) {
						reasonId = l.Line.OrderDetail.ReasonId;
						var reasonSelected = Reason.Find(reasonId);
						if (reasonSelected != null) {
							noDeliveryReasonLayout.Visibility = ViewStates.Visible;
							noDeliveryReason.Text = reasonSelected.Description;
							noDeliveryReason.Enabled = false;
						}
					}
					if (reasonsList.Count > 0 && reasonId == 0) {
						noDeliveryReasonLayout.Visibility = ViewStates.Visible;
						noDeliveryReason.Click += (s, e) => SelectReasonFromList(noDeliveryReason, reasonsList);
					}
				}

				// The Tag carries the current reason id. Both pickers overwrite it on OK, and the
				// OK handler casts it back to int.
				noDeliveryReason.Tag = reasonId;

				qtyEntry.SetSelectAllOnFocus(true);
				qtyEntry.RequestFocus();

				builder.SetView(viewInflated);

				builder.SetPositiveButton(activity.GetString(Resource.String.ok), (sender1, e1) => {
					float qty = 0;
					// Empty text leaves qty at 0 and leads to the delete path. The builder's OK
					// button has already dismissed the dialog, so after the parse error the user
					// must reopen it.
					if (qtyEntry.Text.Length > 0) {
						if (!float.TryParse(qtyEntry.Text, out qty)) {
							// error
							activity.DisplayDialog(activity.GetString(Resource.String.attention), activity.GetString(Resource.String.wrongvalue));
							return;
						} else {
							// Rounded to Config.Round places; for example, 2.456 with Round 2
							// becomes 2.46.
							qty = Convert.ToSingle(Math.Round(qty, Config.Round));
						}
					}

					// Zero deletes the line and stops, unless per-line delivery reasons apply to
					// an ordered line; then zero continues and is treated as a variance.
					if (qty == 0) {
						if (!Config.DeliveryReasonInLine || !activity.isDelivery || l.Line.OrderDetail == null || l.Line.OrderDetail.Ordered <= 0) {
							DeleteLine(qtyEntry, lotEntry, commentEntry, priceEntry, freeItem);
							return;
						}
					}

					// For credit kit lines, a quantity the kit rule rejects is refused with a
					// message naming the kit product's code.
					if (Config.OnlyKitInCredit && l.Line.OrderDetail != null && l.Line.OrderDetail.IsCredit) {
						if (!l.Line.Product.AllowChangeProductKitQty(activity.order, qty)) {
							var productKit = l.Line.Product.GetProductFromKit(activity.order);
							activity.DisplayDialog(activity.GetString(Resource.String.attention), string.Format(activity.GetString(Resource.String.youcannotchangeqtykit), productKit.Code));

							return;
						}
					}

					// For a delivery, a quantity different from Ordered needs a reason; without
					// one, a warning is shown and its callback rebuilds the dialog. For example,
					// Ordered 5 and qty 3 with no reason warns, while qty 5 clears ReasonId even
					// if a reason was picked.
					if (Config.DeliveryReasonInLine && activity.isDelivery && l.Line.OrderDetail != null && reasonsList.Count > 0) {
						reasonId = (int)noDeliveryReason.Tag;
						if (l.Line.OrderDetail.Ordered != qty && reasonId == 0) {
							//selected different.. need to assign reason
							activity.DisplayDialog(activity.GetString(Resource.String.Warning), activity.GetString(Resource.String.varianceinordereddelivered), (b, c) => {
								RestOfTheAddDialog(l);
							});

							return;
						} else {
							if (l.Line.OrderDetail.Ordered == qty) {
								l.Line.OrderDetail.ReasonId = 0;
							} else {
								l.Line.OrderDetail.ReasonId = reasonId;
							}
						}
					} else if (Config.CreditReasonInLine && l.Line.IsCredit && reasonsList.Count > 0) {
						reasonId = (int)noDeliveryReason.Tag;
						if (qty > 0 && reasonId == 0) {
							//selected different.. need to assign reason
							activity.DisplayDialog(activity.GetString(Resource.String.Warning), activity.GetString(Resource.String.varianceinordereddelivered), (b, c) => {
								RestOfTheAddDialog(l);
							});

							return;
						}
					}

					SaveLineFromDialog(qty, lotEntry, commentEntry, priceEntry, freeItem, uomSpinner, reasonId, expEntry);
				});

				builder.SetNegativeButton(activity.GetString(Resource.String.cancel), (sender1, e1) => {
				});

				// Not cancelable, so the dialog closes only through OK or Cancel.
				builder.SetCancelable(false);

				// addDialog is shared across calls. A new dialog is created only when none is
				// showing, which prevents stacked dialogs, and the keyboard is forced open for the
				// quantity box.
				if (addDialog == null || (addDialog != null && !addDialog.IsShowing)) {
					addDialog = builder.Create();
					addDialog.Show();
					addDialog.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);
				}
			}

			/// <summary>
			/// Checking the box uses PreviousOrderedPrice, locks the price box and unchecks the
			/// free-item box. Unchecking restores Price if it is positive, else ExpectedPrice, and
			/// unlocks the price box. Any exception is logged, which can leave the price box partly
			/// updated.
			/// </summary>
			void UseLastSoldPriceClicked(object sender, EventArgs e) {
				try {
					var cb = sender as CheckBox;
					var tagg = cb.Tag as T1;

					double price = 0;
					if (cb.Checked) {
						price = tagg.Line.PreviousOrderedPrice;
						if (tagg.PriceET != null) {
							tagg.PriceET.Enabled = false;
						}

						if (tagg.PriceCB != null) {
							tagg.PriceCB.Checked = false;
						}
					} else {
						price = tagg.Line.Price > 0 ? tagg.Line.Price : tagg.Line.ExpectedPrice;

						if (tagg.PriceET != null) {
							tagg.PriceET.Enabled = true;
						}
					}

					if (tagg.UoM != null) {
						// Get the selected unit and factor
                        var selectedUnit = tagg.UoM.SelectedItem.ToString();
                        UnitOfMeasure uom = null;
						uom = UnitOfMeasure.List.First(x => x.Name == selectedUnit && x.FamilyId == tagg.Line.Product.UoMFamily);
						// The price is scaled by the selected unit's Conversion and rounded. When
						// unchecked, this uses ExpectedPrice even if Price was positive. For
						// example, 2.5 × 12 with Round 2 gives 30. First throws when no unit
						// matches, which lands in the catch.
						double newPrice = Math.Round((cb.Checked ? price : tagg.Line.ExpectedPrice) * uom.Conversion, Config.Round);

						if (tagg.PriceET != null) {
							tagg.PriceET.Text = newPrice.ToString();
						}
					} else {
						if (tagg.PriceET != null) {
							tagg.PriceET.Text = price.ToString();
						}
					}
				} catch (Exception ex) {
					Logger.CreateLog(ex);
				}
			}

			/// <summary>
			/// which starts at -1, so pressing OK without picking leaves the button unchanged. A
			/// pick writes the reason's Id to the button's Tag and its Description to the text.
			/// </summary>
			private void SelectReasonFromList(Button button, List<Reason> reasons) {
				var builder = new AlertDialog.Builder(activity);
				builder.SetTitle(activity.GetString(Resource.String.selectreason));
				int which = -1;
				builder.SetSingleChoiceItems(reasons.Select(x => x.Description).ToArray(), which, (s1, e1) => {
					which = e1.Which;
				});
				builder.SetPositiveButton(activity.GetString(Resource.String.ok), (s1, e1) => {
					if (which != -1) {
						button.Tag = reasons[which].Id;
						button.Text = reasons[which].Description;
					}
				});
				builder.SetNegativeButton(activity.GetString(Resource.String.cancel), (s1, e1) => {
				});
				builder.SetCancelable(true);
				builder.Create().Show();
			}

			/// <summary>
			/// The no-delivery reasons are fetched again at click time. The clicked button, the
			/// sender, receives the chosen Id in its Tag the same way.
			/// </summary>
			void SelectNoDeliveryReason(object sender, EventArgs e) {
				var reasons = Reason.GetReasonsByType(ReasonType.No_Delivery);
				var reasonsDescriptions = reasons.Select(x => x.Description).ToList();

				var builder = new AlertDialog.Builder(activity);
				builder.SetTitle(activity.GetString(Resource.String.selectreason));

				int which = -1;

				builder.SetSingleChoiceItems(reasonsDescriptions.ToArray(), which, (sender1, e1) => {
					which = e1.Which;
				});

				builder.SetPositiveButton(activity.GetString(Resource.String.ok), (sender1, e1) => {
					if (which != -1) {
						var button1 = sender as Button;
						button1.Tag = reasons[which].Id;
						button1.Text = reasons[which].Description;
					}
				});

				builder.SetNegativeButton(activity.GetString(Resource.String.cancel), (s1, e1) => {
				});

				builder.SetCancelable(true);

				var dialog = builder.Create();
				dialog.Show();
			}
		}
	}
}
