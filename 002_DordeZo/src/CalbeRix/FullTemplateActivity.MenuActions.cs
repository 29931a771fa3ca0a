/*
 * Adds the order screen's options menu and the dialogs it opens: editing, deleting, sending,
 * sharing and filtering one order. OnOptionsItemSelected maps each menu id to a helper, and most
 * helpers write to _order and call Save straight away. Sending runs in a fixed order: SendOrders
 * confirms, SendWithShipDate and SetShipDate may ask for a date, SelectSalesman may ask for a
 * driver, and SendIt uploads the batch on a pool thread. The fromSend and sent flags carry state
 * between these steps. The nested ListAdapter reads the order and projection from the activity on
 * every call, so it always shows the activity's current state.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Android.Widget;
using DrameTia;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Essentials;

namespace CalbeRix
{
    public partial class FullTemplateActivity : ElmetroScannerActivity 
	{
		/// <summary>
		/// Index into the adapter's source of the product last found by SetViewToCurrentProduct, or
		/// -1 when it was not found.
		/// </summary>
		int currentPosition = -1;

		private List<int> relatedIds = new List<int> ();

		/// <summary>
		/// Lock object that SendIt holds while it checks sent and queues the upload.
		/// </summary>
		object o = new object();

        /// <summary>
        /// Returns true for every id it handles, including icMenu, which does nothing, so the base
        /// class only sees ids that are not matched here.
        /// </summary>
        public override bool OnOptionsItemSelected(IMenuItem item)
		{
			if (item.ItemId == Resource.Id.icMenu)
            {
            }
            else if (item.ItemId == Android.Resource.Id.Home)
            {
                // The toolbar Home button is handled as if the hardware Back key were pressed, so
                // both take the same exit path.
                return OnKeyDown(Keycode.Back, null);
            }
            else if (item.ItemId == Resource.Id.mbScanner)
            {
                GotoBarcodeReader();
            }
            else if (item.ItemId == Resource.Id.mbPrint)
            {
				PrinterProvider.PrintDocument(this, PrintBatch, 1);
            }
            else if (item.ItemId == Resource.Id.mbDelete)
            {
                RecordGAEvent("menu option delete");

				// After confirmation, removes the order's route entry if it is a presale, then its
				// batch if one is found, then the order itself, then the saved activity state.
				// Finally it closes the screen.
				this.DisplayDialog(GetString(Resource.String.title_confirmation), GetString(Resource.String.msg_confirmation), false, GetString(Resource.String.positive_confirm), GetString(Resource.String.negative_cancel), (object b, DialogClickEventArgs c) => {

                    if (_order.AsPresale)
                        UpdateRoute(false);

                    Batch bb = Batch.List.FirstOrDefault(x => x.Id == _order.BatchId);

                    if (bb != null)
                        bb.Delete();

					_order.Delete();
					ActivityState currentState = ActivityState.GetState(this.GetType().FullName);

					if (currentState != null)
						ActivityState.RemoveState(currentState);

					Finish();
                }, null);
				
			}
            else if (item.ItemId == Resource.Id.mbSignatureOrder)
            {
                RecordGAEvent("menu option signature");

				Intent it = new Intent(this, typeof(OrderSignatureActivity));
                it.PutExtra("ordersId", _order.OrderId.ToString());
				StartActivity(it);
            }
            else if (item.ItemId == Resource.Id.mbPO || item.ItemId == Resource.Id.mbPONumber)
            {
                RecordGAEvent("menu option PO number");
                GetPONumber();
            }
            else if (item.ItemId == Resource.Id.mbDiscount || item.ItemId == Resource.Id.otbDiscount)
            {
                // If the order already has a discount, its existing type is reused and no type
                // picker is shown.
                if (_order.DiscountAmount > 0)
                {
                    AskForOrderDiscount(_order.DiscountType);
                }
                else
                {
                    RecordGAEvent("menu option Discount");

                    Android.App.AlertDialog.Builder builderSingle = new Android.App.AlertDialog.Builder(this);
                    builderSingle.SetTitle(GetString(Resource.String.choose_discount_type));

                    builderSingle.SetItems(new[] { GetString(Resource.String.discount_amount), GetString(Resource.String.discount_percent) }, (object sender, DialogClickEventArgs e)
                    =>
                    {
                        // Item 0 is the amount entry and item 1 the percent entry, so Which == 1
                        // selects Percent and anything else selects Amount.
                        AskForOrderDiscount(e.Which == 1 ? DiscountType.Percent : DiscountType.Amount);
                    });

                    builderSingle.SetNegativeButton(GetString(Resource.String.cancel), (object b, DialogClickEventArgs c) =>
                    {
                    });

                    builderSingle.SetCancelable(false);
                    builderSingle.Create().Show();
                }
            }
            else if (item.ItemId == Resource.Id.mbAddComment || item.ItemId == Resource.Id.otbAddComment)
            {
                RecordGAEvent("menu option Add Comment");

                ShowCommentsDialog();
            }
            else if (item.ItemId == Resource.Id.mbMail || item.ItemId == Resource.Id.otbEmail)
            {
                RecordGAEvent("menu option Send by email");

				// A presale that still has no printed number gets one, and it is saved before the
				// PDF is built, so the emailed document carries that number.
				if (_order.AsPresale && Config.GeneratePresaleNumber && string.IsNullOrEmpty(_order.PrintedOrderId)) 
				{
					_order.PrintedOrderId = InvoiceIdProvider.CurrentProvider().GetId(_order);
					_order.Save();
				}

				PdfHelper.SendOrderByEmail(_order, this);
            }
            else if (item.ItemId == Resource.Id.mbShipDate)
            {
                RecordGAEvent("menu option Ship date");
                // fromSend is cleared so that SetShipDate's callback only stores the date and does
                // not start a send.
                fromSend = false;
                SetShipDate();
            }
            else if (item.ItemId == Resource.Id.mbSendOrder)
            {
                RecordGAEvent("menu option send order");

				if (_order.Details.Count == 0)
					this.DisplayDialog(GetString(Resource.String.title_confirmation), GetString(Resource.String.no_detail_for_save_order));
				else
              		SendOrders();
            }
            else if (item.ItemId == Resource.Id.mbttngGSBDEditClient)
            {
				Intent it = new Intent(this, typeof(EditClientActivity));
				it.PutExtra("clientIdIntent", _order.Client.ClientId);
				StartActivity(it);
            }
            else if (item.ItemId == Resource.Id.mbPayment || item.ItemId == Resource.Id.otbaddCredit)
            {
                RecordGAEvent("menu option payment");
                GetPayment();
            }
            else if (item.ItemId == Resource.Id.companyMenuItem)
            {
                SelectCompany();
            }
            else if (item.ItemId == Resource.Id.mbCases)
            {
                EnterCasesInOut(false);
            }
            else if (item.ItemId == Resource.Id.mbPdf)
			{
				PdfHelper.ShowOrderPdf(_order, this);
			}
			else if (item.ItemId == Resource.Id.mbSharePdf)
			{
				// An empty or null path means no PDF was produced, so the error dialog is shown
				// instead of the share sheet.
				var file = PdfHelper.GetOrderPdf(_order, this);
				
				if (string.IsNullOrEmpty(file))
				{
					this.DisplayDialog(GetString(Resource.String.error), GetString(Resource.String.cantgenerate));
					return true;
				}

				try
				{
					Share.RequestAsync(new ShareFileRequest
					{
						Title = "Share Order as Pdf",
						File = new ShareFile(file)
					});

					return true;
				}
				catch (Exception ex)
				{
					Logger.CreateLog(ex.ToString());
					return true;
				}

			}
			else if (item.ItemId == Resource.Id.mbShipVia)
			{
				AddEditShipVia();
			}
			else if (item.ItemId == Resource.Id.mbViewCapturedImages)
			{
				ViewCapturedImages();
			}
			else if (item.ItemId == Resource.Id.mbAllProducts)
            {
                // The four filter items only change currentFilter; FilterList then rebuilds the
                // adapter from _details.
                currentFilter = Filter.All;
                FilterList();
            }
            else if (item.ItemId == Resource.Id.mbAdded)
            {
                currentFilter = Filter.Added;
                FilterList();
            }
			else if (item.ItemId == Resource.Id.mbCounted)
			{
				currentFilter = Filter.Counted;
				FilterList();
			}
			else if (item.ItemId == Resource.Id.mbNotCounted)
			{
				currentFilter = Filter.NotCounted;
				FilterList();
			}
            else if (item.ItemId == Resource.Id.mbReset)
            {
                Reset();
            }
            else
            {
                return base.OnOptionsItemSelected(item);
            }
            return true;
        }

		private class T123: Java.Lang.Object
		{
			public EditText EditText { get; set; }
			public Dialog Dialog { get; set; }
		}

		/// <summary>
		/// Clears every detail line from the order. It voids the order if it already has a printed
		/// number, and refills projection values when a ship date is set.
		/// </summary>
		private void Reset()
		{
			// Removal runs over a copy, so any removal from _order.Details during the loop does
			// not disturb the enumeration.
			List<OrderDetail> curList = new List<OrderDetail>();
			foreach (var det in _order.Details)
			{
				curList.Add(det);
			}
			foreach (var det in curList)
			{
				_order.DeleteDetail(det, true);
			}

			if (!string.IsNullOrEmpty(_order.PrintedOrderId))
				_order.Void();

			// The projection refill runs only when a real ship date exists; DateTime.MinValue
			// means no date was chosen.
			if (_order.IsProjection && _order.ShipDate != DateTime.MinValue)
			{
				Projection.AddProjectionValues(_order, _order.ShipDate);
				_order.Save();
			}

			UpdateUi(true);
		}

        /// <summary>
        /// Builds the visible subset of _details for currentFilter, sorts it, and replaces the list
        /// adapter. The selected row and scroll position are reset.
        /// </summary>
        private void FilterList()
        {
			List<LineStruct> currentDetailsList = _details;
			
			if (currentFilter == Filter.All)
                currentDetailsList = _details;
            else if (currentFilter == Filter.Added)
				currentDetailsList = _details.Where(x => x.IsRelatedLine || x.Sold.OrderDetail != null || x.Damaged.OrderDetail != null || x.Returns.OrderDetail != null || x.Counted.OrderDetail != null).ToList();
            else if (currentFilter == Filter.Counted)
                currentDetailsList = _details.Where(x => x.Counted.OrderDetail != null).ToList();
            else if (currentFilter == Filter.NotCounted)
                currentDetailsList = _details.Where(x => !x.IsRelatedLine && x.Counted.OrderDetail == null).ToList();
            else
            {
                // Any other filter value keeps uncounted, non-related lines whose countRequired
                // field is empty or "1". For example, a product whose field is "0" is left out.
                currentDetailsList = new List<LineStruct>();

				foreach (var item in _details.Where(x => !x.IsRelatedLine && x.Counted.OrderDetail == null))
                {
					var required = DataAccess.GetSingleUDF("countRequired", item.Product.ExtraPropertiesAsString);
                    if (string.IsNullOrEmpty(required) || required == "1")
                        currentDetailsList.Add(item);
                }
            }

            // The customization flag only decides which adapter class renders the rows; the rows
            // are the same either way.
            if (Config.BrilemexCustomization)
				adapter = new MiveTraListAdapter(this, SortDetails.SortedDetails(currentDetailsList).ToList());
            else
				adapter = new ListAdapter(this, SortDetails.SortedDetails(currentDetailsList).ToList());
            
			_listView.Adapter = adapter;
        }

		public void GetPONumber()
		{
			var alert = new Android.App.AlertDialog.Builder(this);
			// Bill orders label this field as a PO number; every other order type uses the
			// invoice-number title and message.
			if (_order.OrderType == OrderType.Bill)
			{
				alert.SetTitle(GetString(Resource.String.enter_ponumber));
			}
			else
			{
				alert.SetMessage(GetString(Resource.String.enter_invoicis_number));
				alert.SetTitle(GetString(Resource.String.invoicis_number));
			}

			var edit1231 = new EditText(this);
			edit1231.Text = _order.PONumber ?? string.Empty;
			// The input box caps entry at 50 characters. Config.PONumberMaxLength can set a
			// tighter limit, which is checked when OK is pressed.
			edit1231.SetFilters(new Android.Text.IInputFilter[] { new Android.Text.InputFilterLengthFilter(50) });

			alert.SetView(edit1231);

			alert.SetPositiveButton(GetString(Resource.String.ok), (sender22211, e12221) =>
			{
				var poNumber = edit1231.Text;
				// A limit of 0 or less turns the check off. With a limit of 20, a 25-character
				// entry shows the warning, and the dialog closes without saving the value.
				if (Config.PONumberMaxLength > 0 && poNumber.Length > Config.PONumberMaxLength)
				{
					this.DisplayDialog(this.GetString(Resource.String.title_confirmation), "The PO Number allows only " + Config.PONumberMaxLength.ToString() + " characters.");
					return;
				}

				_order.PONumber = poNumber;
				_order.Save();

				UpdateUi(false);
			});

			alert.SetNegativeButton(GetString(Resource.String.cancel), (sender122, e122) =>
			{
			});

			alert.SetCancelable(false);

			AlertDialog alertDialog1 = alert.Create();
			alertDialog1.Show();
			// Forces the soft keyboard open, so typing can start at once.
			alertDialog1.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);
		}

		private void GetPayment()
		{
			RecordGAEvent("add credit button");

			// The intent is disposed when the using block ends, after StartActivity has been
			// called.
			using (var intent = new Intent(this, typeof(PaymentSetValuesActivity)))
			{
				intent.PutExtra("ordersId", _order.OrderId.ToString());
				intent.PutExtra("commingFromFinalize", 1);

				StartActivity(intent);
			}
		}

        public void SetShipDate()
        {
            // An unset ship date (DateTime.MinValue) opens the picker on today's date.
            System.DateTime currentDate = _order.ShipDate;
            if (currentDate == System.DateTime.MinValue)
                currentDate = System.DateTime.Now;

            var dateT = new DatePickerDialogFragment(this, currentDate);
            dateT.DateSet += (object sender, EventArgs e) =>
            {
                var date = (DateTime)sender;

				// When a projection is loaded, the picked date goes to the projection, not to
				// _order.
				var theOrder = _order;
				if (_projection != null)
					theOrder = _projection;

				// When the picker was not opened from the send flow, the date is only stored and
				// the label is updated. When it was, the date either leads to driver selection or
				// is stored before SendIt runs.
				if (!fromSend)
				{
					theOrder.ShipDate = date;
					theOrder.Save();

					if (theOrder.ShipDate != DateTime.MinValue)
						_shipDate.Text = GetString(Resource.String.ship_date) + " " + theOrder.ShipDate.DayOfWeek.ToString() + " " + theOrder.ShipDate.ToShortDateString();
				}
				else 
				{
					if (Config.SelectDriverFromPresale)
						SelectSalesman(date);
					else
					{
						theOrder.ShipDate = date;
						theOrder.Save();

						SendIt();
					}
				}
            };
            dateT.Show(FragmentManager, null);
        }

		#region Send Order

		/// <summary>
		/// Shows a list of salesmen sorted by name. On OK with a choice made, it stores the date
		/// and the chosen salesman id in the order's extra fields, saves, and sends.
		/// </summary>
		void SelectSalesman(DateTime date)
		{
			// fromSend is cleared here, so any later use of the date picker goes back to only
			// storing the date.
			fromSend = false;

			var builder = new AlertDialog.Builder(this);
			builder.SetTitle(GetString(Resource.String.title_select_driver));

			// which stays -1 until an item is tapped, so pressing OK with nothing chosen does
			// nothing.
			int which = -1;
			var ordered = Salesman.List.OrderBy(x => x.Name).ToList();
			builder.SetSingleChoiceItems(ordered.Select(x => x.Name).ToArray(), -1, (object sender, DialogClickEventArgs e) =>
			{
				which = e.Which;
			});

			builder.SetCancelable(false);
			builder.SetPositiveButton(GetString(Resource.String.ok), (object sender, DialogClickEventArgs e) =>
			{
				if (which > -1)
				{
					_order.ShipDate = date;
					_order.ExtraFields = DataAccess.SyncSingleUDF("Salesman", ordered[which].Id.ToString(), _order.ExtraFields);
					_order.Save();

					SendIt();
				}
			});

			builder.SetNegativeButton(GetString(Resource.String.cancel), (object sender, DialogClickEventArgs e) =>
			{

			});

			var dialog = builder.Create();
			dialog.Show();
		}

		/// <summary>
		/// Asks for confirmation, then either sends through the ship-date picker or checks the
		/// ship-date rule and calls SendIt directly.
		/// </summary>
		private void SendOrders()
		{

			if (_order.Details.Count == 0)
			{
				this.DisplayDialog(GetString(Resource.String.title_confirmation), GetString(Resource.String.no_detail_for_save_order));
				return;
			}

			var builder = new Android.App.AlertDialog.Builder(this);
			builder.SetMessage(GetString(Resource.String.message_send_order));
			builder.SetTitle(GetString(Resource.String.title_option_menu_send));
			builder.SetPositiveButton(GetString(Resource.String.positive_confirm), (sender1, e1) =>
			{
				//ask for shipdate
				if (Config.PresaleShipDate)
				{
					SendWithShipDate();
				}
				else {

					if (Config.ShipDateIsMandatory)
					{
						// Year 1 is DateTime.MinValue, the value used for an unset ship date. When
						// a ship date is mandatory, sending stops here until one is chosen.
						if (_order.ShipDate.Year == 1)
						{
							this.DisplayDialog(GetString(Resource.String.title_confirmation), this.GetString(Resource.String.message_ship_date));
							return;
						}
					}

					SendIt();
				}
			});
			builder.SetNegativeButton(GetString(Resource.String.negative_cancel), (sender1, e1) =>
			{
				return;
			});
			builder.SetCancelable(true);
			Android.App.AlertDialog dialog = builder.Create();

			dialog.Show();
		}

		private void SendWithShipDate()
		{
			// The driver list may be needed after the date is picked, so an empty list is loaded
			// first. If loading fails, the flow stops with an error before any date is asked for.
			if (Salesman.List == null || Salesman.List.Count == 0)
			{
				try
				{
					DataAccess.GetSalesmanList();
				} catch 
				{
                    this.DisplayDialog(GetString(Resource.String.error), this.GetString(Resource.String.msg_cannot_get_info));
                    return;
                }
			}

			// Must be set before SetShipDate, whose DateSet handler reads it to decide whether to
			// send.
			fromSend = true;
			SetShipDate();
		}

		/// <summary>
		/// Shows a progress dialog, then on a pool thread stamps the end date, assigns a presale
		/// number if needed, saves, and sends the order's batch.
		/// </summary>
		void SendIt()
		{
			lock (o)
			{
				// Once an earlier send has succeeded, sent is true and further calls only log and
				// return.
				if (sent)
				{
					Logger.CreateLog("Order already sent");
					return;
				}

                Android.App.ProgressDialog progressDialog = ProgressDialog.Show(this, GetString(Resource.String.title_wait), GetString(Resource.String.sending_orders), true);

                // Stays null on success. The finally block uses null to choose the success title
                // and message over the error ones.
                string responseMessage = null;

                System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(delegate (object state) {

                    try
                    {
                        if (_order.AsPresale)
                            UpdateRoute(true);

                        // The end date is set only once, so a later resend keeps the first
                        // completion time.
                        if (_order.EndDate == DateTime.MinValue)
                        {
                            _order.EndDate = DateTime.Now;
                        }

						if (_order.AsPresale && Config.GeneratePresaleNumber && string.IsNullOrEmpty(_order.PrintedOrderId))
							_order.PrintedOrderId = InvoiceIdProvider.CurrentProvider().GetId(_order);

						_order.Save();

                            // Sends only the batch whose Id equals the order's BatchId. First
                            // throws if there is none, and the catch below reports that as a
                            // connection error.
                            DataAccess.SendTheOrders(new Batch[] { Batch.List.First(x => x.Id == _order.BatchId) }, null, !_order.IsProjection, false);

                        // sent is set only after SendTheOrders returns without throwing, so a
                        // failed attempt can be retried.
                        sent = true;
                    }
                    catch (Exception ex)
                    {
                        responseMessage = GetString(Resource.String.connection_error_try_later);
                        Logger.CreateLog(ex);
                    }
                    finally
                    {
                        // Both dialog updates go through RunOnUiThread, because this code runs on
                        // a thread-pool thread.
                        RunOnUiThread(() =>
                        {
                            var titleMsg = GetString(Resource.String.error);
							bool error = true;

                            if (string.IsNullOrEmpty(responseMessage))
                            {
                                titleMsg = GetString(Resource.String.confirmation);
                                responseMessage = GetString(Resource.String.success);
								error = false;
                            }

							var builder1 = new Android.App.AlertDialog.Builder(this);
							builder1.SetTitle(titleMsg);
							builder1.SetMessage(responseMessage);
							builder1.SetPositiveButton(GetString(Resource.String.ok), (sender1, e1) =>
							{
								// Only a successful send clears the saved screen state and leaves.
								// Projections just close this screen, and other orders return to
								// the main activity.
								if (!error)
								{
									ActivityState currentState = ActivityState.GetState(this.GetType().FullName);

									if (currentState != null)
										ActivityState.RemoveState(currentState);

									if (!_order.IsProjection)
										GoBackToMainActivity();
									else
										Finish();
								}
							});
							builder1.SetCancelable(false);
							Android.App.AlertDialog dialog = builder1.Create();
							dialog.Show();
                        });
                        RunOnUiThread(() =>
                        {
                            progressDialog.Hide();
                        });
                    }
                }));
			}
		}

		#endregion

		private void SelectCompany()
		{
			// The current company id is passed as a string, or null when it is 0. The callback
			// copies the selected company's name and id onto the order and saves it.
			SelectCompanyDialog(_order.SalesmanId, _order.Client.ClientId,
			                    () =>
                {
                    _order.CompanyName = CompanyInfo.SelectedCompany.CompanyName;
                    _order.CompanyId = CompanyInfo.SelectedCompany.CompanyId;
                    _order.Save();
                }, _order.CompanyId == 0 ? null : _order.CompanyId.ToString());
        }

        void ShowCommentsDialog()
        {
            LayoutInflater factory = LayoutInflater.From(this);
            View dview = factory.Inflate(Resource.Layout.edittext_dialog, null);

            var builder = new Android.App.AlertDialog.Builder(this);
            builder.SetView(dview);

            var userInput = dview.FindViewById<EditText>(Resource.Id.entryEditText);
            userInput.Text = _order.Comments;
            builder.SetCancelable(false);
            builder.SetPositiveButton(GetString(Resource.String.ok), (sender, e) =>
            {
                _order.Comments = userInput.Text;
                _order.Save();
            });

            // Declared before the negative handler so the lambda can capture it; the handler runs
            // only after Create has assigned it.
            Android.App.AlertDialog alertDialog = null;

            builder.SetNegativeButton(GetString(Resource.String.cancel), (sender, e) =>
            {
                alertDialog.Cancel();
            });

            alertDialog = builder.Create();

            alertDialog.Show();
            alertDialog.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);
        }

		/// <summary>
		/// Reuses the edit-text dialog layout, with its value label hidden, to edit the ShipVia
		/// field stored in the order's extra fields.
		/// </summary>
		void AddEditShipVia()
		{
			LayoutInflater factory = LayoutInflater.From(this);
			View dview = factory.Inflate(Resource.Layout.edittext_dialog, null);

			var builder = new AlertDialog.Builder(this);
            builder.SetTitle(GetString(Resource.String.Title_EnterShipVia));

			builder.SetView(dview);

			var valueView = dview.FindViewById<TextView>(Resource.Id.valueTextView);
			valueView.Visibility = ViewStates.Gone;
			EditText userInput = dview.FindViewById<EditText>(Resource.Id.entryEditText);

			// Pre-fills the box with the stored ShipVia value when it is not empty.
			var prevVal = DataAccess.GetSingleUDF("ShipVia", _order.ExtraFields);
			if (!string.IsNullOrEmpty(prevVal))
				userInput.Text = prevVal;

			builder.SetCancelable(false);
			builder.SetPositiveButton(GetString(Resource.String.ok), (sender, e) =>
			{
				// OK writes the box's text back even when it is empty, then saves the order.
				_order.ExtraFields = DataAccess.SyncSingleUDF("ShipVia", userInput.Text, _order.ExtraFields);
				_order.Save();
			});
			builder.SetNegativeButton(GetString(Resource.String.cancel), (sender, e) =>
			{
			});

			var dialog = builder.Create();

			dialog.Show();
			dialog.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);
		}

		public override void OnDecodeData(object sender, EventArgs e)
		{
			
		}

		/// <summary>
		/// Finds the first line in source whose product id matches prod. If found, it rebinds the
		/// adapter and scrolls to that row; either way it asks the adapter to refresh.
		/// </summary>
		private void SetViewToCurrentProduct(List<LineStruct> source, Product prod)
		{
            int index = -1;

			for (int i = 0; i < source.Count; i++)
			{
				if (source[i].Product.ProductId == prod.ProductId)
				{
					index = i;
					break;
				}
			}

			currentPosition = index;

			if (currentPosition != -1)
			{
                _listView.Adapter = adapter;
                _listView.SetSelection(index);
			}

			adapter.NotifyDataSetChanged();
		}

		void ViewCapturedImages()
		{
			Intent it = new Intent(this, typeof(ViewCapturedImagesActivity));
			it.PutExtra(orderIdIntent, _order.OrderId);
			StartActivity(it);
		}

		#region Barcode/Cases

		void GotoBarcodeReader()
		{
			Intent it = new Intent(this, typeof(BarcodeReaderActivity));
			it.PutExtra(orderIdIntent, _order.OrderId);
			StartActivity(it);
		}

		#endregion

		#region ListAdaper

		private partial class ListAdapter : ElmeTroTemplateAdapter
		{
			protected FullTemplateActivity activity;

			public ListAdapter(FullTemplateActivity act, List<LineStruct> s)
			{
				activity = act;
                Source = s;

                // Blocked products for the order's client are loaded once, when the adapter is
                // built, unless the LanteLio customization is on.
                if (!Config.LanteLioCustomization)
                    blockedProds = Product.GetBlockedProducts(Order.Client, Order);
			}

			public List<LineStruct> Source { get; set; }

			public Order Order
			{
				get
				{
					return activity._order;
				}
			}

			public Order Projection
			{
				get
				{
					return activity._projection;
				}
			}

            protected List<int> blockedProds = new List<int>();

			#region implemented abstract members of BaseAdapter

			public override int Count
			{
				get
				{
					return Source.Count;
				}
			}

			public override Java.Lang.Object GetItem(int position)
			{
				return Source[position];
			}

			/// <summary>
			/// Uses the product id as the row id, so rows for the same product share an id.
			/// </summary>
			public override long GetItemId(int position)
			{
				return Source[position].Product.ProductId;
			}

			public override Android.Views.View GetView(int position, Android.Views.View convertView, Android.Views.ViewGroup parent)
			{
				// A projection order takes the projection layout before the order type is checked.
				// Bill orders use the bill layout, and every other type uses the order layout.
				if (Order.IsProjection)
					return GetProjectionView(position, convertView, parent);
				else if (Order.OrderType == OrderType.Bill)
					return GetBillView(position, convertView, parent);
				else
					return GetOrderView(position, convertView, parent);
			}

			#endregion
		}

		#endregion
	}
}
