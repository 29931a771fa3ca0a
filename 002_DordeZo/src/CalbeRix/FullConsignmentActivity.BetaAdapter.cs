/*
 * Backs the rows of a consignment and par-level list with per-line actions and with roll-ups over
 * the adapter's line list (StructList). The actions cover adjustment entry, core tracking and a
 * per-row options menu. Adjustment and core values are kept as named user-defined fields
 * ("adjustedQty", "coreQty", "rotatedQty") inside each order detail's ExtraFields string, and the
 * row cache batteryValues is updated alongside them. UpdateDetails later reads those fields back
 * when it copies line values into the order details and saves the order. The derived adapter hides
 * several row columns and turns the "more" button into a single-choice menu that dispatches to the
 * handlers.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Graphics;
using Android.Views.InputMethods;
using DrameTia;
using Android.Content.PM;

using static Android.Widget.CompoundButton;
using OrientationEventArgs = Android.Hardware.OrientationEventArgs;
using static Android.Views.View;
using Java.Lang;
using String = System.String;
using Console = System.Console;
using EventArgs = System.EventArgs;
using Fragment = Android.Support.V4.App.Fragment;
using Android.Preferences;
using Android.Support.V4.Widget;
using Android.Media;
using ImageViews.Photo;
using Android.Support.V4.Content;

using Android.Support.V4.App;
using Android.Support.V4.Graphics.Drawable;

namespace CalbeRix
{
    public partial class FullConsignmentActivity : ElmetroScannerActivity
    {
        private partial class ConsParAdapter : ListBatteryAdapter
        {
            /// <summary>
            /// Prompts for a numeric adjustment prefilled with the stored "adjustedQty" value, or
            /// "0" when none is stored; on OK it writes the value back and moves inventory by the
            /// difference from the old value.
            /// </summary>
            protected override void AdjustmentConfigHandler(object sender)
            {
                var b = sender as Button;
                // The button's Tag must hold the row's T1; the row's line and its position in
                // batteryValues come from it.
                T1 t = b.Tag as T1;

                // Read once, before the dialog opens; the OK handler computes the inventory delta
                // against this earlier value.
                string adjValueStr = DrameTia.DataAccess.GetSingleUDF("adjustedQty", t.Line.Detail.ExtraFields);

                var builder = new AlertDialog.Builder(activity);
                builder.SetMessage(t.Line.Product.Name);
                builder.SetTitle(activity.GetString(Resource.String.adjustment));

                EditText edit = new EditText(activity);
                edit.Tag = b.Tag;
                edit.Text = !string.IsNullOrEmpty(adjValueStr) ? adjValueStr : "0";
                edit.SetSelectAllOnFocus(true);
                // A numeric-only input class keeps the text parseable by int.Parse in the OK
                // handler, and empty text is replaced by "0" first.
                edit.InputType = Android.Text.InputTypes.ClassNumber;
                edit.RequestFocus();

                builder.SetView(edit);

                builder.SetPositiveButton(activity.GetString(Resource.String.ok), delegate (object sender1, DialogClickEventArgs e1)
                {
                    if (string.IsNullOrEmpty(edit.Text))
                    {
                        edit.Text = "0";
                    }

                    t.Line.Detail.ExtraFields = DrameTia.DataAccess.SyncSingleUDF("adjustedQty", edit.Text, t.Line.Detail.ExtraFields);

                    // An untouched line is marked set and counted, with Count taken from OldValue,
                    // so adjusting it also gives it a count.
                    if (!t.Line.Counted)
                    {
                        t.Line.Set = true;
                        t.Line.Counted = true;
                        t.Line.Count = t.Line.OldValue;
                    }

                    // Worked example: stored "3" and entered "5" give a delta of 5 - 3 = 2, which
                    // is passed to the inventory update below.
                    var _adjVal = !string.IsNullOrEmpty(adjValueStr) ? int.Parse(adjValueStr) : 0;
                    var _currentadjVal = !string.IsNullOrEmpty(edit.Text) ? int.Parse(edit.Text) : 0;

                    // Non-presale orders always adjust product inventory; presale orders adjust
                    // warehouse inventory, and only when CheckInventoryInPreSale is on.
                    if (!activity.order.AsPresale)
                        t.Line.Product.UpdateInventory(_currentadjVal - _adjVal, null);
                    else
                    {
                        if (Config.CheckInventoryInPreSale)
                            t.Line.Product.UpdateWarehouseInventory(_currentadjVal - _adjVal, null);
                    }

                    Save(t.Line);

                    activity.UpdateUI();

                    // Keeps the cached row value equal to the stored field so the refresh below
                    // shows the new adjustment.
                    batteryValues[t.Position].Adj = edit.Text;

                    NotifyDataSetChanged();
                });

                builder.SetNegativeButton(activity.GetString(Resource.String.cancel), delegate (object sender1, DialogClickEventArgs e1)
                {
                });

                // The dialog closes only through OK or Cancel, and Cancel leaves every value
                // unchanged.
                builder.SetCancelable(false);

                var dialog = builder.Create();
                dialog.Show();

                // Keeps the soft keyboard open for the numeric field once the dialog is showing.
                dialog.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);
            }

            /// <summary>
            /// Opens the separate adjustment screen for this detail instead of an inline dialog:
            /// with no stored value it passes "adjQty" = 1, otherwise it passes the stored string
            /// as "adjValue".
            /// </summary>
            protected override void AdjustmentHandler(object sender)
            {
                var b = sender as Button;
                T1 t = b.Tag as T1;

                string adjValueStr = DrameTia.DataAccess.GetSingleUDF("adjustedQty", t.Line.Detail.ExtraFields);

                if (string.IsNullOrEmpty(adjValueStr))
                {
                    var intent = new Intent(activity, typeof(ConsAdjustmentActivity));
                    intent.PutExtra("adjQty", 1);
                    intent.PutExtra("orderId", Order.OrderId);
                    intent.PutExtra("detailId", t.Line.Detail.OrderDetailId);
                    activity.StartActivity(intent);
                    return;
                }

                Intent newIntent = new Intent(activity, typeof(ConsAdjustmentActivity));
                newIntent.PutExtra("adjValue", adjValueStr);
                newIntent.PutExtra("orderId", Order.OrderId);
                newIntent.PutExtra("detailId", t.Line.Detail.OrderDetailId);
                activity.StartActivity(newIntent);
            }

            public float GetTotalSold()
            {
                // Sums Sold over every line, par and non-par alike.
                return StructList.Sum(x => x.Sold);
            }


            /// <summary>
            /// Counts only non-par lines, using NewValue once a line is Updated and OldValue before
            /// that; e.g. an updated line (new 4, old 6) plus an untouched line (old 3) give 7.
            /// </summary>
            public float GetLeftInCons()
            {
                return StructList.Sum(x => (!x.FromPar ? (x.Updated ? x.NewValue : x.OldValue) : 0));
            }

            /// <summary>
            /// Mirror of GetLeftInCons that counts only par lines.
            /// </summary>
            public float GetLeftInPar()
            {
                return StructList.Sum(x => (x.FromPar ? (x.Updated ? x.NewValue : x.OldValue) : 0));
            }

            /// <summary>
            /// Copies each line's working values into its OrderDetail, then saves the order once
            /// after all lines are written.
            /// </summary>
            public void UpdateDetails()
            {
                foreach (var line in StructList)
                {
                    if (line.FromPar)
                    {
                        // A par line is first written as a plain sale of Sold, with both flags
                        // reset.
                        line.Detail.Qty = line.Sold;
                        line.Detail.IsCredit = line.Detail.Damaged = false;
                        // Only when nothing was sold does the line become a credit: returns take
                        // precedence over damaged. For example, Sold 0, Return 2 and Damaged 1
                        // give Qty 2 as a non-damaged credit, and the damaged count is dropped.
                        if (line.Detail.Qty == 0)
                        {
                            if (line.Return > 0)
                            {
                                line.Detail.Qty = line.Return;
                                line.Detail.IsCredit = true;
                                line.Detail.Damaged = false;
                            }
                            else if (line.Damaged > 0)
                            {
                                line.Detail.Qty = line.Damaged;
                                line.Detail.IsCredit = true;
                                line.Detail.Damaged = true;
                            }
                        }
                    }
                    else if (!line.FromPar)
                    {
                        // Non-par lines deliver the picked quantity and keep their existing credit
                        // and damaged flags.
                        line.Detail.Qty = line.Picked;
                    }

                    line.Detail.Price = line.Price;

                    // Rotation and adjustment quantities are added on top of the base quantity
                    // only when IncludeRotationInDelivery is on.
                    if (Config.IncludeRotationInDelivery)
                    {
                        var rotatedValStr = DataAccess.GetSingleUDF("rotatedQty", line.Detail.ExtraFields);
                        if (!string.IsNullOrEmpty(rotatedValStr))
                        {
                            var rotValue = int.Parse(rotatedValStr);

                            line.Detail.Qty += rotValue;
                        }

                        var adj = DataAccess.GetSingleUDF("adjustedQty", line.Detail.ExtraFields);
                        if (!string.IsNullOrEmpty(adj))
                        {
                            // With CoreAsCredit the whole field is parsed as one integer;
                            // otherwise each comma-separated entry counts as one unit, so "3,7"
                            // adds 2.
                            var aux = adj.Split(',');
                            if (Config.CoreAsCredit)
                                line.Detail.Qty += int.Parse(adj);
                            else
                                line.Detail.Qty += aux.Length;
                        }                        
                    }
                }

                // Single save after the loop, so all details are persisted together.
                Order.Save();
            }

            /// <summary>
            /// Runs only when the product's hidden fields name a "core" product that exists in
            /// Product.Products. It records the line's Sold amount as "coreQty" and mirrors it into
            /// the row cache.
            /// </summary>
            private void UpdateCores(T1 t)
            {
                var coreData = t.Line.Product.NonVisibleExtraFields.FirstOrDefault(x => x.Item1 == "core");

                if (coreData == null)
                    return;

                Product coreProduct = null;
                if (coreData != null)
                {
                    coreProduct = Product.Products.FirstOrDefault(x => x.ProductId.ToString() == coreData.Item2);

                    if (coreProduct == null)
                        return;
                }

                var coreValueOldStr = DataAccess.GetSingleUDF("coreQty", t.Line.Detail.ExtraFields);
                float coreValueOld = 0;
                float.TryParse(coreValueOldStr, out coreValueOld);

                t.Line.Detail.ExtraFields = DataAccess.SyncSingleUDF("coreQty", t.Line.Sold.ToString(), t.Line.Detail.ExtraFields);

                // A line becomes counted here only if CoreAsCredit or AddCoreBalance is on;
                // otherwise its counted state is left as it was.
                if (!t.Line.Counted)
                {
                    if (Config.CoreAsCredit || Config.AddCoreBalance)
                    {
                        t.Line.Counted = true;
                    }
                }                

                batteryValues[t.Position].Core = t.Line.Sold.ToString();
            }

            /// <summary>
            /// Per-row holder stored in each button's Tag, which takes a Java object, so that click
            /// handlers can recover the row's line and position.
            /// </summary>
            protected class T1 : Java.Lang.Object
            {
                public Button NewValue { get; set; }
                public Button Counted { get; set; }
                public Button Sold { get; set; }
                public Button Other { get; set; }

                public Button More { get; set; }

                public ConsStruct Line { get; set; }
                public int Position { get; set; }
            }
        }

        /// <summary>
        /// Variant adapter that reuses the par-level row layout but hides its count columns and
        /// offers line actions through a menu.
        /// </summary>
        private class ConsignmentBetaAdapter : ConsParAdapter
        {
            public ConsignmentBetaAdapter(FullConsignmentActivity context, List<OrderDetail> productWithInventoryList)
                : base(context, productWithInventoryList)
            {
            }

            protected override View GetParLevelView(int position, View convertView, ViewGroup parent)
            {
                View view = base.GetParLevelView(position, convertView, parent);
                TextView counted = view.FindViewById<TextView>(Resource.Id.counted);
                TextView sold = view.FindViewById<TextView>(Resource.Id.sold);
                TextView other = view.FindViewById<TextView>(Resource.Id.other);
                TextView pick = view.FindViewById<TextView>(Resource.Id.pick);
                Button newV = view.FindViewById<Button>(Resource.Id.newValue);
                Button soldV = view.FindViewById<Button>(Resource.Id.soldValue);                

                // Invisible rather than Gone keeps the hidden views' space in the layout, so the
                // remaining columns stay in place.
                counted.Visibility = sold.Visibility = other.Visibility = pick.Visibility = newV.Visibility = soldV.Visibility = ViewStates.Invisible;

                return view;
            }

            /// <summary>
            /// Builds the option list from the line's state and the product's hidden fields, then
            /// runs the chosen action when OK is pressed.
            /// </summary>
            protected override void More_Click(object sender, EventArgs e)
            {
                var b = sender as Button;
                T1 t = b.Tag as T1;

                AlertDialog.Builder builder = new AlertDialog.Builder(activity);
                builder.SetTitle(activity.GetString(Resource.String.other_options));

                List<String> modules = new List<string>();

                modules.Add(activity.GetString(Resource.String.details));

                // A custom line is offered only from a non-par line whose product has no par line
                // yet; the next check is the reverse case for adding a consignment line.
                if (!t.Line.FromPar && !StructList.Any(x => x.Product.ProductId == t.Line.Product.ProductId && x.FromPar))
                {
                    modules.Add(activity.GetString(Resource.String.add_custom_line));
                }

                if (t.Line.FromPar && !StructList.Any(x => x.Product.ProductId == t.Line.Product.ProductId && !x.FromPar))
                {
                    modules.Add(activity.GetString(Resource.String.add_consignment_line));
                }

                // Battery options appear only when UseBattery is on and the hidden field points to
                // a product present in Product.Products.
                if (DrameTia.Config.UseBattery)
                {
                    var rotationId = t.Line.Product.NonVisibleExtraFields.FirstOrDefault(x => x.Item1 == "rotated");
                    if (rotationId != null)
                    {
                        Product rotationProduct = Product.Products.FirstOrDefault(x => x.ProductId.ToString() == rotationId.Item2);
                        if (rotationProduct != null)
                            modules.Add(activity.GetString(Resource.String.rotation));
                    }

                    var adjId = t.Line.Product.NonVisibleExtraFields.FirstOrDefault(x => x.Item1 == "adjustment");
                    if (adjId != null)
                    {
                        Product adjustmentProduct = Product.Products.FirstOrDefault(x => x.ProductId.ToString() == adjId.Item2);
                        if (adjustmentProduct != null)
                            modules.Add(activity.GetString(Resource.String.Adjustment));
                    }

                    var coreId = t.Line.Product.NonVisibleExtraFields.FirstOrDefault(x => x.Item1 == "core");
                    if (coreId != null)
                    {
                        // Core is offered for par lines, or for consignment lines whose count has
                        // dropped below the old value.
                        if (t.Line.FromPar || t.Line.Count < t.Line.OldValue)
                        {
                            Product coreProduct = Product.Products.FirstOrDefault(x => x.ProductId.ToString() == coreId.Item2);
                            if (coreProduct != null)
                                modules.Add(activity.GetString(Resource.String.core));
                        }
                    }
                }

                // Deletion is offered only for par lines that started with an old value of 0.
                if (t.Line.FromPar && t.Line.OldValue == 0)
                    modules.Add(activity.GetString(Resource.String.delete_line));

                // Captured by both delegates; -1 means no item was picked, and OK then does
                // nothing beyond recording the position.
                int which = -1;

                builder.SetSingleChoiceItems(modules.ToArray(), -1, delegate (object s1, DialogClickEventArgs e1)
                {
                    which = e1.Which;
                });

                builder.SetCancelable(false);

                builder.SetPositiveButton(activity.GetString(Resource.String.ok), delegate (object s1, DialogClickEventArgs e1)
                {
                    // Set before dispatch, even when no item was chosen, so the handlers and the
                    // activity see the tapped row.
                    activity.currentPosition = t.Position;

                    if (which > -1)
                    {
                        // Dispatch compares the chosen label text against the same resource
                        // strings used to build the list.
                        if (modules[which] == activity.GetString(Resource.String.details))
                        {
                            GoToProductDetails(sender);
                        }
                        else if (modules[which] == activity.GetString(Resource.String.add_custom_line))
                        {
                            AddCustomLine(sender);
                        }
                        else if (modules[which] == activity.GetString(Resource.String.add_consignment_line))
                        {
                            AddConsignmentLine(sender);
                        }
                        else if (modules[which] == activity.GetString(Resource.String.delete_line))
                        {
                            DeleteLine(sender);
                        }
                        else if (modules[which] == activity.GetString(Resource.String.rotation))
                        {
                            RotateHandler(sender);
                        }
                        else if (modules[which] == activity.GetString(Resource.String.Adjustment))
                        {
                            // With CoreAsCredit the adjustment is edited inline in a dialog;
                            // otherwise it is edited on the separate adjustment screen.
                            if (DrameTia.Config.CoreAsCredit)
                                AdjustmentConfigHandler(sender);
                            else
                            AdjustmentHandler(sender);
                        }
                        else
                        {
                            // Any label not matched above ends here, which covers the core option.
                            CoreHandler(sender);
                        }
                    }
                });

                builder.SetNegativeButton(activity.GetString(Resource.String.cancel), delegate (object s1, DialogClickEventArgs e1)
                {
                });

                var dialog = builder.Create();
                dialog.Show();
            }
        }
    }
}
