/*
 * Opens modal numeric dialogs for rows of a consignment list and applies the entered values to the
 * row's line. Each click handler copies the button's Tag (the row holder) onto the dialog's
 * EditText. Its OK button then passes that EditText to a handler that parses the input, rounds it
 * to Config.Round and recalculates quantities such as Count, Sold, NewValue, Picked, Price,
 * Damaged or Return. The handler then persists the line with Save and refreshes through
 * activity.UpdateUI. CountButton_Click and SoldButton_Click route by the line's FromPar flag, and
 * consignment credit items go to a damaged/returned dialog instead. Several handlers cap a
 * quantity at stock on hand plus what the line already holds when inventory rules forbid going
 * below zero.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Widget;
using Android.Views;
using DrameTia;
using ZXing.Mobile;
using System.Globalization;
using Android.Views.InputMethods;
using Android.Content.PM;

namespace CalbeRix
{
	public partial class FullConsignmentActivity : ElmetroScannerActivity
	{
		partial class ConsParAdapter : ListBatteryAdapter 
		{
			/// <summary>
			/// Edits a row's par value. The field is prefilled with NewValue once the line has been
			/// updated, otherwise with OldValue, so the user always starts from the latest par.
			/// </summary>
			void NewParButton_Click(object sender, EventArgs e)
			{
				Button button = sender as Button;
				var holder = button.Tag as T1;

				Android.App.AlertDialog.Builder diag = new Android.App.AlertDialog.Builder(activity);
	            diag.SetTitle(holder.Line.Product.Name);
	            LayoutInflater inflater = LayoutInflater.From(activity);
	            View alerView = inflater.Inflate(Resource.Layout.number_count_lay, null);

				EditText edit1 = alerView.FindViewById<EditText>(Resource.Id.consCountTxt);
				// Numeric keyboard with a decimal point; the text is still parsed with
				// float.TryParse, because the field can be left empty or otherwise hold something
				// that does not parse.
				edit1.InputType = Android.Text.InputTypes.ClassNumber | Android.Text.InputTypes.NumberFlagDecimal;
				// The handler finds its line only through this Tag, so it must be set before OK
				// can be pressed.
				edit1.Tag = button.Tag;
				if (holder.Line.Updated)
					edit1.Text = holder.Line.NewValue.ToString(CultureInfo.CurrentCulture);
				else 
					edit1.Text = holder.Line.OldValue.ToString(CultureInfo.CurrentCulture);

				var label1 = alerView.FindViewById<TextView>(Resource.Id.label1);
				label1.Text = "  " + activity.GetString(Resource.String.par) + ":";

				var linLay = alerView.FindViewById<LinearLayout>(Resource.Id.thirdLineLay);
				// Only the first input row is used for par, so the third row is hidden.
				linLay.Visibility = ViewStates.Gone;

				// Select-all on focus lets typing replace the prefilled value instead of appending
				// to it.
				edit1.SetSelectAllOnFocus(true);
				edit1.RequestFocus();

	            diag.SetView(alerView);
	            // The position is recorded after NewParHandler returns, including when the handler
	            // rejected the text and returned early.
	            diag.SetPositiveButton(activity.GetString(Resource.String.ok),
	                                   (sender1, e1) => 
	                                   {
											NewParHandler(edit1);
						                    activity.currentPosition = holder.Position;
	                                   });

	            diag.SetNegativeButton(activity.GetString(Resource.String.cancel), (sender1, e1) => { });

	            // Not cancelable, so the dialog closes only through OK or Cancel; Cancel leaves
	            // the line untouched.
	            diag.SetCancelable (false);
	            var diag1 = diag.Create();
	            diag1.Show();
				// AdjustResize makes the dialog window resize when the soft keyboard opens instead
				// of being covered by it.
				diag1.Window.SetSoftInputMode(SoftInput.AdjustResize);
			}

			/// <summary>
			/// Sets a new par and derives Sold as the quantity added above the baseline, which is
			/// Count if the line was counted and OldValue otherwise. Example: OldValue 10, not
			/// counted, input 15 gives diff 5. With 3 in stock and Picked 0 under strict inventory
			/// rules, diff is capped to 3, NewValue becomes 13 and Sold 3.
			/// </summary>
			void NewParHandler(EditText edit)
			{
				EditText edit1 = edit;
				T1 prod1 = edit1.Tag as T1;
				float res1;

				if (!float.TryParse(edit1.Text, out res1)) 
				{
					activity.DisplayDialog(activity.GetString(Resource.String.error),activity.GetString(Resource.String.mustenternumber));
					return;
				}

				// A zero on a line created as a new par deletes the line instead of storing zero;
				// this check runs before rounding.
				if (res1 == 0 && prod1.Line.NewPar) 
				{
					Remove(prod1.Line);
					return;
				}

				res1 = Convert.ToSingle( Math.Round(res1, Config.Round));

				prod1.Line.NewValue = res1;

				// Quantity the new par adds on top of what was counted.
				float diff1 = prod1.Line.NewValue - prod1.Line.Count;

				if (!prod1.Line.Counted) 
				{
					diff1 = prod1.Line.NewValue - prod1.Line.OldValue;
				}

				// Lowering the par never produces a negative sale; it just records Sold 0.
				if (diff1 < 0)
					diff1 = 0;

				// Available stock includes Picked, the quantity this line already took from
				// inventory, so re-editing the same line does not count it twice.
				float existQty = GetInventory (prod1.Line.Product) + prod1.Line.Picked;
				if ( diff1 > existQty ) 
				{
					// The cap applies only when inventory is checked for this order (presale
					// checking enabled or the order is not presale) and tracking forbids negative
					// stock.
					if (Config.CheckInventoryInPreSale || !Order.AsPresale) {
						if (Config.TrackInventory && !Config.CanGoBelow0 ) {
							activity.DisplayDialog (activity.GetString (Resource.String.notice), activity.GetString (Resource.String.notenoghinstock));
							diff1 = existQty;

							// NewValue is rebuilt from the capped diff so it never promises more
							// than can be delivered.
							prod1.Line.NewValue = diff1 + (prod1.Line.Counted ? prod1.Line.Count : prod1.Line.OldValue);
						}
					}
				}

				prod1.Line.Sold = diff1;

				// Cores are updated from the final Sold before the line is flagged and saved.
				UpdateCores(prod1);
                prod1.Line.Set = true;
                prod1.Line.Updated = true;
                Save (prod1.Line);
                activity.UpdateUI();
			}

            /// <summary>
            /// Par-derived lines open the par count dialog; all others open the consignment count
            /// dialog.
            /// </summary>
            void CountButton_Click(object sender, EventArgs e)
			{
				Button button = sender as Button;
				var holder = button.Tag as T1;

				if (holder.Line.FromPar) {
					CountedParButton_Click (sender, e);
					return;
				}


				CountedCons_Click (sender, e);
			}


			/// <summary>
			/// Asks for the counted quantity, prefilled with the previous Count if there is one,
			/// otherwise with NewValue. The second input row is hidden because only one number is
			/// needed.
			/// </summary>
			protected override void CountedCons_Click(object sender, EventArgs e)
			{

				Button button = sender as Button;
				var holder = button.Tag as T1;

				Android.App.AlertDialog.Builder diag = new Android.App.AlertDialog.Builder(activity);
	            diag.SetTitle(holder.Line.Product.Name);
	            LayoutInflater inflater = LayoutInflater.From(activity);
	            View alerView = inflater.Inflate(Resource.Layout.number_count_lay, null);


				EditText edit = alerView.FindViewById<EditText>(Resource.Id.consCountTxt);
				edit.InputType = Android.Text.InputTypes.ClassNumber | Android.Text.InputTypes.NumberFlagDecimal;
				edit.Tag = button.Tag;
				if( holder.Line.Counted )
					edit.Text = holder.Line.Count.ToString(CultureInfo.CurrentCulture);
				else
					edit.Text = holder.Line.NewValue.ToString(CultureInfo.CurrentCulture);

				var label1 = alerView.FindViewById<TextView>(Resource.Id.label1);
				label1.Text = "  " + activity.GetString(Resource.String.count) + ":";

				EditText edit2 = alerView.FindViewById<EditText>(Resource.Id.damagedCountTxt);
				TextView label2 = alerView.FindViewById<TextView>(Resource.Id.label2);

				edit2.Visibility = ViewStates.Gone;
				label2.Visibility = ViewStates.Gone;

				edit.SetSelectAllOnFocus(true);
				edit.RequestFocus();

	            diag.SetView(alerView);
	            diag.SetPositiveButton(activity.GetString(Resource.String.ok),
	                                   (sender1, e1) => 
	                                   {
											ConsignmentCountedHandler(edit);

						                    activity.currentPosition = holder.Position;
	                                   });

	            diag.SetNegativeButton(activity.GetString(Resource.String.cancel), (sender1, e1) => { });

	            diag.SetCancelable (false);

	            var diag1 = diag.Create();
	            diag1.Show();
				diag1.Window.SetSoftInputMode(SoftInput.AdjustResize);
			}

			/// <summary>
			/// Records a count and derives Sold, Picked and NewValue. Example: OldValue 10, count 4
			/// gives Sold 6 and diff 6. With stock 2 and Picked 0 under strict rules, diff is
			/// capped to 2, so NewValue is 6 and Picked is 2.
			/// </summary>
			protected override void ConsignmentCountedHandler(EditText edit)
			{
				EditText edit1 = edit as EditText;
				T1 prod1 = edit1.Tag as T1;
				float res1;

				if( !float.TryParse(edit1.Text, out res1) )
				{
					activity.DisplayDialog(activity.GetString(Resource.String.error), activity.GetString(Resource.String.mustenternumber));
					return;
				}

				res1 = Convert.ToSingle( Math.Round(res1, Config.Round) );

				prod1.Line.Count = res1;
				// Sold is what disappeared since the last visit; a count above OldValue clamps it
				// to 0.
				prod1.Line.Sold = prod1.Line.OldValue - prod1.Line.Count;

				if (prod1.Line.Sold < 0)
					prod1.Line.Sold = 0;

				// Cores are updated here from Sold, before the stock cap below, which changes only
				// diff, Picked and NewValue.
				UpdateCores(prod1);

				float diff = 0;

				// Counting more than was left means goods were added outside this app. Example:
				// OldValue 10, count 12 gives diff -2 and a notice about 2 extra; NewValue becomes
				// 10 and Picked becomes -2.
				if( res1 > prod1.Line.OldValue )
				{
					diff = (prod1.Line.OldValue - prod1.Line.Count);
					activity.DisplayDialog(activity.GetString(Resource.String.notice), string.Format (activity.GetString(Resource.String.externallyadded), prod1.Line.Product.Name, (res1 - prod1.Line.OldValue)));
				}
				else {
					diff = prod1.Line.Sold;
				}

				// Uses the same stock rule as NewParHandler: on-hand inventory plus this line's
				// Picked.
				float existQty = GetInventory(prod1.Line.Product) + prod1.Line.Picked;

				if ( diff > existQty )
				{
					if (Config.CheckInventoryInPreSale || !Order.AsPresale) {
						if (Config.TrackInventory && !Config.CanGoBelow0 ) {
							activity.DisplayDialog (activity.GetString (Resource.String.notice), activity.GetString (Resource.String.notenoghinstock));
							diff = existQty;
						}
					}
				}

				// The new quantity left is what was counted plus what is delivered now, never
				// below zero.
				prod1.Line.NewValue = diff + prod1.Line.Count;

				if( prod1.Line.NewValue < 0 )
					prod1.Line.NewValue = 0;

				prod1.Line.Updated = true;
                // Picked stores the delivered quantity, or a negative value in the over-count
                // case, and feeds the next stock check.
                prod1.Line.Picked = diff;
                prod1.Line.Set = true;
                prod1.Line.Counted = true;

                ContinueConsCount (prod1);
			}

			/// <summary>
			/// Persists the line and refreshes the screen after a consignment count.
			/// </summary>
			void ContinueConsCount(T1 index)
			{
				Save(index.Line);

                activity.UpdateUI();
			}

			/// <summary>
			/// Same dialog as CountedCons_Click, but OK goes to ParCountedHandler.
			/// </summary>
			void CountedParButton_Click(object sender, EventArgs e)
			{
				Button button = sender as Button;
				var holder = button.Tag as T1;

				Android.App.AlertDialog.Builder diag = new Android.App.AlertDialog.Builder(activity);
	            diag.SetTitle(holder.Line.Product.Name);
	            LayoutInflater inflater = LayoutInflater.From(activity);
	            View alerView = inflater.Inflate(Resource.Layout.number_count_lay, null);

				EditText edit = alerView.FindViewById<EditText>(Resource.Id.consCountTxt);
				edit.InputType = Android.Text.InputTypes.ClassNumber | Android.Text.InputTypes.NumberFlagDecimal;
				edit.Tag = button.Tag;
				if( holder.Line.Counted )
					edit.Text = holder.Line.Count.ToString(CultureInfo.CurrentCulture);
				else
					edit.Text = holder.Line.NewValue.ToString(CultureInfo.CurrentCulture);

				var label1 = alerView.FindViewById<TextView>(Resource.Id.label1);
				label1.Text = "  " + activity.GetString(Resource.String.count) + ":";

				EditText edit2 = alerView.FindViewById<EditText>(Resource.Id.damagedCountTxt);
				TextView label2 = alerView.FindViewById<TextView>(Resource.Id.label2);

				edit2.Visibility = ViewStates.Gone;
				label2.Visibility = ViewStates.Gone;

				edit.SetSelectAllOnFocus(true);
				edit.RequestFocus();

	            diag.SetView(alerView);
	            diag.SetPositiveButton(activity.GetString(Resource.String.ok),
	                                   (sender1, e1) => 
	                                   {
											ParCountedHandler(edit);

						                    activity.currentPosition = holder.Position;
	                                   });

	            diag.SetNegativeButton(activity.GetString(Resource.String.cancel), (sender1, e1) => { });

	            diag.SetCancelable (false);
	            var diag1 = diag.Create();
	            diag1.Show();
				diag1.Window.SetSoftInputMode(SoftInput.AdjustResize);
			}

			/// <summary>
			/// Records a count on a par line and sets Sold to the par above the count. There is no
			/// stock cap here. Example: NewValue 15, count 4 gives Sold 11.
			/// </summary>
			void ParCountedHandler(EditText edit)
			{
				EditText edit1 = edit as EditText;
				T1 prod1 = edit1.Tag as T1;
				float res1;

				if( !float.TryParse(edit1.Text, out res1) )
				{
					activity.DisplayDialog(activity.GetString(Resource.String.error), activity.GetString(Resource.String.mustenternumber));
					return;
				}

				res1 = Convert.ToSingle( Math.Round(res1, Config.Round) );

				prod1.Line.Count = res1;
				prod1.Line.Counted = true;
				// This Sold is provisional; it is overwritten with diff1 further down.
				prod1.Line.Sold = prod1.Line.OldValue - prod1.Line.Count;

				float diff1 = prod1.Line.NewValue - prod1.Line.Count;

				if( !prod1.Line.Counted )
				{
					diff1 = prod1.Line.NewValue - prod1.Line.OldValue;
				}

				// With AlwaysUpdateNewPar, the sale is measured against OldValue instead of the
				// current par, so a par line is refilled back to its previous level.
				if( Config.AlwaysUpdateNewPar )
				{
					diff1 = prod1.Line.OldValue - prod1.Line.Count;
				}

				if (diff1 < 0)
					diff1 = 0;

				prod1.Line.Sold = diff1;

				if( Config.AlwaysUpdateNewPar )
				{
					// Example with AlwaysUpdateNewPar: OldValue 10, count 4 gives Sold 6 and
					// NewValue 10. A count of 12 gives Sold 0 and NewValue 12.
					prod1.Line.NewValue = diff1 + prod1.Line.Count;
					prod1.Line.Updated = true;
				}

				UpdateCores(prod1);
                prod1.Line.Set = true;
                prod1.Line.Updated = true;
                Save (prod1.Line);
                activity.UpdateUI();
			}

			/// <summary>
			/// Par-derived lines open the par sold dialog; all others open the consignment sold
			/// dialog.
			/// </summary>
			void SoldButton_Click(object sender, EventArgs e)
			{
				Button button = sender as Button;
				var holder = button.Tag as T1;

				if (holder.Line.FromPar) {
					SoldPar_Click (sender, e);
					return;
				}

				SoldCons_Click (sender, e);
			}

			/// <summary>
			/// Asks for the sold quantity and, when allowed, a price. Credit items are sent to the
			/// damaged/returned dialog instead.
			/// </summary>
			protected override void SoldCons_Click(object sender, EventArgs e)
			{
				Button button = sender as Button;
				var holder = button.Tag as T1;
				if (holder.Line.CreditItem) {
					CreditCons_Click (sender, e);
					return;
				}

				Android.App.AlertDialog.Builder diag = new Android.App.AlertDialog.Builder(activity);
	            diag.SetTitle(holder.Line.Product.Name);
	            LayoutInflater inflater = LayoutInflater.From(activity);
	            View alerView = inflater.Inflate(Resource.Layout.number_count_lay, null);


				EditText edit1 = alerView.FindViewById<EditText>(Resource.Id.consCountTxt);
				edit1.InputType = Android.Text.InputTypes.ClassNumber | Android.Text.InputTypes.NumberFlagDecimal;
				edit1.Tag = button.Tag;
				edit1.Text = holder.Line.Sold.ToString(CultureInfo.CurrentCulture);

				var label1 = alerView.FindViewById<TextView>(Resource.Id.label1);
				label1.Text = "  " + activity.GetString(Resource.String.sold);

				// edit2 stays null when price changes are not allowed; the handler treats null as
				// "keep the current price".
				EditText edit2 = null; 
				TextView label2 = alerView.FindViewById<TextView>(Resource.Id.label2);
				label2.Text = "  " + activity.GetString(Resource.String.sprice);
				bool canChangePrice = Config.CanChangePrice (Order, holder.Line.Product, false);
				if (canChangePrice) {
					edit2 = alerView.FindViewById<EditText>(Resource.Id.damagedCountTxt);
					edit2.InputType = Android.Text.InputTypes.ClassNumber | Android.Text.InputTypes.NumberFlagDecimal;
					edit2.SetSelectAllOnFocus(true);
					// Price is formatted and later parsed with the current culture, so the round
					// trip stays consistent.
					edit2.Text = holder.Line.Price.ToString();
				}else
				{
					var linLay1 = alerView.FindViewById<LinearLayout>(Resource.Id.thirdLineLay);
					linLay1.Visibility = ViewStates.Gone;
				}

				edit1.SetSelectAllOnFocus(true);
				edit1.RequestFocus();

				diag.SetView(alerView);
				diag.SetPositiveButton(activity.GetString(Resource.String.ok),
				                       (sender1, e1) => 
				                       {
											ConsignmentSoldHandler(edit1, edit2);

											activity.currentPosition = holder.Position;
				                       });

				diag.SetNegativeButton(activity.GetString(Resource.String.cancel), (sender1, e1) => { });

				diag.SetCancelable (false);
				var diag1 = diag.Create();
				diag1.Show();
				diag1.Window.SetSoftInputMode(SoftInput.AdjustResize);
			}


			/// <summary>
			/// Applies a sold quantity and an optional price, then sets Picked. Example: Updated
			/// line with OldValue 10, NewValue 12 and a sale of 3 gives Picked (12-10)+3 = 5. A
			/// line that was never updated gives Picked 3.
			/// </summary>
			protected override void ConsignmentSoldHandler(EditText edit1, EditText edit2)
			{
				EditText edit = edit1 as EditText;
				T1 prod1 = edit.Tag as T1;
				float res;
				// Defaults to the line's price so Price is kept when no price field was shown.
				double value = prod1.Line.Price;

				if( !float.TryParse(edit.Text, out res) )
				{
					activity.DisplayDialog(activity.GetString(Resource.String.error), activity.GetString(Resource.String.mustenternumber));
					return;
				}

				// Entering zero on a sales item removes the line; the check uses the unrounded
				// input.
				if (res == 0 && prod1.Line.SalesItem) {
					Remove (prod1.Line);
					return;
				}

				if (edit2 != null) {

					if( !double.TryParse(edit2.Text, out value) )
					{
						activity.DisplayDialog(activity.GetString(Resource.String.error), activity.GetString(Resource.String.mustenterprice));
						return;
					}

					// Price rules are skipped when Config.AnyPriceIsAcceptable is set.
					if( !Config.AnyPriceIsAcceptable )
					{
						// A price below the product's lowest acceptable price is rejected, unless
						// it equals the current price.
						if( value < prod1.Line.Product.LowestAcceptablePrice && value != prod1.Line.Price )
						{
							activity.DisplayDialog(activity.GetString(Resource.String.notice), activity.GetString(Resource.String.wholepricenotacceptable));
							return;
						}

						// With CanIncreasePrice set, a price may go up but not below the current
						// line price.
						if( Config.CanIncreasePrice && value < prod1.Line.Price )
						{
							activity.DisplayDialog(activity.GetString(Resource.String.notice), activity.GetString(Resource.String.wholepricenotacceptable));
							return;
						}
					}
				}

				res = Convert.ToSingle( Math.Round(res, Config.Round) );

				// This path adds the line's existing Sold, not Picked, to on-hand stock before
				// capping.
				float existQty = GetInventory(prod1.Line.Product) + prod1.Line.Sold;

				if( res > existQty )
				{
					if (Config.CheckInventoryInPreSale || !Order.AsPresale) {
						if (Config.TrackInventory && !Config.CanGoBelow0 ) {
							activity.DisplayDialog (activity.GetString (Resource.String.notice), activity.GetString (Resource.String.notenoghinstock));
							res = existQty;
						}
					}
				}

				prod1.Line.Sold = res;
				prod1.Line.Price = value;
				float diff = 0;
				// For updated lines, the par increase is delivered in addition to the quantity
				// sold.
				if (prod1.Line.Updated)
					diff = (prod1.Line.NewValue - prod1.Line.OldValue) + prod1.Line.Sold;
				else
					diff = prod1.Line.Sold;

				prod1.Line.Picked = diff;



				UpdateCores(prod1);
                Save(prod1.Line);
                activity.UpdateUI();
			}

			/// <summary>
			/// Credit-item dialog with two fields, damaged and returned, each prefilled from the
			/// line.
			/// </summary>
			void CreditCons_Click(object sender, EventArgs e)
			{
				Button button = sender as Button;
				var holder = button.Tag as T1;

				Android.App.AlertDialog.Builder diag = new Android.App.AlertDialog.Builder(activity);
				diag.SetTitle(holder.Line.Product.Name);
				LayoutInflater inflater = LayoutInflater.From(activity);
				View alerView = inflater.Inflate(Resource.Layout.number_count_lay, null);

				var label1 = alerView.FindViewById<TextView>(Resource.Id.label1);
				label1.Text = "  " + activity.GetString(Resource.String.damaged) + ": ";
				EditText edit1 = alerView.FindViewById<EditText>(Resource.Id.consCountTxt);
				edit1.InputType = Android.Text.InputTypes.ClassNumber | Android.Text.InputTypes.NumberFlagDecimal;
				edit1.Tag = button.Tag;

				edit1.Text = holder.Line.Damaged.ToString(CultureInfo.CurrentCulture);

				var label2 = alerView.FindViewById<TextView>(Resource.Id.label2);
				label2.Text = "  " + activity.GetString(Resource.String.returned) + ": ";
				EditText edit2 = alerView.FindViewById<EditText>(Resource.Id.damagedCountTxt);
				edit2.InputType = Android.Text.InputTypes.ClassNumber | Android.Text.InputTypes.NumberFlagDecimal;
				edit2.Tag = button.Tag;

				edit2.Text = holder.Line.Return.ToString(CultureInfo.CurrentCulture);

				edit1.SetSelectAllOnFocus(true);
				edit2.SetSelectAllOnFocus(true);

				edit1.RequestFocus();

				diag.SetView(alerView);
				diag.SetPositiveButton(activity.GetString(Resource.String.ok),
				                       (sender1, e1) => 
				                       {
											ConsignmenCreditHandler(edit1, edit2);

											activity.currentPosition = holder.Position;
				                       });

				diag.SetNegativeButton(activity.GetString(Resource.String.cancel), (sender1, e1) => { });

				diag.SetCancelable (false);
				var diag1 = diag.Create();
				diag1.Show();
				diag1.Window.SetSoftInputMode(SoftInput.AdjustResize);
			}

			/// <summary>
			/// Stores damaged and returned quantities; both must parse, or a dialog is shown and
			/// nothing changes.
			/// </summary>
			void ConsignmenCreditHandler(EditText edit1, EditText edit2)
			{
				T1 prod1 = edit1.Tag as T1;
				float res1;

				if( !float.TryParse(edit1.Text, out res1) )
				{
					activity.DisplayDialog(activity.GetString(Resource.String.error), activity.GetString(Resource.String.mustenternumber));
					return;
				}

				float res2;
				if( !float.TryParse(edit2.Text, out res2) )
				{
					activity.DisplayDialog(activity.GetString(Resource.String.error), activity.GetString(Resource.String.mustenternumber));
					return;
				}

				res1 = Convert.ToSingle( Math.Round(res1, Config.Round) );
				res2 = Convert.ToSingle( Math.Round(res2, Config.Round) );

				// Zero for both removes the credit line instead of keeping an empty one.
				if (res1 == 0 && res2 == 0) {
					Remove(prod1.Line);
					return;
				}

				prod1.Line.Damaged = res1;
				prod1.Line.Return = res2;

				float qty = prod1.Line.Damaged + prod1.Line.Return;
				// Credit quantities flow back, so Picked is negative. Example: 2 damaged and 3
				// returned give Picked -5.
				prod1.Line.Picked = (qty * -1);

				ContinueConsCredit (prod1);
			}

			/// <summary>
			/// Persists the credit line and refreshes the screen.
			/// </summary>
			void ContinueConsCredit(T1 index)
			{
				Save(index.Line);
				activity.UpdateUI();
			}

			/// <summary>
			/// Builds the same sold/price dialog as SoldCons_Click, without diverting credit items,
			/// and OK passes both fields to ParSoldHandler.
			/// </summary>
			void SoldPar_Click(object sender, EventArgs e)
			{
				Button button = sender as Button;
				var holder = button.Tag as T1;

                Android.App.AlertDialog.Builder diag = new Android.App.AlertDialog.Builder(activity);
                diag.SetTitle(holder.Line.Product.Name);
                LayoutInflater inflater = LayoutInflater.From(activity);
                View alerView = inflater.Inflate(Resource.Layout.number_count_lay, null);

				EditText edit1 = alerView.FindViewById<EditText>(Resource.Id.consCountTxt);
				edit1.InputType = Android.Text.InputTypes.ClassNumber | Android.Text.InputTypes.NumberFlagDecimal;
				edit1.Tag = button.Tag;
				edit1.Text = holder.Line.Sold.ToString(CultureInfo.CurrentCulture);

				var label1 = alerView.FindViewById<TextView>(Resource.Id.label1);
				label1.Text = "  " + activity.GetString(Resource.String.sold);

				EditText edit2 = null; 
				TextView label2 = alerView.FindViewById<TextView>(Resource.Id.label2);
				label2.Text = "  " + activity.GetString(Resource.String.sprice); 
				// When the price may not be changed, edit2 stays null and the price row is hidden.
				bool canChangePrice = Config.CanChangePrice (Order, holder.Line.Product, false);
				if (canChangePrice) {
                    
					edit2 = alerView.FindViewById<EditText>(Resource.Id.damagedCountTxt);
					edit2.InputType = Android.Text.InputTypes.ClassNumber | Android.Text.InputTypes.NumberFlagDecimal;
					edit2.SetSelectAllOnFocus(true);
					edit2.Text = holder.Line.Price.ToString();
				}
				else
				{
					var linLay1 = alerView.FindViewById<LinearLayout>(Resource.Id.thirdLineLay);
					linLay1.Visibility = ViewStates.Gone;
				}

				edit1.SetSelectAllOnFocus(true);
				edit1.RequestFocus();

                diag.SetView(alerView);
                diag.SetPositiveButton(activity.GetString(Resource.String.ok),
                                       (sender1, e1) => 
                                       {
											ParSoldHandler(edit1, edit2);

											activity.currentPosition = holder.Position;
                                       });

                diag.SetNegativeButton(activity.GetString(Resource.String.cancel), (sender1, e1) => { });
                diag.SetCancelable (false);


                var diag1 = diag.Create();
                diag1.Show();
				diag1.Window.SetSoftInputMode(SoftInput.AdjustResize);
			}
		}
	}
}
