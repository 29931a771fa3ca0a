/*
 * Shows one order's daily par-level lines for a client department as an editable list, where the
 * user sets new par levels, counts and sold quantities that become order details. OnCreate finds
 * the order from the intent, and Refresh rebuilds the shared lines list from today's par levels
 * plus the order's details, sorts it and binds a new ListAdapter. The adapter's click handlers
 * edit par levels and order details in place, save the order, and call back into the activity for
 * totals and for a full Refresh when a related item is added or a detail disappears.
 * FinalizeOrder, from the back key or the done button, writes the quantities back to the par
 * levels, saves them and closes the activity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using DrameTia;
using Plugin.Media;

namespace CalbeRix
{
	/// <summary>
	/// Launched through the custom intent action with an orderId extra; SingleTop routes returns
	/// from the category, product list and sales history screens to OnNewIntent instead of creating
	/// a new instance.
	/// </summary>
	[Activity(Label = "Order Template", MainLauncher = false, LaunchMode = Android.Content.PM.LaunchMode.SingleTop)]
	[IntentFilter(new[] { "elmetro.templateByDepartment" }, Categories = new[] { "android.intent.category.DEFAULT" })]
	public class TemplateByDepartmentActivity : ElmetroActivity
	{
		Button prodButton;
		Button catsButton;
		Button delButton;
		Button searchButton;
		Button doneButton;
		TextView clientName;
		TextView departmentName;
		TextView linesTV;
		TextView shipDateTV;
		TextView  subtotalTV;
		TextView discountTV;
		TextView  taxTV;
		TextView totalTV;
		ListView listview;
		// Row index to highlight and scroll to on Refresh; -1 means no row has been picked.
		int currentPosition = -1;
		Order order;
		ClientDepartment department;
		// Checkbox state per row, parallel to lines by index; SyncWithOrder recreates it on every
		// Refresh, so selections are cleared whenever the list is rebuilt.
		bool[] selected;
		// The row whose CurrentFocus flag is set; SetPreviousLine keeps at most one row flagged
		// through this field.
		DailyParLevelLine previous;
		// Product id passed back in the lastProduct extra; ProdButton_Click reopens the product
		// list at that product's category, and 0 means there is none.
		int lastProductId;

		ListAdapter adapter;

		// Key used both for intent extras and for the saved ActivityState entry.
		const string orderIdIntent = "orderId";

		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
			InitializeActivity();

			// Stays 0 when the extra is absent, and Order.Orders is then searched for an order
			// with id 0.
			int orderId = 0;
			if (Intent.Extras != null && Intent.Extras.Get(orderIdIntent) != null)
			{

			   orderId = Convert.ToInt32(Intent.Extras.Get(orderIdIntent).ToString());
			}

			order = Order.Orders.FirstOrDefault(x => x.OrderId == orderId);
			// Without an order nothing can be shown; OnStart also returns early when order is
			// null, so the closing activity does no further work.
			if (order == null)
			{
				string message = "Not found order in Order Template";

			   Logger.CreateLog(message);
								 
				GoToPreviousActivity();
				return;
			}

			department = ClientDepartment.Departments.FirstOrDefault(x => x.UniqueId == order.DepartmentUniqueId);

			// InitializeActivity must already have run so the views found there are not null.
			clientName.Text = GetString(Resource.String.client_with_colon) + order.Client.ClientName;
			departmentName.Text = GetString(Resource.String.departmentnolabel) + department.Name;
			Refresh();
		}


		void InitializeActivity()
		{
			SetContentView(Resource.Layout.TemplateByDepartment);

			prodButton = FindViewById<Button>(Resource.Id.certainProductsButton);
			catsButton = FindViewById<Button>(Resource.Id.catsButton);
			delButton = FindViewById<Button>(Resource.Id.deleteButon);
			searchButton = FindViewById<Button>(Resource.Id.searchButon);
			doneButton = FindViewById<Button>(Resource.Id.doneButton);
			clientName = FindViewById<TextView>(Resource.Id.clientName);
			departmentName = FindViewById<TextView>(Resource.Id.depName);
			linesTV = FindViewById<TextView>(Resource.Id.linesText);
			shipDateTV = FindViewById<TextView>(Resource.Id.shipDateText);
			subtotalTV = FindViewById<TextView>(Resource.Id.subtotalText);
			discountTV = FindViewById<TextView>(Resource.Id.discText);
			taxTV = FindViewById<TextView>(Resource.Id.taxText);
			totalTV = FindViewById<TextView>(Resource.Id.totalPlainText);
			listview = FindViewById<ListView>(Resource.Id.productsListView);

			// Hides the four order totals when prices must not be shown; GetView hides each row's
			// price and subtotal for the same setting.
			if (Config.HidePriceInTransaction)
			{
				subtotalTV.Visibility = ViewStates.Gone;
				discountTV.Visibility = ViewStates.Gone;
				taxTV.Visibility = ViewStates.Gone;
				totalTV.Visibility = ViewStates.Gone;
			}

			prodButton.Click += ProdButton_Click;
			catsButton.Click += CatButton_Click;
			doneButton.Click += DoneButton_Click;
			searchButton.Click += SearchButton_Click;
			delButton.Click += DelButton_Click;
		}

		// Records the last known location on the order and, once per activity type, stores an
		// ActivityState holding the order id; FinalizeOrder and the void-order action remove that
		// state again.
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

			// The state is only added if none exists yet, so a second OnStart keeps the first
			// stored order id.
			ActivityState state = ActivityState.GetState(this.GetType().FullName);
			if (state == null)
			{
				state = new ActivityState();
				state.ActivityType = this.GetType().FullName;
				state.State[orderIdIntent] = order.OrderId.ToString();

				ActivityState.AddState(state);
			}
		}

		protected override void OnResume()
		{
			base.OnResume();
		  
			LoadNextActivity();
		}

		// Rows currently shown; PrepareList clears and refills this list, and Refresh replaces it
		// with a sorted copy that the adapter then shares.
		List<DailyParLevelLine> lines = new List<DailyParLevelLine>();

		// Rebuilds lines from the client's daily par levels for today's weekday and this
		// department, then merges in the order's details through SyncWithOrder.
		void PrepareList()
		{
			lines.Clear();

			// The ordered-items dictionary is cached on the client, so the excluded items property
			// is read only the first time this client's list is built.
			if (order.Client.OrderedDictionary == null)
			{
				List<int> exclProducts = new List<int>();
				// The property value is a comma-separated list of product ids; Convert.ToInt32
				// throws a FormatException on any entry that is not a number.
				var prop = order.Client.NonVisibleExtraProperties.FirstOrDefault(x => x != null && x.Item1.ToLowerInvariant() == "excludeditems");
				if (prop != null)
				{
					foreach (string itm in prop.Item2.Split(',').ToList())
					{
						exclProducts.Add(Convert.ToInt32(itm));
					}
				}
				order.Client.OrderedDictionary = InvoiceDetail.ClientOrderedItemsExDictionary(order.Client.ClientId, true, exclProducts);
			}

			// Par levels whose product is missing or that are deleted are skipped, and a par level
			// already in lines is not added twice.
			foreach (var par in ClientDailyParLevel.List.Where(x => x.ClientId == order.Client.ClientId && x.MatchDayOfWeek(DateTime.Now.DayOfWeek) && x.Department == order.DepartmentUniqueId))
			{
				if (par.Product == null || par.Deleted)
					continue;

				var line = lines.FirstOrDefault(x => x.ParLevel.Id == par.Id);
				if (line != null)
					continue;

				line = new DailyParLevelLine
				{
					ParLevel = par,
					Product = par.Product,
					OriginalPrice = Product.GetPriceForProduct(par.Product, order.Client, false, true),
				};

				line.Price = line.OriginalPrice;

				line.Enable = true;

				// Only the newest history entry by date for this client, product and department
				// supplies the last counted date and quantity.
				var history = ParLevelHistory.Histories.Where(x => x.Client.ClientId == order.Client.ClientId && x.Product.ProductId == par.Product.ProductId && x.Department == order.DepartmentUniqueId).OrderByDescending(x => x.Date).FirstOrDefault();
				if (history != null)
				{
					line.LastCountedDate = history.Date;
					line.LastCountedQty = history.Counted;
				}

				LastTwoDetails ltd = null;
				// LastDeliveryDate stays DateTime.MinValue when the product has no ordered
				// history, and GetView then hides the delivery section.
				order.Client.OrderedDictionary.TryGetValue(par.Product.ProductId, out ltd);
				if (ltd != null)
				{
					line.LastDeliveryDate = ltd.Last.Date;
					line.LastDeliveryQty = (float)ltd.Last.Quantity;
				}

				// Shown name is the customer part number, a space and the product name;
				// DoSearchResult builds search names the same way.
				line.ProductName = line.Product.Name;
				var partNumber = line.Product.GetPartNumberForCustomer(order.Client);
				line.ProductName = partNumber + " " + line.ProductName;

				lines.Add(line);
			}

			SyncWithOrder();
		}

		// Attaches each order detail to the row with the same product, adding a row with a new
		// zero par level for products that have no par level today.
		void SyncWithOrder()
		{
			foreach (var detail in order.Details)
			{
				// Only the first row found for a product is matched, so each detail sets Sold on
				// one row.
				var line = lines.FirstOrDefault(x => x.Product.ProductId == detail.Product.ProductId);
				if (line == null)
				{
					// OriginalPrice comes from the client's price, but Price uses the detail's
					// price so a price edited earlier is kept.
					line = new DailyParLevelLine() { Product = detail.Product, OriginalPrice = Product.GetPriceForProduct(detail.Product, order.Client, false, true) };
					line.ParLevel = ClientDailyParLevel.GetNewParLevel(order.Client, detail.Product, 0f, order.DepartmentUniqueId);
					line.Price = detail.Price;
					line.Enable = true;
					lines.Add(line);
				}

				// A later detail for the same product replaces Sold on that row.
				line.Sold = detail;
				line.Price = detail.Price;
			}

			// Created after all rows are added so its length equals lines.Count; sorting in
			// Refresh keeps the count, so indexes still line up.
			selected = new bool[lines.Count];
		}

		// Rebuilds and rebinds the list; when p is given the view scrolls to that product,
		// otherwise it returns to currentPosition when one is set.
		void Refresh(Product p = null)
		{
			PrepareList();

			// Sorting happens after PrepareList, so row positions used by selected, the checkbox
			// tags and SetSelection are positions in the sorted list.
			lines = SortDetails.SortedDetails(lines).ToList();

			adapter = new ListAdapter(this, lines);

			// SetViewToCurrentProduct assigns the adapter only when p has a row, and also updates
			// currentPosition.
			if (p != null)
			{
				SetViewToCurrentProduct(p);
			}
			else if (currentPosition != -1)
			{
				listview.Adapter = adapter;
				listview.SetSelection(currentPosition);
				adapter.NotifyDataSetChanged();
			}
			else
				listview.Adapter = adapter;

			UpdateUi();
		}

		// Clears the flag on the previously focused row before flagging this one, so GetView
		// highlights only the row last edited.
		void SetPreviousLine(DailyParLevelLine line)
		{
			if (previous != null)
				previous.CurrentFocus = false;

			previous = line;
			previous.CurrentFocus = true;
		}

		void UpdateUi()
		{
			linesTV.Text = GetString(Resource.String.dep_Lines) + lines.Count().ToString();
			subtotalTV.Text = GetString(Resource.String.dep_subtotal) + order.CalculateItemCost().ToString("C");
			discountTV.Text = GetString(Resource.String.dep_discounts) + order.CalculateDiscount().ToString("C");
			taxTV.Text = GetString(Resource.String.dep_tax) + order.CalculateTax().ToString("C");
			totalTV.Text = GetString(Resource.String.dep_total) + order.OrderTotalCost().ToString("C");
			// An unset ship date is DateTime.MinValue and shows as empty text.
			shipDateTV.Text = order.ShipDate != DateTime.MinValue ? GetString(Resource.String.dep_shipdate) + order.ShipDate.ToShortDateString() : "";
		}

		// Inventory caps apply only when tracking inventory without allowing negative stock, and
		// for presale orders only if presale checking is on; credit orders never cap.
		bool CheckInventory()
		{
			if (order.OrderType == OrderType.Credit)
				return false;

			return Config.TrackInventory && !Config.CanGoBelow0 
				&& (!order.AsPresale || Config.CheckInventoryInPreSale);
		}

		void CatButton_Click(object sender, EventArgs e)
		{
			RecordGAEvent("cats button");
			ShowCategoryActivity();
		}

		// The categories activity type comes from the activity provider, and the order id is
		// passed so its selections return to this order.
		void ShowCategoryActivity()
		{
			using (var newIntent = new Intent(this, DataAccess.ActivityProvider.CreateActivity("CategoriesActivity").GetType()))
			{
				newIntent.PutExtra(orderIdIntent, order.OrderId);
				StartActivity(newIntent);
			}
		}

		// Locked orders cannot be edited; otherwise it opens the category list, or the product
		// list at the last product returned to this screen.
		void ProdButton_Click(object sender, EventArgs e)
		{
			RecordGAEvent("View Products button");
			if (order.Locked())
			{
				this.DisplayDialog(GetString(Resource.String.error_title), GetString(Resource.String.locked_order_edit));
				return;
			}

			// With no product remembered, or one that Product.Find no longer returns, the category
			// screen is the fallback.
			if (lastProductId == 0)
			{
				ShowCategoryActivity();
			  
				return;
			}

			var product = Product.Find(lastProductId, false);
			if (product == null)
			{
				ShowCategoryActivity();
			  
				return;
			}
				
			using (var intent = new Intent(this, typeof(ProductListActivity)))
			{
				intent.PutExtra("CategoryId", product.CategoryId);
				intent.PutExtra(orderIdIntent, order.OrderId);
				intent.PutExtra("productId", product.ProductId);
				StartActivity(intent);
			}
		}

		// Called when another screen starts this SingleTop activity again; an orderId extra means
		// products may have been added to the order, so the list is rebuilt.
		protected override void OnNewIntent(Intent intent)
		{
			base.OnNewIntent(intent);

			if (intent.Extras != null && intent.Extras.Get(orderIdIntent) != null)
			{
				// Reset first so an intent without lastProduct does not reuse an older product id.
				lastProductId = 0;

				if (intent.Extras != null && intent.Extras.Get("lastProduct") != null)
				{
					lastProductId = Convert.ToInt32(intent.Extras.Get("lastProduct").ToString());
				}

				Refresh();

				if (lastProductId > 0)
				{
					var list = lines.FirstOrDefault(x => x.Product.ProductId == lastProductId);
					// A new line with both par and new par at 0 gets its new par set to -1.
					if (list != null && list.ParLevel.Qty == 0 && list.ParLevel.NewQty == 0)
					{
						list.ParLevel.SetNewPar(-1);
					}

					// Scrolls to and highlights the returned product; nothing happens if it has no
					// row.
					SetViewToCurrentProduct(adapter.lines, lastProductId);
				}
			}
			else if (intent.Extras != null && intent.Extras.Get("lineStringIntent") != null)
			{
				// Lines used on sales hist by department activity
				Refresh();
			}
		}

		// Finds the first row in source for prodId, flags it as focused and scrolls to it; unlike
		// the Product overload it does not change currentPosition.
		void SetViewToCurrentProduct(List<DailyParLevelLine> source, int prodId)
		{
			var index = -1;
			for (int i = 0; i < source.Count; i++)
			{
				if (source[i].Product.ProductId == prodId)
				{
					index = i;
					break;
				}
			}

			if (index != -1)
			{
				SetPreviousLine(source[index]);

				listview.Adapter = adapter;
				listview.SetSelection(index);
				adapter.NotifyDataSetChanged();
			}
		}

		// Every key press records the analytics event; the back key is consumed and finalizes the
		// order instead of the default back handling.
		public override bool OnKeyDown(Keycode keyCode, KeyEvent e)
		{
			RecordGAEvent("back button");
			if (keyCode == Keycode.Back)
			{
				FinalizeOrder();

				return true;
			}

			return base.OnKeyDown(keyCode, e);
		}

		void DoneButton_Click(object sender, EventArgs e)
		{
			FinalizeOrder();
		}

		// Closes the order screen: deletes an order with no details, otherwise stamps it, then
		// writes sold, return and dump quantities into the par levels and saves them.
		void FinalizeOrder()
		{
			var state = ActivityState.GetState(this.GetType().FullName);

			// previous is the id written into visited par levels and becomes 0 if the order is
			// deleted, while prev keeps the original id to recognise par levels owned by this
			// order.
			var previous = order.OrderId;

			var prev = order.OrderId;

			// An order with no details is deleted rather than saved, so visited par levels are
			// left without an order id.
			if (order.Details.Count == 0)
			{
				order.Delete();
				previous = 0;
			}
			else
			{
				// EndDate is set once; later finalizations keep the first end time.
				if (order.EndDate == DateTime.MinValue)
				{
					order.EndDate = DateTime.Now;
					order.Save();
				}

				// This shouldn't happen, but just in case.
				if (order.AsPresale && !order.Client.OneOrderPerDepartment && Config.GeneratePresaleNumber && String.IsNullOrEmpty(order.PrintedOrderId))
				{
					order.PrintedOrderId = InvoiceIdProvider.CurrentProvider().GetId(order);
					order.Save();
				}

				// Returning here leaves the screen open and skips the par-level writes below, so
				// the user can set a ship date and finalize again.
				if (Config.ShipDateIsMandatory && order.ShipDate == DateTime.MinValue)
				{
					this.DisplayDialog(GetString(Resource.String.error_title), GetString(Resource.String.shipdatemandatory));
					return;
				}
			}

			foreach (DailyParLevelLine line in lines)
			{
				if (line.ParLevel == null)
					continue;

				// Par levels already attached to another order are left untouched.
				if (line.ParLevel.OrderId != 0 && line.ParLevel.OrderId != prev)
					continue;

				if (IsEmptyLine(line))
				{
					line.ParLevel.Void();
					continue;
				}

				// A row with no detail still gets a zero sold quantity if it was visited, so an
				// old value is cleared; returns and dumps follow the same rule.
				if (line.Sold != null)
					line.ParLevel.SetSoldQty(line.Sold.Qty);
				else if (line.ParLevel.Visited)
					line.ParLevel.SetSoldQty(0);

				if (line.Return != null)
					line.ParLevel.SetReturnQty(line.Return.Qty);
				else if (line.ParLevel.Visited)
					line.ParLevel.SetReturnQty(0);

				if (line.Dump != null)
					line.ParLevel.SetDumpQty(line.Dump.Qty);
				else if (line.ParLevel.Visited)
					line.ParLevel.SetDumpQty(0);

				// Only visited and enabled rows are linked to this order.
				if (line.ParLevel.Visited && line.Enable)
				{
					line.ParLevel.OrderId = previous;
				}
			}

			// A single save persists all par-level changes made in the loop.
			ClientDailyParLevel.Save();

			if (state != null)
			{
				ActivityState.RemoveState(state);
			}

			Finish();
		}

		bool IsEmptyLine(DailyParLevelLine line)
		{
			return false;
		}
		 
		// Asks for a product name or UPC in a one-line dialog and passes the lowercased, trimmed
		// text to DoSearchResult.
		void SearchButton_Click(object sender, EventArgs e)
		{
			RecordGAEvent("search button");
 
			var li = LayoutInflater.From(this);
			var promptsView = li.Inflate(Resource.Layout.CommentsDialog, null);
 
			var alertDialogBuilder = new Android.App.AlertDialog.Builder(this);
 
			alertDialogBuilder.SetView(promptsView);

			var title = promptsView.FindViewById<TextView>(Resource.Id.cmtTitle);
			title.Text = GetString(Resource.String.entersomeprodname);

			var userInput = promptsView.FindViewById<EditText>(Resource.Id.editTextDialogUserInput);
		   userInput.Text = "";
			userInput.SetLines(1);
			userInput.SetMinLines(1);
			userInput.SetMaxLines(1);

			// set dialog message
			alertDialogBuilder.SetCancelable(false)
				.SetPositiveButton(GetString(Resource.String.ok), delegate
				{
					// The term is lowercased here because DoSearchResult compares it with
					// lowercased names.
					String searchedTerm = userInput.Text.ToLowerInvariant().Trim();
				   
					DoSearchResult(searchedTerm);
				})
				.SetNegativeButton(GetString(Resource.String.cancel), delegate
									{
										  return;
				});
 
			var alertDialog = alertDialogBuilder.Create();
 
			// show it
			alertDialog.Show();
			alertDialog.Window.SetSoftInputMode(SoftInput.StateVisible);
		}

		// Searches the products available to the client and acts on the number of matches: none
		// shows a message, one goes to or creates its row, more opens the product list.
		void DoSearchResult(String searchedTerm)
		{
			IEnumerable<Product> allProducts = Product.Products;

			// A client with a category limits the search to that category's products.
			if (order.Client.CategoryId != 0)
			{
				var cat = ClientCategoryProducts.Find(order.Client.CategoryId);

				allProducts = cat.Products;
			}

			List<SearchResult> products = new List<SearchResult>();
			foreach (var prod in allProducts)
			{
				var name = prod.Name;
				var partNumber = prod.GetPartNumberForCustomer(order.Client);
				name = partNumber + " " + name;

				products.Add(new SearchResult() { Name = name, Product = prod });
			}

			// Names are matched case-insensitively, UPCs as given; an empty term matches every
			// product, since IndexOf and Contains both accept an empty string, and products with
			// CategoryId 0 are always excluded.
			products = products.Where(x => (x.Name.ToLowerInvariant().IndexOf(searchedTerm) != -1 || x.Product.Upc.Contains(searchedTerm)) && x.Product.CategoryId != 0).ToList();

			if (products.Count() == 0)
			{
				this.DisplayDialog(GetString(Resource.String.delete_order_title), GetString(Resource.String.noproducttryagain));
				return;
			}

			// A single match already on the list is offered for scrolling instead of being added
			// again.
			if (products.Count() == 1)
			{
				if (lines.Any(x => x.Product.ProductId == products.ElementAt(0).Product.ProductId))
				{
					this.DisplayDialog(GetString(Resource.String.delete_order_title), GetString(Resource.String.doyouwantshowproduct), (s, e) =>
					{
						SetViewToCurrentProduct(adapter.lines, products.ElementAt(0).Product.ProductId);
					});

					return;
				}

				// A new par level with new quantity -1 is created for the product; Refresh then
				// picks it up because PrepareList reads ClientDailyParLevel.List again.
				ClientDailyParLevel.CreateNewParLevel(order.Client, products.ElementAt(0).Product, -1f, order.DepartmentUniqueId);

				Refresh();
				SetViewToCurrentProduct(adapter.lines, products.ElementAt(0).Product.ProductId);

				return;
			}

			var intent = new Intent(this, typeof(ProductListActivity));
			intent.PutExtra(orderIdIntent, order.OrderId);
			intent.PutExtra("productSearch", searchedTerm);
			intent.PutExtra("comingFromSearch", "yes");

			StartActivity(intent);
		}

		DailyParLevelLine SearchInLines(String searchedTerm)
		{
			DailyParLevelLine result = lines.FirstOrDefault(x => x.Product.Name.ToLowerInvariant().IndexOf(searchedTerm) != -1 || x.Product.Upc.Contains(searchedTerm));

			return result;
		}

		// Orders for clients with one order per department hide the email, PO, ship date and
		// comment items; others show ship date always and PO only when configured.
		public override bool OnCreateOptionsMenu(IMenu menu)
		{
			MenuInflater.Inflate(Resource.Menu.template_by_department_menu, menu);

			if (!order.Client.OneOrderPerDepartment)
			{
				var poMenu = menu.FindItem(Resource.Id.menu_po);
				if (poMenu != null)
					poMenu.SetVisible(Config.SetPO);

				poMenu = menu.FindItem(Resource.Id.menu_ship_date);
				if (poMenu != null)
					poMenu.SetVisible(true);
			}
			else
			{
				var mi = menu.FindItem(Resource.Id.menu_sendEmail);
				if (mi != null)
					mi.SetVisible(false);

				mi = menu.FindItem(Resource.Id.menu_po);
				if (mi != null)
					mi.SetVisible(false);

				mi = menu.FindItem(Resource.Id.menu_ship_date);
				if (mi != null)
					mi.SetVisible(false);

				mi = menu.FindItem(Resource.Id.menu_forcecomment);
				if (mi != null)
					mi.SetVisible(false);
			}

			return true;
		}

		// Each handled item returns true so the base menu handling does not run; the settings item
		// is consumed without action.
		public override bool OnOptionsItemSelected(IMenuItem item)
		{
			if (item.ItemId == Resource.Id.menu_settings)
				return true;

			if (item.ItemId == Resource.Id.menu_forcecomment)
			{
				AddComments();
				return true;
			}

			if (item.ItemId == Resource.Id.menu_po)
			{
				SetPO();
				return true;
			}

			if (item.ItemId == Resource.Id.menu_sendEmail)
			{
				SendByEmail();
				return true;
			}

			if (item.ItemId == Resource.Id.menu_ship_date)
			{
				SetShipDate();
				return true;
			}

			if (item.ItemId == Resource.Id.menu_voidorder)
			{
				// On confirmation the order is deleted and every par level that is unassigned or
				// belongs to this order is voided, then the saved activity state is removed and
				// the screen closes.
				this.DisplayDialog(GetString(Resource.String.delete_order_title), GetString(Resource.String.deleteordermessage), false, GetString(Resource.String.yes), GetString(Resource.String.no), (b, c) =>
				{
					order.Delete();

					var previous = order.OrderId;
					foreach (var line in lines)
					{
						if (line.ParLevel == null)
							continue;

						if (line.ParLevel.OrderId == 0 || line.ParLevel.OrderId == previous)
						{
							line.ParLevel.Void();
						}
					}

					ClientDailyParLevel.Save();

					var state = ActivityState.GetState(this.GetType().FullName);
					if (state != null)
						ActivityState.RemoveState(state);

					Finish();
				}, (b, c) =>
				{
					return;
				});
				return true;
			}

			return base.OnOptionsItemSelected(item);
		}

		// Opens a date picker starting at the current ship date, or today if none is set, and
		// saves the picked date to the order.
		void SetShipDate()
		{
			var date = order.ShipDate;

			// An unset ship date is DateTime.MinValue, so its year marks "not set".
			if (date.Year == DateTime.MinValue.Year)
			{
				date = DateTime.Today;
			}

			DatePickerDialogFragment frag = new DatePickerDialogFragment(this, date, DateTime.Today, GetString(Resource.String.shipdate) + ":");
			frag.DateSet += (object sender, EventArgs e) =>
			{
				// The fragment passes the picked DateTime as the event sender.
				DateTime d = (DateTime)sender;
				 
				order.ShipDate = d;
				order.Save();
			};

			frag.Show(FragmentManager, null);
		}

		void SendByEmail()
		{
		}

		// Edits the order's PO number in a dialog; a null PO number shows as empty text.
		void SetPO()
		{
			var alert = new AlertDialog.Builder(this);

			alert.SetMessage(GetString(Resource.String.pomessage));

			alert.SetTitle(GetString(Resource.String.commentstitle));

			EditText edit1 = new EditText(this);
			edit1.Text = order.PONumber == null ? string.Empty : order.PONumber;
			alert.SetView(edit1);

			alert.SetPositiveButton(GetString(Resource.String.ok), delegate 
			{
				var text = edit1.Text;

				// A maximum of 0 or less means no length limit; a too-long entry shows an error
				// and nothing is saved.
				if (Config.PONumberMaxLength > 0)
				{
					if(text.Length > Config.PONumberMaxLength)
					{
												 this.DisplayDialog(GetString(Resource.String.error_title),
							"The PO Number allows only " + Config.PONumberMaxLength + " characters.");
					   return;
					}
				}
				
				order.PONumber = text;
				order.Save();
			});

			alert.SetNegativeButton(GetString(Resource.String.cancel), delegate {});

			alert.SetCancelable(false);

			var dialog = alert.Create();

			dialog.Show();
			dialog.Window.SetSoftInputMode(SoftInput.StateVisible);
		}

		// Edits the order comments in a dialog and saves the order on OK.
		void AddComments()
		{
			var li = LayoutInflater.From(this);
			var promptsView = li.Inflate(Resource.Layout.CommentsDialog, null);

			var alertDialogBuilder = new Android.App.AlertDialog.Builder(this);

			alertDialogBuilder.SetView(promptsView);

			var userInput = promptsView.FindViewById<EditText>(Resource.Id.editTextDialogUserInput);
			userInput.Text = order.Comments == null ? string.Empty : order.Comments;

			// set dialog message
			alertDialogBuilder.SetCancelable(false)
				.SetPositiveButton(GetString(Resource.String.ok), delegate
				{
					order.Comments = userInput.Text;
					order.Save();
				});

			// Declared before the delegates so the cancel handler can refer to the dialog created
			// later.
			Android.App.AlertDialog alertDialog = null;

			alertDialogBuilder.SetNegativeButton(GetString(Resource.String.cancel), delegate
			{
				alertDialog.Cancel();
				return;
			});
			alertDialog = alertDialogBuilder.Create();

			// show it
			alertDialog.Show();
			alertDialog.Window.SetSoftInputMode(SoftInput.StateVisible);
		}

		// Collects the checked rows and, after confirmation, removes their order details and
		// related items and deletes their par levels, then rebuilds the list.
		void DelButton_Click(object sender, EventArgs e)
		{
			var selectedLines = new List<DailyParLevelLine>();

			// Indexes selected and lines by list position, which works because both are rebuilt
			// together on each Refresh.
			for (int i = 0; i < listview.Count; i++)
			{
				if (selected[i])
					selectedLines.Add(lines[i]);
			}

			if (selectedLines.Count == 0)
			{
				this.DisplayDialog(GetString(Resource.String.error_title), "Please select the lines you want to delete.");
				return;
			}

			this.DisplayDialog(GetString(Resource.String.delete_order_title), GetString(Resource.String.deleteselectedprodsmsg), false, GetString(Resource.String.yes), GetString(Resource.String.no), (b, c) =>
			{
				foreach (var line in selectedLines)
				{
					if (line.Sold != null)
					{
						order.DeleteDetail(line.Sold, false);
						order.DeleteRelated(line.Sold, true);
					}
					line.ParLevel.Delete();
				}

				Refresh();
			}, (b, c) =>
			{
				return;
			});
		}

		// Scrolls to the first row for prod and makes it currentPosition so later refreshes come
		// back to it; nothing changes if the product has no row.
		private void SetViewToCurrentProduct(Product prod)
		{
			int index = -1;
			for (int i = 0; i < lines.Count; i++)
			{
				if (lines[i].Product.ProductId == prod.ProductId)
				{
					index = i;
					break;
				}
			}

			if (index != -1)
			{
				currentPosition = index;

				listview.Adapter = adapter;
				listview.SetSelection(index);
				adapter.NotifyDataSetChanged();
			}
		}

		// Binds each DailyParLevelLine to a row with par, new par, count, to-fill and ordered
		// columns, and handles the row buttons that edit par levels and order details.
		class ListAdapter : BaseAdapter
		{
			TemplateByDepartmentActivity activity;

		

			public Order Order { get { return activity.order; } }

			/// <summary>
			/// Shares the activity's list instance passed to the constructor, so Refresh supplies a
			/// fresh list through a new adapter.
			/// </summary>
			public List<DailyParLevelLine> lines = new List<DailyParLevelLine>();

			public ListAdapter(TemplateByDepartmentActivity context, List<DailyParLevelLine> lines)
			{
				this.activity = context;
				this.lines = lines;
			}

			public override int Count
			{
				get { return lines.Count; }
			}

				public override Java.Lang.Object GetItem(int position)
			{
				return null;
			}

			public override long GetItemId(int position)
			{
				return position;
			}

			/// <summary>
			/// Reuses convertView when given; every bind resets text, visibility, tags and
			/// background so a recycled view shows nothing from its earlier row.
			/// </summary>
			public override View GetView(int position, View convertView, ViewGroup parent)
			{
				// Remembered before inflating so click handlers are attached only once per view.
				bool newView = convertView == null;

				var view = convertView ?? activity.LayoutInflater.Inflate(Resource.Layout.template_by_department_line, parent, false);

				var productName = view.FindViewById<TextView>(Resource.Id.prodNameTextLine);
				var price = view.FindViewById<TextView>(Resource.Id.priceTextLine);
				var subtotal = view.FindViewById<TextView>(Resource.Id.totalPlainText);

				var lastCountDate = view.FindViewById<TextView>(Resource.Id.lastCountDateTextLine);
				var lastCountQty = view.FindViewById<TextView>(Resource.Id.lastCountQtyTextLine);
				var lastDeliveryDate = view.FindViewById<TextView>(Resource.Id.lastDeliveryDateTextLine);
				var lastDeliveryQty = view.FindViewById<TextView>(Resource.Id.lastDeliveryQtyTextLine);
				var parTextView = view.FindViewById<TextView>(Resource.Id.parTextLine);
				var newParButton = view.FindViewById<Button>(Resource.Id.newParEditTextLine);
				var countedButton = view.FindViewById<Button>(Resource.Id.countEditTextLine);
				var toFillTextView = view.FindViewById<TextView>(Resource.Id.toFillTextLine);
				var orderedButton = view.FindViewById<Button>(Resource.Id.orderedEditTextLine);

				var checkBox = view.FindViewById<CheckBox>(Resource.Id.checkBoxLine);

				// The checkbox reads the activity's selected array, so checks survive scrolling
				// until the next Refresh.
				checkBox.Checked = activity.selected[position];

				if (Config.HidePriceInTransaction)
				{
					subtotal.Visibility = ViewStates.Gone;
					price.Visibility = ViewStates.Gone;
				}

				var line = lines[position];

				productName.Text = line.ProductName;

				// A row with an order detail shows the detail's price; otherwise the row's own
				// price.
				var p = line.Sold != null ? line.Sold.Price : line.Price;

				price.Text = activity.GetString(Resource.String.price) + p.ToString("C");

				lastCountDate.Text = "";
				lastCountQty.Text = "";
				var cnt = 0f;

				var linearL = view.FindViewById<LinearLayout>(Resource.Id.linearLayoutCount);

				if (line.LastCountedDate != DateTime.MinValue)
				{
					linearL.Visibility = ViewStates.Visible;
					lastCountDate.Text = activity.GetString(Resource.String.dep_lc_date) + line.LastCountedDate.ToShortDateString();
					lastCountQty.Text = activity.GetString(Resource.String.dep_lastc_qty) + line.LastCountedQty.ToString();
					cnt += line.LastCountedQty;
				}
				else
				{
					linearL.Visibility = ViewStates.Gone;
				}
				 

				lastDeliveryDate.Text = "";
				lastDeliveryQty.Text = "";
				var lLS = view.FindViewById<LinearLayout>(Resource.Id.linearLayoutDel);
				

				if (line.LastDeliveryDate != DateTime.MinValue)
				{
					lLS.Visibility = ViewStates.Visible;
					lastDeliveryDate.Text = activity.GetString(Resource.String.dep_ld_date) + line.LastDeliveryDate.ToShortDateString();
					lastDeliveryQty.Text = activity.GetString(Resource.String.dep_lastc_qty)  + line.LastDeliveryQty.ToString();
					cnt += line.LastDeliveryQty;
				}
				else
				{
					lLS.Visibility = ViewStates.Gone;
				}
				 
				parTextView.Text = line.ParLevel.Qty.ToString();
				newParButton.Text = line.ParLevel.NewQty.ToString();
				countedButton.Text = line.ParLevel.CountedFlag ? line.ParLevel.Counted.ToString() : "+";

				// To fill is par minus counted, for example par 12 and counted 5 shows 7; before
				// any count it shows 0.
				toFillTextView.Text = line.ParLevel.CountedFlag ? (line.ParLevel.Qty - line.ParLevel.Counted).ToString() : "0";
				orderedButton.Text = line.Sold != null ? line.Sold.Qty.ToString() : "0";
				subtotal.Text = activity.GetString(Resource.String.dep_total) + ((line.Sold != null ? line.Sold.Qty : 0) * p).ToString("C");

				// A new holder is set on each bind so handlers on a recycled view act on the row
				// now shown, not the row it was inflated for.
				LineHolder holder = new LineHolder() { Line = line, NewPar = newParButton, Count = countedButton, Ordered = orderedButton };
				countedButton.Tag = holder;
				newParButton.Tag = holder;
				orderedButton.Tag = holder;
				productName.Tag = holder;
				checkBox.Tag = position;

				// Handlers read the row from the tags, so attaching them again on reuse would only
				// make one click run twice.
				if (newView)
				{
					newParButton.Click += NewPar_Click;
					countedButton.Click += CountedButton_Click;
					orderedButton.Click += SoldButton_Click;
					productName.Click += ProdName_Click;
					checkBox.Click += CheckBox_Click;
				}

				// The current position or the focused row gets the configured highlight color; all
				// other rows are reset to white.
				if (activity.currentPosition == position || line.CurrentFocus)
				{
					view.SetBackgroundColor(Config.BlueColor);
				}
				else
				{
					view.SetBackgroundColor(Android.Graphics.Color.White);
				}

				return view;
			}

			/// <summary>
			/// Stores the new checked state at the row position stored in the tag.
			/// </summary>
			private void CheckBox_Click(object sender, EventArgs e)
			{
				var check = sender as CheckBox;
				var position = (int)check.Tag;

				activity.selected[position] = check.Checked;
			}

			/// <summary>
			/// Opens the sales history for the row's product, client and department; that screen's
			/// return is handled by OnNewIntent.
			/// </summary>
			private void ProdName_Click(object sender, EventArgs e)
			{
				var prodNameButton = sender as TextView;
				LineHolder holder = prodNameButton.Tag as LineHolder;

				using (var intent = new Intent(activity, typeof(SalesHIstoryByDepActivity)))
				{
					intent.PutExtra("productIdIntent", holder.Line.ParLevel.Product.ProductId);
					intent.PutExtra("clientIdIntent", activity.order.Client.ClientId);
					intent.PutExtra("departmentIdIntent", activity.order.DepartmentUniqueId);
					activity.StartActivity(intent);
				}
			}

			/// <summary>
			/// Asks for a new par level, prefilled with the button text, then applies it through
			/// NewParHandler and redraws the rows.
			/// </summary>
			private void NewPar_Click(object sender, EventArgs e)
			{
				var newParButton = sender as Button;
				LineHolder holder = newParButton.Tag as LineHolder;

				activity.SetPreviousLine(holder.Line);

				var alert = new AlertDialog.Builder(activity);

				alert.SetMessage(holder.Line.Product.Name);

				alert.SetTitle(activity.GetString(Resource.String.par_levelslash));

				EditText edit = new EditText(activity);
				edit.InputType = Android.Text.InputTypes.ClassNumber | Android.Text.InputTypes.NumberFlagDecimal;
				edit.Text = holder.NewPar.Text;
				edit.SetSelectAllOnFocus(true);
				edit.RequestFocus();

				alert.SetView(edit);

				alert.SetPositiveButton(activity.GetString(Resource.String.save), delegate
				{
					try
					{
						// Text that is not a number throws and shows the invalid value dialog;
						// totals are updated either way.
						float val = Convert.ToSingle(edit.Text);

						NewParHandler(val, holder);

						NotifyDataSetChanged();
					}
					catch (Exception ex)
					{
						activity.DisplayDialog(activity.GetString(Resource.String.input_error_title),activity.GetString(Resource.String.invalidvalue));

						Logger.CreateLog(ex);
					}

					activity.UpdateUi();
				});

				alert.SetNegativeButton(activity.GetString(Resource.String.cancel), delegate { });

				alert.SetCancelable(false);

				var dialog = alert.Create();

				dialog.Show();
				dialog.Window.SetSoftInputMode(SoftInput.StateVisible);
			}

			/// <summary>
			/// Sets the new par and derives the order quantity from it: the sold detail is created,
			/// resized or removed, with inventory and related items kept in step.
			/// </summary>
			protected void NewParHandler(float qty, LineHolder holder)
			{
				bool same_product = false;

				// Zero with no sold or return detail only resets the par, with no inventory or
				// order change.
				if (qty == 0 && holder.Line.Sold == null && holder.Line.Return == null)
				{
					holder.Line.ParLevel.SetNewPar(qty);
					holder.NewPar.Text = "0";
					return;
				}

				holder.Line.ParLevel.SetNewPar(qty);

				// fromNew is true, so with AlwaysUpdateNewPar the quantity is new par minus
				// counted.
				float toSell = GetSoldQty(holder.Line, true);
				if (holder.Line.Sold != null)
					Order.UpdateInventory(holder.Line.Sold, 1);

				// When inventory is capped the quantity is cut to current stock, even if that
				// breaks the case-count rounding.
				if (toSell > holder.Line.Product.CurrentInventory && activity.CheckInventory())
					toSell = holder.Line.Product.CurrentInventory;

				// A zero quantity removes the existing detail and its related items, and
				// same_product triggers a full Refresh because the row may go away.
				if (toSell == 0)
				{
					if (holder.Line.Sold != null)
					{
						Order.DeleteRelated(holder.Line.Sold, true);

						Order.Details.Remove(holder.Line.Sold);

						holder.Line.Sold = null;

						same_product = true;
					}
				}
				else
				{
					// A new detail starts at quantity 0 with the row price as expected price
					// before the quantity is set.
					if (holder.Line.Sold == null)
					{
						var orDetail = new OrderDetail(holder.Line.Product, 0, Order);
						orDetail.ExpectedPrice = holder.Line.Price;
						Order.Details.Add(orDetail);
						holder.Line.Sold = orDetail;
					}

					holder.Line.Sold.Qty = toSell;

					holder.Line.Sold.Price = holder.Line.Price;

					if (!holder.Line.Sold.AdjustmentItem)
					{
						Order.UpdateInventory(holder.Line.Sold, -1);
					}

					// True only when a related item detail was added, which also needs a full
					// Refresh to show its row.
					same_product = AddEditRelatedItem(holder.Line.Sold);
				}
				holder.Ordered.Text = toSell.ToString();
				holder.NewPar.Text = qty.ToString();

				Order.Save();

				// Otherwise only the button texts and NotifyDataSetChanged in the caller update
				// the view.
				if (same_product)
				{
					activity.Refresh(holder.Line.Product);
				}
			}

			protected void CountedButton_Click(object sender, EventArgs e)
			{
				var countButton = sender as Button;
				LineHolder holder = countButton.Tag as LineHolder;

				activity.SetPreviousLine(holder.Line);

				var alert = new AlertDialog.Builder(activity);

				alert.SetMessage(holder.Line.Product.Name);

				alert.SetTitle(activity.GetString(Resource.String.count));

				EditText edit = new EditText(activity);
				edit.InputType = Android.Text.InputTypes.ClassNumber | Android.Text.InputTypes.NumberFlagDecimal;
				edit.SetSelectAllOnFocus(true);
				// The dialog starts with the stored counted value.
				edit.Text = holder.Line.ParLevel.Counted.ToString();
				edit.SetSelectAllOnFocus(true);
				edit.RequestFocus();

				alert.SetView(edit);

				alert.SetPositiveButton(activity.GetString(Resource.String.save), delegate
				{
					try
					{
						float val = Convert.ToSingle(edit.Text);

						CountedHandler(val, holder);
						NotifyDataSetChanged();
					}
					catch (Exception ex)
					{
						activity.DisplayDialog(activity.GetString(Resource.String.input_error_title),activity.GetString(Resource.String.invalidvalue));

						Logger.CreateLog(ex);
					}
				   
					activity.UpdateUi();
				});

				alert.SetNegativeButton(activity.GetString(Resource.String.cancel), delegate { });

				alert.SetCancelable(false);

				var dialog = alert.Create();

				dialog.Show();
				dialog.Window.SetSoftInputMode(SoftInput.StateVisible);
			}

			/// <summary>
			/// Saves a counted quantity and orders the difference to par; with AlwaysUpdateNewPar
			/// it also moves the new par to the counted quantity plus what is ordered.
			/// </summary>
			protected void CountedHandler(float qty, LineHolder holder)
			{
				bool same_product = false;

				holder.Line.ParLevel.SetCountedQty(qty);

				// fromNew is false, so with AlwaysUpdateNewPar the quantity is par minus counted;
				// for example par 12, counted 5 and case count 6 orders 12.
				float toSell = GetSoldQty(holder.Line, false);
				if (holder.Line.Sold != null)
					Order.UpdateInventory(holder.Line.Sold, 1);
				if (toSell > holder.Line.Product.CurrentInventory && activity.CheckInventory())
					toSell = holder.Line.Product.CurrentInventory;


				if (toSell == 0)
				{
					if (holder.Line.Sold != null)
					{
						Order.DeleteRelated(holder.Line.Sold, true);

						Order.Details.Remove(holder.Line.Sold);

						holder.Line.Sold = null;

						same_product = true;
					}
				}
				else
				{
					if (holder.Line.Sold == null)
					{
						var orDetail = new OrderDetail(holder.Line.Product, 0, Order);
						orDetail.ExpectedPrice = holder.Line.Price;
						Order.Details.Add(orDetail);
						holder.Line.Sold = orDetail;
					}

					holder.Line.Sold.Qty = toSell;

					holder.Line.Sold.Price = holder.Line.Price;

					if (!holder.Line.Sold.AdjustmentItem)
					{
						Order.UpdateInventory(holder.Line.Sold, -1);
					}

					same_product = AddEditRelatedItem(holder.Line.Sold);
				}

				holder.Ordered.Text = toSell.ToString();
				holder.Count.Text = qty.ToString();

				// Continuing that example, the new par becomes 12 + 5 = 17, lowered by return and
				// dump quantities when credits count, and never below 0.
				if (Config.AlwaysUpdateNewPar)
				{
					var updatedNewQty = toSell + qty;

					if (Config.IncludeCredInNewParCalc)
					{
						if (holder.Line.Return != null)
							updatedNewQty -= holder.Line.Return.Qty;

						if (holder.Line.Dump != null)
							updatedNewQty -= holder.Line.Dump.Qty;
					}

					if (updatedNewQty < 0)
						updatedNewQty = 0;

					holder.Line.ParLevel.SetNewPar(updatedNewQty);

					holder.NewPar.Text = updatedNewQty.ToString();
				}

				Order.Save();

				if (same_product)
				{
					activity.Refresh(holder.Line.Product);
				}
			}

			/// <summary>
			/// Edits the sold quantity directly, plus price when allowed and a comment, in a custom
			/// dialog.
			/// </summary>
			protected void SoldButton_Click(object sender, EventArgs e)
			{
				var soldButton = sender as Button;
				LineHolder holder = soldButton.Tag as LineHolder;

				activity.SetPreviousLine(holder.Line);

				var alert = new AlertDialog.Builder(activity);
				alert.SetMessage(holder.Line.Product.Name);

				alert.SetTitle(activity.GetString(Resource.String.sold));

				var li = LayoutInflater.From(activity);
				var promptsView = li.Inflate(Resource.Layout.hist_by_dep_count_custom_dialog, null);
				EditText edit1 = promptsView.FindViewById<EditText>(Resource.Id.dep_qsdialog_qtyEditText);
				edit1.InputType = Android.Text.InputTypes.ClassNumber | Android.Text.InputTypes.NumberFlagDecimal;
				// Prefilled from the button text, which shows 0 when there is no detail.
				edit1.Text = holder.Ordered.Text;

				var storeTextView = promptsView.FindViewById<TextView>(Resource.Id.dep_qsdialog_storeTextView);
				storeTextView.Text = activity.GetString(Resource.String.dep_lastc_qty);

				EditText edit2 = null;
				var priceTextView = promptsView.FindViewById<TextView>(Resource.Id.dep_qsdialog_priceTextView);
				priceTextView.Text = activity.GetString(Resource.String.price);

				// The price field stays hidden when price changes are not allowed or the detail is
				// a hidden item, and edit2 then stays null.
				bool isPriceEditable = Config.CanChangePrice(Order, holder.Line.Product, false);
				bool isHiddenItem = holder.Line.Sold != null && holder.Line.Sold.HiddenItem;
				if (isPriceEditable && !isHiddenItem)
				{
					edit2 = promptsView.FindViewById<EditText>(Resource.Id.dep_qsdialog_priceEditText);
					 edit2.InputType = Android.Text.InputTypes.ClassNumber | Android.Text.InputTypes.NumberFlagDecimal;
					edit2.SetSelectAllOnFocus(true);

					if (holder.Line.Sold != null)
					{
						edit2.Text = holder.Line.Sold.Price.ToString();
					}
					else
					{
						edit2.Text = holder.Line.Price.ToString();
					}
				}
				else
				{
					var priceLinearLayout = promptsView.FindViewById<LinearLayout>(Resource.Id.dep_qsdialog_priceLinearLayout);
					priceLinearLayout.Visibility = ViewStates.Gone;
				}

				LinearLayout commentLinearLayout = promptsView.FindViewById<LinearLayout>(Resource.Id.commentlinearLayout);
				commentLinearLayout.Visibility = ViewStates.Visible;

				EditText commentET = promptsView.FindViewById<EditText>(Resource.Id.comment);

				if (holder.Line.Sold != null)
				{
					commentET.Text = holder.Line.Sold.Comments;
				}

				
				edit1.SetSelectAllOnFocus(true);
				edit1.RequestFocus();
				alert.SetView(promptsView);

				alert.SetPositiveButton(activity.GetString(Resource.String.save), delegate
				{
					try
					{
						float val = Convert.ToSingle(edit1.Text);
						// A bad price shows its own error and returns before the quantity is
						// applied.
						if (edit2 != null)
						{
							try
							{
								holder.Line.Price = Convert.ToDouble(edit2.Text);
							}
							catch (Exception ex)
							{
								Logger.CreateLog(ex);
								activity.DisplayDialog(activity.GetString(Resource.String.input_error_title), activity.GetString(Resource.String.invalidprice));
								return;
							}
						}

						// Entering 0 on a row without a detail does nothing; on a row with one it
						// removes the detail.
						if (holder.Line.Sold != null || val > 0)
							SoldHandler(val, holder, commentET.Text);

						NotifyDataSetChanged();
					}
					catch (Exception ex)
					{
						activity.DisplayDialog(activity.GetString(Resource.String.input_error_title),activity.GetString(Resource.String.invalidvalue));

						Logger.CreateLog(ex);
					}

					activity.UpdateUi();
				});

				alert.SetNegativeButton(activity.GetString(Resource.String.cancel), delegate { });

				alert.SetCancelable(false);

				var dialog = alert.Create();

				dialog.Show();
				dialog.Window.SetSoftInputMode(SoftInput.StateVisible);
			}

			/// <summary>
			/// Applies a sold quantity typed by the user: 0 removes the detail, any other value
			/// creates or updates it with the row price and comment.
			/// </summary>
			protected void SoldHandler(float qty, LineHolder holder, string comment)
			{
				bool same_product = false;

				// Inventory is given back for the detail before it is removed along with its
				// related items.
				if (qty == 0)
				{
					if (holder.Line.Sold != null)
					{
						Order.UpdateInventory(holder.Line.Sold, 1);

						Order.DeleteRelated(holder.Line.Sold, true);

						Order.Details.Remove(holder.Line.Sold);

						holder.Line.Sold = null;

						same_product = true;
					}
				}
				else
				{
					if (holder.Line.Sold == null)
					{
						var orDetail = new OrderDetail(holder.Line.Product, 0, Order);
						orDetail.ExpectedPrice = holder.Line.Price;
						Order.Details.Add(orDetail);
						holder.Line.Sold = orDetail;
					}

					// The old quantity is given back before Qty changes and the new one is taken
					// after, for non-adjustment details.
					if (!holder.Line.Sold.AdjustmentItem)
					{
						Order.UpdateInventory(holder.Line.Sold, 1);
					}

					holder.Line.Sold.Qty = qty;

					holder.Line.Sold.Price = holder.Line.Price;

					holder.Line.Sold.Comments = comment;

					if (!holder.Line.Sold.AdjustmentItem)
					{
						Order.UpdateInventory(holder.Line.Sold, -1);
					}

					same_product = AddEditRelatedItem(holder.Line.Sold);
				}

				Order.Save();

				holder.Ordered.Text = qty.ToString();

				// New par follows the sold quantity plus counted, less returns and dumps when
				// credits count, floored at 0; for example sold 6 and counted 4 gives 10.
				if (Config.AlwaysUpdateNewPar)
				{
					var updatedNewQty = qty + holder.Line.ParLevel.Counted;

					if (Config.IncludeCredInNewParCalc)
					{
						if (holder.Line.Return != null)
							updatedNewQty -= holder.Line.Return.Qty;

						if (holder.Line.Dump != null)
							updatedNewQty -= holder.Line.Dump.Qty;
					}

					if (updatedNewQty < 0)
						updatedNewQty = 0;

					holder.Line.ParLevel.SetNewPar(updatedNewQty);

					holder.NewPar.Text = updatedNewQty.ToString();
				}

				if (same_product)
				{
					activity.Refresh(holder.Line.Product);
				}
			}

			protected void DeleteLine(LineHolder holder)
			{
				activity.DisplayDialog(activity.GetString(Resource.String.delete_order_title),activity.GetString(Resource.String.deleteselectedprodsmsg), false, activity.GetString(Resource.String.yes), activity.GetString(Resource.String.no), (b, c) =>
				{
					holder.Line.ParLevel.Void();
					activity.Refresh();
				}, (b, c) =>
				{
					holder.Line.ParLevel.SetNewPar(0);
					holder.NewPar.Text = "0";
				});
			}

			/// <summary>
			/// Computes the quantity to order for a row: new par minus counted, or new par minus
			/// par before any count, then rounded up to whole cases.
			/// </summary>
			protected float GetSoldQty(DailyParLevelLine Line, bool fromNew)
			{
				float toSell = Line.ParLevel.NewQty - Line.ParLevel.Counted;

				if (!Line.ParLevel.CountedFlag)
				{
					toSell = Line.ParLevel.NewQty - Line.ParLevel.Qty;
				}

				// With AlwaysUpdateNewPar the source of the change decides: a new par edit uses
				// new par minus counted, a count edit uses par minus counted.
				if (Config.AlwaysUpdateNewPar)
				{
					if (fromNew)
						toSell = Line.ParLevel.NewQty - Line.ParLevel.Counted;
					else
						toSell = Line.ParLevel.Qty - Line.ParLevel.Counted; // User inputs Counted values, so New has to be recalculated.
				}

				// Negative results mean enough is on hand, so nothing is ordered.
				if (toSell < 0)
					toSell = 0;

				// There is an special condition that CaseCount can be 0, for example, if the user didn't set a case count.
				if (toSell > 0 && Line.Product.CaseCount > 0)
				{
					// Rounds up to whole cases: 7 with case count 4 has remainder 3, so (1 + 1) *
					// 4 gives 8; 8 stays 8.
					int remainder = toSell % Line.Product.CaseCount > 0 ? 1 : 0;
					toSell = ((int)(toSell / Line.Product.CaseCount) + remainder) * Line.Product.CaseCount;
				}

				return toSell;
			}

			/// <summary>
			/// Adds or resizes the related item detail for a product that names one; returns true
			/// only when a new related detail is added.
			/// </summary>
			protected bool AddEditRelatedItem(OrderDetail orderDetail)
			{
				var add_related = true;

				// A client property USERELATED set to NO or 0 turns related items off for the
				// client.
				if (activity.order.Client.ExtraProperties != null)
				{
					var extraProperty = activity.order.Client.ExtraProperties.FirstOrDefault(x => x.Item1.ToUpperInvariant() == "USERELATED");
					if (extraProperty != null)
					{
						if (extraProperty.Item2.ToUpperInvariant() == "NO" || extraProperty.Item2.ToUpperInvariant() == "0")
							add_related = false;
					}
				}

				// Products with no extra properties text are skipped without reading their
				// property list.
				if (add_related && orderDetail.Product.ExtraPropertiesAsString.Length > 0)
				{
					foreach (var prop in orderDetail.Product.ExtraProperties)
					{
						if (prop.Item1.ToLowerInvariant() == "relateditem")
						{
							// RelatedOrderDetail 0 means no related detail is linked yet.
							if (orderDetail.RelatedOrderDetail == 0)
							{
								var product = Product.Find(Convert.ToInt32(prop.Item2), true);
								if (product == null)
								{
									Logger.CreateLog("Related item of product " + Convert.ToInt32(prop.Item2) + " was not found");

									break;
								}

								OrderDetail orderDetail_ = new OrderDetail(product, orderDetail.Qty, activity.order);
								orderDetail_.Price = product.PriceLevel0;
								orderDetail_.IsCredit = orderDetail.IsCredit;
								orderDetail_.ExpectedPrice = orderDetail_.Price;
								orderDetail_.FromOffer = false;
								orderDetail_.Substracted = true;

								if (orderDetail.UnitOfMeasure != null)
								{
									orderDetail_.UnitOfMeasure = orderDetail.UnitOfMeasure;
									// With a unit of measure, the related price is level-0 price
									// times the unit conversion, for example 2.50 with conversion
									// 12 gives 30.
									orderDetail_.Price = product.PriceLevel0 * orderDetail.UnitOfMeasure.Conversion;
								}

								var lotProp = product.ExtraProperties.FirstOrDefault(x => x.Item1 == "DEFAULT_LOT");
								if (lotProp != null)
								{
									orderDetail_.Lot = lotProp.Item2;
								}

								activity.order.AddDetail(orderDetail_);

								// The link is read on later edits to resize the same related
								// detail instead of adding another.
								orderDetail.RelatedOrderDetail = orderDetail_.OrderDetailId;

								return true;
							}
							else
							{
								// First throws if the linked detail is no longer in the order.
								var originalRelatedOD = activity.order.Details.First(x => x.OrderDetailId == orderDetail.RelatedOrderDetail);
								originalRelatedOD.Qty = orderDetail.Qty;
							}
						}
					}
				}

				return false;
			}

			/// <summary>
			/// Derives from Java.Lang.Object so it can be stored in a view's Tag; ties a row to the
			/// buttons whose text the handlers update.
			/// </summary>
			protected class LineHolder : Java.Lang.Object
			{
				public DailyParLevelLine Line { get; set; }
				public Button NewPar { get; set; }
				public Button Count { get; set; }
				public Button Ordered { get; set; }
			}
		}

		// Pairs the part-number display name with its product so search can match on both name and
		// UPC.
		private class SearchResult
		{
			public string Name { get; set; }
			public Product Product { get; set; }
		}
	}
}
