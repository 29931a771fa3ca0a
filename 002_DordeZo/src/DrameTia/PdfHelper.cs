/*
 * Turns orders, consignments, invoices and transfer lines into files and hands them to Android.
 * The provider writes each file and returns its path. ShowPdf opens that path in a viewer through
 * an ActionView intent, and SendByEmail attaches it to a send intent offered through a chooser.
 * Both take the activity that starts the intent. Order mails can also carry Excel files that
 * DataAccess makes from each saved order, as the FileFormat asks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Android.Content;
using CalbeRix;

namespace DrameTia
{
	// the files a document is sent as
	public enum FileFormat
	{
		Pdf,
		Xlsx,
		/// <summary>
		/// All sends both the PDF and the Excel files; Pdf skips the Excel part and Xlsx skips the
		/// PDF.
		/// </summary>
		All
	}

	// The screens' PDFs: made by the provider, shown in the device's PDF viewer or sent by email.
	public static class PdfHelper
	{
		/// <summary>
		/// Each access builds a new DefaultPdfProvider, so nothing is kept between calls.
		/// </summary>
		static IPdfProvider Provider
		{
			get { return new DefaultPdfProvider(); }
		}

		public static string GetOrderPdf(Order order, ElmetroActivity activity)
		{
			return Provider.GetOrderPdf(order, activity);
		}

		public static string GetOrdersPdf(List<Order> orders, ElmetroActivity activity)
		{
			return Provider.GetOrdersPdf(orders, activity);
		}

		public static string GetConsignmentPdf(Order order, bool counting, ElmetroActivity activity)
		{
			return Provider.GetConsignmentPdf(order, counting, activity);
		}

		public static void ShowOrderPdf(Order order, ElmetroActivity activity)
		{
			ShowPdf(GetOrderPdf(order, activity), activity);
		}

		public static void ShowOrdersPdf(List<Order> orders, ElmetroActivity activity)
		{
			ShowPdf(GetOrdersPdf(orders, activity), activity);
		}

		public static void ShowConsignmentPdf(Order order, bool counting, ElmetroActivity activity)
		{
			ShowPdf(GetConsignmentPdf(order, counting, activity), activity);
		}

		public static void SendOrderByEmail(Order order, ElmetroActivity activity, FileFormat format = FileFormat.Pdf)
		{
			SendOrdersByEmail(new List<Order> { order }, activity, format);
		}

		// the PDF of the orders, or the Excel file the server makes of them, or both
		public static void SendOrdersByEmail(List<Order> orders, ElmetroActivity activity, FileFormat format = FileFormat.Pdf)
		{
			// Orders without a printed id are left out of the subject: ids "A1", "" and "B2" give
			// "A1, B2", and with no ids the subject is the vendor name alone.
			string subject = string.Join(", ", orders.Select(x => x.PrintedOrderId).Where(x => !string.IsNullOrEmpty(x)));
			subject = Config.VendorName + (string.IsNullOrEmpty(subject) ? string.Empty : " " + subject);
			// The recipient comes from the first order's client, so the list must not be empty and
			// every file goes to that one client.
			var client = orders[0].Client;
			if (format != FileFormat.Xlsx)
				SendByEmail(activity, client, subject, orders.Count == 1 ? GetOrderPdf(orders[0], activity) : GetOrdersPdf(orders, activity), null);
			if (format != FileFormat.Pdf)
			{
				foreach (var order in orders)
				{
					order.Save();
					// An order without a printed id gets a random 32-digit hex name, so files of
					// such orders don't overwrite each other.
					string excel = Path.Combine(Config.ElmetroStorage, string.Format("order {0}.xlsx", string.IsNullOrEmpty(order.PrintedOrderId) ? Guid.NewGuid().ToString("N") : order.PrintedOrderId));
					DataAccess.GetExcelFile(order.Filename, excel);
					// Each Excel file opens its own mail chooser, after the PDF one when the
					// format is All.
					SendByEmail(activity, client, subject, excel, null);
				}
			}
		}

		public static void SendConsignmentByEmail(Order order, bool counting, ElmetroActivity activity)
		{
			SendByEmail(activity, order.Client, Config.VendorName + " " + order.PrintedOrderId, GetConsignmentPdf(order, counting, activity), null);
		}

		public static void SendInvoiceByEmail(Invoice invoice, ElmetroActivity activity)
		{
			SendByEmail(activity, invoice.Client, Config.VendorName + " " + invoice.InvoiceNumber, Provider.GetInvoicePdf(invoice, activity), null);
		}

		// the provider's PDF, or the lines in the mail's text when it has none
		public static void SendTransferByEmail(List<InventoryLine> lines, bool isOn, ElmetroActivity activity)
		{
			string subject = Config.VendorName + (isOn ? " Transfer On" : " Transfer Off");
			string file = Provider.GetTransferPdf(lines, isOn, activity);
			var text = new StringBuilder();
			if (file == null)
			{
				// Each text line pads the quantity to 10 characters before the name: 12.5 is
				// followed by six spaces, then the name.
				foreach (var line in lines)
					text.AppendLine(line.Real.ToString(CultureInfo.CurrentCulture).PadRight(10) + line.Product.Name);
			}
			// No client is given, so the mail opens with no recipient.
			SendByEmail(activity, null, subject, file, text.ToString());
		}

		static void ShowPdf(string file, ElmetroActivity activity)
		{
			var intent = new Intent(Intent.ActionView, Android.Net.Uri.FromFile(new Java.IO.File(file)));
			activity.StartActivity(intent);
		}

		static void SendByEmail(ElmetroActivity activity, Client client, string subject, string file, string text)
		{
			var intent = new Intent(Intent.ActionSend);
			intent.SetType("message/rfc822");
			// The recipient is the client's "email" extra field; without it the user types the
			// address. Text and attachment are added only when present.
			string email = client != null ? DataAccess.GetSingleUDF("email", client.ExtraPropertiesAsString) : null;
			if (!string.IsNullOrEmpty(email))
				intent.PutExtra(Intent.ExtraEmail, new[] { email });
			intent.PutExtra(Intent.ExtraSubject, subject);
			if (!string.IsNullOrEmpty(text))
				intent.PutExtra(Intent.ExtraText, text);
			if (file != null)
				intent.PutExtra(Intent.ExtraStream, Android.Net.Uri.FromFile(new Java.IO.File(file)));
			activity.StartActivity(Intent.CreateChooser(intent, subject));
		}
	}
}
