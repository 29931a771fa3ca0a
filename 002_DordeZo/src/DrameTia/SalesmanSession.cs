/*
 * Tracks pairs of clock in and clock out times. They are loaded from the file when the class is
 * first used and the whole file is rewritten after each change. A session whose End is still
 * DateTime.MinValue is open. StartSession and CloseSession do nothing when the state already
 * matches, so calling one twice neither opens nor closes twice.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;

namespace DrameTia
{
	// the salesman's clock in and clock out of the day
	public class SalesmanSession
	{
		public static List<SalesmanSession> Sessions = Load();

		public DateTime Start { get; set; }
		public DateTime End { get; set; }

		static string SessionsFile
		{
			get { return Path.Combine(Config.SessionPath, "salesman_sessions.cvs"); }
		}

		public static bool ClockedOut
		{
			// With no sessions yet this counts as clocked out, so the first StartSession opens
			// one.
			get { return Sessions.Count == 0 || Sessions.Last().End != DateTime.MinValue; }
		}

		public static void StartSession()
		{
			if (!ClockedOut)
				return;
			Sessions.Add(new SalesmanSession { Start = DateTime.Now });
			Save();
		}

		public static void CloseSession()
		{
			if (ClockedOut)
				return;
			Sessions.Last().End = DateTime.Now;
			Save();
		}

		static void Save()
		{
			File.WriteAllLines(SessionsFile, Sessions.Select(x => x.Start.Ticks.ToString(CultureInfo.InvariantCulture) + "," + x.End.Ticks.ToString(CultureInfo.InvariantCulture)));
		}

		static List<SalesmanSession> Load()
		{
			var list = new List<SalesmanSession>();
			if (File.Exists(SessionsFile))
			{
				foreach (var line in File.ReadAllLines(SessionsFile))
				{
					var parts = line.Split(',');
					// Each line is start ticks, a comma, then end ticks; an End of 0 ticks reads
					// back as DateTime.MinValue, so an open session stays open across restarts.
					list.Add(new SalesmanSession { Start = new DateTime(Convert.ToInt64(parts[0], CultureInfo.InvariantCulture)), End = new DateTime(Convert.ToInt64(parts[1], CultureInfo.InvariantCulture)) });
				}
			}
			return list;
		}
	}
}
