/*
 * Shows one client's sales history for one product, filtered by weekday, together with the
 * projected average for the next service date. OnCreate reads the product and client ids from the
 * intent extras and resolves them. It then fills the weekday spinner and selects the weekday of
 * the next service date, or of today; the spinner's selection handler then fills the history list.
 * Picking a new date recalculates the projection on a thread-pool thread, then reselects the
 * weekday and refreshes the average on the UI thread. Done opens an order screen with ClearTop and
 * reports whether the date changed.
 */
using System;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using DrameTia;
using static DrameTia.DataAccess;
using static Android.Widget.AdapterView;
using System.Collections.Generic;
using System.Threading;

namespace CalbeRix
{
	[Activity(MainLauncher = false, LaunchMode = LaunchMode.SingleTask, Label = "Sales History")]
	[IntentFilter(new[] { "elmetro.salesHistory" }, Categories = new[] { "android.intent.category.DEFAULT" })]
	public class ProjectionSalesHistoryActivity : ElmetroActivity
	{
		// Extra keys read in OnCreate. Values are parsed from their string form, so both numeric
		// extras and numeric strings are accepted.
		public const string productIdIntent = "productIdIntent";
		public const string clientIdIntent = "clientIdIntent";
		public const string orderIdIntent = "orderIdIntent";

		Button prodDetailsButton;
		Button doneButton;
		TextView productName;
		TextView clientName;
		Button nextDeliveryDate;
		TextView avgSoldByCustomer;
		Spinner dayOfWeek;
		ListView historyList;

		int prodId;
		int clientId;
		Client client;
		Product product;
		// Set once a date is picked, and forwarded as "changedInHistoryIntent" when leaving
		// through Done.
		bool changed;
		ClientSalesProjection clientProjection;
		// The full history for the product, loaded once in OnCreate; the spinner handler filters
		// it per weekday.
		List<OrderHistory> history;

		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);

			// Must run first, because it binds the view fields used below.
			InitializeActivity();

			// A missing extra leaves the id at 0, which is then looked up like any other id; a
			// failed lookup logs a message and returns to the main activity.
			prodId = 0;
			if (Intent.Extras != null)
			{
				if (Intent.Extras.Get(productIdIntent) != null)
				{
					prodId = Convert.ToInt32(Intent.Extras.Get(productIdIntent).ToString());
				}
			}

			clientId = 0;
			if (Intent.Extras != null)
			{
				if (Intent.Extras.Get(clientIdIntent) != null)
				{
					clientId = Convert.ToInt32(Intent.Extras.Get(clientIdIntent).ToString());
				}
			}

			client = Client.Find(clientId);

			if (client == null)
			{
				var message = "Client not found";
				DrameTia.Logger.CreateLog(message);
				GoBackToMainActivity();
				return;
			}

			product = DrameTia.Product.Products.FirstOrDefault(x => x.ProductId == prodId);

			if (product == null)
			{
				var message = "Product not found";
				DrameTia.Logger.CreateLog(message);
				GoBackToMainActivity();
				return;
			}


			productName.Text = "Product: " + product.Name;
			clientName.Text = "Customer: " + client.ClientName;

			// The order matches the DayOfWeek enum values (Sunday = 0 … Saturday = 6). The spinner
			// position is cast straight to DayOfWeek in DayOfWeek_ItemSelected, so reordering this
			// array would break the filter.
			string[] days = new string[]
			{
				"Sunday",
				"Monday",
				"Tuesday",
				"Wednesday",
				"Thursday",
				"Friday",
				"Saturday"
			};
			var adapterPaymentType = new ArrayAdapter<string>(this, Android.Resource.Layout.SimpleSpinnerItem, days);
			adapterPaymentType.SetDropDownViewResource(global::Android.Resource.Layout.SimpleSpinnerDropDownItem);
			dayOfWeek.Adapter = adapterPaymentType;
			dayOfWeek.ItemSelected += DayOfWeek_ItemSelected;

			// RefreshUI, the history load and the date picker all read this projection.
			clientProjection = ClientSalesProjection.List.FirstOrDefault(x => x.Client.ClientId == client.ClientId);
			RefreshUI();

			history = clientProjection.GetSalesHistoryForProduct(product);
			// MinValue means no service date is set, so today's weekday is used instead; for
			// example, on a Wednesday position 3 is selected.
			var when = clientProjection.NextServiceDate;
			if (when == DateTime.MinValue)
				when = DateTime.Today;
			switch (when.DayOfWeek)
			{
				case DayOfWeek.Sunday:
					dayOfWeek.SetSelection(0);
					break;
				case DayOfWeek.Monday:
					dayOfWeek.SetSelection(1);
					break;
				case DayOfWeek.Tuesday:
					dayOfWeek.SetSelection(2);
					break;
				case DayOfWeek.Wednesday:
					dayOfWeek.SetSelection(3);
					break;
				case DayOfWeek.Thursday:
					dayOfWeek.SetSelection(4);
					break;
				case DayOfWeek.Friday:
					dayOfWeek.SetSelection(5);
					break;
				case DayOfWeek.Saturday:
					dayOfWeek.SetSelection(6);
					break;
			}
		}

		private void DayOfWeek_ItemSelected(object sender, ItemSelectedEventArgs e)
		{
			// For example, position 2 gives Tuesday, so only entries whose When falls on a Tuesday
			// are listed. A new adapter replaces the old one on every selection.
			var day = (DayOfWeek)dayOfWeek.SelectedItemPosition;
			historyList.Adapter = new ListAdapter(this, history.Where(x => x.When.DayOfWeek == day).ToList());
		}

		private void InitializeActivity()
		{
			SetContentView(Resource.Layout.ProjectionSalesHistory);

			doneButton = FindViewById<Button>(Resource.Id.doneButton);
			prodDetailsButton = FindViewById<Button>(Resource.Id.prodDetailsButton);
			productName = FindViewById<TextView>(Resource.Id.productName);
			clientName = FindViewById<TextView>(Resource.Id.clientName);
			nextDeliveryDate = FindViewById<Button>(Resource.Id.nextDeliveryDate);
			avgSoldByCustomer = FindViewById<TextView>(Resource.Id.avgSoldByCustomer);
			dayOfWeek = FindViewById<Spinner>(Resource.Id.dayOfWeek);
			historyList = FindViewById<ListView>(Resource.Id.historyList);

			doneButton.Click += DoneButton_Click;
			prodDetailsButton.Click += ProdDetailsButton_Click;
			nextDeliveryDate.Click += NextDeliveryDate_Click;
		}

		private void NextDeliveryDate_Click(object sender, EventArgs e)
		{
			// The picker opens at the current next-service date, and DateSet passes the chosen
			// DateTime as its sender.
			var currentDate = clientProjection.NextServiceDate;
			var fragment = new DatePickerDialogFragment(this, currentDate);
			fragment.DateSet += (object sender1, EventArgs e1) =>
			{
				var date = (DateTime)sender1;
				SetNextServiceDate(date);
				changed = true;
			};

			fragment.Show(FragmentManager, null);
		}

		void SetNextServiceDate(DateTime date)
		{
			// The dialog blocks input while the projection is recalculated off the UI thread.
			var progress = Android.App.ProgressDialog.Show(this, GetString(Resource.String.pleasewaitsmall), "Calculating sales projection", true);
			ThreadPool.QueueUserWorkItem(stt =>
			{
				try
				{
					clientProjection.SetNextServiceDate(date);
				}
				catch (Exception ex)
				{
					// On failure the dialog is hidden and a message is shown. The finally block
					// still runs afterwards, so the spinner and average are refreshed either way.
					TrackError(ex);
					RunOnUiThread(() =>
					{
						progress.Hide();
						this.DisplayDialog(GetString(Resource.String.attention), "Error calculating the sales projection for the next service date");
					});
				}
				finally
				{
					RunOnUiThread(() =>
					{
						progress.Hide();
						// Selecting the picked date's weekday lets the spinner handler refilter
						// the history list to that day.
						switch (date.DayOfWeek)
						{
							case DayOfWeek.Sunday:
								dayOfWeek.SetSelection(0);
								break;
							case DayOfWeek.Monday:
								dayOfWeek.SetSelection(1);
								break;
							case DayOfWeek.Tuesday:
								dayOfWeek.SetSelection(2);
								break;
							case DayOfWeek.Wednesday:
								dayOfWeek.SetSelection(3);
								break;
							case DayOfWeek.Thursday:
								dayOfWeek.SetSelection(4);
								break;
							case DayOfWeek.Friday:
								dayOfWeek.SetSelection(5);
								break;
							case DayOfWeek.Saturday:
								dayOfWeek.SetSelection(6);
								break;
						}
						RefreshUI();
					});
				}
			});
		}

		void RefreshUI()
		{
			// Left blank when no service date is set.
			nextDeliveryDate.Text = clientProjection.NextServiceDate != DateTime.MinValue ? clientProjection.NextServiceDate.ToShortDateString() : "";

			// The projection is divided by the default unit's Conversion for display. For example,
			// 24 with a default unit of Conversion 12 shows as 2, followed by the default unit's
			// name. The undivided value is then appended in brackets with the base unit's name,
			// but only when both units exist and differ. Without a default unit, the raw value is
			// shown with no unit name.
			var val = clientProjection.GetProjectionForProduct(product);
			var val1 = val;
			var um = product.UnitOfMeasures.FirstOrDefault(x => x.IsDefault);
			var um1 = product.UnitOfMeasures.FirstOrDefault(x => x.IsBase);
			if (um != null)
			{
				val1 = val1 / um.Conversion;
			}
			string displayString = string.Format("{0} {1}", val1, um != null ? um.Name : "");
			if (um != null && um1 != null && um.Id != um1.Id)
			{
				displayString += string.Format(" ({0} {1})", val, um1 != null ? um1.Name : "");
			}
			avgSoldByCustomer.Text = "Avg Sold By Customer: " + displayString;
		}

		void ProdDetailsButton_Click(object sender, EventArgs e)
		{
			using (Intent intent = new Intent(this, typeof(ProductDetailsActivity)))
			{
				// The ids are passed under the plain keys "clientId" and "productId", not the
				// constants declared above.
				intent.PutExtra("clientId", client.ClientId);
				intent.PutExtra("productId", prodId);

				this.StartActivity(intent);
			}
		}

		void DoneButton_Click(object sender, EventArgs e)
		{
			GotoTemplete();
		}

		void GotoTemplete()
		{
			// An order-details activity is created only to read its runtime type. Clients without
			// AllowOneDoc go to SuperOrderTemplateActivity instead.
			Type type = ActivityProvider.CreateActivity("OrderDetailsActivity", client).GetType();
			if (!client.AllowOneDoc)
				type = typeof(SuperOrderTemplateActivity);
			
			Intent intent = new Intent(this, type);
			// Saved states are dropped down to the target type, and ClearTop brings an existing
			// instance of it forward instead of stacking a new one.
			ActivityState.RemoveStatesUntilGetType(type.FullName);
			intent.AddFlags(ActivityFlags.ClearTop);
			if (changed)
			{
				intent.PutExtra("changedInHistoryIntent", "1");
			}

			StartActivity(intent);
		}

		// Renders one row per history entry, with its date, prior, delivered, counted, sold, dump
		// and return quantities, and the quantity remaining.
		class ListAdapter : BaseAdapter
		{
			protected ProjectionSalesHistoryActivity activity;

			public List<OrderHistory> Lines { get; set; }

			public ListAdapter(ProjectionSalesHistoryActivity context, List<OrderHistory> productWithInventoryList)
			{
				// Copies the list, so later changes to the caller's list do not affect the rows.
				Lines = productWithInventoryList.ToList<OrderHistory>();
				this.activity = context;
			}

			public override int Count
			{
				get
				{
					return Lines.Count;
				}
			}

			public override Java.Lang.Object GetItem(int position)
			{
				return null;
			}

			public override long GetItemId(int position)
			{
				return position;
			}

			public override int ViewTypeCount
			{
				get { return 1; }
			}

			public override int GetItemViewType(int position)
			{
				return 0;
			}

			public override View GetView(int position, View convertView, ViewGroup parent)
			{
				int resource = Resource.Layout.ProjectionSalesHistoryCell;
				// With a single view type, any recycled view has the cell layout and can be reused
				// as is.
				View view = convertView ?? activity.LayoutInflater.Inflate(resource, parent, false);

				var line = Lines[position];

				var text = view.FindViewById<TextView>(Resource.Id.dateLabel);
				var text1 = view.FindViewById<TextView>(Resource.Id.remainingDescriptionLabel);
				var text2 = view.FindViewById<TextView>(Resource.Id.priorLabel);
				var text3 = view.FindViewById<TextView>(Resource.Id.deliveredLabel);
				var text4 = view.FindViewById<TextView>(Resource.Id.countedLabel);
				var text5 = view.FindViewById<TextView>(Resource.Id.soldLabel);
				var text6 = view.FindViewById<TextView>(Resource.Id.dumpsLabel);
				var text7 = view.FindViewById<TextView>(Resource.Id.returnedLabel);

				// For example, Old 10, Dumps 1, Returns 2 and Count 4 give 3 remaining. Any
				// negative result is shown as 0 below.
				var remaining = line.Old_Qty - line.Dumps_Qty - line.Returns_Qty - line.Count_Qty;

				text.Text = line.When.DayOfWeek.ToString() + ", " + line.When.ToShortDateString();
				text2.Text = line.Old_Qty.ToString();
				text3.Text = line.New_Qty.ToString();
				text4.Text = line.Count_Qty.ToString();
				text5.Text = line.Invoice_Qty.ToString();
				text6.Text = line.Dumps_Qty.ToString();
				text7.Text = line.Returns_Qty.ToString();
				text1.Text = remaining > 0 ? remaining.ToString() : "0";

				return view;
			}
		}
	}
}
