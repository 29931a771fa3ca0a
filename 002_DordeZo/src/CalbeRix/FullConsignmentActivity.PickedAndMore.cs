/*
 * Row-level editing dialogs for the consignment and par-level list adapter. Each button's Tag
 * carries the row holder (T1). Each click handler reads that holder, opens an AlertDialog and
 * copies the Tag onto its edit fields. The positive-button handler then parses the input, rounds
 * it to Config.Round and checks it against Config flags and inventory. It then writes the result
 * into holder.Line and calls Save and activity.UpdateUI, or it drops the line with Remove. The
 * More menu routes to helpers that add or delete order details, open product details, or store
 * rotation and core quantities in the detail's extra fields, refreshing the batteryValues row
 * cache.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using DrameTia;
using Plugin.Media;
using Plugin.Media.Abstractions;

namespace CalbeRix
{

	public partial class FullConsignmentActivity : ElmetroScannerActivity
	{
		#region private class ConsParAdapter : ListBatteryAdapter

		private partial class ConsParAdapter : ListBatteryAdapter
		{
			/// <summary>
			/// Applies a sold quantity from edit1 and an optional price from edit2 to the row whose
			/// holder is in edit1.Tag; when edit2 is null the line keeps its current price.
			/// </summary>
			void ParSoldHandler(EditText edit1, EditText edit2)
			{
				EditText edit = edit1;
				T1 holder = edit.Tag as T1;

				float f;
				if (!float.TryParse(edit1.Text, out f))
				{
					ActivityExtensionMethods.DisplayDialog(activity, activity.GetString(Resource.String.atencion), activity.GetString(Resource.String.Improvecorrectformatfortheamount));
					return;
				}

				// A zero quantity on a line flagged NewPar removes that line instead of saving a
				// zero.
				if(f==0 && holder.Line.NewPar)
				{
					Remove(holder.Line);
					return;
				}

				double price = holder.Line.Price;
				if (edit2 != null)
				{
					if (!double.TryParse(edit2.Text, out price))
					{
						ActivityExtensionMethods.DisplayDialog(activity, activity.GetString(Resource.String.atencion), activity.GetString(Resource.String.Improvecorrectformatforthepreice));
						return;
					}

					// A price below the product's lowest acceptable price is rejected unless it
					// equals the line's current price, so a line already priced low can keep that
					// price.
					if (!Config.AnyPriceIsAcceptable)
					{
						if (price < holder.Line.Product.LowestAcceptablePrice && price != holder.Line.Price)
						{
							ActivityExtensionMethods.DisplayDialog(activity, activity.GetString(Resource.String.Warning), activity.GetString(Resource.String.Pricebelowlowestacceptable));
							return;
						}
						else if (Config.CanIncreasePrice && (price < holder.Line.Price))
						{
							ActivityExtensionMethods.DisplayDialog(activity, activity.GetString(Resource.String.Warning), activity.GetString(Resource.String.Pricebelowlowestacceptable));
							return;
						}
					}
				}

				// Rounds to Config.Round decimals before any inventory check, e.g. with Round 2 an
				// entry of 1.236 becomes 1.24.
				f = Convert.ToSingle(Math.Round(f, Config.Round));

				// The line's own current Sold is added back because it is already taken out of the
				// available inventory; e.g. inventory 5 and Sold 3 give a ceiling of 8.
				float inv = GetInventory(holder.Line.Product) + holder.Line.Sold;

				if (f > inv)
				{
					// Presales skip the ceiling when presale inventory checks are off; otherwise
					// the ceiling applies only when inventory is tracked and negatives are not
					// allowed, and in every other case an over-inventory value is kept as entered.
					if (!Config.CheckInventoryInPreSale && Order.AsPresale)
					{
						//Do nothing
					}
					else if (Config.TrackInventory && !Config.CanGoBelow0)
					{
						ActivityExtensionMethods.DisplayDialog(activity, activity.GetString(Resource.String.Warning), activity.GetString(Resource.String.thereisnoinventory));
						// Clamps to the ceiling after the warning, so the capped value is still
						// saved rather than the edit being discarded.
						f = inv;
					}
				}

				holder.Line.Sold = f;
				holder.Line.Price = price;
				holder.Line.Set = true;
				if (Config.AlwaysUpdateNewPar)
				{
					// NewValue becomes sold plus counted, e.g. Sold 2 and Count 5 give 7.
					holder.Line.NewValue = f + holder.Line.Count;
					holder.Line.Updated = true;
				}

				UpdateCores(holder);

				Save(holder.Line);
				activity.UpdateUI();
			}

			/// <summary>
			/// Sends rows that come from a par to the credit dialog and every other row to the
			/// picked dialog.
			/// </summary>
			void OtherButton_Click(object sender, EventArgs e)
			{
				Button b = sender as Button;
				T1 holder = b.Tag as T1;

				if (holder.Line.FromPar)
				{
					CreditPar_Click(sender,e);
					return;
				}
				Picked_Click(sender, e);
			}

			#region Picked_Click

			/// <summary>
			/// Reuses the two-field modalcreditpar layout but hides the second field, so only the
			/// picked amount is asked for.
			/// </summary>
			protected override void Picked_Click(object sender, EventArgs e)
			{
				Button b = sender as Button;
				T1 holder = b.Tag as T1;

				AlertDialog.Builder alert = new AlertDialog.Builder(activity);
				alert.SetTitle(holder.Line.Product.Name);

				LayoutInflater layoutInflater = LayoutInflater.From(activity);

				View view1 = layoutInflater.Inflate(Resource.Layout.modalcreditpar, null);

				EditText edit1 = view1.FindViewById<EditText>(Resource.Id.editText1);
				edit1.InputType = Android.Text.InputTypes.ClassNumber | Android.Text.InputTypes.NumberFlagDecimal;
				edit1.Tag = b.Tag;
				edit1.Text = holder.Line.Picked.ToString(CultureInfo.CurrentCulture);

				TextView text1 = view1.FindViewById<TextView>(Resource.Id.textView1);
				text1.Text = "  " + activity.GetString(Resource.String.amount) + ":";

				EditText edit2 = view1.FindViewById<EditText>(Resource.Id.editText2);
				TextView text2 = view1.FindViewById<TextView>(Resource.Id.textView2);

				edit2.Visibility = ViewStates.Gone;
				text2.Visibility = ViewStates.Gone;

				edit1.SetSelectAllOnFocus(true);       
				edit1.RequestFocus();

				alert.SetView(view1);

				// The handler runs first and calls UpdateUI, and only then is the row's position
				// recorded on the activity.
				alert.SetPositiveButton(activity.GetString(Resource.String.accept), (sender1, e1) =>
				{
					PickedHandler(edit1);
					activity.currentPosition = holder.Position;
				});

				alert.SetNegativeButton(activity.GetString(Resource.String.close), (sender1, e1) =>
				{

				});
				// With cancel disabled, the dialog closes only through its two buttons.
				alert.SetCancelable(false);
				AlertDialog dialog = alert.Create();
				dialog.Show();
				// Forces the soft keyboard open so the preselected amount can be typed over at
				// once.
				dialog.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);
			}

			/// <summary>
			/// Stores a picked quantity and derives NewValue from it, capped by inventory with the
			/// same rules as the sold handler.
			/// </summary>
			protected override void PickedHandler(EditText edit)
			{
				EditText edit1 = edit;
				T1 holder = edit1.Tag as T1;

				float f;
				if (!float.TryParse(edit1.Text, out f))
				{
					ActivityExtensionMethods.DisplayDialog(activity, activity.GetString(Resource.String.atencion), activity.GetString(Resource.String.Improvecorrectformatfortheamount));
					return;
				}

				f = Convert.ToSingle(Math.Round(f, Config.Round));

				// Adds back the line's current Picked so that re-entering the same amount never
				// fails the ceiling.
				float inv = GetInventory(holder.Line.Product) + holder.Line.Picked;

				if (f > inv)
				{
					if (!Config.CheckInventoryInPreSale && Order.AsPresale)
					{
						//Do nothing
					}
					else if (Config.TrackInventory && !Config.CanGoBelow0)
					{
						ActivityExtensionMethods.DisplayDialog(activity, activity.GetString(Resource.String.Warning), activity.GetString(Resource.String.thereisnoinventory));
						f = inv;
					}
				}

				holder.Line.Picked = f;
				// NewValue is count plus picked and is floored at zero, e.g. Count 4 and Picked -6
				// would give -2 and are stored as 0.
				holder.Line.NewValue = holder.Line.Count + holder.Line.Picked;
				if (holder.Line.NewValue < 0)
					holder.Line.NewValue = 0;

				holder.Line.Set = true;
				holder.Line.Updated = true;

                // A line left with picked, old, new and sold values all at zero is removed rather
                // than saved as an empty row.
                if (holder.Line.Picked == 0 && holder.Line.OldValue == 0 && holder.Line.NewValue == 0 && holder.Line.Sold == 0)
                {
					Remove(holder.Line);
					return;
                }

				Save(holder.Line);
				activity.UpdateUI();
			}

			#endregion

			/// <summary>
			/// Opens a dialog with two amounts: the first field edits Damaged under the kickout
			/// label and the second edits Return under the newPar label.
			/// </summary>
			void CreditPar_Click(object sender, EventArgs e)
			{
				Button b = sender as Button;
				T1 holder = b.Tag as T1;

				AlertDialog.Builder alert = new AlertDialog.Builder(activity);
				alert.SetTitle(holder.Line.Product.Name);

				LayoutInflater layoutInflater = LayoutInflater.From(activity);

				View view1 = layoutInflater.Inflate(Resource.Layout.modalcreditpar, null);
				TextView text1 = view1.FindViewById<TextView>(Resource.Id.textView1);
				text1.Text = "  " + activity.GetString(Resource.String.kickout) + ": ";

				EditText edit1 = view1.FindViewById<EditText>(Resource.Id.editText1);
				edit1.InputType = Android.Text.InputTypes.ClassNumber | Android.Text.InputTypes.NumberFlagDecimal;
				edit1.Tag = b.Tag;
				edit1.Text = holder.Line.Damaged.ToString(CultureInfo.CurrentCulture);

				TextView text2 = view1.FindViewById<TextView>(Resource.Id.textView2);
				text2.Text = "  " + activity.GetString(Resource.String.newPar) + ": ";

				EditText edit2 = view1.FindViewById<EditText>(Resource.Id.editText2);
				edit2.InputType = Android.Text.InputTypes.ClassNumber | Android.Text.InputTypes.NumberFlagDecimal;
				edit2.Tag = b.Tag;
				edit2.Text = holder.Line.Return.ToString(CultureInfo.CurrentCulture);

				edit1.SetSelectAllOnFocus(true);
				edit2.SetSelectAllOnFocus(true);
				edit1.RequestFocus();


				alert.SetView(view1);

				alert.SetPositiveButton(activity.GetString(Resource.String.accept), (sender1, e1) =>
				{
					ParLevelCreditHandler(edit1, edit2);
					activity.currentPosition = holder.Position;
				});

				alert.SetNegativeButton(activity.GetString(Resource.String.close), (sender1, e1) =>
				{

				});
				alert.SetCancelable(false);
				AlertDialog dialog = alert.Create();
				dialog.Show();
				dialog.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);
			}

			/// <summary>
			/// Both fields must parse before anything is written, so a bad second value leaves the
			/// first unchanged too.
			/// </summary>
			void ParLevelCreditHandler(EditText edit1, EditText edit2)
			{
				T1 holder = edit1.Tag as T1;

				float f1;
				if (!float.TryParse(edit1.Text, out f1))
				{
					ActivityExtensionMethods.DisplayDialog(activity, activity.GetString(Resource.String.atencion), activity.GetString(Resource.String.Improvecorrectformatfortheamount));
					return;
				}

				float f2;
				if (!float.TryParse(edit2.Text, out f2))
				{
					ActivityExtensionMethods.DisplayDialog(activity, activity.GetString(Resource.String.atencion), activity.GetString(Resource.String.Improvecorrectformatfortheamount));
					return;
				}

				f1 = Convert.ToSingle(Math.Round(f1, Config.Round));
				f2 = Convert.ToSingle(Math.Round(f2, Config.Round));

				// On a NewPar line, zero in both fields removes the line.
				if(f1==0 && f2==0 && holder.Line.NewPar)
				{
					Remove(holder.Line);
					return;
				}

				holder.Line.Damaged = f1;
				holder.Line.Return = f2;
				holder.Line.Set = true;

				Save(holder.Line);
				activity.UpdateUI();
			}

			#region More_Click

			/// <summary>
			/// Builds the options list from the line's state, so the menu offers only actions that
			/// apply to it.
			/// </summary>
			protected override void More_Click(object sender, EventArgs e)
			{
				Button b = sender as Button;
				T1 holder = b.Tag as T1;

				AlertDialog.Builder builder = new AlertDialog.Builder(activity);
				builder.SetTitle(activity.GetString(Resource.String.moreoptions));

				List<string> modules = new List<string>();
				modules.Add(activity.GetString(Resource.String.productdetails));

				// Custom is offered only for a non-par line when the product has no par line yet,
				// and consignment only for a par line when no non-par line exists, which keeps at
				// most one of each per product.
				if (!holder.Line.FromPar && !StructList.Any(x => x.Product.ProductId == holder.Line.Product.ProductId && x.FromPar))
					modules.Add(activity.GetString(Resource.String.custom));

				if (holder.Line.FromPar && !StructList.Any(x => x.Product.ProductId == holder.Line.Product.ProductId && !x.FromPar))
					modules.Add(activity.GetString(Resource.String.consignment));


				// Rotation, adjustment and core each need a hidden extra field whose value names
				// an existing product id, compared as text.
				var rotationId = holder.Line.Product.NonVisibleExtraFields.FirstOrDefault(x => x.Item1 == "rotated");
				if (rotationId != null)
				{
					Product prd = Product.Products.FirstOrDefault(x => x.ProductId.ToString() == rotationId.Item2);
					if (prd != null)
						modules.Add(activity.GetString(Resource.String.rotation));
				}

				var adjId = holder.Line.Product.NonVisibleExtraFields.FirstOrDefault(x => x.Item1 == "adjustment");
				if (adjId != null)
				{
					Product prd = Product.Products.FirstOrDefault(x => x.ProductId.ToString() == adjId.Item2);
					if (prd != null)
						modules.Add(activity.GetString(Resource.String.makeadjustment));
				}


				// Delete is offered only for par lines with an old value of zero.
				if (holder.Line.FromPar && holder.Line.OldValue == 0)
					modules.Add(activity.GetString(Resource.String.delete));

				var coreId = holder.Line.Product.NonVisibleExtraFields.FirstOrDefault(x => x.Item1 == "core");
				if (coreId != null)
				{
					// Core also needs the line to come from a par or to have a count below its old
					// value.
					if (holder.Line.FromPar || holder.Line.Count < holder.Line.OldValue)
					{
						Product prd = Product.Products.FirstOrDefault(x => x.ProductId.ToString() == coreId.Item2);
						if (prd != null)
							modules.Add(activity.GetString(Resource.String.core));
					}
				}

				// Stays -1 until an item is tapped, so pressing Select with nothing chosen does
				// nothing.
				int which = -1;
				builder.SetSingleChoiceItems(modules.ToArray(), -1, (s1, e1) =>
				{
					which = e1.Which;
				});

				builder.SetCancelable(false);

				builder.SetPositiveButton(activity.GetString(Resource.String.select), (s1, e1) =>
				{
					activity.currentPosition = holder.Position;

					if (which > -1)
					{
						// Dispatches by comparing the chosen localized text with each resource
						// string in turn; anything not matched earlier falls to the core handler,
						// which is the only remaining option.
						if (modules[which] == activity.GetString(Resource.String.productdetails))
							GoToProductDetails(sender);
						else if (modules[which] == activity.GetString(Resource.String.custom))
							AddCustomLine(sender);
						else if (modules[which] == activity.GetString(Resource.String.consignment))
							AddConsignmentLine(sender);
						else if (modules[which] == activity.GetString(Resource.String.delete))
							DeleteLine(sender);
						else if (modules[which] == activity.GetString(Resource.String.rotation))
							RotateHandler(sender);
						else if (modules[which] == activity.GetString(Resource.String.makeadjustment))
						{
							// Config.CoreAsCredit chooses which of the two adjustment handlers
							// runs.
							if (Config.CoreAsCredit)
								AdjustmentConfigHandler(sender);
							else
								AdjustmentHandler(sender);
						}
						else
                        {
							CoreHandler(sender);
                        }
					}
				});

				builder.SetNegativeButton(activity.GetString(Resource.String.close), (s1, e1) =>
				{
				});

				AlertDialog alert = builder.Create();
				alert.Show();
			}

			protected void GoToProductDetails(object sender)
			{
				Button b = sender as Button;
				T1 holder = b.Tag as T1;

				// The intent is disposed after StartActivity; the activity receives the client id
				// and product id as extras.
				using (Intent intent = new Intent(activity, typeof(ProductDetailsActivity)))
				{
					intent.PutExtra("clientId", Order.Client.ClientId);
					intent.PutExtra("productId", holder.Line.Product.ProductId);
					activity.StartActivity(intent);
				}
			}

			/// <summary>
			/// Adds a par-level detail for the same product with zero quantity and the row's price,
			/// saves the order, and scrolls the list to the new detail.
			/// </summary>
			protected void AddCustomLine(object sender)
			{
				Button b = sender as Button;
				T1 holder = b.Tag as T1;

				OrderDetail orderDetail = new OrderDetail(holder.Line.Product, 0, Order);
				orderDetail.Order = Order;
				orderDetail.Price = holder.Line.Price;
				orderDetail.ParLevelDetail = true;

				orderDetail.AdjustExtraFieldForParLevel(new ClientDailyParLevel());

				Order.Details.Add(orderDetail);
				Order.Save();

				activity.RefreshList();
				activity.SetViewToCurrentDetail(orderDetail);
			}

			/// <summary>
			/// Adds a consignment detail for the same product, with its consignment price preset to
			/// the row's price and marked as set.
			/// </summary>
			protected void AddConsignmentLine(object sender)
			{
				Button b = sender as Button;
				T1 holder = b.Tag as T1;

				OrderDetail orderDetail = new OrderDetail(holder.Line.Product, 0, Order);
				orderDetail.Order = Order;
				orderDetail.Price = holder.Line.Price;
				orderDetail.ConsignmentNewPrice = orderDetail.Price;
				orderDetail.ConsignmentSet = true;

				orderDetail.AdjustExtraFieldForConsignment();

				Order.Details.Add(orderDetail);
				Order.Save();

				activity.RefreshList();
				activity.SetViewToCurrentDetail(orderDetail);
			}

			/// <summary>
			/// Asks for confirmation; only the delete button removes the line, and cancel leaves it
			/// untouched.
			/// </summary>
			protected void DeleteLine(object sender)
			{
				Button b = sender as Button;
				T1 holder = b.Tag as T1;

				ActivityExtensionMethods.DisplayDialog(activity, activity.GetString(Resource.String.Warning), activity.GetString(Resource.String.Deletethisline), false, activity.GetString(Resource.String.delete), activity.GetString(Resource.String.cancel), (s1, e1) =>
				{
					Remove(holder.Line);
				}, (s1, e1) =>
				{

				});

			}

			/// <summary>
			/// Edits the rotatedQty value in the detail's extra fields, showing "0" when none is
			/// stored.
			/// </summary>
			protected override void RotateHandler(object sender)
			{
				Button b = sender as Button;
				T1 holder = b.Tag as T1;

				AlertDialog.Builder builder = new AlertDialog.Builder(activity);
				builder.SetMessage(holder.Line.Product.Name);
				builder.SetTitle(activity.GetString(Resource.String.Rotatingqty));

				EditText edit = new EditText(activity);
				edit.Tag = b.Tag;
				string value1 = DataAccess.GetSingleUDF("rotatedQty", holder.Line.Detail.ExtraFields);
				edit.Text = !String.IsNullOrEmpty(value1) ? value1 : "0";
				edit.SetSelectAllOnFocus(true);
				edit.InputType = Android.Text.InputTypes.ClassNumber | Android.Text.InputTypes.NumberFlagDecimal;
				edit.RequestFocus();

				builder.SetView(edit);

				builder.SetPositiveButton(activity.GetString(Resource.String.accept), (sender1, e1) =>
				{
					// An empty entry is stored as "0"; other text is stored as typed, with no
					// numeric check.
					if (String.IsNullOrEmpty(edit.Text))
						edit.Text = "0";

					holder.Line.Detail.ExtraFields = DataAccess.SyncSingleUDF("rotatedQty", edit.Text, holder.Line.Detail.ExtraFields);
					// The first rotation on an uncounted line marks it set and counted and takes
					// its old value as the count.
					if (!holder.Line.Counted)
					{
						holder.Line.Set = true;
						holder.Line.Counted = true;
						holder.Line.Count = holder.Line.OldValue;
					}

					Save(holder.Line);
					activity.UpdateUI();

					// Updates the cached row text and redraws the list, since Save and UpdateUI do
					// not refresh this cache.
					batteryValues[holder.Position].Rot = edit.Text;
					NotifyDataSetChanged();
				});

				builder.SetNegativeButton(activity.GetString(Resource.String.close), (sender1, e1) =>
				{

				});
				builder.SetCancelable(false);
				AlertDialog dialog = builder.Create();
				dialog.Show();
				dialog.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);
			}

			/// <summary>
			/// Edits coreQty in the detail's extra fields; when none is stored, the field starts at
			/// the line's Sold.
			/// </summary>
			protected override void CoreHandler(object sender)
			{
				Button b = sender as Button;
				T1 holder = b.Tag as T1;

				AlertDialog.Builder builder = new AlertDialog.Builder(activity);
				builder.SetMessage(holder.Line.Product.Name);
				builder.SetTitle(activity.GetString(Resource.String.Corequantity));

				EditText edit = new EditText(activity);
				edit.Tag = b.Tag;
				string value1 = DataAccess.GetSingleUDF("coreQty", holder.Line.Detail.ExtraFields);
				edit.Text = !String.IsNullOrEmpty(value1) ? value1 : holder.Line.Sold.ToString();

				float val = 0;
				// If nothing is stored, TryParse fails and val stays 0, so under CoreAsCredit the
				// field starts at 0 instead of at Sold.
				float.TryParse(value1, out val);
                if (Config.CoreAsCredit)
                {
					edit.Text = val.ToString();
                }

				edit.SetSelectAllOnFocus(true);
				edit.InputType = Android.Text.InputTypes.ClassNumber | Android.Text.InputTypes.NumberFlagDecimal;
				edit.RequestFocus();

				builder.SetView(edit);

				builder.SetPositiveButton(activity.GetString(Resource.String.accept), (sender1, e1) =>
				{
					if (String.IsNullOrEmpty(edit.Text))
						edit.Text = "0";

					float f;
					if (!float.TryParse(edit.Text, out f))
					{
						ActivityExtensionMethods.DisplayDialog(activity, activity.GetString(Resource.String.atencion), activity.GetString(Resource.String.Improvecorrectformatfortheamount));
						return;
					}

					// Unless core balance or core-as-credit is enabled, core cannot exceed sold;
					// e.g. Sold 3 with an entry of 4 is rejected and nothing is saved.
					if (!Config.AddCoreBalance && !Config.CoreAsCredit)
					{
						if (f > holder.Line.Sold)
						{
							ActivityExtensionMethods.DisplayDialog(activity, activity.GetString(Resource.String.Warning), activity.GetString(Resource.String.CoreCantbebiggerthansold));
							return;
						}
					}

					// The parsed number's ToString is stored here, while the row cache below gets
					// the raw typed text.
					holder.Line.Detail.ExtraFields = DataAccess.SyncSingleUDF("coreQty", f.ToString(), holder.Line.Detail.ExtraFields);

					if (!holder.Line.Counted)
					{
						// Only in core-as-credit or core-balance mode does a core entry mark an
						// uncounted line as counted.
						if (Config.CoreAsCredit || Config.AddCoreBalance)
						{
							holder.Line.Counted = true;
						}						
					}

					Save(holder.Line);
					activity.UpdateUI();

					batteryValues[holder.Position].Core = edit.Text;
					NotifyDataSetChanged();
				});

				builder.SetNegativeButton(activity.GetString(Resource.String.close), (sender1, e1) =>
				{

				});
				builder.SetCancelable(false);
				AlertDialog dialog = builder.Create();
				dialog.Show();
				dialog.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);
			}

			#endregion


		}

		#endregion
	}
}
