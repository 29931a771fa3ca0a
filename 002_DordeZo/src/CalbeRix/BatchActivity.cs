/*
 * Drives one customer visit: it loads a Batch named by the launching intent, lists its orders with
 * a checkbox per row, and lets the user print, DEX, finalize, void, reship or clock out the
 * checked orders, or create new orders from the options menu. OnCreate resolves the batch, may
 * split deliveries by department and deducts inventory once per order line. OnResume binds the
 * OrdersAdapter, and UpdateStates sets the button states and totals. Checked rows live in
 * adapter.MarkedList, which is index-aligned with adapter.Source and cleared whenever the adapter
 * reloads. The canGetOut and preOrderPrinted flags are mirrored into a persisted ActivityState
 * record so the screen can be restored.
 */
using System;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using System.Threading;
using System.IO;

using Android.App;
using Android.OS;
using Android.Views;
using Android.Widget;
using DrameTia;
using Android.Content;
using Android.Util;
using Android.Views.InputMethods;
using Android.Graphics.Pdf;
using Android.Graphics;
using SocketMobile.Capture;
using Android.Gms.Tasks;
using System.Security.Cryptography;
using Android.Bluetooth;
using Android.Telecom;
using Microsoft.AppCenter.Crashes;



namespace CalbeRix
{
    /// <summary>
    /// Single-top launch mode means an intent aimed at an instance already on top of the stack
    /// reuses it instead of stacking a second batch screen, so OnCreate does not run again in that
    /// case.
    /// </summary>
    [Activity(Label = "@string/customerBatch", MainLauncher = false, LaunchMode = Android.Content.PM.LaunchMode.SingleTop)]
    public class BatchActivity : ElmetroActivity, IDexHandler
    {
        public const string BatchIntent = "BatchId";
        const string PreOrderPrintedIntent = "PreOrderPrintedIntent";
        const string CanGetOutIntent = "CanGetOutIntent";
        public const string GoToOrderIntent = "GoToOrderIntent";
        /// <summary>
        /// The intent filter, the DEX receiver and its listener exist only when Config.DexAvailable
        /// is on; OnDestroy unregisters the listener, clears the receiver's back-reference to this
        /// activity and disposes all three.
        /// </summary>
        Android.Content.IntentFilter filter;
        DexReceiver handler;
        DexClientListener mDexClientListener;
        /// <summary>
        /// Captured each time the activity is created. ClockOut stores this value as
        /// batch.ClockedIn, so the saved clock-in is the creation time of the screen instance that
        /// clocks out, while the label in OnCreate shows the batch's existing ClockedIn.
        /// </summary>
        DateTime possibleClockIn;
        Batch batch;
        /// <summary>
        /// Set after a successful print, either from the incoming extra or from PrintLabels or
        /// PrintBatch; FinalizeButton_Click refuses to go on without it when
        /// Config.MustPrintPreOrder is on.
        /// </summary>
        bool preOrderPrinted;
        /// <summary>
        /// Starts true, so the user may leave without clocking out until some action calls
        /// CannotGetoutNow; an incoming CanGetOutIntent extra can also set it.
        /// </summary>
        bool canGetOut = true;
        bool isVendor;

        // Buttons
        Button pickButton, dexButton, finalizeButton, voidButton, reshipButton,
            clockOutButton, printLabel;

        // TextViews
        TextView clockInBatch, clockOutBatch,
            amountLabel, qtyLabel, retLabel;

        ListView ordersList;
        OrdersAdapter adapter;
        /// <summary>
        /// Filled at the end of OnCreate with this client's open invoices; CanCreateOrder reads it
        /// every time a creation menu item is chosen.
        /// </summary>
        List<Invoice> openInvoices;
        int goToOrderId;

        /// <summary>
        /// Order matters here: the views are bound first, then the batch is resolved and the method
        /// returns early if it is missing, so every later step may assume batch is set. Department
        /// splitting runs before batch.Orders() is read so the new split orders take part in the
        /// inventory pass. Inventory deduction is guarded per line by detail.Substracted, so
        /// re-creating the activity does not deduct the same line twice.
        /// </summary>
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // Taken before anything else so the recorded clock-in reflects when the visit screen
            // opened rather than when the layout finished loading.
            possibleClockIn = DateTime.Now;

            // Create your application here
            SetContentView(Resource.Layout.BatchActivity);

            pickButton = FindViewById<Button>(Resource.Id.pickButton);
            dexButton = FindViewById<Button>(Resource.Id.dexButton);
            finalizeButton = FindViewById<Button>(Resource.Id.finalizeButton);
            voidButton = FindViewById<Button>(Resource.Id.voidButton);
            reshipButton = FindViewById<Button>(Resource.Id.reshipButton);
            clockOutButton = FindViewById<Button>(Resource.Id.clockOutButton);
            clockInBatch = FindViewById<TextView>(Resource.Id.clockInBatch);
            clockOutBatch = FindViewById<TextView>(Resource.Id.clockOutBatch);
            ordersList = FindViewById<ListView>(Resource.Id.ordersList);
            ordersList = FindViewById<ListView>(Resource.Id.ordersList);
            amountLabel = FindViewById<TextView>(Resource.Id.amountLabel);
            qtyLabel = FindViewById<TextView>(Resource.Id.qtyLabel);
            retLabel = FindViewById<TextView>(Resource.Id.retLabel);
            printLabel = FindViewById<Button>(Resource.Id.printLabel);

            if (Config.HidePriceInTransaction)
            {
                amountLabel.Visibility = ViewStates.Gone;
            }

            // Whenever extras are present they are expected to carry BatchIntent: Get returns null
            // for a missing key and ToString on null throws, and Convert.ToInt32 throws on
            // non-numeric text. The id is matched against the in-memory Batch.List; no match
            // leaves batch null.
            if (this.Intent.Extras != null)
            {
                var batchIdStr = this.Intent.Extras.Get(BatchIntent).ToString();
                int batchId = Convert.ToInt32(batchIdStr);
                batch = Batch.List.FirstOrDefault(x => x.Id == batchId);
            }

            // Without a batch nothing below can run, so the user is sent back to the main screen
            // and OnCreate stops here.
            if (batch == null)
            {
                Logger.CreateLog("entered the BatchActivity with a batch ID that was not found");
                GoBackToMainActivity();
                return;
            }

            // Optional flags arrive as integer text and any value above zero means true, so "1"
            // sets preOrderPrinted and "0" leaves it false. An absent key keeps the field's
            // default, which is false for preOrderPrinted and true for canGetOut.
            if (this.Intent.Extras != null && this.Intent.Extras.Get(PreOrderPrintedIntent) != null)
            {
                preOrderPrinted = Convert.ToInt32(this.Intent.Extras.Get(PreOrderPrintedIntent).ToString()) > 0;
            }

            if (this.Intent.Extras != null && this.Intent.Extras.Get(CanGetOutIntent) != null)
            {
                canGetOut = Convert.ToInt32(this.Intent.Extras.Get(CanGetOutIntent).ToString()) > 0;
            }

            // A positive id makes OnResume open that order's screen once; zero or an absent key
            // means no jump.
            if (this.Intent.Extras != null && this.Intent.Extras.Get(GoToOrderIntent) != null)
            {
                goToOrderId = Convert.ToInt32(this.Intent.Extras.Get(GoToOrderIntent).ToString());
            }

            Title = batch.Client.ClientName;

            // The label-print button starts hidden and only appears when the client has an extra
            // property named printretaillabels, compared case-insensitively, whose value
            // lowercased is exactly "1".
            printLabel.Visibility = ViewStates.Invisible;
            // This button prints labels through PickButton_Click1, a path separate from
            // pickButton, which prints full documents through PickButton_Click.
            printLabel.Click += PickButton_Click1;

            if (batch.Client.ExtraProperties != null)
            {
                var extra = batch.Client.ExtraProperties.FirstOrDefault(x => x.Item1.ToLowerInvariant() == "printretaillabels");
                if (extra != null)
                {
                    if (extra.Item2.ToLowerInvariant() == "1")
                        printLabel.Visibility = ViewStates.Visible;
                }
            }

            clockInBatch.Text = GetString(Resource.String.clockedin) + batch.ClockedIn.ToString();

            // Runs before batch.Orders() is read below so orders created by the split are included
            // in the inventory pass and the list.
            if (Config.SplitDeliveryByDepartment)
            {
                SplitDeliveryByDepartment();
            }

            var orders = batch.Orders();
            
            // DateTime.MinValue marks a batch that has not been clocked out; only a real clock-out
            // time gets shown, otherwise the label is removed from the layout.
            if (batch.ClockedOut != DateTime.MinValue)
            {
                clockOutBatch.Text = GetString(Resource.String.clockedout) + batch.ClockedOut.ToString();
            }
            else
            {
                clockOutBatch.Visibility = ViewStates.Gone;
            }

            // The DEX receiver is registered only when DEX is enabled. DexReceiver forwards
            // results to this activity through its DexHandler property, and the action string has
            // to match the broadcast sent by the external DEX application when it finishes.
            if (Config.DexAvailable)
            {
                handler = new DexReceiver() { DexHandler = this };
                mDexClientListener = new DexClientListener(handler);
                filter = new Android.Content.IntentFilter("com.vms.android.VersatileDEX.ACTION_DEX_FINISHED");
                RegisterReceiver(mDexClientListener, filter);
            }
            else
            {
                dexButton.Visibility = ViewStates.Gone;
            }

            dexButton.Click += DexButton_Click;
            voidButton.Click += VoidButton_Click;
            reshipButton.Click += ReshipButton_Click;
            finalizeButton.Click += FinalizeButton_Click;
            clockOutButton.Click += ClockOutButton_Click;
            pickButton.Click += PickButton_Click;

            if (!Config.DexAvailable)
                dexButton.Visibility = ViewStates.Gone;

            // A batch whose only order is a No Service visit has nothing to finalize or print, so
            // these buttons are disabled up front; UpdateStates applies the same rule again on
            // every refresh.
            if (orders.Count == 1 && orders[0].OrderType == OrderType.NoService)
            {
                finalizeButton.Enabled = false;
                pickButton.Enabled = false;
                this.printLabel.Enabled = false;
            }


            // Inventory is deducted here, once per order line, for every order in the batch.
            // Detail.Substracted is the once-only marker: any line already flagged is skipped, so
            // reopening the screen never deducts twice. Each remaining line is converted to base
            // units, clamped to available stock when stock may not go negative, passed to
            // order.UpdateInventory and then flagged.
            if (Config.TrackInventory)
            {
                // Update Inventory
                foreach (var order in orders)
                {
                    // With par-in-consignment, consignment deliveries are left completely
                    // untouched by this pass, including not being marked modified or saved.
                    if (Config.ParInConsignment && order.IsDelivery && order.OrderType == OrderType.Consignment)
                    {
                        continue;
                    }

                    // Update inventory
                    foreach (var detail in order.Details)
                    {
                        if (detail.Substracted)
                        {
                            continue;
                        }

                        // Consignment lines are only flagged, never deducted, so the check right
                        // after skips them.
                        if (order.OrderType == OrderType.Consignment)
                        {
                            detail.Substracted = true;
                        }

                        if (detail.Substracted)
                        {
                            continue;
                        }

                        // With scan delivery checking, regular order lines start at zero quantity
                        // and are flagged without any inventory change.
                        if (Config.ScanDeliveryChecking && order.OrderType == OrderType.Order)
                        {
                            detail.Qty = 0;
                            detail.Substracted = true;
                            continue;
                        }

                        var qty = detail.Qty;
                        // Products both sold and stocked by weight deduct their weight instead of
                        // the unit count.
                        if (detail.Product.SoldByWeight && detail.Product.InventoryByWeight)
                        {
                            qty = detail.Weight;
                        }

                        // Converts to base units. Example: a quantity of 3 in a unit of measure
                        // with Conversion 12 gives qty 36.
                        if (detail.UnitOfMeasure != null)
                            qty = qty * detail.UnitOfMeasure.Conversion;

                        // Credit lines skip the stock clamp but still go through UpdateInventory
                        // below.
                        if (!detail.IsCredit)
                        {
                            float iInventory = detail.Product.GetInventory(false, detail.Lot, true);
                            // When stock is short and going below zero is not allowed, the line is
                            // cut to what is available. Example: 3 units of Conversion 12 need 36
                            // and stock is 20, so qty becomes 20, then 20 / 12 ≈ 1.67, which is
                            // written back to detail.Qty in the line's own unit. Negative stock
                            // clamps to 0, and 0 skips the division.
                            if (iInventory < qty && !Config.CanGoBelow0)
                            {
                                qty = iInventory;
                                if (qty < 0)
                                    qty = 0;
                                // trick the field back to qty for uoms.
                                if (qty > 0 && detail.UnitOfMeasure != null)
                                    qty = qty / detail.UnitOfMeasure.Conversion;
                                Logger.CreateLog(String.Format("Not enough inventory for Product={0} in the order={1} (Inventory={2}, Qty={3}, NewQty={4}, Lot={5})",
                                    detail.Product.Name, order.OrderId, iInventory, detail.Qty, qty, detail.Lot));
                                detail.Qty = qty;
                            }
                        }

                        // Deduction and flagging happen together, so a line is never deducted
                        // without being marked as done.
                        order.UpdateInventory(detail);
                        detail.Substracted = true;
                    }

                    // Every order reaching this point is marked modified and saved, even when all
                    // of its lines were already flagged.
                    order.Modified = true;
                    order.Save();
                }

            }
            else if (Config.ScanDeliveryChecking)
            {
                // Without inventory tracking but with scan delivery checking, unflagged lines of
                // every order type are zeroed and flagged, and every order is saved.
                foreach (var order in orders)
                {
                    foreach (var detail in order.Details)
                    {
                        if (detail.Substracted)
                        {
                            continue;
                        }

                        if (detail.Substracted)
                            continue;

                        detail.Qty = 0;
                        detail.Substracted = true;
                    }
                    order.Save();
                }
            }

            // Persists inventory once after the loops; it runs whether or not any line was
            // deducted.
            DataAccessEx.SaveInventory();

            // A client extra property VENDOR with value YES, both compared case-insensitively,
            // marks a vendor visit; the menu methods then offer bills instead of normal order
            // creation and hide projection.
            if (batch.Client.ExtraProperties != null)
            {
                Tuple<string, string> isVendorTuple = batch.Client.ExtraProperties.Where(x => x.Item1.ToUpperInvariant() == "VENDOR").FirstOrDefault();
                if (isVendorTuple != null && isVendorTuple.Item2.ToUpperInvariant() == "YES")
                {
                    isVendor = true;
                }
            }


            VerifySequence(true);

            // Open invoices of this client, newest first; CanCreateOrder counts the overdue ones
            // among them when a menu item would create an order.
            openInvoices = Invoice.OpenInvoices
                .Where(i => i.ClientId == batch.Client.ClientId)
                .OrderByDescending(i => i.Date)
                .ToList();

        }

        /// <summary>
        /// Shown when several printers are available for label printing. Tapping a name stores its
        /// address in the shared PrinterProvider.PrinterAddress before printing, so the choice also
        /// stays set after this job; cancel prints nothing.
        /// </summary>
        private void SelectPrinter1(IList<PrinterDescription> printers, int number, List<Order> orders)
        {
            var dialog = new Android.App.AlertDialog.Builder(this);
            dialog.SetTitle(GetString(Resource.String.chooseprinter));
            dialog.SetItems(printers.Select(x => x.Name).ToArray(),
                (sender, e) =>
                {
                    var printer = printers[e.Which];
                    PrinterProvider.PrinterAddress = printer.Address;
                    PrintLabels(number, orders);
                });
            dialog.SetNegativeButton(GetString(Resource.String.cancel), (b, c) => { });
            dialog.SetCancelable(false);
            var alert = dialog.Create();
            alert.Show();
        }

        /// <summary>
        /// Label printing entry that works on the checked orders. If any of them has no company, it
        /// either refuses, when the salesman has more than one company for this client and some
        /// checked order belongs to another client, or asks for a company, stamps it on the orders
        /// lacking one and continues inside the dialog callback. The early returns matter because
        /// that callback runs later.
        /// </summary>
        void PickButton_Click1(object sender, EventArgs e)
        {
            var orders = SelectActiveOrders();

            if (orders.Count == 0)
            {
                this.DisplayDialog(GetString(Resource.String.warning), GetString(Resource.String.pickerrormsg));
                return;
            }

            if (orders.Any(x => string.IsNullOrEmpty(x.CompanyName)))
            {
                if (SalesmanAvailableCompany.GetCompanies(Config.SalesmanId, batch.Client.ClientId).Count > 1 && orders.Any(x => x.Client.ClientId != batch.Client.ClientId))
                {
                    this.DisplayDialog(GetString(Resource.String.warning), GetString(Resource.String.clientnotdelivered));
                    return;
                }

                this.SelectCompanyDialog(batch.Client.ClientId, () =>
                {
                    foreach (var item in orders.Where(x => string.IsNullOrEmpty(x.CompanyName)))
                    {
                        item.CompanyName = CompanyInfo.SelectedCompany.CompanyName;
                        item.CompanyId = CompanyInfo.SelectedCompany.CompanyId;
                        item.Save();
                    }

                    ContinuePrintingProcess1(orders);

                }, null);

                return;
            }

            ContinuePrintingProcess1(orders);

        }

        /// <summary>
        /// Asks for a copy count, preset to "1" with numeric input. Text that does not parse keeps
        /// num at 1, while "0" parses and is rejected inside PrintLabels. Zero printers shows a
        /// warning, exactly one is used directly, and more opens SelectPrinter1; any exception is
        /// logged instead of crashing the dialog.
        /// </summary>
        void ContinuePrintingProcess1(List<Order> orders)
        {
            var dialog = new Android.App.AlertDialog.Builder(this);
            dialog.SetMessage(GetString(Resource.String.howmanycopiesmustprint));
            dialog.SetTitle(GetString(Resource.String.warning));
            var edit = new EditText(this);
            edit.Text = "1";
            edit.SetSelectAllOnFocus(true);
            edit.InputType = Android.Text.InputTypes.ClassNumber;
            dialog.SetView(edit);
            dialog.SetPositiveButton(GetString(Resource.String.Print), (sender1, e1) =>
            {
                try
                {

                    int num = 1;
                    try
                    {
                        num = Convert.ToInt32(edit.Text);
                    }
                    catch { }

                    var list = PrinterProvider.AvailablePrinters();

                    switch (list.Count)
                    {
                        case 0:
                            this.DisplayDialog(GetString(Resource.String.warning), GetString(Resource.String.noavailableprinter));
                            break;
                        case 1:
                            PrinterProvider.PrinterAddress = list[0].Address;
                            PrintLabels(num, orders);
                            break;
                        default:
                            //Let select
                            SelectPrinter1(list, num, orders);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    Logger.CreateLog(ex);
                }
            });
            dialog.SetNegativeButton(GetString(Resource.String.cancel), (sender1, e1) => { });
            dialog.SetCancelable(false);
            var alert = dialog.Create();
            alert.Show();

            //Alert Dialog display

            alert.Window.SetSoftInputMode(SoftInput.StateVisible);
        }

        /// <summary>
        /// Printing runs on a thread-pool thread behind a progress dialog, and every UI call from
        /// it goes through RunOnUiThread. A count below 1 returns early, but the finally block
        /// still hides the progress dialog and logs the elapsed time; since ok is still true, the
        /// number &gt;= 1 check is what keeps the pre-order from being marked printed.
        /// </summary>
        void PrintLabels(int number, List<Order> orders)
        {
            var progressDialog = ProgressDialog.Show(this, GetString(Resource.String.printing), GetString(Resource.String.pleasewait), true);
            ThreadPool.QueueUserWorkItem(stt =>
            {
                bool ok = true;
                var startTime = DateTime.Now;
                try
                {
                    if (number < 1)
                    {
                        RunOnUiThread(() =>
                        {
                            this.DisplayDialog(GetString(Resource.String.warning), GetString(Resource.String.aminvalid));
                        });
                        return;
                    }

                    // When configured, every order without a printed id gets one from the current
                    // InvoiceIdProvider and is saved before anything is printed.
                    if (Config.GeneratePreorderNum)
                    {
                        foreach (var item in orders)
                        {
                            if (item != null && string.IsNullOrEmpty(item.PrintedOrderId))
                            {
                                item.PrintedOrderId = InvoiceIdProvider.CurrentProvider().GetId(item);
                                item.Save();
                            }
                        }
                    }

                    var printer = new ZebraFourInchesPrinter1();
                    
                    // The whole order list is printed once per requested copy: 3 copies of 2
                    // orders makes 3 PrintLabels calls, each covering both orders.
                    for (int i = 0; i < number; i++)
                    {
                        printer.PrintLabels(orders);
                    }
                }
                catch (Exception e)
                {
                    TrackError(e);
                    ok = false;
                }
                finally
                {

                    RunOnUiThread(() =>
                    {
                        progressDialog.Hide();
                    });

                    if (!ok)
                    {
                        RunOnUiThread(() =>
                        {
                            this.DisplayDialog(GetString(Resource.String.warning), GetString(Resource.String.printererror));
                        });
                    }
                    else if (number >= 1)
                    {
                        // A successful print is recorded both in the field and in the persisted
                        // ActivityState, so Config.MustPrintPreOrder stays satisfied after the
                        // screen is rebuilt. These writes run on the worker thread.
                        preOrderPrinted = true;

                        var thisState = ActivityState.GetState(GetType().FullName);
                        thisState.State[PreOrderPrintedIntent] = "1";
                        ActivityState.Save();
                        if (Config.FakePreOrder) // they cannot get out without printin the invoice
                            CannotGetoutNow();
                    }

                    var executeTime = DateTime.Now.Subtract(startTime).TotalSeconds;
                    Logger.CreateLog("Time printing batch: " + executeTime.ToString());

                }
            });

            // Runs on the UI thread right after the work is queued, not after printing ends.
            // Reloading the adapter also replaces MarkedList, so the checkboxes are cleared.
            adapter.NotifyDataSetChanged();
        }

        /// <summary>
        /// Each delivery not yet split has its lines grouped by ProductDepartment; the first group
        /// enumerated stays on the original order and every other group moves into a new order for
        /// the same client, batch and company. Example: lines from departments A, B and C leave one
        /// group on the original and create two new orders. Each new order gets a route entry dated
        /// today on the original's stop.
        /// </summary>
        void SplitDeliveryByDepartment()
        {
            var deliveries = batch.Orders().Where(x => x.IsDelivery && !x.SplitedByDepartment);
            foreach (var del in deliveries)
            {
                 // Flagged and saved before any splitting, so this delivery is never examined
                 // again, even when it turns out to have a single department.
                 del.SplitedByDepartment = true;
                 del.Save();

                Dictionary<string, List<OrderDetail>> dict = new Dictionary<string, List<OrderDetail>>();
                foreach (var detail in del.Details)
                {
                    if (!dict.ContainsKey(detail.ProductDepartment))
                    {
                        dict.Add(detail.ProductDepartment, new List<OrderDetail>());
                    }
                    dict[detail.ProductDepartment].Add(detail);
                }


                // A single department needs no split; the delivery keeps all its lines.
                if (dict.Count == 1)
                    continue;


                for (int i = 1; i < dict.Count; i++)
                {
                    var list = dict.ElementAt(i).Value;
                    Order order = new Order(del.Client, true);
                    order.BatchId = batch.Id;
                    order.SplitedByDepartment = true;
                    order.CompanyName = del.CompanyName;

                    // Get Route
                    var r1 = RouteEx.Routes.FirstOrDefault(x => x.Order != null && x.Order.OrderId == del.OrderId);

                    // The original delivery is expected to have a route entry; its Stop is reused
                    // so the new order appears at the same stop, and RouteEx is saved once per new
                    // order.
                    RouteEx route = new RouteEx
                    {
                        Date = DateTime.Today,
                        FromDelivery = true,
                        Order = order,
                        Stop = r1.Stop,
                    };

                    RouteEx.Routes.Add(route);
                    RouteEx.Save();

                    // Lines are moved by iterating the group list rather than del.Details, so
                    // removing from del.Details inside the loop is allowed. Both orders are saved
                    // after each group.
                    foreach (var detail in list)
                    {
                        detail.Order = order;
                        order.Details.Add(detail);
                        del.Details.Remove(detail);
                    }

                    order.Save();
                    del.Save();
                }
            }
        }

        /// <summary>
        /// True when reshipping is enabled and at least one route order in this batch is
        /// unfinished; UpdateStates then shows the reship button in place of void.
        /// </summary>
        bool CanReship()
        {
            return Config.UseReship && RouteEx.Routes.Any(x => x.Order != null && x.Order.BatchId == batch.Id && !x.Order.Finished);
        }

        /// <summary>
        /// Reship takes only checked orders that are neither voided nor finished and that appear on
        /// the route. It checks that enough sequence numbers remain for that many documents before
        /// confirming, then either asks for a reship date or reships at once with no date.
        /// </summary>
        void ReshipButton_Click(object sender, EventArgs e)
        {
            RecordGAEvent("ReshipButton_Click");
            // Any attempt to reship, even one stopped by the checks below, removes the right to
            // leave without clocking out.
            CannotGetoutNow();
            List<Order> orders = new List<Order>();

            for (int i = 0; i < adapter.MarkedList.Length; i++)
            {
                if (adapter.MarkedList[i])
                {
                    if (!adapter.Source[i].Voided && !adapter.Source[i].Finished && RouteEx.Routes.Any(x => x.Order != null && x.Order.OrderId == adapter.Source[i].OrderId))
                        orders.Add(adapter.Source[i]);
                }
            }

            if (orders.Count == 0)
            {
                this.DisplayDialog(GetString(Resource.String.warning), GetString(Resource.String.noordersreshipped));
                return;
            }

            if (!CanFinaliceOrReship(orders.Count))
            {
                this.DisplayDialog(GetString(Resource.String.warning), GetString(Resource.String.noavailablesequence));
                return;
            }

            string msg1Doc = GetString(Resource.String._msg_1doc_reship);
            string msgDocs = GetString(Resource.String._msg_docs_reship);
            // The confirmation wording depends on whether one or several documents are going to be
            // reshipped.
            this.DisplayDialog(GetString(Resource.String.label_confirmation), orders.Count == 1 ? GetString(Resource.String._msg_1doc_reship) : GetString(Resource.String._msg_docs_reship), false, GetString(Resource.String.yes),
                GetString(Resource.String.no), (b, c) =>
                {
                    if (Config.SelectReshipDate)
                    {
                        SetReshipDate();
                        return;
                    }

                    ReshipOrders(DateTime.MinValue);
                },
                null);
        }

        /// <summary>
        /// When ReShip reasons exist the user picks one and the three-argument overload runs as the
        /// callback; otherwise it runs directly with reason 0 and no comment. A call with only a
        /// date binds to this overload because C# prefers the candidate that needs no default
        /// arguments.
        /// </summary>
        void ReshipOrders(DateTime reshipDate)
        {
            var list = Reason.GetReasonsByType(ReasonType.ReShip).Count;
            if (list > 0)
                ShowReasonList(ReasonType.ReShip, reshipDate, ReshipOrders);
            else
                ReshipOrders(reshipDate, 0, "");
        }

        /// <summary>
        /// Rebuilds the selection from MarkedList at the moment the callback runs, with the same
        /// filter as the button handler. Each order gets the reason, the comment only when it is
        /// non-empty, Finished set, and the reship date only when one was picked, since MinValue
        /// means none; Reship() then does the rest.
        /// </summary>
        void ReshipOrders(DateTime reshipDate, int reasonId = 0, string comment = "")
        {
            List<Order> orders = new List<Order>();

            for (int i = 0; i < adapter.MarkedList.Length; i++)
            {
                if (adapter.MarkedList[i])
                {
                    if (!adapter.Source[i].Voided && !adapter.Source[i].Finished && RouteEx.Routes.Any(x => x.Order != null && x.Order.OrderId == adapter.Source[i].OrderId))
                        orders.Add(adapter.Source[i]);
                }
            }

            foreach (var item in orders)
            {
                item.ReasonId = reasonId;

                if (!string.IsNullOrEmpty(comment))
                {
                    item.Comments = comment;
                }

                item.Finished = true;
                if (reshipDate != DateTime.MinValue)
                {
                    item.ReshipDate = reshipDate;
                }
                item.Reship();
            }
            adapter.NotifyDataSetChanged();
            UpdateStates();
        }


        /// <summary>
        /// Date picker preset to today; DateSet passes the chosen date as the sender, which
        /// continues into the reason-aware ReshipOrders.
        /// </summary>
        public void SetReshipDate()
        {
            var date = DateTime.Today;
            var dialog = new DatePickerDialogFragment(this, date);
            dialog.DateSet += (object sender, EventArgs e) =>
            {
                var pickedDate = (DateTime)sender;
                ReshipOrders(pickedDate);
            };
            dialog.Show(FragmentManager, null);
        }

        /// <summary>
        /// Same flow as SelectPrinter1, but the chosen printer is used for full-document printing
        /// in PrintBatch.
        /// </summary>
        void SelectPrinter(IList<PrinterDescription> printers, int number, List<Order> orders)
        {
            var dialog = new Android.App.AlertDialog.Builder(this);
            dialog.SetTitle(GetString(Resource.String.chooseprinter));
            dialog.SetItems(printers.Select(x => x.Name).ToArray(), 
                (sender, e) =>
                {
                    var printer = printers[e.Which];
                    PrinterProvider.PrinterAddress = printer.Address;

                    PrintBatch(number, orders);
                });
            dialog.SetNegativeButton(GetString(Resource.String.cancel), (b,c) => {});
            dialog.SetCancelable(false);
            var alert = dialog.Create();
            alert.Show();
        }

        /// <summary>
        /// Document printing entry with the same company gating as PickButton_Click1, ending in
        /// ContinuePrintingProcess.
        /// </summary>
        void PickButton_Click(object sender, EventArgs e)
        {
            var orders = SelectActiveOrders();

            if (orders.Count == 0)
            {
                this.DisplayDialog(GetString(Resource.String.warning), GetString(Resource.String.pickerrormsg));
                return;
            }

            if (orders.Any(x => string.IsNullOrEmpty(x.CompanyName)))
            {
                if (SalesmanAvailableCompany.GetCompanies(Config.SalesmanId, batch.Client.ClientId).Count > 1 && orders.Any(x => x.Client.ClientId != batch.Client.ClientId))
                {
                    this.DisplayDialog(GetString(Resource.String.warning), GetString(Resource.String.clientnotdelivered));
                    return;
                }

                this.SelectCompanyDialog(batch.Client.ClientId, () =>
                {
                    foreach (var item in orders.Where(x => string.IsNullOrEmpty(x.CompanyName)))
                    {
                        item.CompanyName = CompanyInfo.SelectedCompany.CompanyName;
                        item.CompanyId = CompanyInfo.SelectedCompany.CompanyId;
                        item.Save();
                    }

                    ContinuePrintingProcess(orders);

                }, null);

                return;
            }

            ContinuePrintingProcess(orders);

        }

        /// <summary>
        /// Copy-count prompt for document printing; parse failures keep 1, and the number of
        /// available printers decides between printing directly, warning, or offering
        /// SelectPrinter.
        /// </summary>
        void ContinuePrintingProcess(List<Order> orders)
        {
            var dialog = new Android.App.AlertDialog.Builder(this);
            dialog.SetMessage(GetString(Resource.String.howmanycopiesmustprint));
            dialog.SetTitle(GetString(Resource.String.warning));
            var edit = new EditText(this);
            edit.Text = "1";
            edit.SetSelectAllOnFocus(true);
            edit.InputType = Android.Text.InputTypes.ClassNumber;
            dialog.SetView(edit);
            dialog.SetPositiveButton(GetString(Resource.String.Print), (sender1, e1) =>
            {
                try
                {

                    int num = 1;
                    try
                    {
                        num = Convert.ToInt32(edit.Text);
                    }
                    catch { }

                    var list = PrinterProvider.AvailablePrinters();

                    switch(list.Count)
                    {
                        case 0:
                            this.DisplayDialog(GetString(Resource.String.warning), GetString(Resource.String.noavailableprinter));
                            break;
                        case 1:
                            PrinterProvider.PrinterAddress = list[0].Address;
                            PrintBatch(num, orders);
                            break;
                        default:
                            //Let select
                            SelectPrinter(list, num, orders);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    Logger.CreateLog(ex);
                }
            });
            dialog.SetNegativeButton(GetString(Resource.String.cancel), (sender1, e1) => { });
            dialog.SetCancelable(false);
            var alert = dialog.Create();
            alert.Show();

            //Alert Dialog display

            alert.Window.SetSoftInputMode(SoftInput.StateVisible);
        }

        /// <summary>
        /// Prints each checked order once per copy on a worker thread. Consignment orders use the
        /// full or regular consignment layout depending on Config.UseFullConsignment, and the rest
        /// use PrintOrder; the second argument is always !Finished. A false return marks the job
        /// failed but the loop keeps printing the others. Example: 2 copies of 3 orders makes 6
        /// print calls.
        /// </summary>
        void PrintBatch(int number, List<Order> orders)
        {
            var progressDialog = ProgressDialog.Show(this, GetString(Resource.String.printing), GetString(Resource.String.pleasewait), true);
            ThreadPool.QueueUserWorkItem(stt =>
            {
                bool ok = true;
                var startTime = DateTime.Now;
                try
                {
                    if (number < 1)
                    {
                        RunOnUiThread(() =>
                        {
                            this.DisplayDialog(GetString(Resource.String.warning), GetString(Resource.String.aminvalid));
                        });
                        return;
                    }

                    if (Config.GeneratePreorderNum)
                    {
                        foreach (var item in orders)
                        {
                            if (item != null && string.IsNullOrEmpty(item.PrintedOrderId))
                            {
                                item.PrintedOrderId = InvoiceIdProvider.CurrentProvider().GetId(item);
                                item.Save();
                            }
                        }
                    }

                    // The printer object comes from PrinterProvider and uses whatever address was
                    // set just before this call.
                    var printer = PrinterProvider.CurrentPrinter();
                    
                    for (int i = 0; i < number; i++)
                    {
                        foreach (var item in orders)
                        {
                            if (item.OrderType == OrderType.Consignment)
                            {
                                if (Config.UseFullConsignment)
                                {
                                    if (!printer.PrintFullConsignment(item, !item.Finished))
                                        ok = false;
                                    else
                                    {
                                        // Consignment copies are counted only for finished orders;
                                        // a finished order printed in 2 copies ends with
                                        // PrintedCopies increased by 2.
                                        if (item.Finished)
                                            item.PrintedCopies = item.PrintedCopies + 1;
                                    }
                                }
                                else
                                {
                                    if (!printer.PrintConsignment(item, !item.Finished))
                                        ok = false;
                                    else
                                    {
                                        if (item.Finished)
                                            item.PrintedCopies = item.PrintedCopies + 1;
                                    }
                                }
                            }
                            else
                            {
                                // Regular orders also count copies when
                                // Config.LockOrderAfterPrinted is on, even while unfinished.
                                if (!printer.PrintOrder(item, !item.Finished))
                                    ok = false;
                                else
                                    if (item.Finished || Config.LockOrderAfterPrinted)
                                    item.PrintedCopies = item.PrintedCopies + 1;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    TrackError(e);
                    ok = false;
                }
                finally
                {

                    // The finally block also covers the early return for a count below 1, so the
                    // progress dialog is hidden on every path out of the worker.
                    RunOnUiThread(() =>
                    {
                        progressDialog.Hide();
                    });

                    if (!ok)
                    {
                        RunOnUiThread(() =>
                        {
                            this.DisplayDialog(GetString(Resource.String.warning), GetString(Resource.String.printererror));
                        });
                    }
                    else if (number >= 1)
                    {
                        preOrderPrinted = true;

                        var thisState = ActivityState.GetState(GetType().FullName);
                        thisState.State[PreOrderPrintedIntent] = "1";
                        ActivityState.Save();
                        if (Config.FakePreOrder) // they cannot get out without printin the invoice
                            CannotGetoutNow();
                    }

                    var executeTime = DateTime.Now.Subtract(startTime).TotalSeconds;
                    Logger.CreateLog("Time printing batch: " + executeTime.ToString());

                }
            });

            adapter.NotifyDataSetChanged();
        }

        /// <summary>
        /// Called by every action that may change the batch. It clears canGetOut and, when a state
        /// record exists, writes "0" under CanGetOutIntent and saves, so a restored screen also
        /// forbids leaving without clock-out; without a record only the field changes.
        /// </summary>
        public void CannotGetoutNow()
        {
            canGetOut = false;
            var thisState = ActivityState.GetState(this.GetType().FullName);
            if (thisState != null)
            {
                thisState.State[CanGetOutIntent] = "0";
                ActivityState.Save();
            }
        }

        /// <summary>
        /// Checks run in order and the first that applies wins: an empty batch is deleted and the
        /// screen closes without clocking out; a lone No Service order asks to confirm clock-out;
        /// while canGetOut is true the screen simply closes with no clock-out recorded. Otherwise
        /// every order must be voided or finished, and the projection, truck temperature and dolly
        /// checks may each interrupt before the final confirmation calls ClockOut.
        /// </summary>
        void ClockOutButton_Click(object sender, EventArgs e)
        {
            RecordGAEvent("Clockout button");
            if (adapter.Source.Count == 0)
            {
                batch.Delete();
                var thisState = ActivityState.GetState(this.GetType().FullName);
                if (thisState != null)
                {
                    ActivityState.RemoveState(thisState);
                }

                Finish();
                return;
            }
            if (adapter.Source.Count == 1 && adapter.Source.FirstOrDefault().OrderType == OrderType.NoService)
            {
                this.DisplayDialog(GetString(Resource.String.label_confirmation), GetString(Resource.String.batchclockoutconform),
                    false,
                    GetString(Resource.String.yes),
                    GetString(Resource.String.no),
                    new EventHandler<DialogClickEventArgs>(ClockOut),
                    null);

                return;
            }

            // they can get out
            if (canGetOut)
            {
                var State = ActivityState.GetState(this.GetType().FullName);
                if (State != null)
                {
                    ActivityState.RemoveState(State);
                }

                Finish();
                return;
            }

            // Validation
            if (!adapter.Source.All(x => x.Voided || x.Finished))
            {
                this.DisplayDialog(GetString(Resource.String.warning), GetString(Resource.String.cannotclosebatch));
                return;
            }

            if (Config.GenerateProjection && Config.MustGenerateProjection)
            {
                // The condition holds unless every order is both voided and reshipped; only then
                // is no projection required.
                if (batch.Orders().Any(x => !x.Voided || !x.Reshipped))
                {
                    var dollyOrder = Order.GetProjectionForCustomer(batch.Client);
                    if (dollyOrder == null)
                    {
                        this.DisplayDialog(GetString(Resource.String.warning), GetString(Resource.String.missing_account_reconciliation));
                        return;
                    }
                }
            }

            if (Config.TruckTemperatureReq)
            {
                // Any order lacking a truckTemp entry in its ExtraFields sends the user to
                // EnterTemperature, which opens the clock-out confirmation itself once a value is
                // stored.
                if (batch.Orders().Any(x => string.IsNullOrEmpty(x.ExtraFields) || !x.ExtraFields.Contains("truckTemp")))
                {
                    EnterTemperature();
                    return;
                }
            }

            if (Config.DollyReminder && !batch.Client.DollyPicked)
            {
                // d is captured by the yes handler so it can cancel this dialog before opening the
                // clock-out confirmation; answering no closes it without clocking out.
                AlertDialog d = null;
                d = this.DisplayDialog(GetString(Resource.String.warning), GetString(Resource.String.not_pickedup_dolly), false,
                        GetString(Resource.String.yes),
                        GetString(Resource.String.no),
                        (b, c) =>
                        {
                            batch.DollyPicked = true;
                            batch.Save();
                            if (d != null)
                                d.Cancel();
                            this.DisplayDialog(GetString(Resource.String.label_confirmation), GetString(Resource.String.batchclockoutconform),
                                false,
                                GetString(Resource.String.yes),
                                GetString(Resource.String.no),
                                new EventHandler<DialogClickEventArgs>(ClockOut),
                                null);
                        },
                        (b, c) =>
                        {
                            return;
                        }
                        );
                return;
            }

            this.DisplayDialog(GetString(Resource.String.label_confirmation), GetString(Resource.String.batchclockoutconform),
                false,
                GetString(Resource.String.yes),
                GetString(Resource.String.no),
                new EventHandler<DialogClickEventArgs>(ClockOut),
                null);
        }

        /// <summary>
        /// Accepts a signed decimal. Text that does not parse shows an error and the dialog closes
        /// without saving anything. A valid value is written as the truckTemp field on every order
        /// of the batch, each one saved, then the clock-out confirmation opens.
        /// </summary>
        void EnterTemperature()
        {
            var dialog = new AlertDialog.Builder(this);
            dialog.SetTitle("Truck Temperature");
            var edit = new EditText(this);
            edit.InputType = Android.Text.InputTypes.NumberFlagSigned | Android.Text.InputTypes.NumberFlagDecimal;
            dialog.SetView(edit);
            dialog.SetPositiveButton(GetString(Resource.String.ok), (sender22211, e12221) =>
            {
                float amount = 0;
                if (!float.TryParse(edit.Text, out amount))
                {
                    this.DisplayDialog(GetString(Resource.String.error), GetString(Resource.String.valueisnotanumber));
                    return;
                }

                foreach (var item in batch.Orders())
                {
                    item.ExtraFields = DataAccess.SyncSingleUDF("truckTemp", amount.ToString(), item.ExtraFields);
                    item.Save();
                }

                this.DisplayDialog(GetString(Resource.String.label_confirmation), GetString(Resource.String.batchclockoutconform),
                    false,
                    GetString(Resource.String.yes),
                    GetString(Resource.String.no),
                    new EventHandler<DialogClickEventArgs>(ClockOut),
                    null);

            });
            dialog.SetNegativeButton(GetString(Resource.String.cancel), (sender122, e122) =>
            {
                return;
            });
            dialog.SetCancelable(false);
            var alert = dialog.Create();
            alert.Show();

            //Alert Dialog display

            alert.Window.SetSoftInputMode(SoftInput.StateVisible);

        }

        /// <summary>
        /// Records the clock-in from possibleClockIn and the clock-out time, then closes route
        /// entries: first the entry whose order matches each listed order's UniqueId; if none
        /// matched, today's first entry for this client. Quotes linked from finished orders are
        /// finished and their route entries closed. Finally the saved state is dropped, finalized
        /// orders are synced and the user returns to the main screen.
        /// </summary>
        void ClockOut(object sender1, DialogClickEventArgs e1)
        {
            // Do Clock Out
            batch.ClockedIn = possibleClockIn;
            batch.ClockedOut = DateTime.Now;
            batch.Save();
            // Shows the time only, without the prefix that OnCreate adds.
            clockOutBatch.Text = batch.ClockedOut.ToString();
            clockOutBatch.Visibility = ViewStates.Visible;

            // No Orders - Remove this item
            if (batch.Orders().Count == 0)
            {
                // A batch with no orders is deleted instead of being kept as an empty clocked-out
                // visit.
                batch.Delete();
            }
            else
            {
                bool addedRoute = false;
                foreach (var item in adapter.Source)
                {
                    foreach (var route in RouteEx.Routes)
                    {
                        if (route.Order != null && route.Order.UniqueId == item.UniqueId)
                        {
                            route.Closed = true;
                            addedRoute = true;
                            route.When = DateTime.Now;
                            route.Latitude = DataAccess.LastLatitude;
                            route.Longitude = DataAccess.LastLongitude;
                            // Each order closes at most one route entry, the first one that
                            // matches, with the current time and last known location.
                            break;
                        }
                    }
                }

                // Fallback when no route entry matched any order: the first of today's entries for
                // this client is closed and every non-voided order of the batch is attached to its
                // stop.
                if (!addedRoute)
                {
                    foreach (var route in RouteEx.Routes.Where(x => x.Date.Date == DateTime.Today))
                    {
                        if (route.Client != null && route.Client.ClientId == batch.Client.ClientId)
                        {
                            addedRoute = true;
                            route.Closed = true;
                            route.When = DateTime.Now;
                            route.Latitude = DataAccess.LastLatitude;
                            route.Longitude = DataAccess.LastLongitude;
                            foreach (var item in batch.Orders().Where(x => !x.Voided).Select(x => x.UniqueId))
                                route.AddOrderToStop(item);
                            break;
                        }
                    }
                }

                if (addedRoute)
                    RouteEx.Save();

                // QuoteId > 0 links an order to the quote it came from; finishing such an order
                // also finishes that quote and closes its route entry.
                foreach (var item in batch.Orders().Where(x => !x.Voided && x.Finished && x.QuoteId > 0))
                {
                    var quote = Order.Orders.FirstOrDefault(x => x.OrderId == item.QuoteId);
                    if (quote != null)
                    {
                        quote.Finished = true;
                        quote.EndDate = DateTime.Now;
                        quote.Save();

                        var route = RouteEx.Routes.FirstOrDefault(x => x.Order != null && x.Order.UniqueId == quote.UniqueId);
                        if (route != null)
                        {
                            route.Closed = true;
                            route.When = DateTime.Now;
                            route.Latitude = DataAccess.LastLatitude;
                            route.Longitude = DataAccess.LastLongitude;
                            RouteEx.Save();
                        }
                    }
                }
            }

            var state = ActivityState.GetState(this.GetType().FullName);
            if (state != null)
            {
                ActivityState.RemoveState(state);
            }

            // Finalized orders are queued for syncing before the user leaves the screen.
            BackgroundDataSync.SyncFinalizedOrders();
            GoBackToMainActivity();
        }

        /// <summary>
        /// Collects the checked orders that may be voided. The first checked delivery found while
        /// deliveries are not editable stops the whole action with a message naming its printed id.
        /// With Config.CanVoidFOrders finished orders qualify too; otherwise only unfinished,
        /// non-voided ones do.
        /// </summary>
        void VoidButton_Click(object sender, EventArgs e)
        {
            RecordGAEvent("Void Orders button");
            CannotGetoutNow();
            List<Order> orders = new List<Order>();
            for (int i = 0; i < adapter.MarkedList.Length; i++)
            {
                if (adapter.MarkedList[i])
                {
                    var item = adapter.Source[i];
                    if (item.IsDelivery && !Config.DeliveryEditable)
                    {
                        this.DisplayDialog(GetString(Resource.String.warning), "The order " + adapter.Source[i].PrintedOrderId + " cannot be voided");
                        return;
                    }

                    // Can void Finished and not finished
                    if (Config.CanVoidFOrders)
                    {
                        if (!item.Voided)
                            orders.Add(item);
                    }
                    else if (!item.Voided && !item.Finished)
                        orders.Add(adapter.Source[i]);
                }
            }

            if (orders.Count == 0)
            {
                this.DisplayDialog(GetString(Resource.String.warning), GetString(Resource.String.novalidfororders));
                return;
            }

            // Full-template clients choose between a plain void and a void that also creates an
            // editable copy, instead of the plain confirmation below.
            if (Config.UseFullTemplateForClient(batch.Client))
            {
                VoidAndCopy(orders);
                return;
            }

            this.DisplayDialog(GetString(Resource.String.label_confirmation), orders.Count == 1 ? GetString(Resource.String.orderdeletedconform) : GetString(Resource.String.ordersdeletedconform),
                false,
                GetString(Resource.String.yes),
                GetString(Resource.String.no),
                new EventHandler<DialogClickEventArgs>(VoidOrders),
                null);
        }


        /// <summary>
        /// Offers two choices with the first preselected: index 0 voids the checked orders through
        /// VoidOrders, index 1 voids each one while creating an editable copy through
        /// VoidAndCopyHandler. Cancel does nothing.
        /// </summary>
        void VoidAndCopy(List<Order> orders)
        {
            var dialog = new Android.App.AlertDialog.Builder(this);
            dialog.SetTitle(GetString(Resource.String.wheretovoid));
            int which = 0;
            var list = new string[] { GetString(Resource.String.voidalert), GetString(Resource.String.copyornot) };
            dialog.SetSingleChoiceItems(list, 0, (sender, e) =>
            {
                which = e.Which;
            });

            AlertDialog alert = null;

            dialog.SetCancelable(false);
            dialog.SetPositiveButton(GetString(Resource.String.ok), (sender, e) =>
            {
                if (which > -1)
                {
                    if (which == 0)
                    {
                        VoidOrders(null, null);
                        return;
                    }

                    if (which == 1)
                    {
                        VoidAndCopyHandler(orders);
                    }
                }
            });
            dialog.SetNegativeButton(GetString(Resource.String.cancel), (sender, e) =>
            {
            });
            alert = dialog.Create();
            alert.Show();

        }

        /// <summary>
        /// Per order: reshipped orders are skipped with a warning. An invoice payment whose OrderId
        /// contains this order's UniqueId shows a warning and leaves the order unvoided. Otherwise
        /// the order is copied, with copies of all its lines, into a new unfinished order, the
        /// original lines are priced at zero, and the original is voided, finished, given an end
        /// date and stripped of its discount.
        /// </summary>
        void VoidAndCopyHandler(List<Order> orders)
        {
            foreach (var order in orders)
            {
                bool notPaid = true;
                if (order.Reshipped)
                {
                    this.DisplayDialog(GetString(Resource.String.warning), GetString(Resource.String.one_instance_document));
                    continue;
                }

                foreach (var pp in InvoicePayment.List.Where(x => x != null && !String.IsNullOrEmpty(x.OrderId) && x.OrderId.Contains(order.UniqueId)).ToList())
                {
                    if (pp.OrderId.Length >= order.UniqueId.Length)
                    {
                        this.DisplayDialog(GetString(Resource.String.warning), string.Format(GetString(Resource.String.created_payment_for_doc), order.PrintedOrderId));
                        notPaid = false;
                    }
                    else
                    {
                        pp.Delete();
                    }
                }

                // A printed id is assigned even when the order stays unvoided, and is saved with
                // it below.
                if (String.IsNullOrEmpty(order.PrintedOrderId))
                {
                    order.PrintedOrderId = InvoiceIdProvider.CurrentProvider().GetId(order);
                }

                if (notPaid)
                {
                    // create a copy of the order with its items
                    var creditOrder = order.GetOrderCopy();
                    creditOrder.Finished = false;
                    // Each copy is taken before its source line is zeroed, so the new order keeps
                    // the original prices.
                    foreach (var d in order.Details)
                    {
                        var copy = d.GetOrderDetailCopy();
                        creditOrder.AddDetail(copy);

                        // original order would have no amount
                        d.Price = 0;
                        d.ExpectedPrice = 0;
                    }

                    order.EndDate = DateTime.Now;
                    order.Voided = true;
                    order.Finished = true;
                    order.DiscountAmount = 0;
                    order.DiscountComment = String.Empty;

                    creditOrder.Save();
                }

                order.Save();
            }

            adapter.NotifyDataSetChanged();
            UpdateStates();
            InvalidateOptionsMenu();
        }

        /// <summary>
        /// Rebuilds the list at confirmation time from every checked order that is not already
        /// voided, then voids each one unless a payment refers to it.
        /// </summary>
        void VoidOrders(object sender1, DialogClickEventArgs e1)
        {
            List<Order> orders = new List<Order>();
            for (int i = 0; i < adapter.MarkedList.Length; i++)
            {
                if (adapter.MarkedList[i] && !adapter.Source[i].Voided)
                    orders.Add(adapter.Source[i]);
            }

            foreach (var order in orders)
            {
                bool notPaid = true;
                // Payment handling matches VoidAndCopyHandler: an order referenced by a payment
                // only triggers the warning and stays unvoided, though it may still get a printed
                // id.
                foreach (var pp in InvoicePayment.List.Where(x => x != null && !String.IsNullOrEmpty(x.OrderId) && x.OrderId.Contains(order.UniqueId)).ToList())
                {
                    if (pp.OrderId.Length >= order.UniqueId.Length)
                    {
                        this.DisplayDialog(GetString(Resource.String.warning), string.Format(GetString(Resource.String.created_payment_for_doc), order.PrintedOrderId));
                        notPaid = false;
                    }
                    else
                    {
                        pp.Delete();
                    }
                }

                if (String.IsNullOrEmpty(order.PrintedOrderId))
                {
                    order.PrintedOrderId = InvoiceIdProvider.CurrentProvider().GetId(order);
                }

                if (notPaid)
                {
                    // A reshipped order is voided by undoing the reship, clearing its reason, date
                    // and line loading errors, and setting Voided directly without calling Void().
                    if (order.Reshipped)
                    {
                        order.Reshipped = false;
                        order.ReasonId = 0;
                        order.ReshipDate = DateTime.MinValue;
                        foreach (var item in order.Details)
                        {
                            item.LoadingError = false;
                        }
                        order.Voided = true;
                    }
                    else
                    {
                        // Other orders go through Void(); a consignment is turned into a regular
                        // order type, and a linked quote is reopened and unlinked.
                        order.Void();

                        if (order.OrderType == OrderType.Consignment)
                            order.OrderType = OrderType.Order;

                        if (order.QuoteId > 0)
                        {
                            var q = Order.Orders.FirstOrDefault(x => x.OrderId == order.QuoteId);
                            if (q != null)
                            {
                                q.Finished = false;
                                q.Save();
                            }
                            order.QuoteId = 0;
                        }
                    }
                }

                order.Save();
            }
            adapter.NotifyDataSetChanged();
            UpdateStates();
            InvalidateOptionsMenu();
        }
        

        /// <summary>
        /// Runs a chain of guards, each showing a message and stopping: crate counts for asset
        /// tracking, the required pre-order print, at least one checked order, none reshipped,
        /// voided or finished, enough sequence numbers, consignment counting, case in/out products,
        /// delivery scanning, ready-to-finalize flags, one payment term and one company. Orders
        /// still without a company then get one from the company dialog before
        /// ContinueFinalizeProcess.
        /// </summary>
        void FinalizeButton_Click(object sender, EventArgs e)
        {
            RecordGAEvent("Finalize Orders button");
            CannotGetoutNow();


            if (Config.AssetTracking && Config.SensationalAssetTracking)
            {
                var deliveries = batch.Orders().Where(x => x.IsDelivery).ToList();
                var hasUpc = false;
                foreach (Order item in deliveries)
                {
                    // A delivery line whose product has a non-visible extra field mentioning units
                    // per crate, case-insensitively, requires this client's asset tracking record
                    // to exist with its outs counted.
                    if (item.Details.Any(x => x.Product.NonVisibleExtraFieldsAsString.ToLowerInvariant().Contains("units per crate")))
                    {
                        hasUpc = true;
                        break;
                    }
                }

                var assetTracking = AssetTracking.List.FirstOrDefault(x => x.Client.ClientId == batch.Client.ClientId);
                if (hasUpc)
                {
                    if (assetTracking == null || (assetTracking != null && !assetTracking.OutsCounted))
                    {
                        this.DisplayDialog(GetString(Resource.String.warning), "Please before finalizing the order you must set the amount of crates out. Go to Menu > Asset Tracking and fill the required information.");
                        return;
                    }
                }
            }


            if (Config.MustPrintPreOrder && !preOrderPrinted)
            {
                this.DisplayDialog(GetString(Resource.String.warning), GetString(Resource.String.mustbeprinted));
                return;
            }

            List<Order> orders = SelectActiveOrders();

            if (orders.Count == 0)
            {
                this.DisplayDialog(GetString(Resource.String.warning), GetString(Resource.String.atleastoneorder));
                return;
            }

            if (orders.Any(x => x.Reshipped || x.Voided || x.Finished))
            {
                this.DisplayDialog(GetString(Resource.String.warning), GetString(Resource.String.cannotfinalizereshipped));
                return;
            }

            if (!CanFinaliceOrReship(orders.Count))
            {
                this.DisplayDialog(GetString(Resource.String.warning), GetString(Resource.String.noavailablesequence));
                return;
            }

            if (Config.ConsignmentMustCountAll)
            {
                // Eval Consignment
                for (int i = 0; i < orders.Count; i++)
                {
                    if (orders[i].OrderType == OrderType.Consignment)
                    {
                        // Once counting has started on a consignment, each uncounted line that
                        // held stock before (ConsignmentOld > 0) must have been updated to a new
                        // count of 0. Example: ConsignmentOld 5, not counted, ConsignmentUpdated
                        // true and ConsignmentNew 0 passes; ConsignmentNew 2, or no update at all,
                        // blocks.
                        if (orders[i].Details.Any(x => x.ConsignmentCounted))
                        {
                            foreach (var d in orders[i].Details)
                            {
                                if (!d.ConsignmentCounted && d.ConsignmentOld > 0)
                                {
                                    if (!d.ConsignmentUpdated || d.ConsignmentNew != 0)
                                    {
                                        this.DisplayDialog(GetString(Resource.String.label_confirmation), GetString(Resource.String.consignexpect));
                                        return;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Looks for the first product tagged caseInOut=1 and the first tagged caseInOut=0.
            // When either exists, some Order or Credit order in the batch must contain one of
            // them; a batch with no Order or Credit orders passes because existe starts true.
            if (Config.MustEnterCaseInOut)
            {
                var proIns = Product.Products.Where(x => x.ExtraPropertiesAsString.Contains("caseInOut"));
                var miss = proIns.FirstOrDefault(x => x.ExtraPropertiesAsString.Contains("caseInOut=1"));
                var mout = proIns.FirstOrDefault(x => x.ExtraPropertiesAsString.Contains("caseInOut=0"));
                if (miss != null || mout != null)
                {
                    var cin = batch.Orders().Where(x => x.OrderType == OrderType.Order || x.OrderType == OrderType.Credit);
                    bool existe = cin.Count() == 0;
                    foreach (var c in cin)
                    {
                        foreach (var cx in c.Details)
                        {
                            if (miss != null && cx.Product.ProductId == miss.ProductId)
                            {
                                existe = true;
                                break;
                            }
                            if (mout != null && cx.Product.ProductId == mout.ProductId)
                            {
                                existe = true;
                                break;
                            }

                        }
                        if (existe)
                            break;
                    }

                    if (!existe)
                    {
                        this.DisplayDialog(GetString(Resource.String.label_confirmation), GetString(Resource.String.caseinoutconform));
                        return;
                    }
                }
            }

            // Validation of routes from delivery
            if (orders.Any(o => RouteEx.ContainsOrder(o.OrderId) && Config.DeliveryScanning && !ReadyOrderToFinalize(o)))
            {
                // Reached when a checked order is on the route, delivery scanning is on and some
                // line of that order has not been scan-checked.
                this.DisplayDialog(GetString(Resource.String.label_confirmation), GetString(Resource.String.delivery_scanning));
                return;
            }


            if (Config.ItemGroupedTemplate)
            {
                if (orders.Any(x => !x.ReadyToFinalize))
                {
                    this.DisplayDialog(GetString(Resource.String.warning), "You can finalize only the orders that are ready to it. Please select the orders with the label Ready To Finalize");
                    return;
                }
            }

            // All checked orders must share the first order's Term and CompanyName. Example: terms
            // Net 30, Net 30 and COD stop at the third order.
            var term = orders[0].Term;
            var companyName = orders[0].CompanyName;
            var availableCompaines = SalesmanAvailableCompany.GetCompanies(Config.SalesmanId, batch.Client.ClientId);

            // all orders with the same term
            for (int i = 1; i < orders.Count; i++)
            {
                if (term != orders[i].Term)
                {
                    this.DisplayDialog(GetString(Resource.String.warning), GetString(Resource.String.cantfinalizedifferenttermorders));
                    return;
                }

                // With only one available company the mismatched order is stamped with it and
                // saved, but the warning still shows and finalization stops here.
                if (orders[i].CompanyName != companyName)
                {
                    if (availableCompaines.Count == 1)
                    {
                        CompanyInfo.SelectedCompany = availableCompaines[0];
                        orders[i].CompanyName = CompanyInfo.SelectedCompany.CompanyName;
                        orders[i].CompanyId = CompanyInfo.SelectedCompany.CompanyId;
                        orders[i].Save();
                    }

                    this.DisplayDialog(GetString(Resource.String.warning), GetString(Resource.String.cantfinalizedifferentcompanyorders));
                    return;
                }
            }

            if (orders.Any(x => string.IsNullOrEmpty(x.CompanyName)))
            {
                if (availableCompaines.Count > 1 && orders.Any(x => x.Client.ClientId != batch.Client.ClientId))
                {
                    this.DisplayDialog(GetString(Resource.String.warning), GetString(Resource.String.clientnotdelivered));
                    return;
                }

                this.SelectCompanyDialog(batch.Client.ClientId, () =>
                {
                    foreach (var item in orders.Where(x => string.IsNullOrEmpty(x.CompanyName)))
                    {
                        item.CompanyName = CompanyInfo.SelectedCompany.CompanyName;
                        item.CompanyId = CompanyInfo.SelectedCompany.CompanyId;
                        item.Save();
                    }

                    ContinueFinalizeProcess(orders);

                }, null);

                return;
            }

            ContinueFinalizeProcess(orders);
        }

        /// <summary>
        /// If DEX is enabled and any order is neither dexed nor voided, the user must confirm
        /// finalizing undexed orders; otherwise Config.RemoveWarnings skips the generic
        /// confirmation and goes straight to Proceed.
        /// </summary>
        void ContinueFinalizeProcess(List<Order> orders)
        {
            // Dex
            bool allOrdersDexed = orders.All(x => x.Dexed || x.Voided);

            if (Config.DexAvailable && !allOrdersDexed)
            {
                this.DisplayDialog(GetString(Resource.String.label_confirmation), GetString(Resource.String.donthavedexingconform),
                    false,
                    GetString(Resource.String.yes),
                    GetString(Resource.String.no),
                    (sender1, e1) =>
                    {
                        Proceed(orders);
                    }, null);
                return;
            }

            if (Config.RemoveWarnings)
            {
                Proceed(orders);
                return;
            }

            this.DisplayDialog(GetString(Resource.String.label_confirmation), GetString(Resource.String.finalizeconformmsg),
                false,
                GetString(Resource.String.yes),
                GetString(Resource.String.no),
                (b, c) => 
                {
                    Proceed(orders);
                },
                null);
        }

        /// <summary>
        /// Assigns missing printed ids when configured, then passes the order ids to
        /// FinalizeBatchActivity as a comma list, for example 12,15,18. The client is marked not
        /// editable first, and this activity stays underneath the finalize screen.
        /// </summary>
        void Proceed(List<Order> orders)
        {
            StringBuilder sb = new StringBuilder();
            foreach (var item in orders)
            {
                if (string.IsNullOrEmpty(item.PrintedOrderId) && Config.GeneratePreorderNum)
                {
                    item.PrintedOrderId = InvoiceIdProvider.CurrentProvider().GetId(item);
                    item.Save();
                }

                if (sb.Length > 0)
                {
                    sb.Append(",");
                }

                sb.Append(item.OrderId);
            }

            batch.Client.Editable = false;
            var finalize = new Intent(this, typeof(FinalizeBatchActivity));
            finalize.PutExtra("ordersId", sb.ToString());
            StartActivity(finalize);
        }
        

        bool ReadyOrderToFinalize(Order o)
        {
            return o.Details.All(x => x.DeliveryScanningChecked);
        }
        
        /// <summary>
        /// Returns checked orders in list order. MarkedList is index-aligned with Source because
        /// the Source setter allocates it with the same length.
        /// </summary>
        List<Order> SelectActiveOrders()
        {
            List<Order> orders = new List<Order>();

            for (int i = 0; i < adapter.MarkedList.Length; i++)
            {
                if (adapter.MarkedList[i])
                {
                    orders.Add(adapter.Source[i]);
                }
            }

            return orders;
        }

        // DEX
        void DexButton_Click(object sender, EventArgs e)
        {
            // DEX needs checked, non-voided orders that, under the grouped template, are ready to
            // finalize. A company mismatch stamps the mismatched order and stops with a warning.
            // Orders still lacking a company go through the company dialog first, and DoDex
            // failures are caught so a message and a log entry replace a crash.
            RecordGAEvent("Dex Orders button");
            CannotGetoutNow();
            var orders = SelectActiveOrders();

            if (orders.Count == 0)
            {
                this.DisplayDialog(GetString(Resource.String.warning), GetString(Resource.String.atleastonebeforedex));
                return;
            }

            if (orders.Any(x => x.Voided))
            {
                this.DisplayDialog(GetString(Resource.String.warning), GetString(Resource.String.cannotdexvoidedorher));
                return;
            }

            if (Config.ItemGroupedTemplate)
            {
                if (orders.Any(x => !x.ReadyToFinalize))
                {
                    this.DisplayDialog(GetString(Resource.String.warning), "You can DEX only the orders that are ready to it. Please select the orders with the label Ready To Finalize");
                    return;
                }
            }

            var availableCompaines = SalesmanAvailableCompany.GetCompanies(Config.SalesmanId, batch.Client.ClientId);
            var company = orders[0].CompanyName;
            for (int i = 1; i < orders.Count; i++)
            {
                if (orders[i].CompanyName != company)
                {
                    if (availableCompaines.Count == 1)
                    {
                        CompanyInfo.SelectedCompany = availableCompaines[0];
                        orders[i].CompanyName = CompanyInfo.SelectedCompany.CompanyName;
                        orders[i].CompanyId = CompanyInfo.SelectedCompany.CompanyId;
                        orders[i].Save();
                    }
                    else
                    {
                        // With several companies the order keeps its own company when its
                        // CompanyId is known; otherwise it takes whatever company is currently
                        // selected.
                        var comp = CompanyInfo.Companies.FirstOrDefault(x => x.CompanyId == orders[i].CompanyId);
                        if (comp != null)
                            CompanyInfo.SelectedCompany = comp;
                        orders[i].CompanyName = CompanyInfo.SelectedCompany.CompanyName;
                        orders[i].CompanyId = CompanyInfo.SelectedCompany.CompanyId;
                        orders[i].Save();
                    }
                    
                    this.DisplayDialog(GetString(Resource.String.warning), GetString(Resource.String.dexdifferentcompanyorders));
                    return;
                }
            }

            // A single order is stamped with the company found by its CompanyId, or with the
            // current selection when that id is unknown.
            if (orders.Count == 1)
            {
                var comp = CompanyInfo.Companies.FirstOrDefault(x => x.CompanyId == orders[0].CompanyId);
                if (comp != null)
                    CompanyInfo.SelectedCompany = comp;

                orders[0].CompanyName = CompanyInfo.SelectedCompany.CompanyName;
                orders[0].CompanyId = CompanyInfo.SelectedCompany.CompanyId;
                orders[0].Save();
            }

            if (orders.Any(x => string.IsNullOrEmpty(x.CompanyName)))
            {
                if (availableCompaines.Count > 1 && orders.Any(x => x.Client.ClientId != batch.Client.ClientId))
                {
                    this.DisplayDialog(GetString(Resource.String.warning), GetString(Resource.String.clientnotdelivered));
                    return;
                }

                this.SelectCompanyDialog(batch.Client.ClientId, () =>
                {
                    try
                    {
                        DoDex(orders);
                    }
                    catch (Exception ec)
                    {
                        this.DisplayDialog(GetString(Resource.String.error), GetString(Resource.String.error_dexing));
                        Logger.CreateLog(ec);
                    }
                }, null);

                return;
            }

            try
            {
                DoDex(orders);
            }
            catch (Exception ec)
            {
                this.DisplayDialog(GetString(Resource.String.error), GetString(Resource.String.error_dexing));
                Logger.CreateLog(ec);
            }
        }

        /// <summary>
        /// Sets CompanyInfo.SelectedCompany from the first order, by CompanyId when non-zero and
        /// otherwise by name, falling back to the master company, then builds the DEX text with
        /// Order.DexUs and hands it to CallDex. With Config.AskDEXUoM the user first picks Each or
        /// Case, mapped to "EA" or "CA"; pressing OK with nothing picked leaves uom null.
        /// </summary>
        void DoDex(List<Order> orders)
        {
            int which;
            try
            {
                if (Config.AskDEXUoM)
                {
                    List<string> list = new List<string>();
                    list.Add("Each");
                    list.Add("Case");

                    var dialog = new Android.App.AlertDialog.Builder(this);
                    dialog.SetTitle(GetString(Resource.String.labeltext_dextipo));
                    which = -1;
                    dialog.SetSingleChoiceItems(list.ToArray(), -1, (sender, e) =>
                    {
                        which = e.Which;
                    });

                    dialog.SetCancelable(false);
                    dialog.SetPositiveButton(GetString(Resource.String.ok), (sender, e) =>
                    {
                        string uom = null;
                        switch (which)
                        {
                            case 0:
                                uom = "EA";
                                break;
                            case 1:
                                uom = "CA";
                                break;
                        }

                        var o = orders[0];
                        if (o.CompanyId != 0)
                        {
                            CompanyInfo.SelectedCompany = CompanyInfo.Companies.FirstOrDefault(c => c.CompanyId == o.CompanyId);
                        }
                        else
                        {
                            CompanyInfo.SelectedCompany = CompanyInfo.Companies.FirstOrDefault(c => c.CompanyName == o.CompanyName);
                        }
                        if (CompanyInfo.SelectedCompany == null)
                        {
                            CompanyInfo.SelectedCompany = CompanyInfo.GetMasterCompany();
                        }
                        string dex = Order.DexUs(orders, uom);

                        CallDex(dex);
                    });
                    dialog.SetNegativeButton(GetString(Resource.String.cancel), (sender, e) =>
                    {

                    });
                    var alert = dialog.Create();
                    alert.Show();
                }
                else
                {
                    var o = orders[0];
                    if (o.CompanyId != 0)
                    {
                        CompanyInfo.SelectedCompany = CompanyInfo.Companies.FirstOrDefault(c => c.CompanyId == o.CompanyId);
                    }
                    else
                    {
                        CompanyInfo.SelectedCompany = CompanyInfo.Companies.FirstOrDefault(c => c.CompanyName == o.CompanyName);
                    }
                    if (CompanyInfo.SelectedCompany == null)
                    {
                        CompanyInfo.SelectedCompany = CompanyInfo.GetMasterCompany();
                    }

                    string dex = Order.DexUs(orders);

                    CallDex(dex);
                }
            }
            catch (Exception ec)
            {
                TrackError(ec);
            }

        }

        /// <summary>
        /// Sends the DEX text to the external DEX application as a SEND intent restricted to its
        /// package id and a custom MIME type. If no activity can handle it, StartActivity throws
        /// ActivityNotFoundException, which is tracked here instead of crashing.
        /// </summary>
        void CallDex(string dex)
        {
            try
            {
                string dexSoftwarePackageId = "com.vms.android.VersatileDEX";
                // Create the Intent from our string constant:
                var integrationIntent = new Intent("android.intent.action.SEND");
                // Specify the MIME type which VersatileDEX is known to handle:
                integrationIntent.SetType("text/dex_route_data");
                // Tell our Intent to launch VersatileDEX by setting its package ID:
                integrationIntent.SetPackage(dexSoftwarePackageId);
                // If we don't set a mode, or if we set the mode to 0, we will call up VersatileDEX's "team standard":
                integrationIntent.PutExtra("mode", 0);
                // Attach the DEX Route Data to the Intent:
                integrationIntent.PutExtra(Intent.ExtraText, dex);

                StartActivity(integrationIntent);
            }
            catch (Exception e)
            {
                TrackError(e);
            }
        }

        /// <summary>
        /// Creates the persisted state record the first time the screen starts, holding the batch
        /// id so the screen can be restored later. The record is keyed by this class's full name,
        /// so one batch screen is remembered at a time, and CannotGetoutNow and the print paths
        /// write their flags into this same record.
        /// </summary>
        protected override void OnStart()
        {
            base.OnStart();

           var thisState = ActivityState.GetState(this.GetType().FullName);
           if (thisState == null)
               {
               thisState = new ActivityState();
               thisState.ActivityType = GetType().FullName;
               if (batch != null)
               {
                   thisState.State[BatchIntent] = batch.Id.ToString();
               }
               ActivityState.AddState(thisState);
           }
        }

        /// <summary>
        /// Reloads the batch's orders on every resume, so changes made in child screens appear. The
        /// adapter is created once and refreshed afterwards, which clears the checkboxes;
        /// UpdateStates and InvalidateOptionsMenu then recompute the buttons and the menu.
        /// </summary>
        protected override void OnResume()
        {
            base.OnResume();

            var source = batch.Orders();
            if (adapter == null)
            {
                adapter = new OrdersAdapter(this, batch);
                adapter.Source = source;
                ordersList.Adapter = adapter;
            }
            else
            {
                adapter.Source = source;
                adapter.NotifyDataSetChanged();
            }

            UpdateStates();

            var current = batch.Orders();
            LoadNextActivity();
            InvalidateOptionsMenu();

            // Go To order orderId
            if (goToOrderId > 0)
            {
                // A requested jump happens once: the order opens in its details screen, leaving is
                // locked, and the id is reset so later resumes do not reopen it.
                var order = batch.Orders().FirstOrDefault(x => x.OrderId == goToOrderId);
                if (order != null)
                {
                    Intent intent = new Intent(this, DataAccess.ActivityProvider.CreateActivity("OrderDetailsActivity", order.Client).GetType());
                    intent.PutExtra("orderId", order.OrderId);
                    CannotGetoutNow();
                    StartActivity(intent);
                }
                goToOrderId = 0;
            }
        }

        /// <summary>
        /// Recomputes button enablement and visibility plus the amount, quantity and return totals
        /// from the global order list filtered to this batch.
        /// </summary>
        void UpdateStates()
        {
            // Voiding (Order Creating is used in OptionsMenyu)
            var ordersNoService = Order.Orders.Where(o => o.BatchId == batch.Id && !o.Voided).ToList();
            // ordersNoService holds every non-voided order of the batch, despite its name; having
            // any of them enables void, print and label print.
            voidButton.Enabled = ordersNoService.Count > 0;

            // Reship
            if (CanReship())
            {

                reshipButton.Visibility = ViewStates.Visible;
                voidButton.Visibility = ViewStates.Gone;
            }
            else
            {
                voidButton.Visibility = ViewStates.Visible;
                reshipButton.Visibility = ViewStates.Gone;
            }

            if (Config.HideVoidButton)
            {
                voidButton.Visibility = ViewStates.Gone;
            }

            // Non-voided, unfinished orders of the batch; DEX and finalize need at least one.
            var ordersNotYetDexed = Order.Orders.Where(o => o.BatchId == batch.Id && !o.Voided && !o.Finished).ToList();

            // DEX
            dexButton.Enabled = ordersNotYetDexed.Count > 0;
            finalizeButton.Enabled = ordersNotYetDexed.Count > 0;

            // ClockOut
            clockOutButton.Enabled = (ordersNotYetDexed.Count == 0 && batch.ClockedOut.Date.Year == DateTime.MinValue.Year) || ordersNotYetDexed.All(x => x.Finished);
            // Since the list above excludes finished orders, All(Finished) is true only for an
            // empty list, so clock-out is enabled exactly when no open order remains. This check
            // then disables it once the batch has a clock-out: an unset clock-out has year 1, so
            // the difference from the current year is far above 2.
            if (DateTime.Now.Year - batch.ClockedOut.Year < 2)
            {
                clockOutButton.Enabled = false;
            }

            pickButton.Enabled = ordersNoService.Count > 0;
            printLabel.Enabled = ordersNoService.Count > 0;

            // The same variable is reused for all non-voided orders, finished or not, to compute
            // the totals.
            ordersNotYetDexed = Order.Orders.Where(o => o.BatchId == batch.Id && !o.Voided).ToList();

            double total = ordersNotYetDexed.Sum(x => x.OrderTotalCost());

            double qty = 0;
            double ret = 0;

            // qty sums sold lines of Order documents; ret sums undamaged credit lines of Order
            // documents plus undamaged lines of Credit documents. Example: an Order with 5 sold, 2
            // returned and 1 damaged return, plus a Credit with 3 undamaged, gives qty 5 and ret
            // 5.
            foreach (var item in ordersNotYetDexed)
                foreach (var detail in item.Details)
                    if (item.OrderType == OrderType.Order)
                    {
                        if (!detail.IsCredit)
                            qty += detail.Qty;
                        else
                        {
                            if (!detail.Damaged)
                                ret += detail.Qty;
                        }
                    }
                    else if (item.OrderType == OrderType.Credit)
                    {
                        if (!detail.Damaged)
                            ret += detail.Qty;
                    }

            amountLabel.Text = GetString(Resource.String.amount) + total.ToString("C");
            // Rounded to Config.Round decimal places; the amount uses the current culture's
            // currency format.
            qtyLabel.Text = GetString(Resource.String.qty) + Math.Round(qty, Config.Round).ToString();
            retLabel.Text = GetString(Resource.String.ret) + Math.Round(ret, Config.Round).ToString();

            // A lone No Service order leaves nothing to finalize or print but always allows
            // clock-out, overriding the rules above.
            if (ordersNotYetDexed.Count == 1 && ordersNotYetDexed[0].OrderType == DrameTia.OrderType.NoService)
            {
                finalizeButton.Enabled = false;
                pickButton.Enabled = false;
                this.printLabel.Enabled = false;
                clockOutButton.Enabled = true;
            }
        }

        /// <summary>
        /// Unregisters the DEX receiver and clears its back-reference, detaches button handlers and
        /// releases views. It then deletes every order in Order.Orders, from any batch, that has no
        /// lines, is not No Service and is not voided, so empty non-voided orders do not persist.
        /// </summary>
        protected override void OnDestroy()
        {
            base.OnDestroy();

            if (mDexClientListener != null)
            {
                UnregisterReceiver(mDexClientListener);
                mDexClientListener.Dispose();
                mDexClientListener = null;
                handler.DexHandler = null;
                handler.Dispose();
                filter.Dispose();
                filter = null;
            }

            if (voidButton != null)
            {
                voidButton.Click -= VoidButton_Click;
                voidButton.Dispose();
            }
            voidButton = null;

            if (reshipButton != null)
            {
                reshipButton.Click -= ReshipButton_Click;
                reshipButton.Dispose();
            }
            reshipButton = null;

            if (dexButton != null)
            {
                dexButton.Click -= DexButton_Click;
                dexButton.Dispose();
            }
            dexButton = null;

            if (finalizeButton != null)
            {
                finalizeButton.Click -= FinalizeButton_Click;
                finalizeButton.Dispose();
            }
            finalizeButton = null;

            if (clockOutButton != null)
            {
                clockOutButton.Click -= ClockOutButton_Click;
                clockOutButton.Dispose();
            }
            clockOutButton = null;

            if (pickButton != null)
            {
                pickButton.Click -= PickButton_Click;
                pickButton.Dispose();
            }
            pickButton = null;

            if (adapter != null)
            {
                adapter.Dispose();
            }
            adapter = null;

            if (clockInBatch != null)
            {
                clockInBatch.Dispose();
            }
            clockInBatch = null;

            if (clockOutBatch != null)
            {
                clockOutBatch.Dispose();
            }
            clockOutBatch = null;

            if (amountLabel != null)
            {
                amountLabel.Dispose();
            }
            amountLabel = null;

            if (qtyLabel != null)
            {
                qtyLabel.Dispose();
            }
            qtyLabel = null;

            if (retLabel != null)
            {
                retLabel.Dispose();
            }
            retLabel = null;

            if (ordersList != null)
            {
                ordersList.Dispose();
            }
            ordersList = null;

            var ordersWithoutDetails = new List<Order>();
            foreach (var item in Order.Orders)
            {
                if (item.Details.Count == 0 && item.OrderType != OrderType.NoService && !item.Voided)
                {
                    ordersWithoutDetails.Add(item);
                }
            }

            foreach (var item in ordersWithoutDetails)
            {
                item.Delete();
            }

            GC.Collect();
        }

        /// <summary>
        /// Builds the menu from configuration and client properties each time it is created or
        /// invalidated; without a batch no menu is shown.
        /// </summary>
        public override bool OnCreateOptionsMenu(Android.Views.IMenu menu)
        {
            if (batch == null)
            {
                return false;
            }

            MenuInflater.Inflate(Resource.Menu.batch, menu);

            var item = menu.FindItem(Resource.Id.createCreditOrder);
            if (item != null)
            {
                var credt = DataAccess.ActivityProvider.CreateActivity("OrderCreditActivity");
                var aux = credt.GetType();
                // Credit creation is hidden for full-template clients when the credit screen
                // resolves to FullTemplateActivity.
                item.SetVisible(Config.AllowCreditOrders && !(Config.UseFullTemplateForClient(batch.Client) && aux.FullName == "CalbeRix.FullTemplateActivity"));
            }

            var nosch = menu.FindItem(Resource.Id.createNoService);
            nosch.SetVisible(!Config.PreSale);

            if (adapter != null && adapter.Source != null) 
            {
                // No Service, load order and par-level items are enabled only while the batch is
                // empty.
                nosch.SetEnabled(adapter.Source.Count == 0);
            }

            var ld = menu.FindItem(Resource.Id.createLoadOrder);
            if (ld != null)
            {
                if (!Config.LoadRequest)
                {
                    ld.SetVisible(false);
                }

                if (adapter != null && adapter.Source != null)
                {
                    ld.SetEnabled(adapter.Source.Count == 0);
                }
            }

            var setpar = menu.FindItem(Resource.Id.menuSetParLevel);
            if (setpar != null)
            {
                if (!Config.SetParLevel)
                {
                    setpar.SetVisible(false);
                }

                if (adapter != null && adapter.Source != null)
                {
                    setpar.SetEnabled(adapter.Source.Count == 0);
                }
            }

            bool consEnableds = true;

            // A non-visible client property consignmentenabled equal to "0" hides both consignment
            // items.
            if (!String.IsNullOrEmpty(batch.Client.NonvisibleExtraPropertiesAsString))
            {
                var tupla = batch.Client.NonVisibleExtraProperties.FirstOrDefault(x => x.Item1.ToLowerInvariant() == "consignmentenabled");
                if (tupla != null)
                {
                    if (tupla.Item2 == "0")
                        consEnableds = false;
                }
            }

            item = menu.FindItem(Resource.Id.createConsignmentOrder);
            if (item != null)
            {
                // Consignment counting shows only with both alternative consignment modes off and
                // either a non-empty client template or battery mode.
                bool hasTemplate = !Config.UseFullConsignment && !Config.MagnoliaSetConsignment && ((batch.Client.ConsignmentTemplate != null && batch.Client.ConsignmentTemplate.Count > 0) || Config.UseBattery);
                item.SetVisible(consEnableds && Config.Consignment && hasTemplate);
            }

            item = menu.FindItem(Resource.Id.createSetConsignmentOrder);
            if (item != null)
            {
                if (!Config.UseFullConsignment)
                {
                    // Set consignment shows unless HideSetConsignment is on and the client already
                    // has a template; in full consignment mode the item is retitled and shown
                    // whenever consignment is enabled for the client.
                    bool hasTemplate = (!Config.HideSetConsignment) || (Config.HideSetConsignment && batch.Client.ConsignmentTemplate == null);
                    item.SetVisible(consEnableds && Config.Consignment && hasTemplate);
                }
                else
                {
                    item.SetTitle(GetString(Resource.String.fullconsign));
                    if (Config.ParInConsignment)
                    {
                        item.SetTitle(GetString(Resource.String.addpartoconsign));
                    }
                    item.SetVisible(consEnableds);
                }
            }

            if (batch != null)
            {
                // Customer editing stays hidden for clients with a positive id or marked not
                // editable.
                if (batch.Client.ClientId > 0 || !batch.Client.Editable)
                {
                    var d = menu.FindItem(Resource.Id.createEditCustomerActivity);
                    if (d != null)
                        d.SetVisible(false);
                }
            }

            var clr = menu.FindItem(Resource.Id.createReturnOrderOrder);
            if (clr != null)
            {
                clr.SetVisible(Config.UseReturnInvoice && (!Config.UseFullTemplateForClient(batch.Client) || batch.Client.AllowOneDoc));
            }

            item = menu.FindItem(Resource.Id.createParOrder);
            if (item != null)
            {
                item.SetVisible(Config.ClientDailyPL && !Config.ParInConsignment);
            }

            item = menu.FindItem(Resource.Id.actionDirectPdfGen);
            if (item != null)
            {
                item.SetVisible(batch.Orders().Count > 0);
            }

            item = menu.FindItem(Resource.Id.actionSharePdf);
            if (item != null)
            {
                item.SetVisible(batch.Orders().Count > 0);
            }

            item = menu.FindItem(Resource.Id.createProjectionOrder);
            if (item != null)
            {
                item.SetVisible(Config.GenerateProjection && !isVendor);
            }

            item = menu.FindItem(Resource.Id.createScanBasedMenu);
            if (item != null)
            {
                item.SetVisible(Config.ScanBasedTrading);
            }

            item = menu.FindItem(Resource.Id.createAssetTrackingOrder);
            if (item != null)
            {
                item.SetVisible(Config.AssetTracking);
            }

            item = menu.FindItem(Resource.Id.createSampleOrder);
            if (item != null)
            {
                item.SetVisible(Config.EnableSampleOrder);
            }

            item = menu.FindItem(Resource.Id.actionAttachPhoto);
            if (item != null)
            {
                item.SetVisible(Config.CaptureImages);
            }

            return true;
        }

        /// <summary>
        /// Runs each time the menu is about to show. A locked batch disables creation, hides the
        /// bill item, and shows the payment item only while payments linked to the batch's orders
        /// total less than the batch total and prices are not hidden. Example: a batch total of 100
        /// with linked payments of 60 shows the item.
        /// </summary>
        public override bool OnPrepareOptionsMenu(Android.Views.IMenu menu)
        {
            base.OnPrepareOptionsMenu(menu);

            if (batch == null)
            {
                Logger.CreateLog("batch is null");
                return true;
            }

            if (adapter == null)
            {
                Logger.CreateLog("adapter is null");
                return true;
            }

            if (adapter.Source == null)
            {
                Logger.CreateLog("adapter.Source is null");
                return true;
            }

            if (InvoicePayment.List == null)
            {
                Logger.CreateLog("InvoicePayment.List is null");
                return true;
            }

            var credt = DataAccess.ActivityProvider.CreateActivity("OrderCreditActivity");
            var aux = credt.GetType();
            var orderItem = menu.FindItem(Resource.Id.createOrder);
            if (Config.UseFullTemplateForClient(batch.Client) && aux.FullName == "CalbeRix.FullTemplateActivity")
            {
                orderItem.SetTitle(GetString(Resource.String.superorder));
            }

            if (batch.Status == BatchStatus.Locked)
            {
                var item = menu.FindItem(Resource.Id.createNoService);
                item.SetEnabled(false);
                item = menu.FindItem(Resource.Id.createOrder);
                item.SetEnabled(false);
                item = menu.FindItem(Resource.Id.createCreditOrder);
                item.SetEnabled(false);
                var item1 = menu.FindItem(Resource.Id.createBill);
                item1.SetEnabled(false);
                item1 = menu.FindItem(Resource.Id.createBill);
                item1.SetVisible(false);
                item = menu.FindItem(Resource.Id.action_paymentSetParameters);
                double totalpp = 0;
                foreach (var o in adapter.Source)
                {
                    // For each order only the first payment whose OrderId contains its UniqueId is
                    // added.
                    var invPay = InvoicePayment.List.FirstOrDefault(x => !string.IsNullOrEmpty(x.OrderId) && x.OrderId.Contains(o.UniqueId));
                    if (invPay != null)
                    {
                        totalpp += invPay.Components.Sum(x => x.Amount);
                    }
                }
                item.SetVisible(totalpp < batch.Total() && !Config.HidePriceInTransaction);
            }
            else
            {
                // Disable No Service when there are orders added
                var item = menu.FindItem(Resource.Id.createNoService);
                item.SetEnabled(adapter.Source.Count == 0);
                orderItem = menu.FindItem(Resource.Id.createOrder);
                // Order and credit creation stay enabled only until the batch is clocked out.
                orderItem.SetEnabled(batch.ClockedOut.Year == DateTime.MinValue.Year);
                var creditItem = menu.FindItem(Resource.Id.createCreditOrder);
                creditItem.SetEnabled(batch.ClockedOut.Year == DateTime.MinValue.Year);

                var deliverySales = menu.FindItem(Resource.Id.createBill);
                // Vendor visits create bills only; No Service, order and credit items are hidden.
                if (isVendor)
                {
                    deliverySales.SetVisible(isVendor);
                    item.SetVisible(false);
                    orderItem.SetVisible(false);
                    creditItem.SetVisible(false);
                }
                else
                {
                    deliverySales.SetVisible(false);
                }

                var item2 = menu.FindItem(Resource.Id.action_paymentSetParameters);
                item2.SetVisible(false);
            }
            return true;
        }

        /// <summary>
        /// Maps a menu item to a new or reused order and then to salesman and company selection in
        /// SelectOrderSalesman. Consignment items reuse the client's existing consignment order
        /// from any batch or build one from the client's template; other items build a new order of
        /// the matching type. No Service and attach-photo leave order null and handle themselves.
        /// </summary>
        void CreateOrder(Android.Views.IMenuItem item)
        {
            Order order = null;

            // Only the plain consignment item counts consignment; GoToActivityForOrder passes it
            // on as ConsignmentCountingIntent.
            bool isparin = item.ItemId == Resource.Id.createConsignmentOrder;

            // Consignment
            if (item.ItemId == Resource.Id.createConsignmentOrder || item.ItemId == Resource.Id.createSetConsignmentOrder)
            {
                order = Order.Orders.FirstOrDefault(x => x.OrderType == OrderType.Consignment && x.Client.ClientId == batch.Client.ClientId);
                if (order == null)
                {
                    order = new Order(batch.Client, true);
                    order.TaxRate = batch.Client.TaxRate;
                    order.BatchId = batch.Id;

                    // Add included in template
                    if (batch.Client.ConsignmentTemplate != null)
                    {
                        foreach (var consig in batch.Client.ConsignmentTemplate)
                        {
                            var orderDetail = new OrderDetail(consig.Product, 0, order);
                            order.AddDetail(orderDetail);
                            // Each template product starts at quantity 0 with its template
                            // quantity as ConsignmentOld; ExpectedPrice takes ConsignmentNewPrice
                            // before the price lines below overwrite it.
                            orderDetail.ConsignmentOld = consig.Qty;
                            orderDetail.ConsignmentSet = false;
                            orderDetail.ExpectedPrice = orderDetail.ConsignmentNewPrice;
                            if (Config.ConsignmentKeepPrice)
                            {
                                orderDetail.Price = consig.Price;
                                orderDetail.ConsignmentNewPrice = orderDetail.Price;
                            }
                            else
                            {
                                orderDetail.Price = Product.GetPriceForProduct(orderDetail.Product, order.Client, true, true);
                                orderDetail.ConsignmentNewPrice = Product.GetPriceForProduct(orderDetail.Product, order.Client, true, true);
                            }
                        }
                    }

                    if (Config.ParInConsignment || Config.ConsignmentBeta)
                    {
                        order.AddParInConsignment();
                    }


                    order.OrderType = OrderType.Consignment;

                    if (Config.ConsignmentBeta)
                    {
                        order.ExtraFields = DataAccess.SyncSingleUDF("cosignmentOrder", "1", order.ExtraFields);
                    }

                    // The extra fields record the mode: full consignment flags both counting and
                    // setting, the counting item flags counting, and the set item flags setting.
                    if (Config.UseFullConsignment)
                    {
                        order.ExtraFields = DataAccess.SyncSingleUDF("ConsignmentCount", "1", order.ExtraFields);
                        order.ExtraFields = DataAccess.SyncSingleUDF("ConsignmentSet", "1", order.ExtraFields);
                    } else if (isparin)
                    {
                        order.ExtraFields = DataAccess.SyncSingleUDF("ConsignmentCount", "1", order.ExtraFields);
                    }
                    else
                    {
                        order.ExtraFields = DataAccess.SyncSingleUDF("ConsignmentSet", "1", order.ExtraFields);
                    }

                    order.Save();

                    // Inventory is saved right after the consignment order is created when
                    // inventory tracking is on.
                    if (Config.TrackInventory)
                    {
                        DataAccessEx.SaveInventory();
                    }
                }
            }

            bool newFormat = false;

            // Create Order
            switch (item.ItemId)
            {
                case Resource.Id.createBill:
                    order = new Order(batch.Client, true);
                    order.OrderType = OrderType.Bill;
                    Logger.CreateLog("7 Created order id" + order.OrderId.ToString());
                    order.BatchId = batch.Id;
                    Logger.CreateLog("Created order id" + order.OrderId.ToString());

                    // Bill orders are company-stamped and saved here, while other types are saved
                    // later in GoToActivityForOrder.
                    if (!Config.UseClientClassAsCompanyName || string.IsNullOrEmpty(order.CompanyName))
                    {
                        if (SalesmanAvailableCompany.GetCompanies(order.SalesmanId, order.Client.ClientId).Count > 1)
                        {
                            order.CompanyName = CompanyInfo.SelectedCompany.CompanyName;
                            order.CompanyId = CompanyInfo.SelectedCompany.CompanyId;
                        }
                        else
                        {
                            order.CompanyName = string.Empty;
                        }
                    }

                    order.Save();
                    break;

                case Resource.Id.createOrder:
                    RecordGAEvent("menu option Create Order");

                    // Over-limit clients cannot get new sales, scan-based or sample orders;
                    // credits and returns are still allowed.
                    if (batch.Client.IsOverCreditLimit())
                    {
                        this.DisplayDialog(GetString(Resource.String.warning), GetString(Resource.String.ovecredit));
                        return;
                    }
                    order = new Order(batch.Client, true);
                    order.OrderType = OrderType.Order;
                    Logger.CreateLog("6 Created order id" + order.OrderId.ToString());
                    break;

                case Resource.Id.createScanBasedMenu:
                    RecordGAEvent("menu option Create Scan-Based Trading");

                    if (batch.Client.IsOverCreditLimit())
                    {
                        this.DisplayDialog(GetString(Resource.String.warning), GetString(Resource.String.ovecredit));
                        return;
                    }
                    order = new Order(batch.Client, true);
                    order.OrderType = OrderType.Order;
                    order.IsScanBasedTrading = true;
                    Logger.CreateLog("6 Created order id" + order.OrderId.ToString());
                    break;

                case Resource.Id.createCreditOrder:
                    RecordGAEvent("menu option Create Credit");
                    order = new Order(batch.Client, true);
                    order.OrderType = OrderType.Credit;

                    // The credit is attributed to the original salesman of the first batch order
                    // found on the route, and the current salesman is recorded in DeliveredBy.
                    if (Config.SalesmanInCreditDel)
                    {
                        var delOrder = batch.Orders().FirstOrDefault(x => RouteEx.ContainsOrder(x.OrderId));
                        if (delOrder != null)
                            order.SalesmanId = delOrder.OriginalSalesmanId;

                        order.ExtraFields = DataAccess.SyncSingleUDF("DeliveredBy", Config.SalesmanId.ToString(), order.ExtraFields);
                    }
                    Logger.CreateLog("5 Created order id" + order.OrderId.ToString());
                    break;

                case Resource.Id.createReturnOrderOrder:
                    RecordGAEvent("menu option Create Return");
                    order = new Order(batch.Client, true);
                    order.OrderType = OrderType.Return;
                    Logger.CreateLog("Created order id" + order.OrderId.ToString());
                    break;

                case Resource.Id.createNoService:

                    RecordGAEvent("menu option Create No Service");

                    // No Service is only allowed on an empty batch; after confirmation a reason
                    // and comment are collected and CreateNoService closes the visit.
                    if (adapter.Source.Count != 0)
                    {
                        this.DisplayDialog(GetString(Resource.String.warning), GetString(Resource.String._add_noservice_orders));
                        return;
                    }

                    this.DisplayDialog(GetString(Resource.String.warning), GetString(Resource.String.isssssuretoseetype), false, GetString(Resource.String.yes), GetString(Resource.String.no), (sender21, e21) =>
                        {
                            ShowReasonList(ReasonType.No_Service, (x, y) => { CreateNoService(x, y); });
                        }, null);
                    return;

                case Resource.Id.createParOrder:
                    RecordGAEvent("menu option Par Level Invoice");
                    // Unless several par invoices are allowed, an existing non-voided par order of
                    // this client is reused; newFormat stays false for it and becomes true only
                    // for a new one.
                    if (!Config.AllowMultParInvoices)
                    {
                        order = Order.Orders.FirstOrDefault(x => x.OrderType == OrderType.Order && x.IsParLevel && x.Client.ClientId == batch.Client.ClientId && !x.Voided);
                    }
                    if (order == null)
                    {
                        order = new Order(batch.Client, true);
                        order.OrderType = OrderType.Order;
                        order.IsParLevel = true;
                        order.BatchId = batch.Id;
                        Logger.CreateLog("Created order id" + order.OrderId.ToString());
                        newFormat = true;
                    }
                    break;

                case Resource.Id.createSampleOrder:
                    RecordGAEvent("menu option Sample");
                    if (batch.Client.IsOverCreditLimit())
                    {
                        this.DisplayDialog(GetString(Resource.String.warning), GetString(Resource.String.ovecredit));
                        return;
                    }
                    order = new Order(batch.Client, true);
                    order.OrderType = OrderType.Sample;
                    Logger.CreateLog("6 Created order id" + order.OrderId.ToString());
                    break;

                case Resource.Id.actionAttachPhoto:
                    RecordGAEvent("menu option Attach Photo");
                    GoToAttachImageToOrder();
                    break;
            }

            if (order != null)
            {
                CannotGetoutNow();
                SelectOrderSalesman(order, isparin, newFormat);
            }
        }

        void GoToAttachImageToOrder()
        {
            var orders = SelectActiveOrders();

            if (orders.Count == 0)
            {
                this.DisplayDialog(GetString(Resource.String.warning), GetString(Resource.String.selectorderfirst));
                return;
            }

            if (orders.Count > 1)
            {
                this.DisplayDialog(GetString(Resource.String.warning), "Please select only one order to continue to attach photo.");
                return;
            }

            var intent = new Intent(this, typeof(ViewCapturedImagesActivity));
            intent.PutExtra("orderId", orders.FirstOrDefault().OrderId);
            StartActivity(intent);

        }

        /// <summary>
        /// Chooses which salesman the order belongs to, then a company, then opens the editing
        /// screen. With Config.SelectSalesRepForInvoice every salesman is offered; otherwise a
        /// subsalesmen field on the current salesman, holding comma-separated ids, offers those;
        /// otherwise the order's own salesman is used without asking. Cancelling a salesman choice
        /// deletes the order when it has no lines.
        /// </summary>
        void SelectOrderSalesman(Order order, bool consignmentCounting, bool newOrder)
        {
            if (Config.SelectSalesRepForInvoice)
            {
                var salesmen = Salesman.List.OrderBy(x => x.Name).ToList();
                var dialog = new Android.App.AlertDialog.Builder(this);
                dialog.SetTitle(GetString(Resource.String.selesman));
                // which starts at 0 to match the preselected first row, so OK without touching the
                // list picks the first salesman.
                int which = 0;
                var list = salesmen.Select(x => x.Name.ToString()).ToArray();
                dialog.SetSingleChoiceItems(list, 0, (sender, e) =>
                {
                    which = e.Which;
                });

                AlertDialog alert = null;

                dialog.SetCancelable(false);
                dialog.SetPositiveButton(GetString(Resource.String.ok), (sender, e) =>
                {
                    if (which > -1)
                    {
                        this.SelectCompanyDialog(salesmen[which].Id, order.Client.ClientId, () =>
                        {
                            GoToActivityForOrder(order, salesmen[which].Id, consignmentCounting, newOrder);
                        }, null);
                    }
                });
                dialog.SetNegativeButton(GetString(Resource.String.cancel), (sender, e) =>
                {
                    if (order.Details.Count == 0)
                        order.Delete();
                });
                alert = dialog.Create();
                alert.Show();
            }
            else
            {
                var me = Salesman.List.FirstOrDefault(x => x.Id == Config.SalesmanId);
                if (me != null)
                {
                    string subsalesman = DataAccess.GetSingleUDF("subsalesmen", me.ExtraProperties);
                    if (!string.IsNullOrEmpty(subsalesman))
                    {
                        var ids = subsalesman.Split(',');
                        // The cast makes Contains resolve through the array's list interface,
                        // matching salesman ids as text.
                        var salesmen = Salesman.FullList.Where(x => ((IList<string>)ids).Contains(x.Id.ToString())).OrderBy(x => x.Name).ToList();
                        var dialog = new Android.App.AlertDialog.Builder(this);
                        dialog.SetTitle(GetString(Resource.String.selesman));
                        int which = 0;
                        var list = salesmen.Select(x => x.Name.ToString()).ToArray();
                        dialog.SetSingleChoiceItems(list, 0, (sender, e) =>
                        {
                            which = e.Which;
                        });

                        AlertDialog alert = null;

                        dialog.SetCancelable(false);
                        dialog.SetPositiveButton(GetString(Resource.String.ok), (sender, e) =>
                        {
                            if (which > -1)
                            {
                                this.SelectCompanyDialog(salesmen[which].Id, order.Client.ClientId, () =>
                                {
                                    GoToActivityForOrder(order, salesmen[which].Id, consignmentCounting, newOrder);
                                }, null);
                            }
                        });
                        dialog.SetNegativeButton(GetString(Resource.String.cancel), (sender, e) =>
                        {
                            if (order.Details.Count == 0)
                                order.Delete();
                        });
                        alert = dialog.Create();
                        alert.Show();

                        return;
                    }
                }

                this.SelectCompanyDialog(order.SalesmanId, order.Client.ClientId, () =>
                {
                    GoToActivityForOrder(order, order.SalesmanId, consignmentCounting, newOrder);
                }, null);
            }
        }

        /// <summary>
        /// Stamps the company and salesman on the order, saves it and opens the screen for its
        /// type: consignment screens, the par-level screen, the credit screen, the super template
        /// pairing an order with a credit, or the regular details screen. Consignment returns early
        /// after its own save.
        /// </summary>
        void GoToActivityForOrder(Order order, int salesmanId, bool consignmentCounting, bool newOrder)
        {
            Intent intent;
            if (order.OrderType == OrderType.Consignment)
            {
                if (SalesmanAvailableCompany.GetCompanies(salesmanId, order.Client.ClientId).Count > 1)
                {
                    order.CompanyName = CompanyInfo.SelectedCompany.CompanyName;
                    order.CompanyId = CompanyInfo.SelectedCompany.CompanyId;
                }
                else
                {
                    order.CompanyName = string.Empty;
                }

                order.Save();

                if (!Config.UseFullConsignment)
                {
                    intent = new Intent(this, typeof(ConsignmentActivity));
                }
                else
                {
                    intent = new Intent(this, typeof(FullConsignmentActivity));
                }
                intent.PutExtra("ConsignmentOrderIdIntent", order.OrderId);
                if (consignmentCounting)
                {
                    intent.PutExtra("ConsignmentCountingIntent", "1");
                }
                StartActivity(intent);
                return;
            }
            else if (order.IsParLevel)
            {
                intent = new Intent(this, typeof(ClientDailyParLevelActivity));
                intent.PutExtra("batchId", batch.Id);
                intent.PutExtra("newOrder", newOrder ? "1" : "0");

            }
            else if (order.OrderType == OrderType.Credit || order.OrderType == OrderType.Return)
            {
                var credt = DataAccess.ActivityProvider.CreateActivity("OrderCreditActivity");
                var aux = credt.GetType();
                intent = new Intent(this, aux);
            }

            else if (Config.UseFullTemplateForClient(order.Client) && order.OrderType != OrderType.Bill && !batch.Client.AllowOneDoc)
            {
                // Pairs this order with a new credit sharing a fresh RelationUniqueId, a GUID in
                // 32-hex-digit N format; the row click handler later finds partners by this id.
                order.RelationUniqueId = Guid.NewGuid().ToString("N");

                // The super template
                Order credit = new Order(batch.Client, true);
                credit.OrderType = OrderType.Credit;
                credit.BatchId = batch.Id;
                credit.RelationUniqueId = order.RelationUniqueId;

                if (!Config.UseClientClassAsCompanyName || string.IsNullOrEmpty(credit.CompanyName))
                {
                    // Here one available company is enough to stamp the selected company, while
                    // the consignment branch above requires more than one.
                    if (SalesmanAvailableCompany.GetCompanies(salesmanId, credit.Client.ClientId).Count >= 1)
                    {
                        credit.CompanyName = CompanyInfo.SelectedCompany.CompanyName;
                        credit.CompanyId = CompanyInfo.SelectedCompany.CompanyId;
                    }
                    else
                    {
                        credit.CompanyName = string.Empty;
                    }
                }

                credit.Save();

                intent = new Intent(this, typeof(SuperOrderTemplateActivity));
                intent.PutExtra("creditId", credit.OrderId);
            }
            else
            {
                intent = new Intent(this, DataAccess.ActivityProvider.CreateActivity("OrderDetailsActivity", batch.Client).GetType());
            }

            intent.PutExtra("orderId", order.OrderId);

            // Par-level orders keep the batch id they were given when created.
            if (!order.IsParLevel)
            {
                order.BatchId = batch.Id;
            }

            if (!Config.UseClientClassAsCompanyName || string.IsNullOrEmpty(order.CompanyName))
            {
                var x = SalesmanAvailableCompany.GetCompanies(salesmanId, order.Client.ClientId).Count;
                if (x >= 1)
                {
                    order.CompanyName = CompanyInfo.SelectedCompany.CompanyName;
                    order.CompanyId = CompanyInfo.SelectedCompany.CompanyId;
                }
                else
                {
                    order.CompanyName = string.Empty;
                }
            }

            // With return invoices, a Return order is stored as a Credit and the screen is told
            // through the returnInvoice extra.
            if (Config.UseReturnInvoice && order.OrderType == OrderType.Return)
            {
                order.OrderType = OrderType.Credit;
                intent.PutExtra("returnInvoice", 1);
            }

            order.SalesmanId = salesmanId;
            order.Save();
            StartActivity(intent);
        }

        /// <summary>
        /// Handles the menu in order: the go-to-client item does nothing, then the due-invoice rule
        /// may block creation items, then dedicated actions such as asset tracking, projection,
        /// PDF, share, load, par level, payments and customer editing return; anything else reaches
        /// CreateOrder.
        /// </summary>
        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            base.OnOptionsItemSelected(item);

            if (item.ItemId == Resource.Id.gotoclient)
            {
                return true;
            }

            if (!CanCreateOrder(item.ItemId))
            {
                this.DisplayDialog(GetString(Resource.String.warning), "The customer has due invoices. Order creation is not allowed.");
                return true;
            }

            if (item.ItemId == Resource.Id.createAssetTrackingOrder)
            {
                StartAssetTracking();
                return true;
            }

            if (item.ItemId == Resource.Id.createProjectionOrder)
            {
                GenerateProjection();
                return true;
            }

            if (item.ItemId == Resource.Id.actionDirectPdfGen)
            {
                ShowOrdersPdf();
                return true;
            }

            if (item.ItemId == Resource.Id.actionSharePdf)
            {
                var orders = SelectActiveOrders();
                if (orders.Count == 0)
                {
                    this.DisplayDialog(GetString(Resource.String.warning), GetString(Resource.String.selectatleastone));
                    return true;
                }

                // PdfHelper returns a file path; null or empty means the PDF could not be made.
                var orderPdfFile = PdfHelper.GetOrdersPdf(orders, this);
                if (string.IsNullOrEmpty(orderPdfFile))
                {
                    this.DisplayDialog(GetString(Resource.String.error), GetString(Resource.String.errorpdfmsg));
                    return true;
                }

                try
                {
                    Xamarin.Essentials.ShareFileRequest request = new Xamarin.Essentials.ShareFileRequest();
                    request.Title = "Share Order as Pdf";
                    request.File = new Xamarin.Essentials.ShareFile(orderPdfFile);
                    // The share request is started without awaiting its task, and the handler
                    // returns at once.
                    Xamarin.Essentials.Share.RequestAsync(request);
                    return true;
                }
                catch (Exception e)
                {
                    Logger.CreateLog(e.ToString());
                    return true;
                }
            }

            if (item.ItemId == Resource.Id.createLoadOrder)
            {
                // Load orders belong to a special client found by its name prefix or created on
                // demand; an existing load order that is not pending is reused.
                var newLoad = Client.Clients.FirstOrDefault(x => x.ClientName.StartsWith("Salesman: "));
                if (newLoad == null)
                    newLoad = Client.CreateSalesmanClient();

                var loadOrderTemplate = Order.Orders.FirstOrDefault(x => x.OrderType == OrderType.Load && !x.PendingLoad);
                if (loadOrderTemplate == null)
                {
                    loadOrderTemplate = new Order(newLoad, true);
                    loadOrderTemplate.OrderType = OrderType.Load;
                    loadOrderTemplate.SalesmanId = 0;
                }

                loadOrderTemplate.Save();

                Intent intent = new Intent(this, typeof(NewLoadOrderTemplateActivity));
                intent.PutExtra("orderId", loadOrderTemplate.OrderId);
                intent.PutExtra("clientIdIntent", batch.Client.ClientId);
                StartActivity(intent);
                return true;
            }


            if (item.ItemId == Resource.Id.menuSetParLevel)
            {
                using (var intent = new Intent(this, typeof(SetParLevelActivity)))
                {
                    intent.PutExtra("canGetOutIntent", 1);
                    StartActivity(intent);
                }

                return true;
            }

            if (item.ItemId == Resource.Id.action_paymentSetParameters)
            {
                // Every order of the batch, not only the checked ones, goes to the payment screen
                // as a comma list of ids.
                var list = adapter.Source;
                StringBuilder sb = new StringBuilder();
                foreach (var item1 in list)
                {
                    if (sb.Length > 0)
                    {
                        sb.Append(",");
                    }
                    sb.Append(item1.OrderId);
                }
                using (var intent = new Intent(this, typeof(PaymentSetValuesActivity)))
                {
                    CannotGetoutNow();
                    intent.PutExtra("ordersId", sb.ToString());
                    intent.PutExtra("commingFromFinalize", 1);

                    StartActivity(intent);
                }
                return true;
            }

            if (item.ItemId == Resource.Id.createEditCustomerActivity)
            {
                if (batch.Client != null)
                {
                    var intent1 = new Intent(this, typeof(EditClientActivity));
                    intent1.PutExtra("clientIdIntent", batch.Client.ClientId);
                    StartActivity(intent1);
                    return true;
                }
            }

            // Other Options
            CreateOrder(item);
            return true;
        }

        void StartAssetTracking()
        {
            Intent intent = new Intent(this, typeof(AssetTrackingActivity));
            intent.PutExtra("clientId", batch.Client.ClientId);
            StartActivity(intent);
        }

        /// <summary>
        /// Only projection, consignment, order and par items are checked. An open invoice counts as
        /// due when its balance is positive, its due date is before today, and no standalone
        /// payment with empty OrderId covering it has components at least equal to its balance. A
        /// limit of 0 blocks on any due invoice; a limit N &gt; 0 blocks at N or more. Example:
        /// limit 2, three overdue invoices, one fully paid, gives 2 and blocks.
        /// </summary>
        bool CanCreateOrder(int itemId)
        {
            if (itemId == Resource.Id.createProjectionOrder || itemId == Resource.Id.createConsignmentOrder ||
                itemId == Resource.Id.createSetConsignmentOrder || itemId == Resource.Id.createOrder ||
                itemId == Resource.Id.createParOrder)
            {
                if (Config.CheckDueInvoicesInCreateOrder || Config.CheckDueInvoicesQtyInCreateOrder > 0)
                {
                    int dueQty = 0;
                    foreach (var item in openInvoices)
                    {
                        if (item.Balance <= 0 || item.DueDate >= DateTime.Today)
                            continue;

                        // Only the first standalone payment listing this invoice is considered.
                        var invPayment = InvoicePayment.List.FirstOrDefault(x => string.IsNullOrEmpty(x.OrderId) && x.Invoices().FirstOrDefault(y => y.InvoiceId == item.InvoiceId) != null);

                        if (invPayment == null)
                        {
                            dueQty++;
                            continue;
                        }

                        if (invPayment != null)
                        {
                            var total = invPayment.Components.Sum(x => x.Amount);
                            if (total < item.Balance)
                            {
                                dueQty++;
                            }
                        }
                    }

                    if (Config.CheckDueInvoicesQtyInCreateOrder == 0 && dueQty > 0)
                    {
                        return false;
                    }

                    if (Config.CheckDueInvoicesQtyInCreateOrder > 0 && dueQty >= Config.CheckDueInvoicesQtyInCreateOrder)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Opens the customer's existing projection in the details screen, or computes the next
        /// delivery order when none exists.
        /// </summary>
        void GenerateProjection()
        {
            var order = Order.GetProjectionForCustomer(batch.Client);
            if (order == null)
                order = Order.CalculateNextDeliveryOrder(batch.Client);

            var type = DataAccess.ActivityProvider.CreateActivity("OrderDetailsActivity", order.Client).GetType();
            Intent intent = new Intent(this, type);
            intent.PutExtra("orderId", order.OrderId);
            StartActivity(intent);
        }

        void ShowOrdersPdf()
        {
            var orders = SelectActiveOrders();

            if (orders.Count == 0)
            {
                this.DisplayDialog(GetString(Resource.String.warning), GetString(Resource.String.atleastoneorder));
                return;
            }

            PdfHelper.ShowOrdersPdf(orders, this);
        }

        /// <summary>
        /// With image capture on, no reason is asked: a finished No Service order is created,
        /// NoServiceActivity opens and action is never called. Without reasons of this type the
        /// comment dialog runs with reason 0. Otherwise OK needs a selected reason, and the action
        /// receives its id and description.
        /// </summary>
        void ShowReasonList(ReasonType reason, Action<int, string> action)
        {
            if (Config.CaptureImages)
            {
                var order = new Order(batch.Client, true);
                order.OrderType = OrderType.NoService;
                order.BatchId = batch.Id;
                order.Finished = true;
                order.AsPresale = true;
                order.Latitude = DataAccess.LastLatitude;
                order.Longitude = DataAccess.LastLongitude;
                order.Save();

                var intent = new Intent(this, typeof(NoServiceActivity));
                intent.PutExtra("orderId", order.OrderId);
                StartActivity(intent);
                return;
            }

            var reasons = Reason.GetReasonsByType(reason);

            if (reasons.Count == 0)
            {
                ShowReasonCommentDialog(action, 0);
                return;
            }

            var options = reasons.Select(x => x.Description).ToList();
            var dialog = new AlertDialog.Builder(this);
            dialog.SetTitle(GetString(Resource.String.selreason));

            var which = -1;
            dialog.SetSingleChoiceItems(options.ToArray(), which, (sender1, e1) =>
            {
                which = e1.Which;
            });

            dialog.SetPositiveButton(GetString(Resource.String.ok), (sender1, e1) =>
            {

                if (which != -1 && which < reasons.Count)
                {
                    action?.Invoke(reasons[which].Id, reasons[which].Description);
                }
            });

            dialog.SetNegativeButton(GetString(Resource.String.cancel), (s1, e1) =>
            {
                return;
            });

            dialog.SetCancelable(true);
            var alert = dialog.Create();
            alert.Show();
        }

        /// <summary>
        /// Same selection flow carrying a date, used by reshipping; this variant has no
        /// image-capture branch.
        /// </summary>
        void ShowReasonList(ReasonType reason, DateTime date, Action<DateTime, int, string> action)
        {
            var reasons = Reason.GetReasonsByType(reason);

            if (reasons.Count == 0)
            {
                ShowReasonCommentDialog(action, date, 0);
                return;
            }

            var options = reasons.Select(x => x.Description).ToList();
            var dialog = new AlertDialog.Builder(this);
            dialog.SetTitle(GetString(Resource.String.selreason));

            var which = -1;
            dialog.SetSingleChoiceItems(options.ToArray(), which, (sender1, e1) =>
            {
                which = e1.Which;
            });

            dialog.SetPositiveButton(GetString(Resource.String.ok), (sender1, e1) =>
            {

                if (which != -1 && which < reasons.Count)
                {
                    action?.Invoke(date, reasons[which].Id, reasons[which].Description);
                }
            });

            dialog.SetNegativeButton(GetString(Resource.String.cancel), (s1, e1) =>
            {
                return;
            });

            dialog.SetCancelable(true);
            var alert = dialog.Create();
            alert.Show();
        }

        /// <summary>
        /// Requires a non-empty comment; an empty one shows a warning and the action is not called,
        /// while the dialog itself closes on any button press.
        /// </summary>
        void ShowReasonCommentDialog(Action<int, string> action, int reasonId = 0)
        {
            LayoutInflater inflater = LayoutInflater.From(this);
            View view = inflater.Inflate(Resource.Layout.AddDueInvComment, null);

            AlertDialog.Builder dialog = new AlertDialog.Builder(this);
            dialog.SetView(view);

            var txt = view.FindViewById<TextView>(Resource.Id.textView1);
            txt.Text = GetString(Resource.String.typecommenttext);

            var userInput = view.FindViewById<EditText>(Resource.Id.insertCommentText);
            userInput.Text = "";
            userInput.SetLines(2);
            userInput.SetMinLines(2);
            userInput.SetMaxLines(2);

            dialog.SetCancelable(false);

            AlertDialog alert = null;
            dialog.SetNegativeButton(GetString(Resource.String.cancel), (sender1, e1) =>
            {
                return;
            });

            dialog.SetPositiveButton(GetString(Resource.String.addcomment), (sender, e) =>
            {
                if (string.IsNullOrEmpty(userInput.Text))
                {
                    this.DisplayDialog(GetString(Resource.String.warning), GetString(Resource.String.pleaseaddcomment));
                    return;
                }

                action?.Invoke(reasonId, userInput.Text);
            });

            alert = dialog.Create();
            alert.Show();

            //Alert Dialog display
            alert.Window.SetSoftInputMode(SoftInput.StateVisible);
        }

        /// <summary>
        /// Date-carrying twin of the comment dialog above, used when reshipping without predefined
        /// reasons.
        /// </summary>
        void ShowReasonCommentDialog(Action<DateTime, int, string> action, DateTime date, int reasonId = 0)
        {
            LayoutInflater inflater = LayoutInflater.From(this);
            View view = inflater.Inflate(Resource.Layout.AddDueInvComment, null);

            AlertDialog.Builder dialog = new AlertDialog.Builder(this);
            dialog.SetView(view);

            var txt = view.FindViewById<TextView>(Resource.Id.textView1);
            txt.Text = GetString(Resource.String.typecommenttext);

            var userInput = view.FindViewById<EditText>(Resource.Id.insertCommentText);
            userInput.Text = "";
            userInput.SetLines(2);
            userInput.SetMinLines(2);
            userInput.SetMaxLines(2);

            dialog.SetCancelable(false);

            AlertDialog alert = null;
            dialog.SetNegativeButton(GetString(Resource.String.cancel), (sender1, e1) =>
            {
                return;
            });

            dialog.SetPositiveButton(GetString(Resource.String.addcomment), (sender, e) =>
            {
                if (string.IsNullOrEmpty(userInput.Text))
                {
                    this.DisplayDialog(GetString(Resource.String.warning), GetString(Resource.String.pleaseaddcomment));
                    return;
                }

                action?.Invoke(date, reasonId, userInput.Text);
            });

            alert = dialog.Create();
            alert.Show();

            //Alert Dialog display
            alert.Window.SetSoftInputMode(SoftInput.StateVisible);
        }

        /// <summary>
        /// Creates a finished No Service order carrying the reason, comment, location and a printed
        /// id, then locks and clocks out the batch. The saved state is dropped, the order is
        /// attached to today's first route entry for this client, and the user returns to the main
        /// screen.
        /// </summary>
        void CreateNoService(int reasonId, string comment)
        {
            // create new order
            Order order = new Order(batch.Client, true);
            order.OrderType = OrderType.NoService;
            Logger.CreateLog("4 Created order id" + order.OrderId.ToString());
            order.BatchId = batch.Id;
            order.Comments = comment;
            order.Finished = true;
            order.AsPresale = true;
            order.Latitude = DataAccess.LastLatitude;
            order.Longitude = DataAccess.LastLongitude;
            order.PrintedOrderId = InvoiceIdProvider.CurrentProvider().GetId(order);
            order.ReasonId = reasonId;
            order.Save();

            // close batch
            batch.Status = BatchStatus.Locked;
            batch.ClockedOut = DateTime.Now;
            batch.Save();

            // No orders - remove this item
            if (batch.Orders().Count == 0)
            {
                batch.Delete();
            }

            var state = ActivityState.GetState(this.GetType().FullName);
            if (state != null)
            {
                ActivityState.RemoveState(state);
            }

            var route = RouteEx.Routes.Where(x => x.Date.Date == DateTime.Today).ToList();
            foreach (var route1 in route)
            {
                if (route1.Client != null && route1.Client.ClientId == batch.Client.ClientId)
                {
                    route1.AddOrderToStop(order.UniqueId);
                    break;
                }
            }

            GoBackToMainActivity();
        }
        
        /// <summary>
        /// DEX completion callback: hands the results and errors, with every non-voided order that
        /// has lines across all batches, to the three-argument HandleDexResponse, then refreshes
        /// the list.
        /// </summary>
        public void HandleDexResponse(string results, string errors)
        {
            var list = Order.Orders.Where(o => !o.Voided && o.Details.Count > 0).ToList();
            this.HandleDexResponse(results, errors, list);
            adapter.NotifyDataSetChanged();
        }

        /// <summary>
        /// Back leaves freely while canGetOut is true, when the batch is empty, or with
        /// Config.CanLeaveBatch while any order is unfinished; an empty batch is deleted on the way
        /// out. Otherwise leaving needs every order voided or finished and a recorded clock-out,
        /// and the state record is dropped before finishing. Other keys go to the base class.
        /// </summary>
        public override bool OnKeyDown(Keycode keyCode, KeyEvent e)
        {
            if (keyCode == Keycode.Back)
            {
                var thisState = ActivityState.GetState(this.GetType().FullName);
                bool canLeave = adapter.Source.Count == 0 || (Config.CanLeaveBatch && adapter.Source.Any(x => !x.Finished));
                    
                if (canGetOut || canLeave)
                {
                    if (batch.Orders().Count == 0)
                    {
                        batch.Delete();
                    }

                    if (thisState != null)
                    {
                        ActivityState.RemoveState(thisState);
                    }

                    Finish();
                    return true;
                }

                if (!adapter.Source.All(x => x.Voided || x.Finished))
                {
                    this.DisplayDialog(GetString(Resource.String.warning), GetString(Resource.String.cannotclosebatch));
                    return true;
                }

                if (batch.ClockedOut.Year == DateTime.MinValue.Year)
                {
                    this.DisplayDialog(GetString(Resource.String.warning), GetString(Resource.String.youmusclockout));
                    return true;
                }

                if (thisState != null)
                {
                    ActivityState.RemoveState(thisState);
                }

                if (batch.Orders().Count == 0)
                {
                    batch.Delete();
                }

                Finish();
                return true;
            }

            return base.OnKeyDown(keyCode, e);
        }

        /// <summary>
        /// Only with Config.AdvanceSequencyNum: fails when the salesman's sequence expired before
        /// today or when the next numbers would pass SequenceTo. Example: SequenceTo 1000,
        /// LastPrintedId 998 and 3 documents gives 1001, which is above 1000, so false. A salesman
        /// missing from the list passes.
        /// </summary>
        public bool CanFinaliceOrReship(int numbersOfDoc)
        {
            if (!Config.AdvanceSequencyNum)
                return true;

            var me = Salesman.List.FirstOrDefault(x => x.Id == Config.SalesmanId);
            if (me == null)
                return true;

            if (me.SequenceExpirationDate.HasValue)
            {
                if (me.SequenceExpirationDate.Value.Subtract(DateTime.Today).TotalDays < 0)
                {
                    return false;
                }
            }

            return me.SequenceTo >= Config.LastPrintedId + numbersOfDoc;
        }

        /// <summary>
        /// List adapter over the batch's orders. Every NotifyDataSetChanged reloads Source from the
        /// batch, and assigning Source reallocates MarkedList as all false with the new length, so
        /// checked indexes never point past the list but are cleared on each refresh.
        /// </summary>
        class OrdersAdapter : BaseAdapter
        {
            BatchActivity activity;
            IList<Order> source;

            public IList<Order> Source
            {
                get
                {
                    return source;
                }
                set
                {
                    source = value;
                    MarkedList = new bool[source.Count];
                }
            }

            /// <summary>
            /// Row tag holding the order and its position; it derives from Java.Lang.Object so it
            /// can be stored in a view's Tag.
            /// </summary>
            class T : Java.Lang.Object
            {
                public Order Order { get; set; }
                public int Index { get; set; }
            }

            public bool[] MarkedList { get; set; }

            public override void NotifyDataSetChanged()
            {
                // Reloading here means every refresh, after printing, voiding, reshipping or DEX,
                // picks up orders added or changed elsewhere.
                Source = batch.Orders();
                
                if (Source == null)
                    Source = new List<Order>();

                base.NotifyDataSetChanged();
            }

            Batch batch;

            public OrdersAdapter(BatchActivity context, Batch batch)
            {
                this.batch = batch;
                activity = context;
                Source = new List<Order>();
            }

            public override int Count
            {
                get { return Source.Count; }
            }

            /// <summary>
            /// Rows are never fetched through GetItem; GetView reads Source directly.
            /// </summary>
            public override Java.Lang.Object GetItem(int position)
            {
                return null;
            }

            public override long GetItemId(int position)
            {
                return Source[position].OrderId;
            }

            /// <summary>
            /// Binds one row, reusing convertView when given. Status shows the first that applies
            /// of reshipped, voided, finalized or ready to finalize. The name is green when dexed,
            /// red when voided, blue otherwise. Handlers are removed from a reused view before
            /// being added again, so each view keeps exactly one handler per event.
            /// </summary>
            public override Android.Views.View GetView(int position, Android.Views.View convertView, Android.Views.ViewGroup parent)
            {
                bool newView = convertView == null;
                CheckBox check = null;
                TextView name;
                TextView qty;
                TextView status;
                TextView status2;
                Android.Views.View view;
                int res = Resource.Layout.orderbatch_rowitem;

                view = convertView ?? activity.LayoutInflater.Inflate(res, parent, false);

                check = view.FindViewById<CheckBox>(Resource.Id.itemCheckBox);

                name = view.FindViewById<TextView>(Resource.Id.customerName);
                qty = view.FindViewById<TextView>(Resource.Id.orderIdAmount);
                if (Config.HidePriceInTransaction)
                {
                    qty.Visibility = ViewStates.Gone;
                }

                status = view.FindViewById<TextView>(Resource.Id.orderstatus);
                status2 = view.FindViewById<TextView>(Resource.Id.textViewRelated);
                status2.Visibility = ViewStates.Gone;
                var relatedPO = view.FindViewById<TextView>(Resource.Id.textPORelated);
                var company = view.FindViewById<TextView>(Resource.Id.companyName);
                var term = view.FindViewById<TextView>(Resource.Id.orderTerm);

                // tablet layout
                if (DrameTia.Config.IsTablet(activity))
                {
                    check.ScaleX = 1.5f;
                    check.ScaleY = 1.5f;
                    var lp = (ViewGroup.MarginLayoutParams)check.LayoutParameters;
                    // Larger checkbox, margins and padding for tablets, applied on every bind
                    // including reused views.
                    lp.SetMargins(25, 15, 10, 10);
                    check.LayoutParameters = lp;
                    check.SetPadding(0, 0, 50, 0);
                }


                Order order = Source[position];

                if (string.IsNullOrEmpty(order.PONumber))
                {
                    relatedPO.Visibility = ViewStates.Gone;
                }
                else
                {
                    relatedPO.Visibility = ViewStates.Visible;
                    relatedPO.Text = activity.GetString(Resource.String.labelPONumber) + order.PONumber;
                }
                

                if (order.Reshipped)
                {
                    status.Visibility = ViewStates.Visible;
                    status.Text = activity.GetString(Resource.String.reshipped);
                    status.SetTextColor(Color.BlueViolet);
                }
                else if (order.Voided)
                {
                    status.Visibility = ViewStates.Visible;
                    status.Text = activity.GetString(Resource.String.voided);
                    status.SetTextColor(Color.Red);
                }
                else if (order.Finished)
                {
                    status.Visibility = ViewStates.Visible;
                    status.Text = activity.GetString(Resource.String.finalized);
                    status.SetTextColor(Color.Green);
                }
                else if (Config.ItemGroupedTemplate && order.ReadyToFinalize == true)
                {
                    status.Visibility = ViewStates.Visible;
                    status.Text = "Ready To Finalize";
                    status.SetTextColor(activity.Resources.GetColor(Resource.Color.readytofinalize));
                }
                else
                {
                    status.Visibility = ViewStates.Gone;
                }

                company.Text = string.IsNullOrEmpty(order.CompanyName) ? "" : activity.GetString(Resource.String.compan) + order.CompanyName;
                name.Text = order.Client.ClientName;

                if (order.Dexed)
                    name.SetTextColor(Android.Graphics.Color.Green);
                else if (order.Voided)
                    name.SetTextColor(Android.Graphics.Color.Red);
                else
                    name.SetTextColor(new Android.Graphics.Color(1, 124, 186));

                string fss;
                if (OrderType.NoService == order.OrderType)
                {
                    fss = activity.GetString(Resource.String.noservice);
                }
                else
                {
                    fss = order.OrderType.ToString(activity);
                }

                if (!String.IsNullOrEmpty(order.PrintedOrderId))
                {
                    fss += ": " + order.PrintedOrderId;
                }

                double level = order.OrderTotalCost();

                // A consignment with a zero total shows only its type and printed id; other rows
                // append the formatted total.
                if (order.OrderType == OrderType.Consignment && level == 0)
                    qty.Text = fss;
                else
                    qty.Text = string.Format(activity.GetString(Resource.String.amountStr), fss, level.ToString("C"));

                // No Service rows reuse the PO line to show the order comments.
                if (order.OrderType == OrderType.NoService)
                {
                    relatedPO.Visibility = ViewStates.Visible;
                    relatedPO.Text = activity.GetString(Resource.String.comments) + order.Comments;
                }

                T t = new T { Order = order, Index = position };

                name.Tag = t;
                qty.Tag = t;
                status.Tag = t;
                company.Tag = t;
                relatedPO.Tag = t;

                if (check != null)
                {
                    check.Checked = MarkedList[position];
                    check.Tag = t;
                }

                if (!newView)
                {
                    if (check != null)
                        check.Click -= CheckBoxClicked;
                    name.Click -= ProductNameClickedHandler;
                    qty.Click -= ProductNameClickedHandler;
                    status.Click -= ProductNameClickedHandler;
                    company.Click -= ProductNameClickedHandler;
                    relatedPO.Click -= ProductNameClickedHandler;
                }
                name.Click += ProductNameClickedHandler;
                qty.Click += ProductNameClickedHandler;
                status.Click += ProductNameClickedHandler;
                company.Click += ProductNameClickedHandler;
                relatedPO.Click += ProductNameClickedHandler;

                if (check != null)
                    check.Click += CheckBoxClicked;

                var key = order.Term;
                if (!string.IsNullOrEmpty(key))
                {
                    term.Visibility = ViewStates.Visible;
                    term.Text = activity.GetString(Resource.String.payactype) + key;
                }
                else
                {
                    term.Visibility = ViewStates.Invisible;
                }

                return view;
            }

            /// <summary>
            /// Toggles the flag at the row index stored in the tag; the checkbox and MarkedList
            /// stay in step because GetView sets Checked from MarkedList.
            /// </summary>
            void CheckBoxClicked(object sender, EventArgs e)
            {
                activity.RecordGAEvent("Checkbox clicked");
                var check = sender as CheckBox;
                var index = check.Tag as T;
                MarkedList[index.Index] = !MarkedList[index.Index];
            }

            /// <summary>
            /// Opens the screen for the tapped order. No Service opens NoServiceActivity when
            /// images are captured and is refused otherwise; reshipped orders are refused.
            /// Consignments open in counting mode only while no line is updated. For full-template
            /// clients, credits and returns open the super template with their paired order, and
            /// other orders open it with their paired credit, each created if missing. The rest
            /// open par-level or details screens.
            /// </summary>
            void ProductNameClickedHandler(object sender, EventArgs e)
            {
                activity.RecordGAEvent("Order selected row");
                var text = sender as TextView;
                var index = text.Tag as T;

                // Check if NoService Then break
                if (index.Order.OrderType == OrderType.NoService)
                {
                    if (Config.CaptureImages)
                    {
                        var intent = new Intent(activity, typeof(NoServiceActivity));
                        intent.PutExtra("orderId", index.Order.OrderId);
                        activity.StartActivity(intent);
                        return;
                    }

                    activity.DisplayDialog(activity.GetString(Resource.String.warning), activity.GetString(Resource.String.cantmodifynoservice));
                    return;
                }
                else if (index.Order.Reshipped)
                {
                    activity.DisplayDialog(activity.GetString(Resource.String.warning), activity.GetString(Resource.String.cannodmodreship));
                    return;
                }

                Intent intentMove = null;

                if (index.Order.OrderType == OrderType.Consignment)
                {
                    if (!Config.UseFullConsignment)
                    {
                        intentMove = new Intent(activity, typeof(ConsignmentActivity));
                    }
                    else
                    {
                        intentMove = new Intent(activity, typeof(FullConsignmentActivity));
                    }

                    intentMove.PutExtra("ConsignmentOrderIdIntent", index.Order.OrderId);

                    // Counting mode "1" is passed only until any line has been updated; afterwards
                    // "0".
                    if (index.Order.Details.Any(x => x.ConsignmentUpdated))
                    {
                        intentMove.PutExtra("ConsignmentCountingIntent", "0");
                    }
                    else
                    {
                        intentMove.PutExtra("ConsignmentCountingIntent", "1");
                    }

                }
                else if (index.Order.OrderType == OrderType.Credit || index.Order.OrderType == OrderType.Return)
                {
                    if (Config.UseFullTemplateForClient(batch.Client) && !batch.Client.AllowOneDoc)
                    {
                        // The pairing relies on RelationUniqueId; a missing partner order is
                        // created, company-stamped and saved here.
                        var orderCached = batch.Orders().FirstOrDefault(x => x.OrderType == OrderType.Order && !x.IsParLevel && !x.Voided && x.RelationUniqueId == index.Order.RelationUniqueId);
                        if (orderCached == null)
                        {
                            orderCached = new Order(batch.Client, true);
                            orderCached.OrderType = OrderType.Order;
                            orderCached.BatchId = batch.Id;
                            orderCached.RelationUniqueId = index.Order.RelationUniqueId;

                            if (!Config.UseClientClassAsCompanyName || string.IsNullOrEmpty(orderCached.CompanyName))
                            {
                                var x = SalesmanAvailableCompany.GetCompanies(orderCached.SalesmanId, orderCached.Client.ClientId).Count;
                                // This partner order is stamped with the selected company only
                                // when more than one company is available, while the credit
                                // partner below needs one or more.
                                if (x > 1)
                                {
                                    orderCached.CompanyName = CompanyInfo.SelectedCompany.CompanyName;
                                    orderCached.CompanyId = CompanyInfo.SelectedCompany.CompanyId;
                                }
                                else
                                {
                                    orderCached.CompanyName = string.Empty;
                                }
                            }

                            orderCached.Save();
                        }

                        intentMove = new Intent(activity, typeof(SuperOrderTemplateActivity));
                        intentMove.PutExtra("orderId", orderCached.OrderId);
                        intentMove.PutExtra("creditId", index.Order.OrderId);
                    }
                    else
                    {
                        var credt = DataAccess.ActivityProvider.CreateActivity("OrderCreditActivity");
                        var aux = credt.GetType();
                        intentMove = new Intent(activity, aux);
                        intentMove.PutExtra("orderId", index.Order.OrderId);
                    }
                }
                // The super template
                else if (Config.UseFullTemplateForClient(batch.Client) && !batch.Client.AllowOneDoc)
                {
                    var credit = batch.Orders().FirstOrDefault(x => x.OrderType == OrderType.Credit && !x.IsParLevel && !x.Voided && x.RelationUniqueId == index.Order.RelationUniqueId);
                    if (credit == null)
                    {
                        credit = new Order(batch.Client, true);
                        credit.OrderType = OrderType.Credit;
                        credit.BatchId = batch.Id;
                        credit.RelationUniqueId = index.Order.RelationUniqueId;

                        if (!Config.UseClientClassAsCompanyName || string.IsNullOrEmpty(credit.CompanyName))
                        {
                            var x = SalesmanAvailableCompany.GetCompanies(credit.SalesmanId, credit.Client.ClientId).Count;
                            if (x >= 1)
                            {
                                credit.CompanyName = CompanyInfo.SelectedCompany.CompanyName;
                                credit.CompanyId = CompanyInfo.SelectedCompany.CompanyId;
                            }
                            else
                            {
                                credit.CompanyName = string.Empty;
                            }
                        }

                        credit.Save();
                    }

                    intentMove = new Intent(activity, typeof(SuperOrderTemplateActivity));
                    intentMove.PutExtra("orderId", index.Order.OrderId);
                    intentMove.PutExtra("creditId", credit.OrderId);
                }
                else
                {
                    if (index.Order.IsParLevel)
                    {
                        intentMove = new Intent(activity, typeof(ClientDailyParLevelActivity));
                    }
                    else
                    {
                        intentMove = new Intent(activity, DataAccess.ActivityProvider.CreateActivity("OrderDetailsActivity", index.Order.Client).GetType());
                    }
                    intentMove.PutExtra("orderId", index.Order.OrderId);
                }

                activity.CannotGetoutNow();
                activity.StartActivity(intentMove);
            }
        }
    }
}
