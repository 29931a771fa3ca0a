/*
 * Runs the consignment screen for one order. It loads the order whose id arrives in the launching
 * intent, lists its details, and lets the user change quantities by scanning, searching, tapping
 * row buttons or choosing menu options. An intent extra sets one of two modes: counting, which
 * records what is left and derives what was sold, and delivery, which sets the new consignment
 * quantity. Nearly every branch tests the counting field. Each edit changes the shared order
 * object, calls order.Save, then either rebuilds the adapter through RefreshList or refreshes the
 * summary labels through UpdateUI. Three nested adapters draw the rows and own the per-row
 * dialogs, reading the order, the mode and the highlighted position from the activity.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Media;
using Android.OS;
using Android.Runtime;
using Android.Text;
using Android.Util;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;

using DrameTia;

namespace CalbeRix
{
	/// <summary>
	/// SingleTop makes Android deliver a new intent to OnNewIntent on this same instance when the
	/// screen is already on top, instead of stacking a second copy. That covers a scan sent as an
	/// intent and a return that carries the last detail id, and it keeps the loaded order and the
	/// list position.
	/// </summary>
	[Activity(Label = "@string/consigment", MainLauncher = false, LaunchMode = Android.Content.PM.LaunchMode.SingleTop)]
	[IntentFilter(new[] { "elmetro.consignment" }, Categories = new[] { "android.intent.category.DEFAULT" })]
	public class ConsignmentActivity : ElmetroScannerActivity
	{
		// Must match the action in the IntentFilter above. handleDecodeData passes it to
		// FindScannedProduct when a scan arrives as an intent rather than as a scanner event.
		private const string ourIntentAction = "elmetro.consignment";

        // Extra keys read in OnCreate and written into the ActivityState record in OnStart, so a
        // restored screen can reopen the same order in the same mode. Counting mode is on only
        // when the counting value's text is exactly "1".
        public const string ConsignmentCountingIntent = "ConsignmentCountingIntent";
        public const string ConsignmentOrderIdIntent = "ConsignmentOrderIdIntent";
        // Extra read by OnNewIntent. A value above 0 names the detail to refresh and scroll to. A
        // missing extra or 0 sends the intent to the scan handling instead.
        public const string lastDetailIdIntent = "lastDetail";

	    // Index into adapter.Lines of the highlighted row, or -1 for none. SetViewToCurrentDetail
	    // and SetViewToCurrentProduct set it, and each adapter's GetView compares it with the row
	    // position to paint that row blue.
	    private int currentPosition = -1;

        // Set once in OnCreate and shared with the adapters, which read it as activity.order and
        // through their own Order property.
        Order order;
        // The detail last touched by a scan or named by a returning intent. The products button
        // uses its category and product to open the product list directly instead of the category
        // list.
        OrderDetail lastDetail;
        // Set in OnCreate from the counting extra. It picks the adapter, the visible buttons, the
        // menu items and the meaning of scans, for this screen and for its adapters.
        private bool counting;

        ListView listView;
        // Maps a localized label string to the TextView that UpdateUI writes. A label is refreshed
        // only if its key was added, so the tax line is left alone when the order has no tax. Keys
        // are built with GetString both when added and when looked up, so they match in any
        // language.
        Dictionary<string, TextView> buttons = new Dictionary<string, TextView>();
        TextView linesNumber, qtyTextView, clientName, totalOrderTextview, leftInConsignmentQtyLabel,
            leftInConsignmentMoneyLabel, taxView;

		Button ConsignmentOrderctivityLayoutPrint, ConsignmentOrderctivityLayoutProd, ConsignmentOrderctivityLayoutViewCats,
                ConsignmentOrderctivityLayoutSearch, ConsignmentOrderctivityLayoutDone, ConsignmentAddSalesItem;

        // Lock object held by SendIt. With the sent flag it lets one order transmission through.
        object o = new object();
	    // Replaced as a whole by CreateAdapter and by the Set 0 and Reset menu actions. Each
	    // replacement must also be assigned to listView.Adapter, because the list keeps drawing
	    // the old instance until then.
	    private ListAdapter adapter;
	    private Color backColor;
	    private bool sent;

		// Views are looked up and click handlers attached before the order is loaded. If the order
		// id from the extras matches no order, setup stops after logging and going back to the
		// main screen, so the adapter and labels are never filled.
		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);

			SetContentView(Resource.Layout.ConsignmentOrderActivityLayout);

			listView = FindViewById<ListView>(Resource.Id.ConsignmentOrderctivityLayoutList);
			// AfterDescendants together with ItemsCanFocus lets the buttons inside each row take
			// focus and clicks, instead of the row itself taking every touch.
			listView.DescendantFocusability = DescendantFocusability.AfterDescendants;
			listView.ItemsCanFocus = true;

			clientName = FindViewById<TextView>(Resource.Id.ConsignmentOrderctivityLayoutClientName);
			linesNumber = FindViewById<TextView>(Resource.Id.ConsignmentOrderctivityLayoutLines);
			qtyTextView = FindViewById<TextView>(Resource.Id.ConsignmentOrderctivityLayoutQty);
			totalOrderTextview = FindViewById<TextView>(Resource.Id.ConsignmentOrderctivityLayoutTotal);
            taxView = FindViewById<TextView>(Resource.Id.ConsignmentOrderctivityLayoutTax);
            leftInConsignmentQtyLabel = FindViewById<TextView>(Resource.Id.ConsignmentOrderctivityLayoutLeftQty);
						leftInConsignmentMoneyLabel = FindViewById<TextView>(Resource.Id.ConsignmentOrderctivityLayoutLeftMoney);

			ConsignmentOrderctivityLayoutPrint = FindViewById<Button>(Resource.Id.ConsignmentOrderctivityLayoutPrint);
			ConsignmentOrderctivityLayoutProd = FindViewById<Button>(Resource.Id.ConsignmentOrderctivityLayoutProd);
			ConsignmentOrderctivityLayoutViewCats = FindViewById<Button>(Resource.Id.ConsignmentOrderctivityLayoutViewCats);
			ConsignmentOrderctivityLayoutSearch = FindViewById<Button>(Resource.Id.ConsignmentOrderctivityLayoutSearch);
			ConsignmentOrderctivityLayoutDone = FindViewById<Button>(Resource.Id.ConsignmentOrderctivityLayoutDone);
			ConsignmentAddSalesItem = FindViewById<Button>(Resource.Id.ConsignmentAddSalesItem);

			ConsignmentOrderctivityLayoutPrint.Click += ConsignmentOrderctivityLayoutPrint_Click;
			ConsignmentOrderctivityLayoutProd.Click += ConsignmentOrderctivityLayoutProd_Click;
			ConsignmentOrderctivityLayoutViewCats.Click += ConsignmentOrderctivityLayoutViewCats_Click;
			ConsignmentOrderctivityLayoutSearch.Click += ConsignmentOrderctivityLayoutSearch_Click;
			ConsignmentOrderctivityLayoutDone.Click += ConsignmentOrderctivityLayoutDone_Click;
			ConsignmentAddSalesItem.Click += AddSalesItemClick;

			// A missing extra leaves the id at 0, and the lookup then uses 0.
			int orderId = 0;
			if (this.Intent.Extras != null && this.Intent.Extras.Get(ConsignmentOrderIdIntent) != null)
			{
				orderId = System.Convert.ToInt32(this.Intent.Extras.Get(ConsignmentOrderIdIntent).ToString());
			}

			order = Enumerable.FirstOrDefault(Order.Orders, x => x.OrderId == orderId);
			if (order == null)
			{
				Logger.CreateLog("entered the ConsignmentActivity with a ConsignmentOrder ID that was not found");
				GoBackToMainActivity();
				return;
			}

			// Only the text "1" turns counting on. Any other value, or no extra, leaves the screen
			// in delivery mode.
			if (this.Intent.Extras != null && this.Intent.Extras.Get(ConsignmentCountingIntent) != null)
			{
				counting = this.Intent.Extras.Get(ConsignmentCountingIntent).ToString() == "1";
			}

			clientName.Text = order.Client.ClientName;
			// The tax label is registered only when the order's TaxRate is above 0. Otherwise it
			// is hidden, Total is the only registered label, and UpdateUI skips tax.
			if (order.TaxRate > 0)
			{
				buttons.Add(GetString(Resource.String.Tax), taxView);
				buttons.Add(GetString(Resource.String.Total), totalOrderTextview);
			}
			else
			{
				taxView.Visibility = ViewStates.Invisible;
				buttons.Add(GetString(Resource.String.Total), totalOrderTextview);
			}

			// The adapter must exist before it is assigned to the list just below, and before the
			// mode checks that follow.
			CreateAdapter();

			listView.Adapter = adapter;

			// For a Dexed order, the three ways to add products are disabled and greyed out. The
			// rows disable their own edit buttons in each adapter's GetView.
			if (order.Dexed)
			{
				ConsignmentOrderctivityLayoutProd.Enabled = false;
				ConsignmentOrderctivityLayoutViewCats.Enabled = false;
				ConsignmentOrderctivityLayoutSearch.Enabled = false;
				ConsignmentOrderctivityLayoutProd.SetTextColor(Color.Gray);
				ConsignmentOrderctivityLayoutViewCats.SetTextColor(Color.Gray);
				ConsignmentOrderctivityLayoutSearch.SetTextColor(Color.Gray);
			}

			// Counting mode hides the add-product buttons and retitles the screen. The
			// remaining-quantity label shows the total of ConsignmentOld over all details.
			// UpdateUI writes this label only in delivery mode, so in counting mode this value
			// stays as set at open.
			if (counting)
			{
				ConsignmentOrderctivityLayoutProd.Visibility = ViewStates.Gone;
				ConsignmentOrderctivityLayoutViewCats.Visibility = ViewStates.Gone;
				ConsignmentOrderctivityLayoutSearch.Visibility = ViewStates.Gone;
				SetTitle(Resource.String.consigmentcounted);
				leftInConsignmentQtyLabel.Text = GetString(Resource.String.consignment) + order.Details.Sum(x => x.ConsignmentOld).ToString();
				leftInConsignmentMoneyLabel.Visibility = ViewStates.Invisible;

				// The battery or add-sales configuration brings back the add-sales-item button and
				// makes the search button visible again, after it was hidden a few lines above.
				if (Config.UseBattery || Config.AddSalesInConsignment)
				{
					ConsignmentAddSalesItem.Visibility = ViewStates.Visible;
					ConsignmentOrderctivityLayoutSearch.Visibility = ViewStates.Visible;
				}
			}
			else
			{
				// Delivery mode hides the total and the counted-items labels. UpdateUI still
				// writes them, but they stay invisible.
				SetTitle(Resource.String.consignmentdelivered);
				totalOrderTextview.Visibility = qtyTextView.Visibility = ViewStates.Invisible;
			}

			// Runs after the mode branches, so a hidden-price configuration wins over any
			// visibility set above for the three money labels.
			if (Config.HidePriceInTransaction)
			{
				totalOrderTextview.Visibility = ViewStates.Gone;
				taxView.Visibility = ViewStates.Gone;
				leftInConsignmentMoneyLabel.Visibility = ViewStates.Gone;
			}

			backColor = listView.DrawingCacheBackgroundColor;

		}

	    // Picks the adapter in priority order: battery adapter only when battery config and
	    // counting mode are both on, then MagnoliaAdapter when its config flag is set, else the
	    // plain ListAdapter. With battery config on but in delivery mode, the choice falls through
	    // to the other two. Each adapter gets a fresh sorted copy of the details, so a detail
	    // added later shows only after this runs again.
	    private void CreateAdapter()
	    {
	        if (Config.UseBattery &&  counting)
	            adapter = new ListBatteryAdapter(this, SortDetails.SortedDetails(order.Details).ToList());
	        else if (Config.MagnoliaSetConsignment)
	            adapter = new MagnoliaAdapter(this, SortDetails.SortedDetails(order.Details).ToList());
	        else
	            adapter = new ListAdapter(this, SortDetails.SortedDetails(order.Details).ToList());

	        // GetView reads Order for the Dexed, Voided and Finished checks, so this must be set
	        // before the list draws.
	        adapter.Order = order;
	    }

	    protected override void OnNewIntent(Intent intent)
		{
			base.OnNewIntent(intent);

			// A return from another screen carries the id of the detail it changed. A scan intent
			// has no such extra and falls through to handleDecodeData.
			int lastOrderDetailId = 0;
			if (intent.Extras != null && intent.Extras.Get(lastDetailIdIntent) != null)
			{
				lastOrderDetailId = System.Convert.ToInt32(intent.Extras.Get(lastDetailIdIntent).ToString());
			}

			if (lastOrderDetailId > 0)
			{
				// The order is saved and the list rebuilt so the returned detail's values show. It
				// is then highlighted when it still exists in the current rows.
				lastDetail = Enumerable.FirstOrDefault(order.Details, x => x.OrderDetailId == lastOrderDetailId);
				order.Save();
				RefreshList();

				if (lastDetail != null)
					SetViewToCurrentDetail(adapter.Lines, lastDetail);
			}
			else
			{
				handleDecodeData(intent);
			}
		}

		// Rewrites the summary labels from the current order: the line count, the registered tax
		// and total amounts, the quantity sold on counted lines and, in delivery mode, the
		// remaining consignment quantity and value. Row handlers call it after each change.
		public void UpdateUI()
		{
			var details = order.Details;
			linesNumber.Text = GetString(Resource.String.orderlines) + details.Count.ToString(CultureInfo.CurrentCulture);

			if (buttons.ContainsKey(GetString(Resource.String.Discount)))
			{
				buttons[GetString(Resource.String.Discount)].Text = GetString(Resource.String.discountequals) + order.CalculateDiscount().ToString("C", CultureInfo.CurrentCulture);
			}

			if (buttons.ContainsKey(GetString(Resource.String.Tax)))
			{
				buttons[GetString(Resource.String.Tax)].Text = GetString(Resource.String.taxequals) + order.CalculateTax().ToString("C", CultureInfo.CurrentCulture);
			}

			if (buttons.ContainsKey(GetString(Resource.String.Total)))
			{
				buttons[GetString(Resource.String.Total)].Text = GetString(Resource.String.totalequals) + order.OrderTotalCost().ToString("C", CultureInfo.CurrentCulture);
			}

			// Sums Qty, the sold quantity, over counted lines only. Lines not yet counted add
			// nothing.
			qtyTextView.Text = GetString(Resource.String.itemsmarket) + order.Details.Where(x => x.ConsignmentCounted).Sum(x => x.Qty).ToString(CultureInfo.CurrentCulture);

			// Each line adds one quantity, chosen in this order: the new delivered quantity at
			// ConsignmentNewPrice when updated, else the counted quantity at Price, else the old
			// quantity at Price. Example: a line with New 5 at 2, a counted line with Count 3 at
			// 4, and an untouched line with Old 2 at 1 give quantity 10 and value 5×2 + 3×4 + 2×1
			// = 24.
			double quantity = 0;
			double cost = 0;
			foreach (var item in order.Details)
			{
				if (item.ConsignmentUpdated)
				{
					double price = item.ConsignmentNewPrice;
					quantity += item.ConsignmentNew;
					cost += (item.ConsignmentNew * price);
				}
				else if (item.ConsignmentCounted)
				{
					quantity += item.ConsignmentCount;
					cost += item.ConsignmentCount * item.Price;
				}
				else
				{
					quantity += item.ConsignmentOld;
					cost += item.ConsignmentOld * item.Price;
				}
			}

			// In counting mode these labels are left alone. The quantity label keeps the old total
			// written in OnCreate, and the money label was hidden there.
			if (!counting)
			{
				leftInConsignmentQtyLabel.Text = GetString(Resource.String.consignment) + quantity.ToString(CultureInfo.CurrentCulture);
				if (Config.HidePriceInTransaction)
				{
					leftInConsignmentMoneyLabel.Text = "";
				}
				leftInConsignmentMoneyLabel.Text = GetString(Resource.String.balance) + cost.ToString("C", CultureInfo.CurrentCulture);
			}
		}

		// Scan delivered as an intent. A locked order shows a warning and ignores the scan.
		// Otherwise the product is looked up by this screen's action and handled like a scanner
		// event.
		void handleDecodeData(Intent i)
		{
			if (order.Locked())
			{
				this.DisplayDialog(GetString(Resource.String.lacewarning), GetString(Resource.String.orderLocked));
				return;
			}

			Product product = this.FindScannedProduct(ourIntentAction, i, order);
			HandleScannedProduct(product);
		}

		// Scanner callback. The barcode arrives as the sender string. The work runs through
		// RunOnUiThread because it touches views and dialogs. SetScannerWorking is called first,
		// and every path hands the scanner back with ReleaseScanner; for a locked order that
		// happens only when the warning is dismissed.
		public override void OnDecodeData(object sender, EventArgs e)
		{
			RunOnUiThread(() =>
			{
				SetScannerWorking();

				if (order.Locked())
				{
					this.DisplayDialog(GetString(Resource.String.lacewarning), GetString(Resource.String.orderLocked), (b, c) =>
					{
						ReleaseScanner();
					});
					return;
				}

				var barcode = (string)sender;
				Product product = this.FindScannedProduct(barcode, null);
				HandleScannedProduct(product);
			});
		}

		// Applies one scanned product to the order, and every branch ends by calling
		// ReleaseScanner. A null product only releases the scanner. A product with no inventory is
		// refused. Otherwise the matching line is incremented, or a new line is created in
		// delivery mode, and then highlighted.
		private void HandleScannedProduct(Product product)
        {
			if (product != null)
            {
				// Inventory of 0 or less blocks the scan. When the warning is confirmed, the list
				// scrolls to the first line of that product, if one exists.
				if (product.GetInventory(order.AsPresale, true) <= 0)
                {
					this.DisplayDialog(GetString(Resource.String.lacewarning), GetString(Resource.String.inventoryofproductzero) + product.Name, false, GetString(Resource.String.ok), null,
						(b, c) =>
					{
						SetViewToCurrentProduct(adapter.Lines, product);
					}, null);
					ReleaseScanner();
					return;
				}

				// look for the value to update
				OrderDetail d = Enumerable.FirstOrDefault(order.Details, x => x.Product.ProductId == product.ProductId && !x.FromOffer);
				if (d != null)
				{
					// Counting adds one unit per scan. A sales item line grows its sold Qty, for
					// example from 2 to 3. A regular line grows ConsignmentCount, for example from
					// 4 to 5, and its Qty is not recalculated here.
					if (counting)
					{
					    if (d.ConsignmentSalesItem) //If you scanned a sales item during consignment counting it adds the qty to it
					        d.Qty++;
					    else
					        d.ConsignmentCount++;

					    d.ConsignmentCounted = true;
					}
					else
                    {
						d.ConsignmentNew++;
						d.ConsignmentUpdated = true;
					}

					// ConsignmentSet marks the line as touched. FinishMethod keeps the order only
					// if at least one line has it.
					d.ConsignmentSet = true;
					order.Save();
				}
				else
				{
					// Counting cannot create a line for a product outside the consignment. With
					// battery config it opens the category screen with the counting flag instead.
					// Otherwise it warns and stops.
					if (counting)
                    {
					    if (Config.UseBattery)
						{
							using (var i = new Intent(this, DataAccess.ActivityProvider.CreateActivity("CategoriesActivity").GetType()))
							{
								i.PutExtra("orderId", order.OrderId);
								i.PutExtra("consignmentCountingIntent", 1);
								this.StartActivity(i);
							}
							ReleaseScanner();
							return;
						}
                        else
                        {
							this.DisplayDialog(GetString(Resource.String.lacewarning), GetString(Resource.String.consignmentcounting));
							ReleaseScanner();
							return;
						}
					}
					else
                    {
						// Delivery mode creates the line with quantity 0 at the computed price.
						// The same price is copied to ConsignmentNewPrice, which UpdateUI uses for
						// the delivery value. RefreshList is needed because the current adapter
						// holds a copy of the list without the new line.
						d = new OrderDetail(product, 0, order);
						d.Price = DrameTia.Product.GetPriceForProduct(product, order, d.IsCredit, d.Damaged, true);
						d.ConsignmentNewPrice = d.Price;
						order.AddDetail(d);
						order.Save();
						RefreshList();
						InvalidateOptionsMenu();
					}
				}

				// The touched line becomes the base for the products button and is scrolled into
				// view.
				lastDetail = d;
				SetViewToCurrentDetail(adapter.Lines, d);

				ReleaseScanner();
			}
			else
				ReleaseScanner();
		}

        // Finds the detail in the adapter's rows by OrderDetailId and highlights it. Example: a
        // match at index 3 sets currentPosition to 3, scrolls to row 3 and redraws so GetView
        // paints it. If the detail is filtered out of the rows, nothing changes and any earlier
        // highlight stays.
        private void SetViewToCurrentDetail(List<OrderDetail> source, OrderDetail detail)
        {
            if (detail == null || source == null || source.Count == 0)
              return;

            int pos = -1;

            for (var i = 0; i < source.Count; i++)
            {
                if (source[i].OrderDetailId == detail.OrderDetailId)
                {
                    pos = i;
                    break;
                }
            }

            if (pos != -1)
            {
                currentPosition = pos;

                // The adapter is assigned again before selecting, so the list is sure to show the
                // current instance.
                listView.Adapter = this.adapter;
                listView.SetSelection(pos);
                this.adapter.NotifyDataSetChanged();
            }
        }

        // Like SetViewToCurrentDetail but matches by product id and takes the first row with that
        // product, which may be an offer line. It has no guard for an empty or null list.
        private void SetViewToCurrentProduct(List<OrderDetail> source, Product prod)
		{
			int pos = -1;

			for (var i = 0; i < source.Count; i++)
			{
				if (source[i].Product.ProductId == prod.ProductId)
				{
					pos = i;
					break;
				}
			}

			if (pos != -1)
			{
				currentPosition = pos;
				listView.Adapter = this.adapter;
				listView.SetSelection(pos);
				this.adapter.NotifyDataSetChanged();
			}
		}

		// Builds a new adapter from the current details and refreshes the summary. currentPosition
		// is kept, so the highlight stays on the same row index even if rows were added or
		// removed.
		public void RefreshList()
		{
		    CreateAdapter();
		    listView.Adapter = adapter;
			UpdateUI();
		}

		// Printing needs something to print. In counting mode that means at least one counted
		// line. In delivery mode it means at least one updated line, and with NewConsPrinter that
		// line must also have a new quantity above 0. Otherwise a no-items warning is shown.
		void ConsignmentOrderctivityLayoutPrint_Click(object sender, EventArgs e)
		{
			if (counting && order.Details.Any(x => x.ConsignmentCounted == true))
			{
				PrinterProvider.PrintDocument(this, PrintOrder, 1);
				return;
			}

			if (!counting && order.Details.Count(x => x.ConsignmentUpdated == true && (Config.NewConsPrinter == false || (Config.NewConsPrinter == true && x.ConsignmentNew > 0))) > 0)
			{
				PrinterProvider.PrintDocument(this, PrintOrder, 1);
				return;
			}

			this.DisplayDialog(GetString(Resource.String.lacewarning), GetString(Resource.String.thereareNoItems));
		}

		// Print callback that PrinterProvider.PrintDocument receives with a copy count. A printed
		// id is assigned and saved the first time, so reprints keep the same number. Every copy is
		// attempted even after a failure. The result is an empty string on success, or the printer
		// problem message if any copy failed.
		string PrintOrder(int qty)
		{
			DateTime now = DateTime.Now;
			if (string.IsNullOrEmpty(order.PrintedOrderId))
			{
				order.PrintedOrderId = InvoiceIdProvider.CurrentProvider().GetId(order);
				order.Save();
			}

			var printer = PrinterProvider.CurrentPrinter();

			bool ok = true;
			for (int i = 0; i < qty; i++)
			{
				// The mode is passed twice, once as counting and once as its negation, so the
				// printer gets one flag set for each mode.
				if (!printer.PrintConsignment(order, true, counting, !counting))
					ok = false;
			}

			if (!ok)
			{
				return GetString(Resource.String.printerproblem);
			}

			return string.Empty;
		}

		// Same flow as PrintOrder, but it always prints with the fixed flags false, true, true and
		// a fifth true. The menu offers it only in counting mode.
		string PrintContract(int qty)
		{
			DateTime now = DateTime.Now;
			if (string.IsNullOrEmpty(order.PrintedOrderId))
			{
				order.PrintedOrderId = InvoiceIdProvider.CurrentProvider().GetId(order);
				order.Save();
			}

			var printer = PrinterProvider.CurrentPrinter();

			bool ok = true;
			for (int i = 0; i < qty; i++)
			{
				if (!printer.PrintConsignment(order, true, false, true, true))
					ok = false;
			}

			if (!ok)
			{
				return GetString(Resource.String.printerproblem);
			}

			return string.Empty;
		}

		// FinishMethod runs before Finish, so an untouched order is deleted or a touched one gets
		// its end date before the screen closes.
		void ConsignmentOrderctivityLayoutDone_Click(object sender, EventArgs e)
		{
			RecordGAEvent("finish button");

			FinishMethod();
			Finish();
		}

		// Asks for a product name or code in a dialog that only OK or Cancel can close. The text
		// is lowercased and trimmed before DoSearchResult, which compares against lowercased
		// names.
		void ConsignmentOrderctivityLayoutSearch_Click(object sender1, EventArgs e1)
		{
			RecordGAEvent("search button");

			LayoutInflater li = LayoutInflater.From(this);
			View promptsView = li.Inflate(Resource.Layout.InputDialogBox, null);

			AlertDialog.Builder alert = new AlertDialog.Builder(this);

			alert.SetView(promptsView);
			TextView title = promptsView.FindViewById<TextView>(Resource.Id.inputDialogTitle);
			title.Text = GetString(Resource.String.productToAdd);

			EditText userInput = promptsView.FindViewById<EditText>(Resource.Id.editTextDialogUserInput);
			userInput.Text = "";
			userInput.SetLines(1);
			userInput.SetMinLines(1);
			userInput.SetMaxLines(1);

			alert.SetCancelable(false);
			alert.SetPositiveButton(GetString(Resource.String.ok), (sender, e) =>
				{
					// get user input and set it to result
					var result = userInput.Text.ToLowerInvariant().Trim();

					DoSearchResult(result);
				});

			alert.SetNegativeButton(GetString(Resource.String.cancel), (sender, e) =>
				{
					// ignore
				});

			var dialog = alert.Create();
			dialog.Show();

			// The soft input mode is set after Show so the keyboard opens with the dialog and the
			// layout resizes around it.
			dialog.Window.SetSoftInputMode(SoftInput.StateVisible | SoftInput.AdjustResize);
		}

		// First looks for a line whose product name equals the term exactly and highlights it. If
		// none matches, delivery mode, battery config or add-sales config search the product
		// catalog. Plain counting mode only searches the existing lines by name part or UPC,
		// because counting cannot add lines.
		private void DoSearchResult(string searchedTerm)
		{
			var item = Enumerable.FirstOrDefault(order.Details,
												 x => x.Product.Name.ToLowerInvariant() == searchedTerm);

			if (item != null)
			{
				SetViewToCurrentDetail(adapter.Lines, item);
				return;
			}

			if (!counting || Config.UseBattery || Config.AddSalesInConsignment)
			{
				AddItemFromSearch(searchedTerm);
				return;
			}

			var found = Enumerable.FirstOrDefault(order.Details,
												  x => x.Product.Name.ToLowerInvariant().IndexOf(searchedTerm) != -1 || x.Product.Upc.Contains(searchedTerm));
			if (found == null)
			{
				this.DisplayDialog(GetString(Resource.String.productnotfound), GetString(Resource.String.productnotfoundinlist));
				return;
			}

			SetViewToCurrentDetail(adapter.Lines, found);
		}

		// Searches the client's category products when the client has a CategoryId, else all
		// products. It keeps those whose name contains the term or whose UPC contains it,
		// excluding products with CategoryId 0. No match gives a warning. One match opens the
		// add-item screen after an inventory check. Several matches open the product list
		// pre-filtered by the term.
		private void AddItemFromSearch(string searchedTerm)
		{
			IEnumerable<Product> evalProds = Product.Products;
			if (order.Client.CategoryId != 0)
				evalProds = ClientCategoryProducts.Find(order.Client.CategoryId).Products;

			var prods = evalProds.Where(x => (x.Name.ToLowerInvariant().IndexOf(searchedTerm) != -1 || x.Upc.Contains(searchedTerm)) && x.CategoryId != 0);
			if (prods.Count() == 0)
			{
				this.DisplayDialog(GetString(Resource.String.productnotfound), GetString(Resource.String.itemnotavailableinprice));
				return;
			}

			if (prods.Count() == 1)
			{
				var d = prods.ElementAt(0);
				if (d.GetInventory(order.AsPresale, true) <= 0)
				{
					this.DisplayDialog(GetString(Resource.String.productnotfound), GetString(Resource.String.inventoryofproductzero) + prods.ElementAt(0).Name);
					return;
				}

				using (Intent i = new Intent(this, DataAccess.ActivityProvider.CreateActivity("AddItemActivity").GetType()))
				{
					i.PutExtra("productId", prods.ElementAt(0).ProductId);
					i.PutExtra("orderId", order.OrderId);
					// The mode is passed as the text "1" or "0".
					i.PutExtra("consignmentCountingIntent", counting ? "1" : "0");

					this.StartActivity(i);
				}
			}
            else
            {
				var intent = new Intent(this, DataAccess.ActivityProvider.CreateActivity("ProductListActivity").GetType());
				intent.PutExtra("orderId", order.OrderId);
				intent.PutExtra("consignmentCountingIntent", counting ? "1" : "0");
				intent.PutExtra("productSearch", searchedTerm);
				intent.PutExtra("comingFromSearch", "yes");

				this.StartActivity(intent);
			}
		}

		void ConsignmentOrderctivityLayoutViewCats_Click(object sender, EventArgs e)
		{
			RecordGAEvent("cats button");
			ShowCategoryActivity();
		}

		// In counting mode a locked order blocks this button. With no lastDetail it shows the
		// categories. Otherwise it opens the product list at lastDetail's category and product.
		void ConsignmentOrderctivityLayoutProd_Click(object sender, EventArgs e)
		{
			RecordGAEvent("View Products button");

			if (order.Locked() && counting)
			{
				this.DisplayDialog(GetString(Resource.String.lacewarning), GetString(Resource.String.orderLocked));
				return;
			}

			if (lastDetail == null)
				ShowCategoryActivity();
			else
			{
				using (var i = new Intent(this, DataAccess.ActivityProvider.CreateActivity("ProductListActivity").GetType()))
				{
					i.PutExtra("CategoryId", lastDetail.Product.CategoryId);
					i.PutExtra("orderId", order.OrderId);
					i.PutExtra("productId", lastDetail.Product.ProductId);

					this.StartActivity(i);
				}
			}
		}

		// Opens the category list for this order without a counting flag.
		void ShowCategoryActivity()
		{
			using (var i = new Intent(this, DataAccess.ActivityProvider.CreateActivity("CategoriesActivity").GetType()))
			{
				i.PutExtra("orderId", order.OrderId);
				this.StartActivity(i);
			}
		}

		// Saves a restorable state record keyed by this type's full name, once per record. An
		// existing record is left as is. The counting key is written only in counting mode, so an
		// absent key restores delivery mode, as OnCreate reads it. FinishMethod, the delete menu
		// and a successful send remove the record.
		protected override void OnStart()
		{
			base.OnStart();

			ActivityState state = ActivityState.GetState(GetType().FullName);
			if (state == null)
			{
				state = new ActivityState();

				state.ActivityType = GetType().FullName;
				state.State[ConsignmentOrderIdIntent] = order.OrderId.ToString(CultureInfo.InvariantCulture);

				if (counting)
				{
					state.State[ConsignmentCountingIntent] = "1";
				}

				ActivityState.AddState(state);
			}
		}

		// Back runs FinishMethod, then the base class handles the key. The Home menu item routes
		// here with a null KeyEvent.
		public override bool OnKeyDown(Keycode keyCode, KeyEvent e)
		{
			if (keyCode == Keycode.Back)
			{
				FinishMethod();

				Logger.CreateLog("ClientDetailsActivity OnKeyDown");
			}


			return base.OnKeyDown(keyCode, e);
		}

		// An order with no lines, or with none marked ConsignmentSet, is deleted. Example: three
		// lines that were only viewed leave the order deleted. Otherwise EndDate is stamped once,
		// using DateTime.MinValue as the unset mark, so leaving again keeps the first time. The
		// saved state record is removed in both cases.
		private void FinishMethod()
		{
			if (order.Details.Count == 0 || order.Details.Where(x => x.ConsignmentSet).Count() == 0)
			{
				order.Delete();
			}
			else if (order.EndDate == DateTime.MinValue)
			{
				order.EndDate = DateTime.Now;
				order.Save();
			}

			ActivityState state = ActivityState.GetState(GetType().FullName);

			if (state != null)
				ActivityState.RemoveState(state);
		}

		// LoadNextActivity comes from the base class and runs on every resume, including returns
		// from the screens this one opens.
		protected override void OnResume()
		{
			base.OnResume();
			LoadNextActivity();
		}

		// Detaches the click handlers and disposes the views and the adapter. The last step forces
		// a full garbage collection.
		protected override void OnDestroy()
		{
			base.OnDestroy();

			ConsignmentOrderctivityLayoutPrint.Click -= ConsignmentOrderctivityLayoutPrint_Click;
			ConsignmentOrderctivityLayoutProd.Click -= ConsignmentOrderctivityLayoutProd_Click;
			ConsignmentOrderctivityLayoutViewCats.Click -= ConsignmentOrderctivityLayoutViewCats_Click;
			ConsignmentOrderctivityLayoutSearch.Click -= ConsignmentOrderctivityLayoutSearch_Click;
			ConsignmentOrderctivityLayoutDone.Click -= ConsignmentOrderctivityLayoutDone_Click;

			listView.Dispose();
			clientName.Dispose();
			linesNumber.Dispose();
			leftInConsignmentMoneyLabel.Dispose();
			leftInConsignmentQtyLabel.Dispose();
			qtyTextView.Dispose();
			totalOrderTextview.Dispose();
			taxView.Dispose();

			if (adapter != null)
			    adapter.Dispose();

			ConsignmentOrderctivityLayoutPrint.Dispose();
			ConsignmentOrderctivityLayoutProd.Dispose();
			ConsignmentOrderctivityLayoutViewCats.Dispose();
			ConsignmentOrderctivityLayoutSearch.Dispose();
			ConsignmentOrderctivityLayoutDone.Dispose();

			System.GC.Collect();
		}

		public override bool OnCreateOptionsMenu(IMenu menu)
		{
			MenuInflater.Inflate(Resource.Menu.consignmentOrderContextMenu, menu);
			return true;
		}

		// The guard covers a screen whose order was not found in OnCreate. Send, signature and the
		// second send item show only for presale orders. Set 0 shows only in delivery mode, and
		// print contract only in counting mode. FindItem returns null when the inflated menu has
		// no such item, hence the check there.
		public override bool OnPrepareOptionsMenu(IMenu menu)
		{
			base.OnPrepareOptionsMenu(menu);

			if (order == null)
				return true;

			IMenuItem item = menu.FindItem(Resource.Id.consignmentOrderContextMenuSend);
			item.SetVisible(order.AsPresale);

			// A payment whose OrderId text contains this order's UniqueId counts as already
			// recorded.
			InvoicePayment p = InvoicePayment.List.FirstOrDefault(x => x.OrderId != null && x.OrderId.IndexOf(order.UniqueId) >= 0);
			bool invoiceNumberError = (p != null);

			item = menu.FindItem(Resource.Id.consignmentOrderContextMenuPayment);
			// && binds tighter than ||, so payment shows when the order is presale, or finished
			// with no matching payment, and only when prices are not hidden.
			item.SetVisible((order.AsPresale || order.Finished && !invoiceNumberError) && !Config.HidePriceInTransaction);

			item = menu.FindItem(Resource.Id.consignmentOrderContextMenuSignature);
			item.SetVisible(order.AsPresale);

			item = menu.FindItem(Resource.Id.clientDetailOptionsSend);
			item.SetVisible(order.AsPresale);

			item = menu.FindItem(Resource.Id.consignmentOrderContextMenuSet0);
			item.SetVisible(!counting);

			item = menu.FindItem(Resource.Id.consignmentOrderContextMenuPrintContract);
			if (item != null)
			{
				item.SetVisible(counting);
			}

			return true;
		}

		// Asks for a percent or an amount. A percent is stored as a fraction and shown again as a
		// percent: entering 15 stores 0.15, and reopening shows 15. An amount larger than the
		// order total is refused. On success a second dialog asks for a reason comment, and the
		// order is saved when that dialog is confirmed.
		void AskForOrderDiscount(DiscountType e)
		{
			AlertDialog.Builder dialogBuilder = new AlertDialog.Builder(this);
			dialogBuilder.SetMessage(string.Format(GetString(Resource.String.discountdialog), e.ToString(this)));
			dialogBuilder.SetTitle(GetString(Resource.String.discounttitles));

			EditText edit = new EditText(this);

			if (order.DiscountAmount > 0)
			{
				edit.Text = (e == DiscountType.Percent ? order.DiscountAmount * 100 : order.DiscountAmount).ToString(CultureInfo.CurrentCulture);
				edit.SetSelectAllOnFocus(true);
				edit.SelectAll();
			}

			edit.InputType = InputTypes.NumberFlagDecimal | InputTypes.ClassNumber;
			dialogBuilder.SetView(edit);

			dialogBuilder.SetPositiveButton(GetString(Resource.String.ok), (sender1, e1) =>
			{
				var txt = edit.Text;
				try
				{
					// Text that cannot be converted throws here, before any assignment, and the
					// empty catch below leaves the discount unchanged.
					var amount = Convert.ToSingle(txt);

					if (e == DiscountType.Percent)
					{
						order.DiscountAmount = amount / 100;
						order.DiscountType = DiscountType.Percent;
					}
					else
					{
						if (amount > order.OrderTotalCost())
						{
							this.DisplayDialog(GetString(Resource.String.lacewarning), GetString(Resource.String.maxdiscountmessage));
							return;
						}

						order.DiscountAmount = amount;
						order.DiscountType = DiscountType.Amount;
					}

					AlertDialog.Builder builder = new AlertDialog.Builder(this);
					builder.SetMessage(GetString(Resource.String.discountreasoncomment));
					builder.SetTitle(GetString(Resource.String.discountreasoncomment));
					EditText edit1 = new EditText(this);
					edit1.Text = order.DiscountComment ?? string.Empty;
					builder.SetView(edit1);
					builder.SetPositiveButton(GetString(Resource.String.ok), (sender2, e2) =>
					{

						var commen = edit1.Text;
						order.DiscountComment = commen;
						order.Save();
					});

					builder.SetNegativeButton(GetString(Resource.String.cancel), (sender3, e3) =>
					{
						//ignore
					});
					builder.SetCancelable(false);

					AlertDialog alertDialog = builder.Create();
					alertDialog.Show();
					alertDialog.Window.SetSoftInputMode(SoftInput.StateVisible | SoftInput.AdjustResize);
				}
				catch
				{
				}
			});

			dialogBuilder.SetNegativeButton(GetString(Resource.String.cancel), (sender1, e1) =>
			{
				//ignore
			});

			dialogBuilder.SetCancelable(false);

			AlertDialog dialog = dialogBuilder.Create();
			dialog.Show();
			dialog.Window.SetSoftInputMode(SoftInput.StateVisible | SoftInput.AdjustResize);
		}



		// Handles the menu choices. Help returns true and does nothing. Home goes through
		// OnKeyDown as Back, so it runs FinishMethod.
		public override bool OnOptionsItemSelected(IMenuItem item)
		{
			if (item.ItemId == Resource.Id.clientDetailActivityMenuHelp)
			{
				return true;
			}
				


			if (item.ItemId == Android.Resource.Id.Home)
			{
				return OnKeyDown(Keycode.Back, null);
			}

			// After confirmation, every line gets a new quantity of 0 and is marked updated and
			// set. The list is rebuilt with a plain ListAdapter from the unsorted details. Without
			// ConsignmentShow0, those lines are then filtered out of the rows.
			if (item.ItemId == Resource.Id.consignmentOrderContextMenuSet0)
			{
				RecordGAEvent("menu option set to 0");

				this.DisplayDialog(GetString(Resource.String.areyousure), GetString(Resource.String.poppcctitle), false, GetString(Resource.String.yes), GetString(Resource.String.no),
					(b, c) =>
				{
					foreach (var val in order.Details)
                    {
						float old = 0;
						if (val.ConsignmentUpdated)
							old = val.ConsignmentNew;

						val.ConsignmentNew = 0;
						val.ConsignmentUpdated = true;
						val.ConsignmentSet = true;
					}

					order.Save();
					ActivityState state = ActivityState.GetState(GetType().FullName);
					adapter = new ListAdapter(this, order.Details.ToList());
					adapter.Order = order;
					listView.Adapter = this.adapter;
					UpdateUI();
				});

				return true;
			}

			// After confirmation, undoes the current mode's input. Counting clears the count and
			// recomputes ConsignmentSet from the two flags. Delivery clears the update and new
			// quantity, and removes lines that had no old consignment, because those exist only
			// through this delivery.
			if (item.ItemId == Resource.Id.consignmentOrderContextMenuReset)
			{
				RecordGAEvent("menu option reset");

				this.DisplayDialog(GetString(Resource.String.areyousure), GetString(Resource.String.poppcrtitle), false, GetString(Resource.String.yes), GetString(Resource.String.no),
					(b, c) =>
					{
						// this is the list to remove from the consignment
						var detailsToBeRemoved = new List<OrderDetail>();

						foreach (var val in order.Details)
						{
						    if (counting)
						    {
						        if (val.ConsignmentCounted)
						        {
						            val.ConsignmentCounted = false;
						            val.ConsignmentCount = 0;
						            val.ConsignmentSet = (val.ConsignmentCounted || val.ConsignmentUpdated);
						        }
						    }
							else
							{
								if (val.ConsignmentUpdated)
								{
									val.ConsignmentUpdated = false;
									val.ConsignmentSet = (val.ConsignmentCounted || val.ConsignmentUpdated);

									if (val.ConsignmentOld == 0)
									{
										detailsToBeRemoved.Add(val);
										continue;
									}

									val.ConsignmentNew = 0;
								}
							}

						}


						// Removal runs in a second loop so the details are not changed while the
						// first loop enumerates them.
						foreach (var val in detailsToBeRemoved)
						{
							order.Details.Remove(val);
						}

						// In battery counting mode the rotation, adjustment and core values are
						// also cleared. The rebuilt battery adapter then reads them back as empty.
						if (Config.UseBattery && counting)
						{
							DeleteBatteryMoreValues(order.Details.ToList());
							adapter = new ListBatteryAdapter(this, order.Details.ToList());
						}
						else
						{
							adapter = new ListAdapter(this, order.Details.ToList());
						}

						order.Save();
						adapter.Order = order;
						listView.Adapter = adapter;
						UpdateUI();
					});

				return true;
			}

			// Despite the id, this item deletes the order. After confirmation it deletes the
			// order's batch if one exists, then the order and the state record, and closes without
			// FinishMethod.
			if (item.ItemId == Resource.Id.clientDetailOptionsSend)
			{
				RecordGAEvent("menu option delete");

				this.DisplayDialog(GetString(Resource.String.lacewarning), GetString(Resource.String.deletecurrentorder), false, GetString(Resource.String.yes), GetString(Resource.String.no),
					(b, c) =>
					{
						var batch = Batch.List.FirstOrDefault(x => x.Id == order.BatchId);
						if (batch != null)
						{
							batch.Delete();
						}

						order.Delete();

						ActivityState a = ActivityState.GetState(GetType().FullName);
						if (a != null)
							ActivityState.RemoveState(a);

						Finish();
					});

				return true;
			}

			if (item.ItemId == Resource.Id.consignmentOrderContextMenuSignature)
			{
				RecordGAEvent("menu option signature");

				Intent intent = new Intent(this, typeof(OrderSignatureActivity));
				intent.PutExtra("ordersId", order.OrderId.ToString(CultureInfo.InvariantCulture));
				StartActivity(intent);

				return true;
			}

			if (item.ItemId == Resource.Id.consignmentOrderContextMenuPOnumber)
			{
				RecordGAEvent("menu option PO number");

				GetPONumber();

				return true;
			}

			if (item.ItemId == Resource.Id.consignmentOrderContextMenuOffers)
			{
				RecordGAEvent("offers menu");

				var intent = new Intent(this, typeof(OffersActivity));
				intent.PutExtra("orderId", order.OrderId);
				StartActivity(intent);

				return true;
			}

			if (item.ItemId == Resource.Id.consignmentOrderContextMenuApplyDiscount)
			{
				// An existing discount reopens the editor in its stored type. Otherwise a list
				// asks for the type first: index 0 is percent, index 1 is dollars.
				if (order.DiscountAmount > 0)
				{
					AskForOrderDiscount(order.DiscountType);
				}
				else
				{
					RecordGAEvent("menu option Discount");

					AlertDialog.Builder builder = new AlertDialog.Builder(this);
					builder.SetTitle(GetString(Resource.String.selectdiscounttype));

					builder.SetItems(new string[] { GetString(Resource.String.percent), GetString(Resource.String.dollars) }, (sender, e) =>
					{
						AskForOrderDiscount(e.Which == 0 ? DiscountType.Percent : DiscountType.Amount);
					});

					builder.SetNegativeButton(GetString(Resource.String.cancel), (b, c) =>
					{
						//ignore
					});

					builder.SetCancelable(false);

					AlertDialog dialog = builder.Create();
					dialog.Show();
				}

				return true;
			}

			if (item.ItemId == Resource.Id.consignmentOrderContextMenuComments)
			{
				RecordGAEvent("menu option Add Comment");

				ShowCommentsDialog();

				return true;
			}

			if (item.ItemId == Resource.Id.consignmentOrderContextMenuSendAsEmail)
			{
				RecordGAEvent("menu option Send by email");
				PdfHelper.SendConsignmentByEmail(order, counting, this);

				return true;
			}

			if (item.ItemId == Resource.Id.consignmentOrderContextMenuSend)
			{
				RecordGAEvent("menu option send order");

				// Sending requires at least one line. The send itself is confirmed in SendOrders.
				if (order.Details.Count == 0)
				{
					this.DisplayDialog(GetString(Resource.String.lacewarning), GetString(Resource.String.atleastoneitemmustbeload));
					return true;
				}

				SendOrders();
				return true;
			}

			if (item.ItemId == Resource.Id.consignmentOrderContextMenuPrintContract)
			{
				PrinterProvider.PrintDocument(this, PrintContract, 1);
				return true;
			}

			switch (item.ItemId)
			{
				case Resource.Id.consignmentOrderContextMenuPayment:
					RecordGAEvent("menu option payment");
					GetPayment();
					return true;
				case Resource.Id.clientOrdersContextShowPdf:
					PdfHelper.ShowConsignmentPdf(order, counting, this);
					return true;
				case Resource.Id.clientOrdersContextMenuSendPdf:
					{
						// An empty file name means the PDF could not be made, and an error dialog
						// is shown.
						var fileName = PdfHelper.GetConsignmentPdf(order, counting, this);

						if (string.IsNullOrEmpty(fileName))
						{
							this.DisplayDialog(GetString(Resource.String.error), GetString(Resource.String.cantconvertordertopdf));
							return true;
						}

						try
						{
							Xamarin.Essentials.ShareFileRequest shareFileRequest = new Xamarin.Essentials.ShareFileRequest();
							shareFileRequest.Title = "Share Order as Pdf";
							shareFileRequest.File = new Xamarin.Essentials.ShareFile(fileName);
							// RequestAsync is not awaited, so the catch below covers only errors
							// thrown before the task is returned.
							Xamarin.Essentials.Share.RequestAsync(shareFileRequest);

							return true;
						}
						catch (Exception ex)
						{
							Logger.CreateLog(ex.ToString());
						}

						return true;
					}
				default:
					return base.OnOptionsItemSelected(item);
			}
		}

		// Opens the payment screen for this order, with the id as invariant text and the finalize
		// flag set to 1.
		private void GetPayment()
		{
			RecordGAEvent("add GetPayment button");

			using (var intent = new Intent(this, typeof(PaymentSetValuesActivity)))
			{
				intent.PutExtra("ordersId", order.OrderId.ToString(CultureInfo.InvariantCulture));
				intent.PutExtra("commingFromFinalize", 1);
				this.StartActivity(intent);
			}
		}

		// Asks for confirmation before SendIt. This dialog can be cancelled by tapping outside.
		private void SendOrders()
		{
			AlertDialog.Builder dialogBuilder = new AlertDialog.Builder(this);
			dialogBuilder.SetMessage(GetString(Resource.String.areyousuretosend));
			dialogBuilder.SetTitle(GetString(Resource.String.areyousure));

			dialogBuilder.SetPositiveButton(GetString(Resource.String.yes), (sender1, e1) =>
			{
				SendIt();
			});

			dialogBuilder.SetNegativeButton(GetString(Resource.String.no), (sender1, e1) =>
			{
				//ignore
			});

			dialogBuilder.SetCancelable(true);

			AlertDialog dialog = dialogBuilder.Create();
			dialog.Show();
		}

		// Transmits the order's batch at most once. The lock and the sent flag stop a second call,
		// and the flag is set only after SendTheOrders returns. EndDate is stamped first if still
		// unset. Any exception, including First finding no batch with the order's BatchId, becomes
		// an error dialog and leaves the screen open for a retry. After success, dismissing the
		// dialog removes the state record and goes back to the main screen.
		private void SendIt()
        {
			lock (o)
			{
				if (sent)
				{
					Logger.CreateLog("Order already sent");
					return;
				}

				var okTitle = GetString(Resource.String.success);
				var okMessage = GetString(Resource.String.ordertransmittosrv);
				var error = false;

				try
				{
					if (order.EndDate == DateTime.MinValue)
					{
						order.EndDate = DateTime.Now;
						order.Save();
					}

					DataAccess.SendTheOrders(new Batch[] { Batch.List.First(x => x.Id == order.BatchId) }, null, true, false);
					sent = true;
				}
				catch (Exception e)
				{
					Logger.CreateLog(e);
					okTitle = GetString(Resource.String.error);
					okMessage = GetString(Resource.String.trasmitconfigerror);
					error = true;
				}

				AlertDialog.Builder dialogBuilder = new AlertDialog.Builder(this);
				dialogBuilder.SetMessage(okMessage);
				dialogBuilder.SetTitle(okTitle);

				dialogBuilder.SetPositiveButton(GetString(Resource.String.ok), (sender1, e1) =>
				{
				});

				dialogBuilder.SetCancelable(true);

				AlertDialog dialog = dialogBuilder.Create();
				dialog.Show();

				// The dismiss handler is attached after Show, and it reads the error flag captured
				// from the try block above.
				dialog.DismissEvent += (b, c) =>
				{
					if (!error)
					{
						ActivityState state = ActivityState.GetState(GetType().FullName);
						if (state != null)
							ActivityState.RemoveState(state);

						GoBackToMainActivity();
					}
				};
			}
		}

		// Edits the order comments in a dialog that only its buttons can close. OK copies the text
		// into order.Comments.
		void ShowCommentsDialog()
		{
			LayoutInflater li = LayoutInflater.From(this);
			View promptsView = li.Inflate(Resource.Layout.InputDialogBox, null);

			AlertDialog.Builder alert = new AlertDialog.Builder(this);

			alert.SetView(promptsView);

			EditText userInput = promptsView.FindViewById<EditText>(Resource.Id.editTextDialogUserInput);
			userInput.Text = order.Comments;

			alert.SetCancelable(false);
			alert.SetPositiveButton(GetString(Resource.String.ok), (sender, e) =>
			{
				// get user input and set it to result
				order.Comments = userInput.Text;
			});

			// Declared before the lambdas and assigned after them. The Cancel lambda captures the
			// variable, not its value, so it sees the created dialog when it runs.
			AlertDialog dialog = null;

			alert.SetNegativeButton(GetString(Resource.String.cancel), (sender, e) =>
			{
				dialog.Cancel();
			});

			dialog = alert.Create();
			dialog.Show();

			dialog.Window.SetSoftInputMode(SoftInput.StateVisible | SoftInput.AdjustResize);
		}


		// Edits the PO number. A PONumberMaxLength above 0 limits its length: with 10, a
		// 12-character entry is refused and the old value kept. 0 or less means no limit.
		public void GetPONumber()
		{
			AlertDialog.Builder dialogBuilder = new AlertDialog.Builder(this);

			dialogBuilder.SetMessage(GetString(Resource.String.enterponumber));
			dialogBuilder.SetTitle(GetString(Resource.String.ponumber));

			EditText edit = new EditText(this);
			edit.Text = order.PONumber ?? string.Empty;
			dialogBuilder.SetView(edit);

			dialogBuilder.SetPositiveButton(GetString(Resource.String.ok), (sender1, e1) =>
														{
															var txt = edit.Text;
															if (Config.PONumberMaxLength > 0 && txt.Length > Config.PONumberMaxLength)
															{
																this.DisplayDialog(GetString(Resource.String.lacewarning), "The PO Number allows only " + Config.PONumberMaxLength + " characters.");
																return;
															}
															order.PONumber = txt;
															order.Save();
														});
			dialogBuilder.SetNegativeButton(GetString(Resource.String.cancel), (sender1, e1) =>
			{
				//ignore
			});

			dialogBuilder.SetCancelable(false);

			AlertDialog dialog = dialogBuilder.Create();
			dialog.Show();
			dialog.Window.SetSoftInputMode(SoftInput.StateVisible | SoftInput.AdjustResize);
		}

		// Opens the category screen in counting mode (flag 1) so a sales item can be added during
		// counting.
		void AddSalesItemClick(object sender, EventArgs e)
		{
			using (var i = new Intent(this, DataAccess.ActivityProvider.CreateActivity("CategoriesActivity").GetType()))
			{
				i.PutExtra("orderId", order.OrderId);
				i.PutExtra("consignmentCountingIntent", 1);
				this.StartActivity(i);
			}
		}

		// Removes the rotatedQty, adjustedQty and coreQty fields from each detail's extra fields.
		private void DeleteBatteryMoreValues(List<OrderDetail> dets)
		{
			foreach (var d in dets)
			{
				d.ExtraFields = DataAccess.RemoveSingleUDF("rotatedQty", d.ExtraFields);
				d.ExtraFields = DataAccess.RemoveSingleUDF("adjustedQty", d.ExtraFields);
				d.ExtraFields = DataAccess.RemoveSingleUDF("coreQty", d.ExtraFields);
			}
		}

		// Plain row adapter used by both modes. Rows are the Lines list built in the constructor,
		// and each row's views carry a T holder in their Tag so the click handlers can find the
		// detail and update the row in place. In delivery mode without ConsignmentShow0, lines
		// updated to a new quantity of 0 are left out of Lines.
		private class ListAdapter : BaseAdapter
		{
			protected ConsignmentActivity activity;

			public List<OrderDetail> Lines { get; set; }

			public Order Order { get; set; }

			public ListAdapter(ConsignmentActivity context, List<OrderDetail> productWithInventoryList)
			{
				if (!Config.ConsignmentShow0 && !context.counting)
				{
					// Keeps lines not yet updated, and updated lines whose new quantity is above
					// 0. Example: Old 4 updated to New 0 is hidden, Old 4 not updated is shown.
					Lines = productWithInventoryList.Where(x => (x.ConsignmentNew > 0 && x.ConsignmentUpdated) || x.ConsignmentUpdated == false).ToList();
				}
				else
				{
					Lines = productWithInventoryList.ToList();
				}

				activity = context;
			}

			public override int Count
			{
				get { return Lines.Count; }
			}

			/// <summary>
			/// Rows are read from Lines and from the T tags, never through GetItem.
			/// </summary>
			public override Java.Lang.Object GetItem(int position)
			{
				return null;
			}

			public override long GetItemId(int position)
			{
				return position;
			}



			/// <summary>
			/// A single view type means any recycled convertView was inflated from the same row
			/// layout, so the lookups below always find their views.
			/// </summary>
			public override int ViewTypeCount
			{
				get { return 1; }
			}

			public override int GetItemViewType(int position)
			{
				return 0;
			}

			/// <summary>
			/// Fills one row from Lines[position] and sets labels, enabled states and visibility
			/// for the order's state and the mode. It removes then adds the click handlers so a
			/// recycled view keeps exactly one of each. The row at currentPosition is painted blue
			/// and every other row white.
			/// </summary>
			public override View GetView(int position, View convertView, ViewGroup parent)
			{
				Color listViewItemColor = new Color(255, 140, 0);
				bool recycled = convertView != null;

				int itemLayout = 0;
				itemLayout = Resource.Layout.ConsignmentItemInternState4Layout;

				View view = convertView ?? activity.LayoutInflater.Inflate(itemLayout, parent, false);

				TextView itemNameTextView = view.FindViewById<TextView>(Resource.Id.ConsignmentItemInternState4LayoutItemName);
				TextView itemsOnHandTextView = view.FindViewById<TextView>(Resource.Id.ConsignmentItemInternState4LayoutonHand);
				TextView itemPriceTextView = view.FindViewById<TextView>(Resource.Id.ConsignmentItemInternState4LayoutItemPrice);
				TextView itemPriceNewTextView = view.FindViewById<TextView>(Resource.Id.ConsignmentItemInternState4LayoutItemPriceNew);
				TextView itemPriceOldTextView = view.FindViewById<TextView>(Resource.Id.ConsignmentItemInternState4LayoutItemPriceOld);
				TextView itemBuyText = view.FindViewById<TextView>(Resource.Id.ConsignmentItemInternState4LayoutItemBuy);
				TextView itemsToPickTextView = view.FindViewById<TextView>(Resource.Id.ConsignmentItemInternState4LayoutItemPick);
				LinearLayout lineNameText = view.FindViewById<LinearLayout>(Resource.Id.ConsignmentItemInternState4LayoutTextLine);
				LinearLayout Linear2 = view.FindViewById<LinearLayout>(Resource.Id.ConsignmentItemInternState4LayoutLinear2Line);
				Button newItemTextView = view.FindViewById<Button>(Resource.Id.ConsignmentItemInternState4LayoutItemPlus);
				Button countedButton = view.FindViewById<Button>(Resource.Id.ConsignmentItemInternState4EditText);
				TextView moreButton = view.FindViewById<TextView>(Resource.Id.ConsignmentItemInternState4More);
				TextView itemCountedTextView = view.FindViewById<TextView>(Resource.Id.ConsignmentItemInternState4LayoutItemCountedView);
				TextView sellingTextView = view.FindViewById<TextView>(Resource.Id.ConsignmentItemInternState4LayoutItemSelling);
				Button soldButton = view.FindViewById<Button>(Resource.Id.ConsignmentItemInternState4SoldEditText);

				if (Config.HidePriceInTransaction)
				{
					itemPriceTextView.Visibility = ViewStates.Gone;
					itemPriceNewTextView.Visibility = ViewStates.Gone;
				}

				if (Config.HideProdOnHand)
				{
					itemsOnHandTextView.Visibility = ViewStates.Invisible;
				}

				OrderDetail d = Lines[position];

				itemNameTextView.Text = d.Product.Name;
				// On hand is shown as inventory minus the quantity to pick, except on finished
				// orders, which show raw inventory. Example: inventory 20 and pick 5 show 15.
				float fff = d.Product.GetInventory(activity.order.AsPresale);
				var temp = fff - d.ConsignmentPick;

				if (activity.order.Finished)
				{
					temp = fff;
				}

				itemsOnHandTextView.Text = activity.GetString(Resource.String.onhand) + temp.ToString(CultureInfo.CurrentCulture);
				itemPriceTextView.Text = activity.GetString(Resource.String.cost) + d.Price.ToString("C", CultureInfo.CurrentCulture);
				itemPriceNewTextView.Text = activity.GetString(Resource.String.cost) + d.ConsignmentNewPrice.ToString("C", CultureInfo.CurrentCulture);
				itemPriceOldTextView.Text = d.ConsignmentOld.ToString(CultureInfo.CurrentCulture);

				// The new-quantity button shows its number once the line is updated, and "+"
				// before that as a prompt.
				if (d.ConsignmentUpdated)
				{
					newItemTextView.Text = d.ConsignmentNew.ToString(CultureInfo.CurrentCulture);
				}
				else
				{
					newItemTextView.Text = "+";
				}

				countedButton.Text = "+";
				itemBuyText.Text = string.Empty;
				itemsToPickTextView.Text = string.Empty;

				// Counted, sold and pick figures appear only after the line is touched. A line
				// with no old consignment but a new one shows 0 sold.
				if (d.ConsignmentSet)
				{
					if (d.ConsignmentCounted)
					{
						countedButton.Text = d.ConsignmentCount.ToString(CultureInfo.CurrentCulture);
					}

					if (d.ConsignmentOld == 0 && d.ConsignmentNew > 0)
					{
						itemBuyText.Text = 0.ToString(CultureInfo.CurrentCulture);
					}
					else
					{
						itemBuyText.Text = d.Qty.ToString(CultureInfo.CurrentCulture);
					}

					itemsToPickTextView.Text = d.ConsignmentPick.ToString(CultureInfo.CurrentCulture);
				}

				// The sold button mirrors the sold label and is shown in its place for sales item
				// lines.
				soldButton.Text = itemBuyText.Text;

				// The holder links the detail to the row views that its handlers update after an
				// edit.
				T item = new T
				{
					Counted = countedButton,
					NewConsignment = newItemTextView,
					OldConsignment = itemPriceOldTextView,
					OrderDetail = d,
					PickFromTruck = itemsToPickTextView,
					Sold = itemBuyText,
					OnHand = itemsOnHandTextView,
					SoldButton = soldButton
				};

				newItemTextView.Tag = item;
				countedButton.Tag = item;
				itemNameTextView.Tag = item;
				Linear2.Tag = item;
				lineNameText.Tag = item;
				soldButton.Tag = item;

				// Handlers are removed before being added. Otherwise a recycled view would fire
				// each handler once per bind.
				if (recycled)
				{
					newItemTextView.Click -= NewConsignment_Click;
					countedButton.Click -= Counted_Click;
					itemNameTextView.Click -= ProductNameClickedHandler;
					Linear2.Click -= ProductNameClickedHandler;
					lineNameText.Click -= ProductNameClickedHandler;
					soldButton.Click -= SoldButtonClick;
				}

				newItemTextView.Click += NewConsignment_Click;
				countedButton.Click += Counted_Click;
				itemNameTextView.Click += ProductNameClickedHandler;
				Linear2.Click += ProductNameClickedHandler;
				lineNameText.Click += ProductNameClickedHandler;
				soldButton.Click += SoldButtonClick;


				// A Dexed, voided or finished order disables counting. The new-quantity button
				// stays enabled only for voided or finished orders, so a Dexed order that is
				// neither has it disabled as well.
				if (Order.Dexed || Order.Voided || Order.Finished)
				{
					countedButton.Enabled = false;
					newItemTextView.Enabled = (Order.Voided || Order.Finished);
				}
				else
				{
					newItemTextView.Enabled = true;

					// Counting needs an old quantity. An updated line also needs a new quantity
					// above 0. Example: Old 6 updated to New 0 leaves counting disabled.
					if (d.ConsignmentUpdated)
					{
						countedButton.Enabled = !(d.ConsignmentNew == 0 || d.ConsignmentOld == 0);
					}
					else
					{
						countedButton.Enabled = d.ConsignmentOld > 0;
					}
				}

				// Counting hides the delivery controls. Delivery hides the sale figures and always
				// disables counting, overriding the rule above.
				if (activity.counting)
				{
					moreButton.Visibility = ViewStates.Invisible;

					newItemTextView.Visibility = ViewStates.Invisible;

					itemPriceNewTextView.Visibility = ViewStates.Invisible;
				}
				else
				{
					itemPriceTextView.Visibility = ViewStates.Invisible;
					countedButton.Enabled = false;

					itemBuyText.Visibility = ViewStates.Invisible;

					sellingTextView.Visibility = ViewStates.Invisible;
				}

				// Sales item lines, shown only with add-sales config, swap the sold label for an
				// editable sold button and hide the consignment figures.
				if (Config.AddSalesInConsignment && d.ConsignmentSalesItem)
				{
					soldButton.Visibility = ViewStates.Visible;
					itemBuyText.Visibility = ViewStates.Gone;
					countedButton.Visibility = ViewStates.Invisible;
					itemPriceOldTextView.Visibility = ViewStates.Invisible;
					itemsToPickTextView.Visibility = ViewStates.Invisible;
				}
				else
				{
					soldButton.Visibility = ViewStates.Gone;
					itemBuyText.Visibility = ViewStates.Visible;
					countedButton.Visibility = ViewStates.Visible;
					itemPriceOldTextView.Visibility = ViewStates.Visible;
					itemsToPickTextView.Visibility = ViewStates.Visible;
				}

				if (activity.currentPosition != -1 && activity.currentPosition == position)
				{
					view.SetBackgroundColor(Config.BlueColor);
				}
				else
				{
						view.SetBackgroundColor(Color.White);
				}

				return view;
			}

			/// <summary>
			/// Opens the add-item screen for this row's detail, passing the mode as "1" or "0".
			/// </summary>
			protected void ProductNameClickedHandler(object sender, EventArgs e)
			{
				activity.RecordGAEvent("Product name button");

				View view = sender as View;
				var tag = view.Tag as ConsignmentActivity.ListAdapter.T;

				Type t = DataAccess.ActivityProvider.CreateActivity("AddItemActivity").GetType();
				var intent = new Intent(activity, t);
				intent.PutExtra("orderDetail", tag.OrderDetail.OrderDetailId);
				intent.PutExtra("orderId", activity.order.OrderId);
				intent.PutExtra("consignmentCountingIntent", activity.counting ? "1" : "0");

				activity.StartActivity(intent);
			}

			/// <summary>
			/// Asks for the counted quantity, prefilled with the detail's ConsignmentNew value and
			/// fully selected. CountedHandler applies it when OK is pressed.
			/// </summary>
			protected void Counted_Click(object sender, EventArgs e)
			{
				Button b = sender as Button;
				var tag = b.Tag as T;

				AlertDialog.Builder alert = new AlertDialog.Builder(activity);
				alert.SetMessage(tag.OrderDetail.Product.Name);
				alert.SetTitle(activity.GetString(Resource.String.counted));

                EditText edit = new EditText(activity);
			    edit.Tag = b.Tag;
			    if (tag?.OrderDetail != null)
			        edit.Text = tag.OrderDetail.ConsignmentNew.ToString(CultureInfo.CurrentCulture);

			    edit.InputType = InputTypes.NumberFlagDecimal | InputTypes.ClassNumber;
			    edit.SetSelectAllOnFocus(true);
			    edit.RequestFocus();

                alert.SetView(edit);

				alert.SetPositiveButton(activity.GetString(Resource.String.ok), (sender1, e1) => { CountedHandler(edit); });

				alert.SetNegativeButton(activity.GetString(Resource.String.cancel), (sender1, e1) => { });
				alert.SetCancelable(false);

				Dialog dialog = alert.Create();
				dialog.Show();

				dialog.Window.SetSoftInputMode(SoftInput.StateVisible | SoftInput.AdjustResize);
			}

			/// <summary>
			/// Applies a counted quantity. Non-numbers and values above the old consignment are
			/// refused. The value is rounded to Config.Round places, and the sold Qty is derived as
			/// old minus counted. Example: Old 10 and counted 7 give Qty 3; 12 is refused. After
			/// saving, it updates the row's own views directly and then the summary.
			/// </summary>
			protected virtual void CountedHandler(EditText edit)
			{
				EditText e = edit;
				var tag = e.Tag as T;

				// Test edit text
				if (!float.TryParse(e.Text, out float newPick))
				{
					activity.DisplayDialog(activity.GetString(Resource.String.error), activity.GetString(Resource.String.invalidquantity));
					return;
				}

				if (newPick > tag.OrderDetail.ConsignmentOld)
				{
					activity.DisplayDialog(activity.GetString(Resource.String.lacewarning), activity.GetString(Resource.String.greaterthanoldconsignment));
					return;
				}

				newPick = Convert.ToSingle(Math.Round(newPick, Config.Round));
				tag.OrderDetail.Qty = tag.OrderDetail.ConsignmentOld - newPick;
				tag.OrderDetail.ConsignmentCount = newPick;
				tag.OrderDetail.ConsignmentSet = true;
				tag.OrderDetail.ConsignmentCounted = true;

				Order.Save();
				tag.OldConsignment.Text = tag.OrderDetail.ConsignmentOld.ToString(CultureInfo.CurrentCulture);
				tag.Sold.Text = tag.OrderDetail.Qty.ToString(CultureInfo.CurrentCulture);
				tag.Counted.Text = tag.OrderDetail.ConsignmentCount.ToString(CultureInfo.CurrentCulture);
				tag.PickFromTruck.Text = tag.OrderDetail.ConsignmentPick.ToString(CultureInfo.CurrentCulture);

				tag.NewConsignment.Text = tag.OrderDetail.ConsignmentNew.ToString(CultureInfo.CurrentCulture);

				var temp = tag.OrderDetail.Product.GetInventory(activity.order.AsPresale) - tag.OrderDetail.ConsignmentPick;
				tag.OnHand.Text = activity.GetString(Resource.String.onhand) + temp.ToString(CultureInfo.CurrentCulture);

				activity.UpdateUI();
			}

			/// <summary>
			/// Asks for the new delivered quantity, prefilled with the current new value once
			/// updated, otherwise with the old one.
			/// </summary>
			void NewConsignment_Click(object sender, EventArgs e)
			{
				Button b = sender as Button;
				var tag = b.Tag as T;

				AlertDialog.Builder alert = new AlertDialog.Builder(activity);
				alert.SetMessage(tag.OrderDetail.Product.Name);
				alert.SetTitle(activity.GetString(Resource.String.newquantity));

                EditText edit = new EditText(activity);
			    edit.Tag = b.Tag;
			    if (tag?.OrderDetail != null)
			    {
			        if (tag.OrderDetail.ConsignmentUpdated)
			            edit.Text = tag.OrderDetail.ConsignmentNew.ToString(CultureInfo.CurrentCulture);
			        else
			            edit.Text = tag.OrderDetail.ConsignmentOld.ToString(CultureInfo.CurrentCulture);
			    }

			    edit.InputType = InputTypes.NumberFlagDecimal | InputTypes.ClassNumber;
			    edit.SetSelectAllOnFocus(true);
			    edit.RequestFocus();

                alert.SetView(edit);

				alert.SetPositiveButton(activity.GetString(Resource.String.ok), (sender1, e1) => { ConsignmentNewHandler(edit); });

				alert.SetNegativeButton(activity.GetString(Resource.String.cancel), (sender1, e1) => { });
				alert.SetCancelable(false);

				Dialog dialog = alert.Create();
				dialog.Show();

				dialog.Window.SetSoftInputMode(SoftInput.StateVisible | SoftInput.AdjustResize);
			}

			/// <summary>
			/// Applies a new delivered quantity. 0 on a line with no old consignment deletes the
			/// line and rebuilds the list, because nothing would remain. Otherwise the rounded
			/// value is stored, the line marked updated and set, and the row and summary refreshed.
			/// </summary>
			protected void ConsignmentNewHandler(EditText edit)
			{
				EditText e = edit;
				var tag = e.Tag as T;

				// Test edit text
				float newPick;
				if (!float.TryParse(e.Text, out newPick))
				{
					activity.DisplayDialog(activity.GetString(Resource.String.error), activity.GetString(Resource.String.invalidquantity));
					return;
				}

				// if there is no old inventory and there is no new inventory to be generated
				if (newPick == 0 && tag.OrderDetail.ConsignmentOld == 0)
				{
					Order.DeleteDetail(tag.OrderDetail, true);
					activity.RefreshList();
					return;
				}

				newPick = Convert.ToSingle(Math.Round(newPick, Config.Round));
				tag.OrderDetail.ConsignmentNew = newPick;
				tag.OrderDetail.ConsignmentSet = true;
				tag.OrderDetail.ConsignmentUpdated = true;

				Order.Save();
				tag.OldConsignment.Text = tag.OrderDetail.ConsignmentOld.ToString(CultureInfo.CurrentCulture);
				tag.Sold.Text = tag.OrderDetail.Qty.ToString(CultureInfo.CurrentCulture);
				// The counted label shows the old quantity minus the sold Qty, not
				// ConsignmentCount.
				tag.Counted.Text = (tag.OrderDetail.ConsignmentOld - tag.OrderDetail.Qty).ToString(CultureInfo.CurrentCulture);
				tag.PickFromTruck.Text = tag.OrderDetail.ConsignmentPick.ToString(CultureInfo.CurrentCulture);

				tag.NewConsignment.Text = tag.OrderDetail.ConsignmentNew.ToString(CultureInfo.CurrentCulture);

				var temp = tag.OrderDetail.Product.GetInventory(activity.order.AsPresale) - tag.OrderDetail.ConsignmentPick;
				tag.OnHand.Text = activity.GetString(Resource.String.onhand) + temp.ToString(CultureInfo.CurrentCulture);

				activity.UpdateUI();
			}

			/// <summary>
			/// Edits the sold quantity of a sales item line. An empty entry counts as 0, and
			/// non-numeric text is refused.
			/// </summary>
			private void SoldButtonClick(object sender, EventArgs e)
			{
				Button b = sender as Button;
				var tag = b.Tag as T;

				AlertDialog.Builder alert = new AlertDialog.Builder(activity);
				alert.SetMessage(tag.OrderDetail.Product.Name);
				alert.SetTitle(activity.GetString(Resource.String.sold));

				EditText edit = new EditText(activity);
				edit.Tag = b.Tag;

				edit.Text = tag.OrderDetail.Qty.ToString();

				edit.InputType = InputTypes.NumberFlagDecimal | InputTypes.ClassNumber;
				edit.SetSelectAllOnFocus(true);
				edit.RequestFocus();

				alert.SetView(edit);

				alert.SetPositiveButton(activity.GetString(Resource.String.ok), (sender1, e1) =>
				{
					float val = 0;
					if (!string.IsNullOrEmpty(edit.Text) && !float.TryParse(edit.Text, out val))
					{
						activity.DisplayDialog(activity.GetString(Resource.String.error), activity.GetString(Resource.String.invalidquantity));
						return;
					}

					// UpdateInventory is called with 1 for the line before its quantity changes,
					// and again with -1 after the new quantity is set. A value of 0 removes the
					// line instead and rebuilds the list.
					Order.UpdateInventory(tag.OrderDetail, 1);

					if (val == 0)
					{
						Order.Details.Remove(tag.OrderDetail);
						activity.RefreshList();
					}
					else
					{
						tag.OrderDetail.Qty = val;
						Order.UpdateInventory(tag.OrderDetail, -1);
					}

					
					Order.Save();
					activity.UpdateUI();
					NotifyDataSetChanged();
				});

				alert.SetNegativeButton(activity.GetString(Resource.String.cancel), (sender1, e1) => { });
				alert.SetCancelable(false);

				Dialog dialog = alert.Create();
				dialog.Show();

				dialog.Window.SetSoftInputMode(SoftInput.StateVisible | SoftInput.AdjustResize);
			}

			/// <summary>
			/// Row holder stored as the Tag of a row's clickable views. It derives from
			/// Java.Lang.Object because View.Tag takes a Java object. Position is used by the
			/// battery adapter to index its per-row values.
			/// </summary>
			protected class T : Java.Lang.Object
			{
				public OrderDetail OrderDetail { get; set; }

				public Button NewConsignment { get; set; }

				public TextView OldConsignment { get; set; }
				public TextView Sold { get; set; }
				public Button Counted { get; set; }
				public TextView PickFromTruck { get; set; }
				public TextView OnHand { get; set; }
				public Button More { get; set; }

				public int Position { get; set; }

				public Button SoldButton { get; set; }
			}
		}

		// Row adapter for battery counting. Besides the plain row it shows rotation, adjustment
		// and core values kept in batteryValues, a list built in the constructor in the same order
		// as Lines, so a row position indexes both. Those values change through the More menu.
		class ListBatteryAdapter : ListAdapter
		{
			private List<BtValues> batteryValues;

			public ListBatteryAdapter(ConsignmentActivity context, List<OrderDetail> productWithInventoryList)
				: base(context, productWithInventoryList)
			{
				// The base constructor has already set Lines. They are rebuilt with the same
				// filter before FillBetteyValues, so both lists line up.
				if (!Config.ConsignmentShow0 && !context.counting)
				{
					Lines = productWithInventoryList.Where(x => (x.ConsignmentNew > 0 && x.ConsignmentUpdated) || x.ConsignmentUpdated == false).ToList();
				}
				else
				{
					Lines = productWithInventoryList.ToList();
				}

				activity = context;
				FillBetteyValues();
			}

			/// <summary>
			/// Fills a battery row from the State2 layout. Handlers are attached only when the view
			/// is first inflated. A recycled view keeps its handlers, and its extra-value sections
			/// are collapsed and cleared so values from an earlier row do not show. Tags are set on
			/// every bind so those handlers act on the current detail.
			/// </summary>
			public override View GetView(int position, View convertView, ViewGroup parent)
			{
				Color listViewItemColor = new Color(255, 140, 0);
				bool recycled = convertView != null;

				int itemLayout = 0;
				itemLayout = Resource.Layout.ConsignmentItemInternState2Layout;

				View view = convertView ?? activity.LayoutInflater.Inflate(itemLayout, parent, false);

				TextView itemNameTextView = view.FindViewById<TextView>(Resource.Id.ConsignmentItemInternState4LayoutItemName);
				TextView itemsOnHandTextView = view.FindViewById<TextView>(Resource.Id.ConsignmentItemInternState4LayoutonHand);
				TextView itemPriceTextView = view.FindViewById<TextView>(Resource.Id.ConsignmentItemInternState4LayoutItemPrice);
				TextView itemPriceNewTextView = view.FindViewById<TextView>(Resource.Id.ConsignmentItemInternState4LayoutItemPriceNew);
				TextView itemPriceOldTextView = view.FindViewById<TextView>(Resource.Id.ConsignmentItemInternState4LayoutItemPriceOld);
				TextView itemBuyText = view.FindViewById<TextView>(Resource.Id.ConsignmentItemInternState4LayoutItemBuy);
				TextView itemsToPickTextView = view.FindViewById<TextView>(Resource.Id.ConsignmentItemInternState4LayoutItemPick);
				LinearLayout lineNameText = view.FindViewById<LinearLayout>(Resource.Id.ConsignmentItemInternState4LayoutTextLine);
				LinearLayout Linear2 = view.FindViewById<LinearLayout>(Resource.Id.ConsignmentItemInternState4LayoutLinear2Line);
				Button countedButton = view.FindViewById<Button>(Resource.Id.ConsignmentItemInternState4EditText);
				Button moreButton = view.FindViewById<Button>(Resource.Id.ConsignmentOrderctivityLayoutMoreConsignment);
				TextView itemCountedTextView = view.FindViewById<TextView>(Resource.Id.ConsignmentItemInternState4LayoutItemCountedView);
				TextView sellingTextView = view.FindViewById<TextView>(Resource.Id.ConsignmentItemInternState4LayoutItemSelling);
				Button soldButton = view.FindViewById<Button>(Resource.Id.ConsignmentItemInternState4SoldEditText);

				if (Config.HideProdOnHand)
				{
					itemsOnHandTextView.Visibility = ViewStates.Invisible;
				}

				if (Config.HidePriceInTransaction)
				{
					itemPriceTextView.Visibility = ViewStates.Gone;
					itemPriceNewTextView.Visibility = ViewStates.Gone;
				}


				OrderDetail d = Lines[position];

				itemNameTextView.Text = d.Product.Name;
				var temp = d.Product.GetInventory(activity.order.AsPresale) - d.ConsignmentPick;

				if (activity.order.Finished)
				{
					temp = d.Product.GetInventory(activity.order.AsPresale);
				}

				itemsOnHandTextView.Text = activity.GetString(Resource.String.onhand) + temp.ToString(CultureInfo.CurrentCulture);
				itemPriceTextView.Text = activity.GetString(Resource.String.cost) + d.Price.ToString("C", CultureInfo.CurrentCulture);
				itemPriceNewTextView.Text = activity.GetString(Resource.String.cost) + d.ConsignmentNewPrice.ToString("C", CultureInfo.CurrentCulture);
				itemPriceOldTextView.Text = d.ConsignmentOld.ToString(CultureInfo.CurrentCulture);


				countedButton.Text = "+";
				itemBuyText.Text = string.Empty;
				itemsToPickTextView.Text = string.Empty;

				if (d.ConsignmentSet)
				{
					if (d.ConsignmentCounted)
					{
						countedButton.Text = d.ConsignmentCount.ToString(CultureInfo.CurrentCulture);
					}

					if (d.ConsignmentOld == 0 && d.ConsignmentNew > 0)
					{
						itemBuyText.Text = 0.ToString(CultureInfo.CurrentCulture);
					}
					else
					{
						itemBuyText.Text = d.Qty.ToString(CultureInfo.CurrentCulture);
					}

					itemsToPickTextView.Text = d.ConsignmentPick.ToString(CultureInfo.CurrentCulture);
				}

				soldButton.Text = itemBuyText.Text;

				T item = new T
				{
					Counted = countedButton,
					OldConsignment = itemPriceOldTextView,
					OrderDetail = d,
					PickFromTruck = itemsToPickTextView,
					Sold = itemBuyText,
					OnHand = itemsOnHandTextView,
					More = moreButton,
					Position = position,
					SoldButton = soldButton
				};

				LinearLayout morelayout = view.FindViewById<LinearLayout>(Resource.Id.ConsignmentOrderctivityLayoutMoreLayout);
				LinearLayout corelayout = view.FindViewById<LinearLayout>(Resource.Id.ConsignmentOrderctivityLayoutCoreLayout);
				LinearLayout adjlayout = view.FindViewById<LinearLayout>(Resource.Id.ConsignmentOrderctivityLayoutAdjustmentLayout);
				LinearLayout rotlayout = view.FindViewById<LinearLayout>(Resource.Id.ConsignmentOrderctivityLayoutRotLayout);

				TextView coreValue = view.FindViewById<TextView>(Resource.Id.ConsignmentOrderctivityLayoutCoreValueView);
				TextView adjValue = view.FindViewById<TextView>(Resource.Id.ConsignmentOrderctivityLayoutAdjustmentValue);
				TextView rotValue = view.FindViewById<TextView>(Resource.Id.ConsignmentOrderctivityLayoutRotationValue);

				countedButton.Tag = item;
				moreButton.Tag = item;

				if (!recycled)
				{
				    countedButton.Click += Counted_Click;
					itemNameTextView.Click += ProductNameClickedHandler;
					Linear2.Click += ProductNameClickedHandler;
					lineNameText.Click += ProductNameClickedHandler;
					moreButton.Click += MoreClick;
					soldButton.Click += SoldButtonClick;
				}
				else
				{
					morelayout.Visibility = ViewStates.Gone;
					corelayout.Visibility = ViewStates.Gone;
					adjlayout.Visibility = ViewStates.Gone;
					rotlayout.Visibility = ViewStates.Gone;

					coreValue.Text = string.Empty;
					adjValue.Text = string.Empty;
					rotValue.Text = string.Empty;
				}

				itemNameTextView.Tag = item;
				Linear2.Tag = item;
				lineNameText.Tag = item;
				soldButton.Tag = item;

				// Same counting rule as the plain adapter, without a new-quantity button to
				// manage.
				if (Order.Dexed || Order.Voided || Order.Finished)
				{
					countedButton.Enabled = false;
				}
				else if (d.ConsignmentUpdated)
				{
					countedButton.Enabled = !(d.ConsignmentNew == 0 || d.ConsignmentOld == 0);
				}
				else
				{
					countedButton.Enabled = d.ConsignmentOld > 0;
				}


				itemPriceNewTextView.Visibility = ViewStates.Invisible;

				if (activity.currentPosition != -1 && activity.currentPosition == position)
				{
					view.SetBackgroundColor(Config.BlueColor);
				}
				else
				{
						view.SetBackgroundColor(Color.White);
				}
				
				// Each section appears only when its value is not empty. The outer more section
				// opens if any of the three has a value.
				var bt = batteryValues[position];
				if (!string.IsNullOrEmpty(bt.Adj))
				{
					morelayout.Visibility = ViewStates.Visible;
					adjlayout.Visibility = ViewStates.Visible;

					adjValue.Text = bt.Adj;
				}

				if (!string.IsNullOrEmpty(bt.Core))
				{
					morelayout.Visibility = ViewStates.Visible;
					corelayout.Visibility = ViewStates.Visible;

					coreValue.Text = bt.Core;
				}

				if (!string.IsNullOrEmpty(bt.Rot))
				{
					morelayout.Visibility = ViewStates.Visible;
					rotlayout.Visibility = ViewStates.Visible;

					rotValue.Text = bt.Rot;
				}

				// Here sales item lines swap to the sold button without the add-sales config check
				// the plain adapter makes.
				if (d.ConsignmentSalesItem)
				{
					soldButton.Visibility = ViewStates.Visible;
					itemBuyText.Visibility = ViewStates.Gone;
					countedButton.Visibility = ViewStates.Invisible;
					itemPriceOldTextView.Visibility = ViewStates.Invisible;
					itemsToPickTextView.Visibility = ViewStates.Invisible;
				}
				else
				{
					soldButton.Visibility = ViewStates.Gone;
					itemBuyText.Visibility = ViewStates.Visible;
					countedButton.Visibility = ViewStates.Visible;
					itemPriceOldTextView.Visibility = ViewStates.Visible;
					itemsToPickTextView.Visibility = ViewStates.Visible;
				}

				return view;
			}

			/// <summary>
			/// Same sold-quantity edit as the plain adapter's SoldButtonClick, on this adapter's
			/// rows.
			/// </summary>
			private void SoldButtonClick(object sender, EventArgs e)
			{
				Button b = sender as Button;
				var tag = b.Tag as T;

				AlertDialog.Builder alert = new AlertDialog.Builder(activity);
				alert.SetMessage(tag.OrderDetail.Product.Name);
				alert.SetTitle(activity.GetString(Resource.String.sold));

				EditText edit = new EditText(activity);
				edit.Tag = b.Tag;

				edit.Text = tag.OrderDetail.Qty.ToString();

				edit.SetSelectAllOnFocus(true);
				edit.InputType = InputTypes.NumberFlagDecimal | InputTypes.ClassNumber;

				alert.SetView(edit);

				alert.SetPositiveButton(activity.GetString(Resource.String.ok), (sender1, e1) =>
				{
					float val = 0;
					if (!string.IsNullOrEmpty(edit.Text) && !float.TryParse(edit.Text, out val))
					{
						activity.DisplayDialog(activity.GetString(Resource.String.error), activity.GetString(Resource.String.invalidquantity));
						return;
					}

					Order.UpdateInventory(tag.OrderDetail, 1);

					if (val == 0)
					{
						Order.Details.Remove(tag.OrderDetail);
						activity.RefreshList();
					}
					else
					{
						tag.OrderDetail.Qty = val;
						Order.UpdateInventory(tag.OrderDetail, -1);
					}


					Order.Save();
					activity.UpdateUI();
					NotifyDataSetChanged();
				});

				alert.SetNegativeButton(activity.GetString(Resource.String.cancel), (sender1, e1) => { });
				alert.SetCancelable(false);

				Dialog dialog = alert.Create();
				dialog.Show();

				dialog.Window.SetSoftInputMode(SoftInput.StateVisible | SoftInput.AdjustResize);
			}


			/// <summary>
			/// Offers rotation and adjust, plus core when the product has a "core" extra field
			/// pointing to an existing product and the line has sold something (count below old) or
			/// is a sales item. The choice index maps to the handler. With nothing chosen, index
			/// -1, OK does nothing.
			/// </summary>
			private void MoreClick(object sender, EventArgs e)
			{
				AlertDialog.Builder alert = new AlertDialog.Builder(activity);
				alert.SetTitle(activity.GetString(Resource.String.actions));

				var list = new List<string>();
				list.Add(activity.GetString(Resource.String.rotation));
				list.Add(activity.GetString(Resource.String.adjust));

				var b = sender as Button;
				var t = b.Tag as T;
				var coreId = t.OrderDetail.Product.NonVisibleExtraFields.FirstOrDefault(x => x.Item1 == "core");


				if (coreId != null)
				{
					if (t.OrderDetail.ConsignmentCount < t.OrderDetail.ConsignmentOld || t.OrderDetail.ConsignmentSalesItem)
					{
						// The core product is found by comparing each product id, as text, to the
						// field's second item.
						var prod = Product.Products.FirstOrDefault(x => x.ProductId.ToString() == coreId.Item2);

						if (prod != null)
						{
							list.Add(activity.GetString(Resource.String.core));
						}
					}
				}

				int which = -1;
				alert.SetSingleChoiceItems(list.ToArray(), which, (s1, e1) => { which = e1.Which; });
				alert.SetCancelable(false);
				alert.SetPositiveButton(activity.GetString(Resource.String.ok), (s1, e1) =>
													{
														switch (which)
														{
														    case 0:
														        RotateHandler(sender);
														        break;
														    case 1:
														        if (Config.CoreAsCredit)
														            AdjustmentConfigHandler(sender);
														        else
															        AdjustmentHandler(sender);
															    break;
														    case 2:
														        CoreHandler(sender);
														        break;
														    default:
														        break;
														}
													});

				alert.SetNegativeButton(activity.GetString(Resource.String.cancel), (s1, e1) => { });

				Dialog dialog = alert.Create();
				dialog.Show();
			}

			/// <summary>
			/// Same count handling as the base CountedHandler. In addition, when cores are not
			/// credits and the product has a core field, the core quantity follows the sold Qty.
			/// Example: Old 10 and counted 7 store coreQty "3" and show 3 in the row's core section
			/// after the redraw.
			/// </summary>
			protected override void CountedHandler(EditText edit)
			{
				EditText e = edit;
				var tag = e.Tag as T;

				// Test edit text
				float newPick;
				if (!float.TryParse(e.Text, out newPick))
				{
					activity.DisplayDialog(activity.GetString(Resource.String.error), activity.GetString(Resource.String.invalidquantity));
					return;
				}

				if (newPick > tag.OrderDetail.ConsignmentOld)
				{
					activity.DisplayDialog(activity.GetString(Resource.String.lacewarning), activity.GetString(Resource.String.greaterthanoldconsignment));
					return;
				}

				newPick = Convert.ToSingle(Math.Round(newPick, Config.Round));
				tag.OrderDetail.Qty = tag.OrderDetail.ConsignmentOld - newPick;
				tag.OrderDetail.ConsignmentCount = newPick;
				tag.OrderDetail.ConsignmentSet = true;
				tag.OrderDetail.ConsignmentCounted = true;

				if (!Config.CoreAsCredit)
				{
					var coreId = tag.OrderDetail.Product.NonVisibleExtraFields.FirstOrDefault(x => x.Item1 == "core");

					if (coreId != null)
					{
						tag.OrderDetail.ExtraFields = DataAccess.SyncSingleUDF("coreQty", tag.OrderDetail.Qty.ToString(), tag.OrderDetail.ExtraFields);
						batteryValues[tag.Position].Core = tag.OrderDetail.Qty.ToString();
					}
				}


				Order.Save();

				tag.OldConsignment.Text = tag.OrderDetail.ConsignmentOld.ToString(CultureInfo.CurrentCulture);
				tag.Sold.Text = tag.OrderDetail.Qty.ToString(CultureInfo.CurrentCulture);
				tag.Counted.Text = tag.OrderDetail.ConsignmentCount.ToString(CultureInfo.CurrentCulture);
				tag.PickFromTruck.Text = tag.OrderDetail.ConsignmentPick.ToString(CultureInfo.CurrentCulture);

				var temp = tag.OrderDetail.Product.GetInventory(activity.order.AsPresale) - tag.OrderDetail.ConsignmentPick;
				tag.OnHand.Text = activity.GetString(Resource.String.onhand) + temp.ToString(CultureInfo.CurrentCulture);

				activity.UpdateUI();
				NotifyDataSetChanged();
			}

			/// <summary>
			/// Records a rotation quantity as text, blank counting as "0". A line not counted yet
			/// is marked counted with its count equal to the old quantity, so it adds no sold
			/// units.
			/// </summary>
			private void RotateHandler(object sender)
			{
				Button b = sender as Button;
				var tag = b.Tag as T;

				AlertDialog.Builder alert = new AlertDialog.Builder(activity);
				alert.SetMessage(tag.OrderDetail.Product.Name);
				alert.SetTitle(activity.GetString(Resource.String.rotation));

				EditText edit = new EditText(activity);
				edit.Tag = b.Tag;

				edit.InputType = InputTypes.NumberFlagDecimal | InputTypes.ClassNumber;

				var value = DataAccess.GetSingleUDF("rotatedQty", tag.OrderDetail.ExtraFields);

				edit.Text = !string.IsNullOrEmpty(value) ? value : "0";
				edit.SetSelectAllOnFocus(true);
				edit.RequestFocus();

				alert.SetView(edit);

				alert.SetPositiveButton(activity.GetString(Resource.String.ok), (sender1, e1) =>
				{
					if (string.IsNullOrEmpty(edit.Text))
						edit.Text = "0";

					tag.OrderDetail.ExtraFields = DataAccess.SyncSingleUDF("rotatedQty", edit.Text, tag.OrderDetail.ExtraFields);

					if (!tag.OrderDetail.ConsignmentCounted)
					{
						tag.OrderDetail.ConsignmentSet = true;
						tag.OrderDetail.ConsignmentCounted = true;
						tag.OrderDetail.ConsignmentCount = tag.OrderDetail.ConsignmentOld;
					}

					Order.Save();
					activity.UpdateUI();

					batteryValues[tag.Position].Rot = edit.Text;
					NotifyDataSetChanged();
				});

				alert.SetNegativeButton(activity.GetString(Resource.String.cancel), (sender1, e1) => { });
				alert.SetCancelable(false);

				Dialog dialog = alert.Create();
				dialog.Show();

				dialog.Window.SetSoftInputMode(SoftInput.StateVisible | SoftInput.AdjustResize);
			}

			/// <summary>
			/// Used when cores are not credits. With no stored adjustment it asks for a whole
			/// number: above 0 opens the adjustment screen with that count, and 0 shows an error.
			/// With a stored adjustment it opens that screen directly with the stored value.
			/// </summary>
			private void AdjustmentHandler(object sender)
			{
				Button b = sender as Button;
				var tag = b.Tag as T;

				var value = DataAccess.GetSingleUDF("adjustedQty", tag.OrderDetail.ExtraFields);

				if (string.IsNullOrEmpty(value))
				{
					AlertDialog.Builder alert = new AlertDialog.Builder(activity);
					alert.SetMessage(tag.OrderDetail.Product.Name);
					alert.SetTitle(activity.GetString(Resource.String.adjustment));

					EditText edit = new EditText(activity);
					edit.Tag = b.Tag;

					edit.InputType = InputTypes.ClassNumber;

					edit.Text = "0";
					edit.SetSelectAllOnFocus(true);
					edit.RequestFocus();

					alert.SetView(edit);

					alert.SetPositiveButton(activity.GetString(Resource.String.ok), (sender1, e1) =>
						{
							var cant = string.IsNullOrEmpty(edit.Text) ? 0 : int.Parse(edit.Text);

							batteryValues[tag.Position].Adj = edit.Text;

							if (cant > 0)
							{
								Intent intent = new Intent(activity, typeof(ConsAdjustmentActivity));
								intent.PutExtra("adjQty", cant);
								intent.PutExtra("orderId", Order.OrderId);
								intent.PutExtra("detailId", tag.OrderDetail.OrderDetailId);
								activity.StartActivity(intent);
							}
							else
							{
								activity.DisplayDialog(activity.GetString(Resource.String.error), activity.GetString(Resource.String.invalidquantity));
							}
						});

					alert.SetNegativeButton(activity.GetString(Resource.String.cancel), (sender1, e1) => { });
					alert.SetCancelable(false);

					Dialog dialog = alert.Create();
					dialog.Show();

					dialog.Window.SetSoftInputMode(SoftInput.StateVisible | SoftInput.AdjustResize);
				}
				else
				{
					Intent intent = new Intent(activity, typeof(ConsAdjustmentActivity));
					intent.PutExtra("adjValue", value);
					intent.PutExtra("orderId", Order.OrderId);
					intent.PutExtra("detailId", tag.OrderDetail.OrderDetailId);
					activity.StartActivity(intent);
				}
			}

			/// <summary>
			/// Used when cores are credits. It stores the adjustment as a plain number and marks an
			/// uncounted line counted at its old quantity. It changes inventory by the difference
			/// from the previous value: previous 2 and new 5 pass 3. Outside presale that goes to
			/// product inventory, and in presale to warehouse inventory only when
			/// CheckInventoryInPreSale is set.
			/// </summary>
			private void AdjustmentConfigHandler(object sender)
			{
				Button b = sender as Button;
				var tag = b.Tag as T;

				var value = DataAccess.GetSingleUDF("adjustedQty", tag.OrderDetail.ExtraFields);

				AlertDialog.Builder alert = new AlertDialog.Builder(activity);
				alert.SetMessage(tag.OrderDetail.Product.Name);
				alert.SetTitle(activity.GetString(Resource.String.adjustment));

				EditText edit = new EditText(activity);
				edit.Tag = b.Tag;

				edit.InputType = InputTypes.ClassNumber;

				edit.Text = !string.IsNullOrEmpty(value) ? value : "0";
				edit.SetSelectAllOnFocus(true);
				edit.RequestFocus();

				alert.SetView(edit);

				alert.SetPositiveButton(activity.GetString(Resource.String.ok), (sender1, e1) =>
				{
					if (string.IsNullOrEmpty(edit.Text))
						edit.Text = "0";

					tag.OrderDetail.ExtraFields = DataAccess.SyncSingleUDF("adjustedQty", edit.Text, tag.OrderDetail.ExtraFields);

					if (!tag.OrderDetail.ConsignmentCounted)
					{
						tag.OrderDetail.ConsignmentSet = true;
						tag.OrderDetail.ConsignmentCounted = true;
						tag.OrderDetail.ConsignmentCount = tag.OrderDetail.ConsignmentOld;
					}

					Order.Save();

					var oldValue = !string.IsNullOrEmpty(value) ? int.Parse(value) : 0;
					var newValue = !string.IsNullOrEmpty(edit.Text) ? int.Parse(edit.Text) : 0;

					if (!activity.order.AsPresale)
					{
						tag.OrderDetail.Product.UpdateInventory(newValue - oldValue, null, -1);
					}
					else if (Config.CheckInventoryInPreSale)
					{
						tag.OrderDetail.Product.UpdateWarehouseInventory(newValue - oldValue, null, -1);
					}

					var inv = tag.OrderDetail.Product.GetInventory(activity.order.AsPresale);
					tag.OnHand.Text = activity.GetString(Resource.String.onhand) + inv.ToString(CultureInfo.CurrentCulture);
					activity.UpdateUI();

					batteryValues[tag.Position].Adj = edit.Text;
					NotifyDataSetChanged();
				});

				alert.SetNegativeButton(activity.GetString(Resource.String.cancel), (sender1, e1) => { });
				alert.SetCancelable(false);

				Dialog dialog = alert.Create();
				dialog.Show();

				dialog.Window.SetSoftInputMode(SoftInput.StateVisible | SoftInput.AdjustResize);
			}

			/// <summary>
			/// Records a core quantity, prefilled with the stored value, else the sold Qty, or 0
			/// when cores are credits. Without AddCoreBalance or CoreAsCredit, a core above the
			/// sold Qty is refused: Qty 4 with core 6 warns. With AddCoreBalance it also changes
			/// the core product's inventory by the core amount when the line has sold units or is a
			/// sales item.
			/// </summary>
			private void CoreHandler(object sender)
			{
				Button b = sender as Button;
				var tag = b.Tag as T;

				AlertDialog.Builder alert = new AlertDialog.Builder(activity);
				alert.SetMessage(tag.OrderDetail.Product.Name);
				alert.SetTitle(activity.GetString(Resource.String.creditcore));

				EditText edit = new EditText(activity);
				edit.Tag = b.Tag;

				edit.InputType = InputTypes.ClassNumber;

				var value = DataAccess.GetSingleUDF("coreQty", tag.OrderDetail.ExtraFields);

				edit.Text = !string.IsNullOrEmpty(value) ? value : tag.OrderDetail.Qty.ToString();

				if (Config.CoreAsCredit)
				{
					edit.Text = !string.IsNullOrEmpty(value) ? value : "0";
				}

				edit.SetSelectAllOnFocus(true);
				edit.RequestFocus();

				alert.SetView(edit);

				alert.SetPositiveButton(activity.GetString(Resource.String.ok), (sender1, e1) =>
				{
					if (string.IsNullOrEmpty(edit.Text))
						edit.Text = "0";

					float core = Convert.ToSingle(edit.Text, CultureInfo.CurrentCulture);
					if (!Config.AddCoreBalance && !Config.CoreAsCredit && core > tag.OrderDetail.Qty)
					{
						activity.DisplayDialog(activity.GetString(Resource.String.lacewarning), activity.GetString(Resource.String.coreisgreater));
						return;
					}

					tag.OrderDetail.ExtraFields = DataAccess.SyncSingleUDF("coreQty", edit.Text, tag.OrderDetail.ExtraFields);

					// Only the counted flag is set here. ConsignmentSet and ConsignmentCount are
					// left as they are.
					if (!tag.OrderDetail.ConsignmentCounted)
					{
						if (Config.CoreAsCredit || Config.AddCoreBalance)
						{
							tag.OrderDetail.ConsignmentCounted = true;
						}
					}

					if (Config.AddCoreBalance)
					{
						var coreId = tag.OrderDetail.Product.NonVisibleExtraFields.FirstOrDefault(x => x.Item1 == "core");

						if (coreId != null)
						{
							if (tag.OrderDetail.ConsignmentCount < tag.OrderDetail.ConsignmentOld || tag.OrderDetail.ConsignmentSalesItem)
							{
								var prod = Product.Products.FirstOrDefault(x => x.ProductId.ToString() == coreId.Item2);

								if (!activity.order.AsPresale)
								{
									prod.UpdateInventory(core, null, 1);
								}
								else if (Config.CheckInventoryInPreSale)
								{
									prod.UpdateWarehouseInventory(core, null, 1);
								}
							}
						}
					}

					Order.Save();
					activity.UpdateUI();

					batteryValues[tag.Position].Core = edit.Text;
					NotifyDataSetChanged();
				});

				alert.SetNegativeButton(activity.GetString(Resource.String.cancel), (sender1, e1) => { });
				alert.SetCancelable(false);

				Dialog dialog = alert.Create();
				dialog.Show();

				dialog.Window.SetSoftInputMode(SoftInput.StateVisible | SoftInput.AdjustResize);
			}

			/// <summary>
			/// Reads each line's rotation, core and adjustment values, in Lines order. When cores
			/// are not credits, the adjustment shown is the number of comma-separated entries:
			/// three entries show "3". When they are credits, the stored value is shown as is.
			/// </summary>
			private void FillBetteyValues()
			{
				batteryValues = new List<BtValues>();
				foreach (var d in Lines)
				{
					BtValues bt = new BtValues();

					bt.Rot = DataAccess.GetSingleUDF("rotatedQty", d.ExtraFields);
					bt.Core = DataAccess.GetSingleUDF("coreQty", d.ExtraFields);
					var temp = DataAccess.GetSingleUDF("adjustedQty", d.ExtraFields);

					if (!Config.CoreAsCredit && !string.IsNullOrEmpty(temp))
					{
						var cant = temp.Split(',').Length;
						bt.Adj = cant.ToString();
					}
					else if (Config.CoreAsCredit)
					{
						bt.Adj = temp;
					}

					batteryValues.Add(bt);
				}
			}

			/// <summary>
			/// Per-row text values shown in the battery row sections. Empty or null hides a
			/// section.
			/// </summary>
			private class BtValues
			{
				public string Rot;
				public string Adj;
				public string Core;
			}
		}

		// Row adapter chosen by its config flag outside battery counting. It uses the same row
		// layout and counting rules as ListAdapter. Its new-quantity button opens the add-item
		// screen instead of a quantity dialog, and it has no sold button.
		class MagnoliaAdapter : ListAdapter
		{
			public MagnoliaAdapter(ConsignmentActivity context, List<OrderDetail> productWithInventoryList)
				: base(context, productWithInventoryList)
			{
				if (!Config.ConsignmentShow0 && !context.counting)
				{
					Lines = productWithInventoryList.Where(x => (x.ConsignmentNew > 0 && x.ConsignmentUpdated) || x.ConsignmentUpdated == false).ToList();
				}
				else
				{
					Lines = productWithInventoryList.ToList();
				}

				activity = context;

			}

			public override View GetView(int position, View convertView, ViewGroup parent)
			{
				Color listViewItemColor = new Color(255, 140, 0);
				bool recycled = convertView != null;

				int itemLayout = 0;
				itemLayout = Resource.Layout.ConsignmentItemInternState4Layout;

				View view = convertView ?? activity.LayoutInflater.Inflate(itemLayout, parent, false);

				TextView itemNameTextView = view.FindViewById<TextView>(Resource.Id.ConsignmentItemInternState4LayoutItemName);
				TextView itemsOnHandTextView = view.FindViewById<TextView>(Resource.Id.ConsignmentItemInternState4LayoutonHand);
				TextView itemPriceTextView = view.FindViewById<TextView>(Resource.Id.ConsignmentItemInternState4LayoutItemPrice);
				TextView itemPriceNewTextView = view.FindViewById<TextView>(Resource.Id.ConsignmentItemInternState4LayoutItemPriceNew);
				TextView itemPriceOldTextView = view.FindViewById<TextView>(Resource.Id.ConsignmentItemInternState4LayoutItemPriceOld);
				TextView itemBuyText = view.FindViewById<TextView>(Resource.Id.ConsignmentItemInternState4LayoutItemBuy);
				TextView itemsToPickTextView = view.FindViewById<TextView>(Resource.Id.ConsignmentItemInternState4LayoutItemPick);
				LinearLayout lineNameText = view.FindViewById<LinearLayout>(Resource.Id.ConsignmentItemInternState4LayoutTextLine);
				LinearLayout Linear2 = view.FindViewById<LinearLayout>(Resource.Id.ConsignmentItemInternState4LayoutLinear2Line);
				Button newItemTextView = view.FindViewById<Button>(Resource.Id.ConsignmentItemInternState4LayoutItemPlus);
				Button countedButton = view.FindViewById<Button>(Resource.Id.ConsignmentItemInternState4EditText);
				TextView moreButton = view.FindViewById<TextView>(Resource.Id.ConsignmentItemInternState4More);
				TextView newCountedTextView = view.FindViewById<TextView>(Resource.Id.ConsignmentItemInternState4LayoutItemCountedView);
				TextView sellingTextView = view.FindViewById<TextView>(Resource.Id.ConsignmentItemInternState4LayoutItemSelling);
				TextView soldTextView = view.FindViewById<TextView>(Resource.Id.ConsignmentItemInternState4LayoutItemSold);

				OrderDetail d = Lines[position];

				itemNameTextView.Text = d.Product.Name;

				if (Config.HidePriceInTransaction)
				{
					itemPriceTextView.Visibility = ViewStates.Gone;
					itemPriceNewTextView.Visibility = ViewStates.Gone;
				}

				float invent = d.Product.GetInventory(activity.order.AsPresale) - d.ConsignmentPick;

				if (activity.order.Finished)
				{
					invent = d.Product.GetInventory(activity.order.AsPresale);
				}

				itemsOnHandTextView.Text = activity.GetString(Resource.String.onhand) + invent.ToString(CultureInfo.CurrentCulture);
				itemPriceTextView.Text = activity.GetString(Resource.String.cost) + d.Price.ToString("C", CultureInfo.CurrentCulture);
				itemPriceNewTextView.Text = activity.GetString(Resource.String.cost) + d.ConsignmentNewPrice.ToString("C", CultureInfo.CurrentCulture);
				itemPriceOldTextView.Text = d.ConsignmentOld.ToString(CultureInfo.CurrentCulture);

				if (d.ConsignmentUpdated)
				{
					newItemTextView.Text = d.ConsignmentNew.ToString(CultureInfo.CurrentCulture);
				}
				else
				{
					newItemTextView.Text = "+";
				}

				countedButton.Text = "+";
				itemBuyText.Text = string.Empty;
				itemsToPickTextView.Text = string.Empty;

				if (d.ConsignmentSet)
				{
					if (d.ConsignmentCounted)
					{
						countedButton.Text = d.ConsignmentCount.ToString(CultureInfo.CurrentCulture);
					}

					if (d.ConsignmentOld == 0 && d.ConsignmentNew > 0)
					{
						itemBuyText.Text = 0.ToString(CultureInfo.CurrentCulture);
					}
					else
					{
						itemBuyText.Text = d.Qty.ToString(CultureInfo.CurrentCulture);
					}

					itemsToPickTextView.Text = d.ConsignmentPick.ToString(CultureInfo.CurrentCulture);
				}

				// Sold and pick figures show only in counting mode.
				if (!activity.counting)
				{
					soldTextView.Visibility = ViewStates.Invisible;
					itemsToPickTextView.Visibility = ViewStates.Invisible;
				}
				else
				{
					soldTextView.Visibility = ViewStates.Visible;
					itemsToPickTextView.Visibility = ViewStates.Visible;
				}

				T item = new T
				{
					Counted = countedButton,
					NewConsignment = newItemTextView,
					OldConsignment = itemPriceOldTextView,
					OrderDetail = d,
					PickFromTruck = itemsToPickTextView,
					Sold = itemBuyText,
					OnHand = itemsOnHandTextView
				};

				newItemTextView.Tag = item;
				countedButton.Tag = item;

				// The new-quantity button is wired to ProductNameClickedHandler here, so removal
				// and re-adding use that handler, keeping one of each on recycled views.
				if (recycled)
				{
					newItemTextView.Click -= ProductNameClickedHandler;
					countedButton.Click -= Counted_Click;
					itemNameTextView.Click -= ProductNameClickedHandler;
					Linear2.Click -= ProductNameClickedHandler;
					lineNameText.Click -= ProductNameClickedHandler;
				}

				newItemTextView.Click += ProductNameClickedHandler;
				countedButton.Click += Counted_Click;
				itemNameTextView.Click += ProductNameClickedHandler;
				Linear2.Click += ProductNameClickedHandler;
				lineNameText.Click += ProductNameClickedHandler;

				itemNameTextView.Tag = item;
				Linear2.Tag = item;
				lineNameText.Tag = item;

				// Same lock and counting rules as ListAdapter: a Dexed order that is neither
				// voided nor finished also disables the new-quantity button.
				if (Order.Dexed || Order.Voided || Order.Finished)
				{
					countedButton.Enabled = false;
					newItemTextView.Enabled = (Order.Voided || Order.Finished);
				}
				else
				{
					newItemTextView.Enabled = true;

					if (d.ConsignmentUpdated)
					{
						countedButton.Enabled = !(d.ConsignmentNew == 0 || d.ConsignmentOld == 0);
					}
					else
					{
						countedButton.Enabled = d.ConsignmentOld > 0;
					}
				}

				if (activity.counting)
				{
					moreButton.Visibility = ViewStates.Invisible;
					newItemTextView.Visibility = ViewStates.Invisible;
					itemPriceNewTextView.Visibility = ViewStates.Invisible;
				}
				else
				{
					itemPriceTextView.Visibility = ViewStates.Invisible;
					countedButton.Enabled = false;

					itemBuyText.Visibility = ViewStates.Invisible;

					sellingTextView.Visibility = ViewStates.Invisible;
				}

				if (activity.currentPosition != -1 && activity.currentPosition == position)
				{
					view.SetBackgroundColor(Config.BlueColor);
				}
				else
				{
						view.SetBackgroundColor(Color.White);
				}

				return view;
			}
		}
	}
}
