using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;

namespace DrameTia
{
	// Keeps on the company's server, besides what the end of day sends, a copy of what the device holds: a backup of the
	// app's files (the configuration screens list and restore them), the finalized orders, the route and the truck's inventory.
	// A copy that doesn't reach the server is logged and the work goes on.
	public static class BackgroundDataSync
	{
		// the app's files, zipped as they stand under Config.CodeBase; the server lists it as device=salesman=id=time
		public static void ForceBackup()
		{
			var now = DateTime.Now;
			string name = string.Join("=", Config.DeviceId, Config.SalesmanId.ToString(CultureInfo.InvariantCulture),
				now.Ticks.ToString(CultureInfo.InvariantCulture), now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));

			SendFiles("BackgroundDataSyncBackupCommand", () => Directory.GetFiles(Config.CodeBase, "*", SearchOption.AllDirectories), name);
		}

		// the files of the finished orders; it runs apart, the screen goes on
		public static void SyncFinalizedOrders()
		{
			var files = Order.Orders.Where(x => x.Finished && !string.IsNullOrEmpty(x.Filename)).Select(x => x.Filename).ToList();
			ThreadPool.QueueUserWorkItem(state => SendFiles("BackgroundDataSyncOrdersCommand", () => files.Where(File.Exists)));
		}

		// the stops as RouteEx keeps them, after a first line that tells whether the day is over
		public static void SendRoute(bool endOfDay)
		{
			Send("BackgroundDataSyncRouteCommand", (endOfDay ? "ENDOFDAY" : "OPEN") + "\n" + (File.Exists(RouteEx.RoutesFile) ? File.ReadAllText(RouteEx.RoutesFile) : string.Empty));
		}

		// the units left on the truck
		public static void SendInventory(float currentInventory)
		{
			Send("BackgroundDataSyncInventoryCommand", currentInventory.ToString(CultureInfo.InvariantCulture));
		}

		static void Send(string command, string value)
		{
			try
			{
				NetAccess.Send(command, null, value);
			}
			catch (Exception ex)
			{
				Logger.CreateLog(ex);
			}
		}

		// the files zipped with their paths under Config.CodeBase, so a restore puts them back in place
		static void SendFiles(string command, Func<IEnumerable<string>> files, params string[] values)
		{
			string zip = Path.GetTempFileName();
			try
			{
				lock (FileOperationsLocker.lockFilesObject)
				{
					using (var archive = new ZipArchive(File.Create(zip), ZipArchiveMode.Create))
					{
						foreach (var file in files())
							archive.CreateEntryFromFile(file, Path.GetRelativePath(Config.CodeBase, file));
					}
				}
				NetAccess.Send(command, zip, values);
			}
			catch (Exception ex)
			{
				Logger.CreateLog(ex);
			}
			finally
			{
				File.Delete(zip);
			}
		}
	}
}
