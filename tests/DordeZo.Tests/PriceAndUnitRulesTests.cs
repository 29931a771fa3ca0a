/*
 * Checks which unit price the product and offer lookups give a client, and which list price an
 * order line keeps. Each test rebuilds product 501 with a two-unit family in which a box holds 24
 * each. It prices that product for clients made in the test, so each expected price follows from
 * the price entries and offers that test adds.
 */
using System;
using System.Linq;
using DrameTia;
using Xunit;

namespace DordeZo.Tests
{
	// The price a client pays (own price, price level, list price, offers) and the units of measure.
	[Collection("DrameTia data")]
	public class PriceAndUnitRulesTests
	{
		readonly Product cola = new Product { ProductId = 501, Name = "Cola", CategoryId = 2, PriceLevel0 = 1.25, UoMFamily = "F501" };
		readonly UnitOfMeasure each = new UnitOfMeasure { Id = 5011, Name = "Each", Conversion = 1, FamilyId = "F501", IsBase = true };
		readonly UnitOfMeasure box = new UnitOfMeasure { Id = 5012, Name = "Box", Conversion = 24, FamilyId = "F501", IsDefault = true };

		public PriceAndUnitRulesTests()
		{
			// The product, price, offer and unit lists are static and outlive a test instance, so
			// anything left for product 501 or family F501 is removed before fresh copies are
			// added. The shared collection name keeps xUnit from running these classes in parallel
			// over the same lists.
			Product.Products.RemoveAll(x => x.ProductId == cola.ProductId);
			Product.Products.Add(cola);
			ProductPrice.Pricelist.RemoveAll(x => x.ProductId == cola.ProductId);
			Offer.OfferList.RemoveAll(x => x.ProductId == cola.ProductId);
			UnitOfMeasure.List.RemoveAll(x => x.FamilyId == "F501");
			UnitOfMeasure.List.Add(each);
			UnitOfMeasure.List.Add(box);
		}

		[Fact]
		public void ClientPaysItsOwnPriceElseItsLevelElseTheListPrice()
		{
			var client = new Client { ClientId = 601, PriceLevel = 3 };
			// With no price entries the lookup falls back to the product's PriceLevel0, 1.25.
			Assert.Equal(1.25, Product.GetPriceForProduct(cola, client));

			ProductPrice.Add(new ProductPrice { ProductId = 501, IsBasedOnPriceLevel = true, PriceLevelId = 3, Price = 1.10 });
			ProductPrice.Add(new ProductPrice { ProductId = 501, IsBasedOnPriceLevel = true, PriceLevelId = 4, Price = 0.90 });
			// The level 3 entry, 1.10, wins for client 601 and the level 4 entry is ignored;
			// client 602, made without a price level, still gets 1.25.
			Assert.Equal(1.10, Product.GetPriceForProduct(cola, client));
			Assert.Equal(1.25, Product.GetPriceForProduct(cola, new Client { ClientId = 602 }));

			ProductPrice.Add(new ProductPrice { ProductId = 501, ClientId = 601, Price = 1.05 });
			// An entry for the client itself, 1.05, outranks its level entry of 1.10.
			Assert.Equal(1.05, Product.GetPriceForProduct(cola, client));
		}

		[Fact]
		public void OfferPriceGoesToTheUnitAskedForAndOnlyToItsClients()
		{
			var client = new Client { ClientId = 611 };
			var other = new Client { ClientId = 612 };
			// The offer runs from yesterday to tomorrow, so today falls inside it, and its price
			// is for a box.
			Offer.AddOffer(new Offer { OfferId = 5001, ProductId = 501, Product = cola, Type = OfferType.Price, Price = 21.60, UnitOfMeasureId = box.Id,
				FromDate = DateTime.Today.AddDays(-1), ToDate = DateTime.Today.AddDays(1), ClienBased = true });
			ClientsOffer.AddClientsOffer(new ClientsOffer { OfferId = 5001, ClientId = 611 });

			double price;
			// Asked in each, the box price is divided by the box's conversion: 21.60 / 24 = 0.90.
			Assert.True(Offer.ProductHasSpecialPriceForClient(cola, client, out price, each));
			Assert.Equal(0.90, price, 6);
			Assert.True(Offer.ProductHasSpecialPriceForClient(cola, client, out price, box));
			Assert.Equal(21.60, price, 6);
			// Client 612 has no ClientsOffer row for offer 5001, so the offer doesn't apply to it.
			Assert.False(Offer.ProductHasSpecialPriceForClient(cola, other, out price));
		}

		// the list price DiscountPerLinePrinter prints (L.PRICE) beside the price the line is sold at, in the line's unit
		[Fact]
		public void LineCarriesItsProductsListPriceFromWhenItIsPriced()
		{
			var detail = new OrderDetail(cola, 3, null) { Price = 1.05 };
			// The line takes its list price from PriceLevel0 when it is priced.
			Assert.Equal(1.25, detail.ListPrice);

			cola.PriceLevel0 = 1.30;
			detail.Price = 1.00;
			// After the product's list price changes to 1.30 and the line is priced again, the
			// line still carries the 1.25 it took first.
			Assert.Equal(1.25, detail.ListPrice);

			var caseLine = new OrderDetail(cola, 2, null) { UnitOfMeasure = box, Price = 21.60 };
			// In boxes the list price scales by the conversion and uses the now current 1.30: 1.30
			// × 24 = 31.20.
			Assert.Equal(31.20, caseLine.ListPrice, 6);

			// a screen that sets the price before the unit, and the line read back from its saved text
			var pricedFirst = new OrderDetail(cola, 2, null) { Price = 21.60, UnitOfMeasure = box };
			Assert.Equal(31.20, pricedFirst.ListPrice, 6);
			AppHost.Start();
			var order = new Order(new Client { ClientId = 603 }, false);
			order.AddDetail(pricedFirst);
			order.Save();
			Order.AddOrderFromFile(order.Filename);
			var loaded = Order.Orders.Last();
			// The saved and reloaded line keeps the box list price.
			Assert.Equal(31.20, loaded.Details.Single().ListPrice, 6);
			// Removes the saved file and the reloaded copy so later tests don't see this order.
			order.ForceDelete();
			Order.Orders.Remove(loaded);
		}
	}
}
