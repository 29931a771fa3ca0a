/*
 * Holds one row of the order templates. It derives from Java.Lang.Object, so Android APIs can hold
 * it. It groups the product, the detail or details being ordered, the offer, price, discount and
 * allowance values, flags for the row's kind and state, and the client's earlier purchase figures.
 * The constructor makes Details, History, Lot, Comments and PreviousOrderedDate non-null, so
 * screens can add to the lists and show the strings without null checks.
 */
using System;
using System.Collections.Generic;

namespace DrameTia
{
	// a row of the order templates: a product, what the client took before, and what is ordered now
	public class OdLine : Java.Lang.Object
	{
		public Product Product { get; set; }
		public OrderDetail OrderDetail { get; set; }
		public List<OrderDetail> Details { get; set; }
		public int DetailId { get; set; }
		public Offer Offer { get; set; }

		public float Qty { get; set; }
		public float Weight { get; set; }
		public double Price { get; set; }
		public double ExpectedPrice { get; set; }
		public double Allowance { get; set; }
		public UnitOfMeasure UoM { get; set; }
		public string Lot { get; set; }
		public DateTime LotExp { get; set; }
		public string Comments { get; set; }
		public int ReasonId { get; set; }
		public double Discount { get; set; }
		public DiscountType DiscountType { get; set; }

		public bool IsCredit { get; set; }
		public bool Damaged { get; set; }
		public bool FreeItem { get; set; }
		public bool Deleted { get; set; }
		public bool IsHeader { get; set; }
		public bool IsRelatedItem { get; set; }
		public bool IsPriceFromSpecial { get; set; }
		public bool NewProduct { get; set; }
		public bool HistoryOpen { get; set; }
		public int PositionInList { get; set; }

		public List<InvoiceDetail> History { get; set; }
		public InvoiceDetail LastInvoiceDetail { get; set; }
		public double AvgSale { get; set; }
		public float PerWeek { get; set; }
		public string PreviousOrderedDate { get; set; }
		public double PreviousOrderedPrice { get; set; }
		public float PreviousOrderedQty { get; set; }
		public UnitOfMeasure PreviousUnitOfMeasure { get; set; }

		public OdLine()
		{
			Details = new List<OrderDetail>();
			History = new List<InvoiceDetail>();
			Lot = string.Empty;
			Comments = string.Empty;
			PreviousOrderedDate = string.Empty;
		}
	}
}
