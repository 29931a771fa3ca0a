using System;

namespace DrameTia
{
	// where an order of the route stands; the route screens show the name with spaces for '_'
	public enum OrderStatus
	{
		Pending,
		In_Route,
		Delivered,
		Not_Delivered,
		Voided
	}
}
