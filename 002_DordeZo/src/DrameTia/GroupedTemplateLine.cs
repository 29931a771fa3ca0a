using System;
using System.Linq;
using System.Collections.Generic;

namespace DrameTia
{
	// a template row ordered in several details: one a lot, or one a weighed piece
	public class GroupedTemplateLine : TemplateLine
	{
		public List<OrderDetail> Details { get; set; }

		public GroupedTemplateLine()
		{
			Details = new List<OrderDetail>();
		}

		public override bool HasValue
		{
			get { return Details.Count > 0; }
		}

		public override double Amount
		{
			get { return Details.Sum(x => x.Sign * x.Amount(x.Order)); }
		}

		// the quantity in the base unit
		public override string TotalQtyString
		{
			get { return Details.Sum(x => x.Qty * (x.UnitOfMeasure != null ? x.UnitOfMeasure.Conversion : 1)).ToString(); }
		}

		public override float TotalWeight
		{
			get { return Details.Sum(x => x.LineWeight(x.Order)); }
		}

		public override bool ReadyToFinalize
		{
			get { return Details.Count > 0 && Details.All(x => LotEntered(x)); }
		}
	}
}
