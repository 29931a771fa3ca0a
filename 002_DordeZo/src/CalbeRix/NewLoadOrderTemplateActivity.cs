/*
 * Edits one load order: the products and quantities asked of the warehouse and the ship date.
 * OnCreate picks the order from the orderId extra, or else the first load order that is not
 * pending. OnResume rebuilds the list every time, so lines added in the catalog show up on return.
 * The lines list is kept in the same order as the adapter rows, so tap and long-tap positions
 * index it directly. Back saves the order and drops the screen's ActivityState entry, which
 * OnStart records with the order id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Text;
using Android.Views;
using Android.Widget;
using DrameTia;

namespace CalbeRix
{
	/// <summary>
	/// The load the salesman asks the warehouse for (extra orderId, else the load order not sent yet): the products with
	/// their quantities and the ship date. Products adds from the catalog, a line's quantity is changed by a tap, a long
	/// tap opens the product's projection per client (LoadProjectionDetailsActivity). End of day sends it.
	/// </summary>
	[Activity(Label = "@string/load_order_request", MainLauncher = false, LaunchMode = Android.Content.PM.LaunchMode.SingleTop)]
	public class NewLoadOrderTemplateActivity : ElmetroActivity
	{
		// a product's projected sale to a client, summed over the client's projections (LoadProjectionDetailsActivity)
		public class ProductAvgPerClient
		{
			public int productId;
			public double totalAmount;
			public int totalProjections;
			public Client client;

			public double avgPerClient
			{
				// Zero when there are no projections, so no division by zero; 30 units over 4
				// projections gives 7.5.
				get { return totalProjections > 0 ? totalAmount / totalProjections : 0; }
			}
		}

		Order order;
		List<OrderDetail> lines;
		ListView listView;
		Button dateButton;
		TextView totalQty;

		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);

			if (Intent.Extras != null && Intent.Extras.Get("orderId") != null)
				order = Order.Find(Convert.ToInt32(Intent.Extras.Get("orderId").ToString()));
			// Falls back to the first load order not yet pending when the extra is missing or
			// names no order.
			if (order == null)
				order = Order.Orders.FirstOrDefault(x => x.OrderType == OrderType.Load && !x.PendingLoad);
			if (order == null)
			{
				Logger.CreateLog("NewLoadOrderTemplateActivity without load order");
				GoBackToMainActivity();
				return;
			}

			// An unset ship date defaults to tomorrow; it is stored only when the order is next
			// saved.
			if (order.ShipDate == DateTime.MinValue)
				order.ShipDate = DateTime.Today.AddDays(1);

			SetContentView(Resource.Layout.newLoadOrderLayout);

			listView = FindViewById<ListView>(Resource.Id.NewLoadOrderLayoutProductList);
			dateButton = FindViewById<Button>(Resource.Id.NewLoadOrderLayoutSetDateButton);
			totalQty = FindViewById<TextView>(Resource.Id.NewLoadOrderLayoutTotalQty);

			listView.ItemClick += (sender, e) => SetQty(lines[e.Position]);
			listView.ItemLongClick += ListView_ItemLongClick;
			dateButton.Click += DateButton_Click;
			FindViewById<Button>(Resource.Id.NewLoadOrderLayoutProductButton).Click += ProductButton_Click;
			FindViewById<Button>(Resource.Id.NewLoadOrderLayoutDoneButton).Click += DoneButton_Click;
		}

		protected override void OnStart()
		{
			base.OnStart();

			// The state is keyed by the screen's full type name and added only once, so an
			// existing entry and its orderId are kept.
			var state = ActivityState.GetState(GetType().FullName);
			if (state == null)
			{
				state = new ActivityState();
				state.ActivityType = GetType().FullName;
				state.State["orderId"] = order.OrderId.ToString(CultureInfo.InvariantCulture);
				ActivityState.AddState(state);
			}
		}

		protected override void OnResume()
		{
			base.OnResume();

			RefreshList();
			LoadNextActivity();
		}

		public override bool OnKeyDown(Keycode keyCode, KeyEvent e)
		{
			if (keyCode == Keycode.Back)
			{
				// Back saves the order and removes the state entry before the default back
				// handling runs.
				order.Save();
				var state = ActivityState.GetState(GetType().FullName);
				if (state != null)
					ActivityState.RemoveState(state);
			}

			return base.OnKeyDown(keyCode, e);
		}

		void RefreshList()
		{
			// Sorted by product name; the adapter rows follow this same order, so e.Position maps
			// straight to lines.
			lines = order.Details.OrderBy(x => x.Product.Name).ToList();
			listView.Adapter = new ArrayAdapter<string>(this, Android.Resource.Layout.SimpleListItem1, lines.Select(x => x.Product.Name + "  "
				+ GetString(Resource.String.qtyData) + x.Qty + (x.UnitOfMeasure != null ? " " + x.UnitOfMeasure.Name : string.Empty)).ToList());
			// The total adds raw quantities across all lines, whatever unit of measure each line
			// uses.
			totalQty.Text = GetString(Resource.String.qtyData) + lines.Sum(x => x.Qty);
			dateButton.Text = GetString(Resource.String.dep_shipdate) + order.ShipDate.ToShortDateString();
		}

		void SetQty(OrderDetail detail)
		{
			var edit = new EditText(this);
			edit.InputType = InputTypes.ClassNumber | InputTypes.NumberFlagDecimal;
			edit.Text = detail.Qty.ToString(CultureInfo.CurrentCulture);

			var builder = new AlertDialog.Builder(this);
			builder.SetTitle(detail.Product.Name);
			builder.SetMessage(GetString(Resource.String.qty));
			builder.SetView(edit);
			builder.SetPositiveButton(GetString(Resource.String.ok), (sender, e) =>
			{
				float qty;
				// The number is read in the current culture, so in a comma-decimal culture "2,5"
				// gives 2.5. Text that does not parse, or a negative value, shows an alert and
				// leaves the line unchanged.
				if (!float.TryParse(edit.Text, NumberStyles.Any, CultureInfo.CurrentCulture, out qty) || qty < 0)
				{
					this.DisplayDialog(GetString(Resource.String.alert), GetString(Resource.String.only_numbers));
					return;
				}

				// A quantity of zero removes the line from the order instead of keeping an empty
				// line.
				if (qty == 0)
					order.DeleteDetail(detail);
				else
					detail.Qty = qty;
				order.Save();
				RefreshList();
			});
			builder.SetNegativeButton(GetString(Resource.String.cancel), (sender, e) => { });
			builder.Create().Show();
		}

		void ListView_ItemLongClick(object sender, AdapterView.ItemLongClickEventArgs e)
		{
			var intent = new Intent(this, typeof(LoadProjectionDetailsActivity));
			intent.PutExtra(LoadProjectionDetailsActivity.productIdIntent, lines[e.Position].Product.ProductId);
			intent.PutExtra(LoadProjectionDetailsActivity.loadOrderIdIntent, order.OrderId);
			// The ship date travels as its Ticks in invariant text.
			intent.PutExtra(LoadProjectionDetailsActivity.nextDeliveryDateIntent, order.ShipDate.Ticks.ToString(CultureInfo.InvariantCulture));
			StartActivity(intent);
		}

		void DateButton_Click(object sender, EventArgs e)
		{
			var dialog = new DatePickerDialogFragment(this, order.ShipDate);
			dialog.DateSet += (sender1, e1) =>
			{
				// The dialog hands the chosen date over as the sender.
				order.ShipDate = (DateTime)sender1;
				order.Save();
				RefreshList();
			};
			dialog.Show(FragmentManager, null);
		}

		void ProductButton_Click(object sender, EventArgs e)
		{
			RecordGAEvent("Products button");
			var intent = new Intent(this, typeof(ProductCatalogActivity));
			// Lines added in the catalog appear here when this screen resumes and rebuilds its
			// list.
			intent.PutExtra("orderId", order.OrderId);
			StartActivity(intent);
		}

		void DoneButton_Click(object sender, EventArgs e)
		{
			RecordGAEvent("Done button");
			order.Save();
			GoToPreviousActivity();
		}
	}
}
