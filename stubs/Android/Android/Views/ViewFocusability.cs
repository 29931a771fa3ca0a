// Stand-in for Android.Views.ViewFocusability (Mono.Android): whether a view takes focus.
using System;

namespace Android.Views
{
	public enum ViewFocusability
	{
		NotFocusable = 0
	}
}
