// Stand-in for Android.Widget.ChoiceMode (Mono.Android): how a ListView lets rows be chosen.
using System;

namespace Android.Widget
{
	public enum ChoiceMode
	{
		None = 0,
		Multiple = 2
	}
}
