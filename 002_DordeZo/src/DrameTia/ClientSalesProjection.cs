using System;
using System.Linq;
using System.Collections.Generic;

namespace DrameTia
{
	// what a client is expected to buy of each product until its next service, from its sales history
	public class ClientSalesProjection
	{
		public static List<ClientSalesProjection> List = new List<ClientSalesProjection>();

		public Client Client { get; set; }
		public DateTime NextServiceDate { get; private set; }

		// the day the projection counts from and the day it covers until
		DateTime fromDate;
		DateTime untilDate;

		public static ClientSalesProjection CalculateProjection(Client client)
		{
			var projection = new ClientSalesProjection { Client = client };
			var next = RouteEx.Routes.Where(x => x.Client != null && x.Client.ClientId == client.ClientId && x.Date > DateTime.Today).OrderBy(x => x.Date).FirstOrDefault();
			projection.SetNextServiceDate(next != null ? next.Date : DateTime.MinValue);

			lock (List)
			{
				List.RemoveAll(x => x.Client.ClientId == client.ClientId);
				List.Add(projection);
			}
			return projection;
		}

		public static void Clear()
		{
			List.Clear();
		}

		// a visit today that has to last until the given date
		public void SetNextServiceDate(DateTime date)
		{
			NextServiceDate = date;
			fromDate = DateTime.Today;
			untilDate = date;
		}

		// a load delivered on the given date that has to last until the client's following service
		public void SetNextServiceDateForLoad(DateTime date, DateTime followingService)
		{
			NextServiceDate = date;
			fromDate = date;
			untilDate = followingService;
		}

		public List<OrderHistory> GetSalesHistory()
		{
			return OrderHistory.History.Where(x => x.ClientId == Client.ClientId).OrderByDescending(x => x.When).ToList();
		}

		public List<OrderHistory> GetSalesHistoryForProduct(Product product)
		{
			return GetSalesHistory().Where(x => x.ProductId == product.ProductId).ToList();
		}

		// the product's daily sales over its history times the days to cover
		public double GetProjectionForProduct(Product product)
		{
			var history = GetSalesHistoryForProduct(product);
			if (history.Count == 0 || untilDate <= fromDate)
				return 0;

			double days = (DateTime.Today - history.Min(x => x.When).Date).TotalDays;
			if (days < 1)
				days = 1;

			double perDay = history.Sum(x => x.Invoice_Qty) / days;
			return Math.Round(perDay * (untilDate - fromDate).TotalDays, Config.Round);
		}
	}
}
