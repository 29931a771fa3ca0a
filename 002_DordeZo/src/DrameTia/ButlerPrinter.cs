/*
 * Builds the printer command rows for one section of an order on a four-inch label printer,
 * overriding the base printer's detail rows and section total. GetSectionRowsInOneDoc first folds
 * the lines through GroupLines. It then writes a header, one or more rows per product and extra
 * lot, weight, retail-price, UPC and comment rows. As it goes it adds up the quantity for each
 * unit of measure and a running balance. It ends with a dashed separator and the row from
 * GetOrderDetailsSectionTotal. The vertical position startIndex is passed by ref and moves down as
 * rows are added, so the caller continues below the last row.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace DrameTia
{
	class ButlerPrinter : ZebraFourInchesPrinter1
	{
		/// <summary>
		/// Each row is a linesTemplates entry formatted with startIndex as its first argument, so a
		/// row must be formatted before startIndex moves on to the next row.
		/// </summary>
		protected override IEnumerable<string> GetSectionRowsInOneDoc(ref int startIndex, IList<OrderLine> lines, string sectionName, int factor, Order order, bool preOrder)
		{
			var ret = new List<string>();

			ret.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[OrderDetailsHeaderSectionName], startIndex, sectionName));
			startIndex += font18Separation;

			float totalQty = 0;
			float totalQtyInOtherUoM = 0;
			double totalBalance = 0;
			// Only non-discount lines whose UoM is not null count here, summed by UoM name; the
			// same lines feed totalQty.
			Dictionary<string, float> uoms = new Dictionary<string, float>();

			// Grouping first means quantities and prices below are already in base units for lines
			// that had a conversion above 1.
			var lines2 = GroupLines(lines);

			foreach (OrderLine ordLine in lines2)
			{
				// A zero-quantity grouped line prints nothing at all, including its lot rows and
				// comment.
				if (ordLine.Qty == 0)
				{
					continue;
				}
				Product product = ordLine.Product;

				string uom = null;
				if (ordLine.Product.ProductType != ProductType.Discount)
				{
					if (ordLine.UoM != null)
					{
						uom = ordLine.UoM != null ? ordLine.UoM.Name : string.Empty;

						if (!uoms.ContainsKey(uom))
							uoms.Add(uom, 0);

						uoms[uom] += ordLine.Qty;

						totalQty += ordLine.Qty;
					}
				}

				//product name and UoM
				int index = 0;
				string name = product.Name;
				if (Config.ConcatUPCToName && !string.IsNullOrEmpty(product.Upc))
				{
					name =  product.Name +  " " + product.Upc;
				}

				// The name is split into chunks; only the first chunk carries quantity, price and
				// total, and later chunks become continuation rows.
				var names = GetOrderDetailsRowsSplitProductName(name);

				foreach (var item in names)
				{
					if (index == 0)
					{
						// On a pre-order pick sheet with this setting, factor becomes 0, so every
						// price and amount prints as zero.
						if (preOrder && Config.PrintZeroesOnPickSheet)
						{
							factor = 0;
						}

						// Each participating detail is rounded to Config.Round and passed through
						// a currency string and back, so the line total is a sum of rounded
						// amounts; e.g. price 1.333 × qty 3 gives 3.999, which prints as 4.00.
						double orderDetailAmt = 0;
						foreach (var orderDetail in ordLine.ParticipatingDetails)
						{
							double qty2 = orderDetail.Qty;
							// For sold-by-weight items a presale order uses quantity times the
							// product's weight, while a delivered order uses the detail's recorded
							// weight.
							if (orderDetail.Product.SoldByWeight)
							{
								if (order.AsPresale)
									qty2 = qty2 * orderDetail.Product.Weight;
								else
									qty2 = orderDetail.Weight;
							}
							orderDetailAmt +=
								double.Parse(
                                    Math.Round(Convert.ToDecimal(orderDetail.Price * factor * qty2), Config.Round).ToString("C"),
                                    NumberStyles.Currency);
						}

						var price = ordLine.Price;
						price *= factor;

						// The balance adds up the per-detail amounts, not the grouped price times
						// the grouped quantity.
						totalBalance += orderDetailAmt;

						var quantityString = Math.Round(ordLine.Qty, 2).ToString(CultureInfo.CurrentCulture);
						var amountString = ToString((double)price);
						var totalString = ToString((double)orderDetailAmt);
						if (Config.HidePriceInPrintedLine)
							amountString = string.Empty;
						if (Config.HideTotalInPrintedLine)
							totalString = string.Empty;
						if (ordLine.Product.ProductType == ProductType.Discount)
							quantityString = string.Empty;

						ret.Add(GetSectionRowsInOneDocFixedLine(OrderDetailsLines, startIndex, item, quantityString, totalString, amountString));
						startIndex += font18Separation;
					}
					else
					{
						// In truncate mode every chunk after the first is dropped.
						if (Config.PrintTruncateNames)
						{
							break;
						}

						ret.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[OrderDetailsLines2], startIndex, item));
						startIndex += font18Separation;
					}

					index++;
				}
				//product name and UoM

				//weight
				var weightsString = "";

				// With lot printing on, each detail with a lot gets its own lot/qty row, but only
				// if the flag for the current kind of order (pre-order or not) is set. Lotless
				// sold-by-weight details on a delivered order collect their weights in
				// weightsString instead.
				if (Config.PrintLotPreOrder || Config.PrintLotOrder)
				{
					foreach (var pair in ordLine.ParticipatingDetails)
					{
						string lot = pair.Lot ?? "";

						//lote
						if (!string.IsNullOrEmpty(lot) && pair.LotExpiration != DateTime.MinValue)
                        {
							// The expiration date is appended only when there is a lot and the
							// date is set.
							lot += "  Exp: " + pair.LotExpiration.ToShortDateString();
						}

						//qty
						string qty = pair.Qty.ToString();

						//weight
						if (pair.Product.SoldByWeight && !order.AsPresale)
							qty = pair.Weight.ToString();

						if (!string.IsNullOrEmpty(lot))
						{
							if (preOrder)
							{
								if (Config.PrintLotPreOrder)
								{
									ret.Add(GetSectionRowsInOneDocFixedLotLine(OrderDetailsLinesLotQty, startIndex, lot, qty));
									startIndex += font18Separation;
								}
							}
							else
							{
								if (Config.PrintLotOrder)
								{
									ret.Add(GetSectionRowsInOneDocFixedLotLine(OrderDetailsLinesLotQty, startIndex, lot, qty));
									startIndex += font18Separation;
								}
							}
						}
						else if (pair.Product.SoldByWeight && !order.AsPresale)
							weightsString += pair.Weight.ToString() + " ";
					}
				}
				else
				{
					// With lot printing off, a delivered order gets one summary row for its
					// sold-by-weight details that have lots. E.g. weights 10.5 and 0 give "Cases:
					// 2 Weight: 10.5, ", because a zero weight still adds its separator and counts
					// as a case.
					if (!order.AsPresale)
					{
						var sb = new StringBuilder();
						var lots = new List<string>();
						int caseCounter = 0;
						foreach (var pair in ordLine.ParticipatingDetails)
						{
							string lot = pair.Lot ?? "";
							if (!string.IsNullOrEmpty(lot) && pair.Product.SoldByWeight)
							{
								if (sb.Length > 0)
								{
									sb.Append(", ");
								}
								else
									sb.Append("Weight: ");

								if (pair.Weight != 0)
									sb.Append(pair.Weight.ToString());

								lots.Add(lot);
								caseCounter++;
							}
						}

						if (!string.IsNullOrWhiteSpace(sb.ToString()))
						{
							ret.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[OrderDetailsWeights], startIndex,
								"Cases: " + caseCounter.ToString() + " " + sb.ToString()));
							startIndex += font18Separation;
						}
					}
				}

				// weightsString is filled only in the lot-printing branch. Its count row uses the
				// number of all participating details, not just the weighed ones.
				if (!string.IsNullOrEmpty(weightsString))
				{
					//split weights string
					var lines3 = GetOrderDetailsRowsSplitProductName(weightsString);

					foreach (var item2 in lines3)
					{
						ret.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[OrderDetailsWeights], startIndex, item2));
						startIndex += font18Separation;
					}

					ret.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[OrderDetailsWeightsCount],
						startIndex, ordLine.ParticipatingDetails.Count));
					startIndex += font18Separation;
				}
				//weight

				//extra properties
				var tuples = order.Client.ExtraProperties;
				if (tuples != null && product.ExtraProperties != null)
				{
					// The retail-price row needs the client's tickettype key (matched
					// case-insensitively) to equal "4" and the product to have a "retail"
					// property. The leading spaces push the value to the right.
					var tuple = tuples.FirstOrDefault(x => x.Item1.ToLowerInvariant() == "tickettype" && x.Item2 == "4");
					if (tuple != null)
					{
						// retail price
						var tupleX = product.ExtraProperties.FirstOrDefault(x => x.Item1 == "retail");
						if (tupleX != null)
						{
							var value = "                                  " + ToString(Convert.ToDouble(tupleX.Item2));
							ret.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[OrderDetailsLinesRetailPrice], startIndex, value));
							startIndex += font18Separation;
						}
					}
				}

				//UPC
				ret.AddRange(GetUpcForProductInOrder(ref startIndex, order, product));

				//detail level comment
				if (!Config.HidePrintedCommentLine && !string.IsNullOrEmpty(ordLine.OrderDetail.Comments.Trim()))
				{
					foreach (var item2 in GetOrderDetailsSplitComment(ordLine.OrderDetail.Comments))
					{
						ret.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[OrderDetailsLines2], startIndex, "C: " + item2));
						startIndex += font18Separation;
					}
				}
				// The extra 10 dots leave a small gap between products.
				startIndex += 10;
			}

			//separator
			var line = string.Empty;
			// Since line is empty, the separator is WidthForNormalFont dashes.
			line = new string('-', WidthForNormalFont - line.Length) + line;
			ret.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[OrderDetailsLineSeparator], startIndex, line));
			startIndex += font18Separation;
			//separator

			ret.AddRange(GetOrderDetailsSectionTotal(ref startIndex, order, uoms, totalQty, sectionName, totalQtyInOtherUoM, totalBalance));

			return ret;
		}

		/// <summary>
		/// Merges lines with the same ProductId and the exact same price into new OrderLine
		/// objects, kept in order of first appearance. A merged line keeps the first line's
		/// OrderDetail, ListPrice and UoM. Input lines with a conversion above 1 are changed in
		/// place. ParticipatingDetails is copied into a new list so AddRange does not grow an input
		/// line's list.
		/// </summary>
		public List<OrderLine> GroupLines(IList<OrderLine> lines)
		{
			List<OrderLine> ret = new List<OrderLine>();

			foreach (OrderLine det in lines)
			{
				if (det.OrderDetail.UnitOfMeasure != null && det.OrderDetail.UnitOfMeasure.Conversion > 1)
				{
					var conversion = det.OrderDetail.UnitOfMeasure.Conversion;

					// If the product has no base unit, UoM becomes null and the line is then left
					// out of the UoM totals.
					det.UoM = det.Product.UnitOfMeasures.FirstOrDefault(x => x.IsBase);

					det.Qty = conversion * det.Qty;

					// Rounding after the division lets converted lines match base-unit lines; e.g.
					// a case of 12 at 24.00 becomes 12 units at 2.00 and merges with a line priced
					// 2.00.
					det.Price = det.Price / conversion;
					det.Price = Math.Round(det.Price, Config.Round);

					OrderLine orderLine = ret.FirstOrDefault(x => x.Product.ProductId == det.Product.ProductId && x.Price == det.Price);
					if (orderLine != null)
					{
						orderLine.Qty += det.Qty;
						orderLine.ParticipatingDetails.AddRange(det.ParticipatingDetails);
					}
					else
					{
						ret.Add(new OrderLine { Product = det.Product, OrderDetail = det.OrderDetail, ParticipatingDetails = new List<OrderDetail>(det.ParticipatingDetails), Qty = det.Qty, Price = det.Price, ListPrice = det.ListPrice, UoM = det.UoM });
					}
				}
				else
				{
					OrderLine orderLine = ret.FirstOrDefault(x => x.Product.ProductId == det.Product.ProductId && x.Price == det.Price);
					if (orderLine != null)
					{
						orderLine.Qty += det.Qty;
						orderLine.ParticipatingDetails.AddRange(det.ParticipatingDetails);
					}
					else
					{
						ret.Add(new OrderLine { Product = det.Product, OrderDetail = det.OrderDetail, ParticipatingDetails = new List<OrderDetail>(det.ParticipatingDetails), Qty = det.Qty, Price = det.Price, ListPrice = det.ListPrice, UoM = det.UoM });
					}
				}
			}

			return ret;
		}

		/// <summary>
		/// Writes at most one row: the "EACH:" total quantity rounded to Config.Round and the
		/// balance. It is left out when the client's HIDETOTAL property is exactly "Y".
		/// </summary>
		protected override List<string> GetOrderDetailsSectionTotal(ref int startIndex, Order order, Dictionary<string, float> uomMap,
			float totalQtyNoUoM, string sectionName, float totalUnits, double balance)
		{
			List<string> ret = new List<string>();

			Tuple<string, string> tupleX = null;

			if (order.Client.ExtraProperties != null)
			{
				tupleX = order.Client.ExtraProperties.FirstOrDefault(x => x.Item1 == "HIDETOTAL");
			}

			bool showTotal = true;

            if (tupleX != null)
			{
				showTotal = !(tupleX.Item2 == "Y");
			}

			if (showTotal)
			{
				ret.Add(GetOrderDetailsSectionTotalFixedLine(OrderDetailsTotals, startIndex, string.Empty, "EACH: ", Math.Round(totalQtyNoUoM, Config.Round).ToString(CultureInfo.CurrentCulture),ToString(balance)));

				startIndex += font18Separation;
			}


			return ret;
		}


	}
}
