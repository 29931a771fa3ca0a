/*
 * Builds the rows of a consignment list as three adapters nested in FullConsignmentActivity and
 * handles the buttons on each row. ConsParAdapter keeps a ConsStruct per detail and picks, row by
 * row, between a par-level view and a consignment view. BlackStoneAdapter and ConsLotAdapter
 * inflate the same row layout and fill it from Lines[position]. They put a holder of type T in
 * every button's Tag, so click handlers can find that row's OrderDetail and position.
 * BlackStoneAdapter edits picked and counted amounts in place, saves the Order and asks the
 * activity to redraw; ConsLotAdapter instead opens ConsignmentByLotActivty for the chosen line.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Text;
using Android.Views;
using Android.Widget;
using DrameTia;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CalbeRix
{
	public partial class FullConsignmentActivity : ElmetroScannerActivity
	{
		private partial class ConsParAdapter : ListBatteryAdapter
		{
			/// <summary>
			/// The constructor adds one entry per detail, in the same order as
			/// productWithInventoryList, so StructList[position] lines up with the list position
			/// that GetView receives.
			/// </summary>
			protected List<ConsStruct> StructList { get; set; }

			public ConsParAdapter(FullConsignmentActivity context, List<OrderDetail> productWithInventoryList)
				: base(context, productWithInventoryList)
			{
				StructList = new List<ConsStruct>();
				foreach (var item in productWithInventoryList)
				{
					StructList.Add(ConsStruct.GetStructFromDetail(item));
				}
			}

			public override View GetView(int position, View convertView, ViewGroup parent)
			{
				// FromPar decides which row builder draws this position; both builders come from
				// the base adapter.
				ConsStruct row = StructList[position];
				if (row.FromPar)
				{
					return GetParLevelView(position, convertView, parent);
				}
				else
				{
					return GetConsignmentView(position, convertView, parent);
				}
			}
		}

		private partial class BlackStoneAdapter : ListAdapter
		{
			/// <summary>
			/// Fills one row from Lines[position] and decides which buttons are enabled, visible
			/// and highlighted, from the order state and the line's consignment flags.
			/// </summary>
			public override View GetView(int position, View convertView, ViewGroup parent)
			{
				Color CustomColor = new Color(255, 140, 0);

				// Records whether the row is recycled; this decides below whether click handlers
				// still need to be attached.
				bool reuse = convertView != null;

				int resource = 0;

				resource = Resource.Layout.MyRowFullConsNew;

				// The view is inflated with attachToRoot false because the list attaches the
				// returned row itself.
				var view = convertView ?? activity.LayoutInflater.Inflate(resource, parent, false);

				var text = view.FindViewById<TextView>(Resource.Id.textView1);

				var qtyonhand = view.FindViewById<TextView>(Resource.Id.qtyonhand);

				var lol = view.FindViewById<TextView>(Resource.Id.linepricetext);

				var lp = view.FindViewById<TextView>(Resource.Id.listpricetext);

				var expmfg = view.FindViewById<TextView>(Resource.Id.expmfgtextView);

				var status = view.FindViewById<TextView>(Resource.Id.statustextView);

				var oldconstext = view.FindViewById<TextView>(Resource.Id.oldconstext);

				var newconstext = view.FindViewById<Button>(Resource.Id.newconstext);

				var countedtext = view.FindViewById<Button>(Resource.Id.countedtext);

				var solctext = view.FindViewById<Button>(Resource.Id.sold);

				var pickedtext = view.FindViewById<Button>(Resource.Id.picked);

				var addSalesBtn = view.FindViewById<Button>(Resource.Id.addSales);

				if (Config.HidePriceInTransaction)
				{
					lp.Visibility = lol.Visibility = ViewStates.Gone;
				}

				if (Config.HideProdOnHand)
				{
					// Invisible rather than Gone keeps the field's space, so the rest of the row
					// does not shift.
					qtyonhand.Visibility = ViewStates.Invisible;
				}

				var row = Lines[position];

				text.Text = row.Product.Name;
				// Credit items get dark orange text and are labelled damaged or returns; every
				// other line is labelled regular.
				if (!row.ConsignmentCreditItem)
				{
					text.SetTextColor(Color.Black);
					expmfg.Text = activity.GetString(Resource.String.regular);
				}
				else
				{
					text.SetTextColor(Color.DarkOrange);
					expmfg.Text = row.Damaged ? activity.GetString(Resource.String.damaged) : activity.GetString(Resource.String.returns);
				}

				var inventory = GetInventory(row.Product);
				qtyonhand.Text = activity.GetString(Resource.String.qtyonhand) + inventory.ToString();
				// The line price shows ConsignmentNewPrice here; for sales items it is replaced
				// further down by Price.
				lol.Text = activity.GetString(Resource.String.lineprice) + row.ConsignmentNewPrice.ToString("C");
				lp.Text = activity.GetString(Resource.String.listprice) + row.Price.ToString("C");

				oldconstext.Text = row.ConsignmentOld.ToString();
				// Until the line has been updated, the new amount shows the old one. For example,
				// old 5 and not updated displays "5".
				newconstext.Text = row.ConsignmentUpdated ? (row.ConsignmentNew).ToString() : (row.ConsignmentOld).ToString();

				// "+" is shown as a prompt until the line has been counted.
				countedtext.Text = row.ConsignmentCounted ? row.ConsignmentCount.ToString() : "+";
				solctext.Text = row.Qty.ToString();

				pickedtext.Text = row.ConsignmentPicked.ToString();

				// A new holder is built on every bind, so even a recycled view's buttons point at
				// the row now shown and not at the one it showed before.
				var holder = new T { NewCons = newconstext, Counted = countedtext, Sold = solctext, Picked = pickedtext, OrderDetail = row, Position = position, More = addSalesBtn };
				newconstext.Tag = holder;
				countedtext.Tag = holder;
				pickedtext.Tag = holder;
				solctext.Tag = holder;
				addSalesBtn.Tag = holder;

				// Recycled views already carry these subscriptions, so attaching them again would
				// run each handler more than once per click.
				if (!reuse)
				{
					countedtext.Click += CountedCons_Click;
					pickedtext.Click += Picked_Click;
					solctext.Click += SoldCons_Click;
					addSalesBtn.Click += More_Click;
				}

				// A Dexed, voided or finished order locks every button on the row.
				if (Order.Dexed || Order.Voided || Order.Finished)
				{
					countedtext.Enabled = false;
					newconstext.Enabled = false;
					solctext.Enabled = false;
					pickedtext.Enabled = false;
					addSalesBtn.Enabled = false;
				}
				else
				{
					// Counting needs a positive old amount, and the new amount is display only.
					// Sold is editable only on sales or credit lines, and picked only on lines
					// already set that are neither.
					countedtext.Enabled = row.ConsignmentOld > 0;
					newconstext.Enabled = false;

					solctext.Enabled = row.ConsignmentSalesItem || row.ConsignmentCreditItem;

					pickedtext.Enabled = row.ConsignmentSet && !row.ConsignmentSalesItem && !row.ConsignmentCreditItem;
				}

				// Highlights the row whose position the activity last stored in currentPosition;
				// the Picked dialog's OK button sets it.
				if (activity.currentPosition != -1 && activity.currentPosition == position)
				{
					view.SetBackgroundColor(Config.BlueColor);
				}
				else
				{
					view.SetBackgroundColor(Color.White);
				}

				// Counts the sales and credit lines for the same product. On a plain line,
				// add-sales is shown while that count is below 2, or below 3 with
				// AddSalesInConsignment. For example, with the setting off, one sales line gives
				// count 1 and the button is visible; a sales and a credit line give 2 and hide it.
				var count = Lines.Where(x => x.Product.ProductId == row.Product.ProductId && (x.ConsignmentSalesItem || x.ConsignmentCreditItem)).Count();			
				if (!row.ConsignmentSalesItem && !row.ConsignmentCreditItem && 
					((!Config.AddSalesInConsignment && count < 2) || (Config.AddSalesInConsignment && count < 3)))
				{
					addSalesBtn.Visibility = ViewStates.Visible;
				}
				else
				{
					addSalesBtn.Visibility = ViewStates.Gone;
				}

				// Sales lines show their own Price as the line price and no list price.
				if (row.ConsignmentSalesItem)
				{
					lol.Text = activity.GetString(Resource.String.lineprice) + row.Price.ToString("C");
					lp.Text = "";
				}

				// The background shows whether the line has been counted yet.
				if (row.ConsignmentCounted)
				{
					countedtext.SetBackgroundResource(Resource.Drawable.bgedittext);
				}
				else
				{
					countedtext.SetBackgroundResource(Resource.Drawable.bgedittextoregular);
				}

				// A negative picked amount is a return: the status reads returned, the box turns
				// red and the absolute value is shown, so -3 displays "3".
				if (row.ConsignmentPicked < 0)
				{
					status.Text = activity.GetString(Resource.String.returned);
					pickedtext.SetBackgroundResource(Resource.Drawable.bgedittextred);
					pickedtext.Text = (row.ConsignmentPicked * (-1)).ToString();
				}
				else if (row.ConsignmentCreditItem)
				{
					status.Text = activity.GetString(Resource.String.returned);
					pickedtext.SetBackgroundResource(Resource.Drawable.bgedittextred);
				}
				else
				{
					status.Text = activity.GetString(Resource.String.pickedup);

					// Lines already set get the focus background; unset ones get the plain one.
					if (row.ConsignmentSet)
					{
						pickedtext.SetBackgroundResource(Resource.Drawable.bgedittextoregularfocus);
					}
					else
					{
						pickedtext.SetBackgroundResource(Resource.Drawable.bgedittext);
					}
				}
			
				return view;
			}

			/// <summary>
			/// Opens a modal dialog with the picked amount, plus a price field when
			/// Config.CanChangePrice allows it. OK runs PickedHandler with both fields and then
			/// stores the row position for highlighting.
			/// </summary>
			protected override void Picked_Click(object sender, EventArgs e)
			{
				var btn = sender as Button;
				var holder = btn.Tag as T;

				var builder = new AlertDialog.Builder(activity);
				builder.SetTitle(holder.OrderDetail.Product.Name);

				var inflater = LayoutInflater.From(activity);
				var view = inflater.Inflate(Resource.Layout.DialogChangeQtyPrice, null);
				var edit = view.FindViewById<EditText>(Resource.Id.editQty);
				// The quantity field allows a sign, because a negative picked amount records a
				// return.
				edit.InputType = InputTypes.ClassNumber | InputTypes.NumberFlagSigned;
				// The EditText carries the same holder, so PickedHandler can find the line from
				// the field alone.
				edit.Tag = btn.Tag;

				if (holder != null && holder.OrderDetail != null)
					edit.Text = holder.OrderDetail.ConsignmentPicked.ToString(CultureInfo.CurrentCulture);

				var qtytext = view.FindViewById<TextView>(Resource.Id.textQty);
				qtytext.Text = "  " + activity.GetString(Resource.String.qty);
				var edit2 = view.FindViewById<EditText>(Resource.Id.editPrice);
				var priceText = view.FindViewById<TextView>(Resource.Id.textPrice);
				if (Config.CanChangePrice(Order, holder.OrderDetail.Product, false))
				{
					priceText.Text = "  " + activity.GetString(Resource.String.lineprice);
					edit2 = view.FindViewById<EditText>(Resource.Id.editPrice);
					edit2.InputType = InputTypes.ClassNumber | InputTypes.NumberFlagDecimal;
					edit2.SetSelectAllOnFocus(true);
					edit2.Text = holder.OrderDetail.Price.ToString();
				}
				else
				{
					edit2.Visibility = ViewStates.Gone;
					priceText.Visibility = ViewStates.Gone;
					// A null edit2 tells PickedHandler to keep the line's current price.
					edit2 = null;
				}

				edit.SetSelectAllOnFocus(true);
				edit.RequestFocus();

				builder.SetView(view);


				builder.SetPositiveButton(activity.GetString(Resource.String.ok), new EventHandler<DialogClickEventArgs>(delegate
				{
					PickedHandler(edit, edit2);
					activity.currentPosition = holder.Position;
				}));

				builder.SetNegativeButton(activity.GetString(Resource.String.cancel), new EventHandler<DialogClickEventArgs>(delegate { }));
				// The dialog cannot be dismissed from outside, so only OK or cancel close it.
				builder.SetCancelable(false);
				var dialogo = builder.Create();
				dialogo.Show();
				// Forces the soft keyboard open so the quantity can be typed right away.
				dialogo.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);
			}

			/// <summary>
			/// Checks the entered price and quantity and clamps the quantity, then writes price,
			/// picked and new amounts into the OrderDetail. It saves the Order and either removes
			/// an all-zero line or refreshes the UI.
			/// </summary>
			protected virtual void PickedHandler(EditText edit, EditText edit2)
			{
				var btn = edit;
				var holder = btn.Tag as T;

				// The current price is used unless a price field was shown.
				var price = holder.OrderDetail.Price;

				if (edit2 != null)
				{
					if (!double.TryParse(edit2.Text, out price))
					{
						activity.DisplayDialog(activity.GetString(Resource.String.error), activity.GetString(Resource.String.cost_needs_to_be_numeric));
						return;
					}

					// Unless any price is allowed, a changed price below LowestAcceptablePrice is
					// rejected. With CanIncreasePrice, any drop from the current price is rejected
					// too. For example, current 10 and lowest 8: 7 is always rejected, and 9 is
					// rejected only when CanIncreasePrice is on.
					if (!Config.AnyPriceIsAcceptable)
					{
						if (price < holder.OrderDetail.Product.LowestAcceptablePrice && price != holder.OrderDetail.Price)
						{
							activity.DisplayDialog(activity.GetString(Resource.String.attention), activity.GetString(Resource.String.cannotsaleproductlessthansuggestedretailprice));
							return;
						}
						else if (Config.CanIncreasePrice && price < holder.OrderDetail.Price)
						{
							activity.DisplayDialog(activity.GetString(Resource.String.attention), activity.GetString(Resource.String.cannotsaleproductlessthansuggestedretailprice));
							return;
						}
					}
				}

				float qty;
				if (!float.TryParse(btn.Text, out qty))
				{
					activity.DisplayDialog(activity.GetString(Resource.String.error), activity.GetString(Resource.String.quantity_needs_to_be_numeric));
					return;
				}

				// Rounds to Config.Round decimal places.
				qty = Convert.ToSingle(Math.Round(qty, Config.Round));

				// A return larger than the counted amount is cut back with a message; for example,
				// count 4 and input -6 becomes -4.
				if (qty < 0 && qty * (-1) > holder.OrderDetail.ConsignmentCount)
				{
					activity.DisplayDialog(activity.GetString(Resource.String.attention), activity.GetString(Resource.String.too_much_returned));
					qty = holder.OrderDetail.ConsignmentCount * (-1);
				}

				// The line's current picked amount is added back, so re-entering the same pick is
				// not refused. For example, 10 on hand and 3 already picked allows up to 13.
				var inventory = GetInventory(holder.OrderDetail.Product) + holder.OrderDetail.ConsignmentPicked;

				if (qty > inventory)
				{
					// Inventory is enforced only when it is checked for this order (the presale
					// setting is on, or the order is not a presale) and is tracked without going
					// below zero.
					if (Config.CheckInventoryInPreSale || !Order.AsPresale)
						if (Config.TrackInventory && !Config.CanGoBelow0)
						{
							activity.DisplayDialog(activity.GetString(Resource.String.attention), activity.GetString(Resource.String.not_enough_inventory));
							qty = inventory;
						}
				}

				holder.OrderDetail.Price = price;

				holder.OrderDetail.ConsignmentPicked = qty;

				// The new consignment amount is counted plus picked, floored at 0; for example,
				// count 5 with picked -2 gives 3.
				holder.OrderDetail.ConsignmentNew = holder.OrderDetail.ConsignmentCount + holder.OrderDetail.ConsignmentPicked;

				if (holder.OrderDetail.ConsignmentNew < 0)
					holder.OrderDetail.ConsignmentNew = 0;

				holder.OrderDetail.ConsignmentSet = true;

				holder.OrderDetail.ConsignmentUpdated = true;

				// A line left with nothing picked, old, new or sold is removed. The whole list is
				// rebuilt because the row count changes; otherwise only the UI is updated.
				if (holder.OrderDetail.ConsignmentPicked == 0 && holder.OrderDetail.ConsignmentOld == 0 && holder.OrderDetail.ConsignmentNew == 0 && holder.OrderDetail.Qty == 0)
				{
					//role back
					Order.Details.Remove(holder.OrderDetail);
					Order.Save();

					activity.RefreshList();
				}
				else
				{
					Order.Save();

					activity.UpdateUI();
				}
			}

			/// <summary>
			/// Applies a counted amount. Sold becomes old minus counted, and new becomes counted
			/// plus picked. For example, old 10, counted 7 and picked 2 give Qty 3 and new 9.
			/// </summary>
			protected override void ConsignmentCountedHandler(EditText edit)
			{
				var btn = edit;
				var holder = btn.Tag as T;

				float val;
				if (!float.TryParse(btn.Text, out val))
				{
					activity.DisplayDialog(activity.GetString(Resource.String.error), activity.GetString(Resource.String.quantity_needs_to_be_numeric));
					return;
				}

				val = Convert.ToSingle(Math.Round(val, Config.Round));

				// A count above the old amount only shows a warning with the excess; the value is
				// still stored.
				if (val > holder.OrderDetail.ConsignmentOld)
					activity.DisplayDialog(activity.GetString(Resource.String.attention), string.Format(activity.GetString(Resource.String.greater_than_product_sold), holder.OrderDetail.Product.Name, val - holder.OrderDetail.ConsignmentOld));

				holder.OrderDetail.ConsignmentCount = val;
				//adjust the qty
				holder.OrderDetail.Qty = holder.OrderDetail.ConsignmentOld - holder.OrderDetail.ConsignmentCount;

				// Sold cannot go negative, and ZeroSoldInConsignment forces it to 0 in every case.
				if (holder.OrderDetail.Qty < 0 || Config.ZeroSoldInConsignment)
					holder.OrderDetail.Qty = 0;

				//adjust the new
				holder.OrderDetail.ConsignmentNew = holder.OrderDetail.ConsignmentCount + holder.OrderDetail.ConsignmentPicked;
				if (holder.OrderDetail.ConsignmentNew < 0)
					holder.OrderDetail.ConsignmentNew = 0;

				holder.OrderDetail.ConsignmentSet = true;

				holder.OrderDetail.ConsignmentCounted = true;

				holder.OrderDetail.ConsignmentUpdated = true;

				// Follow-up work after counting is left to ContinueConsCount with the updated
				// holder.
				ContinueConsCount(holder);
			}
		}

		/// <summary>
		/// Draws rows the same way as BlackStoneAdapter, but the picked and counted buttons open
		/// the per-lot screen instead of editing in place.
		/// </summary>
		private class ConsLotAdapter : ListAdapter
		{
			public ConsLotAdapter(FullConsignmentActivity context, List<OrderDetail> productWithInventoryList)
				: base(context, productWithInventoryList)
			{
			}

			/// <summary>
			/// Same row logic as BlackStoneAdapter.GetView; a change to one usually needs to be
			/// made in the other too.
			/// </summary>
			public override View GetView(int position, View convertView, ViewGroup parent)
			{
				Color CustomColor = new Color(255, 140, 0);

				bool reuse = convertView != null;

				int resource = 0;
					resource = Resource.Layout.MyRowFullConsNew;

				var view = convertView ?? activity.LayoutInflater.Inflate(resource, parent, false);

				var text = view.FindViewById<TextView>(Resource.Id.textView1);

				var qtyonhand = view.FindViewById<TextView>(Resource.Id.qtyonhand);

				var lol = view.FindViewById<TextView>(Resource.Id.linepricetext);

				var lp = view.FindViewById<TextView>(Resource.Id.listpricetext);

				var expmfg = view.FindViewById<TextView>(Resource.Id.expmfgtextView);

				var status = view.FindViewById<TextView>(Resource.Id.statustextView);

				var oldconstext = view.FindViewById<TextView>(Resource.Id.oldconstext);

				var newconstext = view.FindViewById<Button>(Resource.Id.newconstext);

				var countedtext = view.FindViewById<Button>(Resource.Id.countedtext);

				var solctext = view.FindViewById<Button>(Resource.Id.sold);

				var pickedtext = view.FindViewById<Button>(Resource.Id.picked);

				var addSalesBtn = view.FindViewById<Button>(Resource.Id.addSales);

				if (Config.HidePriceInTransaction)
				{
					lp.Visibility = lol.Visibility = ViewStates.Gone;
				}

				if (Config.HideProdOnHand)
				{
					qtyonhand.Visibility = ViewStates.Invisible;
				}

				var row = Lines[position];

				text.Text = row.Product.Name;
				if (!row.ConsignmentCreditItem)
				{
					text.SetTextColor(Color.Black);
					expmfg.Text = activity.GetString(Resource.String.regular);
				}
				else
				{
					text.SetTextColor(Color.DarkOrange);
					expmfg.Text = row.Damaged ? activity.GetString(Resource.String.damaged) : activity.GetString(Resource.String.returns);
				}

				var inventory = GetInventory(row.Product);
				qtyonhand.Text = activity.GetString(Resource.String.qtyonhand) + inventory.ToString();
				lol.Text = activity.GetString(Resource.String.lineprice) + row.ConsignmentNewPrice.ToString("C");
				lp.Text = activity.GetString(Resource.String.listprice) + row.Price.ToString("C");

				oldconstext.Text = row.ConsignmentOld.ToString();
				newconstext.Text = row.ConsignmentUpdated ? (row.ConsignmentNew).ToString() : (row.ConsignmentOld).ToString();

				countedtext.Text = row.ConsignmentCounted ? row.ConsignmentCount.ToString() : "+";
				solctext.Text = row.Qty.ToString();

				pickedtext.Text = row.ConsignmentPicked.ToString();

				var holder = new T { NewCons = newconstext, Counted = countedtext, Sold = solctext, Picked = pickedtext, OrderDetail = row, Position = position, More = addSalesBtn };
				newconstext.Tag = holder;
				countedtext.Tag = holder;
				pickedtext.Tag = holder;
				solctext.Tag = holder;
				addSalesBtn.Tag = holder;

				// The handlers attached here resolve to this class's overrides, so picked and
				// counted both lead to GoToConsignmentLotActivity.
				if (!reuse)
				{
					countedtext.Click += CountedCons_Click;
					pickedtext.Click += Picked_Click;
					solctext.Click += SoldCons_Click;
					addSalesBtn.Click += More_Click;
				}

				if (Order.Dexed || Order.Voided || Order.Finished)
				{
					countedtext.Enabled = false;
					newconstext.Enabled = false;
					solctext.Enabled = false;
					pickedtext.Enabled = false;
					addSalesBtn.Enabled = false;
				}
				else
				{
					countedtext.Enabled = row.ConsignmentOld > 0;
					newconstext.Enabled = false;

					solctext.Enabled = row.ConsignmentSalesItem || row.ConsignmentCreditItem;

					pickedtext.Enabled = row.ConsignmentSet && !row.ConsignmentSalesItem && !row.ConsignmentCreditItem;
				}

				if (activity.currentPosition != -1 && activity.currentPosition == position)
				{
					view.SetBackgroundColor(Config.BlueColor);
				}
				else
				{
					view.SetBackgroundColor(Color.White);
				}

				var count = Lines.Where(x => x.Product.ProductId == row.Product.ProductId && (x.ConsignmentSalesItem || x.ConsignmentCreditItem)).Count();
				if (!row.ConsignmentSalesItem && !row.ConsignmentCreditItem &&
					((!Config.AddSalesInConsignment && count < 2) || (Config.AddSalesInConsignment && count < 3)))
				{
					addSalesBtn.Visibility = ViewStates.Visible;
				}
				else
				{
					addSalesBtn.Visibility = ViewStates.Gone;
				}

				if (row.ConsignmentSalesItem)
				{
					lol.Text = activity.GetString(Resource.String.lineprice) + row.Price.ToString("C");
					lp.Text = "";
				}

				if (row.ConsignmentCounted)
				{
					countedtext.SetBackgroundResource(Resource.Drawable.bgedittext);
				}
				else
				{
					countedtext.SetBackgroundResource(Resource.Drawable.bgedittextoregular);
				}

				if (row.ConsignmentPicked < 0)
				{
					status.Text = activity.GetString(Resource.String.returned);
					pickedtext.SetBackgroundResource(Resource.Drawable.bgedittextred);
					pickedtext.Text = (row.ConsignmentPicked * (-1)).ToString();
				}
				else if (row.ConsignmentCreditItem)
				{
					status.Text = activity.GetString(Resource.String.returned);
					pickedtext.SetBackgroundResource(Resource.Drawable.bgedittextred);
				}
				else
				{
					status.Text = activity.GetString(Resource.String.pickedup);

					if (row.ConsignmentSet)
					{
						pickedtext.SetBackgroundResource(Resource.Drawable.bgedittextoregularfocus);
					}
					else
					{
						pickedtext.SetBackgroundResource(Resource.Drawable.bgedittext);
					}
				}

				return view;
			}

			/// <summary>
			/// Opens the lot screen in pick mode for this row's line.
			/// </summary>
			protected override void Picked_Click(object sender, EventArgs e)
			{
				var btn = sender as Button;
				var holder = btn.Tag as T;

				GoToConsignmentLotActivity(holder.OrderDetail, false);
				
			}

			/// <summary>
			/// Opens the lot screen in counting mode for this row's line.
			/// </summary>
			protected override void CountedCons_Click(object sender, EventArgs e)
			{
				var btn = sender as Button;
				var holder = btn.Tag as T;

				GoToConsignmentLotActivity(holder.OrderDetail, true);
			}

			/// <summary>
			/// Passes the order id, the detail id and the counting mode as "1" or "0" to
			/// ConsignmentByLotActivty; the using block disposes the managed Intent wrapper after
			/// the activity is started.
			/// </summary>
			void GoToConsignmentLotActivity(OrderDetail orderDetail, bool counting)
			{
				using (var intent = new Intent(activity, typeof(ConsignmentByLotActivty)))
				{
					intent.PutExtra(FullConsignmentActivity.ConsignmentOrderIdIntent, Order.OrderId);
					intent.PutExtra("ConsignmentOrderDetIdIntent", orderDetail.OrderDetailId);
					intent.PutExtra("ConsignmentCountingIntent", counting ? "1" : "0");

					activity.StartActivity(intent);
				}
			}
		}
	}
}
