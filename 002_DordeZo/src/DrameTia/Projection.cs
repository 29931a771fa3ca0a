using System;
using System.Linq;
using System.Collections.Generic;

namespace DrameTia
{
	// the quantity the server projects a client takes of a product on each day of the week
	public class Projection
	{
		public static List<Projection> List = new List<Projection>();

		public int ClientId { get; set; }
		public int ProductId { get; set; }
		public double Sunday { get; set; }
		public double Monday { get; set; }
		public double Tuesday { get; set; }
		public double Wednesday { get; set; }
		public double Thursday { get; set; }
		public double Friday { get; set; }
		public double Saturday { get; set; }

		double ForDay(DayOfWeek day)
		{
			switch (day)
			{
				case DayOfWeek.Sunday: return Sunday;
				case DayOfWeek.Monday: return Monday;
				case DayOfWeek.Tuesday: return Tuesday;
				case DayOfWeek.Wednesday: return Wednesday;
				case DayOfWeek.Thursday: return Thursday;
				case DayOfWeek.Friday: return Friday;
				default: return Saturday;
			}
		}

		// Puts in the order the client's projected quantities for the day it ships.
		public static void AddProjectionValues(Order order, DateTime date)
		{
			foreach (var projection in List.Where(x => x.ClientId == order.Client.ClientId))
			{
				float qty = (float)projection.ForDay(date.DayOfWeek);
				var product = Product.Find(projection.ProductId, false);
				if (qty <= 0 || product == null)
					continue;

				var detail = new OrderDetail(product, qty, order);
				detail.ExpectedPrice = Product.GetPriceForProduct(product, order.Client, false, false);
				detail.Price = detail.ExpectedPrice;
				order.AddDetail(detail);
			}
		}
	}
}
