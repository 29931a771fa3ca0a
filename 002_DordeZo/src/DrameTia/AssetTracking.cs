using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;

namespace DrameTia
{
	// the containers of a product a client holds: what stayed, came in and went out on this visit
	public class AssetTracking : Java.Lang.Object
	{
		public static List<AssetTracking> List = new List<AssetTracking>();

		public Client Client { get; set; }
		public string ClientUniqueId { get; set; }
		public Product Product { get; set; }
		public int SalesmanId { get; set; }
		public DateTime DateVisit { get; set; }
		public double Cost { get; set; }

		// on hand after the last visit
		public float LastOH { get; set; }
		public float Stays { get; set; }
		public bool Counted { get; set; }
		public float Ins { get; set; }
		public bool InsCounted { get; set; }
		public float Outs { get; set; }
		public bool OutsCounted { get; set; }

		// what the client holds after this visit
		public float NextOH
		{
			get { return (Counted ? Stays : LastOH) + Ins - Outs; }
		}

		// what the count found against what the client should have had
		public float OverShort
		{
			get { return Counted ? Stays - LastOH : 0; }
		}

		public bool Visited
		{
			get { return Counted || InsCounted || OutsCounted; }
		}

		static string AssetTrackingFile
		{
			get { return Path.Combine(Config.DataPath, "asset_tracking.cvs"); }
		}

		public static void Save()
		{
			lock (FileOperationsLocker.lockFilesObject)
			{
				File.WriteAllLines(AssetTrackingFile, List.Select(x => string.Join("\u0014", new object[] { x.Client.ClientId, x.ClientUniqueId, x.Product.ProductId,
					x.SalesmanId, x.DateVisit.Ticks, x.Cost, x.LastOH, x.Stays, x.Counted ? 1 : 0, x.Ins, x.InsCounted ? 1 : 0, x.Outs, x.OutsCounted ? 1 : 0 }
					.Select(y => Convert.ToString(y, CultureInfo.InvariantCulture)))));
			}
		}
	}
}
