/*
 * Keeps each visit as one file per batch under Config.BatchPath and also in the static List. Save
 * writes eight separator-joined fields and registers the batch. LoadFromFile parses them back in
 * the same order and replaces any batch with that Id. Orders and Total find the batch's orders in
 * Order.Orders by BatchId.
 */
using System;
using System.IO;
using System.Linq;
using System.Globalization;
using System.Collections.Generic;

namespace DrameTia
{
	// a visit to a client: the orders taken there between clocking in and out
	public class Batch
	{
		public static List<Batch> List = new List<Batch>();

		/// <summary>
		/// Shared with DataAccessEx, so batch files split like the other data lines.
		/// </summary>
		const char FieldSeparator = DataAccessEx.DataLineSplitter;

		public int Id { get; set; }
		public string UniqueId { get; set; }
		public Client Client { get; set; }
		public DateTime ClockedIn { get; set; }
		public DateTime ClockedOut { get; set; }
		public string PrintedId { get; set; }
		public BatchStatus Status { get; set; }
		// the client's dolly was picked up in this visit
		public bool DollyPicked { get; set; }

		public Batch(Client client)
		{
			Client = client;
			// One past the highest Id in List: ids 1, 2 and 5 give 6, and an empty list gives 1.
			// The Id is unique only among the batches loaded at that moment.
			Id = List.Count == 0 ? 1 : List.Max(x => x.Id) + 1;
			// The "N" format gives 32 hex digits with no dashes.
			UniqueId = Guid.NewGuid().ToString("N");
			PrintedId = string.Empty;
		}

		string Filename
		{
			get { return Path.Combine(Config.BatchPath, Id.ToString(CultureInfo.InvariantCulture)); }
		}

		public IList<Order> Orders()
		{
			return Order.Orders.Where(x => x != null && x.BatchId == Id).ToList();
		}

		public double Total()
		{
			// Voided orders add nothing; the overload below also filters by type, where
			// TransactionType.All matches every order.
			return Orders().Where(x => !x.Voided).Sum(x => x.OrderTotalCost());
		}

		public double Total(TransactionType type)
		{
			return Orders().Where(x => !x.Voided && (type == TransactionType.All || x.TransactionType == type)).Sum(x => x.OrderTotalCost());
		}

		public void Save()
		{
			var c = CultureInfo.InvariantCulture;
			// The order of these fields is the one LoadFromFile reads by index 0 to 7. A batch
			// with no client is saved with client id "0".
			var fields = new string[]
			{
				Id.ToString(c), Client != null ? Client.ClientId.ToString(c) : "0", ClockedIn.Ticks.ToString(c), ClockedOut.Ticks.ToString(c),
				PrintedId ?? string.Empty, UniqueId ?? string.Empty, ((int)Status).ToString(c), DollyPicked ? "1" : "0"
			};

			lock (FileOperationsLocker.lockFilesObject)
			{
				Directory.CreateDirectory(Config.BatchPath);
				File.WriteAllText(Filename, string.Join(FieldSeparator.ToString(), fields));
			}

			// Saving again rewrites the file but doesn't add the batch to List a second time.
			if (!List.Contains(this))
				List.Add(this);
		}

		public void Delete()
		{
			lock (FileOperationsLocker.lockFilesObject)
			{
				if (File.Exists(Filename))
					File.Delete(Filename);
			}
			List.Remove(this);
		}

		public static void LoadFromFile(string file)
		{
			try
			{
				string text;
				lock (FileOperationsLocker.lockFilesObject)
					text = File.ReadAllText(file).Trim();
				var parts = text.Split(FieldSeparator);
				var c = CultureInfo.InvariantCulture;

				// A short or malformed file throws here; the catch logs it and the batch is not
				// loaded.
				int clientId = Convert.ToInt32(parts[1], c);
				// A client no longer on the device gets a temporal client, so the batch still
				// loads.
				var client = Client.Find(clientId) ?? Client.CreateTemporalClient(clientId);
				// The constructor's new Id and UniqueId are overwritten by the saved values just
				// below.
				var batch = new Batch(client);
				batch.Id = Convert.ToInt32(parts[0], c);
				batch.ClockedIn = new DateTime(Convert.ToInt64(parts[2], c));
				batch.ClockedOut = new DateTime(Convert.ToInt64(parts[3], c));
				batch.PrintedId = parts[4];
				batch.UniqueId = parts[5];
				batch.Status = (BatchStatus)Convert.ToInt32(parts[6], c);
				batch.DollyPicked = parts[7] == "1";

				// A batch already in memory with the same Id is replaced rather than duplicated.
				List.RemoveAll(x => x.Id == batch.Id);
				List.Add(batch);
			}
			catch (Exception ex)
			{
				Logger.CreateLog("Error loading batch file " + file);
				Logger.CreateLog(ex);
			}
		}

		public static void ClearList()
		{
			// Only the memory is cleared; the batch files stay on disk.
			List.Clear();
		}
	}
}
