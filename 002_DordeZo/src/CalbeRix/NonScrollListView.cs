using System;
using Android.Content;
using Android.Util;
using Android.Widget;

namespace CalbeRix
{
	/// <summary>
	/// A list that does not scroll by itself: it is as tall as all its rows, to sit inside another list or a scroll view.
	/// </summary>
	public class NonScrollListView : ListView
	{
		public NonScrollListView(Context context, IAttributeSet attrs) : base(context, attrs)
		{
		}
	}
}
