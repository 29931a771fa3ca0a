// Stand-in for iText.Layout.Style (iText 7): a font, its size and its colour, given to a paragraph.
using System;
using iText.Kernel.Colors;
using iText.Kernel.Font;

namespace iText.Layout
{
	public class Style
	{
		internal PdfFont Font { get; private set; }
		internal float? FontSize { get; private set; }
		internal Color FontColor { get; private set; }

		public Style SetFont(PdfFont font)
		{
			Font = font;
			return this;
		}

		public Style SetFontSize(float fontSize)
		{
			FontSize = fontSize;
			return this;
		}

		public Style SetFontColor(Color fontColor)
		{
			FontColor = fontColor;
			return this;
		}
	}
}
