/*
 * Builds the dialog that edits one order line's quantity and its optional fields, and rebuilds
 * saved lines from a temporary file. RestOfTheAddDialog inflates a layout and shows or hides the
 * lot, expiration, comment, price, unit-of-measure, free-item, last-sold-price, discount and
 * reason controls based on Config flags, the order type and the line. It stores state in view Tags
 * (T2, T3, the OdLine, a reason id) so that click handlers such as SelectNoDeliveryReason and
 * UseLastSoldPriceClicked can work from the sender alone. On OK it validates quantity and reason,
 * then passes the widgets themselves to SaveLineFromDialog. LoadList reads tempFile line by line
 * and appends each rebuilt OdLine to the matching catalog item's Values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Support.V4.Widget;
using Android.Support.V7.App;
using Android.Support.V7.Widget;
using Android.Util;
using Android.Views;
using Android.Widget;
using Android.Graphics;
using DrameTia;
using static Android.Views.View.DragShadowBuilder;
using Com.Google.Zxing.Aztec.Encoder;
using Android.Text;
using Xamarin.Essentials;

namespace CalbeRix
{
	public partial class CategoriesActivityNewCatalog : ElmetroScannerActivity
	{
		/// <summary>
		/// Shows a non-cancelable dialog for line l. fromEdit keeps the stored quantity and price
		/// instead of defaults. reasonId is the credit reason to display when the line has no
		/// OrderDetail, and it is passed as 0 when the dialog reopens itself after a missing-reason
		/// warning.
		/// </summary>
		void RestOfTheAddDialog (OdLine l, bool damaged = false, bool fromEdit = false, int reasonId = 0)
		{
			RecordGAEvent ("RestOfTheAddDialog Product Catalog");

			AlertDialog.Builder d = new Android.App.AlertDialog.Builder (this);
			d.SetTitle (l.Product.Name);
			LayoutInflater inflater = LayoutInflater.From (this);
			View view = inflater.Inflate (Resource.Layout.ReturnQty, null);
			var qtyEntry = view.FindViewById<EditText> (Resource.Id.quantityEntry);
			qtyEntry.InputType = InputTypes.NumberFlagDecimal | InputTypes.ClassNumber;
			qtyEntry.Tag = l;
			// Quantity is formatted in the current culture, which matches the culture-dependent
			// float.TryParse in the OK handler. New additions always start at "1".
			qtyEntry.Text = l.Qty.ToString (System.Globalization.CultureInfo.CurrentCulture);
			if (!fromEdit)
				qtyEntry.Text = "1";

			// Presale orders with DontAllowDecimalsInQty drop the decimal flag, overriding the
			// input type set above.
			if (order.AsPresale&& Config.DontAllowDecimalsInQty)
				qtyEntry.InputType= InputTypes.ClassNumber;

			var lotLayout = view.FindViewById<LinearLayout>(Resource.Id.lotLayout);
			var lotLayoutButton = view.FindViewById<LinearLayout>(Resource.Id.lotLayoutButton);

			//Lot
			object lotEntry = null;
			Button expEntry = null;

			if (!order.AsPresale && !damaged)
			{
				if (l.Product.UseLot)
				{
					lotLayout.Visibility = ViewStates.Gone;
					lotLayoutButton.Visibility = ViewStates.Visible;

					lotEntry = view.FindViewById<Button>(Resource.Id.lotButton);
					((Android.Widget.Button)lotEntry).Text = l.Lot;

					var expLayout = view.FindViewById<LinearLayout>(Resource.Id.expLayout);

					if (Config.UseLotExpiration)
					{
						expLayout.Visibility = ViewStates.Visible;

						expEntry = view.FindViewById<Button>(Resource.Id.Expbutton);
						((Android.Widget.Button)expEntry).Text = l.LotExp != DateTime.MinValue ? l.LotExp.ToShortDateString() : "";
						// The Tag holds the ticks of LotExp. DateTime.MinValue shows blank text
						// and has 0 ticks, the same encoding LoadList reads back from field 16.
						expEntry.Tag = l.LotExp.Ticks;
					}
					else
						expLayout.Visibility = ViewStates.Gone;


					((Android.Widget.Button)lotEntry).Tag = new T3 { Line = l, Damaged = damaged, LotButton = (Button)lotEntry, Expiration = expEntry};
					((Android.Widget.Button)lotEntry).Click += ProductLotButton_Click;
				}
				else
				{
					// Lot to reference
					lotLayout.Visibility = l.Product.UseLotAsReference ? ViewStates.Visible : ViewStates.Gone;

					// This entry is filled and later passed on even when lotLayout is Gone because
					// the product does not use its lot as reference.
					lotEntry = view.FindViewById<EditText>(Resource.Id.lotEntry);
					((Android.Widget.EditText)lotEntry).SetSelectAllOnFocus(true);
					((Android.Widget.EditText)lotEntry).Text = l.Lot;

					if (string.IsNullOrEmpty(l.Lot))
					{
						// An empty lot falls back to the product's DEFAULT_LOT extra property, but
						// only if that value is non-empty.
						var vieneInicializado = l.Product.ExtraProperties.FirstOrDefault(x => x.Item1 == "DEFAULT_LOT");

						if (vieneInicializado != null && !string.IsNullOrEmpty(vieneInicializado.Item2))
						{
							((Android.Widget.EditText)lotEntry).Text = vieneInicializado.Item2;
						}
					}

				}
			}
			else
			{
				lotLayout.Visibility = ViewStates.Gone;
				lotLayoutButton.Visibility = ViewStates.Gone;
			}

			// Comment entry
			EditText commentEntry = view.FindViewById<EditText>(Resource.Id.commentEntry);
			// Invisible keeps the comment field's space in the layout, unlike Gone. The Tag is set
			// to the line in both branches.
			if (Config.HideItemComment && (order.OrderType == OrderType.Order || order.OrderType == OrderType.Credit))
			{
				commentEntry.Visibility = ViewStates.Invisible;
			}
			else
			{
				commentEntry.InputType = InputTypes.ClassText;
				qtyEntry.SetSelectAllOnFocus(true);
				commentEntry.Text = l.Comments;
				if (string.IsNullOrEmpty(commentEntry.Text))
				{
                    commentEntry.Hint = GetString(Resource.String.desription);
				}
			}
			commentEntry.Tag = l;



			// Product Price
			var priceLayout = view.FindViewById<LinearLayout>(Resource.Id.priceLayout);
			EditText priceEntry = null;

			// Price is editable when Config allows a change or the user is a vendor. Otherwise
			// priceEntry stays null and the whole price row is hidden.
			bool canChange = Config.CanChangePrice(order, l.Product, l.IsCredit);

			if (canChange || isVendor)
			{
				priceEntry = view.FindViewById<EditText>(Resource.Id.priceEntry);

				priceEntry.InputType = InputTypes.NumberFlagDecimal | InputTypes.ClassNumber;
				priceEntry.SetSelectAllOnFocus(true);
				if (fromEdit)
				{
					priceEntry.Text = l.Price.ToString();
				}
				else
				{
					// New lines get the computed price rounded to Config.Round digits. Edited
					// lines show the stored l.Price unrounded.
					priceEntry.Text = Math.Round(Product.GetPriceForProduct(l.Product, order, asCreditItem, damaged, true), Config.Round).ToString();
				}
			}
			else
			{
				priceLayout.Visibility = ViewStates.Gone;
			}

			// t is shared by the UoM spinner and the free-item checkbox, so both handlers see the
			// same price box and the chosen unit.
			var t = new T2 { Price = priceEntry, Line = l };

			// Unit of Measure
			var uomLayout = view.FindViewById<LinearLayout>(Resource.Id.uomLayout);
			Spinner uomSpinner = null;
			if (!string.IsNullOrEmpty(l.Product.UoMFamily))
			{
				var filteredList = UnitOfMeasure.List.Where(x => x.FamilyId == l.Product.UoMFamily).ToList();
				if (filteredList.Count > 0)
				{
					uomSpinner = view.FindViewById<Spinner>(Resource.Id.uomSpinner);
					ArrayAdapter<string> adapter = new ArrayAdapter<string>(this, Android.Resource.Layout.SimpleSpinnerItem, filteredList.Select(x => x.Name).ToArray());
					adapter.SetDropDownViewResource(Android.Resource.Layout.SimpleSpinnerDropDownItem);
					uomSpinner.Adapter = adapter;

					// An existing UoM is preselected when it is found in the family. t.UoM is set
					// to it even if not found. Without one, credit orders or credit items pick the
					// base unit and others the default unit. If none is flagged, the spinner stays
					// on its first item and t.UoM stays null.
					if (l.UoM != null)
					{
						var idx = filteredList.FindIndex(x => x.Id == l.UoM.Id);
						if (idx != -1)
						{
							uomSpinner.SetSelection(idx);
						}

						t.UoM = l.UoM;
					}
					else
					{
						if (order.OrderType == OrderType.Credit || asCreditItem)
						{
							var idx = filteredList.FindIndex(x => x.IsBase);

							if (idx != -1)
							{
								uomSpinner.SetSelection(idx);
								t.UoM = filteredList[idx];
							}
						}
						else
						{
							var idx = filteredList.FindIndex(x => x.IsDefault);

							if (idx != -1)
							{
								uomSpinner.SetSelection(idx);
								t.UoM = filteredList[idx];
							}
						}
					}

					t.UpdatePrice = !fromEdit;
					uomSpinner.Tag = t;
					uomSpinner.ItemSelected += UoM_ItemSelected;
					// The unit is locked when changes are not allowed, when products are listed
					// per UoM, or when the line comes from an offer.
					uomSpinner.Enabled = Config.CanChangeUoM && !Config.ShowProductsPerUoM && l.Offer == null;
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

			// Mark as free item
			CheckBox freeItem = null;
			var usePriceCB = view.FindViewById<CheckBox>(Resource.Id.useLastSoldPriceCB);
			// The free-item option applies only to plain orders without an offer. A hidden price
			// row is made visible here, while freeItemLayout is hidden.
			if (order.OrderType == OrderType.Order && Config.AllowFreeItems && l.Offer == null)
			{
				var freeItemLayout = view.FindViewById<LinearLayout>(Resource.Id.freeItemLayout);
				if (priceLayout.Visibility == ViewStates.Gone)
				{
					priceLayout.Visibility = ViewStates.Visible;
					freeItemLayout.Visibility = ViewStates.Gone;
				}
				freeItem = view.FindViewById<CheckBox>(Resource.Id.freeItemCheckBox);
				freeItem.Visibility = ViewStates.Visible;
				freeItem.Checked = l.FreeItem;
				if (priceEntry != null)
				{
					priceEntry.Enabled = !freeItem.Checked;
					t.PriceCB = usePriceCB;
					freeItem.Tag = t;
					freeItem.Click += FreeItemClicked;
				}
				else
				{
					// With no price entry, an EditText never added to the view is tagged, so
					// FreeItemClicked always finds a non-null Price.
					freeItem.Tag = new T2 { Price = new EditText(this), Line = l, PriceCB = usePriceCB };
					freeItem.Click += FreeItemClicked;
				}
				
			}

			if (Config.UseLSP && l.Offer == null && l.LastInvoiceDetail != null)
			{
				var freeItemLayout = view.FindViewById<LinearLayout>(Resource.Id.freeItemLayout);
				if (priceLayout.Visibility == ViewStates.Gone)
				{
					priceLayout.Visibility = ViewStates.Visible;
					freeItemLayout.Visibility = ViewStates.Gone;
				}

				usePriceCB.Visibility = ViewStates.Visible;
				// The box starts checked when the current price equals PreviousOrderedPrice, and
				// the price entry is then locked. PriceCB points at the free-item box, which
				// UseLastSoldPriceClicked unchecks. This T2 carries no UoM, so that handler writes
				// the unscaled price.
				usePriceCB.Checked = (l.Price == l.PreviousOrderedPrice);
				if (priceEntry != null)
				{
					priceEntry.Enabled = !usePriceCB.Checked;
					usePriceCB.Tag = new T2 { Price = priceEntry, Line = l, PriceCB = freeItem };
					usePriceCB.Click += UseLastSoldPriceClicked;
				}
				else
				{
					usePriceCB.Tag = new T2 { Price = new EditText(this), Line = l, UoM = t.UoM, PriceCB = freeItem};
					usePriceCB.Click += UseLastSoldPriceClicked;
				}
			}


			var discountLink = view.FindViewById<TextView>(Resource.Id.assignDiscountLink);
			if (order.Client.UseDiscountPerLine)
			{
				if (order.OrderType == OrderType.Order || order.OrderType == OrderType.Credit || order.OrderType == OrderType.Return)
				{
					discountLink.Visibility = ViewStates.Visible;
					discountLink.Tag = l;
					if (fromEdit)
					{
						// Editing shows CalculateDiscount(l) as currency. New lines show
						// l.Discount as currency, or as a percent when the type is Percentage,
						// e.g. Discount 10 shows "10%".
						discountLink.Text = string.Format(GetString(Resource.String.discount_in_money), CalculateDiscount(l).ToString("C"));
					}
					else
					{
						string discstring = l.Discount.ToString("C");
						if (l.Discount > 0 && l.DiscountType == DiscountType.Percentage)
						{
							discstring = l.Discount.ToString() + "%";
						}

						discountLink.Text = string.Format(GetString(Resource.String.discount_in_money), discstring);
					}

					discountLink.PaintFlags = PaintFlags.UnderlineText;
					discountLink.Click += DiscountLink_Click;
				}
			}

			var reasonLayout = view.FindViewById<LinearLayout>(Resource.Id.reasonLayout);
			var reasonButton = view.FindViewById<Button>(Resource.Id.reasonButton);

			List<Reason> reasonsList = new List<Reason>();
			// Delivery lines with an OrderDetail get a clickable No_Delivery reason picker. Credit
			// lines show their Damaged or Return reason on a disabled button, so that reason can
			// only come from the OrderDetail or the reasonId argument.
			if (Config.DeliveryReasonInLine && order.IsDelivery && l.OrderDetail != null)
			{
				reasonsList = Reason.GetReasonsByType(ReasonType.No_Delivery);
				if (reasonsList.Count > 0)
				{
					reasonLayout.Visibility = ViewStates.Visible;
					reasonButton.Click += SelectNoDeliveryReason;

					reasonId = l.OrderDetail.ReasonId;
					var _r = Reason.Find(reasonId);
					if (_r != null)
						reasonButton.Text = _r.Description;
				}
			}
			else if (Config.CreditReasonInLine && l.IsCredit)
			{
				reasonsList = Reason.GetReasonsByType((damaged) ? ReasonType.Damaged : ReasonType.Return);
				if (reasonsList.Count > 0)
				{
					reasonLayout.Visibility = ViewStates.Visible;

					if (l.OrderDetail != null)
					{
						reasonId = l.OrderDetail.ReasonId;
						var _r = Reason.Find(reasonId);
						if (_r != null)
							reasonButton.Text = _r.Description;
					}
					else if (reasonId > 0)
					{
						var reason = Reason.Find(reasonId);
						if (reason != null)
							reasonButton.Text = reason.Description;
					}

					reasonButton.Enabled = false;

				}
			}
			// The Tag is set after both branches so it is always a boxed int, which the OK handler
			// unboxes with (int) casts.
			reasonButton.Tag = reasonId;

			qtyEntry.SetSelectAllOnFocus(true);
			qtyEntry.RequestFocus();

			d.SetView(view);
			d.SetPositiveButton(GetString(Resource.String.ok), (sender1, e1) =>
			{
				// Empty text counts as 0. Unparsable text shows a warning and returns without
				// saving. Parsed values are rounded to Config.Round digits, e.g. 1.236 with Round
				// 2 becomes 1.24.
				float qty = 0;
				if (qtyEntry.Text.Length > 0)
				{
					if (!float.TryParse(qtyEntry.Text, out qty))
					{
						this.DisplayDialog(GetString(Resource.String.warning), GetString(Resource.String.numbertoosmall));
						return;
					}
					else
					{
						qty = Convert.ToSingle(Math.Round(qty, Config.Round));
					}
				}

				// A zero quantity removes the line only when editing. For a new line it simply
				// adds nothing.
				if (qty == 0)
				{
					// Remove from list
					if (fromEdit)
						RemoveFromList(l);

					return;
				}

				// When only kits may be credited, returning a quantity the kit rules reject shows
				// the code of the kit's product and stops.
				if (Config.OnlyKitInCredit && (asCreditItem || asReturnItem))
				{
					// Validation for kit return
					if (!l.Product.AllowChangeProductKitQty(order, qty))
					{
						var p = l.Product.GetProductFromKit(order);
						this.DisplayDialog(GetString(Resource.String.warning), string.Format(GetString(Resource.String.cannotreturnless), p.Code));
						return;
					}
				}

				// When the delivered quantity differs from the ordered one and no reason is
				// picked, a warning reopens this dialog with the same flags and reasonId 0. A
				// matching quantity clears any stored reason.
				if (Config.DeliveryReasonInLine && order.IsDelivery && l.OrderDetail != null)
				{
                    reasonId = (int)reasonButton.Tag;
                    if (l.OrderDetail.Ordered != qty && reasonId == 0 && reasonsList.Count > 0)
					{
                        this.DisplayDialog(GetString(Resource.String.warning), GetString(Resource.String.selectAReasonFor_NoDelivery), (b, c) => { RestOfTheAddDialog(l, damaged, fromEdit, 0); });
                        return;
					}
					else
					{
						if (l.OrderDetail.Ordered == qty)
						{
							l.OrderDetail.ReasonId = 0;
						}
						else
						{
							l.OrderDetail.ReasonId = reasonId;
						}
				
					}

				}
				else if (Config.CreditReasonInLine && l.IsCredit && reasonsList.Count > 0)
				{
                    // For credit lines, any nonzero quantity that is not already rejected needs a
                    // reason id, taken from the disabled button's Tag.
                    reasonId = (int)reasonButton.Tag;
                    if (qty > 0 && reasonId == 0)
					{
                        this.DisplayDialog(GetString(Resource.String.warning), GetString(Resource.String.selectAReasonFor_CreditItem), (b, c) => { RestOfTheAddDialog(l, damaged, fromEdit, 0); });
                        return;
					}
				}

				// The widgets themselves are passed, so SaveLineFromDialog reads their current
				// text, checks and selection.
				SaveLineFromDialog(qty, lotEntry, commentEntry, priceEntry, freeItem, uomSpinner, damaged, fromEdit, reasonId, expEntry);

				// The reset happens after the save call, so the save still sees the line's
				// previous discount.
				if (Config.AllowDiscountPerLine && !fromEdit)
					l.Discount = 0;

			});


			d.SetNegativeButton(GetString(Resource.String.cancel), (sender1, e1) =>
			{

			});

			d.SetCancelable(false);
			AlertDialog alert = d.Create();
			alert.Show();
			// The soft keyboard is forced visible on the shown window so that typing the quantity
			// can start at once.
			alert.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);
		}

		/// <summary>
		/// Click handler for the reason button, and sender must be that Button. The chosen reason's
		/// id goes into its Tag, which the OK handler reads, and its description into its Text.
		/// </summary>
		void SelectNoDeliveryReason(object sender, EventArgs e)
		{
            var reasons = Reason.GetReasonsByType(ReasonType.No_Delivery);
			var context = reasons.Select(x => x.Description).ToList();

			AlertDialog.Builder ladb = new Android.App.AlertDialog.Builder(this);
            ladb.SetTitle(GetString(Resource.String.selectReason));

			// which starts at -1, so nothing is preselected. Confirming without a choice leaves
			// the button unchanged.
			int which = -1;
			ladb.SetSingleChoiceItems(context.ToArray(), which, (sender1, e1) =>
			{
				which = e1.Which;
			});

			ladb.SetPositiveButton(GetString(Resource.String.selectstore), (sender1, e1) =>
			{
				if (which != -1)
				{
					var b = sender as Button;
					b.Tag = reasons[which].Id;
					b.Text = reasons[which].Description;
				}
			});

            ladb.SetNegativeButton(GetString(Resource.String.cancel), (s1, e1) =>
			{
				return;
			});

			ladb.SetCancelable(true);
			var adlgStores = ladb.Create();
			adlgStores.Show();
		}

		/// <summary>
		/// Checked uses PreviousOrderedPrice, locks the entry and unchecks the linked checkbox.
		/// Unchecked restores Price, or ExpectedPrice when Price is 0 or less.
		/// </summary>
		void UseLastSoldPriceClicked(object sender, EventArgs e)
		{
			try
			{
				var cb = sender as CheckBox;
				var t = cb.Tag as T2;

				double p = 0;
				if (cb.Checked)
				{
					p = t.Line.PreviousOrderedPrice;
					t.Price.Enabled = false;

					if (t.PriceCB != null)
						t.PriceCB.Checked = false;
				}
				else
				{
					p = t.Line.Price > 0 ? t.Line.Price : t.Line.ExpectedPrice;
					t.Price.Enabled = true;
				}
				
				// With a unit, the price is scaled by its Conversion. The unchecked case always
				// scales ExpectedPrice, e.g. ExpectedPrice 2.5 with Conversion 12 gives 30. Any
				// exception is only logged.
				if (t.UoM != null)
				{
					var newP = Math.Round((cb.Checked ? p : t.Line.ExpectedPrice) * t.UoM.Conversion, Config.Round);
					t.Price.Text = newP.ToString();
				}
				else
					t.Price.Text = p.ToString();
			}
			catch (Exception ex)
			{
				Logger.CreateLog(ex);
			}

		}

		/// <summary>
		/// Each line of tempFile is one OdLine with fields split on '\x14'. Fields 0 to 6 are
		/// required and fields 7 to 16 are optional, so shorter lines keep defaults. A line is
		/// skipped when its product id is not among products, and a malformed line is logged and
		/// skipped without stopping the loop.
		/// </summary>
		void LoadList (List<CatalogItem> products)
		{
			using (var sr = new StreamReader(tempFile))
			{
				string line;
				while ((line = sr.ReadLine()) != null)
				{
					try
					{
						var strs = line.Split('\x14');
						// Product id and quantity are parsed with the invariant culture, while the
						// remaining numeric fields use the current culture.
						int productID = Convert.ToInt32(strs[0], System.Globalization.CultureInfo.InvariantCulture);

						var p = products.FirstOrDefault(x => x.Product.ProductId == productID);

						if (p == null)
							continue;


						float f = Convert.ToSingle(strs[1], System.Globalization.CultureInfo.InvariantCulture);
						string comments = strs[2];
						string lot = strs[3];
						bool damaged = Convert.ToInt32(strs[4]) > 0;
						double price = Convert.ToDouble(strs[5]);
						var id = strs[6];



						int uomId = 0;
						if (strs.Length > 7)
							uomId = Convert.ToInt32(strs[7]);

						bool freeItem = false;
						if (strs.Length > 8)
							freeItem = Convert.ToInt32(strs[8]) > 0;

						int offerId = 0;
						if (strs.Length > 9)
							offerId = Convert.ToInt32(strs[9]);

						var dLine = new OdLine() { Product = Product.Find(productID, false), Qty = f, Comments = comments, Lot = lot, Damaged = damaged, Price = price,
							UoM = UnitOfMeasure.List.FirstOrDefault(x=>x.Id == uomId), FreeItem = freeItem };

						// Offer becomes the first offer with the stored id, or null when none
						// matches.
						dLine.Offer = Offer.OfferList.FirstOrDefault(x => x.OfferId == offerId);


						if (strs.Length > 10)
							dLine.ExpectedPrice = Convert.ToDouble(strs[10]);

						if (strs.Length > 11)
							dLine.IsCredit = Convert.ToInt32(strs[11]) > 0;


						if (strs.Length > 12)
							dLine.Deleted = Convert.ToInt32(strs[12]) > 0;

						if (strs.Length > 13)
							dLine.Discount = Convert.ToDouble(strs[13]);

						if (strs.Length > 14)
							dLine.DiscountType= (DiscountType) Convert.ToInt32(strs[14]);

						if (strs.Length > 15)
							dLine.ReasonId = Convert.ToInt32(strs[15]);

						if (strs.Length > 16)
							dLine.LotExp = new DateTime(Convert.ToInt64(strs[16]));

						p.Values.Add(dLine);
					}
					catch (Exception ex)
					{
						Logger.CreateLog(ex);
					}
				}
				
				sr.Close();
			}
		}
	}
}
