// Stand-in for iText.Layout.Properties.UnitValue (iText 7): a width in percent of the page's width.
using System;
using System.Linq;

namespace iText.Layout.Properties
{
	public class UnitValue
	{
		UnitValue(float value)
		{
			Value = value;
		}

		internal float Value { get; private set; }

		// the widths as parts of the whole, whatever they add up to
		public static UnitValue[] CreatePercentArray(float[] columnWidths)
		{
			float sum = columnWidths.Sum();
			return columnWidths.Select(x => new UnitValue(x * 100 / sum)).ToArray();
		}
	}
}
