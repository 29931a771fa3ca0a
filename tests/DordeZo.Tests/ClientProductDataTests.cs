/*
 * xUnit tests that feed field rows into the DataAccess readers and then check the Client and
 * Product objects those readers build. The tests share static state (the Client store,
 * Product.Products) and data files under Config paths. The xUnit collection attribute stops the
 * tests in this class from running in parallel with each other.
 */
using System;
using System.IO;
using System.Linq;
using DrameTia;
using Xunit;

namespace DordeZo.Tests
{
	// Rows of the server's data read by the DataAccess readers, kept by the app and read back.
	[Collection("DrameTia data")]
	public class ClientProductDataTests
	{
		/// <summary>
		/// xUnit builds a new instance for each test, so AppHost.Start runs before every test.
		/// </summary>
		public ClientProductDataTests()
		{
			AppHost.Start();
		}

		static string Row(params string[] values)
		{
			// Character 20 is the field separator, the same one the client test splits store-file
			// lines on.
			return string.Join(((char)20).ToString(), values);
		}

		static string[] ClientRow()
		{
			// Fields are positional. The pipe-separated address stays one field, and the
			// "key=value|key=value" field yields DUNS plus extra properties. Day-one ticks for
			// 8:00 and 12:00 fill the first time window.
			return new[] { "12", "Corner Store", "1 Main St|Apt 2|Town|ST|11111", "3", "back door", "Ann", "555-1234", "", "C-12", "150.5", "4", "1",
				"DUNS=998877|email=ann@store.com", "40.5", "-73.25", "0.08", "OneOrder=yes", "1", "PO Box 9", "LIC-9", "V-7", "call first", "500", "U-12", "2",
				new DateTime(1, 1, 1, 8, 0, 0).Ticks.ToString(), new DateTime(1, 1, 1, 12, 0, 0).Ticks.ToString(), "0", "0", "1" };
		}

		static void CheckClient(Client client)
		{
			Assert.NotNull(client);
			Assert.Equal("Corner Store", client.ClientName);
			Assert.Equal("1 Main St|Apt 2|Town|ST|11111", client.ShipToAddress);
			Assert.Equal(3, client.PriceLevel);
			Assert.Equal(4, client.CategoryId);
			Assert.True(client.OverCreditLimit);
			// DUNS is taken out into its own property, so the next check expects it gone from the
			// extras.
			Assert.Equal("998877", client.DUNS);
			Assert.DoesNotContain(client.ExtraProperties, x => x.Item1 == "DUNS");
			Assert.Contains(client.ExtraProperties, x => x.Item1 == "email" && x.Item2 == "ann@store.com");
			Assert.Equal(0.08f, client.TaxRate);
			Assert.True(client.OneOrderPerDepartment);
			Assert.True(client.OneDoc);
			Assert.Equal("PO Box 9", client.BillToAddress);
			Assert.Equal("LIC-9", client.LicenceNumber);
			Assert.Equal(500, client.CreditLimit);
			Assert.Equal("U-12", client.UniqueId);
			Assert.Equal(2, client.RetailPriceLevelId);
			Assert.Equal(8, client.StartTimeWindows1.Hour);
			Assert.Equal(12, client.EndTimeWindows1.Hour);
			Assert.True(client.Taxable);
			Assert.False(client.SalesmanClient);
		}

		[Fact]
		public void ClientRowIsReadAndComesBackFromTheStoreFile()
		{
			// Clearing first keeps clients left by other tests from satisfying Find(12).
			Client.Clear();

			DataAccess.CreateClient(ClientRow(), false);
			CheckClient(Client.Find(12));

			// Save writes to Config.ClientStoreFile before the clear. The null check then shows
			// that the later Find(12) can only succeed by reading that file back.
			Client.Save();
			Client.Clear();
			Assert.Null(Client.Find(12));

			foreach (var line in File.ReadAllLines(Config.ClientStoreFile))
				DataAccess.CreateClient(line.Split((char)20), false);
			CheckClient(Client.Find(12));
		}

		[Fact]
		public void ProductRowIsReadWithItsUnitsOfMeasure()
		{
			// The unit file must exist before Initialize. Both units share family FAM1 with
			// product 7, and the Case row with conversion 24 is the one expected as the default.
			File.WriteAllLines(Path.Combine(Config.DataPath, "unitofmeasures.cvs"), new[] { Row("1", "Each", "1", "FAM1", "1", "0", "E"), Row("2", "Case", "24", "FAM1", "0", "1", "C") });
			File.WriteAllLines(Config.ProductStoreFile, new[] { Row("7", "Cola 12oz", "C-7", "0123456789", "2", "1.25", "1.00", "FAM1", "1", "0", "0.75", "24", "0.80", "1", "relateditem=8"),
				Row("8", "Cola Crate", "CR-8", "", "0", "5", "5", "", "0", "0", "0", "", "5", "0") });

			DataAccessEx.Initialize();

			var product = Product.Find(7);
			Assert.NotNull(product);
			Assert.Equal("Cola 12oz", product.Name);
			Assert.Equal("0123456789", product.Upc);
			Assert.Equal(1.25, product.PriceLevel0);
			Assert.True(product.Taxable);
			Assert.True(product.UseLot);
			Assert.Equal(24, product.CaseCount);
			Assert.Equal(new[] { "Case", "Each" }, product.UnitOfMeasures.Select(x => x.Name).OrderBy(x => x).ToArray());
			Assert.Equal(24, product.UnitOfMeasures.First(x => x.IsDefault).Conversion);
			Assert.Contains(product.ExtraProperties, x => x.Item1 == "relateditem" && x.Item2 == "8");

			// a product out of every category is found only when asked for
			Assert.Null(Product.Find(8));
			Assert.NotNull(Product.Find(8, true));
		}

		// the server's CATEGORYPRODUCTS rows: an order for a client of a client category lists its category's products only
		[Fact]
		public void ClientOfAClientCategoryIsOfferedOnlyItsCategorysProducts()
		{
			// Removing ids 721 and 722 first keeps repeated runs from adding duplicates to the
			// shared static list.
			Product.Products.RemoveAll(x => x.ProductId == 721 || x.ProductId == 722);
			Product.Products.Add(new Product { ProductId = 721, Name = "Juice", CategoryId = 3 });
			Product.Products.Add(new Product { ProductId = 722, Name = "Crackers", CategoryId = 3 });
			// Product 721 is paired with category 5 and product 722 with category 6. Both products
			// share CategoryId 3, so only these rows can separate them for the category-5 client.
			DataAccess.CreateCategoryProduct(new[] { "1", "721", "5" });
			DataAccess.CreateCategoryProduct(new[] { "2", "722", "6" });

			var order = new Order(new Client { ClientId = 821, ClientName = "School", CategoryId = 5 }, false) { AsPresale = true };
			Assert.Equal(new[] { "Juice" }, Product.GetProductListForOrder(order, false, 0).Select(x => x.Name).ToArray());
		}
	}
}
