using System;
using System.Collections.Generic;

namespace DrameTia
{
	// a product of the route return, returned in one line a lot
	public class RRGroupedLine
	{
		public Product Product { get; set; }
		public List<RouteReturnLine> Details { get; set; }

		public RRGroupedLine()
		{
			Details = new List<RouteReturnLine>();
		}
	}
}
