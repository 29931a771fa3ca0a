using System;
using System.Collections.Generic;

namespace DrameTia
{
	// a unit a product family is sold in; Conversion says how many base units it holds
	public class UnitOfMeasure
	{
		public static List<UnitOfMeasure> List = new List<UnitOfMeasure>();

		public int Id { get; set; }
		public string Name { get; set; }
		public float Conversion { get; set; }
		public string FamilyId { get; set; }
		public bool IsBase { get; set; }
		public bool IsDefault { get; set; }
		public string OriginalId { get; set; }
	}
}
