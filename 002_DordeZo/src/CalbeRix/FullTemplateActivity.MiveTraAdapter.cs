/*
 * Adds a list filter enum to FullTemplateActivity, helper logic on its nested ListAdapter, and a
 * list adapter that draws one row per product line. The helpers create or update an order detail
 * for a related product and delete a line together with its linked detail. Both write through the
 * shared Projection, then save it or refresh the activity. MiveTraListAdapter's constructor
 * gathers each line's sales history for the order's client, newest first. GetView then shows that
 * history next to the sold, returned and counted values. Each row's buttons carry their line part
 * in Tag, so click handlers attached once per inflated view always act on the row currently shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Camera = Android.Hardware.Camera;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using DrameTia;
using Java.Lang;
using Environment = System.Environment;
using Exception = System.Exception;

namespace CalbeRix
{
    public partial class FullTemplateActivity : ElmetroScannerActivity
	{
        private enum Filter { All, Added, Counted, NotCounted, MustCount }


        private partial class ListAdapter : ElmeTroTemplateAdapter
        {
            /// <summary>
            /// Returns true only when the product's visible extra properties contain a
            /// "relateditem" entry and a related detail was either created or had its Qty synced.
            /// It returns false when the related product is not found, and also after the
            /// "independentrelated" path runs, even if that path adds a detail. Setting the client
            /// extra property USERELATED to NO or 0, in any letter case, turns off only the
            /// "relateditem" path. For example, a client extra of ("useRelated","no") makes
            /// useRelated false, so only NonVisibleExtraFields are examined.
            /// </summary>
            private bool AddUpdateRelatedProjetion(OdLine line)
            {
                bool useRelated = true;
                if (Projection.Client.ExtraProperties != null)
                {
                    // The key is compared upper-cased, so "useRelated", "USERELATED" and
                    // "UseRelated" all match.
                    var extraUseRelated = Projection.Client.ExtraProperties.FirstOrDefault(x => x.Item1.ToUpperInvariant() == "USERELATED");
                    if (extraUseRelated != null)
                    {
                        if (extraUseRelated.Item2.ToUpperInvariant() == "NO" || extraUseRelated.Item2.ToUpperInvariant() == "0")
                            useRelated = false;
                    }
                }

                // The string-length test is a cheap gate that skips the property loop when the
                // product has no extra properties.
                if (useRelated && line.OrderDetail.Product.ExtraPropertiesAsString.Length > 0)
                {
                    foreach (var item in line.OrderDetail.Product.ExtraProperties)
                    {
                        if (item.Item1.ToLowerInvariant() == "relateditem")
                        {
                            // A RelatedOrderDetail of 0 means no related detail is linked yet, so
                            // one is built. Otherwise the existing linked detail only gets its Qty
                            // synced.
                            if (line.OrderDetail.RelatedOrderDetail == 0)
                            {
                                // Item2 is parsed as a product id. Convert.ToInt32 throws on
                                // non-numeric text, and nothing in this branch catches it.
                                var relatedProd = Product.Find(Convert.ToInt32(item.Item2), true);
                                if (relatedProd == null)
                                {
                                    Logger.CreateLog("Related item of product " + Convert.ToInt32(item.Item2) + " was not found");
                                    return false;
                                }

                                var detail = new OrderDetail(relatedProd, line.Qty, Projection);

                                detail.Price = relatedProd.PriceLevel0;
                                // The credit and damaged flags are copied from the originating
                                // detail, so the related detail falls in the same category.
                                detail.IsCredit = line.OrderDetail.IsCredit;
                                detail.Damaged = line.OrderDetail.Damaged;
                                detail.ExpectedPrice = detail.Price;
                                detail.FromOffer = false;
                                detail.Substracted = true;

                                if (line.UoM != null)
                                {
                                    detail.UnitOfMeasure = line.UoM;
                                    // Under a unit of measure the base price is scaled by its
                                    // conversion factor. For example, PriceLevel0 2.00 with
                                    // Conversion 6 gives a Price of 12.00.
                                    detail.Price = relatedProd.PriceLevel0 * line.UoM.Conversion;
                                }

                                // The DEFAULT_LOT key is matched with exact case, unlike the keys
                                // compared above.
                                var lot = relatedProd.ExtraProperties.FirstOrDefault(x => x.Item1 == "DEFAULT_LOT");
                                if (lot != null)
                                    detail.Lot = lot.Item2;

                                Projection.AddDetail(detail);

                                // Storing the new detail's id on the originating detail makes
                                // later calls take the Qty-sync branch. It also lets
                                // NextDeliveryQtyDeleteLine remove both details.
                                line.OrderDetail.RelatedOrderDetail = detail.OrderDetailId;
                            }
                            else
                            {
                                var related = Projection.FindDetail(line.OrderDetail.RelatedOrderDetail);
                                related.Qty = line.OrderDetail.Qty;
                            }
                            // Returns at the first "relateditem" entry, so any later entries on
                            // the same product are not processed.
                            return true;
                        }
                    }
                }

                // The "independentrelated" fields come from NonVisibleExtraFields and are
                // processed whether or not USERELATED is set.
                if (line.OrderDetail.Product.NonVisibleExtraFieldsAsString.Length > 0)
                {
                    foreach (var item in line.OrderDetail.Product.NonVisibleExtraFields)
                    {
                        if (item.Item1.ToLowerInvariant() == "independentrelated")
                        {
                            // Any exception from parsing, lookup or adding is logged, and the loop
                            // moves on to the next field.
                            try
                            {
                                // When a detail is already linked, its Qty is synced and the loop
                                // continues without creating another one.
                                if (line.OrderDetail.RelatedOrderDetail != 0)
                                {
                                    var related = Projection.FindDetail(line.OrderDetail.RelatedOrderDetail);
                                    related.Qty = line.OrderDetail.Qty;
                                    continue;
                                }

                                var relatedProductId = Convert.ToInt32(item.Item2);
                                // This path looks the product up in the loaded Product.Products
                                // list instead of calling Product.Find.
                                var relatedProd = Product.Products.FirstOrDefault(x => x.ProductId == relatedProductId);
                              
                                var detail = new OrderDetail(relatedProd, line.OrderDetail.Qty, Projection);

                                detail.Price = relatedProd.PriceLevel0;
                                detail.IsCredit = line.OrderDetail.IsCredit;
                                detail.Damaged = line.OrderDetail.Damaged;
                                detail.ExpectedPrice = detail.Price;
                                detail.FromOffer = false;
                                detail.Substracted = true;

                                if (line.OrderDetail.UnitOfMeasure != null)
                                {
                                    detail.UnitOfMeasure = line.OrderDetail.UnitOfMeasure;
                                    detail.Price = relatedProd.PriceLevel0 * line.OrderDetail.UnitOfMeasure.Conversion;
                                }

                                var lot = relatedProd.ExtraProperties.FirstOrDefault(x => x.Item1 == "DEFAULT_LOT");
                                if (lot != null)
                                    detail.Lot = lot.Item2;

                                Projection.AddDetail(detail);
                                line.OrderDetail.RelatedOrderDetail = detail.OrderDetailId;
                            }
                            catch (Exception ex)
                            {
                                Logger.CreateLog(ex.ToString());
                            }
                        }
                    }
                }
                return false;
            }

            /// <summary>
            /// Does nothing when the line has no order detail. The related detail is deleted first,
            /// while its id can still be read from line.OrderDetail. Then the line's own detail is
            /// deleted and the line is reset and detached.
            /// </summary>
            protected void NextDeliveryQtyDeleteLine(OdLine line)
            {
                if (line.OrderDetail != null)
                {
                    if (line.OrderDetail.RelatedOrderDetail > 0)
                        Projection.DeleteDetail(Projection.FindDetail(line.OrderDetail.RelatedOrderDetail), true);

                    Projection.DeleteDetail(line.OrderDetail, true);

                    activity.SetOdLineDefaultValues(line);

                    line.OrderDetail = null;
                    line.FreeItem = false;

                    // Discounts are recalculated after both deletions and before Save, so the
                    // saved projection reflects the removal.
                    Projection.RecalculateDiscounts();
                    Projection.Save();

                    // The activity's UI refresh runs first, then NotifyDataSetChanged redraws the
                    // rows so this row shows "+" again.
                    activity.UpdateUi(true);
                    NotifyDataSetChanged();
                }
            }

            /// <summary>
            /// Derives from Java.Lang.Object so an instance can be stored in an Android View.Tag.
            /// It groups a price editor, its line, a unit spinner, a price checkbox and a flag.
            /// </summary>
            class T1 : Java.Lang.Object
            {
                public EditText PriceET { get; set; }

                public OdLine Line { get; set; }

                public Spinner UoM { get; set; }

                public bool UpdatePrice { get; set; }

                public CheckBox PriceCB { get; set; }
            }

            /// <summary>
            /// Java.Lang.Object holder, usable as a View.Tag, that pairs a line with its lot and
            /// expiration buttons.
            /// </summary>
            class T2 : Java.Lang.Object
            {
                public OdLine Line { get; set; }

                public Button LotButton { get; set; }

                public Button Expiration { get; set; }
            }
        }

        /// <summary>
        /// Keeps its own values list built from the lines passed to the base adapter. Count,
        /// GetItem and GetItemId all read values, so the set of rows is fixed when the adapter is
        /// constructed.
        /// </summary>
        class MiveTraListAdapter : ListAdapter
        {
            List<L> values;

            public MiveTraListAdapter(FullTemplateActivity act, List<LineStruct> s) : base(act,s)
            {
                values = new List<L>();
                foreach (var item in s)
                {
                    // Collects history rows matching this order's client and this product, newest
                    // first. The full history is scanned once for every line.
                    var probe = OrderHistory.History.Where(x => x.ClientId == Order.Client.ClientId
                        && x.ProductId == item.Product.ProductId).OrderByDescending(x => x.When).ToList();

                    var l = new L { Line = item };

                    foreach (var hist in probe)
                    {
                        // Units sold equal the old quantity minus dumps, returns and the count.
                        // For example, 20 - 2 - 1 - 12 = 5. A negative result such as 20 - 2 - 1 -
                        // 25 = -8 is stored as 0.
                        float sold = hist.Old_Qty - hist.Dumps_Qty - hist.Returns_Qty - hist.Count_Qty;
                        l.History.Add(new Tuple<DateTime, float>(hist.When, sold > 0 ? sold : 0));
                    }
                    values.Add(l);
                }
            }

            public override int Count
            {
                get
                {
                    return values.Count;
                }
            }

            /// <summary>
            /// Returns the LineStruct itself as a Java.Lang.Object, so LineStruct must derive from
            /// that type.
            /// </summary>
            public override Java.Lang.Object GetItem(int position)
            {
                return values[position].Line;
            }

            /// <summary>
            /// The product id serves as the row id, so two lines for the same product share an id.
            /// </summary>
            public override long GetItemId(int position)
            {
                return values[position].Line.Product.ProductId;
            }

            /// <summary>
            /// A recycled convertView is reused. Click handlers are attached only when the view is
            /// first inflated, so recycled rows do not pile up handlers. Tags and texts are
            /// rewritten on every call so the handlers act on the row now shown.
            /// </summary>
            public override View GetView(int position, View convertView, ViewGroup parent)
            {
                bool newView = convertView == null;
                View view = convertView ?? activity.LayoutInflater.Inflate(Resource.Layout.full_sell_template_item, parent, false);


                var nameTV = view.FindViewById<TextView>(Resource.Id.labelTextView);
                var warehouseInvTextView = view.FindViewById<TextView>(Resource.Id.warehouseInvTextView);
                var priceTextView = view.FindViewById<TextView>(Resource.Id.priceTextView);
                var uomTextView = view.FindViewById<TextView>(Resource.Id.uomTextView);
                var nextValue = view.FindViewById<TextView>(Resource.Id.nextValue);
                var moreButton = view.FindViewById<Button>(Resource.Id.more_button);
                var previousTextView = view.FindViewById<TextView>(Resource.Id.previousTextView);
                var returnButton = view.FindViewById<Button>(Resource.Id.returnButton);
                var countButton = view.FindViewById<Button>(Resource.Id.countButton);
                var salesButton = view.FindViewById<Button>(Resource.Id.salesButton);
                var returnPannel = view.FindViewById<LinearLayout>(Resource.Id.returnPannel);
                var salesPannel = view.FindViewById<LinearLayout>(Resource.Id.salesPannel);
                var countPannel = view.FindViewById<LinearLayout>(Resource.Id.countPannel);
                var countPanelRow = view.FindViewById<LinearLayout>(Resource.Id.countPanelRow);

                var dumpTextView = view.FindViewById<TextView>(Resource.Id.dumpTextView);
                var countTextView = view.FindViewById<TextView>(Resource.Id.countTextView);
                var headerTextView = view.FindViewById<TextView>(Resource.Id.headerTextView);
                var soldByCustomerTextView = view.FindViewById<TextView>(Resource.Id.soldByCustomerTextView);

                if (Config.HidePriceInTransaction)
                    priceTextView.Visibility = ViewStates.Gone;

                // The header text set here is replaced below when the order is a projection.
                if (Order.AsPresale)
                    headerTextView.Text = activity.GetString(Resource.String.warehouseinventorya);
                else
                    headerTextView.Text = activity.GetString(Resource.String.uomfirst);

                var l = values[position];
                var line = l.Line;

                nameTV.Text = line.Product.Name;

                // A presale shows warehouse inventory, otherwise the product's current inventory.
                // Either value is drawn in red when it is zero or below.
                if (Order.AsPresale)
                {
                    warehouseInvTextView.Text = "Warehouse Inv: " + line.Product.CurrentWarehouseInventory;
                    if (line.Product.CurrentWarehouseInventory <= 0)
                        warehouseInvTextView.SetTextColor(Android.Graphics.Color.Red);
                    else
                        warehouseInvTextView.SetTextColor(new Android.Graphics.Color(1, 124, 186));
                }
                else
                {
                    warehouseInvTextView.Text = activity.GetString(Resource.String.pricea) + line.Product.CurrentInventory;
                    if (line.Product.CurrentInventory <= 0)
                        warehouseInvTextView.SetTextColor(Android.Graphics.Color.Red);
                    else
                        warehouseInvTextView.SetTextColor(new Android.Graphics.Color(1, 124, 186));
                }


                // Invisible keeps the text's space in the layout, while Gone would collapse it.
                if (Config.HideProdOnHand)
                    warehouseInvTextView.Visibility = ViewStates.Invisible;

                priceTextView.Text = activity.GetString(Resource.String.IDS_PRICE) + line.Sold.Price.ToString("C");
                uomTextView.Text = line.Sold.UoM != null ? activity.GetString(Resource.String.uom) + line.Sold.UoM.Name : "";

                if (line.Sold.IsPriceFromSpecial)
                    priceTextView.SetTextColor(Android.Graphics.Color.Green);
                else
                    priceTextView.SetTextColor(Android.Graphics.Color.Black);

                // All panels are made visible again on every call, because a recycled view may
                // still have panels hidden by the order-type branches below.
                returnPannel.Visibility = salesPannel.Visibility = countPannel.Visibility = countPanelRow.Visibility = ViewStates.Visible;

                // The sales, return and count buttons are disabled when the order is finished,
                // when the line is a related line, or when the product is blocked.
                var blocked = blockedProds.Contains(line.Product.ProductId);
                salesButton.Enabled = !Order.Finished && !line.IsRelatedLine && !blocked;
                returnButton.Enabled = !Order.Finished && !line.IsRelatedLine && !blocked;
                countButton.Enabled = !Order.Finished && !line.IsRelatedLine && !blocked;

                soldByCustomerTextView.Text = activity.GetString(Resource.String.soldbycustomer) + GetSoldByCustomer(line);
                nextValue.Text = activity.GetString(Resource.String.projectedinventory) + GetNextValue(line);

                // A projection hides the three panels as Invisible but leaves countPanelRow
                // visible. Without a projection and without oneDoc, panels are hidden by order
                // type: presale hides only the return button, credit hides the return and count
                // parts, and return also hides sales.
                if (Order.IsProjection)
                {
                    headerTextView.Text = activity.GetString(Resource.String.recommendedorder);
                    moreButton.Visibility = ViewStates.Gone;
                    returnPannel.Visibility = salesPannel.Visibility = countPannel.Visibility = ViewStates.Invisible;
                    warehouseInvTextView.Visibility = ViewStates.Gone;
                }
                else if (!activity.oneDoc)
                {
                    if (Order.OrderType == OrderType.PreSale)
                        returnButton.Visibility = ViewStates.Gone;
                    else if (Order.OrderType == OrderType.Credit)
                        returnPannel.Visibility = countPannel.Visibility = countPanelRow.Visibility = ViewStates.Gone;
                    else if (Order.OrderType == OrderType.Return)
                    {
                        returnPannel.Visibility = countPannel.Visibility = countPanelRow.Visibility = ViewStates.Gone;
                        salesPannel.Visibility = ViewStates.Gone;
                    }
                }

                var damPrev = line.Previous;
                var damDam = line.Damaged?.Qty ?? 0;
                var damRet = line.Returns?.Qty ?? 0;
                // Without a counted detail, the count falls back to the previous quantity.
                var damCount = line.Counted.OrderDetail != null ? line.Counted.Qty : line.Previous;
                var damSold = line.Sold?.Qty ?? 0;
                var damOrdered = line.Ordered?.Qty ?? 0;

                previousTextView.Text = damPrev.ToString();

                // "+" marks a button whose line part has no order detail yet. The return button
                // shows the damaged quantity.
                returnButton.Text = line.Damaged.OrderDetail != null ? damDam.ToString() : "+";
                salesButton.Text = line.Sold.OrderDetail != null ? damSold.ToString() : "+";
                countButton.Text = line.Counted.OrderDetail != null ? damCount.ToString() : "+";

                // Tags are rebound on every call because the handlers read the line part from the
                // clicked button.
                salesButton.Tag = line.Sold;
                returnButton.Tag = line.Damaged;
                moreButton.Tag = line;
                countButton.Tag = line.Counted;
                nameTV.Tag = line;

                if (newView)
                {
                    salesButton.Click += LineHandler_Click;
                    returnButton.Click += LineHandler_Click;
                    moreButton.Click += More_Click;
                    countButton.Click += CountedButton_Click;
                    nameTV.Click += ProdName_Click;
                }

                // A currentPosition of -1 means no row is highlighted. Otherwise only the matching
                // position gets the alternate background.
                if (activity.currentPosition != -1 && activity.currentPosition == position)
                    view.SetBackgroundResource(Resource.Drawable.customBackgroundLast);
                else
                    view.SetBackgroundResource(Resource.Drawable.customBackground);


                // Labels are colored when the line requires an invoice, a dump or a count.
                if (line.InvoiceRequired)
                    headerTextView.SetTextColor(activity.Resources.GetColor(Resource.Color.ExtraPropertyColor));
                else
                    headerTextView.SetTextColor(Android.Graphics.Color.Black);

                if (line.DumpRequired)
                    dumpTextView.SetTextColor(activity.Resources.GetColor(Resource.Color.ExtraPropertyColor));
                else
                    dumpTextView.SetTextColor(Android.Graphics.Color.Black);

                if (line.CountRequired)
                    countTextView.SetTextColor(activity.Resources.GetColor(Resource.Color.ExtraPropertyColor));
                else
                    countTextView.SetTextColor(Android.Graphics.Color.Black);

                var daysFor = view.FindViewById<LinearLayout>(Resource.Id.days_panel);
                // The days panel stays Invisible, keeping its space, when the client has no
                // history for this product.
                daysFor.Visibility = l.History.Count == 0 ? ViewStates.Invisible : ViewStates.Visible;

                var dayOneDate = view.FindViewById<TextView>(Resource.Id.dayOne);
                var dayOneSoldValue = view.FindViewById<TextView>(Resource.Id.dayOneSold);


                // The four slots show the four most recent history entries, with index 0 the
                // newest, as MM/dd and units sold. With only two entries, slots three and four are
                // left blank.
                dayOneDate.Text = l.History.Count > 0 ? l.History[0].Item1.ToString("MM/dd") : "";
                dayOneSoldValue.Text = l.History.Count > 0 ? l.History[0].Item2.ToString() : "";

                var dayTwoDate = view.FindViewById<TextView>(Resource.Id.dayTwo);
                var dayTwoSoldValue = view.FindViewById<TextView>(Resource.Id.dayTwoSold);

                dayTwoDate.Text = l.History.Count > 1 ? l.History[1].Item1.ToString("MM/dd") : "";
                dayTwoSoldValue.Text = l.History.Count > 1 ? l.History[1].Item2.ToString() : "";

                var dayThreeDate = view.FindViewById<TextView>(Resource.Id.dayThree);
                var dayThreeSoldValue = view.FindViewById<TextView>(Resource.Id.dayThreeSold);

                dayThreeDate.Text = l.History.Count > 2 ? l.History[2].Item1.ToString("MM/dd") : "";
                dayThreeSoldValue.Text = l.History.Count > 2 ? l.History[2].Item2.ToString() : "";

                var dayFourDate = view.FindViewById<TextView>(Resource.Id.dayFour);
                var dayFourSoldValue = view.FindViewById<TextView>(Resource.Id.dayFourSold);

                dayFourDate.Text = l.History.Count > 3 ? l.History[3].Item1.ToString("MM/dd") : "";
                dayFourSoldValue.Text = l.History.Count > 3 ? l.History[3].Item2.ToString() : "";

                return view;
            }

            /// <summary>
            /// Pairs a line with its history of date and units sold, sorted newest first by the
            /// constructor.
            /// </summary>
            class L
            {
                public LineStruct Line { get; set; }

                public List<Tuple<DateTime, float>> History { get; set; }

                public L()
                {
                    // History starts empty, so the Count checks in GetView work even when no
                    // history rows matched.
                    History = new List<Tuple<DateTime, float>>();
                }
            }
        }
    }
}
