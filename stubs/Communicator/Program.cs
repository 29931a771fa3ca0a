// Stand-in for the company's server (the "Communicator" the DordeZo app syncs with), as a console program:
//   Communicator [port] [data folder]     (defaults: 9420 and the data folder beside the program)
using System;
using System.Globalization;
using System.IO;
using System.Threading;

namespace Communicator
{
	public static class Program
	{
		public static void Main(string[] args)
		{
			int port = args.Length > 0 ? Convert.ToInt32(args[0], CultureInfo.InvariantCulture) : 9420;
			string data = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "data");

			using (var server = new CommunicatorServer(data, port))
			{
				server.Start();
				Console.WriteLine("Communicator {0} on 127.0.0.1:{1}, data in {2}", CommunicatorServer.Version, server.Port, server.Company.Folder);
				var stop = new ManualResetEvent(false);
				Console.CancelKeyPress += (sender, e) =>
				{
					e.Cancel = true;
					stop.Set();
				};
				stop.WaitOne();
			}
		}
	}
}
