using System;
using Android.Widget;

namespace CalbeRix
{
	/// <summary>
	/// The base of the template screens' list adapters. mMobileCellPosition is the row being dragged in a DraggableListView
	/// (int.MinValue when none), which the adapter shows empty while it moves.
	/// </summary>
	public abstract class ElmeTroTemplateAdapter : BaseAdapter
	{
		public int mMobileCellPosition { get; set; }
	}
}
