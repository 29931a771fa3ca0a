// Stand-in for the company's server (the "Communicator" the DordeZo app syncs with): the company's data.
// The data folder holds plain files: settings.txt (the app settings, Name=Value), devices.txt (salesmanId|deviceId
// of the devices allowed to sync), salesman_settings/<id>.txt (Name=Value), tables/<TABLE>.txt (rows with | between
// fields, \| for a | inside a field, # starts a comment), loadorders/<salesmanId>.txt, logo.png, product_images/<productId>.png (the products'
// pictures), clientpictures/<clientId>.zip (the client's pictures, as the app last sent them); what the app sends is
// kept in received/.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Communicator
{
	public class Company
	{
		// the order the app loads them in: a row may point at rows of the tables before it
		public static readonly string[] Tables = { "SALESMEN", "COMPANIES", "UNITOFMEASURES", "CATEGORIES", "PRODUCTS", "CATEGORYPRODUCTS",
			"CLIENTS", "PRODUCTPRICES", "OFFERS", "CLIENTOFFERS", "INVOICES", "INVOICEDETAILS", "ROUTES", "CONSIGNMENT", "CLIENTDAILYPARLEVEL", "PARLEVELHISTORY", "ORDERHISTORY", "RETAILPRICELEVEL", "RETAILPRODUCTPRICES", "INVENTORY" };

		public const char DataLineSplitter = (char)20;

		readonly object locker = new object();

		public Company(string folder)
		{
			Folder = Path.GetFullPath(folder);
		}

		public string Folder { get; private set; }

		public string ReceivedFolder
		{
			get { return Path.Combine(Folder, "received"); }
		}

		// "salesmanId|deviceId|version": the salesman is active and the device is registered for him
		public bool CheckAuth(string auth, out int salesmanId)
		{
			salesmanId = 0;
			var parts = (auth ?? string.Empty).Split('|');
			if (parts.Length < 2 || !int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out salesmanId))
				return false;

			var salesman = FindSalesman(salesmanId);
			if (salesman == null || (salesman.Length > 8 && salesman[8] == "0"))
				return false;

			string device = parts[1];
			return ReadRows(Path.Combine(Folder, "devices.txt")).Any(x => x.Length > 1 && x[0] == parts[0] && x[1] == device);
		}

		public string[] FindSalesman(int salesmanId)
		{
			string id = salesmanId.ToString(CultureInfo.InvariantCulture);
			return ReadTable("SALESMEN").FirstOrDefault(x => x[0] == id);
		}

		public string ReadText(string name)
		{
			string path = Path.Combine(Folder, name);
			return File.Exists(path) ? File.ReadAllText(path) : string.Empty;
		}

		public byte[] ReadFile(string name)
		{
			string path = Path.Combine(Folder, name);
			return File.Exists(path) ? File.ReadAllBytes(path) : new byte[0];
		}

		// the products' pictures, product_images/<productId>.<ext>, in one zip as the app unpacks it (empty: none)
		public byte[] ProductImages()
		{
			string folder = Path.Combine(Folder, "product_images");
			if (!Directory.Exists(folder))
				return new byte[0];
			using (var stream = new MemoryStream())
			{
				using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
					foreach (var file in Directory.GetFiles(folder))
						zip.CreateEntryFromFile(file, Path.GetFileName(file));
				return stream.ToArray();
			}
		}

		public List<string[]> ReadTable(string table)
		{
			return ReadRows(Path.Combine(Folder, "tables", table + ".txt"));
		}

		// the sections the app downloads: a name line, the rows, ENDOFTABLE; the route and the truck are the salesman's
		public string Download(int salesmanId, IEnumerable<string> tables)
		{
			string id = salesmanId.ToString(CultureInfo.InvariantCulture);
			var salesman = FindSalesman(salesmanId);
			string site = salesman != null && salesman.Length > 6 ? salesman[6] : string.Empty;

			var sb = new StringBuilder();
			foreach (var table in tables)
			{
				sb.Append(table).Append('\n');
				foreach (var row in ReadTable(table))
				{
					if (table == "ROUTES" && row[1] != id)
						continue;
					if (table == "INVENTORY")
					{
						if (row[0] != site)
							continue;
						sb.Append(string.Join(DataLineSplitter.ToString(), row.Skip(1))).Append('\n');
						continue;
					}
					sb.Append(string.Join(DataLineSplitter.ToString(), row)).Append('\n');
				}
				sb.Append("ENDOFTABLE\n");
			}
			return sb.ToString();
		}

		// loadorders/<salesmanId>.txt, a NewOrder block each, without the orders the app said it accepted (received/acceptedloads)
		public string LoadOrders(int salesmanId)
		{
			string dir = Path.Combine(ReceivedFolder, "acceptedloads");
			string suffix = "-" + salesmanId.ToString(CultureInfo.InvariantCulture);
			var accepted = Directory.Exists(dir) ? Directory.GetFiles(dir).Where(x => x.EndsWith(suffix, StringComparison.Ordinal))
				.SelectMany(x => File.ReadAllLines(x)[0].Split(',')).ToList() : new List<string>();
			var orders = ReadText(Path.Combine("loadorders", salesmanId.ToString(CultureInfo.InvariantCulture) + ".txt")).Split(new[] { "NewOrder\n" }, StringSplitOptions.RemoveEmptyEntries);
			return string.Concat(orders.Where(x => !accepted.Contains(x.Split(DataLineSplitter)[0])).Select(x => "NewOrder\n" + x));
		}

		// the header line, then id,"name",originalId,email,password,loginname
		public string SalesmenList()
		{
			var sb = new StringBuilder("Id,Name,OriginalId,Email,Password,Loginname\n");
			foreach (var row in ReadTable("SALESMEN"))
				sb.AppendFormat("{0},\"{1}\",{2},{3},{4},{5}\n", row[0], row[1], row.Length > 9 ? row[9] : row[0], row[3], row[4], row.Length > 19 ? row[19] : row[1]);
			return sb.ToString();
		}

		// what the app sends stays in received/<kind>/; nothing when the app closed the connection before sending it
		public string Keep(string kind, int salesmanId, byte[] content)
		{
			if (content == null)
				return null;
			lock (locker)
			{
				string dir = Path.Combine(ReceivedFolder, kind);
				Directory.CreateDirectory(dir);
				string path = Path.Combine(dir, string.Format(CultureInfo.InvariantCulture, "{0:yyyyMMdd-HHmmss-fffffff}-{1}", DateTime.Now, salesmanId));
				File.WriteAllBytes(path, content);
				return path;
			}
		}

		public string Keep(string kind, int salesmanId, string text)
		{
			return Keep(kind, salesmanId, text == null ? null : Encoding.UTF8.GetBytes(text));
		}

		// one line per thing received of that kind from the salesman: when, size in bytes
		public string Report(string kind, int salesmanId)
		{
			var sb = new StringBuilder();
			string dir = Path.Combine(ReceivedFolder, kind);
			if (!Directory.Exists(dir))
				return string.Empty;
			string suffix = "-" + salesmanId.ToString(CultureInfo.InvariantCulture);
			foreach (var file in Directory.GetFiles(dir).Where(x => x.EndsWith(suffix, StringComparison.Ordinal)).OrderBy(x => x))
				sb.AppendFormat(CultureInfo.InvariantCulture, "{0} {1} bytes\n", File.GetLastWriteTime(file).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), new FileInfo(file).Length);
			return sb.ToString();
		}

		// the salesman's orders received with a date between the report's dates ("salesmanId|from|to"): date, number,
		// client and the total of the lines, one line each (the app sends its orders as a zipped DataSet xml)
		public string SalesReport(int salesmanId, string command)
		{
			var dates = command.Split('|');
			var from = DateTime.Parse(dates[1], CultureInfo.InvariantCulture).Date;
			var to = DateTime.Parse(dates[2], CultureInfo.InvariantCulture).Date;
			var clients = ReadTable("CLIENTS").ToDictionary(x => x[0], x => x[1]);
			var sb = new StringBuilder();
			string dir = Path.Combine(ReceivedFolder, "orders");
			if (!Directory.Exists(dir))
				return string.Empty;
			string suffix = "-" + salesmanId.ToString(CultureInfo.InvariantCulture);
			foreach (var file in Directory.GetFiles(dir).Where(x => x.EndsWith(suffix, StringComparison.Ordinal)).OrderBy(x => x))
			{
				using (var zip = ZipFile.OpenRead(file))
				{
					foreach (var entry in zip.Entries)
					{
						XElement orders;
						using (var stream = entry.Open())
							orders = XElement.Load(stream);
						foreach (var order in orders.Elements("Order"))
						{
							var date = (DateTime)order.Element("Date");
							if (date.Date < from || date.Date > to)
								continue;
							string id = (string)order.Element("OrderID");
							double total = orders.Elements("OrderDetail").Where(x => (string)x.Element("OrderID") == id).Sum(x => (double)x.Element("Qty") * (double)x.Element("Price"));
							string client;
							clients.TryGetValue((string)order.Element("ClientID"), out client);
							sb.AppendFormat(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd} {1} {2} {3:0.00}\n", date, (string)order.Element("PrintedOrderID"), client, total);
						}
					}
				}
			}
			return sb.ToString();
		}

		#region routes made on the devices, kept as the app's xml in driverroutes/

		string RoutesFolder
		{
			get { return Path.Combine(Folder, "driverroutes"); }
		}

		public void SaveRoute(byte[] content)
		{
			var root = XElement.Load(new MemoryStream(content));
			Directory.CreateDirectory(RoutesFolder);
			File.WriteAllBytes(RouteFile((int)root.Attribute("DriverId"), (long)root.Attribute("DateTicks")), content);
		}

		// the route saved for the driver and day, else the day's stops of the driver's ROUTES (day 0 is Monday)
		public byte[] Route(int driverId, long dateTicks)
		{
			string file = RouteFile(driverId, dateTicks);
			if (File.Exists(file))
				return File.ReadAllBytes(file);
			var date = new DateTime(dateTicks);
			string id = driverId.ToString(CultureInfo.InvariantCulture);
			string day = (((int)date.DayOfWeek + 6) % 7).ToString(CultureInfo.InvariantCulture);
			var clients = ReadTable("CLIENTS").ToDictionary(x => x[0], x => x[1]);
			var route = new XElement("DriverRoute", new XAttribute("DateTicks", dateTicks), new XAttribute("DriverId", driverId), new XAttribute("Locked", false),
				ReadTable("ROUTES").Where(x => x[1] == id && x[3] == day).Select(x => new XElement("Detail", new XAttribute("RouteId", x[0]), new XAttribute("Stop", x[4]),
					new XAttribute("ClientId", x[2]), new XAttribute("ClientName", clients.ContainsKey(x[2]) ? clients[x[2]] : string.Empty), new XAttribute("Deleted", false))));
			var stream = new MemoryStream();
			route.Save(stream);
			return stream.ToArray();
		}

		string RouteFile(int driverId, long dateTicks)
		{
			return Path.Combine(RoutesFolder, string.Format(CultureInfo.InvariantCulture, "{0}_{1:yyyyMMdd}.xml", driverId, new DateTime(dateTicks)));
		}

		IEnumerable<XElement> RouteDetails(Func<XElement, bool> which)
		{
			if (!Directory.Exists(RoutesFolder))
				return Enumerable.Empty<XElement>();
			return Directory.GetFiles(RoutesFolder).Select(x => XElement.Load(x)).Where(which)
				.SelectMany(x => x.Elements("Detail")).Where(x => !(bool)x.Attribute("Deleted"));
		}

		public IEnumerable<string> ClientsInRoutes(long dateTicks)
		{
			return ReadTable("SALESMEN").SelectMany(x => XElement.Load(new MemoryStream(Route(int.Parse(x[0], CultureInfo.InvariantCulture), new DateTime(dateTicks).Date.Ticks))).Elements("Detail"))
				.Where(x => !(bool)x.Attribute("Deleted")).Select(x => (string)x.Attribute("ClientId")).Distinct();
		}

		// ORDERSTOROUTE: id|client|client name|number|type|status|driver|driver name|ship date
		public IEnumerable<string> OrdersToRoute()
		{
			var routed = new HashSet<string>(RouteDetails(x => true).Select(x => x.Element("Order")).Where(x => x != null).Select(x => (string)x.Attribute("Id")));
			return ReadTable("ORDERSTOROUTE").Where(x => !routed.Contains(x[0])).Select(x => string.Join(DataLineSplitter.ToString(),
				x.Take(8).Concat(new[] { DateTime.Parse(x[8], CultureInfo.InvariantCulture).Ticks.ToString(CultureInfo.InvariantCulture) })));
		}

		// the orders whose status, driver or ship date differ from what the device has: id|status|driver|ship date ticks
		public IEnumerable<string> ChangedOrders(string lines)
		{
			var current = OrdersToRoute().Select(x => x.Split(DataLineSplitter)).ToDictionary(x => x[0], x => string.Join("|", x[5], x[6], x[8]));
			foreach (var line in lines.Split('\n').Where(x => x.Length > 0).Select(x => x.Split(DataLineSplitter)))
			{
				string values;
				if (current.TryGetValue(line[0], out values) && values != string.Join("|", line[1], line[2], line[3]))
					yield return line[0];
			}
		}

		#endregion

		#region what the app sends that changes the company's tables

		// the payments the app sends (a zipped DataSet xml, a row an invoice paid) come off the invoices' balances and their
		// clients' open balances; an invoice paid in full is no longer open
		public void ApplyPayments(byte[] content)
		{
			if (content == null)
				return;
			lock (locker)
			{
				var invoices = ReadTable("INVOICES");
				var clients = ReadTable("CLIENTS");
				foreach (var payment in DataSetXml(content).Elements("InvoicePayment"))
				{
					var invoice = invoices.FirstOrDefault(x => x[0] == (string)payment.Element("ClientId") && x[1] == (string)payment.Element("InvoiceNumber"));
					if (invoice == null)
						continue;
					double amount = (double)payment.Element("Amount");
					invoice[3] = Money(invoice[3], amount);
					var client = clients.FirstOrDefault(x => x[0] == invoice[0]);
					if (client != null)
						client[9] = Money(client[9], amount);
				}
				WriteTable("INVOICES", invoices.Where(x => double.Parse(x[3], CultureInfo.InvariantCulture) > 0));
				WriteTable("CLIENTS", clients);
			}
		}

		// a client's note (the CLIENTS column 21) or location (13 and 14) the app sends takes the place of what its row had
		public void SetClient(string clientId, int column, params string[] values)
		{
			lock (locker)
			{
				var clients = ReadTable("CLIENTS");
				var client = clients.FirstOrDefault(x => x[0] == clientId);
				if (client == null)
					return;
				values.CopyTo(client, column);
				WriteTable("CLIENTS", clients);
			}
		}

		static string Money(string balance, double paid)
		{
			return Math.Round(double.Parse(balance, CultureInfo.InvariantCulture) - paid, 2).ToString("0.00", CultureInfo.InvariantCulture);
		}

		// the consignment file the app sends (a row a product: client, product, quantity, price, as CONSIGNMENT's rows)
		public void SetConsignment(byte[] content)
		{
			if (content != null)
				SetConsignment(Encoding.UTF8.GetString(content).Split('\n').Select(x => x.TrimEnd('\r')).Where(x => x.Length > 0).Select(x => x.Split(DataLineSplitter)));
		}

		// the orders the app sends (a DataSet xml): each line of a consignment order (type 3) whose consignment was
		// updated leaves the client that new consignment
		public void SetConsignmentFromOrders(byte[] content)
		{
			if (content == null)
				return;
			var orders = DataSetXml(content);
			var clients = orders.Elements("Order").Where(x => (int)x.Element("OrderType") == 3 && !(bool)x.Element("Voided"))
				.ToDictionary(x => (string)x.Element("OrderID"), x => (string)x.Element("ClientID"));
			SetConsignment(orders.Elements("OrderDetail").Where(x => clients.ContainsKey((string)x.Element("OrderID")) && (bool)x.Element("ConsignmentUpdated"))
				.Select(x => new[] { clients[(string)x.Element("OrderID")], (string)x.Element("ProductID"), (string)x.Element("ConsignmentNew"), (string)x.Element("ConsignmentNewPrice") }).ToList());
		}

		// each row takes the place of what CONSIGNMENT had for that client and product
		void SetConsignment(IEnumerable<string[]> rows)
		{
			lock (locker)
			{
				var consignment = ReadTable("CONSIGNMENT");
				foreach (var row in rows)
				{
					consignment.RemoveAll(x => x[0] == row[0] && x[1] == row[1]);
					consignment.Add(row);
				}
				WriteTable("CONSIGNMENT", consignment);
			}
		}

		// the app's DataSet xml, zipped as it sends it (a sent orders package sent again comes unzipped)
		static XElement DataSetXml(byte[] content)
		{
			var stream = new MemoryStream(content);
			if (content.Length < 2 || content[0] != 'P' || content[1] != 'K')
				return XElement.Load(stream);
			using (var zip = new ZipArchive(stream))
			using (var entry = zip.Entries[0].Open())
				return XElement.Load(entry);
		}

		// tables/<TABLE>.txt with its comment lines and the rows
		void WriteTable(string table, IEnumerable<string[]> rows)
		{
			string path = Path.Combine(Folder, "tables", table + ".txt");
			var comments = File.Exists(path) ? File.ReadAllLines(path).Where(x => x.StartsWith("#", StringComparison.Ordinal)) : Enumerable.Empty<string>();
			File.WriteAllLines(path, comments.Concat(rows.Select(x => string.Join("|", x.Select(f => f.Replace("\\", "\\\\").Replace("|", "\\|"))))).ToList());
		}

		#endregion

		static List<string[]> ReadRows(string path)
		{
			if (!File.Exists(path))
				return new List<string[]>();
			return File.ReadAllLines(path).Where(x => x.Length > 0 && !x.StartsWith("#", StringComparison.Ordinal))
				.Select(x => Regex.Split(x, @"(?<=(?<!\\)(?:\\\\)*)\|").Select(f => Regex.Replace(f, @"\\(.)", "$1")).ToArray()).ToList();
		}
	}
}
