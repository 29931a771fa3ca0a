/*
 * Loads, edits and sends a route for one truck driver or one salesman on one date. OnCreate
 * restores a working copy of the route from an XML file in the data folder, and the static
 * currentRoute and fileName are shared with the nested RouteAdapter, so most edits write that file
 * again before moving on. Refresh fetches a route from the server on a pool thread. Save asks the
 * server about orders changed by others, then sends the working file plus a zip of any routes the
 * adapter wrote into the edited-routes folder, and empties that folder. Cancel, Back and a
 * successful save delete the working file and leave through GoBack.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.Net;
using Android.OS;
using Android.Views;
using Android.Widget;
using Java.Lang;
using DrameTia;
using Xamarin.Essentials;

namespace CalbeRix
{
    /// <summary>
    /// SingleTop reuses the running instance when this screen is already on top instead of stacking
    /// a second copy, and the custom action lets it be started by an implicit intent.
    /// </summary>
    [Activity(Label = "@string/routeManagement", MainLauncher = false, LaunchMode = LaunchMode.SingleTop)]
    [IntentFilter(new[] { "elmetro.routeManagement" }, Categories = new[] { "android.intent.category.DEFAULT" })]
    public class ManageRouteActivity : ElmetroActivity
    {
        // The driver button shows a truck name when a truck is found for the selected driver, and
        // the driver's name otherwise.
        Button driverButton;
        Button viewMap;
        Button salesmanButton;
        Button dateButton;
        Button refreshButton;
        Button addPosButton;
        Button addOrderButton;
        Button addQuotesButton;
        DraggableListView listview;
        Button saveButton;
        Button cancelButton;
        // The route being edited, read and written by both the activity and RouteAdapter. It is
        // null until it is restored from the file or fetched by Refresh, and RefreshButtons
        // enables the add buttons only when it is set.
        public static DrameTia.DriverRoute currentRoute;
        // Path of the working XML copy. It is set in OnCreate, so SaveRoute and every adapter save
        // depend on OnCreate having run first.
        static string fileName;
        // Starts as today and is replaced by the restored route's date. It is only sent to the
        // server when Refresh is pressed.
        DateTime selectedDate = DateTime.Today;
        // selectedDriver and selectedSalesman are kept mutually exclusive: truckSelected clears
        // the salesman and salesmanSelected clears the driver. RefreshButton_Click uses the
        // salesman when set, and the driver otherwise.
        DrameTia.Salesman selectedDriver;
        DrameTia.Salesman selectedSalesman;
        DrameTia.Truck selectedTruck;
        // Salesmen assigned as the driver of some truck. The list decides which slot a restored
        // route's driver goes into, and it is removed from the salesman picker.
        List<DrameTia.Salesman> salesmanWithTruck = new List<DrameTia.Salesman>();
        Location currentLocation;

        protected override async void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // This must run before the button texts are set below, because it is what finds the
            // button views.
            InitializeActivity();

            DataAccessEx.GetAllActiveClients();

            // For each truck, the salesman whose Id equals the truck's DriverId is added. Trucks
            // with no matching salesman are skipped, and the Contains check keeps one entry for a
            // driver who has several trucks.
            foreach (var truck in Truck.Trucks)
            {
                Salesman salesman = Salesman.List.FirstOrDefault(x => x.Id == truck.DriverId);

                if (salesman != null && !salesmanWithTruck.Contains(salesman))
                {
                    salesmanWithTruck.Add(salesman);
                }
            }

            // The same path is deleted on cancel and after a successful save, so a file found here
            // holds edits that were neither sent nor discarded.
            fileName = System.IO.Path.Combine(Config.DataPath, "manageRoute.xml");
            currentRoute = DrameTia.DriverRoute.Load(fileName);

            // When nothing is restored, both slots stay null and RefreshButtons leaves every add
            // button disabled.
            if (currentRoute != null)
            {
                // A restored driver who owns a truck goes into the driver slot, and anyone else
                // goes into the salesman slot, so exactly one slot is filled.
                if (salesmanWithTruck.Contains(currentRoute.Driver))
                {
                    selectedDriver = currentRoute.Driver;
                }
                else
                {
                    selectedSalesman = currentRoute.Driver;
                }

                selectedDate = currentRoute.Date;
            }
            salesmanButton.Text = selectedSalesman != null ? selectedSalesman.Name : "";

            driverButton.Text = selectedDriver != null ? selectedDriver.Name : "";
            dateButton.Text = selectedDate.ToShortDateString();

            // The first truck whose DriverId matches supplies the name shown. If no truck matches,
            // the driver's name set just above stays.
            if (selectedDriver != null)
            {
                selectedTruck = Truck.Trucks.FirstOrDefault(x => x.DriverId == selectedDriver.Id);

                if (selectedTruck != null)
                {
                    driverButton.Text = selectedTruck.Name;
                }
            }

            RefreshButtons();
        }

        // Writes currentRoute to the working file. It needs a non-null route and the fileName that
        // OnCreate set.
        public static void SaveRoute()
        {
            currentRoute.Save(fileName);
        }

        // Inflates the layout and attaches each click handler. OnCreate is the only caller, so
        // each button gets one handler.
        void InitializeActivity()
        {
            SetContentView(Resource.Layout.manageroute);

            driverButton = FindViewById<Button>(Resource.Id.driver_btn);
            dateButton = FindViewById<Button>(Resource.Id.date_btn);
            refreshButton = FindViewById<Button>(Resource.Id.refresh_btn);
            addPosButton = FindViewById<Button>(Resource.Id.addPOS_btn);
            addOrderButton = FindViewById<Button>(Resource.Id.addOrderButton);
            listview = FindViewById<DraggableListView>(Resource.Id.listview);
            saveButton = FindViewById<Button>(Resource.Id.save_btn);
            cancelButton = FindViewById<Button>(Resource.Id.cancel_btn);
            salesmanButton = FindViewById<Button>(Resource.Id.salesman_btn);
            addQuotesButton = FindViewById<Button>(Resource.Id.addQuote_btn);
            viewMap = FindViewById<Button>(Resource.Id.viewMap);

            addQuotesButton.Click += AddQuotesButton_Click;
            viewMap.Click += ViewMap_Click;
            driverButton.Click += DriverButton_Click;
            dateButton.Click += DateButton_Click;
            salesmanButton.Click += SalesmanButton_Click;
            refreshButton.Click += RefreshButton_Click;
            cancelButton.Click += CancelButton_Click;
            addPosButton.Click += AddPosButton_Click;
            addOrderButton.Click += AddOrderButton_Click;
            saveButton.Click += SaveButton_Click;
        }

        // Gathers the clients of the non-deleted stops in stop order, looks up a location for
        // each, then opens directions that start at the device's current position.
        private async void ViewMap_Click(object sender, EventArgs e)
        {
            try
            {
                var clientLocations = new Dictionary<string, Location>();

                List<Client> clients = new List<Client>();

                // Sorting by Stop makes the map waypoints follow the route order.
                foreach (var det in currentRoute.Details.Where(x => !x.Deleted).OrderBy(x => x.Stop))
                {
                    Client c = null;
                    // A stop with ClientId 0 and an Order is an order stop, so its client comes
                    // from the order. Every other stop is looked up by its own ClientId, and stops
                    // whose client is not found are dropped.
                    if (det.ClientId == 0 && det.Order != null)
                    {
                        c = Client.AllClients.FirstOrDefault(x => x.ClientId == det.Order.ClientId);
                        if (c != null)
                        {
                            clients.Add(c);
                        }
                    }
                    else
                    {
                        c = Client.AllClients.FirstOrDefault(x => x.ClientId == det.ClientId);
                        if (c != null)
                        {
                            clients.Add(c);
                        }
                    }
                }

                // Locations are awaited one at a time. Clients without a location are skipped. The
                // dictionary is keyed by client name, so a client that appears at two stops, or
                // two clients with the same name, give only the first waypoint.
                foreach (var c in clients)
                {
                    Location locCient = await LocationProvider.GetClientLocation(c);

                    if (locCient != null && !clientLocations.ContainsKey(c.ClientName))
                    {
                        clientLocations.Add(c.ClientName, locCient);
                    }
                }

                var current = await LocationProvider.GetCurrentLocation();

                OpenMaps(clientLocations, current);
            }
            catch (System.Exception ex)
            {
                this.DisplayDialog("Error", "Could not display addresses.");
                Logger.CreateLog(ex.ToString());
            }
        }

        // Builds a directions path of "latitude,longitude/" segments and opens it with ActionView,
        // so whichever app handles the link shows the route. For example, a current position and
        // two stops give three segments, with the current position first.
        public void OpenMaps(Dictionary<string, Location> Stops, Location currentLocation)
        {
            try
            {
                string urlString = "https://www.google.co.in/maps/dir/";

                urlString += $"{currentLocation.Latitude.ToString()},{currentLocation.Longitude.ToString()}/"; // url always from current location

                foreach (var loc in Stops.Values)
                {
                    urlString += $"{loc.Latitude.ToString()},{loc.Longitude.ToString()}/";
                }

                Intent intent = new Intent(Intent.ActionView, Android.Net.Uri.Parse(urlString));
                this.StartActivity(intent);
            }
            catch (System.Exception ex)
            {
                this.DisplayDialog("Error", "Could not display addresses.");
                Logger.CreateLog(ex.ToString());
            }


        }

        // Saves the working copy before leaving so the edits are on disk while the next screen is
        // open. The isQuote extra is what separates this from AddOrderButton_Click, which opens
        // the same activity.
        void AddQuotesButton_Click(object sender, EventArgs e)
        {
            currentRoute.Save(fileName);
                
            var nextActivity = new Intent(this, typeof(AddOrdersToRouteActivity));
            nextActivity.PutExtra("isQuote", true);
            StartActivity(nextActivity);
        }

        void SalesmanButton_Click(object sender, EventArgs e)
        {
            SelectSalesman();
        }

        // A locked route is refused outright. Otherwise the working file is written before the
        // confirmation, so it holds the current edits even if the user answers No. Yes runs
        // ContinueSaving with the changed-order check on.
        void SaveButton_Click(object sender, EventArgs e)
        {
            if(currentRoute != null && currentRoute.Locked)
            {
                this.DisplayDialog(GetString(Resource.String.warning), "This route is locked. The salesman/driver assigned to it already downloaded the stops.");
                return;
            }
            else if (currentRoute != null)
                currentRoute.Save(fileName);
            else 
            {
                this.DisplayDialog(GetString(Resource.String.warning), "No route selected. Please select a valid route.");
                return;
            }

            this.DisplayDialog(GetString(Resource.String.warning), "Are you sure you want to continue saving the changes?", false, GetString(Resource.String.yes), GetString(Resource.String.no), (object1, e1) =>
            {
                ContinueSaving(true);
            }, (s1, e1) => { return; });
        }

        // Runs on a pool thread. With check set, it first asks the server whether any new order
        // stops changed, and stops to ask the user when they did. After that it sends the working
        // route and a zip of the edited-routes folder. The result dialogs and the progress dialog
        // are always handled through RunOnUiThread.
        void ContinueSaving(bool check)
        {
            var progressDialog = ProgressDialog.Show(this, GetString(Resource.String.pleasewait), "Sending Route", true);
            string responseMessage = null;

            // The exit flag tells the finally block that the changed-order prompt has already
            // hidden the progress dialog and taken over, so no success or error dialog appears.
            bool exit = false;
            DirectoryInfo dir = new DirectoryInfo(Config.EdittedRoutes);

            System.Threading.ThreadPool.QueueUserWorkItem(o =>
            {
                try 
                {
                    if (check)
                    {
                        var ordersToSend = new List<DriverRouteOrder>();

                        // Only non-deleted stops that have an order and RouteId 0 are checked.
                        // RouteId 0 is also the value the adapter's Save gives to stops it moves
                        // to another route.
                        foreach (var detail in currentRoute.Details)
                        {
                            if (!detail.Deleted && detail.RouteId == 0 && detail.Order != null)
                                ordersToSend.Add(detail.Order);
                        }

                        // Each file in this folder is a route that RouteAdapter.Save wrote under a
                        // Guid name, so orders moved to other routes are checked too.
                        foreach (FileInfo file in dir.GetFiles())
                        {
                            DriverRoute route = DriverRoute.Load(file.FullName);

                            foreach (var detail in route.Details)
                            {
                                if (!detail.Deleted && detail.RouteId == 0 && detail.Order != null)
                                    ordersToSend.Add(detail.Order);
                            }
                        }

                        var changeIds = DataAccess.CheckOrderChangesBeforeSaveRoute(ordersToSend);
                        if (!string.IsNullOrEmpty(changeIds))
                        {
                            string message = "";
                            // An answer such as "12,40" is split into ids and matched against each
                            // order's Id as text. The order number is shown when present, and
                            // "Id=40" otherwise. If no id matches, the message stays empty and
                            // saving goes on without asking.
                            var changedList = changeIds.Split(',').ToList();
                            foreach (var item in changedList)
                            {
                                var order = ordersToSend.FirstOrDefault(x => x.Id.ToString() == item);
                                if (order != null)
                                {
                                    if (!string.IsNullOrEmpty(order.OrderNumber))
                                        message += order.OrderNumber + " ";
                                    else
                                        message += "Id=" + order.Id.ToString() + " ";
                                }
                            }
                            
                                
                            if(!string.IsNullOrEmpty(message))
                            {
                                // Singular or plural wording is chosen from the count of ids the
                                // server returned, not from the count of orders that matched.
                                if (changedList.Count == 1)
                                    message = "The transaction: " + message + "was changed by other user. Do you want to continue saving the route?";
                                else
                                    message = "The transactions: " + message + "were changed by other user. Do you want to continue saving the route?";

                                // Yes calls ContinueSaving(false), which opens its own progress
                                // dialog and skips this check.
                                RunOnUiThread(() =>
                                {
                                    progressDialog.Hide();
                                    this.DisplayDialog(GetString(Resource.String.warning), message, false, GetString(Resource.String.yes), GetString(Resource.String.no), (object1, e1) =>
                                    {
                                        ContinueSaving(false);
                                    }, (s1, e1) => { return; });

                                });

                                // Returning from inside try still runs finally. The flag set here
                                // makes finally do nothing there.
                                exit = true;
                                return;
                            }
                        }
                    }

                    // The working route is sent whether or not any other routes are waiting.
                    DataAccess.SaveRoute(fileName);

                    string tempFilePath = System.IO.Path.GetTempFileName() + ".zip";
                    // The zip is built only when the folder holds files. With the base directory
                    // included, the files sit under the folder's own name inside the archive.
                    int fileCount = dir.GetFiles().Count();
                    if (fileCount > 0)
                    {
                        System.IO.Compression.ZipFile.CreateFromDirectory(Config.EdittedRoutes, tempFilePath, System.IO.Compression.CompressionLevel.Optimal, true);

                        DataAccess.SaveMultipleRoutes(tempFilePath);
                        // Deleting and recreating the folder empties it once the upload returns,
                        // so the next save does not send the same routes again. If anything fails
                        // earlier, the folder is left as it was.
                        Directory.Delete(Config.EdittedRoutes, true);
                        Directory.CreateDirectory(Config.EdittedRoutes);
                    }
                }
                catch (System.Exception ex)
                {
                    // A failure anywhere in the check, the sends or the zip is logged and turned
                    // into the generic server-error text shown below.
                    Logger.CreateLog(ex);
                    responseMessage = GetString(Resource.String.servererror);
                }
                finally
                {
                    if (!exit)
                    {
                        // On success, pressing OK on the thank-you dialog removes the working file
                        // and leaves the screen.
                        RunOnUiThread(() =>
                        {
                            if (!string.IsNullOrEmpty(responseMessage))
                            {
                                this.DisplayDialog(GetString(Resource.String.error), responseMessage);
                                return;
                            }

                            this.DisplayDialog(GetString(Resource.String.thankyou), "Route updated successfully", (object1, e1) =>
                            {
                                if (System.IO.File.Exists(fileName))
                                    System.IO.File.Delete(fileName);

                                GoBack();

                                return;
                            });
                        });

                        //this is in order, dont change
                        RunOnUiThread(() => { progressDialog.Hide(); });
                    }
                }
            });
        }

        // Saves before opening the point-of-sale screen. RefreshButtons enables this only for an
        // unlocked route that is already loaded.
        void AddPosButton_Click(object sender, EventArgs e)
        {
            currentRoute.Save(fileName);

            StartActivity(new Intent(this, typeof (AddPOSToRouteActivity)));
        }

        void AddOrderButton_Click(object sender, EventArgs e)
        {
            // Saves before opening the order screen.
            currentRoute.Save(fileName);

            // The driver id is passed only when a driver is selected. An Id of 0 sends no extra at
            // all.
            var selectedDriverId = selectedDriver != null ? selectedDriver.Id : 0;

            var nextActivity = new Intent(this, typeof(AddOrdersToRouteActivity));
            if (selectedDriverId > 0)
                nextActivity.PutExtra("selectedSalesmanId", selectedDriverId);
            StartActivity(nextActivity);
        }

        // Yes deletes the working file, so the next OnCreate restores nothing, and then leaves. No
        // keeps the edits in memory and on disk.
        void CancelButton_Click(object sender, EventArgs e)
        {
            this.DisplayDialog(GetString(Resource.String.warning), "Are you sure you want to exit without saving the changes?", false, GetString(Resource.String.yes), GetString(Resource.String.no), (object1, e1) =>
            {
                if (System.IO.File.Exists(fileName))
                    System.IO.File.Delete(fileName);

                GoBack();
            }, (s1, e1) => { return; });
        }

     
        // Back goes through the same confirmation as Cancel. Returning true consumes the key, so
        // the screen is not closed before the user answers.
        public override bool OnKeyDown(Keycode keyCode, KeyEvent e)
        {
            if(keyCode == Keycode.Back)
            {
                CancelButton_Click(null, null);
                return true;
            }

            return base.OnKeyDown(keyCode, e);
        }

        // Removes the ActivityState entry that OnStart registered for this type, then closes the
        // screen with OnBackPressed.
        void GoBack()
        {
            ActivityState actState = ActivityState.GetState(this.GetType().FullName);
            if (actState != null)
                ActivityState.RemoveState(actState);
            OnBackPressed();
        }

        // Refresh needs a driver or a salesman, because RefreshButton_Click reads the Id of one of
        // them. Orders and quotes also need a driver. Point-of-sale stops need only a loaded
        // route. A locked route turns off all three add buttons, whatever else is set.
        void RefreshButtons()
        {
            addPosButton.Enabled = currentRoute != null;
            addOrderButton.Enabled = currentRoute != null && selectedDriver != null;
            addQuotesButton.Enabled = currentRoute != null && selectedDriver != null;
            refreshButton.Enabled = selectedDriver != null || selectedSalesman != null;

            if(currentRoute != null && currentRoute.Locked)
            {
                addPosButton.Enabled = false;
                addQuotesButton.Enabled = false;
                addOrderButton.Enabled = false;
            }
           
        }


        // A new adapter is built each time from the non-deleted details sorted by Stop. The list
        // is a new List, so dragging reorders only the adapter's copy, but the detail objects are
        // shared, so the Stop values changed in the adapter also change currentRoute.
        void RefreshAdapter()
        {
            var list = currentRoute == null ? new List<DriverRouteDetails>() : currentRoute.Details.Where(x => !x.Deleted).ToList();

            listview.Adapter = new RouteAdapter(this, list.OrderBy(x => x.Stop).ToList()); 
        }

        // Choosing a truck clears the salesman, and the driver becomes the salesman whose Id is
        // the truck's DriverId, or null if there is none. The route is not fetched again; that
        // waits for Refresh.
        private void truckSelected(DrameTia.Truck truck)
        {
            salesmanButton.Text = "";
            selectedSalesman = null;
            selectedTruck = truck;

            DrameTia.Salesman salesman = DrameTia.Salesman.List.FirstOrDefault(x => x.Id == truck.DriverId);
            selectedDriver = salesman;
            driverButton.Text = truck.Name;

            RefreshButtons();
            RefreshAdapter();
        }

        // Offers salesmen with the Presale or DSD role bit, because the bitwise AND with the
        // combined mask is non-zero when either bit is set. Names containing "sf :" in any letter
        // case are left out, as are truck drivers. The list is sorted by name.
        private void SelectSalesman()
        {
            var selectedRole = SalesmanRole.Presale | SalesmanRole.DSD;

            var salesmen = Salesman.List.Where(x => ((int)x.Roles & (int)selectedRole) > 0 && !x.Name.ToLowerInvariant().Contains("sf :")).OrderBy(x => x.Name).ToList();

            //Remove salesman with trucks
            foreach(var item in salesmanWithTruck)
            {
                if(salesmen.Contains(item))
                {
                    salesmen.Remove(item);
                }
            }

            AlertDialog.Builder builder = new AlertDialog.Builder(this);
            builder.SetTitle("Select Salesman:");
            // which starts at the index of the current salesman, or at -1 for no preselection, and
            // the item callback updates it.
            int which = -1;
            int salesmanId = (selectedSalesman != null) ? selectedSalesman.Id : 0;
            Salesman sel = salesmen.FirstOrDefault(x => x.Id == salesmanId);
            if (sel != null)
                which = salesmen.IndexOf(sel);
            builder.SetSingleChoiceItems(salesmen.Select(x => x.Name).ToArray(), which, (sender, e) =>
            {
                which = e.Which;
            });
            builder.SetCancelable(false);
            builder.SetPositiveButton(GetString(Resource.String.ok), delegate { });
            builder.SetNegativeButton(GetString(Resource.String.cancel), delegate { });

            AlertDialog responseDialog = builder.Create();

            // The buttons are given empty handlers when built and are rewired only after Show,
            // since GetButton returns them only once the dialog is shown. Clicks now go to the
            // handlers attached below, which dismiss the dialog themselves, so OK with nothing
            // chosen leaves the dialog open.
            responseDialog.Show();
            //new driver manamgement, protect client
            Button b = responseDialog.GetButton((int)DialogButtonType.Positive);
            Button c = responseDialog.GetButton((int)DialogButtonType.Negative);
            b.Click += (sender, args) =>
            {
                if (which > -1)
                {
                    salesmanSelected(salesmen[which]);
                    responseDialog.Dismiss();
                }
            };
            c.Click += (sender, args) =>
            {
                responseDialog.Dismiss();
            };
        }

        // The mirror of truckSelected: it clears the driver and truck, stores the salesman, and
        // rebuilds the buttons and the list from the route already loaded.
        private void salesmanSelected(DrameTia.Salesman salesman)
        {
            selectedTruck = null;
            selectedDriver = null;
            driverButton.Text = "";

            selectedSalesman = salesman;
            salesmanButton.Text = selectedSalesman.Name;

            RefreshButtons();
            RefreshAdapter();
        }

        // A MinValue date falls back to today for the picker. The fragment passes the chosen date
        // as the sender. Only the field and the button text change; the route is fetched again
        // only by Refresh.
        void DateButton_Click(object sender, EventArgs e)
        {
            DateTime selected = selectedDate == DateTime.MinValue ? DateTime.Today : selectedDate;
            var fragment = new DatePickerDialogFragment(this, selected);
            fragment.DateSet += new EventHandler((sender1, e1) =>
            {
                DateTime date = (DateTime)sender1;
                selectedDate = date;
                dateButton.Text = selectedDate.ToShortDateString();
            });
            fragment.Show(FragmentManager, null);
        }

        // Only trucks with a positive DriverId are offered. Nothing is preselected, and OK with no
        // choice, or with an index past the list, does nothing. Here the dialog closes on any
        // button, because the handlers are set through the builder.
        void DriverButton_Click(object sender, EventArgs e)
        {
            var trucks = Truck.Trucks.Where(x => x.DriverId != null && x.DriverId > 0).ToList();
            AlertDialog.Builder builder = new AlertDialog.Builder(this);
            builder.SetTitle("Select Driver");
            int which = -1;
            builder.SetSingleChoiceItems(trucks.Select(x => x.Name).ToArray(), which, (sender1, e1) =>
            {
                which = e1.Which;
            });
            builder.SetPositiveButton(GetString(Resource.String.ok), (sender1, e1) =>
            {
                if (which != -1 && which < trucks.Count)
                {
                    truckSelected(trucks[which]);
                }
            });
            builder.SetNegativeButton(GetString(Resource.String.cancel), (s1, e1) => { return; });
            builder.SetCancelable(true);
            AlertDialog responseDialog = builder.Create();
            responseDialog.Show();
        }

        // Fetches the route for the chosen person and date on a pool thread. The salesman slot
        // wins when set. RefreshButtons enables this button only when one of the two slots is
        // filled.
        void RefreshButton_Click(object sender, EventArgs e)
        {
            var progressDialog = ProgressDialog.Show(this, GetString(Resource.String.pleasewait), "Get Route for Driver and Ship Date", true);
            string responseMessage = null;

            System.Threading.ThreadPool.QueueUserWorkItem(o =>
            {
                try
                {
                    int salesmanId = 0;
                    if (selectedSalesman != null)
                        salesmanId = selectedSalesman.Id;
                    else
                        salesmanId = selectedDriver.Id;
                    // This replaces the in-memory route and may leave it null when the server
                    // returns none.
                    currentRoute = DataAccess.GetRouteForDriverShipDate(salesmanId, selectedDate);
                }
                catch (System.Exception ex)
                {
                    Logger.CreateLog(ex);
                    responseMessage = GetString(Resource.String.servererror);
                }
                finally
                {
                    RunOnUiThread(() =>
                    {
                        //this is in order, dont change
                        if (!string.IsNullOrEmpty(responseMessage))
                        {
                            this.DisplayDialog(GetString(Resource.String.error), responseMessage);
                        }
                        else
                        {
                            // The fetched details are sorted by Stop and written to the working
                            // file, so a restart restores this route.
                            if (currentRoute != null)
                            {
                                currentRoute.Details = currentRoute.Details.OrderBy(x => x.Stop).ToList();
                                currentRoute.Save(fileName);
                            }

                            RefreshButtons();
                        }

                        // The list is rebuilt even after an error, showing whatever currentRoute
                        // holds at that moment.
                        RefreshAdapter();
                    });

                    RunOnUiThread(() => { progressDialog.Hide(); });
                }
            });
        }

        // Registers this activity's ActivityState once, then rebuilds the list on every start,
        // including returns from the screens that the add buttons open.
        protected override void OnStart()
        {
            base.OnStart();

            ActivityState actState = ActivityState.GetState(this.GetType().FullName);
            if (actState == null)
            {
                actState = new ActivityState();
                actState.ActivityType = this.GetType().FullName;
                ActivityState.AddState(actState);
            }

            RefreshAdapter();
        }

        protected override void OnResume()
        {
            base.OnResume();

            this.LoadNextActivity();
        }

        // Shows the stops in the list, and through IDraggableListAdapter lets the list reorder
        // them with SwapItems. Its selectedTruck, selectedSalesman and selectedDate fields belong
        // to the edit-stop dialog and are separate from the activity's fields. txtTruck and
        // txtDate point at the buttons of the most recently opened dialog.
        private class RouteAdapter : ElmeTroTemplateAdapter, IDraggableListAdapter
        {
            ManageRouteActivity activity;
            List<DriverRouteDetails> routeDetails;
            DrameTia.Truck selectedTruck;
            DrameTia.Salesman selectedSalesman;
            Button txtTruck, txtDate;
            DateTime selectedDate = DateTime.MinValue;

            public RouteAdapter(ManageRouteActivity context, List<DriverRouteDetails> routeDetails)
            {
                // int.MinValue matches no row position, so every row starts visible.
                mMobileCellPosition = int.MinValue;
                this.routeDetails = routeDetails;
                this.activity = context;
            }

            public override int Count
            {
                get
                {
                    return routeDetails.Count;
                }
            }

            public override Java.Lang.Object GetItem(int position)
            {
                return routeDetails[position];
            }

            public override long GetItemId(int position)
            {
                return position;
            }

            /// <summary>
            /// Reuses convertView when one is given. The detail is stored in Tag, and each handler
            /// is removed before it is added, so a recycled row never fires the same handler twice.
            /// </summary>
            public override View GetView(int position, View convertView, ViewGroup parent)
            {
                var isNew = convertView == null;
                var view = convertView ?? activity.LayoutInflater.Inflate(Resource.Layout.routeitem, parent, false);
                var txtStop = view.FindViewById<TextView>(Resource.Id.stop_txt);
                var imgType = view.FindViewById<ImageView>(Resource.Id.type_icon);
                var txtType = view.FindViewById<TextView>(Resource.Id.client_txt);
                var delete = view.FindViewById<ImageView>(Resource.Id.delete_icon);
                var layout = view.FindViewById<LinearLayout>(Resource.Id.layout);
                var txtAddress = view.FindViewById<TextView>(Resource.Id.adrs_txt);
                TextView txtOrderType = view.FindViewById<TextView>(Resource.Id.txtOrderType);

                var currentRouteDetails = routeDetails[position];

                layout.Tag = currentRouteDetails;
                layout.Click -= Layout_Click;
                layout.Click += Layout_Click;

                txtStop.Text = currentRouteDetails.Stop.ToString();
                // ClientId 0 marks an order stop, whose client name comes from the order.
                txtType.Text = currentRouteDetails.ClientId == 0 ? currentRouteDetails.Order.ClientName : currentRouteDetails.ClientName;

                delete.Tag = currentRouteDetails;
                delete.Click -= Delete_Click;
                delete.Click += Delete_Click;

                int clientId = 0;
                // Order stops use a cash or invoice icon and a coloured type label: green for
                // cash, orange for credit or return, grey for anything else. Client stops hide the
                // label and use the store icon.
                if (currentRouteDetails.ClientId == 0)
                {
                    clientId = currentRouteDetails.Order.ClientId;
                    txtType.Text = currentRouteDetails.Order.ClientName;
                    if (currentRouteDetails.Order.OrderType == (int)OrderType.Cash)


                        imgType.SetImageResource(Resource.Drawable.cash);
                    else
                        imgType.SetImageResource(Resource.Drawable.invoice);

                    txtOrderType.Text = GetTypeString(currentRouteDetails.Order);

                    if (currentRouteDetails.Order.OrderType == (int)OrderType.Cash)
                        txtOrderType.SetTextColor(activity.Resources.GetColor(Resource.Color.obviousgreen));
                    else if (currentRouteDetails.Order.OrderType == (int)OrderType.Credit || currentRouteDetails.Order.OrderType == (int)OrderType.Return)
                        txtOrderType.SetTextColor(activity.Resources.GetColor(Resource.Color.orange));
                    else
                        txtOrderType.SetTextColor(activity.Resources.GetColor(Resource.Color.lightgray));
                }
                else
                {
                    txtOrderType.Visibility = ViewStates.Gone;
                    clientId = currentRouteDetails.ClientId;
                    txtType.Text = currentRouteDetails.ClientName;
                    imgType.SetImageResource(Resource.Drawable.storewithlogo);
                }

                // The address comes from the client's ShipToAddress with each '|' replaced by a
                // space, so "A|B" shows as "A B". A missing client leaves the text as it was.
                if (clientId > 0)
                {
                    Client client = Client.AllClients.FirstOrDefault(x => x.ClientId == clientId);
                    if (client != null && !string.IsNullOrEmpty(client.ShipToAddress))
                    {
                        txtAddress.Text = client.ShipToAddress.Replace('|', ' ');
                    }
                }

                // The row at the dragged position is hidden, and TranslationY is reset to 0 so a
                // reused row starts in its normal place.
                view.SetBackgroundColor(Color.White);
                view.Visibility = mMobileCellPosition == position ? ViewStates.Invisible : ViewStates.Visible;
                view.TranslationY = 0;

                return view;
            }

            /// <summary>
            /// Marks the stop deleted, renumbers and saves through FixStops, then rebuilds the
            /// adapter, which leaves out deleted rows.
            /// </summary>
            void Delete_Click(object sender, EventArgs e)
            {
                DriverRouteDetails detail = (sender as View).Tag as DriverRouteDetails;
                detail.Deleted = true;
                FixStops();
                activity.RefreshAdapter();
            }

            /// <summary>
            /// Opens a dialog to move a stop to another truck or salesman, or to another date.
            /// Truck mode applies when the activity has no salesman selected. Order stops start
            /// from the order's driver and ship date, and client stops start from the route's
            /// driver and date.
            /// </summary>
            void Layout_Click(object sender, EventArgs e)
            {
                LinearLayout layout = sender as LinearLayout;
                DriverRouteDetails item = layout.Tag as DriverRouteDetails;

                bool isTruck = true;

                isTruck = activity.selectedSalesman == null;

                AlertDialog.Builder builderSingle = new AlertDialog.Builder(activity);
                builderSingle.SetTitle(isTruck ? "Edit Truck/Shipdate" : "Edit Salesman/Date");

                LayoutInflater inflater = LayoutInflater.From(activity);
                View view = inflater.Inflate(Resource.Layout.editstoproute, null);

                txtTruck = view.FindViewById<Button>(Resource.Id.driver_btn);
                txtDate = view.FindViewById<Button>(Resource.Id.date_btn);
                TextView textView = view.FindViewById<TextView>(Resource.Id.txtTruckSalesman);
                textView.Text = isTruck ? "Truck: " : "Salesman: ";

                var isOrder = item.ClientId == 0;

                if (isOrder)
                {
                    selectedTruck = Truck.Trucks.FirstOrDefault(x=>x.DriverId == item.Order.DriverId);

                    selectedSalesman = Salesman.List.FirstOrDefault(x => x.Id == item.Order.DriverId);

                    selectedDate = item.Order.ShipDate;
                    txtTruck.Text = selectedTruck != null ? selectedTruck.Name : string.Empty;
                    txtDate.Text = item.Order.ShipDate.ToShortDateString();
                    //for load we cant change the driver.
                    if (item.Order.OrderType == 5)
                    {
                        // A disabled button keeps its click handler but receives no taps, so only
                        // the date can change.
                        txtTruck.Enabled = false;
                    }
                }
                else
                {
                    selectedTruck = Truck.Trucks.FirstOrDefault(x => x.DriverId == ManageRouteActivity.currentRoute.DriverId);

                    selectedSalesman = Salesman.List.FirstOrDefault(x => x.Id == ManageRouteActivity.currentRoute.DriverId);


                    selectedDate = ManageRouteActivity.currentRoute.Date;

                    txtTruck.Text = selectedTruck != null ? selectedTruck.Name : string.Empty;

                    if (!isTruck)
                    {
                        txtTruck.Text = selectedSalesman != null ? selectedSalesman.Name : string.Empty;
                    }

                    txtDate.Text = ManageRouteActivity.currentRoute.Date.ToShortDateString();
                }

                // The dialog view is inflated fresh each time, so attaching handlers here does not
                // stack them.
                if (isTruck)
                {
                    txtTruck.Tag = selectedTruck;
                    txtTruck.Click += Truck_Click;
                }
                else
                {
                    txtTruck.Tag = selectedSalesman;
                    txtTruck.Click += Salesman_Click;
                }

                txtDate.Tag = item;
                txtDate.Click += Date_Click;

                builderSingle.SetView(view);
                // Save runs on a pool thread because it may call the server. Errors are only
                // logged, and the list is rebuilt on the UI thread either way.
                builderSingle.SetPositiveButton(activity.GetString(Resource.String.save), (sender1, e1) =>
                {
                    System.Threading.ThreadPool.QueueUserWorkItem(o =>
                    {
                        try
                        {
                            Save(item);
                        }
                        catch (System.Exception ex)
                        {
                            Logger.CreateLog(ex);
                        }
                        activity.RunOnUiThread(() => activity.RefreshAdapter());
                    });
                });
                builderSingle.SetNegativeButton(activity.GetString(Resource.String.cancel), (sender1, e1) =>
                {
                    return;
                });
                builderSingle.SetCancelable(false);
                AlertDialog responseDialog = builderSingle.Create();
                responseDialog.Show();
                responseDialog.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);
            }

            void Salesman_Click(object sender, EventArgs e)
            {
                SelectSalesman();
            }

            /// <summary>
            /// Unlike the activity's picker, this one offers every salesman with no role filter. It
            /// uses the same pattern of rewiring the buttons after Show.
            /// </summary>
            private void SelectSalesman()
            {
                var salesmen = Salesman.List.OrderBy(x => x.Name).ToList();

                AlertDialog.Builder builder = new AlertDialog.Builder(activity);
                builder.SetTitle("Select User");
                int which = -1;
                int salesmanId = (selectedSalesman != null) ? selectedSalesman.Id : 0;
                Salesman sel = salesmen.FirstOrDefault(x => x.Id == salesmanId);
                if (sel != null)
                    which = salesmen.IndexOf(sel);
                builder.SetSingleChoiceItems(salesmen.Select(x => x.Name).ToArray(), which, (sender, e) =>
                {
                    which = e.Which;
                });
                builder.SetCancelable(false);
                builder.SetPositiveButton(activity.GetString(Resource.String.ok), delegate { });
                builder.SetNegativeButton(activity.GetString(Resource.String.cancel), delegate { });

                AlertDialog responseDialog = builder.Create();

                responseDialog.Show();
                //new driver manamgement, protect client
                Button b = responseDialog.GetButton((int)DialogButtonType.Positive);
                Button c = responseDialog.GetButton((int)DialogButtonType.Negative);
                b.Click += (sender, args) =>
                {
                    if (which > -1)
                    {
                        salesmanSelected(salesmen[which]);
                        responseDialog.Dismiss();
                    }
                };
                c.Click += (sender, args) =>
                {
                    responseDialog.Dismiss();
                };
            }

            /// <summary>
            /// Updates only the dialog's choice and text. Nothing is saved until the dialog's Save
            /// button is pressed.
            /// </summary>
            private void salesmanSelected(DrameTia.Salesman salesman)
            {
                selectedSalesman = salesman;
                txtTruck.Text = salesman.Name;
            }

            /// <summary>
            /// Returns the type label followed by " #: " and the order number when there is one, so
            /// a credit order numbered A7 gives the credit label plus " #: A7". An unlisted type
            /// falls back to the cash label.
            /// </summary>
            string GetTypeString(DriverRouteOrder item)
            {
                string orderNumber = string.IsNullOrEmpty(item.OrderNumber) ? "" : " #: " + item.OrderNumber;
                OrderType type = (OrderType)item.OrderType;
                if (type == OrderType.Cash)
                    return this.activity.Resources.GetString(Resource.String.ordertypecash) + orderNumber;
                if (type == OrderType.Credit)
                    return this.activity.Resources.GetString(Resource.String.ordertypecredit) + orderNumber;
                if (type == OrderType.Return)
                    return this.activity.Resources.GetString(Resource.String.ordertypereturn) + orderNumber;
                if (type == OrderType.Quote)
                    return this.activity.Resources.GetString(Resource.String.ordertypequote) + orderNumber;
                if (type == OrderType.Load)
                    return this.activity.Resources.GetString(Resource.String.ordertypeload) + orderNumber;

                return this.activity.Resources.GetString(Resource.String.ordertypecash) + orderNumber;
            }

            /// <summary>
            /// If the chosen person and date match the current route, the stop stays where it is
            /// and the route is saved. Otherwise the stop is moved: the target route is fetched, or
            /// a new route is built, the stop is added to it, the target is written into the
            /// edited-routes folder for ContinueSaving to upload, and the stop is then marked
            /// deleted here.
            /// </summary>
            void Save(DriverRouteDetails currentDetail)
            {
                // With no person chosen, or a date still at MinValue, nothing happens.
                if (selectedSalesman != null && selectedDate != DateTime.MinValue)
                {
                    if (ManageRouteActivity.currentRoute.Driver.Id == selectedSalesman.Id && ManageRouteActivity.currentRoute.Date == selectedDate)
                    {
                        if (currentDetail.ClientId == 0)
                        {
                            currentDetail.Order.DriverId = selectedSalesman.Id;
                            currentDetail.Order.DriverName = selectedSalesman.Name;
                            currentDetail.Order.ShipDateTicks = selectedDate.Ticks;
                        }
                        else
                        {
                            currentDetail.ClientId = currentDetail.ClientId;
                            currentDetail.ClientName = currentDetail.ClientName;
                        }

                        ManageRouteActivity.currentRoute.Save(ManageRouteActivity.fileName);

                        return;
                    }

                    // A new route is only built when this returns null.
                    var existingRoute = DataAccess.GetRouteForDriverShipDate(selectedSalesman.Id, selectedDate);

                    if (existingRoute != null)
                    {
                        var newDetail = new DriverRouteDetails();

                        if (currentDetail.ClientId == 0)
                        {
                            // The new detail shares the same Order object, so the driver and date
                            // written below also change the order held by the stop being deleted
                            // here.
                            newDetail.Order = currentDetail.Order;
                            newDetail.Order.DriverId = selectedSalesman.Id;
                            newDetail.Order.DriverName = selectedSalesman.Name;
                            newDetail.Order.ShipDateTicks = selectedDate.Ticks;
                        }
                        else
                        {
                            newDetail.ClientId = currentDetail.ClientId;
                            newDetail.ClientName = currentDetail.ClientName;
                        }

                        newDetail.RouteId = 0;
                        // The new stop goes after every detail, deleted ones included, so a target
                        // route with 4 details gets stop 5.
                        newDetail.Stop = existingRoute.Details.Count + 1;

                        existingRoute.Details.Add(newDetail);

                        // A Guid name means each move writes its own file, even when several stops
                        // go to the same route.
                        var tempFilename = System.IO.Path.Combine(Config.EdittedRoutes, Guid.NewGuid().ToString());
                        existingRoute.Save(tempFilename);

                        DeleteCurrentDetailFromRoute(currentDetail);
                    }
                    else
                    {
                        // The new route gets only a date and a driver id, and the moved stop
                        // becomes stop 1.
                        var newRoute = new DriverRoute();

                        newRoute.DateTicks = selectedDate.Ticks;
                        newRoute.DriverId = selectedSalesman.Id;

                        var newDetail = new DriverRouteDetails();

                        if (currentDetail.ClientId == 0)
                        {
                            newDetail.Order = currentDetail.Order;
                            newDetail.Order.DriverId = selectedSalesman.Id;
                            newDetail.Order.DriverName = selectedSalesman.Name;
                            newDetail.Order.ShipDateTicks = selectedDate.Ticks;
                        }
                        else
                        {
                            newDetail.ClientId = currentDetail.ClientId;
                            newDetail.ClientName = currentDetail.ClientName;
                        }

                        newDetail.RouteId = 0;
                        newDetail.Stop = 1;

                        newRoute.Details.Add(newDetail);

                        var tempFilename = System.IO.Path.Combine(Config.EdittedRoutes, Guid.NewGuid().ToString());
                        newRoute.Save(tempFilename);

                        DeleteCurrentDetailFromRoute(currentDetail);
                    }
                }
            }

            /// <summary>
            /// Finds the current route's entry for this stop, by order Id for order stops or by the
            /// first ClientId match for client stops, then puts the detail marked deleted in its
            /// place and saves. If no entry matches, the index is -1, the assignment throws, and
            /// the catch logs it without saving.
            /// </summary>
            public void DeleteCurrentDetailFromRoute(DriverRouteDetails currentDetail)
            {
                try
                {
                    var tempRoute = new DriverRouteDetails();

                    if (currentDetail.ClientId == 0)
                    {
                        tempRoute = ManageRouteActivity.currentRoute.Details.FirstOrDefault(x => x.Order != null && x.Order.Id == currentDetail.Order.Id);
                    }
                    else
                    {
                        tempRoute = ManageRouteActivity.currentRoute.Details.FirstOrDefault(x => x.ClientId == currentDetail.ClientId);
                    }

                    int index = ManageRouteActivity.currentRoute.Details.IndexOf(tempRoute);

                    currentDetail.Deleted = true;
                    ManageRouteActivity.currentRoute.Details[index] = currentDetail;
                    ManageRouteActivity.currentRoute.Save(ManageRouteActivity.fileName);

                }
                catch (System.Exception ex)
                {
                    Logger.CreateLog("Error deleting current route detail => " + ex.ToString());
                }
            }

            /// <summary>
            /// Works like the activity's date picker but updates the dialog's date and text.
            /// </summary>
            void Date_Click(object sender, EventArgs e)
            {
                DateTime selected = this.selectedDate == DateTime.MinValue ? DateTime.Today : this.selectedDate;
                var fragment = new DatePickerDialogFragment(this.activity, selected);
                fragment.DateSet += new EventHandler((sender1, e1) =>
                {
                    DateTime date = (DateTime)sender1;
                    selectedDate = date;
                    txtDate.Text = selectedDate.ToShortDateString();
                });
                fragment.Show(this.activity.FragmentManager, null);
            }

            /// <summary>
            /// Preselects the truck stored in the button's Tag, found with IndexOf. A truck that is
            /// not in the filtered list gives -1, so nothing is preselected.
            /// </summary>
            void Truck_Click(object sender, EventArgs e)
            {
                Button button = sender as Button;
                DrameTia.Truck currentTruck = button.Tag as DrameTia.Truck;
                var trucks = DrameTia.Truck.Trucks.Where(x => x.DriverId != null && x.DriverId > 0).ToList();
                AlertDialog.Builder builder = new AlertDialog.Builder(activity);
                builder.SetTitle("Select User");
                int which = -1;
                if (currentTruck != null)
                {
                    var index = trucks.IndexOf(currentTruck);
                    which = index;
                }
                builder.SetSingleChoiceItems(trucks.Select(x => x.Name).ToArray(), which, (sender1, e1) =>
                {
                    which = e1.Which;
                });
                builder.SetPositiveButton(activity.GetString(Resource.String.ok), (sender1, e1) =>
                {
                    if (which != -1 && which < trucks.Count)
                    {
                        truckSelected(trucks[which]);
                    }
                });
                builder.SetNegativeButton(activity.GetString(Resource.String.cancel), (s1, e1) => { return; });
                builder.SetCancelable(true);
                AlertDialog responseDialog = builder.Create();
                responseDialog.Show();
            }

            /// <summary>
            /// The salesman comes from the truck's DriverId and is null when no salesman matches,
            /// in which case Save does nothing.
            /// </summary>
            private void truckSelected(DrameTia.Truck truck)
            {
                selectedTruck = truck;
                selectedSalesman = DrameTia.Salesman.List.FirstOrDefault(x => x.Id == truck.DriverId);
                txtTruck.Text = truck.Name;
            }

            /// <summary>
            /// Swaps two rows and gives each moved item its 1-based position as Stop. Swapping 0
            /// and 2 makes the item moved to index 0 stop 1 and the one moved to index 2 stop 3.
            /// Nothing is saved here; the new numbers reach the file at the next save.
            /// </summary>
            public void SwapItems(int indexOne, int indexTwo)
            {
                DriverRouteDetails temp = routeDetails[indexOne];
                routeDetails[indexOne] = routeDetails[indexTwo];
                routeDetails[indexOne].Stop = indexOne + 1;//stop in order
                routeDetails[indexTwo] = temp;
                routeDetails[indexTwo].Stop = indexTwo + 1;//stop in order
                NotifyDataSetChanged();
            }

            /// <summary>
            /// Walks the adapter's list in order and gives each item the running stop number, which
            /// goes up only after a non-deleted item. For stops 1, 2, 3 with the second deleted,
            /// the numbers become 1, 2, 2. Each number is copied to the matching entry in
            /// currentRoute, and then the working file is saved.
            /// </summary>
            void FixStops()
            {
                try
                {
                    var stop = 1;

                    for (int i = 0; i < routeDetails.Count; i++)
                    {
                        var detail = routeDetails[i];
                        detail.Stop = stop;

                        DriverRouteDetails detailToUpdate = null;

                        if (detail.ClientId == 0)
                        {
                            detailToUpdate = ManageRouteActivity.currentRoute.Details.FirstOrDefault(x => x.Order != null && x.Order.Id == detail.Order.Id);
                        }
                        else
                        {
                            detailToUpdate = ManageRouteActivity.currentRoute.Details.FirstOrDefault(x => x.ClientId == detail.ClientId);
                        }

                        if(detailToUpdate != null)
                        {
                            detailToUpdate.Stop = detail.Stop;
                        }

                        if (!routeDetails[i].Deleted)
                        {
                            ++stop;
                        }
                    }
                    ManageRouteActivity.currentRoute.Save(ManageRouteActivity.fileName);
                }
                catch (System.Exception ex)
                {
                    Logger.CreateLog("Could not fix stops => " + ex.ToString());
                }
            }
        }

	}
}
