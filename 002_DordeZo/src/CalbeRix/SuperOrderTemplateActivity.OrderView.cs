/*
 * Builds each row of the order template list and handles taps on it. GetOrderView reuses or
 * inflates a cell and fills it from the LineStruct at that position: product name, stock, price,
 * and five quantity buttons for sold, returned, damaged, counted and next delivery. It enables or
 * hides parts of the row based on Config flags, the order state and blocked products, and shows a
 * suggested quantity from the client projection. GetSoldByCustomer and GetNextValue turn the
 * line's quantities into base-unit figures for two labels. The buttons' Tags carry the line or one
 * of its sub-lines so that shared click handlers know which data was tapped. When
 * SyteRaCustomization is on, drawing a row can also add a detail to the order and save it.
 */
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Util;
using Android.Views;
using Android.Widget;
using Android.App;

using Java.Util;
using DrameTia;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Timers;
using Android.InputMethodServices;
using AlertDialog = Android.App.AlertDialog;
using Java.Interop;
using ElmetroMigration;
using Java.Lang;
using MirevelMigrationApp;

namespace CalbeRix
{
    public partial class SuperOrderTemplateActivity : ElmetroScannerActivity, DatePickerDialog.IOnDateSetListener
    {
        private partial class ListAdapter : ElmeTroTemplateAdapter
        {
            public Android.Views.View GetOrderView(int position, Android.Views.View convertView, Android.Views.ViewGroup parent)
            {
                // Records whether the cell was just inflated; click handlers are attached further
                // down only in that case, because a recycled convertView already has them and
                // adding them again would run each handler several times per tap.
                bool newView = (convertView == null);
                // Reuses the cell the list hands back when there is one; otherwise it inflates a
                // new one with attachToRoot false, since the ListView attaches rows itself.
                View view = convertView ?? activity.LayoutInflater.Inflate(Resource.Layout.order_template_cell, parent, false);

                TextView prodName = view.FindViewById<TextView>(Resource.Id.prodName);
                TextView stockLabel = view.FindViewById<TextView>(Resource.Id.stockLabel);
                TextView priceLabel = view.FindViewById<TextView>(Resource.Id.priceLabel);
                TextView soldByCustomer = view.FindViewById<TextView>(Resource.Id.soldByCustomer);

                Button moreButton = view.FindViewById<Button>(Resource.Id.moreButton);
                TextView nextValueLabel = view.FindViewById<TextView>(Resource.Id.nextDeliveryQtyValue);

                Button damagedButton = view.FindViewById<Button>(Resource.Id.dumpedButton);
                Button returnButton = view.FindViewById<Button>(Resource.Id.returnedButton);
                Button countedButton = view.FindViewById<Button>(Resource.Id.countedButton);
                Button soldButton = view.FindViewById<Button>(Resource.Id.soldButton);
                Button nextDelButton = view.FindViewById<Button>(Resource.Id.nextDelQtyButton);

                LinearLayout invoiceLayout = view.FindViewById<LinearLayout>(Resource.Id.invoiceLayout);
                LinearLayout imgLayout = view.FindViewById<LinearLayout>(Resource.Id.returnLayout);
                LinearLayout dumpedLayout = view.FindViewById<LinearLayout>(Resource.Id.dumpedLayout);
                LinearLayout countLayout = view.FindViewById<LinearLayout>(Resource.Id.countLayout);
                LinearLayout nextLayout = view.FindViewById<LinearLayout>(Resource.Id.nextLayout);
                LinearLayout soldLayout = view.FindViewById<LinearLayout>(Resource.Id.soldLayout);

                TextView txtPrevious = view.FindViewById<TextView>(Resource.Id.previousLabel);
                TextView txtReturn = view.FindViewById<TextView>(Resource.Id.returnedLabel);
                TextView txtCounted = view.FindViewById<TextView>(Resource.Id.countedLabel);
                TextView txtDamaged = view.FindViewById<TextView>(Resource.Id.damagedLabel);
                TextView txtNext = view.FindViewById<TextView>(Resource.Id.nextlabel);

                TextView txtInvoice = view.FindViewById<TextView>(Resource.Id.invoiceLabel);

                if (DrameTia.Config.HidePriceInTransaction)
                    priceLabel.Visibility = ViewStates.Gone;

                // Presale orders label the invoice section with the "ordered" string instead of
                // "invoice".
                if (Order.AsPresale)
                    txtInvoice.Text = activity.GetString(Resource.String.ordered);
                else
                    txtInvoice.Text = activity.GetString(Resource.String.invoice);

                LinearLayout line1 = view.FindViewById<LinearLayout>(Resource.Id.line1);

                LineStruct line = Source[position];

                prodName.Text = line.Product.Name;
                // Presale rows show warehouse inventory, and other rows show CurrentInventory. In
                // both cases zero or negative stock is drawn in red and positive stock in a fixed
                // RGB color.
                if (Order.AsPresale)
                {
                    stockLabel.Text = activity.GetString(Resource.String.on_stock_text) + line.Product.CurrentWarehouseInventory.ToString();

                    if (line.Product.CurrentWarehouseInventory <= 0)
                        stockLabel.SetTextColor(Android.Graphics.Color.Red);
                    else
                    {
                        stockLabel.SetTextColor(new Android.Graphics.Color(1,124,186));
                    }
                }
                else
                {
                    stockLabel.Text = activity.GetString(Resource.String.in_stock_text) + line.Product.CurrentInventory.ToString();

                    if (line.Product.CurrentInventory <= 0)
                        stockLabel.SetTextColor(Android.Graphics.Color.Red);
                    else
                    {
                        stockLabel.SetTextColor(new Android.Graphics.Color(1, 124, 186));
                    }
                }

                if (DrameTia.Config.HideProdOnHand)
                    stockLabel.Visibility = ViewStates.Invisible;


                // The price is formatted with the "C" currency format of the current culture and
                // is drawn green when it comes from a special price.
                priceLabel.Text = activity.GetString(Resource.String.price_label) + line.Sold.Price.ToString("C");
                if (line.Sold.IsPriceFromSpecial)
                    priceLabel.SetTextColor(Android.Graphics.Color.Green);
                else
                    priceLabel.SetTextColor(Android.Graphics.Color.Black);




                // All sections are set back to Visible before the checks below hide some of them,
                // because a recycled cell may still have sections hidden by the row it showed
                // before.
                nextLayout.Visibility = countLayout.Visibility = imgLayout.Visibility = invoiceLayout.Visibility = dumpedLayout.Visibility = soldLayout.Visibility = line1.Visibility = ViewStates.Visible;

                bool blocked = blockedProds.Contains(line.Product.ProductId);

                // With LanteLioCustomization, the code scans every non-voided order of this client
                // for details of this product that carry a non-empty countedQty field. The flag
                // takes its value from the last such detail found: false if that detail belongs to
                // the current order or credit, true if it belongs to any other order.
                bool alreadyCounted = false;
                if (DrameTia.Config.LanteLioCustomization)
                {
                    var lstOrders = DrameTia.Order.Orders.Where(x => (!x.Voided && ((x.Client.ClientId == Order.Client.ClientId)))).ToList();

                    foreach (var order in lstOrders)
                    {
                        var lst = order.Details.Where(x => ((x.Product.ProductId == line.Product.ProductId))).ToList();
                        foreach (var det in lst)
                        {
                            var count = DataAccess.GetSingleUDF("countedQty", det.ExtraFields);
                            if (!string.IsNullOrEmpty(count))
                            {
                                if (order == activity._order || order == activity._credit)
                                    alreadyCounted = false;
                                else
                                    alreadyCounted = true;
                            }
                        }
                    }
                }

                // Every editing button needs an unlocked sales order, a line that is not a related
                // line, and a product that is not in blockedProds. The counted button also needs
                // the product not to be counted on another order of this client.
                soldButton.Enabled = !Order.Sales.Locked() && !line.IsRelatedLine && !blocked;
                returnButton.Enabled = !Order.Sales.Locked() && !line.IsRelatedLine && !blocked;
                damagedButton.Enabled = !Order.Sales.Locked() && !line.IsRelatedLine && !blocked;
                countedButton.Enabled = !Order.Sales.Locked() && !line.IsRelatedLine && !blocked && !alreadyCounted;
                nextDelButton.Enabled = !Order.Sales.Locked() && !line.IsRelatedLine && !blocked;

                // A DefaultCreditDetType of "dump", in any letter case, hides the returns section,
                // and any other non-empty value hides the damaged section. An empty value leaves
                // both visible.
                if (!string.IsNullOrEmpty(DrameTia.Config.DefaultCreditDetType))
                {
                    if (DrameTia.Config.DefaultCreditDetType.ToLower() == "dump")
                    {
                        imgLayout.Visibility = ViewStates.Gone;
                    }
                    else
                    {
                        dumpedLayout.Visibility = ViewStates.Gone;
                    }
                }

                // The next-delivery section is hidden when there is no Projection and on presale
                // orders.
                if (Projection == null || Order.AsPresale)
                    nextLayout.Visibility = ViewStates.Gone;

                
                // Missing sub-lines count as 0. Counted falls back to Previous when no counted
                // detail exists, so an uncounted product shows its previous quantity as counted.
                float previous = line.Previous;
                float dump = line.Damaged != null ? line.Damaged.Qty : 0;
                float ret = line.Returns != null ? line.Returns.Qty : 0;
                float counted = line.Counted.OrderDetail != null ? line.Counted.Qty : line.Previous;
                float sold = line.Sold != null ? line.Sold.Qty : 0;
                float ordered = line.Ordered != null ? line.Ordered.Qty : 0;


                // With SyteRaCustomization, a line that has a previous quantity but no count gets
                // an automatic count of zero. The code creates a credit detail flagged as damaged,
                // adds it to the order, stores "0" in its countedQty field, sets the default UoM
                // and saves the order. Because the detail then exists, this runs only once per
                // line. For example, with previous 5 and no count, the button shows 0 instead of
                // 5.
                if (previous > 0 && line.Counted.OrderDetail == null && DrameTia.Config.SyteRaCustomization)
                {
                   
                    float countedParam = 0;

                    if (line.Counted.OrderDetail == null)
                    {
                        line.Counted.OrderDetail = new OrderDetail(line.Product, 0, Order.Credit);

                        line.Counted.OrderDetail.IsCredit = true;
                        line.Counted.OrderDetail.Damaged = true;

                        Order.AddDetail(line.Counted.OrderDetail);
                    }

                    // uom stays null when the product has no units or none of them is marked
                    // IsDefault.
                    UnitOfMeasure uom = null;
                    if (line.Product.UnitOfMeasures.Count() > 0)
                        uom = line.Product.UnitOfMeasures.FirstOrDefault(x => x.IsDefault);

                    line.Counted.OrderDetail.ExtraFields = DrameTia.DataAccess.SyncSingleUDF("countedQty", countedParam.ToString(), line.Counted.OrderDetail.ExtraFields);

                    line.Counted.Qty = countedParam;
                    line.Counted.UoM = uom;

                    Order.Save();

                    counted = countedParam;
                }

                // These two labels use the derived figures, which are converted to base units
                // through each UoM's Conversion. The buttons below show the raw quantities without
                // conversion.
                soldByCustomer.Text = activity.GetString(Resource.String.sold_by_text) + GetSoldByCustomer(line).ToString();
                nextValueLabel.Text = activity.GetString(Resource.String.next_qty_label) + GetNextValue(line).ToString();

                txtPrevious.Text = previous.ToString();

                // A button shows "+" when its sub-line has no OrderDetail yet, and the entered
                // quantity once a detail exists.
                damagedButton.Text = line.Damaged.OrderDetail != null ? dump.ToString() : "+";
                returnButton.Text = line.Returns.OrderDetail != null ? ret.ToString() : "+";
                countedButton.Text = line.Counted.OrderDetail != null ? counted.ToString() : "+";
                soldButton.Text = line.Sold.OrderDetail != null ? sold.ToString() : "+";
                nextDelButton.Text = line.Ordered.OrderDetail != null ? ordered.ToString() : "+";

                // The Tags are set again on every bind because a recycled cell now shows a
                // different line. LineHandler_Click and the other handlers read the tapped
                // sub-line or line from them.
                soldButton.Tag = line.Sold;
                returnButton.Tag = line.Returns;
                damagedButton.Tag = line.Damaged;
                moreButton.Tag = line;
                countedButton.Tag = line.Counted;
                prodName.Tag = line;
                nextDelButton.Tag = line.Ordered;

                if (newView)
                {
                    soldButton.Click += LineHandler_Click;
                    returnButton.Click += LineHandler_Click;
                    damagedButton.Click += LineHandler_Click;
                    moreButton.Click += More_Click;
                    countedButton.Click += CountedButton_Click;
                    nextDelButton.Click += NextDelQtyHandler_Click;
                    prodName.Click += ProdName_Click;
                }

                // Highlights the row at activity.currentPosition; -1 means no row is selected.
                if (activity.currentPosition != -1 && activity.currentPosition == position)
                {
                    view.SetBackgroundResource(Resource.Drawable.listselector_selected);
                }
                else
                    view.SetBackgroundResource(Resource.Drawable.back3);

                // Each section label turns orange when the line marks that section as required,
                // and black otherwise, so recycled cells do not keep an old color.
                if (line.InvoiceRequired)
                    txtInvoice.SetTextColor(activity.Resources.GetColor(Resource.Color.orange));
                else
                    txtInvoice.SetTextColor(Android.Graphics.Color.Black);

                if (line.ReturnRequired)
                    txtReturn.SetTextColor(activity.Resources.GetColor(Resource.Color.orange));
                else
                    txtReturn.SetTextColor(Android.Graphics.Color.Black);

                if (line.DumpRequired)
                    txtDamaged.SetTextColor(activity.Resources.GetColor(Resource.Color.orange));
                else
                    txtDamaged.SetTextColor(Android.Graphics.Color.Black);

                if (line.CountRequired)
                    txtCounted.SetTextColor(activity.Resources.GetColor(Resource.Color.orange));
                else
                    txtCounted.SetTextColor(Android.Graphics.Color.Black);

                if (line.NextDeliveryRequired)
                    txtNext.SetTextColor(activity.Resources.GetColor(Resource.Color.orange));
                else
                    txtNext.SetTextColor(Android.Graphics.Color.Black);

                var txtSuggestedQty = view.FindViewById<TextView>(Resource.Id.txtSuggestedQty);

                // The suggested quantity is 0 when the activity has no clientProjection.
                double suggestedQty = activity.clientProjection != null ? activity.clientProjection.GetProjectionForProduct(line.Product) : 0;

                // This is shown only when projections are not being generated and a positive
                // suggestion exists. A ClientProjectionDetail for this client and product dated
                // today replaces the projected value. The value is then divided by the default
                // unit's Conversion. When the default unit differs from the base unit, the
                // base-unit suggestion is added in parentheses. For example, suggestion 24 with a
                // default unit of Conversion 12 gives "2 <default> (24 <base>)".
                if (!DrameTia.Config.GenerateProjection && suggestedQty > 0)
                {
                    double projected = suggestedQty;

                    var det = ClientProjectionDetail.List.FirstOrDefault(x => x.client.ClientId == activity._order.Client.ClientId && x.productId == line.Product.ProductId && x.when.Date == DateTime.Now.Date);

                    if (det != null)
                        projected = det.qty;

                    var base1 = line.Product.UnitOfMeasures.FirstOrDefault(x => x.IsDefault);

                    var baseBase = line.Product.UnitOfMeasures.FirstOrDefault(x => x.IsBase);

                    if (base1 != null)
                        projected /= base1.Conversion;

                    var strConverted = string.Format("{0} {1}", projected, base1 != null ? base1.Name : "");
                    if (base1 != null && baseBase != null && base1.Id != baseBase.Id)
                        strConverted += string.Format(" ({0} {1})", suggestedQty, baseBase != null ? baseBase.Name : "");


                    txtSuggestedQty.Text = "Suggested Qty: " + strConverted;
                }
                else
                    txtSuggestedQty.Text = "";
                return view;
            }
            /// <summary>
            /// Estimates the quantity the customer sold since the last visit: previous minus
            /// damaged, returned and counted, with each sub-quantity multiplied by its UoM
            /// Conversion when one is set. Counted falls back to Previous. The result is clamped at
            /// 0. For example, previous 10, damaged 1, returned 2 and counted 4 (no UoMs) gives 3.
            /// With no count the result is 0, because counted equals previous.
            /// </summary>
            public float GetSoldByCustomer(LineStruct line)
            {
                float previous = line.Previous;
                float damaged = line.Damaged.Qty;
                if (line.Damaged.UoM != null)
                    damaged = line.Damaged.Qty * line.Damaged.UoM.Conversion;

                float ret = line.Returns.Qty;
                if (line.Returns.UoM != null)
                    ret = line.Returns.Qty * line.Returns.UoM.Conversion;

                float counted = line.Counted.OrderDetail != null ? line.Counted.Qty : line.Previous;
                if (line.Counted.UoM != null)
                    counted = counted * line.Counted.UoM.Conversion;

                float sold = line.Sold.Qty;
                if (line.Sold.UoM != null)
                    sold = line.Sold.Qty * line.Sold.UoM.Conversion;

                float ordered = line.Ordered.Qty;
                if (line.Ordered.UoM != null)
                    ordered = line.Ordered.Qty * line.Ordered.UoM.Conversion;

                // With LanteLioCustomization, returns and damages that other non-voided orders of
                // this client hold for this product are added in. Only details without a
                // countedQty field count. A non-damaged credit detail adds to returns and a
                // damaged detail adds to damaged. These quantities are added as they are, with no
                // UoM conversion.
                if (DrameTia.Config.LanteLioCustomization)
                {
                    var lstOrders = DrameTia.Order.Orders.Where(x => x != activity._order && !x.Voided && x.Client.ClientId == Order.Client.ClientId).ToList();

                    foreach (var order in lstOrders)
                    {
                        var lst = order.Details.Where(x => ((x.Product.ProductId == line.Product.ProductId))).ToList();
                        foreach (var det in lst)
                        {
                            var count = DataAccess.GetSingleUDF("countedQty", det.ExtraFields);
                            if (string.IsNullOrEmpty(count))
                            {
                                if (det.IsCredit && !det.Damaged)
                                    ret += det.Qty;
                                if (det.Damaged)
                                    damaged += det.Qty;
                            }
                        }
                    }
                }

                if (((previous - damaged - ret - counted) > 0))
                    return previous - damaged - ret - counted;
                else
                    return 0;
            }
            /// <summary>
            /// Gives the next-delivery figure as counted (or previous when there is no count) plus
            /// sold, both in base units and clamped at 0. For example, a count of 2 in a unit with
            /// Conversion 12 plus 6 sold with no UoM gives 30.
            /// </summary>
            public float GetNextValue(LineStruct line)
            {
                float counted = line.Counted.OrderDetail != null ? line.Counted.Qty : line.Previous;
                if (line.Counted.UoM != null)
                    counted = counted * line.Counted.UoM.Conversion;

                float sold = line.Sold.Qty;
                if (line.Sold.UoM != null)
                    sold = line.Sold.Qty * line.Sold.UoM.Conversion;

                if (((counted + sold) > 0))
                    return counted + sold;
                else
                    return 0;
            }

            /// <summary>
            /// The product name's Tag holds the whole LineStruct. The menu offers details and sales
            /// history, plus delete for lines that are not related lines.
            /// </summary>
            void ProdName_Click(object sender, EventArgs e)
            {
                LineStruct line = (sender as TextView).Tag as LineStruct;

                AlertDialog.Builder builder = new AlertDialog.Builder(activity);
                builder.SetTitle(activity.GetString(Resource.String.chooseAnOption));

                List<string> modules = new List<string>();
                modules.Add(activity.GetString(Resource.String.prod_details));
                modules.Add(activity.GetString(Resource.String.product_sales_history));

                if (!line.IsRelatedLine)
                    modules.Add(activity.GetString(Resource.String.deleteProd));

                builder.SetItems(modules.ToArray(), (s1, e1) =>
                {
                    if (e1.Which != -1)
                    {
                        // The chosen item is matched by comparing the localized strings. Any item
                        // after the first two means delete, and that item only exists for lines
                        // that are not related lines.
                        if (modules[e1.Which] == activity.GetString(Resource.String.prod_details))
                        {
                            GoToProductDetails(line.Product);
                        }
                        else if (modules[e1.Which] == activity.GetString(Resource.String.product_sales_history))
                        {
                            GoToSalesHistory(line.Product);
                        }
                        else
                        {
                            DeleteLine(line);
                        }
                    }
                });

                // The cancel button only closes the menu. SetCancelable(false) stops the back key
                // or an outside tap from closing it, so the user must pick an item or cancel.
                builder.SetNegativeButton(activity.GetString(Resource.String.dialog_cancel), (b, c) => { });

                builder.SetCancelable(false);

                var dlg = builder.Create();
                dlg.Show();
            }

            /// <summary>
            /// Shows the same menu as ProdName_Click, opened from the more button, whose Tag also
            /// holds the whole LineStruct. A change to one menu must be made in the other as well.
            /// </summary>
            void More_Click(object sender, EventArgs e)
            {
                LineStruct line = (sender as Button).Tag as LineStruct;

                AlertDialog.Builder builder = new AlertDialog.Builder(activity);
                builder.SetTitle(activity.GetString(Resource.String.chooseAnOption));

                List<string> modules = new List<string>();
                modules.Add(activity.GetString(Resource.String.prod_details));
                modules.Add(activity.GetString(Resource.String.product_sales_history));

                if (!line.IsRelatedLine)
                    modules.Add(activity.GetString(Resource.String.deleteProd));

                builder.SetItems(modules.ToArray(), (s1, e1) =>
                {
                    if (e1.Which != -1)
                    {
                        if (modules[e1.Which] == activity.GetString(Resource.String.prod_details))
                        {
                            GoToProductDetails(line.Product);
                        }
                        else if (modules[e1.Which] == activity.GetString(Resource.String.product_sales_history))
                        {
                            GoToSalesHistory(line.Product);
                        }
                        else
                        {
                            DeleteLine(line);
                        }
                    }
                });

                builder.SetNegativeButton(activity.GetString(Resource.String.dialog_cancel), (b, c) => { });

                builder.SetCancelable(false);

                var dlg = builder.Create();
                dlg.Show();
            }

            /// <summary>
            /// Opens product details with the client and product ids as extras. The using block
            /// disposes the managed Intent wrapper after StartActivity has been called.
            /// </summary>
            public void GoToProductDetails(Product product)
            {
                using (Intent intent = new Intent(activity, typeof(ProductDetailsActivity)))
                {
                    intent.PutExtra("clientId", Order.Client.ClientId);
                    intent.PutExtra("productId", product.ProductId);
                    activity.StartActivity(intent);
                }
            }

            /// <summary>
            /// Opens SalesHistoryActivity when projections are generated, and
            /// ProjectionSalesHistoryActivity otherwise. It uses the "productIdIntent" and
            /// "clientIdIntent" keys, unlike the keys GoToProductDetails uses.
            /// </summary>
            public void GoToSalesHistory(DrameTia.Product product)
            {
                Intent intent = new Intent(activity, typeof(SalesHistoryActivity));
                if (!Config.GenerateProjection)
                    intent = new Intent(activity, typeof(ProjectionSalesHistoryActivity));

                intent.PutExtra("productIdIntent", product.ProductId);
                intent.PutExtra("clientIdIntent", Order.Client.ClientId);
                // The sales order id is passed only to SalesHistoryActivity, the target when
                // GenerateProjection is on.
                if (Config.GenerateProjection)
                    intent.PutExtra("orderIdIntent", Order.Sales.OrderId);

                activity.StartActivity(intent);
            }
        }
    }
}
