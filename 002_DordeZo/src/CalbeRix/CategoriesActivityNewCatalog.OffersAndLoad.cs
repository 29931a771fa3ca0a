/*
 * Builds and edits the lines of the current order from a product catalog screen: it applies an
 * offer to a line, shows the quantity, comment and unit dialog for adding or editing a product,
 * and routes an add click through a credit-type choice. AddOfferToLine checks inventory, prices by
 * offer type and then either appends a new line through AddToList or rewrites the passed line in
 * place. The dialog's add button either merges into a similar line found by GetSimilar, creates a
 * line, updates the edited one or removes it, and then refreshes the shared adapter. The methods
 * share the activity's order, asCreditItem and adapter state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Text;
using Android.Views;
using Android.Views.Animations;
using Android.Widget;
using DrameTia;


namespace CalbeRix {
	public partial class CategoriesActivityNewCatalog : ElmetroScannerActivity {

		/// <summary>
		/// qty stays in the chosen unit and is what gets stored on the line, while q is its
		/// converted amount used only for the inventory checks; an offer type matching no branch
		/// leaves everything unchanged.
		/// </summary>
		void AddOfferToLine(DrameTia.Offer offer, OdLine line, float qty, bool fromEdit, UnitOfMeasure uom, bool damaged) {
			RecordGAEvent("AddOfferToLine Product Catalog");
			float q = qty;
			// Conversion applies only when the offer carries a unit id; for example qty 2 with a
			// Conversion of 12 gives q 24.
			if (uom != null && offer.UnitOfMeasureId != 0)
				q *= uom.Conversion;

			if (offer.Type == OfferType.QtyQty) {
				float minQty = offer.GetBaseMinQty();
				float freeQty = offer.GetBaseFreeQty();

				// The cast truncates to whole offer groups: q 25 with a min of 10 gives 2 groups,
				// and with 1 free per group the inventory must cover 27.
				int groupNum = (int)(q / minQty);
				float availableFree = groupNum * freeQty;

				// Short inventory shows a warning and returns before any line is created or
				// changed.
				if (offer.Product.GetInventory(order.AsPresale, true) < q + availableFree) {
					this.DisplayDialog (GetString(Resource.String.warning), GetString(Resource.String.notenoughitems));
					return;
				}

				// This offer type takes the client's regular product price rather than a price
				// from the offer.
				double price = DrameTia.Product.GetPriceForProduct(offer.Product, order.Client,true, true);

				// A new line copies only Product from the passed line and leaves that line
				// untouched; in the edit branch the passed line is changed in place, and neither
				// branch calls SaveList here.
				if (!fromEdit) {
					DrameTia.OdLine l = new DrameTia.OdLine ();
					l.Product = line.Product;
					l.Qty = qty;

					l.Price = price;
					l.UoM = uom;
					l.Comments = string.Format (GetString (Resource.String.hadtoadd), offer.ToString ());
					l.IsCredit = asCreditItem;
                    l.Damaged = damaged;
					l.Offer = offer;

					AddToList (l);
				}
				else {
					line.Qty = qty;
					line.Price = price;
					line.UoM = uom;
					line.Comments = string.Format (GetString (Resource.String.hadtoadd), offer.ToString ());
					line.IsCredit = asCreditItem;
                    line.Damaged = damaged;
					line.Offer = offer;
				}

			}
			else if (offer.Type == OfferType.QtyPrice) {
				// Unlike the quantity offers, no free units are added to the amount checked
				// against inventory.
				if (offer.Product.GetInventory(order.AsPresale, true) < q) {
					this.DisplayDialog (GetString(Resource.String.warning), GetString(Resource.String.notenoughitems));
					return;
				}

				double price = offer.Price;
				// The offer price is per offer unit, so it is divided down to a base-unit price
				// and multiplied back up to the chosen unit: 12 with an offer Conversion of 12
				// gives 1, and a chosen Conversion of 6 gives 6. If the offer's unit is not found,
				// offer.Price is used unchanged.
				UnitOfMeasure offerUoM = UnitOfMeasure.List.FirstOrDefault(x => x.Id == offer.UnitOfMeasureId);
				if (offerUoM != null )
				{
					price /= offerUoM.Conversion;
					if (uom != null)
						price *= uom.Conversion;
				}

				if (!fromEdit) {
					DrameTia.OdLine l = new DrameTia.OdLine ();
					l.Product = line.Product;
					l.Qty = qty;
					l.Price = price;
					l.UoM = uom;
					l.Comments = GetString (Resource.String.pricedioffer) + offer.ToString ();
					l.IsCredit = asCreditItem;
                    l.Damaged = damaged;
					l.Offer = offer;


					AddToList (l);
				}
				else {
					line.Qty = qty;
					line.Price = price;
					line.UoM = uom;
					line.Comments = GetString (Resource.String.pricedioffer) + offer.ToString ();
					line.IsCredit = asCreditItem;
                    line.Damaged = damaged;
					line.Offer = offer;
				}


			}
			else if (offer.Type == OfferType.QtyQtyPrice) {
				// This type takes the same inventory check and pricing as QtyQty.
				float minQty = offer.GetBaseMinQty();
				float freeQty = offer.GetBaseFreeQty();

				int groupNum = (int)(q / minQty);
				float availableFree = groupNum * freeQty;

				if (offer.Product.GetInventory(order.AsPresale, true) < q + availableFree) {
					this.DisplayDialog (GetString(Resource.String.warning), GetString(Resource.String.notenoughitems));
					return;
				}

				double price = DrameTia.Product.GetPriceForProduct(offer.Product, order.Client, true, true);

				if (!fromEdit) {
					DrameTia.OdLine l = new DrameTia.OdLine ();
					l.Product = line.Product;
					l.Qty = qty;

					l.Price = price;
					l.UoM = uom;
					l.Comments = string.Format (GetString (Resource.String.hadtoadd), offer.ToString ());
					l.IsCredit = asCreditItem;
                    l.Damaged = damaged;
					l.Offer = offer;

					AddToList (l);
				}
				else {
					line.Qty = qty;
					line.Price = price;
					line.UoM = uom;
					line.Comments = string.Format (GetString (Resource.String.hadtoadd), offer.ToString ());
					line.IsCredit = asCreditItem;
                    line.Damaged = damaged;
					line.Offer = offer;
				}

			}
		}

		/// <summary>
		/// The dialog's quantity box starts at the line's Qty when editing and at 1 for a new add.
		/// </summary>
		private void RestOfTheAddDialogLoad(OdLine l, bool fromEdit = false) {
			RecordGAEvent("RestOfTheAddDialogLoad Product Catalog");
			AlertDialog.Builder alertDiag = new AlertDialog.Builder(this);
			alertDiag.SetTitle(l.Product.Name);


			LayoutInflater factory = LayoutInflater.From(this);
			View view = factory.Inflate(Resource.Layout.add_product_label, null);

			TextView cancelBox = view.FindViewById<TextView>(Resource.Id.qtyLabel);

			EditText edit1 = view.FindViewById<EditText>(Resource.Id.boxQtyEdit);
			edit1.InputType = global::Android.Text.InputTypes.ClassNumber | global::Android.Text.InputTypes.NumberFlagDecimal;
			edit1.Tag = l;
			edit1.Text = l.Qty.ToString(CultureInfo.CurrentCulture);

			// The label reads as weight only when the product is both sold and inventoried by
			// weight.
			if (l.Product.SoldByWeight && l.Product.InventoryByWeight)
				cancelBox.Text = GetString(Resource.String.weight);


			if (!fromEdit) {
				edit1.Text = "1";
			}

			LinearLayout boxQtyLayout = view.FindViewById<LinearLayout>(Resource.Id.boxQtyLayout);
			LinearLayout quantityLayout = view.FindViewById<LinearLayout>(Resource.Id.qtyLayout);

			// The box quantity, quantity, lot and damaged sections are never shown by this dialog.
			boxQtyLayout.Visibility = ViewStates.Gone;
			quantityLayout.Visibility = ViewStates.Gone;

			LinearLayout lotLayout = view.FindViewById<LinearLayout>(Resource.Id.lotLayout);
			Button lotButton = view.FindViewById<Button>(Resource.Id.lotButton);
			lotLayout.Visibility = ViewStates.Gone;

			EditText comment = view.FindViewById<EditText>(Resource.Id.comments);
			
			// Invisible keeps the comment box's space in the layout; its Tag is set either way.
			if (Config.HideItemComment && (order.OrderType == OrderType.Order || order.OrderType == OrderType.Credit)) {
				comment.Visibility = ViewStates.Invisible;
			}
			else {
				comment.InputType = global::Android.Text.InputTypes.ClassText;
				edit1.SetSelectAllOnFocus(true);

				comment.Text = l.Comments;
				if (string.IsNullOrEmpty(comment.Text))
					comment.Hint = GetString(Resource.String.comments);
			}
			comment.Tag = l;

			LinearLayout damagedLayout = view.FindViewById<LinearLayout>(Resource.Id.damageRadioLayout);
			damagedLayout.Visibility = ViewStates.Gone;

			LinearLayout uomLayout = view.FindViewById<LinearLayout>(Resource.Id.uomLayout);
			Spinner uomSpinner = null;

			// A unit spinner appears only for a product with a unit family and a line without an
			// offer. Selection prefers the line's current unit, then the base unit for credit
			// orders or credit items, then the family default; with no match the first entry stays
			// selected.
			if (!string.IsNullOrEmpty(l.Product.UoMFamily) && l.Offer == null) {
				var uoms = UnitOfMeasure.List.Where(x => x.FamilyId == l.Product.UoMFamily).ToList();
				if (uoms.Count > 0) {
					uomSpinner = view.FindViewById<Spinner>(Resource.Id.uomSpiner);
					ArrayAdapter<string> dataAdapter = new ArrayAdapter<string>(this, Android.Resource.Layout.SimpleSpinnerItem, uoms.Select(x => x.Name).ToArray());
					dataAdapter.SetDropDownViewResource(Android.Resource.Layout.SimpleSpinnerDropDownItem);
					uomSpinner.Adapter = dataAdapter;

					if (l.UoM != null) {
						int ind = uoms.FindIndex(x => x.Id == l.UoM.Id);
						if (ind != -1)
							uomSpinner.SetSelection(ind);
					}
					else if (order.OrderType == OrderType.Credit || asCreditItem) {
						int ind = uoms.FindIndex(x => x.IsBase);
						if (ind != -1)
							uomSpinner.SetSelection(ind);
					}
					else {
						int ind = uoms.FindIndex(x => x.IsDefault);
						if (ind != -1)
							uomSpinner.SetSelection(ind);
					}

                    // The spinner is read-only unless units may be changed in load and products
                    // are not shown per unit.
                    uomSpinner.Enabled = Config.CanChangeUomInLoad && !Config.ShowProductsPerUoM;
				}
				else
					uomLayout.Visibility = ViewStates.Gone;
			}
			else
				uomLayout.Visibility = ViewStates.Gone;


			edit1.SetSelectAllOnFocus(true);
			edit1.RequestFocus();

			alertDiag.SetView(view);
			alertDiag.SetPositiveButton(GetString(Resource.String.add), (sender1, e1) => {
				float quantity = 0;
				// Empty text leaves quantity at 0; parsed text is rounded to Config.Round
				// decimals.
				if (edit1.Text.Length > 0) {
					if (!float.TryParse(edit1.Text, out quantity)) {
						this.DisplayDialog(this.GetString(Resource.String.invalidquantity), this.GetString(Resource.String.invalidquantityBody));
						return;
					}
					else
						quantity = Convert.ToSingle(Math.Round(quantity, Config.Round));
				}


				// A zero quantity removes the line when editing and does nothing for a new add.
				if (quantity == 0) {
					if (fromEdit) {
						RemoveFromList(l);
					}
					return;
				}

				// The stored price starts from ExpectedPrice and is scaled by the chosen unit's
				// conversion, so 2.5 with a Conversion of 12 gives 30.
				double _price = l.ExpectedPrice;
				UnitOfMeasure uom = null;
				if (uomSpinner != null && !string.IsNullOrEmpty(l.Product.UoMFamily)) {
					var selectedUnit = uomSpinner.SelectedItem.ToString();
					uom = UnitOfMeasure.List.First(x => x.Name == selectedUnit && x.FamilyId == l.Product.UoMFamily);
					_price *= uom.Conversion;
				}

				// The lookup uses the line's existing Price and Lot together with the newly chosen
				// unit.
				OdLine similarLine = GetSimilar(l.Product, l.Price, l.Lot, uom, false, false, 0);

				if (!fromEdit) {
					// A new add folds into a different matching line by adding its quantity and
					// replacing its comments; otherwise a fresh line keeps the original
					// ExpectedPrice.
					if (similarLine != null && similarLine != l) {
						similarLine.Qty += quantity;
						similarLine.Comments = comment.Text;
						SaveList();
					}
					else {
						OdLine l1 = new OdLine() { Product = l.Product, Qty = quantity, UoM = uom, Comments = comment.Text, Price = _price, ExpectedPrice = l.ExpectedPrice};
						AddToList(l1);
					}
				}
				else {
					// When editing, a different matching line absorbs the quantity and the edited
					// line is removed; otherwise the edited line is updated and saved.
					if (similarLine != null && similarLine != l) {
						similarLine.Qty += quantity;
						similarLine.Comments = comment.Text;
						RemoveFromList(l);
					}
					else {
						l.Qty = quantity;
						l.UoM = uom;
						l.Price = _price;
						l.Comments = comment.Text;
						SaveList();
					}
				}

				// Reached on every path that did not return early.
				adapter.NotifyDataSetChanged();
		});

			alertDiag.SetNegativeButton(GetString(Resource.String.cancel), (sender1, e1) => { });
			// Only the two buttons dismiss the dialog.
			alertDiag.SetCancelable(false);
			Dialog diag = alertDiag.Create();
			diag.Show();
			// Keeps the keyboard up for typing the quantity.
			diag.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);
		}

		public void AddButton_Click(OdLine l, double price) {
			RecordGAEvent("AddButton_Click Product Catalog");
			// position is cleared before the null check, so it is reset even when nothing is
			// added.
			position = -1;
			if (l == null)
				return;

			// For credit items the third argument comes from the return-item flag on
			// return-invoice credit orders, from whether the configured default type is "dump" in
			// any letter case, or from the user's choice.
			if (asCreditItem) {
				if (Config.UseReturnInvoice && order.OrderType == OrderType.Credit) {
					RestOfTheAddDialogWithPrice(l, price, !asReturnItem, false);
				}
				else if (!string.IsNullOrEmpty(Config.DefaultCreditDetType)) {
					RestOfTheAddDialogWithPrice(l, price, Config.DefaultCreditDetType.ToLower() == "dump", false);
				}
				else {
					AlertDialog.Builder alert = new AlertDialog.Builder(this);
					alert.SetTitle(GetString(Resource.String.creditype));
					string[] items = { GetString(Resource.String.goodcondition), GetString(Resource.String.damaged) };
					// which starts at 0 so the first item is preselected, and the OK handler
					// passes true only when that first item is chosen.
					int which = 0;
					alert.SetSingleChoiceItems(items, which, (sender1, e1) => {
						which = e1.Which;
					});

					alert.SetPositiveButton(GetString(Resource.String.ok), (sender1, e1) => {
						if (which > -1) {
							RestOfTheAddDialogWithPrice(l, price, which == 0, false);
						}
					});

					alert.SetNegativeButton(GetString(Resource.String.cancel), (b, c) => { });

					Dialog create = alert.Create();
					alert.SetCancelable(false);
					create.Show();
				}
			}
			else {
				// Non-credit items always pass false.
				RestOfTheAddDialogWithPrice(l, price, false, false);
			}
		}
	}
}
