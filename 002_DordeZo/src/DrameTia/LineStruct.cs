using System;

namespace DrameTia
{
	// a product of the full template: what was sold, returned, dumped and counted of it, and the next order
	public class LineStruct : Java.Lang.Object
	{
		public Product Product { get; set; }
		public OdLine Sold { get; set; }
		public OdLine Returns { get; set; }
		public OdLine Damaged { get; set; }
		public OdLine Counted { get; set; }
		public OdLine Ordered { get; set; }
		public float Previous { get; set; }
		public bool IsRelatedLine { get; set; }

		// the product's UDFs can make a value mandatory
		public bool CountRequired { get; set; }
		public bool DumpRequired { get; set; }
		public bool ReturnRequired { get; set; }
		public bool InvoiceRequired { get; set; }
		public bool NextDeliveryRequired { get; set; }
	}
}
