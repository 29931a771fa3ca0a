// Stand-in for Android.Widget.Spinner (Mono.Android): a drop-down of items from an ISpinnerAdapter; the device picks one.
using System;
using Android.Content;
using Android.Util;

namespace Android.Widget
{
	public class Spinner : AdapterView
	{
		ISpinnerAdapter adapter;

		public Spinner(Context context, IAttributeSet attrs) : base(context, attrs)
		{
		}

		internal override IAdapter RawAdapter
		{
			get { return adapter; }
		}

		public string Prompt { get; set; }

		public virtual ISpinnerAdapter Adapter
		{
			get { return adapter; }
			set
			{
				var old = adapter as BaseAdapter;
				adapter = value;
				AdapterChanged(old, value);
			}
		}
	}
}
