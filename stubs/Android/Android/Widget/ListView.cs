// Stand-in for Android.Widget.ListView (Mono.Android): a list of rows from an IListAdapter.
using System;
using Android.Content;
using Android.Util;

namespace Android.Widget
{
	/// <summary>
	/// ChoiceMode is only stored here; on Android it makes clicks check rows.
	/// </summary>
	public class ListView : AdapterView
	{
		IListAdapter adapter;

		public ListView(Context context) : base(context)
		{
		}

		public ListView(Context context, IAttributeSet attrs) : base(context, attrs)
		{
		}

		internal override IAdapter RawAdapter
		{
			get { return adapter; }
		}

		public virtual IListAdapter Adapter
		{
			get { return adapter; }
			set
			{
				var old = adapter as BaseAdapter;
				adapter = value;
				AdapterChanged(old, value);
			}
		}

		public bool ItemsCanFocus { get; set; }

		public virtual ChoiceMode ChoiceMode { get; set; }
	}
}
