// Stand-in for iText.Layout.Element.Cell (iText 7): a box of a table, over one or more rows and columns, holding
// paragraphs and pictures.
using System;
using System.Collections.Generic;
using System.Linq;
using iText.Kernel.Colors;
using iText.Layout.Borders;
using iText.Layout.Properties;
using PdfSharpCore.Drawing;

namespace iText.Layout.Element
{
	public class Cell : BlockElement
	{
		readonly List<BlockElement> content = new List<BlockElement>();
		VerticalAlignment verticalAlignment = VerticalAlignment.TOP;
		double padding = 2;
		Color background;
		Border border = Border.Default;

		public Cell() : this(1, 1)
		{
		}

		public Cell(int rowspan, int colspan)
		{
			Rowspan = rowspan;
			Colspan = colspan;
		}

		internal int Rowspan { get; private set; }
		internal int Colspan { get; private set; }

		public Cell Add(BlockElement element)
		{
			content.Add(element);
			return this;
		}

		public Cell SetVerticalAlignment(VerticalAlignment alignment)
		{
			verticalAlignment = alignment;
			return this;
		}

		public Cell SetPadding(float value)
		{
			padding = value;
			return this;
		}

		public Cell SetBackgroundColor(Color color)
		{
			background = color;
			return this;
		}

		public Cell SetBorder(Border value)
		{
			border = value;
			return this;
		}

		internal override double GetHeight(XGraphics gfx, double width)
		{
			return content.Sum(x => x.GetHeight(gfx, width - 2 * padding)) + 2 * padding;
		}

		// the cell fills the box it is given
		internal void DrawBox(XGraphics gfx, double x, double y, double width, double height)
		{
			if (background != null)
				gfx.DrawRectangle(new XSolidBrush(background.XColor), x, y, width, height);
			if (border.Width > 0)
				gfx.DrawRectangle(new XPen(XColors.Black, border.Width), x, y, width, height);

			double contentHeight = GetHeight(gfx, width);
			double top = y;
			if (verticalAlignment == VerticalAlignment.MIDDLE)
				top += (height - contentHeight) / 2;
			else if (verticalAlignment == VerticalAlignment.BOTTOM)
				top += height - contentHeight;
			DrawAt(gfx, x, top, width, Alignment ?? HorizontalAlignment.LEFT);
		}

		internal override void DrawAt(XGraphics gfx, double x, double y, double width, HorizontalAlignment alignment)
		{
			y += padding;
			foreach (var element in content)
			{
				element.DrawAt(gfx, x + padding, y, width - 2 * padding, alignment);
				y += element.GetHeight(gfx, width - 2 * padding);
			}
		}
	}
}
