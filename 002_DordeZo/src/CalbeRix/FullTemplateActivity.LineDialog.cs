/*
 * Builds and handles the edit dialog a list adapter shows when a line button on the order screen
 * is tapped, plus helpers that open product or sales-history screens and delete lines.
 * LineHandler_Click reads the OdLine from the tapped button's Tag and fills the dialog with
 * quantity, lot, comment, price, unit, free-item, last-sold-price, discount and reason controls,
 * according to Config, Order and product flags. On accept it checks the quantity and reason, then
 * passes the controls themselves to LineHandler. Controls share state through their Tag (OdLine,
 * T1, T2, reason id), which the wired click and selection handlers read back. Both deletion paths
 * recalculate discounts, save the order and refresh the UI after removing details.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Views;
using Android.Widget;
using DrameTia;

namespace CalbeRix
{
	public partial class FullTemplateActivity : ElmetroScannerActivity
	{
		partial class ListAdapter : ElmeTroTemplateAdapter
		{
			/// <summary>
			/// The client and product ids go to the details screen as extras; the using block
			/// disposes the intent after StartActivity.
			/// </summary>
			protected void GoToProductDetails(Product product)
			{
				using (var intent = new Intent(activity, typeof(ProductDetailsActivity)))
				{
					intent.PutExtra("clientId", Order.Client.ClientId);
					intent.PutExtra("productId", product.ProductId);
					activity.StartActivity(intent);
				}
			}

			/// <summary>
			/// Extra keys here carry an "Intent" suffix, unlike GoToProductDetails.
			/// </summary>
			protected void GoToSalesHistory(Product product)
			{
				var intent = new Intent(activity, typeof(SalesHistoryActivity));

				// The intent created above is replaced here, so SalesHistoryActivity starts only
				// when GenerateProjection is true, and only that case gets the order id extra.
				if (!Config.GenerateProjection)
					intent = new Intent(activity, typeof(ProjectionSalesHistoryActivity));

				intent.PutExtra("productIdIntent", product.ProductId);
				intent.PutExtra("clientIdIntent", Order.Client.ClientId);

				if (Config.GenerateProjection)
					intent.PutExtra("orderIdIntent", Order.OrderId);


				activity.StartActivity(intent);
			}

			/// <summary>
			/// Does nothing on a locked order; the sender must be a Button whose Tag is the OdLine
			/// being edited.
			/// </summary>
			protected void LineHandler_Click(object sender, EventArgs e)
			{
				if (Order.Locked ())
					return;

				var line = (sender as Android.Widget.Button).Tag as OdLine;
				AlertDialog.Builder alert = new AlertDialog.Builder (activity);
				alert.SetTitle (line.Product.Name);

				LayoutInflater inflater = LayoutInflater.From (activity);
				View dialogView = inflater.Inflate (Resource.Layout.product_dialog2, null);

				AlertDialog responseDialog1 = null;

				TextView qtyLabel =  dialogView.FindViewById<TextView>(Resource.Id.qtyName);
				 
				// Label choice: damaged credit gets damageQty, other credit gets returnQty,
				// presale gets presaleQty, everything else soldQty.
				if (line.IsCredit)
				{
					if (line.Damaged)
						qtyLabel.Text = activity.GetString(Resource.String.damageQty) + ": "; 
					else
						qtyLabel.Text = activity.GetString(Resource.String.returnQty) + ":"; 
				}
				else if (Order.AsPresale)
					qtyLabel.Text = activity.GetString(Resource.String.presaleQty) + ":"; 
				else
					qtyLabel.Text = activity.GetString(Resource.String.soldQty) + ":"; 

				EditText qtyEntry = dialogView.FindViewById<EditText> (Resource.Id.qtyEntry);
				// Decimals are allowed unless the order is a presale and DontAllowDecimalsInQty is
				// set, which limits input to whole numbers.
				qtyEntry.InputType = (Android.Text.InputTypes.NumberFlagDecimal | Android.Text.InputTypes.ClassNumber);
				if (Order.AsPresale && Config.DontAllowDecimalsInQty)
					qtyEntry.InputType = (Android.Text.InputTypes.ClassNumber);
				
				qtyEntry.Tag = line;
				qtyEntry.Text = line.Qty.ToString(CultureInfo.CurrentCulture);

				// A zero quantity is prefilled as 1, except for a delivery line with
				// reasons-in-line and a positive ordered quantity, where 0 stays shown.
				if (line.Qty == 0) {
					if (!Config.DeliveryReasonInLine || !Order.IsDelivery || line.OrderDetail == null || line.OrderDetail.Ordered <= 0)
						qtyEntry.Text = "1";
				}

				// This looks up the same qtyName view as qtyLabel, so for weight products sold
				// outside presale the label becomes "weight" and the entry shows Weight instead of
				// Qty.
				TextView weightLabel = dialogView.FindViewById<TextView>(Resource.Id.qtyName);

				if (!Order.AsPresale && line.Product.SoldByWeight) {
					weightLabel.Text = activity.GetString (Resource.String.weight);
					qtyEntry.Text = line.Weight.ToString ();
				}

				LinearLayout normalLotLayout = dialogView.FindViewById<LinearLayout> (Resource.Id.normalLotSelection);
				LinearLayout defaultLotLayout = dialogView.FindViewById<LinearLayout> (Resource.Id.defaultLotSelection);

				// lotEntry ends up a Button (UseLot), an EditText (UseLotAsReference) or null, and
				// is handed to LineHandler as-is.
				object lotEntry = null;
				Button expEntry = null;

				// Lot controls appear only on lines that are neither presale nor damaged; UseLot
				// wins over UseLotAsReference when both are set.
				if (!Order.AsPresale && !line.Damaged) {
					if (line.Product.UseLot || line.Product.UseLotAsReference) {
						if (line.Product.UseLot)
						{
							normalLotLayout.Visibility = ViewStates.Gone;
							defaultLotLayout.Visibility = ViewStates.Visible;
							// The Tag set below bundles the line, this button and the expiration
							// button (null when expiration is off) for ProductLotButton_Click.
							lotEntry = dialogView.FindViewById<Button> (Resource.Id.productLot);
							(lotEntry as Button).Text = line.Lot;

							var expLayout = dialogView.FindViewById<LinearLayout>(Resource.Id.expLayout);

							// The expiration button is shown disabled; its Tag holds LotExp ticks,
							// and DateTime.MinValue displays as empty text.
							if (Config.UseLotExpiration)
							{
								expLayout.Visibility = ViewStates.Visible;;
								expEntry = dialogView.FindViewById<Button>(Resource.Id.exp);
								expEntry.Enabled = false;
								var date = line.LotExp;
								expEntry.Text = date != DateTime.MinValue ? date.ToShortDateString () : "";
								expEntry.Tag = line.LotExp.Ticks;
							}
							else
							{
								expLayout.Visibility = ViewStates.Gone;
							}

							(lotEntry as Button).Tag = new T2
								{ 
									Line = line, LotButton = lotEntry as Button, Expiration = expEntry 
								};
							(lotEntry as Button).Click += ProductLotButton_Click;
						}
						else
						{
							// In this branch UseLotAsReference is always true, so the reference
							// layout is visible.
							normalLotLayout.Visibility = line.Product.UseLotAsReference ? ViewStates.Visible : ViewStates.Gone;
							lotEntry = dialogView.FindViewById<EditText> (Resource.Id.productLotAsReference);

							(lotEntry as EditText).SetSelectAllOnFocus (true);
							(lotEntry as EditText).Text = line.Lot;

							// An empty lot falls back to the product's DEFAULT_LOT extra property
							// (key in Item1, value in Item2) when that value is non-empty.
							if (string.IsNullOrEmpty(line.Lot))
							{
								var defaultLotProperty = line.Product.ExtraProperties.FirstOrDefault(x=>x.Item1 == "DEFAULT_LOT");
								if (defaultLotProperty != null && !string.IsNullOrEmpty(defaultLotProperty.Item2))
									(lotEntry as EditText).Text = defaultLotProperty.Item2;
							}
						}
					} else {
						normalLotLayout.Visibility = ViewStates.Gone;
						defaultLotLayout.Visibility = ViewStates.Gone;
					}
				} else {
					normalLotLayout.Visibility = ViewStates.Gone;
					defaultLotLayout.Visibility = ViewStates.Gone;
				}

				EditText commentEntry = dialogView.FindViewById<EditText> (Resource.Id.comment);
				// For Order and Credit types with HideItemComment, the comment box is made
				// Invisible, not Gone, so it keeps its space; its Tag is set either way.
				if (Config.HideItemComment && (Order.OrderType == OrderType.Order || Order.OrderType == OrderType.Credit)) {
					commentEntry.Visibility = ViewStates.Invisible;
				} else {
					commentEntry.InputType = Android.Text.InputTypes.ClassText;
					qtyEntry.SetSelectAllOnFocus (true);
					commentEntry.Text = line.Comments;

					if (string.IsNullOrEmpty (commentEntry.Text))
						commentEntry.Hint = activity.GetString (Resource.String.comments);
				}
				commentEntry.Tag = line;

				LinearLayout priceLayout = (LinearLayout)dialogView.FindViewById (Resource.Id.containterPrice);
				EditText priceEntry = null;

				// When prices can't be changed and the user isn't a vendor, priceEntry stays null
				// and its layout is hidden, though the free-item or last-sold-price blocks below
				// may show the layout again.
				if (Config.CanChangePrice (Order, line.Product, line.IsCredit) || activity._isVendor) {
					priceEntry = dialogView.FindViewById<EditText> (Resource.Id.price);
					priceEntry.InputType = (Android.Text.InputTypes.NumberFlagDecimal | Android.Text.InputTypes.ClassNumber);

					priceEntry.SetSelectAllOnFocus (true);
					priceEntry.Text = line.Price.ToString ();
				} 
				else 
					priceLayout.Visibility = ViewStates.Gone;
					
				LinearLayout uomLayout = (LinearLayout)dialogView.FindViewById (Resource.Id.uomContainer);

				Spinner uomEntry = null;

				// The unit spinner appears only for a product with a UoM family, a line without an
				// offer, and at least one unit of that family in UnitOfMeasure.List.
				if (!string.IsNullOrEmpty(line.Product.UoMFamily) && line.Offer == null) {
					var uoms = UnitOfMeasure.List.Where(x=>x.FamilyId == line.Product.UoMFamily).ToList();
					if (uoms.Count > 0){
						uomEntry = (Spinner)dialogView.FindViewById (Resource.Id.comboUom);
						// UpdatePrice starts false, so UoM_ItemSelected ignores the first
						// selection event and the preselection below doesn't rewrite the price.
						uomEntry.Tag = new T1 { Line = line, PriceET = priceEntry, UpdatePrice = false };

						var adapter = new ArrayAdapter<string>(activity, Android.Resource.Layout.SimpleListItem1, uoms.Select(x=>x.Name).ToArray());
						adapter.SetDropDownViewResource(Android.Resource.Layout.SimpleSpinnerDropDownItem);
						uomEntry.Adapter = adapter;

						// Preselection order: the line's own unit if it is in the list; otherwise
						// the base unit for credits or the default unit for sales; if none
						// matches, the spinner stays on its first item.
						if (line.UoM != null)
						{
							var index = uoms.FindIndex(x=>x.Id == line.UoM.Id);
							if (index != -1)
								uomEntry.SetSelection(index);

						}
						else
						{
							if (Order.OrderType == OrderType.Credit || line.IsCredit)
							{
								var baseIndex = uoms.FindIndex(x=>x.IsBase);
								if (baseIndex != -1)
									uomEntry.SetSelection(baseIndex);
							}
							else
							{
								var defaultIndex = uoms.FindIndex(x=>x.IsDefault);
								if (defaultIndex != -1)
									uomEntry.SetSelection(defaultIndex);
							}
						}

						uomEntry.ItemSelected += UoM_ItemSelected;
					
						uomEntry.Enabled = Config.CanChangeUoM;
					}
					else
						uomLayout.Visibility = ViewStates.Gone;
				}
				else
					uomLayout.Visibility = ViewStates.Gone;

				CheckBox freeItemCheckbox = null;
				CheckBox priceCheckBox = dialogView.FindViewById<CheckBox>(Resource.Id.useLSP);

				// The free-item box is only for Order types with AllowFreeItems and no offer, and
				// starts checked when the price is 0. If the price layout was hidden, it is shown
				// again with the promo name hidden so the checkbox has a place. Without a price
				// entry, a new EditText outside the dialog goes into the tag so PriceET is never
				// null.
				if (Order.OrderType == OrderType.Order && Config.AllowFreeItems && line.Offer == null)
				{
					var promoNameLayout = dialogView.FindViewById<LinearLayout>(Resource.Id.promoNameContainer);

					if (priceLayout.Visibility == ViewStates.Gone)
					{
						priceLayout.Visibility = ViewStates.Visible;
						promoNameLayout.Visibility = ViewStates.Gone;
					}

					freeItemCheckbox = dialogView.FindViewById<CheckBox>(Resource.Id.freeItemCB);
					freeItemCheckbox.Visibility = ViewStates.Visible;
					freeItemCheckbox.Checked = line.Price == 0;
					if (priceEntry != null) {
						priceEntry.Enabled = !freeItemCheckbox.Checked;

						freeItemCheckbox.Tag = new T1 { PriceET = priceEntry, Line = line, UoM = uomEntry, PriceCB = priceCheckBox };
						freeItemCheckbox.Click += FreeItemClicked;
					} else {
						freeItemCheckbox.Tag = new T1 { PriceET = new EditText (activity), Line = line, UoM = uomEntry, PriceCB = priceCheckBox };
						freeItemCheckbox.Click += FreeItemClicked;
					}
				}

				// The last-sold-price box starts checked when the price equals
				// PreviousOrderedPrice. Each checkbox's T1 points at the other through PriceCB,
				// and freeItemCheckbox is null here if the free-item block was skipped.
				if (Config.UseLSP && line.Offer == null) {
					var promoNameLayout = dialogView.FindViewById<LinearLayout>(Resource.Id.promoNameContainer);

					if (priceLayout.Visibility == ViewStates.Gone)
					{
						priceLayout.Visibility = ViewStates.Visible;
						promoNameLayout.Visibility = ViewStates.Gone;
					}
					priceCheckBox.Visibility = ViewStates.Visible;
					priceCheckBox.Checked = line.Price == line.PreviousOrderedPrice;
					if (priceEntry != null) {
						priceEntry.Enabled = !priceCheckBox.Checked;

						priceCheckBox.Tag = new T1 { PriceET = priceEntry, Line = line, UoM = uomEntry, PriceCB = freeItemCheckbox };
						priceCheckBox.Click += UseLastSoldPriceClicked;
					} else {
						priceCheckBox.Tag = new T1 { PriceET = new EditText (activity), Line = line, UoM = uomEntry, PriceCB = freeItemCheckbox };
						priceCheckBox.Click += UseLastSoldPriceClicked;
					}
				}

				TextView priceText = (TextView)dialogView.FindViewById (Resource.Id.itemPrice);

				if (Config.HidePriceInTransaction)
					priceText.Visibility = ViewStates.Gone;

				// With a detail, the link shows CalculateDiscount as currency. Otherwise it shows
				// line.Discount as currency, or as "n%" for a positive percentage. It is made
				// visible even if HidePriceInTransaction hid it above.
				if (Order.Client.UseDiscountPerLine) {
					if (Order.OrderType == OrderType.Order || Order.OrderType == OrderType.Credit || Order.OrderType == OrderType.Return) {
						priceText.Visibility = ViewStates.Visible;

						priceText.Tag = line;

						if (line.OrderDetail != null) {
							priceText.Text = string.Format (activity.GetString (Resource.String.price_with_discount),
								(CalculateDiscount (line.OrderDetail).ToString ("C")));
						} else {
							string discount = line.Discount.ToString ("C");

							if (line.Discount > 0 && line.DiscountType == DiscountType.Percentage)
								discount = (line.Discount).ToString () + "%";

							priceText.Text = string.Format (activity.GetString (Resource.String.price_with_discount),
								discount);
						}

						priceText.PaintFlags = Android.Graphics.PaintFlags.UnderlineText;
						priceText.Click += DiscountLink_Click;
					}
				}

				LinearLayout noDeliveryReasonLayout = dialogView.FindViewById<LinearLayout>(Resource.Id.deliveryReasonContainer); 
				Button reasonButton = dialogView.FindViewById<Button>(Resource.Id.deliveryReason); 
				int reasonId = 0;

				bool mustSelectReason = false;

				// A reason is required for a non-credit delivery line with a detail when
				// No_Delivery reasons exist, or for credit lines with CreditReasonInLine when Dump
				// (damaged) or Return reasons exist. reasonButton.Tag holds the chosen id, with 0
				// meaning none.
				if (Config.DeliveryReasonInLine && Order.IsDelivery && line.OrderDetail != null && !line.IsCredit)
				{
					var deliveryReasons = Reason.GetReasonsByType(ReasonType.No_Delivery);

					if (deliveryReasons.Count > 0)
					{
						mustSelectReason = true;

						noDeliveryReasonLayout.Visibility = ViewStates.Visible;
						reasonButton.Click += SelectNoDeliveryReason;
						reasonId = line.OrderDetail.ReasonId;

						Reason r = Reason.Find(reasonId);
						if (r != null)
							reasonButton.Text = r.Description;
					}
				}
				else if (line.IsCredit && Config.CreditReasonInLine)
				{
					List<Reason> reasons = new List<Reason>();

					if (line.Damaged)
						reasons.AddRange(Reason.GetReasonsByType(ReasonType.Dump));
					else
						reasons.AddRange(Reason.GetReasonsByType(ReasonType.Return));

					if (reasons.Count > 0)
					{
						mustSelectReason = true;

						noDeliveryReasonLayout.Visibility = ViewStates.Visible;
						// The lambda captures the reason list and button; SelectCreditReason
						// writes the chosen id and description back onto the button.
						reasonButton.Click += (object b, EventArgs c) => SelectCreditReason(reasons, reasonButton);

						if (line.OrderDetail != null)
						{
							reasonId = line.OrderDetail.ReasonId;

							Reason r = Reason.Find(reasonId);

							if (r != null)
								reasonButton.Text = r.Description;
						}
					}
				}

				reasonButton.Tag = reasonId;

				qtyEntry.SetSelectAllOnFocus (true);
				qtyEntry.RequestFocus ();

				alert.SetView (dialogView);


				// Accept reads the quantity: empty text means 0, and unparsable text shows an
				// error and returns without calling LineHandler. Parsed values are rounded to
				// Config.Round digits, so "2.456" with Round 2 becomes 2.46.
				alert.SetPositiveButton (activity.GetString (Resource.String.accept), delegate(object sender1, DialogClickEventArgs e1) {
					float qty1 = 0;

					if (qtyEntry.Text.Length > 0) {
						if (!float.TryParse (qtyEntry.Text, out qty1)) {
							activity.DisplayDialog (activity.GetString (Resource.String.incorrectFormat), activity.GetString (Resource.String.qtyValue));
							return;
						}
						qty1 = Convert.ToSingle(Math.Round (qty1, Config.Round));
					}

					// The id is read back from the Tag because the reason pickers write their
					// choice there, not into reasonId.
					reasonId = (int)reasonButton.Tag;

					if (mustSelectReason)
					{
						if (!line.IsCredit)
						{
							// Example: ordered 5, entered 3 and no reason blocks the change, and
							// the warning's callback reopens this dialog with the original sender.
							// Entering exactly the ordered quantity clears any stored reason.
							if (line.OrderDetail.Ordered != qty1 && reasonId == 0)
							{
								activity.DisplayDialog(activity.GetString(Resource.String.attention), 
									activity.GetString(Resource.String.mustSelectRason),
									(b, c) => LineHandler_Click(sender, e));

								return;
							}

							if (line.OrderDetail.Ordered == qty1)
								line.OrderDetail.ReasonId = 0;
							else
								line.OrderDetail.ReasonId = reasonId;
						}
						else
						{
							// Credit lines that require a reason must always have one, whatever
							// the quantity.
							if (reasonId == 0)
							{
								activity.DisplayDialog(activity.GetString(Resource.String.attention), 
									activity.GetString(Resource.String.mustSelectRason),
									(b, c) => LineHandler_Click(sender, e));
								return;
							}
						}
					}

					LineHandler (qty1, lotEntry, commentEntry, priceEntry, freeItemCheckbox, uomEntry, expEntry,
						reasonId);
				});

				alert.SetNegativeButton (activity.GetString (Resource.String.cancel), delegate {
					if (responseDialog1 != null && responseDialog1.IsShowing)
						responseDialog1.Hide ();
				});
				// Back and outside taps can't dismiss the dialog; the soft keyboard is forced
				// visible after Show.
				alert.SetCancelable (false);

				AlertDialog dialog = alert.Create ();
				dialog.Show ();
				dialog.Window.SetSoftInputMode (SoftInput.StateAlwaysVisible);
			}

			/// <summary>
			/// The list starts with nothing selected; pressing OK without a choice leaves the
			/// button's Tag and Text unchanged.
			/// </summary>
			private void SelectCreditReason(List<Reason> reasons, Button button)
			{
				List<string> stringList = reasons.Select (x => x.Description).ToList ();
				AlertDialog.Builder alert;

				alert = new AlertDialog.Builder (activity);
				alert.SetTitle (activity.GetString (Resource.String.selectReason));

				int which = -1;

				alert.SetSingleChoiceItems (stringList.ToArray (), which, delegate(object sender1, DialogClickEventArgs e1) {
					which = e1.Which;
				});

				alert.SetPositiveButton (activity.GetString (Resource.String.ok), delegate(object sender1, DialogClickEventArgs e1) {
					if (which != -1)
					{
						button.Tag = reasons [which].Id;
						button.Text = reasons [which].Description;
					}
				});
				alert.SetNegativeButton (activity.GetString (Resource.String.cancel), delegate {});
				alert.SetCancelable (true);
				AlertDialog dialog = alert.Create ();
				dialog.Show ();
			}

			/// <summary>
			/// Acts only when the line has a detail. The related detail, found by id, is deleted
			/// first. The line then gets default values and loses its detail and free-item flag,
			/// before discounts are recalculated, the order saved, and the UI and adapter
			/// refreshed.
			/// </summary>
			protected void DeleteLine(EditText edit1, object edit2, EditText edit3, EditText edit4, CheckBox freeItem)
			{
				OdLine line = (edit1.Tag as OdLine);

				if (line.OrderDetail != null) {
					if (line.OrderDetail.RelatedOrderDetail > 0) {
						Order.DeleteDetail (Order.FindDetail (line.OrderDetail.RelatedOrderDetail), true);
					}

					Order.DeleteDetail (line.OrderDetail, true);

					activity.SetOdLineDefaultValues(line);

					line.OrderDetail = null;
					line.FreeItem = false;

					Order.RecalculateDiscounts();
					Order.Save ();
					activity.UpdateUi(true);
					NotifyDataSetChanged ();
				}
			}
				
			/// <summary>
			/// After a yes on the confirmation, deletes the Sold, Damaged and Returns details with
			/// their related details, and the Counted detail without a related lookup. Unlike the
			/// other overload, it doesn't reset OdLine state or call NotifyDataSetChanged.
			/// </summary>
			protected void DeleteLine(LineStruct line)
			{
				activity.DisplayDialog (
					activity.GetString (Resource.String.title_deleteLine), 
					"Are you sure you want to delete this line?",
					false,
					activity.GetString(Resource.String.yes),
					activity.GetString(Resource.String.no),
					(b, c)=>
					{
						if (line.Sold.OrderDetail != null)
						{
							Order.DeleteDetail(line.Sold.OrderDetail, true);

							// The related id is read from the detail object just passed to
							// DeleteDetail.
							if (line.Sold.OrderDetail.RelatedOrderDetail > 0) 
							{
								Order.DeleteDetail (Order.FindDetail (line.Sold.OrderDetail.RelatedOrderDetail), true);
							}
						}
							
						if (line.Damaged.OrderDetail != null)
						{
							Order.DeleteDetail(line.Damaged.OrderDetail, true);

							if (line.Damaged.OrderDetail.RelatedOrderDetail > 0) {
								Order.DeleteDetail (Order.FindDetail (line.Damaged.OrderDetail.RelatedOrderDetail), true);
							}
								
						}

						if (line.Returns.OrderDetail != null)
						{
							Order.DeleteDetail(line.Returns.OrderDetail, true);

							if (line.Returns.OrderDetail.RelatedOrderDetail > 0) {
								Order.DeleteDetail (Order.FindDetail (line.Returns.OrderDetail.RelatedOrderDetail), true);
							}							
						}

						if (line.Counted.OrderDetail != null) {
							Order.DeleteDetail (line.Counted.OrderDetail, true);
						}
					
						Order.RecalculateDiscounts();
						Order.Save();
						activity.UpdateUi(true);
					},
					null);
			}

			/// <summary>
			/// Returns 0 when the client has no per-line discount or the discount is 0, and the raw
			/// value for Amount discounts. Otherwise it returns price × qty × Discount. Example:
			/// price 10, qty 3 and Discount 0.1 give 3.
			/// </summary>
			protected double CalculateDiscount(OrderDetail od)
			{
				if (!Order.Client.UseDiscountPerLine)
					return 0;

				if (od.Discount == 0)
					return 0;

				if (od.DiscountType == DiscountType.Amount)
					return od.Discount;

				double qty = od.Qty;

				// For weight products, presale uses Qty × product Weight and other orders use the
				// detail's recorded Weight.
				if (od.Product.SoldByWeight) 
				{
					if (Order.AsPresale)
						qty = qty * od.Product.Weight;
					else
						qty = od.Weight;
				}

				double p = od.Price * qty;

				return p * od.Discount;
			}
				
			/// <summary>
			/// After the first event is skipped, a nonzero number in the price box is replaced by
			/// the product's price times the selected unit's conversion, rounded to Config.Round.
			/// Example: 2.50 with conversion 12 gives 30. A zero or unparsable price is left alone.
			/// </summary>
			protected void UoM_ItemSelected(object sender, AdapterView.ItemSelectedEventArgs e)
			{
				Spinner s = (Spinner)sender;

				var tag = s.Tag as T1;

				if (!tag.UpdatePrice)
				{
					tag.UpdatePrice = true;
					return;
				}

				double p = 0;
				if (tag.PriceET != null)
					double.TryParse(tag.PriceET.Text, out p);

				if (tag.PriceET != null && p != 0)
				{
					string selectedUnit = s.GetItemAtPosition(e.Position).ToString();

					// The unit is matched by display name within the product's family; First
					// throws if no unit matches.
					var selected = UnitOfMeasure.List.First(x=>x.Name == selectedUnit && x.FamilyId == tag.Line.Product.UoMFamily);

					var oldPrice = Product.GetPriceForProduct(tag.Line.Product, Order, tag.Line.IsCredit, tag.Line.Damaged, true);
					var newPrice = Math.Round(oldPrice * selected.Conversion, Config.Round);
					tag.PriceET.Text = newPrice.ToString();
				}
			}
		}
	}
}
