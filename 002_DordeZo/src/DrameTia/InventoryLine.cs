using System;

namespace DrameTia
{
	// a product's line in a count, a load or a transfer: what there was and what there is
	public class InventoryLine
	{
		public Product Product { get; set; }
		public float Starting { get; set; }
		public float Real { get; set; }
		public UnitOfMeasure UoM { get; set; }
		public string Lot { get; set; }
		public DateTime Expiration { get; set; }
		public float Weight { get; set; }
		public string UniqueId { get; set; }

		public InventoryLine()
		{
			Lot = string.Empty;
		}
	}
}
