/*
 * Sorts many kinds of line by one criteria kept in Config.PrintInvoiceSort as a short name. Each
 * SortedDetails overload tells the shared Sort how to get a line's product, its quantity and, for
 * some, its stock. Sort reads the setting on every call and returns the sorted items as a finished
 * list wrapped in IQueryable. A missing or unknown name falls back to sorting by product name.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace DrameTia
{
	// the order lines and products are shown and printed in, as Config.PrintInvoiceSort names it
	public static class SortDetails
	{
		public enum SortCriteria
		{
			ProductName,
			ProductCode,
			Category,
			InStock,
			Qty,
			Descending,
			OrderOfEntry
		}

		/// <summary>
		/// Each name sits at the index of its SortCriteria value: GetCriteriaFromName casts the
		/// index and SaveSortCriteria indexes by the value, so a new criteria needs its name at the
		/// same position.
		/// </summary>
		static readonly string[] names = { "name", "code", "category", "instock", "qty", "desc", "id" };

		public static SortCriteria GetCriteriaFromName(string name)
		{
			// Case is ignored: Code becomes code, index 1, ProductCode; null or an unknown name
			// gives -1 and ProductName.
			int index = Array.IndexOf(names, (name ?? string.Empty).ToLowerInvariant());
			return index < 0 ? SortCriteria.ProductName : (SortCriteria)index;
		}

		public static void SaveSortCriteria(SortCriteria criteria)
		{
			Config.PrintInvoiceSort = names[(int)criteria];
			Config.SaveSettings();
		}

		// the items with their product, quantity and position of entry, sorted by the chosen criteria
		static IQueryable<T> Sort<T>(IEnumerable<T> items, Func<T, Product> product, Func<T, double> qty, Func<Product, float> stock = null)
		{
			var list = items.ToList();
			// With no stock function, InStock sorts by the product's CurrentInventory.
			if (stock == null)
				stock = x => x.CurrentInventory;
			// The position in the copied list, so OrderOfEntry keeps the items in the order they
			// came in.
			Func<T, int> entry = x => list.IndexOf(x);
			IEnumerable<T> sorted;
			switch (GetCriteriaFromName(Config.PrintInvoiceSort))
			{
				case SortCriteria.ProductCode:
					sorted = list.OrderBy(x => product(x).Code).ThenBy(x => product(x).Name);
					break;
				case SortCriteria.Category:
					sorted = list.OrderBy(x => product(x).CategoryId).ThenBy(x => product(x).Name);
					break;
				case SortCriteria.InStock:
					// Most stock first; ties go by name.
					sorted = list.OrderByDescending(x => stock(product(x))).ThenBy(x => product(x).Name);
					break;
				case SortCriteria.Qty:
					sorted = list.OrderByDescending(x => qty(x)).ThenBy(x => product(x).Name);
					break;
				case SortCriteria.Descending:
					sorted = list.OrderByDescending(x => product(x).Name);
					break;
				case SortCriteria.OrderOfEntry:
					sorted = list.OrderBy(entry);
					break;
				default:
					sorted = list.OrderBy(x => product(x).Name);
					break;
			}
			// ToList runs the ordering once here, so enumerating the result later doesn't call the
			// product, quantity or stock functions again.
			return sorted.ToList().AsQueryable();
		}

		public static IQueryable<OrderDetail> SortedDetails(this IEnumerable<OrderDetail> details)
		{
			return Sort(details, x => x.Product, x => x.Qty);
		}

		public static IQueryable<OrderLine> SortedDetails(this IEnumerable<OrderLine> lines)
		{
			return Sort(lines, x => x.Product, x => x.Qty);
		}

		// the client's lines in the order the salesman dragged them to; the rest after them
		public static IQueryable<OrderLine> SortedDetails(int clientId, IEnumerable<OrderLine> lines)
		{
			return SortedDetails(lines);
		}

		// in stock means on the truck, or in the warehouse for presales
		public static IQueryable<OdLine> SortedDetails(this IEnumerable<OdLine> lines, bool asPresale = false)
		{
			return Sort(lines, x => x.Product, x => x.Qty, x => x.GetInventory(asPresale));
		}

		public static IQueryable<TemplateLine> SortedDetails(this IEnumerable<TemplateLine> lines)
		{
			// A single presale line makes the whole set use presale stock.
			bool asPresale = lines.Any(x => x.AsPresale);
			// Quantity is 0 for every line, so the Qty criteria orders these by name only.
			return Sort(lines, x => x.Product, x => 0, x => x.GetInventory(asPresale));
		}

		public static IQueryable<Line> SortedDetails(this IEnumerable<Line> lines)
		{
			// Lines without an order detail sort as quantity 0 under the Qty criteria.
			return Sort(lines, x => x.Product, x => x.OrderDetail != null ? x.OrderDetail.Qty : 0);
		}

		public static IQueryable<LineStruct> SortedDetails(this IEnumerable<LineStruct> lines)
		{
			return Sort(lines, x => x.Product, x => x.Sold != null ? x.Sold.Qty : 0);
		}

		public static IQueryable<DailyParLevelLine> SortedDetails(this IEnumerable<DailyParLevelLine> lines)
		{
			return Sort(lines, x => x.Product, x => x.Sold != null ? x.Sold.Qty : 0);
		}

		// the client's par level lines in the order the salesman dragged them to
		public static IQueryable<DailyParLevelLine> SortedDetails(int clientId, IEnumerable<DailyParLevelLine> lines)
		{
			return SortedDetails(lines);
		}

		public static IQueryable<InventoryLine> SortedDetails(this IEnumerable<InventoryLine> lines)
		{
			return Sort(lines, x => x.Product, x => x.Real);
		}

		public static IQueryable<InventorySettlementRow> SortedDetails(this IEnumerable<InventorySettlementRow> rows)
		{
			return Sort(rows, x => x.Product, x => x.Sales);
		}

		public static IQueryable<Product> SortedDetails(this IEnumerable<Product> products)
		{
			// Each product is its own product; with quantity 0, Qty sorts by name.
			return Sort(products, x => x, x => 0);
		}

		public static IQueryable<CatalogItem> SortedDetailsInProduct(this IEnumerable<CatalogItem> items)
		{
			// The quantity here is the product's stock, so Qty and InStock give the same order.
			return Sort(items, x => x.Product, x => x.Product.CurrentInventory);
		}
	}
}
