/*
 * Renders one section of a retail-price order printout as formatted template rows and advances the
 * shared vertical position in startIndex, which is passed by ref so the caller continues below
 * this section. For each order line it works out a retail price and splits the product name over
 * rows, putting quantity and prices on the first row. Lot, UPC and comment rows follow, while
 * quantities are added up per unit of measure. After the loop it prints a dashed separator and
 * then the totals rows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DrameTia
{
	public class GarriVoPrinter : RetailPricePrinter
	{
		protected override IEnumerable<string> GetSectionRowsInOneDoc(ref int startIndex, IList<OrderLine> lines, string sectionName, int factor, Order order, bool preOrder)
		{
			// When the client's retail price level exists, is not NewPricing and has a positive
			// Percentage, the retail price is marked up from the order price: price 8 with 20
			// percent gives 8 / 80 * 100 = 10. Every other case falls back to the per-product
			// retail price list.
			double GetRetailPriceForDetail(Order order1, OrderDetail detail)
			{
				var finalPrice = 0.0;

				if (order1.Client.RetailPriceLevelId != 0)
				{
					var priceLevel = RetailPriceLevel.Pricelist.FirstOrDefault(x => x.Id == order1.Client.RetailPriceLevelId);
					if (priceLevel != null)
					{
						if (priceLevel.RetailPriceLevelType == RetailPriceLevelType.NewPricing)
							finalPrice = GetRetailPrice(detail.Product, order1.Client);
						else if (priceLevel.Percentage != 0 && priceLevel.Percentage > 0)
							finalPrice = (detail.Price / (100 - priceLevel.Percentage)) * 100;
						else
							finalPrice = GetRetailPrice(detail.Product, order1.Client);
					}
					else
						finalPrice = GetRetailPrice(detail.Product, order1.Client);
				}
				else
					finalPrice = GetRetailPrice(detail.Product, order1.Client);

				return finalPrice;
			}

			// Returns 0 for a null client or when the client's level has no entry for this
			// product, so missing prices print as zero.
			double GetRetailPrice(Product product, Client client)
			{
				if (client == null)
					return 0;

				var productPrice = RetailProductPrice.Pricelist.FirstOrDefault(x => x.RetailPriceLevelId == client.RetailPriceLevelId && x.ProductId == product.ProductId);

				if (productPrice == null)
					return 0;

				return productPrice.Price;
			}

			var Answer = new List<string>();

			Answer.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[OrderHeaderSectionName], "      " + sectionName, startIndex));
			startIndex += font18Separation;  // line separation

			float totalQty = 0;
			float totalQtyCase = 0;
			double totalPrice = 0;
			double totalPrice1 = 0;

			// Quantities of lines with a unit of measure are summed here under the unit's name;
			// lines without one count toward totalQty instead.
			var totals = new Dictionary<string, float>();

			foreach (var group in lines)
			{
				var product = group.Product;
				string keytotal = null;

				if (group.OrderDetail.UnitOfMeasure != null)
				{
					keytotal = group.OrderDetail.UnitOfMeasure.Name;

					if (!totals.ContainsKey(keytotal))
						totals.Add(keytotal, 0);

					totals[keytotal] += group.Qty;
				}
				else if (!group.OrderDetail.SkipDetailQty(order))
				{
					totalQty += group.Qty;
					// A Package value that ToInt32 cannot convert throws, and the exception is
					// swallowed, so that line adds nothing to totalQtyCase; qty 3 with package
					// "12" adds 36.
					try
					{
						totalQtyCase += group.Qty * System.Convert.ToInt32(group.OrderDetail.Product.Package);
					}
					catch
					{

					}
				}

				var lineIndex = 0;
				string concatName = product.Name;
				if (Config.ConcatUPCToName && !string.IsNullOrEmpty(product.Upc))
				{
					concatName = product.Name + " " + product.Upc;
				}

				IList<string> lineSegments = GetDetailsRowsSplitProductName1(concatName);

				var price = group.Price;
				price = GetRetailPriceForDetail(order, group.OrderDetail);

				// The retail subtotal is price times quantity times the unit conversion, e.g. 10 *
				// 2 * 6 = 120.
				var subtotal = price;
				subtotal *= group.Qty;
				if (group.UoM != null)
				{
					subtotal *= group.UoM.Conversion;
				}

				foreach (var line in lineSegments)
				{
					// in the first row we will include qty, price and subtotal
					if (lineIndex == 0)
					{
						// Because factor is a parameter, zeroing it here also zeroes the money
						// columns of every later group in this section.
						if (preOrder && Config.PrintZeroesOnPickSheet)
							factor = 0;

						double totalP = 0;

						// Each participating detail adds its price times factor times its weight
						// (when sold by weight) or its quantity, rounded to Config.Round and
						// passed through a currency string and back.
						foreach (OrderDetail dt in group.ParticipatingDetails)
						{
							double q = dt.Product.SoldByWeight ? dt.Weight : dt.Qty;
							totalP += double.Parse((Math.Round(System.Convert.ToDecimal(dt.Price * factor * q), Config.Round)).ToString("C"), NumberStyles.Currency);
						}

						var priceValue = group.Price * factor;

						totalPrice += totalP;
						// totalPrice collects order-price totals and totalPrice1 collects retail
						// subtotals; both appear in the first totals row.
						totalPrice1 += subtotal * factor;

						var qtyvalue = Math.Round((float)group.Qty, 2).ToString(CultureInfo.CurrentCulture);
						if (group.OrderDetail.UnitOfMeasure != null)
						{
							qtyvalue = qtyvalue + " " + group.OrderDetail.UnitOfMeasure.Name;
						}
						var totalstring = priceValue.ToString("C", CultureInfo.CurrentCulture);
						var totalstring1 = totalP.ToString("C", CultureInfo.CurrentCulture);

						if (Config.HideTotalInPrintedLine)
							totalstring = string.Empty;

						// Columns are the name row, the quantity with any unit name, the retail
						// unit price, the retail subtotal, the order unit price (blank when
						// HideTotalInPrintedLine is set) and the order line total.
						Answer.Add(
						string.Format(CultureInfo.InvariantCulture,
							linesTemplates[RetailPriceTableLine],
							startIndex,
							line, qtyvalue, (price * factor).ToString("C"), (subtotal * factor).ToString("C"),
							totalstring,
							totalstring1));

						startIndex += font18Separation;
					}
					else  // other rows
					{
						// With truncated names only the first row of the split name is printed.
						if (Config.PrintTruncateNames)
							break;

						Answer.Add(
							string.Format(CultureInfo.InvariantCulture,
							linesTemplates[OrderDetailsLineSecondLine],
							startIndex,
							line));
						startIndex += font18Separation;
					}

					lineIndex++;
				}

				// Lot rows depend on PrintLotPreOrder for pre-orders and on PrintLotOrder
				// otherwise.
				foreach (var dt in group.ParticipatingDetails)
				{
					if (!string.IsNullOrEmpty(dt.Lot))
					{
						if (preOrder)
						{
							if (Config.PrintLotPreOrder)
							{
								Answer.Add(
								string.Format(CultureInfo.InvariantCulture,
									linesTemplates[OrderDetailsTotal14],
									startIndex,
									"Lot: " + dt.Lot + "  Qty: " + dt.Qty.ToString()));
								startIndex += font18Separation;
							}
						}
						else if (Config.PrintLotOrder)
						{
							Answer.Add(
							string.Format(CultureInfo.InvariantCulture,
								linesTemplates[OrderDetailsTotal14],
								startIndex,
								"Lot: " + dt.Lot + "  Qty: " + dt.Qty.ToString()));
							startIndex += font18Separation;
						}
					}
				}

				// in last line of a group we will include UPC
				// if theres is one
				if (product.Upc.Trim().Length > 0 & Config.PrintUPC)
				{
					// A client hidden property "showupc" with the value "0" suppresses the UPC for
					// this client.
					bool add = true;
					if (!string.IsNullOrEmpty(order.Client.NonvisibleExtraPropertiesAsString))
					{
						var extra = order.Client.NonVisibleExtraProperties.FirstOrDefault(x => x.Item1.ToLowerInvariant() == "showupc");
						if (extra != null)
						{
							if (extra.Item2 == "0")
							{
								add = false;
							}
						}
					}

					if (add)
					{
						if (Config.PrintUpcAsText)
						{
							Answer.Add(
							string.Format(CultureInfo.InvariantCulture,
								linesTemplates[OrderDetailsLineUPCText],
								startIndex,
								product.Upc));
							startIndex += font18Separation;
						}
						else
						{
							// The barcode gets half a line of space before it and a fixed 86 after
							// it, instead of a single line step.
							startIndex += (font18Separation / 2);
							var template = Config.UseUpc128 ? linesTemplates[UPC128] : linesTemplates[OrderDetailsLineUPC];
							Answer.Add(
							string.Format(CultureInfo.InvariantCulture, template,
								startIndex,
								product.Upc));
							startIndex += 86;
						}
					}
				}

				if (!string.IsNullOrEmpty(group.OrderDetail.Comments.Trim()))
				{
					// Each split comment row is printed with a "C: " prefix.
					foreach (var line in PrintOrdersCreatedReportWithDetailsSplitProductName3(group.OrderDetail.Comments))
					{
						Answer.Add(
							string.Format(CultureInfo.InvariantCulture,
							linesTemplates[OrderDetailsLineLot],
							startIndex,
							"C: " + line));
						startIndex += font18Separation;
					}
				}
			}

			var separator = string.Empty;

			// The separator is WidthForNormalFont dashes.
			separator = new string('-', WidthForNormalFont - separator.Length) + separator;
			// put separator always
			Answer.Add(
				string.Format(CultureInfo.InvariantCulture,
				linesTemplates[OrderDetailsLineSeparator],
				startIndex, separator)

				);
			startIndex += font18Separation;

			// A client extra property HIDETOTAL hides the priced totals row in the same way as
			// Config.HideTotalOrder.
			Tuple<string, string> hideInvoice = null;

			if (order.Client.ExtraProperties != null)
			{
				hideInvoice = order.Client.ExtraProperties.FirstOrDefault(x => x.Item1 == "HIDETOTAL");
			}

			// With per-unit totals, the quantity of lines without a unit is added under an empty
			// key and "Totals:" sums every value; Case 3, Each 5 and 2 plain give 10. Without
			// per-unit totals, "Totals:" is the plain quantity, and "Units:" is added in SALES
			// SECTION when the package-expanded count differs.
			if (totals.Keys.Count > 0)
			{
				if (totalQty > 0)
					totals.Add(string.Empty, totalQty);

				var allQty = totals.Values.Sum(x => x);
				totals.Add("Totals:", allQty);
			}
			else
			{
				totals.Add("Totals:", totalQty);

				if (totalQtyCase != totalQty && sectionName == "SALES SECTION")
				{
					totals.Add("Units:", totalQtyCase);
				}
			}

			var keysStr = totals.Keys.ToList();
			if (!Config.HideTotalOrder && hideInvoice == null)
			{
				// The first key is printed with both money totals and then removed from the list,
				// so it is not printed twice.
				string key1 = keysStr[0];

				Answer.Add(
				string.Format(CultureInfo.InvariantCulture,
				linesTemplates[RetailPriceTotalsLine],
				startIndex,
				key1, // summTitle
				totals[key1],
				totalPrice.ToString("C"),
				totalPrice1.ToString("C")
				));

				startIndex += font18Separation;
				keysStr.Remove(key1);
			}

			// The remaining keys print only a quantity rounded to Config.Round, with empty price
			// columns; when totals are hidden, this covers every key, including the first.
			if (keysStr.Count > 0)
			{
				foreach (var key in keysStr)
				{
					Answer.Add(
					string.Format(CultureInfo.InvariantCulture,
					linesTemplates[RetailPriceTotalsLine],
					startIndex,
					key, // summTitle
					Math.Round(totals[key], Config.Round).ToString(CultureInfo.CurrentCulture), string.Empty, string.Empty));

					startIndex += font18Separation;
				}
			}

			return Answer;
		}

	}
}
