/*
 * Checks how an order reaches its totals, discounts, free items, tax, truck inventory and saved
 * file, using three products and a two-unit family (Each, and Box of 24) placed in the app's
 * shared static lists. xUnit builds a new instance for each test, so the constructor runs every
 * time: it starts the host, then removes the products, units and offers left by earlier tests
 * before adding them again. Each test then makes an order for a new client, adds lines through
 * `Line` and compares the results with numbers worked out by hand. Tests in the same xUnit
 * collection do not run in parallel, which keeps them from changing this shared data at the same
 * time.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using DrameTia;
using Xunit;

namespace DordeZo.Tests
{
	// The totals of an order (units of measure, discounts, free items, tax, credits), its status, and its file.
	[Collection("DrameTia data")]
	public class OrderRulesTests
	{
		/// <summary>
		/// Soda is the only product with a unit family and the only taxable one; a box costs 1.25 ×
		/// 24 = 30.
		/// </summary>
		readonly Product soda = new Product { ProductId = 701, Name = "Soda", CategoryId = 3, PriceLevel0 = 1.25, UoMFamily = "F701", Taxable = true, Weight = 0.5f };
		readonly Product bread = new Product { ProductId = 702, Name = "Bread", CategoryId = 3, PriceLevel0 = 3 };
		readonly Product cheese = new Product { ProductId = 703, Name = "Cheese", CategoryId = 3, PriceLevel0 = 8, SoldByWeight = true, Weight = 2 };
		readonly UnitOfMeasure each = new UnitOfMeasure { Id = 7011, Name = "Each", Conversion = 1, FamilyId = "F701", IsBase = true };
		readonly UnitOfMeasure box = new UnitOfMeasure { Id = 7012, Name = "Box", Conversion = 24, FamilyId = "F701" };

		public OrderRulesTests()
		{
			// The host must be started before the lists and settings are touched, because it sets
			// the data folder and reads the settings.
			AppHost.Start();
			Product.Products.RemoveAll(x => x.ProductId >= 701 && x.ProductId <= 703);
			Product.Products.AddRange(new[] { soda, bread, cheese });
			UnitOfMeasure.List.RemoveAll(x => x.FamilyId == "F701");
			UnitOfMeasure.List.Add(each);
			UnitOfMeasure.List.Add(box);
			// This removal also clears offers 7001 and 7002 added by earlier tests, so an offer
			// only applies in the test that adds it.
			Offer.OfferList.RemoveAll(x => x.ProductId >= 701 && x.ProductId <= 703);
			Config.AllowDiscount = true;
			Config.AllowDiscountPerLine = true;
			// Tax is expected at two decimals, as the `Math.Round(..., 2)` in the tax test shows.
			Config.Round = 2;
		}

		Client NewClient(int id, bool taxable = false)
		{
			var client = new Client { ClientId = id, ClientName = "Client " + id, Taxable = taxable, TaxRate = taxable ? 0.08f : 0 };
			// Without this property the order ignores both line and order discounts, as the last
			// part of the discount test shows.
			client.ExtraPropertiesAsString = "allowDiscount=1";
			// Some client ids are used by more than one test (809, 810), so the old entry is
			// removed before the client is added again.
			Client.AllActiveClients.Remove(id);
			Client.AddClient(client);
			return client;
		}

		static OrderDetail Line(Order order, Product product, float qty, double price, UnitOfMeasure uom = null, bool credit = false)
		{
			// The price is per unit of the line: for a box line, pass the box price (30), not the
			// price of one can.
			var detail = new OrderDetail(product, qty, order) { Price = price, ExpectedPrice = price, UnitOfMeasure = uom, IsCredit = credit };
			order.AddDetail(detail);
			return detail;
		}

		[Fact]
		public void LinesArePricedInTheirUnitAndCreditsSubtract()
		{
			var order = new Order(NewClient(801), false);
			// 2 × 30 = 60, plus 3 × 1.25 = 3.75, minus the credited bread 3, gives 60.75. The item
			// count is 2 + 3 = 5, so the credit is not counted. The weight is (48 + 3) cans × 0.5
			// = 25.5.
			Line(order, soda, 2, soda.PriceLevel0 * box.Conversion, box);
			Line(order, soda, 3, soda.PriceLevel0, each);
			Line(order, bread, 1, 3, null, true);

			// 2 boxes of 24 at 1.25 each, 3 single cans, 1 bread credited
			Assert.Equal(60 + 3.75 - 3, order.CalculateItemCost(), 6);
			Assert.Equal(60.75, order.OrderTotalCost(), 6);
			Assert.Equal(5, order.CalculateOrderTotalItems());
			Assert.Equal((2 * 24 + 3) * 0.5, order.TotalWeight, 6);
		}

		[Fact]
		public void DexInEachesCountsTheCasesInEachesInItsTotal()
		{
			var order = new Order(NewClient(809), false);
			Line(order, soda, 2, soda.PriceLevel0 * box.Conversion, box);
			Line(order, soda, 3, soda.PriceLevel0, each);

			// With "EA" the DEX line gives the quantity in eaches: 2 boxes × 24 + 3 = 51.
			Assert.Contains("G84*51*", Order.DexUs(new List<Order> { order }, "EA"));
		}

		[Fact]
		public void WeighedProductsArePricedByWeightOnceDelivered()
		{
			var order = new Order(NewClient(802), false);
			var detail = Line(order, cheese, 2, 8);
			// Once a weight is set, the line is priced by it: 3.5 × 8 = 28.
			detail.Weight = 3.5f;
			Assert.Equal(28, order.CalculateItemCost(), 6);

			// a presale is priced by the product's nominal weight
			order.AsPresale = true;
			// As a presale, the line uses qty × nominal weight × price: 2 × 2 × 8 = 32.
			Assert.Equal(2 * 2 * 8, order.CalculateItemCost(), 6);
		}

		[Fact]
		public void LineAndOrderDiscountsComeOffTheTotal()
		{
			var order = new Order(NewClient(803), false);
			// 2 boxes at 30 = 60, so 10% is 6; 4 loaves = 12, less 2. The discount is 8 and the
			// total is 72 − 8 = 64.
			var cases = Line(order, soda, 2, 30, box);
			cases.Discount = 0.10;
			cases.DiscountType = DiscountType.Percent;
			var loaves = Line(order, bread, 4, 3);
			loaves.Discount = 2;
			loaves.DiscountType = DiscountType.Amount;

			// 10% of 60 and 2 off the bread
			Assert.Equal(8, order.CalculateDiscount(), 6);
			Assert.Equal(72 - 8, order.OrderTotalCost(), 6);

			// 5% more on what is left
			order.DiscountType = DiscountType.Percent;
			// The order percentage applies after line discounts: 64 × 0.05 = 3.2, giving a
			// discount of 11.2 and a total of 60.8.
			order.DiscountAmount = 0.05f;
			Assert.Equal(8 + 64 * 0.05, order.CalculateDiscount(), 6);
			Assert.Equal(64 * 0.95, order.OrderTotalCost(), 6);

			order.DiscountType = DiscountType.Amount;
			// An amount discount is taken from the 64 left after line discounts: 64 − 10 = 54.
			order.DiscountAmount = 10;
			Assert.Equal(54, order.OrderTotalCost(), 6);

			// none where the client has no discount
			var client = NewClient(804);
			client.ExtraPropertiesAsString = "";
			var none = new Order(client, false) { DiscountType = DiscountType.Amount, DiscountAmount = 5 };
			var detail = Line(none, bread, 4, 3);
			detail.Discount = 1;
			detail.DiscountType = DiscountType.Amount;
			Assert.Equal(0, none.CalculateDiscount());
			Assert.Equal(12, none.OrderTotalCost(), 6);
		}

		[Fact]
		public void QuantityOfferPricesTheLinesOnceReached()
		{
			// 27.60 a box from 10 boxes on
			Offer.AddOffer(new Offer { OfferId = 7002, ProductId = 701, Product = soda, Type = OfferType.QtyPrice, MinimunQty = 10, Price = 27.60, UnitOfMeasureId = box.Id,
				FromDate = DateTime.Today.AddDays(-1), ToDate = DateTime.Today.AddDays(1) });
			var order = new Order(NewClient(810), false);
			var cases = Line(order, soda, 5, 30, box);
			var typed = Line(order, soda, 3, 29, box);
			// Returns whether any line price changed: 5 + 3 = 8 boxes is below the minimum of 10,
			// so nothing changes.
			Assert.False(order.RecalculateDiscounts());

			cases.Qty = 7;
			// At 7 + 3 = 10 boxes the offer applies, but only to the line at list price (30). The
			// line typed at 29 keeps its price.
			Assert.True(order.RecalculateDiscounts());
			Assert.Equal(27.60, cases.Price, 6);
			Assert.True(cases.FromOfferPrice);
			Assert.Equal(29, typed.Price);

			// Falling back to 2 + 3 = 5 boxes puts the offer line back at list price, and the call
			// reports a change.
			cases.Qty = 2;
			Assert.True(order.RecalculateDiscounts());
			Assert.Equal(30, cases.Price, 6);
		}

		[Fact]
		public void TaxIsOnTheTaxedLinesAfterDiscounts()
		{
			var order = new Order(NewClient(805, true), false);
			Assert.Equal(0.08f, order.TaxRate);
			var cases = Line(order, soda, 2, 30, box);
			Line(order, bread, 5, 3);
			// The credited box is taken off the taxable base: (60 − 30) × 0.08 = 2.4. Bread (5 × 3
			// = 15) is not taxable.
			Line(order, soda, 1, 30, box, true);
			Assert.True(cases.Taxed);

			// only soda is taxable: (60 - 30) x 8%
			Assert.Equal(2.4, order.CalculateTax(), 6);
			Assert.Equal(60 + 15 - 30 + 2.4, order.OrderTotalCost(), 6);

			order.DiscountType = DiscountType.Percent;
			order.DiscountAmount = 0.10f;
			// An order discount lowers the taxed base before tax: 30 × 0.9 × 0.08 = 2.16.
			Assert.Equal(Math.Round(30 * 0.9 * 0.08, 2), order.CalculateTax(), 6);
			Assert.Equal(0.08, order.GetTaxForOneProduct(soda), 6);
			Assert.Equal(0, order.GetTaxForOneProduct(bread));

			var untaxed = new Order(NewClient(806), false);
			Line(untaxed, soda, 2, 30, box);
			Assert.Equal(0, untaxed.CalculateTax());
		}

		// a template's line built without the order (CytazoTemplateActivity) and a department line put straight in the details
		[Fact]
		public void LineAddedToAnOrderGetsItsTaxRuleAndTheProductsDefaultUnit()
		{
			// Marks Box as the default unit, so a line without a unit is expected to take it.
			box.IsDefault = true;
			var order = new Order(NewClient(810, true), false);
			var built = new OrderDetail(soda, 2, null) { Price = 30 };
			// The line was built without an order, so adding it gives it the order's tax rule and
			// the default unit: 2 × 30 × 0.08 = 4.8.
			order.AddDetail(built);
			Assert.True(built.Taxed);
			Assert.Same(box, built.UnitOfMeasure);
			Assert.Equal(4.8, order.CalculateTax(), 6);

			var department = new OrderDetail(soda, 1, order);
			order.Details.Add(department);
			Assert.Same(box, department.UnitOfMeasure);
		}

		[Fact]
		public void FreeItemsOfTheOffersAreAddedAtNoCharge()
		{
			// a box free for every 12 boxes
			Offer.AddOffer(new Offer { OfferId = 7001, ProductId = 701, Product = soda, Type = OfferType.QtyQty, MinimunQty = 12, FreeQty = 1, UnitOfMeasureId = box.Id,
				FromDate = DateTime.Today.AddDays(-1), ToDate = DateTime.Today.AddDays(1) });
			var order = new Order(NewClient(807), false);
			// 20 boxes plus 120 cans (5 boxes) make 25 boxes, which earn 2 free boxes at one per
			// 12. The charge stays 600 + 150 = 750.
			Line(order, soda, 20, 30, box);
			Line(order, soda, 5 * 24, 1.25, each);
			order.TaltavelCalculateDiscount();

			var free = order.Details.Single(x => x.IsFreeItem);
			Assert.Equal(2, free.Qty);
			Assert.Equal(0, free.Price);
			Assert.Equal(box, free.UnitOfMeasure);
			Assert.Equal(750, order.CalculateItemCost(), 6);

			// fewer boxes, fewer free
			order.Details.First(x => x.UnitOfMeasure == each).Qty = 0;
			order.SimoneCalculateDiscount();
			Assert.Equal(1, order.Details.Single(x => x.IsFreeItem).Qty);

			// figured again, not added twice
			order.TaltavelCalculateDiscount();
			Assert.Single(order.Details, x => x.IsFreeItem);
		}

		[Fact]
		public void SalesLeaveTheTruckAndVoidingPutsThemBack()
		{
			// Inventory is counted in cans. A sale of 2 boxes removes 48, a good credit of 5
			// returns them and a damaged credit returns nothing: 100 − 48 + 5 = 57.
			soda.SetCurrentInventory(100, "", DateTime.MinValue);
			var order = new Order(NewClient(808), false) { OrderType = OrderType.Order };
			var sale = Line(order, soda, 2, 30, box);
			order.UpdateInventory(sale, -1);
			var good = Line(order, soda, 5, 1.25, each, true);
			order.UpdateInventory(good, -1);
			var dump = Line(order, soda, 7, 1.25, each, true);
			dump.Damaged = true;
			order.UpdateInventory(dump, -1);
			Assert.Equal(100 - 48 + 5, soda.CurrentInventory);

			// Voiding reverses every line's inventory change and locks the order.
			order.Void();
			Assert.True(order.Voided);
			Assert.True(order.Locked());
			Assert.Equal(100, soda.CurrentInventory);
			order.ForceDelete();
		}

		[Fact]
		public void SavedOrderLoadsBackTheSame()
		{
			// The folder and list are emptied so that the reload finds only this order.
			foreach (var file in Directory.GetFiles(Config.CurrentOrdersPath))
				File.Delete(file);
			Order.Orders.Clear();

			var client = NewClient(809, true);
			var order = new Order(client, true)
			{
				OrderType = OrderType.Credit, AsPresale = true, BatchId = 31, Comments = "leave at\nthe back", PONumber = "PO-77", PrintedOrderId = "INV-5",
				ShipDate = new DateTime(2026, 12, 24), DiscountType = DiscountType.Percent, DiscountAmount = 0.05f, DiscountComment = "loyal",
				ExtraFields = "TERMS=NET 30", SignatureName = "Ann", Finished = true
			};
			// `PointF.Empty` is included in the signature, and both signatures are compared
			// through their serialized text.
			order.SignaturePoints.AddRange(new[] { new System.Drawing.PointF(1, 2), System.Drawing.PointF.Empty, new System.Drawing.PointF(3.5f, 4) });
			order.ImageList.Add("img1");
			var cases = Line(order, soda, 2, 30, box, true);
			cases.Damaged = true;
			cases.Lot = "L-9";
			cases.LotExpiration = new DateTime(2027, 1, 31);
			cases.Discount = 0.1;
			cases.DiscountType = DiscountType.Percent;
			cases.ConsignmentCountedLots["L-9"] = 4;
			cases.Ordered = 2.5f;
			// `DeliveryQty` is expected to come back as three slots, with only slot 1 set.
			cases.DeliveryQty[1] = 1;
			var loaves = Line(order, bread, 3, 3);
			loaves.RelatedOrderDetail = cases.OrderDetailId;
			loaves.Comments = "sliced";
			order.Save();
			// The total is taken before the reload, so both copies are compared under the same
			// settings.
			double total = order.OrderTotalCost();

			Order.Orders.Clear();
			DataAccess.LoadOrders();

			var loaded = Assert.Single(Order.Orders);
			Assert.NotSame(order, loaded);
			Assert.Equal(order.OrderId, loaded.OrderId);
			Assert.Equal(order.UniqueId, loaded.UniqueId);
			// The client and products are expected to be matched back to the same instances
			// already in the lists, not rebuilt.
			Assert.Same(client, loaded.Client);
			Assert.Equal(OrderType.Credit, loaded.OrderType);
			Assert.True(loaded.AsPresale && loaded.Finished && !loaded.Voided);
			Assert.Equal(31, loaded.BatchId);
			Assert.Equal("leave at\nthe back", loaded.Comments);
			Assert.Equal("PO-77", loaded.PONumber);
			Assert.Equal("INV-5", loaded.PrintedOrderId);
			Assert.Equal(order.Date, loaded.Date);
			Assert.Equal(new DateTime(2026, 12, 24), loaded.ShipDate);
			// The stored extra field `TERMS=NET 30` is read back as the order's term.
			Assert.Equal("NET 30", loaded.Term);
			Assert.Equal(order.SerializeSignatureAsString(), loaded.SerializeSignatureAsString());
			Assert.Equal(new[] { "img1" }, loaded.ImageList);
			Assert.Equal(total, loaded.OrderTotalCost(), 6);

			Assert.Equal(2, loaded.Details.Count);
			var loadedCases = loaded.FindDetail(cases.OrderDetailId);
			Assert.Same(soda, loadedCases.Product);
			Assert.Same(box, loadedCases.UnitOfMeasure);
			Assert.True(loadedCases.IsCredit && loadedCases.Damaged);
			Assert.Equal("L-9", loadedCases.Lot);
			Assert.Equal(new DateTime(2027, 1, 31), loadedCases.LotExpiration);
			Assert.Equal(4, loadedCases.ConsignmentCountedLots["L-9"]);
			Assert.Equal(new[] { 0, 1, 0 }, loadedCases.DeliveryQty);
			Assert.Same(loaded, loadedCases.Order);
			var loadedLoaves = loaded.Details.Single(x => x.Product == bread);
			Assert.Equal(cases.OrderDetailId, loadedLoaves.RelatedOrderDetail);
			Assert.Equal("sliced", loadedLoaves.Comments);

			// new lines don't take the ids of the loaded ones
			var more = Line(loaded, bread, 1, 3);
			Assert.DoesNotContain(loaded.Details.Where(x => x != more), x => x.OrderDetailId == more.OrderDetailId);

			// `ForceDelete` removes both the file and the list entry, leaving the folder empty for
			// the next test.
			loaded.ForceDelete();
			Assert.Empty(Directory.GetFiles(Config.CurrentOrdersPath));
			Assert.Empty(Order.Orders);
		}
	}
}
