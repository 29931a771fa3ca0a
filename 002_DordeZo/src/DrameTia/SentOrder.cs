using System;

namespace DrameTia
{
	// an order as it was sent, read back from the sent file
	public class SentOrder
	{
		// the order's number inside the sent file
		public int OrderId { get; set; }
		public int ClientId { get; set; }
		public string ClientUniqueId { get; set; }
		public OrderType OrderType { get; set; }
	}
}
