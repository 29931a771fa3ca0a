/*
 * Drives the row buttons of the consignment list. Number prompts set the picked and sold amounts,
 * and a menu adds extra sale or credit lines for a product. Each row's buttons carry a T tag
 * holding that row's OrderDetail and position, so every handler reads its line from the tag.
 * Handlers parse and round the entered number and cap it to available inventory when the
 * configuration asks for that, then adjust the consignment counters. They then save the order and
 * either rebuild the list (when a line is added or removed) or only update the UI.
 * ListBatteryAdapter renders each row, wires these handlers once per inflated row and enables
 * buttons by line kind and order state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Widget;
using DrameTia;
using System.Globalization;
using Android.Text;



namespace CalbeRix
{
	public partial class FullConsignmentActivity : ElmetroScannerActivity
	{
		private partial class ListAdapter: BaseAdapter
		{
			/// <summary>
			/// Per-row state object stored as the Tag of every button in a row; it derives from
			/// Java.Lang.Object so Android views can hold it as a tag.
			/// </summary>
			protected class T: Java.Lang.Object
			{
				public Button NewCons { get; set; }
				public Button Counted { get; set; }
				public Button Sold { get; set; }
				public Button Picked { get; set; }
				public Button More { get; set; }
				public OrderDetail OrderDetail {get; set;}
				public int Position {get; set;}
			}

			/// <summary>
			/// Applies a typed picked quantity. The T tag is read from the EditText itself, so the
			/// caller must have copied the row's tag onto the EditText first.
			/// </summary>
			protected virtual void PickedHandler(EditText edit)
			{
				EditText editText = (EditText) edit;
				T info = (T)editText.Tag;
				float qty;
				if (!float.TryParse(editText.Text, out qty))
				{
					activity.DisplayDialog(activity.GetString(Resource.String.error), activity.GetString(Resource.String.qty_invalid));
					return;
				}
				// Rounds to Config.Round decimals before any comparison, so the inventory cap and
				// the stored value use the same precision.
				qty = (float)Convert.ToSingle(Math.Round(qty, Config.Round));

				// The line's current picked amount is added back because it is already taken out
				// of inventory; e.g. on-hand 5 with 2 already picked allows up to 7.
				float inventory = GetInventory(info.OrderDetail.Product)+ info.OrderDetail.ConsignmentPicked;
				if (qty > inventory)
				{
					// The cap applies only when inventory is tracked, cannot go below zero, and
					// the order is not a presale unless presales are checked too; otherwise an
					// over-inventory quantity is kept as typed.
					if (Config.CheckInventoryInPreSale || !Order.AsPresale)
					{
						if (Config.TrackInventory && !Config.CanGoBelow0)
						{
							activity.DisplayDialog(activity.GetString(Resource.String.warning), activity.GetString(Resource.String.inventory_is));
							qty = inventory;
						}
					}
				}

				info.OrderDetail.ConsignmentPicked = qty;
				// New consignment is counted plus picked, floored at zero below; e.g. count 3 and
				// picked 7 give 10.
				info.OrderDetail.ConsignmentNew = info.OrderDetail.ConsignmentCount + info.OrderDetail.ConsignmentPicked; 

				if (info.OrderDetail.ConsignmentNew < 0)
					info.OrderDetail.ConsignmentNew = 0;

				info.OrderDetail.ConsignmentSet = true; 
				info.OrderDetail.ConsignmentUpdated = true; 

				// A line with nothing old, new, picked or sold is dropped entirely; the list is
				// rebuilt because positions shift.
				if (info.OrderDetail.ConsignmentPicked == 0 && info.OrderDetail.ConsignmentOld == 0 && info.OrderDetail.ConsignmentNew == 0 && info.OrderDetail.Qty == 0)
				{
					Order.Details.Remove(info.OrderDetail);
					Order.Save (); 

					activity.RefreshList();

					return;
				}


				// Normal path: save and refresh the UI without rebuilding the list, since no line
				// was added or removed.
				Order.Save (); 

				activity.UpdateUI();				
			}


			/// <summary>
			/// Opens the quantity (and optionally price) prompt for a sale or credit line; the real
			/// work happens in ConsignmentSoldHandler when Accept is pressed.
			/// </summary>
			protected virtual void SoldCons_Click(object sender, EventArgs e)
			{
				Button button = sender as Button;
				T info = button.Tag as T;
				AlertDialog.Builder builder = new AlertDialog.Builder(activity);
				builder.SetTitle(info.OrderDetail.Product.Name);
				LayoutInflater inflater = LayoutInflater.From(activity);
				View view = inflater.Inflate(Resource.Layout.Number_Prompt, null);

				EditText edit1 = view.FindViewById<EditText>(Resource.Id.editText1);
				edit1.InputType = Android.Text.InputTypes.ClassNumber | Android.Text.InputTypes.NumberFlagDecimal;
				// Copies the row's T onto the EditText so ConsignmentSoldHandler can recover the
				// line from the EditText alone.
				edit1.Tag = button.Tag;				;

				if (info != null && info.OrderDetail != null)
					edit1.Text = info.OrderDetail.Qty.ToString(CultureInfo.CurrentCulture);
				
				TextView qtyLabel = view.FindViewById<TextView>(Resource.Id.textView1);
				qtyLabel.Text = "  " + activity.GetString(Resource.String.quantity);

				EditText edit2 = null;
				TextView priceLabel = view.FindViewById<TextView>(Resource.Id.priceLbl);
				priceLabel.Text = "  " + activity.GetString(Resource.String.price);
				// When the price may not change, edit2 stays null and its row is hidden; the
				// handler treats a null edit2 as "keep the current price".
				bool canChangePrice = Config.CanChangePrice(Order, info.OrderDetail.Product, info.OrderDetail.IsCredit);
				if (canChangePrice)
				{
					edit2 = view.FindViewById<EditText>(Resource.Id.editText2);
					edit2.InputType = InputTypes.ClassNumber | InputTypes.NumberFlagDecimal;
					edit2.SetSelectAllOnFocus(true);
					edit2.Text = info.OrderDetail.Price.ToString();
				}
				else
				{
					LinearLayout ls = (LinearLayout) view.FindViewById<LinearLayout>(Resource.Id.priceLine);
					ls.Visibility = ViewStates.Gone;
				}

				edit1.SetSelectAllOnFocus(true);
				edit1.RequestFocus();

				builder.SetView(view);
				// currentPosition is set after the handler runs, so the next list redraw
				// highlights this row.
				builder.SetPositiveButton(activity.GetString(Resource.String.accept), delegate(object sender1, DialogClickEventArgs e1) {
						ConsignmentSoldHandler(edit1, edit2);
						activity.currentPosition = info.Position;
					});

				builder.SetNegativeButton(activity.GetString(Resource.String.cancel), delegate(object sender1, DialogClickEventArgs e1) {
					return;
				});

				builder.SetCancelable(false);
				AlertDialog d = builder.Create();
				d.Show ();
				// Keeps the soft keyboard shown as soon as the dialog opens so the focused
				// quantity field can be typed into directly.
				d.Window.SetSoftInputMode (Android.Views.SoftInput.StateAlwaysVisible);
			}

			/// <summary>
			/// Validates the sold quantity and optional price, stores them on the line, recomputes
			/// ConsignmentPicked and hands off to ContinueSold for saving.
			/// </summary>
			protected virtual void ConsignmentSoldHandler(EditText edit1, EditText edit2)
			{
				EditText editText = (EditText) edit1;
				T info = (T) editText.Tag;
				float qty;
				if (!float.TryParse(editText.Text, out qty))
				{
					activity.DisplayDialog(activity.GetString(Resource.String.error), activity.GetString(Resource.String.qty_invalid));
					return;
				}

				// Zero on an added sale or credit line deletes that line instead of storing a zero
				// quantity.
				if (qty == 0)
				{
					if (info.OrderDetail.ConsignmentSalesItem || info.OrderDetail.ConsignmentCreditItem)
					{
						Order.Details.Remove(info.OrderDetail);
						Order.Save ();
						activity.RefreshList();
						return;
					}
				}

				// Starts from the stored price so an absent price field leaves it unchanged.
				double price = info.OrderDetail.Price;
				if (edit2 != null)
				{
					if (!double.TryParse(edit2.Text, out price))
					{
						activity.DisplayDialog(activity.GetString(Resource.String.error), activity.GetString(Resource.String.price_invalid));
						return;
					}

					if (!Config.AnyPriceIsAcceptable)
					{
						// A new price below the product's lowest acceptable price is rejected
						// unless it equals the current price. When CanIncreasePrice is set, any
						// price under the current one is also rejected. Both cases return without
						// changing the line.
						if (price < info.OrderDetail.Product.LowestAcceptablePrice && price != info.OrderDetail.Price)
						{
							activity.DisplayDialog(activity.GetString(Resource.String.warning), activity.GetString(Resource.String.returning_this_product_price));
							return;
						}
						else if (Config.CanIncreasePrice && price < info.OrderDetail.Price)
						{
							activity.DisplayDialog(activity.GetString(Resource.String.warning), activity.GetString(Resource.String.returning_this_product_price));
							return;
						}
					}
				}

				qty = (float)Convert.ToSingle(Math.Round(qty, Config.Round));

				// The line's own current Qty is added back since it already counts against
				// inventory. Credit lines skip the cap because they return goods.
				float inventory = GetInventory(info.OrderDetail.Product);
				inventory += info.OrderDetail.Qty;
				if (!info.OrderDetail.ConsignmentCreditItem && qty > inventory)
				{
					if (Config.CheckInventoryInPreSale || !Order.AsPresale)
					{
						if (Config.TrackInventory && !Config.CanGoBelow0)
						{
							activity.DisplayDialog(activity.GetString(Resource.String.warning), activity.GetString(Resource.String.inventory_is));
							qty = inventory;
						}
					}
				}

				info.OrderDetail.Qty = qty;
				info.OrderDetail.Price = price;

				// If the consignment was already updated, picked is new minus old plus sold; e.g.
				// old 10, new 8, sold 3 gives 1. Otherwise picked simply equals the sold quantity.
				if (!info.OrderDetail.ConsignmentCreditItem)
				{
					float newConsPicked = 0;
					if (info.OrderDetail.ConsignmentUpdated)
						newConsPicked = info.OrderDetail.ConsignmentNew - info.OrderDetail.ConsignmentOld + info.OrderDetail.Qty;						
					else
						newConsPicked = info.OrderDetail.Qty;
					
					info.OrderDetail.ConsignmentPicked = newConsPicked;
				}
				else
				{
					// Credit lines record picked as the negative of the credited quantity.
					info.OrderDetail.ConsignmentPicked = qty * -1;
				}

				ContinueSold(info);
			}

			/// <summary>
			/// Offers a choice of adding a sale line or a credit line for this row's product. The
			/// list can be empty, and pressing OK with nothing selected does nothing.
			/// </summary>
			protected virtual void More_Click(object sender, EventArgs e)
			{
				Button button = sender as Button;
				T info = button.Tag as T;
				AlertDialog.Builder builder = new AlertDialog.Builder(activity);
				builder.SetTitle(activity.GetString(Resource.String.select_one));

				List<string> modules = new List<string>();
				// Sale is offered only if the product has no sale line yet.
				if (Config.AddSalesInConsignment && !Lines.Any (x => x.Product.ProductId == info.OrderDetail.Product.ProductId && x.ConsignmentSalesItem))
					modules.Add(activity.GetString(Resource.String.sale));
				
				// Credit is offered while the product has fewer than two credit lines.
				if (Config.AddCreditInConsignment && Lines.Where (x => x.Product.ProductId == info.OrderDetail.Product.ProductId && x.ConsignmentCreditItem).Count () < 2)
					modules.Add(activity.GetString(Resource.String.credit));

				int which = -1;
				// The selection is only remembered here; the action runs on OK.
				builder.SetSingleChoiceItems(modules.ToArray(), -1, delegate(object s1, DialogClickEventArgs e1) {
					which = e1.Which;
				});
				builder.SetCancelable (false);
				builder.SetPositiveButton(activity.GetString(Resource.String.ok), delegate(object s1, DialogClickEventArgs e1) {
					activity.currentPosition = info.Position;
					if (which > -1)
					{
						// Dispatch compares the chosen label text against the sale string, so the
						// two labels must differ.
						if (modules[which] == activity.GetString(Resource.String.sale))
							SalesHandler(sender);
						else
							CreditHandler(sender);
					}
				});
				builder.SetNegativeButton(activity.GetString(Resource.String.cancel), delegate(object s1, DialogClickEventArgs e1) {
					return;
				});
				AlertDialog d = builder.Create();
				d.Show();
			}

			/// <summary>
			/// Confirms with the credit notice first, then either adds a credit line directly or
			/// asks the user whether the goods are damaged or useable.
			/// </summary>
			protected void CreditHandler(object sender)
			{
				Button button = sender as Button;
				T info = button.Tag as T;

				Action action = ()=>{

					// If a credit line already exists for the product, the new one takes the
					// opposite condition without asking.
					var exists = Lines.FirstOrDefault (x => x.Product.ProductId == info.OrderDetail.Product.ProductId && x.ConsignmentCreditItem);
					if (exists != null)
					{
						// add credit
						CreateCreditLine(info, !exists.Damaged);
						return;
					}

					AlertDialog.Builder builder = new AlertDialog.Builder(activity);
					builder.SetTitle(activity.GetString(Resource.String.select_condition));

					string[] conditions = new string[]{ activity.GetString(Resource.String.damaged), activity.GetString(Resource.String.useable) };
					// Damaged (index 0) is preselected, so OK without touching the list creates a
					// damaged credit.
					int which = 0;
					builder.SetSingleChoiceItems(conditions, which, delegate(object sender1, DialogClickEventArgs e1) {
						which = e1.Which;
					});

					builder.SetPositiveButton(activity.GetString(Resource.String.ok), delegate(object sender1, DialogClickEventArgs e1) {
						if (which > -1)
						{
							// add credit
							CreateCreditLine(info, which == 0);
						}
					});
					builder.SetNegativeButton(activity.GetString(Resource.String.cancel), delegate(object b, DialogClickEventArgs c) {
						return;
					});
					AlertDialog d = builder.Create();
					builder.SetCancelable (false);
					d.Show();
				};

				// The action runs only on the positive button; the negative button passes null and
				// nothing is added.
				activity.DisplayDialog(activity.GetString(Resource.String.alert), activity.GetString(Resource.String.credit_info), false, activity.GetString(Resource.String.okay), activity.GetString(Resource.String.no), delegate(object b, DialogClickEventArgs c) {
					action();
				},null);
			}

			/// <summary>
			/// Moves any count above the old consignment into a new credit line. E.g. old 10,
			/// counted 12, sold 3: credit qty 2, count reset to 10, picked 3, new 13. If count does
			/// not exceed old, the credit line starts at 0.
			/// </summary>
			protected void CreateCreditLine(T info, bool damaged)
			{
				float qty = 0;

				if (info.OrderDetail.ConsignmentCount > info.OrderDetail.ConsignmentOld)
				{
					qty = info.OrderDetail.ConsignmentCount - info.OrderDetail.ConsignmentOld;

					// put the regular item as it is
					info.OrderDetail.ConsignmentCount = info.OrderDetail.ConsignmentOld;
					info.OrderDetail.ConsignmentPicked = info.OrderDetail.Qty;
					info.OrderDetail.ConsignmentNew = info.OrderDetail.ConsignmentPicked + info.OrderDetail.ConsignmentCount;
					info.OrderDetail.ConsignmentUpdated = true;
					info.OrderDetail.ConsignmentSet = true;
					info.OrderDetail.ConsignmentCounted = true;
				}

				// The credit line copies the source price and is marked counted and set so its row
				// buttons are enabled immediately.
				OrderDetail od = new OrderDetail(info.OrderDetail.Product, qty, Order);
				od.Order = Order;
				od.Price = info.OrderDetail.Price;
				od.ConsignmentCreditItem = true;
				od.ConsignmentSet = true;
				od.ConsignmentCounted = true;
				od.IsCredit = true;
				od.Damaged = damaged;
				// Negative picked mirrors ConsignmentSoldHandler's rule for credit lines.
				od.ConsignmentPicked = qty * -1;
				Order.Details.Add(od);
				Order.Save ();
				activity.RefreshList();
				// Scrolls or selects the new line after the list rebuild so the user lands on it.
				activity.SetViewToCurrentDetail(od);
			}

			/// <summary>
			/// Adds an empty sale line at the source line's price. ContinueSold deletes it later if
			/// its sold quantity is saved as zero.
			/// </summary>
			protected void SalesHandler(object sender)
			{
				Button button = sender as Button;
				T info = button.Tag as T;

				OrderDetail od = new OrderDetail(info.OrderDetail.Product, 0, Order);
				od.Order = Order;
				od.Price = info.OrderDetail.Price;
				od.ConsignmentSalesItem = true;
				od.ConsignmentSet = true;
				od.ConsignmentCounted = true;
				Order.Details.Add(od);
				Order.Save ();
				activity.RefreshList();
				activity.SetViewToCurrentDetail(od);
			}

			/// <summary>
			/// Sale lines left with zero sold are removed and the list rebuilt. All other cases
			/// save and update in place.
			/// </summary>
			protected virtual void ContinueSold(T index)
			{
				if (index.OrderDetail.ConsignmentSalesItem && index.OrderDetail.Qty == 0)
				{
					Order.Details.Remove(index.OrderDetail);
					Order.Save ();
					activity.RefreshList();
				}
				else
				{
					Order.Save ();
					activity.UpdateUI();
				}
			}
		}

		private partial class ListBatteryAdapter : ListAdapter
		{
			/// <summary>
			/// Per-position battery details, read by index alongside Lines in GetView, so both
			/// lists must keep the same order and length.
			/// </summary>
			protected List<BtValues> batteryValues;

			/// <summary>
			/// Lines is a copy of the passed list, so later changes to the caller's list do not
			/// reach the adapter directly.
			/// </summary>
			public ListBatteryAdapter(FullConsignmentActivity context, List<OrderDetail> productWithInventoryList) : base(context, productWithInventoryList)
			{
				Lines = productWithInventoryList.ToList();
				activity = context;
				FillBatteryValues();
			}

			public override Android.Views.View GetView(int position, Android.Views.View convertView, Android.Views.ViewGroup parent)
			{
				// Recorded before reuse: handlers are attached and battery fields reset based on
				// whether the row is freshly inflated.
				bool newView = (convertView == null);

				int view = 0;
				if (!Config.MaintainDefault)
					view = Resource.Layout.OrderDetailsLine;
				else
					view = Resource.Layout.OrderDetailsLineDefault;

				View row = convertView;
				// Recycled rows are reused as-is; only a null convertView is inflated with the
				// layout chosen above.
				if (row == null)
					row = activity.LayoutInflater.Inflate(view, parent, false);	

				TextView text = row.FindViewById<TextView>(Resource.Id.textViewNameDetailsLine);
				TextView prodOnHand = row.FindViewById<TextView>(Resource.Id.textViewProdOnHandDetailsLine);
				TextView suggestedPrice = row.FindViewById<TextView>(Resource.Id.textViewSuggestedPriceDetailsLine);
				TextView price = row.FindViewById<TextView>(Resource.Id.textViewPriceDetailsLine);
				TextView label = row.FindViewById<TextView>(Resource.Id.textViewLabelDetailsLine);
				TextView oldCons = row.FindViewById<TextView>(Resource.Id.textViewOldDetailsLine);


				if (Config.HidePriceInTransaction)
				{
					price.Visibility = ViewStates.Gone;
					suggestedPrice.Visibility = ViewStates.Gone;
				}

				if (Config.HideProdOnHand)
				{
					prodOnHand.Visibility = ViewStates.Invisible;
				}

				// The line is taken by position from Lines, so positions must match the adapter's
				// count.
				OrderDetail orderDetail = Lines [position];
				text.Text = orderDetail.Product.Name;
				if (orderDetail.ConsignmentCreditItem)
				{
					text.SetTextColor (Color.DarkOrange);
					label.Text = orderDetail.Damaged ? activity.GetString(Resource.String.damaged) : activity.GetString(Resource.String.useable);
				}
				else 
				{
					text.SetTextColor (Color.Black);
					label.Text = activity.GetString(Resource.String.suggestedSingle);
				}

				float inv = GetInventory(orderDetail.Product);
				prodOnHand.Text = activity.GetString(Resource.String.avail) + inv.ToString();
				suggestedPrice.Text = activity.GetString(Resource.String.price) + orderDetail.ConsignmentNewPrice.ToString("C");
				price.Text = activity.GetString(Resource.String.orig_price) + orderDetail.Price.ToString("C");
				oldCons.Text = orderDetail.ConsignmentOld.ToString();

				Button buttonPicked = row.FindViewById<Button>(Resource.Id.buttonPickedStockedDetailsLine);
				Button buttonButtonSold = row.FindViewById<Button>(Resource.Id.buttonSoldSerDetailsLine);
				Button newCons = row.FindViewById<Button>(Resource.Id.buttonCountedDetailsLine);
				Button counted = row.FindViewById<Button>(Resource.Id.buttonCQuantityDetailsLine);
				Button more = row.FindViewById<Button>(Resource.Id.buttonMoreDetailsLine);

				buttonButtonSold.Text = (orderDetail.Qty).ToString();
				buttonPicked.Text = orderDetail.ConsignmentPicked.ToString();
				// "+" marks a value the user has not entered yet.
				newCons.Text = orderDetail.ConsignmentUpdated ? orderDetail.ConsignmentNew.ToString() : "+";
				counted.Text = orderDetail.ConsignmentCounted ? orderDetail.ConsignmentCount.ToString() : "+";
				// A fresh T is built on every bind and set on all five buttons, so recycled rows
				// point their handlers at the current position's line.
				T t = new T{NewCons = newCons, Counted= counted, Sold = buttonButtonSold, Picked = buttonPicked, OrderDetail = orderDetail, Position = position, More = more };
				buttonPicked.Tag = t;
				newCons.Tag = t;
				counted.Tag = t;
				buttonButtonSold.Tag = t;
				more.Tag = t;
                    
				// Handlers are subscribed only on first inflation. Reused rows already have them,
				// and subscribing again would fire each handler more than once per tap.
				if (newView)
				{
					newCons.Click += NewCons_Click;
					counted.Click += CountedCons_Click;
					buttonPicked.Click += Picked_Click;
					buttonButtonSold.Click += SoldCons_Click;
					more.Click += More_Click;
				}

				// Dexed, voided or finished orders are read-only, so every row button is disabled.
				if (Order.Dexed || Order.Voided || Order.Finished)
				{
					counted.Enabled = false;
					newCons.Enabled = false;
					buttonButtonSold.Enabled = false;
					buttonPicked.Enabled = false; 
					more.Enabled = false;
				}
				else
				{
					// Counted needs an old consignment, and New only applies to regular lines.
					// Sold only applies to added sale or credit lines. Picked needs the
					// consignment set on a regular line.
					counted.Enabled = orderDetail.ConsignmentOld > 0;
					newCons.Enabled = !orderDetail.ConsignmentSalesItem && !orderDetail.ConsignmentCreditItem;
					buttonButtonSold.Enabled = orderDetail.ConsignmentSalesItem || orderDetail.ConsignmentCreditItem;
					buttonPicked.Enabled = orderDetail.ConsignmentSet && !orderDetail.ConsignmentSalesItem && !orderDetail.ConsignmentCreditItem;
				}
				// The row matching currentPosition is highlighted; -1 means none.
				if (activity.currentPosition != -1 && (activity.currentPosition == position))
					row.SetBackgroundColor(Config.BlueColor);
				else
					row.SetBackgroundColor(Color.White);

				// Credit lines cannot spawn further lines, so their More button is hidden.
				if (orderDetail.ConsignmentCreditItem)
				{
					more.Visibility = ViewStates.Gone;
				} else {
					more.Visibility = ViewStates.Visible;
				}

				// Sale lines show their own price and blank the original-price text.
				if (orderDetail.ConsignmentSalesItem)
				{
					suggestedPrice.Text = activity.GetString(Resource.String.price) + orderDetail.Price.ToString("C");
					price.Text = "";
				}

				if (Config.MaintainDefault)
				{
					TextView textViewSerial = row.FindViewById<TextView>(Resource.Id.textViewSerialized);
					TextView textViewAdjust = row.FindViewById<TextView>(Resource.Id.textViewAdjust); 
					TextView textViewCore = row.FindViewById<TextView>(Resource.Id.textViewCore);

					// Recycled rows may still show another line's battery panels, so they are
					// hidden and cleared before the values for this position are applied.
					if (!newView)
					{
						row.FindViewById<LinearLayout>(Resource.Id.linearLayoutPreBattery).Visibility = ViewStates.Gone;
						row.FindViewById<LinearLayout>(Resource.Id.linearLayoutCoreBattery).Visibility = ViewStates.Gone;
						row.FindViewById<LinearLayout>(Resource.Id.linearLayoutRotationBattery).Visibility = ViewStates.Gone;
						row.FindViewById<LinearLayout>(Resource.Id.linearLayoutReturnBattery).Visibility = ViewStates.Gone;
						textViewSerial.Text = "";
						textViewCore.Text = "";
						textViewAdjust.Text = "";
					}

					// Each non-empty value shows the shared pre-battery panel plus its own
					// section.
					BtValues batteryValue = batteryValues [position];
					if (!string.IsNullOrEmpty (batteryValue.Adj))
					{
						row.FindViewById<LinearLayout>(Resource.Id.linearLayoutPreBattery).Visibility = ViewStates.Visible;
						row.FindViewById<LinearLayout>(Resource.Id.linearLayoutReturnBattery).Visibility = ViewStates.Visible;
						textViewAdjust.Text = batteryValue.Adj;
					}

					if (!string.IsNullOrEmpty (batteryValue.Core))
					{
						row.FindViewById<LinearLayout>(Resource.Id.linearLayoutPreBattery).Visibility = ViewStates.Visible;
						row.FindViewById<LinearLayout>(Resource.Id.linearLayoutCoreBattery).Visibility = ViewStates.Visible;
						textViewCore.Text = batteryValue.Core;
					}

					if (!string.IsNullOrEmpty (batteryValue.Rot))
					{
						row.FindViewById<LinearLayout>(Resource.Id.linearLayoutPreBattery).Visibility = ViewStates.Visible;
						row.FindViewById<LinearLayout>(Resource.Id.linearLayoutRotationBattery).Visibility = ViewStates.Visible;
						textViewSerial.Text = batteryValue.Rot;
					}
				}

				return row;
			}
		}
	}
}
