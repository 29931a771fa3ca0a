/*
 * Turns catalog entry lines into order details and keeps the order, its inventory and the list
 * view in step. SaveOrder is the main path: for a positive quantity it creates or updates the
 * line's detail, adds free or related details from offers and product properties, and deducts
 * inventory. For a zero quantity it returns inventory and removes the detail, then recalculates
 * discounts, saves the order and inventory, and refreshes the adapter. AddToLoadOrder does a
 * simpler bulk copy of all lines and then moves to the load order template screen. The remaining
 * handlers reprice a row when its unit or free item flag changes, let the user pick or create a
 * lot, and find an existing line matching a set of attributes.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DrameTia;
using Android.Graphics;
using Android.Graphics.Drawables;
using Java.Text;
using Java.Security;
using Plugin.Media;

namespace CalbeRix
{
    public partial class CategoriesActivityNewCatalog : ElmetroScannerActivity
    {
        /// <summary>
        /// Applies one catalog line to the shared order. A quantity above zero creates or updates
        /// the line's detail; a quantity of zero or less on a line that already has a detail
        /// removes it. With zero quantity and no detail, only the discount recalculation, save and
        /// refresh at the end run.
        /// </summary>
        public void SaveOrder(OdLine line)
        {
            OrderDetail last = null;

            if (line.Qty > 0)
            {
                // Collects every detail whose inventory must be deducted at the end: any free
                // offer item created in this call, plus the line's own detail.
                List<OrderDetail> Lines = new List<OrderDetail>();

                if (line.OrderDetail == null)
                {
                    // The detail starts at quantity 0 and gets its real quantity or weight further
                    // down, after the offer and consignment handling.
                    line.OrderDetail = new OrderDetail(line.Product, 0, order);

                    order.AddDetail(line.OrderDetail);

                    line.OrderDetail.Price = line.Price;

                    // asCreditItem is screen state, so every new detail made while it is set
                    // becomes a credit, carrying the line's damaged flag.
                    if (asCreditItem)
                    {
                        line.OrderDetail.Damaged = line.Damaged;
                        line.OrderDetail.IsCredit = true;
                    }

                    if (line.Offer != null)
                    {
                        line.OrderDetail.FromOffer = true;

                        if (line.Offer.Type == OfferType.QtyQty)
                        {
                            line.OrderDetail.FromOfferType = 1;

                            // Free quantity is whole multiples of the offer minimum times the free
                            // amount, truncated by the int cast. For example, Qty 7 with
                            // MinimunQty 3 and FreeQty 1 gives mult 2 and freeQty 2.
                            int mult = (int)(line.Qty / line.Offer.MinimunQty);
                            float freeQty = mult * line.Offer.FreeQty;
                            OrderDetail freeItem = new OrderDetail(line.Offer.Product, 0, order) { Price = 0, FromOffer = true, FromOfferType = 1, UnitOfMeasure = line.UoM, ExpectedPrice = 0, Comments = string.Format(GetString(Resource.String.offer_detail), line.Offer.ToString()) };
                            // The main detail stores the free item's id, which links the two
                            // details. The free item is added to Lines so its quantity is deducted
                            // from inventory with the main detail.
                            line.OrderDetail.OfferDetFreeItem = freeItem.OrderDetailId;
                            Lines.Add(freeItem);

                            freeItem.Qty = freeQty;

                            order.AddDetail(freeItem);
                        }
                        else if (line.Offer.Type == OfferType.QtyQtyPrice)
                        {
                            line.OrderDetail.FromOfferType = 1;

                            // Same quantity rule as the QtyQty case, but here the extra item is
                            // charged at the offer's price instead of zero.
                            int mult = (int)(line.Qty / line.Offer.MinimunQty);
                            float freeQty = mult * line.Offer.FreeQty;
                            OrderDetail freeItem = new OrderDetail(line.Offer.Product, 0, order) { Price = line.Offer.Price, FromOffer = true, FromOfferType = 1, UnitOfMeasure = line.UoM, ExpectedPrice = line.Offer.Price, Comments = string.Format(GetString(Resource.String.offer_detail), line.Offer.ToString()) };
                            line.OrderDetail.OfferDetFreeItem = freeItem.OrderDetailId;
                            Lines.Add(freeItem);

                            freeItem.Qty = freeQty;

                            order.AddDetail(freeItem);
                        }
                        else if(line.Offer.Type == OfferType.QtyPrice)
                        {
                            // For a price offer the detail is not flagged as FromOffer. It is
                            // marked FromOfferPrice only when the entered price equals the
                            // client's special price exactly.
                            line.OrderDetail.FromOffer = false;
                            double offerPrice = 0;
                            if (Offer.ProductHasSpecialPriceForClient(line.Product, order.Client , out offerPrice))
                                line.OrderDetail.FromOfferPrice = line.Price == offerPrice;
                            else
                                line.OrderDetail.FromOfferPrice = false;

                            if (!line.OrderDetail.FromOfferPrice)
                            {
                                line.OrderDetail.FromOfferType = 0;
                                // The message is built from offerPrice in currency format and
                                // removed from the existing comments. When the product has no
                                // special price, offerPrice stays 0.
                                string offerMsg = string.Format("Offer:Buy at {0}.", offerPrice.ToString("C"));

                                line.OrderDetail.Comments = line.OrderDetail.Comments.Replace(offerMsg, "");
                            }
                            else
                            {
                                line.OrderDetail.FromOfferType =0;
                            }

                            
                        }
                        else
                        {
                            line.OrderDetail.FromOfferType = (int)line.Offer.Type;
                            line.OrderDetail.Comments = GetString(Resource.String.offer) + line.Offer.ToString();
                        }
                    }


                }
                else
                {
                    // An existing detail is passed with 1 before its fields are overwritten, and
                    // with -1 in the loop at the end. This brackets the update so inventory
                    // reflects only the new values.
                    order.UpdateInventory(line.OrderDetail, 1);
                }

                Lines.Add(line.OrderDetail);

                // Only one quantity field is set from line.Qty. Consignment uses ConsignmentNew,
                // weight-sold products outside presale use Weight, and all others use Qty.
                if (order.OrderType == DrameTia.OrderType.Consignment)
                {
                    line.OrderDetail.ConsignmentNew = line.Qty;
                    line.OrderDetail.ConsignmentNewPrice = line.Price;
                    line.OrderDetail.ConsignmentSet = true;
                    line.OrderDetail.ConsignmentUpdated = true;
                }
                else if (line.Product.SoldByWeight && !order.AsPresale)
                {
                    line.OrderDetail.Weight = line.Qty;
                }
                else
                    line.OrderDetail.Qty = line.Qty;

                line.OrderDetail.Price = line.Price;
                line.OrderDetail.ExpectedPrice = line.ExpectedPrice;
                if (line.UoM != null)
                    line.OrderDetail.ExpectedPrice = line.OrderDetail.ExpectedPrice * line.UoM.Conversion;
                line.OrderDetail.UnitOfMeasure = line.UoM;
                line.OrderDetail.Comments = line.Comments;
                line.OrderDetail.Lot = line.Lot;
                line.OrderDetail.IsFreeItem = line.FreeItem;
                line.OrderDetail.LotExpiration = line.LotExp;
                line.OrderDetail.DiscountType = line.DiscountType;
                line.OrderDetail.Discount = line.Discount;
                // Percentage discounts are stored as fractions, so an entry of 15 becomes 0.15.
                // Amount discounts and zero percentages are kept as entered.
                if (line.OrderDetail.DiscountType == DrameTia.DiscountType.Percentage && line.OrderDetail.Discount > 0)
                {
                    line.OrderDetail.Discount = line.OrderDetail.Discount / 100;
                }

                // Related items are used by default except on consignment orders. A client
                // property USERELATED set to NO or 0, in any case, turns them off. Credit lines
                // also turn them off unless Config.AddRelatedItemInCredit is set.
                bool useRelated = order.OrderType != OrderType.Consignment;
                if (order.Client.ExtraProperties != null)
                {
                    var prop = order.Client.ExtraProperties.FirstOrDefault(x => x.Item1.ToUpperInvariant() == "USERELATED");
                    if (prop != null)
                    {
                        if (prop.Item2.ToUpperInvariant() == "NO" || prop.Item2.ToUpperInvariant() == "0")
                            useRelated = false;
                    }

                }
                if (useRelated && line.IsCredit && !Config.AddRelatedItemInCredit)
                    useRelated = false;
                
                
                
                // The string form of the extra properties is checked for content before the tuple
                // list is walked.
                if (useRelated && line.OrderDetail.Product.ExtraPropertiesAsString.Length > 0)
                {
                    foreach (var tuple in line.OrderDetail.Product.ExtraProperties)
                    {
                        if (tuple.Item1.ToLowerInvariant() == "relateditem")
                        {
                            // A RelatedOrderDetail of 0 means no related detail exists yet.
                            // Otherwise the existing related detail only gets its quantity synced
                            // to the main detail.
                            if (line.OrderDetail.RelatedOrderDetail == 0)
                            {
                                var relatedProduct = Product.Find(Convert.ToInt32(tuple.Item2), true);

                                if (relatedProduct == null)
                                {
                                    Logger.CreateLog("Related item of product " + Convert.ToInt32(tuple.Item2) + " was not found");
                                    this.DisplayDialog(GetString(Resource.String.atention), GetString(Resource.String.no_related_item));
                                    // Returning here skips the rest of the method, including the
                                    // inventory deduction, the save and the list refresh. The main
                                    // detail may already have been added to the order.
                                    return;
                                }

                                // The related detail takes the line's quantity. It is priced at
                                // the related product's PriceLevel0, scaled by the line's unit
                                // when one is set.
                                var relatedDetail = new OrderDetail(relatedProduct, line.Qty, order);

                                relatedDetail.Price = relatedProduct.PriceLevel0;
                                relatedDetail.IsCredit = line.OrderDetail.IsCredit;
                                relatedDetail.Damaged = line.OrderDetail.Damaged;

                                relatedDetail.ExpectedPrice = relatedDetail.Price;

                                relatedDetail.FromOffer = false;
                                relatedDetail.Substracted = true;

                                if (line.UoM != null)
                                {
                                    relatedDetail.UnitOfMeasure = line.UoM;
                                    relatedDetail.Price = relatedProduct.PriceLevel0 * line.UoM.Conversion;
                                }

                                // A DEFAULT_LOT property on the related product, matched
                                // case-sensitively, supplies its lot.
                                var relatedLot = relatedProduct.ExtraProperties.FirstOrDefault(x => x.Item1 == "DEFAULT_LOT");
                                if (relatedLot != null)
                                {
                                    relatedDetail.Lot = relatedLot.Item2;
                                }

                                order.AddDetail(relatedDetail);

                                line.OrderDetail.RelatedOrderDetail = relatedDetail.OrderDetailId;
                            }
                            else
                            {
                                // First throws InvalidOperationException if no detail in the order
                                // has the stored related id.
                                var oDetail = order.Details.First(x => x.OrderDetailId == line.OrderDetail.RelatedOrderDetail);
                                oDetail.Qty = line.OrderDetail.Qty;
                            }
                        }
                    }
                }
                // Independent related products come from non-visible fields. They are created only
                // once per detail and are never resynced on later saves.
                if (line.OrderDetail.Product.NonVisibleExtraFieldsAsString.Length > 0)
                {
                    foreach (var tuple in line.OrderDetail.Product.NonVisibleExtraFields)
                    {
                        if (tuple.Item1.ToLowerInvariant() == "independentrelated")
                        {
                            // Any exception in this block, such as a non-numeric id from
                            // Convert.ToInt32, is logged and the loop moves on.
                            try
                            {
                                if (line.OrderDetail.RelatedOrderDetail == 0)
                                {
                                    int relatedProductId = Convert.ToInt32(tuple.Item2);
                                    var relatedProduct = Product.Products.FirstOrDefault(x => x.ProductId == relatedProductId);

                                    // Unlike the relateditem case above, the quantity here comes
                                    // from the detail, which was just set from the line unless the
                                    // value went to Weight or the consignment fields.
                                    var relatedDetail = new OrderDetail(relatedProduct, line.OrderDetail.Qty, order);

                                    relatedDetail.Price = relatedProduct.PriceLevel0;
                                    relatedDetail.IsCredit = line.OrderDetail.IsCredit;
                                    relatedDetail.Damaged = line.OrderDetail.Damaged;

                                    relatedDetail.ExpectedPrice = relatedDetail.Price;

                                    relatedDetail.FromOffer = false;
                                    relatedDetail.Substracted = true;

                                    if (line.OrderDetail.UnitOfMeasure != null)
                                    {
                                        relatedDetail.UnitOfMeasure = line.OrderDetail.UnitOfMeasure;
                                        relatedDetail.Price = relatedProduct.PriceLevel0 * line.OrderDetail.UnitOfMeasure.Conversion;
                                    }

                                    var relatedLot = relatedProduct.ExtraProperties.FirstOrDefault(x => x.Item1 == "DEFAULT_LOT");
                                    if (relatedLot != null)
                                    {
                                        relatedDetail.Lot = relatedLot.Item2;
                                    }

                                    order.AddDetail(relatedDetail);

                                    line.OrderDetail.RelatedOrderDetail = relatedDetail.OrderDetailId;
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.CreateLog(ex.ToString());
                            }

                        }
                    }
                }

                line.OrderDetail.ReasonId = line.ReasonId;

                last = line.OrderDetail;


                // Inventory is deducted for the main detail and any free item created in this
                // call. Related details added to the order are not in Lines.
                foreach (OrderDetail item in Lines)
                {
                    order.UpdateInventory(item, -1);
                }

                line.OrderDetail.CalculateOfferDetail();
            }
            else if (line.OrderDetail != null)
            {
                // Inventory is returned before the quantity is zeroed, so the detail still holds
                // its old amount at that call.
                order.UpdateInventory(line.OrderDetail, 1);

                line.OrderDetail.Qty = 0;

                line.OrderDetail.CalculateOfferDetail();

                // When delivery reasons are kept per line on a delivery order, the zero-quantity
                // detail stays in the order and the line keeps its reference.
                if (!(Config.DeliveryReasonInLine && order.IsDelivery))
                {
                    order.RecalculateDiscounts();
                    order.DeleteDetail(line.OrderDetail, true);
                }   

                bool useRelated = order.OrderType != OrderType.Consignment;
                if (order.Client.ExtraProperties != null)
                {
                    var prop = order.Client.ExtraProperties.FirstOrDefault(x => x.Item1.ToUpperInvariant() == "USERELATED");
                    if (prop != null)
                    {
                        if (prop.Item2.ToUpperInvariant() == "NO" || prop.Item2.ToUpperInvariant() == "0")
                            useRelated = false;
                    }

                }
                if (useRelated && line.IsCredit && !Config.AddRelatedItemInCredit)
                    useRelated = false;

                // The related detail is removed only under the same useRelated rules applied when
                // it was added.
                if (useRelated && line.OrderDetail.RelatedOrderDetail > 0)
                {
                    var oDetail = order.Details.First(x => x.OrderDetailId == line.OrderDetail.RelatedOrderDetail);
                    order.DeleteDetail(oDetail, true);
                }

                if (!(Config.DeliveryReasonInLine && order.IsDelivery))
                    line.OrderDetail = null;
            }

            // Discounts are recalculated for every path before the order and inventory are
            // written. After that the adapter redraws the catalog rows.
            if (Config.Simone)
                order.SimoneCalculateDiscount();
            else
                order.RecalculateDiscounts();
            order.Save();

            DataAccessEx.SaveInventory();

            adapter.NotifyDataSetChanged();
        }


        /// <summary>
        /// Copies every catalog line into the order without offer, related item or inventory
        /// handling. It then clears this screen's saved state and temp file and returns to the load
        /// order template screen.
        /// </summary>
        private void AddToLoadOrder()
        {
            RecordGAEvent("AddButton_Click Product Catalog");

            OrderDetail last = null;

            // last ends as the detail of the final positive-quantity line in iteration order. The
            // next screen receives its id, or 0 if no line had a quantity.
            foreach (var item in products)
            {
                foreach (var line in item.Values)
                {
                    if (line.Qty > 0)
                    {
                        if (line.OrderDetail == null)
                        {
                            line.OrderDetail = new OrderDetail(line.Product, 0, order);

                            order.AddDetail(line.OrderDetail);
                        }

                        line.OrderDetail.Qty = line.Qty;
                        line.OrderDetail.Price = line.Price;
                        line.OrderDetail.UnitOfMeasure = line.UoM;
                        line.OrderDetail.Comments = line.Comments;
                        line.OrderDetail.Lot = line.Lot;

                        last = line.OrderDetail;
                    }
                    else if (line.OrderDetail != null)
                    {
                        // Lines at zero that have a detail are dropped from the order.
                        order.DeleteDetail(line.OrderDetail, true);
                    }
                }
            }

            order.Save();

            DataAccessEx.SaveInventory();

            // The saved state for this activity and the temp file are removed so the catalog does
            // not restore these entries when reopened.
            var state = ActivityState.GetState(this.GetType().FullName);

            if (state != null)
            {
                ActivityState.RemoveState(state);
            }

            if (File.Exists(tempFile))
            {
                File.Delete(tempFile);
            }

            var nextActivity = typeof(NewLoadOrderTemplateActivity);
            var newTempIntent = new Intent(this, nextActivity);
            // States above the template activity are dropped, and ClearTop brings an existing
            // template activity to the front instead of stacking a new one.
            ActivityState.RemoveStatesUntilGetType(nextActivity.FullName);
            newTempIntent.AddFlags(ActivityFlags.ClearTop);

            if (last != null)
                newTempIntent.PutExtra("lastDetail", last.OrderDetailId);
            else
                newTempIntent.PutExtra("lastDetail", 0);

            StartActivity(newTempIntent);
        }

        /// <summary>
        /// Reprices a row when its unit spinner changes. The new price is written into the row's
        /// price field and the unit is stored on the row tag.
        /// </summary>
        void UoM_ItemSelected(object sender, AdapterView.ItemSelectedEventArgs e)
        {
            RecordGAEvent("UoM_ItemSelected Product Catalog");

            Spinner spinner = (Spinner)sender;
            var t2 = (T2)spinner.Tag;
            // When UpdatePrice is false, one selection event is consumed without repricing and the
            // flag is set true, so only later user changes reprice.
            if (!t2.UpdatePrice)
            {
                t2.UpdatePrice = true;
                return;
            }

            double unitPrice = 0;
            // If the price text is missing, unparsable or zero, unitPrice stays 0 and the row is
            // left as is. Vendors are never repriced here.
            if (t2.Price != null)
                double.TryParse(t2.Price.Text, out unitPrice);

            if (t2.Price != null && !isVendor && unitPrice != 0)
            {
                string selectedUnit = spinner.GetItemAtPosition(e.Position).ToString();
                UnitOfMeasure selectedUoM = null;
                // First throws if no unit with this name exists in the product's unit family.
                selectedUoM = UnitOfMeasure.List.First(x => x.Name == selectedUnit && x.FamilyId == t2.Line.Product.UoMFamily);

                // The client's QtyPrice offer for this product is found first. If the offer names
                // a unit that is not in the unit list, nothing changes.
                Offer CurrentOffer = order.Client.AvailableOffers.Where(x => x.Type == OfferType.QtyPrice && x.ProductId == t2.Line.Product.ProductId).FirstOrDefault();
               
                if ( CurrentOffer != null)
                {
                    UnitOfMeasure offerUnit = null;
                    offerUnit = UnitOfMeasure.List.FirstOrDefault(x => x.Id == CurrentOffer.UnitOfMeasureId);

                    if (offerUnit == null)
                        return;    
                  
                    if (selectedUoM.Id != offerUnit.Id)
                    {
                        // When the chosen unit differs from the offer's unit, the regular price is
                        // rounded first and then multiplied. For example, 1.234 at Round 2 with a
                        // conversion of 12 gives 1.23 × 12 = 14.76.
                        var newUnitPrice = Math.Round(Product.GetPriceForProduct(t2.Line.Product, order, t2.Line.IsCredit, t2.Line.Damaged, asPresale : true), Config.Round);

                        newUnitPrice = newUnitPrice * selectedUoM.Conversion;
                        t2.Price.Text = newUnitPrice.ToString();
                        t2.UoM = selectedUoM;
                    }
                    else
                    {
                        // Choosing the offer's own unit restores the offer price as is, with no
                        // conversion applied.
                        t2.Price.Text = CurrentOffer.Price.ToString();
                        t2.UoM = selectedUoM;
                    }
                }
                else
                {
                    double newUnitPrice = 0;
                    if (t2.Line.Offer != null && t2.Line.Offer.Type == OfferType.QtyPrice)
                    {
                        // Without a client offer, a QtyPrice offer on the line is scaled to the
                        // chosen unit. Otherwise the regular price is used; in both cases rounding
                        // is applied after the conversion.
                        newUnitPrice = Math.Round(t2.Line.Offer.Price * selectedUoM.Conversion, Config.Round);
                    }
					else
					{
                        newUnitPrice = Math.Round(Product.GetPriceForProduct(t2.Line.Product, order, t2.Line.IsCredit, t2.Line.Damaged, asPresale: true) * selectedUoM.Conversion, Config.Round);
					}

                    t2.Price.Text = newUnitPrice.ToString();
                    t2.UoM = selectedUoM;
                }
            }
        }

        /// <summary>
        /// Toggles a row between free and priced. Checking it zeroes and locks the price field;
        /// unchecking it restores a price and unlocks the field.
        /// </summary>
        void FreeItemClicked(object sender, EventArgs e)
        {
            RecordGAEvent("FreeItemClicked Product Catalog");

            try
            {
                CheckBox cb = sender as CheckBox;
                var t2 = (T2)cb.Tag;

                if (cb.Checked)
                {
                    t2.Price.Text = 0.ToString();
                    t2.Price.Enabled = false;
                }
                else
                {
                    // The line's own price is used when positive, otherwise its expected price.
                    // This is scaled by the row's unit, so an expected price of 2 with a
                    // conversion of 6 shows 12.
                    double price = 0;
                    if (t2.Line.Price > 0)
                        price = t2.Line.Price;
                    else
                        price = t2.Line.ExpectedPrice;
                    if (t2.UoM != null)
                    {
                        var newPrice = Math.Round(price * t2.UoM.Conversion, Config.Round);
                        t2.Price.Text = newPrice.ToString();
                    }
                    else
                    {
                        t2.Price.Text = price.ToString();
                    }
                    t2.Price.Enabled = true;
                }
            }
            catch (Exception ex)
            {
                Logger.CreateLog(ex);
            }

        }

        /// <summary>
        /// Lets the user pick an existing truck inventory lot for the row or create a new one. The
        /// chosen lot and its expiration are written back to the row's controls.
        /// </summary>
        protected void ProductLotButton_Click(object sender, EventArgs e)
        {
            var t2 = (T3)((Button)sender).Tag;

            // Lots are sorted by expiration ascending, so the soonest to expire come first. Lots
            // with a MinValue expiration sort to the top and show no date.
            var availableLots = new List<TruckInventory>(t2.Line.Product.ProductInv.TruckInventories).OrderBy(x => x.Expiration).ToList();

            List<string> strLots = availableLots.Select(x => GetString(Resource.String.lot) + x.Lot + (x.Expiration != DateTime.MinValue ? "    Exp: " + x.Expiration.ToShortDateString() : string.Empty) + "\n" + GetString(Resource.String.on_hand) + x.CurrentQty.ToString()).ToList();

            AlertDialog.Builder builder = new AlertDialog.Builder(this);
            builder.SetTitle(GetString(Resource.String.select_a_lot));
            int which = -1;

            // The new lot option is inserted at index 0. Dialog position k therefore maps to
            // availableLots[k - 1].
            strLots.Insert(0, GetString(Resource.String.new_string));
            which = 0;

            // which is captured by both lambdas, so the OK handler sees the latest selection. It
            // starts at 0, which means new lot when the user presses OK without choosing.
            builder.SetSingleChoiceItems(strLots.ToArray(), which, (s1, e1) =>
            {
                which = e1.Which;
            });

            builder.SetCancelable(false);
            builder.SetPositiveButton(GetString(Resource.String.ok), (s2, e2) =>
            {

                if (which > -1)
                {
                    if (which == 0) // add a new lot
                    {
                        AddNewLot(t2.Line.Product, availableLots, t2);
                    }
                    else
                    {
                        t2.LotButton.Text = availableLots[which - 1].Lot;

                        if (t2.Expiration != null)
                        {
                            t2.Expiration.Text = availableLots[which - 1].Expiration.ToShortDateString();
                            // The expiration is also kept as ticks in the tag, matching how
                            // AddNewLot stores it.
                            t2.Expiration.Tag = availableLots[which - 1].Expiration.Ticks;
                        }
                    }
                }
            });

            builder.SetNegativeButton(GetString(Resource.String.cancel), (s3, e3) =>
            {
            });

            var dialog = builder.Create();
            dialog.Show();
        }

        /// <summary>
        /// Shows a dialog for entering a new lot name and, when lot expiration is enabled, its
        /// date. On OK the values are written to the row's lot button and expiration field.
        /// </summary>
        void AddNewLot(Product product, List<TruckInventory> availableLots, T3 t2)
        {
            AlertDialog.Builder builder = new AlertDialog.Builder(this);
            builder.SetTitle(product.Name);

            LayoutInflater inflater = LayoutInflater.From(this);
            View dialogView = inflater.Inflate(Resource.Layout.lot_dialog, null);

            EditText edit1 = dialogView.FindViewById<EditText>(Resource.Id.lotET);
            edit1.SetSelectAllOnFocus(true);

            Button datePicker = dialogView.FindViewById<Button>(Resource.Id.dateBt);
            // The date button's tag holds the chosen date as ticks. MinValue means no date has
            // been picked yet; DatePicker_Click updates it.
            datePicker.Tag = DateTime.MinValue.Ticks;
            datePicker.Click += DatePicker_Click;

            LinearLayout expLayout = dialogView.FindViewById<LinearLayout>(Resource.Id.expLayout);
            expLayout.Visibility = Config.UseLotExpiration ? ViewStates.Visible : ViewStates.Gone;

            edit1.RequestFocus();

            builder.SetView(dialogView);

            // AlertDialog buttons dismiss the dialog, so a validation failure shows a message but
            // the entry dialog is already closed. The row's lot is not changed in that case.
            builder.SetPositiveButton(GetString(Resource.String.ok), (sender1, e1) =>
            {
                if (string.IsNullOrEmpty(edit1.Text))
                {
                    this.DisplayDialog(GetString(Resource.String.app_name), GetString(Resource.String.lot_empty));
                    return;
                }

                // The duplicate check compares the typed text against the row's existing truck
                // inventory lots.
                var repeated = availableLots.FirstOrDefault(x => x.Lot == edit1.Text);
                if (repeated != null)
                {
                    this.DisplayDialog(GetString(Resource.String.app_name), GetString(Resource.String.lot_exists));
                    return;
                }

                // The stored lot is the lowercased text.
                string lot = edit1.Text.ToLowerInvariant();
                DateTime exp = new DateTime((long)datePicker.Tag);
                // A missing date is rejected only when lot expiration is in use. Otherwise a
                // MinValue date is written to the expiration field if the row has one.
                if (exp == DateTime.MinValue && Config.UseLotExpiration)
                {
                    this.DisplayDialog(GetString(Resource.String.app_name), "You must enter an expiration date");
                    return;
                }

                t2.LotButton.Text = lot;

                if (t2.Expiration != null)
                {
                    t2.Expiration.Text = exp.ToShortDateString();
                    t2.Expiration.Tag = exp.Ticks;
                }
            });

            builder.SetNegativeButton(GetString(Resource.String.cancel), (sender1, e1) =>
            {
            });

            builder.SetCancelable(false);
            var dialog = builder.Create();
            dialog.Show();
            // Setting the soft input mode after Show keeps the keyboard open for typing the lot
            // name.
            dialog.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);
        }

        /// <summary>
        /// Opens a date picker seeded from the button's stored ticks, or today when none is set.
        /// The picked date is written back to the button's text and tag.
        /// </summary>
        private void DatePicker_Click(object sender, EventArgs e)
        {
            Button button = sender as Button;

            DateTime start = new DateTime((long)button.Tag);
            if (start == DateTime.MinValue)
                start = DateTime.Today;

            DatePickerDialogFragment frag = new DatePickerDialogFragment(this, start);

            frag.DateSet += (sender1, e1) =>
            {
                // The fragment raises DateSet with the chosen DateTime as the sender.
                DateTime date = (DateTime)sender1;
                button.Text = date.ToShortDateString();
                button.Tag = date.Ticks;
            };

            frag.Show(FragmentManager, null);
        }

        /// <summary>
        /// Returns the first catalog line in the adapter that matches all given attributes, or null
        /// if none does.
        /// </summary>
        private OdLine GetSimilar(Product p, double price, string lot, UnitOfMeasure uom, bool freeItem, bool damaged, int reasonId)
        {
            List<OdLine> alllines = new List<OdLine>();

            foreach (var item in adapter.Source)
            {
                foreach (var catalog in item.Products)
                {
                    alllines.AddRange(catalog.Values);
                }
            }

            // Prices match when equal after rounding to two decimals, so 1.004 and 1.00 both count
            // as 1.00. Units match when both are null or both have the same Id.
            OdLine line = alllines.FirstOrDefault(x =>
                    x.Product.ProductId == p.ProductId
                    && Math.Round(x.Price, 2) == Math.Round(price, 2)
                    && x.Lot == lot
                    && ((x.UoM != null && uom != null && x.UoM.Id == uom.Id) || (x.UoM == null && uom == null))
                    && x.FreeItem == freeItem
                    && x.Damaged == damaged
                    && x.ReasonId == reasonId
                );

            return line;
        }
    }
}
