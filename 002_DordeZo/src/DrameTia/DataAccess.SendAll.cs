using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Xml;
using System.Globalization;
using System.IO;
using System.Data;
using System.Threading;
using System.Linq;
#if MONOANDROID
using Android.Content.Res;
using Android.Util;
using Android.Widget;
using Android.OS;
using Android.Content;
using Java.Util.Zip;
using Xamarin.Essentials;
using Org.Json;
#endif

using ICSharpCode.SharpZipLib.Zip;
using Microsoft.AppCenter.Crashes;
namespace DrameTia
{
	public partial class DataAccess : DataAccessEx
	{
        #region Send invoice payment

        private static void SerializeInvoicePaymentsToDataSet(DataSet ds, string sessionId, List<InvoicePayment> source = null, Dictionary<string, double> ordersTotals = null)
		{
			List<int> newClietns = new List<int>();
            if (source == null)
            {
                source = InvoicePayment.List.ToList();
            }

            foreach (InvoicePayment ip in source)
			{
				if (ip.Client.ClientId < 0)
					newClietns.Add(ip.Client.ClientId);

				int counter = 0;
				if (string.IsNullOrEmpty(ip.OrderId) && string.IsNullOrEmpty(ip.InvoicesId))
				{
					foreach (PaymentComponent item in ip.Components)
					{
						string uniqueId = ip.UniqueId + "_" + counter.ToString();
						counter++;

						DataRow row = ds.Tables[0].NewRow();
						row["Amount"] = item.Amount;
						row["SalesPerson"] = Config.SalesmanId.ToString(CultureInfo.InvariantCulture);
						row["Comments"] = item.Comments;
						row["PaymentMethod"] = item.PaymentMethod.ToString();
						row["CheckNumber"] = item.Ref;
						row["ClientId"] = ip.Client.ClientId;
						row["UniqueId"] = uniqueId;
						row["DateCreated"] = ip.DateCreated;
						row["DateCreatedLong"] = ip.DateCreated.Ticks;
						row["SentDateLong"] = DateTime.Now.Ticks;
						if (!string.IsNullOrEmpty(sessionId))
							row["SessionId"] = sessionId;
						if (!string.IsNullOrEmpty(item.ExtraFields))
							row["ExtraFields"] = item.ExtraFields;

						if (CheckCommunicatorVersion(CommunicatorVersion, "45.0.0.0"))
						{
							row["bankaccountid"] = item.BankAccountId;
							if (item.PostedDate != DateTime.MinValue && item.PostedDate != DateTime.MaxValue)
								row["PostingDate"] = item.PostedDate;

							row["RefTransactions"] = ip.InvoicesId;
						}

						ds.Tables[0].Rows.Add(row);
					}

					continue;
				}

                if (!string.IsNullOrEmpty(ip.InvoicesId))
				{
					List<PaymentComponent> localComponents = new List<PaymentComponent>();
					foreach (var item in ip.Components)
					{
						localComponents.Add(new PaymentComponent(item));
					}

					var local = ip.Invoices();
					var remaining = new Dictionary<Invoice, double>();
					foreach (PaymentComponent component in localComponents)
					{
						foreach (Invoice inv in local)
						{
							double balance = remaining.ContainsKey(inv) ? remaining[inv] : inv.Balance;
							if (balance == 0)
								continue;

							string uniqueId = ip.UniqueId + "_" + counter.ToString();
							counter++;

							double amount = component.Amount;
							if (component.Amount > balance)
							{
								amount = balance;
								component.Amount = Math.Round(component.Amount - amount, 4);
							}
							else
								component.Amount = 0;
							remaining[inv] = Math.Round(balance - amount, 4);

							DataRow row = ds.Tables[0].NewRow();
							row["InvoiceNumber"] = inv.InvoiceNumber;
							row["Amount"] = amount;
							row["SalesPerson"] = Config.SalesmanId.ToString(CultureInfo.InvariantCulture);
							row["Comments"] = component.Comments;
							row["PaymentMethod"] = component.PaymentMethod.ToString();
							row["CheckNumber"] = component.Ref;
							row["ClientId"] = ip.Client.ClientId;
							row["UniqueId"] = uniqueId;
							row["DateCreated"] = ip.DateCreated;
							row["DateCreatedLong"] = ip.DateCreated.Ticks;
							row["SentDateLong"] = DateTime.Now.Ticks;
							if (!string.IsNullOrEmpty(sessionId))
								row["SessionId"] = sessionId;
							if (!string.IsNullOrEmpty(component.ExtraFields))
								row["ExtraFields"] = component.ExtraFields;

                            if (CheckCommunicatorVersion(CommunicatorVersion, "45.0.0.0"))
                            {
                                row["bankaccountid"] = component.BankAccountId;
                                if (component.PostedDate != DateTime.MinValue && component.PostedDate != DateTime.MaxValue)
                                    row["PostingDate"] = component.PostedDate;

                                row["RefTransactions"] = ip.InvoicesId;
                            }

							ds.Tables[0].Rows.Add(row);

							if (component.Amount == 0)
								break;
						}

						if (component.Amount > 0)
						{
							Logger.CreateLog("component still has amount, but ALL the invoices are completed, what is happenning?");
							break;
						}
					}
				}

				if (!string.IsNullOrEmpty(ip.OrderId))
				{
					List<PaymentSplit> splits = SplitPayment(ip, ordersTotals);

					foreach (PaymentSplit item in splits)
					{
						string uniqueId = ip.UniqueId + "_" + counter.ToString();
						counter++;
						DataRow row = ds.Tables[0].NewRow();
						row["Amount"] = item.Amount;
						row["SalesPerson"] = Config.SalesmanId.ToString(CultureInfo.InvariantCulture);
						row["Comments"] = item.Comments;
						row["PaymentMethod"] = item.PaymentMethod.ToString();
						row["CheckNumber"] = item.Ref;
						row["ClientId"] = ip.Client.ClientId;
						row["UniqueId"] = uniqueId;
						row["DateCreated"] = ip.DateCreated;
						row["OrderUniqueId"] = item.UniqueId;
						row["DateCreatedLong"] = ip.DateCreated.Ticks;
						row["SentDateLong"] = DateTime.Now.Ticks;
						if (!string.IsNullOrEmpty(sessionId))
							row["SessionId"] = sessionId;
						if (!string.IsNullOrEmpty(item.ExtraFields))
							row["ExtraFields"] = item.ExtraFields;

                        if (CheckCommunicatorVersion(CommunicatorVersion, "45.0.0.0"))
                            row["RefTransactions"] = ip.InvoicesId;

                        ds.Tables[0].Rows.Add(row);
					}
				}
			}

			// lets create the new clients
			DataTable locTable = AddNewClients(newClietns);
			if (locTable != null)
				ds.Tables.Add(locTable);
		}

		public static void SendInvoicePayments(Dictionary<string, double> ordersTotals)
		{
			lock (FileOperationsLocker.lockFilesObject)
			{
				if (InvoicePayment.List.Count == 0)
					return;

				DataSet ds = CreateInvoicePaymentDS();
				SerializeInvoicePaymentsToDataSet(ds, Config.SessionId, InvoicePayment.List.ToList(), ordersTotals);

				string tempFile = string.Empty, zipFile = string.Empty;
				try
				{
					tempFile = Path.Combine(Config.SentPaymentPath, DateTime.Now.Ticks.ToString(CultureInfo.InvariantCulture));
					zipFile = tempFile + ".zip";

					using (StreamWriter sw = new StreamWriter(tempFile))
					{
						using (XmlTextWriter xw = new XmlTextWriter(sw))
						{
							ds.WriteXml(xw, XmlWriteMode.IgnoreSchema);
						}
					}

					ZipFile(tempFile, zipFile);

					NetAccess na = new NetAccess();
					na.OpenConnection();
					na.WriteStringToNetwork("HELO");
					na.WriteStringToNetwork(Config.GetAuthString());
					na.WriteStringToNetwork("InvoicesAR");
					na.SendFile(zipFile);
					na.WriteStringToNetwork("Goodbye");
					Thread.Sleep(1000);
					na.CloseConnection();

					// send payment images
					string paymentImagesFile = SerializePaymentImages();

					if (!string.IsNullOrEmpty(paymentImagesFile))
					{
						if (File.Exists(paymentImagesFile))
						{
							NetAccess.SendPaymentImages(paymentImagesFile);

							File.Delete(paymentImagesFile);
						}
					}

					InvoicePayment.ClearList();

					// remove old files
					RemoveOlderPaymentsFiles();

					// delete directory and all of it's files
					if (Directory.Exists(Config.PaymentImagesPath))
					{
						Directory.Delete(Config.PaymentImagesPath, true);
					}
				}
				catch (Exception e)
				{
					Logger.CreateLog(e);
					throw;
				}
				finally
				{
					if (File.Exists(tempFile))
						File.Delete(tempFile);
				}
			}
		}

		public static void SendInvoicePaymentsBySource(List<InvoicePayment> source, bool delete = false)
		{
			lock (FileOperationsLocker.lockFilesObject)
			{
				if (source.Count == 0)
					return;

				DataSet ds = CreateInvoicePaymentDS();
				SerializeInvoicePaymentsToDataSet(ds, Config.SessionId, source);

				string tempFile = string.Empty, zipFile = string.Empty;
				try
				{
					tempFile = Path.Combine(Config.SentPaymentPath, DateTime.Now.Ticks.ToString(CultureInfo.InvariantCulture));
					zipFile = tempFile + ".zip";

					using (StreamWriter sw = new StreamWriter(tempFile))
					{
						using (XmlTextWriter xw = new XmlTextWriter(sw))
						{
							ds.WriteXml(xw, XmlWriteMode.IgnoreSchema);
						}
					}

					ZipFile(tempFile, zipFile);

					NetAccess na = new NetAccess();
					na.OpenConnection();
					na.WriteStringToNetwork("HELO");
					na.WriteStringToNetwork(Config.GetAuthString());
					na.WriteStringToNetwork("InvoicesAR");
					na.SendFile(zipFile);
					na.WriteStringToNetwork("Goodbye");
					Thread.Sleep(1000);                    
					na.CloseConnection();

					if (delete)
					{
						foreach (InvoicePayment pay in source)
						{
							pay.Delete();
						}

					}
				}
				catch (Exception e)
				{
					Logger.CreateLog(e);
					throw;
				}
				finally
				{
					if (File.Exists(tempFile))
						File.Delete(tempFile);
				}

				// send payment images
				string paymentImagesFile = SerializePaymentImages();

				if (!string.IsNullOrEmpty(paymentImagesFile))
				{
					if (File.Exists(paymentImagesFile))
					{
						NetAccess.SendPaymentImages(paymentImagesFile);

						File.Delete(paymentImagesFile);
					}
				}

				// delete directory and all of it's files
				if (Directory.Exists(Config.PaymentImagesPath))
				{
					Directory.Delete(Config.PaymentImagesPath, true);
				}
			}
		}
        #endregion

        public static void SendAll()
		{
			DateTime sendStart = DateTime.Now;

			var timeStart = DateTime.Now;
			var orderstTotals = Order.Orders.ToDictionary(x => x.UniqueId, x => x.OrderTotalCost());
			List<InventorySettlementRow> extendedData = ExtendedSendTheLeftOverInventory(true);
			SendTheOrders();
                                // we need to clear the memory cache to update the recalculation of available credits
			RouteEx.ClearAll();
			Logger.CreateLog("SendTheOrders took: " + (DateTime.Now.Subtract(timeStart).TotalSeconds).ToString());

			timeStart = DateTime.Now;
			// you need to send payments after orders, because there is a change that the payment wants to clear orders
			SendInvoicePayments(orderstTotals);
	        if (File.Exists(Config.ClientProdSortFile))
		        if (Config.UseDraggableTemplate == true)
		        {
                    SendClientProdSort();
                    Logger.CreateLog("Send ClientProdSortFile took: " + (DateTime.Now.Subtract(timeStart).TotalSeconds).ToString());
                }
                else
                {
                    File.Delete(Config.ClientProdSortFile);
                }

			timeStart = DateTime.Now;
			if (File.Exists(Config.TransferOnFile) || File.Exists(Config.TransferOffFile))
			{
				SendTransfers();
				Logger.CreateLog("Transfers sent took: " + (DateTime.Now.Subtract(timeStart).TotalSeconds).ToString());
            }

          	if (Config.ButlerCustomization)
				SendButlerTransfers();

			Logger.CreateLog("SendInvoicePayments took: " + (DateTime.Now.Subtract(timeStart).TotalSeconds).ToString());

			if (Config.Delivery)
			{
				timeStart = DateTime.Now;
				SendTheLeftOverInventory(extendedData);
				Logger.CreateLog("SendTheLeftOverInventory took: " + (DateTime.Now.Subtract(timeStart).TotalSeconds).ToString());
			}

			if (BuildToQty.List.Count > 0)
			{
				timeStart = DateTime.Now;
				SendBuildToQty();
				Logger.CreateLog("SendBuildToQty took: " + (DateTime.Now.Subtract(timeStart).TotalSeconds).ToString());
			}

			timeStart = DateTime.Now;
			SendDayReport();
			Logger.CreateLog("SendDayReport took: " + (DateTime.Now.Subtract(timeStart).TotalSeconds).ToString());

            timeStart = DateTime.Now;
            if (!Config.SetParLevel)
            {
                LoadOrder.LoadList();
                SendLoadOrder();
                Logger.CreateLog("SendLoadOrder took: " + (DateTime.Now.Subtract(timeStart).TotalSeconds).ToString());
            }
            else
			{
                ParLevel.LoadList();
                SendParLevel();
                Logger.CreateLog("SendParLevel took: " + (DateTime.Now.Subtract(timeStart).TotalSeconds).ToString());

            }

			timeStart = DateTime.Now;
			if (File.Exists(Config.SavedDailyParLevelFile))
			{
				SendDailyParLevel(true);
				Logger.CreateLog("Send DailyParLevel took: " + (DateTime.Now.Subtract(timeStart).TotalSeconds).ToString());
			}

			timeStart = DateTime.Now;
			if (Config.SalesByDepartment)
				if (ClientDepartment.Departments.Any(x => x.Updated))
				{
					SendClientDepartments();
					Logger.CreateLog("Send ClientDepartments took: " + (DateTime.Now.Subtract(timeStart).TotalSeconds).ToString());
				}

			ProductInventory.ClearAll();
			DeleteTransferFiles();
			Logger.CreateLog("SendAll took: " + (DateTime.Now.Subtract(sendStart).TotalSeconds).ToString());
			CalbeRix.ClientsFragment.routeDate = DateTime.Today;
			if (File.Exists(Config.DeliveryFile))
				File.Delete(Config.DeliveryFile);

			Config.SessionId = string.Empty;
			Config.SaveSessionId();
		}

		public static void SendClientDepartments(bool delete = true)
		{
			string tempfile = Path.GetTempFileName();
			using (StreamWriter sw = new StreamWriter(tempfile))
			{
				foreach (ClientDepartment dep in ClientDepartment.Departments.Where(x => x.Updated))
					sw.WriteLine(dep.Serialize());
			}

			NetAccess.SaveClientDepartments(tempfile, delete);
		}

		public static void SendDayReport()
		{
			NetAccess.SendDayReport(Config.SessionId);
		}

		public static void SendLoadOrder()
		{
            lock (FileOperationsLocker.lockFilesObject)
            {
                if (LoadOrder.List.Count == 0)
                {
                    if (File.Exists(Config.LoadOrderFile))
                        File.Delete(Config.LoadOrderFile);
                    LoadOrder.Date = DateTime.MinValue;
                    return;
                }

                string tempFile = Path.GetTempFileName();
                try
                {
                    using (StreamWriter sw = new StreamWriter(tempFile))
                    {
                        sw.Write(LoadOrder.Date.ToString(CultureInfo.InvariantCulture));
                        if (CheckCommunicatorVersion(CommunicatorVersion, "29.94"))
                        {
                            sw.Write('\u0014');
                            sw.Write(LoadOrder.Term ?? "");
                            sw.Write('\u0014');
                            sw.Write(LoadOrder.UniqueId);
                            sw.Write('\u0014');
                            sw.Write(LoadOrder.Comment ?? "");
                        }
                        else if (Config.UseTermsInLoadOrder)
                        {
                            sw.Write('\u0014');
                            sw.Write(LoadOrder.Term ?? "");
                        }
                        sw.WriteLine(); //line 0
                        int index = 0;
                        foreach (LoadOrderDetail dto in LoadOrder.List)
                        {
                            sw.Write(dto.Product.ProductId);
                            sw.Write('\u0014');
                            sw.Write(dto.Qty);
                            sw.Write('\u0014');
                            sw.Write(dto.UoM != null ? dto.UoM.Id : 0);
                            if (index == 0)
                            {
                                sw.Write('\u0014');
                                sw.Write(LoadOrder.UniqueId);
                                if (!string.IsNullOrEmpty(Config.SessionId))
                                {
                                    sw.Write('\u0014');
                                    sw.Write(Config.SessionId);
                                }
                            }
                            sw.WriteLine();
                            index++;
                        }
                    }

                    NetAccess.SendTheLoadOrder(tempFile, LoadOrder.SalesmanId);

                    LoadOrder.Date = DateTime.MinValue;
                    LoadOrder.List.Clear();
                    LoadOrder.SaveList();
                    if (File.Exists(Config.LoadOrderFile))
                        File.Delete(Config.LoadOrderFile);

                    File.Delete(tempFile);
                }
                catch (Exception e)
                {
                    Logger.CreateLog(e);

                    if (File.Exists(tempFile))
                        File.Delete(tempFile);
                    throw;
                }
            }
        }

		public static void SendBuildToQty()
		{
            lock (FileOperationsLocker.lockFilesObject)
            {

                string tempFile = Path.GetTempFileName();
                try
                {
                    bool hasLines = false;
                    using (StreamWriter sw = new StreamWriter(tempFile))
                    {
                        foreach (BuildToQty dto in BuildToQty.List)
                        {
                            hasLines = true;
                            sw.Write(dto.ProductId);
                            sw.Write('\u0014');

                            sw.Write(dto.ClientId);
                            sw.Write('\u0014');
                            sw.Write(dto.Qty);
                            sw.WriteLine();
                        }
                    }

                    if (!hasLines)
                    {
                        Logger.CreateLog("send build to was empty, skipping it");
                        File.Delete(tempFile);
                        return;
                    }

                    NetAccess.SendTheBuildQty(tempFile);
                    File.Delete(tempFile);
                }
                catch (Exception e)
                {
                    Logger.CreateLog(e);

                    if (File.Exists(tempFile))
                        File.Delete(tempFile);
                    throw;
                }
            }
        }

        public static List<InventorySettlementRow> ExtendedSendTheLeftOverInventory(bool fromSend = false, bool fromInventorySummary = false)
        {
			// we need to set the values from the orders before generate the map
			Product.AdjustValuesFromOrder(true);
            List<InventorySettlementRow> map = new List<InventorySettlementRow>();
            foreach (Product p in Product.Products.Where(x => x.ProductType == ProductType.Inventory))
            {
                if (p.CategoryId == 0 && p.RequestedLoadInventory == 0)
                    continue;

                foreach (TruckInventory inv in p.ProductInv.TruckInventories)
                {
                    InventorySettlementRow row = new InventorySettlementRow();
                    row.Product = p;
                    row.Lot = inv.Lot;
                    row.BegInv = inv.BeginingInventory;
                    row.LoadOut = inv.RequestedLoad;
                    row.Adj = inv.Loaded - inv.RequestedLoad;
                    row.TransferOn = inv.TransferredOn;
                    row.TransferOff = inv.TransferredOff;
                    row.Sales = inv.OnSales;
                    row.Dump = row.CreditDump = inv.OnCreditDump;
                    row.Return = row.CreditReturns = inv.OnCreditReturn;
                    row.Reshipped = inv.OnReships;
                    row.Unload = inv.Unloaded;
                    row.DamagedInTruck = inv.DamagedInTruck;
                    row.EndInventory = inv.CurrentQty;


                    if (!string.IsNullOrEmpty(p.UoMFamily))
                    {
                        var list = UnitOfMeasure.List.Where(x => x.FamilyId == p.UoMFamily);
                        if (!fromSend && Config.SettReportInSalesUoM)
                        {
                            row.UoM = list.FirstOrDefault(x => x.IsDefault);
                            if (row.UoM != null)
                            {
                                row.BegInv /= row.UoM.Conversion;
                                row.LoadOut /= row.UoM.Conversion;
                                row.Adj /= row.UoM.Conversion;
                                row.TransferOn /= row.UoM.Conversion;
                                row.TransferOff /= row.UoM.Conversion;
                                row.Sales /= row.UoM.Conversion;
                                row.Dump /= row.UoM.Conversion;
                                row.CreditDump /= row.UoM.Conversion;
                                row.CreditReturns /= row.UoM.Conversion;
                                row.Return /= row.UoM.Conversion;
                                row.Reshipped /= row.UoM.Conversion;
                                row.Unload /= row.UoM.Conversion;
                                row.DamagedInTruck /= row.UoM.Conversion;
                                row.EndInventory /= row.UoM.Conversion;
                            }
                        }
                        else
                            row.UoM = list.FirstOrDefault(x => x.IsBase);
                    }

                    map.Add(row);
                }
            }

            map = map.Where(x => !x.IsEmpty).ToList();
			if (Config.ShortInventorySettlement && !fromInventorySummary && !fromSend)
				map = map.Where(x => !x.IsShort).ToList();

            return map;
        }

		public static void SendTheLeftOverInventory(List<InventorySettlementRow> extendedMap)
        {
            lock (FileOperationsLocker.lockFilesObject)
            {
                string tempFile = Path.GetTempFileName();
                try
                {
                    bool hasLines = false;

                    using (StreamWriter sw = new StreamWriter(tempFile))
                    {
                        var linesCopy = SortDetails.SortedDetails(extendedMap);
                        foreach (InventorySettlementRow tempRow in linesCopy)
                        {
                            Product prod = tempRow.Product;

                            if (tempRow.IsEmpty)
                                continue;

                            hasLines = true;

                            sw.Write(prod.ProductId);
                            sw.Write('\u0014');
                            sw.Write(prod.CurrentInventory);
                            sw.Write('\u0014');
                            sw.Write(prod.BeginigInventory);
                            sw.Write('\u0014');
                            sw.Write(prod.RequestedLoadInventory - prod.LoadedInventory);
                            sw.Write('\u0014');
                            sw.Write(prod.TransferredOnInventory - prod.TransferredOffInventory);
                            sw.Write('\u0014');
                            sw.Write(0);
                            sw.Write('\u0014');
                            sw.Write(prod.UnloadedInventory);
                            InventorySettlementRow row = tempRow;
							sw.Write('\u0014');
                            sw.Write(Math.Round(row.BegInv, Config.Round).ToString(CultureInfo.CurrentCulture));
                            sw.Write('\u0014');
                            sw.Write(Math.Round(row.LoadOut, Config.Round).ToString(CultureInfo.CurrentCulture));
                            sw.Write('\u0014');
                            sw.Write(Math.Round(row.Adj, Config.Round).ToString(CultureInfo.CurrentCulture));
                            sw.Write('\u0014');
                            sw.Write(Math.Round(row.TransferOn - row.TransferOff, Config.Round).ToString(CultureInfo.CurrentCulture));
                            sw.Write('\u0014');
                            sw.Write(Math.Round(row.Sales, Config.Round).ToString(CultureInfo.CurrentCulture));
                            sw.Write('\u0014');
                            sw.Write(Math.Round(row.CreditDump + row.CreditReturns, Config.Round).ToString(CultureInfo.CurrentCulture));
                            sw.Write('\u0014');
                            sw.Write(Math.Round(row.CreditDump, Config.Round).ToString(CultureInfo.CurrentCulture));
                            sw.Write('\u0014');
                            sw.Write(Math.Round(row.Unload, Config.Round).ToString(CultureInfo.CurrentCulture));
                            sw.Write('\u0014');
							sw.Write(Math.Round(row.EndInventory, Config.Round).ToString(CultureInfo.CurrentCulture));
							sw.Write('\u0014');
							sw.Write(string.IsNullOrEmpty(row.OverShort) ? "0" : row.OverShort);
							sw.Write('\u0014');
							sw.Write(Math.Round(row.DamagedInTruck, Config.Round).ToString(CultureInfo.CurrentCulture));
                            if (!string.IsNullOrEmpty(Config.SessionId))
                            {
                                sw.Write('\u0014');
                                sw.Write(Config.SessionId);
                            }

							sw.Write('\u0014');
							sw.Write(Math.Round(row.LoadingError, Config.Round).ToString(CultureInfo.CurrentCulture));
							sw.Write('\u0014');
							sw.Write(Config.EndingInventoryCounted ? "1" : "0");
							sw.Write('\u0014');
							sw.Write(row.Lot);
							sw.Write('\u0014');
							sw.Write(Math.Round(row.Reshipped, Config.Round).ToString(CultureInfo.CurrentCulture));
							sw.WriteLine();
						}
					}

					if (!hasLines)
					{
						Logger.CreateLog("Send Left over was blank, skipping it");
						File.Delete(tempFile);
						return;
					}						
                    
					NetAccess.SendTheLeftOverInventory(tempFile);
					File.Delete(tempFile);
				}
				catch (Exception e)
				{
					Logger.CreateLog(e);

					if (File.Exists(tempFile))
						File.Delete(tempFile);
					throw;
				}
			}
		}
	}
}
