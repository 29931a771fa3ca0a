using System;

namespace DrameTia
{
	// a stop of a driver's route: a client to visit or an order to deliver
	public class DriverRouteDetails : Java.Lang.Object
	{
		public int RouteId { get; set; }
		public int Stop { get; set; }
		public int ClientId { get; set; }
		public string ClientName { get; set; }
		public DriverRouteOrder Order { get; set; }
		public bool Deleted { get; set; }
	}
}
