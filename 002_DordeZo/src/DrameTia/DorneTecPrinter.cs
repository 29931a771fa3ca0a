/*
 * Builds the text lines of a Zebra label for an order's detail section as a five-column table:
 * product, unit, quantity, price and total. FillDictionary adds this table's header and row
 * templates to the inherited template dictionary and replaces the totals template, so it has to
 * run before any lookup of those keys. Each method that emits rows takes the vertical position by
 * ref and advances it by one row height per emitted line, so callers must pass the same counter
 * along. The section method walks the order lines and adds running case counts, per-unit
 * quantities and the price total, then ends with a separator and the totals rows.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DrameTia
{
    class DorneTecPrinter : ZebraFourInchesPrinter1
	{
        /// <summary>
        /// Dictionary keys for the two templates this class adds in FillDictionary.
        /// </summary>
        protected const string DorneTecTableHeader = "DorneTecTableHeader";
        protected const string DorneTecTableLine = "DorneTecTableLine";

        /// <summary>
        /// Calls the base first so the inherited templates exist; adding a key that is already
        /// present makes Dictionary.Add throw.
        /// </summary>
        protected override void FillDictionary()
        {
            base.FillDictionary();
            // ZPL fields at fixed x offsets; {0} is the y position shared by every column of the
            // row.
            linesTemplates.Add(DorneTecTableHeader, "^FO40,{0}^ADN,18,10^FDPRODUCT^FS^FO350,{0}^ADN,18,10^FDUNIT^FS^FO430,{0}^ADN,18,10^FDWEIGHT(lbs)^FS^FO580,{0}^ADN,18,10^FDPRICE^FS^FO680,{0}^ADN,18,10^FDTOTAL^FS");
            // Same column x offsets as the header; {1}–{5} receive the product name row, unit,
            // quantity string, price and line total.
            linesTemplates.Add(DorneTecTableLine, "^FO40,{0}^ADN,18,10^FD{1}^FS^FO350,{0}^ADN,18,10^FD{2}^FS^FO430,{0}^ADN,18,10^FD{3}^FS^FO580,{0}^ADN,18,10^FD{4}^FS^FO680,{0}^ADN,18,10^FD{5}^FS");
            // Overwrites the inherited totals template by indexer, so it changes the base layout
            // instead of adding a key.
            linesTemplates[OrderDetailsTotals] = "^FO40,{0}^ADN,18,10^FD{1}^FS^FO320,{0}^ADN,18,10^FD{2}^FS^FO430,{0}^ADN,18,10^FD{3}^FS^FO680,{0}^ADN,18,10^FD{4}^FS";
        }

        protected override IList<string> GetOrderDetailsRowsSplitProductName(string name)
        {
            // Passes 24 for both limits, so product names, weight lists and anything else sent
            // through this method share one wrap width.
            return PrinterGeneric.SplitProductName(name, 24, 24);
        }

        /// <summary>
        /// Emits a single header row at startY and moves startY down one row height.
        /// </summary>
        protected override IEnumerable<string> GetDetailTableHeader(ref int startY)
        {
            List<string> result = new List<string>();
            string template = linesTemplates[DorneTecTableHeader];
            // The hide helpers edit the template through ref before it is formatted, so the hidden
            // columns never reach the output.
            if (Config.HidePriceInPrintedLine)
            {
                this.HidePriceInOrderPrintedLine(ref template);
            }
            if (Config.HideTotalInPrintedLine)
            {
                this.HideTotalInOrderPrintedLine(ref template);
            }
            result.Add(string.Format(CultureInfo.InvariantCulture, template, startY));
            startY += font18Separation;
            return result;
        }

        /// <summary>
        /// Emits the section name, then rows for every non-zero line, then a dashed separator and
        /// the section totals. The case counts, per-unit quantities and summed price built up here
        /// are passed to GetOrderDetailsSectionTotal at the end.
        /// </summary>
        protected override IEnumerable<string> GetSectionRowsInOneDoc(ref int startIndex, IList<OrderLine> lines, string sectionName, int factor, Order order, bool preOrder)
        {
            List<string> result = new List<string>();
            result.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[OrderDetailsHeaderSectionName], startIndex, sectionName));
            startIndex += font18Separation;
            float totalTableCases = 0;
            float totalTableCasesWithoutUM = 0;
            double totalTablePrice = 0;
            // Keyed by unit-of-measure name; quantities of lines that share a unit are added
            // together under that name.
            Dictionary<string, float> unitsDictionary = new Dictionary<string, float>();
            foreach (OrderLine line in lines)
            {
                // Zero-quantity lines print nothing and add nothing to any total.
                if (line.Qty != 0)
                {
                    Product product = line.Product;
                    string caseUMName = null;
                    // Discount products still print a row, with an empty quantity column, but are
                    // left out of the case totals.
                    if (line.Product.ProductType != ProductType.Discount)
                    {
                        if (line.OrderDetail.UnitOfMeasure != null)
                        {
                            caseUMName = line.OrderDetail.UnitOfMeasure.Name;
                            if (!unitsDictionary.ContainsKey(caseUMName))
                            {
                                unitsDictionary.Add(caseUMName, 0);
                            }
                            unitsDictionary[caseUMName] += line.Qty;
                            // Cases are counted in base units, for example a quantity of 3 with a
                            // unit conversion of 12 adds 36.
                            totalTableCases += line.Qty * line.OrderDetail.UnitOfMeasure.Conversion;
                        }
                        else if (!line.OrderDetail.SkipDetailQty(order))
                        {
                            // Without a unit, a package that is empty or fails to parse leaves
                            // packageQty at 0. The line then still counts toward totalTableCases
                            // but adds nothing to totalTableCasesWithoutUM. A quantity of 2 with
                            // package "24" adds 48.
                            int packageQty = 0;
                            if (!string.IsNullOrEmpty(line.OrderDetail.Product.Package))
                            {
                                int.TryParse(line.OrderDetail.Product.Package, out packageQty);
                            }
                            totalTableCases += line.Qty;
                            if (packageQty > 0)
                                totalTableCasesWithoutUM += line.Qty * packageQty;
                        }
                    }

                    // k marks the first wrapped row of the name, which carries all columns; later
                    // rows hold only the rest of the name.
                    int k = 0;
                    string productName = product.Name;
                    if (Config.ConcatUPCToName && !string.IsNullOrEmpty(product.Upc))
                    {
                        productName = product.Name + " " + product.Upc;
                    }
                    IList<string> rows = this.GetOrderDetailsRowsSplitProductName(productName);
                    // The unit column comes from the product's "units" UDF; a null result prints
                    // as empty.
                    string unit = DataAccess.GetSingleUDF("units", product.ExtraPropertiesAsString);
                    foreach (string row in rows)
                    {
                        if (k == 0)
                        {
                            // factor is the parameter variable, so once zeroed it stays zero for
                            // every later line in this call and blanks their prices and totals.
                            if (preOrder && Config.PrintZeroesOnPickSheet)
                            {
                                factor = 0;
                            }
                            double detailsTotalPrice = 0;
                            foreach (OrderDetail orderDetail in line.ParticipatingDetails)
                            {
                                double qty = orderDetail.Qty;
                                // For items sold by weight in a presale, the quantity is
                                // multiplied by the product's nominal weight (2 units of weight
                                // 1.5 give 3). Otherwise the detail's recorded weight replaces the
                                // quantity.
                                if (orderDetail.Product.SoldByWeight)
                                {
                                    if (order.AsPresale)
                                    {
                                        qty *= orderDetail.Product.Weight;
                                    }
                                    else
                                    {
                                        qty = orderDetail.Weight;
                                    }
                                }
                                // Each detail amount is rounded to Config.Round decimals, then
                                // formatted as currency and parsed back, both in the current
                                // culture. With Round 2, a price of 2.499 times 2 is 4.998, which
                                // becomes 5.00, and 5.00 is added.
                                detailsTotalPrice += double.Parse(Math.Round(Convert.ToDecimal(orderDetail.Price * factor * qty), Config.Round).ToString("C"), NumberStyles.Currency);
                            }
                            // The price column shows the line's unit price times factor, while the
                            // total column is the sum of the rounded detail amounts.
                            double price = line.Price * factor;
                            totalTablePrice += detailsTotalPrice;

                            // Quantity is rounded to two decimals in the current culture, and the
                            // unit name is added when there is one.
                            string caseString = Math.Round(line.Qty, 2).ToString(CultureInfo.CurrentCulture);
                            if (line.OrderDetail.UnitOfMeasure != null)
                            {
                                caseString += " " + line.OrderDetail.UnitOfMeasure.Name;
                            }
                            string priceString = ToString(price);
                            string detailsTotalPriceString = ToString(detailsTotalPrice);
                            if (Config.HidePriceInPrintedLine)
                                priceString = string.Empty;
                            if (Config.HideTotalInPrintedLine)
                                detailsTotalPriceString = string.Empty;
                            if (line.Product.ProductType == ProductType.Discount)
                                caseString = string.Empty;
                            result.Add(string.Format(linesTemplates[DorneTecTableLine], startIndex, row, unit ?? "", caseString, priceString, detailsTotalPriceString));
                            startIndex += font18Separation;
                        }
                        else
                        {
                            // With truncation on, every row after the first is dropped, so long
                            // names print on one line only.
                            if (Config.PrintTruncateNames)
                            {
                                break;
                            }
                            result.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[OrderDetailsLines2], startIndex, row));
                            startIndex += font18Separation;
                        }
                        k++;
                    }
                    string weightString = "";

                    // Weights are collected only inside this block, so the weight list below
                    // appears only when a lot-printing flag is on. Details with a lot print a lot
                    // row if the flag for the current mode (pre-order or order) is set; details
                    // without a lot that are sold by weight, outside presale, add their weight
                    // instead.
                    if (Config.PrintLotPreOrder || Config.PrintLotOrder)
                    {
                        foreach (var orderDetail in line.ParticipatingDetails)
                        {
                            string qtyStr = orderDetail.Qty.ToString();
                            if (orderDetail.Product.SoldByWeight && !order.AsPresale)
                                qtyStr = orderDetail.Weight.ToString();
                            if (!string.IsNullOrEmpty(orderDetail.Lot))
                            {
                                if (preOrder)
                                {
                                    if (Config.PrintLotPreOrder)
                                    {
                                        result.Add(GetSectionRowsInOneDocFixedLotLine(OrderDetailsLinesLotQty, startIndex, orderDetail.Lot, qtyStr));
                                        startIndex += font18Separation;
                                    }
                                }
                                else
                                {
                                    if (Config.PrintLotOrder)
                                    {
                                        result.Add(GetSectionRowsInOneDocFixedLotLine(OrderDetailsLinesLotQty, startIndex, orderDetail.Lot, qtyStr));
                                        startIndex += font18Separation;
                                    }
                                }
                            }
                            else if (orderDetail.Product.SoldByWeight && !order.AsPresale)
                            {
                                weightString += orderDetail.Weight + " ";
                            }
                        }
                    }
                    // The weight list prints only for lines built from more than one detail. It
                    // wraps through the product-name splitter and is followed by a row with the
                    // detail count.
                    if (!string.IsNullOrEmpty(weightString) && line.ParticipatingDetails.Count > 1)
                    {
                        rows = GetOrderDetailsRowsSplitProductName(weightString);

                        foreach (string row in rows)
                        {
                            result.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[OrderDetailsWeights], startIndex, row));
                            startIndex += font18Separation;
                        }

                        result.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[OrderDetailsWeightsCount], startIndex, line.ParticipatingDetails.Count));
                        startIndex += font18Separation;
                    }

                    IList<Tuple<string, string>> extraList = order.Client.ExtraProperties;
                    if (extraList != null && product.ExtraProperties != null)
                    {
                        // The property key is compared in lower case but the value must be exactly
                        // "4"; the product's "retail" key is matched exactly.
                        if (extraList.FirstOrDefault(x => x.Item1.ToLowerInvariant() == "tickettype" && x.Item2 == "4") != null)
                        {
                            Tuple<string, string> t = product.ExtraProperties.FirstOrDefault(x => x.Item1 == "retail");
                            if (t != null)
                            {
                                // Padding moves the retail value to the right on its row.
                                string leftMargin = "                                  ";
                                string retailValue = leftMargin + ToString(Convert.ToDouble(t.Item2));
                                result.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[OrderDetailsLinesRetailPrice], startIndex, retailValue));
                                startIndex += font18Separation;
                            }
                        }
                    }
                    result.AddRange(this.GetUpcForProductInOrder(ref startIndex, order, product));
                    // Comments print as continuation rows prefixed "C: ", after the UPC rows and
                    // unless comment lines are hidden by config.
                    if (!Config.HidePrintedCommentLine && !(string.IsNullOrEmpty(line.OrderDetail.Comments.Trim())))
                    {
                        IList<string> comments = GetOrderDetailsSplitComment(line.OrderDetail.Comments);
                        foreach (string comment in comments)
                        {
                            result.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[OrderDetailsLines2], startIndex, "C: " + comment));
                            startIndex += font18Separation;
                        }
                    }
                    // Adds a 10-dot gap after each printed line, on top of the row heights already
                    // added.
                    startIndex += 10;
                }
            }

            // line1 starts empty, so the separator is exactly WidthForNormalFont dashes.
            string line1 = string.Empty;
            line1 = new String('-', WidthForNormalFont - line1.Length) + line1;

            result.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[OrderDetailsLineSeparator], startIndex, line1));
            startIndex += font18Separation;
            // The totals read the running values built in the loop and move startIndex past their
            // own rows.
            result.AddRange(GetOrderDetailsSectionTotal(ref startIndex, order, unitsDictionary, totalTableCases, sectionName, totalTableCasesWithoutUM, totalTablePrice));

            return result;
        }
    }
}
