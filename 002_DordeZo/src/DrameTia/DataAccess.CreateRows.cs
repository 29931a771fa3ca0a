/*
 * Turns delimited text rows, each an array of string columns, into in-memory objects (routes,
 * salesmen, categories, offers, invoice details, prices and clients) and adds them to their static
 * lists. Each Create method parses columns by fixed position with the invariant culture, treats
 * trailing columns as optional by checking the row length, and logs a failing row instead of
 * throwing. Beside the row loaders sit start-up checks: whether an end of day is due, whether the
 * server still accepts this device's credentials, and whether the local store files are fresh
 * enough to use. The product image map download runs one network exchange through a temporary
 * file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Globalization;
using System.IO.Compression;
using System.Threading;

namespace DrameTia
{
		public partial class DataAccess : DataAccessEx
	{

		/// <summary>
		/// Returns true only when daily end of day is required, there are orders or invoice
		/// payments, a last end of day exists, and some non-delivery order or payment belongs to an
		/// earlier day.
		/// </summary>
		public static bool MustEndOfDay ()
		{
			if (!Config.MustEndOfDayDaily)
				return false;

			if (Order.Orders.Count == 0 && InvoicePayment.List.Count == 0)
				return false;

			DateTime lastEndOfDay = Config.GetLastEndOfDay ();
			// A last end of day in year 1, such as default(DateTime), is treated as never run, so
			// no end of day is forced.
			if (lastEndOfDay.Year == 1)
				return false;


			// Calendar mode compares dates, so an order from 23:00 yesterday counts at 00:01
			// today. The other branch counts whole elapsed days instead.
			if (Config.ForceEODWhenDateChanges) {
				// if it's the same day, no end of day is needed
				bool sameDay = DateTime.Now.Date == lastEndOfDay.Date;
				if (!sameDay) {
					if (Order.Orders.Count (x => !x.IsDelivery && x.Date.Date != DateTime.Now.Date) > 0 ||
					InvoicePayment.List.Count (x => x.DateCreated.Date != DateTime.Now.Date) > 0)
						return true;
				}
			} else {
				double days = DateTime.Now.Subtract (lastEndOfDay).TotalDays;
				if (days > 0) {
					// Subtract(...).Days counts full 24-hour periods. At 08:00, an order from
					// 23:00 yesterday is 9 hours old, gives 0 and does not force an end of day.
					if (Order.Orders.Count (x => !x.IsDelivery && DateTime.Now.Subtract (x.Date).Days > 0) > 0 ||
					InvoicePayment.List.Count (x => DateTime.Now.Subtract (x.DateCreated).Days > 0) > 0)
						return true;
				}
			}

			return false;
		}


		/// <summary>
		/// Sends HELO, the auth string and goodbye, then reads one reply. The failure flag is set
		/// when the reply contains either denial phrase, ignoring case, and is cleared otherwise.
		/// </summary>
		static public void CheckAuthorization () 
		{
		
			try {
				using (NetAccess net = new NetAccess ()) {
					
					net.OpenConnection ();
					
					net.WriteStringToNetwork ("HELO");
					net.WriteStringToNetwork (Config.GetAuthString ());
					net.WriteStringToNetwork ("goodbye");
					
					string result = net.ReadStringFromNetwork ();
					if (result.ToLowerInvariant ().Contains ("invalid auth info") || result.ToLowerInvariant ().Contains ("authorization denied")) {
						Config.AuthorizationFailed = true;
					} else { 
						Config.AuthorizationFailed = false;
					}
				}
			} catch (Exception ex) {
				// A connection or read error is only logged, so AuthorizationFailed keeps whatever
				// value it had before.
				Logger.CreateLog (ex);
			}
		}
		
		/// <summary>
		/// Blocks use after an authorization failure. When daily updates are required, it also
		/// blocks use if the product store file, or else the client store file, was last written
		/// before today.
		/// </summary>
		static public bool CanUseApplication ()
		{
			if (Config.AuthorizationFailed)
				return false;
			
			if (!Config.MustUpdateDaily)
				return true;
			
			string uploadedfile = Config.ProductStoreFile;
			// If neither store file exists, lastupdate stays at now, and the freshness check
			// passes.
			DateTime lastupdate = DateTime.Now;
			
			if (!File.Exists (Config.ProductStoreFile))
				uploadedfile = Config.ClientStoreFile;
			
			if (File.Exists (uploadedfile))
				lastupdate = File.GetLastWriteTime (uploadedfile);
			
			DateTime yesterday = DateTime.Now.AddDays (-1);
			
			// On the 10th, a file written on the 9th gives 9 <= 9 and returns false; a file
			// written on the 10th returns true.
			if (lastupdate.Date.CompareTo (yesterday.Date) <= 0)
				return false;
			
			return true;
		}

		/// <summary>
		/// Downloads the product image map into a temporary file and applies it after the
		/// connection is closed. The finally block deletes the temporary file on success and on
		/// error, and exceptions still reach the caller.
		/// </summary>
		public static void UpdateProductImagesMap ()
		{
			string uploadedfile = null;
			try {
				using (NetAccess net = new NetAccess ()) {
					uploadedfile = Path.GetTempFileName ();
					bool error = false;

					net.OpenConnection ();
					net.WriteStringToNetwork ("HELO");
					net.WriteStringToNetwork (Config.GetAuthString ());
					net.WriteStringToNetwork ("ProductImages");

					// A ReceiveFile result of 0 is treated as a failed download, and the map is
					// then left unchanged.
					error = net.ReceiveFile (uploadedfile) == 0;

					net.WriteStringToNetwork ("Goodbye");
					// Waits one second after Goodbye before closing, which gives the server time
					// to take the final message.
					Thread.Sleep (1000);
					net.CloseConnection ();

					if (!error)
						ProductImage.UpdateMap (uploadedfile, true);
				}
			} catch (Exception) {
				throw;
			} finally {
				if (File.Exists (uploadedfile))
					File.Delete (uploadedfile);
			}
		}

		/// <summary>
		/// Columns are route id (0), client id (2), route day (3) as an offset from Monday, and an
		/// optional stop (4). A route whose client is unknown is dropped. A route id that already
		/// exists only gets its stop updated.
		/// </summary>
		public static void CreateRoute (string[] currentrow)
		{
			try {
				int id = Convert.ToInt32 (currentrow [0], CultureInfo.InvariantCulture);
				int routeday = Convert.ToInt32 (currentrow [3], CultureInfo.InvariantCulture);
				// It's the client id.
				int orderid = Convert.ToInt32 (currentrow [2], CultureInfo.InvariantCulture);
				// Routes without a stop column get int.MaxValue, so they sort after any numbered
				// stop.
				int stop = int.MaxValue;

				if (currentrow.Length > 4) {
					stop = Convert.ToInt32 (currentrow [4], CultureInfo.InvariantCulture);
				}

				// Gives the Monday of the current week. On Wednesday (DayOfWeek 3) it adds -2
				// days. On Sunday (0) it adds +1, which is the next day.
				DateTime startingweek = DateTime.Today.AddDays (-(int)DateTime.Today.DayOfWeek + 1);
				RouteEx route = new RouteEx ();
				route.Id = id;

				route.Client = Client.Find (orderid);

				if (route.Client == null)
					return;

				// See if it is for today.
				if (routeday == (int)DayOfWeek.Saturday && DateTime.Today.DayOfWeek == DayOfWeek.Sunday)
					route.Date = DateTime.Today;
				else
					route.Date = startingweek.AddDays (routeday);

				route.Stop = stop;
				route.FromDelivery = false;

				if (route.Client == null)
					Logger.CreateLog ("CreateRoute has both orders and Client in null: " + currentrow [2]);
				else {
					RouteEx existing = RouteEx.Routes.FirstOrDefault (x => x.Id == id);
					if (existing == null)
						RouteEx.Routes.Add (route);
					else
						existing.Stop = route.Stop;
				}
			} catch (Exception ex) {
				Logger.CreateLog (ex);
				Logger.CreateLog (Concatenate (currentrow));
			}
		}

		/// <summary>
		/// Columns 0 to 7 are required, and later columns fill optional fields in order. A row with
		/// a blank name is skipped. The salesman matching Config.SalesmanId also becomes
		/// CurrentSalesman.
		/// </summary>
		public static void CreateSalesman (string [] currentrow)
		{
			try
			{
				if (currentrow [1].Length == 0)
					return;

				Salesman sm = new Salesman ();
				
				sm.Id = Convert.ToInt32 (currentrow [0], CultureInfo.InvariantCulture);
				sm.Name = currentrow [1];
				sm.RouteNumber = currentrow [2];
				sm.Email = currentrow [3];
				sm.Password = currentrow [4];
				sm.CreatedLocally = Convert.ToInt32 (currentrow[5], CultureInfo.InvariantCulture) > 0;
				sm.InventorySiteId = Convert.ToInt32 (currentrow [6], CultureInfo.InvariantCulture);
				sm.Phone = currentrow [7];
				// Salesmen are active unless column 8 says otherwise.
				sm.IsActive = true;

				if (currentrow.Length > 8) {
					sm.IsActive = Convert.ToInt32 (currentrow[8], CultureInfo.InvariantCulture) > 0;
				}

				if (currentrow.Length > 9) {
					sm.OriginalId = currentrow [9];
				}

				if (currentrow.Length > 10) {
					sm.ExtraProperties = currentrow [10];
				}

				if (currentrow.Length > 11) {
					sm.PresalePrefix = currentrow[11];
				}

				if (currentrow.Length > 12) {
					sm.PrintedPrefix = currentrow[12];
				}

				if (currentrow.Length > 13) {
					sm.SequencePrefix = currentrow[13];
				}

				if (currentrow.Length > 14) {
					// Column 14 holds a DateTime.ToBinary value. Zero or a negative value leaves
					// the expiration date unset.
					var numbers = Convert.ToInt64 (currentrow [14]);
					if (numbers > 0) {
						sm.SequenceExpirationDate = DateTime.FromBinary (numbers);
					}
				}

				if (currentrow.Length > 15) {
					sm.SequenceFrom = Convert.ToInt32 (currentrow [15]);
				}

				if (currentrow.Length > 16) {
					sm.SequenceTo = Convert.ToInt32 (currentrow [16]);
				}

				if (currentrow.Length > 17) {
					sm.SequenceCAI = currentrow [17];
				}

				if (currentrow.Length > 18) {
					sm.BranchId = Convert.ToInt32 (currentrow [18]);
				}

				if (currentrow.Length > 19) {
					sm.Loginname = currentrow [19];
				}

				// Rows with fewer than 21 columns get the Driver and DSD roles by default.
				if (currentrow.Length > 20) {
					sm.Roles = (SalesmanRole)Convert.ToInt32 (currentrow [20]);
				} else {
					// set default
					sm.Roles = SalesmanRole.Driver | SalesmanRole.DSD;
				}

				// For the device's own salesman, locally configured invoice prefixes and sequence
				// ranges replace the values sent in the row.
				if (Config.SalesmanSeqValues && Config.SalesmanId == sm.Id) {
					sm.PresalePrefix = Config.InvoicePresalePrefix;
					sm.PrintedPrefix = Config.InvoicePrefix;
					sm.SequencePrefix = Config.SalesmanSeqPrefix;				
					sm.SequenceExpirationDate = Config.SalesmanSeqExpirationDate;
					sm.SequenceFrom = Config.SalesmanSeqFrom;
					sm.SequenceTo = Config.SalesmanSeqTo;
				}

				Salesman.AddSalesman(sm);

				if (sm.Id == Config.SalesmanId) {
					Salesman.CurrentSalesman = sm;
				}
			}
			catch (Exception ex)
			{
				Logger.CreateLog (ex);
				Logger.CreateLog (Concatenate (currentrow));
			}
		}


		/// <summary>
		/// Links a product (column 1) to a category (column 2). A row with an empty product column
		/// is skipped.
		/// </summary>
		public static void CreateCategoryProduct (string [] currentrow) {
			try {
				if (currentrow [1].Length == 0)
					return;

				CategoryProduct cli = new CategoryProduct ();

				cli.id = Convert.ToInt32 (currentrow [0], CultureInfo.InvariantCulture);
				cli.productId = Convert.ToInt32 (currentrow [1], CultureInfo.InvariantCulture);
				cli.categoryId = Convert.ToInt32 (currentrow [2], CultureInfo.InvariantCulture);

				CategoryProduct.Add (cli);
			}
			catch (Exception ex) {
				Logger.CreateLog (ex);
				Logger.CreateLog (Concatenate (currentrow));
			}
		}


		/// <summary>
		/// A row with a blank name is skipped. Column 2 sets visibility, and column 3 the optional
		/// parent category.
		/// </summary>
		public static void CreateCategory (string [] currentrow) {
			try
			{
				if (currentrow [1].Length == 0)
					return;


				Category cli = new Category ();

				cli.CategoryId = Convert.ToInt32 (currentrow [0], CultureInfo.InvariantCulture);
				cli.Name = currentrow [1];

				if (currentrow.Length > 2) {
					try {
						cli.VisibleIn = Convert.ToInt32 (currentrow [2], CultureInfo.InvariantCulture);
						// Categories with visibility 1 or -1 are never added. An unreadable
						// visibility value falls back to 0 and keeps the category.
						if (cli.VisibleIn == 1 || cli.VisibleIn == -1)
							return;
					} catch {
						cli.VisibleIn = 0;
					}
				} else {
					cli.VisibleIn = 0;
				}

				if (currentrow.Length > 3) {
					cli.ParentCategoryId = Convert.ToInt32 (currentrow [3], CultureInfo.InvariantCulture);
				}

				Category.AddCategory(cli);
			}
			catch (Exception ex) {
				Logger.CreateLog (ex);
				Logger.CreateLog (Concatenate (currentrow));
			}
		}



		/// <summary>
		/// With checkIfExists set, an offer id that is already loaded is left unchanged and the row
		/// is ignored. Offers whose product cannot be found are logged and dropped.
		/// </summary>
		public static void CreateOffer (string [] currentrow, bool checkIfExists = false)
		{
			try
			{
				Offer offer = new Offer ();

				offer.OfferId = Convert.ToInt32 (currentrow [0], CultureInfo.InvariantCulture);

				if (checkIfExists) {
					Offer found = Offer.OfferList.FirstOrDefault (x => x.OfferId == offer.OfferId);
					if (found != null)
						return;
				}

				offer.FromDate = Convert.ToDateTime (currentrow [1], CultureInfo.InvariantCulture);
				offer.ToDate = Convert.ToDateTime (currentrow [2], CultureInfo.InvariantCulture);
				// Moves ToDate to 1399 minutes after midnight of its own date, which is 23:19.
				offer.ToDate = offer.ToDate.Date.AddMinutes (1399);

				offer.Type = (OfferType)Convert.ToInt32 (currentrow [3], CultureInfo.InvariantCulture);

				offer.ProductId = Convert.ToInt32 (currentrow [4], CultureInfo.InvariantCulture);

				// Discount-type offers look up their product with the second argument set to true,
				// and all other types with false.
				if (offer.Type == OfferType.Discount || offer.Type == OfferType.DiscountQty || offer.Type == OfferType.DiscountAmount)
					offer.Product = Product.Find (offer.ProductId, true);
				else
					offer.Product = Product.Find (offer.ProductId, false);

				if (offer.Product == null) {
					Logger.CreateLog ("Offer has a null product: " + offer.ProductId.ToString(CultureInfo.InvariantCulture));
					return;
				}

				offer.MinimunQty = Convert.ToSingle (currentrow [5], CultureInfo.InvariantCulture);
				offer.Price = Convert.ToDouble (currentrow [6], CultureInfo.InvariantCulture);
				offer.FreeQty = Convert.ToSingle (currentrow [7], CultureInfo.InvariantCulture);

				if (currentrow.Length > 8) {
					offer.ClienBased = Convert.ToInt32 (currentrow [8], CultureInfo.InvariantCulture) > 0;
				}

				if (currentrow.Length > 9) {
					offer.UnitOfMeasureId = Convert.ToInt32 (currentrow [9], CultureInfo.InvariantCulture);
				}

				if (currentrow.Length > 10) {
					offer.ExtraFields = currentrow [10];
				}

				Offer.AddOffer (offer);
			}
			catch (Exception ex) {
				Logger.CreateLog (ex);
				Logger.CreateLog (Concatenate (currentrow));
			}
		}

		/// <summary>
		/// Counts failed price rows, so only the first 19 failures are logged.
		/// </summary>
		static int productPriceCounter;

		/// <summary>
		/// Columns are invoice id (1), product id (2), quantity (3) rounded to 2 decimals, and
		/// price (4). Columns 5 to 8 are optional. Prices are zeroed when invoice totals are
		/// hidden.
		/// </summary>
		public static void CreateInvoiceDetails (string [] currentrow)
		{
			try
			{
				InvoiceDetail detail = new InvoiceDetail ();

				detail.InvoiceId = Convert.ToInt32 (currentrow [1], CultureInfo.InvariantCulture);
				detail.ProductId = Convert.ToInt32 (currentrow [2], CultureInfo.InvariantCulture);
				detail.Quantity = Math.Round (Convert.ToDouble (currentrow [3], CultureInfo.InvariantCulture), 2);
				double rp = Convert.ToDouble (currentrow [4], CultureInfo.InvariantCulture);
				detail.Price = rp;

				if (!Config.ShowInvoiceTotal) 
					detail.Price = 0;

				if (currentrow.Length > 5)
					detail.ClientId = Convert.ToInt32 (currentrow [5], CultureInfo.InvariantCulture);

				if (currentrow.Length > 6)
					detail.Date = Convert.ToDateTime (currentrow [6], CultureInfo.InvariantCulture);

				if (currentrow.Length > 7)
					detail.Comments = currentrow [7];

				if (currentrow.Length > 8 && !string.IsNullOrEmpty (currentrow [8])) {
					detail.UnitOfMeasureId = Convert.ToInt32 (currentrow [8], CultureInfo.InvariantCulture);
				}

				// The type comes from InvoiceTypeDic when the invoice is known. Otherwise a
				// negative raw price gives 1 and any other price gives 0. The raw price rp is
				// used, so this still works after Price was zeroed.
				int type = rp < 0 ? 1 : 0;
				if (!Invoice.InvoiceTypeDic.TryGetValue (detail.InvoiceId, out type))
					type = rp < 0 ? 1 : 0;
				detail.InvoiceType = type;

				InvoiceDetail.Add (detail);
			}
			catch (Exception ex) {
				// Only the first 19 failed rows are logged, which stops a bad import from flooding
				// the log.
				invoiceDetailReportCounter++;
				if (invoiceDetailReportCounter < 20) {
					Logger.CreateLog (ex);
					Logger.CreateLog (Concatenate (currentrow));
				}
			}
		}

		/// <summary>
		/// Columns are product (0), client (1), a price-level flag (2), price level (3) and price
		/// (4), with optional allowance (5) and extra fields (6).
		/// </summary>
		public static void CreateProductPrice (string [] currentrow)
		{
			try
			{
				int productid = Convert.ToInt32(currentrow [0], CultureInfo.InvariantCulture);
				int clientId = Convert.ToInt32 (currentrow [1], CultureInfo.InvariantCulture);
				ProductPrice pp = new ProductPrice ();

				pp.ClientId = clientId;
				pp.ProductId = productid;

				pp.IsBasedOnPriceLevel = Convert.ToInt32 (currentrow [2], CultureInfo.InvariantCulture) > 0;
				pp.PriceLevelId = Convert.ToInt32 (currentrow [3], CultureInfo.InvariantCulture);
				pp.Price = Convert.ToDouble (currentrow [4], CultureInfo.InvariantCulture);

				if (currentrow.Length > 5) {
					pp.Allowance = Convert.ToDouble (currentrow [5], CultureInfo.InvariantCulture);
				}

				if (currentrow.Length > 6) {
					pp.Extrafields = currentrow [6];
				}

				// The part number is read from the extra fields under the key partnumber.
				pp.PartNumber = GetSingleUDF ("partnumber", pp.Extrafields);

				ProductPrice.Add (pp);
			}
			catch (Exception ex) {
				productPriceCounter++;
				if (productPriceCounter < 20) {
					Logger.CreateLog (ex);
					Logger.CreateLog (Concatenate (currentrow));
				}
			}
		}

		/// <summary>
		/// Counts failed invoice detail rows for the log limit.
		/// </summary>
		static int invoiceDetailReportCounter;

		/// <summary>
		/// Columns 0 to 10 are required, except column 7, which is not read. From column 11 on, a
		/// missing column gets a default or keeps the constructor value.
		/// </summary>
		public static void CreateClient (string [] currentrow, bool checkIfExists, bool fromDelivery = false)
		{
			try
			{

				Client cli = new Client ();
				cli.ClientId = Convert.ToInt32 (currentrow [0], CultureInfo.InvariantCulture);

				Client found = Client.Clients.FirstOrDefault (x => x.ClientId == cli.ClientId);
				// With checkIfExists set, a loaded client is kept as is. The exception is the
				// "CUSTOMER NOT FOUND" placeholder, which is refilled in place with this row's
				// data.
				if (checkIfExists && found != null) {
					if (found.ClientName != "CUSTOMER NOT FOUND")
						return;
					else
						cli = found;
				}

				cli.ClientName = currentrow [1];
				cli.ShipToAddress = currentrow [2];
				cli.PriceLevel = Convert.ToInt32 (currentrow [3], CultureInfo.InvariantCulture);
				cli.Comment = currentrow [4];
				cli.ContactName = currentrow [5];
				cli.ContactPhone = currentrow [6];
				cli.OriginalId = currentrow [8];
				cli.OpenBalance = Convert.ToDouble (currentrow [9], CultureInfo.InvariantCulture);

				// Open balances are hidden along with invoice totals.
				if (!Config.ShowInvoiceTotal) 
					cli.OpenBalance = 0;

				cli.CategoryId = Convert.ToInt32 (currentrow [10], CultureInfo.InvariantCulture);

				if (currentrow.Length > 11) {
					cli.OverCreditLimit = Convert.ToInt32 (currentrow [11], CultureInfo.InvariantCulture) > 0;
				}

				if (currentrow.Length > 12) {
					cli.ExtraPropertiesAsString = currentrow [12];

					// DUNS, LOCATION and COMMID are moved out of the extra properties into their
					// own fields. PRODSORT stays in the list but builds the client's product sort.
					// Key matching ignores case.
					if (!string.IsNullOrEmpty (currentrow [12]) && cli.ExtraProperties != null && cli.ExtraProperties.Count > 0) {
						Tuple<string, string> pair = cli.ExtraProperties.FirstOrDefault (x => x.Item1.ToUpperInvariant () == "DUNS");
						if (pair != null) {
							cli.DUNS = pair.Item2;
							cli.ExtraProperties.Remove (pair);
						}

						pair = cli.ExtraProperties.FirstOrDefault (x => x.Item1.ToUpperInvariant () == "LOCATION");
						if (pair != null) {
							cli.Location = pair.Item2;
							cli.ExtraProperties.Remove (pair);
						}

						pair = cli.ExtraProperties.FirstOrDefault (x => x.Item1.ToUpperInvariant () == "COMMID");
						if (pair != null) {
							cli.CommId = pair.Item2;
							cli.ExtraProperties.Remove (pair);
						}

						pair = cli.ExtraProperties.FirstOrDefault (x => x.Item1.ToUpperInvariant () == "PRODSORT");
						if (pair != null && !string.IsNullOrEmpty(pair.Item2)) {
							ClientProdSort.CreateSort (cli.ClientId, pair.Item2);
						}
					}
				}

				// An unreadable latitude or longitude becomes 0 instead of failing the whole row.
				if (currentrow.Length > 13) {
					try {
						cli.Latitude = Convert.ToDouble (currentrow [13], CultureInfo.InvariantCulture);
					} catch {
						cli.Latitude = 0;
					}
				} else {
					cli.Latitude = 0;
				}

				if (currentrow.Length > 14) {
					try {
						cli.Longitude = Convert.ToDouble (currentrow [14], CultureInfo.InvariantCulture);
					} catch {
						cli.Longitude = 0;
					}
				} else {
					cli.Longitude = 0;
				}

				if (currentrow.Length > 15) {
					cli.TaxRate = Convert.ToSingle (currentrow [15], CultureInfo.InvariantCulture);
				} else {
					cli.TaxRate = 0;
				}

				if (currentrow.Length > 16) {
					cli.NonvisibleExtraPropertiesAsString = currentrow [16];
				} 

				if (currentrow.Length > 17) {
					int oneDoc = 0;
					// TryParse leaves 0 for a non-numeric value, so OneDoc is then false.
					int.TryParse (currentrow [17], out oneDoc);

					cli.OneDoc = oneDoc > 0;
				} else {
					cli.OneDoc = false;
				}

				if (currentrow.Length > 18) {
					cli.BillToAddress = currentrow [18];
				} else {
					cli.BillToAddress = "";
				}

				if (currentrow.Length > 19) {
					cli.LicenceNumber = currentrow [19];
				} else {
					cli.LicenceNumber = "";
				}

				if (currentrow.Length > 20) {
					cli.VendorNumber = currentrow [20];
				} else {
					cli.VendorNumber = "";
				}

				if (currentrow.Length > 21) {
					cli.Notes = currentrow [21];
				} else {
					cli.Notes = "";
				}

				if (currentrow.Length > 22) {
					cli.CreditLimit = Convert.ToDouble (currentrow [22], CultureInfo.InvariantCulture);
				}

				if (currentrow.Length > 23) {
					cli.UniqueId = currentrow [23];
				}

				if (currentrow.Length > 24) {
					cli.RetailPriceLevelId = Convert.ToInt32 (currentrow [24], CultureInfo.InvariantCulture);
				}

				if (currentrow.Length > 25) {
					// The time window columns hold DateTime tick counts.
					cli.StartTimeWindows1 =  new DateTime(Convert.ToInt64(currentrow [25], CultureInfo.InvariantCulture));
				}

				if (currentrow.Length > 26) {
					cli.EndTimeWindows1 = new DateTime(Convert.ToInt64(currentrow [26], CultureInfo.InvariantCulture));
				}

				if (currentrow.Length > 27) {
					cli.StartTimeWindows2 = new DateTime(Convert.ToInt64(currentrow [27], CultureInfo.InvariantCulture));
				}

				if (currentrow.Length > 28) {
					cli.EndTimeWindows2 = new DateTime(Convert.ToInt64(currentrow [28], CultureInfo.InvariantCulture));
				}

				if (currentrow.Length > 29) {
					cli.Taxable = Convert.ToInt32 (currentrow [29], CultureInfo.InvariantCulture) > 0;
				} else {
					// Clients count as taxable unless column 29 says otherwise.
					cli.Taxable = true;
				}

				cli.FromDelivery = fromDelivery;

				// Clients whose name starts with "Salesman:" are flagged as salesman clients.
				cli.SalesmanClient = cli.ClientName.StartsWith ("Salesman:");

				// A client without a UniqueId falls back to its OriginalId.
				if (String.IsNullOrEmpty (cli.UniqueId)) {
					cli.UniqueId = cli.OriginalId;
				}

				var upVal = GetSingleUDF ("OneOrder", cli.NonvisibleExtraPropertiesAsString);

				// The hidden OneOrder property enables one order per department when its value is
				// "yes", in any case.
				if (!String.IsNullOrEmpty (upVal) && upVal.ToLowerInvariant () == "yes" ) {
					cli.OneOrderPerDepartment = true;
				}

				Client.AddClient (cli);
			}
			catch (Exception ex)
			{
				Logger.CreateLog (ex);
				Logger.CreateLog (Concatenate (currentrow));
			}
		}
	}
}
