/*
 * Downloads data from a server and loads it into the app's in-memory lists: the salesman list,
 * pending load orders with their details, and delivery data (clients, batches, route orders, route
 * entries and order details). Each exchange follows the same pattern. It opens a NetAccess
 * connection, writes "HELO" and the auth string, writes a command and its parameters, then
 * receives a temp file or reads an ack, and ends with "Goodbye". GetPendingLoadOrders first clears
 * earlier pending loads through DeletePengingLoads, then parses the loads file with
 * LoadPendingLoads and the deliveries file with LoadPendingDeliveries. AcceptLoadOrders reports
 * accepted orders back, and which messages it exchanges depends on CheckCommunicatorVersion
 * applied to CommunicatorVersion. The remaining methods send daily par levels, reload par level
 * history from a local file and fetch config settings.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.IO;
using System.IO.Compression;
using System.Diagnostics;
using System.Xml;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Globalization;

namespace DrameTia
{
    public partial class DataAccess : DataAccessEx
    {
        /// <summary>
        /// Downloads the salesman list into a temp file and rebuilds the salesman list from it.
        /// Every exception, including a failed connection, is caught and logged by the outer catch,
        /// so callers never see one. After such a failure, execution still reaches the total-time
        /// log.
        /// </summary>
        public static void GetSalesmanList ()
        {
            StringBuilder errors = new StringBuilder ();

            DateTime before = DateTime.Now;

            try {
                Logger.CreateLog ("downloading salesman list");

                using (NetAccess netAccess = new NetAccess ()) {
                    bool shouldDelete = false;

                    // A connection failure is logged here and rethrown, so the outer catch logs it
                    // a second time and skips the rest of the exchange.
                    try {
                        netAccess.OpenConnection ();
                    } catch (Exception e) {
                        Logger.CreateLog (e);
                        errors.Append (string.Format ("Error connecting to the server {0} : {1}", Config.ConnectionAddress, Config.Port));
                        throw;
                    }
                    // write hello and authentication string
                    netAccess.WriteStringToNetwork ("HELO");
                    netAccess.WriteStringToNetwork (Config.GetAuthString ());

                    // send command to get the salesman list
                    netAccess.WriteStringToNetwork ("GetSalesmenListCommand");

                    // in tmp path save the salesmanList
                    string salesmansPath = Path.GetTempFileName ();
                    // A ReceiveFile result of 0 is treated as "no file received"; any other value
                    // is taken as success.
                    shouldDelete = netAccess.ReceiveFile (salesmansPath) == 0;

                    if (shouldDelete) {
                        if (errors.Length > 0)
                            errors.Append (Environment.NewLine);
                        errors.Append ("No salesman list file received");
                    }

                    Logger.CreateLog ("got salesman");

                    // The session is closed before parsing, so the connection is not held open
                    // while LoadSalesman runs.
                    netAccess.WriteStringToNetwork ("Goodbye");
                    netAccess.CloseConnection ();

                    // When no file arrived, the existing salesman list is left untouched, because
                    // Salesman.Clear only runs inside LoadSalesman. Returning here skips the
                    // total-time log.
                    if (shouldDelete) {
                        Logger.CreateLog ("error downloading salesman ");
                        return;
                    } else {
                        // The temp file is deleted only after LoadSalesman returns. If parsing
                        // throws, the outer catch logs it and the file stays on disk.
                        LoadSalesman (salesmansPath);
                        File.Delete (salesmansPath);
                    }
                }
            } catch (Exception ex) {
                Logger.CreateLog (ex);
            }

            TimeSpan totalTime = DateTime.Now.Subtract(before);

            Logger.CreateLog("Total time downloading salesman: " + totalTime.TotalSeconds.ToString());
        }

        /// <summary>
        /// Clears the salesman list and refills it from a comma-separated file, so the file
        /// replaces the list rather than merging with it. Each row holds id, a quoted name, and
        /// optionally original id, email, password and login name, in that order. For example, the
        /// row 7,"Ann",A7 gives Id 7, Name Ann, OriginalId A7 and IsActive true. The split is a
        /// plain comma split, so a comma inside the name shifts every later field. A name shorter
        /// than two characters makes Substring throw, and the exception propagates to the caller.
        /// </summary>
        static void LoadSalesman(string salesmansFile)
        {
            Salesman.Clear();
            using(StreamReader reader = new StreamReader(salesmansFile))
            {
                // The first line is read and discarded as a header before the loop starts.
                string line = reader.ReadLine();

                while((line = reader.ReadLine()) != null) {
                    string[] parts = line.Split (',');
                    int intsalesmanId = Convert.ToInt32(parts[0], CultureInfo.InvariantCulture);
                    string name = parts[1];
                    Salesman newSalesman = new Salesman ();
                    newSalesman.Id = intsalesmanId;
                    // Removes the first and last character of the field, which are the quotes
                    // around the name.
                    newSalesman.Name = name.Substring(1, name.Length - 2);
                    newSalesman.IsActive = true;
                    if(parts.Length>2)
                        newSalesman.OriginalId = parts[2];

                    if(parts.Length>3)
                        newSalesman.Email = parts[3];

                    if (parts.Length > 4)
                        newSalesman.Password = parts[4];

                    if (parts.Length > 5)
                        newSalesman.Loginname = parts[5];

                    Salesman.AddSalesman(newSalesman);
                }
            }
        }

        /// <summary>
        /// Removes the orders left from the previous download and their delivery-only clients,
        /// route entries and batches. The first pass collects the batches and clients still
        /// referenced by delivery orders that are not pending loads; these are kept. The second
        /// pass force-deletes every pending load or pending delivery order. A client is removed
        /// only if it is flagged FromDelivery and is not in the kept set.
        /// </summary>
        public static void DeletePengingLoads()
        {
            var deliveryOrders = Order.Orders.Where(x => x.IsDelivery && !x.PendingLoad).ToList();

            List<Batch> batchs = new List<Batch>();
            List<Client> clients = new List<Client>();
            foreach (var item in deliveryOrders)
            {
                //Otro batch
                if (batchs.FirstOrDefault(x => x.Id == item.BatchId) == null)
                {
                    var batch = Batch.List.FirstOrDefault(x => x.Id == item.BatchId);
                    if (batch != null)
                        batchs.Add(batch);

                    // The batch's own client is kept too when it differs from the order's client,
                    // so a client reached only through a batch is not removed later.
                    if (batch != null && batch.Client.ClientId != item.Client.ClientId)
                        if (clients.FirstOrDefault(x => x.ClientId == batch.Client.ClientId) == null)
                            clients.Add(batch.Client);
                }

                // The order's own client is kept regardless of whether its batch was found.
                if (clients.FirstOrDefault(x => x.ClientId == item.Client.ClientId) == null)
                    clients.Add(item.Client);
            }

            // Load orders and deliveries marked PendingLoad are all selected for deletion. Quotes
            // from LoadPendingDeliveries have PendingLoad false, so they are not selected.
            List<Order> reloadOrders = Order.Orders.Where(x => (x.OrderType == OrderType.Load || x.IsDelivery) && x.PendingLoad).ToList();
            List<Batch> reloadBatchs = new List<Batch>();

            // The loop walks reloadOrders, a list built by ToList, rather than Order.Orders
            // itself.
            for (int i = 0; i < reloadOrders.Count(); i++)
            {
                var order = reloadOrders[i];

                if (order.IsDelivery)
                {
                    // A batch shared with a kept order is neither queued for deletion nor used to
                    // remove its client.
                    if (batchs.All(x => x.Id != order.BatchId))
                    {
                        var batch = Batch.List.FirstOrDefault(x => x.Id == order.BatchId);
                        if (batch != null)
                        {
                            if (clients.All(x => x.ClientId != batch.Client.ClientId))
                            {
                                var client = Client.Clients.FirstOrDefault(x => x.ClientId == batch.Client.ClientId && x.FromDelivery);
                                if (client != null)
                                {
                                    Client.Remove(client);
                                }
                            }
                            // The batch is only queued here; it is deleted after every order has
                            // been removed.
                            reloadBatchs.Add(batch);
                        }
                    }

                    if (clients.All(x => x.ClientId != order.Client.ClientId))
                    {
                        var client = Client.Clients.FirstOrDefault(x => x.ClientId == order.Client.ClientId && x.FromDelivery);
                        if (client != null)
                        {
                            Client.Remove(client);
                        }
                    }

                    // Route entries that point at this order are removed from RouteEx.Routes, so
                    // none is left referring to a deleted order.
                    var route = RouteEx.Routes.FirstOrDefault(x => x.Order != null && x.Order.OrderId == order.OrderId);
                    if (route != null)
                        RouteEx.Routes.Remove(route);
                }

                // This runs for every selected order, including plain load orders that skip the
                // delivery cleanup above.
                order.ForceDelete();
            }

            for (int i = 0; i < reloadBatchs.Count; i++)
                reloadBatchs[i].Delete();

            // The file removed here is the client copy that LoadPendingDeliveries writes from its
            // NEWCLIENTS section.
            if (File.Exists(Config.TmpDeliveryClientsFile))
                File.Delete(Config.TmpDeliveryClientsFile);
        }


        /// <summary>
        /// Downloads pending load orders and, when Config.Delivery is set, delivery data for the
        /// given date. It returns true only when route orders were loaded and all of them are
        /// quotes, and false on any exception. With GetAll the load request gets a trailing "|1".
        /// For salesman 12, the parameter is "12|&lt;date&gt;|1" with GetAll and "12|&lt;date&gt;"
        /// without it.
        /// </summary>
        public static bool GetPendingLoadOrders(DateTime date, bool GetAll = false)
        {
            bool hasquote = false;

            // Earlier pending loads are removed before connecting, so they are gone even if the
            // download then fails.
            DeletePengingLoads();

            StringBuilder errors = new StringBuilder ();

            DateTime before = DateTime.Now;

            try {
                // Called before the CheckCommunicatorVersion calls below, which read
                // CommunicatorVersion.
                NetAccess.GetCommunicatorVersion();
                Logger.CreateLog ("downloading salesman list");

                using (NetAccess netAccess = new NetAccess ()) {
                    bool shouldDelete = false;

                    try {
                        netAccess.OpenConnection ();
                    } catch (Exception e) {
                        Logger.CreateLog (e);
                        errors.Append (string.Format ("Error connecting to the server {0} : {1}", Config.ConnectionAddress, Config.Port));
                        throw;
                    }
                    // write hello and authentication string
                    netAccess.WriteStringToNetwork ("HELO");
                    netAccess.WriteStringToNetwork (Config.GetAuthString ());

                    // send command to get the load orders
                    netAccess.WriteStringToNetwork ("GetLoadOrdersCommand");
                    if (GetAll)
                        netAccess.WriteStringToNetwork(Config.SalesmanId.ToString(CultureInfo.InvariantCulture) + "|" + date.ToString(CultureInfo.InvariantCulture)+ "|1");
                    else
                        netAccess.WriteStringToNetwork(Config.SalesmanId.ToString(CultureInfo.InvariantCulture)+  "|" + date.ToString(CultureInfo.InvariantCulture));

                    // in tmp path save the loads
                    string loadsPath = Path.GetTempFileName ();
                    // in tmp path save the deliveries
                    string deliveriesPath = Path.GetTempFileName();

                    // The loads file arrives before the deliveries request is written, all on the
                    // same connection.
                    shouldDelete = netAccess.ReceiveFile (loadsPath) == 0;

                    if (shouldDelete) {
                        if (errors.Length > 0)
                            errors.Append (Environment.NewLine);
                        errors.Append ("No load orders file received");
                    }

                    Logger.CreateLog ("got load orders");

                    // Loads are parsed and saved before the deliveries request is sent.
                    // LoadPendingDeliveries can then see these orders when it links related
                    // details across Order.Orders.
                    if (!shouldDelete)
                    {
                        LoadPendingLoads(loadsPath);
                        File.Delete(loadsPath);
                    }
                    if (Config.Delivery) {
                        string pars = Config.SalesmanId.ToString(CultureInfo.InvariantCulture) + "," + date.ToString(CultureInfo.InvariantCulture)+ ",no";
                        if (CheckCommunicatorVersion(CommunicatorVersion, "25.0.0.0"))
                            pars += ",no";

                        string command = "RouteInformation";

                        // When this flag is set, both the command and the parameters are replaced,
                        // and the version-dependent suffix above is dropped. The parameters are
                        // "12,<date>,no,1" with GetAll and "12,<date>" without it.
                        if (Config.NewSyncLoadOnDemand)
                        {
                            if(GetAll)
                                pars = Config.SalesmanId.ToString(CultureInfo.InvariantCulture) + "," + date.ToString(CultureInfo.InvariantCulture) + ",no" + ",1";
                            else
                                pars = Config.SalesmanId.ToString(CultureInfo.InvariantCulture) + "," + date.ToString(CultureInfo.InvariantCulture);

                            command = "GetDeliveriesInSalesmanSiteCommand";
                        }
                        
                        netAccess.WriteStringToNetwork (command);
                        netAccess.WriteStringToNetwork (pars);

                        // Even when no deliveries file arrives, LoadPendingDeliveries still runs
                        // on the temp file.
                        shouldDelete = netAccess.ReceiveFile (deliveriesPath) == 0;

                        if (shouldDelete) {
                            if (errors.Length > 0)
                                errors.Append (Environment.NewLine);
                            errors.Append ("No deliveries file received");
                        }

                        Logger.CreateLog ("got delivery Orders");
                    }

                    // This runs when Config.Delivery is off as well. The temp file is then the
                    // empty one from GetTempFileName, so no rows are read, but the temp clients
                    // file is still recreated, RouteEx is saved and related details are relinked.
                    hasquote = LoadPendingDeliveries (deliveriesPath);
                    File.Delete (deliveriesPath);

                    netAccess.WriteStringToNetwork ("Goodbye");
                    netAccess.CloseConnection ();

                    // The collected errors are logged only here, on the path where no exception
                    // occurred.
                    if (errors.Length > 0)
                        Logger.CreateLog (errors.ToString ());
                }
            } catch (Exception ex) {
                Logger.CreateLog (ex);
                // Any failure, including a failed connection, returns false instead of the quote
                // flag and skips the timing log.
                return false;
            }

            TimeSpan totalTime = DateTime.Now.Subtract(before);

            Logger.CreateLog("Total time downloading load orders: " + totalTime.TotalSeconds.ToString());
            return hasquote;
        }

        static void LoadPendingLoads (string loadFile)
        {
            using (StreamReader reader = new StreamReader (loadFile)) {
                string line;

                bool order = false;
                bool details = false;

                Order orderObj = null;

                while ((line = reader.ReadLine ()) != null) {
                    // The previous order is saved before the flags are reset for the next one.
                    if (line == "NewOrder") {
                        details = false;
                        order = true;
                        if (orderObj != null) {
                            orderObj.Save ();
                        }
                    }
                    else if (line == "OrderDetails")
                        details = true;
                    else if (order) {
                        string[] parts = line.Split ('\u0014');
                        // This may return null for a duplicate or unreadable header.
                        // CreateLoadDetails then ignores that order's detail rows, and no save
                        // happens for it.
                        orderObj = CreateLoadOrder (parts);
                        order = false;
                    }
                    else if (details) {
                        string[] parts = line.Split ('\u0014');
                        CreateLoadDetails (parts, orderObj);
                    }
                }
                if (orderObj != null) {
                    orderObj.Save ();
                }
            }
        }


        /// <summary>
        /// Builds an unsaved Order from a header row, using fixed column indexes, e.g. 0 for server
        /// id, 1 for client, 5 for date, 6 for type, 21 for UniqueId. It returns null when an order
        /// with the same UniqueId already exists, in which case every current order is logged for
        /// comparison. It also returns null on any parse error, logging the row. A row with fewer
        /// than 22 fields ends in the catch.
        /// </summary>
        static Order CreateLoadOrder (string[] currentrow)
        {
            try {
                if (Order.Orders.FirstOrDefault(x => x.UniqueId == currentrow[21]) != null)
                {
                    Logger.CreateLog("CreateOrder had reference to an already existing order: UniqueId: " + currentrow[21] + " ID " + currentrow[0]);
                    foreach (var o in Order.Orders)
                        Logger.CreateLog("current order  UniqueId: " + o.UniqueId + " ID: " + o.OrderId);

                    return null;
                }

                int serverOrderId = Convert.ToInt32 (currentrow [0], CultureInfo.InvariantCulture);
                int clientId = Convert.ToInt32 (currentrow [1], CultureInfo.InvariantCulture);
                Client client = Client.Find (clientId);

                // An unknown client id does not reject the order: a temporary client is created
                // and flagged as a salesman client.
                if (client == null) {
                    Logger.CreateLog (" CreateOrder had reference to a non existing client: " + currentrow [1] + " client id: " + currentrow [1]);
                    client = Client.CreateTemporalClient (clientId);
                    client.SalesmanClient = true;
                }

                Order order = new Order (client, false);

                order.OriginalOrderId = serverOrderId;
                order.OriginalSalesmanId = Convert.ToInt32 (currentrow [3], CultureInfo.InvariantCulture);
                order.Date = Convert.ToDateTime (currentrow [5], CultureInfo.InvariantCulture);
                order.OrderType = (OrderType)Convert.ToInt32 (currentrow [6], CultureInfo.InvariantCulture);
                order.PrintedOrderId = currentrow [9];
                // Column 20 must still parse as an integer, or the whole row is rejected.
                int invoiceIdReceived = Convert.ToInt32(currentrow[20], CultureInfo.InvariantCulture);
                order.Comments = currentrow [12];

                // Company name and coordinates are reset instead of being read from the row.
                order.CompanyName = String.Empty;
                order.Latitude = 0;
                order.Longitude = 0;
                order.TaxRate = Convert.ToSingle(currentrow[14], CultureInfo.InvariantCulture);
                order.PONumber = currentrow[18];
                // The order is reassigned to this device's salesman, while the sender from column
                // 3 is kept in OriginalSalesmanId.
                order.SalesmanId = Config.SalesmanId;
                order.ShipDate = Convert.ToDateTime(currentrow[19], CultureInfo.InvariantCulture);

                order.UniqueId = currentrow[21];
                order.ExtraFields = currentrow [15];

                // Columns 22, 23 and 26 are optional; 24 and 25 are not read.
                if (currentrow.Length > 22) {
                    order.DiscountAmount = Convert.ToSingle(currentrow[22], CultureInfo.InvariantCulture);
                }
                if (currentrow.Length > 23) {
                    order.DiscountType = (DiscountType)Convert.ToInt32(currentrow[23], CultureInfo.InvariantCulture);
                }
                if (currentrow.Length > 26) {
                    order.DiscountComment = currentrow[26];
                }

                // PendingLoad is the flag DeletePengingLoads uses to find these orders on the next
                // download.
                order.PendingLoad = true;
                // When no printed id is given, the server id is used, e.g. 5031 becomes "5031".
                if (String.IsNullOrEmpty (order.PrintedOrderId)) {
                    order.PrintedOrderId = serverOrderId.ToString();
                }

                return order;
            } catch (Exception ex) {
                Logger.CreateLog (ex);
                Logger.CreateLog (Concatenate (currentrow));
                return null;
            }
        }

        /// <summary>
        /// Adds one detail row to an order. Column 2 is the product id, 3 the quantity, 4 the
        /// price, 5 the comments and 6 the offer flag; columns 7–12 and 17 are optional. A null
        /// order or an unknown product drops the row. Any parse error is logged and also drops the
        /// row, because AddDetail is the last step.
        /// </summary>
        static void CreateLoadDetails (string[] currentrow, Order order)
        {
            if (order == null)
                return;

            try {
                Product product = Product.Find(Convert.ToInt32(currentrow[2], CultureInfo.InvariantCulture), false);
                if (product == null) {
                    Logger.CreateLog ("product with ID " + currentrow [2] + " was not found");
                    return;
                }

                float qty = Convert.ToSingle(currentrow[3], CultureInfo.InvariantCulture);
                double originPrice = Convert.ToDouble(currentrow[4], CultureInfo.InvariantCulture);

                OrderDetail orderDetail = new OrderDetail(product, 0, order);
                orderDetail.Price = originPrice;
                orderDetail.ExpectedPrice = originPrice;

                orderDetail.Comments = currentrow[5];

                // Weight comes from column 17 when present and readable; otherwise the quantity is
                // used.
                try {
                    if(currentrow.Length > 17)
                        orderDetail.Weight = (float)Convert.ToDouble (currentrow [17], CultureInfo.InvariantCulture);
                    else
                        orderDetail.Weight = qty;
                } catch {
                    orderDetail.Weight = qty;
                }

                // For a product sold by weight, the quantity becomes 1 and the weight carries the
                // amount. With quantity "3" and no column 17, that gives Qty 1 and Weight 3. For
                // other products the result is Qty 3 and Weight 0.
                if (product.SoldByWeight) {
                    orderDetail.Qty = 1;
                    orderDetail.Ordered = 1;
                    orderDetail.Weight = orderDetail.Weight;
                } else {
                    orderDetail.Qty = qty;
                    orderDetail.Ordered = qty;
                    orderDetail.Weight = 0;
                }

                // Convert.ToBoolean expects text such as "True" or "False". A value like "1"
                // throws and drops the whole detail.
                if (!String.IsNullOrEmpty (currentrow [6])) {
                    orderDetail.FromOffer = Convert.ToBoolean (currentrow [6], CultureInfo.InvariantCulture);
                } else {
                    orderDetail.FromOffer = false;
                }
                orderDetail.Substracted = false;

                if (currentrow.Length > 7)
                {
                    orderDetail.OriginalId = currentrow[7];
                }
                else
                {
                    orderDetail.OriginalId = String.Empty;
                }

                if (currentrow.Length > 8)
                {
                    // Any value above zero marks the detail as a credit.
                    orderDetail.IsCredit = (Convert.ToInt32(currentrow[8],CultureInfo.InvariantCulture) > 0 ? true : false);
                }
                else
                {
                    orderDetail.IsCredit = false;
                }

                if (currentrow.Length > 9)
                {
                    int uomid = Convert.ToInt32(currentrow[9], CultureInfo.InvariantCulture);
                    // An id not found in UnitOfMeasure.List leaves the unit of measure null, as
                    // does a missing column.
                    var incomeUom = UnitOfMeasure.List.FirstOrDefault(x => x.Id == uomid);
                    if(incomeUom != null)
                        orderDetail.UnitOfMeasure = incomeUom;
                    else
                        orderDetail.UnitOfMeasure = null;
                }
                else
                    orderDetail.UnitOfMeasure = null;

                if (currentrow.Length > 10)
                    orderDetail.Damaged = (Convert.ToInt32(currentrow[10], CultureInfo.InvariantCulture) > 0 ? true : false);
                else
                    orderDetail.Damaged = false;

                if (currentrow.Length > 11)
                    orderDetail.Lot = currentrow[11];
                else
                    orderDetail.Lot = "";

                if (currentrow.Length > 12)
                    orderDetail.ExtraFields = currentrow[12];
                else
                    orderDetail.ExtraFields = string.Empty;

                order.AddDetail(orderDetail);

            } catch (Exception ex) {
                Logger.CreateLog (ex);
            }
        }

        /// <summary>
        /// Parses the deliveries file into sections and returns whether every loaded route order is
        /// a quote. Marker lines switch the section, and other lines are split with
        /// DataLineSplitter and sent to that section's creator. Batches and route orders are
        /// gathered in local dictionaries, shared with CreateOrder and CreateOrderDetails. Orders
        /// are saved after parsing, and batches only if an order uses them. RelatedDetail links are
        /// then resolved across all orders. Any exception is logged with its line number and yields
        /// false.
        /// </summary>
        private static bool LoadPendingDeliveries(string file)
        {
            bool hasQuote = false;

            try
            {
                Dictionary<int, Batch> batches = new Dictionary<int, Batch>();
                Dictionary<int, Order> loadOrders = new Dictionary<int, Order>();

                // The temp clients file is rebuilt on each call, so it holds only the NEWCLIENTS
                // rows of this file.
                if (File.Exists(Config.TmpDeliveryClientsFile))
                    File.Delete(Config.TmpDeliveryClientsFile);

                using (StreamWriter tmpWriter = new StreamWriter(Config.TmpDeliveryClientsFile))
                using (StreamReader reader = new StreamReader(file))
                {
                    string line;

                    // Status -1 means rows are split but ignored until the next section marker;
                    // this is also the state after ENDOFTABLE.
                    int status = -1;

                    while ((line = reader.ReadLine()) != null)
                    {
                        switch (line)
                        {
                            case "NEWCLIENTS":
                                status = 1;
                                break;
                            case "BATCHES":
                                status = 2;
                                break;
                            case "ROUTEORDERS":
                                status = 3;
                                // Starting a ROUTEORDERS section drops orders gathered earlier, so
                                // only the last such section's orders are marked, saved and
                                // counted below.
                                loadOrders.Clear();
                                break;
                            case "ROUTEEX":
                                status = 4;
                                break;
                            case "ROUTEORDERDETAILS":
                                status = 5;
                                break;
                            case "ENDOFTABLE":
                                status = -1;
                                break;
                            default:
                                {
                                    string[] parts = line.Split(DataLineSplitter);

                                    switch (status)
                                    {
                                        case 1:
                                            CreateClient(parts, true, true);
                                            // The raw client line is copied unchanged into the
                                            // temp clients file.
                                            tmpWriter.WriteLine(line);
                                            break;
                                        case 2:
                                            CreateBatch(parts, batches);
                                            break;
                                        case 3:
                                            CreateOrder(parts, batches, loadOrders);
                                            break;
                                        case 4:
                                            CreateRouteEX(parts);
                                            break;
                                        case 5:
                                            CreateOrderDetails(parts, batches, loadOrders);
                                            break;
                                    }
                                }
                                break;
                        }
                    }
                }

                foreach (var order in loadOrders.Values)
                {
                    // A delivered consignment order is converted with ConvertConsignmentPar only
                    // when Config.ParInConsignment is off.
                    if (order.IsDelivery && order.OrderType == OrderType.Consignment && !Config.ParInConsignment)
                        order.ConvertConsignmentPar();
                    order.PendingLoad = true;

                    // Quotes are not pending loads, so DeletePengingLoads will not select them on
                    // the next download.
                    if (order.OrderType == OrderType.Quote)
                        order.PendingLoad = false;

                    order.Save();
                }

                // Two quotes give true; a quote plus a load gives false. No orders gives false,
                // because All would be true on an empty set.
                if (loadOrders.Count() > 0)
                    hasQuote = loadOrders.Values.All(x => x.OrderType == OrderType.Quote);

                var oldBatches = new List<Batch>();
                foreach (var batch in batches.Values)
                {
                    // A batch is saved only if one of the loaded orders refers to it; unused
                    // batches are deleted.
                    if (loadOrders.Values.FirstOrDefault(x => x.BatchId == batch.Id) != null)
                        batch.Save();
                    else
                        oldBatches.Add(batch);
                }

                foreach (var p in oldBatches)
                    p.Delete();

                RouteEx.Save();

                // This walks every order in Order.Orders, not only the ones just loaded, and saves
                // an order only if a link was set.
                foreach (var order in Order.Orders)
                {
                    bool mustSave = false;
                    foreach (var detail in order.Details)
                    {
                        // A plain text search avoids calling ExplodeExtraProperties on details
                        // that cannot contain the key.
                        if (detail.ExtraFields.IndexOf("RelatedDetail") != -1)
                        {
                            var nv = ExplodeExtraProperties(detail.ExtraFields).FirstOrDefault(x => x.Key == "RelatedDetail");

                            if (nv != null)
                            {
                                // The link is matched by OriginalId within the same order. With
                                // RelatedDetail set to abc, the detail whose OriginalId is "abc"
                                // gives its OrderDetailId.
                                var target = order.Details.FirstOrDefault(x => x.OriginalId == nv.Value);
                                if (target != null)
                                {
                                    detail.RelatedOrderDetail = target.OrderDetailId;
                                    mustSave = true;
                                }
                            }
                        }
                    }

                    if(mustSave)
                        order.Save();
                }

                return hasQuote;
            }
            catch (Exception e)
            {
                // The line number comes from the innermost stack frame; it is 0 when no debug
                // symbols are available.
                System.Diagnostics.StackTrace st = new System.Diagnostics.StackTrace(e, true);
                System.Diagnostics.StackFrame fr = st.GetFrame(0);
                int line = fr.GetFileLineNumber();
                Logger.CreateLog("DrameTia.DataAccess.ProcessDeliveryFile LINE=" + line.ToString() + "\n" + e.Message);
                return false;
            }
        }

        public static void AcceptLoadOrders(Order order, string valuesChanged)
        {
            StringBuilder errors = new StringBuilder();

            DateTime before = DateTime.Now;

            try
            {
                NetAccess.GetCommunicatorVersion();
                Logger.CreateLog("accepting load order");

                using (NetAccess netAccess = new NetAccess())
                {
                    try
                    {
                        netAccess.OpenConnection();
                    }
                    catch (Exception e)
                    {
                        Logger.CreateLog(e);
                        errors.Append(string.Format("Error connecting to the server {0} : {1}", Config.ConnectionAddress, Config.Port));
                        throw;
                    }

                    netAccess.WriteStringToNetwork("HELO");
                    netAccess.WriteStringToNetwork(Config.GetAuthString());
                    netAccess.WriteStringToNetwork("AcceptLoadOrderCommand");
                    netAccess.WriteStringToNetwork(order.OriginalOrderId.ToString(CultureInfo.InvariantCulture));

                    if (CheckCommunicatorVersion(CommunicatorVersion, "23.2.0.0") || (CheckCommunicatorVersion(CommunicatorVersion, "14.6.0.0") && !CheckCommunicatorVersion(CommunicatorVersion, "20.0.0.0")))
                    {
                        string ackResponse = netAccess.ReadStringFromNetwork();
                        // Any reply other than "got it" aborts the exchange, so "Goodbye" and
                        // valuesChanged are not sent.
                        if (ackResponse != "got it")
                            throw new Exception("Error accepting the load order. Ack=" + ackResponse);
                    }

                    Logger.CreateLog("load order accepted");
                    if(CheckCommunicatorVersion(CommunicatorVersion, "22.0.0.0"))
                        netAccess.WriteStringToNetwork(valuesChanged);
                    netAccess.WriteStringToNetwork("Goodbye");
                    netAccess.CloseConnection();
                }
            }
            catch (Exception ex)
            {
                Logger.CreateLog(ex);
                throw new Exception("Error accepting the load order");
            }

            TimeSpan totalTime = DateTime.Now.Subtract(before);

            Logger.CreateLog("Total time accepting load: " + totalTime.TotalSeconds.ToString());
        }

        public static bool CheckCommunicatorVersion(string current, string min)
        {
            if (string.IsNullOrEmpty(current))
                return false;

            string[] currVer = current.Split('.');
            string[] minVer = min.Split('.');
            int index = currVer.Length > minVer.Length ? minVer.Length : currVer.Length;
            for (int i = 0; i < index; i++)
            {
                if (int.Parse(currVer[i]) > int.Parse(minVer[i]))
                    return true;
                else if (int.Parse(currVer[i]) < int.Parse(minVer[i]))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Accepts several load orders in one exchange, following the same version rules as the
        /// single-order overload. Unlike that overload, failures are only logged, never thrown. An
        /// empty list returns before any connection is made.
        /// </summary>
        public static void AcceptLoadOrders(List<int> ids, string valuesChanged)
        {
            if (ids.Count == 0)
                return;

            string str = "";

            // Builds a comma list without a trailing comma, e.g. ids 3, 8, 15 become "3,8,15".
            foreach (var id in ids)
            {
                if (!String.IsNullOrEmpty(str))
                    str += ",";
                str += id;
            }

            StringBuilder errors = new StringBuilder();

            DateTime before = DateTime.Now;

            try
            {
                NetAccess.GetCommunicatorVersion();
                Logger.CreateLog("accepting load order");

                using (NetAccess netAccess = new NetAccess())
                {
                    try
                    {
                        netAccess.OpenConnection();
                    }
                    catch (Exception e)
                    {
                        Logger.CreateLog(e);
                        errors.Append(string.Format("Error connecting to the server {0} : {1}", Config.ConnectionAddress, Config.Port));
                        throw;
                    }

                    netAccess.WriteStringToNetwork("HELO");
                    netAccess.WriteStringToNetwork(Config.GetAuthString());
                    netAccess.WriteStringToNetwork("AcceptLoadOrderListCommand");
                    netAccess.WriteStringToNetwork(str);

                    if (CheckCommunicatorVersion(CommunicatorVersion, "23.2.0.0") || (CheckCommunicatorVersion(CommunicatorVersion, "14.6.0.0") && !CheckCommunicatorVersion(CommunicatorVersion, "20.0.0.0")))
                    {
                        string ackResponse = netAccess.ReadStringFromNetwork();
                        if (ackResponse != "got it")
                            throw new Exception("Error accepting the load order. Ack=" + ackResponse);
                    }

                    Logger.CreateLog("load orders accepted");

                    if (CheckCommunicatorVersion(CommunicatorVersion, "22.0.0.0"))
                        netAccess.WriteStringToNetwork(valuesChanged);

                    netAccess.WriteStringToNetwork("Goodbye");
                    netAccess.CloseConnection();
                }
            }
            catch (Exception ex)
            {
                Logger.CreateLog(ex);
            }

            TimeSpan totalTime = DateTime.Now.Subtract(before);

            Logger.CreateLog("Total time accepting load: " + totalTime.TotalSeconds.ToString());
        }

        /// <summary>
        /// Sends the clients' daily par levels and, if delete is true, clears them from memory and
        /// disk. It holds FileOperationsLocker.lockFilesObject throughout, so other code locking
        /// the same object cannot overlap with it. Data is cleared only after the send returns; on
        /// failure the exception is logged and rethrown, and nothing is deleted.
        /// </summary>
        public static void SendDailyParLevel(bool delete = true)
        {
            
            lock (FileOperationsLocker.lockFilesObject)
            {
                try
                {
                    NetAccess.SendClientDailyParLevel();

                    if (delete)
                    {
                        ClientDailyParLevel.Clear();

                        if (File.Exists(Config.DailyParLevelFile))
                            File.Delete(Config.DailyParLevelFile);

                        if (File.Exists(Config.SavedDailyParLevelFile))
                            File.Delete(Config.SavedDailyParLevelFile);
                    }
                }
                catch (Exception ex)
                {
                    Logger.CreateLog (ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Rebuilds ParLevelHistory.Histories from the history file, one DataLineSplitter-separated
        /// line per record. A missing file leaves the list empty. An exception is logged, and the
        /// records read before it stay in the list.
        /// </summary>
        public static void LoadParLevelHistory()
        {
            try
            {
                ParLevelHistory.Histories.Clear();

                if (File.Exists(Config.ParLevelHistoryFile))
                {
                    using (StreamReader reader = new StreamReader(Config.ParLevelHistoryFile))
                    {
                        string line;

                        while ((line = reader.ReadLine()) != null)
                        {
                            string[] parts = line.Split(DataLineSplitter);

                            CreateClientDailyParLevelHistory(parts);
                        }
                    }
                }
            }
            catch (Exception ex)
            {

                Logger.CreateLog(ex);
            }
        }

        /// <summary>
        /// Fetches the salesman's config settings and applies them when the reply is not empty. The
        /// first request is sent without "HELO" or the auth string. If the reply starts with
        /// "invalid auth info" or "device authorization denied", it reconnects on the same
        /// NetAccess and repeats the request after authenticating. A failed reconnect is logged and
        /// returns quietly; other errors are logged and rethrown.
        /// </summary>
        public static void GetUserSettingLine()
        {
            Logger.CreateLog ("downloading user settings line");
                
            using (NetAccess netAccess = new NetAccess()) 
            {
                try 
                {
                    {
                        try 
                        {
                            netAccess.OpenConnection ();
                        }
                        catch (Exception e)
                        {
                            Logger.CreateLog (e);
                            throw;
                        }
                    }

                    {
                        netAccess.WriteStringToNetwork("ConfigSettings");
                        netAccess.WriteStringToNetwork(Config.SalesmanId.ToString(CultureInfo.InvariantCulture));

                        // This reply decides whether the authenticated retry below is needed.
                        string configStr = netAccess.ReadStringFromNetwork();

                        if (configStr.StartsWith("invalid auth info") || configStr.StartsWith("device authorization denied")) {
                            try {
                                // The retry calls OpenConnection on the same NetAccess object
                                // rather than creating a new one.
                                netAccess.OpenConnection ();
                            }
                            catch (Exception e) {
                                Logger.CreateLog (e);
                                return;
                            }

                            netAccess.WriteStringToNetwork ("HELO");
                            netAccess.WriteStringToNetwork (Config.GetAuthString ());
                            netAccess.WriteStringToNetwork("ConfigSettings");
                            netAccess.WriteStringToNetwork(Config.SalesmanId.ToString(CultureInfo.InvariantCulture));
                            configStr = netAccess.ReadStringFromNetwork(); 
                        }

                        // An empty reply leaves the current settings unchanged.
                        if (!String.IsNullOrEmpty(configStr))
                            Config.SetConfigSettings(configStr, false);
                    }

                    netAccess.CloseConnection ();
                }
                catch (Exception ex) 
                {
                    Logger.CreateLog ("Error getting ConfigSettings. ");
                    Logger.CreateLog (ex);
                    throw;
                }
            }
        }
    }
}
