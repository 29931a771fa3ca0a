/*
 * Handles per-line editing in the list adapter of the previously-ordered screen. It covers a
 * discount dialog that stores a percent or amount discount on a line, and saving a line by passing
 * the dialog values to UtilAdd.Add and copying the result onto both the line and its OrderDetail.
 * It also covers unit and free-item changes that rewrite the price field, deleting a line together
 * with its linked details, and a lot picker. Saving brackets the detail update with paired
 * UpdateInventory calls (1 before, -1 after), and deleting calls it with 1 before removal. After a
 * save or delete, UpdateUi recolours the row and either rebinds the list or notifies the adapter.
 */
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Text;
using Android.Text.Style;
using Android.Views;
using Android.Widget;
using DrameTia;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CalbeRix
{
	public partial class PreviouslyOrderedTemplateActivity : TemplateActivity
	{
		private partial class ListAdapter : ElmeTroTemplateAdapter
		{
			/// <summary>
			/// Opens a discount dialog for the line stored in the clicked TextView's Tag; pressing
			/// OK writes the discount onto that line and puts the formatted discount back into the
			/// same TextView.
			/// </summary>
			void DiscountLink_Click(object sender, EventArgs e)
			{
				activity.RecordGAEvent("RestOfTheAddDialog Product Catalog");

				var itemLine = (sender as TextView).Tag as OdLine;
				var builder = new AlertDialog.Builder(activity);
				builder.SetTitle(itemLine.Product.Name);

				var layoutInflater = LayoutInflater.From(activity);
				var discountView = layoutInflater.Inflate(Resource.Layout.discount_layout, null);
				var radioPercentage = discountView.FindViewById<RadioButton>(Resource.Id.radioPercentage);
				var radioPercentageAmount = discountView.FindViewById<TextView>(Resource.Id.percentageAmount);
				var radioAmount = discountView.FindViewById<RadioButton>(Resource.Id.radioAmount);
				var percentageQty = discountView.FindViewById<EditText>(Resource.Id.percentageQty);
				var amountQty = discountView.FindViewById<EditText>(Resource.Id.amountQty);
				// Decimal numeric keyboard for both fields, so a value such as 12.5 can be typed.
				percentageQty.InputType = Android.Text.InputTypes.ClassNumber | Android.Text.InputTypes.NumberFlagDecimal;
				amountQty.InputType = Android.Text.InputTypes.ClassNumber | Android.Text.InputTypes.NumberFlagDecimal;

				// With prices hidden, the computed money preview and the amount option are
				// removed, so only a percentage can be entered.
				if (Config.HidePriceInTransaction)
				{
					radioPercentageAmount.Visibility = ViewStates.Gone;
					radioAmount.Visibility = ViewStates.Gone;
				}

				// Enables only the field of the checked option, and for percent recomputes the
				// preview: price 10, qty 3 and 15 gives 30 * 15 / 100 = 4.5. With neither option
				// checked, both fields are disabled.
				Action actionCheck = delegate
				{
					if (radioPercentage.Checked)
					{
						amountQty.Enabled = false;
						percentageQty.Enabled = true;
						radioPercentageAmount.Visibility = ViewStates.Invisible;
						double percentage = 0;
						double.TryParse(percentageQty.Text, out percentage);
						double qty = itemLine.Qty;
						// For weight-sold products, a presale multiplies units by the product's
						// unit weight (4 units of 2.5 gives 10); otherwise the line's actual
						// weight replaces the quantity.
						if (itemLine.Product.SoldByWeight)
						{
							if (activity.order.AsPresale)
								qty = qty * itemLine.Product.Weight;
							else
								qty = itemLine.Weight;
						}

						var amount = itemLine.Price * qty;
						var discountAmount = amount * percentage / 100;
						radioPercentageAmount.Text = discountAmount.ToString("C");
					}
					else if (radioAmount.Checked)
					{
						amountQty.Enabled = true;
						percentageQty.Enabled = false;
						radioPercentageAmount.Visibility = ViewStates.Invisible;
					}
					else
					{
						amountQty.Enabled = false;
						percentageQty.Enabled = false;
						radioPercentageAmount.Visibility = ViewStates.Invisible;
					}
				};

				// Live preview while typing. Unparseable text leaves the percentage at 0, so the
				// preview shows zero. Unlike actionCheck, a zero Qty counts as 1 here, so a new
				// line still gets a nonzero preview.
				percentageQty.TextChanged += (object indicator, Android.Text.TextChangedEventArgs obj) =>
				{
					double percentage = 0;
					double.TryParse(percentageQty.Text, out percentage);
					double qty = itemLine.Qty == 0 ? 1 : itemLine.Qty;
					if (itemLine.Product.SoldByWeight)
					{
						if (activity.order.AsPresale)
							qty = qty * itemLine.Product.Weight;
						else
							qty = itemLine.Weight;
					}

					var amount = itemLine.Price * qty;
					var discountAmount = amount * percentage / 100;
					radioPercentageAmount.Text = discountAmount.ToString("C");
				};

				// The two radio buttons are kept exclusive by hand: each click sets the other to
				// the opposite state, then actionCheck updates the fields.
				radioPercentage.Click += (object _, EventArgs __) =>
				{
					radioAmount.Checked = !radioPercentage.Checked;
					actionCheck();
				};

				radioAmount.Click += (object _, EventArgs __) =>
				{
					radioPercentage.Checked = !radioAmount.Checked;
					actionCheck();
				};

				// Prefills an existing discount. Percent discounts are stored as a fraction, so
				// 0.15 is shown as 15.
				if (itemLine.Discount > 0)
				{
					if (itemLine.DiscountType == DiscountType.Amount)
					{
						radioAmount.Checked = true;
						amountQty.Text = itemLine.Discount.ToString();
					}
					else
					{
						radioPercentage.Checked = true;
						percentageQty.Text = (itemLine.Discount * 100).ToString();
					}
				}

				// Run once so the enabled fields match the prefilled choice before the dialog
				// opens.
				actionCheck();

				builder.SetView(discountView);

				builder.SetPositiveButton(activity.GetString(Resource.String.ok), (sender1, e1) =>
				{
					// The percent branch divides by 100, the inverse of the prefill, so typing 15
					// stores 0.15. Every other case, including neither option checked, is stored
					// as an Amount.
					string discountString = "";
					if (radioPercentage.Checked)
					{
						itemLine.DiscountType = DiscountType.Percent;
						double percentage = 0;
						double.TryParse(percentageQty.Text, out percentage);
						itemLine.Discount = percentage / 100;
						discountString = percentageQty.Text + "%";
					}
					else
					{
						itemLine.DiscountType = DiscountType.Amount;
						double amount = 0;
						double.TryParse(amountQty.Text, out amount);
						itemLine.Discount = amount;
						discountString = amount.ToString("C");
					}

					(sender as TextView).Text = string.Format(activity.GetString(Resource.String.discount), discountString);
				});

				builder.SetNegativeButton(activity.GetString(Resource.String.cancel), (sender1, e1) =>
				{

				});

				// The dialog can only be closed with OK or Cancel.
				builder.SetCancelable(false);

				// The discountDialog field keeps a second dialog from opening while one is still
				// showing, for example after a double tap.
				if (discountDialog == null || (discountDialog != null && !discountDialog.IsShowing))
				{
					discountDialog = builder.Create();
					discountDialog.Show();
					// Shows the keyboard as soon as the dialog appears.
					discountDialog.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);
				}
			}

			/// <summary>
			/// Returns the money value of a line discount. It returns 0 when the client has no
			/// per-line discounts or the discount is 0, and returns an Amount discount as is. A
			/// percent discount is multiplied out: price 20, qty 5 and 0.1 gives 10. Quantity
			/// follows the same weight rule as the dialog, with no zero fallback.
			/// </summary>
			private double CalculateDiscount(OrderDetail od)
			{
				if (!activity.order.Client.UseDiscountPerLine)
					return 0;

				if (od.Discount == 0)
					return 0;

				if (od.DiscountType == DiscountType.Amount)
					return od.Discount;

				double qty = od.Qty;
				if (od.Product.SoldByWeight)
				{
					if (activity.order.AsPresale)
						qty = qty * od.Product.Weight;
					else
						qty = od.Weight;
				}

				var amount = od.Price * qty;
				var discountAmount = amount * od.Discount;

				return discountAmount;
			}

			/// <summary>
			/// Weight-sold products with no detail yet are sent to the AddItemActivity screen
			/// instead. Otherwise the price is chosen in this order: a typed price, 0 for a free
			/// item, the previously ordered expected price rescaled to the chosen unit, then the
			/// catalogue price.
			/// </summary>
			protected void SaveLineFromDialog(float qty, object lotEntry, EditText commentEntry, EditText priceEntry, CheckBox freeItemEntry,
			    				   Spinner uomEntry, int reasonId, Button expEntry)
			{
				T index = commentEntry.Tag as T;
				if (index.Line.Product.SoldByWeight && index.Line.OrderDetail == null)
				{
					var activityTypeAdd = DrameTia.DataAccess.ActivityProvider.CreateActivity("AddItemActivity").GetType();
					using (var intent = new Intent(this.activity, activityTypeAdd))
					{
						intent.PutExtra("productId", index.Line.Product.ProductId);
						intent.PutExtra(orderIdIntent, Order.OrderId);
						activity.StartActivity(intent);
					}

					return;
				}

				double price = index.Line.Price;
				UnitOfMeasure uom = null;

				string lot = string.Empty; // Lets get the lot.
				string comment = commentEntry.Text;
				bool freeItem = freeItemEntry != null && freeItemEntry.Checked;

				if (uomEntry != null && !string.IsNullOrEmpty(index.Line.Product.UoMFamily))
				{
					string selectedUnit = uomEntry.SelectedItem.ToString();
					// First throws if the family has no unit with the selected name.
					uom = UnitOfMeasure.List.First(x => x.Name == selectedUnit && x.FamilyId == index.Line.Product.UoMFamily);
				}

				if (priceEntry != null && double.TryParse(priceEntry.Text, out price))
				{
					price = Convert.ToDouble(priceEntry.Text);
				}
				else if (freeItem)
				{
					price = 0;
				}
				else
				{
					var special = false;

					if (index.Line.OrderDetail != null && index.Line.OrderDetail.Ordered > 0)
					{
						// Rescales a per-unit price: an expected price of 24 for a unit with
						// conversion 12, moved to a unit with conversion 1, gives 24 / 12 * 1 = 2.
						price = index.Line.OrderDetail.ExpectedPrice;
						if (index.Line.OrderDetail.UnitOfMeasure != null && uom != null)
						{
							price = price / index.Line.OrderDetail.UnitOfMeasure.Conversion;
							price = price * uom.Conversion;
						}
					}
					else
					{
						price = Product.GetPriceForProduct(index.Line.Product, activity.order, out special, index.Line.IsCredit, index.Line.Damaged, uom);
					}


					// A special price is flagged on the line only when the line already has a
					// detail.
					if (special && index.Line.OrderDetail != null)
						index.Line.IsPriceFromSpecial = true;
					else
						index.Line.IsPriceFromSpecial = false;

					// A special price replaces the typed comment with the offer's promo name.
					if (special)
					{
						comment = DrameTia.Offer.ReturnOfferPromoName(index.Line.Product, activity.order.Client, uom);
					}
				}

				if (lotEntry != null)
				{
					// Lot-tracked products pick the lot with a Button; others type it into an
					// EditText.
					lot = index.Line.Product.UseLot
						? (lotEntry as Button).Text
						: (lotEntry as EditText).Text;
				}

				var expTime = DateTime.MinValue;
				if (expEntry != null)
				{
					// The expiration button's Tag holds DateTime ticks, as set by the lot picker
					// below; without the button the expiration stays MinValue.
					expTime = new DateTime((long)expEntry.Tag);
				}

				// Converts the entry to the family's base unit: 2 units of conversion 12 at 24
				// each become 24 base units at 2 each. FirstOrDefault leaves uom null if the
				// family has no base unit.
				if (Config.AddItemInDefaultUoM && uom != null)
				{
					qty = qty * uom.Conversion;
					price = price / uom.Conversion;
					uom = UnitOfMeasure.List.FirstOrDefault(x => x.FamilyId == uom.FamilyId && x.IsBase == true);
				}

				var res = DrameTia.UtilAdd.Add(this.activity, activity.order, index.Line, qty, price, uom, lot, expTime, comment, freeItem, index.Line.Damaged, activity.isVendor, activity.isDelivery, null);
				// A null result from UtilAdd leaves the line and the order unchanged.
				if (res == null)
				{
					return;
				}

				// Inventory transaction
				if (index.Line.OrderDetail != null)
				{
					// Paired with the -1 call after the values are copied, so the inventory update
					// brackets the change to this detail.
					activity.order.UpdateInventory(index.Line.OrderDetail, 1);
				}

				// Confirm Delivery Scanning
				if (Config.DeliveryScanning && activity.isDelivery && index.Line.OrderDetail != null)
				{
					index.Line.OrderDetail.DeliveryScanningChecked = true;
					// The order is saved right away once the confirmed quantity equals the
					// detail's quantity.
					if (index.Line.OrderDetail.Qty == qty)
						activity.order.Save();
				}


				// For weight-sold products, a presale stores the returned quantity and other
				// orders store the returned weight. Other products get a detail created with
				// quantity 0 and added to the order if none exists, and then take the returned
				// quantity.
				if (index.Line.Product.SoldByWeight)
				{
					if (index.Line.OrderDetail != null)
					{
						if (Order.AsPresale)
							index.Line.OrderDetail.Qty = res.Qty;
						else
							index.Line.OrderDetail.Weight = index.Line.Weight = res.Weight;
					}
				}
				else
				{
					if (index.Line.OrderDetail == null)
					{
						index.Line.OrderDetail = new OrderDetail(index.Line.Product, 0, Order) { Price = index.Line.Price, ExpectedPrice = index.Line.ExpectedPrice };
						activity.order.AddDetail(index.Line.OrderDetail);
					}

					index.Line.OrderDetail.Qty = index.Line.Qty = res.Qty;
				}

				// The result is copied onto both the line and its detail, so they match.
				// ExpectedPrice also takes the saved price.
				index.Line.Price = index.Line.OrderDetail.Price = res.Price;
				index.Line.ExpectedPrice = index.Line.OrderDetail.ExpectedPrice = res.Price;
				index.Line.Lot = index.Line.OrderDetail.Lot = res.Lot;
				index.Line.UoM = index.Line.OrderDetail.UnitOfMeasure = res.UoM;
				index.Line.Comments = index.Line.OrderDetail.Comments = res.Comments;
				index.Line.IsCredit = index.Line.OrderDetail.IsCredit = res.IsCredit;
				index.Line.OrderDetail.ReasonId = reasonId;
				index.Line.Damaged = index.Line.OrderDetail.Damaged = res.Damaged;
				index.Line.FreeItem = index.Line.OrderDetail.IsFreeItem = res.FreeItem;
				index.Line.Discount = index.Line.OrderDetail.Discount = res.Discount;
				index.Line.DiscountType = index.Line.OrderDetail.DiscountType = res.DiscountType;
				index.Line.LotExp = index.Line.OrderDetail.LotExpiration = res.LotExp;

				index.FreeItem = index.Line.OrderDetail.IsFreeItem = res.FreeItem;

				double offerPrice = 0;
				// FromOfferPrice is true only when the saved price equals the client's offer price
				// for that unit.
				if (Offer.ProductHasSpecialPriceForClient(res.Product, Order.Client, out offerPrice, res.UoM))
					index.Line.OrderDetail.FromOfferPrice = index.Line.IsPriceFromSpecial = (res.Price == offerPrice);
				else
					index.Line.OrderDetail.FromOfferPrice = index.Line.IsPriceFromSpecial = false;

				if (!index.Line.OrderDetail.FromOfferPrice)
				{
					// Strips the offer text built from offerPrice. offerPrice stays 0 when there
					// is no special price.
					string toRemove = string.Format("Offer:Buy at {0}.", offerPrice.ToString("C"));
					index.Line.OrderDetail.Comments = index.Line.Comments = index.Line.OrderDetail.Comments.Replace(toRemove, "");
				}

				activity.order.UpdateInventory(index.Line.OrderDetail, -1);

				activity.Changed = true;
				bool discountUpdated = false;
				bool wasFromOffer = false;
				// FromOffer is read before CalculateOfferDetail. If the line has just left an
				// offer, its price is reset to the catalogue price.
				wasFromOffer = index.Line.OrderDetail.FromOffer;
				discountUpdated = index.Line.OrderDetail.CalculateOfferDetail();
				bool special1 = false;
				if (!index.Line.OrderDetail.FromOffer && wasFromOffer)
				{
					index.Line.OrderDetail.Price = index.Line.OrderDetail.ExpectedPrice = Product.GetPriceForProduct(index.Line.Product, Order, out special1, false, false, res.UoM);
				}

				// The Config.Simone path always rebinds the list. Otherwise the list rebinds only
				// when recalculating discounts changed something.
				if (Config.Simone)
				{
					activity.order.SimoneCalculateDiscount();
					discountUpdated = true;
				}
				else
				{
					discountUpdated |= Order.RecalculateDiscounts();
				}

				activity.order.Save(); // So we save everything

				UpdateUi(index, discountUpdated);

				if (index.Line.OrderDetail != null)
				{
					activity.SetViewToCurrentDetail(Lines, index.Line.OrderDetail);
				}
			}

			/// <summary>
			/// Price handling when the unit spinner changes. The first selection event only sets
			/// UpdatePrice, because a spinner reports a selection as soon as it is set up.
			/// </summary>
			void UoM_ItemSelected(object sender, AdapterView.ItemSelectedEventArgs e)
			{
				Spinner spinner = (Spinner)sender;
				T1 rowModel = spinner.Tag as T1;

				if (!rowModel.UpdatePrice)
				{
					rowModel.UpdatePrice = true; // It has to be the 1st one
					return;
				}

				string selectedUnit = spinner.GetItemAtPosition(e.Position).ToString();
				UnitOfMeasure uom = null;
				uom = UnitOfMeasure.List.First(x => x.Name == selectedUnit && x.FamilyId == rowModel.Line.Product.UoMFamily);

				bool special = false;
				double price = Product.GetPriceForProduct(rowModel.Line.Product, Order, out special, false, false, uom);

				// A special price overwrites the price field. Otherwise, only a non-vendor user
				// with a nonzero price gets a recomputed price scaled by the unit and rounded to
				// Config.Round: 1.25 with conversion 12 gives 15.
				if (special)
				{
					rowModel.Line.IsPriceFromSpecial = true;
					if (rowModel.PriceET != null)
						rowModel.PriceET.Text = price.ToString();
				}
				else
				{
					rowModel.Line.IsPriceFromSpecial = false;
					double originalPrice = 0;
					if (rowModel.PriceET != null)
						double.TryParse(rowModel.PriceET.Text, out originalPrice);
					if (rowModel.PriceET != null && !activity.isVendor && originalPrice != 0)
					{
						var priceToSet = Product.GetPriceForProduct(rowModel.Line.Product, activity.order, rowModel.Line.IsCredit, rowModel.Line.Damaged, true);
						var converted = Math.Round(priceToSet * uom.Conversion, Config.Round);
						rowModel.PriceET.Text = converted.ToString();
					}
				}
			}

			/// <summary>
			/// Deletes the line's detail along with the free-item detail linked by OfferDetFreeItem
			/// and the detail linked by RelatedOrderDetail. Only edit1's Tag is read.
			/// </summary>
			void DeleteLine(EditText edit1, object edit2, EditText edit3, EditText edit4, CheckBox freeItem)
			{
				T index = edit1.Tag as T;

				if (index.Line.OrderDetail != null)
				{
					if (index.Line.OrderDetail.OfferDetFreeItem > 0)
					{
						int idx = Lines.FindIndex(x => ((x.OrderDetail != null) && x.OrderDetail.OrderDetailId == index.Line.OrderDetail.OfferDetFreeItem));
						if (idx > -1)
						{
							activity.order.DeleteDetail(Lines[idx].OrderDetail, true);
							Lines[idx].OrderDetail = null;
						}
					}

					if (index.Line.OrderDetail.RelatedOrderDetail > 0)
					{
						int idx = Lines.FindIndex(x => ((x.OrderDetail != null) && x.OrderDetail.OrderDetailId == index.Line.OrderDetail.RelatedOrderDetail));
						if (idx > -1)
						{
							activity.order.DeleteDetail(Lines[idx].OrderDetail, true);
							Lines[idx].OrderDetail = null;
						}
					}

					// Zeroing quantity and weight before RecalculateDiscounts computes the
					// discounts without this line, and the detail is then removed.
					activity.order.UpdateInventory(index.Line.OrderDetail, 1);

					index.Line.OrderDetail.Qty = 0;
					index.Line.OrderDetail.Weight = 0;
					activity.order.RecalculateDiscounts();

					activity.order.DeleteDetail(index.Line.OrderDetail, true);
					index.Line.OrderDetail = null;
					index.FreeItem = false;

					activity.order.Save();

					activity.Changed = true;
					activity.DisplayDialog(activity.GetString(Resource.String.msg_success), activity.GetString(Resource.String.itemdeleted));
					UpdateUi(index, true);
				}
			}

			/// <summary>
			/// A checked box sets the price to 0, locks the field and unchecks the price checkbox.
			/// Unchecking restores a price and unlocks the field. Any exception is logged.
			/// </summary>
			protected void FreeItemClicked(object sender, EventArgs e)
			{
				try
				{
					string selectedUnit = "";
					CheckBox freeItem = sender as CheckBox;
					T1 rowModel = freeItem.Tag as T1;
					if (freeItem.Checked)
					{
						if (rowModel.PriceET != null)
						{
							rowModel.PriceET.Text = "0";
							rowModel.PriceET.Enabled = false;
						}
						if (rowModel.PriceCB != null)
						{
							rowModel.PriceCB.Checked = false;
						}
					}
					else
					{
						// Used only when the row has no unit spinner: the line price if positive,
						// otherwise the expected price.
						double price = rowModel.Line.Price > 0 ? rowModel.Line.Price : rowModel.Line.ExpectedPrice;

						if (rowModel.UoM != null)
						{
							selectedUnit = rowModel.UoM.SelectedItem.ToString();
							UnitOfMeasure uom = null;
							uom = UnitOfMeasure.List.First(x => x.Name == selectedUnit && x.FamilyId == rowModel.Line.Product.UoMFamily);
							// With a unit spinner, the price is the expected price times the
							// selected unit's conversion: 2 with conversion 6 gives 12.
							double price1 = Math.Round(rowModel.Line.ExpectedPrice * uom.Conversion, Config.Round);
							if (rowModel.PriceET != null)
								rowModel.PriceET.Text = price1.ToString();
						}
						else
						{
							if (rowModel.PriceET != null)
								rowModel.PriceET.Text = price.ToString();
						}

						if (rowModel.PriceET != null)
							rowModel.PriceET.Enabled = true;
					}
				}
				catch (Exception ex)
				{
					Logger.CreateLog(ex);
				}
			}

			/// <summary>
			/// Refreshes on-hand, ordered and price colours for one row, then calls
			/// activity.RefreshList when reBind is set, or NotifyDataSetChanged otherwise.
			/// </summary>
			void UpdateUi(T index, bool reBind)
			{
				try
				{
					// On-hand text uses the current culture's number format.
					index.OnHand.Text = activity.GetString(Resource.String.onhand) + GetCurrentInventory(index.Line).ToString(CultureInfo.CurrentCulture);

					if (index.Line.OrderDetail != null)
					{
						if (index.Line.Product.SoldByWeight)
						{
							// Weight-sold rows show the detail's weight rather than its quantity;
							// rows without a detail show "+".
							index.Ordered.Text = index.Line.OrderDetail.Weight.ToString(CultureInfo.CurrentCulture);
						}
						else
							index.Ordered.Text = index.Line.OrderDetail.Qty.ToString(CultureInfo.CurrentCulture);
					}
					else
						index.Ordered.Text = "+";
					
					try
					{
						double p = 0;
						bool special = false;

						// Only the special-price flag is used here, to colour the label green. Any
						// failure in the price lookup is ignored.
						double price = Product.GetPriceForProduct(index.Line.Product, Order, out special, false, false, index.Line.UoM);
						if (special)
						{
							index.Line.IsPriceFromSpecial = true;
							if (index.PriceLabel != null)
								index.PriceLabel.SetTextColor(Color.Green);
						}
						else
						{
							index.Line.IsPriceFromSpecial = false;
							if (index.PriceLabel != null)
								index.PriceLabel.SetTextColor(Color.Black);
						}
					}
					catch { }

					// Stock at or below zero is shown in red.
					if (GetCurrentInventory(index.Line) <= 0)
						index.OnHand.SetTextColor(Color.Red);
					else
						index.OnHand.SetTextColor(new Color(1, 124, 186));

					if (index.Line.OrderDetail != null)
					{
						// Outside presales, red marks a current quantity lower than what was
						// originally ordered.
						if (index.Line.OrderDetail.Ordered > index.Line.OrderDetail.Qty && !activity.order.AsPresale)
							index.InitialQty.SetTextColor(Color.Red);
						else
							index.InitialQty.SetTextColor(new Color(1, 124, 186));
					}

					if (reBind)
						activity.RefreshList(true);
					else
						NotifyDataSetChanged();
				}
				catch (ObjectDisposedException ex)
				{
					Logger.CreateLog(ex);
				}

			}

			// --------------- lot selection --------------------//

			protected void ProductLotButton_Click(object sender, EventArgs e)
			{
				// Lists truck inventory lots by earliest expiration, with "add new lot" placed at
				// position 0.
				var index = (T2)((sender as Button).Tag);

				List<TruckInventory> availableLots = new List<TruckInventory>
					(from x in new List<TruckInventory>(index.Line.Product.ProductInv.TruckInventories) // Clone
					 orderby x.Expiration
					 select x);

				// Each entry shows the lot, its expiration unless MinValue, and the on-hand
				// quantity.
				List<string> items = (from x in availableLots
									  select activity.GetString(Resource.String.lot) + x.Lot + (x.Expiration != DateTime.MinValue ? "    Exp: " + x.Expiration.ToShortDateString() : string.Empty) + "\n" + activity.GetString(Resource.String.onhand) + x.CurrentQty.ToString()).ToList();

				AlertDialog.Builder builder = new AlertDialog.Builder(activity);
				builder.SetTitle(activity.GetString(Resource.String.selectlot));

				int which = -1;
				items.Insert(0, activity.GetString(Resource.String.addnewlot));
				which = 0;

				// Remembers the chosen position; it starts at 0, the add-new-lot entry.
				builder.SetSingleChoiceItems(items.ToArray(), which, (sender1, e1) =>
				{
					which = e1.Which;
				});

				builder.SetCancelable(false);

				builder.SetPositiveButton(activity.GetString(Resource.String.ok), (sender1, e1) =>
				{
					if (which > -1)
					{
						// Position 0 opens AddNewLot. Any other position n maps to availableLots[n
						// - 1] because of the inserted first entry.
						if (which == 0)
							AddNewLot(index.Line.Product, availableLots, index);
						else
						{
							(index.LotButton as TextView).Text = availableLots[which - 1].Lot;
							// Stores the expiration ticks in the Tag, where SaveLineFromDialog
							// reads them back as a DateTime.
							if (index.Expiration != null)
							{
								(index.Expiration as TextView).Text = availableLots[which - 1].Expiration.ToShortDateString();
								(index.Expiration).Tag = availableLots[which - 1].Expiration.Ticks;
							}
						}
					}
				});

				builder.SetNegativeButton(activity.GetString(Resource.String.cancel), (sender1, e1) =>
				{

				});

				AlertDialog alert = builder.Create();
				alert.Show();
			}
		}
	}
}
