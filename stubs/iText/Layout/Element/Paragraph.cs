// Stand-in for iText.Layout.Element.Paragraph (iText 7): text in one font, wrapped to the width it is given.
using System;
using System.Collections.Generic;
using iText.Kernel.Colors;
using iText.Kernel.Font;
using iText.Layout.Properties;
using PdfSharpCore.Drawing;

namespace iText.Layout.Element
{
	public class Paragraph : BlockElement
	{
		const double Spacing = 2;

		readonly string text;
		PdfFont font = PdfFontFactory.CreateFont("Helvetica");
		float fontSize = 12;
		Color fontColor = ColorConstants.BLACK;

		public Paragraph(string text)
		{
			this.text = text ?? string.Empty;
		}

		public Paragraph AddStyle(Style style)
		{
			if (style.Font != null)
				font = style.Font;
			if (style.FontSize.HasValue)
				fontSize = style.FontSize.Value;
			if (style.FontColor != null)
				fontColor = style.FontColor;
			return this;
		}

		List<string> GetLines(XGraphics gfx, XFont xfont, double width)
		{
			var lines = new List<string>();
			foreach (var paragraphLine in text.Replace("\r", string.Empty).TrimEnd('\n').Split('\n'))
			{
				string line = string.Empty;
				// A word wider than the width stays whole on its own line and runs past the right
				// edge here, where iText would break it across lines.
				foreach (var word in paragraphLine.Split(' '))
				{
					string candidate = line.Length == 0 ? word : line + " " + word;
					if (line.Length > 0 && gfx.MeasureString(candidate, xfont).Width > width)
					{
						lines.Add(line);
						line = word;
					}
					else
						line = candidate;
				}
				lines.Add(line);
			}
			return lines;
		}

		internal override double GetHeight(XGraphics gfx, double width)
		{
			var xfont = font.GetXFont(fontSize);
			return GetLines(gfx, xfont, width).Count * xfont.GetHeight() + Spacing;
		}

		internal override void DrawAt(XGraphics gfx, double x, double y, double width, HorizontalAlignment alignment)
		{
			var xfont = font.GetXFont(fontSize);
			double lineHeight = xfont.GetHeight();
			var format = XStringFormats.TopLeft;
			if ((Alignment ?? alignment) == HorizontalAlignment.CENTER)
				format = XStringFormats.TopCenter;
			else if ((Alignment ?? alignment) == HorizontalAlignment.RIGHT)
				format = XStringFormats.TopRight;
			var brush = new XSolidBrush(fontColor.XColor);
			foreach (var line in GetLines(gfx, xfont, width))
			{
				gfx.DrawString(line, xfont, brush, new XRect(x, y, width, lineHeight), format);
				y += lineHeight;
			}
		}
	}
}
