using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace DrameTia
{
	// Loads the company's data: from the server (sections of rows, each section ends with ENDOFTABLE)
	// and, at start, from the copies kept in Config.DataPath, one file per section.
	public class DataAccessEx
	{
		public const char DataLineSplitter = (char)20;
		public const char ExtraPropertiesSeparator = '|';
		public const char ExtraPropertySeparator = '=';

		protected static int invoiceReportCounter;

		// the order they load in: a row may point at rows of the sections before it
		static readonly string[] Tables = { "SALESMEN", "COMPANIES", "UNITOFMEASURES", "CATEGORIES", "PRODUCTS", "CATEGORYPRODUCTS",
			"CLIENTS", "PRODUCTPRICES", "OFFERS", "CLIENTOFFERS", "INVOICES", "INVOICEDETAILS", "ROUTES", "CONSIGNMENT", "CLIENTDAILYPARLEVEL",
			"PARLEVELHISTORY", "ORDERHISTORY", "RETAILPRICELEVEL", "RETAILPRODUCTPRICES" };

		// Reads back the data the app had: the tables, the truck's inventory, the orders and payments.
		public static void Initialize()
		{
			foreach (var table in Tables)
			{
				string file = TableFile(table);
				if (!File.Exists(file))
					continue;
				Clear(table);
				foreach (var line in File.ReadAllLines(file))
					Create(table, line.Split(DataLineSplitter));
			}
			if (File.Exists(TableFile("TRUCKS")))
				LoadTrucks();
			DataAccess.LoadClientDepartsFile(ClientDepartment.DepartmentsFile);
			ClientDailyParLevel.LoadCreatedParLevels(false);
			DataAccess.LoadParLevelHistory();
			DataAccess.LoadOrderHistory();

			if (File.Exists(Config.InventoryStoreFile))
			{
				ProductInventory.ClearAll();
				foreach (var line in File.ReadAllLines(Config.InventoryStoreFile))
				{
					var parts = line.Split(DataLineSplitter);
					var product = Product.Find(Convert.ToInt32(parts[0], CultureInfo.InvariantCulture), true);
					if (product == null)
						continue;
					product.CurrentWarehouseInventory = Convert.ToSingle(parts[1], CultureInfo.InvariantCulture);
					if (parts.Length < 16)
						continue;
					var lot = product.ProductInv.GetLot(parts[2], new DateTime(Convert.ToInt64(parts[3], CultureInfo.InvariantCulture)));
					var values = parts.Skip(4).Select(x => Convert.ToSingle(x, CultureInfo.InvariantCulture)).ToArray();
					lot.BeginingInventory = values[0];
					lot.RequestedLoad = values[1];
					lot.Loaded = values[2];
					lot.TransferredOn = values[3];
					lot.TransferredOff = values[4];
					lot.OnSales = values[5];
					lot.OnCreditReturn = values[6];
					lot.OnCreditDump = values[7];
					lot.OnReships = values[8];
					lot.Unloaded = values[9];
					lot.DamagedInTruck = values[10];
					lot.CurrentQty = values[11];
				}
			}

			DataAccess.LoadOrders();
			DataAccess.LoadPayments();
			DataAccess.LoadBatches();
			// the deliveries' stops point at their orders
			RouteEx.Load();
		}

		// The whole sync: the settings, then every table and, when asked, the load for the truck.
		// Returns an error to show, or null.
		public static string DownloadData(bool getSettings, bool updateInventory)
		{
			// the salesman's settings need the companies: the first time they come again after the data
			bool firstSync = CompanyInfo.Companies.Count == 0;
			// what the screens may ask of this server (client pictures, notes...) goes by its version
			NetAccess.GetCommunicatorVersion();
			if (getSettings && !firstSync)
				DataAccess.GetSalesmanSettings();

			string file = Receive("DownloadDataCommand");
			if (file == null)
				return "Invalid auth info";

			LoadSections(file, updateInventory);
			File.Delete(file);
			// the company's trucks, for route management and transfers between them
			GetTrucks();

			if (getSettings && firstSync)
				DataAccess.GetSalesmanSettings();

			DataAccess.ReceivedData = true;
			Config.SaveAppStatus();
			return null;
		}

		// the company's data without touching the truck's inventory
		public static string DownloadStaticData()
		{
			return DownloadData(true, false);
		}

		public static void DownloadClients()
		{
			Download("DownloadClientsCommand", false);
		}

		public static void DownloadProducts()
		{
			Download("DownloadProductsCommand", false);
		}

		// every active client of the company, for building routes
		public static void GetAllActiveClients()
		{
			Download("DownloadClientsCommand", false);
		}

		// what the warehouse has now
		public static void UpdateInventory(bool asPresale = false)
		{
			string file = Receive("OnPOInventoryCommand");
			if (file == null)
				return;
			foreach (var parts in Rows(file).Where(x => x.Key == "INVENTORY").Select(x => x.Value))
			{
				var product = Product.Find(Convert.ToInt32(parts[0], CultureInfo.InvariantCulture), true);
				if (product != null)
					product.CurrentWarehouseInventory = Convert.ToSingle(parts[1], CultureInfo.InvariantCulture);
			}
			File.Delete(file);
		}

		public static void GetInventoryInBackgroundAsync(bool asPresale)
		{
			UpdateInventory(asPresale);
		}

		public static void GetTopic()
		{
			using (var access = new NetAccess())
			{
				access.OpenConnection();
				access.WriteStringToNetwork("HELO");
				access.WriteStringToNetwork(Config.GetAuthString());
				access.WriteStringToNetwork("GetTopicCommand");
				access.ReadStringFromNetwork();
				access.WriteStringToNetwork("Goodbye");
				access.CloseConnection();
			}
		}

		public static void GetTrucks()
		{
			string file = Receive("GetTrucksCommand");
			if (file == null)
				return;
			File.Copy(file, TableFile("TRUCKS"), true);
			File.Delete(file);
			LoadTrucks();
		}

		// the trucks as GetTrucks kept them
		static void LoadTrucks()
		{
			Truck.Trucks.Clear();
			foreach (var parts in File.ReadAllLines(TableFile("TRUCKS")).Select(x => x.Split(DataLineSplitter)))
			{
				Truck.Trucks.Add(new Truck
				{
					Name = parts[1],
					DriverId = Convert.ToInt32(parts[2], CultureInfo.InvariantCulture),
					InventorySiteId = Convert.ToInt32(parts[3], CultureInfo.InvariantCulture)
				});
			}
		}

		// an order line moved the truck's inventory since it was last saved; the order's save writes it
		internal static bool InventoryToSave;

		// the warehouse's inventory of each product and the truck's, a line per lot, with the status that says whether the truck's was counted
		public static void SaveInventory()
		{
			lock (FileOperationsLocker.lockFilesObject)
			{
				InventoryToSave = false;
				var lines = new List<string>();
				foreach (var product in Product.Products)
				{
					string head = product.ProductId.ToString(CultureInfo.InvariantCulture) + DataLineSplitter + product.CurrentWarehouseInventory.ToString(CultureInfo.InvariantCulture);
					if (product.ProductInv.TruckInventories.Count == 0)
						lines.Add(head);
					foreach (var x in product.ProductInv.TruckInventories)
						lines.Add(head + DataLineSplitter + string.Join(DataLineSplitter.ToString(), new object[] { x.Lot, x.Expiration.Ticks, x.BeginingInventory, x.RequestedLoad,
							x.Loaded, x.TransferredOn, x.TransferredOff, x.OnSales, x.OnCreditReturn, x.OnCreditDump, x.OnReships, x.Unloaded, x.DamagedInTruck, x.CurrentQty }
							.Select(y => Convert.ToString(y, CultureInfo.InvariantCulture))));
				}
				File.WriteAllLines(Config.InventoryStoreFile, lines);
				Config.SaveAppStatus();
			}
		}

		static void Download(string command, bool updateInventory)
		{
			string file = Receive(command);
			if (file == null)
				return;
			LoadSections(file, updateInventory);
			File.Delete(file);
		}

		// HELO, auth, the command and its values: the server's file, or null when it refused the auth
		protected static string Receive(string command, params string[] values)
		{
			string file = Path.GetTempFileName();
			using (var access = new NetAccess())
			{
				access.OpenConnection();
				access.WriteStringToNetwork("HELO");
				access.WriteStringToNetwork(Config.GetAuthString());
				access.WriteStringToNetwork(command);
				foreach (var value in values)
					access.WriteStringToNetwork(value);
				access.ReceiveFile(file);
				access.WriteStringToNetwork("Goodbye");
				access.CloseConnection();
			}

			if (File.ReadAllText(file).StartsWith("invalid auth info", StringComparison.OrdinalIgnoreCase))
			{
				Config.AuthorizationFailed = true;
				Config.SaveAppStatus();
				File.Delete(file);
				return null;
			}
			return file;
		}

		static IEnumerable<KeyValuePair<string, string[]>> Rows(string file)
		{
			string section = null;
			foreach (var line in File.ReadLines(file))
			{
				if (section == null)
					section = line;
				else if (line == "ENDOFTABLE")
					section = null;
				else
					yield return new KeyValuePair<string, string[]>(section, line.Split(DataLineSplitter));
			}
		}

		// each section replaces its table and its copy in Config.DataPath
		static void LoadSections(string file, bool updateInventory)
		{
			Directory.CreateDirectory(Config.DataPath);
			var sections = Rows(file).GroupBy(x => x.Key, x => x.Value).ToDictionary(x => x.Key, x => x.ToList());
			// the clients made on the device stay until the server sends them (by their unique id)
			var added = sections.ContainsKey("CLIENTS") ? Client.Clients.Where(x => x.ClientId < 0).ToList() : null;
			foreach (var table in Tables.Where(sections.ContainsKey))
			{
				Clear(table);
				foreach (var row in sections[table])
					Create(table, row);
				File.WriteAllLines(TableFile(table), sections[table].Select(x => string.Join(DataLineSplitter.ToString(), x)));
			}
			if (added != null)
			{
				foreach (var client in added.Where(x => Client.Clients.All(y => y.UniqueId != x.UniqueId)))
					Client.AddClient(client);
				Client.Save();
			}
			ClientDailyParLevel.LoadCreatedParLevels(false);
			DataAccess.LoadParLevelHistory();
			DataAccess.LoadOrderHistory();

			// what the warehouse has comes with the products; the truck's load only with the whole sync
			List<string[]> inventory;
			if (sections.TryGetValue("INVENTORY", out inventory))
			{
				foreach (var parts in inventory)
				{
					var product = Product.Find(Convert.ToInt32(parts[0], CultureInfo.InvariantCulture), true);
					if (product == null)
						continue;
					product.CurrentWarehouseInventory = Convert.ToSingle(parts[1], CultureInfo.InvariantCulture);
					if (updateInventory)
						product.ProductInv.GetLot(string.Empty, DateTime.MinValue).RequestedLoad = Convert.ToSingle(parts[2], CultureInfo.InvariantCulture);
				}
				// a load the truck took today stays accepted
				if (updateInventory)
					DataAccess.PendingLoadToAccept = Product.Products.Any(x => x.RequestedLoadInventory > 0) && !Product.Products.Any(x => x.LoadedInventory > 0);
				SaveInventory();
			}
		}

		static string TableFile(string table)
		{
			switch (table)
			{
				case "CLIENTS":
					return Config.ClientStoreFile;
				case "PRODUCTS":
					return Config.ProductStoreFile;
				case "PARLEVELHISTORY":
					return Config.ParLevelHistoryFile;
				case "ORDERHISTORY":
					return Config.OrderHistoryFile;
			}
			return Path.Combine(Config.DataPath, table.ToLowerInvariant() + ".cvs");
		}

		static void Clear(string table)
		{
			switch (table)
			{
				case "SALESMEN":
					Salesman.Clear();
					break;
				case "COMPANIES":
					CompanyInfo.Clear(CompanyInfo.Companies.Count());
					break;
				case "UNITOFMEASURES":
					UnitOfMeasure.List.Clear();
					break;
				case "CATEGORIES":
					Category.Categories.Clear();
					break;
				case "PRODUCTS":
					Product.Clear();
					break;
				case "CATEGORYPRODUCTS":
					CategoryProduct.List.Clear();
					break;
				case "CLIENTS":
					Client.Clear();
					break;
				case "PRODUCTPRICES":
					ProductPrice.Pricelist.Clear();
					break;
				case "RETAILPRICELEVEL":
					RetailPriceLevel.Clear(RetailPriceLevel.Pricelist.Count);
					break;
				case "RETAILPRODUCTPRICES":
					RetailProductPrice.Clear(RetailProductPrice.Pricelist.Count);
					break;
				case "OFFERS":
					Offer.Clear(Offer.OfferList.Count());
					break;
				case "CLIENTOFFERS":
					ClientsOffer.List.Clear();
					break;
				case "INVOICES":
					Invoice.Clear();
					break;
				case "INVOICEDETAILS":
					InvoiceDetail.Details.Clear();
					break;
				case "ROUTES":
					// the deliveries' stops came with the load, not with the route
					RouteEx.Routes.RemoveAll(x => !x.FromDelivery);
					break;
				case "CONSIGNMENT":
					foreach (var client in Client.Clients)
						client.ConsignmentTemplate = null;
					break;
				case "CLIENTDAILYPARLEVEL":
					ClientDailyParLevel.Clear();
					break;
			}
		}

		static void Create(string table, string[] row)
		{
			switch (table)
			{
				case "SALESMEN":
					DataAccess.CreateSalesman(row);
					break;
				case "COMPANIES":
					DataAccess.CreateCompanyInfo(row);
					break;
				case "UNITOFMEASURES":
					DataAccess.CreateUnitOfMeasure(row);
					break;
				case "CATEGORIES":
					DataAccess.CreateCategory(row);
					break;
				case "PRODUCTS":
					CreateProduct(row);
					break;
				case "CATEGORYPRODUCTS":
					DataAccess.CreateCategoryProduct(row);
					break;
				case "CLIENTS":
					DataAccess.CreateClient(row, false);
					// Client.Save keeps whether a client made on the device can still be edited
					var client = row.Length > 30 ? Client.Find(Convert.ToInt32(row[0], CultureInfo.InvariantCulture)) : null;
					if (client != null)
						client.Editable = row[30] == "1";
					break;
				case "PRODUCTPRICES":
					DataAccess.CreateProductPrice(row);
					break;
				case "RETAILPRICELEVEL":
					DataAccess.CreateRetailPriceLevel(row);
					break;
				case "RETAILPRODUCTPRICES":
					DataAccess.CreateRetailProductPrices(row);
					break;
				case "OFFERS":
					DataAccess.CreateOffer(row);
					break;
				case "CLIENTOFFERS":
					DataAccess.CreateClientOffer(row);
					break;
				case "INVOICES":
					DataAccess.CreateInvoice(row);
					break;
				case "INVOICEDETAILS":
					DataAccess.CreateInvoiceDetails(row);
					break;
				case "ROUTES":
					DataAccess.CreateRoute(row);
					break;
				case "CONSIGNMENT":
					DataAccess.CreateConsignment(row);
					break;
				case "CLIENTDAILYPARLEVEL":
					DataAccess.CreateClientDailyParLevel(row);
					break;
			}
		}

		// id, name, code, upc, category, price, lowest price, unit of measure family, taxable, sold by weight,
		// weight, package, cost, lots, extra properties, hidden extra properties, product type (ProductType: 0 inventory .. 3 asset)
		static void CreateProduct(string[] currentrow)
		{
			try
			{
				var product = new Product();
				product.ProductId = Convert.ToInt32(currentrow[0], CultureInfo.InvariantCulture);
				product.Name = currentrow[1];
				product.Code = currentrow[2];
				product.Upc = currentrow[3];
				product.CategoryId = Convert.ToInt32(currentrow[4], CultureInfo.InvariantCulture);
				product.PriceLevel0 = Convert.ToDouble(currentrow[5], CultureInfo.InvariantCulture);
				product.LowestAcceptablePrice = Convert.ToDouble(currentrow[6], CultureInfo.InvariantCulture);
				product.UoMFamily = currentrow[7];
				product.Taxable = currentrow[8] == "1";
				product.SoldByWeight = currentrow[9] == "1";
				product.Weight = Convert.ToSingle(currentrow[10], CultureInfo.InvariantCulture);
				product.Package = currentrow[11];
				product.Cost = Convert.ToDouble(currentrow[12], CultureInfo.InvariantCulture);
				product.UseLot = currentrow[13] == "1";
				if (currentrow.Length > 14)
					product.ExtraPropertiesAsString = currentrow[14];
				if (currentrow.Length > 15)
					product.NonVisibleExtraFieldsAsString = currentrow[15];
				if (currentrow.Length > 16)
					product.ProductType = (ProductType)Convert.ToInt32(currentrow[16], CultureInfo.InvariantCulture);
				Product.Products.Add(product);
			}
			catch (Exception ex)
			{
				Logger.CreateLog(ex);
				Logger.CreateLog(DataAccess.Concatenate(currentrow));
			}
		}
	}
}
