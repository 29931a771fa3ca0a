/*
 * Turns an order into one printer document. PrintOrder first groups the order's details into
 * sales, credit and returns lines and looks up the order's payment. It then asks the header,
 * details, totals and footer builders for their rows, in that order. Each builder fills templates
 * from linesTemplates with string.Format, passing the row's vertical position as the first
 * argument. Each builder also moves the shared startY forward by ref, so the final value is the
 * page height used to open the label. PrintLines wraps the rows in the start and end templates and
 * passes them to the subclass's PrintIt, and Config flags and client extra properties decide which
 * rows appear and whether prices and totals show.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace DrameTia
{
	// What every printer does: it fills the line templates of its page (linesTemplates, keyed by the names below)
	// with the order, the client, the company and the payment, one row at a time going down the page from startY,
	// and sends the document to the printer. The subclasses give the templates and the way to reach the printer.
	public abstract partial class PrinterGeneric : IPrinter
	{
		#region line templates

		/// <summary>
		/// these are the keys of linesTemplates, which FillDictionary fills; reading a key the
		/// subclass did not add throws KeyNotFoundException when the row is built, not when the
		/// printer is created.
		/// </summary>
		public const string StartLabel = "StartLabel";
		public const string EndLabel = "EndLabel";
		public const string PrinterSetup = "PrinterSetup";

		public const string StandarPrintTitle = "StandarPrintTitle";
		public const string StandarPrintDate = "StandarPrintDate";
		public const string StandarPrintDateBig = "StandarPrintDateBig";
		public const string StandarPrintRouteNumber = "StandarPrintRouteNumber";
		public const string StandarPrintDriverName = "StandarPrintDriverName";
		public const string StandarPrintCreatedBy = "StandarPrintCreatedBy";

		public const string CompanyName = "CompanyName";
		public const string CompanyAddress = "CompanyAddress";
		public const string CompanyPhone = "CompanyPhone";
		public const string CompanyEmail = "CompanyEmail";
		public const string CompanyLicenses = "CompanyLicenses";

		public const string OrderClientName = "OrderClientName";
		public const string OrderClientNameTo = "OrderClientNameTo";
		public const string OrderClientAddress = "OrderClientAddress";
		public const string OrderBillTo = "OrderBillTo";
		public const string OrderBillTo1 = "OrderBillTo1";
		public const string OrderShipTo = "OrderShipTo";
		public const string OrderShipTo1 = "OrderShipTo1";
		public const string OrderClientLicenceNumber = "OrderClientLicenceNumber";
		public const string OrderVendorNumber = "OrderVendorNumber";
		public const string OrderTerms = "OrderTerms";
		public const string OrderAccountBalance = "OrderAccountBalance";
		public const string OrderTypeAndNumber = "OrderTypeAndNumber";
		public const string PONumber = "PONumber";
		public const string OrderPaymentText = "OrderPaymentText";
		public const string OrderPaidInFull = "OrderPaidInFull";

		public const string OrderDetailsHeader = "OrderDetailsHeader";
		public const string OrderDetailsHeaderAllowance = "OrderDetailsHeaderAllowance";
		public const string OrderDetailsHeaderSectionName = "OrderDetailsHeaderSectionName";
		public const string OrderDetailsLines = "OrderDetailsLines";
		public const string OrderDetailsLinesAllowance = "OrderDetailsLinesAllowance";
		public const string OrderDetailsLines2 = "OrderDetailsLines2";
		public const string OrderDetailsLinesLotQty = "OrderDetailsLinesLotQty";
		public const string OrderDetailsWeights = "OrderDetailsWeights";
		public const string OrderDetailsWeightsCount = "OrderDetailsWeightsCount";
		public const string OrderDetailsLinesRetailPrice = "OrderDetailsLinesRetailPrice";
		public const string OrderDetailsLinesUpcText = "OrderDetailsLinesUpcText";
		public const string OrderDetailsLinesUpcBarcode = "OrderDetailsLinesUpcBarcode";
		public const string Upc128 = "Upc128";
		public const string OrderDetailsLineSeparator = "OrderDetailsLineSeparator";
		public const string OrderDetailsTotals = "OrderDetailsTotals";

		public const string OrderTotalsNetQty = "OrderTotalsNetQty";
		public const string OrderTotalsSales = "OrderTotalsSales";
		public const string OrderTotalsCredits = "OrderTotalsCredits";
		public const string OrderTotalsReturns = "OrderTotalsReturns";
		public const string OrderTotalContainers = "OrderTotalContainers";
		public const string OrderTotalsNetAmount = "OrderTotalsNetAmount";
		public const string OrderTotalsAllowance = "OrderTotalsAllowance";
		public const string OrderTotalsDiscount = "OrderTotalsDiscount";
		public const string OrderTotalsTax = "OrderTotalsTax";
		public const string OrderTotalsTotalDue = "OrderTotalsTotalDue";
		public const string OrderTotalsTotalPayment = "OrderTotalsTotalPayment";
		public const string OrderTotalsCurrentBalance = "OrderTotalsCurrentBalance";
		public const string OrderTotalsClientCurrentBalance = "OrderTotalsClientCurrentBalance";
		public const string OrderTotalsDiscountComment = "OrderTotalsDiscountComment";
		public const string OrderPreorderLabel = "OrderPreorderLabel";
		public const string OrderComment = "OrderComment";
		public const string OrderComment2 = "OrderComment2";
		public const string OrderSignatureName = "OrderSignatureName";

		#endregion

		/// <summary>
		/// each template is a composite format string whose {0} is the row's y position; the other
		/// placeholders depend on the row (name, qty, total, price, and so on).
		/// </summary>
		protected Dictionary<string, string> linesTemplates = new Dictionary<string, string>();

		// the rows' distance for the normal font and for the big one
		protected int font18Separation = 25;
		/// <summary>
		/// a big-font row advances startY by 43, a normal row by 25.
		/// </summary>
		protected int specialFontSize = 43;

		/// <summary>
		/// these hold keys for linesTemplates, not text; GetCommentRows uses the first for the
		/// first payment comment row and the second for every row after it.
		/// </summary>
		protected string PaymentComment = "PaymentComment";
		protected string PaymentComment1 = "PaymentComment1";

		/// <summary>
		/// FillDictionary is virtual and runs from here, before a subclass constructor body, so the
		/// override can rely only on the subclass's field initializers, not on anything its
		/// constructor sets.
		/// </summary>
		protected PrinterGeneric()
		{
			FillDictionary();
		}

		// the characters of the normal font in a row of the page
		protected abstract int WidthForNormalFont { get; }

		protected abstract void FillDictionary();

		// sends the document to the printer; false when it can't be reached
		protected abstract bool PrintIt(string document);

		/// <summary>
		/// the setup template is sent alone, without the StartLabel/EndLabel wrapping that
		/// PrintLines adds.
		/// </summary>
		public virtual bool ConfigurePrinter()
		{
			return PrintIt(linesTemplates[PrinterSetup]);
		}

		// the rows, with the page's start and end, as one document
		protected bool PrintLines(IEnumerable<string> rows, int height)
		{
			var sb = new StringBuilder();
			// the start template receives the total height plus a margin of 40. For example, rows
			// ending at startY 1200 open a label of 1240.
			sb.Append(string.Format(CultureInfo.InvariantCulture, linesTemplates[StartLabel], height + 40));
			foreach (var row in rows)
				sb.Append(row);
			sb.Append(linesTemplates[EndLabel]);
			return PrintIt(sb.ToString());
		}

		#region order

		public virtual bool PrintOrder(Order order, bool asPreOrder)
		{
			// the three dictionaries map a grouping key to one printed line. Sales becomes the
			// SALES SECTION, credit (damaged credits) becomes the DUMP SECTION, and returns
			// (undamaged credits) becomes the RETURNS SECTION.
			var sales = new Dictionary<string, OrderLine>();
			var credit = new Dictionary<string, OrderLine>();
			var returns = new Dictionary<string, OrderLine>();
			foreach (var detail in order.Details)
			{
				var section = !detail.IsCredit ? sales : (detail.Damaged ? credit : returns);
				// details are merged when product, price and unit name all match. Two details of
				// product 7 at 2.5 in the same unit become one line with summed Qty, while the
				// same product at another price stays a separate line.
				string key = detail.Product.ProductId + "|" + detail.Price.ToString(CultureInfo.InvariantCulture) + "|" + (detail.UnitOfMeasure != null ? detail.UnitOfMeasure.Name : string.Empty);
				OrderLine line;
				if (!section.TryGetValue(key, out line))
				{
					// the first detail of a group is the line's representative. Its UnitOfMeasure,
					// comments, allowance and related-detail id are used for the whole line, while
					// amounts are summed from ParticipatingDetails.
					line = new OrderLine { Product = detail.Product, OrderDetail = detail, Price = detail.Price, ListPrice = detail.ListPrice, UoM = detail.UnitOfMeasure };
					section.Add(key, line);
				}
				line.Qty += detail.Qty;
				line.ParticipatingDetails.Add(detail);
			}

			// the payment is matched by substring. The first payment whose OrderId text contains
			// this order's UniqueId is used, and only its splits for this order are kept.
			var payment = InvoicePayment.List.FirstOrDefault(x => !string.IsNullOrEmpty(x.OrderId) && x.OrderId.Contains(order.UniqueId));
			List<DataAccess.PaymentSplit> payments = null;
			bool paidInFull = false;
			if (payment != null)
			{
				payments = DataAccess.SplitPayment(payment).Where(x => x.UniqueId == order.UniqueId).ToList();
				// paid in full compares the rounded sum of splits with the order's total cost. For
				// example, splits of 40 and 60.004 with Config.Round 2 round to 100.00, which
				// meets a total of 100.
				paidInFull = Math.Round(payments.Sum(x => x.Amount), Config.Round) >= order.OrderTotalCost();
			}

			// the header starts at 80, and each builder below continues from where the previous
			// one left startY.
			int startY = 80;
			var rows = new List<string>();
			rows.AddRange(GetHeaderRowsInOneDoc(ref startY, asPreOrder, order, order.Client, order.PrintedOrderId, payments, paidInFull));
			rows.AddRange(GetDetailsRowsInOneDoc(ref startY, asPreOrder, sales, credit, returns, order));
			rows.AddRange(GetTotalsRowsInOneDoc(ref startY, order.Client, sales, credit, returns, payment, order));
			rows.AddRange(GetFooterRowsInOneDoc(ref startY, asPreOrder, order));

			// PrintedCopies goes up only after a successful print. Because the copy label is built
			// before this, the first successful print reads ORIGINAL and later ones read COPY.
			if (!PrintLines(rows, startY))
				return false;
			order.PrintedCopies++;
			return true;
		}

		/// <summary>
		/// builds title, date, route, driver, creator, company, client, address, account lines,
		/// invoice number, PO and payments, advancing startY by the big or normal spacing after
		/// each row.
		/// </summary>
		protected virtual IEnumerable<string> GetHeaderRowsInOneDoc(ref int startY, bool asPreOrder, Order order, Client client, string printedId, List<DataAccess.PaymentSplit> payments, bool paidInFull)
		{
			var rows = new List<string>();
			startY += 10;

			bool asSales = true;
			// GetOrderDocumentName also sets asSales through ref; the invoice-number row further
			// down depends on that value, so this call must come first.
			string docName = GetOrderDocumentName(ref asSales, order, client);
			string title = docName;
			// with PrintInvoiceNumberDown the number leaves the title and moves to the
			// OrderTypeAndNumber row, which is printed only for non-quotes, so a quote then shows
			// no number.
			if (!string.IsNullOrEmpty(order.PrintedOrderId) && !Config.PrintInvoiceNumberDown)
				title = docName + ": " + order.PrintedOrderId;
			rows.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[StandarPrintTitle], startY, title, string.Empty));
			startY += specialFontSize;

			if (Config.UseBigFontForPrintDate)
			{
				rows.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[StandarPrintDateBig], startY, DateTime.Now.ToString(Config.OrderDatePrintFormat)));
				startY += 40;
			}
			else
			{
				rows.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[StandarPrintDate], startY, DateTime.Now.ToString(Config.OrderDatePrintFormat)));
				startY += font18Separation;
			}

			rows.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[StandarPrintRouteNumber], startY, Config.RouteName));
			startY += font18Separation;
			rows.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[StandarPrintDriverName], startY, Config.VendorName));
			startY += font18Separation;

			var salesman = Salesman.List.FirstOrDefault(x => x.Id == order.OriginalSalesmanId);
			if (salesman != null)
			{
				rows.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[StandarPrintCreatedBy], startY, salesman.Name));
				startY += font18Separation;
			}

			// AddExtraSpace only moves startY; it adds no row.
			AddExtraSpace(ref startY, rows, font18Separation);
			rows.AddRange(GetCompanyRows(ref startY, order));
			AddExtraSpace(ref startY, rows, font18Separation);

			foreach (var name in GetClientNameSplit(client.ClientName))
			{
				rows.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[OrderClientName], startY, name));
				startY += specialFontSize;
			}

			// the custno key matches in any letter case, and its value is printed on its own
			// big-font row with a leading space.
			var custNo = DataAccess.ExplodeExtraProperties(client.ExtraPropertiesAsString).FirstOrDefault(x => x.Key.ToLowerInvariant() == "custno");
			if (custNo != null)
			{
				rows.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[OrderClientNameTo], startY, " " + custNo.Value));
				startY += specialFontSize;
			}

			// with bill and ship printing on, the first non-empty address row uses the titled
			// template (OrderBillTo or OrderShipTo), and every later row uses the plain one
			// (OrderBillTo1 or OrderShipTo1).
			if (Config.PrintBillShipDate)
			{
				startY += 10;
				string template = linesTemplates[OrderBillTo];
				foreach (var line in ClientAddress(client).Where(x => !string.IsNullOrEmpty(x)))
				{
					rows.Add(string.Format(CultureInfo.InvariantCulture, template, startY, line.Trim()));
					startY += font18Separation;
					template = linesTemplates[OrderBillTo1];
				}
				startY += font18Separation;
				template = linesTemplates[OrderShipTo];
				foreach (var line in ClientAddress(client, true).Where(x => !string.IsNullOrEmpty(x)))
				{
					rows.Add(string.Format(CultureInfo.InvariantCulture, template, startY, line.Trim()));
					startY += font18Separation;
					template = linesTemplates[OrderShipTo1];
				}
			}
			else
			{
				// without bill and ship printing, only the ship-to address is printed, and empty
				// rows are kept here.
				foreach (var line in ClientAddress(client, true))
				{
					rows.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[OrderClientAddress], startY, line.Trim()));
					startY += font18Separation;
				}
			}

			if (!string.IsNullOrEmpty(client.LicenceNumber))
			{
				rows.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[OrderClientLicenceNumber], startY, client.LicenceNumber));
				startY += font18Separation;
			}
			if (!string.IsNullOrEmpty(client.VendorNumber))
			{
				rows.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[OrderVendorNumber], startY, client.VendorNumber));
				startY += font18Separation;
			}
			if (!string.IsNullOrEmpty(order.Term))
			{
				rows.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[OrderTerms], startY, order.Term));
				startY += font18Separation;
			}
			if (Config.PrintClientOpenBalance)
			{
				rows.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[OrderAccountBalance], startY, ToString(client.OpenBalance)));
				startY += font18Separation;
			}

			AddExtraSpace(ref startY, rows, specialFontSize);

			// named is true only for Order and Bill types, so only those types print their
			// document name beside the number.
			if (Config.PrintInvoiceNumberDown && asSales)
			{
				bool named = order.OrderType == OrderType.Order || order.OrderType == OrderType.Bill;
				rows.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[OrderTypeAndNumber], startY, printedId, named ? docName : string.Empty));
				startY += specialFontSize + font18Separation;
			}

			if (!Config.HidePONumber)
			{
				// the generated PO is written back to the order, so later prints reuse it. It is
				// SalesmanId padded to two digits, then the date as MMddyy, then OrderId padded to
				// two digits; salesman 5 and order 3 give "05", six date digits, then "03".
				if (string.IsNullOrEmpty(order.PONumber) && Config.AutoGeneratePO)
					order.PONumber = Config.SalesmanId.ToString("D2") + DateTime.Today.ToString("MMddyy", CultureInfo.InvariantCulture) + order.OrderId.ToString("D2");
				if (!string.IsNullOrEmpty(order.PONumber))
				{
					rows.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[PONumber], startY, order.PONumber));
					startY += specialFontSize;
				}
			}

			// payment rows appear only for Order type, and only when the matched payment has
			// splits for this order.
			if (payments != null && order.OrderType == OrderType.Order && payments.Count > 0)
				rows.AddRange(GetPaymentLines(ref startY, payments, paidInFull));

			return rows;
		}

		/// <summary>
		/// prints one row per split, with method, amount in currency and an optional "#ref". When
		/// the splits cover the total, a big-font paid-in-full row follows; that template takes
		/// only the y position.
		/// </summary>
		protected virtual IEnumerable<string> GetPaymentLines(ref int startY, List<DataAccess.PaymentSplit> payments, bool paidInFull)
		{
			var rows = new List<string>();
			foreach (var payment in payments)
			{
				string text = payment.PaymentMethod + " " + ToString(payment.Amount);
				if (!string.IsNullOrEmpty(payment.Ref))
					text += " #" + payment.Ref;
				rows.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[OrderPaymentText], startY, text));
				startY += font18Separation;
			}
			if (paidInFull)
			{
				rows.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[OrderPaidInFull], startY));
				startY += specialFontSize;
			}
			return rows;
		}

		protected virtual IEnumerable<string> GetCompanyRows(ref int startY, Order order)
		{
			var rows = new List<string>();
			// the company is chosen by exact name match with the order's CompanyName, falling back
			// to the selected company and then the master company. When none exists, no rows are
			// added and startY is unchanged.
			var company = CompanyInfo.Companies.FirstOrDefault(x => !string.IsNullOrEmpty(order.CompanyName) && x.CompanyName == order.CompanyName)
				?? CompanyInfo.SelectedCompany ?? CompanyInfo.GetMasterCompany();
			if (company == null)
				return rows;

			rows.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[CompanyName], startY, company.CompanyName));
			startY += specialFontSize;
			// each of the two address fields gets its own row, and empty ones are skipped.
			foreach (var address in new[] { company.CompanyAddress1, company.CompanyAddress2 }.Where(x => !string.IsNullOrEmpty(x)))
			{
				rows.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[CompanyAddress], startY, address));
				startY += font18Separation;
			}
			if (!string.IsNullOrEmpty(company.CompanyPhone))
			{
				rows.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[CompanyPhone], startY, company.CompanyPhone));
				startY += font18Separation;
			}
			if (!string.IsNullOrEmpty(company.CompanyEmail))
			{
				rows.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[CompanyEmail], startY, company.CompanyEmail));
				startY += font18Separation;
			}
			if (!string.IsNullOrEmpty(company.CompanyLicenses))
			{
				rows.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[CompanyLicenses], startY, company.CompanyLicenses));
				startY += font18Separation;
			}
			return rows;
		}

		protected virtual IEnumerable<string> GetDetailsRowsInOneDoc(ref int startY, bool preOrder, Dictionary<string, OrderLine> sales, Dictionary<string, OrderLine> credit, Dictionary<string, OrderLine> returns, Order order)
		{
			// with allowance on for this order, the allowance layout replaces everything below,
			// including the header and separator.
			if (Config.UseAllowanceForOrder(order))
				return GetDetailsRowsInOneDocForAllowance(ref startY, preOrder, sales, credit, returns, order);

			var rows = new List<string>();
			rows.AddRange(GetDetailTableHeader(ref startY));
			rows.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[OrderDetailsLineSeparator], startY, new string('-', WidthForNormalFont)));
			startY += font18Separation;

			// factor multiplies prices. Sales use 1 and credit and returns use -1 so their amounts
			// print negative; with prices hidden for the client, all three use 0.
			int factor = PrintPrice(order.Client) ? 1 : 0;
			if (sales.Count > 0)
			{
				var lines = SortedLines(order, sales);
				// lines referenced by another line's RelatedOrderDetail are taken out and put back
				// after that line. For lines A (related to C), B and C: C is removed, giving [A,
				// B], then inserted after A, giving [A, C, B].
				var relatedIds = lines.Where(x => x.OrderDetail.RelatedOrderDetail > 0).Select(x => x.OrderDetail.RelatedOrderDetail).ToList();
				var related = lines.Where(x => relatedIds.Contains(x.OrderDetail.OrderDetailId)).ToList();
				foreach (var line in related)
					lines.Remove(line);
				foreach (var line in related)
				{
					// after the line they go with, or all at the end
					int index = lines.FindIndex(x => x.OrderDetail.RelatedOrderDetail == line.OrderDetail.OrderDetailId);
					// GroupRelatedWhenPrinting, or a referencing line that is not in this section,
					// sends the related line to the end instead.
					if (Config.GroupRelatedWhenPrinting || index < 0)
						lines.Add(line);
					else
						lines.Insert(index + 1, line);
				}
				rows.AddRange(GetSectionRowsInOneDoc(ref startY, lines, GetOrderDetailSectionHeader(-1), factor, order, preOrder));
				// this leaves a big-font gap after each section.
				startY += specialFontSize;
			}
			if (credit.Count > 0)
			{
				rows.AddRange(GetSectionRowsInOneDoc(ref startY, SortedLines(order, credit), GetOrderDetailSectionHeader(0), factor == 0 ? 0 : -1, order, preOrder));
				startY += specialFontSize;
			}
			if (returns.Count > 0)
			{
				rows.AddRange(GetSectionRowsInOneDoc(ref startY, SortedLines(order, returns), GetOrderDetailSectionHeader(1), factor == 0 ? 0 : -1, order, preOrder));
				startY += specialFontSize;
			}
			return rows;
		}

		List<OrderLine> SortedLines(Order order, Dictionary<string, OrderLine> lines)
		{
			// with the draggable template, the sort order is the client's own; otherwise it is the
			// general product order.
			if (Config.UseDraggableTemplate)
				return SortDetails.SortedDetails(order.Client.ClientId, lines.Values.ToList()).ToList();
			return SortDetails.SortedDetails(lines.Values.ToList()).ToList();
		}

		// a client with PRINTPRICE=N gets its documents without prices
		protected bool PrintPrice(Client client)
		{
			// the PRINTPRICE key matches in any case, but only the exact value "N" hides prices; a
			// client with no extra properties gets prices.
			if (client.ExtraProperties == null)
				return true;
			var printPrice = client.ExtraProperties.FirstOrDefault(x => x.Item1.ToUpperInvariant() == "PRINTPRICE");
			return printPrice == null || printPrice.Item2 != "N";
		}

		protected virtual IEnumerable<string> GetDetailTableHeader(ref int startY)
		{
			var rows = new List<string>();
			string header = linesTemplates[OrderDetailsHeader];
			// hiding a column removes it only from the header template; the detail rows below then
			// get an empty string for that column instead.
			if (Config.HidePriceInPrintedLine)
				HidePriceInOrderPrintedLine(ref header);
			if (Config.HideTotalInPrintedLine)
				HideTotalInOrderPrintedLine(ref header);
			rows.Add(string.Format(CultureInfo.InvariantCulture, header, startY));
			startY += font18Separation;
			return rows;
		}

		/// <summary>
		/// the factor is the section code, not a price factor: -1 is sales, 0 is dump and any other
		/// value is returns. The sales text is also compared in GetOrderDetailsSectionTotal, so
		/// changing it there changes the units row.
		/// </summary>
		protected virtual string GetOrderDetailSectionHeader(int factor)
		{
			switch (factor)
			{
				case -1:
					return "SALES SECTION";
				case 0:
					return "DUMP SECTION";
				default:
					return "RETURNS SECTION";
			}
		}

		/// <summary>
		/// prints the section title, then for each non-zero line the name rows, lots or weights,
		/// retail price, UPC and comments, then a separator and the section totals. startIndex is
		/// the same running y as startY.
		/// </summary>
		protected virtual IEnumerable<string> GetSectionRowsInOneDoc(ref int startIndex, IList<OrderLine> lines, string sectionName, int factor, Order order, bool preOrder)
		{
			var rows = new List<string>();
			rows.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[OrderDetailsHeaderSectionName], startIndex, sectionName));
			startIndex += font18Separation;

			var uomMap = new Dictionary<string, float>();
			float totalQtyNoUoM = 0;
			float totalUnits = 0;
			double sectionAmount = 0;

			foreach (var line in lines)
			{
				// lines whose summed Qty is zero are skipped entirely, with no rows and no totals.
				if (line.Qty == 0)
					continue;
				var product = line.Product;

				// discount products count toward neither total and print with an empty quantity.
				if (product.ProductType != ProductType.Discount)
				{
					// with a unit, quantities add up per unit name, and totalQtyNoUoM adds Qty
					// times Conversion in base units; 2 units of conversion 12 add 24.
					if (line.OrderDetail.UnitOfMeasure != null)
					{
						string uom = line.OrderDetail.UnitOfMeasure.Name;
						if (!uomMap.ContainsKey(uom))
							uomMap.Add(uom, 0);
						uomMap[uom] += line.Qty;
						totalQtyNoUoM += line.Qty * line.OrderDetail.UnitOfMeasure.Conversion;
					}
					else if (!line.OrderDetail.SkipDetailQty(order))
					{
						// without a unit, a numeric Package gives the unit count. For example, 3
						// of a product with Package "12" add 3 to the total and 36 to totalUnits,
						// while a non-numeric package leaves units untouched.
						int package = 0;
						if (!string.IsNullOrEmpty(product.Package))
							int.TryParse(product.Package, out package);
						totalQtyNoUoM += line.Qty;
						if (package > 0)
							totalUnits += line.Qty * package;
					}
				}

				string name = product.Name;
				if (Config.ConcatUPCToName && !string.IsNullOrEmpty(product.Upc))
					name = product.Name + " " + product.Upc;

				int index = 0;
				foreach (var part in GetOrderDetailsRowsSplitProductName(name))
				{
					if (index == 0)
					{
						// this overwrites the section's factor parameter, so once it applies, this
						// line and every later line of the section print zero amounts.
						if (preOrder && Config.PrintZeroesOnPickSheet)
							factor = 0;

						double amount = GetLineAmount(line, factor, order);
						sectionAmount += amount;

						string qtyText = Math.Round(line.Qty, 2).ToString(CultureInfo.CurrentCulture);
						if (line.OrderDetail.UnitOfMeasure != null)
							qtyText += " " + line.OrderDetail.UnitOfMeasure.Name;
						string priceText = ToString(line.Price * factor);
						string totalText = ToString(amount);
						if (Config.HidePriceInPrintedLine)
							priceText = string.Empty;
						if (Config.HideTotalInPrintedLine)
							totalText = string.Empty;
						if (product.ProductType == ProductType.Discount)
							qtyText = string.Empty;

						// only the first name row carries quantity, total and price; the
						// template's placeholders are {1} name, {2} qty, {3} total and {4} price,
						// in that order.
						rows.Add(GetSectionRowsInOneDocFixedLine(OrderDetailsLines, startIndex, part, qtyText, totalText, priceText));
					}
					else
					{
						// with truncated names, the remaining name rows are dropped after the
						// first.
						if (Config.PrintTruncateNames)
							break;
						rows.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[OrderDetailsLines2], startIndex, part));
					}
					startIndex += font18Separation;
					index++;
				}

				rows.AddRange(GetLotAndWeightRows(ref startIndex, line, order, preOrder));
				rows.AddRange(GetRetailPriceRows(ref startIndex, order, product));
				rows.AddRange(GetUpcForProductInOrder(ref startIndex, order, product));

				// comment rows are prefixed with "C: " and wrapped four characters narrower than
				// the page.
				if (!Config.HidePrintedCommentLine && !string.IsNullOrEmpty(line.OrderDetail.Comments) && line.OrderDetail.Comments.Trim().Length > 0)
				{
					foreach (var comment in GetOrderDetailsSplitComment(line.OrderDetail.Comments))
					{
						rows.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[OrderDetailsLines2], startIndex, "C: " + comment));
						startIndex += font18Separation;
					}
				}
				// this adds a small gap of 10 after every printed line.
				startIndex += 10;
			}

			rows.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[OrderDetailsLineSeparator], startIndex, new string('-', WidthForNormalFont)));
			startIndex += font18Separation;
			rows.AddRange(GetOrderDetailsSectionTotal(ref startIndex, order, uomMap, totalQtyNoUoM, sectionName, totalUnits, sectionAmount));
			return rows;
		}

		// what the line's details come to, each one rounded as the totals are
		protected double GetLineAmount(OrderLine line, int factor, Order order)
		{
			double amount = 0;
			foreach (var detail in line.ParticipatingDetails)
			{
				double qty = detail.Qty;
				// weighed products use product weight times quantity on a presale, and the
				// detail's actual weight otherwise.
				if (detail.Product.SoldByWeight)
					qty = order.AsPresale ? qty * detail.Product.Weight : detail.Weight;
				// each detail is rounded to Config.Round, formatted as currency and parsed back,
				// so it also ends at the culture's currency decimals. For example, 1.239 × 3 =
				// 3.717 becomes 3.72 with a two-decimal currency.
				amount += double.Parse(Math.Round(Convert.ToDecimal(detail.Price * factor * qty), Config.Round).ToString("C"), NumberStyles.Currency);
			}
			return amount;
		}

		// the lots of the line, or the weights of its cases
		protected IEnumerable<string> GetLotAndWeightRows(ref int startIndex, OrderLine line, Order order, bool preOrder)
		{
			var rows = new List<string>();
			string weights = string.Empty;
			// when lot printing is on for either kind, lots print only if the setting matches this
			// document (pre-order or order). Lot-less weighed details on a non-presale collect
			// their weights instead.
			if (Config.PrintLotPreOrder || Config.PrintLotOrder)
			{
				foreach (var detail in line.ParticipatingDetails)
				{
					string lot = detail.Lot ?? string.Empty;
					if (!string.IsNullOrEmpty(lot) && detail.LotExpiration != DateTime.MinValue)
						lot += "  Exp: " + detail.LotExpiration.ToShortDateString();
					// for weighed non-presale details the shown quantity is the weight, not the
					// count.
					string qty = detail.Product.SoldByWeight && !order.AsPresale ? detail.Weight.ToString() : detail.Qty.ToString();
					if (!string.IsNullOrEmpty(lot))
					{
						if (preOrder ? Config.PrintLotPreOrder : Config.PrintLotOrder)
						{
							rows.Add(GetSectionRowsInOneDocFixedLotLine(OrderDetailsLinesLotQty, startIndex, lot, qty));
							startIndex += font18Separation;
						}
					}
					else if (detail.Product.SoldByWeight && !order.AsPresale)
						weights += detail.Weight + " ";
				}
			}
			else if (!order.AsPresale)
			{
				// without lot printing, weighed details that have a lot are summarised on one row,
				// skipping zero weights. Three cases weighing 10.5, 0 and 11 print "Cases: 3
				// Weight: 10.5, 11".
				var cases = line.ParticipatingDetails.Where(x => !string.IsNullOrEmpty(x.Lot) && x.Product.SoldByWeight).ToList();
				if (cases.Count > 0)
				{
					string text = "Weight: " + string.Join(", ", cases.Where(x => x.Weight != 0).Select(x => x.Weight.ToString()));
					rows.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[OrderDetailsWeights], startIndex, "Cases: " + cases.Count + " " + text));
					startIndex += font18Separation;
				}
			}

			if (!string.IsNullOrEmpty(weights))
			{
				// collected weights are wrapped like product names. The count row that follows
				// counts all details of the line, not only the weighed ones.
				foreach (var part in GetOrderDetailsRowsSplitProductName(weights))
				{
					rows.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[OrderDetailsWeights], startIndex, part));
					startIndex += font18Separation;
				}
				rows.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[OrderDetailsWeightsCount], startIndex, line.ParticipatingDetails.Count));
				startIndex += font18Separation;
			}
			return rows;
		}

		// a client of ticket type 4 gets the product's retail price under the line
		protected IEnumerable<string> GetRetailPriceRows(ref int startIndex, Order order, Product product)
		{
			var rows = new List<string>();
			if (order.Client.ExtraProperties == null || product.ExtraProperties == null)
				return rows;
			// the tickettype key matches in any case, but its value must be exactly "4". The
			// "retail" product key is case-sensitive and is parsed with the invariant culture.
			if (order.Client.ExtraProperties.FirstOrDefault(x => x.Item1.ToLowerInvariant() == "tickettype" && x.Item2 == "4") == null)
				return rows;
			var retail = product.ExtraProperties.FirstOrDefault(x => x.Item1 == "retail");
			if (retail != null)
			{
				// 34 spaces push the retail price under the price column.
				string text = new string(' ', 34) + ToString(Convert.ToDouble(retail.Item2, CultureInfo.InvariantCulture));
				rows.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[OrderDetailsLinesRetailPrice], startIndex, text));
				startIndex += font18Separation;
			}
			return rows;
		}

		public virtual IEnumerable<string> GetUpcForProductInOrder(ref int startY, Order order, Product prod)
		{
			var rows = new List<string>();
			// half a normal row, 12 with the spacing of 25, is added for every line, even when no
			// UPC is printed.
			startY += font18Separation / 2;
			if (!string.IsNullOrEmpty(prod.Upc) && prod.Upc.Trim().Length > 0 && Config.PrintUPC)
			{
				bool show = true;
				// a hidden showupc property of "0" hides the UPC, and any other value shows it.
				if (!string.IsNullOrEmpty(order.Client.NonvisibleExtraPropertiesAsString))
				{
					var showUpc = order.Client.NonVisibleExtraProperties.FirstOrDefault(x => x.Item1.ToLowerInvariant() == "showupc");
					show = showUpc == null || showUpc.Item2 != "0";
				}
				if (show)
				{
					if (Config.PrintUpcAsText)
						rows.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[OrderDetailsLinesUpcText], startY, prod.Upc));
					else
						rows.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[Config.UseUpc128 ? Upc128 : OrderDetailsLinesUpcBarcode], startY, prod.Upc));
					// a printed UPC, as text or barcode, takes 86 dots of height.
					startY += 86;
				}
			}
			return rows;
		}

		protected virtual List<string> GetOrderDetailsSectionTotal(ref int startIndex, Order order, Dictionary<string, float> uomMap, float totalQtyNoUoM, string sectionName, float totalUnits, double balance)
		{
			var rows = new List<string>();
			// this adds to the caller's map. With units present, the per-unit rows are followed by
			// "Units:" with the converted total; CS 2 (conversion 12) and EA 5 give 29.
			if (uomMap.Count > 0)
				uomMap.Add("Units:", totalQtyNoUoM);
			else
			{
				uomMap.Add("Totals:", totalQtyNoUoM);
				// without units, "Totals:" shows the count, and a "Units:" row from Package is
				// added only in the sales section and only when it differs.
				if (totalUnits != totalQtyNoUoM && sectionName == "SALES SECTION")
					uomMap.Add("Units:", totalUnits);
			}

			// the map is completed even when the rows are hidden, but nothing is printed then.
			if (Config.HideSubTotalOrder || HideTotal(order.Client))
				return rows;

			string balanceText = ToString(balance);
			foreach (var key in uomMap.Keys.ToList())
			{
				rows.Add(GetOrderDetailsSectionTotalFixedLine(OrderDetailsTotals, startIndex, string.Empty, key, Math.Round(uomMap[key], Config.Round).ToString(CultureInfo.CurrentCulture), balanceText));
				startIndex += font18Separation;
				// the amount goes on the first only
				balanceText = string.Empty;
			}
			return rows;
		}

		// a client with HIDETOTAL gets its documents without totals
		protected bool HideTotal(Client client)
		{
			// the key must be exactly "HIDETOTAL"; its value is ignored.
			return client.ExtraProperties != null && client.ExtraProperties.Any(x => x.Item1 == "HIDETOTAL");
		}

		protected virtual IEnumerable<string> GetTotalsRowsInOneDoc(ref int startY, Client client, Dictionary<string, OrderLine> sales, Dictionary<string, OrderLine> credit, Dictionary<string, OrderLine> returns, InvoicePayment payment, Order order)
		{
			if (Config.UseAllowanceForOrder(order))
				return GetTotalsRowsInOneDocAllowance(ref startY, client, sales, credit, returns, payment, order);

			var rows = new List<string>();
			// credit and returns come back as positive sums and are negated here. With prices
			// hidden, all section totals are zero, while discount and tax still come from the
			// order.
			int factor = PrintPrice(client) ? 1 : 0;
			double salesQty, creditQty, returnsQty;
			double salesTotal = SectionTotal(sales, factor, order, out salesQty);
			double creditTotal = -SectionTotal(credit, factor, order, out creditQty);
			double returnsTotal = -SectionTotal(returns, factor, order, out returnsQty);

			double paid = 0;
			if (payment != null)
				paid = DataAccess.SplitPayment(payment).Where(x => x.UniqueId == order.UniqueId).Sum(x => x.Amount);

			if (!Config.HideTotalOrder && !HideTotal(client))
			{
				if (Config.PrintNetQty)
					AddTotalRow(ref startY, rows, OrderTotalsNetQty, (salesQty - creditQty - returnsQty).ToString());
				// a sales row appears only for a positive amount, and credit and return rows only
				// when non-zero; the net row always prints.
				if (salesTotal > 0)
					AddTotalRow(ref startY, rows, OrderTotalsSales, ToString(salesTotal));
				if (creditTotal != 0)
					AddTotalRow(ref startY, rows, OrderTotalsCredits, ToString(creditTotal));
				if (returnsTotal != 0)
					AddTotalRow(ref startY, rows, OrderTotalsReturns, ToString(returnsTotal));
				AddTotalRow(ref startY, rows, OrderTotalsNetAmount, ToString(Math.Round(salesTotal + creditTotal + returnsTotal, Config.Round)));

				double discount = order.CalculateDiscount();
				// the discount shows as a positive number but is subtracted as computed.
				if (client.UseDiscount || client.UseDiscountPerLine)
					AddTotalRow(ref startY, rows, OrderTotalsDiscount, ToString(Math.Abs(discount)));

				double tax = order.CalculateTax();
				string taxLabel = Config.PrintTaxLabel.PadLeft(16);
				string taxText = ToString(tax);
				rows.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[OrderTotalsTax], startY, taxLabel, taxText.PadLeft(14)));
				startY += specialFontSize;

				// due is net minus discount plus tax. For example, sales 100, credit -10, returns
				// 0, discount 5 and tax 6.80 give 91.80.
				double total = salesTotal + creditTotal + returnsTotal - discount + tax;
				AddTotalRow(ref startY, rows, OrderTotalsTotalDue, ToString(Math.Round(total, Config.Round)));

				// payment and balance rows print only for Order type; the balance is due minus the
				// paid splits.
				if (order.OrderType == OrderType.Order && !Config.RemovePayBalFomInvoice)
				{
					AddTotalRow(ref startY, rows, OrderTotalsTotalPayment, ToString(Math.Round(paid, Config.Round)));
					AddTotalRow(ref startY, rows, OrderTotalsCurrentBalance, ToString(Math.Round(total - paid, Config.Round)));
				}
				if (Config.PrintClientTotalOpenBalance)
					AddTotalRow(ref startY, rows, OrderTotalsClientCurrentBalance, ToString(Math.Round(client.CurrentBalance(), Config.Round)));
				if (!string.IsNullOrEmpty(order.DiscountComment))
				{
					rows.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[OrderTotalsDiscountComment], startY, order.DiscountComment));
					startY += font18Separation;
				}
			}

			// comments print even when totals are hidden.
			rows.AddRange(GetCommentRows(ref startY, payment, order));
			return rows;
		}

		// what a section comes to, with its quantity
		double SectionTotal(Dictionary<string, OrderLine> section, int factor, Order order, out double qty)
		{
			double total = 0;
			qty = 0;
			// quantities and amounts come from every participating detail, weighed as in
			// GetLineAmount, with each detail rounded and currency-normalised on its own before
			// summing.
			foreach (var detail in section.Values.SelectMany(x => x.ParticipatingDetails))
			{
				double detailQty = detail.Qty;
				if (detail.Product.SoldByWeight)
					detailQty = order.AsPresale ? detailQty * detail.Product.Weight : detail.Weight;
				qty += detailQty;
				total += double.Parse(Math.Round(detail.Price * factor * detailQty, Config.Round).ToString("C"), NumberStyles.Currency);
			}
			return total;
		}

		void AddTotalRow(ref int startY, List<string> rows, string template, string value)
		{
			// the value is right-aligned to 14 characters, and the row advances by the big-font
			// spacing.
			rows.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[template], startY, value.PadLeft(14)));
			startY += specialFontSize;
		}

		// the copy label, the order's comments and the payment's
		protected IEnumerable<string> GetCommentRows(ref int startY, InvoicePayment payment, Order order)
		{
			var rows = new List<string>();
			if (Config.PrintCopy)
			{
				// the label is read before PrintOrder increments PrintedCopies.
				rows.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[OrderPreorderLabel], startY, GetOrderPreorderLabel(order)));
				startY += specialFontSize;
			}

			if (!string.IsNullOrEmpty(order.Comments) && !Config.HideInvoiceComment)
			{
				// the order comment starts after a blank normal row; its first row uses
				// OrderComment and the rest use OrderComment2.
				startY += font18Separation;
				var comments = GetOrderSplitComment(order.Comments);
				for (int i = 0; i < comments.Count; i++)
				{
					rows.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[i == 0 ? OrderComment : OrderComment2], startY, comments[i]));
					startY += font18Separation;
				}
			}

			if (payment != null)
			{
				// the first row has the title
				string template = PaymentComment;
				foreach (var paymentComment in payment.GetPaymentComment())
				{
					foreach (var comment in GetOrderPaymentSplitComment(paymentComment))
					{
						rows.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[template], startY, comment));
						startY += font18Separation;
						template = PaymentComment1;
					}
				}
			}
			return rows;
		}

		protected virtual IEnumerable<string> GetFooterRowsInOneDoc(ref int startY, bool asPreOrder, Order order)
		{
			var rows = new List<string>();
			if (!string.IsNullOrEmpty(order.SignatureName))
			{
				// a blank normal row separates the signature name from what comes before it.
				startY += font18Separation;
				rows.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[OrderSignatureName], startY, order.SignatureName));
				startY += font18Separation;
			}
			return rows;
		}

		#endregion

		#region allowance

		// the lines with the allowance the client gets on each unit
		protected virtual IEnumerable<string> GetDetailsRowsInOneDocForAllowance(ref int startY, bool preOrder, Dictionary<string, OrderLine> sales, Dictionary<string, OrderLine> credit, Dictionary<string, OrderLine> returns, Order order)
		{
			// the allowance header replaces the normal header, and no hide-price or hide-total
			// handling applies here.
			var rows = new List<string>();
			rows.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[OrderDetailsHeaderAllowance], startY));
			startY += font18Separation;
			rows.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[OrderDetailsLineSeparator], startY, new string('-', WidthForNormalFont)));
			startY += font18Separation;

			// the array index maps to the section code through s - 1: sales -1, credit 0, returns
			// 1.
			var sections = new[] { sales, credit, returns };
			for (int s = 0; s < sections.Length; s++)
			{
				if (sections[s].Count == 0)
					continue;
				rows.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[OrderDetailsHeaderSectionName], startY, GetOrderDetailSectionHeader(s - 1)));
				startY += font18Separation;
				double sectionAmount = 0;
				float sectionQty = 0;
				foreach (var line in SortedLines(order, sections[s]).Where(x => x.Qty != 0))
				{
					double allowance = line.OrderDetail.Allowance;
					// no sign factor is applied, so credit and return lines show positive amounts.
					// For example, price 10, allowance 1.5 and qty 4 give (10 − 1.5) × 4 = 34.
					double amount = Math.Round((line.Price - allowance) * line.Qty, Config.Round);
					sectionAmount += amount;
					sectionQty += line.Qty;
					// SplitProductName always returns at least one row, even for an empty name, so
					// names[0] always exists.
					var names = GetOrderDetailsRowsSplitProductName(line.Product.Name);
					rows.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[OrderDetailsLinesAllowance], startY, names[0],
						Math.Round(line.Qty, 2).ToString(CultureInfo.CurrentCulture), ToString(line.Price), ToString(allowance), ToString(amount)));
					startY += font18Separation;
					foreach (var name in names.Skip(1))
					{
						rows.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[OrderDetailsLines2], startY, name));
						startY += font18Separation;
					}
					rows.AddRange(GetLotAndWeightRows(ref startY, line, order, preOrder));
				}
				rows.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[OrderDetailsLineSeparator], startY, new string('-', WidthForNormalFont)));
				startY += font18Separation;
				rows.Add(GetOrderDetailsSectionTotalFixedLine(OrderDetailsTotals, startY, string.Empty, "Totals:", sectionQty.ToString(CultureInfo.CurrentCulture), ToString(sectionAmount)));
				startY += specialFontSize;
			}
			return rows;
		}

		protected virtual IEnumerable<string> GetTotalsRowsInOneDocAllowance(ref int startY, Client client, Dictionary<string, OrderLine> sales, Dictionary<string, OrderLine> credit, Dictionary<string, OrderLine> returns, InvoicePayment payment, Order order)
		{
			var rows = new List<string>();
			double gross = 0;
			double allowance = 0;
			// every detail counts here, with Sign setting its direction. For example, a sale of 5
			// at 2.00 with allowance 0.25, plus one return with Sign -1, gives gross 8 and
			// allowance 1.00.
			foreach (var detail in order.Details)
			{
				gross += detail.Sign * Math.Round(detail.Price * detail.Qty, Config.Round);
				allowance += detail.Sign * Math.Round(detail.Allowance * detail.Qty, Config.Round);
			}

			if (!Config.HideTotalOrder && !HideTotal(client))
			{
				AddTotalRow(ref startY, rows, OrderTotalsSales, ToString(gross));
				AddTotalRow(ref startY, rows, OrderTotalsAllowance, ToString(allowance));
				AddTotalRow(ref startY, rows, OrderTotalsNetAmount, ToString(gross - allowance));
				double tax = order.CalculateTax();
				rows.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[OrderTotalsTax], startY, Config.PrintTaxLabel.PadLeft(16), ToString(tax).PadLeft(14)));
				startY += specialFontSize;
				AddTotalRow(ref startY, rows, OrderTotalsTotalDue, ToString(Math.Round(gross - allowance + tax, Config.Round)));
			}

			rows.AddRange(GetCommentRows(ref startY, payment, order));
			return rows;
		}

		#endregion

		#region helpers

		/// <summary>
		/// argument order matters: the template takes y, name, qty, total, price.
		/// </summary>
		protected string GetSectionRowsInOneDocFixedLine(string template, int pos, string name, string qty, string total, string price)
		{
			return string.Format(CultureInfo.InvariantCulture, linesTemplates[template], pos, name, qty, total, price);
		}

		protected string GetSectionRowsInOneDocFixedLotLine(string template, int pos, string lot, string qty)
		{
			return string.Format(CultureInfo.InvariantCulture, linesTemplates[template], pos, lot, qty);
		}

		protected string GetOrderDetailsSectionTotalFixedLine(string template, int pos, string title, string key, string qty, string balance)
		{
			return string.Format(CultureInfo.InvariantCulture, linesTemplates[template], pos, title, key, qty, balance);
		}

		/// <summary>
		/// this moves startY by space times times; rows is not changed.
		/// </summary>
		protected void AddExtraSpace(ref int startY, List<string> rows, int space, int times = 1)
		{
			startY += space * times;
		}

		protected string ToString(double value)
		{
			// the currency symbol, decimals and negative pattern come from the current culture.
			return value.ToString("C", CultureInfo.CurrentCulture);
		}

		// the column of a line template whose title holds the word, taken out of it
		static void RemoveColumn(ref string template, string word)
		{
			// the template is split at every "^FO" marker; each piece after the first that
			// contains the word (case-sensitive) is dropped. For example, "A^FO1,PRICE^FO2,QTY"
			// becomes "A^FO2,QTY".
			var fields = template.Split(new[] { "^FO" }, StringSplitOptions.None);
			template = fields[0] + string.Concat(fields.Skip(1).Where(x => !x.Contains(word)).Select(x => "^FO" + x));
		}

		protected void HidePriceInOrderPrintedLine(ref string template)
		{
			RemoveColumn(ref template, "PRICE");
		}

		protected void HideTotalInOrderPrintedLine(ref string template)
		{
			RemoveColumn(ref template, "TOTAL");
		}

		protected virtual string GetOrderDocumentName(ref bool asSales, Order order, Client client)
		{
			// a quote, whether by type or by the IsQuote flag, is not a sale, which suppresses the
			// invoice-number row.
			asSales = order.OrderType != OrderType.Quote && !order.IsQuote;
			switch (order.OrderType)
			{
				case OrderType.Quote:
					return "Quote";
				case OrderType.Credit:
					return order.AsPresale ? "Credit Order" : "Credit Invoice";
				case OrderType.Return:
					return order.AsPresale ? "Return Order" : "Return Invoice";
				case OrderType.Bill:
					return "Bill";
				case OrderType.Consignment:
					return "Consignment";
				default:
					// an order of another type flagged as a quote still prints as Quote.
					if (order.IsQuote)
						return "Quote";
					return order.AsPresale ? "Sales Order" : "Invoice";
			}
		}

		protected virtual string GetOrderPreorderLabel(Order order)
		{
			return order.PrintedCopies > 0 ? "COPY" : "ORIGINAL";
		}

		// a text cut into rows at the spaces: the first of firstLength characters, the rest of otherLength
		public static IList<string> SplitProductName(string name, int firstLength, int otherLength)
		{
			var rows = new List<string>();
			string row = string.Empty;
			// empty pieces are dropped, so runs of spaces collapse. A name of null or only spaces
			// yields a single empty row.
			foreach (var word in (name ?? string.Empty).Split(' ').Where(x => x.Length > 0))
			{
				// the limit depends on the rows already finished, so only the first row uses
				// firstLength. Both lengths need to be above zero for the cut below to shorten the
				// word.
				int length = rows.Count == 0 ? firstLength : otherLength;
				string candidate = row.Length == 0 ? word : row + " " + word;
				if (candidate.Length <= length)
				{
					row = candidate;
					continue;
				}
				if (row.Length > 0)
					rows.Add(row);
				row = word;
				// a word longer than the limit is cut hard. "ABCDEFGHIJ" with widths 4 gives
				// "ABCD", "EFGH" and then "IJ", which stays open for the next word.
				while (row.Length > (rows.Count == 0 ? firstLength : otherLength))
				{
					int cut = rows.Count == 0 ? firstLength : otherLength;
					rows.Add(row.Substring(0, cut));
					row = row.Substring(cut);
				}
			}
			// the last open row is always added. "ABC DEFGH IJ" with widths 5 gives "ABC",
			// "DEFGH", "IJ".
			rows.Add(row);
			return rows;
		}

		protected virtual IList<string> GetOrderDetailsRowsSplitProductName(string name)
		{
			// product names get half the normal width per row.
			return SplitProductName(name, WidthForNormalFont / 2, WidthForNormalFont / 2);
		}

		protected virtual IList<string> GetOrderDetailsSplitComment(string comment)
		{
			return SplitProductName(comment, WidthForNormalFont - 4, WidthForNormalFont - 4);
		}

		protected virtual IList<string> GetOrderSplitComment(string comment)
		{
			return SplitProductName(comment, WidthForNormalFont - 10, WidthForNormalFont - 10);
		}

		protected virtual IEnumerable<string> GetOrderPaymentSplitComment(string comment)
		{
			return SplitProductName(comment, WidthForNormalFont - 10, WidthForNormalFont - 10);
		}

		// the client's name in the big font
		protected virtual IEnumerable<string> GetClientNameSplit(string name)
		{
			// the client name is wrapped at half width because it prints in the big font.
			return SplitProductName(name, WidthForNormalFont / 2, WidthForNormalFont / 2);
		}

		protected IList<string> PrintOrdersCreatedReportWithDetailsSplitProductName3(string name)
		{
			// this wraps at the normal width less 6.
			return SplitProductName(name, WidthForNormalFont - 6, WidthForNormalFont - 6);
		}

		// the rows of the address (street | street 2 | city | state | zip)
		protected virtual IEnumerable<string> ClientAddress(Client client, bool shipTo = false)
		{
			string address = shipTo ? client.ShipToAddress : client.BillToAddress;
			if (string.IsNullOrEmpty(address))
				return new string[0];
			// fewer than four pieces are returned as they are, trimmed. Otherwise the result is
			// street, street 2 when present, and "city, state zip" joined from the rest:
			// "A|B|C|D|E" gives "A", "B", "C, D E", and "A||C|D|E" gives "A", "C, D E".
			var parts = address.Split('|').Select(x => x.Trim()).ToArray();
			if (parts.Length < 4)
				return parts;
			string city = parts[2] + ", " + string.Join(" ", parts.Skip(3));
			return parts[1].Length == 0 ? new[] { parts[0], city } : new[] { parts[0], parts[1], city };
		}

		#endregion
	}
}
