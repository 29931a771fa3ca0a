using System;
using System.Collections.Generic;

namespace DrameTia
{
	// a product visible to the salesman
	public class ProductVisibleSalesman
	{
		public static List<ProductVisibleSalesman> List = new List<ProductVisibleSalesman>();

		public int Id { get; set; }
		public int ProductId { get; set; }
	}
}
