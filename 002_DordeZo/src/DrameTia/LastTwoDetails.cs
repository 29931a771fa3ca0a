using System;
using System.Linq;
using System.Collections.Generic;

namespace DrameTia
{
	// the last two times a client bought a product, and the quantity he takes a week
	public class LastTwoDetails
	{
		public InvoiceDetail Last { get; set; }
		public InvoiceDetail Previous { get; set; }
		public float PerWeek { get; set; }

		internal static LastTwoDetails FromHistory(IEnumerable<InvoiceDetail> history)
		{
			var sorted = history.OrderByDescending(x => x.Date).ToList();
			var item = new LastTwoDetails { Last = sorted[0], Previous = sorted.Count > 1 ? sorted[1] : null };

			double days = (sorted[0].Date - sorted[sorted.Count - 1].Date).TotalDays;
			if (sorted.Count > 1 && days > 0)
				item.PerWeek = (float)Math.Round(sorted.Skip(1).Sum(x => x.Quantity) * 7 / days, 2);
			return item;
		}
	}
}
