using System;
using System.Linq;
using System.Collections.Generic;

namespace DrameTia
{
	// the products the clients of a client category may buy
	public class ClientCategoryProducts
	{
		public List<Product> Products { get; set; }

		public static ClientCategoryProducts Find(int categoryId)
		{
			var ids = new HashSet<int>(CategoryProduct.List.Where(x => x.categoryId == categoryId).Select(x => x.productId));
			return new ClientCategoryProducts { Products = Product.Products.Where(x => ids.Contains(x.ProductId)).ToList() };
		}
	}
}
