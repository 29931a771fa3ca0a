/*
 * Builds the list rows for the previously-ordered template screen from order lines
 * (DrameTia.OdLine). AllowanceListAdapter and NewListAdapter each reuse or inflate a row, then
 * fill in product, inventory, unit of measure, lot, price and previous-order text, and enable or
 * disable the quantity button based on config flags, the order's lock state, related lines and
 * offer free items. Each row and its button carry the same tag object holding the line and its
 * position, so click handlers can find the line behind a recycled view. Handlers are attached only
 * when a row is first inflated. NewListAdapter also shows up to two history entries inline, lists
 * the rest in a nested HistoryListAdapter, and toggles that list with a show/hide label whose
 * state is kept in the line's HistoryOpen. DraggableListAdapter returns lines by position for drag
 * support.
 */
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Support.V7.App;
using Org.Json;
using elmetro.Shared.Jeeventory;
using elmetro.Shared.Jeeventory.Entities;
using ElmetroMigration;
using System;
using System.Collections.Generic;
using Android.Locations;
using Android.Support.V4.View;
using Android.Widget;
using Android.Views;
using Android.Content;
using System.Linq;
using static Android.Views.View;
using ListFragment = Android.Support.V4.App.ListFragment;
using Fragment = Android.Support.V4.App.Fragment;
using System.Collections.Concurrent;
using System.Globalization;
using Android.Graphics;
using Android.Hardware;
using System.Text;
using Microsoft.AppCenter.Analytics;

namespace CalbeRix
{
	public partial class PreviouslyOrderedTemplateActivity : TemplateActivity
	{
		private class AllowanceListAdapter : ListAdapter
		{
			public AllowanceListAdapter(PreviouslyOrderedTemplateActivity context, List<DrameTia.OdLine> productWithInventoryList, DrameTia.Order order) : base(context, productWithInventoryList, order)
			{
			}

			public override View GetView(int position, View convertView, ViewGroup parent)
			{
				// Orange label colour, used for the unit-of-measure text and for every text view
				// on a credit line.
				Color labelTextColor = new Color(0xFF, 0x8C, 0x00);

				// A null convertView means the row is freshly inflated; this flag is passed to
				// AssignEvents so handlers are subscribed only once per row view.
				var newOne = convertView == null;

				// The layout only matters when convertView is null: delivery orders inflate the
				// delivery row layout, and all others fall back to AllowanceRow.
				int layout = 0;

				if (Order.IsDelivery)
					layout = Resource.Layout.AllowanceDeliveryRow;

				if (layout == 0)
					layout = Resource.Layout.AllowanceRow;

				var view = convertView ?? activity.LayoutInflater.Inflate(layout, parent, false);
				var productName = view.FindViewById<TextView>(Resource.Id.productNameTextView);
				var onHand = view.FindViewById<TextView>(Resource.Id.onOrderTextView);
				var previouslyOrderedTextView = view.FindViewById<TextView>(Resource.Id.previouslyOrderedTextView);
				// This view may be absent from the inflated layout: later steps check it for null,
				// and when it is missing and a detail exists, the previous-ordered view shows the
				// ordered count instead.
				var previouslyOrderedQtyTextView = view.FindViewById<TextView>(Resource.Id.previouslyOrderedQtyTextView);
				var previouslyOrderedPriceTextView = view.FindViewById<TextView>(Resource.Id.previouslyOrderedPriceTextView);
				var uomTextView = view.FindViewById<TextView>(Resource.Id.uomTextView);
				var lotTextView = view.FindViewById<TextView>(Resource.Id.lotTextView);
				var allowanceTextView = view.FindViewById<TextView>(Resource.Id.allowanceTextView);
				var priceTextView = view.FindViewById<TextView>(Resource.Id.unitPriceTextView);

				// Visibility is reset on every call because a recycled row may have been hidden
				// for a credit line or by the price-hiding config.
				allowanceTextView.Visibility = ViewStates.Visible;

				if (DrameTia.Config.HidePriceInTransaction)
				{
					allowanceTextView.Visibility = ViewStates.Gone;
					previouslyOrderedPriceTextView.Visibility = ViewStates.Gone;
					priceTextView.Visibility = ViewStates.Gone;
				}

				// Invisible rather than Gone keeps the row's spacing unchanged.
				if (DrameTia.Config.HideProdOnHand)
					onHand.Visibility = ViewStates.Invisible;

				var line = Lines[position];

				// The unit of measure comes from the line's order detail when it has one;
				// otherwise the text starts out empty.
				if (line.OrderDetail != null && line.OrderDetail.UnitOfMeasure != null)
				{
					var acolor = labelTextColor;
					uomTextView.SetTextColor(acolor);
					uomTextView.Text = activity.GetString(Resource.String.salesorder_UOM) + line.OrderDetail.UnitOfMeasure.Name;
				}
				else
					uomTextView.Text = string.Empty;

				// A line not yet on the order shows its product family's default unit instead; if
				// the family has no default unit, the text stays empty.
				if (line.OrderDetail == null && !string.IsNullOrEmpty(line.Product.UoMFamily))
				{
					var defaultUoM = DrameTia.UnitOfMeasure.List.FirstOrDefault(x => x.FamilyId == line.Product.UoMFamily && x.IsDefault);

					if (defaultUoM != null)
					{
						var acolor = labelTextColor;
						uomTextView.SetTextColor(acolor);
						uomTextView.Text = activity.GetString(Resource.String.salesorder_UOM) + defaultUoM.Name;
					}
				}

				var b = view.FindViewById<Button>(Resource.Id.qtyButton);

				T t = new T
				{
					Line = line,
					Ordered = b,
					OnHand = onHand,
					InitialQty = previouslyOrderedTextView,
					Position = position,
					PriceLabel = priceTextView,
				};

				// Button and row share one tag object so a handler on either view reaches the same
				// line and position.
				b.Tag = t;
				view.Tag = t;

				AssignEvents(newOne, view, b);

				// True when this line's detail id appears in RelatedLines; unless AllowEditRelated
				// is set, this disables the quantity button further down.
				var hasRelatedAdded = false;
				if (line.OrderDetail != null)
				{
					hasRelatedAdded = RelatedLines.Any(x => x == line.OrderDetail.OrderDetailId);
				}

				productName.Text = line.Product.Name;

				if (line.OrderDetail != null && !string.IsNullOrEmpty(line.OrderDetail.Lot))
					lotTextView.Text = activity.GetString(Resource.String.lot_number) + line.OrderDetail.Lot;
				else
					lotTextView.Text = string.Empty;

				// Zero or negative inventory turns the text red; otherwise it is blue.
				onHand.Text = activity.GetString(Resource.String.available) + GetCurrentInventory(line).ToString(CultureInfo.CurrentCulture);

				if (GetCurrentInventory(line) <= 0)
					onHand.SetTextColor(Color.Red);
				else
					onHand.SetTextColor(new Color(0x01, 0x7c, 0xba));

				allowanceTextView.Text = activity.GetString(Resource.String.Allowancelabel) + line.Allowance.ToString("C");

				// Credit details keep the allowance's space but hide its text.
				if (line.OrderDetail != null && line.OrderDetail.IsCredit)
					allowanceTextView.Visibility = ViewStates.Invisible;

				var layoutLastOrdered = view.FindViewById<LinearLayout>(Resource.Id.lastOrderedLayout);

				// New products have no order history, so all previous-order fields are blanked.
				// Otherwise the quantity gets the previous unit as a suffix, e.g.
				// PreviousOrderedQty 3 with unit "Box" shows the label followed by "3 Box".
				if (line.NewProduct)
				{
					previouslyOrderedTextView.Text = string.Empty;

					if (previouslyOrderedQtyTextView != null)
						previouslyOrderedQtyTextView.Text = string.Empty;

					previouslyOrderedPriceTextView.Text = string.Empty;
				}
				else
				{
					previouslyOrderedTextView.Text = activity.GetString(Resource.String.lastorder_ordered) + line.PreviousOrderedDate;
					var uom = line.PreviousUnitOfMeasure != null ? " " + line.PreviousUnitOfMeasure.Name : string.Empty;
					if (previouslyOrderedQtyTextView != null)
						previouslyOrderedQtyTextView.Text = activity.GetString(Resource.String.qty_previously_ordered) + line.PreviousOrderedQty.ToString(CultureInfo.CurrentCulture) + uom;
					previouslyOrderedPriceTextView.Text = activity.GetString(Resource.String.price_previously_ordered) + line.PreviousOrderedPrice.ToString("C", CultureInfo.CurrentCulture);
				}

				// For credit details the price is shown negated: a Price of 2.5 is formatted from
				// -2.5 as currency in the current culture.
				if (line.OrderDetail != null && line.OrderDetail.IsCredit)
					priceTextView.Text = activity.GetString(Resource.String.UnitPrice) + (line.Price * (-1)).ToString("C", CultureInfo.CurrentCulture);
				else
					priceTextView.Text = activity.GetString(Resource.String.UnitPrice) + line.Price.ToString("C", CultureInfo.CurrentCulture);

				double discount = 0;

				// discount special price
				if (DrameTia.Offer.ProductHasSpecialPriceForClient(line.Product, Order.Client, out discount, line.UoM))
				{
					line.IsPriceFromSpecial = true;
					line.Comments = DrameTia.Offer.ReturnOfferPromoName(line.Product, Order.Client, line.UoM);
				}
				else
				{
					line.IsPriceFromSpecial = false;
				}

				if (line.IsPriceFromSpecial)
					priceTextView.SetTextColor(Android.Graphics.Color.Green);
				else
					priceTextView.SetTextColor(new Android.Graphics.Color(0x01, 0x7c, 0xba));

				// Products sold by weight show the detail's weight, other products show its
				// quantity, and "+" marks a line that is not yet on the order.
				if (line.OrderDetail != null)
				{
					if (line.Product.SoldByWeight)
						b.Text = line.OrderDetail.Weight.ToString(CultureInfo.CurrentCulture);
					else
						b.Text = line.OrderDetail.Qty.ToString(CultureInfo.CurrentCulture);
				}
				else
					b.Text = "+";

				var order = activity.order;
				// On credit orders the quantity view is reused to show whether the item is damaged
				// or resellable.
				if (order.OrderType == DrameTia.OrderType.Credit && line.OrderDetail != null && previouslyOrderedQtyTextView != null)
				{
					previouslyOrderedQtyTextView.Text = line.OrderDetail.Damaged ? activity.GetString(Resource.String.damaged) : activity.GetString(Resource.String.resellable);
				}

				previouslyOrderedTextView.SetTextColor(new Color(0x01, 0x7c, 0xba));

				// Only layouts without a quantity view take this path. The red colour flags a
				// quantity that differs from what was ordered, e.g. 5 ordered and 3 entered.
				if (previouslyOrderedQtyTextView == null && line.OrderDetail != null)
				{
					previouslyOrderedTextView.Text = activity.GetString(Resource.String.Ordredlabel) + line.OrderDetail.Ordered.ToString();
					if (line.OrderDetail.Ordered != line.OrderDetail.Qty)
					{
						previouslyOrderedTextView.SetTextColor(Android.Graphics.Color.Red);
					}
				}

				// The last-ordered block is shown only when there is a unit-of-measure or lot text
				// to put in it.
				layoutLastOrdered.Visibility = (uomTextView.Text.Length > 0 || lotTextView.Text.Length > 0) ? ViewStates.Visible : ViewStates.Gone;
				// Credit lines turn every view orange. Other lines turn most views blue, but leave
				// the price colour (green for a special price) and the inventory colour (red when
				// empty) as set earlier.
				if (line.OrderDetail != null && line.OrderDetail.IsCredit)
				{
					var acolor = labelTextColor;
					if (productName != null) productName.SetTextColor(acolor);
					if (previouslyOrderedTextView != null) previouslyOrderedTextView.SetTextColor(acolor);
					if (previouslyOrderedQtyTextView != null) previouslyOrderedQtyTextView.SetTextColor(acolor);
					if (previouslyOrderedPriceTextView != null) previouslyOrderedPriceTextView.SetTextColor(acolor);
					if (allowanceTextView != null) allowanceTextView.SetTextColor(acolor);
					if (priceTextView != null) priceTextView.SetTextColor(acolor);
					if (onHand != null) onHand.SetTextColor(acolor);
				}
				else
				{
					var blueColor = new Color(0x01, 0x7c, 0xba);
					if (productName != null) productName.SetTextColor(blueColor);
					if (previouslyOrderedTextView != null) previouslyOrderedTextView.SetTextColor(blueColor);
					if (previouslyOrderedQtyTextView != null) previouslyOrderedQtyTextView.SetTextColor(blueColor);
					if (previouslyOrderedPriceTextView != null) previouslyOrderedPriceTextView.SetTextColor(blueColor);
					if (allowanceTextView != null) allowanceTextView.SetTextColor(blueColor);
				}

				// With delivery scanning on, a delivery line's button is green once scanned and
				// gray otherwise. With scanning off, the row whose index equals currentPosition is
				// highlighted (-1 means none). With scanning on and not a delivery, neither
				// background is changed.
				if (DrameTia.Config.DeliveryScanning && activity.isDelivery)
				{
					if (line.OrderDetail != null && line.OrderDetail.DeliveryScanningChecked)
					{
						b.SetBackgroundColor(Android.Graphics.Color.ForestGreen);
					}
					else
					{
						b.SetBackgroundColor(Android.Graphics.Color.LightGray);
					}
				}
				else if (DrameTia.Config.DeliveryScanning == false)
				{
					if (activity.currentPosition != -1 && activity.currentPosition == position)
						view.SetBackgroundColor(DrameTia.Config.BlueColor);
					else
						view.SetBackgroundColor(Android.Graphics.Color.White);
				}

				// Rows added as related lines stay editable only when AllowEditRelated is set; a
				// locked order always disables the button.
				if (DrameTia.Config.AllowEditRelated)
				{
					b.Enabled = !Order.Locked();
				}
				else
				{
					b.Enabled = !hasRelatedAdded && !Order.Locked();
				}

				// if it's an offer don't allow to remove if it's free
				if (line.OrderDetail != null && line.OrderDetail.FromOffer)
				{
					// A line is treated as a free item when another detail's OfferDetFreeItem
					// points at this detail's id. Free items and offer lines priced at zero or
					// below cannot be changed.
					var isFreeItem = order.Details.FirstOrDefault(x => x.OfferDetFreeItem == line.OrderDetail.OrderDetailId) != null;

					if (isFreeItem || line.OrderDetail != null && line.OrderDetail.FromOffer && (line.OrderDetail.Price <= 0 || line.OrderDetail.Price < 0))
						b.Enabled = false;
				}

				return view;
			}
		}


		private partial class NewListAdapter : ListAdapter
		{
			/// <summary>
			/// Inflates or reuses the PreviouslyOrderedStuff row, fills its fields for
			/// Lines[position], tags the show/hide label and the row, subscribes handlers on new
			/// rows, and then applies colours and button enabling rules.
			/// </summary>
			public override View GetView(int position, View convertView, ViewGroup parent)
			{
				var newOne = convertView == null;

				var layout = Resource.Layout.PreviouslyOrderedStuff;

				var view = convertView ?? activity.LayoutInflater.Inflate(layout, parent, false);
				var productName = view.FindViewById<TextView>(Resource.Id.productNameTextView);
				var onOrder = view.FindViewById<TextView>(Resource.Id.onOrderTextView);
				var previouslyOrderedTextView = view.FindViewById<TextView>(Resource.Id.previouslyOrderedTextView);
				var previouslyOrderedQtyTextView = view.FindViewById<TextView>(Resource.Id.previouslyOrderedQtyTextView);
				var uomTextView = view.FindViewById<TextView>(Resource.Id.uomTextView);
				var priceLabelTextView = view.FindViewById<TextView>(Resource.Id.priceLabelTextView);
				var priceTextView = view.FindViewById<TextView>(Resource.Id.priceTextView);
				var lotTextView = view.FindViewById<TextView>(Resource.Id.lotTextView);
				var weeklyAverage = view.FindViewById<TextView>(Resource.Id.weeklyAverage);
				var allowanceTextView = view.FindViewById<TextView>(Resource.Id.allowanceTextView);

				// The nested history list starts hidden and is shown later only when the line's
				// HistoryOpen is set.
				var historyList = view.FindViewById<NonScrollListView>(Resource.Id.historyListView);
				historyList.Visibility = ViewStates.Gone;

				var showHide = view.FindViewById<TextView>(Resource.Id.showHideTextView);
				showHide.Visibility = ViewStates.Visible;

				if (DrameTia.Config.HidePriceInTransaction)
				{
					priceLabelTextView.Visibility = ViewStates.Gone;
					allowanceTextView.Visibility = ViewStates.Gone;
				}

				var line = Lines[position];

				var priceLabelText = activity.GetString(Resource.String.UnitPricelabel);

				// The product name starts in the default tab colour. Credit lines switch both that
				// colour and the price label: red with the damaged label, or green with the credit
				// label.
				productName.SetTextColor(activity.Resources.GetColor(Resource.Color.tab_selected_color));
				if (line.IsCredit)
				{
					if (line.Damaged)
					{
						priceLabelText = activity.GetString(Resource.String.Damagedlabel);
						productName.SetTextColor(activity.Resources.GetColor(Resource.Color.DamagedRed));
					}
					else
					{
						priceLabelText = activity.GetString(Resource.String.CreditPricelabel);
						productName.SetTextColor(activity.Resources.GetColor(Resource.Color.DamagedGreen));
					}
				}

				productName.Text = line.Product.Name;
				onOrder.Text = activity.GetString(Resource.String.available) + GetCurrentInventory(line).ToString();
				uomTextView.Text = line.UoM != null ? line.UoM.Name : "";

				// Credit prices are negated and printed as a plain number, while other prices use
				// currency format.
				priceLabelTextView.Text = priceLabelText + (line.IsCredit ? (line.Price * -1).ToString() : line.Price.ToString("C"));

				// When tax display is on, this replaces the previous text with the price plus tax,
				// rounded to Config.Round decimals with midpoints away from zero. For example,
				// price 10 and tax 0.08 give 10.8, shown as 10.80 when Round is 2.
				if (DrameTia.Config.DisplayTaxOnCatalogAndPrint)
				{
					double tax = Order.GetTaxForOneProduct(line.Product);
					double priceWithTax = line.Price;
					priceWithTax = priceWithTax + (priceWithTax * tax);
					priceLabelTextView.Text = priceLabelText + Math.Round(priceWithTax, DrameTia.Config.Round, MidpointRounding.AwayFromZero).ToString("C");
				}
				lotTextView.Text = string.IsNullOrEmpty(line.Lot) ? "" : activity.GetString(Resource.String.lot_number) + line.Lot;
				weeklyAverage.Text = "Scn/Wk: " + Math.Round(line.AvgSale, DrameTia.Config.Round);
				// Allowance text appears only when allowances are used and the order is not a
				// presale.
				allowanceTextView.Text = DrameTia.Config.UseAllowance && !Order.AsPresale ? activity.GetString(Resource.String.Allowancelabel) + line.Allowance.ToString("C") : "";

				// On deliveries the quantity view shows the ordered count, in red when it differs
				// from the entered quantity. On presales of weighed products it shows Qty times
				// the product weight, e.g. 3 × 2.5 = 7.5. Otherwise it is blank.
				if (line.OrderDetail != null && Order.IsDelivery)
				{
					previouslyOrderedQtyTextView.Text = activity.GetString(Resource.String.Ordredlabel) + line.OrderDetail.Ordered.ToString();
					previouslyOrderedQtyTextView.SetTextColor(activity.Resources.GetColor(Resource.Color.tab_selected_color));
					if (line.OrderDetail.Ordered != line.OrderDetail.Qty)
					{
						previouslyOrderedQtyTextView.SetTextColor(activity.Resources.GetColor(Resource.Color.UnitPriceRed));
					}
				}
				else
				{
					previouslyOrderedQtyTextView.Text = Order.AsPresale && line.Product.SoldByWeight ? activity.GetString(Resource.String.WeightOrderedlabel) + (line.Qty * line.Product.Weight).ToString() : "";
				}

				var b = view.FindViewById<Button>(Resource.Id.qtyButton);

				if (line.OrderDetail != null)
				{
					if (line.Product.SoldByWeight)
						b.Text = line.OrderDetail.Weight.ToString();
					else
						b.Text = line.OrderDetail.Qty.ToString();
				}
				else
					b.Text = "+";

				// Up to two history entries are shown inline, entry 0 in the previous-ordered view
				// and entry 1 in the price view. Only with three or more entries does the
				// show/hide label stay visible and the nested list get entries from index 2
				// onward. Entries with InvoiceType 0 are black and others red, and the date is
				// printed as MM/dd/yy.
				if (line.History.Count == 0)
				{
					showHide.Visibility = ViewStates.Gone;
					previouslyOrderedTextView.Text = "";
					priceTextView.Text = "";
				}
				else if (line.History.Count == 1)
				{
					showHide.Visibility = ViewStates.Gone;
					if (line.History[0].InvoiceType == 0)
					{
						previouslyOrderedTextView.SetTextColor(Android.Graphics.Color.Black);
					}
					else
					{
						previouslyOrderedTextView.SetTextColor(activity.Resources.GetColor(Resource.Color.UnitPriceRed));
					}

					if (DrameTia.Config.HidePriceInTransaction)
						previouslyOrderedTextView.Text = string.Format("{0}, {1}", line.History[0].Date.ToString("MM/dd/yy"), line.History[0].Quantity);
					else
						previouslyOrderedTextView.Text = string.Format("{0}, {1}, {2}", line.History[0].Date.ToString("MM/dd/yy"), line.History[0].Quantity, line.History[0].Price.ToString("C"));
					priceTextView.Text = "";
				}
				else if (line.History.Count == 2)
				{
					showHide.Visibility = ViewStates.Gone;
					if (line.History[0].InvoiceType == 0)
					{
						previouslyOrderedTextView.SetTextColor(Android.Graphics.Color.Black);
					}
					else
					{
						previouslyOrderedTextView.SetTextColor(activity.Resources.GetColor(Resource.Color.UnitPriceRed));
					}

					if (DrameTia.Config.HidePriceInTransaction)
						previouslyOrderedTextView.Text = string.Format("{0}, {1}", line.History[0].Date.ToString("MM/dd/yy"), line.History[0].Quantity);
					else
						previouslyOrderedTextView.Text = string.Format("{0}, {1}, {2}", line.History[0].Date.ToString("MM/dd/yy"), line.History[0].Quantity, line.History[0].Price.ToString("C"));

					if (line.History[1].InvoiceType == 0)
					{
						priceTextView.SetTextColor(Android.Graphics.Color.Black);
					}
					else
					{
						priceTextView.SetTextColor(activity.Resources.GetColor(Resource.Color.UnitPriceRed));
					}

					if (DrameTia.Config.HidePriceInTransaction)
						priceTextView.Text = string.Format("{0}, {1}", line.History[1].Date.ToString("MM/dd/yy"), line.History[1].Quantity);
					else
						priceTextView.Text = string.Format("{0}, {1}, {2}", line.History[1].Date.ToString("MM/dd/yy"), line.History[1].Quantity, line.History[1].Price.ToString("C"));
				}
				else
				{
					if (line.History[0].InvoiceType == 0)
					{
						previouslyOrderedTextView.SetTextColor(Android.Graphics.Color.Black);
					}
					else
					{
						previouslyOrderedTextView.SetTextColor(activity.Resources.GetColor(Resource.Color.UnitPriceRed));
					}

					if (DrameTia.Config.HidePriceInTransaction)
						previouslyOrderedTextView.Text = string.Format("{0}, {1}", line.History[0].Date.ToString("MM/dd/yy"), line.History[0].Quantity);
					else
						previouslyOrderedTextView.Text = string.Format("{0}, {1}, {2}", line.History[0].Date.ToString("MM/dd/yy"), line.History[0].Quantity, line.History[0].Price.ToString("C"));

					if (line.History[1].InvoiceType == 0)
					{
						priceTextView.SetTextColor(Android.Graphics.Color.Black);
					}
					else
					{
						priceTextView.SetTextColor(activity.Resources.GetColor(Resource.Color.UnitPriceRed));
					}

					if (DrameTia.Config.HidePriceInTransaction)
						priceTextView.Text = string.Format("{0}, {1}", line.History[1].Date.ToString("MM/dd/yy"), line.History[1].Quantity);
					else
						priceTextView.Text = string.Format("{0}, {1}, {2}", line.History[1].Date.ToString("MM/dd/yy"), line.History[1].Quantity, line.History[1].Price.ToString("C"));

					historyList.Adapter = new HistoryListAdapter(activity, line.History);
				}

				// The open/closed state lives on the line, not the view, so a recycled row shows
				// the right state for whichever line it now displays.
				if (line.HistoryOpen)
				{
					historyList.Visibility = ViewStates.Visible;
					showHide.Text = activity.GetString(Resource.String.ShowHidelabel);
				}
				else
				{
					historyList.Visibility = ViewStates.Gone;
					showHide.Text = activity.GetString(Resource.String.ShowHistorylabel);
				}

				// This tag lets ShowHide_Click reach the line and the views it toggles without
				// searching the row.
				Tt aTt = new Tt
				{
					Line = line,
					HistoryListView = historyList,
					ShowHide = showHide,
					Position = position,
				};

				showHide.Tag = aTt;

				// FreeItem is copied from the line into the row's tag object so click handlers can
				// read it.
				T t = new T
				{
					PriceLabel = priceLabelTextView,
					Line = line,
					Ordered = b,
					OnHand = onOrder,
					InitialQty = previouslyOrderedQtyTextView,
					Position = position,
					FreeItem = line.FreeItem
				};

				view.Tag = t;
				b.Tag = t;

				AssignEvents(newOne, view, b, showHide);

				if (DrameTia.Config.HideProdOnHand)
					onOrder.Visibility = ViewStates.Invisible;

				if (GetCurrentInventory(line) <= 0)
					onOrder.SetTextColor(activity.Resources.GetColor(Resource.Color.UnitPriceRed));
				else
					onOrder.SetTextColor(activity.Resources.GetColor(Resource.Color.tab_selected_color));

				double discount = 0;
				// The special-price result is written back to the line, and the price label turns
				// promo blue when it is set.
				var res = DrameTia.Offer.ProductHasSpecialPriceForClient(line.Product, Order.Client, out discount, line.UoM);
				line.IsPriceFromSpecial = res;
				if (line.IsPriceFromSpecial)
					priceLabelTextView.SetTextColor(activity.Resources.GetColor(Resource.Color.PromoBlue));
				else
					priceLabelTextView.SetTextColor(activity.Resources.GetColor(Resource.Color.tab_selected_color));

				if (DrameTia.Config.AllowEditRelated)
				{
					b.Enabled = !Order.Locked();
				}
				else
				{
					b.Enabled = !line.IsRelatedItem && !Order.Locked();
				}

				// With asset tracking on, asset products cannot be edited on delivery orders.
				if (DrameTia.Config.SensationalAssetTracking)
				{
					if (line.Product.ProductType == DrameTia.ProductType.Asset && Order.IsDelivery)
						b.Enabled = false;
				}

				// if it's an offer don't allow to remove if it's free
				if (line.OrderDetail != null && line.OrderDetail.FromOffer)
				{
					// Same free-item rule as in AllowanceListAdapter: disabled when another detail
					// names this one as its free item, or when an offer line is priced at zero or
					// below.
					var isFreeItem = Order.Details.FirstOrDefault(x => x.OfferDetFreeItem == line.OrderDetail.OrderDetailId) != null;

					if (isFreeItem || (line.OrderDetail != null && line.OrderDetail.FromOffer && (line.OrderDetail.Price <= 0 || line.OrderDetail.Price < 0)))
						b.Enabled = false;
				}

				// This adapter marks scan state with drawable resources rather than plain colours;
				// the row highlight uses currentPosition as above.
				if (DrameTia.Config.DeliveryScanning == true && activity.isDelivery)
				{
					if (line.OrderDetail != null && line.OrderDetail.DeliveryScanningChecked)
					{
						b.SetBackgroundResource(Resource.Drawable.botongreen);
					}
					else
					{
						b.SetBackgroundResource(Resource.Drawable.botongray);
					}
				}
				else if (DrameTia.Config.DeliveryScanning == false)
				{
					if (activity.currentPosition != -1 && activity.currentPosition == position)
						view.SetBackgroundColor(DrameTia.Config.BlueColor);
					else
						view.SetBackgroundColor(Android.Graphics.Color.White);
				}

				return view;
			}

			/// <summary>
			/// Handlers are added only to newly inflated views. A recycled view already carries
			/// them, and adding them again would make each click fire the handler several times.
			/// </summary>
			protected virtual void AssignEvents(bool aNewOne, View view, Button qtyButton, TextView showHide)
			{
				if (aNewOne)
				{
					showHide.Click += ShowHide_Click;
					view.Click += CellClickedHandler;
					qtyButton.Click += QtyButtonHandleClick;
				}
			}

			/// <summary>
			/// Reads the Tt tag from the clicked label, flips the line's HistoryOpen, and changes
			/// the list's visibility and the label text directly, without rebinding the row.
			/// </summary>
			private void ShowHide_Click(object sender, EventArgs e)
			{

				var btn = sender as TextView;
				var t = btn.Tag as Tt;
				if (t.Line.HistoryOpen)
				{
					t.HistoryListView.Visibility = ViewStates.Gone;
					t.Line.HistoryOpen = false;
					t.ShowHide.Text = activity.GetString(Resource.String.ShowHistorylabel);
				}
				else
				{
					t.HistoryListView.Visibility = ViewStates.Visible;
					t.Line.HistoryOpen = true;
					t.ShowHide.Text = activity.GetString(Resource.String.ShowHidelabel);
				}
			}

			/// <summary>
			/// Tag object for the show/hide label; it carries the line, its history list view, the
			/// label and the row position to ShowHide_Click.
			/// </summary>
			protected class Tt : Java.Lang.Object
			{
				public DrameTia.OdLine Line { get; set; }

				public NonScrollListView HistoryListView { get; set; }

				public TextView ShowHide { get; set; }
				public int Position { get; set; }
			}

			/// <summary>
			/// Lists a line's history beyond the two entries shown inline, two entries per row.
			/// </summary>
			private class HistoryListAdapter : BaseAdapter
			{
				PreviouslyOrderedTemplateActivity activity;
				private List<DetailsPair> Details { get; set; }

				public HistoryListAdapter(PreviouslyOrderedTemplateActivity salesTemplateActivity, List<DrameTia.InvoiceDetail> source)
				{
					activity = salesTemplateActivity;

					Details = new List<DetailsPair>();

					// Starts at index 2 because entries 0 and 1 are already shown in the row. For
					// example, 7 entries give the pairs (2,3), (4,5) and (6, none), so 3 rows. Two
					// or fewer entries give an empty list.
					for (int i = 2; i < source.Count; i += 2)
					{
						int next = i + 1;

						DetailsPair aDetail = new DetailsPair();
						aDetail.Detail1 = source[i];
						if (next < source.Count)
							aDetail.Detail2 = source[next];

						Details.Add(aDetail);
					}
				}

				/// <summary>
				/// Holds one history row; Detail2 is null when the last pair has only one entry.
				/// </summary>
				private class DetailsPair : Java.Lang.Object
				{
					public DrameTia.InvoiceDetail Detail1 { get; set; }
					public DrameTia.InvoiceDetail Detail2 { get; set; }
				}

				public override int Count
				{
					get { return Details.Count; }
				}

				public override Java.Lang.Object GetItem(int position)
				{
					return Details[position];
				}

				public override long GetItemId(int position)
				{
					return position;
				}

				public override View GetView(int position, View convertView, ViewGroup parent)
				{
					bool newOne = convertView == null;
					var view = convertView ?? activity.LayoutInflater.Inflate(Resource.Layout.InvoiceHistoryRow, parent, false);
					var aDetail = Details[position];
					var historyDate1 = view.FindViewById<TextView>(Resource.Id.previouslyOrderedTextView);
					var historyDate2 = view.FindViewById<TextView>(Resource.Id.priceTextView);

					// A missing entry is coloured black and given empty text, so a half-filled
					// last row shows a blank right column.
					if (aDetail.Detail1 == null || aDetail.Detail1.InvoiceType == 0)
					{
						historyDate1.SetTextColor(Android.Graphics.Color.Black);
					}
					else
					{
						historyDate1.SetTextColor(activity.Resources.GetColor(Resource.Color.UnitPriceRed));
					}
					if (DrameTia.Config.HidePriceInTransaction)
						historyDate1.Text = aDetail.Detail1 != null ? string.Format("{0}, {1}", aDetail.Detail1.Date.ToString("MM/dd/yy"), aDetail.Detail1.Quantity) : "";
					else
						historyDate1.Text = aDetail.Detail1 != null ? string.Format("{0}, {1}, {2}", aDetail.Detail1.Date.ToString("MM/dd/yy"), aDetail.Detail1.Quantity, aDetail.Detail1.Price.ToString("C")) : "";

					if (aDetail.Detail2 == null || aDetail.Detail2.InvoiceType == 0)
					{
						historyDate2.SetTextColor(Android.Graphics.Color.Black);
					}
					else
					{
						historyDate2.SetTextColor(activity.Resources.GetColor(Resource.Color.UnitPriceRed));
					}

					if (DrameTia.Config.HidePriceInTransaction)
						historyDate2.Text = aDetail.Detail2 != null ? string.Format("{0}, {1}", aDetail.Detail2.Date.ToString("MM/dd/yy"), aDetail.Detail2.Quantity) : "";
					else
						historyDate2.Text = aDetail.Detail2 != null ? string.Format("{0}, {1}, {2}", aDetail.Detail2.Date.ToString("MM/dd/yy"), aDetail.Detail2.Quantity, aDetail.Detail2.Price.ToString("C")) : "";

					return view;
				}
			}

		}

		private partial class DraggableListAdapter : ListAdapter, IDraggableListAdapter
		{
			/// <summary>
			/// mMobileCellPosition starts at int.MinValue, a value no list position can take.
			/// </summary>
			public DraggableListAdapter(PreviouslyOrderedTemplateActivity context, List<DrameTia.OdLine> productWithInventoryList, DrameTia.Order order) : base(context, productWithInventoryList, order)
			{
				mMobileCellPosition = int.MinValue;
			}

			/// <summary>
			/// Returns the line itself. Item ids are just positions, so a line's id changes when it
			/// moves in the list.
			/// </summary>
			public override Java.Lang.Object GetItem(int position)
			{
				return Lines[position];
			}

			public override long GetItemId(int position)
			{
				return position;
			}
		}
	}
}
