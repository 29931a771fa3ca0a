/*
 * Shows one consignment order's lines for counting, with summary labels for what is left on
 * consignment and what was sold. The order is looked up by the id in the launching intent, one
 * list adapter is picked from config flags, and UpdateUI recomputes the labels whenever the list
 * is rebuilt. Returns from product screens arrive through OnNewIntent, which reprices the returned
 * line, marks it set, saves and scrolls to it. Done and Back both run FinishMethod, which either
 * deletes an order with no set lines or stamps it closed and refuses to leave until the counting
 * and credit checks pass. An ActivityState keyed by the type name holds the order id while the
 * screen is open and is removed on a successful finish.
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

namespace CalbeRix
{
	[Activity(Label = "@string/consigment", MainLauncher = false, LaunchMode = LaunchMode.SingleTop)]
	[IntentFilter(new[] { ourIntentAction }, Categories = new[] { Intent.CategoryDefault })]
	public partial class FullConsignmentActivity : ElmetroScannerActivity
	{
		// Must stay a compile-time constant because the IntentFilter attribute above reads it;
		// with SingleTop launch mode, an intent reaching an instance already on top goes to
		// OnNewIntent rather than to a new OnCreate.
		private const string ourIntentAction = "elmetro.fullconsignment";
		public const string ConsignmentOrderIdIntent = "ConsignmentOrderIdIntent";
		// Extra key under which a returning screen passes the OrderDetailId it just handled; see
		// OnNewIntent.
		public const string lastDetailIdIntent = "lastDetail";

		private Order order;
		// Set in OnNewIntent from that extra; the products button opens the product list at this
		// line's category and product, or the category screen while it is null.
		private OrderDetail lastDetail;

		private ListView listView;
		private TextView linesNumber;
		private TextView qtyTextView;
		private TextView clientName;
		private TextView totalOrderTextview;
		private TextView leftInConsignmentQtyLabel;
		private TextView leftInConsignmentMoneyLabel;
		private TextView taxView;

		Button ConsignmentOrderctivityLayoutPrint;
		Button ConsignmentOrderctivityLayoutProd;
		Button ConsignmentOrderctivityLayoutViewCats;
		Button ConsignmentOrderctivityLayoutSearch;
		Button ConsignmentOrderctivityLayoutDone;

		ListAdapter adapter;

		Android.Graphics.Color backColor;

		// True when the route holds this order; FinishMethod never deletes such an order, even if
		// no line was set.
		bool isDelivery;
		bool sent;

		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);

			InitializeActivity();

			int orderId = 0;

			// A missing extra leaves orderId at 0, so the lookup below finds an order only if one
			// has id 0, and otherwise the screen goes back to main.
			if (Intent.Extras != null && Intent.Extras.Get(ConsignmentOrderIdIntent) != null)
			{
				orderId = System.Convert.ToInt32(Intent.Extras.Get(ConsignmentOrderIdIntent).ToString());
			}

			order = Order.Orders.FirstOrDefault(x => x.OrderId == orderId);

			//Order not found, return to main
			if (order == null)
			{
				Logger.CreateLog("Entered the ConsignmentActivity with a ConsignmentOrder ID that was not found");
				GoBackToMainActivity();
				return;
			}

			clientName.Text = order.Client.ClientName;

			// Both branches add a tax key to buttons, so UpdateUI and UpdateUIForConsPar can
			// always write it. With no tax rate the total text view is filed under that key
			// instead, so it shows the total cost while the tax view is hidden.
			if (order.TaxRate > 0)
			{
				buttons.Add(GetString(Resource.String.total), totalOrderTextview);
				buttons.Add(GetString(Resource.String.tax), taxView);
			}
			else
			{
				taxView.Visibility = ViewStates.Invisible;
				buttons.Add(GetString(Resource.String.tax), totalOrderTextview);
			}

			CreateAdapter();

			listView.Adapter = adapter;

			// Lines of an order in either of these states can't be added, so the buttons that open
			// product selection are turned off; printing and Done stay usable.
			if (order.Dexed || order.Finished)
			{
				ConsignmentOrderctivityLayoutProd.Enabled = false;
				ConsignmentOrderctivityLayoutViewCats.Enabled = false;
				ConsignmentOrderctivityLayoutSearch.Enabled = false;
			}

			backColor = listView.DrawingCacheBackgroundColor;

			UpdateUI();

			// Computed after UpdateUI, which does not read it.
			isDelivery = RouteEx.ContainsOrder(orderId);

			// Hides every money label; the quantity labels stay visible.
			if (Config.HidePriceInTransaction)
			{
				totalOrderTextview.Visibility = ViewStates.Gone;
				taxView.Visibility = ViewStates.Gone;
				leftInConsignmentMoneyLabel.Visibility = ViewStates.Gone;
			}
        }

		void InitializeActivity()
		{
			SetContentView(Resource.Layout.BlackStoneConsignmentActivityLayout);

			listView = FindViewById<ListView>(Resource.Id.listView);
			// AfterDescendants together with ItemsCanFocus lets controls inside each row take
			// focus before the list itself does.
			listView.DescendantFocusability = DescendantFocusability.AfterDescendants;
			listView.ItemsCanFocus = true;
			clientName = FindViewById<TextView>(Resource.Id.ConsignmentActivityLayoutClientName);
			linesNumber = FindViewById<TextView>(Resource.Id.ConsignmentActivityLayoutLines);
			qtyTextView = FindViewById<TextView>(Resource.Id.ConsignmentOrderctivityLayoutQty);
			totalOrderTextview = FindViewById<TextView>(Resource.Id.ConsignmentOrderctivityLayoutTotalOrder);
			taxView = FindViewById<TextView>(Resource.Id.ConsignmentActivityLayoutTaxLabel);
			leftInConsignmentQtyLabel = FindViewById<TextView>(Resource.Id.ConsignmentActivityLayoutLeftInConsignment);
			leftInConsignmentMoneyLabel = FindViewById<TextView>(Resource.Id.ConsignmentActivityLayoutLeftInConsignmentMoney);

			ConsignmentOrderctivityLayoutPrint = FindViewById<Button>(Resource.Id.BlackStoneConsignmentctivityLayoutPrint);
			ConsignmentOrderctivityLayoutProd = FindViewById<Button>(Resource.Id.BlackStoneConsignmentctivityLayoutProd);
			ConsignmentOrderctivityLayoutViewCats = FindViewById<Button>(Resource.Id.BlackStoneConsignmentctivityLayoutViewCats);
			ConsignmentOrderctivityLayoutSearch = FindViewById<Button>(Resource.Id.BlackStoneConsignmentctivityLayoutSearch);
			ConsignmentOrderctivityLayoutDone = FindViewById<Button>(Resource.Id.BlackStoneConsignmentctivityLayoutDone);

			ConsignmentOrderctivityLayoutPrint.Click += ConsignmentOrderctivityLayoutPrint_Click;
			ConsignmentOrderctivityLayoutProd.Click += ConsignmentOrderctivityLayoutProd_Click;
			ConsignmentOrderctivityLayoutViewCats.Click += ConsignmentOrderctivityLayoutViewCats_Click;
			ConsignmentOrderctivityLayoutSearch.Click += ConsignmentOrderctivityLayoutSearch_Click;
			ConsignmentOrderctivityLayoutDone.Click += ConsignmentOrderctivityLayoutDone_Click;

			if (Config.ParInConsignment)
			{
				Title = GetString(Resource.String.consPar);
			}

		}

		// Rebuilds the adapter from order.Details, optionally filtered by func, then sorted. The
		// config flags are tested in a fixed order and the first true one wins: with
		// ConsignmentBeta and ParInConsignment both true, ConsignmentBetaAdapter is used. Callers
		// must assign the result to listView.Adapter themselves.
		void CreateAdapter(Func<OrderDetail, bool> func = null)
		{
			IList<OrderDetail> lines = order.Details;

			if (func != null)
			{
				// Filtering happens before sorting, so the filtered dialogs in the check methods
				// show only the offending lines, in the same sorted order.
				lines = lines.Where(x => func(x)).ToList();
			}

			if (Config.ConsignmentBeta)
			{
				adapter = new ConsignmentBetaAdapter(this, SortDetails.SortedDetails(lines).ToList());
			}
			else if (Config.ParInConsignment)
			{
				adapter = new ConsParAdapter(this, SortDetails.SortedDetails(lines).ToList());
			}
			else if (Config.UseBattery)
			{
				adapter = new ListBatteryAdapter(this, SortDetails.SortedDetails(lines).ToList());
			}
			else if (Config.BlackStoneConsigCustom)
			{
				adapter = new BlackStoneAdapter(this, SortDetails.SortedDetails(lines).ToList());
			}
			else if (Config.UseConsignmentLot)
			{
				adapter = new ConsLotAdapter(this, SortDetails.SortedDetails(lines).ToList());
			}
			else
			{
				adapter = new ListAdapter(this, SortDetails.SortedDetails(lines).ToList());
			}

			adapter.Order = order;
		}

		protected override void OnStart()
		{
			base.OnStart();

			// OnCreate may have sent the user back to main without an order; nothing below may run
			// then.
			if (order == null)
				return;

			if (order != null)
			{
				// The order takes the last known position each time the screen becomes visible,
				// overwriting any earlier value.
				order.Latitude = DataAccess.LastLatitude;
				order.Longitude = DataAccess.LastLongitude;
			}

			ActivityState singleState = ActivityState.GetState(GetType().FullName);

			//Add new state
			if (singleState == null)
			{
				singleState = new ActivityState();
				singleState.ActivityType = GetType().FullName;
				// Invariant culture keeps the stored id free of culture-specific digit grouping.
				singleState.State[ConsignmentOrderIdIntent] = order.OrderId.ToString(System.Globalization.CultureInfo.InvariantCulture);
				ActivityState.AddState(singleState);
			}
		}

		protected override void OnResume()
		{
			base.OnResume();
			LoadNextActivity();
		}

		public override bool OnKeyDown(Keycode keyCode, KeyEvent e)
		{
			// Back is consumed and routed through FinishMethod, so the screen closes only when its
			// checks pass; returning true stops the default back handling.
			if (keyCode == Keycode.Back)
			{
				FinishMethod();
				Logger.CreateLog("ClientDetailsActivity OnKeyDown");
				return true;
			}

			return base.OnKeyDown(keyCode, e);
		}

		// Two outcomes. If the order is not a delivery and has no lines, or no line with
		// ConsignmentSet, it is deleted along with its presale batch and removed from today's
		// route stop. Otherwise it is stamped closed, and the screen stays open whenever a check
		// fails. In both cases a successful path removes the saved state and finishes.
		void FinishMethod()
		{
			if (!isDelivery && (order.Details.Count == 0 || order.Details.Where(x => x.ConsignmentSet).Count() == 0))
			{
				order.Delete();

				if (order.AsPresale)
				{
					UpdateRoute(false);

					//Empty batch need to be deleted too
					var batch = Batch.List.FirstOrDefault(x => x.Id == order.BatchId);

					if (batch != null)
					{
						Logger.CreateLog("Batch with id=" + batch.Id + " DELETED (1 order without details)");
						batch.Delete();
					}
				}
			}
			else
			{
				// EndDate is stamped only once, so finishing again keeps the first time. It and
				// the batch clock-out are saved before the checks below, so a failed check leaves
				// them set while the screen stays open.
				if (order.EndDate == DateTime.MinValue)
				{
					order.EndDate = DateTime.Now;
					order.Save();
				}

				if (order.AsPresale)
				{
					UpdateRoute(true);

					//Close batch
					var batch = Batch.List.FirstOrDefault(x => x.Id == order.BatchId);

					if (batch != null && batch.ClockedOut == DateTime.MinValue)
					{
						batch.ClockedOut = DateTime.Now;
						batch.Save();
					}

					// Presale orders get their printed number here at finish; non-presale orders
					// get it in PrintOrder.
					if (Config.GeneratePresaleNumber && string.IsNullOrEmpty(order.PrintedOrderId))
					{
						order.PrintedOrderId = InvoiceIdProvider.CurrentProvider().GetId(order);
					}

					order.Save();
				}

				// Count check runs before the credit check, so only the first failing check's
				// dialog is shown per attempt.
				if (Config.ConsignmentMustCountAll && !CheckAllNotCountedLines())
					return;

				if (!CheckCreditNeeded())
					return;
			}

			ActivityState singleState = ActivityState.GetState(GetType().FullName);

			if (singleState != null)
			{
				ActivityState.RemoveState(singleState);
			}

			Finish();
		}

		// Only acts when CloseRouteInPresale is on. It finds today's route entry for the order's
		// client and adds the order to that stop (close true) or removes it (close false); no
		// match does nothing.
		void UpdateRoute(bool close)
		{
			if (!Config.CloseRouteInPresale)
				return;

			var route = RouteEx.Routes.FirstOrDefault(x => x.Date.Date == DateTime.Today &&
				 x.Client != null && x.Client.ClientId == order.Client.ClientId);

			if (route != null)
			{
				if (close)
				{
					route.AddOrderToStop(order.UniqueId);
				}
				else
				{
					route.RemoveOrderFromStop(order.UniqueId);
				}
			}
		}

		// A line whose ConsignmentCount exceeds ConsignmentOld needs the gap covered by a credit
		// line for the same product. Example: count 10, old 6 gives a gap of 4, so another detail
		// with that product, ConsignmentCreditItem set and Qty at least 4 must exist. The first
		// uncovered line shows a dialog and returns false; confirming the dialog lists only the
		// uncovered lines.
		bool CheckCreditNeeded()
		{
			foreach (var item in order.Details)
			{
				// Lines that did not grow need no credit; equal counts pass too.
				if (item.ConsignmentCount <= item.ConsignmentOld)
					continue;

				if (order.Details.Any(x => x.OrderDetailId != item.OrderDetailId && x.Product.ProductId == item.Product.ProductId && x.ConsignmentCreditItem && x.Qty >=  item.ConsignmentCount - item.ConsignmentOld))
					continue;

				this.DisplayDialog(GetString(Resource.String.emptylines), GetString(Resource.String.credit_quantity_not_covered), (sender, e) =>
				{
					CreateAdapter(y => y.ConsignmentCount > y.ConsignmentOld && !order.Details.Any(x => x.OrderDetailId != y.OrderDetailId && x.Product.ProductId == y.Product.ProductId && x.ConsignmentCreditItem && x.Qty >= y.ConsignmentCount - y.ConsignmentOld));
					listView.Adapter = adapter;
				});

				return false;
			}

			return true;
		}

		bool CheckAllNotCountedLines()
		{
			foreach (var od in order.Details)
			{
				// Lines already counted, or with nothing previously on consignment, need no count.
				if (od.ConsignmentCounted || od.ConsignmentOld <= 0)
					continue;

				// A line passes only when it was updated and nothing new was left on it; either
				// missing update or a nonzero ConsignmentNew stops the finish.
				if (!od.ConsignmentUpdated || od.ConsignmentNew != 0)
				{
					this.DisplayDialog(GetString(Resource.String.emptylines), GetString(Resource.String.not_all_consignment_done), (sender, e) =>
					{
						CreateAdapter(x => !x.ConsignmentCounted && x.ConsignmentOld > 0);
						listView.Adapter = adapter;
					});

					return false;
				}		
			}

			return true;
		}


        // Used after the order's lines change: rebuilds the adapter unfiltered, reattaches it and
        // recomputes the labels.
        public void RefreshList()
		{
			CreateAdapter();
			listView.Adapter = adapter;
			UpdateUI();
		}

		public void UpdateUI()
		{
			// These two modes take their figures from the adapter rather than from the order's
			// lines.
			if (Config.ParInConsignment || Config.ConsignmentBeta)
			{
				UpdateUIForConsPar();
				return;
			}
			
			// The sums below walk every line once. Left-in-consignment uses the new quantity and
			// new price once a line is updated, otherwise the old quantity at the line price.
			// Sales count only counted lines, with credit lines subtracted. Example: an updated
			// line with ConsignmentNew 3 at 2.5 adds 3 and 7.5; a counted credit line of Qty 2 at
			// 5 takes 10 off totalSale.
			var lines = order.Details;
			var subtotal = order.CalculateTax(); 
			
			if (buttons.ContainsKey(GetString(Resource.String.ct_discount)))
			{
				buttons[GetString(Resource.String.ct_discount)].Text = GetString(Resource.String.discount) + order.CalculateDiscount().ToString("C", System.Globalization.CultureInfo.CurrentCulture);
			}

			if (buttons.ContainsKey(GetString(Resource.String.total)))
			{
				buttons[GetString(Resource.String.total)].Text = GetString(Resource.String.totaltax) + subtotal.ToString("C", System.Globalization.CultureInfo.CurrentCulture);
			}

			double leftInConsQty = 0;
			double leftInConsMoney = 0;
			double qty = 0;
			double totalSale = 0;

			foreach (var item in lines)
			{
				if (item.ConsignmentUpdated)
				{
					leftInConsQty += item.ConsignmentNew;
					leftInConsMoney += item.ConsignmentNew * (double) item.ConsignmentNewPrice;
				}
				else
				{
					leftInConsQty += item.ConsignmentOld;
					leftInConsMoney += item.ConsignmentOld * item.Price;
				}

				if (item.ConsignmentCounted)
				{
					qty += item.Qty;
					if (!item.ConsignmentCreditItem)
					{
						totalSale += item.Qty * item.Price;
					}
					else
					{
						totalSale -= item.Qty * item.Price;
					}
				}
			}

			// The text is written but the view is hidden right after, so the sale total is shown
			// only through the total cost label below.
			qtyTextView.Text = GetString(Resource.String.qty) + totalSale.ToString("C", System.Globalization.CultureInfo.CurrentCulture);
			qtyTextView.Visibility = ViewStates.Invisible;

			if (buttons.ContainsKey(GetString(Resource.String.tax)))
			{
				// In battery mode the total cost comes from the order itself rather than from
				// totalSale plus the CalculateTax result.
				if (Config.UseBattery)
					buttons[GetString(Resource.String.tax)].Text = GetString(Resource.String.totalcost) + order.OrderTotalCost().ToString("C", System.Globalization.CultureInfo.CurrentCulture);
				else
					buttons[GetString(Resource.String.tax)].Text = GetString(Resource.String.totalcost) + (totalSale + subtotal).ToString("C", System.Globalization.CultureInfo.CurrentCulture);
			}

			// Shows the summed quantity of counted lines, not the number of lines.
			linesNumber.Text = GetString(Resource.String.lines_floating) + qty.ToString(System.Globalization.CultureInfo.CurrentCulture);

			leftInConsignmentQtyLabel.Text = GetString(Resource.String.leftqty) + leftInConsQty.ToString (System.Globalization.CultureInfo.CurrentCulture);
			leftInConsignmentMoneyLabel.Text = GetString(Resource.String.leftmoney) + leftInConsMoney.ToString("C", System.Globalization.CultureInfo.CurrentCulture);
			
			adapter.NotifyDataSetChanged();
		}

		// Reads every figure from the adapter cast to ConsParAdapter; the cast is not checked. The
		// tax key is written without a ContainsKey test because OnCreate always adds it, and the
		// discount and total views are hidden in this mode.
		void UpdateUIForConsPar()
		{
			(adapter as ConsParAdapter).UpdateDetails();
			float total = ((adapter as ConsParAdapter).GetTotalSold());
			linesNumber.Text = GetString(Resource.String.lines_floating) + total.ToString(System.Globalization.CultureInfo.CurrentCulture);

			float leftInConsQty = ((adapter as ConsParAdapter).GetLeftInCons());
			leftInConsignmentQtyLabel.Text = GetString(Resource.String.leftqty) + leftInConsQty.ToString(System.Globalization.CultureInfo.CurrentCulture);

			float leftInConsMoney = ((adapter as ConsParAdapter).GetLeftInPar());
			leftInConsignmentMoneyLabel.Text = GetString(Resource.String.leftmoney_par) + leftInConsMoney.ToString(System.Globalization.CultureInfo.CurrentCulture);


			qtyTextView.Visibility = ViewStates.Invisible;
			((TextView)buttons[GetString(Resource.String.tax)]).Text = GetString(Resource.String.totalcost) + order.OrderTotalCost().ToString("C", System.Globalization.CultureInfo.CurrentCulture);

			if (buttons.ContainsKey(GetString(Resource.String.ct_discount)))
			{
				buttons[GetString(Resource.String.ct_discount)].Visibility = ViewStates.Invisible;
			}

			if (buttons.ContainsKey(GetString(Resource.String.total)))
			{
				buttons[GetString(Resource.String.total)].Visibility = ViewStates.Invisible;
			}

			adapter.NotifyDataSetChanged();
		}

		void ConsignmentOrderctivityLayoutPrint_Click(object sender, EventArgs e)
		{
			// PrintOrder is handed over as the print callback, with 1 passed as the third
			// argument.
			PrinterProvider.PrintDocument(this, PrintOrder, 1);
		}

		// Prints qty copies and returns an empty string when all succeed or the failure message if
		// any copy fails; later copies are still attempted after a failure. A non-presale order
		// without a printed number gets one and is saved before printing.
		string PrintOrder(int qty)
		{
			if (!order.AsPresale && string.IsNullOrEmpty(order.PrintedOrderId))
			{
				order.PrintedOrderId = InvoiceIdProvider.CurrentProvider().GetId(order);
				order.Save();
			}

			var printer = PrinterProvider.CurrentPrinter();
			bool success = true;

			for (int i = 0; i < qty; i++)
			{
				if (!printer.PrintFullConsignment(order, true))
					success = false;
			}

			if (!success)
			{
				return GetString(Resource.String.print_unseccessfully);
			}

			return string.Empty;
		}

		void ConsignmentOrderctivityLayoutDone_Click(object sender, EventArgs e)
		{
			RecordGAEvent("finish button");

			FinishMethod();
		}

		void ConsignmentOrderctivityLayoutSearch_Click(object sender, EventArgs e)
		{
			RecordGAEvent("search button");

			var inflater = LayoutInflater.From(this);

			var view = inflater.Inflate(Resource.Layout.ProductDetailContainerLayout, null);
			AlertDialog.Builder builder = new AlertDialog.Builder(this);
			builder.SetView(view);

			var titleView = view.FindViewById<TextView>(Resource.Id.titleTextView);

			titleView.Text = GetString(Resource.String.enterproductname);

			var userInput = view.FindViewById<EditText>(Resource.Id.editText);
			userInput.Text = "";
			userInput.SetLines(1);
			userInput.SetMinLines(1);
			userInput.SetMaxLines(1);

			builder.SetCancelable(false);
			builder.SetPositiveButton(GetString(Resource.String.search), delegate
			{
				// The term is lowercased and trimmed here; DoSearchResult lowercases product names
				// to match.
				var searchedTerm = userInput.Text.ToLowerInvariant().Trim();

				DoSearchResult(searchedTerm);
			});

			builder.SetNegativeButton(GetString(Resource.String.cancel), delegate
			{
				
			});

			AlertDialog exitDialog = builder.Create();
			exitDialog.Show();
			exitDialog.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);
		}

		void DoSearchResult(string searchedTerm)
		{
			// Matches by substring, so an empty term matches the first line. A hit scrolls the
			// list to that line; a miss opens the product list with the term so a new product can
			// be picked for this order.
			OrderDetail df = order.Details.FirstOrDefault(x => x.Product.Name.ToLowerInvariant().Contains(searchedTerm));

			if (df != null)
			{
				SetViewToCurrentDetail(adapter.Lines, df);
				return;
			}

			var intent = new Intent(this, typeof(ProductListActivity));
			intent.PutExtra("orderId", order.OrderId);
			intent.PutExtra("productSearch", searchedTerm);
			intent.PutExtra("comingFromSearch", "yes");
			StartActivity(intent);
		}

		void ConsignmentOrderctivityLayoutViewCats_Click(object sender, EventArgs e)
		{
			RecordGAEvent("cats button");

			ShowCategoryActivity();
		}

		void ShowCategoryActivity()
		{
			using (var intent = new Intent(this, DataAccess.ActivityProvider.CreateActivity("CategoriesActivity").GetType()))
			{
				intent.PutExtra("orderId", order.OrderId);
				StartActivity(intent);
			}
		}

		void ConsignmentOrderctivityLayoutProd_Click(object sender, EventArgs e)
		{
			RecordGAEvent("View Products button");

			// A locked order shows a warning and opens nothing.
			if (order.Locked())
			{
				this.DisplayDialog(GetString(Resource.String.warning), GetString(Resource.String.presale_locked));
				return;
			}

			if (lastDetail == null)
			{
				ShowCategoryActivity();
				return;
			}

			using (var intent = new Intent(this, typeof(ProductListActivity)))
			{
				intent.PutExtra("CategoryId", lastDetail.Product.CategoryId);
				intent.PutExtra("orderId", order.OrderId);
				intent.PutExtra("productId", lastDetail.Product.ProductId);
				StartActivity(intent);
			}
		}

		void SetViewToCurrentDetail(OrderDetail detail)
		{
			List<OrderDetail> source = adapter.Lines;
			SetViewToCurrentDetail(source, detail);
        }

		// Looks the detail up by OrderDetailId in the adapter's own list, so the position matches
		// the rows as sorted and filtered. An unmatched detail leaves the view unchanged; a match
		// stores the position, reattaches the adapter and selects that row.
		void SetViewToCurrentDetail(List<OrderDetail> source, OrderDetail detail)
		{
			if (detail == null || source == null || source.Count == 0)
				return;

			int position = -1;

			for (int i = 0; i < source.Count; i++)
			{
				if (source[i].OrderDetailId == detail.OrderDetailId)
				{
					position = i;
					break;
				}
			}

			if (position != -1)
			{
				currentPosition = position;
				listView.Adapter = adapter;
				listView.SetSelection(position);
				adapter.NotifyDataSetChanged();
			}

		}

		// Same as above but matches the first line with the given product, so with several lines
		// for one product the earliest sorted line is chosen.
		void SetViewToCurrentProduct(List<OrderDetail> source, Product prod)
		{
			int position = -1;

			for (int i = 0; i < source.Count; i++)
			{
				if (source[i].Product.ProductId == prod.ProductId)
				{
					position = i;
					break;
				}
			}

			if (position != -1)
			{
				currentPosition = position;
				listView.Adapter = adapter;
				listView.SetSelection(position);
				adapter.NotifyDataSetChanged();
			}

		}

		protected override void OnNewIntent(Intent intent)
		{
			base.OnNewIntent(intent);

			var lastOrderDetailId = 0;

			var marketRefresh = false;
			// A refresh extra above 0 means the returned line is only reloaded and scrolled to,
			// not repriced or marked set.
			if (intent.Extras != null && intent.Extras.Get("refresh") != null)
			{
				marketRefresh = System.Convert.ToInt32(intent.Extras.Get("refresh").ToString()) > 0;
			}

			if (intent.Extras != null && intent.Extras.Get(lastDetailIdIntent) != null)
			{
				lastOrderDetailId = System.Convert.ToInt32(intent.Extras.Get(lastDetailIdIntent).ToString());
			}

			// Only a positive detail id counts as a return from a product screen; any other intent
			// is passed to handleDecodeData.
			if (lastOrderDetailId > 0)
			{
				lastDetail = order.Details.FirstOrDefault(x => x.OrderDetailId == lastOrderDetailId);

				if (!marketRefresh && lastDetail != null)
				{
					// The returned line takes the current price for this order, and its new
					// consignment price is set to match, so UpdateUI values it at that price once
					// it is updated.
					lastDetail.Price = Product.GetPriceForProduct(lastDetail.Product, order, false, false, true);
					lastDetail.ConsignmentNewPrice = lastDetail.Price;
					lastDetail.ConsignmentSet = true;
					order.Save();
				}

				// Rebuilding drops any filter left by a check dialog, so the line is found in the
				// full list.
				RefreshList();

				if (lastDetail != null)
				{
					SetViewToCurrentDetail(adapter.Lines, lastDetail);
				}
			}
			else
            {
                handleDecodeData(intent);
            }
		}

        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            MenuInflater.Inflate(Resource.Menu.menu_consignment, menu);
            return true;
        }
    }
}
