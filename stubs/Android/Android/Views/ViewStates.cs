// Stand-in for Android.Views.ViewStates (Mono.Android): whether a view shows.
using System;

namespace Android.Views
{
	public enum ViewStates
	{
		Visible = 0,
		Invisible = 4,
		Gone = 8
	}
}
