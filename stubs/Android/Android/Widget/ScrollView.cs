// Stand-in for Android.Widget.ScrollView (Mono.Android): a scrolling layout.
using System;
using Android.Content;
using Android.Util;

namespace Android.Widget
{
	public class ScrollView : FrameLayout
	{
		public ScrollView(Context context, IAttributeSet attrs) : base(context, attrs)
		{
		}
	}
}
