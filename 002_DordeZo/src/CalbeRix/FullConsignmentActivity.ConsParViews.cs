/*
 * Draws the rows of the consignment list in two modes that share one tablet row layout: a
 * par-level mode and a consignment mode. It also works out how much of a product is still
 * available once the lines in the list are taken into account, and it handles the dialog that
 * edits a line's new quantity and price. Each row binds the StructList entry and the batteryValues
 * entry at the same position. Its buttons all share one tag, and the click handlers read the line
 * back from that tag. An edit flows from NewButton_Click to NewCons_Click (or NewParButton_Click
 * for par lines), then to the dialog, then to ConsignmentNewHandler. That handler validates the
 * input, limits the quantity by inventory, writes the line through Save into the order detail's
 * extra fields and refreshes the UI, while Remove and Add change the order's details and rebuild
 * the list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Text;
using Android.Views;
using Android.Widget;
using Java.Lang;

using DrameTia;

namespace CalbeRix
{
    public partial class FullConsignmentActivity : ElmetroScannerActivity
    {
		private partial class ConsParAdapter : ListBatteryAdapter
		{
			/// <summary>
			/// Builds a par-level row, reusing convertView when one is given. createdNewView
			/// records whether the view is fresh, because a recycled view still holds click
			/// handlers, battery sections and texts from the position it showed before, and these
			/// are reset further down.
			/// </summary>
			protected virtual View GetParLevelView(int position,View convertView,ViewGroup parent) {
				View view = convertView;
				bool createdNewView = view == null;
				
				int layoutResourceId = Resource.Layout.consignmentrow_tablet;
				view = convertView ?? activity.LayoutInflater.Inflate(layoutResourceId, parent, false);
				
				TextView productName = view.FindViewById<TextView>(Resource.Id.productName);
				TextView productOnHand = view.FindViewById<TextView>(Resource.Id.productOnHand);
				TextView productPrice = view.FindViewById<TextView>(Resource.Id.productPrice);
				TextView productSuggestedPrice = view.FindViewById<TextView>(Resource.Id.productSuggestedPrice);
				// In this mode the suggested price is always hidden; Invisible keeps its space in
				// the row, while the config check below uses Gone and removes it.
				productSuggestedPrice.Visibility = ViewStates.Invisible;
				
				Button btnMore = view.FindViewById<Button>(Resource.Id.buttonMore);

				TextView textNew = view.FindViewById<TextView>(Resource.Id.textView3);
				TextView textOld = view.FindViewById<TextView>(Resource.Id.textView5);
				TextView textCounted = view.FindViewById<TextView>(Resource.Id.textView4);
				TextView textSold = view.FindViewById<TextView>(Resource.Id.textView7);
				TextView textOther = view.FindViewById<TextView>(Resource.Id.textView6);
				TextView textQty = view.FindViewById<TextView>(Resource.Id.textView2);
				
				Button buttonNew = view.FindViewById<Button>(Resource.Id.button1);
				Button buttonCounted = view.FindViewById<Button>(Resource.Id.button2);
				Button buttonSold = view.FindViewById<Button>(Resource.Id.button3);
				Button buttonOther = view.FindViewById<Button>(Resource.Id.button4);
				
				if (Config.HidePriceInTransaction) {
					productSuggestedPrice.Visibility =
						productPrice.Visibility = ViewStates.Gone;
				}
				
				// The labels and the two leading buttons are made visible on every bind, so a
				// recycled row shows them whatever state it was left in.
				TextView[] array = new TextView[]{textNew,textOld,textCounted,textQty};
				
				foreach (TextView item in array) {
					item.Visibility = ViewStates.Visible;
				}
				
				foreach (Button item in new Button[]{ buttonNew, buttonCounted }) {
					item.Visibility = ViewStates.Visible;
				}
				
				if (Config.HideProdOnHand) {
					productOnHand.Visibility = ViewStates.Invisible;
				}
				
				textNew.Text = activity.GetString(Resource.String.par_level);
				textOld.Text = activity.GetString(Resource.String.consig);
				textOther.Text = activity.GetString(Resource.String.returned);
				
				// StructList and batteryValues are read at the same index, so both must hold an
				// entry for every position the list shows.
				ConsStruct x = StructList[position];
				
				productName.Text = x.Product.Name;
				productOnHand.Text = activity.GetString(Resource.String.on_hand)+GetInventory(x.Product);
				productPrice.Text =activity.GetString(Resource.String.price) + x.Price.ToString("C");
				textQty.Text = x.OldValue.ToString();
				// A value that was never edited shows "+" as a prompt; a line with Updated false
				// shows "+" even if NewValue is 5.
				buttonNew.Text = x.Updated ? x.NewValue.ToString() : "+";
				buttonCounted.Text = x.Counted ? x.Count.ToString() : "+";
				buttonSold.Text = x.Sold.ToString();
				// Returned and damaged amounts share one button, so Return 2 and Damaged 1 show as
				// "3".
				buttonOther.Text = (x.Return+x.Damaged).ToString();
				buttonCounted.Enabled = !x.NewPar;
				
				// A finished order disables every button of the row; otherwise all are enabled
				// except counting, which stays blocked for NewPar lines.
				if (Order.Finished) {
					buttonOther.Enabled = buttonNew.Enabled = btnMore.Enabled = buttonSold.Enabled = buttonCounted.Enabled = false;
					
				}
				else {
					buttonOther.Enabled = buttonNew.Enabled = btnMore.Enabled = buttonSold.Enabled = true;
					buttonCounted.Enabled = !x.NewPar;
				}
				
				// Every clickable button gets the same tag object, holding the line, the row's
				// buttons and the position, so a handler can find the row from its sender.
				var tag = new T1 { Line = x, NewValue = buttonNew, Counted = buttonCounted, Sold = buttonSold, Other = buttonOther, Position = position };
				
				buttonCounted.Tag = buttonNew.Tag = buttonSold.Tag = buttonOther.Tag = btnMore.Tag = tag;
				
				if (!createdNewView) {
					// Need to remove the clicks added before
					buttonNew.Click -= NewButton_Click;
					buttonCounted.Click -= CountButton_Click;
					buttonSold.Click -= SoldButton_Click;
					buttonOther.Click -= OtherButton_Click;
					btnMore.Click -= More_Click;
				}
				
				// Subscribing happens on every bind; together with the removal above, a recycled
				// button keeps one subscription per handler instead of gaining one more each time
				// it is rebound.
				buttonNew.Click += NewButton_Click;
				buttonCounted.Click += CountButton_Click;
				buttonSold.Click += SoldButton_Click;
				buttonOther.Click += OtherButton_Click;
				btnMore.Click += More_Click;
				
				productName.SetTextColor(Config.PurpleColor);
				
				// The row stored in activity.currentPosition, which is set after a dialog edit,
				// gets the highlight color; -1 means no row is highlighted and every other row is
				// painted white.
				if (activity.currentPosition != -1 &&
				    activity.currentPosition == position) {
					view.SetBackgroundColor(Config.BlueColor);
				}
				else
					view.SetBackgroundColor(Color.White);
				
				// Battery fields
				LinearLayout layoutBattery = view.FindViewById<LinearLayout>(Resource.Id.layoutBattery);
				LinearLayout layoutAdj = view.FindViewById<LinearLayout>(Resource.Id.layoutAdj);
				LinearLayout layoutCore = view.FindViewById<LinearLayout>(Resource.Id.layoutCore);
				LinearLayout layoutRet = view.FindViewById<LinearLayout>(Resource.Id.layoutRet);
				
				// On a recycled view the battery sections are collapsed and their texts cleared
				// first, so values from another position do not stay visible when this line has
				// none; a fresh view keeps the state it was inflated with.
				if (!createdNewView) {
					layoutBattery.Visibility = ViewStates.Gone;
					layoutAdj.Visibility = ViewStates.Gone;
					layoutCore.Visibility = ViewStates.Gone;
					layoutRet.Visibility = ViewStates.Gone;
				}
				
				var adjView = view.FindViewById<TextView>(Resource.Id.adjText);
				var coreView = view.FindViewById<TextView>(Resource.Id.coreText);
				var retView = view.FindViewById<TextView>(Resource.Id.rotText);
				
				if (!createdNewView) {
					adjView.Text = "";
					coreView.Text = "";
					retView.Text = "";
				}
				
				var valuesToIter = batteryValues[position];
				
				// Each non-empty value shows its own section and also the shared battery
				// container; when all three are empty the container stays as reset above.
				if (!string.IsNullOrEmpty(valuesToIter.Adj)) {
					layoutBattery.Visibility = ViewStates.Visible;
					layoutAdj.Visibility = ViewStates.Visible;
					adjView.Text = valuesToIter.Adj;
				}
				
				if (!string.IsNullOrEmpty(valuesToIter.Core)) {
					layoutBattery.Visibility = ViewStates.Visible;
					layoutCore.Visibility = ViewStates.Visible;
					coreView.Text = valuesToIter.Core;
				}
				
				if (!string.IsNullOrEmpty(valuesToIter.Rot)) {
					layoutBattery.Visibility = ViewStates.Visible;
					layoutRet.Visibility = ViewStates.Visible;
					retView.Text = valuesToIter.Rot;
				}
				
				return view;
			}
						
			/// <summary>
			/// Builds a consignment-mode row on the same layout. Unlike the par view it shows the
			/// suggested price, relabels the columns, marks credit items and enables buttons by
			/// line kind and order state.
			/// </summary>
			protected virtual View GetConsignmentView(int position,View convertView,ViewGroup parent) {
				View view = convertView;
				bool createdNewView = view == null;
				
				int layoutResourceId = Resource.Layout.consignmentrow_tablet;
				view = convertView ?? activity.LayoutInflater.Inflate(layoutResourceId, parent, false);
				
				TextView productName = view.FindViewById<TextView>(Resource.Id.productName);
				TextView productOnHand = view.FindViewById<TextView>(Resource.Id.productOnHand);
				TextView productPrice = view.FindViewById<TextView>(Resource.Id.productPrice);
				TextView productSuggestedPrice = view.FindViewById<TextView>(Resource.Id.productSuggestedPrice);
				// Shown here on every bind; it is hidden again below when the config hides prices,
				// and it is blanked for sales items.
				productSuggestedPrice.Visibility = ViewStates.Visible;
				
				Button btnMore = view.FindViewById<Button>(Resource.Id.buttonMore);

				TextView textNew = view.FindViewById<TextView>(Resource.Id.textView3);
				TextView textOld = view.FindViewById<TextView>(Resource.Id.textView5);
				TextView textCounted = view.FindViewById<TextView>(Resource.Id.textView4);
				TextView textSold = view.FindViewById<TextView>(Resource.Id.textView7);
				TextView textOther = view.FindViewById<TextView>(Resource.Id.textView6);
				TextView textQty = view.FindViewById<TextView>(Resource.Id.textView2);
				
				Button buttonNew = view.FindViewById<Button>(Resource.Id.button1);
				Button buttonCounted = view.FindViewById<Button>(Resource.Id.button2);
				Button buttonSold = view.FindViewById<Button>(Resource.Id.button3);
				Button buttonOther = view.FindViewById<Button>(Resource.Id.button4);
				
				TextView[] array = new TextView[]{textNew,textOld,textCounted,textQty};
				
				foreach (TextView item in array) {
					item.Visibility = ViewStates.Visible;
				}
				
				foreach (Button item in new Button[]{ buttonNew, buttonCounted }) {
					item.Visibility = ViewStates.Visible;
				}
				
				if (Config.HideProdOnHand) {
					productOnHand.Visibility = ViewStates.Invisible;
				}
				
				textNew.Text = activity.GetString(Resource.String.consigned);
				textOld.Text = activity.GetString(Resource.String.stock);
				textCounted.Text = activity.GetString(Resource.String.count);
				textSold.Text = activity.GetString(Resource.String.assign);
				textOther.Text = activity.GetString(Resource.String.picked);
				
				ConsStruct x = StructList[position];
				
				productName.Text = x.Product.Name;
				
				// Credit items get dark orange names and a "returned" label on the sold column;
				// the else branch resets both, because a recycled view may still carry the orange
				// color.
				if (x.CreditItem) {
					productName.SetTextColor(Color.DarkOrange);
					textSold.Text = activity.GetString(Resource.String.returned );
				}
				else {
					productName.SetTextColor(Color.Black);
					textSold.Text = activity.GetString(Resource.String.assign);
				}
				
				float inv = GetInventory(x.Product);
				productOnHand.Text = activity.GetString(Resource.String.on_hand)+inv;
				// The price line shows the edited NewPrice, and the suggested line shows Price,
				// which Save stores as "oldprice".
				productPrice.Text = activity.GetString(Resource.String.price) + x.NewPrice.ToString("C");
				productSuggestedPrice.Text = activity.GetString(Resource.String.suggested_price) + x.Price.ToString("C");
				
				textQty.Text = x.OldValue.ToString();
				buttonNew.Text = x.Updated ? x.NewValue.ToString() : "+";
				buttonCounted.Text = x.Counted ? x.Count.ToString() : "+";
				
				if (Config.HidePriceInTransaction) {
					productPrice.Visibility = ViewStates.Gone;
					productSuggestedPrice.Visibility = ViewStates.Gone;
				}
				
				// For credit items the sold button shows Return + Damaged; for other lines it
				// shows Sold.
				if (x.CreditItem)
					buttonSold.Text = (x.Return+x.Damaged).ToString();
				else
					buttonSold.Text = x.Sold.ToString();
				
				buttonOther.Text = x.Picked.ToString();
				
				var tag = new T1 { NewValue = buttonNew, Counted = buttonCounted, Sold = buttonSold, Other = buttonOther, Line = x, Position = position, More = btnMore };
				
				buttonNew.Tag = buttonCounted.Tag = buttonOther.Tag = buttonSold.Tag = btnMore.Tag = tag;
				
				if (!createdNewView) {
					// Need to remove the clicks added before
					buttonNew.Click -= NewButton_Click;
					buttonCounted.Click -= CountButton_Click;
					buttonSold.Click -= SoldButton_Click;
					buttonOther.Click -= OtherButton_Click;
					btnMore.Click -= More_Click;
				}
				
				buttonNew.Click += NewButton_Click;
				buttonCounted.Click += CountButton_Click;
				buttonSold.Click += SoldButton_Click;
				buttonOther.Click += OtherButton_Click;
				btnMore.Click += More_Click;
				
				// A dexed, voided or finished order locks all five buttons.
				if (Order.Dexed || Order.Voided || Order.Finished) {
					buttonCounted.Enabled = false;
					buttonNew.Enabled = false;
					buttonSold.Enabled = false;
					buttonOther.Enabled = false;
					btnMore.Enabled = false;
				}
				else {
					// Otherwise counting needs stock above zero, the new-value button only works
					// for plain consignment lines, and the sold button only for sales or credit
					// items. The picked button works only for plain lines already set; for
					// example, a credit item gets sold enabled while new and picked are disabled.
					buttonCounted.Enabled = x.OldValue > 0;
					buttonNew.Enabled = !x.SalesItem && !x.CreditItem;
					buttonSold.Enabled = x.SalesItem || x.CreditItem;
					buttonOther.Enabled = x.Set && !x.SalesItem && !x.CreditItem;
					btnMore.Enabled = true;
				}
				
				if (activity.currentPosition != -1 &&
				    activity.currentPosition == position) {
					view.SetBackgroundColor(Config.BlueColor);
				}
				else
					view.SetBackgroundColor(Color.White);
				
				// Sales items show only their edited price, and the suggested price text is
				// blanked.
				if (x.SalesItem) {
					productPrice.Text = activity.GetString(Resource.String.price) + x.NewPrice.ToString("C");
					productSuggestedPrice.Text = "";
				}
				
				// Battery fields
				LinearLayout layoutBattery = view.FindViewById<LinearLayout>(Resource.Id.layoutBattery);
				LinearLayout layoutAdj = view.FindViewById<LinearLayout>(Resource.Id.layoutAdj);
				LinearLayout layoutCore = view.FindViewById<LinearLayout>(Resource.Id.layoutCore);
				LinearLayout layoutRet = view.FindViewById<LinearLayout>(Resource.Id.layoutRet);
				
				if (!createdNewView) {
					layoutBattery.Visibility = ViewStates.Gone;
					layoutAdj.Visibility = ViewStates.Gone;
					layoutCore.Visibility = ViewStates.Gone;
					layoutRet.Visibility = ViewStates.Gone;
				}
				
				var adjView = view.FindViewById<TextView>(Resource.Id.adjText);
				var coreView = view.FindViewById<TextView>(Resource.Id.coreText);
				var retView = view.FindViewById<TextView>(Resource.Id.rotText);
				
				if (!createdNewView) {
					adjView.Text = "";
					coreView.Text = "";
					retView.Text = "";
				}
				
				var valuesToIter = batteryValues[position];
				
				if (!string.IsNullOrEmpty(valuesToIter.Adj)) {
					layoutBattery.Visibility = ViewStates.Visible;
					layoutAdj.Visibility = ViewStates.Visible;
					adjView.Text = valuesToIter.Adj;
				}
				
				if (!string.IsNullOrEmpty(valuesToIter.Core)) {
					layoutBattery.Visibility = ViewStates.Visible;
					layoutCore.Visibility = ViewStates.Visible;
					coreView.Text = valuesToIter.Core;
				}
				
				if (!string.IsNullOrEmpty(valuesToIter.Rot)) {
					layoutBattery.Visibility = ViewStates.Visible;
					layoutRet.Visibility = ViewStates.Visible;
					retView.Text = valuesToIter.Rot;
				}
				
				return view;
			}
			
			/// <summary>
			/// Returns the stock still free for a product. It starts from CurrentInventory, or from
			/// warehouse inventory on presale orders, and presale orders return at once unless
			/// CheckInventoryInPreSale is on. Then every line of the same product adjusts the
			/// result: par lines subtract Sold and add Return, sales items subtract Sold, credit
			/// items add Return and other lines subtract Picked. For example, inventory 10 with one
			/// plain line picked 3 and a sales line sold 2 gives 5.
			/// </summary>
			protected override float GetInventory(Product p)
			{
				float result = p.CurrentInventory;
				if (activity.order.AsPresale) {
					result = p.CurrentWarehouseInventory;
					
					if (!Config.CheckInventoryInPreSale)
						return result;
				}
				
				foreach (var i in StructList)
				{
					if (i.Product.ProductId == p.ProductId)
					{
						// FromPar is tested first, so a par line that is also flagged as a sales
						// or credit item is counted only by the par rule.
						if (i.FromPar) {
							result = result - i.Sold + i.Return;
							continue;
						}
						else if(i.SalesItem)
						{
							result = result - i.Sold;
							continue;
						}
						else if(i.CreditItem)
						{
							result = result  + i.Return;
							continue;
						}
						else
						{
							result = result - i.Picked;
						}
					}
				}
				
				return result;
			}
			
			/// <summary>
			/// Writes every tracked field of the line into the detail's ExtraFields, one key per
			/// call, each call taking the string from the previous one; flags are stored as "1" or
			/// "0". It then mirrors Set into ConsignmentSet and saves the whole order, but it does
			/// not refresh the screen, so callers update the UI themselves.
			/// </summary>
			void Save(ConsStruct x) {
				OrderDetail detail = x.Detail;
				
				detail.ExtraFields = DataAccess.SyncSingleUDF("oldvalue", x.OldValue.ToString(), detail.ExtraFields);
				detail.ExtraFields = DataAccess.SyncSingleUDF("newvalue", x.NewValue.ToString(), detail.ExtraFields);
				detail.ExtraFields = DataAccess.SyncSingleUDF("count", x.Count.ToString(), detail.ExtraFields);
				detail.ExtraFields = DataAccess.SyncSingleUDF("sold", x.Sold.ToString(), detail.ExtraFields);
				detail.ExtraFields = DataAccess.SyncSingleUDF("picked", x.Picked.ToString(), detail.ExtraFields);
				detail.ExtraFields = DataAccess.SyncSingleUDF("return", x.Return.ToString(), detail.ExtraFields);
				detail.ExtraFields = DataAccess.SyncSingleUDF("damaged", x.Damaged.ToString(), detail.ExtraFields);
				detail.ExtraFields = DataAccess.SyncSingleUDF("set", x.Set ? "1" : "0", detail.ExtraFields);
				detail.ExtraFields = DataAccess.SyncSingleUDF("counted", x.Counted ? "1" : "0", detail.ExtraFields);
				detail.ExtraFields = DataAccess.SyncSingleUDF("updated", x.Updated ? "1" : "0", detail.ExtraFields);
				detail.ExtraFields = DataAccess.SyncSingleUDF("oldprice", x.Price.ToString(), detail.ExtraFields);
				detail.ExtraFields = DataAccess.SyncSingleUDF("price", x.NewPrice.ToString(), detail.ExtraFields);
				detail.ExtraFields = DataAccess.SyncSingleUDF("salesitem", x.SalesItem ? "1" : "0", detail.ExtraFields);
				detail.ExtraFields = DataAccess.SyncSingleUDF("credititem", x.CreditItem ? "1" : "0", detail.ExtraFields);
				detail.ExtraFields = DataAccess.SyncSingleUDF("newpar", x.NewPar ? "1" : "0", detail.ExtraFields);
				
				detail.ConsignmentSet = x.Set;
				
				Order.Save();
			}
			
			/// <summary>
			/// Removing or adding a detail shifts the row positions, so both methods save the order
			/// and then rebuild the list instead of only redrawing it.
			/// </summary>
			void Remove(ConsStruct x) {
				Order.Details.Remove(x.Detail);
				Order.Save();
				
				activity.RefreshList();
			}
			
			void Add(OrderDetail detail) {
				Order.Details.Add(detail);
				Order.Save();
				
				activity.RefreshList();
			}
			
			/// <summary>
			/// Par lines go to NewParButton_Click; every other line goes to the consignment edit
			/// dialog.
			/// </summary>
			void NewButton_Click(object sender, EventArgs e)
			{
				var x = sender as Button;
				var y = x.Tag as T1;
				
				if (y.Line.FromPar) {
					NewParButton_Click(sender,e);
					return;
				}
				else {
					NewCons_Click(sender,e);
				}
			}
					
			/// <summary>
			/// The dialog is built inside ok so that it can be delayed. When the line has stock
			/// above zero, a yes/no question comes first and only "yes" opens the dialog; otherwise
			/// the dialog opens at once.
			/// </summary>
			protected override void NewCons_Click (object sender, EventArgs e)
			{
				var x = sender as Button;
				var y = x.Tag as T1;
				
				Action ok = delegate
				{
					var builder = new AlertDialog.Builder (activity);
					builder.SetTitle (y.Line.Product.Name);
					
					var inflater = LayoutInflater.From (activity);
					var view = inflater.Inflate (Resource.Layout.consignmentpropertiesdialog_tablet, null);
					
					var edit1 = view.FindViewById<EditText>(Resource.Id.editText1);
					edit1.InputType = InputTypes.ClassNumber | InputTypes.NumberFlagDecimal;
					// The quantity field carries the row's tag, and ConsignmentNewHandler finds
					// the line through it.
					edit1.Tag = x.Tag;
					
					// The field is prefilled with the edited value once the line is updated, and
					// with the current stock before that, in the current culture that the handler
					// also parses with.
					if (y.Line.Updated) {
						edit1.Text = y.Line.NewValue.ToString(CultureInfo.CurrentCulture);
					}
					else {
						edit1.Text = y.Line.OldValue.ToString(CultureInfo.CurrentCulture);
					}
					
					TextView qtyText = view.FindViewById<TextView>(Resource.Id.textView1);
					qtyText.Text = "  " + activity.GetString(Resource.String.stock) + ":";
					
					EditText edit2 = null;
					TextView priceText = view.FindViewById<TextView>(Resource.Id.textView3);
					priceText.Text = "  " + activity.GetString(Resource.String.price);
					
					// The price field appears only when the price may be changed; otherwise edit2
					// stays null, its row is hidden and the handler keeps NewPrice.
					bool needPriceUpdate = Config.CanChangePrice(Order,y.Line.Product, false);
					
					if (needPriceUpdate) {
						edit2 = view.FindViewById<EditText>(Resource.Id.editText2);
						edit2.InputType = InputTypes.ClassNumber | InputTypes.NumberFlagDecimal;
						edit2.SetSelectAllOnFocus(true);
						edit2.Text = y.Line.NewPrice.ToString();
					}
					else {
						LinearLayout layoutPriceAmount = view.FindViewById<LinearLayout>(Resource.Id.linearLayout1);
						layoutPriceAmount.Visibility = ViewStates.Gone;
					}
					
					edit1.SetSelectAllOnFocus (true);
					edit1.RequestFocus();
					
					builder.SetView (view);
					
					builder.SetPositiveButton (activity.GetString(Resource.String.ok_caption), delegate
					{
						ConsignmentNewHandler( edit1, edit2);
						// After the handler runs, the edited row is remembered so later binds
						// highlight it.
						activity.currentPosition = y.Position;
					});
					
					builder.SetNegativeButton (activity.GetString(Resource.String.cancel_caption), delegate { return; });
							
					// With cancel-by-back turned off, the dialog closes only through OK or Cancel,
					// and Cancel changes nothing.
					builder.SetCancelable (false);
					
					var dialog = builder.Create();
					dialog.Show();
					// Keeps the soft keyboard open, since the quantity field already has focus.
					dialog.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);
				};
				
				if (y.Line.OldValue > 0) {
					activity.DisplayDialog(activity.GetString( Resource.String.quest_cap), activity.GetString( Resource.String.drop_par_level_question), false, activity.GetString(Resource.String.yes_caption),
						activity.GetString(Resource.String.no_caption), delegate(object s, DialogClickEventArgs s2) { ok(); }, null);
					return;
				}
				
				ok();
			}
			
			/// <summary>
			/// Checks the entered quantity and price, applies them to the line, limits the picked
			/// amount by available inventory, then saves and refreshes.
			/// </summary>
			protected override void ConsignmentNewHandler(EditText edit1, EditText edit2)
			{
				EditText x1 = edit1;
				var y1 = x1.Tag as T1;
				
				float num1;
				if (!float.TryParse(x1.Text, out num1))
				{
					activity.DisplayDialog(activity.GetString (Resource.String.invalid),
						activity.GetString( Resource.String.invalid_value));
					return;
				}
				
				// Entering zero on a line with no stock deletes its detail; Remove rebuilds the
				// list, so nothing else runs.
				if (num1 == 0 && y1.Line.OldValue == 0) {
					Remove(y1.Line);
					return;
				}
				
				double num2 = y1.Line.NewPrice;
				if (edit2 != null)
				{
					if (!double.TryParse(edit2.Text, out num2))
					{
						activity.DisplayDialog(activity.GetString( Resource.String.invalid), activity.GetString( Resource.String.invalid_price));
						return;
					}
					
					// Unless any price is accepted, a price below LowestAcceptablePrice is refused
					// unless it equals the line's original Price. When CanIncreasePrice is on, any
					// price below the original is also refused; with Price 10 and lowest 8,
					// entering 9 passes the first test but fails the second.
					if (!Config.AnyPriceIsAcceptable) {
						if (num2 < y1.Line.Product.LowestAcceptablePrice && num2 != y1.Line.Price)
						{
							activity.DisplayDialog(activity.GetString(Resource.String.warning),
						              activity.GetString( Resource.String.invalid_sugested_price));
							return;
						}
						
						if (Config.CanIncreasePrice && num2 < y1.Line.Price) {
							activity.DisplayDialog(activity.GetString( Resource.String.warning),activity.GetString( Resource.String.invalid_sugested_price));
							return;
						}
					}
				}
				
				// Rounding to Config.Round decimals happens only after the value has been
				// accepted.
				num1 = System.Convert.ToSingle(System.Math.Round(num1, Config.Round));
				
				y1.Line.NewValue = num1;
				y1.Line.NewPrice = num2;
				
				// num3 is the amount to pick: new value minus stock plus sold. num4 adds this
				// line's own Picked back, because GetInventory has already subtracted it for plain
				// lines. For example, Old 4, New 10 and Sold 1 need 7; with 5 free and 2 already
				// picked, num4 is 7 and the value is accepted.
				float num3 = y1.Line.NewValue - y1.Line.OldValue + y1.Line.Sold;
				float num4 = GetInventory(y1.Line.Product) + y1.Line.Picked;
				
				// If only 6 were available with inventory tracked and going below zero not
				// allowed, num3 becomes 6 and NewValue becomes 6 + 4 - 1 = 9. The limit applies
				// only when presale inventory checks are on or the order is not presale.
				if (num3 > num4) {
					if (Config.CheckInventoryInPreSale || !Order.AsPresale) {
						if (Config.TrackInventory && !Config.CanGoBelow0) {
							activity.DisplayDialog(activity.GetString( Resource.String.warning), activity.GetString( Resource.String.not_enough_inventory));
							num3 = num4;
							y1.Line.NewValue = num3 + y1.Line.OldValue - y1.Line.Sold;
						}
					}
				}
				
				// The line is marked set and updated here, so its picked button becomes enabled
				// and the new value replaces the "+" prompt on the next bind.
				y1.Line.Picked = num3;
				y1.Line.Set = true;
				y1.Line.Updated = true;
				
				Save(y1.Line);
				
				activity.UpdateUI();
			}
		}
    }
}
