// Stand-in for a network printer, as a program: Printer PORT FOLDER listens on 127.0.0.1:PORT and keeps each job
// received in FOLDER, printing a line for each, until it is stopped.
using System;
using System.IO;

namespace Printer
{
	class Program
	{
		static void Main(string[] args)
		{
			using (PrinterListener printer = new PrinterListener(int.Parse(args[0]), args[1]))
			{
				Console.WriteLine("Printer listening on 127.0.0.1:" + printer.Port + ", keeping jobs in " + Path.GetFullPath(args[1]));
				while (true)
				{
					string job = printer.WaitForJob(TimeSpan.FromHours(1));
					if (job != null)
						Console.WriteLine("Received " + new FileInfo(job).Length + " bytes: " + job);
				}
			}
		}
	}
}
