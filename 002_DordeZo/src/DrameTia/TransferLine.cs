using System;
using System.Linq;
using System.Collections.Generic;

namespace DrameTia
{
	// a product of a transfer with the quantities entered for it
	public class TransferLine : Java.Lang.Object
	{
		public Product Product { get; set; }
		public UnitOfMeasure UoM { get; set; }
		public List<TransferLineDet> Details { get; set; }

		public TransferLine()
		{
			Details = new List<TransferLineDet>();
		}

		// the quantity in base units
		public float QtyTransferred
		{
			get { return Details.Sum(x => x.Qty * (x.UoM != null ? x.UoM.Conversion : 1)); }
		}
	}
}
