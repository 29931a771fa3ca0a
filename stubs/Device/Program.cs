// Stand-in for an Android phone running the app (the host's device): starts the launcher activity of
// 002_DordeZo/Properties/AndroidManifest.xml, writes the screen, and takes one command a line from standard input.
// Usage: Device [--data FOLDER] [--manifest PATH] [--device-id ID] [--printers HOST:PORT,...]  (commands: see Phone; "quit" ends)
// --printers: the network printers paired with the phone
using System;
using System.Text.RegularExpressions;

namespace Device
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			string data = Environment.GetEnvironmentVariable("DORDEZO_DEVICE_DATA");
			string manifest = null;
			string printers = null;
			for (int i = 0; i + 1 < args.Length; i += 2)
			{
				if (args[i] == "--data")
					data = args[i + 1];
				else if (args[i] == "--manifest")
					manifest = args[i + 1];
				else if (args[i] == "--device-id")
					Android.App.Host.AndroidId = args[i + 1];
				else if (args[i] == "--printers")
					printers = args[i + 1];
			}
			var phone = Phone.Start(manifest, data, printers);
			Console.Write(phone.Screen());
			string line;
			while ((line = Console.ReadLine()) != null)
			{
				// a # after a space starts a comment
				line = Regex.Replace(line, @"(^|\s)#.*", "");
				if (line.Trim() == "quit")
					break;
				if (line.Trim().Length == 0)
					continue;
				Console.WriteLine("> " + line.Trim());
				Console.Write(phone.Do(line));
			}
			return 0;
		}
	}
}
