// Stand-in for Com.Zebra.Sdk.Comm.ConnectionException (Zebra Link-OS SDK): the printer can't be reached.
using System;

namespace Com.Zebra.Sdk.Comm
{
	public class ConnectionException : Exception
	{
		public ConnectionException(string message) : base(message)
		{
		}
	}
}
