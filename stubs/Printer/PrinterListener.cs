// Stand-in for a network printer: listens on 127.0.0.1 and keeps each print job (everything one connection
// sends until it closes) as a file job-N.prn in its folder.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Printer
{
	public class PrinterListener : IDisposable
	{
		readonly TcpListener listener;
		readonly string folder;
		readonly BlockingCollection<string> jobs = new BlockingCollection<string>();
		int jobCount;

		// Port 0 takes any free port; Port tells which.
		public PrinterListener(int port, string folder)
		{
			this.folder = folder;
			Directory.CreateDirectory(folder);
			listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			new Thread(Accept) { IsBackground = true }.Start();
		}

		public int Port
		{
			get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
		}

		// The path of the next job received, or null when none came within the timeout.
		public string WaitForJob(TimeSpan timeout)
		{
			return jobs.TryTake(out string path, timeout) ? path : null;
		}

		public void Dispose()
		{
			listener.Stop();
		}

		void Accept()
		{
			try
			{
				while (true)
				{
					TcpClient client = listener.AcceptTcpClient();
					new Thread(() => Receive(client)) { IsBackground = true }.Start();
				}
			}
			catch (SocketException)
			{
				// stopped
			}
			catch (InvalidOperationException)
			{
				// stopped before it listened again
			}
		}

		void Receive(TcpClient client)
		{
			string path = Path.Combine(folder, "job-" + Interlocked.Increment(ref jobCount) + ".prn");
			using (client)
			using (FileStream file = File.Create(path))
				client.GetStream().CopyTo(file);
			jobs.Add(path);
		}
	}
}
