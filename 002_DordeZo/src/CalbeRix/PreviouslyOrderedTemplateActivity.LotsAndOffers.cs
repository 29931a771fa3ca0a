/*
 * Dialogs and offer logic for the rows of the previously-ordered list adapter: entering a new lot
 * with an optional expiration date, applying an offer to a row's order line, and confirming a
 * delivered line by the last four digits of its product's UPC. Each dialog keeps its working
 * values in its own views. The lot dialog passes the chosen date through the date button's Tag as
 * ticks. The OK handlers write their results into the row holders (T2, T) and into the activity's
 * order. ApplyOfferToLine changes and saves the order, repaints the row's on-hand, ordered and
 * initial-quantity views, and refreshes the whole list only when an offer was applied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Net;
using Android.OS;
using Android.Support.V4.Widget;
using Android.Text;
using Android.Views;
using Android.Widget;
using DrameTia;
using Orientation = Android.Widget.Orientation;

namespace CalbeRix
{
	public partial class PreviouslyOrderedTemplateActivity : TemplateActivity
	{
		partial class ListAdapter : ElmeTroTemplateAdapter
		{


			/// <summary>
			/// Shows a dialog asking for a lot number and, where Config.UseLotExpiration is on, an
			/// expiration date. On OK the lot goes into t2.LotButton and the date into
			/// t2.Expiration. Nothing is added to the order here: the row holder only receives the
			/// text and the ticks, and availableLots is only read, to refuse a lot number already
			/// in it.
			/// </summary>
			void AddNewLot(Product product, List<TruckInventory> availableLots, T2 t2)
			{
				AlertDialog.Builder builder = new AlertDialog.Builder(activity);
				builder.SetTitle(product.Name);
				LayoutInflater inflater = LayoutInflater.From(activity);
				View view = inflater.Inflate(Resource.Layout.add_lot_number, null);
				EditText edit1 = view.FindViewById<EditText>(Resource.Id.lotNumberEdit);
				edit1.SetSelectAllOnFocus(true);

				Button datePicker = view.FindViewById<Button>(Resource.Id.orderDate);
				// MinValue ticks mean no date has been chosen yet; the OK handler reads this Tag
				// back and, when expiration is required, refuses to go on while it still holds
				// that value.
				datePicker.Tag = DateTime.MinValue.Ticks;
				// DatePicker_Click writes the picked date into this button's Tag, which is how the
				// date reaches the OK handler below.
				datePicker.Click += DatePicker_Click;
				var expirationRow = view.FindViewById<LinearLayout>(Resource.Id.expirationRow);
				// The row is hidden rather than removed, so the date button still exists and its
				// Tag stays at MinValue when expiration is off.
				expirationRow.Visibility = DrameTia.Config.UseLotExpiration ? ViewStates.Visible : ViewStates.Gone;

				edit1.RequestFocus();
				builder.SetView(view);
				builder.SetPositiveButton(activity.GetString(Resource.String.Ok), (sender1, e1) =>
				{
					// The builder's buttons close the dialog when they are pressed, so each early
					// return below leaves only the error dialog, and the typed lot is not kept.
					if (string.IsNullOrEmpty(edit1.Text))
					{
						activity.DisplayDialog(activity.GetString(Resource.String.error), activity.GetString(Resource.String.lotEmptyError));
						return;
					}

					// The duplicate check compares the text as typed; the lot written to the row
					// is the lowercased text from the next step.
					var lotAvailable = availableLots.FirstOrDefault(x => x.Lot == edit1.Text);
					if (lotAvailable != null)
					{
						activity.DisplayDialog(activity.GetString(Resource.String.error), activity.GetString(Resource.String.lotAlreadyTaken));
						return;
					}

					var lot = edit1.Text.ToLowerInvariant();
					// Converts the ticks back to a date; with UseLotExpiration off and no date
					// picked this is DateTime.MinValue, and it is still written to t2.Expiration
					// below when that button exists.
					var expDate = new DateTime((long)datePicker.Tag);
					if (expDate == DateTime.MinValue && DrameTia.Config.UseLotExpiration)
					{
						activity.DisplayDialog(activity.GetString(Resource.String.error), "You must enter an expiration date");
						return;
					}

					t2.LotButton.Text = lot;
					// Expiration may be null on the row holder; in that case only the lot text is
					// set.
					if (t2.Expiration != null)
					{
						t2.Expiration.Text = expDate.ToShortDateString();
						t2.Expiration.Tag = expDate.Ticks;
					}

				});

				// Cancel only closes the dialog and leaves t2 unchanged.
				builder.SetNegativeButton(activity.GetString(Resource.String.Cancel), (sender1, e1) =>
				{
					return;
				});

				// Because the dialog is not cancelable, back or an outside tap cannot close it;
				// only OK or Cancel can.
				builder.SetCancelable(false);
				var alert = builder.Create();
				alert.Show();

				// Set after Show, once the dialog's window exists: the keyboard opens on the
				// focused lot field and the window resizes around it.
				alert.Window.SetSoftInputMode(SoftInput.StateVisible | SoftInput.AdjustResize);
			}
			/// <summary>
			/// Click handler of the expiration button. It opens the date picker at the date held in
			/// the button's Tag (DateTime.MinValue on first use). When a date is set, DateSet
			/// passes it as the sender, cast here to DateTime, and its short text and ticks are
			/// written back to the same button.
			/// </summary>
			void DatePicker_Click(object sender, EventArgs e)
			{
				Button button = sender as Button;
				DateTime dateSet = new DateTime((long)button.Tag);
				DatePickerDialogFragment frag = new DatePickerDialogFragment(activity, dateSet, DateTime.Now, activity.GetString(Resource.String.expDate) + ":");
				frag.DateSet += (sender1, e1) =>
				{
					DateTime d = (DateTime)sender1;
					button.Text = d.ToShortDateString();
					button.Tag = d.Ticks;
				};

				frag.Show(activity.FragmentManager, null);
			}

			/// <summary>
			/// Applies offer to the row's line for qty in unit uom, then repaints the row. QtyQty
			/// adds a free line priced 0 (FromOfferType 1). QtyQtyPrice adds the same free line at
			/// the offer's price (FromOfferType 4). QtyPrice reprices the line itself
			/// (FromOfferType 2). Each branch first checks the product's stock and, when it is
			/// short, returns before any change or repaint. Any other offer type changes nothing
			/// but still repaints the row.
			/// </summary>
			protected void ApplyOfferToLine(float qty, Offer offer, T index, UnitOfMeasure uom)
			{
				bool changedSomething = false;
				float quantity = qty;
				// Stock and the offer's minimums are compared in the base unit, so quantity is
				// scaled by the line's unit conversion, but only when the offer names a unit: 3
				// cases of 12 become 36.
				if (uom != null && offer.UnitOfMeasureId != 0)
					quantity *= uom.Conversion;

				if (offer.Type == OfferType.QtyQty)
				{
					float baseMinQty = offer.GetBaseMinQty();
					float baseFreeQty = offer.GetBaseFreeQty();

					// The cast truncates, so only whole multiples count. With a base minimum of 10
					// and a base free quantity of 1, 36 gives 3 multiples and 3 free units, while
					// 9 gives none.
					int multipleQty = (int)(quantity / baseMinQty);
					float freeQty = multipleQty * baseFreeQty;

					// The sold and free units must both be on hand, counted in base units: 36 + 3
					// = 39 in the example above.
					if (offer.Product.GetInventory(activity.order.AsPresale, true) < quantity + freeQty)
					{
						activity.DisplayDialog(activity.GetString(Resource.String.error), activity.GetString(Resource.String.notEnoughStock));
						return;
					}

					// Converts back to the line's unit for the free line: 3 free units against a
					// case of 12 become 0.25 cases.
					if (uom != null && offer.UnitOfMeasureId != 0)
						freeQty /= uom.Conversion;

					var price = Product.GetPriceForProduct(offer.Product, activity.order.Client, true, true);

					// The free line is built before the paid line so OfferDetFreeItem can be set
					// from its OrderDetailId; it is added to the order only after the paid line is
					// in place.
					var detailFree = new OrderDetail(offer.Product, freeQty, this.Order) { Price = 0, FromOffer = true, FromOfferType = 1, ExpectedPrice = 0, UnitOfMeasure = uom, IsCredit = index.Line.IsCredit, Damaged = index.Line.Damaged, Comments = string.Format(activity.GetString(Resource.String.fromOffer), offer.ToString()) };

					// A row without a line gets a new one at the client's regular price; an
					// existing line is edited in place instead.
					if (index.Line.OrderDetail == null)
					{
						index.Line.OrderDetail = new OrderDetail(offer.Product, qty, this.Order) { Price = price, FromOffer = true, FromOfferType = 1, UnitOfMeasure = uom, ExpectedPrice = price, IsCredit = index.Line.IsCredit, Damaged = index.Line.Damaged, Comments = string.Format(activity.GetString(Resource.String.fromOffer2), offer.ToString()) };
						index.Line.OrderDetail.OfferDetFreeItem = detailFree.OrderDetailId;
						activity.order.AddDetail(index.Line.OrderDetail);
					}
					else
					{
						// The call with 1 before the edit and the call with -1 after it work as a
						// pair: the inventory effect of the old quantity and unit is undone before
						// that of the new ones is applied. Skipping either call would leave the
						// inventory out of step with the line.
						activity.order.UpdateInventory(index.Line.OrderDetail, 1);
						index.Line.OrderDetail.Qty = qty;
						index.Line.OrderDetail.Price = price;
						index.Line.OrderDetail.FromOffer = true;
						index.Line.OrderDetail.FromOfferType = 1;
						index.Line.OrderDetail.UnitOfMeasure = uom;
						index.Line.OrderDetail.ExpectedPrice = price;
						index.Line.OrderDetail.Comments = string.Format(activity.GetString(Resource.String.fromOffer2), offer.ToString());
						index.Line.OrderDetail.OfferDetFreeItem = detailFree.OrderDetailId;
					}

					activity.order.AddDetail(detailFree);

					// Here the paid line and the free line both take their effect on the
					// inventory; for a new line this is its first such call. The order is saved
					// after both.
					activity.order.UpdateInventory(index.Line.OrderDetail, -1);
					activity.order.UpdateInventory(detailFree, -1);

					activity.order.Save();

					activity.Changed = true;
					changedSomething = true;
				}
				else if (offer.Type == OfferType.QtyPrice)
				{
					// Only the sold quantity is checked, because this offer type adds no free
					// units.
					if (offer.Product.GetInventory(activity.order.AsPresale, true) < quantity)
					{
						activity.DisplayDialog(activity.GetString(Resource.String.error), activity.GetString(Resource.String.notEnoughStock));
						return;
					}

					var offerPrice = offer.Price;
					// The offer's price is for the offer's own unit, so it is made per base unit
					// and then per the line's unit. An offer of 15 per case of 12 gives 1.25 each,
					// or 7.50 for a line in units of 6. With no matching unit the price is used as
					// it stands.
					var unitOfMeasure = UnitOfMeasure.List.FirstOrDefault(x => x.Id == offer.UnitOfMeasureId);

					if (unitOfMeasure != null)
					{
						offerPrice /= unitOfMeasure.Conversion;
						if (uom != null)
							offerPrice *= uom.Conversion;
					}

					if (index.Line.OrderDetail == null)
					{						
						index.Line.OrderDetail = new OrderDetail(offer.Product, qty, this.Order)
						{
							Price = offerPrice,
							UnitOfMeasure = uom,
							FromOffer = true,
							FromOfferType = 2,
							ExpectedPrice = offerPrice,
							IsCredit = index.Line.IsCredit,
							Damaged = index.Line.Damaged,
							Comments = activity.GetString(Resource.String.priceOf) + offer.ToString()
						};
						activity.order.AddDetail(index.Line.OrderDetail);
					}
					else
					{
						activity.order.UpdateInventory(index.Line.OrderDetail, 1);
						index.Line.OrderDetail.Qty = qty;
						index.Line.OrderDetail.Price = offerPrice;
						index.Line.OrderDetail.UnitOfMeasure = uom;
						index.Line.OrderDetail.FromOffer = true;
						index.Line.OrderDetail.FromOfferType = 2;
						index.Line.OrderDetail.ExpectedPrice = offerPrice;
						index.Line.OrderDetail.Comments = activity.GetString(Resource.String.priceOf) + offer.ToString();
					}

					// Applies the new values to the inventory, matching the call with 1 above for
					// an edited line.
					activity.order.UpdateInventory(index.Line.OrderDetail, -1);
					activity.order.Save();
					activity.Changed = true;
					changedSomething = true;
				}
				else if (offer.Type == OfferType.QtyQtyPrice)
				{
					// Uses the same free-quantity arithmetic and stock check as QtyQty; the
					// difference is the free line's price below.
					float baseMinQty = offer.GetBaseMinQty();
					float baseFreeQty = offer.GetBaseFreeQty();

					int multipleQty = (int)(quantity / baseMinQty);
					float freeQty = multipleQty * baseFreeQty;

					if (offer.Product.GetInventory(activity.order.AsPresale, true) < quantity + freeQty)
					{
						activity.DisplayDialog(activity.GetString(Resource.String.error), activity.GetString(Resource.String.notEnoughStock));
						return;
					}

					if (uom != null && offer.UnitOfMeasureId != 0)
						freeQty /= uom.Conversion;

					var price = Product.GetPriceForProduct(offer.Product, activity.order.Client, true, true);

					// Unlike QtyQty, the free units carry offer.Price, and the paid line keeps the
					// client's regular price.
					var detailFree = new OrderDetail(offer.Product, freeQty, this.Order) { Price = offer.Price, FromOffer = true, FromOfferType = 4, ExpectedPrice = offer.Price, UnitOfMeasure = uom, IsCredit = index.Line.IsCredit, Damaged = index.Line.Damaged, Comments = string.Format(activity.GetString(Resource.String.fromOffer), offer.ToString()) };

					if (index.Line.OrderDetail == null)
					{
						index.Line.OrderDetail = new OrderDetail(offer.Product, qty, this.Order) { Price = price, FromOffer = true, FromOfferType = 4, UnitOfMeasure = uom, ExpectedPrice = price, IsCredit = index.Line.IsCredit, Damaged = index.Line.Damaged, Comments = string.Format(activity.GetString(Resource.String.fromOffer2), offer.ToString()) };
						index.Line.OrderDetail.OfferDetFreeItem = detailFree.OrderDetailId;
						activity.order.AddDetail(index.Line.OrderDetail);
					}
					else
					{
						activity.order.UpdateInventory(index.Line.OrderDetail, 1);
						index.Line.OrderDetail.Qty = qty;
						index.Line.OrderDetail.Price = price;
						index.Line.OrderDetail.FromOffer = true;
						index.Line.OrderDetail.FromOfferType = 4;
						index.Line.OrderDetail.UnitOfMeasure = uom;
						index.Line.OrderDetail.ExpectedPrice = price;
						index.Line.OrderDetail.Comments = string.Format(activity.GetString(Resource.String.fromOffer2), offer.ToString());
						index.Line.OrderDetail.OfferDetFreeItem = detailFree.OrderDetailId;
					}

					activity.order.AddDetail(detailFree);

					activity.order.UpdateInventory(index.Line.OrderDetail, -1);
					activity.order.UpdateInventory(detailFree, -1);

					activity.order.Save();
					activity.Changed = true;
					changedSomething = true;
				}

				// The repaint of the row runs on every path that did not return on short stock,
				// including an offer type that none of the branches handle.
				index.OnHand.Text = activity.GetString(Resource.String.s) + GetCurrentInventory(index.Line).ToString(System.Globalization.CultureInfo.CurrentCulture);

				if (index.Line.OrderDetail != null)
				{
					// Products sold by weight show the line's weight instead of its quantity.
					if (index.Line.Product.SoldByWeight)
						index.Ordered.Text = index.Line.OrderDetail.Weight.ToString(System.Globalization.CultureInfo.CurrentCulture);
					else
						index.Ordered.Text = index.Line.OrderDetail.Qty.ToString(System.Globalization.CultureInfo.CurrentCulture);
				}
				else
				{
					// A "+" marks a row with nothing ordered yet.
					index.Ordered.Text = "+";
				}

				// Shown in red when the line's current inventory is zero or below, otherwise in
				// the regular blue.
				if (GetCurrentInventory(index.Line) <= 0)
				{
					index.OnHand.SetTextColor(Color.Red);
				}
				else
				{
					index.OnHand.SetTextColor(new Color(1, 124, 186));
				}

				if (index.Line.OrderDetail != null)
				{
					// Shown in red when the line was first ordered for more than it now holds,
					// except on presale orders.
					if (index.Line.OrderDetail.Ordered > index.Line.OrderDetail.Qty && !activity.order.AsPresale)
					{
						index.InitialQty.SetTextColor(Color.Red);
					}
					else
					{
						index.InitialQty.SetTextColor(new Color(1, 124, 186));
					}
				}

				// The options menu is invalidated on every path through here, even when nothing
				// changed.
				activity.InvalidateOptionsMenu();

				// The whole list is redrawn only after an offer was applied; otherwise only this
				// row's views have changed.
				if (changedSomething)
					activity.RefreshList(true);
			}


			/// <summary>
			/// Confirms a delivered line. The user either types the last four digits of the
			/// product's UPC or ticks the not-scanned box, which sets the line's quantity to 0
			/// after giving back its inventory. In both cases the line is marked
			/// DeliveryScanningChecked, the order is saved and the list refreshed.
			/// </summary>
			protected void VisitDetail(OrderDetail detail)
			{
				AlertDialog.Builder builder = new AlertDialog.Builder(activity);
				LinearLayout mainLayout = new LinearLayout(activity);
				mainLayout.Orientation = Orientation.Vertical;

				EditText edit1 = new EditText(activity);
				CheckBox check = new CheckBox(activity);
				TextView empty = new TextView(activity);
				builder.SetMessage("");
				builder.SetTitle(detail.Product.Name);
				edit1.InputType = InputTypes.ClassNumber;
				edit1.SetSelectAllOnFocus(true);

				edit1.Hint = activity.GetString(Resource.String.lastFourDigits);
				check.Text = activity.GetString(Resource.String.NotScanned);
				// A line already confirmed reopens with the box ticked, so pressing OK without
				// unticking it takes the not-scanned path again.
				if (detail.DeliveryScanningChecked)
					check.Checked = true;

				mainLayout.AddView(edit1);
				mainLayout.AddView(check);
				mainLayout.AddView(empty);

				builder.SetView(mainLayout);
				builder.SetPositiveButton(activity.GetString(Resource.String.Ok), (sender1, e1) =>
				{
					if (check.Checked)
					{
						// The call with 1 comes before Qty is zeroed, so the inventory is given
						// back for the line's old quantity.
						this.Order.UpdateInventory(detail, 1);
						detail.Qty = 0;
					}
					else
					{
						var text = edit1.Text;
						// Exactly four characters are required; three or five are refused.
						if (text.Length != 4)
						{
							activity.DisplayDialog(activity.GetString(Resource.String.error), activity.GetString(Resource.String.lastFourDigitsRequired));
							return;
						}

						// The entry is matched against the end of the UPC: a UPC ending in 0028
						// accepts "0028" and refuses "0082".
						if (!detail.Product.Upc.EndsWith(text))
						{
							activity.DisplayDialog(activity.GetString(Resource.String.error), activity.GetString(Resource.String.lastFourDigitsDoNotMatch));
							return;
						}
					}

					// Reached only by the not-scanned path or a matching entry; the early returns
					// above leave the line unconfirmed.
					detail.DeliveryScanningChecked = true;

					this.Order.Save();

					this.activity.RefreshList(true);
				});

				builder.SetNegativeButton(activity.GetString(Resource.String.Cancel), (sender1, e1) =>
				{
					return;
				});

				builder.SetCancelable(false);
				var alert = builder.Create();
				alert.Show();

				alert.Window.SetSoftInputMode(SoftInput.StateVisible | SoftInput.AdjustResize);

			}
			/// <summary>
			/// Row holder read by ApplyOfferToLine: Line is the row's data, and OnHand, Ordered and
			/// InitialQty are the views it repaints. Deriving from Java.Lang.Object lets it be
			/// stored in an Android view's Tag.
			/// </summary>
			protected class T : Java.Lang.Object
			{
				public TextView PriceLabel { get; set; }
				public OdLine Line { get; set; }
				public TextView OnHand { get; set; }
				public TextView InitialQty { get; set; }
				public Button Ordered { get; set; }
				public int Position { get; set; }
				public bool FreeItem { get; set; }
			}
			/// <summary>
			/// Holds a line together with its price field, unit spinner and price check box, plus
			/// an UpdatePrice flag.
			/// </summary>
			class T1 : Java.Lang.Object
			{
				public EditText PriceET { get; set; }
				public OdLine Line { get; set; }
				public Spinner UoM { get; set; }
				public bool UpdatePrice { get; set; }
				public CheckBox PriceCB { get; set; }
			}
			/// <summary>
			/// Holder that AddNewLot fills: the chosen lot goes into LotButton's text, and the
			/// expiration into Expiration's text and its Tag as ticks.
			/// </summary>
			class T2 : Java.Lang.Object
			{
				public OdLine Line { get; set; }
				public Button LotButton { get; set; }
				public Button Expiration { get; set; }
			}
		}

		partial class NewListAdapter : ListAdapter
		{
			/// <summary>
			/// Adds nothing to ListAdapter; the constructor passes the activity, the rows and the
			/// order straight to the base class.
			/// </summary>
			public NewListAdapter(PreviouslyOrderedTemplateActivity context, List<OdLine> productWithInventoryList, Order order)
				: base(context, productWithInventoryList, order)
			{
			}			
		}		
	}
}
