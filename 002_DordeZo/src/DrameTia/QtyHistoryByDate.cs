using System;

namespace DrameTia
{
	// a quantity a client took on a day
	public class QtyHistoryByDate
	{
		public float qty { get; set; }
		public DateTime historyDate { get; set; }
	}
}
