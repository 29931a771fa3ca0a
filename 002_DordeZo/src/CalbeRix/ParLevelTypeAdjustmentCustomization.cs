using System;

namespace CalbeRix
{
	// the adjustmentItemIntent extra: 1 when the par level screen opened the catalog to pick, from all the products, an adjustment item
	public enum ParLevelTypeAdjustmentCustomization
	{
		ShowAll = 1
	}
}
