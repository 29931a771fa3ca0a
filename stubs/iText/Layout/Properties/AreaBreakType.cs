// Stand-in for iText.Layout.Properties.AreaBreakType (iText 7).
namespace iText.Layout.Properties
{
	/// <summary>
	/// iText 7 also has LAST_PAGE; this stub has only these two values.
	/// </summary>
	public enum AreaBreakType
	{
		NEXT_AREA,
		NEXT_PAGE
	}
}
