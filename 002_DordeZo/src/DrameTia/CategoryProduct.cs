using System;
using System.Collections.Generic;

namespace DrameTia
{
	// a product the clients of a client category may buy (the server's CATEGORYPRODUCTS)
	public class CategoryProduct
	{
		public static List<CategoryProduct> List = new List<CategoryProduct>();

		public int id { get; set; }
		public int productId { get; set; }
		public int categoryId { get; set; }

		public static void Add(CategoryProduct categoryProduct)
		{
			List.Add(categoryProduct);
		}
	}
}
