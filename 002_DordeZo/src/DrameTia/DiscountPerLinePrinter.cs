/*
 * Turns an order, its client and its payments into ZPL label commands (^FO x,y position, ^A font,
 * ^FD data, ^FS end) for a Zebra printer. The class inherits its row templates and helpers from a
 * base printer and replaces the header, detail, section-total, totals and UPC rows with a layout
 * where each product line gets a second row showing its discount and final price. Every method
 * formats strings from linesTemplates and takes the current vertical position by ref, advancing it
 * by each row's height so the next block starts below. Row lookups by DalvaLorDetail and the
 * revised OrderDetailsHeader rely on FillDictionary having run first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.Net;
using Android.Net.Wifi;
using Android.OS;
using Android.Telephony;
using Android.Text.Method;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using ElmetroMigration;
using Xamarin.Essentials;
using Application = Android.App.Application;
using String = System.String;


namespace DrameTia
{
	/// <summary>
	/// Printer variant that prints each product's list price and total on one row and a separate
	/// discount and final-price row under it. The header, details and totals overrides fall back to
	/// the base allowance methods when Config.UseAllowanceForOrder(order) is true.
	/// </summary>
	internal class DiscountPerLinePrinter : ZebraFourInchesPrinter1
	{
		/// <summary>
		/// Key of the extra template that FillDictionary adds, used for the per-line discount and
		/// final-price row.
		/// </summary>
		protected const string DalvaLorDetail = "DalvaLorDetail";

		protected override void FillDictionary()
		{
			base.FillDictionary();

			// Moves the header columns so they line up with the detail rows: PRODUCT at x=40, QTY
			// at 450, L.PRICE at 580 and TOTAL at 680; {0} is the y position.
			linesTemplates[OrderDetailsHeader] = "^FO40,{0}^ADN,18,10^FDPRODUCT^FS^FO450,{0}^ADN,18,10^FDQTY^FS^FO580,{0}^ADN,18,10^FDL.PRICE^FS^FO680,{0}^ADN,18,10^FDTOTAL^FS";
			// Two ZPL fields per column pair: labels DISC. and F.PRICE at y {0}, and the values
			// {2} (discount) and {3} (final price) at y {1}, both in the 580 and 680 columns used
			// by L.PRICE and TOTAL.
			linesTemplates.Add(DalvaLorDetail, "^FO580,{0}^ADN,18,10^FDDISC.^FS^FO680,{0}^ADN,18,10^FDF.PRICE^FS^FO580,{1}^ADN,18,10^FD{2}^FS^FO680,{1}^ADN,18,10^FD{3}^FS");
		}

		/// <summary>
		/// Builds the document header in a fixed top-down order: title, date, route, driver,
		/// creator, company, client, address, licence, terms, balance, order number, PO and
		/// payments. Rows that have no data are skipped and add no height.
		/// </summary>
		protected override IEnumerable<string> GetHeaderRowsInOneDoc(ref int startY, bool asPreOrder, Order order, Client client, string printedId, List<DataAccess.PaymentSplit> payments, bool paidInFull)
		{
			List<string> arr = new List<string>();

			startY += 10;
			
			// isInvoice is passed by ref so GetOrderDocumentName can change it; the order-number
			// row further down reads it.
			var isInvoice = true;
			var document = GetOrderDocumentName(ref isInvoice, order, client);

			var title = document;
			// When PrintInvoiceNumberDown is on, the number is kept out of the title and printed
			// in the OrderTypeAndNumber row further down, so it appears only once.
			if (!string.IsNullOrEmpty(order.PrintedOrderId) && !Config.PrintInvoiceNumberDown)
			{
				title = document + ": " + order.PrintedOrderId;
			}

			arr.Add(string.Format(CultureInfo.InvariantCulture,
				linesTemplates[StandarPrintTitle],
				startY, title, string.Empty));
			// Titles use a larger font, so they advance by 43 dots instead of font18Separation.
			startY += 43;

			if (Config.UseBigFontForPrintDate)
			{
				arr.Add(string.Format(CultureInfo.InvariantCulture,
					linesTemplates[StandarPrintDateBig],
					startY, DateTime.Now.ToString(Config.OrderDatePrintFormat)));

				startY += 40;
			}
			else
			{
				arr.Add(string.Format(CultureInfo.InvariantCulture,
					linesTemplates[StandarPrintDate],
					startY, DateTime.Now.ToString(Config.OrderDatePrintFormat)));

				startY += font18Separation;
			}

			arr.Add(string.Format(CultureInfo.InvariantCulture,
				linesTemplates[StandarPrintRouteNumber],
				startY, Config.RouteName));
			startY += font18Separation;

			arr.Add(string.Format(CultureInfo.InvariantCulture,
				linesTemplates[StandarPrintDriverName],
				startY, Config.VendorName));
			startY += font18Separation;

			// The creator row is printed only when OriginalSalesmanId matches a known salesman;
			// otherwise no space is used.
			var orderSalesman = Salesman.List.FirstOrDefault(x => x.Id == order.OriginalSalesmanId);
			if (orderSalesman != null)
			{
				arr.Add(string.Format(CultureInfo.InvariantCulture,
					linesTemplates[StandarPrintCreatedBy],
					startY, orderSalesman.Name));
				startY += font18Separation;
			}

			AddExtraSpace(ref startY, arr, font18Separation);

			arr.AddRange(GetCompanyRows(ref startY, order));

			AddExtraSpace(ref startY, arr, font18Separation);

			// A long client name is split over several lines, each 43 dots tall.
			foreach (var l in GetClientNameSplit(order.Client.ClientName))
			{
				arr.Add(string.Format(CultureInfo.InvariantCulture,
					linesTemplates[OrderClientName],
					startY, l));
				startY += 43;
			}

			var tmpCustNo = DataAccess.ExplodeExtraProperties(order.Client.ExtraPropertiesAsString);
			// The key is matched case-insensitively. The value gets a leading space so it sits
			// apart from the label in the OrderClientNameTo template.
			var customerNumber = tmpCustNo.FirstOrDefault(x => (x.Key.ToLowerInvariant() == "custno"));
			var custNoStr = string.Empty;
			if (customerNumber != null)
			{
				custNoStr = " " + customerNumber.Value;
				arr.Add(string.Format(CultureInfo.InvariantCulture,
					linesTemplates[OrderClientNameTo],
					startY, custNoStr));
				startY += 43;
			}

			if (Config.PrintBillShipDate)
			{
				// Bill-to and ship-to blocks. Empty address lines are skipped. Only the first
				// printed line of each block uses the labelled template (OrderBillTo,
				// OrderShipTo); the following lines switch to the …1 template.
				startY += 10;

				var template = linesTemplates[OrderBillTo];

				foreach (var l in ClientAddress(client))
				{
					if (string.IsNullOrEmpty(l))
						continue;
					arr.Add(string.Format(CultureInfo.InvariantCulture,
						template,
						startY, l.Trim()));
					startY += font18Separation;
					template = linesTemplates[OrderBillTo1];
				}

				// Leaves a blank line between the bill-to and ship-to blocks.
				startY += font18Separation;
				template = linesTemplates[OrderShipTo];

				foreach (var l in ClientAddress(client, true))
				{
					if (string.IsNullOrEmpty(l))
						continue;
					arr.Add(string.Format(CultureInfo.InvariantCulture,
						template,
						startY, l.Trim()));
					startY += font18Separation;
					template = linesTemplates[OrderShipTo1];
				}
			}
			else
			{
				// Without PrintBillShipDate only the shipping address is printed, and empty lines
				// are not skipped, so each one still takes a row of height.
				foreach (var address in ClientAddress(client, true))
				{
					arr.Add(string.Format(CultureInfo.InvariantCulture,
						linesTemplates[OrderClientAddress],
						startY, address.Trim()));
					startY += font18Separation;
				}
			}

			if (!string.IsNullOrEmpty(client.LicenceNumber))
			{
				arr.Add(string.Format(CultureInfo.InvariantCulture,
					linesTemplates[OrderClientLicenceNumber],
					startY, client.LicenceNumber));
				startY += font18Separation;
			}

			if (!string.IsNullOrEmpty(client.VendorNumber))
			{
				arr.Add(string.Format(CultureInfo.InvariantCulture,
					linesTemplates[OrderVendorNumber],
					startY, client.VendorNumber));
				startY += font18Separation;
			}

			var term = order.Term;

			if (!string.IsNullOrEmpty(term))
			{
				arr.Add(string.Format(CultureInfo.InvariantCulture,
					linesTemplates[OrderTerms],
					startY, term));
				startY += font18Separation;
			}

			if (Config.PrintClientOpenBalance)
			{
				var balance = ToString(order.Client.OpenBalance);

				arr.Add(string.Format(CultureInfo.InvariantCulture,
					linesTemplates[OrderAccountBalance],
					startY, balance));
				startY += font18Separation;
			}

			// Adds 43 dots of space before the order-number and PO rows.
			AddExtraSpace(ref startY, arr, 43);

			if (Config.PrintInvoiceNumberDown)
			{
				if (isInvoice)
				{
					// Orders (presale or not) and bills print the document name next to the
					// number. Any other order type prints the number with an empty name. The y
					// advance happens only when isInvoice is true.
					if (order.AsPresale && order.OrderType == OrderType.Order)
					{
						arr.Add(string.Format(CultureInfo.InvariantCulture,
							linesTemplates[OrderTypeAndNumber],
							startY, printedId, document));
					}
					else if (order.OrderType == OrderType.Order || order.OrderType == OrderType.Bill)
					{
						arr.Add(string.Format(CultureInfo.InvariantCulture,
							linesTemplates[OrderTypeAndNumber],
							startY, printedId, document));
					}
					else
					{
						arr.Add(string.Format(CultureInfo.InvariantCulture,
							linesTemplates[OrderTypeAndNumber],
							startY, printedId, ""));
					}

					startY += (43 + font18Separation);
				}
			}

			if (!Config.HidePONumber)
			{
				if (!string.IsNullOrEmpty(order.PONumber))
				{
					arr.Add(string.Format(CultureInfo.InvariantCulture,
						linesTemplates[PONumber],
						startY, order.PONumber));
					startY += 43;
				}
				else if (Config.AutoGeneratePO)
				{
					// Builds the PO from the salesman id padded to two digits, today's date as
					// MMddyy, and the order id padded to at least two digits. For example,
					// salesman 7 and order 123 give "07" + six date digits + "123". The value is
					// stored on the order, so later prints of the same order reuse it instead of
					// generating it again.
					order.PONumber = Config.SalesmanId.ToString("D2") + DateTime.Today.ToString("MMddyy", CultureInfo.InvariantCulture) + order.OrderId.ToString("D2");
					arr.Add(string.Format(CultureInfo.InvariantCulture,
						linesTemplates[PONumber],
						startY, order.PONumber));
					startY += 43;
				}
			}
			

			// Payment lines appear only on orders of type Order that have at least one payment
			// split.
			if (payments != null && order.OrderType == OrderType.Order && payments.Count > 0)
			{
				arr.AddRange(GetPaymentLines(ref startY, payments, paidInFull));
			}
			
			return arr;
		}

		/// <summary>
		/// Builds the item table: header, dashed separator, then the sales, credit and return
		/// sections in that order. Each section is sorted and printed with its own sign factor,
		/// followed by 43 dots of space.
		/// </summary>
		protected override IEnumerable<string> GetDetailsRowsInOneDoc(ref int startY, bool preOrder,
			Dictionary<string, OrderLine> sales,
			Dictionary<string, OrderLine> credit,
			Dictionary<string, OrderLine> returns,
			Order order)
		{
			if (Config.UseAllowanceForOrder(order))
			{
				return GetDetailsRowsInOneDocForAllowance(ref startY, preOrder, sales, credit, returns, order);
			}

			var arr = new List<string>();
			arr.AddRange(GetDetailTableHeader(ref startY));

			var tmpString = string.Empty;
			// tmpString is empty, so this is just a row of WidthForNormalFont dashes.
			tmpString = new string('-', WidthForNormalFont - tmpString.Length) + tmpString;
			arr.Add(String.Format(CultureInfo.InvariantCulture, linesTemplates[OrderDetailsLineSeparator], startY, tmpString));
			startY += font18Separation;

			// The client extra property PRINTPRICE (key compared in upper case) with the exact
			// value "N" sets the factor to 0. Prices and totals are then printed as zero while
			// quantities still show.
			var withPrice = 1;

			if (order.Client.ExtraProperties != null)
			{
				var prop = order.Client.ExtraProperties.FirstOrDefault(x => x.Item1.ToUpperInvariant() == "PRINTPRICE");
				if (prop != null)
				{
					if (prop.Item2 == "N")
					{
						withPrice = 0;
					}
				}
			}

			if (sales.Keys.Count > 0)
			{
				IQueryable<OrderLine> ordered;

				// With UseDraggableTemplate, the sort order is specific to the client; otherwise
				// the general product ordering is used.
				if (Config.UseDraggableTemplate)
					ordered = SortDetails.SortedDetails(order.Client.ClientId, sales.Values.ToList());
				else
					ordered = SortDetails.SortedDetails(sales.Values.ToList());

				var list = ordered.ToList();

				// Lines referenced by another line's RelatedOrderDetail are taken out and placed
				// again. For example, [A(related=5), B, C(id=5)] becomes [A, C, B] normally, or
				// [A, B, C] with GroupRelatedWhenPrinting.
				var relatedDetailIds = list.Where(x => x.OrderDetail.RelatedOrderDetail > 0)
					.Select(x => x.OrderDetail.RelatedOrderDetail)
					.ToList();
				var orderLinesToMove = list.Where(x => relatedDetailIds.Contains(x.OrderDetail.OrderDetailId))
					.ToList();

				//removing
				foreach (var l in orderLinesToMove)
				{
					list.Remove(l);
				}

				//inserting
				if (Config.GroupRelatedWhenPrinting)
				{
					foreach (var l in orderLinesToMove)
					{
						list.Add(l);
					}
				}
				else
				{
					foreach (var l in orderLinesToMove)
					{
						// The moved line is placed right after the first line that refers to it,
						// and the search stops there.
						for (int i = 0; i < list.Count; i++)
						{
							if (list[i].OrderDetail.RelatedOrderDetail == l.OrderDetail.OrderDetailId)
							{
								list.Insert(i + 1, l);
								break;
							}
						}
					}
				}

				// Sales are printed with factor 1, while credits and returns use −1 so their
				// amounts come out negative. PRINTPRICE=N forces 0 in every section.
				arr.AddRange(GetSectionRowsInOneDoc(ref startY, list, GetOrderDetailSectionHeader(-1), withPrice == 0 ? 0 : 1, order, preOrder));
				startY += 43;
			}

			if (credit.Keys.Count > 0)
			{
				IQueryable<OrderLine> ordered;

				if (Config.UseDraggableTemplate)
					ordered = SortDetails.SortedDetails(order.Client.ClientId, credit.Values.ToList());
				else
					ordered = SortDetails.SortedDetails(credit.Values.ToList());

				arr.AddRange(GetSectionRowsInOneDoc(ref startY, ordered.ToList(), GetOrderDetailSectionHeader(0), withPrice == 0 ? 0 : -1, order, preOrder));
				startY += 43;
			}

			if (returns.Keys.Count > 0)
			{
				IQueryable<OrderLine> ordered;

				if (Config.UseDraggableTemplate)
					ordered = SortDetails.SortedDetails(order.Client.ClientId, returns.Values.ToList());
				else
					ordered = SortDetails.SortedDetails(returns.Values.ToList());

				arr.AddRange(GetSectionRowsInOneDoc(ref startY, ordered.ToList(), GetOrderDetailSectionHeader(1), withPrice == 0 ? 0 : -1, order, preOrder));
				startY += 43;
			}

			return arr;
		}

		protected override IEnumerable<string> GetDetailTableHeader(ref int startY)
		{
			var arr = new List<string>();
			string header = linesTemplates[OrderDetailsHeader];

			if (Config.HidePriceInPrintedLine)
				HidePriceInOrderPrintedLine(ref header);

			if (Config.HideTotalInPrintedLine)
				HideTotalInOrderPrintedLine(ref header);

			arr.Add(String.Format(CultureInfo.InvariantCulture, header, startY));
			startY += font18Separation;

			return arr;
		}

		/// <summary>
		/// Prints one section: its title, then for each non-zero line the product rows, discount
		/// row, lots or weights, retail price, UPC and comments. It adds up the quantity and amount
		/// totals that are passed to GetOrderDetailsSectionTotal at the end.
		/// </summary>
		protected override IEnumerable<string> GetSectionRowsInOneDoc(ref int startIndex, IList<OrderLine> lines,
			string sectionName,
			int factor, Order order, bool preOrder)
		{
			var arr = new List<string>();

			arr.Add(String.Format(CultureInfo.InvariantCulture, linesTemplates[OrderDetailsHeaderSectionName],
				startIndex, sectionName));
			startIndex += font18Separation;

			// Running money total of the section, summed from the rounded per-detail amounts.
			var sectionAmount = 0d;

			// Quantity per unit-of-measure name, used to build the section total rows.
			var uomMap = new Dictionary<string, float>();

			var totalQtyNoUoM = 0f;
			var totalUnits = 0f;

			foreach (var lin in lines)
			{
				// Lines with zero quantity print nothing and do not count toward any total.
				if (lin.Qty == 0)
					continue;

				var p = lin.Product;

                string uomId = null;
				// Discount products are left out of the quantity totals. A line with a unit of
				// measure adds Qty to its UoM entry and Qty×Conversion to totalQtyNoUoM; for
				// example, 3 of a "Case" with conversion 12 adds 3 to "Case" and 36 to
				// totalQtyNoUoM.
				if (lin.Product.ProductType != ProductType.Discount)
				{
				    if (lin.OrderDetail.UnitOfMeasure != null)
				    {
				        uomId = lin.OrderDetail.UnitOfMeasure.Name;

				        if (!uomMap.ContainsKey(uomId))
				            uomMap.Add(uomId, 0);
				        uomMap[uomId] += lin.Qty;

				        totalQtyNoUoM += lin.Qty * lin.OrderDetail.UnitOfMeasure.Conversion;
				    }
				    else if (!lin.OrderDetail.SkipDetailQty(order))
				    {
				        // Without a unit of measure, Package is read as a whole number; a
				        // non-numeric value leaves it at 0 and adds no units. For example, Qty 2
				        // with Package "24" adds 2 to totalQtyNoUoM and 48 to totalUnits.
				        var package = 0;
				        if (!string.IsNullOrEmpty(lin.OrderDetail.Product.Package))
				            int.TryParse(lin.OrderDetail.Product.Package, out package);
				        totalQtyNoUoM += lin.Qty;
				        if (package > 0)
				            totalUnits += lin.Qty * package;
				    } 				    
				}

				double sectionDetailAmount = 0;
				int templateIndex = 0;

				var productName = p.Name;
				if (Config.ConcatUPCToName && !string.IsNullOrEmpty(p.Upc))
					productName = p.Name + " " + p.Upc;

				var splitted = GetOrderDetailsRowsSplitProductName(productName);

				foreach (var l in splitted)
				{
					if (templateIndex == 0)
					{
						// factor is a parameter, so setting it to 0 on pick sheets zeroes the
						// amounts of this line and of every later line in the section.
						if (preOrder && Config.PrintZeroesOnPickSheet)
						{
							factor = 0;
						}

						double itemsSum = 0;
						// Each participating detail contributes Price×factor×qty. Weighted
						// products use the product weight times qty for presales, and the detail's
						// measured weight otherwise. The amount is rounded to Config.Round,
						// formatted as currency and parsed back, which also rounds it to the
						// current culture's currency digits. For example, price 2.5, qty 3 and
						// factor −1 give −7.5.
						foreach (var detailLine in lin.ParticipatingDetails)
						{
							var tmpQty = detailLine.Qty;

							if (detailLine.Product.SoldByWeight)
							{
								if (order.AsPresale)
									tmpQty *= detailLine.Product.Weight;
								else
									tmpQty = detailLine.Weight;
							}

							itemsSum +=
								double.Parse(Math.Round(Convert.ToDecimal(detailLine.Price * factor * tmpQty), Config.Round).ToString("C"),
									NumberStyles.Currency);
						}

						// Unit price with the section sign, printed in the final-price slot of the
						// discount row.
						sectionDetailAmount = lin.Price * factor;

						sectionAmount += itemsSum;

						// Quantity is rounded to 2 decimals in the current culture, and the UoM
						// name is appended when the line has one.
						string qtyText = Math.Round(lin.Qty, 2).ToString(CultureInfo.CurrentCulture);
						if (lin.OrderDetail.UnitOfMeasure != null)
						{
							qtyText += " " + lin.OrderDetail.UnitOfMeasure.Name;
						}

						var priceText = ToString(sectionDetailAmount);
						var totalText = ToString(itemsSum);
						// List price with the section sign, passed to the main row together with
						// the quantity and line total.
						var orignPrice = lin.ListPrice * factor;
						var orignPriceText = ToString(orignPrice);
						var disc = 0d;
						// An Amount discount is printed as stored. Any other type is treated as a
						// fraction of the signed unit price: Discount 0.1 at 5.00 prints 0.50.
						if (lin.OrderDetail != null && lin.OrderDetail.Discount > 0)
						{
							if (lin.OrderDetail.DiscountType == DiscountType.Amount)
							{
								disc = lin.OrderDetail.Discount;
							}
							else
							{
								disc = sectionDetailAmount * lin.OrderDetail.Discount;
							}
						}

						string discStr = ToString(disc);

						// The hide flags blank only the texts; the rows are still emitted, so the
						// layout height does not change.
						if (Config.HidePriceInPrintedLine)
						{
							priceText = string.Empty;
							orignPriceText = string.Empty;
						}

						if (Config.HideTotalInPrintedLine)
							totalText = string.Empty;

						if (lin.Product.ProductType == ProductType.Discount)
							qtyText = string.Empty;

						// The first name fragment carries the quantity, list price and total. Only
						// this row advances startIndex.
						arr.Add(GetSectionRowsInOneDocFixedLine(OrderDetailsLines, startIndex, l, qtyText, totalText, orignPriceText));
						startIndex += font18Separation;

						// The discount row is placed relative to the current y without advancing
						// it: labels one font18Separation below, values 50 dots below.
						arr.Add(String.Format(CultureInfo.InvariantCulture, linesTemplates[DalvaLorDetail],
							startIndex + font18Separation, startIndex + 50, discStr, priceText));
					}
					else
					{
						// Later name fragments get their own rows, unless PrintTruncateNames keeps
						// only the first.
						if (Config.PrintTruncateNames)
							break;

						arr.Add(String.Format(CultureInfo.InvariantCulture, linesTemplates[OrderDetailsLines2], startIndex, l));
						startIndex += font18Separation;
					}

					templateIndex++;
				}

				var sbWeight = new StringBuilder();

				// With lot printing on, each detail that has a lot gets a lot row (with expiration
				// when it is not MinValue) showing its quantity, or its weight for non-presale
				// weighted items. Whether it prints depends on the flag matching pick sheet or
				// order.
				if (Config.PrintLotPreOrder || Config.PrintLotOrder)
				{
					foreach (var detailLine in lin.ParticipatingDetails)
					{
						var lotPlusExp = detailLine.Lot ?? "";
						if (!string.IsNullOrEmpty(lotPlusExp) && detailLine.LotExpiration != DateTime.MinValue)
							lotPlusExp += "  Exp: " + detailLine.LotExpiration.ToShortDateString();

						var qtyAmountLot = detailLine.Qty.ToString();

						if (detailLine.Product.SoldByWeight && !order.AsPresale)
							qtyAmountLot = detailLine.Weight.ToString();

						if (!string.IsNullOrEmpty(lotPlusExp))
						{
							if (preOrder)
							{
								if (Config.PrintLotPreOrder)
								{
									arr.Add(GetSectionRowsInOneDocFixedLotLine(OrderDetailsLinesLotQty, startIndex, lotPlusExp,
										qtyAmountLot));
									startIndex += font18Separation;
								}
							}
							else
							{
								if (Config.PrintLotOrder)
								{
									arr.Add(GetSectionRowsInOneDocFixedLotLine(OrderDetailsLinesLotQty, startIndex, lotPlusExp,
										qtyAmountLot));
									startIndex += font18Separation;
								}
							}
						}
						else
						{
							// Weighted details without a lot are collected into sbWeight and
							// printed after the loop.
							if (detailLine.Product.SoldByWeight && !order.AsPresale)
								sbWeight.Append(detailLine.Weight + " ");
						}
					}
				}
				else
				{
					// With lot printing off, non-presale weighted details that have a lot are
					// listed as one row. For example, weights 10.5 and 12 give "Cases: 2 Weight:
					// 10.5, 12".
					if (!order.AsPresale)
					{
						var sb = new StringBuilder();
						var lotArray = new List<string>();
						var cases = 0;

						foreach (OrderDetail dl in lin.ParticipatingDetails)
						{
							if (!string.IsNullOrEmpty(dl.Lot) && dl.Product.SoldByWeight)
							{
								if (sb.Length > 0)
									sb.Append(", ");
								else
									sb.Append("Weight: ");

								if (dl.Weight != 0)
									sb.Append(dl.Weight.ToString());

								lotArray.Add(dl.Lot);
								cases++;
							}
						}

						if (!string.IsNullOrWhiteSpace(sb.ToString()))
						{
							arr.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[OrderDetailsWeights], startIndex,
								"Cases: " + cases + " " + sb.ToString()));
							startIndex += font18Separation;
						}
					}
				}

				// sbWeight is filled only in the lot branch above. The weights wrap like a product
				// name, and a count row of all participating details follows them.
				var lbs = sbWeight.ToString();
				if (!string.IsNullOrEmpty(lbs))
				{
					foreach (var l in GetOrderDetailsRowsSplitProductName(lbs))
					{
						arr.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[OrderDetailsWeights], startIndex, l));
						startIndex += font18Separation;
					}

					arr.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[OrderDetailsWeightsCount], startIndex,
						lin.ParticipatingDetails.Count));
					startIndex += font18Separation;
				}

				if (order.Client.ExtraProperties != null && p.ExtraProperties != null)
				{
					var resaleClient = order.Client.ExtraProperties.FirstOrDefault(x =>
						x.Item1.ToLowerInvariant() == "tickettype" && x.Item2 == "4");
					if (resaleClient != null)
					{
						var tmp = p.ExtraProperties.FirstOrDefault(x => x.Item1 == "retail");
						if (tmp != null)
						{
							var retailstr = "                                  " + ToString(Convert.ToDouble(tmp.Item2));

							arr.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[OrderDetailsLinesRetailPrice],
								startIndex, retailstr));
							startIndex += font18Separation;
						}
					}
				}

				arr.AddRange(GetUpcForProductInOrder(ref startIndex, order, p));

				// Comments is trimmed before the empty check, so it must not be null. Each wrapped
				// comment line is prefixed with "C: ".
				if (!Config.HidePrintedCommentLine && !string.IsNullOrEmpty(lin.OrderDetail.Comments.Trim()))
				{
					foreach (var l in GetOrderDetailsSplitComment(lin.OrderDetail.Comments))
					{
						arr.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[OrderDetailsLines2], startIndex, "C: " + l));
						startIndex += font18Separation;
					}
				}

				// Adds 10 dots of space between products.
				startIndex += 10;
			}

			var tmpString = string.Empty;
			tmpString = new string('-', WidthForNormalFont - tmpString.Length) + tmpString;
			arr.Add(String.Format(CultureInfo.InvariantCulture, linesTemplates[OrderDetailsLineSeparator], startIndex, tmpString));
			startIndex += font18Separation;
			// The totals row gets the quantities and amount gathered in the loop above.
			arr.AddRange(GetOrderDetailsSectionTotal(ref startIndex, order, uomMap, totalQtyNoUoM, sectionName, totalUnits,
				sectionAmount));

			return arr;
		}

		/// <summary>
		/// Prints the quantity total rows of a section, with the section's money total on the first
		/// row only. A client property with the exact key HIDETOTAL, or HideSubTotalOrder,
		/// suppresses them all.
		/// </summary>
		protected override List<string> GetOrderDetailsSectionTotal(ref int startIndex,
			Order order, Dictionary<string, float> uomMap,
			float totalQtyNoUoM, string sectionName,
			float totalUnits, double balance)
		{
			var arr = new List<string>();
			Tuple<string, string> nonvisibleprop = null;
			if (order.Client.ExtraProperties != null)
			{
				nonvisibleprop = order.Client.ExtraProperties.FirstOrDefault(x => x.Item1 == "HIDETOTAL");
			}


			// With any UoM lines, a "Units:" row shows the total in base units. Dictionary.Add
			// throws if a unit of measure is itself named "Units:".
			if (uomMap.Count > 0)
			{
				uomMap.Add("Units:", totalQtyNoUoM);
			}
			else
			{
				// Without UoM lines the map holds only "Totals:", so the count check is always
				// true here. "Units:" is added only for the section titled exactly "SALES SECTION"
				// and only when the packaged unit count differs. For example, qty 2×24 plus qty
				// 1×12 gives Totals 3 and Units 60.
				uomMap.Add("Totals:", totalQtyNoUoM);
				if (uomMap.Keys.Count == 1 && (totalUnits != totalQtyNoUoM) && sectionName == "SALES SECTION")
				{
					uomMap.Add("Units:", totalUnits);
				}
			}

			var l = uomMap.Keys.ToList();

			if (!Config.HideSubTotalOrder && nonvisibleprop == null)
			{
				var i = 0;
				var balanceText = ToString(balance);

				foreach (var k in l)
				{
					// The section amount is printed beside the first quantity row only.
					if (i > 0)
						balanceText = string.Empty;

					arr.Add(GetOrderDetailsSectionTotalFixedLine(OrderDetailsTotals, startIndex, string.Empty, k,
						Math.Round(uomMap[k], Config.Round).ToString(CultureInfo.CurrentCulture),
						balanceText));
					startIndex += font18Separation;
					i++;
				}
			}

			return arr;
		}

		/// <summary>
		/// Prints the money summary: net quantity, sales, credits, returns, net amount, discount,
		/// tax, total due, paid and balance. After these come the copy label, order comments and
		/// payment comments. The amounts are recomputed from the detail lines with the same
		/// rounding as the section rows.
		/// </summary>
		protected override IEnumerable<string> GetTotalsRowsInOneDoc(ref int startY, Client client,
			Dictionary<string, OrderLine> sales, Dictionary<string, OrderLine> credit,
			Dictionary<string, OrderLine> returns, InvoicePayment payment, Order order)
		{
			if (Config.UseAllowanceForOrder(order)) {
				return GetTotalsRowsInOneDocAllowance(ref startY, client, sales, credit, returns, payment, order);
			}
			
			var arr = new List<string>();
			double sales1 = 0;
			double credits = 0;
			double returns1 = 0;
			double saleQty = 0;
			double creditQty = 0;
			double returnQty = 0;
			double totalpaid = 0;

			if (payment != null)
			{
				// The amount paid counts only the payment splits whose UniqueId matches this
				// order.
				var rec = DataAccess.SplitPayment(payment).Where(x => x.UniqueId == order.UniqueId);
				totalpaid = rec.Sum(x => x.Amount);
			}

			var totalTaxable = 0d;
			var withPrice = 1;

			if (order.Client.ExtraProperties != null)
			{
				var prop = client.ExtraProperties.FirstOrDefault(x => x.Item1.ToUpperInvariant() == "PRINTPRICE");
				if (prop != null)
				{
					if (prop.Item2 == "N")
					{
						withPrice = 0;
					}
				}
			}

			// Sales add to the totals, while credits and returns are negated below. Every amount
			// goes through the same round-to-Config.Round and currency round-trip as the section
			// rows, so the printed totals match the sum of the printed line totals.
			foreach (var key in sales.Keys)
			{
				foreach (var detailLine in sales[key].ParticipatingDetails)
				{
					var tmpQty = detailLine.Qty;

					if (detailLine.Product.SoldByWeight)
					{
						if (order.AsPresale)
							tmpQty *= detailLine.Product.Weight;
						else
							tmpQty = detailLine.Weight;
					}

					saleQty += tmpQty;

					var amountDouble = detailLine.Price * withPrice * tmpQty;
					amountDouble =
						double.Parse(Math.Round(amountDouble, Config.Round).ToString("C"),
							NumberStyles.Currency);

					sales1 += amountDouble;

					if (sales[key].Product.Taxable)
					{
						totalTaxable += amountDouble;
					}
				}
			}

			foreach (var key in credit.Keys)
			{
				foreach (var detailLine in credit[key].ParticipatingDetails)
				{
					var tmpQty = detailLine.Qty;
					if (detailLine.Product.SoldByWeight)
					{
						if (order.AsPresale)
							tmpQty *= detailLine.Product.Weight;
						else
							tmpQty = detailLine.Weight;
					}

					creditQty += tmpQty;

					var amountDouble = detailLine.Price * withPrice * tmpQty;
					amountDouble =
						double.Parse(Math.Round(amountDouble, Config.Round).ToString("C"),
							NumberStyles.Currency);

					credits += amountDouble * -1;

					if (credit[key].Product.Taxable)
					{
						totalTaxable -= amountDouble;
					}
				}
			}

			foreach (var key in returns.Keys)
			{
				foreach (var detailLine in returns[key].ParticipatingDetails)
				{
					var tmpQty = detailLine.Qty;

					if (detailLine.Product.SoldByWeight)
					{
						if (order.AsPresale)
							tmpQty *= detailLine.Product.Weight;
						else
							tmpQty = detailLine.Weight;
					}

					returnQty += tmpQty;

					var amountDouble = detailLine.Price * withPrice * tmpQty;
					amountDouble =
						double.Parse(Math.Round(amountDouble, Config.Round).ToString("C"),
							NumberStyles.Currency);

					returns1 += amountDouble * -1;

					if (!returns[key].Product.Taxable)
						continue;

					totalTaxable -= amountDouble;
				}
			}

			// HIDETOTAL on the client, or HideTotalOrder, hides the whole money block. The copy
			// label and comments are still printed.
			var nonvisibleprop = order.Client.ExtraProperties?.FirstOrDefault(x => x.Item1 == "HIDETOTAL");

			if (!Config.HideTotalOrder && nonvisibleprop == null)
			{
				string tmpTotal;
				if (Config.PrintNetQty)
				{
					// The net quantity is sales minus credits minus returns, in weight for
					// weighted items. Every amount in this block is left-padded to 14 characters
					// for right alignment; a longer text makes the padding count negative and
					// throws.
					tmpTotal = (saleQty - creditQty - returnQty).ToString();
					tmpTotal = new string(' ', 14 - tmpTotal.Length) + tmpTotal;
					arr.Add(String.Format(CultureInfo.InvariantCulture,
						linesTemplates[OrderTotalsNetQty],
						startY, tmpTotal));
					startY += 43;
				}

				// The sales row prints only when positive, and the credit and return rows only
				// when non-zero.
				if (sales1 > 0)
				{
					tmpTotal = ToString(sales1);
					tmpTotal = new string(' ', 14 - tmpTotal.Length) + tmpTotal;
					arr.Add(String.Format(CultureInfo.InvariantCulture,
						linesTemplates[OrderTotalsSales],
						startY, tmpTotal));
					startY += 43;
				}

				if (credits != 0)
				{
					tmpTotal = ToString(credits);
					tmpTotal = new string(' ', 14 - tmpTotal.Length) + tmpTotal;
					arr.Add(String.Format(CultureInfo.InvariantCulture,
						linesTemplates[OrderTotalsCredits],
						startY, tmpTotal));
					startY += 43;
				}

				if (returns1 != 0)
				{
					tmpTotal = ToString(returns1);
					tmpTotal = new string(' ', 14 - tmpTotal.Length) + tmpTotal;
					arr.Add(String.Format(CultureInfo.InvariantCulture,
						linesTemplates[OrderTotalsReturns],
						startY, tmpTotal));
					startY += 43;
				}

				tmpTotal = ToString(Math.Round(sales1 + credits + returns1, Config.Round));
				tmpTotal = new string(' ', 14 - tmpTotal.Length) + tmpTotal;
				arr.Add(String.Format(CultureInfo.InvariantCulture,
					linesTemplates[OrderTotalsNetAmount],
					startY, tmpTotal));
				startY += 43;

				var totDiscounts = order.CalculateDiscount();

				// The discount row shows the absolute value, but total due subtracts
				// CalculateDiscount's result as returned.
				if (order.Client.UseDiscount || order.Client.UseDiscountPerLine)
				{
                    tmpTotal = ToString(Math.Abs(totDiscounts));
					tmpTotal = new string(' ', 14 - tmpTotal.Length) + tmpTotal;
					arr.Add(String.Format(CultureInfo.InvariantCulture,
						linesTemplates[OrderTotalsDiscount],
						startY, tmpTotal));
					startY += 43;
				}

				var totTax = order.CalculateTax();
				// Sales Tax
				var totaxLabel = Config.PrintTaxLabel;
				// Labels shorter than 16 characters are left-padded to 16 so the tax row aligns
				// with the others.
				if (Config.PrintTaxLabel.Length < 16)
				{
					totaxLabel = new string(' ', 16 - Config.PrintTaxLabel.Length) + Config.PrintTaxLabel;
				}

				tmpTotal = ToString(totTax);
				tmpTotal = new string(' ', 14 - tmpTotal.Length) + tmpTotal;
				arr.Add(String.Format(CultureInfo.InvariantCulture,
					linesTemplates[OrderTotalsTax],
					startY, totaxLabel, tmpTotal));
				startY += 43;

				// Net amount minus discount plus tax. For example, sales 100, credits −10,
				// discount 5 and tax 6.8 give 91.8.
				var totDue = ((sales1 + credits + returns1) - (totDiscounts)) + totTax;

				tmpTotal = ToString(Math.Round(totDue, Config.Round));
				tmpTotal = tmpTotal = new string(' ', 14 - tmpTotal.Length) + tmpTotal;

				arr.Add(String.Format(CultureInfo.InvariantCulture, linesTemplates[OrderTotalsTotalDue],
					startY, tmpTotal));
				startY += 43;

				// Paid and remaining balance rows are printed only for orders of type Order,
				// unless RemovePayBalFomInvoice is set.
				if (order.OrderType == OrderType.Order && !Config.RemovePayBalFomInvoice)
				{
					tmpTotal = ToString(Math.Round(totalpaid, Config.Round));
					tmpTotal = tmpTotal = new string(' ', 14 - tmpTotal.Length) + tmpTotal;

					arr.Add(String.Format(CultureInfo.InvariantCulture,
						linesTemplates[OrderTotalsTotalPayment],
						startY, tmpTotal));
					startY += 43;

					tmpTotal = ToString(Math.Round(totDue - totalpaid, Config.Round));
					tmpTotal = tmpTotal = new string(' ', 14 - tmpTotal.Length) + tmpTotal;

					arr.Add(String.Format(CultureInfo.InvariantCulture,
						linesTemplates[OrderTotalsCurrentBalance],
						startY, tmpTotal));
					startY += 43;
				}

				if (Config.PrintClientTotalOpenBalance)
				{
					tmpTotal = ToString(Math.Round(order.Client.CurrentBalance(), Config.Round));
					tmpTotal = tmpTotal = new string(' ', 14 - tmpTotal.Length) + tmpTotal;
					arr.Add(String.Format(CultureInfo.InvariantCulture,
						linesTemplates[OrderTotalsClientCurrentBalance],
						startY, tmpTotal));

					startY += 43;
				}

				if (!string.IsNullOrEmpty(order.DiscountComment))
				{
					arr.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[OrderTotalsDiscountComment], startY,
						order.DiscountComment));
					startY += font18Separation;
				}
			}

			if (Config.PrintCopy)
			{
				var preorderType = GetOrderPreorderLabel(order);

				arr.Add(String.Format(CultureInfo.InvariantCulture,
					linesTemplates[OrderPreorderLabel],
					startY, preorderType));

				startY += 43;
			}

			if (!string.IsNullOrEmpty(order.Comments) && !Config.HideInvoiceComment)
			{
				startY += font18Separation;

				// The first comment line uses the OrderComment template and the following lines
				// use OrderComment2.
				var commentList = GetOrderSplitComment(order.Comments);
				for (var i = 0; i < commentList.Count; i++)
				{
					var templateName = OrderComment;
					if (i > 0)
						templateName = OrderComment2;
					arr.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[templateName], startY, commentList[i]));
					startY += font18Separation;
				}
			}

			if (payment != null)
			{
				var comments = payment.GetPaymentComment();
				// Each payment comment is wrapped into lines. Only the very first line uses
				// PaymentComment; every other line, including continuations of the first comment,
				// uses PaymentComment1.
				for (var i = 0; i < comments.Count; i++)
				{
					var templateName = i == 0 ? PaymentComment : PaymentComment1;
					var commentPerLine = GetOrderPaymentSplitComment(comments[i]).ToList();
					for (var x = 0; x < commentPerLine.Count; x++)
					{
						if (i == 0 && x > 0)
							templateName = PaymentComment1;

						arr.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[templateName], startY,
							commentPerLine[x]));
						startY += font18Separation;
					}
				}
			}

			return arr;
		}

		/// <summary>
		/// Prints the product UPC as text or a barcode. startY always grows by half a
		/// font18Separation (integer division) before and 86 dots after, even when no UPC is
		/// printed.
		/// </summary>
		public override IEnumerable<string> GetUpcForProductInOrder(ref int startY, Order order, Product prod)
		{
			var arr = new List<string>();

			startY += font18Separation / 2;

			// The single & evaluates both sides, so Upc is trimmed even when PrintUPC is off and
			// must not be null.
			if (prod.Upc.Trim().Length > 0 & Config.PrintUPC)
			{
				var allowShow = true;
				// The client's non-visible property showupc (key compared in lower case) with
				// value "0" hides the UPC for that client.
				if (!string.IsNullOrEmpty(order.Client.NonvisibleExtraPropertiesAsString))
				{
					var propShow = order.Client.NonVisibleExtraProperties.FirstOrDefault(x => x.Item1.ToLowerInvariant() == "showupc");
					if (propShow != null)
					{
						if (propShow.Item2 == "0")
							allowShow = false;
					}
				}

				if (allowShow)
				{
					if (Config.PrintUpcAsText)
					{
						arr.Add(String.Format(CultureInfo.InvariantCulture, linesTemplates[OrderDetailsLinesUpcText], startY, prod.Upc));
					}
					else
					{
						// UseUpc128 chooses the Upc128 template over the default barcode template;
						// both take the y position and the UPC string.
						var template = Config.UseUpc128 ? linesTemplates[Upc128] : linesTemplates[OrderDetailsLinesUpcBarcode];
						arr.Add(String.Format(CultureInfo.InvariantCulture, template, startY, prod.Upc));
					}
				}
			}

			startY += 86;
			return arr;
		}
	}
}
