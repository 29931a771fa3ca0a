using System;
using System.Collections.Generic;

namespace DrameTia
{
	// a printed line: the details of an order with the same product and price, put together
	public class OrderLine
	{
		public Product Product { get; set; }
		public OrderDetail OrderDetail { get; set; }
		public List<OrderDetail> ParticipatingDetails { get; set; }
		public float Qty { get; set; }
		public double Price { get; set; }
		public double ListPrice { get; set; }
		public UnitOfMeasure UoM { get; set; }

		public OrderLine()
		{
			ParticipatingDetails = new List<OrderDetail>();
		}
	}
}
