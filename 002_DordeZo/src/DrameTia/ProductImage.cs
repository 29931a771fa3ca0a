using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;

namespace DrameTia
{
	// the products' pictures the server sends, a file named by the product's id
	public class ProductImage
	{
		static Dictionary<int, string> map;

		static string ImagesPath
		{
			get { return Path.Combine(Config.CodeBase, "ProductImages"); }
		}

		// Puts the pictures of the zip the server sent in the images folder (emptied first when asked) and maps them.
		public static void UpdateMap(string zipFile, bool clear)
		{
			if (clear && Directory.Exists(ImagesPath))
				Directory.Delete(ImagesPath, true);
			Directory.CreateDirectory(ImagesPath);
			new ICSharpCode.SharpZipLib.Zip.FastZip().ExtractZip(zipFile, ImagesPath, null);
			map = null;
		}

		public static string GetProductImage(int productId)
		{
			if (map == null)
			{
				map = new Dictionary<int, string>();
				if (Directory.Exists(ImagesPath))
				{
					foreach (var file in Directory.GetFiles(ImagesPath))
					{
						int id;
						if (int.TryParse(Path.GetFileNameWithoutExtension(file), NumberStyles.Integer, CultureInfo.InvariantCulture, out id))
							map[id] = file;
					}
				}
			}

			string path;
			return map.TryGetValue(productId, out path) ? path : null;
		}
	}
}
