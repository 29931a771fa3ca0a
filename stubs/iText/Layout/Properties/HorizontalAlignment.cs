// Stand-in for iText.Layout.Properties.HorizontalAlignment (iText 7).
namespace iText.Layout.Properties
{
	public enum HorizontalAlignment
	{
		LEFT,
		CENTER,
		RIGHT
	}
}
