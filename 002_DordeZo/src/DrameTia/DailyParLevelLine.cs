/*
 * Carries one product's row in a client's daily par level list: its prices, the order details it
 * stands for, its place in the list and its last count and delivery.
 */
using System;

namespace DrameTia
{
	/// <summary>
	/// Deriving from Java.Lang.Object lets an instance be passed where Android expects a Java
	/// object.
	/// </summary>
	public class DailyParLevelLine : Java.Lang.Object
	{
		public Product Product { get; set; }
		public string ProductName { get; set; }
		public ClientDailyParLevel ParLevel { get; set; }

		public double OriginalPrice { get; set; }
		public double Price { get; set; }
		public bool Enable { get; set; }

		// the order's lines this par line stands for
		public OrderDetail Sold { get; set; }
		public OrderDetail Return { get; set; }
		public OrderDetail Dump { get; set; }

		public bool CurrentFocus { get; set; }
		public int PositionInList { get; set; }
		public int OrginalPosInList { get; set; }

		public DateTime LastCountedDate { get; set; }
		public float LastCountedQty { get; set; }
		public DateTime LastDeliveryDate { get; set; }
		public float LastDeliveryQty { get; set; }
	}
}
