/*
 * Builds the catalog rows for an order and handles the add and edit buttons on those rows.
 * SyncWithOrder and SyncWithOrderperUoM turn a product list into CatalogItems. Each item holds a
 * header OdLine priced for the order's client and a Values list with the order's existing details
 * for that product. Both methods store their result in the products field, which GetProdOnHand
 * reads to adjust stock by quantities not yet saved, so a sync has to run first. The button
 * handlers take the OdLine from the button's Tag and send load orders, credit lines and regular
 * lines to different dialogs, with SelectCreditType asking for a credit type or reason before
 * going on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.OS;
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Util;
using Android.Views;
using Android.Widget;
using DrameTia;
using Java.Lang;
using AlertDialog = Android.App.AlertDialog;
using Environment = System.Environment;
using Uri = Android.Net.Uri;
using Xamarin.Essentials;

namespace CalbeRix
{
    [Activity(Label = "@string/categories", MainLauncher = false, LaunchMode = Android.Content.PM.LaunchMode.SingleInstance)]
    [IntentFilter(new[] { ourIntentAction }, Categories = new[] { "android.intent.category.DEFAULT" } )]
    public partial class CategoriesActivityNewCatalog : ElmetroScannerActivity
    {
        bool isVendor;

        // The IntentFilter attribute on the class uses this value, so it must stay a compile-time
        // constant.
        const string ourIntentAction = "elmetro.categories";
        public const string orderIdIntent = "orderId";
        const string productIdIntent = "productIdIntent";
        const string itemTypeIntent = "itemTypeIntent";
        public const string asCreditItemIntent = "asCreditItem";
        public const string asReturnItemIntent = "asReturnItem";
        public const string consignmentCountingIntent = "consignmentCountingIntent";
        public const string hiddenItemIntent = "hiddenItemIntent";
        public const string adjustmentItemIntent = "adjustmentItemIntent";
        // These are static, so their values are shared by every instance of the activity.
        static int lastOrderId;
        static int lastSelectedOption;

        ListView listView;
        SearchView searchView;
        // GetTotalForProduct walks adapter.Source, so totals reflect whatever rows the adapter
        // currently holds.
        ListAdapter adapter;
        List<Category> _categories;
        List<CategoryItem> categoryList;
        // Both sync methods assign this field, and GetProdOnHand reads it without a null check.
        List<CatalogItem> products;

        int orderId;
        bool asCreditItem;
        bool asReturnItem;
        bool consignmentCounting;
        int hiddenItem;
        int adjustmentItem;

        Order order;
        
        string _searchCriteria;
        string tempFile;

        AlertDialog addDialog;
        RadioButton inCategories;
        RadioButton inProducts;

        // Handles the add button on a catalog row, where the row's OdLine comes from the button's
        // Tag.
        void AddButton_Click(object sender, EventArgs e)
        {
			RecordGAEvent("AddButton_Click Product Catalog");

            // Clears the selected row position before any dialog opens.
            position = -1;

            Button b = sender as Button;
            var view = b.Tag as OdLine;

            // If the sender's Tag is not an OdLine, the click does nothing.
            if (view == null)
                return;


            // Load orders go straight to the load dialog and never see the credit-type prompt.
            if (order.OrderType == OrderType.Load)
            {
                RestOfTheAddDialogLoad(view, false);
                return;
            }

            // Picks the defaultType for SelectCreditType. On a return-invoice credit order, a
            // plain credit gets 1 and a return item gets 2. Otherwise the configured
            // DefaultCreditDetType decides, compared case-insensitively, so "Dump" gives 1 and any
            // other non-empty value gives 2. With neither setting, 0 lets the user choose from all
            // options.
            if (asCreditItem)
            {
                if (Config.UseReturnInvoice && order.OrderType == OrderType.Credit)
                    SelectCreditType(view, false, !asReturnItem ? 1 : 2);
				else if (!string.IsNullOrEmpty(Config.DefaultCreditDetType))
					SelectCreditType(view, false, Config.DefaultCreditDetType.ToLower() == "dump" ? 1 : 2);
                else
                    SelectCreditType(view, false);
                    

                return;
            }

            RestOfTheAddDialog(view, false, false, 0);
        }

        // Builds the list of credit choices for a line and either shows a single-choice dialog or
        // skips it. defaultType 0 offers damaged/new, 1 limits reasons to dump reasons, and 2
        // limits them to return reasons.
        void SelectCreditType(OdLine l, bool fromEdit, int defaultType = 0)
        {
            List<CreditType> items = new List<CreditType>();

            // The generic damaged/new pair is offered only when no type was forced.
            if (defaultType == 0)
            {
                items.Add(new CreditType() { Description = GetString(Resource.String.damaged), Damaged = true });
                items.Add(new CreditType() { Description = GetString(Resource.String.new_string), Damaged = false, });
            }

            // Inline reasons replace the generic pair, but only when at least one reason was
            // found. With defaultType 0 both dump and return reasons are listed.
            if (Config.CreditReasonInLine)
            {
                var reasons = new List<Reason>();

                if (defaultType == 0 || defaultType == 1)
                    reasons.AddRange(Reason.GetReasonsByType(ReasonType.Dump));

                if (defaultType == 0 || defaultType == 2)
                    reasons.AddRange(Reason.GetReasonsByType(ReasonType.Return));

                if (reasons.Count > 0)
                {
                    items = new List<CreditType>();
                    foreach (var r in reasons)
                        items.Add(new CreditType() { Description = r.Description, Damaged = (r.AvailableIn & (int) ReasonAvailableIn.Credit) > 0, ReasonId = r.Id });
                }
            }

            // No choices left, for example defaultType 1 with inline reasons off. The dialog is
            // skipped, with damaged set only for the dump type and reason id 0.
            if (items.Count == 0)
            {
                RestOfTheAddDialog(l, defaultType == 1, fromEdit, 0);
                return;
            }

            var d = new AlertDialog.Builder(this);

            d.SetTitle(GetString(Resource.String.select_credit_type));

            // The closure captures this variable. It starts at 0 to match the preselected first
            // entry, and each tap on a choice updates it.
            int which = 0;
                
            d.SetSingleChoiceItems(items.Select(x => x.Description).ToArray(), which, (sender1, e1) => 
            {


                which = e1.Which;

            });

            d.SetPositiveButton(GetString(Resource.String.Ok), (sender1, e1) => 
            {
                // Uses the captured index to take both the damaged flag and the reason id from the
                // same CreditType entry.
                if (which > -1)
                    RestOfTheAddDialog(l, items[which].Damaged, fromEdit, items[which].ReasonId);
                   
            });

            // Cancel only closes the dialog, so the line is not added or edited.
            d.SetNegativeButton(GetString(Resource.String.cancel), (b, c) => { return; });

            var f = d.Create();
            d.SetCancelable(false);
            f.Show();
                
        }




        // Adds up the net value of all lines for one product across the adapter's rows. Each line
        // contributes quantity times price minus CalculateDiscount.
        private double GetTotalForProduct(Product p)
        {
            double total = 0;


            // Presale lines for products sold by weight are priced per weight unit. For example,
            // Qty 3, Weight 2.5 and Price 4 give 3 × 2.5 × 4 = 30 before discount. A weight of 0
            // leaves the quantity as it is.
            if (order.AsPresale && p.SoldByWeight)
            {
                foreach (var item in adapter.Source)
                {
                    foreach (var c in item.Products.Where(x => x.Product.ProductId == p.ProductId))
                    {
                        foreach (var v in c.Values)
                        {
                            double qty = v.Qty;
                            if (p.Weight != 0)
                                qty = qty * p.Weight;
                            double val = qty * v.Price;
                            double discount = CalculateDiscount(v);
                            total = total + (val - discount);
                        }
                    }
                }
            }
            else
            {
                // For all other lines the value is plain Qty × Price, so 3 × 4 = 12 before
                // discount.
                foreach (var item in adapter.Source)
                {
                    foreach (var c in item.Products.Where(x => x.Product.ProductId == p.ProductId))
                    {
                        foreach (var v in c.Values)
                        {
                            double val = v.Qty * v.Price;
                            double discount = CalculateDiscount(v);
                            total = total + (val - discount);
                        }
                    }
                }
            }
            return total;
        }



        // Works like SyncWithOrder, except that a product with a UoM family gets one catalog row
        // per unit in that family. Order details are attached to the row whose unit matches.
        public List<CatalogItem> SyncWithOrderperUoM(List<Product> product_)
        {
            List<CatalogItem> list = new List<CatalogItem>();


            // Loads the client's product history once and caches it on the client. Later syncs
            // reuse it no matter what asCreditItem is at that time.
            if (order.Client.ClientProductHistory == null)
                order.Client.ClientProductHistory = InvoiceDetail.GetProductHistoryDictionary(order.Client, !asCreditItem);
            var d = order.Client.ClientProductHistory;

            foreach (Product p in product_)
            {
                // Looks up the history key by ProductId, not by reference, because the dictionary
                // keys are separate Product instances.
                Product key = d.Keys.FirstOrDefault(x => x.ProductId == p.ProductId);

                if (!string.IsNullOrEmpty(p.UoMFamily))
                {
                    // Each unit in the family becomes its own header row, with the base price
                    // scaled by that unit's Conversion. For example, a price of 2 and a 12-unit
                    // case give 24.
                    foreach (var u in UnitOfMeasure.List.Where(x => x.FamilyId == p.UoMFamily))
                    {
                        OdLine od = new OdLine()
                        {
                            Product = p,
                            ExpectedPrice = Product.GetPriceForProduct(p, this.order, asCreditItem, hasExc: true),
                            IsHeader = true,
                            IsCredit = asCreditItem,
                            History = new List<InvoiceDetail>()
                        };

                        if (key != null)
                            od.History = d[key].OrderByDescending(x => x.Date).ToList();

                        // History is sorted newest first, so the first entry is the most recent
                        // invoice line.
                        od.LastInvoiceDetail = od.History.FirstOrDefault();

                        od.UoM = u;

                        if (od.UoM != null)
                            od.ExpectedPrice = od.ExpectedPrice * od.UoM.Conversion;
                        if (Config.UseLSP)
                            if (od.LastInvoiceDetail != null)
                                od.PreviousOrderedPrice = System.Math.Round(od.LastInvoiceDetail.Price, Config.Round);

                        // Hiding prices runs after the last-sale price is set, so that value is
                        // blanked too.
                        if (Config.HidePriceInTransaction)
                        {
                            od.PreviousOrderedPrice = 0;
                            od.ExpectedPrice = 0;
                            od.Price = 0;
                        }

                        if (Config.ShowAvgInCatalog)
                        {
                            od.AvgSale = this.order.Client.Average(od.Product.ProductId);
                            // An average of -1 means the client has none for this product. The
                            // mean quantity of the loaded history is used instead, or 0 when there
                            // is no history.
                            if (od.AvgSale == -1)
                                od.AvgSale = od.History.Count > 0 ? od.History.Sum(x => x.Quantity) / od.History.Count : 0;
                        }

                        list.Add(new CatalogItem() { Product = p, Line = od, Values = new List<OdLine>() });
                    }

                    // Skips the single-header path below, so a family product never also gets a
                    // unit-less row.
                    continue;
                }

                // this other section is to set the headerLine to the value of the last invoice
                OdLine headerLine = new OdLine()
                {
                    Product = p,
                    ExpectedPrice = Product.GetPriceForProduct(p, this.order, asCreditItem, hasExc: true),
                    IsHeader = true,
                    IsCredit = asCreditItem,
                    History = new List<InvoiceDetail>()
                };


                if (key != null)
                    headerLine.History = d[key].OrderByDescending(x => x.Date).ToList();

                headerLine.LastInvoiceDetail = headerLine.History.FirstOrDefault();

                if (!string.IsNullOrEmpty(p.UoMFamily))
                {
                    UnitOfMeasure uom = null;
                    if (asCreditItem)
                        uom = UnitOfMeasure.List.FirstOrDefault(x => x.FamilyId == p.UoMFamily && x.IsBase);
                    else
                        uom = UnitOfMeasure.List.FirstOrDefault(x => x.FamilyId == p.UoMFamily && x.IsDefault);

                    if (Config.UseLastUoM && headerLine.LastInvoiceDetail != null)
                    {
                        int lastUomId = headerLine.LastInvoiceDetail.UnitOfMeasureId;
                        uom = UnitOfMeasure.List.FirstOrDefault(x => x.Id == lastUomId);
                    }

                    headerLine.UoM = uom;

                    if (headerLine.UoM != null)
                        headerLine.ExpectedPrice = headerLine.ExpectedPrice * headerLine.UoM.Conversion;
                }


                if (Config.UseLSP)
                    if (headerLine.LastInvoiceDetail != null)
                        headerLine.PreviousOrderedPrice = System.Math.Round(headerLine.LastInvoiceDetail.Price, Config.Round);

                if (Config.HidePriceInTransaction)
                {
                    headerLine.PreviousOrderedPrice = 0;
                    headerLine.ExpectedPrice = 0;
                    headerLine.Price = 0;
                }

                if (Config.ShowAvgInCatalog)
                {
                    headerLine.AvgSale = this.order.Client.Average(headerLine.Product.ProductId);
                    if (headerLine.AvgSale == -1)
                        headerLine.AvgSale = headerLine.History.Count > 0 ? headerLine.History.Sum(x => x.Quantity) / headerLine.History.Count : 0;
                }

                list.Add(new CatalogItem() { Product = p, Line = headerLine, Values = new List<OdLine>() });
            }

            // Attaches existing order details of the same credit/non-credit kind to the first
            // matching row. A row matches when its product matches and either it has no unit or
            // its unit id equals the detail's unit id. A detail in Each therefore lands on the
            // Each row, not the Case row.
            foreach (OrderDetail detail in this.order.Details)
            {
                if (detail.IsCredit == asCreditItem)
                {
                    var c = list.FirstOrDefault(x => x.Product.ProductId == detail.Product.ProductId  && ((x.Line.UoM == null)||(x.Line.UoM != null && detail.UnitOfMeasure != null && x.Line.UoM.Id == detail.UnitOfMeasure.Id)));

                    if (c != null)
                    {
                        OdLine line = new OdLine();

                        line.Product = detail.Product;
                        line.OrderDetail = detail;
                        line.Qty = detail.Qty;
                        line.Weight = detail.Weight;
                        line.ExpectedPrice = detail.ExpectedPrice;
                        line.Price = detail.Price;
                        line.Comments = detail.Comments;
                        line.Lot = detail.Lot;
                        line.Damaged = detail.Damaged;
                        line.UoM = detail.UnitOfMeasure;
                        // Here a zero price marks the line as free, while SyncWithOrder copies the
                        // detail's IsFreeItem flag.
                        line.FreeItem = detail.Price == 0;
                        line.IsCredit = detail.IsCredit;
                        line.NewProduct = false;
                        line.IsPriceFromSpecial = detail.FromOfferPrice;
                        line.Allowance = detail.Allowance;
                        line.Discount = detail.Discount;
                        line.DiscountType = detail.DiscountType;
                        line.ReasonId = detail.ReasonId;
                        line.LotExp = detail.LotExpiration;

                        c.Values.Add(line);
                    }
                }
            }

            // Stores the rows so GetProdOnHand can subtract quantities that are edited but not yet
            // saved.
            products = list;

            return list;
        }

        // Returns the stock available for a product, expressed in the given unit (base units when
        // uom is null).
        float GetProdOnHand(Product p, UnitOfMeasure uom)
        {
            // Load orders use warehouse stock only, divided into the requested unit. For example,
            // 120 base units at a Conversion of 12 gives 10.
            if (order.OrderType == OrderType.Load)
            {
                float qtyLoad = p.CurrentWarehouseInventory;

                if (uom != null)
                    qtyLoad = qtyLoad / uom.Conversion;

                return qtyLoad;
            }

            float qty = p.CurrentInventory;

            // Presale orders start from warehouse stock, and they return it unchanged when presale
            // inventory checking is off.
            if (order.AsPresale)
                qty = p.CurrentWarehouseInventory;

            if (order.AsPresale && !Config.CheckInventoryInPreSale)
            {
                if (uom != null)
                    qty = qty / uom.Conversion;

                return qty;
            }

            // Adjusts stock by the change each catalog line makes relative to its saved detail,
            // with both sides converted to base units. Damaged credit lines do not affect stock.
            var s = products.Where(x => x.Product.ProductId == p.ProductId); 

            foreach (var item in s)
            {
                foreach (var v in item.Values)
                {
                    if (v.IsCredit && v.Damaged)
                        continue;

                    // In credit mode the change is added back rather than subtracted.
                    float t = asCreditItem ? -1 : 1;

                    float temp = v.Qty;

                    if (v.UoM != null)
                        temp *= v.UoM.Conversion;

                    if (v.OrderDetail != null)
                    {
                        float temp2 = v.OrderDetail.Qty;

                        if (v.OrderDetail.UnitOfMeasure != null)
                            temp2 *= v.OrderDetail.UnitOfMeasure.Conversion;

                        // Only the difference from the saved detail counts. For example, a line of
                        // 3 cases × 12 with a saved detail of 2 cases × 12 gives 36 − 24 = 12.
                        // Stock of 100 then becomes 88, or 112 in credit mode.
                        temp = temp - temp2;
                    }

                    qty = qty - (temp * t);
                }
            }

            // The result is returned in the requested unit, so 88 at a Conversion of 12 gives
            // about 7.33.
            if (uom != null)
                qty = qty / uom.Conversion;

            return qty;
        }

        // Builds one catalog row per product with a single header line. Existing order details for
        // the product are attached as Values, matched by product id only.
        public List<CatalogItem> SyncWithOrder(List<Product> product_)
        {
            List<CatalogItem> list = new List<CatalogItem>();

            // History is loaded with false here, while SyncWithOrderperUoM passes !asCreditItem.
            // Whichever call runs first sets the cached dictionary.
            if (order.Client.ClientProductHistory == null)
                order.Client.ClientProductHistory = InvoiceDetail.GetProductHistoryDictionary(order.Client, false);

            var d = order.Client.ClientProductHistory;

            foreach (Product p in product_)
            {
                OdLine headerLine = new OdLine()
                {
                    Product = p,
                    ExpectedPrice = Product.GetPriceForProduct(p, this.order, asCreditItem, hasExc: true),
                    IsHeader = true,
                    IsCredit = asCreditItem,
                    History = new List<InvoiceDetail>()
                };

                Product key = d.Keys.FirstOrDefault(x => x.ProductId == p.ProductId);
                if (key != null)
                    headerLine.History = d[key].OrderByDescending(x => x.Date).ToList();

                headerLine.LastInvoiceDetail = headerLine.History.FirstOrDefault();

                // Credit rows start in the family's base unit and other rows start in its default
                // unit. With UseLastUoM and a previous invoice, the unit from the last invoice
                // wins. If that id is not in UnitOfMeasure.List, the unit becomes null and the
                // price is not scaled.
                if (!string.IsNullOrEmpty(p.UoMFamily))
                {
                    UnitOfMeasure uom = null;
                    if (asCreditItem)
                        uom = UnitOfMeasure.List.FirstOrDefault(x => x.FamilyId == p.UoMFamily && x.IsBase);
                    else
                        uom = UnitOfMeasure.List.FirstOrDefault(x => x.FamilyId == p.UoMFamily && x.IsDefault);

                    if (Config.UseLastUoM && headerLine.LastInvoiceDetail != null)
                    {
                        int lastUomId = headerLine.LastInvoiceDetail.UnitOfMeasureId;
                        uom = UnitOfMeasure.List.FirstOrDefault(x => x.Id == lastUomId);
                    }

                    headerLine.UoM = uom;

                    if (headerLine.UoM != null)
                        headerLine.ExpectedPrice = headerLine.ExpectedPrice * headerLine.UoM.Conversion;
                }


                if (Config.UseLSP)
                    if (headerLine.LastInvoiceDetail != null)
                        headerLine.PreviousOrderedPrice = System.Math.Round(headerLine.LastInvoiceDetail.Price, Config.Round);

                if (Config.HidePriceInTransaction)
                {
                    headerLine.PreviousOrderedPrice = 0;
                    headerLine.ExpectedPrice = 0;
                    headerLine.Price = 0;
                }

                if (Config.ShowAvgInCatalog)
                {
                    headerLine.AvgSale = this.order.Client.Average(headerLine.Product.ProductId);
                    if (headerLine.AvgSale == -1)
                        headerLine.AvgSale = headerLine.History.Count > 0 ? headerLine.History.Sum(x => x.Quantity) / headerLine.History.Count : 0;
                }

                list.Add(new CatalogItem() { Product = p, Line = headerLine, Values = new List<OdLine>() });
            }

            foreach (OrderDetail detail in this.order.Details)
            {
                if (detail.IsCredit == asCreditItem)
                {
                    // Leaves out any detail that some detail in the order references through
                    // RelatedOrderDetail or OfferDetFreeItem.
                    if (!this.order.Details.Any(x => x.RelatedOrderDetail == detail.OrderDetailId || x.OfferDetFreeItem == detail.OrderDetailId))
                    {

                        // Matching is by product only, so details in different units all go into
                        // the same row's Values.
                        var c = list.FirstOrDefault(x => x.Product.ProductId == detail.Product.ProductId);

                        if (c != null)
                        {
                            OdLine line = new OdLine()
                            {
                                OrderDetail = detail,
                                Product = detail.Product,
                                Qty = detail.Qty,
                                Weight = detail.Weight,
                                ExpectedPrice = detail.ExpectedPrice,
                                Price = detail.Price,
                                Comments = detail.Comments,
                                Lot = detail.Lot,
                                Damaged = detail.Damaged,
                                UoM = detail.UnitOfMeasure,
                                FreeItem = detail.IsFreeItem,
                                IsCredit = detail.IsCredit,
                                NewProduct = false,
                                IsPriceFromSpecial = detail.FromOfferPrice,
                                Allowance = detail.Allowance,
                                Discount = detail.Discount,
                                DiscountType = detail.DiscountType,
                                ReasonId = detail.ReasonId,
                                LotExp = detail.LotExpiration
                            };

                            c.Values.Add(line);
                        }
                    }
                }
            }

            products = list;

            return list;
        }

        // Handles the edit button on an existing line, with the same routing as the add button.
        void EditButton_Click(object sender, EventArgs e)
        {
			RecordGAEvent("EditButton_Click Product Catalog");

            position = -1;

            Button b = sender as Button;

            var view = b.Tag as OdLine;

            if (view == null)
                return;

            if (order.OrderType == OrderType.Load)
            {
                RestOfTheAddDialogLoad(view, true);
                return;
            }

            // A credit line is asked for its type again only while its quantity is 0. Otherwise
            // its stored Damaged flag and ReasonId are reused.
            if (asCreditItem && view.Qty == 0)
            {
                if (Config.UseReturnInvoice && order.OrderType == OrderType.Credit)
                    SelectCreditType(view, true, !asReturnItem ? 1 : 2);
                else if (!string.IsNullOrEmpty(Config.DefaultCreditDetType))
                    SelectCreditType(view, true, Config.DefaultCreditDetType.ToLower() == "dump" ? 1 : 2);
                else
                    SelectCreditType(view, true);


                return;
            }

            RestOfTheAddDialog(view, view.Damaged, true, view.ReasonId);
            
        }
    }
}
