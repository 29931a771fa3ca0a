using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;

namespace DrameTia
{
	// the quantity a client's stock of a product is to be brought up to
	public class BuildToQty
	{
		public static List<BuildToQty> List = new List<BuildToQty>();

		public int ClientId { get; set; }
		public int ProductId { get; set; }
		public float Qty { get; set; }

		static string BuildToQtyFile
		{
			get { return Path.Combine(Config.DataPath, "build_to_qty.cvs"); }
		}

		// Keeps the list a row each as DataAccess.LoadBuildToQty reads it: product, client, quantity.
		public static void SaveList()
		{
			lock (FileOperationsLocker.lockFilesObject)
			{
				File.WriteAllLines(BuildToQtyFile, List.Select(x => string.Join("\u0014", x.ProductId.ToString(CultureInfo.InvariantCulture),
					x.ClientId.ToString(CultureInfo.InvariantCulture), x.Qty.ToString(CultureInfo.InvariantCulture))));
			}
		}
	}
}
