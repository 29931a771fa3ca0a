/*
 * One load order line: a product, a quantity and a unit.
 */
using System;

namespace DrameTia
{
	public class LoadOrderDetail
	{
		public Product Product { get; set; }
		public float Qty { get; set; }
		public UnitOfMeasure UoM { get; set; }
	}
}
