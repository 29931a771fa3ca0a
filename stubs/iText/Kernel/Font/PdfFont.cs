// Stand-in for iText.Kernel.Font.PdfFont (iText 7): one of the standard PDF fonts, drawn with a TrueType font of
// the machine (PdfSharpCore finds them in the system's font folders).
using System;
using PdfSharpCore.Drawing;

namespace iText.Kernel.Font
{
	public class PdfFont
	{
		internal PdfFont(string name)
		{
			Name = name;
		}

		// Times-Roman, Times-Bold, Courier, Helvetica...
		internal string Name { get; private set; }

		internal XFont GetXFont(float size)
		{
			string family = "DejaVu Sans";
			if (Name.StartsWith("Times", StringComparison.Ordinal))
				family = "DejaVu Serif";
			else if (Name.StartsWith("Courier", StringComparison.Ordinal))
				family = "DejaVu Sans Mono";
			var style = Name.Contains("Bold") ? XFontStyle.Bold : XFontStyle.Regular;
			return new XFont(family, size, style);
		}
	}
}
