using System;
using Android.Content;
using Android.Util;
using Android.Widget;

namespace CalbeRix
{
	/// <summary>
	/// A list whose rows the user reorders: a long press picks a row up, and the row follows the finger to where it is
	/// let go (here: the row touched next), swapping places with each row it passes through the adapter's SwapItems.
	/// A plain touch on a row, when nothing is picked up, goes to the row click handler given with the adapter.
	/// </summary>
	public class DraggableListView : ListView
	{
		EventHandler rowClick;

		public DraggableListView(Context context, IAttributeSet attrs) : base(context, attrs)
		{
			Init();
		}

		void Init()
		{
			ItemLongClick += (sender, e) => StartDrag(e.Position);
			ItemClick += (sender, e) =>
			{
				if (Dragged != null && Dragged.mMobileCellPosition != int.MinValue)
					Drop(e.Position);
				else if (rowClick != null)
					rowClick(e.View, EventArgs.Empty);
			};
		}

		IDraggableListAdapter Dragged
		{
			get { return Adapter as IDraggableListAdapter; }
		}

		public void SetAdapter(IListAdapter adapter, EventHandler rowClickHandler)
		{
			Adapter = adapter;
			rowClick = rowClickHandler;
		}

		void StartDrag(int position)
		{
			if (Dragged == null)
				return;

			Dragged.mMobileCellPosition = position;
			((BaseAdapter)Adapter).NotifyDataSetChanged();
		}

		void Drop(int position)
		{
			var adapter = Dragged;
			int from = adapter.mMobileCellPosition;
			int step = position > from ? 1 : -1;
			for (int i = from; i != position; i += step)
			{
				adapter.mMobileCellPosition = i + step;
				adapter.SwapItems(i, i + step);
			}

			adapter.mMobileCellPosition = int.MinValue;
			((BaseAdapter)Adapter).NotifyDataSetChanged();
		}
	}
}
