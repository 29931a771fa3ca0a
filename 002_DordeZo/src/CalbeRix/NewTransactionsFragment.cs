/*
 * Shows the device's orders in a three-level nested list (section type, then client, then order),
 * lets the user filter and select orders, and prints or sends the selection. Filter builds a
 * cached map from a localized section title to a Section that groups orders by client, then
 * narrows it by the spinner choice and the search text and hands the result to TransactionAdapter.
 * Each section row creates a TransactionSectionAdapter for its clients, and each client row
 * creates a TransactionCellAdapter for its orders. All three adapters share the fragment's
 * selectedOrders list, which RefreshListHeader summarizes and which Print_Click and the send flow
 * consume.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Views;
using DrameTia;
using Android.Widget;
using Android.Support.V4.Widget;
using Android.Content.PM;

namespace CalbeRix
{
    /// <summary>
    /// Controls are bound in OnCreateView, so RefreshUI and Filter return early or fail if called
    /// before that; RefreshUI guards on adapter being null for this reason.
    /// </summary>
    public class NewTransactionsFragment : MyTransactionsFragment
    {
        LinearLayout searchLayout;
        SearchView searchView;
        ImageView searchMenu;
        Spinner spinner;

        Button print;
        Button send;
        CheckBox checkBox;
        TextView total;

        ListView listView;
        /// <summary>
        /// Cache of every order grouped under a localized section title such as the sales invoice
        /// or credit order string; Filter rebuilds it and the spinner cases look sections up by the
        /// same GetString keys.
        /// </summary>
        Dictionary<string, Section> transactions = new Dictionary<string, Section>();

        LinearLayout selectAllLayout;

        int transactionCount = 0;

        /// <summary>
        /// Current SearchView text; an empty value means Section.Filter shows every client.
        /// </summary>
        string searchCriteria = "";

        /// <summary>
        /// Orders ticked by the user across all sections; the cell checkboxes, the select-all box,
        /// printing and sending all read or change this one list.
        /// </summary>
        List<Order> selectedOrders = new List<Order>();

        /// <summary>
        /// Which section the spinner has chosen; All shows every section.
        /// </summary>
        SelectedOption whatIsVisible = SelectedOption.All;
        SearchBy searchBy = SearchBy.ClientName;

        /// <summary>
        /// Spinner entries in insertion order; Spinner_ItemSelected maps a spinner position back to
        /// its SelectedOption by walking this dictionary in the same order its Values were given to
        /// the ArrayAdapter.
        /// </summary>
        Dictionary<SelectedOption, string> familyItems = new Dictionary<SelectedOption, string>();

        enum SearchBy { ClientName, InvoiceNum };

        enum SelectedOption { All, Sales_Order, Credit_Order, Return_Order, Quote, Sales_Invoice, Credit_Invoice, Return_Invoice, Consignment_Invoice, ParLevel_Invoice, No_Service }

        TransactionAdapter adapter;

        #region Inner Classes

        /// <summary>
        /// Orders of one section grouped by client, plus a filtered view (ToShow) and the cached
        /// total of that view.
        /// </summary>
        class Section
        {
            /// <summary>
            /// Full grouping keyed by Client object; Add finds the key by ClientId, so the first
            /// Client instance seen for an id becomes the key for all its orders.
            /// </summary>
            Dictionary<Client, List<Order>> section = new Dictionary<Client, List<Order>>();

            /// <summary>
            /// Filtered view read by Count, ElementAt, GetOrders and the total; it is empty until
            /// Filter has run at least once.
            /// </summary>
            public Dictionary<Client, List<Order>> ToShow = new Dictionary<Client, List<Order>>();

            double total = 0;

            /// <summary>
            /// Recomputes ToShow and the cached total; must be called before Count or Total are
            /// read, which Filter in the fragment does for each visible section.
            /// </summary>
            public void Filter(string searchCriteria, SearchBy searchBy)
            {
                // With no search text ToShow is the same dictionary object as section, not a copy.
                ToShow = section;

                if (!string.IsNullOrEmpty(searchCriteria))
                {
                    // By client name the match is a case-insensitive substring of ClientName; by
                    // invoice number a client is kept when any of its orders has a PrintedOrderId
                    // containing the text, and all of that client's orders stay visible.
                    if (searchBy == SearchBy.ClientName)
                        ToShow = new Dictionary<Client, List<Order>>(ToShow.Where(x => x.Key.ClientName.ToLowerInvariant().Contains(searchCriteria.ToLowerInvariant())));
                    else
                        ToShow = new Dictionary<Client, List<Order>>(ToShow.Where(x => x.Value.Any(y => !string.IsNullOrEmpty(y.PrintedOrderId) && y.PrintedOrderId.ToLowerInvariant().Contains(searchCriteria.ToLowerInvariant()))));
                }

                // Total covers only the clients left in ToShow, so a search changes the section
                // total shown in its header.
                total = CalculateTotal();
            }

            /// <summary>
            /// Appends the order to its client's list, creating the list on first sight of that
            /// ClientId.
            /// </summary>
            public void Add(Order order)
            {
                var item = section.Keys.FirstOrDefault(x => x.ClientId == order.Client.ClientId);

                if (item == null)
                {
                    section.Add(order.Client, new List<Order>());
                    item = order.Client;
                }

                section[item].Add(order);
            }

            /// <summary>
            /// Number of visible clients in ToShow, not the number of orders.
            /// </summary>
            public int Count
            {
                get
                {
                    return ToShow.Count;
                }
            }

            public double Total
            {
                get
                {
                    return total;
                }
            }

            /// <summary>
            /// Sums OrderTotalCost over every order of every visible client; an empty ToShow gives
            /// 0.
            /// </summary>
            double CalculateTotal()
            {
                double result = 0;

                foreach (List<Order> orders in ToShow.Values)
                {
                    foreach (Order order in orders)
                        result += order.OrderTotalCost();
                }

                return result;
            }

            /// <summary>
            /// Position-based access into ToShow's enumeration order, used by the client-level
            /// adapter to pick the row's client.
            /// </summary>
            public KeyValuePair<Client, List<Order>> ElementAt(int position)
            {
                return ToShow.ElementAt(position);
            }

            /// <summary>
            /// Flattens the visible clients' order lists into one new list, used when the
            /// select-all box selects a section.
            /// </summary>
            public List<Order> GetOrders()
            {
                var res = new List<Order>();

                foreach (List<Order> orders in ToShow.Values)
                {
                    res.AddRange(orders);
                }

                return res;
            }
        }

        /// <summary>
        /// Outer list adapter: one row per section title, each row holding a nested list of
        /// clients.
        /// </summary>
        class TransactionAdapter : BaseAdapter
        {
            Android.App.Activity activity;
            NewTransactionsFragment fragment;

            /// <summary>
            /// Replaced wholesale by Filter and RefreshUI, which then call NotifyDataSetChanged.
            /// </summary>
            public Dictionary<string, Section> Source { get; set; }

            public TransactionAdapter(Android.App.Activity context, NewTransactionsFragment fragment)
            {
                this.activity = context;
                this.fragment = fragment;

                Source = new Dictionary<string, Section>();
            }

            public override int Count
            {
                get
                {
                    return Source.Keys.Count;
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
            /// Reuses convertView when given, otherwise inflates the section template, then fills
            /// the title and total and attaches a new client adapter for that section.
            /// </summary>
            public override View GetView(int position, View convertView, ViewGroup parent)
            {
                var view = convertView ?? activity.LayoutInflater.Inflate(Resource.Layout.NewTransactionsFragment_Template1, parent, false);
                var lblInvType = view.FindViewById<TextView>(Resource.Id.lblInvType);
                var lblInvTypeTotal = view.FindViewById<TextView>(Resource.Id.lblInvTypeTotal);
                var listView = view.FindViewById<NonScrollListView>(Resource.Id.listView);
                // Row position maps to the section title through the dictionary's key enumeration
                // order.
                var text = Source.Keys.ElementAt(position);
                var subSource = Source[text];

                lblInvType.Text = text;
                lblInvTypeTotal.Text = activity.GetString(Resource.String.total) + subSource.Total.ToString("C");
                // The total is made invisible (space kept) for the no-service section or when
                // transactions totals are hidden, and fully removed below when prices are hidden
                // in transactions.
                lblInvTypeTotal.Visibility = Config.HideTransactionsTotal || text == activity.GetString(Resource.String.no_service) ? ViewStates.Invisible : ViewStates.Visible;

                if (Config.HidePriceInTransaction)
                    lblInvTypeTotal.Visibility = ViewStates.Gone;

                // A fresh client adapter is created on every bind, so a recycled row always shows
                // the current section's data.
                var sitdadapter = new TransactionSectionAdapter(activity, fragment, subSource);
                listView.Adapter = sitdadapter;

                return view;
            }

        }

        /// <summary>
        /// Middle list adapter: one row per visible client of a section, each row holding a nested
        /// list of that client's orders.
        /// </summary>
        class TransactionSectionAdapter : BaseAdapter
        {
            Android.App.Activity activity;
            NewTransactionsFragment fragment;

            public Section Source { get; set; }

            public TransactionSectionAdapter(Android.App.Activity context, NewTransactionsFragment fragment, Section sec)
            {
                this.activity = context;
                this.fragment = fragment;

                Source = sec;
            }

            public override int Count
            {
                get
                {
                    return Source.Count;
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
            /// Fills the client name and attaches a new order adapter built from that client's
            /// order list.
            /// </summary>
            public override View GetView(int position, View convertView, ViewGroup parent)
            {
                var view = convertView ?? activity.LayoutInflater.Inflate(Resource.Layout.NewTransactionsFragment_Template2, parent, false);
                var clientName = view.FindViewById<TextView>(Resource.Id.ClientName);
                var listView = view.FindViewById<NonScrollListView>(Resource.Id.listView);

                // Source.ElementAt reads ToShow, so only clients that passed the search filter
                // appear.
                var item = Source.ElementAt(position);

                clientName.Text = item.Key.ClientName;

                var sitdadapter = new TransactionCellAdapter(activity, fragment, item.Value);
                listView.Adapter = sitdadapter;

                return view;
            }
        }

        /// <summary>
        /// Inner list adapter: one row per order, with a selection checkbox and tappable id and
        /// total labels.
        /// </summary>
        class TransactionCellAdapter : BaseAdapter
        {
            Android.App.Activity activity;
            NewTransactionsFragment fragment;

            public List<Order> Source { get; set; }

            public TransactionCellAdapter(Android.App.Activity context, NewTransactionsFragment fragment, List<Order> orders)
            {
                this.activity = context;
                this.fragment = fragment;

                Source = orders;
            }

            public override int Count
            {
                get
                {
                    return Source.Count;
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
            /// Binds an order to a row; views are tagged with the order so the shared click
            /// handlers know which order was tapped.
            /// </summary>
            public override View GetView(int position, View convertView, ViewGroup parent)
            {
                var view = convertView ?? activity.LayoutInflater.Inflate(Resource.Layout.TransactionsFragment_Template, parent, false);
                var printedOrderId = view.FindViewById<TextView>(Resource.Id.printedOrderId);
                var isSelectedCb = view.FindViewById<CheckBox>(Resource.Id.isSelected);
                var total = view.FindViewById<TextView>(Resource.Id.total);

                if (Config.HidePriceInTransaction)
                    total.Visibility = ViewStates.Gone;

                var order = Source[position];

                // The order id and date share one label, separated by a line break.
                printedOrderId.Text = order.PrintedOrderId + "\n" + order.Date.ToString();
                // No-service orders show an empty total instead of a currency amount.
                total.Text = order.OrderType == OrderType.NoService ? "" : order.OrderTotalCost().ToString("C");

                // Checkbox state comes from the fragment's selectedOrders, so selections survive
                // row recycling and section rebuilds.
                isSelectedCb.Checked = fragment.selectedOrders.Contains(order);

                // Tags are refreshed on every bind because recycled views keep their handlers but
                // must point at the order now shown.
                isSelectedCb.Tag = order;
                printedOrderId.Tag = order;
                total.Tag = order;

                // Handlers are attached only when the view is newly inflated; a recycled view
                // already has them, so attaching again would fire each handler more than once per
                // tap.
                if (convertView == null)
                {
                    isSelectedCb.Click += Date_Click;
                    printedOrderId.Click += GoToOrder_Click;
                    total.Click += GoToOrder_Click;
                }

                return view;
            }

            /// <summary>
            /// Opens the screen for the tapped order; the activity chosen depends on order type,
            /// presale state and Config flags, and the order id is passed as an extra.
            /// </summary>
            void GoToOrder_Click(object sender, EventArgs e)
            {
                var clientLabel = sender as View;
                var order = clientLabel.Tag as Order;

                // A no-service order opens its screen only when image capture is enabled;
                // otherwise the tap does nothing.
                if (order.OrderType == OrderType.NoService)
                {
                    if (Config.CaptureImages)
                    {
                        Intent intent2 = new Intent(activity, typeof(NoServiceActivity));
                        intent2.PutExtra("orderId", order.OrderId);
                        activity.StartActivity(intent2);
                    }

                    return;
                }

                Intent intent = null;

                // Consignment orders open the full or basic consignment screen; the counting extra
                // is "0" when any detail has ConsignmentUpdated and "1" otherwise.
                if (order.OrderType == OrderType.Consignment)
                {
                    if (!Config.UseFullConsignment)
                        intent = new Intent(activity, typeof(ConsignmentActivity));
                    else
                        intent = new Intent(activity, typeof(FullConsignmentActivity));

                    intent.PutExtra("ConsignmentOrderIdIntent", order.OrderId);

                    if (order.Details.Any(x => x.ConsignmentUpdated))
                        intent.PutExtra("ConsignmentCountingIntent", "0");
                    else
                        intent.PutExtra("ConsignmentCountingIntent", "1");
                }
                else  if (order.OrderType == OrderType.Credit || order.OrderType == OrderType.Return)
                {
                    // With the full template for this client and AllowOneDoc off, a credit or
                    // return is edited together with its paired sales order in
                    // SuperOrderTemplateActivity.
                    if (Config.UseFullTemplateForClient(order.Client) && !order.Client.AllowOneDoc)
                    {
                        // The pair is the first non-void, non-par-level sales order sharing the
                        // RelationUniqueId; if none exists one is created and saved so the
                        // template has an id to open.
                        var theOrderCredit = DrameTia.Order.Orders.FirstOrDefault(x => x.OrderType == OrderType.Order && !x.IsParLevel && !x.Voided && x.RelationUniqueId == order.RelationUniqueId);
                        if (theOrderCredit == null)
                        {
                            // The new order copies client, batch and relation id from the tapped
                            // order so the two stay linked.
                            theOrderCredit = new Order(order.Client, true);
                            theOrderCredit.OrderType = OrderType.Order;
                            theOrderCredit.BatchId = order.BatchId;
                            theOrderCredit.RelationUniqueId = order.RelationUniqueId;

                            // With more than one company the pair takes the selected company's
                            // name and id; with one company the name is set empty.
                            if (!Config.UseClientClassAsCompanyName || string.IsNullOrEmpty(order.CompanyName))
                            {
                                if (CompanyInfo.Companies.Count > 1)
                                {
                                    theOrderCredit.CompanyName = CompanyInfo.SelectedCompany.CompanyName;
                                    theOrderCredit.CompanyId = CompanyInfo.SelectedCompany.CompanyId;
                                }
                                else
                                {
                                    theOrderCredit.CompanyName = string.Empty;
                                }
                            }

                            theOrderCredit.Save();
                        }

                        // The template receives the tapped order as orderId and its pair as
                        // creditId.
                        intent = new Intent(activity, typeof(SuperOrderTemplateActivity));
                        intent.PutExtra("orderId", order.OrderId);
                        intent.PutExtra("creditId", theOrderCredit.OrderId);
                    }
                    else
                    {
                        // Otherwise the credit screen type comes from ActivityProvider by name, so
                        // its class is chosen outside this fragment.
                        intent = new Intent(activity, DataAccess.ActivityProvider.CreateActivity("OrderCreditActivity").GetType());
                        intent.PutExtra("orderId", order.OrderId);
                    }
                }
                else if (order.OrderType == OrderType.Quote)
                {
                    intent = new Intent(activity, typeof(QuoteActivity));
                    intent.PutExtra("orderId", order.OrderId);
                }
                else
                {
                    // Mirror of the credit branch for sales orders: the paired document looked up
                    // or created is a credit with the same RelationUniqueId.
                    if (Config.UseFullTemplateForClient(order.Client) && !order.Client.AllowOneDoc)
                    {
                        var theOrderCredit = DrameTia.Order.Orders.FirstOrDefault(x => x.OrderType == OrderType.Credit && !x.IsParLevel && !x.Voided && x.RelationUniqueId == order.RelationUniqueId);
                        if (theOrderCredit == null)
                        {
                            theOrderCredit = new Order(order.Client, true);
                            theOrderCredit.OrderType = OrderType.Credit;
                            theOrderCredit.BatchId = order.BatchId;
                            theOrderCredit.RelationUniqueId = order.RelationUniqueId;

                            if (!Config.UseClientClassAsCompanyName || string.IsNullOrEmpty(theOrderCredit.CompanyName))
                            {
                                if (CompanyInfo.Companies.Count > 1)
                                {
                                    theOrderCredit.CompanyName = CompanyInfo.SelectedCompany.CompanyName;
                                    theOrderCredit.CompanyId = CompanyInfo.SelectedCompany.CompanyId;
                                }
                                else
                                {
                                    theOrderCredit.CompanyName = string.Empty;
                                }
                            }

                            theOrderCredit.Save();
                        }

                        intent = new Intent(activity, typeof(SuperOrderTemplateActivity));
                        intent.PutExtra("orderId", order.OrderId);
                        intent.PutExtra("creditId", theOrderCredit.OrderId);
                    }
                    else                        
                    { 
                        // Par-level orders open the daily par-level screen, or the by-department
                        // template when SalesByDepartment is set; presale orders open the details
                        // screen resolved for the client; all other orders open their batch with
                        // BatchId passed.
                        if (order.IsParLevel)
                        {
                            intent = new Intent(activity, typeof(ClientDailyParLevelActivity));
                            if (Config.SalesByDepartment)
                                intent = new Intent(activity, typeof(TemplateByDepartmentActivity));
                        }
                        else if (order.AsPresale)
                            intent = new Intent(activity, DataAccess.ActivityProvider.CreateActivity(
                                "OrderDetailsActivity", order.Client).GetType());
                        else
                        {
                            intent = new Intent(activity, typeof(BatchActivity));
                            intent.PutExtra("BatchId", order.BatchId);
                        }

                        intent.PutExtra("orderId", order.OrderId);
                    }
                }

                // Every path except the no-service return assigns intent before this call.
                activity.StartActivity(intent);
            }

            /// <summary>
            /// Toggles the order's membership in selectedOrders when its checkbox is tapped, then
            /// refreshes the header count and total.
            /// </summary>
            void Date_Click(object sender, EventArgs e)
            {
                var label = sender as CheckBox;
                var invoice = label.Tag as Order;

                // Presence is tested by UniqueId, so an equal order that is a different object
                // still counts as selected.
                if (fragment.selectedOrders.FirstOrDefault(x => x.UniqueId == invoice.UniqueId) == null)
                {
                    fragment.selectedOrders.Add(invoice);
                }
                else
                {
                    fragment.selectedOrders.Remove(invoice);
                }

                // The header shows the count and summed total of the selection, so it must be
                // updated after each toggle.
                fragment.RefreshListHeader();
            }
        }

        #endregion

        /// <summary>
        /// Inflates the layout, binds controls, builds the spinner choices from Config flags, and
        /// wires the list adapter and all event handlers.
        /// </summary>
        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            base.OnCreateView(inflater, container, savedInstanceState);

            var view = inflater.Inflate(Resource.Layout.NewTransactionsFragment, container, false);

            searchLayout = view.FindViewById<LinearLayout>(Resource.Id.search_Layout);
            searchView = view.FindViewById<SearchView>(Resource.Id.search_view);
            searchMenu = view.FindViewById<ImageView>(Resource.Id.menu);
            spinner = view.FindViewById<Spinner>(Resource.Id.spinner);

            // Insertion order here is the spinner order: All, No Service, then presale orders,
            // quotes, invoices, consignment and par level as enabled.
            familyItems = new Dictionary<SelectedOption, string>();
            familyItems.Add(SelectedOption.All, GetString(Resource.String.all));
            familyItems.Add(SelectedOption.No_Service, GetString(Resource.String.no_service));

            // Order entries appear only in presale mode; the return order entry needs presale,
            // credit orders and return invoices all enabled.
            if (Config.PreSale)
            {
                familyItems.Add(SelectedOption.Sales_Order, GetString(Resource.String.sales_order));

                if (Config.AllowCreditOrders)
                {
                    familyItems.Add(SelectedOption.Credit_Order, GetString(Resource.String.credit_order));

                    if (Config.UseReturnInvoice)
                    {
                        familyItems.Add(SelectedOption.Return_Order, GetString(Resource.String.returnorder));
                    }
                }
            }

            if (Config.UseQuote)
                familyItems.Add(SelectedOption.Quote, GetString(Resource.String.quote_));

            familyItems.Add(SelectedOption.Sales_Invoice, GetString(Resource.String.salesinvoice));

            if (Config.AllowCreditOrders)
            {
                familyItems.Add(SelectedOption.Credit_Invoice, GetString(Resource.String.credit_invoice));

                if (Config.UseReturnInvoice)
                {
                    familyItems.Add(SelectedOption.Return_Invoice, GetString(Resource.String.returninvoice));
                }
            }

            if (Config.Consignment)
            {
                familyItems.Add(SelectedOption.Consignment_Invoice, GetString(Resource.String.consignment));
            }

            if (Config.ClientDailyPL)
            {
                familyItems.Add(SelectedOption.ParLevel_Invoice, GetString(Resource.String.par_level));
            }

            // The spinner displays familyItems.Values in the same order used later to map a
            // position back to its key.
            var spinnerAdapter = new ArrayAdapter<string>(Activity, Resource.Layout.spinnerlayout, familyItems.Values.ToList());
            spinnerAdapter.SetDropDownViewResource(Android.Resource.Layout.SimpleDropDownItem1Line);
            spinner.Adapter = spinnerAdapter;

            spinner.ItemSelected += Spinner_ItemSelected;

            print = view.FindViewById<Button>(Resource.Id.print);
            send = view.FindViewById<Button>(Resource.Id.send);
            checkBox = view.FindViewById<CheckBox>(Resource.Id.check_all);
            total = view.FindViewById<TextView>(Resource.Id.total);

            listView = view.FindViewById<ListView>(Resource.Id.listView);

            selectAllLayout = view.FindViewById<LinearLayout>(Resource.Id.select_all_layout);

            adapter = new TransactionAdapter(Activity, this);
            listView.Adapter = adapter;

            checkBox.Click += CheckBox_Click;
            print.Click += Print_Click;
            send.Click += Send_Click;
            searchMenu.Click += SearchMenu_Click;

            // Every keystroke re-runs Filter so the list narrows while typing.
            searchView.QueryTextChange += (b, c) =>
                {
                    searchCriteria = searchView.Query;
                    Filter();
                };

            // Submitting filters too and drops focus from the search box.
            searchView.QueryTextSubmit += (b, c) =>
                {
                    searchCriteria = searchView.Query;
                    Filter();

                    searchView.ClearFocus();
                };

            return view;
        }

        /// <summary>
        /// Refreshes the list on each return to the fragment, then applies the header total's
        /// visibility rules.
        /// </summary>
        public override void OnResume()
        {
            base.OnResume();

            RefreshUI();

            // Invisible keeps the header layout; Gone for hidden prices overrides it.
            total.Visibility = Config.HideTransactionsTotal ? ViewStates.Invisible : ViewStates.Visible;

            if (Config.HidePriceInTransaction)
                total.Visibility = ViewStates.Gone;
        }

        /// <summary>
        /// The select-all box doubles as a status line: checked whenever anything is selected, with
        /// text showing the count and the total of selected orders.
        /// </summary>
        void RefreshListHeader()
        {
            checkBox.Checked = selectedOrders.Count > 0;

            if (checkBox.Checked)
            {
                checkBox.Text = string.Format(GetString(Resource.String.describe_selected), selectedOrders.Count);

                // For example two selected orders costing 10 and 15 give the total string followed
                // by 25 in currency format.
                total.Text = GetString(Resource.String.total) + selectedOrders.Sum(x => x.OrderTotalCost()).ToString("C");
            }
            else
            {
                checkBox.Text = GetString(Resource.String.select_all_);

                total.Text = "";
            }
        }

        /// <summary>
        /// Rebuilds the visible list, or empties it and hides controls when the application cannot
        /// be used or no data has been received.
        /// </summary>
        public override void RefreshUI()
        {
            // Null until OnCreateView has run, which means no controls are bound yet.
            if (adapter == null)
                return;

            // When blocked, the adapter gets an empty map so no stale orders remain on screen.
            if (!DataAccess.CanUseApplication() || !DataAccess.ReceivedData)
            {
                searchLayout.Visibility = spinner.Visibility = print.Visibility = send.Visibility = selectAllLayout.Visibility = ViewStates.Gone;

                adapter.Source = new Dictionary<string, Section>();
                adapter.NotifyDataSetChanged();
            }
            else
            {
                searchLayout.Visibility = spinner.Visibility = print.Visibility = send.Visibility = selectAllLayout.Visibility = ViewStates.Visible; ;

                Filter();
            }

            // Runs after both branches, so the select-all row is shown only when at least one
            // section remains.
            selectAllLayout.Visibility = adapter != null && adapter.Count > 0 ? ViewStates.Visible : ViewStates.Gone;
        }

        /// <summary>
        /// Rebuilds the section cache when needed, picks the sections for the spinner choice,
        /// applies the search to each, drops empty ones and hands the result to the list adapter.
        /// </summary>
        void Filter()
        {
            // Section.Count is the number of visible clients, so this sum is compared with the
            // total number of orders to decide whether to rebuild the cache.
            if (transactions.Count == 0 || transactions.Sum(x => x.Value.Count) != Order.Orders.Count)
            {
                transactions.Clear();
                transactionCount = 0;

                // Each order gets a section title from its presale flag and order type; the same
                // title strings are used later to look sections up.
                foreach (var invoice in Order.Orders)
                {
                    string key = "";

                    // Presale orders map to quote, sales, credit or return order, or no service;
                    // other orders map to par level, sales, credit or return invoice, consignment
                    // or quote.
                    if (invoice.AsPresale)
                    {
                        if (invoice.OrderType == OrderType.Order)
                        {
                            if (invoice.IsQuote)
                                key = GetString(Resource.String.quote_);
                            else
                                key = GetString(Resource.String.sales_order);
                        }
                        else if (invoice.OrderType == OrderType.Credit)
                        {
                            key = GetString(Resource.String.credit_order);
                        }
                        else if (invoice.OrderType == OrderType.Return)
                        {
                            key = GetString(Resource.String.returnorder);
                        }
                        else if (invoice.OrderType == OrderType.NoService)
                        {
                            key = GetString(Resource.String.no_service);
                        }
                    }
                    else
                    {
                        if (invoice.OrderType == OrderType.Order)
                        {
                            if (invoice.IsParLevel)
                                key = GetString(Resource.String.par_level);
                            else
                                key = GetString(Resource.String.salesinvoice);
                        }
                        else if (invoice.OrderType == OrderType.Credit)
                        {
                            key = GetString(Resource.String.credit_invoice);
                        }
                        else if (invoice.OrderType == OrderType.Return)
                        {
                            key = GetString(Resource.String.returninvoice);
                        }
                        else if (invoice.OrderType == OrderType.Consignment)
                        {
                            key = GetString(Resource.String.consignment);
                        }
                        else if (invoice.OrderType == OrderType.Quote)
                        {
                            key = GetString(Resource.String.quote_);
                        }
                    }

                    // Orders whose type and presale combination has no title are left out of every
                    // section.
                    if (string.IsNullOrEmpty(key))
                        continue;

                    if (!transactions.Keys.Contains(key))
                    {
                        transactions.Add(key, new Section());
                    }

                    transactions[key].Add(invoice);
                }

                transactionCount = Order.Orders.Count;
            }

            // Starts empty so a chosen section that has no orders gives an empty list.
            var newTransactions = new Dictionary<string, Section>();

            switch (whatIsVisible)
            {
                case SelectedOption.All:

                    // For All the cache itself is used, so removing empty sections below also
                    // removes them from transactions.
                    newTransactions = transactions;

                    break;

                case SelectedOption.Sales_Order:

                    if (transactions.Keys.Contains(GetString(Resource.String.sales_order)))
                        newTransactions.Add(GetString(Resource.String.sales_order), transactions[GetString(Resource.String.sales_order)]);

                    break;

                case SelectedOption.Credit_Order:

                    if (transactions.Keys.Contains(GetString(Resource.String.credit_order)))
                        newTransactions.Add(GetString(Resource.String.credit_order), transactions[GetString(Resource.String.credit_order)]);

                    break;

                case SelectedOption.Return_Order:

                    if (transactions.Keys.Contains(GetString(Resource.String.returnorder)))
                        newTransactions.Add(GetString(Resource.String.returnorder), transactions[GetString(Resource.String.returnorder)]);

                    break;

                case SelectedOption.Quote:

                    if (transactions.Keys.Contains(GetString(Resource.String.quote_)))
                        newTransactions.Add(GetString(Resource.String.quote_), transactions[GetString(Resource.String.quote_)]);

                    break;

                case SelectedOption.Sales_Invoice:

                    if (transactions.Keys.Contains(GetString(Resource.String.salesinvoice)))
                        newTransactions.Add(GetString(Resource.String.salesinvoice), transactions[GetString(Resource.String.salesinvoice)]);

                    break;

                case SelectedOption.Credit_Invoice:

                    if (transactions.Keys.Contains(GetString(Resource.String.credit_invoice)))
                        newTransactions.Add(GetString(Resource.String.credit_invoice), transactions[GetString(Resource.String.credit_invoice)]);

                    break;

                case SelectedOption.Return_Invoice:

                    if (transactions.Keys.Contains(GetString(Resource.String.returninvoice)))
                        newTransactions.Add(GetString(Resource.String.returninvoice), transactions[GetString(Resource.String.returninvoice)]);

                    break;

                case SelectedOption.Consignment_Invoice:

                    if (transactions.Keys.Contains(GetString(Resource.String.consignment)))
                        newTransactions.Add(GetString(Resource.String.consignment), transactions[GetString(Resource.String.consignment)]);

                    break;

                case SelectedOption.ParLevel_Invoice:

                    if (transactions.Keys.Contains(GetString(Resource.String.par_level)))
                        newTransactions.Add(GetString(Resource.String.par_level), transactions[GetString(Resource.String.par_level)]);

                    break;

                case SelectedOption.No_Service:

                    if (transactions.Keys.Contains(GetString(Resource.String.no_service)))
                        newTransactions.Add(GetString(Resource.String.no_service), transactions[GetString(Resource.String.no_service)]);

                    break;

                default:
                    newTransactions = transactions;
                    break;

            }

            // Each kept section is filtered in place; the index steps back after a removal so the
            // next section, which shifts into the same position, is not skipped.
            for (int i = 0; i < newTransactions.Count; i++)
            {
                var item = newTransactions.ElementAt(i);
                item.Value.Filter(searchCriteria, searchBy);

                if (item.Value.Count == 0)
                {
                    newTransactions.Remove(item.Key);
                    i--;
                }
            }

            // Replacing the source and notifying makes the list rebind every section row.
            adapter.Source = newTransactions;
            adapter.NotifyDataSetChanged();
        }

        /// <summary>
        /// Switches the visible section type, clearing any selection first so hidden orders cannot
        /// stay selected.
        /// </summary>
        void Spinner_ItemSelected(object sender, AdapterView.ItemSelectedEventArgs e)
        {
            int pos = e.Position;
            // Maps the spinner position to its option by the same enumeration order that built the
            // spinner list.
            whatIsVisible = familyItems.ElementAt(pos).Key;

            selectedOrders.Clear();
            RefreshListHeader();

            Filter();
        }

        /// <summary>
        /// Handles the select-all box: unchecking clears the selection; checking selects orders of
        /// the current spinner choice, then keeps only those matching the search text.
        /// </summary>
        void CheckBox_Click(object sender, EventArgs e)
        {
            // Checked already holds the new state when Click fires.
            if (!checkBox.Checked)
            {                
                selectedOrders.Clear();
            }
            else
            {
                // Section choices add their orders to the existing list rather than replacing it.
                switch (whatIsVisible)
                {
                    case SelectedOption.All:

                        // All replaces the selection with every order in Order.Orders, including
                        // those in no section.
                        selectedOrders = Order.Orders.ToList();

                        break;

                    case SelectedOption.Sales_Order:

                        if (transactions.Keys.Contains(GetString(Resource.String.sales_order)))
                            selectedOrders.AddRange(transactions[GetString(Resource.String.sales_order)].GetOrders());

                        break;

                    case SelectedOption.Credit_Order:

                        if (transactions.Keys.Contains(GetString(Resource.String.credit_order)))
                            selectedOrders.AddRange(transactions[GetString(Resource.String.credit_order)].GetOrders());

                        break;

                    case SelectedOption.Return_Order:

                        if (transactions.Keys.Contains(GetString(Resource.String.returnorder)))
                            selectedOrders.AddRange(transactions[GetString(Resource.String.returnorder)].GetOrders());

                        break;

                    case SelectedOption.Quote:

                        if (transactions.Keys.Contains(GetString(Resource.String.quote_)))
                            selectedOrders.AddRange(transactions[GetString(Resource.String.quote_)].GetOrders());

                        break;

                    case SelectedOption.Sales_Invoice:

                        if (transactions.Keys.Contains(GetString(Resource.String.salesinvoice)))
                            selectedOrders.AddRange(transactions[GetString(Resource.String.salesinvoice)].GetOrders());

                        break;

                    case SelectedOption.Credit_Invoice:

                        if (transactions.Keys.Contains(GetString(Resource.String.credit_invoice)))
                            selectedOrders.AddRange(transactions[GetString(Resource.String.credit_invoice)].GetOrders());

                        break;

                    case SelectedOption.Return_Invoice:

                        if (transactions.Keys.Contains(GetString(Resource.String.returninvoice)))
                            selectedOrders.AddRange(transactions[GetString(Resource.String.returninvoice)].GetOrders());

                        break;

                    // These choices take orders from the currently displayed sections, which are
                    // already narrowed by search.
                    case SelectedOption.Consignment_Invoice:
                    case SelectedOption.ParLevel_Invoice:
                    case SelectedOption.No_Service:

                        foreach (var section in adapter.Source.Values)
                            selectedOrders.AddRange(section.GetOrders());

                        break;

                    default: 

                        selectedOrders = Order.Orders.ToList();
                        
                        break;
                }

                // The search test runs per order: by invoice number only orders whose own
                // PrintedOrderId matches are kept, unlike the list, which keeps every order of a
                // matching client.
                if (!string.IsNullOrEmpty(searchCriteria))
                {
                    if (searchBy == SearchBy.ClientName)
                        selectedOrders = selectedOrders.Where(x => x.Client.ClientName.ToLowerInvariant().Contains(searchCriteria.ToLowerInvariant())).ToList();
                    else
                        selectedOrders = selectedOrders.Where(x => !string.IsNullOrEmpty(x.PrintedOrderId) && x.PrintedOrderId.ToLowerInvariant().Contains(searchCriteria.ToLowerInvariant())).ToList();
                }

            }

            RefreshListHeader();
            // Refreshes the list so every visible row checkbox reflects the new selection.
            adapter.NotifyDataSetChanged();
        }

        /// <summary>
        /// Refuses to print with nothing selected; otherwise hands the Print method to
        /// PrinterProvider with a quantity of 1.
        /// </summary>
        void Print_Click(object sender, EventArgs e)
        {
            if (selectedOrders.Count == 0)
            {
                Activity.DisplayDialog(GetString(Resource.String.attention), GetString(Resource.String.no_orders_selected));
                return;
            }

            PrinterProvider.PrintDocument(Activity, Print, 1);
        }

        /// <summary>
        /// Prints each selected order qty times and returns an error message if any print failed,
        /// or an empty string on full success.
        /// </summary>
        string Print(int qty)
        {
            // The first company is made the selected company before printing.
            CompanyInfo.SelectedCompany = CompanyInfo.Companies[0];
            IPrinter printer = PrinterProvider.CurrentPrinter();

            bool success = true;

            foreach (Order order in selectedOrders)
            {
                for (int i = 0; i < qty; i++)
                {
                    // Consignment orders use the full or basic consignment printout depending on
                    // Config.UseFullConsignment; other orders use PrintOrder.
                    if (order.OrderType == OrderType.Consignment)
                    {
                        if (Config.UseFullConsignment)
                        {
                            // The second argument is true for unfinished orders, and PrintedCopies
                            // grows only when a finished order prints successfully.
                            if (!printer.PrintFullConsignment(order, !order.Finished))
                                success = false;
                            else
                                if (order.Finished)
                                    order.PrintedCopies++;
                        }
                        else if (!printer.PrintConsignment(order, !order.Finished, true, true, false))
                            success = false;

                        else
                            if (order.Finished)
                                order.PrintedCopies++;
                    }
                    else if (!printer.PrintOrder(order, !order.Finished))
                        success = false;
                    else
                        if (order.Finished)
                            order.PrintedCopies++;
                }
            }

            // One failure anywhere makes the whole run report the print-failed message, though the
            // other orders were still printed.
            if (!success)
                return GetString(Resource.String.print_failed);

            return string.Empty;
        }

        /// <summary>
        /// Offers two send routes in a list dialog: by API (first item) or by email (second item).
        /// </summary>
        void Send_Click(object sender, EventArgs e)
        {
            var alert = new AlertDialog.Builder(Activity);
            alert.SetTitle(GetString(Resource.String.select_));
            var list = new List<string>();
            list.Add(GetString(Resource.String.Send_by_API));
            list.Add(GetString(Resource.String.send_by_email_));
            string[] items = list.ToArray();

            // Which is the tapped item index, matching the order the strings were added to the
            // list.
            alert.SetItems(items, (sender1, e1) =>
            {
                if (e1.Which == 0)
                {
                    Send();
                }
                else if (e1.Which == 1)
                {
                    SendByEmail();
                }
            });

            alert.SetNegativeButton(GetString(Resource.String.cancel), (sender1, e1) =>
            {
            });

            var dialog = alert.Create();
            alert.SetCancelable(true);
            dialog.Show();
        }

        /// <summary>
        /// Emails the selected orders through PdfHelper, which receives the hosting activity cast
        /// to ElmetroActivity.
        /// </summary>
        void SendByEmail()
        {
            if (selectedOrders.Count == 0)
            {
                Activity.DisplayDialog(GetString(Resource.String.attention), GetString(Resource.String.no_orders_selected_send));
                return;
            }

            PdfHelper.SendOrdersByEmail(selectedOrders, Activity as ElmetroActivity);
        }

        /// <summary>
        /// Sends selected orders; if any is not presale a confirmation dialog appears, and its
        /// positive action sends only the presale ones.
        /// </summary>
        void Send()
        {
            if (selectedOrders.Count == 0)
            {
                Activity.DisplayDialog(GetString(Resource.String.attention), GetString(Resource.String.no_orders_selected_send));
                return;
            }

            // With only presale orders selected, all of them are sent without a dialog.
            if (selectedOrders.Any(x => !x.AsPresale))
            {
                Activity.DisplayDialog(GetString(Resource.String.attention), GetString(Resource.String.are_you_sending_transactions), false,
                    GetString(Resource.String.send_sales), GetString(Resource.String.we), (b, c) =>
                    {
                        SendIt(selectedOrders.Where(x => x.AsPresale).ToList());
                    }, null);
            }
            else
            {
                SendIt(selectedOrders);
            }
        }

        /// <summary>
        /// Stamps and saves each order, then sends them with their batches on a thread-pool thread
        /// and reports the result in a dialog on the UI thread.
        /// </summary>
        void SendIt(List<Order> orders)
        {
            // Batches holding any of the orders; the query is deferred, so it is evaluated when
            // the background call enumerates it.
            var batches = Batch.List.Where(x => orders.Any(y => y.BatchId == x.Id));

            foreach (Order order in orders)
            {
                // MinValue marks an unset end date, which is filled with the current time before
                // sending.
                if (order.EndDate == DateTime.MinValue)
                    order.EndDate = DateTime.Now;

                // Presale orders without a printed id get one from the current invoice id provider
                // when presale numbering is on.
                if (order.AsPresale && Config.GeneratePresaleNumber && string.IsNullOrEmpty(order.PrintedOrderId))
                    order.PrintedOrderId = InvoiceIdProvider.CurrentProvider().GetId(order);

                // Orders are saved before the send so the stamped values are stored.
                order.Save();
            }

            // The progress dialog stays up until the background work finishes and the finally
            // block hides it.
            var progressDialog = ProgressDialog.Show(Activity, GetString(Resource.String.please_wait), GetString(Resource.String.sending_orders), true);

            string responseMessage = null;
            // Captured now because the fragment's Activity may become null while the send runs.
            var activity = Activity;

            // The send runs off the UI thread; any exception is logged and turned into the
            // could-not-send message.
            ThreadPool.QueueUserWorkItem(state =>
            {
                try
                {
                    DataAccess.SendTheOrders(batches, orders.Select(x => x.OrderId.ToString()).ToList(), true, false);
                }
                catch (Exception originalEx)
                {
                    // A non-null responseMessage marks failure; null after the try means success.
                    responseMessage = activity.GetString(Resource.String.could_not_Send);

                    Logger.CreateLog(originalEx);
                }
                finally
                {
                    // Dialogs must be shown on the UI thread; if the fragment is no longer
                    // attached, no result dialog is shown.
                    activity.RunOnUiThread(() =>
                    {
                        if (Activity == null)
                            return;

                        string title = GetString(Resource.String.attention);
                        bool error = true;

                        if (string.IsNullOrEmpty(responseMessage))
                        {
                            title = GetString(Resource.String.success);
                            responseMessage = GetString(Resource.String.transactions_sent);
                            error = false;
                        }

                        var alert = new AlertDialog.Builder(Activity);
                        alert.SetTitle(title);
                        alert.SetMessage(responseMessage);
                        // Only on success does OK clear the selection, uncheck select-all and
                        // rebuild the list.
                        alert.SetPositiveButton(GetString(Resource.String.ok), (sender1, e1) =>
                        {
                            if (!error)
                            {
                                selectedOrders.Clear();
                                checkBox.Checked = false;

                                RefreshUI();
                            }
                        });
                        alert.SetCancelable(false);
                        var dialog = alert.Create();
                        dialog.Show();
                    });

                    // Queued separately, so the progress dialog is hidden even when the result
                    // dialog is skipped.
                    activity.RunOnUiThread(() => progressDialog.Hide());
                }
            });
        }

        /// <summary>
        /// Lets the user choose whether the search text matches client names or invoice numbers.
        /// </summary>
        void SearchMenu_Click(object sender, EventArgs e)
        {
            var alert = new AlertDialog.Builder(Activity);
            alert.SetTitle(Activity.GetString(Resource.String.search_by));
            string[] items = new string[] { Activity.GetString(Resource.String.client_name), Activity.GetString(Resource.String.invoice_number) };
            // The index maps straight to SearchBy: 0 is ClientName and 1 is InvoiceNum, matching
            // the order of items.
            int selectedItem = (int)searchBy;
            alert.SetSingleChoiceItems(items, selectedItem, (sender1, e1) => { selectedItem = e1.Which; });

            alert.SetPositiveButton(Activity.GetString(Resource.String.ok), (sender1, e1) =>
            {
                if (selectedItem > -1)
                {
                    searchBy = (SearchBy)selectedItem;

                    // With an empty search the mode has no effect on the list, so Filter is re-run
                    // only when there is search text.
                    if (!string.IsNullOrEmpty(searchCriteria))
                    {
                        Filter();
                    }
                }
            });

            alert.SetNegativeButton(Activity.GetString(Resource.String.cancel), (sender1, e1) =>
            {
            });
            var dialog = alert.Create();

            alert.SetCancelable(false);
            dialog.Show();
        }
    }
}
