using System;
using System.Collections.Generic;

namespace DrameTia
{
	// the warehouse a route's inventory site belongs to
	public class RoutesWarehouseRelation
	{
		public static List<RoutesWarehouseRelation> List = new List<RoutesWarehouseRelation>();

		public int RouteSiteId { get; set; }
		public int LocationSiteId { get; set; }
		public string LocateName { get; set; }
	}
}
