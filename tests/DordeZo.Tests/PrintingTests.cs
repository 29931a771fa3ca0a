/*
 * Sends one two-line order through each named printer to a local PrinterListener and reads back
 * the job it stores, then renders the same order as a PDF and reads it back with PdfPig. The
 * constructor builds the order, 3 cans at 2.50 and 2 bags at 1.25 for a total of 10.00, and points
 * PrinterProvider at the listener's port. Printers are picked by name through PrinterToUse and
 * CurrentPrinter. xUnit makes a new instance for each test, so every test has its own listener,
 * folder and order, and Dispose closes the listener.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using DrameTia;
using Printer;
using UglyToad.PdfPig;
using Xunit;

namespace DordeZo.Tests
{
	// Each printer prints an order of two lines to the printer stand-in on 127.0.0.1, and the PDF provider writes
	// the order as a PDF: both hold the client, the products, their quantities and the total.
	[Collection("DrameTia data")]
	public class PrintingTests : IDisposable
	{
		/// <summary>
		/// An empty subclass, so that GetOrderPdf can be handed an activity object.
		/// </summary>
		class PrintTestActivity : CalbeRix.ElmetroActivity
		{
		}

		/// <summary>
		/// A unique folder per instance keeps the jobs of different tests apart.
		/// </summary>
		readonly string folder = Path.Combine(Path.GetTempPath(), "dordezo-printer-" + Guid.NewGuid().ToString("N"));
		readonly PrinterListener printer;
		readonly Order order;

		public PrintingTests()
		{
			AppHost.Start();
			// Fixes the culture so amounts format as $10.00 whatever the machine's settings.
			CultureInfo.CurrentCulture = new CultureInfo("en-US");
			Config.Round = 2;

			// Port 0 is passed in and the listener's actual Port is read back into the printer
			// address.
			printer = new PrinterListener(0, folder);
			PrinterProvider.PrinterAddress = "127.0.0.1:" + printer.Port;

			var client = new Client { ClientId = 901, ClientName = "Corner Market", ShipToAddress = "12 Main St||Springfield|IL|62701" };
			order = new Order(client, false) { PrintedOrderId = "INV-77" };
			var cola = new Product { ProductId = 911, Name = "Cola Can", Code = "C911" };
			var chips = new Product { ProductId = 912, Name = "Chips Bag", Code = "C912" };
			order.AddDetail(new OrderDetail(cola, 3, order) { Price = 2.5 });
			order.AddDetail(new OrderDetail(chips, 2, order) { Price = 1.25 });
		}

		public void Dispose()
		{
			printer.Dispose();
		}

		[Theory]
		[InlineData("ZebraFourInchesPrinter1")]
		[InlineData("RetailPricePrinter")]
		[InlineData("ValtenexPrinter")]
		[InlineData("DorneTecPrinter")]
		[InlineData("EvlaVoPrinter")]
		[InlineData("ButlerPrinter")]
		[InlineData("GarriVoPrinter")]
		[InlineData("DiscountPerLinePrinter")]
		[InlineData("AssetTrackingPrinter")]
		public void ThePrinterReceivesTheOrder(string printerName)
		{
			PrinterProvider.PrinterToUse = printerName;
			var current = PrinterProvider.CurrentPrinter();
			// The name given to PrinterToUse must resolve to a printer class of exactly that name.
			Assert.Equal(printerName, current.GetType().Name);

			Assert.True(current.PrintOrder(order, false));

			string job = printer.WaitForJob(TimeSpan.FromSeconds(10));
			Assert.NotNull(job);
			string text = File.ReadAllText(job);
			// Every printer in the list is expected to emit ZPL: the job opens with ^XA, closes
			// with ^XZ and prints each field as ^FD…^FS.
			Assert.StartsWith("^XA", text);
			Assert.EndsWith("^XZ", text);
			Assert.Contains("^FDCorner Market^FS", text);
			Assert.Contains("Cola Can", text);
			Assert.Contains("Chips Bag", text);
			// The quantities are printed as fields of their own, 3 and 2.
			Assert.Contains("^FD3^FS", text);
			Assert.Contains("^FD2^FS", text);
			Assert.Contains("$10.00", text);
		}

		[Fact]
		public void ButlerPrinterTotalsAProductSoldInTwoUnitsOnce()
		{
			var each = new UnitOfMeasure { Id = 9131, Name = "Each", Conversion = 1, FamilyId = "F913", IsBase = true };
			var box = new UnitOfMeasure { Id = 9132, Name = "Box", Conversion = 12, FamilyId = "F913" };
			// The unit list is static, so family F913 is cleared before its box of 12 and its each
			// are added.
			UnitOfMeasure.List.RemoveAll(x => x.FamilyId == "F913");
			UnitOfMeasure.List.Add(each);
			UnitOfMeasure.List.Add(box);
			var water = new Product { ProductId = 913, Name = "Water Bottle", Code = "C913", UoMFamily = "F913" };
			var boxes = new Order(order.Client, false) { PrintedOrderId = "INV-78" };
			// One box at 12.00 and twelve each at 1.00 are the same product sold in two units.
			boxes.AddDetail(new OrderDetail(water, 1, boxes) { Price = 12, UnitOfMeasure = box });
			boxes.AddDetail(new OrderDetail(water, 12, boxes) { Price = 1, UnitOfMeasure = each });
			PrinterProvider.PrinterToUse = "ButlerPrinter";

			Assert.True(PrinterProvider.CurrentPrinter().PrintOrder(boxes, false));

			string text = File.ReadAllText(printer.WaitForJob(TimeSpan.FromSeconds(10)));
			// The Butler printer is expected to merge them into one line of 1 × 12 + 12 = 24 units
			// worth 24.00, printing neither line's own 12.00 nor 36.00.
			Assert.Contains("^FD24^FS", text);
			Assert.Contains("$24.00", text);
			Assert.DoesNotContain("$12.00", text);
			Assert.DoesNotContain("$36.00", text);
		}

		[Fact]
		public void NoPrinterListeningIsAFailedPrint()
		{
			// Binding to port 0 and stopping at once gives a port with nothing listening, so the
			// connection is refused and PrintOrder must return false rather than throw.
			var closed = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
			closed.Start();
			PrinterProvider.PrinterAddress = "127.0.0.1:" + ((System.Net.IPEndPoint)closed.LocalEndpoint).Port;
			closed.Stop();
			PrinterProvider.PrinterToUse = "ZebraFourInchesPrinter1";

			Assert.False(PrinterProvider.CurrentPrinter().PrintOrder(order, false));
		}

		[Fact]
		public void ThePdfOfTheOrderHoldsItsLinesAndTotal()
		{
			// The PDF header takes the company from CompanyInfo.SelectedCompany, which is static,
			// so each test sets it.
			CompanyInfo.SelectedCompany = new CompanyInfo { CompanyName = "DordeZo Foods", CompanyAddress1 = "1 Depot Rd" };
			string file = new DefaultPdfProvider().GetOrderPdf(order, new PrintTestActivity());

			using (var pdf = PdfDocument.Open(file))
			{
				// Words are kept as a list as well as joined, so "3" and "2" are checked as whole
				// words rather than matched inside other numbers.
				var words = pdf.GetPages().SelectMany(x => x.GetWords()).Select(x => x.Text).ToList();
				string text = string.Join(" ", words);
				Assert.Contains("DordeZo Foods", text);
				Assert.Contains("Corner Market", text);
				Assert.Contains("Cola Can", text);
				Assert.Contains("Chips Bag", text);
				Assert.Contains("INV-77", text);
				// Line totals: 3 × 2.50 = 7.50 and 2 × 1.25 = 2.50.
				Assert.Contains("$7.50", text);
				Assert.Contains("$2.50", text);
				Assert.Contains("3", words);
				Assert.Contains("2", words);
				Assert.Contains("$10.00", text);
			}
		}

		[Fact]
		public void ThePdfOfAnOrderPaidInCashAndCheckHoldsBothParts()
		{
			CompanyInfo.SelectedCompany = new CompanyInfo { CompanyName = "DordeZo Foods", CompanyAddress1 = "1 Depot Rd" };
			var payment = new InvoicePayment(order.Client) { OrderId = order.UniqueId };
			payment.Components.Add(new PaymentComponent { PaymentMethod = "Cash", Amount = 4 });
			payment.Components.Add(new PaymentComponent { PaymentMethod = "Check", Amount = 3.35 });
			// The order and payment go into the static lists so the PDF provider can find the
			// payment by OrderId; the finally block removes them whatever the outcome.
			Order.Orders.Add(order);
			InvoicePayment.List.Add(payment);
			try
			{
				string file = new DefaultPdfProvider().GetOrderPdf(order, new PrintTestActivity());
				using (var pdf = PdfDocument.Open(file))
				{
					string text = string.Join(" ", pdf.GetPages().SelectMany(x => x.GetWords()).Select(x => x.Text));
					// The components add to 4.00 + 3.35 = 7.35 paid, leaving 10.00 − 7.35 = 2.65.
					Assert.Contains("$7.35", text);
					Assert.Contains("$2.65", text);
				}
			}
			finally
			{
				Order.Orders.Remove(order);
				InvoicePayment.List.Remove(payment);
			}
		}
	}
}
