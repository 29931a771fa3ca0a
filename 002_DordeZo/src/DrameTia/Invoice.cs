using System;
using System.Linq;
using System.Collections.Generic;

namespace DrameTia
{
	// an open invoice of a client, as the server sends them
	public class Invoice
	{
		public static List<Invoice> OpenInvoices = new List<Invoice>();
		public static Dictionary<int, int> InvoiceTypeDic = new Dictionary<int, int>();

		// the aging lists the invoices screen fills the first time it shows them
		public static List<Invoice> AllOpen = new List<Invoice>();
		public static List<Invoice> Over1 = new List<Invoice>();
		public static List<Invoice> Over30 = new List<Invoice>();
		public static List<Invoice> Over60 = new List<Invoice>();
		public static List<Invoice> Over90 = new List<Invoice>();
		public static double AllOpenAmount;
		public static double Over1Amount;
		public static double Over30Amount;
		public static double Over60Amount;
		public static double Over90Amount;

		public int InvoiceId { get; set; }
		public string InvoiceNumber { get; set; }
		public int ClientId { get; set; }
		public double Amount { get; set; }
		public double Balance { get; set; }
		public DateTime Date { get; set; }
		public DateTime DueDate { get; set; }
		public string Comments { get; set; }
		public int InvoiceType { get; set; }
		public int SalesmanId { get; set; }
		public string SalesmanName { get; set; }
		public string ExtraFields { get; set; }
		public byte[] Signature { get; set; }

		public Client Client
		{
			get { return Client.Find(ClientId); }
		}

		public List<InvoiceDetail> Details
		{
			get { return InvoiceDetail.Details.Where(x => x.InvoiceId == InvoiceId).ToList(); }
		}

		public string SignatureAsBase64
		{
			get { return Signature == null ? null : Convert.ToBase64String(Signature); }
		}

		// an invoice still owed is in the open list and its total at once; the aging lists are made again when shown
		public static void Add(Invoice invoice)
		{
			OpenInvoices.Add(invoice);
			Over1.Clear();
			Over30.Clear();
			Over60.Clear();
			Over90.Clear();
			if (invoice.Balance > 0)
			{
				AllOpen.Add(invoice);
				AllOpenAmount += invoice.Balance;
			}
		}

		public static void Clear()
		{
			OpenInvoices.Clear();
			InvoiceTypeDic.Clear();
			InvoiceDetail.Details.Clear();
			ClearAging();
		}

		static void ClearAging()
		{
			AllOpen.Clear();
			Over1.Clear();
			Over30.Clear();
			Over60.Clear();
			Over90.Clear();
			AllOpenAmount = Over1Amount = Over30Amount = Over60Amount = Over90Amount = 0;
		}
	}
}
