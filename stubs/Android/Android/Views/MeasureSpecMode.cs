// Stand-in for Android.Views.MeasureSpecMode (Mono.Android): how a measure spec is meant.
using System;

namespace Android.Views
{
	public enum MeasureSpecMode
	{
		Unspecified = 0
	}
}
