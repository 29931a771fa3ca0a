/*
 * Drives the options menu of an order screen that works on two linked orders at once, `_order` and
 * `_credit`. OnCreateOptionsMenu inflates one of two menu resources depending on whether the order
 * is a presale, and OnPrepareOptionsMenu then shows or hides items from order state and Config
 * flags. OnOptionsItemSelected routes each item id to a handler, many of which open AlertDialogs
 * whose OK callbacks change `_order` (and often `_credit`), call Save and refresh through
 * UpdateUi. Search, filter and reset work on the line list: FilterList rebuilds `adapter` from
 * `_details`, and an in-list search reads that same adapter. Printing and emailing first give
 * presale orders a printed id if they lack one.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;
using Android.Views;
using Android.Widget;
using DrameTia;
using static DrameTia.DataAccess;
using Plugin.Media;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Locations;
using Android.Views.Animations;
using Android.Views.InputMethods;
using Android.Text;
using Android.Text.Method;
using Android.Support.V4.App;

namespace CalbeRix
{
    public partial class SuperOrderTemplateActivity : ElmetroScannerActivity, Android.App.DatePickerDialog.IOnDateSetListener
	{
        /// <summary>
        /// Shows a one-line search dialog with a radio choice of where to look. On OK, the store
        /// option searches the whole product catalog and opens a product list, while the other
        /// option searches only lines in the current adapter and jumps to a match.
        /// </summary>
        void SearchButton_Click(object sender, EventArgs e)
		{
			RecordGAEvent("FullTemplate search button");

			LayoutInflater inflater = LayoutInflater.From(this);
			View searchOptions = inflater.Inflate(Resource.Layout.SearchOptions, null);

			var builder = new AlertDialog.Builder(this);
			builder.SetView(searchOptions);
			builder.SetTitle(GetString(Resource.String.search));

			RadioGroup searchIn = searchOptions.FindViewById<RadioGroup>(Resource.Id.bodyRadioGroup);
			EditText userInput = searchOptions.FindViewById<EditText>(Resource.Id.editUserInput);
			userInput.Text = "";
			userInput.SetLines(1);
			userInput.SetMinLines(1);
			userInput.SetMaxLines(1);

			builder.SetCancelable(false);
			builder.SetPositiveButton(GetString(Resource.String.ok), (sender1, e1) =>
			{
				// The term is lowercased and trimmed once. Product names are lowercased before
				// comparing, so " Milk " finds "MILK BAR". UPCs are compared as stored.
				var upper = userInput.Text.ToLowerInvariant().Trim();

				// Any id other than bodyRadioInStore falls to the else branch, including -1 when
				// no radio button is checked.
				var idSelected = searchIn.CheckedRadioButtonId;

				if (idSelected == Resource.Id.bodyRadioInStore)
				{
					// Catalog matches with CategoryId 0 are dropped before DoSearch sees them.
					DoSearch(upper, Product.Products.Where(x => ((x.Name.ToLowerInvariant().IndexOf(upper) != -1 || x.Upc.Contains(upper)) && x.CategoryId != 0)).ToList(), false);
				}
				else
				{
					// Only lines in the current adapter are searched, so an active filter from
					// FilterList narrows what can be found here.
					DoSearch(upper, adapter.Source.Where(x => (x.Product.Name.ToLowerInvariant().IndexOf(upper) != -1 || x.Product.Upc.Contains(upper))).Select(x => x.Product).ToList(), true);
				}
			});

			builder.SetNegativeButton(GetString(Resource.String.cancel), (sender1, e1) => { });
			var dialog = builder.Create();

			// The T123 holder in the input's Tag pairs the dialog with its EditText, so code that
			// gets the EditText can reach the dialog.
			var holder = new T123() { Dialog = dialog, EditText = userInput };
			userInput.Tag = holder;
			dialog.Show();
			// Called after Show so the window exists and the keyboard opens with the dialog.
			dialog.Window.SetSoftInputMode(SoftInput.StateVisible);
		}
		
		/// <summary>
		/// With no matches, DoSearch shows a not-found dialog. For an in-list search it moves the
		/// view to the first match only, even when several lines matched. Otherwise it opens
		/// ProductListActivity with the order id, the search term and a "comingFromSearch" flag.
		/// </summary>
		void DoSearch(string searchedTerm, List<Product> products, bool inTransaction)
		{
			if (products.Count() == 0)
			{
                DisplayDialog(GetString(Resource.String.not_found), GetString(Resource.String.product_not_found));
                return;
			}

			if (inTransaction)
			{
				var first = products.First();
				SetViewToCurrentProduct(adapter.Source, first);
				return;
			}

			Intent intent = new Intent(this, ActivityProvider.CreateActivity("ProductListActivity").GetType());
			intent.PutExtra(orderIdIntent, _order.OrderId);
			intent.PutExtra("productSearch", searchedTerm);
			intent.PutExtra("comingFromSearch", "yes");
			StartActivity(intent);
		}

		public override bool OnCreateOptionsMenu(IMenu menu)
		{
			// With no order yet, true is returned without inflating anything, so the menu stays
			// empty.
			if (_order == null)
				return true;

			if (_order.AsPresale)
				MenuInflater.Inflate(Resource.Menu.presaleordertemplatecarolinamenu, menu);
			else
				MenuInflater.Inflate(Resource.Menu.ordertemplatecarolinamenu, menu);

			IMenuItem item = menu.FindItem(Resource.Id.ordertemplatemenu_cameraoption);
			// The camera item is visible only when the configured scanner is Datalogic.
			if (item != null)
				item.SetVisible(Config.ScannerToUse == ScanType.Datalogic);

			item = menu.FindItem(Resource.Id.ordertemplatemenu_movetostep1);
			if (item != null)
				item.SetVisible(true);

			item = menu.FindItem(Resource.Id.ordertemplatemenu_reset);
			if (item != null)
				item.SetVisible(true);

			return true;
		}

		/// <summary>
		/// Runs each time the menu is about to show, so visibility follows the current order state.
		/// Every FindItem result is null-checked, so ids missing from whichever menu resource was
		/// inflated are skipped.
		/// </summary>
		public override bool OnPrepareOptionsMenu(IMenu menu)
		{
			base.OnPrepareOptionsMenu(menu);

			if (_order == null)
				return true;

			bool finished = _order.Finished;

			bool usediscount = _order.Client.UseDiscount;

			if (_order.AsPresale)
			{
				var item = menu.FindItem(Resource.Id.ordertemplatemenu_presalediscount);
				if (item != null)
					item.SetVisible(usediscount);

				item = menu.FindItem(Resource.Id.ordertemplatemenu_presalepo);
				if (item != null)
				{
					// The PO item is visible for Bill orders or when Config.SetPO is on. For Bill
					// orders it is also renamed to the bill number title.
					item.SetVisible(_order.OrderType == OrderType.Bill || Config.SetPO);

					if (_order.OrderType == OrderType.Bill)
						item.SetTitle(GetString(Resource.String.billnumber));
				}

				item = menu.FindItem(Resource.Id.ordertemplatemenu_presaleprint);
				if (item != null)
					item.SetVisible(Config.PrinterAvailable);

				item = menu.FindItem(Resource.Id.ordertemplatemenu_presaleshipvia);
				if (item != null)
					item.SetVisible(Config.ShowShipVia);

                item = menu.FindItem(Resource.Id.ordertemplatemenu_signatureoption);
                if (item != null)
                {
                    item.SetVisible(false);
                }

                item = menu.FindItem(Resource.Id.ordertemplatemenu_signature);
                if (item != null)
                {
                    item.SetVisible(false);
                }

                item = menu.FindItem(Resource.Id.ordertemplatemenu_presaledelete);
				if (item != null)
					item.SetVisible(!_order.IsProjection);

				item = menu.FindItem(Resource.Id.ordertemplatemenu_presalesendpresale);
				if (item != null)
					item.SetVisible(false);
			}
			else
			{
				var item = menu.FindItem(Resource.Id.ordertemplatemenu_discount);
				if (item != null)
					item.SetVisible(!finished && usediscount);

				item = menu.FindItem(Resource.Id.ordertemplatemenu_addcomment);
				if (item != null)
					item.SetVisible(!finished);

				item = menu.FindItem(Resource.Id.ordertemplatemenu_po);
				if (item != null)
				{
					item.SetVisible((_order.OrderType == OrderType.Bill || Config.SetPO) && !finished);

					if (_order.OrderType == OrderType.Bill)
						item.SetTitle(GetString(Resource.String.billnumber));
				}

				item = menu.FindItem(Resource.Id.ordertemplatemenu_payment);
				if (item != null)
				{
					// A payment counts as existing when any InvoicePayment's OrderId string
					// contains this order's UniqueId as a substring, so a record listing several
					// order ids still matches.
					var field = InvoicePayment.List.FirstOrDefault(x => x.OrderId != null && x.OrderId.IndexOf(_order.UniqueId) >= 0);
					// The payment item needs a finished order, no matching payment, and prices not
					// hidden. All three must hold.
					item.SetVisible(finished && field == null && !Config.HidePriceInTransaction);
				}

				item = menu.FindItem(Resource.Id.ordertemplatemenu_presaledetelelineordertemplatecarolina);
				if (item != null)
					item.SetVisible(!finished);

				// This second lookup of the same id runs after the one above, so the item ends
				// hidden in every non-presale case.
				item = menu.FindItem(Resource.Id.ordertemplatemenu_presaledetelelineordertemplatecarolina);
				if (item != null)
					item.SetVisible(false);

				// This overrides the earlier !finished visibility, leaving add-comment hidden.
				item = menu.FindItem(Resource.Id.ordertemplatemenu_addcomment);
				if (item != null)
				{
					item.SetVisible(false);
				}

				item = menu.FindItem(Resource.Id.ordertemplatemenu_filter1);
				if (item != null)
				{
					// The "Added" filter is offered only when Config.LeftOrderTemplateEmpty is
					// off.
					item.SetVisible(!Config.LeftOrderTemplateEmpty);
				}
			}

			var editClient = menu.FindItem(Resource.Id.ordertemplatemenu_editclient);
			if (editClient != null)
                editClient.SetVisible(false);

            IMenuItem selectCompany = menu.FindItem(Resource.Id.ordertemplatemenu_selectcompany);
			if (selectCompany != null)
			{
				// Company selection appears only when more than one company is loaded.
				selectCompany.SetVisible(CompanyInfo.Companies.Count > 1);
			}

			IMenuItem comments = menu.FindItem(Resource.Id.ordertemplatemenu_comments);
			if (comments != null)
			{
				comments.SetVisible(false);
			}

			IMenuItem lsp = menu.FindItem(Resource.Id.action_menu_lsp);
			if (lsp != null)
			{
				lsp.SetVisible(Config.LspInAllLines);
			}

			IMenuItem viewImages = menu.FindItem(Resource.Id.action_menu_images);
			if (viewImages != null)
			{
				viewImages.SetVisible(Config.CaptureImages);
			}

			// Runs after the LspInAllLines setting above, so the lsp item always ends hidden.
			lsp = menu.FindItem(Resource.Id.action_menu_lsp);
			if (lsp != null)
			{
				lsp.SetVisible(false);
			}

			return true;
		}

		/// <summary>
		/// Percent discounts are stored as a fraction and shown times 100. A stored 0.15 is
		/// displayed as 15, and typing 15 stores 0.15. Amount discounts are stored as typed, and OK
		/// rejects any amount above OrderTotalCost.
		/// </summary>
		private void AskForOrderDiscount(DiscountType e)
		{
			var builder = new AlertDialog.Builder(this);
			builder.SetMessage(String.Format(GetString(Resource.String.order_discount_invoice), e.ToString(this)));
			builder.SetTitle(GetString(Resource.String.discount_upper));

			EditText edit = new EditText(this);
			// The field is prefilled only when a discount already exists. In that case the text is
			// selected, so typing replaces it.
			if (_order.DiscountAmount > 0)
			{
				var amount = _order.DiscountAmount;
				if (_order.DiscountType == DiscountType.Percent)
					amount *= 100;

                edit.Text = amount.ToString(CultureInfo.CurrentCulture);
				edit.SetSelectAllOnFocus(true);
				edit.SelectAll();
			}
			edit.InputType = Android.Text.InputTypes.ClassNumber | Android.Text.InputTypes.NumberFlagDecimal;
			builder.SetView(edit);


			builder.SetPositiveButton(GetString(Resource.String.ok), (sender1, e1) =>
			{
				var s = edit.Text;
				try
				{
                    // Convert.ToSingle parses with the current culture. Text that doesn't parse
                    // throws, and the empty catch swallows it, so the dialog closes with nothing
                    // changed.
                    var value = Convert.ToSingle(s);

                    if (e == DiscountType.Percent)
					{
						_order.DiscountAmount = value / 100;
						_order.DiscountType = DiscountType.Percent;
					}
					else
					{
						if (value > _order.OrderTotalCost())
						{
                            DisplayDialog(GetString(Resource.String.error), GetString(Resource.String.amount_greater_than_order));
							return;
						}

						// DiscountAmount and DiscountType are set on `_order` before the reason
						// dialog opens. Save and UpdateUi run only from that dialog's OK button.
						_order.DiscountAmount = value;
						_order.DiscountType = DiscountType.Amount;
					}
					
					var builder1 = new AlertDialog.Builder(this);
					builder1.SetMessage(GetString(Resource.String.discount_reason));
					builder1.SetTitle(GetString(Resource.String.discount_reason));


					EditText edit123 = new EditText(this);
					edit123.Text = _order.DiscountComment ?? string.Empty;
					builder1.SetView(edit123);
					builder1.SetPositiveButton(GetString(Resource.String.ok), (sender221, e1222) =>
					{
						var s1 = edit123.Text;

						_order.DiscountComment = s1;
						_order.Save();

						UpdateUi(false);
					});
					builder1.SetNegativeButton(GetString(Resource.String.cancel), (sender122, e122) => { });
					
					builder1.SetCancelable(false);
					var dialog1 = builder1.Create();
					dialog1.Show();
					dialog1.Window.SetSoftInputMode(SoftInput.StateVisible);
				}
				catch
                {
				}
			});

			builder.SetNegativeButton(GetString(Resource.String.cancel), (sender1, e1) => { });
			builder.SetCancelable(false);
			var dialog = builder.Create();
			dialog.Show();
			dialog.Window.SetSoftInputMode(SoftInput.StateVisible);
		}

		/// <summary>
		/// PrintDocument calls this with a copy count. Each copy prints the order and then the
		/// credit, and printing stops at the first failure. A count of 2 makes up to four
		/// PrintOrder calls. Returns the error text on failure, or string.Empty when every call
		/// succeeded.
		/// </summary>
		string PrintBatch(int number)
		{
			IPrinter printer = PrinterProvider.CurrentPrinter();

			bool printed = true;
			// Presale orders with no printed id get one from the invoice id provider before
			// printing, and it is saved, so every copy shows the same number.
			if (_order.AsPresale && Config.GeneratePresaleNumber && string.IsNullOrEmpty(_order.PrintedOrderId))
			{
				_order.PrintedOrderId = InvoiceIdProvider.CurrentProvider().GetId(_order);
				_order.Save();
			}
			if (_credit.AsPresale && Config.GeneratePresaleNumber && string.IsNullOrEmpty(_credit.PrintedOrderId))
			{
				_credit.PrintedOrderId = InvoiceIdProvider.CurrentProvider().GetId(_credit);
				_credit.Save();
			}

			for (int i = 0; i < number; i++)
			{
				if (!printer.PrintOrder(_order, !_order.Finished))
				{
					printed = false;
					break;
				}
				if (!printer.PrintOrder(_credit, !_credit.Finished))
				{
					printed = false;
					break;
				}
			}

			if (!printed)
			{
                return GetString(Resource.String.error_print_invoice);
            }

			return string.Empty;
		}

		public override bool OnOptionsItemSelected(IMenuItem item)
		{
			// The search item is consumed here without further action.
			if (item.ItemId == Resource.Id.ordertemplatemenu_search)
			{
				return true;
			}

			if (item.ItemId == Android.Resource.Id.Home)
			{
				// The toolbar Home button is handled as a Back key press.
				return OnKeyDown(Keycode.Back, null);
			}

			if (item.ItemId == Resource.Id.ordertemplatemenu_cameraoption)
			{
				GotoBarcodeReader();
				return true;
			}

			if (item.ItemId == Resource.Id.ordertemplatemenu_presaleprint)
			{
				// PrintBatch is passed as a callback with one copy. PrinterProvider decides when
				// it runs.
				PrinterProvider.PrintDocument(this, new Func<int, string>(PrintBatch), 1);

				return true;
			}

			if (item.ItemId == Resource.Id.ordertemplatemenu_presaledelete)
			{
				RecordGAEvent("menu option delete");

                DisplayDialog(GetString(Resource.String.error), GetString(Resource.String.delete_order_confirmation), false, GetString(Resource.String.yes_upper), GetString(Resource.String.no_upper),

					new EventHandler<DialogClickEventArgs>((b, c) =>
					{
						// On "yes", the route is updated for presales. The order's batch is
						// deleted if it exists, both orders are deleted, and the saved
						// ActivityState for this screen is removed before the activity finishes.
						if (_order.AsPresale)
							UpdateRoute(false);

						var batch = Batch.List.FirstOrDefault(x => x.Id == _order.BatchId);
						if (batch != null)
							batch.Delete();

						_order.Delete();
						_credit.Delete();

						var selected = ActivityState.GetState(this.GetType().FullName);
						if (selected != null)
							ActivityState.RemoveState(selected);

						Finish();
					}), null);


				return true;
			}

			if (item.ItemId == Resource.Id.ordertemplatemenu_newpresalesignature)
			{
				RecordGAEvent("menu option signature");

				Intent intent = new Intent(this, typeof(OrderSignatureActivity));
				intent.PutExtra("ordersId", _order.OrderId.ToString());
				StartActivity(intent);
				return true;
			}

			if (item.ItemId == Resource.Id.ordertemplatemenu_presalepo || item.ItemId == Resource.Id.ordertemplatemenu_po)
			{
				RecordGAEvent("menu option PO number");
				GetPONumber();
				return true;
			}

			if (item.ItemId == Resource.Id.ordertemplatemenu_discount || item.ItemId == Resource.Id.ordertemplatemenu_presalediscount)
			{
				// With a discount already set, the type question is skipped and the existing type
				// is edited. Otherwise the list position picks the type: 1 is percent, 0 is
				// amount.
				if (_order.DiscountAmount > 0)
					AskForOrderDiscount(_order.DiscountType);
				else
				{
					RecordGAEvent("menu option Discount");

					var builder = new AlertDialog.Builder(this);
					builder.SetTitle(GetString(Resource.String.discount_type));
					builder.SetItems(new string[] { GetString(Resource.String.amount_upper), GetString(Resource.String.percent_upper) }, new EventHandler<DialogClickEventArgs>((sender, e) =>
					{
						AskForOrderDiscount(e.Which == 1 ? DiscountType.Percent : DiscountType.Amount);
					}));
					builder.SetNegativeButton(GetString(Resource.String.cancel), (b, c) =>
					{
					});
					builder.SetCancelable(false);
					var dialog = builder.Create();
					dialog.Show();
				}

				return true;
			}

			if (item.ItemId == Resource.Id.ordertemplatemenu_comments || item.ItemId == Resource.Id.ordertemplatemenu_presalecomment)
			{
				RecordGAEvent("menu option Add Comment");
				ShowCommentsDialog();
				return true;
			}

			if (item.ItemId == Resource.Id.ordertemplatemenu_emailoption || item.ItemId == Resource.Id.ordertemplatemenu_presalesendbyemail)
			{
				RecordGAEvent("menu option Send by email");

				// This is the same printed-id step as PrintBatch, so the emailed PDF carries the
				// presale number.
				if (_order.AsPresale && Config.GeneratePresaleNumber && string.IsNullOrEmpty(_order.PrintedOrderId))
				{
					_order.PrintedOrderId = InvoiceIdProvider.CurrentProvider().GetId(_order);
					_order.Save();
				}
				if (_credit.AsPresale && Config.GeneratePresaleNumber && string.IsNullOrEmpty(_credit.PrintedOrderId))
				{
					_credit.PrintedOrderId = InvoiceIdProvider.CurrentProvider().GetId(_credit);
					_credit.Save();
				}

				List<Order> orders = new List<Order>();
				orders.Add(_order);
				orders.Add(_credit);

				PdfHelper.SendOrdersByEmail(orders, this);

				return true;
			}

			if (item.ItemId == Resource.Id.ordertemplatemenu_presaledate)
			{
				RecordGAEvent("menu option Ship date");
				// fromSend = false tells the SetShipDate callback to only store the date, not send
				// the order.
				fromSend = false;
				SetShipDate();
				return true;
			}

			if (item.ItemId == Resource.Id.ordertemplatemenu_presalesendpresale)
			{
				RecordGAEvent("menu option send order");

				// Sending is refused only when the order and the credit together have no lines.
				// One empty side is allowed.
				if (_order.Details.Count + _credit.Details.Count == 0)
				{
                    DisplayDialog(GetString(Resource.String.error), GetString(Resource.String.empty_order_message));
					return true;
				}

				this.SendOrders();

				return true;
			}

			if (item.ItemId == Resource.Id.ordertemplatemenu_editclient)
			{
				Intent intent = new Intent(this, typeof(EditClientActivity));
				intent.PutExtra("clientIdIntent", _order.Client.ClientId);
				StartActivity(intent);
				return true;
			}

			if (item.ItemId == Resource.Id.ordertemplatemenu_payment)
			{
				RecordGAEvent("menu option payment");
				GetPayment();
				return true;
			}

			if (item.ItemId == Resource.Id.ordertemplatemenu_selectcompany)
			{
				SelectCompany();
				return true;
			}

			if (item.ItemId == Resource.Id.ordertemplatemenu_presaleseepdf)
			{
				List<Order> orders = new List<Order>();
				orders.Add(_order);
				orders.Add(_credit);

				PdfHelper.ShowOrdersPdf(orders, this);
				return true;
			}

			if (item.ItemId == Resource.Id.ordertemplatemenu_presaleshipvia)
			{
				AddEditShipVia();
				return true;
			}

			if (item.ItemId == Resource.Id.action_menu_images)
			{
				ViewCapturedImages();
				return true;
			}

			// Each filter item sets currentFilter and rebuilds the adapter through FilterList.
			if (item.ItemId == Resource.Id.ordertemplatemenu_filter0)
			{
				currentFilter = Filter.All;

				FilterList();
				return true;
			}

			if (item.ItemId == Resource.Id.ordertemplatemenu_filter1)
			{
				currentFilter = Filter.Added;

				FilterList();
				return true;
			}

			if (item.ItemId == Resource.Id.ordertemplatemenu_filter2)
			{
				currentFilter = Filter.Counted;

				FilterList();
				return true;
			}

			if (item.ItemId == Resource.Id.ordertemplatemenu_filter3)
			{
				currentFilter = Filter.NotCounted;

				FilterList();
				return true;
			}

			if (item.ItemId == Resource.Id.ordertemplatemenu_reset)
			{
				Reset();
				return true;
			}

			return base.OnOptionsItemSelected(item);
		}

		/// <summary>
		/// Details are copied into a separate list before deleting, so the deletion loop doesn't
		/// enumerate the collection it changes. After its lines are removed, an order that already
		/// has a printed id is voided. The same steps then repeat for the credit, and
		/// UpdateUi(true) refreshes the screen.
		/// </summary>
		void Reset()
		{
			var list = new List<OrderDetail>();

			foreach (var item in _order.Details)
				list.Add(item);
			
			foreach (var item in list)
				_order.DeleteDetail(item, true);

			if (!string.IsNullOrEmpty(_order.PrintedOrderId))
				_order.Void();

			// Credit
			list = new List<OrderDetail>();

			foreach (var item in _credit.Details)
				list.Add(item);
			
			foreach (var item in list)
				_credit.DeleteDetail(item, true);

			if (!string.IsNullOrEmpty(_credit.PrintedOrderId))
				_credit.Void();

			UpdateUi(true);
		}

		/// <summary>
		/// Added keeps related lines and any line with an OrderDetail in its Sold, Damaged, Returns
		/// or Counted slot. Counted keeps lines with a counted detail. NotCounted keeps non-related
		/// lines without one.
		/// </summary>
		void FilterList()
		{
			List<LineStruct> filteredList = _details;
			if (currentFilter == Filter.All)
			{
				filteredList = _details;
			}
			else if (currentFilter == Filter.Added)
			{
				filteredList = _details.Where(x => x.IsRelatedLine || x.Sold.OrderDetail != null || x.Damaged.OrderDetail != null
					|| x.Returns.OrderDetail != null || x.Counted.OrderDetail != null).ToList();
			}
			else if (currentFilter == Filter.Counted)
			{
				filteredList = _details.Where(x =>  x.Counted.OrderDetail != null).ToList();
			}
			else if (currentFilter == Filter.NotCounted)
			{
				filteredList = _details.Where(x => !x.IsRelatedLine && x.Counted.OrderDetail == null).ToList();
			}
			else
			{
				// Any other filter value starts from the NotCounted set and keeps a line only when
				// the product's "countRequired" UDF is missing or equals "1".
				filteredList = new List<LineStruct>();
				foreach (var item in _details.Where(x => !x.IsRelatedLine && x.Counted.OrderDetail == null).ToList())
				{
					var value = DataAccess.GetSingleUDF("countRequired", item.Product.ExtraPropertiesAsString);
					if (string.IsNullOrEmpty(value) || value == "1")
						filteredList.Add(item);
				}
			}

			// The result is sorted, and a new adapter replaces the list's adapter.
			// Config.CarolinaCustomization chooses which adapter class is used.
			if (Config.CarolinaCustomization)
				adapter = new MiveTraListAdapter(this, (SortDetails.SortedDetails(filteredList).ToList())); 
			else
				adapter = new ListAdapter(this, SortDetails.SortedDetails(filteredList).ToList());

			_listView.Adapter = adapter;
		}

		public void GetPONumber()
		{
            var builder = new AlertDialog.Builder(this);
			if (_order.OrderType == OrderType.Bill)
				builder.SetTitle(GetString(Resource.String.billnumber));
			else
			{
				builder.SetMessage(Resource.String.enter_po_with_bill_number);
				builder.SetTitle(Resource.String.purchase_order_upper);
            }

            EditText edit1231 = new EditText(this);
            edit1231.Text = _order.PONumber ?? string.Empty;
            // The input filter caps typing at 50 characters regardless of config.
            edit1231.SetFilters(new IInputFilter[] { new InputFilterLengthFilter(50) });
            builder.SetView(edit1231);

            builder.SetPositiveButton(GetString(Resource.String.ok), (sender22211, e12221) =>
			{
				var value = edit1231.Text;

				// A positive PONumberMaxLength adds a stricter check on OK. With a maximum of 20,
				// a 25-character entry shows an error and nothing is saved. Zero or less leaves
				// only the 50-character cap.
				if (Config.PONumberMaxLength > 0)
				{
					if (value.Length > Config.PONumberMaxLength)
					{
                        DisplayDialog(GetString(Resource.String.error), $"The PO Number allows only {Config.PONumberMaxLength} characters.");
						return;
					}
				}

				_order.PONumber = value;
				_order.Save();

				UpdateUi(false);
			});
			builder.SetNegativeButton(GetString(Resource.String.cancel), (sender122, e122) => { });
			builder.SetCancelable(false);
			var dialog = builder.Create();
			dialog.Show();
			dialog.Window.SetSoftInputMode(SoftInput.StateVisible);
		}

		void GetPayment()
		{
			RecordGAEvent("add credit button");


			// The order id and a flag of 1 are passed to PaymentSetValuesActivity. The using block
			// disposes the managed Intent wrapper after StartActivity.
			using (Intent next = new Intent(this, typeof(PaymentSetValuesActivity)))
			{
				next.PutExtra("ordersId", _order.OrderId.ToString());
				next.PutExtra("commingFromFinalize", 1);
				StartActivity(next);
			}
		}

		public void SetShipDate()
		{
			var date = _order.ShipDate;
			// DateTime.MinValue is treated as "no ship date", so the picker opens on today.
			if (date == DateTime.MinValue)
				date = DateTime.Now;

			DatePickerDialogFragment frag = new DatePickerDialogFragment(this, date);
			frag.DateSet += delegate (object sender, EventArgs e)
			{
				// The fragment passes the chosen date as the event sender.
				var date1 = (DateTime)sender;

				// When not called from sending, the date is written to both order and credit,
				// saved, and shown in the ship date label.
				if (!fromSend)
				{
					_order.ShipDate = date1;
					_credit.ShipDate = date1;
					_order.Save();
					_credit.Save();

					if (_order.ShipDate != DateTime.MinValue)
					{
						_shipDate.Text = GetString(Resource.String.scheduled_ship_date) + " " + _order.ShipDate.DayOfWeek.ToString() + " " + _order.ShipDate.ToShortDateString();
					}
				}
				else
				{
					// When called from sending with driver selection on, the date goes to
					// SelectSalesman and nothing is saved here. Otherwise both orders are dated,
					// saved and sent through SendIt.
					if (Config.SelectDriverFromPresale)
					{
						SelectSalesman(date1);
						return;
					}

					_order.ShipDate = date1;
					_credit.ShipDate = date1;
					_order.Save();
					_credit.Save();

					this.SendIt();
				}

			};
			frag.Show(this.FragmentManager, null);
		}
	}
}
