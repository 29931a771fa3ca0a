/*
 * Lets the user pick orders that have no driver and add them as new stops to the route held in
 * ManageRouteActivity.currentRoute. OnCreate reads an optional quote flag and salesman from the
 * intent. OnStart downloads orders on a thread-pool thread and filters them on the UI thread. The
 * nested adapter shows the orders with checkboxes that set each order's Selected flag. The search
 * box filters the downloaded list into the adapter, and the add button turns the selected orders
 * into route details, saves the route and goes back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using DrameTia;

namespace CalbeRix
{
	[Activity(Label = "Add Orders To Route", MainLauncher = false, LaunchMode = Android.Content.PM.LaunchMode.SingleTask)]
	[IntentFilter(new[] { "elmetro.addOrdersToRoute" },
	Categories = new[] { Intent.CategoryDefault })]
    public class AddOrdersToRouteActivity : ElmetroActivity
    {
        private Button addOrders;
        private SearchView searchView;
        private ListView listView;
        // Holds the filtered download. Search filters from this list and the add button walks all
        // of it, so orders ticked before a search narrowed the list are still added.
        List<DriverRouteOrder> orders = new List<DriverRouteOrder>();
        // Set when the activity object is constructed, so it refers to whatever route
        // ManageRouteActivity held at that moment. Added details go straight into that object.
        DriverRoute route = ManageRouteActivity.currentRoute;
        Salesman load_selectedSalesman;
        bool isQuote;

        OrdersAdapter adapter;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

			// The extra is read only when present. Otherwise isQuote stays false, and GetOrders
			// keeps only non-quote orders.
			if (Intent.Extras != null && Intent.Extras.Get("isQuote") != null)
			{
				isQuote = Intent.GetBooleanExtra("isQuote", false);
			}

			// Zero means no salesman was passed. A positive id that is not in Salesman.List leaves
			// load_selectedSalesman null, which turns off the Load-order filter in GetOrders.
			int salesmanId = 0;

			if (Intent.Extras != null && Intent.Extras.Get ("selectedSalesmanId") != null) {
				salesmanId = Intent.GetIntExtra ("selectedSalesmanId", 0);
			}

			if (salesmanId > 0)
			{
				load_selectedSalesman = Salesman.List.FirstOrDefault(x => x.Id == salesmanId);
			}

            InitializeActivity();
        }

        private void InitializeActivity()
        {
            SetContentView(Resource.Layout.add_orders_to_route);

            addOrders = FindViewById<Button>(Resource.Id.addOrdersButton);
            searchView = FindViewById<SearchView>(Resource.Id.SearchBar);
            listView = FindViewById<ListView>(Resource.Id.orderListView);

            searchView.SetQueryHint("Search Customer");
            searchView.SetIconifiedByDefault(true);
            searchView.QueryTextChange += SearchBar_QueryTextChange;
            addOrders.Click += AddOrders_Click;
        }

        private void AddOrders_Click(object sender, EventArgs e)
        {
            // The first callback, paired with the yes label, adds the selected orders, saves the
            // route once and leaves through GoBack. The second callback does nothing.
            this.DisplayDialog(GetString(Resource.String.warning), "Are you sure you want to add the selected orders to the route?", false, GetString(Resource.String.yes), GetString(Resource.String.no), (b, c) =>
            {
                foreach (var order in orders)
                {
                    if (order.Selected)
                    {
                        // Stop is the count of non-deleted details plus one, recounted for each
                        // order. With 3 live details and two selected orders, the new stops are 4
                        // and 5, as long as the new detail is not flagged deleted.
                        DriverRouteDetails detail = new DriverRouteDetails()
                        {
                            Order = order,
                            Stop = route.Details.Where(x => !x.Deleted).Count() + 1
                        };

                        route.Details.Add(detail);
                    }
                }
                ManageRouteActivity.SaveRoute();
                GoBack();
            }, (b, c) => { });
        }

        private void SearchBar_QueryTextChange(object sender, SearchView.QueryTextChangeEventArgs e)
        {
            // Matching is a case-insensitive substring test on the client name, always run against
            // the full orders list. Deleting characters therefore widens the results, and an empty
            // query restores every order.
            string searchCriteria = e.NewText.ToLowerInvariant();

            adapter.orders = orders.Where(x => x.ClientName.ToLowerInvariant().Contains(searchCriteria)).ToList();

            adapter.NotifyDataSetChanged();
        }

        protected override void OnStart()
        {
            base.OnStart();

            // The state is keyed by the activity's full type name and added only if missing.
            // GoBack removes it.
            var state = ActivityState.GetState(this.GetType().FullName);
            if (state == null)
            {
                state = new ActivityState();
                state.ActivityType = this.GetType().FullName;
                ActivityState.AddState(state);
            }

            // This runs on every start, so returning to the screen downloads and filters the
            // orders again and replaces the adapter.
            GetOrders();
        }

        protected override void OnResume()
        {
            base.OnResume();

            LoadNextActivity();
        }

        public override bool OnKeyDown(Keycode keyCode, KeyEvent e)
        {
            // Back is routed through GoBack so the stored ActivityState is removed before normal
            // back handling.
            if (keyCode == Keycode.Back)
            {
                GoBack();
                return true;
            }

            return base.OnKeyDown(keyCode, e);
        }

        void GoBack()
        {
            var state = ActivityState.GetState(this.GetType().FullName);

            if (state != null)
            {
                ActivityState.RemoveState(state);
            }

            OnBackPressed();
        }

        private void GetOrders()
        {
            // The progress dialog stays up until the second RunOnUiThread callback hides it. That
            // callback is queued after the list update, so the dialog closes once the adapter is
            // set.
            ProgressDialog progress = ProgressDialog.Show(this, GetString(Resource.String.wait), "Downloading Orders", true);

            string responseMessage = null;

            System.Threading.ThreadPool.QueueUserWorkItem(o =>
            {
                try
                {
                    // On failure, orders keeps its earlier contents (empty on first start), and a
                    // non-null responseMessage marks the error.
                    orders = DataAccess.GetOrdersToRoute();
                }
                catch (Exception err)
                {
                    Logger.CreateLog(err);
                    responseMessage = GetString(Resource.String.communicationerror);
                }
                finally
                {
                    RunOnUiThread(() =>
                    {
                        // Orders already on the route are removed only after a successful
                        // download. After an error, the filters below still run on the earlier
                        // list.
                        if (!string.IsNullOrEmpty(responseMessage))
                        {
                            this.DisplayDialog(GetString(Resource.String.serverresponse), responseMessage);
                        }
                        else
                        {
                            // Orders are matched by Id against non-deleted route details only, so
                            // an order whose stop was deleted is offered again.
                            foreach (var item in route.Details.Where(x => !x.Deleted))
                            {
                                if (item.Order != null)
                                {
                                    var order = orders.FirstOrDefault(x => x.Id == item.Order.Id);

                                    if (order != null)
                                        orders.Remove(order);
                                }
                            }
                        }

                        List<DriverRouteOrder> list;
                        
                        // Quote mode keeps only quotes; otherwise every other type is kept.
                        if (isQuote)
                            list = orders.Where(x => x.OrderType == (int)OrderType.Quote).ToList<DriverRouteOrder>();
                        else
                            list = orders.Where(x => x.OrderType != (int)OrderType.Quote).ToList<DriverRouteOrder>();

						// When a salesman was passed and this is not quote mode, Load orders
						// assigned to a different driver are dropped.
						if (load_selectedSalesman != null && !isQuote)
						{
							list.RemoveAll(x => x.OrderType == (int)OrderType.Load && x.DriverId != load_selectedSalesman.Id);
						}

						// Every order with a positive DriverId is then removed, so only orders
						// whose DriverId is zero or less remain.
						list.RemoveAll(x => x.DriverId > 0);

						// Replacing orders with the filtered list means search and the add button
						// work on the same set the adapter shows.
						orders = list;
						adapter = new OrdersAdapter(this, list);
                        listView.Adapter = adapter;
                    });

                    RunOnUiThread(() =>
                    {
                        progress.Hide();
                    });

                }
            });
        }    

        // The adapter shares its order objects with the activity's list. Ticking a checkbox sets
        // Selected on the same object the add button later reads.
        class OrdersAdapter : BaseAdapter
        {
            AddOrdersToRouteActivity activity;
            /// <summary>
            /// This list is public so the search handler can swap in a filtered list before calling
            /// NotifyDataSetChanged.
            /// </summary>
            public List<DriverRouteOrder> orders;
            public OrdersAdapter(AddOrdersToRouteActivity context, List<DriverRouteOrder> orders)
            {
                this.orders = orders;
                activity = context;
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
                return orders[position];
            }

            public override long GetItemId(int position)
            {
                // The row position serves as the id, so ids shift whenever the list is filtered.
                return position;
            }

            public override View GetView(int position, View convertView, ViewGroup parent)
            {
                // A recycled row already has CheckBox_Click attached. Attaching it again would run
                // the handler once per attachment on each click.
                var shouldAttachListener = convertView == null;

                View view = convertView ?? activity.LayoutInflater.Inflate(Resource.Layout.add_orders_to_route_item, parent, false);
                CheckBox btnSelected = view.FindViewById<CheckBox>(Resource.Id.checkBox);
                TextView txtOrderName = view.FindViewById<TextView>(Resource.Id.textViewOrderName);
                TextView txtOrderType = view.FindViewById<TextView>(Resource.Id.textViewOrderType);
                TextView txtOrderDriver = view.FindViewById<TextView>(Resource.Id.textViewOrderDriver);
                TextView txtOrderShipDate = view.FindViewById<TextView>(Resource.Id.textViewOrderShipDate);
                TextView txtOrderShipAddress = view.FindViewById<TextView>(Resource.Id.textViewOrderShipAddress);
                TextView txtOrderStatus = view.FindViewById<TextView>(Resource.Id.textViewOrderStatus);


                var item = orders[position];
                // The checked state is restored from item.Selected on every bind, because a
                // recycled checkbox still shows the previous order's state.
                btnSelected.Checked = item.Selected;
                txtOrderName.Text = item.ClientName;
                txtOrderType.Text = GetTypeString(item);
                txtOrderDriver.Text = "Driver: " + item.DriverName;
                txtOrderShipDate.Text = "Ship Date: " + item.ShipDate.ToShortDateString();

                // The ship-to address comes from the cached client list by ClientId, with '|'
                // separators shown as spaces. A missing client or address leaves the line empty.
                var client = Client.AllClients.FirstOrDefault(x => x.ClientId == item.ClientId);

                if (client != null && !string.IsNullOrEmpty(client.ShipToAddress))
                {
                    txtOrderShipAddress.Text = client.ShipToAddress.Replace('|', ' ');
                }
                else
                {
                    txtOrderShipAddress.Text = string.Empty;
                }

                // The status number is cast to OrderStatus and its name shown with underscores as
                // spaces; for example, a name A_B appears as "A B".
                txtOrderStatus.Text = "Status: " + ((OrderStatus)item.OrderStatus).ToString().Replace('_', ' ');

                // Order types 1 and 2 are shown in red; all other types are shown in green.
                if (item.OrderType == 1 || item.OrderType == 2)
                {
                    txtOrderType.SetTextColor(activity.Resources.GetColor(Resource.Color.red));
                }
                else { txtOrderType.SetTextColor(activity.Resources.GetColor(Resource.Color.green)); }

                // The driver line is hidden when DriverId is 0, and the ship date is hidden when
                // it equals DateTime.MinValue.
                txtOrderDriver.Visibility = item.DriverId == 0 ? ViewStates.Gone : ViewStates.Visible;
                txtOrderShipDate.Visibility = item.ShipDate == DateTime.MinValue ? ViewStates.Gone : ViewStates.Visible;

                // The Tag is rebound on every bind so the shared click handler reads the order
                // currently shown in this row.
                btnSelected.Tag = item;
                if (shouldAttachListener)
                {
                    btnSelected.Click += CheckBox_Click;
                }

                return view;
            }

            void CheckBox_Click(object sender, EventArgs e)
            {
                var checkBox = sender as CheckBox;

                var order = checkBox.Tag as DriverRouteOrder;

                // The order is refused when the route already has a non-deleted stop with the same
                // positive ClientId; the POS screen stores client-only stops this way. The
                // checkbox is unchecked and Selected is left unchanged.
                if (activity.route.Details.Any(x => x.ClientId > 0 && x.ClientId == order.ClientId && !x.Deleted))
                {
                    checkBox.Checked = false;
                    activity.DisplayDialog(activity.GetString(Resource.String.warning), "You cannot add this order to the route. There is already a PO in route for the same client.");
                    return;
                }

                // Selected mirrors the checkbox, so a second click unselects the order.
                order.Selected = checkBox.Checked;
            }

            private string GetTypeString(DriverRouteOrder item)
            {
                // The " #: " suffix is added only when the order has a number. Types not listed
                // below fall back to the order label.
                string orderNumber = string.IsNullOrEmpty(item.OrderNumber) ? "" : " #: " + item.OrderNumber;

                switch ((OrderType)item.OrderType)
                {
                    case OrderType.Order:
                        return activity.GetString(Resource.String.order) + orderNumber;
                    case OrderType.Credit:
                        return activity.GetString(Resource.String.credit) + orderNumber;
                    case OrderType.Return:
                        return activity.GetString(Resource.String.return2) + orderNumber;
                    case OrderType.Quote:
                        return activity.GetString(Resource.String.quote) + orderNumber;
					case OrderType.Load:
						return activity.GetString(Resource.String.load) + orderNumber;
                    default:
                        return activity.GetString(Resource.String.order) + orderNumber;
                }
            }
        }
    }
}
