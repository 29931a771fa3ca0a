/*
 * Builds a per-client, per-product order history file from batch orders and exchanges transfer
 * files, device info, help requests, spreadsheets and invitations with the server through
 * NetAccess. It also parses rows into the projection, client department, discount category and
 * offer collections. The history export reads the static Order and OrderHistory collections and
 * groups detail lines into OrderHistory records. It derives a sold quantity from unit-of-measure
 * conversions and writes one U+0014-separated line per record to a temp file whose path it
 * returns. Most network methods open a connection, send HELO and the auth string, then a command
 * and its payload, and end with Goodbye before closing. SendTransfers and SendButlerTransfers both
 * route through SendTransfer, which deletes each file once it has been sent.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Globalization;

namespace DrameTia
{
    public partial class DataAccess : DataAccessEx
    {
        #region Full Template

        /// <summary>
        /// Returns an empty string when the full template is off, and otherwise a temp file path. A
        /// null ordersId means every order of each batch. When no history record is built, the
        /// empty temp file has already been deleted, so the returned path names a file that does
        /// not exist. As a side effect, orders whose details are all count lines are flagged and
        /// saved.
        /// </summary>
        static string GetOrderHistoryFile(IEnumerable<Batch> source, List<string> ordersId)
        {
            // Per-product quantity sums used only by the customization. returnsDictionary collects
            // damaged credits with a nonzero quantity, dumpsDictionary collects non-damaged
            // credits, zero quantities included, and invoicesDictionary collects non-credit lines.
            // Because they are declared outside the batch loop, sums carry over from earlier
            // batches into later ones.
            Dictionary<int, float> returnsDictionary = new Dictionary<int, float>();
            Dictionary<int, float> dumpsDictionary = new Dictionary<int, float>();
            Dictionary<int, float> invoicesDictionary = new Dictionary<int, float>();

            if (!Config.UseFullTemplate) return string.Empty;

            // GetTempFileName creates an empty file on disk. It is removed right away and
            // recreated by the StreamWriter below only if there is something to write.
            string file = Path.GetTempFileName();

            if (File.Exists(file)) File.Delete(file);

            List<OrderHistory> orderHistoryList = new List<OrderHistory>();

            foreach (Batch batch in source)
            {
                // Null entries in the global order list are dropped here. The query is lazy, so
                // each of the two loops below evaluates it again.
                IEnumerable<Order> allBatchOrders = Order.Orders.Where(x => x != null && x.BatchId == batch.Id);

                // ordersId holds ids as strings, so each OrderId is converted with ToString and
                // compared by exact text.
                if (ordersId != null) //Schedule Delivery
                {
                    allBatchOrders = allBatchOrders.Where(x => ordersId.Contains(x.OrderId.ToString()));
                }

                #region Customization: Detail aggregation

                // Per-product totals are computed before the main loop because the main loop
                // replaces each line's own quantity with these totals.
                if (Config.CasaSelrifenCustomization)
                {
                    // Uses the same order filter as the main loop: presale orders only when
                    // OnlyPresale is set, and voided and reshipped orders skipped. The sums
                    // therefore cover the same orders that get history records. Example: invoice
                    // lines of 4 and 6 units of product 7 in two orders give invoicesDictionary[7]
                    // = 10.
                    foreach (Order order in allBatchOrders.Where(x => (Config.OnlyPresale || !x.AsPresale) && !x.Voided && !x.Reshipped))
                    {
                        foreach (OrderDetail detail in order.Details)
                        {
                            if (detail.IsCredit)
                            {
                                if (detail.Damaged)
                                {
                                    // Damaged credits with zero quantity become count lines in the
                                    // main loop, so they are kept out of the sums.
                                    if (detail.Qty != 0)
                                    {
                                        if (!returnsDictionary.ContainsKey(detail.Product.ProductId))
                                        {
                                            returnsDictionary.Add(detail.Product.ProductId, detail.Qty);
                                        }
                                        else
                                        {
                                            returnsDictionary[detail.Product.ProductId] += detail.Qty;
                                        }
                                    }
                                }
                                else
                                {
                                    if (!dumpsDictionary.ContainsKey(detail.Product.ProductId))
                                    {
                                        dumpsDictionary.Add(detail.Product.ProductId, detail.Qty);
                                    }
                                    else
                                    {
                                        dumpsDictionary[detail.Product.ProductId] += detail.Qty;
                                    }
                                }
                            }
                            else
                            {
                                if (!invoicesDictionary.ContainsKey(detail.Product.ProductId))
                                {
                                    invoicesDictionary.Add(detail.Product.ProductId, detail.Qty);
                                }
                                else
                                {
                                    invoicesDictionary[detail.Product.ProductId] += detail.Qty;
                                }
                            }
                        }
                    }
                }

                #endregion

                // Presale orders pass only when Config.OnlyPresale is set. Non-presale orders
                // always pass this filter.
                foreach (Order order in allBatchOrders.Where(x => Config.OnlyPresale || !x.AsPresale))
                {
                    if (order == null) continue;
                    if (order.Voided) continue;
                    if (order.Reshipped) continue;

                    List<OrderDetail> processedDetails = new List<OrderDetail>();
                    // Prior history for this client, newest first, so FirstOrDefault below picks
                    // the most recent earlier record for a product.
                    List<OrderHistory> currentOrderHistoryList = OrderHistory.History.Where(x => x.ClientId == order.Client.ClientId).OrderByDescending(x => x.When).ToList();

                    foreach (OrderDetail detail in order.Details)
                    {
                        if (detail == null) continue;

                        // The lookup key decides how many records are written. Without the
                        // customization there is one record per client and product across every
                        // order and batch; with it, one per client, product and order. A detail
                        // that maps to an existing record overwrites that record's fields. For two
                        // invoice lines of the same product, the later line's quantity wins unless
                        // the customization replaces it with the summed value.
                        OrderHistory history = null;

                        if (Config.CasaSelrifenCustomization)
                        {
                            history = orderHistoryList.FirstOrDefault(x => x.ClientId == order.Client.ClientId && x.ProductId == detail.Product.ProductId && x.OrderUniqueId == detail.Order.UniqueId);
                        }
                        else
                        {
                            history = orderHistoryList.FirstOrDefault(x => x.ClientId == order.Client.ClientId && x.ProductId == detail.Product.ProductId);
                        }

                        if (history == null)
                        {
                            // A new record takes the date of the first order that produced it.
                            // Later orders that reuse the record keep that date.
                            history = new OrderHistory
                            {
                                ClientId = order.Client.ClientId,
                                ClientUniqueId = string.IsNullOrEmpty(order.Client.UniqueId) ? "" : order.Client.UniqueId,
                                ProductId = detail.Product.ProductId,
                                OrderUniqueId = order.UniqueId,
                                When = order.Date
                            };

                            // The Old_* values are copied from the New_* values of the latest
                            // earlier record for this product. With no earlier record they keep
                            // their defaults.
                            OrderHistory oldHistory = currentOrderHistoryList.FirstOrDefault(x => x.ProductId == detail.Product.ProductId);

                            if (oldHistory != null)
                            {
                                history.Old_Qty = oldHistory.New_Qty;
                                history.Old_UoM = oldHistory.New_UoM;
                                history.Old_Price = oldHistory.New_Price;
                            }

                            orderHistoryList.Add(history);
                        }

                        if (detail.IsCredit)
                        {
                            if (detail.Damaged)
                            {
                                // A damaged credit with zero quantity is treated as a count line.
                                // The counted quantity comes from the countedQty extra field
                                // rather than Qty, and the detail is recorded in processedDetails
                                // so the order can be flagged below.
                                if (detail.Qty == 0)
                                {
                                    string count = GetSingleUDF("countedQty", detail.ExtraFields);

                                    if (!string.IsNullOrEmpty(count))
                                    {
                                        // This conversion uses the current culture, while every
                                        // value written to the file uses the invariant culture. A
                                        // missing or empty field leaves Count_Qty as it was.
                                        history.Count_Qty = Convert.ToSingle(count);
                                    }

                                    //Multi uom support;
                                    history.Count_UoM = detail.UnitOfMeasure;

                                    processedDetails.Add(detail);

                                    continue;
                                }
                                else
                                {
                                    history.Dumps_Qty = detail.Qty;

                                    //Multi uom support;
                                    history.Dumps_UoM = detail.UnitOfMeasure;
                                    history.Dumps_Price = detail.Price;
                                    history.Dumps_DetailUniqueId = detail.OriginalId;

                                    #region Customization: Set Qty Dumps

                                    if (Config.CasaSelrifenCustomization)
                                    {
                                        // TryGetValue sets value1 to 0 when the product is absent,
                                        // so the float.MinValue start value is never kept. The
                                        // line's quantity is replaced only when the product has a
                                        // nonzero total. Example: damaged credits of 2 and 3 give
                                        // 5, which replaces this line's 2. The damaged-credit
                                        // totals kept in returnsDictionary feed Dumps_Qty here.
                                        float value1 = float.MinValue;
                                        returnsDictionary.TryGetValue(detail.Product.ProductId, out value1);

                                        if (value1 != 0)
                                        {
                                            history.Dumps_Qty = value1;
                                        }
                                    }

                                    #endregion
                                }
                            }
                            else
                            {
                                history.Returns_Qty = detail.Qty;

                                //Multi uom support;
                                history.Returns_UoM = detail.UnitOfMeasure;
                                history.Returns_Price = detail.Price;
                                history.Returns_DetailUniqueId = detail.OriginalId;

                                #region Customization: Set Qty Returns

                                if (Config.CasaSelrifenCustomization)
                                {
                                    // Mirrors the damaged case: the non-damaged credit totals kept
                                    // in dumpsDictionary replace Returns_Qty. An absent product or
                                    // a total of 0 leaves the line's own quantity.
                                    float value1 = float.MinValue;
                                    dumpsDictionary.TryGetValue(detail.Product.ProductId, out value1);

                                    if (value1 != 0)
                                    {
                                        history.Returns_Qty = value1;
                                    }
                                }

                                #endregion
                            }
                        }
                        else
                        {
                            history.Invoice_Qty = detail.Qty;

                            //Multi uom support;
                            history.Invoice_UoM = detail.UnitOfMeasure;
                            history.Invoice_Price = detail.Price;
                            history.Invoice_DetailUniqueId = detail.OriginalId;

                            #region Customization: Set Qty Invoices

                            if (Config.CasaSelrifenCustomization)
                            {
                                // Replaces the line quantity with the product's invoice total, for
                                // example 4 + 6 = 10. If the product is absent, TryGetValue yields
                                // 0 and the line quantity stays.
                                float value1 = float.MinValue;
                                invoicesDictionary.TryGetValue(detail.Product.ProductId, out value1);

                                if (value1 != 0)
                                {
                                    history.Invoice_Qty = value1;
                                }
                            }

                            #endregion
                        }
                    }

                    #region Fix Client No Order

                    // Only count lines are added to processedDetails, so equal counts mean every
                    // detail of the order was a count line. Null details are skipped without being
                    // counted, so an order containing one never matches. The order is marked with
                    // fullTemplateOnlyCount = 1 and saved immediately.
                    if (processedDetails.Count == order.Details.Count)
                    {
                        order.ExtraFields = DataAccess.SyncSingleUDF("fullTemplateOnlyCount", "1", order.ExtraFields);
                        order.Save();
                    }
                    #endregion
                }
            }

            // Nothing is written when no records were built, and only the path of the deleted temp
            // file remains.
            if (orderHistoryList.Count > 0)
            {
                // Append mode recreates the file that was deleted above.
                using (StreamWriter orderHistoryFile = new StreamWriter(file, true))
                {
                    foreach (OrderHistory history in orderHistoryList)
                    {
                        // Each record is one line of 30 fields in fixed order, separated by
                        // U+0014. Position is the only key, so adding or moving a write shifts
                        // every later column. Numbers use the invariant culture, and a missing
                        // unit of measure is written as 0.
                        orderHistoryFile.Write(history.ClientId.ToString(CultureInfo.InvariantCulture));
                        orderHistoryFile.Write('\u0014');
                        orderHistoryFile.Write(history.ProductId.ToString(CultureInfo.InvariantCulture));
                        orderHistoryFile.Write('\u0014');
                        orderHistoryFile.Write(history.ClientUniqueId.ToString(CultureInfo.InvariantCulture));
                        orderHistoryFile.Write('\u0014');
                        // The timestamp is written as DateTime ticks, so no date format or culture
                        // is involved.
                        orderHistoryFile.Write(history.When.Ticks.ToString(CultureInfo.InvariantCulture));
                        orderHistoryFile.Write('\u0014');
                        orderHistoryFile.Write(history.OrderUniqueId.ToString(CultureInfo.InvariantCulture));
                        orderHistoryFile.Write('\u0014');
                        orderHistoryFile.Write(history.Old_Qty.ToString(CultureInfo.InvariantCulture));
                        orderHistoryFile.Write('\u0014');
                        orderHistoryFile.Write(history.Old_UoM == null ? "0" : history.Old_UoM.Id.ToString(CultureInfo.InvariantCulture));
                        orderHistoryFile.Write('\u0014');
                        orderHistoryFile.Write(history.Old_Price.ToString(CultureInfo.InvariantCulture));
                        orderHistoryFile.Write('\u0014');
                        // Old_OfferType, Invoice_OfferType, the New_* fields and ExtraFields are
                        // not assigned in this method, so they are written with whatever the new
                        // OrderHistory object holds.
                        orderHistoryFile.Write(history.Old_OfferType.ToString(CultureInfo.InvariantCulture));
                        orderHistoryFile.Write('\u0014');
                        orderHistoryFile.Write(history.Dumps_Qty.ToString(CultureInfo.InvariantCulture));
                        orderHistoryFile.Write('\u0014');
                        orderHistoryFile.Write(history.Dumps_UoM == null ? "0" : history.Dumps_UoM.Id.ToString(CultureInfo.InvariantCulture));
                        orderHistoryFile.Write('\u0014');
                        orderHistoryFile.Write(history.Dumps_Price.ToString(CultureInfo.InvariantCulture));
                        orderHistoryFile.Write('\u0014');
                        orderHistoryFile.Write(history.Returns_Qty.ToString(CultureInfo.InvariantCulture));
                        orderHistoryFile.Write('\u0014');
                        orderHistoryFile.Write(history.Returns_UoM == null ? "0" : history.Returns_UoM.Id.ToString(CultureInfo.InvariantCulture));
                        orderHistoryFile.Write('\u0014');
                        orderHistoryFile.Write(history.Returns_Price.ToString(CultureInfo.InvariantCulture));
                        orderHistoryFile.Write('\u0014');
                        orderHistoryFile.Write(history.Count_Qty.ToString(CultureInfo.InvariantCulture));
                        orderHistoryFile.Write('\u0014');
                        orderHistoryFile.Write(history.Count_UoM == null ? "0" : history.Count_UoM.Id.ToString(CultureInfo.InvariantCulture));
                        orderHistoryFile.Write('\u0014');

                        //Qty of SOLD UoW for Full Template
                        float toBeSold = history.Old_Qty;

                        if (history.Old_UoM != null)
                        {
                            toBeSold = (toBeSold * history.Old_UoM.Conversion);
                        }

                        float dumpsNormalized = history.Dumps_Qty;

                        if (history.Dumps_UoM != null)
                        {
                            dumpsNormalized = (dumpsNormalized * history.Dumps_UoM.Conversion);
                        }

                        float returnNormalized = history.Returns_Qty;

                        if (history.Returns_UoM != null)
                        {
                            returnNormalized = (returnNormalized * history.Returns_UoM.Conversion);
                        }

                        float countNormalized = history.Count_Qty;

                        if (history.Count_UoM != null)
                        {
                            countNormalized = (countNormalized * history.Count_UoM.Conversion);
                        }

                        float result = toBeSold - dumpsNormalized - returnNormalized - countNormalized;

                        // The sold unit is always the old unit. A record with no earlier history
                        // has Old_Qty 0 and no unit, so its result is zero or negative and ends up
                        // as 0.
                        history.Sold_UoM = history.Old_UoM;

                        if (history.Sold_UoM != null)
                        {
                            result = result / history.Sold_UoM.Conversion;
                        }

                        // A negative result, which occurs when the deductions exceed the old
                        // quantity, is clamped to 0.
                        history.Sold_Qty = result > 0 ? result : 0;

                        orderHistoryFile.Write(history.Sold_Qty.ToString(CultureInfo.InvariantCulture));
                        orderHistoryFile.Write('\u0014');
                        orderHistoryFile.Write(history.Sold_UoM == null ? "0" : history.Sold_UoM.Id.ToString(CultureInfo.InvariantCulture));
                        orderHistoryFile.Write('\u0014');
                        orderHistoryFile.Write(history.Invoice_Qty.ToString(CultureInfo.InvariantCulture));
                        orderHistoryFile.Write('\u0014');
                        orderHistoryFile.Write(history.Invoice_UoM == null ? "0" : history.Invoice_UoM.Id.ToString(CultureInfo.InvariantCulture));
                        orderHistoryFile.Write('\u0014');
                        orderHistoryFile.Write(history.Invoice_Price.ToString(CultureInfo.InvariantCulture));
                        orderHistoryFile.Write('\u0014');
                        orderHistoryFile.Write(history.Invoice_OfferType.ToString(CultureInfo.InvariantCulture));
                        orderHistoryFile.Write('\u0014');
                        orderHistoryFile.Write(history.New_Qty.ToString(CultureInfo.InvariantCulture));
                        orderHistoryFile.Write('\u0014');
                        orderHistoryFile.Write(history.New_UoM == null ? "0" : history.New_UoM.Id.ToString(CultureInfo.InvariantCulture));
                        orderHistoryFile.Write('\u0014');
                        orderHistoryFile.Write(history.New_Price.ToString(CultureInfo.InvariantCulture));
                        orderHistoryFile.Write('\u0014');
                        orderHistoryFile.Write(string.IsNullOrEmpty(history.ExtraFields) ? "" : history.ExtraFields.ToString(CultureInfo.InvariantCulture));
                        orderHistoryFile.Write('\u0014');
                        // A detail id is written as an empty string when no line of that kind
                        // touched the record.
                        orderHistoryFile.Write(history.Dumps_DetailUniqueId ?? "");
                        orderHistoryFile.Write('\u0014');
                        orderHistoryFile.Write(history.Returns_DetailUniqueId ?? "");
                        orderHistoryFile.Write('\u0014');
                        orderHistoryFile.Write(history.Invoice_DetailUniqueId ?? "");
                        orderHistoryFile.WriteLine();
                    }
                }
            }

            return file;
        }

        #endregion

        #region Projections

        /// <summary>
        /// The list is cleared first, so a missing projection file leaves no projections at all
        /// rather than stale ones.
        /// </summary>
        public static void LoadProjectionValues()
        {
            Projection.List.Clear();

            if (!File.Exists(Config.ProjectionFile)) return;

            using (StreamReader projectionsFile = new StreamReader(Config.ProjectionFile))
            {
                string dataLine;

                while ((dataLine = projectionsFile.ReadLine()) != null)
                {
                    // Each line becomes at most one projection. A bad line is logged by
                    // CreateProjectionValue and skipped, and reading continues.
                    string[] currentRow = dataLine.Split(DataLineSplitter);
                    CreateProjectionValue(currentRow);
                }
            }
        }

        /// <summary>
        /// Column 0 is not read. Columns 1 and 2 are the client and product ids, and 3 to 9 are the
        /// Sunday to Saturday values, all parsed with the invariant culture. The projection is
        /// added only after every column parses, so a short or malformed row throws and adds
        /// nothing.
        /// </summary>
        static void CreateProjectionValue(string[] currentRow)
        {
            try
            {
                Projection p = new Projection();

                p.ClientId = Convert.ToInt32(currentRow[1], CultureInfo.InvariantCulture);
                p.ProductId = Convert.ToInt32(currentRow[2], CultureInfo.InvariantCulture);
                p.Sunday = Convert.ToDouble(currentRow[3], CultureInfo.InvariantCulture);
                p.Monday = Convert.ToDouble(currentRow[4], CultureInfo.InvariantCulture);
                p.Tuesday = Convert.ToDouble(currentRow[5], CultureInfo.InvariantCulture);
                p.Wednesday = Convert.ToDouble(currentRow[6], CultureInfo.InvariantCulture);
                p.Thursday = Convert.ToDouble(currentRow[7], CultureInfo.InvariantCulture);
                p.Friday = Convert.ToDouble(currentRow[8], CultureInfo.InvariantCulture);
                p.Saturday = Convert.ToDouble(currentRow[9], CultureInfo.InvariantCulture);


                Projection.List.Add(p);
            }
            catch (Exception ex)
            {
                Logger.CreateLog(ex);
            }
        }

        #endregion

        #region RequestHelp
        /// <summary>
        /// Sends no HELO or auth string, only the command and the three values joined with '|' as
        /// given, without escaping. Returns false, after logging, when any step throws, including
        /// opening the connection.
        /// </summary>
        public static bool RequestHelp(string name, string phone, string email)
        {
            using (NetAccess access = new NetAccess())
            {
                try
                {
                    access.OpenConnection();
                    access.WriteStringToNetwork("RequestHelpCommand");
                    access.WriteStringToNetwork(name + "|" + phone + "|" + email);
                    access.WriteStringToNetwork("Goodbye");
                    Thread.Sleep(1000);
                    access.CloseConnection();
                }
                catch (Exception ex)
                {
                    Logger.CreateLog(ex);
                    return false;
                }
            }
            return true;
        }
        #endregion

        #region Client Departments

        /// <summary>
        /// Merges a department file from the server with local edits. A local department flagged
        /// Updated keeps its Name, ExtraFields and flag over the server row with the same UniqueId.
        /// Local updated departments absent from the file are appended at the end. A missing file
        /// returns before anything is cleared. Example: local updated A and B plus a file with A
        /// and C gives A (local name), C, then B.
        /// </summary>
        public static void LoadClientDepartsFile(string tempFile)
        {
            if (!File.Exists(tempFile))
                return;

            // Save current files because they haven't been updated in the server.
            List<ClientDepartment> oldList = ClientDepartment.Departments.Where(x => x.Updated).ToList();

            // Remove all the previous Departments and update the updated client departs.
            ClientDepartment.Clear();

            using (StreamReader reader = new StreamReader(tempFile))
            {
                string dataLine;
                while ((dataLine = reader.ReadLine()) != null)
                {
                    ClientDepartment dep = ClientDepartment.CreateDepartment(dataLine);

                    ClientDepartment oldDep = oldList.FirstOrDefault(x => x.UniqueId == dep.UniqueId);

                    // Keep the previous record that has not been updated to the server.
                    if (oldDep != null)
                    {
                        dep.Name = oldDep.Name;
                        dep.ExtraFields = oldDep.ExtraFields;
                        dep.Updated = true;

                        // Remove this record in order to add the left ones.
                        oldList.Remove(oldDep);
                    }

                    ClientDepartment.Departments.Add(dep);
                }
            }

            ClientDepartment.Departments.AddRange(oldList);
            // Persists the merged list. Records kept from the local copy still carry Updated =
            // true.
            ClientDepartment.Save();
        }

        #endregion

        #region Giro
        /// <summary>
        /// Sends the On file before the Off file. SendTransfer rethrows, so a failure on the On
        /// file stops the Off file from being sent. Each file is deleted only after a successful
        /// send, so a failed file stays for a later call.
        /// </summary>
        public static void SendTransfers()
        {
            try
            {
                if (File.Exists(Config.TransferOnFile))
                {
                    Logger.CreateLog("Sending Transfer On");
                    SendTransfer(Config.TransferOnFile);
                }

                if (File.Exists(Config.TransferOffFile))
                {
                    Logger.CreateLog("Sending Transfer Off");
                    SendTransfer(Config.TransferOffFile);
                }
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Sends every file in the On directory, then every file in the Off directory. A failing
        /// file is logged and skipped so the rest still go out, and it stays on disk. Since
        /// per-file errors are caught inside, the outer rethrow only sees errors from checking or
        /// listing the directories.
        /// </summary>
        public static void SendButlerTransfers()
        {
            try
            {
                if (Directory.Exists(Config.ButlerTransfersOn))
                {
                    DirectoryInfo directoryInfo = new DirectoryInfo(Config.ButlerTransfersOn);
                    foreach (var item in directoryInfo.GetFiles())
                    {
                        bool sent = false;
                        try
                        {
                            SendTransfer(item.FullName);
                            sent = true;
                        }
                        catch (Exception e)
                        {
                            Logger.CreateLog(e.ToString());
                        }
                        finally
                        {
                            // SendTransfer already deletes the file on success, so this delete
                            // runs only if the file is somehow still there.
                            if (sent && File.Exists(item.FullName))
                            {
                                File.Delete(item.FullName);
                            }
                        }
                    }
                }
                if (Directory.Exists(Config.ButlerTransfersOff))
                {
                    DirectoryInfo directoryInfo = new DirectoryInfo(Config.ButlerTransfersOff);
                    foreach (var item in directoryInfo.GetFiles())
                    {
                        bool sent = false;
                        try
                        {
                            SendTransfer(item.FullName);
                            sent = true;
                        }
                        catch (Exception e)
                        {
                            Logger.CreateLog(e.ToString());
                        }
                        finally
                        {
                            if (sent && File.Exists(item.FullName))
                            {
                                File.Delete(item.FullName);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {

                throw;
            }

        }

        /// <summary>
        /// The protocol order is fixed: HELO, auth string, the version-dependent command, the file,
        /// then Goodbye. The file is deleted only after the connection closes, so any earlier
        /// exception leaves it in place. Every exception is logged and rethrown.
        /// </summary>
        public static void SendTransfer(string transferFile)
        {
            try
            {
                using (NetAccess access = new NetAccess())
                {
                    try
                    {
                        access.OpenConnection();
                    }
                    catch (Exception ex)
                    {
                        // An open failure is logged here and again by the outer catch before
                        // reaching the caller.
                        Logger.CreateLog(ex);
                        throw;
                    }

                    access.WriteStringToNetwork("HELO");
                    access.WriteStringToNetwork(Config.GetAuthString());

                    if (CheckCommunicatorVersion(CommunicatorVersion, "29.0.0.0"))
                    {
                        // Informing the server Communicator to receive the Transfer file.
                        access.WriteStringToNetwork("GetTransferForDSDCommand");
                        access.WriteStringToNetwork(Config.SalesmanId.ToString());
                        // Sending the Transfer File.
                        access.SendFile(transferFile);
                    }
                    else
                    {
                        // Informing the server Communicator to receive the Transfer file.
                        access.WriteStringToNetwork("ReceiveTransferCommand");
                        // Sending the Transfer File.
                        access.SendFile(transferFile);
                    }

                    access.WriteStringToNetwork("Goodbye");
                    access.CloseConnection();

                    Logger.CreateLog("Transfers sent");

                    File.Delete(transferFile);
                }
            }
            catch (Exception ex)
            {
                Logger.CreateLog(ex);
                throw;
            }
        }
        #endregion

        #region Salesman Device Information
        public static void SendSalesmanDeviceInfo()
        {
            try
            {
                NetAccess.GetCommunicatorVersion();

                if (!CheckCommunicatorVersion(CommunicatorVersion, "24.0.0.0"))
                {
                    Logger.CreateLog("Communicator to old to send SalesmanDeviceInfo");
                    return;
                }

                using (NetAccess access = new NetAccess())
                {
                    try
                    {
                        access.OpenConnection();
                    }
                    catch (Exception ex)
                    {
                        Logger.CreateLog(ex);
                        throw;
                    }

                    access.WriteStringToNetwork("HELO");
                    access.WriteStringToNetwork(Config.GetAuthString());
                    access.WriteStringToNetwork("SalesmanDeviceCommand");
                    access.WriteStringToNetwork(Config.SalesmanId.ToString() + "|" + Config.GetDeviceInfo());
                    access.WriteStringToNetwork("Goodbye");
                    access.CloseConnection();

                    //Ok now the info has been sent to the server so
                    Logger.CreateLog("Salesman Device Info sent");
                    // Recorded only after the send completes, so a failed send leaves the stored
                    // version unchanged.
                    Config.ElmetroVersion = Config.VersionNumber;
                    Config.SaveSettings();
                }
            }
            catch (Exception ex)
            {
                Logger.CreateLog(ex);
            }
        }
        #endregion

        /// <summary>
        /// Uploads the source file, then receives the server's reply file into destination on the
        /// same connection. Exceptions are logged and rethrown.
        /// </summary>
        public static void GetExcelFile(string source, string destination)
        {
            try
            {
                Logger.CreateLog("GetExcelFile");

                using (NetAccess access = new NetAccess())
                {
                    try
                    {
                        access.OpenConnection();
                    }
                    catch (Exception ex)
                    {
                        Logger.CreateLog(ex);
                        throw;
                    }

                    access.WriteStringToNetwork("HELO");
                    access.WriteStringToNetwork(Config.GetAuthString());
                    access.WriteStringToNetwork("GetExcelFileCommand");
                    access.WriteStringToNetwork(Config.SalesmanId.ToString());
                    access.SendFile(source);
                    access.ReceiveFile(destination);
                    access.WriteStringToNetwork("Goodbye");
                    access.CloseConnection();

                    Logger.CreateLog("Got Excel file");
                }
            }
            catch (Exception ex)
            {
                Logger.CreateLog(ex);
                throw;
            }
        }

        #region Invitation to self service
        public static void SendSelfServiceInvitation(int clientId, string name, string email, string phone)
        {
            // Builds ten '|'-separated fields: gateway address, port, the fixed values 0 and 1,
            // client id, name, email, phone, a flag printed as True or False for
            // SelfServiceInvitation == 2, and salesman id. Values are inserted as given, so a '|'
            // inside one of them adds a separator.
            string info = string.Format("{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}|{8}|{9}", Config.IPAddressGateway, Config.Port,
                0, 1, clientId,
                name, email, phone, Config.SelfServiceInvitation == 2, Config.SalesmanId);

            try
            {
                Logger.CreateLog("SendSelfServiceInvitation");

                using (NetAccess access = new NetAccess())
                {
                    try
                    {
                        access.OpenConnection();
                    }
                    catch (Exception ex)
                    {
                        Logger.CreateLog(ex);
                        throw;
                    }

                    access.WriteStringToNetwork("HELO");
                    access.WriteStringToNetwork(Config.GetAuthString());

                    access.WriteStringToNetwork("GetDeepLinkCommand");
                    access.WriteStringToNetwork(info);

                    // The server's single reply is read before Goodbye. Any reply other than done
                    // throws after the connection is closed, and the outer catch logs and rethrows
                    // it.
                    string result = access.ReadStringFromNetwork();

                    access.WriteStringToNetwork("Goodbye");
                    access.CloseConnection();

                    Logger.CreateLog("Got Excel file");

                    if (result != "done")
                    {
                        throw new Exception("Error sending invitation");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.CreateLog(ex);
                throw;
            }
        }
        #endregion

        /// <summary>
        /// The category is added to the collection before its fields are parsed. If a conversion
        /// throws, it stays registered with only the fields set up to that point. IsPriceCategory
        /// is true for any value above 0, such as 2, and false for 0 or a negative value.
        /// </summary>
        public static void CreateDiscountCategory(string[] currentRow)
        {
            try
            {
                DiscountCategory dc = new DiscountCategory();
                DiscountCategory.AddCategory(dc);
                dc.Id = Convert.ToInt32(currentRow[0], CultureInfo.InvariantCulture);
                dc.Name = currentRow[1];
                dc.ExtraFields = currentRow[2];
                dc.IsPriceCategory = Convert.ToInt32(currentRow[3], CultureInfo.InvariantCulture) > 0;
            }
            catch (Exception ex)
            {
                Logger.CreateLog(ex);
            }
        }

        /// <summary>
        /// Rows need at least two columns. The third, when present, is ExtraFields; otherwise
        /// ExtraFields is empty. The object is added before parsing, so a failed conversion leaves
        /// it in the collection with the ids parsed so far.
        /// </summary>
        public static void CreateClientOfferEx(string[] currentRow)
        {
            try
            {
                ClientOfferEx aux = new ClientOfferEx();
                ClientOfferEx.Add(aux);
                aux.OfferExId = Convert.ToInt32(currentRow[0], CultureInfo.InvariantCulture);
                aux.ClientId = Convert.ToInt32(currentRow[1], CultureInfo.InvariantCulture);

                if (currentRow.Length > 2)
                {
                    aux.ExtraFields = currentRow[2];
                }
                else
                {
                    aux.ExtraFields = string.Empty;
                }
            }
            catch (Exception ex)
            {
                Logger.CreateLog(ex);
            }
        }

        /// <summary>
        /// Expects four columns: offer id, product id, break quantity and price, all parsed with
        /// the invariant culture. A short or malformed row throws and is logged, and the already
        /// added object keeps only the fields parsed before the failure.
        /// </summary>
        public static void CreateProductOfferEx(string[] currentRow)
        {
            try
            {
                ProductOfferEx aux = new ProductOfferEx();
                ProductOfferEx.Add(aux);
                aux.OfferExId = Convert.ToInt32(currentRow[0], CultureInfo.InvariantCulture);
                aux.ProductId = Convert.ToInt32(currentRow[1], CultureInfo.InvariantCulture);
                aux.BreakQty = Convert.ToDouble(currentRow[2], CultureInfo.InvariantCulture);
                aux.Price = Convert.ToDouble(currentRow[3], CultureInfo.InvariantCulture);
            }
            catch (Exception ex)
            {
                Logger.CreateLog(ex);
            }
        }
    }
}
