using System;

namespace CalbeRix
{
	// Two pieces of the screen name TemplateActivity.WhatToViewInList as ToShow and as WhatToView.
	public partial class PreviouslyOrderedTemplateActivity
	{
		class WhatToView
		{
			public const WhatToViewInList All = WhatToViewInList.All;
		}

		class ToShow : WhatToView
		{
		}
	}
}
