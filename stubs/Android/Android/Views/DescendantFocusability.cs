// Stand-in for Android.Views.DescendantFocusability (Mono.Android): which of a group's views take focus.
using System;

namespace Android.Views
{
	public enum DescendantFocusability
	{
		AfterDescendants = 262144,
		BlockDescendants = 393216
	}
}
