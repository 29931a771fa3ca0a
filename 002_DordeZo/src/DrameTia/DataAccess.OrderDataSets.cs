/*
 * Builds in-memory ADO.NET DataSets for orders, their detail lines, batches and invoice payments,
 * and fills the orders set from the in-memory order list before writing it to a file as XML.
 * SerializeOrdersToDataSet asks CreateOrdersDS for the empty three-table schema. It then walks
 * each batch, picks that batch's orders from Order.Orders, and adjusts consignment data, order
 * types, extra fields and detail lists on the order objects themselves. For each order it adds one
 * Order row and then that order's OrderDetail rows. MergeOrders folds a batch's orders into one
 * when the client takes one order per department. The file is written while holding the shared
 * FileOperationsLocker lock, and the method returns each written order's total cost keyed by its
 * unique id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Data;
using System.Globalization;

namespace DrameTia
{
	public partial class DataAccess : DataAccessEx
	{
		/// <summary>
		/// Builds the empty Orders schema: Order, OrderDetail and Batch tables plus the relation
		/// between the first two. Locale is set to the invariant culture on the set and on each
		/// table, so string comparison and expression parsing inside the data do not follow the
		/// device culture.
		/// </summary>
		private static DataSet CreateOrdersDS ()
		{
			DataSet ds = new DataSet ("Orders");
			ds.Locale = CultureInfo.InvariantCulture;

			// OrderT
			DataTable orderTable = new DataTable ("Order");
			orderTable.Locale = CultureInfo.InvariantCulture;
			DataColumn column;
			// `column` keeps the OrderID column so it can become the primary key further down.
			// Auto-increment with seed 1 and step 1 numbers new rows 1, 2, 3 and so on, and each
			// detail row copies that value.
			column = orderTable.Columns.Add ("OrderID", typeof(System.Int32));
			column.AutoIncrement = true;
			// The chained assignment sets both the seed and the step to 1.
			column.AutoIncrementSeed = column.AutoIncrementStep = 1;
			orderTable.Columns.Add ("ClientID", typeof(System.Int32));
			orderTable.Columns.Add ("VendorID", typeof(System.Int32));
			// Dates appear twice in this table: once as DateTime here and once as 100-nanosecond
			// ticks in the *Long columns below. The serializer fills both forms.
			orderTable.Columns.Add ("Date", typeof(DateTime));
			orderTable.Columns.Add ("OrderType", typeof(System.Int32));
			orderTable.Columns.Add ("Comments", typeof(String));
			orderTable.Columns.Add ("PrintedOrderID", typeof(String));
			orderTable.Columns.Add ("Latitude", typeof(double));
			orderTable.Columns.Add ("Longitude", typeof(double));
			orderTable.Columns.Add ("Signature", typeof(string));
			orderTable.Columns.Add ("UniqueId", typeof(String));
			orderTable.Columns.Add ("SignatureName", typeof(string));
			orderTable.Columns.Add ("TaxRate", typeof(float));
			orderTable.Columns.Add ("DiscountType", typeof(int));
			orderTable.Columns.Add ("DiscountAmount", typeof(float));
			orderTable.Columns.Add ("DiscountComments", typeof(string));
			orderTable.Columns.Add ("Voided", typeof(bool));
			orderTable.Columns.Add ("PONumber", typeof(string));
			orderTable.Columns.Add ("ShipDate", typeof(DateTime));
			orderTable.Columns.Add ("EndDate", typeof(DateTime));
			orderTable.Columns.Add ("BatchId", typeof(Int32));
			orderTable.Columns.Add ("Dexed", typeof(bool));
			orderTable.Columns.Add ("Finished", typeof(bool));
		    orderTable.Columns.Add("CompanyName", typeof (string));
		    orderTable.Columns.Add("Reshipped", typeof(bool));
		    // ReshipDate is a long column and receives ticks, not a DateTime.
		    orderTable.Columns.Add("ReshipDate", typeof(long));
		    orderTable.Columns.Add("ExtraFields", typeof (string));
			orderTable.Columns.Add ("DateLong", typeof (Int64));
			orderTable.Columns.Add ("ShipDateLong", typeof (Int64));
			orderTable.Columns.Add ("EndDateLong", typeof (Int64));
			orderTable.Columns.Add ("SentDateLong", typeof (Int64));
			orderTable.Columns.Add ("ClientUniqueId", typeof (string));
			orderTable.Columns.Add ("AsPresale", typeof (bool));
			orderTable.Columns.Add ("ReasonId", typeof (int));
			orderTable.Columns.Add ("SessionId", typeof(String));
			orderTable.Columns.Add ("SiteId", typeof(Int32));
			orderTable.Columns.Add ("CompanyId", typeof(Int32));
			orderTable.Columns.Add ("DriverId", typeof(Int32));

			// `column` still points at OrderID, because none of the later Columns.Add results were
			// assigned to it.
			orderTable.PrimaryKey = new DataColumn[] { column };

			ds.Tables.Add (orderTable);

			// OrderDetailT
			DataTable orderDetailTable = new DataTable ("OrderDetail");
			orderDetailTable.Locale = CultureInfo.InvariantCulture;
			// Detail rows get their own auto-increment key, counted from 1 and independent of the
			// order counter.
			column = orderDetailTable.Columns.Add ("OrderDetailID", typeof(System.Int32));
			column.AutoIncrement = true;
			column.AutoIncrementSeed = column.AutoIncrementStep = 1;
			orderDetailTable.Columns.Add ("OrderID", typeof(System.Int32));
			orderDetailTable.Columns.Add ("ProductID", typeof(System.Int32));
			orderDetailTable.Columns.Add ("Qty", typeof(System.Single));
			orderDetailTable.Columns.Add ("Price", typeof(double));
			orderDetailTable.Columns.Add ("ExpectedPrice", typeof(double));
			orderDetailTable.Columns.Add ("Comment", typeof(System.String));
			orderDetailTable.Columns.Add ("Lot", typeof(System.String));
			orderDetailTable.Columns.Add ("FromOffer", typeof(System.Boolean));
			orderDetailTable.Columns.Add ("Damaged", typeof(System.Boolean));
			orderDetailTable.Columns.Add ("OriginalId", typeof(System.String));
			orderDetailTable.Columns.Add ("IsCredit", typeof(bool));
			orderDetailTable.Columns.Add ("UnitOfMeasureId", typeof(int));
			orderDetailTable.Columns.Add ("Weight", typeof(float));
			orderDetailTable.Columns.Add ("ConsignmentCounted", typeof(double));
			orderDetailTable.Columns.Add ("ConsignmentPicked", typeof(double));
			orderDetailTable.Columns.Add ("ConsignmentOld", typeof(double));
			orderDetailTable.Columns.Add ("ConsignmentNew", typeof(double));
			orderDetailTable.Columns.Add ("ConsignmentNewPrice", typeof(double));
			orderDetailTable.Columns.Add ("ConsignmentSet", typeof(bool));
			orderDetailTable.Columns.Add ("ConsignmentCountedFlag", typeof (bool));
			orderDetailTable.Columns.Add ("ConsignmentUpdated", typeof(bool));
			orderDetailTable.Columns.Add ("ConsignmentSalesItem", typeof(bool));
			orderDetailTable.Columns.Add ("ConsignmentFromTruck", typeof(float));
			orderDetailTable.Columns.Add ("Allowance", typeof(double));
			orderDetailTable.Columns.Add ("ExtraFields", typeof(string));
			orderDetailTable.Columns.Add ("Taxed", typeof(bool));
			orderDetailTable.Columns.Add ("TaxRate", typeof(double));
			orderDetailTable.Columns.Add ("Discount", typeof(double));
			orderDetailTable.Columns.Add ("DiscountType", typeof(int));
			// The column name is spelled exactly as the serializer writes it
			// ("ConsigmentExtraField"). Both places must change together.
			orderDetailTable.Columns.Add("ConsigmentExtraField", typeof(string));
			orderDetailTable.Columns.Add("ReasonId", typeof(int));

			orderDetailTable.PrimaryKey = new DataColumn[] { column };

			ds.Tables.Add (orderDetailTable);

			// The constructor builds constraints by default. Order.OrderID becomes unique, and
			// every OrderDetail.OrderID must match an existing order row when the detail row is
			// added. This is why each order row is added before its details.
			DataRelation relOrderDetail_Order = new DataRelation ("OrderDetail_Order",
				ds.Tables ["Order"].Columns ["OrderID"],
				ds.Tables ["OrderDetail"].Columns ["OrderID"]);

			ds.Relations.Add (relOrderDetail_Order);

			DataTable batchTable = new DataTable ("Batch");
			batchTable.Locale = CultureInfo.InvariantCulture;
			// BatchId is not auto-increment; it takes the batch's own id. A repeated id would
			// break the primary key, so the serializer skips duplicates before adding rows.
			column = batchTable.Columns.Add ("BatchId", typeof(System.Int32));

			batchTable.Columns.Add ("ClientId", typeof(int));
			batchTable.Columns.Add ("SalesmanId", typeof(int));
			batchTable.Columns.Add ("ClockedIn", typeof(DateTime));
			batchTable.Columns.Add ("ClockedOut", typeof(DateTime));
			batchTable.Columns.Add ("PrintedId", typeof(string));
			batchTable.Columns.Add ("ClockedInLong", typeof(Int64));
			batchTable.Columns.Add ("ClockedOutLong", typeof(Int64));
			batchTable.Columns.Add ("SessionId", typeof(String));
			batchTable.Columns.Add ("UniqueId", typeof(String));

			batchTable.PrimaryKey = new DataColumn[] {column};

			ds.Tables.Add (batchTable);

			return ds;
		}

		/// <summary>
		/// Builds a one-table payment schema with an auto-increment "id" key starting at 1. Unlike
		/// the orders set, no Locale is set here.
		/// </summary>
		private static DataSet CreateInvoicePaymentDS ()
		{
			DataSet ds = new DataSet ("InvoicePayment");

			DataTable invoicePaymentTable = new DataTable ("InvoicePayment");

			DataColumn column = invoicePaymentTable.Columns.Add ("id", typeof(System.Int32));
			column.AutoIncrement = true;
			column.AutoIncrementSeed = column.AutoIncrementStep = 1;
			invoicePaymentTable.Columns.Add ("InvoiceNumber", typeof(String));
			invoicePaymentTable.Columns.Add ("OrderUniqueId", typeof(String));
			invoicePaymentTable.Columns.Add ("Amount", typeof(Double));
			invoicePaymentTable.Columns.Add ("SalesPerson", typeof(String));
			invoicePaymentTable.Columns.Add ("Comments", typeof(String));
			invoicePaymentTable.Columns.Add ("PaymentMethod", typeof(String));
			invoicePaymentTable.Columns.Add ("CheckNumber", typeof(String));
			invoicePaymentTable.Columns.Add ("ClientId", typeof(Int32));
			invoicePaymentTable.Columns.Add ("UniqueId", typeof(String));
			invoicePaymentTable.Columns.Add ("DateCreated", typeof(DateTime));
			invoicePaymentTable.Columns.Add ("DateCreatedLong", typeof(Int64));
			invoicePaymentTable.Columns.Add ("SentDateLong", typeof(Int64));
			invoicePaymentTable.Columns.Add ("SessionId", typeof(String));
			invoicePaymentTable.Columns.Add ("ExtraFields", typeof (string));
			invoicePaymentTable.Columns.Add ("bankaccountid", typeof(Int32));
			invoicePaymentTable.Columns.Add ("PostingDate", typeof(DateTime));
			invoicePaymentTable.Columns.Add ("RefTransactions", typeof(string));

			invoicePaymentTable.PrimaryKey = new DataColumn[] { column };

			ds.Tables.Add (invoicePaymentTable);

			return ds;
		}

		/// <summary>
		/// Fills the orders DataSet from `source` and overwrites `targetFile` with XML that
		/// includes the schema. When `ordersId` is non-null, only orders whose OrderId text appears
		/// in it are written. `sessionId` is stamped on batch rows and, when non-empty, on order
		/// rows. The Order and OrderDetail objects are changed along the way: order type,
		/// ExtraFields, collapsed details and consignment conversions all stay on them after the
		/// call. Returns UniqueId → OrderTotalCost() for every order that got a row.
		/// </summary>
		static Dictionary<string, double> SerializeOrdersToDataSet(IEnumerable<Batch> source, string targetFile, List<string> ordersId, string sessionId)
		{
			var completedOrdersCost = new Dictionary<string, double>();

			DataSet ordersDS = CreateOrdersDS();

			// Collects every negative ClientId seen on a written order, one entry per order, so
			// repeats are kept. The list is handed to AddNewClients after the loop.
			var clientIdRepeated = new List<int>();
			List<Int32> batchIdsProcessed = new List<Int32>();
			foreach (var batch in source)
			{
				// Skipping here, before any row is built, keeps the Batch primary key from
				// throwing a ConstraintException on Rows.Add.
				if (batchIdsProcessed.Contains(batch.Id))
				{
					Logger.CreateLog("Duplicated batch with the same id=" + batch.Id);
					continue;
				}

				DataRow batchDataRow = ordersDS.Tables ["Batch"].NewRow ();
				batchDataRow ["BatchId"] = batch.Id;

				// A batch without a client is logged and dropped. Its NewRow is never added, and
				// its id is not recorded in batchIdsProcessed, so a later batch with the same id
				// can still be written.
				if (batch.Client != null)
				{
					batchDataRow ["ClientId"] = batch.Client.ClientId;
				}
				else
				{
					Logger.CreateLog ("batch.client is null");
					continue;
				}

				batchDataRow ["SalesmanId"] = Config.SalesmanId;
				batchDataRow ["ClockedIn"] = batch.ClockedIn;
				batchDataRow ["ClockedOut"] = batch.ClockedOut;
				batchDataRow ["PrintedId"] = batch.PrintedId;
				batchDataRow ["ClockedInLong"] = batch.ClockedIn.Ticks;
				batchDataRow ["ClockedOutLong"] = batch.ClockedOut.Ticks;
				batchDataRow ["SessionId"] = sessionId;
				// A batch without a UniqueId gets a fresh GUID on every call. The GUID is not
				// stored back on the batch, so repeated serializations send different ids.
				batchDataRow ["UniqueId"] = !string.IsNullOrEmpty(batch.UniqueId) ? batch.UniqueId : Guid.NewGuid().ToString();
				ordersDS.Tables ["Batch"].Rows.Add (batchDataRow);

				batchIdsProcessed.Add(batch.Id);
				// Counts null entries in the whole global order list, once per batch. It only
				// logs; the filter below already drops nulls.
				int ordersId0=Order.Orders.Count(x => x == null);
				if (ordersId0>0)
				{
					Logger.CreateLog("there are " + ordersId0 + " orders in null");
				}

				var currentBachOrders = Order.Orders.Where(x => x != null && x.BatchId == batch.Id).ToList();

				// Matching is by string: an order with OrderId 42 is kept only if "42" is in
				// ordersId.
				if (ordersId != null)
				{
					currentBachOrders = currentBachOrders.Where(x => ordersId.Contains(x.OrderId.ToString())).ToList();
				}

				// group orders by department
				if (Config.SalesByDepartment && batch.Client.OneOrderPerDepartment && currentBachOrders.Count > 0)
				{
					// The Count > 0 guard and the non-null filter above mean MergeOrders always
					// sees a non-null first order here, so it does not return null. The batch's
					// orders are replaced by the single merged order.
					var newOrder = MergeOrders(currentBachOrders);
					currentBachOrders = new List<Order>();
					currentBachOrders.Add(newOrder);
				}

                foreach (var order in currentBachOrders)
                {
					if (order == null)
						continue;

                    if (order.Details == null)
                    {
                        Logger.CreateLog("order " + order.UniqueId + " has detail in null");
                        continue;
                    }

                    if (order.Client == null)
                    {
                        Logger.CreateLog("order " + order.UniqueId + " has Client in null");
                        continue;
                    }

                    // Presale orders whose ExtraFields contain the case-sensitive substring
                    // "fullTemplateOnlyCount" are not sent.
                    if (order.AsPresale)
                    {
                        if ((order.ExtraFields ?? "").Contains("fullTemplateOnlyCount"))
                        {
                            Logger.CreateLog("order " + order.UniqueId + " is a presale for counts only");
                            continue;
                        }
                    }

                    // Orders with no detail lines are dropped unless they are NoService or voided.
                    // For example, an Order-type order with 0 lines is skipped, while the same
                    // order voided still gets a row.
                    if (order.OrderType != OrderType.NoService && order.Details.Count == 0 && !order.Voided)
                        continue;

                    // Consignment orders are reworked only when ParInConsignment or
                    // ConsignmentBeta is on. Presale orders under ConsignmentPresaleOnly are
                    // converted and their zero lines recorded. Other presale or reshipped orders
                    // go through FixConsignmentPar. All remaining orders are converted.
                    if (order.OrderType == OrderType.Consignment)
                    {
                        if (Config.ParInConsignment || Config.ConsignmentBeta)
                        {
							if (order.AsPresale && Config.ConsignmentPresaleOnly)
							{
								order.ConvertConsignmentPar();
								string zerolines = "";
								// Only updated, non-par-level lines whose consignment quantity or
								// price changed are examined.
								foreach (OrderDetail detail in order.Details.Where(x => x.ConsignmentUpdated && (x.ConsignmentOld != x.ConsignmentNew || x.Price != x.ConsignmentNewPrice) && !x.ParLevelDetail))
								{
									string rotatedQty = GetSingleUDF("rotatedQty", detail.ExtraFields);
									string adjustedQty = GetSingleUDF("adjustedQty", detail.ExtraFields);
									string coreQty = GetSingleUDF("coreQty", detail.ExtraFields);
									// A line counts as a zero line only when its quantity is 0 and
									// none of the rotatedQty, adjustedQty or coreQty values is
									// present.
									if (detail.Qty == 0 && string.IsNullOrEmpty(rotatedQty) && string.IsNullOrEmpty(adjustedQty) && string.IsNullOrEmpty(coreQty))
									{
										// Each zero line becomes the product id followed by its
										// extra fields, with '=' turned into ':' and '|' into ','.
										// Lines are joined by ';'. For example, product 15 with
										// "a=1|b=2" gives "15,a:1,b:2".
										string detailExtraFields = detail.Product.ProductId + "," + (detail.ExtraFields ?? string.Empty).Replace('=', ':').Replace('|', ',');
										if (zerolines.Length > 0)
											zerolines += ";";

										zerolines += detailExtraFields;
									}
								}

								if (!string.IsNullOrEmpty(zerolines))
								{
									// The zerolines entry is added to the order only when at least
									// one line qualified.
									order.ExtraFields = SyncSingleUDF("zerolines", zerolines, order.ExtraFields);
								}
							}
							else if (order.AsPresale || order.Reshipped)
							{
								FixConsignmentPar(order);
							}
							else
							{
								order.ConvertConsignmentPar();
							}
                        }
                    }

                    if (order.Client.ClientId < 0)
                    {
                        clientIdRepeated.Add(order.Client.ClientId);
                    }

                    // NewRow assigns the next auto-increment OrderID at once. The detail rows
                    // below read that value.
                    var dataOrderRow = ordersDS.Tables["Order"].NewRow();
                    dataOrderRow["ClientID"] = order.Client.ClientId;
                    dataOrderRow["VendorID"] = order.SalesmanId;
                    dataOrderRow["Date"] = order.Date;
                    dataOrderRow["Comments"] = string.IsNullOrEmpty(order.Comments) ? string.Empty : order.Comments;
					// With UseReturnInvoice, a Credit order whose lines are all non-null and
					// undamaged becomes a Return on the order object itself. All() is true on an
					// empty list, so a voided credit with no lines also becomes a Return.
					if (Config.UseReturnInvoice)
					{
						if (order.OrderType == OrderType.Credit)
							if (order.Details.All(x => x != null && !x.Damaged))
								order.OrderType = OrderType.Return;
					}
					// The change to Quote is also kept on the order object, not just in the row.
					if (Config.UseQuote && order.OrderType == OrderType.Order && order.IsQuote)
						order.OrderType = OrderType.Quote;
                    dataOrderRow["OrderType"] = (int)order.OrderType;
                    dataOrderRow["PrintedOrderID"] = order.PrintedOrderId;
					dataOrderRow["AsPresale"] = order.AsPresale;
                   
                    // With location turned off, Latitude and Longitude stay DBNull.
                    if (Config.UseLocation)
                    {
                        dataOrderRow["Latitude"] = order.Latitude;
                        dataOrderRow["Longitude"] = order.Longitude;
                    }

                    // When signature points exist, Signature is set to an empty string; otherwise
                    // it stays DBNull. The points themselves are not written here.
                    if (order.SignaturePoints != null && order.SignaturePoints.Count > 0)
                    {
                        dataOrderRow["Signature"] = string.Empty;
                    }

                    dataOrderRow["UniqueId"] = order.UniqueId;
                    dataOrderRow["SignatureName"] = order.SignatureName;
                    dataOrderRow["TaxRate"] = order.TaxRate;
                    dataOrderRow["DiscountType"] = (int)order.DiscountType;
                    dataOrderRow["DiscountAmount"] = order.DiscountAmount;
                    dataOrderRow["DiscountComments"] = order.DiscountComment;
                    dataOrderRow["PONumber"] = order.PONumber ?? string.Empty;
                    // ShipDate is cut to its date part, both here and in ShipDateLong; EndDate
                    // keeps its time.
                    dataOrderRow["ShipDate"] = order.ShipDate.Date;
                    dataOrderRow["EndDate"] = order.EndDate;
                    dataOrderRow["Voided"] = order.Voided;
                    dataOrderRow["BatchId"] = order.BatchId;
                    dataOrderRow["Dexed"] = order.Dexed;
                    dataOrderRow["Finished"] = order.Finished;
                    dataOrderRow["CompanyName"] = order.CompanyName;
                    dataOrderRow["Reshipped"] = order.Reshipped;
                    dataOrderRow["ReshipDate"] = order.ReshipDate.Ticks;

                    // Null ExtraFields becomes empty so the lower-casing below cannot throw. The
                    // AsPresale flag is added only when no "aspresale" text, in any letter case,
                    // is already present.
                    if (order.ExtraFields == null)
                        order.ExtraFields = string.Empty;
                    if (order.ExtraFields.ToLowerInvariant().IndexOf("aspresale") < 0)
					{
						if (order.AsPresale)
							order.ExtraFields = SyncSingleUDF("AsPresale", "1", order.ExtraFields);
						else
							order.ExtraFields = SyncSingleUDF("AsPresale", "0", order.ExtraFields);
					}
                    dataOrderRow["DateLong"] = order.Date.Ticks;
                    dataOrderRow["ShipDateLong"] = order.ShipDate.Date.Ticks;
                    dataOrderRow["EndDateLong"] = order.EndDate.Ticks;
                    // SentDateLong is the local clock at the moment each row is built, so orders
                    // in one call can differ by a few ticks.
                    dataOrderRow["SentDateLong"] = DateTime.Now.Ticks;
                    dataOrderRow["ClientUniqueId"] = order.Client.UniqueId;
					dataOrderRow["ReasonId"] = order.ReasonId;

					// SessionId is written on the order row only when it is non-empty.
					if (!string.IsNullOrEmpty(sessionId))
						dataOrderRow["SessionId"] = sessionId;
					if (Config.UseQuote && order.FromInvoiceId>0)
						order.ExtraFields = SyncSingleUDF("ExternalInvoiceId", order.FromInvoiceId.ToString(), order.ExtraFields);
					if (order.IsScanBasedTrading)
						order.ExtraFields = SyncSingleUDF("scanBasedTrading", "1", order.ExtraFields);

					if (!string.IsNullOrEmpty(order.DepartmentUniqueId))
					{
						order.ExtraFields = SyncSingleUDF("department", order.DepartmentUniqueId, order.ExtraFields);

						if (order.Department != null)
							order.ExtraFields = SyncSingleUDF("departmentName", order.Department.Name, order.ExtraFields);
					}
					if (order.IsParLevel)
						order.ExtraFields = SyncSingleUDF("orderFromParLevel", "1", order.ExtraFields);

					// Every SyncSingleUDF update to the order's ExtraFields must come before this
					// line. A change made after it would not reach the row.
					dataOrderRow["ExtraFields"] = order.ExtraFields;

					// Non-presale orders use Config.SiteId and the salesman as driver. Presale
					// orders use BranchSiteId and DriverId 0.
					if (!order.AsPresale)
						dataOrderRow["SiteId"] = Config.SiteId;
					else
						dataOrderRow["SiteId"] = Config.BranchSiteId;

					dataOrderRow["CompanyId"] = order.CompanyId;
					dataOrderRow["DriverId"] = (!order.AsPresale ? Config.SalesmanId : 0);

					// The order row must be in the table before its detail rows, because the
					// relation's foreign key checks the parent on each detail Rows.Add.
					ordersDS.Tables["Order"].Rows.Add(dataOrderRow);

                    // Butler mode rewrites the order's detail list before the rows are written.
                    // Lines with a unit conversion above 1 are restated in the product's base
                    // unit, and lines with the same product and exactly the same price are merged
                    // by adding quantities. For example, 2 cases of 12 at 24.00 become 24 units at
                    // 2.00. A merged line keeps the first line's other fields. Lines without a
                    // product are kept as they are and skipped later.
                    if (Config.ButlerCustomization)
                    {
                        // group items by product and price
                        var collapsnedItems = new List<OrderDetail>();
                        foreach (var det in order.Details)
                        {
                            if (det.Product == null)
                            {
                                collapsnedItems.Add(det);
                                continue;
                            }

                            if (det.UnitOfMeasure != null && det.UnitOfMeasure.Conversion > 1)
                            {
                                var conversion = det.UnitOfMeasure.Conversion;

                                // the next two lines change the detail to a unit detail
                                det.UnitOfMeasure = det.Product.UnitOfMeasures.FirstOrDefault(x => x.IsBase);
                                det.Qty = conversion * det.Qty;
                                det.Price = det.Price / conversion;
                                // Rounding to Config.Round decimals happens before the equality
                                // check below. Two lines whose prices round the same are therefore
                                // merged.
                                det.Price = Math.Round(det.Price, Config.Round);
                                det.ExpectedPrice = det.Price;

                                var collapsedDet = collapsnedItems.FirstOrDefault(x => x.Product != null && x.Product.ProductId == det.Product.ProductId && x.Price == det.Price);
                                if (collapsedDet != null)
                                {
                                    collapsedDet.Qty += det.Qty;
                                }
                                else
                                {
                                    collapsnedItems.Add(det);
                                }

                            }
                            else
                            {
                                var collapsedDet = collapsnedItems.FirstOrDefault(x => x.Product != null && x.Product.ProductId == det.Product.ProductId && x.Price == det.Price);
                                if (collapsedDet != null)
                                {
                                    collapsedDet.Qty += det.Qty;
                                }
                                else
                                {
                                    collapsnedItems.Add(det);
                                }
                            }
                        }

                        // The collapsed list replaces the original details on the order object, so
                        // the change outlives this call.
                        order.Details.Clear();
                        foreach (var det in collapsnedItems)
                        {
                            order.Details.Add(det);
                        }
                    }

					foreach (var orderDetail in order.Details)
					{
						// A line without a product is logged and produces no row.
						if (orderDetail.Product == null)
						{
							Logger.CreateLog("order " + order.UniqueId + " has product in null");
							continue;
						}

                        // For full-template clients, lines already carrying "countedQty" in their
                        // extra fields are left out.
                        if (Config.UseFullTemplateForClient(order.Client))
                        {
                            // don't need to send last qty cause we are sending the to be count now
                            if ((orderDetail.ExtraFields ?? "").Contains("countedQty"))
                                continue;
                        }

						var dataOrderDetailRow = ordersDS.Tables["OrderDetail"].NewRow();

						// Copies the parent's auto-incremented OrderID, which links this row to
						// its order through the relation.
						dataOrderDetailRow["OrderId"] = dataOrderRow["OrderId"];
						dataOrderDetailRow["ProductID"] = orderDetail.Product.ProductId;

						// With prices hidden, Price and ExpectedPrice both take a recalculated
						// price, except that delivery orders reuse the line's ExpectedPrice.
						// FromOffer reflects whether the client has a special price, and the
						// special price itself is discarded.
						if (!Config.HidePriceInTransaction)
						{
							dataOrderDetailRow["Price"] = orderDetail.Price;
							dataOrderDetailRow["ExpectedPrice"] = orderDetail.ExpectedPrice;
							dataOrderDetailRow["FromOffer"] = orderDetail.FromOffer || orderDetail.FromOfferPrice;
                        }
                        else
                        {
                            var recalculate = Product.GetPriceForProduct(orderDetail.Product, order, orderDetail.IsCredit, orderDetail.Damaged, false);
                            if (order.IsDelivery)
                                recalculate = orderDetail.ExpectedPrice;
                            
                            dataOrderDetailRow["Price"] = recalculate;
                            dataOrderDetailRow["ExpectedPrice"] = recalculate;
                            var oprice = 0.0;
                            dataOrderDetailRow["FromOffer"] = Offer.ProductHasSpecialPriceForClient(orderDetail.Product, order.Client, out oprice);
                        }

                        dataOrderDetailRow["Weight"] = orderDetail.Weight;

						dataOrderDetailRow["Qty"] = orderDetail.Qty;
						dataOrderDetailRow["Comment"] = orderDetail.Comments;
						dataOrderDetailRow["Lot"] = orderDetail.Lot;
						dataOrderDetailRow["Damaged"] = orderDetail.Damaged;
						dataOrderDetailRow["OriginalId"] = orderDetail.OriginalId;
						dataOrderDetailRow["IsCredit"] = orderDetail.IsCredit;
						dataOrderDetailRow["ConsignmentCounted"] = orderDetail.ConsignmentCount;
						dataOrderDetailRow["ConsignmentPicked"] = orderDetail.ConsignmentPick;
						dataOrderDetailRow["ConsignmentOld"] = orderDetail.ConsignmentOld;
						dataOrderDetailRow["ConsignmentNew"] = orderDetail.ConsignmentNew;
						dataOrderDetailRow["ConsignmentNewPrice"] = orderDetail.ConsignmentNewPrice;
						dataOrderDetailRow["ConsignmentSet"] = orderDetail.ConsignmentSet;
						dataOrderDetailRow["ConsignmentCountedFlag"] = orderDetail.ConsignmentCounted;
						dataOrderDetailRow["ConsignmentUpdated"] = orderDetail.ConsignmentUpdated;
						dataOrderDetailRow["ConsignmentSalesItem"] = orderDetail.ConsignmentSalesItem;
                        // RelatedOrderDetail and OfferDetFreeItem are looked up by OrderDetailId
                        // within this order only. When a match is found, its OriginalId is stored;
                        // when none is found, nothing is added.
                        if (orderDetail.RelatedOrderDetail > 0)
						{
							var relatedDetail = order.Details.FirstOrDefault(x => x.OrderDetailId == orderDetail.RelatedOrderDetail);
							if (relatedDetail != null)
								orderDetail.ExtraFields = SyncSingleUDF("RelatedDetail", relatedDetail.OriginalId, orderDetail.ExtraFields);
						}
                        if (orderDetail.OfferDetFreeItem > 0)
						{
							var relatedDetail = order.Details.FirstOrDefault(x => x.OrderDetailId == orderDetail.OfferDetFreeItem);
							if (relatedDetail != null)
								orderDetail.ExtraFields = SyncSingleUDF("RelatedOfferDetail", relatedDetail.OriginalId, orderDetail.ExtraFields);
						}
                        if (orderDetail.FromOfferPrice)
							orderDetail.ExtraFields = SyncSingleUDF("fromOfferPrice", "1", orderDetail.ExtraFields);
						if (orderDetail.FromOffer)
							orderDetail.ExtraFields = SyncSingleUDF("OFFERTYPE", orderDetail.FromOfferType.ToString(), orderDetail.ExtraFields);

						// Non-consignment lines send 0. With full consignment the picked quantity
						// is sent. Otherwise the value starts from the old quantity, subtracts the
						// count if counted, and adds New − Old if updated. For example, Old 10,
						// counted 4 and New 12 give 10 − 4 + 2 = 8.
						var consignmentFromTruck = 0F;
						if (order.OrderType == OrderType.Consignment)
						{
							if (Config.UseFullConsignment)
							{
								consignmentFromTruck = orderDetail.ConsignmentPicked;
							}
							else
							{
								var retConsignment = orderDetail.ConsignmentOld;
								if (orderDetail.ConsignmentCounted)
									retConsignment -= orderDetail.ConsignmentCount;
								if (orderDetail.ConsignmentUpdated)
									retConsignment += orderDetail.ConsignmentNew - orderDetail.ConsignmentOld;
								consignmentFromTruck = retConsignment;
							}
							// Every consignment line gets addsales set to 1 or 0, depending on
							// whether it is a sales item.
							orderDetail.ExtraFields = SyncSingleUDF("addsales", orderDetail.ConsignmentSalesItem ? "1" : "0", orderDetail.ExtraFields);
						}

						dataOrderDetailRow["ConsignmentFromTruck"] = consignmentFromTruck;
						// A hidden item gets only the hiddenItem flag, even if it is also an
						// adjustment item.
						if (Config.HiddenItemCustomization)
						{
							if (orderDetail.HiddenItem)
								orderDetail.ExtraFields = SyncSingleUDF("hiddenItem", "1", orderDetail.ExtraFields);
							else if (orderDetail.AdjustmentItem)
								orderDetail.ExtraFields = SyncSingleUDF("adjustmentItem", "1", orderDetail.ExtraFields);
						}
						// ExtraFields is written here, after all the line-level UDF updates above.
						// Changes made later would not be sent.
						dataOrderDetailRow["ExtraFields"] = orderDetail.ExtraFields;
						if (orderDetail.UnitOfMeasure == null)
							dataOrderDetailRow["UnitOfMeasureId"] = 0;
						else
							dataOrderDetailRow["UnitOfMeasureId"] = orderDetail.UnitOfMeasure.Id;
						dataOrderDetailRow["Allowance"] = orderDetail.Allowance.ToString(CultureInfo.InvariantCulture);
						dataOrderDetailRow["Taxed"] = orderDetail.Taxed;
						dataOrderDetailRow["TaxRate"] = orderDetail.TaxRate;
						dataOrderDetailRow["Discount"] = orderDetail.Discount;
						dataOrderDetailRow["DiscountType"] = (int)orderDetail.DiscountType;

                        // In Butler mode the unit id is forced to 0, and Qty and Price are
                        // restated per base unit. This overrides any hidden-price values set
                        // above. A line already converted during collapsing is scaled again by its
                        // current unit's conversion; a line with no unit is left unscaled.
                        if (Config.ButlerCustomization)
                        {
                            dataOrderDetailRow["UnitOfMeasureId"] = 0;
                            double tmpConv = 1;
                            if (orderDetail.UnitOfMeasure != null)
                            {
                                tmpConv *= orderDetail.UnitOfMeasure.Conversion;
                            }

                            dataOrderDetailRow["Qty"] = orderDetail.Qty * tmpConv;
                            double tmpPrice = orderDetail.Price;
                            if (orderDetail.UnitOfMeasure != null)
                            {
                                tmpPrice /= orderDetail.UnitOfMeasure.Conversion;
                            }

                            dataOrderDetailRow["Price"] = tmpPrice;
                            dataOrderDetailRow["ExpectedPrice"] = tmpPrice;
                        }

						// Builds a separate consignment extra-field string starting from empty,
						// holding counted lots, picked lots and a comment. Any '|' in the lot
						// strings is swapped for (char)0x14 before storing.
						var consignmentDetail = string.Empty;

						Dictionary<string, float> countedLots = orderDetail.ConsignmentCountedLots;
						if (countedLots != null)
						{
							consignmentDetail = SyncSingleUDF("countedLots", OrderDetail.GetConsLotsAsString(countedLots).Replace('|', (char)0x14), "");
						}

						Dictionary<string, float> pickedLots = orderDetail.ConsignmentPickedLots;
						if (pickedLots != null)
						{
							consignmentDetail = SyncSingleUDF("pickedLots", OrderDetail.GetConsLotsAsString(pickedLots).Replace('|', (char)0x14), consignmentDetail);
						}
					    // The comment key is always written, with an empty value when there is no
					    // consignment comment.
					    consignmentDetail = SyncSingleUDF("comment",
					        !string.IsNullOrEmpty(orderDetail.ConsignmentComment)
					            ? orderDetail.ConsignmentComment
					            : "", consignmentDetail);

						dataOrderDetailRow["ConsigmentExtraField"] = consignmentDetail;
						dataOrderDetailRow["ReasonId"] = orderDetail.ReasonId;

						ordersDS.Tables["OrderDetail"].Rows.Add(dataOrderDetailRow);
					}

					// Dictionary.Add throws if two written orders share a UniqueId, for example
					// the same order reached through two batches.
					completedOrdersCost.Add(order.UniqueId, order.OrderTotalCost());
                }

			}

			// Add new clients
			var newClients = AddNewClients(clientIdRepeated);
			// When AddNewClients returns a table, it is added to the set and saved in the same XML
			// file.
			if (newClients != null)
				ordersDS.Tables.Add(newClients);

			// The shared lock serializes file access with other code that uses the same object.
			// StreamWriter creates or overwrites targetFile, and WriteSchema embeds the table
			// types and relation so the file can be read back with its structure.
			lock(FileOperationsLocker.lockFilesObject)
			{
				using(StreamWriter w = new StreamWriter(targetFile))
				{
					using(XmlTextWriter writer = new XmlTextWriter(w))
						ordersDS.WriteXml(writer, XmlWriteMode.WriteSchema);
				}
			}

			return completedOrdersCost;
		}

		/// <summary>
		/// Merges a batch's orders into one: the header is copied from the first order, and every
		/// detail of every order is appended, tagged with its source order's department. The detail
		/// objects themselves are moved, not copied, so the department tag also changes the
		/// original orders' lines. Orders with null Details are logged and skipped, and an empty
		/// list returns null.
		/// </summary>
		private static Order MergeOrders(List<Order> orders)
		{
			var firstOrder = orders.FirstOrDefault();
			if (firstOrder == null)
				return null;
			
			var finalOrder = Order.DuplicateorderHeader(firstOrder);
			foreach (var ord in orders)
			{
				if (ord.Details == null)
				{
					Logger.CreateLog("order " + ord.UniqueId + " has detail in null");
					continue;
				}

				foreach (var det in ord.Details)
				{
					det.ExtraFields = SyncSingleUDF("department", ord.DepartmentUniqueId, det.ExtraFields);
					finalOrder.Details.Add(det);
				}
			}

			return finalOrder;
		}
	}
}
