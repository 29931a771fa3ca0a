/*
 * Keeps the projected quantity for each order, product and client in a static list that is read
 * from Config.ClientSalesProjectionFile when the type is first used. Every constructor call adds
 * the new detail to the list and drops older entries for the same line except the last one before
 * it, so two entries for a line can be present at once. Save writes only the last entry of each
 * line. Load points List at its own list before it builds details, because the constructor reads
 * and changes List.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;

namespace DrameTia
{
	// the quantity of a product a load order takes for one client's projection
	public class ClientProjectionDetail
	{
		public static List<ClientProjectionDetail> List = Load();

		public string orderUniqueId { get; set; }
		public int productId { get; set; }
		public float qty { get; set; }
		public Client client { get; set; }
		public DateTime when { get; set; }
		public List<QtyHistoryByDate> history { get; set; }

		public ClientProjectionDetail(string orderUniqueId, int productId, float qty, Client client, DateTime when)
		{
			this.orderUniqueId = orderUniqueId;
			this.productId = productId;
			this.qty = qty;
			this.client = client;
			this.when = when;
			history = new List<QtyHistoryByDate>();

			// of the earlier ones for the same line only the last stays, to give back what was saved
			var older = List.Where(x => x.IsSameLine(this)).ToList();
			// Example: with older entries A, B and C for this line, A and B are removed and C
			// stays beside the new one; with none, Take(-1) yields nothing.
			foreach (var old in older.Take(older.Count - 1))
				List.Remove(old);
			List.Add(this);
		}

		bool IsSameLine(ClientProjectionDetail other)
		{
			return orderUniqueId == other.orderUniqueId && productId == other.productId && client.ClientId == other.client.ClientId;
		}

		// Writes the details to the projection file, the last of each line.
		public void Save()
		{
			lock (FileOperationsLocker.lockFilesObject)
			{
				// An entry is kept only when no later entry in List is the same line, so of C and
				// the new detail only the new one is written.
				var lines = List.Where((x, i) => !List.Skip(i + 1).Any(y => y.IsSameLine(x)));
				// Fields are order id, product id, quantity, client id and date ticks, the order
				// Load reads them back in.
				File.WriteAllLines(Config.ClientSalesProjectionFile, lines.Select(x => string.Join("\u0014", x.orderUniqueId, x.productId.ToString(CultureInfo.InvariantCulture),
					x.qty.ToString(CultureInfo.InvariantCulture), x.client.ClientId.ToString(CultureInfo.InvariantCulture), x.when.Ticks.ToString(CultureInfo.InvariantCulture))));
			}
		}

		static List<ClientProjectionDetail> Load()
		{
			var list = new List<ClientProjectionDetail>();
			if (!File.Exists(Config.ClientSalesProjectionFile))
				return list;

			// Set before the loop because the constructor below works on List, which would
			// otherwise still be unassigned during the static initializer.
			List = list;
			foreach (var line in File.ReadAllLines(Config.ClientSalesProjectionFile))
			{
				var parts = line.Split('\u0014');
				// Rows whose client isn't found are dropped, and the next Save leaves them out of
				// the file.
				var client = Client.Find(Convert.ToInt32(parts[3], CultureInfo.InvariantCulture));
				if (client != null)
					new ClientProjectionDetail(parts[0], Convert.ToInt32(parts[1], CultureInfo.InvariantCulture), Convert.ToSingle(parts[2], CultureInfo.InvariantCulture),
						client, new DateTime(Convert.ToInt64(parts[4], CultureInfo.InvariantCulture)));
			}
			return list;
		}
	}
}
