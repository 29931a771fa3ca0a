/*
 * A named price level with its id, kept in the shared static List.
 */
using System;
using System.Collections.Generic;

namespace DrameTia
{
	public class PriceLevel
	{
		public static List<PriceLevel> List = new List<PriceLevel>();

		public int Id { get; set; }
		public string Name { get; set; }
	}
}
