/*
 * Builds the category tree for a product catalog and decides which screen a chosen product opens
 * for the current order. OnCreate reads the order id and mode flags from the intent extras and
 * looks up the order. Only after that does FillCategoryList filter the categories by credit mode,
 * inventory rules and the client's category, then nest subcategories under their parents for the
 * list adapter. GoToNextActivity routes a product by par level, consignment, grouped template and
 * order type, and hands bills to GoToBill. Both methods use the same credit-type choice, which
 * remembers the last dialog pick per order in lastOrderId and lastSelectedOption.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using DrameTia;

namespace CalbeRix
{
	public partial class CategoriesActivityNewCatalog : ElmetroScannerActivity
	{
		/// <summary>
		/// Sends a product picked for a bill order to the next screen. The full template returns to
		/// order details, a non-credit item opens AddItemActivity, and a credit item first needs a
		/// credit type. The order of the checks matters because each branch ends the method.
		/// </summary>
		void GoToBill(Product selectedProduct)
		{
			if (Config.UseFullTemplate)
			{
				// The activity class comes from ActivityProvider, which creates an instance by
				// name; only its runtime type is used to build the Intent.
				Type activityType = DataAccess.ActivityProvider.CreateActivity("OrderDetailsActivity").GetType();

				Intent intent = new Intent(this, activityType);
				// Clears the saved activity states above the target type, in step with ClearTop,
				// which brings an already running instance of that activity to the top instead of
				// stacking a new one. lastProductIdIntent passes the chosen product back to that
				// screen.
				ActivityState.RemoveStatesUntilGetType(activityType.FullName);
				intent.AddFlags(ActivityFlags.ClearTop);
				intent.PutExtra(orderIdIntent, order.OrderId);
				intent.PutExtra("lastProductIdIntent", selectedProduct.ProductId);
				StartActivity(intent);
				return;
			}

			if (!asCreditItem)
			{
				Type activityType = DataAccess.ActivityProvider.CreateActivity("AddItemActivity").GetType();
				using (Intent intent = new Intent(this, activityType))
				{
					intent.PutExtra("productId", selectedProduct.ProductId);
					intent.PutExtra(orderIdIntent, order.OrderId);
					StartActivity(intent);
				}
			}
			else
			{
				Type activityType = DataAccess.ActivityProvider.CreateActivity("OrderCreditActivity").GetType();
				// Goes straight to the full template only when three things hold: the order is a
				// Credit order, the client uses the full template, and the credit activity
				// resolves to the full-template class.
				if (order.OrderType == OrderType.Credit && Config.UseFullTemplateForClient(order.Client) && activityType.FullName == "CalbeRix.FullTemplateActivity")
				{
					Intent intent = new Intent(this, activityType);
					ActivityState.RemoveStatesUntilGetType(activityType.FullName);
					intent.AddFlags(ActivityFlags.ClearTop);
					intent.PutExtra(orderIdIntent, order.OrderId);
					intent.PutExtra("lastProductIdIntent", selectedProduct.ProductId);
					StartActivity(intent);
					return;
				}

				// Dump and Return reasons are counted together. If there is at least one and
				// CreditReasonInLine is set, SelectCreditType handles the rest with a preset
				// credit type.
				var reasons = new List<Reason>();
				reasons.AddRange(Reason.GetReasonsByType(ReasonType.Dump));
				reasons.AddRange(Reason.GetReasonsByType(ReasonType.Return));

				if (Config.CreditReasonInLine && reasons.Count > 0)
				{
					// Credit type codes are 1 for dump, 2 for return and 0 for no preset. They
					// match the dialog below, where index 0 (dump) becomes 1 and index 1 (return)
					// becomes 2.
					if (Config.UseReturnInvoice)
						SelectCreditType(selectedProduct, asReturnItem ? 2 : 1);
					else
					{
						// The default type is compared in lower case. "Dump" or "DUMP" gives 1,
						// and any other non-empty value gives 2.
						if (!string.IsNullOrEmpty(Config.DefaultCreditDetType))
							SelectCreditType(selectedProduct, Config.DefaultCreditDetType.ToLower() == "dump" ? 1 : 2);
						else
						{
							SelectCreditType(selectedProduct, 0);
						}
					}
				}
				else
				{
					if (Config.UseReturnInvoice)
					{
						// With return invoices the item mode decides the type: when asReturnItem
						// is false the type is dump (1), otherwise return (2).
						bool dump = false;
						if (!asReturnItem)
						{
							dump = true;
						}
						Type activityType2 = DataAccess.ActivityProvider.CreateActivity("AddItemActivity").GetType();
						using (Intent intent = new Intent(this, activityType2))
						{
							intent.PutExtra("productId", selectedProduct.ProductId);
							intent.PutExtra(orderIdIntent, order.OrderId);
							intent.PutExtra(asCreditItemIntent, asCreditItem ? "1" : "0");
							intent.PutExtra("creditTypeId", dump ? 1 : 2);
							StartActivity(intent);
						}
						return;
					}

					if (!string.IsNullOrEmpty(Config.DefaultCreditDetType))
					{
						Type activityType2 = DataAccess.ActivityProvider.CreateActivity("AddItemActivity").GetType();
						using (Intent intent = new Intent(this, activityType2))
						{
							intent.PutExtra("productId", selectedProduct.ProductId);
							intent.PutExtra(orderIdIntent, order.OrderId);
							intent.PutExtra(asCreditItemIntent, asCreditItem ? "1" : "0");
							if (Config.DefaultCreditDetType.ToLower() == "dump")
								intent.PutExtra("creditTypeId", 1);
							else
							{
								intent.PutExtra("creditTypeId", 2);
							}
							StartActivity(intent);
						}

						return;
					}

					// With no in-line reasons, no return invoice and no default type, the user
					// picks dump or return in a dialog.
					var builder = new AlertDialog.Builder(this);
					builder.SetTitle(GetString(Resource.String.typingcredit));
					var arr = new string[2] { GetString(Resource.String.dump), GetString(Resource.String.typereturn) };

					// The preselection is dump (0) unless this is the same order as the last pick.
					// Example: if return (1) was chosen on order 5, the next product on order 5
					// opens with return selected, while a product on order 6 starts at dump.
					int which = 0;
					if (order.OrderId == lastOrderId)
						which = lastSelectedOption;
					builder.SetSingleChoiceItems(arr, which, (sender1, e1) =>
					{
						// The lambdas capture the local which, so the positive button reads the
						// latest choice. Writing to the fields keeps that choice for the next
						// dialog.
						which = e1.Which;
						lastOrderId = order.OrderId;
						lastSelectedOption = e1.Which;
					});

					builder.SetPositiveButton(GetString(Resource.String.typeselect), (sender1, e1) =>
					{
						// The selected index plus one becomes the creditTypeId sent to
						// AddItemActivity.
						if (which > -1)
						{
							Type activityType2 = DataAccess.ActivityProvider.CreateActivity("AddItemActivity").GetType();
							using (Intent intent = new Intent(this, activityType2))
							{
								intent.PutExtra("productId", selectedProduct.ProductId);
								intent.PutExtra(orderIdIntent, order.OrderId);
								intent.PutExtra(asCreditItemIntent, asCreditItem ? "1" : "0");
								intent.PutExtra("creditTypeId", which + 1);
								StartActivity(intent);
							}
						}
					});

					builder.SetNegativeButton(GetString(Resource.String.cancel), (b, c) => { });
					var dlg = builder.Create();
					// The dialog cannot be cancelled, so it only closes through its buttons.
					// Cancel opens nothing.
					dlg.SetCancelable(false);
					dlg.Show();
				}
			}
		}

		/// <summary>
		/// Chooses the screen for a picked product. The checks run in this order and the first
		/// match wins: par level, consignment, grouped template for weight or lot products, bill,
		/// then a non-credit Order. Every other case goes to the credit branch, which opens nothing
		/// when asCreditItem is false.
		/// </summary>
		void GoToNextActivity(Product selectedProduct)
		{
			if (order.IsParLevel)
			{
				GoToParLevel(selectedProduct);
				return;
			}

			if (order.OrderType == OrderType.Consignment)
			{
				GoToConsignment(selectedProduct);
				return;
			}

			// The grouped template only takes over for Order, Bill, Credit or Return orders, and
			// only for products sold by weight or that use lots. Other products fall through to
			// the later checks.
			if (Config.ItemGroupedTemplate)
			{
				if (order.OrderType == OrderType.Order || order.OrderType == OrderType.Bill || order.OrderType == OrderType.Credit || order.OrderType == OrderType.Return)
				{
					if (selectedProduct.SoldByWeight || selectedProduct.UseLot || selectedProduct.UseLotAsReference)
					{
						if (asCreditItem)
							this.SelectCreditTypeForGroupedTemplate(selectedProduct);
						else
							this.GoToGroupedItemTemplate(selectedProduct, false);

						return;
					}
				}
			}

			if (order.OrderType == OrderType.Bill)
			{
				GoToBill(selectedProduct);
				return;
			}

			if (order.OrderType == OrderType.Order && !asCreditItem)
			{
				if (Config.UseFullTemplateForClient(order.Client))
				{
					Type activityType = DataAccess.ActivityProvider.CreateActivity("OrderDetailsActivity", order.Client).GetType();

					// Clients that do not allow one document use SuperOrderTemplateActivity
					// instead of the type the provider resolved.
					if (!order.Client.AllowOneDoc)
						activityType = typeof(SuperOrderTemplateActivity);

					Intent intent = new Intent(this, activityType);
					ActivityState.RemoveStatesUntilGetType(activityType.FullName);
					intent.AddFlags(ActivityFlags.ClearTop);
					intent.PutExtra(orderIdIntent, order.OrderId);
					intent.PutExtra("lastProductIdIntent", selectedProduct.ProductId);
					StartActivity(intent);
					return;
				}

				// A client with a category may only order products in that category's product
				// list. Any other product shows a warning and opens nothing.
				if (order.Client.CategoryId > 0 && ClientCategoryProducts.Find(order.Client.CategoryId).Products.FirstOrDefault(x => x.ProductId == selectedProduct.ProductId) == null)
				{
					this.DisplayDialog(GetString(Resource.String.warning), GetString(Resource.String.onlyPreloadProducts));
					return;
				}

				// CheckInventoryInPreSale blocks inventory-type products with zero or negative
				// stock even on presale orders. The TrackInventory check below blocks them only
				// when going below zero is not allowed and the order is not a presale.
				// Non-inventory products pass both checks.
				if (Config.CheckInventoryInPreSale)
				{
					if (selectedProduct.CurrentInventory <= 0 && selectedProduct.ProductType == ProductType.Inventory)
					{
						this.DisplayDialog(GetString(Resource.String.warning), GetString(Resource.String.nonexistinginitems));
						return;
					}
				}

				if (Config.TrackInventory)
				{
					if (selectedProduct.CurrentInventory <= 0 && selectedProduct.ProductType == ProductType.Inventory)
					{
						if (order.OrderType == OrderType.Order || order.OrderType == OrderType.Consignment)
						{
							if (!Config.CanGoBelow0 && !order.AsPresale)
							{
								this.DisplayDialog(GetString(Resource.String.warning), GetString(Resource.String.nonexistinginitems));
								return;
							}
						}
					}
				}

				Type activityType2 = DataAccess.ActivityProvider.CreateActivity("AddItemActivity").GetType();
				using (Intent intent = new Intent(this, activityType2))
				{
					intent.PutExtra("productId", selectedProduct.ProductId);
					intent.PutExtra(orderIdIntent, order.OrderId);
					StartActivity(intent);
				}
			}
			else
			{
				// This credit path repeats the credit-type choice in GoToBill, with the same type
				// codes and the same dialog memory.
				if (asCreditItem)
				{
					Type credType = DataAccess.ActivityProvider.CreateActivity("OrderCreditActivity").GetType();
					if (order.OrderType == OrderType.Credit && Config.UseFullTemplateForClient(order.Client) && credType.FullName == "CalbeRix.FullTemplateActivity")
					{
						Intent intent = new Intent(this, credType);
						ActivityState.RemoveStatesUntilGetType(credType.FullName);
						intent.AddFlags(ActivityFlags.ClearTop);
						intent.PutExtra(orderIdIntent, order.OrderId);
						intent.PutExtra("lastProductIdIntent", selectedProduct.ProductId);
						StartActivity(intent);
						return;
					}


					var reasons = new List<Reason>();
					reasons.AddRange(Reason.GetReasonsByType(ReasonType.Dump));
					reasons.AddRange(Reason.GetReasonsByType(ReasonType.Return));

					if (Config.CreditReasonInLine && reasons.Count > 0)
					{
						if (Config.UseReturnInvoice)
							SelectCreditType(selectedProduct, asReturnItem ? 2 : 1);
						else
						{
							if (!string.IsNullOrEmpty(Config.DefaultCreditDetType))
								SelectCreditType(selectedProduct, Config.DefaultCreditDetType.ToLower() == "dump" ? 1 : 2);
							else
							{
								SelectCreditType(selectedProduct, 0);
							}
						}
					}
					else
					{
						if (Config.UseReturnInvoice)
						{
							bool dump = false;
							if (!asReturnItem)
							{
								dump = true;
							}
							Type activityType2 = DataAccess.ActivityProvider.CreateActivity("AddItemActivity").GetType();
							using (Intent intent = new Intent(this, activityType2))
							{
								intent.PutExtra("productId", selectedProduct.ProductId);
								intent.PutExtra(orderIdIntent, order.OrderId);
								intent.PutExtra(asCreditItemIntent, asCreditItem ? "1" : "0");
								intent.PutExtra("creditTypeId", dump ? 1 : 2);
								StartActivity(intent);
							}
							return;
						}

						if (!string.IsNullOrEmpty(Config.DefaultCreditDetType))
						{
							Type activityType2 = DataAccess.ActivityProvider.CreateActivity("AddItemActivity").GetType();
							using (Intent intent = new Intent(this, activityType2))
							{
								intent.PutExtra("productId", selectedProduct.ProductId);
								intent.PutExtra(orderIdIntent, order.OrderId);
								intent.PutExtra(asCreditItemIntent, asCreditItem ? "1" : "0");
								if (Config.DefaultCreditDetType.ToLower() == "dump")
									intent.PutExtra("creditTypeId", 1);
								else
								{
									intent.PutExtra("creditTypeId", 2);
								}
								StartActivity(intent);
							}
							return;
						}

						var builder = new AlertDialog.Builder(this);
						builder.SetTitle(GetString(Resource.String.typingcredit));
						var arr = new string[2] { GetString(Resource.String.dump), GetString(Resource.String.typereturn) };

						int which = 0;
						if (order.OrderId == lastOrderId)
							which = lastSelectedOption;
						builder.SetSingleChoiceItems(arr, which, (sender1, e1) =>
						{
							which = e1.Which;
							lastOrderId = order.OrderId;
							lastSelectedOption = e1.Which;
						});

						builder.SetPositiveButton(GetString(Resource.String.typeselect), (sender1, e1) =>
						{
							if (which > -1)
							{
								Type activityType2 = DataAccess.ActivityProvider.CreateActivity("AddItemActivity").GetType();
								using (Intent intent = new Intent(this, activityType2))
								{
									intent.PutExtra("productId", selectedProduct.ProductId);
									intent.PutExtra(orderIdIntent, order.OrderId);
									intent.PutExtra(asCreditItemIntent, asCreditItem ? "1" : "0");
									intent.PutExtra("creditTypeId", which + 1);
									StartActivity(intent);
								}
							}
						});

						builder.SetNegativeButton(GetString(Resource.String.cancel), (b, c) => { });
						var dlg = builder.Create();
						dlg.SetCancelable(false);
						dlg.Show();
					}
				}
			}
		}

		/// <summary>
		/// Reads the extras before loading the order. Each extra is read through ToString and
		/// Convert.ToInt32, so both numeric and string values work, and any flag above zero counts
		/// as true. Return, hidden and adjustment extras are only read when their config options
		/// are on.
		/// </summary>
		protected override void OnCreate(Bundle bundle)
		{
			base.OnCreate(bundle);

			// Resets the expanded state of categories before the list is built.
			Category.ClearExpandedStatus();

			// Sets the path of a file under the app data folder.
			tempFile = System.IO.Path.Combine(Config.DataPath, "product_Catalog_add.xml");

			// orderId stays 0 when no order extra was passed, and the lookup below then fails.
			orderId = 0;

			if (Intent.Extras != null && Intent.Extras.Get(orderIdIntent) != null)
			{
				orderId = Convert.ToInt32(Intent.Extras.Get(orderIdIntent).ToString());
			}

			if (Intent.Extras != null && Intent.Extras.Get(asCreditItemIntent) != null)
			{
				asCreditItem = Convert.ToInt32(Intent.Extras.Get(asCreditItemIntent).ToString()) > 0;
			}
				

			if (Intent.Extras != null && Intent.Extras.Get(consignmentCountingIntent) != null)
			{
				consignmentCounting = Convert.ToInt32(Intent.Extras.Get(consignmentCountingIntent).ToString()) > 0;
			}

			if (Config.UseReturnInvoice)
			{
				if (Intent.Extras != null && Intent.Extras.Get(asReturnItemIntent) != null)
				{
					asReturnItem = Convert.ToInt32(Intent.Extras.Get(asReturnItemIntent).ToString()) > 0;
				}
			}

			if (Config.HiddenItemCustomization)
			{
				if (Intent.Extras != null && Intent.Extras.Get(hiddenItemIntent) != null)
				{
					hiddenItem = Convert.ToInt32(Intent.Extras.Get(hiddenItemIntent).ToString());
				}
			}

			if (Config.HiddenItemCustomization)
			{
				if (Intent.Extras != null && Intent.Extras.Get(adjustmentItemIntent) != null)
				{
					adjustmentItem = Convert.ToInt32(Intent.Extras.Get(adjustmentItemIntent).ToString());
				}
			}

			SetContentView(Resource.Layout.categoriesNewCatalog);
			this.listView = this.FindViewById<ListView>(Resource.Id.listView);
			searchView = FindViewById<SearchView>(Resource.Id.searchView);

			inCategories = FindViewById<RadioButton>(Resource.Id.ItemsInCategories);
			inProducts = FindViewById<RadioButton>(Resource.Id.ItemsInProducts);

			searchView.QueryTextChange += this.SearchBar_QueryTextChange;
			searchView.QueryTextSubmit += this.SearchView_QueryTextSubmit;

			// FillCategoryList reads order, order.Client and asCreditItem, so it must run after
			// this lookup and after the extras are parsed.
			this.order = Order.Orders.FirstOrDefault(x => x.OrderId == this.orderId);
			if (order == null)
			{
				// With no matching order the screen logs the failure, returns to the main activity
				// and stops before any list setup.
				string message = "Not found intent for CategoriesActivity";
				Logger.CreateLog(message);
				this.GoBackToMainActivity();
				return;
			}

			FillCategoryList();

			this.adapter = new ListAdapter(this, this.categoryList);
			listView.Adapter = this.adapter;
			listView.ItemClick += this.ListViewClickHandler;
			// All extras are read above, and nothing later in this code reads Intent after it is
			// disposed here.
			this.Intent.Dispose();
		}

		/// <summary>
		/// Chooses the base categories for the mode, narrows them to the client's category
		/// products, then builds a parent list with subcategories attached and sorts it by name.
		/// </summary>
		void FillCategoryList()
		{
			if (asCreditItem)
			{
				// For Order credits with OnlyKitInCredit, the categories come from kit products.
				// Each CategoryId is added once, and ids with no Category found are skipped.
				if (Config.OnlyKitInCredit && this.order.OrderType == OrderType.Order)
				{
					_categories = new List<Category>();
					var lst = Product.GetProductsKit(order, 0);
					foreach (var prod in lst)
					{
						if (!this._categories.Any(x => x.CategoryId == prod.CategoryId))
						{
							Category category = Category.Find(prod.CategoryId);
							if (category != null)
								this._categories.Add(category);
						}
					}
				}
				else
					this._categories = Category.Categories;

			}
			else
			{
				// Only categories with inventory are shown in one case: inventory is tracked,
				// going below zero is off, the order is not a presale, it is an Order or
				// Consignment, and it is not par level.
				if (!order.AsPresale && Config.TrackInventory)
				{
					if (!Config.CanGoBelow0)
					{
						if (order.OrderType == OrderType.Order || order.OrderType == OrderType.Consignment)
						{
							if (!order.IsParLevel)
								this._categories = Category.CategoriesWithInventory();
							else
								this._categories = Category.Categories;
						}
						else
							this._categories = Category.Categories;
					}
					else
						this._categories = Category.Categories;
				}
				else
					this._categories = Category.Categories;
			}

			if (order.OrderType == OrderType.Order || order.OrderType == OrderType.Consignment)
			{
				// Keeps only categories that hold products from the client's list. When inventory
				// is enforced, a product counts only if it is non-inventory or has stock above
				// zero. Example: product A (category 3, inventory 0) and product B (category 7,
				// non-inventory) give ids [7] when enforced and [3, 7] when not.
				if (order.Client.CategoryId > 0)
				{
					List<int> ids;
					if ((order.OrderType == OrderType.Order && !order.IsParLevel) || order.OrderType == OrderType.Consignment)
					{
						if (Config.TrackInventory && !Config.CanGoBelow0 && (Config.CheckInventoryInPreSale || !order.AsPresale))
							ids = ClientCategoryProducts.Find(order.Client.CategoryId).Products.Where(x => x.ProductType == ProductType.NonInventory || x.CurrentInventory > 0).Select(x => x.CategoryId).Distinct().ToList();
						else
							ids = ClientCategoryProducts.Find(order.Client.CategoryId).Products.Select(x => x.CategoryId).Distinct().ToList();
					}
					else
						ids = ClientCategoryProducts.Find(order.Client.CategoryId).Products.Select(x => x.CategoryId).Distinct().ToList();

					// Walks _categories, so the filtered list keeps its original order.
					List<Category> tempList = new List<Category>();
					foreach (var item in _categories)
					{
						if (ids.Contains(item.CategoryId))
							tempList.Add(item);
					}

					_categories = tempList;
				}
			}

			categoryList = new List<CategoryItem>();

			// Top-level categories have ParentCategoryId 0. A subcategory is attached only if its
			// parent is in categoryList, and that list holds top-level categories only. So
			// subcategories of subcategories, or of filtered-out parents, are left out.
			var parents = _categories.Where(x => x.ParentCategoryId == 0);
			foreach (var item in parents)
			{
				categoryList.Add(new CategoryItem { Category = item });
			}

			var subcategories = _categories.Where(x => x.ParentCategoryId > 0);
			foreach (var item in subcategories)
			{
				var parentCat = categoryList.FirstOrDefault(x => x.Category.CategoryId == item.ParentCategoryId);
				if (parentCat != null)
				{
					parentCat.Subcategories.Add(item);
				}

				if (parentCat == null)
					continue;

				List<CatalogItem> customCatProducts = new List<CatalogItem>();
				// For each attached subcategory, the parent category's products are synced with
				// the order, per unit of measure when ShowProductsPerUoM is set.
				var subproducts = Product.Products.Where(x => x.CategoryId == parentCat.Category.CategoryId);
				if (Config.ShowProductsPerUoM)
				{
					SyncWithOrderperUoM(subproducts.ToList());

				}
				else
				{
					SyncWithOrder(subproducts.ToList());
				}

				parentCat.Products.AddRange(customCatProducts.ToList());
			}

			// Only the top-level entries are sorted by name. Subcategories keep the order they
			// were added in.
			categoryList = categoryList.OrderBy(x => x.Category.Name).ToList();
		}

		/// <summary>
		/// Removes the click handler before disposing the list view. The fields are set to null so
		/// later code finds no disposed objects, and a garbage collection is then forced.
		/// </summary>
		protected override void OnDestroy()
		{
			base.OnDestroy();

			if (this.listView != null)
			{
				this.listView.ItemClick -= this.ListViewClickHandler;
				listView.Dispose();
			}

			this.listView = null;

			if (adapter != null)
			{
				this.adapter.Dispose();
			}

			this.adapter = null;

			GC.Collect();
		}
	}
}
