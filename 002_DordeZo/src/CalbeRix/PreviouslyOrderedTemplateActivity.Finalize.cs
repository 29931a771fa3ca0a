/*
 * Handles the closing side of an order-editing screen. It sends the user to product or category
 * lists, records a resume entry for the screen, checks the order before the screen may close, and
 * adds scanned barcodes to the order. The Back key runs FinalizeOrder. FinalizeOrder either
 * deletes or voids an empty order, stops on the first failed rule with a dialog, or removes the
 * saved ActivityState and finishes. OnStart writes that ActivityState once, and OnResume and
 * OnNewIntent rebuild the list through RefreshList and scroll to the newest or last-touched
 * detail. Scanner input arrives through OnDecodeData or a new intent and ends in
 * HandleScannedProducts.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Android.App;
using Android.Content;
using Android.Views;
using Android.Widget;
using Android.OS;
using DordeZo.Activities;

namespace CalbeRix
{
    public partial class PreviouslyOrderedTemplateActivity : TemplateActivity
    {
        /// <summary>
        /// With CatalogQuickAdd on, opens the product list for the detail with the highest
        /// OrderDetailId and makes it lastDetail; for details with ids 4, 9 and 7 it picks 9.
        /// Otherwise it reuses the current lastDetail, or falls back to category browsing when
        /// there is none.
        /// </summary>
        void ViewProd_Click(object sender, EventArgs e)
        {
            RecordGAEvent("View Products button");
            if (DrameTia.Config.CatalogQuickAdd)
            {
                // The highest OrderDetailId is taken as the most recently added line; an order
                // with no details yields null and drops to the fallback below.
                DrameTia.OrderDetail detail = order.Details.OrderByDescending(x => x.OrderDetailId).FirstOrDefault();
                if (detail != null)
                {
                    // Storing it here keeps OnStart's saved state and later clicks pointing at the
                    // same line.
                    lastDetail = detail;

                    using (var intent = new Intent(this, DrameTia.DataAccess.ActivityProvider.CreateActivity("ProductListActivity").GetType()))
                    {
                        intent.PutExtra("CategoryId", lastDetail.Product.CategoryId);
                        intent.PutExtra(orderIdIntent, order.OrderId);
                        intent.PutExtra("productId", lastDetail.Product.ProductId);
                        StartActivity(intent);
                    }

                    // Returning here stops the fallback launch below from opening a second product
                    // list.
                    return;
                }

            }

            // Reached when quick add is off, or when the order has no details and nothing was
            // selected earlier.
            if (lastDetail == null)
            {
                ShowCategoryActivity();
                return;
            }

            using (var intent = new Intent(this, DrameTia.DataAccess.ActivityProvider.CreateActivity("ProductListActivity").GetType()))
            {
                intent.PutExtra("CategoryId", lastDetail.Product.CategoryId);
                intent.PutExtra(orderIdIntent, order.OrderId);
                intent.PutExtra("productId", lastDetail.Product.ProductId);
                StartActivity(intent);
            }
        }

        /// <summary>
        /// Skips the category picker and opens the product list on the first category;
        /// ShowCategoryActivity calls it only when exactly one category exists, so FirstOrDefault
        /// has an element there.
        /// </summary>
        void SingleCategoryHandler()
        {
            using (var intent = new Intent(this, DrameTia.DataAccess.ActivityProvider.CreateActivity("ProductListActivity").GetType()))
            {
                intent.PutExtra("CategoryId", DrameTia.Category.Categories.FirstOrDefault().CategoryId);
                intent.PutExtra(orderIdIntent, order.OrderId);
                StartActivity(intent);
            }
        }

        void ShowCategoryActivity()
        {
            // With a single category the picker would offer only one choice, so the product list
            // opens directly.
            if (DrameTia.Category.Categories.Count == 1)
            {
                SingleCategoryHandler();
                return;
            }

            using (var intent = new Intent(this, DrameTia.DataAccess.ActivityProvider.CreateActivity("CategoriesActivity").GetType()))
            {
                intent.PutExtra(orderIdIntent, order.OrderId);
                StartActivity(intent);
            }
        }

        /// <summary>
        /// Stamps the order with the last known location, then saves a resume record for this
        /// screen if none exists yet.
        /// </summary>
        protected override void OnStart()
        {
            base.OnStart();

            // Without an order there is nothing to stamp or record.
            if (order == null)
                return;

            if (order != null)
            {
                // Overwritten on every start, so the order carries the location from its latest
                // start, not its first.
                order.Latitude = DrameTia.DataAccess.LastLatitude;
                order.Longitude = DrameTia.DataAccess.LastLongitude;
            }

            // Records are keyed by the activity's full type name, so there is one per screen type;
            // an existing record is left unchanged and keeps the values from its first start.
            ActivityState state = ActivityState.GetState(GetType().FullName);
            if (state == null)
            {
                state = new ActivityState();
                state.ActivityType = this.GetType().FullName;
                // Every value is stored as a string: presale becomes "1" or "0", and a missing
                // lastDetail is stored as "0".
                state.State[orderIdIntent] = order.OrderId.ToString();
                state.State[aspreSalesIntent] = this.asPresale ? "1" : "0";
                if (lastDetail != null)
                {
                    state.State[lastDetailIdIntent] = lastDetail.OrderDetailId.ToString();
                }
                else
                {
                    state.State[lastDetailIdIntent] = "0";
                }
                // FinalizeOrder and its dialogs remove this record whenever the screen closes
                // normally.
                ActivityState.AddState(state);
            }
        }

        protected override void OnResume()
        {
            base.OnResume();

            // A finished order stays visible but all editing and closing buttons are disabled.
            if (order.Finished)
            {
                productsButton.Enabled = categoriesButton.Enabled = searchButton.Enabled = addCreditButton.Enabled = doneButton.Enabled =  false;
            }

            // Scan-delivery checking on a delivery hides the buttons that add lines; search and
            // done stay available.
            if (DrameTia.Config.ScanDeliveryChecking && order.IsDelivery)
            {
                productsButton.Visibility = ViewStates.Gone;
                categoriesButton.Visibility = ViewStates.Gone;
                addCreditButton.Visibility = ViewStates.Gone;
            }

            // The flag is set right after this check, so the offers toast appears at most once per
            // activity instance.
            if (!offerToastShowed && this.offers.Count > 0)
            {
                Toast.MakeText(this, GetString(Resource.String.offers_are_enabled), ToastLength.Long).Show();
            }

            // so we don't show it every resume
            offerToastShowed = true;

            LoadNextActivity();

            if (!string.IsNullOrEmpty(order.PONumber))
            {
                poNumber.Text = GetString(Resource.String.po_number) + " " + order.PONumber;
            }

            //Scan Screen
            if (DrameTia.Config.CatalogQuickAdd)
            {
                // Refreshes the list before locating the newest detail, so that detail is already
                // among adapter.Lines when the view scrolls to it.
                var sorted = order.Details.OrderByDescending(x => x.OrderDetailId);

                RefreshList();

                if (sorted.FirstOrDefault() != null)
                    SetViewToCurrentDetail(adapter.Lines,sorted.FirstOrDefault());
            }
        }


        /// <summary>
        /// Opens a modal dialog prefilled with the order comment; OK saves the text at once and
        /// updates the comment label, and Cancel discards the edit.
        /// </summary>
        protected override void ShowCommentsDialog()
        {
            var factory = LayoutInflater.From(this);
            var textEntryView = factory.Inflate(Resource.Layout.comment_detail, null);
            Android.App.AlertDialog.Builder builder = new Android.App.AlertDialog.Builder(this);
            builder.SetView(textEntryView);
            var userInput = textEntryView.FindViewById<EditText>(Resource.Id.commentValue);
            userInput.Text = order.Comments;
            builder.SetCancelable(false);
            builder.SetPositiveButton(GetString(Resource.String.ok), (EventHandler<DialogClickEventArgs>)delegate(object sender, DialogClickEventArgs e)
            {
                order.Comments = userInput.Text;
                order.Save();
                // The comment label shows only when ViewAllComments is set and the comment is not
                // empty; in every other case it is hidden.
                if (DrameTia.Config.ViewAllComments)
                {
                    if (!string.IsNullOrEmpty(order.Comments))
                    {
                        orderComment.Visibility = ViewStates.Visible;
                        orderComment.Text = "Order Comment: " + order.Comments;
                    }
                    else
                    {
                        orderComment.Visibility = ViewStates.Gone;
                    }
                }
                else
                    orderComment.Visibility = ViewStates.Gone;

            });

            // Declared before the Cancel handler so the lambda can capture it; it is assigned by
            // Create before any button can be pressed.
            Android.App.AlertDialog alertDialog = null;
            builder.SetNegativeButton(GetString(Resource.String.cancel), (EventHandler<DialogClickEventArgs>)delegate(object sender, DialogClickEventArgs e)
            {
                alertDialog.Cancel();
            });

            alertDialog = builder.Create();
            alertDialog.Show();
            // Requests the soft keyboard so the comment field can be typed into right away.
            alertDialog.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);
        }

        public override bool OnKeyDown(Keycode keyCode, KeyEvent e)
        {
            // The event is logged for every key press, not only Back.
            RecordGAEvent("back button");
            if (keyCode == Keycode.Back)
            {
                // Back is consumed and handed to FinalizeOrder, which alone decides whether the
                // screen closes.
                FinalizeOrder();
                return true;
            }
            else
            {
                return base.OnKeyDown(keyCode, e);
            }
        }

        /// <summary>
        /// Runs an ordered chain of rules; the first rule that fails shows a dialog and returns
        /// with the screen still open. Only an order that passes all rules gets its EndDate, route
        /// and number updates, and has its resume record removed before Finish.
        /// </summary>
        void FinalizeOrder()
        {
            ActivityState state = ActivityState.GetState(GetType().FullName);

            // A voided order closes at once and skips every rule.
            if (order.Voided)
            {
                if (state != null)
                {
                    ActivityState.RemoveState(state);
                }
                Finish();
                return;
            }

            // "Empty" means no details, or one detail that is the configured DefaultItem.
            if (order.Details.Count == 0 || (order.Details.Count == 1 && order.Details[0].Product.ProductId == DrameTia.Config.DefaultItem))
            {
                // Remove batch and order
                if (order.AsPresale)
                {
                    UpdateRoute(false);
                    // The batch is deleted only when this order is the sole order carrying its
                    // BatchId (count exactly 1).
                    if ((order.Details.Count == 1 && order.Details[0].Product.ProductId == DrameTia.Config.DefaultItem || order.Details.Count == 0) && DrameTia.Order.Orders.Count(x => x.BatchId == order.BatchId) == 1)
                    {
                        var batch = DrameTia.Batch.List.FirstOrDefault(x => x.Id == order.BatchId);
                        if (batch != null)
                        {
                            DrameTia.Logger.CreateLog("Batch with id=" + batch.Id.ToString() + " DELETED (1 order without details)");
                            batch.Delete();
                        }
                    }
                }
                
                // A never-printed, non-delivery order is deleted outright; otherwise the user is
                // asked to void it so the record stays.
                if (string.IsNullOrEmpty(order.PrintedOrderId) && !order.IsDelivery)
                {
                    DrameTia.Logger.CreateLog("Order with id=" + order.OrderId.ToString() + " DELETED (no details)");
                    order.Delete();
                    if (state != null)
                    {
                        ActivityState.RemoveState(state);
                    }
                    Finish();
                    return;
                }
                else
                {
                    // Yes voids, saves and closes; the null No handler leaves the screen open.
                    ActivityExtensionMethods.DisplayDialog(this, GetString(Resource.String.alert), GetString(Resource.String.emptyorder), false, GetString(Resource.String.yes), GetString(Resource.String.no), (sender1, e1) =>
                    {
                        DrameTia.Logger.CreateLog("Order with id=" + order.OrderId.ToString() + " VOIDED from template");
                        if (order.IsDelivery && string.IsNullOrEmpty(order.PrintedOrderId))
                        {
                            // A delivery without a printed id gets one from the invoice id
                            // provider before voiding, so the voided record has a number.
                            order.PrintedOrderId = DrameTia.InvoiceIdProvider.CurrentProvider().GetId(order);
                        }
                        order.Finished = true;
                        order.Void();

                        order.Save();
                        if (state != null)
                        {
                            ActivityState.RemoveState(state);
                        }
                        Finish();
                    }, null);
                }
                // Returns whatever the dialog answer is; closing happens only inside the Yes
                // callback.
                return;
            }

            // Only non-presale orders need weights; the first sold-by-weight line with weight 0
            // blocks closing.
            if (!order.AsPresale)
            {
                foreach (var detail in order.Details)
                {
                    if (detail.Product.SoldByWeight && detail.Weight == 0)
                    {
                        ActivityExtensionMethods.DisplayDialog(this, GetString(Resource.String.WeightRequired), GetString(Resource.String.WeightRequired_msg));
                        return;
                    }
                }
            }

            // check if the image is needed
            if (DrameTia.Config.ImageInOrderMandatory && order.ImageList.Count == 0)
            {
                ActivityExtensionMethods.DisplayDialog(this, GetString(Resource.String.alert), GetString(Resource.String.image_mandatory_msg));
                return;
            }

            if (DrameTia.Config.POIsMandatory || order.Client.POIsMandatory)
            {
                if (string.IsNullOrEmpty(order.PONumber))
                {
                    ActivityExtensionMethods.DisplayDialog(this, GetString(Resource.String.alert), GetString(Resource.String.po_number_required));
                    return;
                }
            }

            // For Bill orders the PONumber field is what the bill number rule checks.
            if ((order.OrderType == DrameTia.OrderType.Bill) && string.IsNullOrEmpty(order.PONumber) && DrameTia.Config.BillNumRequired)
            {
                ActivityExtensionMethods.DisplayDialog(this, GetString(Resource.String.alert), GetString(Resource.String.bill_num_required));
                return;
            }

            if (order.AsPresale && DrameTia.Config.ShipDateIsMandatory)
            {
                // Year 1 is what an unset DateTime holds, so this detects a ship date never
                // chosen.
                if (order.ShipDate.Year == 1)
                {
                    ActivityExtensionMethods.DisplayDialog(this, GetString(Resource.String.alert), GetString(Resource.String.ship_date_required));
                    return;
                }
            }

            // When this setting is on, every presale order is stopped here with the message.
            if (order.AsPresale && DrameTia.Config.SendOrderIsMandatory)
            {
                ActivityExtensionMethods.DisplayDialog(this, GetString(Resource.String.alert), GetString(Resource.String.send_order_is_mandatory));
                return;
            }

            if (DrameTia.Config.MustEnterCaseInOut)
            {
                if (order.OrderType == DrameTia.OrderType.Order || order.OrderType == DrameTia.OrderType.Credit)
                {
                    if (!order.AsPresale)
                    {
                        // Finalizing stops here and EnterCasesInOut(true) takes over; it applies
                        // only to non-presale Order and Credit types.
                        EnterCasesInOut(true);
                        return;
                    }
                }
            }

            // EndDate is written only once, so later passes keep the time of the first completed
            // pass.
            if (order.EndDate == DateTime.MinValue)
            {
                order.EndDate = DateTime.Now;
                order.Save();
            }

            if (this.order.AsPresale)
            {
                // Called with true after validation, in contrast to the false used for an empty
                // presale above.
                UpdateRoute(true);
            }

            // A presale number is generated only when none exists, so repeated finalizing keeps
            // the same id.
            if (DrameTia.Config.GeneratePresaleNumber && this.order.AsPresale && string.IsNullOrEmpty(this.order.PrintedOrderId))
            {
                this.order.PrintedOrderId = DrameTia.InvoiceIdProvider.CurrentProvider().GetId(this.order);
                this.order.Save();
            }

            // mandatory disol survey
            // no survey on order types different than Normal
            if (DrameTia.Config.UseDisolSurvey && this.order.AsPresale && this.order.OrderType == DrameTia.OrderType.Order && !order.HasDisolSurvey)
            {
                // The survey is required when the client's "Survey" extra property equals "1". Yes
                // opens the survey screen and No does nothing; either way the screen stays open.
                string survey = DrameTia.DataAccess.GetSingleUDF("Survey", order.Client.ExtraPropertiesAsString);
                var drink = survey == "1";
                if (drink)
                {
                    ActivityExtensionMethods.DisplayDialog(this, GetString(Resource.String.alert), "Debe completar una encuesta antes de continuar. Desea realizar la encuesta ahora?", false, GetString(Resource.String.yes), GetString(Resource.String.no), (b, c) =>
                    {
                        GoToSurvey();
                    }, (b, c) =>
                     {
                     });
                    return;
                }
            }

            if (DrameTia.Config.LotIsMandatoryBeforeFinalize)
            {
                // A single detail with an empty or null Lot blocks closing.
                if (order.Details.Any(x => string.IsNullOrEmpty(x.Lot)))
                {
                    ActivityExtensionMethods.DisplayDialog(this, GetString(Resource.String.alert), GetString(Resource.String.lot_mandatory_before_finalize_msg));
                    return;
                }
            }

            if (DrameTia.Config.ScanDeliveryChecking)
            {
                // Yes removes every zero-quantity line, saves and closes; No opens
                // NonScannedProductsActivity for this order and keeps this screen.
                if (order.Details.Any(x => x.Qty == 0))
                {
                    ActivityExtensionMethods.DisplayDialog(this, GetString(Resource.String.alert), GetString(Resource.String.scan_delivery_checking_msg), false, GetString(Resource.String.yes), GetString(Resource.String.no), (b, c) =>
                    {
                        // Iterates backwards so each removal does not shift lines still to be
                        // visited; with quantities [0,0,5], index 1 and then index 0 are removed,
                        // leaving [5].
                        for (int i = order.Details.Count - 1; i >= 0; i--)
                        {
                            var detail = order.Details[i];
                            if (detail.Qty == 0)
                            {
                                order.Details.Remove(detail);
                            }
                        }
                        
                        order.Save();
                        if (state != null)
                        {
                            ActivityState.RemoveState(state);
                        }
                        Finish();
                    }, (b, c) =>
                     { 
                         using (var intent = new Intent(this, typeof(NonScannedProductsActivity)))
                         {
                             intent.PutExtra(orderIdIntent, order.OrderId);
                             StartActivity(intent);
                         }
                     });
                    return;
                }
            }


            // Normal exit once every rule passes.
            if (state != null)
            {
                ActivityState.RemoveState(state);
            }
            Finish();
        }

        /// <summary>
        /// Opens the survey screen for this order; FinalizeOrder calls it from the survey prompt.
        /// </summary>
        void GoToSurvey()
        {
            var intent = new Intent(this, typeof(NewCensoDeEnvasesActivity));
            intent.PutExtra(orderIdIntent, order.OrderId);
            StartActivity(intent);
        }

        /// <summary>
        /// Handles two kinds of intents. Those carrying lastDetailIdIntent reload the list and
        /// scroll to that detail, and all others are treated as scanner data.
        /// </summary>
        protected override void OnNewIntent(Intent intent)
        {
            base.OnNewIntent(intent);

            // Stays 0 when the extra is absent, which skips the order mismatch check below.
            int orderId = 0;
            if (intent.Extras != null && intent.Extras.Get(orderIdIntent) != null)
                orderId = Convert.ToInt32(intent.Extras.Get(orderIdIntent).ToString());

            // Only a positive id that differs from the open order is rejected. With current order
            // 12 and intent order 15, the event is logged, a not-saved dialog shows, and the list
            // is not touched.
            if (orderId != this.order.OrderId && orderId > 0)
            {
                DrameTia.Logger.CreateLog("MULTITHREAD PROBLEM. The Item was added in a different order. Current OrderID=" + this.order.OrderId.ToString() + " Item OrderID=" + orderId.ToString());
                ActivityExtensionMethods.DisplayDialog(this, GetString(Resource.String.alert), GetString(Resource.String.not_saved));
                return;
            }

            int lastOrderDetailId = 0;
            if (intent.Extras != null && intent.Extras.Get(lastDetailIdIntent) != null)
            {
                lastOrderDetailId = Convert.ToInt32(intent.Extras.Get(lastDetailIdIntent).ToString());
                // An id with no matching detail sets lastDetail to null, so the list refreshes
                // without scrolling.
                lastDetail = order.Details.FirstOrDefault(x => x.OrderDetailId == lastOrderDetailId);
                order.Save();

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

        /// <summary>
        /// Rebuilds lines with PrepareList, filters them by whatToViewInList, optionally sorts them
        /// for presale or non-presale, and hands them to the adapter.
        /// </summary>
        public void RefreshList(bool sort = true)
        {
            PrepareList();

            List<DrameTia.OdLine> t;

            // All keeps lines without an OrderDetail; any other mode keeps only lines that have
            // one.
            if (whatToViewInList == WhatToView.All)
            {
                t = lines;
            }
            else
            {
                t = lines.Where(x => x.OrderDetail != null).ToList();
            }

            // Passing false keeps the order PrepareList produced.
            if (sort)
                t = DrameTia.SortDetails.SortedDetails(t, asPresale).ToList();

            adapter.Lines = t;
            adapter.RelatedLines = relatedLines;

            // The adapter is notified only while the activity is not finishing; otherwise an error
            // is recorded.
            if (!IsFinishing)
            {
                adapter.NotifyDataSetChanged();
            }
            else
            {
                TrackError(new Exception("activity is finished. PreviouslyOrderedTemplateActvity line:2141"));
            }
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            // Click handlers are removed before the buttons are disposed further down.
            if (productsButton != null)
                productsButton.Click -= ViewProd_Click;

            if (categoriesButton != null)
                categoriesButton.Click -= ViewCats_Click;

            if (searchButton != null)
                searchButton.Click -= Search_Click;

            if (addCreditButton != null)
                addCreditButton.Click -= AddCredit_Click;

            if (doneButton != null)
                doneButton.Click -= Done_Click;

            if (sendOrderButton != null)
                sendOrderButton.Click -= SendOrder_Click;

            if (listView != null)
                listView.Dispose();

            if (clientName != null)
                clientName.Dispose();

            if (linesNumber != null)
                linesNumber.Dispose();

            if (qty != null)
                qty.Dispose();

            if (subtotalLabel != null)
                subtotalLabel.Dispose();

            if (discountLabel != null)
                discountLabel.Dispose();

            if (taxLabel != null)
                taxLabel.Dispose();

            if (totalLabel != null)
                totalLabel.Dispose();

            if(adapter != null)
                adapter.Dispose();

            if (productsButton != null)
                productsButton.Dispose();

            if (categoriesButton != null)
                categoriesButton.Dispose();

            if (searchButton != null)
                searchButton.Dispose();

            if (addCreditButton != null)
                addCreditButton.Dispose();

            if (doneButton != null)
                doneButton.Dispose();

            if (sendOrderButton != null)
                sendOrderButton.Dispose();

            if (offers != null)
                offers.Clear();

            if (lines != null)
                lines.Clear();


            if (dialog != null)
                dialog.Dispose();

            // A presale order with no details but a printed id is deleted when the screen is
            // destroyed.
            if (this.order != null && DrameTia.Config.PreSale && this.order.AsPresale && this.order.OrderType != DrameTia.OrderType.NoService && this.order.Details.Count == 0 && !string.IsNullOrEmpty(this.order.PrintedOrderId))
            {
                // delete the batch if this is the last order
                if (DrameTia.Order.Orders.FirstOrDefault(x => x.BatchId == order.BatchId && x.OrderId != order.OrderId) == null)
                {
                    // Reached only when no other order shares this BatchId, so the batch is
                    // deleted along with its last order.
                    DrameTia.Batch batch = DrameTia.Batch.List.FirstOrDefault(x => x.Id == order.BatchId);
                    if (batch != null)
                    {
                        batch.Delete();
                    }
                }

                this.order.Delete();
            }

            // Forces a garbage collection after the views and lists are released.
            GC.Collect();
        }

        void handleDecodeData(Intent i)
        {
            // A locked order takes no scanned items, and the user is told nothing was saved.
            if (order.Locked())
            {
                ActivityExtensionMethods.DisplayDialog(this, GetString(Resource.String.alert), GetString(Resource.String.not_saved));
                return;
            }

            string barcodeString = String.Empty;
            // FindScannedProducts fills barcodeString through ref, so the raw code is passed along
            // with the products it matched.
            List<DrameTia.Product> products = ActivityExtensionMethods.FindScannedProducts(this, ourIntentAction, i, ref barcodeString);

            HandleScannedProducts(products, barcodeString);
        }

        /// <summary>
        /// Scanner callback; all work is posted to the UI thread. The scanner is marked working
        /// first, and each early exit here calls ReleaseScanner.
        /// </summary>
        public override void OnDecodeData(object sender, EventArgs e)
        {
            base.RunOnUiThread(() =>
            {
                SetScannerWorking();

                // The scanned text arrives as the sender; a null sender is treated as an empty
                // string.
                string str2 = sender != null ? (string)sender : string.Empty;

                if (order == null)
                {
                    DrameTia.Logger.CreateLog("Null Order. Scanned data = " + str2);
                    TrackError(new Exception("Null Order. Scanned data = " + str2));
                    ReleaseScanner();
                    return;
                }

                if (order.Locked())
                {
                    // The scanner is released only after the alert is dismissed.
                    ActivityExtensionMethods.DisplayDialog(this, GetString(Resource.String.alert), GetString(Resource.String.not_saved), (s, args) => {
                        ReleaseScanner();
                    });
                    return;
                }

                // While search is open, the scan fills the search box instead of adding to the
                // order.
                if (isSearchOpen)
                {
                    try
                    {
                        if (userInput != null)
                            userInput.Text = str2;
                    }
                    catch (Exception ex)
                    {
                        DrameTia.Logger.CreateLog("Error scanning" + ex);
                    }
                    finally
                    {
                        // Runs even if setting the text throws, so the scanner is never left
                        // marked working on this path.
                        ReleaseScanner();
                    }

                    return;
                }

               var products = ActivityExtensionMethods.FindScannedProducts(this, str2, order);

                HandleScannedProducts(products, str2);
            });            
        }
    }
}
