/*
 * Shows order batches grouped by client in a list, with a spinner that filters by transaction type
 * and a label that gives the count and money total. The fragment builds a new OrdersAdapter from
 * Batch.List on creation and on each filter change. On resume, RefreshUI re-queries Batch.List
 * into the current adapter, using the same filter plus a clocked-in check. The send button asks
 * for confirmation and then calls SendIt, which succeeds at most once per fragment instance
 * because of the sent flag. Tapping a batch row opens an order, consignment or batch screen,
 * chosen from the first order found for that batch.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using DrameTia;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using System.Globalization;
using Android.Content.Res;
using System.Text;

namespace CalbeRix
{
	public class OrdersFragment : MyTransactionsFragment
	{
		/// <summary>
		/// Spinner adapter over a fixed list of labels. Only GetView is overridden, so the styling
		/// applies to the closed spinner while the drop-down rows keep ArrayAdapter's default look.
		/// </summary>
		public class SpinnerArrayAdapter : ArrayAdapter<string>
		{
			int rowLayout;
			Context context;

			public SpinnerArrayAdapter(Context context, int layout, List<string> values) : base(context, layout, values.ToArray())
			{
				rowLayout = layout;
				this.context = context;
			}

			/// <summary>
			/// Reuses ArrayAdapter's row, which holds a TextView with the Text1 id, and recolors it
			/// on every call, so recycled rows are restyled too.
			/// </summary>
			public override View GetView (int position, View convertView, ViewGroup parent)
			{
				View row = base.GetView (position, convertView, parent);

				TextView tv1 = row.FindViewById<TextView>(Android.Resource.Id.Text1);
				tv1.SetTextColor(Android.Graphics.Color.White);
				tv1.SetTypeface(null, Android.Graphics.TypefaceStyle.Bold);

				return row;
			}
		}


		Button sendOrdersButton;
		Button emailOrdersButton;
		Spinner filterButton;
		OrdersAdapter adapter;

		TextView totalLabel;

		ListView list;

		/// <summary>
		/// Spinner labels whose indexes are cast straight to TransactionType. Their order must
		/// follow the enum's numeric values, for example index 0 ("All") becomes the value numbered
		/// 0.
		/// </summary>
		List<string> familyItems = new List<string>() { "All", "Sales Invoices", "Credit Invoice", "Return Invoice", "Sales Order", "Credit Order", "Return Order","Quote" };

		object o = new object();

		/// <summary>
		/// Set only after SendTheOrders returns without throwing. From then on SendIt logs and
		/// returns, with no dialog.
		/// </summary>
		bool sent;

		public override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate (savedInstanceState);
		}

		public override void OnDestroy ()
		{
			base.OnDestroy ();

			// Any member left null because OnCreateView never ran makes this block throw; the
			// exception is logged instead of escaping OnDestroy.
			try
			{
				sendOrdersButton.Click -= SendOrders;
				emailOrdersButton.Click -= emailOrdersButton_Click;

				sendOrdersButton.Dispose();
				totalLabel.Dispose();
				list.Dispose();
				adapter.Dispose();
				// A null adapter makes RefreshUI return early after destruction.
				adapter = null;

				GC.Collect();
			}
			catch (Exception ex)
			{
				Logger.CreateLog(ex);
			}
		}

		public override View OnCreateView (LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			base.OnCreateView (inflater, container, savedInstanceState);

			var view = inflater.Inflate (Resource.Layout.orders_layout, container, false);

			sendOrdersButton = view.FindViewById<Button> (Resource.Id.button2);

			emailOrdersButton = view.FindViewById<Button>(Resource.Id.button1);
			// The email button is hidden by config, but its click handler is attached either way.
			if (!Config.EmailOrder)
				emailOrdersButton.Visibility = ViewStates.Gone;
			emailOrdersButton.Click += emailOrdersButton_Click;

			filterButton = view.FindViewById<Spinner>(Resource.Id.spinner1);

			SpinnerArrayAdapter dataAdapter = new SpinnerArrayAdapter(Activity, Android.Resource.Layout.SimpleSpinnerItem, familyItems);

			dataAdapter.SetDropDownViewResource(Android.Resource.Layout.SimpleSpinnerDropDownItem);
			filterButton.Adapter = dataAdapter;

			filterButton.ItemSelected += new EventHandler<AdapterView.ItemSelectedEventArgs>(FilterButton_ItemSelected);

			int numOfOrders = Order.Orders.Where(x => x.Details.Count > 0).Count();

			sendOrdersButton.Click += SendOrders;

			totalLabel = view.FindViewById<TextView> (Resource.Id.textView3);

			list = view.FindViewById<ListView> (Resource.Id.listView1);

			// The constructor fills the total label right away, before RefreshUI runs in OnResume.
			adapter = new OrdersAdapter (Activity, TransactionType.All, totalLabel);
			list.Adapter = adapter;

			if (Config.HidePriceInTransaction)
				totalLabel.Visibility = ViewStates.Gone;

			// Hides this whole button row, which removes the send and email buttons from view
			// regardless of config.
			LinearLayout buttons = view.FindViewById<LinearLayout>(Resource.Id.linearLayout5);
			buttons.Visibility = ViewStates.Gone;

			return view;
		}

		/// <summary>
		/// Each selection replaces the adapter with a new one built for the chosen type, so rows
		/// and totals are recomputed from Batch.List.
		/// </summary>
		void FilterButton_ItemSelected (object sender, AdapterView.ItemSelectedEventArgs e)
		{
			int position = filterButton.SelectedItemPosition;

			if (position == -1)
				return;

			TransactionType type = (TransactionType)position;

			adapter = new OrdersAdapter(Activity, type, totalLabel);
			list.Adapter = adapter;
		}

		void emailOrdersButton_Click (object sender, EventArgs e)
		{
		}

		/// <summary>
		/// Redraws the list from Batch.List using the spinner's current type. When the application
		/// can no longer be used, it shows an empty list and disables both buttons instead.
		/// </summary>
		public override void RefreshUI ()
		{
			if (adapter == null)
				return;

			if (!DataAccess.CanUseApplication())
			{
				Activity.DisplayDialog(GetString(Resource.String.alert), GetString(Resource.String.expired));
				adapter = new OrdersAdapter (Activity, TransactionType.All, totalLabel);
				adapter.Source = new List<Batch>();
				list.Adapter = adapter;
				sendOrdersButton.Enabled = false;
				emailOrdersButton.Enabled = false;

				totalLabel.Text = "";
				return;
			}
			int position = filterButton.SelectedItemPosition;
			TransactionType type = position == -1 ? TransactionType.All : (TransactionType)position;
			// Unlike the OrdersAdapter constructor, this also drops batches whose ClockedIn date
			// equals DateTime.MinValue's date. The list can therefore shrink after the first
			// resume. Results are sorted by client name.
			adapter.Source = Batch.List.Where(x => x != null && x.Client != null && x.ClockedIn.Date != DateTime.MinValue.Date && (type == TransactionType.All || x.Orders().Any(y => y.TransactionType == type))).OrderBy(x => x.Client.ClientName).ToList();
			adapter.NotifyDataSetChanged ();

			int numOfOrders = adapter.Source.Count;

			// For example, three batches whose Total(type) values are 10, 20 and 5.5 pass "3" and,
			// under an en-US culture, "$35.50" into the numoforders format string.
			if (numOfOrders > 0)
					totalLabel.Text = string.Format(CultureInfo.CurrentCulture, GetString(Resource.String.numoforders), numOfOrders.ToString(CultureInfo.CurrentCulture), adapter.Source.Sum(x => x.Total(type)).ToString("C"));
				else
					totalLabel.Text = GetString(Resource.String.noorderstosend);

		}

		public override void OnResume ()
		{
			base.OnResume ();

			RefreshUI ();
		}
		/// <summary>
		/// Confirms through a dialog, then sends. The list it works on is the one returned by
		/// Order.Orders.
		/// </summary>
		void SendOrders (object sender, System.EventArgs e)
		{
			((Activity as ElmetroActivity)).RecordGAEvent("Send Orders button");

			IList<Order> orders = new List<Order>();
			if (orders.Count == 0)
				orders = Order.Orders;

			string message = GetString (Resource.String.reallysend);

			if (orders.Count > 0)
				message = GetString (Resource.String.reallysend);

			AlertDialog.Builder builder = new AlertDialog.Builder(Activity);
			builder.SetMessage(message);
			builder.SetTitle(GetString(Resource.String.alert));
			builder.SetPositiveButton(GetString(Resource.String.send), (sender1, e1) => 
				{
					// The lock on o makes a second entry wait until the first send, refresh and
					// clear have finished.
					lock (o)
					{
						if (orders.Count > 0)
						{
							SendIt(orders);

							RefreshUI ();

							// Empties the list obtained from Order.Orders, so a second tap on the
							// confirm button finds no orders and does nothing.
							orders.Clear();
						}
					}
						
					return;
				});
			builder.SetNegativeButton(GetString(Resource.String.cancel), (sender1, e1) => 
				{
					return;
				});
			builder.SetCancelable(true);
			AlertDialog dlg = builder.Create();
			dlg.Show();
		}

		/// <summary>
		/// Calls DataAccess.SendTheOrders and reports success or failure in a dialog. When the call
		/// throws, sent stays false so the user can try again.
		/// </summary>
		void SendIt (IList<Order> orders)
		{
			if (sent)
			{
				Logger.CreateLog("Order already sent");
				return;
			}
			
			string title = GetString(Resource.String.positiveresult);
			string message = GetString(Resource.String.resultsendingok);

			try
			{
				DataAccess.SendTheOrders(null, null, true, false);
				sent = true;
			}
			catch (Exception ex)
			{
				Logger.CreateLog (ex);
				title = GetString(Resource.String.sendingfailed);
				message = GetString(Resource.String.tryagain);
			}

			AlertDialog.Builder builder = new AlertDialog.Builder(Activity);
			builder.SetMessage(message);
			builder.SetTitle(title);
			builder.SetPositiveButton(GetString(Resource.String.ok), (sender1, e1) => 
				{
					return;
				});
			builder.SetCancelable(true);
			AlertDialog dlg = builder.Create();
			dlg.Show();

			// When the result dialog closes, the list is redrawn from the adapter's current
			// Source.
			dlg.DismissEvent += (object b, EventArgs c) => 
				{
					adapter.NotifyDataSetChanged();
				};
		}

		/// <summary>
		/// List adapter with one row per batch. Each row lists that batch's orders, filtered by
		/// type unless the type is All. Source is a public list that RefreshUI replaces.
		/// </summary>
		class OrdersAdapter : BaseAdapter
		{
			public List<Batch> Source { get; set; }

			TransactionType type;

			Activity activity;

			public OrdersAdapter(Activity context, TransactionType type, TextView totalLabel)
			{
				activity = context;
				this.type = type;

				// For All, batches without orders are still listed. For a specific type, a batch
				// is listed only if at least one of its orders has that type.
				if (type == TransactionType.All)
					Source = Batch.List.Where(x => x != null && x.Client != null).OrderBy(x => x.Client.ClientName).ToList();
				else
					Source = Batch.List.Where(x => x != null && x.Client != null && x.Orders().Any(y => y.TransactionType == type)).OrderBy(x => x.Client.ClientName).ToList();

				if (Source.Count > 0)
					totalLabel.Text = string.Format(CultureInfo.CurrentCulture, context.GetString(Resource.String.numoforders), Source.Count.ToString(CultureInfo.CurrentCulture), Source.Sum(x => x.Total(type)).ToString("C"));
				else
					totalLabel.Text = context.GetString(Resource.String.noorderstosend);
			}

			public override int Count 
			{
				get 
				{
					return Source.Count;
				}
			}

			public override Java.Lang.Object GetItem (int position)
			{
				return null;
			}

			public override long GetItemId (int position)
			{
				return Source [position].Id;
			}

			public override Android.Views.View GetView (int position, Android.Views.View convertView, Android.Views.ViewGroup parent)
			{
				// Remembers whether the view is recycled, so the click handler can be detached
				// before it is attached again.
				bool newView = convertView == null;

				View view = convertView ?? activity.LayoutInflater.Inflate (Resource.Layout.orders_row, parent, false);

				var row1 = view.FindViewById<LinearLayout>(Resource.Id.linearLay35);
				var client = view.FindViewById<TextView>(Resource.Id.textView27);
				var check = view.FindViewById<CheckBox> (Resource.Id.checkBox1);
				check.Visibility = ViewStates.Gone;
				Batch item = Source [position];

				// Clears the order lines left by an earlier use of this view, then puts back the
				// client TextView as the first child.
				row1.RemoveAllViewsInLayout();
				row1.AddView(client);

				var source = item.Orders();
				if (type != TransactionType.All)
					source = source.Where(x => x.TransactionType == type).ToList();

				var tag = new T {
					Batch = item,
					Index = position
				};
				row1.Tag = tag;

				if (source.Any(x => x.IsDelivery))
				{
					client.Text = activity.GetString(Resource.String.orders_delivery) + ": " + item.Client.ClientName;
				}
				else
					client.Text = item.Client.ClientName;



				foreach (var o in source)
				{
					LinearLayout row2 = new LinearLayout(activity);
					// -1 and -2 are MATCH_PARENT and WRAP_CONTENT. With a WeightSum of 1, the type
					// text takes 0.4 of the row and the total takes 0.6.
					row2.LayoutParameters = new LinearLayout.LayoutParams(-1, -2);
					row2.WeightSum = 1;

					LinearLayout.LayoutParams param = new LinearLayout.LayoutParams(-1, -2);
					param.Weight = (float)0.4;
					TextView type = new TextView(activity);
					type.LayoutParameters = param;

					type.Text = GetTypeString(o);

					LinearLayout.LayoutParams param2 = new LinearLayout.LayoutParams(-1, -2);
					param2.Weight = (float)0.6;
					TextView total = new TextView(activity);
					total.LayoutParameters = param2;
					total.Text = activity.GetString(Resource.String.total) + o.OrderTotalCost().ToString("C");

					if (Config.HidePriceInTransaction)
						total.Visibility = ViewStates.Gone;

					row2.AddView(type);
					row2.AddView(total);
					row1.AddView(row2);
									}

				// Removing the handler first keeps a recycled row from firing it twice.
				if (!newView)
					row1.Click -= ProductNameClickedHandler;
				row1.Click += ProductNameClickedHandler;

				return view;
			}

			/// <summary>
			/// Reads the batch from the row's Tag. It then looks up the first order in Order.Orders
			/// with that batch's Id and routes by that order.
			/// </summary>
			void ProductNameClickedHandler(object sender, EventArgs e)
			{
				(activity as ElmetroActivity).RecordGAEvent("Batch selected row");

				LinearLayout item = sender as LinearLayout;

				T index = item.Tag as T;

				// If no order matches, or the match is not a presale, control falls through to
				// BatchActivity with the batch Id.
				Order orderAsPresalle = Order.Orders.Where(x => x.BatchId == index.Batch.Id).FirstOrDefault();
				if (orderAsPresalle != null && orderAsPresalle.AsPresale)
				{
					if (orderAsPresalle.OrderType == OrderType.Consignment)
					{
						Intent intent1 = new Intent(activity, typeof(FullConsignmentActivity));
						intent1.PutExtra("ConsignmentOrderIdIntent", orderAsPresalle.OrderId);
						activity.StartActivity(intent1);
						return;
					}
					
					Intent intent;
					// Only the types of the activity objects made by ActivityProvider are used, to
					// target the intent.
					if (orderAsPresalle.OrderType == OrderType.Credit || orderAsPresalle.OrderType == OrderType.Return)
						intent = new Intent(activity, DataAccess.ActivityProvider.CreateActivity("OrderCreditActivity").GetType());
					else
						intent = new Intent(activity, DataAccess.ActivityProvider.CreateActivity("OrderDetailsActivity", orderAsPresalle.Client).GetType());

					intent.PutExtra ("orderId", orderAsPresalle.OrderId);
					intent.PutExtra ("asPresale", "1");
					activity.StartActivity (intent);

					return;
				}

				Intent intent2 = new Intent(activity, typeof(BatchActivity));
				intent2.PutExtra("BatchId", index.Batch.Id);
				activity.StartActivity(intent2);
			}

			/// <summary>
			/// Derives from Java.Lang.Object so it can be stored in View.Tag, which takes Java
			/// objects.
			/// </summary>
			class T : Java.Lang.Object {
				public Batch Batch { get; set; }
				public int Index { get; set; }
			}

			/// <summary>
			/// Builds a row label from the order type and presale flag, with " #: " plus
			/// PrintedOrderId appended when it is set. For example, a non-presale Credit order with
			/// PrintedOrderId "123" gives the creditinvoice text followed by " #: 123". NoService
			/// never shows a number.
			/// </summary>
			string GetTypeString(Order item)
			{
				string invoiceNo = string.IsNullOrEmpty(item.PrintedOrderId) ? "" : " #: " + item.PrintedOrderId;

				if (item.OrderType == OrderType.Order)
				{
					if (item.AsPresale)
					{
						if (item.IsQuote)
							return activity.GetString(Resource.String.quote) + invoiceNo;
						else
							return activity.GetString(Resource.String.salesorder) + invoiceNo;

					}
					else
						return activity.GetString(Resource.String.salesinvoice) + invoiceNo;
				}
				else if (item.OrderType == OrderType.Consignment)
				{
					if (item.AsPresale)
						return activity.GetString(Resource.String.salesorder) + invoiceNo;
					else
						return activity.GetString(Resource.String.salesinvoice) + invoiceNo;
				}
				else if (item.OrderType == OrderType.Credit)
				{
					if (item.AsPresale)
						return activity.GetString(Resource.String.creditorder) + invoiceNo;
					else
						return activity.GetString(Resource.String.creditinvoice) + invoiceNo;
				}
				else if (item.OrderType == OrderType.Return)
				{
					if (item.AsPresale)
						return activity.GetString(Resource.String.returnorder) + invoiceNo;
					else
						return activity.GetString(Resource.String.returninvoice) + invoiceNo;
				}
				else if (item.OrderType == OrderType.NoService)
				{
					return activity.GetString(Resource.String.noservice);
				}

				// Any order type not handled above is labeled as a credit invoice.
				return activity.GetString(Resource.String.creditinvoice) + invoiceNo;
			}
		}
	}
}
