// Stand-in for Android.Content.DialogButtonType (Mono.Android): which button of a dialog.
using System;

namespace Android.Content
{
	public enum DialogButtonType
	{
		Positive = -1,
		Negative = -2,
		Neutral = -3
	}
}
