using System;

namespace DrameTia
{
	// the shipment the salesman is delivering, closed at the end of the day
	public class Shipment
	{
		public static Shipment CurrentShipment;

		public int Id { get; set; }
	}
}
