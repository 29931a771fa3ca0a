/*
 * Keeps the payments taken on the device in a shared static list, and each one in its own file
 * under Config.PaymentPath named by its UniqueId. Save writes a header line (id, unique id, client
 * id, creation ticks, order ids, invoice ids) and then one line per component, with fields split
 * by DataAccessEx.DataLineSplitter. AddPaymentFromFile reads that layout back, and ClearList
 * deletes every file. File access goes through FileOperationsLocker's lock, but List itself is
 * changed outside it.
 */
using System;
using System.IO;
using System.Linq;
using System.Globalization;
using System.Collections.Generic;

namespace DrameTia
{
	// a payment the client made here, against his open invoices (InvoicesId) or the orders just taken (OrderId)
	public class InvoicePayment
	{
		public static List<InvoicePayment> List = new List<InvoicePayment>();

		const char FieldSeparator = DataAccessEx.DataLineSplitter;

		public int Id { get; set; }
		public string UniqueId { get; set; }
		public Client Client { get; set; }
		public DateTime DateCreated { get; set; }
		// unique ids of the orders paid, split by commas
		public string OrderId { get; set; }
		// ids of the invoices paid, split by commas
		public string InvoicesId { get; set; }
		public List<PaymentComponent> Components { get; set; }

		string Filename { get; set; }

		public InvoicePayment(Client client)
		{
			Client = client;
			// Ids count on from the highest in the list, so with payments 1 and 4 loaded the next
			// is 5; AddPaymentFromFile overwrites this with the stored id.
			Id = List.Count == 0 ? 1 : List.Max(x => x.Id) + 1;
			UniqueId = Guid.NewGuid().ToString("N");
			DateCreated = DateTime.Now;
			Components = new List<PaymentComponent>();
		}

		public double TotalPaid
		{
			get { return Components.Sum(x => x.Amount); }
		}

		public List<Invoice> Invoices()
		{
			if (string.IsNullOrEmpty(InvoicesId))
				return new List<Invoice>();
			var ids = InvoicesId.Split(',');
			// Ids are matched by their invariant text, so "12,15" picks invoices 12 and 15; an id
			// with no open invoice adds nothing.
			return Invoice.OpenInvoices.Where(x => ids.Contains(x.InvoiceId.ToString(CultureInfo.InvariantCulture))).ToList();
		}

		public List<Order> Orders()
		{
			if (string.IsNullOrEmpty(OrderId))
				return new List<Order>();
			var ids = OrderId.Split(',');
			return Order.Orders.Where(x => ids.Contains(x.UniqueId)).ToList();
		}

		// a line a component, for the printed document
		public List<string> GetPaymentComment()
		{
			var lines = new List<string>();
			foreach (var component in Components)
			{
				// The amount uses the current culture's currency format, and the reference follows
				// a "#", e.g. "Check: " + amount + " #1234".
				string line = component.PaymentMethod + ": " + component.Amount.ToString("C", CultureInfo.CurrentCulture);
				if (!string.IsNullOrEmpty(component.Ref))
					line += " #" + component.Ref;
				if (!string.IsNullOrEmpty(component.Comments))
					line += " " + component.Comments;
				lines.Add(line);
			}
			return lines;
		}

		public void Save()
		{
			var c = CultureInfo.InvariantCulture;
			// The path is set on the first save, so later saves overwrite the same file; a payment
			// loaded from disk keeps the path it came from.
			if (string.IsNullOrEmpty(Filename))
				Filename = Path.Combine(Config.PaymentPath, UniqueId);

			lock (FileOperationsLocker.lockFilesObject)
			{
				Directory.CreateDirectory(Config.PaymentPath);
				using (var writer = new StreamWriter(Filename, false))
				{
					writer.WriteLine(string.Join(FieldSeparator.ToString(), Id.ToString(c), UniqueId, Client.ClientId.ToString(c), DateCreated.Ticks.ToString(c), OrderId ?? "", InvoicesId ?? ""));
					// Line breaks in comments become spaces because each component must stay on
					// one line; the reader splits the file by lines.
					foreach (var p in Components)
						writer.WriteLine(string.Join(FieldSeparator.ToString(), p.Amount.ToString(c), p.PaymentMethod ?? "", p.Ref ?? "", (p.Comments ?? "").Replace('\n', ' '),
							p.ExtraFields ?? "", p.BankAccountId.ToString(c), p.PostedDate.Ticks.ToString(c)));
				}
			}

			// Saving also registers the payment, so a new payment joins List only once it is
			// saved.
			if (!List.Contains(this))
				List.Add(this);
		}

		public void Delete()
		{
			lock (FileOperationsLocker.lockFilesObject)
			{
				if (!string.IsNullOrEmpty(Filename) && File.Exists(Filename))
					File.Delete(Filename);
			}
			List.Remove(this);
		}

		public static void AddPaymentFromFile(string file)
		{
			try
			{
				string[] lines;
				lock (FileOperationsLocker.lockFilesObject)
					lines = File.ReadAllLines(file);
				var c = CultureInfo.InvariantCulture;
				var header = lines[0].Split(FieldSeparator);

				int clientId = Convert.ToInt32(header[2], c);
				// A client that isn't loaded is replaced by Client.CreateTemporalClient with the
				// same id, so the payment still loads; the id the constructor gives is overwritten
				// next.
				var payment = new InvoicePayment(Client.Find(clientId) ?? Client.CreateTemporalClient(clientId));
				payment.Id = Convert.ToInt32(header[0], c);
				payment.UniqueId = header[1];
				payment.DateCreated = new DateTime(Convert.ToInt64(header[3], c));
				payment.OrderId = header[4];
				payment.InvoicesId = header[5];
				payment.Filename = file;

				for (int i = 1; i < lines.Length; i++)
				{
					var parts = lines[i].Split(FieldSeparator);
					// Lines with fewer than seven fields, such as a trailing blank line, are
					// skipped rather than failing the whole file.
					if (parts.Length < 7)
						continue;
					payment.Components.Add(new PaymentComponent
					{
						Amount = Convert.ToDouble(parts[0], c),
						PaymentMethod = parts[1],
						Ref = parts[2],
						Comments = parts[3],
						ExtraFields = parts[4],
						BankAccountId = Convert.ToInt32(parts[5], c),
						PostedDate = new DateTime(Convert.ToInt64(parts[6], c))
					});
				}

				// The add is the last step, so a file that throws part way leaves nothing in List
				// and is only logged.
				List.Add(payment);
			}
			catch (Exception ex)
			{
				Logger.CreateLog("Error loading payment file " + file);
				Logger.CreateLog(ex);
			}
		}

		// the payments were sent: their files go
		public static void ClearList()
		{
			// Iterates a copy because Delete removes each payment from List.
			foreach (var payment in List.ToList())
				payment.Delete();
			List.Clear();
		}
	}
}
