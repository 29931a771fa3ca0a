using System;
using System.Linq;
using System.Collections.Generic;

namespace DrameTia
{
	// a reason the salesman gives: for a return, a dump, no delivery, no service...
	public class Reason
	{
		// the bits of AvailableIn past the reason types
		public enum AvailableInTypes
		{
			DumpWindow = 32
		}

		static List<Reason> list = new List<Reason>();

		public int Id { get; set; }
		public string Description { get; set; }
		// the ReasonType bits the reason is offered in
		public int AvailableIn { get; set; }

		public static void Clear()
		{
			list.Clear();
		}

		public static Reason Find(int reasonId)
		{
			return list.FirstOrDefault(x => x.Id == reasonId);
		}

		public static List<Reason> GetReasonsByType(ReasonType type)
		{
			return list.Where(x => (x.AvailableIn & (int)type) > 0).ToList();
		}
	}
}
