using System;
using Honeywell.Connection;

namespace Honeywell.Example
{
	// Prints a short receipt on the printer at 127.0.0.1 and the port given: Example PORT
	class Program
	{
		static int Main(string[] args)
		{
			ReceiptDocument document = new ReceiptDocument();
			document.WriteLine("DordeZo - Sales receipt");
			document.WriteLine("Jalapeño salsa    2 x 3.50");
			document.WriteLine("Total             7.00");

			// int.Parse throws when the argument is not a number, before any connection is tried.
			Connection_TCP connection = Connection_TCP.CreateClient("127.0.0.1", int.Parse(args[0]));
			if (!connection.Open())
			{
				Console.WriteLine("Could not connect to 127.0.0.1:" + args[0]);
				return 1;
			}
			byte[] data = document.GetDocumentData();
			connection.Write(data);
			Console.WriteLine("Sent " + data.Length + " bytes to " + connection.RemoteEnd);
			connection.Close();
			return 0;
		}
	}
}
