/*
 * Builds this printer's section rows. FillDictionary adds the retail templates to the base set,
 * and GetSectionRowsInOneDoc writes one row per line with a nonzero quantity under the
 * GetDetailTableHeader header. Each row shows retail price, retail total, price and total, and
 * sums them into a totals row. Every template takes the Y position, and each row adds
 * font18Separation to the ref counter, so the caller continues below the section.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DrameTia
{
	// The 4 inch invoice with the price the client's own customers pay (the client's retail price level) beside
	// the client's price, for each line and for the section.
	public class RetailPricePrinter : ZebraFourInchesPrinter1
	{
		/// <summary>
		/// Keys into linesTemplates, filled by FillDictionary after the base templates.
		/// </summary>
		protected const string RetailPriceTableHeader = "RetailPriceTableHeader";
		protected const string RetailPriceTableLine = "RetailPriceTableLine";
		protected const string RetailPriceTotalsLine = "RetailPriceTotalsLine";
		protected const string OrderHeaderSectionName = "OrderHeaderSectionName";
		protected const string OrderDetailsLineSecondLine = "OrderDetailsLineSecondLine";
		protected const string OrderDetailsLineLot = "OrderDetailsLineLot";
		protected const string OrderDetailsTotal14 = "OrderDetailsTotal14";
		protected const string OrderDetailsLineUPC = "OrderDetailsLineUPC";
		protected const string OrderDetailsLineUPCText = "OrderDetailsLineUPCText";
		protected const string UPC128 = "UPC128";

		protected override void FillDictionary()
		{
			base.FillDictionary();
			linesTemplates.Add(RetailPriceTableHeader, "^FO40,{0}^ADN,18,10^FDPRODUCT^FS^FO300,{0}^ADN,18,10^FDQTY^FS^FO380,{0}^ADN,18,10^FDRETAIL^FS^FO480,{0}^ADN,18,10^FDR.TOTAL^FS^FO590,{0}^ADN,18,10^FDPRICE^FS^FO690,{0}^ADN,18,10^FDTOTAL^FS");
			linesTemplates.Add(RetailPriceTableLine, "^FO40,{0}^ADN,18,10^FD{1}^FS^FO300,{0}^ADN,18,10^FD{2}^FS^FO380,{0}^ADN,18,10^FD{3}^FS^FO480,{0}^ADN,18,10^FD{4}^FS^FO590,{0}^ADN,18,10^FD{5}^FS^FO690,{0}^ADN,18,10^FD{6}^FS");
			// {3} sits in the TOTAL column and {4} in the R.TOTAL column, matching the argument
			// order of the totals row in GetSectionRowsInOneDoc.
			linesTemplates.Add(RetailPriceTotalsLine, "^FO150,{0}^ADN,18,10^FD{1}^FS^FO300,{0}^ADN,18,10^FD{2}^FS^FO480,{0}^ADN,18,10^FD{4}^FS^FO690,{0}^ADN,18,10^FD{3}^FS");
			// Unlike the other templates, the Y position here is {1} and the section name is {0}.
			linesTemplates.Add(OrderHeaderSectionName, "^FO40,{1}^ADN,18,10^FD{0}^FS");
			linesTemplates.Add(OrderDetailsLineSecondLine, "^FO40,{0}^ADN,18,10^FD{1}^FS");
			linesTemplates.Add(OrderDetailsLineLot, "^FO40,{0}^ADN,18,10^FD{1}^FS");
			linesTemplates.Add(OrderDetailsTotal14, "^FO40,{0}^ADN,18,10^FD{1}^FS");
			// ^BUN prints a UPC-A barcode, while UPC128 below uses ^BCN for Code 128.
			linesTemplates.Add(OrderDetailsLineUPC, "^FO40,{0}^BUN,40^FD{1}^FS");
			linesTemplates.Add(OrderDetailsLineUPCText, "^FO40,{0}^ADN,18,10^FD{1}^FS");
			linesTemplates.Add(UPC128, "^FO40,{0}^BCN,40^FD{1}^FS");
		}

		protected override IEnumerable<string> GetDetailTableHeader(ref int startY)
		{
			var rows = new List<string>();
			rows.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[RetailPriceTableHeader], startY));
			// The header takes one row height.
			startY += font18Separation;
			return rows;
		}

		protected IList<string> GetDetailsRowsSplitProductName1(string name)
		{
			// The first piece goes in the PRODUCT column, which ends where QTY starts at 300; the
			// other pieces get rows of their own unless names are truncated.
			return SplitProductName(name, 20, 20);
		}

		// by the level's margin over the client's price, or the level's price of the product
		protected double GetRetailPrice(Order order, OrderDetail detail)
		{
			var level = RetailPriceLevel.Pricelist.FirstOrDefault(x => x.Id == order.Client.RetailPriceLevelId);
			// For example, Percentage 25 and price 7.50 give 7.50 / 75 * 100 = 10.00, so the
			// client pays 75% of retail. A NewPricing level, or a margin of 0 or less, is looked
			// up in the level's own prices, and the result is 0 when there is none.
			if (level != null && level.RetailPriceLevelType != RetailPriceLevelType.NewPricing && level.Percentage > 0)
				return detail.Price / (100 - level.Percentage) * 100;
			var price = RetailProductPrice.Pricelist.FirstOrDefault(x => x.RetailPriceLevelId == order.Client.RetailPriceLevelId && x.ProductId == detail.Product.ProductId);
			return price != null ? price.Price : 0;
		}

		protected override IEnumerable<string> GetSectionRowsInOneDoc(ref int startIndex, IList<OrderLine> lines, string sectionName, int factor, Order order, bool preOrder)
		{
			var rows = new List<string>();
			rows.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[OrderHeaderSectionName], sectionName, startIndex));
			startIndex += font18Separation;

			float totalQty = 0;
			double total = 0;
			double retailTotal = 0;
			foreach (var line in lines.Where(x => x.Qty != 0))
			{
				// With factor 0, every price and amount of a preorder pick sheet prints as 0 while
				// quantities still show; factor stays 0 for the rest of the lines.
				if (preOrder && Config.PrintZeroesOnPickSheet)
					factor = 0;
				double retail = GetRetailPrice(order, line.OrderDetail) * factor;
				// Quantity is taken in base units, e.g. 2 cases of 12 at retail 1.50 give 36.00.
				double retailAmount = retail * line.Qty * (line.UoM != null ? line.UoM.Conversion : 1);
				double amount = GetLineAmount(line, factor, order);
				totalQty += line.Qty;
				total += amount;
				retailTotal += retailAmount;

				var names = GetDetailsRowsSplitProductName1(line.Product.Name);
				// Quantity is rounded to 2 places in the current culture, unlike the money
				// columns.
				rows.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[RetailPriceTableLine], startIndex, names[0], Math.Round(line.Qty, 2).ToString(CultureInfo.CurrentCulture),
					ToString(retail), ToString(retailAmount), ToString(line.Price * factor), Config.HideTotalInPrintedLine ? string.Empty : ToString(amount)));
				startIndex += font18Separation;
				foreach (var name in names.Skip(1))
				{
					// Truncation keeps only the first piece of the name.
					if (Config.PrintTruncateNames)
						break;
					rows.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[OrderDetailsLineSecondLine], startIndex, name));
					startIndex += font18Separation;
				}
				rows.AddRange(GetLotAndWeightRows(ref startIndex, line, order, preOrder));
				rows.AddRange(GetUpcForProductInOrder(ref startIndex, order, line.Product));
			}

			rows.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[OrderDetailsLineSeparator], startIndex, new string('-', WidthForNormalFont)));
			startIndex += font18Separation;
			// The totals row is left out by config or for clients whose totals are hidden.
			if (!Config.HideTotalOrder && !HideTotal(order.Client))
			{
				rows.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[RetailPriceTotalsLine], startIndex, "Totals:", totalQty, ToString(total), ToString(retailTotal)));
				startIndex += font18Separation;
			}
			return rows;
		}
	}
}
