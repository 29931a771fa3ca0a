/*
 * Builds the printer command lines for a four-inch label invoice that also reports returnable
 * containers for the client. FillDictionary registers extra line templates for the container
 * block. GetTotalsRowsInOneDoc prints that block before the usual totals and folds the container
 * value into the net amount and total due. GetSectionRowsInOneDoc prints each product row with its
 * lots, weights, retail price, UPC and comments, then a section total. Every method threads a ref
 * Y coordinate: each printed line advances it, so rows must be added in print order.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using System.Linq;
using System.Globalization;
using System.Xml;
using System.Xml.Serialization;

namespace DrameTia
{
	/// <summary>
	/// Container-block template keys, used with the inherited linesTemplates dictionary.
	/// </summary>
	class AssetTrackingPrinter : ZebraFourInchesPrinter1
	{
		protected const string ContainerHeader = "ContainerHeader";
		protected const string ContainerHeader1 = "ContainerHeader1";
		protected const string ContainerProductHeader1 = "ContainerProductHeader1";
		protected const string ContainerProductHeader2 = "ContainerProductHeader2";
		protected const string ContainerProductHeader3 = "ContainerProductHeader3";
		protected const string ContainerProductDetail = "ContainerProductDetail";

		/// <summary>
		/// Runs the base registration first so these keys sit beside the inherited templates.
		/// Dictionary.Add throws on a duplicate key, so none of these names may already exist in
		/// the base dictionary. In every template {0} is the Y position. ^FO gives x,y, ^CF and
		/// ^AFN pick the font, and ^FD…^FS hold the text. The columns sit at x 40, 400 and 600.
		/// </summary>
		protected override void FillDictionary()
		{
			base.FillDictionary();

			linesTemplates.Add(ContainerHeader, "^FO40,{0}^CF0,45^FB620,1,0,L^FDCONTAINERS^FS");
			linesTemplates.Add(ContainerProductHeader1, "^FO40,{0}^CF0,33^FB620,1,0,L^FDPRODUCT^FS" + "^FO400,{0}^CF0,33^FB620,1,0,L^FDUNITS IN^FS " + "^FO600,{0}^CF0,33^FB620,1,0,L^FDAMOUNT^FS");
			linesTemplates.Add(ContainerProductHeader2, "^FO40,{0}^CF0,33^FB620,1,0,L^FDPRODUCT^FS" + "^FO400,{0}^CF0,33^FB620,1,0,L^FDUNITS OUT^FS " + "^FO600,{0}^CF0,33^FB620,1,0,L^FDAMOUNT^FS");
			// A totals row with only the quantity and amount columns. Its {1} is net units and its
			// {2} is the net container value.
			linesTemplates.Add(ContainerProductHeader3, "^FO400,{0}^AFN,18,18^FD{1}^FS" + "^FO600,{0}^AFN,18,18^FD{2}^FS");

			linesTemplates.Add(ContainerProductDetail, "^FO40,{0}^AFN,18,18^FD{1}^FS" + "^FO400,{0}^AFN,18,18^FD{2}^FS" + "^FO600,{0}^AFN,18,18^FD{3}^FS");
			// {1} is the outstanding container count computed from the previous on-hand plus net
			// movement.
			linesTemplates.Add(ContainerHeader1,"^FO40,{0}^CF0,38^FB620,1,0,L^FD****CONTAINERS OUTSTANDING: {1}^FS");
		}

		protected override IEnumerable<string> GetTotalsRowsInOneDoc(ref int startY, Client client, Dictionary<string, OrderLine> sales, Dictionary<string, OrderLine> credit, Dictionary<string, OrderLine> returns, InvoicePayment payment, Order order)
		{
			List<string> lines = new List<string>();

			// Only the first tracking record matching this client is used; with none, both values
			// are 0 and the container block is skipped. Example: Ins 5, Outs 2, Cost 3.00 gives
			// insValue 15, outsValue 6, difference 9.
			AssetTracking assetTracking = AssetTracking.List.FirstOrDefault(x => x.Client.ClientId == client.ClientId);
			var insValue = assetTracking != null ? assetTracking.Ins * assetTracking.Product.Cost : 0;
			var outsValue = assetTracking != null ? assetTracking.Outs * assetTracking.Product.Cost : 0;
			var difference = insValue - outsValue;
			if (assetTracking != null)
			{
				// Puts the heading 60 dots above the incoming position, then restores startY, so
				// the product header starts where the caller left off.
				startY -= 60;
				lines.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[ContainerHeader], startY));
				startY += 60;

				lines.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[ContainerProductHeader1], startY));
				startY += 40;
				lines.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[ContainerProductDetail], startY, assetTracking.Product.Name, assetTracking.Ins, insValue.ToString("C")));
				startY += 40;

				lines.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[ContainerProductHeader2], startY));
				startY += 40;
				lines.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[ContainerProductDetail], startY, assetTracking.Product.Name, assetTracking.Outs, outsValue.ToString("C")));
				startY += 40;

				string row = string.Empty;
				// Since row starts empty, this is just WidthForNormalFont dashes.
				row = new string('-', WidthForNormalFont - row.Length) + row;
				lines.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[OrderDetailsLineSeparator], startY, row));
				startY += font18Separation;

				lines.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[ContainerProductHeader3], startY, assetTracking.Ins - assetTracking.Outs, difference.ToString("C")));
				startY += 40;
				startY += 40;

				// Example: LastOH 10, Ins 5, Outs 2 prints "CONTAINERS OUTSTANDING: 13".
				lines.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[ContainerHeader1], startY, assetTracking.LastOH+(assetTracking.Ins - assetTracking.Outs)));
				startY += 40;

				startY += 40;
			}

			double salesTotal = 0;
			double creditsTotal = 0;
			double returnsTotal = 0;
			double unitTotal = 0;
			double creditUnits = 0;
			double returnsUnits = 0;

			double paid = 0;

			if (payment != null)
			{
				// Only the split-payment entries tied to this order's UniqueId count toward the
				// amount paid.
				var payments = DataAccess.SplitPayment(payment, null).Where(x=>x.UniqueId == order.UniqueId);
				paid = payments.Sum(x=>x.Amount);
			}

			double totalTaxable = 0;

			// Multiplies every price; PRINTPRICE set to "N" makes it 0, so all line amounts and
			// totals print as zero.
			int factor = 1;
			IList<Tuple<string, string>> ordX = order.Client.ExtraProperties;
			if (ordX != null)
			{
				var hidePriceProperty = client.ExtraProperties.FirstOrDefault(x => x.Item1.ToUpperInvariant() == "PRINTPRICE");
				if (hidePriceProperty != null)
				{
					if (hidePriceProperty.Item2 == "N")
						factor = 0;
				}
			}

			// Asset products are skipped in all three loops; their value enters only through the
			// container difference.
			foreach (string key in sales.Keys)
			{
				foreach (OrderDetail od in sales[key].ParticipatingDetails)
				{
					if (od.Product.ProductType == ProductType.Asset)
						continue;

					// For weighted products a presale uses qty times the catalogue weight,
					// otherwise the actual weighed amount. Example: presale qty 3, weight 2.5
					// gives q = 7.5.
					double q = od.Qty;
					if (od.Product.SoldByWeight)
					{
						if (order.AsPresale)
							q *= od.Product.Weight;
						else
							q = od.Weight;
					}

					unitTotal += q;
					var tot = ((double)od.Price * factor) * q;
					// Rounds to Config.Round places, then round-trips through currency text with
					// the current culture, so each line adds the amount as it would print.
					// Example: price 1.25 × 3 = 3.75.
					tot = double.Parse(Math.Round(tot, Config.Round).ToString("C"), NumberStyles.Currency);

					salesTotal += tot;
					if (sales[key].Product.Taxable)
						totalTaxable += tot;
				}
			}

			foreach (string key in credit.Keys)
			{
				foreach (OrderDetail od in credit[key].ParticipatingDetails)
				{
					if (od.Product.ProductType == ProductType.Asset)
						continue;

					double q = od.Qty;
					if (od.Product.SoldByWeight)
					{
						if (order.AsPresale)
							q *= od.Product.Weight;
						else
							q = od.Weight;
					}

					creditUnits += q;
					var tot = ((double)od.Price * factor) * q;
					tot = double.Parse(Math.Round(tot, Config.Round).ToString("C"), NumberStyles.Currency);
					// Credits and returns are kept negative so the net amount is a plain sum;
					// their taxable part is subtracted.
					creditsTotal += -tot;

					if (credit[key].Product.Taxable)
						totalTaxable -= tot;
				}
			}

			foreach (string key in returns.Keys)
			{
				foreach (OrderDetail od in returns[key].ParticipatingDetails)
				{
					if (od.Product.ProductType == ProductType.Asset)
						continue;

					double q = od.Qty;
					if (od.Product.SoldByWeight)
					{
						if (order.AsPresale)
							q *= od.Product.Weight;
						else
							q = od.Weight;
					}

					returnsUnits += q;
					var tot = ((double)od.Price * factor) * q;
					tot = double.Parse(Math.Round(tot, Config.Round).ToString("C"), NumberStyles.Currency);
					returnsTotal += -tot;

					if (returns[key].Product.Taxable)
						totalTaxable -= tot;
				}
			}

			Tuple<string, string> hideTotalRowValue = null;
			if (order.Client.ExtraProperties != null)
			{
				hideTotalRowValue = order.Client.ExtraProperties.FirstOrDefault(x => x.Item1 == "HIDETOTAL");
			}

			// Despite its name, this is true when totals should print; it becomes false only when
			// HIDETOTAL is "Y".
			bool hideTotal = true;
			if (hideTotalRowValue != null)
				hideTotal = hideTotalRowValue.Item2 != "Y";

			if (!Config.HideTotalOrder && hideTotal)
			{
				if (Config.PrintNetQty)
				{
					// Each total is right-aligned by left-padding to 14 characters. A value longer
					// than 14 makes the count negative, and new string then throws
					// ArgumentOutOfRangeException.
					string tempResult = (unitTotal - creditUnits - returnsUnits).ToString();
					tempResult = new string(' ', 14 - tempResult.Length) + tempResult;
					lines.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[OrderTotalsNetQty], startY, tempResult));
					startY += font18Separation + 25;
				}

				if (salesTotal > 0)
				{
					string tempResult = ToString(salesTotal);
					tempResult = new string(' ', 14 - tempResult.Length) + tempResult;
					lines.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[OrderTotalsSales], startY, tempResult));
					startY += font18Separation + 25;
				}
				// Added after the sales line prints, so the sales figure excludes containers while
				// net amount, total due and current balance include it. Example: sales 100 and
				// difference 9 give a net of 109 before credits.
				salesTotal += difference;

				if (creditsTotal != 0)
				{
					string tempResult = ToString(creditsTotal);
					tempResult = new string(' ', 14 - tempResult.Length) + tempResult;
					lines.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[OrderTotalsCredits], startY, tempResult));
					startY += font18Separation + 25;
				}

				if (returnsTotal != 0)
				{
					string tempResult = ToString(returnsTotal);
					tempResult = new string(' ', 14 - tempResult.Length) + tempResult;
					lines.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[OrderTotalsReturns], startY, tempResult));
					startY += font18Separation + 25; ;
				}
				if (assetTracking!=null) { 
						// The containers line repeats the difference that was already folded into
						// salesTotal above.
						string tempResult = ToString(Math.Round(difference, Config.Round));
						tempResult = new string(' ', 14 - tempResult.Length) + tempResult;
						lines.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[OrderTotalContainers], startY, tempResult));
						startY += font18Separation + 25;
					}
				var netAmt = ToString(Math.Round(salesTotal + creditsTotal + returnsTotal, Config.Round));
				netAmt = new string(' ', 14 - netAmt.Length) + netAmt;
				lines.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[OrderTotalsNetAmount], startY, netAmt));
				startY += font18Separation + 25;

				// The discount is computed even when not printed because total due always
				// subtracts it.
				double disc = order.CalculateDiscount();
				if (order.Client.UseDiscount || order.Client.UseDiscountPerLine)
				{
					var discRes = ToString(Math.Abs(disc));
					discRes = new string(' ', 14 - discRes.Length) + discRes;
					lines.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[OrderTotalsDiscount], startY, discRes));
					startY += font18Separation + 25;
				}

				double tax = order.CalculateTax();

				string taxTopPrintLabel = Config.PrintTaxLabel;
				// Left-pads the tax label to 16 characters so it lines up. A longer label prints
				// unchanged.
				if (Config.PrintTaxLabel.Length < 16)
				{
					taxTopPrintLabel = new string(' ', 16 - Config.PrintTaxLabel.Length) + Config.PrintTaxLabel;
				}

				string val = ToString(tax);
				val = new string(' ', 14 - val.Length) + val;

				lines.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[OrderTotalsTax], startY, taxTopPrintLabel, val));
				startY += font18Separation + 25;

				// Example: sales+containers 109, credits −10, returns 0, discount 5, tax 7 gives
				// 101.
				var totalDue = salesTotal + creditsTotal + returnsTotal - disc + tax;
				string res = ToString(Math.Round(totalDue, Config.Round));

				res = res = new string(' ', 14 - res.Length) + res;

				lines.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[OrderTotalsTotalDue], startY, res));
				startY += font18Separation + 25;

				// Payment and remaining balance lines appear only for OrderType.Order. Example:
				// due 101, paid 60 gives balance 41.
				if (order.OrderType == OrderType.Order && !Config.RemovePayBalFomInvoice)
				{
					string result = ToString(Math.Round(paid, Config.Round));
					result = result = new string(' ', 14 - result.Length) + result;
					lines.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[OrderTotalsTotalPayment], startY, result));
					startY += font18Separation + 25;

					string res2 = ToString(Math.Round(totalDue - paid, Config.Round));

					res2 = res2 = new string(' ', 14 - res2.Length) + res2;

					lines.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[OrderTotalsCurrentBalance], startY, res2));
					startY += font18Separation + 25;
				}

				if (Config.PrintClientTotalOpenBalance)
				{
					var totalOpenBalanceInvoice = ToString(Math.Round(order.Client.CurrentBalance(), Config.Round));
					totalOpenBalanceInvoice = totalOpenBalanceInvoice = new string(' ', 14 - totalOpenBalanceInvoice.Length) + totalOpenBalanceInvoice;

					lines.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[OrderTotalsClientCurrentBalance], startY, totalOpenBalanceInvoice));
					startY += font18Separation + 25;
				}


				if (!string.IsNullOrEmpty(order.DiscountComment))
				{
					lines.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[OrderTotalsDiscountComment], startY, order.DiscountComment));
					startY += font18Separation;
				}
			}

			// This needs to be before the comments
			if (Config.PrintCopy)
			{
				// The preorder label is printed whenever PrintCopy is set, independent of the
				// totals switches.
				string preorderlabel = GetOrderPreorderLabel(order);
				lines.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[OrderPreorderLabel], startY, preorderlabel));
				startY += 25 + 18;
			}

			if (!string.IsNullOrEmpty(order.Comments))
			{
				if (!Config.HideInvoiceComment)
				{
					// The first comment line uses OrderComment and the continuation lines use
					// OrderComment2.
					startY += font18Separation;
					IList<string> commentLines = GetOrderSplitComment(order.Comments);
					for (int i = 0; i < commentLines.Count; i++)
					{
						string template = linesTemplates[OrderComment];
						if (i > 0)
							template = linesTemplates[OrderComment2];

						lines.Add(string.Format(CultureInfo.InvariantCulture, template, startY, commentLines[i]));
						startY += font18Separation;
					}
				}
			}

			if (payment != null)
			{
				var paymentLines = payment.GetPaymentComment();

				// Each payment comment is word-wrapped. Only the first segment of the first
				// comment uses PaymentComment, and every later segment uses PaymentComment1.
				for (int idx = 0; idx < paymentLines.Count; idx++)
				{
					string arg = idx == 0 ? PaymentComment : PaymentComment1;
					var list = GetOrderPaymentSplitComment(paymentLines[idx]).ToList();

					for (int i = 0; i < list.Count; i++)
					{
						if (idx == 0 && i > 0)
							arg = PaymentComment1;

						lines.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[arg], startY, list[i]));
						startY += font18Separation;
					}
				}
			}

			return lines;
		}

		/// <summary>
		/// Prints one section: a name header, then rows per order line, a dashed separator, and the
		/// base section total. It accumulates unit counts per measure, base-unit quantity, package
		/// units and summed amounts for that total.
		/// </summary>
		protected override IEnumerable<string> GetSectionRowsInOneDoc(ref int startIndex, IList<OrderLine> lines, string sectionName, int factor, Order order, bool preOrder)
		{
			List<string> ar = new List<string>();
			ar.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[OrderDetailsHeaderSectionName], startIndex, sectionName));
			startIndex += font18Separation;

			float totalInvoice = 0;
			float totalPackage = 0;
			double totalAmount = 0;
			Dictionary<string, float> unitsMap = new Dictionary<string, float>();

			foreach (OrderLine line in lines)
			{
				// Assets and zero-quantity lines produce no row and add nothing to the totals.
				if (line.Product.ProductType == ProductType.Asset || line.Qty == 0)
					continue;

				var p = line.Product;

				if (line.Product.ProductType != ProductType.Discount)
				{
					// Maybe we do not have a qty but have units
					if (line.OrderDetail.UnitOfMeasure != null)
					{
						// Quantities are tallied per unit-of-measure name and converted into base
						// units for totalInvoice. Example: 2 units with Conversion 12 add 24.
						string measureName = line.OrderDetail.UnitOfMeasure.Name;
						if (!unitsMap.ContainsKey(measureName))
							unitsMap.Add(measureName, 0);

						unitsMap[measureName] += line.Qty;
						totalInvoice += line.Qty * line.OrderDetail.UnitOfMeasure.Conversion;
					}
					else if (!line.OrderDetail.SkipDetailQty(order))
					{
						int packValue = 0;
						if (!string.IsNullOrEmpty(line.OrderDetail.Product.Package))
						{
							// A non-numeric or empty Package leaves packValue at 0, so the line
							// adds nothing to totalPackage. Example: Package "6", qty 4 adds 24.
							int.TryParse(line.OrderDetail.Product.Package, out packValue);
						}

						totalInvoice += line.Qty;
						if (packValue > 0)
						{
							totalPackage += line.Qty * packValue;
						}
					}
				}

				int nameCount = 0;

				string name = p.Name;
				if (Config.ConcatUPCToName && !string.IsNullOrEmpty(p.Upc))
				{
					name = p.Name + " " + p.Upc;
				}

				// Long names wrap. Only the first segment carries quantity, price and total, and
				// later segments are name-only rows.
				var nn = GetOrderDetailsRowsSplitProductName(name);
				foreach (string detailName in nn)
				{
					if (nameCount == 0)
					{
						// If we want zeroes on pick sheet
						if (preOrder && Config.PrintZeroesOnPickSheet)
							factor = 0;

						double itemPrice = 0;
						foreach (OrderDetail od in line.ParticipatingDetails)
						{
							double q = od.Qty;
							if (od.Product.SoldByWeight)
							{
								if (order.AsPresale)
									q *= od.Product.Weight;
								else
									q = od.Weight;
							}

							// The printed line total sums each participating detail rounded
							// separately, and the unit price column shows line.Price instead.
							itemPrice += double.Parse(Math.Round(Convert.ToDecimal(od.Price * factor * q), Config.Round).ToString("C"), NumberStyles.Currency);
						}

						var itemFixedPrice = line.Price * factor;

						totalAmount += itemPrice;

						string upStr = Math.Round(line.Qty, 2).ToString(CultureInfo.CurrentCulture);
						if (line.OrderDetail.UnitOfMeasure != null)
						{
							upStr += " " + line.OrderDetail.UnitOfMeasure.Name;
						}

						string itemPriceStr = ToString(itemFixedPrice);
						string itemTotalStr = ToString(itemPrice);

						if (Config.HidePriceInPrintedLine)
							itemPriceStr = string.Empty;

						if (Config.HideTotalInPrintedLine)
							itemTotalStr = string.Empty;

						if (line.Product.ProductType == ProductType.Discount)
							upStr = string.Empty;

						ar.Add(GetSectionRowsInOneDocFixedLine(OrderDetailsLines, startIndex, detailName, upStr, itemTotalStr, itemPriceStr));
						startIndex += font18Separation;
					}
					else
					{
						// With PrintTruncateNames only the first name segment prints.
						if (Config.PrintTruncateNames)
							break;

						ar.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[OrderDetailsLines2], startIndex, detailName));
						startIndex += font18Separation;
					}
					nameCount++;
				}
				string weightsStr = "";
				// When lot printing is on, each detail with a lot gets its own lot/quantity row.
				// Lot-less weighted details in a non-presale are collected into weightsStr. The
				// quantity shown is the weight for weighted non-presale details.
				if (Config.PrintLotPreOrder || Config.PrintLotOrder)
				{
					foreach (OrderDetail od in line.ParticipatingDetails)
					{
						string lot = od.Lot ?? "";
						if (!string.IsNullOrEmpty(lot) && od.LotExpiration != DateTime.MinValue)
						{
							lot += "  Exp: " + od.LotExpiration.ToShortDateString();
						}

						string qtyStr = od.Qty.ToString();
						if (od.Product.SoldByWeight && !order.AsPresale)
							qtyStr = od.Weight.ToString();

						if (!string.IsNullOrEmpty(lot))
						{
							if (preOrder)
							{
								if (Config.PrintLotPreOrder)
								{
									ar.Add(GetSectionRowsInOneDocFixedLotLine(OrderDetailsLinesLotQty, startIndex, lot, qtyStr));
									startIndex += font18Separation;
								}
							}
							else
							{
								if (Config.PrintLotOrder)
								{
									ar.Add(GetSectionRowsInOneDocFixedLotLine(OrderDetailsLinesLotQty, startIndex, lot, qtyStr));
									startIndex += font18Separation;
								}
							}
						}
						else if (od.Product.SoldByWeight && !order.AsPresale)
						{
							weightsStr += od.Weight.ToString() + " ";
						}
					}
				}
				else if (!order.AsPresale)
				{
					// OK, variation on weight
					StringBuilder usedLots = new StringBuilder();
					List<string> list = new List<string>();
					int casesCount = 0;
					foreach (OrderDetail od in line.ParticipatingDetails)
					{
						if (!string.IsNullOrEmpty(od.Lot) && od.Product.SoldByWeight)
						{
							if (usedLots.Length > 0)
								usedLots.Append(", ");
							else
								usedLots.Append("Weight: ");

							if (od.Weight != 0)
								usedLots.Append(od.Weight.ToString());

							list.Add(od.Lot);
							casesCount++;
						}
					}

					if (!string.IsNullOrWhiteSpace(usedLots.ToString()))
					{
						ar.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[OrderDetailsWeights], startIndex, "Cases: " +  casesCount + " "+  usedLots.ToString()));
						startIndex += font18Separation;
					}
				}
				if (!string.IsNullOrEmpty(weightsStr))
				{
					foreach (string s in GetOrderDetailsRowsSplitProductName(weightsStr))
					{
						ar.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[OrderDetailsWeights], startIndex, s));
						startIndex += font18Separation;
					}

					// The count row reports every participating detail, not only those whose
					// weight was listed.
					ar.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[OrderDetailsWeightsCount], startIndex, line.ParticipatingDetails.Count));
					startIndex += font18Separation;
				}

				IList<Tuple<string, string>> ord = order.Client.ExtraProperties;
				if (ord != null && p.ExtraProperties != null)
				{
					var yeah = ord.FirstOrDefault(x => x.Item1.ToLowerInvariant() == "tickettype" && x.Item2 == "4");
					if (yeah != null)
					{
						var item = p.ExtraProperties.FirstOrDefault(x => x.Item1 == "retail");
						if (item != null)
						{
							string retail = "                                  " + ToString(Convert.ToDouble(item.Item2));
							ar.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[OrderDetailsLinesRetailPrice], startIndex, retail));
							startIndex += font18Separation;
						}
					}
				}

				// UPC rows come from the base helper, which advances startIndex itself.
				ar.AddRange(GetUpcForProductInOrder(ref startIndex, order, p));

				if (!Config.HidePrintedCommentLine)
				{
					if (!string.IsNullOrEmpty(line.OrderDetail.Comments.Trim()))
					{
						foreach (string commentLine in GetOrderDetailsSplitComment(line.OrderDetail.Comments))
						{
							ar.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[OrderDetailsLines2], startIndex, "C: " + commentLine));
							startIndex += font18Separation;
						}
					}
				}

				// Adds a 10-dot gap between products.
				startIndex += 10;
			}
			string row = string.Empty;
			row = new string('-', WidthForNormalFont - row.Length) + row;
			ar.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[OrderDetailsLineSeparator], startIndex, row));
			startIndex += font18Separation;

			// The section total receives the per-measure map and the accumulated totals, and it
			// advances startIndex past its own rows.
			ar.AddRange(GetOrderDetailsSectionTotal(ref startIndex, order, unitsMap, totalInvoice, sectionName, totalPackage, totalAmount));

			return ar;
		}
	}
}
