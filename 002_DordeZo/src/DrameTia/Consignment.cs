using System;

namespace DrameTia
{
	// a product the client keeps in consignment: how many and at what price
	public class Consignment
	{
		public Client Client { get; set; }
		public Product Product { get; set; }
		public float Qty { get; set; }
		public double Price { get; set; }
	}
}
