/*
 * Supplies the order-entry screen's dialogs, menus and navigation for this partial activity. All
 * of it works on the `_order`, `_details`, `adapter` and `lastProductId` state held elsewhere in
 * the class. The product and category buttons open other screens, and OnNewIntent takes the
 * product id those screens send back, builds a line for it in `_details` if none exists, and
 * scrolls to it. The search, crate-quantity and discount dialogs edit `_order` and call its Save
 * after changing it. The menu callbacks inflate a presale or a sales menu, then set item
 * visibility from the order's state and Config flags, and PrintBatch prints the order a given
 * number of times.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using DrameTia;

namespace CalbeRix
{
    public partial class FullTemplateActivity : ElmetroScannerActivity
    {
        /// <summary>
        /// Shows one dialog with an "in" and an "out" quantity field. A field is hidden and ignored
        /// when its product is null, and prefilled from the existing line's Qty when that line is
        /// given. On OK, a missing line is created and added to `_order`, both quantities are
        /// written and the order is saved; when `exit` is true, the saved activity state is removed
        /// and the activity finishes.
        /// </summary>
        void CrateInOutPromp(Product prodIn, OrderDetail crateInLine, Product prodOut, OrderDetail crateOutLine, bool exit, ActivityState state) 
        {
            AlertDialog.Builder builder = new AlertDialog.Builder(this);
            builder.SetTitle(GetString(Resource.String.enter_qty));

            var inflater = LayoutInflater.From(this);

            View view = inflater.Inflate(Resource.Layout.inandoutcrates, null);
            EditText editIn = view.FindViewById<EditText>(Resource.Id.in_number);
            editIn.InputType = Android.Text.InputTypes.ClassNumber | Android.Text.InputTypes.NumberFlagDecimal;
            editIn.SetSelectAllOnFocus(true);
            if (crateInLine != null)
                editIn.Text = crateInLine.Qty.ToString();
            if (prodIn == null)
            {
                LinearLayout lineIn = view.FindViewById<LinearLayout>(Resource.Id.linear_in);
                lineIn.Visibility = ViewStates.Gone;
                // Nulling editIn after hiding its row marks the in side as absent, so the OK
                // handler skips both the empty check and the update for it.
                editIn = null;
            }

            EditText editOut = view.FindViewById<EditText>(Resource.Id.out_number);
            editOut.InputType = Android.Text.InputTypes.ClassNumber | Android.Text.InputTypes.NumberFlagDecimal;
            editOut.SetSelectAllOnFocus(true);
            if (crateOutLine != null)
                editOut.Text = crateOutLine.Qty.ToString();
            if (prodOut == null)
            {
                LinearLayout lineOut = view.FindViewById<LinearLayout>(Resource.Id.linear_out);
                lineOut.Visibility = ViewStates.Gone;
                editOut = null;
            }

            builder.SetView(view);

            builder.SetPositiveButton(GetString(Resource.String.ok) , (sender1, e1) =>
            {
                // Only fields that are still shown must be non-empty; returning here ends the
                // handler without saving anything.
                if ((editIn != null && string.IsNullOrEmpty(editIn.Text))
                || (editOut != null && string.IsNullOrEmpty(editOut.Text)))
                {
                    this.DisplayDialog(GetString(Resource.String.error), GetString(Resource.String.enter_qty));
                    return;
                }

                float qtyIn = 0, qtyOut = 0;
                try
                {
                    if (editIn != null)
                    {
                        // Text that fails to parse leaves qtyIn at 0, because TryParse sets its
                        // out value to 0 on failure, so entering "abc" saves a quantity of 0
                        // rather than throwing.
                        Single.TryParse(editIn.Text, out qtyIn);
                        if (crateInLine == null)
                        {
                            // A new line starts at quantity 0 and is added to the order first, so
                            // the single Qty assignment below serves both new and existing lines.
                            crateInLine = new OrderDetail(prodIn, 0, _order);  
                            _order.AddDetail(crateInLine);
                        }
                        
                        crateInLine.Qty = qtyIn;
                    }

                    if (editOut != null)
                    {
                        Single.TryParse(editOut.Text, out qtyOut);
                        if (crateOutLine == null)
                        {
                            // The out line is created as a credit with Damaged false, which sets
                            // it apart from the plain sold line used for crates in.
                            crateOutLine = new OrderDetail(prodOut, 0, _order) { IsCredit = true, Damaged = false }; 
                            _order.AddDetail(crateOutLine);                
                        }
                        crateOutLine.Qty = qtyOut;
                    }

                    // Save runs once, after both sides are updated; an exception from creating,
                    // adding or saving is logged and shown as an error message.
                    _order.Save();

                    if (exit)
                    {
                        // state may be null; only a non-null state is removed before Finish.
                        if (state != null)
                            ActivityState.RemoveState(state);

                        Finish();
                    }
                }
                catch (Exception ex)
                {
                    Logger.CreateLog(ex);
                    this.DisplayDialog(GetString(Resource.String.error), GetString(Resource.String.cannoteditcrates));
                }

            });

            builder.SetNegativeButton(GetString(Resource.String.cancel), (sender1, e1) =>
            {                
                return;
            });

            // Non-cancelable, so the dialog closes only through OK or Cancel.
            builder.SetCancelable(false);
            AlertDialog dialog = builder.Create();
            dialog.Show();
            // AdjustResize shrinks the window for the soft keyboard so the quantity fields stay
            // visible.
            dialog.Window.SetSoftInputMode(SoftInput.AdjustResize);
        }

        /// <summary>
        /// Refuses changes when the order is locked. Otherwise it opens the product list at the
        /// last product's category, passing that product's id. It falls back to the category screen
        /// when no product was chosen yet (lastProductId 0) or the id no longer resolves.
        /// </summary>
        void ProdButton_Click(object sender, EventArgs e)
        {
            RecordGAEvent("View Products button");

            if (_order.Locked())
            {
                this.DisplayDialog(GetString(Resource.String.error), GetString(Resource.String.no_changes_allowed_after_start_invoice));
                return;
            }

            if (lastProductId == 0)
            {
                ShowCategoryActivity();    
                return;
            }

            Product lastProduct = Product.Find(lastProductId, false);

            if (lastProduct == null)
            {
                ShowCategoryActivity();    
                return;
            }

            
            // using disposes the intent wrapper once StartActivity has handed it to the system.
            using (Intent intent = new Intent(this, typeof(ProductListActivity)))
            {
                intent.PutExtra("CategoryId", lastProduct.CategoryId);
                intent.PutExtra(orderIdIntent, _order.OrderId);
                intent.PutExtra("productId", lastProduct.ProductId);
                this.StartActivity(intent);
            }
            
            
        }

        void ShowCategoryActivity()
        {
            // The activity class is looked up by name through ActivityProvider; the created
            // instance is used only for its runtime type.
            using (Intent intent = new Intent(this, DataAccess.ActivityProvider.CreateActivity("CategoriesActivity").GetType()))
            {
                intent.PutExtra(orderIdIntent, _order.OrderId);
                this.StartActivity(intent);
            }
        }

        void CatButton_Click(object sender, EventArgs e)
        {
            RecordGAEvent("cats button");

            ShowCategoryActivity();
        }

        /// <summary>
        /// Handles a new intent delivered to this running activity. A lastProductIdIntent extra
        /// selects the product to show; if `_details` has no line for it, a full LineStruct is
        /// built and the list is re-filtered before scrolling to it. A changedInHistoryIntent extra
        /// refreshes the UI.
        /// </summary>
        protected override void OnNewIntent(Intent intent)
        {
            base.OnNewIntent(intent);

            if (intent.Extras != null && intent.Extras.Get(lastProductIdIntent) != null)
            {
                // The extra is read as an object and converted through its string form, so an int
                // extra or a string such as "42" both give 42.
                lastProductId = Convert.ToInt32(intent.Extras.Get(lastProductIdIntent).ToString());

                // Products are looked up in Product.Products here, so an id missing from that list
                // skips everything below without a message.
                Product lastProduct = Product.Products.FirstOrDefault(x => x.ProductId == lastProductId);

                if (lastProduct != null)
                {
                    LineStruct lastLine = _details.FirstOrDefault(x => x.Product.ProductId == lastProduct.ProductId);

                    if (lastLine == null)
                    {
                        // History for this client and product is sorted newest first by When, so
                        // the first entry gives the most recent quantity for Previous.
                        List<OrderHistory> historyList = OrderHistory.History.Where(x => x.ClientId == _order.Client.ClientId && x.ProductId == lastProduct.ProductId).OrderByDescending(x => x.When).ToList();

                        lastLine = new LineStruct() { Product = lastProduct };

                        // The three flags passed to CreateLine set the line kinds apart: sold and
                        // ordered pass all false, returns set the first flag, damaged the first
                        // two and counted all three.
                        lastLine.Sold = CreateLine(lastProduct, false, false, false);
                        lastLine.Returns = CreateLine(lastProduct, true, false, false);
                        lastLine.Damaged = CreateLine(lastProduct, true, true, false);                        
                        lastLine.Counted = CreateLine(lastProduct, true, true, true);                        
                        lastLine.Ordered = CreateLine(lastProduct, false, false, false);

                        OrderHistory history = historyList.FirstOrDefault();
                        if (history != null)
                            lastLine.Previous = history.New_Qty;

                        // Each flag is true only when the product's extra property is exactly "1";
                        // a missing property or any other value, such as "0" or "true", gives
                        // false.
                        string metadata = DataAccess.GetSingleUDF("countRequired", lastProduct.ExtraPropertiesAsString);
                        lastLine.CountRequired = !string.IsNullOrEmpty(metadata) && metadata == "1";
                        metadata = DataAccess.GetSingleUDF("dumpRequired", lastProduct.ExtraPropertiesAsString);
                        lastLine.DumpRequired = !string.IsNullOrEmpty(metadata) && metadata == "1";
                        metadata = DataAccess.GetSingleUDF("returnRequired", lastProduct.ExtraPropertiesAsString);
                        lastLine.ReturnRequired = !string.IsNullOrEmpty(metadata) && metadata == "1";

                        // nextDeliveryRequired is read only when a projection exists and the order
                        // is not a presale; otherwise the flag keeps its default.
                        if (_projection != null && !_order.AsPresale)
                        {
                            metadata = DataAccess.GetSingleUDF("nextDeliveryRequired", lastProduct.ExtraPropertiesAsString);
                            lastLine.NextDeliveryRequired = !string.IsNullOrEmpty(metadata) && metadata == "1";
                        }

                        metadata = DataAccess.GetSingleUDF("invoiceRequired", lastProduct.ExtraPropertiesAsString);
                        lastLine.InvoiceRequired = !string.IsNullOrEmpty(metadata) && metadata == "1";

                        _details.Add(lastLine);
                        // FilterList runs after the add so the new line is in adapter.Source
                        // before SetViewToCurrentProduct looks for it there.
                        FilterList();
                    }

                    SetViewToCurrentProduct(adapter.Source, lastProduct);
                }
            }

            if (intent.Extras != null && intent.Extras.Get(changedInHistoryIntent) != null)
            {
                UpdateUi(true);
            }

        }

        /// <summary>
        /// Opens a search dialog in which a radio group chooses between the whole catalog and the
        /// lines already shown for this order. The trimmed, lower-cased text is matched against
        /// product names, which are lower-cased too, or with Contains against UPCs, and the matches
        /// go to DoSearch.
        /// </summary>
        void SearchButton_Click(object sender, EventArgs e)
        {
            RecordGAEvent("FullTemplate search button");

            var inflater = LayoutInflater.From(this);

            View view = inflater.Inflate(Resource.Layout.search, null);

            AlertDialog.Builder builder = new AlertDialog.Builder(this);
            builder.SetView(view);
            builder.SetTitle(GetString(Resource.String.search));

            RadioGroup searchIn = view.FindViewById<RadioGroup>(Resource.Id.radio_search_in);

            EditText userInput = view.FindViewById<EditText>(Resource.Id.productSearch);
            userInput.Text = "";
            userInput.SetLines(1);
            userInput.SetMinLines(1);
            userInput.SetMaxLines(1);

            builder.SetCancelable(false);
            builder.SetPositiveButton(GetString(Resource.String.ok), (sender1, e1) =>
            {
                string text = userInput.Text.ToLowerInvariant().Trim();

                int id = searchIn.CheckedRadioButtonId;

                if (id == Resource.Id.radio_catalog)
                {
                    // Catalog search leaves out products with CategoryId 0. Empty text matches
                    // every product, since IndexOf("") returns 0 and Contains("") is true.
                    List<Product> products = Product.Products.Where(x => (x.Name.ToLowerInvariant().IndexOf(text) != -1 || x.Upc.Contains(text)) && x.CategoryId != 0).ToList();
                    DoSearch(text, products, false);
                }
                else
                {
                    // Searches the adapter's current rows and passes inTransaction true, so
                    // DoSearch jumps to a match instead of opening a list.
                    List<Product> products = adapter.Source.Where(x => x.Product.Name.ToLowerInvariant().IndexOf(text) != -1 || x.Product.Upc.Contains(text)).Select(x => x.Product).ToList();
                    DoSearch(text, products, true);
                }
                
            });

            builder.SetNegativeButton(GetString(Resource.String.cancel), (sender1, e1) =>
            {
                return;
            });

            AlertDialog dialog = builder.Create();
            // The tag pairs the created dialog with its input field before the dialog is shown.
            userInput.Tag = new T123() { Dialog = dialog, EditText = userInput };
            dialog.Show();
            dialog.Window.SetSoftInputMode(SoftInput.AdjustResize);
        }

        /// <summary>
        /// With no matches, shows a message and stops. For an in-order search it scrolls to the
        /// first match. For a catalog search it opens the product list activity with the term and a
        /// comingFromSearch flag, so the matched list here only decides whether that screen opens.
        /// </summary>
        void DoSearch(string searchedTerm, List<Product> products, bool inTransaction)
        {
            if (products.Count() == 0)
            {
                this.DisplayDialog(GetString(Resource.String.no_matches), GetString(Resource.String.checkaccount));
                return;
            }

            if (inTransaction)
            {
                var transactionProduct = products.First();
                SetViewToCurrentProduct(adapter.Source, transactionProduct);
                return;
            }
            
            Intent intent = new Intent(this, DataAccess.ActivityProvider.CreateActivity("ProductListActivity").GetType());
            intent.PutExtra(orderIdIntent, _order.OrderId);
            intent.PutExtra("productSearch", searchedTerm);
            intent.PutExtra("comingFromSearch", "yes");
            StartActivity(intent);
        }

        /// <summary>
        /// Without an order, no menu is inflated, though true is still returned. Presale orders use
        /// one menu resource and all other orders another. The crate item shows only when the
        /// configured scanner is AppMethod, and the unprinted-history item is forced visible only
        /// when a projection exists.
        /// </summary>
        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            if (_order == null)
                return true;

            if (_order.AsPresale)
                this.MenuInflater.Inflate(Resource.Menu.FulltemplatePreSale, menu);
            else
                this.MenuInflater.Inflate(Resource.Menu.fullsalestemplate, menu);

            var item = menu.FindItem(Resource.Id.templatemenu_crate);
            if (item != null)
                item.SetVisible(Config.ScannerToUse == (int)Config.Scanners.AppMethod);

            item = menu.FindItem(Resource.Id.templatemenu_finish);
            if (item != null)
                item.SetVisible(true);

            item = menu.FindItem(Resource.Id.sales_summary);
            if (item != null)
                item.SetVisible(true);

            item = menu.FindItem(Resource.Id.item_unprintedHistory);
            if (item != null && _projection != null)
            {
                item.SetVisible(true);
            }
            

            return true;
        }

        public override bool OnPrepareOptionsMenu(IMenu menu)
        {
            // Runs each time the menu is about to show, so visibility follows the order's current
            // state. Here "locked" means _order.Finished, not the _order.Locked() check used by
            // ProdButton_Click.
            base.OnPrepareOptionsMenu(menu);
            if (_order == null)
                return true;

            bool locked = _order.Finished;

            bool useDiscount = _order.Client.UseDiscount;

            if (_order.AsPresale)
            {
                IMenuItem item = menu.FindItem(Resource.Id.menu_item_newDiscount);
                if (item != null)
                    item.SetVisible(useDiscount);

                item = menu.FindItem(Resource.Id.item_showPO);
                if (item != null)
                {
                    // The PO item shows for Bill orders or when Config.SetPO is set; for Bill
                    // orders its title also changes to the edit text.
                    item.SetVisible(_order.OrderType == OrderType.Bill || Config.SetPO);
                    if (_order.OrderType == OrderType.Bill)
                        item.SetTitle(GetString(Resource.String.edit_po));
                }


                item = menu.FindItem(Resource.Id.item_Export);
                if (item != null)
                    item.SetVisible(Config.PrinterAvailable);

                item = menu.FindItem(Resource.Id.item_showShipVia);
                if (item != null)
                    item.SetVisible(Config.ShowShipVia);

                item = menu.FindItem(Resource.Id.item_ViewCash);
                if (item != null)
                    item.SetVisible(false);

                item = menu.FindItem(Resource.Id.item_addCrates);
                if (item != null)
                    item.SetVisible(false);

                item = menu.FindItem(Resource.Id.item_bonus);
                // Bonus is offered on presale orders unless the order is a projection.
                if (item != null)
                    item.SetVisible(!_order.IsProjection);

                item = menu.FindItem(Resource.Id.item_barcode);
                if (item != null)
                    item.SetVisible(false);

            }
            else
            {
                IMenuItem item = menu.FindItem(Resource.Id.menu_item_clientTotals);
                if (item != null)
                    item.SetVisible(!locked && useDiscount);

                item = menu.FindItem(Resource.Id.item_ViewCash);
                if (item != null)
                    item.SetVisible(!locked);

                item = menu.FindItem(Resource.Id.item_showPO);
                if (item != null)
                {
                    // Sales orders use the same PO rule but also require the order to be
                    // unfinished.
                    item.SetVisible((_order.OrderType == OrderType.Bill || Config.SetPO) && !locked);
                    if (_order.OrderType == OrderType.Bill)
                        item.SetTitle(GetString(Resource.String.edit_po));
                }

                item = menu.FindItem(Resource.Id.item_DollarCouponPayment);                
                if (item != null)
                {
                    // A coupon payment counts as present when any InvoicePayment's OrderId string
                    // contains this order's UniqueId. The item shows only on finished orders that
                    // have no such payment and do not hide prices.
                    var available = InvoicePayment.List.FirstOrDefault(x => x.OrderId != null && x.OrderId.IndexOf(_order.UniqueId) >= 0) != null;
                    item.SetVisible(locked && !available && !Config.HidePriceInTransaction);
                }
                    

                item = menu.FindItem(Resource.Id.item_PrintPlaceOrder);
                if (item != null)
                {
                    item.SetVisible(!locked);
                }

                item = menu.FindItem(Resource.Id.item_PrintPlaceOrder);
                if (item != null)
                    item.SetVisible(false);

                item = menu.FindItem(Resource.Id.item_ViewCash);
                if (item != null)
                    item.SetVisible(false);

                item = menu.FindItem(Resource.Id.item_addCrates);
                // Crate entry is offered on sales orders unless Config.LeftOrderTemplateEmpty is
                // set.
                if (item != null)
                    item.SetVisible(!Config.LeftOrderTemplateEmpty);
            }

            // These settings apply after either branch, so the barcode item is hidden in both
            // presale and sales mode.
            var itemtop = menu.FindItem(Resource.Id.item_barcode);
            if (itemtop != null)
                itemtop.SetVisible(false);

            var itemBottom = menu.FindItem(Resource.Id.menu_item_searchbyupc);
            // Search by UPC is offered only when more than one company is loaded.
            if (itemBottom != null)
                itemBottom.SetVisible(CompanyInfo.Companies.Count > 1);

            var itemSales = menu.FindItem(Resource.Id.item_salesSummary);
            if (itemSales != null)
            {
                // The summary item shows only when case in/out entry is configured, the order is
                // an Order or Credit, and some product has "caseInOut=1" or "caseInOut=0" in its
                // extra properties; products with only some other caseInOut text do not count.
                var hasCaseInOut = Product.Products.Where(x => x.ExtraPropertiesAsString.Contains("caseInOut")).ToList();
                var in1out0 = hasCaseInOut.FirstOrDefault(x => x.ExtraPropertiesAsString.Contains("caseInOut=1"));
                var in0out1 = hasCaseInOut.FirstOrDefault(x => x.ExtraPropertiesAsString.Contains("caseInOut=0"));

                itemSales.SetVisible((Config.MustEnterCaseInOut && (_order.OrderType == OrderType.Order || _order.OrderType == OrderType.Credit) && (in1out0 != null || in0out1 != null)));
            }

            var itempin = menu.FindItem(Resource.Id.item_pin);
            if (itempin != null)
                itempin.SetVisible(Config.LspInAllLines);

            var itemcapture = menu.FindItem(Resource.Id.item_capture);
            if (itemcapture != null)
                itemcapture.SetVisible(Config.CaptureImages);

            var itemAddTotal = menu.FindItem(Resource.Id.item_pin);
            if (itemAddTotal != null)
                itemAddTotal.SetVisible(false);


            return true;
        }

        /// <summary>
        /// Asks for a discount of the given type. Percent discounts are stored as fractions but
        /// shown as percents, so a stored 0.15 shows as 15 and entering 15 stores 0.15. An amount
        /// greater than OrderTotalCost is rejected. After a valid value, a second dialog asks for a
        /// comment, and the order is saved and the UI updated only when that comment dialog is
        /// confirmed.
        /// </summary>
        void AskForOrderDiscount(DiscountType e)
        {
            AlertDialog.Builder builder = new AlertDialog.Builder(this);
            builder.SetMessage(string.Format(GetString(Resource.String.enter_x), e.ToString(this)));
            builder.SetTitle(GetString(Resource.String.discount));
            EditText edit = new EditText(this);

            // The field is prefilled only when a discount exists, and the order's stored type, not
            // the requested one, decides whether to scale by 100.
            if (_order.DiscountAmount > 0) 
            {
                float amount = _order.DiscountAmount;
                if (_order.DiscountType == DiscountType.Percent)
                    amount = amount * 100;

                // Formats with the current culture, the same culture Convert.ToSingle uses when
                // the value is read back.
                edit.Text = amount.ToString(System.Globalization.CultureInfo.CurrentCulture);
                edit.SetSelectAllOnFocus(true);
                edit.SelectAll();
            }

            edit.InputType = Android.Text.InputTypes.ClassNumber | Android.Text.InputTypes.NumberFlagDecimal;
            builder.SetView(edit);
            builder.SetPositiveButton(GetString(Resource.String.ok), (sender1, e1) =>
            {
                string value = edit.Text;

                try
                {
                    // Convert.ToSingle throws on empty or non-numeric text, and the catch below
                    // then ends the handler.
                    float amount = Convert.ToSingle(value);

                    if (e == DiscountType.Percent)
                    {
                        _order.DiscountAmount = amount / 100;
                        _order.DiscountType = DiscountType.Percent;
                    }
                    else
                    {
                        // With a total of 80, an entry of 100 is rejected while 80 passes, since
                        // only larger values fail.
                        if (amount > _order.OrderTotalCost())
                        {
                            this.DisplayDialog(GetString(Resource.String.error), GetString(Resource.String.errorDiscount));
                            return;
                        }

                        _order.DiscountAmount = amount;
                        _order.DiscountType = DiscountType.Amount;
                    }


                    AlertDialog.Builder builder1 = new AlertDialog.Builder(this);
                    builder1.SetMessage(GetString(Resource.String.discount_comment));
                    builder1.SetTitle(GetString(Resource.String.discount_comment));
                    EditText edit1 = new EditText(this);
                    edit1.Text = _order.DiscountComment ?? string.Empty;
                    builder1.SetView(edit1);
                    builder1.SetPositiveButton(GetString(Resource.String.ok), (sender2, e12) =>
                    {
                        string comment = edit1.Text;
                        _order.DiscountComment = comment;
                        _order.Save();
                        UpdateUi(false);
                    });

                    builder1.SetNegativeButton(GetString(Resource.String.cancel), (sender3, e13) =>
                    {
                        return;
                    });

                    builder1.SetCancelable(false);
                    AlertDialog dialog1 = builder1.Create();
                    dialog1.Show();
                    dialog1.Window.SetSoftInputMode(SoftInput.AdjustResize);
                }
                catch
                {
                }
            });

            builder.SetNegativeButton(GetString(Resource.String.cancel), (sender1, e1) =>
            {
                return;
            });

            builder.SetCancelable(false);
            AlertDialog dialog = builder.Create();
            dialog.Show();
            dialog.Window.SetSoftInputMode(SoftInput.AdjustResize);
        }

        /// <summary>
        /// Prints `number` copies and reports the result as text. Consignment orders go through
        /// PrintConsignment and all others through PrintOrder, each told whether the order is still
        /// unfinished. It returns an empty string when every copy succeeds and the print-pending
        /// text if any copy fails; a number of 0 prints nothing and returns empty.
        /// </summary>
        string PrintBatch(int number) 
        {
            // The printer is fetched once and used for every copy.
            IPrinter printer = PrinterProvider.CurrentPrinter();

            bool result = true;
            for (int i = 0; i < number; i++)
            {
                if (_order.OrderType == OrderType.Consignment)
                {
                    if (!printer.PrintConsignment(_order, !_order.Finished, true, true, false))
                        result = false;
                }
                else
                {
                    // A presale number is generated and saved only while PrintedOrderId is empty,
                    // so the first copy sets it and later copies reuse it.
                    if (_order.AsPresale && Config.GeneratePresaleNumber && string.IsNullOrEmpty(_order.PrintedOrderId))
                    {
                        _order.PrintedOrderId = InvoiceIdProvider.CurrentProvider().GetId(_order);
                        _order.Save();
                    }

                    if (!printer.PrintOrder(_order, !_order.Finished))
                        result = false;
                }                
            }
            

            if (!result)
                return GetString(Resource.String.printpending);

            return string.Empty;
        }
    }
}
