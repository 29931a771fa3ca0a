/*
 * Holds the active clients in one static dictionary keyed by client id, which the rest of the app
 * reads through Find, Clients and SortedClients. Save and SaveNotes write that dictionary to the
 * store files under the shared file lock. The credit checks add today's orders from Order.Orders
 * to the server's open balance, and clients made on the device take negative ids below every one
 * in use. Pictures travel over NetAccess as zip files, and a map file of "clientId,image" lines
 * decides which pictures belong to which client.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Collections.Generic;
using System.Globalization;

namespace DrameTia
{
	public class Client
	{
		public static Dictionary<int, Client> AllActiveClients = new Dictionary<int, Client>();

		/// <summary>
		/// Clients and AllClients both expose the dictionary's live values, so adding or removing a
		/// client while enumerating them throws.
		/// </summary>
		public static ICollection<Client> Clients
		{
			get { return AllActiveClients.Values; }
		}

		public static IEnumerable<Client> AllClients
		{
			get { return AllActiveClients.Values; }
		}

		public int ClientId { get; set; }
		public string ClientName { get; set; }
		public string ShipToAddress { get; set; }
		public string BillToAddress { get; set; }
		public int PriceLevel { get; set; }
		public int RetailPriceLevelId { get; set; }
		public string Comment { get; set; }
		public string ContactName { get; set; }
		public string ContactPhone { get; set; }
		public string OriginalId { get; set; }
		public string UniqueId { get; set; }
		public double OpenBalance { get; set; }
		public int CategoryId { get; set; }
		public bool OverCreditLimit { get; set; }
		public double CreditLimit { get; set; }
		public string DUNS { get; set; }
		public string Location { get; set; }
		public string CommId { get; set; }
		public double Latitude { get; set; }
		public double Longitude { get; set; }
		public double InsertedLatitude { get; set; }
		public double InsertedLongitude { get; set; }
		public float TaxRate { get; set; }
		public bool Taxable { get; set; }
		public bool OneDoc { get; set; }
		public string LicenceNumber { get; set; }
		public string VendorNumber { get; set; }
		public string Notes { get; set; }
		public DateTime StartTimeWindows1 { get; set; }
		public DateTime EndTimeWindows1 { get; set; }
		public DateTime StartTimeWindows2 { get; set; }
		public DateTime EndTimeWindows2 { get; set; }
		public bool FromDelivery { get; set; }
		public bool SalesmanClient { get; set; }
		public bool OneOrderPerDepartment { get; set; }
		public bool ChangedInfo { get; set; }
		public bool Editable { get; set; }
		public List<Consignment> ConsignmentTemplate { get; set; }
		public List<string> ImageList { get; set; }
		public List<Invoice> Invoices { get; set; }
		public bool NotesChanged { get; set; }
		public bool DollyPicked { get; set; }

		// what the screens keep of the client's history once they've made it
		public List<LastTwoDetails> OrderedList { get; set; }
		public Dictionary<int, LastTwoDetails> OrderedDictionary { get; set; }
		public Dictionary<Product, List<InvoiceDetail>> ClientProductHistory { get; set; }

		public List<Tuple<string, string>> ExtraProperties { get; private set; }
		public List<Tuple<string, string>> NonVisibleExtraProperties { get; private set; }

		/// <summary>
		/// Setting either string property reparses it into its tuple list, so the string and the
		/// list stay in step.
		/// </summary>
		string extraPropertiesAsString;
		string nonvisibleExtraPropertiesAsString;

		public Client()
		{
			ExtraProperties = new List<Tuple<string, string>>();
			NonVisibleExtraProperties = new List<Tuple<string, string>>();
			ImageList = new List<string>();
			Invoices = new List<Invoice>();
		}

		public string ExtraPropertiesAsString
		{
			get { return extraPropertiesAsString; }
			set
			{
				extraPropertiesAsString = value;
				ExtraProperties = ToTuples(value);
			}
		}

		public string NonvisibleExtraPropertiesAsString
		{
			get { return nonvisibleExtraPropertiesAsString; }
			set
			{
				nonvisibleExtraPropertiesAsString = value;
				NonVisibleExtraProperties = ToTuples(value);
			}
		}

		/// <summary>
		/// Turns the raw extra fields into name/value pairs in the order
		/// DataAccess.ExplodeExtraProperties gives them.
		/// </summary>
		static List<Tuple<string, string>> ToTuples(string extraFields)
		{
			return DataAccess.ExplodeExtraProperties(extraFields).Select(x => new Tuple<string, string>(x.Key, x.Value)).ToList();
		}

		// the client's one-document setting: an order and its credit go on one document
		public bool AllowOneDoc
		{
			get { return OneDoc; }
		}

		// the alcohol licence's status the server gives in the client's extra fields
		public string LicenseStatus
		{
			get { return DataAccess.GetSingleUDF("licstatus", ExtraPropertiesAsString); }
		}

		public bool POIsMandatory
		{
			// Only the value "yes", in any case, makes the PO mandatory; the field is read from
			// the non-visible extra fields.
			get { return DataAccess.GetSingleUDF("POIsMandatory", NonvisibleExtraPropertiesAsString).ToLowerInvariant() == "yes"; }
		}

		public bool UseDiscount
		{
			get
			{
				// Both the config switch and the client's allowDiscount field, "1" or "yes" in any
				// case, must allow it.
				string allow = DataAccess.GetSingleUDF("allowDiscount", ExtraPropertiesAsString).ToLowerInvariant();
				return Config.AllowDiscount && (allow == "1" || allow == "yes");
			}
		}

		public bool UseDiscountPerLine
		{
			get { return Config.AllowDiscountPerLine && UseDiscount; }
		}

		public List<ClientDepartment> Departments
		{
			get { return ClientDepartment.GetDepartmentsForClient(this); }
		}

		public IEnumerable<Offer> AvailableOffers
		{
			get { return Offer.GetOffersVisibleToClient(this); }
		}

		// how much of the product the client takes a week, from his invoices; -1 when they don't span a week to measure by
		public double Average(int productId)
		{
			// Invoices of type 3 are left out; one invoice, or several whose first and last share
			// a date, gives -1.
			var history = InvoiceDetail.ClientProduct(ClientId, productId).Where(x => x.InvoiceType != 3).ToList();
			if (history.Count < 2 || history[0].Date == history[history.Count - 1].Date)
				return -1;
			return LastTwoDetails.FromHistory(history).PerWeek;
		}

		public void EnsurePreviouslyOrdered()
		{
			// Filled only once; later calls keep the cached list until something sets it back to
			// null.
			if (OrderedList == null)
				OrderedList = InvoiceDetail.ClientOrderedItemsEx(ClientId, true).ToList();
		}

		// the open balance with what the client owes for the day's invoices
		public double CurrentBalance()
		{
			// Presale and voided orders add nothing; every other order of this client adds its
			// full total, so an open balance of 200 and one invoice of 50 give 250.
			return OpenBalance + Order.Orders.Where(x => x.Client == this && !x.AsPresale && !x.Voided).Sum(x => x.OrderTotalCost());
		}

		public bool IsOverCreditLimit()
		{
			// The server's flag trips it on its own; a limit of 0 or less never trips the computed
			// check.
			return OverCreditLimit || (CreditLimit > 0 && CurrentBalance() > CreditLimit);
		}

		// how far past the credit limit the amount takes the client (the detail's amount so far no longer counts)
		public double GetOverCreditLimit(OrderDetail detail, double amount, bool isCredit, bool asPresale)
		{
			// With no limit the result is 0. Example: limit 1000, balance 900, a 150 sale gives
			// 1050, so 50 over. If that sale replaces a detail worth 100 (qty 2 at 50, not
			// credit), the 100 comes off first, leaving 950 and 0 over. Credits subtract instead.
			if (CreditLimit <= 0)
				return 0;
			double balance = CurrentBalance() + (isCredit ? -amount : amount);
			if (detail != null)
				balance -= (detail.IsCredit ? -1 : 1) * detail.Qty * detail.Price;
			return Math.Max(0, balance - CreditLimit);
		}

		public static Client Find(int clientId)
		{
			Client client;
			// An unknown id gives null.
			AllActiveClients.TryGetValue(clientId, out client);
			return client;
		}

		public static void AddClient(Client client)
		{
			// The indexer replaces any client with the same id instead of throwing.
			AllActiveClients[client.ClientId] = client;
		}

		public static void Remove(Client client)
		{
			AllActiveClients.Remove(client.ClientId);
		}

		public static void Clear()
		{
			AllActiveClients.Clear();
		}

		// the lowest id in use; the clients made on the device take the ones below it
		public static int NextAddedId()
		{
			// Starts at 0, so it returns 0 when every id is positive; with ids 5, -1 and -3 it
			// returns -3, and CreateSalesmanClient then takes -4.
			int min = 0;
			foreach (var client in Clients)
				if (client.ClientId < min)
					min = client.ClientId;
			return min;
		}

		public static List<Client> SortedClients()
		{
			return Clients.OrderBy(x => x.ClientName).ToList();
		}

		// the clients grouped by the value of the extra field named in Config.GroupClientsByCat
		public static SortedDictionary<string, List<Client>> GroupClients(List<Client> clients)
		{
			var groups = new SortedDictionary<string, List<Client>>();
			// Salesman clients are left out, and walking the clients in name order keeps each
			// group's list sorted by name.
			foreach (var client in clients.Where(x => !x.SalesmanClient).OrderBy(x => x.ClientName))
			{
				// The field name is compared ignoring case; a client without the field goes under
				// the empty key, which sorts ahead of every other group.
				var prop = client.ExtraProperties.FirstOrDefault(x => x.Item1.ToUpperInvariant() == Config.GroupClientsByCat.ToUpperInvariant());
				string key = prop != null ? prop.Item2 : string.Empty;
				List<Client> list;
				if (!groups.TryGetValue(key, out list))
				{
					list = new List<Client>();
					groups.Add(key, list);
				}
				list.Add(client);
			}
			return groups;
		}

		// the client the salesman's load orders are made to
		public static Client CreateSalesmanClient()
		{
			var salesman = Salesman.List.FirstOrDefault(x => x.Id == Config.SalesmanId);
			var client = new Client();
			// Below every id in use: -1 when all ids are positive.
			client.ClientId = NextAddedId() - 1;
			client.ClientName = "Salesman: " + (salesman != null ? salesman.Name : Config.VendorName);
			client.ShipToAddress = string.Empty;
			client.BillToAddress = string.Empty;
			client.UniqueId = Guid.NewGuid().ToString("N");
			client.OriginalId = client.UniqueId;
			client.SalesmanClient = true;
			AddClient(client);
			Save();
			return client;
		}

		// stands for a client the orders name but the data has not brought yet
		public static Client CreateTemporalClient(int clientId)
		{
			var client = new Client();
			client.ClientId = clientId;
			client.ClientName = "CUSTOMER NOT FOUND";
			client.ShipToAddress = string.Empty;
			client.BillToAddress = string.Empty;
			client.UniqueId = clientId.ToString(CultureInfo.InvariantCulture);
			// Not written to the store here, unlike CreateSalesmanClient; its unique id is the
			// plain client id.
			AddClient(client);
			return client;
		}

		public void EnsureInvoicesAreLoaded()
		{
			// Rebuilt from Invoice.OpenInvoices on every call.
			Invoices = Invoice.OpenInvoices.Where(x => x.ClientId == ClientId).ToList();
		}

		// Keeps the clients in the store file, a row each as DataAccess.CreateClient reads it, then whether it can be edited.
		public static void Save()
		{
			lock (FileOperationsLocker.lockFilesObject)
			{
				// Overwrites the whole store file with every client in the dictionary, temporary
				// and salesman clients included.
				using (StreamWriter writer = new StreamWriter(Config.ClientStoreFile))
				{
					foreach (var client in Clients)
						writer.WriteLine(client.Serialize());
				}
			}
		}

		// Writes the notes changed on the device to the file sent to the server.
		public static void SaveNotes()
		{
			lock (FileOperationsLocker.lockFilesObject)
			{
				// Rows from earlier changes are kept; a client changed again replaces its row,
				// matched on the text before the first separator.
				var rows = File.Exists(Config.ClientNotesStoreFile) ? File.ReadAllLines(Config.ClientNotesStoreFile).ToList() : new List<string>();
				foreach (var client in Clients.Where(x => x.NotesChanged))
				{
					string id = client.ClientId.ToString(CultureInfo.InvariantCulture);
					rows.RemoveAll(x => x.Split('\u0014')[0] == id);
					// Line breaks become spaces so each note stays on one row; a null note is
					// written empty.
					rows.Add(id + "\u0014" + (client.Notes ?? string.Empty).Replace("\n", " "));
				}
				File.WriteAllLines(Config.ClientNotesStoreFile, rows);
			}
		}

		string Serialize()
		{
			// The positions in this array are the row's format. Flags are written as 1 or 0, times
			// as ticks, and numbers in invariant culture.
			var values = new object[] { ClientId, ClientName, ShipToAddress, PriceLevel, Comment, ContactName, ContactPhone, "", OriginalId, OpenBalance, CategoryId,
				OverCreditLimit ? 1 : 0, ExtraPropertiesAsString, Latitude, Longitude, TaxRate, NonvisibleExtraPropertiesAsString, OneDoc ? 1 : 0, BillToAddress,
				LicenceNumber, VendorNumber, Notes, CreditLimit, UniqueId, RetailPriceLevelId, StartTimeWindows1.Ticks, EndTimeWindows1.Ticks, StartTimeWindows2.Ticks,
				EndTimeWindows2.Ticks, Taxable ? 1 : 0, Editable ? 1 : 0 };
			return string.Join("\u0014", values.Select(x => Convert.ToString(x, CultureInfo.InvariantCulture)));
		}

		string ImagesMapFile
		{
			get { return Path.Combine(Config.ClientPicturesPath, "ordersImgMap"); }
		}

		// Brings the client's pictures and their map from the server into ClientPicturesPath.
		public void LoadClientImages()
		{
			// The temp zip is deleted in finally; network errors themselves aren't caught and
			// reach the caller.
			string zipFile = Path.GetTempFileName();
			try
			{
				using (NetAccess net = new NetAccess())
				{
					net.OpenConnection();
					net.WriteStringToNetwork("HELO");
					net.WriteStringToNetwork(Config.GetAuthString());
					net.WriteStringToNetwork("GetClientPictures");
					net.WriteStringToNetwork(ClientId.ToString(CultureInfo.InvariantCulture));

					// Only a non-empty download is unpacked, but Goodbye is sent and the
					// connection closed either way.
					bool received = net.ReceiveFile(zipFile) > 0;

					net.WriteStringToNetwork("Goodbye");
					Thread.Sleep(1000);
					net.CloseConnection();

					if (received)
					{
						Directory.CreateDirectory(Config.ClientPicturesPath);
						new ICSharpCode.SharpZipLib.Zip.FastZip().ExtractZip(zipFile, Config.ClientPicturesPath, null);
					}
				}

				// The list is rebuilt from the map file even when nothing came down. It keeps
				// lines of exactly two comma-separated parts whose first part is this client's id,
				// such as "12,front" for client 12.
				ImageList = new List<string>();
				if (File.Exists(ImagesMapFile))
				{
					foreach (var line in File.ReadAllLines(ImagesMapFile))
					{
						var parts = line.Split(',');
						if (parts.Length == 2 && parts[0] == ClientId.ToString(CultureInfo.InvariantCulture))
							ImageList.Add(parts[1]);
					}
				}
			}
			finally
			{
				if (File.Exists(zipFile))
					File.Delete(zipFile);
			}
		}

		// Writes the client's pictures into the map; online they go to the server with it.
		public void SendClientPictures(bool isOnline)
		{
			string id = ClientId.ToString(CultureInfo.InvariantCulture);
			// Drops only this client's lines, matched on the prefix "id,", so client 1 leaves
			// client 12's "12,..." lines alone; then it appends the current list.
			var lines = File.Exists(ImagesMapFile) ? File.ReadAllLines(ImagesMapFile).Where(x => !x.StartsWith(id + ",")).ToList() : new List<string>();
			lines.AddRange(ImageList.Select(x => id + "," + x));
			File.WriteAllLines(ImagesMapFile, lines);

			// Offline, only the local map changes.
			if (!isOnline)
				return;

			string tempFolder = Path.Combine(Path.GetTempPath(), "ClientPictures");
			string zipFile = Path.Combine(Path.GetTempPath(), "clientPictures.zip");
			try
			{
				// Emptied first so pictures from an earlier run aren't zipped again.
				if (Directory.Exists(tempFolder))
					Directory.Delete(tempFolder, true);
				Directory.CreateDirectory(tempFolder);

				foreach (var image in ImageList)
				{
					// Pictures are .png files named after the image; a missing file is skipped,
					// though the map still lists it.
					string file = Path.Combine(Config.ClientPicturesPath, image + ".png");
					if (File.Exists(file))
						File.Copy(file, Path.Combine(tempFolder, image + ".png"));
				}
				File.WriteAllLines(Path.Combine(tempFolder, "ordersImgMap"), ImageList.Select(x => id + "," + x));

				if (File.Exists(zipFile))
					File.Delete(zipFile);
				new ICSharpCode.SharpZipLib.Zip.FastZip().CreateZip(zipFile, tempFolder, true, null);

				using (NetAccess net = new NetAccess())
				{
					net.OpenConnection();
					net.WriteStringToNetwork("HELO");
					net.WriteStringToNetwork(Config.GetAuthString());
					net.WriteStringToNetwork("SendClientPictures");
					net.WriteStringToNetwork(id);
					net.SendFile(zipFile);
					net.WriteStringToNetwork("Goodbye");
					Thread.Sleep(1000);
					net.CloseConnection();
				}
			}
			finally
			{
				// Both temp paths are removed even when sending fails.
				if (Directory.Exists(tempFolder))
					Directory.Delete(tempFolder, true);
				if (File.Exists(zipFile))
					File.Delete(zipFile);
			}
		}
	}
}
