/*
 * Keeps one load order in static fields and a file, shared by every caller. SaveListFromOrders
 * takes the first Load order in Order.Orders that is neither pending nor voided. It copies that
 * order's header and details into the fields and List, then calls SaveList, which writes the file
 * under FileOperationsLocker.lockFilesObject. LoadList reads the file back into the same fields.
 * When no such order exists, List is emptied but the header fields keep their earlier values, and
 * those are what get saved.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;

namespace DrameTia
{
	// the load the salesman asks the warehouse for, sent at the end of the day
	public class LoadOrder
	{
		public static List<LoadOrderDetail> List = new List<LoadOrderDetail>();
		public static DateTime Date;
		public static string Term;
		public static string Comment;
		public static string UniqueId;
		public static int SalesmanId;

		// Makes the list from the load order taken in the app.
		public static void SaveListFromOrders()
		{
			List.Clear();
			var order = Order.Orders.FirstOrDefault(x => x.OrderType == OrderType.Load && !x.PendingLoad && !x.Voided);
			if (order != null)
			{
				Date = order.ShipDate;
				Term = order.Term;
				Comment = order.Comments;
				UniqueId = order.UniqueId;
				// An order with no salesman (id 0 or less) takes the configured one; for example,
				// SalesmanId 0 with Config.SalesmanId 7 saves 7.
				SalesmanId = order.SalesmanId > 0 ? order.SalesmanId : Config.SalesmanId;
				foreach (var detail in order.Details)
					List.Add(new LoadOrderDetail { Product = detail.Product, Qty = detail.Qty, UoM = detail.UnitOfMeasure });
			}
			SaveList();
		}

		// the file: a first row date, term, unique id, comment, salesman; then product, quantity, unit a row
		public static void SaveList()
		{
			lock (FileOperationsLocker.lockFilesObject)
			{
				var lines = new List<string>();
				// Ticks and numbers use invariant culture so LoadList parses them the same on any
				// locale, and null strings are written as empty.
				lines.Add(string.Join("\u0014", Date.Ticks.ToString(CultureInfo.InvariantCulture), Term ?? "", UniqueId ?? "", Comment ?? "", SalesmanId.ToString(CultureInfo.InvariantCulture)));
				lines.AddRange(List.Select(x => string.Join("\u0014", x.Product.ProductId.ToString(CultureInfo.InvariantCulture), x.Qty.ToString(CultureInfo.InvariantCulture),
					(x.UoM != null ? x.UoM.Id : 0).ToString(CultureInfo.InvariantCulture))));
				File.WriteAllLines(Config.LoadOrderFile, lines);
			}
		}

		public static void LoadList()
		{
			List.Clear();
			// A missing or empty file leaves List empty and the header fields unchanged.
			if (!File.Exists(Config.LoadOrderFile))
				return;

			var lines = File.ReadAllLines(Config.LoadOrderFile);
			if (lines.Length == 0)
				return;

			var head = lines[0].Split('\u0014');
			Date = new DateTime(Convert.ToInt64(head[0], CultureInfo.InvariantCulture));
			Term = head[1];
			UniqueId = head[2];
			Comment = head[3];
			SalesmanId = Convert.ToInt32(head[4], CultureInfo.InvariantCulture);

			foreach (var line in lines.Skip(1))
			{
				var parts = line.Split('\u0014');
				var product = Product.Find(Convert.ToInt32(parts[0], CultureInfo.InvariantCulture), true);
				// A row whose product Product.Find doesn't return is dropped instead of being kept
				// with a null product.
				if (product == null)
					continue;
				int uomId = Convert.ToInt32(parts[2], CultureInfo.InvariantCulture);
				List.Add(new LoadOrderDetail { Product = product, Qty = Convert.ToSingle(parts[1], CultureInfo.InvariantCulture), UoM = UnitOfMeasure.List.FirstOrDefault(x => x.Id == uomId) });
			}
		}
	}
}
