using System;
using System.IO;
using System.Linq;
using System.Globalization;
using System.Collections.Generic;

namespace DrameTia
{
	// the consignment clients are left with after a visit, kept in Config.ConsignmentParFile until it is sent;
	// a row a product: client id, product id, quantity, price, as the server sends the consignment
	public static class ConsignmentValues
	{
		static List<Consignment> values = new List<Consignment>();

		public static void Clear()
		{
			values.Clear();
		}

		public static void LoadFromDetail(Order order)
		{
			foreach (var detail in order.Details)
			{
				var cons = ConsStruct.GetStructFromDetail(detail);
				// the par lines go as the client's par levels (ClientDailyParLevel.Save), not as consignment
				if (cons.FromPar)
					continue;
				var item = values.FirstOrDefault(x => x.Client.ClientId == order.Client.ClientId && x.Product.ProductId == detail.Product.ProductId);
				if (item == null)
				{
					item = new Consignment { Client = order.Client, Product = detail.Product };
					values.Add(item);
				}
				item.Qty = cons.Updated || cons.NewPar ? cons.NewValue : cons.OldValue;
				item.Price = cons.Updated ? cons.NewPrice : cons.Price;
			}

			var c = CultureInfo.InvariantCulture;
			lock (FileOperationsLocker.lockFilesObject)
			{
				File.WriteAllLines(Config.ConsignmentParFile, values.Select(x => string.Join(DataAccess.DataLineSplitter.ToString(),
					x.Client.ClientId.ToString(c), x.Product.ProductId.ToString(c), x.Qty.ToString(c), x.Price.ToString(c))));
			}
		}
	}
}
