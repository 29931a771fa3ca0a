using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DrameTia
{
	// the rows of the deliveries file (LoadPendingDeliveries): orders and details in the layout of the load orders
	public partial class DataAccess : DataAccessEx
	{
		// the orders of the file being read, for its route stops
		static Dictionary<int, Order> routeOrders = new Dictionary<int, Order>();

		// id, client
		static void CreateBatch(string[] currentrow, Dictionary<int, Batch> batches)
		{
			int clientId = Convert.ToInt32(currentrow[1], CultureInfo.InvariantCulture);
			var batch = new Batch(Client.Find(clientId) ?? Client.CreateTemporalClient(clientId));
			batch.Id = Batch.List.Select(x => x.Id).Concat(batches.Values.Select(x => x.Id)).DefaultIfEmpty(0).Max() + 1;
			batches[Convert.ToInt32(currentrow[0], CultureInfo.InvariantCulture)] = batch;
		}

		// a load order row whose third field is the batch
		static void CreateOrder(string[] currentrow, Dictionary<int, Batch> batches, Dictionary<int, Order> loadOrders)
		{
			routeOrders = loadOrders;
			var order = CreateLoadOrder(currentrow);
			if (order == null)
				return;
			Batch batch;
			if (batches.TryGetValue(Convert.ToInt32(currentrow[2], CultureInfo.InvariantCulture), out batch))
				order.BatchId = batch.Id;
			loadOrders[order.OriginalOrderId] = order;
		}

		// a load order detail row whose second field is the order
		static void CreateOrderDetails(string[] currentrow, Dictionary<int, Batch> batches, Dictionary<int, Order> loadOrders)
		{
			Order order;
			if (loadOrders.TryGetValue(Convert.ToInt32(currentrow[1], CultureInfo.InvariantCulture), out order))
				CreateLoadDetails(currentrow, order);
		}

		// id, client, date, stop, order
		static void CreateRouteEX(string[] currentrow)
		{
			var route = new RouteEx
			{
				Id = Convert.ToInt32(currentrow[0], CultureInfo.InvariantCulture),
				Client = Client.Find(Convert.ToInt32(currentrow[1], CultureInfo.InvariantCulture)),
				Date = Convert.ToDateTime(currentrow[2], CultureInfo.InvariantCulture),
				Stop = Convert.ToInt32(currentrow[3], CultureInfo.InvariantCulture),
				FromDelivery = true
			};
			Order order;
			if (currentrow.Length > 4 && routeOrders.TryGetValue(Convert.ToInt32(currentrow[4], CultureInfo.InvariantCulture), out order))
				route.Order = order;
			if (route.Client == null)
			{
				Logger.CreateLog("CreateRouteEX has no client: " + Concatenate(currentrow));
				return;
			}
			RouteEx.Routes.Add(route);
		}
	}
}
