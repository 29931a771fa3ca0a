using System;

namespace DrameTia
{
	// a cycle count row counted in one item
	public class CCSingleTemplateLine : CCTemplateLine
	{
		public CycleCountItem Detail { get; set; }

		public override float Qty
		{
			get
			{
				if (Detail.UoM != null)
					return Detail.Qty * Detail.UoM.Conversion;
				return Detail.Qty;
			}
		}

		public override void Serialize(System.IO.StreamWriter writer)
		{
			Detail.Serialize(writer);
		}
	}
}
