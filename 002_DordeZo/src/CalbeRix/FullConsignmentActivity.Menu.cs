/*
 * Drives the options menu and barcode handling of the consignment screen for the shared `order`.
 * OnPrepareOptionsMenu shows or hides items from the order's state and Config flags, and
 * OnOptionsItemSelected dispatches on the item id. Most actions open a confirm or input dialog
 * whose callback changes the order or its details, calls Save and then rebuilds `adapter` or
 * refreshes the list. SendIt uploads the order's batch inside a lock on `o`, and the `sent` flag
 * stops a second upload. Scans arrive either as an Intent or as a decode event, are rejected while
 * the order is locked, and then go through HandleScannedProduct, which always releases the
 * scanner.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Support.V4.Content;
using Android.Views;
using Android.Widget;
using DrameTia;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CalbeRix
{
	public partial class FullConsignmentActivity : ElmetroScannerActivity
	{
		/// <summary>
		/// Runs each time the menu is prepared and returns true so the menu is shown. With no order
		/// it returns before any item is touched, so items keep the visibility set in the menu
		/// resource.
		/// </summary>
		public override bool OnPrepareOptionsMenu (IMenu menu)
		{
			base.OnPrepareOptionsMenu (menu);

			if (order == null)
				return true;

			bool finished = order.Finished;
			bool clientuseDiscount = order.Client.UseDiscount;

			IMenuItem doneMenu = menu.FindItem(Resource.Id.doneMenu);
			doneMenu.SetVisible(order.AsPresale);

			IMenuItem pomenu = menu.FindItem(Resource.Id.ponumberMenu);
			pomenu.SetVisible (DrameTia.Config.SetPO && !finished);

			IMenuItem paymentMenu = menu.FindItem(Resource.Id.paymentMenu);
			// A payment counts as existing when any InvoicePayment's OrderId string contains this
			// order's UniqueId as a substring, not only when it equals it.
			bool hasPayment = DrameTia.InvoicePayment.List.FirstOrDefault(x => x.OrderId != null && x.OrderId.IndexOf(order.UniqueId) >= 0) != null;
			// A presale order shows Payment whenever prices are not hidden. Any other order shows
			// it only when it is finished, not voided and has no matching payment.
			paymentMenu.SetVisible((order.AsPresale || ( !order.Voided && finished && !hasPayment) ) && !Config.HidePriceInTransaction);

			IMenuItem discountMenu = menu.FindItem(Resource.Id.discountMenu);
			discountMenu.SetVisible(!finished && clientuseDiscount);

			IMenuItem showSignatureItem = menu.FindItem (Resource.Id.showSignatureItem);
			showSignatureItem.SetVisible (order.AsPresale);

			IMenuItem deleteOrderTakis = menu.FindItem(Resource.Id.deleteMenu);
			deleteOrderTakis.SetVisible(order.AsPresale);

			IMenuItem parMenu = menu.FindItem(Resource.Id.parMenu);
			// Zeroing pars is offered only for an unfinished, non-delivery order while neither
			// ParInConsignment nor ConsignmentBeta is on.
			parMenu.SetVisible(!finished && !isDelivery && !DrameTia.Config.ParInConsignment &&
				!DrameTia.Config.ConsignmentBeta);

			IMenuItem resetMenu = menu.FindItem(Resource.Id.resetMenu);
			resetMenu.SetVisible(!finished && !isDelivery);

			IMenuItem presaletak = menu.FindItem(Resource.Id.presaleMenu);
			presaletak.SetVisible(false);

			IMenuItem offersMenu = menu.FindItem(Resource.Id.offersMenu);
			offersMenu.SetVisible (false);

			IMenuItem emailMenu = menu.FindItem(Resource.Id.emailMenu);
			emailMenu.SetVisible(!DrameTia.Config.ParInConsignment);

			return true;
		}

		public override bool OnOptionsItemSelected (IMenuItem item)
		{
			int menuItemId = item.ItemId;
			// The signature item is consumed here with no action.
			if (menuItemId == Resource.Id.creditOrderSignatureMenu)
				return true;

			if (menuItemId == Android.Resource.Id.Home)
			{
				// The toolbar Home button is routed through the same path as the Back key, with a
				// null key event.
				return OnKeyDown(Keycode.Back, null);
			}

			if (menuItemId == Resource.Id.parMenu)
			{
				RecordGAEvent("menu option set to 0");

				this.DisplayDialog(GetString(Resource.String.confirmupload), GetString(Resource.String.areyousurezeropars), false, GetString(Resource.String.yes), GetString(Resource.String.no),
					(b, c) =>
						{
							// Sets every line's new consignment quantity to 0 and flags it as set
							// and updated, then saves before the list is rebuilt.
							foreach (var detail in order.Details)
							{
								detail.ConsignmentNew = 0;
								detail.ConsignmentUpdated = true;
								detail.ConsignmentSet = true;
							}

							order.Save ();

							var st = ActivityState.GetState (GetType ().FullName);

							// The adapter is rebuilt from a copy of all details, so any filter
							// chosen through Filter is dropped.
							adapter = new FullConsignmentActivity.ListAdapter (this, order.Details.ToList());
							adapter.Order = order;

							listView.Adapter = adapter;
							UpdateUI ();
						}, null);
				return true;
			}

			if (menuItemId == Resource.Id.resetMenu)
			{
				RecordGAEvent("menu option reset");

				this.DisplayDialog(GetString(Resource.String.confirmupload), GetString(Resource.String.resetorder), false, GetString(Resource.String.yes), GetString(Resource.String.no),
					(b, c) =>
						{
							// Lines to drop are collected first and removed after the loop, so the
							// details collection is not changed while it is being enumerated.
							var toDelete = new List<OrderDetail>();

							foreach (var detail in order.Details)
							{
								detail.ConsignmentSet = false;
								detail.ConsignmentCount = 0;
								detail.ConsignmentCounted = false;
								detail.ConsignmentUpdated = false;
								detail.ConsignmentNew = 0;
								// The new consignment price goes back to the line's own Price.
								detail.ConsignmentNewPrice = detail.Price;
								detail.ConsignmentPicked = 0;
								detail.Qty = 0;
								detail.ConsignmentSalesItem = false;
								detail.ConsignmentComment = string.Empty;

								detail.ConsignmentCountedLots = new Dictionary<string, float>();
								detail.ConsignmentPickedLots = new Dictionary<string, float>();

								// A line whose old consignment quantity is 0 is removed entirely.
								// Lines carried over from the earlier consignment stay, with all
								// their counts cleared.
								if (detail.ConsignmentOld == 0) 
								{
									toDelete.Add (detail);
								}
							}

							foreach (var removed in toDelete) 
							{
								order.Details.Remove(removed);
							}

							if (DrameTia.Config.UseBattery)
								DeleteBatteryMoreValues (order.Details.ToList());

							if (DrameTia.Config.ParInConsignment || DrameTia.Config.ConsignmentBeta)
							{
								foreach (var orderDetail in order.Details)
									orderDetail.AdjustExtraFieldForConsignment();
							}

							// The existing lines are adjusted first. Then one zero-quantity line
							// is added for each par level of this client that matches today's
							// weekday. Each added line is priced for the client and flagged as a
							// par-level detail, and par entries without a product are skipped.
							if (DrameTia.Config.ParInConsignment || DrameTia.Config.ConsignmentBeta)
							{
								var clientParLevel = ClientDailyParLevel.List.Where(x => x.ClientId == order.Client.ClientId && x.MatchDayOfWeek(DateTime.Now.DayOfWeek));
								foreach (var par in clientParLevel)
								{
									if (par.Product == null)
										continue;

									var detail = new DrameTia.OrderDetail(par.Product, 0, order);
									detail.Price = DrameTia.Product.GetPriceForProduct (par.Product, order.Client, true, true);
									detail.ParLevelDetail = true;
									detail.AdjustExtraFieldForParLevel(par);

									order.Details.Add(detail);
								}
							}

							// Clears the current selection before the list is refreshed.
							currentPosition = -1;

							order.Save ();

							RefreshList();
						}, null);
				return true;
			}

			if (menuItemId == Resource.Id.deleteMenu)
			{
				RecordGAEvent("menu option delete");

				this.DisplayDialog(GetString(Resource.String.app_name), GetString(Resource.String.deletemessage), false, GetString(Resource.String.yes), GetString(Resource.String.no),
					(b, c) =>
						{
							// A presale order updates the route with false. The order's batch is
							// deleted before the order itself, and the saved activity state is
							// removed so this screen is not restored after Finish.
							if (order.AsPresale)
								UpdateRoute(false);

							var batch = DrameTia.Batch.List.FirstOrDefault(x => x.Id == order.BatchId);

							if (batch != null)
								batch.Delete();

							if (order != null)
							{
								order.Delete();
								ActivityState state = ActivityState.GetState(GetType().FullName);
								if (state != null)
									ActivityState.RemoveState(state);

								Finish();
							}
						}, null);
				return true;
			}

			if (menuItemId == Resource.Id.showSignatureItem)
			{
				RecordGAEvent("menu option signature");


				var intent = new Intent(this, typeof(OrderSignatureActivity));
				// The order id is passed as an invariant-culture string under "ordersId".
				intent.PutExtra("ordersId", order.OrderId.ToString(System.Globalization.CultureInfo.InvariantCulture));
				StartActivity(intent);

				return true;
			}

			if (menuItemId == Resource.Id.ponumberMenu)
			{
				RecordGAEvent("menu option PO number");
				GetPONumber();

				return true;
			}


			if (menuItemId == Resource.Id.offersMenu)
			{
				RecordGAEvent("offers menu");

				Intent intent = new Intent(this, typeof(OffersActivity));
				intent.PutExtra("orderId", order.OrderId);
				StartActivity(intent);

				return true;
			}

			if (menuItemId == Resource.Id.discountMenu)
			{
				// An order that already has a discount goes straight to editing it in its stored
				// type. Otherwise the chooser maps item 1 to Percent and item 0 to Amount.
				if (order.DiscountAmount > 0)
					AskForOrderDiscount(order.DiscountType);
				else
				{
					RecordGAEvent("menu option Discount");

					var builder = new AlertDialog.Builder(this);
					builder.SetTitle(GetString(Resource.String.discount));
					builder.SetItems(new string[] { GetString(Resource.String.dollar), GetString(Resource.String.percent) }, (sender, e) =>
						{
							AskForOrderDiscount(e.Which == 1 ? DiscountType.Percent : DiscountType.Amount);
						});
					builder.SetNegativeButton(GetString(Resource.String.cancel), (b, c) => { });
					builder.SetCancelable(false);
					var dialog = builder.Create();
					dialog.Show();
				}

				return true;
			}

			if (menuItemId == Resource.Id.commentMenu)
			{
				RecordGAEvent("menu option Add Comment");

				ShowCommentsDialog();
				return true;
			}

			if (menuItemId == Resource.Id.emailMenu)
			{
				RecordGAEvent ("menu option Send by email");

				DrameTia.PdfHelper.SendConsignmentByEmail (order, false, this);

				return true;
			}

			if (menuItemId == Resource.Id.doneMenu)
			{
				RecordGAEvent("menu option send order");
				// An order with no lines gets a message instead of the send flow; SendOrders
				// repeats the same check.
				if (order.Details.Count == 0)
					this.DisplayDialog(GetString(Resource.String.app_name), GetString(Resource.String.noorderdetail));
				else
					SendOrders();

				return true;
			}

			if (menuItemId == Resource.Id.filterMenu)
			{
				RecordGAEvent ("menu option filter");
				Filter ();
				return true;
			}

			if (menuItemId == Resource.Id.paymentMenu)
			{
				RecordGAEvent("menu option payment");
				GetPayment ();
				return true;
			}

            if (menuItemId == Resource.Id.printDirectMenu)
			{
				DrameTia.PdfHelper.ShowConsignmentPdf(order, true, this);

				return true;
			}

			if (menuItemId == Resource.Id.shareMenu)
			{
				// A null or empty path means the PDF could not be built, so the user sees a
				// failure and nothing is shared.
				var file = DrameTia.PdfHelper.GetConsignmentPdf(order, true, this);

				if (string.IsNullOrEmpty (file)) {
					this.DisplayDialog (GetString(Resource.String.failed), GetString(Resource.String.unabletocreatepdf1));
					return true;
				}

				try
				{
					var shareRequest = new Xamarin.Essentials.ShareFileRequest();
					shareRequest.Title = "Share Order as Pdf";
					shareRequest.File = new Xamarin.Essentials.ShareFile(file);
					// The share request is started without being awaited, so the handler returns
					// at once. Exceptions raised by the call here are only logged.
					Xamarin.Essentials.Share.RequestAsync(shareRequest);
				}
				catch (Exception ex)
				{
					Logger.CreateLog(ex.ToString());
				}

				return true;
			}

			return base.OnOptionsItemSelected (item);
		}

		void Filter() 
		{
			var builder = new AlertDialog.Builder (this);
			builder.SetTitle (GetString (Resource.String.Filter));

			string[] types = new string[]{ GetString (Resource.String.All), GetString (Resource.String.Counted), GetString (Resource.String.NotCounted) };
			// The lambdas capture `which`. It starts at 0 (All) and is updated by each radio
			// click, and OK applies the last choice.
			int which = 0;
			builder.SetSingleChoiceItems (types, which, (sender1, e1) => 
				{
					which = e1.Which;
				});
			builder.SetPositiveButton (GetString(Resource.String.ok), (sender1, e1) => 
				{
					if (which > -1) 
					{
						switch (which) {
						case 0:
							// Case 0 shows all lines, case 1 only counted lines and case 2 only
							// uncounted ones, each by rebuilding `adapter` with a predicate on
							// ConsignmentCounted.
							CreateAdapter ();
							break;
						case 1:
							CreateAdapter (x => x.ConsignmentCounted);
							break;
						case 2:
							CreateAdapter (x => !x.ConsignmentCounted);
							break;
						default:
							CreateAdapter ();
							break;
						}							

						listView.Adapter = adapter;
					}
				});

			builder.SetNegativeButton(GetString(Resource.String.cancel), (b, c) => { });
			var dialog = builder.Create();
			builder.SetCancelable(false);
			dialog.Show();
		}

		/// <summary>
		/// Removes the three named UDF entries from each line's ExtraFields, storing the returned
		/// string back each time.
		/// </summary>
		void DeleteBatteryMoreValues(List<DrameTia.OrderDetail> dets) 
		{
			foreach (var item in dets) 
			{
				item.ExtraFields = DrameTia.DataAccess.RemoveSingleUDF ("rotatedQty", item.ExtraFields);
				item.ExtraFields = DrameTia.DataAccess.RemoveSingleUDF ("adjustedQty", item.ExtraFields);
				item.ExtraFields = DrameTia.DataAccess.RemoveSingleUDF ("coreQty", item.ExtraFields);
			}
		}

		public void GetPONumber()
		{
			AlertDialog.Builder alert = new AlertDialog.Builder(this);
			alert.SetMessage(GetString(Resource.String.enterononumber));
			alert.SetTitle(Resource.String.nooder);

			// Set an EditText view to get user input 
			EditText input = new EditText(this);
			input.Text = order.PONumber ?? string.Empty;

			alert.SetView(input);

			alert.SetPositiveButton(GetString(Resource.String.ok), (sender, e) =>
				{

					var text = input.Text;
					// A max length of 0 or less means no limit. For example, with a max of 10, a
					// 12-character entry shows the message and the previous PO number stays saved.
					if (DrameTia.Config.PONumberMaxLength > 0 && text.Length > DrameTia.Config.PONumberMaxLength) {
						this.DisplayDialog (GetString(Resource.String.app_name), "The PO Number allows only " + DrameTia.Config.PONumberMaxLength +" characters.");
						return;
					}

					var inv = order;
					inv.PONumber = text;
					inv.Save();
				});

			alert.SetNegativeButton(GetString(Resource.String.cancel), (sender, e) =>
				{
				});

			alert.SetCancelable(false);

			var dialog = alert.Create();
			dialog.Show();
			// The soft-input mode is set on the shown dialog's window so the keyboard opens with
			// it.
			dialog.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);
		}

		void AskForOrderDiscount (DrameTia.DiscountType e)
		{
			AlertDialog.Builder alert = new AlertDialog.Builder (this);
			alert.SetMessage (string.Format (GetString (Resource.String.enterdiscountamount), e.ToString (this)));
			alert.SetTitle (Resource.String.discount);

			// Set an EditText view to get user input 
			EditText input = new EditText (this);
			if (order.DiscountAmount > 0) {
				// Percent discounts are stored as fractions, so a stored 0.15 is shown as 15.
				// Amount discounts are shown as stored.
				input.Text = (e == DrameTia.DiscountType.Percent ? order.DiscountAmount * 100 : order.DiscountAmount).ToString (System.Globalization.CultureInfo.CurrentCulture);
				input.SetSelectAllOnFocus (true);
				input.SelectAll ();
			}
			// The input is limited to decimal numbers.
			input.InputType = Android.Text.InputTypes.NumberFlagDecimal | Android.Text.InputTypes.ClassNumber;

			alert.SetView (input);

			alert.SetPositiveButton (GetString (Resource.String.ok), (sender1, e1) => {

				var value = input.Text;

				try {
					// Conversion uses the current culture. Text that cannot be converted throws,
					// and the empty catch below ends the handler with the discount unchanged.
					var amount = System.Convert.ToSingle (value);

					if (e == DrameTia.DiscountType.Percent) {
						// An entry of 15 in percent mode is stored as 0.15.
						order.DiscountAmount = amount / 100;
						order.DiscountType = DrameTia.DiscountType.Percent;
					} else {

						// An amount above the order's total cost is rejected and nothing is
						// changed. For example, 120 against a total of 100 is refused.
						if (amount > order.OrderTotalCost ()) {
							this.DisplayDialog (GetString (Resource.String.app_name), GetString (Resource.String.amountex));
							return;
						}

						order.DiscountAmount = amount;
						order.DiscountType = DrameTia.DiscountType.Amount;
					}

					// Amount and type are already set on the order in memory at this point. They
					// are written only when OK in this comment dialog calls Save.
					var comBuilder = new AlertDialog.Builder (this);
					comBuilder.SetMessage (GetString (Resource.String.invoicecomment));
					comBuilder.SetTitle (GetString (Resource.String.invoicecomment));

					// Set an EditText view to get user input 
					EditText comInput = new EditText (this);
					comInput.Text = order.DiscountComment ?? string.Empty;

					comBuilder.SetView (comInput);

					comBuilder.SetPositiveButton (GetString (Resource.String.ok), (sender2, e2) => {

						var comValue = comInput.Text;

						order.DiscountComment = comValue;
						order.Save ();
					});

					comBuilder.SetNegativeButton (GetString (Resource.String.cancel), (sender, e12) => {
					});

					comBuilder.SetCancelable (false);

					var comDialog = comBuilder.Create ();
					comDialog.Show ();
					comDialog.Window.SetSoftInputMode (SoftInput.StateAlwaysVisible);

				} catch {
				}
			});

			alert.SetNegativeButton (GetString (Resource.String.cancel), (sender1, e1) => {
			});

			alert.SetCancelable (false);

			var dialog = alert.Create ();
			dialog.Show ();
			dialog.Window.SetSoftInputMode (SoftInput.StateAlwaysVisible);
		}

		void ShowCommentsDialog()
		{
			// The layout is inflated without a parent, and the input is prefilled with the current
			// comments.
			var inflater = LayoutInflater.From(this);
			View view1234 = inflater.Inflate (Resource.Layout.dialog_comments, null);

			var orderBuilder = new AlertDialog.Builder (this);
			orderBuilder.SetView (view1234);

			var userInput = view1234.FindViewById<EditText>(Resource.Id.editTextDialogUserInput);

			userInput.Text = order.Comments;

			orderBuilder.SetCancelable (false);
			orderBuilder.SetPositiveButton (GetString (Resource.String.ok), (sender, e) => 
				{
					// OK only assigns the text to the in-memory order; this method does not call
					// Save.
					order.Comments = userInput.Text;
				});

			// Declared before the negative-button lambda so the lambda can refer to it; it is
			// assigned before the dialog can be shown.
			AlertDialog alertDialog = null;
			orderBuilder.SetNegativeButton (GetString (Resource.String.cancel), (sender, e) => {
				alertDialog.Cancel ();
			});
			alertDialog = orderBuilder.Create ();

			alertDialog.Show ();

			alertDialog.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);

		}

		/// <summary>
		/// Asks for confirmation and calls SendIt only on Yes. An order with no lines stops at a
		/// message.
		/// </summary>
		void SendOrders()
		{
			if (order.Details.Count == 0)
			{
				this.DisplayDialog(GetString(Resource.String.app_name), GetString(Resource.String.noorderdetail));

				return;
			}

			AlertDialog.Builder builder = new AlertDialog.Builder(this);
			builder.SetMessage(GetString(Resource.String.confirmuploadinfo));
			builder.SetTitle(Resource.String.confirmupload);

			builder.SetPositiveButton(GetString(Resource.String.yes), (sender1, e1) =>
				{
					SendIt();
				});

			builder.SetNegativeButton(GetString(Resource.String.no), (sender1, e1) =>
				{
				});

			builder.SetCancelable(true);
			var dialog = builder.Create();
			dialog.Show();
		}

		void SendIt()
		{
			// The route update for presale orders runs before the lock, so it also happens when
			// the order was already sent.
			if (order.AsPresale)
				UpdateRoute(true);

			// The lock on `o` together with the `sent` flag makes a repeated call log and return
			// without uploading again.
			lock (o)
			{
				if (sent)
				{
					DrameTia.Logger.CreateLog("Order already sent");
					return; 
				}

				string title = GetString(Resource.String.uploadordersuccess);
				string message = GetString(Resource.String.uploadordersuccess1);
				bool error = false;
				bool parSent = false;

				try
				{
					// A printed number is generated only for presale orders, only when the config
					// asks for one, and only if the order has none yet.
					if (order.AsPresale && DrameTia.Config.GeneratePresaleNumber && string.IsNullOrEmpty(order.PrintedOrderId))
						order.PrintedOrderId = DrameTia.InvoiceIdProvider.CurrentProvider().GetId(order);

					// An order with no end date is stamped with the current time and saved before
					// the upload.
					if (order.EndDate == DateTime.MinValue)
					{
						order.EndDate = DateTime.Now;
						order.Save();
					}

					// First throws when no batch has the order's BatchId. The catch below then
					// reports this as a failed send.
					var batch = DrameTia.Batch.List.First(x => x.Id == order.BatchId);
					if (batch != null)
					{
						if (batch.ClockedOut == DateTime.MinValue)
						{
							batch.ClockedOut = DateTime.Now;
							batch.Save();
						}
					}

					// The batch's clock-out is stamped if it was unset, and then the batch is
					// sent. The third argument is the inverse of KeepPresaleOrders.
					DrameTia.DataAccess.SendTheOrders(new DrameTia.Batch[] { batch }, null, !Config.KeepPresaleOrders, true);

					// Marks that the main upload succeeded, so the failure path below can tell
					// whether the order type still needs to be set.
					parSent = true;

					if (DrameTia.Config.ParInConsignment)
					{
						if (Config.KeepPresaleOrders) 
						{
							// When presale orders are kept, the kept copy is switched to
							// Consignment after the upload.
							order.OrderType = DrameTia.OrderType.Consignment;
							order.Save ();
						}

						// Send daily par level
						DrameTia.DataAccess.SendDailyParLevel(false);
					}

					if (order.AsPresale)
					{
						if (DrameTia.Config.ParInConsignment || DrameTia.Config.ConsignmentBeta)
						{
							// The new consignment is sent only for presale orders, and only when
							// the par file exists.
							if (System.IO.File.Exists(DrameTia.Config.ConsignmentParFile))
								DrameTia.DataAccess.SendNewConsignment();
						}

					}

					// Set only after every upload above has succeeded; a failure leaves it false
					// so the user can retry.
					sent = true;

					if (DrameTia.Config.ParInConsignment || DrameTia.Config.ConsignmentBeta)
						DrameTia.ClientDailyParLevel.Void(order.Client.ClientId, DateTime.Now.DayOfWeek);
				}
				catch (Exception ex)
				{
					Logger.CreateLog(ex);
					title = GetString(Resource.String.failed);
					message = GetString(Resource.String.pleasetryagain);

					error = true;

					// If the failure happened before the main upload finished and ParInConsignment
					// is on, the order is still switched to Consignment and saved.
					if (!parSent && DrameTia.Config.ParInConsignment) {
						order.OrderType = DrameTia.OrderType.Consignment;
						order.Save ();
					}
				}

				AlertDialog.Builder builder = new AlertDialog.Builder (this);
				builder.SetMessage (message);
				builder.SetTitle (title);
				builder.SetPositiveButton (GetString (Resource.String.ok), (sender1, e1) => {
				});
				builder.SetCancelable (true);
				var dialog = builder.Create ();
				dialog.Show ();
				// Closing the result dialog leaves the screen only on success: the saved state is
				// removed and the app returns to the main activity. After an error the user stays
				// here.
				dialog.DismissEvent += (b, c) => 
					{
						if (!error) 
						{

							ActivityState state = ActivityState.GetState (GetType ().FullName);
							if (state != null)
								ActivityState.RemoveState (state);

							GoBackToMainActivity ();
						}
					};
			}
		}

		void GetPayment()
		{
			RecordGAEvent("add GetPayment button");

			// The intent carries the order id and commingFromFinalize = 1 and is disposed after
			// StartActivity.
			using (var intent = new Intent (this, typeof(PaymentSetValuesActivity)))
			{
				intent.PutExtra("ordersId", order.OrderId.ToString(System.Globalization.CultureInfo.InvariantCulture));
				intent.PutExtra("commingFromFinalize", 1);
				StartActivity(intent);
			}
		}

		/// <summary>
		/// Handles a scan delivered as an Intent. A locked order only shows a message, and the
		/// product lookup uses ourIntentAction to read the scan.
		/// </summary>
		void handleDecodeData(Intent i)
		{
			if (order.Locked()) 
			{
				this.DisplayDialog(GetString(Resource.String.app_name), GetString(Resource.String.orderfinished));
				return;
			}

			var product = ActivityExtensionMethods.FindScannedProduct (this, ourIntentAction, i, order);
			HandleScannedProduct (product);
		}

		public override void OnDecodeData (object sender, EventArgs e)
		{
			// The event may come from another thread, so all work runs on the UI thread. The
			// sender is the scanned text.
			base.RunOnUiThread(() => 
			{
				SetScannerWorking();

				if (order.Locked())
				{
					// This path never reaches HandleScannedProduct, so the scanner is released
					// when the dialog is closed.
					this.DisplayDialog(GetString(Resource.String.app_name), GetString(Resource.String.orderfinished), (b, c) => {
						ReleaseScanner();
					});
					return;
				}

				var dataString = (string) sender;
				var product = ActivityExtensionMethods.FindScannedProduct(this, dataString, null);
				HandleScannedProduct(product);
			});
		}

		/// <summary>
		/// A product that already has a line is scrolled to. A new product gets a line through
		/// UtilAdd, with RefreshList and SetViewToCurrentDetail as callbacks. The scanner is
		/// released in every case, including when the product is null.
		/// </summary>
		void HandleScannedProduct(Product product)
		{
			if (product != null)
			{
				if (order.Details.Any (x=> x.Product.ProductId == product.ProductId)) {
					SetViewToCurrentProduct (adapter.Lines, product);
				} else {
					UtilAdd.AddNewLineInConsignment (this, product, order, RefreshList, SetViewToCurrentDetail);
				}
			}
			ReleaseScanner ();
		}
	}
}
