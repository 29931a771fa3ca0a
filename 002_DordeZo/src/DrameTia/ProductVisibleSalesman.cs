using System;
using System.Collections.Generic;

namespace DrameTia
{
	// a product the clients of a category may buy: Id is the client category
	public class ProductVisibleSalesman
	{
		public static List<ProductVisibleSalesman> List = new List<ProductVisibleSalesman>();

		public int Id { get; set; }
		public int ProductId { get; set; }
	}
}
