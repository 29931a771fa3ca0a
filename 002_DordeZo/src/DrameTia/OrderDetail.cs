/*
 * Holds one line of an order (its product, quantities, prices, discount, flags and consignment
 * data) and works out the line's priced quantity, amount, discount and weight from them. The
 * constructor ties a new line to its order, taking the next detail id, the tax flag and the
 * product's default unit of measure from it. CalculateOfferDetail moves the price onto a client
 * offer and back to ExpectedPrice when the offer stops applying. Serialize writes every field as
 * one positional record, and Deserialize reads it back by index, so the two must keep the same
 * field order. The AdjustExtraField methods chain SyncSingleUDF calls to write consignment or par
 * level values into ExtraFields.
 */
using System;
using System.Linq;
using System.Globalization;
using System.Collections.Generic;

namespace DrameTia
{
	public class OrderDetail : Java.Lang.Object
	{
		// the percent discount as the per-line screens name it
		public static class DiscountTypeEnum
		{
			public const DiscountType Percentage = DiscountType.Percent;
		}

		/// <summary>
		/// Serialize joins fields with this character; Deserialize expects its parts already split
		/// on the same character.
		/// </summary>
		const char FieldSeparator = DataAccessEx.DataLineSplitter;

		int[] deliveryQty;

		public int OrderDetailId { get; set; }
		public int Id { get; set; }
		public string OriginalId { get; set; }
		public Order Order { get; set; }
		public Product Product { get; set; }

		public float Qty { get; set; }
		public float Ordered { get; set; }
		public float Weight { get; set; }
		double price;
		// the line carries its product's list price from when it is first priced
		public double Price
		{
			get { return price; }
			set
			{
				price = value;
				// Only the first price set fills listPrice, so later price edits keep the original
				// product price; Deserialize relies on this and then overwrites listPrice
				// directly.
				if (listPrice == 0 && Product != null)
					listPrice = Product.PriceLevel0;
			}
		}
		public double ExpectedPrice { get; set; }
		// kept by the base unit, given in the line's unit
		double listPrice;
		public double ListPrice
		{
			// Example: with a conversion of 12 and a stored base price of 2, the getter gives 24
			// and setting 24 stores 2; changing UnitOfMeasure changes the result without touching
			// the field.
			get { return listPrice * (UnitOfMeasure != null ? UnitOfMeasure.Conversion : 1); }
			set { listPrice = value / (UnitOfMeasure != null ? UnitOfMeasure.Conversion : 1); }
		}
		public double DexPrice { get; set; }
		public double Allowance { get; set; }
		public UnitOfMeasure UnitOfMeasure { get; set; }
		public UnitOfMeasure OriginalUoM { get; set; }

		public string Comments { get; set; }
		public string Lot { get; set; }
		public DateTime LotExpiration { get; set; }
		public string ExtraFields { get; set; }
		public int ReasonId { get; set; }
		public string ProductDepartment { get; set; }
		// the unique id of the QR label scanned for the line
		public string LabelUniqueId { get; set; }

		public bool IsCredit { get; set; }
		public bool Damaged { get; set; }
		public bool IsFreeItem { get; set; }
		public bool FromOffer { get; set; }
		public bool FromOfferPrice { get; set; }
		public int FromOfferType { get; set; }
		public int OfferDetFreeItem { get; set; }
		public int RelatedOrderDetail { get; set; }
		public bool Substracted { get; set; }
		public bool Deleted { get; set; }
		public bool HiddenItem { get; set; }
		public bool AdjustmentItem { get; set; }
		public bool LoadingError { get; set; }
		public bool DeliveryScanningChecked { get; set; }
		public bool ParLevelDetail { get; set; }

		public bool Taxed { get; set; }
		public double TaxRate { get; set; }
		public double Discount { get; set; }
		public DiscountType DiscountType { get; set; }

		public float ConsignmentOld { get; set; }
		public float ConsignmentNew { get; set; }
		public float ConsignmentCount { get; set; }
		public float ConsignmentPick { get; set; }
		public float ConsignmentPicked { get; set; }
		public double ConsignmentNewPrice { get; set; }
		public bool ConsignmentSet { get; set; }
		public bool ConsignmentCounted { get; set; }
		public bool ConsignmentUpdated { get; set; }
		public bool ConsignmentSalesItem { get; set; }
		public bool ConsignmentCreditItem { get; set; }
		public string ConsignmentComment { get; set; }
		public Dictionary<string, float> ConsignmentCountedLots { get; set; }
		public Dictionary<string, float> ConsignmentPickedLots { get; set; }

		public OrderDetail(Product product, float qty, Order order = null)
		{
			Product = product;
			Qty = qty;
			Order = order;
			// The "N" format gives 32 hex digits without hyphens.
			OriginalId = Guid.NewGuid().ToString("N");
			// Text fields start empty rather than null, since Serialize and SyncSingleUDF read
			// them.
			Comments = string.Empty;
			Lot = string.Empty;
			ExtraFields = string.Empty;
			ConsignmentComment = string.Empty;
			ConsignmentCountedLots = new Dictionary<string, float>();
			ConsignmentPickedLots = new Dictionary<string, float>();
			// A line built without an order gets no detail id, tax flag or unit; Deserialize uses
			// this and sets those fields itself.
			if (order != null)
			{
				OrderDetailId = order.NextDetailId();
				Taxed = product != null && order.GetTaxForOneProduct(product) > 0;
				if (product != null)
					UnitOfMeasure = product.UnitOfMeasures.FirstOrDefault(x => x.IsDefault);
			}
		}

		// the row of the order templates for this detail
		public OdLine CreateLineBasedOnOrderDetail()
		{
			// ListPrice, DexPrice, the tax fields and the consignment data are not carried onto
			// the row.
			return new OdLine
			{
				Product = Product,
				OrderDetail = this,
				DetailId = OrderDetailId,
				Qty = Qty,
				Weight = Weight,
				Price = Price,
				ExpectedPrice = ExpectedPrice,
				Allowance = Allowance,
				UoM = UnitOfMeasure,
				Lot = Lot,
				LotExp = LotExpiration,
				Comments = Comments,
				ReasonId = ReasonId,
				Discount = Discount,
				DiscountType = DiscountType,
				IsCredit = IsCredit,
				Damaged = Damaged,
				FreeItem = IsFreeItem,
				Deleted = Deleted,
				IsPriceFromSpecial = FromOfferPrice
			};
		}

		// one slot per ordered unit, 1 once the unit is checked as delivered
		public int[] DeliveryQty
		{
			get
			{
				// Example: Ordered 2.5 gives 3 slots; Ordered 0 gives an empty array.
				int length = (int)Math.Ceiling(Ordered);
				if (deliveryQty == null || deliveryQty.Length != length)
				{
					var resized = new int[length];
					// Resizing keeps the marks already set: growing pads with zeros and shrinking
					// drops the tail.
					if (deliveryQty != null)
						Array.Copy(deliveryQty, resized, Math.Min(length, deliveryQty.Length));
					deliveryQty = resized;
				}
				return deliveryQty;
			}
		}

		// 1 for what the client is charged, -1 for what he is credited
		internal int Sign
		{
			get { return IsCredit ? -1 : 1; }
		}

		// the quantity the price applies to: the weight for products sold by weight
		internal double PricedQty(Order order)
		{
			// Products sold by weight are priced by weight: a presale estimates it from the
			// product's unit weight, otherwise the weighed Weight is used.
			if (Product != null && Product.SoldByWeight)
			{
				if (order != null && order.AsPresale)
					return Qty * Product.Weight;
				return Weight;
			}
			return Qty;
		}

		// the price is given for the unit of measure of the line, so qty x price already holds the conversion
		internal double Amount(Order order)
		{
			// Rounded to Config.Round digits; example: Price 2 on a priced quantity of 7.5 gives
			// 15.
			return Math.Round(Price * PricedQty(order), Config.Round);
		}

		internal double DiscountValue(Order order)
		{
			if (Discount == 0)
				return 0;
			// A flat amount is taken once for the line, whatever the quantity.
			if (DiscountType == DiscountType.Amount)
				return Discount;
			// Any other type holds the discount as a fraction of the amount: 0.1 on an amount of
			// 50 gives 5.
			return Amount(order) * Discount;
		}

		internal float LineWeight(Order order)
		{
			if (Product == null)
				return 0;
			if (Product.SoldByWeight)
				return (float)PricedQty(order);
			// Example: Qty 2 in a unit converting to 12, with a product weight of 0.5, gives 12.
			return Qty * (UnitOfMeasure != null ? UnitOfMeasure.Conversion : 1) * Product.Weight;
		}

		// discounts and fees are not counted as items
		public bool SkipDetailQty(Order order)
		{
			// Sold-by-weight lines are also skipped outside presale; order is read only in that
			// case, so it may be null for other products.
			return Product == null || Product.ProductType == ProductType.Discount || (Product.SoldByWeight && !order.AsPresale);
		}

		public OrderDetail GetOrderDetailCopy()
		{
			// MemberwiseClone shares Product, Order and the units with the source line.
			var copy = (OrderDetail)MemberwiseClone();
			// Detail id 0 and a new OriginalId keep the copy from being taken for the source line;
			// Id is kept.
			copy.OrderDetailId = 0;
			copy.OriginalId = Guid.NewGuid().ToString("N");
			// Clearing the array makes the copy build its own on first read instead of sharing the
			// source's delivery marks.
			copy.deliveryQty = null;
			if (ConsignmentCountedLots != null)
				copy.ConsignmentCountedLots = new Dictionary<string, float>(ConsignmentCountedLots);
			if (ConsignmentPickedLots != null)
				copy.ConsignmentPickedLots = new Dictionary<string, float>(ConsignmentPickedLots);
			return copy;
		}

		// the price of the line follows the client's offer for the quantity now ordered; true when the price changed
		public bool CalculateOfferDetail()
		{
			// Credits and free items keep their price; Product must be set past this point, since
			// its id is read.
			if (Order == null || Order.Client == null || IsCredit || IsFreeItem)
				return false;

			double before = Price;
			double offerPrice;
			var offer = Offer.GetOffersVisibleToClient(Order.Client, false).FirstOrDefault(x => x.ProductId == Product.ProductId && (x.Type == OfferType.Price || x.Type == OfferType.QtyPrice));
			if (offer != null && Offer.ProductHasSpecialPriceForClient(Product, Order.Client, out offerPrice, UnitOfMeasure)
				&& (offer.Type == OfferType.Price || Qty * (UnitOfMeasure != null ? UnitOfMeasure.Conversion : 1) >= offer.GetBaseMinQty()))
			{
				Price = Math.Round(offerPrice, Config.Round);
				FromOffer = true;
				FromOfferType = (int)offer.Type;
			}
			else if (FromOffer)
			{
				FromOffer = false;
				Price = ExpectedPrice;
			}
			// Callers can use the result to know whether totals need recomputing.
			return Price != before;
		}

		public void AdjustExtraFieldForConsignment()
		{
			// Invariant culture keeps the decimal point the same whatever the device locale.
			var c = CultureInfo.InvariantCulture;
			// Each call takes the previous ExtraFields and returns the new one, so the results
			// chain through the assignments.
			ExtraFields = DataAccess.SyncSingleUDF("oldvalue", ConsignmentOld.ToString(c), ExtraFields);
			ExtraFields = DataAccess.SyncSingleUDF("newvalue", ConsignmentNew.ToString(c), ExtraFields);
			ExtraFields = DataAccess.SyncSingleUDF("count", ConsignmentCount.ToString(c), ExtraFields);
			ExtraFields = DataAccess.SyncSingleUDF("sold", Qty.ToString(c), ExtraFields);
			ExtraFields = DataAccess.SyncSingleUDF("picked", ConsignmentPicked.ToString(c), ExtraFields);
			// Return, damaged and newpar are always written as 0 for consignment.
			ExtraFields = DataAccess.SyncSingleUDF("return", "0", ExtraFields);
			ExtraFields = DataAccess.SyncSingleUDF("damaged", "0", ExtraFields);
			ExtraFields = DataAccess.SyncSingleUDF("set", ConsignmentSet ? "1" : "0", ExtraFields);
			ExtraFields = DataAccess.SyncSingleUDF("counted", ConsignmentCounted ? "1" : "0", ExtraFields);
			ExtraFields = DataAccess.SyncSingleUDF("updated", ConsignmentUpdated ? "1" : "0", ExtraFields);
			// oldprice records the line's current price and price the new consignment price.
			ExtraFields = DataAccess.SyncSingleUDF("oldprice", Price.ToString(c), ExtraFields);
			ExtraFields = DataAccess.SyncSingleUDF("price", ConsignmentNewPrice.ToString(c), ExtraFields);
			ExtraFields = DataAccess.SyncSingleUDF("salesitem", ConsignmentSalesItem ? "1" : "0", ExtraFields);
			ExtraFields = DataAccess.SyncSingleUDF("credititem", ConsignmentCreditItem ? "1" : "0", ExtraFields);
			ExtraFields = DataAccess.SyncSingleUDF("newpar", "0", ExtraFields);
		}

		public void AdjustExtraFieldForParLevel(ClientDailyParLevel par)
		{
			var c = CultureInfo.InvariantCulture;
			ExtraFields = DataAccess.SyncSingleUDF("frompar", "1", ExtraFields);
			// parid is written only for a saved par level with a nonzero id.
			if (par.Id != 0)
				ExtraFields = DataAccess.SyncSingleUDF("parid", par.Id.ToString(c), ExtraFields);
			ExtraFields = DataAccess.SyncSingleUDF("oldvalue", par.Qty.ToString(c), ExtraFields);
			ExtraFields = DataAccess.SyncSingleUDF("newvalue", par.NewQty.ToString(c), ExtraFields);
			ExtraFields = DataAccess.SyncSingleUDF("count", par.Counted.ToString(c), ExtraFields);
			ExtraFields = DataAccess.SyncSingleUDF("sold", par.Sold.ToString(c), ExtraFields);
			ExtraFields = DataAccess.SyncSingleUDF("return", par.Return.ToString(c), ExtraFields);
			ExtraFields = DataAccess.SyncSingleUDF("damaged", par.Dump.ToString(c), ExtraFields);
			// Both price and oldprice take the current line price, since par level does not change
			// it.
			ExtraFields = DataAccess.SyncSingleUDF("price", Price.ToString(c), ExtraFields);
			ExtraFields = DataAccess.SyncSingleUDF("oldprice", Price.ToString(c), ExtraFields);
		}

		// lots as lot:qty pairs split by commas, the way the consignment by lot screen reads them back
		public static string GetConsLotsAsString(Dictionary<string, float> lots)
		{
			// Example: lots A1 at 3 and B2 at 1.5 give "A1:3,B2:1.5"; an empty dictionary gives an
			// empty string.
			return string.Join(",", lots.Select(x => x.Key + ":" + x.Value.ToString(CultureInfo.InvariantCulture)));
		}

		static Dictionary<string, float> GetConsLotsFromString(string value)
		{
			var lots = new Dictionary<string, float>();
			foreach (var part in value.Split(','))
			{
				// LastIndexOf keeps colons inside a lot name: "L:1:2" reads as lot "L:1" with 2.
				int i = part.LastIndexOf(':');
				// Parts with no colon, or one only at the start, are skipped, so an empty string
				// gives no lots; lot names are expected to hold no commas, and a repeated lot
				// keeps its last value.
				if (i > 0)
					lots[part.Substring(0, i)] = Convert.ToSingle(part.Substring(i + 1), CultureInfo.InvariantCulture);
			}
			return lots;
		}

		internal string Serialize()
		{
			var c = CultureInfo.InvariantCulture;
			// Eighteen flags are packed as one string of '0' and '1' characters, in the order
			// Deserialize reads them by index.
			var flags = new bool[] { IsCredit, Damaged, IsFreeItem, FromOffer, FromOfferPrice, Substracted, Deleted, HiddenItem, AdjustmentItem, LoadingError,
				DeliveryScanningChecked, ParLevelDetail, Taxed, ConsignmentSet, ConsignmentCounted, ConsignmentUpdated, ConsignmentSalesItem, ConsignmentCreditItem };
			var fields = new string[]
			{
				OrderDetailId.ToString(c), Id.ToString(c), Order.Text(OriginalId), Product.ProductId.ToString(c), Qty.ToString(c), Ordered.ToString(c), Weight.ToString(c),
				Price.ToString(c), ExpectedPrice.ToString(c), listPrice.ToString(c), DexPrice.ToString(c), Allowance.ToString(c),
				UnitOfMeasure != null ? UnitOfMeasure.Id.ToString(c) : "0", OriginalUoM != null ? OriginalUoM.Id.ToString(c) : "0",
				Order.Text(Comments), Order.Text(Lot), LotExpiration.Ticks.ToString(c), Order.Text(ExtraFields), ReasonId.ToString(c),
				new string(flags.Select(x => x ? '1' : '0').ToArray()), FromOfferType.ToString(c), OfferDetFreeItem.ToString(c), RelatedOrderDetail.ToString(c),
				TaxRate.ToString(c), Discount.ToString(c), ((int)DiscountType).ToString(c),
				ConsignmentOld.ToString(c), ConsignmentNew.ToString(c), ConsignmentCount.ToString(c), ConsignmentPick.ToString(c), ConsignmentPicked.ToString(c),
				ConsignmentNewPrice.ToString(c), Order.Text(ConsignmentComment),
				GetConsLotsAsString(ConsignmentCountedLots), GetConsLotsAsString(ConsignmentPickedLots),
				string.Join(",", DeliveryQty.Select(x => x.ToString(c))), Order.Text(LabelUniqueId), Order.Text(ProductDepartment)
			};
			return string.Join(FieldSeparator.ToString(), fields);
		}

		internal static OrderDetail Deserialize(string[] parts, Order order)
		{
			var c = CultureInfo.InvariantCulture;
			// The record holds 38 parts, indices 0 to 37, in the order Serialize writes them.
			var product = Product.Find(Convert.ToInt32(parts[3], c), true);
			if (product == null)
			{
				Logger.CreateLog("Order " + order.UniqueId + " has a product not found: " + parts[3]);
				// A line whose product no longer exists is logged and dropped; callers must handle
				// null.
				return null;
			}

			// The null order keeps the constructor from taking a new detail id, tax flag and
			// default unit; each of these is set from the record below.
			var detail = new OrderDetail(product, Convert.ToSingle(parts[4], c), null);
			detail.Order = order;
			detail.OrderDetailId = Convert.ToInt32(parts[0], c);
			detail.Id = Convert.ToInt32(parts[1], c);
			detail.OriginalId = parts[2];
			detail.Ordered = Convert.ToSingle(parts[5], c);
			detail.Weight = Convert.ToSingle(parts[6], c);
			// Price is set before listPrice, so the value the setter may take from the product is
			// replaced by the stored one.
			detail.Price = Convert.ToDouble(parts[7], c);
			detail.ExpectedPrice = Convert.ToDouble(parts[8], c);
			detail.listPrice = Convert.ToDouble(parts[9], c);
			detail.DexPrice = Convert.ToDouble(parts[10], c);
			detail.Allowance = Convert.ToDouble(parts[11], c);
			int uomId = Convert.ToInt32(parts[12], c);
			// An id of 0 means no unit; an id not in the list also gives null.
			detail.UnitOfMeasure = uomId == 0 ? null : UnitOfMeasure.List.FirstOrDefault(x => x.Id == uomId);
			int originalUomId = Convert.ToInt32(parts[13], c);
			detail.OriginalUoM = originalUomId == 0 ? null : UnitOfMeasure.List.FirstOrDefault(x => x.Id == originalUomId);
			detail.Comments = Order.FromText(parts[14]);
			detail.Lot = Order.FromText(parts[15]);
			detail.LotExpiration = new DateTime(Convert.ToInt64(parts[16], c));
			detail.ExtraFields = Order.FromText(parts[17]);
			detail.ReasonId = Convert.ToInt32(parts[18], c);

			// Example: "100000000000100000" sets IsCredit and Taxed only.
			var flags = parts[19].Select(x => x == '1').ToArray();
			detail.IsCredit = flags[0];
			detail.Damaged = flags[1];
			detail.IsFreeItem = flags[2];
			detail.FromOffer = flags[3];
			detail.FromOfferPrice = flags[4];
			detail.Substracted = flags[5];
			detail.Deleted = flags[6];
			detail.HiddenItem = flags[7];
			detail.AdjustmentItem = flags[8];
			detail.LoadingError = flags[9];
			detail.DeliveryScanningChecked = flags[10];
			detail.ParLevelDetail = flags[11];
			detail.Taxed = flags[12];
			detail.ConsignmentSet = flags[13];
			detail.ConsignmentCounted = flags[14];
			detail.ConsignmentUpdated = flags[15];
			detail.ConsignmentSalesItem = flags[16];
			detail.ConsignmentCreditItem = flags[17];

			detail.FromOfferType = Convert.ToInt32(parts[20], c);
			detail.OfferDetFreeItem = Convert.ToInt32(parts[21], c);
			detail.RelatedOrderDetail = Convert.ToInt32(parts[22], c);
			detail.TaxRate = Convert.ToDouble(parts[23], c);
			detail.Discount = Convert.ToDouble(parts[24], c);
			detail.DiscountType = (DiscountType)Convert.ToInt32(parts[25], c);
			detail.ConsignmentOld = Convert.ToSingle(parts[26], c);
			detail.ConsignmentNew = Convert.ToSingle(parts[27], c);
			detail.ConsignmentCount = Convert.ToSingle(parts[28], c);
			detail.ConsignmentPick = Convert.ToSingle(parts[29], c);
			detail.ConsignmentPicked = Convert.ToSingle(parts[30], c);
			detail.ConsignmentNewPrice = Convert.ToDouble(parts[31], c);
			detail.ConsignmentComment = Order.FromText(parts[32]);
			detail.ConsignmentCountedLots = GetConsLotsFromString(parts[33]);
			detail.ConsignmentPickedLots = GetConsLotsFromString(parts[34]);
			// Ordered is already read at this point, so DeliveryQty has its final length; extra
			// stored marks are dropped, and an empty field leaves all slots at 0.
			if (parts[35].Length > 0)
			{
				var delivered = parts[35].Split(',').Select(x => Convert.ToInt32(x, c)).ToArray();
				Array.Copy(delivered, detail.DeliveryQty, Math.Min(delivered.Length, detail.DeliveryQty.Length));
			}
			detail.LabelUniqueId = Order.FromText(parts[36]);
			detail.ProductDepartment = Order.FromText(parts[37]);
			return detail;
		}
	}
}
