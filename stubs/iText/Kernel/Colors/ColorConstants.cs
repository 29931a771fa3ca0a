// Stand-in for iText.Kernel.Colors.ColorConstants (iText 7): the named colours the app uses.
using System;

namespace iText.Kernel.Colors
{
	public static class ColorConstants
	{
		public static readonly Color BLACK = new Color(0, 0, 0);
		public static readonly Color WHITE = new Color(255, 255, 255);
		public static readonly Color LIGHT_GRAY = new Color(192, 192, 192);
	}
}
