/*
 * Shows one customer's details screen on Android: contact rows, the customer's batches of orders
 * and open invoices, and an options menu that starts each kind of visit. OnCreate reads the
 * customer id from the intent, finds the customer, loads invoices and binds the nested adapters,
 * while OnResume removes empty batches and rebuilds the order list whenever the screen comes back.
 * Menu picks go through OnOptionsItemSelected, which checks due invoices, location service and
 * distance, then creates and saves a Batch and passes it to the consignment, no-service,
 * salesman-selection or clock-in paths. Shared state is the customer, the batch and invoice lists
 * indexed by row position, two locations filled in the background, and the keepGoing flag that
 * lets a confirmed distance check re-enter the menu handler.
 */
using System;
				using System.Collections.Generic;
				using System.Linq;
				using System.Text;
				using Android.App;
				using Android.Content;
				using Android.OS;
				using Android.Runtime;
				using Android.Util;
				using Android.Views;
				using Android.Widget;
				using Android.Graphics;
				using Android.Locations;
				using Android.Telephony;
				using System.Threading;
				using System.Threading.Tasks;
				using DrameTia;
				using System.Collections.Concurrent;
                using Xamarin.Essentials;

				namespace CalbeRix
				{
    /// <summary>
    /// SingleTop means an intent sent while this screen is already on top reaches the existing
    /// instance rather than a new one, so OnCreate does not run again in that case.
    /// </summary>
    [Activity (Label = "@string/clientDetails", MainLauncher=false, LaunchMode = Android.Content.PM.LaunchMode.SingleTop)]			
				public class ClientDetailsActivity : ElmetroActivity
				{
    /// <summary>
    /// Extra key under which callers pass the customer id; OnStart stores the id under the same key
    /// in the saved ActivityState.
    /// </summary>
    public const string ClientIdIntent = "ClientId";

        /// <summary>
        /// Set in OnCreate from Client.Clients; the menu handlers, adapters and lifecycle methods
        /// read it after OnCreate without further null checks.
        /// </summary>
        DrameTia.Client client;
        /// <summary>
        /// Batches shown in OrderList, rebuilt by SetupClientOrdersList. OrderList_ItemClick
        /// indexes it by row position, so it has to be the same list the orders adapter holds.
        /// </summary>
        List<Batch> batches;
        /// <summary>
        /// Customer invoices, newest first; this one list feeds the invoice adapter,
        /// InvoiceList_ItemClick and the due-invoice check in CanCreateOrder.
        /// </summary>
        List<Invoice> openInvoices;

        LinearLayout transactionLayout;
        LinearLayout invoiceLayout;

        ListView clientDetailsList;
        ListView invoiceList;
        ListView OrderList;

        ClientDetailsAdapter clientDetailsAdapter;
        ClientOrdersAdapter clientOrdersAdapter;
        ClientInvoicesAdapter clientInvoicesAdapter;

        /// <summary>
        /// Device position and customer position, both filled by a background task started in
        /// OnCreate. They stay null until that task finishes, and the distance check in
        /// OnOptionsItemSelected runs only once both are set.
        /// </summary>
        Xamarin.Essentials.Location currentLocation;
        Xamarin.Essentials.Location location;
        /// <summary>
        /// Becomes true once a distance check passes or the user confirms going ahead. While it is
        /// true, OnOptionsItemSelected skips the distance check, which lets CheckDistance replay
        /// the same item. Only the No answer sets it back to false.
        /// </summary>
        bool keepGoing;

        protected override void OnCreate (Bundle savedInstanceState)
					{
						base.OnCreate (savedInstanceState);

        // With beta features on, inventory is refreshed before the screen is built.
        if (Config.BetaFeatures)
            DataAccessEx.UpdateInventory();

        // The layout and list views have to exist before the early-exit paths below and before any
        // adapter is assigned.
        InitializeActivity ();

        // The two locations are fetched only when a distance limit is configured. The task is not
        // awaited, so OnCreate carries on at once.
        if (Config.DistanceToOrder > 0)
        {
            Task.Run(async () =>
            {
                currentLocation = await LocationProvider.GetCurrentLocation();

                location = await LocationProvider.GetClientLocation(client);
            });
        }

        // A missing extra sends the user back to the main screen, and OnCreate returns before any
        // adapter is set.
        if (Intent.Extras == null || Intent.Extras.Get (ClientIdIntent) == null) 
        { 
            Logger.CreateLog("Not found intent for customer detail");
            GoBackToMainActivity();
            return;
        }

        // The extra is converted through its string form, so a boxed 42 and the text "42" both
        // give 42; text that is not a number throws here.
        string clientIdString = Intent.Extras.Get (ClientIdIntent).ToString ();
        int clientId = Convert.ToInt32 (clientIdString);

        client = DrameTia.Client.Clients.FirstOrDefault (x => x.ClientId == clientId);
        // An unknown id calls ActivityState.RemoveStatesUntilGetType with MainActivity's type name
        // and closes this screen instead of showing an empty customer.
        if (client == null) 
        {
            Logger.CreateLog("Not found customer");
            ActivityState.RemoveStatesUntilGetType(typeof(MainActivity).ToString());
            this.Finish();
            return;
        }

        // The sales projection is computed on a background thread, so it does not delay building
        // the screen.
        if (Config.UseFullTemplate)
        {
            CalculateProjectionForClient();
        }

        // Invoices are loaded on demand before being sorted newest first for the invoice list.
        client.EnsureInvoicesAreLoaded ();

        openInvoices = client.Invoices.OrderByDescending (i => i.Date).ToList ();

        double balance = openInvoices.Sum (x => x.Balance);

        clientDetailsAdapter = new ClientDetailsAdapter (this, client); 
        clientDetailsList.Adapter = clientDetailsAdapter;

        // The invoice section appears only when there is at least one invoice and configuration
        // does not hide invoices. Otherwise it is set to Gone so it takes no space.
        if (openInvoices.Count > 0 && !Config.HideInvoicesAndBalance) {
            invoiceLayout.Visibility = Android.Views.ViewStates.Visible;

            clientInvoicesAdapter = new ClientInvoicesAdapter (this, openInvoices);
            invoiceList.Adapter = clientInvoicesAdapter;
        } else {
            invoiceLayout.Visibility = ViewStates.Gone;
        }

        // The license warning is shown after the lists are bound.
        CheckCustomerLicense ();

        Intent.Dispose ();
    }

        /// <summary>
        /// Looks for an existing projection for this customer in ClientSalesProjection.List and
        /// calls ClientSalesProjection.CalculateProjection only when none is found. The work runs
        /// on its own thread so a long calculation does not block the UI thread.
        /// </summary>
        private void CalculateProjectionForClient()
        {
            Thread t = new Thread(() => {                

                // check if client projection already exist for the client, if it does, use this
                var existing = ClientSalesProjection.List.FirstOrDefault(x=>x.Client.ClientId == client.ClientId);
                if (existing == null)
                    existing = ClientSalesProjection.CalculateProjection(client);

            });
            // A background thread does not keep the process alive when the app shuts down.
            t.IsBackground = true;
            t.Start();
        }

    /// <summary>
    /// Inflates client_details, caches the two section layouts and the three lists, and hooks the
    /// click handlers that OnDestroy later removes.
    /// </summary>
    private void InitializeActivity ()
					{
						SetContentView (Resource.Layout.client_details);

        transactionLayout = FindViewById<LinearLayout> (Resource.Id.transactionLayout);
        invoiceLayout = FindViewById <LinearLayout> (Resource.Id.invoiceLayout);

        clientDetailsList = FindViewById<ListView> (Resource.Id.clientDetailsList);
        OrderList = FindViewById<ListView> (Resource.Id.OrderList);
        invoiceList = FindViewById<ListView> (Resource.Id.invoiceList);

        clientDetailsList.ItemClick += ClientDetailClicked;
        invoiceList.ItemClick += InvoiceList_ItemClick;
        OrderList.ItemClick += OrderList_ItemClick;

					}

                    /// <summary>
                    /// The position indexes the batches field directly. This works because
                    /// ClientOrdersAdapter was given that same list.
                    /// </summary>
                    private void OrderList_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
                    {
                        RecordGAEvent("View one order");

                        BatchSelected (batches [e.Position]);
                    }

                    /// <summary>
                    /// The position indexes openInvoices, the same list ClientInvoicesAdapter
                    /// displays in the same order.
                    /// </summary>
                    private void InvoiceList_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
                      {
                        RecordGAEvent("View one invoice");

                        InvoiceSelected (openInvoices [e.Position]);
                      }

    /// <summary>
    /// Row positions match ClientDetailsAdapter: 2 is the address row and 3 is the phone row, and
    /// taps on other rows are ignored. Changing the adapter's row order means changing these
    /// numbers too.
    /// </summary>
    private void ClientDetailClicked (object sender, AdapterView.ItemClickEventArgs e)
					{
						//address				
						if (e.Position == 2)
						{
							RecordGAEvent("View customer address");

							try
							{
								// Pipe separators become spaces and the customer name is removed.
								// For a customer named "Shop", "Shop|12 Main St" becomes " 12 Main
								// St".
								String shipToAdress = client.ShipToAddress.Replace("|", " ").Replace(client.ClientName, "");
								// '#' is replaced because in a URI it starts a fragment and would
								// cut the query short.
								shipToAdress = shipToAdress.Replace('#',' ');

                                Android.Net.Uri geoLocation = Android.Net.Uri.Parse("geo:0,0?q=" + shipToAdress);

                                // Stored coordinates take priority over the address text, but only
                                // when both are non-zero; an exact 0 for either one counts as not
                                // set.
                                if (client.Latitude != 0 && client.Longitude != 0)
                                {
                                    geoLocation = Android.Net.Uri.Parse("geo:0,0?q=" + client.Latitude.ToString() + "," + client.Longitude.ToString());
                                }

                                Intent mapIntent = new Intent(Intent.ActionView, geoLocation);
								// The intent is bound to one maps package, so starting it throws
								// when that app is not installed. The catch below only logs the
								// error.
								mapIntent.SetPackage("com.google.android.apps.maps");
								StartActivity (mapIntent);
							}
							catch (Exception exeption)
							{
                                Logger.CreateLog(exeption);
							}
						}

						//phone
						if (e.Position == 3)
						{
							RecordGAEvent("make phone call");
							try
							{
								// Dashes are stripped, so "555-0100" becomes "tel:5550100".
								// ActionDial opens the dialer with the number filled in but does
								// not place the call.
								var call = "tel:" + client.ContactPhone.Replace("-", string.Empty);
								var uri = Android.Net.Uri.Parse(call);
								var intent = new Intent(Intent.ActionDial,uri);
								StartActivity(intent);
							}
							catch(Exception exception)
							{
								this.DisplayDialog (GetString (Resource.String.error), GetString (Resource.String.there_was_error_sending_location));
                                Logger.CreateLog(exception);
							}
						}
					}

    /// <summary>
    /// Collects every batch that belongs to the customer, either directly or through at least one
    /// of its orders. The adapter is created on the first non-empty result and refreshed in place
    /// afterwards; an empty result leaves the adapter untouched and only hides the section.
    /// </summary>
    private void SetupClientOrdersList ()
					{
        batches = Batch.List.Where (x => (x.Client != null && x.Client.ClientId == client.ClientId) || 
            (x.Orders().FirstOrDefault(y=>y.Client != null && y.Client.ClientId == client.ClientId) != null)
        ).ToList ();
						
        if (batches.Count > 0) {
            if (clientOrdersAdapter == null) {
                clientOrdersAdapter = new ClientOrdersAdapter (this, batches);
                OrderList.Adapter = clientOrdersAdapter;
            } else {
                clientOrdersAdapter.Batches = batches;
                clientOrdersAdapter.NotifyDataSetChanged ();
            }
        }

        // Gone removes the section from the layout when the customer has no batches.
        transactionLayout.Visibility = ((batches.Count > 0) ? Android.Views.ViewStates.Visible : Android.Views.ViewStates.Gone) ;
    }

    /// <summary>
    /// Reports whether any route stop holds an unfinished order for this customer. A stop matches
    /// through the order's own customer or, when the order has a batch id, through a batch of this
    /// customer with that id. The result sets the deliveries title, the print item's visibility and
    /// the delivery warning text.
    /// </summary>
    private bool HasActiveDeliveries()
                    {
                        foreach (var route in RouteEx.Routes)
                        {
                            if (route.Order == null)
                                continue;

                            if (route.Order.Client != null && route.Order.Client.ClientId == client.ClientId && !route.Order.Finished)
                                return true;
                            else if (route.Order.BatchId > 0 && !route.Order.Finished)                            
                            {
                                var b = Batch.List.FirstOrDefault(x => x.Client != null && x.Client.ClientId == client.ClientId && x.Id == route.Order.BatchId);
                                if (b != null)
                                    return true;
                            }
                        }
                        return false;
                    }

                    /// <summary>
                    /// Returns false when the customer was not found, so no menu is shown. Presale
                    /// mode inflates its own menu. OnPrepareOptionsMenu runs before each display
                    /// and can override the credit and images items set here.
                    /// </summary>
                    public override bool OnCreateOptionsMenu (IMenu menu)
					{
        if (client == null)
            return false;
							
        if (Config.PreSale) {
            this.MenuInflater.Inflate (Resource.Menu.client_detail_presale_menu, menu);

            var list = menu.FindItem(Resource.Id.add_images_item);
            // Images are offered only when the communicator version check against "37.0" passes.
            list.SetVisible(DataAccess.CheckCommunicatorVersion(DataAccess.CommunicatorVersion, "37.0"));

            if (!Config.AllowCreditOrders)
            {
                var item = menu.FindItem(Resource.Id.createCreditItem);
                item.SetVisible(false);
            }
        } else
            this.MenuInflater.Inflate (Resource.Menu.client_menu, menu);


		// Editing is hidden for any customer with a positive id or not marked editable, so only
		// editable customers with a non-positive id keep the item.
		if (client.ClientId > 0 || !client.Editable)
        {
            IMenuItem item = menu.FindItem(Resource.Id.editClient);
            if (item != null)
                item.SetVisible(false);
        }

		// Presale-only setups cannot create invoices from this screen.
		if (Config.OnlyPresale) {
			IMenuItem item = menu.FindItem (Resource.Id.createInvoice);
			if (item != null)
				item.SetVisible (false);								
		}

        IMenuItem it = menu.FindItem(Resource.Id.setLocation);
        if (it != null)
        {
            // Coordinates count as present only when both latitude and longitude are non-zero. The
            // set-location item is offered only when the customer has neither typed-in nor
            // device-captured coordinates. A failed send in SetLocationToClient leaves the
            // inserted values in place, which also hides the item.
            bool latInserted = client.InsertedLatitude != 0 && client.InsertedLongitude != 0;
            bool latCapturedByMobile = client.Latitude != 0 && client.Longitude != 0;
            if (!latInserted && !latCapturedByMobile)
                it.SetVisible(true);
            else
                it.SetVisible(false);
        }

        return true;
					}
   
    /// <summary>
    /// Runs before each display of the menu, so the values here follow the current configuration
    /// and delivery state.
    /// </summary>
    public override bool OnPrepareOptionsMenu (IMenu menu)
    {
        var item = menu.FindItem (Resource.Id.createCreditItem);
        if (item != null) {
            // Credit is shown when credits are allowed and either the full template is not used
            // for this customer or the customer allows one document.
            item.SetVisible(Config.AllowCreditOrders && (!Config.UseFullTemplateForClient(client) || client.AllowOneDoc));
        }

        // The deliveries title changes to the active-delivery text while an unfinished delivery
        // exists.
        item = menu.FindItem (Resource.Id.deliveries);
        if (item != null) {
            if (HasActiveDeliveries())
                item.SetTitle(GetString(Resource.String.active_delivery));
            else
                item.SetTitle(GetString(Resource.String.deliveries));
        }


        // The par item starts hidden and is turned back on only in the par-in-consignment branch
        // below.
        var parItem = menu.FindItem(Resource.Id.parconsignment);
        if (parItem != null) {
            parItem.SetVisible (false);
        }

        item = menu.FindItem (Resource.Id.consignment);
        if (item != null)
        {
            // With par in consignment, the consignment item is relabelled as pickup. If the par
            // item exists and ConsParFirstInPresale is true, par shows and consignment is hidden.
            // In all other cases consignment shows only when presale consignment and full
            // consignment are both enabled.
            if (Config.ParInConsignment)
            {
                item.SetTitle(GetString(Resource.String.pickup));

                if (parItem != null)
                {
                    parItem.SetVisible (Config.ConsParFirstInPresale);
                    item.SetVisible (!Config.ConsParFirstInPresale && Config.PreSaleConsigment && Config.UseFullConsignment);
                } else
                    item.SetVisible (Config.PreSaleConsigment && Config.UseFullConsignment);
            }
            else
                item.SetVisible (Config.PreSaleConsigment && Config.UseFullConsignment);
        }

        item = menu.FindItem (Resource.Id.printOrderItem);
        if (item != null)
        {
            // Order printing is offered only when it is enabled and the customer has an active
            // delivery, since PrintOrder prints that delivery's batch.
            if (Config.PrintFromClientDetail)
                item.SetVisible(HasActiveDeliveries());
            else
                item.SetVisible(false);
        }

        item = menu.FindItem (Resource.Id.menu_quote);
        if (item != null) {
            item.SetVisible (Config.UseQuote);
        }

        item = menu.FindItem (Resource.Id.survey_item);
        if (item != null) {
            item.SetVisible (Config.UseSurvey);
        }

        item = menu.FindItem (Resource.Id.manage_departments_item);
        if (item != null) {
            item.SetVisible (Config.SalesByDepartment);
        }

		item = menu.FindItem(Resource.Id.send_invitation_item);
        if (item != null) {
            // Any positive SelfServiceInvitation value enables the invitation item.
            item.SetVisible (Config.SelfServiceInvitation > 0);
        }

        var it = menu.FindItem(Resource.Id.add_images_item);
        if (it != null)
        {
            it.SetVisible(DataAccess.CheckCommunicatorVersion(DataAccess.CommunicatorVersion, "37.0"));
        }

        return base.OnPrepareOptionsMenu (menu);
    }

    /// <summary>
    /// The order of checks matters. Utility items return before CanCreateOrder; every later item
    /// passes the due-invoice and location check and, for the listed order items, the distance
    /// check. A Batch is then created and saved for every item that gets past the notes, images and
    /// delivery branches.
    /// </summary>
    public override bool OnOptionsItemSelected (IMenuItem item)
					{
						// The create-order item itself is consumed without any action.
						if (item.ItemId == Resource.Id.createsOrderItem)
							return true;

        // Up navigation goes through OnKeyDown so it also clears this screen's saved state.
        if (item.ItemId == Android.Resource.Id.Home)
            return this.OnKeyDown(Keycode.Back, null);

        if (item.ItemId == Resource.Id.markClientTestClientItem) {
            SendLog ();
            return true;
        }

        // Captures the device position and sends it as this customer's location.
        if (item.ItemId == Resource.Id.setLocation)
        {
            SetLocationToClient();
            return true;
        }

        if (item.ItemId == Resource.Id.exportData) {
            ExportData ();
            return true;
        }

        if (item.ItemId == Resource.Id.remoteControl) {
            RemoteControl ();
            return true;
        }


		if (item.ItemId == Resource.Id.send_invitation_item) {
			SendSelfServiceInvitation ();
			return true;
		}

        if (item.ItemId == Resource.Id.manage_departments_item) {
            var intent1 = new Intent (this, typeof(ManageDepartmentsActivity));
            intent1.PutExtra ("clientIdIntent", client.ClientId);
            StartActivity (intent1);
            return true;
        }

        // A blocking reason is shown as an alert and the item is consumed, so nothing further
        // runs.
        if (!CanCreateOrder(item.ItemId, out string reason))
        {
            this.DisplayDialog (GetString (Resource.String.alert), reason);
            return true;
        }

        // Runs only while both locations are known and no check has passed yet. CheckDistance
        // either replays this method after setting keepGoing or shows a dialog; the value returned
        // here is keepGoing at this moment, which is false while the dialog is open.
        if (Config.DistanceToOrder > 0 && !keepGoing && location != null && currentLocation != null)
        {
            if (item.ItemId == Resource.Id.consignment || item.ItemId == Resource.Id.parconsignment || item.ItemId == Resource.Id.makeOrdertItem || item.ItemId == Resource.Id.makeOrderPreSaleItem || item.ItemId == Resource.Id.makeLoadOrderPreSaleItem || item.ItemId == Resource.Id.createInvoice || item.ItemId == Resource.Id.createCreditItem || item.ItemId == Resource.Id.createQOrderItem || item.ItemId == Resource.Id.deliveries || item.ItemId == Resource.Id.stockRequest || item.ItemId == Resource.Id.noservice)
            {
                CheckDistance(item);

                return keepGoing;
            }
        }
        
        if (item.ItemId == Resource.Id.survey_item) {
            LaunchSurvey ();
            return true;
        }
					
        if (item.ItemId == Resource.Id.printOrderItem) {
            // PrintDocument receives PrintOrder as the callback with a copy count of 1.
            PrinterProvider.PrintDocument(this, PrintOrder, 1);
            return true;
        }

        if (item.ItemId == Resource.Id.printStatement) {
            PrinterProvider.PrintDocument(this, PrintStatement, 1);
            return true;
        }

        if (item.ItemId == Resource.Id.createInvoice) {
            var intent = new Intent (this, typeof(SelectInvoiceActivity));
            // The customer id goes out as a string here, while the edit, department and images
            // screens receive it as an int.
            intent.PutExtra ("clientIdIntent", client.ClientId.ToString ());
            intent.PutExtra ("fromClientDetailsIntent", 1);
            StartActivity (intent);
            return true;
        }

        if (item.ItemId == Resource.Id.editClient) {
            var intent = new Intent (this, typeof(EditClientActivity));
            intent.PutExtra ("clientIdIntent", client.ClientId);
            StartActivity (intent);
            return true;
        }

        // Edit and add share one dialog prefilled with the current notes; null notes show as an
        // empty field.
        if (item.ItemId == Resource.Id.editNotes || item.ItemId == Resource.Id.addNotes) {
            var alert = new AlertDialog.Builder (this);
            alert.SetMessage (GetString (Resource.String.notes));
            alert.SetTitle (GetString (Resource.String.notes));
            var edit123 = new EditText (this);
            edit123.Text = client.Notes ?? string.Empty;
            alert.SetView (edit123);

            alert.SetPositiveButton (GetString (Resource.String.save),
				  delegate
            {
                // On save the notes are stored locally, flagged as changed and saved through
                // Client.SaveNotes. The details list is refreshed so the notes row shows the new
                // text. The notes go to the server only when the version check against "29.91"
                // passes.
                var notes = edit123.Text;

                client.Notes = notes;
                client.NotesChanged = true;

                Client.SaveNotes ();

                clientDetailsAdapter.NotifyDataSetChanged ();

                if (DataAccess.CheckCommunicatorVersion(DataAccess.CommunicatorVersion, "29.91"))
                    NetAccess.UpdateClientNote(client);
            }
            );

            alert.SetNegativeButton (GetString (Resource.String.cancel), delegate 
            {
                return;
            }
            );

            // The dialog is not cancelable, so it closes only through Save or Cancel. The soft
            // input mode opens the keyboard and resizes the window around the dialog.
            alert.SetCancelable(false);
            var dialog = alert.Create ();
            dialog.Show ();
            dialog.Window.SetSoftInputMode (SoftInput.StateVisible | SoftInput.AdjustResize);

            return true;
        }

        // The images screen receives the customer id under the "clientId" key.
        if (item.ItemId == Resource.Id.add_images_item)
        {
            var intent = new Intent(this, typeof(ClientImagesActivity));
            intent.PutExtra("clientId", client.ClientId);
            StartActivity(intent);
            return true;
        }

        // Stays null on the delivery path, because ClockIn finds or creates its own batch.
        Batch batch = null;

        if (item.ItemId == Resource.Id.makeLoadOrderPreSaleItem || item.ItemId == Resource.Id.deliveries) {

                var msg = GetString(Resource.String.are_you_sure_delivery);
                // The warning text changes when an unfinished delivery already exists for this
                // customer.
                if (HasActiveDeliveries())
                    msg = GetString(Resource.String.are_you_sure_delivery_has_active_delivery);

                // RemoveWarnings skips the confirmation and clocks in at once.
                if (Config.RemoveWarnings)
                {
                    ClockIn(batch);
                    return true;
                }

				this.DisplayDialog (GetString(Resource.String.dialog_warning), msg, false, GetString(Resource.String.yes), GetString(Resource.String.no), 
					(sender1, e1) => {
                        ClockIn(batch);
					},
					null);
                return true;                
        }

        // Every item that gets this far receives a freshly saved, clocked-in batch. Paths that
        // abandon the flow delete it, and OnResume removes any batch that ends up with no orders.
        batch = new Batch (client);
        batch.Client = client;
        batch.ClockedIn = DateTime.Now;
        batch.Save ();

			// No service uses the new batch for its reason picker or image capture flow.
			if (item.ItemId == Resource.Id.noservice) {
				ShowNoServiceList (batch);
				return true;
			}

        if (item.ItemId == Resource.Id.consignment || item.ItemId == Resource.Id.parconsignment) {
                // Reuses this customer's existing presale consignment order when one exists. In
                // that case the new batch is not needed and is deleted.
                var order = Order.Orders.FirstOrDefault (x => x.OrderType == OrderType.Consignment && x.Client.ClientId == batch.Client.ClientId && x.AsPresale);
                if (order == null) {
                    order = new Order (client, true);
                        order.BatchId = batch.Id;

                    // Each template line becomes a detail with quantity 0 whose previous
                    // consignment quantity is the template quantity. With ConsignmentKeepPrice a
                    // line stored at 2.50 starts at 2.50 for both Price and ConsignmentNewPrice;
                    // otherwise both come from GetPriceForProduct.
                    if (client.ConsignmentTemplate != null)
                    {
                            foreach(var con in client.ConsignmentTemplate)
                            {
                                var orderDet = new OrderDetail(con.Product, 0, order);
                                order.AddDetail(orderDet);

                                orderDet.ConsignmentOld = con.Qty;

                                orderDet.ConsignmentSet = false;

                                // ExpectedPrice takes ConsignmentNewPrice as it is before the
                                // price branch below assigns it.
                                orderDet.ExpectedPrice = orderDet.ConsignmentNewPrice;

                                if (Config.ConsignmentKeepPrice)
                                {
                                    orderDet.Price = con.Price;
                                    orderDet.ConsignmentNewPrice = orderDet.Price;
                                }
                                else
                                {
                                    orderDet.Price = DrameTia.Product.GetPriceForProduct(orderDet.Product, order.Client, true, true);
                                    orderDet.ConsignmentNewPrice = DrameTia.Product.GetPriceForProduct(orderDet.Product, order.Client, true, true);                                        
                                }
                            }
                    }

                        order.OrderType = OrderType.Consignment;
                        if (Config.ConsignmentBeta)
                            order.ExtraFields = DataAccess.SyncSingleUDF ("cosignmentOrder", "1", order.ExtraFields);

                        order.AsPresale = true;

                        // Full consignment marks the order with the ConsignmentCount and
                        // ConsignmentSet extra fields, each set to "1".
                        if (Config.UseFullConsignment)
                        {
                            order.ExtraFields = DataAccess.SyncSingleUDF("ConsignmentCount", "1", order.ExtraFields);
                            order.ExtraFields = DataAccess.SyncSingleUDF("ConsignmentSet", "1", order.ExtraFields);
                        }

                        if (Config.ParInConsignment || Config.ConsignmentBeta)
                        {
                            order.AddParInConsignment();
                        }

                    order.Save(); 
                }
                else {
                    batch.Delete ();
                } 

                // The consignment screen opens with the existing or newly saved order's id.
                var intent = new Intent (this, typeof(FullConsignmentActivity));
                intent.PutExtra ("ConsignmentOrderIdIntent", order.OrderId);
                StartActivity (intent);

                return true;
        }

        // With sales by department the batch goes to the department screen, which receives the
        // customer and batch ids instead of an order.
        if (Config.SalesByDepartment && item.ItemId == Resource.Id.makeOrdertItem) {
            var intent1 = new Intent (this, typeof(BatchDepartmentActivity));
            intent1.PutExtra ("clientIdIntent", client.ClientId);
            intent1.PutExtra ("batchIdIntent", batch.Id);
            StartActivity (intent1);
            return true;
        }

        // Only the three branches that build order13 go on to salesman selection. The order is not
        // saved in this method; GoToActivityForOrder saves it.
        Order order13 = null;
        switch (item.ItemId) {

        case Resource.Id.makeOrdertItem:
            
				// A customer over the credit limit cannot start a sales order. The batch already
				// saved stays until OnResume finds it has no orders.
				if (batch.Client.IsOverCreditLimit ()) {
					this.DisplayDialog (GetString (Resource.String.alert), GetString (Resource.String.credit_deal_over_limit));
					return true;
				}
                order13 = new Order (batch.Client, true) { OrderType = OrderType.Order };
                Logger.CreateLog("1 Created order id" + order13.OrderId.ToString());
                break;
				
        case Resource.Id.createCreditItem:
                RecordGAEvent("menu option Create Credit");
                order13 = new Order (batch.Client, true) { OrderType = OrderType.Credit };
                Logger.CreateLog("2 Created order id" + order13.OrderId.ToString());
				break;
				
        case Resource.Id.menu_quote:
                RecordGAEvent("menu option Create Quote");
                // A quote is an ordinary Order type with IsQuote set.
                order13 = new Order (batch.Client, true) { OrderType = OrderType.Order, IsQuote = true };
                Logger.CreateLog("1 Created order quote id" + order13.OrderId.ToString());
                break;

        case Resource.Id.makeLoadOrderPreSaleItem:
                ShowNoServiceDialog (batch);
                return true;
        }

			if (order13 != null) {
				SelectOrderSalesman (batch, order13);
			}

        // The base class gets a chance at items this class did not handle; if it handles one, the
        // unused batch is deleted.
        if (base.OnOptionsItemSelected (item)) {
            batch.Delete ();
            return true;
        }						

        return false;
					}

				/// <summary>
				/// Runs the location request on a pool thread and blocks that thread on the task,
				/// which keeps the UI thread free while the progress dialog is showing. Any UI
				/// change is posted back with RunOnUiThread.
				/// </summary>
				private void SetLocationToClient()
					{
						var progressDialog = ProgressDialog.Show(this,"","Getting Location...",true);

                        ThreadPool.QueueUserWorkItem(
                        new WaitCallback(delegate (object stt)
                            {
                             try {

								Xamarin.Essentials.Location location = null;

                                Task.Run(async () =>
                                {
                                    location = await LocationProvider.GetCurrentLocation();

                                    if (location != null)
                                    {
                                        // The reading is first kept as inserted coordinates. Only
                                        // after DataAccess.SendClientLocation returns true are
                                        // they copied to Latitude and Longitude and the inserted
                                        // fields reset to 0. A false result throws, which reaches
                                        // the catch below and shows the error dialog.
                                        client.InsertedLatitude = location.Latitude;
                                        client.InsertedLongitude = location.Longitude;

                                        if (DataAccess.SendClientLocation(client))
                                        {
                                            client.Latitude = client.InsertedLatitude;
                                            client.Longitude = client.InsertedLongitude;

                                            client.InsertedLatitude = 0;
                                            client.InsertedLongitude = 0;
                                        }
                                        else
                                            throw new Exception();
                                    }
                                }).Wait();
								
							}
                                catch (Exception ex)
							{
                                Logger.CreateLog(ex);
								// The progress dialog is hidden on the UI thread before the error
								// is shown.
								RunOnUiThread(() => 
                                {
									progressDialog.Hide();
								});
								RunOnUiThread(()=>
                                {
									this.DisplayDialog(GetString(Resource.String.error), "Error getting the location. Please try again later.");
								});
								return;
							}
								
							RunOnUiThread(() => 
                            {
								progressDialog.Hide();
							});
							RunOnUiThread(()=> 
                            {
							    this.DisplayDialog(GetString(Resource.String.information), "Location sent succesfully!");
							});
						}));
					}

			/// <summary>
			/// The parameters prefill the fields, so a failed validation can reopen the dialog with
			/// what the user typed. Accept copies the fields and passes them on; Cancel does
			/// nothing.
			/// </summary>
			private void SendSelfServiceInvitation(string name = "", string phone = "", string email = "")
							{
								Android.App.AlertDialog.Builder builder = new AlertDialog.Builder(this);
								builder.SetTitle("Self Service Invitation");
				
								LayoutInflater layoutInflater = LayoutInflater.From(this);
                                View view = layoutInflater.Inflate(Resource.Layout.send_invitation, null);

								EditText nameET = view.FindViewById<EditText>(Resource.Id.inv_name);
								nameET.Text = name;
								EditText phoneET = view.FindViewById<EditText>(Resource.Id.inv_phone);
								phoneET.Text = phone;
								EditText emailET = view.FindViewById<EditText>(Resource.Id.inv_email);
								emailET.Text = email;

								AlertDialog responseDialog = null;

								builder.SetView(view);
				
								builder.SetPositiveButton(GetString(Resource.String.accept), (sender1, e1) => {
									name = nameET.Text;
									phone = phoneET.Text;
									email = emailET.Text;

									// The open dialog is cancelled before validation, which may
									// open a fresh copy of it.
									if (responseDialog != null)
										responseDialog.Cancel();
				
									SendSelfServiceInvitationContinue(name, phone, email);
								});
				
								builder.SetNegativeButton(GetString(Resource.String.cancel), (sender1, e1) => {					
								});
				
								builder.SetCancelable(false);
								responseDialog = builder.Create();
								responseDialog.Show();
								responseDialog.Window.SetSoftInputMode (SoftInput.StateVisible | SoftInput.AdjustResize);
							}
				                

				/// <summary>
				/// The batch argument is replaced by a lookup. It takes the batch of an unfinished
				/// route order for this customer first, then any batch of this customer referenced
				/// by an unfinished route order, and a new saved batch when neither exists. A batch
				/// with no clock-in time gets the current time before BatchActivity opens with its
				/// id.
				/// </summary>
				public void ClockIn(Batch batch)
				{
        
        var routeEx = RouteEx.Routes.FirstOrDefault (x => x.Order != null && !x.Order.Finished && x.Order.Client.ClientId == client.ClientId);
        
        if (routeEx == null)
        {
            // Batch ids of all unfinished route orders, whatever their customer; the next line
            // keeps only this customer's batch among them.
            List<int> batchesFromRoute = RouteEx.Routes.Where (x => x.Order != null && !x.Order.Finished).Select (x=> x.Order.BatchId).ToList ();
            batch = Batch.List.FirstOrDefault (x => x.Client != null && x.Client.ClientId == client.ClientId && batchesFromRoute.Contains(x.Id));
        }
        else 
        {
            batch = Batch.List.FirstOrDefault (x => x.Id == routeEx.Order.BatchId);
        }

        if (batch == null) {
            batch = new Batch (client);
            batch.Client = client;
            batch.Save ();
        }

        // DateTime.MinValue marks a batch that was never clocked in.
        if (batch.ClockedIn == DateTime.MinValue) {
            batch.ClockedIn = DateTime.Now;
            batch.Save ();
        }

        ClearActivityState ();

        var intent = new Intent (this, typeof(BatchActivity));
            intent.PutExtra ("BatchId", batch.Id);
        StartActivity (intent);
				}

    /// <summary>
    /// Name is required, and so is at least one of email or phone. On failure the alert's callback
    /// reopens the invitation dialog with the entered values. The send runs on a pool thread, and
    /// the progress dialog is hidden in both outcomes before the result dialog appears.
    /// </summary>
    private void SendSelfServiceInvitationContinue(string name, string phone, string email)
					{
						if (string.IsNullOrEmpty (name)) {
						this.DisplayDialog (GetString (Resource.String.alert), "The Name field is mandatory", (b, c) => 
                            {
							SendSelfServiceInvitation (name, phone, email);
						});
							return;
						}
					
						if (string.IsNullOrEmpty (email) && string.IsNullOrEmpty (phone)) {
						this.DisplayDialog (GetString (Resource.String.alert), "You must enter the email or the phone", (b, c) => 
                            {
							SendSelfServiceInvitation (name, phone, email);
						});
							return;
						}
					
						var progressDialog = ProgressDialog.Show(this,"","Loading", true);

                        ThreadPool.QueueUserWorkItem(
                            new WaitCallback(delegate (object stt)
							{
						try {
							DataAccess.SendSelfServiceInvitation(client.ClientId, name, email, phone);
						}
							catch(Exception ex)
						{
                            Logger.CreateLog(ex);
							RunOnUiThread(() => 
                            {
								progressDialog.Hide();
							});
							RunOnUiThread(()=>
                            {
								this.DisplayDialog(GetString(Resource.String.error), "Error sending the invitation. Please try again." );
							});
							return;
						}
							
						RunOnUiThread(() => 
                        {
							progressDialog.Hide();
						});
							RunOnUiThread(()=> 
                        {
							this.DisplayDialog(GetString(Resource.String.information), "Invitation sent successfully");
						});
					}));
				}

			/// <summary>
			/// Builds a deep link from the gateway address, port, salesman id and customer id,
			/// separated by slashes and followed by a package name segment.
			/// </summary>
			private void LaunchSurvey()
			{
				string uri = "elmetroSurveyMain://";

                uri += Config.IPAddressGateway.ToString() + "/";

                uri += Config.Port.ToString() + "/";

                uri += Config.SalesmanId.ToString() + "/";
				uri += client.ClientId.ToString() + "/";
				uri += "com.selronex.elmetroDSD";

				  var data  = Android.Net.Uri.Parse (uri);
				  var intent = new Intent (Intent.ActionView,data);									

				  // When no installed activity can handle the link, a store page opens instead.
				  // Otherwise the survey starts with NoHistory and request code 1.
				  var list = PackageManager.QueryIntentActivities (intent, Android.Content.PM.PackageInfoFlags.MatchDefaultOnly);
				  if (list.ToList().Count == 0) {
					  this.StartActivity (new Intent (Intent.ActionView, Android.Net.Uri.Parse ("https://play.google.com/store/apps/details?id=com.selronex.laceupsurvey")));
				  } else {
					  try
					  {
						intent.SetFlags(ActivityFlags.NoHistory);
						StartActivityForResult (intent, 1);																		
					  }
					  catch(Android.Content.ActivityNotFoundException e)
					  {
                            Logger.CreateLog(e);
					  }
				  }
			}

		/// <summary>
		/// Only logs when the survey returns data with an OK result; requestCode is not checked.
		/// </summary>
		protected override void OnActivityResult (int requestCode, [GeneratedEnum] Result resultCode, Intent data)
		{
				if (data != null && resultCode == Result.Ok) {
				Logger.CreateLog("Survey finished for customer: " + client.ClientName);
				}
		}
		
					/// <summary>
					/// When the current salesman has a subsalesmen extra property, its ids select
					/// matching salesmen, sorted by name, and the user picks one; otherwise the
					/// configured salesman is used. In both cases SelectCompanyDialog follows, with
					/// a continuation that opens the order screen and a last delegate that deletes
					/// the batch and the order.
					/// </summary>
					private void SelectOrderSalesman(Batch batch, Order order) {

        var salesman = Salesman.List.FirstOrDefault (x => x.Id == Config.SalesmanId);

        if (salesman != null)
        {
            if (Config.BetaFeatures)
                DataAccessEx.UpdateInventory(order.AsPresale);

								// The ids are comma-separated; "12,15" gives "12" and "15", which
								// are compared with each salesman's Id as a string.
								string subSalesmen = DataAccess.GetSingleUDF ("subsalesmen", salesman.ExtraProperties);
								if (!string.IsNullOrEmpty (subSalesmen)) {
									string [] ids = subSalesmen.Split (',');

									var salesmen = DrameTia.Salesman.FullList.Where (x=> ids.Contains(x.Id.ToString())).OrderBy (y => y.Name).ToList();

                                    Android.App.AlertDialog.Builder builder = new AlertDialog.Builder(this);
                                    builder.SetTitle(GetString(Resource.String.select_salesman));

                                    // which starts at 0 because the first item is preselected, so
                                    // Accept without touching the list picks the first salesman.
                                    int which = 0;
                                    var array = salesmen.Select(x => x.Name.ToString()).ToArray();

                                    builder.SetSingleChoiceItems(array, 0, (sender, e) => {
                                        which = e.Which;
                                    });

                                    Android.App.AlertDialog alert12 = null;

                                    builder.SetCancelable(false);
                                    builder.SetPositiveButton(GetString(Resource.String.accept), (sender, e) => {
                                        if (which > -1)
                                        {
                                            this.SelectCompanyDialog(salesmen[which].Id, order.Client.ClientId, () => {
                                                GoToActivityForOrder(batch, order, salesmen[which].Id);
                                            }, null, () => {
                                                batch.Delete();
                                                order.Delete();
                                            });
                                        }
                                    });

                                    // Cancelling the picker deletes both the batch and the order.
                                    builder.SetNegativeButton(GetString(Resource.String.cancel), (sender, e) => {
                                        batch.Delete();
                                        order.Delete();
                                    });

                                    alert12 = builder.Create();
                                    alert12.Show();
                                    return;
								}
        }

							// With no sub-salesmen, the configured salesman id goes straight to
							// the company dialog.
							this.SelectCompanyDialog(Config.SalesmanId, order.Client.ClientId, () => {
								GoToActivityForOrder(batch, order, Config.SalesmanId);
							}, null, () => {
							batch.Delete();
                            order.Delete();
						});
					}

					/// <summary>
					/// Picks the target screen from the order type and template settings. It then
					/// stamps the batch id, presale flag, company and salesman on the order and
					/// saves it before starting the screen that receives its id.
					/// </summary>
					void GoToActivityForOrder(Batch batch, Order order, int salesmanId) {

							Intent intent;
							if (order.OrderType == OrderType.Credit || order.OrderType == OrderType.Return) {
							intent = new Intent (this, DataAccess.ActivityProvider.CreateActivity ("OrderCreditActivity").GetType());
							} else if (Config.UseFullTemplateForClient(client) && !client.AllowOneDoc) {

								// The order and its paired credit share a new RelationUniqueId in
								// the "N" format, 32 hex digits with no hyphens. The credit is
								// saved at once and passed as creditId alongside orderId.
								order.RelationUniqueId = Guid.NewGuid().ToString("N");

                                var credit = new Order(batch.Client, true) { OrderType = OrderType.Credit };
                                credit.BatchId = batch.Id;
                                credit.AsPresale = true;
                                credit.RelationUniqueId = order.RelationUniqueId;

                                // With more than one company the credit takes the selected
                                // company's name and id; otherwise its company name is empty.
                                if (CompanyInfo.Companies.Count > 1)
                                {
                                    credit.CompanyName = CompanyInfo.SelectedCompany.CompanyName;
                                    credit.CompanyId = CompanyInfo.SelectedCompany.CompanyId;
                                }
                                else
                                {
                                    credit.CompanyName = string.Empty;
                                }

                                credit.Save();

								intent = new Intent(this, typeof(SuperOrderTemplateActivity));

								intent.PutExtra("creditId", credit.OrderId);
							} else {
							intent = new Intent (this, DataAccess.ActivityProvider.CreateActivity ("OrderDetailsActivity", order.Client).GetType());
							}

						intent.PutExtra ("orderId", order.OrderId);
							intent.PutExtra ("asPresale", "1");

							order.BatchId = batch.Id;
							order.AsPresale = true;

        // With more than one company the selected company is copied onto the order. When that
        // company has a logo, the logo and its sizes are copied into Config.
        if (CompanyInfo.Companies.Count > 1)
        {
            order.CompanyName = CompanyInfo.SelectedCompany.CompanyName;
            order.CompanyId = CompanyInfo.SelectedCompany.CompanyId;

            var compInfo = CompanyInfo.SelectedCompany;

            if (compInfo == null)
                compInfo = CompanyInfo.Companies.Where(x => x.IsDefault).FirstOrDefault();

            string logo = null;

            if (compInfo != null)
                logo = compInfo.CompanyLogo;

            if (!string.IsNullOrEmpty(logo))
            {
                Config.CompanyLogoSize = compInfo.CompanyLogoSize;
                Config.CompanyLogoWidth = compInfo.CompanyLogoWidth;
                Config.CompanyLogo = compInfo.CompanyLogo;
                Config.CompanyLogoHeight = compInfo.CompanyLogoHeight;
            }
        }
        else
        {
            order.CompanyName = string.Empty;
        }

                            // The salesman id chosen in SelectOrderSalesman is stored on the order
                            // just before it is saved.
                            order.SalesmanId = salesmanId;
							order.Save ();
							StartActivity (intent);
					}

    /// <summary>
    /// Returns false with a reason when the order cannot be created. msg starts as the general
    /// error text, which is the message the due-invoice check reports.
    /// </summary>
    private bool CanCreateOrder (int itemId, out string msg)
        {
            msg = GetString (Resource.String.general_error_message);

            // Only consignment, par consignment and plain order items are checked against due
            // invoices.
            if (itemId == Resource.Id.consignment || itemId == Resource.Id.parconsignment || itemId == Resource.Id.makeOrdertItem) {
                if (Config.CheckDueInvoicesInCreateOrder || Config.CheckDueInvoicesQtyInCreateOrder > 0) {
                    int dueInvoices = 0;
                    // An invoice counts as due when it has a positive balance, its due date is
                    // before today, and no pending payment (one with an empty OrderId) covers it
                    // in full. With a balance of 100 and payment components of 60 and 30, the 90
                    // paid is less than 100, so it counts; components totalling 100 would not.
                    foreach (var item in openInvoices) {
                        if (item.Balance <= 0)
                            continue;

                        if (item.DueDate >= DateTime.Today)
                            continue;
                        
                        var payment = InvoicePayment.List.FirstOrDefault (x => string.IsNullOrEmpty (x.OrderId) && 
                                             x.Invoices().FirstOrDefault(y => y.InvoiceId == item.InvoiceId) != null);

                        if (payment == null) {
                            dueInvoices++;
                            continue;
                        }

                        if (payment != null)
                        {
                            var amount = payment.Components.Sum(x => x.Amount);
                            if (amount < item.Balance)
                            {
                                dueInvoices++;
                                continue;
                            }
                        }
                    }

                    // A quantity of 0 means a single due invoice blocks. With a quantity of 3, two
                    // due invoices pass and three block.
                    if (Config.CheckDueInvoicesQtyInCreateOrder == 0 && dueInvoices > 0)
                        return false;

                    if (Config.CheckDueInvoicesQtyInCreateOrder > 0 && dueInvoices >= Config.CheckDueInvoicesQtyInCreateOrder)
                        return false;
                }
            }

            // Looks among enabled providers for a fine one, then a coarse one. Finding none, or
            // only the passive provider, is logged and blocks the order only when location is
            // mandatory. Any exception here allows the order.
            if (Config.UseLocation) 
			{
				try
				{
					var locationManager = (LocationManager)GetSystemService(Context.LocationService);

					Criteria fineProviderCriteria = new Criteria();
					fineProviderCriteria.PowerRequirement = Power.Medium;
					fineProviderCriteria.Accuracy = Accuracy.Fine;

					Criteria coarseProviderCriteria = new Criteria();
					coarseProviderCriteria.PowerRequirement = Power.Medium;
					coarseProviderCriteria.Accuracy = Accuracy.Coarse;

					string provider = locationManager.GetBestProvider(fineProviderCriteria, true);

					if(provider == null)
						provider = locationManager.GetBestProvider(coarseProviderCriteria, true);

					if(provider == null || provider == LocationManager.PassiveProvider)
					{
                        Logger.CreateLog("Template, Error getting location updates with LocationManager.GpsProvider");

						if(Config.LocationIsMandatory)
						{
							msg = GetString(Resource.String.you_must_enable_llocation_service);
							return false;
						}
					}						
					}
                catch
                {
                    return true;
                }
				}						
			
            return true;
        }

    /// <summary>
    /// With image capture, a finished no-service order is saved at once with the last known
    /// coordinates, and NoServiceActivity takes over. Otherwise the user picks a reason; with no
    /// reasons configured, the free-text observations dialog is used instead.
    /// </summary>
    private void ShowNoServiceList(Batch batch) 
					{
        if (Config.CaptureImages) {
            var order = new Order (batch.Client, true) { OrderType = OrderType.NoService };
            order.BatchId = batch.Id;
            order.Finished = true;
            order.AsPresale = true;
            order.Latitude = DataAccess.LastLatitude;
            order.Longitude = DataAccess.LastLongitude;

            order.Save ();

            var intent = new Intent (this, typeof(NoServiceActivity));
            intent.PutExtra ("orderId", order.OrderId);
            StartActivity (intent);
        }
        else {
            List<Reason> reasons = Reason.GetReasonsByType (ReasonType.No_Service);
            if (reasons.Count == 0) {
                ShowNoServiceDialog (batch);
                return;
            }

          var reasonsDescriptionArray = reasons.Select(x => x.Description).ToList();

            AlertDialog.Builder builder = new AlertDialog.Builder(this);
                    builder.SetTitle(GetString(Resource.String.reason));

             // which = -1 means nothing is preselected, and Accept without a choice deletes the
             // batch. The dialog is cancelable, and dismissing it runs neither button, so the
             // batch stays until OnResume finds it has no orders.
             var which = -1;

             builder.SetSingleChoiceItems (reasonsDescriptionArray.ToArray (), which, (sender1, e1) => {
                which = e1.Which;
            });
                    builder.SetPositiveButton(GetString(Resource.String.accept), (sender1, e1) => {
                        if (which != -1 && which < reasons.Count) {
                            CreateNoService(batch, reasons[which].Id, reasons[which].Description);
                        }
                        else {
                            batch.Delete ();
                        }
                    });

                    builder.SetNegativeButton(GetString(Resource.String.cancel), (sender1, e1) => {
                        batch.Delete ();
                    });

                    builder.SetCancelable(true);
                    var alert = builder.Create();
                        alert.Show();
        }
					}

    /// <summary>
    /// Asks for observations text; reasonId is 0 when the caller gives no reason.
    /// </summary>
    private void ShowNoServiceDialog (Batch batch, int reasonId = 0) 
					{
						LayoutInflater layoutInflater = LayoutInflater.From(this);
                        View view = layoutInflater.Inflate(Resource.Layout.dialog_with_one_value, null);

						AlertDialog.Builder DialogBuilder = new AlertDialog.Builder(this);
						DialogBuilder.SetView(view);
				
						TextView ObservationsInfo = (TextView)view.FindViewById(Resource.Id.dialogOneValueBody);
						ObservationsInfo.Text = GetString(Resource.String.Observations);

        EditText userInput = (EditText)view.FindViewById(Resource.Id.dialog_input);
                        userInput.Text = "";
                        userInput.SetLines(2);
                        userInput.SetMinLines(2);
                        userInput.SetMaxLines(2);
				
						DialogBuilder.SetCancelable(false);

                AlertDialog alert = null;

                DialogBuilder.SetNegativeButton(GetString(Resource.String.cancel), (sender1, e1) => 
                {
                    batch.Delete ();
                });
                DialogBuilder.SetPositiveButton(GetString(Resource.String.accept), (sender, e) => 
                {
							// An empty comment shows an alert and deletes the batch instead of
							// creating the order.
							if (string.IsNullOrEmpty (userInput.Text)) {
                        this.DisplayDialog (GetString(Resource.String.alert), GetString(Resource.String.you_have_made_no_comment));
                        batch.Delete ();
								return;
							}

                             CreateNoService(batch, reasonId, userInput.Text);
					});					

				alert = DialogBuilder.Create();
				alert.SetCancelable(false);
				alert.Show();
				alert.Window.SetSoftInputMode (SoftInput.StateVisible | SoftInput.AdjustResize);
					}

        /// <summary>
        /// Saves a finished no-service order with a printed id, reason, comment and last known
        /// coordinates, then locks and clocks out the batch. A batch still without orders is
        /// deleted. In presale the order is attached to the first of today's route stops for this
        /// customer. This screen's saved state is then removed and the app returns to the main
        /// screen.
        /// </summary>
        private void CreateNoService(Batch batch, int reasonId, string comment)
        {
            var order = new Order(batch.Client, true) { OrderType = OrderType.NoService };
            Logger.CreateLog("3 Created order id" + order.OrderId.ToString());
            order.BatchId = batch.Id;
            order.Comments = comment;
            order.Finished = true;
            order.AsPresale = true;
            order.Latitude = DataAccess.LastLatitude;
            order.Longitude = DataAccess.LastLongitude;
            
            order.PrintedOrderId = InvoiceIdProvider.CurrentProvider().GetId(order);

            order.ReasonId = reasonId;

            order.Save();

            batch.Status = BatchStatus.Locked;
            batch.ClockedOut = DateTime.Now;
            batch.Save();

            if (batch.Orders().Count == 0)
                batch.Delete();

            if (Config.PreSale)
            {

                // Only today's stops are searched, comparing dates without their time part.
                var route = RouteEx.Routes.Where(x => x.Date.Date == DateTime.Today);
                foreach (var rou in route)
                {
                    if (rou.Client != null && rou.Client.ClientId == batch.Client.ClientId)
                    {
                        rou.AddOrderToStop(order.UniqueId);
                        break;
                    }
                }
            }

          var state = ActivityState.GetState(GetType().FullName);

            if (state != null)
                ActivityState.RemoveState(state);

            GoBackToMainActivity();
        }

        /// <summary>
        /// Finds the batch behind the first route stop with an unfinished, batched order for this
        /// customer; with none, nothing is printed and an empty string is returned. Orders missing
        /// a printed id get one and are saved before printing. Each order prints qty times, and any
        /// failed print makes the result the general error message; an empty string means success.
        /// </summary>
        string PrintOrder(int qty)
                {            
            Batch batch = null;

            foreach (var item in RouteEx.Routes) {
                if (item.Order != null && item.Order.BatchId > 0 && !item.Order.Finished && item.Order.Client.ClientId == client.ClientId) {
                    batch = Batch.List.FirstOrDefault (x => x.Client != null && x.Id == item.Order.BatchId);
                    break;
                }
            }

            if (batch == null)
                return string.Empty;

            bool res = true;

            var printer = PrinterProvider.CurrentPrinter();

            foreach (var order in batch.Orders()) {
                if (string.IsNullOrEmpty (order.PrintedOrderId)) {
                    order.PrintedOrderId = InvoiceIdProvider.CurrentProvider().GetId(order);
                    order.Save ();
                }

                for (var i = 0; i < qty; i++)
                {
                    if (!printer.PrintOrder(order, true))
                        res = false;
                }
            }
            
            if (!res)
                return GetString(Resource.String.general_error_message);

            return string.Empty;
        }

        /// <summary>
        /// Prints the customer statement once, whatever qty is, and returns results the same way as
        /// PrintOrder.
        /// </summary>
        private string PrintStatement(int qty)
        {
            var printer = PrinterProvider.CurrentPrinter();
            if (!printer.PrintClientStatement(client))
                return GetString(Resource.String.general_error_message);

            return string.Empty;
        }

        /// <summary>
        /// Distance is in miles and compared to DistanceToOrder; with a limit of 1 and a distance
        /// of 2.6, the dialog says 3 miles. Yes sets keepGoing and replays the item through
        /// OnOptionsItemSelected, which now skips the distance check. A distance within the limit
        /// does the same at once.
        /// </summary>
        private void CheckDistance(IMenuItem item)
        {            
            if (location != null && currentLocation != null)
            {
                double distance = Xamarin.Essentials.Location.CalculateDistance(currentLocation, location, DistanceUnits.Miles);

                if (distance > Config.DistanceToOrder)
                {
                    this.DisplayDialog(GetString(Resource.String.dialog_warning), "You are " + Math.Round(distance, 0).ToString() + " miles from this client. Would you like to proceed?", false, GetString(Resource.String.yes), GetString(Resource.String.no), (b, c) =>
                    {
                        keepGoing = true;
                        OnOptionsItemSelected(item);
                    }, (b, c) =>
                    {
                        keepGoing = false;
                        return;
                    });
                }
                else
                {
                    keepGoing = true;
                    OnOptionsItemSelected(item);
                }
            }
        }

        /// <summary>
        /// Saves this screen with the customer id in ActivityState the first time it starts. Detail
        /// rows are refreshed when the customer's info was flagged as changed, and the flag is then
        /// cleared.
        /// </summary>
        protected override void OnStart ()
					{
						base.OnStart ();

        ActivityState state = ActivityState.GetState (GetType ().FullName);

        if (state == null) {
            state = new ActivityState ();
            state.ActivityType = GetType ().FullName;
            state.State [ClientIdIntent] = client.ClientId.ToString ();
            ActivityState.AddState (state);
        }

        if (client.ChangedInfo) {
            clientDetailsAdapter.NotifyDataSetChanged ();
            client.ChangedInfo = false;
        }
					}

    /// <summary>
    /// Each return to the screen deletes this customer's batches that have no orders, which removes
    /// batches left by abandoned menu flows. It then rebuilds the order list and refreshes the
    /// details before LoadNextActivity.
    /// </summary>
    protected override void OnResume ()
					{
						base.OnResume ();

        
        try {
             var batches = Batch.List.Where (x => x.Client.ClientId == client.ClientId).ToList ();

                        foreach (var batch in batches) {
                     if (batch.Orders().Count == 0) {
                  batch.Delete ();
                         }
                        }
        }
        catch(Exception ex)
        {
            Logger.CreateLog(ex.ToString());
        }
			
        SetupClientOrdersList ();

        clientDetailsAdapter.NotifyDataSetChanged ();

        LoadNextActivity ();

        // When the app must stay online, a test connection sends "HELO" on a pool thread. A
        // failure sets res, and the finally block, which runs even after the catch returns, shows
        // a warning whose button returns to the main screen.
        if (Config.MustBeOnlineAlways)
        {
            var progressD = ProgressDialog.Show(this, GetString(Resource.String.loading), "Connecting...", true);

            string res = null;

            ThreadPool.QueueUserWorkItem(
                new WaitCallback(delegate(object state9)
                {
                    try
                    {
                        using (var netAccess = new NetAccess())
                        {
                            netAccess.OpenConnection();
                            netAccess.WriteStringToNetwork("HELO");
                        }
                    }
                    catch (Exception exc)
                    {
                        RunOnUiThread(() =>
                        {
                            progressD.Hide();
                        });

                        res = "error";
                        Logger.CreateLog(exc.ToString());
                        return;
                    }
                    finally
                    {
                        // res is set only in the catch, so a successful connection just hides the
                        // progress dialog.
                        if (!string.IsNullOrEmpty(res))
                        {
                            RunOnUiThread(() =>
                            {
                                this.DisplayDialog("Warning", "The systems need connectivity to work!", (b, c) => 
                                {
                                    GoBackToMainActivity();
                                });
                            });
                        }

                        RunOnUiThread(() =>
                        {
                            progressD.Hide();
                        });
                    }
                }));
        }
    }

				/// <summary>
				/// Unhooks the click handlers added in InitializeActivity, disposes the views,
				/// clears their references and forces a garbage collection.
				/// </summary>
				protected override void OnDestroy ()
					{
						base.OnDestroy ();

        if (clientDetailsList != null) {
            clientDetailsList.ItemClick -= ClientDetailClicked;
            clientDetailsList.Dispose ();
        }

        clientDetailsList = null;

        if (invoiceList != null) {
            invoiceList.ItemClick -= InvoiceList_ItemClick;
            invoiceList.Dispose ();
        }

        invoiceList = null;

        if (OrderList != null) {
            OrderList.ItemClick -= OrderList_ItemClick;
            OrderList.Dispose ();
        }

        OrderList = null;

        transactionLayout.Dispose ();
        transactionLayout = null;

        invoiceLayout.Dispose ();
        invoiceLayout = null;

        Logger.CreateLog ("ClientDetailsActivity destroyed");

        System.GC.Collect ();
    }

    protected override void OnStop()
        {
						base.OnStop ();
        Logger.CreateLog ("ClientDetailsActivity OnStop");
    }

    /// <summary>
    /// Back removes this screen's saved state so it is not restored later, then lets the base class
    /// handle the key.
    /// </summary>
    public override bool OnKeyDown (Keycode keyCode, KeyEvent e)
        {
        if (keyCode == Keycode.Back) {
            ActivityState state = ActivityState.GetState (GetType ().FullName);

            if (state != null)
                ActivityState.RemoveState (state);
            
            Logger.CreateLog ("ClientDetailsActivity OnKeyDown");
        }
			
						return base.OnKeyDown (keyCode, e);
					}

				/// <summary>
				/// Routes a tapped batch by the first order found for it in Order.Orders. Presale
				/// orders open the screen for their type; other batches open the quote screen or,
				/// after clock-in, BatchActivity.
				/// </summary>
				private void BatchSelected (Batch batch)
					{			
        Order order = Order.Orders.FirstOrDefault (x => x.BatchId == batch.Id);
        if (order != null && order.AsPresale) {

            // No-service orders open only when image capture is on; otherwise the tap does
            // nothing.
            if (order.OrderType == OrderType.NoService) {
                if (Config.CaptureImages) {
                    var intenta = new Intent (this, typeof(NoServiceActivity));
                    intenta.PutExtra ("orderId", order.OrderId);
                    StartActivity (intenta);
                }
				
                return;
            }

            // Consignment batches reopen the consignment screen with their order's id.
            if (order.OrderType == OrderType.Consignment) {
                var intenta = new Intent (this, typeof(FullConsignmentActivity));
                intenta.PutExtra ("ConsignmentOrderIdIntent", order.OrderId);
                this.StartActivity (intenta);
                return;
            }

            // For full-template customers without AllowOneDoc, the template screen needs both an
            // order and a credit. A batch with one order gets the missing counterpart created with
            // the same RelationUniqueId. A batch with several orders passes the ids it finds, and
            // the last order of each type wins.
            if (!order.IsProjection && Config.UseFullTemplateForClient(client) && !client.AllowOneDoc) {
                Intent intenta = new Intent(this, typeof(SuperOrderTemplateActivity));					

						if (batch.Orders().Count == 1) {
							if (order.OrderType == OrderType.Order) {
                                var creditorder = new Order(batch.Client, true) { OrderType = OrderType.Credit };
                                creditorder.BatchId = batch.Id;
                                creditorder.AsPresale = true;
                                creditorder.RelationUniqueId = order.RelationUniqueId;

                                if (CompanyInfo.Companies.Count > 1)
                                {
                                    creditorder.CompanyName = CompanyInfo.SelectedCompany.CompanyName;
                                    creditorder.CompanyId = CompanyInfo.SelectedCompany.CompanyId;
                                }
                                else
                                {
                                    creditorder.CompanyName = string.Empty;
                                }

                                creditorder.Save();

                                intenta.PutExtra("creditId", creditorder.OrderId);
								intenta.PutExtra("orderId", order.OrderId);
							} else if (order.OrderType == OrderType.Credit) {
                            var ord = new Order(batch.Client, true) { OrderType = OrderType.Order };
                                ord.BatchId = batch.Id;
                                ord.AsPresale = true;
                                ord.RelationUniqueId = order.RelationUniqueId;

                                if (CompanyInfo.Companies.Count > 1)
                                {
                                    ord.CompanyName = CompanyInfo.SelectedCompany.CompanyName;
                                    ord.CompanyId = CompanyInfo.SelectedCompany.CompanyId;
                                }
                                else
                                {
                                    ord.CompanyName = string.Empty;
                                }

                                ord.Save();

                                intenta.PutExtra("orderId", ord.OrderId);
                                intenta.PutExtra("creditId", order.OrderId);
							}
						} else {
							var orders = batch.Orders ();
							foreach (var item in orders) {
								if (item.OrderType == OrderType.Credit)
									intenta.PutExtra("creditId", item.OrderId);
                                else if (item.OrderType == OrderType.Order)
									intenta.PutExtra("orderId", item.OrderId);
							}
						}

						intenta.PutExtra ("asPresale", "1");
                StartActivity(intenta);
						return;
            }

            // Department sales reopen the department screen for the whole batch.
            if (Config.SalesByDepartment)
            {
                var intenta = new Intent(this, typeof(BatchDepartmentActivity));
                intenta.PutExtra("clientIdIntent", client.ClientId);
                intenta.PutExtra("batchIdIntent", batch.Id);
                StartActivity(intenta);
                return;
            }

            Intent intent;

            // Credits and returns use the credit screen; any other type uses the order details
            // screen chosen for the customer.
            if (order.OrderType == OrderType.Credit || order.OrderType == OrderType.Return)
            {
                intent = new Intent(this, DataAccess.ActivityProvider.CreateActivity("OrderCreditActivity").GetType());
            }
            else
            {
                intent = new Intent(this, DataAccess.ActivityProvider.CreateActivity("OrderDetailsActivity", order.Client).GetType());
            }

            intent.PutExtra("orderId", order.OrderId);
            intent.PutExtra("asPresale", "1");

            StartActivity(intent);
            return;					
        }

        if (order.OrderType == OrderType.Quote) {
            var intent = new Intent(this, typeof(QuoteActivity));
            intent.PutExtra("orderId", order.OrderId);
            StartActivity(intent);
            return;
        }

        // A batch never clocked in (ClockedIn is DateTime.MinValue) asks for confirmation and
        // stamps the time before opening; a clocked-in batch opens at once.
        if (batch.ClockedIn == DateTime.MinValue)
        {
            this.DisplayDialog(GetString(Resource.String.dialog_warning), GetString(Resource.String.are_you_sure_delivery), false, GetString(Resource.String.yes), GetString(Resource.String.no), (sender1, e1) =>
                {

                    batch.ClockedIn = DateTime.Now;
                    batch.Save();

                    ClearActivityState();

                    var intent = new Intent(this, typeof(BatchActivity));
                    intent.PutExtra("BatchId", batch.Id);
                    StartActivity(intent);
                }, null);
        }
        else
        {
            ClearActivityState();

            var intent = new Intent(this, typeof(BatchActivity));
            intent.PutExtra("BatchId", batch.Id);
            StartActivity(intent);
        }
					}

        /// <summary>
        /// Removes any saved BatchActivity state before a BatchActivity is opened with a new batch
        /// id.
        /// </summary>
        private void ClearActivityState()
					{
        ActivityState state = ActivityState.States.FirstOrDefault (x => x.ActivityType == typeof(BatchActivity).FullName);
						if (state != null) {
            ActivityState state1 = ActivityState.GetState (typeof(BatchActivity).FullName);
							if (state1 != null)
               ActivityState.RemoveState (state1);
						}
					}

				private void InvoiceSelected(Invoice invoice)
					{
						var intent = new Intent (this, typeof(InvoiceDetailsActivity));
						intent.PutExtra ("invoiceId", invoice.InvoiceId);
						StartActivity (intent);
					}

    /// <summary>
    /// An empty status means there is nothing to check. Any value other than "a", in any letter
    /// case, shows the invalid_alcohol_license alert.
    /// </summary>
    private void CheckCustomerLicense ()
					{
        string licStatus = client.LicenseStatus;

        if (string.IsNullOrEmpty (licStatus)) {
            return;
        }

        if (licStatus.ToLowerInvariant () != "a") {
            this.DisplayDialog (GetString(Resource.String.alert),GetString(Resource.String.invalid_alcohol_license));
         }
    }

    #region Adapters

    /// <summary>
    /// Rows for clientDetailsList: six fixed rows, an optional time-window row, then one row per
    /// extra property.
    /// </summary>
    class ClientDetailsAdapter : BaseAdapter {

        DrameTia.Client client;
        Activity activity;

        public ClientDetailsAdapter (Activity context, DrameTia.Client client)
            : base ()
						{
            this.activity = context;
            this.client = client;
        }

        /// <summary>
        /// For example, a time window and three extra properties give 6 + 1 + 3 = 10 rows.
        /// </summary>
        public override int Count {
            get {
                int baseCount = 6;
                if (client.StartTimeWindows1 != DateTime.MinValue)
                {
                    baseCount++;
                }

                if (client.ExtraProperties != null)
                    return baseCount + client.ExtraProperties.Count;
                else
                    return baseCount;
            }
        }

        public override Java.Lang.Object GetItem (int position)
						{
            return null;
        }

        public override long GetItemId (int position)
						{
            // The position doubles as the id; the click handler works from positions alone.
            return position;
        }

        public override View GetView (int position, View convertView, ViewGroup parent)
						{
            // Recycled rows are reused, so each fixed row sets the visibility of both of its views
            // explicitly.
            var view = convertView ?? activity.LayoutInflater.Inflate (Resource.Layout.customer_vendor_detail_item, parent, false);
            TextView textView = view.FindViewById<TextView> (Resource.Id.textView1);
            ImageView imageView = view.FindViewById<ImageView> (Resource.Id.imageView1);
            imageView.Visibility = ViewStates.Visible;

            switch (position) {
                //name
            case 0:
                textView.Text = client.ClientName;
                textView.SetTextColor (new Color (3, 121, 203));
                textView.SetTypeface (null, Android.Graphics.TypefaceStyle.Bold);
                imageView.Visibility = ViewStates.Invisible;
                textView.Visibility = ViewStates.Visible;
                break;
                                
                                
                //contact
            case 1:
                textView.Text = activity.GetString (Resource.String.contact) + client.ContactName;
                imageView.SetImageResource (Resource.Drawable.user);
                textView.Visibility = ViewStates.Visible;
                imageView.Visibility = ViewStates.Visible;
                break;
                                
                //address
            case 2:
                textView.Text = activity.GetString (Resource.String.address2) + client.ShipToAddress.Replace ("|", " ");
                imageView.SetImageResource (Resource.Drawable.address);
                textView.Visibility = ViewStates.Visible;
                imageView.Visibility = ViewStates.Visible;
                break;
                                
                //phone
            case 3:
                textView.Text = activity.GetString (Resource.String.phone_number) + client.ContactPhone;
                imageView.SetImageResource (Resource.Drawable.contacts);
                textView.Visibility = ViewStates.Visible;
                imageView.Visibility = ViewStates.Visible;
                break;
                                
                //balance
            case 4:

                    // Balance is hidden when prices or invoices are hidden; Gone removes the row's
                    // content from the layout.
                    if (Config.HidePriceInTransaction || Config.HideInvoicesAndBalance) {
                        textView.Visibility = ViewStates.Gone;
                        imageView.Visibility = ViewStates.Gone;
                    }
                    else {
                        // The open balance shown is the stored OpenBalance plus the total of this
                        // customer's finished orders, minus the total of recorded payments. For
                        // example 500 + 120 − 200 = 420, formatted as currency in the current
                        // culture.
                        List<Order> ordersFinished = DrameTia.Order.Orders.Where (x => x.Client == client && x.Finished).ToList ();

                        double ordersTotal = ordersFinished.Sum (x => x.OrderTotalCost ());

                        double balance = client.OpenBalance + ordersTotal;

                        List<InvoicePayment> payments = DrameTia.InvoicePayment.List.Where (x => x.Client.ClientId == client.ClientId).ToList ();
                        double payTotal = payments.Sum (x => x.TotalPaid);

                        balance -= payTotal;

                        textView.Visibility = ViewStates.Visible;
                        imageView.Visibility = ViewStates.Visible;

                        textView.Text = activity.GetString (Resource.String.open_balance) + balance.ToString ("C", System.Globalization.CultureInfo.CurrentCulture);
                        imageView.SetImageResource (Resource.Drawable.dollar);
                    }

                break;

                //Price notes
                case 5:
                string notesStr;

                //si tiene notas nuevas use ese campo, sino use el campo que viene del host
                if (!string.IsNullOrEmpty (client.Notes))
                    notesStr = client.Notes;
                else
                    notesStr = client.Comment;
                                    
                textView.Visibility = ViewStates.Visible;
                imageView.Visibility = ViewStates.Visible;
                textView.Text = activity.GetString (Resource.String.notes) + notesStr;
                imageView.SetImageResource (Resource.Drawable.notes);
                break;

                //Window time
                default:
                imageView.Visibility = ViewStates.Invisible;
                // Position 6 is the time window when one is set; otherwise positions from 6 map to
                // ExtraProperties. With a window, position 7 reads ExtraProperties[0].
                if ((position == 6 && client.StartTimeWindows1 != DateTime.MinValue))
                {
                    textView.Text = string.Format(activity.GetString(Resource.String.avaliable_from_to), client.StartTimeWindows1.ToShortTimeString(), client.EndTimeWindows1.ToShortTimeString());
                }                    
                else
                {
                    int basePos = 6;
                    if (client.StartTimeWindows1 != DateTime.MinValue)
                    {
                        basePos++;
                    }
                    var prop = client.ExtraProperties[position - basePos];
                    // prodsort and duns properties keep their row but show no text.
                    if (prop.Item1.ToLowerInvariant() == "prodsort" || prop.Item1.ToLowerInvariant() == "duns")
                        textView.Text = "";
                    else
                        textView.Text = prop.Item1 + ": " + prop.Item2;
                }
                break;
         }
            return view;
        }
    }

    /// <summary>
    /// Rows for OrderList, one per batch, each listing that batch's orders.
    /// </summary>
    class ClientOrdersAdapter : BaseAdapter {
        Activity activity;

        public List<Batch> Batches { get; set; }

        public ClientOrdersAdapter (Activity context, List<Batch> batches)
            : base ()
            {
            this.activity = context;
            this.Batches = batches;
        }

        public override int Count {
            get { return Batches.Count; }
        }

        public override Java.Lang.Object GetItem (int position)
            {
            return null;
        }

        public override long GetItemId (int position)
        {
            // Item ids are batch ids, but the click handler indexes by position.
            return Batches [position].Id;
        }

        public override View GetView (int position, View convertView, ViewGroup parent)
    {
            var view = convertView ?? activity.LayoutInflater.Inflate (Resource.Layout.client_detail_orders_row, parent, false);
            var orderList = view.FindViewById<LinearLayout> (Resource.Id.orderList);
            var TitleTextView = view.FindViewById<TextView> (Resource.Id.clientLabel);

            Batch batch = Batches [position];

            // A recycled row still holds the previous batch's order lines, so all children are
            // removed and the title view is added back before the new lines.
            orderList.RemoveAllViewsInLayout ();
            orderList.AddView (TitleTextView);

            var orders = batch.Orders ();

            // A batch with any delivery order puts the load sheet label before the customer name.
            if (orders.Any(x=> x.IsDelivery))
            {
                TitleTextView.Text = activity.GetString(Resource.String.loadSheetPreSale) + ": " + batch.Client.ClientName;
            }
            else
            {
                TitleTextView.Text = batch.Client.ClientName;
            }

                foreach (var order in orders) {
                    LinearLayout linearlayout = new LinearLayout (activity);
                    linearlayout.LayoutParameters = new ViewGroup.LayoutParams (ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);

                    // Weights of 6, 4 and 2 out of 12 split each line among type, amount and
                    // status.
                    linearlayout.WeightSum = 12;

            LinearLayout.LayoutParams paramsTypeTv = new LinearLayout.LayoutParams (ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent);
                    paramsTypeTv.Weight = 6;
                    TextView TypeTextView = new TextView (activity);
                    TypeTextView.LayoutParameters = paramsTypeTv;
                    TypeTextView.Text = GetTypeString (order);

					LinearLayout.LayoutParams paramsDetailTv = new LinearLayout.LayoutParams (ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent);
                paramsDetailTv.Weight = 4;
                    TextView PriceTextView = new TextView (activity);
                    PriceTextView.LayoutParameters = paramsDetailTv;
                    PriceTextView.Text = activity.GetString (Resource.String.amount) + order.OrderTotalCost ().ToString ("C");

                    LinearLayout.LayoutParams paramsLabelTv = new LinearLayout.LayoutParams (ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent);
                paramsLabelTv.Weight = 2;
                    TextView StateTextView = new TextView (activity);
                    StateTextView.LayoutParameters = paramsLabelTv;
                    StateTextView.Text = activity.GetString (Resource.String.void_uppercase);

                // An autosizing failure is only logged, and the line still renders.
                try
                {
                    StateTextView.SetTextColor(Color.Red);
                    StateTextView.SetTypeface(StateTextView.Typeface, Android.Graphics.TypefaceStyle.Bold);
                    StateTextView.SetMaxLines(1);                    

                            StateTextView.SetAutoSizeTextTypeWithDefaults(Android.Widget.AutoSizeTextType.Uniform);
                }
			catch(Exception ex)
                {
                    Logger.CreateLog("Error autosizing in client details => " + ex.Message);
                }


                // Status order: reshipped, then voided, then finished. Any other order hides the
                // status cell but keeps its space, because it is Invisible rather than Gone.
                if (order.Reshipped) {
                        StateTextView.SetTextColor (Color.Purple);
				StateTextView.Text = activity.GetString (Resource.String.reshipped);
                } else if (order.Voided) {
                        StateTextView.SetTextColor (Color.Red);
                StateTextView.Text = activity.GetString(Resource.String.void_uppercase);
                } else if (order.Finished) {
                        StateTextView.SetTextColor (Color.Green);
				StateTextView.Text = activity.GetString (Resource.String.finished);
                        } else {
                            StateTextView.Visibility = ViewStates.Invisible;
                        }

                        // Hiding prices keeps the amount's space in the line, also through
                        // Invisible.
                        if (Config.HidePriceInTransaction) {
                            PriceTextView.Visibility = ViewStates.Invisible;
                        }

                linearlayout.AddView (TypeTextView);
                linearlayout.AddView (PriceTextView);
                linearlayout.AddView (StateTextView);
                orderList.AddView (linearlayout);                        
					}

            return view;
					}

        /// <summary>
        /// Labels an order by type and appends " #: id" when it has a printed id. Presale orders
        /// and unfinished deliveries use the plain label, and others use the invoicePreSale,
        /// creditPreSale or returnPreSale resource. No-service labels never include the id.
        /// </summary>
        private string GetTypeString (Order item)
						{
            string printedOrderId = string.IsNullOrEmpty (item.PrintedOrderId) ? "" : " #: " + item.PrintedOrderId;

            if (item.OrderType == OrderType.Order) {
                if (item.AsPresale || (item.IsDelivery && !item.Finished)) {
                            if (item.IsQuote)
                                return this.activity.GetString(Resource.String.@__quote) + printedOrderId;
                            return this.activity.GetString (Resource.String.order) + printedOrderId;
                } else {
                            return this.activity.GetString(Resource.String.invoicePreSale) + printedOrderId;
                }
                            }

            if (item.OrderType == OrderType.Consignment) {
                if (item.AsPresale || (item.IsDelivery && !item.Finished)) {
                    return this.activity.GetString (Resource.String.order) + printedOrderId;
                } else {
                    return this.activity.GetString(Resource.String.invoicePreSale) + printedOrderId;
                }
            }

            if (item.OrderType == OrderType.Credit) {
                if (item.AsPresale || (item.IsDelivery && !item.Finished)) {
                        return this.activity.GetString (Resource.String.credit) + printedOrderId;
                    } else {
                        return this.activity.GetString (Resource.String.creditPreSale) + printedOrderId;
                }
            }
                        
            if (item.OrderType == OrderType.Return) {
                if (item.AsPresale || (item.IsDelivery && !item.Finished)) {
                        return this.activity.GetString (Resource.String.returnString) + printedOrderId;
                    } else {
                        return this.activity.GetString (Resource.String.returnPreSale) + printedOrderId;
                }
            }
                        
            if (item.OrderType == OrderType.NoService) {
                return this.activity.GetString (Resource.String.no_service);
                        }

            if (item.OrderType == OrderType.Quote) {
                return this.activity.GetString (Resource.String.@__quote) + printedOrderId;
                    }
						
                // Types not listed above fall back to the unknow resource with the printed id.
                return this.activity.GetString (Resource.String.unknow) + printedOrderId;
				}
			}

    /// <summary>
    /// Rows for invoiceList, in the newest-first order of openInvoices.
    /// </summary>
    class ClientInvoicesAdapter : BaseAdapter {
        private List<Invoice> invoices;
        Activity activity;

        public ClientInvoicesAdapter (Activity context, List<Invoice> invoices)
            : base ()
            {
            this.activity = context;
            this.invoices = invoices;
        }

        public override int Count {
            get { return invoices.Count; }
        }

        public override Java.Lang.Object GetItem (int position)
            {
            return null;
        }

        public override long GetItemId (int position)
            {
            return invoices [position].InvoiceId;
        }

        public override View GetView (int position, View convertView, ViewGroup parent)
            {
            var view = convertView ?? activity.LayoutInflater.Inflate (Resource.Layout.client_detailpreviousinvoice_row_ex, parent, false);
            var invoiceNumberTextView = view.FindViewById<TextView> (Resource.Id.txtInvoiceNumber);
            var invoiceDateTextView = view.FindViewById<TextView> (Resource.Id.txtInvoiceDate);
            var invoiceDueDateTextView = view.FindViewById<TextView> (Resource.Id.txtInvoiceDueDate);
            var invoiceAmoutTextView = view.FindViewById<TextView> (Resource.Id.txtAmmount);
            var invoiceBalanceTextView = view.FindViewById<TextView> (Resource.Id.txtInvoiceBalance);

            // Hiding prices removes both the amount and balance fields from the row.
            if (Config.HidePriceInTransaction) {
                invoiceAmoutTextView.Visibility = ViewStates.Gone;
                invoiceBalanceTextView.Visibility = ViewStates.Gone;
            }

            var invoice = invoices [position];

            // InvoiceType values 1, 2 and 3 select the invoice, quote and order labels; any other
            // value gets the unknowpayment label.
            if (invoice.InvoiceType == 1) {
                invoiceNumberTextView.Text = activity.GetString (Resource.String.invoice);
            } else if (invoice.InvoiceType == 2) {
                        invoiceNumberTextView.Text = activity.GetString(Resource.String.@__quote) + ":";
                } else if (invoice.InvoiceType == 3) {
                        invoiceNumberTextView.Text = activity.GetString(Resource.String.order) + ":";
            } else {
                invoiceNumberTextView.Text = activity.GetString (Resource.String.unknowpayment);
            }

            invoiceNumberTextView.Text += invoice.InvoiceNumber;

            invoiceDateTextView.Text = activity.GetString (Resource.String.dateAbb) + invoice.Date.ToShortDateString ();
            invoiceDueDateTextView.Text = activity.GetString (Resource.String.duedate) + invoice.DueDate.ToShortDateString ();
            invoiceAmoutTextView.Text = activity.GetString (Resource.String.amount) + invoice.Amount.ToString ("C", System.Globalization.CultureInfo.CurrentCulture);
            invoiceBalanceTextView.Text = activity.GetString (Resource.String.balance) + invoice.Balance.ToString ("C", System.Globalization.CultureInfo.CurrentCulture);
            
            // Overdue invoices with a remaining balance show their number in red. Others take the
            // date field's color, which also resets a recycled row that was red.
            if (invoice.DueDate < DateTime.Today && invoice.Balance > 0) {
                invoiceNumberTextView.SetTextColor (Color.Red);
            } else {
                invoiceNumberTextView.SetTextColor (new Color(invoiceDateTextView.CurrentTextColor));
            }
            
            return view;
        }
    }

    #endregion
			}
			}
