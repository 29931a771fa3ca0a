/*
 * Shows one order as an editable template: each row is a product, taken from the client's purchase
 * history and from the order's own details, with one sub-row per unit of measure. Tapping the
 * increment, decrement, quantity or price controls edits the order's details directly, then saves
 * the order and refreshes the totals. OnCreate loads the order, builds the shared lines list
 * through PrepareList and SyncLinesWithOrder, and binds it to LinesAdapter, whose nested
 * DetailsLineAdapter handles the per-unit edits. Filter, Refresh and the sort dialog only rebuild
 * the adapter from lines. Direct orders leave through FinalizeOrder; presale orders go through
 * SendOrder, ContinueSendingOrder and SendIt, which uploads the batch on a worker thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Android.OS;
using Android.Views;
using Android.Widget;
using Android.App;
using Android.Content;
using System.Threading;
using System.IO;
using Android.Locations;
using Android.Content.PM;
using Android.Runtime;
using Android.Text;
using DrameTia;

namespace CalbeRix
{
	/// <summary>
	/// SingleTop means that when an intent reaches a running instance on top of the stack, the
	/// instance receives it in OnNewIntent instead of a second copy being created. OnNewIntent then
	/// calls Refresh, so returning from the catalog screens rebuilds the list from the order.
	/// </summary>
	[Activity (Label = "Sales Order", MainLauncher = false, LaunchMode =  Android.Content.PM.LaunchMode.SingleTop)]
	[IntentFilter(
			new String[] {ourIntentAction},
			Categories = new [] { Intent.CategoryDefault}
		)]
	public class AdvancedTemplateActivity : TemplateActivity
	{
		// Action string named in the intent filter, so other code can open this screen by the
		// action alone, without a class reference.
		const string ourIntentAction = "elmetro.advancedTemplate";

		// Extra key read in OnCreate to find the order, and stored in the saved ActivityState in
		// OnStart. The catalog launches below use the different literal key "orderIdIntent".
		public const string orderIdIntent = "orderId";

		Button addSalesButton;
		Button addDumpButton;
		Button addReturnButton;
		Button doneButton;
		TextView sortBy;
		TextView clientName;
		TextView itemsTotalTV;
		TextView termsTV;
		TextView subtotalTV;
		TextView discountTV;
		TextView taxTV;
		TextView totalTV;
		SearchView searchView;

		ListView listView;

		// Replaced, not updated, by OnCreate, Filter and Refresh. Each of them assigns a new
		// adapter to the list view.
		protected LinesAdapter adapter;

		// Master list of rows, rebuilt by PrepareList. Filter and Refresh derive the rows to show
		// from it without changing it.
		private List<AdvancedCatalog.AdvancedCatalogItem> lines = new List<AdvancedCatalog.AdvancedCatalogItem>();

		// Lower-cased search text; an empty string means no name filter is applied.
		string searchCriteria = "";

		// Lock object for SendIt, guarding the check of the sent flag and the start of the upload.
		object o = new object();

		// Starts as ProductName, the enum member with value 0. It is applied only in Refresh;
		// OnCreate and Filter show lines in the order they were built.
		SortCriteria selectedCriteria;

		// Set by the upload worker in SendIt after DataAccess.SendTheOrders returns without an
		// exception; SendIt refuses to run again once it is true.
		bool sent;
		// True while the ship date prompt was opened by SendWithShipDate, so SetDate continues
		// into the send path instead of the plain ship date path. SelectSalesman clears it.
		bool fromSend;

		// Lists the enum members in declaration order. The sort dialog relies on each member's
		// position matching its integer value (0 to 6), so the checked index and the chosen index
		// convert straight to SortCriteria.
		List<SortCriteria> CreateSortOptions()
		{
			var options = new List<SortCriteria>();

			foreach (SortCriteria item in Enum.GetValues(typeof(SortCriteria)))
			{
				options.Add(item);
			}

			return options;
		}

		// Localized label for a sort option; an unmapped value gives an empty label.
		string SortCriteriaName(SortCriteria criteria)
		{
			switch (criteria)
			{
				case SortCriteria.ProductName:
					return GetString(Resource.String.productname);
				case SortCriteria.ProductCode:
					return GetString(Resource.String.productcode);
				case SortCriteria.Category:
					return GetString(Resource.String.category);
				case SortCriteria.InStock:
					return GetString(Resource.String.instock);
				case SortCriteria.Qty:
					return GetString(Resource.String.qty);
				case SortCriteria.Descending:
					return GetString(Resource.String.descending);
				case SortCriteria.OrderOfEntry:
					return GetString(Resource.String.orderofentry);
				default:
					return "";
			}
		}

		// A tapped option is stored in selectedCriteria at once. Only OK updates the label and
		// re-sorts through Refresh, so after Cancel the tapped choice still takes effect on the
		// next Refresh.
		void SortButton_Click(object sender, EventArgs e)
		{
			Android.App.AlertDialog.Builder builder = new Android.App.AlertDialog.Builder(this);
			builder.SetTitle(GetString(Resource.String.sortby));
			// Valid as the checked index because enum values equal their positions in
			// CreateSortOptions.
			var which = (int)selectedCriteria;
			builder.SetSingleChoiceItems(CreateSortOptions().Select(x => SortCriteriaName(x)).ToArray(), which,
																(object sender2, DialogClickEventArgs e2) =>
																{
																	which = e2.Which;
																	selectedCriteria = (SortCriteria)which;
																});

			builder.SetCancelable(false);
			builder.SetPositiveButton(GetString(Resource.String.Ok),
																(object sender2, DialogClickEventArgs e2) =>
																{
																	sortBy.Text = GetString(Resource.String.sortby) + SortCriteriaName(selectedCriteria);
																	Refresh();
																});

			builder.SetNegativeButton(GetString(Resource.String.Cancel),
																(object sender2, DialogClickEventArgs e2) =>
																{
																});

			Android.App.AlertDialog alert = builder.Create();
			alert.Show();
		}

		// Returns a new list for each case; the source list is not reordered. The parameter hides
		// the field of the same name. OrderBy is a stable sort, so lines with equal keys keep
		// their incoming order.
		List<AdvancedCatalog.AdvancedCatalogItem> SortByCriteria(SortCriteria selectedCriteria, List<AdvancedCatalog.AdvancedCatalogItem> source)
		{
			var processingList = source;

			switch (selectedCriteria)
			{
				case SortCriteria.ProductName:
					processingList = processingList.OrderBy(x => x.Product.Name).ToList();
					break;
				case SortCriteria.ProductCode:
					processingList = processingList.OrderBy(x => x.Product.Code).ToList();
					break;
				// In this scope T is the activity's nested T class, which pairs a line with its
				// category name. LinesAdapter and DetailsLineAdapter declare T classes of their
				// own.
				case SortCriteria.Category:
					var categorySortedList = new List<T>();

					foreach (var tempItem in processingList)
					{
						var withCategory = new T();
						// A product whose category is not found gets an empty name, which sorts
						// before every real category name.
						var tempCategory = Category.Categories.FirstOrDefault(x => x.CategoryId == tempItem.Product.CategoryId);
						withCategory.CategoryName = tempCategory == null ? string.Empty : tempCategory.Name;
						withCategory.Line = tempItem;
						categorySortedList.Add(withCategory);
					}

					processingList = categorySortedList.OrderBy(x => x.CategoryName).ThenBy(x => x.Line.Product.Name).Select(x => x.Line).ToList();
					break;
				case SortCriteria.Qty:
					// The key is the sum of the quantities of all units, but only when the first
					// unit has an order detail; otherwise it is 0. Example: units with quantities
					// 2 and 3 give 5, so that line sorts above a line showing 4.
					processingList = processingList.OrderByDescending(x =>
																			{
																				if (x.Details.Count() > 0 && x.Details.FirstOrDefault().Detail != null)
																					return x.Details.Sum(b => b.Detail != null ? b.Detail.Qty : 0);

																				return 0;
																			}).ToList();
					break;
				case SortCriteria.InStock:
					// Highest stock first, using the same presale or current inventory and
					// rounding as GetCurrentInventory.
					processingList = processingList.OrderByDescending(x => GetCurrentInventory(x.Product)).ToList();
					break;
				case SortCriteria.Descending:
					processingList = processingList.OrderByDescending(x => x.Product.Name).ToList();
					break;
				case SortCriteria.OrderOfEntry:
					// Lines whose first unit has an order detail sort by that detail's
					// OrderDetailId. Lines with no detail on the first unit get int.MaxValue and
					// fall to the end.
					processingList = processingList.OrderBy(x => x.Details.Count() > 0 && x.Details.FirstOrDefault().Detail != null ? x.Details.FirstOrDefault().Detail.OrderDetailId : int.MaxValue).ToList();
					break;
				default:
					processingList = processingList.OrderBy(x => x.Product.Name).ToList();
					break;

			}

			return processingList;
		}

		// Presale orders read the product's warehouse inventory; other orders read its current
		// inventory. The result is rounded to Config.Round decimals, so with Round = 2, 12.3456
		// becomes 12.35.
		protected double GetCurrentInventory(Product line)
		{
			var theInv = asPresale ? line.CurrentWarehouseInventory : line.CurrentInventory;
			return Math.Round(theInv, Config.Round);
		}

		// The views must be bound before the order is read, because the rest of this method writes
		// to them. A missing extra leaves orderId at 0, and if no order has that id the screen
		// logs the fact and returns to the main activity before touching any view.
		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);		
			InitializeActivity();

			var orderId = 0;
			if (Intent.Extras != null && Intent.Extras.Get(orderIdIntent) != null)
				orderId = Convert.ToInt32(Intent.Extras.Get(orderIdIntent).ToString());

			order = Order.Orders.FirstOrDefault(x => x.OrderId == orderId);

			if (order == null)
			{
				string errorMsg = "Not found order in Order Template";
				Logger.CreateLog(errorMsg);
				GoBackToMainActivity();
				return;
			}

			UpdateTemplateName(order);
			asPresale = order.AsPresale;

			// A client extra property named VENDOR (case-insensitive) with value YES sets
			// isVendor. PrepareList then skips the purchase history and shows only the order's own
			// lines.
			if (order.Client.ExtraProperties != null)
			{
				var f = order.Client.ExtraProperties.FirstOrDefault(x => x.Item1.ToUpperInvariant() == "VENDOR");
				if (f != null && f.Item2.ToUpperInvariant() == "YES")
				{
					isVendor = true;
				}
			}

			// Kept for OnResume, which shows the offer toast when this list is not empty.
			offers = Offer.GetOffersVisibleToClient(order.Client).ToList();

			clientName.Text = order.Client.ClientName;

			PrepareList();

			// An order holding only the configured default item shows all lines. Any other order
			// with details shows only the lines that have a detail. An empty order keeps whatever
			// view mode was already set.
			if (Config.DefaultItem > 0 && order.Details.Count == 1 && order.Details[0].Product.ProductId == Config.DefaultItem)
			{
				whatToViewInList = WhatToViewInList.All;
			}
			else if (order.Details.Count > 0)
				whatToViewInList = WhatToViewInList.Selected;

			var linesToShow = lines;

			if (whatToViewInList == WhatToViewInList.Selected)
			{
				linesToShow = linesToShow.Where(x => x.Details.FirstOrDefault(y => y.Detail != null) != null).ToList();
			}

			adapter = new LinesAdapter(this, linesToShow);
			listView.Adapter = adapter;

			if (order.AsPresale)
				doneButton.Text = GetString(Resource.String.mainmenu_sendorder_title_text);			
			else
				doneButton.Text = GetString(Resource.String.ok);

			// A locked order can be viewed, but every button that adds lines or finishes is
			// disabled.
			if (order.Locked())
			{
				addSalesButton.Enabled = false;
				addDumpButton.Enabled = false;
				addReturnButton.Enabled = false;
				doneButton.Enabled = false;
			}

			isDelivery = RouteEx.ContainsOrder(orderId);

			// The order is marked modified and saved every time this screen opens, even if nothing
			// is edited.
			order.Modified = true;
			order.Save();

			if (!order.AsPresale)
			{
				AddClientPoNumber();
			}

			// Credit and return orders hide the sales button. Plain orders hide the dump and
			// return buttons unless both Config.AllowCreditOrders and the client's AllowOneDoc
			// permit mixing credits into the order.
			if (order.OrderType == OrderType.Credit || order.OrderType == OrderType.Return)
			{
				addSalesButton.Visibility = ViewStates.Gone;
			}
			else if (order.OrderType == OrderType.Order)
			{
				if (!Config.AllowCreditOrders || !order.Client.AllowOneDoc)
				{
					addDumpButton.Visibility = addReturnButton.Visibility = ViewStates.Gone;
				}
			}

			termsTV.Text = GetString(Resource.String.term) + order.Term;

			// Only the first missing presale field is prompted here, in the order ship date, PO
			// number, driver. The later prompts are chained from SetDate and from the PO dialog's
			// OK handler.
			if (order.AsPresale)
			{
				if (Config.ShipDateIsMandatory && order.ShipDate == DateTime.MinValue)
				{
					SetShipDate();
				}
				else if ((Config.POIsMandatory || order.Client.POIsMandatory) && String.IsNullOrEmpty(order.PONumber))
				{
					GetPONumber();
				}
				else if (Config.SelectDriverFromPresale && string.IsNullOrEmpty(order.ExtraFields))
				{
					SelectSalesman(order.ShipDate, false);
				}
			}

			// Nothing later reads the launching intent: OnStart and the handlers use the order
			// field loaded above.
			Intent.Dispose();
		}

		// Inflates the layout, binds the view fields and attaches every click and search handler.
		// OnCreate calls it before any field is used. The print button is always hidden on this
		// screen.
		void InitializeActivity()
		{
			SetContentView(Resource.Layout.Advanced_Sales_Template);

			clientName = FindViewById(Resource.Id.clientName) as TextView;
			itemsTotalTV = FindViewById(Resource.Id.itemsTotal) as TextView;
			termsTV = FindViewById(Resource.Id.terms) as TextView;
			subtotalTV = FindViewById(Resource.Id.subtotalTV) as TextView;
			discountTV = FindViewById(Resource.Id.discountTV) as TextView;
			taxTV = FindViewById(Resource.Id.taxTV) as TextView;
			totalTV = FindViewById(Resource.Id.totalTV) as TextView;

			addSalesButton = FindViewById(Resource.Id.addSalesButton) as Button;
			addDumpButton = FindViewById(Resource.Id.addDumpButton) as Button;
			addReturnButton = FindViewById(Resource.Id.addReturnButton) as Button;
			doneButton = FindViewById<Button>(Resource.Id.doneButton);
			var btnPrint = FindViewById<Button>(Resource.Id.printBtn);

			sortBy = FindViewById(Resource.Id.sortBy) as TextView;
			btnPrint.Visibility = ViewStates.Gone;
			sortBy.Click += new EventHandler(SortButton_Click);

			listView = FindViewById(Resource.Id.gridView) as ListView;

			addSalesButton.Click += new EventHandler(AddSalesButton_Click);
			addDumpButton.Click += new EventHandler(AddDumpButton_Click);
			addReturnButton.Click += new EventHandler(AddReturnButton_Click);
			doneButton.Click += new EventHandler(DoneButton_Click);

			searchView = FindViewById<SearchView>(Resource.Id.searchBar);
			searchView.SetIconifiedByDefault(true);
			searchView.QueryTextChange += SearchBar_QueryTextChange;

			// With prices hidden, the subtotal, tax, discount and total views are removed from
			// layout; RefreshTotals still fills them.
			if (Config.HidePriceInTransaction)
			{
				subtotalTV.Visibility = ViewStates.Gone;
				taxTV.Visibility = ViewStates.Gone;
				discountTV.Visibility = ViewStates.Gone;
				totalTV.Visibility = ViewStates.Gone;
			}
		}


		// Each keystroke re-filters the whole list from lines.
		void SearchBar_QueryTextChange(object sender, SearchView.QueryTextChangeEventArgs e)
		{
			searchCriteria = e.NewText.ToLower();
			Filter();
		}

		// Starts from the full lines list, so each call replaces the previous filter instead of
		// narrowing it. The search text is split on single spaces, so "red wine" gives two terms
		// for Product.MatchInName. The result is not re-sorted and the totals are not refreshed.
		void Filter()
		{
			var list = lines;

			if (!string.IsNullOrEmpty(searchCriteria))
			{
				var searchValue = searchCriteria.Split(' ').ToList();
				list = lines.Where(x => x.Product.MatchInName(searchValue)).ToList();
			}

			if (whatToViewInList == WhatToViewInList.Selected)
			{
				list = list.Where(x => x.Details.FirstOrDefault(y => y.Detail != null) != null).ToList();
			}

			adapter = new LinesAdapter(this, list);
			listView.Adapter = adapter;
		}

		// Presale orders are sent to the server; other orders are only validated and closed.
		void DoneButton_Click(object sender, EventArgs e)
		{
			if (order.AsPresale)
			{
				SendOrder_Click(null, null);
			}
			else
			{
				FinalizeOrder();
			}
		}

		void SendOrder_Click(object sender, EventArgs e)
		{
			SendOrder();
		}

		// The builder's button handlers are left empty and the real handlers are attached after
		// Show. GetButton returns the buttons only once the dialog is shown, and a Click handler
		// attached this way keeps the dialog open when validation fails. Bill orders ask for a
		// bill number in the same PONumber field.
		protected override void GetPONumber()
		{
			AlertDialog.Builder builder = new AlertDialog.Builder(this);

			if (order.OrderType == OrderType.Bill)
				builder.SetTitle(GetString(Resource.String.bill_number));
			else
			{
				builder.SetMessage(GetString(Resource.String.message_po));
				builder.SetTitle(GetString(Resource.String.po_number));
			}

			EditText input = new EditText(this);
			input.Text = order.PONumber ?? string.Empty;
			builder.SetView(input);

			builder.SetPositiveButton(GetString(Resource.String.Ok), (sender, e) =>
			{
			});

			builder.SetNegativeButton(GetString(Resource.String.Cancel), (sender, e) =>
			{
			});

			builder.SetCancelable(false);

			Android.App.AlertDialog responseDialog = builder.Create();
			responseDialog.Show();
			responseDialog.Window.SetSoftInputMode(Android.Views.SoftInput.StateAlwaysVisible);

			Button OK = responseDialog.GetButton((int)DialogButtonType.Positive);
			Button CANCEL = responseDialog.GetButton((int)DialogButtonType.Negative);

			// Steps run in this order: length check, save, totals refresh, mandatory check,
			// dismiss, then the driver prompt if it is still needed. The typed value is saved
			// before the mandatory check, so an empty entry is stored and the dialog stays open
			// with an alert.
			OK.Click += (sender, args) =>
			{
				var newValue = input.Text;

				// Example: with a maximum of 10, a 12-character entry shows the alert and nothing
				// is saved; a maximum of 0 disables the limit.
				if (Config.PONumberMaxLength > 0 && newValue.Length > Config.PONumberMaxLength)
				{
					this.DisplayDialog(Resources.GetString(Resource.String.alert), "The PO Number allows only " + Config.PONumberMaxLength + " characters.");
					return;
				}

				order.PONumber = newValue;
				order.Save();

				UpdateUI();

				if (Config.POIsMandatory ||
					order.Client.POIsMandatory)
				{
					if (String.IsNullOrEmpty(order.PONumber))
					{
						this.DisplayDialog(Resources.GetString(Resource.String.alert), "PO is mandatory. Please enter it to continue.");
						return;
					}
				}

				responseDialog.Dismiss();

				if (order.AsPresale && Config.SelectDriverFromPresale && string.IsNullOrEmpty(order.ExtraFields))
				{
					SelectSalesman(order.ShipDate, false);
				}
			};

			// Cancel closes the dialog only when no PO is required, or when one is already stored
			// on the order.
			CANCEL.Click += (sender, args) =>
			{
				if (Config.POIsMandatory ||
						order.Client.POIsMandatory)
				{
					if (String.IsNullOrEmpty(order.PONumber))
					{
						this.DisplayDialog(Resources.GetString(Resource.String.alert), "PO is mandatory. Please enter it to continue.");
						return;
					}
				}

				responseDialog.Dismiss();
			};
		}

		// Driver picker offered for presale orders. It lists salesmen having the DSD or Driver
		// role bit and an inventory site other than 0 or the branch site, sorted by name, and
		// pre-checks the one already stored under the "Salesman" key of ExtraFields. With sendit
		// true, a confirmed choice also sends the order.
		void SelectSalesman(DateTime date, bool sendit)
		{
			fromSend = false;

			SalesmanRole selectedRole = SalesmanRole.DSD | SalesmanRole.Driver;

			AlertDialog.Builder builder = new AlertDialog.Builder(this);
			builder.SetTitle(GetString(Resource.String.selectsalesman));
			int which = -1;
			// The roles are a bit mask, so a salesman holding either role, or both, passes the
			// test.
			var salesmen = Salesman.List.Where(x => ((x.Roles & selectedRole) > 0)).OrderBy(x => x.Name).ToList();
			salesmen = salesmen.Where(x => x.InventorySiteId > 0 && x.InventorySiteId != Config.BranchSiteId).ToList();

			var savedSalesman = DataAccess.GetSingleUDF("Salesman", order.ExtraFields);
			if (!string.IsNullOrEmpty(savedSalesman))
			{
				var id = Convert.ToInt32(savedSalesman);
				var theSalesman = salesmen.FirstOrDefault(x => x.Id == id);
				if (theSalesman != null)
				{
					which = salesmen.IndexOf(theSalesman);
				}
			}

			// Tapping a name only records the index; nothing is saved until OK.
			builder.SetSingleChoiceItems(salesmen.Select(x => x.Name).ToArray(), which,
																(object sender, DialogClickEventArgs e) =>
																{
																	which = e.Which;
																});
			builder.SetCancelable(false);
			builder.SetPositiveButton(GetString(Resource.String.Ok),
																(object sender, DialogClickEventArgs e) =>
																{
																});

			builder.SetNegativeButton(GetString(Resource.String.Cancel),
																(object sender, DialogClickEventArgs e) =>
																{
																});

			Android.App.AlertDialog responseDialog = builder.Create();
			responseDialog.Show();

			Button OK = responseDialog.GetButton((int)DialogButtonType.Positive);
			Button CANCEL = responseDialog.GetButton((int)DialogButtonType.Negative);

			// OK with nothing checked does nothing and leaves the dialog open. Otherwise the ship
			// date passed in is written; when called from OnCreate this is the order's current
			// ship date, so the date does not change.
			OK.Click += (sender, args) =>
			{
				if (which > -1)
				{
					order.ShipDate = date;
					// ExtraFields holds pipe-separated key=value entries. An existing Salesman
					// entry is removed before the new one is appended, so only one is kept.
					// Example: "ShipVia=2" with salesman 9 chosen becomes "ShipVia=2|Salesman=9".
					if (!string.IsNullOrEmpty(order.ExtraFields))
					{
						var existent = DataAccess.GetSingleUDF("Salesman", order.ExtraFields);

						if (!string.IsNullOrEmpty(existent))
						{
							order.ExtraFields = DataAccess.RemoveSingleUDF("Salesman", order.ExtraFields);

							if (!string.IsNullOrEmpty(order.ExtraFields))
								order.ExtraFields += "|Salesman=" + salesmen[which].Id;
							else
								order.ExtraFields = "Salesman=" + salesmen[which].Id;
						}
						else
						{
							order.ExtraFields += "|Salesman=" + salesmen[which].Id;
						}
					}						
					else
						order.ExtraFields = "Salesman=" + salesmen[which].Id;

					order.Save();

					if (sendit)
					{
						SendIt();
					}

					responseDialog.Dismiss();
				}
			};

			// Cancel closes the dialog only when the order already names a salesman found in
			// Salesman.List, or when Config.SelectDriverFromPresale is off; otherwise it alerts
			// and stays open.
			CANCEL.Click += (sender, args) =>
			{
				var salesmanSelected = false;
				var existent = DataAccess.GetSingleUDF("Salesman", order.ExtraFields);

				if (!string.IsNullOrEmpty(existent))
				{
					var id = Convert.ToInt32(existent);
					var theSalesman = Salesman.List.FirstOrDefault(x => x.Id == id);
					if (theSalesman != null)
					{
						salesmanSelected = true;
					}
				}

				if (Config.SelectDriverFromPresale && !salesmanSelected)
				{
					this.DisplayDialog(Resources.GetString(Resource.String.alert), "Please select the driver to continue.");
					return;
				}
				else
				{
					responseDialog.Dismiss();
					return;
				}
			};
		}

		// Runs from the done button for direct orders and from the back key for all orders. Each
		// check that fails shows a dialog and returns, leaving the screen open. Every path that
		// finishes the activity first removes this screen's saved ActivityState, so it is not
		// restored later.
		void FinalizeOrder()
		{
			var activityState = ActivityState.GetState(GetType().FullName);

			if (order.Voided)
			{
				if (activityState != null)
					ActivityState.RemoveState(activityState);

				Finish();
				return;
			}

			// An order with no details, or with only the configured default item, counts as empty.
			if (order.Details.Count == 0 || (order.Details.Count == 1 && order.Details[0].Product.ProductId == Config.DefaultItem))
			{
				if (order.AsPresale)
				{
					UpdateRoute(false);

					// For an empty presale order that is the only order in its batch, the batch
					// itself is deleted.
					if (((order.Details.Count == 1 && order.Details[0].Product.ProductId == Config.DefaultItem) || order.Details.Count == 0) && Order.Orders.Count(x => x.BatchId == order.BatchId) == 1)
					{
						var presaleBatch = Batch.List.FirstOrDefault(x => x.Id == order.BatchId);
						if (presaleBatch != null)
						{
							Logger.CreateLog("Batch with id=" + presaleBatch.Id + " DELETED (1 order without details)");
							presaleBatch.Delete();
						}
					}
				}

				// An empty order that never got a printed number and is not a delivery is deleted
				// outright. Otherwise the user is asked whether to void it.
				if (String.IsNullOrEmpty(order.PrintedOrderId) && !order.IsDelivery)
				{
					Logger.CreateLog("Order with id=" + order.OrderId + " DELETED (no details)");
					order.Delete();

					if (activityState != null)
						ActivityState.RemoveState(activityState);

					Finish();
					return;
				}

				this.DisplayDialog(GetString(Resource.String.alert), GetString(Resource.String.template_void_question),
					false, GetString(Resource.String.Yes), GetString(Resource.String.No), (sender1, e1) =>
					{
						Logger.CreateLog("Order with id=" + order.OrderId + " VOIDED from template");

						// A delivery gets a printed number from the invoice id provider before it
						// is voided, so the voided order still carries one.
						if (order.IsDelivery && string.IsNullOrEmpty(order.PrintedOrderId))
							order.PrintedOrderId = InvoiceIdProvider.CurrentProvider().GetId(order);

						order.Finished = true;
						order.Void();
						order.Save();

						if (activityState != null)
							ActivityState.RemoveState(activityState);

						Finish();
					}, null);

				return;
			}

			// Direct orders cannot leave while any sold-by-weight line has weight 0.
			if (!order.AsPresale)
			{
				foreach (var item in order.Details)
				{
					if (item.Product.SoldByWeight && item.Weight == 0f)
					{
						this.DisplayDialog(GetString(Resource.String.msg_invalid_weight), GetString(Resource.String.action_cant_be_completed));
						return;
					}
				}
			}

			if (Config.POIsMandatory || order.Client.POIsMandatory)
			{
				if (String.IsNullOrEmpty(order.PONumber))
				{
					this.DisplayDialog(Resources.GetString(Resource.String.alert), GetString(Resource.String.message_po_empty));
					return;
				}
			}

			if (order.OrderType == OrderType.Bill)
			{
				if (String.IsNullOrEmpty(order.PONumber) && Config.BillNumRequired)
				{
					this.DisplayDialog(Resources.GetString(Resource.String.alert), GetString(Resource.String.message_bill));
					return;
				}
			}

			// ShipDate.Year == 1 means the date is still DateTime.MinValue, that is, never set.
			if (order.AsPresale && Config.ShipDateIsMandatory)
			{
				if (order.ShipDate.Year == 1)
				{
					this.DisplayDialog(Resources.GetString(Resource.String.alert),
									GetString(Resource.String.message_shipdate_empty));
					return;
				}
			}

			// Presale orders reach this check only through the back key, since their done button
			// sends instead. With SendOrderIsMandatory they cannot leave unsent.
			if (order.AsPresale && Config.SendOrderIsMandatory)
			{
				this.DisplayDialog(Resources.GetString(Resource.String.alert), GetString(Resource.String.sendordermandatory));
				return;
			}

			// For direct orders and credits, control passes to EnterCasesInOut and this method
			// returns without finishing the activity.
			if (Config.MustEnterCaseInOut)
			{
				if (order.OrderType == OrderType.Order || order.OrderType == OrderType.Credit)
				{
					if (!order.AsPresale)
					{
						EnterCasesInOut(true);
						return;
					}
				}
			}

			// EndDate is stamped only once, and it is saved before the checks below, so a later
			// failure (such as missing lots) still leaves the stamp and any new presale number
			// saved.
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
					this.DisplayDialog(Resources.GetString(Resource.String.alert), Resources.GetString(Resource.String.message_empty_lots));
					return;
				}
			}

			if (activityState != null)
				ActivityState.RemoveState(activityState);

			Finish();
		}

		// Each time the screen becomes visible it copies the last known coordinates onto the
		// order. It then registers an ActivityState entry keyed by this class's full name and
		// holding the order id, unless one already exists. The exit paths in FinalizeOrder and
		// SendIt remove that entry.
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

			var activityState = ActivityState.GetState(GetType().FullName);

			if (activityState == null)
			{
				activityState = new ActivityState();
				activityState.ActivityType = GetType().FullName;
				activityState.State[orderIdIntent] = order.OrderId.ToString();
				ActivityState.AddState(activityState);
			}
		}

		// Finished orders cannot be edited after returning to this screen. The offer toast is
		// shown at most once, guarded by offerToastShowed, which is set on the first resume
		// whether or not any offers exist.
		protected override void OnResume()
		{
			base.OnResume();

			if (order.Finished)
			{
				addSalesButton.Enabled = addDumpButton.Enabled = addReturnButton.Enabled = doneButton.Enabled = false;
			}

			if (!offerToastShowed && offers.Count > 0)
			{
				Toast.MakeText(this, Resource.String.offeravailable, ToastLength.Long).Show();
			}

			offerToastShowed = true;

			LoadNextActivity();
		}

		// The back key always goes through FinalizeOrder, so the screen can only be left after its
		// checks pass. Returning true consumes the key so the platform does not close the activity
		// itself.
		public override bool OnKeyDown([GeneratedEnum] Keycode keyCode, KeyEvent e)
		{
			if (keyCode == Keycode.Back)
			{
				FinalizeOrder();
				return true;
			}

			return base.OnKeyDown(keyCode, e);
		}

		// The "C" format uses the current culture's currency symbol and decimals.
		void RefreshTotals()
		{
			itemsTotalTV.Text = GetString(Resource.String.items) + order.Details.Sum(x => x.Qty);
			subtotalTV.Text = GetString(Resource.String.subtotal) + order.CalculateItemCost().ToString("C");
			discountTV.Text = GetString(Resource.String.Discount) + order.CalculateDiscount().ToString("C");
			taxTV.Text = GetString(Resource.String.tax) + order.CalculateTax().ToString("C");
			totalTV.Text = GetString(Resource.String.total) + order.OrderTotalCost().ToString("C");
		}

		// With a single category the category picker is skipped and the catalog opens directly.
		// The item type codes match SyncLinesWithOrder: 0 is a sale, 1 a damaged credit (dump), 2
		// any other credit (return).
		void SingleCategoryHandler(int itemType)
		{
			Intent intent = new Intent(this, typeof(AdvancedCatalog.AdvancedCatalogActivity));
			intent.PutExtra("orderIdIntent", order.OrderId);
			intent.PutExtra("itemTypeIntent", itemType);
			StartActivity(intent);
		}

		// Opens the category list for returns (item type 2); with a single category,
		// SingleCategoryHandler opens the catalog directly.
		void AddReturnButton_Click(object sender, EventArgs e)
		{
			if (Category.Categories.Count == 1)
			{
				SingleCategoryHandler(2);
				return;
			}

			Intent intent = new Intent(this, typeof(AdvancedCatalog.AdvancedCategoriesActivity));
			intent.PutExtra("orderIdIntent", order.OrderId);
			intent.PutExtra("itemTypeIntent", 2);
			StartActivity(intent);
		}

		// Same flow as AddReturnButton_Click, with item type 1 for dumps.
		void AddDumpButton_Click(object sender, EventArgs e)
		{
			if (Category.Categories.Count == 1)
			{
				SingleCategoryHandler(1);
				return;
			}

			Intent intent = new Intent(this, typeof(AdvancedCatalog.AdvancedCategoriesActivity));
			intent.PutExtra("orderIdIntent", order.OrderId);
			intent.PutExtra("itemTypeIntent", 1);
			StartActivity(intent);
		}

		// Same flow, with item type 0 for sales.
		void AddSalesButton_Click(object sender, EventArgs e)
		{
			if (Category.Categories.Count == 1)
			{
				SingleCategoryHandler(0);
				return;
			}

			Intent intent = new Intent(this, typeof(AdvancedCatalog.AdvancedCategoriesActivity));
			intent.PutExtra("orderIdIntent", order.OrderId);
			intent.PutExtra("itemTypeIntent", 0);
			StartActivity(intent);
		}

		// Full rebuild from the order: it reruns PrepareList, applies the Selected filter, sorts
		// by selectedCriteria, rebinds the list and updates the totals. The search text is not
		// applied here, unlike in Filter.
		void Refresh()
		{
			PrepareList();

			var linesToShow = lines;

			if (whatToViewInList == WhatToViewInList.Selected)
			{
				linesToShow = linesToShow.Where(x => x.Details.FirstOrDefault(y => y.Detail != null) != null).ToList();
			}

			linesToShow = SortByCriteria(selectedCriteria, linesToShow);
			adapter = new LinesAdapter(this, linesToShow);
			listView.Adapter = adapter;

			RefreshTotals();
		}

		// History rows are added only for plain orders, and only when neither isVendor nor
		// Config.LeftOrderTemplateEmpty is set. In every case SyncLinesWithOrder then attaches the
		// order's existing details and adds rows for products outside the history.
		void PrepareList()
		{
			lines = new List<AdvancedCatalog.AdvancedCatalogItem>();

			if (isVendor || Config.LeftOrderTemplateEmpty || order.OrderType != OrderType.Order)
			{
				SyncLinesWithOrder();
				return;
			}

			// The client's product history is loaded once and cached on the client object, so
			// later rebuilds reuse it.
			if (order.Client.ClientProductHistory == null)
				order.Client.ClientProductHistory = InvoiceDetail.GetProductHistoryDictionary(order.Client, true);

			var dic = order.Client.ClientProductHistory;

			foreach (var item in dic)
			{
				// History rows are always sales rows (item type 0).
				AdvancedCatalog.AdvancedCatalogItem tempL = new AdvancedCatalog.AdvancedCatalogItem() { Product = item.Key, ItemType = 0 };
				lines.Add(tempL);
				tempL.History = item.Value;
				// A product without units of measure gets a single unit row with no UoM. Otherwise
				// there is one row per unit, each priced by that unit's conversion factor.
				if (tempL.Product.UnitOfMeasures.Count == 0)
				{
					var tempD = new AdvancedCatalog.AdvancedCatalogDetail() { Product = tempL.Product, ItemType = 0 };
					tempD.ExpectedPrice = Product.GetPriceForProduct(tempL.Product, order, false, false, true);
					double tempSpecialPrice = 0.0;

					// A client special price replaces the list price as both the expected and the
					// current price, and marks the row as coming from the special price.
					if (Offer.ProductHasSpecialPriceForClient(tempL.Product, order.Client, out tempSpecialPrice))
					{
						tempD.ExpectedPrice = tempSpecialPrice;
						tempD.Price = tempSpecialPrice;
						tempD.IsFromEspecial = true;
					}					
					else
					{
						tempD.Price = tempD.ExpectedPrice;
					}

					tempL.Details.Add(tempD);
				}
				else
				{
					foreach (var uom in tempL.Product.UnitOfMeasures)
					{
						var tempD = new AdvancedCatalog.AdvancedCatalogDetail() { Product = tempL.Product, ItemType = 0 };
						tempD.ExpectedPrice = Product.GetPriceForProduct(tempL.Product, order, false, false, true);
						double tempSpecialPrice = 0.0;

						if (Offer.ProductHasSpecialPriceForClient(tempL.Product, order.Client, out tempSpecialPrice))
						{
							tempD.ExpectedPrice = tempSpecialPrice;
							tempD.Price = tempSpecialPrice;
							tempD.IsFromEspecial = true;
						}
						else
						{
							tempD.Price = tempD.ExpectedPrice;
						}

						// Prices are per base unit until multiplied here. Example: a base price of
						// 2.00 with a conversion of 12 gives 24.00 for that unit.
						tempD.UoM = uom;					
						tempD.ExpectedPrice *= uom.Conversion;
						tempD.Price *= uom.Conversion;
						tempL.Details.Add(tempD);
					}
				}
			}

			SyncLinesWithOrder();
		}

		// Each order detail is matched to a row by product and item type. A missing row is created
		// and priced the same way PrepareList prices history rows. The detail is then attached to
		// the unit row with the same UoM, and that row takes the detail's price.
		void SyncLinesWithOrder()
		{
			foreach (var item in order.Details)
			{
				// A non-credit detail is 0 (sale); a damaged credit is 1 (dump); any other credit
				// is 2 (return).
				int itemType = item.IsCredit ? (item.Damaged ? 1 : 2) : 0;

				AdvancedCatalog.AdvancedCatalogItem found = lines.FirstOrDefault(x => x.Product.ProductId == item.Product.ProductId && x.ItemType == itemType);
				if (found == null)
				{
					found = new AdvancedCatalog.AdvancedCatalogItem() { Product = item.Product, ItemType = itemType };
					lines.Add(found);

					if (found.Product.UnitOfMeasures.Count == 0)
					{
						var temp = new AdvancedCatalog.AdvancedCatalogDetail() { Product = found.Product, ItemType = itemType };
						temp.ExpectedPrice = Product.GetPriceForProduct(found.Product, order, false, false, true);

						double tempSpecialPrice = 0.0;

						if (Offer.ProductHasSpecialPriceForClient(found.Product, order.Client, out tempSpecialPrice))
						{
							temp.ExpectedPrice = tempSpecialPrice;
							temp.Price = tempSpecialPrice;
							temp.IsFromEspecial = true;
						}
						else
						{
							temp.Price = temp.ExpectedPrice;
						}

						found.Details.Add(temp);
					}
					else
					{
						foreach (var uom in found.Product.UnitOfMeasures)
						{
							var temp = new AdvancedCatalog.AdvancedCatalogDetail() { Product = found.Product, ItemType = itemType };
							temp.ExpectedPrice = Product.GetPriceForProduct(found.Product, order, false, false, true);

							double tempSpecialPrice = 0.0;

							if (Offer.ProductHasSpecialPriceForClient(found.Product, order.Client, out tempSpecialPrice))
							{
								temp.ExpectedPrice = tempSpecialPrice;
								temp.Price = tempSpecialPrice;
								temp.IsFromEspecial = true;
							}
							else
							{
								temp.Price = temp.ExpectedPrice;
							}

							temp.UoM = uom;
							temp.ExpectedPrice *= uom.Conversion;
							temp.Price *= uom.Conversion;
							found.Details.Add(temp);
						}
					}
				}

				// A detail whose UoM matches none of the row's units stays in the order but is not
				// attached to any unit row. If two details share product, type and UoM, the later
				// one is the one left attached.
				var existent = found.Details.FirstOrDefault(x => EqualsUom(x.UoM, item.UnitOfMeasure));
				if (existent != null)
				{
					existent.Price = item.Price;
					existent.Detail = item;

					double tempSpecialPrice = 0.0;

					// With a special price for this unit, the flag is recomputed from the actual
					// price. Example: a special of 1.50 with a detail price of 1.50 gives true,
					// while 1.75 gives false. Without a special price the flag keeps the value set
					// when the row was built.
					if (Offer.ProductHasSpecialPriceForClient(item.Product, order.Client, out tempSpecialPrice, item.UnitOfMeasure))
					{
						existent.IsFromEspecial = existent.Price == tempSpecialPrice;
					}
				}
			}
		}

		// Two missing units count as equal, so a detail without a UoM matches the single unit row
		// built for a product with no units; otherwise units match by Id.
		protected bool EqualsUom(UnitOfMeasure uom1, UnitOfMeasure uom2)
		{
			if (uom1 == null && uom2 == null)
			{
				return true;
			}

			return uom1 != null && uom2 != null && uom1.Id == uom2.Id;
		}

		public override void OnDecodeData(object sender, EventArgs e)
		{

		}

		// Reached when this SingleTop instance is brought back by an intent, such as after adding
		// items in the catalog.
		protected override void OnNewIntent(Intent intent)
		{
			base.OnNewIntent(intent);
			Refresh();
		}

		// Called from the PO dialog after saving; on this screen only the totals need redrawing.
		protected override void UpdateUI()
		{
			RefreshTotals();
		}

		// The order must have at least one detail. Presale orders must also meet the configured
		// minimum weight and amount and carry any required comments, signature name, ship-via
		// entry and image. Example: with a minimum weight of 50 and a total of 42, the alert shows
		// both values and nothing is sent.
		protected override void SendOrder()
		{
			if (order.Details.Count == 0)
			{
				this.DisplayDialog(GetString(Resource.String.alert), GetString(Resource.String.no_items));
				return;
			}

			if (order.AsPresale)
			{
				var totalWeight = order.TotalWeight;

				if (Config.MinimumWeight > 0 && totalWeight < Config.MinimumWeight)
				{
					this.DisplayDialog(GetString(Resource.String.alert), String.Format(GetString(Resource.String.minimumweight), Config.MinimumWeight, totalWeight));
					return;
				}

				var totalValue = order.OrderTotalCost();

				// The minimum amount check is skipped when Config.Simone is set.
				if (!Config.Simone && Config.MinimumAmount > 0 && totalValue < Config.MinimumAmount)
				{
					this.DisplayDialog(GetString(Resource.String.alert), String.Format(GetString(Resource.String.minimumamount), Config.MinimumAmount.ToString("C"), totalValue.ToString("C")));
					return;
				}

				if (String.IsNullOrEmpty(order.Comments) && Config.PresaleCommMandatory)
				{
					this.DisplayDialog(GetString(Resource.String.alert), GetString(Resource.String.office_comments_empty));
					return;
				}

				if (Config.SignatureNameRequired)
				{
					// if its mandatory lets make sure we have a name
					if (String.IsNullOrEmpty(order.SignatureName))
					{
						this.DisplayDialog(GetString(Resource.String.alert), GetString(Resource.String.sname_empty));
						return;
					}
				}

                if (Config.ShipViaMandatory)
                {
                    // Ship-via is read from the "ShipVia" entry of the order's ExtraFields, in the
                    // same key=value format as the Salesman entry.
                    var theShipVia = DataAccess.GetSingleUDF("ShipVia", order.ExtraFields);

                    if (string.IsNullOrEmpty(theShipVia))
                    {
                        this.DisplayDialog(GetString(Resource.String.alert), GetString(Resource.String.msg_shipvia));
                        return;
                    }
                }

                if (Config.CaptureImages && Config.ImageInOrderMandatory)
				{
					if (order.ImageList.Count <= 0)
					{
						this.DisplayDialog(GetString(Resource.String.msg_invalid_weight), GetString(Resource.String.picture_is_mandatory));
						return;
					}
				}
			}
			ContinueSendingOrder();
		}

		// The ship date is checked only after the user confirms. With Config.PresaleShipDate and
		// no date, the user is sent to pick one, and the send continues from SetDate. With only
		// Config.ShipDateIsMandatory, a missing date stops the send with an alert.
		void ContinueSendingOrder()
		{
			AlertDialog.Builder builder = new AlertDialog.Builder(this);
			builder.SetMessage(Resource.String.confirmsend);
			builder.SetTitle(Resource.String.msg_invalid_weight);
			builder.SetPositiveButton(Resource.String.Yes, (sender1, e1) =>
			{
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
						this.DisplayDialog(Resources.GetString(Resource.String.alert),
										GetString(Resource.String.message_shipdate_empty));
						return;
					}
				}

				SendIt();
			});

			builder.SetNegativeButton(Resource.String.No, (sender1, e1) =>
			{
			});				

			builder.SetCancelable(true);
			AlertDialog alert = builder.Create();
			alert.Show();
		}

		// The UI thread shows a progress dialog and queues the upload on the thread pool. The
		// worker stamps EndDate, assigns a presale number and updates the route as needed, saves,
		// and sends the order's batch. Any exception, including First finding no batch with the
		// order's BatchId, is logged and reported as a connection error.
		void SendIt()
		{
			lock (o)
			{
				// Once a previous upload has succeeded, later calls only log and return.
				if (sent)
				{
					Logger.CreateLog("Order already sent");
					return;
				}

				var progressDialog = ProgressDialog.Show(this, GetString(Resource.String.wait), GetString(Resource.String.sendingorders), true);

				string responseMessage = null;

				ThreadPool.QueueUserWorkItem(state =>
				{
					try
					{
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

						DataAccess.SendTheOrders(new[] { Batch.List.First(x => x.Id == order.BatchId) });

						sent = true;
					}
					catch (Exception e)
					{
						responseMessage = Resources.GetString(Resource.String.connection_error);
						Logger.CreateLog(e);
					}
					finally
					{
						// The result dialog is posted back to the UI thread because the worker
						// cannot touch views. On success its OK removes the saved state and
						// returns to the main activity; on error it only closes and the user stays
						// on this screen.
						RunOnUiThread(() =>
						{
							string message = Resources.GetString(Resource.String.attention_title);
							var error = true;

							if (string.IsNullOrEmpty(responseMessage))
							{
								message = Resources.GetString(Resource.String.success);
								responseMessage = Resources.GetString(Resource.String.order_saved);
								error = false;
							}

							AlertDialog.Builder builder = new AlertDialog.Builder(this);
							builder.SetTitle(message);
							builder.SetMessage(responseMessage);

							builder.SetPositiveButton(Resources.GetString(Resource.String.Ok), (sender1, e1) =>
							{
								if (!error)
								{
									var activityState = ActivityState.GetState(GetType().FullName);
									if (activityState != null)
										ActivityState.RemoveState(activityState);

									GoBackToMainActivity();
								}
							});

							builder.SetCancelable(false);
							AlertDialog alert = builder.Create();
							alert.Show();
						});

						RunOnUiThread(() => { progressDialog.Hide(); });
					}
				});
			}

		}

		// Makes sure the salesman list is loaded before the ship date prompt, because SetDate may
		// need it for the driver choice. If the fetch throws, the user is alerted and the send
		// stops.
		void SendWithShipDate()
		{
			if (Salesman.List == null || Salesman.List.Count == 0)
			{
				try
				{
					DataAccess.GetSalesmanList();
				}
				catch
				{
					// we alert, because if PresaleShipDate is configured then he has to select the ship date
					this.DisplayDialog(GetString(Resource.String.attention_title), GetString(Resource.String.no_salesman_list));
					return;
				}
			}

			// fromSend must be set before SetShipDate, since SetDate reads it to decide whether to
			// continue sending.
			fromSend = true;
			SetShipDate();
		}

		// Picker over every salesman sorted by name, with nothing pre-checked. OK with a choice
		// writes the date, appends a Salesman entry to ExtraFields and sends. OK with nothing
		// checked closes the dialog without saving.
		void SelectSalesman(DateTime date)
		{
			fromSend = false;

			AlertDialog.Builder builder = new AlertDialog.Builder(this);
			builder.SetTitle(GetString(Resource.String.selectsalesman));
			int which = -1;
			var ordered = Salesman.List.OrderBy(x => x.Name).ToList();
			builder.SetSingleChoiceItems(
						ordered.Select(x => x.Name).ToArray(), -1,
						(sender, e) => { which = e.Which; });
			builder.SetCancelable(false);
			builder.SetPositiveButton(GetString(Resource.String.Ok), (sender, e) =>
			{
				if (which > -1)
				{
					order.ShipDate = date;
					if (!string.IsNullOrEmpty(order.ExtraFields))
						order.ExtraFields += "|Salesman=" + ordered[which].Id;
					else
						order.ExtraFields = "Salesman=" + ordered[which].Id;

					order.Save();
					SendIt();
				}
			});

			builder.SetNegativeButton(GetString(Resource.String.Cancel), (sender, e) =>
			{
			});

			Android.App.AlertDialog responseDialog = builder.Create();
			responseDialog.Show();
		}

		// Receives the date chosen in the ship date prompt. Outside a send it saves the date and
		// then asks for a missing mandatory PO, or else for a missing driver. During a send it
		// either asks for the driver, which saves and sends on OK, or saves the date and sends at
		// once.
		protected override void SetDate(DateTime date)
		{
			if (!fromSend)
			{
				order.ShipDate = date;
				order.Save();
			}
			else
			{
				var salesmanSelected = false;
				var existent = DataAccess.GetSingleUDF("Salesman", order.ExtraFields);

				if (!string.IsNullOrEmpty(existent))
				{
					// The stored value counts as a chosen salesman only if that id still exists in
					// Salesman.List.
					var id = Convert.ToInt32(existent);
					var theSalesman = Salesman.List.FirstOrDefault(x => x.Id == id);
					if (theSalesman != null)
					{
						salesmanSelected = true;
					}
				}

				if (Config.SelectDriverFromPresale && !salesmanSelected)
				{
					SelectSalesman(date, true);
				}
				else
				{
					order.ShipDate = date;
					order.Save();

					SendIt();
				}

				return;
			}

			// ask for PO
			if (order.AsPresale && (Config.POIsMandatory || order.Client.POIsMandatory) &&
				string.IsNullOrEmpty(order.PONumber))
			{
				GetPONumber();
				return;
			}				
				
			if (order.AsPresale && Config.SelectDriverFromPresale && string.IsNullOrEmpty(order.ExtraFields))
			{
				SelectSalesman(date, false);
			}
		}

		protected override void UseLspInAllLines()
		{
			//just for the template
		}

		// Values are implicit, 0 to 6, and equal each option's position in the sort dialog.
		// Reordering the members reorders the dialog and changes the meaning of the stored
		// selection.
		enum SortCriteria
		{            
            ProductName,
			ProductCode,
			Category,
			InStock,
			Qty,
			Descending,
			OrderOfEntry,
		}

		// Switches between all lines and only lines with a detail. Filter keeps the current search
		// text but does not re-sort.
		protected override void WhatToViewClicked()
		{
			if (whatToViewInList == WhatToViewInList.Selected)
				whatToViewInList = WhatToViewInList.All;
			else
				whatToViewInList = WhatToViewInList.Selected;

			Filter();
		}

		// Plain pair used only by the category sort, so lines can be ordered by category name and
		// then by product name.
		class T
		{
			public string CategoryName { get; set; }
			public AdvancedCatalog.AdvancedCatalogItem Line { get; set; }			
		}

		// One row per catalog item, holding the product's picture, type label, up to three history
		// entries and on-hand stock. A nested non-scrolling list uses DetailsLineAdapter to show
		// one sub-row per unit. GetItem returns null and the item id is the position, so rows are
		// identified only by position in Source.
		protected class LinesAdapter : BaseAdapter
		{
			protected AdvancedTemplateActivity activity;

			public List<AdvancedCatalog.AdvancedCatalogItem> Source { get; set; }

			public LinesAdapter(AdvancedTemplateActivity context, List<AdvancedCatalog.AdvancedCatalogItem> list)
			{
				activity = context;
				Source = list;
			}

			public override int Count
			{
				get { return Source.Count; }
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
			/// Rows are recycled, so every view is refilled on each call. The click handlers are
			/// removed before being added so a recycled row carries exactly one of each. The
			/// picture click is attached only when a product image exists.
			/// </summary>
			public override View GetView(int position, View convertView, ViewGroup parent)
			{
				var isFirst = convertView == null;
				var view = convertView ?? activity.LayoutInflater.Inflate(Resource.Layout.Advanced_Sales_Template_Line, parent, false);

				var line = Source[position];

				var itemName = view.FindViewById<TextView>(Resource.Id.itemName);
				var itemPicture = view.FindViewById<ImageView>(Resource.Id.itemImage);
				var inStock = view.FindViewById<TextView>(Resource.Id.itemInStock);
				var typeTV = view.FindViewById<TextView>(Resource.Id.itemType);
				var historyTV = view.FindViewById<TextView>(Resource.Id.historyTV);
				var historyLayout = view.FindViewById<LinearLayout>(Resource.Id.historyLayout);
				var detailsLV = view.FindViewById<NonScrollListView>(Resource.Id.detailsLV);

				itemName.Text = line.Product.Name;

				var foundPicture = false;

				// If loading the image throws, the error is logged and the picture keeps whatever
				// a recycled row last showed.
				try
				{
					var picturePath = ProductImage.GetProductImage(line.Product.ProductId);

					if (picturePath != null)
					{
						var pictureUri = Android.Net.Uri.FromFile(new Java.IO.File(picturePath));
						itemPicture.SetImageURI(pictureUri);
						foundPicture = true;
					}
					else
					{
						itemPicture.SetImageResource(Resource.Drawable.noImage);
					}						
				}
				catch(Exception ex)
				{
					Logger.CreateLog(ex);
				}

				if (line.ItemType == 0)
				{
					typeTV.Text = "";
				}
				else if (line.ItemType == 1)
				{
					typeTV.Text = activity.GetString(Resource.String.dump);
				}
				else
				{
					typeTV.Text = activity.GetString(Resource.String.credit);
				}

				// An empty history shows the single placeholder text; otherwise up to the first
				// three entries of History are listed, with the unused slots blanked.
				if (line.History.Count == 0)
				{
					historyTV.Visibility = ViewStates.Visible;
					historyLayout.Visibility = ViewStates.Gone;
				}
				else
				{
					historyTV.Visibility = ViewStates.Gone;
					historyLayout.Visibility = ViewStates.Visible;
					var first = view.FindViewById<TextView>(Resource.Id.firstHistoryTV);
					var firstAmount = view.FindViewById<TextView>(Resource.Id.firstHistoryAmountTV);

					first.Text = line.History[0].Date.ToShortDateString();

					if (Config.HidePriceInTransaction)
						firstAmount.Text = $"{line.History[0].Quantity}";
					else
						firstAmount.Text = $"{line.History[0].Quantity} @ { line.History[0].Price.ToString("C")}";

					var second = view.FindViewById<TextView>(Resource.Id.secondHistoryTV);
					var secondAmount = view.FindViewById<TextView>(Resource.Id.secondHistoryAmountTV);

					if (line.History.Count > 1)
					{
						second.Text = line.History[1].Date.ToShortDateString();

						if (Config.HidePriceInTransaction)
							secondAmount.Text = $"{line.History[1].Quantity}";
						else
							secondAmount.Text = string.Format("{0} @ {1}", line.History[1].Quantity, line.History[1].Price.ToString("C"));
					}
					else
					{
						second.Text = secondAmount.Text = "";
					}

					var third = view.FindViewById<TextView>(Resource.Id.thirdHistoryTV);
					var thirdAmount = view.FindViewById<TextView>(Resource.Id.thirdHistoryAmountTV);

					if (line.History.Count > 2)
					{
						third.Text = line.History[2].Date.ToShortDateString();

						if (Config.HidePriceInTransaction)
							thirdAmount.Text = $"{line.History[2].Quantity}";
						else
							thirdAmount.Text = string.Format("{0} @ {1}", line.History[2].Quantity, line.History[2].Price.ToString("C"));
					}
					else
					{
						third.Text = thirdAmount.Text = "";
					}
				}
				// On-hand stock is shown in the product's default unit when one is marked default.
				// Example: 48 base units with a default conversion of 12 shows "OH: 4" followed by
				// that unit's name. The value turns red when the rounded amount is 0 or below.
				var inv = line.Product.GetInventory(activity.asPresale);
				var defUOM = "";
				if (line.Product.UnitOfMeasures.Count > 0)
				{
					var theDefaultUOM = line.Product.UnitOfMeasures.FirstOrDefault(x => x.IsDefault);
					if (theDefaultUOM != null)
					{
						inv = inv / theDefaultUOM.Conversion;
						defUOM = theDefaultUOM.Name;
					}
				}

				inStock.Text = "OH: " + (Math.Round(inv, Config.Round)) + " " + defUOM;
				if (Math.Round(inv, Config.Round) <= 0)
				{
					inStock.SetTextColor(activity.Resources.GetColor(Resource.Color.responsive_red));
				}
				else
				{
					inStock.SetTextColor(activity.Resources.GetColor(Resource.Color.material_grey_500));
				}

				// A fresh DetailsLineAdapter is created on every bind, and it gets this row's
				// stock label so quantity edits can update it.
				detailsLV.Adapter = new DetailsLineAdapter(activity, line, inStock);
				detailsLV.Visibility = line.Details.Count == 0 ? ViewStates.Gone : ViewStates.Visible;

				itemPicture.Tag = line;
				itemName.Tag = line;
				inStock.Tag = line;

				itemPicture.Click -= ProductImage_Click;
				itemName.Click -= ProductName_Click;
				inStock.Click -= ProductName_Click;

				itemName.Click += ProductName_Click;
				inStock.Click += ProductName_Click;

				if (foundPicture)
				{
					itemPicture.Click += ProductImage_Click;
				}

				return view;
			}

			/// <summary>
			/// Opens product details for the tapped row, passing the order's client id and the
			/// product id.
			/// </summary>
			void ProductName_Click(object sender, EventArgs e)
			{
				var tag = (sender as TextView).Tag as AdvancedCatalog.AdvancedCatalogItem;

				using (var intent = new Intent(activity, typeof(ProductDetailsActivity)))
				{
					intent.PutExtra("clientId", activity.order.Client.ClientId);
					intent.PutExtra("productId", tag.Product.ProductId);
					activity.StartActivity(intent);
				}
			}

			/// <summary>
			/// Opens the full-size product image; this handler is attached only when a picture was
			/// found.
			/// </summary>
			void ProductImage_Click(object sender, EventArgs e)
			{
				var tag = (sender as ImageView).Tag as AdvancedCatalog.AdvancedCatalogItem;
				activity.RecordGAEvent("ViewImage button");

				using (var intent = new Intent(activity, typeof(ProductImageActivity)))
				{
					intent.PutExtra("productId", tag.Product.ProductId);
					activity.StartActivity(intent);
				}
			}

			/// <summary>
			/// One sub-row per unit of measure of a line. The price and quantity controls write
			/// straight into the order's OrderDetail, creating it on the first non-zero quantity
			/// and removing it when the quantity reaches 0. Each change reruns the discount
			/// calculation, saves the order and refreshes the activity's totals.
			/// </summary>
			protected class DetailsLineAdapter : BaseAdapter
			{
				protected AdvancedTemplateActivity activity;
				public AdvancedCatalog.AdvancedCatalogItem Line { get; set; }
				protected List<AdvancedCatalog.AdvancedCatalogDetail> Source { get; set; }
				public Order Order { get { return activity.order; } }

				/// <summary>
				/// Stock label of the parent row, rewritten after each quantity change.
				/// </summary>
				public TextView OhET { get; set; }

				public DetailsLineAdapter(AdvancedTemplateActivity context, AdvancedCatalog.AdvancedCatalogItem line, TextView oh)
				{
					activity = context;
					Line = line;
					Source = line.Details;
					OhET = oh;
				}

				public override int Count
				{
					get { return Source.Count; }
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
				/// Click handlers are attached only when a view is first inflated. Each bind
				/// replaces the shared tag, and the handlers read everything from that tag, so a
				/// recycled view acts on the detail it currently shows.
				/// </summary>
				public override View GetView(int position, View convertView, ViewGroup parent)
				{
					var isFirst = convertView == null;
					var view = convertView ?? activity.LayoutInflater.Inflate(Resource.Layout.Advanced_Sales_Template_DetailLine, parent, false);

					var detail = Source[position];

					var freeItemCheckBox = view.FindViewById<CheckBox>(Resource.Id.freeItemChk);
					var uomTV = view.FindViewById<TextView>(Resource.Id.uomTV);
					var priceTV = view.FindViewById<TextView>(Resource.Id.priceTV);
					var decButton = view.FindViewById<Button>(Resource.Id.decButton);
					var incButton = view.FindViewById<Button>(Resource.Id.incButton);
					var qtyTV = view.FindViewById<TextView>(Resource.Id.qtyTV);

					if (!Config.AllowFreeItems)
						freeItemCheckBox.Visibility = ViewStates.Invisible;

					if (Config.HidePriceInTransaction)
						priceTV.Visibility = ViewStates.Gone;

					if (detail.Detail != null && detail.Detail.IsFreeItem)
						freeItemCheckBox.Checked = true;

					if (detail.UoM != null)
					{
						uomTV.Visibility = ViewStates.Visible;
						uomTV.Text = activity.GetString(Resource.String.uom) + detail.UoM.Name;
					}
					else
					{
						uomTV.Visibility = ViewStates.Gone;
					}

					priceTV.Text = activity.GetString(Resource.String.price) + detail.Price.ToString("C");
					qtyTV.Text = (detail.Detail == null ? 0 : detail.Detail.Qty).ToString();

					// In this scope T is DetailsLineAdapter's own tag class. All five controls of
					// the sub-row share this one instance.
					var theTag = new T() { QtyET = qtyTV, PriceET = priceTV, Detail = detail, DecButton = decButton };
					qtyTV.Tag = theTag;
					decButton.Tag = theTag;
					incButton.Tag = theTag;
					priceTV.Tag = theTag;
					freeItemCheckBox.Tag = theTag;

					// Decrement is only possible once the unit has an order detail.
					decButton.Enabled = detail.Detail != null;

					if (isFirst)
					{
						freeItemCheckBox.Click += View_Click;
						qtyTV.Click += Qty_Click;
						decButton.Click += DecButton_Click;
						incButton.Click += IncButton_Click;
						priceTV.Click += Price_Click;
					}

					return view;
				}

				/// <summary>
				/// Checking the box zeroes the unit's price and, if a detail exists, marks it free
				/// and saves. Unchecking restores the client's list price times the unit
				/// conversion, for example 2.00 × 6 = 12.00. Without a detail only the row's price
				/// changes, and a detail created later copies it.
				/// </summary>
				void View_Click(object sender, EventArgs e)
				{
					var tag = (sender as CheckBox).Tag as T;

					var chk = sender as CheckBox;

					if (chk.Checked)
					{
						tag.Detail.Price = 0;
						tag.Detail.ExpectedPrice = 0;
						tag.PriceET.Text = activity.GetString(Resource.String.extprice) + tag.Detail.Price.ToString("C");

						if (tag.Detail.Detail != null)
						{
							tag.Detail.Detail.Price = 0;
							tag.Detail.Detail.ExpectedPrice = 0;
							tag.Detail.Detail.IsFreeItem = true;
							Order.Save();
							activity.RefreshTotals();
						}
					}
					else
					{
						tag.Detail.Price = Product.GetPriceForProduct(tag.Detail.Product, Order.Client);
						if (tag.Detail.UoM != null)
							tag.Detail.Price *= tag.Detail.UoM.Conversion;
						tag.Detail.ExpectedPrice = tag.Detail.Price;
						tag.PriceET.Text = activity.GetString(Resource.String.extprice) + tag.Detail.Price.ToString("C");
						if (tag.Detail.Detail != null)
						{
							tag.Detail.Detail.Price = tag.Detail.Price;
							tag.Detail.Detail.ExpectedPrice = tag.Detail.Price;
							tag.Detail.Detail.IsFreeItem = false;
							Order.Save();
							activity.RefreshTotals();
						}
					}
				}

				/// <summary>
				/// Refused outright when Config.CanChangePrice denies a change for this order,
				/// product and credit flag. Text that does not parse as a number closes the dialog
				/// without change. Only sales units (item type 0) are checked against the price
				/// rules, and only when Config.AnyPriceIsAcceptable is off.
				/// </summary>
				void Price_Click(object sender, EventArgs e)
				{					
					var tag = (sender as TextView).Tag as T;
					var item = tag.Detail;

					if (!Config.CanChangePrice(activity.order, item.Product, item.ItemType > 0))
					{
						activity.DisplayDialog(activity.Resources.GetString(Resource.String.alert), "You cannot change the price");
						return;
					}

					LayoutInflater li = LayoutInflater.From(activity);
					View promptsView = li.Inflate(Resource.Layout.AccountQty, null);

					AlertDialog.Builder alertdialogbuilder = new AlertDialog.Builder(activity);
					alertdialogbuilder.SetView(promptsView);

					var title = promptsView.FindViewById<TextView>(Resource.Id.textView1);
					title.Text = activity.GetString(Resource.String.price);
					var userInput = promptsView.FindViewById<EditText>(Resource.Id.editText);
					userInput.Text = item.Price.ToString();
					userInput.SetSelectAllOnFocus(true);

					alertdialogbuilder.SetCancelable(false).SetPositiveButton(activity.GetString(Resource.String.dontskip), new System.EventHandler<DialogClickEventArgs>((object sender1, DialogClickEventArgs e1) =>
						{
							double value = item.Price;
							if (!double.TryParse(userInput.Text, out value))
								return;

							if (!Config.AnyPriceIsAcceptable)
							{
								var expectedPrice = Product.GetPriceForProduct(item.Product, Order, item.ItemType > 0, item.ItemType == 1, true);
								var lowestAcceptablePrice = item.Product.LowestAcceptablePrice;

								if (item.UoM != null)
								{
									lowestAcceptablePrice *= item.UoM.Conversion;
									expectedPrice *= item.UoM.Conversion;
								}

								// A price below the lowest acceptable price passes only if it
								// rounds to the expected price. With Config.CanIncreasePrice,
								// anything below the expected price is refused. Example: expected
								// 10.00, lowest 8.00: 7.50 is refused; 9.00 passes unless
								// Config.CanIncreasePrice is set.
								if (item.ItemType == 0)
								{
									if (value < lowestAcceptablePrice && Math.Round(value, Config.Round) != Math.Round(expectedPrice, Config.Round))
									{
										activity.DisplayDialog(activity.Resources.GetString(Resource.String.alert), activity.Resources.GetString(Resource.String.price_error));
										return;
									}
									else if (Config.CanIncreasePrice && Math.Round(value, Config.Round) < Math.Round(expectedPrice, Config.Round))
									{
										activity.DisplayDialog(activity.Resources.GetString(Resource.String.alert), activity.Resources.GetString(Resource.String.price_error));
										return;
									}
								}
							}

							item.Price = value;

							if (item.Detail != null)
							{
								item.Detail.Price = value;
							}

							if (Config.Simone)
								Order.SimoneCalculateDiscount();
							else
								Order.RecalculateDiscounts();

							Order.Save();
							activity.RefreshTotals();
							// The label shows the bare number here, without the currency format
							// used elsewhere.
							tag.PriceET.Text = value.ToString();
						}))
					.SetNegativeButton(activity.GetString(Resource.String.Cancel), new System.EventHandler<DialogClickEventArgs>((object sender2, DialogClickEventArgs e2) => { }));

					Android.App.AlertDialog alert = alertdialogbuilder.Create();
					alert.Show();

					alert.Window.SetSoftInputMode(Android.Views.SoftInput.StateAlwaysVisible);
				}

				/// <summary>
				/// Asks for an exact quantity. Zero removes the unit's detail; any other value
				/// creates the detail if needed and sets its quantity. Non-numeric text shows an
				/// alert and changes nothing.
				/// </summary>
				void Qty_Click(object sender, EventArgs e)
				{
					var tag = (sender as TextView).Tag as T;
					var item = tag.Detail;

					LayoutInflater li = LayoutInflater.From(activity);
					View promptsView = li.Inflate(Resource.Layout.AccountQty, null);

					AlertDialog.Builder alertdialogbuilder = new AlertDialog.Builder(activity);
					alertdialogbuilder.SetView(promptsView);

					var userInput = promptsView.FindViewById<EditText>(Resource.Id.editText);
					userInput.Text = (item.Detail == null ? 0 : item.Detail.Qty).ToString();

					if (activity.order.AsPresale && Config.DontAllowDecimalsInQty)
						userInput.InputType = InputTypes.ClassNumber;

					// Under Config.CaribCustomization, a sales unit whose Package parses above 1
					// opens no dialog at all if any unit of measure belongs to the product's UoM
					// family. Otherwise it allows decimals and resets an existing detail's price
					// to the no-pricing price.
					if (Config.CaribCustomization && item.ItemType == 0)
					{
						var packageCase = 0F;
						float.TryParse(item.Product.Package, out packageCase);
						if (packageCase > 1)
						{
							if (UnitOfMeasure.List.Any(x => x.FamilyId == item.Product.UoMFamily))
								return;

							userInput.InputType = InputTypes.ClassNumber | InputTypes.NumberFlagDecimal;
							if (item.Detail != null)
							{
								var price = 0.0;
								price = Math.Round(Product.GetPriceForProduct(item.Product, Order.Client,noPricing: true), Config.Round);

								item.Detail.Price = item.Detail.ExpectedPrice = price;
							}						
						}			
					}

					userInput.SetSelectAllOnFocus(true);

					alertdialogbuilder.SetCancelable(false).SetPositiveButton(activity.GetString(Resource.String.dontskip), new System.EventHandler<DialogClickEventArgs>((object sender1, DialogClickEventArgs e1) =>
						{
							float value = 0;
							if (!float.TryParse(userInput.Text, out value))
							{
								activity.DisplayDialog(activity.Resources.GetString(Resource.String.attention_title), activity.Resources.GetString(Resource.String.non_numeric_qty));
								return;
							}

							// Available stock is current inventory plus this detail's quantity
							// already taken, both in base units. Example: inventory 10, detail 2
							// units of conversion 6, so 10 + 12 = 22 available; entering 4 units
							// needs 24 and is refused. The check runs only with
							// Config.CheckInventoryInPreSale and without Config.CanGoBelow0, and
							// never for credits.
							var inventary = item.Product.GetInventory(activity.order.AsPresale);
							var currentQty = value;
							if (item.UoM != null)
							{
								currentQty = currentQty * item.UoM.Conversion;
							}

							if (item.Detail != null)
							{
								var tempQty = item.Detail.Qty;
								if (item.UoM != null)
								{
									tempQty = tempQty * item.UoM.Conversion;
								}

								inventary += tempQty;
							}

							var isADump = item.Detail != null ? item.Detail.IsCredit : false;
							if (Config.CheckInventoryInPreSale && !Config.CanGoBelow0 && inventary < currentQty && !isADump)
							{
								activity.DisplayDialog(activity.Resources.GetString(Resource.String.alert), activity.Resources.GetString(Resource.String.dont_have_enough_inventory) + " " + item.Product.Name);
								return;
							}
							
							if (value == 0)
							{
								if (item.Detail != null)
								{
									// The detail's quantity is given back to inventory before the
									// detail leaves the order.
									Order.UpdateInventory(item.Detail, 1);

									Order.Details.Remove(item.Detail);
									item.Detail = null;
								}
							}
							else
							{
								if (item.Detail == null)
								{
									item.Detail = new OrderDetail(item.Product, 0, activity.order);
									item.Detail.ExpectedPrice = item.ExpectedPrice;
									item.Detail.Price = item.Price;
									item.Detail.UnitOfMeasure = item.UoM;
									item.Detail.IsCredit = item.ItemType > 0;
									item.Detail.Damaged = item.ItemType == 1;
									Order.Details.Add(item.Detail);
								}

								// First the old quantity is returned, then the new one is taken,
								// so the inventory moves by the difference. Example: going from 3
								// to 5 adds 3 back and takes 5, for a net change of 2.
								Order.UpdateInventory(item.Detail, 1);
								item.Detail.Qty = value;
								Order.UpdateInventory(item.Detail, -1);
							}

							if (Config.Simone)
								Order.SimoneCalculateDiscount();
							else
								Order.RecalculateDiscounts();

							Order.Save();
							activity.RefreshTotals();

							// Stock shown in the default unit, the same way the parent row
							// computes it.
							var inv = item.Product.GetInventory(activity.asPresale);
							var defUOM = "";
							if (item.Product.UnitOfMeasures.Count > 0)
							{
								var theDefaultUOM = item.Product.UnitOfMeasures.FirstOrDefault(x => x.IsDefault);
								if (theDefaultUOM != null)
								{
									inv = inv / theDefaultUOM.Conversion;
									defUOM = theDefaultUOM.Name;
								}
							}

							OhET.Text = "OH: " + (Math.Round(inv, Config.Round)) + " " + defUOM;

							tag.DecButton.Enabled = item.Detail != null;
							tag.QtyET.Text = value.ToString();
						}))
					.SetNegativeButton(activity.GetString(Resource.String.Cancel), new System.EventHandler<DialogClickEventArgs>((object sender2, DialogClickEventArgs e2) => { }));

					Android.App.AlertDialog alert = alertdialogbuilder.Create();
					alert.Show();

					alert.Window.SetSoftInputMode(Android.Views.SoftInput.StateAlwaysVisible);
				}

				/// <summary>
				/// Adds one unit. It is refused when taking one unit in base units would push
				/// inventory below zero, unless Config.CanGoBelow0 is set or the detail is a
				/// credit. Example: with a unit conversion of 12 and 5 in stock, 5 − 12 &lt; 0, so
				/// the tap is refused.
				/// </summary>
				void IncButton_Click(object sender, EventArgs e)
				{
					var tag = (sender as Button).Tag as T;
					var item = tag.Detail;

					var inv = item.Product.GetInventory(activity.order.AsPresale);
					var tempQty = 1F;
					if (item.UoM != null)
					{
						tempQty = tempQty * item.UoM.Conversion;
					}

					var isADump = item.Detail != null ? item.Detail.IsCredit : false;
					if (!Config.CanGoBelow0 && !isADump && inv - tempQty < 0)
					{
						activity.DisplayDialog(activity.Resources.GetString(Resource.String.alert), activity.Resources.GetString(Resource.String.dont_have_enough_inventory2));
						return;
					}

					if (item.Detail == null)
					{
						item.Detail = new OrderDetail(item.Product, 0, activity.order);
						item.Detail.ExpectedPrice = item.ExpectedPrice;
						item.Detail.Price = item.Price;
						item.Detail.UnitOfMeasure = item.UoM;
						item.Detail.IsCredit = item.ItemType > 0;
						item.Detail.Damaged = item.ItemType == 1;
						Order.Details.Add(item.Detail);
					}

					// Return, change, take: the same pattern as the quantity dialog, so the net
					// inventory change is exactly one unit.
					Order.UpdateInventory(item.Detail, 1);
					item.Detail.Qty++;
					Order.UpdateInventory(item.Detail, -1);

					if (Config.Simone)
						Order.SimoneCalculateDiscount();
					else
						Order.RecalculateDiscounts();

					Order.Save();

					activity.RefreshTotals();
					
					tag.QtyET.Text = item.Detail.Qty.ToString();

					var oh = item.Product.GetInventory(activity.asPresale);
					string defUom = null;
					if (item.Product.UnitOfMeasures.Count > 0)
					{
						var theDefaultUOM = item.Product.UnitOfMeasures.FirstOrDefault(x => x.IsDefault);
						if (theDefaultUOM != null)
						{
							oh = oh / theDefaultUOM.Conversion;
							defUom = theDefaultUOM.Name;
						}
					}

					if (item.Detail != null)
					{
						tag.PriceET.Text = activity.GetString(Resource.String.extprice2) + " " + item.Detail.Price.ToString("C");
					}

					// Red only when stock is exactly 0 after the tap, unlike the row binding,
					// which also turns negative stock red.
					if (oh == 0)
						OhET.SetTextColor(activity.Resources.GetColor(Resource.Color.responsive_red));
					else
						OhET.SetTextColor(activity.Resources.GetColor(Resource.Color.material_grey_500));

					OhET.Text = "OH: " + Math.Round(oh, Config.Round) + (string.IsNullOrEmpty(defUom) ? string.Empty : " " + defUom);
					tag.DecButton.Enabled = true;
				}

				/// <summary>
				/// Takes one unit off, never going below 0. At 0 the detail leaves the order.
				/// Without a detail the tap only reruns discounts, saves and refreshes the labels.
				/// </summary>
				void DecButton_Click(object sender, EventArgs e)
				{					
					var tag = (sender as Button).Tag as T;
					var item = tag.Detail;
					if (item.Detail != null)
					{
						Order.UpdateInventory(item.Detail, 1);
						item.Detail.Qty--;
						if (item.Detail.Qty < 0)
							item.Detail.Qty = 0;
						Order.UpdateInventory(item.Detail, -1);

						if (item.Detail.Qty == 0)
						{
							Order.Details.Remove(item.Detail);
							item.Detail = null;
						}
					}

					if (Config.Simone)
						Order.SimoneCalculateDiscount();
					else
						Order.RecalculateDiscounts();

					Order.Save();

					activity.RefreshTotals();

					tag.QtyET.Text = item.Detail == null ? "0" : item.Detail.Qty.ToString();
					var oh = item.Product.GetInventory(activity.asPresale);
					string defUom = null;
					if (item.Product.UnitOfMeasures.Count > 0)
					{
						var theDefaultUOM = item.Product.UnitOfMeasures.FirstOrDefault(x => x.IsDefault);
						if (theDefaultUOM != null)
						{
							oh = oh / theDefaultUOM.Conversion;
							defUom = theDefaultUOM.Name;
						}
					}

					if (item.Detail != null)
					{
						tag.PriceET.Text = activity.GetString(Resource.String.extprice2) + " " + item.Detail.Price.ToString("C");
					}

					if (oh == 0)
						OhET.SetTextColor(activity.Resources.GetColor(Resource.Color.responsive_red));
					else
						OhET.SetTextColor(activity.Resources.GetColor(Resource.Color.material_grey_500));

					OhET.Text = "OH: " + Math.Round(oh, Config.Round) + (string.IsNullOrEmpty(defUom) ? string.Empty : " " + defUom);
					tag.DecButton.Enabled = item.Detail != null;
				}

				/// <summary>
				/// Same validation and update steps as the quantity dialog's OK handler, but it
				/// reads the quantity from the tag's text view. Its inventory check does not depend
				/// on Config.CheckInventoryInPreSale.
				/// </summary>
				void Qty_TextChanged(object sender, TextChangedEventArgs e)
				{
					var tag = (sender as EditText).Tag as T;
					var item = tag.Detail;

					float newDec = 0;
					if (!float.TryParse(tag.QtyET.Text, out newDec))
					{
						activity.DisplayDialog(activity.GetString(Resource.String.attention_title), activity.GetString(Resource.String.non_numeric_qty));
						return;
					}

					var inv = item.Product.GetInventory(activity.order.AsPresale);
					var newQty = newDec;
					if (item.UoM != null)
					{
						newQty = newQty * item.UoM.Conversion;
					}

					if (item.Detail != null)
					{
						var tempQty = item.Detail.Qty;
						if (item.UoM != null)
						{
							tempQty = tempQty * item.UoM.Conversion;
						}

						inv += tempQty;
					}

					var isADump = item.Detail != null ? item.Detail.IsCredit : false;
					if (!Config.CanGoBelow0 && !isADump && inv - newQty < 0)
					{
						activity.DisplayDialog(activity.Resources.GetString(Resource.String.alert), activity.Resources.GetString(Resource.String.dont_have_enough_inventory2));
						return;
					}
					
					if (newDec == 0)
					{
						if (item.Detail != null)
						{
							Order.UpdateInventory(item.Detail, 1);
							Order.Details.Remove(item.Detail);
							item.Detail = null;
						}
					}
					else
					{
						if (item.Detail == null)
						{
							item.Detail = new OrderDetail(item.Product, 0, activity.order);
							item.Detail.ExpectedPrice = item.ExpectedPrice;
							item.Detail.Price = item.Price;
							item.Detail.UnitOfMeasure = item.UoM;
							item.Detail.IsCredit = item.ItemType > 0;
							item.Detail.Damaged = item.ItemType == 1;
							Order.Details.Add(item.Detail);
						}

						Order.UpdateInventory(item.Detail, 1);
						item.Detail.Qty = newDec;
						Order.UpdateInventory(item.Detail, -1);
					}

					if (Config.Simone)
						Order.SimoneCalculateDiscount();
					else
						Order.RecalculateDiscounts();

					Order.Save();

					activity.RefreshTotals();

					var oh = item.Product.GetInventory(activity.asPresale);
					var defUom = "";
					if (item.Product.UnitOfMeasures.Count > 0)
					{
						var theDefaultUOM = item.Product.UnitOfMeasures.FirstOrDefault(x => x.IsDefault);
						if (theDefaultUOM != null)
						{
							oh = oh / theDefaultUOM.Conversion;
							defUom = theDefaultUOM.Name;
						}
					}

					OhET.Text = "OH: " + Math.Round(oh, Config.Round) + " " + defUom;
					tag.DecButton.Enabled = item.Detail != null;
				}

				/// <summary>
				/// Derives from Java.Lang.Object because an Android view Tag must hold a Java
				/// object. It links a sub-row's unit with its quantity, price and decrement views.
				/// </summary>
				protected class T : Java.Lang.Object
				{
					public AdvancedCatalog.AdvancedCatalogDetail Detail { get; set; }
					public TextView QtyET { get; set; }
					public TextView PriceET { get; set; }
					public Button DecButton { get; set; }
				}
			}

			/// <summary>
			/// Java-backed holder carrying a product id.
			/// </summary>
			public class T1 : Java.Lang.Object
			{
				public int productId { get; set; }
			}

			/// <summary>
			/// Java-backed holder pairing a chosen unit of measure with a list of units.
			/// </summary>
			class T : Java.Lang.Object
			{
				public UnitOfMeasure SelectedUoM { get; set; }
				public List<UnitOfMeasure> List { get; set; }
			}
		}

	}
}
