// Stand-in for iText.Kernel.Colors.Color (iText 7): an RGB colour.
using System;
using PdfSharpCore.Drawing;

namespace iText.Kernel.Colors
{
	public class Color
	{
		internal Color(int red, int green, int blue)
		{
			XColor = XColor.FromArgb(red, green, blue);
		}

		internal XColor XColor { get; private set; }
	}
}
