/*
 * Builds and closes a template-style screen that pairs a sales order (_order) with a credit order
 * (_credit) for one client. FillFromExternalInvoice turns the client's ordered history, optionally
 * padded with in-stock products, into LineStruct rows in _details. Each row holds five OdLine
 * slots made by CreateLine and priced by SetOdLineDefaultValues. Leaving by the back key or the
 * done button runs FinalizeOrder, which validates fields, deletes or numbers the projection, then
 * finalizes _order before _credit. OnNewIntent adds a row for a product picked on another screen,
 * and UpdateUi shows totals summed over both orders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Views;
using Android.Widget;
using DrameTia;

namespace CalbeRix
{
	public partial class SuperOrderTemplateActivity : ElmetroScannerActivity, Android.App.DatePickerDialog.IOnDateSetListener
	{
		private void FillFromExternalInvoice()
		{
			// When the template is configured to start empty, no rows are added and _details stays
			// unchanged.
			if (Config.LeftOrderTemplateEmpty)
				return;

			IList<LastTwoDetails> orderedList = new List<LastTwoDetails>();
			// The ordered list is cached on the client, so the history query and exclusion filter
			// run only on the first call. Because orderedList is that same cached object,
			// placeholder entries added below also stay in the cache for later calls.
			if (_order.Client.OrderedList == null)
			{
				var excludedProductsIds = new List<int>();
				// The key is matched case-insensitively, and its value is a comma-separated list
				// of product ids; for example "12,40" drops products 12 and 40. Convert.ToInt32
				// throws on any non-numeric piece, including an empty piece left by a trailing
				// comma.
				var filter = _order.Client.NonVisibleExtraProperties.FirstOrDefault(x => x != null && x.Item1.ToLowerInvariant() == "excludeditems");

				if (filter != null)
				{
					foreach (var id in filter.Item2.Split(',').ToList())
					{
						excludedProductsIds.Add(Convert.ToInt32(id));
					}
				}

				var temp = InvoiceDetail.ClientOrderedItemsEx(_order.Client.ClientId, true);
				_order.Client.OrderedList = temp.Where(x => !excludedProductsIds.Contains(x.Last.ProductId)).ToList();
			}

			orderedList = _order.Client.OrderedList;

			// Padding step: each product in the client's category, or in the whole catalog when
			// CategoryId is not positive, that has stock and is not already listed gets a
			// zero-quantity placeholder entry.
			if (Config.PopulateTemplateAuthProd)
			{
				IEnumerable<Product> prodList;
				if (_order.Client.CategoryId > 0)
					prodList = ClientCategoryProducts.Find(_order.Client.CategoryId).Products;
				else
					prodList = Product.Products;

				foreach (var item in prodList)
				{
					if (item.GetInventory(_order.AsPresale) <= 0)
						continue;

					// Skip products already marked as ordered
					if (orderedList.FirstOrDefault(x => x != null && x.Last.ProductId == item.ProductId) != null)
						continue;

					// Create new line
					var newLine = new LastTwoDetails();
					newLine.Last = new InvoiceDetail();
					newLine.Last.ClientId = _order.Client.ClientId;
					// DateTime.MaxValue marks the entry as a placeholder. The row filter below
					// uses this mark to keep zero-quantity placeholders while dropping real
					// history entries whose quantity is zero or negative.
					newLine.Last.Date = DateTime.MaxValue;
					newLine.Last.InvoiceId = 0;
					newLine.Last.Price = 0;
					newLine.Last.ProductId = item.ProductId;
					newLine.Last.Quantity = 0;
					newLine.Previous = null;

					// Add to list
					orderedList.Add(newLine);
				}
			}

			List<int> categoryFilter = null;
			// With a nonzero category, only products belonging to that category become rows,
			// whatever the history contains.
			if (_order.Client.CategoryId != 0)
			{
				categoryFilter = ClientCategoryProducts.Find(_order.Client.CategoryId).Products
					.Select(x => x.ProductId)
					.ToList();
			}

			foreach (var detail in orderedList)
			{
				// Skipped entries: those whose product cannot be resolved, related products, real
				// history with no positive quantity, and products with CategoryId 0.
				if (detail.Last.Product == null || detail.Last.Product.IsRelatedProduct || (detail.Last.Quantity <= 0 && detail.Last.Date != DateTime.MaxValue) || detail.Last.Product.CategoryId == 0)
					continue;

				if (categoryFilter != null && !categoryFilter.Contains(detail.Last.Product.ProductId))
					continue;

				// A product already in _details is not added again, so repeated calls never
				// duplicate rows.
				LineStruct lineStruct = _details.FirstOrDefault(x => x.Product.ProductId == detail.Last.Product.ProductId);
				if (lineStruct != null)
					continue;

				lineStruct = new LineStruct();
				lineStruct.Product = detail.Last.Product;
				// Slot flags: Sold and Ordered are plain sales lines, Returns is credit, Damaged
				// is credit plus damaged, and Counted is credit plus damaged with the counted
				// option.
				lineStruct.Sold = CreateLine(detail.Last.Product, false, false);
				lineStruct.Returns = CreateLine(detail.Last.Product, true, false);
				lineStruct.Damaged = CreateLine(detail.Last.Product, true, true);
				lineStruct.Counted = CreateLine(detail.Last.Product, true, true, true);
				lineStruct.Ordered = CreateLine(detail.Last.Product, false, false);
				// Previous shows the last historical quantity; placeholders contribute 0.
				lineStruct.Previous = Convert.ToSingle(detail.Last.Quantity);

				// Each required flag is true only when the product's UDF value is exactly "1"; a
				// missing or different value leaves it false.
				var udf = DataAccess.GetSingleUDF("countRequired", lineStruct.Product.ExtraPropertiesAsString);
				lineStruct.CountRequired = !string.IsNullOrEmpty(udf) && udf == "1";

				udf = DataAccess.GetSingleUDF("dumpRequired", lineStruct.Product.ExtraPropertiesAsString);
				lineStruct.DumpRequired = !string.IsNullOrEmpty(udf) && udf == "1";

				udf = DataAccess.GetSingleUDF("returnRequired", lineStruct.Product.ExtraPropertiesAsString);
				lineStruct.ReturnRequired = !string.IsNullOrEmpty(udf) && udf == "1";

				// Next-delivery can be required only when a projection exists and the order is not
				// a presale.
				if (_projection != null && !_order.AsPresale)
				{
					udf = DataAccess.GetSingleUDF("nextDeliveryRequired", lineStruct.Product.ExtraPropertiesAsString);
					lineStruct.NextDeliveryRequired = !string.IsNullOrEmpty(udf) && udf == "1";
				}

				udf = DataAccess.GetSingleUDF("invoiceRequired", lineStruct.Product.ExtraPropertiesAsString);
				lineStruct.InvoiceRequired = !string.IsNullOrEmpty(udf) && udf == "1";

				_details.Add(lineStruct);
			}
		}

		/// <summary>
		/// For counted lines, IsCredit and Damaged are assigned only after SetOdLineDefaultValues
		/// runs. The UoM choice there therefore sees whatever flags the new line starts with,
		/// instead of the credit branch. All other lines get their flags first, so credit lines get
		/// a credit unit of measure.
		/// </summary>
		private OdLine CreateLine(Product product, bool isCredit, bool damaged, bool counted = false)
		{
			OdLine line = new OdLine();
			line.Product = product;

			if (!counted)
			{
				line.IsCredit = isCredit;
				line.Damaged = damaged;
			}
			SetOdLineDefaultValues(line);

			if (counted)
			{
				line.IsCredit = isCredit;
				line.Damaged = damaged;
			}

			return line;
		}

		private void SetOdLineDefaultValues(OdLine line)
		{
			// Previous-order fields and quantity are reset before pricing, so each new slot starts
			// blank.
			line.PreviousOrderedDate = string.Empty;
			line.PreviousOrderedPrice = 0;
			line.PreviousOrderedQty = 0;
			line.PreviousUnitOfMeasure = null;
			line.Qty = 0;

			line.Price = Product.GetPriceForProduct(line.Product, _order.Client, true);

			double specialPrice = 0;
			// IsPriceFromSpecial is true only when the client's base price exactly equals that
			// client's special price.
			if (Offer.ProductHasSpecialPriceForClient(line.Product, _order.Client, out specialPrice))
				line.IsPriceFromSpecial = line.Price == specialPrice;
			else
				line.IsPriceFromSpecial = false;

			// ExpectedPrice copies the base price so that both values are scaled together by the
			// UoM conversion below.
			line.ExpectedPrice = line.Price;

			//checking empty uom
			if (!string.IsNullOrEmpty(line.Product.UoMFamily))
			{
				// Credit lines take the family's base unit; damaged credit lines under a
				// customization flag take the product's unit with the lowest conversion; sales
				// lines take the family default. If nothing matches, UoM stays null.
				if (line.IsCredit)
				{
					line.UoM = UnitOfMeasure.List.FirstOrDefault(x => x.FamilyId == line.Product.UoMFamily && x.IsBase);
					if (Config.CarolinaCustomization && line.Damaged)
						line.UoM = line.Product.UnitOfMeasures.OrderBy(x => x.Conversion).FirstOrDefault();
				}
				else
					line.UoM = UnitOfMeasure.List.FirstOrDefault(x => x.FamilyId == line.Product.UoMFamily && x.IsDefault);
			}

			// Example: a base price of 2.50 with a conversion of 12 and Config.Round 2 gives 30.00
			// for both Price and ExpectedPrice. With no UoM the price is left unconverted.
			if (line.UoM != null)
				line.Price = line.ExpectedPrice = Math.Round(line.Price * line.UoM.Conversion, Config.Round);

			// FreeItem is derived after conversion, so a zero price marks the line free whether or
			// not a UoM applied.
			line.FreeItem = line.Price == 0;
		}

		private void UpdateUi(bool reBind)
		{
			// A rebind rebuilds the source through PrepareList and then FilterList; otherwise the
			// adapter only redraws existing data. Money totals add order and credit, while the
			// quantity total counts only the order.
			if (reBind)
			{
				PrepareList();
				FilterList();
			}
			else
				adapter.NotifyDataSetChanged();

			_lines.Text = GetString(Resource.String.lines) + _details.Count.ToString();
			_subtotal.Text = GetString(Resource.String.subtotal) + (_order.CalculateItemCost() + _credit.CalculateItemCost()).ToString("C");
			_tax.Text = GetString(Resource.String.tax) + (_order.CalculateTax() + _credit.CalculateTax()).ToString("C");
			_discount.Text = GetString(Resource.String.discount) + (_order.CalculateDiscount() + _credit.CalculateDiscount()).ToString("C");
			_total.Text = GetString(Resource.String.total) + (_order.OrderTotalCost() + _credit.OrderTotalCost()).ToString("C");
			_totalQty.Text = GetString(Resource.String.totalQty) + _order.CalculateOrderTotalItems().ToString();
		}

		protected override void OnStart()
		{
			base.OnStart();

			if (_order == null)
				return;

			if (_order != null)
			{
				// Location is stamped on the order every time the screen starts.
				_order.Latitude = DataAccess.LastLatitude;
				_order.Longitude = DataAccess.LastLongitude;
			}

			// Activity state is keyed by the activity's type name and created once, holding the
			// order and credit ids under their intent keys. FinalizeOrder removes it after a
			// successful close.
			ActivityState state = ActivityState.GetState(GetType().FullName);
			if (state == null)
			{
				state = new ActivityState();
				state.ActivityType = GetType().FullName;
				if (_order != null)
					state.State[orderIdIntent] = _order.OrderId.ToString();
				if (_credit != null)
					state.State[creditIdIntent] = _credit.OrderId.ToString();
				ActivityState.AddState(state);
			}
		}

		protected override void OnResume()
		{
			base.OnResume();
			// A finished order keeps the navigation and done buttons disabled.
			if (_order.Finished)
				_prodButton.Enabled = _catsButton.Enabled = _searchButton.Enabled = _doneButton.Enabled = false;

			if (Config.ScanDeliveryChecking && _order.IsDelivery)
			{
				_prodButton.Visibility = ViewStates.Gone;
				_catsButton.Visibility = ViewStates.Gone;
			}

			LoadNextActivity();
		}

		public override bool OnKeyDown(Android.Views.Keycode keyCode, Android.Views.KeyEvent e)
		{
			// The event is recorded for every key press, before the key is checked.
			RecordGAEvent("back button");

			if (keyCode == Android.Views.Keycode.Back)
			{
				// Back is consumed and runs the full finalize path, so the screen closes only if
				// validation passes.
				FinalizeOrder();
				return true;
			}

			return base.OnKeyDown(keyCode, e);
		}

		private void SendButton_Click(object sender, EventArgs e)
		{
			// Projection orders skip both checks and go straight to sending.
			if (!_order.IsProjection)
			{
				if (Config.ConsignmentMustCountAll)
				{
					if (!CheckAllCountedLines())
					{
						this.DisplayDialog(GetString(Resource.String.sorry), GetString(Resource.String.allProdCountMandatory));
						return;
					}
				}

				if (!CheckAllRequiredFields())
				{
					this.DisplayDialog(GetString(Resource.String.sorry), "You must enter a value in the required fields (marked in red).");
					return;
				}
			}

			SendOrders();
		}

		private void DoneButton_Click(object sender, EventArgs e)
		{
			RecordGAEvent("FullTemplate done button");
			FinalizeOrder();
		}

		private void FinalizeOrder()
		{
			// The state is read before any changes, and it is removed only after both orders
			// finalize.
			ActivityState state = ActivityState.GetState(GetType().FullName);

			if (!_order.IsProjection)
			{
				if (Config.ConsignmentMustCountAll)
				{
					if (!CheckAllCountedLines())
					{
						this.DisplayDialog(GetString(Resource.String.sorry), GetString(Resource.String.allProdCountMandatory));
						return;
					}
				}

				if (!CheckAllRequiredFields())
				{
					this.DisplayDialog(GetString(Resource.String.sorry), "You must enter a value in the required fields (marked on red).");
					return;
				}
			}

			// Delete empty projection
			if (_projection != null && _projection.IsEmpty && string.IsNullOrEmpty(_projection.PrintedOrderId))
			{
				// The projection's batch is deleted only when the projection is its only order, so
				// shared batches survive.
				Batch batch = Batch.List.FirstOrDefault(x => x.Id == _projection.BatchId);
				if (batch != null && batch.Orders().Count == 1)
				{
					Logger.CreateLog("Batch for Projection with id=" + batch.Id + " DELETED (1 order without details)");
					batch.Delete();
				}
				Logger.CreateLog("Projection Order with id=" + _projection.OrderId + " DELETED (no details)");
				_projection.Delete();
			}

			// Save presale number related to projection
			if (_projection != null && !_projection.IsEmpty && Config.GeneratePresaleNumber && string.IsNullOrEmpty(_projection.PrintedOrderId))
			{
				// A projection that has details and no printed id yet gets a presale number before
				// the orders are finalized.
				_projection.PrintedOrderId = InvoiceIdProvider.CurrentProvider().GetId(_projection);
				_projection.Save();
			}

			// The order is finalized before the credit. If the order fails, the credit is
			// untouched and the screen stays open; if the credit fails, the order's changes are
			// already saved.
			if (!FinalizeOrder(_order))
				return;

			if (!FinalizeOrder(_credit))
				return;

			if (state != null)
				ActivityState.RemoveState(state);

			Finish();
		}

		private bool CheckAllRequiredFields()
		{
			// An order with no details passes without checking rows.
			if (_order.Details.Count == 0)
				return true;

			var blocked = new List<int>();
			if (!Config.CasaSanchezCustomization)
				blocked = Product.GetBlockedProducts(_order.Client, _order);

			foreach (var item in _details)
			{
				// Blocked products are exempt; under the customization flag the blocked list stays
				// empty, so no product is exempt.
				if (blocked.Contains(item.Product.ProductId))
					continue;

				// Rows whose sold, return or damaged detail id is in relatedIds are exempt.
				if (relatedIds.Any(x => item.Sold.DetailId == x || item.Returns.DetailId == x || item.Damaged.DetailId == x))
					continue;

				// A row fails on the first required slot that has no OrderDetail attached.
				if (item.CountRequired && item.Counted.OrderDetail == null)
					return false;

				if (item.InvoiceRequired && item.Sold.OrderDetail == null)
					return false;

				if (item.DumpRequired && item.Damaged.OrderDetail == null)
					return false;

				if (item.ReturnRequired && item.Returns.OrderDetail == null)
					return false;

				if (item.NextDeliveryRequired && item.Ordered.OrderDetail == null)
					return false;
			}

			return true;
		}

		private bool CheckAllCountedLines()
		{
			if (_order.Details.Count == 0)
				return true;

			foreach (var item in _details)
			{
				if (relatedIds.Any(x => item.Sold.DetailId == x || item.Returns.DetailId == x || item.Damaged.DetailId == x))
					continue;

				// Unlike CheckAllRequiredFields, an uncounted row with a missing or empty
				// countRequired value fails here. Only a non-empty value other than "1" exempts
				// it.
				if (item.Counted.OrderDetail == null)
				{
					var udf = DataAccess.GetSingleUDF("countRequired", item.Product.ExtraPropertiesAsString);
					if (string.IsNullOrEmpty(udf) || udf == "1")
						return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Returns false to keep the screen open after showing the reason; true means the order was
		/// deleted, voided or passed every check.
		/// </summary>
		private bool FinalizeOrder(Order order)
		{
			if (order.IsEmpty)
			{
				// An empty order that was never printed and is not a delivery is deleted outright.
				// Otherwise it is voided and marked finished, and a delivery gets a printed id
				// first.
				if (string.IsNullOrEmpty(order.PrintedOrderId) && !order.IsDelivery)
				{
					// Delete batch of presale before
					if (order.AsPresale)
					{
						// The route stop drops both orders only when the order and the credit are
						// both empty.
						if (_order.IsEmpty && _credit.IsEmpty)
							UpdateRoute(false);

						Batch batch = Batch.List.FirstOrDefault(x => x.Id == order.BatchId);
						if (batch != null && batch.Orders().Count == 1)
						{
							Logger.CreateLog("Batch with id=" + batch.Id + " DELETED (1 order without details)");
							// Its presale batch is deleted only when this order is the batch's
							// only order.
							batch.Delete();
						}
					}
					Logger.CreateLog("Order with id=" + order.OrderId + " DELETED (no details)");
					order.Delete();

					return true;
				}

				Logger.CreateLog("Order with id=" + order.OrderId + " VOIDED from template");
				if (order.IsDelivery && string.IsNullOrEmpty(order.PrintedOrderId))
					order.PrintedOrderId = InvoiceIdProvider.CurrentProvider().GetId(order);

				order.Finished = true;
				order.Void();
				order.Save();
				return true;
			}

			// EndDate is set once, at the first finalize of a non-empty order.
			if (order.EndDate == DateTime.MinValue)
			{
				order.EndDate = DateTime.Now;
				order.Save();
			}

			if (!order.AsPresale)
			{
				foreach (var detail in order.Details)
				{
					// Outside presale, any detail sold by weight with zero weight blocks closing.
					if (detail.Product.SoldByWeight && detail.Weight == 0)
					{
						this.DisplayDialog(GetString(Resource.String.warning), GetString(Resource.String.prodNeedsWeight));
						return false;
					}
				}
			}

			if (Config.SetPO && string.IsNullOrEmpty(order.PONumber) && order.Client.POIsMandatory)
			{
				this.DisplayDialog(GetString(Resource.String.sorry), GetString(Resource.String.poRequired));
				return false;
			}

			if (order.OrderType == OrderType.Bill && string.IsNullOrEmpty(order.PONumber) && Config.BillNumRequired)
			{
				this.DisplayDialog(GetString(Resource.String.sorry), GetString(Resource.String.poBillRequired));
				return false;
			}

			if (order.AsPresale && Config.ShipDateIsMandatory)
			{
				// Year 1 means ShipDate still holds DateTime.MinValue, meaning it was never set.
				if (order.ShipDate.Year == 1)
				{
					this.DisplayDialog(GetString(Resource.String.sorry), GetString(Resource.String.shipDateRequired));
					return false;
				}
			}

			// With this setting, a non-empty presale can never close through this path and must be
			// sent instead.
			if (order.AsPresale && Config.SendOrderIsMandatory)
			{
				this.DisplayDialog(GetString(Resource.String.sorry), GetString(Resource.String.sendOrderRequired));
				return false;
			}

			// If it's a presale, then update route
			if (order.AsPresale)
			{
				// The route stop receives both the order and the credit ids, not only the order
				// being finalized.
				UpdateRoute(true);

				if (Config.GeneratePresaleNumber && string.IsNullOrEmpty(order.PrintedOrderId))
				{
					order.PrintedOrderId = InvoiceIdProvider.CurrentProvider().GetId(order);
					order.Save();
				}
			}

			return true;
		}

		private void UpdateRoute(bool close)
		{
			// Only today's route stop for this client is changed, and it is changed only when the
			// setting is on.
			if (!Config.CloseRouteInPresale)
				return;

			var stop = RouteEx.Routes.FirstOrDefault(x => x.Date.Date == DateTime.Today && x.Client != null && x.Client.ClientId == _order.Client.ClientId);
			if (stop != null)
			{
				if (close)
				{
					stop.AddOrderToStop(_order.UniqueId);
					stop.AddOrderToStop(_credit.UniqueId);
				}
				else
				{
					stop.RemoveOrderFromStop(_order.UniqueId);
					stop.RemoveOrderFromStop(_credit.UniqueId);
				}
			}
		}

		private void ProdButton_Click(object sender, EventArgs e)
		{
			RecordGAEvent("View Products button");

			if (_order.Locked())
			{
				this.DisplayDialog(GetString(Resource.String.sorry), GetString(Resource.String.orderLock));
				return;
			}

			// With no last product, or one that no longer exists, the category screen opens
			// instead.
			if (lastProductId == 0)
			{
				ShowCategoryActivity();
				return;
			}

			Product product = Product.Find(lastProductId, false);
			if (product == null)
			{
				ShowCategoryActivity();
				return;
			}

			using (Intent intent = new Intent(this, typeof(ProductListActivity)))
			{
				// The product list opens at the last product's category and position, carrying the
				// order id.
				intent.PutExtra("CategoryId", product.CategoryId);
				intent.PutExtra(orderIdIntent, _order.OrderId);
				intent.PutExtra("productId", product.ProductId);
				StartActivity(intent);
			}
		}

		private void ShowCategoryActivity()
		{
			using (Intent intent = new Intent(this, DataAccess.ActivityProvider.CreateActivity("CategoriesActivity").GetType()))
			{
				intent.PutExtra(orderIdIntent, _order.OrderId);
				StartActivity(intent);
			}
		}

		private void CatButton_Click(object sender, EventArgs e)
		{
			RecordGAEvent("cats button");
			ShowCategoryActivity();
		}

		protected override void OnNewIntent(Intent intent)
		{
			base.OnNewIntent(intent);

			if (intent.Extras != null && intent.Extras.Get(lastProductIdIntent) != null)
			{
				// Converting through ToString accepts the extra whether it was stored as a number
				// or as text.
				lastProductId = Convert.ToInt32(intent.Extras.Get(lastProductIdIntent).ToString());

				Product lastProduct = Product.Products.FirstOrDefault(x => x.ProductId == lastProductId);
				if (lastProduct != null)
				{
					LineStruct lineStruct = _details.FirstOrDefault(x => x.Product.ProductId == lastProduct.ProductId);
					// A product not yet in _details gets a new row built like
					// FillFromExternalInvoice rows. Its Previous comes from the newest history
					// entry's New_Qty and stays unset when there is no history.
					if (lineStruct == null)
					{
						List<OrderHistory> list = OrderHistory.History
							.Where(x => x.ClientId == _order.Client.ClientId && x.ProductId == lastProduct.ProductId)
							.OrderByDescending(x => x.When)
							.ToList();

						lineStruct = new LineStruct();
						lineStruct.Product = lastProduct;
						lineStruct.Sold = CreateLine(lastProduct, false, false);
						lineStruct.Returns = CreateLine(lastProduct, true, false);
						lineStruct.Damaged = CreateLine(lastProduct, true, true);
						lineStruct.Counted = CreateLine(lastProduct, true, true, true);
						lineStruct.Ordered = CreateLine(lastProduct, false, false);

						OrderHistory historyItem = list.FirstOrDefault();
						if (historyItem != null)
							lineStruct.Previous = historyItem.New_Qty;

						var udf = DataAccess.GetSingleUDF("countRequired", lastProduct.ExtraPropertiesAsString);
						lineStruct.CountRequired = !string.IsNullOrEmpty(udf) && udf == "1";

						udf = DataAccess.GetSingleUDF("dumpRequired", lastProduct.ExtraPropertiesAsString);
						lineStruct.DumpRequired = !string.IsNullOrEmpty(udf) && udf == "1";

						udf = DataAccess.GetSingleUDF("returnRequired", lastProduct.ExtraPropertiesAsString);
						lineStruct.ReturnRequired = !string.IsNullOrEmpty(udf) && udf == "1";

						if (_projection != null && !_order.AsPresale)
						{
							udf = DataAccess.GetSingleUDF("nextDeliveryRequired", lastProduct.ExtraPropertiesAsString);
							lineStruct.NextDeliveryRequired = !string.IsNullOrEmpty(udf) && udf == "1";
						}

						udf = DataAccess.GetSingleUDF("invoiceRequired", lastProduct.ExtraPropertiesAsString);
						lineStruct.InvoiceRequired = !string.IsNullOrEmpty(udf) && udf == "1";

						_details.Add(lineStruct);

						// FilterList runs so the new row appears before the view scrolls to the
						// product.
						FilterList();
					}

					SetViewToCurrentProduct(adapter.Source, lastProduct);
				}
			}

			// A history change triggers a full rebind, not just a redraw.
			if (intent.Extras != null && intent.Extras.Get(changedInHistoryIntent) != null)
			{
				UpdateUi(true);
			}
		}
	}
}
