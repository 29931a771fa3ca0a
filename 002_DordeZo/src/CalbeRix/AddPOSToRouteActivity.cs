/*
 * Lets the user pick customers who are on no route for the current route's date and add them to
 * the shared route as stops without an order. OnCreate fetches the clients already routed for that
 * date, then builds and binds a name-sorted list of the remaining clients. Ticks are kept in
 * selectedClients, which the nested adapter's checkboxes update and the add button reads. The
 * search box filters the full list into the adapter. Confirming the add creates one route detail
 * per selected client, saves the route and goes back.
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
    [Activity(Label = "Add POS", MainLauncher = false, LaunchMode = Android.Content.PM.LaunchMode.SingleTask)]
    [IntentFilter(new[] { "elmetro.addPosToRoute" },
    Categories = new[] { Intent.CategoryDefault })]
    public class AddPOSToRouteActivity : ElmetroActivity
    {
        private Button addposButton;
        private SearchView searchView;
        private ListView listView;

        List<Client> clients = new List<Client>();
        List<Client> selectedClients = new List<Client>();
        // Set when the activity object is constructed from ManageRouteActivity.currentRoute. New
        // details are added straight into this object.
        DriverRoute route = ManageRouteActivity.currentRoute;
        CustomerAdapter adapter;
        // Clients already on some route for route.Date. This list is used only to leave them out
        // of the pickable list.
        List<Client> clientsInOtherRoutes = new List<Client>();

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            InitializeActivity();

            // Runs synchronously on the calling thread before any client is listed. route.Date
            // decides which routes are checked.
            clientsInOtherRoutes = DataAccess.GetClientsInRoute(route.Date);

            // Every cached client whose ClientId is not in clientsInOtherRoutes is offered, and
            // the list is then sorted by name.
            foreach (var item in Client.AllClients)
            {
                if (!ClientInRoute(item))
                {
                    clients.Add(item);
                }
            }

            clients = clients.OrderBy(x => x.ClientName).ToList();

            adapter = new CustomerAdapter(this, clients);
            listView.Adapter = adapter;
        }
        private bool ClientInRoute(Client client)
        {
            return clientsInOtherRoutes.Any(x => x.ClientId == client.ClientId);
        }
        private void InitializeActivity()
        {
            SetContentView(Resource.Layout.add_pos_to_route);

            addposButton = FindViewById<Button>(Resource.Id.addposButton);
            searchView = FindViewById<SearchView>(Resource.Id.SearchBar);
            listView = FindViewById<ListView>(Resource.Id.PosListView);

            searchView.SetQueryHint("Search Customer");
            searchView.SetIconifiedByDefault(true);
            searchView.QueryTextChange += SearchBar_QueryTextChange;

            addposButton.Click += AddposButton_Click;
        }

        protected override void OnStart()
        {
            base.OnStart();

            var state = ActivityState.GetState(this.GetType().FullName);
            if (state == null)
            {
                state = new ActivityState();
                state.ActivityType = this.GetType().FullName;
                ActivityState.AddState(state);
            }
        }

        protected override void OnResume()
        {
            base.OnResume();

            // Rebinding to the full clients list on each resume clears any search filter from the
            // list. Ticks survive because they live in selectedClients, not in the adapter.
            adapter = new CustomerAdapter(this, clients);
            listView.Adapter = adapter;

            LoadNextActivity();
        }

        public override bool OnKeyDown(Keycode keyCode, KeyEvent e)
        {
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

        private void AddposButton_Click(object sender, EventArgs e)
        {
            // The first callback, paired with the yes label, adds one detail per selected client,
            // saves once and leaves through GoBack. The second callback does nothing.
            this.DisplayDialog(GetString(Resource.String.warning), "Are you sure you want to add the selected customers to the route?", false, GetString(Resource.String.yes), GetString(Resource.String.no), (b, c) =>
            {
                foreach (var client in selectedClients)
                {
                    // The detail carries only the client's id and name, with no Order. Stop is
                    // recounted per client: 2 live stops and 3 selected clients give stops 3, 4
                    // and 5, as long as new details are not flagged deleted.
                    DriverRouteDetails detail = new DriverRouteDetails()
                    {
                        ClientId = client.ClientId,
                        ClientName = client.ClientName,
                        Stop = route.Details.Where(x => !x.Deleted).Count() + 1
                    };

                    route.Details.Add(detail);
                }
                ManageRouteActivity.SaveRoute();
                GoBack();
            }, (b, c) => { });
        }

        private void SearchBar_QueryTextChange(object sender, SearchView.QueryTextChangeEventArgs e)
        {
            // Matching is a case-insensitive substring test on the name against the full clients
            // list; an empty query restores everyone.
            string searchCriteria = e.NewText.ToLowerInvariant();

            adapter.clients = clients.Where(x => x.ClientName.ToLowerInvariant().Contains(searchCriteria)).ToList();

            adapter.NotifyDataSetChanged();
        }

        class CustomerAdapter : BaseAdapter
        {
            AddPOSToRouteActivity activity;
            public List<Client> clients;
            public CustomerAdapter(AddPOSToRouteActivity context, List<Client> clients)
            {
                this.clients = clients;
                activity = context;
            }
            public override int Count
            {
                get
                {
                    return clients.Count;
                }
            }

            public override Java.Lang.Object GetItem(int position)
            {
                return clients[position].ToJavaObject();
            }

            public override long GetItemId(int position)
            {
                return position;
            }

            public override View GetView(int position, View convertView, ViewGroup parent)
            {
                // The click handler is attached only to newly inflated rows, because recycled rows
                // already carry it.
                var shouldAttachListener = convertView == null;

                View view = convertView ?? activity.LayoutInflater.Inflate(Resource.Layout.add_pos_item, parent, false);
                CheckBox txtPos = view.FindViewById<CheckBox>(Resource.Id.checkBox);
                TextView txtPosAddress = view.FindViewById<TextView>(Resource.Id.textViewAddress);

                var item = clients[position];
                // The tick is looked up in selectedClients by ClientId on every bind, so recycled
                // rows and filtered lists show the correct state.
                txtPos.Checked = activity.selectedClients.FirstOrDefault(x => x.ClientId == item.ClientId) != null;
                txtPos.Text = item.ClientName;
                var client = Client.AllClients.FirstOrDefault(x => x.ClientId == item.ClientId);

                if (client != null && !string.IsNullOrEmpty(client.ShipToAddress))
                {
                    txtPosAddress.Text = client.ShipToAddress.Replace('|', ' ');
                }
                else
                {
                    txtPosAddress.Text = string.Empty;
                }

                // The Tag is rebound on every bind. Client_Click converts it back with ToNetObject
                // to find which client was tapped.
                txtPos.Tag = item.ToJavaObject();
                if (shouldAttachListener)
                {
                    txtPos.Click += Client_Click;
                }

                return view;
            }

            void Client_Click(object sender, EventArgs e)
            {
                var checkBox = sender as CheckBox;

                var client = (checkBox.Tag as Java.Lang.Object).ToNetObject<Client>();

                // The client is refused if a non-deleted stop on this route already holds an order
                // for the same client. The checkbox is unchecked and selectedClients is left
                // unchanged.
                if (activity.route.Details.Any(x => x.Order != null && x.Order.ClientId == client.ClientId && !x.Deleted))
                {
                    checkBox.Checked = false;
                    activity.DisplayDialog(activity.GetString(Resource.String.warning), "You cannot add this PO to the route. There is already an order in route for the same client.");
                    return;
                }

                // Checking adds the client once, skipping a duplicate ClientId. Unchecking removes
                // every entry with that ClientId.
                if (checkBox.Checked)
                {
                    if (activity.selectedClients.FirstOrDefault(x => x.ClientId == client.ClientId) == null)
                    {
                        activity.selectedClients.Add(client);
                    }
                }
                else
                {
                    activity.selectedClients.RemoveAll(x => x.ClientId == client.ClientId);
                }
            }
        }
    }
}
