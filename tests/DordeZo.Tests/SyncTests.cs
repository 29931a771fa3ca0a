/*
 * Runs the app's sync code against a CommunicatorServer on loopback that serves a fresh copy of
 * the test data folder. The constructor starts the server on a port it picks, then points Config
 * at it as salesman 1 on a registered device. Each test downloads with DataAccessEx.DownloadData,
 * which returns null on success, then changes or sends data, downloads again and checks the app's
 * static lists. Tests that save clients, orders, routes or inventory on the phone delete them at
 * the end, because those lists and their files outlive the test instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Communicator;
using DrameTia;
using Xunit;

namespace DordeZo.Tests
{
	// The app syncs with the server replacement on 127.0.0.1: its data comes into the app's lists,
	// what the app sends lands in the server's data folder, and an unknown device stays unauthorized.
	[Collection("DrameTia data")]
	public class SyncTests : IDisposable
	{
		/// <summary>
		/// A new folder per instance, so each test's server starts from unmodified data.
		/// </summary>
		readonly string root = Path.Combine(Path.GetTempPath(), "dordezo-sync-" + Guid.NewGuid().ToString("N"));
		readonly CommunicatorServer server;

		public SyncTests()
		{
			string data = Path.Combine(root, "server");
			string source = Path.Combine(AppContext.BaseDirectory, "data");
			// Copies the data folder shipped beside the test binaries, keeping its subfolders, so
			// server-side writes never touch the originals.
			foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
			{
				string target = Path.Combine(data, Path.GetRelativePath(source, file));
				Directory.CreateDirectory(Path.GetDirectoryName(target));
				File.Copy(file, target);
			}
			server = new CommunicatorServer(data, 0);
			server.Start();

			AppHost.Start();
			// The connection settings are assigned after Initialize, so they are the ones in force
			// for the test.
			Config.Initialize();
			Config.IPAddressGateway = "127.0.0.1";
			Config.Port = server.Port;
			Config.SalesmanId = 1;
			Config.DeviceId = "dev-ana-0001";
			// Reset because the unauthorized test leaves this static flag true.
			Config.AuthorizationFailed = false;
		}

		public void Dispose()
		{
			server.Stop();
		}

		[Fact]
		public void SyncLoadsTheServersClientsAndProducts()
		{
			Assert.Null(DataAccessEx.DownloadData(true, true));

			// The server data holds five clients and five products, compared in sorted order
			// because list order isn't asserted.
			Assert.Equal(new[] { 1001, 1002, 1003, 1004, 1005 }, Client.Clients.Select(x => x.ClientId).OrderBy(x => x));
			Assert.Equal("Corner Market", Client.Find(1001).ClientName);
			Assert.Equal(new[] { 101, 102, 103, 201, 202 }, Product.Products.Select(x => x.ProductId).OrderBy(x => x));
			Assert.Equal(1.25, Product.Find(101).PriceLevel0);
			Assert.Equal(96, Product.Find(101).RequestedLoadInventory);
			Assert.Equal("A", Config.InvoicePrefix);

			// Clearing the lists and re-running Initialize must rebuild them from what the
			// download kept on the phone, five of each.
			Client.Clear();
			Product.Clear();
			DataAccessEx.Initialize();
			Assert.Equal(5, Client.Clients.Count);
			Assert.Equal(5, Product.Products.Count);
		}

		// a client made on the phone stays until the server has it, the load the truck took is not offered again and a
		// delivery taken with it stays on the route
		[Fact]
		public void SyncKeepsTheClientsMadeOnThePhoneTheAcceptedLoadAndItsDeliveries()
		{
			Assert.Null(DataAccessEx.DownloadData(false, true));
			// The download leaves a load waiting to be accepted.
			Assert.True(DataAccess.PendingLoadToAccept);
			var client = new Client { ClientId = Client.NextAddedId() - 1, ClientName = "Harbor Bakery", UniqueId = Guid.NewGuid().ToString("N") };
			Client.AddClient(client);
			Client.Save();
			// Accepting the load: each product's requested quantity is added as loaded inventory,
			// then the pending flag is cleared by hand.
			foreach (var product in Product.Products)
				product.AddLoadedInventory(product.RequestedLoadInventory, null);
			DataAccess.PendingLoadToAccept = false;
			var order = new Order(Client.Find(1001), true);
			// A route stop marked FromDelivery ties the order to the delivery route.
			RouteEx.Routes.Add(new RouteEx { Id = 9100, Date = DateTime.Today, Client = order.Client, Order = order, Stop = 1, FromDelivery = true });

			// The second download must keep the phone's client as the same object, not bring the
			// load back as pending, and leave the order a delivery.
			Assert.Null(DataAccessEx.DownloadData(false, true));
			Assert.Same(client, Client.Find(client.ClientId));
			Assert.False(DataAccess.PendingLoadToAccept);
			Assert.True(order.IsDelivery);

			// Cleanup deletes the order, routes and client and saves an empty inventory, so the
			// files don't reach later tests.
			order.ForceDelete();
			RouteEx.ClearAll();
			Client.Remove(client);
			Client.Save();
			ProductInventory.ClearAll();
			DataAccessEx.SaveInventory();
		}

		// a restart reads back what the phone kept: its client still editable, departments, the company's trucks, the
		// stop of a delivery taken with the load and the server's version
		[Fact]
		public void RestartReadsBackWhatThePhoneKept()
		{
			Assert.Null(DataAccessEx.DownloadData(false, false));
			var client = new Client { ClientId = Client.NextAddedId() - 1, ClientName = "Harbor Bakery", UniqueId = Guid.NewGuid().ToString("N"), Editable = true };
			Client.AddClient(client);
			Client.Save();
			ClientDepartment.AddDepartment("Dairy", client);
			var order = new Order(Client.Find(1001), true);
			order.Save();
			RouteEx.Routes.Add(new RouteEx { Id = 9100, Date = DateTime.Today, Client = order.Client, Order = order, Stop = 1, FromDelivery = true });
			RouteEx.Save();

			// Clearing the lists, trucks and stored version, then running both Initialize calls,
			// acts as a restart that can only read from the phone's files.
			Client.Clear();
			ClientDepartment.Clear();
			Truck.Trucks.Clear();
			DataAccess.CommunicatorVersion = null;
			Config.Initialize();
			DataAccessEx.Initialize();

			Assert.True(Client.Find(client.ClientId).Editable);
			Assert.Equal("Dairy", Assert.Single(Client.Find(client.ClientId).Departments).Name);
			Assert.Equal("Truck 10", Assert.Single(Truck.Trucks).Name);
			Assert.True(Order.Orders.Single(x => x.UniqueId == order.UniqueId).IsDelivery);
			// The version comes back equal to the server's, so it too was kept on the phone.
			Assert.Equal(CommunicatorServer.Version, DataAccess.CommunicatorVersion);

			Order.Orders.Single(x => x.UniqueId == order.UniqueId).ForceDelete();
			RouteEx.ClearAll();
			ClientDepartment.Clear();
			ClientDepartment.Save();
			Client.Remove(Client.Find(client.ClientId));
			Client.Save();
		}

		[Fact]
		public void SyncLoadsTheClientsRetailPrices()
		{
			Assert.Null(DataAccessEx.DownloadData(false, false));

			var client = Client.Find(1001);
			// The client's retail level must be present and of the NewPricing type, and its price
			// for product 101 is 1.99.
			Assert.Contains(RetailPriceLevel.Pricelist, x => x.Id == client.RetailPriceLevelId && x.RetailPriceLevelType == RetailPriceLevelType.NewPricing);
			Assert.Equal(1.99, RetailProductPrice.Pricelist.Single(x => x.RetailPriceLevelId == client.RetailPriceLevelId && x.ProductId == 101).Price);

			// After the retail prices are cleared, Initialize reloads the five stored ones.
			RetailProductPrice.Clear(0);
			DataAccessEx.Initialize();
			Assert.Equal(5, RetailProductPrice.Pricelist.Count);
		}

		[Fact]
		public void SentOrderReachesTheServersDataFolder()
		{
			Assert.Null(DataAccessEx.DownloadData(false, false));
			var client = Client.Find(1002);
			var batch = new Batch(client);
			// The batch is saved first and its Id put on the order, which is then saved so it is
			// on the phone when the batch is sent.
			batch.Save();
			var order = new Order(client, true) { BatchId = batch.Id };
			order.AddDetail(new OrderDetail(Product.Find(201), 12, order));
			order.Save();

			DataAccess.SendTheOrders(new[] { batch });

			string orders = Path.Combine(server.Company.ReceivedFolder, "orders");
			// The server's received orders folder holds exactly one file, and a sent batch leaves
			// Batch.List.
			Assert.Single(Directory.GetFiles(orders));
			Assert.DoesNotContain(Batch.List, x => x.Id == batch.Id);
		}

		// Lakeside Gas pays 50.00 of A-0998 (95.40) and Corner Market all of A-0995 (60.00)
		[Fact]
		public void PaymentSentComesOffTheInvoiceAtTheNextSync()
		{
			// as the company's settings.txt has it: the invoices come with their balances
			Config.ShowInvoiceTotal = true;
			Assert.Null(DataAccessEx.DownloadData(false, false));
			// Pays 50.00 of A-0998 and all 60.00 of A-0995 in cash, one payment per invoice, with
			// the invoice id written in invariant culture.
			foreach (var paid in new[] { Tuple.Create("A-0998", 50.0), Tuple.Create("A-0995", 60.0) })
			{
				var invoice = Invoice.OpenInvoices.Single(x => x.InvoiceNumber == paid.Item1);
				var payment = new InvoicePayment(invoice.Client) { InvoicesId = invoice.InvoiceId.ToString(CultureInfo.InvariantCulture) };
				payment.Components.Add(new PaymentComponent { Amount = paid.Item2, PaymentMethod = "Cash" });
				payment.Save();
			}

			// Balances change only on the server, so a second download is needed to see them.
			DataAccess.SendInvoicePayments(new Dictionary<string, double>());
			Assert.Null(DataAccessEx.DownloadData(false, false));

			// 95.40 − 50.00 = 45.40 stays open, while A-0995, paid to zero, drops out of the open
			// invoices.
			Assert.Equal(45.40, Invoice.OpenInvoices.Single(x => x.InvoiceNumber == "A-0998").Balance, 2);
			Assert.DoesNotContain(Invoice.OpenInvoices, x => x.InvoiceNumber == "A-0995");
		}

		// Corner Market pays A-0991 (120.00) and A-0995 (60.00) with 150.00 cash and a 30.00 check: both are paid off
		[Fact]
		public void PaymentOfTwoComponentsOverTwoInvoicesPaysBoth()
		{
			Config.ShowInvoiceTotal = true;
			Assert.Null(DataAccessEx.DownloadData(false, false));
			// One payment lists both invoice ids, comma-separated, and its two components total
			// 150 + 30 = 180, the 120.00 + 60.00 owed.
			var payment = new InvoicePayment(Client.Find(1001)) { InvoicesId = "5001,5002" };
			payment.Components.Add(new PaymentComponent { Amount = 150, PaymentMethod = "Cash" });
			payment.Components.Add(new PaymentComponent { Amount = 30, PaymentMethod = "Check", Ref = "881" });
			payment.Save();

			DataAccess.SendInvoicePayments(new Dictionary<string, double>());
			Assert.Null(DataAccessEx.DownloadData(false, false));

			Assert.DoesNotContain(Invoice.OpenInvoices, x => x.InvoiceNumber == "A-0991" || x.InvoiceNumber == "A-0995");
		}

		// Sunrise Deli's note edited and Westside School's location set on the phone come back at the next sync
		[Fact]
		public void ClientNoteAndLocationSentComeBackAtTheNextSync()
		{
			Assert.Null(DataAccessEx.DownloadData(false, false));
			var client = Client.Find(1002);
			client.Notes = "Gate code 4471";
			// The note is sent through NetAccess and the location through DataAccess, and the
			// inserted coordinates must come back at the next download as Latitude and Longitude.
			NetAccess.UpdateClientNote(client);
			client = Client.Find(1005);
			client.InsertedLatitude = 39.7817;
			client.InsertedLongitude = -89.6512;
			DataAccess.SendClientLocation(client);
			Assert.Null(DataAccessEx.DownloadData(false, false));

			Assert.Equal("Gate code 4471", Client.Find(1002).Notes);
			Assert.Equal(39.7817, Client.Find(1005).Latitude);
			Assert.Equal(-89.6512, Client.Find(1005).Longitude);
		}

		[Fact]
		public void WrongAuthStringLeavesTheAppUnauthorized()
		{
			// A device id the server doesn't know.
			Config.DeviceId = "not-registered";

			DataAccess.CheckAuthorization();

			Assert.True(Config.AuthorizationFailed);
			// Once unauthorized, a download returns an error instead of null.
			Assert.NotNull(DataAccessEx.DownloadData(false, false));
			string file = Path.Combine(root, "orders.zip");
			File.WriteAllText(file, "orders");
			// Sending is refused with AuthorizationException before the server makes a received
			// orders folder, and the file's text doesn't matter to these checks.
			Assert.Throws<AuthorizationException>(() => NetAccess.SendTheOrders(file));
			Assert.False(Directory.Exists(Path.Combine(server.Company.ReceivedFolder, "orders")));
		}
	}
}
