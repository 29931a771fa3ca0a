using System;
using System.Collections.Generic;

namespace DrameTia
{
	// a product of the printed inventory with its lots
	public class InventoryProd
	{
		public Product Product { get; set; }
		public float Qty { get; set; }
		public string Lots { get; set; }
		public List<TruckInventory> ProdLots { get; set; }
	}
}
