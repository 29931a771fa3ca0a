/*
 * Shows the product categories for one existing order as an expandable two-level list. The user
 * can filter categories by name, search products by name or UPC, scan a barcode, or tap a category
 * or product to move on to the next screen. OnCreate reads the order id and mode flags from the
 * launching intent, finds the order in Order.Orders and builds categoryList through
 * FillCategoryList. OnResume rebuilds the list through RefreshListView. The nested ListAdapter,
 * SublistAdapter and ProductListAdapter draw the rows and call back into CategorySelected or
 * GoToNextActivity. Those methods choose the destination from the order type, the Config switches
 * and credit mode, and forward the order id and flags as extras.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Linq.Expressions;

using Android.OS;
using Android.Animation;
using Android.App;
using Android.Widget;
using Android.Content;
using Android.Content.PM;
using Android.Views;
using DrameTia;
using static DrameTia.DataAccess;
using System.Runtime.CompilerServices;
using Android.OS.Storage;
using Android.Text;
using Android.Util;

namespace CalbeRix
{
    /// <summary>
    /// With SingleTop, an intent sent while this activity is already on top goes to OnNewIntent
    /// instead of creating a second instance. The intent filter lets the screen be started by its
    /// action string alone, with the default category.
    /// </summary>
    [Activity(Label = "@string/categories", MainLauncher = false, LaunchMode = LaunchMode.SingleTop)]
    [IntentFilter(new[] { "elmetro.categories" }, Categories = new[] { Intent.CategoryDefault })]
    public class CategoriesActivityNewSimple : ElmetroScannerActivity
    {
        // The same action string as the intent filter. handleDecodeData passes it to
        // FindScannedProduct along with the incoming intent.
        const string ourIntentAction = "elmetro.categories";

        // Extra key for the order id, both read and forwarded. OnCreate parses its value with
        // Int32.Parse on ToString, so a string or an int extra both work, but text that is not
        // numeric throws.
        public const string orderIdIntent = "orderId";
        // Extra keys sent only to NewOrdertemplateDetailsActivity from GoToGroupedItemTemplate:
        // the product id and the item type code.
        const string productIdIntent = "productIdIntent";
        const string itemTypeIntent = "itemTypeIntent";

        // Mode flag keys. Most senders in this class write "1" or "0" strings, and OnCreate treats
        // any parsed value above zero as true.
        public const string asCreditItemIntent = "asCreditItem";
        public const string asReturnItemIntent = "asReturnItem";
        public const string consignmentCountingIntent = "consignmentCountingIntent";
        // Hidden-item and adjustment extras hold integers. They are read and forwarded only when
        // Config.HiddenItemCustomization is on.
        public const string hiddenItemIntent = "hiddenItemIntent";
        public const string adjustmentItemIntent = "adjustmentItemIntent";
        // adapter is replaced with a new ListAdapter on every refresh and on every category
        // search, so listView.Adapter always points at the latest one.
        ListView listView;
        ListAdapter adapter;

        // Static, so the values outlive this activity instance. Together they remember the last
        // damaged/useful choice, and it is preselected only when the credit-type dialog opens
        // again for the same order id.
        static int lastOrderId;
        static int lastSelectedOption;

        // One top-level category row: the category, the subcategories attached under it, and the
        // products shown when it is expanded. It derives from Java.Lang.Object so
        // ListAdapter.GetItem can return it to Android.
        class CategoryItem : Java.Lang.Object
        {
            public Category Category
            {
                get;
                set;
            }

            /// <summary>
            /// Filled by FillCategoryList with categories whose ParentCategoryId equals this
            /// category's id.
            /// </summary>
            public List<Category> Subcategories
            {
                get;
                set;
            }

            /// <summary>
            /// Set in FillCategoryList and replaced in ListAdapter.GetView with every product in
            /// Product.Products whose CategoryId matches, each time the row is drawn.
            /// </summary>
            public List<Product> Products
            {
                get;
                set;
            }

            /// <summary>
            /// Both lists start empty, so the Count checks and AddRange calls in GetView and
            /// FillCategoryList need no null checks.
            /// </summary>
            public CategoryItem()
            {
                Subcategories = new List<Category>();
                Products = new List<Product>();
            }

            /// <summary>
            /// Read only by ListAdapter.GetView: the nested list starts visible when the row has
            /// children and Open is true. Category.Expanded can also force it visible.
            /// </summary>
            public bool Open
            {
                get;
                set;
            }
        }

        // The filtered category set FillCategoryList works from. It includes subcategories, and
        // ListViewClickHandler indexes into it while a category search from SearchButton_Click is
        // active.
        List<Category> _categories;
        SearchView searchView;
        // The top-level items bound to the list, sorted by category name. RefreshListView may
        // narrow it further with templateCriteria.
        List<CategoryItem> categoryList;
        int orderId;
        bool asCreditItem;
        bool asReturnItem;
        bool consignmentCounting;
        // Integer mode values. A value of 1 in either one stops GoToParLevel and
        // HandleScannedProduct from creating a new par level entry.
        int hiddenItem;
        int adjustmentItem;
        Order order;
        // Upper-case text from the search dialog. When it is non-empty, ListViewClickHandler maps
        // the tapped position through _categories filtered by this text instead of through
        // categoryList.
        string _searchCriteria;

        RadioButton inCategories;
        RadioButton inProducts;

        // On Back, the saved ActivityState for this activity type is removed so it is not restored
        // later. The key is still passed to the base class, so normal back navigation happens.
        public override bool OnKeyDown(Keycode keyCode, KeyEvent e)
        {
            if (keyCode == Keycode.Back)
            {
                var stateToRemove = ActivityState.GetState(this.GetType().FullName);
                if (stateToRemove != null)
                    ActivityState.RemoveState(stateToRemove);
            }

            return base.OnKeyDown(keyCode, e);
        }

        // Registers an ActivityState for this activity type only when none exists yet. An existing
        // record is left as it is, so the order id and flags saved by the first start remain.
        protected override void OnStart()
        {
            base.OnStart();

            var state = ActivityState.GetState(this.GetType().FullName);
            if (state == null)
            {
                state = new ActivityState();
                state.ActivityType = this.GetType().FullName;
                // Invariant culture gives a plain digit string that OnCreate's Int32.Parse can
                // read back in any locale. The flags use the same "1"/"0" encoding OnCreate
                // parses.
                state.State[orderIdIntent] = orderId.ToString(System.Globalization.CultureInfo.InvariantCulture);
                state.State[asCreditItemIntent] = asCreditItem ? "1" : "0";
                state.State[asReturnItemIntent] = asReturnItem ? "1" : "0";
                ActivityState.AddState(state);
            }
        }

        // Each return to the foreground rebuilds the category list. The inventory and
        // client-category filters in FillCategoryList are therefore re-evaluated against current
        // product data before LoadNextActivity runs.
        protected override void OnResume()
        {
            base.OnResume();

            RefreshListView();

            LoadNextActivity();
            return;
        }

        // Asks for a credit type, or reason, and opens AddItemActivity for the product in credit
        // mode. defaultType 0 offers both kinds, 1 limits reasons to Dump, and 2 limits them to
        // Return. For example, with defaultType 1, CreditReasonInLine on and two Dump reasons, the
        // dialog lists those two reasons. With defaultType 1 and CreditReasonInLine off, no
        // choices are built and the dialog is skipped.
        void SelectCreditType(Product selectedProduct, int defaultType = 0)
        {
            List<CreditType> types = new List<CreditType>();

            // The generic damaged/useful pair is offered only when the caller has not already
            // fixed the type.
            if (defaultType == 0)
            {
                types.Add(new CreditType { Description = GetString(Resource.String.damaged), Damaged = true });
                types.Add(new CreditType { Description = GetString(Resource.String.useful), Damaged = false });
            }

            if (Config.CreditReasonInLine)
            {
                List<Reason> reasons = new List<Reason>();

                // Each reason type is added only when it fits the requested default type. Type 0
                // takes both the Dump and the Return reasons.
                if (defaultType == 0 || defaultType == 1)
                    reasons.AddRange(Reason.GetReasonsByType(ReasonType.Dump));

                if (defaultType == 0 || defaultType == 2)
                    reasons.AddRange(Reason.GetReasonsByType(ReasonType.Return));

                // When any reasons apply, they replace the generic pair entirely. Each choice then
                // carries its own ReasonId to AddItemActivity.
                if (reasons.Count > 0)
                {
                    types = new List<CreditType>();

                    foreach (var reason in reasons)
                        types.Add(new CreditType { Description = reason.Description, Damaged = (reason.AvailableIn & 32) > 0, ReasonId = reason.Id });
                }
            }

            // An empty list happens only when defaultType is 1 or 2 and no reason was added. The
            // product then goes straight to AddItemActivity, with defaultType as creditTypeId and
            // reason id 0.
            if (types.Count == 0)
            {
                Type nextActType = ActivityProvider.CreateActivity("AddItemActivity").GetType();
                using (var nextAct = new Intent(this, nextActType))
                {
                    nextAct.PutExtra("productId", selectedProduct.ProductId);
                    nextAct.PutExtra(orderIdIntent, order.OrderId);
                    nextAct.PutExtra(asCreditItemIntent, asCreditItem ? "1" : "0");
                    nextAct.PutExtra("creditTypeId", defaultType);
                    nextAct.PutExtra("reasonIdIntent", 0);
                    StartActivity(nextAct);
                }

                return;
            }

            var alert = new AlertDialog.Builder(this);
            alert.SetTitle(GetString(Resource.String.credit_type));

            // Shared by both dialog callbacks. It starts at 0, matching the preselected row, so
            // pressing Continue without tapping takes the first entry.
            var index = 0;

            alert.SetSingleChoiceItems(types.Select(x => x.Description).ToArray(), index, (sender1, e1) =>
            {
                index = e1.Which;
            });

            alert.SetPositiveButton(Resource.String.continue_text, (sender1, e1) =>
            {
                if (index > -1)
                {
                    Type nextActType = ActivityProvider.CreateActivity("AddItemActivity").GetType();
                    using (var nextAct = new Intent(this, nextActType))
                    {
                        nextAct.PutExtra("productId", selectedProduct.ProductId);
                        nextAct.PutExtra(orderIdIntent, order.OrderId);
                        nextAct.PutExtra(asCreditItemIntent, asCreditItem ? "1" : "0");
                        // The same encoding as defaultType: 1 for a damaged choice, 2 for any
                        // other. The chosen reason's id goes along with it.
                        nextAct.PutExtra("creditTypeId", types[index].Damaged ? 1 : 2);
                        nextAct.PutExtra("reasonIdIntent", types[index].ReasonId);
                        StartActivity(nextAct);
                    }
                }
            });

            // Cancel only closes the dialog; no screen is opened.
            alert.SetNegativeButton(Resource.String.cancel, (b, c) => { return; });

            var dlog = alert.Create();
            alert.SetCancelable(false);
            dlog.Show();
        }

        // Adds the product to a par-level order and returns to the par-level screen. Outside
        // hidden-item and adjustment mode, a new ClientDailyParLevel entry is created first for
        // the client, the product and the order's department.
        void GoToParLevel(Product selectedProduct)
        {
            if (hiddenItem != 1 && adjustmentItem != 1)
                ClientDailyParLevel.CreateNewParLevel(order.Client, selectedProduct, 0, order.DepartmentUniqueId);

            var dlyParType = typeof(ClientDailyParLevelActivity);

            // With sales by department, the department template screen is the destination instead
            // of the daily par level screen.
            if (Config.SalesByDepartment)
                dlyParType = typeof(TemplateByDepartmentActivity);

            var IntentNextOrder = new Intent(this, dlyParType);
            // The saved states above the destination are removed and ClearTop is set. Together
            // they return to the existing par-level screen instead of stacking a new one on top.
            // "lastProduct" tells it which product was just added.
            ActivityState.RemoveStatesUntilGetType(dlyParType.FullName);
            IntentNextOrder.AddFlags(ActivityFlags.ClearTop);
            IntentNextOrder.PutExtra(orderIdIntent, order.OrderId);
            IntentNextOrder.PutExtra("lastProduct", selectedProduct.ProductId);

            if (Config.HiddenItemCustomization)
            {
                IntentNextOrder.PutExtra(hiddenItemIntent, hiddenItem);
                IntentNextOrder.PutExtra(adjustmentItemIntent, adjustmentItem);
            }

            StartActivity(IntentNextOrder);
        }

        // Full consignment hands the product to UtilAdd.AddNewLineInConsignment with
        // FullConsignmentActivity as the target. Otherwise AddItemActivity opens, editing the
        // product's existing line when there is one.
        void GoToConsignment(Product selectedProduct)
        {
            if (Config.UseFullConsignment)
            {
                Type nextActT = typeof(FullConsignmentActivity);

                UtilAdd.AddNewLineInConsignment(this, selectedProduct, order, nextActT);

                return;
            }

            Type nextActType = ActivityProvider.CreateActivity("AddItemActivity").GetType();
            using (var nextAct = new Intent(this, nextActType))
            {
                // When the product is already on the order, the first matching detail is passed as
                // "orderDetail" so it is edited. Otherwise "productId" starts a new line.
                var lastDetail = order.Details.FirstOrDefault(x => x.Product.ProductId == selectedProduct.ProductId);
                if (lastDetail == null)
                    nextAct.PutExtra("productId", selectedProduct.ProductId);
                else
                    nextAct.PutExtra("orderDetail", lastDetail.OrderDetailId);
                nextAct.PutExtra(orderIdIntent, order.OrderId);

                // Consignment counting mode is forwarded as a "1"/"0" string.
                nextAct.PutExtra(consignmentCountingIntent, consignmentCounting ? "1" : "0");

                StartActivity(nextAct);
            }
        }

        // Routing for bill orders. A full template goes back to the order details screen. Outside
        // credit mode it opens AddItemActivity. In credit mode it follows the same credit-type
        // rules as the credit branch of GoToNextActivity.
        void GoToBill(Product selectedProduct)
        {
            if (Config.UseFullTemplate)
            {
                Type nextActType = ActivityProvider.CreateActivity("OrderDetailsActivity").GetType();
                var nextact = new Intent(this, nextActType);
                // The saved states down to the details screen are dropped and ClearTop brings that
                // screen forward. "lastProductIdIntent" names the product just chosen.
                ActivityState.RemoveStatesUntilGetType(nextActType.FullName);
                nextact.AddFlags(ActivityFlags.ClearTop);
                nextact.PutExtra(orderIdIntent, order.OrderId);
                nextact.PutExtra("lastProductIdIntent", selectedProduct.ProductId);

                StartActivity(nextact);
            }
            else
            {
                if (!asCreditItem)
                {
                    Type nextActType = ActivityProvider.CreateActivity("AddItemActivity").GetType();
                    using (var nextAct = new Intent(this, nextActType))
                    {
                        nextAct.PutExtra("productId", selectedProduct.ProductId);
                        nextAct.PutExtra(orderIdIntent, order.OrderId);

                        StartActivity(nextAct);
                    }
                }
                else
                {
                    // The credit screen type comes from ActivityProvider. Only when it resolves to
                    // the full template activity, for a credit order whose client uses full
                    // templates, does the flow return there instead of adding a single line.
                    Type type = ActivityProvider.CreateActivity("OrderCreditActivity").GetType();

                    if (order.OrderType == OrderType.Credit && Config.UseFullTemplateForClient(order.Client) && type.FullName == "CalbeRix.FullTemplateActivity")
                    {
                        var nextact = new Intent(this, type);
                        ActivityState.RemoveStatesUntilGetType(type.FullName);
                        nextact.AddFlags(ActivityFlags.ClearTop);
                        nextact.PutExtra(orderIdIntent, order.OrderId);
                        nextact.PutExtra("lastProductIdIntent", selectedProduct.ProductId);

                        StartActivity(nextact);
                    }
                    else
                    {
                        // Both reason types are loaded. Their combined count only decides whether
                        // SelectCreditType runs when CreditReasonInLine is on.
                        var reasons = new List<Reason>();
                        reasons.AddRange(Reason.GetReasonsByType(ReasonType.Dump));
                        reasons.AddRange(Reason.GetReasonsByType(ReasonType.Return));

                        if (Config.CreditReasonInLine && reasons.Count > 0)
                        {
                            if (Config.UseReturnInvoice)
                            {
                                // With return invoices, the flag picks the fixed type. A return
                                // item passes 2 and any other item passes 1, so only matching
                                // reasons are offered.
                                SelectCreditType(selectedProduct, !asReturnItem ? 1 : 2);
                            }
                            else if (!string.IsNullOrEmpty(Config.DefaultCreditDetType))
                            {
                                // DefaultCreditDetType is compared to "dump" after ToLower, so
                                // "Dump" or "DUMP" gives 1. Any other non-empty value gives 2.
                                SelectCreditType(selectedProduct, Config.DefaultCreditDetType.ToLower() == "dump" ? 1 : 2);
                            }
                            else
                                SelectCreditType(selectedProduct);
                        }
                        else
                        {
                            if (Config.UseReturnInvoice)
                            {
                                // Without inline reasons and with return invoices, the line is
                                // created directly: dump (1) unless the screen was opened for
                                // return items, which gives 2.
                                var isDump = false;
                                if (!asReturnItem)
                                    isDump = true;

                                Type nextActType = ActivityProvider.CreateActivity("AddItemActivity").GetType();
                                using (var nextAct = new Intent(this, nextActType))
                                {
                                    nextAct.PutExtra("productId", selectedProduct.ProductId);
                                    nextAct.PutExtra(orderIdIntent, order.OrderId);
                                    nextAct.PutExtra(asCreditItemIntent, asCreditItem ? "1" : "0");
                                    nextAct.PutExtra("creditTypeId", isDump ? 1 : 2);

                                    StartActivity(nextAct);
                                }
                            }
                            else if (!string.IsNullOrEmpty(Config.DefaultCreditDetType))
                            {
                                Type nextActType = ActivityProvider.CreateActivity("AddItemActivity").GetType();
                                using (var nextAct = new Intent(this, nextActType))
                                {
                                    nextAct.PutExtra("productId", selectedProduct.ProductId);
                                    nextAct.PutExtra(orderIdIntent, order.OrderId);
                                    nextAct.PutExtra(asCreditItemIntent, asCreditItem ? "1" : "0");
                                    // The same case-insensitive "dump" test as above chooses
                                    // creditTypeId 1; anything else gives 2.
                                    if (Config.DefaultCreditDetType.ToLower() == "dump")
                                        nextAct.PutExtra("creditTypeId", 1);
                                    else
                                        nextAct.PutExtra("creditTypeId", 2);

                                    StartActivity(nextAct);
                                }
                            }
                            else
                            {
                                // present a dialog asking for a type: Damaged or useful
                                var alert = new AlertDialog.Builder(this);
                                alert.SetTitle(GetString(Resource.String.credit_type));

                                // Dialog positions map to creditTypeId by index + 1: damaged (0)
                                // becomes 1 and useful (1) becomes 2.
                                string[] cosasName = new string[] { GetString(Resource.String.damaged), GetString(Resource.String.useful) };
                                int index = 0;
                                // The last option chosen is reused only when it was chosen for
                                // this same order.
                                if (order.OrderId == lastOrderId)
                                    index = lastSelectedOption;

                                alert.SetSingleChoiceItems(cosasName, index, (sender1, e1) =>
                                {
                                    index = e1.Which;
                                    // Every tap stores the choice in the static fields, so the
                                    // next product in the same order opens with that option
                                    // preselected.
                                    lastOrderId = order.OrderId;
                                    lastSelectedOption = e1.Which;
                                });

                                alert.SetPositiveButton(Resource.String.continue_text, (sender1, e1) =>
                                {
                                    if (index > -1)
                                    {
                                        Type nextActType = ActivityProvider.CreateActivity("AddItemActivity").GetType();
                                        using (var nextAct = new Intent(this, nextActType))
                                        {
                                            nextAct.PutExtra("productId", selectedProduct.ProductId);
                                            nextAct.PutExtra(orderIdIntent, order.OrderId);
                                            nextAct.PutExtra(asCreditItemIntent, asCreditItem ? "1" : "0");
                                            nextAct.PutExtra("creditTypeId", index + 1);

                                            StartActivity(nextAct);
                                        }
                                    }
                                });

                                alert.SetNegativeButton(Resource.String.cancel, (b, c) => { return; });

                                var dlog = alert.Create();
                                alert.SetCancelable(false);
                                dlog.Show();
                            }

                        }
                    }
                }
            }
        }

        // Decides where a product chosen from a list goes. The checks run in a fixed order: par
        // level, then consignment, then the grouped template for weighted or lot products, then
        // the order type. For example, a par-level order of consignment type goes to the par-level
        // screen, because that test comes first.
        void GoToNextActivity(Product selectedProduct)
        {
            if (order.IsParLevel)
            {
                GoToParLevel(selectedProduct);
                return;
            }

            // CONSIGNMENT NEXT ACTIVITY
            if (order.OrderType == OrderType.Consignment)
            {
                GoToConsignment(selectedProduct);
                return;
            }

            // Order Grouped Template/Credit Grouped Template
            if (Config.ItemGroupedTemplate)
            {
                // The grouped template applies only to these four order types, and only to
                // products sold by weight or tracked by lot or lot reference. Other products fall
                // through to the routing below.
                if (order.OrderType == OrderType.Order || order.OrderType == OrderType.Bill || order.OrderType == OrderType.Credit || order.OrderType == OrderType.Return)
                {
                    if (selectedProduct.SoldByWeight || selectedProduct.UseLot || selectedProduct.UseLotAsReference)
                    {
                        // Credit mode asks for or defaults the credit type first; otherwise the
                        // grouped template opens at once.
                        if (asCreditItem)
                        {
                            SelectCreditTypeForGroupedTemplate(selectedProduct);
                        }
                        else
                        {
                            GoToGroupedItemTemplate(selectedProduct);
                        }
                        return;
                    }
                }
            }

            if (order.OrderType == OrderType.Bill)
            {
                GoToBill(selectedProduct);
            }
            else if (order.OrderType == OrderType.Order && !asCreditItem)
            {
                // Plain order lines, outside credit mode, are checked against client category and
                // stock before AddItemActivity opens.
                Type nextActType;

                // The full template screen is resolved for this client. Clients for whom
                // AllowOneDoc is false get SuperOrderTemplateActivity instead.
                if (Config.UseFullTemplateForClient(order.Client))
                {
                    Type type = ActivityProvider.CreateActivity("OrderDetailsActivity", order.Client).GetType();
                    if (!order.Client.AllowOneDoc)
                        type = typeof(SuperOrderTemplateActivity);

                    var nextact = new Intent(this, type);
                    ActivityState.RemoveStatesUntilGetType(type.FullName);
                    nextact.AddFlags(ActivityFlags.ClearTop);
                    nextact.PutExtra(orderIdIntent, order.OrderId);
                    nextact.PutExtra("lastProductIdIntent", selectedProduct.ProductId);

                    StartActivity(nextact);
                }
                else
                {
                    // A client tied to a product category may order only products listed in that
                    // category's ClientCategoryProducts.
                    if (order.Client.CategoryId > 0)
                    {
                        var prod = ClientCategoryProducts.Find(order.Client.CategoryId).Products.FirstOrDefault(x => x.ProductId == selectedProduct.ProductId);
                        if (prod == null)
                        {
                            this.DisplayDialog(GetString(Resource.String.error), GetString(Resource.String.product_not_available_in_this_category));
                            return;
                        }
                    }

                    // With CheckInventoryInPreSale, any inventory-type product with zero or
                    // negative CurrentInventory is refused. Non-inventory products pass this
                    // check.
                    if (Config.CheckInventoryInPreSale && selectedProduct.CurrentInventory <= 0 && selectedProduct.ProductType == ProductType.Inventory)
                    {
                        this.DisplayDialog(GetString(Resource.String.error), GetString(Resource.String.not_on_inventory));
                        return;
                    }

                    // This second stock check lets presale orders through. For example, with
                    // CurrentInventory 0, TrackInventory on, CanGoBelow0 off and AsPresale false,
                    // an error is shown. With AsPresale true the line opens, unless the earlier
                    // CheckInventoryInPreSale test refused it.
                    if (Config.TrackInventory && selectedProduct.CurrentInventory <= 0 && selectedProduct.ProductType == ProductType.Inventory && (order.OrderType == OrderType.Order || order.OrderType == OrderType.Consignment))
                    {
                        if (!Config.CanGoBelow0 && !order.AsPresale)
                        {
                            this.DisplayDialog(GetString(Resource.String.error), GetString(Resource.String.not_on_inventory));
                            return;
                        }
                    }

                    nextActType = ActivityProvider.CreateActivity("AddItemActivity").GetType();
                    using (var nextAct = new Intent(this, nextActType))
                    {
                        nextAct.PutExtra("productId", selectedProduct.ProductId);
                        nextAct.PutExtra(orderIdIntent, order.OrderId);

                        StartActivity(nextAct);
                    }
                }
            }
            else
            {
                // Every other case lands here, including order-type orders in credit mode. When
                // asCreditItem is false at this point, no screen is started.
                if (asCreditItem)
                {
                    Type type = ActivityProvider.CreateActivity("OrderCreditActivity").GetType();

                    // The same full-template credit shortcut as in GoToBill. The return skips the
                    // reason and dialog handling below.
                    if (order.OrderType == OrderType.Credit && Config.UseFullTemplateForClient(order.Client) && type.FullName == "CalbeRix.FullTemplateActivity")
                    {
                        var nextact = new Intent(this, type);
                        ActivityState.RemoveStatesUntilGetType(type.FullName);
                        nextact.AddFlags(ActivityFlags.ClearTop);
                        nextact.PutExtra(orderIdIntent, order.OrderId);
                        nextact.PutExtra("lastProductIdIntent", selectedProduct.ProductId);

                        StartActivity(nextact);
                        return;
                    }

                    var reasons = new List<Reason>();
                    reasons.AddRange(Reason.GetReasonsByType(ReasonType.Dump));
                    reasons.AddRange(Reason.GetReasonsByType(ReasonType.Return));

                    // Inline reasons with at least one reason defined go through SelectCreditType.
                    // Return invoices or DefaultCreditDetType fix the type as 1 or 2, and
                    // otherwise both kinds are offered.
                    if (Config.CreditReasonInLine && reasons.Count > 0)
                    {
                        if (Config.UseReturnInvoice)
                        {
                            SelectCreditType(selectedProduct, !asReturnItem ? 1 : 2);
                        }
                        else if (!string.IsNullOrEmpty(Config.DefaultCreditDetType))
                        {
                            SelectCreditType(selectedProduct, Config.DefaultCreditDetType.ToLower() == "dump" ? 1 : 2);
                        }
                        else
                            SelectCreditType(selectedProduct);
                    }
                    else
                    {
                        if (Config.UseReturnInvoice)
                        {
                            // Return invoices pick the type directly: dump (1) unless return items
                            // were requested, which gives 2.
                            var isDump = false;
                            if (!asReturnItem)
                                isDump = true;

                            Type nextActType = ActivityProvider.CreateActivity("AddItemActivity").GetType();
                            using (var nextAct = new Intent(this, nextActType))
                            {
                                nextAct.PutExtra("productId", selectedProduct.ProductId);
                                nextAct.PutExtra(orderIdIntent, order.OrderId);
                                nextAct.PutExtra(asCreditItemIntent, asCreditItem ? "1" : "0");
                                nextAct.PutExtra("creditTypeId", isDump ? 1 : 2);

                                StartActivity(nextAct);
                            }
                        }
                        else if (!string.IsNullOrEmpty(Config.DefaultCreditDetType))
                        {
                            Type nextActType = ActivityProvider.CreateActivity("AddItemActivity").GetType();
                            using (var nextAct = new Intent(this, nextActType))
                            {
                                nextAct.PutExtra("productId", selectedProduct.ProductId);
                                nextAct.PutExtra(orderIdIntent, order.OrderId);
                                nextAct.PutExtra(asCreditItemIntent, asCreditItem ? "1" : "0");
                                if (Config.DefaultCreditDetType.ToLower() == "dump")
                                    nextAct.PutExtra("creditTypeId", 1);
                                else
                                    nextAct.PutExtra("creditTypeId", 2);

                                StartActivity(nextAct);
                            }
                        }
                        else
                        {
                            // With no reasons and no default type, the user picks damaged or
                            // useful. The choice is sent as creditTypeId index + 1.
                            var alert = new AlertDialog.Builder(this);
                            alert.SetTitle(GetString(Resource.String.credit_type));

                            string[] cosasName = new string[] { GetString(Resource.String.damaged),
                                                                GetString(Resource.String.useful) };
                            int index = 0;
                            // The last option chosen is preselected again only for the order it
                            // was chosen in.
                            if (order.OrderId == lastOrderId)
                                index = lastSelectedOption;

                            alert.SetSingleChoiceItems(cosasName, index, (sender1, e1) =>
                            {
                                index = e1.Which;
                                lastOrderId = order.OrderId;
                                lastSelectedOption = e1.Which;
                            });

                            alert.SetPositiveButton(Resource.String.continue_text, (sender1, e1) =>
                            {
                                if (index > -1)
                                {
                                    Type nextActType = ActivityProvider.CreateActivity("AddItemActivity").GetType();
                                    using (var nextAct = new Intent(this, nextActType))
                                    {
                                        nextAct.PutExtra("productId", selectedProduct.ProductId);
                                        nextAct.PutExtra(orderIdIntent, order.OrderId);
                                        nextAct.PutExtra(asCreditItemIntent, asCreditItem ? "1" : "0");
                                        nextAct.PutExtra("creditTypeId", index + 1);

                                        StartActivity(nextAct);
                                    }
                                }
                            });

                            alert.SetNegativeButton(Resource.String.cancel, (b, c) => { return; });

                            var dlog = alert.Create();
                            alert.SetCancelable(false);
                            dlog.Show();
                        }
                    }
                }
            }
        }

        // Reads the order id and the mode flags from the intent extras, loads the order, then
        // builds and binds the category list. Return, hidden and adjustment values are read only
        // when their Config switch is on; otherwise they keep their defaults of false or 0.
        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            // Runs before any row is drawn, because the adapters read Category.Expanded to decide
            // which nested lists start open.
            Category.ClearExpandedStatus();

            // The order id resets to 0 so that, when the extra is missing, the lookup below finds
            // no order and the screen goes back.
            orderId = 0;
            if (Intent.Extras != null && Intent.Extras.Get(orderIdIntent)!=null)
                orderId = Int32.Parse(Intent.Extras.Get(orderIdIntent).ToString());

            if (Intent.Extras != null && Intent.Extras.Get(asCreditItemIntent)!=null)
                asCreditItem = Int32.Parse(Intent.Extras.Get(asCreditItemIntent).ToString()) > 0;

            if (Intent.Extras != null && Intent.Extras.Get(consignmentCountingIntent) != null)
                consignmentCounting = Int32.Parse(Intent.Extras.Get(consignmentCountingIntent).ToString()) > 0;

            if (Config.UseReturnInvoice)
            {
                if (Intent.Extras != null && Intent.Extras.Get(asReturnItemIntent) != null)
                    asReturnItem = Int32.Parse(Intent.Extras.Get(asReturnItemIntent).ToString()) > 0;
            }

            if (Config.HiddenItemCustomization)
            {
                if (Intent.Extras != null && Intent.Extras.Get(hiddenItemIntent) != null)
                    hiddenItem = Int32.Parse(Intent.Extras.Get(hiddenItemIntent).ToString());
            }


            if (Config.HiddenItemCustomization)
            {
                if (Intent.Extras != null && Intent.Extras.Get(adjustmentItemIntent) != null)
                    adjustmentItem = Int32.Parse(Intent.Extras.Get(adjustmentItemIntent).ToString());
            }

            SetContentView(Resource.Layout.categoriesList);

            // Our UI controls
            listView = FindViewById<ListView>(Resource.Id.category_list);
            searchView = FindViewById<SearchView>(Resource.Id.SearchbBarCategories);
            inCategories = FindViewById<RadioButton>(Resource.Id.radioButtonCategory);
            inProducts = FindViewById<RadioButton>(Resource.Id.radioButtonProduct);

            // Text changes drive the live category filter. Submit runs the product search when
            // product mode is selected.
            searchView.QueryTextChange += SearchBar_QueryTextChange;
            searchView.QueryTextSubmit += SearchView_QueryTextSubmit;

            // The order is looked up in the in-memory Order.Orders list by id. When it is not
            // found, the event is logged and the app goes back to the main activity before any
            // list is built.
            order = Order.Orders.FirstOrDefault(x => x.OrderId == orderId);

            if (order == null)
            {
                String msg = "Not found intent for CategoriesActivity";

                Logger.CreateLog(msg);
                GoBackToMainActivity();
                return;
            }

            // Builds categoryList, which the adapter below then binds.
            FillCategoryList();

            adapter = new ListAdapter(this, categoryList);
            listView.Adapter = adapter;
            listView.ItemClick += ListViewClickHandler;

            // Every extra has been copied into fields by this point, so the intent is no longer
            // read.
            Intent.Dispose();
        }


        // Adding Search ability

        void SearchBar_QueryTextChange(object sender, SearchView.QueryTextChangeEventArgs e)
        {
            if (inProducts.Checked)
                return;

            try
            {
                templateCriteria = e.NewText;
                RefreshListView();
            }
            catch
            {
            }

        }

        // Filter text shared by the search handlers and RefreshListView. QueryTextChange stores it
        // as typed and submit stores it in lower case. RefreshListView lower-cases both sides, so
        // the stored case does not matter there.
        string templateCriteria = string.Empty;

        // Submit always stores the lower-cased query, but the product search runs only in product
        // mode. In category mode the list is not refreshed here and keeps the filter from the last
        // text change. In product mode, 0 matches show a message, 1 match opens that product
        // directly, and several open the product list.
        void SearchView_QueryTextSubmit(object sender, SearchView.QueryTextSubmitEventArgs e)
        {
            templateCriteria = e.Query.ToLower();

            if (inProducts.Checked)
            {
                // The search covers every product, or only the client's category products when the
                // client has a CategoryId.
                IEnumerable<Product> listOfProducts = Product.Products;
                if(order.Client.CategoryId != 0)
                {
                    listOfProducts = ClientCategoryProducts.Find(order.Client.CategoryId).Products;
                }

                // Matches a lower-cased name containing the text, or a UPC containing it, and
                // leaves out products whose CategoryId is 0. The query is lazy, so each Count()
                // and ElementAt below runs it again.
                var list = listOfProducts.Where(x =>
                                 ((x.Name.ToLowerInvariant().IndexOf(templateCriteria) != -1 || x.Upc.Contains(templateCriteria)) && x.CategoryId != 0));

                // Example: the text "mil" matching "Milk" and "Whole Milk" gives 2 results and
                // opens ProductListActivity with productSearch "mil". One match goes to
                // AddItemActivity.
                if (list.Count() == 0)
                {
                    this.DisplayDialog(GetString(Resource.String.app_name), GetString(Resource.String.no_product_found));
                }
                else if (list.Count() == 1)
                {
                    // When the catalog shows products per unit of measure, a single match still
                    // opens the product list, so the unit can be chosen there.
                    if (Config.UseCatalog && Config.ShowProductsPerUoM)
                    {
                        Type nextActType = ActivityProvider.CreateActivity("ProductListActivity").GetType();
                        var nextAct = new Intent(this, nextActType);
                        nextAct.PutExtra(orderIdIntent, order.OrderId);
                        nextAct.PutExtra("productSearch", templateCriteria);
                        nextAct.PutExtra("comingFromSearch", "yes");

                        StartActivity(nextAct);

                        return;
                    }

                    Type type = ActivityProvider.CreateActivity("AddItemActivity").GetType();
                    using (var nextAct = new Intent(this, type))
                    {
                        nextAct.PutExtra("productId", list.ElementAt(0).ProductId);
                        nextAct.PutExtra(orderIdIntent, order.OrderId);

                        StartActivity(nextAct);
                    }
                }
                else
                {
                    Type type = ActivityProvider.CreateActivity("ProductListActivity").GetType();
                    var nextAct = new Intent(this, type);
                    nextAct.PutExtra(orderIdIntent, order.OrderId);
                    nextAct.PutExtra("productSearch", templateCriteria);
                    nextAct.PutExtra("comingFromSearch", "yes");

                    StartActivity(nextAct);
                }
            }
        }

        // Builds the category tree in four steps. It picks the base categories for the mode, keeps
        // only those in the client's product category, groups subcategories under top-level
        // parents, and sorts the parents by name. Only one level of nesting is built.
        private void FillCategoryList()
        {
            if (asCreditItem)
            {
                // Credit lines on an order limited to kits show only the categories that contain
                // kit products. Each category appears once, and ids that Category.Find does not
                // know are left out.
                if (Config.OnlyKitInCredit && order.OrderType == OrderType.Order)
                {
                    _categories = new List<Category>();

                    var list = Product.GetProductsKit(order, orderDetailIsToEdit: 0);
                    foreach (var prod in list)
                    {
                        if (_categories.Any(x => x.CategoryId == prod.CategoryId))
                            continue;

						var cat = Category.Find(prod.CategoryId);
						if (cat != null)
						{
                            _categories.Add(cat);
                        }
                    }
                }
                else
                    _categories = Category.Categories;
            }
            else
            {
                // Outside presale, par level and credit mode, when stock is tracked and cannot go
                // below zero, only categories with inventory are listed for order and consignment
                // orders.
                if (!order.AsPresale && Config.TrackInventory && !Config.CanGoBelow0 && (order.OrderType == OrderType.Order || order.OrderType == OrderType.Consignment) && !order.IsParLevel)
                    _categories = Category.CategoriesWithInventory();
                else
                    _categories = Category.Categories;
            }

            if (order.OrderType == OrderType.Order || order.OrderType == OrderType.Consignment)
            {
                // Clients tied to a product category see only categories that hold at least one of
                // that category's products. Under the stock rules, only products that are
                // non-inventory or have stock above zero count.
                if (order.Client.CategoryId > 0)
                {
                    List<int> list;
                    if (((order.OrderType == OrderType.Order && !order.IsParLevel) || order.OrderType == OrderType.Consignment) && Config.TrackInventory && !Config.CanGoBelow0 && (Config.CheckInventoryInPreSale || !order.AsPresale))
                    {
                        list = ClientCategoryProducts.Find(order.Client.CategoryId).Products.Where(x => x.ProductType == ProductType.NonInventory || x.CurrentInventory > 0).Select(x => x.CategoryId).Distinct().ToList();
                    }
                    else
                        list = ClientCategoryProducts.Find(order.Client.CategoryId).Products.Select(x => x.CategoryId).Distinct().ToList();
                    var templateCategories = new List<Category>();
                    foreach (var cat in _categories)
                    {
                        if (list.Contains(cat.CategoryId))
                            templateCategories.Add(cat);
                    }

                    _categories = templateCategories;
                }
            }

            categoryList = new List<CategoryItem>();

            // Top-level rows are categories with ParentCategoryId 0.
            foreach (var item in _categories.Where(x => x.ParentCategoryId == 0))
            {
                categoryList.Add(new CategoryItem { Category = item });
            }

            // A subcategory is attached only when its parent survived the filtering as a top-level
            // row. Categories whose parent is itself a subcategory find no match here and are not
            // shown.
            foreach (var item in _categories.Where(x => x.ParentCategoryId > 0))
            {
                var parentCat = categoryList.FirstOrDefault(x => x.Category.CategoryId == item.ParentCategoryId);
                if (parentCat != null)
                {
                    parentCat.Subcategories.Add(item);

                    // These products are replaced by ListAdapter.GetView when the row is drawn.
                    var prods = Product.Products.Where(x => x.CategoryId == parentCat.Category.CategoryId);
                    parentCat.Products.AddRange(prods);
                }
            }

            // Sorting happens after the tree is built, so each subcategory list keeps the order it
            // had in _categories.
            categoryList = categoryList.OrderBy(x => x.Category.Name).ToList();
        }

        // Unhooks the click handler and disposes the list view and adapter before requesting a
        // garbage collection. Null checks allow for the early return in OnCreate, where no adapter
        // was created.
        protected override void OnDestroy()
        {
            base.OnDestroy();

            if (listView != null)
            {
                listView.ItemClick -= ListViewClickHandler;
                listView.Dispose();
            }
            listView = null;

            if (adapter != null)
                adapter.Dispose();

            adapter = null;

            GC.Collect();
        }
        // Rebuilds the list from current data and re-applies templateCriteria to top-level
        // category names only, ignoring case. Subcategory names are not matched. A new adapter is
        // bound each time, so the open or closed state comes from Category.Expanded.
        public void RefreshListView()
        {
            categoryList.Clear();

            FillCategoryList();

            if (!string.IsNullOrEmpty(templateCriteria))
            {
                categoryList = categoryList.Where(x => x.Category.Name.ToLowerInvariant().Contains(templateCriteria.ToLowerInvariant())).ToList();
            }

            adapter = new ListAdapter(this, categoryList);
            listView.Adapter = adapter;
        }

        
        // Handles a tap on a top-level row by opening the product list for that category, with all
        // mode flags forwarded. The row maps through categoryList, unless a dialog search is
        // active, in which case it maps through _categories filtered by the upper-case search
        // text.
        void ListViewClickHandler(object sender, AdapterView.ItemClickEventArgs e)
        {
            RecordGAEvent("Category selected row");

            Category category;

            if (string.IsNullOrEmpty(_searchCriteria))
                category = categoryList[e.Position].Category;
            else
                category = _categories.Where(x => x.Name.ToUpper().Contains(_searchCriteria)).ToList()[e.Position];

            Intent intent;

            // Par level, consignment and full-template flows use ProductListActivity directly.
            // Load orders use the catalog, and every other order uses whatever list screen
            // ActivityProvider resolves.
            if (order.IsParLevel || (order.OrderType == OrderType.Consignment) || Config.UseFullTemplate)
            {
                intent = new Intent(this, typeof(ProductListActivity));
            }
            else if (order.OrderType == OrderType.Load)
            {
                intent = new Intent(this, typeof(ProductCatalogActivity));
            }
            else
            {
                Type type = ActivityProvider.CreateActivity("ProductListActivity").GetType();
                intent = new Intent(this, type);
            }

            intent.PutExtra("CategoryId", category.CategoryId);
            intent.PutExtra(orderIdIntent, orderId);
            intent.PutExtra(asCreditItemIntent, asCreditItem ? "1" : "0");
            intent.PutExtra(consignmentCountingIntent, consignmentCounting ? "1" : "0");
            intent.PutExtra(asReturnItemIntent, asReturnItem ? "1" : "0");

            if (Config.HiddenItemCustomization)
            {
                intent.PutExtra(hiddenItemIntent, hiddenItem);
                intent.PutExtra(adjustmentItemIntent, adjustmentItem);
            }

            StartActivity(intent);

        }

        // Resolves a product from a scanner intent aimed at this screen's action, then routes it
        // like any other scan.
        private void handleDecodeData(Intent i)
        {
            var product = this.FindScannedProduct(ourIntentAction, i, order);
            HandleScannedProduct(product);
        }

        // Because of SingleTop, a scanner intent sent while this screen is on top arrives here
        // instead of starting a new instance.
        protected override void OnNewIntent(Intent intent)
        {
            handleDecodeData(intent);

            intent.Dispose();
        }

        // Handles scanner input, where sender carries the scanned text. The work runs on the UI
        // thread, and the scanner is marked busy until ReleaseScanner runs on both the success and
        // the exception path. One match is routed through HandleScannedProduct and several open a
        // product list searched by the scanned text. No match does nothing apart from releasing
        // the scanner.
        public override void OnDecodeData(object sender, EventArgs e)
        {
            RunOnUiThread(() =>
              {
                    var entry = (string)sender;
                    SetScannerWorking();

                    try
                    {
                        var list = this.FindScannedProducts(entry, order);
                        if (list != null && list.Count > 0)
                        {
                            if (list.Count == 1 && list[0] != null)
                            {
                                HandleScannedProduct(list[0]);
                            }
                            else if (list.Count > 1)
                            {
                                var nextActType = ActivityProvider.CreateActivity("ProductListActivity").GetType();
                                var nextAct = new Intent(this, nextActType);

                                // The provider's list screen is the default. Load orders switch to
                                // the catalog, and par-level or full-consignment orders switch to
                                // the plain product list.
                                if (order.OrderType == OrderType.Load)
                                    nextAct = new Intent(this, typeof(ProductCatalogActivity));
                                else if (order.IsParLevel || (order.OrderType == OrderType.Consignment && Config.UseFullConsignment))
                                    nextAct = new Intent(this, typeof(ProductListActivity));

                                nextAct.PutExtra(orderIdIntent, order.OrderId);
                                nextAct.PutExtra("productSearch", entry);
                                nextAct.PutExtra("comingFromSearch", "yes");
                                nextAct.PutExtra("isUPC", 1);
                                // This path sends the credit flag as the integer 1 or 0 rather
                                // than the "1"/"0" string used elsewhere.
                                nextAct.PutExtra(asCreditItemIntent, asCreditItem ? 1 : 0);

                                if (Config.HiddenItemCustomization)
                                {
                                    nextAct.PutExtra(hiddenItemIntent, hiddenItem);
                                    nextAct.PutExtra(adjustmentItemIntent, adjustmentItem);
                                }

                                StartActivity(nextAct);
                            }
                            
                        }

                        ReleaseScanner();
                    }
                    catch (System.Exception ex)
                    {
                        Logger.CreateLog(ex);
                        TrackError(ex);
                        ReleaseScanner();
                    }
              });
        }

        // Routes one scanned product; a null product does nothing. The checks run in order: load
        // orders go to the catalog, par-level orders add and return, full consignment, the grouped
        // template, then the catalog. After those, credit mode asks for a type and anything else
        // opens AddItemActivity. No client-category or stock check is made on this path.
        void HandleScannedProduct(Product product)
        {
            // We get the product from UPC if it exists pass it.
            if (product != null)
            {
                Type type = ActivityProvider.CreateActivity("AddItemActivity").GetType();

                // Load orders open the catalog searched by the product's UPC, with
                // "fromScannerIdIntent" naming the scanned product.
                if (order.OrderType == OrderType.Load)
                {
                    var intent = new Intent(this, typeof(ProductCatalogActivity));
                    intent.PutExtra(orderIdIntent, order.OrderId);
                    intent.PutExtra("fromScannerIdIntent", product.ProductId);
                    intent.PutExtra("productSearch", product.Upc);
                    intent.PutExtra("comingFromSearch", "yes");
                    intent.PutExtra("isUPC", 1);

                    StartActivity(intent);

                    return;
                }

                if (order.IsParLevel)
                {
                    // The same par-level handling as GoToParLevel: add a par level unless in
                    // hidden or adjustment mode, then clear back to the par-level screen.
                    if (hiddenItem != 1 && adjustmentItem != 1)
                        ClientDailyParLevel.CreateNewParLevel(order.Client, product, 0, order.DepartmentUniqueId);

                    var dlyParType = typeof(ClientDailyParLevelActivity);

                    if (Config.SalesByDepartment)
                        dlyParType = typeof(TemplateByDepartmentActivity);

                    var intent = new Intent(this, dlyParType);
                    ActivityState.RemoveStatesUntilGetType(dlyParType.FullName);
                    intent.AddFlags(ActivityFlags.ClearTop);
                    intent.PutExtra(orderIdIntent, order.OrderId);
                    intent.PutExtra("lastProduct", product.ProductId);
                    if (Config.HiddenItemCustomization)
                    {
                        intent.PutExtra(hiddenItemIntent, hiddenItem);
                        intent.PutExtra(adjustmentItemIntent, adjustmentItem);
                    }

                    StartActivity(intent);

                    return;
                }

                //Full consignment needs to allow full item line screen, not "AddOrderItem"
                if (order.OrderType == OrderType.Consignment && Config.UseFullConsignment)
                {
                    Type nextActT = typeof(FullConsignmentActivity);

                    UtilAdd.AddNewLineInConsignment(this, product, order, nextActT);
                    
                    return;
                }

                if (Config.ItemGroupedTemplate)
                {
                    if (order.OrderType == OrderType.Order || order.OrderType == OrderType.Bill || order.OrderType == OrderType.Credit || order.OrderType == OrderType.Return)
                    {
                        if (product.SoldByWeight || product.UseLotAsReference || product.UseLot)
                        {
                            if (asCreditItem)
                            {
                                SelectCreditTypeForGroupedTemplate(product);
                            }
                            else
                            {
                                GoToGroupedItemTemplate(product);
                            }
                            return;
                        }
                    }
                }

                // With a catalog in use, the catalog opens on the product's UPC, and the credit
                // flag is added only in credit mode.
                if (Config.UseCatalog)
                {
                    type = typeof(ProductCatalogActivity);
                    var intent = new Intent(this, type);
                    intent.PutExtra(orderIdIntent, order.OrderId);
                    intent.PutExtra("productSearch", product.Upc);
                    intent.PutExtra("fromScannerIdIntent", product.ProductId);
                    intent.PutExtra("comingFromSearch", "yes");
                    intent.PutExtra("isUPC", 1);
                    if (asCreditItem)
                    {
                        intent.PutExtra(asCreditItemIntent, "1");
                    }
                    StartActivity(intent);

                    return;
                }

                if (asCreditItem)
                {
                    // present a dialog asking for a type: Damaged or useful
                    var alert = new AlertDialog.Builder(this);
                    alert.SetTitle(GetString(Resource.String.credit_type));

                    var cosasName = new string[] { GetString(Resource.String.damaged), GetString(Resource.String.useful) };
                    var index = 0;
                    alert.SetSingleChoiceItems(cosasName, index, (sender1, e1) =>
                    {
                        index = e1.Which;
                    });

                    alert.SetPositiveButton(Resource.String.continue_text, (sender1, e1) =>
                    {
                        if (index > -1)
                        {
                            // type is still the AddItemActivity type resolved at the top, because
                            // the catalog branch, which changes it, has already returned.
                            using (var intent = new Intent(this, type))
                            {
                                intent.PutExtra(orderIdIntent, orderId);
                                intent.PutExtra("productId", product.ProductId);
                                intent.PutExtra("fromScannerIdIntent", product.ProductId);
                                intent.PutExtra(asCreditItemIntent, "1");
                                intent.PutExtra("creditTypeId", index + 1);

                                StartActivity(intent);
                            }
                        }
                    });

                    alert.SetNegativeButton(Resource.String.cancel, (b, c) => { return; });

                    var dlog = alert.Create();
                    alert.SetCancelable(false);
                    dlog.Show();
                }
                else
                {
                    using (var intent = new Intent(this, type))
                    {
                        intent.PutExtra(orderIdIntent, orderId);
                        intent.PutExtra("productId", product.ProductId);

                        StartActivity(intent);
                    }
                }
            }
        }

        // Picks damaged or useful for a grouped-template credit line. A configured
        // DefaultCreditDetType skips the dialog, and only "dump", ignoring case, counts as
        // damaged.
        void SelectCreditTypeForGroupedTemplate(Product selectedProduct)
        {
            if (!string.IsNullOrEmpty(Config.DefaultCreditDetType))
            {
                GoToGroupedItemTemplate(selectedProduct, Config.DefaultCreditDetType.ToLower() == "dump");
                return;
            }

            // present a dialog asking for a type: Damaged or useful
            var alert = new AlertDialog.Builder(this);
            alert.SetTitle(GetString(Resource.String.credit_type));

            var cosasName = new string[] { GetString(Resource.String.damaged), GetString(Resource.String.useful) };
            var index = 0;
            alert.SetSingleChoiceItems(cosasName, index, (sender1, e1) =>
            {
                index = e1.Which;
            });

            alert.SetPositiveButton(Resource.String.continue_text, (sender1, e1) =>
            {
                if (index > -1)
                {
                    // Only the first option, damaged, passes true.
                    GoToGroupedItemTemplate(selectedProduct, index == 0);
                }
            });

            alert.SetNegativeButton(Resource.String.cancel, (b, c) => { return; });

            var dlog = alert.Create();
            alert.SetCancelable(false);
            dlog.Show();
        }

        // Opens the grouped-template line screen for the product and clears back to the order or
        // credit template first. The item type code is 0 outside credit mode, 1 for a damaged
        // credit and 2 for a useful one. For example, a credit with damaged false sends 2, while
        // damaged is ignored when not in credit mode.
        void GoToGroupedItemTemplate(Product product, bool damaged = false)
        {
            // Which saved states are dropped depends on credit mode. ClearTop then brings forward
            // the matching template screen under the details screen.
            if (!asCreditItem)
                ActivityState.RemoveStatesUntilGetType(typeof(NewOrderTemplateActivity).FullName);
            else
                ActivityState.RemoveStatesUntilGetType(typeof(NewCreditTemplateActivity).FullName);

            var intent = new Intent(this, typeof(NewOrdertemplateDetailsActivity));
            intent.AddFlags(ActivityFlags.ClearTop);
            intent.PutExtra(orderIdIntent, order.OrderId);
            intent.PutExtra(productIdIntent, product.ProductId);
            intent.PutExtra(itemTypeIntent, asCreditItem ? (damaged ? 1 : 2) : 0);
            intent.PutExtra("fromCreditTemplateIntent", asCreditItem ? "1" : "0");

            StartActivity(intent);
        }

        // Shows a one-line prompt and filters the top-level rows by upper-case name. Only a new
        // adapter is built; categoryList itself is left as it is. The text is kept in
        // _searchCriteria so ListViewClickHandler maps taps through the filtered _categories.
        // Empty input shows every row again.
        void SearchButton_Click(object sender, EventArgs e)
        {
            RecordGAEvent("Categories SearchClicked button");

            LayoutInflater li = LayoutInflater.From(this);
            var view = li.Inflate(Resource.Layout.prompts, null);
            AlertDialog.Builder builder = new AlertDialog.Builder(this);
            builder.SetView(view);
            TextView titleView = view.FindViewById<TextView>(Resource.Id.mes_dialog_title);
            titleView.Text = GetString(Resource.String.search_category);

            EditText userInput = view.FindViewById<EditText>(Resource.Id.Prompt);


            userInput.Text = "";
            userInput.SetLines(1);
            userInput.SetMinLines(1);
            userInput.SetMaxLines(1);

            builder.SetCancelable(false)
                .SetPositiveButton(Resource.String.continue_text, (sender1, e1) =>
                {
                    _searchCriteria = userInput.Text.ToUpperInvariant();

                    var templateCategories = categoryList;

                    if (!string.IsNullOrEmpty(_searchCriteria))
                    {
                        templateCategories = categoryList.Where(x => x.Category.Name.ToUpper().Contains(_searchCriteria)).ToList();
                    }

                    adapter = new ListAdapter(this, templateCategories);
                    listView.Adapter = adapter;
                })
                .SetNegativeButton(Resource.String.cancel, (sender1, e1) =>
                {
                });

            AlertDialog alert = builder.Create();
            alert.Show();

            // Forces the soft keyboard open so the prompt can be typed into straight away.
            alert.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);
        }

        // Opens the product list for one category, with all mode flags forwarded. The destination
        // rules differ from ListViewClickHandler's: consignment counting, par level and full
        // consignment use ProductListActivity directly, and Load orders use the catalog.
        void CategorySelected(Category category)
        {
           
            Intent intent;

            if (consignmentCounting || order.IsParLevel || (order.OrderType == OrderType.Consignment && Config.UseFullConsignment))
            {
                intent = new Intent(this, typeof(ProductListActivity));
            }
            else if (order.OrderType == OrderType.Load)
            {
                intent = new Intent(this, typeof(ProductCatalogActivity));
            }
            else
            {
                Type type = ActivityProvider.CreateActivity("ProductListActivity").GetType();
                intent = new Intent(this, type);
            }

            intent.PutExtra("CategoryId", category.CategoryId);
            intent.PutExtra(orderIdIntent, orderId);
            intent.PutExtra(asCreditItemIntent, asCreditItem ? "1" : "0");
            intent.PutExtra(consignmentCountingIntent, consignmentCounting ? "1" : "0");
            intent.PutExtra(asReturnItemIntent, asReturnItem ? "1" : "0");
            if (Config.HiddenItemCustomization)
            {
                intent.PutExtra(hiddenItemIntent, hiddenItem);
                intent.PutExtra(adjustmentItemIntent, adjustmentItem);
            }

            StartActivity(intent);
        }

        // ADAPTERS

        class ListAdapter : Android.Widget.BaseAdapter
        {
            /// <summary>
            /// Back-reference to the activity, used for its LayoutInflater and passed on to the
            /// nested adapters.
            /// </summary>
            protected CategoriesActivityNewSimple activity;

            public List<CategoryItem> Source { get; set; }

            public ListAdapter(CategoriesActivityNewSimple context, List<CategoryItem> source)
            {
                activity = context;
                Source = source;
            }

            public override int Count
            {
                get { return Source.Count; }
            }

            public override Java.Lang.Object GetItem(int position)
            {
                return Source[position];
            }

            public override long GetItemId(int position)
            {
                return position;
            }

            /// <summary>
            /// Draws one top-level row. A recycled convertView is reused, and the row's products
            /// are recomputed from Product.Products on each call. The arrow shows when there is
            /// anything to expand. The nested list shows when the row has children and Open is set,
            /// or when Category.Expanded is set.
            /// </summary>
            public override View GetView(int position, View convertView, ViewGroup parent)
            {
                var isNew = convertView == null;
                var line = Source[position];

                var resourceId = Resource.Layout.accountExpListRow;

                var row = convertView ?? activity.LayoutInflater.Inflate(resourceId, parent, false);

                var layout = row.FindViewById<LinearLayout>(Resource.Id.clientListRow);
                var name = row.FindViewById<TextView>(Resource.Id.categoryListRow);
                name.Text = line.Category.Name;

                var prods = Product.Products.Where(x => x.CategoryId == line.Category.CategoryId).ToList();
                line.Products = prods;

                var upArrow = row.FindViewById<ImageView>(Resource.Id.imageViewArrow);
                upArrow.Visibility = line.Subcategories.Count > 0 | line.Products.Count > 0 ? ViewStates.Visible : ViewStates.Gone;

                var list = row.FindViewById<NonScrollListView>(Resource.Id.list);
                // & and | bind tighter than &&, so this reads as (subcategories or products) and
                // Open.
                list.Visibility = line.Subcategories.Count > 0 | line.Products.Count > 0 && line.Open ? ViewStates.Visible : ViewStates.Gone;

                if (line.Category.Expanded)
                {
                    list.Visibility = ViewStates.Visible;
                }

                // Subcategories come first, then the category's own products, in one mixed list
                // for SublistAdapter.
                var src = new List<object>();
                src.AddRange(line.Subcategories);
                src.AddRange(line.Products);

                // The tag type records which adapter was used. T carries the CategoryItem for rows
                // with subcategories, and T1 carries the bare Category for rows with products
                // only.
                if (line.Subcategories.Count > 0)
                {
                    list.Adapter = new SublistAdapter(activity, src);
                    layout.Tag = new T { Item = line, Image = upArrow, List = list, Products = line.Products };
                }
                else
                {
                    list.Adapter = new ProductListAdapter(activity, line.Products.ToList());
                    layout.Tag = new T1 { Item = line.Category, Image = upArrow, List = list, Products = line.Products };
                }


                if (list.Visibility == ViewStates.Gone)
                    upArrow.SetImageResource(Resource.Drawable.arrow_down);
                else
                    upArrow.SetImageResource(Resource.Drawable.arrow_up);

                // The handler is attached only when a row is first inflated. Recycled rows keep
                // it, and it reads layout.Tag at click time, so it acts on whatever row the view
                // now shows.
                if (convertView == null)
                    layout.Click += Layout_Click;

                return row;
            }

            /// <summary>
            /// Toggles a row's nested list. Expanding measures the list with unspecified specs to
            /// find its full height and animates from 0 to that height. Collapsing animates back to
            /// 0 and sets Gone when the animation ends. Expanded is written to the Category, so a
            /// rebuilt list reopens the same rows.
            /// </summary>
            void Layout_Click(object sender, EventArgs e)
            {
                var layout = sender as LinearLayout;

                if (layout.Tag is T)
                {
                    var tag = layout.Tag as T;

                    if (tag.List.Visibility.Equals(ViewStates.Gone))
                    {
                        tag.Item.Category.Expanded = true;
                        tag.List.Visibility = ViewStates.Visible;
                        tag.Image.SetImageResource(Resource.Drawable.arrow_up);

                        var widthSpec = View.MeasureSpec.MakeMeasureSpec(0, MeasureSpecMode.Unspecified);
                        var heightSpec = View.MeasureSpec.MakeMeasureSpec(0, MeasureSpecMode.Unspecified);
                        tag.List.Measure(widthSpec, heightSpec);

                        var animation = SlideAnimator(0, tag.List.MeasuredHeight, tag.List);
                        animation.Start();
                    }
                    else
                    {
                        tag.Item.Category.Expanded = false;
                        // Collapsing starts from the height measured on the last expand.
                        var finalHeight = tag.List.MeasuredHeight;
                        tag.Image.SetImageResource(Resource.Drawable.arrow_down);
                        var animator = SlideAnimator(finalHeight, 0, tag.List);
                        animator.Start();

                        animator.AnimationEnd += delegate
                        {
                            tag.List.Visibility = ViewStates.Gone;
                        };
                    }
                }
                else // upper level subcategories and products here
                {
                    var tag = layout.Tag as T1;

                    if (tag.List.Visibility.Equals(ViewStates.Gone))
                    {
                        tag.Item.Expanded = true;
                        tag.List.Visibility = ViewStates.Visible;
                        tag.Image.SetImageResource(Resource.Drawable.arrow_up);

                        var widthSpec = View.MeasureSpec.MakeMeasureSpec(0, MeasureSpecMode.Unspecified);
                        var heightSpec = View.MeasureSpec.MakeMeasureSpec(0, MeasureSpecMode.Unspecified);
                        tag.List.Measure(widthSpec, heightSpec);

                        var animation = SlideAnimator(0, tag.List.MeasuredHeight, tag.List);

                        animation.Start();
                    }
                    else
                    {
                        tag.Item.Expanded = false;
                        var finalHeight = tag.List.MeasuredHeight;
                        tag.Image.SetImageResource(Resource.Drawable.arrow_down);
                        var animator = SlideAnimator(finalHeight, 0, tag.List);

                        animator.Start();

                        animator.AnimationEnd += delegate
                        {
                            tag.List.Visibility = ViewStates.Gone;
                        };
                    }
                }
            }

            /// <summary>
            /// Each animation frame writes the current value into the list's layout height and
            /// reassigns the params so the view lays out again. After an expand, the height stays
            /// at the final pixel value.
            /// </summary>
            ValueAnimator SlideAnimator(int start, int end, NonScrollListView list)
            {
                var animator = ValueAnimator.OfInt(start, end);

                animator.Update += (sender, e) =>
                {
                    var value = (int)animator.AnimatedValue;
                    var layoutParams = list.LayoutParameters;
                    layoutParams.Height = value;
                    list.LayoutParameters = layoutParams;
                };

                return animator;
            }

            /// <summary>
            /// Row tag for rows with subcategories; it holds the CategoryItem so Layout_Click can
            /// reach its Category.
            /// </summary>
            class T : Java.Lang.Object
            {
                public List<Product> Products { get; set; }

                public CategoryItem Item { get; set; }

                public ImageView Image { get; set; }

                public NonScrollListView List { get; set; }
            }
            
            /// <summary>
            /// Row tag for rows without subcategories; it holds the Category directly.
            /// </summary>
            class T1 : Java.Lang.Object
            { 
                public List<Product> Products { get; set; }

                public Category Item { get; set; }

                public ImageView Image { get; set; }

                public NonScrollListView List { get; set; }
            }
        }

        // Draws the nested list under a top-level row: subcategories first, then products.
        // Subcategory rows expand into their own products, and product rows go to
        // GoToNextActivity.
        class SublistAdapter : Android.Widget.BaseAdapter
        {
            protected CategoriesActivityNewSimple activity;

            public List<object> Source { get; set; }

            public SublistAdapter(CategoriesActivityNewSimple context, List<object> source)
            {
                activity = context;
                Source = source;
            }

            public override int Count
            {
                get { return Source.Count; }
            }

            public override Java.Lang.Object GetItem(int position)
            {
                // Items are wrapped with ToJavaObject because Android adapters must hand back Java
                // objects.
                return Source[position].ToJavaObject<object>();
            }

            /// <summary>
            /// Two view types let Android recycle category rows and product rows separately, so
            /// convertView always has the layout the branch below expects.
            /// </summary>
            public override int ViewTypeCount
            {
                get { return 2; }
            }

            public override int GetItemViewType(int position)
            {
                // Type 0 is a subcategory row and type 1 is a product row, matching the two
                // branches in GetView.
                return Source[position] is Category ? 0 : 1;
            }

            public override long GetItemId(int position)
            {
                return position;
            }

            /// <summary>
            /// Draws a subcategory row or a product row. Any exception while drawing returns null
            /// instead of a view.
            /// </summary>
            public override View GetView(int position, View convertView, ViewGroup parent)
            {
                try
                {
                    if (Source[position] is Category)
                    {
                        var isNew = convertView == null;
                        var line = Source[position] as Category;

                        var resourceId = Resource.Layout.accountExpListRow1;

                        var row = convertView ?? activity.LayoutInflater.Inflate(resourceId, parent, false);

                        // FINDING VIEW ELEMENTS
                        var layout = row.FindViewById<LinearLayout>(Resource.Id.clientListRow);

                        var name = row.FindViewById<TextView>(Resource.Id.categoryListRow);

                        name.Text = line.Name;

                        var list = row.FindViewById<NonScrollListView>(Resource.Id.list);
                        // The subcategory's products come from every product with its CategoryId.
                        // The query is lazy and runs again for each Count() and ToList below.
                        var prods = Product.Products.Where(x => x.CategoryId == line.CategoryId);
                        // A subcategory's product list starts open only when it has products and
                        // was left expanded.
                        list.Visibility = prods.Count() > 0 && line.Expanded ? ViewStates.Visible : ViewStates.Gone;

                        var upArrow = row.FindViewById<ImageView>(Resource.Id.imageViewArrow);
                        upArrow.Visibility = prods.Count() > 0 ? ViewStates.Visible : ViewStates.Gone;

                        list.Adapter = new ProductListAdapter(activity, prods.ToList());

                        // This Products list lets Layout_Click tell an empty subcategory, which
                        // opens its product list, from one that can expand.
                        layout.Tag = new T1 { Item = line, Image = upArrow, List = list, Products = prods.ToList() };

                        if (list.Visibility == ViewStates.Gone)
                            upArrow.SetImageResource(Resource.Drawable.arrow_down);
                        else
                            upArrow.SetImageResource(Resource.Drawable.arrow_up);

                        if (convertView == null)
                            layout.Click += Layout_Click;

                        return row;
                    }
                    else
                    {
                        var product = Source[position] as Product;

                        var isNew = convertView == null;

                        var row = convertView ?? activity.LayoutInflater.Inflate(Resource.Layout.sampleRow, parent, false);

                        var t = row.FindViewById<TextView>(Resource.Id.namesp);
                        var q = row.FindViewById<TextView>(Resource.Id.cantsp);
                        var incoming = row.FindViewById<TextView>(Resource.Id.cantspIncoming);

                        // The label is the customer's part number, then a space, then the product
                        // name.
                        string stringtoShow = product.Name;
                        string partNumber = product.GetPartNumberForCustomer(activity.order.Client);
                        stringtoShow = partNumber + " " + stringtoShow;

                        if (Config.AddInventoryOnPo)
                        {
                            incoming.Visibility = ViewStates.Visible;
                            incoming.Text = "Incoming: " + product.OnPO.ToString();
                        }
                        else
                            incoming.Visibility = ViewStates.Gone;

                        // Presale orders show warehouse inventory and other orders show
                        // CurrentInventory, labelled "OH".
                        float inventory = activity.order.AsPresale ? product.CurrentWarehouseInventory : product.CurrentInventory;

                        t.Text = stringtoShow;
                        q.Text = "OH: " + inventory.ToString();

                        if (Config.HideProdOnHand)
                            q.Visibility = ViewStates.Gone;

                        // The product travels in the row tag so Product_View_Click can convert it
                        // back with ToNetObject.
                        row.Tag = product.ToJavaObject<Product>();

                        if (isNew)
                            row.Click += Product_View_Click;

                        // The amount is rounded to Config.Round places before the test, so 0.004
                        // with Round 2 becomes 0.00 and shows in red. Any amount above zero after
                        // rounding is green.
                        if (Math.Round(inventory, Config.Round) <= 0.0)
                            q.SetTextColor(activity.Resources.GetColor(Resource.Color.red));
                        else
                            q.SetTextColor(activity.Resources.GetColor(Resource.Color.green));

                        return row;
                    }
                }
                catch (System.Exception)
                {
                    return null;
                }
            }

            /// <summary>
            /// A subcategory with no products opens the product list through CategorySelected
            /// instead of expanding. Otherwise it toggles the nested list, animating it the same
            /// way ListAdapter does.
            /// </summary>
            void Layout_Click(object sender, EventArgs e)
            {
                var layout = sender as LinearLayout;

                var tag = layout.Tag as T1;

                if (tag.Products.Count == 0)
                {
                    activity.CategorySelected(tag.Item);
                    return;
                }

                if (tag.List.Visibility.Equals(ViewStates.Gone))
                {
                    tag.Item.Expanded = true;
                    tag.List.Visibility = ViewStates.Visible;
                    tag.Image.SetImageResource(Resource.Drawable.arrow_up);

                    var widthSpec = View.MeasureSpec.MakeMeasureSpec(0, MeasureSpecMode.Unspecified);
                    var heightSpec = View.MeasureSpec.MakeMeasureSpec(0, MeasureSpecMode.Unspecified);
                    tag.List.Measure(widthSpec, heightSpec);

                    var animation = SlideAnimator(0, tag.List.MeasuredHeight, tag.List);
                    animation.Start();
                }
                else
                {
                    tag.Item.Expanded = false;
                    var finalHeight = tag.List.MeasuredHeight;
                    tag.Image.SetImageResource(Resource.Drawable.arrow_down);
                    var animator = SlideAnimator(finalHeight, 0, tag.List);
                    animator.Start();

                    animator.AnimationEnd += delegate
                    {
                        tag.List.Visibility = ViewStates.Gone;
                    };
                }
            }

            /// <summary>
            /// Animates the list height frame by frame, as in ListAdapter.SlideAnimator.
            /// </summary>
            ValueAnimator SlideAnimator(int start, int end, NonScrollListView list)
            {
                ValueAnimator animator = ValueAnimator.OfInt(start, end);

                animator.Update += (sender, e) =>
                {
                    int value = (int)animator.AnimatedValue;
                    Android.Views.ViewGroup.LayoutParams layoutParams = list.LayoutParameters;
                    layoutParams.Height = value;
                    list.LayoutParameters = layoutParams;
                };

                return animator;
            }

            class T : Java.Lang.Object
            {
                public CategoryItem Item { get; set; }

                public ImageView Image { get; set; }

                public NonScrollListView List { get; set; }
            }

            /// <summary>
            /// Row tag for subcategory rows, holding the Category, its products, the arrow image
            /// and the nested list.
            /// </summary>
            class T1 : Java.Lang.Object
            {
                public List<Product> Products { get; set; }

                public Category Item { get; set; }

                public ImageView Image { get; set; }

                public NonScrollListView List { get; set; }
            }

            /// <summary>
            /// Reads a Category out of the tapped view's tag and opens its product list.
            /// </summary>
            void View_Click(object sender, EventArgs e)
            {
                var view = sender as View;
                var category = (view.Tag as Java.Lang.Object).ToNetObject<Category>();
                activity.CategorySelected(category);
            }

            /// <summary>
            /// Converts the tagged product back and routes it with the same rules as any product
            /// chosen in this screen.
            /// </summary>
            void Product_View_Click(object sender, EventArgs e)
            {
                var view = sender as View;
                var product = (view.Tag as Java.Lang.Object).ToNetObject<Product>();
                activity.GoToNextActivity(product);
            }
        }
    
        // Draws the products of one category as rows showing part number, name, on-hand quantity
        // and, optionally, incoming quantity. Tapping a row routes the product through
        // GoToNextActivity.
        class ProductListAdapter : Android.Widget.BaseAdapter
        {
            protected CategoriesActivityNewSimple activity;

            public List<Product> Source { get; set; }

            public ProductListAdapter(CategoriesActivityNewSimple context, List<Product> source)
            {
                activity = context;
                Source = source;
            }

            public override int Count
            {
                get { return Source.Count; }
            }

            /// <summary>
            /// Products are wrapped with ToJavaObject so Android receives a Java object.
            /// </summary>
            public override Java.Lang.Object GetItem(int position)
            {
                return Source[position].ToJavaObject<Product>();
            }

            public override long GetItemId(int position)
            {
                return position;
            }

            /// <summary>
            /// Draws one product row with the same rules as SublistAdapter's product branch. Any
            /// exception returns null instead of a view.
            /// </summary>
            public override View GetView(int position, View convertView, ViewGroup parent)
            {
                try{
                    var product = Source[position];

                    var isNew = convertView == null;

                    var row = convertView ?? activity.LayoutInflater.Inflate(Resource.Layout.sampleRow, parent, false);

                    var t = row.FindViewById<TextView>(Resource.Id.namesp);
                    var q = row.FindViewById<TextView>(Resource.Id.cantsp);
                    var incoming = row.FindViewById<TextView>(Resource.Id.cantspIncoming);

                    string stringtoShow = product.Name;
                    string partNumber = product.GetPartNumberForCustomer(activity.order.Client);
                    stringtoShow = partNumber + " " + stringtoShow;

                    if (Config.AddInventoryOnPo)
                    {
                        incoming.Visibility = ViewStates.Visible;
                        incoming.Text = "Incoming: " + product.OnPO.ToString();
                    }
                    else
                        incoming.Visibility = ViewStates.Gone;

                    // Presale orders show warehouse inventory and other orders show
                    // CurrentInventory. The red or green colour below uses this amount after
                    // rounding.
                    float inventory = activity.order.AsPresale ? product.CurrentWarehouseInventory : product.CurrentInventory;

                    t.Text = stringtoShow;
                    q.Text = "OH: " + inventory.ToString();

                    if (Config.HideProdOnHand)
                        q.Visibility = ViewStates.Gone;

                    row.Tag = product.ToJavaObject<Product>();

                    // The click handler is attached only on first inflation. Recycled rows re-read
                    // their tag when clicked.
                    if (isNew)
                        row.Click += Product_View_Click;

                    if (Math.Round(inventory, Config.Round) <= 0.0)
                        q.SetTextColor(activity.Resources.GetColor(Resource.Color.red));
                    else
                        q.SetTextColor(activity.Resources.GetColor(Resource.Color.green));

                    return row;
                }catch (System.Exception)
                {
                    return null;
                }
            }

            /// <summary>
            /// Converts the view's tag to a Category and opens its product list.
            /// </summary>
            void View_Click(object sender, EventArgs e)
            {
                var view = sender as View;
                var category = (view.Tag as Java.Lang.Object).ToNetObject<Category>();
                activity.CategorySelected(category);
            }

            /// <summary>
            /// Routes the product from the tapped row's tag through the activity's
            /// GoToNextActivity.
            /// </summary>
            void Product_View_Click(object sender, EventArgs e)
            {
                var view = sender as View;
                var product = (view.Tag as Java.Lang.Object).ToNetObject<Product>();

                activity.GoToNextActivity(product);
            }
        }
    }
}
