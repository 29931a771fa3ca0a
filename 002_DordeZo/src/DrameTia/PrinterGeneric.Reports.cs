/*
 * Builds each report as a list of rows, each made from a template in linesTemplates and filled
 * with a y position and its values. The rows and the final y go to PrintLines. Every builder
 * threads one startY through by ref: GetReportHeaderRows and GetReportTableRows add their rows and
 * advance it, so sections stack down the page in call order. PrintReport is the common path, one
 * header and one table starting at y 80; consignments, transfers and labels assemble their own
 * sections. Quantities are formatted through Qty and money through ToString.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DrameTia
{
	// The other documents: consignments, invoices, statements, loads, transfers, inventory and the end of day
	// reports. Each is a title with the route and the driver, then tables of rows (ReportRow2..ReportRow6, by the
	// number of columns) with their totals.
	public abstract partial class PrinterGeneric
	{
		/// <summary>
		/// Keys into linesTemplates; ReportRow gets the column count appended, so a 4-column table
		/// uses ReportRow4.
		/// </summary>
		public const string ReportTitle = "ReportTitle";
		public const string ReportText = "ReportText";
		public const string ReportRow = "ReportRow";
		public const string LabelClientName = "LabelClientName";
		public const string LabelText = "LabelText";

		// the title, what it is about, the date, the route and the driver
		protected List<string> GetReportHeaderRows(ref int startY, string title, params string[] subtitles)
		{
			var rows = new List<string>();
			rows.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[ReportTitle], startY, title));
			// The title advances by specialFontSize; the other header lines advance by
			// font18Separation.
			startY += specialFontSize;
			// Null or empty subtitles are skipped, so callers can pass null without leaving a
			// blank line.
			foreach (var subtitle in subtitles.Where(x => !string.IsNullOrEmpty(x)))
			{
				rows.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[ReportText], startY, subtitle));
				startY += font18Separation;
			}
			rows.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[StandarPrintDate], startY, DateTime.Now.ToString(Config.OrderDatePrintFormat)));
			startY += font18Separation;
			rows.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[StandarPrintRouteNumber], startY, Config.RouteName));
			startY += font18Separation;
			rows.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[StandarPrintDriverName], startY, Config.VendorName));
			// The double step leaves a blank line before the next section.
			startY += font18Separation * 2;
			return rows;
		}

		// a table: its header, its rows (the first column wraps) and its totals
		protected List<string> GetReportTableRows(ref int startY, string[] header, IEnumerable<string[]> table, string[] totals)
		{
			var rows = new List<string>();
			// The template depends on the header's column count, so each row and the totals are
			// expected to carry that many values.
			string template = linesTemplates[ReportRow + header.Length];
			// The first column gets twice an even share of the width; with 4 columns and
			// WidthForNormalFont 48, it wraps at 48*2/5 = 19 characters.
			int firstWidth = WidthForNormalFont * 2 / (header.Length + 1);

			// startY is prepended as argument 0, so the template's columns take arguments 1
			// onward.
			rows.Add(string.Format(CultureInfo.InvariantCulture, template, new object[] { startY }.Concat(header).ToArray()));
			startY += font18Separation;
			rows.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[OrderDetailsLineSeparator], startY, new string('-', WidthForNormalFont)));
			startY += font18Separation;

			foreach (var row in table)
			{
				// Only the first column wraps: its first piece shares the row with the other
				// columns, and the rest go on lines of their own below.
				var names = SplitProductName(row[0], firstWidth, firstWidth);
				rows.Add(string.Format(CultureInfo.InvariantCulture, template, new object[] { startY, names[0] }.Concat(row.Skip(1)).ToArray()));
				startY += font18Separation;
				foreach (var name in names.Skip(1))
				{
					rows.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[OrderDetailsLines2], startY, name));
					startY += font18Separation;
				}
			}

			rows.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[OrderDetailsLineSeparator], startY, new string('-', WidthForNormalFont)));
			startY += font18Separation;
			// Totals are optional; with null the table ends at the closing separator.
			if (totals != null)
			{
				rows.Add(string.Format(CultureInfo.InvariantCulture, template, new object[] { startY }.Concat(totals).ToArray()));
				startY += specialFontSize;
			}
			return rows;
		}

		/// <summary>
		/// Header, then one table, with startY carried so the table starts under the header;
		/// returns what PrintLines returns.
		/// </summary>
		protected bool PrintReport(string title, string subtitle, string[] header, IEnumerable<string[]> table, string[] totals)
		{
			int startY = 80;
			var rows = GetReportHeaderRows(ref startY, title, subtitle);
			rows.AddRange(GetReportTableRows(ref startY, header, table, totals));
			return PrintLines(rows, startY);
		}

		static string Qty(double qty)
		{
			// Rounds to Config.Round decimals and formats in the device culture; for example,
			// 1.236 with Round 2 prints 1.24 in en-US.
			return Math.Round(qty, Config.Round).ToString(CultureInfo.CurrentCulture);
		}

		static string ReportNumber(int index, int count)
		{
			return string.Format(CultureInfo.InvariantCulture, "Report {0} of {1}", index, count);
		}

		#region consignment

		public virtual bool PrintConsignment(Order order, bool asPreOrder, bool printCounting = true, bool printContract = true, bool allways = false)
		{
			bool asSales = true;
			int startY = 80;
			// The title is the document name plus the printed number (empty when there is none),
			// and the client name is the subtitle.
			var rows = GetReportHeaderRows(ref startY, GetOrderDocumentName(ref asSales, order, order.Client) + " " + (order.PrintedOrderId ?? string.Empty), order.Client.ClientName);
			foreach (var line in ClientAddress(order.Client, true))
			{
				rows.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[ReportText], startY, line));
				startY += font18Separation;
			}
			startY += font18Separation;

			// Details are sorted and turned into consignment rows once, then filtered separately
			// for each table.
			var lines = SortDetails.SortedDetails(order.Details).Select(ConsStruct.GetStructFromDetail).ToList();
			if (printCounting)
			{
				// Lists rows with something sold or an old value, or every row when allways is
				// set. Its money total is the order's whole cost, not a sum of the listed rows.
				var counted = lines.Where(x => allways || x.Sold != 0 || x.OldValue != 0).ToList();
				rows.AddRange(GetReportTableRows(ref startY, new[] { "PRODUCT", "OLD", "COUNT", "SOLD", "TOTAL" },
					counted.Select(x => new[] { x.Product.Name, Qty(x.OldValue), Qty(x.Count), Qty(x.Sold), ToString(x.Sold * x.Price) }),
					new[] { "Totals:", Qty(counted.Sum(x => x.OldValue)), Qty(counted.Sum(x => x.Count)), Qty(counted.Sum(x => x.Sold)), ToString(order.OrderTotalCost()) }));
			}
			if (printContract)
			{
				// Lists rows with a new consignment quantity, or every row when allways is set;
				// the price column of the totals row stays empty.
				var contract = lines.Where(x => allways || x.NewValue != 0).ToList();
				rows.AddRange(GetReportTableRows(ref startY, new[] { "CONSIGNMENT", "QTY", "PRICE" },
					contract.Select(x => new[] { x.Product.Name, Qty(x.NewValue), ToString(x.NewPrice) }),
					new[] { "Totals:", Qty(contract.Sum(x => x.NewValue)), string.Empty }));
			}
			rows.AddRange(GetFooterRowsInOneDoc(ref startY, asPreOrder, order));
			return PrintLines(rows, startY);
		}

		public virtual bool PrintFullConsignment(Order order, bool asPreOrder)
		{
			// Prints both tables with every row, zeros included.
			return PrintConsignment(order, asPreOrder, true, true, true);
		}

		#endregion

		#region invoices and statements

		public virtual bool PrintOpenInvoice(Invoice invoice)
		{
			var client = invoice.Client;
			// The totals row puts the balance in the first column and invoice.Amount, not a sum of
			// the lines, in the last.
			return PrintReport("INVOICE " + invoice.InvoiceNumber, client != null ? client.ClientName : string.Empty,
				new[] { "PRODUCT", "QTY", "PRICE", "TOTAL" },
				invoice.Details.Select(x => new[] { x.Product != null ? x.Product.Name : string.Empty, Qty(x.Quantity), ToString(x.Price), ToString(x.Quantity * x.Price) }),
				new[] { "Balance: " + ToString(invoice.Balance), Qty(invoice.Details.Sum(x => x.Quantity)), string.Empty, ToString(invoice.Amount) });
		}

		public virtual bool PrintClientStatement(Client client)
		{
			// Only this client's open invoices, oldest first.
			var invoices = Invoice.OpenInvoices.Where(x => x.ClientId == client.ClientId).OrderBy(x => x.Date).ToList();
			return PrintReport("STATEMENT", client.ClientName,
				new[] { "INVOICE", "DATE", "DUE", "AMOUNT", "BALANCE" },
				invoices.Select(x => new[] { x.InvoiceNumber, x.Date.ToShortDateString(), x.DueDate.ToShortDateString(), ToString(x.Amount), ToString(x.Balance) }),
				new[] { "Totals:", string.Empty, string.Empty, ToString(invoices.Sum(x => x.Amount)), ToString(invoices.Sum(x => x.Balance)) });
		}

		#endregion

		#region end of day

		public virtual bool PrintOrdersCreatedReport(int index, int count)
		{
			// Voided orders and orders without a client are left out of both the rows and the
			// totals.
			var orders = Order.Orders.Where(x => !x.Voided && x.Client != null).ToList();
			bool asSales = true;
			return PrintReport("ORDERS CREATED", ReportNumber(index, count),
				new[] { "CLIENT", "NUMBER", "TYPE", "AMOUNT" },
				orders.Select(x => new[] { x.Client.ClientName, x.PrintedOrderId ?? string.Empty, GetOrderDocumentName(ref asSales, x, x.Client), ToString(x.OrderTotalCost()) }),
				new[] { "Orders: " + orders.Count, string.Empty, string.Empty, ToString(orders.Sum(x => x.OrderTotalCost())) });
		}

		public virtual bool PrintReceivedPaymentsReport(int index, int count)
		{
			// Flattens payments into one row per component, keeping the payment's client, so a
			// payment split between cash and check prints as two rows.
			var components = InvoicePayment.List.SelectMany(x => x.Components.Select(c => new { x.Client, Component = c })).ToList();
			return PrintReport("RECEIVED PAYMENTS", ReportNumber(index, count),
				new[] { "CLIENT", "METHOD", "REF", "AMOUNT" },
				components.Select(x => new[] { x.Client != null ? x.Client.ClientName : string.Empty, x.Component.PaymentMethod, x.Component.Ref ?? string.Empty, ToString(x.Component.Amount) }),
				new[] { "Payments: " + components.Count, string.Empty, string.Empty, ToString(components.Sum(x => x.Component.Amount)) });
		}

		// what the day's orders sold, by product
		public virtual bool PrintBatteryEndOfDay(int index, int count)
		{
			// Credit details are left out. The rest are grouped by Product, and each detail's
			// amount is taken against its own order; for example, 3 of a product in one order and
			// 2 in another print one row with qty 5.
			var products = Order.Orders.Where(x => !x.Voided).SelectMany(x => x.Details.Where(d => !d.IsCredit).Select(d => new { Detail = d, Order = x }))
				.GroupBy(x => x.Detail.Product).OrderBy(x => x.Key.Name).ToList();
			return PrintReport("PRODUCTS SOLD", ReportNumber(index, count),
				new[] { "PRODUCT", "QTY", "AMOUNT" },
				products.Select(x => new[] { x.Key.Name, Qty(x.Sum(d => d.Detail.Qty)), ToString(x.Sum(d => d.Detail.Amount(d.Order))) }),
				new[] { "Totals:", Qty(products.Sum(x => x.Sum(d => d.Detail.Qty))), ToString(products.Sum(x => x.Sum(d => d.Detail.Amount(d.Order)))) });
		}

		public virtual bool InventorySettlement(int index, int count)
		{
			// Empty rows are dropped. BEG+LOAD adds the beginning, loaded and adjusted quantities,
			// and no totals row is printed.
			var rows = SortDetails.SortedDetails(DataAccess.ExtendedSendTheLeftOverInventory().Where(x => !x.IsEmpty)).ToList();
			return PrintReport("INVENTORY SETTLEMENT", ReportNumber(index, count),
				new[] { "PRODUCT", "BEG+LOAD", "SALES", "END", "O/S" },
				rows.Select(x => new[] { x.Product.Name, Qty(x.BegInv + x.LoadOut + x.Adj), Qty(x.Sales), Qty(x.EndInventory), x.OverShort ?? string.Empty }),
				null);
		}

		public virtual bool InventorySummary(int index, int count)
		{
			// TRANSF is transfers on minus transfers off; for example, 10 on and 4 off prints 6.
			var rows = SortDetails.SortedDetails(DataAccess.ExtendedSendTheLeftOverInventory(false, true).Where(x => !x.IsEmpty)).ToList();
			return PrintReport("INVENTORY SUMMARY", ReportNumber(index, count),
				new[] { "PRODUCT", "BEGIN", "LOAD", "TRANSF", "SALES", "END" },
				rows.Select(x => new[] { x.Product.Name, Qty(x.BegInv), Qty(x.LoadOut + x.Adj), Qty(x.TransferOn - x.TransferOff), Qty(x.Sales), Qty(x.EndInventory) }),
				new[] { "Totals:", Qty(rows.Sum(x => x.BegInv)), Qty(rows.Sum(x => x.LoadOut + x.Adj)), Qty(rows.Sum(x => x.TransferOn - x.TransferOff)), Qty(rows.Sum(x => x.Sales)), Qty(rows.Sum(x => x.EndInventory)) });
		}

		// what the clients didn't take of their deliveries
		public virtual bool PrintRefusalReport(int index, int count)
		{
			// Only details flagged LoadingError are listed, with the ordered quantity beside the
			// quantity taken.
			var refused = Order.Orders.Where(x => !x.Voided && x.Client != null).SelectMany(x => x.Details.Where(d => d.LoadingError).Select(d => new { x.Client, Detail = d })).ToList();
			return PrintReport("REFUSED ITEMS", ReportNumber(index, count),
				new[] { "CLIENT / PRODUCT", "ORDERED", "TAKEN" },
				refused.Select(x => new[] { x.Client.ClientName + " / " + x.Detail.Product.Name, Qty(x.Detail.Ordered), Qty(x.Detail.Qty) }),
				null);
		}

		#endregion

		#region inventory

		public virtual bool PrintInventoryProd(List<InventoryProd> products)
		{
			return PrintReport("INVENTORY", null, new[] { "PRODUCT", "LOTS", "QTY" },
				products.Select(x => new[] { x.Product.Name, x.Lots ?? string.Empty, Qty(x.Qty) }),
				new[] { "Totals:", string.Empty, Qty(products.Sum(x => x.Qty)) });
		}

		public virtual bool PrintAcceptLoad(List<InventoryLine> lines, string printedId, bool final)
		{
			return PrintReport("ACCEPT LOAD", "Load: " + printedId + (final ? string.Empty : " (not accepted yet)"),
				new[] { "PRODUCT", "UOM", "ORDERED", "ACCEPTED" },
				lines.Select(x => new[] { x.Product.Name, x.UoM != null ? x.UoM.Name : string.Empty, Qty(x.Starting), Qty(x.Real) }),
				new[] { "Totals:", string.Empty, Qty(lines.Sum(x => x.Starting)), Qty(lines.Sum(x => x.Real)) });
		}

		public virtual bool PrintOrderLoad(bool final)
		{
			// The rows come from ParLevel.List.
			var lines = ParLevel.List;
			return PrintReport("LOAD ORDER", final ? null : "(not sent yet)", new[] { "PRODUCT", "QTY" },
				lines.Select(x => new[] { x.Product.Name, Qty(x.Qty) }),
				new[] { "Totals:", Qty(lines.Sum(x => x.Qty)) });
		}

		public virtual bool PrintAddInventory(IEnumerable<InventoryLine> lines, bool final)
		{
			var list = lines.ToList();
			return PrintReport("ADD INVENTORY", final ? null : "(not accepted yet)", new[] { "PRODUCT", "REQUESTED", "RECEIVED" },
				list.Select(x => new[] { x.Product.Name, Qty(x.Starting), Qty(x.Real) }),
				new[] { "Totals:", Qty(list.Sum(x => x.Starting)), Qty(list.Sum(x => x.Real)) });
		}

		public virtual bool PrintTransferOnOff(IEnumerable<InventoryLine> lines, bool isOn, bool final, string comment)
		{
			var list = lines.ToList();
			int startY = 80;
			// A final transfer passes null as the subtitle, which leaves just the title.
			var rows = GetReportHeaderRows(ref startY, isOn ? "TRANSFER ON" : "TRANSFER OFF", final ? null : "(not sent yet)");
			rows.AddRange(GetReportTableRows(ref startY, new[] { "PRODUCT", "UOM", "QTY" },
				list.Select(x => new[] { x.Product.Name, x.UoM != null ? x.UoM.Name : string.Empty, Qty(x.Real) }),
				new[] { "Totals:", string.Empty, Qty(list.Sum(x => x.Real)) }));
			// A non-empty comment is split by GetOrderSplitComment and printed under the table,
			// one row per piece.
			if (!string.IsNullOrEmpty(comment))
			{
				foreach (var line in GetOrderSplitComment(comment))
				{
					rows.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[OrderComment2], startY, line));
					startY += font18Separation;
				}
			}
			return PrintLines(rows, startY);
		}

		#endregion

		// a label for each order: who it goes to, where, its number and its items
		public virtual bool PrintLabels(List<Order> orders)
		{
			// Each order gets its own PrintLines call starting at y 40; the first failure stops
			// the rest and returns false.
			foreach (var order in orders)
			{
				int startY = 40;
				var rows = new List<string>();
				foreach (var name in GetClientNameSplit(order.Client.ClientName))
				{
					rows.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[LabelClientName], startY, name));
					startY += specialFontSize;
				}
				// Address lines, the order number and the item count (the sum of detail
				// quantities) use the LabelText template.
				foreach (var line in ClientAddress(order.Client, true).Concat(new[] { "Order: " + order.PrintedOrderId, "Items: " + Qty(order.Details.Sum(x => x.Qty)) }))
				{
					rows.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[LabelText], startY, line));
					startY += font18Separation;
				}
				if (!PrintLines(rows, startY))
					return false;
			}
			return true;
		}
	}
}
