using System;

namespace DrameTia
{
	public class ClientDiscount
	{
		// the kinds of discount, as the order lines' DiscountType holds them
		public static class DiscountTypes
		{
			public const DiscountType Amount = DiscountType.Amount;
			public const DiscountType Percentage = DiscountType.Percentage;
		}
	}
}
