/*
 * Keeps every invoice line in the static Details list and answers a client's purchase history from
 * it. ClientHistory filters the lines by client, drops InvoiceType 3 lines when onlySales is true,
 * and groups them by product. The three public history methods walk these groups and skip products
 * that Product.Find(id, true) doesn't return. They shape each group either as a LastTwoDetails or
 * as a newest-first list.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace DrameTia
{
	// a line of an invoice the client was sold before: the sales history
	public class InvoiceDetail
	{
		public static List<InvoiceDetail> Details = new List<InvoiceDetail>();

		public int InvoiceId { get; set; }
		public int InvoiceType { get; set; }
		public int ClientId { get; set; }
		public int ProductId { get; set; }
		public double Quantity { get; set; }
		public double Price { get; set; }
		public int UnitOfMeasureId { get; set; }
		public DateTime Date { get; set; }
		public string Comments { get; set; }

		public Product Product
		{
			get { return Product.Find(ProductId, true); }
		}

		public static void Add(InvoiceDetail detail)
		{
			Details.Add(detail);
		}

		public static IEnumerable<InvoiceDetail> ClientProduct(int clientId, int productId)
		{
			// The query is lazy, so the filter runs again on each enumeration and returns the
			// lines newest first.
			return Details.Where(x => x.ClientId == clientId && x.ProductId == productId).OrderByDescending(x => x.Date);
		}

		static IEnumerable<IGrouping<int, InvoiceDetail>> ClientHistory(int clientId, bool onlySales)
		{
			// Each group holds at least one line, which LastTwoDetails.FromHistory needs before it
			// reads sorted[0].
			return Details.Where(x => x.ClientId == clientId && (!onlySales || x.InvoiceType != 3)).GroupBy(x => x.ProductId);
		}

		// per product the client bought: the last and the one before, and how much a week
		public static List<LastTwoDetails> ClientOrderedItemsEx(int clientId, bool onlySales = true)
		{
			var result = new List<LastTwoDetails>();
			foreach (var group in ClientHistory(clientId, onlySales))
			{
				if (Product.Find(group.Key, true) == null)
					continue;
				result.Add(LastTwoDetails.FromHistory(group));
			}
			return result;
		}

		/// <summary>
		/// excludedProducts must not be null. Group keys are distinct, so Add never meets a
		/// duplicate key.
		/// </summary>
		public static Dictionary<int, LastTwoDetails> ClientOrderedItemsExDictionary(int clientId, bool onlySales, List<int> excludedProducts)
		{
			var result = new Dictionary<int, LastTwoDetails>();
			foreach (var group in ClientHistory(clientId, onlySales))
			{
				if (excludedProducts.Contains(group.Key) || Product.Find(group.Key, true) == null)
					continue;
				result.Add(group.Key, LastTwoDetails.FromHistory(group));
			}
			return result;
		}

		public static Dictionary<Product, List<InvoiceDetail>> GetProductHistoryDictionary(Client client, bool onlySales)
		{
			var result = new Dictionary<Product, List<InvoiceDetail>>();
			// client must not be null, since its ClientId is read at once.
			foreach (var group in ClientHistory(client.ClientId, onlySales))
			{
				var product = Product.Find(group.Key, true);
				if (product != null)
					result.Add(product, group.OrderByDescending(x => x.Date).ToList());
			}
			return result;
		}
	}
}
