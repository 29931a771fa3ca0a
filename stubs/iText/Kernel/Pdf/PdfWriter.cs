// Stand-in for iText.Kernel.Pdf.PdfWriter (iText 7): where the PDF file is written.
using System;
using System.IO;

namespace iText.Kernel.Pdf
{
	public class PdfWriter
	{
		public PdfWriter(string filename)
		{
			Filename = filename;
		}

		public PdfWriter(FileInfo file)
		{
			Filename = file.FullName;
		}

		internal string Filename { get; private set; }
	}
}
