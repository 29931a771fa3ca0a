/*
 * Holds one product and lot's quantities for the truck's end of day settlement: the starting
 * inventory, each kind of movement during the day, and the end inventory. IsShort and IsEmpty pick
 * out rows with no movement, and Serialize turns the row into a single pipe separated string.
 */
using System;
using System.Globalization;

namespace DrameTia
{
	// a row of the end of day settlement of the truck's inventory
	public class InventorySettlementRow
	{
		public Product Product { get; set; }
		public string Lot { get; set; }
		public UnitOfMeasure UoM { get; set; }

		public float BegInv { get; set; }
		public float LoadOut { get; set; }
		public float Adj { get; set; }
		public float TransferOn { get; set; }
		public float TransferOff { get; set; }
		public float Sales { get; set; }
		public float Dump { get; set; }
		public float Return { get; set; }
		public float CreditDump { get; set; }
		public float CreditReturns { get; set; }
		public float Reshipped { get; set; }
		public float Unload { get; set; }
		public float DamagedInTruck { get; set; }
		public float EndInventory { get; set; }
		public float LoadingError { get; set; }
		public string OverShort { get; set; }
		public bool SkipRelated { get; set; }

		public InventorySettlementRow()
		{
			Lot = string.Empty;
		}

		// nothing moved: the lot only stayed in the truck
		public bool IsShort
		{
			// CreditDump, CreditReturns and LoadingError aren't checked, so a row whose only
			// values are credits still counts as short.
			get { return LoadOut == 0 && Adj == 0 && TransferOn == 0 && TransferOff == 0 && Sales == 0 && Dump == 0 && Return == 0 && Reshipped == 0 && Unload == 0 && DamagedInTruck == 0; }
		}

		public bool IsEmpty
		{
			// For example, a row with BegInv 5, EndInventory 5 and no movements is short but not
			// empty.
			get { return IsShort && BegInv == 0 && EndInventory == 0; }
		}

		// the row as the end of day keeps it: productId|begInv|loadOut|adj|transferOn|transferOff|sales|dump|unload|creditDump|creditReturns|endInventory|damaged|skipRelated|lot|loadingError|reshipped
		public string Serialize()
		{
			// Product must not be null. Numbers are formatted in the current culture. Return and
			// OverShort aren't written, and the fields don't follow the property order.
			return string.Join("|", Product.ProductId.ToString(), BegInv.ToString(), LoadOut.ToString(), Adj.ToString(), TransferOn.ToString(), TransferOff.ToString(),
				Sales.ToString(), Dump.ToString(), Unload.ToString(), CreditDump.ToString(), CreditReturns.ToString(), EndInventory.ToString(), DamagedInTruck.ToString(),
				SkipRelated.ToString(), Lot ?? string.Empty, LoadingError.ToString(), Reshipped.ToString());
		}
	}
}
