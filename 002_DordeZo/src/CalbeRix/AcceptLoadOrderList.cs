/*
 * Lists the orders marked pending load and not voided, sorted by client name, with the user's
 * checks kept in the adapter's Checked set. A row opens ModifyOrderToAcceptActivity for that
 * order; Next, after a confirmation, reports the checked orders and their changed quantities to
 * the server on a pool thread, adds their items to the truck's inventory, then deletes the load
 * orders and clears the pending flag of the deliveries. The load date goes into the screen's saved
 * state so the app can reopen it, and Back drops that state and the pending loads on the device.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using DrameTia;

namespace CalbeRix
{
	/// <summary>
	/// The load orders and deliveries the server has for the salesman on the load date (DataAccess.GetPendingLoadOrders):
	/// a row opens the order to check its quantities (ModifyOrderToAcceptActivity), Next accepts the checked ones.
	/// </summary>
	[Activity(Label = "@string/acceptLoad", MainLauncher = false, LaunchMode = Android.Content.PM.LaunchMode.SingleTop)]
	public class AcceptLoadOrderList : ElmetroActivity
	{
		/// <summary>
		/// Key of the load date both as Intent extra and in the saved screen state; the value is
		/// DateTime ticks as an invariant string, and without the extra the date is today.
		/// </summary>
		const string loadDateIntent = "loadDate";

		DateTime loadDate;
		ListView listView;
		Button nextButton;
		Button selectAllButton;
		TextView totalLoads;
		TextView totalDeliveries;
		TextView totalAmount;
		OrdersAdapter adapter;

		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);

			loadDate = DateTime.Today;
			if (Intent.Extras != null && Intent.Extras.Get(loadDateIntent) != null)
				loadDate = new DateTime(Convert.ToInt64(Intent.Extras.Get(loadDateIntent).ToString(), CultureInfo.InvariantCulture));

			SetContentView(Resource.Layout.acceptLoadLayout);

			listView = FindViewById<ListView>(Resource.Id.AcceptLoadList);
			nextButton = FindViewById<Button>(Resource.Id.AcceptLoadOrderNextButton);
			selectAllButton = FindViewById<Button>(Resource.Id.AcceptLoadOrderSelectAll);
			totalLoads = FindViewById<TextView>(Resource.Id.AcceptLoadOrderTotalLoads);
			totalDeliveries = FindViewById<TextView>(Resource.Id.AcceptLoadOrderTotalDeliveries);
			totalAmount = FindViewById<TextView>(Resource.Id.AcceptLoadOrderTotalAmount);

			adapter = new OrdersAdapter(this);
			listView.Adapter = adapter;
			listView.ItemClick += ListView_ItemClick;
			nextButton.Click += NextButton_Click;
			selectAllButton.Click += SelectAllButton_Click;

			if (Config.HidePriceInTransaction)
				totalAmount.Visibility = ViewStates.Gone;
		}

		protected override void OnStart()
		{
			base.OnStart();

			// A state is added only when none of this type is saved, so a screen reopened from
			// saved states keeps the one it was opened with.
			var state = ActivityState.GetState(GetType().FullName);
			if (state == null)
			{
				state = new ActivityState();
				state.ActivityType = GetType().FullName;
				state.State[loadDateIntent] = loadDate.Ticks.ToString(CultureInfo.InvariantCulture);
				ActivityState.AddState(state);
			}
		}

		protected override void OnResume()
		{
			base.OnResume();

			RefreshList();
			// After the refresh, starts the screen saved right after this one, if there is one.
			LoadNextActivity();
		}

		public override bool OnKeyDown(Keycode keyCode, KeyEvent e)
		{
			if (keyCode == Keycode.Back)
			{
				// Also reached by ElmetroActivity's Back with a null event; removing the state
				// keeps the app from reopening this screen.
				var state = ActivityState.GetState(GetType().FullName);
				if (state != null)
					ActivityState.RemoveState(state);
				// the loads not accepted stay on the server, none is left pending on the device
				DataAccess.DeletePengingLoads();
			}

			return base.OnKeyDown(keyCode, e);
		}

		void RefreshList()
		{
			adapter.Orders = Order.Orders.Where(x => x.PendingLoad && !x.Voided).OrderBy(x => x.Client.ClientName).ToList();
			// Drops the checks of orders no longer listed, such as those just accepted, so Checked
			// stays within Orders and Select All's count test holds.
			adapter.Checked.RemoveWhere(x => !adapter.Orders.Contains(x));
			adapter.NotifyDataSetChanged();

			totalLoads.Text = GetString(Resource.String.loadOrders) + ": " + adapter.Orders.Count(x => x.OrderType == OrderType.Load);
			totalDeliveries.Text = GetString(Resource.String.deliveries) + ": " + adapter.Orders.Count(x => x.IsDelivery);
			// No separator follows the total label; the sum is formatted as currency in the
			// current culture.
			totalAmount.Text = GetString(Resource.String.totalLabel) + adapter.Orders.Sum(x => x.OrderTotalCost()).ToString("C");
		}

		void ListView_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
		{
			RecordGAEvent("Load order selected");

			var intent = new Intent(this, typeof(ModifyOrderToAcceptActivity));
			// GetItem returns null, so the row's order is taken from adapter.Orders by its
			// position.
			intent.PutExtra("orderId", adapter.Orders[e.Position].OrderId);
			StartActivity(intent);
		}

		void SelectAllButton_Click(object sender, EventArgs e)
		{
			// Toggles: with 3 listed and 1 checked, all 3 become checked; pressed again with all 3
			// checked, the checks are cleared.
			if (adapter.Checked.Count == adapter.Orders.Count)
				adapter.Checked.Clear();
			else
				adapter.Checked.UnionWith(adapter.Orders);
			adapter.NotifyDataSetChanged();
		}

		void NextButton_Click(object sender, EventArgs e)
		{
			RecordGAEvent("Accept load button");

			if (adapter.Checked.Count == 0)
			{
				this.DisplayDialog(GetString(Resource.String.alert), GetString(Resource.String.no_orders_selected));
				return;
			}

			// The dialog cannot be cancelled; Yes passes a copy of Checked, so changing checks
			// later does not change the batch.
			this.DisplayDialog(GetString(Resource.String.confirm), GetString(Resource.String.areyousure), false, GetString(Resource.String.yes), GetString(Resource.String.no),
				(sender1, e1) => AcceptOrders(adapter.Checked.ToList()), null);
		}

		// the server takes the orders and what was changed in them; the device loads their products on the truck
		void AcceptOrders(List<Order> orders)
		{
			var progress = ProgressDialog.Show(this, GetString(Resource.String.wait_title), GetString(Resource.String.connectingtoserver), true);
			// Set on the worker thread and read in the UI callback run from finally.
			string error = null;

			ThreadPool.QueueUserWorkItem(state =>
			{
				try
				{
					// One entry "originalOrderId,originalDetailId,qty" per item whose Qty differs
					// from Ordered, joined by "|": order 17 with item 5 cut from 10 to 8 gives
					// "17,5,8".
					var changed = orders.SelectMany(x => x.Details.Where(d => d.Qty != d.Ordered)
						.Select(d => x.OriginalOrderId.ToString(CultureInfo.InvariantCulture) + "," + d.OriginalId + "," + d.Qty.ToString(CultureInfo.InvariantCulture)));
					// The server is told first; if this throws, no inventory or order on the
					// device has been touched yet.
					DataAccess.AcceptLoadOrders(orders.Select(x => x.OriginalOrderId).ToList(), string.Join("|", changed));

					foreach (var order in orders)
					{
						// Credit items are not loaded on the truck.
						foreach (var detail in order.Details.Where(x => !x.IsCredit))
						{
							// Products sold and kept by weight move their Weight, all others their
							// Qty.
							float qty = detail.Product.SoldByWeight && detail.Product.InventoryByWeight ? detail.Weight : detail.Qty;
							detail.Product.UpdateInventory(qty, detail.UnitOfMeasure, detail.Lot ?? string.Empty, detail.LotExpiration, 1);
							detail.Product.AddLoadedInventory(qty, detail.UnitOfMeasure, detail.Lot ?? string.Empty, detail.LotExpiration);
						}

						// Load orders are removed once their products are loaded; deliveries stay
						// as orders, only no longer pending.
						if (order.OrderType == OrderType.Load)
							order.ForceDelete();
						else
						{
							order.PendingLoad = false;
							order.Save();
						}
					}

					DataAccessEx.SaveInventory();
					// the load is on the truck: the inventory's accept load has nothing left to take
					DataAccess.PendingLoadToAccept = false;
					Config.SaveAppStatus();
				}
				catch (Exception ex)
				{
					Logger.CreateLog(ex);
					error = GetString(Resource.String.no_data_or_error_to_server);
				}
				finally
				{
					RunOnUiThread(() =>
					{
						progress.Hide();
						if (error != null)
						{
							this.DisplayDialog(GetString(Resource.String.alert), error);
							return;
						}

						RefreshList();
						// With nothing left to accept, the screen returns to the main one.
						if (adapter.Orders.Count == 0)
							GoBackToMainActivity();
					});
				}
			});
		}

		/// <summary>
		/// Checked lives in the adapter so checks survive scrolling and redraws; GetView sets each
		/// box from it.
		/// </summary>
		class OrdersAdapter : BaseAdapter
		{
			readonly AcceptLoadOrderList activity;

			public List<Order> Orders { get; set; }
			public HashSet<Order> Checked { get; private set; }

			public OrdersAdapter(AcceptLoadOrderList activity)
			{
				this.activity = activity;
				Orders = new List<Order>();
				Checked = new HashSet<Order>();
			}

			public override int Count
			{
				get { return Orders.Count; }
			}

			public override Java.Lang.Object GetItem(int position)
			{
				return null;
			}

			public override long GetItemId(int position)
			{
				return position;
			}

			public override View GetView(int position, View convertView, ViewGroup parent)
			{
				var view = convertView ?? activity.LayoutInflater.Inflate(Resource.Layout.acceptLoadCellLayout, parent, false);
				var order = Orders[position];

				var checkBox = view.FindViewById<CheckBox>(Resource.Id.AcceptLoadCellCheckBox);
				// Unhooking before hooking again leaves one handler per box across reuse, and
				// setting Checked while unhooked fires no change for the order just bound.
				checkBox.CheckedChange -= CheckBox_CheckedChange;
				checkBox.Tag = order;
				checkBox.Checked = Checked.Contains(order);
				checkBox.CheckedChange += CheckBox_CheckedChange;

				view.FindViewById<TextView>(Resource.Id.AcceptLoadCellClientName).Text = order.OrderType == OrderType.Load ? activity.GetString(Resource.String.loadOrder) : order.Client.ClientName;
				view.FindViewById<TextView>(Resource.Id.AcceptLoadCellOrderNumber).Text = activity.GetString(Resource.String.order_num) + order.PrintedOrderId;
				// Quantities are summed and rounded to Config.Round decimals: 2.5 and 3.333 with
				// Round 2 show 5.83.
				view.FindViewById<TextView>(Resource.Id.AcceptLoadCellTotalQty).Text = activity.GetString(Resource.String.qty) + Math.Round(order.Details.Sum(x => x.Qty), Config.Round).ToString(CultureInfo.CurrentCulture);
				var amount = view.FindViewById<TextView>(Resource.Id.AcceptLoadCellAmount);
				amount.Text = order.OrderTotalCost().ToString("C");
				amount.Visibility = Config.HidePriceInTransaction ? ViewStates.Gone : ViewStates.Visible;

				return view;
			}

			void CheckBox_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
			{
				// The order comes from the Tag set in GetView, so a recycled box adds or removes
				// the order it now shows.
				var order = (Order)((View)sender).Tag;
				if (e.IsChecked)
					Checked.Add(order);
				else
					Checked.Remove(order);
			}
		}
	}
}
