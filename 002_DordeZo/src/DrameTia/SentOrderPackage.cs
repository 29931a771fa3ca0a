/*
 * Lists the order files in Config.OrderPath, skipping signature files and zips, sorted by path in
 * descending order. Each package reads its file as an XML DataSet with its schema only once, on
 * first use. PackageOrders and SentOrderDetails then share that DataSet and match lines to orders
 * by the OrderID column.
 */
using System;
using System.IO;
using System.Data;
using System.Linq;
using System.Globalization;
using System.Collections.Generic;

namespace DrameTia
{
	// a file of orders that sending left in the orders folder, kept to be seen or sent again
	public class SentOrderPackage
	{
		/// <summary>
		/// Null until Data first reads the file; after that it is reused for the life of this
		/// object.
		/// </summary>
		DataSet data;

		public string PackagePath { get; set; }

		public static List<SentOrderPackage> Packages()
		{
			if (!Directory.Exists(Config.OrderPath))
				return new List<SentOrderPackage>();

			return Directory.GetFiles(Config.OrderPath)
				.Where(x => x.IndexOf(".signature", StringComparison.Ordinal) < 0 && !x.EndsWith(".zip", StringComparison.Ordinal))
				.OrderByDescending(x => x)
				.Select(x => new SentOrderPackage { PackagePath = x })
				.ToList();
		}

		DataSet Data()
		{
			if (data == null)
			{
				data = new DataSet();
				// Reading under the shared file lock keeps this read from overlapping other file
				// work that takes the same lock.
				lock (FileOperationsLocker.lockFilesObject)
					data.ReadXml(PackagePath, XmlReadMode.ReadSchema);
			}
			return data;
		}

		public IEnumerable<SentOrder> PackageOrders()
		{
			var table = Data().Tables["Order"];
			// A package without an Order table yields no orders instead of failing.
			if (table == null)
				yield break;

			foreach (DataRow row in table.Rows)
			{
				yield return new SentOrder
				{
					OrderId = Convert.ToInt32(row["OrderID"], CultureInfo.InvariantCulture),
					ClientId = Convert.ToInt32(row["ClientID"], CultureInfo.InvariantCulture),
					ClientUniqueId = row["ClientUniqueId"] as string,
					OrderType = (OrderType)Convert.ToInt32(row["OrderType"], CultureInfo.InvariantCulture)
				};
			}
		}

		public IEnumerable<OrderDetail> SentOrderDetails(SentOrder order)
		{
			var table = Data().Tables["OrderDetail"];
			if (table == null)
				yield break;

			foreach (DataRow row in table.Rows)
			{
				// Each order scans every detail row, so reading the details of all orders walks
				// the table once per order.
				if (Convert.ToInt32(row["OrderID"], CultureInfo.InvariantCulture) != order.OrderId)
					continue;

				// No order is passed, so the detail is built on its own and not added to any
				// order.
				var detail = new OrderDetail(Product.Find(Convert.ToInt32(row["ProductID"], CultureInfo.InvariantCulture), true), Convert.ToSingle(row["Qty"], CultureInfo.InvariantCulture), null);
				// A null price reads as 0. IsCredit is true only when the cell holds a bool true,
				// so a missing value reads as false.
				detail.Price = row["Price"] is DBNull ? 0 : Convert.ToDouble(row["Price"], CultureInfo.InvariantCulture);
				detail.IsCredit = row["IsCredit"] is bool && (bool)row["IsCredit"];
				yield return detail;
			}
		}
	}
}
