/*
 * Shows one order as an editable template: previously ordered items and order lines are merged
 * into one list, and the user adds or changes quantities, prices and units before sending or
 * closing the order. OnCreate finds the order by the id in the intent and then runs PrepareList.
 * PrepareList builds TemplateLine objects from the client's order history and, by configuration,
 * from authorized in-stock products. SyncLinesWithOrder then attaches the order's details to those
 * lines and UpdateUI recomputes the totals. The nested ListAdapter draws the lines; its edit
 * dialog writes details back to the order and calls RefreshList, which rebuilds the lines and a
 * new adapter. Barcode scans, OnNewIntent returns from other screens and menu actions change the
 * same shared order, lines, adapter, currentPosition and lastDetail fields, and FinalizeOrder or
 * SendIt end the session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Text;
using Android.Widget;
using DrameTia;
using System.Globalization;
using Xamarin.Essentials;
using Android.Content.Res;
using Android.Hardware;

namespace CalbeRix
{
	/// <summary>
	/// The custom action lets other screens start this activity by action string. With SingleTop,
	/// an intent sent while this activity is on top goes to OnNewIntent instead of creating a
	/// second instance, which is how product screens report the detail they just added.
	/// </summary>
	[IntentFilter(new[] { ourIntentAction }, Categories = new[] { Android.Content.Intent.CategoryDefault })]
	[Activity(Label = "@string/addSalesItems", MainLauncher = false, LaunchMode = LaunchMode.SingleTop)]
	public class NewOrderTemplateActivity : ElmetroScannerActivity
	{
		private const string ourIntentAction = "elmetro.ordertemplate";
		// Extra keys shared with the screens this activity opens and the screens that return to
		// it; both sides must use the same strings.
		private const string orderIdIntent = "orderId";
		private const string productIdIntent = "productIdIntent";
		private const string itemTypeIntent = "itemTypeIntent";
		private const string lastDetailIdIntent = "lastDetail";

		private Dictionary<string, TextView> buttons = new Dictionary<string, TextView>();
		// Only the count is used, to decide whether the special-offers toast is shown on resume.
		private List<Offer> offers = new List<Offer>();
		// Full set of template lines for the order; the adapter may show only a filtered subset,
		// but its items are the same line objects.
		private List<TemplateLine> lines = new List<TemplateLine>();

		private ListView listView;
		private TextView linesNumber, qty, clientName, subtotalLabel, discountLabel, taxLabel, totalLabel, shipDate;
		private Button productsButton, categoriesButton, searchButton, addCreditButton, doneButton, sendOrderButton;
		private DatePickerDialogFragment dialog;

		// Lock object for SendIt; together with the sent flag it keeps a second send request from
		// starting once a send has succeeded.
		private object o = new object();

		private TextView poNumber;
		private TextView driverName;
		private TextView orderComment;

		// Index into the adapter's current list of the row that is highlighted, or -1 when no row
		// is highlighted; set after scans and edits.
		private int currentPosition = -1;

		private Order order;
		private bool sent;
		private ListAdapter adapter;
		public AlertDialog responseDialog;

		// Set when the client's extra properties hold VENDOR=YES, compared without case. It makes
		// PrepareList skip the history-based template and lets price edits bypass the price checks
		// in AddEditValue.
		bool isVendor = false;
        // Copied from the order in OnCreate; when true, the search button looks first inside the
        // lines already shown.
        bool isDelivery;
		// The layout must be loaded first because every later step writes to view fields. If the
		// order can't be found the activity returns to the main screen before any field that needs
		// the order is touched.
		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);

			InitializeActivity();

			// A missing extra leaves the id at 0, which is then looked up like any other id; if no
			// order matches, the lookup yields null and the activity exits.
			int orderId = 0;
			if (Intent.Extras != null && Intent.Extras.Get(orderIdIntent) != null)
			{
				orderId = (Convert.ToInt32(Intent.Extras.Get(orderIdIntent).ToString()));
			}

			order = Order.Orders.FirstOrDefault(x => x.OrderId == orderId);

			if (order == null)
			{
				string errorMessage = "Not found order in Order Template";
				Logger.CreateLog(errorMessage);

				GoBackToMainActivity();
				return;
			}

			UpdateTemplateName(order);

			Logger.CreateLog("Activity template with id: " + GetHashCode() + " for order id: " + order.UniqueId);

			if (order.Client.ExtraProperties != null)
			{
				// The vendor flag is read before PrepareList runs because PrepareList takes a
				// different path for vendors.
				var vendor = order.Client.ExtraProperties.FirstOrDefault(x => x.Item1.ToUpperInvariant() == "VENDOR");
				if (vendor != null)
				{
					if (vendor.Item2.ToUpperInvariant() == "YES")
						isVendor = true;
				}
			}

			offers = Offer.GetOffersVisibleToClient(order.Client, false).ToList();

			clientName.Text = order.Client.ClientName;

			// The discount label is hidden only when the client uses neither an order discount nor
			// a per-line discount.
			if (!order.Client.UseDiscount && !order.Client.UseDiscountPerLine)
			{
				discountLabel.Visibility = ViewStates.Invisible;
			}

			PrepareList();

			// temp starts as the full line list and is narrowed below. Example: an order whose
			// only detail is the configured default item shows every line, while an order with two
			// real details shows only the lines that carry a detail.
			List<TemplateLine> temp = lines;

			if (Config.DefaultItem > 0 && order.Details.Count == 1 && order.Details[0].Product.ProductId == Config.DefaultItem)
				whatToViewInList = WhatToViewInList.All;
			else if (order.Details.Count > 0)
			{
				temp = lines.Where(x =>
				{
					if (x is StandartTemplateLine)
						return (x as StandartTemplateLine).Detail != null;
					else
						return (x as GroupedTemplateLine).Details.Count > 0;
				}).ToList();
				whatToViewInList = WhatToViewInList.Selected;
			}

			adapter = new ListAdapter(this, temp, order);
			listView.Adapter = adapter;

			// The credit button appears only for non-quote orders of clients allowed to mix sale
			// and credit in one document. Presale orders get the send button, other orders get the
			// done button, and the two are never both visible.
			addCreditButton.Visibility = !order.IsQuote && order.Client.AllowOneDoc ? ViewStates.Visible : ViewStates.Gone;
			sendOrderButton.Visibility = order.AsPresale ? ViewStates.Visible : ViewStates.Gone;
			doneButton.Visibility = order.AsPresale ? ViewStates.Gone : ViewStates.Visible;
			// A locked order can't be changed, so every button that adds products is turned off;
			// OnResume repeats this and also disables the done button.
			if (order.Locked())
			{
				categoriesButton.Enabled = false;
				addCreditButton.Enabled = false;
				searchButton.Enabled = false;
				productsButton.Enabled = false;
			}

			isDelivery = order.IsDelivery;

			// Saving with Modified set marks the order as touched as soon as it is opened, even if
			// the user changes nothing.
			order.Modified = true;
			order.Save();

			// The client's special PO is copied onto non-presale orders only; presale orders get
			// their PO through the prompt below.
			if (!order.AsPresale)
				AddClientPoNumber();

			if (order.AsPresale && order.ShipDate != DateTime.MinValue)
			{
				shipDate.Visibility = ViewStates.Visible;
				shipDate.Text = GetString(Resource.String.shipdate) + order.ShipDate.ToShortDateString();
			}

			if (order.AsPresale)
			{
				if (!string.IsNullOrEmpty(order.PONumber))
				{
					poNumber.Text = GetString(Resource.String.porefnum) + " " + order.PONumber;
				}

				// The driver chosen earlier is kept as a Salesman entry in the order's extra
				// fields. Convert.ToInt32 throws if that entry is not numeric.
				string salesmanid = DataAccess.GetSingleUDF("Salesman", order.ExtraFields);

				if (!string.IsNullOrEmpty(salesmanid))
				{
					SalesmanRole selectedRole = SalesmanRole.Driver | SalesmanRole.DSD;
					int salesmanId = Convert.ToInt32(salesmanid);

					var salesman = Salesman.List.FirstOrDefault(x => x.Id == salesmanId);
					if (salesman != null)
					{
						driverName.Text = GetString(Resource.String.driverLabelTitle) + " " + salesman.Name;
					}
				}

				// At most one prompt starts here, in order of priority: ship date, then PO number,
				// then driver. The later prompts are chained from the callbacks of the earlier
				// ones, in SetShipDate and GetPONumber.
				if (Config.ShipDateIsMandatory && order.ShipDate == DateTime.MinValue)
				{
					SetShipDate();
				}
				else if ((Config.POIsMandatory || order.Client.POIsMandatory) && string.IsNullOrEmpty(order.PONumber))
					GetPONumber();
				else if (Config.SelectDriverFromPresale && string.IsNullOrEmpty(order.ExtraFields))
				{
					SelectSalesman(order.ShipDate, false);
				}
			}

			Intent.Dispose();
		}

		// Binds every view field and wires the button handlers; OnDestroy unwires the same
		// handlers, so a new button handler must be added in both places.
		private void InitializeActivity()
		{
			SetContentView(Resource.Layout.NewOrderTemplateActivityLayout);

			listView = FindViewById<ListView>(Resource.Id.srpActivityLayoutProductsList);
			clientName = FindViewById<TextView>(Resource.Id.newOrderActivityClientName);
			linesNumber = FindViewById<TextView>(Resource.Id.NewOrderTemplateActivityLinesNumber);
			qty = FindViewById<TextView>(Resource.Id.newOrderActivityQty);
			subtotalLabel = FindViewById<TextView>(Resource.Id.NewOrderTemplateActivityLayoutSubtotal);
			discountLabel = FindViewById<TextView>(Resource.Id.NewOrderTemplateActivityLayoutDiscount);
			totalLabel = FindViewById<TextView>(Resource.Id.NewOrderTemplateActivityLayoutTotal);
			taxLabel = FindViewById<TextView>(Resource.Id.PreviouslyOrderedTemplateActivityLayoutTax);
			shipDate = FindViewById<TextView>(Resource.Id.NewOrderTemplateActivityLayoutShipDate);

			productsButton = FindViewById<Button>(Resource.Id.NewOrderTemplateActivityLayoutProducts);
			categoriesButton = FindViewById<Button>(Resource.Id.NewOrderTemplateActivityLayoutCategories);
			searchButton = FindViewById<Button>(Resource.Id.NewOrderTemplateActivityLayoutSearch);
			addCreditButton = FindViewById<Button>(Resource.Id.NewOrderTemplateActivityLayoutAddCredit);
			doneButton = FindViewById<Button>(Resource.Id.NewOrderTemplateActivityLayoutDone);
			sendOrderButton = FindViewById<Button>(Resource.Id.NewOrderTemplateActivityLayoutSendOrder);
			sendOrderButton.Click += PreviouslyOrderedTemplateActivityLayoutSendOrder_Click;
			productsButton.Click += PreviouslyOrderedTemplateActivityLayoutProd_Click;
			categoriesButton.Click += this.PreviouslyOrderedTemplateActivityLayoutViewCats_Click;
			searchButton.Click += this.PreviouslyOrderedTemplateActivityLayoutSearch_Click;
			addCreditButton.Click += this.PreviouslyOrderedTemplateActivityLayoutAddCredit_Click;
			doneButton.Click += this.PreviouslyOrderedTemplateActivityLayoutDone_Click;

			// When prices are hidden, the four money labels are removed from the layout; UpdateUI
			// still computes their text.
			if (Config.HidePriceInTransaction)
			{
				subtotalLabel.Visibility = ViewStates.Gone;
				discountLabel.Visibility = ViewStates.Gone;
				totalLabel.Visibility = ViewStates.Gone;
				taxLabel.Visibility = ViewStates.Gone;
			}

			poNumber = FindViewById<TextView>(Resource.Id.PoNumberTextView);
			driverName = FindViewById<TextView>(Resource.Id.driverNameTextView);

			// Invisible keeps the driver and PO labels' space in the layout so the header doesn't
			// shift when they are filled later, whereas Gone removes the comment label entirely.
			if (!Config.SelectDriverFromPresale)
			{
				driverName.Visibility = ViewStates.Invisible;
			}

			if (!Config.POIsMandatory)
				poNumber.Visibility = ViewStates.Invisible;

			orderComment = FindViewById<TextView>(Resource.Id.orderCommentTextView);

			if (Config.ViewAllComments)
			{
				orderComment.Visibility = ViewStates.Invisible;
			}
			else
				orderComment.Visibility = ViewStates.Gone;
		}

		// Title depends on the order kind: a presale is shown as a quote or a presale, and any
		// other order as a template.
		private void UpdateTemplateName(Order order)
		{
			if (order.AsPresale)
			{
				if (order.IsQuote)
					SetTitle(Resource.String.quote);
				else
					SetTitle(Resource.String.presale);
			}
			else
			{
				SetTitle(Resource.String.orderTemplate);
			}
		}

		// Rebuilds lines from nothing on every call, so any state kept on a TemplateLine is lost
		// each time the list is refreshed. A vendor gets only the lines created from the order's
		// own details.
		private void PrepareList()
		{
			lines.Clear();

			if (isVendor)
			{
				SyncLinesWithOrder();
				return;
			}

			List<LastTwoDetails> orderedProducts = new List<LastTwoDetails>();

			// With LeftOrderTemplateEmpty set, no history or authorized products are loaded, and
			// the template then holds only lines for existing order details.
			if (!Config.LeftOrderTemplateEmpty)
			{
				// The client's ordered list is computed once and cached on the client object, so
				// excluded items and history are read from storage only the first time any
				// template for that client is built.
				if (order.Client.OrderedList == null)
				{
					List<int> excludedProductsIds = new List<int>();
					var excludedItems = order.Client.NonVisibleExtraProperties.FirstOrDefault(x => x != null && x.Item1.ToLowerInvariant() == "excludeditems");
					if (excludedItems != null)
					{
						// The excludeditems value is a comma-separated list of product ids; for
						// example "12,40" excludes products 12 and 40. A non-numeric entry makes
						// Convert.ToInt32 throw.
						foreach (var s in excludedItems.Item2.Split(',').ToList())
						{
							excludedProductsIds.Add(Convert.ToInt32(s));
						}
					}
                    IList<LastTwoDetails> ordered = InvoiceDetail.ClientOrderedItemsEx(order.Client.ClientId, true);
                    order.Client.OrderedList = ordered.Where(x => !excludedProductsIds.Contains(x.Last.ProductId)).ToList();
                }

				orderedProducts = order.Client.OrderedList.ToList();

				// Adds authorized products the client never ordered as placeholder history
				// entries. Quantity 0 keeps them from being marked previously ordered below, and
				// Date is set to the largest possible value.
				if (Config.PopulateTemplateAuthProd)
				{ // Authorized Products

					IEnumerable<Product> lprod;

					if (order.Client.CategoryId > 0)
					{
						lprod = ClientCategoryProducts.Find(order.Client.CategoryId).Products;
					}
					else
						lprod = Product.Products;

					foreach (Product prod in lprod)
					{
						// Products with no inventory for this order kind are left out of the
						// template.
						if (prod.GetInventory(order.AsPresale, true) <= 0)
							continue;

						// A product already in the history keeps its real history entry; only
						// missing products get a placeholder.
						if (orderedProducts.FirstOrDefault(x=>x != null && x.Last.ProductId == prod.ProductId) == null)
						{
							// Add
							LastTwoDetails detail = new LastTwoDetails();
							detail.Last = new InvoiceDetail();
							detail.Last.ClientId = order.Client.ClientId;
							detail.Last.Date = DateTime.MaxValue;
							detail.Last.InvoiceId = 0;
							detail.Last.Price = 0;
							detail.Last.ProductId = prod.ProductId;
							detail.Last.Quantity = 0;
							detail.Previous = null;
							orderedProducts.Add(detail);
						}
					}
				}
			}

			// Only get the products that the client is authorized to
			List<int> authorizedCategories = null;
			// Despite the name, the list holds product ids of the client's category, and lines for
			// products outside it are skipped.
			if (order.Client.CategoryId != 0)
			{
				authorizedCategories = ClientCategoryProducts.Find(order.Client.CategoryId).Products.Select(x => x.ProductId).ToList();
			}

			foreach (LastTwoDetails detail in orderedProducts)
			{
				// History entries are skipped when the product no longer resolves, when the
				// quantity is negative, or when the product has category 0.
				if (detail.Last.Product == null || detail.Last.Quantity < 0 || detail.Last.Product.CategoryId == 0)
					continue;

				if (authorizedCategories != null && !authorizedCategories.Contains(detail.Last.Product.ProductId))
					continue;

				TemplateLine line;

				// Products sold by weight or tracked by lot need several details per product, so
				// they get a grouped line; all others get a standard line that holds a single
				// detail.
				if (detail.Last.Product.SoldByWeight || detail.Last.Product.UseLot || detail.Last.Product.UseLotAsReference)
					line = new GroupedTemplateLine();
				else
					line = new StandartTemplateLine();


				line.Product = detail.Last.Product;
				line.AsPresale = order.AsPresale;

				// Only entries with a positive quantity carry last-visit data; the placeholder
				// entries added above never reach this branch.
				if (detail.Last.Quantity > 0)
				{
					line.PreviouslyOrdered = true;
					line.PreviouslyOrderedPrice = Math.Round(detail.Last.Price, Config.Round);
					line.PreviouslyOrderedUoM = UnitOfMeasure.List.FirstOrDefault(x => x.Id == detail.Last.UnitOfMeasureId);
					line.PreviouslyOrderedQty = (float)detail.Last.Quantity;
					line.PerWeek = detail.PerWeek;
					line.LastVisit = detail.Last.Date;
				}

				// ExpectedPrice is always the list price, while Price becomes a special price when
				// the client has one; the adapter colors the price when IsPriceFromSpecial is set.
				double expectedPrice = Product.GetPriceForProduct(line.Product, order, false, false, true);
				line.ExpectedPrice = expectedPrice;

				double price;
				if (Offer.ProductHasSpecialPriceForClient(line.Product, order.Client, out price))
				{
					line.Price = price;
					line.IsPriceFromSpecial = true;
				}
				else
				{
					line.Price = expectedPrice;
					line.IsPriceFromSpecial = false;
				}

				// Prices are computed per base unit and then scaled to the line's unit. Example: a
				// base price of 2.00 with a case unit of conversion 12 gives 24.00 on the line.
				// With UseLastUoM the unit last ordered is used; otherwise the product's default
				// unit is used.
				if (!string.IsNullOrEmpty(line.Product.UoMFamily))
				{
					if (Config.UseLastUoM && detail.Last.UnitOfMeasureId > 0)
					{
						if (line.PreviouslyOrderedUoM != null)
						{
							line.ExpectedPrice = line.ExpectedPrice * line.PreviouslyOrderedUoM.Conversion;
							line.Price = line.Price * line.PreviouslyOrderedUoM.Conversion;
							line.UoM = line.PreviouslyOrderedUoM;
						}
						else
						{
							Logger.CreateLog("bad data, last detail with uomid=" + detail.Last.UnitOfMeasureId.ToString() + " and UoM not found");
						}
					}
					else
					{
						UnitOfMeasure uom = line.Product.UnitOfMeasures.FirstOrDefault(x => x.IsDefault);

						if (uom != null)
						{
							line.ExpectedPrice = line.ExpectedPrice * uom.Conversion;
							line.Price = line.Price * uom.Conversion;
							line.UoM = uom;

						}
						else
						{
							Logger.CreateLog("bad data, UOM without default");
						}
					}
				}

				// With prices hidden, both prices are zeroed after all the scaling, so the list
				// and the edit dialog start from 0.
				if (Config.HidePriceInTransaction)
				{
					line.Price = 0;
					line.ExpectedPrice = 0;
				}

				lines.Add(line);
			}

			// After the template lines exist, the order's details are attached to them; this also
			// refreshes the totals.
			SyncLinesWithOrder();
		}

		/// <summary>Merges the order details into the template lines</summary>
		private void SyncLinesWithOrder()
		{
			// Holds detail lines collected here; the merge below writes into lines directly.
			List<OdLine> actualLines = new List<OdLine>();

			List<int> relatedDetails = new List<int>(order.Details.Where(x => x.RelatedOrderDetail > 0).Select(x => x.RelatedOrderDetail));

			foreach (OrderDetail orderDetail in order.Details)
			{
				// A detail matches the first line with the same product, credit and damaged flags.
				// A standard line keeps only the last matching detail it is given, while a grouped
				// line collects every matching detail.
				TemplateLine line = lines.FirstOrDefault(x => IsCompatible(orderDetail, x));
				if (line == null)
				{
					// Details with no matching template line, such as credits or products outside
					// the history, get a new line of the right kind so every detail appears in the
					// list.
					if (orderDetail.Product.SoldByWeight || orderDetail.Product.UseLot || orderDetail.Product.UseLotAsReference)
					{
						line = new GroupedTemplateLine();
					}
					else
						line = new StandartTemplateLine();

					line.Product = orderDetail.Product;
					line.AsPresale = order.AsPresale;
					line.IsCredit = orderDetail.IsCredit;
					line.Damaged = orderDetail.Damaged;

					// A standard line takes its unit and list price from the detail. It is flagged
					// as special only when the detail's price equals the client's special price
					// for that unit.
					if (line is StandartTemplateLine)
					{
						line.UoM = orderDetail.UnitOfMeasure;
						line.ExpectedPrice = orderDetail.ExpectedPrice;

						double price;
						if (Offer.ProductHasSpecialPriceForClient(line.Product, order.Client, out price, line.UoM))
						{
							line.IsPriceFromSpecial = orderDetail.Price == price;
						}
						else
							line.IsPriceFromSpecial = false;

						(line as StandartTemplateLine).Detail = orderDetail;
					}
					else
					{
						line.UoM = line.Product.UnitOfMeasures.FirstOrDefault(x => x.IsDefault);

						line.ExpectedPrice = Product.GetPriceForProduct(line.Product, order, false, false, true);

						double price;
						if (Offer.ProductHasSpecialPriceForClient(line.Product, order.Client, out price))
						{
							line.Price = price;
							line.IsPriceFromSpecial = true;
						}
						else
						{
							line.Price = line.ExpectedPrice;
							line.IsPriceFromSpecial = false;
						}

						if (line.UoM != null)
						{
							line.ExpectedPrice = line.ExpectedPrice * line.UoM.Conversion;
							line.Price = line.Price * line.UoM.Conversion;
						}

						(line as GroupedTemplateLine).Details.Add(orderDetail);
					}

					lines.Add(line);
				}
				else
				{
					if (line is StandartTemplateLine)
					{
						line.UoM = orderDetail.UnitOfMeasure;
						line.ExpectedPrice = orderDetail.ExpectedPrice;

						double price;
						if (Offer.ProductHasSpecialPriceForClient(line.Product, order.Client, out price, line.UoM))
						{
							line.IsPriceFromSpecial = orderDetail.Price == price;
						}
						else
							line.IsPriceFromSpecial = false;

						(line as StandartTemplateLine).Detail = orderDetail;
					}
					else
						(line as GroupedTemplateLine).Details.Add(orderDetail);
				}
			}

			// Lines are re-sorted after new ones may have been appended, and the totals are
			// refreshed because the details may have changed.
			lines = SortDetails.SortedDetails(lines).ToList();

			UpdateUI();
		}

		// Two details for the same product land on different lines when one is a credit and the
		// other is not, or when their damaged flags differ; for example a sale and a damaged
		// credit of product 7 give two rows.
		private bool IsCompatible(OrderDetail orderDetail, TemplateLine line)
		{
			if (line.Product.ProductId != orderDetail.Product.ProductId)
				return false;

			if (line.IsCredit != orderDetail.IsCredit)
				return false;

			if (line.Damaged != orderDetail.Damaged)
				return false;

			return true;
		}

		// Recomputes header counts and money totals from the order's details; any exception is
		// reported through TrackError instead of ending the activity.
		public void UpdateUI()
		{
			try
			{
				IList<OrderDetail> orderDetails = order.Details;

				linesNumber.Text = GetString(Resource.String.lines) + orderDetails.Count.ToString(CultureInfo.CurrentCulture);

				// Flags mixed units when a detail without a unit follows one that has a unit, or
				// when two unit ids differ. Example: units A, A, B stop at B with differentUom
				// set.
				bool differentUom = false;
				UnitOfMeasure previousUom = null;
				foreach (OrderDetail od in orderDetails)
				{
					if (od.UnitOfMeasure == null && previousUom != null)
					{
						differentUom = true;
						break;
					}

					if (od.UnitOfMeasure != null && previousUom == null)
					{
						previousUom = od.UnitOfMeasure;
					}

					if (od.UnitOfMeasure != null && previousUom != null && od.UnitOfMeasure.Id != previousUom.Id)
					{
						differentUom = true;
						break;
					}
				}

				if (!differentUom)
				{
					// Only non-credit details that SkipDetailQty does not exclude are summed, so
					// returns don't reduce the displayed quantity.
					float hld = 0;

					foreach (OrderDetail od in orderDetails)
					{
						if (!od.IsCredit && !od.SkipDetailQty(order))
							hld += od.Qty;
					}

					qty.Text = GetString(Resource.String.quantity) + hld.ToString(CultureInfo.CurrentCulture);
				}
				else
					qty.Visibility = ViewStates.Invisible;

				// Totals come from the order's own calculations and are formatted as currency in
				// the device culture.
				subtotalLabel.Text = GetString(Resource.String.itemscost) + order.CalculateItemCost().ToString("C", CultureInfo.CurrentCulture);
				discountLabel.Text = GetString(Resource.String.discount) + order.CalculateDiscount().ToString("C", CultureInfo.CurrentCulture);
				taxLabel.Text = GetString(Resource.String.tax) + order.CalculateTax().ToString("C", CultureInfo.CurrentCulture);
				totalLabel.Text = GetString(Resource.String.total) + order.OrderTotalCost().ToString("C", CultureInfo.CurrentCulture);
			}
			catch (Exception ex)
			{
				TrackError(ex);
			}
		}

		// Each start stamps the order with the last known position. An ActivityState entry holding
		// the order id is added only if none exists for this activity type.
		protected override void OnStart()
		{
			base.OnStart();

			if (order == null)
				return;

			if (order != null)
			{
				order.Latitude = DataAccess.LastLatitude;
				order.Longitude = DataAccess.LastLongitude;
			}

			ActivityState state = ActivityState.GetState(GetType().FullName);

			if (state == null)
			{
				// No state for that activity. This is the first time this activity has executed
				// It may not have finished executing. Just store the activity type
				state = new ActivityState();
				state.ActivityType = GetType().FullName;
				state.State[orderIdIntent] = order.OrderId.ToString();
				ActivityState.AddState(state);
			}

		}

		// Lock state can change while other screens are open, so it is checked again on every
		// resume and also disables the done button.
		protected override void OnResume()
		{
			base.OnResume();

			if (order.Locked())
			{
				productsButton.Enabled = false;
				categoriesButton.Enabled = false;
				searchButton.Enabled = false;
				addCreditButton.Enabled = false;
				doneButton.Enabled = false;
			}

			// The offers toast is shown at most once per activity instance, because the flag is
			// set on the first resume whether or not offers exist.
			if (!offerToastShowed && offers.Count > 0)
				Toast.MakeText(this, GetString(Resource.String.specialoffersareavail), ToastLength.Long).Show();

			offerToastShowed = true;

			LoadNextActivity();

			// Lines may have been edited in other screens, so the adapter is told to redraw on
			// every resume.
			adapter.NotifyDataSetChanged();
		}

		// Back is turned into finalization so the order is checked, voided or deleted before
		// leaving; every key press is recorded as an event before the key is tested.
		public override bool OnKeyDown([GeneratedEnum] Keycode keyCode, KeyEvent e)
		{
			RecordGAEvent("back button");
			if (keyCode == Keycode.Back)
			{
				FinalizeOrder();
				return true;
			}

			return base.OnKeyDown(keyCode, e);
		}

		private bool offerToastShowed = false;

		// Copies the client's specialpo property into the PO only when the order has no PO yet, so
		// a PO the user entered is never overwritten.
		private void AddClientPoNumber()
		{
			if (string.IsNullOrEmpty(order.PONumber))
				if (order.Client.ExtraProperties != null)
				{
					var clientPoProp = order.Client.ExtraProperties.FirstOrDefault(x => x.Item1.ToLowerInvariant() == "specialpo");
					if (clientPoProp != null)
					{
						if (!string.IsNullOrEmpty(clientPoProp.Item2))
						{
							order.PONumber = clientPoProp.Item2;
							order.Save();
						}
					}
				}
		}

		// Callback for PrinterProvider.PrintDocument; number is the copy count. It returns an
		// empty string on success, or the cannot-print message if any copy fails. For two copies
		// where the second fails, both are attempted and the message is returned.
		string PrintBatch(int number)
		{
			IPrinter printer = PrinterProvider.CurrentPrinter();
			bool print = true;
			for (int i = 0; i < number; i++)
			{
				if (order.OrderType == OrderType.Consignment)
				{
					if (!printer.PrintConsignment(order, !order.Finished, true, true, false))
						print = false;
				}
				else
				{
					// A printed order number is generated once, before the first print, when
					// configuration asks for numbers on presales or preorders, and it is saved so
					// reprints reuse it.
					if (string.IsNullOrEmpty(order.PrintedOrderId))
					{
						if ((order.AsPresale && Config.GeneratePresaleNumber) || (!order.AsPresale && Config.GeneratePreorderNum)) // GENERATE NUMBER HERE
						{
							order.PrintedOrderId = InvoiceIdProvider.CurrentProvider().GetId(order);
							order.Save();
						}
					}

					if (!printer.PrintOrder(order, !order.Finished))
						print = false;
				}
			}


			if (!print)
				return GetString(Resource.String.cantprintorder);

			return string.Empty;
		}

		// After confirmation, sets every previously ordered line's price to the price last paid,
		// converted to the line's unit. Example: 24.00 per case of 12 becomes 2.00 for a unit of
		// conversion 1. Standard lines without a detail are left unchanged.
		private void UseLspInAllLines()
		{
			this.DisplayDialog(GetString(Resource.String.atention), GetString(Resource.String.applyingLSPToEveryLine), false, GetString(Resource.String.yes), GetString(Resource.String.no),
				(sender, e) =>
				{
					foreach (TemplateLine line in lines)
					{
						if (line.PreviouslyOrdered)
						{
							if (line is StandartTemplateLine)
							{
								StandartTemplateLine stline = line as StandartTemplateLine;
								double price = line.PreviouslyOrderedPrice;
								if (stline.UoM != null)
								{
									if (stline.PreviouslyOrderedUoM != null)
									{
										price = price / stline.PreviouslyOrderedUoM.Conversion;
									}
									price = price * stline.UoM.Conversion;
								}
								if (stline.Detail != null)
									stline.Detail.Price = price;
							}
							else
							{
								GroupedTemplateLine gLine = line as GroupedTemplateLine;
								// price will be store by unit of measure. We need to convert back the lvp to the regular price
								double lvp = gLine.PreviouslyOrderedPrice;
								if (gLine.PreviouslyOrderedUoM != null)
								{
									lvp = lvp / gLine.PreviouslyOrderedUoM.Conversion;
								}

								foreach (OrderDetail detail in gLine.Details)
								{
									if (detail.UnitOfMeasure != null)
										detail.Price = lvp * detail.OriginalUoM.Conversion; // prices are stored by uom
									else
										detail.Price = lvp;
								}
							}
						}
					}
					// One save after all lines are changed, then both the list and the totals are
					// redrawn.
					order.Save();

					adapter.NotifyDataSetChanged();
					UpdateUI();
				}, null);
		}

		// Edits the ShipVia entry kept in the order's extra fields, which the send checks read
		// when ShipViaMandatory is set. The numeric label of the shared layout is hidden because
		// only text is entered.
		private void AddEditShipVia()
		{
			LayoutInflater factory = LayoutInflater.From(this);
			View v = factory.Inflate(Resource.Layout.simple_edition, null);
			AlertDialog.Builder alert = new AlertDialog.Builder(this);
			alert.SetTitle(GetString(Resource.String.shipvia));
			alert.SetView(v);

			TextView userInput1 = v.FindViewById<TextView>(Resource.Id.simpleEditionNumber);
			userInput1.Visibility = ViewStates.Gone;

			EditText userInput = v.FindViewById<EditText>(Resource.Id.simpleEditionString);

			string prev = DataAccess.GetSingleUDF("ShipVia", order.ExtraFields);
			if (!string.IsNullOrEmpty(prev))
				userInput.Text = prev;

			alert.SetCancelable(false);
			alert.SetPositiveButton(GetString(Resource.String.save), delegate {
				order.ExtraFields = DataAccess.SyncSingleUDF("ShipVia", userInput.Text, order.ExtraFields);
				order.Save();
			});

			alert.SetNegativeButton(GetString(Resource.String.Cancel), delegate {
			});
			AlertDialog responseDialog = alert.Create();

			responseDialog.Show();
			responseDialog.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);
		}

		// Lets the user pick the issuing company; the current company id is passed to preselect
		// it, or null when the order has none.
		private void SelectCompany()
		{
			this.SelectCompanyDialog(order.SalesmanId, order.Client.ClientId, () =>
			{
				order.CompanyName = CompanyInfo.SelectedCompany.CompanyName;
				order.CompanyId = CompanyInfo.SelectedCompany.CompanyId;
				order.Save();
			}, order.CompanyId == 0 ? null : order.CompanyId.ToString());
		}

		// Presale orders pass through a chain of checks in a fixed order: minimum weight, minimum
		// amount, mandatory comments, signature name, ship-via and images. The first failure shows
		// a dialog and stops. Example: minimum weight 100 and order weight 80 stops at the first
		// check. Non-presale orders go straight to SendOrders.
		private void PreviouslyOrderedTemplateActivityLayoutSendOrder_Click(object sender, EventArgs e)
		{
			RecordGAEvent("send order button");

			if (order.AsPresale)
			{
				double totalWeight = order.TotalWeight;
				if (Config.MinimumWeight > 0 && totalWeight < Config.MinimumWeight)
				{
					this.DisplayDialog(GetString(Resource.String.atention),
						 string.Format(GetString(Resource.String.minweight), Config.MinimumWeight, totalWeight));
					return;
				}

				double totalOrderAmount = order.OrderTotalCost();
				if (!Config.Taltavel && Config.MinimumAmount > 0 && totalOrderAmount < Config.MinimumAmount)
				{
					this.DisplayDialog(GetString(Resource.String.atention),
						 string.Format(GetString(Resource.String.minamount), Config.MinimumAmount.ToString("C"), totalOrderAmount.ToString("C")));
					return;
				}

				if (string.IsNullOrEmpty(order.Comments) && Config.PresaleCommMandatory)
				{
					this.DisplayDialog(GetString(Resource.String.atention), GetString(Resource.String.orderCommentsMandatory));
					return;
				}

				if ((Config.SignatureNameRequired) && (string.IsNullOrEmpty(order.SignatureName)))
				{
					this.DisplayDialog(GetString(Resource.String.atention), GetString(Resource.String.signatureRequired));
					return;
				}
				
				if (Config.ShipViaMandatory)
				{
					string shipvia = DataAccess.GetSingleUDF("ShipVia", order.ExtraFields);

					if (string.IsNullOrEmpty(shipvia))
					{
						this.DisplayDialog(GetString(Resource.String.atention), GetString(Resource.String.shipViaIsMandatory));
						return;
					}
				}
				
				if (Config.CaptureImages && Config.ImageInOrderMandatory && order.ImageList.Count <= 0)
				{
					this.DisplayDialog(GetString(Resource.String.removeimagelabel), GetString(Resource.String.orderimagesmandatory));
					return;
				}
			}

			SendOrders();
		}

		// An order with no details can't be sent. Otherwise the user confirms, and a ship date
		// with year 1 (never set) either opens the date picker when presale ship dates are
		// enabled, or blocks the send when the date is mandatory.
		private void SendOrders()
		{
			if (order.Details.Count == 0)
			{
				this.DisplayDialog(GetString(Resource.String.atention), GetString(Resource.String.ordernolines));
				return;
			}

			AlertDialog.Builder downloadTaskResult = new AlertDialog.Builder(this);
			downloadTaskResult.SetMessage(GetString(Resource.String.areyousure));
			downloadTaskResult.SetTitle(GetString(Resource.String.removeimagelabel));

			downloadTaskResult.SetPositiveButton(GetString(Resource.String.yes), delegate {
				if (Config.PresaleShipDate)
				{
					if (order.ShipDate.Year == 1)
					{
						SendWithShipDate();
						return;
					}
				}

				if (Config.ShipDateIsMandatory)
				{
					if (order.ShipDate.Year == 1)
					{
						this.DisplayDialog(GetString(Resource.String.atention), GetString(Resource.String.shipdateismandatory));
						return;
					}
				}

				SendIt();
			});

			downloadTaskResult.SetNegativeButton(GetString(Resource.String.no), delegate {
			});
			downloadTaskResult.SetCancelable(true);

			AlertDialog alert11 = downloadTaskResult.Create();
			alert11.Show();
		}

		// Sends the order's batch on a pool thread while a progress dialog is shown. The sent flag
		// is set only after SendTheOrders returns, so a failed attempt can be retried.
		private void SendIt()
		{
			lock (o)
			{
				if (sent)
				{
					Logger.CreateLog("Order already sent");
					return;
				}

				ProgressDialog progress = ProgressDialog.Show(this, GetString(Resource.String.wait), GetString(Resource.String.orderwillbesent), true);
				string responseMessage = null;

				ThreadPool.QueueUserWorkItem(new WaitCallback(delegate (object state)
				{
					try
					{
						// The end date is set only the first time, so a resend keeps the original
						// completion time.
						if (order.EndDate == DateTime.MinValue)
							order.EndDate = DateTime.Now;

						if (order.AsPresale && Config.GeneratePresaleNumber && string.IsNullOrEmpty(order.PrintedOrderId))
						{
							order.PrintedOrderId = InvoiceIdProvider.CurrentProvider().GetId(order);
						}

						if (order.AsPresale)
						{
							UpdateRoute(true);
						}

						order.Save();

						// The batch is looked up with First, which throws when the batch is
						// missing; that exception lands in the catch and shows the cannot-send
						// message.
						DataAccess.SendTheOrders(new Batch[] { Batch.List.First(x => x.Id == order.BatchId) }, null, true, false);
						sent = true;
					}
					catch (Exception ex)
					{
						responseMessage = GetString(Resource.String.cantsenddata);
						Logger.CreateLog(ex);
					}
					finally
					{
						// The result dialog must be built on the UI thread. Only on success does
						// its OK button clear the saved activity state and return to the main
						// screen; on error the user stays on the order.
						RunOnUiThread(delegate {
							string message = GetString(Resource.String.error);
							bool error = true;

							if (string.IsNullOrEmpty(responseMessage))
							{
								message = GetString(Resource.String.successfullysent);
								responseMessage = GetString(Resource.String.succsend);
								error = false;
							}

							AlertDialog.Builder dialog = new AlertDialog.Builder(this);
							dialog.SetTitle(message);
							dialog.SetMessage(responseMessage);
							dialog.SetPositiveButton(GetString(Resource.String.ok), (sender1, e1) =>
							{
								if (!error)
								{
									var state = ActivityState.GetState(GetType().FullName);
									if (state != null)
									{
										ActivityState.RemoveState(state);
									}

									GoBackToMainActivity();
								}
							});
							dialog.SetCancelable(false);
							AlertDialog responseDialog = dialog.Create();
							responseDialog.Show();
						});
						RunOnUiThread(delegate
						{
							progress.Hide();
						});
					}
				}));
			}
		}

		// The driver list is needed by the ship-date handler when a driver must be chosen, so it
		// is fetched first if empty. fromSend makes the date handler continue to the send once a
		// date is picked.
		private void SendWithShipDate()
		{
			// We need salesmen list and trucks... pero esto es porque no tenemos branches...
			if (Salesman.List == null || Salesman.List.Count == 0)
			{
				try
				{
					DataAccess.GetSalesmanList();
				}
				catch
				{
					this.DisplayDialog(GetString(Resource.String.error), GetString(Resource.String.cantretrieveinformation));
					return;
				}
			}

			fromSend = true;

			SetShipDate();
		}

		bool fromSend = false;

		private void SelectSalesman(DateTime date)
		{
			fromSend = false;

			AlertDialog.Builder alert = new AlertDialog.Builder(this);
			alert.SetTitle(GetString(Resource.String.selectsalesman));

			int which = -1;
			var ordered = Salesman.List.OrderBy(x => x.Name).ToList();
			alert.SetSingleChoiceItems(ordered.Select(x => x.Name).ToArray(), -1, (object sender, DialogClickEventArgs e) =>
			{
				which = e.Which;
			});
			alert.SetCancelable(false);

			alert.SetPositiveButton(GetString(Resource.String.save), delegate {
				if (which > -1)
				{
					order.ShipDate = date;

					if (!string.IsNullOrEmpty(order.ExtraFields))
					{
						order.ExtraFields += "|Salesman=" + ordered[which].Id.ToString();
					}
					else
					{
						order.ExtraFields = "Salesman=" + ordered[which].Id.ToString();
					}

					order.Save();
					SendIt();
				}
			});

			alert.SetNegativeButton(GetString(Resource.String.Cancel), delegate {
			});

			AlertDialog responseDialog = alert.Create();
			responseDialog.Show();
		}

		// Opens a date picker preset to the order's ship date, or to now when none is set. With
		// fromSend false the date is only saved and shown. With fromSend true it either asks for a
		// driver and sends, or saves the date and sends immediately.
		public void SetShipDate()
		{
			DateTime date = order.ShipDate;
			if (date == DateTime.MinValue)
				date = DateTime.Now;

			DatePickerDialogFragment dialog = new DatePickerDialogFragment(this, date, DateTime.Today, GetString(Resource.String.selectshipingdate) + ":");
			dialog.DateSet += (sender, e) =>
			{
				// The picker passes the chosen date as the event sender.
				DateTime selectedShipDate = (DateTime)sender;
				if (!fromSend)
				{
					order.ShipDate = (DateTime)sender;
					order.Save();

					if (order.AsPresale && order.ShipDate != DateTime.MinValue)
					{
						shipDate.Visibility = ViewStates.Visible;
						shipDate.Text = GetString(Resource.String.shipdate) + order.ShipDate.ToShortDateString();
					}
				}
				else
				{
					bool salesmanSelected = false;
					string salesmanid = DataAccess.GetSingleUDF("Salesman", order.ExtraFields);
					
					// A driver counts as chosen only if the stored id still matches a salesman in
					// the loaded list.
					if (!string.IsNullOrEmpty(salesmanid))
					{
						int salesmanId = Convert.ToInt32(salesmanid);

						var salesman = Salesman.List.FirstOrDefault(x => x.Id == salesmanId);
						if (salesman != null)
						{
							salesmanSelected = true;
						}
					}
					
					if (Config.SelectDriverFromPresale && !salesmanSelected)
					{
						SelectSalesman(selectedShipDate, true);
					}
					else
					{
						order.ShipDate = (DateTime)sender;
						order.Save();

						SendIt();
					}
				}

				// After a presale date is chosen, the next missing item is prompted: PO number
				// first, then driver when the order has no extra fields.
				if (order.AsPresale)
				{
					if ((Config.POIsMandatory || order.Client.POIsMandatory) && string.IsNullOrEmpty(order.PONumber))
					{
						GetPONumber();
					}
					else if (Config.SelectDriverFromPresale && string.IsNullOrEmpty(order.ExtraFields))
					{
						SelectSalesman(selectedShipDate, false);
					}
				}
			};
			dialog.Show(FragmentManager, null);
		}

		// Opens the payment screen for this order; commingFromFinalize is set to 1 so that screen
		// knows it was opened from this one.
		private void GetPayment()
		{
			RecordGAEvent("add credit button");

			using (Intent intent = new Intent(this, typeof(PaymentSetValuesActivity)))
			{
				intent.PutExtra("ordersId", order.OrderId.ToString()); // the value of a given key.
				intent.PutExtra("commingFromFinalize", 1); // Set to 1 indicating that it originates from the final button
				StartActivity(intent);
			}
		}

		// Bill orders ask for a bill number and others for a PO, but both are stored in PONumber.
		protected void GetPONumber()
		{
			AlertDialog.Builder alert = new AlertDialog.Builder(this);
			if (order.OrderType == OrderType.Bill)
			{
				alert.SetTitle(GetString(Resource.String.bilnumber));
			}
			else
			{
				alert.SetMessage(Resource.String.porefnum);
				alert.SetTitle(Resource.String.set_po);
			}

			EditText edit1231 = new EditText(this);
			edit1231.Text = order.PONumber ?? String.Empty;
			alert.SetView(edit1231);
			// The builder's handlers are empty on purpose: Android closes the dialog on any
			// builder button, so real handlers are attached to the buttons after Show, when
			// GetButton returns them, letting a failed check keep the dialog open.
			alert.SetPositiveButton(GetString(Resource.String.ok), (sender22211, e12221) =>
			{
			});

			alert.SetNegativeButton(GetString(Resource.String.cancel), (sender122, e122) =>
			{
			});

			alert.SetCancelable(false);

			AlertDialog responseDialog123 = alert.Create();
			responseDialog123.Show();
			responseDialog123.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);

			Button okButton = responseDialog123.GetButton((int)DialogButtonType.Positive);
			Button cancelButton = responseDialog123.GetButton((int)DialogButtonType.Negative);

			okButton.Click += (object sender, EventArgs args) =>
			{
				string theNumber= edit1231.Text;

				// A positive maximum length rejects longer entries; for example, with a maximum of
				// 10 a 12-character number is refused and the dialog stays open.
				if (Config.PONumberMaxLength > 0 && theNumber.Length > Config.PONumberMaxLength)
				{
					this.DisplayDialog(GetString(Resource.String.atention), "The PO Number allows only " + Config.PONumberMaxLength.ToString() + " characters.");
					return;
				}

				order.PONumber = theNumber;
				order.Save();

				poNumber.Text = GetString(Resource.String.porefnum) + " " + theNumber;

				UpdateUI();

				// An empty entry is still saved, but when a PO is required the dialog stays open
				// with a warning; otherwise it closes and the driver prompt follows for presales
				// without extra fields.
				if ((Config.POIsMandatory || order.Client.POIsMandatory) && string.IsNullOrEmpty(order.PONumber))
				{
					this.DisplayDialog(GetString(Resource.String.atention), "PO is mandatory. Please enter it to continue.");
				}
				else
				{
					responseDialog123.Dismiss();

					if (order.AsPresale && Config.SelectDriverFromPresale && string.IsNullOrEmpty(order.ExtraFields))
					{
						SelectSalesman(order.ShipDate, false);
					}
				}
			};

			// Cancel can close the dialog only when a PO is not required or one is already stored.
			cancelButton.Click += (object sender, EventArgs args) =>
			{
				if ((Config.POIsMandatory || order.Client.POIsMandatory) && string.IsNullOrEmpty(order.PONumber))
				{
					this.DisplayDialog(GetString(Resource.String.atention), "PO is mandatory. Please enter it to continue.");
				}
				else
				{
					responseDialog123.Dismiss();
				}
			};
		}

		// Offers only salesmen with the driver or DSD role who own an inventory site other than
		// the branch site, sorted by name, and preselects the one already stored. With sendit
		// true, a confirmed choice sends the order at once.
		private void SelectSalesman(DateTime date, bool sendit)
		{
			fromSend = false;

			SalesmanRole selectedRole = SalesmanRole.Driver | SalesmanRole.DSD;
			AlertDialog.Builder alert = new AlertDialog.Builder(this);
			alert.SetTitle(GetString(Resource.String.selectsalesman));

			int which = -1;
			var salesmen = Salesman.List.Where(x => (x.Roles & selectedRole) > 0).OrderBy(x => x.Name).ToList();
			salesmen = salesmen.Where(x => x.InventorySiteId > 0 && x.InventorySiteId != Config.BranchSiteId).ToList();

			string prev = DataAccess.GetSingleUDF("Salesman", order.ExtraFields);
			if (!string.IsNullOrEmpty(prev))
			{
				int salesmanId = Convert.ToInt32(prev);

				Salesman selected = salesmen.FirstOrDefault(x => x.Id == salesmanId);
				if (selected != null)
					which = salesmen.IndexOf(selected);
			}

			alert.SetSingleChoiceItems(salesmen.Select(x => x.Name).ToArray(), which, (object sender, DialogClickEventArgs e) =>
			{
				which = e.Which;
			});
			alert.SetCancelable(false);

			alert.SetPositiveButton(GetString(Resource.String.ok), delegate {
				
			});

			alert.SetNegativeButton(GetString(Resource.String.Cancel), delegate {
			});

			AlertDialog responseDialog = alert.Create();
			responseDialog.Show();
			Button okButton = responseDialog.GetButton((int)DialogButtonType.Positive);
			Button cancelButton = responseDialog.GetButton((int)DialogButtonType.Negative);

			// Extra fields are pipe-separated key=value entries. An existing Salesman entry is
			// removed and the new one appended, so only one driver is ever stored. Example:
			// ShipVia=Truck|Salesman=5 becomes ShipVia=Truck|Salesman=8.
			okButton.Click += (object sender, EventArgs args) =>
			{
				// Nothing happens until a name is selected; which stays -1 and the dialog remains
				// open.
				if (which > -1)
				{
					order.ShipDate = date;

					if (!string.IsNullOrEmpty(order.ExtraFields))
					{
						string selected = DataAccess.GetSingleUDF("Salesman", order.ExtraFields);

						if (!string.IsNullOrEmpty(selected))
						{
							order.ExtraFields = DataAccess.RemoveSingleUDF("Salesman", order.ExtraFields);

							if (!string.IsNullOrEmpty(order.ExtraFields))
							{
								order.ExtraFields += "|Salesman=" + salesmen[which].Id.ToString();
							}
							else
							{
								order.ExtraFields= "Salesman=" + salesmen[which].Id.ToString();
							}
						}
						else
						{
							order.ExtraFields+= "|Salesman=" + salesmen[which].Id.ToString();
						}
					}
					else
					{
						order.ExtraFields = "Salesman=" + salesmen[which].Id.ToString();
					}

					order.Save();

					driverName.Text = GetString(Resource.String.driverLabelTitle) + " " + salesmen[which].Name;
					if (sendit)
					{
						SendIt();
					}

                    responseDialog.Dismiss();
				}
			};

			// Cancel is refused only when driver selection is required and no stored id matches a
			// known salesman.
			cancelButton.Click += (object sender, EventArgs args) =>
			{
				bool salesmanSelected = false;
				string prevSelected = DataAccess.GetSingleUDF("Salesman", order.ExtraFields);
				if (!string.IsNullOrEmpty(prevSelected))
				{
					int salesmanId = Convert.ToInt32(prevSelected);

					Salesman selected = Salesman.List.FirstOrDefault(x => x.Id == salesmanId);
					if (selected != null)
						salesmanSelected = true;
				}
				
				if (Config.SelectDriverFromPresale && !salesmanSelected)
				{
					this.DisplayDialog(GetString(Resource.String.atention), "Please select the driver to continue.");
				}
				else
				{
					responseDialog.Dismiss();
				}
			};
		}

		// Edits the order comment; the cancel handler reaches the dialog through a variable
		// assigned after Create, which works because the handler runs only after the dialog
		// exists.
		private void ShowCommentsDialog()
		{
			LayoutInflater factory = LayoutInflater.From(this);
			View v = factory.Inflate(Resource.Layout.simple_edition, null);
			AlertDialog.Builder alert = new AlertDialog.Builder(this);
			alert.SetView(v);

			EditText userInput = v.FindViewById<EditText>(Resource.Id.simpleEditionString);
			userInput.Text = order.Comments;

			alert.SetCancelable(false);
			alert.SetPositiveButton(GetString(Resource.String.save), delegate {
				order.Comments = userInput.Text;
				order.Save();
			});
			AlertDialog dialog = null;
			alert.SetNegativeButton(GetString(Resource.String.Cancel), delegate {
				dialog.Cancel();
			});

			dialog = alert.Create();
			dialog.Show();
			dialog.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);
		}

		private void PreviouslyOrderedTemplateActivityLayoutDone_Click(object sender, EventArgs e)
		{
			RecordGAEvent("done button");
			FinalizeOrder();
		}

		// Decides how the order is closed. A voided order just closes. An empty order is deleted,
		// or voided after confirmation if it already has a printed number or is a delivery. Any
		// other order must pass checks, in order, before its end date, route and number are set
		// and the activity finishes.
		private void FinalizeOrder()
		{
            ActivityState state = ActivityState.GetState(GetType().FullName);
			if (order.Voided)
			{
				if (state != null)
				{
					ActivityState.RemoveState(state);
				}
				Finish();
				return;
			}


			// An order whose only detail is the configured default item counts as empty, the same
			// as an order with no details.
			if ((order.Details.Count == 1 && order.Details[0].Product.ProductId == Config.DefaultItem) ||
				(order.Details.Count == 0))
			{
				if (order.AsPresale)
				{
					UpdateRoute(false);

					// The batch is deleted only when this is the batch's sole order, so other
					// orders in the same batch are never lost.
					if (((order.Details.Count == 1 && order.Details[0].Product.ProductId == Config.DefaultItem) ||
						order.Details.Count == 0) && Order.Orders.Count(x => x.BatchId == order.BatchId) == 1)
					{
						// Delete the batch
						Batch batch = Batch.List.FirstOrDefault(x => x.Id == order.BatchId);
						if (batch != null)
						{
							Logger.CreateLog("Batch with id=" + batch.Id + " DELETED (1 order without details)");
							batch.Delete();
						}

					}
				}

				// Orders that were never given a printed number and aren't deliveries leave no
				// trace and are deleted outright; numbered or delivery orders must be voided so
				// the number stays accounted for.
				if (string.IsNullOrEmpty(order.PrintedOrderId) && !order.IsDelivery)
				{
					Logger.CreateLog("Order with id=" + order.OrderId + " DELETED (no details)");
					order.Delete();

					if (state != null)
					{
						ActivityState.RemoveState(state);
					}
					Finish();
				}
				else
				{
					this.DisplayDialog(GetString(Resource.String.atention), GetString(Resource.String.voiddialogdelete), false, GetString(Resource.String.yes), GetString(Resource.String.no),
						(sender1, e1) =>
						{
							Logger.CreateLog("Order with id=" + order.OrderId + " VOIDED from template");
							// A delivery voided before numbering still receives a number so the
							// void can be recorded under it.
							if (order.IsDelivery && string.IsNullOrEmpty(order.PrintedOrderId))
								order.PrintedOrderId = InvoiceIdProvider.CurrentProvider().GetId(order);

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


				return;
			}

			// On non-presale orders, a sold-by-weight detail with zero weight blocks finalization.
			if (!order.AsPresale)
			{
				foreach (OrderDetail detail in order.Details)
				{
					if (detail.Product.SoldByWeight)
					{
						if (detail.Weight == 0)
						{
							this.DisplayDialog(GetString(Resource.String.removeimagelabel), GetString(Resource.String.weightzero));
							return;
						}
					}
				}
			}

			if (Config.SetPO && string.IsNullOrEmpty(order.PONumber) && order.Client.POIsMandatory)
			{
				this.DisplayDialog(GetString(Resource.String.atention), GetString(Resource.String.ponceroismantatory));
				return;
			}

			if (order.OrderType == OrderType.Bill && string.IsNullOrEmpty(order.PONumber) && Config.BillNumRequired)
			{
				this.DisplayDialog(GetString(Resource.String.atention), GetString(Resource.String.billnumrequerd));
				return;
			}

			if (order.AsPresale && Config.ShipDateIsMandatory)
			{
				if (order.ShipDate.Year == 1)
				{
					this.DisplayDialog(GetString(Resource.String.atention), GetString(Resource.String.shipdateismandatory));
					return;
				}
			}

			if (order.AsPresale && Config.SendOrderIsMandatory)
			{
				this.DisplayDialog(GetString(Resource.String.atention), GetString(Resource.String.sendOrderismandatory));
				return;
			}

			// Non-presale sales and credits must record cases in and out; EnterCasesInOut finishes
			// the activity itself once that is done, so this path returns here.
			if (Config.MustEnterCaseInOut)
			{
                if (order.OrderType == OrderType.PreSale || order.OrderType == OrderType.Credit)
                {
                    if (!order.AsPresale)
                    {
                        EnterCasesInOut();
                        return;
                    }
                }
			}

			// Setting the end date and the presale number before the lot check means a
			// finalization stopped by a missing lot still keeps them.
			if (order.EndDate == DateTime.MinValue)
			{
				order.EndDate = DateTime.Now;
				order.Save();
			}

			if (order.AsPresale)
			{
				UpdateRoute(true);

				if (Config.GeneratePresaleNumber && string.IsNullOrEmpty(order.PrintedOrderId))
				{
					order.PrintedOrderId = InvoiceIdProvider.CurrentProvider().GetId(order);
					order.Save();
				}
			}

			if (Config.LotIsMandatoryBeforeFinalize)
			{
				if (order.Details.Any(x => string.IsNullOrEmpty(x.Lot)))
				{
					this.DisplayDialog(GetString(Resource.String.atention), GetString(Resource.String.lotmandatorybeforefinalize));
					return;
				}
			}

			// Saved state is removed only on a successful finish, so a stopped finalization can be
			// resumed.
			if (state != null)
			{
				ActivityState.RemoveState(state);
			}

            Finish();
		}

		/// <summary>
		/// close == true => add order to route
		/// close == false => remove order from route
		/// </summary>
		/// <param name="close"></param>
		private void UpdateRoute(bool close)
		{
			// Only routes dated today for this order's client are changed, and only when presale
			// route closing is enabled.
			if (!Config.CloseRouteInPresale)
				return;

			RouteEx r = RouteEx.Routes.FirstOrDefault(x => x.Date.Date == DateTime.Today && x.Client != null && x.Client.ClientId == order.Client.ClientId);
			if (r != null)
			{
				if (close)
				{
					r.AddOrderToStop(order.UniqueId);
				}
				else
				{
					r.RemoveOrderFromStop(order.UniqueId);
				}
			}
		}

		// Case products are found by their extra properties: caseInOut=1 marks the case-in product
		// and caseInOut=0 the case-out product. exit is true when called during finalization and
		// false from the menu.
		private void EnterCasesInOut(bool exit = true)
		{
			IEnumerable<Product> result = Product.Products.Where(x => x.ExtraPropertiesAsString.Contains("caseInOut"));
			Product prodIn = result.FirstOrDefault(x => x.ExtraPropertiesAsString.Contains("caseInOut=1"));
			Product prodOut = result.FirstOrDefault(x => x.ExtraPropertiesAsString.Contains("caseInOut=0"));

			ActivityState state = ActivityState.GetState(GetType().FullName);

			// With neither product configured there is nothing to enter; during finalization the
			// activity simply finishes.
			if (prodIn == null && prodOut == null)
			{
				if (exit)
				{
					if (state != null)
					{
						ActivityState.RemoveState(state);
					}
					Finish();
				}
				return;
			}

			OrderDetail crateInLine = prodIn == null ? null : order.Details.FirstOrDefault(x => x.Product.ProductId == prodIn.ProductId);
			OrderDetail crateOutLine = prodOut == null ? null : order.Details.FirstOrDefault(x => x.Product.ProductId == prodOut.ProductId);

			if (exit)
			{
				// Each side is satisfied when its product is not configured or the order already
				// has a line for it. When both are satisfied during finalization, no prompt is
				// needed.
				bool sr1 = (prodIn == null) || (prodIn != null && crateInLine != null);
				bool sr2 = (prodOut == null) || (prodOut != null && crateOutLine != null);

				if (sr1 && sr2)
				{
					if (exit)
					{
						if (state != null)
						{
							ActivityState.RemoveState(state);
						}
						Finish();
					}
					return;
				}
			}

				var batch = Batch.List.FirstOrDefault(x => x.Id == order.BatchId);
				if (batch != null)
				{
					// Cases may have been entered on another sale or credit order in the same
					// batch. If one has both lines, finalization finishes, and from the menu the
					// user is told the cases are already entered.
					foreach (Order o in batch.Orders().Where(x => x.OrderId != order.OrderId && (x.OrderType == OrderType.PreSale || x.OrderType == OrderType.Credit)))
					{
						bool sr1 = (prodIn == null) || (prodIn != null && o.Details.FirstOrDefault(x => x.Product.ProductId == prodIn.ProductId) != null);
						bool sr2 = (prodOut == null) || (prodOut != null && o.Details.FirstOrDefault(x => x.Product.ProductId == prodOut.ProductId) != null);

						if (sr1 && sr2)
						{
							if (exit)
							{
								if (state != null)
								{
									ActivityState.RemoveState(state);
								}
								Finish();
							}
							else
							{
								this.DisplayDialog(GetString(Resource.String.atention), GetString(Resource.String.haveCaseInOut));
							}
							return;
						}
					}
				}

			CrateInOutPromp(prodIn, crateInLine, prodOut, crateOutLine, exit, state);
		}

		// Prompts for case quantities; a side whose product isn't configured is hidden and its
		// edit reference set to null so the checks below skip it. The existing quantities are
		// shown for editing.
		private void CrateInOutPromp(Product prodIn, OrderDetail crateInLine, Product prodOut, OrderDetail crateOutLine, bool exit, ActivityState state)
		{
			AlertDialog.Builder alert = new AlertDialog.Builder(this);
			alert.SetTitle(GetString(Resource.String.enterinoutqty));

			LayoutInflater factory = LayoutInflater.From(this);
			View v = factory.Inflate(Resource.Layout.CaseInOut, null);

			EditText crateIn = v.FindViewById<EditText>(Resource.Id.CaseInOutInEditText);
			crateIn.InputType = InputTypes.ClassNumber | InputTypes.NumberFlagDecimal;
			crateIn.SetSelectAllOnFocus(true);

            if (crateInLine != null)
			    crateIn.Text = crateInLine.Qty.ToString();

			if (prodIn == null)
			{
				LinearLayout Inlayout = v.FindViewById<LinearLayout>(Resource.Id.CaseInOutInLayout);
				Inlayout.Visibility = ViewStates.Gone;

				crateIn = null;
			}


            EditText crateOut = v.FindViewById<EditText>(Resource.Id.CaseInOutOutEditText);
			crateOut.InputType = InputTypes.ClassNumber | InputTypes.NumberFlagDecimal;
			crateOut.SetSelectAllOnFocus(true);

            if (crateOutLine != null)
            	crateOut.Text = crateOutLine.Qty.ToString();

			if (prodOut == null)
			{
				LinearLayout outLayout = v.FindViewById<LinearLayout>(Resource.Id.CaseInOutOutLayout);
				outLayout.Visibility = ViewStates.Gone;

				crateOut = null;
			}

			alert.SetView(v);

			alert.SetPositiveButton(GetString(Resource.String.ok), (sender1, e1) =>
			{
				// Every visible field must be filled; a filled but non-numeric entry parses to 0.
				if (((crateIn != null) && string.IsNullOrEmpty(crateIn.Text)) || ((crateOut != null) && string.IsNullOrEmpty(crateOut.Text)))
				{
					this.DisplayDialog(GetString(Resource.String.atention), GetString(Resource.String.missingcases));
					return;
				}

				float inQty = 0;
				float outQty = 0;

				try
				{
					if (crateIn != null)
					{
						float.TryParse(crateIn.Text, out inQty);

						if (crateInLine == null)
						{
							crateInLine = new OrderDetail(prodIn, 0, order);
							order.AddDetail(crateInLine);
						}

						crateInLine.Qty = inQty;
					}

					if (crateOut != null)
					{
						float.TryParse(crateOut.Text, out outQty);

						// The case-out line is created as a non-damaged credit, so returned cases
						// count as credit and the case-in line as a sale.
						if (crateOutLine == null)
						{
							crateOutLine = new OrderDetail(prodOut, 0, order);
							crateOutLine.IsCredit = true;
							crateOutLine.Damaged = false;
							order.AddDetail(crateOutLine);
						}

						crateOutLine.Qty = outQty;
					}

					order.Save();

					if (exit)
					{
						if (state != null)
						{
							ActivityState.RemoveState(state);
						}
						Finish();
					}
				}
				catch (Exception ex)
				{
					Logger.CreateLog(ex);
					this.DisplayDialog(GetString(Resource.String.error), GetString(Resource.String.errorsavingdata));
				}
			});

			alert.SetNegativeButton(GetString(Resource.String.cancel), (sender1, e1) =>
			{
			});

			alert.SetCancelable(false);

			AlertDialog dialog = alert.Create();
			dialog.Show();
			dialog.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);
		}

		// Rebuilds lines, then builds a new adapter showing either all lines or only lines that
		// carry details, according to the current view mode, and refreshes the totals.
		public void RefreshList()
		{
			PrepareList();

			List<TemplateLine> temp;

			if (whatToViewInList == WhatToViewInList.All)
				temp = lines;
			else
				temp = lines.Where(x =>
				{
					if (x is StandartTemplateLine)
						return (x as StandartTemplateLine).Detail != null;
					else
						return (x as GroupedTemplateLine).Details.Count > 0;
				}).ToList();

			adapter = new ListAdapter(this, temp, order);
			listView.Adapter = adapter;

			if (!IsFinishing)
				adapter.NotifyDataSetChanged();
			else
				TrackError(new Exception("activity is finished. PreviouslyOrderedTemplateActvity line:1528"));

			UpdateUI();
		}

		// Highlights and scrolls to the first row of source for the product. Source must be the
		// list the adapter shows, because the index is used as a list-view position.
		void SetViewToCurrentProduct(List<TemplateLine> source, Product prod)
		{
			int requestedPosition = -1;
			for (int i = 0; i < source.Count; i++)
			{
				if (source[i].Product.ProductId == prod.ProductId)
				{
					requestedPosition = i;
					break;
				}
			}

			if (requestedPosition != -1)
			{
				currentPosition = requestedPosition;
				listView.Adapter = adapter;
				listView.SetSelection(requestedPosition);
				
				adapter.NotifyDataSetChanged();
			}
		}

		// All shows every template line; Selected shows only lines that have at least one order
		// detail.
		enum WhatToViewInList
		{
			All,
			Selected
		}

		WhatToViewInList whatToViewInList = WhatToViewInList.Selected;

		// Presale orders use a separate menu; the barcode search item appears only for one scanner
		// setting.
		public override bool OnCreateOptionsMenu(IMenu menu)
		{
			if (order == null)
				return true;

			if (order.AsPresale)
				MenuInflater.Inflate(Resource.Menu.PreSaleMenu, menu);
			else
				MenuInflater.Inflate(Resource.Menu.NewOrderTemplateActivityMenu, menu);


			IMenuItem item = menu.FindItem(Resource.Id.saleListSearch);
			if (item != null)
			{
				item.SetVisible(Config.ScannerToUse == 4);
			}

			return true;
		}

		// Item visibility is set on every menu preparation from the order's current state, so
		// items follow changes such as finishing the order.
		public override bool OnPrepareOptionsMenu(IMenu menu)
		{
			base.OnPrepareOptionsMenu(menu);

			if (order == null)
				return true;

			bool finished = order.Finished;
			bool usediscount = order.Client.UseDiscount;

			if (order.AsPresale)
			{
				IMenuItem item = menu.FindItem(Resource.Id.dsroMenuDiscount);
				if (item != null)
				{
					item.SetVisible(usediscount);
				}

				item = menu.FindItem(Resource.Id.dsroMenuSetPO);
				if (item != null)
				{
					item.SetVisible(order.OrderType == OrderType.Bill || Config.SetPO);
					if (order.OrderType == OrderType.Bill)
						item.SetTitle(GetString(Resource.String.bilnumber));
				}

				item = menu.FindItem(Resource.Id.dsroMenuPrintOption);
				if (item != null)
					item.SetVisible(Config.PrinterAvailable);

				item = menu.FindItem(Resource.Id.saleListSetShipVia);
				if (item != null)
				{
					item.SetVisible(Config.ShowShipVia);
				}
			}
			else
			{
				IMenuItem item = menu.FindItem(Resource.Id.normalpresale_MenuDiscount);
				if (item != null)
				{
					item.SetVisible(!finished && usediscount);
				}

				item = menu.FindItem(Resource.Id.offersMenu);
				if (item != null)
				{
					item.SetVisible(!finished);
				}

				item = menu.FindItem(Resource.Id.setPoMenu);
				if (item != null)
				{
					item.SetVisible((order.OrderType == OrderType.Bill || Config.SetPO) && !finished);
					if (order.OrderType == OrderType.Bill)
						item.SetTitle(GetString(Resource.String.bilnumber));
				}

				// Looks for a payment whose order-id text contains this order's unique id; a
				// finished order with no such payment can still get a payment from the add item.
				var foo = InvoicePayment.List.FirstOrDefault(x => x.OrderId != null && x.OrderId.IndexOf(order.UniqueId) >= 0);

				item = menu.FindItem(Resource.Id.swtMenuAdd);
				if (item != null)
				{
					item.SetVisible((order.AsPresale || (finished && foo == null)) && !Config.HidePriceInTransaction);
				}

				item = menu.FindItem(Resource.Id.normalpresale_MenuShowAll);
				if (item != null)
				{
					item.SetVisible(!finished);
				}

				item = menu.FindItem(Resource.Id.spinProdDeleteItems);
				if (item != null)
				{
					item.SetTitle("Delete All");
					item.SetVisible(true);
				}
			}

			IMenuItem editClientItem = menu.FindItem(Resource.Id.saleListEditClient);
			if (editClientItem != null)
				editClientItem.SetVisible(false);

			IMenuItem cItem = menu.FindItem(Resource.Id.menuNewOrderTemplateCompany);
			if (cItem != null)
				cItem.SetVisible(CompanyInfo.Companies.Count > 1);

			IMenuItem casesItem = menu.FindItem(Resource.Id.swtMenuCases);

			if (casesItem != null)
			{
				// The cases item appears only when case entry is required, the order is a sale or
				// credit, and at least one case product exists, by the same property test
				// EnterCasesInOut uses.
				IEnumerable<Product> result = Product.Products.Where(x=>x.ExtraPropertiesAsString.Contains("caseInOut"));
				Product prodIn = result.FirstOrDefault(x=>x.ExtraPropertiesAsString.Contains("caseInOut=1"));
				Product prodOut = result.FirstOrDefault(x => x.ExtraPropertiesAsString.Contains("caseInOut=0"));

				casesItem.SetVisible(((Config.MustEnterCaseInOut)) && ((order.OrderType == OrderType.PreSale || order.OrderType == OrderType.Credit)) && ((prodIn != null) || (prodOut != null)));
			}

			IMenuItem uselspinalllines = menu.FindItem(Resource.Id.swtMenuLSP);
			if (uselspinalllines != null)
				uselspinalllines.SetVisible(Config.LspInAllLines);

			IMenuItem viewCapturedImages = menu.FindItem(Resource.Id.normalpresale_MenuSalesView);
			if (viewCapturedImages != null)
				viewCapturedImages.SetVisible(Config.CaptureImages);

			return true;
		}

		// Percent discounts are stored as fractions and shown as whole percents. Example: entering
		// 15 stores 0.15, and reopening the dialog shows 15 again. Amount discounts larger than
		// the order total are refused.
		void AskForOrderDiscount(DiscountType e)
		{
			AlertDialog.Builder alert = new AlertDialog.Builder(this);
			alert.SetMessage(string.Format(GetString(Resource.String.entervalue), e.ToString(this)));
			alert.SetTitle(GetString(Resource.String.dsroAlertSelectDiscTypeTitle));
			EditText edit = new EditText(this);

			if (order.DiscountAmount > 0)
			{
				float value = order.DiscountAmount;
				if (order.DiscountType == DiscountType.Percent)
					value = value * 100;
				edit.Text = value.ToString(CultureInfo.CurrentCulture);
				edit.SetSelectAllOnFocus(true);
				edit.SelectAll();
			}

			edit.InputType = InputTypes.ClassNumber | InputTypes.NumberFlagDecimal;
			alert.SetView(edit);
			alert.SetPositiveButton(GetString(Resource.String.ok), (sender1, e1) =>
			{
				string amount = edit.Text;

				try
				{
					// A non-numeric entry makes Convert.ToSingle throw before any assignment; the
					// empty catch below leaves the order unchanged.
					float val = Convert.ToSingle(amount);

					if (e == DiscountType.Percent)
					{
						order.DiscountAmount = val / 100;
						order.DiscountType = DiscountType.Percent;
					}
					else
					{
						if (val > order.OrderTotalCost())
						{
							this.DisplayDialog(GetString(Resource.String.atention), GetString(Resource.String.discountBiggerThanTotalCost));
							return;
						}

						order.DiscountAmount = val;
						order.DiscountType = DiscountType.Amount;
					}

					// After a valid discount, a second dialog asks for a comment; the discount is
					// saved together with the comment only when that dialog is confirmed.
					AlertDialog.Builder alert2 = new AlertDialog.Builder(this);
					alert2.SetMessage(GetString(Resource.String.enterdiscountcomment));
					alert2.SetTitle(GetString(Resource.String.enterdiscountcomment));

					EditText discountEdit = new EditText(this);
					discountEdit.Text = order.DiscountComment ?? String.Empty;

					alert2.SetView(discountEdit);
					alert2.SetPositiveButton(GetString(Resource.String.ok), (sender2222, e122) =>
					{
						string text = discountEdit.Text;

						order.DiscountComment = text;
						order.Save();

						UpdateUI();
					});

					alert2.SetNegativeButton(GetString(Resource.String.cancel), (sender1222, e1222) =>
					{
					});

					alert2.SetCancelable(false);

					AlertDialog responseDialog1 = alert2.Create();
					responseDialog1.Show();
					responseDialog1.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);


				}
				catch { }

			});

			alert.SetNegativeButton(GetString(Resource.String.cancel), (sender1, e1) =>
			{
			});

			alert.SetCancelable(false);

			AlertDialog responseDialog = alert.Create();
			responseDialog.Show();
			responseDialog.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);
		}

		// Menu ids are tested one by one, and ids not handled here fall through to the base class.
		public override bool OnOptionsItemSelected(IMenuItem item)
		{
			if (item.ItemId == Resource.Id.dsroPrintHelp)
				return true;

			// The home button behaves like back, so it also goes through FinalizeOrder.
			if (item.ItemId == Android.Resource.Id.Home)
			{
				return OnKeyDown(Keycode.Back, null);
			}

			if (item.ItemId == Resource.Id.saleListSearch)
			{
				GotoBarcodeReader();
				return true;
			}

			if (item.ItemId == Resource.Id.dsroMenuPrintOption)
			{
				PrinterProvider.PrintDocument(this, PrintBatch, 1);
				return true;
			}

			// After confirmation, removes the order from today's route, deletes its whole batch
			// and the order, and closes.
			if (item.ItemId == Resource.Id.dsroVoidSale)
			{
				RecordGAEvent("menu option delete");
				this.DisplayDialog(GetString(Resource.String.atention), GetString(Resource.String.deleteitems), false, GetString(Resource.String.yes), GetString(Resource.String.no),
					(sender1, e1) =>
					{
						if (order.AsPresale)
						{
							UpdateRoute(false);
						}

						Batch b = Batch.List.FirstOrDefault(x => x.Id == order.BatchId);
						if (b != null)
							b.Delete();

						order.Delete();

						ActivityState state = ActivityState.GetState(GetType().FullName);
						if (state != null)
						{
							ActivityState.RemoveState(state);
						}

						Finish();
					}, null);

				return true;
			}

			if (item.ItemId == Resource.Id.normalpresale_MenuSignature)
			{
				RecordGAEvent("menu option signature");
				Intent intent = new Intent(this, typeof(OrderSignatureActivity));
				intent.PutExtra("ordersId", order.OrderId.ToString()); // the value of a given key.
				StartActivity(intent);
				return true;
			}

			if (item.ItemId == Resource.Id.dsroMenuSetPO || item.ItemId == Resource.Id.setPoMenu)
			{
				RecordGAEvent("menu option PO number");
				GetPONumber();
				return true;
			}

			if (item.ItemId == Resource.Id.offersMenu || item.ItemId == Resource.Id.normalpresale_MenuOffersView)
			{
				RecordGAEvent("offers menu");
				Intent offersIntent = new Intent(this, typeof(OffersActivity));
				offersIntent.PutExtra(orderIdIntent, order.OrderId);
				StartActivity(offersIntent);
				return true;
			}

			// With a discount already set its type is reused; otherwise the user first picks the
			// type, where the second choice means percent.
			if (item.ItemId == Resource.Id.dsroMenuDiscount || item.ItemId == Resource.Id.normalpresale_MenuDiscount)
			{
				if (order.DiscountAmount > 0)
				{
					AskForOrderDiscount(order.DiscountType);
				}
				else
				{
					RecordGAEvent("menu option Discount");
					AlertDialog.Builder alert = new AlertDialog.Builder(this);
					alert.SetTitle(GetString(Resource.String.discountsetdisctype));
					alert.SetItems(new[] { GetString(Resource.String.discountperamount_1), GetString(Resource.String.discountperpercent) },
						(object sender, DialogClickEventArgs e) =>
						{
							AskForOrderDiscount(e.Which == 1 ? DiscountType.Percent : DiscountType.Amount);
						});
					alert.SetNegativeButton(GetString(Resource.String.cancel), (sender1, e1) =>
					{
					});

					alert.SetCancelable(false);

					AlertDialog responseDialog = alert.Create();
					responseDialog.Show();
				}
				return true;
			}

			if (item.ItemId == Resource.Id.swtMenuComments || item.ItemId == Resource.Id.normalpresale_MenuAddComment)
			{
				RecordGAEvent("menu option Add Comment");
				ShowCommentsDialog();
				return true;
			}

			if (item.ItemId == Resource.Id.normalpresale_MenuShowAll || item.ItemId == Resource.Id.spinProdshowAll)
			{
				// Toggles between showing all lines and only lines with details, using the same
				// filter as OnCreate and RefreshList.
				whatToViewInList = whatToViewInList == WhatToViewInList.All ? WhatToViewInList.Selected : WhatToViewInList.All;

				List<TemplateLine> temp;

				if (whatToViewInList == WhatToViewInList.All)
					temp = lines;
				else
					temp = lines.Where(x =>
					{
						if (x is StandartTemplateLine)
							return (x as StandartTemplateLine).Detail != null;
						else
							return (x as GroupedTemplateLine).Details.Count > 0;
					}).ToList();

				adapter = new ListAdapter(this, temp, order);
				listView.Adapter = adapter;

				return true;
			}

			if (item.ItemId == Resource.Id.menuNewOrderTemplateSendByEmail || item.ItemId == Resource.Id.normalpresale_MenuSendEmail)
			{
				RecordGAEvent("menu option Send by email");

				// A presale number is generated before the email is built so the document carries
				// it.
				if (order.AsPresale && Config.GeneratePresaleNumber && string.IsNullOrEmpty(order.PrintedOrderId))
				{
					order.PrintedOrderId = InvoiceIdProvider.CurrentProvider().GetId(order);
					order.Save();
				}

				PdfHelper.SendOrderByEmail(order, this);
				return true;
			}

			if (item.ItemId == Resource.Id.swtMenuShipDate)
			{
				RecordGAEvent("menu option Ship date");

				// fromSend is cleared so the chosen date is only saved, not sent.
				fromSend = false;
				SetShipDate();

				return true;
			}

			if (item.ItemId == Resource.Id.dsroMenuProdHelp)
			{
				RecordGAEvent("menu option send order");

				if (order.Details.Count == 0)
				{
					this.DisplayDialog(GetString(Resource.String.atention), GetString(Resource.String.ordernolines));
					return true;
				}

				SendOrders();

				return true;
			}

			if (item.ItemId == Resource.Id.saleListEditClient)
			{
				Intent intent = new Intent(this, typeof(EditClientActivity));
				intent.PutExtra("clientIdIntent", order.Client.ClientId);
				StartActivity(intent);

				return true;
			}

			if (item.ItemId == Resource.Id.spinProdDeleteItems)
			{
				this.DisplayDialog(GetString(Resource.String.removeimagelabel), "Are you sure you want to delete all items?", false, GetString(Resource.String.yes), GetString(Resource.String.no),
					(sender1, e1) =>
					{
						DeleteAllItems();
					}, (sender1, e1) => {});

				return true;
			}

			switch (item.ItemId)
			{
				case Resource.Id.swtMenuAdd:
					RecordGAEvent("menu option payment");
					GetPayment();
					return true;
				case Resource.Id.menuNewOrderTemplateCompany:
					SelectCompany();
					return true;
				case Resource.Id.swtMenuCases:
					EnterCasesInOut(false);
					return true;
                case Resource.Id.normalpresale_MenuSalesPdf:
                    {
                        PdfHelper.ShowOrderPdf(order, this);
                        return true;
                    }
				case Resource.Id.normalpresale_MenuProductsPdf:
					{
						var path = PdfHelper.GetOrderPdf(order, this);

						if (string.IsNullOrEmpty(path))
						{
							this.DisplayDialog(GetString(Resource.String.error), GetString(Resource.String.filedoesnotexist));
							return true;
						}

						try
						{
							Share.RequestAsync(new ShareFileRequest
							{
								Title = "Share Order as Pdf",
								File = new ShareFile(path)
							});
						}
						catch (Exception ex)
						{
							Logger.CreateLog(ex.ToString());
						}

						return true;
					}
				case Resource.Id.saleListSetShipVia:
					{
						AddEditShipVia();
						return true;
					}
				case Resource.Id.swtMenuLSP:
					{
						UseLspInAllLines();
						return true;
					}
				case Resource.Id.normalpresale_MenuSalesView:
					ViewCapturedImages();
					return true;
				default:
					return base.OnOptionsItemSelected(item);
			}
		}

		// Every detail's inventory is returned before the details are cleared; clearing first
		// would leave stock taken for lines that no longer exist.
		private void DeleteAllItems()
		{
			foreach (OrderDetail detail in order.Details)
			{
				order.UpdateInventory(detail, 1);
			}

			order.Details.Clear();
			order.Save();

			currentPosition = -1;
			RefreshList();
		}

		private void ViewCapturedImages()
		{
			Intent intent = new Intent(this, typeof(ViewCapturedImagesActivity));
			intent.PutExtra(orderIdIntent, order.OrderId);
			StartActivity(intent);
		}

		private void GotoBarcodeReader()
		{
			Intent intent = new Intent(this, typeof(BarcodeReaderActivity));
			intent.PutExtra(orderIdIntent, order.OrderId);
			StartActivity(intent);
		}

		// The credit screen is resolved by name through the activity provider; fromOneDoc tells it
		// the credit belongs to this same document.
		private void PreviouslyOrderedTemplateActivityLayoutAddCredit_Click(object sender, EventArgs e)
		{
			RecordGAEvent("add credit button");
			Intent intent = new Intent(this, DrameTia.DataAccess.ActivityProvider.CreateActivity("OrderCreditActivity").GetType());
			intent.PutExtra(orderIdIntent, order.OrderId); // the value of a given key.
			intent.PutExtra("fromOneDoc", "1"); // the value of a given key.
			StartActivity(intent);
		}

		// Asks for a search term; the term is lowercased and trimmed, and delivery orders search
		// the shown lines first.
		private void PreviouslyOrderedTemplateActivityLayoutSearch_Click(object sender1, EventArgs e1)
		{
			RecordGAEvent("search button");
			LayoutInflater factory = LayoutInflater.From(this);
			View v = factory.Inflate(Resource.Layout.simple_edition, null);
			AlertDialog.Builder alert = new AlertDialog.Builder(this);
			alert.SetView(v);

			TextView tw = v.FindViewById<TextView>(Resource.Id.simpleEditionNumber);
			tw.Text = GetString(Resource.String.productsearched);

			EditText userInput = v.FindViewById<EditText>(Resource.Id.simpleEditionString);
			userInput.Text = "";
			userInput.SetLines(1);
			userInput.SetMinLines(1);
			userInput.SetMaxLines(1);

			alert.SetCancelable(false);

			alert.SetPositiveButton(GetString(Resource.String.ok), (sender, e) => {

				string text = userInput.Text.ToLowerInvariant().Trim();

				if (isDelivery)
				{
					DoSearchResultForDelivery(text);
					return;
				}
				DoSearchResult(text);
			});

			alert.SetNegativeButton(GetString(Resource.String.cancel), (sender, e) => {

			});

			AlertDialog responseDialog = alert.Create();
			responseDialog.Show();

			responseDialog.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);
		}

		// Matches products whose lowercased name contains the term or whose UPC contains it,
		// excluding category 0, within the client's category when it has one. No match shows a
		// message; one match opens its add screen; several open the product list filtered by the
		// term.
		void DoSearchResult(string searchedTerm)
		{
			IEnumerable<Product> lprod = Product.Products;

			if (order.Client.CategoryId != 0)
			{
				lprod = ClientCategoryProducts.Find(order.Client.CategoryId).Products;
			}

			List<Product> products = lprod.Where(x => (x.Name.ToLowerInvariant().IndexOf(searchedTerm) != -1 || x.Upc.Contains(searchedTerm)) && x.CategoryId != 0).ToList();

			if (products.Count() == 0)
			{
				this.DisplayDialog(GetString(Resource.String.removeimagelabel), GetString(Resource.String.noproductsfound));
				return;
			}

			if (products.Count() == 1)
			{
				// With catalog view per unit enabled, even a single match goes to the product
				// list.
				if (Config.UseCatalog && Config.ShowProductsPerUoM)
				{
					Intent intent = new Intent(this, DrameTia.DataAccess.ActivityProvider.CreateActivity("ProductListActivity").GetType());
					intent.PutExtra(orderIdIntent, order.OrderId); // the value of a given key.
					intent.PutExtra("productSearch", searchedTerm);
					intent.PutExtra("comingFromSearch", "yes");
					StartActivity(intent);
					return;
				}

				if (products[0].SoldByWeight || products[0].UseLot || products[0].UseLotAsReference)
				{
					Intent intent = new Intent(this, typeof(NewOrdertemplateDetailsActivity));
					intent.PutExtra(orderIdIntent, order.OrderId); // the value of a given key.
					intent.PutExtra(productIdIntent, products[0].ProductId); // the value of a given key.
					intent.PutExtra(itemTypeIntent, 0); // the value of a given key.
					StartActivity(intent);
				}
				else
				{
					Type addType = DrameTia.DataAccess.ActivityProvider.CreateActivity("AddItemActivity").GetType();
					using (Intent intent = new Intent(this, addType))
					{
						intent.PutExtra("productId", products.ElementAt(0).ProductId); // the value of a given key.
						intent.PutExtra(orderIdIntent, order.OrderId); // the value of a given key.
						StartActivity(intent);
					}
				}
			}
			else
			{
				Intent intent = new Intent(this, DrameTia.DataAccess.ActivityProvider.CreateActivity("ProductListActivity").GetType());
				intent.PutExtra(orderIdIntent, order.OrderId); // the value of a given key.
				intent.PutExtra("productSearch", searchedTerm);
				intent.PutExtra("comingFromSearch", "yes");
				StartActivity(intent);
			}
		}

		// Searches only the lines the adapter currently shows and highlights the first name match.
		// If nothing matches, delivery checking reports no product, while otherwise the full
		// product search runs.
		void DoSearchResultForDelivery(string searchedTerm)
		{
			if (string.IsNullOrEmpty(searchedTerm))
				return;

			var result = adapter.Lines.FirstOrDefault(x => x.Product.Name.ToLowerInvariant().IndexOf(searchedTerm) != -1);
			if (result != null)
			{
				SetViewToCurrentProduct(adapter.Lines, result.Product);
			}
			else if (Config.ScanDeliveryChecking)
			{
				this.DisplayDialog(GetString(Resource.String.removeimagelabel), GetString(Resource.String.noproductsfound));
			}
			else
				DoSearchResult(searchedTerm);
		}

		private void PreviouslyOrderedTemplateActivityLayoutViewCats_Click(object sender, EventArgs e)
		{
			RecordGAEvent("cats button");
			ShowCategoryActivity();
		}

		// Opens the product list in the category of the last product added and positioned on it;
		// with no last product, the category screen opens instead.
		private void PreviouslyOrderedTemplateActivityLayoutProd_Click(object sender, EventArgs e)
		{
			RecordGAEvent("View Products button");

			if (order.Locked())
			{
				this.DisplayDialog(GetString(Resource.String.atention), GetString(Resource.String.messageordersent));
				return;
			}

			if (lastDetail == null)
			{
				ShowCategoryActivity();
				return;
			}

			using (Intent intent = new Intent(this, DrameTia.DataAccess.ActivityProvider.CreateActivity("ProductListActivity").GetType()))
			{
				intent.PutExtra("CategoryId", lastDetail.Product.CategoryId);
				intent.PutExtra(orderIdIntent, order.OrderId); // the value of a given key.
				intent.PutExtra("productId", lastDetail.Product.ProductId);
				StartActivity(intent);
			}


		}

		private void ShowCategoryActivity()
		{
			using (Intent categoryIntent = new Intent(this, DrameTia.DataAccess.ActivityProvider.CreateActivity("CategoriesActivity").GetType()))
			{
				categoryIntent.PutExtra(orderIdIntent, order.OrderId); // the value of a given key.
				StartActivity(categoryIntent);
			}
		}

		private OrderDetail lastDetail;

		// Receives results from screens reached from here, thanks to SingleTop. A result for a
		// different order is refused and logged. When a detail id is given, the list is rebuilt
		// and the row holding that detail is highlighted.
		protected override void OnNewIntent(Intent intent)
		{
			base.OnNewIntent(intent);

			int orderid = 0;
			if (intent.Extras != null && intent.Extras.Get(orderIdIntent) != null)
			{
				orderid = (Convert.ToInt32(intent.Extras.Get(orderIdIntent).ToString()));
			}

			if (orderid != order.OrderId && orderid > 0)
			{
				Logger.CreateLog("MULTITHREAD PROBLEM. The Item was added in a different order. Current OrderID="
					+ order.OrderId + " Item OrderID=" + orderid);

				this.DisplayDialog(GetString(Resource.String.error), GetString(Resource.String.multithreadProblems));
				return;
			}

			int lastOrderDetailId = 0;
			if (intent.Extras != null && intent.Extras.Get(lastDetailIdIntent) != null)
			{
				lastOrderDetailId = (Convert.ToInt32(intent.Extras.Get(lastDetailIdIntent).ToString()));
				lastDetail = order.Details.FirstOrDefault(x => x.OrderDetailId == lastOrderDetailId);
				order.Save();

				RefreshList();

				if (lastDetail != null)
				{
					TemplateLine line = lines.FirstOrDefault(x =>IsCompatible(lastDetail, x));
					if (line != null)
					{
						// Lines from the full list can be found in adapter.Lines because the
						// filtered list holds the same line objects, and IndexOf compares
						// references.
						SetViewToCurrentDetail(adapter.Lines, line);
					}
				}
			}
		}

		// Highlights the given line if it is in source; the adapter is set again before
		// SetSelection so the selection applies to the current adapter.
		void SetViewToCurrentDetail(List<TemplateLine> source, TemplateLine detail)
		{
			if (detail == null || source == null || source.Count == 0)
				return;
			var temp = source.IndexOf(detail);
			if (temp != -1)
			{
				currentPosition = temp;
				listView.Adapter = adapter;
				listView.SetSelection(temp);
				
				adapter.NotifyDataSetChanged();
			}
		}

		// Unwires the handlers wired in InitializeActivity and disposes the views, the adapter and
		// the lists.
		protected override void OnDestroy()
		{
			base.OnDestroy();

			if (productsButton != null)
			{
				productsButton.Click -= this.PreviouslyOrderedTemplateActivityLayoutProd_Click;
			}

			if (categoriesButton != null)
			{
				categoriesButton.Click -= this.PreviouslyOrderedTemplateActivityLayoutViewCats_Click;
			}

			if (searchButton != null)
			{
				searchButton.Click -= this.PreviouslyOrderedTemplateActivityLayoutSearch_Click;
			}

			if (addCreditButton != null)
			{
				addCreditButton.Click -= this.PreviouslyOrderedTemplateActivityLayoutAddCredit_Click;
			}
			if (doneButton != null)
			{
				doneButton.Click -= this.PreviouslyOrderedTemplateActivityLayoutDone_Click;
			}

			if (sendOrderButton != null)
			{
				sendOrderButton.Click -= this.PreviouslyOrderedTemplateActivityLayoutSendOrder_Click;
			}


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

			if (adapter != null)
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

			if (order != null && Config.PreSale && order.AsPresale && order.OrderType != OrderType.NoService && order.Details.Count == 0 && !string.IsNullOrEmpty(order.PrintedOrderId)) // We had to create a number because it was a presale, but it didn't have any detail.
			{
				// The batch is deleted only when no other order shares it.
				if (Order.Orders.FirstOrDefault(x => x.BatchId == order.BatchId && x.OrderId != order.OrderId) == null)
				{
					Batch batch = Batch.List.FirstOrDefault(x => x.Id == order.BatchId);
					if (batch != null)
						batch.Delete();
				}

				order.Delete();
			}

			GC.Collect();
		}

		// Scanner callback; the work is moved to the UI thread because it shows dialogs and starts
		// activities. The scanned text arrives as the sender. The scanner is released on the
		// null-order and locked-order paths so it can read again.
		public override void OnDecodeData(object sender, EventArgs e)
		{
			RunOnUiThread(delegate
			{
				SetScannerWorking();

				string data = sender != null ? (string)sender : string.Empty;

				if (order == null)
				{
					Logger.CreateLog("Null Order. Scanned data = " + data);
					TrackError(new Exception("Null Order. Scanned data = " + data));

					ReleaseScanner();
					return;
				}

				if (order.Locked())
				{
					this.DisplayDialog(GetString(Resource.String.atention), GetString(Resource.String.messageordersent), (sender1, e1) =>
					{
						ReleaseScanner();
					});
					return;
				}

				List<Product> prods = this.FindScannedProducts(data, order);

				if (prods != null)
					HandleScannedProducts(prods, data);
			});
		}

		// Closes any dialog left by the previous scan, then routes by match count: none shows a
		// message, one is added or opened, several open the product list filtered by the scanned
		// UPC. The scanner is released on every path.
		void HandleScannedProducts(List<Product> products, string data)
		{
			if (responseDialog != null && responseDialog.IsShowing)
				responseDialog.Dismiss();

			if (products.Count == 0)
			{
				ShowDialogLocally(GetString(Resource.String.atention), GetString(Resource.String.noproductsfound));
				ReleaseScanner();
				return;
			}

			if (products.Count == 1)
			{
				Product product = products[0];

				if (product.SoldByWeight || product.UseLot || product.UseLotAsReference) {
					Intent intent = new Intent(this, typeof(NewOrdertemplateDetailsActivity));
					intent.PutExtra(orderIdIntent, order.OrderId); // the value of a given key.
					intent.PutExtra(productIdIntent, product.ProductId); // the value of a given key.
					intent.PutExtra(itemTypeIntent, 0); // the value of a given key.
					// For one decoder setting the raw scanned data is also passed to the detail
					// screen.
					if (Config.BarcodeDecoder == 6)
						intent.PutExtra("qrDataIntent", data);
					StartActivity(intent);
				} else {
					// Only a non-credit detail for the product is reused, so scanning never adds
					// to a return line.
					OrderDetail detail = order.Details.FirstOrDefault(x => x.Product.ProductId == product.ProductId && !x.IsCredit);
					SingleScanSroke(detail, product);
				}
			}
			else
			{
				Intent intent = new Intent(this, typeof(ProductListActivity));
				intent.PutExtra(orderIdIntent, order.OrderId); // the value of a given key.
				intent.PutExtra("productSearch", data);
				intent.PutExtra("comingFromSearch", "yes");
				intent.PutExtra("isUPC", 1); // the value of a given key.
				StartActivity(intent);
			}

			ReleaseScanner();
		}

		// Adds one default unit of the product per scan. Example: with a default unit of
		// conversion 12, a scan needs 12 base units in stock and is refused if fewer remain.
		void SingleScanSroke(OrderDetail detail, Product prod)
		{
			UnitOfMeasure defaultUoM = prod.UnitOfMeasures.FirstOrDefault(x => x.IsDefault);
			float neededQty = 1;
			if (defaultUoM != null)
				neededQty *= defaultUoM.Conversion;

			if (prod.GetInventory(order.AsPresale, true) < neededQty)
			{
				if (!IsFinishing)
					this.DisplayDialog(GetString(Resource.String.atention), GetString(Resource.String.notinventofitem) + prod.Name);
				else
					TrackError(new Exception("activity is finished. PreviouslyOrderedTemplateActivity line:2989"));
				return;
			}

			if (detail == null)
			{
				// A new detail starts at quantity 0 in the default unit, priced at the list price
				// scaled to that unit.
				detail = new OrderDetail(prod, 0, order);
				detail.UnitOfMeasure = defaultUoM;
				detail.ExpectedPrice = Product.GetPriceForProduct(prod, order, detail.IsCredit, detail.Damaged, true);
				if (defaultUoM != null)
					detail.ExpectedPrice *= defaultUoM.Conversion;
				detail.Price = detail.ExpectedPrice;
				order.AddDetail(detail);
			}
			else
			{
				// Update the inventory. (Returns the inventory to what it was before in case 1) and removes it in case -1)
				order.UpdateInventory(detail, 1);
			}

			// When the existing detail uses another unit, one default unit is converted into it.
			// Example: default conversion 12 and detail conversion 6 add 2 to the quantity.
			float increment = 1;
			if (detail.UnitOfMeasure != null && defaultUoM != null && detail.UnitOfMeasure.Id != defaultUoM.Id)
				increment = defaultUoM.Conversion / detail.UnitOfMeasure.Conversion;

			detail.Qty += increment;

			// Update the inventory
			order.UpdateInventory(detail, -1);

			lastDetail = detail;
			order.Save();

			RefreshList();

			SetViewToCurrentProduct(lines, detail.Product);
		}

		// QR variant: the decoder supplies the product directly, and decoding errors are logged
		// instead of ending the activity.
		public override void OnDecodeDataQR(object sender, EventArgs e)
		{
			if (responseDialog != null && responseDialog.IsShowing)
				responseDialog.Dismiss();


			RunOnUiThread(delegate
			{
				SetScannerWorking();

				BarcodeDecoder decoder = sender as BarcodeDecoder;

				if (order == null)
				{
					Logger.CreateLog("Null Order. Scanned data = " + decoder.Data);
					TrackError(new Exception("Null Order. Scanned data = " + decoder.Data));

					ReleaseScanner();
					return;
				}

				if (order.Locked())
				{
					this.DisplayDialog(GetString(Resource.String.atention), GetString(Resource.String.messageordersent), (sender1, e1) =>
					{
						ReleaseScanner();
					});
					return;
				}

				try
				{
					if (decoder.Product == null)
					{
						ShowDialogLocally(GetString(Resource.String.atention), GetString(Resource.String.noproductsfound));
						ReleaseScanner();
						return;
					}

					HandleScannedQR(decoder.Data, decoder.Product, decoder.Lot, decoder.UoMId, decoder.Qty, decoder.Expiration);
				}
				catch (Exception ex)
				{
					Logger.CreateLog(ex);
				}
			});
		}

		// Keeps the dialog in responseDialog so the next scan can dismiss it before showing a new
		// one.
		public void ShowDialogLocally(string title, string message)
		{
			AlertDialog.Builder alert = new AlertDialog.Builder(this);
			alert.SetMessage(message);
			alert.SetTitle(title);
			alert.SetPositiveButton(GetString(Resource.String.ok), (sender1, e1) =>
			{
			});

			alert.SetCancelable(true);

			responseDialog = alert.Create();
			responseDialog.Show();
		}

		// Lot, weight and grouped products open the detail screen; others are added one default
		// unit at a time, just like a barcode scan.
		void HandleScannedQR(string data, Product product, string lot, int uomId, double qty, DateTime lotExp)
		{
			if (product.SoldByWeight || product.UseLot || product.UseLotAsReference)
			{
				Intent intent = new Intent(this, typeof(NewOrdertemplateDetailsActivity));
				intent.PutExtra(orderIdIntent, order.OrderId); // the value of a given key.
				intent.PutExtra(productIdIntent, product.ProductId); // the value of a given key.
				intent.PutExtra(itemTypeIntent, 0); // the value of a given key.
				StartActivity(intent);
			}
			else
			{
				SingleScanSroke(null, product);
			}

			ReleaseScanner();
		}

		// Draws each TemplateLine as a row and owns the add and edit dialog for standard lines.
		// Rows are recycled, so click handlers are attached only when a view is first inflated and
		// read the current line from the view's Tag.
		private class ListAdapter : BaseAdapter
		{
			private NewOrderTemplateActivity activity;
			private Order order;

			public List<TemplateLine> Lines { get; set; }

			public ListAdapter(NewOrderTemplateActivity context, List<TemplateLine> lines, Order order)
			{
				activity = context;
				Lines = lines;
				this.order = order;
			}

			public override int Count
			{
				get { return Lines.Count; }
			}

			public override Java.Lang.Object GetItem(int position)
			{
				return Lines[position];
			}

			public override long GetItemId(int position)
			{
				return position;
			}

			public override View GetView(int position, View convertView, ViewGroup parent)
			{
				bool isNewView = convertView == null;
				// A recycled view is reused as is; every field below is reassigned on each call so
				// no value from a previous row remains.
				View view = convertView ?? activity.LayoutInflater.Inflate(Resource.Layout.NewOrderTemplateLineLayout, parent, false);

				TextView productName = view.FindViewById<TextView>(Resource.Id.productNameTextView);
				TextView onHand = view.FindViewById<TextView>(Resource.Id.ohTextView);
				TextView price = view.FindViewById<TextView>(Resource.Id.price);
				TextView type = view.FindViewById<TextView>(Resource.Id.typeTextView);
				TextView uom = view.FindViewById<TextView>(Resource.Id.uom);
				TextView weight = view.FindViewById<TextView>(Resource.Id.totalWeightTextView);
				TextView amount = view.FindViewById<TextView>(Resource.Id.amountTextView);
				Button qtyButton = view.FindViewById<Button>(Resource.Id.qtyButton);
				TextView lastVisit = view.FindViewById<TextView>(Resource.Id.lastVisitTextView);
				TextView perWeek = view.FindViewById<TextView>(Resource.Id.perWeekTextView);

				if (Config.HidePriceInTransaction)
					price.Visibility = ViewStates.Gone;

				TemplateLine line = Lines[position];
				bool isGrouped = line is GroupedTemplateLine;

				productName.Text = line.Product.Name;
				onHand.Text = "OH: " + line.OH.ToString();
				// Grouped lines hold several details with possibly different prices and units, so
				// no single price or unit is shown for them.
				price.Text = isGrouped ? "" : "Price: " + line.ExpectedPrice.ToString("C");
				type.Text = line.IsCredit ? (line.Damaged ? "Dump" : "Return") : "";
				uom.Text = !isGrouped && line.UoM != null ? line.UoM.Name : "";
				weight.Text = line.Product.SoldByWeight ? "Total Lb: " + line.TotalWeight.ToString() : "";
				amount.Text = "Amount: " + line.Amount.ToString("C");
				qtyButton.Text = line.TotalQtyString;

				if (line.PreviouslyOrdered)
				{
					lastVisit.Visibility = ViewStates.Visible;
					perWeek.Visibility = ViewStates.Visible;
					lastVisit.Text = activity.GetString(Resource.String.lastvisit) + string.Format("{0}, {1}, {2}", line.LastVisit.ToShortDateString(), line.PreviouslyOrderedQty, Config.HidePriceInTransaction ? "" : line.PreviouslyOrderedPrice.ToString("C"));
					perWeek.Text = line.PerWeek > 0 ? activity.GetString(Resource.String.perweek) + line.PerWeek.ToString() : "";
				}
				else
				{
					lastVisit.Visibility = ViewStates.Invisible;
					perWeek.Visibility = ViewStates.Invisible;
				}

				if (line.OH <= 0)
					onHand.SetTextColor(activity.Resources.GetColor(Resource.Color.red));
				else
					onHand.SetTextColor(Color.Black);

				if (line.IsPriceFromSpecial)
					price.SetTextColor(activity.Resources.GetColor(Resource.Color.green));
				else
					price.SetTextColor(Color.Black);

				if (line.IsCredit)
					type.SetTextColor(activity.Resources.GetColor(Resource.Color.orange));
				else
					type.SetTextColor(Color.Black);

				// Grouped lines stay clickable on locked orders so their details can still be
				// viewed in the detail screen.
				qtyButton.Enabled = isGrouped || !order.Locked();
				qtyButton.Tag = line;
				productName.Tag = line;

				if (isNewView)
				{
					qtyButton.Click += Qty_Click;
					productName.Click += ProductName_Click;
				}

				if (activity.currentPosition != -1 && activity.currentPosition == position)
					view.SetBackgroundColor(Config.BlueColor);
				else
					view.SetBackgroundColor(Color.White);

				// The quantity button shows three states: no value, a value not ready to finalize,
				// and a value ready to finalize.
				if (line.HasValue)
				{
					if (!line.ReadyToFinalize)
						qtyButton.SetBackgroundResource(Resource.Drawable.qty_button_pending);
					else
						qtyButton.SetBackgroundResource(Resource.Drawable.qty_button_ready);
					qtyButton.SetTextColor(Color.White);
				}
				else
				{
					qtyButton.SetBackgroundResource(Resource.Drawable.qty_button_empty);
					qtyButton.SetTextColor(Color.Black);
				}

				return view;
			}

			private void ProductName_Click(object sender, EventArgs e)
			{
				TemplateLine line = (sender as TextView).Tag as TemplateLine;

				using (Intent intent = new Intent(activity, typeof(ProductDetailsActivity)))
				{
					intent.PutExtra("clientId", order.Client.ClientId);
					intent.PutExtra("productId", line.Product.ProductId);
					activity.StartActivity(intent);
				}
			}

			/// <summary>
			/// Grouped lines are edited in the detail screen, whose item type is 0 for a sale, 1
			/// for a damaged credit and 2 for a return; standard lines open the dialog below.
			/// </summary>
			private void Qty_Click(object sender, EventArgs e)
			{
				TemplateLine line = (sender as Button).Tag as TemplateLine;

				if (line.Product.SoldByWeight || line.Product.UseLot || line.Product.UseLotAsReference)
				{
					Intent intent = new Intent(activity, typeof(NewOrdertemplateDetailsActivity));
					intent.PutExtra(orderIdIntent, order.OrderId);
					intent.PutExtra(productIdIntent, line.Product.ProductId);
					intent.PutExtra(itemTypeIntent, line.IsCredit ? (line.Damaged ? 1 : 2) : 0);
					activity.StartActivity(intent);
					return;
				}

				AddEditDialog(line);
			}

			/// <summary>
			/// Only standard lines reach this dialog, so the cast to StandartTemplateLine holds. A
			/// DialogTag shared by the unit button and both check boxes keeps the chosen unit and
			/// the price field in step across their handlers.
			/// </summary>
			public void AddEditDialog(TemplateLine line)
			{
				OrderDetail detail = (line as StandartTemplateLine).Detail;

				AlertDialog.Builder alert = new AlertDialog.Builder(activity);
				alert.SetTitle(line.Product.Name);

				LayoutInflater factory = LayoutInflater.From(activity);
				View v = factory.Inflate(Resource.Layout.NewOrderTemplateAddEditLayout, null);

				EditText qtyView = v.FindViewById<EditText>(Resource.Id.qtyEditText);
				qtyView.SetSelectAllOnFocus(true);

				if (line.Product.SoldByWeight)
				{
					TextView qtyLabel = v.FindViewById<TextView>(Resource.Id.qtyLabel);
					qtyLabel.Text = "Weight: ";
				}

				EditText lotView = v.FindViewById<EditText>(Resource.Id.lotEditText);
				lotView.SetSelectAllOnFocus(true);

				Button expView = v.FindViewById<Button>(Resource.Id.lotExpirationButton);
				// The expiration button keeps its date as ticks in its Tag; the date picker
				// updates it and the save handler reads it back.
				expView.Tag = DateTime.Now.Ticks;
				expView.Click += DatePicker_Click;

				if (detail != null)
				{
					if (!detail.Product.UseLot && !detail.Product.UseLotAsReference)
					{
						LinearLayout lotLayout = v.FindViewById<LinearLayout>(Resource.Id.lotLayout);
						lotLayout.Visibility = ViewStates.Gone;
					}
					else if (!Config.UseLotExpiration)
					{
						LinearLayout expLayout = v.FindViewById<LinearLayout>(Resource.Id.expirationLayout);
						expLayout.Visibility = ViewStates.Gone;
					}
				}

				Button uomView = v.FindViewById<Button>(Resource.Id.uom);
				uomView.Click += UomView_Click;

				if (line.UoM == null)
				{
					uomView.Tag = 0;
					LinearLayout uomLayout = v.FindViewById<LinearLayout>(Resource.Id.uomLayout);
					uomLayout.Visibility = ViewStates.Gone;
				}

				EditText priceView = v.FindViewById<EditText>(Resource.Id.price);
				priceView.SetSelectAllOnFocus(true);

				if (Config.HidePriceInTransaction)
					priceView.Visibility = ViewStates.Gone;

				// Price editing is allowed by configuration for this order, product and credit
				// kind, or always for vendor clients.
				bool canChangePrice = Config.CanChangePrice(order, line.Product, line.IsCredit);
				priceView.Enabled = canChangePrice || activity.isVendor;

				CheckBox freeItemView = v.FindViewById<CheckBox>(Resource.Id.freeItemCheckBox);
				freeItemView.Click += FreeItemView_Click;

				CheckBox useLspView = v.FindViewById<CheckBox>(Resource.Id.useLspCheckBox);
				useLspView.Click += UseLSPView_Click;

				freeItemView.Visibility = line.AsPresale && Config.AllowFreeItems ? ViewStates.Visible : ViewStates.Invisible;
				useLspView.Visibility = line.AsPresale && Config.UseLSP ? ViewStates.Visible : ViewStates.Gone;

				EditText commentView = v.FindViewById<EditText>(Resource.Id.commentsEditText);
				commentView.SetSelectAllOnFocus(true);

				DialogTag tag;
				if (detail != null)
				{
					qtyView.Text = line.Product.SoldByWeight ? detail.Weight.ToString() : detail.Qty.ToString();
					lotView.Text = detail.Lot ?? "";
					expView.Text = detail.LotExpiration.ToShortDateString();
					expView.Tag = detail.LotExpiration.Ticks;
					uomView.Text = detail.UnitOfMeasure != null ? detail.UnitOfMeasure.Name : "";
					priceView.Text = detail.Price.ToString();

					if (!string.IsNullOrEmpty(detail.Comments))
						commentView.Text = detail.Comments;

					freeItemView.Checked = detail.IsFreeItem;
					useLspView.Checked = detail.Price == line.PreviouslyOrderedPrice;

					tag = new DialogTag
					{
						Line = line as StandartTemplateLine,
						UoM = detail.UnitOfMeasure,
						Price = priceView,
						FreeItem = freeItemView,
						UseLSP = useLspView
					};
				}
				else
				{
					// A new detail starts at quantity 1 with the line's unit and price.
					qtyView.Text = "1";
					uomView.Text = line.UoM != null ? line.UoM.Name : "";
					priceView.Text = line.Price.ToString();

					tag = new DialogTag
					{
						Line = line as StandartTemplateLine,
						UoM = line.UoM,
						Price = priceView,
						FreeItem = freeItemView,
						UseLSP = useLspView
					};
				}

				uomView.Tag = tag;
				freeItemView.Tag = tag;
				useLspView.Tag = tag;

				qtyView.RequestFocus();
				alert.SetView(v);

				string positiveText = detail == null ? activity.GetString(Resource.String.add) : activity.GetString(Resource.String.edit);
				alert.SetPositiveButton(positiveText, (sender1, e1) =>
				{
					// An empty quantity counts as 0, which deletes the detail; a typed quantity is
					// rounded to the configured number of decimals.
					float qty = 0;
					if (qtyView.Text.Length > 0)
					{
						if (!float.TryParse(qtyView.Text, out qty))
						{
							activity.DisplayDialog(activity.GetString(Resource.String.error), activity.GetString(Resource.String.invalidnumber));
							return;
						}
						qty = Convert.ToSingle(Math.Round((double)qty, Config.Round));
					}

					double price = 0;
					if (priceView.Text.Length > 0 && !double.TryParse(priceView.Text, out price))
					{
						activity.DisplayDialog(activity.GetString(Resource.String.error), activity.GetString(Resource.String.invalidnumber));
						return;
					}

					if (qty == 0)
					{
						DeleteDetail(detail);
						return;
					}

					string lot = lotView.Text;
					DateTime lotExp = new DateTime((long)expView.Tag);
					string comment = commentView.Text;
					DialogTag uomTag = uomView.Tag as DialogTag;

					AddEditValue(line, detail, qty, lot, lotExp, price, uomTag.UoM, comment, freeItemView.Checked);
				});

				alert.SetNegativeButton(activity.GetString(Resource.String.cancel), (sender1, e1) =>
				{
				});

				alert.SetCancelable(false);

				AlertDialog dialog = alert.Create();
				dialog.Show();
				dialog.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);
			}

			/// <summary>
			/// Runs the checks in order and stops at the first failure: free-item rules, price
			/// rules, packaging, credit limit, lot, expiration, then inventory. Only after all pass
			/// is the detail created or updated and the list refreshed.
			/// </summary>
			private void AddEditValue(TemplateLine line, OrderDetail detail, float qty, string lot, DateTime lotExp, double price, UnitOfMeasure uom, string comment, bool freeItem)
			{
				if (freeItem)
				{
					// A product can have only one zero-priced detail; editing that same detail is
					// still allowed.
					OrderDetail freeDetail = order.Details.FirstOrDefault(x => x.Product.ProductId == line.Product.ProductId && x.Price == 0);
					if (freeDetail != null)
					{
						if (detail == null || detail.OrderDetailId != freeDetail.OrderDetailId)
						{
							activity.DisplayDialog(activity.GetString(Resource.String.atention), activity.GetString(Resource.String.freeitemalreadyadded));
							return;
						}
					}

					if (Config.FreeItemsNeedComments && string.IsNullOrEmpty(comment))
					{
						activity.DisplayDialog(activity.GetString(Resource.String.atention), activity.GetString(Resource.String.freeitemneedscomments));
						return;
					}
				}

				if (!Config.AnyPriceIsAcceptable && !activity.isVendor)
				{
					double expectedPrice = Product.GetPriceForProduct(line.Product, order, line.IsCredit, line.Damaged, true);
					if (uom != null)
						expectedPrice *= uom.Conversion;

					if (!freeItem)
					{
						if (!line.IsCredit)
						{
							double lowestPrice = line.Product.LowestAcceptablePrice;
							if (uom != null)
								lowestPrice *= uom.Conversion;

							// A sale below the lowest acceptable price is refused unless it equals
							// the expected price after rounding; with CanIncreasePrice, any price
							// below the expected price is refused too.
							if (price < lowestPrice && Math.Round(price, Config.Round) != Math.Round(expectedPrice, Config.Round))
							{
								activity.DisplayDialog(activity.GetString(Resource.String.atention), activity.GetString(Resource.String.lowestprice));
								return;
							}

							if (Config.CanIncreasePrice && Math.Round(price, Config.Round) < Math.Round(expectedPrice, Config.Round))
							{
								activity.DisplayDialog(activity.GetString(Resource.String.atention), activity.GetString(Resource.String.lowestprice));
								return;
							}
						}

						if (price == 0 && price != expectedPrice)
						{
							activity.DisplayDialog(activity.GetString(Resource.String.atention), activity.GetString(Resource.String.zeroprice));
							return;
						}
					}
				}

				// Packaging applies to non-credit lines of orders of type PreSale. Example: pack
				// size 6 accepts 12 but refuses 7, since 7 % 6 = 1. A non-numeric packaging value
				// is ignored.
				bool isSale = order.OrderType == OrderType.PreSale && !line.IsCredit;
				if (line.Product.ExtraProperties != null && isSale)
				{
					var packaging = line.Product.ExtraProperties.FirstOrDefault(x => x.Item1.ToUpperInvariant() == "PACKAGING");
					if (packaging != null)
					{
						int packSize = 1;
						try
						{
							packSize = Convert.ToInt32(packaging.Item2);
							if (qty % packSize != 0)
							{
								activity.DisplayDialog(activity.GetString(Resource.String.atention), activity.GetString(Resource.String.packagingqty) + packSize.ToString());
								return;
							}
						}
						catch
						{
							packSize = 1;
						}
					}
				}

				// The credit limit check uses the line amount and the existing detail, so an edit
				// is judged by its new value.
				double amount = qty * price;
				double overLimit = order.Client.GetOverCreditLimit(detail, amount, line.IsCredit, order.AsPresale);
				if (overLimit > 0)
				{
					activity.DisplayDialog(activity.GetString(Resource.String.atention), string.Format(activity.GetString(Resource.String.overcreditlimit), overLimit.ToString("C")));
					return;
				}

				if (line.Product.LotIsMandatory(order.AsPresale, line.Damaged) && string.IsNullOrEmpty(lot))
				{
					activity.DisplayDialog(activity.GetString(Resource.String.atention), activity.GetString(Resource.String.lotmandatory));
					return;
				}

				if (Config.UseLotExpiration && lotExp == DateTime.MinValue)
				{
					activity.DisplayDialog(activity.GetString(Resource.String.atention), "The expiration is mandatory");
					return;
				}

				// Inventory is compared in base units against the change only. Example: 3 cases of
				// 12 replacing 2 cases gives 36 - 24 = 12 units needed.
				float baseQty = qty;
				if (uom != null)
					baseQty *= uom.Conversion;

				float previousQty = 0;
				if (detail != null)
				{
					previousQty = detail.Qty;
					if (line.Product.SoldByWeight && line.Product.InventoryByWeight)
						previousQty = detail.Weight;
					if (detail.UnitOfMeasure != null)
						previousQty *= detail.UnitOfMeasure.Conversion;
				}

				float difference = baseQty - previousQty;

				if (!Config.CanGoBelow0 && !line.IsCredit && line.Product.GetInventory(order.AsPresale, lot, true) < difference)
				{
					activity.DisplayDialog(activity.GetString(Resource.String.atention), activity.GetString(Resource.String.notenoughinventory));
					return;
				}

				if (detail == null)
				{
					detail = new OrderDetail(line.Product, 0, order) { IsCredit = line.IsCredit, Damaged = line.Damaged };
					order.AddDetail(detail);
					(line as StandartTemplateLine).Detail = detail;
				}
				else
				{
					order.UpdateInventory(detail, 1);
				}

				// Sold-by-weight products keep quantity 1 and store the entered number as weight.
				if (line.Product.SoldByWeight)
				{
					detail.Qty = 1;
					detail.Weight = qty;
				}
				else
					detail.Qty = qty;

				detail.Price = price;
				detail.IsFreeItem = freeItem;
				detail.Lot = lot;
				detail.LotExpiration = lotExp;
				detail.UnitOfMeasure = uom;
				detail.Comments = comment;

				// The line's expected price is brought back to a base-unit price and scaled to the
				// detail's unit. Example: 24.00 for a case of 12 gives 2.00 for a detail in a unit
				// of conversion 1.
				double expected = line.ExpectedPrice;
				if (line.UoM != null)
					expected /= line.UoM.Conversion;

				detail.ExpectedPrice = expected;
				if (detail.UnitOfMeasure != null)
					detail.ExpectedPrice *= detail.UnitOfMeasure.Conversion;

				order.UpdateInventory(detail, -1);
				order.Save();

				// The highlight is set before RefreshList, which builds a new adapter while
				// keeping currentPosition.
				activity.SetViewToCurrentDetail(Lines, line);
				activity.RefreshList();
			}

			/// <summary>
			/// Checking fills the price with the last paid price, converted from the previous unit
			/// to the chosen one, and disables the free-item box so the two can't both apply.
			/// Unchecking restores the list price for the chosen unit.
			/// </summary>
			private void UseLSPView_Click(object sender, EventArgs e)
			{
				CheckBox checkBox = sender as CheckBox;
				DialogTag tag = checkBox.Tag as DialogTag;
				StandartTemplateLine line = tag.Line;

				if (checkBox.Checked)
				{
					double price = line.PreviouslyOrderedPrice;
					if (price != 0 && line.PreviouslyOrderedUoM != null)
						price /= line.PreviouslyOrderedUoM.Conversion;
					if (tag.UoM != null)
						price *= tag.UoM.Conversion;

					tag.Price.Text = price.ToString();
					tag.FreeItem.Enabled = false;
					return;
				}

				double expectedPrice = line.ExpectedPrice;
				if (line.UoM != null)
					expectedPrice /= line.UoM.Conversion;
				if (tag.UoM != null)
					expectedPrice *= tag.UoM.Conversion;

				tag.Price.Text = expectedPrice.ToString();
				tag.FreeItem.Enabled = true;
			}

			/// <summary>
			/// Checking sets the price to 0 and disables the last-price box; unchecking restores
			/// the list price in the chosen unit.
			/// </summary>
			private void FreeItemView_Click(object sender, EventArgs e)
			{
				CheckBox checkBox = sender as CheckBox;
				DialogTag tag = checkBox.Tag as DialogTag;
				StandartTemplateLine line = tag.Line;

				if (checkBox.Checked)
				{
					tag.Price.Text = "0";
					tag.UseLSP.Enabled = false;
					return;
				}

				double expectedPrice = line.ExpectedPrice;
				if (line.UoM != null)
					expectedPrice /= line.UoM.Conversion;
				if (tag.UoM != null)
					expectedPrice *= tag.UoM.Conversion;

				tag.Price.Text = expectedPrice.ToString();
				tag.UseLSP.Enabled = true;
			}

			/// <summary>
			/// Changing the unit updates the tag so the save handler uses it, and re-prices the
			/// field unless the item is free, using the last price when that box is checked.
			/// </summary>
			private void UomView_Click(object sender, EventArgs e)
			{
				Button uomButton = sender as Button;
				DialogTag tag = uomButton.Tag as DialogTag;
				StandartTemplateLine line = tag.Line;

				AlertDialog.Builder alert = new AlertDialog.Builder(activity);
				alert.SetTitle(activity.GetString(Resource.String.selectuom));
				alert.SetItems(line.Product.UnitOfMeasures.Select(x => x.Name).ToArray(), (s1, e1) =>
				{
					if (e1.Which != -1)
					{
						UnitOfMeasure selected = line.Product.UnitOfMeasures[e1.Which];
						tag.UoM = selected;

						if (!tag.FreeItem.Checked)
						{
							if (!tag.UseLSP.Checked)
							{
								double expectedPrice = line.ExpectedPrice;
								if (line.UoM != null)
									expectedPrice /= line.UoM.Conversion;
								expectedPrice *= selected.Conversion;
								tag.Price.Text = expectedPrice.ToString();
							}
							else
							{
								double lspPrice = line.PreviouslyOrderedPrice;
								if (lspPrice != 0 && line.PreviouslyOrderedUoM != null)
									lspPrice /= line.PreviouslyOrderedUoM.Conversion;
								lspPrice *= selected.Conversion;
								tag.Price.Text = lspPrice.ToString();
							}
						}

						uomButton.Text = selected.Name;
					}
				});
				alert.SetCancelable(false);

				AlertDialog dialog = alert.Create();
				dialog.Show();
			}

			/// <summary>
			/// Reads the current date from the button's Tag and writes the picked date back as
			/// ticks and display text.
			/// </summary>
			private void DatePicker_Click(object sender, EventArgs e)
			{
				Button datePicker = sender as Button;
				DateTime date = new DateTime((long)datePicker.Tag);

				DatePickerDialogFragment dialog = new DatePickerDialogFragment(activity, date, DateTime.Today, null);
				dialog.DateSet += (sender1, e1) =>
				{
					DateTime selected = (DateTime)sender1;
					datePicker.Text = selected.ToShortDateString();
					datePicker.Tag = selected.Ticks;
				};
				dialog.Show(activity.FragmentManager, null);
			}

			/// <summary>
			/// Returns the detail's inventory before removing it and refreshes the list.
			/// </summary>
			private void DeleteDetail(OrderDetail detail)
			{
				order.UpdateInventory(detail, 1);
				order.Details.Remove(detail);
				order.Save();

				activity.RefreshList();
			}

			/// <summary>
			/// Derives from Java.Lang.Object because a view's Tag only accepts Java objects.
			/// </summary>
			private class DialogTag : Java.Lang.Object
			{
				public StandartTemplateLine Line { get; set; }
				public UnitOfMeasure UoM { get; set; }
				public EditText Price { get; set; }
				public CheckBox FreeItem { get; set; }
				public CheckBox UseLSP { get; set; }
			}
		}
	}
}
