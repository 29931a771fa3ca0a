/*
 * Holds a driver's route as a list of stops, each with the order it may deliver, and moves the
 * route to and from an xml file. Save writes the route's fields as attributes and one Detail
 * element for each stop, including deleted stops. Load reads back the same element and attribute
 * names, so the two methods must change together. Date and Driver are worked out again on each
 * read from DateTicks and DriverId.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Collections.Generic;
using System.Globalization;

namespace DrameTia
{
	// a route made on the device for a driver, kept in an xml file until it's sent
	public class DriverRoute
	{
		public long DateTicks { get; set; }
		public int DriverId { get; set; }
		public bool Locked { get; set; }
		public List<DriverRouteDetails> Details { get; set; }

		public DriverRoute()
		{
			Details = new List<DriverRouteDetails>();
		}

		public DateTime Date
		{
			get { return new DateTime(DateTicks); }
		}

		public Salesman Driver
		{
			// Searches Salesman.List on each read and gives null when no salesman has this
			// DriverId.
			get { return Salesman.List.FirstOrDefault(x => x.Id == DriverId); }
		}

		public void Save(string file)
		{
			// Null names are written as empty strings, so after Load they come back as "" rather
			// than null. An Order child is written only when the stop has one. An order's Selected
			// flag isn't written, so after Load it is false.
			var root = new XElement("DriverRoute", new XAttribute("DateTicks", DateTicks), new XAttribute("DriverId", DriverId), new XAttribute("Locked", Locked),
				Details.Select(d => new XElement("Detail", new XAttribute("RouteId", d.RouteId), new XAttribute("Stop", d.Stop), new XAttribute("ClientId", d.ClientId),
					new XAttribute("ClientName", d.ClientName ?? string.Empty), new XAttribute("Deleted", d.Deleted),
					d.Order == null ? null : new XElement("Order", new XAttribute("Id", d.Order.Id), new XAttribute("ClientId", d.Order.ClientId),
						new XAttribute("ClientName", d.Order.ClientName ?? string.Empty), new XAttribute("OrderNumber", d.Order.OrderNumber ?? string.Empty),
						new XAttribute("OrderType", d.Order.OrderType), new XAttribute("OrderStatus", d.Order.OrderStatus), new XAttribute("DriverId", d.Order.DriverId),
						new XAttribute("DriverName", d.Order.DriverName ?? string.Empty), new XAttribute("ShipDateTicks", d.Order.ShipDateTicks)))));
			root.Save(file);
		}

		public static DriverRoute Load(string file)
		{
			// A missing file gives null rather than an exception.
			if (!File.Exists(file))
				return null;

			var root = XElement.Load(file);
			// Casting a missing attribute to int, long or bool throws, while casting a missing
			// attribute to string gives null.
			var route = new DriverRoute { DateTicks = (long)root.Attribute("DateTicks"), DriverId = (int)root.Attribute("DriverId"), Locked = (bool)root.Attribute("Locked") };
			foreach (var d in root.Elements("Detail"))
			{
				var detail = new DriverRouteDetails { RouteId = (int)d.Attribute("RouteId"), Stop = (int)d.Attribute("Stop"), ClientId = (int)d.Attribute("ClientId"),
					ClientName = (string)d.Attribute("ClientName"), Deleted = (bool)d.Attribute("Deleted") };
				// A stop without an Order element keeps Order null, just as Save left it.
				var o = d.Element("Order");
				if (o != null)
					detail.Order = new DriverRouteOrder { Id = (int)o.Attribute("Id"), ClientId = (int)o.Attribute("ClientId"), ClientName = (string)o.Attribute("ClientName"),
						OrderNumber = (string)o.Attribute("OrderNumber"), OrderType = (int)o.Attribute("OrderType"), OrderStatus = (int)o.Attribute("OrderStatus"),
						DriverId = (int)o.Attribute("DriverId"), DriverName = (string)o.Attribute("DriverName"), ShipDateTicks = (long)o.Attribute("ShipDateTicks") };
				route.Details.Add(detail);
			}
			return route;
		}
	}
}
