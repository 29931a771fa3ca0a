using System;
using System.Collections.Generic;

namespace DrameTia
{
	// a client's own price of a product, or the price of a price level
	public class ProductPrice
	{
		public static List<ProductPrice> Pricelist = new List<ProductPrice>();

		public int ProductId { get; set; }
		public int ClientId { get; set; }
		public bool IsBasedOnPriceLevel { get; set; }
		public int PriceLevelId { get; set; }
		public double Price { get; set; }
		public double Allowance { get; set; }
		public string Extrafields { get; set; }
		public string PartNumber { get; set; }

		public static void Add(ProductPrice price)
		{
			Pricelist.Add(price);
		}
	}
}
