/*
 * Declares the printing calls the screens make, each one answering with a bool. Which device is
 * used and how each document is laid out are left to the implementing class. Reports such as the
 * end of day ones take an index and a count, which are passed straight through to that
 * implementation.
 */
using System;
using System.Collections.Generic;

namespace DrameTia
{
	// What the screens print; each call is one document sent to the printer, false when it didn't go.
	public interface IPrinter
	{
		bool ConfigurePrinter();

		bool PrintOrder(Order order, bool asPreOrder);

		/// <summary>
		/// Only asPreOrder must be given; the three other flags default to true, true and false.
		/// </summary>
		bool PrintConsignment(Order order, bool asPreOrder, bool printCounting = true, bool printContract = true, bool allways = false);

		bool PrintFullConsignment(Order order, bool asPreOrder);

		bool PrintOpenInvoice(Invoice invoice);

		bool PrintClientStatement(Client client);

		bool PrintOrdersCreatedReport(int index, int count);

		bool PrintReceivedPaymentsReport(int index, int count);

		bool PrintBatteryEndOfDay(int index, int count);

		bool InventorySettlement(int index, int count);

		bool InventorySummary(int index, int count);

		bool PrintRefusalReport(int index, int count);

		bool PrintInventoryProd(List<InventoryProd> products);

		bool PrintAcceptLoad(List<InventoryLine> lines, string printedId, bool final);

		bool PrintOrderLoad(bool final);

		bool PrintAddInventory(IEnumerable<InventoryLine> lines, bool final);

		bool PrintTransferOnOff(IEnumerable<InventoryLine> lines, bool isOn, bool final, string comment);
	}
}
