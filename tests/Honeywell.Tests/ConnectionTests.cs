/*
 * Opens Connection_TCP to a local PrinterListener and checks that the document's bytes arrive
 * unchanged, and that a port with nothing listening won't open.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Honeywell.Connection;
using Printer;
using Xunit;

namespace Honeywell.Tests
{
	public class ConnectionTests
	{
		[Fact]
		public void SendsDocumentToPrinter()
		{
			string folder = Path.Combine(Path.GetTempPath(), "honeywell-tests-" + Guid.NewGuid().ToString("N"));
			using (PrinterListener printer = new PrinterListener(0, folder))
			{
				TestDocument document = new TestDocument();
				// The comma and ñ check that non-ASCII text reaches the printer exactly as the
				// document's bytes, compared byte for byte.
				document.Add("Total: 7,00 ñ\r\n");
				Connection_TCP connection = Connection_TCP.CreateClient("127.0.0.1", printer.Port);

				Assert.True(connection.Open());
				// Once open, RemoteEnd reads host:port.
				Assert.Equal("127.0.0.1:" + printer.Port, connection.RemoteEnd);
				connection.Write(document.GetDocumentData());
				connection.Close();

				string job = printer.WaitForJob(TimeSpan.FromSeconds(10));
				Assert.NotNull(job);
				Assert.Equal(document.GetDocumentData(), File.ReadAllBytes(job));
			}
			Directory.Delete(folder, true);
		}

		[Fact]
		public void RefusedConnectionDoesNotOpen()
		{
			// A port taken and released at once has nothing listening, so Open must fail and
			// RemoteEnd stay null.
			TcpListener unused = new TcpListener(IPAddress.Loopback, 0);
			unused.Start();
			int port = ((IPEndPoint)unused.LocalEndpoint).Port;
			unused.Stop();

			Connection_TCP connection = Connection_TCP.CreateClient("127.0.0.1", port);

			Assert.False(connection.Open());
			Assert.Null(connection.RemoteEnd);
		}
	}
}
