using System;

namespace DrameTia
{
	// a kind of credit the salesman picks for a returned item: damaged (dump) or not, and its reason
	public class CreditType
	{
		public string Description { get; set; }
		public bool Damaged { get; set; }
		public int ReasonId { get; set; }

		public override string ToString()
		{
			return Description;
		}
	}
}
