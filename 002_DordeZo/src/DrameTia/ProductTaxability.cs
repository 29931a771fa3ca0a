using System;
using System.Collections.Generic;

namespace DrameTia
{
	// whether a product is taxed for a client, and at what rate
	public class ProductTaxability
	{
		public static List<ProductTaxability> List = new List<ProductTaxability>();

		public int Id { get; set; }
		public int ProductId { get; set; }
		public int ClientId { get; set; }
		public bool Taxed { get; set; }
		public double TaxRate { get; set; }
		public string ExtraFields { get; set; }
	}
}
