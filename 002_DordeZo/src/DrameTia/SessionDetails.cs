/*
 * Holds one part of the work day, a customer visit or a break, with its start and end time and
 * position. It is turned into one comma-separated line of the session file and read back from it.
 * Times are written as ticks and numbers in the invariant culture, so a decimal comma never adds a
 * field.
 */
using System;
using System.Globalization;

namespace DrameTia
{
	// a part of the work day: a visit to a client or a break
	public class SessionDetails
	{
		public enum SessionDetailType
		{
			CustomerVisit,
			Break
		}

		public int clientId { get; set; }
		/// <summary>
		/// Written as its int value, so the enum's numbering must stay as it is for saved files to
		/// read back.
		/// </summary>
		public SessionDetailType detailType { get; set; }
		public DateTime startTime { get; set; }
		public DateTime endTime { get; set; }
		public double startLatitude { get; set; }
		public double startLongitude { get; set; }
		public double endLatitude { get; set; }
		public double endLongitude { get; set; }

		public SessionDetails(int clientId, SessionDetailType detailType)
		{
			this.clientId = clientId;
			this.detailType = detailType;
		}

		internal string Serialize()
		{
			var c = CultureInfo.InvariantCulture;
			// The fields are client, type, start ticks, end ticks, start latitude and longitude,
			// then end latitude and longitude; Deserialize reads the same positions, so both must
			// change together.
			return string.Join(",", clientId.ToString(c), ((int)detailType).ToString(c), startTime.Ticks.ToString(c), endTime.Ticks.ToString(c),
				startLatitude.ToString(c), startLongitude.ToString(c), endLatitude.ToString(c), endLongitude.ToString(c));
		}

		internal static SessionDetails Deserialize(string line)
		{
			var c = CultureInfo.InvariantCulture;
			var parts = line.Split(',');
			// Fewer than eight fields make the index throw; this isn't caught here.
			return new SessionDetails(Convert.ToInt32(parts[0], c), (SessionDetailType)Convert.ToInt32(parts[1], c))
			{
				startTime = new DateTime(Convert.ToInt64(parts[2], c)),
				endTime = new DateTime(Convert.ToInt64(parts[3], c)),
				startLatitude = Convert.ToDouble(parts[4], c),
				startLongitude = Convert.ToDouble(parts[5], c),
				endLatitude = Convert.ToDouble(parts[6], c),
				endLongitude = Convert.ToDouble(parts[7], c)
			};
		}
	}
}
