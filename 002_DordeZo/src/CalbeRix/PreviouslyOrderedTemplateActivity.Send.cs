/*
 * Drives the send side of an order screen built from a template of previously ordered lines, plus
 * a few list and search helpers. Sending runs SendOrder_Click, then SendOrder's checks, then the
 * ContinueSendingOrder confirmation, and ends in SendIt. When a ship date is still needed,
 * SendWithShipDate sets fromSend, and SetDate reads that flag to tell a send-time date pick from
 * an ordinary one. SetDate may then chain on to a PO prompt or to SelectSalesman. The methods
 * share the activity's order, lines, adapter and the fromSend and sent flags, and call order.Save
 * after each change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Locations;
using Android.OS;
using Android.Runtime;
using Android.Text;
using Android.Views;
using Android.Widget;
using DrameTia;

namespace CalbeRix
{
	public partial class PreviouslyOrderedTemplateActivity : TemplateActivity
	{
		/// <summary>
		/// After a Yes, applies previous prices only to lines with a nonzero PreviousOrderedQty;
		/// other lines keep their current price.
		/// </summary>
		protected override void UseLspInAllLines ()
		{
			this.DisplayDialog (GetString (Resource.String.information), GetString (Resource.String.AreYouSureYouWantToFollowSuggestions), false, GetString (Resource.String.Yes), GetString (Resource.String.No), (a, b) => {
				foreach (OdLine line in lines) {
					if (line.PreviousOrderedQty != 0) {
						double orderedPrice = line.PreviousOrderedPrice;
						// The stored previous price is scaled to the line's unit of measure, e.g.
						// 2.50 with a conversion of 12 gives a line price of 30.
						if (line.UoM != null)
							orderedPrice *= line.UoM.Conversion;

						line.Price = orderedPrice;
						// A line without an OrderDetail is not yet in the order, so only the
						// template line gets the new price.
						if (line.OrderDetail != null)
							line.OrderDetail.Price = orderedPrice;
					}
				}

				// The order is saved before the list is rebound so the adapter and UpdateUI show
				// the persisted prices.
				order.Save ();
				adapter.Lines = lines;
				adapter.NotifyDataSetChanged ();
				UpdateUI ();
			}, null);
		}

		protected override void WhatToViewClicked ()
		{
			// (n + 1) % 2 turns 0 into 1 and 1 into 0, so each click flips between the first two
			// values of WhatToViewInList.
			whatToViewInList = (WhatToViewInList)((int)(whatToViewInList + 1) % 2);

			List<OdLine> displayingLines;
			if (whatToViewInList == WhatToViewInList.All)
				displayingLines = lines;
			else
				displayingLines = lines.Where (x => x.OrderDetail != null).ToList ();

			adapter.Lines = displayingLines;
			adapter.NotifyDataSetChanged ();
		}

		void SendOrder_Click (object sender, EventArgs e)
		{
			RecordGAEvent ("send order button");
			SendOrder ();
		}

		/// <summary>
		/// An empty order is always rejected. Every other check applies to presale orders only, and
		/// the first failure shows a dialog and stops. Non-presale orders go straight to
		/// confirmation.
		/// </summary>
		protected override void SendOrder ()
		{
			if (order.Details.Count == 0) {
				this.DisplayDialog (GetString (Resource.String.sendOrder), GetString (Resource.String.orderCantBeEmpty));
				return;
			}

			if (order.AsPresale) {
				double totalWeight = order.TotalWeight;
				// A MinimumWeight of zero or less turns this check off.
				if (Config.MinimumWeight > 0f && totalWeight < Config.MinimumWeight) {
					this.DisplayDialog (GetString (Resource.String.sendOrder), String.Format (GetString (Resource.String.WeightIsTooLow), Config.MinimumWeight, totalWeight));
					return;
				}

				double total = order.OrderTotalCost ();
				// The minimum amount check is skipped when Taltavel is on. Both amounts are shown
				// as currency in the current culture.
				if (!Config.Taltavel && Config.MinimumAmount > 0f && total < Config.MinimumAmount) {
					this.DisplayDialog (GetString (Resource.String.sendOrder), String.Format (GetString (Resource.String.OrderAmountTooLow), Config.MinimumAmount.ToString ("C"),  total.ToString ("C")));
					return;
				}

				if (String.IsNullOrEmpty (order.Comments) && Config.PresaleCommMandatory) {
					this.DisplayDialog (GetString (Resource.String.sendOrder), GetString (Resource.String.OrderCommentMandatory));
					return;
				}

				if (Config.SignatureNameRequired && string.IsNullOrEmpty(order.SignatureName))
				{
					this.DisplayDialog (GetString (Resource.String.sendOrder), GetString (Resource.String.OrderSignNameMandatory));
					return;
				}

				if (Config.ShipViaMandatory) {
					// ShipVia counts as set only when its UDF in ExtraFields is non-empty.
					string value = DataAccess.GetSingleUDF ("ShipVia", order.ExtraFields);
					if (String.IsNullOrEmpty (value)) {
						this.DisplayDialog (GetString (Resource.String.sendOrder), GetString (Resource.String.ShipViaMandatory));
						return;
					}
				}

				// A survey is required only for OrderType.Order orders without one, and only when
				// the client's Survey property is exactly "1". Either answer stops the send, so
				// the user must press send again afterwards.
				if (Config.UseVelbevikSurvey && order.OrderType == OrderType.Order && !order.HasVelbevikSurvey) {
					string surveyraw = DataAccess.GetSingleUDF("Survey", order.Client.ExtraPropertiesAsString);
					var needsSurvey = surveyraw == "1";

					if (needsSurvey) {
						this.DisplayDialog (GetString (Resource.String.sendOrder), "Debe completar una encuesta antes de continuar. Desea realizar la encuesta ahora?", false, GetString(Resource.String.Yes), GetString(Resource.String.No), (b,c) =>{
							GoToSurvey();
						}, (b,c)=>{

						});
						return;
					}
				}

				// Enforced only when image capture is on and images are mandatory for orders.
				if (Config.CaptureImages && Config.ImageInOrderMandatory && order.ImageList.Count <= 0) {
					this.DisplayDialog (GetString (Resource.String.Warning), GetString (Resource.String.ImageCaptureIsMandatory));
					return;
				}
			}

			ContinueSendingOrder ();
		}

		/// <summary>
		/// Shows a Yes/No confirmation. On Yes, a missing ship date is either collected through
		/// SendWithShipDate or treated as blocking, depending on config; otherwise the order is
		/// sent.
		/// </summary>
		void ContinueSendingOrder ()
		{
			AlertDialog.Builder builder = new AlertDialog.Builder (this);
			builder.SetMessage (GetString (Resource.String.sendOrderMessage));
			builder.SetTitle (GetString (Resource.String.Warning));
			builder.SetPositiveButton (GetString (Resource.String.Yes), (sender1, e1) => {
				if (Config.PresaleShipDate) {
					// Year 1 means ShipDate still holds the default DateTime, i.e. no date was
					// picked. This branch does not test AsPresale.
					if (order.ShipDate.Year == 1) {
						SendWithShipDate ();
						return;
					}
				}

				if (Config.ShipDateIsMandatory) {
					if (order.ShipDate.Year == 1) {
						this.DisplayDialog (GetString (Resource.String.sendOrder), GetString (Resource.String.PleaseSelectAShipDate));
						return;
					}
				}

				SendIt ();
			});
			builder.SetNegativeButton (GetString (Resource.String.No), (sender1, e1) => {
			});
			builder.SetCancelable (true);

			AlertDialog dialog = builder.Create ();
			dialog.Show ();
		}

		/// <summary>
		/// The lock covers the sent check and the queuing. sent becomes true only on the worker
		/// after SendTheOrders returns, so it blocks later calls once a send has succeeded.
		/// </summary>
		void SendIt ()
		{
			lock (o) {
				if (sent) {
					Logger.CreateLog ("Order already sent");
					return;
				}
				ProgressDialog progress = ProgressDialog.Show (this, GetString (Resource.String.sendingOrder), GetString (Resource.String.pleaseWait), true);
				string responseMessage = null;
				// The background work stamps the end date, assigns a printed presale number,
				// updates the route, saves and sends the order's batch, in that order.
				ThreadPool.QueueUserWorkItem (state => {
					try {
						// EndDate is set only once; a resend keeps the first value.
						if (order.EndDate == DateTime.MinValue) {
							order.EndDate = DateTime.Now;
						}

						// A printed id is generated only for presales with the option on and no id
						// yet, so it is not replaced on a later save.
						if (order.AsPresale && Config.GeneratePresaleNumber && String.IsNullOrEmpty (order.PrintedOrderId)) {
							order.PrintedOrderId = InvoiceIdProvider.CurrentProvider().GetId(order);
						}

						if (order.AsPresale) {
							UpdateRoute (true);					
						}

						order.Save ();

						// First throws when no batch matches BatchId. That exception is caught
						// below and reported as an unknown error.
						Batch[] batchs = { Batch.List.First (x => x.Id == order.BatchId) };
						DataAccess.SendTheOrders (batchs, null, true, false);
						sent = true;
					} catch (Exception ex) {
						// A non-null responseMessage is how the finally block knows the send
						// failed.
						responseMessage = GetString (Resource.String.UnknownError);
						Logger.CreateLog (ex);
					} finally {
						// Runs on success and on failure. An empty message means success, which
						// switches the title and text and enables the OK navigation below.
						RunOnUiThread (() => {
							string title = GetString (Resource.String.error);
							bool error = true;
							if (String.IsNullOrEmpty(responseMessage))
							{
								title = GetString (Resource.String.success);
								responseMessage = GetString (Resource.String.OrderWasSentSuccessfully);
								error = false;
							}

							AlertDialog.Builder builder = new AlertDialog.Builder (this);
							builder.SetTitle (title);
							builder.SetMessage (responseMessage);
							builder.SetPositiveButton (GetString (Resource.String.ok), (sender1, e1) => {
								// On success the saved activity state is dropped so the screen is
								// not restored. Presales just close this activity; other orders
								// return to the main screen.
								if (!error) {
									var activityState = ActivityState.GetState (GetType ().FullName);
									if (activityState != null)
										ActivityState.RemoveState (activityState);

									if (order.AsPresale) {
										Finish ();
										return;
									}

									GoBackToMainActivity ();
								}
							});
							// Not cancelable, so the user must press OK before navigation happens.
							builder.SetCancelable (false);

							AlertDialog dialog = builder.Create ();
							dialog.Show ();
						});
						// The progress dialog is hidden in its own UI-thread post after the result
						// dialog is queued.
						RunOnUiThread(() => progress.Hide() );
					}
				});
			}
		}

		/// <summary>
		/// Makes sure Salesman.List is filled before the date pick, because SetDate and
		/// SelectSalesman look drivers up in it. A failed load aborts the send with an error.
		/// </summary>
		void SendWithShipDate ()
		{
			if (Salesman.List == null || Salesman.List.Count == 0) {
				try {
					DataAccess.GetSalesmanList ();
				} catch {
					this.DisplayDialog (GetString (Resource.String.error), GetString (Resource.String.ErrorGettingSalesmanDriver));
					return;
				}
			}

			// Makes the next SetDate take the send path instead of only storing the date.
			fromSend = true;
			SetShipDate ();
		}

		/// <summary>
		/// Has two modes. When called during a send, it checks for an already chosen driver and
		/// either opens SelectSalesman with sendit true or stores the date and sends. Otherwise it
		/// stores the date, refreshes the label, and runs the Taltavel discount, PO and driver
		/// steps.
		/// </summary>
		protected override void SetDate (DateTime date)
		{
			if (!fromSend) {
				order.ShipDate = date;
				order.Save ();
				if (order.AsPresale && order.ShipDate != DateTime.MinValue) {
					shipDate.Visibility = ViewStates.Visible;
					shipDate.Text = GetString (Resource.String.shipDateNoColon) + order.ShipDate.ToShortDateString ();
				}
			} else {
				bool previouslySelectedExists = false;
				string value = DataAccess.GetSingleUDF("Salesman", order.ExtraFields);
				if (!String.IsNullOrEmpty (value)) {
					// Convert.ToInt32 throws on a non-numeric Salesman UDF.
					int id = Convert.ToInt32 (value);
					Salesman salesman = Salesman.List.FirstOrDefault (x => x.Id == id);
					if (salesman != null) {
						previouslySelectedExists = true;
					}
				}

				// The driver picker is shown only when config requires it and no existing salesman
				// matches the stored id.
				if (Config.SelectDriverFromPresale && !previouslySelectedExists) {
					SelectSalesman (date, true);
				} else {
					order.ShipDate = date;
					order.Save ();
					SendIt ();
				}
				return;
			}

			if (Config.Taltavel) {
				order.TaltavelCalculateDiscount ();
				RefreshList (true);
			}

			if (order.AsPresale) {
				if (Config.POIsMandatory || order.Client.POIsMandatory) {
					if (string.IsNullOrEmpty (order.PONumber)) {
						GetPONumber ();
						return;
					}
				}

				// Any non-empty ExtraFields, even one without a Salesman entry, counts as already
				// having a driver here.
				if (Config.SelectDriverFromPresale && string.IsNullOrEmpty (order.ExtraFields)) {
					SelectSalesman (date, false);
				}
			}
		}

		/// <summary>
		/// The empty builder handlers only create the buttons. The real handlers are attached after
		/// Show, so a failed check can return while the dialog stays open.
		/// </summary>
		protected override void GetPONumber ()
		{
			AlertDialog.Builder builder = new AlertDialog.Builder (this);
			if (order.OrderType == OrderType.Bill) {
				builder.SetTitle (GetString (Resource.String.poNumberForBill));
			} else {
				builder.SetMessage (GetString (Resource.String.PoNumberMessage));
				builder.SetTitle (GetString (Resource.String.poNumberForOrder));
			}

			EditText edit = new EditText (this);
			edit.Text = order.PONumber ?? string.Empty;
			builder.SetView (edit);
			builder.SetPositiveButton (GetString (Resource.String.ok), (sender1, e1) => {
			});
			builder.SetNegativeButton(GetString (Resource.String.Cancel),(sender1, e1) => {
			});
			builder.SetCancelable(false);

			AlertDialog responseDialog = builder.Create();
			responseDialog.Show();
			responseDialog.Window.SetSoftInputMode (SoftInput.StateAlwaysVisible);
			Button theButton = responseDialog.GetButton((int)DialogButtonType.Positive);
			Button theButton2 = responseDialog.GetButton((int)DialogButtonType.Negative);
			theButton.Click += (sender, args) => {
				var t = edit.Text;

				// A PONumberMaxLength of zero or less means no length limit.
				if (Config.PONumberMaxLength > 0) {
					if (t.Length > Config.PONumberMaxLength) {
						this.DisplayDialog (GetString (Resource.String.information), "The PO Number allows only " + Config.PONumberMaxLength.ToString() + " characters.");
						return;
					}
				}

				// The value is saved before the mandatory check, so an empty entry is stored but
				// the dialog stays open until one is given.
				order.PONumber = t;
				order.Save ();
				poNumber.Text = GetString (Resource.String.PoNumberMessage) + " " + t;
				UpdateUI ();
				if (Config.POIsMandatory || order.Client.POIsMandatory) {
					if (string.IsNullOrEmpty(order.PONumber)) {
						this.DisplayDialog (GetString (Resource.String.information), "PO is mandatory. Please enter it to continue.");
						return;
					}
				}

				responseDialog.Dismiss ();

				// After a PO is accepted on a presale, the flow moves on to driver selection when
				// no extra fields exist yet.
				if (order.AsPresale && Config.SelectDriverFromPresale && string.IsNullOrEmpty (order.ExtraFields)) {
					SelectSalesman (order.ShipDate, false);
				}
			};
			// Cancel cannot close the dialog while a mandatory PO is still empty.
			theButton2.Click += (sender, args) => {
				if (Config.POIsMandatory || order.Client.POIsMandatory) {
					if (string.IsNullOrEmpty(order.PONumber)) {
						this.DisplayDialog (GetString (Resource.String.information), "PO is mandatory. Please enter it to continue.");
						return;
					}
				}
				responseDialog.Dismiss ();
			};
		}

		/// <summary>
		/// Resets fromSend first so a later SetDate is treated as ordinary. The picker lists Driver
		/// or DSD salesmen, sorted by name, that have an inventory site other than the branch site.
		/// </summary>
		void SelectSalesman (DateTime date, bool sendit)
		{
			fromSend = false;

			// Roles is matched with a bitwise AND, so a salesman with either role qualifies.
			const SalesmanRole selectedRole = SalesmanRole.Driver | SalesmanRole.DSD;
			AlertDialog.Builder builder = new AlertDialog.Builder (this);
			builder.SetTitle (GetString (Resource.String.SelectDriverOrSalesman));
			// -1 means nothing is selected; OK then does nothing and the dialog stays open.
			var which = -1;
			List<Salesman> salesmen = Salesman.List.FindAll (x => (x.Roles & selectedRole) > 0).OrderBy (x => x.Name).ToList ();
			salesmen = salesmen.Where (x => x.InventorySiteId > 0 && x.InventorySiteId != Config.BranchSiteId).ToList();
			string value = DataAccess.GetSingleUDF("Salesman", order.ExtraFields);
			if (!String.IsNullOrEmpty (value)) {
				int id = Convert.ToInt32 (value);
				Salesman salesman = salesmen.FirstOrDefault (x => x.Id == id);
				if (salesman != null) {
					// If the stored salesman is filtered out of this list, nothing is preselected.
					which = salesmen.IndexOf (salesman);
				}
			}
			builder.SetSingleChoiceItems(salesmen.Select(x => x.Name).ToArray(), which, (sender,e) => {
				which = e.Which;
			});

			builder.SetCancelable (false);
			builder.SetPositiveButton (GetString (Resource.String.ok), (sender, e) => {
			});
			builder.SetNegativeButton (GetString (Resource.String.Cancel), (sender, e) => {
			});
			AlertDialog responseDialog = builder.Create ();
			responseDialog.Show ();

			Button theButton = responseDialog.GetButton((int)DialogButtonType.Positive);
			Button theButton2 = responseDialog.GetButton((int)DialogButtonType.Negative);
			theButton.Click += (sender, args) => {
				if (which > -1) {
					order.ShipDate = date;
					// Rewrites the Salesman UDF. Empty ExtraFields becomes "Salesman=9" for id 9,
					// and "ShipVia=X" without a Salesman entry becomes "ShipVia=X|Salesman=9". An
					// existing entry is removed before the new one is added.
					if (!string.IsNullOrEmpty(order.ExtraFields))
					{
						string raw = DataAccess.GetSingleUDF("Salesman", order.ExtraFields);
						if (!string.IsNullOrEmpty(raw))
						{
							order.ExtraFields = DataAccess.RemoveSingleUDF("Salesman", order.ExtraFields);
							if (!string.IsNullOrEmpty(order.ExtraFields))
								order.ExtraFields += "|" + "Salesman=" + salesmen[which].Id.ToString();
							else 
								order.ExtraFields = "Salesman=" + salesmen[which].Id.ToString();
						} else
							order.ExtraFields += "|" + "Salesman=" + salesmen[which].Id.ToString();
					}
					else {
						order.ExtraFields = "Salesman=" + salesmen[which].Id.ToString();
					}
					order.Save ();
					driverName.Text = GetString (Resource.String.DriverAbbreviated) + " " + salesmen[which].Name;
					// With sendit, the order is sent before the picker is dismissed.
					if (sendit)
						SendIt ();
					responseDialog.Dismiss ();
				}
			};
			// Cancel is blocked only when driver selection is required and the stored id matches
			// no salesman in the full, unfiltered list.
			theButton2.Click += (sender, args) => {
				bool previouslySelectedExists = false;
				string currentValue = DataAccess.GetSingleUDF("Salesman", order.ExtraFields);
				if (!String.IsNullOrEmpty (currentValue)) {
					int id = Convert.ToInt32 (currentValue);
					Salesman salesman = Salesman.List.FirstOrDefault (x => x.Id == id);
					if (salesman != null) {
						previouslySelectedExists = true;
					}
				}

				if (Config.SelectDriverFromPresale && !previouslySelectedExists) {
					this.DisplayDialog (GetString (Resource.String.information), "Please select the driver to continue.");
					return;
				}
				responseDialog.Dismiss ();
			};
		}

		void Done_Click (object sender, EventArgs e)
		{
			RecordGAEvent ("done button");
			FinalizeOrder ();
		}

		void AddCredit_Click (object sender, EventArgs e)
		{
			RecordGAEvent ("add credit button");
			Intent intent = new Intent (this, DataAccess.ActivityProvider.CreateActivity("OrderCreditActivity").GetType ());
			intent.PutExtra (orderIdIntent, order.OrderId);
			intent.PutExtra ("fromOneDoc", "1");
			StartActivity (intent);
		}

		/// <summary>
		/// Searches the client's category products, or all products when the client has no
		/// category. Matches the lowercase name or the UPC against the term and excludes CategoryId
		/// 0. A single match opens AddItem directly unless the catalog shows products per UoM.
		/// </summary>
		void DoSearchResult (string searchedTerm, Action doIt)
		{
			IEnumerable<Product> theCategory = Product.Products;
			if (order.Client.CategoryId != 0)
				theCategory = ClientCategoryProducts.Find (order.Client.CategoryId).Products;

			// The query is lazy, so each Count or ElementAt below enumerates the products again.
			// doIt runs before the first enumeration.
			var items = theCategory.Where(x => ((x.Name.ToLowerInvariant().IndexOf(searchedTerm) != -1) || (x.Upc.Contains(searchedTerm))) && x.CategoryId != 0);
			if (doIt != null) {
				doIt ();
			}

			if (items.Count () == 0) {
				this.DisplayDialog (GetString (Resource.String.Warning), GetString (Resource.String.SearchedProductNotFound));
			} else if (items.Count () == 1) {
				if (Config.UseCatalog && Config.ShowProductsPerUoM) {
					Intent intent2 = new Intent (this, DataAccess.ActivityProvider.CreateActivity("ProductListActivity").GetType ());
					intent2.PutExtra (orderIdIntent, order.OrderId);
					intent2.PutExtra ("productSearch", searchedTerm);
					intent2.PutExtra ("comingFromSearch", "yes");
					StartActivity (intent2);
				} else {
					Type type = DataAccess.ActivityProvider.CreateActivity("AddItemActivity").GetType();
					using (Intent intent1 = new Intent(this, type)) {
						intent1.PutExtra("productId", items.ElementAt(0).ProductId);
						intent1.PutExtra(orderIdIntent, order.OrderId);
						StartActivity(intent1);
					}
				}
			} else {
				Intent intent2 = new Intent (this, DataAccess.ActivityProvider.CreateActivity("ProductListActivity").GetType ());
				intent2.PutExtra (orderIdIntent, order.OrderId);
				intent2.PutExtra ("productSearch", searchedTerm);
				intent2.PutExtra ("comingFromSearch", "yes");
				StartActivity (intent2);
			}
		}

		/// <summary>
		/// Builds a one-line search dialog with radio buttons choosing between the loaded lines and
		/// the product catalog. isSearchOpen tracks whether the dialog is showing.
		/// </summary>
		void Search_Click (object sender1, EventArgs e1)
		{
			RecordGAEvent ("search button");
			var layoutInflater = LayoutInflater.From (this);
			var promptView = layoutInflater.Inflate (Resource.Layout.UserInputDialogLayout, null);
			AlertDialog.Builder builder = new AlertDialog.Builder (this);
			builder.SetView (promptView);
			builder.SetTitle (Resource.String.Search);
			userInput = promptView.FindViewById<EditText> (Resource.Id.userInput);
			userInput.Text = "";
			userInput.SetLines (1);
			userInput.SetMinLines (1);
			userInput.SetMaxLines (1);
			RadioButton category = promptView.FindViewById<RadioButton> (Resource.Id.category);
			RadioButton inItemsList = promptView.FindViewById<RadioButton> (Resource.Id.inItemsList);

			builder.SetCancelable (false);
			builder.SetPositiveButton (GetString (Resource.String.ok), (sender, e) => {
				// The term is lowercased and trimmed to match the lowercase product names it is
				// compared with.
				var term = userInput.Text.ToLowerInvariant ().Trim ();
				ContinueSearching (term, inItemsList.Checked);
				isSearchOpen = false;
			});
			builder.SetNegativeButton (GetString (Resource.String.Cancel), (sender, e) => {
				isSearchOpen = false;
			});

			AlertDialog dialog = builder.Create ();

			userInput.AfterTextChanged += UserInput_AfterTextChanged;
			var aux = new T123
			{
				Dialog = dialog,
				EditText = userInput
			};
			userInput.Tag = aux;

			dialog.Show ();
			isSearchOpen = true;
			dialog.Window.SetSoftInputMode (SoftInput.StateAlwaysVisible);
		}

		/// <summary>
		/// A template search scans the adapter's current lines, so a filtered view limits it. It
		/// jumps to the first name match; otherwise the catalog search runs.
		/// </summary>
		void ContinueSearching (string searchedTerm, bool findInTemplate)
		{
			if (findInTemplate) {
				var line = adapter.Lines.FirstOrDefault (x => x.Product.Name.ToLowerInvariant ().IndexOf (searchedTerm) != -1);
				if (line != null) {
					SetViewToCurrentProduct (adapter.Lines, line.Product);
				} else {
					this.DisplayDialog (GetString (Resource.String.Warning), GetString (Resource.String.SearchedProductNotFound));
				}
			} else {
				DoSearchResult (searchedTerm, null);
			}
		}

		void ViewCats_Click (object sender, EventArgs e)
		{
			RecordGAEvent ("cats button");
			ShowCategoryActivity ();
		}
	}
}
