/*
 * Lists one client's purchases of one product, newest first, with the client and product ids taken
 * from intent extras. If either id resolves to nothing, it logs the error and returns to the main
 * activity. Only invoice lines that belong to an invoice in OpenInvoices are kept, and each is
 * flagged as a credit when that invoice's type is 1. Tapping a row hands the product id and price
 * back to the caller as an Ok result and finishes. The details button opens ProductDetailsActivity
 * instead.
 */
using System;
using System.Collections.Generic;
using Android.Widget;
using Android.OS;
using Android.App;
using Android.Views;
using Android.Graphics;
using System.Linq;
using DrameTia;
using Android.Content;

namespace CalbeRix
{
	[Activity (Label = "Sales History", MainLauncher = false, LaunchMode = Android.Content.PM.LaunchMode.SingleTop)]
	public class SimpleSalesHistoryActivity : ElmetroActivity
	{
		/// <summary>
		/// These are the extra keys that callers must use for the product and client ids. A missing
		/// extra leaves the id at 0.
		/// </summary>
		public const string productIdIntent = "productIdIntent";
		public const string clientIdIntent = "clientIdIntent";
		TextView productName;
		TextView clientName;
		ListView historyList;
		Button prodDetailsButton;
		Button doneButton;

		int prodId;
		int clientId;

		Client client;	
		DrameTia.Product product;

		/// <summary>
		/// Pairs an invoice line with its credit flag. It derives from Java.Lang.Object so it can
		/// be stored in View.Tag and read back in View_Click.
		/// </summary>
		class T : Java.Lang.Object
		{
			public InvoiceDetail Detail { get; set; }
			public bool IsCredit { get; set; }
		}

		List<T> history = new List<T>();

		protected override void OnCreate (Bundle savedInstanceState)
		{
			base.OnCreate (savedInstanceState);

			InitializeActivity ();

			prodId = 0;
			// The extra is converted through its string form, so both an int and a numeric string
			// such as "42" work. A non-numeric string makes Convert.ToInt32 throw FormatException.
			if (Intent.Extras != null && Intent.Extras.Get (productIdIntent) != null)
				prodId = Convert.ToInt32 (Intent.Extras.Get (productIdIntent).ToString ());

			clientId = 0;
			if (Intent.Extras != null && Intent.Extras.Get (clientIdIntent) != null)
				clientId = Convert.ToInt32 (Intent.Extras.Get (clientIdIntent).ToString ());

			client = DrameTia.Client.Find (clientId);

			// Returning here stops the rest of OnCreate from dereferencing a null client or
			// product.
			if (client == null) {
				string error = "Client not found";
				Logger.CreateLog (error);
				GoBackToMainActivity ();
				return;
			}

			product = Product.Products.FirstOrDefault (x => x.ProductId == prodId);

			if (product == null) {
				string error = "Product not found";
				Logger.CreateLog (error);
				GoBackToMainActivity ();
				return;
			}

			productName.Text = product.Name;
			clientName.Text = client.ClientName;


			history = new List<T> ();

			// Every detail is scanned. A detail is kept only when both ids match and its invoice
			// is found among the open invoices.
			for (int i = 0; i < InvoiceDetail.Details.Count; i++) {

				InvoiceDetail det = InvoiceDetail.Details [i];

				if (det.ClientId == client.ClientId && det.ProductId == prodId) {

					Invoice inv = Invoice.OpenInvoices.FirstOrDefault (x => x.InvoiceId == det.InvoiceId);

					if (inv != null) {

						history.Add ( new T() { Detail = det, IsCredit = inv.InvoiceType == 1});
					}						
				}
			}

			// OrderByDescending is stable, so details with equal dates keep the order of the scan.
			history = history.OrderByDescending (x => x.Detail.Date).ToList ();

			historyList.Adapter = new ListAdapter (this, history);
		}
			
		void InitializeActivity ()
		{
			SetContentView (Resource.Layout.simple_sales_history);

			productName = FindViewById<TextView> (Resource.Id.productnameTextView);
			clientName = FindViewById<TextView> (Resource.Id.clientnameTextView);
			prodDetailsButton = FindViewById<Button> (Resource.Id.prodDetailsButton);
			doneButton = FindViewById<Button> (Resource.Id.doneButton);			
			historyList = FindViewById<ListView> (Resource.Id.historyList);

			prodDetailsButton.Click += ProdDetailsButton_Click;
			// The Done button is hidden. Rows return to the caller through GoToCatalog instead.
			doneButton.Visibility = ViewStates.Gone;
		}

		void ProdDetailsButton_Click (object sender, EventArgs e)
		{
			using (var next = new Intent(this, typeof(ProductDetailsActivity)))
			{
				// These keys are "clientId" and "productId", not the constants this activity
				// itself reads.
				next.PutExtra("clientId", clientId);
				next.PutExtra("productId", prodId);
				StartActivity(next);
			}
		}

		/// <summary>
		/// The caller receives productId and price in OnActivityResult with Result.Ok, and this
		/// activity then closes.
		/// </summary>
		void GoToCatalog(T line)
		{
			Intent returnIntent = new Intent (this, typeof(ProductCatalogActivity));
			returnIntent.PutExtra ("productId", line.Detail.ProductId);
			returnIntent.PutExtra ("price", line.Detail.Price);
			SetResult (Result.Ok, returnIntent);
			Finish ();
		}

		class ListAdapter : BaseAdapter 
		{
			protected SimpleSalesHistoryActivity activity;

			public List<T> Lines { get; set; }

			public ListAdapter (SimpleSalesHistoryActivity context, List<T> list)
				: base()
			{
				this.Lines = list;
				this.activity = context;
			}

			public override int Count
			{
				get { return Lines.Count; }
			}

			/// <summary>
			/// Returns null because rows are read directly from Lines.
			/// </summary>
			public override Java.Lang.Object GetItem (int position)
			{
				return null;
			}

			public override long GetItemId (int position)
			{
				return position;
			}

			public override int ViewTypeCount
			{
				get { return 1; }
			}

			public override int GetItemViewType (int position)
			{
				return 0;
			}

			public override View GetView (int position, View convertView, ViewGroup parent)
			{

				Color fromColor = new Color (255, 140, 0);

				// This is recorded before the view is reused, so the click handler is attached
				// only once per row view. A recycled view keeps its handler and finds its current
				// line through Tag.
				bool newView = convertView == null;

				View view = convertView;
				if (view == null) 
				{ // otherwise create a new one
					int resource = Resource.Layout.OrderDetailRow;

					view = convertView ?? activity.LayoutInflater.Inflate
						(resource, parent, false);

				}

				TextView date = view.FindViewById<TextView> (Resource.Id.historyrow_date);
				TextView qty = view.FindViewById<TextView> (Resource.Id.historyrow_qty);
				TextView price = view.FindViewById<TextView> (Resource.Id.historyrow_price);

				// The price text is still filled in below. It is only hidden.
				if (Config.HidePriceInTransaction) {
					price.Visibility = ViewStates.Gone;
				}

				T line = this.Lines [position]; 

				// For example, "Monday, " followed by the short date in the current culture.
				date.Text = line.Detail.Date.DayOfWeek.ToString () + ", " + line.Detail.Date.ToShortDateString ();
				qty.Text = line.Detail.Quantity.ToString ();
				// "C" formats as currency in the current culture, for example 12.5 becomes
				// "$12.50" under en-US.
				price.Text = line.Detail.Price.ToString ("C");

				// The tag is reset on every bind, so a recycled row's click always refers to the
				// line it shows now.
				view.Tag = line;

				if (newView) {
					view.Click += View_Click;
				}

				return view;
			}

			void View_Click (object sender, EventArgs e)
			{
				View send = sender as View;
				T line = send.Tag as T;

				activity.GoToCatalog(line);
			}
		}
	}	
}
