using System;
using System.Collections.Generic;

namespace DrameTia
{
	// a product of the catalog with the order's line for it and the lines it has
	public class CatalogItem
	{
		public Product Product { get; set; }
		public OdLine Line { get; set; }
		public List<OdLine> Values { get; set; }
	}
}
