using System;
using System.Collections.Generic;

namespace DrameTia
{
	// the price of a product in a price break offer from the given quantity up
	public class ProductOfferEx
	{
		public static List<ProductOfferEx> List = new List<ProductOfferEx>();

		public int OfferExId { get; set; }
		public int ProductId { get; set; }
		public double BreakQty { get; set; }
		public double Price { get; set; }

		public static void Add(ProductOfferEx offer)
		{
			List.Add(offer);
		}
	}
}
