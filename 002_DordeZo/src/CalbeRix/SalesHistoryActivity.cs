/*
 * Shows one client's sales history for one product, newest first, and can show a per-weekday
 * projection panel with an editable sales-order quantity for that product. OnCreate reads the ids
 * from the intent extras and looks up the client and product. It fills the history list through
 * the nested adapter and, when projections are enabled and an order id was passed, loads or
 * creates the client's projection order. Tapping the quantity button builds an OdLine, either from
 * the order's existing detail or fresh, and opens an edit dialog; its OK button hands the line to
 * LineHandler, which applies it to the order, updates the related item and saves. The fields
 * order, detail, product, client and changed are shared by these steps, and leaving through Done
 * or Back returns to the order template, flagging any change.
 */
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content.PM;
using DrameTia;
using Android.OS;
using Android.Views;
using Android.Widget;
using CalbeRix;
using System.Linq;
using System.Globalization;
using Android.Graphics;
using Android.Text.Method;
using Android.Content;
using Android.Text;
using static DrameTia.DataAccess;

namespace CalbeRix
{
	/// <summary>
	/// With SingleTop, an instance already on top receives a new intent without being recreated,
	/// and no OnNewIntent override exists, so the ids read in OnCreate stay those of the first
	/// launch; the intent filter lets other screens start this activity by its action string.
	/// </summary>
	[Activity(Label = "Sales History", MainLauncher = false, LaunchMode = LaunchMode.SingleTop), IntentFilter(new[] { "elmetro.salesHistory" }, Categories = new[] { "android.intent.category.DEFAULT" })]
	public class SalesHistoryActivity : ElmetroActivity
	{
		// Extra keys for the incoming ids; OnCreate reads each value with ToString and
		// Convert.ToInt32, so a sender may put either an int or a numeric string, and OnStart
		// reuses the product and client keys when it records state.
		public const string productIdIntent = "productIdIntent";
		public const string clientIdIntent = "clientIdIntent";
		public const string orderIdIntent = "orderIdIntent";

		TextView productName;
		TextView clientName;
		ListView historyList;
		Button prodDetailsButton;
		Button doneButton;

		// Projection panel views; OnCreate fills them only in its projection branch, otherwise
		// they keep whatever the layout defines.
		LinearLayout projectionLayout;
		TextView sunday;
		TextView monday;
		TextView tuesday;
		TextView wednesday;
		TextView thursday;
		TextView friday;
		TextView saturday;
		TextView nextDeliveryDate;

		// Shows the detail's quantity and opens the edit dialog on click; OnCreate disables it
		// when the projection order is locked.
		Button salesOrderedQty;	

		// Both ids stay 0 when the matching extra is absent.
		int prodId;
		int clientId;
		// The projection order being edited; OnCreate loads it, or GenerateSalesOrder creates it
		// when none exists for the client.
		Order order;
		Client client;
		// The order's line for this product, or null until one exists; LineHandler sets it after
		// the first save, so a later dialog is built from it instead of from a fresh line.
		OrderDetail detail;
		Product product;
		// Set by LineHandler and read by GotoTemplete, which adds an extra so the template screen
		// knows the order was edited here.
		bool changed = false;

		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);

			// The views must be bound before any of them is filled below; on the early-return
			// paths they are bound but never filled.
			InitializeActivity();

            prodId = 0;
            if (Intent.Extras != null && Intent.Extras.Get(SalesHistoryActivity.productIdIntent) != null)
                prodId = Convert.ToInt32(Intent.Extras.Get(SalesHistoryActivity.productIdIntent).ToString());

            clientId = 0;
            if (Intent.Extras != null && Intent.Extras.Get(SalesHistoryActivity.clientIdIntent) != null)
                clientId = Convert.ToInt32(Intent.Extras.Get(SalesHistoryActivity.clientIdIntent).ToString());

            // Without a client nothing on the screen can be built, so the failure is logged and
            // the activity leaves at once; the return keeps the rest of OnCreate from running
            // against a null client or product.
            client = Client.Find(clientId);
            if (client == null)
            {
                var msg = "Client not found";
                Logger.CreateLog(msg);
                GoBackToMainActivity();
                return;
            }

            // Takes the first product in the in-memory Product.Products list whose id matches.
            product = Product.Products.FirstOrDefault(x => x.ProductId == prodId);
            if (product == null)
            {
                var msg ="Product not found";
                Logger.CreateLog(msg);
                GoBackToMainActivity();
                return;
            }


            // The order id is used only as a switch: a positive value turns on the projection
            // section, but the order shown there comes from GetProjectionForCustomer, not from
            // this id.
            int orderId = 0;
            if (Intent.Extras != null && Intent.Extras.Get(SalesHistoryActivity.orderIdIntent) != null)
                orderId = Convert.ToInt32(Intent.Extras.Get(SalesHistoryActivity.orderIdIntent).ToString());

 
			// Keeps only entries for this client and product, newest first by When; the adapter
			// copies the list, so later changes to the field do not reach the view.
			history = OrderHistory.History.Where(x => x.ClientId == clientId && x.ProductId == prodId).OrderByDescending(x => x.When).ToList();


			productName.Text = product.Name;
			clientName.Text = client.ClientName;

			historyList.Adapter = new ListAdapter(this, history);

			if (Config.GenerateProjection && orderId > 0)
			{
				projectionLayout.Visibility = ViewStates.Visible;
			    // Each weekday value is rounded to two decimals, so 3.456 shows as 3.46; when no
			    // projection row exists for this client and product the weekday labels are left
			    // unchanged.
			    var prLine = Projection.List.FirstOrDefault(x => x.ClientId == client.ClientId && x.ProductId == product.ProductId);
			    if (prLine != null)
			    {
			        sunday.Text = Math.Round(prLine.Sunday, 2).ToString();
			        monday.Text = Math.Round(prLine.Monday, 2).ToString();
			        tuesday.Text = Math.Round(prLine.Tuesday, 2).ToString();
			        wednesday.Text = Math.Round(prLine.Wednesday, 2).ToString();
			        thursday.Text = Math.Round(prLine.Thursday, 2).ToString();
			        friday.Text = Math.Round(prLine.Friday, 2).ToString();
			        saturday.Text = Math.Round(prLine.Saturday, 2).ToString();
			    }

			    // GenerateSalesOrder assigns the order field itself, so after this block order is
			    // always set before the detail lookup.
			    order = Order.GetProjectionForCustomer(client);
			    if (order == null)
			    {
			        GenerateSalesOrder();
			    }

			    // With no line for this product, detail stays null, the button keeps its layout
			    // text, and a click builds a fresh line through CreateLine.
			    detail = order.Details.FirstOrDefault(x => x.Product.ProductId == product.ProductId);
			    if (detail != null)
			    {
			        salesOrderedQty.Text = detail.Qty.ToString();
			    }


                // The label is cleared first so it stays empty when the order has no ship date;
                // GenerateSalesOrder leaves ShipDate unassigned when the client has no next visit.
                // Otherwise it shows the day name followed by the date in the current culture's
                // short format.
                nextDeliveryDate.Text ="";
			    if (order.ShipDate != DateTime.MinValue)
			    {
			        nextDeliveryDate.Text = order.ShipDate.DayOfWeek.ToString() + " " + order.ShipDate.ToShortDateString();
			    }

                // A locked order disables the quantity button, so the edit dialog cannot be opened
                // for it.
                salesOrderedQty.Enabled = !order.Locked();
            }

		}

		// Inflates the layout and binds every view field; the click handlers are attached here
		// once per activity instance.
		void InitializeActivity()
		{
			SetContentView(Resource.Layout.SalesHistoryActivity);

			productName = FindViewById<TextView>(Resource.Id.productNameTextView);
			clientName = FindViewById<TextView>(Resource.Id.clientNameTextView);
			prodDetailsButton = FindViewById<Button>(Resource.Id.prodDetailsButton);
			doneButton = FindViewById<Button>(Resource.Id.doneButton);

			projectionLayout = FindViewById<LinearLayout>(Resource.Id.projectionLayout);
			sunday = FindViewById<TextView>(Resource.Id.sundayQty);
			monday = FindViewById<TextView>(Resource.Id.mondayQty);
			tuesday = FindViewById<TextView>(Resource.Id.tuesdayQty);
			wednesday = FindViewById<TextView>(Resource.Id.wednesdayQty);
			thursday = FindViewById<TextView>(Resource.Id.thursdayQty);
			friday = FindViewById<TextView>(Resource.Id.fridayQty);
			saturday = FindViewById<TextView>(Resource.Id.saturdayQty);
			nextDeliveryDate = FindViewById<TextView>(Resource.Id.nextDelivery);
			salesOrderedQty = FindViewById<Button>(Resource.Id.salesOrderedQty);

			historyList = FindViewById<ListView>(Resource.Id.historyList);

			prodDetailsButton.Click += ProdDetailsButton_Click;
			doneButton.Click += DoneButton_Click;
            salesOrderedQty.Click += SalesOrderedQty_Click;
        }

		protected override void OnStart()
		{
			base.OnStart();

			// State is recorded under the activity's full type name only when no entry exists yet,
			// so a later start with other ids keeps the entry from the first start; GotoTemplete
			// later trims these entries.
			var state = ActivityState.GetState(GetType().FullName);
			if (state == null)
			{
				state = new ActivityState();
				state.ActivityType = GetType().FullName;
				state.State[SalesHistoryActivity.productIdIntent] = prodId.ToString();
				state.State[SalesHistoryActivity.clientIdIntent] = clientId.ToString();
				ActivityState.AddState(state);
			}
		}

		protected override void OnResume()
		{
			base.OnResume();

			LoadNextActivity();
		}

		// The event is recorded for every key press, not only Back; for Back the template is
		// started and the key is still passed to the base handler afterwards.
		public override bool OnKeyDown(Keycode keyCode, KeyEvent e)
		{
			RecordGAEvent("back button");
			if (keyCode == Keycode.Back)
			{
				GotoTemplete();
			}
			return base.OnKeyDown(keyCode, e);
		}

		void DoneButton_Click(object sender, EventArgs e)
		{
			GotoTemplete();
		}

		// The target is the type of the activity that ActivityProvider builds for
		// "OrderDetailsActivity" and this client, replaced by SuperOrderTemplateActivity when the
		// client does not allow a single document. Saved states above that type are dropped, and
		// ClearTop brings an existing instance of it forward instead of stacking a new one.
		void GotoTemplete()
		{
			var className = ActivityProvider.CreateActivity("OrderDetailsActivity", client).GetType();

            if (!client.AllowOneDoc)
                className = typeof(SuperOrderTemplateActivity);

            var intent = new Intent(this, className);
			ActivityState.RemoveStatesUntilGetType(className.FullName);

			intent.AddFlags(ActivityFlags.ClearTop);

			// The flag extra is added only after LineHandler has applied a change, so the template
			// can tell whether the order was edited here.
			if (changed)
			{
                intent.PutExtra("changedInHistoryIntent", "1");
			}

			StartActivity(intent);
		}

		void ProdDetailsButton_Click(object sender, EventArgs e)
		{
			// The ids go as ints under the keys "clientId" and "productId"; the using block
			// disposes the intent wrapper once StartActivity has been called.
			using (var intent = new Intent(this, typeof(ProductDetailsActivity)))
			{
				intent.PutExtra("clientId", clientId);
				intent.PutExtra("productId", prodId);
				StartActivity(intent);
			}
		}
		

		// The batch is saved first so its Id is set before the order is created with that BatchId.
		// The new order is marked as a presale projection; when RouteEx finds no next visit for
		// the client it is saved with no ship date and no projection values, otherwise it takes
		// the visit date and Projection fills it before the save.
		void GenerateSalesOrder()
		{
			var route = RouteEx.GetNextVisit(clientId);

			var batch = new Batch(client);
			batch.Client = client;
			batch.Save();            

          
            order = new Order(client, true) {AsPresale = true, BatchId = batch.Id, IsProjection = true};
			if (route == null)
			{
				order.Save();
				return;
			}

			order.ShipDate = route.Date;
            Projection.AddProjectionValues(order, route.Date);

            order.Save();
	
        }

        // Mirrors the existing detail into an editable OdLine and needs both detail and order to
        // be set. The previous-order fields are zeroed, so the last-sold-price box compares
        // against 0. IsPriceFromSpecial is true only when the client has a special price for this
        // product in the detail's unit and the detail price equals it: special 4.50 and detail
        // 4.50 gives true, detail 5.00 gives false.
        OdLine CreateLineBasedOnOrderDetail()
        {
            OdLine line = new OdLine();
            line.Product = product;
            line.PreviousOrderedDate = string.Empty;
            line.PreviousOrderedPrice = 0;
            line.PreviousOrderedQty = 0;
            line.PreviousUnitOfMeasure = null;
            double price = 0;
            if (Offer.ProductHasSpecialPriceForClient(line.Product, order.Client, out price, detail.UnitOfMeasure))
            {
                line.IsPriceFromSpecial = detail.Price == price;
            }
            else
            {
                line.IsPriceFromSpecial = false;
            }
            // The out value from the offer check is replaced here, so the line always keeps the
            // detail's own price.
            price = detail.Price;
            line.Price = price;
            line.Discount = detail.Discount;
            line.DiscountType = detail.DiscountType;
            line.ExpectedPrice = detail.ExpectedPrice;
            line.UoM = detail.UnitOfMeasure;
            line.Qty = detail.Qty;
            line.Lot = detail.Lot;
            line.Comments = detail.Comments;
            line.IsCredit = detail.IsCredit;
            line.Damaged = detail.Damaged;
            line.Price = detail.Price;
            line.Weight = detail.Weight;
            // A zero price marks the line as a free item, which later pre-checks the free-item
            // box.
            line.FreeItem = detail.Price == 0;

            line.DetailId = detail.OrderDetailId;
            line.OrderDetail = detail;

           return line;
        }

        // Builds a line for a product that has no detail on the order yet, with quantity 0; the
        // dialog shows 1 in that case. Price and ExpectedPrice both start from GetPriceForProduct,
        // and IsPriceFromSpecial follows the same rule as in CreateLineBasedOnOrderDetail.
        OdLine CreateLine()
        {
            OdLine line = new OdLine();
            line.Product = product;
            line.PreviousOrderedDate = string.Empty;
            line.PreviousOrderedPrice = 0;
            line.PreviousOrderedQty = 0;
            line.PreviousUnitOfMeasure = null;
            line.Qty = 0;

            line.Price = Product.GetPriceForProduct(line.Product, order.Client, true, true);
            double price = 0;
            if (Offer.ProductHasSpecialPriceForClient(line.Product, order.Client, out price))
            {
                line.IsPriceFromSpecial = line.Price == price;
            }
            else
            {
                line.IsPriceFromSpecial = false;
            }
            line.ExpectedPrice = line.Price;

            // A credit line takes its family's base unit and any other line the default unit; UoM
            // stays null when the product has no family or no unit in it matches.
            if (!string.IsNullOrEmpty(line.Product.UoMFamily))
            {
                if (line.IsCredit)
                    line.UoM = UnitOfMeasure.List.FirstOrDefault(x => x.FamilyId == line.Product.UoMFamily && x.IsBase);
                else
                    line.UoM = UnitOfMeasure.List.FirstOrDefault(x => x.FamilyId == line.Product.UoMFamily && x.IsDefault);
            }

            line.FreeItem = line.Price == 0;

            return line;
        }

        // Builds the edit dialog for the product's line. The line object is stored in the Tag of
        // the quantity and comment boxes and of the discount link, so each handler and the OK
        // callback work on the same instance. OK passes the entered values to LineHandler, and
        // Cancel discards them.
        void SalesOrderedQty_Click(object sender, EventArgs e)
        {
            OdLine line = null;
            if (detail != null)
            {
                line = CreateLineBasedOnOrderDetail();
            }
            else
                line = CreateLine();

            var builderSingle = new AlertDialog.Builder(this);
            builderSingle.SetTitle(line.Product.Name);

            var inflater = LayoutInflater.From(this);
            var view = inflater.Inflate(Resource.Layout.EditOdLineDialog, null);
            var qtyTitle = view.FindViewById<TextView>(Resource.Id.qtyTitle);
            // The quantity caption depends on the line kind: damaged credit, plain credit, presale
            // order, or a regular quantity.
            if (line.IsCredit)
            {
                if (line.Damaged)
                    qtyTitle.Text = GetString(Resource.String.dmg_qty) + ": ";
                else
                    qtyTitle.Text = GetString(Resource.String.credit) + ":";
            }
            else if (order.AsPresale)
            {
                qtyTitle.Text = GetString(Resource.String.sales_orderqty) + ":";
            }
            else
            {
                qtyTitle.Text = GetString(Resource.String.qty) + ":";
            }
            var edit1 = view.FindViewById<EditText>(Resource.Id.qtyTxt);

            // Decimals are accepted unless the order is a presale and
            // Config.DontAllowDecimalsInQty is set, in which case only whole numbers can be typed.
            edit1.InputType = InputTypes.ClassNumber | InputTypes.NumberFlagDecimal;
            if (order.AsPresale && Config.DontAllowDecimalsInQty)
                edit1.InputType = InputTypes.ClassNumber;
            
            edit1.SetSelectAllOnFocus(true);
            edit1.Tag = line;
            // The quantity uses the current culture, matching the culture float.TryParse uses on
            // OK; a line with quantity 0 starts at "1" so that accepting the dialog adds one unit.
            edit1.Text = line.Qty.ToString(CultureInfo.CurrentCulture);
            if (line.Qty == 0)
                edit1.Text = "1";

			var productLayout = view.FindViewById<LinearLayout>(Resource.Id.productLayout);
            productLayout.Visibility = ViewStates.Gone;

			var disclaimerLayout = view.FindViewById<LinearLayout>(Resource.Id.disclosureLayout);
			var commentLayout = view.FindViewById<LinearLayout>(Resource.Id.commentLayout);
			disclaimerLayout.Visibility = ViewStates.Gone;
            commentLayout.Visibility = ViewStates.Visible;
            var edit3 = view.FindViewById<EditText>(Resource.Id.commentTxt);
            // With HideItemComment on, Order and Credit orders get an invisible comment box that
            // still takes its space and is not filled with the line's comments; other order types
            // get the same editable box as when the setting is off.
            if (Config.HideItemComment)
            {
                if (order.OrderType == OrderType.Order || order.OrderType == OrderType.Credit)
                {
                    edit3.Visibility = ViewStates.Invisible;
                }
                else
                {
                    edit3.InputType = InputTypes.ClassText;
                    edit1.SetSelectAllOnFocus(true);
                    edit3.Text = line.Comments;
                    if (string.IsNullOrEmpty(edit3.Text))
                        edit3.Hint = GetString(Resource.String.comment);     
                }
            }
            else
            {
                edit3.InputType = InputTypes.ClassText;
                edit1.SetSelectAllOnFocus(true);
                edit3.Text = line.Comments;
                if (string.IsNullOrEmpty(edit3.Text))
                    edit3.Hint = GetString(Resource.String.comment);
            }

            // LineHandler gets the line back from this Tag, so this assignment is what links the
            // dialog to the order line.
            edit3.Tag = line;


            var priceLayout = view.FindViewById<LinearLayout>(Resource.Id.priceLayout);
            EditText edit4 = null;
            // When the price may not be changed, edit4 stays null and LineHandler works out the
            // price itself instead of reading it from the dialog.
            var canChangePrice = Config.CanChangePrice(order, line.Product, line.IsCredit);
            if (canChangePrice)
            {
                edit4 = view.FindViewById<EditText>(Resource.Id.priceTxt);
                edit4.InputType = InputTypes.NumberFlagDecimal | InputTypes.ClassNumber;
                edit4.SetSelectAllOnFocus(true);
                edit4.Text = line.Price.ToString();
            }
            else
                priceLayout.Visibility = ViewStates.Gone;

            var uomLayout = view.FindViewById<LinearLayout>(Resource.Id.uomLayout);
            Spinner uomSpinner = null;
            // The unit spinner is offered only for products not sold by weight, with a unit family
            // and no offer. The initial selection is the line's own unit, otherwise the base unit
            // for credits, otherwise the family default.
            if (!line.Product.SoldByWeight && !string.IsNullOrEmpty(line.Product.UoMFamily) && line.Offer == null)
            {
                var uoms = UnitOfMeasure.List.Where(x => x.FamilyId == line.Product.UoMFamily).ToList();
                if (uoms.Count > 0)
                {
                    uomSpinner = view.FindViewById<Spinner>(Resource.Id.uomSpinner);
                    // UpdatePrice starts false, so UoM_ItemSelected ignores the first selection
                    // event it receives, and only later changes recompute the price.
                    uomSpinner.Tag = new T1 {Line = line, PriceET = edit4, UpdatePrice = false };
                    var objects = new ArrayAdapter<string>(this, Android.Resource.Layout.SimpleSpinnerItem, uoms.Select(x => x.Name).ToArray());
                    objects.SetDropDownViewResource(Android.Resource.Layout.SimpleSpinnerDropDownItem);
                    uomSpinner.Adapter = objects;
                    if (line.UoM != null)
                    {
                        var index = uoms.FindIndex(x => x.Id == line.UoM.Id);
                        if (index != -1)
                            uomSpinner.SetSelection(index);
                    }
                    else
                        if (order.OrderType == OrderType.Credit || line.IsCredit)
                    {
                        var index = uoms.FindIndex(x => x.IsBase);
                        if (index != -1)
                            uomSpinner.SetSelection(index);
                    }
                    else
                    {
                        var index = uoms.FindIndex(x => x.IsDefault);
                        if (index != -1)
                            uomSpinner.SetSelection(index);
                    }
                    uomSpinner.ItemSelected += UoM_ItemSelected;
                    uomSpinner.Enabled = Config.CanChangeUoM;
                }
                else
                    uomLayout.Visibility = ViewStates.Gone;
            }
            else
                uomLayout.Visibility = ViewStates.Gone;

            CheckBox freeItem = null;
            CheckBox TakeLastSold = view.FindViewById<CheckBox>(Resource.Id.takeLastSoldPriceCB);
            // The free-item box is offered only on Order-type orders when free items are allowed
            // and the line has no offer; it starts checked when the price is 0.
            if (order.OrderType == OrderType.Order && Config.AllowFreeItems && line.Offer == null)
            {
                LinearLayout checkBoxLayout = view.FindViewById<LinearLayout>(Resource.Id.checkBoxLayout);

                if (priceLayout.Visibility == ViewStates.Gone)
                {
                    priceLayout.Visibility = ViewStates.Visible;
                    checkBoxLayout.Visibility = ViewStates.Gone;
                }

                freeItem = view.FindViewById<CheckBox>(Resource.Id.freeItemCB);

                freeItem.Visibility = ViewStates.Visible;
                freeItem.Checked = line.Price == 0;
                if (edit4 != null)
                {
                    edit4.Enabled = !freeItem.Checked;
                    // PriceCB points at the last-sold-price box so that checking one box clears
                    // the other.
                    freeItem.Tag = new T1 { PriceET = edit4, Line = line, UoM = uomSpinner, PriceCB = TakeLastSold};
                    freeItem.Click += FreeItemClicked;
                }
                else
                {
                    // Without a price box a new, unattached EditText gives the click handler a
                    // place to write; LineHandler still receives edit4 as null, so a free item's
                    // price comes from its isItemFree branch.
                    freeItem.Tag = new T1 { PriceET = new EditText(this), Line = line, UoM = uomSpinner, PriceCB = TakeLastSold };
                    freeItem.Click += FreeItemClicked;
                }
            }

            #region Take last sold price

            if (Config.UseLSP && line.Offer == null)
            {
                LinearLayout checkBoxLayout = view.FindViewById<LinearLayout>(Resource.Id.checkBoxLayout);

                if (priceLayout.Visibility == ViewStates.Gone)
                {
                    priceLayout.Visibility = ViewStates.Visible;
                    checkBoxLayout.Visibility = ViewStates.Gone;
                }

                TakeLastSold.Visibility = ViewStates.Visible;
                // Both line builders set PreviousOrderedPrice to 0, so this box starts checked
                // only for lines priced at 0.
                TakeLastSold.Checked = line.Price == line.PreviousOrderedPrice;
                if (edit4 != null)
                {
                    edit4.Enabled = !TakeLastSold.Checked;
                    TakeLastSold.Tag = new T1 { PriceET = edit4, Line = line, UoM = uomSpinner, PriceCB = freeItem };
                    TakeLastSold.Click += UseLastSoldPriceClicked;
                }
                else
                {
                    TakeLastSold.Tag = new T1 { PriceET = new EditText(this), Line = line, UoM = uomSpinner, PriceCB = freeItem };
                    TakeLastSold.Click += UseLastSoldPriceClicked;
                }
            }
            #endregion

            //apply discount per line
            TextView discountLink = view.FindViewById<TextView>(Resource.Id.discountLink);
            // A later step can show the link again: a client with per-line discounts on an Order,
            // Credit or Return order always gets it made visible.
            if (Config.HidePriceInTransaction)
                discountLink.Visibility = ViewStates.Gone;
            if (order.Client.UseDiscountPerLine)
            {
                if (order.OrderType == OrderType.Order || order.OrderType == OrderType.Credit || order.OrderType == OrderType.Return)
                {
                    discountLink.Visibility = ViewStates.Visible;
                    discountLink.Tag = line;
                    if (line.OrderDetail != null)
                    {
                        // A line with a detail shows the discount as a currency amount computed by
                        // CalculateDiscount; a line without one shows its stored discount
                        // directly, with a percent sign for percent discounts.
                        discountLink.Text = string.Format(GetString(Resource.String.discountApplied), CalculateDiscount(line.OrderDetail).ToString("C"));
                    }
                    else
                    {
                        var amount = line.Discount.ToString("C");
                        if (line.Discount > 0 && line.DiscountType == DiscountType.Percent)
                            amount = (line.Discount).ToString() + "%";
                        discountLink.Text = string.Format(GetString(Resource.String.discountApplied), amount);
                    }

                    discountLink.PaintFlags = PaintFlags.UnderlineText;
                    discountLink.Click += DiscountLink_Click;
                }
            }


            builderSingle.SetView(view);
            // An empty quantity box means quantity 0. Text that does not parse shows an error and
            // stops, and because the dialog has already closed the user must open it again. A
            // parsed value is rounded to Config.Round decimals, so 2.456 becomes 2.46 with Round
            // set to 2.
            builderSingle.SetPositiveButton(GetString(Resource.String.ok), delegate (object sender1, DialogClickEventArgs e1)
            {
                float q1 = 0;
                if (edit1.Text.Length > 0)
                {
                    if (!float.TryParse(edit1.Text, out q1))
                    {
                        this.DisplayDialog(GetString(Resource.String.error), GetString(Resource.String.a_number));
                        return;
                    }
                    q1 = Convert.ToSingle(Math.Round(q1, Config.Round));
                }

                // Under OnlyKitInCredit, a credit detail whose new quantity would break its kit is
                // refused, and the message names the kit product's code.
                if(Config.OnlyKitInCredit && line.OrderDetail != null && line.OrderDetail.IsCredit && !line.Product.AllowChangeProductKitQty(order, q1))
                {
                    var prod = line.Product.GetProductFromKit(order);

                    this.DisplayDialog(GetString(Resource.String.error), string.Format(GetString(Resource.String.items_not_complete_kit), prod.Code));
                    return;
                }

                // Only new lines and existing details that come neither from an offer nor from a
                // credit are applied; for the others OK closes the dialog without changing
                // anything.
                if((line.OrderDetail == null) || (line.OrderDetail != null && !line.OrderDetail.FromOffer && !line.OrderDetail.IsCredit))
                {
                    UnitOfMeasure uom = null;
                    if (uomSpinner != null && !string.IsNullOrEmpty(line.Product.UoMFamily))
                    {
                        var selectedUnit = uomSpinner.SelectedItem.ToString();
                        uom = UnitOfMeasure.List.First(x => x.Name == selectedUnit && x.FamilyId == line.Product.UoMFamily);
                    }

                    LineHandler(q1, edit3, edit4, freeItem, uomSpinner);
                }                
            });
            builderSingle.SetNegativeButton(GetString(Resource.String.cancel), delegate (object sender1, DialogClickEventArgs e1) { });
            // The dialog cannot be dismissed by tapping outside, so it closes only through OK or
            // Cancel, and the keyboard is forced open for quick entry.
            builderSingle.SetCancelable(false);
            var dialog = builderSingle.Create();
            dialog.Show();
            dialog.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);
        }

        // Returns the currency value of a line's discount: 0 when the client has no per-line
        // discounts or the discount is 0, and the stored amount for amount discounts. Percent
        // discounts are stored as a fraction and applied to price times quantity: price 5,
        // quantity 4 and discount 0.1 give 2.0.
        double CalculateDiscount(OrderDetail od)
        {
            if (!order.Client.UseDiscountPerLine)
                return 0;
                
            if (od.Discount == 0)
                return 0;

            if (od.DiscountType == DiscountType.Amount)
                return od.Discount;

            double q = od.Qty;
            // Weight products use quantity times product weight on presales, and the detail's
            // recorded weight otherwise.
            if (od.Product.SoldByWeight)
            {
                if (order.AsPresale)
                    q *= od.Product.Weight;
                else
                    q = od.Weight;
            }
            var p = od.Price * q;
            return p * od.Discount;
        }

        // Recomputes the price box when the user picks another unit; the first event is skipped
        // through UpdatePrice.
        void UoM_ItemSelected(object sender, AdapterView.ItemSelectedEventArgs e)
        {
            var spinner = (Spinner)sender;
            var tag = spinner.Tag as T1;

            if (!tag.UpdatePrice)
            {
                tag.UpdatePrice = true;
                return;
            }

            double lastPrice = 0;
            if (tag.PriceET != null)
            {
                double.TryParse(tag.PriceET.Text, out lastPrice);
            }

            // The price is rewritten only when the box exists and holds a nonzero number, so a
            // free item's 0 survives a unit change. The new value is the product price times the
            // unit's conversion, rounded to Config.Round: price 2.00 with conversion 12 gives
            // 24.00.
            if (tag.PriceET != null && lastPrice != 0)
            {
                var selectedUnit = spinner.GetItemAtPosition(e.Position).ToString();
                UnitOfMeasure uom = null;
                uom = UnitOfMeasure.List.First(x => x.Name == selectedUnit && x.FamilyId == tag.Line.Product.UoMFamily);
                var pr = Product.GetPriceForProduct(tag.Line.Product, order, tag.Line.IsCredit, tag.Line.Damaged,true);
                var price = Math.Round(pr * uom.Conversion, Config.Round);
                tag.PriceET.Text = price.ToString();
            }
        }

        // Checking sets the price to 0, locks the box and clears the last-sold-price box.
        // Unchecking restores a price: with a unit spinner it is ExpectedPrice times the selected
        // unit's conversion, otherwise the line price when positive, else ExpectedPrice. Any
        // exception is only logged.
        protected void FreeItemClicked(object sender, EventArgs e)
        {
            try
            {
                var cb = sender as CheckBox;
                var tag = cb.Tag as T1;
                if (cb.Checked)
                {
                    tag.PriceET.Text = 0.0.ToString();
                    tag.PriceET.Enabled = false;
                    if (tag.PriceCB != null)
                        tag.PriceCB.Checked = false;
                }
                else
                {
                    var pr = tag.Line.Price > 0 ? tag.Line.Price : tag.Line.ExpectedPrice;
                    if (tag.UoM != null)
                    {
                        var selectedUnit = tag.UoM.SelectedItem.ToString();
                        UnitOfMeasure uom = null;
                        uom = UnitOfMeasure.List.First(x => x.Name == selectedUnit && x.FamilyId == tag.Line.Product.UoMFamily);
                        var price = Math.Round(tag.Line.ExpectedPrice * uom.Conversion, Config.Round);
                        tag.PriceET.Text = price.ToString();
                    }
                    else
                        tag.PriceET.Text = pr.ToString();
                    tag.PriceET.Enabled = true;
                }
            }
            catch (Exception ex)
            {
                Logger.CreateLog(ex);
            }
        }

        #region usePriceLSP

        // Checking puts the previous order price in the box, locks it and clears the free-item
        // box; unchecking restores the line price when positive, else ExpectedPrice. With a unit
        // spinner the value is converted instead: the previous price times the conversion when
        // checked, and ExpectedPrice times the conversion when not. Any exception is only logged.
        private void UseLastSoldPriceClicked(object sender, EventArgs e)
        {
            try
            {
                var cb = sender as CheckBox;
                var tag = cb.Tag as T1;

                var amount = 0.0;
                if (cb.Checked)
                {
                    amount = tag.Line.PreviousOrderedPrice;
                    tag.PriceET.Enabled = false;
                    if (tag.PriceCB != null)
                        tag.PriceCB.Checked = false;
                }
                else
                {
                    amount = tag.Line.Price > 0 ? tag.Line.Price : tag.Line.ExpectedPrice;
                    tag.PriceET.Enabled = true;
                }

                if (tag.UoM != null)
                {
                    var selectedUnit = tag.UoM.SelectedItem.ToString();
                    UnitOfMeasure uom = null;
                    uom = UnitOfMeasure.List.First(x => x.Name == selectedUnit && x.FamilyId == tag.Line.Product.UoMFamily);
                    var price = Math.Round((cb.Checked ? amount : tag.Line.ExpectedPrice) * uom.Conversion, Config.Round);
                    tag.PriceET.Text = price.ToString();
                }
                else
                    tag.PriceET.Text = amount.ToString();
            }
            catch (Exception ex)
            {
                Logger.CreateLog(ex);
            }
        }

        #endregion


        // Edits the discount of the line stored in the link's Tag. OK writes the type and value
        // straight into that OdLine, the same object LineHandler later reads from edit3.Tag, and
        // it also rewrites the link's text.
        void DiscountLink_Click(object sender, EventArgs e)
        {
            RecordGAEvent("RestOfTheAddDialog Product Catalog");
            var line = (sender as TextView).Tag as OdLine;

            var builderSingle = new AlertDialog.Builder(this);
            builderSingle.SetTitle(line.Product.Name);

            var inflater = LayoutInflater.From(this);
            var view = inflater.Inflate(Resource.Layout.RestOfTheDiscountLayout, null);
            var percentage = view.FindViewById<RadioButton>(Resource.Id.percentage);
            var percentageQty = view.FindViewById<EditText>(Resource.Id.percentageQty);
            var percentageAmount = view.FindViewById<TextView>(Resource.Id.percentageAmount);

            var amount = view.FindViewById<RadioButton>(Resource.Id.amount);
            var amountQty = view.FindViewById<EditText>(Resource.Id.amountQty);

            if (Config.HidePriceInTransaction)
            {
                percentageAmount.Visibility = ViewStates.Gone;
                amount.Visibility = ViewStates.Gone;
            }

            // Syncs the two inputs with the chosen radio button: only the chosen kind's box is
            // enabled, and neither is when nothing is chosen.
            Action action = () =>
            {
                if (percentage.Checked)
                {
                    amountQty.Enabled = false;
                    percentageQty.Enabled = true;
                    percentageAmount.Visibility = ViewStates.Invisible;

                    double percTmp = 0;
                    double.TryParse(percentageQty.Text, out percTmp);
                    double qtyTmp = line.Qty;
                    if (line.Product.SoldByWeight)
                    {
                        if (order.AsPresale)
                            qtyTmp = qtyTmp * line.Product.Weight;
                        else
                            qtyTmp = line.Weight;
                    }
                    // Preview of the percent discount in currency: price 5, quantity 4 and 10
                    // percent give 2.00.
                    var p = line.Price * qtyTmp;
                    var p1 = (p * percTmp / 100);
                    percentageAmount.Text = p1.ToString("C");
                }
                else if (amount.Checked)
                {
                    amountQty.Enabled = true;
                    percentageQty.Enabled = false;
                    percentageAmount.Visibility = ViewStates.Invisible;

                }
                else
                {
                    amountQty.Enabled = false;
                    percentageQty.Enabled = false;
                    percentageAmount.Visibility = ViewStates.Invisible;
                }
            };

            // Recomputes the preview on every keystroke; a line with quantity 0 counts as 1 here,
            // so a new line still gets a nonzero preview.
            percentageQty.TextChanged += delegate
            {
                double percTmp = 0;
                double.TryParse(percentageQty.Text, out percTmp);
                double qtyTmp = line.Qty == 0 ? 1 : line.Qty;
                if (line.Product.SoldByWeight)
                {
                    if (order.AsPresale)
                        qtyTmp = qtyTmp * line.Product.Weight;
                    else
                        qtyTmp = line.Weight;
                }
                var p = line.Price * qtyTmp;
                var p1 = (p * percTmp / 100);
                percentageAmount.Text = p1.ToString("C");
            };

            // Each click forces the other radio button to the opposite state, so at most one kind
            // stays selected before the inputs are resynced.
            percentage.Click += delegate
            {
                amount.Checked = !percentage.Checked;
                action();
            };

            amount.Click += delegate
            {
                percentage.Checked = !amount.Checked;
                action();
            };

            // Percent discounts are stored as a fraction and shown multiplied by 100, so a stored
            // 0.15 appears as 15.
            if (line.Discount > 0)
            {
                if (line.DiscountType == DiscountType.Amount)
                {
                    amount.Checked = true;
                    amountQty.Text = line.Discount.ToString();
                }
                else
                {
                    percentage.Checked = true;
                    percentageQty.Text = (line.Discount * 100).ToString();
                }
            }

            action();

            builderSingle.SetView(view);
            builderSingle.SetPositiveButton(GetString(Resource.String.ok), delegate (object sender1, DialogClickEventArgs e1)
            {
                string text = "";
                // The typed percent is divided by 100 before storing, so entering 15 stores 0.15;
                // text that does not parse stores 0 in either mode.
                if (percentage.Checked)
                {
                    line.DiscountType = DiscountType.Percent;
                    double d = 0;
                    double.TryParse(percentageQty.Text, out d);
                    line.Discount = d / 100;
                    text = percentageQty.Text + "%";
                }
                else
                {
                    line.DiscountType = DiscountType.Amount;
                    double d = 0;
                    double.TryParse(amountQty.Text, out d);
                    line.Discount = d;
                    text = d.ToString("C");
                }

                (sender as TextView).Text = string.Format(GetString(Resource.String.discountApplied), text);          
            });
            builderSingle.SetNegativeButton(GetString(Resource.String.cancel), delegate (object sender1, DialogClickEventArgs e1) { });
            builderSingle.SetCancelable(false);
            var dialog = builderSingle.Create();
            dialog.Show();
            dialog.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);
        }

        void SelectNoDeliveryReason(object sender, EventArgs e)
        {
            var list = Reason.GetReasonsByType(ReasonType.No_Delivery);
            var reasons = list.Select(x => x.Description).ToList();
            var builderSingle = new AlertDialog.Builder(this);
            builderSingle.SetTitle(GetString(Resource.String.selectreason));
            var which = -1;
            builderSingle.SetSingleChoiceItems(reasons.ToArray(), which, delegate (object sender1, DialogClickEventArgs e1)
            {
                which = e1.Which;
            });
            builderSingle.SetPositiveButton(GetString(Resource.String.ok), delegate (object sender1, DialogClickEventArgs e1)
            {
                if (which != -1)
                {
                    var button = sender as Button;
                    button.Tag = list[which].Id;
                    button.Text = list[which].Description;
                }
                
            });
            builderSingle.SetNegativeButton(GetString(Resource.String.cancel), delegate (object s1, DialogClickEventArgs e1) { });
            builderSingle.SetCancelable(true);
            var dialog = builderSingle.Create();
            dialog.Show();
        }


       // Applies the dialog values to the order and sets changed for GotoTemplete. The price comes
       // from, in order: the price box when it parses, 0 for a free item, the existing detail's
       // expected price per base unit when it has an ordered quantity, or the product's list
       // price. Either of the last two is then multiplied by the selected unit's conversion:
       // expected 24 with an original conversion of 12 gives 2, and a selected conversion of 6
       // makes it 12.
       protected void LineHandler(float qty, EditText edit3, EditText edit4, CheckBox checkBox, Spinner spinner)
        {
            changed = true;
            var tag = edit3.Tag as OdLine;
            double amount = tag.Price;
            UnitOfMeasure uom = null;

            string serialNumber = string.Empty;
            DateTime expirationDate = DateTime.MinValue;
            string comment = edit3.Text;
            var isItemFree = checkBox != null && checkBox.Checked;
            if (spinner != null && !string.IsNullOrEmpty(tag.Product.UoMFamily))
            {
                var selectedUnit = spinner.SelectedItem.ToString();
                uom = UnitOfMeasure.List.First(x => x.Name == selectedUnit && x.FamilyId == tag.Product.UoMFamily);
            }

            if (edit4 != null && double.TryParse(edit4.Text, out amount))
            {
                // TryParse has already written the value into amount; the result is the same parse
                // of the same text.
                amount = Convert.ToDouble(edit4.Text);
            }
            else if (isItemFree)
            {
                amount = 0;
            }
            else
            {
                if (tag.OrderDetail != null && tag.OrderDetail.Ordered > 0)
                {
                    amount = tag.OrderDetail.ExpectedPrice;
                    if (tag.OrderDetail.OriginalUoM != null)
                    {
                        amount = amount / tag.OrderDetail.OriginalUoM.Conversion;
                    }
                }
                else
                {
                    amount = Product.GetPriceForProduct(tag.Product, order, tag.IsCredit, tag.Damaged, true);
                }
                if (uom != null)
                    amount = amount * uom.Conversion;
            }

            var newLine = UtilAdd.Add(this, order, tag,
                    qty,
                    amount,
                    uom, serialNumber, expirationDate,
                    comment, isItemFree, tag.Damaged, false, false);

            // A null result from UtilAdd leaves the order, detail and inventory untouched and
            // nothing is saved.
            if (newLine == null)
                return;

            // UpdateInventory is called with 1 before the detail's values are overwritten and with
            // -1 after the new ones are copied, pairing an adjustment for the old quantities with
            // one for the new.
            if (tag.OrderDetail != null)
                order.UpdateInventory(tag.OrderDetail, 1);

            if (tag.OrderDetail == null)
            {
                // A new detail starts at quantity 0 and is added to the order before the values
                // from UtilAdd are copied into it below.
                tag.OrderDetail = new OrderDetail(tag.Product, 0, order);
                tag.OrderDetail.Price = tag.Price;
                tag.OrderDetail.ExpectedPrice = tag.ExpectedPrice;
                tag.OrderDetail.IsCredit = tag.IsCredit;
                tag.OrderDetail.Damaged = tag.Damaged;

                order.AddDetail(tag.OrderDetail);
            }

            // Each value from UtilAdd is written both to the dialog line and to its detail, so the
            // two stay in step for the next dialog.
            tag.Qty = tag.OrderDetail.Qty = newLine.Qty;
            tag.Price = tag.OrderDetail.Price = newLine.Price;
            tag.Lot = tag.OrderDetail.Lot = newLine.Lot;
            tag.LotExp = tag.OrderDetail.LotExpiration = newLine.LotExp;
            tag.UoM = tag.OrderDetail.UnitOfMeasure = newLine.UoM;
            tag.Comments = tag.OrderDetail.Comments = newLine.Comments;
            tag.FreeItem = newLine.FreeItem;

            tag.Discount = tag.OrderDetail.Discount = newLine.Discount;
            tag.DiscountType = tag.OrderDetail.DiscountType = newLine.DiscountType;

            double offerPrice = 0;
            // The detail is flagged as offer-priced only when the client has a special price in
            // the new unit and the final price equals it.
            if (Offer.ProductHasSpecialPriceForClient(newLine.Product, order.Client, out offerPrice, newLine.UoM))
            {
                tag.OrderDetail.FromOfferPrice = tag.IsPriceFromSpecial = newLine.Price == offerPrice;
            }
            else
            {
                tag.OrderDetail.FromOfferPrice = tag.IsPriceFromSpecial = false;
            }

            // When the price is not the offer price, text of the form "Offer:Buy at <price>." for
            // the looked-up offer price is removed from the comments.
            if (!tag.OrderDetail.FromOfferPrice)
            {
                string str = string.Format("Offer:Buy at {0}.", offerPrice.ToString("C"));
                tag.OrderDetail.Comments = tag.Comments = tag.OrderDetail.Comments.Replace(str, "");
            }

            order.UpdateInventory(tag.OrderDetail, -1);

            order.RecalculateDiscounts();

            // Keeps the edited detail so AddUpdateRelated, the button text and any later dialog
            // use it.
            detail = tag.OrderDetail;

            AddUpdateRelated();

            salesOrderedQty.Text = tag.Qty.ToString();

            order.Save();
        }

        // Adds or updates the companion line for a product whose extra properties name a
        // "relateditem". The client's "useRelated" property set to "no" or "0", in any case, turns
        // this off. Returns true when a related line was added or updated, and false when it is
        // turned off, no such property exists, or the related product is not found; LineHandler
        // ignores the result.
        private bool AddUpdateRelated()
        {
            bool retVal = true;
            if (order.Client.ExtraProperties != null)
            {
                var tuple = order.Client.ExtraProperties.FirstOrDefault(x => x.Item1.ToUpperInvariant() == ("useRelated".ToUpperInvariant()));
                if (tuple != null)
                {
                    if (tuple.Item2.ToUpperInvariant() == ("no".ToUpperInvariant()) ||
                        tuple.Item2.ToUpperInvariant() == ("0".ToUpperInvariant()))
                        retVal = false;
                }
            }

            if (retVal && detail.Product.ExtraPropertiesAsString.Length > 0)
            {
                // Only the first "relateditem" property is used, because both branches return.
                foreach (var tuple in detail.Product.ExtraProperties)
                {
                    if (tuple.Item1.ToLowerInvariant() == "relateditem")
                    {
                        // A value of 0 means no related line exists yet, so one is created;
                        // otherwise the existing one only gets its quantity synced to the main
                        // line.
                        if (detail.RelatedOrderDetail == 0)
                        {
                            var relatedProduct = Product.Find(Convert.ToInt32(tuple.Item2), true);
                            if (relatedProduct == null)
                            {
                                Logger.CreateLog("Related item of product " + Convert.ToInt32(tuple.Item2) + " was not found");
                                return false;
                            }

                            // The related line copies the main line's quantity and credit and
                            // damage flags, is priced at the related product's PriceLevel0, and is
                            // scaled by the main line's unit conversion when a unit is set. A
                            // DEFAULT_LOT extra property supplies its lot.
                            var rOrderDetail = new OrderDetail(relatedProduct, detail.Qty, order);
                            rOrderDetail.Price = relatedProduct.PriceLevel0;
                            rOrderDetail.IsCredit = detail.IsCredit;
                            rOrderDetail.Damaged = detail.Damaged;
                            rOrderDetail.ExpectedPrice = rOrderDetail.Price;
                            rOrderDetail.FromOffer = false;
                            rOrderDetail.Substracted = true;

                            if (detail.UnitOfMeasure != null)
                            {
                                rOrderDetail.UnitOfMeasure = detail.UnitOfMeasure;
                                rOrderDetail.Price = relatedProduct.PriceLevel0 * detail.UnitOfMeasure.Conversion;
                            }

                            var lot = relatedProduct.ExtraProperties.FirstOrDefault(x => x.Item1 == ("DEFAULT_LOT"));
                            if (lot != null)
                                rOrderDetail.Lot = lot.Item2;

                            order.AddDetail(rOrderDetail);

                            detail.RelatedOrderDetail = rOrderDetail.OrderDetailId;
                        }
                        else
                        {
                            var orderDetailRelated = order.FindDetail(detail.RelatedOrderDetail);
                            orderDetailRelated.Qty = detail.Qty;
                        }

                        return true;

                    }
                }
            }

            return false;
        }

        // Filtered history for this client and product; OnCreate fills it before the adapter is
        // built.
        List<OrderHistory> history = new List<OrderHistory>();


		// Binds history rows by position into the SalesHistoryRow layout; GetItem returns null, so
		// rows are reached only through Lines.
		class ListAdapter : BaseAdapter
		{
			protected SalesHistoryActivity activity;

			public List<OrderHistory> Lines { get; set; }

			public ListAdapter(SalesHistoryActivity context, List<OrderHistory> productWithInventoryList)
			{
				// The adapter keeps its own copy of the list.
				Lines = productWithInventoryList.ToList();
				activity = context;
			}

			public override int Count
			{
				get
				{
					return Lines.Count;
				}
			}

			public override Java.Lang.Object GetItem(int position)
			{
				return null;
			}

			public override long GetItemId(int position)
			{
				return position;
			}

			public override int ViewTypeCount
			{
				get
				{
					return 1;
				}
			}

			public override int GetItemViewType(int position)
			{
				return 0;
			}

			public override View GetView(int position, View convertView, ViewGroup parent)
			{
				var countColor = new Android.Graphics.Color(255, 140, 0);

				var isFirstTime = convertView == null;
				var viewType = 0;
				viewType = Resource.Layout.SalesHistoryRow;

				// Recycled rows are reused and every field is rewritten, so no value from a
				// previous row stays visible.
				var view = convertView ?? activity.LayoutInflater.Inflate(viewType, parent, false);
				var history = Lines[position];

				var dateTV = view.FindViewById<TextView>(Resource.Id.dateText);
				var sellValueTV = view.FindViewById<TextView>(Resource.Id.sold);
				var beginValueTV = view.FindViewById<TextView>(Resource.Id.begin);
				var endValueTV = view.FindViewById<TextView>(Resource.Id.end);
				var returnsValueTV = view.FindViewById<TextView>(Resource.Id.returns);
				var countValueTV = view.FindViewById<TextView>(Resource.Id.count);
				var invoiceValueTV = view.FindViewById<TextView>(Resource.Id.invoice);
				var dumpsValueTV = view.FindViewById<TextView>(Resource.Id.dumps);

				// Sold is the beginning quantity minus dumps, returns and count: beginning 20,
				// dumps 2, returns 1 and count 12 give 5. A result of 0 or below is shown as 0.
				float soldQty = (history.Old_Qty - history.Dumps_Qty - history.Returns_Qty - history.Count_Qty);

				dateTV.Text = history.When.DayOfWeek.ToString() + ", " + history.When.ToShortDateString();
				beginValueTV.Text = history.Old_Qty.ToString();
				endValueTV.Text = history.New_Qty.ToString();
				countValueTV.Text = history.Count_Qty.ToString();
				invoiceValueTV.Text = history.Invoice_Qty.ToString();
				dumpsValueTV.Text = history.Dumps_Qty.ToString();
				returnsValueTV.Text = history.Returns_Qty.ToString();
				sellValueTV.Text = soldQty > 0 ? soldQty.ToString() : "0";

				return view;
			}
		}

        // Holds the views and line a check box or spinner handler needs; it derives from
        // Java.Lang.Object so it can be stored in a view's Tag. UpdatePrice is used only by the
        // unit spinner, and PriceCB points at the other price check box.
        class T1 : Java.Lang.Object
        {
            public EditText PriceET { get; set; }
            public OdLine Line { get; set; }
            public Spinner UoM { get; set; }
            public bool UpdatePrice { get; set; }
            public CheckBox PriceCB { get; set; }
        }
    }
}
