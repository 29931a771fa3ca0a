// Stand-in for Honeywell's Java class honeywell.connection.Connection_TCP (Java SDK): a TCP connection, as client
// to a host and port, or as server waiting on its port for one client. Members keep their Java names.
using System.Net;
using System.Net.Sockets;
using Java.Interop;

namespace honeywell.connection
{
	[JniTypeSignature("honeywell/connection/Connection_TCP")]
	public class Connection_TCP : ConnectionBase
	{
		readonly bool m_IsServer;
		readonly bool m_IsAsync;
		readonly string m_TargetDevice;
		readonly int m_Port;
		TcpListener m_Listener;
		TcpClient m_Client;

		protected Connection_TCP(bool isServer, bool isAsync, string targetDevice, int port)
		{
			m_IsServer = isServer;
			m_IsAsync = isAsync;
			m_TargetDevice = targetDevice;
			m_Port = port;
		}

		public static Connection_TCP createClient(string targetDevice, int port)
		{
			return createClient(targetDevice, port, false);
		}

		public static Connection_TCP createClient(string targetDevice, int port, bool isAsync)
		{
			return new Connection_TCP(false, isAsync, targetDevice, port);
		}

		public static Connection_TCP createServer(int port)
		{
			return new Connection_TCP(true, false, null, port);
		}

		// The other end once connected, as address:port.
		public string getRemoteEnd()
		{
			return m_Client?.Client.RemoteEndPoint.ToString();
		}

		protected override bool getHasData()
		{
			return m_Client != null && m_Client.Available > 0;
		}

		// A client connects to its host; a server listens on its port and waits for its client.
		protected override bool innerOpen()
		{
			try
			{
				if (!m_IsServer)
				{
					m_Client = new TcpClient(AddressFamily.InterNetwork);
					m_Client.Connect(m_TargetDevice, m_Port);
					return true;
				}
				m_Listener = new TcpListener(IPAddress.Any, m_Port);
				m_Listener.Start();
				return innerListen();
			}
			catch (SocketException)
			{
				close(true);
				return false;
			}
		}

		protected override bool innerListen()
		{
			m_Client = m_Listener.AcceptTcpClient();
			return true;
		}

		protected override void innerWrite(byte[] buffer)
		{
			m_Client.GetStream().Write(buffer, 0, buffer.Length);
		}

		protected override int innerRead(byte[] buffer)
		{
			return m_Client.GetStream().Read(buffer, 0, buffer.Length);
		}

		protected override void close(bool isInternalCall)
		{
			m_Client?.Close();
			m_Client = null;
			m_Listener?.Stop();
			m_Listener = null;
		}

		protected override string configCompact()
		{
			return "TCP:" + (m_IsServer ? "*" : m_TargetDevice) + ":" + m_Port;
		}

		protected override string configSummary()
		{
			return (m_IsServer ? "TCP/IP server on port " : "TCP/IP client to " + m_TargetDevice + ", port ") + m_Port;
		}

		protected override string configDetail()
		{
			return "Type: TCP/IP " + (m_IsServer ? "server" : "client") + "\r\nTarget device: " + m_TargetDevice + "\r\nPort: " + m_Port + "\r\nAsync: " + (m_IsAsync ? "true" : "false");
		}
	}
}
