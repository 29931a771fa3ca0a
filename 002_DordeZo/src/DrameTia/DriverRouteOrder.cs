/*
 * Keeps a deliverable order's fields flat, as numbers and strings, so DriverRoute can store each
 * one as an xml attribute; ShipDate is rebuilt from ShipDateTicks on each read.
 */
using System;

namespace DrameTia
{
	// an order of the server that a route can deliver
	public class DriverRouteOrder : Java.Lang.Object
	{
		public int Id { get; set; }
		public int ClientId { get; set; }
		public string ClientName { get; set; }
		public string OrderNumber { get; set; }
		public int OrderType { get; set; }
		public int OrderStatus { get; set; }
		public int DriverId { get; set; }
		public string DriverName { get; set; }
		public long ShipDateTicks { get; set; }
		public bool Selected { get; set; }

		public DateTime ShipDate
		{
			get { return new DateTime(ShipDateTicks); }
		}
	}
}
