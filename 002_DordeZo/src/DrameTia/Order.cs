/*
 * Models an order taken or delivered on the device, with its lines, totals, offers, status
 * changes, signature, DEX export and its own file. Every order lives in the static Orders list and
 * in one file under Config.CurrentOrdersPath: a header line of 36 fields and then one line per
 * detail, joined by DataAccessEx.DataLineSplitter. Save writes this layout, and AddOrderFromFile
 * reads it back. The totals build on each other: CalculateItemCost feeds CalculateDiscount and
 * CalculateTax, and OrderTotalCost combines all three. Truck stock moves through UpdateInventory
 * as offers add lines and as lines or orders are deleted, voided or reshipped, and files are
 * touched only under FileOperationsLocker's lock.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Globalization;
using System.Collections.Generic;

namespace DrameTia
{
	public class Order : Java.Lang.Object
	{
		/// <summary>
		/// Every order the device holds, whether loaded from files, created with addToList or
		/// saved; Find, Save and ForceDelete work on it.
		/// </summary>
		public static List<Order> Orders = new List<Order>();

		/// <summary>
		/// Shared counter for new OrderIds; Deserialize raises it to the highest stored id, so new
		/// orders don't reuse a loaded one.
		/// </summary>
		static int lastOrderId;
		/// <summary>
		/// Per-order counter for detail ids, kept at or above the highest detail id by
		/// NextDetailId.
		/// </summary>
		int lastDetailId;

		const char FieldSeparator = DataAccessEx.DataLineSplitter;

		public int OrderId { get; set; }
		public string UniqueId { get; set; }
		public string Filename { get; set; }
		public Client Client { get; set; }
		public int BatchId { get; set; }
		public OrderType OrderType { get; set; }
		public List<OrderDetail> Details { get; set; }

		public DateTime Date { get; set; }
		public DateTime ShipDate { get; set; }
		public DateTime EndDate { get; set; }
		public DateTime ReshipDate { get; set; }

		public string Comments { get; set; }
		public string PONumber { get; set; }
		public string PrintedOrderId { get; set; }
		public int PrintedCopies { get; set; }
		public int SalesmanId { get; set; }
		public int OriginalSalesmanId { get; set; }
		public int OriginalOrderId { get; set; }
		public int CompanyId { get; set; }
		public string CompanyName { get; set; }
		public string ExtraFields { get; set; }

		public float TaxRate { get; set; }
		public DiscountType DiscountType { get; set; }
		public float DiscountAmount { get; set; }
		public string DiscountComment { get; set; }

		public double Latitude { get; set; }
		public double Longitude { get; set; }

		public bool AsPresale { get; set; }
		public bool Finished { get; set; }
		public bool Voided { get; set; }
		public bool Dexed { get; set; }
		public bool Reshipped { get; set; }
		public bool Modified { get; set; }
		public bool PendingLoad { get; set; }
		public bool IsParLevel { get; set; }
		public bool IsProjection { get; set; }
		public bool IsQuote { get; set; }
		public bool IsScanBasedTrading { get; set; }
		public bool SplitedByDepartment { get; set; }
		// the survey the presale template asks for is the container census (NewCensoDeEnvasesActivity), which marks HasVelbevikSurvey
		public bool HasDisolSurvey
		{
			get { return HasVelbevikSurvey; }
			set { HasVelbevikSurvey = value; }
		}
		public bool HasVelbevikSurvey { get; set; }

		public int ReasonId { get; set; }
		public int PriceLevelId { get; set; }
		public int QuoteId { get; set; }
		public int FromInvoiceId { get; set; }
		public string RelationUniqueId { get; set; }
		public string RenroVoDepartment { get; set; }
		public string DepartmentUniqueId { get; set; }
		public ClientDepartment Department { get; set; }

		public string SignatureName { get; set; }
		public string SignatureUniqueId { get; set; }
		public List<System.Drawing.PointF> SignaturePoints { get; set; }
		public List<string> ImageList { get; set; }

		public Order(Client client, bool addToList)
		{
			Client = client;
			// Every construction takes the next id, including the ones in DuplicateorderHeader and
			// Deserialize; Deserialize gives its number back.
			OrderId = ++lastOrderId;
			UniqueId = Guid.NewGuid().ToString("N");
			Details = new List<OrderDetail>();
			ImageList = new List<string>();
			SignaturePoints = new List<System.Drawing.PointF>();
			Date = DateTime.Now;
			SalesmanId = Config.SalesmanId;
			Comments = string.Empty;
			ExtraFields = string.Empty;
			CompanyName = string.Empty;
			DiscountComment = string.Empty;
			// A non-taxable client gives a zero rate; with no client the rate stays 0.
			if (client != null)
				TaxRate = client.Taxable ? client.TaxRate : 0;

			if (addToList)
				Orders.Add(this);
		}

		// a delivery is an order the route brings, not one taken here
		public bool IsDelivery
		{
			// An order counts as a delivery when RouteEx holds its OrderId.
			get { return RouteEx.ContainsOrder(OrderId); }
		}

		// how the orders screen files the order: invoices are delivered now, orders are presales
		public TransactionType TransactionType
		{
			get
			{
				switch (OrderType)
				{
					case OrderType.Quote:
						return TransactionType.Quote;
					case OrderType.Credit:
						// For example, a Credit taken as a presale files as CreditOrder, and
						// delivered now as CreditInvoice; Order and every other type not listed
						// falls to the sales pair.
						return AsPresale ? TransactionType.CreditOrder : TransactionType.CreditInvoice;
					case OrderType.Return:
						return AsPresale ? TransactionType.ReturnOrder : TransactionType.ReturnInvoice;
					default:
						return AsPresale ? TransactionType.SalesOrder : TransactionType.SalesInvoice;
				}
			}
		}

		public bool IsLoadingError
		{
			get { return Details.Any(x => x.LoadingError); }
		}

		public bool ContainsAsset()
		{
			return Details.Any(x => x.Product != null && x.Product.ProductType == ProductType.Asset);
		}

		public bool IsEmpty
		{
			get { return Details.Count == 0; }
		}

		public bool ReadyToFinalize
		{
			// Only lines of lot-tracked products need a lot, and an order with no lines counts as
			// ready.
			get { return Details.All(x => x.Product == null || !x.Product.UseLot || !string.IsNullOrEmpty(x.Lot)); }
		}

		public string Term
		{
			get
			{
				// The order's own TERMS extra field wins; the client's TERMS property, matched
				// without case, is used only when that is empty.
				var term = DataAccess.GetSingleUDF("TERMS", ExtraFields);
				if (string.IsNullOrEmpty(term) && Client != null && Client.ExtraProperties != null)
				{
					var prop = Client.ExtraProperties.FirstOrDefault(x => x.Item1.ToUpperInvariant() == "TERMS");
					if (prop != null)
						term = prop.Item2;
				}
				return term;
			}
		}

		public double TotalWeight
		{
			get { return Details.Sum(x => (double)x.LineWeight(this)); }
		}

		public static Order Find(int orderId)
		{
			return Orders.FirstOrDefault(x => x.OrderId == orderId);
		}

		public bool Locked()
		{
			// Voided, finished or DEX-exported orders count as locked, and RecalculateDiscounts
			// and AddOffer refuse them.
			return Voided || Finished || Dexed;
		}

		// a line built without the order gets the order's tax rule, and one without a unit the product's default unit
		public void AddDetail(OrderDetail detail)
		{
			// A new detail (id 0) or one whose id is already in use gets a fresh id, so copied
			// details keep ids unique within this order.
			if (detail.OrderDetailId == 0 || Details.Any(x => x.OrderDetailId == detail.OrderDetailId))
				detail.OrderDetailId = NextDetailId();
			// Taxed is set from this order's rules only for a detail not yet tied to an order;
			// this check reads the old Order, so it must come before the assignment below.
			if (detail.Order == null && detail.Product != null)
				detail.Taxed = GetTaxForOneProduct(detail.Product) > 0;
			if (detail.UnitOfMeasure == null && detail.Product != null)
				detail.UnitOfMeasure = detail.Product.UnitOfMeasures.FirstOrDefault(x => x.IsDefault);
			detail.Order = this;
			Details.Add(detail);
		}

		internal int NextDetailId()
		{
			// Details loaded from file carry ids the counter never saw, so the max is taken first:
			// with ids 1, 2 and 7 present, the next is 8.
			if (Details.Count > 0)
				lastDetailId = Math.Max(lastDetailId, Details.Max(x => x.OrderDetailId));
			return ++lastDetailId;
		}

		public OrderDetail FindDetail(int orderDetailId)
		{
			return Details.FirstOrDefault(x => x.OrderDetailId == orderDetailId);
		}

		// harvest: the detail's goods go back to the truck
		public void DeleteDetail(OrderDetail detail, bool harvest = false)
		{
			if (detail == null)
				return;
			if (harvest)
				UpdateInventory(detail, 1);
			Details.Remove(detail);
		}

		// removes the detail with the lines related to it (related item, free item of its offer)
		public void DeleteRelated(OrderDetail detail, bool updateInventory)
		{
			if (detail == null)
				return;
			// Lines are found by the ids the detail stores for its related line and its offer's
			// free item; the list is copied because DeleteDetail removes from Details.
			foreach (var related in Details.Where(x => x.OrderDetailId == detail.RelatedOrderDetail || x.OrderDetailId == detail.OfferDetFreeItem).ToList())
				DeleteDetail(related, updateInventory);
			DeleteDetail(detail, updateInventory);
		}

		// what the truck loses when the detail is delivered: sales leave it, good returns come back, presales and dumps don't touch it
		public void UpdateInventory(OrderDetail detail, int factor = -1)
		{
			// Presales and voided orders don't move the truck's stock.
			if (detail == null || detail.Product == null || AsPresale || Voided)
				return;
			if (OrderType == OrderType.Quote || OrderType == OrderType.Load || OrderType == OrderType.NoService || OrderType == OrderType.Bill)
				return;
			// taken off the truck: the batch's screen doesn't take it again
			if (factor < 0)
				detail.Substracted = true;
			if (detail.IsCredit)
			{
				if (detail.Damaged)
					return;
				// Credit lines move the other way: with -1 a good return comes onto the truck, and
				// with 1 it leaves again; damaged returns don't touch stock.
				factor = -factor;
			}
			// Product.UpdateInventory gets the quantity in the line's own unit, together with the
			// sign.
			detail.Product.UpdateInventory(detail.Qty, detail.UnitOfMeasure, factor);
		}

		#region totals

		public double CalculateItemCost()
		{
			double total = 0;
			foreach (var detail in Details)
				total += detail.Sign * detail.Amount(this);
			return Math.Round(total, Config.Round);
		}

		double LineDiscounts()
		{
			// Line discounts count only for clients that use them per line, and credit lines
			// reduce the sum by their Sign.
			if (Client == null || !Client.UseDiscountPerLine)
				return 0;
			double total = 0;
			foreach (var detail in Details)
				total += detail.Sign * detail.DiscountValue(this);
			return total;
		}

		double OrderDiscount(double net)
		{
			if (Client == null || !Client.UseDiscount || DiscountAmount == 0)
				return 0;
			if (DiscountType == DiscountType.Amount)
				return DiscountAmount;
			// A percent discount is stored as a fraction of the net: a DiscountAmount of 0.1 on a
			// net of 200 gives 20.
			return net * DiscountAmount;
		}

		public double CalculateDiscount()
		{
			double lineDiscounts = LineDiscounts();
			// The order discount applies after the line discounts: with an item cost of 200, line
			// discounts of 20 and a 10% order discount, the result is 20 + 18 = 38.
			double discount = lineDiscounts + OrderDiscount(CalculateItemCost() - lineDiscounts);
			return Math.Round(discount, Config.Round);
		}

		public double GetTaxForOneProduct(Product product)
		{
			if (Client == null || !Client.Taxable)
				return 0;
			var taxability = ProductTaxability.List.FirstOrDefault(x => x.ClientId == Client.ClientId && x.ProductId == product.ProductId);
			if (taxability != null)
				return taxability.Taxed ? (taxability.TaxRate > 0 ? taxability.TaxRate : TaxRate) : 0;
			return product.Taxable ? TaxRate : 0;
		}

		public double CalculateTax()
		{
			if (Client == null || !Client.Taxable)
				return 0;

			double itemCost = CalculateItemCost();
			double lineDiscounts = LineDiscounts();
			double net = itemCost - lineDiscounts;
			double orderDiscount = OrderDiscount(net);

			double tax = 0;
			foreach (var detail in Details.Where(x => x.Taxed))
			{
				// Each taxed line's net is its amount, less its line discount when the client uses
				// line discounts.
				double amount = detail.Sign * (detail.Amount(this) - (Client.UseDiscountPerLine ? detail.DiscountValue(this) : 0));
				if (net != 0 && orderDiscount != 0)
					amount -= orderDiscount * amount / net;
				// A line's own rate wins when positive; otherwise the order's TaxRate applies.
				tax += amount * (detail.TaxRate > 0 ? detail.TaxRate : TaxRate);
			}
			return Math.Round(tax, Config.Round);
		}

		public double OrderTotalCost()
		{
			// Each part is rounded on its own, and then the sum is rounded again.
			return Math.Round(CalculateItemCost() - CalculateDiscount() + CalculateTax(), Config.Round);
		}

		public float CalculateOrderTotalItems()
		{
			// Credit lines and the lines SkipDetailQty excludes don't count, so the result is the
			// number of items sold.
			return Details.Where(x => !x.IsCredit && !x.SkipDetailQty(this)).Sum(x => x.Qty);
		}

		#endregion

		#region discounts and offers

		// reprices the lines at the list price or an offer's price as the quantities now ordered reach the offers;
		// a price the salesman typed stays. True when a price changed
		public bool RecalculateDiscounts()
		{
			if (Client == null || Locked())
				return false;

			bool changed = false;
			foreach (var detail in Details.Where(x => !x.IsCredit && !x.IsFreeItem).ToList())
			{
				float conversion = detail.UnitOfMeasure != null ? detail.UnitOfMeasure.Conversion : 1;
				// The regular price is the base-unit list price times the line's conversion, so a
				// case of 12 at 1.50 each is 18.00.
				double regular = Math.Round(Product.GetPriceForProduct(detail.Product, Client, false, false) * conversion, Config.Round);
				if (!detail.FromOfferPrice && detail.Price != regular)
					continue;

				double price = regular;
				bool fromOffer = false;
				double offerPrice;
				if (Offer.ProductHasSpecialPriceForClient(detail.Product, Client, out offerPrice, detail.UnitOfMeasure))
				{
					var offer = Offer.GetOffersVisibleToClient(Client, false).FirstOrDefault(x => x.ProductId == detail.Product.ProductId && x.Type == OfferType.QtyPrice);
					// Quantities of every non-credit, non-free line of the product are added in
					// base units, so a line of 1 case of 12 and a line of 6 units count as 18.
					float ordered = Details.Where(x => x.Product.ProductId == detail.Product.ProductId && !x.IsCredit && !x.IsFreeItem)
						.Sum(x => x.Qty * (x.UnitOfMeasure != null ? x.UnitOfMeasure.Conversion : 1));
					// A price offer with no QtyPrice condition applies at once; a QtyPrice offer
					// applies only when the total reaches its minimum in base units.
					if (offer == null || ordered >= offer.GetBaseMinQty())
					{
						price = Math.Round(offerPrice, Config.Round);
						fromOffer = true;
					}
				}

				if (price != detail.Price)
				{
					detail.Price = price;
					changed = true;
				}
				// The flag is kept so that a later call can move the line back to the list price
				// if the quantity drops below the minimum.
				detail.FromOfferPrice = fromOffer;
			}
			return changed;
		}

		public void SimoneCalculateDiscount()
		{
			// Free lines are rebuilt first, then the lines are repriced; repricing skips free
			// lines, so their zero price stays.
			AddFreeItems();
			RecalculateDiscounts();
		}

		public void TaltavelCalculateDiscount()
		{
			// Same two steps as SimoneCalculateDiscount.
			AddFreeItems();
			RecalculateDiscounts();
		}

		// the free goods of the client's buy-x-get-y offers for what the whole order holds of each product
		void AddFreeItems()
		{
			// Earlier offer-made free lines are removed first so that repeated calls don't stack
			// them; free lines not marked FromOffer stay.
			foreach (var free in Details.Where(x => x.IsFreeItem && x.FromOffer).ToList())
				Details.Remove(free);

			foreach (var group in Details.Where(x => !x.IsCredit && !x.IsFreeItem).GroupBy(x => x.Product.ProductId).ToList())
			{
				var offer = Offer.GetOffersVisibleToClient(Client, false).FirstOrDefault(x => x.ProductId == group.Key && x.Type == OfferType.QtyQty && x.MinimunQty > 0);
				if (offer == null)
					continue;

				float ordered = group.Sum(x => x.Qty * (x.UnitOfMeasure != null ? x.UnitOfMeasure.Conversion : 1));
				// Only whole multiples count: with a minimum of 10 and 25 ordered, times is 2, so
				// the free line holds 2 × FreeQty in the offer's unit.
				int times = (int)(ordered / offer.GetBaseMinQty());
				if (times <= 0)
					continue;

				var free = new OrderDetail(group.First().Product, times * offer.FreeQty, this);
				// The unit is null when the offer names none or an unknown one, and AddDetail then
				// fills in the product's default unit.
				free.UnitOfMeasure = UnitOfMeasure.List.FirstOrDefault(x => x.Id == offer.UnitOfMeasureId);
				free.Price = 0;
				free.ExpectedPrice = 0;
				free.IsFreeItem = true;
				free.FromOffer = true;
				free.FromOfferType = (int)offer.Type;
				// These free lines don't move stock here, unlike the ones AddOffer makes.
				AddDetail(free);
			}
		}

		public string AddOffer(Offer offer)
		{
			// Errors come back as text; an empty string means the offer was added.
			if (offer == null || offer.Product == null)
				return "The offer has no product";
			if (Locked())
				return "The order is locked";

			// The line holds the offer's minimum quantity, or 1 when it has none, at the offer's
			// price.
			float qty = offer.MinimunQty > 0 ? offer.MinimunQty : 1;
			var detail = new OrderDetail(offer.Product, qty, this);
			detail.Price = offer.Price;
			detail.ExpectedPrice = offer.Price;
			detail.FromOffer = true;
			detail.FromOfferType = (int)offer.Type;
			AddDetail(detail);
			// Both lines leave the truck at once unless UpdateInventory skips the order for being
			// a presale, voided or of an ignored type.
			UpdateInventory(detail, -1);

			if (offer.FreeQty > 0)
			{
				var free = new OrderDetail(offer.Product, offer.FreeQty, this);
				free.Price = 0;
				free.ExpectedPrice = 0;
				free.FromOffer = true;
				free.IsFreeItem = true;
				free.FromOfferType = (int)offer.Type;
				AddDetail(free);
				UpdateInventory(free, -1);
				// Linking the free line lets DeleteRelated remove it together with the sold line.
				detail.OfferDetFreeItem = free.OrderDetailId;
			}

			Save();
			return string.Empty;
		}

		#endregion

		#region consignment

		// the consignment lines keep their values in the extra fields, and the client's par levels of today come in
		// as lines of their own, as the consignment screen's reset builds them again
		public void AddParInConsignment()
		{
			foreach (var detail in Details)
				detail.AdjustExtraFieldForConsignment();
			// Only this client's par levels for today's day of the week with a known product come
			// in, each with quantity 0 at the price GetPriceForProduct gives.
			foreach (var par in ClientDailyParLevel.List.Where(x => x.ClientId == Client.ClientId && x.MatchDayOfWeek(DateTime.Now.DayOfWeek) && x.Product != null))
			{
				var detail = new OrderDetail(par.Product, 0, this);
				detail.Price = Product.GetPriceForProduct(par.Product, Client, true, true);
				detail.ParLevelDetail = true;
				detail.AdjustExtraFieldForParLevel(par);
				AddDetail(detail);
			}
		}

		// the counted consignment becomes a sale of what the client used
		public void ConvertConsignmentPar()
		{
			foreach (var detail in Details)
			{
				if (detail.ConsignmentCounted)
					detail.Qty = detail.ConsignmentOld - detail.ConsignmentCount;
				if (detail.Qty < 0)
					detail.Qty = 0;
				// A price changed during the count replaces the line's price.
				if (detail.ConsignmentUpdated)
					detail.Price = detail.ConsignmentNewPrice;
			}
		}

		#endregion

		#region status

		public void Void()
		{
			// Stock comes back only on the first void, so voiding twice doesn't return the goods
			// twice.
			if (!Voided)
			{
				foreach (var detail in Details)
					UpdateInventory(detail, 1);
			}
			Voided = true;
			Finished = true;
			// An end date that is already set is kept.
			if (EndDate == DateTime.MinValue)
				EndDate = DateTime.Now;
			Save();
		}

		public void Reship()
		{
			// As in Void, goods return only the first time.
			if (!Reshipped)
			{
				foreach (var detail in Details)
					UpdateInventory(detail, 1);
			}
			Reshipped = true;
			Finished = true;
			if (EndDate == DateTime.MinValue)
				EndDate = DateTime.Now;
			Save();
		}

		public static Order VoidAndClone(Order order, int batchId)
		{
			// The clone gets a new id, a new UniqueId and copies of every line; voiding returns
			// the original's goods, and the clone's lines then take them off the truck again.
			var clone = order.GetOrderCopy();
			clone.BatchId = batchId;
			foreach (var detail in order.Details)
				clone.AddDetail(detail.GetOrderDetailCopy());
			order.Void();
			foreach (var detail in clone.Details)
				clone.UpdateInventory(detail, -1);
			clone.Save();
			return clone;
		}

		// the header of the order in a new order (new id, not printed, not finished)
		public Order GetOrderCopy()
		{
			var copy = DuplicateorderHeader(this);
			// The copy joins Orders, which DuplicateorderHeader alone doesn't do.
			Orders.Add(copy);
			return copy;
		}

		public static Order DuplicateorderHeader(Order order)
		{
			// The copy is not added to Orders; lines, printed id, status flags, signature and
			// dates other than ShipDate are not copied, and Date is now.
			var copy = new Order(order.Client, false);
			copy.BatchId = order.BatchId;
			copy.OrderType = order.OrderType;
			copy.ShipDate = order.ShipDate;
			copy.Comments = order.Comments;
			copy.PONumber = order.PONumber;
			copy.SalesmanId = order.SalesmanId;
			copy.OriginalSalesmanId = order.OriginalSalesmanId;
			copy.CompanyId = order.CompanyId;
			copy.CompanyName = order.CompanyName;
			copy.ExtraFields = order.ExtraFields;
			copy.TaxRate = order.TaxRate;
			copy.DiscountType = order.DiscountType;
			copy.DiscountAmount = order.DiscountAmount;
			copy.DiscountComment = order.DiscountComment;
			copy.Latitude = order.Latitude;
			copy.Longitude = order.Longitude;
			copy.AsPresale = order.AsPresale;
			copy.IsParLevel = order.IsParLevel;
			copy.IsQuote = order.IsQuote;
			copy.IsScanBasedTrading = order.IsScanBasedTrading;
			copy.DepartmentUniqueId = order.DepartmentUniqueId;
			copy.Department = order.Department;
			copy.RelationUniqueId = order.RelationUniqueId;
			copy.ReasonId = order.ReasonId;
			return copy;
		}

		#endregion

		#region projections

		public static Order GetProjectionForCustomer(Client client)
		{
			// Returns the client's first projection that is neither voided nor finished.
			return Orders.FirstOrDefault(x => x.IsProjection && x.Client != null && x.Client.ClientId == client.ClientId && !x.Voided && !x.Finished);
		}

		// a presale for the client's next visit of the route, filled with the projection
		public static Order CalculateNextDeliveryOrder(Client client)
		{
			// A new batch is saved first so that the order can name it.
			var batch = new Batch(client);
			batch.Save();

			var order = new Order(client, true) { AsPresale = true, BatchId = batch.Id, IsProjection = true };
			var route = RouteEx.GetNextVisit(client.ClientId);
			// Without a next visit, the order gets no ship date and no projected lines, but it is
			// still saved.
			if (route != null)
			{
				order.ShipDate = route.Date;
				Projection.AddProjectionValues(order, route.Date);
			}
			order.Save();
			return order;
		}

		#endregion

		#region warranty

		// the warranty time the client gets, kept like the product's own ("time") in the client's hidden properties
		public Tuple<string, string> GetWarrantyPerClient(Product product)
		{
			if (Client == null || Client.NonVisibleExtraProperties == null)
				return null;
			// The product isn't consulted: the first hidden property named "time" answers for
			// every product.
			return Client.NonVisibleExtraProperties.FirstOrDefault(x => x.Item1 == "time");
		}

		public int GetIntWarrantyPerClient(Product product)
		{
			var field = GetWarrantyPerClient(product);
			int time;
			// A missing or non-numeric time gives 0.
			if (field == null || !int.TryParse(field.Item2, NumberStyles.Integer, CultureInfo.InvariantCulture, out time))
				return 0;
			return time;
		}

		#endregion

		#region signature

		public string SerializeSignatureAsString()
		{
			if (SignaturePoints == null || SignaturePoints.Count == 0)
				return string.Empty;
			// Points become "x,y" in invariant culture, joined by ";", and an empty point becomes
			// an empty entry: (1,2), empty, (3,4) gives "1,2;;3,4".
			return string.Join(";", SignaturePoints.Select(x => x.IsEmpty ? "" : x.X.ToString(CultureInfo.InvariantCulture) + "," + x.Y.ToString(CultureInfo.InvariantCulture)));
		}

		static List<System.Drawing.PointF> DeserializeSignature(string value)
		{
			var points = new List<System.Drawing.PointF>();
			if (string.IsNullOrEmpty(value))
				return points;
			foreach (var part in value.Split(';'))
			{
				// Empty entries come back as empty points, so the pen lifts survive the round
				// trip.
				if (part.Length == 0)
				{
					points.Add(System.Drawing.PointF.Empty);
					continue;
				}
				var xy = part.Split(',');
				points.Add(new System.Drawing.PointF(Convert.ToSingle(xy[0], CultureInfo.InvariantCulture), Convert.ToSingle(xy[1], CultureInfo.InvariantCulture)));
			}
			return points;
		}

		// the strokes of the signature (an empty point lifts the pen) in black on white
		public Android.Graphics.Bitmap ConvertSignatureToBitmap()
		{
			int width = 1, height = 1;
			foreach (var p in SignaturePoints.Where(x => !x.IsEmpty))
			{
				// The bitmap reaches the largest coordinates plus 2 and is at least 1×1.
				width = Math.Max(width, (int)p.X + 2);
				height = Math.Max(height, (int)p.Y + 2);
			}

			var pixels = Enumerable.Repeat(unchecked((int)0xFFFFFFFF), width * height).ToArray();
			for (int i = 1; i < SignaturePoints.Count; i++)
			{
				var a = SignaturePoints[i - 1];
				var b = SignaturePoints[i];
				// No line is drawn across a pen lift.
				if (a.IsEmpty || b.IsEmpty)
					continue;
				// The step count is the longer side in pixels plus one: a segment from (0,0) to
				// (3,1) takes 4 steps and marks x = 0, 1, 2, 2, 3 after rounding.
				int steps = (int)Math.Max(Math.Abs(b.X - a.X), Math.Abs(b.Y - a.Y)) + 1;
				for (int s = 0; s <= steps; s++)
				{
					int x = (int)Math.Round(a.X + (b.X - a.X) * s / steps);
					int y = (int)Math.Round(a.Y + (b.Y - a.Y) * s / steps);
					pixels[y * width + x] = unchecked((int)0xFF000000);
				}
			}

			var bitmap = Android.Graphics.Bitmap.CreateBitmap(width, height, Android.Graphics.Bitmap.Config.Argb8888);
			bitmap.SetPixels(pixels, 0, width, 0, 0, width, height);
			return bitmap;
		}

		#endregion

		#region DEX

		// the DEX/UCS 894 delivery of the orders, as the handheld DEX software reads it; uom "CA" or "EA" forces the unit
		public static string DexUs(List<Order> orders, string uom = null)
		{
			var company = CompanyInfo.SelectedCompany;
			var sb = new StringBuilder();
			int group = 0;
			string now = DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture);

			// One DXS header starts the file, then each order adds one ST…SE group, and a closing
			// DXE carries the group count.
			sb.Append("DXS*" + (company != null ? company.DUNS : "") + "*DX*004010UCS*1*" + (company != null ? company.CompanyName : "") + "\r\n");
			foreach (var order in orders)
			{
				group++;
				var lines = new List<string>();
				lines.Add("ST*894*" + group.ToString("0000", CultureInfo.InvariantCulture));
				// Credit and return orders are marked C, and the rest D.
				lines.Add("G82*" + (order.OrderType == OrderType.Credit || order.OrderType == OrderType.Return ? "C" : "D") + "*" + order.PrintedOrderId + "*" + (order.Client.DUNS ?? "") + "*" + (order.Client.Location ?? "") + "*" + (company != null ? company.DUNS : "") + "*" + (company != null ? company.Location : "") + "*" + now);
				int item = 0;
				// Lines with quantity 0 are left out.
				foreach (var detail in order.Details.Where(x => x.Qty != 0))
				{
					item++;
					float qty = detail.Qty;
					double price = detail.Price;
					// A unit with a conversion above 1 counts as a case; with uom "EA" a case line
					// is sent in eaches, so 2 cases of 12 at 18.00 become 24 at 1.50.
					string unit = detail.UnitOfMeasure != null && detail.UnitOfMeasure.Conversion > 1 ? "CA" : "EA";
					if (uom == "EA" && unit == "CA")
					{
						qty *= detail.UnitOfMeasure.Conversion;
						price /= detail.UnitOfMeasure.Conversion;
						unit = "EA";
					}
					lines.Add("G83*" + item.ToString(CultureInfo.InvariantCulture) + "*" + (detail.Sign * qty).ToString(CultureInfo.InvariantCulture) + "*" + unit + "*" + (detail.Product.Upc ?? "") + "***" + Math.Round(price, 2).ToString("0.00", CultureInfo.InvariantCulture));
				}
				double total = order.OrderTotalCost();
				// G84 sums the quantities in the same units as the G83 lines, and gives the total
				// in cents: 123.45 becomes 12345.
				lines.Add("G84*" + order.Details.Sum(x => x.Sign * x.Qty * (uom == "EA" && x.UnitOfMeasure != null && x.UnitOfMeasure.Conversion > 1 ? x.UnitOfMeasure.Conversion : 1)).ToString(CultureInfo.InvariantCulture) + "*" + Math.Round(total * 100).ToString(CultureInfo.InvariantCulture));
				lines.Add("G86*" + (order.SignatureName ?? ""));
				// G85 holds the absolute value of the UniqueId's hash code modulo 10000, padded to
				// four digits.
				lines.Add("G85*" + Math.Abs(order.UniqueId.GetHashCode() % 10000).ToString("0000", CultureInfo.InvariantCulture));
				// SE counts the segments from ST through SE itself, hence the +1 for the SE line.
				int segments = lines.Count + 1;
				lines.Add("SE*" + segments.ToString(CultureInfo.InvariantCulture) + "*" + group.ToString("0000", CultureInfo.InvariantCulture));
				foreach (var line in lines)
					sb.Append(line + "\r\n");
				// Exporting marks each order Dexed and saves it, which locks it.
				order.Dexed = true;
				order.Save();
			}
			sb.Append("DXE*1*" + group.ToString(CultureInfo.InvariantCulture) + "\r\n");
			return sb.ToString();
		}

		#endregion

		#region files

		public void Save()
		{
			lock (FileOperationsLocker.lockFilesObject)
			{
				if (string.IsNullOrEmpty(Filename))
					Filename = Path.Combine(Config.CurrentOrdersPath, UniqueId);
				// Creates the folder of the file, whose path may have been loaded rather than
				// built here.
				Directory.CreateDirectory(Path.GetDirectoryName(Filename));

				using (var writer = new StreamWriter(Filename, false))
				{
					// The file is rewritten whole: the header, then each detail's line.
					writer.WriteLine(Serialize());
					foreach (var detail in Details)
						writer.WriteLine(detail.Serialize());
				}
				// Pending inventory changes are written under the same lock.
				if (DataAccessEx.InventoryToSave)
					DataAccessEx.SaveInventory();
			}

			// Saving registers an order built with addToList false.
			if (!Orders.Contains(this))
				Orders.Add(this);
		}

		public void Delete()
		{
			// Unlike ForceDelete, Delete first returns every line's goods to the truck.
			foreach (var detail in Details)
				UpdateInventory(detail, 1);
			ForceDelete();
			if (DataAccessEx.InventoryToSave)
				DataAccessEx.SaveInventory();
		}

		public void ForceDelete()
		{
			lock (FileOperationsLocker.lockFilesObject)
			{
				if (!string.IsNullOrEmpty(Filename) && File.Exists(Filename))
					File.Delete(Filename);
			}
			Orders.Remove(this);
		}

		public static void AddOrderFromFile(string file)
		{
			try
			{
				string[] lines;
				lock (FileOperationsLocker.lockFilesObject)
					lines = File.ReadAllLines(file);
				// An empty file, or a header for which Deserialize returns null, adds nothing.
				if (lines.Length == 0)
					return;

				var order = Deserialize(lines[0].Split(FieldSeparator));
				if (order == null)
					return;
				order.Filename = file;

				for (int i = 1; i < lines.Length; i++)
				{
					// Details go straight into Details, bypassing AddDetail, so their ids and tax
					// flags stay as stored.
					var detail = OrderDetail.Deserialize(lines[i].Split(FieldSeparator), order);
					if (detail != null)
						order.Details.Add(detail);
				}

				Orders.Add(order);
			}
			catch (Exception ex)
			{
				Logger.CreateLog("Error loading order file " + file);
				Logger.CreateLog(ex);
			}
		}

		internal static string Text(string value)
		{
			// Keeps each field on its line: separators and carriage returns become spaces, and
			// newlines become character 21, which FromText turns back into newlines.
			return (value ?? string.Empty).Replace(FieldSeparator, ' ').Replace('\r', ' ').Replace('\n', (char)21);
		}

		internal static string FromText(string value)
		{
			return value.Replace((char)21, '\n');
		}

		string Serialize()
		{
			var c = CultureInfo.InvariantCulture;
			var fields = new string[]
			{
				OrderId.ToString(c), Text(UniqueId), Client != null ? Client.ClientId.ToString(c) : "0", BatchId.ToString(c), ((int)OrderType).ToString(c),
				Date.Ticks.ToString(c), ShipDate.Ticks.ToString(c), EndDate.Ticks.ToString(c), ReshipDate.Ticks.ToString(c),
				Text(Comments), Text(PONumber), Text(PrintedOrderId), PrintedCopies.ToString(c), SalesmanId.ToString(c), OriginalSalesmanId.ToString(c),
				OriginalOrderId.ToString(c), CompanyId.ToString(c), Text(CompanyName), Text(ExtraFields), TaxRate.ToString(c),
				((int)DiscountType).ToString(c), DiscountAmount.ToString(c), Text(DiscountComment), Latitude.ToString(c), Longitude.ToString(c),
				Flags(), ReasonId.ToString(c) + "," + PriceLevelId.ToString(c), QuoteId.ToString(c), FromInvoiceId.ToString(c), Text(RelationUniqueId), Text(RenroVoDepartment),
				Text(DepartmentUniqueId), Text(SignatureName), Text(SignatureUniqueId), SerializeSignatureAsString(), Text(string.Join("|", ImageList))
			};
			return string.Join(FieldSeparator.ToString(), fields);
		}

		string Flags()
		{
			var flags = new bool[] { AsPresale, Finished, Voided, Dexed, Reshipped, Modified, PendingLoad, IsParLevel, IsProjection, IsQuote, IsScanBasedTrading, SplitedByDepartment, HasDisolSurvey, HasVelbevikSurvey };
			// Writes one '1' or '0' per flag, in this order; Deserialize reads them by position,
			// so both lists must keep the same order.
			return new string(flags.Select(x => x ? '1' : '0').ToArray());
		}

		static Order Deserialize(string[] parts)
		{
			var c = CultureInfo.InvariantCulture;
			int clientId = Convert.ToInt32(parts[2], c);
			var client = Client.Find(clientId);
			// A client that isn't loaded is logged and replaced by a temporary client with the
			// same id, so the order still loads.
			if (client == null)
			{
				Logger.CreateLog("Order " + parts[1] + " refers to a client not found: " + clientId);
				client = Client.CreateTemporalClient(clientId);
			}

			var order = new Order(client, false);
			// The constructor took a new id; giving it back and raising the counter to the stored
			// id keeps new orders above every loaded one.
			lastOrderId--;
			order.OrderId = Convert.ToInt32(parts[0], c);
			if (order.OrderId > lastOrderId)
				lastOrderId = order.OrderId;
			order.UniqueId = parts[1];
			order.BatchId = Convert.ToInt32(parts[3], c);
			order.OrderType = (OrderType)Convert.ToInt32(parts[4], c);
			order.Date = new DateTime(Convert.ToInt64(parts[5], c));
			order.ShipDate = new DateTime(Convert.ToInt64(parts[6], c));
			order.EndDate = new DateTime(Convert.ToInt64(parts[7], c));
			order.ReshipDate = new DateTime(Convert.ToInt64(parts[8], c));
			order.Comments = FromText(parts[9]);
			order.PONumber = FromText(parts[10]);
			order.PrintedOrderId = FromText(parts[11]);
			order.PrintedCopies = Convert.ToInt32(parts[12], c);
			order.SalesmanId = Convert.ToInt32(parts[13], c);
			order.OriginalSalesmanId = Convert.ToInt32(parts[14], c);
			order.OriginalOrderId = Convert.ToInt32(parts[15], c);
			order.CompanyId = Convert.ToInt32(parts[16], c);
			order.CompanyName = FromText(parts[17]);
			order.ExtraFields = FromText(parts[18]);
			order.TaxRate = Convert.ToSingle(parts[19], c);
			order.DiscountType = (DiscountType)Convert.ToInt32(parts[20], c);
			order.DiscountAmount = Convert.ToSingle(parts[21], c);
			order.DiscountComment = FromText(parts[22]);
			order.Latitude = Convert.ToDouble(parts[23], c);
			order.Longitude = Convert.ToDouble(parts[24], c);

			var flags = parts[25].Select(x => x == '1').ToArray();
			order.AsPresale = flags[0];
			order.Finished = flags[1];
			order.Voided = flags[2];
			order.Dexed = flags[3];
			order.Reshipped = flags[4];
			order.Modified = flags[5];
			order.PendingLoad = flags[6];
			order.IsParLevel = flags[7];
			order.IsProjection = flags[8];
			order.IsQuote = flags[9];
			order.IsScanBasedTrading = flags[10];
			order.SplitedByDepartment = flags[11];
			order.HasDisolSurvey = flags[12];
			order.HasVelbevikSurvey = flags[13];

			// Field 26 holds ReasonId and PriceLevelId joined by a comma.
			var reasonAndLevel = parts[26].Split(',');
			order.ReasonId = Convert.ToInt32(reasonAndLevel[0], c);
			order.PriceLevelId = Convert.ToInt32(reasonAndLevel[1], c);
			order.QuoteId = Convert.ToInt32(parts[27], c);
			order.FromInvoiceId = Convert.ToInt32(parts[28], c);
			order.RelationUniqueId = FromText(parts[29]);
			order.RenroVoDepartment = FromText(parts[30]);
			order.DepartmentUniqueId = FromText(parts[31]);
			// The department is looked up among the client's departments; if none matches, it
			// stays null while DepartmentUniqueId is kept.
			if (!string.IsNullOrEmpty(order.DepartmentUniqueId) && client.Departments != null)
				order.Department = client.Departments.FirstOrDefault(x => x.UniqueId == order.DepartmentUniqueId);
			order.SignatureName = FromText(parts[32]);
			order.SignatureUniqueId = FromText(parts[33]);
			order.SignaturePoints = DeserializeSignature(parts[34]);
			// An empty field means no images; otherwise the names were joined by '|'.
			order.ImageList = parts[35].Length == 0 ? new List<string>() : parts[35].Split('|').ToList();
			return order;
		}

		#endregion
	}
}
