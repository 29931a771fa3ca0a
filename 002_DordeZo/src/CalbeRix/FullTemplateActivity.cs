/*
 * Shows an order as a template with one row per product, where each row holds sold, return,
 * damaged, counted and ordered quantities. OnCreate finds the order by the id in the intent extras
 * and binds the views. It sets the vendor flag and the button states, and shows either a projected
 * next ship date or the client's editable next service date. PrepareList rebuilds _details in
 * three passes: first the client's order history through FillList, then the order's own details,
 * then the projection's details as the Ordered line. PrepareList reads _projection and relatedIds,
 * so both must be set before it runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using DrameTia;
using Xamarin.Essentials;

namespace CalbeRix
{
	[Activity(Label ="@string/addSalesItems", MainLauncher = false, LaunchMode =Android.Content.PM.LaunchMode.SingleTop)]
	[IntentFilter(new[] { "elmetro.ordertemplate" }, Categories = new[] { Android.Content.Intent.CategoryDefault })]
	public partial class FullTemplateActivity : ElmetroScannerActivity
	{
		// Keys for the intent extras and this screen's action, which matches the IntentFilter on
		// the class; only orderIdIntent is read in OnCreate.
		const string orderIdIntent = "orderId";
		const string lastProductIdIntent = "lastProductIdIntent";
		const string changedInHistoryIntent = "changedInHistoryIntent";
		const string ourIntentAction = "elmetro.ordertemplate";

		Button _prodButton, _catsButton, _searchButton, _doneButton, _sendButton;
		TextView _clientName, _shipDate, _lines, _subtotal, _tax, _discount, _total, _totalQty;
		ListView _listView;
		Button nextServiceDateButton;
		// _order is the order being shown; _projection is a projected next order that supplies
		// each product's Ordered line and the next ship date, and is only set when
		// Config.GenerateProjection is on.
		Order _order, _projection;
        // The client's sales projection entry, or null; it drives the next service date button
        // when projections are not generated.
        ClientSalesProjection clientProjection;

		bool _isVendor;
		int lastProductId;
		bool oneDoc;
		// One LineStruct per product id, replaced by a new list on each PrepareList call.
		List<LineStruct> _details;

		ListAdapter adapter;
		Filter currentFilter;
		bool sent;
		DatePickerDialogFragment dialog;
		bool fromSend;

		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);

			InitializeActivity();

			// The id defaults to 0 when the extra is missing; the value goes through ToString and
			// Convert.ToInt32, so a numeric string and an int both work, while a non-numeric
			// string throws FormatException.
			var orderId = 0;
			if (Intent.Extras != null && Intent.Extras.Get(orderIdIntent) != null)
			{
				var s = Intent.Extras.Get(orderIdIntent).ToString();
				orderId = Convert.ToInt32(s);
			}

			// When no order matches, including the default id 0, the screen logs and leaves; the
			// return is needed because everything below dereferences _order.
			_order = Order.Orders.Where(x => x.OrderId == orderId).FirstOrDefault();

			if (_order == null)
			{
				var msg = "Not found order in Order Template";
				Logger.CreateLog(msg);
				GoBackToMainActivity();
				return;
			}

            // May be null when the client has no projection entry; the code below checks for null
            // before using it.
            clientProjection = ClientSalesProjection.List.FirstOrDefault(x => x.Client.ClientId == _order.Client.ClientId);

            UpdateTemplateName(_order);

			Logger.CreateLog("Activity full template with id: " + GetHashCode().ToString() + " for order id: " + _order.UniqueId);

			if (_order.Client.ExtraProperties != null)
			{
				// The vendor flag is set only when the first extra property named VENDOR (any
				// case) has the value YES (any case); for example ("vendor","yes") gives true and
				// ("Vendor","Y") leaves it false.
				var isVendoraux = _order.Client.ExtraProperties.Where(x => x.Item1.ToUpperInvariant() == "VENDOR").FirstOrDefault();
				if (isVendoraux != null)
				{
					if (isVendoraux.Item2.ToUpperInvariant() == "YES")
						_isVendor = true;
				}
			}

            _clientName.Text = _order.Client.ClientName;
            // seting wheather discount control should be visible
            if (!_order.Client.UseDiscount && !_order.Client.UseDiscountPerLine)
                _discount.Visibility = ViewStates.Invisible;

            // Dexed, voided or finished orders cannot gain products here, so the three picking
            // buttons are disabled; Done and Send are not affected.
            if (_order.Dexed || _order.Voided || _order.Finished)
            {
                _catsButton.Enabled = false;
                _prodButton.Enabled = false;
                _searchButton.Enabled = false;
            }

			// True only for a non-quote Order or Bill whose client allows one document; a Credit
			// or Return is always false.
			oneDoc = !_order.IsQuote && (_order.OrderType == OrderType.Order || _order.OrderType == OrderType.Bill) && _order.Client.AllowOneDoc;

			// For a non-presale order, Done replaces Send and the next-date row starts hidden; it
			// is shown again only when a projection is generated below.
			if (!_order.AsPresale)
			{
				var layoutNextDate = FindViewById<LinearLayout>(Resource.Id.layoutNextDate);
				layoutNextDate.Visibility = ViewStates.Gone;

				_sendButton.Visibility = ViewStates.Gone;
				_doneButton.Visibility = ViewStates.Visible;

                // Bills skip both next-date sections, and the next service date row is left in its
                // layout state.
                if (_order.OrderType != OrderType.Bill)
                {
                    var layoutNextServiceDate = FindViewById<LinearLayout>(Resource.Id.layoutNextServiceDate);
                    layoutNextServiceDate.Visibility = ViewStates.Gone;

					// The projection is built at most once per activity instance and never for an
					// order that is itself a projection; when no stored projection exists, the
					// next delivery is calculated instead.
					if (Config.GenerateProjection && _projection == null && !_order.IsProjection)
					{
						_projection = Order.GetProjectionForCustomer(_order.Client);

						if (_projection == null)
							_projection = Order.CalculateNextDeliveryOrder(_order.Client);

						layoutNextDate.Visibility = ViewStates.Visible;

						// DateTime.MinValue means no date, so the text keeps its layout default;
						// otherwise it reads as the label, the weekday name and the short date.
						if (_projection.ShipDate != DateTime.MinValue)
							_shipDate.Text = GetString(Resource.String.shipDate) + " " + _projection.ShipDate.DayOfWeek + " " + _projection.ShipDate.ToShortDateString();
					}
                    else if (!Config.GenerateProjection && clientProjection != null)
                    {
                        // The click handler is attached only in this case, so the button reacts
                        // only when projections are off and the client has a projection entry;
                        // with no date set it shows empty text.
                        layoutNextServiceDate.Visibility = ViewStates.Visible;
                        nextServiceDateButton = FindViewById<Button>(Resource.Id.nextServiceDateButton);
                        nextServiceDateButton.Click += NextServiceDateButton_Click;
                        nextServiceDateButton.Text = clientProjection.NextServiceDate != DateTime.MinValue ? clientProjection.NextServiceDate.ToShortDateString() : "";
                    }

				}
			}
			else
			{
                // The presale branch repeats the projection logic but never toggles
                // layoutNextDate.
                if (_order.OrderType != OrderType.Bill)
                {
                    var layoutNextServiceDate = FindViewById<LinearLayout>(Resource.Id.layoutNextServiceDate);
                    layoutNextServiceDate.Visibility = ViewStates.Gone;

					if (Config.GenerateProjection && _projection == null && !_order.IsProjection)
					{
						_projection = Order.GetProjectionForCustomer(_order.Client);

						if (_projection == null)
							_projection = Order.CalculateNextDeliveryOrder(_order.Client);

						if (_projection.ShipDate != DateTime.MinValue)
							_shipDate.Text = GetString(Resource.String.shipDate) + " " + _projection.ShipDate.DayOfWeek + " " + _projection.ShipDate.ToShortDateString();
					}
					else if(!Config.GenerateProjection && clientProjection != null)
                    {
                        layoutNextServiceDate.Visibility = ViewStates.Visible;
                        nextServiceDateButton = FindViewById<Button>(Resource.Id.nextServiceDateButton);
                        nextServiceDateButton.Click += NextServiceDateButton_Click;
                        nextServiceDateButton.Text = clientProjection.NextServiceDate != DateTime.MinValue ? clientProjection.NextServiceDate.ToShortDateString() : "";
                    }
				}

				// This runs after the projection block, so for presale orders the order's own ship
				// date, when set, overwrites the projected one in _shipDate.
				if (_order.ShipDate != DateTime.MinValue)
					_shipDate.Text = GetString(Resource.String.shipDate) + " " + _order.ShipDate.DayOfWeek + " " + _order.ShipDate.ToShortDateString();

				// Presale orders are finished with Send instead of Done.
				_sendButton.Visibility = ViewStates.Visible;
				_doneButton.Visibility = ViewStates.Gone;

			}

			// Called only after the visibility flags and _projection are settled, since those
			// decide how the screen is drawn.
			UpdateUi(true);
			SetActivityTitle();

			Intent.Dispose();
		}

        private void NextServiceDateButton_Click(object sender, EventArgs e)
        {
            // The picker opens on the stored next service date, or on tomorrow when none is set.
            DateTime selectedDate = clientProjection.NextServiceDate;

            if (selectedDate == DateTime.MinValue)
                selectedDate = DateTime.Today.AddDays(1);

            var dialog = new DatePickerDialogFragment(this, selectedDate);
            dialog.DateSet += (object sender1, EventArgs e1) =>
            {
                // The dialog passes the chosen DateTime as the sender, so it is cast back here.
                var date = (DateTime)sender1;
                SetNextServiceDate(date);
            };

            dialog.Show(FragmentManager, null);
        }

        void SetNextServiceDate(DateTime date)
        {
            // The recalculation runs on a thread-pool thread behind an indeterminate progress
            // dialog so the UI thread stays free; every view change is posted back through
            // RunOnUiThread.
            ProgressDialog progress = ProgressDialog.Show(this, GetString(Resource.String.wait), "Calculating sales projection", true);
            System.Threading.ThreadPool.QueueUserWorkItem(stt =>
            {
                try
                {
                    clientProjection.SetNextServiceDate(date);
                }
                catch (Exception ex)
                {
                    // On failure the error is tracked and a dialog is shown; the finally block
                    // still runs, so the progress dialog is hidden and the button and list refresh
                    // whether the call failed or not.
                    TrackError(ex);
                    RunOnUiThread(() => {
                        progress.Hide();
                        this.DisplayDialog(GetString(Resource.String.error), "Error calculating the sales projection for the next service date");
                    });
                }
                finally
                {
                    RunOnUiThread(() => {
                        progress.Hide();
                        // The date is read back from clientProjection, so the button shows
                        // whatever value it holds after the call, not necessarily the picked date.
                        nextServiceDateButton.Text = clientProjection.NextServiceDate != DateTime.MinValue ? clientProjection.NextServiceDate.ToShortDateString() : "";
                        adapter.NotifyDataSetChanged();
                    });
                }
            });
        }

        // OnCreate calls this after UpdateTemplateName, so it replaces that title for Order,
        // Credit and Return types; any other type, such as Bill, keeps the earlier title.
        void SetActivityTitle()
        {
            if (_order.OrderType == OrderType.Order)
            {
                if (_order.AsPresale)
                {
                    if (_order.IsQuote)
                        SetTitle(Resource.String.label_presale_quote);
                    else
                        SetTitle(Resource.String.order_preorder);
                }
                else
                    SetTitle(Resource.String.order_order);
            }
            else if (_order.OrderType == OrderType.Credit)
            {
                if (_order.AsPresale)
                {
                    SetTitle(Resource.String.returnCredit);
                }
                else
                {
                    SetTitle(Resource.String.return_credit);
                }
            }
            else if (_order.OrderType == OrderType.Return)
            {
                if (_order.AsPresale)
                {
                    SetTitle(Resource.String.preReturn);
                }
                else
                {
                    SetTitle(Resource.String.task_return);
                }
            }
        }

		void InitializeActivity()
		{
			// Must run before any view field is used, which is why OnCreate calls it first.
			SetContentView(Resource.Layout.newFullTemplate);

			_prodButton = FindViewById<Button>(Resource.Id.prodButton);
			_catsButton = FindViewById<Button>(Resource.Id.catsButton);
			_searchButton = FindViewById<Button>(Resource.Id.searchButton);
			_doneButton = FindViewById<Button>(Resource.Id.doneButton);
			_sendButton = FindViewById<Button>(Resource.Id.sendButton);

			_clientName = FindViewById<TextView>(Resource.Id.clientName);
			_lines = FindViewById<TextView>(Resource.Id.lines);
			_subtotal = FindViewById<TextView>(Resource.Id.subtotal);
			_tax = FindViewById<TextView>(Resource.Id.tax);
			_discount = FindViewById<TextView>(Resource.Id.discount);
			_total = FindViewById<TextView>(Resource.Id.total);
			_listView = FindViewById<ListView>(Resource.Id.td_list);
			_totalQty = FindViewById<TextView>(Resource.Id.td_totalItems);
			_shipDate = FindViewById<TextView>(Resource.Id.shipDate);

			_prodButton.Click += ProdButton_Click;
			_catsButton.Click += CatButton_Click;
			_doneButton.Click += DoneButton_Click;
			_searchButton.Click += SearchButton_Click;
			_sendButton.Click += SendButton_Click;

            // When prices are hidden, all money totals are removed from the layout; OnCreate may
            // later set _discount to Invisible, which does not show it again.
            if (Config.HidePriceInTransaction)
            {
                _subtotal.Visibility = ViewStates.Gone;
                _tax.Visibility = ViewStates.Gone;
                _discount.Visibility = ViewStates.Gone;
                _total.Visibility = ViewStates.Gone;
            }
        }

		void UpdateTemplateName(Order order)
		{
			// Presale quote orders get the quote title and every other order gets the
			// add-sales-items title.
			if (_order.AsPresale && _order.OrderType == OrderType.Order && _order.IsQuote)
				SetTitle(Resource.String.order_quote);
			else
				SetTitle(Resource.String.addSalesItems);
		}

		void PrepareList()
		{
			_details = new List<LineStruct>();

			// Unlike FillList, this takes the client's whole history, newest first, so Previous
			// comes from the most recent New_Qty.
			var historyForClient = OrderHistory.History.Where(x => x.ClientId == _order.Client.ClientId)
					.OrderByDescending(x => x.When).ToList();

			FillList();

			// Collects the ids that other details point to through RelatedOrderDetail; values of 0
			// or below mean no link, and each id is added once.
			foreach (var item in _order.Details)
			{
				if (item.RelatedOrderDetail > 0 && !relatedIds.Contains(item.RelatedOrderDetail))
					relatedIds.Add(item.RelatedOrderDetail);
			}

			foreach (var item in _order.Details)
			{
				var isRelatedItem = relatedIds.Contains(item.OrderDetailId);

				// Products are matched by id, so all details for one product merge into a single
				// LineStruct.
				var detail = _details.FirstOrDefault(x => x.Product.ProductId == item.Product.ProductId);
				if (detail == null)
				{
					detail = new LineStruct() { Product = item.Product };

					// A product flag is true only when the UDF value is exactly "1"; a missing or
					// empty value, or "true", gives false.
					var cntstr = DataAccess.GetSingleUDF("countRequired", item.Product.ExtraPropertiesAsString);
					detail.CountRequired = !String.IsNullOrEmpty(cntstr) && cntstr == "1" ? true : false;

					var dumprs = DataAccess.GetSingleUDF("dumpRequired", item.Product.ExtraPropertiesAsString);
					detail.DumpRequired = !String.IsNullOrEmpty(dumprs) && dumprs == "1" ? true : false;

					var retuirs = DataAccess.GetSingleUDF("returnRequired", item.Product.ExtraPropertiesAsString);
					detail.ReturnRequired = !String.IsNullOrEmpty(retuirs) && retuirs == "1" ? true : false;

					// NextDeliveryRequired is read only for non-presale orders that have a
					// projection; otherwise it keeps its default.
					if (_projection != null && !_order.AsPresale)
					{
						var delrs = DataAccess.GetSingleUDF("nextDeliveryRequired", item.Product.ExtraPropertiesAsString);
						detail.NextDeliveryRequired = !String.IsNullOrEmpty(delrs) && delrs == "1" ? true : false;
					}

					var invstr = DataAccess.GetSingleUDF("invoiceRequired", item.Product.ExtraPropertiesAsString);
					detail.InvoiceRequired = !String.IsNullOrEmpty(invstr) && invstr == "1" ? true : false;

					_details.Add(detail);
				}
				else if (isRelatedItem)
				{
					// A related detail for a product that already has a row adds its quantity to
					// the matching line instead of replacing it; for example, Sold at 2 plus a
					// related sale of 3 gives 5. Credit goes to Damaged or Returns by the damaged
					// flag. The continue then skips the history and slot steps.
					if (item.IsCredit)
					{
						if (item.Damaged)
							detail.Damaged.Qty += item.Qty;
						else
							detail.Returns.Qty += item.Qty;
					}
					else
					{
						detail.Sold.Qty += item.Qty;
					}

					continue;
				}

				// Marking the line detail as a related one
				detail.IsRelatedLine = isRelatedItem;

				// The history list is sorted newest first, so this is the most recent entry for
				// the product.
				var history = historyForClient.FirstOrDefault(x => x.ProductId == item.Product.ProductId);
				if (history != null)
				{
					detail.Previous = Convert.ToSingle(history.New_Qty);
				}

				// A credit detail that is damaged and has countedQty goes to Counted, other
				// damaged credits go to Damaged, other credits go to Returns, and everything else
				// goes to Sold; a later non-related detail for the same product replaces that
				// slot.
				var line = item.CreateLineBasedOnOrderDetail();
				line.IsRelatedItem = isRelatedItem;
				if (line.IsCredit)
				{
					// A Damaged line with a counted qty is a counted item
					if (line.Damaged)
					{
						// This is a substring test on ExtraFields, and the line's Qty is then
						// overwritten from the countedQty UDF only when that value is non-empty; a
						// non-numeric value throws from Convert.ToSingle.
						if ((item.ExtraFields ?? "").Contains("countedQty"))
						{
							detail.Counted = line;
							// Need to update the qty of the item
							var strQty = DataAccess.GetSingleUDF("countedQty", detail.Counted.OrderDetail.ExtraFields);
							if (!string.IsNullOrEmpty(strQty))
								detail.Counted.Qty = Convert.ToSingle(strQty);
						}
						else
						{
							detail.Damaged = line;
						}
					}
					else
					{
						detail.Returns = line;
					}
				}
				else
				{
					detail.Sold = line;
				}

				// Any slot still empty gets a fresh line from CreateLine, so all five slots are
				// set once the detail is processed; Ordered uses the same arguments as Sold.
				if (detail.Sold == null)
				{
					detail.Sold = CreateLine(item.Product, false, false);
				}

				if (detail.Returns == null)
				{
					detail.Returns = CreateLine(item.Product, true, false);
				}

				if (detail.Damaged == null)
				{
					detail.Damaged = CreateLine(item.Product, true, true);
				}

				if (detail.Counted == null)
				{
					detail.Counted = CreateLine(item.Product, true, true, true);
				}

				if (detail.Ordered == null)
				{
					detail.Ordered = CreateLine(item.Product, false, false);
				}
			}

			// Each projection detail becomes the product's Ordered line, replacing any existing
			// one; products found only in the projection get a new row with the four other slots
			// and the flags, but no Previous value.
			if (_projection != null)
			{
				foreach (var item in _projection.Details)
				{
					var detail = _details.FirstOrDefault(x => x.Product.ProductId == item.Product.ProductId);
					if (detail == null)
					{
						detail = new LineStruct() { Product = item.Product };
						detail.Sold = CreateLine(item.Product, false, false);
						detail.Returns = CreateLine(item.Product, true, false);
						detail.Damaged = CreateLine(item.Product, true, true);
						detail.Counted = CreateLine(item.Product, true, true, true);

						var cntstr = DataAccess.GetSingleUDF("countRequired", item.Product.ExtraPropertiesAsString);
						detail.CountRequired = !String.IsNullOrEmpty(cntstr) && cntstr == "1" ? true : false;

						var dumprs = DataAccess.GetSingleUDF("dumpRequired", item.Product.ExtraPropertiesAsString);
						detail.DumpRequired = !String.IsNullOrEmpty(dumprs) && dumprs == "1" ? true : false;

						var retuirs = DataAccess.GetSingleUDF("returnRequired", item.Product.ExtraPropertiesAsString);
						detail.ReturnRequired = !String.IsNullOrEmpty(retuirs) && retuirs == "1" ? true : false;

						if (_projection != null && !_order.AsPresale)
						{
							var delrs = DataAccess.GetSingleUDF("nextDeliveryRequired", item.Product.ExtraPropertiesAsString);
							detail.NextDeliveryRequired = !String.IsNullOrEmpty(delrs) && delrs == "1" ? true : false;
						}

						var invstr = DataAccess.GetSingleUDF("invoiceRequired", item.Product.ExtraPropertiesAsString);
						detail.InvoiceRequired = !String.IsNullOrEmpty(invstr) && invstr == "1" ? true : false;

						_details.Add(detail);
					}

					detail.Ordered = item.CreateLineBasedOnOrderDetail();
				}
			}
		}

		void FillList()
		{
			// Uses the client's history from the last DaysOfProjectionInTemplate days when that
			// setting is positive, otherwise all of it, newest first.
			List<OrderHistory> historyForClient = null;
			if (Config.DaysOfProjectionInTemplate > 0)
			{
				var fromDate = DateTime.Now.AddDays(-Config.DaysOfProjectionInTemplate);
				historyForClient = OrderHistory.History.Where(x => x.ClientId == _order.Client.ClientId && x.When > fromDate)
					.OrderByDescending(x => x.When).ToList();
			}
			else
				historyForClient = OrderHistory.History.Where(x => x.ClientId == _order.Client.ClientId)
					.OrderByDescending(x => x.When).ToList();

			// With no history in range, FillFromExternalInvoice is used instead and nothing else
			// is added here.
			if (historyForClient.Count == 0)
			{
				FillFromExternalInvoice();
				return;
			}

			// Only products visible to the client are kept; later history entries for a product
			// already in _details are skipped, so Previous comes from the newest one. For example,
			// entries with New_Qty 4 (newer) and 6 give 4.
			var productsForCust = Product.GetProductVisibleToClient(_order.Client);
			foreach (var item in historyForClient)
			{
				if (!productsForCust.Contains(item.Product))
					continue;

				var detail = _details.FirstOrDefault(x => x.Product.ProductId == item.ProductId);
				if (detail == null)
				{
					// An unknown product id is skipped, and related products never get a row of
					// their own.
					var product = Product.Find(item.ProductId);
					if (product != null)
					{
						if (product.IsRelatedProduct)
							continue;

						detail = new LineStruct { Product = product };
						detail.Sold = CreateLine(product, false, false);
						detail.Returns = CreateLine(product, true, false);
						detail.Damaged = CreateLine(product, true, true);
						detail.Counted = CreateLine(product, true, true, true);

						detail.Ordered = CreateLine(product, false, false);
						detail.Previous = Convert.ToSingle(item.New_Qty);

						var cntstr = DataAccess.GetSingleUDF("countRequired", product.ExtraPropertiesAsString);
						detail.CountRequired = !String.IsNullOrEmpty(cntstr) && cntstr == "1" ? true : false;

						var dumprs = DataAccess.GetSingleUDF("dumpRequired", product.ExtraPropertiesAsString);
						detail.DumpRequired = !String.IsNullOrEmpty(dumprs) && dumprs == "1" ? true : false;

						var retuirs = DataAccess.GetSingleUDF("returnRequired", product.ExtraPropertiesAsString);
						detail.ReturnRequired = !String.IsNullOrEmpty(retuirs) && retuirs == "1" ? true : false;

						if (_projection != null && !_order.AsPresale)
						{
							var delrs = DataAccess.GetSingleUDF("nextDeliveryRequired", product.ExtraPropertiesAsString);
							detail.NextDeliveryRequired = !String.IsNullOrEmpty(delrs) && delrs == "1" ? true : false;

						}

						var invstr = DataAccess.GetSingleUDF("invoiceRequired", product.ExtraPropertiesAsString);
						detail.InvoiceRequired = !String.IsNullOrEmpty(invstr) && invstr == "1" ? true : false;

						_details.Add(detail);
					}
				}
			}
		}
	}
}
