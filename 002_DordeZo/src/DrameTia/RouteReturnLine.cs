using System;

namespace DrameTia
{
	// a product's line of what comes back from the route at the end of the day, in base units
	public class RouteReturnLine
	{
		public Product Product { get; set; }
		public string Lot { get; set; }
		public DateTime Expiration { get; set; }
		public float Returns { get; set; }
		public float Dumps { get; set; }
		public float Unload { get; set; }
		public float Reships { get; set; }
		public float DamagedInTruck { get; set; }

		public RouteReturnLine()
		{
			Lot = string.Empty;
		}
	}
}
