// Stand-in for iText.Layout.Borders.Border (iText 7): the line around a cell.
using System;

namespace iText.Layout.Borders
{
	public class Border
	{
		/// <summary>
		/// A border of width 0 here, where iText 7's NO_BORDER is null.
		/// </summary>
		public static readonly Border NO_BORDER = new Border(0);

		internal static readonly Border Default = new Border(0.5);

		Border(double width)
		{
			Width = width;
		}

		internal double Width { get; private set; }
	}
}
