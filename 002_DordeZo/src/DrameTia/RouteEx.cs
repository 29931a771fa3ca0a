using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;

namespace DrameTia
{
	// a stop of the salesman's route: a client to visit on a day, or an order to deliver
	public class RouteEx
	{
		public static List<RouteEx> Routes = new List<RouteEx>();

		public int Id { get; set; }
		public DateTime Date { get; set; }
		public Client Client { get; set; }
		public Order Order { get; set; }
		public int Stop { get; set; }
		// made from a delivery, not from the route the server gave
		public bool FromDelivery { get; set; }
		// visited: when and where the stop was closed
		public bool Closed { get; set; }
		public DateTime When { get; set; }
		public double Latitude { get; set; }
		public double Longitude { get; set; }

		// the orders that closed the stop
		List<string> closedBy = new List<string>();

		internal static string RoutesFile
		{
			get { return Path.Combine(Config.DataPath, "route.cvs"); }
		}

		public void AddOrderToStop(string orderUniqueId)
		{
			if (!closedBy.Contains(orderUniqueId))
				closedBy.Add(orderUniqueId);
			Closed = true;
			When = DateTime.Now;
			Save();
		}

		public void RemoveOrderFromStop(string orderUniqueId)
		{
			closedBy.Remove(orderUniqueId);
			Closed = closedBy.Count > 0;
			Save();
		}

		public static void ClearAll()
		{
			Routes.Clear();
		}

		public static bool ContainsOrder(int orderId)
		{
			return Routes.Any(x => x.Order != null && x.Order.OrderId == orderId);
		}

		// the client's next stop from today on
		public static RouteEx GetNextVisit(int clientId)
		{
			return Routes.Where(x => x.Client != null && x.Client.ClientId == clientId && x.Date.Date >= DateTime.Today).OrderBy(x => x.Date).FirstOrDefault();
		}

		// Reads back the stops Save kept that came with the deliveries still on the device (the server's route comes with its table).
		public static void Load()
		{
			if (!File.Exists(RoutesFile))
				return;
			var c = CultureInfo.InvariantCulture;
			Routes.RemoveAll(x => x.FromDelivery);
			foreach (var parts in File.ReadAllLines(RoutesFile).Select(x => x.Split('\u0014')).Where(x => x[5] == "1"))
			{
				var order = Order.Orders.FirstOrDefault(x => x.UniqueId == parts[3]);
				if (order == null)
					continue;
				Routes.Add(new RouteEx { Id = Convert.ToInt32(parts[0], c), Date = new DateTime(Convert.ToInt64(parts[1], c)), Client = Client.Find(Convert.ToInt32(parts[2], c)),
					Order = order, Stop = Convert.ToInt32(parts[4], c), FromDelivery = true, Closed = parts[6] == "1", When = new DateTime(Convert.ToInt64(parts[7], c)),
					Latitude = Convert.ToDouble(parts[8], c), Longitude = Convert.ToDouble(parts[9], c), closedBy = parts[10].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList() });
			}
		}

		// Keeps the stops a row each: id, date, client, order, stop, from delivery, closed, when, latitude, longitude, the orders that closed it.
		public static void Save()
		{
			var c = CultureInfo.InvariantCulture;
			lock (FileOperationsLocker.lockFilesObject)
			{
				File.WriteAllLines(RoutesFile, Routes.Select(x => string.Join("\u0014", x.Id.ToString(c), x.Date.Ticks.ToString(c),
					(x.Client != null ? x.Client.ClientId : 0).ToString(c), x.Order != null ? x.Order.UniqueId : string.Empty, x.Stop.ToString(c),
					x.FromDelivery ? "1" : "0", x.Closed ? "1" : "0", x.When.Ticks.ToString(c), x.Latitude.ToString(c), x.Longitude.ToString(c), string.Join(",", x.closedBy))));
			}
		}
	}
}
