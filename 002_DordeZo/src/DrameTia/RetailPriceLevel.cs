using System;
using System.Collections.Generic;

namespace DrameTia
{
	// a level of the prices the client's customers pay, by its own prices or by a margin
	public class RetailPriceLevel
	{
		public static List<RetailPriceLevel> Pricelist = new List<RetailPriceLevel>();

		public int Id { get; set; }
		public string Name { get; set; }
		public string OriginalId { get; set; }
		public int RetailPriceLevelType { get; set; }
		public double Percentage { get; set; }
		public bool CreatedLocally { get; set; }

		public static void Add(RetailPriceLevel level)
		{
			Pricelist.Add(level);
		}

		// empties the list, ready for the given number of levels
		public static void Clear(int capacity)
		{
			Pricelist = new List<RetailPriceLevel>(capacity);
		}
	}
}
