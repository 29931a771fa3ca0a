/*
 * Builds the ZPL command strings for a four-inch printed order document, as a subclass that
 * replaces the base printer's detail table and its header, body and totals blocks. Every builder
 * takes the vertical position by ref, appends one formatted template per printed row and advances
 * the position by the height that row used, so the caller must chain them in page order and pass
 * the same variable through. Templates come from the inherited linesTemplates dictionary, which
 * FillDictionary must have filled before any builder runs. Section rows pass their per-unit
 * quantity map and money subtotal into the section-total builder, while the totals block
 * recomputes the order sums from the participating details on its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Linq.Expressions;
using Android.Runtime;
using Android.Text;
using Com.Zebra.Sdk.Comm;
using static DrameTia.DataAccess;
using Java.Util;
using Expression = System.Linq.Expressions.Expression;
using Console = System.Console;
using System.Runtime.CompilerServices;
using System.Globalization;
using JalsaVikValueConverters;
using Java.Sql;
using static Android.InputMethodServices.Keyboard;
using static System.Net.Mime.MediaTypeNames;
using Java.Util.Logging;
using static Android.Icu.Text.Transliterator;

namespace DrameTia
{
    /// <summary>
    /// Its detail table has five columns and adds a per-line discount column, into which the
    /// order-level discount is spread in proportion to each line's total.
    /// </summary>
    class EvlaVoPrinter:ZebraFourInchesPrinter1
    {
        /// <summary>
        /// The base fill runs first, so the two assignments below overwrite its entries for the
        /// same keys instead of being overwritten by them.
        /// </summary>
        protected override void FillDictionary()
        {
            base.FillDictionary();
            // Header labels sit at x positions 40, 390, 510, 610 and 700 dots; {0} is the shared y
            // position, so all five labels print on one row.
            this.linesTemplates[EvlaVoPrinter.OrderDetailsHeader] = "^FO40,{0}^ADN,18,10^FDPRODUCT^FS^FO390,{0}^ADN,18,10^FDQTY^FS^FO510,{0}^ADN,18,10^FDL.PRICE^FS^FO610,{0}^ADN,18,10^FDDISC.^FS^FO700,{0}^ADN,18,10^FDTOTAL^FS";
            // Placeholders map {0} to y, then product name, quantity, unit price, discount and
            // line total, matching the header columns; GetSectionRowsInOneDocFixedLine fills all
            // six.
            this.linesTemplates[EvlaVoPrinter.OrderDetailsLines] = "^FO40,{0}^ADN,18,10^FD{1}^FS^FO390,{0}^ADN,18,10^FD{2}^FS^FO510,{0}^ADN,18,10^FD{3}^FS^FO610,{0}^ADN,18,10^FD{4}^FS^FO700,{0}^ADN,18,10^FD{5}^FS";

        }
        public override IEnumerable<string> GetUpcForProductInOrder(ref int startY, Order order, Product prod)
        {
            List<string> bytes = new List<string>();
            // Half a row of space is added before any check, so this gap appears even when no UPC
            // prints.
            startY += this.font18Separation / 2;
            // A UPC prints only when the code is non-blank after trimming and the global PrintUPC
            // switch is on.
            if (prod.Upc.Trim().Length > 0 && Config.PrintUPC)
            {
                bool showUpc = true;
                // A client can opt out through a hidden extra property whose key is showupc
                // (matched case-insensitively) and whose value is exactly "0"; any other value, or
                // a missing key, leaves the UPC on.
                if (!string.IsNullOrEmpty(order.Client.NonvisibleExtraPropertiesAsString))
                {
                    var upcViewKey = order.Client.NonVisibleExtraProperties.FirstOrDefault(x => x.Item1.ToLowerInvariant() == "showupc");
                    if (upcViewKey != null && upcViewKey.Item2 == "0")
                    {
                        showUpc = false;
                    }
                }
                if (showUpc)
                {
                    // Text mode prints the digits; otherwise a barcode template is chosen, Code
                    // 128 when UseUpc128 is set.
                    if (Config.PrintUpcAsText)
                    {
                        bytes.Add(string.Format(this.linesTemplates[PrinterGeneric.OrderDetailsLinesUpcText], startY, prod.Upc));
                    }
                    else
                    {
                        string st = Config.UseUpc128
                            ? this.linesTemplates[PrinterGeneric.Upc128]
                            : this.linesTemplates[PrinterGeneric.OrderDetailsLinesUpcBarcode];
                        bytes.Add(string.Format(st, startY, prod.Upc));
                    }
                }
            }

            // The fixed 86-dot step reserves barcode height and is applied whether or not anything
            // was added, so products without a UPC still leave this gap.
            startY += 86;

            return bytes;
        }
        protected override IEnumerable<string> GetHeaderRowsInOneDoc(ref int startY, bool asPreOrder, Order order, Client client, string printedId, List<DataAccess.PaymentSplit> payments, bool paidInFull)
        {
            List<string> bytes = new List<string>();
            startY += 10;
            bool asSales = true;
            // GetOrderDocumentName receives asSales by ref and may change it; the value it leaves
            // decides later whether the invoice number block prints.
            string docName = GetOrderDocumentName(ref asSales, order, client);
            string printed = docName;
            // When PrintInvoiceNumberDown is set the number is left off the title and printed
            // further down by the OrderTypeAndNumber block instead.
            if (!string.IsNullOrEmpty(order.PrintedOrderId) && !Config.PrintInvoiceNumberDown)
                printed = docName + ": " + order.PrintedOrderId;
            bytes.Add(string.Format(this.linesTemplates[PrinterGeneric.StandarPrintTitle], startY, printed, string.Empty));
            startY += this.specialFontSize;
            // The big date font needs a fixed 40-dot step instead of the normal row height.
            if (Config.UseBigFontForPrintDate)
            {
                bytes.Add(string.Format(this.linesTemplates[PrinterGeneric.StandarPrintDateBig], startY, DateTime.Now.ToString(Config.OrderDatePrintFormat)));
                startY += 40;
            }
            else
            {
                bytes.Add(string.Format(this.linesTemplates[PrinterGeneric.StandarPrintDate], startY, DateTime.Now.ToString(Config.OrderDatePrintFormat)));
                startY += this.font18Separation;
            }
            bytes.Add(string.Format(this.linesTemplates[StandarPrintRouteNumber], startY, Config.RouteName));
            startY += this.font18Separation;
            bytes.Add(string.Format(this.linesTemplates[PrinterGeneric.StandarPrintDriverName], startY, Config.VendorName));
            startY += this.font18Separation;
            // The creator row appears only when the order's original salesman id matches an entry
            // in Salesman.List.
            var salesman = Salesman.List.FirstOrDefault(x => x.Id == order.OriginalSalesmanId);
            if (salesman != null)
            {
                bytes.Add(string.Format(this.linesTemplates[PrinterGeneric.StandarPrintCreatedBy], startY, salesman.Name));
                startY += this.font18Separation;
            }
            AddExtraSpace(ref startY, bytes, this.font18Separation, 1);
            bytes.AddRange(GetCompanyRows(ref startY, order));
            AddExtraSpace(ref startY, bytes, this.font18Separation, 1);
            // Long client names are split across rows, each advancing 43 dots to fit the larger
            // name font.
            var clientNames = this.GetClientNameSplit(order.Client.ClientName);
            foreach (var elem in clientNames)
            {
                bytes.Add(string.Format(this.linesTemplates[PrinterGeneric.OrderClientName], startY, elem));
                startY += 43;
            }
            // The customer number is read from the client's visible extra properties under the key
            // custno, matched case-insensitively, and printed with a leading space.
            var item = DataAccess.ExplodeExtraProperties(order.Client.ExtraPropertiesAsString).FirstOrDefault(x => x.Key.ToLowerInvariant() == "custno");
            var custno = string.Empty;
            if (item != null)
            {
                custno = " " + item.Value;
                bytes.Add(string.Format(this.linesTemplates[PrinterGeneric.OrderClientNameTo], startY, custno));
                startY += 43;
            }
            // With bill/ship printing on, blank address entries are skipped and only the first
            // printed entry of each block uses the labelled template (OrderBillTo or OrderShipTo);
            // the template switches to the continuation form right after it, so each label appears
            // once per block.
            if (Config.PrintBillShipDate)
            {
                startY += 10;
                string template = this.linesTemplates[PrinterGeneric.OrderBillTo];
                foreach (string s in this.ClientAddress(client, false))
                {
                    if (!string.IsNullOrEmpty(s))
                    {
                        bytes.Add(string.Format(template, startY, s.Trim()));
                        startY += this.font18Separation;
                        template = this.linesTemplates[PrinterGeneric.OrderBillTo1];
                    }
                }
                // One empty row separates the bill-to block from the ship-to block.
                startY += this.font18Separation;
                template = this.linesTemplates[PrinterGeneric.OrderShipTo];
                foreach (string s in this.ClientAddress(client, true))
                {
                    if (!string.IsNullOrEmpty(s))
                    {
                        bytes.Add(string.Format(template, startY, s.Trim()));
                        startY += this.font18Separation;
                        template = this.linesTemplates[PrinterGeneric.OrderShipTo1];
                    }
                }
            }
            else
            {
                // Without bill/ship printing only the shipping address is used, and every entry is
                // printed, empty ones included, each taking a row.
                foreach (string s in this.ClientAddress(client, true))
                {
                    bytes.Add(string.Format(this.linesTemplates[PrinterGeneric.OrderClientAddress], startY, s.Trim()));
                    startY += this.font18Separation;
                }
            }
            if (!string.IsNullOrEmpty(client.LicenceNumber))
            {
                bytes.Add(string.Format(this.linesTemplates[PrinterGeneric.OrderClientLicenceNumber], startY, client.LicenceNumber));
                startY += this.font18Separation;
            }
            if (!string.IsNullOrEmpty(client.VendorNumber))
            {
                bytes.Add(string.Format(this.linesTemplates[PrinterGeneric.OrderVendorNumber], startY, client.VendorNumber));
                startY += this.font18Separation;
            }
            string terms = order.Term;
            if (!string.IsNullOrEmpty(terms))
            {
                bytes.Add(string.Format(this.linesTemplates[PrinterGeneric.OrderTerms], startY, terms));
                startY += this.font18Separation;
            }
            if (Config.PrintClientOpenBalance)
            {
                // The balance goes through the inherited ToString(double) helper, the same
                // formatter used for every money column.
                var strBalance = ToString(order.Client.OpenBalance);
                bytes.Add(string.Format(this.linesTemplates[PrinterGeneric.OrderAccountBalance], startY, strBalance));
                startY += this.font18Separation;
            }
            AddExtraSpace(ref startY, bytes, this.specialFontSize, 1);

            // The number block appears only when the document name lookup left asSales true.
            // Presale orders of type Order, and any Order or Bill, get the document name beside
            // the number; other types print the number alone.
            if (Config.PrintInvoiceNumberDown)
            {
                if (asSales)
                {
                    if (order.AsPresale && order.OrderType == OrderType.Order)
                        bytes.Add(string.Format(this.linesTemplates[PrinterGeneric.OrderTypeAndNumber], startY, printedId, docName));
                    else if (order.OrderType == OrderType.Order || order.OrderType == OrderType.Bill)
                        bytes.Add(string.Format(this.linesTemplates[PrinterGeneric.OrderTypeAndNumber], startY, printedId, docName));
                    else
                        bytes.Add(string.Format(this.linesTemplates[PrinterGeneric.OrderTypeAndNumber], startY, printedId, ""));
                    startY += this.specialFontSize + this.font18Separation;
                }
            }
            // An existing PO number is printed as is; otherwise, when AutoGeneratePO is set, one
            // is built and stored on the order, so later prints of the same order reuse it.
            if (!Config.HidePONumber)
            {
                if (!string.IsNullOrEmpty(order.PONumber))
                {
                    bytes.Add(string.Format(this.linesTemplates[PrinterGeneric.PONumber], startY, order.PONumber));
                    startY += 43;
                }
                else if (Config.AutoGeneratePO)
                {
                    // The salesman id padded to two digits, today's date as six MMddyy digits in
                    // invariant culture, then the order id padded to two digits; salesman 7 with
                    // order 3 gives "07", six date digits, then "03". Ids of three or more digits
                    // are kept whole, not cut.
                    order.PONumber = Config.SalesmanId.ToString("D2") + DateTime.Today.ToString("MMddyy", CultureInfo.InvariantCulture) + order.OrderId.ToString("D2");
                    bytes.Add(string.Format(this.linesTemplates[PrinterGeneric.PONumber], startY, order.PONumber));
                    startY += 43;
                }
            }
            
            // Payment rows are added only for documents of type Order with at least one split
            // payment.
            if (payments != null && order.OrderType == OrderType.Order && payments.Count > 0 )
            {
                bytes.AddRange(this.GetPaymentLines(ref startY, payments, paidInFull));
            }


            return bytes;
        }

        protected override IEnumerable<string> GetDetailsRowsInOneDoc(ref int startY, bool preOrder, Dictionary<string, OrderLine> sales, Dictionary<string, OrderLine> credit, Dictionary<string, OrderLine> returns, Order order)
        {
            // Orders using allowances are laid out by a separate routine, so none of the logic
            // below applies to them.
            if (Config.UseAllowanceForOrder(order, false))
            {
                return GetDetailsRowsInOneDocForAllowance(ref startY, preOrder, sales, credit, returns, order);
            }
            List<string> bytes = new List<string>();
            bytes.AddRange(this.GetDetailTableHeader(ref startY));

            string separator1 = string.Empty;
            // The prefix is empty, so the separator is simply WidthForNormalFont dashes.
            separator1 = new string('-', this.WidthForNormalFont - separator1.Length) + separator1;

            bytes.Add(string.Format(this.linesTemplates[PrinterGeneric.OrderDetailsLineSeparator], startY, separator1));
            startY += this.font18Separation;
            // factor multiplies every printed price; a client extra property PRINTPRICE (key
            // matched case-insensitively) equal to "N" sets it to 0, so quantities still print but
            // every money column shows zero.
            int factor = 1;
            if (order.Client.ExtraProperties != null)
            {
                var pricely = order.Client.ExtraProperties.FirstOrDefault(x => x.Item1.ToUpperInvariant() == "PRINTPRICE");
                if (pricely != null && pricely.Item2 == "N")
                {
                    factor = 0;
                }
            }

            if (sales.Keys.Count > 0)
            {
                IQueryable<OrderLine> lines;
                // UseDraggableTemplate sorts by an ordering keyed on the client id instead of the
                // default product ordering.
                if (Config.UseDraggableTemplate)
                {
                    lines = SortDetails.SortedDetails(order.Client.ClientId, sales.Values.ToList());
                }
                else
                {
                    lines = SortDetails.SortedDetails(sales.Values.ToList());
                }

                var splitted = lines.ToList();
                // A line counts as related when another line's RelatedOrderDetail points at its
                // OrderDetailId; those target lines are pulled out first so they can be placed
                // again deliberately.
                var relatedDetailIds = splitted.Where(x => x.OrderDetail.RelatedOrderDetail > 0).Select(x => x.OrderDetail.RelatedOrderDetail).ToList();
                List<OrderLine> relatedDetails = splitted.Where(x => relatedDetailIds.Contains(x.OrderDetail.OrderDetailId)).ToList();
                foreach (var rd in relatedDetails)
                {
                    splitted.Remove(rd);
                }

                // Grouping appends every related line after all the others, in the order they were
                // found.
                if (Config.GroupRelatedWhenPrinting)
                {
                    foreach (var rd in relatedDetails)
                    {
                        splitted.Add(rd);
                    }
                }
                else
                {
                    //We are inserting them in order.
                    foreach (var rd in relatedDetails)
                    {
                        // Each related line goes directly after the first line that references it.
                        // Example: A (RelatedOrderDetail 5), B (id 5) and C become A, C after
                        // removal and A, B, C after insertion; with grouping they would be A, C,
                        // B. A related line whose referencing line is not in the list at that
                        // moment is not put back.
                        for (int i = 0; i < splitted.Count; i++)
                        {
                            if (splitted[i].OrderDetail.RelatedOrderDetail == rd.OrderDetail.OrderDetailId)
                            {
                                splitted.Insert(i + 1, rd);
                                break;
                            }
                        }
                    }
                }

                // Sales use section header index -1 with the positive factor; credits and returns
                // below use 0 and 1 and pass -1 so their amounts print negative, or 0 when prices
                // are hidden.
                bytes.AddRange(this.GetSectionRowsInOneDoc(ref startY, splitted, this.GetOrderDetailSectionHeader(-1), factor, order, preOrder));
                // specialFontSize of space separates consecutive sections.
                startY += this.specialFontSize;
            }
            if (credit.Keys.Count > 0)
            {
                IQueryable<OrderLine> lines;
                if (Config.UseDraggableTemplate)
                {
                    lines = SortDetails.SortedDetails(order.Client.ClientId, credit.Values.ToList());
                }
                else
                {
                    lines = SortDetails.SortedDetails(credit.Values.ToList());
                }
                bytes.AddRange(this.GetSectionRowsInOneDoc(ref startY, lines.ToList(), this.GetOrderDetailSectionHeader(0), factor == 0 ? 0 : -1, order, preOrder));
                startY += this.specialFontSize;
            }
            if (returns.Keys.Count > 0)
            {
                IQueryable<OrderLine> lines;
                if (Config.UseDraggableTemplate)
                {
                    lines = SortDetails.SortedDetails(order.Client.ClientId, returns.Values.ToList());
                }
                else
                {
                    lines = SortDetails.SortedDetails(returns.Values.ToList());
                }
                bytes.AddRange(this.GetSectionRowsInOneDoc(ref startY, lines.ToList(), this.GetOrderDetailSectionHeader(1), factor == 0 ? 0 : -1, order, preOrder));
                startY += this.specialFontSize;
            }
            return bytes;
        }
        protected override IEnumerable<string> GetDetailTableHeader(ref int startY)
        {
            List<string> bytes = new List<string>();
            // The header is copied into a local so the hide helpers can strip columns from this
            // copy by ref while the stored template stays whole.
            string format1 = linesTemplates[OrderDetailsHeader];
            if (Config.HidePriceInPrintedLine)
                HidePriceInOrderPrintedLine(ref format1);
            if (Config.HideTotalInPrintedLine)
                HideTotalInOrderPrintedLine(ref format1);
            bytes.Add(string.Format(format1, startY));
            startY += this.font18Separation;
            return bytes;
        }

        protected override IEnumerable<string> GetSectionRowsInOneDoc(ref int startIndex, IList<OrderLine> lines, string sectionName, int factor, Order order, bool preOrder)
        {
            List<string> bytes = new List<string>();
            bytes.Add(string.Format(this.linesTemplates[PrinterGeneric.OrderDetailsHeaderSectionName], startIndex, sectionName));
            startIndex += this.font18Separation;
            // salesTotalQty collects quantity converted to base units for UoM lines and raw
            // quantity for others; totalQtyInUnits counts package units; salesTotal sums the
            // printed line totals after discount; showUnit keys quantities by unit-of-measure
            // name.
            var salesTotalQty = 0f;
            var totalQtyInUnits = 0f;
            var salesTotal = 0d;
            Dictionary<string, float> showUnit = new Dictionary<string, float>();

            foreach (OrderLine line in lines)
            {
                // Zero-quantity lines are left off the document and add nothing to any total.
                if (line.Qty == 0)
                    continue;
                Product product = line.Product;

                string unitOfMeasure = null;
                // Discount products never add to the quantity totals.
                if (line.Product.ProductType != ProductType.Discount)
                {
                    // A UoM line adds its own quantity under the UoM name and its converted
                    // quantity to the section total: two "Case" lines of qty 2 with conversion 12
                    // make showUnit["Case"] 4 and add 48.
                    if (line.OrderDetail.UnitOfMeasure != null)
                    {
                        unitOfMeasure = line.OrderDetail.UnitOfMeasure.Name;

                        if (!showUnit.ContainsKey(unitOfMeasure))
                            showUnit.Add(unitOfMeasure, 0);

                        showUnit[unitOfMeasure] += line.Qty;

                        salesTotalQty += line.Qty * line.OrderDetail.UnitOfMeasure.Conversion;

                    }
                    else if (!line.OrderDetail.SkipDetailQty(order))
                    {
                        // Lines without UoM count only when SkipDetailQty does not exclude them;
                        // Package is parsed as an integer case size, and a missing or non-numeric
                        // value leaves 0 so no units are added. Qty 3 with Package "12" adds 3 to
                        // the quantity and 36 to the units.
                        int packageQ = 0;
                        if (!string.IsNullOrEmpty(line.OrderDetail.Product.Package))
                        {
                            Int32.TryParse(line.OrderDetail.Product.Package, out packageQ);
                        }

                        salesTotalQty += line.Qty; ;
                        if (packageQ > 0)
                        {
                            totalQtyInUnits += line.Qty * packageQ;
                        }
                    }
                }


                int insideCount = 0;
                string productName = product.Name;
                // ConcatUPCToName appends the UPC before splitting, so the code wraps together
                // with the name.
                if (Config.ConcatUPCToName && !string.IsNullOrEmpty(product.Upc))
                {
                    productName = product.Name + " " + product.Upc;
                }

                // Only the first name piece carries the quantity and money columns; later pieces
                // print alone on continuation rows.
                var productPartialNames = this.GetOrderDetailsRowsSplitProductName(productName);

                foreach (string s in productPartialNames)
                {
                    if (insideCount == 0)
                    {
                        // On a pick sheet with PrintZeroesOnPickSheet the factor parameter itself
                        // is set to 0, so this line and every later line in the section print zero
                        // money.
                        if (preOrder && Config.PrintZeroesOnPickSheet)
                            factor = 0;

                        // The total is rebuilt from the participating details instead of
                        // line.Price, so merged details with different prices each count at their
                        // own price.
                        var tot = 0d;
                        foreach (var d in line.ParticipatingDetails)
                        {
                            var qty = d.Qty;
                            // For weighed products the billed quantity is the expected weight (qty
                            // times product weight) on presale and the recorded weight otherwise.
                            if (d.Product.SoldByWeight)
                            {
                                if (order.AsPresale)
                                    qty *= d.Product.Weight;
                                else
                                    qty = d.Weight;
                            }

                            // Each detail amount is rounded to Config.Round places, formatted as
                            // currency and parsed back, which also rounds it to the current
                            // culture's currency decimals; price 2.5 with qty 3 adds 7.5.
                            tot += Double.Parse(Math.Round(Convert.ToDecimal(d.Price * factor * qty), Config.Round).ToString("C"), System.Globalization.NumberStyles.Currency);
                        }

                        var price = line.Price * factor;
                        // The shown quantity is rounded to two decimals in the current culture,
                        // with the unit name appended when one is set.
                        var qtyFull = Math.Round((double)line.Qty, 2);
                        var qtyLine = qtyFull.ToString(CultureInfo.CurrentCulture);
                        if (line.OrderDetail.UnitOfMeasure != null)
                            qtyLine = qtyLine + " " + line.OrderDetail.UnitOfMeasure.Name;
                        var priceStr = this.ToString(price);
                        // The discount column defaults to the literal "$0.00" and is recomputed
                        // only when the order has a positive DiscountAmount.
                        var discStr = "$0.00";
                        double disc = 0;
                        if (order.DiscountAmount > 0)
                        {
                            // The line's share of the order discount comes from CalculateDisc and
                            // is taken off the line before it reaches the section total.
                            disc = CalculateDisc(order, tot);
                            discStr = disc.ToString("C");
                        }
                        tot -= disc;



                        salesTotal += tot;
                        var strTotal = this.ToString(tot);

                        var linePrice = price;
                        var strLinePrice = this.ToString(linePrice);

                        // Hiding price or total blanks only the printed cell; the line total still
                        // counts toward salesTotal.
                        if (Config.HidePriceInPrintedLine)
                            priceStr = string.Empty;
                        if (Config.HideTotalInPrintedLine)
                            strTotal = string.Empty;

                        // Discount products print no quantity.
                        if (line.Product.ProductType == ProductType.Discount)
                            qtyLine = string.Empty;

                        bytes.Add(GetSectionRowsInOneDocFixedLine(PrinterGeneric.OrderDetailsLines, startIndex, s, qtyLine, priceStr, discStr, strTotal));
                        startIndex += this.font18Separation;


                    }
                    else
                    {
                        // With PrintTruncateNames the continuation pieces are dropped, keeping the
                        // product on one row.
                        if (Config.PrintTruncateNames)
                            break;

                        bytes.Add(string.Format(this.linesTemplates[PrinterGeneric.OrderDetailsLines2], startIndex, s));
                        startIndex += this.font18Separation;
                    }

                    ++insideCount;
                }

                string weightLine = "";


                // When either lot flag is set, each detail with a lot prints a lot-and-quantity
                // row, but only if the flag matching the document kind (pre-order or order) is on.
                // The expiration is appended unless it is DateTime.MinValue, which stands for no
                // date here.
                if (Config.PrintLotPreOrder || Config.PrintLotOrder)
                {
                    foreach (OrderDetail det2 in line.ParticipatingDetails)
                    {
                        string strLot = det2.Lot ?? "";
                        if (!string.IsNullOrEmpty(strLot) && det2.LotExpiration != DateTime.MinValue)
                        {
                            strLot = strLot + "  Exp: " + det2.LotExpiration.ToShortDateString();
                        }
                        // For weighed products outside presale the row shows the recorded weight
                        // instead of the count.
                        string strQty = det2.Qty.ToString();
                        if (det2.Product.SoldByWeight && !order.AsPresale)
                            strQty = det2.Weight.ToString();


                        if (!string.IsNullOrEmpty(strLot))
                        {
                            if (preOrder)
                            {
                                if (Config.PrintLotPreOrder)
                                {
                                    bytes.Add(GetSectionRowsInOneDocFixedLotLine(PrinterGeneric.OrderDetailsLinesLotQty, startIndex, strLot, strQty));
                                    startIndex += this.font18Separation;

                                }
                            }
                            else
                            {
                                if (Config.PrintLotOrder)
                                {
                                    bytes.Add(GetSectionRowsInOneDocFixedLotLine(PrinterGeneric.OrderDetailsLinesLotQty, startIndex, strLot, strQty));
                                    startIndex += this.font18Separation;
                                }
                            }
                        }
                        else if (det2.Product.SoldByWeight && !order.AsPresale)
                        {
                            // Weighed details without a lot, outside presale, collect their
                            // weights into weightLine, printed after this loop.
                            weightLine = weightLine + det2.Weight.ToString() + " ";
                        }

                    }
                }
                else if (!order.AsPresale)
                {
                    // With no lot flag and not presale, weighed details that have a lot are
                    // summarised on one row as "Cases: N Weight: w1, w2", N being how many such
                    // details there were; a zero weight is left out of the list but still counted
                    // in N.
                    StringBuilder lotString = new StringBuilder();
                    List<string> lots = new List<string>();
                    int count = 0;
                    foreach (OrderDetail det in line.ParticipatingDetails)
                    {
                        if (!string.IsNullOrEmpty(det.Lot) && det.Product.SoldByWeight)
                        {
                            if (lotString.Length > 0)
                                lotString.Append(", ");
                            else
                                lotString.Append("Weight: ");
                            if (det.Weight != 0)
                                lotString.Append(det.Weight.ToString());
                            lots.Add(det.Lot);
                            ++count;
                        }
                    }

                    if (!string.IsNullOrWhiteSpace(lotString.ToString()))
                    {
                        bytes.Add(string.Format(this.linesTemplates[PrinterGeneric.OrderDetailsWeights], startIndex, "Cases: " + count + " " + lotString.ToString()));
                        startIndex +=  this.font18Separation;
                    }

                }

                // Collected weights are wrapped like names and followed by a count row that uses
                // all participating details, not only the weighed ones.
                if (!string.IsNullOrEmpty(weightLine))
                {
                    var lines3 = this.GetOrderDetailsRowsSplitProductName(weightLine);
                    foreach (string prtLine in lines3)
                    {
                        bytes.Add(string.Format(this.linesTemplates[PrinterGeneric.OrderDetailsWeights], startIndex, prtLine));
                        startIndex += this.font18Separation;
                    }
                    bytes.Add(string.Format(this.linesTemplates[PrinterGeneric.OrderDetailsWeightsCount], startIndex, line.ParticipatingDetails.Count));
                    startIndex += this.font18Separation;
                }
                if (order.Client.ExtraProperties != null && product.ExtraProperties != null)
                {
                    // For clients whose tickettype property is "4", the product's "retail"
                    // property is parsed as a number and printed as a retail price, pushed right
                    // by leading spaces.
                    if (order.Client.ExtraProperties.FirstOrDefault(x => x.Item1.ToLowerInvariant() == "tickettype" && x.Item2 == "4") != null)
                    {
                        var retailKey = product.ExtraProperties.FirstOrDefault(x => x.Item1 == "retail");
                        if (retailKey != null)
                        {
                            string s = "                                  " + ToString(Convert.ToDouble(retailKey.Item2));
                            bytes.Add(string.Format(this.linesTemplates[PrinterGeneric.OrderDetailsLinesRetailPrice], startIndex, s));
                            startIndex += this.font18Separation;
                        }
                    }
                }
                // GetUpcForProductInOrder advances the position itself, including its fixed gap.
                bytes.AddRange(GetUpcForProductInOrder(ref startIndex, order, product));
                // Detail comments are wrapped and each row is prefixed with "C: ".
                if (!Config.HidePrintedCommentLine && !string.IsNullOrEmpty(line.OrderDetail.Comments.Trim()))
                {
                    var lines4 = GetOrderDetailsSplitComment(line.OrderDetail.Comments);
                    foreach (string comment in lines4)
                    {
                        bytes.Add(string.Format(this.linesTemplates[PrinterGeneric.OrderDetailsLines2], startIndex, "C: " + comment));
                        startIndex += this.font18Separation;
                    }
                }

                // 10 dots separate one product from the next.
                startIndex += 10;
            }
            string format = string.Empty;
            format = new string('-', this.WidthForNormalFont - format.Length) + format;
            bytes.Add(string.Format(this.linesTemplates[PrinterGeneric.OrderDetailsLineSeparator], startIndex, format));
            startIndex += this.font18Separation;
            // showUnit is handed over and gains extra total keys inside the totals routine.
            bytes.AddRange((IEnumerable<string>)this.GetOrderDetailsSectionTotal(ref startIndex, order, showUnit, salesTotalQty, sectionName, totalQtyInUnits, salesTotal));
            return bytes;
        }

        protected override IList<string> GetOrderDetailsRowsSplitProductName(string name)
        {
            // Both the first and later pieces of a product name are limited to 31 characters.
            return PrinterGeneric.SplitProductName(name, 31, 31);
        }

        /// <summary>
        /// Returns a line's share of the order discount. The base adds CalculateDiscount back onto
        /// OrderTotalCost and the line's fraction of that base is taken of the discount: a 25.00
        /// line, total cost 90 and discount 10 give base 100, 25 percent, share 2.50.
        /// </summary>
        double CalculateDisc(Order order, double det_price)
        {
            double totalwitdisc = order.OrderTotalCost() + order.CalculateDiscount();

            double percent = det_price / totalwitdisc * 100;

            var discount = order.CalculateDiscount();

            var disc = percent * discount / 100;

            return disc;
        }
        protected string GetSectionRowsInOneDocFixedLine(string format, int pos, string v1, string v2, string v3, string v4, string v5)
        {
            // The six values fill the y position and the five columns of the chosen template; the
            // arguments are boxed into the params object array overload.
            return string.Format(this.linesTemplates[format], (object)pos, (object)v1, (object)v2, (object)v3, (object)v4, (object)v5);
        }
        protected override List<string> GetOrderDetailsSectionTotal(ref int startIndex, Order order, Dictionary<string, float> uomMap, float totalQtyNoUoM, string sectionName, float totalUnits, double balance)
        {
            List<string> bytes = new List<string>();
            // A HIDETOTAL extra property on the client, key matched case-sensitively and whatever
            // its value, suppresses every total row.
            Tuple<string, string> hideTotal = null;
            if (order.Client.ExtraProperties != null)
            {
                hideTotal = order.Client.ExtraProperties.FirstOrDefault(x => x.Item1 == "HIDETOTAL");
            }

            // The caller's map is modified here. With any UoM entries the converted base quantity
            // is added under "Units:"; otherwise it goes under "Totals:", and for a section named
            // "SALES SECTION" a "Units:" row for package units follows when it differs. {Case: 4}
            // with total 48 gives rows Case 4 and Units: 48.
            if (uomMap.Count > 0)
            {
                uomMap.Add("Units:", totalQtyNoUoM);
            }
            else
            {
                uomMap.Add("Totals:", totalQtyNoUoM);

                if (uomMap.Keys.Count == 1 && totalUnits != totalQtyNoUoM && sectionName == "SALES SECTION")
                {
                    uomMap.Add("Units:", totalUnits);
                }
            }

            var uomKeys = uomMap.Keys.ToList();
            if (!Config.HideSubTotalOrder && hideTotal == null)
            {

                var index = 0;
                foreach (string key in uomKeys)
                {
                    // Only the first row carries the money total; quantities are rounded to
                    // Config.Round places in the current culture.
                    var actualBalance = this.ToString(balance);
                    if (index > 0)//Only print for the first one.
                    {
                        actualBalance = string.Empty;
                    }
                    bytes.Add(this.GetOrderDetailsSectionTotalFixedLine(PrinterGeneric.OrderDetailsTotals, startIndex, string.Empty, key, Math.Round((double)uomMap[key], Config.Round).ToString((IFormatProvider)CultureInfo.CurrentCulture), actualBalance));
                    startIndex += this.font18Separation;
                    ++index;
                }
            }

            return bytes;
        }

        protected override IEnumerable<string> GetTotalsRowsInOneDoc(ref int startY, Client client, Dictionary<string, OrderLine> sales, Dictionary<string, OrderLine> credit, Dictionary<string, OrderLine> returns, InvoicePayment payment, Order order)
        {
            // Allowance orders use a separate totals routine.
            if (Config.UseAllowanceForOrder(order, false))
            {
                return GetTotalsRowsInOneDocAllowance(ref startY, client, sales, credit, returns, payment, order);
            }
            List<string> bytes = new List<string>();
            double salesTotal = 0;
            double creditsTotal = 0;
            double returnsTotal = 0;
            double salesTotalQty = 0;
            double creditTotalQty = 0;
            double returnsTotalQty = 0;
            double paymentTotalAmount = 0;

            if (payment != null)
            {
                // Only the split payment parts whose UniqueId matches this order count as paid.
                var pp = DataAccess.SplitPayment(payment, null).Where(x => x.UniqueId == order.UniqueId);
                paymentTotalAmount = pp.Sum(x => x.Amount);
            }
            double taxableTotal = 0;

            // Same PRINTPRICE rule as the detail table; the null check reads the order's client
            // while the lookup reads the client argument.
            int factor = 1;
            if (order.Client.ExtraProperties != null)
            {
                var pricely = client.ExtraProperties.FirstOrDefault(x => x.Item1.ToUpperInvariant() == "PRINTPRICE");
                if (pricely != null && pricely.Item2 == "N")
                {
                    factor = 0;
                }
            }
            //Sales
            foreach (string key in sales.Keys)
            {
                // Sales are totalled per participating detail with the same weight and rounding
                // rules as the printed lines, so the sum matches the detail rows before any order
                // discount is spread.
                foreach (OrderDetail detail in sales[key].ParticipatingDetails)
                {
                    var qty = detail.Qty;
                    if (detail.Product.SoldByWeight)
                    {
                        if (order.AsPresale)
                            qty *= detail.Product.Weight;
                        else
                            qty = detail.Weight;
                    }

                    salesTotalQty += qty;
                    double price = detail.Price * factor * qty;

                    price = Double.Parse(Math.Round(price, Config.Round).ToString("C"), System.Globalization.NumberStyles.Currency);
                    salesTotal += price;
                    // Taxable status comes from the line's product, not from each detail.
                    if (sales[key].Product.Taxable)
                    {
                        taxableTotal += price;
                    }
                }
            }

            //Credits
            foreach (string key in credit.Keys)
            {

                foreach (OrderDetail detail in credit[key].ParticipatingDetails)
                {
                    var qty = detail.Qty;
                    if (detail.Product.SoldByWeight)
                    {
                        if (order.AsPresale)
                            qty *= detail.Product.Weight;
                        else
                            qty = detail.Weight;
                    }
                    creditTotalQty += qty;


                    double price = detail.Price * factor * qty;
                    price = Double.Parse(Math.Round(price, Config.Round).ToString("C"), System.Globalization.NumberStyles.Currency);
                    // Credit amounts are stored as negatives so the net amount is a plain sum;
                    // they are also taken off the taxable total.
                    creditsTotal += price * -1;
                    if (credit[key].Product.Taxable)
                    {
                        taxableTotal -= price;
                    }
                }
            }

            //Returns
            foreach (string key in returns.Keys)
            {

                foreach (OrderDetail detail in returns[key].ParticipatingDetails)
                {
                    var qty = detail.Qty;
                    if (detail.Product.SoldByWeight)
                    {
                        if (order.AsPresale)
                            qty *= detail.Product.Weight;
                        else
                            qty = detail.Weight;
                    }

                    returnsTotalQty += qty;

                    double price = detail.Price * factor * qty;
                    price = Double.Parse(Math.Round(price, Config.Round).ToString("C"), System.Globalization.NumberStyles.Currency);
                    // Returns follow the same rule as credits: negative in the total and
                    // subtracted from the taxable total.
                    returnsTotal += price * -1;

                    if (returns[key].Product.Taxable)
                    {
                        taxableTotal -= price;
                    }
                }
            }

            string s;

            Tuple<string, string> hideTotal = null;
            if (order.Client.ExtraProperties != null)
            {
                hideTotal = order.Client.ExtraProperties.FirstOrDefault(x => x.Item1 == "HIDETOTAL");
            }
            // HIDETOTAL and HideTotalOrder skip the whole money block below but not the copy label
            // or comments after it.
            if (!Config.HideTotalOrder && hideTotal == null)
            {
                if (Config.PrintNetQty)
                {
                    // Net quantity subtracts credit and return quantities, which are accumulated
                    // as positive numbers.
                    double netTotal = (double)(salesTotalQty - creditTotalQty - returnsTotalQty);
                    s = netTotal.ToString();
                    // Amounts are right-aligned in a 14-character field by left padding.
                    s = new string(' ', 14 - s.Length) + s;
                    bytes.Add(string.Format(this.linesTemplates[PrinterGeneric.OrderTotalsNetQty], startY, s));
                    startY += this.specialFontSize;
                }
                // Sales print only when positive, credits and returns only when nonzero; the net
                // amount always prints.
                if (salesTotal > 0)
                {
                    s = ToString(salesTotal);
                    s = new string(' ', 14 - s.Length) + s;

                    bytes.Add(string.Format(this.linesTemplates[PrinterGeneric.OrderTotalsSales], startY, s));
                    startY += this.specialFontSize;
                }
                if (creditsTotal != 0)
                {
                    s = ToString(creditsTotal);
                    s = new string(' ', 14 - s.Length) + s;

                    bytes.Add(string.Format(this.linesTemplates[PrinterGeneric.OrderTotalsCredits], startY, s));
                    startY += this.specialFontSize;
                }
                if (returnsTotal != 0)
                {
                    s = ToString(returnsTotal);
                    s = new string(' ', 14 - s.Length) + s;

                    bytes.Add(string.Format(this.linesTemplates[PrinterGeneric.OrderTotalsReturns], startY, s));
                    startY += this.specialFontSize;
                }

                s = ToString(Math.Round(salesTotal + creditsTotal + returnsTotal, Config.Round));
                s = new string(' ', 14 - s.Length) + s;
                bytes.Add(string.Format(this.linesTemplates[PrinterGeneric.OrderTotalsNetAmount], startY, s));
                startY += this.specialFontSize;

                // The discount is computed even when its row is hidden, because it is still
                // subtracted from the total due.
                double discount = order.CalculateDiscount();
                if (order.Client.UseDiscount || order.Client.UseDiscountPerLine)
                {


                    s = ToString(Math.Abs(discount));
                    s = new string(' ', 14 - s.Length) + s;

                    bytes.Add(string.Format(this.linesTemplates[PrinterGeneric.OrderTotalsDiscount], startY, s));
                    startY += this.specialFontSize;
                }

                double tax = order.CalculateTax();
                string taxLabel = Config.PrintTaxLabel;
                // Tax labels shorter than 16 characters are right-aligned to 16; longer ones print
                // unchanged.
                if (Config.PrintTaxLabel.Length < 16)
                {
                    taxLabel = new string(' ', 16 - Config.PrintTaxLabel.Length) + Config.PrintTaxLabel;
                }
                s = ToString(tax);
                s = new string(' ', 14 - s.Length) + s;
                bytes.Add(string.Format(this.linesTemplates[PrinterGeneric.OrderTotalsTax], startY, taxLabel, s));
                startY += this.specialFontSize;

                // Example: sales 100, credits -10, returns 0, discount 5 and tax 6.80 give total
                // 91.80; with 50 paid the balance row shows 41.80.
                double total = (salesTotal + creditsTotal + returnsTotal - discount) + tax;

                s = ToString(Math.Round(total, Config.Round));
                s = s = new string(' ', 14 - s.Length) + s;

                bytes.Add(string.Format(this.linesTemplates[PrinterGeneric.OrderTotalsTotalDue], startY, s));
                startY += this.specialFontSize;


                // Payment and remaining balance rows appear only on Order documents and only when
                // RemovePayBalFomInvoice is off.
                if (order.OrderType == OrderType.Order && !Config.RemovePayBalFomInvoice)
                {
                    s = ToString(Math.Round(paymentTotalAmount, Config.Round));
                    s = s = new string(' ', 14 - s.Length) + s;
                    bytes.Add(string.Format(this.linesTemplates[PrinterGeneric.OrderTotalsTotalPayment], startY, s));
                    startY += this.specialFontSize;
                    s = ToString(Math.Round(total - paymentTotalAmount, Config.Round));
                    s = s = new string(' ', 14 - s.Length) + s;
                    bytes.Add(string.Format(this.linesTemplates[PrinterGeneric.OrderTotalsCurrentBalance], startY, s));
                    startY += this.specialFontSize;
                }

                if (Config.PrintClientTotalOpenBalance)
                {
                    s = ToString(Math.Round(order.Client.CurrentBalance(), Config.Round));
                    s = s = new string(' ', 14 - s.Length) + s;
                    bytes.Add(string.Format(this.linesTemplates[PrinterGeneric.OrderTotalsClientCurrentBalance], startY, s));
                    startY += this.specialFontSize;
                }

                if (!string.IsNullOrEmpty(order.DiscountComment))
                {
                    // A blank row precedes the discount comment.
                    startY += this.specialFontSize;
                    bytes.Add(string.Format(this.linesTemplates[PrinterGeneric.OrderTotalsDiscountComment], startY, order.DiscountComment));
                    startY += this.font18Separation;
                }
            }
            // The copy label sits outside the totals block, so it prints even when totals are
            // hidden.
            if (Config.PrintCopy)
            {
                string temp = GetOrderPreorderLabel(order);
                bytes.Add(string.Format(this.linesTemplates[PrinterGeneric.OrderPreorderLabel], startY, temp));
                startY += this.specialFontSize;
            }

            if (!string.IsNullOrEmpty(order.Comments) && !Config.HideInvoiceComment)
            {
                startY += this.font18Separation;


                IList<string> coments = this.GetOrderSplitComment(order.Comments);
                for (int i = 0; i < coments.Count; ++i)
                {
                    // The first comment row uses OrderComment and the rest use OrderComment2.
                    string strings = this.linesTemplates[PrinterGeneric.OrderComment];
                    if (i > 0)
                        strings = this.linesTemplates[PrinterGeneric.OrderComment2];
                    bytes.Add(string.Format(strings, startY, coments[i]));
                    startY += this.font18Separation;
                }
            }


            if (payment != null)
            {
                var paymentComments = payment.GetPaymentComment();
                for (int i = 0; i < paymentComments.Count; ++i)
                {
                    // The first row of the first payment comment uses PaymentComment; its
                    // continuation rows and every row of later comments use PaymentComment1. Both
                    // are keys looked up in linesTemplates.
                    string format = i == 0 ? this.PaymentComment : this.PaymentComment1;
                    var currentPaymentComments = this.GetOrderPaymentSplitComment(paymentComments[i]).ToList();
                    for (int j = 0; j < currentPaymentComments.Count; ++j)
                    {
                        if (i == 0 && j > 0)
                            format = this.PaymentComment1;
                        bytes.Add(string.Format(this.linesTemplates[format], startY, currentPaymentComments[j]));
                        startY += this.font18Separation;
                    }
                }
            }

            return bytes;
        }

    }


}
