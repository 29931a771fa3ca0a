// Stand-in for Com.Zebra.Sdk.Comm.Connection (Zebra Link-OS SDK): a connection to a printer.
using System;

namespace Com.Zebra.Sdk.Comm
{
	public interface Connection
	{
		void Open();

		void Write(byte[] data);

		void Close();
	}
}
