/*
 * Shows one client order as an editable template of product lines and lets the user change
 * quantities, discount, PO number and comments. OnCreate loads the order whose id comes in the
 * intent. PrepareList builds `lines` from the client's order history, plus optional placeholder
 * products. SyncLinesWithOrder then attaches the order's existing details to those lines.
 * ListAdapter draws either every line or only lines with a detail. Its dialogs call
 * SetQtyFromDialog, which adds, changes or deletes details, adjusts product inventory, saves the
 * order and sets Changed so the header totals redraw. An ActivityState entry keyed by the class
 * name is added in OnStart and removed by Done or Back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Text;
using Android.Views;
using Android.Widget;
using Android.Runtime;
using DrameTia;
using static DrameTia.DataAccess;
using Android.Graphics;
using Android.Support.V7.Widget;
using Android.Content.PM;

namespace CalbeRix
{
	/// <summary>
	/// SingleTask launch mode means a later intent aimed at this activity, while it already exists
	/// in its task, arrives in OnNewIntent instead of creating a new instance; OnNewIntent is where
	/// the lastDetail extra is read.
	/// </summary>
	[Activity(Label = "@string/addSalesItems",LaunchMode=LaunchMode.SingleTask, MainLauncher = false)]
	[IntentFilter(new string[]{ ourIntentAction }, Categories = new string[]{ "android.intent.category.DEFAULT" })]
	public class CytazoTemplateActivity : ElmetroScannerActivity
	{
		// Extra key for the order id; it is also the key stored in ActivityState and passed to
		// every child activity started from here.
		const string orderIdIntent = "orderId";
		// Extra and ActivityState key for the order detail id that OnNewIntent scrolls to and the
		// Products button reopens.
		const string lastDetailIdIntent = "lastDetail";
		// Detail chosen through OnNewIntent; while null, the Products button opens the category
		// list instead of the product list.
		DrameTia.OrderDetail lastDetail;
		const string ourIntentAction = "elmetro.ordertemplatecytazo";

		private ListView listView;
		private TextView linesNumber;
		private TextView qty;
		private TextView clientName;
		TextView textView1;
		TextView textView2;
		TextView textView3;

		Button PreviouslyOrderedTemplateActivityLayoutProd;
		Button PreviouslyOrderedTemplateActivityLayoutViewCats;
		Button PreviouslyOrderedTemplateActivityLayoutSearch;
		Button PreviouslyOrderedTemplateActivityLayoutAddCredit;
		Button PreviouslyOrderedTemplateActivityLayoutDone;

		// Maps the keys "Discount", "Tax" and "Total" to whichever of textView1..3 OnCreate
		// assigns, based on config and tax rate; UpdateUI fills only the keys present here.
		Dictionary<string, TextView> buttons = new Dictionary<string, TextView>();
		// Offers visible to the order's client, loaded in OnCreate and cleared in OnDestroy.
		List<DrameTia.Offer> offers = new List<DrameTia.Offer>();

		// All shows every template line; Selected shows only lines that carry an OrderDetail.
		// OnCreate switches to Selected when the order already has details.
		WhatToViewInList whatToViewInList = WhatToViewInList.All;

		public DrameTia.Order order;

		// True when the route contains this order; together with Config.DeliveryScanning it turns
		// on the UPC verification flow in the adapter.
		bool isDelivery;
		ListAdapter adapter;

		enum WhatToViewInList
		{
			All,
			Selected,
		}

		// Index, in the adapter's current Lines, of the highlighted row; -1 means no highlight. It
		// is set by the Set Qty dialog and SetViewToCurrentDetail, and read by GetView only when
		// delivery scanning is off.
		int currentPosition = -1;
		bool changed;
		// Setting true redraws the header totals at once through UpdateUI; setting false only
		// stores the flag.
		public bool Changed
		{
			get
			{
				return changed;
			}
			set
			{
				changed = value;
				if (changed)
				{
					UpdateUI();
				}
			}
		}

		// Full template list rebuilt by PrepareList; the adapter may hold either this list or a
		// filtered copy of it.
		List<Line> lines = new List<Line>();
		// Rebuilds the template from scratch. Only Order-type orders get history lines here; for
		// any other type `lines` stays empty until SyncLinesWithOrder adds one line per existing
		// detail.
		void PrepareList()
		{
			lines.Clear();

			if (order.OrderType == OrderType.Order)
			{
				// History is cached on the Client on first use. The placeholders added below go
				// into this same cached list, so they stay there for later rebuilds.
				if (order.Client.OrderedList == null)
					order.Client.OrderedList = InvoiceDetail.ClientOrderedItemsEx(order.Client.ClientId, true);

				var myOrderedDetailsEx = order.Client.OrderedList;

				// Adds a zero-price, zero-quantity placeholder for each candidate product the
				// client has never ordered, so those products can be picked from the template too.
				if (Config.PopulateTemplateAuthProd)
				{
					IEnumerable<Product> products;

					// A client category restricts the candidates to that category's products;
					// otherwise every product is a candidate.
					if (order.Client.CategoryId > 0)
						products = ClientCategoryProducts.Find(order.Client.CategoryId).Products;
					else
						products = Product.Products;

					foreach (var p in products)
					{
						// With inventory tracking on, products with nothing on hand get no
						// placeholder.
						if (Config.TrackInventory && p.CurrentInventory <= 0)
							continue;

						// A product already in history, including a placeholder from an earlier
						// rebuild, is skipped so it appears once.
						if (myOrderedDetailsEx.FirstOrDefault(x => x.Last.ProductId == p.ProductId) != null)
							continue;

						var det = new LastTwoDetails();
						det.Last = new InvoiceDetail();
						det.Last.ClientId = order.Client.ClientId;
						// DateTime.MaxValue marks a placeholder; the year check below reads it
						// back to set NewProduct.
						det.Last.Date = DateTime.MaxValue;
						det.Last.InvoiceId = 0;
						det.Last.Price = 0;
						det.Last.ProductId = p.ProductId;
						det.Last.Quantity = 0;
						det.Previous = null;
						myOrderedDetailsEx.Add(det);
					}
				}

				// Stays null when the client has no category, which means no product filter;
				// otherwise it holds the ids allowed in the template.
				List<int> products_per_category = null;

				if (order.Client.CategoryId != 0)
				{
					products_per_category = ClientCategoryProducts.Find(order.Client.CategoryId).Products.Select(x => x.ProductId).ToList();
				}

				foreach (var item in myOrderedDetailsEx)
				{
					// Entries with no product or with a product whose CategoryId is 0 never become
					// lines.
					if(item.Last.Product == null || item.Last.Product.CategoryId == 0)
						continue;

					if(products_per_category != null && !products_per_category.Contains(item.Last.Product.ProductId))
					{
						continue;
					}

					Line line = new Line();

					// Comparing only the year is enough, because real order dates never reach the
					// year of DateTime.MaxValue.
					if (item.Last.Date.Year == DateTime.MaxValue.Year)
						line.NewProduct = true;
					else
						line.NewProduct = false;

					line.Product = item.Last.Product;
					// Two-digit month and day with no year, as shown in the row's "Date:" text.
					line.PreviousOrderedDate = item.Last.Date.ToString("MM/dd");
					line.PreviousOrderedPrice = item.Last.Price;
					line.PreviousOrderedQty = Convert.ToSingle(item.Last.Quantity);

					double price = 0;
					// A client special price from an offer wins over the regular product price.
					// IsPriceFromSpecial later turns the row's price text green.
					if (Offer.ProductHasSpecialPriceForClient(line.Product, order.Client, out price))
					{
						line.CurrentPrice = price;
						line.IsPriceFromSpecial = true;
					}
					else
					{
						line.CurrentPrice = Product.GetPriceForProduct(line.Product, order, customPrices: true);
						line.IsPriceFromSpecial = false;
					}

					line.PerWeek = item.PerWeek;

					lines.Add(line);
				}
			}

			// Runs for every order type, so details of non-Order orders still appear as lines.
			SyncLinesWithOrder();
		}

		// Attaches each order detail to a template line with the same product and the same current
		// price that has no detail yet, or already holds this detail. A detail with no match gets
		// its own line. Example: the template line for a product is at 2.50. A detail at 2.50
		// attaches to it. A second detail for that product, at 2.50 or at 2.00, finds no free line
		// and gets a new line.
		void SyncLinesWithOrder()
		{
			foreach (var detail in order.Details)
			{
				var line = lines.FirstOrDefault(x => x.Product.ProductId == detail.Product.ProductId && x.CurrentPrice == detail.Price && (x.OrderDetail == null || x.OrderDetail.OrderDetailId == detail.OrderDetailId));
				if (line != null)
				{
					double price = 0;
					if (Offer.ProductHasSpecialPriceForClient(line.Product, order.Client, out price))
					{
						// The line counts as special-priced only when the detail's price still
						// equals the offer price.
						line.IsPriceFromSpecial = detail.Price == price;
						price = detail.Price;
					}
					else
					{
						price = detail.Price;
						line.IsPriceFromSpecial = false;
					}

					// The detail's stored price replaces the template's computed price on the
					// line.
					line.CurrentPrice = detail.Price;
					line.OrderDetail = detail;
				}
				else
				{
					lines.Add(CreateLineBasedOnOrderDetail(detail));
				}
			}

			// Sorting builds a new list, so any adapter holding the old reference must be given
			// `lines` again, as RefreshList does.
			lines = SortDetails.SortedDetails(lines).ToList();
			UpdateUI();
		}

		// Writes the header: the line count counts every detail, credits included, while the
		// quantity sum counts credit details as 0. Money is formatted with "C", which follows the
		// current culture.
		public void UpdateUI()
		{
			IList<OrderDetail> orderDetails = order.Details;
			linesNumber.Text = "Lines :" + orderDetails.Count;
			qty.Text = "Qty Sold :" + orderDetails.Sum(x => x.IsCredit ? 0 : x.Qty).ToString();

			if (buttons.ContainsKey("Discount"))
			{
				buttons["Discount"].Text = "Discount: " + order.CalculateDiscount ().ToString ("C");
			}

			if (buttons.ContainsKey("Tax"))
			{
				buttons["Tax"].Text = "Tax: " + order.CalculateTax ().ToString ("C");
			}

			if (buttons.ContainsKey("Total"))
			{
				buttons["Total"].Text = "Total: " + order.OrderTotalCost().ToString ("C");
			}
		}

		// Builds a line for a detail that matched no template line. NewProduct is true so the row
		// hides the previous-order columns, and PerWeek is 0.
		Line CreateLineBasedOnOrderDetail(OrderDetail orderDetail)
		{
			Line line = new Line();

			line.NewProduct = true;
			line.Product = orderDetail.Product;
			line.PreviousOrderedDate = string.Empty;
			line.PreviousOrderedPrice = 0;
			line.PreviousOrderedQty = 0;

			double price = 0;
			if (Offer.ProductHasSpecialPriceForClient(line.Product, order.Client, out price))
			{
				line.IsPriceFromSpecial = orderDetail.Price == price;
				price = orderDetail.Price;
			}
			else
			{
				price = orderDetail.Price;
				line.IsPriceFromSpecial = false;
			}

			line.CurrentPrice = orderDetail.Price;

			line.OrderDetail = orderDetail;

			line.PerWeek = 0;

			return line;
		}

		// Requires the order id extra; when the order cannot be found, the activity logs, goes
		// back to the main activity and stops setting up, leaving every view field null.
		protected override void OnCreate(Bundle bundle)
		{
			base.OnCreate(bundle);

			SetContentView(Resource.Layout.CytazoTemplateActivityLayout);

			int orderId = 0;
			// When the extra is missing, orderId stays 0 and is looked up like any other id.
			if (Intent.Extras != null && Intent.Extras.Get(orderIdIntent) != null)
			{
				orderId = Convert.ToInt32 (Intent.Extras.Get (orderIdIntent).ToString ());
			}

			order = Order.Orders.FirstOrDefault (x => x.OrderId == orderId);
			if (order == null) 
			{
				var msg = "Not found order in Order Template";
				Logger.CreateLog(msg);
				GoBackToMainActivity();
				return;
			}
				
			offers = Offer.GetOffersVisibleToClient(order.Client).ToList();

			listView = FindViewById<ListView>(Resource.Id.PreviouslyOrderedTemplateActivityLayoutListView);
			listView.DescendantFocusability = DescendantFocusability.BlockDescendants;
			listView.ItemsCanFocus = true;
			clientName = FindViewById<TextView>(Resource.Id.PreviouslyOrderedTemplateActivityLayoutTextViewClient);
			linesNumber = FindViewById<TextView>(Resource.Id.PreviouslyOrderedTemplateActivityLayoutTextViewLines);
			qty = FindViewById<TextView>(Resource.Id.PreviouslyOrderedTemplateActivityLayoutTextViewQty);
			textView1 = FindViewById<TextView>(Resource.Id.PreviouslyOrderedTemplateActivityLayoutTextView1);
			textView2 = FindViewById<TextView>(Resource.Id.PreviouslyOrderedTemplateActivityLayoutTextView2);
			textView3 = FindViewById<TextView>(Resource.Id.PreviouslyOrderedTemplateActivityLayoutTextView3);

			clientName.Text = order.Client.ClientName;

			// Header slot layout, for example: discount allowed and TaxRate above 0 gives
			// Discount→1, Tax→2, Total→3; no discount and no tax gives Total→1 only. TextViews
			// left unassigned keep their layout text.
			if (Config.AllowDiscount)
			{
				buttons.Add("Discount", textView1);
				if (order.TaxRate > 0)
				{
					buttons.Add("Tax", textView2);
					buttons.Add("Total", textView3);
				}
				else
				{
					buttons.Add("Total", textView2);
				}
			}
			else if(order.TaxRate > 0)
			{
				buttons.Add("Tax", textView1);
				buttons.Add("Total", textView2);
			}
			else
			{
				buttons.Add("Total", textView1);
			}

			// Must run after `buttons`, linesNumber and qty are set, because SyncLinesWithOrder
			// ends in UpdateUI, which writes to them.
			PrepareList();
			List<Line> origin = lines;

			if (order.Details.Count > 0)
			{
				origin = lines.Where (x => x.OrderDetail != null).ToList ();
				whatToViewInList = WhatToViewInList.Selected;
			}
			adapter = new ListAdapter(this, origin);
			// Order must be set before the list draws, since GetView calls Order.Locked() for
			// every row.
			adapter.Order = order;

			listView.Adapter = adapter;

			PreviouslyOrderedTemplateActivityLayoutProd = FindViewById<Button>(Resource.Id.PreviouslyOrderedTemplateActivityLayoutButtonProds);
			PreviouslyOrderedTemplateActivityLayoutViewCats = FindViewById<Button>(Resource.Id.PreviouslyOrderedTemplateActivityLayoutButtonCats);
			PreviouslyOrderedTemplateActivityLayoutSearch = FindViewById<Button>(Resource.Id.PreviouslyOrderedTemplateActivityLayoutButtonSearch);
			PreviouslyOrderedTemplateActivityLayoutAddCredit = FindViewById<Button>(Resource.Id.PreviouslyOrderedTemplateActivityLayoutButtonAddCredit);
			PreviouslyOrderedTemplateActivityLayoutDone = FindViewById<Button>(Resource.Id.PreviouslyOrderedTemplateActivityLayoutButtonDone);

			PreviouslyOrderedTemplateActivityLayoutProd.Click += PreviouslyOrderedTemplateActivityLayoutProd_Click;
			PreviouslyOrderedTemplateActivityLayoutViewCats.Click += PreviouslyOrderedTemplateActivityLayoutViewCats_Click;
			PreviouslyOrderedTemplateActivityLayoutSearch.Click += PreviouslyOrderedTemplateActivityLayoutSearch_Click;
			PreviouslyOrderedTemplateActivityLayoutAddCredit.Click += PreviouslyOrderedTemplateActivityLayoutAddCredit_Click;
			PreviouslyOrderedTemplateActivityLayoutDone.Click += PreviouslyOrderedTemplateActivityLayoutDone_Click;
			// The credit button is shown only for clients with AllowOneDoc.
			PreviouslyOrderedTemplateActivityLayoutAddCredit.Visibility = order.Client.AllowOneDoc ? ViewStates.Visible : ViewStates.Gone;

			// For a dexed, voided or finished order, four buttons are disabled and all five are
			// grayed; Done stays enabled so the user can still leave.
			if (order.Dexed || order.Voided || order.Finished)
			{
				PreviouslyOrderedTemplateActivityLayoutViewCats.Enabled = false;
				PreviouslyOrderedTemplateActivityLayoutAddCredit.Enabled = false;
				PreviouslyOrderedTemplateActivityLayoutSearch.Enabled = false;
				PreviouslyOrderedTemplateActivityLayoutProd.Enabled = false;

				PreviouslyOrderedTemplateActivityLayoutDone.SetTextColor(Android.Graphics.Color.Gray);
				PreviouslyOrderedTemplateActivityLayoutAddCredit.SetTextColor(Android.Graphics.Color.Gray);
				PreviouslyOrderedTemplateActivityLayoutSearch.SetTextColor(Android.Graphics.Color.Gray);
				PreviouslyOrderedTemplateActivityLayoutViewCats.SetTextColor(Android.Graphics.Color.Gray);
				PreviouslyOrderedTemplateActivityLayoutProd.SetTextColor(Android.Graphics.Color.Gray);
			}

			isDelivery = RouteEx.ContainsOrder(orderId);

			Intent.Dispose();
		}

		// Discount appears only for Order-type orders with discounts allowed. The scanner item is
		// null-checked because the menu may not contain it.
		public override bool OnCreateOptionsMenu(IMenu menu)
		{
			MenuInflater.Inflate(Resource.Menu.cytazotitemaediting_optionsmenu, menu);

			var discount = menu.FindItem(Resource.Id.cytazotitemaediting_optionsmenu_discount);
			discount.SetVisible(Config.AllowDiscount && order.OrderType == OrderType.Order);

			var comment = menu.FindItem(Resource.Id.invoiceitemedditing_optionsmenu_comments);
			comment.SetVisible(false);

			var scanner_m7000 = menu.FindItem(Resource.Id.invoiceitemedditing_scanner_m7000);
			if (scanner_m7000 != null)
				scanner_m7000.SetVisible(Config.ScannerToUse == 4);

			return true;
		}

		// Runs each time the menu is shown, and again after SetQtyFromDialog calls
		// InvalidateOptionsMenu; the PO item follows Config.SetPO.
		public override bool OnPrepareOptionsMenu(IMenu menu)
		{
			base.OnPrepareOptionsMenu (menu);

			var discount = menu.FindItem(Resource.Id.cytazotitemaediting_optionsmenu_discount);
			discount.SetEnabled(true);

			var comments = menu.FindItem(Resource.Id.cytazoaddItemEditing_optionsmenu_comments);
			comments.SetEnabled(true);

			var poNumber = menu.FindItem(Resource.Id.cytazoaddItemEditing_optionsmenu_putponumber);
			poNumber.SetVisible(Config.SetPO);

			return true;
		}

		public override bool OnOptionsItemSelected(IMenuItem item)
		{
			// The Home button goes through OnKeyDown as a Back press, so the empty-order cleanup
			// and state removal run for it too.
			if (item.ItemId == Android.Resource.Id.Home)
			{
				return OnKeyDown(Keycode.Back, null);
			}
			else if (item.ItemId == Resource.Id.cytazoaddItemEditing_optionsmenu_putponumber)
			{
				RecordGAEvent("menu option PO number");
				GetPONumber();
				return true;
			}
			else if (item.ItemId == Resource.Id.cytazoaddItemEditing_optionsmenu_product_offers)
			{
				RecordGAEvent("offers menu");
				Intent i = new Intent(this, typeof(OffersActivity));
				i.PutExtra(orderIdIntent, order.OrderId);
				this.StartActivity(i);
				return true;
			}
			else if (item.ItemId == Resource.Id.cytazotitemaediting_optionsmenu_discount)
			{
				// An existing discount is edited with its current type; otherwise the user picks a
				// type first, where list index 1 means percentage and index 0 means amount.
				if (order.DiscountAmount > 0)
				{
					AskForOrderDiscount(order.DiscountType);
				}
				else
				{
					RecordGAEvent("menu option Discount");
					AlertDialog.Builder builder = new AlertDialog.Builder(this);
					builder.SetTitle(GetString(Resource.String.selectOption));
					builder.SetItems(new []{GetString(Resource.String.amount), GetString(Resource.String.percentage)}, (object sender, DialogClickEventArgs e) => {
						AskForOrderDiscount(e.Which == 1 ? DiscountType.Percent : DiscountType.Amount);
					});

					builder.SetNegativeButton(GetString(Resource.String.cancel), delegate { });
					builder.SetCancelable(false);
					var alertDiscount = builder.Create();
					alertDiscount.Show();
				}

				return true;
			}
			else if (item.ItemId == Resource.Id.cytazoaddItemEditing_optionsmenu_comments)
			{
				RecordGAEvent("menu option Add Comment");
				ShowCommentsDialog();
				return true;
			}
			else if (item.ItemId == Resource.Id.cytazoitemaediting_showall)
			{
				RecordGAEvent("menu option what to view");
				// Flips between All and Selected and gives the adapter the matching list; Selected
				// builds a new filtered copy each time.
				whatToViewInList = whatToViewInList == WhatToViewInList.All ? WhatToViewInList.Selected : WhatToViewInList.All;

				List<Line> origin = whatToViewInList == WhatToViewInList.All ? lines : lines.Where(x => x.OrderDetail != null).ToList();
				adapter.Lines = origin;
				adapter.NotifyDataSetChanged();
				return true;
			}
			else if (item.ItemId == Resource.Id.cytazoaddItemEditing_optionsmenu_send_email)
			{
				RecordGAEvent("menu option Send by email");
				PdfHelper.SendOrderByEmail(order, this);
				return true;
			}

			return base.OnOptionsItemSelected(item);
		}

		// Percentages are stored as fractions: entering 10 stores 0.10, and reopening shows 0.10 *
		// 100 = 10. An amount larger than OrderTotalCost is refused, for example 100 against an 80
		// total. A second dialog then takes a discount comment.
		void AskForOrderDiscount(DiscountType type)
		{
			AlertDialog.Builder builder = new AlertDialog.Builder(this);
			builder.SetMessage(string.Format(GetString(Resource.String.add_value), type.ToString(this)));
			builder.SetTitle(GetString(Resource.String.add_discount));

			EditText edit = new EditText(this);

			if (order.DiscountAmount > 0)
			{
				edit.Text = (type == DiscountType.Percent ? order.DiscountAmount * 100 : order.DiscountAmount).ToString();
				edit.SetSelectAllOnFocus(true);
				edit.SelectAll();
			}
			edit.InputType = Android.Text.InputTypes.NumberFlagDecimal;

			builder.SetView(edit);

			builder.SetPositiveButton(GetString(Resource.String.ok), (sender1, e1) => {
				var text = edit.Text;
				try
				{
					// Convert.ToSingle follows the current culture; text that does not parse
					// throws, and the catch ends the handler without changing the order.
					float value = Convert.ToSingle(text);
					if (type == DiscountType.Percent)
					{
						order.DiscountAmount = value / 100.0f;
						order.DiscountType = DiscountType.Percent;
					}
					else
					{
						if (value > order.OrderTotalCost())
						{
							this.DisplayDialog(GetString(Resource.String.warning2), GetString(Resource.String.discount_more_than_total));
							return;
						}

						// Amount and type are assigned here, before the comment dialog; Save and
						// UpdateUI run only when that dialog's OK is pressed.
						order.DiscountAmount = value;
						order.DiscountType = DiscountType.Amount;
					}

					AlertDialog.Builder builder2 = new AlertDialog.Builder(this);
					builder2.SetMessage(GetString(Resource.String.add_discount_comments));
					builder2.SetTitle(GetString(Resource.String.add_discount_comments));

					EditText edit2 = new EditText(this);

					edit2.Text = order.DiscountComment ?? string.Empty;

					builder2.SetView(edit2);

					builder2.SetPositiveButton(GetString(Resource.String.ok), (sender2, e12) => {
						var discountComment = edit2.Text;
						order.DiscountComment = discountComment;
						order.Save();

						UpdateUI();
					});

					builder2.SetNegativeButton(GetString(Resource.String.cancel), delegate {
					});

					builder2.SetCancelable(false);
					var alertDiscount2 = builder2.Create();
					alertDiscount2.Show();
					alertDiscount2.Window.SetSoftInputMode(SoftInput.StateVisible | SoftInput.AdjustResize);
				}
				catch
				{
				}
			});

			builder.SetNegativeButton(GetString(Resource.String.cancel), delegate { });

			builder.SetCancelable(false);
			var alertDiscount = builder.Create();
			alertDiscount.Show();

			alertDiscount.Window.SetSoftInputMode(SoftInput.StateVisible | SoftInput.AdjustResize);
		}

		// Edits the order's PO number. A PONumberMaxLength of 0 or less means no limit; with a
		// limit of 10, a 12-character entry shows a warning and nothing is stored.
		public void GetPONumber()
		{
			AlertDialog.Builder builder = new AlertDialog.Builder(this);
			builder.SetMessage(GetString(Resource.String.enter_po_number));
			builder.SetTitle(GetString(Resource.String.po_number));

			EditText edit = new EditText(this);
			edit.Text = order.PONumber ?? string.Empty;
			builder.SetView(edit);

			builder.SetPositiveButton(GetString(Resource.String.ok), (sender12, e12) => {
				var text = edit.Text;

				if (Config.PONumberMaxLength > 0 && text.Length > Config.PONumberMaxLength)
				{
					this.DisplayDialog(GetString(Resource.String.warning2), "The PO Number allows only " + Config.PONumberMaxLength + " characters.");
					return;
				}

				order.PONumber = text;
				order.Save();

				UpdateUI();
			});

			builder.SetNegativeButton(GetString(Resource.String.cancel), delegate { });

			builder.SetCancelable(false);
			var alert = builder.Create();
			alert.Show();

			alert.Window.SetSoftInputMode(SoftInput.StateVisible | SoftInput.AdjustResize);
		}

		// Edits the free-text order comment in the shared input layout; OK copies the text into
		// order.Comments.
		private void ShowCommentsDialog()
		{
			LayoutInflater layoutInflater = LayoutInflater.From(this);
			View promptView = layoutInflater.Inflate(Resource.Layout.input_text_layout, null);

			AlertDialog.Builder alertDialogBuilder = new AlertDialog.Builder(this);
			alertDialogBuilder.SetView(promptView);

			EditText userInput = promptView.FindViewById<EditText>(Resource.Id.input_text_layout_edittext);
			userInput.Text = order.Comments;

			alertDialogBuilder.SetCancelable(false);
			alertDialogBuilder
				.SetPositiveButton(GetString(Resource.String.ok), (sender, e) => { order.Comments = userInput.Text; });

			alertDialogBuilder
				.SetNegativeButton(GetString(Resource.String.cancel), delegate { });

			var alert = alertDialogBuilder.Create();

			alert.Show();

			alert.Window.SetSoftInputMode(SoftInput.StateVisible | SoftInput.AdjustResize);
		}

		// Has three outcomes. A voided order just closes. An order with no details is deleted when
		// it was never printed and is on no route; otherwise the user is asked to void it, and Yes
		// marks it finished, voids it and saves. An order with details gets a printed id if it
		// lacks one, then closes. The ActivityState entry is removed on every closing path.
		void PreviouslyOrderedTemplateActivityLayoutDone_Click(object sender, EventArgs e)
		{
			RecordGAEvent("finish button");
			ActivityState state = ActivityState.GetState(GetType().FullName);

			if (order.Voided)
			{
				if (state != null)
					ActivityState.RemoveState(state);
				Finish ();
				return;
			}

			if (order.Details.Count == 0)
			{
				var route = RouteEx.Routes.FirstOrDefault(x => x.Order != null && x.Order.OrderId == order.OrderId);
				if (string.IsNullOrEmpty(this.order.PrintedOrderId) && route == null)
				{
					order.Delete();

					if (state != null)
						ActivityState.RemoveState(state);
					Finish ();
					return;
				}

				this.DisplayDialog(GetString(Resource.String.warning2), GetString(Resource.String.void_the_transaction), false, GetString(Resource.String.yes), GetString(Resource.String.no), (sender1, e1) =>
				{
					this.order.Finished = true;
					this.order.Void();
					order.Save();
					if (state != null)
						ActivityState.RemoveState(state);
					Finish();
				});

				return;
			}

			// The printed id is assigned only once; later Done presses keep the existing id.
			if (String.IsNullOrEmpty (this.order.PrintedOrderId)) {
				this.order.PrintedOrderId = InvoiceIdProvider.CurrentProvider ().GetId (order);
				this.order.Save ();
			}

			if (state != null)
				ActivityState.RemoveState(state);
			Finish ();
		}

		// Opens the credit section for this order, passing only the order id.
		void PreviouslyOrderedTemplateActivityLayoutAddCredit_Click(object sender, EventArgs e)
		{
			RecordGAEvent("add credit button");
			Intent intent = new Intent(this, typeof(CreditSectionActivity));
			intent.PutExtra(orderIdIntent, order.OrderId);
			this.StartActivity(intent);
		}

		// Search prompt. The query is lowercased and trimmed, then matched against product names
		// by substring or against UPC exactly, skipping products with CategoryId 0. Example: "Milk
		// " becomes "milk" and matches "Whole Milk". A match only confirms there are results; the
		// product list activity receives the query and does its own listing.
		void PreviouslyOrderedTemplateActivityLayoutSearch_Click (object sender1, EventArgs e1)
		{
			RecordGAEvent("search button");
			LayoutInflater layoutInflater = LayoutInflater.From(this);
			View promptView = layoutInflater.Inflate(Resource.Layout.input_text_layout, null);

			AlertDialog.Builder alertDialogBuilder = new AlertDialog.Builder(this);
			alertDialogBuilder.SetView(promptView);

			TextView hintView = promptView.FindViewById<TextView>(Resource.Id.input_text_layout_textviewTitle);
			hintView.Text = GetString(Resource.String.myOrders_search_by);

			EditText userInput = promptView.FindViewById<EditText>(Resource.Id.input_text_layout_edittext);
			userInput.Text = "";
			userInput.SetLines(1);
			userInput.SetMinLines(1);
			userInput.SetMaxLines(1);

			alertDialogBuilder.SetCancelable(false);
			alertDialogBuilder
				.SetPositiveButton(GetString(Resource.String.ok), (sender, e) => {
					string upper = userInput.Text.ToLowerInvariant().Trim();

					IEnumerable<Product> prods = Product.Products;

					// A client category limits the search to that category's products, the same
					// rule PrepareList uses.
					if (order.Client.CategoryId != 0) {
						prods = ClientCategoryProducts.Find (order.Client.CategoryId).Products;
					}


					var foundSome = prods.Where (x => (x.Name.ToLowerInvariant ().IndexOf (upper) != -1 || x.Upc == upper) && x.CategoryId != 0);

					if(foundSome.Count() == 0) {
						this.DisplayDialog (GetString (Resource.String.warning), GetString (Resource.String.search_not_found_msg));
						return;
					}

					Intent intent = new Intent (this, DataAccess.ActivityProvider.CreateActivity ("ProductListActivity").GetType ());
					intent.PutExtra (orderIdIntent, order.OrderId);
					intent.PutExtra ("productSearch", upper);
					intent.PutExtra ("comingFromSearch", "yes");
					this.StartActivity (intent);
				})
				.SetNegativeButton(GetString(Resource.String.cancel), delegate{});

			var alert = alertDialogBuilder.Create();
			alert.Show();

			alert.Window.SetSoftInputMode(SoftInput.StateVisible | SoftInput.AdjustResize);
		}

		void PreviouslyOrderedTemplateActivityLayoutViewCats_Click (object sender, EventArgs e)
		{
			RecordGAEvent("cats button");
			ShowCategoryActivity ();
		}

		// Blocked for locked orders. Without a lastDetail it opens categories; with one it opens
		// the product list at that detail's category and product.
		void PreviouslyOrderedTemplateActivityLayoutProd_Click(object sender, EventArgs e)
		{
			RecordGAEvent("View Products button");
			if (order.Locked())
			{
				this.DisplayDialog(GetString(Resource.String.warning2), GetString(Resource.String.cant_edit_order));
				return;
			}

			if (lastDetail == null)
			{
				ShowCategoryActivity();
			}
			else
			{
				using (Intent intent = new Intent(this, DataAccess.ActivityProvider.CreateActivity("ProductListActivity").GetType()))
				{
					intent.PutExtra("CategoryId", this.lastDetail.Product.CategoryId);
					intent.PutExtra(orderIdIntent, this.order.OrderId);
					intent.PutExtra("productId", this.lastDetail.Product.ProductId);
					this.StartActivity(intent);
				}
			}
		}

		void ShowCategoryActivity()
		{
			using (Intent intent = new Intent (this, DataAccess.ActivityProvider.CreateActivity ("CategoriesActivity").GetType ())) {
				intent.PutExtra (orderIdIntent, this.order.OrderId);
				this.StartActivity (intent);
			}
		}

		// Stamps the order with the last known location on every start. An ActivityState entry is
		// added only when none exists, storing the order id and the lastDetail id, or "0" when
		// there is none; an existing entry is left unchanged.
		protected override void OnStart()
		{
			base.OnStart ();
			if (order == null) {
				return;
			}

			if (order != null) {
				order.Latitude = DataAccess.LastLatitude;
				order.Longitude = DataAccess.LastLongitude;
			}

			ActivityState activityState = ActivityState.GetState (GetType ().FullName);

			if (activityState == null) {
				activityState = new ActivityState ();
				activityState.ActivityType = GetType ().FullName;
				activityState.State [orderIdIntent] = order.OrderId.ToString ();

				if (lastDetail != null) {
					activityState.State [lastDetailIdIntent] = lastDetail.OrderDetailId.ToString ();
				} else {
					activityState.State [lastDetailIdIntent] = "0";
				}

				ActivityState.AddState (activityState);
			}				
		}

		// A finished order disables all five buttons, Done included. RefreshList then rebuilds the
		// lines from the order, so details changed in child activities show on return.
		protected override void OnResume()
		{
			base.OnResume();

			if (order.Finished)
			{
				PreviouslyOrderedTemplateActivityLayoutAddCredit.Enabled = PreviouslyOrderedTemplateActivityLayoutDone.Enabled = 
					PreviouslyOrderedTemplateActivityLayoutSearch.Enabled = PreviouslyOrderedTemplateActivityLayoutViewCats.Enabled = 
					PreviouslyOrderedTemplateActivityLayoutProd.Enabled = false;
			}
			
			RefreshList ();

			LoadNextActivity ();
		}


		// On Back, an order that has no details, is not voided, was never printed and is on no
		// route is deleted, using the same conditions as Done but without the void prompt. The
		// ActivityState entry is then removed.
		public override bool OnKeyDown(Keycode keyCode, KeyEvent e)
		{
			if (keyCode == Keycode.Back)
			{
				if (order.Details.Count == 0 && !order.Voided && string.IsNullOrEmpty(order.PrintedOrderId) && !RouteEx.Routes.Any(x => x.Order != null && x.Order.OrderId == order.OrderId))  {
					order.Delete ();
				} 

				ActivityState activityState = ActivityState.GetState (GetType ().FullName);
				if (activityState != null) {
					ActivityState.RemoveState (activityState);
				}
			}

			return base.OnKeyDown(keyCode, e);
		}

		// A lastDetail extra above 0 rebuilds the list, then highlights that detail's row and
		// scrolls to it; a missing or zero extra leaves lastDetail as it was.
		protected override void OnNewIntent(Intent newIntent) 
		{
			base.OnNewIntent(newIntent);

			int lastOrderDetailId = 0;
			if (newIntent.Extras != null && newIntent.Extras.Get (lastDetailIdIntent) != null) {
				lastOrderDetailId = Convert.ToInt32 (newIntent.Extras.Get (lastDetailIdIntent).ToString ());
			}

			if (lastOrderDetailId > 0)
			{
				RefreshList ();

				lastDetail = order.Details.FirstOrDefault(x => x.OrderDetailId == lastOrderDetailId);
				if (lastDetail != null) {
					SetViewToCurrentDetail (adapter.Lines, lastDetail);
				}
			}
		}

		// Rebuilds the template and gives the adapter either `lines` itself or a fresh filtered
		// copy, matching the current view mode.
		public void RefreshList()
		{
			PrepareList();

			List<Line> origin = whatToViewInList == WhatToViewInList.All ? lines : lines.Where(x => x.OrderDetail != null).ToList();
			adapter.Lines = origin;
			adapter.NotifyDataSetChanged();
		}

		// Unhooks the click handlers, disposes the view and adapter wrappers and nulls the fields,
		// then stamps EndDate once: only while it is still DateTime.MinValue.
		protected override void OnDestroy()
		{
			base.OnDestroy();

			if (PreviouslyOrderedTemplateActivityLayoutProd != null)
			{
				PreviouslyOrderedTemplateActivityLayoutProd.Click-= PreviouslyOrderedTemplateActivityLayoutProd_Click;
				PreviouslyOrderedTemplateActivityLayoutProd.Dispose();
			}
			PreviouslyOrderedTemplateActivityLayoutProd = null;

			if (PreviouslyOrderedTemplateActivityLayoutViewCats != null)
			{
				PreviouslyOrderedTemplateActivityLayoutViewCats.Click -= PreviouslyOrderedTemplateActivityLayoutViewCats_Click;
				PreviouslyOrderedTemplateActivityLayoutViewCats.Dispose();
			}
			PreviouslyOrderedTemplateActivityLayoutViewCats = null;

			if (PreviouslyOrderedTemplateActivityLayoutSearch != null)
			{
				PreviouslyOrderedTemplateActivityLayoutSearch.Click -= PreviouslyOrderedTemplateActivityLayoutSearch_Click;
				PreviouslyOrderedTemplateActivityLayoutSearch.Dispose();
			}
			PreviouslyOrderedTemplateActivityLayoutSearch = null;

			if (PreviouslyOrderedTemplateActivityLayoutAddCredit != null)
			{
				PreviouslyOrderedTemplateActivityLayoutAddCredit.Click -= PreviouslyOrderedTemplateActivityLayoutAddCredit_Click;
				PreviouslyOrderedTemplateActivityLayoutAddCredit.Dispose();
			}
			PreviouslyOrderedTemplateActivityLayoutAddCredit = null;

			if (PreviouslyOrderedTemplateActivityLayoutDone != null)
			{
				PreviouslyOrderedTemplateActivityLayoutDone.Click -= PreviouslyOrderedTemplateActivityLayoutDone_Click;
				PreviouslyOrderedTemplateActivityLayoutDone.Dispose();
			}
			PreviouslyOrderedTemplateActivityLayoutDone = null;

			if (listView != null)
				listView.Dispose();
			listView = null;

			if (clientName != null)
				clientName.Dispose();
			clientName = null;

			if (linesNumber != null)
				linesNumber.Dispose();
			linesNumber = null;

			if (qty != null)
				qty.Dispose();
			qty = null;

			if (textView1 != null)
				textView1.Dispose();
			textView1 = null;

			if (textView2 != null)
				textView2.Dispose();
			textView2 = null;

			if (textView3 != null)
				textView3.Dispose();
			textView3 = null;

			if (adapter != null)
				adapter.Dispose();
			adapter = null;

			if (offers != null)
				offers.Clear();
			offers = null;

			if (lines != null)
				lines.Clear();
			lines = null;

			if (order.EndDate == DateTime.MinValue)
			{
				order.EndDate = DateTime.Now;
				order.Save();
			}
		}

		public override void OnDecodeData(object sender, EventArgs e)
		{
		}

		// Finds the row holding the given detail by OrderDetailId in the list being shown. When
		// found, it records the row as currentPosition, reattaches the adapter, scrolls to the row
		// and redraws. When not found, nothing changes.
		void SetViewToCurrentDetail(List<Line> source, OrderDetail detail)
		{
			if (detail == null || source == null || source.Count == 0)
			{
				return;
			}

			int currentIndex = -1;
			for (int i = 0; i < source.Count; ++i)
			{
				if (source[i].OrderDetail != null && source[i].OrderDetail.OrderDetailId == detail.OrderDetailId)
				{
					currentIndex = i;
					break;
				}
			}

			if (currentIndex != -1)
			{
				currentPosition = currentIndex;
				listView.Adapter = adapter;
				listView.SetSelection(currentIndex);
				adapter.NotifyDataSetChanged();
			}
		}

		#region Adapters
		// Draws template rows from Lines and reads the activity's order, isDelivery and
		// currentPosition. Its click handlers open dialogs that end in SetQtyFromDialog.
		class ListAdapter : BaseAdapter
		{
			public List<Line> Lines { get; set; }
			public Order Order { get; set; }

			CytazoTemplateActivity activity;

			public ListAdapter(CytazoTemplateActivity context, List<Line> productWithInventoryList)
			{
				Lines = productWithInventoryList;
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

			/// <summary>
			/// Reuses convertView when given. Each row's three clickable views share one T tag that
			/// holds the line, the row's views and the position, so the handlers can update the row
			/// in place.
			/// </summary>
			public override View GetView(int position, View convertView, ViewGroup parent)
			{
				bool insert = convertView == null;
				int resource = 0;

				resource = Resource.Layout.CytazoTemplateItem;

				View view = convertView ?? activity.LayoutInflater.Inflate(resource, parent, false);

				var productNameButton = view.FindViewById<TextView>(Resource.Id.cytazoItemLayoutButtonName);
				var lastOrderedDate = view.FindViewById<TextView>(Resource.Id.cytazoItemLayoutlastOrderDate);
				var lastOrderedQty = view.FindViewById<TextView>(Resource.Id.cytazoItemLayoutlastOrderQty);
				var lastOrderedPrice = view.FindViewById<TextView>(Resource.Id.cytazoItemLayoutlastOrderPrice);
				var perWeekValue = view.FindViewById<TextView>(Resource.Id.cytazoItemLayoutlastOrderPerWeek);
				var price = view.FindViewById<TextView>(Resource.Id.cytazoItemLayoutPrice);

				var orderText = view.FindViewById<Button>(Resource.Id.cytazoItemLayoutorderedTextView);
				var addButton = view.FindViewById<Button>(Resource.Id.cytazoItemLayoutAddButton);

				var onHandAndUnits = view.FindViewById<TextView>(Resource.Id.cytazoItemLayoutOnHandText);

				var line = Lines[position];

				var t = new T() { Line = line, Ordered = orderText, OnHand = onHandAndUnits, InitialQty =  lastOrderedDate, Position = position };
				orderText.Tag = t;
				productNameButton.Tag = t;
				addButton.Tag = t;

				if (Order.Locked())
				{
					orderText.Enabled = false;
				}

				productNameButton.Text = line.Product.Name;

				// A recycled view still carries handlers from its last binding; removing them
				// before re-adding keeps each click firing once.
				if (!insert)
				{
					orderText.Click -= orderedTextboxHandleClick;
					productNameButton.Click -= ProductNameClickedHandler;
					addButton.Click -= AddQtyButtonClicked;
				}

				// The on-hand count turns red at zero or below.
				onHandAndUnits.Text = "OH: " + line.Product.CurrentInventory;
				if (line.Product.CurrentInventory <= 0)
				{
					onHandAndUnits.SetTextColor(Android.Graphics.Color.Red);
				}
				else
				{
					onHandAndUnits.SetTextColor(new Android.Graphics.Color(1, 124, 186));
				}

				if (Order.Locked())
				{
					orderText.Enabled = false;
				}

				// Placeholder and unmatched-detail lines have no history, so those columns are
				// blanked. lastOrderedQty is null-checked because the layout may not contain it.
				if (line.NewProduct)
				{
					lastOrderedDate.Text = string.Empty;
					if (lastOrderedQty != null)
						lastOrderedQty.Text = string.Empty;
					lastOrderedPrice.Text = string.Empty;
					perWeekValue.Text = string.Empty;
				}
				else
				{
					lastOrderedDate.Text = "Date: " + line.PreviousOrderedDate;
					if (lastOrderedQty != null)
						lastOrderedQty.Text = "Qty: " + line.PreviousOrderedQty.ToString();
					lastOrderedPrice.Text = "L. Price: " + line.PreviousOrderedPrice.ToString("C");
					perWeekValue.Text = "Per week: " + line.PerWeek.ToString();
				}

				// Credit details show their price negated, for example 3.00 is displayed as the
				// "C" format of -3.00.
				if (line.OrderDetail != null && line.OrderDetail.IsCredit)
				{	
					price.Text = "Price:" + (line.CurrentPrice * -1).ToString("C");	
				}
				else
				{					
					price.Text = "Price:" + line.CurrentPrice.ToString("C");
				}

				if (line.IsPriceFromSpecial)
				{
					price.SetTextColor(Android.Graphics.Color.Green);
				}
				else
				{
					price.SetTextColor(new Android.Graphics.Color(1, 124, 186));
				}

				if (line.OrderDetail != null)
				{
					orderText.Text = line.OrderDetail.Qty.ToString();
				}
				else
				{
					orderText.Text = "+";
				}

				productNameButton.Click += ProductNameClickedHandler;
				orderText.Click += orderedTextboxHandleClick;
				addButton.Click += AddQtyButtonClicked;

				var order = activity.order;

				if (order.Dexed || order.Voided || order.Finished)
				{
					orderText.Enabled = false;
				}

				// On credit orders the quantity column shows whether the detail is a dump
				// (Damaged) or a return.
				if (order.OrderType == OrderType.Credit && line.OrderDetail != null && lastOrderedQty != null)
				{
					lastOrderedQty.Text = line.OrderDetail.Damaged ? "Dump" : "Return";
				}

				lastOrderedDate.SetTextColor(new Android.Graphics.Color(1, 124, 186));

				// Layouts without a quantity view reuse the date view to show the ordered quantity
				// of the detail.
				if (lastOrderedQty == null && line.OrderDetail != null)
				{
					lastOrderedDate.Text = "Qty Ordered: " + line.OrderDetail.Ordered;
					if (line.OrderDetail.Ordered != line.OrderDetail.Qty)
					{
						lastOrderedDate.SetTextColor(Android.Graphics.Color.Red);
					}
				}

				// Credit rows get one shared colour on every text view, price included, which
				// replaces the special-price green; other rows reset every text view except the
				// price.
				if (line.OrderDetail != null && line.OrderDetail.IsCredit)
				{
					Android.Graphics.Color color = new Android.Graphics.Color(255, 187, 0);
					if (productNameButton != null)
						productNameButton.SetTextColor(color);
					if (lastOrderedDate != null)
						lastOrderedDate.SetTextColor(color);
					if (lastOrderedQty != null)
						lastOrderedQty.SetTextColor(color);
					if (lastOrderedPrice != null)
						lastOrderedPrice.SetTextColor(color);
					if (perWeekValue != null)
						perWeekValue.SetTextColor(color);
					if (price != null)
						price.SetTextColor(color);
					if (onHandAndUnits != null)
						onHandAndUnits.SetTextColor(color);
				}
				else
				{
					Android.Graphics.Color color = new Android.Graphics.Color(1, 124, 186);
					if (productNameButton != null)
						productNameButton.SetTextColor(color);
					if (lastOrderedDate != null)
						lastOrderedDate.SetTextColor(color);
					if (lastOrderedQty != null)
						lastOrderedQty.SetTextColor(color);
					if (lastOrderedPrice != null)
						lastOrderedPrice.SetTextColor(color);
					if (perWeekValue != null)
						perWeekValue.SetTextColor(color);
				}

				// With delivery scanning on a delivery order, the quantity button is green once
				// verified and gray otherwise. With scanning off, the row at currentPosition is
				// highlighted. Scanning on but not a delivery leaves the backgrounds untouched.
				if (Config.DeliveryScanning && activity.isDelivery)
				{
					if (line.OrderDetail != null && line.OrderDetail.DeliveryScanningChecked)
					{
						orderText.SetBackgroundColor(Android.Graphics.Color.ForestGreen);
					}
					else
					{
						orderText.SetBackgroundColor(Android.Graphics.Color.LightGray);
					}
				}
				else if (!Config.DeliveryScanning)
				{
					if (activity.currentPosition != -1 && activity.currentPosition == position)
						view.SetBackgroundColor(Config.BlueColor);
					else
						view.SetBackgroundColor(Android.Graphics.Color.White);
				}

                return view;
			}

			/// <summary>
			/// Opens an empty "Add Qty" dialog; the number entered is added to the current quantity
			/// by SetQtyFromDialog rather than replacing it.
			/// </summary>
			void AddQtyButtonClicked(object sender, EventArgs e)
			{
				activity.RecordGAEvent("Add qty button");
				var button = sender as Button;

				var t = button.Tag as T;
				AlertDialog.Builder builder = new AlertDialog.Builder(this.activity);
				builder.SetMessage(t.Line.Product.Name);
				builder.SetTitle("Add Qty");

				var edit = new EditText(activity);
				edit.Tag = button.Tag;

				if (t != null && t.Line.OrderDetail != null)
				{
					edit.Text = "";
					edit.SetSelectAllOnFocus(true);
				}

				edit.InputType = Android.Text.InputTypes.NumberFlagDecimal;

				builder.SetView(edit);

				builder.SetPositiveButton("Add", (sender1, e1) => {
					SetQtyFromDialog(edit, true);
				});

				builder.SetNegativeButton(activity.GetString(Resource.String.cancel), (sender1, e1) => {
				});

				builder.SetCancelable(false);
				var alert = builder.Create();
				alert.Show();

				alert.Window.SetSoftInputMode(SoftInput.StateVisible | SoftInput.AdjustResize);
			}

			/// <summary>
			/// Blocked for locked orders. A line with a detail opens the item editor for that
			/// detail, and one without opens it for the product. On a delivery order with scanning
			/// on, a detail whose product has a UPC must be verified first.
			/// </summary>
			void ProductNameClickedHandler(object sender, EventArgs e)
			{
				activity.RecordGAEvent("Product name button");
				if (activity.order.Locked())
				{
					this.activity.DisplayDialog(this.activity.GetString(Resource.String.warning2), this.activity.GetString(Resource.String.cant_edit_order));
					return;
				}

				var button = sender as TextView;
				var t = button.Tag as T;

				if (t.Line.OrderDetail != null)
				{
					if (Config.DeliveryScanning && activity.isDelivery && !string.IsNullOrEmpty(t.Line.Product.Upc) && !t.Line.OrderDetail.DeliveryScanningChecked)
					{
						activity.DisplayDialog(activity.GetString(Resource.String.warning), activity.GetString(Resource.String.delivery_scanning_first));
						return;
					}

					var type = DataAccess.ActivityProvider.CreateActivity("AddItemActivity").GetType();
					var intent = new Intent(this.activity, type);
					intent.PutExtra("orderDetail", t.Line.OrderDetail.OrderDetailId);
					intent.PutExtra(orderIdIntent, this.activity.order.OrderId);
					this.activity.StartActivity(intent);
				}
				else
				{
					var type = DataAccess.ActivityProvider.CreateActivity("AddItemActivity").GetType();
					var intent = new Intent(this.activity, type);
					intent.PutExtra("productId", t.Line.Product.ProductId);
					intent.PutExtra(orderIdIntent, this.activity.order.OrderId);
					this.activity.StartActivity(intent);
				}
			}

			/// <summary>
			/// On a delivery order with scanning on, a detail that is unverified or has quantity 0,
			/// and whose product has a UPC, goes to UPC verification instead. Otherwise a "Set Qty"
			/// dialog opens with the current quantity and the row is highlighted.
			/// </summary>
			void orderedTextboxHandleClick(object sender, EventArgs e)
			{
				activity.RecordGAEvent("Set qty button");
				var button = sender as Button;
				var t = button.Tag as T;

				if (Config.DeliveryScanning && activity.isDelivery && t.Line.OrderDetail != null)
				{
					if (!t.Line.OrderDetail.DeliveryScanningChecked || t.Line.OrderDetail.Qty == 0)
					{
						if (!string.IsNullOrEmpty(t.Line.Product.Upc))
						{
							VisitDetail(t.Line.OrderDetail);
							return; 
						}
					}
				}

				AlertDialog.Builder builder = new AlertDialog.Builder(this.activity);
				builder.SetMessage(t.Line.Product.Name);
				builder.SetTitle("Set Qty");

				var edit = new EditText(activity);
				edit.Tag = button.Tag;

				if (t != null && t.Line.OrderDetail != null)
				{
					edit.Text = t.Line.OrderDetail.Qty.ToString();
					edit.SetSelectAllOnFocus(true);
				}

				edit.InputType = Android.Text.InputTypes.NumberFlagDecimal;

				builder.SetView(edit);

				builder.SetPositiveButton("Set", (sender1, e1) => {
					SetQtyFromDialog(edit);
				});

				builder.SetNegativeButton(activity.GetString(Resource.String.cancel), (sender1, e1) => {
					
				});

				activity.currentPosition = t.Position;
				NotifyDataSetChanged();
				builder.SetCancelable(false);
				var alert = builder.Create();
				alert.Show();

				alert.Window.SetSoftInputMode(SoftInput.StateVisible | SoftInput.AdjustResize);
			}

			/// <summary>
			/// Applies a dialog entry to the row's detail. Empty text deletes the detail. In add
			/// mode, 0 is ignored and any other value is added to the current quantity. A final 0
			/// deletes the detail. A new value creates or changes the detail, checks inventory and
			/// adjusts it through UpdateInventory. Afterwards the row's views are updated in place,
			/// and deletions trigger a full RefreshList.
			/// </summary>
			void SetQtyFromDialog(object sender, bool adding = false)
			{
				var editText = sender as EditText;
				var t = editText.Tag as T;

				bool refreshData = false;

				// A locked order accepts no quantity changes, and the dialog closes with no
				// message.
				if (Order.Locked())
				{
					return;
				}

				if (editText.Text.Length > 0)
				{
					float value;

					// TryParse uses the current culture, so the decimal separator follows device
					// settings.
					if (!float.TryParse(editText.Text, out value))
					{
						this.activity.DisplayDialog(this.activity.GetString(Resource.String.error_title), this.activity.GetString(Resource.String.enter_numeric_qty));
						return;
					}

					if (value == 0 && adding)
					{
						return;
					}

					// Add mode: with 3 already on the detail, entering 2 gives a value of 5.
					if (adding && t.Line.OrderDetail != null)
					{
						value += t.Line.OrderDetail.Qty;
					}

					if (value == 0)
					{
						if (t.Line.OrderDetail != null)
						{
							activity.order.DeleteDetail(t.Line.OrderDetail, harvest: true);
							t.Line.OrderDetail = null;
							activity.order.Save();
							activity.Changed = true;
							refreshData = true;

							activity.DisplayDialog(this.activity.GetString(Resource.String.item_removed), this.activity.GetString(Resource.String.message_item_deleted));
						}
					}
					else
					{
						// Any nonzero entry marks the detail as delivery-verified; when the
						// quantity is unchanged, the save happens here because the change branch
						// below will not run.
						if (Config.DeliveryScanning && activity.isDelivery && t.Line.OrderDetail != null)
						{
							t.Line.OrderDetail.DeliveryScanningChecked = true;

							if (t.Line.OrderDetail.Qty == value)
							{
								activity.order.Save();
							}
						}

						if (t.Line.OrderDetail == null)
						{
							if (Config.TrackInventory && activity.order.OrderType == OrderType.Order)
							{
								// Without negative inventory allowed, the entry is cut to what is
								// on hand: with 3 on hand, entering 5 shows a warning and
								// continues with 3. When on-hand is negative, the floor below
								// turns the value to 0.
								if (t.Line.Product.CurrentInventory < value && !Config.CanGoBelow0)
								{
									this.activity.DisplayDialog(this.activity.GetString(Resource.String.warning2), string.Format(this.activity.GetString(Resource.String.cant_have_negative_inventory), t.Line.Product.Name));
									if (t.Line.Product.CurrentInventory > 0)
									{
										editText.Text = t.Line.Product.CurrentInventory.ToString();
									}
									else
									{
										editText.Text = string.Empty;
									}

									value = t.Line.Product.CurrentInventory;
								}

								if (value < 0)
									value = 0;

								t.Line.Product.UpdateInventory(value, null, -1);
							}
							else if (activity.order.OrderType == OrderType.Order)
							{
								t.Line.Product.UpdateInventory(value, null, -1);
							}

							// The clamp can leave 0, in which case no detail is created. A new
							// detail takes the line's current price as both its price and its
							// expected price.
							if (value > 0)
							{
								t.Line.OrderDetail = new OrderDetail(t.Line.Product, value)
								{
									Price = t.Line.CurrentPrice,
									ExpectedPrice = t.Line.CurrentPrice,
								};

								activity.order.AddDetail(t.Line.OrderDetail);
								activity.Changed = true;
								activity.order.Save();
							}
						}
						else if (t.Line.OrderDetail.Qty != value)
						{
							if (activity.order.OrderType == OrderType.Order)
							{

								// Stock available to this detail is on-hand plus what it already
								// holds: with 2 on hand and 4 on the detail, up to 6 is allowed.
								// An entry of 8 is cut to 6, and UpdateInventory receives 4 - 6 =
								// -2 with 1.
								float totalQty = t.Line.Product.CurrentInventory + t.Line.OrderDetail.Qty;
								if (Config.TrackInventory && totalQty < value && !Config.CanGoBelow0)
								{
									this.activity.DisplayDialog(this.activity.GetString(Resource.String.warning2), string.Format(this.activity.GetString(Resource.String.cant_have_negative_inventory), t.Line.Product.Name));
									editText.Text = totalQty.ToString();
									value = totalQty;
								}

								t.Line.Product.UpdateInventory(t.Line.OrderDetail.Qty - value, null, 1);
							}

							// Non-damaged credit details pass the old-minus-new difference to
							// UpdateInventory with -1; damaged ones leave inventory alone.
							if (activity.order.OrderType == OrderType.Credit && !t.Line.OrderDetail.Damaged)
							{
								t.Line.Product.UpdateInventory(t.Line.OrderDetail.Qty - value, null, -1);
							}

							t.Line.OrderDetail.Qty = value;
							activity.Changed = true;
							activity.order.Save();
						}
					}
				}
				else if (t.Line.OrderDetail != null)
				{
					activity.order.DeleteDetail(t.Line.OrderDetail, harvest: true);
					t.Line.OrderDetail = null;
					activity.order.Save();
					activity.Changed = true;
					refreshData = true;
				}

				// The row's views are patched directly through the tag, so the change shows
				// without waiting for the list to redraw.
				t.OnHand.Text = "OH: " + t.Line.Product.CurrentInventory;
				if (t.Line.Product.CurrentInventory < 0)
				{
					t.OnHand.SetTextColor(Android.Graphics.Color.Red);
				}

				if (t.Line.OrderDetail != null)
				{
					t.Ordered.Text = t.Line.OrderDetail.Qty.ToString();
				}
				else
				{
					t.Ordered.Text = "+";
				}

				if (t.Line.Product.CurrentInventory <= 0)
				{
					t.OnHand.SetTextColor(Android.Graphics.Color.Red);
				}
				else
				{
					t.OnHand.SetTextColor(new Android.Graphics.Color(1, 124, 186));
				}

				if (t.Line.OrderDetail != null)
				{
					if (t.Line.OrderDetail.Ordered > t.Line.OrderDetail.Qty)
					{
						t.InitialQty.SetTextColor(Android.Graphics.Color.Red);
					}
					else
					{
						t.InitialQty.SetTextColor(new Android.Graphics.Color(1, 124, 186));
					}
				}

				// Makes OnPrepareOptionsMenu run again so the menu reflects the new order state.
				activity.InvalidateOptionsMenu();

				if (refreshData)
				{
					activity.RefreshList();
				}
			}

			/// <summary>
			/// Delivery check for one detail. The user either types the last four digits of the
			/// product's UPC or ticks "No Product On Truck", which sets the quantity to 0. Example:
			/// with UPC "012345678905", entering "8905" passes and "1234" is rejected. Either way
			/// the detail is marked verified, saved and the list is rebuilt.
			/// </summary>
			void VisitDetail(OrderDetail detail)
			{
				AlertDialog.Builder builder = new AlertDialog.Builder(activity);

				LinearLayout layout = new LinearLayout(activity);
				layout.Orientation = Orientation.Vertical;

				EditText edit1 = new EditText(activity);
				CheckBox checkBox = new CheckBox(activity);
				TextView text = new TextView(activity);

				builder.SetMessage("");
				builder.SetTitle(detail.Product.Name);

				edit1.InputType = InputTypes.ClassNumber;
				edit1.SetSelectAllOnFocus(true);
				edit1.Hint = "Enter Last 4 Digits of UPC";

				checkBox.Text = "No Product On Truck";

				// An already verified detail opens with the box ticked.
				if (detail.DeliveryScanningChecked)
				{
					checkBox.Checked = true;
				}

				layout.AddView(edit1);
				layout.AddView(checkBox);
				layout.AddView(text);

				builder.SetView(layout);

				builder.SetPositiveButton(activity.GetString(Resource.String.ok), (sender1, e1) => {
					if (checkBox.Checked)
						detail.Qty = 0;
					else
					{
						var upc = edit1.Text;

						if (upc.Length != 4)
						{
							activity.DisplayDialog(activity.GetString(Resource.String.warning2), activity.GetString(Resource.String.enter_last_4_digits));
							return;
						}

						if (!detail.Product.Upc.EndsWith(upc))
						{
							activity.DisplayDialog(activity.GetString(Resource.String.warning2), activity.GetString(Resource.String.not_valid_last_4_digits));
							return;
						}
					}

					detail.DeliveryScanningChecked = true;
					Order.Save();

					activity.RefreshList();
				});

				builder.SetNegativeButton(activity.GetString(Resource.String.cancel), (sender1, e1) => {

				});

				builder.SetCancelable(false);
				var alert = builder.Create();
				alert.Show();

				alert.Window.SetSoftInputMode(SoftInput.StateVisible | SoftInput.AdjustResize);
			}

		}

		// Row tag shared by a row's clickable views; it derives from Java.Lang.Object because an
		// Android view's Tag must be a Java object. Position is the row index at bind time and
		// feeds currentPosition.
		class T : Java.Lang.Object
		{
			public Line Line { get; set; }
			public TextView OnHand { get; set; }
			public TextView InitialQty { get; set; }
			public Button Ordered { get; set; }
			public int Position { get; set; }
		}

        #endregion
    }
}
