// Stand-in for Android.Resource (Mono.Android): the platform's own resource ids the app uses.
using System;

namespace Android
{
	public sealed class Resource
	{
		public sealed class Color
		{
			public const int Transparent = 17170445;
		}

		public sealed class Id
		{
			public const int Home = 16908332;
			public const int Text1 = 16908308;
		}

		// each of these is one TextView with the id Text1 (see LayoutInflater)
		public sealed class Layout
		{
			public const int SimpleListItem1 = 17367043;
			public const int SimpleSpinnerItem = 17367048;
			public const int SimpleSpinnerDropDownItem = 17367049;
			public const int SimpleDropDownItem1Line = 17367050;
		}

		public sealed class Style
		{
			public const int ThemeHoloLight = 16973934;
		}
	}
}
