/*
 * Abstract base activity for screens that edit one order: it builds the options menu, sends each
 * menu choice to a handler, and implements most handlers as dialogs or activity launches that
 * change the shared `order` field and store it with Save. Subclasses set `order` and the flags and
 * fill in the abstract hooks, which the shared handlers call back (for example UpdateUI after a
 * value is saved). OnCreateOptionsMenu picks the menu resource from asPresale,
 * OnPrepareOptionsMenu shows or hides items from config values and the order's state, and
 * OnOptionsItemSelected maps item ids to handlers. Several paths end the screen by removing the
 * ActivityState stored under the concrete type's full name and calling Finish.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Text;
using Android.Views;
using Android.Widget;
using DrameTia;
using System.Globalization;
using Xamarin.Essentials;

namespace CalbeRix
{
	/// <summary>
	/// Derived activities must assign `order` before the menu is built: both menu callbacks return
	/// early while it is null, and the handlers read it without checking for null.
	/// </summary>
	public abstract class TemplateActivity : ElmetroScannerActivity
    {
        protected List<Offer> offers = new List<Offer>();
        protected List<int> relatedLines = new List<int>();

        protected Order order;

        protected bool isVendor;
        /// <summary>
        /// Chooses which menu resource is inflated and which visibility rules apply in the menu
        /// callbacks. It is this activity's own flag, separate from order.AsPresale, which
        /// UpdateTemplateName, PrintBatch, DeleteOrder and SendByEmail read.
        /// </summary>
        protected bool asPresale;
        protected bool isDelivery;
        protected WhatToViewInList whatToViewInList;
        protected bool offerToastShowed = false;
        protected DatePickerDialogFragment dialog;

        /// <summary>
        /// GetPONumber, the discount-comment dialog and SelectSalesman call this after they save
        /// the order, so the override should redraw whatever shows those values.
        /// </summary>
        protected abstract void UpdateUI();

        /// <summary>
        /// Receives the DateTime picked in the SetShipDate dialog. Storing it on the order is left
        /// to the override, and Dialog_ForceDateSet depends on that store.
        /// </summary>
        protected abstract void SetDate(DateTime date);

        /// <summary>
        /// Reached from the menu_sendorder item.
        /// </summary>
        protected abstract void SendOrder();

        /// <summary>
        /// Reached from the replaceCases item, which OnPrepareOptionsMenu shows only when
        /// Config.LspInAllLines is on.
        /// </summary>
        protected abstract void UseLspInAllLines();

        /// <summary>
        /// Reached from either the whatToView or the menuWhatToView item.
        /// </summary>
        protected abstract void WhatToViewClicked();

        /// <summary>
        /// The title depends on the presale flag and the order type. For example, a presale Order
        /// with IsQuote set gets the quote title, and a non-presale Credit gets the credit title.
        /// Any other order type, such as Bill, leaves the current title unchanged.
        /// </summary>
        protected virtual void UpdateTemplateName(Order order)
        {
            if (order.AsPresale)
            {
                if (order.OrderType == OrderType.Order)
                    SetTitle(order.IsQuote ? Resource.String.quote : Resource.String.presale);
                else if (order.OrderType == OrderType.Credit)
                    SetTitle(Resource.String.creditpresale);
                else if (order.OrderType == OrderType.Return)
                    SetTitle(Resource.String.returnpresale);
            }
            else
            {
                if (order.OrderType == OrderType.Order)
                    SetTitle(Resource.String.orders);
                else if (order.OrderType == OrderType.Credit)
                    SetTitle(Resource.String.credit);
                else if (order.OrderType == OrderType.Return)
                    SetTitle(Resource.String.returns);
            }
        }

        /// <summary>
        /// Only the first property whose key matches counts. A missing or empty value leaves the
        /// order unchanged and skips the save.
        /// </summary>
        protected virtual void AddClientPoNumber()
        {
            // if order po number is not set and client has a specialPO field
            if (string.IsNullOrEmpty(order.PONumber) && order.Client.ExtraProperties != null)
            {
                // The key is lowercased before the comparison, so "SpecialPO" and "SPECIALPO" both
                // match.
                var special = order.Client.ExtraProperties.FirstOrDefault(x => x.Item1.ToLowerInvariant() == "specialpo");
                if (special != null && !string.IsNullOrEmpty(special.Item2))
                {
                    order.PONumber = special.Item2;
                    order.Save();
                }
            }
        }

        /// <summary>
        /// Only the scan menu item calls this, and that item is visible only when
        /// Config.ScannerToUse equals 4.
        /// </summary>
        protected virtual void GotoBarcodeReader()
        {
            Intent intentBarcodeReader = new Intent(this, typeof(BarcodeReaderActivity));
            intentBarcodeReader.PutExtra("orderId", order.OrderId);
            StartActivity(intentBarcodeReader);
        }

        /// <summary>
        /// Used as the callback that OnOptionsItemSelected passes to PrinterProvider.PrintDocument,
        /// with a count of 1. It prints the order `number` times and returns an empty string when
        /// every copy printed, or the failedprint text if any copy failed. For example, with number
        /// 3 and the second copy failing, the third copy is still printed and the failure text is
        /// returned.
        /// </summary>
        protected virtual string PrintBatch(int number)
        {
            var printer = PrinterProvider.CurrentPrinter();

            bool result = true;
            for (int i = 0; i < number; i++)
            {
                // A printed id is generated only while PrintedOrderId is empty, and only if
                // numbering is on for the order's mode (GeneratePresaleNumber for presale,
                // GeneratePreorderNum otherwise). Once the id is saved on the first pass, later
                // copies reuse it.
                if (string.IsNullOrEmpty(order.PrintedOrderId) &&
                   ((order.AsPresale && Config.GeneratePresaleNumber)
                    || (!order.AsPresale && Config.GeneratePreorderNum)))
                {
                    order.PrintedOrderId = InvoiceIdProvider.CurrentProvider().GetId(order);
                    order.Save();
                }

                // A failed copy only clears the flag. The loop continues, so one failure does not
                // stop the remaining copies.
                if (!printer.PrintOrder(order, !order.Finished)) result = false;
            }

            if (result == false)
                return GetString(Resource.String.failedprint);

            return string.Empty;
        }

        /// <summary>
        /// Nothing changes until the user confirms. Confirming detaches a presale order from
        /// today's route, deletes the order's batch and the order, drops the saved activity state
        /// and closes the screen.
        /// </summary>
        protected virtual void DeleteOrder()
        {
            this.DisplayDialog(GetString(Resource.String.pleaseconfirm), GetString(Resource.String.thisactionwillbeirreversable),
                false, GetString(Resource.String.confirm), GetString(Resource.String.cancel),
                (o, e) =>
                {
                    // UpdateRoute runs before the delete because it looks up the route stop from
                    // the order's client and unique id.
                    if (order.AsPresale)
                    {
                        UpdateRoute(false);
                    }
                    // The whole batch whose Id equals the order's BatchId is deleted, not just
                    // this order.
                    var batch = Batch.List.FirstOrDefault(x => x.Id == order.BatchId);
                    if (batch != null)
                    {
                        batch.Delete();
                    }
                    order.Delete();

	                // The state is stored under the concrete subclass's full type name, so this
	                // key matches the one the other exit paths in this class remove.
	                var s = ActivityState.GetState(GetType().FullName);
	                if (s != null)
		                ActivityState.RemoveState(s);
	                
	                Finish();
                });
        }

        /// <summary>
        /// This does nothing unless Config.CloseRouteInPresale is on. It changes only the first
        /// route dated today whose client matches the order's client: `close` true adds the order's
        /// unique id to the stop, and false removes it.
        /// </summary>
        protected virtual void UpdateRoute(bool close)
        {
            // Route is updated only if config is on
            if (!Config.CloseRouteInPresale)
                return;

            // Comparing Date.Date ignores the time of day, so a route dated today at 08:30 still
            // matches. Routes with no client are skipped.
            var newRoute = RouteEx.Routes.FirstOrDefault(x => (x.Date.Date == DateTime.Today) && x.Client != null && x.Client.ClientId == order.Client.ClientId);
            if (newRoute != null)
            {
                if (close)
                    newRoute.AddOrderToStop(order.UniqueId);
                else
                    newRoute.RemoveOrderFromStop(order.UniqueId);
            }
        }

        /// <summary>
        /// The order id goes in as a string under "ordersId", while other launches here pass the
        /// raw OrderId under "orderId". The receiving activity has to read the matching key and
        /// type.
        /// </summary>
        protected virtual void Sign()
        {
            Intent intentSignature = new Intent(this, typeof(OrderSignatureActivity));
            intentSignature.PutExtra("ordersId", order.OrderId.ToString());
            StartActivity(intentSignature);
        }

        /// <summary>
        /// Bill orders get the bill-number title, and every other type gets the PO title and
        /// prompt. The same text box and length check serve both.
        /// </summary>
        protected virtual void GetPONumber()
        {
            AlertDialog.Builder alert = new AlertDialog.Builder(this);
            if (order.OrderType == OrderType.Bill)
                alert.SetTitle(GetString(Resource.String.setbillnumber));
            else
            {
                alert.SetMessage(GetString(Resource.String.enterpo));
                alert.SetTitle(GetString(Resource.String.purchaseordernumber));
            }

            // Set an EditText view to get user input 
            EditText edit = new EditText(this);
            // A null PONumber is shown as an empty box.
            edit.Text = order.PONumber == null ? "" : order.PONumber;
            alert.SetView(edit);

            alert.SetPositiveButton(GetString(Resource.String.done), delegate
            {
                string poNumber = edit.Text;

                // A limit of zero or less turns the check off. With a limit of 10, a 12-character
                // entry shows the error and leaves PONumber as it was.
                if (Config.PONumberMaxLength > 0 && poNumber.Length > Config.PONumberMaxLength)
                {
                    this.DisplayDialog(GetString(Resource.String.error),
                        "The PO Number allows only " + Config.PONumberMaxLength.ToString() + " characters.");
                    return;
                }

                //apply
                order.PONumber = poNumber;
                order.Save();

                UpdateUI();
            });
            alert.SetNegativeButton(GetString(Resource.String.cancel), delegate
            {
                return;
            });
            // The dialog cannot be dismissed with Back or by tapping outside it, so only Done or
            // Cancel closes it.
            alert.SetCancelable(false);

            AlertDialog dialog = alert.Create();
            dialog.Show();
            // The window exists only after Show, so the soft keyboard is forced open at this
            // point.
            dialog.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);
        }

        /// <summary>
        /// Reached from either the offers or the menuReplaceWithSuggested item.
        /// </summary>
        protected virtual void ShowOffers()
        {
            Intent intentOffers = new Intent(this, typeof(OffersActivity));
            intentOffers.PutExtra("orderId", this.order.OrderId);
            StartActivity(intentOffers);
        }

        /// <summary>
        /// An order that already has a discount skips the type chooser and opens the editor in the
        /// stored DiscountType. Otherwise the user picks a type first.
        /// </summary>
        protected virtual void ApplyDiscount()
        {
            // if user has already applied a discount, we allow modifying it
            if (order.DiscountAmount > 0)
            {
                AddEditDiscount(order.DiscountType);
                return;
            }

            RecordGAEvent("menu option Discount");
            AlertDialog.Builder alert = new AlertDialog.Builder(this);
            alert.SetTitle(GetString(Resource.String.setdiscount));
            alert.SetItems(new string[] {GetString(Resource.String.amountdiscount), GetString(Resource.String.percentagediscount)}, (sender, e) =>
            {
                // The list order sets the mapping: index 1 (the percentage entry) gives Percent,
                // and any other index gives Amount.
                AddEditDiscount(e.Which == 1 ? DiscountType.Percent : DiscountType.Amount);
            });

            alert.SetNegativeButton(GetString(Resource.String.cancel), delegate
            {
                return;
            });
            alert.SetCancelable(false);

            AlertDialog dialog = alert.Create();
            dialog.Show();
        }

        /// <summary>
        /// A percent discount is stored as a fraction, so typing 15 stores 0.15. An amount discount
        /// may not exceed OrderTotalCost: with a total of 80, entering 100 shows an error and
        /// changes nothing. After the discount is assigned, a second dialog asks for a discount
        /// comment.
        /// </summary>
        void AddEditDiscount(DiscountType e)
        {
            AlertDialog.Builder alert = new AlertDialog.Builder(this);
            alert.SetMessage(string.Format(GetString(Resource.String.enterdiscount), e.ToString(this)));
            alert.SetTitle(GetString(Resource.String.applydiscount));

            // Set an EditText view to get user input 
            EditText edit = new EditText(this);
            // When a discount is being edited, the box is prefilled in the units the user typed.
            // For example, a stored Percent of 0.15 is shown as 15, and the text is selected so
            // the user can type over it.
            if (order.DiscountAmount > 0)
            {
                float d = order.DiscountAmount;
                if (order.DiscountType == DiscountType.Percent)
                    d *= 100.0f;
                // The current culture is used so the decimal separator matches what
                // Convert.ToSingle(string) expects when the text is read back.
                edit.Text = d.ToString(CultureInfo.CurrentCulture);
                edit.SetSelectAllOnFocus(true);
                edit.SelectAll();
            }
            // Asks for a numeric keyboard that allows a decimal point.
            edit.InputType = InputTypes.ClassNumber | InputTypes.NumberFlagDecimal;

            alert.SetView(edit);

            alert.SetPositiveButton(GetString(Resource.String.done), delegate
            {
                string discount = edit.Text;
                try
                {
                    // Empty or non-numeric text throws here. The empty catch below then ends the
                    // handler with the order unchanged.
                    var d = Convert.ToSingle(discount);
                    //apply

                    if (e == DiscountType.Percent)
                    {
                        order.DiscountAmount = d / 100.0f;
                        order.DiscountType = DiscountType.Percent;
                    }
                    else
                    {
                        // Only amount discounts are checked against the order total. The percent
                        // branch applies any parsed value.
                        if (d > order.OrderTotalCost())
                        {
                            this.DisplayDialog(GetString(Resource.String.error), GetString(Resource.String.discountbiggerthanordertotal));
                            return;
                        }
                        order.DiscountAmount = d;
                        order.DiscountType = DiscountType.Amount;
                    }

				    /* Add a discount comment */
					AlertDialog.Builder alert2 = new AlertDialog.Builder(this);
					alert2.SetMessage(GetString(Resource.String.discountcomment));
					alert2.SetTitle(GetString(Resource.String.discountcomment));

					// Set an EditText view to get user input 
					EditText edit2 = new EditText(this);
					edit2.Text = order.DiscountComment == null ? "" : order.DiscountComment;
					alert2.SetView(edit2);

					alert2.SetPositiveButton(GetString(Resource.String.done), delegate
					{
						string discountComment = edit2.Text;

						//apply
						order.DiscountComment = discountComment;
						// The discount fields set in the first dialog are saved only here,
						// together with the comment. UpdateUI also runs only from this button.
						order.Save();


						UpdateUI();
					});
					alert2.SetNegativeButton(GetString(Resource.String.cancel), delegate
					{
						return;
					});
					alert2.SetCancelable(false);

					AlertDialog dialog2 = alert2.Create();
					dialog2.Show();
					dialog2.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);
                }
                catch
                {
                }
            });
            alert.SetNegativeButton(GetString(Resource.String.cancel), delegate
            {
                return;
            });
            alert.SetCancelable(false);
            var da = alert.Create();
            da.Show();
            da.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);
        }

        /// <summary>
        /// For a presale order with numbering on and no printed id, the id is generated and saved
        /// before the PDF is built. PrintBatch tests the same empty field, so a later print reuses
        /// this id. Non-presale orders get no id here.
        /// </summary>
        protected virtual void SendByEmail()
        {
            if (order.AsPresale && Config.GeneratePresaleNumber && string.IsNullOrEmpty(order.PrintedOrderId))
            {
                order.PrintedOrderId = InvoiceIdProvider.CurrentProvider().GetId(order);
                order.Save();
            }

            PdfHelper.SendOrderByEmail(order, this);
        }

        /// <summary>
        /// The picker opens on the stored ship date, or on today when the stored date is
        /// DateTime.MinValue (not set). DateSet passes the choice to SetDate, and ForceDateSet may
        /// reopen the picker.
        /// </summary>
        protected virtual void SetShipDate()
        {
            DateTime shipDate = order.ShipDate;

            if (shipDate == DateTime.MinValue)
                shipDate = DateTime.Today;

            var dialog = new DatePickerDialogFragment(this, shipDate, DateTime.Today, GetString(Resource.String.estimateddeliverydate) + ":");
            dialog.DateSet += delegate (object sender, EventArgs e) 
            {
                // The fragment reports the chosen date as the event's sender, so the sender is
                // cast straight to DateTime.
                DateTime selectedDate = (DateTime)sender;
                SetDate(selectedDate);
            };

            dialog.ForceDateSet += Dialog_ForceDateSet;
            
            dialog.Show(FragmentManager, null);
        }

        /// <summary>
        /// While the order still has no ship date and Config.ShipDateIsMandatory is on, this
        /// reopens the picker. The picker keeps coming back until SetDate's override has written a
        /// date to the order.
        /// </summary>
        private void Dialog_ForceDateSet(object sender, EventArgs e)
        {
            if (order.ShipDate == DateTime.MinValue && Config.ShipDateIsMandatory)
            {
                SetShipDate();
            }
        }

        /// <summary>
        /// The client id is passed under "clientIdIntent".
        /// </summary>
        protected virtual void EditClient()
        {
            Intent intentEditClient = new Intent(this, typeof(EditClientActivity));
            intentEditClient.PutExtra("clientIdIntent", order.Client.ClientId);
            StartActivity(intentEditClient);       
        }

        /// <summary>
        /// OnPrepareOptionsMenu shows this item only for a finished order with no linked invoice
        /// payment and with prices not hidden.
        /// </summary>
        protected virtual void GetPayment()
        {
            // The using block disposes the Intent wrapper after StartActivity has handed the
            // intent to Android. The extra "commingFromFinalize" is set to 1.
            using (Intent intentPaymentSetValues = new Intent(this, typeof(PaymentSetValuesActivity)))
            {
                intentPaymentSetValues.PutExtra("ordersId", order.OrderId.ToString());
                intentPaymentSetValues.PutExtra("commingFromFinalize", 1);
                StartActivity(intentPaymentSetValues);
            }
        }

        /// <summary>
        /// The current CompanyId is passed as a string, or null when it is 0 (not set). The
        /// callback copies the name and id from the static CompanyInfo.SelectedCompany, so it
        /// relies on the dialog having stored the choice there before calling back.
        /// </summary>
        protected virtual void SelectCompany(){
            this.SelectCompanyDialog(order.SalesmanId, order.Client.ClientId, () =>
            {
                
                order.CompanyName = CompanyInfo.SelectedCompany.CompanyName;
                order.CompanyId = CompanyInfo.SelectedCompany.CompanyId;
                order.Save();
            },
            order.CompanyId == 0 ? null : order.CompanyId.ToString());
        }

        /// <summary>
        /// The products come from extra-property text: the first product containing "caseInOut=1"
        /// is the in product, and the first containing "caseInOut=0" is the out product. With exit
        /// true (the default), this is an exit step. The screen closes without a prompt if neither
        /// product exists, if the order already has lines for every product that exists, or if
        /// another Order or Credit in the same batch has them. With exit false (the menu path), it
        /// returns silently when no product exists, shows an error when another batch order has the
        /// lines, and otherwise opens the prompt prefilled with the current quantities.
        /// </summary>
        protected virtual void EnterCasesInOut(bool exit = true)
        {
            var cicList = Product.Products.Where(x => x.ExtraPropertiesAsString.Contains("caseInOut"));
            var prodIn = cicList.FirstOrDefault(x => x.ExtraPropertiesAsString.Contains("caseInOut=1"));
            var prodOut = cicList.FirstOrDefault(x => x.ExtraPropertiesAsString.Contains("caseInOut=0"));

            // The state is looked up once and passed to the prompt, so the prompt can remove it
            // when it closes the screen after saving.
            var state = ActivityState.GetState(GetType().FullName);
            if (prodIn == null && prodOut == null)
            {
                if (exit)
                {
                    if (state != null)
                        ActivityState.RemoveState(state);

                    Finish();
                }
                return;
            }

            // Lines are matched by ProductId and the first match is used. A missing product gives
            // a null line.
            var crateInLine = prodIn != null ? order.Details.FirstOrDefault(x => x.Product.ProductId == prodIn.ProductId) : null;
            var crateOutLine = prodOut != null ? order.Details.FirstOrDefault(x => x.Product.ProductId == prodOut.ProductId) : null;

            if (exit)
            {
                // A product that does not exist counts as satisfied. For example, if only the in
                // product exists and the order already has its line, the screen closes without a
                // prompt.
                if (((prodIn == null) || (prodIn != null && crateInLine != null)) &&
                    ((prodOut == null) || (prodOut != null && crateOutLine != null)))
                {
                    if (exit)
                    {
                        if (state != null)
                            ActivityState.RemoveState(state);

                        Finish();
                        return;
                    }
                }
            }

            var batch = Batch.List.FirstOrDefault(x => x.Id == order.BatchId);
            if (batch != null)
            {
                    // Only other orders in the same batch with type Order or Credit are checked.
                    // The first one that holds every needed line ends the flow.
                    var restOrders = batch.Orders().Where(x => (x.OrderId != order.OrderId) && (x.OrderType == OrderType.Order || x.OrderType == OrderType.Credit));
                    foreach (var o in restOrders)
                {
                        if (((prodIn == null) || (prodIn != null && o.Details.FirstOrDefault(x => x.Product.ProductId == prodIn.ProductId) != null)) &&
                            ((prodOut == null) || (prodOut != null && o.Details.FirstOrDefault(x => x.Product.ProductId == prodOut.ProductId) != null)))
                    {
                        if (exit)
                        {
                            if (state != null)
                                ActivityState.RemoveState(state);
                            Finish();
                        }
                        else
                            this.DisplayDialog(GetString(Resource.String.error), GetString(Resource.String.cicloadedinpreviousorder));
                        return;
                    }
                }
            }

            // Reached when lines are missing on exit, or whenever the menu opens this with no
            // other batch order holding the lines.
            CrateInOutPromp(prodIn, crateInLine, prodOut, crateOutLine, exit, state);
        }

        /// <summary>
        /// Each section of the prompt belongs to one product. A section whose product does not
        /// exist is hidden, and its box reference is set to null so the Done handler neither checks
        /// nor saves it. Missing lines are created and added to the order, quantities are set, and
        /// the order is saved once. When `exit` is true, the saved state is then removed and the
        /// screen closes.
        /// </summary>
        private void CrateInOutPromp(Product prodIn, OrderDetail crateInLine, Product prodOut, OrderDetail crateOutLine, bool exit, ActivityState state)
        {
            var alert = new AlertDialog.Builder(this);
            alert.SetTitle(GetString(Resource.String.enterqty));
            var inflater = LayoutInflater.From(this);
            View view = inflater.Inflate(Resource.Layout.PromptCasesInOut, null);
            var edit1 = view.FindViewById<EditText>(Resource.Id.PromptCasesInOutEnterDateEditText);
            edit1.InputType = InputTypes.ClassNumber | InputTypes.NumberFlagDecimal;
            edit1.SetSelectAllOnFocus(true);
            if (crateInLine != null)
                edit1.Text = crateInLine.Qty.ToString();

            if (prodIn == null)
            {
                var linearLayout = view.FindViewById<LinearLayout>(Resource.Id.PromptCasesInOutCratesIn);
                linearLayout.Visibility = ViewStates.Gone;
                // Setting the box to null is what makes validation and saving skip the hidden in
                // section.
                edit1 = null;
            }

	        var edit2 = view.FindViewById<EditText>(Resource.Id.PromptCasesInOutDateEnterDateEditText);
            edit2.InputType = InputTypes.ClassNumber | InputTypes.NumberFlagDecimal;
            edit2.SetSelectAllOnFocus(true);
            if (crateOutLine != null)
                edit2.Text = crateOutLine.Qty.ToString();

            // The out section is hidden through the layout's PromptCasesInOutLineSeparator
            // container.
            if (prodOut == null)
            {
                var linearLayout = view.FindViewById<LinearLayout>(Resource.Id.PromptCasesInOutLineSeparator);
                linearLayout.Visibility = ViewStates.Gone;
                edit2 = null;
            }

            alert.SetView(view);
            alert.SetPositiveButton(GetString(Resource.String.done), delegate
            {
                // Every visible box must hold text. For example, with both products present and
                // the out box empty, an error is shown and nothing is saved.
                if ((edit1 != null && string.IsNullOrEmpty(edit1.Text)) || 
                    (edit2 != null && string.IsNullOrEmpty(edit2.Text)))
                {
                    this.DisplayDialog(GetString(Resource.String.error), GetString(Resource.String.pleaseenteravalue));
                    return;
                }

                float totalCratesIn = 0, totalCratesOut = 0;

                try
                {
                if (edit1 != null)
                {
                    // float.TryParse sets the out value to 0 when it fails, so text that does not
                    // parse is saved as a quantity of 0.
                    float.TryParse(edit1.Text, out totalCratesIn);

                        if (crateInLine == null)
                        {
                            // A new line is created with quantity 0 and added to the order, and
                            // then its quantity is set below.
                            crateInLine = new OrderDetail(prodIn, 0, order);
                            order.AddDetail(crateInLine);
                        }

                        crateInLine.Qty = totalCratesIn;
                    }
                    if (edit2 != null)
                {
                    float.TryParse(edit2.Text, out totalCratesOut);

                        if (crateOutLine == null)
                        {
                            // The out line is created as a credit line that is not marked damaged.
                            crateOutLine = new OrderDetail(prodOut, 0, order) {IsCredit = true, Damaged = false};
                            order.AddDetail(crateOutLine);
                        }

                        crateOutLine.Qty = totalCratesOut;
                    }
                    
                    // One Save covers both lines. Any exception here or above is logged and
                    // reported with the somefieldswrong message instead of closing the screen.
                    order.Save();
                    if (exit)
                    {
                        if (state != null)
                            ActivityState.RemoveState(state);

                        Finish();
                    }
            }
            catch (Exception ex)
            {
                Logger.CreateLog(ex);
                this.DisplayDialog(GetString(Resource.String.error), GetString(Resource.String.somefieldswrong));
            }

            });
            alert.SetNegativeButton(GetString(Resource.String.cancel), delegate
            {
                return;
            });
            alert.SetCancelable(false);
            AlertDialog d = alert.Create();
            d.Show();
            d.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);
        }

        /// <summary>
        /// Comments are edited in the PromptDate layout's text box. Done saves the text, and Cancel
        /// discards it.
        /// </summary>
        protected virtual void ShowCommentsDialog()
        {
            var inflater = LayoutInflater.From(this);
            View view = inflater.Inflate(Resource.Layout.PromptDate, null);
            AlertDialog.Builder alert = new AlertDialog.Builder(this);

            alert.SetView(view);

            EditText userInput = view.FindViewById<EditText>(Resource.Id.PromptDateEnterDateEditText);
            userInput.Text = order.Comments;

            alert.SetCancelable(false);
            alert.SetPositiveButton(GetString(Resource.String.done), (sender, e) =>
            {
                order.Comments = userInput.Text;
                order.Save();
            });
            // The variable is declared before the Cancel lambda so the closure can refer to the
            // dialog that is created below it.
            AlertDialog alertDialog = null;

            alert.SetNegativeButton(GetString(Resource.String.cancel), (sender, e) =>
            {
                alertDialog.Cancel();
            });
            alertDialog = alert.Create();
            alertDialog.Show();
            alertDialog.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);
        }

        /// <summary>
        /// The value is kept as the "ShipVia" entry inside order.ExtraFields and is read and
        /// written through the DataAccess helpers. The layout's own title is hidden because the
        /// dialog already has a title.
        /// </summary>
        protected virtual void AddEditShipVia()
        {
            var inflater = LayoutInflater.From(this);
            View view = inflater.Inflate(Resource.Layout.PromptDate, null);
            AlertDialog.Builder alert = new AlertDialog.Builder(this);
            alert.SetTitle(GetString(Resource.String.shipvia));
            alert.SetView(view);

            var title = view.FindViewById<TextView>(Resource.Id.PromptDateTitle);
            title.Visibility = ViewStates.Gone;

            EditText userInput = view.FindViewById<EditText>(Resource.Id.PromptDateEnterDateEditText);

            // The box is prefilled only when a non-empty value is stored.
            string shipVia = DataAccess.GetSingleUDF("ShipVia", order.ExtraFields);
            if (!string.IsNullOrEmpty(shipVia))
                userInput.Text = shipVia;

            alert.SetCancelable(false);
            // SyncSingleUDF returns the whole updated ExtraFields text, which replaces the old
            // text before the save.
            alert.SetPositiveButton(GetString(Resource.String.done), (sender, e) =>
            {
                //apply
                order.ExtraFields = DataAccess.SyncSingleUDF("ShipVia", userInput.Text, order.ExtraFields);

                order.Save();
            });
            alert.SetNegativeButton(GetString(Resource.String.cancel), (sender, e) =>
            {
                return;
            });

            AlertDialog dialog = alert.Create();
            dialog.Show();
            dialog.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);
        }

        protected virtual void ViewCapturedImages()
        {
            Intent intent = new Intent(this, typeof(ViewCapturedImagesActivity));
            intent.PutExtra("orderId", order.OrderId);
            StartActivity(intent);
        }

        /// <summary>
        /// With no order yet, this returns true without inflating anything, so the menu is empty.
        /// Each FindItem result is null-checked because an id may not exist in the inflated menu
        /// resource.
        /// </summary>
        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            if (order == null)
                return true;

            if (asPresale)
            {
                MenuInflater.Inflate(Resource.Menu.pre_order, menu);
            }
            else
            {
                MenuInflater.Inflate(Resource.Menu.order_edit, menu);
            }

            // The scan item is shown only when Config.ScannerToUse equals 4.
            var mnu = menu.FindItem(Resource.Id.scan);
            if (mnu != null)
                mnu.SetVisible(Config.ScannerToUse == 4);

            mnu = menu.FindItem(Resource.Id.menu_wholeSalerPriceLevel);
            if (mnu != null)
                mnu.SetVisible(Config.AllowSelectPriceLevel);

            mnu = menu.FindItem(Resource.Id.menu_notOnFile);
            if (mnu != null)
                mnu.SetVisible(Config.VelbevikCrap);


            return true;
        }

        /// <summary>
        /// The base class prepares the menu first. The presale branch shows items mostly from
        /// config values. The order branch also hides edit actions once the order is finished or
        /// locked. The items after the branch apply to both modes.
        /// </summary>
        public override bool OnPrepareOptionsMenu(IMenu menu)
        {
            base.OnPrepareOptionsMenu(menu);
            if (order == null)
                return true;

            var finished = order.Finished;
            // This reads order.Client without a null check, so the order must have a client by the
            // time the menu is prepared.
            var discount = order.Client.UseDiscount;

            if (asPresale)
            {
                var mnu = menu.FindItem(Resource.Id.apply_discount);
                if (mnu != null)
                    mnu.SetVisible(discount);

                mnu = menu.FindItem(Resource.Id.getponumber);
                if (mnu != null)
                {
                    mnu.SetVisible(true);
                    if (order.OrderType == OrderType.Bill)
                        mnu.SetTitle(GetString(Resource.String.setbillnumber));
                }

                mnu = menu.FindItem(Resource.Id.printdropdownmenu);
                if (mnu != null)
                    mnu.SetVisible(Config.PrinterAvailable);

                mnu = menu.FindItem(Resource.Id.setShipVia);
                if (mnu != null)
                    mnu.SetVisible(Config.ShowShipVia);

                mnu = menu.FindItem(Resource.Id.setshipdate);
                if (mnu != null)
                    mnu.SetVisible(Config.SetShipDate);


            }
            else
            {
                // The discount item needs all three: the order is not finished, the client uses
                // discounts, and the order is not locked.
                var mnu0 = menu.FindItem(Resource.Id.discountdropdownmenu);
                if (mnu0 != null)
                    mnu0.SetVisible(!finished && discount && !order.Locked());

                mnu0 = menu.FindItem(Resource.Id.offers);
                if (mnu0 != null)
                    mnu0.SetVisible(!finished && !order.Locked());

                mnu0 = menu.FindItem(Resource.Id.printdropdownmenu);
                // Printing here depends only on Config.LockOrderAfterPrinted, not on whether the
                // order is finished.
                if (mnu0 != null)
                    mnu0.SetVisible(!Config.LockOrderAfterPrinted);

                mnu0 = menu.FindItem(Resource.Id.getpodropdwonmenu);
                if (mnu0 != null)
                {
                    // The PO item shows for Bill orders or when SetPO or POIsMandatory is on, and
                    // only while the order is unfinished. Bill orders relabel it as the bill
                    // number.
                    mnu0.SetVisible((order.OrderType == OrderType.Bill || Config.SetPO || Config.POIsMandatory) && !finished);
                    if (order.OrderType == OrderType.Bill)
                    {
                        mnu0.SetTitle(GetString(Resource.String.setbillnumber));
                    }
                }

                mnu0 = menu.FindItem(Resource.Id.getpaymentdropdownmenu);
                // A payment counts as linked when its OrderId text contains this order's UniqueId
                // anywhere in it.
                var invoicePayment = InvoicePayment.List.FirstOrDefault(x => x.OrderId != null && x.OrderId.IndexOf(order.UniqueId) >= 0);
                if (mnu0 != null)
                    mnu0.SetVisible(finished && invoicePayment == null && !Config.HidePriceInTransaction);

                mnu0 = menu.FindItem(Resource.Id.whatToView);
                if (mnu0 != null)
                    mnu0.SetVisible(!finished);
            }

            // The edit-client item is hidden in both modes.
            var editClientMnu = menu.FindItem(Resource.Id.menu_editclient);
            if (editClientMnu != null)
            {
                editClientMnu.SetVisible(false);
            }

            var selectCompanyMnu = menu.FindItem(Resource.Id.selectCompany);
            // The company chooser appears only when more than one company is known.
            if (selectCompanyMnu != null)
                selectCompanyMnu.SetVisible((CompanyInfo.Companies.Count > 1));

            var enterCIC = menu.FindItem(Resource.Id.enterCaseInOut);
            if (enterCIC != null)
            {
                // This repeats the product lookup from EnterCasesInOut. The item shows only when
                // MustEnterCaseInOut is on, the order is an Order or a Credit, and at least one of
                // the two products exists.
                var cicList = Product.Products.Where(x => x.ExtraPropertiesAsString.Contains("caseInOut"));
                var prodIn = cicList.FirstOrDefault(x => x.ExtraPropertiesAsString.Contains("caseInOut=1"));
                var prodOut = cicList.FirstOrDefault(x => x.ExtraPropertiesAsString.Contains("caseInOut=0"));
                enterCIC.SetVisible((Config.MustEnterCaseInOut && (order.OrderType == OrderType.Order || order.OrderType == OrderType.Credit)) && (prodIn != null || prodOut != null));
            }

            var replaceCases = menu.FindItem(Resource.Id.replaceCases);
            if (replaceCases != null)
                replaceCases.SetVisible(Config.LspInAllLines);

            var viewCapturedImages = menu.FindItem(Resource.Id.viewCapturedLspImages);
            if (viewCapturedImages != null)
                viewCapturedImages.SetVisible(Config.CaptureImages);

            var setDefaultSalesman = menu.FindItem(Resource.Id.reloadsalesman);
            if (setDefaultSalesman != null)
                setDefaultSalesman.SetVisible(asPresale);

            var takeSurvay = menu.FindItem(Resource.Id.takesurvay);
            if (takeSurvay != null)
                takeSurvay.SetVisible(!string.IsNullOrEmpty(Config.SurveyQuestions));



            return true;
        }

        /// <summary>
        /// Every id handled here returns true to consume the event. Unknown ids go to the base
        /// class.
        /// </summary>
        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            // The "more" item is consumed with no action.
            if (item.ItemId == Resource.Id.more)
                return true;

            // The up button is sent through OnKeyDown with the Back key code and a null event. Any
            // override of OnKeyDown must therefore accept a null KeyEvent.
            if (item.ItemId == Android.Resource.Id.Home)
            {
                return OnKeyDown(Keycode.Back, null);
            }

            if (item.ItemId == Resource.Id.scan)
            {
                GotoBarcodeReader();
                return true;
            }
            else if (item.ItemId == Resource.Id.reloadsalesman)
            {
                SelectSalesman();
                return true;
            }
            else if (item.ItemId == Resource.Id.printdropdownmenu)
            {
                // PrintBatch is passed as the callback, with 1 as its count.
                PrinterProvider.PrintDocument(this, PrintBatch, 1);
                return true;
            }
            else if (item.ItemId == Resource.Id.deleteresumemenu)
            {
                RecordGAEvent("menu option delete");
                DeleteOrder();
                return true;
            }
            else if (item.ItemId == Resource.Id.signaturedropdownmenu)
            {
                RecordGAEvent("menu option signature");
                Sign();
                return true;
            }
            else if (item.ItemId == Resource.Id.getponumber || item.ItemId == Resource.Id.getpodropdwonmenu)
            {
                RecordGAEvent("menu option PO number");
                GetPONumber();
                return true;
            }
            else if (item.ItemId == Resource.Id.offers || item.ItemId == Resource.Id.menuReplaceWithSuggested)
            {
                RecordGAEvent("offers menu");
                ShowOffers();
                return true;
            }
            else if (item.ItemId == Resource.Id.discountdropdownmenu || item.ItemId == Resource.Id.apply_discount)
            {
                RecordGAEvent("menu option Add Discount");
                ApplyDiscount();
                return true;
            }
            else if (item.ItemId == Resource.Id.comments || item.ItemId == Resource.Id.menuAddComment)
            {
                RecordGAEvent("menu option Add Comment");
                ShowCommentsDialog();
                return true;
            }
            else if (item.ItemId == Resource.Id.whatToView || item.ItemId == Resource.Id.menuWhatToView)
            {
                WhatToViewClicked();
                return true;
            }
            else if (item.ItemId == Resource.Id.sendemaildropdownmenu || item.ItemId == Resource.Id.sendemail)
            {
                RecordGAEvent("menu option Send by email");
                SendByEmail();
                return true;
            }
            else if (item.ItemId == Resource.Id.setshipdate)
            {
                RecordGAEvent("menu option Ship date");
                SetShipDate();
                return true;
            }
            else if (item.ItemId == Resource.Id.menu_sendorder)
            {
                RecordGAEvent("menu option send order");
                SendOrder();
                return true;
            }
            else if (item.ItemId == Resource.Id.menu_editclient)
            {
                EditClient();
                return true;
            }
            else if (item.ItemId == Resource.Id.getpaymentdropdownmenu)
            {
                RecordGAEvent("menu option payment");
                GetPayment();
                return true;
            }
            else if (item.ItemId == Resource.Id.selectCompany)
            {
                RecordGAEvent("menu option select company");
                SelectCompany();
                return true;
            }
            else if (item.ItemId == Resource.Id.enterCaseInOut)
            {
                // Passing false lets the user add or edit the quantities without the screen
                // closing afterward.
                EnterCasesInOut(false);
                return true;
            }
            else if (item.ItemId == Resource.Id.menuSharePdf)
            {
                PdfHelper.ShowOrderPdf(order, this);
                return true;
            }
            else if (item.ItemId == Resource.Id.menu_shareAs)
            {
                // An empty file name means the PDF could not be built. In that case only an error
                // dialog is shown.
                var fileName = PdfHelper.GetOrderPdf(order, this);
                if (string.IsNullOrEmpty(fileName))
                {
                            this.DisplayDialog(GetString(Resource.String.error), GetString(Resource.String.couldnotgeneratepdf));
                    return true;
                }
                try
                {
                    ShareFileRequest request = new ShareFileRequest();
                    request.Title = "Share Order as Pdf";
                    request.File = new ShareFile(fileName);
                    // The returned task is not awaited. The catch below logs the exception text
                    // and still returns true.
                    Share.RequestAsync(request);
                }
                catch (Exception e)
                {
                    Logger.CreateLog(e.ToString());
                    return true;
                }

                return true;
            }
            else if (item.ItemId == Resource.Id.setShipVia)
            {
                AddEditShipVia();
                return true;
            }
            else if (item.ItemId == Resource.Id.replaceCases)
            {
                UseLspInAllLines();
                return true;
            }
            else if (item.ItemId == Resource.Id.viewCapturedLspImages)
            {
                ViewCapturedImages();
                return true;
            }
            else if (item.ItemId == Resource.Id.menu_wholeSalerPriceLevel)
            {
                SelectPriceLavel();
                return true;
            }
            else if (item.ItemId == Resource.Id.takesurvay)
            {
                TakeSurvey();
                return true;
            }
            else if (item.ItemId == Resource.Id.menu_notOnFile)
            {
                EnterEditVelbevikValues();
                return true;
            }
            else
                return base.OnOptionsItemSelected(item);
        }

        /// <summary>
        /// The order id is passed under "orderId" to the survey activity.
        /// </summary>
        void TakeSurvey()
        {
            Type activityType = typeof(SurveyLiteActivity);

            Intent intent = new Intent(this, activityType);
            intent.PutExtra("orderId", order.OrderId);
            StartActivity(intent);
        }

        /// <summary>
        /// The list puts the level with Id 0 first, when it exists, followed by the others sorted
        /// by name. The client's "allowedPriceLevel" entry can narrow that list. Pressing Done with
        /// nothing selected leaves the order unchanged.
        /// </summary>
        void SelectPriceLavel()
        {
            AlertDialog.Builder alert = new AlertDialog.Builder(this);
            alert.SetTitle(GetString(Resource.String.pleaseselect));

            int which = -1;
            var levels = PriceLevel.List.Where(x => x.Id > 0).OrderBy(x => x.Name).ToList();
            var defaultLevel = PriceLevel.List.FirstOrDefault(x => x.Id == 0);
            if (defaultLevel != null)
                levels.Insert(0, defaultLevel);

            // The entry is read from the client's non-visible extra properties, not from the
            // order.
            var priceLevelUdf = DataAccess.GetSingleUDF("allowedPriceLevel", order.Client.NonvisibleExtraPropertiesAsString);

            if (!string.IsNullOrEmpty(priceLevelUdf))
            {
                // Ids are compared as exact strings after splitting on commas. For example, "2,5"
                // keeps levels 2 and 5 and also drops the Id 0 level, because 0 is not listed.
                List<string> parts = priceLevelUdf.Split(',').ToList<string>();

                levels = levels.Where(x => parts.Contains(x.Id.ToString())).ToList();
            }

            // Nothing is preselected (index -1). The click only records the index, which is
            // applied when Done is pressed.
            alert.SetSingleChoiceItems(levels.Select(x => x.Name).ToArray(), -1, (sender, e) =>
            {
                which = e.Which;
            });

            alert.SetCancelable(false);
            alert.SetPositiveButton(GetString(Resource.String.done), (sender, e) =>
            {
                // `which` indexes the filtered list, so it matches the names shown in the dialog.
                if (which > -1)
                {
                    var level = levels[which];
                    order.PriceLevelId = level.Id;
                    order.Save();
                }
            });
            alert.SetNegativeButton(GetString(Resource.String.cancel), (sender, e) =>
            {
                return;
            });
            AlertDialog dialog = alert.Create();
            dialog.Show();
        }

        /// <summary>
        /// The chooser lists salesmen that hold the Driver or DSD role and have a non-zero
        /// inventory site other than Config.BranchSiteId. The choice is stored as a "Salesman"
        /// entry in order.ExtraFields, and the activity then refreshes.
        /// </summary>
        void SelectSalesman()
        {
            var selectedRole = (SalesmanRole.Driver | SalesmanRole.DSD);
            AlertDialog.Builder alert = new AlertDialog.Builder(this);
            alert.SetTitle(GetString(Resource.String.pleaseselect));

            int which = -1;
            // The bitwise test accepts a salesman who holds either role, or both.
            var salesmen = Salesman.List.Where(x => (x.Roles & selectedRole) > 0).OrderBy(x => x.Name).ToList();

            // For DSD, only sites different than zero and different than the current branch
            salesmen = salesmen.Where(x => x.InventorySiteId > 0 && x.InventorySiteId != Config.BranchSiteId).ToList();
            
            alert.SetSingleChoiceItems(salesmen.Select(x => x.Name).ToArray(), -1, (sender, e) =>
            {
                which = e.Which;
            });

            alert.SetCancelable(false);
            alert.SetPositiveButton(GetString(Resource.String.done), (sender, e) =>
            {
                // ExtraFields entries are joined with "|". For example, empty fields become
                // "Salesman=7", and "A=1" with no salesman entry becomes "A=1|Salesman=7". An
                // existing Salesman entry is removed first, and the new one is appended to
                // whatever remains.
                if (which > -1)
                {
                    //apply
                    // We remove the previous UDF Salesman if any
                    if (!string.IsNullOrEmpty(order.ExtraFields))
                    {
                        var udfValue = DataAccess.GetSingleUDF("Salesman", order.ExtraFields);
                        if (!string.IsNullOrEmpty(udfValue))
                        {
                            order.ExtraFields = DataAccess.RemoveSingleUDF("Salesman", order.ExtraFields);
                            
                            if (!string.IsNullOrEmpty(order.ExtraFields))
                                order.ExtraFields += "|Salesman=" + salesmen[which].Id.ToString();
                            else
                                order.ExtraFields = "Salesman=" + salesmen[which].Id.ToString();                        
                        }
                        else
                            order.ExtraFields += "|Salesman=" + salesmen[which].Id.ToString();
                    }
                    else
                    {
                        // Null or empty ExtraFields start fresh with the salesman entry alone.
                        order.ExtraFields = "Salesman=" + salesmen[which].Id.ToString();
                    }

                    order.Save();
                    UpdateUI();
                }
            });
            alert.SetNegativeButton(GetString(Resource.String.cancel), (sender, e) =>
            {
                return;
            });
            AlertDialog dialog = alert.Create();
            dialog.Show();
        }

        /// <summary>
        /// The "RTN" and "RealName" entries of order.ExtraFields are shown in two boxes. Done
        /// writes both back and saves the order.
        /// </summary>
        public void EnterEditVelbevikValues()
        {
            var udfValue = DataAccess.GetSingleUDF("RTN", order.ExtraFields);
            var realName = DataAccess.GetSingleUDF("RealName", order.ExtraFields);

            var inflater = LayoutInflater.From(this);
            View view = inflater.Inflate(Resource.Layout.PromptVelbevik, null);
            AlertDialog.Builder alert = new AlertDialog.Builder(this);
            alert.SetTitle("Enter/Edit Values");
            alert.SetView(view);

            EditText rtnInput = view.FindViewById<EditText>(Resource.Id.PromptVelbevikRTN);
            rtnInput.Text = udfValue;

            EditText realNameInput = view.FindViewById<EditText>(Resource.Id.PromptVelbevikRealName);
            realNameInput.Text = realName;

            alert.SetCancelable(false);
            alert.SetPositiveButton(GetString(Resource.String.done), (sender, e) =>
            {
                order.ExtraFields = DataAccess.SyncSingleUDF("RTN", rtnInput.Text, order.ExtraFields);
                // The second sync takes the text returned by the first, so both changes survive in
                // the saved ExtraFields.
                order.ExtraFields = DataAccess.SyncSingleUDF("RealName", realNameInput.Text, order.ExtraFields);

                order.Save();
            });
            alert.SetNegativeButton(GetString(Resource.String.cancel), (sender, e) =>
            {
                return;
            });

            AlertDialog dialog = alert.Create();
            dialog.Show();
            dialog.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);
        }

        /// <summary>
        /// Type of the whatToViewInList field. Because it is declared protected inside this class,
        /// only this class and its subclasses can name it.
        /// </summary>
        protected enum WhatToViewInList : int
        {
            All = 0,
            Selected = 1
        };
    }
}
