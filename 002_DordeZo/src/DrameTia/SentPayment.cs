using System;

namespace DrameTia
{
	// a payment as it was sent, read back from the sent package
	public class SentPayment
	{
		public string PackagePath { get; set; }
		public int ClientId { get; set; }
		public double Amount { get; set; }
		public DateTime Date { get; set; }
		public string PaymentType { get; set; }
		public string OrderUniqueId { get; set; }

		public Client GetClient
		{
			get { return Client.Find(ClientId) ?? Client.CreateTemporalClient(ClientId); }
		}
	}
}
