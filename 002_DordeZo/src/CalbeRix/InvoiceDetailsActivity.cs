/*
 * Shows one open invoice: the id comes from the intent extras, the invoice is looked up in
 * Invoice.OpenInvoices, and its header fields and line items (through the nested adapter) are
 * filled in. If the invoice has no cached details, a thread-pool thread fetches a file through
 * NetAccess, and the UI thread parses it with DeserializeInvoiceDetails, deletes it and swaps in a
 * new adapter. OnStart saves an ActivityState entry keyed by this type's full name; Back and
 * CreateDocFromInvoice remove it. The options menu offers email, payment, print, refresh, and
 * turning a quote into an order or presale, which saves a Batch and an Order and opens both
 * screens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Android.Widget;
using DrameTia;
using Message = Android.OS.Message;
using Object = Java.Lang.Object;
using String = System.String;
using static DrameTia.DataAccess;
using System.Threading;
using System.IO;

namespace CalbeRix
{
	[Activity (Label = "@string/invoiceDetails", MainLauncher = false, LaunchMode = LaunchMode.SingleTask)]
	public class InvoiceDetailsActivity : ElmetroActivity
	{
		/// <summary>
		/// Key used for the intent extra and also for the entry stored in ActivityState.State.
		/// </summary>
		public const string invoiceIdIntent = "invoiceId";
		TextView clientName;
		TextView invoiceNumber;
		TextView dates;
		TextView total;
		TextView salesmanName;
		TextView commentsTV;
		ListView invoiceDetails;
		InvoiceDetailsAdapter adapter;
		Invoice invoice;
		IMenuItem menuItem1;
		protected override void OnCreate (Bundle bundle)
		{
			base.OnCreate (bundle);

		}

		protected override void OnStart ()
		{
			base.OnStart ();
			// A state entry is created only when none exists for this type, so a later launch with
			// another id keeps the id stored first; a missing extra stores "0".
			ActivityState state = ActivityState.GetState (GetType ().FullName);
			if (state == null) {
				state = new ActivityState ();
				state.ActivityType = GetType ().FullName;
				int invoiceId = 0;
				if (Intent.Extras != null && Intent.Extras.Get (invoiceIdIntent) != null)
					invoiceId = Convert.ToInt32 (Intent.Extras.Get (invoiceIdIntent).ToString ());
				state.State [invoiceIdIntent] = invoiceId.ToString ();
				ActivityState.AddState (state);
			}
		}

		protected override void OnResume ()
		{
			base.OnResume ();
			// The layout is inflated again on every resume, so each view field points to a new
			// instance after each OnResume.
			SetContentView (Resource.Layout.invoice_details);
			clientName = FindViewById<TextView> (Resource.Id.clientNameTextView);
			invoiceNumber = FindViewById<TextView> (Resource.Id.invoiceNumberTextView);
			dates = FindViewById<TextView> (Resource.Id.datesInvoiceDetailsTV);
			total = FindViewById<TextView> (Resource.Id.totaInvoiceDetailsTV);
			salesmanName = FindViewById<TextView> (Resource.Id.salesManInvoiceDetailsTV);
			invoiceDetails = FindViewById<ListView> (Resource.Id.invoiceDetailsListView);
			commentsTV = FindViewById<TextView> (Resource.Id.commentsInvoiceDetailsTV);



			if (Config.HidePriceInTransaction) {
				total.Visibility = ViewStates.Gone;
			}

			int invoiceId = 0;

			// The id is read from the intent directly, not from the saved ActivityState.
			string ope = Intent.Extras.Get (invoiceIdIntent).ToString ();
			invoiceId = Convert.ToInt32 (ope);


			invoice = Invoice.OpenInvoices.FirstOrDefault (x => x.InvoiceId == invoiceId);
		


			// With no matching open invoice, the screen logs and returns to the main activity, and
			// none of the setup below runs.
			if (invoice == null) {
				var msg = "Not found invoice in InvoiceDetailACtivity";
				Logger.CreateLog (msg);
				GoBackToMainActivity ();
				return;
			}

			// Loads the client's invoices before Details is read below.
			invoice.Client.EnsureInvoicesAreLoaded ();
			List<InvoiceDetail> details = invoice.Details;


				clientName.Text = invoice.Client.ClientName;

				// InvoiceType picks the label prefix: 0 order, 1 consignment, 2 quote, 3 credit
				// memo; any other value keeps the layout's text, and the number is still appended
				// to it.
				if (invoice.InvoiceType == 0) {
					invoiceNumber.Text = GetString (Resource.String.orderNumber);
					total.Text = GetString (Resource.String.orderTotal);
				} else if (invoice.InvoiceType == 1) {
					invoiceNumber.Text = GetString (Resource.String.consignmentNumber);
					total.Text = GetString (Resource.String.consignmentTotal);
				} else if (invoice.InvoiceType == 2) {
					invoiceNumber.Text = GetString (Resource.String.quoteNumber);
					total.Text = GetString (Resource.String.quoteTotal);
				} else if (invoice.InvoiceType == 3) {
					invoiceNumber.Text = GetString (Resource.String.CreditMemoNumber);
					total.Text = GetString (Resource.String.total);
				}
				
				invoiceNumber.Text += invoice.InvoiceNumber;

				// "C" formats with the current culture's currency, e.g. 1234.5 becomes "$1,234.50"
				// under en-US.
				total.Text += invoice.Amount.ToString ("C");
				// Dateslbl is a format string with two slots, filled with the invoice date and the
				// due date in short date form.
				dates.Text = string.Format (GetString (Resource.String.Dateslbl), invoice.Date.ToShortDateString (), invoice.DueDate.ToShortDateString ());
			



			if (invoice.Details.Count > 0) {
				// ToList gives the adapter its own copy, so later changes to invoice.Details are
				// not reflected until a new adapter is built.
				adapter = new InvoiceDetailsAdapter (this, invoice.Details.ToList ());
			} else {

				// det starts as an empty list, so if the fetch or parse fails, the list shows no
				// rows.
				List<InvoiceDetail> det = new List<InvoiceDetail>();

				var progDialog = ProgressDialog.Show (this, "", "Loading", true);
				string fileToProcess = string.Empty;
				// The network call runs on a thread-pool thread; every touch of the dialog or the
				// views goes back through RunOnUiThread.
				ThreadPool.QueueUserWorkItem (stt => {

					try {

						RunOnUiThread (() => {
							progDialog.SetMessage ("Getting Invoice Details...");
						});

						// Returns the path of a downloaded file, which is parsed and then deleted
						// below.
						fileToProcess = NetAccess.GetInvoiceDetails (invoice.InvoiceId, invoice.ClientId);

					} catch (Exception ex) {
						Logger.CreateLog (ex);
					} finally {
						// The finally block runs whether the fetch succeeded or threw, so the
						// dialog is always hidden and an adapter is always set.
						RunOnUiThread (() => {

							progDialog.Hide ();
							try {

								if (!string.IsNullOrEmpty (fileToProcess)) {
									det = DeserializeInvoiceDetails (fileToProcess);
								}

							} catch (Exception ex) {
								Logger.CreateLog ("Exception in GetInvoiceDetails in InvoiceDetailsActivity" + ex.ToString ());
							} finally {

								// The file is deleted whether parsing succeeded or not;
								// File.Exists is false for an empty path, so nothing is deleted
								// when the fetch produced no file.
								if (File.Exists (fileToProcess)) {
									File.Delete (fileToProcess);
								}
							}

							if (det != null) {
								adapter = new InvoiceDetailsAdapter (this, det);
							} else {
								adapter = new InvoiceDetailsAdapter (this, invoice.Details.ToList ());
							}

							invoiceDetails.Adapter = adapter;

						});
					}
				});

			}


			// In the fetch branch, this assigns whatever adapter the field holds at this moment;
			// the background callback replaces it later.
			invoiceDetails.Adapter = adapter;


			// menuItem1 stays null until OnCreateOptionsMenu has run, and after that it holds the
			// last item that method looked up.
			if (menuItem1 != null) {

				// A payment counts if it has no OrderId and one of its invoices has this invoice's
				// id.
				var payment = InvoicePayment.List.Any (x => string.IsNullOrEmpty (x.OrderId) && x.Invoices ().FirstOrDefault (y => y.InvoiceId == invoice.InvoiceId) != null);

				if (payment)
					menuItem1.SetTitle (GetString (Resource.String.view_payment));
				else
					menuItem1.SetTitle (GetString (Resource.String.mnu_payment));

				// This only enables the item; nothing here disables it when the balance is zero or
				// prices are hidden.
				if (invoice.Balance > 0 && !Config.HidePriceInTransaction)
					menuItem1.SetEnabled (true);

			}

			// The salesman row is hidden when the invoice carries no salesman name.
			if (!string.IsNullOrEmpty (invoice.SalesmanName))
				salesmanName.Text = GetString (Resource.String.salesmanLabel) + invoice.SalesmanName;
			else
				salesmanName.Visibility = ViewStates.Gone;

			commentsTV.Text = GetString (Resource.String.Comment) + invoice.Comments;


			LoadNextActivity ();

		}



		/// <summary>
		/// Fetches the details again for the refresh menu item, as OnResume does, but shows a
		/// warning dialog when no file comes back. The outer catch covers only showing the dialog
		/// and queuing the work; errors on the background thread are logged there.
		/// </summary>
		void RefreshDetails() {

			try {


				List<InvoiceDetail> details = new List<InvoiceDetail>();

			var progDialog = ProgressDialog.Show (this, "", GetString(Resource.String.pleasewait), true);
			string fileToProcess = string.Empty;
			ThreadPool.QueueUserWorkItem (stt => {

				try {
						
					RunOnUiThread (() => {
						progDialog.SetMessage (GetString (Resource.String.invoicedetails));
					});

					fileToProcess = NetAccess.GetInvoiceDetails (invoice.InvoiceId, invoice.ClientId);

				} catch (Exception ex) {
					Logger.CreateLog (ex);
				} finally {
					RunOnUiThread (() => {

						progDialog.Hide ();
							try {

								// With no file, details stays an empty list, and the list is
								// cleared after the warning.
								if (!string.IsNullOrEmpty(fileToProcess))
									details = DeserializeInvoiceDetails(fileToProcess);
								else
									this.DisplayDialog (GetString(Resource.String.warning), GetString(Resource.String.nodetails));


							} catch (Exception ex) {
								Logger.CreateLog ("Exception in GetInvoiceDetails in InvoiceDetailsActivity" + ex.ToString ());
							} finally {

								if (File.Exists(fileToProcess))
									File.Delete (fileToProcess);
							}
	
							if (details != null)
								adapter  = new InvoiceDetailsAdapter (this, details);
							else
								adapter = new InvoiceDetailsAdapter (this, invoice.Details.ToList ());

							invoiceDetails.Adapter = adapter;

					});
				}
			});

			} catch (Exception ex) {

				Toast.MakeText (this, GetString(Resource.String.erroraccesingtheserver), ToastLength.Short).Show();
			}
		}

		/// <summary>
		/// Reads the file line by line and builds one InvoiceDetail per line from at least six
		/// separated fields: invoice id, comments, price, product id, quantity and an optional
		/// unit-of-measure id. Price and quantity are rounded to Config.Round decimals, e.g.
		/// 3.14159 with Round 2 gives 3.14. Numbers are parsed with the current culture, and
		/// ClientId comes from the current invoice, so invoice must already be set.
		/// </summary>
		public List<InvoiceDetail> DeserializeInvoiceDetails(string filename) {

			List<InvoiceDetail> result = new List<InvoiceDetail> ();

			string line = null;
			if (!File.Exists (filename))
				return result;

			try {

				using (StreamReader reader = new StreamReader (filename)) {
					List<String> parsed = new List<string>();

					while ((line = reader.ReadLine ()) != null) {
						// Fields are separated by the character with code 20.
						parsed = line.Split (new char[] {(char)20}).ToList();

						InvoiceDetail detail = new InvoiceDetail ();
						detail.InvoiceId = Convert.ToInt32(parsed [0]);
						detail.Comments = parsed [1];
						detail.Price = Math.Round (Convert.ToDouble (parsed [2]), Config.Round);
						detail.ProductId = Convert.ToInt32 (parsed [3]);
						detail.Quantity = Math.Round (Convert.ToDouble (parsed [4]), Config.Round);

						// An empty sixth field leaves UnitOfMeasureId at its default.
						if (!string.IsNullOrEmpty (parsed [5]))
							detail.UnitOfMeasureId = Convert.ToInt32 (parsed [5]);

						detail.ClientId = invoice.ClientId;

						result.Add (detail);
					}
					return result;
				}
			} catch (Exception ex) {
				// A bad number or a short line ends parsing, and the rows read before that line
				// are returned.
				return result;
			}


		}

		/// <summary>
		/// Disposes the Java-backed views and the adapter held in fields and nulls them; OnResume
		/// finds the views again whenever the screen comes back.
		/// </summary>
		protected override void OnDestroy ()
		{
			base.OnDestroy ();

			if (clientName != null)
				clientName.Dispose ();
			clientName = null;

			if (invoiceNumber != null)
				invoiceNumber.Dispose ();
			invoiceNumber = null;

			if (dates != null)
				dates.Dispose ();
			dates = null;

			if (total != null)
				total.Dispose ();
			total = null;

			if (invoiceDetails != null)
				invoiceDetails.Dispose ();
			invoiceDetails = null;

			if (adapter != null)
				adapter.Dispose ();
			adapter = null;

			GC.Collect ();
		}


		/// <summary>
		/// menuItem1 is reused for three menu items in turn. The payment item is shown only when
		/// payments are available and prices are not hidden, and its title switches between viewing
		/// an existing payment and starting a new one.
		/// </summary>
		public override bool OnCreateOptionsMenu (IMenu menu)
		{
			MenuInflater.Inflate (Resource.Menu.invoice_details_menu, menu);
			menuItem1 = menu.FindItem (Resource.Id.invoice_details_menu_payment);

			if (menuItem1 != null && invoice != null) {
				menuItem1.SetVisible (Config.PaymentAvailable && !Config.HidePriceInTransaction);

				var payment = InvoicePayment.List.Any (x => x != null && string.IsNullOrEmpty(x.OrderId) && x.Invoices ().FirstOrDefault (y => y.InvoiceId == invoice.InvoiceId) != null);

				if (payment)
					menuItem1.SetTitle (GetString (Resource.String.view_payment));
				else
					menuItem1.SetTitle (GetString (Resource.String.mnu_payment));

				if (invoice.Balance > 0) {
					menuItem1.SetEnabled (true);
				}

			}

			menuItem1 = menu.FindItem (Resource.Id.invoice_details_menu_presales_quote);
			if (menuItem1 != null) {
				// Both quote actions share one rule: shown only for a quote (type 2) that has
				// details and from which no order has been made yet, judged by FromInvoiceId.
				menuItem1.SetVisible (Config.UseQuote && invoice != null && invoice.InvoiceType == 2 && invoice.Details.Count > 0 && !Order.Orders.Any (x => x.FromInvoiceId == invoice.InvoiceId));
			}

			menuItem1 = menu.FindItem (Resource.Id.invoice_details_menu_order_from_quote);
			if (menuItem1 != null) {
				menuItem1.SetVisible (Config.UseQuote && invoice != null && invoice.InvoiceType == 2 && invoice.Details.Count > 0 && !Order.Orders.Any (x => x.FromInvoiceId == invoice.InvoiceId));
			}

			var refreshMItem = menu.FindItem (Resource.Id.invoice_details_menu_refresh);
			if (refreshMItem != null) {
				// Refresh is offered only when the invoice has no cached details.
				refreshMItem.SetVisible (invoice != null && invoice.Details.Count <= 0);
			}
				

			return true;
		}

		public override bool OnOptionsItemSelected (IMenuItem item)
		{
			// Home is routed to the Back handling, so the saved ActivityState is removed as well.
			if (item.ItemId == Android.Resource.Id.Home)
				return OnKeyDown (Keycode.Back, null);
			else if (item.ItemId == Resource.Id.invoice_details_menu_send_by_email) {
				RecordGAEvent ("menu option Send by email");
	
				if (invoice.Signature == null)
					DataAccess.GetExternalInvoiceSignature (invoice);

				PdfHelper.SendInvoiceByEmail (invoice, this);
				return true;
			} else if (item.ItemId == Resource.Id.invoice_details_menu_payment) {
				InvoicePayment payment = null;
				payment = InvoicePayment.List.FirstOrDefault(x => string.IsNullOrEmpty(x.OrderId) && x.Invoices().FirstOrDefault(y => y.InvoiceId == invoice.InvoiceId) != null);

				Intent i = new Intent (this, typeof(PaymentSetValuesActivity));

				// An existing unlinked payment for this invoice is reopened by id; without one,
				// the payment screen gets only the invoice id.
				if (payment != null) {
					i.PutExtra ("paymentId", payment.Id.ToString());
				}

				i.PutExtra ("invoicesId", invoice.InvoiceId.ToString ());
				i.PutExtra ("goBackToMainActivity", 0);
				StartActivity (i);
				return true;
			} else if (item.ItemId == Resource.Id.invoice_details_menu_print) {
				PrinterProvider.PrintDocument (this, Print, 1);
				return true;
			} else if (item.ItemId == Resource.Id.invoice_details_menu_presales_quote) {
				CreateDocFromInvoice (asPresale: true);
				return true;
			} else if (item.ItemId == Resource.Id.invoice_details_menu_order_from_quote) {
				CreateDocFromInvoice (asPresale: false);
				return true;
			} else if (item.ItemId == Resource.Id.invoice_details_menu_refresh) {
				RefreshDetails ();
			}
				
			return base.OnOptionsItemSelected (item);
		}

		/// <summary>
		/// Prints qty copies and keeps going after a failure. An error text is returned if any copy
		/// fails and an empty string if all succeed; e.g. qty 2 with the second copy failing still
		/// attempts both and returns the error text.
		/// </summary>
		string Print(int qty)
		{

			if (invoice.Signature == null)
				DataAccess.GetExternalInvoiceSignature (invoice);

			// Always prints under the first company, so Companies must hold at least one entry.
			CompanyInfo.SelectedCompany = CompanyInfo.Companies [0];
			IPrinter printer = PrinterProvider.CurrentPrinter ();
			bool success = true;
			for (int i = 0; i < qty; i++) {
				if (!printer.PrintOpenInvoice (invoice)) {
					success = false;
				}
			}

			if (!success)
				return GetString (Resource.String.errorprinting);

			return string.Empty;
		}

		public override bool OnKeyDown (Android.Views.Keycode keyCode, KeyEvent e)
		{
			// Removing the state on Back means the next open stores the id from its own intent.
			if (keyCode == Keycode.Back) {
				ActivityState state = ActivityState.GetState (GetType ().FullName);
				if (state != null)
					ActivityState.RemoveState (state);
			}
			return base.OnKeyDown (keyCode, e);
		}

		/// <summary>
		/// Builds an order from the quote's lines. The batch is saved first so that its Id exists
		/// for order.BatchId; everything else waits for the company-selection callback. Each
		/// quantity is converted by its unit of measure, e.g. 2 at a conversion of 12 gives 24.
		/// When inventory is tracked and cannot go below zero, it is capped at current stock (stock
		/// 10 gives 10; negative stock gives 0).
		/// </summary>
		void CreateDocFromInvoice(bool asPresale) {
			
			var batch = new Batch (invoice.Client );
			batch.Client = invoice.Client;
			batch.ClockedIn = DateTime.Now;
			batch.Save ();

			Order order = new Order (batch.Client, true) {
				OrderType = OrderType.Order,
				FromInvoiceId = invoice.InvoiceId
			};

			this.SelectCompanyDialog (order.SalesmanId, order.Client.ClientId, () => {

				Intent intent = new Intent(this, typeof(BatchActivity));
				intent.PutExtra("BatchId", batch.Id);

				Intent intent2 = new Intent (this, DataAccess.ActivityProvider.CreateActivity ("OrderDetailsActivity").GetType());
				intent2.PutExtra ("orderId", order.OrderId);

				if (asPresale) {
					intent2.PutExtra ("asPresale", "1");
				}

				order.BatchId = batch.Id;
				order.AsPresale = asPresale;

				if (CompanyInfo.Companies.Count > 1) {
					order.CompanyName = CompanyInfo.SelectedCompany.CompanyName;
					order.CompanyId = CompanyInfo.SelectedCompany.CompanyId;
				} else {
					order.CompanyName = string.Empty;
				}

				foreach (InvoiceDetail item in invoice.Details) {

					float qty = (float)item.Quantity;
					var uom = UnitOfMeasure.List.FirstOrDefault(x => x.Id == item.UnitOfMeasureId);
					if (uom != null)
						qty = qty * uom.Conversion;

					if (Config.TrackInventory && !Config.CanGoBelow0 && qty > item.Product.CurrentInventory) {
						qty = item.Product.CurrentInventory > 0 ? item.Product.CurrentInventory : 0;
					} 

					OrderDetail detail = new OrderDetail (item.Product, qty, order);
					detail.Price = item.Price;

					detail.ExpectedPrice = Product.GetPriceForProduct (item.Product, invoice.Client, false, true);
					detail.UnitOfMeasure = uom;
					detail.Comments = item.Comments;
					// Inventory is adjusted for each line before the line is added to the order.
					order.UpdateInventory (detail, -1);

					order.AddDetail (detail);
				}

				order.Save ();

				DeleteState();

				// Opens the batch screen with the order screen on top of it, then closes this
				// screen.
				StartActivities(new Intent[] {intent, intent2});
				Finish ();

			}, order.CompanyId == 0 ? null : order.CompanyId.ToString(), null);
		}

		void DeleteState() {
			ActivityState state = ActivityState.GetState (GetType ().FullName);
			if (state != null)
				ActivityState.RemoveState (state);
		}

		/// <summary>
		/// GetItem returns null, so rows are read from Source by position; GetItemId returns the
		/// invoice id, which is the same for every row of one invoice.
		/// </summary>
		class InvoiceDetailsAdapter : BaseAdapter
		{
			Activity activity;
			IList<InvoiceDetail> Source { get; set; }

			public InvoiceDetailsAdapter (Activity context, IList<InvoiceDetail> details):base()
			{
				activity = context;
				Source = details;
			}

			public override int Count {
				get{ return this.Source.Count; }
			}

			public override Object GetItem (int position)
			{
				return null;
			}

			public override long GetItemId (int position)
			{
				return Source [position].InvoiceId;
			}

			public override View GetView (int position, View convertView, ViewGroup parent)
			{
				View view = convertView ?? activity.LayoutInflater.Inflate (Resource.Layout.invoice_details_row, parent, false);

				// The using blocks dispose the C# wrappers once the texts are set; the views
				// themselves stay in the recycled row.
				using (TextView productName = view.FindViewById<TextView> (Resource.Id.productNameInvoiceDetailsTextView))
				using (TextView quantity = view.FindViewById<TextView> (Resource.Id.quantityInvoiceDetailsRowTextView))
				using (TextView price = view.FindViewById<TextView> (Resource.Id.priceInvoiceDetailsRowTextView))
				using (TextView uomTV = view.FindViewById<TextView> (Resource.Id.uomInvoiceDetailsRowTextView))
				using (TextView totalTV = view.FindViewById<TextView> (Resource.Id.totalInvoiceDetailsRowTextView)) {

					if (Config.HidePriceInTransaction) {
						price.Visibility = ViewStates.Gone;
						totalTV.Visibility = ViewStates.Gone;
					}

					InvoiceDetail selectedInvoiceDetail = Source [position];
					if (selectedInvoiceDetail.Product != null)
						productName.Text = selectedInvoiceDetail.Product.Name;
					else
						productName.Text = activity.GetString(Resource.String.undefined);
					
					quantity.Text = activity.GetString (Resource.String.quantity) + selectedInvoiceDetail.Quantity.ToString ();

					price.Text = activity.GetString (Resource.String.price) + selectedInvoiceDetail.Price.ToString ("C");

					// The row total is quantity times price, e.g. 3 × 2.50 shows as 7.50 in
					// currency format.
					totalTV.Text = activity.GetString (Resource.String.totalcolondetail) + (selectedInvoiceDetail.Quantity * selectedInvoiceDetail.Price).ToString ("C");

					// A unit label is shown only for a positive id found in UnitOfMeasure.List;
					// otherwise the field is blanked, so a recycled row doesn't keep an old label.
					if (selectedInvoiceDetail.UnitOfMeasureId > 0) {
						var uomObj = UnitOfMeasure.List.FirstOrDefault (x => x.Id == selectedInvoiceDetail.UnitOfMeasureId);
						if (uomObj == null)
							uomTV.Text = string.Empty;
						else
							uomTV.Text = activity.GetString(Resource.String.uomlbl) + uomObj.Name;
					} else {
						uomTV.Text = string.Empty;
					}
					return view;
				}
			}
		}
	}
}
