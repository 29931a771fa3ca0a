/*
 * Records one order's figures for a client and product, grouped by prefix: old, dumps, returns,
 * count, sold, invoice and new. Each group has its own quantity and unit, and some also have a
 * price, offer type or detail unique id. All records share the static History list. Product is
 * looked up by ProductId through Product.Find on each read instead of being stored, so it follows
 * the current product list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DrameTia
{
	public class OrderHistory
	{
		public static List<OrderHistory> History = new List<OrderHistory>();

		public int ClientId { get; set; }
		public string ClientUniqueId { get; set; }
		public int ProductId { get; set; }
		public string OrderUniqueId { get; set; }
		public DateTime When { get; set; }
		public string ExtraFields { get; set; }

		public float Old_Qty { get; set; }
		public UnitOfMeasure Old_UoM { get; set; }
		public double Old_Price { get; set; }
		public int Old_OfferType { get; set; }

		public float Dumps_Qty { get; set; }
		public UnitOfMeasure Dumps_UoM { get; set; }
		public double Dumps_Price { get; set; }
		public string Dumps_DetailUniqueId { get; set; }

		public float Returns_Qty { get; set; }
		public UnitOfMeasure Returns_UoM { get; set; }
		public double Returns_Price { get; set; }
		public string Returns_DetailUniqueId { get; set; }

		public float Count_Qty { get; set; }
		public UnitOfMeasure Count_UoM { get; set; }

		public float Sold_Qty { get; set; }
		public UnitOfMeasure Sold_UoM { get; set; }

		public float Invoice_Qty { get; set; }
		public UnitOfMeasure Invoice_UoM { get; set; }
		public double Invoice_Price { get; set; }
		public int Invoice_OfferType { get; set; }
		public string Invoice_DetailUniqueId { get; set; }

		public float New_Qty { get; set; }
		public UnitOfMeasure New_UoM { get; set; }
		public double New_Price { get; set; }

		public Product Product
		{
			get { return Product.Find(ProductId, false); }
		}
	}
}
