/*
 * Binds each entry of the adapter's Lines list to a row view for the previously ordered products
 * screen and turns taps on that row into order edits. GetView fills one combined layout; GetView_
 * fills a delivery or presales layout picked from the order type. Both bind product, unit of
 * measure, lot, on-hand stock, the earlier order and prices, and color them by credit status,
 * special price and stock. Both also decide whether the quantity button is enabled, and store a T
 * on the row and on the button as their Tag. The click handlers read that T back to open
 * AddItemActivity, scan-check the item or fall through to RestOfTheAddDialog.
 */
using System;
using System.Linq;
using System.Text;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Opengl;
using Android.OS;
using Android.Runtime;
using Android.Text;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using DrameTia;
using System.Globalization;
using static DrameTia.DataAccess;

namespace CalbeRix
{
    public partial class PreviouslyOrderedTemplateActivity : TemplateActivity
    {
        partial class ListAdapter : ElmeTroTemplateAdapter
        {
			/// <summary>
			/// Alternate binder that uses a separate layout for delivery orders and for presales,
			/// rather than the single layout used by GetView.
			/// </summary>
			public View GetView_(int position, View convertView, ViewGroup parent)
			{
				var lightBlue = new Color(255, 140, 0);

				// Must be read before convertView is replaced by a new inflation; AssignEvents
				// relies on it so that only fresh views get click handlers.
				bool newOne = convertView == null;

				int layoutId = 0;
				// A layout id of 0 means no delivery layout was chosen, so the presales row is
				// used as the fallback.
				if (Order.IsDelivery)
					layoutId = Resource.Layout.previouslyorderedtemplaterow;

				if (layoutId == 0)
					layoutId = Resource.Layout.previouslyorderedtemplaterowPresales;

				var e = convertView ?? activity.LayoutInflater.Inflate(layoutId, parent, false);

				var productName = e.FindViewById<TextView>(Resource.Id.productName);
				var initialQty = e.FindViewById<TextView>(Resource.Id.initialQty);
				var orderedDate = e.FindViewById<TextView>(Resource.Id.orderedDate);
				var orderedQty = e.FindViewById<TextView>(Resource.Id.orderedQty);
				var weekUsage = e.FindViewById<TextView>(Resource.Id.weekUsage);
				var price = e.FindViewById<TextView>(Resource.Id.price);
				var onHand = e.FindViewById<TextView>(Resource.Id.onHand);
				var lot = e.FindViewById<TextView>(Resource.Id.lot);
				var extraRow = e.FindViewById<LinearLayout>(Resource.Id.extraRow);
				var extraExpRow = e.FindViewById<LinearLayout>(Resource.Id.extraExpRow);
				var uomTop = e.FindViewById<TextView>(Resource.Id.uomTop);
				var extraUomRow = e.FindViewById<LinearLayout>(Resource.Id.extraUomRow);

				// orderedDate is hidden together with price because further down it is filled with
				// the previous order's price.
				if (Config.HidePriceInTransaction)
				{
					orderedDate.Visibility = ViewStates.Gone;
					price.Visibility = ViewStates.Gone;
				}

				// Invisible rather than Gone keeps the row's width layout stable while hiding the
				// stock figure.
				if (Config.HideProdOnHand)
					onHand.Visibility = ViewStates.Invisible;

				var line = Lines[position];

				if (line.OrderDetail != null && line.OrderDetail.UnitOfMeasure != null)
				{
					var uomColor = lightBlue;
					uomTop.SetTextColor(uomColor);
					uomTop.Text = activity.GetString(Resource.String.uom_) + line.OrderDetail.UnitOfMeasure.Name;
				}
				else
					uomTop.Text = string.Empty;

				// When the line carries its own unit of measure it overwrites the label taken from
				// the order detail, so line.UoM wins.
				if (line.UoM != null)
				{
					var uomColor = lightBlue;
					uomTop.SetTextColor(uomColor);
					uomTop.Text = activity.GetString(Resource.String.uom_) + line.UoM.Name;
				}

				var ordered = e.FindViewById<Button>(Resource.Id.SSButton);
				// The same T goes on the button and on the row, so both click handlers can recover
				// the bound line and position from the sender alone.
				var t = new T { PriceLabel = price, Line = line, Ordered = ordered, OnHand = onHand, InitialQty = initialQty, Position = position, FreeItem = line.FreeItem };
				ordered.Tag = t;

				e.Tag = t;
				AssignEvents(newOne, e, ordered);

				var isPres = false;

				if (line.OrderDetail != null)
				{

					// A detail whose id is in RelatedLines is treated as related; unless
					// Config.AllowEditRelated is set, this later disables the quantity button.
					isPres = RelatedLines.Any(x => x == line.OrderDetail.OrderDetailId);
				}

				productName.Text = line.Product.Name;

				if (line.OrderDetail != null && !string.IsNullOrEmpty(line.OrderDetail.Lot))
				{
					lot.Text = activity.GetString(Resource.String.lotcolon) + line.OrderDetail.Lot;
				}
				else
				{
					lot.Text = string.Empty;
				}

				var onHandQty = GetCurrentInventory(line);

				onHand.Text = activity.GetString(Resource.String.onhand) + onHandQty.ToString();

				// Zero or negative stock is shown in red, so an oversold product such as -3 stands
				// out.
				if (onHandQty <= 0)
				{
					onHand.SetTextColor(Color.Red);
				}
				else
				{
					onHand.SetTextColor(new Color(1, 124, 186));
				}

				// A new product has no earlier order, so every history field is blanked; recycled
				// views would otherwise show the previous row's values.
				if (line.NewProduct)
				{
					initialQty.Text = string.Empty;

					if (orderedQty != null)
						orderedQty.Text = string.Empty;

					orderedDate.Text = string.Empty;
					weekUsage.Text = string.Empty;
				}
				else
				{
					// In this layout initialQty first shows the earlier order date; it is
					// overwritten further down when the layout has no orderedQty view and the line
					// has a detail.
					initialQty.Text = activity.GetString(Resource.String.orderedDate) + line.PreviousOrderedDate;

					string uomName = line.PreviousUnitOfMeasure != null ? " " + line.PreviousUnitOfMeasure.Name : string.Empty;

					// orderedQty is checked for null throughout because one of the two row layouts
					// may not contain it.
					if (orderedQty != null)
						orderedQty.Text = activity.GetString(Resource.String.orderedQtyColon) + line.PreviousOrderedQty.ToString(System.Globalization.CultureInfo.CurrentCulture) + uomName;

					orderedDate.Text = activity.GetString(Resource.String.priceTitle) + line.PreviousOrderedPrice.ToString("C", System.Globalization.CultureInfo.CurrentCulture);
					weekUsage.Text = activity.GetString(Resource.String.weekUsage) + line.PerWeek.ToString(System.Globalization.CultureInfo.CurrentCulture);
				}

				if (line.OrderDetail != null && line.OrderDetail.IsCredit)
				{
					// Credit lines show a negated price, e.g. a Price of 5 is shown as the current
					// culture's currency form of -5.
					price.Text = activity.GetString(Resource.String.price) + (line.Price * -1).ToString("C", System.Globalization.CultureInfo.CurrentCulture);
				}
				else
				{
					price.Text = activity.GetString(Resource.String.price) + line.Price.ToString("C", System.Globalization.CultureInfo.CurrentCulture);
				}

				bool hasDiffPrice = false;

				// Only the hasDiffPrice flag from this call is used here: it sets
				// IsPriceFromSpecial and, when true, replaces the line's comments with the
				// promotion name.
				var priceFromProduct = DrameTia.Product.GetPriceForProduct(line.Product, Order, out hasDiffPrice, false, false, line.UoM);

				line.IsPriceFromSpecial = hasDiffPrice;
				
				if (hasDiffPrice)
				{
					line.Comments = DrameTia.Offer.ReturnOfferPromoName(line.Product, Order.Client, line.UoM);
				}

				if (line.IsPriceFromSpecial)
				{
					price.SetTextColor(Color.Green);
				}
				else
				{
					price.SetTextColor(new Color(1, 124, 186));
				}


				// The button shows the detail's weight for sold-by-weight products and its
				// quantity otherwise; "+" marks a product not yet on the order.
				if (line.OrderDetail != null)
				{
					if (line.Product.SoldByWeight)
						ordered.Text = line.OrderDetail.Weight.ToString(System.Globalization.CultureInfo.CurrentCulture);
					else
						ordered.Text = line.OrderDetail.Qty.ToString(System.Globalization.CultureInfo.CurrentCulture);
				}
				else
					ordered.Text = "+";

				// This replaces the weekly usage text set earlier with the per-week label, or
				// hides the view when usage is zero.
				if (line.PerWeek > 0)
				{
					weekUsage.Text = activity.GetString(Resource.String.perWeek) + line.PerWeek.ToString(System.Globalization.CultureInfo.CurrentCulture);
					weekUsage.Visibility = ViewStates.Visible;
				}
				else
				{
					weekUsage.Visibility = ViewStates.Invisible;
				}

				DrameTia.Order order = activity.order;

				// For credit lines the ordered-quantity slot is reused to tell damaged returns
				// from good ones.
				if (line.OrderDetail != null && line.OrderDetail.IsCredit)
				{
					if (orderedQty != null)
						orderedQty.Text = line.OrderDetail.Damaged ? activity.GetString(Resource.String.damagedORcolon) : activity.GetString(Resource.String.goodOrderedColon);
				}

				// Reset first because a recycled view may still carry red from another row.
				initialQty.SetTextColor(new Color(1, 124, 186));

				// Only in the layout without orderedQty: shows the originally ordered amount, in
				// red when it differs from Qty, e.g. ordered 10 but 8 on the detail.
				if (orderedQty == null && line.OrderDetail != null)
				{
					initialQty.Text = activity.GetString(Resource.String.orderedItem) + line.OrderDetail.Ordered.ToString();
					
					if (line.OrderDetail.Ordered != line.OrderDetail.Qty)
					{
						initialQty.SetTextColor(Color.Red);
					}
				}
				
				// The extra row is collapsed only when both the unit-of-measure text and the lot
				// text are empty.
				if ((uomTop.Text.Length > 0) || (lot.Text.Length > 0))
					extraUomRow.Visibility = ViewStates.Visible;
				else
					extraUomRow.Visibility = ViewStates.Gone;

				// Credit lines get one color across all fields. The else branch resets the other
				// fields but leaves price and onHand, so their colors from the special-price and
				// stock checks stay.
				if (line.OrderDetail != null && line.OrderDetail.IsCredit)
				{
				    var orangeColor = lightBlue;

					if (productName != null)
					{
						productName.SetTextColor(orangeColor);
					}

					if (initialQty != null)
					{
						initialQty.SetTextColor(orangeColor);
					}

					if (orderedQty != null)
					{
						orderedQty.SetTextColor(orangeColor);
					}

					if (orderedDate != null)
					{
						orderedDate.SetTextColor(orangeColor);
					}

					if (weekUsage != null)
					{
						weekUsage.SetTextColor(orangeColor);
					}

					if (price != null)
					{
						price.SetTextColor(orangeColor);
					}

					if (onHand != null)
					{
						onHand.SetTextColor(orangeColor);
					}
				}
				else
				{
					var white = new Color(1, 124, 186);

					if (productName != null)
					{
						productName.SetTextColor(white);
					}

					if (initialQty != null)
					{
						initialQty.SetTextColor(white);
					}

					if (orderedQty != null)
					{
						orderedQty.SetTextColor(white);
					}

					if (orderedDate != null)
					{
						orderedDate.SetTextColor(white);
					}

					if (weekUsage != null)
					{
						weekUsage.SetTextColor(white);
					}
				}

				// With delivery scanning on in a delivery, the button shows scan status; with
				// scanning off, the row is highlighted if it is the activity's current position.
				// With scanning on outside delivery, neither background is set.
				if (Config.DeliveryScanning && activity.isDelivery)
				{
					if (line.OrderDetail != null && line.OrderDetail.DeliveryScanningChecked)
						ordered.SetBackgroundColor(Color.ForestGreen);
					else
						ordered.SetBackgroundColor(Color.LightGray);
				}
				else if (!Config.DeliveryScanning)
				{
					if (activity.currentPosition != -1 && activity.currentPosition == position)
						e.SetBackgroundColor(Config.BlueColor);
					else
						e.SetBackgroundColor(Color.White);
				}

				// For sold-by-weight presale lines, the button shows the quantity and the usage
				// view shows total weight, e.g. product weight 2.5 times Qty 4 gives 10.
				if (line.Product.SoldByWeight && order.AsPresale && line.OrderDetail != null)
				{
					double weight = line.OrderDetail.Product.Weight * line.OrderDetail.Qty;
					ordered.Text = line.OrderDetail.Qty.ToString();
					weekUsage.Text = activity.GetString(Resource.String.weightColon) + weight.ToString();
					weekUsage.Visibility = ViewStates.Visible;
				}
				
				// A locked order always disables the button; related lines are also disabled
				// unless editing them is allowed.
				if (Config.AllowEditRelated)
					ordered.Enabled = !Order.Locked();
				else
					ordered.Enabled = !isPres && !Order.Locked();

				// Within this guard the second test reduces to Price <= 0. The button is disabled
				// for offer lines with no positive price, and for lines another detail points at
				// through OfferDetFreeItem.
				if (line.OrderDetail != null && line.OrderDetail.FromOffer)
				{
					if (order.Details.FirstOrDefault(x => x.OfferDetFreeItem == line.OrderDetail.OrderDetailId) != null
						|| (line.OrderDetail != null && line.OrderDetail.FromOffer && line.OrderDetail.Price <= 0 || line.OrderDetail.Price < 0))
						ordered.Enabled = false;
				}

				return e;
			}

			/// <summary>
			/// Main binder used by the list: one layout for all order types, with the extra row,
			/// price list and comment shown or hidden per line.
			/// </summary>
			public override View GetView(int position, View convertView, ViewGroup parent)
			{
				bool newOne = convertView == null;
				int layoutId = Resource.Layout.List_Item_Ssproductdetailsph_template_mold_new;
				var e = convertView ?? activity.LayoutInflater.Inflate(layoutId, parent, false);
				var productName = e.FindViewById<TextView>(Resource.Id.productName);
				var uoMName = e.FindViewById<TextView>(Resource.Id.uomName);

				var lotOnHand = e.FindViewById<TextView>(Resource.Id.lotOnHand);

				var price = e.FindViewById<TextView>(Resource.Id.price);
				var damagedOrderedQty = e.FindViewById<TextView>(Resource.Id.damagedOrderedQty);

				var onHand = e.FindViewById<TextView>(Resource.Id.onHand);
                var orderedQtyPkg = e.FindViewById<TextView>(Resource.Id.orderedQtyPkg);


                var earlierOrder = e.FindViewById<TextView>(Resource.Id.earlierOrder);
				var ordered = e.FindViewById<Button>(Resource.Id.check);
				var priceList = e.FindViewById<TextView>(Resource.Id.priceList);
				var weekUsage = e.FindViewById<TextView>(Resource.Id.weekUsage);
				var extraRow = e.FindViewById<LinearLayout>(Resource.Id.extraRow);
                var autorel = e.FindViewById<TextView>(Resource.Id.autorel);
                var comment = e.FindViewById<TextView>(Resource.Id.comment);

                if (Config.HidePriceInTransaction)
				{
					price.Visibility = ViewStates.Gone;
				}

				if (Config.HideProdOnHand)
					onHand.Visibility = ViewStates.Invisible;

				// GetCurrentInventory returns stock already divided into the line's unit of
				// measure and rounded.
				var line = Lines[position];

				double onhandQty = GetCurrentInventory(line);

				productName.Text = line.Product.Name;
				uoMName.Text = line.UoM != null ? activity.GetString(Resource.String.uom_) + line.UoM.Name : "";
				lotOnHand.Text = !string.IsNullOrEmpty(line.Lot) ? activity.GetString(Resource.String.lotcolon) + line.Lot : "";
                // Price and subtotal use the current culture's currency format; credits are
                // negated, e.g. Price 3 and Qty 4 on a credit give a subtotal of -12.
                price.Text = activity.GetString(Resource.String.price) + (line.IsCredit ? (line.Price * -1) : line.Price).ToString("C");
                orderedQtyPkg.Text = activity.GetString(Resource.String.subtotal) + (line.IsCredit ? (line.Price * line.Qty * -1) : (line.Price * line.Qty)).ToString("C");

                // The tax fraction is added to the unit price only, e.g. 10 with 0.08 becomes
                // 10.8, rounded to Config.Round digits with midpoints away from zero. The subtotal
                // above stays untaxed.
                if (Config.DisplayTaxOnCatalogAndPrint)
				{
					double taxPerc = Order.GetTaxForOneProduct(line.Product);
					double totalPriceToShow = line.Price;
					totalPriceToShow += totalPriceToShow * taxPerc;
					price.Text = activity.GetString(Resource.String.price) + Math.Round(totalPriceToShow, Config.Round, MidpointRounding.AwayFromZero).ToString("C");
				}

				// The damaged or good label is set only for credit lines; an empty string here
				// helps collapse the extra row below.
				damagedOrderedQty.Text = line.IsCredit ? (line.Damaged ? activity.GetString(Resource.String.damagedORcolon) : activity.GetString(Resource.String.goodOrderedColon)) : "";

				onHand.Text = activity.GetString(Resource.String.onhand) + onhandQty.ToString();
                // In a delivery with a detail, shows the detail's originally ordered quantity; the
                // text also feeds the extra-row visibility check.
                autorel.Text = isDelivery && line.OrderDetail != null ? "Org. Qty=" + line.OrderDetail.Ordered.ToString() : "";
                string uomName = line.PreviousUnitOfMeasure != null ? " " + line.PreviousUnitOfMeasure.Name : string.Empty;
				// Earlier order as "date, quantity unit, price", e.g. with unit CS: date, 6 CS,
				// then the price or an empty slot when prices are hidden.
				earlierOrder.Text = !line.NewProduct ?  
					activity.GetString(Resource.String.earlierOrder) + 
					string.Format("{0}, {1}, {2}", 
					line.PreviousOrderedDate, 
					line.PreviousOrderedQty.ToString() + uomName, 
					Config.HidePriceInTransaction ? "" : line.PreviousOrderedPrice.ToString("C")) 
					: "";

				weekUsage.Text = line.PerWeek > 0 ? activity.GetString(Resource.String.weekUsage) + line.PerWeek.ToString() : "";

                // For sold-by-weight products outside presale the button shows line.Weight;
                // otherwise it shows the detail quantity.
                ordered.Text = line.OrderDetail != null ? (!Order.AsPresale && line.Product.SoldByWeight ? line.Weight : line.OrderDetail.Qty).ToString() : "+";

                // The comment starts hidden and is shown only when all comments are enabled and
                // the detail has text; with the setting off it is removed with Gone.
                comment.Visibility = ViewStates.Invisible;

				if (Config.ViewAllComments)
				{
					if (line.OrderDetail != null && !string.IsNullOrEmpty(line.OrderDetail.Comments))
					{
						comment.Visibility = ViewStates.Visible;
						comment.Text = "Comment:" + line.OrderDetail.Comments;
					}
				}
				else
					comment.Visibility = ViewStates.Gone;

				var priceListList = line.Product.UnitOfMeasures;

				// Unit price is converted to a per-base price, e.g. 24 for a 12-unit measure gives
				// 2.
				var priceForEach = line.Price;
				if (line.UoM != null)
					priceForEach = priceForEach / line.UoM.Conversion;

				if (priceListList.Count > 0)
				{
					priceList.Visibility = ViewStates.Visible;

					// With exactly one unit of measure, the per-base price is shown next to that
					// measure's name.
					if (priceListList.Count == 1)
					{
						var uomPrice = priceListList.FirstOrDefault();
						var showPrice = priceForEach;
						if (uomPrice != null)
							priceList.Text = activity.GetString(Resource.String.price) + showPrice.ToString("C") + " " + uomPrice.Name;
					}
					else
					{
						// With several measures, one line shows the base price and a second the
						// measure with the largest conversion, e.g. 2 per each and 24 per 12-unit
						// case. The second line is skipped when that measure is the base one.
						var baseUoM = priceListList.FirstOrDefault(x => x.IsBase);

						var biggestUoM = priceListList.OrderByDescending(x => x.Conversion).FirstOrDefault();
						string priceStr1 = string.Empty;
						string priceStr2 = string.Empty;

						if (baseUoM != null)
						{
							double currentPriceForEach = priceForEach;
							priceStr1 = activity.GetString(Resource.String.price) + currentPriceForEach.ToString("C") + " " + baseUoM.Name;
						}

						if (biggestUoM != null && biggestUoM != baseUoM)
						{
							double currentPriceForEach = priceForEach * biggestUoM.Conversion;
							priceStr2 = activity.GetString(Resource.String.price) + currentPriceForEach.ToString("C") + " " + biggestUoM.Name;
						}

						// If no base measure exists, priceStr1 is empty and the text begins with a
						// line break.
						priceList.Text = priceStr1 + System.Environment.NewLine + priceStr2;
					}
				}
				else
				{
					// Without units of measure, the package field is parsed as a count. A failed
					// parse leaves p at 0, so the list is hidden; package "12" at price 24 shows 2
					// per unit.
					var p = 1.0;
					double.TryParse(line.Product.Package, out p);

					if (p > 1)
					{
						priceList.Text = activity.GetString(Resource.String.pricePer) + (line.Price / p).ToString("C");
						priceList.Visibility = ViewStates.Visible;
					}
					else
						priceList.Visibility = ViewStates.Gone;
				}

                // Here the original-quantity view autorel is stored as InitialQty.
                var t = new T { PriceLabel = price, Line = line, Ordered = ordered, OnHand = onHand, InitialQty = autorel, Position = position, FreeItem = line.FreeItem };
				ordered.Tag = t;
				e.Tag = t;

				var isPriceFromSpecial = false;

				// The special price is checked only for lines with a detail; other lines keep
				// whatever IsPriceFromSpecial they already hold.
				if (line.OrderDetail != null)
				{
					double pr = 0;
					isPriceFromSpecial = Offer.ProductHasSpecialPriceForClient(line.Product, Order.Client, out pr, line.UoM);
					line.IsPriceFromSpecial = isPriceFromSpecial;

					if (isPriceFromSpecial)
						line.Comments = DrameTia.Offer.ReturnOfferPromoName(line.Product, Order.Client, line.UoM);
				}

				if (line.IsPriceFromSpecial)
					price.SetTextColor(Color.Green);
				else
					price.SetTextColor(Color.Black);

				if (line.IsCredit)
				{
					productName.SetTextColor(Color.Orange);
					damagedOrderedQty.SetTextColor(Color.Orange);
				}
				else
				{
					productName.SetTextColor(Config.ElmetroBlueColor);
				}

				// Stock at or below zero stays red even on credit lines, because that test runs
				// first.
				if (onhandQty <= 0)
					onHand.SetTextColor(Color.Red);
				else if (line.IsCredit)
					onHand.SetTextColor(Color.Orange);
				else
					onHand.SetTextColor(Config.ElmetroBlueColor);

				// Unlike GetView_, both checks run separately, but they cannot both apply, since
				// the second needs scanning off.
				if (Config.DeliveryScanning && isDelivery)
				{
					if (line.OrderDetail != null && line.OrderDetail.DeliveryScanningChecked)
						ordered.SetBackgroundColor(Color.ForestGreen);
					else
						ordered.SetBackgroundColor(Color.LightGray);
				}

				if (!Config.DeliveryScanning)
				{
					if (activity.currentPosition != -1 && activity.currentPosition == position)
						e.SetBackgroundColor(Config.BlueColor);
					else
						e.SetBackgroundColor(Color.White);
				}

				var isPres = false;

				if (line.OrderDetail != null)
				{
					isPres = RelatedLines.Any(x => x == line.OrderDetail.OrderDetailId);
				}

				if (Config.AllowEditRelated)
					ordered.Enabled = !Order.Locked();
				else
					ordered.Enabled = !isPres && !Order.Locked();
				// The extra row collapses only when lot, original quantity and credit label are
				// all empty.
				if (string.IsNullOrEmpty(lotOnHand.Text) && string.IsNullOrEmpty(autorel.Text) &&  string.IsNullOrEmpty(damagedOrderedQty.Text))
					extraRow.Visibility = ViewStates.Gone;
				else
					extraRow.Visibility = ViewStates.Visible;

				// Asset products are locked in deliveries under asset tracking; CellClickedHandler
				// refuses the same case.
				if (Config.SensationalAssetTracking && line.Product.ProductType == ProductType.Asset && Order.IsDelivery)
					ordered.Enabled = false;

				if (line.OrderDetail != null && line.OrderDetail.FromOffer)
				{
					if (Order.Details.FirstOrDefault(x => x.OfferDetFreeItem == line.OrderDetail.OrderDetailId) != null
						|| (line.OrderDetail != null && line.OrderDetail.FromOffer && line.OrderDetail.Price <= 0 || line.OrderDetail.Price < 0))
						ordered.Enabled = false;
				}

				// Handlers are attached last, after all fields are bound; the order does not
				// matter because they read the Tag at click time.
				AssignEvents(newOne, e, ordered);
				return e;
			}

			/// <summary>
			/// Presales read warehouse stock, other orders current stock. The value is divided by
			/// the line's measure conversion and rounded to Config.Round digits, e.g. 25 units at
			/// conversion 12 with 2 digits gives 2.08.
			/// </summary>
			protected double GetCurrentInventory(DrameTia.OdLine line)
			{
				double onHand = activity.asPresale ? line.Product.CurrentWarehouseInventory : line.Product.CurrentInventory;

				if (line.UoM != null)
					onHand = onHand / line.UoM.Conversion;

				return Math.Round(onHand, Config.Round);
			}

			/// <summary>
			/// Handlers are added only to newly inflated views. A recycled view already has them,
			/// and adding again would fire each click more than once; the Tag keeps the handlers
			/// pointing at the rebound line.
			/// </summary>
			protected virtual void AssignEvents(bool newOne, View view, Button b)
			{
				if (newOne)
				{
					view.Click += new EventHandler(CellClickedHandler);
					b.Click += QtyButtonHandleClick;
				}
			}

            /// <summary>
            /// Row tap: the checks run in order and any one stops the edit: locked order, tracked
            /// asset in delivery, related detail, or a scannable delivery item not yet scanned,
            /// which also shows a dialog.
            /// </summary>
            public virtual void CellClickedHandler(object sender, EventArgs e)
            {

                if (Order.Locked())
                    return;

                activity.RecordGAEvent("Product name button");

                var view = sender as View;
                var t = view.Tag as T;

                if (Config.SensationalAssetTracking && t.Line.Product.ProductType == ProductType.Asset && Order.IsDelivery)
                    return;

                if (t.Line.OrderDetail != null && RelatedLines.Contains(t.Line.OrderDetail.OrderDetailId))
                    return;

                if (t.Line.OrderDetail != null && Config.DeliveryScanning && activity.isDelivery &&
                    !string.IsNullOrEmpty(t.Line.Product.Upc) && !t.Line.OrderDetail.DeliveryScanningChecked)
                {
                    activity.DisplayDialog(activity.GetString(Resource.String.sorry), activity.GetString(Resource.String.scanItemFirst));
                    return;
                }

                // The add-item screen type is resolved through ActivityProvider by name rather
                // than referenced directly.
                var type = DrameTia.DataAccess.ActivityProvider.CreateActivity("AddItemActivity").GetType();

                var intent = new Intent(activity, type);

                // An existing detail is opened by id with a "1" or "0" credit flag; a product not
                // on the order is opened by product id.
                if (t.Line.OrderDetail != null)
                {
                    intent.PutExtra("orderDetail", t.Line.OrderDetail.OrderDetailId);
                    intent.PutExtra("asCreditItem", (t.Line.OrderDetail.IsCredit ? "1" : "0"));
                }
                else
                    intent.PutExtra("productId", t.Line.Product.ProductId);

                intent.PutExtra(orderIdIntent, activity.order.OrderId);
                activity.StartActivity(intent);

                // After launching, the activity records which product or detail was opened.
                if (t.Line.OrderDetail == null)
                    activity.SetViewToCurrentProduct(Lines, t.Line.Product);
                else
                    activity.SetViewToCurrentDetail(Lines, t.Line.OrderDetail);
            }

			/// <summary>
			/// Quantity button: weight products or the list-price setting go straight to
			/// AddItemActivity. Otherwise related non-offer details, then new lines with a related
			/// item, open it too. Unscanned delivery items with a UPC go to VisitDetail; everything
			/// else reaches RestOfTheAddDialog.
			/// </summary>
			protected virtual void QtyButtonHandleClick(object sender, EventArgs e)
			{
				activity.RecordGAEvent("Set qty button");

				var b = sender as Button;
				var t = b.Tag as T;

                if (t.Line.Product.SoldByWeight || Config.ShowListPriceInAddItem)
                {
                    var type = DrameTia.DataAccess.ActivityProvider.CreateActivity("AddItemActivity").GetType();

                    // The using block disposes the intent once StartActivity has been called.
                    using (var intent = new Intent(activity, type))
                    {
                        intent.PutExtra("productId", t.Line.Product.ProductId);
                        intent.PutExtra(orderIdIntent, Order.OrderId);

                        if (t.Line.OrderDetail != null)
                        {
                            intent.PutExtra("orderDetail", t.Line.OrderDetail.OrderDetailId);
                        }

                        activity.StartActivity(intent);
                    }
                }
                else
                {
                    // Related details that do not come from an offer are always edited in the full
                    // screen by detail id.
                    if (t.Line.OrderDetail != null && t.Line.OrderDetail.RelatedOrderDetail > 0 && !t.Line.OrderDetail.FromOffer)
                    {
                        var type = DrameTia.DataAccess.ActivityProvider.CreateActivity("AddItemActivity").GetType();

                        var intent = new Intent(activity, type);

                        intent.PutExtra("orderDetail", t.Line.OrderDetail.OrderDetailId);
                        intent.PutExtra(orderIdIntent, activity.order.OrderId);

                        activity.StartActivity(intent);
                        return;
                    }

                    Tuple<string, string> relatedItem = null;
					if (t.Line.Product.ExtraProperties != null)
					{
						foreach (var f in t.Line.Product.ExtraProperties)
						{
							// Keys are matched case-insensitively and the first match wins.
							if (f.Item1.ToLowerInvariant() == "relateditem")
							{
								relatedItem = f;
								break;
							}
						}
					}

                    // A product with a related-item property and no detail yet is added through
                    // the full screen, not the quick dialog.
                    if (t.Line.OrderDetail == null && t.Line.Product.ExtraProperties != null && relatedItem != null)
					{
                        var type = DrameTia.DataAccess.ActivityProvider.CreateActivity("AddItemActivity").GetType();
                        var intent = new Intent(activity, type);

						intent.PutExtra("productId", t.Line.Product.ProductId);
						intent.PutExtra(orderIdIntent, activity.order.OrderId);
						activity.StartActivity(intent);
						return;
					}

					if (Config.DeliveryScanning && activity.isDelivery && t.Line.OrderDetail != null)
					{
						// An unscanned detail, or one with zero quantity, goes to VisitDetail only
						// if the product has a UPC; without a UPC it falls through to the dialog.
						if (!t.Line.OrderDetail.DeliveryScanningChecked || t.Line.OrderDetail.Qty == 0)
						{
							if (!string.IsNullOrEmpty(t.Line.Product.Upc))
							{
								VisitDetail(t.Line.OrderDetail);
								return;
							}
						}
					}

					RestOfTheAddDialog(t);
                }
            }
        }
    }
}
