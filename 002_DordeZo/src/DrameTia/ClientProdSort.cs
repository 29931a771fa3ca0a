using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;

namespace DrameTia
{
	// the order the salesman put a client's products in, product ids in a row
	public class ClientProdSort
	{
		static Dictionary<int, List<int>> sorts = new Dictionary<int, List<int>>();

		// the sort the server keeps in the client's PRODSORT field: product ids separated by commas
		public static void CreateSort(int clientId, string sort)
		{
			sorts[clientId] = sort.Split(',').Where(x => !string.IsNullOrEmpty(x)).Select(x => Convert.ToInt32(x, CultureInfo.InvariantCulture)).ToList();
		}

		// Keeps the new order of the lines and writes it to the file sent to the server.
		public static void ChangeSort(int clientId, List<DailyParLevelLine> lines)
		{
			sorts[clientId] = lines.Select(x => x.Product.ProductId).ToList();

			lock (FileOperationsLocker.lockFilesObject)
			{
				var rows = File.Exists(Config.ClientProdSortFile) ? File.ReadAllLines(Config.ClientProdSortFile).ToList() : new List<string>();
				string id = clientId.ToString(CultureInfo.InvariantCulture);
				rows.RemoveAll(x => x.Split('\u0014')[0] == id);
				rows.Add(id + "\u0014" + string.Join(",", sorts[clientId].Select(x => x.ToString(CultureInfo.InvariantCulture))));
				File.WriteAllLines(Config.ClientProdSortFile, rows);
			}
		}

		public static void Clear()
		{
			sorts.Clear();
		}
	}
}
