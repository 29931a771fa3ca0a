/*
 * Shows one order as a list of product lines and lets the user edit it: quantities, discount,
 * comments and PO number, and send, print, delete or finish the order. OnCreate finds the order
 * from the intent's orderId and maps the footer views. PrepareList then merges the client's
 * ordering history and, optionally, the authorized catalogue, and SyncLinesWithOrder attaches the
 * order's details. The nested ListAdapter draws each line and runs the quantity dialog, which
 * changes the order and inventory and flows back through Changed, UpdateUI and RefreshList. Scans
 * enter through OnDecodeData or OnNewIntent. OnStart and the exit paths add and remove this
 * screen's ActivityState.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Graphics;

using DrameTia;
using Android.Text;
using Android.Graphics.Drawables;

namespace CalbeRix
{
	/// <summary>
	/// SingleTop means an intent that targets this activity while it is already on top goes to
	/// OnNewIntent instead of creating a new instance. OnNewIntent uses that path to receive either
	/// a lastDetail id or scan data.
	/// </summary>
	[Activity (Label = "@string/addSalesItems", MainLauncher = false, LaunchMode = LaunchMode.SingleTop)]
	public class MineRenTemplateActivity : ElmetroScannerActivity
	{
		/// <summary>
		/// Pairs the search dialog with its input box so UserInput_AfterTextChanged, which only
		/// receives the EditText as sender, can reach and dismiss the dialog. It derives from
		/// Java.Lang.Object so it can be stored in View.Tag.
		/// </summary>
		class T123 : Java.Lang.Object 
		{
			public EditText EditText {
				get;
				set;
			}

			public Android.App.Dialog Dialog {
				get;
				set;
			}
		}

		/// <summary>
		/// Set in OnCreate when the client has an extra property VENDOR with value YES, compared
		/// without regard to case. When true, PrepareList builds no template lines, so only the
		/// order's own details are listed.
		/// </summary>
		bool isVendor = false;

		/// <summary>
		/// These keys are read from intent extras in OnCreate and OnNewIntent and are also written
		/// by OnStart into the saved ActivityState. Renaming one changes both places.
		/// </summary>
		const string orderIdIntent = "orderId";
		const string aspreSalesIntent = "asPresale";

		const string lastDetailIdIntent = "lastDetail";
		// The last product for which the user confirmed a quantity through the AddItemActivity or SetQtyActivity screen
		DrameTia.OrderDetail lastDetail = null;

		/// <summary>
		/// Taken from the intent extra, where any number above 0 means true. It only chooses which
		/// options menu is inflated and filled. The footer buttons use order.AsPresale instead.
		/// </summary>
		bool asPresale;

		/// <summary>
		/// Public because the nested adapter reads activity.order directly.
		/// </summary>
		public Order order;

		/// <summary>
		/// Maps the keys Discount, Tax and Total to whichever footer text view OnCreate assigned
		/// them. UpdateUI writes only the keys that are present, so a missing key means that figure
		/// is not shown.
		/// </summary>
		private Dictionary<string, TextView> buttons = new Dictionary<string, TextView>();
		List<Offer> offers = new List<Offer>();

		/// <summary>
		/// Holds the OrderDetailIds of details that hang under another detail, refilled in place by
		/// SyncLinesWithOrder. The adapter holds this same list instance, so it disables the
		/// quantity button and ignores name taps for those lines.
		/// </summary>
		public List<int> relatedLines = new List<int>();

		/// <summary>
		/// Setting this to true refreshes the footer totals at once through UpdateUI. Setting it to
		/// false only stores the flag.
		/// </summary>
		public bool Changed {
			get {
				return changed;
			}
			set {
				changed = value;
				if (changed) {
					UpdateUI ();
				}
			}
		}

		/// <summary>
		/// Set after the first OnResume, so the offers toast appears at most once per activity
		/// instance.
		/// </summary>
		bool offerToastShowed = false;

		/// <summary>
		/// Passed to FindScannedProduct when a scan arrives as an intent in OnNewIntent.
		/// </summary>
		const string ourIntentAction = "elmetro.ordertemplate";

		/// <summary>
		/// Runs a product search as soon as the text ends in a newline, so pressing enter in the
		/// search box acts like OK. The whole text is trimmed and lowercased first, so "Milk\n" is
		/// searched as "milk".
		/// </summary>
		void UserInput_AfterTextChanged(object sender, Android.Text.AfterTextChangedEventArgs e)
		{
			var edit = sender as EditText;
			T123 t = edit.Tag as T123;

			int len = e.Editable.Length();

			// Cleared text has length 0, and CharAt(len - 1) would then be out of range.
			if (len < 1)
				return;

			char ch = e.Editable.CharAt (len - 1);

			if (ch == '\n') {
				// DoSearchResult runs this callback before it looks at the results. The handler is
				// unhooked first so that further text changes during dismissal cannot fire a
				// second search.
				DoSearchResult (e.Editable.ToString ().Trim ().ToLowerInvariant (), () => {

					edit.AfterTextChanged -= UserInput_AfterTextChanged;

					// Close the dialog
					t.Dialog.Dismiss();
				});
			}
		}

		// Controls
		ListView listView;
		TextView linesNumber, qty, clientName;

		TextView textView1, textView2, textView3;
		Button PreviouslyOrderedTemplateActivityLayoutProd;
		Button PreviouslyOrderedTemplateActivityLayoutViewCats;
		Button PreviouslyOrderedTemplateActivityLayoutSearch;
		Button PreviouslyOrderedTemplateActivityLayoutAddCredit;
		Button PreviouslyOrderedTemplateActivityLayoutDone;
		Button PreviouslyOrderedTemplateActivityLayoutSendOrder;

		DatePickerDialogFragment dialog;

		/// <summary>
		/// Its default is All, the enum's first member. OnCreate switches it to Selected when the
		/// order already has details.
		/// </summary>
		WhatToViewInList whatToViewInList;

		/// <summary>
		/// Rebuilds lines from scratch on every call, for OnCreate, RefreshList and each scan.
		/// Template lines from history and the catalogue are built only for non-vendor clients on
		/// Order-type orders. For every other case, lines come only from the order details that
		/// SyncLinesWithOrder adds.
		/// </summary>
		void PrepareList()
		{
			lines.Clear ();

			if (!isVendor && order.OrderType == OrderType.Order) {
				// create a list of available products, the ones with a category and from the last order if any (if any item in the template doesnt have a last ordered product it should be added where new items are being added in the system when no last ordered)

				// Get previuosly ordered products
				IList<LastTwoDetails> sortedLast;
				// With this setting the template starts empty, so only details already in the
				// order appear.
				if (Config.LeftOrderTemplateEmpty) {
					sortedLast = new List<LastTwoDetails>();
				} else {
					// The history is loaded once and cached on the client object. Because
					// sortedLast is that same list, catalogue placeholders added below stay in the
					// cache. The FirstOrDefault check stops them from being added twice on later
					// refreshes.
					if (order.Client.OrderedList == null)
						order.Client.OrderedList = InvoiceDetail.ClientOrderedItemsEx (order.Client.ClientId);
					sortedLast = order.Client.OrderedList;

					// Add products to the list, these products do not have the last ordered time info
					if (Config.PopulateTemplateAuthProd) {
						IEnumerable<Product> pList;
						if (order.Client.CategoryId > 0)
							pList = ClientCategoryProducts.Find(order.Client.CategoryId).Products;
						else
							pList = Product.Products;
						foreach (Product p in pList) {					
							if (Config.TrackInventory && p.ProductType == ProductType.Inventory && p.CurrentInventory <= 0 && !Config.CanGoBelow0)
								continue;
							if (sortedLast.FirstOrDefault(x=>x.Last.ProductId == p.ProductId) == null) {
								LastTwoDetails item = new LastTwoDetails();
								item.Last = new InvoiceDetail();
								item.Last.ClientId = order.Client.ClientId;
								// DateTime.MaxValue marks a placeholder that was never ordered.
								// The check on the year further down turns it into NewProduct, so
								// the adapter leaves the previous-order columns blank.
								item.Last.Date = DateTime.MaxValue;
								item.Last.InvoiceId = 0;
								item.Last.Price = 0;
								item.Last.ProductId = p.ProductId;
								item.Last.Quantity = 0;
								item.Previous = null;
								sortedLast.Add(item);
							}
						}
					}
				}

				// Add to the list
				List<int> categoryProducts = null;
				// A category id of 0 means no restriction. Otherwise only history entries whose
				// product is in the client category's list are kept.
				if (order.Client.CategoryId != 0)
					categoryProducts = ClientCategoryProducts.Find (order.Client.CategoryId).Products.Select(x=>x.ProductId).ToList ();
				foreach (var det in sortedLast) {					
					// Skips history entries whose product is unknown, whose quantity is negative,
					// or whose product has category 0.
					if (det.Last.Product == null || det.Last.Quantity < 0 || det.Last.Product.CategoryId == 0)
						continue;
					
					if (categoryProducts != null && !categoryProducts.Contains(det.Last.Product.ProductId))
						continue;

					Line l = new Line ();

					// A placeholder has year 9999, which equals DateTime.MaxValue.Year, so it
					// becomes a new product. A real date such as March 4 keeps NewProduct false
					// and shows "03/04".
					if (det.Last.Date.Year == DateTime.MaxValue.Year) {
						l.NewProduct = true;
					} else {
						l.NewProduct = false;
					}

					l.Product = det.Last.Product;
					l.PreviousOrderedDate = det.Last.Date.ToString ("MM/dd");
					l.PreviousOrderedPrice = det.Last.Price;
					l.PreviousOrderedQty = Convert.ToSingle(det.Last.Quantity);

					double p;
					// A client special price wins and is flagged so the adapter paints it green.
					// Otherwise the normal price for this order is used.
					if (Offer.ProductHasSpecialPriceForClient (l.Product, order.Client, out p)) {
						l.CurrentPrice = p;
						l.IsPriceFromSpecial = true;
					} else {
						l.CurrentPrice = Product.GetPriceForProduct (l.Product, order);
						l.IsPriceFromSpecial = false;
					}

					// The price is scaled to the family's default unit. For example, a base price
					// of 2.00 with a default unit conversion of 12 shows 24.00.
					if (!string.IsNullOrEmpty (l.Product.UoMFamily)) {
						UnitOfMeasure defaultUom = UnitOfMeasure.List.FirstOrDefault (x => x.FamilyId == l.Product.UoMFamily && x.IsDefault);
						if (defaultUom != null) {
							l.CurrentPrice = l.CurrentPrice * defaultUom.Conversion;
						}
					}

					// Now we need to know if this product needs to go into the previouslyOrdered section
					l.PerWeek = det.PerWeek;
					lines.Add (l);
				}
			}

			// include the products/orderdetails this order already includes
			SyncLinesWithOrder ();
		}

		/// <summary>
		/// A line accepts a detail when the product matches and the line either has no detail yet
		/// or already holds this same detail. The first detail of a product claims the free
		/// template line. A second detail of the same product finds no compatible line and gets its
		/// own line.
		/// </summary>
		bool IsCompatible(OrderDetail orderDetail, Line line)
		{
			if (line.Product.ProductId != orderDetail.Product.ProductId)
				return false;

			if (line.OrderDetail == null)
				return true;

			if (line.OrderDetail.OrderDetailId == orderDetail.OrderDetailId)
				return true;

			return false;
		}

		/// <summary>
		/// Attaches the order's details to lines, sorts them, and moves each related detail right
		/// under its parent. The local relatedLines shadows the field of the same name; the field
		/// is only updated through this.relatedLines.
		/// </summary>
		void SyncLinesWithOrder()
		{
			List<Line> relatedLines = new List<Line> ();

			// Collects the ids that some other detail names as its RelatedOrderDetail. Those
			// details are the children to be placed under a parent.
			List<int> relatedLinesIds = order.Details.Where (x => x.RelatedOrderDetail > 0).Select (x => x.RelatedOrderDetail).ToList ();

			// Put the items added to this order into the list of Lines. Only Lines that don't exist already do this for quantities in case items already exist.
			foreach (OrderDetail detail in order.Details) {					
				// Lines are freshly built by PrepareList, so template lines start without a detail
				// and are claimed here in order of order.Details.
				Line l = lines.FirstOrDefault (x => IsCompatible(detail, x));

				if (l != null) {
					// On a matched line the detail's price replaces the template price. The
					// special-price flag stays only if the detail's price equals the client's
					// special price exactly.
					double p;
					if (Offer.ProductHasSpecialPriceForClient(l.Product, order.Client, out p)) {
						l.IsPriceFromSpecial = detail.Price == p;
						p = detail.Price;
					} else {
						p = detail.Price;
						l.IsPriceFromSpecial = false;
					}

					l.CurrentPrice = detail.Price;
					l.OrderDetail = detail;
				} else {
					Line item = CreateLineBasedOnOrderDetail (detail);
					// Only details that found no compatible line reach here. A child detail is
					// held aside instead of appended, so the sort below cannot separate it from
					// its parent.
					if (relatedLinesIds.Contains (detail.OrderDetailId)) {
						relatedLines.Add (item);
					} else {
						lines.Add (item);
					}
				}
			}

			// The result is a new list instance, which is why the adapter's Lines must be
			// reassigned after every rebuild, as RefreshList and OnCreate do.
			lines = SortDetails.SortedDetails (lines).ToList ();

			this.relatedLines.Clear ();
			// Each held child goes in right after the first line whose detail references it. For
			// example, detail 5 with RelatedOrderDetail 7 sorted to index 3 puts detail 7 at index
			// 4. A child whose parent line is not found is not inserted into lines, but its id is
			// still recorded.
			foreach (var relatedItem in relatedLines) {
				this.relatedLines.Add (relatedItem.OrderDetail.OrderDetailId);

				for (int i = 0; i < lines.Count; i++) {
					Line l = lines[i];
					if (l.OrderDetail == null)
						continue;
					if (l.OrderDetail.RelatedOrderDetail == relatedItem.OrderDetail.OrderDetailId) {
						lines.Insert (i + 1, relatedItem);
						break;
					}
				}
			}

			// Refreshes the footer last, so the counts reflect the rebuilt state.
			UpdateUI ();
		}

		/// <summary>
		/// Fills the footer from order.Details. It needs linesNumber, qty and buttons to be set up
		/// first, which is why OnCreate maps them before calling PrepareList.
		/// </summary>
		public void UpdateUI()
		{
			IList<OrderDetail> details = order.Details;
			linesNumber.Text = "Lines :" + (details.Count).ToString (CultureInfo.CurrentCulture);

			// Decides whether the details use more than one unit of measure; summing quantities
			// would then add different units. For example, details [case, no unit] set mainuom to
			// case on the first and mark a mix on the second.
			bool mix = false;
			UnitOfMeasure mainuom = null;
			foreach (OrderDetail d in details) {
				if (d.UnitOfMeasure == null && mainuom != null) {
					mix = true;
					break;
				} else if (d.UnitOfMeasure != null && mainuom == null) {
					mainuom = d.UnitOfMeasure;
				}

				if (d.UnitOfMeasure != null && mainuom != null && d.UnitOfMeasure.Id != mainuom.Id) {
					mix = true;
					break;
				}
			}
				
			if (!mix) {
				// Credit details count as zero, so a 3-unit sale plus a 2-unit credit shows 3. In
				// a mix, the quantity view is hidden.
				qty.Text = "Qty Sold :" + (details.Sum (x => x.IsCredit ? 0 : x.Qty)).ToString (CultureInfo.CurrentCulture);
			} else {
				qty.Visibility = ViewStates.Gone;
			}

			// Discount
			TextView view;
			// Only the views that OnCreate registered are written. Their order on screen depends
			// on AllowDiscount and TaxRate.
			if (buttons.TryGetValue ("Discount", out view)) {
				view.Text = "Discount: " + (order.CalculateDiscount()).ToString("C", CultureInfo.CurrentCulture);
			}

			if (buttons.TryGetValue ("Tax", out view)) {
				view.Text = "Tax: " + (order.CalculateTax()).ToString("C", CultureInfo.CurrentCulture);
			}

			// Total
			if (buttons.TryGetValue ("Total", out view)) {
				view.Text = "Total: " + (order.OrderTotalCost()).ToString("C", CultureInfo.CurrentCulture);
			}
		}

		/// <summary>
		/// Builds a line for a detail that has no template line. NewProduct is true so the
		/// previous-order columns stay blank, and PerWeek is 0. The price shown is the detail's own
		/// price.
		/// </summary>
		Line CreateLineBasedOnOrderDetail(OrderDetail orderDetail)
		{
			Line l = new Line ();
			l.NewProduct = true;
			l.Product = orderDetail.Product;
			l.PreviousOrderedDate = string.Empty;
			l.PreviousOrderedPrice = 0;
			l.PreviousOrderedQty = 0;

			double p;
			if (Offer.ProductHasSpecialPriceForClient (l.Product, order.Client, out p)) {
				l.IsPriceFromSpecial = orderDetail.Price == p;
				p = orderDetail.Price;
			} else {
				p = orderDetail.Price;
				l.IsPriceFromSpecial = false;
			}

			l.CurrentPrice = orderDetail.Price;
			l.OrderDetail = orderDetail;
			l.PerWeek = 0;

			return l;
		}

		#region Activity events
		/// <summary>
		/// The order of steps matters. The footer views and buttons map must exist before
		/// PrepareList, because PrepareList ends in UpdateUI. The adapter is created only after
		/// lines is built.
		/// </summary>
		protected override void OnCreate (Bundle bundle)
		{
			base.OnCreate (bundle);

			SetContentView (Resource.Layout.PreSalesTemplateActivityLayout);

			// Extras are read through Get and ToString, so both int and string extras parse.
			// Callers in this file send orderId as an int or as a string.
			int orderId = 0;
			if (Intent.Extras != null && Intent.Extras.Get (orderIdIntent) != null)
				orderId = Convert.ToInt32 (Intent.Extras.Get (orderIdIntent).ToString ());

			// Accepts "1" or "0" as written by OnStart, or any number, where a value above 0 means
			// presale.
			if (Intent.Extras != null && Intent.Extras.Get (aspreSalesIntent) != null)
				asPresale = Convert.ToInt32 (Intent.Extras.Get (aspreSalesIntent).ToString ()) > 0;
			else
				asPresale = false;

			order = Order.Orders.FirstOrDefault (x => x.OrderId == orderId);

			// Without an order nothing else can run, so the screen logs and leaves before any view
			// is looked up. OnStart and the menu callbacks check for a null order for this case.
			if (order == null) {

				string message = "Not found order in Order Template";
				Logger.CreateLog (message);

				GoBackToMainActivity ();
				return;

			}

			// Vendor or not
			if (order.Client.ExtraProperties != null) {
				Tuple<string, string> vendIsVendor = order.Client.ExtraProperties.FirstOrDefault (x => x.Item1.ToUpperInvariant () == "VENDOR");
				if (vendIsVendor != null && vendIsVendor.Item2.ToUpperInvariant () == "YES") {
					isVendor = true;
				}
			}

			// Load Offers
			offers = Offer.GetOffersVisibleToClient(order.Client, false).ToList();

			listView = FindViewById<ListView>(Resource.Id.previouslyOrderedTemplateActivityLayoutListView);

			// These settings let the buttons inside each row take focus and clicks instead of the
			// list row taking them.
			listView.DescendantFocusability = DescendantFocusability.AfterDescendants;
			listView.ItemsCanFocus = true;

			clientName = this.FindViewById<TextView>(Resource.Id.vendorEditOrderItemClientName);
			linesNumber = this.FindViewById<TextView>(Resource.Id.vendorEditOrderItemLines);
			qty = this.FindViewById<TextView>(Resource.Id.vendorEditOrderItemQtySold);
			textView1 = FindViewById<TextView>(Resource.Id.previouslyOrderedTemplateActivityLayoutTextView1);
			textView2 = FindViewById<TextView>(Resource.Id.previouslyOrderedTemplateActivityLayoutTextView2);
			textView3 = FindViewById<TextView>(Resource.Id.previouslyOrderedTemplateActivityLayoutTextView3);

			clientName.Text = order.Client.ClientName;

			// With discount and tax, the views 1, 2 and 3 show Discount, Tax and Total. With
			// discount only, they show Discount and Total. With tax only, Tax and Total. With
			// neither, Total alone sits in view 1.
			if (Config.AllowDiscount) {
				this.buttons.Add ("Discount", textView1);
				if (order.TaxRate > 0) {
					this.buttons.Add ("Tax", textView2);
					this.buttons.Add ("Total", textView3);
				} else
					this.buttons.Add ("Total", textView2);					
			} else if (order.TaxRate > 0) {
				this.buttons.Add ("Tax", textView1);
				this.buttons.Add ("Total", textView2);
			} else 
				this.buttons.Add ("Total", textView1);

			PrepareList ();

			// Editing. Filter non defined products
			var tempList = lines;
			// When an existing order is reopened, only lines that carry a detail are shown. A new,
			// empty order shows the whole template.
			if (order.Details.Count > 0) {
				tempList = lines.Where(x=>x.OrderDetail != null).ToList();
				whatToViewInList = WhatToViewInList.Selected;
			}

			// The adapter gets the same relatedLines list instance that SyncLinesWithOrder refills
			// in place.
			adapter = new ListAdapter(this, tempList);
			adapter.Order = order;
			adapter.RelatedLines = relatedLines;
			listView.Adapter = adapter;

			// Buttons
			PreviouslyOrderedTemplateActivityLayoutProd = FindViewById<Button>(Resource.Id.previouslyOrderedTemplateActivityLayoutProd);
			PreviouslyOrderedTemplateActivityLayoutViewCats = FindViewById<Button>(Resource.Id.previouslyOrderedTemplateActivityLayoutViewCats);
			PreviouslyOrderedTemplateActivityLayoutSearch = FindViewById<Button>(Resource.Id.previouslyOrderedTemplateActivityLayoutSearch);
			PreviouslyOrderedTemplateActivityLayoutAddCredit = FindViewById<Button>(Resource.Id.previouslyOrderedTemplateActivityLayoutAddCredit);

			PreviouslyOrderedTemplateActivityLayoutDone = FindViewById<Button>(Resource.Id.previouslyOrderedTemplateActivityLayoutDone);
			PreviouslyOrderedTemplateActivityLayoutSendOrder = FindViewById<Button>(Resource.Id.previouslyOrderedTemplateActivityLayoutSendOrder);

			PreviouslyOrderedTemplateActivityLayoutSendOrder.Click += PreviouslyOrderedTemplateActivityLayoutSendOrder_Click;

			PreviouslyOrderedTemplateActivityLayoutProd.Click += PreviouslyOrderedTemplateActivityLayoutProd_Click;
			PreviouslyOrderedTemplateActivityLayoutViewCats.Click += PreviouslyOrderedTemplateActivityLayoutViewCats_Click;
			PreviouslyOrderedTemplateActivityLayoutSearch.Click += PreviouslyOrderedTemplateActivityLayoutSearch_Click;
			PreviouslyOrderedTemplateActivityLayoutAddCredit.Click += PreviouslyOrderedTemplateActivityLayoutAddCredit_Click;
			PreviouslyOrderedTemplateActivityLayoutDone.Click += PreviouslyOrderedTemplateActivityLayoutDone_Click;


			// Add Credit shows only for clients with AllowOneDoc. Presale orders get Send instead
			// of Done, and the other order types get Done instead of Send.
			PreviouslyOrderedTemplateActivityLayoutAddCredit.Visibility = order.Client.AllowOneDoc ? ViewStates.Visible : ViewStates.Gone;
			PreviouslyOrderedTemplateActivityLayoutSendOrder.Visibility = order.AsPresale ? ViewStates.Visible : ViewStates.Gone;
			PreviouslyOrderedTemplateActivityLayoutDone.Visibility = order.AsPresale ? ViewStates.Gone : ViewStates.Visible;

			// A closed order disables all editing buttons. Done is only greyed, not disabled, so
			// the user can still leave through it.
			if (order.Dexed || order.Voided || order.Finished) {
				PreviouslyOrderedTemplateActivityLayoutViewCats.Enabled = false;
				PreviouslyOrderedTemplateActivityLayoutAddCredit.Enabled = false;
				PreviouslyOrderedTemplateActivityLayoutSearch.Enabled = false;
				PreviouslyOrderedTemplateActivityLayoutProd.Enabled = false;
				PreviouslyOrderedTemplateActivityLayoutDone.SetTextColor (Color.Gray);
				PreviouslyOrderedTemplateActivityLayoutAddCredit.SetTextColor (Color.Gray);
				PreviouslyOrderedTemplateActivityLayoutSearch.SetTextColor (Color.Gray);
				PreviouslyOrderedTemplateActivityLayoutViewCats.SetTextColor (Color.Gray);
				PreviouslyOrderedTemplateActivityLayoutProd.SetTextColor (Color.Gray);

			}

			// True when the order belongs to a route. Together with Config.DeliveryScanning, it
			// turns on the per-line delivery check in the scan handler and the adapter.
			isDelivery = RouteEx.ContainsOrder (orderId);

			Intent.Dispose ();
		}

		ListAdapter adapter;

		/// <summary>
		/// Chooses the menu resource from the presale flag. Print labels is always hidden here. The
		/// manual scanner settings item shows only when no scanner is configured.
		/// </summary>
		public override bool OnCreateOptionsMenu (IMenu menu)
		{
			if (order == null)
				return true;

			if (asPresale) {
				MenuInflater.Inflate (Resource.Menu.OrderTemplateActivityMenu, menu);
			} else {
				MenuInflater.Inflate(Resource.Menu.PreviouslyOrderedTemplateActivityMenu, menu);

				IMenuItem takePaymentItem = menu.FindItem (Resource.Id.previouslyOrderedTemplateActivityMenuMenuTakePayment);
				// Take Payment opens the discount flow, so it is offered only when discounts are
				// allowed on an Order-type order.
				takePaymentItem.SetVisible (Config.AllowDiscount && order.OrderType == OrderType.Order);

			}

			// Print Batch
			IMenuItem item = menu.FindItem (Resource.Id.previouslyOrderedTemplateActivityMenuMenuPrintLabels);
			item.SetVisible (false);

			// Scanner
			item = menu.FindItem (Resource.Id.previouslyOrderedTemplateActivityMenuMenuSet);
			if (item != null)
				item.SetVisible (Config.ScannerToUse == ScannerType.None);

			return true;
		}

		/// <summary>
		/// Runs each time the menu is shown and after every InvalidateOptionsMenu, such as after a
		/// scan or a quantity change. The visibility therefore follows the order's current Finished
		/// state.
		/// </summary>
		public override bool OnPrepareOptionsMenu (IMenu menu)
		{
			base.OnPrepareOptionsMenu (menu);

			if (order == null)
				return true;

			bool finished = order.Finished;

			if (asPresale) {
				IMenuItem item = menu.FindItem (Resource.Id.previouslyOrderedTemplateActivityMenuMenuTakePaymentPreSales);
				item.SetVisible (Config.AllowDiscount);

				// Set PO Number
				item = menu.FindItem (Resource.Id.previouslyOrderedTemplateActivityMenuMenuSetPONumberPreSales);
				item.SetVisible (Config.SetPO);

				// Print Batch
				item = menu.FindItem (Resource.Id.previouslyOrderedTemplateActivityMenuMenuPrintLabelsPreSales);
				item.SetVisible (Config.PrinterAvailable);

			} else {
				IMenuItem item = menu.FindItem (Resource.Id.previouslyOrderedTemplateActivityMenuMenuTakePayment);
				item.SetVisible (!finished & Config.AllowDiscount);

				item = menu.FindItem (Resource.Id.previouslyOrderedTemplateActivityMenuMenuItem3);
				item.SetVisible (!finished);

				item = menu.FindItem (Resource.Id.previouslyOrderedTemplateActivityMenuMenuSetPONumber);
				item.SetVisible (Config.SetPO & !finished);

				item = menu.FindItem (Resource.Id.previouslyOrderedTemplateActivityMenuMenuMakePayment);

				// Matches by substring: any payment whose OrderId text contains this order's
				// UniqueId counts as existing. Make Payment is then offered only for finished
				// orders with no such payment.
				var exists = InvoicePayment.List.FirstOrDefault (x => x.OrderId != null && x.OrderId.IndexOf (order.UniqueId) >=0) != null;

				item.SetVisible (finished && !exists);

				item = menu.FindItem (Resource.Id.previouslyOrderedTemplateActivityMenuMenuComments);
				item.SetVisible (!finished);
			}

			return true;
		}

		/// <summary>
		/// Uses two dialogs: first the value, then a comment. The order is saved only from the
		/// comment dialog's OK. Percent values are stored as fractions, so typing 10 stores 0.10
		/// and an existing 0.10 is shown back as 10.
		/// </summary>
		void AskForOrderDiscount (DiscountType e)
		{
			AlertDialog.Builder builder = new AlertDialog.Builder (this);
			builder.SetMessage (string.Format(GetString (Resource.String.enter_percent_amount), e.ToString(this)));
			builder.SetTitle (GetString (Resource.String.discount_value));
			EditText edit = new EditText (this);

			if (order.DiscountAmount > 0) {
				edit.Text = (e == DiscountType.Percent ? order.DiscountAmount * 100 : order.DiscountAmount).ToString (CultureInfo.CurrentCulture);
				edit.SetSelectAllOnFocus (true);
				edit.SelectAll ();
			}

			edit.InputType = InputTypes.ClassNumber | InputTypes.NumberFlagDecimal;
			builder.SetView (edit);

			builder.SetPositiveButton (GetString (Resource.String.ok), (sender1, e1) => {
				string value = edit.Text;

				try {

					// Text that cannot be parsed throws here and is swallowed by the empty catch,
					// so the dialog just closes with nothing changed.
					var percent = Convert.ToSingle(value);

					if (e == DiscountType.Percent) {
						order.DiscountAmount = percent / 100;
						order.DiscountType = DiscountType.Percent;
					}
					else {

						// An amount discount may not exceed the order total. With a total of 50,
						// entering 60 shows an error and leaves the previous discount in place.
						if (percent > order.OrderTotalCost())
						{
							this.DisplayDialog(this.GetString(Resource.String.error), this.GetString(Resource.String.discountLessOrderTotal));
							return;
						}

						// The discount is already changed on the order object at this point.
						// Cancelling the comment dialog does not undo it; it only skips the Save
						// here.
						order.DiscountAmount = percent;
						order.DiscountType = DiscountType.Amount;
					}

					AlertDialog.Builder builder1 = new AlertDialog.Builder (this);
					builder1.SetMessage (this.GetString(Resource.String.enter_discount_comment));
					builder1.SetTitle (this.GetString(Resource.String.enter_discount_comment));
					EditText edit12 = new EditText (this);
					edit12.Text = order.DiscountComment ?? string.Empty;
					builder1.SetView (edit12);
					builder1.SetPositiveButton (this.GetString(Resource.String.ok), (sender2221, e1222) => {
						string value1 = edit12.Text;
						order.DiscountComment = value1;
						order.Save ();
						this.UpdateUI ();
					});
					builder1.SetNegativeButton (this.GetString(Resource.String.cancel), (sender122, e122) => {
						// Restore values
					});
					builder1.SetCancelable (false);
					AlertDialog alertDialog1 = builder1.Create ();
					alertDialog1.Show ();
					alertDialog1.Window.SetSoftInputMode (SoftInput.StateAlwaysVisible);
				}  catch {}
			});
			builder.SetNegativeButton (GetString (Resource.String.cancel), (sender1, e1) => {
				// Restore values
			});
			builder.SetCancelable (false);
			AlertDialog alertDialog = builder.Create ();
			alertDialog.Show ();
			alertDialog.Window.SetSoftInputMode (SoftInput.StateAlwaysVisible);
		
		}

		/// <summary>
		/// Serves as the print callback for PrinterProvider.PrintDocument and prints the order
		/// number times. Consignment orders use the consignment layout. The local flag stays true
		/// while every print succeeds. Any single failure returns the message, and full success
		/// returns an empty string.
		/// </summary>
		private string PrintBatch(int number)
		{
			IPrinter printer = PrinterProvider.CurrentPrinter ();

			bool error = true;
			for (int i = 0; i < number; i++) {
			
				if (order.OrderType == OrderType.Consignment) {
					if (!printer.PrintConsignment (order, !order.Finished, true, true, false))
						error = false;
				} else {
					if (!printer.PrintOrder (order, !order.Finished))
						error = false;
				}
			}

			if (!error)
				return "Problem printing order.";

			return string.Empty;
		}

		public override bool OnOptionsItemSelected (IMenuItem item)
		{
			if (item.ItemId == Resource.Id.previouslyOrderedTemplateActivityMenuMenuGoogleAnalytics)
				return true;

			// The Up button goes through the Back handling in OnKeyDown, so it gets the same
			// empty-order cleanup.
			if (item.ItemId == Android.Resource.Id.Home) {
				return OnKeyDown (Keycode.Back, null);
			}

			if (item.ItemId == Resource.Id.previouslyOrderedTemplateActivityMenuMenuPrintLabelsPreSales) {
				PrinterProvider.PrintDocument (this, PrintBatch, 1);
				return true;
			}


			// After confirmation, removes the batch whose id equals the order's BatchId, then the
			// order itself. It also drops the saved state so the screen is not restored for a
			// deleted order.
			if (item.ItemId == Resource.Id.previouslyOrderedTemplateActivityMenuMenuDelete) {
				RecordGAEvent("menu option delete");
				this.DisplayDialog (this.GetString(Resource.String.error), this.GetString(Resource.String.deleteorderquestion), false, this.GetString(Resource.String.yes), this.GetString(Resource.String.no), (b, c) => {
					Batch batch = Batch.List.FirstOrDefault(x=>x.Id == order.BatchId);

					if (batch != null)
						batch.Delete();

					order.Delete ();

					ActivityState state = ActivityState.GetState (this.GetType ().FullName);
					if (state != null)
						ActivityState.RemoveState (state);

					Finish();
				});
				return true;
			}

			if (item.ItemId == Resource.Id.previouslyOrderedTemplateActivityMenuMenuCustomerSignaturePreSales) {
				RecordGAEvent("menu option signature");
				Intent intent = new Intent (this, typeof(OrderSignatureActivity));
				intent.PutExtra ("ordersId", order.OrderId.ToString ());
				StartActivity (intent);

				return true;
			}

			if (item.ItemId == Resource.Id.previouslyOrderedTemplateActivityMenuMenuSetPONumberPreSales || item.ItemId == Resource.Id.previouslyOrderedTemplateActivityMenuMenuSetPONumber) {
				RecordGAEvent("menu option PO number");
				GetPONumber ();
				return true;
			}

			if (item.ItemId == Resource.Id.previouslyOrderedTemplateActivityMenuMenuItem3 || item.ItemId == Resource.Id.previouslyOrderedTemplateActivityMenuViewOffers) {
				RecordGAEvent("offers menu");
				Intent secondIntent = new Intent(this, typeof(OffersActivity));
				secondIntent.PutExtra(orderIdIntent, order.OrderId);
				this.StartActivity(secondIntent);
				return true;
			}

			// An order that already has a discount reopens the value dialog with its existing
			// type. Otherwise the user picks a type, where index 0 is amount and index 1 is
			// percent, matching the item array.
			if (item.ItemId == Resource.Id.previouslyOrderedTemplateActivityMenuMenuTakePaymentPreSales || item.ItemId == Resource.Id.previouslyOrderedTemplateActivityMenuMenuTakePayment) {

				if (order.DiscountAmount > 0) {
					AskForOrderDiscount (order.DiscountType);
				} else {
					RecordGAEvent("menu option Discount");

					AlertDialog.Builder builder = new AlertDialog.Builder (this);
					builder.SetTitle (this.GetString(Resource.String.discount_type));
					builder.SetItems(new string[] {this.GetString(Resource.String.amount), this.GetString(Resource.String.percent)}, (sender, e) => {

						AskForOrderDiscount(e.Which == 1 ? DiscountType.Percent : DiscountType.Amount);

					});
					builder.SetNegativeButton(this.GetString(Resource.String.cancel), (b, c) => {
						// Restore values
					});
					builder.SetCancelable (false);

					AlertDialog alert = builder.Create ();
					alert.Show ();
				}
				return true;
			}

			if (item.ItemId == Resource.Id.previouslyOrderedTemplateActivityMenuMenuAddCommentsPreSales || item.ItemId == Resource.Id.previouslyOrderedTemplateActivityMenuMenuComments) {
				RecordGAEvent("menu option Add Comment");
				ShowCommentsDialog ();
				return true;
			}

			if (item.ItemId == Resource.Id.previouslyOrderedTemplateActivityMenuMenuViewSelected || item.ItemId == Resource.Id.previouslyOrderedTemplateActivityMenuMenuViewAll) {

				// Toggles between the full template and only the lines that hold a detail. Only
				// the adapter's list changes; lines itself is untouched.
				whatToViewInList = whatToViewInList == WhatToViewInList.All ? WhatToViewInList.Selected : WhatToViewInList.All;

				var tempList = whatToViewInList == WhatToViewInList.All ? lines : lines.Where(x=>x.OrderDetail != null).ToList();

				adapter.Lines = tempList;
				adapter.NotifyDataSetChanged ();

				return true;
			}


			if (item.ItemId == Resource.Id.previouslyOrderedTemplateActivityMenuMenuSendMail || item.ItemId == Resource.Id.previouslyOrderedTemplateActivityMenuMenuSendMailPreSales) {
				RecordGAEvent("menu option Send by email");
				PdfHelper.SendOrderByEmail(order, this);
				return true;
			}

			if (item.ItemId == Resource.Id.previouslyOrderedTemplateActivityMenuSetMenuSendOrder) {
				RecordGAEvent("menu option send order");

				// An empty order is refused before the send chain starts.
				if (order.Details.Count == 0) {
					this.DisplayDialog(this.GetString(Resource.String.error), this.GetString(Resource.String.orderempty));
					return true;
				}

				SendOrders();
				return true;
			}

			if (item.ItemId == Resource.Id.previouslyOrderedTemplateActivityMenuMenuMakePayment) {
				RecordGAEvent("menu option payment");
				GetPayment();
				return true;
			}

			return base.OnOptionsItemSelected (item);
		}

		/// <summary>
		/// First step of a chain: confirm, then SelectShipDate, then SelectSalesman, then SendIt.
		/// The salesman list is fetched only if empty, and a failed fetch aborts with a message,
		/// since the driver choice needs it.
		/// </summary>
		void SendOrders()
		{
			if (Salesman.List == null || Salesman.List.Count == 0) {
				try {
					DataAccess.GetSalesmanList ();
				}
				catch {
					this.DisplayDialog(this.GetString(Resource.String.sendfailed), this.GetString(Resource.String.nosalesmanloaded));
					return;
				}
			}

			AlertDialog.Builder builder = new AlertDialog.Builder (this);
			builder.SetMessage (this.GetString(Resource.String.sendorderquestion));
			builder.SetTitle (this.GetString(Resource.String.warning));
			builder.SetPositiveButton (this.GetString(Resource.String.yes), (sender1, e1) => {
				SelectShipDate();
			});
			builder.SetNegativeButton (this.GetString(Resource.String.no), (sender1, e1) => {
				// Restore values
			});
			builder.SetCancelable (true);
			AlertDialog alertDialog = builder.Create ();
			alertDialog.Show ();
		}

		void SelectShipDate()
		{
			// An unset ship date shows as MinValue, so the picker opens on today instead.
			var theDate = order.ShipDate;
			if (theDate == DateTime.MinValue)
				theDate = DateTime.Now;

			var dialog = new DatePickerDialogFragment(this, theDate);
			dialog.DateSet += (sender, e) =>
			{
				// The picker reports the chosen date as the event sender, so it is unboxed here
				// and passed on.
				var c = (DateTime)sender;

				SelectSalesman(c);
			};
			dialog.Show(FragmentManager, null);
		}

		/// <summary>
		/// Nothing is preselected (-1). Pressing OK without a choice closes the dialog and sends
		/// nothing. The chosen id is appended to ExtraFields with a '|' separator, so "A=1" becomes
		/// "A=1|Salesman=12".
		/// </summary>
		void SelectSalesman(DateTime date)
		{
			AlertDialog.Builder builder = new AlertDialog.Builder (this);
			builder.SetTitle ("Select Driver");

			int which = -1;

			var ordered = Salesman.List.OrderBy (x => x.Name).ToList ();

			builder.SetSingleChoiceItems (ordered.Select(x=>x.Name).ToArray(), -1, (object sender, DialogClickEventArgs e) =>
				{
					which = e.Which;
				});

			builder.SetCancelable (false);
			builder.SetPositiveButton (this.GetString(Resource.String.ok), (sender1, e1) => {
				if (which > -1) {
					order.ShipDate = date;

					if (!string.IsNullOrEmpty (order.ExtraFields))
						order.ExtraFields += "|Salesman=" + ordered [which].Id.ToString ();
					else
						order.ExtraFields = "Salesman=" + ordered [which].Id.ToString ();

					order.Save ();

					SendIt();
				}
			});
			builder.SetNegativeButton (this.GetString(Resource.String.cancel), (sender1, e1) => {
				// Restore values
			});
			AlertDialog alertDialog = builder.Create();
			alertDialog.Show();
		}

		/// <summary>
		/// Together with the lock on o, this stops SendIt from sending twice once a send has
		/// succeeded. A failed send leaves it false, so the user can retry.
		/// </summary>
		bool sent = false;

		void SendIt()
		{
			lock (o) {
				if (sent) {
					Logger.CreateLog ("Order already sent");
					return;
				}

				string title = GetString (Resource.String.sendsucceed);
				string msg = "Order sent";

				bool error = false;

				try {
					// EndDate is stamped only once, and saved before the send so the sent data
					// includes it.
					if (order.EndDate == DateTime.MinValue) {
						order.EndDate = DateTime.Now;
						order.Save();
					}

					// Sends only the batch holding this order. If no batch has that id, First
					// throws and the failure dialog appears.
					DataAccess.SendTheOrders (new Batch[] {Batch.List.First(x => x.Id == order.BatchId) }, null, true);
					sent = true;
				} catch (Exception ex) {

					Logger.CreateLog (ex);

					title = GetString (Resource.String.sendfailed);
					msg = "Error sending order";
					error = true;
				}

				AlertDialog.Builder builder = new AlertDialog.Builder (this);
				builder.SetMessage (msg);
				builder.SetTitle (title);
				builder.SetPositiveButton (this.GetString(Resource.String.ok), (sender1, e1) => {
				});

				builder.SetCancelable (true);
				AlertDialog alertDialog = builder.Create ();
				alertDialog.Show ();
				// Only a successful send leaves the screen, after the dialog closes. On failure
				// the user stays on the order.
				alertDialog.DismissEvent += (b, c) => {

					if (!error) {
						ActivityState state = ActivityState.GetState (this.GetType ().FullName);
						if (state != null)
							ActivityState.RemoveState (state);

						GoBackToMainActivity ();
					}
				};
			}
		}

		void GetPayment() 
		{
			RecordGAEvent("add credit button");
			using (Intent secondIntent = new Intent(this, typeof(PaymentSetValuesActivity))) {
				secondIntent.PutExtra("ordersId", order.OrderId.ToString());
				secondIntent.PutExtra("commingFromFinalize", 1);
				this.StartActivity(secondIntent);
			}
		}

		#region Get PO number alert on done
		/// <summary>
		/// Prefills the current PO number. When PONumberMaxLength is above 0, a longer entry shows
		/// an error and is not saved; with a limit of 10, 12 characters are rejected.
		/// </summary>
		public void GetPONumber() 
		{
			AlertDialog.Builder builder = new AlertDialog.Builder (this);
			builder.SetMessage (this.GetString(Resource.String.enter_po_number));
			builder.SetTitle (this.GetString(Resource.String.enter_po_title));
			EditText edit = new EditText (this);
			edit.Text = order.PONumber ?? string.Empty;
			builder.SetView (edit);
			builder.SetPositiveButton (this.GetString(Resource.String.ok), (sender1, e1) => {
				string value = edit.Text;

				if (Config.PONumberMaxLength > 0 && value.Length > Config.PONumberMaxLength) {
					this.DisplayDialog(this.GetString(Resource.String.error), "The PO Number allows only " + Config.PONumberMaxLength.ToString() + " characters.");
					return;
				}

				order.PONumber = value;
				order.Save ();
				this.UpdateUI ();
			});
			builder.SetNegativeButton (this.GetString(Resource.String.cancel), (sender122, e122) => {

			});
			builder.SetCancelable (false);
			AlertDialog alertDialog = builder.Create ();
			alertDialog.Show ();
			alertDialog.Window.SetSoftInputMode (SoftInput.StateAlwaysVisible);

		}
		#endregion

		/// <summary>
		/// Saves the comments on OK. alertDialog is assigned after the cancel handler is built, but
		/// the handler captures the variable, so it is set by the time Cancel is pressed.
		/// </summary>
		private void ShowCommentsDialog() 
		{
			LayoutInflater li = LayoutInflater.From(this);
			View promptsView = li.Inflate(Resource.Layout.dialog_prompt, null);

			AlertDialog.Builder alertDialogBuilder = new AlertDialog.Builder(this);

			alertDialogBuilder.SetView(promptsView);

			EditText userInput = promptsView.FindViewById<EditText>(Resource.Id.editTextDialogUserInput);
			userInput.Text = order.Comments;
			alertDialogBuilder.SetCancelable (false);
			alertDialogBuilder.SetPositiveButton (this.GetString(Resource.String.ok), (sender, e) => {

				order.Comments = userInput.Text;
				order.Save();
			});

			AlertDialog alertDialog = null;

			alertDialogBuilder.SetNegativeButton (this.GetString(Resource.String.cancel), (sender, e) => {
				alertDialog.Cancel();
			});
			alertDialog = alertDialogBuilder.Create ();

			alertDialog.Show ();
			alertDialog.Window.SetSoftInputMode (SoftInput.StateAlwaysVisible);
		
		
		}

		/// <summary>
		/// Done has four outcomes. A voided order is left as is. An empty order is deleted or
		/// offered for voiding. An order with a sold-by-weight line without weight blocks leaving.
		/// Otherwise the order gets an invoice number if needed, and the screen closes.
		/// </summary>
		void PreviouslyOrderedTemplateActivityLayoutDone_Click (object sender, EventArgs e)
		{
			RecordGAEvent("finish button");

			ActivityState state = ActivityState.GetState (this.GetType ().FullName);

			// In case it was voided only get back
			if (order.Voided) {
				if (state != null) {
					ActivityState.RemoveState (state);
				}

				Finish ();
				return;
			}

			// If nothing was selected ask if that's what they want to do
			if (order.Details.Count == 0) {

				// Delete the batch and the source ot that order is presale get back to the home
				// When someone deletes a prints and delete the order get back to the main

				if (order.AsPresale && order.Details.Count == 0 && Order.Orders.Count(x=> x.BatchId == order.BatchId) == 1) {
					// Delete the batch
					Batch orderBatch = Batch.List.FirstOrDefault (x => x.Id == order.BatchId);
					if (orderBatch != null)
						orderBatch.Delete ();
				}


				// Search if this order is a routeexpense acquired order -> the order wasn't complited
				RouteEx expense = RouteEx.Routes.FirstOrDefault (x => x.Order != null && x.Order.OrderId == order.OrderId);

				// An empty order with no printed number and no route link is simply deleted. One
				// that was printed or belongs to a route is kept, and the user is asked to void it
				// instead.
				if (string.IsNullOrEmpty (order.PrintedOrderId) && expense == null)
				{
					order.Delete();

					if (state != null) {
						ActivityState.RemoveState (state);
					}

					Finish ();

				} else {

					// Voiding marks the order finished, voids it and saves. Answering no keeps the
					// user on the screen with the order untouched.
					this.DisplayDialog (this.GetString(Resource.String.error), this.GetString(Resource.String.questionvoidiporder), false, this.GetString(Resource.String.yes), this.GetString(Resource.String.no), (sender1, e1) => {
						order.Finished = true;
						order.Void ();
						order.Save ();

						if (state != null) {
							ActivityState.RemoveState (state);
						}

						Finish ();
					});
				}

				return;
			}

			// verify the weight
			foreach (var v in order.Details) {
				if (v.Product.SoldByWeight && v.Weight == 0) {
					this.DisplayDialog (GetString(Resource.String.warning), GetString(Resource.String.soldByWeightQtyIsZero));
					return;
				}
			}

			// computes de invoice number if required
			if (string.IsNullOrEmpty (order.PrintedOrderId) && Config.TrackInventory) {
				order.PrintedOrderId = InvoiceIdProvider.CurrentProvider().GetId(order);
				order.Save ();
			}

			if (state != null) {
				ActivityState.RemoveState (state);
			}

			Finish ();
		}

		void PreviouslyOrderedTemplateActivityLayoutSendOrder_Click(object sender, EventArgs e)
		{
			RecordGAEvent("send order button");
			SendOrders();
		}

		void PreviouslyOrderedTemplateActivityLayoutAddCredit_Click(object sender, EventArgs e)
		{
			RecordGAEvent("add credit button");
			// The target activity type is resolved by name through ActivityProvider, and the order
			// id is passed as an int extra.
			Intent nextIntent = new Intent (this, DataAccess.ActivityProvider.CreateActivity ("OrderCreditActivity").GetType ());
			// Pass on the order name through the next activity
			nextIntent.PutExtra(orderIdIntent, order.OrderId);
			this.StartActivity(nextIntent);
		}

		/// <summary>
		/// Searches the client category's products, or all products when the category is 0. A
		/// product matches on a name substring or on a UPC equal to the term, and products with
		/// category 0 are excluded. An empty term matches every product, because IndexOf of an
		/// empty string returns 0. Zero matches warn, one match opens AddItemActivity for that
		/// product, and more open the product list with the term.
		/// </summary>
		void DoSearchResult(string searchedTerm, Action doIt)
		{
			IEnumerable<Product> methodResult = Product.Products;
			if (order.Client.CategoryId != 0) {
				methodResult = ClientCategoryProducts.Find (order.Client.CategoryId).Products;
			}
			// results is lazy, so each Count and ElementAt below runs the filter again over the
			// product list.
			IEnumerable<Product> results = methodResult.Where (x => (x.Name.ToLowerInvariant().IndexOf (searchedTerm) != -1 || x.Upc == searchedTerm) && x.CategoryId != 0);

			if (doIt != null)
				doIt ();

			if (results.Count () == 0) {
				this.DisplayDialog (this.GetString(Resource.String.warning), this.GetString(Resource.String.noresults));
				return;
			}

			if (results.Count() == 1) {
				Type type = DataAccess.ActivityProvider.CreateActivity ("AddItemActivity").GetType();
				using (Intent productIntent = new Intent (this, type)) {
					productIntent.PutExtra ("productId", results.ElementAt(0).ProductId);
					productIntent.PutExtra (MineRenTemplateActivity.orderIdIntent, order.OrderId);
					this.StartActivity (productIntent);
				}
			} else {
				Intent productIntent = new Intent (this, DataAccess.ActivityProvider.CreateActivity ("ProductListActivity").GetType ());
				productIntent.PutExtra (MineRenTemplateActivity.orderIdIntent, order.OrderId);
				productIntent.PutExtra ("productSearch", searchedTerm);
				productIntent.PutExtra ("comingFromSearch", "yes");
				this.StartActivity (productIntent);
			}

		}

		bool changed = false;
		bool isDelivery;
		/// <summary>
		/// Opens the same prompt layout as the comments dialog, restricted to one line. The search
		/// runs on OK or when a newline is typed. The T123 in the input's Tag lets the newline path
		/// close this dialog.
		/// </summary>
		void PreviouslyOrderedTemplateActivityLayoutSearch_Click(object sender1, EventArgs e1)
		{
			RecordGAEvent("search button");

			LayoutInflater li = LayoutInflater.From(this);
			View promptsView = li.Inflate(Resource.Layout.dialog_prompt, null);

			AlertDialog.Builder alertDialogBuilder = new AlertDialog.Builder(this);

			alertDialogBuilder.SetView(promptsView);

			TextView messageView = promptsView.FindViewById<TextView>(Resource.Id.dialogTitle);
			// set dialog title
			messageView.Text = this.GetString(Resource.String.searchforproduct);

			EditText userInput = promptsView.FindViewById<EditText>(Resource.Id.editTextDialogUserInput);
			userInput.Text = "";					
			userInput.SetLines (1);
			userInput.SetMinLines (1);
			userInput.SetMaxLines (1);

			alertDialogBuilder.SetCancelable (false);
			alertDialogBuilder.SetPositiveButton (this.GetString(Resource.String.ok), (sender, e) => {
				var searchedTerm = userInput.Text.ToLowerInvariant().Trim();

				DoSearchResult(searchedTerm, null);
			});

			AlertDialog alertDialog = null;



			alertDialogBuilder.SetNegativeButton (this.GetString(Resource.String.cancel), (sender, e) => {
				alertDialog.Cancel();
			});
			alertDialog = alertDialogBuilder.Create ();

			userInput.AfterTextChanged += UserInput_AfterTextChanged;

			T123 t = new T123 { Dialog = alertDialog, EditText = userInput };
			userInput.Tag = t;

			alertDialog.Show ();
			alertDialog.Window.SetSoftInputMode (SoftInput.StateAlwaysVisible);
		}

		void PreviouslyOrderedTemplateActivityLayoutViewCats_Click(object sender, EventArgs e)
		{
			RecordGAEvent("cats button");
			ShowCategoryActivity();
		}

		void PreviouslyOrderedTemplateActivityLayoutProd_Click(object sender, EventArgs e)
		{
			RecordGAEvent("View Products button");

			// A locked order cannot be edited from the product lists.
			if (order.Locked ()) {
				this.DisplayDialog (this.GetString(Resource.String.error), this.GetString(Resource.String.nochange_finalvoided));
				return;
			}

			// After a quantity change or scan, lastDetail is set. This opens the product list in
			// that product's category with the product id, instead of starting from the category
			// screen.
			if (lastDetail != null) {
				using (var productListIntent = new Intent (this, DataAccess.ActivityProvider.CreateActivity ("ProductListActivity").GetType ())) {
					productListIntent.PutExtra ("CategoryId", lastDetail.Product.CategoryId);
					productListIntent.PutExtra ("orderId", order.OrderId);
					productListIntent.PutExtra ("productId", lastDetail.Product.ProductId);
					this.StartActivity (productListIntent);
				}
			} else {
				ShowCategoryActivity();
			}
		}

		void ShowCategoryActivity()
		{
			using (var categoriesListIntent = new Intent (this, DataAccess.ActivityProvider.CreateActivity("CategoriesActivity").GetType())) {
				categoriesListIntent.PutExtra ("orderId", order.OrderId);
				this.StartActivity (categoriesListIntent);
			}
		}

		/// <summary>
		/// Stamps the order with the latest known position on every start. An ActivityState holding
		/// the order id, the presale flag and the lastDetail id (0 when none) is created only when
		/// none exists; an existing state is left as is.
		/// </summary>
		protected override void OnStart ()
		{
			base.OnStart ();

			if (order == null)
				return;

			if (order != null) {
				order.Latitude = DataAccess.LastLatitude;
				order.Longitude = DataAccess.LastLongitude;
			}
				
			ActivityState state = ActivityState.GetState (GetType ().FullName);
			if (state == null) {
				state = new ActivityState ();
				state.ActivityType = GetType ().FullName;
				state.State [orderIdIntent] = order.OrderId.ToString ();
				state.State [aspreSalesIntent] = asPresale ? "1" : "0";

				if (lastDetail != null) {
					state.State [lastDetailIdIntent] = lastDetail.OrderDetailId.ToString ();
				}
				else
					state.State [lastDetailIdIntent] = "0";

				ActivityState.AddState (state);
			}
		}

		/// <summary>
		/// The list is rebuilt on every resume, so changes made on other screens such as
		/// AddItemActivity show up. A finished order also has Done disabled here, unlike the
		/// greying in OnCreate.
		/// </summary>
		protected override void OnResume ()
		{
			base.OnResume ();

			if (order.Finished) {
				PreviouslyOrderedTemplateActivityLayoutViewCats.Enabled = PreviouslyOrderedTemplateActivityLayoutAddCredit.Enabled = PreviouslyOrderedTemplateActivityLayoutDone.Enabled = PreviouslyOrderedTemplateActivityLayoutSearch.Enabled =  PreviouslyOrderedTemplateActivityLayoutProd.Enabled = false;
			}

			RefreshList ();

			if (!offerToastShowed && offers.Count > 0)
				Toast.MakeText (this, "There are offers for this customer", ToastLength.Long).Show ();

			offerToastShowed = true;

			LoadNextActivity ();
		}

		/// <summary>
		/// Back cleans up before the base handling closes the screen. It removes the batch when an
		/// empty presale order is the batch's only order, and deletes an order that is empty and
		/// unused. An order that is kept gets its EndDate stamped once, and the saved state is
		/// dropped either way.
		/// </summary>
		public override bool OnKeyDown (Android.Views.Keycode keyCode, Android.Views.KeyEvent e)
		{
			if (keyCode == Keycode.Back) {

				// delete the empty order with the next conditions verification:
				// it's preSales
				// hasn't any detail
				// is unique on batch

				if (order.AsPresale && order.Details.Count == 0 && Order.Orders.Count(x=> x.BatchId == order.BatchId) == 1) {
					// Delete the batch
					Batch orderBatch = Batch.List.FirstOrDefault (x => x.Id == order.BatchId);
					if (orderBatch != null)
						orderBatch.Delete ();
				}

				// a printed, voided or route's order is kept, as the done button keeps it
				if (order.Details.Count == 0 && !order.Voided && string.IsNullOrEmpty (order.PrintedOrderId) && !RouteEx.Routes.Any (x => x.Order != null && x.Order.OrderId == order.OrderId))
					order.Delete ();
				else if (order.EndDate == DateTime.MinValue) {
					order.EndDate = DateTime.Now;
					order.Save ();
				}

				ActivityState state = ActivityState.GetState (this.GetType ().FullName);
				if (state != null) {
					ActivityState.RemoveState (state);
				}
			}

			return base.OnKeyDown (keyCode, e);
		}

		/// <summary>
		/// A positive lastDetail extra means a detail was just edited elsewhere: the list is
		/// rebuilt and scrolled to that detail. Any other new intent is treated as scanner data.
		/// </summary>
		protected override void OnNewIntent (Intent intent)
		{
			base.OnNewIntent (intent);

			int lastOrderDetailId = 0;

			if (intent.Extras != null && intent.Extras.Get (lastDetailIdIntent) != null) {
				lastOrderDetailId = Convert.ToInt32 (intent.Extras.Get (lastDetailIdIntent).ToString ());
			}

			if (lastOrderDetailId > 0) {
				RefreshList ();
				lastDetail = order.Details.FirstOrDefault (x => x.OrderDetailId == lastOrderDetailId);

				if (lastDetail != null) {
					SetViewToCurrentDetail (adapter.Lines, lastDetail);
				}
			} else {
				handleDecodeData (intent);
			}
				
		}

		/// <summary>
		/// Rebuilds lines and applies the current filter. The adapter's Lines must be reassigned
		/// because SyncLinesWithOrder replaces lines with a new sorted list.
		/// </summary>
		public void RefreshList ()
		{
			PrepareList ();

			var tempLines = whatToViewInList == WhatToViewInList.All ? lines : lines.Where(x=>x.OrderDetail != null).ToList();

			adapter.Lines = tempLines;
			adapter.RelatedLines = relatedLines;

			adapter.NotifyDataSetChanged ();
		}

		/// <summary>
		/// Index of the highlighted row in the adapter's current list, or -1 for none. It is set by
		/// the quantity dialog and the scroll helpers, and painted only when delivery scanning is
		/// off.
		/// </summary>
		int currentPosition = -1;

		/// <summary>
		/// Unhooks the button handlers and disposes the view wrappers. The view and adapter
		/// disposals are guarded by the Prod button check, which is non-null only when OnCreate got
		/// past finding the order.
		/// </summary>
		protected override void OnDestroy ()
		{
			base.OnDestroy ();

			// clear objects
			if (PreviouslyOrderedTemplateActivityLayoutProd != null) {
				PreviouslyOrderedTemplateActivityLayoutProd.Click -= PreviouslyOrderedTemplateActivityLayoutProd_Click;
			}

			if (PreviouslyOrderedTemplateActivityLayoutViewCats != null) {
				PreviouslyOrderedTemplateActivityLayoutViewCats.Click -= PreviouslyOrderedTemplateActivityLayoutViewCats_Click;
			}

			if (PreviouslyOrderedTemplateActivityLayoutSearch != null) {
				PreviouslyOrderedTemplateActivityLayoutSearch.Click -= PreviouslyOrderedTemplateActivityLayoutSearch_Click;
			}

			if (PreviouslyOrderedTemplateActivityLayoutAddCredit != null) {
				PreviouslyOrderedTemplateActivityLayoutAddCredit.Click -= PreviouslyOrderedTemplateActivityLayoutAddCredit_Click;
			}

			if (PreviouslyOrderedTemplateActivityLayoutDone != null) {
				PreviouslyOrderedTemplateActivityLayoutDone.Click -= PreviouslyOrderedTemplateActivityLayoutDone_Click;
			}

			if (PreviouslyOrderedTemplateActivityLayoutSendOrder != null) {
				PreviouslyOrderedTemplateActivityLayoutSendOrder.Click -= PreviouslyOrderedTemplateActivityLayoutSendOrder_Click;
			}


			if (PreviouslyOrderedTemplateActivityLayoutProd != null) {
				listView.Dispose ();
			}
			if (PreviouslyOrderedTemplateActivityLayoutProd != null) {
				clientName.Dispose ();
			}
			if (PreviouslyOrderedTemplateActivityLayoutProd != null) {
				linesNumber.Dispose ();
			}
			if (PreviouslyOrderedTemplateActivityLayoutProd != null) {
				qty.Dispose ();
			}
			if (PreviouslyOrderedTemplateActivityLayoutProd != null) {
				textView1.Dispose ();
			}
			if (PreviouslyOrderedTemplateActivityLayoutProd != null) {
				textView2.Dispose ();
			}
			if (PreviouslyOrderedTemplateActivityLayoutProd != null) {
				textView3.Dispose ();
			}

			if (PreviouslyOrderedTemplateActivityLayoutProd != null) {
				adapter.Dispose ();
			}

			if (PreviouslyOrderedTemplateActivityLayoutProd != null) {
				PreviouslyOrderedTemplateActivityLayoutProd.Dispose ();
			}
			if (PreviouslyOrderedTemplateActivityLayoutViewCats != null) {
				PreviouslyOrderedTemplateActivityLayoutViewCats.Dispose ();
			}
			if (PreviouslyOrderedTemplateActivityLayoutSearch != null) {
				PreviouslyOrderedTemplateActivityLayoutSearch.Dispose ();
			}
			if (PreviouslyOrderedTemplateActivityLayoutAddCredit != null) {
				PreviouslyOrderedTemplateActivityLayoutAddCredit.Dispose ();
			}
			if (PreviouslyOrderedTemplateActivityLayoutDone != null) {
				PreviouslyOrderedTemplateActivityLayoutDone.Dispose ();
			}
			if (PreviouslyOrderedTemplateActivityLayoutSendOrder != null) {
				PreviouslyOrderedTemplateActivityLayoutSendOrder.Dispose ();
			}

			if (offers != null)
				offers.Clear ();

			if (lines != null)
				lines.Clear ();

			if (dialog != null)
				dialog.Dispose ();

			// An empty presale order that already has a printed number is deleted when the screen
			// is destroyed. Its batch is deleted too when no other order shares the BatchId.
			if (order != null && Config.PreSale && order.AsPresale && order.OrderType != OrderType.NoService && order.Details.Count == 0 && !string.IsNullOrEmpty (order.PrintedOrderId)) {
				var sameBatchOrderList = Order.Orders.FirstOrDefault (x => x.BatchId == order.BatchId && x.OrderId != order.OrderId);
				if (sameBatchOrderList == null) {
					var batch = Batch.List.FirstOrDefault (x => x.Id == order.BatchId);
					if (batch != null)
						batch.Delete ();
				}

				order.Delete ();

			}
		}
		#endregion

		#region Scanner events

		/// <summary>
		/// Lock object for SendIt.
		/// </summary>
		private object o = new object ();

		void handleDecodeData (Intent i)
		{
			Product p = ActivityExtensionMethods.FindScannedProduct (this, ourIntentAction, i, order);
			HandleScannedProduct (p);
		}

		/// <summary>
		/// The scanned text arrives as the event sender. Handling is posted to the UI thread
		/// because it updates views and shows dialogs.
		/// </summary>
		public override void OnDecodeData (object sender, EventArgs e)
		{
			RunOnUiThread (() => {
				string scanData = (string)sender;

				Product p = ActivityExtensionMethods.FindScannedProduct (this, scanData, order);
				HandleScannedProduct (p);
			});
		}

		/// <summary>
		/// A null product, meaning nothing matched the scan, is ignored. An out-of-stock scan is
		/// refused when inventory may not go below zero. Without SingleScanStroke the scan only
		/// opens AddItemActivity for the product.
		/// </summary>
		private void HandleScannedProduct (Product product)
		{
			if (product != null) {

				if (Config.TrackInventory && !Config.CanGoBelow0 && product.CurrentInventory <= 0) {
					this.DisplayDialog (this.GetString(Resource.String.error), this.GetString(Resource.String.cannotaddproduct) + product.Name);
					return;
				}

				// I want to use a product scanned in the same scanning order if possible
				if (Config.SingleScanStroke) {
					// Each scan adds one unit to the first detail of the product that did not come
					// from an offer and is not a credit. When there is none, a new detail of
					// quantity 1 is created with the product's DEFAULT_LOT and its normal price.
					var orderDetail = order.Details.FirstOrDefault (x => x.Product.ProductId == product.ProductId && !x.FromOffer && !x.IsCredit);
					if (orderDetail != null) {
						// On a route order with delivery scanning, a scan only marks an existing
						// line as checked and never changes its quantity. A second scan of a
						// checked line does nothing.
						if (Config.DeliveryScanning && isDelivery) {
							if (!orderDetail.DeliveryScanningChecked) {
								orderDetail.DeliveryScanningChecked = true;
								order.Save ();

								RefreshList ();
							}
							return;
						}

						orderDetail.Qty++;
					} else {
						orderDetail = new DrameTia.OrderDetail (product, 1, order);

						Tuple<string, string> lot = product.ExtraProperties.FirstOrDefault (x => x.Item1 == "DEFAULT_LOT");

						if (lot != null) {
							orderDetail.Lot = lot.Item2;
						}

						orderDetail.Price = Product.GetPriceForProduct (product, order);

						order.AddDetail (orderDetail);
					}

					// Remembered so the Prod button can jump to this product's category.
					lastDetail = orderDetail;

					orderDetail.Product.UpdateInventory (1, null);

					order.Save ();

					RefreshList ();

					UpdateUI ();

					InvalidateOptionsMenu ();

					// Refresh as if new
					if (whatToViewInList == WhatToViewInList.All)
						SetViewToCurrentProduct (lines, product);
					else
						SetViewToCurrentProduct (lines.Where(x=>x.OrderDetail != null).ToList(), product);

					return;
				}

				using (Intent productIntent = new Intent (this, typeof(AddItemActivity))) {
					productIntent.PutExtra (orderIdIntent, order.OrderId);
					productIntent.PutExtra ("productId", product.ProductId);
					StartActivity (productIntent);
				}
			}
		}
		#endregion

		/// <summary>
		/// All is the first member, so it is the default for whatToViewInList.
		/// </summary>
		enum WhatToViewInList {
			All,
			Selected
		};

		/// <summary>
		/// Finds the row holding this exact detail in the shown list, highlights it and scrolls to
		/// it. Template lines without a detail are skipped. When no row matches, nothing changes.
		/// </summary>
		private void SetViewToCurrentDetail(List<Line> source, OrderDetail detail)
		{
			if (detail == null || source == null || source.Count == 0)
				return;

			int index = -1;

			for (int i = 0; i < source.Count; i++) {
				// No estaba comparando si lo que estaba en la linea es nulo retornando null exception  y crasheando la app
				// en este tipo de vistas todas las otras lineas van a tener nulo el order detail
				if (source[i].OrderDetail == null)
					continue;

				if (source [i].OrderDetail.OrderDetailId == detail.OrderDetailId) {
					index = i;
					break;
				}
			}

			if (index != -1) {
				currentPosition = index;
				listView.Adapter = adapter;
				listView.SetSelection (index);
				adapter.NotifyDataSetChanged ();
			}
		}

		/// <summary>
		/// Picks the first line with the product's id. When a product has several lines, for
		/// example a child detail, the first one in sort order is highlighted.
		/// </summary>
		private void SetViewToCurrentProduct(List<Line> source, Product prod)
		{
			int index = -1;
			for (int i = 0; i < source.Count; i++) {
				if (source[i].Product.ProductId == prod.ProductId) {
					index = i;
					break;
				}
			}

			if (index != -1) {
				currentPosition = index;
				listView.Adapter = adapter;
				listView.SetSelection (index);
				adapter.NotifyDataSetChanged ();
			}
		}

		/// <summary>
		/// Rebuilt by PrepareList and replaced by SyncLinesWithOrder on every refresh. In All mode
		/// the adapter shows this list directly.
		/// </summary>
		private List<Line> lines = new List<Line>();

		/// <summary>
		/// Draws the lines and handles the row taps. Lines is swapped by RefreshList and the view
		/// toggle. GetItem returns null, so callers index Lines by position instead, and the item
		/// id is the position.
		/// </summary>
		private class ListAdapter : BaseAdapter 
		{
			#region Fields

			MineRenTemplateActivity activity;

			public List<Line> Lines {
				get;
				set;
			}

			public List<int> RelatedLines {
				get;
				set;
			}

			public Order Order {
				get;
				set;
			}

			public ListAdapter(MineRenTemplateActivity context, List<Line> productWithInventoryList)
			{
				Lines = productWithInventoryList;
				activity = context;
			}

			#endregion

			#region Overrides

			public override int Count
			{
				get { return Lines.Count; }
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

			/// <summary>
			/// Builds or reuses a row. The quantity button, name and layout areas share one T tag
			/// carrying the line and its views. Because rows are reused, every field is rewritten
			/// and the click handlers are removed before being added again.
			/// </summary>
			public override View GetView (int position, View convertView, ViewGroup parent)
			{
				Android.Graphics.Color greyColor = new Android.Graphics.Color (255, 140, 0);
			
				var inflated = convertView == null;

				int resource = 0;

				// Every row uses the colored layout when the order belongs to any route. The
				// choice is the same for all rows, so reused views always have the expected
				// layout.
				foreach (var route in RouteEx.Routes) {
					if (route.Order != null && route.Order.OrderId == this.Order.OrderId) {
						resource = Resource.Layout.previouslyOrderedTemplateActivityLayoutListItemColored;
						break;
					}
				}

				if (resource == 0)
					resource = Resource.Layout.previouslyOrderedTemplateActivityLayoutListItem;

				View row = convertView ?? activity.LayoutInflater.Inflate(resource, parent, false);

				TextView productName = row.FindViewById<TextView>(Resource.Id.previouslyOrderedTemplateActivityLayoutListLayout1);
				TextView datePerOrdered = row.FindViewById<TextView>(Resource.Id.previouslyOrderedTemplateActivityLayoutListLayout2);
				TextView qtyPerOrdered = row.FindViewById<TextView>(Resource.Id.previouslyOrderedTemplateActivityLayoutListLayout6);
				TextView pricePerOrdered = row.FindViewById<TextView>(Resource.Id.previouslyOrderedTemplateActivityLayoutListLayout5);
				TextView perWeek = row.FindViewById<TextView>(Resource.Id.previouslyOrderedTemplateActivityLayoutListLayout4);
				TextView price = row.FindViewById<TextView>(Resource.Id.previouslyOrderedTemplateActivityLayoutListLayout7);
				TextView onHand = row.FindViewById<TextView>(Resource.Id.previouslyOrderedTemplateActivityLayoutListLayout9);
				TextView lot = row.FindViewById<TextView>(Resource.Id.previouslyOrderedTemplateActivityLayoutListLayout3);
				LinearLayout sec1 = row.FindViewById<LinearLayout>(Resource.Id.linearLayout1);
				LinearLayout sec2 = row.FindViewById<LinearLayout>(Resource.Id.linearLayout2);
				TextView uomtext = row.FindViewById<TextView>(Resource.Id.textViewEditSalesItemCurrentUom);
				LinearLayout uomonres = row.FindViewById<LinearLayout>(Resource.Id.linearLayout3);

				Line line = Lines [position];

				if (line.OrderDetail != null && line.OrderDetail.UnitOfMeasure != null) {
					Android.Graphics.Color red = greyColor;
					uomtext.SetTextColor (red);
					uomtext.Text = "U/M: " + line.OrderDetail.UnitOfMeasure.Name;
				} else {
					uomtext.Text = string.Empty;
				}

				// A template line with no detail shows the unit its displayed price was scaled to
				// in PrepareList, which is the family's default unit.
				if (line.OrderDetail == null && !string.IsNullOrEmpty (line.Product.UoMFamily)) {
					UnitOfMeasure defaultUom1 = UnitOfMeasure.List.FirstOrDefault (x => x.FamilyId == line.Product.UoMFamily && x.IsDefault);
					if (defaultUom1 != null) {
						Android.Graphics.Color red = greyColor;
						uomtext.SetTextColor (red);
						uomtext.Text = "U/M: " + defaultUom1.Name;
					}
				}

				var orderedTextBox = row.FindViewById<Button>(Resource.Id.textViewEditSalesItemCurrentInvInfo);
				var newPosition = position;

				var t = new T {
					Line = line,
					Ordered = orderedTextBox,
					OnHand = onHand,
					InitialQty = qtyPerOrdered,
					Position = newPosition
				};

				orderedTextBox.Tag = t;
				productName.Tag = t;
				bool related = false;

				if (line.OrderDetail != null) {
					related = RelatedLines.Any (x => x == line.OrderDetail.OrderDetailId);
				}

				// Child lines cannot be edited from the row, nor can any line of a locked order.
				orderedTextBox.Enabled = !related && !Order.Locked ();
				productName.Text = line.Product.Name;

				// Lot and UOM
				if (line.OrderDetail != null && !string.IsNullOrEmpty (line.OrderDetail.Lot)) {
					lot.Text = "Lot: " + line.OrderDetail.Lot;
				} else {
					lot.Text = string.Empty;
				}

				// A reused view still carries the handlers from its last binding. Removing them
				// first keeps each view at exactly one subscription per event.
				if (!inflated) {
					orderedTextBox.Click -= orderedTextboxHandleClick;
					productName.Click -= ProductNameClickedHandler;
					if (sec1 != null)
						sec1.Click -= ProductNameClickedHandler;
					if (sec2 != null)
						sec2.Click -= ProductNameClickedHandler;
					uomonres.Click -= ProductNameClickedHandler;
				}

				// On-hand stock is labelled with the family's base unit. If the family has no base
				// unit, the case is logged and the bare number is shown.
				if (!string.IsNullOrEmpty (line.Product.UoMFamily)) {
					UnitOfMeasure defaultUom = UnitOfMeasure.List.FirstOrDefault (x => x.FamilyId == line.Product.UoMFamily && x.IsBase);

					if (defaultUom == null) {
						Logger.CreateLog ("bad data, UOM without default");
						onHand.Text = "OH: " + line.Product.CurrentInventory.ToString (CultureInfo.CurrentCulture);
					} else {
						onHand.Text = "OH: " + line.Product.CurrentInventory.ToString (CultureInfo.CurrentCulture) + " " + defaultUom.Name;
					}
				} else {
					onHand.Text = "OH: " + line.Product.CurrentInventory.ToString (CultureInfo.CurrentCulture);
				}

				if (line.Product.CurrentInventory <= 0) {
					onHand.SetTextColor (Android.Graphics.Color.Red);
				} else {
					onHand.SetTextColor (new Android.Graphics.Color (1, 124, 186));
				}

				if (Order.Locked ()) {
					orderedTextBox.Enabled = false;
				}

				// New products have no previous order, so the history columns are blanked.
				if (line.NewProduct) {
					datePerOrdered.Text = string.Empty;
					if (qtyPerOrdered != null)
						qtyPerOrdered.Text = string.Empty;
					pricePerOrdered.Text = string.Empty;
					perWeek.Text = string.Empty;
				} else {
					datePerOrdered.Text = "Date: " + line.PreviousOrderedDate;

					if (qtyPerOrdered != null)
						qtyPerOrdered.Text = "Qty: " + line.PreviousOrderedQty.ToString (CultureInfo.CurrentCulture);

					pricePerOrdered.Text = "L. Price: " + line.PreviousOrderedPrice.ToString ("C", CultureInfo.CurrentCulture);
					perWeek.Text = "Per week: " + line.PerWeek.ToString (CultureInfo.CurrentCulture);
				}

				// Credit lines store a positive price and are shown negated, so 4.00 appears as
				// -4.00.
				if (line.OrderDetail != null && line.OrderDetail.IsCredit) {
					// Price is in plus, i want to show it as negative
					price.Text = "Price:" + (line.CurrentPrice * -1).ToString ("C", CultureInfo.CurrentCulture);
				} else {
					price.Text = "Price:" + (line.CurrentPrice).ToString ("C", CultureInfo.CurrentCulture);
				}

				if (line.IsPriceFromSpecial) {
					price.SetTextColor (Android.Graphics.Color.Green);
				} else {
					price.SetTextColor (new Android.Graphics.Color (1, 124, 186));
				}

				// A detail shows its weight or quantity on the button. A line without a detail
				// shows "+" to invite adding it.
				if (line.OrderDetail != null) {
					if (line.Product.SoldByWeight) {
						orderedTextBox.Text = line.OrderDetail.Weight.ToString (CultureInfo.CurrentCulture);
					} else {
						orderedTextBox.Text = line.OrderDetail.Qty.ToString (CultureInfo.CurrentCulture);
					}
				} else {
					orderedTextBox.Text = "+";
				}					

				productName.Click += ProductNameClickedHandler;

				orderedTextBox.Click += orderedTextboxHandleClick;

				if (sec1 != null) {
					sec1.Click += ProductNameClickedHandler;
					sec1.Tag = t;
				}

				if (sec2 != null) {
					sec2.Click += ProductNameClickedHandler;
					sec2.Tag = t;
				}

				uomonres.Click += ProductNameClickedHandler;
				uomonres.Tag = t;

				Order order = activity.order;

				// This is for the refresh messing the color status2
				if (order.Dexed || order.Voided || order.Finished)
					orderedTextBox.Enabled = false;

				// On credit orders the quantity column tells dumped lines from returned ones
				// instead.
				if (order.OrderType == OrderType.Credit && line.OrderDetail != null && qtyPerOrdered != null)
					qtyPerOrdered.Text = line.OrderDetail.Damaged ? "Dump" : "Return";

				datePerOrdered.SetTextColor (new Android.Graphics.Color (1, 124, 186));
				// Show the qty in stock if the order is a sales order
				if (qtyPerOrdered == null && line.OrderDetail != null) {
					datePerOrdered.Text = "Qty Ordered: " + line.OrderDetail.Ordered.ToString ();

					if (line.OrderDetail.Ordered != line.OrderDetail.Qty) {
						datePerOrdered.SetTextColor (Color.Red);
					}
				}

				uomonres.Visibility = (uomtext.Text.Length > 0 || lot.Text.Length > 0) ? ViewStates.Visible : ViewStates.Gone;

				if (line.OrderDetail != null && line.OrderDetail.IsCredit) {
					Android.Graphics.Color colorgray = greyColor;

					if (productName != null)
						productName.SetTextColor (colorgray);
					if (datePerOrdered != null)
						datePerOrdered.SetTextColor (colorgray);
					if (qtyPerOrdered != null)
						qtyPerOrdered.SetTextColor (colorgray);
					if (pricePerOrdered != null)
						pricePerOrdered.SetTextColor (colorgray);
					if (perWeek != null)
						perWeek.SetTextColor (colorgray);
					if (price != null)
						price.SetTextColor (colorgray);
					if (onHand != null)
						onHand.SetTextColor (colorgray);
				} else {
					Android.Graphics.Color blueColor = new Android.Graphics.Color (1, 124, 186);
					if (productName != null)
						productName.SetTextColor (blueColor);
					if (datePerOrdered != null)
						datePerOrdered.SetTextColor (blueColor);
					if (qtyPerOrdered != null)
						qtyPerOrdered.SetTextColor (blueColor);
					if (pricePerOrdered != null)
						pricePerOrdered.SetTextColor (blueColor);
					if (perWeek != null)
						perWeek.SetTextColor (blueColor);
				}

				// For deliveries the button shows the check state: green when checked and grey
				// when not. Without delivery scanning, the row background marks currentPosition
				// instead.
				if (Config.DeliveryScanning && activity.isDelivery) {
					if (line.OrderDetail != null && line.OrderDetail.DeliveryScanningChecked) {
						orderedTextBox.SetBackgroundColor (Android.Graphics.Color.ForestGreen);
					} else {
						orderedTextBox.SetBackgroundColor (Android.Graphics.Color.LightGray);
					}
				} else if (!Config.DeliveryScanning) {
					if (activity.currentPosition != -1 && activity.currentPosition == position) {
						row.SetBackgroundColor (Config.BlueColor);
					} else {
						row.SetBackgroundColor (Android.Graphics.Color.White);
					}
				} 

				return row;
			}	
			private class T : Java.Lang.Object
			{
				public Line Line { get; set; }

				public TextView OnHand { get; set; }

				public TextView InitialQty { get; set; }

				public Button Ordered { get; set; }

				public int Position { get; set; }
			}

			/// <summary>
			/// Opens the full item editor. An existing detail is edited by its id, and a template
			/// line starts a new item by product id. Child lines are ignored. On deliveries, a line
			/// with a UPC must pass the visit check before it can be edited.
			/// </summary>
			void ProductNameClickedHandler (object sender, EventArgs e)
			{
				activity.RecordGAEvent("Product name button");
				if (activity.order.Locked ()) {
					this.activity.DisplayDialog (this.activity.GetString(Resource.String.error), this.activity.GetString(Resource.String.nochange_finalvoided));
					return;
				}

				View v = sender as View;
				T t = v.Tag as T;

				if (t.Line.OrderDetail != null && RelatedLines.Contains (t.Line.OrderDetail.OrderDetailId))
					return;

				if (t.Line.OrderDetail != null) {
					if (Config.DeliveryScanning && activity.isDelivery && !string.IsNullOrEmpty (t.Line.Product.Upc) && !t.Line.OrderDetail.DeliveryScanningChecked) {
						this.activity.DisplayDialog (this.activity.GetString(Resource.String.warning), this.activity.GetString(Resource.String.visitproduct));
						return;
					}

					Type type = DataAccess.ActivityProvider.CreateActivity ("AddItemActivity").GetType ();
					Intent productIntent = new Intent (this.activity, type);
					productIntent.PutExtra ("orderDetail", t.Line.OrderDetail.OrderDetailId);
					productIntent.PutExtra (MineRenTemplateActivity.orderIdIntent, this.activity.order.OrderId);
					this.activity.StartActivity (productIntent);
				} else {
					Type type = DataAccess.ActivityProvider.CreateActivity ("AddItemActivity").GetType ();
					Intent productIntent = new Intent (this.activity, type);
					productIntent.PutExtra ("productId", t.Line.Product.ProductId);
					productIntent.PutExtra (MineRenTemplateActivity.orderIdIntent, this.activity.order.OrderId);
					this.activity.StartActivity (productIntent);
				}
			}

			/// <summary>
			/// Tries the simple paths first, each handing over to AddItemActivity: a sold-by-weight
			/// product without a detail, a child detail, and a product with a relateditem property.
			/// An unchecked delivery line with a UPC goes to VisitDetail. Only the remaining cases
			/// get the quick dialog for quantity, lot and comments.
			/// </summary>
			void orderedTextboxHandleClick (object sender, EventArgs e)
			{
				activity.RecordGAEvent("Set qty button");
				Button b = sender as Button;
				T t = b.Tag as T;

				if (t.Line.Product.SoldByWeight && t.Line.OrderDetail == null) {
					Type type = DataAccess.ActivityProvider.CreateActivity ("AddItemActivity").GetType ();
					using (Intent productIntent = new Intent (this.activity, type)) {
						productIntent.PutExtra ("productId", t.Line.Product.ProductId);
						productIntent.PutExtra (MineRenTemplateActivity.orderIdIntent, this.Order.OrderId);
						this.activity.StartActivity (productIntent);
					}

					return;
				}

				if (t.Line.OrderDetail != null && t.Line.OrderDetail.RelatedOrderDetail > 0) {
					Type type = DataAccess.ActivityProvider.CreateActivity ("AddItemActivity").GetType ();
					Intent productIntent = new Intent (this.activity, type);
					productIntent.PutExtra ("orderDetail", t.Line.OrderDetail.OrderDetailId);
					productIntent.PutExtra (MineRenTemplateActivity.orderIdIntent, this.activity.order.OrderId);
					this.activity.StartActivity (productIntent);

					return;
				}

				Tuple<string, string> tup = null;
				foreach (Tuple<string, string> gg in t.Line.Product.ExtraProperties) {
					if (gg.Item1.ToLowerInvariant() == "relateditem") {
						tup = gg;
						break;
					}
				}

				if (t.Line.Product.ExtraProperties != null && tup != null) {
					Type type = DataAccess.ActivityProvider.CreateActivity ("AddItemActivity").GetType ();
					Intent productIntent = new Intent (this.activity, type);
					productIntent.PutExtra ("productId", t.Line.Product.ProductId);
					productIntent.PutExtra (MineRenTemplateActivity.orderIdIntent, this.activity.order.OrderId);
					this.activity.StartActivity (productIntent);

					return;
				}

				if (Config.DeliveryScanning && activity.isDelivery && t.Line.OrderDetail != null) {
					if (!t.Line.OrderDetail.DeliveryScanningChecked || t.Line.OrderDetail.Qty == 0) {
						if (!string.IsNullOrEmpty (t.Line.Product.Upc)) {
							VisitDetail (t.Line.OrderDetail);
							return;
						}
					}
				}

				AlertDialog.Builder alert = new AlertDialog.Builder (this.activity);
				LinearLayout dialog = new LinearLayout (this.activity);
				dialog.Orientation = Orientation.Vertical;

				EditText qtyEdit = new EditText (this.activity);
				EditText lotEdit = new EditText (this.activity);
				EditText commentsEdit = new EditText (this.activity);


				alert.SetMessage ("");


				alert.SetTitle (t.Line.Product.Name);

				qtyEdit.InputType = InputTypes.ClassNumber | InputTypes.NumberFlagDecimal;
				qtyEdit.SetSelectAllOnFocus (true);

				lotEdit.InputType = InputTypes.ClassPhone;
				qtyEdit.SetSelectAllOnFocus (true);

				qtyEdit.Tag = t;
				lotEdit.Tag = t;
				commentsEdit.Tag = t;
				// The lot field is shown only when lots are in use.
				lotEdit.Visibility = (Config.UseLot || Config.LotIsMandatory ) ? ViewStates.Visible : ViewStates.Gone;

				if (t != null && t.Line.OrderDetail != null) {
					if (t.Line.Product.SoldByWeight) {
						qtyEdit.Text = t.Line.OrderDetail.Weight.ToString (CultureInfo.CurrentCulture);
					}
					else
						qtyEdit.Text = t.Line.OrderDetail.Qty.ToString (CultureInfo.CurrentCulture);

					lotEdit.Text = t.Line.OrderDetail.Lot;
					commentsEdit.Text = t.Line.OrderDetail.Comments;
				}

				if (string.IsNullOrEmpty (commentsEdit.Text)) {
					commentsEdit.Hint = "Comments";
				}
				if (string.IsNullOrEmpty (lotEdit.Text)) {
					lotEdit.Hint = "Lot";
				}

				lotEdit.SetSelectAllOnFocus (true);
				commentsEdit.InputType = InputTypes.ClassText;

				dialog.AddView (qtyEdit);
				dialog.AddView (lotEdit);
				dialog.AddView (commentsEdit);

				qtyEdit.RequestFocus ();

				alert.SetView (dialog);
				alert.SetPositiveButton (this.activity.GetString(Resource.String.ok), (sender1, e1) => {
					SetQtyFromDialog (qtyEdit, lotEdit, commentsEdit);
				});
				alert.SetNegativeButton (this.activity.GetString(Resource.String.cancel), (sender1, e1) => {
					// Do nothing.
				});

				// Highlights the row being edited before the dialog opens.
				activity.currentPosition = t.Position;
				NotifyDataSetChanged ();

				alert.SetCancelable (false);
				var alertDialog = alert.Create ();
				alertDialog.Show ();
				alertDialog.Window.SetSoftInputMode (SoftInput.StateAlwaysVisible);
			}

			// This is the dialog events
			void SetQtyFromDialog (EditText qtyEdit, EditText lotEdit, EditText commentsEdit)
			{
				// Applies the quick dialog. An empty or zero quantity removes the detail, and a
				// weight updates an existing sold-by-weight detail. For other products it creates
				// or resizes the detail and adjusts inventory in base units. It then refreshes
				// only this row's views, and rebuilds the whole list only when a detail was
				// removed, because removal changes which lines the Selected view shows.
				T index = qtyEdit.Tag as T;

				bool update = false;

				if (Order.Locked ()) {
					return;
				}

				// For some reason when you pressed add, even if you deleted the text, it checks for a null value, so I had to add this length check 
				if (qtyEdit.Text.Length > 0) {

					float value;
					if (!float.TryParse (qtyEdit.Text, out value)) {
						this.activity.DisplayDialog (this.activity.GetString(Resource.String.sendfailed), this.activity.GetString(Resource.String.invalidqty));
						return;
					}

					// Rounds to Config.Round decimals; with Round set to 2, 1.236 becomes 1.24.
					value = Convert.ToSingle (Math.Round(value, Config.Round));

					if (value == 0) {
						if (index.Line.OrderDetail != null) {

							this.activity.order.DeleteDetail (index.Line.OrderDetail, true);
							index.Line.OrderDetail = null;
							this.activity.order.Save ();
							this.activity.Changed = true;
							update = true;

							this.activity.DisplayDialog (this.activity.GetString(Resource.String.delete), this.activity.GetString(Resource.String.productRemoved));
						}

					} else {

						if (Config.DeliveryScanning && activity.isDelivery && index.Line.OrderDetail != null) {
							index.Line.OrderDetail.DeliveryScanningChecked = true;

							// The quantity branch below saves only when the quantity changes, so
							// an unchanged quantity is saved here to keep the check mark.
							if (index.Line.OrderDetail.Qty == value) {
								activity.order.Save ();
							}
						}

						if (index.Line.Product.SoldByWeight) {
							if (index.Line.OrderDetail != null) {
								index.Line.OrderDetail.Weight = value;
								this.activity.Changed = true;
								this.activity.order.Save ();
							}
							else {

								Type type = DataAccess.ActivityProvider.CreateActivity ("AddItemActivity").GetType ();
								using (Intent productIntent = new Intent (this.activity, type)) {
									productIntent.PutExtra ("productId", index.Line.Product.ProductId);
									productIntent.PutExtra (MineRenTemplateActivity.orderIdIntent, this.Order.OrderId);
									this.activity.StartActivity (productIntent);
								}
							}
						} else {
							// Converts to base units for inventory. It uses the detail's unit when
							// there is one, the family's default unit for a new line, and 1
							// otherwise.
							float conversion = 1;

							if (index.Line.OrderDetail != null) {
								if (index.Line.OrderDetail.UnitOfMeasure != null)
									conversion = index.Line.OrderDetail.UnitOfMeasure.Conversion;
							} else if (!string.IsNullOrEmpty (index.Line.Product.UoMFamily)) {
								UnitOfMeasure defaultUom = UnitOfMeasure.List.Where (x => x.FamilyId == index.Line.Product.UoMFamily).FirstOrDefault (x => x.IsDefault);

								if (defaultUom != null)
									conversion = defaultUom.Conversion;
							}


							if (index.Line.OrderDetail == null) {
								if (Config.TrackInventory && this.activity.order.OrderType == OrderType.Order && !this.activity.order.AsPresale) {
									// For example, with 20 on hand and 2 cases entered at a
									// conversion of 12, 24 exceeds 20 and the line is refused.
									if (index.Line.Product.CurrentInventory < value * conversion && !Config.CanGoBelow0) {
										this.activity.DisplayDialog (this.activity.GetString (Resource.String.error), 
											string.Format (this.activity.GetString (Resource.String.qty_exceeds_inventory), index.Line.Product.Name));
										return;
									}

									if (value < 0)
										value = 0;
									index.Line.Product.UpdateInventory (value * conversion);
								} else if (this.activity.order.OrderType == OrderType.Order && !this.activity.order.AsPresale) {
									index.Line.Product.UpdateInventory (value * conversion);
								}

								if (value > 0) {
									index.Line.OrderDetail = new DrameTia.OrderDetail (index.Line.Product, value, this.activity.order) {
										Price = index.Line.CurrentPrice,
										ExpectedPrice = index.Line.CurrentPrice
									};

									Tuple<string, string> lot = index.Line.Product.ExtraProperties.FirstOrDefault (x => x.Item1 == "DEFAULT_LOT");

									if (lot != null) {
										index.Line.OrderDetail.Lot = lot.Item2;
									}

									if (!string.IsNullOrEmpty (index.Line.Product.UoMFamily)) {
										UnitOfMeasure defaultUom = UnitOfMeasure.List.FirstOrDefault (x => x.FamilyId == index.Line.Product.UoMFamily && x.IsDefault);
										if (defaultUom != null) {
											index.Line.OrderDetail.UnitOfMeasure = defaultUom;
										}
									}

									index.Line.OrderDetail.Lot = lotEdit.Text;
									index.Line.OrderDetail.Comments = commentsEdit.Text;

									this.activity.order.AddDetail (index.Line.OrderDetail);
									this.activity.Changed = true;
									this.activity.order.Save ();
								}
							} else {
								// Inventory is adjusted only when the quantity actually changes,
								// and never on presale orders.
								if (index.Line.OrderDetail.Qty != value) {

									if (!this.activity.order.AsPresale) {
										if (this.activity.order.OrderType == OrderType.Order) {
											// Calculates the available qty
											float availableQty = index.Line.Product.CurrentInventory + index.Line.OrderDetail.Qty * conversion;

											if (Config.TrackInventory && availableQty < value * conversion && !Config.CanGoBelow0 && !this.activity.order.AsPresale) {
												this.activity.DisplayDialog (this.activity.GetString (Resource.String.error), 
													string.Format (this.activity.GetString (Resource.String.qty_exceeds_inventory), index.Line.Product.Name));

												value = availableQty / conversion;
											}

											// Passes the difference between the old and new base
											// quantity, so lowering a detail gives stock back and
											// raising it takes more.
											index.Line.Product.UpdateInventory (index.Line.OrderDetail.Qty * conversion - value * conversion, null, 1);
										}

										// Undamaged credit lines move stock with the opposite sign
										// flag. Damaged ones leave inventory alone.
										if (this.activity.order.OrderType == OrderType.Credit && !index.Line.OrderDetail.Damaged && !this.activity.order.AsPresale) {
											index.Line.Product.UpdateInventory (index.Line.OrderDetail.Qty * conversion - value * conversion, null, -1);
										}
									}

									index.Line.OrderDetail.Qty = value;
									index.Line.OrderDetail.Lot = lotEdit.Text;
									index.Line.OrderDetail.Comments = commentsEdit.Text;

									this.activity.Changed = true;
									this.activity.order.Save ();
								}
							}
						}
					}
				} else {
					if (index.Line.OrderDetail != null) {
						this.activity.order.DeleteDetail (index.Line.OrderDetail, true);
						index.Line.OrderDetail = null;
						this.activity.order.Save ();
						this.activity.Changed = true;	
						update = true;
					}
				}

				// Updates this row in place so the new quantity and stock show without a full
				// rebuild.
				index.OnHand.Text = "OH: " + index.Line.Product.CurrentInventory.ToString (CultureInfo.CurrentCulture);

				if (index.Line.OrderDetail != null) {
					if (index.Line.Product.SoldByWeight)
						index.Ordered.Text = index.Line.OrderDetail.Weight.ToString (CultureInfo.CurrentCulture);
					else
						index.Ordered.Text = index.Line.OrderDetail.Qty.ToString (CultureInfo.CurrentCulture);
				} else {
					index.Ordered.Text = "+";
				}

				if (index.Line.Product.CurrentInventory <= 0 && !this.activity.order.AsPresale) {
					index.OnHand.SetTextColor (Android.Graphics.Color.Red);
				} else {
					index.OnHand.SetTextColor (new Android.Graphics.Color (1, 124, 186));
				}

				if (index.Line.OrderDetail != null) {
					if (index.Line.OrderDetail.Ordered > index.Line.OrderDetail.Qty && !this.activity.order.AsPresale) {
						index.InitialQty.SetTextColor (Color.Red);
					} else {
						index.InitialQty.SetTextColor (new Android.Graphics.Color (1, 124, 186));
					}
				}

				this.activity.InvalidateOptionsMenu ();

				if (update)
					this.activity.RefreshList ();
			}
				
			/// <summary>
			/// Delivery check for one line. Ticking "No Product On Truck" sets the quantity to 0.
			/// Otherwise the entry must be exactly 4 characters matching the end of the UPC: "8905"
			/// passes for a UPC ending in 8905. A wrong entry shows an error and changes nothing.
			/// </summary>
			void VisitDetail(OrderDetail detail)
			{
				AlertDialog.Builder alert = new AlertDialog.Builder (this.activity);
				LinearLayout dialog = new LinearLayout (this.activity);
				dialog.Orientation = Orientation.Vertical;

				EditText edit1 = new EditText (this.activity);
				CheckBox checkBox = new CheckBox (this.activity);
				TextView messageBox = new TextView (this.activity);


				alert.SetMessage ("");


				alert.SetTitle (detail.Product.Name);

				edit1.InputType = InputTypes.ClassNumber;
				edit1.SetSelectAllOnFocus (true);
				edit1.Hint = "Enter Last 4 Digits of UPC";

				checkBox.Text = "No Product On Truck";

				if (detail.DeliveryScanningChecked)
					checkBox.Checked = true;

				dialog.AddView (edit1);
				dialog.AddView (checkBox);
				dialog.AddView (messageBox);

				alert.SetView (dialog);
				alert.SetPositiveButton (this.activity.GetString(Resource.String.ok), (sender1, e1) => {
					if (checkBox.Checked) {
						detail.Qty = 0;
					} else {
						string last4 = edit1.Text;

						if (last4.Length != 4) {
							this.activity.DisplayDialog (this.activity.GetString(Resource.String.error), this.activity.GetString(Resource.String.enterlast4));
							return;
						}

						if (!detail.Product.Upc.EndsWith (last4)) {
							this.activity.DisplayDialog (this.activity.GetString(Resource.String.error), this.activity.GetString(Resource.String.upcMissmatch));
							return;
						}

					}

					// Either way the line counts as visited. The order is saved and the list
					// rebuilt so the button turns green.
					detail.DeliveryScanningChecked = true;
					Order.Save ();
					activity.RefreshList ();
				});
				alert.SetNegativeButton (this.activity.GetString(Resource.String.cancel), (sender1, e1) => {
					// Do nothing.
				});

				alert.SetCancelable (false);
				var alertDialog = alert.Create ();
				alertDialog.Show ();
				alertDialog.Window.SetSoftInputMode (SoftInput.StateAlwaysVisible);
			}
			#endregion
		}

	}
}
