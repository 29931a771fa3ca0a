// Stand-in for Android.Widget.AdapterView (Mono.Android): a view whose rows come from an adapter's Count and GetView;
// the device clicks rows and picks items.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Util;
using Android.Views;

namespace Android.Widget
{
	public abstract class AdapterView : ViewGroup
	{
		int notified = -1;
		bool dirty = true;
		readonly List<int> rowTypes = new List<int>();

		protected AdapterView(Context context) : base(context)
		{
		}

		protected AdapterView(Context context, IAttributeSet attrs) : base(context, attrs)
		{
		}

		internal abstract IAdapter RawAdapter { get; }

		public int SelectedItemPosition { get; private set; } = -1;

		public Java.Lang.Object SelectedItem
		{
			get { return SelectedItemPosition >= 0 && SelectedItemPosition < Count ? RawAdapter.GetItem(SelectedItemPosition) : null; }
		}

		public int Count
		{
			get { return RawAdapter != null ? RawAdapter.Count : 0; }
		}

		public event EventHandler<ItemClickEventArgs> ItemClick;

		public event EventHandler<ItemLongClickEventArgs> ItemLongClick;

		public event EventHandler<ItemSelectedEventArgs> ItemSelected;

		public Java.Lang.Object GetItemAtPosition(int position)
		{
			return RawAdapter.GetItem(position);
		}

		public virtual void SetSelection(int position)
		{
			SelectedItemPosition = position;
			if (this is Spinner)
				Android.App.Host.Post(NotifySelection);
		}

		// A new adapter (or new data) makes the rows be read again (a new adapter gets no old rows back); a spinner selects its first item, as on Android.
		internal void AdapterChanged(BaseAdapter old, IAdapter adapter)
		{
			if (old != null)
				old.Changed -= DataChanged;
			if (adapter is BaseAdapter observed)
				observed.Changed += DataChanged;
			SelectedItemPosition = -1;
			notified = -1;
			rowTypes.Clear();
			DataChanged(null, EventArgs.Empty);
		}

		void DataChanged(object sender, EventArgs e)
		{
			dirty = true;
			if (this is Spinner && SelectedItemPosition < 0 && Count > 0)
				SetSelection(0);
			else if (SelectedItemPosition >= Count)
				SetSelection(Count - 1);
		}

		// ItemSelected is raised after the change, once, as Android does on its next layout
		void NotifySelection()
		{
			if (notified == SelectedItemPosition || SelectedItemPosition < 0 || SelectedItemPosition >= Count)
				return;
			notified = SelectedItemPosition;
			var handler = ItemSelected;
			if (handler != null)
				handler(this, new ItemSelectedEventArgs(GetRow(SelectedItemPosition), SelectedItemPosition, RawAdapter.GetItemId(SelectedItemPosition)));
		}

		// the rows as Android lays them out: GetView for each of the first ones, handing back the old row as convertView
		internal IList<View> Rows(int max)
		{
			if (dirty)
			{
				var old = new List<View>(Children);
				var oldTypes = new List<int>(rowTypes);
				RemoveAllViews();
				rowTypes.Clear();
				for (int i = 0; i < Math.Min(max, Count); i++)
				{
					int type = RawAdapter.GetItemViewType(i);
					var convertView = i < oldTypes.Count && oldTypes[i] == type ? old[i] : null;
					var row = RawAdapter.GetView(i, convertView, this);
					if (row.Parent != null)
						row.Parent.RemoveView(row);
					AddView(row);
					rowTypes.Add(type);
				}
				dirty = false;
			}
			return Children;
		}

		internal View GetRow(int position)
		{
			if (position < Children.Count && !dirty)
				return Children[position];
			return RawAdapter.GetView(position, null, this);
		}

		public bool PerformItemClick(View view, int position, long id)
		{
			var handler = ItemClick;
			if (handler == null)
				return false;
			handler(this, new ItemClickEventArgs(view, position, id));
			return true;
		}

		internal bool PerformItemLongClick(View view, int position, long id)
		{
			var handler = ItemLongClick;
			if (handler == null)
				return false;
			handler(this, new ItemLongClickEventArgs(view, position, id));
			return true;
		}

		public class ItemClickEventArgs : EventArgs
		{
			public ItemClickEventArgs(View view, int position, long id)
			{
				View = view;
				Position = position;
				Id = id;
			}

			public View View { get; private set; }

			public int Position { get; private set; }

			public long Id { get; private set; }
		}

		public class ItemLongClickEventArgs : ItemClickEventArgs
		{
			public ItemLongClickEventArgs(View view, int position, long id) : base(view, position, id)
			{
			}
		}

		public class ItemSelectedEventArgs : ItemClickEventArgs
		{
			public ItemSelectedEventArgs(View view, int position, long id) : base(view, position, id)
			{
			}
		}
	}
}
