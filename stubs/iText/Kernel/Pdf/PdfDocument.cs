// Stand-in for iText.Kernel.Pdf.PdfDocument (iText 7): a PdfSharpCore document that is saved to its writer's file.
using System;

namespace iText.Kernel.Pdf
{
	public class PdfDocument
	{
		readonly PdfWriter writer;

		public PdfDocument(PdfWriter writer)
		{
			this.writer = writer;
			Document = new PdfSharpCore.Pdf.PdfDocument();
		}

		internal PdfSharpCore.Pdf.PdfDocument Document { get; private set; }

		internal void Close()
		{
			if (Document.PageCount == 0)
				Document.AddPage();
			Document.Save(writer.Filename);
		}
	}
}
