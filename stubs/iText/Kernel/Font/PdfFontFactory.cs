// Stand-in for iText.Kernel.Font.PdfFontFactory (iText 7): the standard fonts by name.
using System;

namespace iText.Kernel.Font
{
	public static class PdfFontFactory
	{
		public static PdfFont CreateFont(string fontProgram)
		{
			return new PdfFont(fontProgram);
		}
	}
}
