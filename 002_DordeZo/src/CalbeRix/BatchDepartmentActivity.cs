/*
 * Shows one batch of presale orders for a client, where each order belongs to a client department,
 * and lets the user pick, create, rename or deactivate departments, open a department's order, and
 * print, email, send or delete orders. OnCreate loads the client and batch from intent extras and
 * seeds the shared header fields (PO, comments, printed order number, ship date) from the first
 * order. SaveState later writes those fields back to every order in the batch. Most actions branch
 * on the client's OneOrderPerDepartment flag: when set, the batch acts as one merged order,
 * otherwise actions use the orders ticked in the list. Printing and sending run on thread-pool
 * threads and report back through RunOnUiThread dialogs.
 */
using Android.Animation;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CalbeRix;
using System.Threading;
using DrameTia;

namespace CalbeRix
{
    /// <summary>
    /// Screen for one batch. The department drop-down picks which department's order the add-items
    /// button opens or creates, and the orders list shows every order already in the batch.
    /// </summary>
    [Activity(Label = "Create Transaction")]
    public class BatchDepartmentActivity : ElmetroActivity
    {
        /// <summary>
        /// Departments of the current client; the department adapter reads this list directly, and
        /// selectedIndex indexes into it.
        /// </summary>
        List<DrameTia.ClientDepartment> departments = new List<DrameTia.ClientDepartment>();
        /// <summary>
        /// Index of the chosen department in departments, with -1 meaning none chosen yet; the
        /// add-items, edit and switch handlers depend on it.
        /// </summary>
        int selectedIndex = -1;
        /// <summary>
        /// Header values shared by the batch's orders; SaveState copies these four fields onto
        /// every order.
        /// </summary>
        string comments = string.Empty;
        string poNumber = string.Empty;
        string orderNumber = string.Empty;
        /// <summary>
        /// DateTime.MinValue stands for "no ship date set", which the ship-date-mandatory checks
        /// test against.
        /// </summary>
        DateTime shipDate = DateTime.MinValue;
        /// <summary>
        /// Keys for both the intent extras read in OnCreate and the saved ActivityState entries
        /// written in OnStart.
        /// </summary>
        const string clientIdIntent = "clientIdIntent";
        const string batchIdIntent = "batchIdIntent";

        TextView clientName;
        Button filterButton;
        Button printButton;
        Button deleteButton;
        Button sendButton;
        Button doneButton;
        LinearLayout departmentSelector;
        TextView selectedDepTV;
        LinearLayout selectedLayout;
        ImageView selectedDepEdit;
        Switch selectedDepSwitch;
        LinearLayout departmentsDropDown;
        ListView departmentsList;
        TextView newDepartmentTv;
        Button additemsButton;
        ListView ordersListView;

        DrameTia.Client client;
        DrameTia.Batch batch;

        ListDepartmentsAdapter depAdapter;
        ListOrdersAdapter ordersAdapter;

        /// <summary>
        /// Lock object for SendIt, paired with the sent flag so that a second send after a
        /// successful one only logs and returns.
        /// </summary>
        object o = new object();
        bool sent;

        /// <summary>
        /// Needs both a client id and a batch id in the intent extras; if either does not resolve,
        /// the activity goes back and skips the rest of setup.
        /// </summary>
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            InitializeActivity();

            // A missing extra leaves the id at 0, which is then looked up like any other id; an
            // unmatched lookup sends the user back.
            int clientId = 0;
            if (Intent.Extras != null && Intent.Extras.Get(clientIdIntent) != null)
            {
                clientId = Convert.ToInt32(Intent.Extras.Get(clientIdIntent).ToString());
            }

            client = Client.Find(clientId);
            if (client == null)
            {
                GoToPreviousActivity();
                return;
            }

            int batchId = 0;
            if (Intent.Extras != null && Intent.Extras.Get(batchIdIntent) != null)
            {
                batchId = Convert.ToInt32(Intent.Extras.Get(batchIdIntent).ToString());
            }

            // The batch is looked up in the in-memory Batch.List rather than loaded separately.
            batch = Batch.List.FirstOrDefault(x => x.Id == batchId);
            if (batch == null)
            {
                GoToPreviousActivity();
                return;
            }

            clientName.Text = client.ClientName;

            // The department adapter is created after this list is filled, because its Count and
            // GetView read departments on every call.
            departments = ClientDepartment.GetDepartmentsForClient(client);

            depAdapter = new ListDepartmentsAdapter(this);
            
            departmentsList.Adapter = depAdapter;

            // With fewer than four departments the list is shrunk to 130 units per row so the
            // drop-down fits its content, e.g. 3 departments give a height of 390; with four or
            // more the layout's own height is kept.
            if (departments.Count < 4)
            {
                var param = departmentsList.LayoutParameters;
                param.Width = LinearLayout.LayoutParams.MatchParent;
                param.Height = PixelsToDp(departments.Count * 130);
                departmentsList.RequestLayout();
            }

            // selectedIndex is still -1 here, so the add-items button starts disabled until a
            // department is picked.
            additemsButton.Enabled = selectedIndex != -1;

            // The header fields come from the first order only; in one-order-per-department mode
            // SaveState keeps all orders in step, so any order would give the same values.
            var order = batch.Orders().FirstOrDefault();
            if (order != null)
            {
                poNumber = order.PONumber;
                comments = order.Comments;
                orderNumber = order.PrintedOrderId;
                shipDate = order.ShipDate;
            }

            // Deleting single orders is not offered when the client works with one order per
            // department.
            if (batch.Client.OneOrderPerDepartment)
            {
                deleteButton.Visibility = ViewStates.Gone;
            }

        }

        /// <summary>
        /// Inflates the layout, caches every view used later and wires the click handlers; OnCreate
        /// calls it before any field that touches a view is set.
        /// </summary>
        void InitializeActivity()
        {
            SetContentView(Resource.Layout.BatchDepartmentActivity);

            clientName = FindViewById<TextView>(Resource.Id.clientNameTextView);
            filterButton = FindViewById<Button>(Resource.Id.filterButton);
            printButton = FindViewById<Button>(Resource.Id.printButton);
            deleteButton = FindViewById<Button>(Resource.Id.deleteButton);
            sendButton = FindViewById<Button>(Resource.Id.sendButton);
            doneButton = FindViewById<Button>(Resource.Id.doneButton);

            departmentSelector = FindViewById<LinearLayout>(Resource.Id.departmentSelector);
            selectedDepTV = FindViewById<TextView>(Resource.Id.selectedDepTV);
            selectedLayout = FindViewById<LinearLayout>(Resource.Id.selectedLayout);
            selectedDepEdit = FindViewById<ImageView>(Resource.Id.selectedDepEdit);
            selectedDepSwitch = FindViewById<Switch>(Resource.Id.selectedDepSwitch);

            departmentsDropDown = FindViewById<LinearLayout>(Resource.Id.departmentsDropDown);
            departmentsList = FindViewById<ListView>(Resource.Id.departmentsList);
            newDepartmentTv = FindViewById<TextView>(Resource.Id.newDepartmentTv);

            additemsButton = FindViewById<Button>(Resource.Id.additemsButton);
            ordersListView = FindViewById<ListView>(Resource.Id.ordersListView);

            departmentSelector.Click += CollapseClick;
            selectedDepEdit.Click += SelectedDepEdit_Click;
            selectedDepSwitch.Click += SelectedDepSwitch_Click;
            additemsButton.Click += AdditemsButton_Click;
            newDepartmentTv.Click += NewDepartmentTv_Click;
            doneButton.Click += DoneButton_Click;
            sendButton.Click += SendButton_Click;
            printButton.Click += PrintButton_Click;
            deleteButton.Click += DeleteButton_Click;
        }

        /// <summary>
        /// Asks for confirmation, then deletes the orders ticked in the list after voiding today's
        /// par-level entries for each order's department.
        /// </summary>
        void DeleteButton_Click(object sender, EventArgs e)
        {
            this.DisplayDialog(GetString(Resource.String.warning), GetString(Resource.String.deletedepartmentconfirm), false, GetString(Resource.String.yes), GetString(Resource.String.no),
                (s, b) =>
                {
                    // ordersAdapter is created in OnStart, so it exists by the time this button
                    // can be pressed.
                    var selected = ordersAdapter.GetSelectedOrders();

                    if (selected.Count == 0)
                    {
                        this.DisplayDialog(GetString(Resource.String.message), GetString(Resource.String.dontselectedorders));
                        return;
                    }

                    foreach (var o in selected)
                    {
                        // Clears the daily par level for this client, today's weekday and the
                        // order's department, so counts for that department start over.
                        ClientDailyParLevel.Void(o.Client.ClientId, DateTime.Now.DayOfWeek, o.DepartmentUniqueId);
                        o.Delete();
                    }

                    // The adapter copies batch.Orders() when built, so it is rebuilt to drop the
                    // deleted rows; this also clears every remaining tick.
                    ordersAdapter = new ListOrdersAdapter(this);
                    ordersListView.Adapter = ordersAdapter;

                    // Send and print are only usable while the batch still holds at least one
                    // order.
                    var count = batch.Orders().Count;

                    sendButton.Enabled = count > 0;
                    printButton.Enabled = count > 0;
                },
                (s, b) => { });
        }

        /// <summary>
        /// In one-order-per-department mode all orders are merged into one printout; otherwise only
        /// the ticked orders are printed, one printout each.
        /// </summary>
        void PrintButton_Click(object sender, EventArgs e)
        {
            if (client.OneOrderPerDepartment)
            {
                // Assigns a printed order number on first print when presale numbering is on;
                // SaveState then copies that number onto every order in the batch.
                if (DrameTia.Config.GeneratePresaleNumber && string.IsNullOrEmpty(orderNumber))
                {
                    var firstOrder = batch.Orders().FirstOrDefault();
                    firstOrder.PrintedOrderId = InvoiceIdProvider.CurrentProvider().GetId(firstOrder);
                    orderNumber = firstOrder.PrintedOrderId;
                    SaveState();
                }

                var toPrint = MergeOrders(batch.Orders().ToList());

                List<Order> orders = new List<Order>();
                orders.Add(toPrint);

                Print(orders);
            }
            else
            {
                Print(ordersAdapter.GetSelectedOrders());
            }
        }

        /// <summary>
        /// Builds one order whose header is copied from the first order and whose details are the
        /// details of every order in turn, each tagged with its order's department name, or an
        /// empty string when the order has no department. Returns null for an empty list.
        /// </summary>
        DrameTia.Order MergeOrders(List<Order> orders)
        {
            var first = orders.FirstOrDefault();
            if (first == null)
            {
                return null;
            }

            var newOrder = Order.DuplicateorderHeader(first);

            foreach (var order in orders)
            {
                foreach (var detail in order.Details)
                {
                    detail.ProductDepartment = order.Department != null ? order.Department.Name : "";
                    newOrder.Details.Add(detail);
                }
            }

            return newOrder;
        }

        /// <summary>
        /// Asks for the number of copies and then resolves the printer: with no printers it shows a
        /// message, with one it prints directly, and with several it lets the user choose first.
        /// </summary>
        void Print(List<Order> orders)
        {
            AlertDialog.Builder builder = new AlertDialog.Builder(this);

            builder.SetMessage(GetString(Resource.String.printqty));
            builder.SetTitle(GetString(Resource.String.message));

            var edit = new EditText(this);
            edit.Text = "1";
            edit.SetSelectAllOnFocus(true);
            edit.InputType = Android.Text.InputTypes.ClassNumber;

            builder.SetView(edit);

            builder.SetPositiveButton(GetString(Resource.String.print), (sender1, e1) =>
            {
                try
                {
                    // Text that does not parse as an integer, including an empty box, leaves the
                    // count at 1.
                    int qty = 1;
                    try
                    {
                        qty = Convert.ToInt32(edit.Text);
                    }
                    catch 
                    { 
                    }

                    var printers = PrinterProvider.AvailablePrinters();

                    switch (printers.Count)
                    {
                        case 0:
                            this.DisplayDialog(GetString(Resource.String.message), GetString(Resource.String.noprinterconfigured));
                            break;

                        case 1:
                            // The chosen address is stored on PrinterProvider so that
                            // CurrentPrinter in PrintBatch uses it.
                            PrinterProvider.PrinterAddress = printers[0].Address;
                            PrintBatch(qty, orders);
                            break;

                        default:
                            SelectPrinter(printers, qty, orders);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // Any failure while choosing a printer is only logged; no message is shown to
                    // the user.
                    Logger.CreateLog(ex);
                }
            });

            builder.SetNegativeButton(GetString(Resource.String.cancel), (sender1, e1) =>
            {
            });

            builder.SetCancelable(false);

            AlertDialog alert = builder.Create();
            alert.Show();
            // Opens the soft keyboard with the dialog so the count can be typed at once.
            alert.Window.SetSoftInputMode(SoftInput.IsVisible);
        }

        /// <summary>
        /// Lists the printers by name; the tapped index e.Which selects the same entry in printers,
        /// whose address becomes current before printing.
        /// </summary>
        void SelectPrinter(IList<PrinterDescription> printers, int qty, List<Order> orders)
        {
            AlertDialog.Builder builder = new AlertDialog.Builder(this);

            builder.SetTitle(GetString(Resource.String.selectprinter));
            builder.SetItems(printers.Select(x => x.Name).ToArray(), (sender, e) =>
            {
                var printer = printers[e.Which];
                PrinterProvider.PrinterAddress = printer.Address;
                PrintBatch(qty, orders);
            });

            builder.SetNegativeButton(GetString(Resource.String.cancel), (sender, e) =>
            {
            });

            builder.SetCancelable(false);

            AlertDialog alert = builder.Create();
            alert.Show();
        }

        /// <summary>
        /// Prints every order qty times on a worker thread behind a progress dialog. For example,
        /// qty 2 with three orders makes six PrintOrder calls, in the order all three, then all
        /// three again.
        /// </summary>
        void PrintBatch(int qty, List<Order> orders)
        {
            var progressDialog = ProgressDialog.Show(this, GetString(Resource.String.pleasewaitsmall), GetString(Resource.String.printing), true);
            ThreadPool.QueueUserWorkItem(delegate
            {
                bool success = true;

                var start = DateTime.Now;

                try
                {
                    if (qty < 1)
                    {
                        this.DisplayDialog(GetString(Resource.String.message), GetString(Resource.String.qtymustbebiggerthanzero));
                        return;
                    }

                    // The printer comes from the address set in Print or SelectPrinter just before
                    // this call.
                    var printer = PrinterProvider.CurrentPrinter();

                    for (int i = 0; i < qty; i++)
                    {
                        foreach (var order in orders)
                        {
                            // The second argument is true for orders that are not finished. A
                            // false return marks the run as failed, but printing continues with
                            // the remaining orders and copies.
                            if (!printer.PrintOrder(order, !order.Finished))
                            {
                                success = false;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    TrackError(ex);
                    success = false;
                }
                finally
                {
                    // UI changes must run on the UI thread, so the dialog is hidden and any error
                    // shown through RunOnUiThread from this worker.
                    RunOnUiThread(() =>
                    {
                        progressDialog.Hide();
                    });

                    if (!success)
                    {
                        RunOnUiThread(() =>
                        {
                            this.DisplayDialog(GetString(Resource.String.error), GetString(Resource.String.failprinting2));
                        });
                    }

                    // The elapsed time of the whole run, including failed runs, is written to the
                    // log.
                    var t = DateTime.Now.Subtract(start).TotalSeconds;
                    Logger.CreateLog("Time printing batch: " + t.ToString());
                }
            });
        }

        /// <summary>
        /// Checks that there is something to send and, when Config.ShipDateIsMandatory is set, that
        /// a ship date exists, then asks for confirmation before SendIt.
        /// </summary>
        void SendButton_Click(object sender, EventArgs e)
        {
            bool empty = true;

            if (client.OneOrderPerDepartment)
            {
                // In one-order-per-department mode the shared shipDate field stands for all
                // orders, so only it is checked.
                empty = shipDate == DateTime.MinValue;
            }
            else
            {
                var selected = ordersAdapter.GetSelectedOrders();
                if (selected.Count == 0)
                {
                    this.DisplayDialog(GetString(Resource.String.message), GetString(Resource.String.dontsomeorder));
                    return;
                }

                // For separate orders one missing ship date is enough to block, e.g. two ticked
                // orders where only one has a date still count as empty.
                empty = selected.Any(x => x.ShipDate == DateTime.MinValue);
            }

            if (Config.ShipDateIsMandatory && empty)
            {
                this.DisplayDialog(GetString(Resource.String.message), GetString(Resource.String.shipdateisempty));
                return;
            }

            AlertDialog.Builder builder = new AlertDialog.Builder(this);
            builder.SetMessage(GetString(Resource.String.sureorderfinish));
            builder.SetTitle(GetString(Resource.String.warning));
            builder.SetPositiveButton(GetString(Resource.String.yes), (sender1, e1) =>
            {
                SendIt();
            });

            builder.SetNegativeButton(GetString(Resource.String.no), (sender1, e1) =>
            {
            });

            builder.SetCancelable(true);

            AlertDialog alert = builder.Create();
            alert.Show();
        }

        /// <summary>
        /// Sends the batch once, on a worker thread, and then shows a success or error dialog.
        /// After a successful send the sent flag makes later calls return early.
        /// </summary>
        void SendIt()
        {
            lock (o)
            {
                if (sent)
                {
                    Logger.CreateLog("Order already sent");
                    return;
                }
                
                var progressDialog = ProgressDialog.Show(this, GetString(Resource.String.pleasewaitsmall), GetString(Resource.String.sendorder), true);
                // Stays null on success; the finally block uses that to choose between the success
                // and error dialog.
                string responseMessage = null;

                ThreadPool.QueueUserWorkItem(delegate
                {
                    try
                    {
                        // Stamps the batch as clocked out on the first send only; a batch that
                        // already has a time keeps it.
                        if (batch != null && batch.ClockedOut == DateTime.MinValue)
                        {
                            batch.ClockedOut = DateTime.Now;
                            batch.Save();
                        }

                        List<string> selectedOrdersId = null;

                        // The history is built before sending and the par-level void below, so it
                        // still holds the visited par-level entries.
                        List<ParLevelHistory> list = GetHistoryFromOrders();

                        if (client.OneOrderPerDepartment)
                        {
                            if (DrameTia.Config.GeneratePresaleNumber && string.IsNullOrEmpty(orderNumber))
                            {
                                var first = batch.Orders().FirstOrDefault();
                                first.PrintedOrderId = InvoiceIdProvider.CurrentProvider().GetId(first);
                                orderNumber = first.PrintedOrderId;
                                SaveState();
                            }
                        }
                        else
                        {
                            // In per-order mode only the ticked orders' ids are passed; with
                            // nothing ticked the list stays null.
                            var selected = ordersAdapter.GetSelectedOrders();
                            if (selected.Count > 0)
                            {
                                selectedOrdersId = selected.Select(x => x.OrderId.ToString()).ToList();
                            }
                        }

                        // Department edits from the switch and rename dialogs set Updated, and
                        // those changes are sent before the orders.
                        if (ClientDepartment.Departments.Any(x => x.Updated == true))
                        {
                            DataAccess.SendClientDepartments(false);
                        }

                        DataAccess.SendTheOrders(new[] { batch }, selectedOrdersId, true, true);
                        DataAccess.SendDailyParLevel(false);
                        ParLevelHistory.Histories.AddRange(list);
                        ParLevelHistory.Save();

                        // Set only after every send call succeeded; if any step throws, sent stays
                        // false and the user can try again.
                        sent= true;

                        // Void par_level so further increments will start from zero
                        ClientDailyParLevel.Void(batch.Client.ClientId, DateTime.Now.DayOfWeek);
                    }
                    catch (Exception ex)
                    {
                        responseMessage = GetString(Resource.String.errorwhilesending);
                        Logger.CreateLog(ex);
                    }
                    finally
                    {
                        RunOnUiThread(() =>
                        {
                            // Runs for both outcomes: an empty responseMessage means success and
                            // swaps in the success title and message.
                            var title = GetString(Resource.String.error);
                            bool error = true;
                            if (String.IsNullOrEmpty(responseMessage))
                            {
                                title = GetString(Resource.String.success);
                                responseMessage = GetString(Resource.String.sendordercompleted);
                                error = false;
                            }

                            AlertDialog.Builder builder = new AlertDialog.Builder(this);
                            builder.SetTitle(title);
                            builder.SetMessage(responseMessage);
                            builder.SetPositiveButton(GetString(Resource.String.ok), (sender1, e1) =>
                            {
                                // On success the saved ActivityState of this screen is removed, so
                                // it is not restored, and the user returns to the main screen; on
                                // error the dialog just closes.
                                if (!error)
                                {
                                    var state = ActivityState.GetState(GetType().FullName);
                                    if (state != null)
                                    {
                                        ActivityState.RemoveState(state);
                                    }

                                    GoBackToMainActivity();
                                }
                            });

                            builder.SetCancelable(false);
                            AlertDialog dialog = builder.Create();
                            dialog.Show();
                        });
                        RunOnUiThread(() =>
                        {
                            progressDialog.Hide();
                        });
                    }
                });
            }
        }

        /// <summary>
        /// Turns each visited ClientDailyParLevel entry, oldest LastModified first, into a
        /// ParLevelHistory record for the batch's client. Credit adds dump and return, e.g. Dump 2
        /// and Return 3 give 5, and DayOfWeek is taken from LastModified.
        /// </summary>
        List<ParLevelHistory> GetHistoryFromOrders()
        {
            var l = new List<ParLevelHistory>();

            var list = ClientDailyParLevel.List.Where(x => x.Visited);

            foreach(var p in list.OrderBy(x => x.LastModified))
            {
                l.Add(new ParLevelHistory()
                {
                    Client = batch.Client,
                    Date = p.LastModified,
                    OldPar = p.Qty,
                    Counted = p.Counted,
                    Sold = p.Sold,
                    DayOfWeek = (int)p.LastModified.DayOfWeek,
                    Product = p.Product,
                    Credit = p.Dump + p.Return,
                    Department = p.Department,
                    NewPar = p.NewQty
                });
            }

            return l;
        }

        /// <summary>
        /// When Config.CloseRouteInPresale is on, finds today's route stop for the batch's client
        /// and adds the orders to it (close true) or removes them (close false); without a matching
        /// route nothing happens.
        /// </summary>
        void UpdateRoute(bool close, List<Order> orders)
        {
            if (!Config.CloseRouteInPresale)
            {
                return;
            }

            var route = RouteEx.Routes.FirstOrDefault(x => x.Date.Date == DateTime.Today && x.Client != null && x.Client.ClientId == batch.Client.ClientId);

            if (route != null)
            {
                foreach (var o in orders)
                {
                    if (close)
                    {
                        route.AddOrderToStop(o.UniqueId);
                    }
                    else
                    {
                        route.RemoveOrderFromStop(o.UniqueId);
                    }
                }
            }
        }

        void DoneButton_Click(object sender, EventArgs e)
        {
            FinalizeBatch();
        }

        /// <summary>
        /// Creates a new department for the client from a one-line dialog and selects it.
        /// </summary>
        void NewDepartmentTv_Click(object sender, EventArgs e)
        {
            LayoutInflater layoutInflater = LayoutInflater.From(this);
            View view = layoutInflater.Inflate(Resource.Layout.popup_edittext, null);
            AlertDialog.Builder builder = new AlertDialog.Builder(this);
            builder.SetView(view);

            var title = view.FindViewById<TextView>(Resource.Id.popup_title);
            title.Text = GetString(Resource.String.departmentname);

            var userInput = view.FindViewById<EditText>(Resource.Id.popup_input);
            userInput.Hint = GetString(Resource.String.enterdepartmentname);
            userInput.SetLines(1);
            userInput.SetMinLines(1);
            userInput.SetMaxLines(1);
            builder.SetCancelable(false);


            builder.SetPositiveButton(GetString(Resource.String.ok), (sender1, e1) =>
            {
                var name = userInput.Text;

                // Names are compared exactly with ==, so a name that differs only in case counts
                // as new.
                if (departments.Any(x => x.Name == name))
                {
                    this.DisplayDialog(GetString(Resource.String.message),
                        string.Format(GetString(Resource.String.departmentalredyexists), client.ClientName, name));
                    return;
                }

                departments.Add(ClientDepartment.AddDepartment(name, client));
                // The adapter is replaced so the list picks up the new row, and the list height is
                // recomputed with the same 130-per-row rule used in OnCreate.
                depAdapter = new ListDepartmentsAdapter(this);
                departmentsList.Adapter = depAdapter;

                if (departments.Count < 4)
                {
                    var param = departmentsList.LayoutParameters;
                    param.Width = LinearLayout.LayoutParams.MatchParent;
                    param.Height = PixelsToDp(departments.Count * 130);
                    departmentsList.RequestLayout();
                }

                // The new department is last in the list, so its index is Count - 1.
                UpdateSelection(departments.Count - 1);
            });

            builder.SetNegativeButton(GetString(Resource.String.cancel), (sender1, e1) =>
            {
            });

            AlertDialog alert = builder.Create();
            alert.Show();
            alert.Window.SetSoftInputMode(SoftInput.IsVisible);
        }

        /// <summary>
        /// Reuses the batch's order for the selected department or creates and saves a new presale
        /// par-level order for it, then opens that order. selectedIndex must not be -1; the button
        /// stays disabled until a department is picked.
        /// </summary>
        void AdditemsButton_Click(object sender, EventArgs e)
        {
            DrameTia.Order newOrder = batch.Orders().FirstOrDefault(x => x.DepartmentUniqueId == departments[selectedIndex].UniqueId);
            if (newOrder == null)
            {
                newOrder = new DrameTia.Order(batch.Client, true) { OrderType = OrderType.Order, DepartmentUniqueId = departments[selectedIndex].UniqueId, Department = departments[selectedIndex]};
                newOrder.BatchId = batch.Id;
                newOrder.AsPresale = true;
                newOrder.IsParLevel = true;
                newOrder.SalesmanId = DrameTia.Config.SalesmanId;
                // A company is stamped on the order only when the salesman has more than one
                // company for this client; otherwise the company name is cleared.
                if (SalesmanAvailableCompany.GetCompanies(newOrder.SalesmanId, newOrder.Client.ClientId).Count > 1)
                {
                    newOrder.CompanyName = CompanyInfo.SelectedCompany.CompanyName;
                    newOrder.CompanyId = CompanyInfo.SelectedCompany.CompanyId;
                }
                else
                    newOrder.CompanyName = string.Empty;
                newOrder.Save();
            }

            Intent nextActivity = new Intent(this, typeof(TemplateByDepartmentActivity));
            // The order is saved before this point, so the next screen can look it up by OrderId.
            nextActivity.PutExtra("orderId", newOrder.OrderId);
            StartActivity(nextActivity);
        }

        /// <summary>
        /// Toggles the selected department's active state after confirmation. Declining puts the
        /// switch back to its previous position, since the tap has already flipped it.
        /// </summary>
        void SelectedDepSwitch_Click(object sender, EventArgs e)
        {
            if (selectedIndex == -1)
            {
                return;
            }

            var dep = departments[selectedIndex];

            if (dep.IsActive)
            {
                this.DisplayDialog(GetString(Resource.String.warning), GetString(Resource.String.deactivatedepmessage),
                    false, GetString(Resource.String.yes), GetString(Resource.String.no),
                    (b, c) =>
                    {
                        dep.IsActive = false;
                        // Updated marks the department to be sent with the next SendIt; inactive
                        // departments also disable adding items.
                        dep.Updated = true;
                        additemsButton.Enabled = false;
                        ClientDepartment.Save();
                        depAdapter.NotifyDataSetChanged();
                    },
                    (b, c) =>
                    {
                        selectedDepSwitch.Checked = true;
                        depAdapter.NotifyDataSetChanged();
                    });
            }
            else
            {
                this.DisplayDialog(GetString(Resource.String.warning), GetString(Resource.String.activedepmessage),
                    false, GetString(Resource.String.yes), GetString(Resource.String.no),
                    (b, c) =>
                    {
                        dep.IsActive = true;
                        dep.Updated = true;
                        additemsButton.Enabled = true;
                        ClientDepartment.Save();
                        depAdapter.NotifyDataSetChanged();
                    },
                    (b, c) =>
                    {
                        selectedDepSwitch.Checked = false;
                        depAdapter.NotifyDataSetChanged();
                    });
            }
        }

        /// <summary>
        /// Renames the selected department through a one-line dialog, marks it Updated, saves all
        /// departments and refreshes the list and the selected label.
        /// </summary>
        void SelectedDepEdit_Click(object sender, EventArgs e)
        {
            if (selectedIndex == -1)
            {
                return;
            }

            var dep = departments[selectedIndex];

            LayoutInflater layoutInflater = LayoutInflater.From(this);
            View view = layoutInflater.Inflate(Resource.Layout.popup_edittext, null);
            AlertDialog.Builder builder = new AlertDialog.Builder(this);
            builder.SetView(view);

            var title = view.FindViewById<TextView>(Resource.Id.popup_title);
            title.Text = "Edit Department";

            var userInput = view.FindViewById<EditText>(Resource.Id.popup_input);
            userInput.Text = dep.Name;
            userInput.SetLines(1);
            userInput.SetMinLines(1);
            userInput.SetMaxLines(1);
            builder.SetCancelable(false);

            builder.SetPositiveButton(GetString(Resource.String.ok), (sender1, e1) =>
            {
                var name = userInput.Text;

                // Uses the same exact-name rule as creating a department.
                if (departments.Any(x => x.Name == name))
                {
                    this.DisplayDialog(GetString(Resource.String.message), 
                        string.Format(GetString(Resource.String.departmentalredyexists), client.ClientName, name));
                    return;
                }

                dep.Name = name;
                dep.Updated = true;
                // Re-applies the add-items state from the department's IsActive flag.
                additemsButton.Enabled = dep.IsActive;
                ClientDepartment.Save();
                depAdapter.NotifyDataSetChanged();
                UpdateSelection(selectedIndex);
            });

            builder.SetNegativeButton(GetString(Resource.String.cancel), (sender1, e1) =>
            {
            });

            AlertDialog alert = builder.Create();
            alert.Show();
            alert.Window.SetSoftInputMode(SoftInput.IsVisible);
        }

        /// <summary>
        /// Back first closes an open department drop-down; otherwise it runs the same checks as the
        /// Done button instead of simply closing the screen.
        /// </summary>
        public override bool OnKeyDown([GeneratedEnum] Keycode keyCode, KeyEvent e)
        {
            if (keyCode == Keycode.Back)
            {
                if (departmentsDropDown.Visibility == ViewStates.Visible)
                {
                    CollapseClick(null, null);
                    return true;
                }

                FinalizeBatch();
                return true;
            }

            return base.OnKeyDown(keyCode, e);
        }

        /// <summary>
        /// Leaves the screen only when the batch passes its checks. An empty batch is deleted.
        /// Otherwise missing printed numbers are filled in, and a missing ship date under
        /// Config.ShipDateIsMandatory shows a message and keeps the user here.
        /// </summary>
        void FinalizeBatch()
        {
            if (batch.Orders().Count == 0)
            {
                batch.Delete();
            }
            else
            {
                if (client.OneOrderPerDepartment)
                {
                    if (Config.GeneratePresaleNumber && string.IsNullOrEmpty(orderNumber))
                    {
                        var first = batch.Orders().FirstOrDefault();
                        first.PrintedOrderId = InvoiceIdProvider.CurrentProvider().GetId(first);
                        orderNumber = first.PrintedOrderId;
                        SaveState();
                    }

                    if (Config.ShipDateIsMandatory && shipDate == DateTime.MinValue)
                    {
                        this.DisplayDialog(GetString(Resource.String.message), GetString(Resource.String.shipdateisempty));
                        return;
                    }
                }
                else
                {
                    // In per-order mode each order without a printed number gets its own number
                    // and is saved on its own.
                    var orders = batch.Orders();

                    if (Config.GeneratePresaleNumber)
                    {
                        foreach (var o in orders)
                        {
                            if (string.IsNullOrEmpty(o.PrintedOrderId))
                            {
                                o.PrintedOrderId = InvoiceIdProvider.CurrentProvider().GetId(o);
                                o.Save();
                            }
                        }
                    }

                    if (Config.ShipDateIsMandatory)
                    {
                        if (orders.Any(x => x.ShipDate == DateTime.MinValue))
                        {
                            this.DisplayDialog(GetString(Resource.String.message), GetString(Resource.String.shipdateisempty));
                            return;
                        }
                    }
                }
            }

            GoToPreviousActivity();
        }

        /// <summary>
        /// Registers a saved ActivityState holding the batch and client ids the first time the
        /// screen starts, then rebuilds the orders list from the batch on every start, so returning
        /// from an order screen shows current totals.
        /// </summary>
        protected override void OnStart()
        {
            base.OnStart();

            ActivityState state = ActivityState.GetState(GetType().FullName);
            if (state == null)
            {
                state = new ActivityState();
                state.ActivityType = GetType().FullName;

                // When batch is null, the state is still registered but without ids.
                if (batch != null)
                {
                    state.State[batchIdIntent] = batch.Id.ToString();
                    state.State[clientIdIntent] = client.ClientId.ToString();
                }

                ActivityState.AddState(state);
            }

            // Rebuilding the adapter resets every tick in the list.
            ordersAdapter = new ListOrdersAdapter(this);
            ordersListView.Adapter = ordersAdapter;

            var count = batch.Orders().Count;

            sendButton.Enabled = count > 0;
            printButton.Enabled = count > 0;
        }

        protected override void OnResume()
        {
            base.OnResume();
            LoadNextActivity();
        }
        
        /// <summary>
        /// Toggles the department drop-down. Opening measures the view with unspecified specs to
        /// get its natural height and animates from 0 to that height. Closing animates from the
        /// current height to 0 and only then hides the view. Any exception is swallowed.
        /// </summary>
        private void CollapseClick(object o, EventArgs args)
        {
            try
            {
                if (departmentsDropDown.Visibility.Equals(ViewStates.Gone))
                {
                    departmentsDropDown.Visibility = ViewStates.Visible;
                    int widthSpec = View.MeasureSpec.MakeMeasureSpec(0, MeasureSpecMode.Unspecified);
                    int heightSpec = View.MeasureSpec.MakeMeasureSpec(0, MeasureSpecMode.Unspecified);
                    departmentsDropDown.Measure(widthSpec, heightSpec);

                    var animator = SlideAnimator(0, departmentsDropDown.MeasuredHeight);
                    animator.Start();
                }
                else
                {
                    var finalHeight = departmentsDropDown.Height;
                    var animator = SlideAnimator(finalHeight, 0);
                    animator.Start();

                    // The handler is attached after Start, but AnimationEnd fires later on the UI
                    // thread, so hiding still waits for the animation to finish.
                    animator.AnimationEnd += (IntentSender, arg) =>
                    {
                        departmentsDropDown.Visibility = ViewStates.Gone;
                    };
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Converts through TypedValue.ApplyDimension with the pixel unit and the current display
        /// metrics; callers pass 130 per department row.
        /// </summary>
        private int PixelsToDp(int pixels)
        {
            return (int)TypedValue.ApplyDimension(ComplexUnitType.Px, pixels, Resources.DisplayMetrics);
        }

        /// <summary>
        /// Builds an integer animator between start and end whose every frame writes the animated
        /// value into the drop-down's layout height; the caller starts it.
        /// </summary>
        private ValueAnimator SlideAnimator(int start, int end)
        {
            ValueAnimator animator = ValueAnimator.OfInt(start, end);

            animator.Update += (object sender, ValueAnimator.AnimatorUpdateEventArgs e) =>
            {
                int value = (int)animator.AnimatedValue;
                var layoutParams = departmentsDropDown.LayoutParameters;
                layoutParams.Height = value;
                departmentsDropDown.LayoutParameters = layoutParams;
            };

            return animator;
        }

        /// <summary>
        /// Makes position the selected department, shows the selected panel with its name, syncs
        /// the switch and add-items button with IsActive, then toggles the drop-down, which closes
        /// it after a pick from the open list.
        /// </summary>
        void UpdateSelection(int position)
        {
            selectedIndex = position;

            selectedDepTV.Text = departments[position].Name;
            selectedLayout.Visibility = ViewStates.Visible;
            selectedDepSwitch.Checked = departments[position].IsActive;
            additemsButton.Enabled = departments[position].IsActive;
            CollapseClick(null, null);
        }

        /// <summary>
        /// Opens the order screen for an order tapped in the list, passing the same orderId extra
        /// the add-items button uses.
        /// </summary>
        void GoToOrder(DrameTia.Order order)
        {
            Intent nextActivity = new Intent(this, typeof(TemplateByDepartmentActivity));
            nextActivity.PutExtra("orderId", order.OrderId);
            StartActivity(nextActivity);
        }

        /// <summary>
        /// The comments, PO and ship-date entries edit the shared header fields, so they are shown
        /// only in one-order-per-department mode, and PO also needs Config.SetPO. The
        /// delete-department entry is always hidden.
        /// </summary>
        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            MenuInflater.Inflate(Resource.Menu.presaledepartmentmenu, menu);

            IMenuItem item;

            if (!client.OneOrderPerDepartment)
            {
                item = menu.FindItem(Resource.Id.comments_menu_item);

                if (item != null)
                {
                    item.SetVisible(false);
                }

                item = menu.FindItem(Resource.Id.setpo_menu_item);

                if (item != null)
                {
                    item.SetVisible(false);
                }


                item = menu.FindItem(Resource.Id.setshipdate_menu_item);

                if (item != null)
                {
                    item.SetVisible(false);
                }
            }
            else
            {
                item = menu.FindItem(Resource.Id.setpo_menu_item);

                if (item != null)
                {
                    item.SetVisible(DrameTia.Config.SetPO);
                }
            }

            item = menu.FindItem(Resource.Id.deletedepartment_menu_item);

            if (item != null)
            {
                item.SetVisible(false);
            }

            return true;
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            // The receipt print entry is consumed with no action.
            if (item.ItemId == Resource.Id.receiptprint_menu_item)
            {
                return true;
            }
            else if (item.ItemId == Resource.Id.comments_menu_item)
            {
                AddComments();
                return true;
            }
            else if (item.ItemId == Resource.Id.setpo_menu_item)
            {
                SetPO();
                return true;
            }
            else if (item.ItemId == Resource.Id.sendbyemail_menu_item)
            {
                SendByEmail();
                return true;
            }
            else if (item.ItemId == Resource.Id.setshipdate_menu_item)
            {
                SetShipDate();
                return true;
            }

            return base.OnOptionsItemSelected(item);
        }

        /// <summary>
        /// Opens a date picker starting at the current ship date, or today when none is set. The
        /// picked date arrives as the event sender and is written to every order through SaveState.
        /// </summary>
        void SetShipDate()
        {
            DateTime d = shipDate;
            if (d == DateTime.MinValue)
            {
                d = DateTime.Now;
            }

            DatePickerDialogFragment dlg = new DatePickerDialogFragment(this, d, DateTime.Now, GetString(Resource.String.ordershipdate) + ":");
            dlg.DateSet += (sender1, e1) =>
            {
                DateTime d2 = (DateTime)sender1;
                shipDate = d2;
                SaveState();
            };
            dlg.Show(FragmentManager, null);
        }

        /// <summary>
        /// Maps the chosen list index to a file format: 0 is PDF, 1 is Excel, 2 is both.
        /// </summary>
        void SendByEmail()
        {
            var builder = new Android.App.AlertDialog.Builder(this);
            builder.SetTitle("Select File Format");

            var array = new List<string>()
            {
                "Pdf File",
                "Excel File",
                "Both",
            };

            builder.SetItems(array.ToArray(), (send, ee) =>
            {
                if (ee.Which == 0)
                {
                    SendByEmail(FileFormat.Pdf);
                }
                else if (ee.Which == 1)
                {
                    SendByEmail(FileFormat.Xlsx);
                }
                else if (ee.Which == 2)
                {
                    SendByEmail(FileFormat.All);
                }
            });

            builder.SetNegativeButton(GetString(Resource.String.cancel), (sender, e) =>
            {
            });

            var alert = builder.Create();
            builder.SetCancelable(true);
            alert.Show();
        }

        /// <summary>
        /// One-order-per-department mode emails one merged order, assigning the printed number
        /// first when needed. Otherwise the ticked orders are sent, and an empty selection shows a
        /// message.
        /// </summary>
        void SendByEmail(FileFormat format)
        {
            if (client.OneOrderPerDepartment)
            {
                if (batch.Orders().Count == 0)
                {
                    this.DisplayDialog(GetString(Resource.String.message), GetString(Resource.String.dontsomeorder));
                    return;
                }

                if (DrameTia.Config.GeneratePresaleNumber && string.IsNullOrEmpty(orderNumber))
                {
                    var first = batch.Orders().FirstOrDefault();
                    first.PrintedOrderId = InvoiceIdProvider.CurrentProvider().GetId(first);
                    orderNumber = first.PrintedOrderId;
                    SaveState();
                }

                var newOrder = MergeOrders(batch.Orders().ToList());

                DrameTia.PdfHelper.SendOrderByEmail(newOrder, this, format);
            }
            else
            {
                var selected = ordersAdapter.GetSelectedOrders();
                if (selected.Count == 0)
                {
                    this.DisplayDialog(GetString(Resource.String.message), GetString(Resource.String.dontsomeorder));
                    return;
                }

                DrameTia.PdfHelper.SendOrdersByEmail(selected, this, format);
            }
        }

        /// <summary>
        /// Edits the shared PO number; OK copies it to every order through SaveState, and cancel
        /// leaves it unchanged.
        /// </summary>
        void SetPO()
        {
            AlertDialog.Builder builderp = new AlertDialog.Builder(this);
            builderp.SetMessage(GetString(Resource.String.enteryourpo));
            builderp.SetTitle(GetString(Resource.String.purchaseorder));

            var edit1231 = new EditText(this);
            edit1231.Text = poNumber;
            builderp.SetView(edit1231);

            builderp.SetPositiveButton(GetString(Resource.String.ok), (sender22211, e12221) =>
            {
                poNumber = edit1231.Text;
                SaveState();
            });

            builderp.SetNegativeButton(GetString(Resource.String.cancel), (sender122, e122) =>
            {
            });

            builderp.SetCancelable(false);
            AlertDialog alertp = builderp.Create();
            alertp.Show();
            alertp.Window.SetSoftInputMode(SoftInput.IsVisible);

        }

        /// <summary>
        /// Edits the shared comments in the popup_edittext layout. The cancel handler refers to
        /// alertDialog, which is assigned after the handler is declared but before it can run.
        /// </summary>
        void AddComments()
        {
            LayoutInflater layoutInflater = LayoutInflater.From(this);
            View view = layoutInflater.Inflate(Resource.Layout.popup_edittext, null);
            AlertDialog.Builder alertdialogbuilder = new AlertDialog.Builder(this);
            alertdialogbuilder.SetView(view);

            var userInput = view.FindViewById<EditText>(Resource.Id.popup_input);
            userInput.Text = comments;
            alertdialogbuilder.SetCancelable(false);

            alertdialogbuilder.SetPositiveButton(GetString(Resource.String.ok), (sender, e) =>
            {
                comments = userInput.Text;
                SaveState();
            });

            AlertDialog alertDialog = null;
            alertdialogbuilder.SetNegativeButton(GetString(Resource.String.cancel), (sender, e) =>
            {
                alertDialog.Cancel();
            });
            alertDialog = alertdialogbuilder.Create();

            alertDialog.Show();
            alertDialog.Window.SetSoftInputMode(SoftInput.IsVisible);
        }

        /// <summary>
        /// Copies the four shared header fields onto every order in the batch and saves each one.
        /// Because it overwrites PrintedOrderId too, every order ends up with the same printed
        /// number.
        /// </summary>
        void SaveState()
        {
            foreach (var order in batch.Orders())
            {
                order.PONumber = poNumber;
                order.Comments = comments;
                order.PrintedOrderId = orderNumber;
                order.ShipDate = shipDate;
                order.Save();
            }
        }

        /// <summary>
        /// Binds the activity's departments list by position; rows carry no item objects, so
        /// GetItem returns null and ids are positions.
        /// </summary>
        class ListDepartmentsAdapter : BaseAdapter
        {
            BatchDepartmentActivity activity;

            public ListDepartmentsAdapter(BatchDepartmentActivity context)
            {
                this.activity = context;
            }

            public override int Count
            {
                get
                {
                    return activity.departments.Count;
                }
            }

            public override Java.Lang.Object GetItem(int position)
            {
                return null;
            }

            public override long GetItemId(int position)
            {
                return position;
            }

            public override View GetView(int position, View convertView, ViewGroup parent)
            {
                var view = convertView;
                // A click handler is attached only to freshly inflated rows; recycled rows already
                // have one, so attaching again would run UpdateSelection twice per tap.
                bool needListener = view == null;
                view = view ?? activity.LayoutInflater.Inflate(Resource.Layout.BatchDepartmentItem, parent, false);

                var tv = view.FindViewById<TextView>(Resource.Id.depname);

                tv.Text = activity.departments[position].Name;

                var div = view.FindViewById<View>(Resource.Id.bigdiv);

                div.Visibility = ViewStates.Visible;
                // The divider is hidden on the last row only and made visible again on other rows,
                // because recycled rows may come from the last position.
                if (position == Count - 1)
                {
                    div.Visibility = ViewStates.Invisible;
                }

                // The tag is refreshed on every bind, so a recycled row reports its current
                // position when clicked.
                tv.Tag = position;
      
                if (needListener)
                {
                    tv.Click += Text_Click;
                }

                return view;
            }

            void Text_Click(object sender, EventArgs e)
            {
                var obj = sender as TextView;
                var pos = (int)obj.Tag;
                activity.UpdateSelection(pos);
            }
        }

        /// <summary>
        /// Wraps a snapshot of batch.Orders(), taken when the adapter is built, in T items that
        /// also carry a tick state; orders added or deleted later appear only after the adapter is
        /// rebuilt.
        /// </summary>
        class ListOrdersAdapter : BaseAdapter
        {
            BatchDepartmentActivity activity;
            List<T> orders = new List<T>();

            public ListOrdersAdapter(BatchDepartmentActivity context)
            {
                this.activity = context;
                orders = new List<T>();
                foreach (var o in activity.batch.Orders())
                {
                    orders.Add(new T() { Order = o});
                }
            }

            public override int Count
            {
                get
                {
                    return orders.Count;
                }
            }

            public override Java.Lang.Object GetItem(int position)
            {
                return null;
            }

            public override long GetItemId(int position)
            {
                return position;
            }

            /// <summary>
            /// Fills a row with department name, total cost (hidden by
            /// Config.HidePriceInTransaction), ship date and printed number, each left blank when
            /// unset. Tick boxes are hidden in one-order-per-department mode, where every order
            /// counts as selected.
            /// </summary>
            public override View GetView(int position, View convertView, ViewGroup parent)
            {
                var view = convertView;
                bool needListener = view == null;
                view = view ?? activity.LayoutInflater.Inflate(Resource.Layout.batches_clientlist_item, parent, false);

                var check = view.FindViewById<CheckBox>(Resource.Id.pickCard_check);
                var clientName = view.FindViewById<TextView>(Resource.Id.ClientName);
                var balance = view.FindViewById<TextView>(Resource.Id.BatchTotal);
                var orderNumberTextView = view.FindViewById<TextView>(Resource.Id.ordernum);
                var shipDateTextview = view.FindViewById<TextView>(Resource.Id.shipdatetxt);
                var layout = view.FindViewById<LinearLayout>(Resource.Id.gotoOrderLayout);

                if (DrameTia.Config.HidePriceInTransaction)
                {
                    balance.Visibility = ViewStates.Gone;
                }

                var info = orders[position];

                check.Checked = info.Selected;

                clientName.Text = activity.GetString(Resource.String.department) + (info.Order.Department != null ? info.Order.Department.Name : "");

                balance.Text = activity.GetString(Resource.String.total) + info.Order.OrderTotalCost().ToString("C");
                shipDateTextview.Text = info.Order.ShipDate != DateTime.MinValue ? activity.GetString(Resource.String.shipdate) + info.Order.ShipDate.ToShortDateString() :"";
                orderNumberTextView.Text = string.IsNullOrEmpty(info.Order.PrintedOrderId) ? "" : activity.GetString(Resource.String.orderonly) + info.Order.PrintedOrderId;

                // The wrapper, not the position, is stored on the views, so the click handlers
                // reach the right order and its tick state even on recycled rows.
                check.Tag = info;
                layout.Tag = info;

                if (needListener)
                {
                    check.Click += CheckBox_Click;
                    layout.Click += Layout_Click;
                }

                if (activity.client.OneOrderPerDepartment)
                {
                    check.Visibility = ViewStates.Invisible;
                }
                else
                {
                    check.Visibility = ViewStates.Visible;
                }

                return view;
            }

            void Layout_Click(object sender, EventArgs e)
            {
                var obj = sender as LinearLayout;
                var p = obj.Tag as T;
                activity.GoToOrder(p.Order);
            }

            /// <summary>
            /// Copies the checkbox state into the wrapper, which is what GetSelectedOrders reads.
            /// </summary>
            void CheckBox_Click(object sender, EventArgs e)
            {
                var obj = sender as CheckBox;
                var p = obj.Tag as T;
                p.Selected = obj.Checked;
            }

            void Text_Click(object sender, EventArgs e)
            {
                var obj = sender as TextView;
                var pos = (int)obj.Tag;
                activity.UpdateSelection(pos);
            }

            /// <summary>
            /// Returns every order in one-order-per-department mode and only the ticked ones
            /// otherwise; the result is empty when nothing is ticked.
            /// </summary>
            public List<DrameTia.Order> GetSelectedOrders()
            {
                if (activity.client.OneOrderPerDepartment)
                {
                    return orders.Select(x => x.Order).ToList();
                }

                return orders.Where(x => x.Selected).Select(x => x.Order).ToList();
            }

            /// <summary>
            /// Pairs an order with its tick state; it derives from Java.Lang.Object so it can be
            /// stored in a view's Tag.
            /// </summary>
            class T : Java.Lang.Object
            {
                public bool Selected
                {
                    get;
                    set;
                }

                public DrameTia.Order Order
                {
                    get;
                    set;
                }
            }
        }
    }
}
