/*
 * A product's price and allowance at a retail price level, kept in one static list that Add fills.
 */
using System;
using System.Collections.Generic;

namespace DrameTia
{
	public class RetailProductPrice
	{
		public static List<RetailProductPrice> Pricelist = new List<RetailProductPrice>();

		public int ProductId { get; set; }
		public int RetailPriceLevelId { get; set; }
		public double Price { get; set; }
		public double Allowance { get; set; }

		public static void Add(RetailProductPrice price)
		{
			Pricelist.Add(price);
		}

		// empties the list, ready for the given number of prices
		public static void Clear(int capacity)
		{
			// Clear replaces the list, so a reference taken earlier still holds the old prices.
			Pricelist = new List<RetailProductPrice>(capacity);
		}
	}
}
