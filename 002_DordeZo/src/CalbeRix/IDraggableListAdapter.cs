using System;

namespace CalbeRix
{
	/// <summary>
	/// The adapter of a DraggableListView: the row being dragged and the swap of two rows as it moves.
	/// </summary>
	public interface IDraggableListAdapter
	{
		int mMobileCellPosition { get; set; }

		void SwapItems(int indexOne, int indexTwo);
	}
}
