// Stand-in for Android.Widget.LinearLayout (Mono.Android): a layout of children in a row or column.
using System;
using Android.Content;
using Android.Util;
using Android.Views;

namespace Android.Widget
{
	public class LinearLayout : ViewGroup
	{
		public LinearLayout(Context context) : base(context)
		{
		}

		public LinearLayout(Context context, IAttributeSet attrs) : base(context, attrs)
		{
		}

		public virtual Orientation Orientation { get; set; }

		/// <summary>
		/// 0 by default; Android's default is -1.
		/// </summary>
		public float WeightSum { get; set; }

		public new class LayoutParams : ViewGroup.MarginLayoutParams
		{
			public LayoutParams(int width, int height) : base(width, height)
			{
			}

			public float Weight { get; set; }
		}
	}
}
