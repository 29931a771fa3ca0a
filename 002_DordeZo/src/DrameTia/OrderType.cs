/*
 * The kinds of order; LoadOrder looks for the Load kind in Order.Orders.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DrameTia
{
	public enum OrderType
	{
		Order,
		Credit,
		Return,
		Consignment,
		Bill,
		Load,
		NoService,
		Quote,
		PreSale,
		Cash,
		Sample
	}
}
