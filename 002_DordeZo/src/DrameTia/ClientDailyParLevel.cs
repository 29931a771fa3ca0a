/*
 * Holds each client's par levels per product, weekday and department in one static list. It
 * records what a visit does to a par: a new par, the count, and the sold, returned and dumped
 * quantities, or a deletion. Each setter marks the par visited and stamps the time. Save writes
 * only the pars a visit touched or the device created, and LoadCreatedParLevels reads that file
 * back over the list by id, so the two must keep the same field order.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;

namespace DrameTia
{
	public class ClientDailyParLevel
	{
		public static List<ClientDailyParLevel> List = new List<ClientDailyParLevel>();

		public int Id { get; set; }
		public int ClientId { get; set; }
		public int ProductId { get; set; }
		/// <summary>
		/// Compared with System.DayOfWeek cast to int, so Sunday is 0.
		/// </summary>
		public int DayOfWeek { get; set; }
		public string Department { get; set; }
		public Client Client { get; set; }
		public Product Product { get; set; }

		// the par the server gave, and the one set on this visit
		public float Qty { get; set; }
		public float NewQty { get; set; }

		public float Counted { get; set; }
		public bool CountedFlag { get; set; }
		public float Sold { get; set; }
		public float Return { get; set; }
		public float Dump { get; set; }

		public bool Visited { get; set; }
		public bool Deleted { get; set; }
		public int OrderId { get; set; }
		public DateTime LastModified { get; set; }

		public ClientDailyParLevel()
		{
			// Starts empty rather than null, so department matches against an empty string work.
			Department = string.Empty;
		}

		public bool MatchDayOfWeek(System.DayOfWeek day)
		{
			return DayOfWeek == (int)day;
		}

		/// <summary>
		/// Every change goes through here except Void, which clears Visited and leaves LastModified
		/// as it was.
		/// </summary>
		void Touch()
		{
			Visited = true;
			LastModified = DateTime.Now;
		}

		public void SetNewPar(float qty)
		{
			NewQty = qty;
			Touch();
		}

		public void SetCountedQty(float qty)
		{
			Counted = qty;
			CountedFlag = true;
			Touch();
		}

		public void SetSoldQty(float qty)
		{
			Sold = qty;
			Touch();
		}

		public void SetReturnQty(float qty)
		{
			Return = qty;
			Touch();
		}

		public void SetDumpQty(float qty)
		{
			Dump = qty;
			Touch();
		}

		// forgets what this visit did to the par
		public void Void()
		{
			// NewQty goes back to the server's par; Deleted is left as it is.
			NewQty = Qty;
			Counted = 0;
			CountedFlag = false;
			Sold = 0;
			Return = 0;
			Dump = 0;
			OrderId = 0;
			Visited = false;
		}

		public void Delete()
		{
			Deleted = true;
			Touch();
		}

		public static void Add(ClientDailyParLevel par)
		{
			List.Add(par);
		}

		public static void Clear()
		{
			List.Clear();
		}

		public static void Void(int clientId, System.DayOfWeek day, string department = null)
		{
			// A null department voids the pars of every department for that client and day; the
			// change is saved at once.
			foreach (var par in List.Where(x => x.ClientId == clientId && x.MatchDayOfWeek(day) && (department == null || x.Department == department)))
				par.Void();
			Save();
		}

		public static bool ProductInPar(int clientId, System.DayOfWeek day, int productId)
		{
			// Deleted pars don't count.
			return List.Any(x => x.ClientId == clientId && x.ProductId == productId && x.MatchDayOfWeek(day) && !x.Deleted);
		}

		// a par made on the device for today; it goes to the server with the others
		public static ClientDailyParLevel CreateNewParLevel(Client client, Product product, float qty, string department)
		{
			// Device pars take negative ids below every id in the list: ids 5 and 9 give -1, and
			// with -1 and 7 present the next is -2.
			int id = List.Count > 0 ? Math.Min(0, List.Min(x => x.Id)) - 1 : -1;
			var par = new ClientDailyParLevel { Id = id, Client = client, ClientId = client.ClientId, Product = product, ProductId = product.ProductId,
				DayOfWeek = (int)DateTime.Now.DayOfWeek, Qty = qty, NewQty = qty, Department = department ?? string.Empty };
			par.Touch();
			List.Add(par);
			Save();
			return par;
		}

		public static ClientDailyParLevel GetNewParLevel(Client client, Product product, float qty, string department)
		{
			// A null department matches the empty one. Only a par for today's weekday that isn't
			// deleted is reused; otherwise a new par is made with qty.
			var par = List.FirstOrDefault(x => x.ClientId == client.ClientId && x.ProductId == product.ProductId && x.MatchDayOfWeek(DateTime.Now.DayOfWeek)
				&& x.Department == (department ?? string.Empty) && !x.Deleted);
			return par ?? CreateNewParLevel(client, product, qty, department);
		}

		// Keeps what the visits did to the pars in the saved file, sent with the day's data.
		public static void Save()
		{
			lock (FileOperationsLocker.lockFilesObject)
			{
				using (StreamWriter writer = new StreamWriter(Config.SavedDailyParLevelFile))
				{
					// A server par the visit never touched isn't written, and a voided one drops
					// out too unless it was deleted.
					foreach (var par in List.Where(x => x.Visited || x.Deleted || x.Id < 0))
					{
						writer.WriteLine(string.Join("\u0014", new object[] { par.Id, par.ClientId, par.ProductId, par.DayOfWeek, par.Qty, par.NewQty, par.Counted,
							par.CountedFlag ? 1 : 0, par.Sold, par.Return, par.Dump, par.Visited ? 1 : 0, par.Deleted ? 1 : 0, par.OrderId, par.Department,
							par.LastModified.Ticks }.Select(x => Convert.ToString(x, CultureInfo.InvariantCulture))));
					}
				}
			}
		}

		// Puts back on the loaded pars what Save kept, and the pars made on the device.
		public static void LoadCreatedParLevels(bool clearFirst)
		{
			// Without clearFirst, the saved rows overlay the pars already loaded.
			if (clearFirst)
				List.Clear();

			if (!File.Exists(Config.SavedDailyParLevelFile))
				return;

			foreach (var line in File.ReadAllLines(Config.SavedDailyParLevelFile))
			{
				var parts = line.Split('\u0014');
				int id = Convert.ToInt32(parts[0], CultureInfo.InvariantCulture);
				// A row whose id is already in the list updates that par; otherwise a new par is
				// made, and a row whose client or product can't be found is skipped.
				var par = List.FirstOrDefault(x => x.Id == id);
				if (par == null)
				{
					var client = Client.Find(Convert.ToInt32(parts[1], CultureInfo.InvariantCulture));
					var product = Product.Find(Convert.ToInt32(parts[2], CultureInfo.InvariantCulture), false);
					if (client == null || product == null)
						continue;
					par = new ClientDailyParLevel { Id = id, Client = client, ClientId = client.ClientId, Product = product, ProductId = product.ProductId };
					List.Add(par);
				}
				// Fields 3 to 15 follow Save's order exactly.
				par.DayOfWeek = Convert.ToInt32(parts[3], CultureInfo.InvariantCulture);
				par.Qty = Convert.ToSingle(parts[4], CultureInfo.InvariantCulture);
				par.NewQty = Convert.ToSingle(parts[5], CultureInfo.InvariantCulture);
				par.Counted = Convert.ToSingle(parts[6], CultureInfo.InvariantCulture);
				par.CountedFlag = parts[7] == "1";
				par.Sold = Convert.ToSingle(parts[8], CultureInfo.InvariantCulture);
				par.Return = Convert.ToSingle(parts[9], CultureInfo.InvariantCulture);
				par.Dump = Convert.ToSingle(parts[10], CultureInfo.InvariantCulture);
				par.Visited = parts[11] == "1";
				par.Deleted = parts[12] == "1";
				par.OrderId = Convert.ToInt32(parts[13], CultureInfo.InvariantCulture);
				par.Department = parts[14];
				par.LastModified = new DateTime(Convert.ToInt64(parts[15], CultureInfo.InvariantCulture));
			}
		}
	}
}
