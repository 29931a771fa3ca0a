/*
 * Builds PDF documents with iText for invoices, orders, consignments and loads, writes each one
 * under Config.ElmetroStorage and returns the file path. Most public Get...Pdf methods follow the
 * same sequence: delete any file with the same name, open a PdfWriter, PdfDocument and Document,
 * pass the Document to a protected AddContentToPDF or AddLoadContentToPDF pipeline, then close it
 * so the file is complete. The order and invoice pipelines add blocks from top to bottom: company
 * heading, centered title and number, client bill-to and ship-to, a header table, the line items,
 * and a footer with totals and a signature. Every pipeline relies on small virtual helpers for
 * fonts, text lines and table cells, so a subclass can restyle or replace any single block.
 * Consignment lines are gathered into BatteryItem rows, grouped into titled and totaled sections,
 * and Config settings choose hidden prices, titles and the consignment layout.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using CalbeRix;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using iText.Kernel.Pdf;
using System.IO;
using iText.Layout;
using Android.Graphics;
using iText.Layout.Element;
using iText.Layout.Properties;
using iText.Kernel.Font;
using iText.IO.Image;
using iText.Layout.Borders;
using iText.Kernel.Colors;
using System.Globalization;
using Android.Content.Res;

namespace DrameTia
{
	/// <summary>
	/// Implements IPdfProvider. Nearly every member is protected virtual, so a subclass can
	/// override one block of a document while the pipeline that calls it stays the same. The
	/// members without virtual, such as AddUoMTotalsTable, the section builders and
	/// GetRelatedProduct, can only be changed in this class.
	/// </summary>
	public class DefaultPdfProvider : IPdfProvider
	{
		/// <summary>
		/// Writes the seller heading at the top of every document. When no company is selected it
		/// uses the first entry of CompanyInfo.Companies, so that list must contain at least one
		/// company. A non-empty Config.CompanyLogo hands the work to the logo variant and returns,
		/// so none of the plain-text lines below run in that case.
		/// </summary>
		protected virtual void AddCompanyInfo(Document doc, ElmetroActivity activity)
		{
			var company = CompanyInfo.SelectedCompany;
			if (company == null)
				company = CompanyInfo.Companies[0];

			if (!string.IsNullOrEmpty(Config.CompanyLogo))
			{
				AddCompanyInfoWithLogo(doc, company, activity);
				return;
			}

			// A null CompanyName turns into an empty string, so a paragraph is still added and the
			// lines under it keep their place.
			AddTextLine(doc, company.CompanyName != null ? company.CompanyName : string.Empty, GetBigFont(), HorizontalAlignment.LEFT);
			AddTextLine(doc, company.CompanyAddress1, GetNormalFont(), HorizontalAlignment.LEFT);
			if (!string.IsNullOrEmpty(company.CompanyAddress2))
				AddTextLine(doc, company.CompanyAddress2, GetNormalFont(), HorizontalAlignment.LEFT);

			// Phone and fax go on one line. Each part is added only when its value is non-empty,
			// and the localized labels are the only separators between them. When both are empty
			// the whole line is left out.
			var phoneAndFax = string.IsNullOrEmpty(company.CompanyPhone) ? "" : activity.GetString(Resource.String.pdf_phone) + company.CompanyPhone;
			phoneAndFax += string.IsNullOrEmpty(company.CompanyFax) ? "" : activity.GetString(Resource.String.pdf_fax) + company.CompanyFax;
			if (!string.IsNullOrEmpty(phoneAndFax))
				AddTextLine(doc, phoneAndFax, GetNormalFont(), HorizontalAlignment.LEFT);

			if (!string.IsNullOrEmpty(company.CompanyEmail))
				AddTextLine(doc, activity.GetString(Resource.String.pdf_email) + company.CompanyEmail, GetNormalFont(), HorizontalAlignment.LEFT);
		}

		/// <summary>
		/// Adds the same heading as AddCompanyInfo with an image above it. The image file is the
		/// company's own CompanyLogoPath when that is set, otherwise Config.LogoStorePath.
		/// ImageDataFactory.Create reads the file at once, so the chosen path must point to a
		/// readable image when the PDF is built.
		/// </summary>
		protected virtual void AddCompanyInfoWithLogo(Document doc, CompanyInfo company, ElmetroActivity activity)
		{
			Image image = null;
			if (!string.IsNullOrEmpty(company.CompanyLogoPath))
				image = new Image(ImageDataFactory.Create(company.CompanyLogoPath));
			else
				image = new Image(ImageDataFactory.Create(Config.LogoStorePath));

			// ScaleToFit keeps the aspect ratio and shrinks or grows the image to fit inside a 90
			// by 75 point box. For example, a 300 by 150 image becomes 90 by 45, because width is
			// the limiting side.
			image.ScaleToFit(90, 75);
			image.SetPaddingLeft(9);

			doc.Add(image);

			// The text lines under the logo start with three spaces, which indents them a little
			// from the left margin.
			AddTextLine(doc, "   " + company.CompanyName, GetBigFont(), HorizontalAlignment.LEFT);
			AddTextLine(doc, "   " + company.CompanyAddress1, GetNormalFont(), HorizontalAlignment.LEFT);
			if (!string.IsNullOrEmpty(company.CompanyAddress2))
				AddTextLine(doc, "   " + company.CompanyAddress2, GetNormalFont(), HorizontalAlignment.LEFT);

			var phoneAndFax = string.IsNullOrEmpty(company.CompanyPhone) ? "" : activity.GetString(Resource.String.pdf_phone) + company.CompanyPhone;
			phoneAndFax += string.IsNullOrEmpty(company.CompanyFax) ? "" : activity.GetString(Resource.String.pdf_fax) + company.CompanyFax;
			if (!string.IsNullOrEmpty(phoneAndFax))
				AddTextLine(doc, "   " + phoneAndFax, GetNormalFont(), HorizontalAlignment.LEFT);

			if (!string.IsNullOrEmpty(company.CompanyEmail))
				AddTextLine(doc, activity.GetString(Resource.String.pdf_email) + company.CompanyEmail, GetNormalFont(), HorizontalAlignment.LEFT);
		}

		/// <summary>
		/// Puts bill-to and ship-to side by side in one borderless table with four columns at
		/// 15/35/15/35 percent: label, address, label, address. A null client adds nothing,
		/// including the blank line at the end. isQuote only changes the first label.
		/// </summary>
		protected virtual void AddOrderClientInfo(Document doc, Client client, ElmetroActivity activity, bool isQuote = false)
		{
			if (client == null)
				return;

			float[] pointColumnWidths = { 15F, 35f, 15f, 35f };
			Table table = new Table(UnitValue.CreatePercentArray(pointColumnWidths)).UseAllAvailableWidth();

			// text builds the bill-to block and text2 the ship-to block. Both start with the
			// client name and the optional contact name and end with the phone, so the address
			// lines are the only difference between them.
			var text = client.ClientName + "\n";
			var text2 = client.ClientName + "\n";
			if (!string.IsNullOrEmpty(client.ContactName))
			{
				text += client.ContactName + "\n";
				text2 += client.ContactName + "\n";
			}

			// ClientAddress with shipTo false reads BillToAddress. Empty pieces are skipped so the
			// cell gets no blank lines.
			foreach(var item in ClientAddress(client, false))
			{
				if (!string.IsNullOrEmpty(item))
					text += item + "\n";
			}

			foreach (var item in ClientAddress(client, true))
			{
				if (!string.IsNullOrEmpty(item))
					text2 += item + "\n";
			}

			if (!string.IsNullOrEmpty(client.ContactPhone))
			{
				text += activity.GetString(Resource.String.pdf_phone) + client.ContactPhone;
				text2 += activity.GetString(Resource.String.pdf_phone) + client.ContactPhone;
			}

			// The left label is the sold-to text unless the caller passes isQuote, which switches
			// it to the quote label.
			var title = activity.GetString(Resource.String.pdf_soldto);
			if (isQuote)
				title = activity.GetString(Resource.String.quoteto);

			AddCellToBody(table, title, HorizontalAlignment.RIGHT, Border.NO_BORDER);
			AddCellToBody(table, text, HorizontalAlignment.LEFT, Border.NO_BORDER);
			AddCellToBody(table, activity.GetString(Resource.String.pdf_shipto), HorizontalAlignment.RIGHT, Border.NO_BORDER);
			AddCellToBody(table, text2, HorizontalAlignment.LEFT, Border.NO_BORDER);

			// The table is added before the spacer line, so the blank line always comes after the
			// client block.
			doc.Add(table);

			AddTextLine(doc, "\n", GetNormalFont(), HorizontalAlignment.LEFT);
		}

		/// <summary>
		/// Each font helper makes a new Style around a new PdfFont taken from the built-in standard
		/// PDF fonts. Because a fresh font object is created on every call, no PdfFont is shared
		/// between the separate PdfDocument instances this class opens. This one is 15 point bold
		/// Times, used for titles and the company name.
		/// </summary>
		protected virtual Style GetBigFont()
		{
			Style style = new Style();
			PdfFont font = PdfFontFactory.CreateFont("Times-Bold");
			style.SetFont(font);
			style.SetFontSize(15);
			style.SetFontColor(ColorConstants.BLACK);

			return style;
		}

		/// <summary>
		/// 12 point Times, used for ordinary text lines and for the borderless client cells.
		/// </summary>
		protected virtual Style GetNormalFont()
		{
			Style style = new Style();
			PdfFont font = PdfFontFactory.CreateFont("Times-Roman");
			style.SetFont(font);
			style.SetFontSize(12);
			style.SetFontColor(ColorConstants.BLACK);

			return style;
		}

		/// <summary>
		/// 12 point bold Times, used for section titles in the consignment tables.
		/// </summary>
		protected virtual Style GetNormalBoldFont()
		{
			Style style = new Style();
			PdfFont font = PdfFontFactory.CreateFont("Times-Bold");
			style.SetFont(font);
			style.SetFontSize(12);
			style.SetFontColor(ColorConstants.BLACK);

			return style;
		}

		/// <summary>
		/// 6 point Times. The pipelines use it with a single space to make thin gaps between
		/// tables.
		/// </summary>
		protected virtual Style GetSmallFont()
		{
			Style style = new Style();
			PdfFont font = PdfFontFactory.CreateFont("Times-Roman");
			style.SetFont(font);
			style.SetFontSize(6);
			style.SetFontColor(ColorConstants.BLACK);

			return style;
		}

		/// <summary>
		/// 8 point Courier, used for the text in body cells, placeholders and footer notes.
		/// </summary>
		protected virtual Style GetSmall8Font()
		{
			Style style = new Style();
			PdfFont font = PdfFontFactory.CreateFont("Courier");
			style.SetFont(font);
			style.SetFontSize(8);
			style.SetFontColor(ColorConstants.BLACK);

			return style;
		}

		/// <summary>
		/// 8 point Courier with a black font color, used for header cells on a light gray
		/// background.
		/// </summary>
		protected virtual Style GetSmall8WhiteFont()
		{
			Style style = new Style();
			PdfFont font = PdfFontFactory.CreateFont("Courier");
			style.SetFont(font);
			style.SetFontSize(8);
			style.SetFontColor(ColorConstants.BLACK);

			return style;
		}

		/// <summary>
		/// Adds one empty paragraph per requested line. A value of zero or below adds nothing.
		/// </summary>
		protected virtual void AddEmptySpace(int lines, Document doc)
		{
			for (int i = 0; i < lines; i++)
			{
				doc.Add(new Paragraph("\n"));
			}
		}

		/// <summary>
		/// Every free-standing text line in these documents goes through here, so one override
		/// changes how titles, numbers and spacer lines are added.
		/// </summary>
		protected virtual void AddTextLine(Document doc, string text, Style style, HorizontalAlignment alignment = HorizontalAlignment.LEFT)
		{
			var par = new Paragraph(text);
			par.AddStyle(style);
			par.SetHorizontalAlignment(alignment);
			doc.Add(par);
		}

		/// <summary>
		/// Header cells have a light gray background, 5 point padding and 8 point Courier text. An
		/// iText table fills cells left to right and wraps to a new row when the column count is
		/// reached, so callers must add exactly one cell per column, in order, to keep headers
		/// above the right values.
		/// </summary>
		protected virtual void AddCellToHeader(Table tableLayout, string cellText)
		{
			var par = new Paragraph(cellText);
			par.AddStyle(GetSmall8WhiteFont());

			Cell table1_header_row1_column1 = new Cell();
			table1_header_row1_column1.SetHorizontalAlignment(HorizontalAlignment.CENTER);
			table1_header_row1_column1.SetPadding(5);
			table1_header_row1_column1.SetBackgroundColor(ColorConstants.LIGHT_GRAY);
			table1_header_row1_column1.Add(par);
			tableLayout.AddCell(table1_header_row1_column1);
		}

		/// <summary>
		/// Standard body cell: white background, 5 point padding, 8 point Courier, centered cell.
		/// Most table values use this overload.
		/// </summary>
		protected virtual void AddCellToBody(Table tableLayout, string cellText)
		{
			var par = new Paragraph(cellText);
			par.AddStyle(GetSmall8Font());

			Cell table1_header_row1_column1 = new Cell();
			table1_header_row1_column1.SetHorizontalAlignment(HorizontalAlignment.CENTER);
			table1_header_row1_column1.SetPadding(5);
			table1_header_row1_column1.SetBackgroundColor(ColorConstants.WHITE);
			table1_header_row1_column1.Add(par);
			tableLayout.AddCell(table1_header_row1_column1);
		}

		/// <summary>
		/// Same as the plain body cell, but the caller picks the alignment. Money values use it
		/// with RIGHT.
		/// </summary>
		protected virtual void AddCellToBody(Table tableLayout, string cellText, HorizontalAlignment alignment)
		{
			var par = new Paragraph(cellText);
			par.AddStyle(GetSmall8Font());

			Cell table1_header_row1_column1 = new Cell();
			table1_header_row1_column1.SetHorizontalAlignment(alignment);
			table1_header_row1_column1.SetPadding(5);
			table1_header_row1_column1.SetBackgroundColor(ColorConstants.WHITE);
			table1_header_row1_column1.Add(par);
			tableLayout.AddCell(table1_header_row1_column1);
		}

		/// <summary>
		/// Used for the client block and for empty filler cells. It draws 12 point Times text, and
		/// the cell is given no border, so label, address and spacer columns show as plain text.
		/// </summary>
		protected virtual void AddCellToBody(Table tableLayout, string cellText, HorizontalAlignment alignment, Border border)
		{
			var par = new Paragraph(cellText);
			par.AddStyle(GetNormalFont());

			Cell table1_header_row1_column1 = new Cell();
			table1_header_row1_column1.SetHorizontalAlignment(alignment);
			table1_header_row1_column1.SetPadding(5);
			table1_header_row1_column1.SetBackgroundColor(ColorConstants.WHITE);
			table1_header_row1_column1.SetBorder(Border.NO_BORDER);
			table1_header_row1_column1.Add(par);
			tableLayout.AddCell(table1_header_row1_column1);
		}

		/// <summary>
		/// Turns a pipe-separated address into display lines. shipTo picks ShipToAddress, otherwise
		/// BillToAddress. A null or empty address returns an empty array, so callers can loop over
		/// the result without checking it.
		/// </summary>
		protected virtual string[] ClientAddress(Client client, bool shipTo = true)
		{
			var address = shipTo ? client.ShipToAddress : client.BillToAddress;

			if (string.IsNullOrEmpty(address))
				return new string[0];

			string[] arr = address.Split('|');

			if (arr != null)
			{
				// Five pieces A|B|C|D|E give "A", "B", "C, D E"; with a blank second piece, A|
				// |C|D|E gives "A", "C, D E".
				if (arr.Length == 5)
				{
					// arr[2] is overwritten in place with the combined third line, so the pieces
					// after it are only read before this assignment.
					arr[2] = arr[2].Trim() + ", " + arr[3].Trim() + " " + arr[4].Trim();

					if (arr[1].Trim().Length == 0)
						return new string[] { arr[0].Trim(), arr[2].Trim() };

					return new string[] { arr[0].Trim(), arr[1].Trim(), arr[2].Trim() };
				}
				else if (arr.Length == 4)
				{
					// Four pieces A|B|C|D give "A", "B", "C, D". As with five pieces, a blank
					// second piece is left out.
					arr[2] = arr[2].Trim() + ", " + arr[3].Trim();

					if (arr[1].Trim().Length == 0)
						return new string[] { arr[0].Trim(), arr[2].Trim() };

					return new string[] { arr[0].Trim(), arr[1].Trim(), arr[2].Trim() };
				}

				// Any other number of pieces is returned as the raw split, without trimming or
				// joining, so one piece with no pipe comes back as a single line.
				return arr; 
			}

         return new string[0];
		}

		/// <summary>
		/// Works out how much has been paid on an order. It takes the first InvoicePayment whose
		/// OrderId contains this order's UniqueId, passes it to DataAccess.SplitPayment, keeps only
		/// the split entries for this UniqueId and adds their Amounts. Because the match uses
		/// Contains, the UniqueId only has to appear somewhere inside the payment's OrderId. When
		/// no entries remain the result is 0, so the balance shown equals the full order amount.
		/// </summary>
		protected virtual double GetPayment(Order order)
		{
			var payment = DataAccess.SplitPayment(InvoicePayment.List.FirstOrDefault(x => !string.IsNullOrEmpty(x.OrderId) && x.OrderId.Contains(order.UniqueId)), null)
				.Where(x => x.UniqueId == order.UniqueId).ToList();

			if (payment != null && payment.Count > 0)
			{
				var equal = payment != null && payment.Sum(x => x.Amount) == order.OrderTotalCost();
				return payment.Sum(x => x.Amount);
			}

         return 0;
      }

		/// <summary>
		/// Writes the order's signature bitmap to a new temp file as a PNG and returns the path.
		/// GetTempFileName creates an empty file, and FileMode.Create truncates and reuses it.
		/// Android's PNG encoder is lossless and does not use the quality value. The file is left
		/// on disk for ImageDataFactory.Create to read by path.
		/// </summary>
		protected virtual string GetSignatureImage(Order order)
		{
			var tempFilePath = System.IO.Path.GetTempFileName();
			var stream = new FileStream(tempFilePath, FileMode.Create);
			var img = order.ConvertSignatureToBitmap();

			img.Compress(Bitmap.CompressFormat.Png, 100, stream);
			stream.Close();

			return tempFilePath;
		}

		/// <summary>
		/// Builds the signature cell for the order footers. When the order has signature points,
		/// the signature is drawn to a temp PNG and shown no larger than 75 by 75 points. Otherwise
		/// a cell containing just "X" at the bottom marks where to sign.
		/// </summary>
		protected virtual Cell GetSignatureCell(Order order)
		{
			if (order.SignaturePoints != null && order.SignaturePoints.Count > 0)
			{
				var file = GetSignatureImage(order);

				var image = new Image(ImageDataFactory.Create(file));
				image.ScaleToFit(75, 75);

				// Cell(4, 3) spans four rows and three columns. The footer tables depend on this:
				// the signature fills the left three columns, and the next four label/value pairs
				// fill the two right columns beside it.
				var signatureCell = new Cell(4, 3);
				signatureCell.Add(image);
				signatureCell.SetHorizontalAlignment(HorizontalAlignment.CENTER);
				signatureCell.SetVerticalAlignment(VerticalAlignment.MIDDLE);

				return signatureCell;
			}

			// The placeholder has the same 4 by 3 span as the image cell, so the footer grid is
			// laid out the same way whether or not a signature exists.
			var cell = new Cell(4, 3);
			var par = new Paragraph("X");
			par.AddStyle(GetSmall8Font());

			cell.Add(par);
			cell.SetVerticalAlignment(VerticalAlignment.BOTTOM);
			return cell;
		}

		/// <summary>
		/// Invoice version of the signature cell. The signature is stored as base64 image bytes, so
		/// it is decoded in memory and no temp file is needed. The span and the "X" placeholder
		/// match the order version, so the invoice footer grid does not change.
		/// </summary>
		protected virtual Cell GetSignatureCell(Invoice invoice)
		{
			if (!string.IsNullOrEmpty(invoice.SignatureAsBase64))
			{
				var image = new Image(ImageDataFactory.Create(Convert.FromBase64String(invoice.SignatureAsBase64)));
				image.ScaleToFit(75, 75);

				var signatureCell = new Cell(4, 3);
				signatureCell.Add(image);
				signatureCell.SetHorizontalAlignment(HorizontalAlignment.CENTER);
				signatureCell.SetVerticalAlignment(VerticalAlignment.MIDDLE);

				return signatureCell;
			}

			var cell = new Cell(4, 3);
			var par = new Paragraph("X");
			par.AddStyle(GetSmall8Font());

			cell.Add(par);
			cell.SetVerticalAlignment(VerticalAlignment.BOTTOM);
			return cell;
		}

		/// <summary>
		/// Writes one invoice to "invoice &lt;number&gt;.pdf" under Config.ElmetroStorage and
		/// returns the path. An existing file with that name is deleted first, so printing an
		/// invoice again replaces the earlier copy. The file is only complete after doc.Close(),
		/// which also closes the PdfDocument and its writer.
		/// </summary>
		public string GetInvoicePdf(Invoice invoice, ElmetroActivity activity)
		{
			var fileName = string.Format("invoice {0}.pdf", invoice.InvoiceNumber);
			string dest = System.IO.Path.Combine(Config.ElmetroStorage, fileName);

			if (File.Exists(dest))
				File.Delete(dest);

			var writer = new PdfWriter(dest);
			var pdfDoc = new PdfDocument(writer);
			var doc = new Document(pdfDoc);

			AddContentToPDF(doc, invoice, activity);

			doc.Close();

			return dest;
		}

		/// <summary>
		/// Adds the invoice blocks in top-to-bottom order. GetInvoicesPdf reuses this pipeline for
		/// every invoice, so anything added here appears on each invoice's page.
		/// </summary>
		protected virtual void AddContentToPDF(Document doc, Invoice invoice, ElmetroActivity activity)
		{
			AddCompanyInfo(doc, activity);
			AddOrderInfo(doc, invoice, activity);
			AddOrderClientInfo(doc, invoice.Client, activity, false);
			AddOrderHeaderTable(doc, invoice, activity);
			AddOrderDetailsTable(doc, invoice, activity);
			AddFooterTable(doc, invoice, activity);
      }

      /// <summary>
      /// Invoices always use the order-receipt title with the invoice number under it, then a blank
      /// line before the client block.
      /// </summary>
      protected virtual void AddOrderInfo(Document doc, Invoice invoice, ElmetroActivity activity)
      {
			AddTextLine(doc, activity.GetString(Resource.String.pdf_order_receipt), GetBigFont(), HorizontalAlignment.CENTER);
			AddTextLine(doc, activity.GetString(Resource.String.print_order_number) + invoice.InvoiceNumber, GetNormalFont(), HorizontalAlignment.CENTER);
			AddTextLine(doc, "\n", GetNormalFont(), HorizontalAlignment.LEFT);

      }

		/// <summary>
		/// Four equal columns: salesman, terms, date, time. The salesman is looked up by
		/// Config.SalesmanId and not by a field of the invoice; if Salesman.List is null or has no
		/// match, the cell is left empty.
		/// </summary>
		protected virtual void AddOrderHeaderTable(Document doc, Invoice invoice, ElmetroActivity activity)
		{
			float[] pointColumnWidths = { 25F, 25F, 25F, 25F };
			Table table = new Table(UnitValue.CreatePercentArray(pointColumnWidths)).UseAllAvailableWidth();

			AddCellToHeader(table, activity.GetString(Resource.String.pdf_salesman));
			AddCellToHeader(table, activity.GetString(Resource.String.pdf_salesman_terms));

			AddCellToHeader(table, activity.GetString(Resource.String.pdf_date));
			AddCellToHeader(table, activity.GetString(Resource.String.pdf_time));

			var salesman = Salesman.List != null ? Salesman.List.FirstOrDefault(x => x.Id == Config.SalesmanId) : null;
			AddCellToBody(table, salesman != null ? salesman.Name : "");

			// Terms come from the client's ExtraProperties. The key "TERMS" is matched in any
			// letter case and the value is shown in upper case. If there is no such entry, the
			// cell is empty.
			var termPair = "";
			if (invoice.Client.ExtraProperties != null)
			{
				var term = invoice.Client.ExtraProperties.FirstOrDefault(x => x.Item1.ToUpperInvariant() == "TERMS");
				if (term != null)
				{
					termPair = term.Item2.ToUpperInvariant();
				}
			}
			AddCellToBody(table, termPair);

			// ToShortDateString and ToShortTimeString follow the device's current culture, so the
			// format changes with locale.
			AddCellToBody(table, invoice.Date.ToShortDateString());
			AddCellToBody(table, invoice.Date.ToShortTimeString());
			

			doc.Add(table);
		}

		/// <summary>
		/// Six columns: code, UPC, product, quantity, unit price, extension. A null Details list
		/// produces a table that has only headers. Item comments go on a second line inside the
		/// product cell.
		/// </summary>
		protected virtual void AddOrderDetailsTable(Document doc, Invoice invoice, ElmetroActivity activity)
		{
			float[] pointColumnWidths = { 15F, 15F, 30F, 10F, 15f, 15f };
			Table table = new Table(UnitValue.CreatePercentArray(pointColumnWidths)).UseAllAvailableWidth();

			AddCellToHeader(table, activity.GetString(Resource.String.pdf_item_code));
			AddCellToHeader(table, activity.GetString(Resource.String.pdf_UPC));
			AddCellToHeader(table, activity.GetString(Resource.String.pdf_product));
			AddCellToHeader(table, activity.GetString(Resource.String.pdf_quantity_ordered));
			AddCellToHeader(table, activity.GetString(Resource.String.pdf_unit_price));
			AddCellToHeader(table, activity.GetString(Resource.String.pdf_extension));

			if (invoice.Details != null)
			{
				foreach (var detail in invoice.Details)
				{
					var product = detail.Product;
					AddCellToBody(table, product != null ? product.Code : "");
					AddCellToBody(table, product != null && !string.IsNullOrEmpty(product.Upc) ? product.Upc : "");
					var productString = product != null ? product.Name : "";
					if (!string.IsNullOrEmpty(detail.Comments))
						productString += "\n" + activity.GetString(Resource.String.pdf_item_comments) + detail.Comments;

					AddCellToBody(table, productString);

					AddCellToBody(table, detail.Quantity.ToString());

					// Only Config.HidePriceInTransaction hides invoice prices. Empty cells still
					// fill both price columns, so each row keeps six cells.
					if (!Config.HidePriceInTransaction)
					{
						AddCellToBody(table, detail.Price.ToString("C", CultureInfo.CurrentCulture), HorizontalAlignment.RIGHT);
						// Extension is Quantity times Price, formatted as currency in the current
						// culture; 3 at 2.50 shows as "$7.50" under en-US.
						AddCellToBody(table, (detail.Quantity * detail.Price).ToString("C", CultureInfo.CurrentCulture), HorizontalAlignment.RIGHT);
					}
					else
					{
						AddCellToBody(table, string.Empty, HorizontalAlignment.RIGHT);
						AddCellToBody(table, string.Empty, HorizontalAlignment.RIGHT);
					}
				}
			}

			doc.Add(table);
		}

		/// <summary>
		/// Five columns at 45/15/10/15/15 percent. Row one holds the units label, the total label,
		/// the unit count, the order amount label and the amount. The 4 by 3 signature cell then
		/// takes the left three columns of the next rows, and the balance pair sits beside it.
		/// </summary>
		protected virtual void AddFooterTable(Document doc, Invoice invoice, ElmetroActivity activity)
		{
			float[] pointColumnWidths = { 45F, 15F, 10F, 15F, 15f };
			Table table = new Table(UnitValue.CreatePercentArray(pointColumnWidths)).UseAllAvailableWidth();

			var uoMinv = new Cell();
			uoMinv.SetPadding(5);
			var uoMinvPar = new Paragraph(activity.GetString(Resource.String.pdf_units_ordered));
			uoMinvPar.AddStyle(GetSmall8Font());
			uoMinv.Add(uoMinvPar);
			uoMinv.SetVerticalAlignment(VerticalAlignment.MIDDLE);
			table.AddCell(uoMinv);

			AddCellToHeader(table, activity.GetString(Resource.String.pdf_total));
			// The unit count is the plain sum of detail Quantity, with no unit-of-measure
			// conversion.
			AddCellToBody(table, invoice.Details.Sum(x => x.Quantity).ToString());

			AddCellToHeader(table, activity.GetString(Resource.String.pdf_order_amount));
			if (Config.HidePriceInTransaction)
			{
				AddCellToBody(table, string.Empty, HorizontalAlignment.RIGHT);
			}
			else
			{
				// invoice.Amount and Balance are shown as stored on the invoice; they are not
				// recalculated from the details here. ToString("C") uses the current culture.
				AddCellToBody(table, invoice.Amount.ToString("C"), HorizontalAlignment.RIGHT);
			}

			table.AddCell(GetSignatureCell(invoice));

			AddCellToHeader(table, activity.GetString(Resource.String.pdf_balance));
			if (Config.HidePriceInTransaction)
			{
				AddCellToBody(table, string.Empty, HorizontalAlignment.RIGHT);
			}
			else
			{
				AddCellToBody(table, invoice.Balance.ToString("C"), HorizontalAlignment.RIGHT);
			}

			doc.Add(table);

			// A one-column full-width table holds the invoice comments (only when non-empty) and
			// then the thank-you line, which is always added.
			var footerTable = new Table(UnitValue.CreatePercentArray(new float[] { 100 })).UseAllAvailableWidth();
			if (!string.IsNullOrEmpty(invoice.Comments))
			{
				var comment = new Cell();
				var cpar = new Paragraph(activity.GetString(Resource.String.pdf_invoice_comments) + invoice.Comments);
				cpar.AddStyle(GetSmall8Font());
				comment.Add(cpar);
				comment.SetHorizontalAlignment(HorizontalAlignment.LEFT);
				footerTable.AddCell(comment);
			}

			var thanks = new Cell();
			var tpar = new Paragraph(activity.GetString(Resource.String.pdf_thank_you_order));
			tpar.AddStyle(GetSmall8Font());
			thanks.Add(tpar);
			thanks.SetHorizontalAlignment(HorizontalAlignment.CENTER);
			footerTable.AddCell(thanks);

			doc.Add(footerTable);
		}

		/// <summary>
		/// Puts several invoices in a single PDF. The GUID in the file name makes each group file
		/// unique. A page break is added between invoices, but not after the last one, so the
		/// document does not end with a blank page.
		/// </summary>
		public string GetInvoicesPdf(List<Invoice> invoices, ElmetroActivity activity)
		{
			var fileName = string.Format("invoice group {0}.pdf", Guid.NewGuid().ToString());
			string dest = System.IO.Path.Combine(Config.ElmetroStorage, fileName);

			if (System.IO.File.Exists(dest))
				File.Delete(dest);

			var writer = new PdfWriter(dest);
			var pdfDoc = new PdfDocument(writer);
			var doc = new Document(pdfDoc);

			int i = 0;
			foreach (var invoice in invoices)
			{
				AddContentToPDF(doc, invoice, activity);
				// i counts the invoices already written so the last one can be recognized.
				if (i != invoices.Count - 1)
					doc.Add(new AreaBreak(AreaBreakType.NEXT_PAGE));
				i++;
			}

			doc.Close();

			return dest;
		}


		
		/// <summary>
		/// Writes one order to a PDF under Config.ElmetroStorage and returns the path. Overriding
		/// this or the AddContentToPDF order overload changes every order printout, including
		/// orders inside group files that are not consignments.
		/// </summary>
		public virtual string GetOrderPdf(Order order, ElmetroActivity activity)
		{
			// The printed order id is used for the file name when it exists; otherwise a GUID in
			// "N" format (32 hex digits) keeps the name unique. Printing the same order again
			// overwrites its earlier file.
			var fileName = string.Format("order {0}.pdf", string.IsNullOrEmpty(order.PrintedOrderId) ? Guid.NewGuid().ToString("N") : order.PrintedOrderId);
			string dest = System.IO.Path.Combine(Config.ElmetroStorage, fileName);

			if (File.Exists(dest))
				File.Delete(dest);

			var writer = new PdfWriter(dest);
			var pdfDoc = new PdfDocument(writer);
			var doc = new Document(pdfDoc);

			AddContentToPDF(doc, order, activity);

			doc.Close();

			return dest;
		}

		/// <summary>
		/// Adds the order blocks in top-to-bottom order. The quote label is used for the client
		/// block only when both Config.UseQuote and order.IsQuote are true. The unit-of-measure
		/// summary is added after the footer only when Config.TotalsByUoMInPdf is set.
		/// </summary>
		protected virtual void AddContentToPDF(Document doc, Order order, ElmetroActivity activity)
		{
			AddCompanyInfo(doc, activity);
			AddOrderInfo(doc, order, activity);
			AddOrderClientInfo(doc, order.Client, activity, Config.UseQuote && order.IsQuote);
			AddOrderHeaderTable(doc, order, activity);
			// A 6 point blank line keeps the header table and the details table from touching.
			AddTextLine(doc, " ", GetSmallFont(), HorizontalAlignment.LEFT);
			AddOrderDetailsTable(doc, order, activity);
			AddFooterTable(doc, order, activity);
			if (Config.TotalsByUoMInPdf)
				AddUoMTotalsTable(doc, order, activity);
		}

		/// <summary>
		/// Adds a summary of quantities grouped by unit of measure name, plus a converted total.
		/// For example, 2 of a unit with Conversion 12 and 5 with no unit give rows of 2 and 5 and
		/// a total of 2×12 + 5×1 = 29.
		/// </summary>
		void AddUoMTotalsTable(Document doc, Order order, ElmetroActivity activity)
		{
			Dictionary<string, float> totals = new Dictionary<string, float>();
			float totalUnits = 0f;

			foreach (var detail in order.Details)
			{
				// Zero-quantity lines are skipped, so they do not create empty groups. A detail
				// with no unit is grouped under an empty name and counted with a conversion of 1.
				if (detail.Qty == 0)
					continue;

				var uom = detail.UnitOfMeasure != null ? detail.UnitOfMeasure.Name : "";
				var con = detail.UnitOfMeasure != null ? detail.UnitOfMeasure.Conversion : 1;

				totalUnits += detail.Qty * con;
				if (!totals.ContainsKey(uom))
					totals.Add(uom, 0);
				// Group rows add up raw Qty; only totalUnits uses Conversion.
				totals[uom] += detail.Qty;
			}

			// Each row is a header or value pair followed by an empty borderless cell that takes
			// the remaining 60 percent, so the summary uses only the left part of the page.
			float[] pointColumnWidths21 = { 20F, 20f, 60f };
			Table table21 = new Table(UnitValue.CreatePercentArray(pointColumnWidths21)).UseAllAvailableWidth();

			AddCellToHeader(table21, "Unit of Measure");
			AddCellToHeader(table21, "Total Qty");
			AddCellToBody(table21, "", HorizontalAlignment.RIGHT, Border.NO_BORDER);

			foreach (var item in totals)
			{
				AddCellToBody(table21, item.Key);
				AddCellToBody(table21, item.Value.ToString());
				AddCellToBody(table21, "", HorizontalAlignment.RIGHT, Border.NO_BORDER);
			}

			AddCellToBody(table21, "Total Units");
			// The converted total is rounded to Config.Round decimal places before it is shown;
			// with Round 2, a total of 12.3456 shows as 12.35.
			AddCellToBody(table21, Math.Round(totalUnits, Config.Round).ToString());
			AddCellToBody(table21, "", HorizontalAlignment.RIGHT, Border.NO_BORDER);


			doc.Add(table21);
		}

		/// <summary>
		/// Picks the title and number line from the order kind, checked in this order: credit,
		/// return, presale, anything else. Credit and return use their own labels and number
		/// prefixes, and every other non-presale order becomes an order receipt.
		/// </summary>
		protected virtual void AddOrderInfo(Document doc, Order order, ElmetroActivity activity)
		{
			string orderType = string.Empty;
			string printedNumber = string.Empty;

			if (order.OrderType == OrderType.Credit)
			{
				orderType = activity.GetString(Resource.String.pdf_credit_receipt);
				printedNumber = activity.GetString(Resource.String.pdf_credit_number) + order.PrintedOrderId;
			}
			else if (order.OrderType == OrderType.Return)
			{
				orderType = activity.GetString(Resource.String.pdf_return_receipt);
				printedNumber = activity.GetString(Resource.String.pdf_return_number) + order.PrintedOrderId;
			}
			else if (order.AsPresale)
			{
				// For a presale that is a quote when Config.UseQuote is set,
				// Config.GeneratePresaleNumber decides between the quote title and the
				// preload-agreement title.
				orderType = activity.GetString(Resource.String.pdf_pre_sale_agreement);
				if (Config.UseQuote && order.IsQuote)
					orderType = Config.GeneratePresaleNumber ? activity.GetString(Resource.String.pdf_quote) : activity.GetString(Resource.String.pdf_preload_agreement);

				// A presale number is shown without a label, and only when
				// Config.GeneratePresaleNumber is set. Otherwise printedNumber stays empty and the
				// number line is left out below.
				if (Config.GeneratePresaleNumber)
					printedNumber += order.PrintedOrderId;
			}
			else
			{
				orderType = activity.GetString(Resource.String.pdf_order_receipt);
				printedNumber = activity.GetString(Resource.String.print_order_number) + order.PrintedOrderId;
			}

			AddTextLine(doc, orderType, GetBigFont(), HorizontalAlignment.CENTER);
			if (!string.IsNullOrEmpty(printedNumber))
				AddTextLine(doc, printedNumber, GetNormalFont(), HorizontalAlignment.CENTER);

			AddTextLine(doc, "\n", GetNormalFont(), HorizontalAlignment.LEFT);
		}

		/// <summary>
		/// Five equal columns. The first column shows order.PONumber under the pdf_payment_method
		/// header, followed by salesman, terms, date and time. For presales only the last two
		/// headers change; the values are still the order date and time.
		/// </summary>
		protected virtual void AddOrderHeaderTable(Document doc, Order order, ElmetroActivity activity)
		{
			float[] pointColumnWidths = { 20F, 20F, 20F, 20F, 20F };
			Table table = new Table(UnitValue.CreatePercentArray(pointColumnWidths)).UseAllAvailableWidth();

			AddCellToHeader(table, activity.GetString(Resource.String.pdf_payment_method));

			AddCellToHeader(table, activity.GetString(Resource.String.pdf_salesman));
			AddCellToHeader(table, activity.GetString(Resource.String.pdf_salesman_terms));

			var orderColumn = order.AsPresale ? activity.GetString(Resource.String.pdf_order_date) : activity.GetString(Resource.String.pdf_date);
			var dateColumn = order.AsPresale ? activity.GetString(Resource.String.pdf_order) : activity.GetString(Resource.String.pdf_time);

			AddCellToHeader(table, orderColumn);
			AddCellToHeader(table, dateColumn);

			// The salesman here is looked up by the order's own SalesmanId, not by
			// Config.SalesmanId as in the invoice and load headers.
			var salesman = Salesman.List != null ? Salesman.List.FirstOrDefault(x => x.Id == order.SalesmanId) : null;

			// When the order has no PO and Config.AutoGeneratePO is set, a PO is built and stored
			// on the order itself, so later calls keep it instead of building a new one. It is the
			// salesman id padded to two digits, the current day as MMddyy, and the order id padded
			// to two digits. Salesman 7 with order 3 gives "07", six date digits, then "03"; order
			// 123 stays "123", because D2 sets only a minimum width.
			if (string.IsNullOrEmpty(order.PONumber) && Config.AutoGeneratePO)
			{
				var autoPo = Config.SalesmanId.ToString("D2") + DateTime.Today.ToString("MMddyy", CultureInfo.InvariantCulture) + order.OrderId.ToString("D2");
				order.PONumber = autoPo;
			}

			AddCellToBody(table, order.PONumber ?? "");
			AddCellToBody(table, salesman != null ? salesman.Name : "");

			var termPair = "";
			if (order.Client.ExtraProperties != null)
			{
				var term = order.Client.ExtraProperties.FirstOrDefault(x => x.Item1.ToUpperInvariant() == "TERMS");
				if (term != null)
				{
					termPair = term.Item2.ToUpperInvariant();
				}
			}

			AddCellToBody(table, termPair);

			AddCellToBody(table, order.Date.ToShortDateString());
			AddCellToBody(table, order.Date.ToShortTimeString());

			doc.Add(table);

			// The delivery-date row is added only for presales with a real ship date;
			// DateTime.MinValue means no date was set.
			if (order.AsPresale && order.ShipDate != DateTime.MinValue)
				AddShipDateTable(doc, order.ShipDate, activity);
		}

		/// <summary>
		/// A three-column row at 60/20/20 percent: an empty cell, the delivery-date label, then the
		/// date, so the value lines up at the right under the header table.
		/// </summary>
		protected virtual void AddShipDateTable(Document doc, DateTime shipDate, ElmetroActivity activity)
		{
			float[] pointColumnWidths22 = { 60F, 20F, 20f };
			Table table22 = new Table(UnitValue.CreatePercentArray(pointColumnWidths22)).UseAllAvailableWidth();

			AddCellToBody(table22, "");
			AddCellToHeader(table22, activity.GetString(Resource.String.pdf_delivery_date));
			AddCellToBody(table22, shipDate.ToShortDateString());

			doc.Add(table22);
		}

		/// <summary>
		/// Seven columns: code, UPC, product, quantity, unit of measure, unit price, extension.
		/// Details are printed in the order returned by SortDetails.SortedDetails, not in list
		/// order. A null Details list gives a table that has only headers.
		/// </summary>
		protected virtual void AddOrderDetailsTable(Document doc, Order order, ElmetroActivity activity)
		{
			float[] pointColumnWidths = { 15F, 15F, 30F, 10F, 10f, 10F, 10f };
			Table table = new Table(UnitValue.CreatePercentArray(pointColumnWidths)).UseAllAvailableWidth();

			AddCellToHeader(table, activity.GetString(Resource.String.pdf_item_code));
			AddCellToHeader(table, activity.GetString(Resource.String.pdf_UPC));
			AddCellToHeader(table, activity.GetString(Resource.String.pdf_product));
			AddCellToHeader(table, activity.GetString(Resource.String.pdf_quantity_ordered));
			AddCellToHeader(table, activity.GetString(Resource.String.print_order_um));
			AddCellToHeader(table, activity.GetString(Resource.String.pdf_unit_price));
			AddCellToHeader(table, activity.GetString(Resource.String.pdf_extension));

			if (order.Details != null)
			{
				foreach (var detail in SortDetails.SortedDetails(order.Details))
				{
					var product = detail.Product;
					AddCellToBody(table, product != null ? product.Code : "");
					AddCellToBody(table, product != null && !string.IsNullOrEmpty(product.Upc) ? product.Upc : "");
					var productString = product != null ? product.Name : "";
					if (!string.IsNullOrEmpty(detail.Comments))
						productString += "\n" + activity.GetString(Resource.String.pdf_item_comments) + detail.Comments;

					AddCellToBody(table, productString);
					AddCellToBody(table, detail.Qty.ToString());
					AddCellToBody(table, detail.UnitOfMeasure != null ? detail.UnitOfMeasure.Name : string.Empty);

					// Prices are hidden when Config.HidePriceInTransaction is set, or when
					// Config.HidePriceInSelfService is set and the app is in self-service mode.
					// The footer uses the same check, so hidden lines and hidden totals always go
					// together.
					if ((Config.HidePriceInSelfService && (Config.SelfServiceUser || Config.SelfService)) || Config.HidePriceInTransaction)
					{
						AddCellToBody(table, string.Empty, HorizontalAlignment.RIGHT);
					}
					else
					{
						AddCellToBody(table, detail.Price.ToString("C", CultureInfo.CurrentCulture), HorizontalAlignment.RIGHT);
					}

					// Credit lines show a minus sign before the extension only. For a credit of 2
					// at 3.00, the price cell shows "$3.00" and the extension "-$6.00" under
					// en-US.
					var creditSign = "";
					if (detail.IsCredit)
						creditSign += "-";
					if ((Config.HidePriceInSelfService && (Config.SelfServiceUser || Config.SelfService)) || Config.HidePriceInTransaction)
					{
						AddCellToBody(table, string.Empty, HorizontalAlignment.RIGHT);
					}
					else
					{
						AddCellToBody(table, creditSign + (detail.Qty * detail.Price).ToString("C", CultureInfo.CurrentCulture), HorizontalAlignment.RIGHT);
					}
				}
			}

			doc.Add(table);
		}

		/// <summary>
		/// Five columns at 30/30/10/15/15 percent. Row one is the units label, two empty filler
		/// cells, then the subtotal pair. The 4 by 3 signature cell then takes the left three
		/// columns for four rows, and the discount, tax, total and paid pairs fill the two right
		/// columns beside it. Changing the span or the number of pairs moves every cell after it.
		/// </summary>
		protected virtual void AddFooterTable(Document doc, Order order, ElmetroActivity activity)
		{
			float[] pointColumnWidths = { 30f, 30f, 10F, 15F, 15f };
			Table table = new Table(UnitValue.CreatePercentArray(pointColumnWidths)).UseAllAvailableWidth();

			var uoMinv = new Cell();
			var uoMinvPar = new Paragraph(activity.GetString(Resource.String.pdf_units_ordered));
			uoMinvPar.AddStyle(GetSmall8Font());
			uoMinvPar.SetHorizontalAlignment(HorizontalAlignment.CENTER);
			uoMinv.Add(uoMinvPar);
			table.AddCell(uoMinv);

			// These filler cells bring row one to five cells so the subtotal pair ends up in the
			// last two columns.
			AddCellToHeader(table, string.Empty);
			AddCellToBody(table, string.Empty);
			AddCellToHeader(table, activity.GetString(Resource.String.pdf_subtotal));
			if((Config.HidePriceInSelfService && (Config.SelfServiceUser || Config.SelfService)) || Config.HidePriceInTransaction)
			{
				AddCellToBody(table, string.Empty, HorizontalAlignment.RIGHT);
			}
			else
			{
				AddCellToBody(table, order.CalculateItemCost().ToString("C"), HorizontalAlignment.RIGHT);
			}

			var signatureCell = GetSignatureCell(order);
			table.AddCell(signatureCell);

			AddCellToHeader(table, activity.GetString(Resource.String.pdf_discount));
			if ((Config.HidePriceInSelfService && (Config.SelfServiceUser || Config.SelfService)) || Config.HidePriceInTransaction)
			{
				AddCellToBody(table, string.Empty, HorizontalAlignment.RIGHT);
			}
			else
			{
				AddCellToBody(table, order.CalculateDiscount().ToString("C"), HorizontalAlignment.RIGHT);
			}

			AddCellToHeader(table, activity.GetString(Resource.String.pdf_tax));
			if ((Config.HidePriceInSelfService && (Config.SelfServiceUser || Config.SelfService)) || Config.HidePriceInTransaction)
			{
				AddCellToBody(table, string.Empty, HorizontalAlignment.RIGHT);
			}
			else
			{
				AddCellToBody(table, order.CalculateTax().ToString("C"), HorizontalAlignment.RIGHT);
			}

			// Presales are labelled with the order-amount text; other orders use the order-incl
			// label. The value is OrderTotalCost in both cases.
			var column = order.AsPresale ? activity.GetString(Resource.String.pdf_order_amount) : activity.GetString(Resource.String.pdf_order_incl);
			AddCellToHeader(table, column);
			var amount = order.OrderTotalCost();
			if ((Config.HidePriceInSelfService && (Config.SelfServiceUser || Config.SelfService)) || Config.HidePriceInTransaction)
			{
				AddCellToBody(table, string.Empty, HorizontalAlignment.RIGHT);
			}
			else
			{
				AddCellToBody(table, amount.ToString("C"), HorizontalAlignment.RIGHT);
			}

			AddCellToHeader(table, activity.GetString(Resource.String.pdf_amount_paid));
			// GetPayment is called even when prices are hidden; only what is displayed changes.
			var payment = GetPayment(order);
			if ((Config.HidePriceInSelfService && (Config.SelfServiceUser || Config.SelfService)) || Config.HidePriceInTransaction)
			{
				AddCellToBody(table, string.Empty, HorizontalAlignment.RIGHT);
			}
			else
			{
				AddCellToBody(table, payment.ToString("C"), HorizontalAlignment.RIGHT);
			}
			
			doc.Add(table);

			// A second table at 20/50/15/15 percent: signature label, signer name, balance label,
			// balance.
			float[] pointColumnWidths2 = { 20F, 50f, 15F, 15F };
			Table table2 = new Table(UnitValue.CreatePercentArray(pointColumnWidths2)).UseAllAvailableWidth();

			AddCellToHeader(table2, activity.GetString(Resource.String.pdf_signature));
			AddCellToBody(table2, !string.IsNullOrEmpty(order.SignatureName) ? order.SignatureName : "", HorizontalAlignment.LEFT);

			AddCellToHeader(table2, activity.GetString(Resource.String.pdf_balance));
			if ((Config.HidePriceInSelfService && (Config.SelfServiceUser || Config.SelfService)) || Config.HidePriceInTransaction)
			{
				AddCellToBody(table2, string.Empty, HorizontalAlignment.RIGHT);
			}
			else
			{
				// Balance is the order total minus what GetPayment found; a total of 100.00 with
				// 40.00 paid shows 60.00, and an unpaid order shows its full total.
				AddCellToBody(table2, (amount - payment).ToString("C"), HorizontalAlignment.RIGHT);
			}

			doc.Add(table2);
			// A one-column full-width table holds the order comments (only when non-empty) and
			// then the thank-you line, which is always added.
			var footerTable = new Table(UnitValue.CreatePercentArray(new float[] { 100 })).UseAllAvailableWidth();
			if (!string.IsNullOrEmpty(order.Comments))
			{
				var comment = new Cell();
				var cpar = new Paragraph(activity.GetString(Resource.String.pdf_comments) + order.Comments);
				cpar.AddStyle(GetSmall8Font());
				cpar.SetHorizontalAlignment(HorizontalAlignment.LEFT);
				comment.Add(cpar);
				footerTable.AddCell(comment);
			}

			var thanks = new Cell();
			var tpar = new Paragraph(activity.GetString(Resource.String.pdf_thank_you_order));
			tpar.AddStyle(GetSmall8Font());
			tpar.SetHorizontalAlignment(HorizontalAlignment.CENTER);
			thanks.Add(tpar);
			footerTable.AddCell(thanks);
			doc.Add(footerTable);
		}

		/// <summary>
		/// Puts several orders in a single PDF with a GUID name. Consignment orders go through the
		/// counting overload with counting set to true, and all other orders through the standard
		/// order pipeline. As with invoices, a page break is added between orders but not after the
		/// last one.
		/// </summary>
		public virtual string GetOrdersPdf(List<Order> orders, ElmetroActivity activity)
		{
			var fileName = string.Format("order group {0}.pdf", Guid.NewGuid().ToString());
			string dest = System.IO.Path.Combine(Config.ElmetroStorage, fileName);

			if (File.Exists(dest))
				File.Delete(dest);

			var writer = new PdfWriter(new FileInfo(dest));
			var pdfDoc = new PdfDocument(writer);
			var doc = new Document(pdfDoc);

			int i = 0;

			foreach (var order in orders)
			{
				if (order.OrderType == OrderType.Consignment)
				{
					AddContentToPDF(doc, order, true, activity);
				}
				else
				{
					AddContentToPDF(doc, order, activity);
				}

				if (i != orders.Count - 1)
					doc.Add(new AreaBreak(AreaBreakType.NEXT_PAGE));
				i++;
			}

			doc.Close();

			return dest;
		}

		/// <summary>
		/// Writes one consignment to a PDF named after its printed order id, replacing any earlier
		/// file with that name. counting is passed on and controls which quantities and title are
		/// used.
		/// </summary>
		public string GetConsignmentPdf(Order order, bool counting, ElmetroActivity activity)
		{
			var fileName = string.Format("consignment copy of consignment {0}.pdf", order.PrintedOrderId);
			string dest = System.IO.Path.Combine(Config.ElmetroStorage, fileName);

			if (File.Exists(dest))
				File.Delete(dest);

			var writer = new PdfWriter(dest);
			var pdfDoc = new PdfDocument(writer);
			var doc = new Document(pdfDoc);

			AddContentToPDF(doc, order, counting, activity);

			doc.Close();

			return dest;
		}

		/// <summary>
		/// When Config.ParInConsignment or Config.ConsignmentBeta is set, the ConsPar layout is
		/// used and counting is ignored. Otherwise the standard consignment layout runs, and its
		/// info, details and footer steps all receive counting so they use the same quantities.
		/// </summary>
		protected virtual void AddContentToPDF(Document doc, Order order, bool counting, ElmetroActivity activity)
		{
			if (Config.ParInConsignment || Config.ConsignmentBeta)
			{
				AddContentToPDFConsPar(doc, order, activity);
				return;
			}

			AddCompanyInfo(doc, activity);
			AddOrderInfo(doc, order, counting, activity);
			AddOrderClientInfo(doc, order.Client, activity, false);
			AddOrderHeaderTable(doc, order, activity);
			AddOrderDetailsTable(doc, order, counting, activity);
			AddFooterTable(doc, order, counting, activity);
		}

		/// <summary>
		/// When counting is false the generic receipt title is used. When counting is true, a
		/// presale gets the pre-sale agreement title and any other order the order-receipt title,
		/// each with the printed order id.
		/// </summary>
		protected virtual void AddOrderInfo(Document doc, Order order, bool counting, ElmetroActivity activity)
		{
			
			if (!counting)
			{
				AddTextLine(doc, activity.GetString(Resource.String.pdf_receipt), GetBigFont(), HorizontalAlignment.CENTER);
				AddTextLine(doc, activity.GetString(Resource.String.print_order_number) + order.PrintedOrderId, GetNormalFont(), HorizontalAlignment.CENTER);
			}
			else if (order.AsPresale)
			{
				AddTextLine(doc, activity.GetString(Resource.String.pdf_pre_sale_agreement), GetBigFont(), HorizontalAlignment.CENTER);
				AddTextLine(doc, activity.GetString(Resource.String.pdf_number) + order.PrintedOrderId, GetNormalFont(), HorizontalAlignment.CENTER);
			}
			else
			{
				AddTextLine(doc, activity.GetString(Resource.String.pdf_order_receipt), GetBigFont(), HorizontalAlignment.CENTER);
				AddTextLine(doc, activity.GetString(Resource.String.print_order_number) + order.PrintedOrderId, GetNormalFont(), HorizontalAlignment.CENTER);

			}

			AddTextLine(doc, "\n", GetNormalFont(), HorizontalAlignment.LEFT);
		}


		/// <summary>
		/// Sorts consignment lines into titled sections: the items themselves, cores, rotated, and
		/// adjustments, plus a labor section. Each section is printed only if it has a row with
		/// positive quantity, and the sections always appear in this order. With a null Details
		/// list nothing is added, not even the closing spacer.
		/// </summary>
		protected virtual void AddOrderDetailsTable(Document doc, Order order, bool counting, ElmetroActivity activity)
		{
			List<BatteryItem> battery = new List<BatteryItem>();
			List<BatteryItem> batteryCore = new List<BatteryItem>();
			List<BatteryItem> batteryRotated = new List<BatteryItem>();
			List<BatteryItem> batteryAdjustment = new List<BatteryItem>();
			List<BatteryItem> batteryLabor = new List<BatteryItem>();

			if (order.Details != null)
			{
				foreach (var detail in order.Details)
				{
					var product = detail.Product;

					// Credit lines get a negative unit price, so their extension is negative too.
					var signo = 1;
					if (detail.IsCredit)
						signo = -1;

					var qty = detail.Qty;
					var price = detail.Price * signo;

					// When counting is false, an updated line uses ConsignmentNew with
					// ConsignmentNewPrice; a line with ConsignmentNew of 0 falls back to
					// ConsignmentOld at the signed price; any other line keeps Qty. For example,
					// Old 5, New 0 and not updated prints 5, while an update to New 3 at 2.00
					// prints 3 at 2.00. The footer total uses the same rules.
					if (!counting)
					{
						if (detail.ConsignmentUpdated)
						{
							qty = detail.ConsignmentNew;
							price = detail.ConsignmentNewPrice;
						}
						else if (detail.ConsignmentNew == 0)
						{
							qty = detail.ConsignmentOld;
						}
					}

					// Lines whose chosen quantity is 0 add no item row, and no core, rotated or
					// adjustment row either.
					if (qty != 0)
					{
						battery.Add(new BatteryItem() { Product = product, Price = price, Qty = qty });
                  
						// The core row is computed from the detail's own Qty, not from the
						// consignment quantity chosen above.
						var values = GetCoreForDetail(order, detail, detail.Qty);
						if (values != null && values.Qty > 0)
							batteryCore.Add(values);

						var rotatedDetail = GetRotateForDetail(order, detail);
						if (rotatedDetail != null)
							batteryRotated.Add(rotatedDetail);

						var adjustmentDetail = GetAdjustmentForDetail(order, detail);
						if (adjustmentDetail != null)
						{
							batteryAdjustment.Add(adjustmentDetail);

							// With Config.CoreAsCredit, every adjustment also adds a zero-priced
							// row for the product named by the detail product's "core" field,
							// using the adjustment quantity.
							if (Config.CoreAsCredit)
							{
								var id = detail.Product.NonVisibleExtraFields.FirstOrDefault(x => x.Item1 == "core");
								if (id != null)
								{
									var p = Product.Products.FirstOrDefault(x => x.ProductId.ToString() == id.Item2);
									if (p != null)
									{
										batteryCore.Add(new BatteryItem() { Product = p, Qty = adjustmentDetail.Qty, Price = 0 });
									}
								}
							}
						}
					}
				}

				AddOrderDetailsTableSection(doc, battery, activity.GetString(Resource.String.pdf_power_supplies), activity);
				AddOrderDetailsTableSection(doc, batteryCore, activity.GetString(Resource.String.pdf_cores), activity);
            AddOrderDetailsTableSection(doc, batteryRotated, activity.GetString(Resource.String.pdf_rotated), activity);
            AddOrderDetailsTableSection(doc, batteryAdjustment, activity.GetString(Resource.String.pdf_adjustment_title), activity);
            AddOrderDetailsTableSection(doc, batteryLabor, activity.GetString(Resource.String.pdf_labor), activity);

				AddTextLine(doc, " ", GetSmallFont(), HorizontalAlignment.LEFT);
			}
		}

		/// <summary>
		/// Prints one titled section with six columns: code, UPC, product, quantity, unit price,
		/// extension. The section is skipped when no row has a positive Qty. When at least one
		/// does, all rows are printed, including zero or negative ones.
		/// </summary>
		void AddOrderDetailsTableSection(Document doc, List<BatteryItem> values, string sectionName, ElmetroActivity activity)
		{
			if (values.Count(x => x.Qty > 0) == 0)
				return;

			AddTextLine(doc, " ", GetSmallFont(), HorizontalAlignment.LEFT);

			AddTextLine(doc, sectionName, GetNormalBoldFont(), HorizontalAlignment.LEFT);

			AddTextLine(doc, " ", GetSmallFont(), HorizontalAlignment.LEFT);

			float[] pointColumnWidths = { 15F, 15F, 30F, 10F, 15f, 15f };
			Table table = new Table(UnitValue.CreatePercentArray(pointColumnWidths)).UseAllAvailableWidth();

			AddCellToHeader(table, activity.GetString(Resource.String.pdf_item_code));
			AddCellToHeader(table, activity.GetString(Resource.String.pdf_UPC));
			AddCellToHeader(table, activity.GetString(Resource.String.pdf_product));
			AddCellToHeader(table, activity.GetString(Resource.String.pdf_quantity_ordered));
			AddCellToHeader(table, activity.GetString(Resource.String.pdf_unit_price));
			AddCellToHeader(table, activity.GetString(Resource.String.pdf_extension));

			foreach (var detail in values)
			{
				var product = detail.Product;
				AddCellToBody(table, product != null ? product.Code : "");
				AddCellToBody(table, product != null && !string.IsNullOrEmpty(product.Upc) ? product.Upc : "");
				var productString = product != null ? product.Name : "";

				AddCellToBody(table, productString);

				var qty = detail.Qty;
				var price = detail.Price;

				AddCellToBody(table, qty.ToString());
				AddCellToBody(table, price.ToString("C", CultureInfo.CurrentCulture), HorizontalAlignment.RIGHT);
				// The extension here is computed directly as qty times price, not with
				// BatteryItem.Total, so no rounding step happens before formatting.
				AddCellToBody(table, (qty * price).ToString("C", CultureInfo.CurrentCulture), HorizontalAlignment.RIGHT);
			}

			doc.Add(table);
		}

		/// <summary>
		/// Five columns at 45/15/10/15/15 percent, with the 4 by 3 signature cell under row one as
		/// in the order footer. The total is subtotal minus discount plus tax, computed here rather
		/// than taken from OrderTotalCost.
		/// </summary>
		protected virtual void AddFooterTable(Document doc, Order order, bool counting, ElmetroActivity activity)
		{
			float[] pointColumnWidths = { 45F, 15F, 10F, 15F, 15f };
			Table table = new Table(UnitValue.CreatePercentArray(pointColumnWidths)).UseAllAvailableWidth();

			// The unit count follows the same quantity rules as the details table. Counting keeps
			// Qty; otherwise an updated line counts ConsignmentNew and an untouched zero-new line
			// counts ConsignmentOld.
			float totalUnits = 0;
			foreach(var detail in order.Details)
			{
				var qty = detail.Qty;

				if (!counting)
				{
					if (detail.ConsignmentUpdated)
					{
						qty = detail.ConsignmentNew;
					}
					else if (detail.ConsignmentNew == 0)
					{
						qty = detail.ConsignmentOld;
					}
				}

				totalUnits += qty;
			}

			// With Config.UseBattery the units label spans three columns and no count is shown.
			// Otherwise it is a label cell plus the total pair. Both branches fill exactly three
			// cells before the subtotal pair, so the grid below does not change.
			if (Config.UseBattery)
			{
				var uoMinv = new Cell(1, 3);
				var uoMinvPar = new Paragraph(activity.GetString(Resource.String.pdf_units_ordered));
				uoMinvPar.AddStyle(GetSmall8Font());
				uoMinv.SetHorizontalAlignment(HorizontalAlignment.CENTER);
				uoMinv.Add(uoMinvPar);
				table.AddCell(uoMinv);
			}
			else
			{
				var uoMinv = new Cell();
				var uoMinvPar = new Paragraph(activity.GetString(Resource.String.pdf_units_ordered));
				uoMinvPar.AddStyle(GetSmall8Font());
				uoMinv.SetHorizontalAlignment(HorizontalAlignment.CENTER);
				uoMinv.Add(uoMinvPar);
				table.AddCell(uoMinv);
				AddCellToHeader(table, activity.GetString(Resource.String.pdf_total));
				AddCellToBody(table, totalUnits.ToString());
			}
			

			// Each of the three values is calculated once and reused for both display and the
			// total.
			var itemCost = order.CalculateItemCost();
			var discount = order.CalculateDiscount();
			var tax = order.CalculateTax();

			AddCellToHeader(table, activity.GetString(Resource.String.pdf_subtotal));
			AddCellToBody(table, itemCost.ToString("C"), HorizontalAlignment.RIGHT);

			var signatureCell = GetSignatureCell(order);
			table.AddCell(signatureCell);

			AddCellToHeader(table, activity.GetString(Resource.String.pdf_discount));
			AddCellToBody(table, discount.ToString("C"), HorizontalAlignment.RIGHT);

			AddCellToHeader(table, activity.GetString(Resource.String.pdf_tax));
			AddCellToBody(table, tax.ToString("C"), HorizontalAlignment.RIGHT);

			AddCellToHeader(table, activity.GetString(Resource.String.pdf_order_incl));
			// For example, a subtotal of 100.00, discount of 10.00 and tax of 8.00 give 98.00; a
			// payment of 50.00 then leaves a balance of 48.00.
			var amount = itemCost - discount + tax;
			AddCellToBody(table, amount.ToString("C"), HorizontalAlignment.RIGHT);

			AddCellToHeader(table, activity.GetString(Resource.String.pdf_amount_paid));
			var payment = GetPayment(order);
			AddCellToBody(table, payment.ToString("C"), HorizontalAlignment.RIGHT);

			doc.Add(table);


			float[] pointColumnWidths2 = { 20F, 50f, 15F, 15F };
			Table table2 = new Table(UnitValue.CreatePercentArray(pointColumnWidths2)).UseAllAvailableWidth();

			AddCellToHeader(table2, activity.GetString(Resource.String.pdf_signature));
			AddCellToBody(table2, !string.IsNullOrEmpty(order.SignatureName) ? order.SignatureName : "", HorizontalAlignment.LEFT);

			AddCellToHeader(table2, activity.GetString(Resource.String.pdf_balance));
			AddCellToBody(table2, (amount - payment).ToString("C"), HorizontalAlignment.RIGHT);
			doc.Add(table2);

			var footerTable = new Table(UnitValue.CreatePercentArray(new float[] { 100 })).UseAllAvailableWidth();
			if (!string.IsNullOrEmpty(order.Comments))
			{
				var comment = new Cell();
				var cpar = new Paragraph(activity.GetString(Resource.String.pdf_comments) + order.Comments);
				cpar.AddStyle(GetSmall8Font());
				comment.Add(cpar);
				comment.SetHorizontalAlignment(HorizontalAlignment.LEFT);
				footerTable.AddCell(comment);
			}

			var thanks = new Cell();
			var tpar = new Paragraph(activity.GetString(Resource.String.pdf_thank_you_order));
			tpar.AddStyle(GetSmall8Font());
			tpar.SetHorizontalAlignment(HorizontalAlignment.LEFT);
			thanks.Add(tpar);
			footerTable.AddCell(thanks);
			doc.Add(footerTable);
		}

		/// <summary>
		/// The ConsPar consignment layout: company, title with counting set to true, client, a
		/// header without a PO column, then the sectioned details. The details step also adds the
		/// footer, because it needs the picked-core count it collects.
		/// </summary>
		void AddContentToPDFConsPar(Document doc, Order order, ElmetroActivity activity)
		{
			List<ConsStruct> list = new List<ConsStruct>();
			foreach (var detail in order.Details)
			{
				var struc = ConsStruct.GetStructFromDetail(detail);
				list.Add(struc);
			}

			AddCompanyInfo(doc, activity);
			AddOrderInfo(doc, order, true, activity);
			AddOrderClientInfo(doc, order.Client, activity, false);
			AddOrderHeaderTableConsPar(doc, order, activity);
			AddOrderDetailsTableConsPar(doc, order, activity);
		}

		/// <summary>
		/// Four columns at 40/20/20/20 percent: salesman, terms, date, time. The salesman is looked
		/// up by Config.SalesmanId.
		/// </summary>
		protected virtual void AddOrderHeaderTableConsPar(Document doc, Order order, ElmetroActivity activity)
		{
			float[] pointColumnWidths = { 40F, 20F, 20F, 20F };
			Table table = new Table(UnitValue.CreatePercentArray(pointColumnWidths)).UseAllAvailableWidth();

			AddCellToHeader(table, activity.GetString(Resource.String.pdf_salesman));
			AddCellToHeader(table, activity.GetString(Resource.String.pdf_salesman_terms));

			var orderColumn = order.AsPresale ? activity.GetString(Resource.String.pdf_order_date) : activity.GetString(Resource.String.pdf_date);
			var dateColumn = order.AsPresale ? activity.GetString(Resource.String.pdf_order) : activity.GetString(Resource.String.pdf_time);

			AddCellToHeader(table, orderColumn);
			AddCellToHeader(table, dateColumn);

			var salesman = Salesman.List != null ? Salesman.List.FirstOrDefault(x => x.Id == Config.SalesmanId) : null;

			// The generated PO is stored on the order even though this table has no PO column, so
			// later printouts of the same order show it.
			if (string.IsNullOrEmpty(order.PONumber) && Config.AutoGeneratePO)
			{
				var autoPo = Config.SalesmanId.ToString("D2") + DateTime.Today.ToString("MMddyy", CultureInfo.InvariantCulture) + order.OrderId.ToString("D2");
				order.PONumber = autoPo;
			}

			AddCellToBody(table, salesman != null ? salesman.Name : "");

			var termPair = "";
			if (order.Client.ExtraProperties != null)
			{
				var term = order.Client.ExtraProperties.FirstOrDefault(x => x.Item1.ToUpperInvariant() == "TERMS");
				if (term != null)
				{
					termPair = term.Item2.ToUpperInvariant();
				}
			}

			AddCellToBody(table, termPair);

			AddCellToBody(table, order.Date.ToShortDateString());
			AddCellToBody(table, order.Date.ToShortTimeString());

			doc.Add(table);
		}

		/// <summary>
		/// Breaks each detail into sold, returned and damaged amounts from ConsStruct, plus core,
		/// rotated, warranty and related-item rows. The sections are printed in a fixed order, and
		/// then the footer. Returned and damaged rows are priced negative, so a return of 1 at
		/// 10.00 shows a total of -10.00 next to a sale of 4 at 10.00 that shows 40.00.
		/// </summary>
		protected virtual void AddOrderDetailsTableConsPar(Document doc, Order order, ElmetroActivity activity)
		{
			var items = new List<BatteryItem>();
			var itemsReturn = new List<BatteryItem>();
			var itemsDamaged = new List<BatteryItem>();
			var itemsCore = new List<BatteryItem>();
			var itemsRotate = new List<BatteryItem>();
			var itemsWarranty = new List<BatteryItem>();
			var itemsAdjustment = new List<BatteryItem>();

			foreach (var detail in order.Details)
			{
				var itemStruct = ConsStruct.GetStructFromDetail(detail);

				// items
				if (itemStruct.Sold > 0)
				{
					items.Add(new BatteryItem() { Product = detail.Product, Qty = itemStruct.Sold, Price = itemStruct.Price });
					// Related-item charges for sold, returned and damaged quantities all go into
					// itemsAdjustment, which is printed under the labor title.
					var itemTax = GetTaxForDetail(order, detail, itemStruct.Sold, false);
					if (itemTax != null)
						itemsAdjustment.Add(itemTax);
				}

				// returns
				if (itemStruct.Return > 0)
				{
					itemsReturn.Add(new BatteryItem() { Product = detail.Product, Qty = itemStruct.Return, Price = itemStruct.Price * -1 });
					var itemTax = GetTaxForDetail(order, detail, itemStruct.Return, true);
					if (itemTax != null)
						itemsAdjustment.Add(itemTax);
				}

				// damaged
				if (itemStruct.Damaged > 0)
				{
					itemsDamaged.Add(new BatteryItem() { Product = detail.Product, Qty = itemStruct.Damaged, Price = itemStruct.Price * -1 });
					var itemTax = GetTaxForDetail(order, detail, itemStruct.Damaged, true);
					if (itemTax != null)
						itemsAdjustment.Add(itemTax);
				}

				// The core row uses the sold quantity from ConsStruct, not the detail's Qty as in
				// the standard consignment layout.
				var core = GetCoreForDetail(order, detail, itemStruct.Sold);
				if (core != null && core.Qty > 0)
					itemsCore.Add(core);

				var rotatedDetail = GetRotateForDetail(order, detail);
				if (rotatedDetail != null)
					itemsRotate.Add(rotatedDetail);

				// Adjustment rows are printed by the warranty section builder, which lists one row
				// per warranty age.
				var adjustmentDetail = GetAdjustmentForDetail(order, detail);
				if (adjustmentDetail != null)
					itemsWarranty.Add(adjustmentDetail);
			}

			AddOrderDetailsTableConsParSection(doc, items, activity.GetString(Resource.String.pdf_power_supplies), activity);
			AddOrderDetailsTableConsParSection(doc, itemsReturn, activity.GetString(Resource.String.pdf_power_supplies_return), activity);
			AddOrderDetailsTableConsParSection(doc, itemsDamaged, activity.GetString(Resource.String.pdf_power_supplies_damaged), activity);
			AddOrderDetailsTableConsParSection(doc, itemsAdjustment, activity.GetString(Resource.String.pdf_labor), activity);
			AddOrderDetailsTableConsParSection(doc, itemsCore, activity.GetString(Resource.String.pdf_cores), activity);
			AddOrderDetailsTableConsParSection(doc, itemsRotate, activity.GetString(Resource.String.pdf_rotated), activity);
			AddOrderDetailsTableConsParSectionAdjustment(doc, itemsWarranty, activity.GetString(Resource.String.pdf_adjustment_title), activity);

			// The picked-core count is the sum over all core rows, including their signs; it is
			// shown in the footer.
			var pickedCores = itemsCore.Sum(x => x.PickedCores);
			AddFooterTableConsPar(doc, order, pickedCores, activity);
		}

		/// <summary>
		/// Builds the core row for a detail, or returns null when the detail has no "coreQty"
		/// value, the product has no "core" field, or the core product cannot be found. The row's
		/// Product is the detail's product, while its price comes from the core product.
		/// </summary>
		protected virtual BatteryItem GetCoreForDetail(Order order, OrderDetail detail, float sold)
		{
			var core = DataAccess.GetSingleUDF("coreQty", detail.ExtraFields);
			var coreId = detail.Product.NonVisibleExtraFields.FirstOrDefault(x => x.Item1 == "core");

			if (string.IsNullOrEmpty(core) || coreId == null)	// Product doesn't support core.
				return null;

			var product = Product.Products.FirstOrDefault(x => x.ProductId.ToString() == coreId.Item2);
			if (product == null)
				return null;

			var qty = Convert.ToDouble(core);
			// calc is sold minus picked cores. With 5 sold and 3 picked it is 2 at the normal
			// price. With 2 sold and 5 picked it is -3, which below becomes 3 at a negative price.
			var calc = sold - qty;
			var price = Product.GetPriceForProduct(product, order, false, false, true);
			var itemPaid = true;
			// A client property "corepaid" equal to "n" (in any letter case) prices cores at zero.
			// A missing property or any other value keeps the price.
			if (order.Client.NonVisibleExtraProperties != null)
			{
				var payPair = order.Client.NonVisibleExtraProperties.FirstOrDefault(x => x.Item1.ToLowerInvariant() == "corepaid");
				if (payPair != null && payPair.Item2.ToLowerInvariant() == "n")
					itemPaid = false;
			}

			if (!itemPaid)
				price = 0;

			// With Config.CoreAsCredit the row always uses the picked quantity and a negated
			// price, whatever the sold quantity is.
			if (Config.CoreAsCredit)
			{
				calc = qty;
				price *= -1;
			}
			else if (calc < 0)
			{
				calc = calc * -1;
				price = price * -1;
			}

			// PickedCores keeps the raw picked quantity so the ConsPar footer can add it up
			// separately from the shown Qty.
			return new BatteryItem { Product = detail.Product, Qty = (float)calc, PickedCores = (float)qty, Price = price };
		}

		/// <summary>
		/// Adds a row for the product's related item with the same quantity, priced for this order
		/// and negated for credits. It returns null when the quantity is 0, when the client has a
		/// "USERELATED" property with any value, or when there is no related product.
		/// </summary>
		protected virtual BatteryItem GetTaxForDetail(Order order, OrderDetail detail, float sold, bool isCredit)
		{
			// Tax adjustments.
			if (sold == 0)
				return null;

			var related = order.Client.ExtraProperties != null ? order.Client.ExtraProperties.FirstOrDefault(x => x.Item1.ToUpper() == "USERELATED") : null;
			var applyRelated = related == null;

         if (!applyRelated)
				return null;

			var productExtra = GetRelatedProduct(detail.Product);
			if (productExtra == null)
				return null;
			var price = Product.GetPriceForProduct(productExtra, order, false, false, true);

			if (isCredit)
				price = price * -1;

			return new BatteryItem { Product = productExtra, Qty = sold, Price = price };
		}

		/// <summary>
		/// Builds the rotated row from the "rotatedQty" value and the product's "rotated" field. It
		/// returns null when the value is missing or 0, or when the rotated product cannot be
		/// found; int.Parse throws on a value that is not an integer. The row shows the detail's
		/// product at the rotated product's price, or at zero unless Config.ChargeBatteryRotation
		/// is set.
		/// </summary>
		protected virtual BatteryItem GetRotateForDetail(Order order, OrderDetail detail)
		{
			// Rotated batteries.
			var core = DataAccess.GetSingleUDF("rotatedQty", detail.ExtraFields);
			if (string.IsNullOrEmpty(core))		// Product doesn't support core.
				return null;

			var rotatedQty = int.Parse(core);
			if (rotatedQty == 0)
				return null;	// product exists, but qty is 0.

			var rotatedId = detail.Product.NonVisibleExtraFields.FirstOrDefault(x => x.Item1 == "rotated");
			if (rotatedId == null)
				return null;

			var product = Product.Products.FirstOrDefault(x => x.ProductId.ToString() == rotatedId.Item2);
			if (product == null)
				return null;

			var price = Product.GetPriceForProduct(product, order, false, false, true);
			if (!Config.ChargeBatteryRotation)
				price = 0;

			return new BatteryItem { Product = detail.Product, Qty = rotatedQty, Price = price };
		}

		/// <summary>
		/// Builds the adjustment row from the "adjustedQty" value. The product comes from the
		/// detail product's "adjustment" field; when that field is missing, or its id matches no
		/// product, the detail's own product is used.
		/// </summary>
		protected virtual BatteryItem GetAdjustmentForDetail(Order order, OrderDetail detail)
		{
			// adjustment or warranty.
			var core = DataAccess.GetSingleUDF("adjustedQty", detail.ExtraFields);
			if (string.IsNullOrEmpty(core))		// Product doesn't support core.
				return null;

			var adjustmentId = detail.Product.NonVisibleExtraFields.FirstOrDefault(x => x.Item1 == "adjustment");
			if (adjustmentId == null)
				adjustmentId = new Tuple<string, string>("", detail.Product.ProductId.ToString());

			var product = Product.Products.FirstOrDefault(x => x.ProductId.ToString() == adjustmentId.Item2);

			if (product == null)
				product = detail.Product;

			// With Config.CoreAsCredit the value is read as one integer quantity at zero price,
			// and no warranty rows are built.
			if (Config.CoreAsCredit)
				return new BatteryItem { Product = product, Qty = int.Parse(core), Price = 0 };

			// A warranty period is required before any rows are built. With
			// Config.WarrantyPerClient it comes from the order for this product, and 0 means no
			// row. Otherwise the product must have a "time" field.
			int time = 0;
			if (Config.WarrantyPerClient)
			{
				time = order.GetIntWarrantyPerClient(detail.Product);
				if (time == 0)
					return null;
			}

			// Otherwise the value is a comma list of ages. "3,5" gives two warranty entries, ages
			// 3 and 5, each with quantity 1 and price 0.
			var values = core.Split(',');
			var price = Product.GetPriceForProduct(product, order, false, false, true);

			if (!Config.WarrantyPerClient)
			{
				var pair = detail.Product.NonVisibleExtraFields.FirstOrDefault(x => x.Item1 == "time");
				if (pair == null)
					return null;

				time = int.Parse(pair.Item2);
            }

			var warrantyList = new List<BatteryItem>();
			foreach (var value in values)
			{
				var found = int.Parse(value);
				var newItem = new BatteryItem() { Age = found, Qty = 1, Price = 0 };
				warrantyList.Add(newItem);
			}

			// The returned item carries only Product and Warranties; its own Qty stays 0, so the
			// warranty section builder reads the entries instead.
			return new BatteryItem { Product = product, Warranties = warrantyList };
		}

		/// <summary>
		/// Returns the product whose id is in the first "relateditem" property (matched in any
		/// letter case). Convert.ToInt32 throws on a value that is not a number. When no such
		/// property exists, the id stays 0 and Product.Find decides the result.
		/// </summary>
		Product GetRelatedProduct(Product product)
		{
			int relatedId = 0;
			foreach (var pair in product.ExtraProperties)
			{
				if (pair.Item1.ToLower() == "relateditem")
				{
					relatedId = Convert.ToInt32(pair.Item2);
					break;
				}
			}

			return Product.Find(relatedId, true);
		}

		/// <summary>
		/// Prints one ConsPar section with four columns at 40/20/20/20 percent: code, quantity,
		/// unit price, amount, followed by a totals row. Like the standard section it is skipped
		/// when no row has a positive Qty.
		/// </summary>
		void AddOrderDetailsTableConsParSection(Document doc, List<BatteryItem> values, string sectionName, ElmetroActivity activity)
		{
			if (values.Count(x => x.Qty > 0) == 0)
				return;

			AddTextLine(doc, " ", GetSmallFont(), HorizontalAlignment.LEFT);

			AddTextLine(doc, sectionName, GetNormalBoldFont(), HorizontalAlignment.LEFT);

			AddTextLine(doc, " ", GetSmallFont(), HorizontalAlignment.LEFT);

			float[] pointColumnWidths = { 40F, 20F, 20F, 20F };
			Table table = new Table(UnitValue.CreatePercentArray(pointColumnWidths)).UseAllAvailableWidth();

			AddCellToHeader(table, activity.GetString(Resource.String.pdf_item_code));
			AddCellToHeader(table, activity.GetString(Resource.String.pdf_quantity_ordered));
			AddCellToHeader(table, activity.GetString(Resource.String.pdf_unit_price));
			AddCellToHeader(table, activity.GetString(Resource.String.pdf_order_amount));

			// The totals add up every printed row, with negative returns included, so the section
			// total is the net amount.
			float totalQty = 0;
			double total = 0;

			foreach (var detail in values)
			{
				AddCellToBody(table, detail.Product != null ? detail.Product.Code : "");
				AddCellToBody(table, detail.Qty.ToString());
				AddCellToBody(table, detail.Price.ToString("C", CultureInfo.CurrentCulture), HorizontalAlignment.RIGHT);
				AddCellToBody(table, detail.Total.ToString("C", CultureInfo.CurrentCulture), HorizontalAlignment.RIGHT);

				totalQty += detail.Qty;
				total += detail.Total;
			}

			doc.Add(table);

			AddOrderDetailsTableConsParSectionTotals(doc, totalQty, total, activity);
		}

		/// <summary>
		/// Prints the warranty section as one row per warranty entry, with five equal columns that
		/// add an age column. It is skipped only when the list is empty, since these items have no
		/// Qty of their own.
		/// </summary>
		void AddOrderDetailsTableConsParSectionAdjustment(Document doc, List<BatteryItem> values, string sectionName, ElmetroActivity activity)
		{
			if (values.Count == 0)
				return;

			AddTextLine(doc, " ", GetSmallFont(), HorizontalAlignment.LEFT);

			AddTextLine(doc, sectionName, GetNormalBoldFont(), HorizontalAlignment.LEFT);

			AddTextLine(doc, " ", GetSmallFont(), HorizontalAlignment.LEFT);

			float[] pointColumnWidths = { 20F, 20F, 20F, 20F, 20F };
			Table table = new Table(UnitValue.CreatePercentArray(pointColumnWidths)).UseAllAvailableWidth();

			AddCellToHeader(table, activity.GetString(Resource.String.pdf_item_code));
			AddCellToHeader(table, activity.GetString(Resource.String.pdf_warranty_age));
			AddCellToHeader(table, activity.GetString(Resource.String.pdf_quantity_ordered));
			AddCellToHeader(table, activity.GetString(Resource.String.pdf_unit_price));
			AddCellToHeader(table, activity.GetString(Resource.String.pdf_order_amount));

			float totalQty = 0;
			double total = 0;

			foreach (var detail in values)
			{
				foreach(var warr in detail.Warranties)
				{
					AddCellToBody(table, detail.Product != null ? detail.Product.Code : "");
					AddCellToBody(table, warr.Age.ToString());
					AddCellToBody(table, warr.Qty.ToString());
					AddCellToBody(table, warr.Price.ToString("C", CultureInfo.CurrentCulture), HorizontalAlignment.RIGHT);
					AddCellToBody(table, warr.Total.ToString("C", CultureInfo.CurrentCulture), HorizontalAlignment.RIGHT);

					totalQty += warr.Qty;
					total += warr.Total;
				}
			}

			doc.Add(table);

			AddOrderDetailsTableConsParSectionTotals(doc, totalQty, total, activity);
		}

		/// <summary>
		/// Adds a separate four-column totals table at 40/20/20/20 percent: a gray total label, the
		/// quantity sum, an empty price cell and the amount sum. The amount uses ToString("C") in
		/// the current culture.
		/// </summary>
		void AddOrderDetailsTableConsParSectionTotals(Document doc, float totalQty, double total, ElmetroActivity activity)
		{
			float[] pointColumnWidths2 = { 40F, 20F, 20F, 20F };
			Table table2 = new Table(UnitValue.CreatePercentArray(pointColumnWidths2)).UseAllAvailableWidth();

			var total1 = new Cell();
			total1.SetBackgroundColor(ColorConstants.LIGHT_GRAY);
			var par = new Paragraph(activity.GetString(Resource.String.pdf_total));
			par.AddStyle(GetSmall8Font());
			total1.Add(par);
			total1.SetHorizontalAlignment(HorizontalAlignment.RIGHT);
			table2.AddCell(total1);
			AddCellToBody(table2, totalQty.ToString());
			AddCellToBody(table2, "");
			AddCellToBody(table2, total.ToString("C"), HorizontalAlignment.RIGHT);

			doc.Add(table2);
		}

		/// <summary>
		/// Three columns at 70/15/15 percent. Row one holds the units label and the picked-core
		/// pair. The signature cell then spans five rows of the first column, beside the subtotal,
		/// discount, tax, total and paid pairs. Unlike the standard consignment footer, the total
		/// here is OrderTotalCost.
		/// </summary>
		protected virtual void AddFooterTableConsPar(Document doc, Order order, float pickedCores, ElmetroActivity activity)
		{
			AddTextLine(doc, " ", GetNormalBoldFont(), HorizontalAlignment.LEFT);

			float[] pointColumnWidths = { 70F, 15F, 15F };
			Table table = new Table(UnitValue.CreatePercentArray(pointColumnWidths)).UseAllAvailableWidth();

			var uoMinv = new Cell();
			var uoMinvPar = new Paragraph(activity.GetString(Resource.String.pdf_units_ordered));
			uoMinvPar.AddStyle(GetSmall8Font());
			uoMinv.Add(uoMinvPar);
			uoMinv.SetHorizontalAlignment(HorizontalAlignment.CENTER);
			table.AddCell(uoMinv);
			
			AddCellToHeader(table, "Picked Cores");
			AddCellToBody(table, pickedCores.ToString());

			// This signature cell spans 5 rows and 1 column to match the five value pairs next to
			// it; GetSignatureCellConsPar builds it that way.
			table.AddCell(GetSignatureCellConsPar(order));
			AddCellToHeader(table, activity.GetString(Resource.String.pdf_subtotal));
			AddCellToBody(table, order.CalculateItemCost().ToString("C"), HorizontalAlignment.RIGHT);

			AddCellToHeader(table, activity.GetString(Resource.String.pdf_discount));
			AddCellToBody(table, order.CalculateDiscount().ToString("C"), HorizontalAlignment.RIGHT);

			AddCellToHeader(table, activity.GetString(Resource.String.pdf_tax));
			AddCellToBody(table, order.CalculateTax().ToString("C"), HorizontalAlignment.RIGHT);

			var column = order.AsPresale ? activity.GetString(Resource.String.pdf_order_amount) : activity.GetString(Resource.String.pdf_order_incl);
			AddCellToHeader(table, column);
			var amount = order.OrderTotalCost();
			AddCellToBody(table, amount.ToString("C"), HorizontalAlignment.RIGHT);

			AddCellToHeader(table, activity.GetString(Resource.String.pdf_amount_paid));
			var payment = GetPayment(order);
			AddCellToBody(table, payment.ToString("C"), HorizontalAlignment.RIGHT);

			doc.Add(table);

			float[] pointColumnWidths2 = { 20F, 50f, 15F, 15F };
			Table table2 = new Table(UnitValue.CreatePercentArray(pointColumnWidths2)).UseAllAvailableWidth();

			AddCellToHeader(table2, activity.GetString(Resource.String.pdf_signature));
			AddCellToBody(table2, !string.IsNullOrEmpty(order.SignatureName) ? order.SignatureName : "", HorizontalAlignment.LEFT);

			AddCellToHeader(table2, activity.GetString(Resource.String.pdf_balance));
			AddCellToBody(table2, (amount - payment).ToString("C"), HorizontalAlignment.RIGHT);
			doc.Add(table2);

			var footerTable = new Table(UnitValue.CreatePercentArray(new float[] { 100 })).UseAllAvailableWidth();
			if (!string.IsNullOrEmpty(order.Comments))
			{
				var comment = new Cell();
				var cpar = new Paragraph(activity.GetString(Resource.String.pdf_comments) + order.Comments);
				cpar.AddStyle(GetSmall8Font());
				comment.Add(cpar);
				comment.SetHorizontalAlignment(HorizontalAlignment.LEFT);
				footerTable.AddCell(comment);
			}

			var thanks = new Cell();
			var tpar = new Paragraph(activity.GetString(Resource.String.pdf_thank_you_order));
			tpar.AddStyle(GetSmall8Font());
			thanks.Add(tpar);
			thanks.SetHorizontalAlignment(HorizontalAlignment.CENTER);
			footerTable.AddCell(thanks);
			doc.Add(footerTable);
		}

		/// <summary>
		/// Same as GetSignatureCell for orders, but with a 5 by 1 span for the three-column ConsPar
		/// footer.
		/// </summary>
		protected virtual Cell GetSignatureCellConsPar(Order order)
		{
			if (order.SignaturePoints != null && order.SignaturePoints.Count > 0)
			{
				var file = GetSignatureImage(order);

				var image = new Image(ImageDataFactory.Create(file));
				image.ScaleToFit(75, 75);

				var signatureCell = new Cell(5, 1);
				signatureCell.Add(image);
				signatureCell.SetHorizontalAlignment(HorizontalAlignment.CENTER);
				signatureCell.SetVerticalAlignment(VerticalAlignment.MIDDLE);

				return signatureCell;
			}

			var cell = new Cell(5, 1);
			var par = new Paragraph("X");
			par.AddStyle(GetSmall8Font());

			cell.Add(par);
			cell.SetVerticalAlignment(VerticalAlignment.BOTTOM);
			return cell;
		}

		public string GetTransferPdf(IEnumerable<InventoryLine> sortedList, bool isOn, ElmetroActivity context)
		{
			return null;
		}

		/// <summary>
		/// Writes a load sheet for an order to "load copy of load &lt;printed id&gt;.pdf",
		/// replacing any earlier file with that name.
		/// </summary>
		public string GetLoadPdf(Order order, ElmetroActivity activity)
		{
			var fileName = string.Format("load copy of load {0}.pdf", order.PrintedOrderId);
			string dest = System.IO.Path.Combine(Config.ElmetroStorage, fileName);

			if (File.Exists(dest))
				File.Delete(dest);

			var writer = new PdfWriter(dest);
			var pdfDoc = new PdfDocument(writer);
			var doc = new Document(pdfDoc);

			AddLoadContentToPDF(doc, order, activity);

			doc.Close();

			return dest;
		}

		/// <summary>
		/// A load sheet has company, title, header, lines and a unit total; it has no client block
		/// and no prices.
		/// </summary>
		protected virtual void AddLoadContentToPDF(Document doc, Order order, ElmetroActivity activity)
		{
			AddCompanyInfo(doc, activity);
			AddLoadInfo(doc, order, activity);
			AddLoadHeaderTable(doc, order, activity);
			AddLoadOrderDetailsTable(doc, order, activity);
			AddLoadFooterTable(doc, order, activity);
      }

		protected virtual void AddLoadInfo(Document doc, Order order, ElmetroActivity activity)
		{
			var title = activity.GetString(Resource.String.pdf_load_sheet);
			AddTextLine(doc, title, GetBigFont(), HorizontalAlignment.CENTER);
			AddTextLine(doc, "\n", GetNormalFont(), HorizontalAlignment.LEFT);
		}

		/// <summary>
		/// Three columns at 40/30/30 percent: salesman, load date and delivery date. The salesman
		/// is looked up by Config.SalesmanId.
		/// </summary>
		protected virtual void AddLoadHeaderTable(Document doc, Order order, ElmetroActivity activity)
		{
			float[] pointColumnWidths = { 40F, 30F, 30F };
			Table table = new Table(UnitValue.CreatePercentArray(pointColumnWidths)).UseAllAvailableWidth();

			AddCellToHeader(table, activity.GetString(Resource.String.pdf_salesman));

			AddCellToHeader(table, activity.GetString(Resource.String.pdf_load_date));
			AddCellToHeader(table, activity.GetString(Resource.String.pdf_delivery_date));

			var salesman = Salesman.List != null ? Salesman.List.FirstOrDefault(x => x.Id == Config.SalesmanId) : null;
			AddCellToBody(table, salesman != null ? salesman.Name : "");
			// DateTime.ToString() shows the full date and time in the current culture. A ship date
			// of DateTime.MinValue is treated as not set and shows as empty.
			AddCellToBody(table, order.Date.ToString());
			AddCellToBody(table, order.ShipDate != DateTime.MinValue ? order.ShipDate.ToString() : "");

			doc.Add(table);
		}

		/// <summary>
		/// Four columns at 20/50/15/15 percent: code, product with any comments, unit of measure,
		/// and the quantity, which is placed in the fourth column and right aligned.
		/// </summary>
		protected virtual void AddLoadOrderDetailsTable(Document doc, Order order, ElmetroActivity activity)
		{
			float[] pointColumnWidths = { 20F, 50F, 15F, 15F };
			Table table = new Table(UnitValue.CreatePercentArray(pointColumnWidths)).UseAllAvailableWidth();

			AddCellToHeader(table, activity.GetString(Resource.String.pdf_item_code));
			AddCellToHeader(table, activity.GetString(Resource.String.pdf_product));
			AddCellToHeader(table, activity.GetString(Resource.String.pdf_um));
			AddCellToHeader(table, activity.GetString(Resource.String.pdf_unit_price));

			if (order.Details != null)
			{
				foreach (var detail in order.Details)
				{
					var product = detail.Product;
					AddCellToBody(table, product != null ? product.Code : "");
					var productString = product != null ? product.Name : "";
					if (!string.IsNullOrEmpty(detail.Comments))
						productString += "\n" + activity.GetString(Resource.String.pdf_item_comments) + detail.Comments;

					AddCellToBody(table, productString);
					AddCellToBody(table, detail.UnitOfMeasure != null ? detail.UnitOfMeasure.Name : "");
					AddCellToBody(table, detail.Qty.ToString(), HorizontalAlignment.RIGHT);
				}
			}

			doc.Add(table);
		}

		/// <summary>
		/// A single row: an empty 70 percent cell, the total label and the converted quantity.
		/// </summary>
		protected virtual void AddLoadFooterTable(Document doc, Order order, ElmetroActivity activity)
		{
			float[] pointColumnWidths = { 70F, 15F, 15F };
			Table table = new Table(UnitValue.CreatePercentArray(pointColumnWidths)).UseAllAvailableWidth();

			AddCellToBody(table, "");
			AddCellToHeader(table, activity.GetString(Resource.String.pdf_total));
			// Each line counts Qty times its unit Conversion, or just Qty when it has no unit; 2
			// at Conversion 12 plus 5 with no unit gives 29.
			AddCellToBody(table, order.Details.Sum(x => x.UnitOfMeasure != null ? x.Qty * x.UnitOfMeasure.Conversion : x.Qty).ToString(), HorizontalAlignment.RIGHT);

			doc.Add(table);
		}

		/// <summary>
		/// One printable row in a consignment section. Qty and Price are set by the builders above;
		/// Age and Warranties are used only for adjustment rows; PickedCores is used only for core
		/// rows.
		/// </summary>
		protected class BatteryItem
		{
			public Product Product { get; set; }
			public float Qty { get; set; }
			public double Price { get; set; }
			/// <summary>
			/// Total rounds Price times Qty to Config.Round places, formats it as currency in the
			/// current culture, then parses it back as a currency value. The displayed precision
			/// therefore also limits the result: 1.333 times 3 becomes 4.00 and then 4. Negative
			/// values shown in parentheses still parse back as negative.
			/// </summary>
			public double Total { get { return double.Parse(Math.Round(Convert.ToDecimal(Price * Qty), Config.Round).ToString("C"), NumberStyles.Currency); } }

			public int Age { get; set; }
			public List<BatteryItem> Warranties { get; set; }

			public float PickedCores { get; set; }
		}

		class UomT
		{
			public UnitOfMeasure Unit { get; set; }
			public float Qty { get; set; }
		}
	}
}
