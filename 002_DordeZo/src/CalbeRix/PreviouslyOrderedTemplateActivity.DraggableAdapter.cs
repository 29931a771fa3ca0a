/*
 * Two list adapters for the previously ordered template screen. One supports drag reordering by
 * swapping lines and hiding the cell at the drag position; the other sends taps on lines that
 * already have an ordered quantity to the delivery-checking screen. Both override ListAdapter's
 * view, click and event-wiring hooks, and use the owning activity for analytics, the order id and
 * the current position.
 */
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Views;
using Android.Widget;
using DrameTia;

namespace CalbeRix
{
	public partial class PreviouslyOrderedTemplateActivity : TemplateActivity
	{
		private partial class DraggableListAdapter : ListAdapter, IDraggableListAdapter
		{
			public override int Count { get { return Lines.Count; } }

			/// <summary>
			/// Swaps two lines and updates each one's PositionInList to its new index, so positions
			/// stay matched to list order; indexTwo becomes the activity's current position before
			/// the list redraws.
			/// </summary>
			public void SwapItems(int indexOne, int indexTwo)
			{
				var temp = this.Lines[indexOne];
				Lines[indexOne] = this.Lines[indexTwo];
				this.Lines[indexOne].PositionInList = indexOne;
				Lines[indexTwo] = temp;
				this.Lines[indexTwo].PositionInList = indexTwo;
				activity.currentPosition = indexTwo;
				NotifyDataSetChanged();
			}

			public override View GetView(int position, View convertView, ViewGroup parent)
			{
				var v = base.GetView(position, convertView, parent);
				// The cell at mMobileCellPosition is hidden. TranslationY is reset so a reused
				// view does not keep an earlier offset.
				v.Visibility = mMobileCellPosition == position ? ViewStates.Invisible : ViewStates.Visible;
				v.TranslationY = 0;
				return v;
			}

			protected override void AssignEvents(bool newOne, View view, Button b)
			{
				// The click handler is attached only when newOne is true, so it is not added again
				// to a view that already has it.
				if (newOne)
				{
					b.Click += QtyButtonHandleClick;
				}
			}
		}

		private class DelivCheckingAdapter : ListAdapter
		{
			public DelivCheckingAdapter(PreviouslyOrderedTemplateActivity context, List<OdLine> productWithInventoryList, Order order)
				: base(context, productWithInventoryList, order)
			{
			}

			public override void CellClickedHandler(object sender, EventArgs e)
			{
				activity.RecordGAEvent("Product name button");
				var b = sender as View;
				var tag = b.Tag as T;
				int detailId = tag.Line.OrderDetail != null ? tag.Line.OrderDetail.OrderDetailId : 0;

				// With asset tracking on, tapping an asset product on a delivery order does
				// nothing.
				if (Config.SensationalAssetTracking && tag.Line.Product.ProductType == ProductType.Asset && Order.IsDelivery)
					return;

				// The else branch hands lines with no detail, or none ordered, to the base
				// handler.
				if (tag.Line.OrderDetail != null && tag.Line.OrderDetail.Ordered > 0)
				{
					using (var intent = new Intent(activity, typeof(DeliveryCheckingActivity)))
					{
						intent.PutExtra(orderIdIntent, activity.order.OrderId);
						intent.PutExtra("detailId", detailId);
						activity.StartActivity(intent);
					}
				}
				else
					base.CellClickedHandler(sender, e);
			}

			protected override void QtyButtonHandleClick(object sender, EventArgs e)
			{
				activity.RecordGAEvent("Set qty button");

				var b = sender as Button;
				var tag = b.Tag as T;
				int detailId = tag.Line.OrderDetail != null ? tag.Line.OrderDetail.OrderDetailId : 0;

				// Same routing as a cell tap, but without the asset check.
				if (tag.Line.OrderDetail != null && tag.Line.OrderDetail.Ordered > 0)
				{
					using (var intent = new Intent(activity, typeof(DeliveryCheckingActivity)))
					{
						intent.PutExtra(orderIdIntent, activity.order.OrderId);
						intent.PutExtra("detailId", detailId);
						activity.StartActivity(intent);
					}
				}
				else
					base.QtyButtonHandleClick(sender, e);
			}
		}
	}
}
