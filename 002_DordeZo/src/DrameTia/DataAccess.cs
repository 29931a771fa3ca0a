/*
 * Turns rows of imported text, already split into fields, into in-memory objects such as clients,
 * open invoices, offers, companies, taxability, par levels, retail prices, consignments, units of
 * measure and build-to quantities, and stores each in a static collection on its type. Each Create
 * method parses one row with the invariant culture and reads trailing columns only when the row is
 * long enough. Some methods catch a bad row and log it, so the row is skipped; the others let the
 * exception reach the caller. The remaining methods reload orders, payments and batches from their
 * folders, delete old files by creation time, and reset the static state.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;
using Android.Content;
using ElmetroMigration;
using System.Text;

namespace DrameTia
{
    public partial class DataAccess : DataAccessEx
    {
		/// <summary>
		/// Column positions of the six core open-invoice fields read by CreateInvoice. They are
		/// static and must be set before invoice rows are parsed; until then each is zero, so every
		/// core field would be read from column 0.
		/// </summary>
		public static int OpenInvoiceClientIdIndex;
		private static int OpenInvoiceInvoiceNumberIndex;
		private static int OpenInvoiceAmountIndex;
		private static int OpenInvoiceBalanceIndex;
		private static int OpenInvoiceDateIndex;
		private static int OpenInvoiceDueDateIndex;

        /// <summary>
        /// Builds a Client from a row and adds it to Client.AllActiveClients under its ClientId.
        /// Columns 0 to 6 and 8 to 10 are required, and columns 11 to 28 are optional. When
        /// checkIfExists is set, a client already in Client.Clients is left untouched unless its
        /// name is the "CUSTOMER NOT FOUND" placeholder. Any exception, from parsing or from the
        /// final Add, is logged along with the row, and the client is dropped.
        /// </summary>
        public static void CreateClientEX(string[] currentrow, bool checkIfExists, bool fromDelivery = false)
		{
			try 
			{
				Client cli = new Client();
                cli.ClientId = Convert.ToInt32(currentrow[0], CultureInfo.InvariantCulture);
				Client c;
				c = Client.Clients.FirstOrDefault (x => x.ClientId == cli.ClientId);
                if (checkIfExists && c != null)
                {
                    // A real client already exists, so the row is ignored; only the placeholder
                    // entry is refilled.
                    if (c.ClientName != "CUSTOMER NOT FOUND")
                        return;

                    // The existing object is refilled in place, so other references to it see the
                    // new values. Optional fields below with no else branch keep their old values
                    // when their column is absent.
                    cli = c;
                }

                cli.ClientName=currentrow [1];
				cli.ShipToAddress=currentrow [2];
                cli.PriceLevel = Convert.ToInt32(currentrow[3], CultureInfo.InvariantCulture);
				cli.Comment=currentrow [4];
				cli.ContactName=currentrow [5];
				cli.ContactPhone=currentrow [6];
				cli.OriginalId=currentrow [8];
                cli.OpenBalance = Convert.ToDouble(currentrow[9], CultureInfo.InvariantCulture);
                // Column 9 must still parse even when the balance is then zeroed.
                if (!Config.ShowInvoiceTotal)
                    cli.OpenBalance = 0;
				cli.CategoryId=Convert.ToInt32(currentrow[10], CultureInfo.InvariantCulture);
				// Any positive integer in column 11 marks the client as over the limit; "0" or a
				// negative value does not.
				if(currentrow.Length>11)
                    cli.OverCreditLimit = Convert.ToInt32(currentrow[11], CultureInfo.InvariantCulture) > 0;
				
				if (currentrow.Length > 12) 
				{
					cli.ExtraPropertiesAsString = currentrow [12];
					// ExtraProperties is read after the raw string is assigned. Keys are matched
					// case-insensitively. DUNS, LOCATION and COMMID are moved out of the list into
					// their own properties; only the first entry with each key is removed.
					// PRODSORT stays in the list and is passed to ClientProdSort.CreateSort only
					// when its value is non-empty.
					if (!String.IsNullOrEmpty (currentrow [12]) && cli.ExtraProperties != null && cli.ExtraProperties.Count > 0) 
					{
						var t = cli.ExtraProperties.FirstOrDefault (x => x.Item1.ToUpperInvariant () == "DUNS");
						if (t != null) 
						{
							cli.DUNS = t.Item2;
							cli.ExtraProperties.Remove (t);
						}
						
						t = cli.ExtraProperties.FirstOrDefault (x => x.Item1.ToUpperInvariant () == "LOCATION");
						if (t != null) 
						{
							cli.Location = t.Item2;
							cli.ExtraProperties.Remove (t);
						}

						t = cli.ExtraProperties.FirstOrDefault (x => x.Item1.ToUpperInvariant () == "COMMID");
						if (t != null) 
						{
							cli.CommId = t.Item2;
							cli.ExtraProperties.Remove (t);
						}

						t = cli.ExtraProperties.FirstOrDefault (x => x.Item1.ToUpperInvariant () == "PRODSORT");
						if (t != null && !string.IsNullOrEmpty(t.Item2)) 
						{
							ClientProdSort.CreateSort(cli.ClientId, t.Item2);
						}
					}
				}
				
				if (currentrow.Length > 13) 
				{
					// Unlike most columns, unparsable coordinates fall back to 0 instead of
					// dropping the whole client.
					try
					{				
                        cli.Latitude = Convert.ToDouble(currentrow[13], CultureInfo.InvariantCulture);
					} 
					catch 
					{
						cli.Latitude = 0;				
					}				
				} 
				else 
				{
					cli.Latitude = 0;
				}
				
				if (currentrow.Length > 14) 
				{
					try
					{				
                        cli.Longitude = Convert.ToDouble(currentrow[14], CultureInfo.InvariantCulture);
					} 
					catch 
					{
						cli.Longitude = 0;				
					}				
				} 
				else 
				{
					cli.Longitude = 0;
				}
				
				// This parse has no local catch, so bad text in column 15 sends the whole row to
				// the outer handler.
				if (currentrow.Length > 15) 
					cli.TaxRate = Convert.ToSingle(currentrow [15], CultureInfo.InvariantCulture);
				else 
					cli.TaxRate = 0;

				if (currentrow.Length > 16) {
					cli.NonvisibleExtraPropertiesAsString = currentrow [16];
				}
				
				if (currentrow.Length > 17) 
				{
					// TryParse leaves n at 0 for non-numeric text, so such a value means false
					// rather than failing the row.
					int n = 0;
					int.TryParse (currentrow [17], out n);
					cli.OneDoc = n > 0;
				}
				else
				{
					cli.OneDoc = false;
				}
				
				if (currentrow.Length > 18) 
					cli.BillToAddress = currentrow [18];
				else 
					cli.BillToAddress = "";
				
				if (currentrow.Length > 19) 
					cli.LicenceNumber = currentrow [19];
				else 
					cli.LicenceNumber = "";
				
				if (currentrow.Length > 20) 
					cli.VendorNumber = currentrow [20];
				else 
					cli.VendorNumber = "";
				
				if (currentrow.Length > 21) 
					cli.Notes = currentrow [21];
				else 
					cli.Notes = "";
				
				// Credit limit, unique id and retail price level are not defaulted here. When
				// their columns are missing they keep whatever the Client object already holds.
				if (currentrow.Length > 22)
					cli.CreditLimit = Convert.ToDouble (currentrow [22], CultureInfo.InvariantCulture);
				
				if (currentrow.Length > 23)
					cli.UniqueId = currentrow [23];
				
				
				if (currentrow.Length > 24)
					cli.RetailPriceLevelId = Convert.ToInt32(currentrow [24], CultureInfo.InvariantCulture);
				
				// Columns 25 to 28 hold DateTime tick counts; for example "0" gives
				// DateTime.MinValue.
				if (currentrow.Length > 25)
					cli.StartTimeWindows1 = new DateTime(Convert.ToInt64(currentrow [25], CultureInfo.InvariantCulture));
				
				if (currentrow.Length > 26)
					cli.EndTimeWindows1 = new DateTime(Convert.ToInt64(currentrow [26], CultureInfo.InvariantCulture));
				
				if (currentrow.Length > 27)
					cli.StartTimeWindows2 = new DateTime(Convert.ToInt64(currentrow [27], CultureInfo.InvariantCulture));
				
				if (currentrow.Length > 28)
					cli.EndTimeWindows2 = new DateTime(Convert.ToInt64(currentrow [28], CultureInfo.InvariantCulture));

				cli.FromDelivery = fromDelivery;

				// The prefix test is case-sensitive, so "salesman:" in lower case does not match.
				cli.SalesmanClient = cli.ClientName.StartsWith("Salesman:");

				// With column 23 missing or empty, OriginalId from column 8 serves as the unique
				// id.
				if (string.IsNullOrEmpty(cli.UniqueId))
					cli.UniqueId = cli.OriginalId;

				// The flag is set only when the hidden "OneOrder" property equals "yes" in any
				// letter case; otherwise it is left as it was.
				var nonvisible = GetSingleUDF("OneOrder", cli.NonvisibleExtraPropertiesAsString);
				if (!string.IsNullOrEmpty(nonvisible) && nonvisible.ToLowerInvariant() == "yes")
					cli.OneOrderPerDepartment = true;

				Client.AllActiveClients.Add(cli.ClientId, cli);
			}
			catch (Exception ex) {
				// The exception is logged first, then the row is logged as one comma-joined line
				// through Concatenate.
				Logger.CreateLog (ex);
				Logger.CreateLog (Concatenate (currentrow));
			}				
		}

		/// <summary>
		/// Builds an Invoice from the configurable column indexes for the core fields and fixed
		/// columns 6 to 11 for the optional ones. It then adds the invoice through Invoice.Add and
		/// records its type under InvoiceId. Failures increment invoiceReportCounter, and a failure
		/// is logged only while the counter is below 20, so the first 19 failures are logged and
		/// later ones are silent.
		/// </summary>
		public static void CreateInvoice(string[] currentrow)
		{
			try
			{
				int salesmanId = 0;
				// The salesman filter runs before any other parsing. Rows for other salesmen
				// return inside the try block, so they are neither counted nor logged.
				if (currentrow.Length >= 12) {
					salesmanId = Convert.ToInt32 (currentrow [11], CultureInfo.InvariantCulture);
					if (Config.ShowOnlyInvoiceForSalesman) {
						if (salesmanId != Config.SalesmanId)
							return;
					}	
				}

				Invoice inv=new Invoice();				
				inv.ClientId=Convert.ToInt32(currentrow[OpenInvoiceClientIdIndex], CultureInfo.InvariantCulture);
				inv.InvoiceNumber=currentrow[OpenInvoiceInvoiceNumberIndex];
                inv.Amount = Convert.ToDouble(currentrow[OpenInvoiceAmountIndex], CultureInfo.InvariantCulture);
                inv.Balance = Convert.ToDouble(currentrow[OpenInvoiceBalanceIndex], CultureInfo.InvariantCulture);

                // Both values are parsed first, so bad numbers still fail the row even when they
                // are then zeroed.
                if (!Config.ShowInvoiceTotal)
                {
                    inv.Balance = 0;
                    inv.Amount = 0;
                }

                inv.Date=Convert.ToDateTime(currentrow[OpenInvoiceDateIndex], CultureInfo.InvariantCulture);
	
	
				inv.DueDate=Convert.ToDateTime(currentrow[OpenInvoiceDueDateIndex], CultureInfo.InvariantCulture);
	
				// Bad text in column 6 gives -1; a row too short to have column 6 leaves InvoiceId
				// at the Invoice default.
				if(currentrow.Length>6)
				{
					try
					{
                        inv.InvoiceId = Convert.ToInt32(currentrow[6], CultureInfo.InvariantCulture);
					}
					catch
					{
						inv.InvoiceId=-1;
					}
				} 

				if(currentrow.Length>7) 
					inv.Comments=currentrow[7];

				// A bad type is logged but the invoice is still kept, and this log is not limited
				// by the failure counter.
				try {
					if (currentrow.Length > 8)
                        inv.InvoiceType = Convert.ToInt32(currentrow[8], CultureInfo.InvariantCulture);
				}
				catch(Exception ex) {
					Logger.CreateLog (ex);
				}

				if (currentrow.Length > 9)
					inv.SalesmanName = currentrow [9];


				if (currentrow.Length > 10)
					inv.ExtraFields = currentrow [10];

				// This uses the same length condition as the parse at the top (Length of 12 or
				// more), so salesmanId has already been read from column 11.
				if (currentrow.Length > 11)
					inv.SalesmanId = salesmanId;

                Invoice.Add(inv);

				// The first invoice seen with a given id decides its type. Later invoices with the
				// same id, including several with -1, do not overwrite it.
				if (!Invoice.InvoiceTypeDic.ContainsKey (inv.InvoiceId))
					Invoice.InvoiceTypeDic.Add (inv.InvoiceId, inv.InvoiceType);
			} 
			catch (Exception ex) 
			{
                invoiceReportCounter++;
                if (invoiceReportCounter<20)
                {
                    Logger.CreateLog(ex);
				    Logger.CreateLog (Concatenate (currentrow));
                }
			}
		}	
		
		/// <summary>
		/// Links offer id from column 0 to client id from column 1. A failing row is logged with
		/// its contents and skipped.
		/// </summary>
		public static void CreateClientOffer(string[] currentrow)
		{
			try
			{
				ClientsOffer clientsOffer = new ClientsOffer();
                clientsOffer.OfferId = Convert.ToInt32(currentrow[0], CultureInfo.InvariantCulture);
                clientsOffer.ClientId = Convert.ToInt32(currentrow[1], CultureInfo.InvariantCulture);
				
				ClientsOffer.AddClientsOffer(clientsOffer);
			}
			catch (Exception ex) 
			{
				Logger.CreateLog (ex);
				Logger.CreateLog (Concatenate (currentrow));
			}	
		}	
		
		/// <summary>
		/// A comma is written before every part, so the result starts with a comma: {"a","b"} gives
		/// ",a,b", and an empty array gives "".
		/// </summary>
		public static string Concatenate(string[] parts)
		{
			StringBuilder sb = new StringBuilder();
			foreach(string part in parts)
			{
				sb.Append(",");
				sb.Append(part);
			}
			return sb.ToString();
		}

        /// <summary>
        /// Column 0 is not read. There is no catch, so a short row or bad number throws to the
        /// caller.
        /// </summary>
        public static void CreateSalesmanAvailableCompany(string[] currentrow)
        {
            int salesmanId = Convert.ToInt32(currentrow[1], CultureInfo.InvariantCulture);
            int companyId = Convert.ToInt32(currentrow[2], CultureInfo.InvariantCulture);
            string extraFields = currentrow[3];

            SalesmanAvailableCompany.Add(salesmanId, companyId, extraFields);
        }

        /// <summary>
        /// Mirrors the salesman version with a client id in column 1. Column 0 is ignored and
        /// errors propagate.
        /// </summary>
        public static void CreateClientAvailableCompany(string[] currentrow)
        {
            int clientId = Convert.ToInt32(currentrow[1], CultureInfo.InvariantCulture);
            int companyId = Convert.ToInt32(currentrow[2], CultureInfo.InvariantCulture);
            string extraFields = currentrow[3];

            ClientAvailableCompany.Add(clientId, companyId, extraFields);
        }

        /// <summary>
        /// Handles two row layouts. When there are more than 3 columns, address, vendor, phone,
        /// identifiers, licenses, email and the default flag come from columns 3 to 12, with "" for
        /// missing ones. When there are exactly 3, the two address lines are looked up in the extra
        /// fields under address1 and address2. Errors are not caught.
        /// </summary>
        public static void CreateCompanyInfo(string[] currentrow)
        {
            int companyId = Convert.ToInt32(currentrow[0], CultureInfo.InvariantCulture);
            string companyName = currentrow[1];
            string extraFields = currentrow[2];

			CompanyInfo comp = new CompanyInfo();
			comp.CompanyName = companyName;
			comp.FromFile = true;
			comp.ExtraFields = extraFields;

			if (currentrow.Length > 3) {
				comp.CompanyAddress1 = currentrow[3];
				comp.CompanyAddress2 = currentrow.Length > 4 ? currentrow[4] : "";
				comp.Vendor = currentrow.Length > 5 ? currentrow[5] : "";
				comp.CompanyPhone = currentrow.Length > 6 ? currentrow[6] : "";
				comp.DUNS = currentrow.Length > 7 ? currentrow[7] : "";
				comp.Location = currentrow.Length > 8 ? currentrow[8] : "";
				comp.CommId = currentrow.Length > 9 ? currentrow[9] : "";
				comp.CompanyLicenses = currentrow.Length > 10 ? currentrow[10] : "";
				comp.CompanyEmail = currentrow.Length > 11 ? currentrow[11] : "";
				if (currentrow.Length > 12)
					comp.IsDefault = currentrow[12] == "0" ? false : (currentrow[12] == "1" || Convert.ToBoolean(currentrow[12]));
			} else {
				comp.CompanyAddress1 = GetSingleUDF("address1", extraFields);
				comp.CompanyAddress2 = GetSingleUDF("address2", extraFields);
			}

			comp.CompanyId = companyId;

			CompanyInfo.Companies.Add(comp);
        }

		/// <summary>
		/// Must run after products are loaded. For every product, each "relateditem" extra property
		/// is read as a product id, and that product is marked as related. The id is parsed with
		/// the current culture and no catch, so a non-numeric value throws out of the whole loop.
		/// </summary>
		public static void SetRelatedProducts()
		{
            foreach (var p in Product.Products)
			{
                foreach (var tuple in p.ExtraProperties)
				{
					if (tuple.Item1.ToLowerInvariant () == "relateditem") 
					{						
						var prod = Product.Find (Convert.ToInt32 (tuple.Item2), true);
						if (prod != null)
							prod.IsRelatedProduct = true;
					}
				}
			}
		}

		/// <summary>
		/// All six columns are required. The product counts as taxed when column 3 is a positive
		/// integer.
		/// </summary>
		public static void CreateProductTaxability(string[] currentrow)
		{
            int Id = Convert.ToInt32(currentrow[0], CultureInfo.InvariantCulture);
			int productId = Convert.ToInt32(currentrow[1], CultureInfo.InvariantCulture);
			int clientId = Convert.ToInt32(currentrow[2], CultureInfo.InvariantCulture);
			bool taxed = Convert.ToInt32(currentrow[3], CultureInfo.InvariantCulture) > 0;
			string extraFields = currentrow[4];
			double taxRate = Convert.ToDouble(currentrow[5], CultureInfo.InvariantCulture);

			var taxability = new ProductTaxability { ClientId = clientId, ExtraFields = extraFields, Id = Id, ProductId = productId, Taxed = taxed, TaxRate = taxRate };

			ProductTaxability.List.Add(taxability);
		}

        /// <summary>
        /// Columns 7 to 10 (counted, sold, credit, department) are optional and default to 0 or
        /// empty. A row whose client or product cannot be found is dropped without logging. The
        /// product is searched directly in Product.Products rather than through Product.Find.
        /// </summary>
        private static void CreateClientDailyParLevelHistory(string[] currentrow)
        {
            int Id = Convert.ToInt32(currentrow[0], CultureInfo.InvariantCulture);
            int clientId = Convert.ToInt32(currentrow[1], CultureInfo.InvariantCulture);
            int productId = Convert.ToInt32(currentrow[2], CultureInfo.InvariantCulture);
            int dayOfWeek = Convert.ToInt32(currentrow[3], CultureInfo.InvariantCulture);
            float oldQty = Convert.ToSingle(currentrow[4], CultureInfo.InvariantCulture);
            float newQty = Convert.ToSingle(currentrow[5], CultureInfo.InvariantCulture);
            DateTime changedDate = Convert.ToDateTime(currentrow[6], CultureInfo.InvariantCulture);
            float counted = 0;
            float sold = 0;
            float credit = 0;
            string department = string.Empty;


            if (currentrow.Length > 7)
                counted = Convert.ToSingle(currentrow[7], CultureInfo.InvariantCulture);

            if (currentrow.Length > 8)
                sold = Convert.ToSingle(currentrow[8], CultureInfo.InvariantCulture);

            if (currentrow.Length > 9)
                credit = Convert.ToSingle(currentrow[9], CultureInfo.InvariantCulture);

            if (currentrow.Length > 10)
                department = currentrow[10];

            var client = Client.Find(clientId);

            if (client == null)
                return;

            var prod = Product.Products.FirstOrDefault(x => x.ProductId == productId);
            if (prod == null)
                return;

            ParLevelHistory.Histories.Add(new ParLevelHistory { Client = client, Product = prod, DayOfWeek = dayOfWeek, 
                OldPar = oldQty, NewPar = newQty, Date = changedDate, Counted = counted, Sold = sold, Credit = credit, 
                Department = department});
        }
		
		/// <summary>
		/// Qty and NewQty both start at the loaded quantity. A row whose client or product is not
		/// found yet is logged and skipped, so clients and products must be loaded before par
		/// levels.
		/// </summary>
		public static void CreateClientDailyParLevel(string[] currentrow)
		{
			int Id = Convert.ToInt32(currentrow[0], CultureInfo.InvariantCulture);
			int clientId = Convert.ToInt32(currentrow[1], CultureInfo.InvariantCulture);
			int productId = Convert.ToInt32(currentrow[2], CultureInfo.InvariantCulture);
			int dayOfWeek = Convert.ToInt32(currentrow[3], CultureInfo.InvariantCulture);
			float qty = Convert.ToSingle(currentrow[4], CultureInfo.InvariantCulture);

			string department = string.Empty;

			if (currentrow.Length > 5)
				department = currentrow[5];

			var client = Client.Find(clientId);

			if (client == null)
			{
				Logger.CreateLog("ClientDailyParLevel. Client not found with id=" + clientId.ToString());
				return;
			}

			var prod = Product.Find(productId, false);
			if (prod == null)
			{
				Logger.CreateLog("ClientDailyParLevel. Product not found with id=" + productId.ToString());
				return;
			}

			ClientDailyParLevel c = new ClientDailyParLevel { Id = Id, ProductId = productId, ClientId = clientId, DayOfWeek = dayOfWeek, Qty = qty, NewQty = qty, Product=prod, Client = client, Department = department};
			
			ClientDailyParLevel.Add(c);
		}

		/// <summary>
		/// Column 5 marks the level as created locally when it is positive. A failing row is logged
		/// with the exception text only, not its contents.
		/// </summary>
		public static void CreateRetailPriceLevel(string[] currentrow)
		{
            try
            {
                int Id = Convert.ToInt32(currentrow[0], CultureInfo.InvariantCulture);
                string Name = currentrow[1];
                string OriginalId = currentrow[2];
                int level = Convert.ToInt32(currentrow[3], CultureInfo.InvariantCulture);
                double per = Convert.ToDouble(currentrow[4], CultureInfo.InvariantCulture);
                bool createdLocally = Convert.ToInt32(currentrow[5], CultureInfo.InvariantCulture) > 0;

                RetailPriceLevel.Add(new RetailPriceLevel { Id = Id, Name = Name, OriginalId = OriginalId, RetailPriceLevelType = level, Percentage = per, CreatedLocally = createdLocally });
            }
            catch (Exception ex)
            {
                Logger.CreateLog("Excpetion reading retail price level ==>" + ex.ToString());
            }
		}

		/// <summary>
		/// Exactly four columns are read and none is optional. Errors propagate to the caller.
		/// </summary>
		public static void CreateRetailProductPrices(string[] currentrow)
		{
			int ProductId = Convert.ToInt32(currentrow [0], CultureInfo.InvariantCulture);
			int RetailPriceLevelId = Convert.ToInt32(currentrow [1], CultureInfo.InvariantCulture);
			double Price = Convert.ToDouble(currentrow [2], CultureInfo.InvariantCulture);
            double allowance = Convert.ToDouble(currentrow[3], CultureInfo.InvariantCulture);

            RetailProductPrice.Add(new RetailProductPrice { ProductId = ProductId, RetailPriceLevelId = RetailPriceLevelId, Price = Price, Allowance = allowance });
		}

		/// <summary>
		/// Unlike the other Create methods, this one stores nothing; the caller receives the object
		/// and decides where it goes.
		/// </summary>
		public static ProductVisibleSalesman CreateProductVisibleToClient(string[] currentrow)
		{
			int Id = Convert.ToInt32(currentrow[0], CultureInfo.InvariantCulture);
			int ProductId = Convert.ToInt32(currentrow[1], CultureInfo.InvariantCulture);
			return new ProductVisibleSalesman { Id = Id, ProductId = ProductId};
		}


		/// <summary>
		/// The client is checked before the product. A found client therefore gets an empty
		/// template list even when the product lookup then fails and the row is dropped.
		/// </summary>
		public static void CreateConsignment(string[] currentrow)
		{
			int clientId = Convert.ToInt32(currentrow[0], CultureInfo.InvariantCulture);
			var client = Client.Find(clientId);

			if (client == null)
				return;

			if (client.ConsignmentTemplate == null)
				client.ConsignmentTemplate = new List<Consignment>();

			int productId = Convert.ToInt32(currentrow[1], CultureInfo.InvariantCulture);
			var product = Product.Find(productId, false);
		
			if (product == null)
				return;

			float qty = Convert.ToSingle(currentrow[2], CultureInfo.InvariantCulture);
			double price = Convert.ToDouble(currentrow[3], CultureInfo.InvariantCulture);

			client.ConsignmentTemplate.Add(new Consignment { Client = client, Product = product, Qty = qty, Price = price });
		}

		public static void CreateUnitOfMeasure(string[] currentrow)
		{
			int Id = Convert.ToInt32(currentrow[0], CultureInfo.InvariantCulture);
			string Name = currentrow[1];
			float Conversion = Convert.ToSingle(currentrow[2], CultureInfo.InvariantCulture);
			string FamilyId = currentrow[3];
			// Both flags are true only for the exact text "1"; "true" or "2" gives false.
			bool IsBase = currentrow[4] == "1";
			bool IsDefault = currentrow[5] == "1";
			string OriginalId = currentrow[6];

			UnitOfMeasure.List.Add(new UnitOfMeasure(){Conversion = Conversion, FamilyId = FamilyId, Id = Id, IsBase = IsBase, IsDefault = IsDefault, Name = Name,
				OriginalId = OriginalId});
		}

		/// <summary>
		/// Column order is product then client, the reverse of most client-keyed rows here.
		/// </summary>
		public static void LoadBuildToQty(string[] parts)
		{
			int productId = Convert.ToInt32(parts[0], CultureInfo.InvariantCulture);
			int clientId = Convert.ToInt32(parts[1], CultureInfo.InvariantCulture);
			float qty = Convert.ToSingle(parts[2], CultureInfo.InvariantCulture);

			BuildToQty b = new BuildToQty();
			b.ClientId = clientId;
			b.ProductId = productId;
			b.Qty = qty;

			BuildToQty.List.Add(b);
		}
		
		/// <summary>
		/// Clears the order list first, then rebuilds it from every file in the current orders
		/// folder. A missing folder makes Directory.GetFiles throw to the caller, which leaves the
		/// list empty.
		/// </summary>
		public static void LoadOrders()
		{
			Order.Orders.Clear();

			/*	
			Iterate orders
			*/
			
			var orderFiles = Directory.GetFiles(Config.CurrentOrdersPath).ToList();
			Logger.CreateLog("Number of orders file in the current order path: " + orderFiles.Count);

            foreach (string str in orderFiles)
				Order.AddOrderFromFile (str);
		}
		
		/// <summary>
		/// Same clear-then-reload pattern for payments. The local name orderFiles holds payment
		/// files.
		/// </summary>
		public static void LoadPayments()
		{
            InvoicePayment.List.Clear();

            var orderFiles = Directory.GetFiles(Config.PaymentPath);
            foreach (string str in orderFiles)
                InvoicePayment.AddPaymentFromFile(str);
		}

		/// <summary>
		/// Loads every file in the batch folder without clearing the batch list first.
		/// </summary>
		public static void LoadBatches()
		{
			var orderFiles = Directory.GetFiles(Config.BatchPath);
			foreach (string str in orderFiles)
				Batch.LoadFromFile (str);
		}

		/// <summary>
		/// The cutoff is now minus DaysToKeepOrder; with 30, any order-folder file created more
		/// than 30 days ago is deleted. The second pass re-lists the folder, because files were
		/// just deleted, and applies the signature cutoff only to paths containing "signature".
		/// With 30 and 7, a signature file created 10 days ago survives the first pass and is
		/// removed by the second.
		/// </summary>
		static void RemoveOlderFiles()
		{
            /*	
			Iterate orders
			*/
			
			long limitTicks;
			
			DateTime someTime = DateTime.Now;
			someTime = someTime.AddDays (Convert.ToDouble (-Config.DaysToKeepOrder));
			limitTicks = someTime.Ticks;
			
			var orderFiles = Directory.GetFiles(Config.OrderPath);
			foreach (string str in orderFiles)
			{
				someTime = File.GetCreationTime (str);
				if (someTime.Ticks < limitTicks)
					File.Delete (str);
			}
			
			someTime = DateTime.Now;
			someTime = someTime.AddDays (Convert.ToDouble (-Config.DaysToKeepSignatures));
			limitTicks = someTime.Ticks;
			
			/*	
			Iterate signatures
			*/
			
			orderFiles = Directory.GetFiles(Config.OrderPath);
			foreach (string strw in orderFiles)
			{
				someTime = File.GetCreationTime (strw);
				if (someTime.Ticks < limitTicks && strw.Contains("signature"))
					File.Delete (strw);
			}
		}

		/// <summary>
		/// Sent payments reuse the order retention setting rather than a separate one.
		/// </summary>
		static void RemoveOlderPaymentsFiles()
		{
			long limitTicks;

			DateTime someTime = DateTime.Now;
			someTime = someTime.AddDays (Convert.ToDouble (-Config.DaysToKeepOrder));
			limitTicks = someTime.Ticks;

			var files = Directory.GetFiles(Config.SentPaymentPath);
			foreach (string str in files)
			{
				someTime = File.GetCreationTime (str);
				if (someTime.Ticks < limitTicks)
					File.Delete (str);
			}	
		}

		/// <summary>
		/// Saves the reset status flags first, then empties the in-memory collections. Unlike
		/// ClearData it deletes no files and keeps products, categories and companies. An exception
		/// logs a fixed message and skips the remaining clears.
		/// </summary>
		public static void ButlerClearData()
		{
			try
			{
				PendingLoadToAccept = false;
				ReceivedData = false;
				LastEndOfDay = DateTime.MinValue;
				Config.SaveAppStatus();
			
				
				Client.Clear();
				Invoice.Clear ();
				RouteEx.ClearAll();
				RetailPriceLevel.Clear(10000);
				RetailProductPrice.Clear(10000);
				Batch.ClearList ();
				Order.Orders.Clear();
				ClientDailyParLevel.Clear();
				ParLevelHistory.Histories.Clear();
				Shipment.CurrentShipment = null;
				Offer.Clear(Offer.OfferList.Count());
				ConsignmentValues.Clear();
				OrderHistory.History.Clear();
				Reason.Clear ();
				SalesmanSession.Sessions.Clear ();
				UnitOfMeasure.List.Clear();
				ProductInventory.ClearAll();
				BankAccount.List.Clear();
			}
			catch(Exception)
			{
				Logger.CreateLog("Error clearing for butler");
			}			
		}

		//the import reset
		public static void ClearData()
		{
			try
			{
				PendingLoadToAccept = false;
				ReceivedData = false;
				LastEndOfDay = DateTime.MinValue;
				Config.SaveAppStatus();
			
				// Deletes every file directly under the code base and recursively deletes every
				// subfolder whose name does not start with ".". An exception here, such as a
				// locked file, skips all the in-memory clearing below.
				var di=new DirectoryInfo(Config.CodeBase);
				
				foreach (var fi in di.GetFiles())
					fi.Delete();
				
				foreach (var dir in di.GetDirectories())
				{
					if (!dir.Name.StartsWith("."))
						dir.Delete(true);
					
				}

                // Companies, products and categories are cleared only by this reset, not by
                // ButlerClearData.
                CompanyInfo.Clear(CompanyInfo.Companies.Count());
				
				//reset classes
				Product.Clear ();
				Category.Categories.Clear ();
				Client.Clear();
				Invoice.Clear ();
				RouteEx.ClearAll();
				RetailPriceLevel.Clear(10000);
				RetailProductPrice.Clear(10000);
				Batch.ClearList ();
				Order.Orders.Clear();
				ClientDailyParLevel.Clear();
				ParLevelHistory.Histories.Clear();
				Shipment.CurrentShipment = null;
				Offer.Clear(Offer.OfferList.Count());
				ConsignmentValues.Clear();
				OrderHistory.History.Clear();
				Reason.Clear ();
				SalesmanSession.Sessions.Clear ();
				UnitOfMeasure.List.Clear();
				ProductInventory.ClearAll();
				BankAccount.List.Clear();
				
			}
			catch(Exception ex)
			{
				Logger.CreateLog(ex);
			}			                  
		}
    }
}
