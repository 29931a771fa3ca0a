/*
 * Holds par changes per client, product and weekday, with counted, sold and credit figures, in the
 * shared Histories list. Save rewrites the whole file under FileOperationsLocker.lockFilesObject.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;

namespace DrameTia
{
	public class ParLevelHistory
	{
		public static List<ParLevelHistory> Histories = new List<ParLevelHistory>();

		public Client Client { get; set; }
		public Product Product { get; set; }
		public int DayOfWeek { get; set; }
		public float OldPar { get; set; }
		public float NewPar { get; set; }
		public DateTime Date { get; set; }
		public float Counted { get; set; }
		public float Sold { get; set; }
		public float Credit { get; set; }
		public string Department { get; set; }

		// Keeps the histories in the file DataAccess.LoadParLevelHistory reads, a row each.
		public static void Save()
		{
			lock (FileOperationsLocker.lockFilesObject)
			{
				using (StreamWriter writer = new StreamWriter(Config.ParLevelHistoryFile))
				{
					// Ids are numbered from 1 in list order on each save, so an entry's id can
					// change between saves.
					int id = 0;
					foreach (var h in Histories)
					{
						id++;
						// Every field is converted with invariant culture, so a par of 2.5 is
						// written as 2.5 on any locale. A null department is written as empty.
						writer.WriteLine(string.Join("\u0014", new object[] { id, h.Client.ClientId, h.Product.ProductId, h.DayOfWeek, h.OldPar, h.NewPar,
							h.Date.ToString(CultureInfo.InvariantCulture), h.Counted, h.Sold, h.Credit, h.Department ?? string.Empty }
							.Select(x => Convert.ToString(x, CultureInfo.InvariantCulture))));
					}
				}
			}
		}
	}
}
