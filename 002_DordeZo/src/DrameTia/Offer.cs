using System;
using System.Linq;
using System.Globalization;
using System.Collections.Generic;

namespace DrameTia
{
	// a promotion on a product: a price, free items for a quantity, or a discount
	public class Offer
	{
		public static List<Offer> OfferList = new List<Offer>();

		public int OfferId { get; set; }
		public OfferType Type { get; set; }
		public DateTime FromDate { get; set; }
		public DateTime ToDate { get; set; }
		public int ProductId { get; set; }
		public Product Product { get; set; }
		// quantities and price in the offer's unit of measure, when it has one
		public float MinimunQty { get; set; }
		public float FreeQty { get; set; }
		public double Price { get; set; }
		public int UnitOfMeasureId { get; set; }
		// only for the clients ClientsOffer names
		public bool ClienBased { get; set; }
		public string ExtraFields { get; set; }

		public static void AddOffer(Offer offer)
		{
			OfferList.Add(offer);
		}

		// empties the list, ready for the given number of offers
		public static void Clear(int capacity)
		{
			OfferList = new List<Offer>(capacity);
		}

		float Conversion
		{
			get
			{
				var uom = UnitOfMeasureId != 0 ? UnitOfMeasure.List.FirstOrDefault(x => x.Id == UnitOfMeasureId) : null;
				return uom != null ? uom.Conversion : 1;
			}
		}

		public float GetBaseMinQty()
		{
			return MinimunQty * Conversion;
		}

		public float GetBaseFreeQty()
		{
			return FreeQty * Conversion;
		}

		bool IsDiscount
		{
			get { return Type == OfferType.Discount || Type == OfferType.DiscountQty || Type == OfferType.DiscountAmount; }
		}

		// the offers running today for the client; without discounts only the ones on a product's price or quantity
		public static IEnumerable<Offer> GetOffersVisibleToClient(Client client, bool includeDiscounts = true)
		{
			var now = DateTime.Now;
			return OfferList.Where(x => x.FromDate <= now && x.ToDate >= now && (includeDiscounts || !x.IsDiscount)
				&& (!x.ClienBased || ClientsOffer.List.Any(y => y.OfferId == x.OfferId && y.ClientId == client.ClientId)));
		}

		static Offer SpecialPriceOffer(Product product, Client client)
		{
			return GetOffersVisibleToClient(client, false).FirstOrDefault(x => x.ProductId == product.ProductId
				&& (x.Type == OfferType.Price || x.Type == OfferType.PriceOnly || x.Type == OfferType.QtyPrice));
		}

		// the offer's price for the client, in the unit of measure given (the base unit when none)
		public static bool ProductHasSpecialPriceForClient(Product product, Client client, out double price, UnitOfMeasure uom = null)
		{
			price = 0;
			var offer = SpecialPriceOffer(product, client);
			if (offer == null)
				return false;
			price = offer.Price / offer.Conversion * (uom != null ? uom.Conversion : 1);
			return true;
		}

		// the promotion's name the line shows, from the offer's extra fields
		public static string ReturnOfferPromoName(Product product, Client client, UnitOfMeasure uom)
		{
			var offer = SpecialPriceOffer(product, client);
			if (offer == null)
				return string.Empty;
			return DataAccess.GetSingleUDF("promoname", offer.ExtraFields);
		}

		// the offer as the lines' comments name it: its promotion's name, else what it asks and gives
		public override string ToString()
		{
			var name = DataAccess.GetSingleUDF("promoname", ExtraFields);
			if (!string.IsNullOrEmpty(name))
				return name;
			string product = Product != null ? Product.Name : ProductId.ToString(CultureInfo.InvariantCulture);
			if (FreeQty > 0)
				return product + ": buy " + MinimunQty.ToString(CultureInfo.CurrentCulture) + ", get " + FreeQty.ToString(CultureInfo.CurrentCulture);
			return product + ": " + Price.ToString("C", CultureInfo.CurrentCulture);
		}
	}
}
