/*
 * The kinds of offer; Offer treats the three Discount kinds as discounts.
 */
using System;

namespace DrameTia
{
	public enum OfferType
	{
		Price,
		QtyQty,
		QtyPrice,
		QtyQtyPrice,
		Discount,
		DiscountQty,
		DiscountAmount,
		PriceOnly,
		NewItem
	}
}
