/*
 * Only holds values: nothing here computes CurrentQty from the other counters, so whatever fills
 * them decides how they relate; Lot starts as an empty string, not null.
 */
using System;

namespace DrameTia
{
	// one lot of a product in the truck, in the product's base unit
	public class TruckInventory
	{
		public string Lot { get; set; }
		public DateTime Expiration { get; set; }

		public float BeginingInventory { get; set; }
		public float RequestedLoad { get; set; }
		public float Loaded { get; set; }
		public float TransferredOn { get; set; }
		public float TransferredOff { get; set; }
		public float OnSales { get; set; }
		public float OnCreditReturn { get; set; }
		public float OnCreditDump { get; set; }
		public float OnReships { get; set; }
		public float Unloaded { get; set; }
		public float DamagedInTruck { get; set; }
		public float CurrentQty { get; set; }

		public TruckInventory()
		{
			Lot = string.Empty;
		}
	}
}
