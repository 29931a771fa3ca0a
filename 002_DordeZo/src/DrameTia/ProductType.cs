/*
 * The kinds a product can be, numbered from zero.
 */
using System;

namespace DrameTia
{
	public enum ProductType
	{
		Inventory,
		NonInventory,
		Discount,
		Asset
	}
}
