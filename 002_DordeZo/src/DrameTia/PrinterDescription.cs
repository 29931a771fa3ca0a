using System;

namespace DrameTia
{
	// a printer the device can print to, as the salesman picks it
	public class PrinterDescription
	{
		public string Name { get; set; }

		// host:port of the printer on the network
		public string Address { get; set; }
	}
}
