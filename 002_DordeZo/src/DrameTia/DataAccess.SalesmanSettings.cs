/*
 * Talks to the server over NetAccess to download configuration, the company logo and salesman
 * sequence settings, and to send client product sorts, consignments, shipment closes and sequence
 * notifications. It also reads delimited text files into in-memory lists (daily par levels,
 * delivery clients, order history) and appends new delivery clients to a file. All of it works
 * through the static Config object and static lists shared with the rest of DataAccess.
 * FixConsignmentPar rewrites a consignment order's detail quantities, updates par levels through
 * CreateEditParLevel, removes zero lines and then saves the order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Globalization;
using System.Xml;
using System.Xml.Serialization;
using Android.Content;
using Android.Runtime;
using Android.Views;
using Android.Content.Res;
using Android.Preferences;
using System.Resources;
using Android.OS;
using Android.Provider;
using Android.Graphics;
using System.Text;
using System.Threading;

namespace DrameTia
{
	public partial class DataAccess : DataAccessEx
	{
		#region settings and logo

		/// <summary>
		/// Runs ConfigSettings, HELO/auth, CompanyLogoCommand and SalesmanSettingsCommand in order
		/// on one connection. Any exception, including the inner rethrows, ends at the outer catch,
		/// which only logs it, so callers never see a failure and SaveSettings is skipped.
		/// fromDownload is passed through to SetConfigSettings.
		/// </summary>
		public static void GetSalesmanSettings (bool fromDownload = true)
		{
			Logger.CreateLog ("downloading salesman settings");
			// These local values are snapshotted before anything is downloaded. They are restored
			// if the salesman settings reply is empty or fails, and compared afterwards to keep a
			// higher local counter.
			string prefix = Config.InvoicePrefix;
			long lastNumber = Config.LastPrintedId;
			string presale_prefix = Config.InvoicePresalePrefix;
			long presale_lastNumber = Config.LastPresalePrintedId;

			string seqPrefix = Config.SalesmanSeqPrefix;

			using (NetAccess net = new NetAccess ()) {
				try {
					try {
						net.OpenConnection ();
					} catch (Exception ex) {
						Logger.CreateLog (ex);
						// This rethrow lands in the outer catch, which logs the error a second
						// time and leaves the method with nothing downloaded or saved.
						throw;
					}

					net.WriteStringToNetwork ("ConfigSettings");
					net.WriteStringToNetwork (Config.SalesmanId.ToString (CultureInfo.InvariantCulture));

					string str = net.ReadStringFromNetwork ();
					// An empty reply leaves the existing configuration settings as they are.
					if (!String.IsNullOrEmpty (str)) {
						Config.SetConfigSettings (str, fromDownload);
					}

					CompanyInfo.SelectedCompany = null;
					// The selected company is set to the first company, which may have changed
					// after the settings were applied. It becomes null if the list is empty.
					CompanyInfo.SelectedCompany = CompanyInfo.Companies.FirstOrDefault ();

					Config.AuthorizationFailed = false;

					net.WriteStringToNetwork ("HELO");
					net.WriteStringToNetwork (Config.GetAuthString ());

					Logger.CreateLog ("start downloading logo");
					net.WriteStringToNetwork ("CompanyLogoCommand");
					str = net.ReadStringFromNetwork ();
					// Only the reply "logo", in any letter case, triggers a file transfer. Any
					// other reply clears every logo field.
					if (str.ToLowerInvariant () == "logo") {
						string path = Config.LogoStorePath;

						// The previous logo file is removed so that an older image cannot stay at
						// the store path.
						if (File.Exists (path))
							File.Delete (path);

						int sizeFile;
						sizeFile = net.ReceiveFile (path);

						Logger.CreateLog ("logo received");

						if (sizeFile > 0) {
							using (var file = new FileStream (path, FileMode.Open)) {
								using (Bitmap bit = BitmapFactory.DecodeStream (file)) {
									CalbeRix.BitmapConvertor convertor = new CalbeRix.BitmapConvertor ();

									// The width is rounded down to a multiple of 32 pixels and
									// then divided by 8 pixels per byte. For example, a 390 by 390
									// image gives width 384 / 8 = 48 bytes and height 384 rows.
									int logoWidth = (bit.Width / 32 * 32) / 8;
									int logoHeight = bit.Height / 32 * 32;

									var convertedBitMap = convertor.convertBitmap (bit, null);

									var printLength = convertedBitMap.Length;

									// BitConverter produces dash-separated hex pairs such as
									// "0F-A0", and removing the dashes gives "0FA0". The stored
									// string is therefore twice as long as CompanyLogoSize, which
									// counts bytes.
									var strOut = System.BitConverter.ToString (convertedBitMap);

									strOut = strOut.Replace ("-", string.Empty);

									Config.CompanyLogo = strOut;

									Config.CompanyLogoWidth = logoWidth;
									Config.CompanyLogoHeight = logoHeight;
									Config.CompanyLogoSize = printLength;
								}
							}
						} else {
							// ReceiveFile reported zero or fewer bytes, so the logo is treated as
							// absent.
							Logger.CreateLog ("no logo received");
							Config.CompanyLogo = string.Empty;
							Config.CompanyLogoHeight = 0;
							Config.CompanyLogoSize = 0;
							Config.CompanyLogoWidth = 0;
						}
					} else {
						Config.CompanyLogo = string.Empty;
						Config.CompanyLogoHeight = 0;
						Config.CompanyLogoSize = 0;
						Config.CompanyLogoWidth = 0;
					}
					// Waits one second before the next command is sent on the same connection.
					Thread.Sleep (1000);

					try {
						net.WriteStringToNetwork ("SalesmanSettingsCommand");
						net.WriteStringToNetwork (Config.SalesmanId.ToString (CultureInfo.InvariantCulture));

						string stuff = net.ReadStringFromNetwork ();

						if (!String.IsNullOrEmpty (stuff))
							Config.SetSalesmanSettings (stuff);
						else {
							Config.SalesmanSeqValues = false;
							Config.InvoicePrefix = prefix;
							Config.LastPrintedId = lastNumber;
							Config.InvoicePresalePrefix = presale_prefix;
							Config.LastPresalePrintedId = presale_lastNumber;
							Config.SalesmanSeqPrefix = seqPrefix;
						}
						Thread.Sleep (1000);
					} catch (Exception ex) {
						Logger.CreateLog ("Error getting SalesmanSettingsCommand. Restore the old salesman settings");
						Logger.CreateLog (ex);
						Config.SalesmanSeqValues = false;
						Config.InvoicePrefix = prefix;
						Config.LastPrintedId = lastNumber;
						Config.InvoicePresalePrefix = presale_prefix;
						Config.LastPresalePrintedId = presale_lastNumber;
						Config.SalesmanSeqPrefix = seqPrefix;

						throw;
					}

					net.CloseConnection ();

					// check if we should update the config salesman values like printed prefix, ed, seqExpirationDate...
					if (Config.SalesmanSeqValues) {
						Salesman s = Salesman.List.FirstOrDefault (x => x.Id == Config.SalesmanId);
						if (s != null) {
							s.PrintedPrefix = Config.InvoicePrefix;
							s.SequencePrefix = Config.SalesmanSeqPrefix;
							s.SequenceExpirationDate = Config.SalesmanSeqExpirationDate;
							s.SequenceFrom = Config.SalesmanSeqFrom;
							s.SequenceTo = Config.SalesmanSeqTo;
						}
					}

					// The local counter is kept when both prefixes are unchanged and the server's
					// last id is lower. For example, local 120 and server 100 keep 120. If either
					// prefix changed, the server value is accepted even when it is lower.
					if (prefix == Config.InvoicePrefix && seqPrefix == Config.SalesmanSeqPrefix && lastNumber > Config.LastPrintedId) {
						Logger.CreateLog ("DSD From the OS came the same prefix: " + prefix + " and seq prefix: " + seqPrefix + " but an id lower " + Config.LastPrintedId.ToString () + " than mine:" + lastNumber.ToString () + " I will ignore the server value");
						Config.LastPrintedId = lastNumber;
					}
					// Same rule for presale numbers, but only the presale prefix is compared.
					if (presale_prefix == Config.InvoicePresalePrefix && presale_lastNumber > Config.LastPresalePrintedId) {
						Logger.CreateLog ("Presale From the OS came the same prefix: " + presale_prefix + " but an id lower " + Config.LastPresalePrintedId.ToString () + " than mine:" + presale_lastNumber.ToString () + " I will ignore the server value");
						Config.LastPresalePrintedId = presale_lastNumber;
					}

					// Settings are saved only when every step above has succeeded.
					Config.SaveSettings ();
				} catch (Exception ex) {
					Logger.CreateLog ("Get SalesmanSettings Part");
					Logger.CreateLog (ex);
				}
			}
		}

		#endregion

		#region delivery file Save/Load

		/// <summary>
		/// Runs under the shared file lock. After a successful send, the in-memory sort and its
		/// file are cleared. On error it logs and rethrows, leaving both in place.
		/// </summary>
		public static void SendClientProdSort ()
		{
			lock (FileOperationsLocker.lockFilesObject) {
				try {
					NetAccess.SendClientProdSort (Config.ClientProdSortFile);
					ClientProdSort.Clear ();
					if (File.Exists (Config.ClientProdSortFile))
						File.Delete (Config.ClientProdSortFile);
				} catch (Exception ex) {
					Logger.CreateLog (ex);
					throw;
				}
			}
		}

		/// <summary>
		/// A missing file returns before clearing, so the current list is kept. Each line is split
		/// by DataLineSplitter and built by CreateClientDailyParLevel. An exception partway leaves
		/// the list partly filled and is only logged.
		/// </summary>
		public static void LoadClientDailyParLevel (string file)
		{
			try {
				if (!File.Exists (file)) {
					Logger.CreateLog ("Temporal file for ClientDailyParLevel not found");
					return;
				}

				ClientDailyParLevel.Clear ();
				using (StreamReader myreader = new StreamReader (file)) {
					string line;
					while ((line = myreader.ReadLine()) != null) {						
						string[] currentRow = line.Split (DataLineSplitter);
						CreateClientDailyParLevel (currentRow);
					}
				}

				// Runs after every line has been read.
				ClientDailyParLevel.LoadCreatedParLevels (false);

			} catch (Exception ex) {
				Logger.CreateLog (ex);
			}
		}

		/// <summary>
		/// Same send-then-clear pattern as SendClientProdSort, applied to the consignment par file
		/// and ConsignmentValues.
		/// </summary>
		public static void SendNewConsignment ()
		{
			lock (FileOperationsLocker.lockFilesObject) {
				try {
					NetAccess.SendNewConsignment (Config.ConsignmentParFile);
					ConsignmentValues.Clear ();
					if (File.Exists (Config.ConsignmentParFile))
						File.Delete (Config.ConsignmentParFile);
				} catch (Exception ex) {
					Logger.CreateLog (ex);
					throw;
				}
			}
		}

		/// <summary>
		/// Reads the temporary delivery clients file first and then the new clients file. Each is
		/// handled on its own, so a missing or failing file does not stop the other from loading.
		/// </summary>
		public static void LoadNewDeliveryClients ()
		{
			if (!File.Exists (Config.TmpDeliveryClientsFile))
				Logger.CreateLog ("TmpDeliveryClientsFile FILE NOT FOUND");
			else {
				try {
					using (StreamReader myreader = new StreamReader (Config.TmpDeliveryClientsFile)) {
						string line;
						while ((line = myreader.ReadLine()) != null) {
							string[] currentRow = line.Split (DataLineSplitter);
							CreateClient (currentRow, true, true);
						}
					}
				} catch (Exception ex) {
					Logger.CreateLog ("Loading TmpDeliveryClientsFile " + ex);
				}
			}

			if (!File.Exists (Config.DeliveryNewClientsFile))
				Logger.CreateLog ("DeliveryNewClientsFile FILE NOT FOUND");
			else {
				try {
					using (StreamReader myreader = new StreamReader (Config.DeliveryNewClientsFile)) {
						string line;
						while ((line = myreader.ReadLine()) != null) {
							string[] currentRow = line.Split (DataLineSplitter);
							CreateClient (currentRow, true, true);
						}
					}
				} catch (Exception ex) {
					Logger.CreateLog ("Loading DeliveryNewClientsFile " + ex);
				}
			}
		}

		public static void AddDeliveryClient (Client client)
		{
            string line = string.Format("{1}{0}{2}{0}{3}{0}{4}{0}{5}{0}{6}{0}{7}{0}{8}{0}{9}{0}{10}{0}{11}{0}{12}{0}{13}{0}{14}{0}{15}{0}{16}{0}{17}{0}{18}{0}{19}{0}{20}{0}{21}{0}{22}{0}{23}{0}{24}{0}{25}",
				'\u0014',
				client.ClientId, client.ClientName, client.ShipToAddress, client.PriceLevel, client.Comment, client.ContactName,
				client.ContactPhone, "", client.OriginalId, client.OpenBalance, client.CategoryId, client.OverCreditLimit ? "1" : "0",
				client.ExtraPropertiesAsString, client.Latitude, client.Longitude, client.TaxRate,client.NonvisibleExtraPropertiesAsString,
                client.OneDoc ? "1" : "0",client.BillToAddress,client.LicenceNumber,client.VendorNumber,client.Notes, client.CreditLimit, client.UniqueId, client.RetailPriceLevelId);

			// Opened in append mode, so the file is created if missing and each call adds one
			// line.
			using (StreamWriter writer = new StreamWriter (Config.DeliveryNewClientsFile, true)) {
				writer.WriteLine (line);
			}
		}
		#endregion

        /// <summary>
        /// Deletes the On and Off temporary load-order XML files in DataPath. A missing file is
        /// simply skipped.
        /// </summary>
        public static void DeleteTransferFiles ()
		{
			var myfileOn = System.IO.Path.Combine (Config.DataPath, TransferAction.On.ToString () + "_temp_LoadOrderPath.xml");

			var myfileOff = System.IO.Path.Combine (Config.DataPath, TransferAction.Off.ToString () + "_temp_LoadOrderPath.xml");

			if (File.Exists (myfileOn))
				File.Delete (myfileOn);

			if (File.Exists (myfileOff))
				File.Delete (myfileOff);
		}

		/// <summary>
		/// Does nothing without a current shipment. The close is sent without reading any reply.
		/// Errors are logged and rethrown, and the elapsed time is logged only on success.
		/// </summary>
		public static void CloseShipment ()
		{

			if (Shipment.CurrentShipment == null) {
				return;
			}

            var badThingsHappen = new StringBuilder();

			DateTime ni = DateTime.Now;

			try{
				Logger.CreateLog ("closing Shipment");

				using(NetAccess net = new NetAccess()) {

					try {
						net.OpenConnection ();
					} catch (Exception ex) {
						Logger.CreateLog (ex);
						badThingsHappen.Append(string.Format ("Error connecting to the server {0} : {1}",Config.ConnectionAddress, Config.Port));
						throw;
					}
					net.WriteStringToNetwork ("HELO");
					net.WriteStringToNetwork (Config.GetAuthString ());
					net.WriteStringToNetwork ("CloseShipmentCommand");
					// The payload is "shipmentId|sessionId|ticks", using the current time in
					// ticks.
					net.WriteStringToNetwork (Shipment.CurrentShipment.Id.ToString() + "|" + Config.SessionId + "|" + DateTime.Now.Ticks.ToString());

					Logger.CreateLog ("Shipment Closed");

					net.WriteStringToNetwork ("Goodbye");

					net.CloseConnection ();
				}
			}catch (Exception ex) {
				Logger.CreateLog (ex);
				throw;
			}

			TimeSpan ts = DateTime.Now.Subtract (ni);
			Logger.CreateLog ("Total time closing shipment: " + ts.TotalSeconds.ToString ());
		}

        /// <summary>
        /// A delivery that was not reshipped is left untouched. Otherwise each detail's quantity
        /// and price come from its ConsStruct, and the order is marked as a consignment and saved.
        /// </summary>
        public static void FixConsignmentPar (Order order)
		{
			if (order.IsDelivery && !order.Reshipped) // DELIVERY ORDER? NO CHANGES NEEDED
				return;

			bool replaceRotation = false;
			bool countOnly = false;

			foreach (var det in order.Details) {
				det.Order = order;
				var cons = ConsStruct.GetStructFromDetail (det);
				if (cons.FromPar) {
					// A par line takes the sold quantity. If that is zero, it falls back to the
					// return quantity as a non-damaged credit, then to the damaged quantity as a
					// damaged credit. For example, sold 0 and return 3 gives quantity 3 as a
					// credit.
					cons.Detail.Qty = cons.Sold;
					if (cons.Detail.Qty == 0) {
						if (cons.Return > 0) {
							cons.Detail.Qty = cons.Return;
							cons.Detail.IsCredit = true;
							cons.Detail.Damaged = false;
						} else if (cons.Damaged > 0) {
							cons.Detail.Qty = cons.Damaged;
							cons.Detail.IsCredit = true;
							cons.Detail.Damaged = true;
						}	
					}

				} else {
					// A line not taken from a par level uses the picked quantity.
					cons.Detail.Qty = cons.Picked;
				}

				cons.Detail.Price = cons.Price;

				string rotation = GetSingleUDF ("rotatedQty", cons.Detail.ExtraFields);
				string adjusment = GetSingleUDF ("adjustedQty", cons.Detail.ExtraFields);
				string core = GetSingleUDF ("coreQty", cons.Detail.ExtraFields);

				if (Config.IncludeRotationInDelivery) {
					if (!string.IsNullOrEmpty (rotation)) {
						// rotatedQty must parse as an integer and is added to the quantity.
						int rot = Int32.Parse (rotation);
						cons.Detail.Qty += rot;
					}
					if (!string.IsNullOrEmpty (adjusment)) {
						// Without CoreAsCredit, adjustedQty is treated as a comma-separated list
						// and its entry count is added. For example, "A1,B2,C3" adds 3. With
						// CoreAsCredit, the whole value is parsed as one integer.
						var serialArr = adjusment.Split (new char[]{ ',' });
						if (Config.CoreAsCredit)
							cons.Detail.Qty += Int32.Parse (adjusment);
						else
							cons.Detail.Qty += serialArr.Length;
					}
				}

				// Accumulates over all details. Any rotation, any adjustment or a nonzero core
				// keeps an emptied order from being voided below.
				replaceRotation |= !string.IsNullOrEmpty (rotation) || !string.IsNullOrEmpty (adjusment) || (!string.IsNullOrEmpty (core) && core != "0");
			}

			// CHECK FOR PAR LEVELS
			foreach (var det in order.Details.Where(x => x.ParLevelDetail)){
				var parid = GetSingleUDF ("parid", det.ExtraFields);
				if (!string.IsNullOrEmpty (parid)) {
					// If parid matches no par level, FirstOrDefault yields null and
					// CreateEditParLevel creates a new one, as it does when parid is empty.
					var par = ClientDailyParLevel.List.FirstOrDefault (x=> x.Id == System.Convert.ToInt32(parid));
					CreateEditParLevel (order, par, det);
				} else 
					CreateEditParLevel (order, null, det);

				det.ExtraFields = SyncSingleUDF ("frompar", "1", det.ExtraFields);
			}
			// Par levels are saved and consignment values loaded before RemoveZeroLines, so both
			// still see the zero-quantity lines.
			ClientDailyParLevel.Save ();
			ConsignmentValues.LoadFromDetail (order);
			RemoveZeroLines (order);
			// once the lines are removed
			if (order.Details.Count == 0 && !replaceRotation) {
				order.Voided = true;
				order.Finished = true;
				order.DiscountAmount = (float)0;
				order.DiscountComment = string.Empty;
				countOnly = true;
			}
			order.OrderType = OrderType.Order;
			order.ExtraFields = SyncSingleUDF ("consignmentpar", "1", order.ExtraFields);
			if(countOnly)
				order.ExtraFields = SyncSingleUDF ("countonly", "1", order.ExtraFields);
			
			order.Save ();
		}

		/// <summary>
		/// Creates a new par level for the client and product when none is given. It reads
		/// newvalue, count, sold, return and damaged from the detail's UDFs and calls each setter
		/// only when the value differs. The damaged value is stored as Dump.
		/// </summary>
		static void CreateEditParLevel (Order order, ClientDailyParLevel par, OrderDetail det)
		{
			if (par == null)
				par = ClientDailyParLevel.GetNewParLevel (order.Client, det.Product, 0, "");

			var newval = System.Convert.ToSingle (GetSingleUDF ("newvalue", det.ExtraFields));

			if (newval != par.NewQty)
				par.SetNewPar (newval);

			var count = System.Convert.ToSingle (GetSingleUDF ("count", det.ExtraFields));

			if (count != par.Counted)
				par.SetCountedQty (count);

			var sold = System.Convert.ToSingle (GetSingleUDF ("sold", det.ExtraFields));

			if (sold != par.Sold)
				par.SetSoldQty (sold);

			var ret = System.Convert.ToSingle (GetSingleUDF ("return", det.ExtraFields));

			if (ret != par.Return)
				par.SetReturnQty (ret);

			var dmg = System.Convert.ToSingle (GetSingleUDF ("damaged", det.ExtraFields));

			if (dmg != par.Dump)
				par.SetDumpQty (dmg);

		}

        /// <summary>
        /// Removes every detail with quantity zero or less and records the removed details in the
        /// order's zerolines UDF.
        /// </summary>
        private static void RemoveZeroLines(Order order)
        {
            string zeroProd = "";
            for (int i = 0 ; i < order.Details.Count ; i ++)
            {
                var det = order.Details[i];

                if (det.Qty <= 0)
                {
                    if (zeroProd.Length > 0)
                        zeroProd += ";";
                    // Entries have the form productId followed by the detail's extra fields, with
                    // '=' changed to ':' and '|' to ','. Entries are joined by ';'. For example,
                    // product 42 with "a=1|b=2" gives "42,a:1,b:2".
                    string str = det.Product.ProductId.ToString() + "," + (det.ExtraFields ?? string.Empty).Replace('=',':').Replace('|',',');
                    zeroProd += str;
                    order.Details.RemoveAt(i);
                    // Stepping back keeps the element that shifted into index i from being
                    // skipped.
                    i--;
                } 
            }

            if (!string.IsNullOrEmpty(zeroProd))
                order.ExtraFields = SyncSingleUDF ("zerolines", zeroProd, order.ExtraFields);
        }

		/// <summary>
		/// Sends "salesmanId|text" after the HELO/auth handshake and then says Goodbye.
		/// Authorization and other errors are only logged, never rethrown.
		/// </summary>
		public static void SendEmailSequenceNotification(string text){
			using (NetAccess net = new NetAccess()) {
				try {
					
					net.OpenConnection ();

					net.WriteStringToNetwork ("HELO");
					net.WriteStringToNetwork (Config.GetAuthString ());
					net.WriteStringToNetwork ("SeqNotificationCommand");
					net.WriteStringToNetwork (Config.SalesmanId + "|" + text);
					net.WriteStringToNetwork ("Goodbye");

					Thread.Sleep (1000);
					net.CloseConnection ();

					
				} catch (AuthorizationException ex) {
					
					Logger.CreateLog (ex);
				} catch(System.Exception ex) {
					Logger.CreateLog (ex);
				}
			}
		}

		/// <summary>
		/// A missing file returns early and keeps the current history. Read errors are not caught
		/// here, but each row's parse errors are caught in CreateOrderHistory.
		/// </summary>
		public static void LoadOrderHistory(){
			if (!File.Exists (Config.OrderHistoryFile))
				return;

			OrderHistory.History.Clear ();

			using (StreamReader myreader = new StreamReader (Config.OrderHistoryFile)) {
				string line;
				while ((line = myreader.ReadLine()) != null) {									
					string[] currentRow = line.Split (DataLineSplitter);
					CreateOrderHistory (currentRow);
				}
			}
		}

		/// <summary>
		/// Reads fields by fixed position, skipping columns 0, 3, 5 and 9. Column 4 holds DateTime
		/// ticks. Numbers are parsed with invariant culture.
		/// </summary>
		private static void CreateOrderHistory(string[] currentRow){
			try{
				var oh = new OrderHistory ();
				//0
				oh.ClientId = System.Convert.ToInt32 (currentRow[1], CultureInfo.InvariantCulture);
				oh.ProductId = System.Convert.ToInt32 (currentRow[2], CultureInfo.InvariantCulture);
				//3
				oh.When = new DateTime (System.Convert.ToInt64 (currentRow[4],CultureInfo.InvariantCulture));
				//5
				oh.Old_Qty = System.Convert.ToSingle (currentRow[6],CultureInfo.InvariantCulture);
				var id = System.Convert.ToInt32 (currentRow[7], CultureInfo.InvariantCulture);
				// An id that matches no unit of measure leaves the UoM null rather than failing.
				oh.Old_UoM = UnitOfMeasure.List.FirstOrDefault (x => x.Id == id);
				oh.Old_Price = System.Convert.ToDouble (currentRow[8],CultureInfo.InvariantCulture);
				//9
				oh.Dumps_Qty = System.Convert.ToSingle (currentRow[10],CultureInfo.InvariantCulture);
				id = System.Convert.ToInt32 (currentRow[11], CultureInfo.InvariantCulture);
				oh.Dumps_UoM= UnitOfMeasure.List.FirstOrDefault (x => x.Id == id);
				oh.Dumps_Price = System.Convert.ToDouble (currentRow[12],CultureInfo.InvariantCulture);
				oh.Returns_Qty = System.Convert.ToSingle (currentRow[13],CultureInfo.InvariantCulture);
				id = System.Convert.ToInt32 (currentRow[14], CultureInfo.InvariantCulture);
				oh.Returns_UoM = UnitOfMeasure.List.FirstOrDefault (x => x.Id == id);
				oh.Returns_Price = System.Convert.ToDouble (currentRow[15],CultureInfo.InvariantCulture);
				oh.Count_Qty = System.Convert.ToSingle (currentRow[16],CultureInfo.InvariantCulture);
				id = System.Convert.ToInt32 (currentRow[17], CultureInfo.InvariantCulture);
				oh.Count_UoM = UnitOfMeasure.List.FirstOrDefault (x => x.Id == id);
				oh.Sold_Qty = System.Convert.ToSingle (currentRow[18],CultureInfo.InvariantCulture);
				id = System.Convert.ToInt32 (currentRow[19], CultureInfo.InvariantCulture);
				oh.Sold_UoM = UnitOfMeasure.List.FirstOrDefault (x => x.Id == id);
				oh.Invoice_Qty = System.Convert.ToSingle (currentRow[20],CultureInfo.InvariantCulture);
				id = System.Convert.ToInt32 (currentRow[21], CultureInfo.InvariantCulture);
				oh.Invoice_UoM = UnitOfMeasure.List.FirstOrDefault (x => x.Id == id);
				oh.Invoice_Price = System.Convert.ToDouble (currentRow[22],CultureInfo.InvariantCulture);

				// Added only after every field parsed. A short or malformed row throws before this
				// point, is logged and is skipped.
				OrderHistory.History.Add (oh);
			}catch(Exception ex){
				Logger.CreateLog (ex);
			}
		}
	}
}
