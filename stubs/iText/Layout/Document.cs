// Stand-in for iText.Layout.Document (iText 7): the elements added are laid out top to bottom on A4 pages, with
// PdfSharpCore, and the file is written when the document is closed.
using System;
using System.Collections.Generic;
using iText.Kernel.Pdf;
using iText.Layout.Element;
using PdfSharpCore.Drawing;

namespace iText.Layout
{
	public class Document
	{
		const double Margin = 36;

		readonly PdfDocument pdfDocument;
		readonly List<BlockElement> elements = new List<BlockElement>();
		PdfSharpCore.Pdf.PdfPage page;

		public Document(PdfDocument pdfDoc)
		{
			pdfDocument = pdfDoc;
		}

		internal XGraphics Graphics { get; private set; }
		internal double Y { get; set; }

		internal double Left
		{
			get { return Margin; }
		}

		internal double Width
		{
			get { return page.Width.Point - 2 * Margin; }
		}

		public Document Add(BlockElement element)
		{
			elements.Add(element);
			return this;
		}

		public void Close()
		{
			NewPage();
			foreach (var element in elements)
				element.Place(this);
			Graphics.Dispose();
			pdfDocument.Close();
		}

		internal void NewPage()
		{
			if (Graphics != null)
				Graphics.Dispose();
			page = pdfDocument.Document.AddPage();
			page.Size = PdfSharpCore.PageSize.A4;
			Graphics = XGraphics.FromPdfPage(page);
			Y = Margin;
		}

		// a new page when the height doesn't fit below; what is taller than a page starts on its own
		internal void Reserve(double height)
		{
			if (Y + height > page.Height.Point - Margin && Y > Margin)
				NewPage();
		}
	}
}
