/*
 * Answers the row's figures from its single order detail: with none, the row has no value, zero
 * amount, quantity and weight, and is not ready; otherwise Amount carries Detail.Sign and a lot
 * product waits for its lot.
 */
using System;

namespace DrameTia
{
	// a template row ordered in one detail
	public class StandartTemplateLine : TemplateLine
	{
		public OrderDetail Detail { get; set; }

		public override bool HasValue
		{
			get { return Detail != null; }
		}

		public override double Amount
		{
			get { return Detail == null ? 0 : Detail.Sign * Detail.Amount(Detail.Order); }
		}

		public override string TotalQtyString
		{
			get
			{
				if (Detail == null)
					return "0";
				return Detail.Qty.ToString() + (Detail.UnitOfMeasure != null ? " " + Detail.UnitOfMeasure.Name : "");
			}
		}

		public override float TotalWeight
		{
			get { return Detail == null ? 0 : Detail.LineWeight(Detail.Order); }
		}

		public override bool ReadyToFinalize
		{
			get { return Detail != null && LotEntered(Detail); }
		}
	}
}
