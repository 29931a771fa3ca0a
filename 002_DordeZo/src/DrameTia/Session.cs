/*
 * Holds the current work day in static fields: one Session, its list of details and the selected
 * detail. AddDetail, DeleteDetail and EditDetail each rewrite the whole session file, with the
 * session in the first line and one serialized detail in each line after it. LoadFromFile reads
 * that layout back from any path. The details live in a static list shared by every Session
 * instance, not in the instance.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;

namespace DrameTia
{
	// the salesman's work day for the time sheet: clock in, clock out and what happened between
	public class Session
	{
		/// <summary>
		/// The current day's session; the details below belong to it.
		/// </summary>
		public static Session session;
		public static List<SessionDetails> sessionDetails = new List<SessionDetails>();
		public static SessionDetails selectedDetail;

		public string SessionUniqueId { get; set; }
		public int SalesmanId { get; set; }
		public DateTime ClockIn { get; set; }
		public DateTime ClockOut { get; set; }
		public double StartLatitude { get; set; }
		public double StartLongitude { get; set; }
		public double EndLatitude { get; set; }
		public double EndLongitude { get; set; }

		public Session()
		{
		}

		public Session(int salesmanId, DateTime clockIn)
		{
			// The N format gives 32 hex digits without dashes, so the id holds no comma to split
			// the line.
			SessionUniqueId = Guid.NewGuid().ToString("N");
			SalesmanId = salesmanId;
			ClockIn = clockIn;
		}

		static string SessionFile
		{
			get { return Path.Combine(Config.SessionPath, "SessionFile.cvs"); }
		}

		public void AddDetail(SessionDetails detail)
		{
			sessionDetails.Add(detail);
			Save();
		}

		public void DeleteDetail(SessionDetails detail)
		{
			// SessionDetails doesn't override Equals, so this removes only the very object passed,
			// which must come from sessionDetails.
			sessionDetails.Remove(detail);
			Save();
		}

		// ends the detail at the time and place given
		public void EditDetail(SessionDetails detail, DateTime endTime, double latitude, double longitude)
		{
			detail.endTime = endTime;
			detail.endLatitude = latitude;
			detail.endLongitude = longitude;
			Save();
		}

		/// <summary>
		/// Only the list in memory is emptied; the file keeps the old details until the next Save.
		/// </summary>
		public void ClearDetails()
		{
			sessionDetails.Clear();
		}

		// the file: the session in the first row, a detail in each of the others
		public void Save()
		{
			var c = CultureInfo.InvariantCulture;
			var lines = new List<string>();
			lines.Add(string.Join(",", SessionUniqueId, SalesmanId.ToString(c), ClockIn.Ticks.ToString(c), ClockOut.Ticks.ToString(c), StartLatitude.ToString(c),
				StartLongitude.ToString(c), EndLatitude.ToString(c), EndLongitude.ToString(c)));
			lines.AddRange(sessionDetails.Select(x => x.Serialize()));
			File.WriteAllLines(SessionFile, lines);
		}

		public void LoadFromFile(string path)
		{
			var c = CultureInfo.InvariantCulture;
			var lines = File.ReadAllLines(path);
			// The first line must hold the eight session fields; an empty file makes lines[0]
			// throw.
			var parts = lines[0].Split(',');
			SessionUniqueId = parts[0];
			SalesmanId = Convert.ToInt32(parts[1], c);
			ClockIn = new DateTime(Convert.ToInt64(parts[2], c));
			ClockOut = new DateTime(Convert.ToInt64(parts[3], c));
			StartLatitude = Convert.ToDouble(parts[4], c);
			StartLongitude = Convert.ToDouble(parts[5], c);
			EndLatitude = Convert.ToDouble(parts[6], c);
			EndLongitude = Convert.ToDouble(parts[7], c);
			// This swaps in a new static list, so code holding the old list won't see the loaded
			// details.
			sessionDetails = lines.Skip(1).Select(SessionDetails.Deserialize).ToList();
		}
	}
}
