/*
 * Sends device data to the server and fetches route data, each exchange being a NetAccess
 * conversation of HELO, the auth string, a command and its values, then Goodbye. Receive gives
 * back a temporary file, which the methods read and then delete, or null when the auth is refused,
 * in which case they return empty results. Static fields hold app status, and ActivityProvider
 * maps a step's screen name to the screen type the settings choose.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Android.App;

namespace DrameTia
{
	public partial class DataAccess : DataAccessEx
	{
		// kept by Config.SaveAppStatus
		public static bool ReceivedData;
		public static bool PendingLoadToAccept;
		public static DateTime LastEndOfDay;
		public static int WaitBeforeStart;

		// kept by Config.SaveAppStatus too
		public static string CommunicatorVersion;
		public static double LastLatitude;
		public static double LastLongitude;
		public static int RouteOrdersCount;

		/// <summary>
		/// The static constructor sets which column of an open invoice row holds each value before
		/// any static member of DataAccess is first used.
		/// </summary>
		static DataAccess()
		{
			// the columns of an open invoice row: client, number, amount, balance, date, due date
			OpenInvoiceClientIdIndex = 0;
			OpenInvoiceInvoiceNumberIndex = 1;
			OpenInvoiceAmountIndex = 2;
			OpenInvoiceBalanceIndex = 3;
			OpenInvoiceDateIndex = 4;
			OpenInvoiceDueDateIndex = 5;
		}

		// every batch on the device
		public static void SendTheOrders()
		{
			SendTheOrders(null);
		}

		// whether the server lets this device sync now
		public static bool CheckSyncAuthInfo()
		{
			// Unlike Receive, this reads a single string reply, and any answer other than "ok"
			// counts as no; the using block disposes the connection even when a step throws.
			using (var access = new NetAccess())
			{
				access.OpenConnection();
				access.WriteStringToNetwork("HELO");
				access.WriteStringToNetwork(Config.GetAuthString());
				access.WriteStringToNetwork("SyncAuthInfoCommand");
				string answer = access.ReadStringFromNetwork();
				access.WriteStringToNetwork("Goodbye");
				access.CloseConnection();
				return answer == "ok";
			}
		}

		public static bool SendCurrentSession(string file)
		{
			// the clock-out the time sheet just set
			if (Session.session != null)
				Session.session.Save();
			// Returns false without sending when no file exists, e.g. when no session was saved.
			if (!File.Exists(file))
				return false;
			NetAccess.Send("SessionCommand", file);
			return true;
		}

		public static bool SendClientLocation(Client client)
		{
			// The body is "id|latitude|longitude" in the invariant culture, e.g. "12|40.5|-3.7";
			// true is returned without looking at any reply.
			NetAccess.Send("ClientLocationCommand", null, string.Join("|", client.ClientId.ToString(CultureInfo.InvariantCulture),
				client.InsertedLatitude.ToString(CultureInfo.InvariantCulture), client.InsertedLongitude.ToString(CultureInfo.InvariantCulture)));
			return true;
		}

		// the counts of the visits, as AssetTracking.Save keeps them
		public static void SendAssetTracking()
		{
			// Saving first makes the file that is sent hold the latest counts.
			AssetTracking.Save();
			NetAccess.Send("AssetTrackingCommand", Path.Combine(Config.DataPath, "asset_tracking.cvs"));
		}

		#region routes made on the device

		public static void SaveRoute(string file)
		{
			NetAccess.Send("SaveRouteCommand", file);
		}

		// a zip of route files, as the screen made it from Config.EdittedRoutes
		public static void SaveMultipleRoutes(string zipFile)
		{
			// A random folder under the temp path keeps the files of one zip apart from any other.
			string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			System.IO.Compression.ZipFile.ExtractToDirectory(zipFile, folder);
			foreach (var file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
				SaveRoute(file);
			// Removes the extracted files only after every route is sent; if a send throws, the
			// folder stays.
			Directory.Delete(folder, true);
		}

		public static DriverRoute GetRouteForDriverShipDate(int driverId, DateTime date)
		{
			// Sends the driver id and the day's midnight ticks joined by "|", so any hour of the
			// same day gives the same request.
			string file = Receive("GetRouteForDriverShipDateCommand", driverId.ToString(CultureInfo.InvariantCulture) + "|" + date.Date.Ticks.ToString(CultureInfo.InvariantCulture));
			if (file == null)
				return null;
			// An empty reply file means the driver has no route that day, so the result is null.
			var route = new FileInfo(file).Length > 0 ? DriverRoute.Load(file) : null;
			File.Delete(file);
			return route;
		}

		// the clients the routes of that day already visit
		public static List<Client> GetClientsInRoute(DateTime date)
		{
			string file = Receive("GetClientsInRouteCommand", date.Date.Ticks.ToString(CultureInfo.InvariantCulture));
			if (file == null)
				return new List<Client>();
			// Each line is a client id; ids unknown on the device are skipped, and a non-numeric
			// line throws.
			var clients = File.ReadAllLines(file).Select(x => Client.Find(Convert.ToInt32(x, CultureInfo.InvariantCulture))).Where(x => x != null).ToList();
			File.Delete(file);
			return clients;
		}

		// the company's orders that no route takes yet
		public static List<DriverRouteOrder> GetOrdersToRoute()
		{
			string file = Receive("GetOrdersToRouteCommand");
			if (file == null)
				return new List<DriverRouteOrder>();
			// Each row holds nine fields in order: id, client id, client name, order number, type,
			// status, driver id, driver name and ship date ticks; a shorter row throws.
			var orders = File.ReadAllLines(file).Select(x => x.Split(DataLineSplitter)).Select(x => new DriverRouteOrder
			{
				Id = Convert.ToInt32(x[0], CultureInfo.InvariantCulture),
				ClientId = Convert.ToInt32(x[1], CultureInfo.InvariantCulture),
				ClientName = x[2],
				OrderNumber = x[3],
				OrderType = Convert.ToInt32(x[4], CultureInfo.InvariantCulture),
				OrderStatus = Convert.ToInt32(x[5], CultureInfo.InvariantCulture),
				DriverId = Convert.ToInt32(x[6], CultureInfo.InvariantCulture),
				DriverName = x[7],
				ShipDateTicks = Convert.ToInt64(x[8], CultureInfo.InvariantCulture)
			}).ToList();
			File.Delete(file);
			return orders;
		}

		// the ids, with commas between, of the orders someone changed on the server since the device got them
		public static string CheckOrderChangesBeforeSaveRoute(List<DriverRouteOrder> orders)
		{
			// One line per order with id, status, driver and ship date ticks, the values the
			// server compares with its own.
			string file = Receive("CheckOrderChangesCommand", string.Join("\n", orders.Select(x => string.Join(DataLineSplitter.ToString(),
				x.Id.ToString(CultureInfo.InvariantCulture), x.OrderStatus.ToString(CultureInfo.InvariantCulture), x.DriverId.ToString(CultureInfo.InvariantCulture),
				x.ShipDateTicks.ToString(CultureInfo.InvariantCulture)))));
			if (file == null)
				return string.Empty;
			string ids = File.ReadAllText(file);
			File.Delete(file);
			return ids;
		}

		#endregion

		// the invoice's signature as the server has it
		public static void GetExternalInvoiceSignature(Invoice invoice)
		{
			string file = Receive("InvoiceSignatureCommand", invoice.InvoiceId.ToString(CultureInfo.InvariantCulture));
			if (file == null)
				return;
			// An empty reply leaves the invoice's signature as it was.
			if (new FileInfo(file).Length > 0)
				invoice.Signature = File.ReadAllBytes(file);
			File.Delete(file);
		}

		// the screen the company uses for a step of the work
		public static class ActivityProvider
		{
			public static Activity CreateActivity(string name, Client client = null)
			{
				// Example: "OrderCreditActivity" with no CreditScreen setting becomes
				// "NewCreditTemplateActivity"; names not listed pass through unchanged.
				switch (name)
				{
					case "OrderDetailsActivity":
						// Checks the configured OrderScreen first, then the full template when
						// UseFullTemplate is set, else the previously ordered template.
						name = !string.IsNullOrEmpty(Config.OrderScreen) ? Config.OrderScreen : Config.UseFullTemplate ? "FullTemplateActivity" : "PreviouslyOrderedTemplateActivity";
						break;
					case "OrderCreditActivity":
						name = !string.IsNullOrEmpty(Config.CreditScreen) ? Config.CreditScreen : "NewCreditTemplateActivity";
						break;
					case "AddItemActivity":
						name = !string.IsNullOrEmpty(Config.AddItemScreen) ? Config.AddItemScreen : name;
						break;
					case "CategoriesActivity":
						name = !string.IsNullOrEmpty(Config.CategoriesScreen) ? Config.CategoriesScreen : name;
						break;
				}
				// Looks the type up in this assembly under "CalbeRix."; GetType with true throws
				// when no such type exists, and CreateInstance needs a parameterless constructor.
				return (Activity)Activator.CreateInstance(typeof(DataAccess).Assembly.GetType("CalbeRix." + name, true));
			}
		}
	}
}
