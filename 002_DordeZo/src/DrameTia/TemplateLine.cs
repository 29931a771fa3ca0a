using System;

namespace DrameTia
{
	// a row of the new order and credit templates: a product, its last sale, and what is ordered of it now
	public abstract class TemplateLine : Java.Lang.Object
	{
		public Product Product { get; set; }
		public bool AsPresale { get; set; }
		public bool IsCredit { get; set; }
		public bool Damaged { get; set; }
		public UnitOfMeasure UoM { get; set; }
		public double Price { get; set; }
		public double ExpectedPrice { get; set; }
		public bool IsPriceFromSpecial { get; set; }

		public bool PreviouslyOrdered { get; set; }
		public double PreviouslyOrderedPrice { get; set; }
		public float PreviouslyOrderedQty { get; set; }
		public UnitOfMeasure PreviouslyOrderedUoM { get; set; }
		public DateTime LastVisit { get; set; }
		public float PerWeek { get; set; }

		public abstract bool HasValue { get; }
		public abstract double Amount { get; }
		public abstract string TotalQtyString { get; }
		public abstract float TotalWeight { get; }
		public abstract bool ReadyToFinalize { get; }

		// on hand, on the truck or in the warehouse for presales
		public float OH
		{
			get { return Product.GetInventory(AsPresale); }
		}

		// a line with a lot product is ready once its lot is entered
		protected bool LotEntered(OrderDetail detail)
		{
			return !Product.UseLot || !string.IsNullOrEmpty(detail.Lot);
		}
	}
}
