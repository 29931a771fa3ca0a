using System;

namespace DrameTia
{
	// a quantity of a product transferred, in a unit and a lot
	public class TransferLineDet : Java.Lang.Object
	{
		public Product Product { get; set; }
		public float Qty { get; set; }
		public UnitOfMeasure UoM { get; set; }
		public string Lot { get; set; }
		public DateTime LotExp { get; set; }
	}
}
