/*
 * Carries a length-prefixed protocol over one TcpClient. OpenConnection must run first, because
 * WriteBlock and ReadBlock use the stream it sets, and CloseConnection or Dispose ends the
 * connection. Each static helper opens a fresh connection, runs one exchange and closes it. Send
 * covers the uploads: greeting, auth string, command, values, an optional file, then one answer
 * that must be "got it". GetCommunicatorVersion and GetInvoiceDetails run their own exchanges and
 * check no answer.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace DrameTia
{
	// The app's line to the company's server. Strings and files travel the same way:
	// a 4-byte length (little endian) followed by that many bytes (UTF-8 for strings).
	public class NetAccess : IDisposable
	{
		/// <summary>
		/// Set by OpenConnection and cleared by CloseConnection; null means not connected.
		/// </summary>
		TcpClient client;
		NetworkStream stream;

		public void OpenConnection()
		{
			OpenConnection(Config.ConnectionAddress, Config.Port);
		}

		public void OpenConnection(string address, int port)
		{
			client = new TcpClient();
			client.Connect(address, port);
			stream = client.GetStream();
		}

		public void WriteStringToNetwork(string text)
		{
			// A null string goes out as an empty block: a length of 0 and no bytes.
			WriteBlock(Encoding.UTF8.GetBytes(text ?? string.Empty));
		}

		public string ReadStringFromNetwork()
		{
			return Encoding.UTF8.GetString(ReadBlock());
		}

		public void SendFile(string path)
		{
			// The whole file is read into memory and sent as one block, so its size must fit the
			// 4-byte length.
			WriteBlock(File.ReadAllBytes(path));
		}

		// Writes what comes to the file and returns its size; 0 when the server had nothing.
		public int ReceiveFile(string path)
		{
			var bytes = ReadBlock();
			File.WriteAllBytes(path, bytes);
			return bytes.Length;
		}

		public void CloseConnection()
		{
			// Returns at once when already closed, so Dispose after CloseConnection does nothing
			// more.
			if (client == null)
				return;
			client.Close();
			client = null;
			stream = null;
		}

		public void Dispose()
		{
			CloseConnection();
		}

		void WriteBlock(byte[] bytes)
		{
			// The length goes first so the reader knows how many bytes to wait for; for example,
			// "HELO" is a length holding 4, then its 4 letters. Flush sends both before any read.
			stream.Write(BitConverter.GetBytes(bytes.Length), 0, 4);
			stream.Write(bytes, 0, bytes.Length);
			stream.Flush();
		}

		byte[] ReadBlock()
		{
			int length = BitConverter.ToInt32(ReadBytes(4), 0);
			return ReadBytes(length);
		}

		byte[] ReadBytes(int count)
		{
			var bytes = new byte[count];
			int read = 0;
			// Stream.Read can return fewer bytes than asked for, so this loops until count is
			// reached. A read of 0 means the server closed, and it throws rather than looping
			// forever.
			while (read < count)
			{
				int n = stream.Read(bytes, read, count - read);
				if (n == 0)
					throw new IOException("The server closed the connection");
				read += n;
			}
			return bytes;
		}

		#region one command per connection

		// HELO, the auth string, the command, its values and file; the server answers "got it" once it keeps them.
		internal static string Send(string command, string file, params string[] values)
		{
			using (var access = new NetAccess())
			{
				access.OpenConnection();
				// The server reads these in a fixed order: greeting, auth string, command, each
				// value as its own block, then the file as one block.
				access.WriteStringToNetwork("HELO");
				access.WriteStringToNetwork(Config.GetAuthString());
				access.WriteStringToNetwork(command);
				foreach (var value in values)
					access.WriteStringToNetwork(value);
				if (file != null)
					access.SendFile(file);

				// One answer is read and Goodbye is sent before the answer is checked, so the
				// connection is closed even when the check throws.
				string answer = access.ReadStringFromNetwork();
				access.WriteStringToNetwork("Goodbye");
				access.CloseConnection();

				// Auth failures are matched case-insensitively anywhere in the answer. They set
				// Config.AuthorizationFailed and throw AuthorizationException instead of
				// IOException.
				if (answer.ToLowerInvariant().Contains("invalid auth info") || answer.ToLowerInvariant().Contains("authorization denied"))
				{
					Config.AuthorizationFailed = true;
					throw new AuthorizationException(answer);
				}
				if (answer != "got it")
					throw new IOException(command + " was not accepted by the server: " + answer);
				return answer;
			}
		}

		public static void GetCommunicatorVersion()
		{
			using (var access = new NetAccess())
			{
				access.OpenConnection();
				access.WriteStringToNetwork("CommunicatorVersionCommand");
				// No greeting or auth string is sent here; the reply goes straight into
				// DataAccess.CommunicatorVersion.
				DataAccess.CommunicatorVersion = access.ReadStringFromNetwork();
				access.WriteStringToNetwork("Goodbye");
				access.CloseConnection();
			}
		}

		public static void SendTheOrders(string file)
		{
			Send("OrdersCommand", file);
		}

		public static void SendTheSignatures(string file)
		{
			Send("SignaturesCommand", file);
		}

		public static void SendThePayments(string file)
		{
			Send("PaymentsCommand", file);
		}

		public static void SendOrdersImages(string file)
		{
			Send("OrdersImagesCommand", file);
		}

		public static void SendPaymentImages(string file)
		{
			Send("PaymentImagesCommand", file);
		}

		public static void SendOrderHistory(string file)
		{
			Send("OrderHistoryCommand", file);
		}

		public static void SendClientNotes(string file)
		{
			Send("ClientNotesCommand", file);
		}

		public static void SendTheParLevel(string file)
		{
			Send("ParLevelCommand", file);
		}

		// the pars as the visits left them (ClientDailyParLevel.Save keeps them in the saved file)
		public static void SendClientDailyParLevel()
		{
			ClientDailyParLevel.Save();
			Send("ClientDailyParLevelCommand", Config.SavedDailyParLevelFile);
		}

		public static void SendTheLoadOrder(string file, int salesmanId)
		{
			// The salesman id goes as a value block before the file.
			Send("LoadOrderCommand", file, salesmanId.ToString(CultureInfo.InvariantCulture));
		}

		public static void SendTheLeftOverInventory(string file)
		{
			Send("LeftOverInventoryCommand", file);
		}

		public static void SendTheBuildQty(string file)
		{
			Send("BuildToQtyCommand", file);
		}

		public static void SendNewConsignment(string file)
		{
			Send("NewConsignmentCommand", file);
		}

		public static void SendClientProdSort(string file)
		{
			Send("ClientProdSortCommand", file);
		}

		public static void SendDayReport(string sessionId)
		{
			Send("DayReportCommand", null, sessionId);
		}

		public static void SaveClientDepartments(string file, bool delete)
		{
			Send("ClientDepartmentsCommand", file);
			// The file is deleted only after Send returns, so a refused or failed upload leaves it
			// in place.
			if (delete)
				File.Delete(file);
		}

		public static void UpdateClientNote(Client client)
		{
			// The client id goes first, then the notes; null notes are sent as an empty string.
			Send("UpdateClientNoteCommand", null, client.ClientId.ToString(CultureInfo.InvariantCulture), client.Notes ?? string.Empty);
		}

		// the lines of an invoice, in a temporary file
		public static string GetInvoiceDetails(int invoiceId, int clientId)
		{
			// The temp file is created before connecting, and only its path is returned; nothing
			// here deletes it.
			string file = Path.GetTempFileName();
			using (var access = new NetAccess())
			{
				access.OpenConnection();
				access.WriteStringToNetwork("HELO");
				access.WriteStringToNetwork(Config.GetAuthString());
				access.WriteStringToNetwork("InvoiceDetailsCommand");
				// Both ids travel in one value joined by '|'; for example, invoice 15 for client 3
				// sends "15|3".
				access.WriteStringToNetwork(invoiceId.ToString(CultureInfo.InvariantCulture) + "|" + clientId.ToString(CultureInfo.InvariantCulture));
				// The reply is the file itself, with no "got it" check as in Send.
				access.ReceiveFile(file);
				access.WriteStringToNetwork("Goodbye");
				access.CloseConnection();
			}
			return file;
		}

		#endregion
	}
}
