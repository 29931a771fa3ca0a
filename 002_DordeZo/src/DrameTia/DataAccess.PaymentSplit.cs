using System;

namespace DrameTia
{
	public partial class DataAccess
	{
		// the part of a payment component that goes to one order
		public class PaymentSplit
		{
			public string UniqueId { get; set; }
			public double Amount { get; set; }
			public string PaymentMethod { get; set; }
			public string Ref { get; set; }
			public string Comments { get; set; }
			public string ExtraFields { get; set; }
		}
	}
}
