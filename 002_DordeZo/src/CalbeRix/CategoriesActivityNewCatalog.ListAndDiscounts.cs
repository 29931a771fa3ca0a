/*
 * Keeps the catalog screen's order lines in memory and on disk, and edits per-line discounts.
 * SaveLineFromDialog is the entry point for the add/edit dialog: it works out price, unit and lot,
 * and builds a line through UtilAdd.Add. It then folds that line into a similar line, or hands it
 * to AddToList or RemoveFromList, or updates the source line in place, and finally calls
 * SaveOrder. Most list changes end in SaveList, which rewrites tempFile from the products list
 * under FileOperationsLocker.lockFilesObject. DiscountLink_Click and CalculateDiscount use the
 * same rule for the quantity a percent discount applies to.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;

using Android.App;
using Android.Content;
using Android.Views;
using Android.Widget;
using Android.OS;
using Android.Graphics;
using Android.Graphics.Drawables;
using DrameTia;
using Android.Text;
using ElmetroMigration;

namespace CalbeRix
{
	public partial class CategoriesActivityNewCatalog : ElmetroScannerActivity
    {
		/// <summary>
		/// Rewrites tempFile from scratch with one text line per OdLine across every CatalogItem,
		/// with fields in a fixed order separated by the 0x14 character, so any reader must split
		/// in that same order. Null Lot, OrderDetail, UoM and Offer are written as empty or 0.
		/// Errors go to TrackError and are not rethrown.
		/// </summary>
		public void SaveList()
		{
			// Held across both the delete and the write, so other code locking the same object
			// never sees the file between the two.
			lock (FileOperationsLocker.lockFilesObject)
			{
				try
				{
					if (System.IO.File.Exists(tempFile))
						System.IO.File.Delete(tempFile);

					using (StreamWriter sw = new StreamWriter(tempFile, false))
					{
						foreach (CatalogItem it in products)
						{
							foreach (OdLine odLine in it.Values)
							{
								sw.Write(odLine.Product.ProductId);
								sw.Write(Convert.ToChar(0x14));
								sw.Write(odLine.Qty);
								sw.Write(Convert.ToChar(0x14));
								// CR and LF become spaces so free text cannot split one record
								// across two lines.
								sw.Write(odLine.Comments.Replace('\r', ' ').Replace('\n', ' '));
								sw.Write(Convert.ToChar(0x14));
								sw.Write(odLine.Lot == null ? string.Empty : odLine.Lot.Replace('\r', ' ').Replace('\n', ' '));
								sw.Write(Convert.ToChar(0x14));
								sw.Write(odLine.Damaged ? "1" : "0");
								sw.Write(Convert.ToChar(0x14));
								sw.Write(odLine.Price.ToString());
								sw.Write(Convert.ToChar(0x14));
								sw.Write(odLine.OrderDetail == null ? "" : odLine.OrderDetail.OriginalId);
								sw.Write(Convert.ToChar(0x14));
								sw.Write(odLine.UoM == null ? 0 : odLine.UoM.Id);
								sw.Write(Convert.ToChar(0x14));
								sw.Write(odLine.FreeItem ? "1" : "0");
								sw.Write(Convert.ToChar(0x14));
								sw.Write(odLine.Offer == null ? 0 : odLine.Offer.OfferId);
								sw.Write(Convert.ToChar(0x14));
								sw.Write(odLine.ExpectedPrice.ToString());
								sw.Write(Convert.ToChar(0x14));
								sw.Write(odLine.IsCredit ? "1" : "0");
								sw.Write(Convert.ToChar(0x14));
								sw.Write(odLine.Deleted ? "1" : "0");
								sw.Write(Convert.ToChar(0x14));
								sw.Write(odLine.Discount);
								sw.Write(Convert.ToChar(0x14));
								sw.Write((int)odLine.DiscountType);
								sw.Write(Convert.ToChar(0x14));
								sw.Write(odLine.ReasonId);
								sw.Write(Convert.ToChar(0x14));
								// The lot expiry is stored as raw ticks, so DateTime.MinValue is
								// written as 0.
								sw.Write(odLine.LotExp.Ticks);
								sw.WriteLine();
							}
						}

						sw.Close();
					}
				}
				catch (Exception ex)
				{
					TrackError(ex);
				}
			}
		}


		/// <summary>
		/// The clicked TextView's Tag carries the OdLine being edited. The dialog is prefilled from
		/// the line's Discount and DiscountType, and only OK writes back to the line and the link
		/// text.
		/// </summary>
		void DiscountLink_Click(object sender, EventArgs e)
		{
			RecordGAEvent("RestOfTheAddDialog Product Catalog");
			OdLine orderDetail = (sender as TextView).Tag as OdLine;

			var builder1 = new AlertDialog.Builder(this);
			builder1.SetTitle(orderDetail.Product.Name);
			LayoutInflater inflater = LayoutInflater.From(this);
			View discountDialogView = inflater.Inflate(Resource.Layout.AddDiscountLayout, null);


			var percentage = discountDialogView.FindViewById<RadioButton>(Resource.Id.radioButtonPercentage);
			var percentageQty = discountDialogView.FindViewById<EditText>(Resource.Id.eTextPercentage);
			var percentageAmount = discountDialogView.FindViewById<TextView>(Resource.Id.textViewPercentage);

			var amount = discountDialogView.FindViewById<RadioButton>(Resource.Id.radioButtonAmout);
			var amountQty = discountDialogView.FindViewById<EditText>(Resource.Id.eTextAmount);

			percentageQty.InputType = Android.Text.InputTypes.NumberFlagDecimal;
			amountQty.InputType = Android.Text.InputTypes.NumberFlagDecimal;

			// Enables only the input for the checked mode and recomputes the percent preview. For
			// sold-by-weight products, presale multiplies Qty by Product.Weight; otherwise the
			// line's own Weight replaces it. Example: Price 2.50, Qty 4 and 10% give pq 10 and a
			// preview of 1.00.
			Action updateText = () =>
				{
					if (percentage.Checked)
					{
						amountQty.Enabled = false;
						percentageQty.Enabled = true;
						percentageAmount.Visibility = ViewStates.Invisible;

						double dProc = 0;

						Double.TryParse(percentageQty.Text, out dProc);

						double q = orderDetail.Qty;

						if (orderDetail.Product.SoldByWeight)
						{
							if (order.AsPresale)
								q *= orderDetail.Product.Weight;
							else
								q = orderDetail.Weight;
						}

						double pq = orderDetail.Price * q;
						double pqdTest = pq * dProc / 100;

						percentageAmount.Text = pqdTest.ToString("C");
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

			percentageQty.TextChanged += delegate
				{
					double dProc = 0;

					Double.TryParse(percentageQty.Text, out dProc);

					// Here a zero quantity counts as one, so the preview shows a per-unit amount
					// before any quantity exists; updateText uses Qty as it is.
					double q = orderDetail.Qty == 0 ? 1 : orderDetail.Qty;

					if (orderDetail.Product.SoldByWeight)
					{
						if (order.AsPresale)
							q *= orderDetail.Product.Weight;
						else
							q = orderDetail.Weight;
					}

					double pq = orderDetail.Price * q;
					double pqdTest = pq * dProc / 100;

					percentageAmount.Text = pqdTest.ToString("C");
				};


			// The two radio buttons are kept exclusive by hand: clicking one sets the other to the
			// opposite state.
			percentage.Click += delegate
				{
					amount.Checked = !percentage.Checked;

					updateText();
				};

			amount.Click += delegate
				{
					percentage.Checked = !amount.Checked;

					updateText();
				};

			// Prefills only when a discount exists; with none, neither button is checked and
			// updateText disables both inputs.
			if (orderDetail.Discount > 0)
			{
				if (orderDetail.DiscountType == DiscountType.Amount)
				{
					amount.Checked = true;
					amountQty.Text = orderDetail.Discount.ToString();
				}
				else
				{
					percentage.Checked = true;
					percentageQty.Text = orderDetail.Discount.ToString();
				}
			}

			updateText();

			builder1.SetView(discountDialogView);
			// Anything other than a checked percent button, including no selection, is saved as an
			// Amount discount. Unparsable text saves 0, because TryParse outputs 0 on failure.
			builder1.SetPositiveButton(GetString(Resource.String.ok), delegate (object sender1, DialogClickEventArgs e1)
				{
					string text = "";

					if (percentage.Checked)
					{
						orderDetail.DiscountType = DiscountType.Percent;
						double dProc = 0;
						Double.TryParse(percentageQty.Text, out dProc);
						orderDetail.Discount = dProc;
						text = percentageQty.Text + "%";
					}
					else
					{
						orderDetail.DiscountType = DiscountType.Amount;
						double dAmt = 0;
						Double.TryParse(amountQty.Text, out dAmt);
						orderDetail.Discount = dAmt;
						text = dAmt.ToString("C");
					}

					(sender as TextView).Text = string.Format(base.GetString(Resource.String.discountamt), text);

				});

			builder1.SetNegativeButton(GetString(Resource.String.cancel), delegate (object sender1, DialogClickEventArgs e1)
				{
					// do nothing
				});

			// The dialog is not cancelable, so it closes only through OK or Cancel.
			builder1.SetCancelable(false);

			AlertDialog alert = builder1.Create();
			alert.Show();
			// Opens the keyboard at once for the numeric fields.
			alert.Window.SetSoftInputMode(Android.Views.SoftInput.StateVisible);
		}


		/// <summary>
		/// Merges line into the CatalogItem for its product. When Config.ShowProductsPerUoM is set,
		/// that item must also have no UoM or the same UoM id. A matching existing value gets
		/// line.Qty added; otherwise line is appended. When no CatalogItem matches, nothing is
		/// stored or saved.
		/// </summary>
		private void AddToList(OdLine line)
		{
			RecordGAEvent("AddToList Product Catalog. Product=" + line.Product.Name + " Qty=" + line.Qty.ToString());

			CatalogItem currentCatalogItem = null;
			OdLine currentODLine = null;

			if (Config.ShowProductsPerUoM)
				currentCatalogItem = products.FirstOrDefault(x => x.Product.ProductId == line.Product.ProductId &&
					(x.Line.UoM == null || (x.Line.UoM != null && line.UoM != null && x.Line.UoM.Id == line.UoM.Id)));
			else
				currentCatalogItem = products.FirstOrDefault(x => x.Product.ProductId == line.Product.ProductId);

			if (currentCatalogItem != null && currentCatalogItem.Values.Count > 0)
			{
				if (line.UoM != null)
				{
					// For a line with a unit, a value matches on UoM, then on equal non-empty
					// lots. Failing that, it matches on price, credit, damaged and reason.
					currentODLine = currentCatalogItem.Values.Where(x => x.Product.ProductId == line.Product.ProductId &&
						x.UoM == line.UoM &&
						(x.Lot == line.Lot && !string.IsNullOrEmpty(line.Lot) ? x.Lot == line.Lot : (x.Price == line.Price && x.IsCredit == line.IsCredit && x.Damaged == line.Damaged && x.ReasonId == line.ReasonId))).FirstOrDefault();

					if (currentODLine != null)
					{
						// Removed here and re-added below, so the merged line ends up last in
						// Values.
						currentCatalogItem.Values.Remove(currentODLine);
						currentODLine.Qty += line.Qty;
					}
				}
				else
				{
					currentODLine = currentCatalogItem.Values.Where(x => x.Product.ProductId == line.Product.ProductId &&
						!string.IsNullOrEmpty(line.Lot) ? x.Lot == line.Lot : (x.Price == line.Price && x.IsCredit == line.IsCredit && x.Damaged == line.Damaged && x.ReasonId == line.ReasonId)).FirstOrDefault();

					if (currentODLine != null)
					{
						currentCatalogItem.Values.Remove(currentODLine);
						currentODLine.Qty += line.Qty;
					}
				}
			}				

			if (currentCatalogItem != null)
			{
				if (currentODLine != null)
					currentCatalogItem.Values.Add(currentODLine);
				else
					currentCatalogItem.Values.Add(line);

				SaveList();
			}
		}

		/// <summary>
		/// A line tied to a server order detail is kept with Qty 0 and Deleted set, which SaveList
		/// writes as its deleted flag. A local-only line is dropped from its product's Values. The
		/// list is then resorted, the adapter refreshed and the file rewritten.
		/// </summary>
		private void RemoveFromList(OdLine line)
		{
			RecordGAEvent("RemoveFromList Product Catalog. Product=" + line.Product.Name + " Qty=" + line.Qty.ToString());

			line.Qty = 0;

			if (line.OrderDetail != null)
			{
				line.Deleted = true;  // to delete it in server
			}
			else {
				CatalogItem currentCatalogItem = products.FirstOrDefault(x => x.Product.ProductId == line.Product.ProductId);
		
				if (currentCatalogItem != null)
					currentCatalogItem.Values.Remove(line);
			}
		
			products = SortDetails.SortedDetailsInProduct(products).ToList();
			adapter.NotifyDataSetChanged();
			SaveList();
		}

		/// <summary>
		/// Returns the money value of a line's discount. It is 0 when the client has per-line
		/// discounts off or the line has none. Amount discounts are per unit: 0.50 on Qty 4 gives
		/// 2.00. Percent discounts apply to price times quantity: presale Qty 3 with Product.Weight
		/// 2 gives q 6, so Price 1.50 at 10% gives 0.90.
		/// </summary>
		private double CalculateDiscount(OdLine od)
		{
			if (!order.Client.UseDiscountPerLine)
				return 0;

			if (od.Discount == 0)
				return 0;

			if (od.DiscountType == DiscountType.Amount)
				return od.Discount * od.Qty;

			double q = od.Qty;

			if (od.Product.SoldByWeight)
			{
				if (order.AsPresale)
					q *= od.Product.Weight;
				else
					q = od.Weight;
			}

			double pq = od.Price * q;

			return pq * od.Discount / 100;
		}

		/// <summary>
		/// The source OdLine comes from commentEntry's Tag. uomEntry, priceEntry, freeItemEntry,
		/// lotEntry and expEntry may be null, and each is then skipped.
		/// </summary>
		private void SaveLineFromDialog(float qty, object lotEntry, EditText commentEntry, EditText priceEntry, CheckBox freeItemEntry, Spinner uomEntry, bool damaged, bool fromEdit, int reasonId, Button expEntry)
		{
			try
			{
				OdLine orderDetail = (commentEntry).Tag as OdLine;
				double price = orderDetail.Price;
				UnitOfMeasure uom = null;
				string lot = string.Empty;
				string comment = commentEntry.Text;
				bool freeItem = freeItemEntry != null && freeItemEntry.Checked;


				// Damaged goods are not treated as credit even when the source line is a credit
				// line.
				bool isCredit = orderDetail.IsCredit && !damaged;
				bool isSell = !orderDetail.IsCredit;

				if (uomEntry != null && !string.IsNullOrEmpty(orderDetail.Product.UoMFamily))
				{
					var selectedUnit = uomEntry.SelectedItem.ToString();
					// First needs a unit with the selected name inside the product's UoMFamily.
					uom = UnitOfMeasure.List.First(x => x.Name == selectedUnit && x.FamilyId == orderDetail.Product.UoMFamily);
				}

				// A parsable typed price wins; free items cost 0. Otherwise the price is the
				// stored expected price of an ordered detail, reduced to the base unit, or else
				// the catalog price, and then scaled to the chosen unit. Example: ExpectedPrice 12
				// with OriginalUoM.Conversion 12 gives 1, and a chosen unit with Conversion 6
				// gives 6.
				if (priceEntry != null && Double.TryParse(priceEntry.Text, out price))
				{
					price = Convert.ToDouble(priceEntry.Text);
				}
				else if (freeItem)   // sets the price in zero
				{
					price = 0;
				}
					else 
					{
						if (orderDetail.OrderDetail != null && orderDetail.OrderDetail.Ordered > 0)
						{
							price = orderDetail.OrderDetail.ExpectedPrice;

							if (orderDetail.OrderDetail.OriginalUoM != null)
								price = price / orderDetail.OrderDetail.OriginalUoM.Conversion;
						}
						else
							price = Product.GetPriceForProduct(orderDetail.Product, order, orderDetail.IsCredit, damaged, true);

						if (uom != null)
							price = price * uom.Conversion;
					}

				// Lot-tracked products take the lot from a Button's text, others from a free-text
				// EditText.
				if (lotEntry != null)
				{
					if (orderDetail.Product.UseLot)
						lot = (lotEntry as Button).Text;
					else
						lot = (lotEntry as EditText).Text;
				}

				// Gathers every existing line for this product across all categories the adapter
				// shows, and passes them to UtilAdd.Add.
				List<OdLine> allList = new List<OdLine>();

				foreach (CategoryItem ci in adapter.Source)
				{
					foreach (CatalogItem cai in ci.Products.Where(x => x.Product.ProductId == orderDetail.Product.ProductId))
					{
						allList.AddRange(cai.Values);
					}
				}


				DateTime lotExp;
				lotExp = DateTime.MinValue;
				if (expEntry != null)
					lotExp = new DateTime((long)expEntry.Tag);
				OdLine newOrderDetail = UtilAdd.Add(this, order, orderDetail, qty, price, uom, lot, lotExp, comment, freeItem, damaged, isVendor, false, allList);

				// A null result leaves the list and the order unchanged.
				if(newOrderDetail == null)
					return;

				newOrderDetail.ReasonId = reasonId;

				var similar = GetSimilar(orderDetail.Product, price, lot, uom, freeItem, damaged, reasonId);

				// A similar line other than the source takes the new quantity, comments and
				// reason. For new entries with no similar line, the line goes through AddToList.
				if (!fromEdit)
				{
					if (similar != null && similar != orderDetail)
					{
						similar.Qty += newOrderDetail.Qty;
						similar.Comments = newOrderDetail.Comments;
						similar.ReasonId = newOrderDetail.ReasonId;
						SaveList();
						adapter.NotifyDataSetChanged();
					}
					else
					{
						AddToList(newOrderDetail);
					}

					SaveOrder(newOrderDetail);
				}
				else
				{
					// When editing, the source line either folds into the similar line and is
					// removed, or has its fields overwritten in place.
					if (similar != null && similar != orderDetail)
					{
						similar.Qty += newOrderDetail.Qty;
						similar.Comments = newOrderDetail.Comments;
						similar.ReasonId = newOrderDetail.ReasonId;
						RemoveFromList(orderDetail);
					}
					else
					{
						orderDetail.Qty = newOrderDetail.Qty;
						orderDetail.Price = newOrderDetail.Price;
						orderDetail.Lot = newOrderDetail.Lot;
						orderDetail.UoM = newOrderDetail.UoM;
						orderDetail.FreeItem = newOrderDetail.FreeItem;
						orderDetail.Comments = newOrderDetail.Comments;
						orderDetail.IsCredit = newOrderDetail.IsCredit;
						orderDetail.Damaged = newOrderDetail.Damaged;
						orderDetail.ExpectedPrice = newOrderDetail.ExpectedPrice;
						orderDetail.ReasonId = newOrderDetail.ReasonId;
						orderDetail.LotExp = newOrderDetail.LotExp;
						SaveList();
					}

					// Both the add and the edit paths end by passing the new line to SaveOrder.
					SaveOrder(newOrderDetail);
				}
			}
			catch (Exception)
			{
			}
		}


	}
}
