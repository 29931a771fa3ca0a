/*
 * Runs the daily par-level screen for one client order. OnCreate looks up the order from the
 * launching intent and builds the lines: today's par levels for the client, merged with the
 * order's details by SyncWithOrder. The list adapter's row buttons edit new par, counted, sold and
 * credit quantities. Each edit creates, updates or removes order details, adjusts inventory, can
 * add a related-item detail, saves the order, and calls Refresh when the list must be rebuilt.
 * Product pickers, the history screen and the scanner come back through OnNewIntent or
 * OnDecodeData, which focus the matching row. Back or Done runs FinalizeOrder, which writes the
 * quantities into the par levels, saves them, drops the saved activity state and finishes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Android.App;
using Android.OS;
using Android.Widget;
using DrameTia;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using static DrameTia.DataAccess;
using Android.Views;
using Java.Lang;
using System.Globalization;

namespace CalbeRix
{
	/// <summary>
	/// SingleTop means an intent aimed at a running instance on top of the stack goes to
	/// OnNewIntent instead of creating a new activity, which is how returns from other screens and
	/// scanner broadcasts reach this one.
	/// </summary>
	[Activity(Label = "@string/clientParLevel", MainLauncher = false, LaunchMode = Android.Content.PM.LaunchMode.SingleTop)]
	[IntentFilter(new[] { "elmetro.dailyparLevel" }, Categories = new string[] { Intent.CategoryDefault })]
	public class ClientDailyParLevelActivity :ElmetroScannerActivity
	{
		// Must equal the action in the IntentFilter above, since handleDecodeData only accepts
		// scanner data that arrives with this action.
		const string ourIntentAction = "elmetro.dailyparLevel";

		// Extra key used both to read the order on launch and to pass it to the activities started
		// from here. In OnNewIntent, its presence marks a return from a product screen rather than
		// scanner data.
		const string orderIdIntent = "orderId";
		const string batchIdIntent = "batchId";
		const string newOrderIntent = "newOrder";
		bool newOrder;

		Button printButton;
		Button prodButton;
		Button catButton;
		Button searchButton;
		Button doneButton;

		TextView clientName ;
		TextView linesTV ;
		TextView soldQtyTV ;
		TextView totalTV ;
		TextView hiddenTotal ;

		ListView listView;

		// Current order. VoidAndClone replaces it, and the lambdas in InitializeActivity read this
		// field at click time, so they follow the replacement.
		Order order;
		// Working list of rows, cleared and refilled by PrepareList. The adapter copies it at
		// creation, and Refresh then hands the adapter the re-sorted list itself.
		List<DailyParLevelLine> lines = new List<DailyParLevelLine>();
		// The single row drawn as focused. SetPreviousLine and DraggableListAdapter.SwapItems both
		// move the focus flag off this line before pointing at another.
		DailyParLevelLine previous;
		Color backgroundColor;
		ListAdapter adapter;
		// Product id from the "lastProduct" extra of the most recent OnNewIntent. A value of 0
		// means none, which makes the products button open the category list instead.
		int lastProductId = 0;

		// Batch id from the launch intent, passed only to Order.VoidAndClone.
		int currentBatchId = 0;

		protected override void OnCreate (Bundle savedInstanceState)
		{
			base.OnCreate (savedInstanceState);

			// Must run before anything touches the view fields, because it sets the layout and
			// looks up every button and text view.
			InitializeActivity();

			int orderId = 0;
			if (Intent.Extras != null && Intent.Extras.Get(orderIdIntent) != null)
			{
				// Converting through ToString accepts the extra whether it was stored as a number
				// or a string. Text that is not numeric throws here.
				orderId = Convert.ToInt32(Intent.Extras.Get(orderIdIntent).ToString());
			}


			if (Intent.Extras != null && Intent.Extras.Get (batchIdIntent) != null) {
				currentBatchId = Convert.ToInt32 (Intent.Extras.Get (batchIdIntent).ToString ());
			}

			if (Intent.Extras != null && Intent.Extras.Get(newOrderIntent) != null)
			{
				newOrder = Convert.ToInt32(Intent.Extras.Get(newOrderIntent).ToString()) > 0;
			}


			// With no orderId extra, orderId stays 0 and the lookup searches for an order with id
			// 0.
			order = Order.Orders.FirstOrDefault (x => x.OrderId == orderId);


			// A missing order ends setup here. OnStart checks for this null order because it still
			// runs after this early return.
			if (order == null) {

				string error = "Not found order in Order Template";
				DrameTia.Logger.CreateLog (error);

				GoBackToMainActivity();
				return;

			}

			CreateAdapter ();

			clientName.Text = order.Client.ClientName;

			// Only the five bottom buttons are disabled here. Row buttons are disabled by the
			// adapter, which checks Order.Finished itself.
			if (order.Finished) {
				
				this.prodButton.Enabled = 
					this.catButton.Enabled = 
					this.searchButton.Enabled = 
					this.doneButton.Enabled = this.printButton.Enabled = false;

			}
		}

		void InitializeActivity()
		{		

			SetContentView(Resource.Layout.ClientParListActivity);

			printButton = FindViewById<Button> (Resource.Id.printButton);
			prodButton = FindViewById<Button> (Resource.Id.prodButton);
			catButton = FindViewById<Button> (Resource.Id.catButton);
			searchButton = FindViewById<Button> (Resource.Id.searchButton);
			doneButton = FindViewById<Button> (Resource.Id.doneButton);

			clientName = FindViewById<TextView> (Resource.Id.clientName);
			linesTV = FindViewById<TextView> (Resource.Id.linesTV);
			soldQtyTV = FindViewById<TextView> (Resource.Id.soldQtyTV);
			totalTV = FindViewById<TextView> (Resource.Id.totalTV);
			hiddenTotal = FindViewById<TextView> (Resource.Id.hiddenTotal);

            if (Config.HidePriceInTransaction)
            {
                totalTV.Visibility = ViewStates.Gone;
                hiddenTotal.Visibility = ViewStates.Gone;
            }

			listView = FindViewById<ListView> (Resource.Id.listView);

			var rowHidden = FindViewById<LinearLayout>(Resource.Id.rowHidden);

			// The row holds two buttons. Each opens the category picker with a flag extra, and
			// OnNewIntent checks for these same flag keys when the activity is brought back.
			if (Config.HiddenItemCustomization)
			{			
				rowHidden.Visibility = ViewStates.Visible;

				var hideItemBtn = FindViewById<Button> (Resource.Id.hideItemBtn);
				var adjustmentItemBtn = FindViewById<Button>(Resource.Id.adjustmentItemBtn);

				hideItemBtn.Click += (object sender, EventArgs e) => 
				{					
					using (var intent = new Intent (this, DataAccess.ActivityProvider.CreateActivity("CategoriesActivity").GetType())) {
						intent.PutExtra (orderIdIntent, order.OrderId);
						intent.PutExtra ("hiddenItemIntent", "1");
						StartActivity (intent);
					}
				};

				adjustmentItemBtn.Click += (object sender, EventArgs e) => 
				{					
					using (var intent = new Intent (this, DataAccess.ActivityProvider.CreateActivity("CategoriesActivity").GetType()))
					{
						intent.PutExtra (orderIdIntent, order.OrderId);
						intent.PutExtra ("adjustmentItemIntent", "1");
						StartActivity (intent);
					}
				};
			}

			doneButton.Click += DoneButton_Click;
			searchButton.Click += SearchButton_Click;
			catButton.Click += CatButton_Click;
			prodButton.Click += ProdButton_Click;
			printButton.Click += PrintButton_Click;

			var background = clientName.Background;
			if (background is ColorDrawable)
				backgroundColor = ((ColorDrawable)background).Color;

			// Swaps the listView field to the draggable list. Every later use of listView (adapter
			// assignment, SetSelection, the cast in CreateAdapter) relies on this swap having
			// happened first.
			if (Config.UseDraggableTemplate)
			{
				listView.Visibility = ViewStates.Gone;
				listView = FindViewById<DraggableListView> (Resource.Id.draggableListView);
				listView.Visibility = ViewStates.Visible;
			}

			if (Config.HiddenItemCustomization)
			{
				var txtVoids = FindViewById<TextView>(Resource.Id.voidsTv);
				txtVoids.Visibility = ViewStates.Gone;

				// Width 0 with a weight lets the LinearLayout size the hidden total by weight; -2
				// is the wrap-content height. This takes over the space of the voids column hidden
				// above.
				var tvParams = new LinearLayout.LayoutParams(0, -2)
				{
					Weight = .6f
				};

				hiddenTotal.LayoutParameters = tvParams;
			}
		}

		// Called once from OnCreate. It builds and sorts the lines, then creates the adapter type
		// that matches the template setting.
		void CreateAdapter()
		{			
			PrepareList ();

			// With client sort the order depends on the client's id; otherwise SortedDetails
			// orders the lines without one.
			if (Config.UseClientSort) {
				lines = SortDetails.SortedDetails (order.Client.ClientId, lines).ToList ();
			} else {
				lines = SortDetails.SortedDetails (lines).ToList ();
			}


			if (Config.UseDraggableTemplate) {
				// The draggable list receives NameLabel_Click through SetAdapter, which is why
				// DraggableListAdapter.AssignEvents does not wire row clicks itself.
				adapter = new DraggableListAdapter (this, lines, order);
				(listView as DraggableListView).SetAdapter (adapter, adapter.NameLabel_Click);
			} else {
				adapter = new ListAdapter (this, lines, order);
				listView.Adapter = adapter;
			}
			UpdateUi ();
		}

		// Rebuilds the lines from par levels and order details after any change that adds or
		// removes details, then redraws. Adapter handlers call it through activity.Refresh.
		void Refresh()
		{
			// Stores the user's current drag order before the list is rebuilt and sorted again, so
			// the rebuild does not discard the rearrangement.
			if (Config.UseDraggableTemplate && lines.Count > 0) {
				ClientProdSort.ChangeSort (order.Client.ClientId, adapter.Lines);
			}

			PrepareList ();

			if (Config.UseClientSort) {
				lines = SortDetails.SortedDetails (order.Client.ClientId, lines).ToList ();
			} else {
				lines = SortDetails.SortedDetails (lines).ToList ();
			}

			adapter.Lines = lines;

			adapter.NotifyDataSetChanged ();

			UpdateUi ();
		}

		// Starts from an empty list. It adds one line per par level that belongs to this client
		// and matches today's weekday, skipping par levels with no product and any id already
		// added.
		void PrepareList()
		{
			lines.Clear();

			foreach (var par in ClientDailyParLevel.List.Where (x => x.ClientId == order.Client.ClientId && x.MatchDayOfWeek (DateTime.Now.DayOfWeek))) {

				if (par.Product == null) {
					continue;
				}

				var line = lines.FirstOrDefault (x => x.ParLevel.Id == par.Id);
				if (line == null) {
					// The starting price comes from the client's price for the product;
					// SyncWithOrder replaces it on lines it creates from order details.
					line = new DailyParLevelLine () { ParLevel = par, Product = par.Product, OriginalPrice = Product.GetPriceForProduct (par.Product, order.Client, false, true) };
					line.Price = line.OriginalPrice;
					// With multiple par invoices allowed, a par level already tied to a different
					// order gives a disabled line. For example, par OrderId 15 with this order
					// being 20 gives Enable false, and the adapter then greys its buttons. OrderId
					// 0 or 20 stays enabled.
					if (Config.AllowMultParInvoices) {
						line.Enable = par.OrderId == 0 || par.OrderId == order.OrderId;					
					} else {
						line.Enable = true;
					}
					lines.Add (line);
				}
			}

			// Runs after the par lines exist, so each order detail can attach to the par line of
			// its product.
			SyncWithOrder ();		
		}

		// Attaches each order detail to a line by product id, creating a line when none matches.
		// Hidden and adjustment details always get their own line, so one product can appear on a
		// par row and on separate hidden or adjustment rows.
		private void SyncWithOrder()
		{
			foreach (OrderDetail detail in order.Details)
			{				
				var line = lines.FirstOrDefault (x => x.Product.ProductId == detail.Product.ProductId);
				// A detail whose product has no par line for today gets a new line. Unless it is
				// hidden or adjustment, that line also gets a new par level from GetNewParLevel
				// with quantity 0; hidden and adjustment lines keep a null ParLevel.
				if (line == null || detail.HiddenItem || detail.AdjustmentItem) {
					line = new DailyParLevelLine () { Product = detail.Product, OriginalPrice = Product.GetPriceForProduct (detail.Product, order.Client, false, true) };

					if (!detail.HiddenItem && !detail.AdjustmentItem)
					{
						line.ParLevel = DrameTia.ClientDailyParLevel.GetNewParLevel (order.Client, detail.Product, 0, "");
					}

					line.Price = detail.Price;
					line.Enable = true;
					lines.Add (line);
				}

				// Credits split into returns (not damaged) and dumps (damaged), and everything
				// else is the sale. Two details of the same kind for one product share a line, so
				// the later one replaces the earlier in that slot.
				if (detail.IsCredit) {
					if (!detail.Damaged) {
						line.Return = detail;
					} else {
						line.Dump = detail;
					}
				} else {
					line.Sold = detail;
				}
			}
		}

		// Refreshes the header counters from lines and order. Callers run it after every edit
		// dialog and refresh.
		void UpdateUi()
		{

			linesTV.Text = GetString (Resource.String.lines) + lines.Count ().ToString ();

			// Sold quantity leaves out credits and hidden items but includes adjustment items. For
			// example, sold 3 and 2 plus a hidden 1 shows 5.
			soldQtyTV.Text = GetString (Resource.String.soldQty) + order.Details.Where (x =>  !x.IsCredit && !x.HiddenItem).Sum (x => x.Qty).ToString ();

			totalTV.Text = GetString (Resource.String.total) + order.OrderTotalCost ().ToString ("C");

			if (Config.HiddenItemCustomization)
			{
				// Hidden total sums original price times quantity over lines whose sale is a
				// hidden item. For example, 2 units at 3.50 and 1 at 4.00 give 11.00; "C" formats
				// it as currency for the current culture.
				hiddenTotal.Text = GetString(Resource.String.hiddenTotal) + lines.Sum(x => (x.Sold != null && x.Sold.HiddenItem) ? x.OriginalPrice * x.Sold.Qty : 0).ToString("C");
				
				hiddenTotal.SetTextColor(Resources.GetColor(Resource.Color.red));
			}
		}

		protected override void OnStart ()
		{
			base.OnStart ();

			if (order == null) {
				return;
			}
				
			if (order != null) {
				// Stamps the last known location on the order each time the screen starts.
				order.Latitude = DataAccess.LastLatitude;
				order.Longitude = DataAccess.LastLongitude;			
			}

			// Records this screen with its order id only once. FinalizeOrder removes the same
			// entry by the type's full name.
			var state = ActivityState.GetState (this.GetType ().FullName);
			if (state == null) {
				state = new ActivityState ();
				state.ActivityType = this.GetType ().FullName;
				state.State [orderIdIntent] = order.OrderId.ToString ();
				ActivityState.AddState (state);

			} 
		}		

		protected override void OnResume () {
			base.OnResume ();
			LoadNextActivity ();
		}

		// Closes the screen: it writes the line quantities back into their par levels, links
		// visited par levels to the order, saves, clears the state entry and finishes. Back and
		// Done both end here.
		void FinalizeOrder()
		{
			var state = ActivityState.GetState (this.GetType ().FullName);

			// Kept because orderid may be set to 0 below. The loop still needs the real id to
			// recognise par levels already tied to this order.
			var holdId = order.OrderId;

			int orderid = holdId;

			// An order with no details is deleted. Visited par levels are then linked to 0 rather
			// than to the deleted order.
			if (order.Details.Count == 0) {				
				order.Delete ();
				orderid = 0;
			}

			foreach (var line in lines) {

				// Since && binds tighter than ||, a line is skipped when it has no par level, or
				// when its par level is tied to some other non-zero order.
				if (line.ParLevel == null || line.ParLevel.OrderId != 0 && line.ParLevel.OrderId != holdId) {
					continue;
				}

				// A line with no quantities and no details voids its par level rather than saving
				// zeros.
				if (IsEmptyLine (line)) {
					line.ParLevel.Void ();
				} else {

					// For each of sold, return and dump, a missing detail writes 0 only when the
					// par level was visited; otherwise its stored quantity is left as it is.
					if (line.Sold != null) {
						line.ParLevel.SetSoldQty (line.Sold.Qty);
					} else if (line.ParLevel.Visited) {					
						line.ParLevel.SetSoldQty (0f);
					}

					if (line.Return != null) {
						line.ParLevel.SetReturnQty (line.Return.Qty);
					} else if (line.ParLevel.Visited) {					
						line.ParLevel.SetReturnQty (0f);
					}

					if (line.Dump != null) {
						line.ParLevel.SetDumpQty (line.Dump.Qty);
					} else if (line.ParLevel.Visited) {					
						line.ParLevel.SetDumpQty (0f);
					}

					if (line.ParLevel.Visited && line.Enable) {
						line.ParLevel.OrderId = orderid;
					}
				}
			}

			// Saves the drag order here too, because the screen is closing and Refresh will not
			// run again.
			if (Config.UseDraggableTemplate){
				ClientProdSort.ChangeSort (order.Client.ClientId, adapter.Lines);
			}

			ClientDailyParLevel.Save ();
						
			if (state != null) {
				ActivityState.RemoveState (state);
			}

			Finish ();
		}

		// True only when par, new par and counted are all 0 and the line has no sold, return or
		// dump detail. Callers must make sure ParLevel is not null.
		bool IsEmptyLine(DailyParLevelLine line)
		{
			return line.ParLevel.Qty == 0 && line.ParLevel.NewQty == 0 && line.ParLevel.Counted == 0 && line.Sold == null && line.Return == null && line.Dump == null;
		}			

		public override bool OnKeyDown (Keycode keyCode, KeyEvent e)
		{			
			// Recorded for every key, before the back check.
			RecordGAEvent ("back button");

			// Back is consumed, so the default back navigation never runs and leaving always goes
			// through FinalizeOrder. OnOptionsItemSelected calls this with a null event for the
			// Home action, which only takes this branch.
			if (keyCode == Keycode.Back) {

				FinalizeOrder ();

				return true;
			}

			return base.OnKeyDown (keyCode, e);
		}

		void DoneButton_Click (object sender, EventArgs e)
		{			
			FinalizeOrder ();		
		}

		// Opens a one-line search dialog whose radio buttons choose between this order's lines and
		// the product catalogue. The dialog cannot be dismissed without one of its buttons.
		void SearchButton_Click (object sender, EventArgs e)
		{
			RecordGAEvent ("search button");

			LayoutInflater li = LayoutInflater.From (this);
			View promptsView = li.Inflate (Resource.Layout.Code, null);

			Android.App.AlertDialog.Builder alertDialogBuilder = new Android.App.AlertDialog.Builder (this);

			alertDialogBuilder.SetView (promptsView);

			alertDialogBuilder.SetTitle (Resource.String.search);

			var editText = promptsView.FindViewById<EditText> (Resource.Id.editTextDialogUserInput);
			editText.Text = "";
			editText.SetLines (1);
			editText.SetMinLines (1);
			editText.SetMaxLines (1);

			var radioTransaction = promptsView.FindViewById<RadioButton> (Resource.Id.inTransactionRb);
			var radioProducts = promptsView.FindViewById<RadioButton> (Resource.Id.productListRb);

			// set dialog message
			alertDialogBuilder
				.SetCancelable (false)
				.SetPositiveButton (GetString (Resource.String.ok), delegate (object sender1, DialogClickEventArgs e1) {
					// The term is lower-cased and trimmed once here. Name matching below
					// lower-cases names to compare, while UPC matching uses this term as it is.
					var t = editText.Text.ToLowerInvariant ().Trim ();

					if (radioTransaction.Checked) {
						SearchInLines(t);
					} else {
						SearchInProductList(t);
					}
				})
				.SetNegativeButton (GetString (Resource.String.cancel),
					delegate (object sender1, DialogClickEventArgs e1) {
					}
			);

			// create alert dialog
			AlertDialog alertDialog = alertDialogBuilder.Create ();

			// show it
			alertDialog.Show();
			alertDialog.Window.SetSoftInputMode (SoftInput.StateVisible);

		}

		// Only checks whether any product matches, then hands the term to ProductListActivity,
		// which receives it in "productSearch".
		void SearchInProductList(string searchedTerm) {

			IEnumerable<Product> products = Product.Products;

			// A client with a category searches only that category's products instead of the whole
			// catalogue.
			if (order.Client.CategoryId != 0) {
				var cat = ClientCategoryProducts.Find (order.Client.CategoryId);
				products = cat.Products;
			}

			// Products with CategoryId 0 never match.
			var productList = products.Where(x => (x.Name.ToLowerInvariant().IndexOf(searchedTerm) != -1 || x.Upc.Contains(searchedTerm)) && x.CategoryId != 0 );

			if (productList.Count() == 0)
			{
				this.DisplayDialog (GetString (Resource.String.notFound), GetString (Resource.String.noItem));
				return;
			}

			var intent = new Intent(this, typeof(ProductListActivity));
			intent.PutExtra(orderIdIntent, order.OrderId);
			intent.PutExtra("productSearch", searchedTerm);
			intent.PutExtra("comingFromSearch", "yes");
			StartActivity(intent);
		}

		void SearchInLines(string searchedTerm)
		{

			// Takes the first matching line. The row index is then found in adapter.Lines, which
			// holds the same lines after any Refresh.
			var result = lines.FirstOrDefault (x => x.Product.Name.ToLowerInvariant ().IndexOf (searchedTerm) != -1 || x.Product.Upc.Contains (searchedTerm));

			if (result == null)
			{
				this.DisplayDialog (GetString (Resource.String.notFound), GetString (Resource.String.noItem));
				return;
			}				

			SetViewToCurrentProduct (adapter.Lines, result.Product.ProductId);
		}

		void PrintButton_Click (object sender, EventArgs e)
		{
			// PrintBatch is passed as the callback that performs the print.
			PrinterProvider.PrintDocument (this, PrintBatch, 1);
		}

		// Returns an empty string on success or the failure message, for PrintDocument to handle.
		// The drag order is saved first so it is stored before printing.
		string PrintBatch(int number)
		{
			if (Config.UseDraggableTemplate) {
				ClientProdSort.ChangeSort (order.Client.ClientId, adapter.Lines);
			}

			IPrinter printer = PrinterProvider.CurrentPrinter();
			if (!printer.PrintOrder(order, !order.Finished))
			{
				return GetString(Resource.String.failedToPrint);
			}

			return string.Empty;
		}

		void ProdButton_Click (object sender, EventArgs e)
		{
			RecordGAEvent ("View Products button");

			// A locked order shows a message and opens nothing.
			if (order.Locked()) {
				this.DisplayDialog (GetString (Resource.String.lockedTitle), GetString (Resource.String.lockedMessage));
				return;
			}

			// Returns to the category of the product last picked, with that product id, when it
			// still exists. Otherwise it falls back to the category list.
			if (lastProductId == 0) {
				ShowCategoryActivity ();
			} else {
				Product prod = Product.Find (lastProductId, false);
				if (prod == null) {
					ShowCategoryActivity ();
					return;
				}

				using (var intent = new Intent (this, typeof(ProductListActivity))) {
					intent.PutExtra ("CategoryId", prod.CategoryId);
					intent.PutExtra (orderIdIntent, order.OrderId);
					intent.PutExtra ("productId", prod.ProductId);
					StartActivity (intent);
				}
			}

		}

		void ShowCategoryActivity()
		{
			using (var intent = new Intent (this, DataAccess.ActivityProvider.CreateActivity("CategoriesActivity").GetType())) {
				intent.PutExtra (orderIdIntent, order.OrderId);
				StartActivity (intent);
			}
		}

		void CatButton_Click (object sender, EventArgs e)
		{			
			RecordGAEvent ("cats button");
			ShowCategoryActivity ();
		}

		// This is called when an already-running activity is triggered by something.
		// Refresh the invoice activity because it seems like there's some event that occurred
		protected override void OnNewIntent (Intent intent)
		{
			base.OnNewIntent (intent);

			// An orderId extra means the return carries a product choice. Its "lastProduct" id is
			// kept for focusing and for the products button.
			if (intent.Extras != null && intent.Extras.Get (orderIdIntent) != null) {

				lastProductId = 0;
				if (intent.Extras != null && intent.Extras.Get ("lastProduct") != null) {					 
					lastProductId = Convert.ToInt32 (intent.Extras.Get ("lastProduct").ToString ());
				}

				bool isHiddenItem = false, isAdjustmentItem = false;

				// When the flag extras come back, the picked product becomes a new zero-quantity
				// hidden or adjustment detail, saved at once. Only adjustment details get the
				// client's price here.
				if (Config.HiddenItemCustomization)
				{
					if (intent.Extras != null && intent.Extras.Get ("hiddenItemIntent") != null) {					 
						isHiddenItem = Convert.ToInt32 (intent.Extras.Get ("hiddenItemIntent").ToString ()) > 0;
					}

					if (intent.Extras != null && intent.Extras.Get ("adjustmentItemIntent") != null)
					{
						isAdjustmentItem = Convert.ToInt32(intent.Extras.Get("adjustmentItemIntent").ToString()) > 0;
					}

					var prod = Product.Find(lastProductId, false);
					if (prod != null && (isHiddenItem || isAdjustmentItem))
					{
						var detail = new OrderDetail(prod, 0, order);
						detail.HiddenItem = isHiddenItem;
						detail.AdjustmentItem = isAdjustmentItem;

						if (detail.AdjustmentItem)
						{
							detail.Price = Product.GetPriceForProduct (prod, order.Client, false, true);
						}

						order.AddDetail(detail);
						order.Save();
					}
				}

				// Refresh must run before focusing, so the new detail has a row in adapter.Lines.
				this.Refresh ();

				// Hidden and adjustment picks focus their own rows rather than the product's par
				// row, which has the same product id.
				if (lastProductId > 0) {                    
					if (isHiddenItem) {
						SetViewToCurrentHiddenProduct (adapter.Lines, lastProductId);
					} else if (isAdjustmentItem) {
						SetViewToCurrentAdjustmentProduct (adapter.Lines, lastProductId);
					} else {
						SetViewToCurrentProduct (adapter.Lines, lastProductId);
					}
				}
			}
			else {				
				// Intents that carry lineStringIntent but no orderId extra only trigger a Refresh.
				// The history screen is started with that key from NameLabel_Click and
				// HandleScannedUpc.
				if (intent.Extras != null && intent.Extras.Get("lineStringIntent") != null)
				{
					this.Refresh ();
					return;
				}

				handleDecodeData(intent);
			}
		}

		// Builds a line from a string whose fields are split on the '\x0014' character: product,
		// sold, return and dump detail ids, par id, original price, price, then positions at
		// indexes 8 and 9. Index 7 is not read.
		DailyParLevelLine CreateLine(string s)
		{
			if (string.IsNullOrEmpty(s))
				return null;

			string[] sArray=s.Split(new char[]{'\x0014'});
			int productId = Convert.ToInt32(sArray[0]);
			int soldId = Convert.ToInt32(sArray[1]);
			int returnid = Convert.ToInt32(sArray[2]);
			int dumpId = Convert.ToInt32 (sArray [3]);
			int parId = Convert.ToInt32 (sArray [4]);
			double origPrice = Convert.ToDouble(sArray[5]);
			double price = Convert.ToDouble(sArray[6]);

			int pos = Convert.ToInt32 (sArray [8]);
			int oPos = Convert.ToInt32 (sArray [9]);

			var line = new DailyParLevelLine ();
			// Ids that match nothing leave the matching property null instead of failing.
			line.Product = Product.Find (productId, false);
			line.Sold = order.Details.FirstOrDefault (x => x.OrderDetailId == soldId);
			line.Return = order.Details.FirstOrDefault (x => x.OrderDetailId == returnid);
			line.Dump = order.Details.FirstOrDefault (x => x.OrderDetailId == dumpId);
			line.ParLevel = ClientDailyParLevel.List.FirstOrDefault (x => x.Id == parId);
			line.OriginalPrice = origPrice;
			line.Price = price;
			line.PositionInList = pos;
			line.OrginalPosInList = oPos;
			line.Enable = true;

			return line;

		}

		// Accepts only intents with this activity's action. It reads the scanned text from the
		// scanner's data-string extra and trims it before matching.
		void handleDecodeData(Intent i)
		{
			Logger.CreateLog("handleDecodeData called");
			Logger.CreateLog(i.Action ?? "no action defined");

			if (i.Action != null && i.Action.Equals(ourIntentAction))
			{
				// then the activity was triggered by invoice we sent intent to bring back here
				var result = i.GetStringExtra("com.motorolasolutions.emdk.datawedge.data_string");
				if (result != null)
				{
					result = result.Trim();

					HandleScannedUpc(result);
				}
			}
		}
			
		// The sender carries the scanned text, and a null sender becomes an empty string. The work
		// is posted to the UI thread because it touches views; HandleScannedUpc releases the
		// scanner again on every path.
		public override void OnDecodeData(object sender, EventArgs e)
		{
			// We can't touch UI compoments not on main thread..
			RunOnUiThread (() => {
				var h = (sender != null) ? (string)sender : string.Empty;
				SetScannerWorking ();

				HandleScannedUpc (h);
			});

		}

		// Matches scanned text against the UPCs of the current lines. On a hit it focuses the
		// first matching row. Otherwise it looks the code up as a product, adds a par line for a
		// single match, or opens the product list for several.
		public void HandleScannedUpc(string upc)
		{
			try
			{

				// Contains means a partial scan can match. For example, "123" matches a UPC ending
				// in "0123", and the first such line wins.
				var results = lines.Where (x => x.Product.Upc.Contains (upc)).ToList ();

				if (results.Count == 0) {

					// The scanner is released from the dialog's callback because the return here
					// skips the release at the end.
					if (order.Locked()) {
						this.DisplayDialog (GetString (Resource.String.lockedTitle), GetString (Resource.String.lockedMessage), (object sender, DialogClickEventArgs c) => {
							ReleaseScanner ();
						});
						return;
					}

					var foundProds = this.FindScannedProducts (upc, order);

					if (foundProds != null && foundProds.Count > 0) {
						
						if (foundProds.Count == 1) {
							// Creates a par level with quantity 0 for the product, so Refresh
							// rebuilds the list with a row to focus.
							ClientDailyParLevel.CreateNewParLevel (order.Client, foundProds [0], 0, "");
							this.Refresh ();
							SetViewToCurrentProduct (adapter.Lines, foundProds [0].ProductId);


							// With history editing on, the new line's string form is sent to the
							// history screen together with the order id.
							if (Config.EditParInHistory) {
								var newLine = adapter.Lines.FirstOrDefault (x => x.Product.ProductId == foundProds [0].ProductId && x.ParLevel != null);
								if (newLine != null) {
									using (var intent = new Intent(this, typeof(ClientDailyPLHistoryActivity))) {							
										intent.PutExtra("productIdIntent",newLine.ParLevel.Product.ProductId);
										intent.PutExtra("clientIdIntent",newLine.ParLevel.ClientId);
										intent.PutExtra("lineStringIntent",newLine.ToString());
										intent.PutExtra("orderIdIntent",order.OrderId.ToString());

										this. StartActivity(intent);
									}
								}
							}

						} else {
							// Several matches go to the product list with the scanned text and an
							// isUPC flag. No match at all shows nothing and only releases the
							// scanner.
							var intent = new Intent (this, DataAccess.ActivityProvider.CreateActivity ("ProductListActivity").GetType ());
							intent.PutExtra (orderIdIntent, order.OrderId);
							intent.PutExtra ("productSearch", upc);
							intent.PutExtra ("comingFromSearch", "yes");
							intent.PutExtra ("isUPC", 1);
							StartActivity (intent);
						}
					}
				} else {					
					SetViewToCurrentProduct (adapter.Lines, results [0].Product.ProductId);

					if (Config.EditParInHistory) {
						using (var intent = new Intent(this, typeof(ClientDailyPLHistoryActivity))) {							
							intent.PutExtra("productIdIntent",results[0].ParLevel.Product.ProductId);
							intent.PutExtra("clientIdIntent",results[0].ParLevel.ClientId);
							intent.PutExtra("lineStringIntent",results[0].ToString());
							intent.PutExtra("orderIdIntent",order.OrderId.ToString());

							this.StartActivity(intent);
						}
					}
				}

				ReleaseScanner ();

			}
			catch (System.Exception exc)
			{
				Logger.CreateLog (exc);
				TrackError (exc);
				ReleaseScanner ();
			}
		}

		// Keeps focus on one line at a time by clearing the old line's flag before setting the new
		// one. GetView paints the focused row in Config.BlueColor.
		void SetPreviousLine(DailyParLevelLine line)
		{
			if (previous != null) {
				previous.CurrentFocus = false;
			}

			previous = line;
			previous.CurrentFocus = true;
		}

		// Finds the first row with the product id in the given list and scrolls to it. If no row
		// matches, nothing changes.
		void SetViewToCurrentProduct(List<DailyParLevelLine> source, int prodId)
		{
			int index = -1;
			for (int i = 0; i < source.Count; i++) {

				if (source [i].Product.ProductId == prodId) {
					index = i;
					break;
				}
			}

			if (index != -1) {
				SetPreviousLine (source [index]);
				// Re-assigning the adapter before SetSelection, then notifying, scrolls to the row
				// and repaints it with the new focus colour.
				listView.Adapter = adapter;
				listView.SetSelection (index);
				adapter.NotifyDataSetChanged ();
			}
		}

		// Only matches the product's hidden row, since the same product id also appears on its par
		// row.
		void SetViewToCurrentHiddenProduct(List<DailyParLevelLine> source, int prodId)
		{
			int index = -1;
			for (int i = 0; i < source.Count; i++) {
				if (source [i].Product.ProductId == prodId && source[i].Sold != null && source[i].Sold.HiddenItem) {
					index = i;
					break;
				}
			}

			if (index != -1) {
				SetPreviousLine (source [index]);
				listView.Adapter = adapter;
				listView.SetSelection (index);
				adapter.NotifyDataSetChanged ();
			}
		}

		// Same search as for hidden rows, but matching the row whose sale is an adjustment item.
		void SetViewToCurrentAdjustmentProduct(List<DailyParLevelLine> source, int prodId)
		{
			int index = -1;
			for (int i = 0; i < source.Count; i++) {
				if (source [i].Product.ProductId == prodId && source[i].Sold != null && source[i].Sold.AdjustmentItem) {
					index = i;
					break;
				}
			}

			if (index != -1) {
				SetPreviousLine (source [index]);
				listView.Adapter = adapter;
				listView.SetSelection (index);
				adapter.NotifyDataSetChanged ();
			}
		}
			
		// Draws one row per line and turns row-button taps into edits of par levels and order
		// details. It calls back into the activity for focus, header totals and list rebuilds.
		class ListAdapter : ElmeTroTemplateAdapter {

			protected ClientDailyParLevelActivity activity;
			/// <summary>
			/// Per-row holder stored in each button's Tag. It derives from Java.Lang.Object so it
			/// can be set as an Android view tag, and click handlers read it to find the row's line
			/// and buttons.
			/// </summary>
			protected class T : Java.Lang.Object { 
				public DailyParLevelLine Line {
					get;
					set;
				}

				public Button Par {
					get;
					set;
				}

				public Button NewPar {
					get;
					set;
				}
					
				public Button Counted {
					get;
					set;
				}

				public Button Sold {
					get;
					set;
				}

				public Button Credit {
					get;
					set;
				}

				public TextView OnHand {
					get;
					set;
				}
			}

			public ListAdapter (ClientDailyParLevelActivity context, List<DailyParLevelLine> productWithInventoryList, Order order)
			{				
				// Takes a copy of the list; the activity later assigns its own list through the
				// Lines setter.
				this.Lines = productWithInventoryList.ToList ();
				activity = context;
				Order = order;
			}				

			public List<DailyParLevelLine> Lines { get; set; }
			/// <summary>
			/// Replaced by VoidAndClone, so row state always reads the current order.
			/// </summary>
			public Order Order { get; set; }

			public override int Count {
				get { return Lines.Count; }
			}

			public override Java.Lang.Object GetItem (int position)
			{
				// Returns no item; rows are reached by position through Lines.
				return null;
			}

			public override long GetItemId (int position)
			{
				return position;
			}

			/// <summary>
			/// Both row kinds inflate the same layout, so a recycled view can serve either kind.
			/// Each branch therefore resets the visibility and colours it needs.
			/// </summary>
			public override int ViewTypeCount {
				get {
					return 1;
				}
			}

			public override int GetItemViewType (int position)
			{				
				return 0;
			}

			public override View GetView (int position, View convertView, ViewGroup parent)
			{
				DailyParLevelLine line = Lines [position];

				// A line whose sale is a hidden or adjustment item is drawn in the reduced layout;
				// every other line is drawn as a par row.
				if (line.Sold != null) {
					if (line.Sold.HiddenItem || line.Sold.AdjustmentItem){
						return GetHiddenAdjustedItem(position, convertView, parent);
					}
				}

				return GetParLevelLine(position, convertView, parent);
			}

			/// <summary>
			/// Draws a par row: par quantity, new par, counted, sold and credit buttons, plus an
			/// on-hand figure. It sets every visibility and name colour the hidden layout may have
			/// changed on a recycled view.
			/// </summary>
			View GetParLevelLine(int position, View convertView, ViewGroup parent)
			{
				var adjustmentColor = new Color(255, 140, 0);
				bool aNewOne = convertView == null;

				int idToUse = 0;

				idToUse = Resource.Layout.ClientParListRowLayout;
				View view = convertView ?? activity.LayoutInflater.Inflate (idToUse, parent, false);

				TextView nameTv = view.FindViewById<TextView> (Resource.Id.nameTv);
				TextView onHandTimesTv = view.FindViewById<TextView> (Resource.Id.onHandTimesTv);
				TextView priceTimesTv = view.FindViewById<TextView> (Resource.Id.priceTv);
				TextView onHandTv = view.FindViewById<TextView> (Resource.Id.onHandTv);
                TextView parLevelTimesTv = view.FindViewById<TextView>(Resource.Id.parLevelTv);
				Button newBt = view.FindViewById<Button> (Resource.Id.newBt);
				Button countedBt = view.FindViewById<Button> (Resource.Id.countedBt);
				Button soldBt = view.FindViewById<Button> (Resource.Id.soldBt);
				Button moreBt = view.FindViewById<Button> (Resource.Id.furtherBt);
				var rowHidden = view.FindViewById<LinearLayout>(Resource.Id.rowHidden);
				Button addHiddenItem = view.FindViewById<Button> (Resource.Id.hideItemBtn);
				Button addAdjustmentItem = view.FindViewById<Button>(Resource.Id.adjustmentItemBtn);

				parLevelTimesTv.Visibility = newBt.Visibility = countedBt.Visibility = moreBt.Visibility = ViewStates.Visible;
				
                if (Config.HidePriceInTransaction){
                    priceTimesTv.Visibility = ViewStates.Gone;
                }

				nameTv.SetTextColor(Color.Black);

				soldBt.Visibility = ViewStates.Visible;
				moreBt.Visibility = ViewStates.Visible;

                if (Config.HideProdOnHand)
                {
                    onHandTimesTv.Visibility = ViewStates.Invisible;
                }

				DailyParLevelLine line = Lines [position];

				// The on-hand figure is shown only with average-sale mode on and the par level
				// counted.
				if (Config.AverageSaleInParLevel && line.ParLevel.CountedFlag) {
					onHandTv.Visibility = ViewStates.Visible;
				} else {
					onHandTv.Visibility = ViewStates.Gone;
				}

				// Collects this product's hidden and adjustment rows; an existing adjustment hides
				// the row's adjustment button.
				var carriedItems = Lines
							.Where(x => x.Product.ProductId == line.Product.ProductId && x.Sold != null && (x.Sold.HiddenItem || x.Sold.AdjustmentItem))
							.ToList();

				rowHidden.Visibility = Config.HiddenItemCustomization ? ViewStates.Visible : ViewStates.Invisible;

				addAdjustmentItem.Visibility = carriedItems.Any(x => x.Sold.AdjustmentItem) ? ViewStates.Invisible : ViewStates.Visible;	

				nameTv.Text = line.Product.Name;
                onHandTimesTv.Text = activity.GetString (Resource.String.invPar) + line.Product.CurrentInventory.ToString();
				priceTimesTv.Text = activity.GetString (Resource.String.price) + line.OriginalPrice.ToString ("C");

                parLevelTimesTv.Text = line.ParLevel.Qty.ToString();

                newBt.Text = line.ParLevel.NewQty.ToString();
                countedBt.Text = line.ParLevel.Counted.ToString ();
				soldBt.Text = "0";
				moreBt.Text = "0";

				// An uncounted par level shows "+" on the counted button instead of its number.
				if (!line.ParLevel.CountedFlag) {
					countedBt.Text = "+";
				}

				// Once sold, the row shows the sold quantity and the sold price in place of the
				// original price.
				if (line.Sold != null) {
					soldBt.Text = line.Sold.Qty.ToString ();
					priceTimesTv.Text = activity.GetString (Resource.String.price) + line.Sold.Price.ToString("C");
				}

				// The credit button shows returns plus dumps. For example, 2 returned and 1.5
				// dumped shows "3.5".
				float creditQty = 0;
				if(line.Return != null) {
					creditQty += line.Return.Qty;
				}

				if(line.Dump != null) {
					creditQty += line.Dump.Qty;
				}

				moreBt.Text = creditQty.ToString ();

				//this parts sets the value of the OnHand textview located in the middle 
				int creditRelated=line.Return != null ? line.Return.OrderDetailId : -1;
				int soldRelated=line.Sold != null ? line.Sold.OrderDetailId : -1;

				// On hand is par minus counted, floored at 0. For example, par 10 counted 4 gives
				// 6, and counted 12 gives 0.
				float onHand = line.ParLevel.Qty - line.ParLevel.Counted;

				if (onHand < 0) {
					onHand=0;
				}
				onHandTv.Text = activity.GetString (Resource.String.onHand) + onHand.ToString ();

				// Buttons are locked when the line is disabled or the order is finished. They are
				// also locked when another detail's RelatedOrderDetail equals this line's sold or
				// return detail id, which is the case when AddEditRelatedItem created this detail
				// for another one; -1 stands in for a missing detail.
				if (!line.Enable || Order.Finished || Order.Details.Any(x => x.RelatedOrderDetail == creditRelated || x.RelatedOrderDetail == soldRelated)) {
					newBt.Enabled = countedBt.Enabled = soldBt.Enabled = moreBt.Enabled = false;
				} else {
					newBt.Enabled = soldBt.Enabled = moreBt.Enabled = true;

					// Par levels with negative ids can be counted only when AlwaysCountInPar is
					// set.
					if (line.ParLevel.Id < 0 && !Config.AlwaysCountInPar) {
						countedBt.Enabled = false;
					} else {
						countedBt.Enabled = true;
					}
				}

				// A fresh holder is tagged on every bind. Handlers read the tag when clicked, so a
				// recycled view acts on the line it currently shows.
				T h = new T { Line = line, NewPar = newBt, Counted = countedBt, Sold = soldBt, Credit = moreBt };

				countedBt.Tag = h;
				newBt.Tag = h;
				soldBt.Tag = h;
				moreBt.Tag = h;
				view.Tag = h;

				// These two buttons carry the line itself, not a holder, and their handlers cast
				// the tag accordingly.
				addHiddenItem.Tag = line;
				addAdjustmentItem.Tag = line;

				AssignEvents (aNewOne, view, newBt, countedBt, soldBt, moreBt, addHiddenItem, addAdjustmentItem);

				if (line.CurrentFocus) {					
					view.SetBackgroundColor (Config.BlueColor);
				} else {
					view.SetBackgroundColor (Color.White);							
				}					

				return view;
			}

			/// <summary>
			/// Draws a hidden or adjustment row: only the sold button is shown, and the name is red
			/// for hidden items or orange for adjustments. The shown price is the sale price, or
			/// the original price for hidden items.
			/// </summary>
			View GetHiddenAdjustedItem(int position, View convertView, ViewGroup parent)
			{
				bool aNewOne = convertView == null;

				int idToUse = 0;

				idToUse = Resource.Layout.ClientParListRowLayout;
				View view = convertView ?? activity.LayoutInflater.Inflate (idToUse, parent, false);

				TextView nameTv = view.FindViewById<TextView> (Resource.Id.nameTv);
				TextView onHandTimesTv = view.FindViewById<TextView> (Resource.Id.onHandTimesTv);
				TextView priceTimesTv = view.FindViewById<TextView> (Resource.Id.priceTv);
				TextView onHandTv = view.FindViewById<TextView> (Resource.Id.onHandTv);
				TextView parLevelTimesTv = view.FindViewById<TextView>(Resource.Id.parLevelTv);
				Button newBt = view.FindViewById<Button> (Resource.Id.newBt);
				Button countedBt = view.FindViewById<Button> (Resource.Id.countedBt);
				Button soldBt = view.FindViewById<Button> (Resource.Id.soldBt);
				Button moreBt = view.FindViewById<Button> (Resource.Id.furtherBt);
				var rowHidden = view.FindViewById<LinearLayout>(Resource.Id.rowHidden);
				Button addHiddenItem = view.FindViewById<Button> (Resource.Id.hideItemBtn);
				Button addAdjustmentItem = view.FindViewById<Button>(Resource.Id.adjustmentItemBtn);

				if (Config.HidePriceInTransaction)
				{
					priceTimesTv.Visibility = ViewStates.Gone;
				}

				rowHidden.Visibility = ViewStates.Gone;

				countedBt.Visibility = moreBt.Visibility = ViewStates.Invisible;
				parLevelTimesTv.Visibility = newBt.Visibility = ViewStates.Invisible;

				soldBt.Visibility = ViewStates.Visible;
				if (Config.HideProdOnHand)
				{
					onHandTimesTv.Visibility = ViewStates.Invisible;
				}

				DailyParLevelLine line = Lines [position];

				if (line.Sold.HiddenItem)
				{
					nameTv.SetTextColor(activity.Resources.GetColor(Resource.Color.red));
				}
				else
				{
					nameTv.SetTextColor(activity.Resources.GetColor(Resource.Color.orange));
				}


				onHandTv.Visibility = ViewStates.Gone;

				nameTv.Text = line.Product.Name;
				onHandTimesTv.Text = activity.GetString (Resource.String.invPar) + line.Product.CurrentInventory.ToString();
				soldBt.Text = line.Sold.Qty.ToString ();

				priceTimesTv.Text = activity.GetString (Resource.String.price) + line.Sold.Price.ToString ("C");

				if (line.Sold.HiddenItem)
				{
					priceTimesTv.Text = activity.GetString(Resource.String.price) + line.OriginalPrice.ToString("C");
				}
					
				if (!line.Enable || Order.Finished) {
					soldBt.Enabled = false;
				} else {
					soldBt.Enabled = true;
				}					

				T h = new T { Line = line, NewPar = newBt, Counted = countedBt, Sold = soldBt, Credit = moreBt };

				countedBt.Tag = h;
				newBt.Tag = h;
				soldBt.Tag = h;
				moreBt.Tag = h;
				view.Tag = h;

				AssignEvents (aNewOne, view, newBt, countedBt, soldBt, moreBt, addHiddenItem, addAdjustmentItem);
				
				if (line.CurrentFocus) {					
					view.SetBackgroundColor (Config.BlueColor);
				} else {
					view.SetBackgroundColor (Color.White);
				}

				return view;
			}
				
			/// <summary>
			/// Handlers are attached only when the view is newly inflated. Attaching them on every
			/// bind would stack duplicates on recycled views, and one tap would run the edit
			/// several times.
			/// </summary>
			protected virtual void AssignEvents (bool aNewOne, View view, Button newPar, Button counted, Button sold, Button credit, Button hidden, Button adjustment)
			{

				if (aNewOne) {
					newPar.Click += NewParButton_Click;
					counted.Click += CountedButton_Click;
					sold.Click += SoldButton_Click;
					credit.Click += CreditButton_Click;
					view.Click += NameLabel_Click;
					hidden.Click += AddHiddenItem_Clik;
					adjustment.Click += AddAdjustmentItem_Clik;
				}
			}
				
			/// <summary>
			/// Both handlers add a zero-quantity detail for the tagged line's product; the bool
			/// chooses hidden (true) or adjustment (false).
			/// </summary>
			protected void AddAdjustmentItem_Clik(object sender, EventArgs e)
			{
				var btn = sender as Button;
				var line = btn.Tag as DailyParLevelLine;
				AddHiddenItem(line.Product, false);
			}

			protected void AddHiddenItem_Clik (object sender, EventArgs e)
			{
				var btn = sender as Button;
				var line = btn.Tag as DailyParLevelLine;
				AddHiddenItem(line.Product, true);
			}

			protected void More_Click(object sender, EventArgs e)
			{				
				var btn = sender as Button;
				var line = btn.Tag as DailyParLevelLine;

				Android.App.AlertDialog.Builder alertDialogBuilder = new Android.App.AlertDialog.Builder(activity);
				alertDialogBuilder.SetTitle (activity.GetString (Resource.String.options));

				var items = new List<string> ();

				var carried = Lines
					.Where(x => x.Product.ProductId == line.Product.ProductId && x.Sold != null && (x.Sold.HiddenItem || x.Sold.AdjustmentItem))
					.ToList();

				if (!carried.Any(x => x.Product.ProductId == line.Product.ProductId && x.Sold != null && x.Sold.HiddenItem))
				{
					items.Add (activity.GetString (Resource.String.hideItem));
				}

				if (!carried.Any(x => x.Product.ProductId == line.Product.ProductId && x.Sold != null && x.Sold.AdjustmentItem))
				{				
					items.Add (activity.GetString (Resource.String.adjustment));
				}

				alertDialogBuilder.SetItems (items.ToArray (), (sender1, e1) => {
                    if (line != null && line.Product != null)
                    {
                        AddHiddenItem(line.Product, items[e1.Which] == activity.GetString(Resource.String.hideItem));
                    }
				});

				// set dialog message
				alertDialogBuilder
					.SetNegativeButton (activity.GetString (Resource.String.cancel),
						delegate (object sender1, DialogClickEventArgs e1) {
						}
				);

				// create alert dialog
				AlertDialog alertDialog = alertDialogBuilder.Create ();
				alertDialogBuilder.SetCancelable (true);

				// show it
				alertDialog.Show ();
			}

			/// <summary>
			/// Adds a zero-quantity detail marked hidden or adjustment, saves the order, rebuilds
			/// the list and focuses the new row. Only adjustments take the client's price.
			/// </summary>
			private void AddHiddenItem(Product product, bool isHidden)
			{			
				var detail = new OrderDetail(product, 0, Order);
				detail.HiddenItem = isHidden;
				detail.AdjustmentItem = !isHidden;

				if (detail.AdjustmentItem)
				{
					detail.Price = Product.GetPriceForProduct (product, Order.Client, false, true);
				}

				Order.AddDetail(detail);
				Order.Save();

				activity.Refresh();

				if (isHidden) {
					// Lines is read after Refresh, so the search runs on the rebuilt list.
					activity.SetViewToCurrentHiddenProduct (Lines, product.ProductId);
				} else {
					activity.SetViewToCurrentAdjustmentProduct (Lines, product.ProductId);
				}
			}

			/// <summary>
			/// Opens product details for hidden or adjustment rows and the par history screen for
			/// the others. Line string and order id are sent only when history editing is on.
			/// </summary>
			public void NameLabel_Click (object sender, EventArgs e)
			{				
				var nameLabel = sender as View;
				T h = nameLabel.Tag as T;

				if (h.Line.Sold != null) {
					if (h.Line.Sold.HiddenItem || h.Line.Sold.AdjustmentItem) {
						using (var intent = new Intent (activity, typeof(ProductDetailsActivity))) {
							intent.PutExtra ("clientId", Order.Client.ClientId);
							intent.PutExtra ("productId", h.Line.Product.ProductId);
							activity.StartActivity (intent);
						}
						return;
					}
				}
					
				using (var intent = new Intent(activity, typeof(ClientDailyPLHistoryActivity))) {							
					intent.PutExtra("productIdIntent",h.Line.ParLevel.Product.ProductId);
					intent.PutExtra("clientIdIntent",h.Line.ParLevel.ClientId);
					if (Config.EditParInHistory) {
						intent.PutExtra("lineStringIntent",h.Line.ToString());
						intent.PutExtra("orderIdIntent",Order.OrderId.ToString());
					}

					activity.StartActivity(intent);
				}

				return;
			}		

			protected void NameLabel_LongClick (object sender, View.LongClickEventArgs e)
			{
				activity.DisplayDialog (activity.GetString (Resource.String.alert), activity.GetString (Resource.String.deleteParLevelLine), false, activity.GetString (Resource.String.yes), activity.GetString (Resource.String.no), (object b, DialogClickEventArgs c) => { 
					
					var txtView = sender as TextView;
					T h = txtView.Tag as T;

					if (h.Line.ParLevel.Id < 0) {
						h.Line.ParLevel.NewQty = 0;
					} else {
						h.Line.ParLevel.Void ();
					}

					if (h.Line.Sold != null) {
						Order.DeleteDetail (h.Line.Sold, true);
						h.Line.Sold = null;
					}

					if (h.Line.Return != null) {
						Order.DeleteDetail (h.Line.Return, true);
						h.Line.Return = null;
					}

					h.NewPar.Text = h.Line.ParLevel.NewQty.ToString();
					h.Counted.Text = "0";
					h.Sold.Text = "0";
					h.Credit.Text = "0";

					NotifyDataSetChanged ();
					activity.UpdateUi ();

				}, (object b, DialogClickEventArgs c) => {

				});

			}

			/// <summary>
			/// Opens a dialog with a dump field and a returns field, prefilled with the current
			/// quantities in the current culture. A non-empty DefaultCreditDetType of "dump" shows
			/// only dump; any other value shows only returns.
			/// </summary>
			protected void CreditButton_Click (object sender, EventArgs e)
			{
				var btn = sender as Button;
				T h = btn.Tag as T;

				activity.SetPreviousLine (h.Line);

				Android.App.AlertDialog.Builder alertDialogBuilder = new Android.App.AlertDialog.Builder (activity);
				alertDialogBuilder.SetTitle (h.Line.Product.Name);

				LayoutInflater li = LayoutInflater.From (activity);
				View promptsView = li.Inflate(Resource.Layout.PriceAndQtyLayout, null);

				var txtDump = promptsView.FindViewById<TextView>(Resource.Id.priceText);
				txtDump.Text = "  " + activity.GetString(Resource.String.dump) + ": ";

				var dump = promptsView.FindViewById<EditText>(Resource.Id.firstText);
				dump.InputType = Android.Text.InputTypes.ClassNumber | Android.Text.InputTypes.NumberFlagDecimal;
				dump.Tag = btn.Tag;
				dump.Text = "0";
				if (h.Line.Dump != null)
				{
					dump.Text = h.Line.Dump.Qty.ToString (CultureInfo.CurrentCulture);
				}

				var txtReturns = promptsView.FindViewById<TextView>(Resource.Id.qtyText);
				txtReturns.Text = "  " + activity.GetString(Resource.String.returns) + ": ";

				var editText = promptsView.FindViewById<EditText>(Resource.Id.secondText);
				editText.InputType = Android.Text.InputTypes.ClassNumber | Android.Text.InputTypes.NumberFlagDecimal;
				editText.Tag = btn.Tag;
				editText.Text = "0";
				if (h.Line.Return != null) {
					editText.Text = h.Line.Return.Qty.ToString (CultureInfo.CurrentCulture);
				}

				if (!string.IsNullOrEmpty(Config.DefaultCreditDetType))
				{
					if (Config.DefaultCreditDetType.ToLower() == "dump")
					{
						txtReturns.Visibility = ViewStates.Gone;
						editText.Visibility = ViewStates.Gone;
					}
					else
					{
						txtDump.Visibility = ViewStates.Gone;
						dump.Visibility = ViewStates.Gone;
					}
				}
								
				dump.SetSelectAllOnFocus (true); 
				editText.SetSelectAllOnFocus (true); 

				dump.RequestFocus ();

				alertDialogBuilder.SetView(promptsView);

				alertDialogBuilder.SetPositiveButton (activity.GetString (Resource.String.acceptButton), (sender1, e1) => {

					// Text that fails TryParse leaves 0, which makes CreditHandler delete any
					// existing credit of that kind.
					float retuns = 0;
					float.TryParse(editText.Text, out retuns);

					float dumpq = 0;
					float.TryParse(dump.Text, out dumpq);

					CreditHandler(dumpq, retuns, h);

					NotifyDataSetChanged ();

					activity.UpdateUi ();
				});				

				alertDialogBuilder.SetNegativeButton (activity.GetString (Resource.String.cancel),
					delegate (object sender1, DialogClickEventArgs e1) {
					});
				alertDialogBuilder.SetCancelable(false);

				AlertDialog alertDialog = alertDialogBuilder.Create ();

				alertDialog.Show ();
				alertDialog.Window.SetSoftInputMode (SoftInput.StateVisible);
			}

			/// <summary>
			/// Applies both credit quantities. A zero removes that credit detail and its related
			/// item; a non-zero value creates the detail if needed and sets its quantity and price.
			/// It then saves the order and can update new par.
			/// </summary>
			protected void CreditHandler (float dump, float retuns, T h)
			{
				bool needRefresh = false;

				if (retuns == 0) {

					if (h.Line.Return != null) {
						// The return's inventory call with 1 is made before the detail is dropped,
						// the same first half of the pair used below.
						Order.UpdateInventory (h.Line.Return, 1);
						this.Order.DeleteRelated (h.Line.Return, true);
						this.Order.Details.Remove (h.Line.Return);
						h.Line.Return = null;
						needRefresh = true;
					}
				} else {

					OrderDetail detail = h.Line.Return;
					if (detail == null) {
						detail = new OrderDetail(h.Line.Product, 0, Order);
						detail.IsCredit = true;
						detail.Damaged = false;					
						detail.ExpectedPrice = h.Line.Price;

						Order.Details.Add(detail);

						h.Line.Return = detail;						
					}

					// Inventory calls are paired: 1 with the old quantity before the change, -1
					// with the new quantity after it. Dumps make neither call.
					Order.UpdateInventory (h.Line.Return, 1);
					h.Line.Return.Qty = retuns;
					h.Line.Return.Price = h.Line.Price;
					Order.UpdateInventory (h.Line.Return, -1);

					needRefresh = AddEditRelatedItem(h.Line.Return);
				}

				if (dump == 0) {

					if (h.Line.Dump != null) {						
						this.Order.DeleteRelated (h.Line.Dump, true);
						this.Order.Details.Remove (h.Line.Dump);
						h.Line.Dump = null;
						needRefresh = true;
					}
				} else {

					OrderDetail detail = h.Line.Dump;
					if (detail == null) {
						detail = new OrderDetail(h.Line.Product, 0, Order);
						detail.IsCredit = true;
						detail.Damaged = true;					
						detail.ExpectedPrice = h.Line.Price;

						Order.Details.Add(detail);

						h.Line.Dump = detail;						
					}

					h.Line.Dump.Qty = dump;
					h.Line.Dump.Price = h.Line.Price;

					needRefresh = AddEditRelatedItem(h.Line.Dump);
				}

				Order.Save ();



				h.Credit.Text = (retuns + dump).ToString ();

				// New par becomes counted plus sold, minus credits when configured, floored at 0.
				// For example, counted 4, sold 6 and returned 2 gives 8.
				if (Config.AlwaysUpdateNewPar) {
					var Qty = h.Line.ParLevel.Counted;
					if (h.Line.Sold != null) Qty += h.Line.Sold.Qty;

					if (Config.IncludeCredInNewParCalc) {
						if (h.Line.Return != null) Qty -= h.Line.Return.Qty;
						if (h.Line.Dump != null) Qty -= h.Line.Dump.Qty;
					}


					if (Qty < 0)
						Qty = 0;

					h.Line.ParLevel.SetNewPar(Qty);
					h.NewPar.Text = Qty.ToString();
				}

				if (needRefresh) {
					activity.Refresh ();
				}

			}

			/// <summary>
			/// Opens a dialog for the sold quantity, plus a price field only when price changes are
			/// allowed and the sale is not a hidden item, plus a comment.
			/// </summary>
			protected void SoldButton_Click (object sender, EventArgs e)
			{											
				var btn = sender as Button;
				T h = btn.Tag as T;
				activity.SetPreviousLine (h.Line);

				Android.App.AlertDialog.Builder alertDialogBuilder = new Android.App.AlertDialog.Builder (activity);
				alertDialogBuilder.SetMessage (h.Line.Product.Name);
				alertDialogBuilder.SetTitle (activity.GetString (Resource.String.counted));

				LayoutInflater li = LayoutInflater.From(activity);
				View promptsView = li.Inflate(Resource.Layout.PriceAndQtyLayout, null);

				var editText = promptsView.FindViewById<EditText>(Resource.Id.firstText);
				editText.InputType = Android.Text.InputTypes.ClassNumber | Android.Text.InputTypes.NumberFlagDecimal;
				editText.Text = h.Sold.Text;

				var countedTv = promptsView.FindViewById<TextView>(Resource.Id.priceText);
				countedTv.Text = activity.GetString (Resource.String.counted);
				EditText editText2 = null;	
				var priceTv = promptsView.FindViewById<TextView>(Resource.Id.qtyText);
				priceTv.Text = activity.GetString (Resource.String.price);

				var canEditPrice = Config.CanChangePrice (Order, h.Line.Product, false);
				var isHiddenItem = h.Line.Sold != null && h.Line.Sold.HiddenItem;

				if (canEditPrice && !isHiddenItem) {					
					editText2 = promptsView.FindViewById<EditText>(Resource.Id.secondText);
					editText2.InputType = Android.Text.InputTypes.ClassNumber | Android.Text.InputTypes.NumberFlagDecimal;
					editText2.SetSelectAllOnFocus (true);
					if (h.Line.Sold != null) {
						editText2.Text = h.Line.Sold.Price.ToString ();
					} else {
						editText2.Text = h.Line.Price.ToString ();
					}
				} else {
					var secondaryLayout = promptsView.FindViewById<LinearLayout> (Resource.Id.secondLayout);
					secondaryLayout.Visibility = ViewStates.Gone;				
				}

				var commentLayout = promptsView.FindViewById<LinearLayout> (Resource.Id.commentLayout);
				commentLayout.Visibility = ViewStates.Visible;
				var commentET = promptsView.FindViewById<EditText> (Resource.Id.commentET);
				if (h.Line.Sold != null)
					commentET.Text = h.Line.Sold.Comments;


				editText.SetSelectAllOnFocus (true); 

				editText.RequestFocus ();

				alertDialogBuilder.SetView(promptsView);

				alertDialogBuilder.SetPositiveButton (activity.GetString (Resource.String.acceptButton), (sender1, e1) => {
					try { 						
						float qty = Convert.ToSingle(editText.Text);

						if (editText2 != null) {
							// A bad price shows a message and returns before SoldHandler, so the
							// quantity is not changed either.
							try {
								h.Line.Price = Convert.ToDouble (editText2.Text);
							} catch (System.Exception exc) {
								Logger.CreateLog (exc);
								activity.DisplayDialog(activity.GetString (Resource.String.attention), activity.GetString (Resource.String.invalidQuantityX));

								// return to prevent the actual update of the qty when entering invalid value
								return;
							}
						}

						SoldHandler(qty, h, commentET.Text);
											
						NotifyDataSetChanged();						

					} catch (System.Exception exc) {
						activity.DisplayDialog(activity.GetString (Resource.String.attention), activity.GetString (Resource.String.invalidQuantityX));
						Logger.CreateLog (exc);
					}

					activity.UpdateUi ();
				});

				alertDialogBuilder.SetNegativeButton (activity.GetString (Resource.String.cancel),
					delegate (object sender1, DialogClickEventArgs e1) {
					});
				alertDialogBuilder.SetCancelable(false);

				AlertDialog alertDialog = alertDialogBuilder.Create ();

				alertDialog.Show ();
				alertDialog.Window.SetSoftInputMode (SoftInput.StateVisible);
			}				

			/// <summary>
			/// Sets the line's sold detail to the given quantity. Zero removes the detail;
			/// otherwise it creates or updates it, keeps inventory in step except for adjustment
			/// items, and handles related items.
			/// </summary>
			protected void SoldHandler (float qty, T h, string comment)
			{				
				if (h.Line.Sold == null || !h.Line.Sold.AdjustmentItem)
				{
					{
						// Only an increase is checked against stock. For example, sold 3 raised to
						// 5 with 1 in inventory gives 1 - 2 < 0, which is refused when inventory
						// is tracked and may not go below zero; decreases always pass.
						float checkqty = qty - (h.Line.Sold != null ? h.Line.Sold.Qty : 0);
						if (checkqty > 0 && h.Line.Product.CurrentInventory - checkqty < 0 && Config.TrackInventory && !Config.CanGoBelow0)
						{
							this.activity.DisplayDialog (activity.GetString (Resource.String.lockedTitle), activity.GetString (Resource.String.cantGetBelowZero));
							return;
						}
					}
				}

				bool needRefresh = false;

				if (qty == 0) {

					if (h.Line.Sold != null) {
						if (!h.Line.Sold.AdjustmentItem)
						{
							this.Order.UpdateInventory (h.Line.Sold, 1);
						}

						this.Order.DeleteRelated (h.Line.Sold, true);

						this.Order.Details.Remove (h.Line.Sold);
						h.Line.Sold = null;
						needRefresh = true;
					}

				} else {

					if (h.Line.Sold == null) {
						var detail = new OrderDetail(h.Line.Product, 0, Order);
						detail.ExpectedPrice = h.Line.Price;
						Order.Details.Add(detail);

						h.Line.Sold = detail;
					}					

					if (!h.Line.Sold.AdjustmentItem)
					{
						Order.UpdateInventory(h.Line.Sold, 1);
					}

					h.Line.Sold.Qty = qty;
					// h.Line.Price holds the price from the dialog when it was edited, or the
					// line's existing price otherwise.
					h.Line.Sold.Price = h.Line.Price;
					h.Line.Sold.Comments = comment;

					if (!h.Line.Sold.AdjustmentItem)
					{
						Order.UpdateInventory(h.Line.Sold, -1);
					}

					needRefresh = AddEditRelatedItem(h.Line.Sold);
				}

				Order.Save ();

				h.Sold.Text = qty.ToString ();

				// Hidden and adjustment lines have no par level, so new par is updated only for
				// par rows. For example, sold 5 with counted 3 and no credits gives 8.
				if (Config.AlwaysUpdateNewPar && h.Line.ParLevel != null) {

					var newQty = qty + h.Line.ParLevel.Counted;

					if (Config.IncludeCredInNewParCalc) {
						if (h.Line.Return != null) newQty -= h.Line.Return.Qty;
						if (h.Line.Dump != null) newQty -= h.Line.Dump.Qty;
					}

					if (newQty < 0)
						newQty = 0;

					h.Line.ParLevel.SetNewPar(newQty);
					h.NewPar.Text = newQty.ToString ();
				}

				if (needRefresh) {
					activity.Refresh ();
				}
			}

			/// <summary>
			/// Opens a dialog for the counted quantity, prefilled with the par level's current
			/// count.
			/// </summary>
			protected void CountedButton_Click (object sender, EventArgs e)
			{
				var btn = sender as Button;
				T h = btn.Tag as T;

				activity.SetPreviousLine (h.Line);

				Android.App.AlertDialog.Builder alertDialogBuilder = new Android.App.AlertDialog.Builder (activity);
				alertDialogBuilder.SetMessage (h.Line.Product.Name);
				alertDialogBuilder.SetTitle (activity.GetString (Resource.String.counted));

				EditText edit = new EditText (activity);
				edit.InputType = Android.Text.InputTypes.ClassNumber|Android.Text.InputTypes.NumberFlagDecimal;
				edit.SetSelectAllOnFocus (true); 
				edit.Text = h.Line.ParLevel.Counted.ToString ();

				edit.RequestFocus ();

				alertDialogBuilder.SetView (edit);

				alertDialogBuilder.SetPositiveButton (activity.GetString (Resource.String.acceptButton), (sender1, e1) => {						
					try { 						
						float qty = Convert.ToSingle (edit.Text);
						CountedHandler (qty, h);

						NotifyDataSetChanged ();
					} catch (System.Exception exc) {
						activity.DisplayDialog (activity.GetString (Resource.String.attention), activity.GetString (Resource.String.invalidQuantityX));
						Logger.CreateLog (exc);
					}

					activity.UpdateUi ();
				});

				alertDialogBuilder.SetNegativeButton (activity.GetString (Resource.String.cancel),
					delegate (object sender1, DialogClickEventArgs e1) {
					});
				alertDialogBuilder.SetCancelable(false);

				AlertDialog alertDialog = alertDialogBuilder.Create ();

				alertDialog.Show ();
				alertDialog.Window.SetSoftInputMode (SoftInput.StateVisible);
			}		

			/// <summary>
			/// Stores the count, then derives the sale from the par figures. The sale detail is
			/// created, resized or removed to match, and new par may be recomputed.
			/// </summary>
			protected void CountedHandler (float qty, T h)
			{
				bool needRefresh = false;
				h.Line.ParLevel.SetCountedQty (qty);			
				float Sold = GetSoldQty (h.Line, false);
				if (h.Line.Sold != null)
				{
					// The current sale's inventory call with 1 runs before the cap, so the cap
					// compares against CurrentInventory as read after that call.
					Order.UpdateInventory (h.Line.Sold, 1);					
				}

				// For example, a derived sale of 8 with 5 in inventory becomes 5 when inventory is
				// tracked and may not go below zero.
				if (Sold > h.Line.Product.CurrentInventory && Config.TrackInventory && !Config.CanGoBelow0) {
					Sold = h.Line.Product.CurrentInventory;
				}

				if (Sold == 0) {
					if (h.Line.Sold != null) {
						this.Order.DeleteRelated (h.Line.Sold, true);

						this.Order.Details.Remove (h.Line.Sold);
						h.Line.Sold = null;
						needRefresh = true;
					}

				} else {

					if (h.Line.Sold == null) {
						var detail = new OrderDetail(h.Line.Product, 0, Order);
						detail.ExpectedPrice = h.Line.Price;
						Order.Details.Add(detail);
						h.Line.Sold = detail;
					}

					h.Line.Sold.Qty = Sold;
					h.Line.Sold.Price = h.Line.Price;

					if (!h.Line.Sold.AdjustmentItem)
					{
						Order.UpdateInventory(h.Line.Sold, -1);
					}

					needRefresh = AddEditRelatedItem(h.Line.Sold);
				}
					
				h.Sold.Text = Sold.ToString ();
				h.Counted.Text = qty.ToString();

				if (Config.AlwaysUpdateNewPar) {

					// New par is the derived sale plus the count. For example, par 10 counted 4
					// sells 6, and new par becomes 10 before credits.
					var newQty = Sold + qty;

					if (Config.IncludeCredInNewParCalc) {
						if (h.Line.Return != null) newQty -= h.Line.Return.Qty;
						if (h.Line.Dump != null) newQty -= h.Line.Dump.Qty;
					}

					if (newQty < 0)
						newQty = 0;

					h.Line.ParLevel.SetNewPar (newQty);
					h.NewPar.Text = newQty.ToString ();
				}

				Order.Save ();

				if (needRefresh) {
					activity.Refresh ();
				}
			}

			/// <summary>
			/// Opens a dialog for the new par quantity, prefilled from the row's button text.
			/// </summary>
			protected void NewParButton_Click (object sender, EventArgs e)
			{
				var btn = sender as Button;
				T h = btn.Tag as T;

				activity.SetPreviousLine (h.Line);

				Android.App.AlertDialog.Builder alertDialogBuilder = new Android.App.AlertDialog.Builder (activity);
				alertDialogBuilder.SetMessage (h.Line.Product.Name);
				alertDialogBuilder.SetTitle (activity.GetString (Resource.String.qtyNewPar));

				EditText edit = new EditText (activity);
				edit.InputType = Android.Text.InputTypes.ClassNumber|Android.Text.InputTypes.NumberFlagDecimal;
				edit.SetSelectAllOnFocus (true); 
				edit.Text = h.NewPar.Text;

				edit.RequestFocus ();

				alertDialogBuilder.SetView (edit);

				alertDialogBuilder.SetPositiveButton (activity.GetString (Resource.String.acceptButton), (sender1, e1) => {						
					try { 						
						float qty = Convert.ToSingle (edit.Text);
						NewParHandler (qty, h);

						NotifyDataSetChanged ();
					} catch (System.Exception exc) {
						activity.DisplayDialog (activity.GetString (Resource.String.attention), activity.GetString (Resource.String.invalidQuantityX));
						Logger.CreateLog (exc);
					}

					activity.UpdateUi ();
				});

				alertDialogBuilder.SetNegativeButton (activity.GetString (Resource.String.cancel),
					delegate (object sender1, DialogClickEventArgs e1) {
					});
				alertDialogBuilder.SetCancelable(false);

				AlertDialog alertDialog = alertDialogBuilder.Create ();

				alertDialog.Show ();
				alertDialog.Window.SetSoftInputMode (SoftInput.StateVisible);
			}		

			/// <summary>
			/// Stores new par and derives the sale from it, following the same create, cap and
			/// remove steps as CountedHandler.
			/// </summary>
			protected void NewParHandler(float qty, T h)
			{				
				bool needRefresh = false;

				// A zero with no sale and no return asks to delete a par level with a negative id.
				// For other par levels it just sets new par to 0.
				if (qty == 0 && h.Line.Sold == null && h.Line.Return == null) {

					if (h.Line.ParLevel.Id < 0) {
						DeleteLine (h);
						return;
					} else {
						h.Line.ParLevel.SetNewPar (qty);
						h.NewPar.Text = "0";
						return;
					}						

				} else {

					h.Line.ParLevel.SetNewPar (qty);

					// For example, new par 12 with counted 4 gives a sale of 8, which the
					// inventory cap below can lower.
					float Sold = GetSoldQty (h.Line, true);

					if (h.Line.Sold != null) {
						Order.UpdateInventory (h.Line.Sold, 1);
					} 

					if (Sold > h.Line.Product.CurrentInventory && Config.TrackInventory && !Config.CanGoBelow0) {
						Sold = h.Line.Product.CurrentInventory;
					}

					if (Sold == 0) {

						if (h.Line.Sold != null) {
							Order.DeleteRelated (h.Line.Sold, true);							
							this.Order.Details.Remove (h.Line.Sold);
							h.Line.Sold = null;
							needRefresh = true;
						}

					} else {

						if (h.Line.Sold == null) {
							var detail = new OrderDetail(h.Line.Product, 0, Order);
							detail.ExpectedPrice = h.Line.Price;
							Order.Details.Add(detail);
							h.Line.Sold = detail;
						} 

						h.Line.Sold.Qty = Sold;
						h.Line.Sold.Price = h.Line.Price;

						if (!h.Line.Sold.AdjustmentItem)
						{
							Order.UpdateInventory(h.Line.Sold, -1);
						}

						needRefresh = AddEditRelatedItem(h.Line.Sold);
					}

					h.Sold.Text = Sold.ToString ();

					h.NewPar.Text = qty.ToString();					
				}

				Order.Save ();

				if (needRefresh) {
					activity.Refresh ();
				}
			}

			/// <summary>
			/// Asks for confirmation. Yes voids the par level and rebuilds the list; No keeps the
			/// line with new par 0.
			/// </summary>
			protected void DeleteLine (T h)
			{						
				activity.DisplayDialog (activity.GetString (Resource.String.alert), activity.GetString (Resource.String.deleteParLevelLineMessage), false, activity.GetString (Resource.String.yes), activity.GetString (Resource.String.no), (object b, DialogClickEventArgs c) => {

					h.Line.ParLevel.Void();

					activity.Refresh ();

				}, (object b, DialogClickEventArgs c) => {

					h.Line.ParLevel.SetNewPar (0);
					h.NewPar.Text = "0";

				});
			}

			/// <summary>
			/// Sale is new par minus counted, or new par minus par when not counted. With
			/// AlwaysUpdateNewPar, counting (fromNew false) uses par minus counted instead, for
			/// example 10 - 4 = 6. The result is floored at 0.
			/// </summary>
			protected float GetSoldQty(DailyParLevelLine Line, bool fromNew)
			{									
				float Sold = Line.ParLevel.NewQty - Line.ParLevel.Counted ;

				if (!Line.ParLevel.CountedFlag) {					
					Sold = Line.ParLevel.NewQty - Line.ParLevel.Qty;
				}

				if (Config.AlwaysUpdateNewPar) {	

					if (fromNew) {
						Sold = Line.ParLevel.NewQty - Line.ParLevel.Counted;
					} else {
						Sold = Line.ParLevel.Qty - Line.ParLevel.Counted;
					}
				}					

				if (Sold < 0) {
					Sold = 0;
				}

				return Sold;
			}


			/// <summary>
			/// Adds or updates the related-item detail named by the product's "relateditem" extra
			/// property. It returns true only when a new detail was added, so the caller rebuilds
			/// the list to show it.
			/// </summary>
			protected bool AddEditRelatedItem(OrderDetail orderDetail)
			{

				bool useRelated = true;

				// The client extra property USERELATED with value NO or 0, compared without case,
				// turns related items off.
				if (activity.order.Client.ExtraProperties != null) {				
					var prop = activity.order.Client.ExtraProperties.FirstOrDefault(x => x.Item1.ToUpperInvariant() == "USERELATED");

					if (prop != null) {
						if (prop.Item2.ToUpperInvariant() == "NO" || prop.Item2.ToUpperInvariant() == "0") {
							useRelated = false;
						}
					}
				}


				if (useRelated &&orderDetail.Product.ExtraPropertiesAsString.Length > 0) {

					foreach (Tuple<string,string> prop in orderDetail.Product.ExtraProperties) {
						if(prop.Item1.ToLowerInvariant() == "relateditem") { 
							if(orderDetail.RelatedOrderDetail == 0)
							{
								// The property value is read as a product id; text that is not
								// numeric throws here.
								Product newProd = DrameTia.Product.Find(Convert.ToInt32(prop.Item2),true);

								if (null == newProd) {
									Logger.CreateLog("Related item of product "+Convert.ToInt32(prop.Item2)+" was not found");
									return false;
								}
							
								// The related detail copies the quantity and credit flag. Its
								// price is price level 0, times the unit conversion when a unit of
								// measure is set, and it takes the product's DEFAULT_LOT when one
								// exists.
								OrderDetail newOrder = new OrderDetail(newProd, orderDetail.Qty, activity.order);

								newOrder.Price = newProd.PriceLevel0;
								newOrder.IsCredit = orderDetail.IsCredit;
								newOrder.ExpectedPrice = newOrder.Price;
								newOrder.FromOffer = false;
								newOrder.Substracted = true;
								if (orderDetail.UnitOfMeasure != null) {
									newOrder.UnitOfMeasure = orderDetail.UnitOfMeasure;
									newOrder.Price = newProd.PriceLevel0 * orderDetail.UnitOfMeasure.Conversion;
								} else
									newOrder.Price = newProd.PriceLevel0;

								var newLot = newProd.ExtraProperties.FirstOrDefault(x => x.Item1 == "DEFAULT_LOT");
								if (newLot != null)
									newOrder.Lot = newLot.Item2;
							
								activity.order.AddDetail(newOrder);
								// Linking the original to the new detail's id is what later lets
								// GetParLevelLine lock the related row.
								orderDetail.RelatedOrderDetail = newOrder.OrderDetailId;								
								return true;

							}
							else
							{
								// Once linked, only the quantity is kept equal to the original's,
								// and the method returns false.
								var relatedOrder = activity.order.Details.First(x => x.OrderDetailId == orderDetail.RelatedOrderDetail);
								relatedOrder.Qty = orderDetail.Qty;
							}
						}
					}
				}

				return false;											
			}
		}

		class DraggableListAdapter : ListAdapter, IDraggableListAdapter
		{

			public DraggableListAdapter (ClientDailyParLevelActivity context, List<DailyParLevelLine> productWithInventoryList, Order order)
				: base(context, productWithInventoryList, order)
			{				
				// int.MinValue matches no position, so no row starts hidden.
				mMobileCellPosition = int.MinValue;
			}				

			public override Java.Lang.Object GetItem (int position)
			{
				return Lines [position];
			}

			public override long GetItemId (int position)
			{
				return position;
			}

			public override int Count {
				get { return Lines.Count; }
			}

			/// <summary>
			/// Swaps two rows and renumbers their positions. The item that was at indexOne ends at
			/// indexTwo and becomes focused. For example, SwapItems(2, 3) moves row 2 to 3 and
			/// focuses it; -1 for either index does nothing.
			/// </summary>
			public void SwapItems (int indexOne, int indexTwo)
			{
				if (activity.previous != null) {
					activity.previous.CurrentFocus = false;
				}

				if (indexOne == -1 || indexTwo == -1) {
					return;
				}
				
				var dOne = Lines [indexOne];
				Lines [indexOne] = Lines [indexTwo];
				Lines [indexOne].PositionInList = indexOne;

				Lines [indexTwo] = dOne;
				Lines [indexTwo].PositionInList = indexTwo;

				Lines [indexTwo].CurrentFocus = true;
				activity.previous = Lines [indexTwo];

				NotifyDataSetChanged ();
			}						

			public override View GetView (int position, View convertView, ViewGroup parent)
			{
				View v = base.GetView (position, convertView, parent);

				// The row at mMobileCellPosition is hidden. TranslationY is reset so a recycled
				// view does not keep an offset from earlier drawing.
				v.Visibility = mMobileCellPosition == position ? ViewStates.Invisible : ViewStates.Visible;

				v.TranslationY = 0;

				return v;
			}
			
			/// <summary>
			/// Same wiring as the base version but without the row click, which the draggable list
			/// gets through SetAdapter.
			/// </summary>
			protected override void AssignEvents (bool aNewOne, View view, Button newPar, Button counted, Button sold, Button credit, Button hidden, Button adjustment)
			{
				if (aNewOne) {
					newPar.Click += NewParButton_Click;
					counted.Click += CountedButton_Click;
					sold.Click += SoldButton_Click;
					credit.Click += CreditButton_Click;
					hidden.Click += AddHiddenItem_Clik;
					adjustment.Click += AddAdjustmentItem_Clik;
				}			
			}
		}				

		public override bool OnCreateOptionsMenu (IMenu menu)
		{
			MenuInflater.Inflate (Resource.Menu.payment_menu, menu);

			// Looks for a payment whose OrderId text contains this order's UniqueId.
			var existingPayment = InvoicePayment.List.FirstOrDefault(x => x.OrderId != null && x.OrderId.IndexOf(order.UniqueId) >= 0);
			
			var menuItem = menu.FindItem(Resource.Id.paymentMenu);
			if (menuItem != null)
				menuItem.SetVisible(order.AsPresale || order.Finished && existingPayment == null);

			menuItem = menu.FindItem(Resource.Id.hiddenItem);
			if (menuItem != null)
				menuItem.SetVisible(Config.HiddenItemCustomization);

			menuItem = menu.FindItem(Resource.Id.adjustmentItem);
			if (menuItem != null)
				menuItem.SetVisible(Config.HiddenItemCustomization);

			return true;
		}

		public override bool OnOptionsItemSelected (IMenuItem item)
		{			
			if (item.ItemId == Android.Resource.Id.Home) {
				// Home follows the back path, so it also finalizes.
				return OnKeyDown (Keycode.Back, null);
			}

			if (item.ItemId == Resource.Id.voidMenu) {
				RecordGAEvent ("menu option voidand clone");
				VoidAndClone ();
				return true;
			} 

			if (item.ItemId == Resource.Id.commentsMenu) {
				RecordGAEvent ("menu option Add Comment");
				ShowCommentsDialog ();
				return true;
			} 

			if (item.ItemId == Resource.Id.paymentMenu) {
				RecordGAEvent ("menu option Add Payment");
				GetPayment ();
				return true;
			} 

			if (item.ItemId == Resource.Id.emailMenu) {
				RecordGAEvent ("menu option Send by email");
				PdfHelper.SendOrderByEmail (order, this);		
				return true;
			}

			if (item.ItemId == Resource.Id.hiddenItem)
			{
				using (var intent = new Intent (this, DataAccess.ActivityProvider.CreateActivity ("CategoriesActivity").GetType ())) {
					intent.PutExtra (orderIdIntent, order.OrderId);
					intent.PutExtra ("hiddenItemIntent", "1");
					StartActivity (intent);
				}
				return true;
			}

			if (item.ItemId == Resource.Id.adjustmentItem)
			{
				using (var intent = new Intent (this, DataAccess.ActivityProvider.CreateActivity ("CategoriesActivity").GetType ()))
				{
					intent.PutExtra (orderIdIntent, order.OrderId);
					intent.PutExtra ("adjustmentItemIntent", "1");
					StartActivity (intent);
				}

				return true;
			}

			return base.OnOptionsItemSelected (item);

		}

		void GetPayment ()
		{
			RecordGAEvent ("add GetPayment button");

			using (var intent = new Intent(this, typeof(PaymentSetValuesActivity))) {
				// The order id is formatted with the invariant culture.
				intent.PutExtra ("ordersId", order.OrderId.ToString(System.Globalization.CultureInfo.InvariantCulture));
				intent.PutExtra ("commingFromFinalize", 1);
				StartActivity (intent);
			}
		}

		// Swaps in the cloned order, points the adapter at it, rebuilds the list, and enables the
		// bottom buttons unless the new order is finished.
		void VoidAndClone ()
		{
			order = Order.VoidAndClone (order, currentBatchId);
			adapter.Order = order;

			this.Refresh ();

			if (order.Finished) {

				this.prodButton.Enabled = 
					this.catButton.Enabled = 
					this.searchButton.Enabled = 
					this.doneButton.Enabled = this.printButton.Enabled = false;

			} else {

				this.prodButton.Enabled = 
					this.catButton.Enabled = 
					this.searchButton.Enabled = 
					this.doneButton.Enabled = this.printButton.Enabled = true;

			}					
		}

		void ShowCommentsDialog()
		{
			LayoutInflater li = LayoutInflater.From (this);
			View promptsView = li.Inflate (Resource.Layout.CommentsLayout, null);

			Android.App.AlertDialog.Builder alertDialogBuilder = new Android.App.AlertDialog.Builder (this);

			alertDialogBuilder.SetView (promptsView);

			var editText = promptsView.FindViewById<EditText> (Resource.Id.editTextDialogUserInput);
			editText.Text = order.Comments;

			// set dialog message
			alertDialogBuilder.SetCancelable (false).SetPositiveButton (GetString (Resource.String.ok), delegate(object sender, DialogClickEventArgs e) {
				order.Comments = editText.Text;
				order.Save ();
			});

			// create alert dialog
			AlertDialog alertDialog = null;

			alertDialogBuilder.SetNegativeButton (GetString (Resource.String.cancel),
				delegate(object sender, DialogClickEventArgs e) {
					alertDialog.Cancel ();
				}
			);
			alertDialog = alertDialogBuilder.Create ();

			// show it
			alertDialog.Show ();
			alertDialog.Window.SetSoftInputMode (SoftInput.StateVisible);

			return;

		}

		// Disposes the Android view wrappers held in fields and clears the references, then forces
		// a garbage collection.
		protected override void OnDestroy ()
		{
			base.OnDestroy ();

			if (printButton != null)
				printButton.Dispose ();
			printButton = null;

			if (prodButton != null)
				prodButton.Dispose ();
			prodButton = null;

			if (catButton != null)
				catButton.Dispose ();
			catButton = null;

			if (searchButton != null)
				searchButton.Dispose ();
			searchButton = null;

			if (doneButton != null)
				doneButton.Dispose ();
			doneButton = null;

			if (clientName != null)
				clientName.Dispose ();
			clientName = null;

			if (soldQtyTV != null)
				soldQtyTV.Dispose ();
			soldQtyTV = null;

			if (totalTV != null)
				totalTV.Dispose ();
			totalTV = null;

			if (listView != null)
				listView.Dispose ();
			listView = null;

			System.GC.Collect ();
		}

	}
}
