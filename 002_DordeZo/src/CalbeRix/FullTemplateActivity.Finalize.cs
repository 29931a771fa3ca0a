/*
 * Builds the rows of a full-template order screen and runs the checks that close it.
 * FillFromExternalInvoice turns the client's past ordered items, plus optional in-stock authorized
 * products, into one LineStruct per product in _details. Each row holds five OdLine slots made by
 * CreateLine and priced by SetOdLineDefaultValues. The back key and the done button both go
 * through FinalizeOrder, which validates, deletes, voids or numbers the order before calling
 * Finish. OnStart saves an ActivityState keyed by the activity's type name, and every path that
 * calls Finish removes it first.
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
	public partial class FullTemplateActivity : ElmetroScannerActivity
    {
		void FillFromExternalInvoice()
		{
			// With this setting on, the template stays empty and no rows are added.
			if (Config.LeftOrderTemplateEmpty)
				return;

			IList<LastTwoDetails> list = new List<LastTwoDetails>();

			// The ordered list is cached on the client and built only on the first call, so the
			// placeholders added below go into that same cached list and are seen again on later
			// calls.
			if (_order.Client.OrderedList == null)
			{
				var excludedProductsIds = new List<int>();
				// Only the key is compared case-insensitively; Item2 holds comma-separated product
				// ids, so "12,40" excludes products 12 and 40, and an empty or non-numeric piece
				// makes Convert.ToInt32 throw FormatException.
				var excludedItems = _order.Client.NonVisibleExtraProperties.FirstOrDefault(x => x != null && (x.Item1.ToLowerInvariant() == "excludeditems"));

				if (excludedItems != null)
				{
					var strings = excludedItems.Item2.Split(',').ToList();

					foreach (var s in strings)
					{
						excludedProductsIds.Add(Convert.ToInt32(s));
					}
				}

				var orderedList = InvoiceDetail.ClientOrderedItemsEx(_order.Client.ClientId, true);
				_order.Client.OrderedList = orderedList.Where(x => !excludedProductsIds.Contains(x.Last.ProductId)).ToList();
			}

			list = _order.Client.OrderedList;

			// check authority product list
			if (Config.PopulateTemplateAuthProd)
			{
				IEnumerable<Product> products;
				// A positive client category limits the scan to that category's products;
				// otherwise every product is scanned.
				if (_order.Client.CategoryId > 0)
					products = ClientCategoryProducts.Find(_order.Client.CategoryId).Products;
				else
					products = Product.Products;

				foreach (var prod in products)
				{
					// Products with no stock for this order mode are not offered as placeholders.
					if (prod.GetInventory(_order.AsPresale, true) <= 0)
						continue;

					var search = list.FirstOrDefault(x => x != null && x.Last.ProductId == prod.ProductId);
					if (search == null)
					{
						// A placeholder stands for a product this client never ordered; Date =
						// DateTime.MaxValue marks it so the loop below keeps it even though its
						// quantity is 0.
						var itemPlaceholder = new LastTwoDetails();
						itemPlaceholder.Last = new InvoiceDetail();
						itemPlaceholder.Last.ClientId = _order.Client.ClientId;
						itemPlaceholder.Last.Date = DateTime.MaxValue;
						itemPlaceholder.Last.InvoiceId = 0;
						itemPlaceholder.Last.Price = 0;
						itemPlaceholder.Last.ProductId = prod.ProductId;
						itemPlaceholder.Last.Quantity = 0;
						itemPlaceholder.Previous = null;
						list.Add(itemPlaceholder);
					}
				}
			}

			// Null means no category filter; otherwise only products in the client's category get
			// rows.
			List<int> prodIdFromCategory = null;
			if (_order.Client.CategoryId != 0)
			{
				prodIdFromCategory = ClientCategoryProducts.Find(_order.Client.CategoryId).Products.Select(x => x.ProductId).ToList();
			}

			foreach (var detail in list)
			{
				if (detail.Last.Product == null)
					continue;
				//check if product is related
				if (detail.Last.Product.IsRelatedProduct)
					continue;
				// A real past order with zero or negative quantity is dropped, while a placeholder
				// (Date = MaxValue) passes.
				if (detail.Last.Quantity <= 0 && detail.Last.Date != DateTime.MaxValue)
					continue;
				if (detail.Last.Product.CategoryId == 0)
					continue;
				if (prodIdFromCategory != null && !prodIdFromCategory.Contains(detail.Last.Product.ProductId))
					continue;

				// Only one row per product: if the same product appears twice in the list, the
				// first match creates the row and sets Previous.
				var line = _details.FirstOrDefault(x => x.Product.ProductId == detail.Last.Product.ProductId);
				if (line == null)
				{
					// Sold and Ordered are non-credit lines, Returns is credit, and Damaged and
					// Counted are credit and damaged; Counted gets those flags only after defaults
					// are set.
					line = new LineStruct() { Product = detail.Last.Product };
					line.Sold = CreateLine(detail.Last.Product, false, false);
					line.Returns = CreateLine(detail.Last.Product, true, false); 
					line.Damaged = CreateLine(detail.Last.Product, true, true);
					line.Counted = CreateLine(detail.Last.Product, true, true, true);
					line.Ordered = CreateLine(detail.Last.Product, false, false);

					// Previous shows the last ordered quantity, which is 0 for placeholders.
					line.Previous = Convert.ToSingle(detail.Last.Quantity);
					// Each required flag is true only when the product's UDF value is exactly "1";
					// a missing, empty or other value leaves it false.
					var countRequired = DataAccess.GetSingleUDF("countRequired", line.Product.ExtraPropertiesAsString);
					line.CountRequired = !String.IsNullOrEmpty(countRequired) && countRequired == "1";
					var dumpRequired = DataAccess.GetSingleUDF("dumpRequired", line.Product.ExtraPropertiesAsString);
					line.DumpRequired = !String.IsNullOrEmpty(dumpRequired) && dumpRequired == "1";
					var returnRequired = DataAccess.GetSingleUDF("returnRequired", line.Product.ExtraPropertiesAsString);
					line.ReturnRequired = !String.IsNullOrEmpty(returnRequired) && returnRequired == "1";

					// The next-delivery requirement applies only when a projection exists and the
					// order is not a presale.
					if (_projection!= null && !_order.AsPresale)
					{
						var nextRequired = DataAccess.GetSingleUDF("nextDeliveryRequired", line.Product.ExtraPropertiesAsString);
						line.NextDeliveryRequired = !String.IsNullOrEmpty(nextRequired) && nextRequired == "1";
					}

					var invoiceRequired = DataAccess.GetSingleUDF("invoiceRequired", line.Product.ExtraPropertiesAsString);
					line.InvoiceRequired = !String.IsNullOrEmpty(invoiceRequired) && invoiceRequired == "1";
					_details.Add(line);
				}

			}
		}

		/// <summary>
		/// For counted lines the IsCredit and Damaged values are applied after defaults, so
		/// SetOdLineDefaultValues picks the price and unit of measure from the flags a new OdLine
		/// starts with, not from the passed ones.
		/// </summary>
		OdLine CreateLine(Product product, bool isCredit, bool damaged, bool counted = false)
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

		void SetOdLineDefaultValues(OdLine line)
		{
			line.PreviousOrderedDate = string.Empty;
			line.PreviousOrderedPrice = 0;
			line.PreviousOrderedQty = 0;
			line.PreviousUnitOfMeasure = null;
			line.Qty = 0;
			// IsPriceFromSpecial is true only when the client's special price exists and equals
			// the price chosen here.
			line.Price = Product.GetPriceForProduct(line.Product, _order.Client, true, true);
			double priceForSpecial = 0;
			if (Offer.ProductHasSpecialPriceForClient(line.Product, _order.Client, out priceForSpecial, null))
				line.IsPriceFromSpecial = (line.Price == priceForSpecial);
			else
				line.IsPriceFromSpecial = false;
			line.ExpectedPrice = line.Price;

			// Units of measure are chosen only for products with a UoM family: credit lines take
			// the base unit, non-credit lines the default unit.
			if (!String.IsNullOrEmpty(line.Product.UoMFamily))
			{
				if (line.IsCredit)
				{
					line.UoM = line.Product.UnitOfMeasures.FirstOrDefault(x => x.IsBase == true);
					// Under this customization, damaged credit lines take the unit with the
					// smallest conversion instead of the base unit.
					if (Config.CarolinaCustomization)
					{
						if (line.Damaged)
							line.UoM = line.Product.UnitOfMeasures.OrderBy(x => x.Conversion).FirstOrDefault();
					}
						
				}
				else
				{
					line.UoM = line.Product.UnitOfMeasures.FirstOrDefault(x => x.IsDefault == true);
				}
			}

			// The per-unit price is scaled by the unit's conversion and rounded to Config.Round
			// digits; for example 2.50 with conversion 12 and Round 2 gives 30.00.
			if (line.UoM != null)
				line.Price = line.ExpectedPrice = Math.Round(line.Price*line.UoM.Conversion, Config.Round);

			// A line whose final price is zero is treated as a free item.
			line.FreeItem = line.Price == 0;
		}

		#region ui

		/// <summary>
		/// reBind rebuilds and refilters the adapter's data; otherwise the adapter only redraws the
		/// current data. The totals are recomputed from the order either way.
		/// </summary>
		void UpdateUi(bool reBind)
		{
			if (reBind)
			{
				PrepareList();
				FilterList();
			}
			else
			{
				adapter.NotifyDataSetChanged();
			}

			_lines.Text = GetString(Resource.String.numberOfLines) + _details.Count;
			// The "C" format renders amounts in the current culture's currency.
			_subtotal.Text = GetString(Resource.String.subtotal) + _order.CalculateItemCost().ToString("C");

            _tax.Text = GetString(Resource.String.Tax) + _order.CalculateTax().ToString("C");     

			_discount.Text = GetString(Resource.String.Discount) + (_order.CalculateDiscount()).ToString("C");

            _total.Text = GetString(Resource.String.totalCurrency) + _order.OrderTotalCost().ToString("C");

			_totalQty.Text = GetString(Resource.String.totalQty) + _order.CalculateOrderTotalItems();
		}

		#endregion

		protected override void OnStart()
		{
			base.OnStart();

			if (_order == null)
				return;

			_order.Latitude = DataAccess.LastLatitude;
			_order.Longitude = DataAccess.LastLongitude;

			// The saved state stores this order's id under orderIdIntent, and is created only if
			// none exists for this activity type.
			var activityState = ActivityState.GetState(this.GetType().FullName);
			if (activityState == null)
			{
				activityState = new ActivityState();
				activityState.ActivityType = this.GetType().FullName;
				activityState.State[orderIdIntent] = _order.OrderId.ToString();
				ActivityState.AddState(activityState);
			}
		}

		protected override void OnResume()
		{
			base.OnResume();

			// A finished order disables product, category, search and done buttons so it can't be
			// changed.
			if (_order.Finished)
				_prodButton.Enabled = _catsButton.Enabled = _searchButton.Enabled = _doneButton.Enabled = false;

			// When delivery scanning is on, products are added by scanning, so manual product and
			// category pickers are hidden.
			if (Config.ScanDeliveryChecking && _order.IsDelivery)
			{
				_prodButton.Visibility = ViewStates.Gone;
				_catsButton.Visibility = ViewStates.Gone;
			}

			LoadNextActivity();
		}

		/// <summary>
		/// Every key press is logged; Back is consumed and sent to FinalizeOrder, so the screen
		/// closes only if its checks pass.
		/// </summary>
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

		void SendButton_Click(object sender, EventArgs e)
		{
			// Bills and projections skip the counted-lines and required-field checks before
			// sending.
			if (_order.OrderType != OrderType.Bill && !_order.IsProjection)
			{
				if (Config.ConsignmentMustCountAll)
				{
					if (!CheckAllCountedLines())
					{
						this.DisplayDialog(GetString(Resource.String.app_name), GetString(Resource.String.cantCountAllItems));
						return;
					}
				}

				if (!CheckAllRequiredFields())
				{
					this.DisplayDialog(GetString(Resource.String.app_name), "You must enter a value in the required fields (marked in red).");
					return;
				}
			}

			SendOrders();
		}

		void DoneButton_Click(object sender, EventArgs e)
		{
			RecordGAEvent("FullTemplate done button");

			FinalizeOrder();
		}

		/// <summary>
		/// Checks run in order, and each failed check shows a dialog and returns with the activity
		/// still open; only passing every step reaches Finish.
		/// </summary>
		void FinalizeOrder()
		{
			if (_order.OrderType != OrderType.Bill && !_order.IsProjection)
			{
				if (Config.ConsignmentMustCountAll)
				{
					if (!CheckAllCountedLines())
					{
						this.DisplayDialog(GetString(Resource.String.app_name), GetString(Resource.String.cantCountAllItems));
						return;
					}
				}

				if (!CheckAllRequiredFields())
				{
					this.DisplayDialog(GetString(Resource.String.app_name), "You must enter a value in the required fields (marked in red).");
					return;
				}
			}

			var activityState = ActivityState.GetState(this.GetType().FullName);

			// An empty, unnumbered projection is deleted, and so is its batch when this projection
			// is the batch's only order.
			if (_projection != null && _projection.IsEmpty && string.IsNullOrEmpty(_projection.PrintedOrderId))
			{
				var myBatch = Batch.List.FirstOrDefault(x => x.Id == _projection.BatchId);
				if (myBatch != null && myBatch.Orders().Count == 1)
				{
					Logger.CreateLog("Batch for Projection with id=" + myBatch.Id + " DELETED (1 order without details)");
					myBatch.Delete();
				}

				Logger.CreateLog("Projection Order with id=" + _projection.OrderId + " DELETED (no details)");
				_projection.Delete();
			}

			if (_order.Voided)
			{
				if (activityState != null)
					ActivityState.RemoveState(activityState);

				Finish();
				return;
			}

			// An empty order that was never numbered and is not a delivery is deleted; otherwise
			// the user may only void it, and a delivery gets a printed id before voiding.
			if (_order.IsEmpty)
			{
				if (String.IsNullOrEmpty(_order.PrintedOrderId) && (!_order.IsDelivery))
				{
					// A presale order is removed from today's route stop before it is deleted.
					if (_order.AsPresale)
					{
						UpdateRoute(false);

						var myBatch = Batch.List.FirstOrDefault(x => x.Id == _order.BatchId);
						if (myBatch != null && myBatch.Orders().Count == 1)
						{
							Logger.CreateLog("Batch with id=" + myBatch.Id + " DELETED (1 order without details)");
							myBatch.Delete();
						}
					}

					Logger.CreateLog("Order with id=" + _order.OrderId + " DELETED (no details)");
					_order.Delete();

					if (activityState != null)
						ActivityState.RemoveState(activityState);

					Finish();
				}
				else
				{
					this.DisplayDialog(GetString(Resource.String.app_name), GetString(Resource.String.youCanEmptyAnOrder), false, GetString(Resource.String.voidOrder), GetString(Resource.String.cancel),
						(sender1, e1) => {
							Logger.CreateLog("Order with id=" + _order.OrderId + " VOIDED from template");
							if (_order.IsDelivery && String.IsNullOrEmpty(_order.PrintedOrderId))
								_order.PrintedOrderId = InvoiceIdProvider.CurrentProvider().GetId(_order);
							_order.Finished = true;
							_order.Void();
							_order.Save();

							if (activityState != null)
								ActivityState.RemoveState(activityState);

							Finish();
						});
				}

				return;
			}

			// EndDate is set and saved only the first time the order gets past the empty-order
			// check, even if a later check then blocks closing.
			if (_order.EndDate == DateTime.MinValue)
			{
				_order.EndDate = DateTime.Now;
				_order.Save();
			}

			// Direct sales need a weight on every detail of a product sold by weight.
			if (!_order.AsPresale)
			{
				foreach (var detail in _order.Details)
				{
					if (detail.Product.SoldByWeight && detail.Weight == 0)
					{
						this.DisplayDialog(GetString(Resource.String.attention), GetString(Resource.String.missWeightInfo));
						return;
					}
				}
			}

			if (Config.SetPO && String.IsNullOrEmpty(_order.PONumber) && _order.Client.POIsMandatory)
			{
				this.DisplayDialog(GetString(Resource.String.app_name), GetString(Resource.String.mustFillPO));
				return;
			}

            if(_order.OrderType == OrderType.Bill && String.IsNullOrEmpty(_order.PONumber) && Config.BillNumRequired)
            {
                this.DisplayDialog(GetString(Resource.String.app_name), GetString(Resource.String.mustFillBillNum));
                return;
            }

            if (_order.AsPresale && Config.ShipDateIsMandatory)
			{
				// Year 1 is DateTime's default, meaning no ship date was entered.
				if (_order.ShipDate.Year == 1)
				{
					this.DisplayDialog(GetString(Resource.String.app_name), GetString(Resource.String.mustFillShipDate));
					return;
				}
			}

			if (_order.AsPresale && Config.SendOrderIsMandatory)
			{
				this.DisplayDialog(GetString(Resource.String.app_name), GetString(Resource.String.mustFillWarehouse));
				return;
			}

			// EnterCasesInOut decides whether to finish or prompt, so this method returns without
			// calling Finish itself.
			if (Config.MustEnterCaseInOut && (_order.OrderType == OrderType.Order || _order.OrderType == OrderType.Credit) && !_order.AsPresale)
			{
				EnterCasesInOut(true);
				return;
			}

			if (_order.AsPresale)
			{
				// A presale order is added to today's route stop, and gets a printed id here if
				// numbering is on and it has none yet.
				UpdateRoute(true);

				if (Config.GeneratePresaleNumber && String.IsNullOrEmpty(_order.PrintedOrderId))
				{
					_order.PrintedOrderId = InvoiceIdProvider.CurrentProvider().GetId(_order);
					_order.Save();
				}
			}

			if (_projection != null && (!_projection.IsEmpty) && Config.GeneratePresaleNumber && String.IsNullOrEmpty(_projection.PrintedOrderId))
			{
				_projection.PrintedOrderId = InvoiceIdProvider.CurrentProvider().GetId(_projection);
				_projection.Save();
			}

            // This check comes after the projection may already have been numbered and saved
            // above, so a failure here leaves that id in place.
            if (_projection != null && Config.ShipDateIsMandatory)
            {
                if (_projection.ShipDate.Year == 1)
                {
                    this.DisplayDialog(GetString(Resource.String.app_name), GetString(Resource.String.mustFillShipDate));
                    return;
                }
            }

			if (activityState != null)
				ActivityState.RemoveState(activityState);

			Finish();
		}

		/// <summary>
		/// An order with no details passes. Otherwise the first row with a required slot that has
		/// no OrderDetail fails. Blocked products and rows tied to related detail ids are skipped.
		/// </summary>
		bool CheckAllRequiredFields()
		{
			if (_order.Details.Count == 0)
				return true;

			List<int> exceded = new List<int>();
			// Under this customization, blocked products are not excluded from the check.
			if (!Config.LanteLioCustomization)
          		exceded = Product.GetBlockedProducts(_order.Client, _order);

            foreach (var line in _details)
			{
				if (exceded.Contains(line.Product.ProductId))
					continue;

				if (relatedIds.Any(x => line.Sold.DetailId == x || line.Returns.DetailId == x || line.Damaged.DetailId == x))
					continue;

				if (line.CountRequired && line.Counted.OrderDetail == null)
					return false;

				if (line.InvoiceRequired && line.Sold.OrderDetail == null)
					return false;

				if (line.DumpRequired && line.Damaged.OrderDetail == null)
					return false;

				if (line.ReturnRequired && line.Returns.OrderDetail == null)
					return false;

				if (line.NextDeliveryRequired && line.Ordered.OrderDetail == null)
					return false;
			}

			return true;
		}

		/// <summary>
		/// Every row needs a counted detail unless its countRequired UDF is set to something other
		/// than "1". For example, "0" exempts the row, while a missing or empty UDF still requires
		/// a count.
		/// </summary>
		bool CheckAllCountedLines()
		{
			if (_order.Details.Count == 0)
				return true;

			foreach (var line in _details)
			{
				if (relatedIds.Any(x => line.Sold.DetailId == x || line.Returns.DetailId == x || line.Damaged.DetailId == x))
					continue;

				if (line.Counted.OrderDetail == null)
				{
					var countRequired = DataAccess.GetSingleUDF("countRequired", line.Product.ExtraPropertiesAsString);
					if (!String.IsNullOrEmpty(countRequired) && countRequired != "1")
					{
					}
					else
						return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Works only when routes close in presale; it finds today's route stop for this client and
		/// adds or removes the order's unique id.
		/// </summary>
		void UpdateRoute(bool close)
		{
			if (!Config.CloseRouteInPresale)
				return;

			var myRoute = RouteEx.Routes.FirstOrDefault(x => x.Date.Date == DateTime.Today && x.Client != null && x.Client.ClientId == _order.Client.ClientId);
			if (myRoute != null)
			{
				if (close)
					myRoute.AddOrderToStop(_order.UniqueId);
				else
					myRoute.RemoveOrderFromStop(_order.UniqueId);
			}
		}

		void EnterCasesInOut(bool exit = true)
		{
			// Products whose extra properties contain "caseInOut=1" act as the case-in product,
			// and those with "caseInOut=0" as the case-out product.
			var catsProds = Product.Products.Where(x => x.ExtraPropertiesAsString.Contains("caseInOut"));
			var prodIn = catsProds.FirstOrDefault(x => x.ExtraPropertiesAsString.Contains("caseInOut=1"));
			var prodOut = catsProds.FirstOrDefault(x => x.ExtraPropertiesAsString.Contains("caseInOut=0"));

			var activityState = ActivityState.GetState(this.GetType().FullName);

			// With neither product defined there is nothing to enter, so the screen just closes
			// when exit is set.
			if (prodIn == null && prodOut == null)
			{
				if (exit)
				{
					if (activityState != null)
						ActivityState.RemoveState(activityState);

					Finish();
				}

				return;
			}

			var inDetail = _order.Details.FirstOrDefault(x => prodIn != null && x.Product.ProductId == prodIn.ProductId);
			var outDetail = _order.Details.FirstOrDefault(x => prodOut != null && x.Product.ProductId == prodOut.ProductId);

			if (exit)
			{
				// Each condition holds when that product does not exist or the order already has a
				// detail for it; if only the in-product exists and the order has it, both hold and
				// the screen closes.
				bool condition1 = prodIn == null || (prodIn != null && inDetail != null);
				bool condition2 = prodOut == null || (prodOut != null && outDetail != null);
				if (condition1 && condition2)
				{
					if (exit)
					{
						if (activityState != null)
							ActivityState.RemoveState(activityState);

						Finish();
						return;
					}
				}

				// Cases entered on another order or credit in the same batch also satisfy the
				// requirement.
				var myBatch = Batch.List.FirstOrDefault(x => x.Id == _order.BatchId);
				if (myBatch != null)
				{
					foreach (var order in myBatch.Orders().Where(x => x.OrderId != _order.OrderId && (x.OrderType == OrderType.Order || x.OrderType == OrderType.Credit)))
					{
						condition1 = prodIn == null || (prodIn != null && order.Details.FirstOrDefault(x => x.Product.ProductId == prodIn.ProductId) != null);
						condition2 = prodOut == null || (prodOut != null && order.Details.FirstOrDefault(x => x.Product.ProductId == prodOut.ProductId) != null);
						if (condition1 && condition2)
						{
							if (exit)
							{
								if (activityState != null)
									ActivityState.RemoveState(activityState);

								Finish();
							}
							else
							{
								this.DisplayDialog(GetString(Resource.String.app_name), GetString(Resource.String.casesInOut));
							}

							return;
						}
					}
				}
			}

			// Without cases found on this order or the batch, or when exit is false, the user is
			// prompted to enter them.
			CrateInOutPromp(prodIn, inDetail, prodOut, outDetail, exit, activityState);
		}

    }
}
