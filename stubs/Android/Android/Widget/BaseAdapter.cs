// Stand-in for Android.Widget.BaseAdapter (Mono.Android): the base of the app's list adapters; NotifyDataSetChanged makes the views using it read their rows again.
using System;
using Android.Views;

namespace Android.Widget
{
	public abstract class BaseAdapter : Java.Lang.Object, IListAdapter, ISpinnerAdapter
	{
		internal event EventHandler Changed;

		public abstract int Count { get; }

		public abstract Java.Lang.Object GetItem(int position);

		public abstract long GetItemId(int position);

		public abstract View GetView(int position, View convertView, ViewGroup parent);

		public virtual int ViewTypeCount
		{
			get { return 1; }
		}

		public virtual int GetItemViewType(int position)
		{
			return 0;
		}

		public virtual bool IsEnabled(int position)
		{
			return true;
		}

		public virtual void NotifyDataSetChanged()
		{
			var handler = Changed;
			if (handler != null)
				handler(this, EventArgs.Empty);
		}
	}
}
