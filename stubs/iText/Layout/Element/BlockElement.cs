// Stand-in for iText.Layout.Element.BlockElement (iText 7): what a document or a cell holds; each element measures
// itself and draws itself with PdfSharpCore.
using System;
using iText.Layout.Properties;
using PdfSharpCore.Drawing;

namespace iText.Layout.Element
{
	public abstract class BlockElement
	{
		internal HorizontalAlignment? Alignment { get; private set; }

		public void SetHorizontalAlignment(HorizontalAlignment horizontalAlignment)
		{
			Alignment = horizontalAlignment;
		}

		// the height the element takes in the given width
		internal abstract double GetHeight(XGraphics gfx, double width);

		internal abstract void DrawAt(XGraphics gfx, double x, double y, double width, HorizontalAlignment alignment);

		// puts the element on the document's page, below what is there
		internal virtual void Place(Document document)
		{
			double height = GetHeight(document.Graphics, document.Width);
			document.Reserve(height);
			DrawAt(document.Graphics, document.Left, document.Y, document.Width, Alignment ?? HorizontalAlignment.LEFT);
			document.Y += height;
		}
	}
}
