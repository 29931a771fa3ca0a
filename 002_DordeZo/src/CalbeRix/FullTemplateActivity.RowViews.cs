/*
 * Builds the row views for the list adapter nested in FullTemplateActivity, one builder for each
 * of three row layouts: a projection row, a bill row and a full order row. Each builder reuses the
 * recycled convertView or inflates a new one, then fills it from the LineStruct at
 * Source[position]. It stores the matching quantity part of that line in each button's Tag, so
 * handlers that receive only the sender can reach the line. Click handlers are attached only when
 * a view is freshly inflated. GetOrderView also derives "delivered" and "next" figures through
 * GetSoldByCustomer and GetNextValue. The product-name and "more" taps open an options dialog
 * offering details, history and delete.
 */
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Locations;
using Android.Media;
using Android.OS;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using ElmeTroMobileClassesAndroid;
using DrameTia;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using static Android.Preferences.PreferenceScreen;

namespace CalbeRix
{
	public partial class FullTemplateActivity : ElmetroScannerActivity
	{
		partial class ListAdapter : ElmeTroTemplateAdapter
		{
			/// <summary>
			/// Projection rows edit a single quantity, so the Sold part is the only editable value
			/// here.
			/// </summary>
			private View GetProjectionView (int position, View convertView, ViewGroup parent)
			{
				var ret = (convertView != null) ? convertView : activity.LayoutInflater.Inflate (Resource.Layout.order_template_item_proj, parent, false);

				TextView nameTextView = ret.FindViewById<TextView> (Resource.Id.productNameTextView);
				TextView priceView = ret.FindViewById<TextView> (Resource.Id.priceProdTextView);

				Button addBtn = ret.FindViewById<Button> (Resource.Id.addToOrderBtn);

				if (Config.HidePriceInTransaction)
					priceView.Visibility = ViewStates.Gone;

				LineStruct line = Source[position];

				nameTextView.Text = line.Product.Name;
				priceView.Text = activity.GetString(Resource.String.price) + line.Sold.Price.ToString("C");

				// A product in blockedProds keeps its row visible, but its button is disabled by
				// the next steps.
				bool blockedCurrent = blockedProds.Contains (line.Product.ProductId);

				addBtn.Text = line.Sold.Qty.ToString ();
				// The button is enabled only when all three hold: the order is not finished, the
				// line is not a related line, and the product is not blocked.
				addBtn.Enabled = !Order.Finished && !line.IsRelatedLine && !blockedCurrent;
				// The Sold part is stored in the tag so the click handler, which receives only the
				// button, can find the quantity the tap belongs to.
				addBtn.Tag = line.Sold;

				nameTextView.Tag = line;

				// A recycled view already has its handlers, and adding them again would fire each
				// handler more than once per tap. Tags are rewritten on every bind, so the
				// attached handler still sees the current row's data.
				if (convertView == null) {
					addBtn.Click += LineHandler_Click;
					nameTextView.Click += ProdName_Click;
				}

				// The background is set in both branches so that a recycled row never keeps the
				// highlight from the row it showed before.
				if (activity.currentPosition != -1 && activity.currentPosition == position)
					ret.SetBackgroundResource(Resource.Drawable.order_template_item_background_selected);
				else
					ret.SetBackgroundResource(Resource.Drawable.order_template_item_background);

				return ret;
			}

			/// <summary>
			/// Bill rows carry three editable quantities: sold, damaged and returns.
			/// </summary>
			private View GetBillView (int position, View convertView, ViewGroup parent)
			{
				var ret = (convertView != null) ? convertView : activity.LayoutInflater.Inflate (Resource.Layout.order_template_item, parent, false);

				TextView nameTextView = ret.FindViewById<TextView> (Resource.Id.productNameTextView);
				TextView priceView = ret.FindViewById<TextView> (Resource.Id.priceProdTextView);
				TextView inventoryView = ret.FindViewById<TextView>(Resource.Id.inventoryTextView);

				LinearLayout soldLayout = ret.FindViewById<LinearLayout>(Resource.Id.soldLinearLayout);
				Button damaged = ret.FindViewById<Button>(Resource.Id.damagedButton);

				LinearLayout returnsLayout = ret.FindViewById<LinearLayout>(Resource.Id.returnsLinearLayout);
				Button returns = ret.FindViewById<Button>(Resource.Id.returnsButton);

				Button sold = ret.FindViewById<Button>(Resource.Id.soldButton);

				if (Config.HidePriceInTransaction)
					priceView.Visibility = ViewStates.Gone;

				LineStruct line = Source [position];

				// Invisible rather than Gone keeps the columns' space, so rows stay aligned
				// whether or not the sold and returns columns are shown.
				if (!activity.oneDoc) {
					soldLayout.Visibility = returnsLayout.Visibility = ViewStates.Invisible;
				} else {
					soldLayout.Visibility = returnsLayout.Visibility = ViewStates.Visible;
				}

				// This runs after the oneDoc choice, so it can only hide more and never show. A
				// value of "dump" (any case) hides returns; any other non-empty value hides sold.
				// Example: oneDoc true with "Dump" leaves sold visible and returns invisible.
				if (!string.IsNullOrEmpty(Config.DefaultCreditDetType)) {
					if (Config.DefaultCreditDetType.ToLower() == "dump") {
						returnsLayout.Visibility = ViewStates.Invisible;
					} else {
						soldLayout.Visibility = ViewStates.Invisible;
					}
				}

				nameTextView.Text = line.Product.Name;
				priceView.Text = activity.GetString(Resource.String.price) + line.Sold.Price.ToString("C");
				damaged.Text = line.Damaged.Qty.ToString();
				returns.Text = line.Returns.Qty.ToString();
				sold.Text = line.Sold.Qty.ToString();

				// Presale orders show warehouse stock; other orders show current stock. A figure
				// of zero or below turns red; a positive figure uses the blue (1,124,186).
				if (Order.AsPresale) {
					inventoryView.Text = activity.GetString(Resource.String.proInventoryWhse) + line.Product.CurrentWarehouseInventory.ToString();
					if (line.Product.CurrentWarehouseInventory <= 0)
						inventoryView.SetTextColor(Color.Red);
					else
						inventoryView.SetTextColor(new Color(1, 124, 186));
				}
				else {
					inventoryView.Text = activity.GetString(Resource.String.proInventory) + line.Product.CurrentInventory.ToString();
					if (line.Product.CurrentInventory <= 0)
						inventoryView.SetTextColor(Color.Red);
					else
						inventoryView.SetTextColor(new Color(1, 124, 186));
				}

				// Visibility is only switched on here. When HideProdOnHand is set, the view keeps
				// whatever visibility it already had.
				if (!Config.HideProdOnHand)
					inventoryView.Visibility = ViewStates.Visible;

				nameTextView.Tag = line;
				sold.Tag = line.Sold;
				damaged.Tag = line.Damaged;
				returns.Tag = line.Returns;

				if (convertView == null) {
					sold.Click += LineHandler_Click;
					damaged.Click += LineHandler_Click;
					returns.Click += LineHandler_Click;
					nameTextView.Click += ProdName_Click;
				}

				if (activity.currentPosition != -1 && activity.currentPosition == position)
					ret.SetBackgroundResource(Resource.Drawable.order_template_item_background_selected);
				else
					ret.SetBackgroundResource(Resource.Drawable.order_template_item_background);

				// These three buttons depend only on the lock state and on related lines;
				// blockedProds is not consulted in this layout.
				sold.Enabled= !Order.Locked() && !line.IsRelatedLine;
				damaged.Enabled= !Order.Locked() && !line.IsRelatedLine;
				returns.Enabled= !Order.Locked() && !line.IsRelatedLine;

				return ret;
			}

			/// <summary>
			/// Full order rows handle sold, returns, damaged, counted and next-delivery quantities.
			/// Which sections show depends on projection mode, oneDoc, order type and config.
			/// </summary>
			public View GetOrderView (int position, View convertView, ViewGroup parent)
			{
				var ret = (convertView != null) ? convertView : activity.LayoutInflater.Inflate (Resource.Layout.order_template_item_full_sell, parent, false);

				TextView nameTextView = ret.FindViewById<TextView> (Resource.Id.productNameTextView);
				TextView inventoryView = ret.FindViewById<TextView> (Resource.Id.inventoryTextView);
				TextView soldView = ret.FindViewById<TextView> (Resource.Id.soldTextView);
				TextView previousView = ret.FindViewById<TextView> (Resource.Id.previousTextView);
				TextView nextView = ret.FindViewById<TextView> (Resource.Id.nextTextView);
				Button moreBtn = ret.FindViewById<Button>(Resource.Id.moreBtn);
				TextView countView = ret.FindViewById<TextView> (Resource.Id.countTextView);

				Button damaged = ret.FindViewById<Button>(Resource.Id.removeDamageBtn);
				Button returnsButton = ret.FindViewById<Button>(Resource.Id.returnedButton);
				Button countButton = ret.FindViewById<Button>(Resource.Id.countedButton);
				Button sold = ret.FindViewById<Button>(Resource.Id.removeSoldButton);
				Button deliveryButton = ret.FindViewById<Button>(Resource.Id.nextDelButton);

				LinearLayout previousLinear = ret.FindViewById<LinearLayout>(Resource.Id.previousLayout);
				LinearLayout countLinear = ret.FindViewById<LinearLayout>(Resource.Id.countLayout);
				LinearLayout soldLinear = ret.FindViewById<LinearLayout>(Resource.Id.soldQtyLayout);
				LinearLayout dumpLinear = ret.FindViewById<LinearLayout>(Resource.Id.dumpLayout);
				LinearLayout priceLinear = ret.FindViewById<LinearLayout>(Resource.Id.priceLayout);
				LinearLayout deliveryLinear = ret.FindViewById<LinearLayout>(Resource.Id.nextDelLayout);

				TextView damagedView = ret.FindViewById<TextView>(Resource.Id.damagedTextView);
				TextView returnView = ret.FindViewById<TextView>(Resource.Id.returnTextView);
				TextView countLabelView = ret.FindViewById<TextView>(Resource.Id.countLabelTextView);
				TextView deliveryView = ret.FindViewById<TextView>(Resource.Id.deliveryTextView);
				TextView nextDelView = ret.FindViewById<TextView>(Resource.Id.textView3);

				if (Config.HidePriceInTransaction)
					soldView.Visibility = ViewStates.Gone;

				if (Order.AsPresale)
					deliveryView.Text = activity.GetString (Resource.String.invoiced);
				else
					deliveryView.Text = activity.GetString (Resource.String.delivere);

				var soldLayout = ret.FindViewById<LinearLayout>(Resource.Id.soldLayout);

				LineStruct line = Source [position];

				nameTextView.Text = line.Product.Name;

				if (Order.AsPresale) {
					inventoryView.Text = activity.GetString(Resource.String.proInventoryWhse) + line.Product.CurrentWarehouseInventory.ToString();
				
					if (line.Product.CurrentWarehouseInventory <= 0)
						inventoryView.SetTextColor(Color.Red);
					else {
						inventoryView.SetTextColor(new Color(1, 124, 186));

					}
				}
				else {
					inventoryView.Text = activity.GetString(Resource.String.proInventory) + line.Product.CurrentInventory.ToString();
				
					if (line.Product.CurrentInventory <= 0)
						inventoryView.SetTextColor(Color.Red);
					else {
						inventoryView.SetTextColor(new Color(1, 124, 186));

					}
				}

				if (Config.HideProdOnHand) {
					inventoryView.Visibility = ViewStates.Invisible;
				}

				soldView.Text = activity.GetString(Resource.String.price) + line.Sold.Price.ToString("C");

				if (line.Sold.IsPriceFromSpecial)
					soldView.SetTextColor(Color.Green);
				else
					soldView.SetTextColor(Color.Black);

				// Every section is reset to Visible first, because a recycled view may come from a
				// row whose settings hid some of them. The branches below then hide sections
				// selectively.
				countLinear.Visibility = soldLinear.Visibility = dumpLinear.Visibility = deliveryLinear.Visibility =
					priceLinear.Visibility = soldLayout.Visibility = previousLinear.Visibility = ViewStates.Visible;

				bool blockedCurrent = blockedProds.Contains(line.Product.ProductId);
				// Under LanteLio, this walks all non-voided orders for the same client and looks
				// at every detail for this product that has a countedQty value. Each match
				// overwrites the flag: true for another order, false for the current one. The last
				// match in Order.Orders therefore decides the result.
				bool blockedCountedToday = false;

				if (Config.LanteLioCustomization)
				{
					var ordersAll = Order.Orders.Where(x => !x.Voided && x.Client.ClientId == Order.Client.ClientId).ToList();

					foreach (var order in ordersAll)
					{
						var details = order.Details.Where(x => x.Product.ProductId == line.Product.ProductId).ToList();

						foreach (var detail in details)
						{
							var gotQty = DataAccess.GetSingleUDF("countedQty", detail.ExtraFields);

							if (!string.IsNullOrEmpty(gotQty))
							{
								if (order == Order)
									blockedCountedToday = false;
								else
									blockedCountedToday = true;
							}
						}
					}
				}

				sold.Enabled = !Order.Locked() && !line.IsRelatedLine && !blockedCurrent;
				returnsButton.Enabled = !Order.Locked() && !line.IsRelatedLine && !blockedCurrent;
				damaged.Enabled = !Order.Locked() && !line.IsRelatedLine && !blockedCurrent;
				// Counting is additionally blocked when a count for this product was recorded on
				// another order, as worked out above.
				countButton.Enabled = !Order.Locked() && !line.IsRelatedLine && !blockedCurrent && !blockedCountedToday;
				deliveryButton.Enabled = !Order.Locked() && !line.IsRelatedLine && !blockedCurrent;

				// Projection orders show only the suggested-order side. Invisible keeps the space
				// of the count, sold, dump and price sections, while Gone collapses the sold
				// layout and the inventory.
				if (Order.IsProjection) {
					deliveryView.Text = activity.GetString (Resource.String.suggestedOrder);
					moreBtn.Visibility = ViewStates.Gone;

					countLinear.Visibility = soldLinear.Visibility = dumpLinear.Visibility = priceLinear.Visibility = ViewStates.Invisible;
					soldLayout.Visibility = inventoryView.Visibility = ViewStates.Gone;
				} 
				else {
					// Outside oneDoc, the order type decides the columns. Orders drop damaged and
					// returns. Credits keep only the dump and sold sections, and drop dump too
					// when UseReturnInvoice is set. Returns also drop sold.
					if (!activity.oneDoc) {

						// Order but not oneDoc
						if (Order.OrderType == OrderType.Order) {
							damaged.Visibility = returnsButton.Visibility = ViewStates.Gone;
						} else if (Order.OrderType == OrderType.Credit) {
							countLinear.Visibility = priceLinear.Visibility = deliveryLinear.Visibility = soldLayout.Visibility = ViewStates.Gone;
							if (Config.UseReturnInvoice) {
								dumpLinear.Visibility = ViewStates.Gone;
							}
						} else if (Order.OrderType == OrderType.Return) {
							countLinear.Visibility = priceLinear.Visibility = deliveryLinear.Visibility = soldLayout.Visibility = ViewStates.Gone;
							soldLinear.Visibility = ViewStates.Gone;
						}
					}
				}

				// This is applied last, so it overrides every visibility choice above for the dump
				// and sold sections.
				if (!string.IsNullOrEmpty(Config.DefaultCreditDetType)) {
					if (Config.DefaultCreditDetType.ToLower() == "dump") {
						dumpLinear.Visibility = ViewStates.Gone;
					} else {
						soldLinear.Visibility = ViewStates.Gone;
					}
				}

				if (Projection == null || Order.AsPresale) 
					previousLinear.Visibility = ViewStates.Gone;

				float previous = line.Previous;
				float damaged2 = (line.Damaged != null) ? line.Damaged.Qty : 0;
				float returns = (line.Returns != null) ? line.Returns.Qty : 0;
				// With no counted detail, the count falls back to Previous. Example: Previous 12
				// with no count gives counted 12.
				float counted = (line.Counted.OrderDetail != null) ? (float)line.Counted.Qty : (float)line.Previous;
				float sold2 = (line.Sold != null) ? line.Sold.Qty : 0;
				float ordered = (line.Ordered != null) ? line.Ordered.Qty : 0;

				// Under SyteRa, binding a row with a positive Previous and no count creates a
				// zero-quantity credit detail marked damaged. It writes countedQty "0", sets the
				// default unit and saves the order. Because the detail then exists, later binds of
				// the same line skip this block. Note that this runs inside view binding, so
				// scrolling alone can save the order.
				if (previous > 0 && line.Counted.OrderDetail == null && Config.SyteRaCustomization)
				{
					float ordValue = 0;

					if (line.Counted.OrderDetail == null)
					{
						line.Counted.OrderDetail = new OrderDetail(line.Product, 0, Order);
						line.Counted.OrderDetail.IsCredit = true;
						line.Counted.OrderDetail.Damaged = true;

						Order.AddDetail(line.Counted.OrderDetail);
					}

					UnitOfMeasure uom = null;

					// uom stays null when the product has no units or none of them is marked
					// default.
					if (line.Product.UnitOfMeasures.Count() > 0)
						uom = line.Product.UnitOfMeasures.FirstOrDefault(x => x.IsDefault);

					line.Counted.OrderDetail.ExtraFields = DataAccess.SyncSingleUDF("countedQty", ordValue.ToString(),
						line.Counted.OrderDetail.ExtraFields);

					line.Counted.Qty = (float)ordValue;
					line.Counted.UoM = uom;

					Order.Save();

					counted = (float)ordValue;
				}

				// Delivered comes from GetSoldByCustomer and next from GetNextValue, both in base
				// units after conversion.
				previousView.Text = activity.GetString (Resource.String.delivered) + GetSoldByCustomer (line);
				nextView.Text = activity.GetString (Resource.String.next) + GetNextValue (line);
				countView.Text = previous.ToString ();
				// A "+" marks a quantity that has no detail yet; once a detail exists, the button
				// shows its quantity.
				damaged.Text = (line.Damaged.OrderDetail != null) ? damaged2.ToString () : "+";
				returnsButton.Text = (line.Returns.OrderDetail != null) ? returns.ToString () : "+";
				countButton.Text = (line.Counted.OrderDetail != null) ? counted.ToString () : "+";
				sold.Text = (line.Sold.OrderDetail != null) ? sold2.ToString () : "+";
				deliveryButton.Text = (line.Ordered.OrderDetail != null) ? ordered.ToString () : "+";

				// Each button carries its own quantity part, and moreBtn and the name carry the
				// whole line, for the handlers attached below.
				sold.Tag = line.Sold;
				returnsButton.Tag = line.Returns;
				damaged.Tag = line.Damaged;
				moreBtn.Tag = line;
				countButton.Tag = line.Counted;
				nameTextView.Tag = line;
				deliveryButton.Tag = line.Ordered;

				if (convertView == null) {
					sold.Click += LineHandler_Click;
					returnsButton.Click += LineHandler_Click;
					damaged.Click += LineHandler_Click;
					moreBtn.Click += More_Click;
					countButton.Click += CountedButton_Click;
					deliveryButton.Click += NextDelQtyHandler_Click;
					nameTextView.Click += ProdName_Click;
				}

				if (activity.currentPosition != -1 && activity.currentPosition == position)
					ret.SetBackgroundResource(Resource.Drawable.order_template_item_background_selected);
				else
					ret.SetBackgroundResource(Resource.Drawable.order_template_item_background);

				// Each label turns to RequiredColor when the line flags that entry as required.
				// Otherwise it is reset to black, which also clears the color on recycled views.
				if (line.InvoiceRequired)
					deliveryView.SetTextColor(activity.Resources.GetColor(Resource.Color.RequiredColor));
				else
					deliveryView.SetTextColor(Color.Black);

				if (line.ReturnRequired)
					returnView.SetTextColor(activity.Resources.GetColor(Resource.Color.RequiredColor));
				else
					returnView.SetTextColor(Color.Black);

				if (line.DumpRequired)
					damagedView.SetTextColor(activity.Resources.GetColor(Resource.Color.RequiredColor));
				else
					damagedView.SetTextColor(Color.Black);

				if (line.CountRequired)
					countLabelView.SetTextColor(activity.Resources.GetColor(Resource.Color.RequiredColor));
				else
					countLabelView.SetTextColor(Color.Black);

				if (line.NextDeliveryRequired)
					nextDelView.SetTextColor(activity.Resources.GetColor(Resource.Color.RequiredColor));
				else
					nextDelView.SetTextColor(Color.Black);

				var suggestedTextView = ret.FindViewById<TextView>(Resource.Id.suggesteQtyTextView);

				// Without a client projection, the suggestion is 0, and the label is cleared
				// below.
				double sugg = activity.clientProjection == null ? 0 : activity.clientProjection.GetProjectionForProduct(line.Product);

				// A suggestion appears only when projections are not generated here and one
				// exists. A stored detail for the client, product and next service date replaces
				// the figure, which is then divided by the default unit's conversion. Example:
				// sugg 24, no detail, default "Case" with conversion 12, base "Each" gives "2 Case
				// (24 Each)". The parenthetical always uses the original sugg.
				if (!Config.GenerateProjection && sugg > 0)
				{
					// get the nextService qty
					double suggestedQtyFromProj = sugg;
					var detail = ClientProjectionDetail.List.FirstOrDefault(x=>x.client.ClientId == activity._order.Client.ClientId && x.productId == line.Product.ProductId && x.when.Date == activity.clientProjection.NextServiceDate);

					if (detail != null)
						suggestedQtyFromProj = detail.qty;

					var product = line.Product;
					UnitOfMeasure unitDef = product.UnitOfMeasures.FirstOrDefault(x => x.IsDefault);
					UnitOfMeasure unitBase = product.UnitOfMeasures.FirstOrDefault(x => x.IsBase);

					if (unitDef != null)
						suggestedQtyFromProj = suggestedQtyFromProj / unitDef.Conversion;

					string labelSugg = string.Format("{0} {1}", suggestedQtyFromProj, unitDef != null ? unitDef.Name : "");

					if (unitDef != null && unitBase != null && unitDef.Id != unitBase.Id)
						labelSugg += string.Format(" ({0} {1})", sugg, unitBase != null ? unitBase.Name : "");

					suggestedTextView.Text = "Suggested Qty: " + labelSugg;
				}
				else {
					suggestedTextView.Text = "";
				}

				return ret;
			}

			/// <summary>
			/// Returns Previous minus damaged, returns and counted, with the last three converted
			/// to base units by their UoM and never below zero. Example: Previous 10, damaged 1,
			/// returns 2, counted 4, all without UoM, gives 3. With no counted detail, counted
			/// equals Previous, so the result is 0 for non-negative damaged and returns.
			/// </summary>
			protected float GetSoldByCustomer (LineStruct line)
			{
				float previous = line.Previous;
				float us1 = line.Damaged.Qty;
				float us2 = line.Returns.Qty;
				float us3 = (line.Counted.OrderDetail != null) ? (float)line.Counted.Qty : (float)line.Previous;
				float us4 = line.Sold.Qty;
				float us5 = line.Ordered.Qty;

				if (line.Damaged.UoM != null)
					us1 *= line.Damaged.UoM.Conversion;

				if (line.Returns.UoM != null)
					us2 *= line.Returns.UoM.Conversion;

				if (line.Counted.UoM != null)
					us3 *= line.Counted.UoM.Conversion;

				if (line.Sold.UoM != null)
					us4 *= line.Sold.UoM.Conversion;

				if (line.Ordered.UoM != null)
					us5 *= line.Ordered.UoM.Conversion;

				// Under LanteLio, credit details from the client's other non-voided orders are
				// added too. The current order is skipped because its quantities are already in
				// the line.
				if (Config.LanteLioCustomization)
				{
					var ordersAll = Order.Orders.Where(x => !x.Voided && x.Client.ClientId == Order.Client.ClientId).ToList();

					foreach (var order in ordersAll)
					{
						if (order == Order)
							continue;

						var details = order.Details.Where(x => x.Product.ProductId == line.Product.ProductId).ToList();

						foreach (var detail in details)
						{
							var gotQty = DataAccess.GetSingleUDF("countedQty", detail.ExtraFields);

							// Only details without a countedQty value count here. A non-damaged
							// credit adds to returns, and a damaged detail adds to damaged. These
							// quantities are added raw, without any unit conversion.
							if (string.IsNullOrEmpty(gotQty))
							{
								if (detail.IsCredit && !detail.Damaged)
									us2 += detail.Qty;

								if (detail.Damaged)
									us1 += detail.Qty;
							}
						}
					}
				}

				// Sold and ordered quantities are computed above but do not enter this difference.
				var diff = previous - us1 - us2 - us3;

				if (diff > 0)
					return diff;
				else
					return 0F;

			}

			/// <summary>
			/// Returns counted (or Previous when no count exists) plus sold, each converted by its
			/// UoM and never below zero. Example: counted 5 with no UoM plus sold 2 in a unit of
			/// conversion 6 gives 17.
			/// </summary>
			protected float GetNextValue (LineStruct line)
			{
				float us1 = (line.Counted.OrderDetail != null) ? (float)line.Counted.Qty : (float)line.Previous;
				float us2 = line.Sold.Qty;

				if (line.Counted.UoM != null)
					us1 *= line.Counted.UoM.Conversion;

				if (line.Sold.UoM != null)
					us2 *= line.Sold.UoM.Conversion;

				var diff = us1 + us2;

				if (diff > 0)
					return diff;
				else
					return 0F;
			}

			/// <summary>
			/// Opens an options dialog from a tapped product name, whose tag holds the whole line.
			/// Delete is offered only for lines that are not related lines.
			/// </summary>
			protected void ProdName_Click (object sender, EventArgs e)
			{
				var td = sender as TextView;
				LineStruct	line = td.Tag as LineStruct;

				Android.App.AlertDialog.Builder builder = new Android.App.AlertDialog.Builder(activity);
				builder.SetTitle(activity.GetString(Resource.String.options));

				List<string> modules = new List<string>();
				modules.Add(activity.GetString(Resource.String.productDetails));
				modules.Add(activity.GetString(Resource.String.salesHistory));

				if (!line.IsRelatedLine)
					modules.Add(activity.GetString(Resource.String.delete));

				// The choice is matched by comparing the item's localized text, so the list
				// entries and these comparisons must use the same resource strings. Any entry
				// other than details or history is treated as delete.
				builder.SetItems(modules.ToArray(), (s1, e1) => {

					if (e1.Which != -1)
					{
						if (modules[e1.Which] == activity.GetString(Resource.String.productDetails))
							GoToProductDetails(line.Product);
						else if (modules[e1.Which] == activity.GetString(Resource.String.salesHistory))
							GoToSalesHistory(line.Product);
						else if (!line.IsRelatedLine)
							DeleteLine(line);
					}
				});

				// The empty negative handler lets Cancel simply close the dialog. Because the
				// dialog is not cancelable, back and outside taps do not dismiss it.
				builder.SetNegativeButton(activity.GetString(Resource.String.cancel), (sender2, e2) =>
				{
				});

				builder.SetCancelable(false);
				var popup = builder.Create();
				popup.Show();

			}

			/// <summary>
			/// Same options dialog as ProdName_Click, reached from the row's "more" button, whose
			/// tag also holds the whole line.
			/// </summary>
			protected void More_Click (object sender, EventArgs e)
			{
				var td = sender as Button;
				LineStruct	line = td.Tag as LineStruct;

				Android.App.AlertDialog.Builder builder = new Android.App.AlertDialog.Builder(activity);
				builder.SetTitle(activity.GetString(Resource.String.options));

				List<string> modules = new List<string>();
				modules.Add(activity.GetString(Resource.String.productDetails));
				modules.Add(activity.GetString(Resource.String.salesHistory));

				if(!line.IsRelatedLine)
					modules.Add(activity.GetString(Resource.String.delete));

				builder.SetItems(modules.ToArray(), (s1, e1) => {
					
					if (e1.Which != -1) {
						if (modules [e1.Which] == activity.GetString (Resource.String.productDetails))
							GoToProductDetails (line.Product);
						else if (modules [e1.Which] == activity.GetString (Resource.String.salesHistory))
							GoToSalesHistory (line.Product);
						else if (!line.IsRelatedLine)
							DeleteLine (line);
						// The return ends the lambda after a choice; it changes no result, since
						// nothing follows it.
						return;
					}
				});

				builder.SetNegativeButton(activity.GetString(Resource.String.cancel), (sender2, e2) =>
				{
				});

				builder.SetCancelable(false);
				var popup = builder.Create();
				popup.Show();
			}
		}
	}
}
