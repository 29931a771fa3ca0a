using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;

namespace DrameTia
{
	public class ParLevel
	{
		public static List<ParLevel> List = new List<ParLevel>();

		public Product Product { get; set; }
		public float Qty { get; set; }

		public static void SaveList()
		{
			lock (FileOperationsLocker.lockFilesObject)
			{
				using (StreamWriter writer = new StreamWriter(Config.ParLevelFile))
				{
					foreach (var par in List)
						writer.WriteLine(par.Product.ProductId.ToString(CultureInfo.InvariantCulture) + "\u0014" + par.Qty.ToString(CultureInfo.InvariantCulture));
				}
			}
		}

		public static void LoadList()
		{
			List.Clear();
			if (!File.Exists(Config.ParLevelFile))
				return;

			foreach (var line in File.ReadAllLines(Config.ParLevelFile))
			{
				var parts = line.Split('\u0014');
				var product = Product.Find(Convert.ToInt32(parts[0], CultureInfo.InvariantCulture), false);
				// Products that Product.Find can't find are dropped on load.
				if (product != null)
					List.Add(new ParLevel { Product = product, Qty = Convert.ToSingle(parts[1], CultureInfo.InvariantCulture) });
			}
		}
	}
}
