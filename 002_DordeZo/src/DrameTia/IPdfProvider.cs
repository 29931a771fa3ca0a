using System;
using System.Collections.Generic;
using CalbeRix;

namespace DrameTia
{
	// Makes the PDF of a document in Config.ElmetroStorage and answers its path.
	public interface IPdfProvider
	{
		string GetOrderPdf(Order order, ElmetroActivity activity);

		string GetOrdersPdf(List<Order> orders, ElmetroActivity activity);

		string GetInvoicePdf(Invoice invoice, ElmetroActivity activity);

		string GetConsignmentPdf(Order order, bool counting, ElmetroActivity activity);

		string GetTransferPdf(IEnumerable<InventoryLine> sortedList, bool isOn, ElmetroActivity context);
	}
}
