using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;

namespace DrameTia
{
	// inventory moved on or off the truck, kept in a file until it's sent
	public class Transfer
	{
		public TransferAction Action { get; set; }
		public int SourceSiteId { get; set; }
		public int TargetSiteId { get; set; }
		public DateTime Date { get; set; }
		public string ExtraFields { get; set; }

		List<string> details = new List<string>();

		public Transfer(TransferAction action, int sourceSiteId, int targetSiteId)
		{
			Action = action;
			SourceSiteId = sourceSiteId;
			TargetSiteId = targetSiteId;
			Date = DateTime.Now;
			ExtraFields = string.Empty;
		}

		public void AddDetail(int productId, float qty, int uomId, string lot, DateTime lotExpiration)
		{
			details.Add(string.Join("\u0014", productId.ToString(CultureInfo.InvariantCulture), qty.ToString(CultureInfo.InvariantCulture),
				uomId.ToString(CultureInfo.InvariantCulture), lot ?? string.Empty, lotExpiration.Ticks.ToString(CultureInfo.InvariantCulture)));
		}

		// A row a detail: action, source, target, salesman, date, the detail, extra fields. A butler transfer is a file of its own in its folder.
		public void SaveInFile()
		{
			string file;
			string butler = DataAccess.GetSingleUDF("transferaction", ExtraFields);
			if (butler == "butlertransferoff")
				file = Path.Combine(Config.ButlerTransfersOff, Guid.NewGuid().ToString("N"));
			else if (butler == "butlertransferon")
				file = Path.Combine(Config.ButlerTransfersOn, Guid.NewGuid().ToString("N"));
			else
				file = Action == TransferAction.On ? Config.TransferOnFile : Config.TransferOffFile;

			string head = string.Join("\u0014", ((int)Action).ToString(CultureInfo.InvariantCulture), SourceSiteId.ToString(CultureInfo.InvariantCulture),
				TargetSiteId.ToString(CultureInfo.InvariantCulture), Config.SalesmanId.ToString(CultureInfo.InvariantCulture), Date.Ticks.ToString(CultureInfo.InvariantCulture));

			File.AppendAllLines(file, details.Select(x => head + "\u0014" + x + "\u0014" + (ExtraFields ?? string.Empty)));
		}
	}
}
