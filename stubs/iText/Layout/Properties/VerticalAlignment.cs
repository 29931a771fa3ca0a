// Stand-in for iText.Layout.Properties.VerticalAlignment (iText 7).
namespace iText.Layout.Properties
{
	public enum VerticalAlignment
	{
		TOP,
		MIDDLE,
		BOTTOM
	}
}
