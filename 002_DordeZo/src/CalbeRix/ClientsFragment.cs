/*
 * Shows the user's client list inside a fragment, either as the stops of a route date or as all
 * clients, optionally grouped into expandable categories when Config.GroupClientsByCat is set.
 * RefreshList picks the mode and builds the backing lists: source for flat rows and source1 for
 * groups. RefreshListView then applies the search view's text filter and swaps in a fresh adapter.
 * The view, date and search buttons each end by rebuilding through these same methods. When no
 * data has arrived, the day must be ended or use of the application has expired, the list is cut
 * down to clients with open orders.
 */
using Android.Animation;
using Android.App;
using Android.Content;
using Android.Content.Pm;
using Android.Content.Res;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Text;
using Android.Util;
using Android.Views;
using Android.Views.Animations;
using Android.Widget;
using Java.IO;
using Java.Text;
using Java.Util;
using DrameTia;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using System;
using System.Collections.Generic;
using System.Linq;
using DateTime = System.DateTime;
using TimeZone = System.TimeZone;

namespace CalbeRix
{
    [Obsolete]
    public class ClientsFragment : Fragment
    {
        DateTime lastRouteDate = DateTime.Today;

        /// <summary>
        /// Adapter for grouped mode, assigned only when grouping by category is configured;
        /// usedAdapter serves the flat list.
        /// </summary>
        ListAdapter clientListAdapter;
        /// <summary>
        /// Route shows the stops around routeDate; All shows every client that is not a salesman
        /// client.
        /// </summary>
        enum WhatToDisplay
        {
            All,
            Route
        }

        /// <summary>
        /// Category groups built from all clients in RefreshList. RefreshListView filters new
        /// copies of these groups and leaves this list unchanged.
        /// </summary>
        List<ClientGroup> source1;

        WhatToDisplay whatToDisplay;
        /// <summary>
        /// Static, so the picked route date is shared by every instance of the fragment and
        /// survives recreation of its view.
        /// </summary>
        public static DateTime routeDate = DateTime.Today;
        LinearLayout searchLayout;
        SearchView searchView = null;
        ListView clientList;
        MyAdapter usedAdapter;
        Button searchButton;
        Button viewButton;
        Button selectButton;
        LinearLayout buttonsLayout;
        /// <summary>
        /// Row tapped last. SetViewToPosition scrolls back to it on resume and then resets it to
        /// -1, which means there is nothing to restore.
        /// </summary>
        public int clientPos = -1;

        /// <summary>
        /// Flat rows for the current mode before text filtering; RefreshListView builds each
        /// MyAdapter from a filtered copy of this list.
        /// </summary>
        List<T> source;
        /// <summary>
        /// Suppresses repeated info dialogs across refreshes and resumes. Several branches set it,
        /// and the end-of-day branches in OnResume also clear it.
        /// </summary>
        bool messageDisplayed;
        /// <summary>
        /// Last dialog opened by RefreshList, kept so that HideCurrentDialog can cancel it.
        /// </summary>
        AlertDialog curretDialog;
        /// <summary>
        /// Set in OnCreateView once the buttons are found and cleared in OnDestroy. RefreshList
        /// returns early while it is false because it touches those views.
        /// </summary>
        bool initialized;
        /// <summary>
        /// Current search view text. An empty string matches every client, because Contains("") is
        /// true.
        /// </summary>
        string filterSearchText = "";

        /// <summary>
        /// Rebuilds the list for the current mode. With updateList true, the mode is re-chosen from
        /// whether routes exist (route if any, otherwise all) and the view button is reset. With
        /// false, the mode picked by the user is kept, as the button and date handlers need.
        /// displayMessage false only suppresses the pick-your-site prompt.
        /// </summary>
        public void RefreshList(bool updateList, bool displayMessage = true)
        {
            if (!initialized)
                return;

            // While data is downloading, marking the message as shown keeps the pick-site prompt
            // below from appearing mid-download.
            if (MainActivity.DataDownloading)
                messageDisplayed = true;

            // When IMTopActivity is true in demo mode, this notice appears on every refresh and
            // also suppresses the pick-site prompt.
            if ((Activity as ElmetroActivity).IMTopActivity() && Config.ApplicationIsInDemoMode)
            {
                curretDialog = Activity.DisplayDialog(GetString(Resource.String.info), GetString(Resource.String.this_demo_mode_only_allows_interaction_with_the_first_client) + System.Environment.NewLine + GetString(Resource.String.order_import_tip));
                messageDisplayed = true;
            }

            if (!DataAccess.ReceivedData && displayMessage && !messageDisplayed)
            {
                curretDialog = Activity.DisplayDialog(GetString(Resource.String.info), GetString(Resource.String.press_the_settings_button_to_pick_your_site));
                messageDisplayed = true;
            }

            // Without received data the list falls back to clients with open orders, search and
            // view are disabled, and the rest of the method is skipped.
            if (!DataAccess.ReceivedData)
            {
                RestrictClientListToOpenClients();
                return;
            }

            searchButton.Enabled = viewButton.Enabled = true;

            if (updateList) 
            {
                // Switching views is offered only when routes exist. The button text names the
                // mode it would switch to, so in route mode it reads show all.
                viewButton.Visibility = RouteEx.Routes.Count > 0 ? ViewStates.Visible : ViewStates.Invisible;
                whatToDisplay = RouteEx.Routes.Count > 0 ? WhatToDisplay.Route : WhatToDisplay.All;
                viewButton.Text = whatToDisplay == WhatToDisplay.All ? GetString(Resource.String.show_route) : GetString(Resource.String.show_all);
            }

            if (source == null)
                source = new List<T>();

            // The same list object is reused across refreshes and is also handed directly to the
            // adapter below and in ShowSearchDialog.
            source.Clear();

            // When authorization failed, source stays empty, and further down this hides the
            // search bar.
            if (!Config.AuthorizationFailed)
            {
                if (whatToDisplay == WhatToDisplay.Route)
                {
                    var foundClientIdList = new List<int>();
                    // Keeps routes dated on or before routeDate. The loop then walks them in
                    // ascending stop order, so for a repeated client the later stops are seen
                    // last.
                    var onlyTodayRoutes = RouteEx.Routes.Where(x => (x.Date.Date.Subtract(routeDate).Days <= 0)).ToList();
                    foreach (var route in onlyTodayRoutes.OrderBy(x => x.Stop))
                    {
                        // Routes from earlier days are kept only while still open. Example with
                        // routeDate the 10th: a closed route from the 8th is skipped, while an
                        // open one goes on to the next checks.
                        if (route.Date.Date.Subtract(routeDate).Days < 0 && route.Closed)
                            continue;

                        if (route.Date.Date > routeDate.AddDays(1))
                            continue;

                        // A route from an earlier day survives only if it came from a delivery and
                        // has an order; anything dated routeDate itself passes both checks.
                        if (!route.FromDelivery && route.Date.Date != routeDate)
                            continue;

						if (route.Order == null && route.Date.Date != routeDate)
							continue;

						var t = new T { Stop = route.Stop };


                        // Stops with a direct client get the blue icon. Otherwise the client comes
                        // from the route's order, and a stop with neither is logged and dropped.
                        if (route.Client != null)
                        {
                            t.Client = route.Client;
                            t.Icon = Resource.Drawable.client_icon_blue;
                        }
                        else
                        {
                            if (route.Order == null || route.Order.Client == null)
                            {
								Logger.CreateLog("route with null order && null customer");
                                continue;
                            }

                            t.Client = route.Order.Client;
							
                            // When the order was created by a batch belonging to a different
                            // client, the row shows the batch's client instead of the order's.
                            if (route.Order.BatchId > 0)
                            {
                                // look for the batch that created this order.
                                var batch = Batch.List.FirstOrDefault(x => x.Id == route.Order.BatchId);
                                if (batch != null && batch.Client.ClientId != route.Order.Client.ClientId)
                                {
                                    t.Client = batch.Client;
                                }
                            }

                            // pick an icon
                            t.Icon = Resource.Drawable.client_order2;
                        }

                        // Closed overrides whichever icon was set above.
                        if (route.Closed)
                        {
                            t.Icon = Resource.Drawable.client_icon_yellow;
                        }


                        // Each client appears once. A repeat replaces the earlier row only when
                        // the new one is an order or closed stop, and it moves to the end.
                        // Example: client 5 at stop 2 with a blue icon, then at stop 7 closed; the
                        // stop 2 row is removed and the yellow stop 7 row is appended.
                        if (!foundClientIdList.Contains(t.Client.ClientId))
                        {
                            foundClientIdList.Add(t.Client.ClientId);
                            source.Add(t);
                        }
                        else
                        {
                            if (t.Icon == Resource.Drawable.client_order2 || t.Icon == Resource.Drawable.client_icon_yellow)
                            {
                                var index = source.FindIndex(x => x.Client.ClientId == t.Client.ClientId);
                                if (index != -1)
                                {
                                    source.RemoveAt(index);
                                    source.Add(t);
                                }
                            }
                        }

                    }

                    // nothing was found - just display everything.
                    if (source.Count == 0)
                    {
                        // Fallback rows use the black icon, which MyAdapter treats as non-route
                        // rows: second layout, no stop number. They are sorted by name, and
                        // salesman clients are left out.
                        foreach (var client in Client.Clients.OrderBy(x => x.ClientName))
                        {
                            if (client.SalesmanClient)
                                continue;

                            T t = new T();
                            t.Client = client;
                            t.Icon = Resource.Drawable.vw_icon_client_black;
                            source.Add(t);
                        }
                    }
                }
                else // display all
                {
                    // Order comes from Client.SortedClients; salesman clients are skipped as in
                    // the fallback above.
                    foreach (var client in Client.SortedClients())
                    {
                        if (client.SalesmanClient)
                            continue;

                        var t = new T();
                        t.Client = client;
                        t.Icon = Resource.Drawable.vw_icon_client_black;
                        source.Add(t);
                    }
                }
            }

            // Grouped mode is built from all clients rather than from source, and only in all
            // mode. Route mode always uses the flat adapter, even when grouping is configured.
            if (!string.IsNullOrEmpty(Config.GroupClientsByCat) && Client.Clients.Count > 0 && whatToDisplay == WhatToDisplay.All)
            {
                if (clientListAdapter != null)
                {
                    clientListAdapter.Dispose();
                }

                // Each key of the grouping becomes a group whose Id and Name are both the key;
                // every group starts collapsed.
                var sortedDictionary = Client.GroupClients(Client.Clients.ToList());

                source1 = new List<ClientGroup>();
                foreach (var item in sortedDictionary)
                {
                    ClientGroup cg = new ClientGroup { Id = item.Key, Name = item.Key, Clients = item.Value, Open = false };
                    source1.Add(cg);
                }

                clientListAdapter = new ListAdapter(Activity, source1);
                clientList.Adapter = clientListAdapter;
            }
            else
            {
                if (usedAdapter != null)
                {
                    usedAdapter.Dispose();
                }

                usedAdapter = new MyAdapter(Activity, source);
                clientList.Adapter = usedAdapter;
            }

            bool showSelectButton = false;
            // The date picker is offered only when routes carry more than one distinct Date. The
            // whole DateTime is compared, time of day included.
            if (RouteEx.Routes.Count > 0)
            {
                DateTime firstDate = RouteEx.Routes[0].Date;
                showSelectButton = RouteEx.Routes.Any(x => x.Date != firstDate);
            }

            selectButton.Visibility = showSelectButton ? ViewStates.Visible : ViewStates.Invisible;

            // When both buttons are hidden, their row is set to Gone so it takes no space.
            if (selectButton.Visibility == ViewStates.Invisible && viewButton.Visibility == ViewStates.Invisible)
            {
                buttonsLayout.Visibility = ViewStates.Gone;
            }
            else
            {
                buttonsLayout.Visibility = ViewStates.Visible;
            }

            searchLayout.Visibility = source == null || source.Count == 0 ? ViewStates.Gone : ViewStates.Visible;

            // Applies the current search text, replacing the adapter just set above with a
            // filtered one.
            RefreshListView();
        }

        [Obsolete]
        public override void OnLowMemory()
        {
            base.OnLowMemory();
            // Only logs; nothing is released here.
            Logger.CreateLog("Low memory received on " + GetType().FullName);
        }

        [Obsolete]
        public override void OnCreate(Android.OS.Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
        }

        [Obsolete]
        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            base.OnCreateView(inflater, container, savedInstanceState);
            View view = inflater.Inflate(Resource.Layout.ClientList, container, false);

            buttonsLayout = view.FindViewById<LinearLayout>(Resource.Id.buttonsLayout);

            // Grouped mode wires no ItemClick, because group rows and their sub-rows handle their
            // own clicks. In flat mode the handler opens client details.
            if (!string.IsNullOrEmpty(Config.GroupClientsByCat))
            {
                clientListAdapter = new ListAdapter(Activity, new List<ClientGroup>());
                clientList = view.FindViewById<ListView>(Resource.Id.clientlist);
                clientList.ChoiceMode = ChoiceMode.Multiple;
                clientList.Adapter = clientListAdapter;
            }
            else
            {
                usedAdapter = new MyAdapter(Activity, new List<T>());
                clientList = view.FindViewById<ListView>(Resource.Id.clientlist);
                clientList.ChoiceMode = ChoiceMode.Multiple;
                clientList.Adapter = usedAdapter;
                clientList.ItemClick += HandledItemClick;
            }

            searchButton = view.FindViewById<Button>(Resource.Id.searchButton);
            searchButton.Click += SearchClicked;

            viewButton = view.FindViewById<Button>(Resource.Id.viewButton);
            // Same visibility rules as in RefreshList: the view button appears only with routes,
            // and the select button only when route dates differ.
            viewButton.Visibility = RouteEx.Routes.Count > 0 ? ViewStates.Visible : ViewStates.Invisible;
            viewButton.Click += ViewButton_Click;

            selectButton = view.FindViewById<Button>(Resource.Id.selectButton);

            var showSelectButton = false;
            if (RouteEx.Routes.Count > 0)
            {
                DateTime firstDate = RouteEx.Routes[0].Date;
                showSelectButton = RouteEx.Routes.Any(x => x.Date != firstDate);
            }

            selectButton.Visibility = showSelectButton ? ViewStates.Visible : ViewStates.Invisible;
            selectButton.Click += selectButton_Click;

            // From here RefreshList may run. The mode starts as route whenever any route exists.
            initialized = true;
            whatToDisplay = RouteEx.Routes.Count > 0 ? WhatToDisplay.Route : WhatToDisplay.All;

            searchView = view.FindViewById<SearchView>(Resource.Id.searchView);
            searchLayout = view.FindViewById<LinearLayout>(Resource.Id.searchLayout);
            // Tapping anywhere on the search bar expands a collapsed SearchView.
            searchLayout.Click += (object sender, EventArgs e) => {
                if (searchView.Iconified)
                    searchView.Iconified = false;
            };
            // Re-filters on every keystroke by rebuilding the adapter.
            searchView.QueryTextChange += (sender, e) => {
                filterSearchText = searchView.Query;
                RefreshListView();
            };
            searchView.QueryTextSubmit += (sender, e) => {
                filterSearchText = searchView.Query;
                RefreshListView();
                // Submit filters the same way and then takes focus off the search field.
                searchView.ClearFocus();
            };

            if (selectButton.Visibility == ViewStates.Invisible && viewButton.Visibility == ViewStates.Invisible)
            {
                buttonsLayout.Visibility = ViewStates.Gone;
            }
            else
            {
                buttonsLayout.Visibility = ViewStates.Visible;
            }

            return view;
        }

        /// <summary>
        /// Rebuilds the adapter from the already built lists. It keeps only clients whose
        /// upper-cased name or ship-to address contains the upper-cased search text. The grouped
        /// branch applies only in all mode; otherwise the flat list is filtered.
        /// </summary>
        private void RefreshListView()
        {
            if (!string.IsNullOrEmpty(Config.GroupClientsByCat) && whatToDisplay == WhatToDisplay.All)
            {
                if (clientListAdapter != null)
                {
                    clientListAdapter.Dispose();
                }

                // There is nothing to show before RefreshList has built the groups.
                if (source1 == null)
                    return;

                var tmp = new List<ClientGroup>();

                foreach (var item in source1)
                {
                    // Groups with no matching client are dropped, and the copies keep each group's
                    // Open state.
                    var tmpItems = item.Clients.Where(x => x.ClientName.ToUpperInvariant().Contains(filterSearchText.ToUpperInvariant()) ||
                                                            x.ShipToAddress.ToUpper().Contains(filterSearchText.ToUpperInvariant())).ToList();

                    var clientGroup = new ClientGroup();

                    if (tmpItems.Count > 0)
                    {
                        clientGroup.Id = item.Id;
                        clientGroup.Name = item.Name;
                        clientGroup.Open = item.Open;
                        clientGroup.Clients = tmpItems;
                        tmp.Add(clientGroup);
                    }


                }

                // With a search term, every matching group is forced open so the hits are visible.
                // The same name-or-address test is applied to each group's clients again.
                if (!string.IsNullOrEmpty(filterSearchText))
                {
                    var final = new List<ClientGroup>();

                    foreach (var item in tmp)
                    {
                        ClientGroup c = new ClientGroup();
                        c.Id = item.Id;
                        c.Name = item.Name;
                        c.Open = true;
                        c.Clients = item.Clients.Where(x => x.ClientName.ToUpperInvariant().Contains(filterSearchText.ToUpperInvariant()) ||
                                                            x.ShipToAddress.ToUpper().Contains(filterSearchText.ToUpperInvariant())).ToList();

                        if (c != null && c.Clients.Count > 0)
                        {
                            final.Add(c);
                        }
                    }

                    
                    clientListAdapter = new ListAdapter(Activity, final);
                    clientList.Adapter = clientListAdapter;
                }
                else
                {
                    // if there's only one group - open automaticly
                    if (tmp.Count == 1)
                        tmp.FirstOrDefault().Open = true;
                       
                    clientListAdapter = new ListAdapter(Activity, tmp);
                    clientList.Adapter = clientListAdapter;
                }
            }
            else
            {
                if (usedAdapter != null)
                {
                    usedAdapter.Dispose();
                }

                // The search bar is hidden while there are no rows to filter.
                searchLayout.Visibility = source == null || source.Count == 0 ? ViewStates.Gone : ViewStates.Visible;

                if (source == null)
                    return;

                // Positions in this filtered list are what HandledItemClick receives.
                // ShowClientDetailsActivity reads from this adapter's Source, so taps map to the
                // filtered rows.
                usedAdapter = new MyAdapter(Activity, source.Where(x => x.Client.ClientName.ToUpperInvariant().Contains(filterSearchText.ToUpperInvariant()) || x.Client.ShipToAddress.ToUpper().Contains(filterSearchText.ToUpperInvariant())).ToList());
                clientList.Adapter = usedAdapter;
                // Removing before adding keeps exactly one handler attached however often the list
                // is rebuilt.
                clientList.ItemClick -= HandledItemClick;
                clientList.ItemClick += HandledItemClick;
            }
            
        }

        /// <summary>
        /// Lets the user pick the route date. The picker starts at routeDate, or at today when
        /// routeDate holds DateTime.MinValue.
        /// </summary>
        void selectButton_Click(object sender, System.EventArgs e)
        {
            (Activity as ElmetroActivity).RecordGAEvent("Change when to view button");

            DateTime date = routeDate;
            if (date == DateTime.MinValue)
                date = DateTime.Today;

            DatePickerDialogFragment dialog = new DatePickerDialogFragment(Activity, date);
            // The picker passes the chosen DateTime as the sender. RefreshList(false) keeps the
            // current mode while rebuilding route rows for the new date.
            dialog.DateSet += delegate (object sender1, EventArgs e1)
            {
                DateTime da = (DateTime)sender1;
                routeDate = da;

                RefreshList(false);

                RefreshListView();
            };
            dialog.Show(FragmentManager, null);
        }

        /// <summary>
        /// Toggles by reading the button text: "show route" means all mode is active, so a tap
        /// switches to route mode and relabels the button. RefreshList(false) keeps that choice
        /// instead of re-deriving it from the routes.
        /// </summary>
        void ViewButton_Click(object sender, EventArgs e)
        {
            (Activity as ElmetroActivity).RecordGAEvent("Change what to view button");

            if (viewButton.Text == GetString(Resource.String.show_route))
            {
                viewButton.Text = GetString(Resource.String.show_all);
                whatToDisplay = WhatToDisplay.Route;
            }
            else
            {
                viewButton.Text = GetString(Resource.String.show_route);
                whatToDisplay = WhatToDisplay.All;
            }

            RefreshList(false);
            
            RefreshListView();
        }

        void SearchClicked(object sender, System.EventArgs e)
        {
            (Activity as ElmetroActivity).RecordGAEvent("Search button");

            // Search needs downloaded data. This dialog is not stored in curretDialog, so
            // HideCurrentDialog does not close it.
            if (!DataAccess.ReceivedData)
            {
                Activity.DisplayDialog(GetString(Resource.String.info), GetString(Resource.String.press_the_settings_button_to_pick_your_site));
                return;
            }

            ShowSearchDialog();
        }

        /// <summary>
        /// Searches all clients by name or address in a modal dialog and replaces the flat list
        /// with the hits.
        /// </summary>
        void ShowSearchDialog()
        {
            LayoutInflater li = LayoutInflater.From(Activity);
            // Reuses the ChangePriceDialog layout, relabelling its text and limiting its
            // pricebreak field to one line.
            View promptsView = li.Inflate(Resource.Layout.ChangePriceDialog, null);

            AlertDialog.Builder alertDialogBuilder = new AlertDialog.Builder(Activity);

            alertDialogBuilder.SetView(promptsView);

            TextView text = promptsView.FindViewById<TextView>(Resource.Id.text);
            text.Text = GetString(Resource.String.client_name_or_address);

            EditText userInput = promptsView.FindViewById<EditText>(Resource.Id.pricebreak);
            userInput.Text = "";
            userInput.SetLines(1);
            userInput.SetMinLines(1);
            userInput.SetMaxLines(1);

            alertDialogBuilder.SetCancelable(false);
            alertDialogBuilder.SetPositiveButton(GetString(Resource.String.continuestr), delegate (object sender, DialogClickEventArgs e) {
                try
                {
                    // Matches the upper-cased term against name or ship-to address, skipping null
                    // and salesman clients; an empty term matches all of them.
                    var term = userInput.Text.ToUpper();
                    var clients = Client.Clients.Where(x1 => x1 != null && !x1.SalesmanClient && (x1.ClientName.ToUpper().Contains(term) || x1.ShipToAddress.ToUpper().Contains(term))).ToList();

                    if (clients.Count == 0)
                    {
                        Activity.DisplayDialog(GetString(Resource.String.alert), GetString(Resource.String.no_results_found));
                    }
                    else
                    {
                        // Hits switch the fragment to all mode and go straight into source and a
                        // new flat adapter, without the search view's filter.
                        viewButton.Text = GetString(Resource.String.show_all);
                        whatToDisplay = WhatToDisplay.All;
                        source.Clear();
                        foreach (var item in clients)
                        {
                            T t = new T();
                            t.Client = item;
                            t.Icon = Resource.Drawable.vw_icon_client_black;
                            source.Add(t);
                        }

                        if (usedAdapter != null)
                        {
                            usedAdapter.Dispose();
                        }

                        usedAdapter = new MyAdapter(Activity, source);
                        clientList.Adapter = usedAdapter;
                    }
                }
                catch (Exception ex)
                {
                    // Any exception raised while searching is reported to App Center, and the
                    // dialog just closes.
                    Crashes.TrackError(ex);
                }
            });

            alertDialogBuilder.SetNegativeButton(GetString(Resource.String.cancel), delegate (object sender, DialogClickEventArgs e) { });

            AlertDialog alertDialog = alertDialogBuilder.Create();
            alertDialog.Show();
            // Opens the soft keyboard together with the dialog.
            alertDialog.Window.SetSoftInputMode(SoftInput.StateVisible);
        }

        /// <summary>
        /// Records the tapped position so SetViewToPosition can scroll back to it when the fragment
        /// resumes.
        /// </summary>
        void HandledItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            (Activity as ElmetroActivity).RecordGAEvent("customer Selected row");

            clientPos = e.Position;
            ShowClientDetailsActivity(e.Position);
        }


        /// <summary>
        /// position indexes the current adapter's Source, which is the filtered list. Only the
        /// client id is passed to the details activity.
        /// </summary>
        void ShowClientDetailsActivity(int position)
        {
            var client = usedAdapter.Source[position].Client;
            var intent = new Intent(Activity, typeof(ClientDetailsActivity));
            intent.PutExtra("ClientId", client.ClientId);
            StartActivity(intent);
        }

        /// <summary>
        /// Lists the distinct clients of orders that are neither presale nor finished, shows them
        /// with the order icon, and disables search and view. The archived notice appears only when
        /// such clients exist, and it marks the message as shown. This always uses the flat adapter
        /// and hides the search bar.
        /// </summary>
        void RestrictClientListToOpenClients()
        {
            searchButton.Enabled = viewButton.Enabled = false;

            if (usedAdapter != null)
            {
                usedAdapter.Dispose();
            }

            var listSource = new List<T>();
            foreach (var client in Order.Orders.Where(o => !o.AsPresale && !o.Finished).Select(x => x.Client).Distinct())
            {
                T t = new T();
                t.Client = client;
                t.Icon = Resource.Drawable.client_order2;
                listSource.Add(t);
            }

            if (listSource.Count > 0)
            {
                Activity.DisplayDialog(GetString(Resource.String.alert), GetString(Resource.String.your_data_has_been_archived));
                messageDisplayed = true;
            }

            usedAdapter = new MyAdapter(Activity, listSource);
            clientList.Adapter = usedAdapter;

            searchLayout.Visibility = ViewStates.Gone;
        }

        public void HideClients()
        {
            RestrictClientListToOpenClients();
        }

        [Obsolete]
        public override void OnResume()
        {
            base.OnResume();

            RefreshList(!Config.RecalculateStops);
            // Applies with a pending load to accept under delivery and inventory tracking. Coming
            // from end of day opens InventoryMainActivity with acceptLoad = 1. Otherwise the user
            // is told to accept the load, and the list is emptied with search and view disabled.
            if (Config.Delivery && DataAccess.PendingLoadToAccept && Config.TrackInventory)
            {
                if (MainActivity.FromEndOfDay)
                {
                    Intent i = new Intent(Activity, typeof(InventoryMainActivity));
                    i.PutExtra("acceptLoad", 1);
                    StartActivity(i);
                }
                else
                {
                    Activity.DisplayDialog(GetString(Resource.String.info), GetString(Resource.String.tap_accept_load));
                    searchButton.Enabled = viewButton.Enabled = false;

                    if (!string.IsNullOrEmpty(Config.GroupClientsByCat))
                    {
                        if (clientListAdapter != null)
                        {
                            clientListAdapter.Dispose();
                        }

                        clientListAdapter = new ListAdapter(Activity, new List<ClientGroup>());
                        clientList.Adapter = clientListAdapter;
                    }
                    else
                    {
                        if (usedAdapter != null)
                        {
                            usedAdapter.Dispose();
                        }

                        usedAdapter = new MyAdapter(Activity, new List<T>());
                        clientList.Adapter = usedAdapter;
                    }
                }


            }
            else if (DataAccess.MustEndOfDay() && (Activity as ElmetroActivity).IsActivityOnTop())
            {
                // Cuts the list to clients with open orders. The message flag flips on each pass:
                // shown on one resume, then cleared so the next resume shows it again. If
                // RestrictClientListToOpenClients already showed the archived notice, the flag is
                // set, so this message is skipped and the flag is cleared.
                RestrictClientListToOpenClients();
                if (!messageDisplayed)
                {
                    Activity.DisplayDialog(GetString(Resource.String.info), GetString(Resource.String.you_must_end_day));
                    messageDisplayed = true;
                }
                else
                    messageDisplayed = false;
            }
            else if (!DataAccess.CanUseApplication() && (Activity as ElmetroActivity).IsActivityOnTop())
            {
                // Same toggle as the end-of-day branch, for expired use of the application.
                RestrictClientListToOpenClients();
                if (!messageDisplayed)
                {
                    Activity.DisplayDialog(GetString(Resource.String.info), GetString(Resource.String.your_use_of_the_application_has_expired));
                    messageDisplayed = true;
                }
                else
                    messageDisplayed = false;
            }
            else
            {
                searchButton.Enabled = viewButton.Enabled = true;
            }

            // Restores the scroll position to the last tapped row, if there is one.
            SetViewToPosition();
        }

        [Obsolete]
        public override void OnDestroy()
        {
            base.OnDestroy();
            // Handlers are detached and the views disposed and nulled. Clearing initialized makes
            // any later RefreshList return before it touches them.
            clientList.ItemClick -= HandledItemClick;
            searchButton.Click -= SearchClicked;
            viewButton.Click -= ViewButton_Click;
            selectButton.Click -= selectButton_Click;
            if (clientList != null)
                clientList.Dispose();
            if (usedAdapter != null)
                usedAdapter.Dispose();
            searchButton.Dispose();
            viewButton.Dispose();
            selectButton.Dispose();
           
            clientList = null;
            usedAdapter = null;
            searchButton = null;
            viewButton = null;
            selectButton = null;
            initialized = false;
            GC.Collect();
        }

        /// <summary>
        /// Always reattaches the flat usedAdapter before scrolling. clientPos is then cleared, so
        /// this runs once per tap.
        /// </summary>
        public void SetViewToPosition()
        {
            if (clientPos != -1)
            {
                clientList.Adapter = usedAdapter;
                clientList.SetSelection(clientPos);
                usedAdapter.NotifyDataSetChanged();
                clientPos = -1;
            }
        }

        /// <summary>
        /// Cancels only the dialog that RefreshList stored, then forgets it.
        /// </summary>
        public void HideCurrentDialog()
        {
            if (curretDialog != null)
                curretDialog.Cancel();

            curretDialog = null;
        }

		/// <summary>
		/// Flat row adapter. Rows with the black icon are plain clients, shown with the second
		/// layout and no icon or stop. All other rows are route rows with an icon and a stop number
		/// padded to a common width.
		/// </summary>
		private class MyAdapter : BaseAdapter
        {
            Activity activity;

            public List<T> Source { get; set; }
            int maxStopLength = -1;

            public MyAdapter(Activity context, List<T> list)
            {
                this.activity = context;
                Source = list;
                // The width is the longest stop number among route rows and stays -1 if there are
                // none. Example: stops 3 and 12 give 2.
                foreach (var item in list)
                {
                    if (item.Icon != Resource.Drawable.vw_icon_client_black)
                    {
                        if (item.Stop.ToString().Length > maxStopLength) 
                        {
                            maxStopLength = item.Stop.ToString().Length;
                        }
                    }
                }
            }

            public override int Count
            {
                get { return Source.Count; }
            }

            /// <summary>
            /// Returns null; the fragment reads rows through Source instead.
            /// </summary>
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
                var ret = Source[position];


                var view2Use = Resource.Layout.ClientListSubItem;
                var clientId = Resource.Id.TextViewClient;
                if (ret.Icon == Resource.Drawable.vw_icon_client_black)
                {
                    view2Use = Resource.Layout.ClientListSubItem2;
                    clientId = Resource.Id.TextViewClient2;
                }

                var view = convertView ?? activity.LayoutInflater.Inflate(view2Use, parent, false);

                var name = ret.Name;
                // A client whose extra properties hold VENDOR = YES, compared case-insensitively,
                // gets " - Vendor" appended to its name.
                if (ret.Client.ExtraProperties != null && ret.Client.ExtraProperties.FirstOrDefault(x => x.Item1.ToUpperInvariant() == "VENDOR") != null
                    && ret.Client.ExtraProperties.FirstOrDefault(x => x.Item1.ToUpperInvariant() == "VENDOR").Item2.ToUpperInvariant() == "YES")
                    name += " - Vendor";

                view.FindViewById<TextView>(clientId).Text = name;

                var routeStopField = view.FindViewById<TextView>(Resource.Id.routestop);

                if (ret.Icon != Resource.Drawable.vw_icon_client_black)
                {
                    var icon = view.FindViewById<ImageView>(Resource.Id.icon);
                    icon.SetImageResource(ret.Icon);
                    icon.Visibility = ViewStates.Visible;

                    routeStopField.Visibility = ViewStates.Visible;
                    routeStopField.Text = ret.Stop.ToString();

                    // Example: with maxStopLength 2, stop 3 becomes " 3", so the numbers line up.
                    if (maxStopLength != -1 && routeStopField.Text.Length < maxStopLength)
                    {
                        string s = routeStopField.Text;
                        routeStopField.Text = s.PadLeft(maxStopLength, ' ');
                    }
                }
                else
                {
                    routeStopField.Visibility = ViewStates.Gone;
                }

                var addr = view.FindViewById<TextView>(Resource.Id.TextViewAddrClient);
                if (Config.ShowAddrInClientList)
                {
                    addr.Visibility = ViewStates.Visible;
                    // Pipe characters in the stored address are shown as spaces.
                    addr.Text = ret.Client.ShipToAddress.Replace("|", " ");
                }
                else
                {
                    addr.Visibility = ViewStates.Gone;
                }

                return view;
            }
        }

		/// <summary>
		/// Row model for the flat list. Name reads the client's name, or an empty string without a
		/// client, and ignores assignment. Icon is both the drawable and a marker: the black icon
		/// means a non-route row.
		/// </summary>
		private class T
        {
            public Client Client { get; set; }

            public string Name
            {
                get
                {
                    if (Client != null)
                        return Client.ClientName;
                    return string.Empty;
                }
                set { }
            }

            public int Icon { get; set; }

            public int Stop { get; set;}
        }

		/// <summary>
		/// Derives from Java.Lang.Object so that ListAdapter.GetItem can return it to Android.
		/// </summary>
		private class ClientGroup : Java.Lang.Object
		{
			public string Id { get; set; }
			public string Name { get; set; }
			public List<Client> Clients { get; set; }
			public bool Open { get; set; }
		}

		/// <summary>
		/// One row per category. Each row holds a non-scrolling sublist of its clients, which
		/// Layout_Click expands or collapses with a height animation.
		/// </summary>
		private class ListAdapter : BaseAdapter
        {
            protected Activity activity;

            public List<ClientGroup> Source { get; set; }

            public ListAdapter(Activity context, List<ClientGroup> source)
            {
                this.activity = context;
                Source = source;
            }

            public override int Count
            {
                get { return Source.Count; }
            }

            public override Java.Lang.Object GetItem(int position)
            {
                return Source[position];
            }

            public override long GetItemId(int position)
            {
                return position;
            }

            public override View GetView(int position, View convertView, ViewGroup parent)
            {
                var ret = Source[position];

                var view2Use = Resource.Layout.ClientList_GroupItem;

                var view = convertView ?? activity.LayoutInflater.Inflate(view2Use, parent, false);

                var mainLayout = view.FindViewById<LinearLayout>(Resource.Id.mainlayout);

                var line = view.FindViewById<TextView>(Resource.Id.line);
                line.Text = ret.Name.ToString();

                var icon = view.FindViewById<ImageView>(Resource.Id.icon);
                // The arrow is shown only for groups that have clients: down when collapsed, up
                // when open.
                icon.Visibility = ret.Clients.Count > 0 ? ViewStates.Visible : ViewStates.Gone;

                var list = view.FindViewById<NonScrollListView>(Resource.Id.clientlist);
                list.Visibility = ret.Clients.Count > 0 && ret.Open ? ViewStates.Visible : ViewStates.Gone;
                list.Adapter = new SublistAdapter(activity, ret.Clients);

                // The tag carries the group and its views, so Layout_Click acts on whichever group
                // the recycled row currently shows.
                mainLayout.Tag = new T {Item = ret, Image = icon, List = list};

                if (list.Visibility == ViewStates.Gone)
                {
                    icon.SetImageResource(Resource.Drawable.nav_down);
                }
                else
                {
                    icon.SetImageResource(Resource.Drawable.nav_up);
                }

                // The click handler is attached once per newly inflated row. Recycled rows keep
                // theirs and pick up the new tag set above.
                if (convertView == null)
                {
                    mainLayout.Click -= Layout_Click;
                    mainLayout.Click += Layout_Click;
                }


                return view;
            }

			/// <summary>
			/// Inside ListAdapter this T hides the fragment's row model of the same name. It
			/// derives from Java.Lang.Object so it can be stored as a view Tag.
			/// </summary>
			private class T : Java.Lang.Object
			{
				public ClientGroup Item { get; set; }
				public ImageView Image { get; set; }
				public NonScrollListView List { get; set; }
			}

			/// <summary>
			/// Groups without clients do not toggle. Expanding measures the list with unspecified
			/// specs to find its full height, then animates from 0 up to it. Collapsing animates
			/// from the last measured height to 0 and hides the list when the animation ends. Only
			/// the views change; the group's Open flag is not written.
			/// </summary>
			void Layout_Click(object sender, EventArgs e)
            {
                var senderLayout = sender as LinearLayout;
                var tag = (senderLayout.Tag as T);


                if (tag.Item.Clients.Count == 0)
                    return;

                if (tag.List.Visibility.Equals(ViewStates.Gone))
                {
                    tag.List.Visibility = ViewStates.Visible;
                    tag.Image.SetImageResource(Resource.Drawable.nav_up);

                    int widthSpec = View.MeasureSpec.MakeMeasureSpec(0, MeasureSpecMode.Unspecified);
                    int heightSpec = View.MeasureSpec.MakeMeasureSpec(0, MeasureSpecMode.Unspecified);
                    tag.List.Measure(widthSpec, heightSpec);

                    var a = SlideAnimator(0, tag.List.MeasuredHeight, tag.List);
                    a.Start();
                }
                else
                {
                    int finalHeight = tag.List.MeasuredHeight;
                    tag.Image.SetImageResource(Resource.Drawable.nav_down);
                    var a = SlideAnimator(finalHeight, 0, tag.List);
                    a.Start();
                    a.AnimationEnd += delegate (object IntentSender, EventArgs arg)
                    {
                        tag.List.Visibility = ViewStates.Gone;
                    };
                }
            }

            /// <summary>
            /// Returns an unstarted animator that writes each interpolated value into the list's
            /// layout height; the caller starts it.
            /// </summary>
            private ValueAnimator SlideAnimator(int start, int end, NonScrollListView list)
            {
                var animator = ValueAnimator.OfInt(start, end);
                animator.Update += delegate (object sender, ValueAnimator.AnimatorUpdateEventArgs e)
                {
                    int value = (int)animator.AnimatedValue;
                    ViewGroup.LayoutParams layoutParams = list.LayoutParameters;
                    layoutParams.Height = value;
                    list.LayoutParameters = layoutParams;
                };
                return animator;
            }
        }

		/// <summary>
		/// Rows for the clients inside one group, always with the plain client layout and no stop
		/// number; tapping a row opens that client's details.
		/// </summary>
		private class SublistAdapter : BaseAdapter
        {
			protected Activity activity;
			public List<Client> Source { get; set; }
			public SublistAdapter(Activity context, List<Client> source)
			{
				this.activity = context;
				Source = source;
			}
			public override int Count
			{
				get { return Source.Count; }
			}
			public override Java.Lang.Object GetItem(int position)
			{
				return Source[position].ToJavaObject();
			}
			public override long GetItemId(int position)
			{
				return position;
			}
			public override View GetView(int position, View convertView, ViewGroup parent)
			{
				var ret = Source[position];


				var view2Use = Resource.Layout.ClientListSubItem;
				var clientId = Resource.Id.TextViewClient;
                // These second assignments win, so the route-row layout is never used here.
                view2Use = Resource.Layout.ClientListSubItem2;
                clientId = Resource.Id.TextViewClient2;

				var view = convertView ?? activity.LayoutInflater.Inflate(view2Use, parent, false);

				var name = ret.ClientName;
				if (ret.ExtraProperties != null && ret.ExtraProperties.FirstOrDefault(x => x.Item1.ToUpperInvariant() == "VENDOR") != null
					&& ret.ExtraProperties.FirstOrDefault(x => x.Item1.ToUpperInvariant() == "VENDOR").Item2.ToUpperInvariant() == "YES")
					name += " - Vendor";

				view.FindViewById<TextView>(clientId).Text = name;

				var routeStopField = view.FindViewById<TextView>(Resource.Id.routestop);
				routeStopField.Visibility = ViewStates.Gone;

				var addr = view.FindViewById<TextView>(Resource.Id.TextViewAddrClient);
				if (Config.ShowAddrInClientList)
				{
					addr.Visibility = ViewStates.Visible;
					addr.Text = ret.ShipToAddress.Replace("|", " ");
				}
				else
				{
					addr.Visibility = ViewStates.Gone;
				}

                // The client is stored on the view through ToJavaObject so that View_Click1 can
                // read it back with ToNetObject<Client>.
                view.Tag = ret.ToJavaObject();

                // Removing before adding keeps a single handler on recycled views.
                view.Click -= View_Click1;
                view.Click += View_Click1;

                return view;
			}

            /// <summary>
            /// Opens ClientDetailsActivity for the client carried in the tapped row's tag.
            /// </summary>
            void View_Click1(object sender, EventArgs e)
            {
                var parent = sender as View;
                var client = (parent.Tag).ToNetObject<Client>();

                var intent = new Intent(activity, typeof(ClientDetailsActivity));
                intent.PutExtra("ClientId", client.ClientId);
                activity.StartActivity(intent);
            }

        }
    }
}
