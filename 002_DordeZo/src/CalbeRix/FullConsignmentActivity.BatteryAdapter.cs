/*
 * Adds battery-specific actions to consignment rows through the nested ListBatteryAdapter. A row's
 * "more" button opens a chooser whose options depend on the order lines and on product links
 * stored in the product's hidden extra fields. The rotate, adjust and core dialogs write a
 * quantity into the line's extra fields, may mark the line counted, save the order and refresh the
 * screen. When a line's sold or counted quantity changes, the core quantity is synced to it.
 * batteryValues caches rotated, adjusted and core display strings per row position;
 * FillBatteryValues builds it from Lines. Inventory moves by the difference between the new and
 * old quantity: on-hand stock normally, warehouse stock for presale orders when
 * CheckInventoryInPreSale is on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Text;
using Android.Views;
using Android.Widget;
using DrameTia;

namespace CalbeRix
{
	public partial class FullConsignmentActivity : ElmetroScannerActivity
	{
		partial class ListBatteryAdapter : ListAdapter
		{
			/// <summary>
			/// The options offered depend on the order lines and on the product. Sales appears only
			/// with AddSalesInConsignment and no existing sales-item line for this product. Credit
			/// appears while fewer than two credit lines exist for it. Rotated, adjust and core
			/// each need a hidden extra field naming an existing product. Core also needs the count
			/// to be below the old consignment, or the line to be a sales item.
			/// </summary>
			protected override void More_Click(object sender, EventArgs e)
			{
				var button = sender as Button;
				// The button's Tag carries the row item, whose Position and OrderDetail every
				// handler below relies on.
				T index = button.Tag as T;

				AlertDialog.Builder builder = new AlertDialog.Builder(activity);
				builder.SetTitle(activity.GetString(Resource.String.selectAction));

				var modules = new List<string>();
				if (Config.AddSalesInConsignment)
				{
					var salesItem = Lines.Any(x=>x.Product.ProductId == index.OrderDetail.Product.ProductId && x.ConsignmentSalesItem);
					if (!salesItem)
					{
						modules.Add(activity.GetString(Resource.String.sales));
					}
				}

				// Example: one credit line for the product gives a count of 1, which is below 2,
				// so credit is offered; with two lines it is not.
				if (Lines.Where(x=>x.Product.ProductId == index.OrderDetail.Product.ProductId && x.ConsignmentCreditItem).Count() < 2)
				{
					modules.Add(activity.GetString(Resource.String.credit));
				}

				// The pair's second item holds a product id as text, so it is matched against
				// ProductId.ToString().
				var rotationId = index.OrderDetail.Product.NonVisibleExtraFields.FirstOrDefault(x=>x.Item1 == "rotated");
				if (rotationId != null)
				{
					var prod = Product.Products.FirstOrDefault(x=>x.ProductId.ToString() == rotationId.Item2);
					if (prod != null)
						modules.Add(activity.GetString(Resource.String.rotated));
				}

				var adj = index.OrderDetail.Product.NonVisibleExtraFields.FirstOrDefault(x=>x.Item1 == "adjustment");
				if (adj != null)
				{
					var prod = Product.Products.FirstOrDefault(x=>x.ProductId.ToString() == adj.Item2);
					if (prod != null)
						modules.Add(activity.GetString(Resource.String.adjust));
				}

				var coreId = index.OrderDetail.Product.NonVisibleExtraFields.FirstOrDefault(x=>x.Item1 == "core");
				if (coreId != null)
				{
					if (index.OrderDetail.ConsignmentCount < index.OrderDetail.ConsignmentOld || index.OrderDetail.ConsignmentSalesItem)
					{
						var prod = Product.Products.FirstOrDefault(x => x.ProductId.ToString() == coreId.Item2);
						if (prod != null)
							modules.Add(activity.GetString(Resource.String.core));
					}
				}


				// which stays -1 until the user taps an option, so pressing OK with nothing picked
				// dispatches nothing.
				int which = -1;
				builder.SetSingleChoiceItems(modules.ToArray(), -1, (s, e1) => {
					which = e1.Which;
				});

				builder.SetCancelable(false);
				builder.SetPositiveButton(activity.GetString(Resource.String.ok), delegate
				{
					// currentPosition is set on every OK, even when no option was chosen.
					activity.currentPosition = index.Position;
					if (which > -1)
					{
						// Dispatch compares the chosen label text, so the labels must differ; any
						// label that is not sales, credit, rotated or adjust goes to CoreHandler.
						if (modules[which] == activity.GetString(Resource.String.sales))
						{
							SalesHandler(sender);
						} else if (modules[which] == activity.GetString(Resource.String.credit))
						{
							CreditHandler(sender);
						}else if (modules[which] == activity.GetString(Resource.String.rotated))
						{
							RotateHandler(sender);
						}else if (modules[which] == activity.GetString(Resource.String.adjust))
						{
							// With CoreAsCredit the adjustment is stored on the line and moves
							// inventory directly; otherwise the work is handed to
							// ConsAdjustmentActivity.
							if (Config.CoreAsCredit)
							{
								AdjustmentConfigHandler(sender);
						} else
						{
								AdjustmentHandler(sender);
							}
						} else 
						{
							CoreHandler(sender);
						}
					}
				});
				builder.SetNegativeButton(activity.GetString(Resource.String.cancel), delegate {	});

				// Create the alert and show it
				var alert = builder.Create();
				alert.Show();
			}

			/// <summary>
			/// A sales-item line with a quantity of zero is removed from the order, and the list is
			/// rebuilt before an early return. Otherwise, when cores are added in sales items and
			/// not treated as credit, the core quantity is synced to the line quantity before
			/// saving.
			/// </summary>
			protected override void ContinueSold(T index)
			{
				if (index.OrderDetail.ConsignmentSalesItem && index.OrderDetail.Qty == 0)
				{
					((ICollection<OrderDetail>)Order.Details).Remove(index.OrderDetail);
					Order.Save();
					activity.RefreshList();

					return;
				}

				if (!DrameTia.Config.CoreAsCredit && DrameTia.Config.AddCoresInSalesItem)
				{
					var coreId = index.OrderDetail.Product.NonVisibleExtraFields.FirstOrDefault(x => x.Item1 == "core");
					if (coreId != null)
					{
						// The previous core quantity is read before it is overwritten, so the
						// inventory delta can be computed; if it is missing or unparsable, f1
						// stays 0.
						var oldValue = DataAccess.GetSingleUDF("coreQty", index.OrderDetail.ExtraFields);
						float f1 = 0;
						float.TryParse(oldValue, out f1);

						// coreQty is forced to equal the line quantity. Example: stored 2 and Qty
						// 5 move the core product's inventory by 3.
						index.OrderDetail.ExtraFields = DataAccess.SyncSingleUDF("coreQty", index.OrderDetail.Qty.ToString(), index.OrderDetail.ExtraFields);

						// batteryValues is indexed by row Position, so it must have been built
						// from the same Lines order.
						batteryValues[index.Position].Core = index.OrderDetail.Qty.ToString();

						if (Config.AddCoreBalance)
						{
							var prod = Product.Products.FirstOrDefault(x => x.ProductId.ToString() == coreId.Item2);
							if (prod != null)
							{
								// Non-presale orders change on-hand stock; presale orders change
								// warehouse stock only with CheckInventoryInPreSale, otherwise
								// nothing.
								if (!activity.order.AsPresale)
									prod.UpdateInventory(index.OrderDetail.Qty - f1);
				else if (Config.CheckInventoryInPreSale) 
				{
					prod.UpdateWarehouseInventory(index.OrderDetail.Qty - f1);
				}
							}
						}
					}
				}

				Order.Save();
				activity.UpdateUI();
			}

			/// <summary>
			/// Runs the same core sync as ContinueSold, but it depends only on CoreAsCredit being
			/// off, and zero-quantity sales items are not removed.
			/// </summary>
			protected override void ContinueConsCount(T index)
			{
				if (!DrameTia.Config.CoreAsCredit)
				{
					var coreId = index.OrderDetail.Product.NonVisibleExtraFields.FirstOrDefault(x => x.Item1 == "core");
					if (coreId != null)
					{
						var oldValue = DataAccess.GetSingleUDF("coreQty", index.OrderDetail.ExtraFields);
						float f1 = 0;
						float.TryParse(oldValue, out f1);

						index.OrderDetail.ExtraFields = DataAccess.SyncSingleUDF("coreQty", index.OrderDetail.Qty.ToString(), index.OrderDetail.ExtraFields);

						batteryValues[index.Position].Core = index.OrderDetail.Qty.ToString();

						if (Config.AddCoreBalance)
						{
							var prod = Product.Products.FirstOrDefault(x => x.ProductId.ToString() == coreId.Item2);
							if (prod != null)
							{
								if (!activity.order.AsPresale)
									prod.UpdateInventory(index.OrderDetail.Qty - f1);
								else if (Config.CheckInventoryInPreSale) 
								{
									prod.UpdateWarehouseInventory(index.OrderDetail.Qty - f1);
								}
							}
						}
					}
				}

				Order.Save();
				activity.UpdateUI();
			}

			/// <summary>
			/// Edits the rotatedQty extra field and accepts decimal input; no inventory is touched.
			/// </summary>
			protected virtual void RotateHandler(object sender)
			{
				var button = sender as Button;
				T index = button.Tag as T;

				AlertDialog.Builder builder = new AlertDialog.Builder(activity);
				builder.SetMessage(index.OrderDetail.Product.Name);
				builder.SetTitle(Resource.String.rotated);

				var edit = new EditText(activity) { Tag = button.Tag };

				string value = DataAccess.GetSingleUDF("rotatedQty", index.OrderDetail.ExtraFields);
				// A missing stored value is shown as "0".
				edit.Text = !string.IsNullOrEmpty(value) ? value : "0";

				edit.SetSelectAllOnFocus(true);
				edit.InputType = InputTypes.ClassNumber | InputTypes.NumberFlagDecimal;
				edit.RequestFocus();
				builder.SetView(edit);

				builder.SetPositiveButton(activity.GetString(Resource.String.ok), delegate {

					if (string.IsNullOrEmpty(edit.Text))
						edit.Text = "0";

					index.OrderDetail.ExtraFields = DataAccess.SyncSingleUDF("rotatedQty", edit.Text, index.OrderDetail.ExtraFields);

					// Saving a rotation on an uncounted line marks it counted and sets the count
					// to the old consignment, so the line reads as unchanged.
					if (!index.OrderDetail.ConsignmentCounted)
					{
						index.OrderDetail.ConsignmentSet = true;
						index.OrderDetail.ConsignmentCounted = true;
						index.OrderDetail.ConsignmentCount = index.OrderDetail.ConsignmentOld;
					}

					Order.Save();
					activity.UpdateUI();
					// The row cache is updated after saving, then NotifyDataSetChanged redraws the
					// row.
					batteryValues[index.Position].Rot = edit.Text;
					NotifyDataSetChanged();
				});
				builder.SetNegativeButton(activity.GetString(Resource.String.cancel), delegate { });
				builder.SetCancelable(false);

				AlertDialog alert1 = builder.Create();
				alert1.Show();
				alert1.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);
			}

			/// <summary>
			/// With no stored adjustedQty, asks for a positive whole quantity and sends it to
			/// ConsAdjustmentActivity as adjQty. With a stored value, skips the dialog and sends
			/// that value as adjValue.
			/// </summary>
			protected virtual void AdjustmentHandler(object sender)
			{
				var button = sender as Button;
				T index = button.Tag as T;

				string value = DataAccess.GetSingleUDF("adjustedQty", index.OrderDetail.ExtraFields);

				if (string.IsNullOrEmpty(value))
				{
					AlertDialog.Builder builder = new AlertDialog.Builder(activity);
					builder.SetMessage(index.OrderDetail.Product.Name);
					builder.SetTitle(Resource.String.adjustQty);

					var edit = new EditText(activity) { Tag = button.Tag };
					edit.Text = "0";
					edit.SetSelectAllOnFocus(true);
					edit.InputType = InputTypes.ClassNumber;
					edit.RequestFocus();
					builder.SetView(edit);

					builder.SetPositiveButton(Resource.String.ok, delegate {
						// Empty text counts as 0; zero shows a warning instead of opening the
						// adjustment screen.
						int qty = string.IsNullOrEmpty(edit.Text) ? 0 : int.Parse(edit.Text);
						batteryValues[index.Position].Adj = edit.Text;
						if (qty > 0)
						{
							Intent intent = new Intent(activity, typeof(ConsAdjustmentActivity));
							intent.PutExtra("adjQty", qty);
							intent.PutExtra("orderId", Order.OrderId);
							intent.PutExtra("detailId", index.OrderDetail.OrderDetailId);
							activity.StartActivity(intent);
						} else
						{
							activity.DisplayDialog(activity.GetString(Resource.String.user_message_warning), activity.GetString(Resource.String.entervalidvalue));
						}
					});
					builder.SetNegativeButton(Resource.String.cancel, delegate {

					});
					builder.SetCancelable(false);

					AlertDialog alert1 = builder.Create();
					alert1.Show();
					alert1.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);
				} else
				{
					Intent intent = new Intent(activity, typeof(ConsAdjustmentActivity));
					intent.PutExtra("adjValue", value);
					intent.PutExtra("orderId", Order.OrderId);
					intent.PutExtra("detailId", index.OrderDetail.OrderDetailId);
					activity.StartActivity(intent);
				}

			}

			/// <summary>
			/// Prefills the stored adjustedQty, saves the new one and moves this product's own
			/// inventory by new minus old. Example: stored 3 and entered 5 give +2.
			/// </summary>
			protected virtual void AdjustmentConfigHandler(object sender)
			{
				var button = sender as Button;
				T index = button.Tag as T;

				string value = DataAccess.GetSingleUDF("adjustedQty", index.OrderDetail.ExtraFields);

				AlertDialog.Builder builder = new AlertDialog.Builder(activity);
				builder.SetMessage(index.OrderDetail.Product.Name);
				builder.SetTitle(Resource.String.adjustQty);

				var edit = new EditText(activity) { Tag = button.Tag };
				edit.Text = !string.IsNullOrEmpty(value) ? value : "0";
				edit.SetSelectAllOnFocus(true);
				edit.InputType = InputTypes.ClassNumber;
				edit.RequestFocus();
				builder.SetView(edit);

				builder.SetPositiveButton(activity.GetString(Resource.String.ok), delegate {

					if (string.IsNullOrEmpty(edit.Text))
						edit.Text = "0";

					index.OrderDetail.ExtraFields = DataAccess.SyncSingleUDF("adjustedQty", edit.Text, index.OrderDetail.ExtraFields);

					if (!index.OrderDetail.ConsignmentCounted)
					{
						index.OrderDetail.ConsignmentSet = true;
						index.OrderDetail.ConsignmentCounted = true;
						index.OrderDetail.ConsignmentCount = index.OrderDetail.ConsignmentOld;
					}

					// value is the stored quantity captured when the dialog opened, not the one
					// just synced.
					int old = !string.IsNullOrEmpty(value) ? int.Parse(value) : 0;
					int newValue = !string.IsNullOrEmpty(edit.Text) ? int.Parse(edit.Text) : 0;

					if (!activity.order.AsPresale)
						index.OrderDetail.Product.UpdateInventory(newValue - old, null, -1);
					else if (Config.CheckInventoryInPreSale) 
					{
						index.OrderDetail.Product.UpdateWarehouseInventory(newValue - old, null, -1);
					}

					Order.Save();
					activity.UpdateUI();
					batteryValues[index.Position].Adj = edit.Text;
					NotifyDataSetChanged();
				});
				builder.SetNegativeButton(activity.GetString(Resource.String.cancel), delegate {

				});
				builder.SetCancelable(false);

				AlertDialog alert1 = builder.Create();
				alert1.Show();
				alert1.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);
			}

			/// <summary>
			/// Prefills with the stored core quantity or, if there is none, the line quantity.
			/// Under CoreAsCredit it shows the parsed stored value instead, which is 0 when nothing
			/// is stored.
			/// </summary>
			protected virtual void CoreHandler(object sender)
			{
				var button = sender as Button;
				T index = button.Tag as T;

				AlertDialog.Builder builder = new AlertDialog.Builder(activity);
				builder.SetMessage(index.OrderDetail.Product.Name);
				builder.SetTitle(Resource.String.addCore);

				var edit = new EditText(activity) { Tag = button.Tag };

				string value = DataAccess.GetSingleUDF("coreQty", index.OrderDetail.ExtraFields);

				edit.Text = !string.IsNullOrEmpty(value) ? value : index.OrderDetail.Qty.ToString();

				float oldQty = 0;
				// oldQty becomes the baseline for the inventory delta and stays 0 when nothing is
				// stored.
				float.TryParse(value, out oldQty);

				if (Config.CoreAsCredit)
				{
					edit.Text = oldQty.ToString();
				}

				edit.SetSelectAllOnFocus(true);
				edit.InputType = InputTypes.ClassNumber;
				edit.RequestFocus();
				builder.SetView(edit);

				builder.SetPositiveButton(activity.GetString(Resource.String.ok), delegate {

					if (string.IsNullOrEmpty(edit.Text))
						edit.Text = "0";

					float newValue = 0;
					if (!float.TryParse(edit.Text, out newValue))
					{
						activity.DisplayDialog(activity.GetString(Resource.String.user_message_warning), activity.GetString(Resource.String.entervalidvalue));
						return;
					}

					// Without core balance or core-as-credit, cores may not exceed the line
					// quantity. Example: Qty 4 and an entry of 5 give an alert, and nothing is
					// saved.
					if (!Config.AddCoreBalance && !Config.CoreAsCredit && newValue > index.OrderDetail.Qty)
					{
						activity.DisplayDialog(activity.GetString(Resource.String.alert), activity.GetString(Resource.String.theQuantityEnteredIsGreatedThanInventory));
						return;
					}

					index.OrderDetail.ExtraFields = DataAccess.SyncSingleUDF("coreQty", newValue.ToString(), index.OrderDetail.ExtraFields);

					// Unlike rotate and adjust, this only sets the counted flag and leaves
					// ConsignmentCount as it is.
					if (!index.OrderDetail.ConsignmentCounted)
					{
						if (Config.CoreAsCredit || Config.AddCoreBalance)
						{
							index.OrderDetail.ConsignmentCounted = true;
						}
					}

					if (Config.AddCoreBalance)
					{
						var coreId = index.OrderDetail.Product.NonVisibleExtraFields.FirstOrDefault(x => x.Item1 == "core");
						if (coreId != null)
						{
							// Same condition More_Click uses to offer core; inventory moves by
							// newValue minus oldQty only for lines counted below old or sold.
							if (index.OrderDetail.ConsignmentCount < index.OrderDetail.ConsignmentOld || index.OrderDetail.ConsignmentSalesItem)
							{
								var prod = Product.Products.FirstOrDefault(x => x.ProductId.ToString() == coreId.Item2);
								if (!activity.order.AsPresale)
									prod.UpdateInventory(newValue - oldQty);
								else if (Config.CheckInventoryInPreSale) 
								{
									prod.UpdateWarehouseInventory(newValue - oldQty);
								}
							}
						}
					}

					Order.Save();
					activity.UpdateUI();
					batteryValues[index.Position].Core = edit.Text;
					NotifyDataSetChanged();

				});
				builder.SetNegativeButton(activity.GetString(Resource.String.cancel), delegate {

				});
				builder.SetCancelable(false);

				AlertDialog alert1 = builder.Create();
				alert1.Show();
				alert1.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);
			}

			/// <summary>
			/// Rebuilds the cache with one entry per line, in Lines order, so list positions match
			/// row positions.
			/// </summary>
			protected void FillBatteryValues()
			{
				batteryValues = new List<BtValues>();
				foreach (var item in Lines)
				{
					BtValues v = new BtValues();
					v.Rot = DataAccess.GetSingleUDF("rotatedQty", item.ExtraFields);
					v.Core = DataAccess.GetSingleUDF("coreQty", item.ExtraFields);

					string val = DataAccess.GetSingleUDF("adjustedQty", item.ExtraFields);
					// Without CoreAsCredit, adjustedQty holds comma-separated entries and the row
					// shows their number, so three entries show as 3. With CoreAsCredit the stored
					// value is shown as is.
					if (!DrameTia.Config.CoreAsCredit && !string.IsNullOrEmpty(val))
					{
						int found = val.Split(new[] {','}).Length;
						v.Adj = found.ToString();
					}else if (DrameTia.Config.CoreAsCredit)
					{
						v.Adj = val;
					}

					batteryValues.Add(v);
				}				

			}


			/// <summary>
			/// Display strings for one row, read back by the handlers through
			/// batteryValues[Position].
			/// </summary>
			protected class BtValues
			{
				public string Rot;
				public string Adj;
				public string Core;
			}

		}

		partial class BlackStoneAdapter : ListAdapter
		{
			/// <summary>
			/// Only forwards the activity and the line list to the base adapter.
			/// </summary>
			public BlackStoneAdapter(FullConsignmentActivity context, List<OrderDetail> productWithInventoryList) : base(context, productWithInventoryList)
			{

			}
		}
	}
}
