using System;
using System.Collections.Generic;

namespace DrameTia
{
	// a group of products an offer can discount together
	public class DiscountCategory
	{
		public static List<DiscountCategory> List = new List<DiscountCategory>();

		public int Id { get; set; }
		public string Name { get; set; }
		public string ExtraFields { get; set; }
		public bool IsPriceCategory { get; set; }

		public static void AddCategory(DiscountCategory category)
		{
			List.Add(category);
		}
	}
}
