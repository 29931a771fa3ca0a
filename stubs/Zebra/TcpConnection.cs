// Stand-in for Com.Zebra.Sdk.Comm.TcpConnection (Zebra Link-OS SDK): a network printer reached over TCP; what is
// written goes to the printer as it is, and closing the connection ends the job.
using System;
using System.Net.Sockets;

namespace Com.Zebra.Sdk.Comm
{
	public class TcpConnection : Connection
	{
		readonly string address;
		readonly int port;
		TcpClient client;

		public TcpConnection(string address, int port)
		{
			this.address = address;
			this.port = port;
		}

		public bool IsConnected
		{
			get { return client != null && client.Connected; }
		}

		public void Open()
		{
			try
			{
				client = new TcpClient(address, port);
			}
			catch (SocketException e)
			{
				throw new ConnectionException(e.Message);
			}
		}

		public void Write(byte[] data)
		{
			if (!IsConnected)
				throw new ConnectionException("The connection is not open");
			client.GetStream().Write(data, 0, data.Length);
		}

		public void Close()
		{
			if (client != null)
				client.Close();
			client = null;
		}
	}
}
