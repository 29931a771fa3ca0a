// Stand-in for Android.Widget.TableRow (Mono.Android): a row of a table.
using System;
using Android.Content;
using Android.Util;

namespace Android.Widget
{
	public class TableRow : LinearLayout
	{
		public TableRow(Context context, IAttributeSet attrs) : base(context, attrs)
		{
		}
	}
}
