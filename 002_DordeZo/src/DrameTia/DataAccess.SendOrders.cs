/*
 * Packages a salesperson's orders and related data into files, uploads them through NetAccess,
 * fetches server reports, and edits the key/value extra-property strings stored on records.
 * SendTheOrders drives the upload: it writes the order history and the order data, zips and sends
 * the orders, chooses the signature format from CommunicatorVersion, then sends signatures,
 * images, history and payments, and last deletes the local batches and orders. Every report method
 * uses the same exchange: open, "HELO", auth string, command name, command argument, receive one
 * file, "Goodbye", close. The UDF helpers parse with ExplodeExtraProperties, edit the pair list,
 * and rebuild the string with ImplodeExtraProperties.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace DrameTia
{
    public partial class DataAccess : DataAccessEx
    {
        /// <summary>
        /// Builds a table of new clients, or returns null when no client qualifies. Only clients
        /// whose ClientId is negative and also appears in clientIds get a row. CreditLimit,
        /// Latitude and Longitude are always written as 0.
        /// </summary>
        private static DataTable AddNewClients(List<int> clientIds)
        {
            DataTable table = new DataTable("AddedClients") { Locale = CultureInfo.InvariantCulture };
            table.Columns.Add("ClientId", typeof(int));
            table.Columns.Add("UniqueId", typeof(string));
            table.Columns.Add("Comment", typeof(string));
            table.Columns.Add("ContactName", typeof(string));
            table.Columns.Add("ContactPhone", typeof(string));
            table.Columns.Add("CreditLimit", typeof(double));
            table.Columns.Add("Latitude", typeof(double));
            table.Columns.Add("Longitude", typeof(double));
            table.Columns.Add("Name", typeof(string));
            table.Columns.Add("TaxRate", typeof(float));
            table.Columns.Add("Address1", typeof(string));
            table.Columns.Add("Address2", typeof(string));
            table.Columns.Add("city", typeof(string));
            table.Columns.Add("state", typeof(string));
            table.Columns.Add("zip", typeof(string));
            table.Columns.Add("ExtraFields", typeof(string));
            table.Columns.Add("NonVisibleExtraFields", typeof(string));

            foreach (Client client in Client.Clients)
            {
                // A client is skipped if its id is zero or positive, or if it is not listed, so a
                // negative id missing from clientIds gets no row.
                if (client.ClientId >= 0 || !clientIds.Contains(client.ClientId))
                    continue;

                DataRow row = table.NewRow();
                row["ClientId"] = client.ClientId;
                row["UniqueId"] = client.UniqueId;
                row["Comment"] = client.Comment;
                row["ContactName"] = client.ContactName;
                row["ContactPhone"] = client.ContactPhone;
                row["CreditLimit"] = 0;
                row["Latitude"] = 0;
                row["Longitude"] = 0;
                row["Name"] = client.ClientName;
                row["TaxRate"] = client.TaxRate;

                if (!string.IsNullOrEmpty(client.ShipToAddress))
                {
                    // Expects at least five '|'-separated parts, in the order address1, address2,
                    // city, state, zip, and ignores any extra parts. With fewer than five parts,
                    // the indexing throws IndexOutOfRangeException.
                    string[] addressParts = client.ShipToAddress.Split('|');
                    row["Address1"] = addressParts[0];
                    row["Address2"] = addressParts[1];
                    row["city"] = addressParts[2];
                    row["state"] = addressParts[3];
                    row["zip"] = addressParts[4];
                }
                else
                {
                    Logger.CreateLog("new client " + client.ClientName + " has ship address in null");
                    row["Address1"] = string.Empty;
                    row["Address2"] = string.Empty;
                    row["city"] = string.Empty;
                    row["state"] = string.Empty;
                    row["zip"] = string.Empty;
                }

                string extraFields = client.ExtraPropertiesAsString ?? string.Empty;
                // When this flag is set, the allowDiscount entry is removed from the client's
                // extra fields before they go into the row. Any malformed pairs are also dropped,
                // because the helper rebuilds the string from the parsed list.
                if (Config.NewClientCanHaveDiscount)
                    extraFields = RemoveSingleUDF("allowDiscount", extraFields);

                row["ExtraFields"] = extraFields;
                row["NonVisibleExtraFields"] = client.NonvisibleExtraPropertiesAsString ?? string.Empty;
                table.Rows.Add(row);
            }

            // Returning null instead of an empty table tells the caller there are no new clients
            // to send.
            if (table.Rows.Count > 0)
                return table;

            return null;
        }

        /// <summary>
        /// Uploads the given batches, or Batch.List when source is null. When ordersId is given,
        /// only orders whose OrderId text is in that list are included. Payments go out only if
        /// sendPayment is set and order totals came back. Local batches and orders are deleted only
        /// when deleteOrders is true. Any failure up to that point is logged, the current temporary
        /// file and zip are removed, and the exception is rethrown.
        /// </summary>
        public static void SendTheOrders(IEnumerable<Batch> source, List<string> ordersId = null, bool deleteOrders = true, bool sendPayment = false)
        {
            if (source == null)
                source = Batch.List;

            if (source == null || source.Count() == 0)
            {
                Logger.CreateLog("Sending order from an empty source, skipping it");
                return;
            }

            // DateTime.Now.Ticks gives each send its own file name in OrderPath, so two sends do
            // not reuse the same name.
            string dstFile = Path.Combine(Config.OrderPath, DateTime.Now.Ticks.ToString(CultureInfo.InvariantCulture));
            string zipFile = dstFile + ".zip";

            try
            {
                // The history file is produced before the orders are serialized. It is sent
                // further down, after images.
                string historyFile = GetOrderHistoryFile(source, ordersId);
                // The totals this returns are used again below as the input to
                // SendInvoicePayments.
                Dictionary<string, double> ordersTotals = SerializeOrdersToDataSet(source, dstFile, ordersId, Config.SessionId);
                ZipFile(dstFile, zipFile);
                NetAccess.SendTheOrders(zipFile);
                File.Delete(zipFile);

                // Asking the server for its version here lets the signature format below depend on
                // the communicator the orders were just sent to.
                NetAccess.GetCommunicatorVersion();

                bool includeSignatureUniqueId = false;
                if (!string.IsNullOrEmpty(CommunicatorVersion))
                {
                    // Only the part before the first dot is parsed. A non-numeric major part makes
                    // Convert.ToInt32 throw, and the outer catch handles it.
                    string[] versionParts = CommunicatorVersion.Split('.');
                    int major = Convert.ToInt32(versionParts[0]);
                    // The signature unique id is appended for major versions 14 to 19, and for 22
                    // and above. For example, "15.2" gives true, while "20.1", "21.0" and "13.9"
                    // give false.
                    includeSignatureUniqueId = (major > 13 && major < 20) || major > 21;
                }

                // dstFile and zipFile are reassigned here, so from this point the catch block
                // cleans up the signature files and not the order files.
                dstFile += ".signature";
                zipFile = dstFile + ".zip";

                bool hasSignatures = SerializeSignatures(source, dstFile, ordersId, includeSignatureUniqueId);
                if (hasSignatures)
                {
                    ZipFile(dstFile, zipFile);
                    NetAccess.SendTheSignatures(zipFile);
                    File.Delete(zipFile);
                }

                string imagesFile = SerializeOrderImages(source, ordersId);
                if (!string.IsNullOrEmpty(imagesFile) && File.Exists(imagesFile))
                {
                    NetAccess.SendOrdersImages(imagesFile);
                    File.Delete(imagesFile);
                }

                // A failed history upload is only logged, so the payments, device info and
                // deletion steps still run.
                if (!string.IsNullOrEmpty(historyFile) && File.Exists(historyFile))
                {
                    try
                    {
                        NetAccess.SendOrderHistory(historyFile);
                        File.Delete(historyFile);
                    }
                    catch (Exception ex)
                    {
                        Logger.CreateLog("SendingOrderHistory " + ex);
                    }
                }

                if (sendPayment && ordersTotals != null && ordersTotals.Count > 0)
                {
                    SendInvoicePayments(ordersTotals);
                    Logger.CreateLog("Payments Sent with order(s)");
                }

                SendSalesmanDeviceInfo();

                if (deleteOrders)
                {
                    RemoveOlderFiles();

                    // The orders are gathered by BatchId before any batch is deleted, so the list
                    // is fixed no matter what Batch.Delete does to the stored data.
                    List<Order> ordersToDelete = new List<Order>();
                    foreach (Batch batch in source)
                    {
                        foreach (Order order in Order.Orders.Where(x => x.BatchId == batch.Id))
                            ordersToDelete.Add(order);
                    }

                    // The loop runs over a copy made by ToList, so it still works if Delete
                    // changes the collection that source refers to, as when source is Batch.List.
                    foreach (Batch batch in source.ToList())
                        batch.Delete();

                    foreach (Order order in ordersToDelete)
                        order.ForceDelete();

                    // Client notes are sent and removed only in the deleting path, after the
                    // batches and orders are gone.
                    if (File.Exists(Config.ClientNotesStoreFile))
                    {
                        NetAccess.SendClientNotes(Config.ClientNotesStoreFile);
                        File.Delete(Config.ClientNotesStoreFile);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.CreateLog(ex);
                if (File.Exists(dstFile))
                    File.Delete(dstFile);
                if (File.Exists(zipFile))
                    File.Delete(zipFile);
                throw;
            }
        }

        /// <summary>
        /// Zips the images of the selected orders, together with a map file of
        /// "orderUniqueId,imageName" lines, into ordersImages.zip in the temp folder, and returns
        /// its path. It returns an empty string when there are no images, when the image store
        /// folder is missing, or when any exception is raised (after logging it).
        /// </summary>
        private static string SerializeOrderImages(IEnumerable<Batch> source, List<string> ordersId)
        {
            try
            {
                List<string> imageNames = new List<string>();
                List<Tuple<string, string>> imageMap = new List<Tuple<string, string>>();

                foreach (Batch batch in source)
                {
                    IList<Order> orders = batch.Orders();
                    if (ordersId != null)
                        orders = orders.Where(x => ordersId.Contains(x.OrderId.ToString())).ToList();

                    foreach (Order order in orders)
                    {
                        foreach (string image in order.ImageList)
                        {
                            imageMap.Add(new Tuple<string, string>(order.UniqueId, image));
                            imageNames.Add(image);
                        }
                    }
                }

                if (imageNames.Count == 0)
                    return string.Empty;

                // The zip sits directly in the temp folder, outside the OrdersImages folder that
                // gets zipped, so the archive never includes itself. Any zip and folder left from
                // an earlier run are removed first.
                string zipPath = Path.Combine(Path.GetTempPath(), "ordersImages.zip");
                if (File.Exists(zipPath))
                    File.Delete(zipPath);

                string tempFolder = Path.Combine(Path.GetTempPath(), "OrdersImages");
                if (Directory.Exists(tempFolder))
                    Directory.Delete(tempFolder, true);
                Directory.CreateDirectory(tempFolder);

                DirectoryInfo imagesDir = new DirectoryInfo(Config.OrderImageStorePath);
                if (!imagesDir.Exists)
                {
                    Logger.CreateLog(Config.OrderImageStorePath + " directory not found");
                    return string.Empty;
                }

                foreach (FileInfo file in imagesDir.GetFiles())
                {
                    // Only files whose names are listed by an order are copied. Each copy gets
                    // ".png" added to its name, while the map file keeps the name without it.
                    if (imageNames.Contains(file.Name))
                    {
                        string target = Path.Combine(tempFolder, file.Name + ".png");
                        file.CopyTo(target, false);
                    }
                }

                string mapFile = Path.Combine(tempFolder, "ordersImgMap");
                if (File.Exists(mapFile))
                    File.Delete(mapFile);

                using (StreamWriter writer = new StreamWriter(mapFile))
                {
                    foreach (Tuple<string, string> entry in imageMap)
                        writer.WriteLine(entry.Item1 + "," + entry.Item2);
                }

                ICSharpCode.SharpZipLib.Zip.FastZip fastZip = new ICSharpCode.SharpZipLib.Zip.FastZip();
                // recurse is true and the file filter is null, so the whole staging folder, map
                // file included, goes into the archive.
                fastZip.CreateZip(zipPath, tempFolder, true, null);
                return zipPath;
            }
            catch (Exception ex)
            {
                Logger.CreateLog(ex);
                return string.Empty;
            }
        }

        /// <summary>
        /// Copies every file in PaymentImagesPath, with no filter and no renaming, into a fresh
        /// temp folder, and zips it to paymentImages.zip. It returns the zip path, or an empty
        /// string if the folder is missing or any step throws.
        /// </summary>
        private static string SerializePaymentImages()
        {
            try
            {
                string zipPath = Path.Combine(Path.GetTempPath(), "paymentImages.zip");
                if (File.Exists(zipPath))
                    File.Delete(zipPath);

                string tempFolder = Path.Combine(Path.GetTempPath(), "PaymentImages");
                if (Directory.Exists(tempFolder))
                    Directory.Delete(tempFolder, true);
                Directory.CreateDirectory(tempFolder);

                DirectoryInfo imagesDir = new DirectoryInfo(Config.PaymentImagesPath);
                if (!imagesDir.Exists)
                {
                    Logger.CreateLog(Config.PaymentImagesPath + " directory not found");
                    return string.Empty;
                }

                foreach (FileInfo file in imagesDir.GetFiles())
                {
                    string target = Path.Combine(tempFolder, file.Name);
                    file.CopyTo(target, false);
                }

                ICSharpCode.SharpZipLib.Zip.FastZip fastZip = new ICSharpCode.SharpZipLib.Zip.FastZip();
                fastZip.CreateZip(zipPath, tempFolder, true, null);
                return zipPath;
            }
            catch (Exception ex)
            {
                Logger.CreateLog(ex);
                return string.Empty;
            }
        }

        /// <summary>
        /// Writes one "orderUniqueId|signature" line for each selected order that has a signature,
        /// and adds "|SignatureUniqueId" when includeUniqueId is set and that id is not empty. The
        /// work holds the shared file lock, so other locked file operations cannot run during it.
        /// </summary>
        private static bool SerializeSignatures(IEnumerable<Batch> source, string dstFile, List<string> ordersId, bool includeUniqueId)
        {
            lock (FileOperationsLocker.lockFilesObject)
            {
                bool hasSignatures = false;

                // StreamWriter creates or truncates dstFile even if no line is written. The empty
                // file is removed below when no order had a signature.
                using (StreamWriter writer = new StreamWriter(dstFile))
                {
                    foreach (Batch batch in source)
                    {
                        IList<Order> orders = batch.Orders();
                        if (ordersId != null)
                            orders = orders.Where(x => ordersId.Contains(x.OrderId.ToString())).ToList();

                        foreach (Order order in orders)
                        {
                            string signature = order.SerializeSignatureAsString();
                            if (string.IsNullOrEmpty(signature))
                                continue;

                            hasSignatures = true;
                            string line = string.Format("{0}|{1}", order.UniqueId, signature);
                            if (includeUniqueId && !string.IsNullOrEmpty(order.SignatureUniqueId))
                                line = line + "|" + order.SignatureUniqueId;

                            writer.WriteLine(line);
                        }
                    }
                }

                if (!hasSignatures)
                    File.Delete(dstFile);

                return hasSignatures;
            }
        }

        /// <summary>
        /// FastZip compresses a folder, so the single file is first copied into a scratch folder
        /// under DataPath. That folder is named after the file without its extension, zipped, and
        /// then deleted. For example, a file named "123" is copied to DataPath/123/123, and
        /// "123.signature" is copied to DataPath/123/123.signature.
        /// </summary>
        public static void ZipFile(string fileToZip, string targetFile)
        {
            if (!File.Exists(fileToZip))
                throw new FileNotFoundException("The specified file " + fileToZip + " could not be found. Zipping aborderd");

            string tempFolder = Path.Combine(Config.DataPath, Path.GetFileNameWithoutExtension(fileToZip));
            Directory.CreateDirectory(tempFolder);

            string copiedFile = Path.Combine(tempFolder, Path.GetFileName(fileToZip));
            // File.Copy does not overwrite. If a file of that name is still in the scratch folder,
            // it throws and the method leaves without zipping.
            File.Copy(fileToZip, copiedFile);

            ICSharpCode.SharpZipLib.Zip.FastZip fastZip = new ICSharpCode.SharpZipLib.Zip.FastZip();
            fastZip.CreateZip(targetFile, tempFolder, true, null);

            Directory.Delete(tempFolder, true);
        }

        /// <summary>
        /// Extracts an archive to one target file while holding the shared file lock. Each entry is
        /// written to the same targetFile, and File.Create truncates it every time, so only the
        /// last entry's data is kept. Errors are logged and not rethrown, so the caller gets no
        /// signal that it failed.
        /// </summary>
        public static void UnzipFile(string sourceFile, string targetFile)
        {
            lock (FileOperationsLocker.lockFilesObject)
            {
                try
                {
                    using (FileStream input = File.OpenRead(sourceFile))
                    using (ICSharpCode.SharpZipLib.Zip.ZipInputStream zipStream = new ICSharpCode.SharpZipLib.Zip.ZipInputStream(input))
                    {
                        while (zipStream.GetNextEntry() != null)
                        {
                            using (FileStream output = File.Create(targetFile))
                            {
                                byte[] buffer = new byte[10240];
                                int read;
                                while ((read = zipStream.Read(buffer, 0, buffer.Length)) > 0)
                                    output.Write(buffer, 0, read);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.CreateLog(ex);
                }
            }
        }

        /// <summary>
        /// Spreads each payment component over the orders listed in payment_.OrderId
        /// (comma-separated unique ids), in that order, giving each order no more than its
        /// remaining total. When ordersTotals is passed in, it is decremented in place, so the
        /// caller sees the balances after the split. A null payment gives an empty list.
        /// </summary>
        public static List<PaymentSplit> SplitPayment(InvoicePayment payment_, Dictionary<string, double> ordersTotals = null)
        {
            List<PaymentSplit> splits = new List<PaymentSplit>();
            if (payment_ == null)
                return splits;

            if (ordersTotals == null)
            {
                ordersTotals = new Dictionary<string, double>();
                // Ids with no matching order are left out of the totals and get no split. An id
                // listed twice makes Dictionary.Add throw ArgumentException.
                foreach (string orderUniqueId in payment_.OrderId.Split(','))
                {
                    Order order = Order.Orders.FirstOrDefault(x => x.UniqueId == orderUniqueId);
                    if (order != null)
                        ordersTotals.Add(order.UniqueId, order.OrderTotalCost());
                }
            }

            // The components are copied, so reducing Amount below does not change the payment's
            // own components.
            List<PaymentComponent> components = new List<PaymentComponent>();
            foreach (PaymentComponent component in payment_.Components)
            {
                components.Add(new PaymentComponent
                {
                    Amount = component.Amount,
                    Comments = component.Comments,
                    PaymentMethod = component.PaymentMethod,
                    Ref = component.Ref,
                    ExtraFields = component.ExtraFields
                });
            }

            foreach (PaymentComponent component in components)
            {
                double previousAmount = component.Amount;
                while (component.Amount > 0)
                {
                    foreach (string uniqueId in payment_.OrderId.Split(','))
                    {
                        // Orders that are already fully paid, or that have no total, are passed
                        // over. This is how one order can receive parts of several components.
                        if (!ordersTotals.ContainsKey(uniqueId) || ordersTotals[uniqueId] <= 0)
                            continue;

                        double applied = component.Amount;
                        if (component.Amount > ordersTotals[uniqueId])
                        {
                            applied = ordersTotals[uniqueId];
                            component.Amount -= applied;
                        }
                        else
                            component.Amount = 0;

                        ordersTotals[uniqueId] -= applied;

                        PaymentSplit split = new PaymentSplit();
                        split.UniqueId = uniqueId;
                        split.Amount = applied;
                        split.PaymentMethod = component.PaymentMethod;
                        split.Ref = component.Ref;
                        split.Comments = component.Comments;
                        split.ExtraFields = component.ExtraFields;
                        splits.Add(split);

                        // Example: orders A=60 and B=50, with components cash 100 then check 30.
                        // Cash gives A 60 and B 40, leaving B at 10. Check skips A, gives B 10,
                        // and has 20 left over.
                        if (component.Amount == 0)
                            break;
                    }

                    // If a full pass over the orders applied nothing (every balance is 0), the
                    // leftover is logged and not split. In the example, the check's remaining 20
                    // ends here, and this also stops the loop from running forever.
                    if (previousAmount == component.Amount)
                    {
                        Logger.CreateLog("component.Amout did nt change, what happenned?");
                        break;
                    }
                    previousAmount = component.Amount;
                }
            }

            return splits;
        }

        /// <summary>
        /// Writes each par level as product id, the U+0014 control character, then quantity, one
        /// per line, to a temp file, and sends it while holding the shared file lock. The in-memory
        /// list and ParLevelFile are cleared only after a successful send. On failure the temp file
        /// is removed, the list is kept, and the exception is rethrown.
        /// </summary>
        public static void SendParLevel()
        {
            lock (FileOperationsLocker.lockFilesObject)
            {
                if (ParLevel.List.Count == 0)
                {
                    Logger.CreateLog("Np par level to send");
                    return;
                }

                string tempFile = Path.GetTempFileName();
                try
                {
                    using (StreamWriter writer = new StreamWriter(tempFile))
                    {
                        foreach (ParLevel parLevel in ParLevel.List)
                        {
                            writer.Write(parLevel.Product.ProductId);
                            writer.Write('\u0014');
                            writer.Write(parLevel.Qty);
                            writer.WriteLine();
                        }
                    }

                    NetAccess.SendTheParLevel(tempFile);
                    ParLevel.List.Clear();

                    if (File.Exists(Config.ParLevelFile))
                        File.Delete(Config.ParLevelFile);

                    File.Delete(tempFile);
                }
                catch (Exception ex)
                {
                    Logger.CreateLog(ex);
                    if (File.Exists(tempFile))
                        File.Delete(tempFile);
                    throw;
                }
            }
        }

        /// <summary>
        /// Runs the server report exchange and returns the path of the temp file holding the
        /// result. The caller owns that file. Any error is logged and rethrown as a plain Exception
        /// whose message is the full text of the original, so the original exception type is lost.
        /// </summary>
        public static string GetSalesReport(string command)
        {
            try
            {
                Logger.CreateLog("Running report");
                using (NetAccess access = new NetAccess())
                {
                    string reportFile = Path.GetTempFileName();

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

                    string commandName = "DailySalesReportCommand";
                    // The command name depends on CheckCommunicatorVersion and on whatever
                    // CommunicatorVersion holds at this point, which may be empty if no version
                    // has been fetched yet.
                    if (CheckCommunicatorVersion(CommunicatorVersion, "28.3"))
                        commandName = "SalesReportCommand";

                    access.WriteStringToNetwork(commandName);
                    access.WriteStringToNetwork(command);
                    access.ReceiveFile(reportFile);
                    access.WriteStringToNetwork("Goodbye");
                    access.CloseConnection();
                    return reportFile;
                }
            }
            catch (Exception ex)
            {
                Logger.CreateLog(ex);
                throw new Exception(ex.ToString());
            }
        }

        /// <summary>
        /// Downloads on-PO inventory into a fixed file named POInventories under CodeBase, which is
        /// first reset to an empty file.
        /// </summary>
        public static string GetOnPOInventory()
        {
            try
            {
                using (NetAccess access = new NetAccess())
                {
                    string inventoryFile = Path.Combine(Config.CodeBase, "POInventories");
                    if (File.Exists(inventoryFile))
                        File.Delete(inventoryFile);
                    File.Create(inventoryFile).Dispose();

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
                    access.WriteStringToNetwork("OnPOInventoryCommand");
                    // received is true when ReceiveFile returns 0.
                    bool received = access.ReceiveFile(inventoryFile) == 0;
                    access.WriteStringToNetwork("Goodbye");
                    access.CloseConnection();

                    // The file path is returned only when ReceiveFile returned a nonzero value. A
                    // result of 0 gives an empty string.
                    if (!received)
                        return inventoryFile;

                    return string.Empty;
                }
            }
            catch (Exception ex)
            {
                Logger.CreateLog(ex);
                throw new Exception(ex.ToString());
            }
        }

        /// <summary>
        /// Follows the same report exchange as GetSalesReport, with a fixed command name and no
        /// version check.
        /// </summary>
        public static string GetPaymentsReport(string command)
        {
            try
            {
                Logger.CreateLog("Running report");
                using (NetAccess access = new NetAccess())
                {
                    string reportFile = Path.GetTempFileName();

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
                    access.WriteStringToNetwork("ReceivedPaymentsReportCommand");
                    access.WriteStringToNetwork(command);
                    access.ReceiveFile(reportFile);
                    access.WriteStringToNetwork("Goodbye");
                    access.CloseConnection();
                    return reportFile;
                }
            }
            catch (Exception ex)
            {
                Logger.CreateLog(ex);
                throw new Exception(ex.ToString());
            }
        }

        public static string GetCommissionReport(string command)
        {
            try
            {
                Logger.CreateLog("Running report");
                using (NetAccess access = new NetAccess())
                {
                    string reportFile = Path.GetTempFileName();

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

                    string commandName = "CommissionReportCommand";
                    if (CheckCommunicatorVersion(CommunicatorVersion, "30.0.0.0"))
                        commandName = "SalesmanCommByCustReportCommand";

                    access.WriteStringToNetwork(commandName);
                    access.WriteStringToNetwork(command);
                    access.ReceiveFile(reportFile);
                    access.WriteStringToNetwork("Goodbye");
                    access.CloseConnection();
                    return reportFile;
                }
            }
            catch (Exception ex)
            {
                Logger.CreateLog(ex);
                throw new Exception(ex.ToString());
            }
        }

        public static string GetSalesmenCommReport(string command)
        {
            try
            {
                Logger.CreateLog("Running report");
                using (NetAccess access = new NetAccess())
                {
                    string reportFile = Path.GetTempFileName();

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

                    string commandName = "SalesmenCommReportCommand";
                    if (CheckCommunicatorVersion(CommunicatorVersion, "30.0.0.0"))
                        commandName = "SalesmanCommByCustReportCommand";

                    access.WriteStringToNetwork(commandName);
                    access.WriteStringToNetwork(command);
                    access.ReceiveFile(reportFile);
                    access.WriteStringToNetwork("Goodbye");
                    access.CloseConnection();
                    return reportFile;
                }
            }
            catch (Exception ex)
            {
                Logger.CreateLog(ex);
                throw new Exception(ex.ToString());
            }
        }

        /// <summary>
        /// Same report exchange as GetSalesReport, with a fixed command name.
        /// </summary>
        public static string GetQtyProdSalesReport(string command)
        {
            try
            {
                Logger.CreateLog("Running report");
                using (NetAccess access = new NetAccess())
                {
                    string reportFile = Path.GetTempFileName();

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
                    access.WriteStringToNetwork("QtyProdSalesReportCommand");
                    access.WriteStringToNetwork(command);
                    access.ReceiveFile(reportFile);
                    access.WriteStringToNetwork("Goodbye");
                    access.CloseConnection();
                    return reportFile;
                }
            }
            catch (Exception ex)
            {
                Logger.CreateLog(ex);
                throw new Exception(ex.ToString());
            }
        }

        /// <summary>
        /// Same report exchange as GetSalesReport, with a fixed command name.
        /// </summary>
        public static string GetSalesProdCatReport(string command)
        {
            try
            {
                Logger.CreateLog("Running report");
                using (NetAccess access = new NetAccess())
                {
                    string reportFile = Path.GetTempFileName();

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
                    access.WriteStringToNetwork("SalesByProdCatReportCommand");
                    access.WriteStringToNetwork(command);
                    access.ReceiveFile(reportFile);
                    access.WriteStringToNetwork("Goodbye");
                    access.CloseConnection();
                    return reportFile;
                }
            }
            catch (Exception ex)
            {
                Logger.CreateLog(ex);
                throw new Exception(ex.ToString());
            }
        }

        /// <summary>
        /// Same report exchange as GetSalesReport, with a fixed command name.
        /// </summary>
        public static string GetSalesReportWithDetails(string command)
        {
            try
            {
                Logger.CreateLog("Running report");
                using (NetAccess access = new NetAccess())
                {
                    string reportFile = Path.GetTempFileName();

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
                    access.WriteStringToNetwork("SalesReportWithDetailsCommand");
                    access.WriteStringToNetwork(command);
                    access.ReceiveFile(reportFile);
                    access.WriteStringToNetwork("Goodbye");
                    access.CloseConnection();
                    return reportFile;
                }
            }
            catch (Exception ex)
            {
                Logger.CreateLog(ex);
                throw new Exception(ex.ToString());
            }
        }

        /// <summary>
        /// Same report exchange as GetSalesReport, with a fixed command name.
        /// </summary>
        public static string GetTransmissionReport(string command)
        {
            try
            {
                Logger.CreateLog("Running report");
                using (NetAccess access = new NetAccess())
                {
                    string reportFile = Path.GetTempFileName();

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
                    access.WriteStringToNetwork("TransmissionReportCommand");
                    access.WriteStringToNetwork(command);
                    access.ReceiveFile(reportFile);
                    access.WriteStringToNetwork("Goodbye");
                    access.CloseConnection();
                    return reportFile;
                }
            }
            catch (Exception ex)
            {
                Logger.CreateLog(ex);
                throw new Exception(ex.ToString());
            }
        }

        /// <summary>
        /// Same report exchange as GetSalesReport, with a fixed command name.
        /// </summary>
        public static string GetLoadOrderReport(string command)
        {
            try
            {
                Logger.CreateLog("Running report");
                using (NetAccess access = new NetAccess())
                {
                    string reportFile = Path.GetTempFileName();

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
                    access.WriteStringToNetwork("LoadOrderReportCommand");
                    access.WriteStringToNetwork(command);
                    access.ReceiveFile(reportFile);
                    access.WriteStringToNetwork("Goodbye");
                    access.CloseConnection();
                    return reportFile;
                }
            }
            catch (Exception ex)
            {
                Logger.CreateLog(ex);
                throw new Exception(ex.ToString());
            }
        }

        /// <summary>
        /// Sets one key in an extra-property string: it replaces the value of the first pair whose
        /// key matches exactly (case-sensitive), or appends a new pair. A null value is stored as
        /// empty. Example: pairs (a,1),(b,2) with ("b","5") give "a=1|b=5", and with ("c",null)
        /// give "a=1|b=2|c=".
        /// </summary>
        public static string SyncSingleUDF(string udfName, string udfValue, string current)
        {
            List<KeyValuePairWritable<string, string>> properties = ExplodeExtraProperties(current);
            KeyValuePairWritable<string, string> property = properties.FirstOrDefault(x => x.Key == udfName);

            if (property == null)
            {
                property = new KeyValuePairWritable<string, string>(udfName, udfValue ?? string.Empty);
                properties.Add(property);
            }
            else
                property.Value = udfValue ?? string.Empty;

            return ImplodeExtraProperties(properties);
        }

        /// <summary>
        /// Removes only the first pair whose key matches exactly. A string without that key comes
        /// back rebuilt, not unchanged, so malformed parts are lost.
        /// </summary>
        public static string RemoveSingleUDF(string udfName, string current)
        {
            List<KeyValuePairWritable<string, string>> properties = ExplodeExtraProperties(current);
            KeyValuePairWritable<string, string> property = properties.FirstOrDefault(x => x.Key == udfName);

            if (property != null)
                properties.Remove(property);

            return ImplodeExtraProperties(properties);
        }

        /// <summary>
        /// Unlike the set and remove helpers, this lookup ignores case through ToUpperInvariant. It
        /// returns the first match's value, or an empty string when the key is missing.
        /// </summary>
        public static string GetSingleUDF(string udfName, string current)
        {
            List<KeyValuePairWritable<string, string>> properties = ExplodeExtraProperties(current);
            KeyValuePairWritable<string, string> property = properties.FirstOrDefault(x => x.Key.ToUpperInvariant() == udfName.ToUpperInvariant());

            if (property == null)
                return string.Empty;

            return property.Value;
        }

        /// <summary>
        /// Parses the string into key/value pairs and keeps their order. Null or empty input gives
        /// an empty list. Any part that does not split into exactly two pieces is logged and
        /// skipped, such as an empty part from a trailing separator or a value that contains the
        /// pair separator.
        /// </summary>
        public static List<KeyValuePairWritable<string, string>> ExplodeExtraProperties(string ExtraFields)
        {
            List<KeyValuePairWritable<string, string>> properties = new List<KeyValuePairWritable<string, string>>();
            if (string.IsNullOrEmpty(ExtraFields))
                return properties;

            foreach (string part in ExtraFields.Split(ExtraPropertiesSeparator))
            {
                string[] keyValue = part.Split(ExtraPropertySeparator);
                if (keyValue.Length != 2)
                {
                    Logger.CreateLog("Found a miss formed UDF string, " + ExtraFields);
                    continue;
                }

                properties.Add(new KeyValuePairWritable<string, string>(keyValue[0], keyValue[1]));
            }

            return properties;
        }

        /// <summary>
        /// Joins the pairs as key=value with "|" between them. No escaping is done, so a key or
        /// value that contains these characters will not parse back as one pair. An empty list
        /// gives an empty string.
        /// </summary>
        public static string ImplodeExtraProperties(List<KeyValuePairWritable<string, string>> properties)
        {
            StringBuilder builder = new StringBuilder();
            foreach (KeyValuePairWritable<string, string> property in properties)
            {
                if (builder.Length > 0)
                    builder.Append("|");
                builder.Append(property.Key);
                builder.Append("=");
                builder.Append(property.Value);
            }
            return builder.ToString();
        }
    }
}
