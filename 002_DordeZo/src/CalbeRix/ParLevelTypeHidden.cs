using System;

namespace CalbeRix
{
	// the hiddenItemIntent extra: 1 when the par level screen opened the catalog to pick, from all the products, a hidden item
	public enum ParLevelTypeHidden
	{
		ShowAll = 1
	}
}
