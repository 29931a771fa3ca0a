/*
 * Backs the consignment order screen: each order line is one list row, and the user enters
 * new-consignment, counted-in-store and picked quantities through small numeric dialogs. GetView
 * binds a line's values into a recycled row, puts one shared tag object on every row button, and
 * enables buttons based on the line's kind and the order's state. Each click handler reads that
 * tag and opens a dialog whose edit text carries the same tag. On OK, a handler parses the entry,
 * rewrites the line's quantities, checks them against GetInventory, saves the order and asks the
 * activity to refresh. The activity's currentPosition marks the last edited row for highlighting,
 * and OnDestroy unhooks and disposes the views.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.Runtime;
using Android.Text;
using Android.Views;
using Android.Widget;
using DrameTia;
using Android.Util;

namespace CalbeRix
{
    public partial class FullConsignmentActivity : ElmetroScannerActivity
    {
         /// <summary>
         /// Position of the last row confirmed in a dialog; GetView paints that row with
         /// Config.BlueColor, and -1 means no row is highlighted.
         /// </summary>
         int currentPosition = -1;

        Dictionary<string, TextView> buttons = new Dictionary<string,TextView>();
        object o = new object();
        /// <summary>
        /// Runs after the base teardown. Each action view has its Click handler removed before
        /// Dispose, so the delegate no longer holds this activity. Every field is set to null,
        /// whether or not it was null before, so no later code can reach a disposed wrapper.
        /// </summary>
        protected override void OnDestroy ()
        {
            base.OnDestroy ();

            if (ConsignmentOrderctivityLayoutPrint != null)
            {
				ConsignmentOrderctivityLayoutPrint.Click -= ConsignmentOrderctivityLayoutPrint_Click;
                ConsignmentOrderctivityLayoutPrint.Dispose();
            }
            ConsignmentOrderctivityLayoutPrint = null;

            if (ConsignmentOrderctivityLayoutProd != null)
            {
				ConsignmentOrderctivityLayoutProd.Click -= ConsignmentOrderctivityLayoutProd_Click;
                ConsignmentOrderctivityLayoutProd.Dispose();
            }
            ConsignmentOrderctivityLayoutProd = null;

            if (ConsignmentOrderctivityLayoutViewCats != null)
            {
				ConsignmentOrderctivityLayoutViewCats.Click -= ConsignmentOrderctivityLayoutViewCats_Click;
                ConsignmentOrderctivityLayoutViewCats.Dispose();
            }
            ConsignmentOrderctivityLayoutViewCats = null;

            if (ConsignmentOrderctivityLayoutSearch != null)
            {
				ConsignmentOrderctivityLayoutSearch.Click -= ConsignmentOrderctivityLayoutSearch_Click;
                ConsignmentOrderctivityLayoutSearch.Dispose();
            }
            ConsignmentOrderctivityLayoutSearch = null;

            if (ConsignmentOrderctivityLayoutDone != null)
            {
				ConsignmentOrderctivityLayoutDone.Click -= ConsignmentOrderctivityLayoutDone_Click;
                ConsignmentOrderctivityLayoutDone.Dispose();
            }
            ConsignmentOrderctivityLayoutDone = null;


            if (listView != null)
            {
                listView.Dispose();
            }
            listView = null;


            if (clientName != null)
            {
                clientName.Dispose();
            }
            clientName = null;

            if (linesNumber != null)
            {
                linesNumber.Dispose();
            }
            linesNumber = null;

            if (leftInConsignmentMoneyLabel != null)
            {
                leftInConsignmentMoneyLabel.Dispose();
            }
            leftInConsignmentMoneyLabel = null;

            if (leftInConsignmentQtyLabel != null)
            {
                leftInConsignmentQtyLabel.Dispose();
            }
            leftInConsignmentQtyLabel = null;

            if (qtyTextView != null)
            {
                qtyTextView.Dispose();
            }
            qtyTextView = null;

            if (totalOrderTextview != null)
            {
                totalOrderTextview.Dispose();
            }
            totalOrderTextview = null;

            if (taxView != null)
            {
                taxView.Dispose();
            }
            taxView = null;

            if (adapter != null)
            {
                adapter.Dispose();
            }
            adapter = null;


            // Forces a managed collection once the references above are dropped, so the disposed
            // wrappers can be reclaimed now rather than at the next natural collection.
            GC.Collect();
        }

        private partial class ListAdapter : BaseAdapter
        {
            /// <summary>
            /// Owning activity; rows are inflated from it, strings and dialogs come from it, and it
            /// supplies the shared currentPosition and the order's presale flag.
            /// </summary>
            protected FullConsignmentActivity activity;

            /// <summary>
            /// Lines shown by the list, indexed by row position; Count and GetInventory both read
            /// this list.
            /// </summary>
            public List<OrderDetail> Lines { get; set; }
            /// <summary>
            /// Must be assigned before the first GetView, because GetView reads its Dexed, Voided
            /// and Finished flags and the handlers save it.
            /// </summary>
            public Order Order { get; set; }

            public ListAdapter(FullConsignmentActivity context, List<OrderDetail> productWithInventoryList)
            {
                // ToList makes a new list, so adding or removing items in the caller's list does
                // not change the rows. The OrderDetail objects are still shared, so edits made
                // here show up on both sides.
                Lines = productWithInventoryList.ToList();

                activity = context;
            }

            public override int Count
            {
                get { return Lines.Count; }
            }

            /// <summary>
            /// No Java object backs a row, so null is returned; rows are reached through Lines by
            /// position instead.
            /// </summary>
            public override Java.Lang.Object GetItem(int position)
            {
                return null;
            }

            /// <summary>
            /// The position doubles as the id, so ids shift when a line is removed.
            /// </summary>
            public override long GetItemId(int position)
            {
                return position;
            }

            /// <summary>
            /// All rows use the single FullConsignmentOrderRowNew layout, so any convertView handed
            /// back can be reused as is.
            /// </summary>
            public  override int ViewTypeCount
            {
                get
                {
                    return 1;
                }
            }

            public override int GetItemViewType(int position)
            {
                return 0;
            }

            /// <summary>
            /// Builds or refreshes one row from Lines[position] and the order: text, tags, enabled
            /// states, visibility and backgrounds. A recycled row keeps whatever the previous line
            /// left on it, so most properties here are set on both sides of each condition.
            /// </summary>
            public override View GetView(int position, View convertView, ViewGroup parent)
            {
				Color fetchingColor = new Color(255, 140, 0);

                // A null convertView means the row is freshly inflated, and only then are click
                // handlers attached. A recycled row already carries them, and subscribing again
                // would run each handler twice per tap.
                bool setHandlers = convertView == null;

                int template = Resource.Layout.FullConsignmentOrderRowNew;

                
                // Inflating with the parent but without attaching gives the row the list's layout
                // params and leaves attaching to the list view.
                View row = convertView ?? activity.LayoutInflater.Inflate(template, parent, false);

                TextView productName = row.FindViewById<TextView>(Resource.Id.productname);
                TextView productInv = row.FindViewById<TextView>(Resource.Id.prodinventory);
                TextView priceLabel = row.FindViewById<TextView>(Resource.Id.priceLabel);
                TextView price = row.FindViewById<TextView>(Resource.Id.price);
                TextView soldLabel = row.FindViewById<TextView>(Resource.Id.soldLabel);
                TextView picked = row.FindViewById<TextView>(Resource.Id.pickedText);
                TextView old = row.FindViewById<TextView>(Resource.Id.oldtext);
                Button newCons = row.FindViewById<Button>(Resource.Id.newCons);
                Button countedCons = row.FindViewById<Button>(Resource.Id.countedCons);
                Button pickedCons = row.FindViewById<Button>(Resource.Id.pickedCons);
                Button soldCons = row.FindViewById<Button>(Resource.Id.soldCons);
                Button moreCons = row.FindViewById<Button>(Resource.Id.moreCons);


                // Nothing here turns these views back to visible, so on a recycled row they stay
                // as they were left.
                if (Config.HidePriceInTransaction)
                {
                    price.Visibility = ViewStates.Gone;
                    priceLabel.Visibility = ViewStates.Gone;
                }

                if (Config.HideProdOnHand)
                    productInv.Visibility = ViewStates.Invisible;

                OrderDetail v = Lines[position];
                productName.Text = v.Product.Name;
                // Credit lines are drawn in dark orange with a damaged or resell label; every
                // other line uses black text and the sold label.
                if (v.ConsignmentCreditItem)
                {
                    productName.SetTextColor(Color.DarkOrange);
                    soldLabel.Text = v.Damaged ? activity.GetString(Resource.String.damaged) : activity.GetString(Resource.String.resell);
                }
                else
                {
                    productName.SetTextColor(Color.Black);
                    soldLabel.Text = activity.GetString(Resource.String.sold);
                }
                // GetInventory nets out what lines of this product already take or give back, so
                // the figure shown is the stock still free for this order.
                float val = GetInventory(v.Product);
                productInv.Text = activity.GetString(Resource.String.inventory) + val;
                // The label shows the consignment price and the second view shows the current
                // price; sales lines overwrite both further down.
                priceLabel.Text = activity.GetString(Resource.String.price) + v.ConsignmentNewPrice.ToString("C");
                price.Text = activity.GetString(Resource.String.current) + v.Price.ToString("C");

                old.Text = v.ConsignmentOld.ToString();

                // A '+' marks a quantity not yet entered; once the line's flag is set, the button
                // shows the stored value instead.
                newCons.Text = v.ConsignmentUpdated ? v.ConsignmentNew.ToString() : "+";
                countedCons.Text = v.ConsignmentCounted ? v.ConsignmentCount.ToString() : "+"; ;
                soldCons.Text = v.Qty.ToString();

                pickedCons.Text = v.ConsignmentPicked.ToString();

                if (setHandlers)
                {
                    newCons.Click += NewCons_Click;
                    countedCons.Click += CountedCons_Click;
                    pickedCons.Click += Picked_Click;
                    soldCons.Click += SoldCons_Click;
                    moreCons.Click += More_Click;
                }

                // One tag object is built per bind and shared by all five buttons. A tap on any of
                // them therefore reaches the line and position currently shown, even on a recycled
                // row.
                T index = new T()
                {
                    NewCons = newCons,
                    Counted = countedCons,
                    Sold = soldCons,
                    Picked = pickedCons,
                    OrderDetail = v,
                    Position = position
                ,
                    More = moreCons
                };

                newCons.Tag = index;
                countedCons.Tag = index;
                pickedCons.Tag = index;
                soldCons.Tag = index;
                moreCons.Tag = index;

                // An order that is Dexed, voided or finished is read-only, so all five buttons are
                // disabled.
                if (Order.Dexed || Order.Voided || Order.Finished)
                {
                    countedCons.Enabled = newCons.Enabled = soldCons.Enabled = pickedCons.Enabled = moreCons.Enabled = false;
                }
                else
                {
                    // Counting needs something left from before. New consignment applies only to
                    // regular lines, sold only to sales or credit lines, and picked only to
                    // regular lines whose consignment has been set.
                    countedCons.Enabled = v.ConsignmentOld > 0;
                    newCons.Enabled = !v.ConsignmentSalesItem && !v.ConsignmentCreditItem;
                    soldCons.Enabled = v.ConsignmentSalesItem || v.ConsignmentCreditItem;
                    pickedCons.Enabled = v.ConsignmentSet && !v.ConsignmentSalesItem && !v.ConsignmentCreditItem;
                }

                // Highlights the row last confirmed in a dialog; every other row is reset to
                // white, so no stale highlight carries over to a recycled row.
                if (activity.currentPosition != -1 && activity.currentPosition == position)
                    row.SetBackgroundColor(Config.BlueColor);
                else
                    row.SetBackgroundColor(Color.White);

                // Counts the sales or credit lines already added for this product. For example,
                // one sales line gives 1, while a sales line plus a credit line gives 2.
                var num = Lines.Where(x => x.Product.ProductId == v.Product.ProductId && (x.ConsignmentSalesItem || x.ConsignmentCreditItem)).Count();

                if (!v.ConsignmentSalesItem && !v.ConsignmentCreditItem)
                {
                    // More appears only on regular lines, and only when adding sales or credit is
                    // allowed and fewer than two extra lines exist for the product; with num 2 it
                    // is hidden.
                    if ((Config.AddSalesInConsignment && num < 2) || (Config.AddCreditInConsignment && num < 2))
                        moreCons.Visibility = ViewStates.Visible;
                    else
                        moreCons.Visibility = ViewStates.Gone;
                }
                else
                {
                    moreCons.Visibility = ViewStates.Gone;
                }

                // Sales lines show their own selling price in the label and leave the
                // current-price view empty.
                if (v.ConsignmentSalesItem)
                {
                    priceLabel.Text = activity.GetString(Resource.String.price) + v.Price.ToString("C"); ;
                    price.Text = "";
                }

				if (v.ConsignmentCounted)
					countedCons.SetBackgroundResource(Resource.Drawable.blackborderorange);
				else
					countedCons.SetBackgroundResource(Resource.Drawable.orange_frame_background);

                // A negative picked amount means goods came back rather than went out. The row
                // labels it as payment and shows the absolute value, so -2 displays as 2 on a
                // light green button; ConsignmentCountedHandler produces such values when more is
                // counted than was left.
                if (v.ConsignmentPicked < 0)
                {
                    picked.Text = activity.GetString(Resource.String.payment);

                    pickedCons.SetBackgroundResource(Resource.Drawable.blackborderlightgreen);
                    pickedCons.Text = (v.ConsignmentPicked * -1).ToString();
                }
                else if (v.ConsignmentCreditItem)
                {
                    picked.Text = activity.GetString(Resource.String.payment);
                    pickedCons.SetBackgroundResource(Resource.Drawable.blackborderlightgreen);
                }
                else
                {

                    picked.Text = activity.GetString(Resource.String.picked);

                    // On a regular line, gray means picked has been set and orange means it still
                    // awaits entry.
                    if (v.ConsignmentSet)
                        pickedCons.SetBackgroundResource(Resource.Drawable.blackborderlightgray);
                    else
                        pickedCons.SetBackgroundResource(Resource.Drawable.blackborderorange);
                }


                // Invisible, unlike Gone, keeps the views' space in the layout, so the row's
                // columns stay in place.
                if (Config.ZeroSoldInConsignment)
                    soldLabel.Visibility = soldCons.Visibility = ViewStates.Invisible;
                else
                    soldLabel.Visibility = soldCons.Visibility = ViewStates.Visible;

                return row;
            }


          

            /// <summary>
            /// Starts from the product's current inventory, or from its warehouse inventory on a
            /// presale order, which is returned untouched unless presale inventory checks are on.
            /// It then walks every line of the same product: sales lines subtract Qty, undamaged
            /// credit lines add Qty back, damaged credit lines change nothing, and regular lines
            /// subtract ConsignmentPicked. Example: stock 10, a regular line picked 3, a sales line
            /// of 2 and an undamaged credit of 1 give 10 - 3 - 2 + 1 = 6.
            /// </summary>
            protected virtual float GetInventory(Product p)
            {
                float val = p.CurrentInventory;

                // The presale flag is read from the activity's order field, not from this
                // adapter's Order property.
                if (activity.order.AsPresale)
                {
                    val = p.CurrentWarehouseInventory;
                    if (!Config.CheckInventoryInPreSale)
                        return val;
                }

                foreach (var v in Lines)
                {
                    if (v.Product.ProductId == p.ProductId)
                    {
                        if (v.ConsignmentSalesItem)
                        {
                            val -= v.Qty;
                        }
                        else if (v.ConsignmentCreditItem)
                        {
                            if (!v.Damaged)
                                val += v.Qty;
                        }
                        else
                            val -= v.ConsignmentPicked;
                    }
                }

                return val;
            }



            /// <summary>
            /// Opens the new-consignment entry for the tapped line. When the line already has an
            /// old consignment, a prompt is shown first, and the entry dialog opens only from the
            /// callback passed to DisplayDialog.
            /// </summary>
            protected virtual void NewCons_Click(object sender, EventArgs e)
            {
                Button button = sender as Button;
                T index = button.Tag as T;

                // Kept as a deferred action so the same dialog can open either directly or from
                // the prompt's callback.
                Action Dialogo = () =>
                {
                    AlertDialog.Builder builder = new AlertDialog.Builder(activity);

                    builder.SetTitle(index.OrderDetail.Product.Name);
                    LayoutInflater inflater = LayoutInflater.From(activity);

                    View v = inflater.Inflate(Resource.Layout.FullConsignmentDialog, null);
                    EditText edit1 = v.FindViewById<EditText>(Resource.Id.dialogEditText);
                    edit1.InputType = InputTypes.ClassNumber | InputTypes.NumberFlagDecimal;
                    // The edit text carries the row's tag, so ConsignmentNewHandler finds the line
                    // from it alone.
                    edit1.Tag = button.Tag;

                    if (index != null && index.OrderDetail != null)
                    {
                        // Prefills with the entered new quantity once one exists, otherwise with
                        // the old quantity as a starting point.
                        if (index.OrderDetail.ConsignmentUpdated)
                            edit1.Text = index.OrderDetail.ConsignmentNew.ToString(System.Globalization.CultureInfo.CurrentCulture);
                        else
                            edit1.Text = index.OrderDetail.ConsignmentOld.ToString(System.Globalization.CultureInfo.CurrentCulture);
                    }

                    TextView priceLabel = v.FindViewById<TextView>(Resource.Id.priceLabeldialog);
                    priceLabel.Text = "  " + activity.GetString(Resource.String.inventory) + ":";

                    EditText edit2 = null;

                    TextView priceLabel2 = v.FindViewById<TextView>(Resource.Id.priceLabeldialog2);
                    priceLabel2.Text = "  " + activity.GetString(Resource.String.price);

					// When the price may not change, edit2 stays null, which tells
					// ConsignmentNewHandler to keep the line's current consignment price.
					bool canChangePrice = Config.CanChangePrice(Order, index.OrderDetail.Product, index.OrderDetail.IsCredit);

                    if (canChangePrice)
					{
						edit2 = v.FindViewById<EditText>(Resource.Id.dialogEditText2);
						edit2.InputType = InputTypes.ClassNumber | InputTypes.NumberFlagDecimal;

						edit2.SetSelectAllOnFocus(true);
						edit2.Text = index.OrderDetail.ConsignmentNewPrice.ToString();
					}
                    else
                    {
                        var l = v.FindViewById<LinearLayout>(Resource.Id.priceootherentrylabel);
                        l.Visibility = ViewStates.Gone;
                    }

                    edit1.SetSelectAllOnFocus(true);
                    edit1.RequestFocus();

                    builder.SetView(v);

                    // The handler runs first, then the row is recorded as current so a later bind
                    // highlights it.
                    builder.SetPositiveButton(activity.GetString(Resource.String.ok), (sender1, e1) =>
                    {
                        ConsignmentNewHandler(edit1, edit2); activity.currentPosition = index.Position;
                    });
                    builder.SetNegativeButton(activity.GetString(Resource.String.cancel), (sender1, e1) => { });

                    // Not cancelable, so the dialog closes only through OK or Cancel.
                    builder.SetCancelable(false);

                    var dialog = builder.Create();
                    dialog.Show();
                    // Keeps the soft keyboard open so the preselected number can be typed over at
                    // once.
                    dialog.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);
                };

                if (index.OrderDetail.ConsignmentOld > 0)
                {
                    this.activity.DisplayDialog(activity.GetString(Resource.String.newconsignment), activity.GetString(Resource.String.msgexistingconsignment), false, activity.GetString(Resource.String.removefronconsignment), activity.GetString(Resource.String.cont),
                        (a, b) => { Dialogo.Invoke(); }, null);
                }
                else
                    Dialogo.Invoke();


            }

            /// <summary>
            /// Applies an entered new-consignment quantity and an optional price, then sets the
            /// line's picked amount to what must leave stock. A parse or price failure shows a
            /// warning and returns before the line is changed.
            /// </summary>
            protected virtual void ConsignmentNewHandler(EditText edit1, EditText edit2)
            {
                EditText text = edit1;
                T index = text.Tag as T;

                float quantity;
                // float.TryParse without a culture uses the current culture, which matches how the
                // dialog prefilled the value.
                if (!float.TryParse(text.Text, out quantity))
                {
                    activity.DisplayDialog(activity.GetString(Resource.String.warning), activity.GetString(Resource.String.invalidconsignment));
                    return;
                }

                // A zero entry on a line with no old consignment drops the line: it is removed
                // from the order, the order is saved, and RefreshList is called instead of
                // UpdateUI.
                if (quantity == 0 && index.OrderDetail.ConsignmentOld == 0)
                {
                    Order.Details.Remove(index.OrderDetail);
                    Order.Save();
                    activity.RefreshList();
                    return;
                }
				
				// Defaults to the current consignment price, so a hidden price field leaves the
				// price unchanged.
				double newPrice = index.OrderDetail.ConsignmentNewPrice;

				if (edit2 != null)
				{
					if (!Double.TryParse(edit2.Text, out newPrice))
					{
						activity.DisplayDialog(activity.GetString(Resource.String.warning), activity.GetString(Resource.String.invalidpriceentry));
						return;
					}
					// check for acceptable price
					if (!Config.AnyPriceIsAcceptable)
					{
						// A price below the product's lowest acceptable price is refused unless it
						// equals the line's own price.
						if (newPrice < index.OrderDetail.Product.LowestAcceptablePrice && newPrice != index.OrderDetail.Price)
						{
							activity.DisplayDialog(activity.GetString(Resource.String.warning), activity.GetString(Resource.String.belowprice));
							return;
						}

						// With CanIncreasePrice set, anything under the line's price is refused,
						// so the price can only stay or rise.
						if (Config.CanIncreasePrice)
						{
							if (newPrice < index.OrderDetail.Price)
							{
								activity.DisplayDialog(activity.GetString(Resource.String.warning), activity.GetString(Resource.String.belowprice));
								return;
							}
						}
					}
				}

                // Rounds to Config.Round decimals; Math.Round works on the value widened to
                // double, and the result is narrowed back to float.
                quantity = Convert.ToSingle(Math.Round(quantity, Config.Round));

                index.OrderDetail.ConsignmentNew = quantity;
				index.OrderDetail.ConsignmentNewPrice = newPrice;

                // Picked is the increase over the old consignment plus what was sold; for example,
                // old 5, new 8 and Qty 2 give 8 - 5 + 2 = 5 units to take.
                float qty = (index.OrderDetail.ConsignmentNew - index.OrderDetail.ConsignmentOld) + index.OrderDetail.Qty;
                // GetInventory already subtracted this line's own picked amount, so adding it back
                // gives the stock this line can draw on.
                float number = GetInventory(index.OrderDetail.Product) + index.OrderDetail.ConsignmentPicked;

                // Clamps only when inventory is enforced for this order and may not go below zero;
                // the warning does not stop the update. With the example above and 3 available,
                // qty becomes 3 and ConsignmentNew becomes 3 + 5 - 2 = 6.
                if (qty > number)
                {
                    if (Config.CheckInventoryInPreSale || !Order.AsPresale)
                    {
                        if (Config.TrackInventory && !Config.CanGoBelow0)
                        {
                            activity.DisplayDialog(activity.GetString(Resource.String.warning), activity.GetString(Resource.String.notenoughinventory));
                            qty = number;
                            index.OrderDetail.ConsignmentNew = (qty + index.OrderDetail.ConsignmentOld - index.OrderDetail.Qty);
                        }
                    }
                }

                // Set marks the line as having a picked amount, and Updated makes the row show
                // ConsignmentNew instead of '+'.
                index.OrderDetail.ConsignmentPicked = qty;
               index.OrderDetail.ConsignmentSet = true;
                index.OrderDetail.ConsignmentUpdated = true;

                // The order is saved before the screen is refreshed, so the refresh sees the
                // stored values.
                Order.Save();
                activity.UpdateUI();
            }


            /// <summary>
            /// Opens a one-field dialog for the quantity counted in the store, prefilled with the
            /// earlier count or else with the current new consignment, with the price row hidden.
            /// </summary>
            protected virtual void CountedCons_Click(object sender, EventArgs e)
            {
                Button button = sender as Button;
                T index = button.Tag as T;

                AlertDialog.Builder builder = new AlertDialog.Builder(activity);

                builder.SetTitle(index.OrderDetail.Product.Name);
                LayoutInflater inflater = LayoutInflater.From(activity);

                View v = inflater.Inflate(Resource.Layout.FullConsignmentDialog, null);
                EditText edit = v.FindViewById<EditText>(Resource.Id.dialogEditText);
                edit.InputType = InputTypes.ClassNumber | InputTypes.NumberFlagDecimal;
                edit.Tag = button.Tag;

                if (index != null && index.OrderDetail != null)
                {
                    if (index.OrderDetail.ConsignmentCounted)
                        edit.Text = index.OrderDetail.ConsignmentCount.ToString(System.Globalization.CultureInfo.CurrentCulture);
                    else
                        edit.Text = index.OrderDetail.ConsignmentNew.ToString(System.Globalization.CultureInfo.CurrentCulture);
                }

                TextView priceLabel = v.FindViewById<TextView>(Resource.Id.priceLabeldialog);
                priceLabel.Text = "  " + activity.GetString(Resource.String.countedinstore) + ":";

                EditText edit2 = v.FindViewById<EditText>(Resource.Id.dialogEditText2);
                TextView priceLabel2 = v.FindViewById<TextView>(Resource.Id.priceLabeldialog2);

                edit2.Visibility = ViewStates.Gone;
                priceLabel2.Visibility = ViewStates.Gone;

                edit.SetSelectAllOnFocus(true);
                edit.RequestFocus();

                builder.SetView(v);

                builder.SetPositiveButton(activity.GetString(Resource.String.ok), (sender1, e1) => { ConsignmentCountedHandler(edit); activity.currentPosition = index.Position; });
                builder.SetNegativeButton(activity.GetString(Resource.String.cancel), (sender1, e1) => { });

                builder.SetCancelable(false);

                var dialog = builder.Create();
                dialog.Show();
                dialog.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);
            }

            /// <summary>
            /// Turns a store count into sold, picked and new quantities. What disappeared since the
            /// last visit counts as sold, and picking the same amount restocks it, so the new
            /// consignment returns to the old level. Without a clamp, old 10 and count 4 give Qty
            /// 6, picked 6 and new 10.
            /// </summary>
            protected virtual void ConsignmentCountedHandler(EditText edit)
            {
                EditText text = edit;
                T index = text.Tag as T;

                float quantity;
                if (!float.TryParse(text.Text, out quantity))
                {
                    activity.DisplayDialog(activity.GetString(Resource.String.warning), activity.GetString(Resource.String.invalidconsignment));
                    return;
                }

                quantity = Convert.ToSingle(Math.Round(quantity, Config.Round));

                // calculate what is over

                index.OrderDetail.ConsignmentCount = quantity;

                // Sold is whatever is missing from the old consignment, floored at zero when more
                // is counted than was left.
                index.OrderDetail.Qty = index.OrderDetail.ConsignmentOld - index.OrderDetail.ConsignmentCount;

                if (index.OrderDetail.Qty < 0)
                    index.OrderDetail.Qty = 0;

                float counted = 0;
                // When more is found than was left, picked becomes negative: old 10 and count 12
                // give -2, which GetView shows as a payment, and the warning reports the excess of
                // 12 - 10 = 2.
                if (quantity > index.OrderDetail.ConsignmentOld)
                {
                    counted = index.OrderDetail.ConsignmentOld - index.OrderDetail.ConsignmentCount;
                    activity.DisplayDialog(activity.GetString(Resource.String.warning),
                        string.Format(activity.GetString(Resource.String.excess), index.OrderDetail.Product.Name, quantity - index.OrderDetail.ConsignmentOld));
                }
                else
                    counted = index.OrderDetail.Qty;

                // Same inventory cap as for new consignment: this line's picked amount is added
                // back, and the refill is clamped only when inventory is enforced and may not go
                // negative.
                float number = GetInventory(index.OrderDetail.Product) + index.OrderDetail.ConsignmentPicked;

                if (counted > number)
                {
                    if (Config.CheckInventoryInPreSale || !Order.AsPresale)
                    {
                        if (Config.TrackInventory && !Config.CanGoBelow0)
                        {
                            activity.DisplayDialog(activity.GetString(Resource.String.warning), activity.GetString(Resource.String.notenoughinventory));
                            counted = number;
                        }
                    }
                }

                // Sold is zeroed after the refill was computed from it, so the refill still covers
                // the missing units.
                if (Config.ZeroSoldInConsignment)
                {
                    index.OrderDetail.Qty = 0;
                }

                // New consignment is the refill plus what is still in the store, e.g. 6 + 4 = 10;
                // a clamp above lowers it, and any negative result is floored at zero.
                index.OrderDetail.ConsignmentNew = counted + index.OrderDetail.ConsignmentCount;

                if (index.OrderDetail.ConsignmentNew < 0)
                {
                    index.OrderDetail.ConsignmentNew = 0;
                }

                // Counted makes the row show ConsignmentCount and switches that button to its
                // counted background.
                index.OrderDetail.ConsignmentUpdated = true;
                index.OrderDetail.ConsignmentPicked = counted;
                index.OrderDetail.ConsignmentSet = true;
                index.OrderDetail.ConsignmentCounted = true;

                ContinueConsCount(index);
            }

            /// <summary>
            /// Saves the order and refreshes the screen after a count; because it is virtual, a
            /// subclass can replace or extend this last step.
            /// </summary>
            protected virtual void ContinueConsCount(T index)
            {
                Order.Save();
                activity.UpdateUI();
            }

            /// <summary>
            /// Opens a one-field dialog prefilled with the line's picked amount, with the price row
            /// hidden. On OK it passes the edit text, which carries the row tag, to PickedHandler
            /// and records the row as current.
            /// </summary>
            protected virtual void Picked_Click(object sender, EventArgs e)
            {
                Button button = sender as Button;
                T index = button.Tag as T;

                AlertDialog.Builder builder = new AlertDialog.Builder(activity);

                builder.SetTitle(index.OrderDetail.Product.Name);
                LayoutInflater inflater = LayoutInflater.From(activity);

                View v = inflater.Inflate(Resource.Layout.FullConsignmentDialog, null);
                EditText edit = v.FindViewById<EditText>(Resource.Id.dialogEditText);
                edit.InputType = InputTypes.ClassNumber | InputTypes.NumberFlagDecimal;
                edit.Tag = button.Tag;

                if (index != null && index.OrderDetail != null)
                {
                    edit.Text = index.OrderDetail.ConsignmentPicked.ToString(System.Globalization.CultureInfo.CurrentCulture);
                }

                TextView priceLabel = v.FindViewById<TextView>(Resource.Id.priceLabeldialog);
                priceLabel.Text = "  " + activity.GetString(Resource.String.picked) + ":";

                EditText edit2 = v.FindViewById<EditText>(Resource.Id.dialogEditText2);
                TextView priceLabel2 = v.FindViewById<TextView>(Resource.Id.priceLabeldialog2);

                edit2.Visibility = ViewStates.Gone;
                priceLabel2.Visibility = ViewStates.Gone;

                edit.SetSelectAllOnFocus(true);
                edit.RequestFocus();

                builder.SetView(v);

                builder.SetPositiveButton(activity.GetString(Resource.String.ok), (sender1, e1) => { PickedHandler(edit); activity.currentPosition = index.Position; });
                builder.SetNegativeButton(activity.GetString(Resource.String.cancel), (sender1, e1) => { });

                builder.SetCancelable(false);

                var dialog = builder.Create();
                dialog.Show();
                dialog.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);
            }

        }
    }
}
