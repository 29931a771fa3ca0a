/*
 * A truck with its driver and an optional inventory site, kept in one public static list.
 */
using System;
using System.Collections.Generic;

namespace DrameTia
{
	public class Truck : Java.Lang.Object
	{
		public static List<Truck> Trucks = new List<Truck>();

		public string Name { get; set; }
		public int DriverId { get; set; }
		public int? InventorySiteId { get; set; }
	}
}
