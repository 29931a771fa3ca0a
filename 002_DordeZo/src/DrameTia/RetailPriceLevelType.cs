using System;

namespace DrameTia
{
	// the kinds of RetailPriceLevel.RetailPriceLevelType
	public static class RetailPriceLevelType
	{
		// the level has its own prices, in RetailProductPrice
		public const int NewPricing = 1;
	}
}
