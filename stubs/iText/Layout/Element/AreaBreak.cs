// Stand-in for iText.Layout.Element.AreaBreak (iText 7): what follows goes on a new page.
using System;
using iText.Layout.Properties;
using PdfSharpCore.Drawing;

namespace iText.Layout.Element
{
	public class AreaBreak : BlockElement
	{
		/// <summary>
		/// The type is ignored and every break starts a new page, where iText can also break to the
		/// next area.
		/// </summary>
		public AreaBreak(AreaBreakType areaBreakType)
		{
		}

		internal override void Place(Document document)
		{
			document.NewPage();
		}

		internal override double GetHeight(XGraphics gfx, double width)
		{
			return 0;
		}

		internal override void DrawAt(XGraphics gfx, double x, double y, double width, HorizontalAlignment alignment)
		{
		}
	}
}
