/*
 * Shows one order's lines for acceptance, lets the user change each line's quantity or weight, and
 * can print the result. OnCreate looks up the order by the id passed in the launching intent,
 * binds its details to the nested adapter and fills the totals. Tapping a row's quantity button
 * opens a dialog that writes the new value into the shared OrderDetail, saves the order and
 * recomputes the totals. The search dialog and barcode scans only swap the list the adapter shows,
 * never order.Details. The "changed" flag is kept in ActivityState so the Back key can offer to
 * undo edits.
 */
using System;
using System.Linq;
using Android.Widget;
using Android.OS;
using Android.Content;
using Android.Views;
using Android.Graphics;
using System.Collections.Generic;
using Android.App;
using DrameTia;
using System.Threading;

namespace CalbeRix
{
	[Activity (Label = "Edit Order", MainLauncher = false, LaunchMode = Android.Content.PM.LaunchMode.SingleInstance)]
	[IntentFilter(new string[] { "elmetro.editOrder" }, Categories = new string[] { "android.intent.category.DEFAULT" })]
	public class ModifyOrderToAcceptActivity : ElmetroScannerActivity
	{
		Button printButton, searchButton, doneButton;
		TextView totalItemsTV, totalQtyTV, totalWeightTV, totalAmountTV;
		LinearLayout totalQtyLayout, totalWeightLayout;
		TextView customerNameTV;
		TextView orderNumberTV;
		ListView listView;
		// Index into the adapter's current Lines of the highlighted row; -1 means no row is
		// highlighted.
		int currentPosition = -1;

		Order order;
		InventoryAdapter adapter;
		public bool ReadOnly { get; set; }

		int orderId;
		// True once any line's quantity has been edited; read from the intent and written back to
		// ActivityState so it is restored along with orderId.
		bool changed;

		protected override void OnCreate (Bundle savedInstanceState)
		{
			base.OnCreate (savedInstanceState);

			// Must run first: every view field used below is looked up there.
			Initialize ();

			// Extras are read as strings and converted, which matches how OnStart stores them
			// ("1"/"0" for changed).
			if (Intent.Extras != null && Intent.Extras.Get ("orderId") != null) {
				orderId = Convert.ToInt32(Intent.Extras.Get ("orderId").ToString ());
			}

			if (Intent.Extras != null && Intent.Extras.Get ("changed") != null) {
				changed = Convert.ToInt32(Intent.Extras.Get ("changed").ToString ()) > 0;
			}


			order = Order.Orders.FirstOrDefault (x => x.OrderId == orderId);

			// The method returns before the adapter is created when no order matches, so nothing
			// else here runs for a missing order.
			if (order == null) {
				Logger.CreateLog ("Load Order with Id = " + orderId + " is null");
				GoToPreviousActivity ();
				return;
			}

			// ReadOnly disables the quantity buttons in each row and is passed on to the printer.
			if (Config.AcceptLoadEditable == false) {
				ReadOnly = true;
			}


			// A separate list, so search and scan filtering can replace the adapter's Lines
			// without touching order.Details; the items are the same objects, so edits still reach
			// the order.
			List<OrderDetail> adjustedDetails = order.Details.ToList ();

			adapter = new InventoryAdapter (this, adjustedDetails);
			listView.Adapter = adapter;

			if (order.OrderType == OrderType.Load) {
				SetTitle (Resource.String.edit_load);
				customerNameTV.Visibility = ViewStates.Gone;

			} else {
					SetTitle (Resource.String.edit_order);
					customerNameTV.Visibility = ViewStates.Visible;
					customerNameTV.Text = order.Client.ClientName;
			}

			// Left blank when the order has no printed id, otherwise the order_num text followed
			// by the id.
			orderNumberTV.Text = string.IsNullOrEmpty(order.PrintedOrderId) ? "" : GetString (Resource.String.order_num) + order.PrintedOrderId;

			RefreshLabels ();
			Intent.Dispose ();
		}

		void Initialize()
		{
			SetContentView (Resource.Layout.editorderneworactive2);

			printButton = FindViewById<Button> (Resource.Id.printButton);
			searchButton = FindViewById<Button> (Resource.Id.searchButton);
			doneButton = FindViewById<Button> (Resource.Id.doneButton);
			totalItemsTV = FindViewById<TextView> (Resource.Id.totalItemsTextView);
			totalQtyTV = FindViewById<TextView> (Resource.Id.totalQtyTextView);
			totalWeightTV = FindViewById<TextView> (Resource.Id.totalWeightTextView);
			totalAmountTV = FindViewById<TextView> (Resource.Id.totalAmountTextView);
			listView = FindViewById<ListView> (Resource.Id.listView);
			customerNameTV = FindViewById<TextView> (Resource.Id.customerName);
			orderNumberTV = FindViewById<TextView> (Resource.Id.orderNumber);
			totalQtyLayout = FindViewById<LinearLayout> (Resource.Id.totalQtyLayout);
			totalWeightLayout = FindViewById<LinearLayout> (Resource.Id.totalWeightLayout);
		

			doneButton.Text = GetString (Resource.String.done);
			doneButton.Click += DoneButton_Click;
			printButton.Click += PrintClicked;
			searchButton.Click += SearchButton_Click;

			// Invisible rather than Gone, so the amount still takes its space in the layout.
			if (Config.HidePriceInTransaction) {
				totalAmountTV.Visibility = ViewStates.Invisible;
			}
		}

		void SearchButton_Click (object sender, EventArgs e)
		{
			RecordGAEvent ("SearchClicked button");
			LayoutInflater layoutInflater = LayoutInflater.From (this);
			View view = layoutInflater.Inflate (Resource.Layout.ChangeQtyDlg, null);
			var alertbuilder = new AlertDialog.Builder (this);
			alertbuilder.SetView (view);

			var fragmentTitle = view.FindViewById<TextView> (Resource.Id.header_title);
			fragmentTitle.Text = GetString (Resource.String.charge);
			var userInput = view.FindViewById<EditText> (Resource.Id.edit1);
			userInput.Text = "";
			userInput.SetLines (1);
			userInput.SetMinLines (1);
			userInput.SetMaxLines (1);

			alertbuilder.SetCancelable (false);

			// Matching is a case-insensitive substring test on product names; empty input matches
			// every line and so shows the full list again.
			alertbuilder.SetPositiveButton (GetString (Resource.String.ok_option), (sender1, e1) => {	

				string upper = userInput.Text.ToUpper ();
				List<OrderDetail> details = order.Details.Where(x => x.Product.Name.ToUpper().Contains(upper)).ToList();

				adapter.Lines = details.ToList();

				adapter.NotifyDataSetChanged ();
			});

			alertbuilder.SetNegativeButton (GetString (Resource.String.cancel), (sender1, e1) => {
				// User pressed cancel button go back
			});

			AlertDialog dialogo = alertbuilder.Create ();
			dialogo.Show ();
			dialogo.Window.SetSoftInputMode (SoftInput.StateVisible | SoftInput.AdjustResize);

		}

		void PrintClicked (object s, EventArgs e)
		{
			RecordGAEvent ("PrintClicked button");
			PrinterHandler ();
		}

		void PrinterHandler()
		{
			PrinterProvider.PrintDocument (this, Printit, 1);
		}
		

		// Builds the print content number times. A number below 1 returns the print_init text
		// without printing; otherwise it returns an empty string on success or print_error at the
		// first copy that fails.
		string Printit(int number)
		{
			if (number < 1)
				return GetString (Resource.String.print_init);

			// Uses the first company in CompanyInfo.Companies as the selected company before
			// printing.
			CompanyInfo.SelectedCompany = CompanyInfo.Companies [0];

			IPrinter printer = PrinterProvider.CurrentPrinter ();

			for (int i = 0; i < number; i++) {
				// Credit lines are left out and the rest are sorted by product name. For products
				// sold and inventoried by weight, Real and Starting both take Weight; otherwise
				// Real is the accepted Qty and Starting is the Ordered amount.
				List<InventoryLine> details = order.Details.Where(x => !x.IsCredit).OrderBy(x => x.Product.Name).Select(x => new InventoryLine()
					{ Product = x.Product, 
						Real = x.Product.SoldByWeight && x.Product.InventoryByWeight ? x.Weight : (float)x.Qty, 
						Starting = x.Product.SoldByWeight && x.Product.InventoryByWeight ? x.Weight : (float)x.Ordered,
						UoM = x.UnitOfMeasure, UniqueId = x.OriginalId ,Weight = x.Weight}).ToList();


				bool res = printer.PrintAcceptLoad(details, order.PrintedOrderId, ReadOnly);

				// With Config.OldPrinter set, waits two seconds after each copy.
				if (Config.OldPrinter > 0)
					Thread.Sleep (2000);

				if (!res)
					return GetString (Resource.String.print_error);
			}

			return string.Empty;
		}

		// Same navigation as GoBackToLoadList: stored activity states are removed back to
		// AcceptLoadOrderList, which is restarted with ClearTop before this activity finishes.
		void DoneButton_Click (object sender, EventArgs e)
		{
			Intent i = new Intent(this, typeof(AcceptLoadOrderList));	
			ActivityState.RemoveStatesUntilGetType(typeof(AcceptLoadOrderList).FullName);
			i.AddFlags (ActivityFlags.ClearTop);
			this.StartActivity (i);
			this.Finish ();
		}

		protected override void OnStart ()
		{
			base.OnStart ();

			var state = ActivityState.GetState (GetType ().FullName);

			// State is created only when none exists for this activity type, so a saved "changed"
			// flag is not overwritten on later starts.
			if (state == null) {
				state = new ActivityState ();

				state.ActivityType = GetType ().FullName;
				state.State ["orderId"] = orderId.ToString ();
				state.State ["changed"] = changed ? "1" : "0";

				ActivityState.AddState (state);
			}
		}

		protected override void OnResume ()
		{
			base.OnResume ();

			LoadNextActivity ();
		}

		public override bool OnKeyDown (Keycode keyCode, KeyEvent e)
		{
			if (keyCode == Keycode.Back) {
				// After edits, Back opens a confirmation dialog and consumes the key. One choice
				// just leaves; the other first sets every detail's Qty back to Ordered and saves
				// the order.
				if (changed) {
					this.DisplayDialog (GetString (Resource.String.alert_exit_without_save_title), GetString (Resource.String.alert_exit_without_save_message),
						false, GetString (Resource.String.no), GetString (Resource.String.yes), 
						(senderAlert, args) => {
							GoBackToLoadList ();
						},
						(senderAlert, args) => {
							foreach (var d in order.Details) {
								d.Qty = d.Ordered;
							}
							order.Save ();
							GoBackToLoadList ();
						});
					return true;
				} else {
					// Without edits this navigates away and then still passes the key to the base
					// handler.
					GoBackToLoadList ();
				}
				
			}

			return base.OnKeyDown (keyCode, e);
		}

		public void GoBackToLoadList()
		{
			Intent i = new Intent (this, typeof(AcceptLoadOrderList));
			ActivityState.RemoveStatesUntilGetType (typeof (AcceptLoadOrderList).FullName);
			i.AddFlags (ActivityFlags.ClearTop);
			this.StartActivity (i);
			this.Finish ();
		}

		// Sums three totals over all details, not only the filtered ones. Lines sold and
		// inventoried by weight add Weight; other lines add Qty times the unit's Conversion, e.g.
		// Qty 3 with Conversion 12 adds 36. totalOrdered adds the raw Qty of every line, so that
		// line adds 3.
		void RefreshLabels()
		{
			float totalQty = 0;
			double totalWeight = 0;
			float totalOrdered = 0;

			foreach (var detail in order.Details) {
				if (detail.Product.SoldByWeight && detail.Product.InventoryByWeight) {
					totalWeight += detail.Weight;
				} else {
					float q = detail.Qty;
					if (detail.UnitOfMeasure != null) {
						q *= (float)detail.UnitOfMeasure.Conversion;
					}
					totalQty += q;
				}

				totalOrdered += detail.Qty;
			}

			totalItemsTV.Text = Math.Round(totalOrdered, Config.Round).ToString();
			totalQtyTV.Text = Math.Round(totalQty, Config.Round).ToString();
			totalWeightTV.Text = Math.Round(totalWeight, Config.Round).ToString();
			totalAmountTV.Text = order.OrderTotalCost().ToString("C");

			// A total of zero hides its layout; nothing here shows it again if the total later
			// becomes non-zero.
			if (totalQty == 0)
				totalQtyLayout.Visibility = ViewStates.Gone;

			if (totalWeight == 0)
				totalWeightLayout.Visibility = ViewStates.Gone;
		}

		// Finds the detail by OrderDetailId in the list the adapter shows, records that index as
		// currentPosition, scrolls to it and redraws so GetView paints the highlight. Nothing
		// happens if the detail is not in that list.
		void SetViewToCurrentDetail(List<OrderDetail> source, OrderDetail detail)
		{
			if (detail == null || source == null || source.Count == 0)
				return;

			int position = -1;
			position = source.FindIndex (x => x.OrderDetailId == detail.OrderDetailId);
			if (position != -1) {
				currentPosition = position;
				listView.Adapter = adapter;
				listView.SetSelection (position);
				adapter.NotifyDataSetChanged ();
			}
		}

		// Same as the overload above but matches on ProductId, so the first line for that product
		// is highlighted.
		void SetViewToCurrentDetail(List<OrderDetail> source, Product product)
		{
			if (product == null || source == null || source.Count == 0)
				return;

			int position = -1;
			position = source.FindIndex (x => x.Product.ProductId == product.ProductId);
			if (position != -1) {
				currentPosition = position;
				listView.Adapter = adapter;
				listView.SetSelection (position);
				adapter.NotifyDataSetChanged ();
			}
		}

		public override void OnDecodeData (object sender, EventArgs e)
		{
			// Scanner callbacks can arrive off the UI thread, so all view and adapter work is
			// posted to it; the scanned text arrives as sender.
			RunOnUiThread(() => {
				
				SetScannerWorking();
				string scannedDataString = sender != null ? (string)sender : string.Empty;

				List<Product> products = this.FindScannedProducts(scannedDataString, null);

				ReleaseScanner();

				if (products.Count == 0) {
					this.DisplayDialog(GetString(Resource.String.info), GetString(Resource.String.no_product_scanned_code));
					return;
				}


				// One product moves to its row in the lines currently shown; several products
				// narrow the list to every line whose product is among them.
				if (products.Count == 1) {
					SetViewToCurrentDetail (adapter.Lines, products[0]);
				} else {
					var details = order.Details.Where (x => products.FirstOrDefault (y => y.ProductId == x.Product.ProductId) != null);
					adapter.Lines = details.ToList ();
					adapter.NotifyDataSetChanged ();
				}


			});
		}

		// Adapter over a replaceable list of OrderDetail; row edits go straight into those objects
		// and are saved through the owning activity.
		class InventoryAdapter : BaseAdapter
		{
			ModifyOrderToAcceptActivity activity;

			public List<OrderDetail> Lines { set; get; }

			public InventoryAdapter (ModifyOrderToAcceptActivity context, List<OrderDetail> details)
			{
				Lines = details;
				activity = context;
			}

			public override int Count {
				get {
					return Lines.Count;
				}
			}

			/// <summary>
			/// Returns null for every position; rows are bound from Lines directly in GetView.
			/// </summary>
			public override Java.Lang.Object GetItem (int position)
			{
				return null;
			}

			public override long GetItemId (int position)
			{
				return position;
			}

			public override View GetView (int position, View convertView, ViewGroup parent)
			{
				bool newView = convertView == null;
				// Recycled row views are reused; newView records whether this row was just
				// inflated.
				View view = convertView ?? activity.LayoutInflater.Inflate (
					Resource.Layout.editorderneworactive2row, parent, false);

				TextView itemNumberTV = view.FindViewById<TextView> (Resource.Id.itemNumberTextView);
				Button qtyTV = view.FindViewById<Button> (Resource.Id.itemInfoTextView);
				TextView lotTV  = view.FindViewById<TextView> (Resource.Id.lotTextView);
				Button priceTV = view.FindViewById<Button> (Resource.Id.priceTextView);
				priceTV.Visibility = ViewStates.Invisible;
				TextView amountTV = view.FindViewById<TextView> (Resource.Id.amountTextView);
				LinearLayout uomLL = view.FindViewById<LinearLayout> (Resource.Id.uomLayout);
				TextView uomTV = view.FindViewById<TextView> (Resource.Id.uomTV);

				LinearLayout weightLL = view.FindViewById<LinearLayout> (Resource.Id.weightLayout);
				TextView weightTV = view.FindViewById<TextView> (Resource.Id.weightTV);

				OrderDetail detail = Lines [position];

				itemNumberTV.Text = detail.Product.Name;

				qtyTV.Enabled = !activity.ReadOnly;
				qtyTV.Text = Math.Round (detail.Qty, Config.Round).ToString ();
				// For products sold and inventoried by weight the button shows Weight instead of
				// Qty.
				if (detail.Product.SoldByWeight && detail.Product.InventoryByWeight) {
					qtyTV.Text = Math.Round (detail.Weight, Config.Round).ToString ();
				}

				if (detail.UnitOfMeasure != null) {
					uomLL.Visibility = ViewStates.Visible;
					uomTV.Text = activity.GetString(Resource.String.uom) + detail.UnitOfMeasure.Name;
				} else {
					uomLL.Visibility = ViewStates.Gone;
				}

				// A separate weight line appears only for products sold by weight but not
				// inventoried by weight.
				if (detail.Product.SoldByWeight && !detail.Product.InventoryByWeight) {
					weightLL.Visibility = ViewStates.Visible;
					weightTV.Text = activity.GetString(Resource.String.weight) + detail.Weight.ToString ();
				} else {
					weightLL.Visibility = ViewStates.Gone;
				}


				if (string.IsNullOrEmpty(detail.Lot)) {
					lotTV.Visibility = ViewStates.Gone;
				} else {
					lotTV.Text = activity.GetString(Resource.String.lot) + detail.Lot;
					lotTV.Visibility = ViewStates.Visible;
				}

				// Red marks a line whose accepted Qty differs from the Ordered amount; matching
				// lines use a fixed color.
				if (detail.Qty != detail.Ordered) {
					amountTV.SetTextColor (Color.Red);
				} else {
					amountTV.SetTextColor (new Color(1, 124, 186));
				}

				amountTV.Text = activity.GetString(Resource.String.ordered) + Math.Round (detail.Ordered, Config.Round).ToString ();
			
				// The tag is reset on every bind, so the click handler always reads the detail now
				// shown in a recycled row.
				qtyTV.Tag = detail;

				// The handler is attached only when the view is first inflated, so reused views do
				// not collect extra handlers.
				if (newView)
					qtyTV.Click += HandleClick;

				if (activity.currentPosition != -1 && activity.currentPosition == position)
					view.SetBackgroundColor (Config.BlueColor);
				else
					view.SetBackgroundColor (Color.White);

				return view;
			}

			/// <summary>
			/// Opens a numeric dialog prefilled with the line's Qty, or Weight for products sold
			/// and inventoried by weight; the quantity dialog's lot, date, recall, notes,
			/// counter-offer and catch-weight parts are hidden.
			/// </summary>
			void HandleClick (object sender, EventArgs e)
			{
				Button qtyTV = sender as Button;
				OrderDetail detail = qtyTV.Tag as OrderDetail;

				AlertDialog.Builder alert = new AlertDialog.Builder (activity);
				alert.SetTitle (activity.GetString(Resource.String.enter_qty));

				LayoutInflater layoutInf = LayoutInflater.From (activity);
				View view = layoutInf.Inflate (Resource.Layout.changeqtydlg, null);

				EditText edit1 = view.FindViewById<EditText> (Resource.Id.edit1);
				edit1.InputType = Android.Text.InputTypes.NumberFlagDecimal | Android.Text.InputTypes.ClassNumber;
				edit1.Text = detail.Qty.ToString ();
				if (detail.Product.SoldByWeight && detail.Product.InventoryByWeight) {
					edit1.Text = detail.Weight.ToString ();
				}

				LinearLayout lotLayout = view.FindViewById<LinearLayout> (Resource.Id.lotLayout);
				LinearLayout dateLayout = view.FindViewById<LinearLayout> (Resource.Id.dateLayout);
				lotLayout.Visibility = ViewStates.Gone;
				dateLayout.Visibility = ViewStates.Gone;

				LinearLayout recallLayout = view.FindViewById<LinearLayout> (Resource.Id.recallLayout);
				Button tv6 = view.FindViewById<Button> (Resource.Id.tv6);
				recallLayout.Visibility = ViewStates.Gone;

				EditText notesEditText = view.FindViewById<EditText> (Resource.Id.notesEditText);
				notesEditText.Visibility = ViewStates.Gone;

				LinearLayout counterOfferLayout = view.FindViewById<LinearLayout> (Resource.Id.counterOfferLayout);
				counterOfferLayout.Visibility = ViewStates.Gone;

				LinearLayout search_bar = view.FindViewById<LinearLayout>(Resource.Id.catchWeightLayout);
				search_bar.Visibility = ViewStates.Gone;


				edit1.SetSelectAllOnFocus (true);
				edit1.RequestFocus ();

				alert.SetView (view);

				alert.SetPositiveButton (activity.GetString(Resource.String.ok_option), (sender1, e1) => {	
					float newQty;
					// Text that does not parse as a float is taken as 0.
					if (!float.TryParse (edit1.Text, out newQty))
						newQty = 0;

					// The changed flag is set only the first time a value actually differs, and
					// only when OnStart has already stored a state to persist it in.
					if (!activity.changed) {
						if (detail.Qty != newQty) {
							var state = ActivityState.GetState (activity.GetType ().FullName);

							if (state != null) {
								activity.changed = true;
								state.State ["changed"] = "1";

								ActivityState.Save ();
							}
						}
					}
					
					if (detail.Product.SoldByWeight && detail.Product.InventoryByWeight) {
						detail.Weight = newQty;
					} else {
						detail.Qty = newQty;
					}

					// Saves right away, then refreshes the totals and re-highlights the edited row
					// in the list currently shown.
					activity.order.Save();
					activity.RefreshLabels ();

					activity.SetViewToCurrentDetail (Lines, detail);
				});

				alert.SetNegativeButton(activity.GetString(Resource.String.cancel), (sender1, e1) =>    {
					// User pressed cancel button go back
				});

				alert.SetCancelable(false);

				AlertDialog dialog = alert.Create();
				dialog.Show();
				dialog.Window.SetSoftInputMode(SoftInput.StateVisible | SoftInput.AdjustResize);
			}
		}

	}


}
