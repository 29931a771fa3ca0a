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
