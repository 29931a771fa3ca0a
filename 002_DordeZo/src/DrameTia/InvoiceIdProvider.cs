using System;
using System.Globalization;

namespace DrameTia
{
	// hands out the printed numbers of the documents: the prefix and the next number of the salesman's sequence
	public class InvoiceIdProvider
	{
		static InvoiceIdProvider current;

		public static InvoiceIdProvider CurrentProvider()
		{
			if (current == null)
				current = new InvoiceIdProvider();
			return current;
		}

		public string GetId(Order order)
		{
			lock (this)
			{
				string id;
				if (order.AsPresale)
				{
					Config.LastPresalePrintedId++;
					id = Config.InvoicePresalePrefix + Config.LastPresalePrintedId.ToString(CultureInfo.InvariantCulture);
				}
				else
				{
					Config.LastPrintedId++;
					string prefix = Config.SalesmanSeqValues && !string.IsNullOrEmpty(Config.SalesmanSeqPrefix) ? Config.SalesmanSeqPrefix : Config.InvoicePrefix;
					id = prefix + Config.LastPrintedId.ToString(CultureInfo.InvariantCulture);
				}
				Config.SaveLastOrderId();
				return id;
			}
		}
	}
}
