/*
 * Builds the rows of the order template screen from the client's purchase history and, when
 * configured, from every stocked product the client may buy. It then merges the order's saved
 * details into those rows, places each related detail right after its parent row, and refreshes
 * the totals. PrepareList picks one of two builders based on a configuration flag. Both builders
 * end in SyncLinesWithOrder, which ends in UpdateUI, so the rows, the relatedLines id list and the
 * summary labels are all rebuilt in that order. Setting Changed to true also refreshes the labels.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Globalization;
using Android.Graphics;
using Android.App;
using DrameTia;
using Android.Content;
using Android.Media;
using Android.Content.Res;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.OS;
using Android.Views.InputMethods;
using Plugin.Media;
using Android.Locations;
using Android.Util;
using Android.Telephony;
using Plugin.Media.Abstractions;
using Android.Telecom;

namespace CalbeRix
{
	[Activity(Label = "@string/addSalesItems", MainLauncher = false, LaunchMode = Android.Content.PM.LaunchMode.SingleInstance)]
	[IntentFilter(new [] { "elmetro.ordertemplate"}, Categories = new [] { Android.Content.Intent.CategoryDefault })]
	public partial class PreviouslyOrderedTemplateActivity : TemplateActivity
	{
        bool isSearchOpen = false;

		const string orderIdIntent = "orderId";
		const string aspreSalesIntent = "asPresale";
		const string lastDetailIdIntent = "lastDetail";

        const string ourIntentAction = "elmetro.ordertemplate";

		OrderDetail lastDetail;
		ListView listView;
		TextView linesNumber;
		TextView qty;
		TextView clientName;
		TextView subtotalLabel;
		TextView discountLabel;
		TextView taxLabel;
		TextView totalLabel;
		TextView sortButton;
		TextView shipDate;
		TextView orderComment;
		Button productsButton;
		Button categoriesButton;
		Button searchButton;
		Button addCreditButton;
		Button doneButton;
		Button sendOrderButton;
		TextView poNumber;
		TextView driverName;

		bool changed;

		ListAdapter adapter;

		bool sent;
		bool fromSend = false;
		EditText userInput;
		// Runs on every edit of the search field, but acts only when the last character typed is a
		// newline. It then searches with the trimmed text and, once the search completes,
		// unsubscribes itself and closes the dialog stored in the field's Tag.
		private void UserInput_AfterTextChanged(object sender, Android.Text.AfterTextChangedEventArgs e)
		{
			EditText incoming = sender as EditText;

			T123 visibilityHolder = incoming.Tag as T123;

			var length = e.Editable.Length();
			// An empty field would make CharAt(length - 1) read index -1, so it returns early.
			if (length < 1)
				return;

			var character = e.Editable.CharAt(length - 1);
			if (character == '\n')
			{
				DoSearchResult(e.Editable.ToString().Trim(),
					delegate()
					{
		            	// Unsubscribing before the dialog is dismissed stops any later edit of
		            	// this field from starting another search.
		            	incoming.AfterTextChanged -= UserInput_AfterTextChanged;
						visibilityHolder.Dialog.Dismiss();
					});
			}
		}

		// Setting true clears nothing but refreshes the labels at once. Setting false only stores
		// the flag.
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
					UpdateUI();
			}
		}

		void PrepareList()
		{
			if (Config.BrilenixCustomization)
			{
				PrepareList_New();
				return;
			}

			PrepareList_Old();
		}

		// Clears the list in place. Vendors and orders whose type is not Order get no history
		// rows, so they see only the rows made from the order's own details.
		void PrepareList_Old()
		{
			lines.Clear();

			//history for this client
			if (!isVendor && order.OrderType == OrderType.Order)
			{
				IList<LastTwoDetails> details;

				if (Config.LeftOrderTemplateEmpty)
				{
					details = new List<LastTwoDetails>();
				}
				else
				{
					// The filtered history is cached on the client, so the exclusion list is read
					// only on the first call. The property value is split on commas into product
					// ids; for example "12,40" hides products 12 and 40. A non-numeric entry makes
					// Convert.ToInt32 throw.
					if (order.Client.OrderedList == null)
					{
						List<int> excludedProductsIds = new List<int>();
						var prop =
							order.Client.NonVisibleExtraProperties.FirstOrDefault(
								x => x != null && x.Item1.ToLowerInvariant() == "excludeditems");
						if (prop != null)
						{
							foreach (string splitted in prop.Item2.Split(',').ToList())
								excludedProductsIds.Add(Convert.ToInt32(splitted));
						}

						IList<LastTwoDetails> temp = InvoiceDetail.ClientOrderedItemsEx(order.Client.ClientId, true);
						order.Client.OrderedList =
							temp.Where(x => !excludedProductsIds.Contains(x.Last.ProductId)).ToList();
					}

					details = order.Client.OrderedList;

					// details is the same list object as the cached OrderedList, so the
					// placeholders added here stay in the cache. The duplicate check stops a
					// second call from adding them again.
					if (Config.PopulateTemplateAuthProd)
					{
						//also add the other products, even if they have not been ordered before
						IEnumerable<Product> products;
						if (order.Client.CategoryId > 0)
							products = ClientCategoryProducts.Find(order.Client.CategoryId).Products;
						else
							products = Product.Products;

						foreach (Product av in products)
						{
							//if we don't have inventory, jump
							if (av.GetInventory(order.AsPresale, true) <= 0)
								continue;

							if (details.FirstOrDefault(x => x != null && x.Last.ProductId == av.ProductId) == null)
							{
								//add
								LastTwoDetails item = new LastTwoDetails();
								// A placeholder with Date set to DateTime.MaxValue marks a product
								// never bought. It is later recognised by its year and shown as a
								// new product.
								item.Last = new InvoiceDetail();
								item.Last.ClientId = order.Client.ClientId;
								item.Last.Date = DateTime.MaxValue;
								item.Last.InvoiceId = 0;
								item.Last.Price = 0;
								item.Last.ProductId = av.ProductId;
								item.Last.Quantity = 0;
								item.Previous = null;
								details.Add(item);
							}
						}
					}

					// When the client has a category, only that category's products become rows,
					// whether they came from history or were added as placeholders.
					List<int> idlist = null;
					// Filter per category
					if (order.Client.CategoryId != 0)
					{
						idlist =
							ClientCategoryProducts.Find(order.Client.CategoryId).Products.Select(x => x.ProductId)
								.ToList();
					}

					foreach (LastTwoDetails detail in details)
					{
						//if it is a credit or negative quantity, ignore
						if (detail.Last.Product == null || detail.Last.Quantity < 0 || detail.Last.Product.CategoryId == 0)
							continue;

						if (idlist != null && !idlist.Contains(detail.Last.Product.ProductId))
							continue;

						OdLine line = new OdLine();

						if (detail.Last.Date.Year == DateTime.MaxValue.Year)
							line.NewProduct = true;
						else
							line.NewProduct = false;

						line.Product = detail.Last.Product;
						line.LastInvoiceDetail = detail.Last;
						// Only month and day are shown, so orders from different years with the
						// same date look alike.
						line.PreviousOrderedDate = detail.Last.Date.ToString("MM/dd");
						line.PreviousOrderedPrice = Math.Round(detail.Last.Price, Config.Round);
						line.PreviousOrderedQty = Convert.ToSingle(detail.Last.Quantity);
						line.PreviousUnitOfMeasure =
							UnitOfMeasure.List.FirstOrDefault(x => x.Id == detail.Last.UnitOfMeasureId);

						//preload the data
						double price = Product.GetPriceForProduct(line.Product, order, false, false, true);
						line.ExpectedPrice = price;

						double specialPrice = 0;
						bool isoncontract = false;
						specialPrice = Product.GetPriceForProduct(line.Product, order, out isoncontract, false, false,
							line.UoM);
						if (isoncontract)
						{
							line.Comments = Offer.ReturnOfferPromoName(line.Product, order.Client, line.UoM);
							line.Price = specialPrice;
							line.IsPriceFromSpecial = true;
						}
						else
						{
							line.Price = price;
							line.IsPriceFromSpecial = false;
						}

						// Products with a unit family get their price scaled by the unit's
						// conversion. For example, a unit price of 2.00 with a case conversion of
						// 12 gives 24.00. The last unit bought is used when UseLastUoM is set,
						// otherwise the family's default unit. If no unit is found, the price
						// stays unscaled and the problem is only logged.
						if (!string.IsNullOrEmpty(line.Product.UoMFamily))
						{
							//See if I can setup last uom
							if (Config.UseLastUoM && detail.Last.UnitOfMeasureId > 0)
							{
								UnitOfMeasure uom =
									UnitOfMeasure.List.FirstOrDefault(x => x.Id == detail.Last.UnitOfMeasureId);
								if (uom != null)
								{
									line.Price = line.Price*uom.Conversion;
									line.UoM = uom;
								}
								else
								{
									Logger.CreateLog("bad data, last detail with uomid=" + detail.Last.UnitOfMeasureId +
									                 " and UoM not found");
								}
							}
							else
							{
								UnitOfMeasure uom =
									UnitOfMeasure.List.FirstOrDefault(x => x.FamilyId == line.Product.UoMFamily && x.IsDefault);
								if (uom != null)
								{
									line.Price = line.Price*uom.Conversion;
									line.UoM = uom;
								}
								else
								{
									Logger.CreateLog("bad data, UOM without default");
								}
							}
						}

						line.PerWeek = detail.PerWeek;

						// Zeroing happens after all pricing, so hidden prices stay 0 whatever was
						// computed above.
						if (Config.HidePriceInTransaction)
						{
							line.Price = 0;
							line.ExpectedPrice = 0;
							line.PreviousOrderedPrice = 0;
						}

						lines.Add(line);
					}
				}
			}

			SyncLinesWithOrder();
		}

		// Replaces lines with a new list instead of clearing it. Vendors and empty-template mode
		// go straight to syncing with the order's details.
		void PrepareList_New()
		{
			lines = new List<OdLine>();

			if (isVendor || Config.LeftOrderTemplateEmpty)
			{
				SyncLinesWithOrder();
				return;
			}

			// The history dictionary is built once per client and then reused. The placeholders
			// added below are stored in that cached dictionary.
			if (order.Client.ClientProductHistory == null)
				order.Client.ClientProductHistory = InvoiceDetail.GetProductHistoryDictionary(order.Client, true);

			Dictionary<Product, List<InvoiceDetail>> history_dict = order.Client.ClientProductHistory;
			if (Config.PopulateTemplateAuthProd)
			{
				//also add the other products, even if they have not been ordered before
				IEnumerable<Product> products;
				if (order.Client.CategoryId > 0)
					products = ClientCategoryProducts.Find(order.Client.CategoryId).Products;
				else
					products = Product.Products;

				foreach (Product av in products)
				{
					//if we don't have inventory, jump
					if (av.GetInventory(order.AsPresale, true) <= 0)
						continue;

					if(av.CategoryId==0)
						continue;

					// Presence is tested by ProductId, not by key equality, so a different Product
					// instance with the same id counts as already present and gets no placeholder.
					if (history_dict.Keys.FirstOrDefault(x => x.ProductId == av.ProductId) == null)
					{
						history_dict.Add(av, new List<InvoiceDetail>());
						history_dict[av].Add(new InvoiceDetail()
						{ 
							ClientId = order.Client.ClientId,
							Date = DateTime.MaxValue,
							ProductId = av.ProductId,
						});
					}
				}
			}

			List<int> idlist = null;
			// Filter per category
			if (order.Client.CategoryId != 0)
			{
				idlist = ClientCategoryProducts.Find(order.Client.CategoryId).Products.Select(x => x.ProductId).ToList();
			}

			// Each dictionary entry becomes one row, keeping all of that product's invoice details
			// as its history.
			foreach (KeyValuePair<Product, List<InvoiceDetail>> pair in history_dict)
			{
				Product p = pair.Key;

				if (p == null)
					continue;

				if (idlist != null && !idlist.Contains(p.ProductId))
					continue;

				InvoiceDetail lastDetail = null;
				OdLine line = new OdLine();

				//product
				line.Product = p;

				//history
				line.History = pair.Value.OrderByDescending(x => x.Date).ToList();

				//preload the data
				double price = Product.GetPriceForProduct(line.Product, order, false, false, true);
				line.ExpectedPrice = price;

				double specialPrice = 0;
				if (Offer.ProductHasSpecialPriceForClient(line.Product, order.Client, out specialPrice, null))
				{
					line.Price = specialPrice;
					line.IsPriceFromSpecial = true;
				}
				else
				{
					line.Price = price;
					line.IsPriceFromSpecial = false;
				}

				lastDetail = line.History.FirstOrDefault();

				if (!string.IsNullOrEmpty(line.Product.UoMFamily))
				{
					//See if I can setup last uom
					if (Config.UseLastUoM && lastDetail != null && lastDetail.UnitOfMeasureId > 0)
					{
						UnitOfMeasure uom =
							UnitOfMeasure.List.FirstOrDefault(x => x.Id == lastDetail.UnitOfMeasureId);
						if (uom != null)
						{
							line.Price = line.Price * uom.Conversion;
							line.UoM = uom;
						}
						else
						{
							Logger.CreateLog("bad data, last detail with uomid=" + lastDetail.UnitOfMeasureId +
											 " and UoM not found");
						}
					}
					else
					{
						UnitOfMeasure uom =
							UnitOfMeasure.List.FirstOrDefault(x => x.FamilyId == line.Product.UoMFamily && x.IsDefault);
						if (uom != null)
						{
							line.Price = line.Price * uom.Conversion;
							line.UoM = uom;
						}
						else
						{
							Logger.CreateLog("bad data, UOM without default");
						}
					}
				}

				// A value of -1 from the client's average is replaced by the mean quantity of the
				// history. For example, quantities 4 and 6 give 5. A placeholder has quantity 0,
				// so a product never bought averages 0.
				line.AvgSale = order.Client.Average(line.Product.ProductId);
				if (line.AvgSale == -1)
					line.AvgSale = line.History.Count > 0 ? line.History.Sum(x => x.Quantity) / line.History.Count : 0;

				if (Config.HidePriceInTransaction)
				{
					line.Price = 0;
					line.ExpectedPrice = 0;
					line.PreviousOrderedPrice = 0;
				}

				lines.Add(line);
			}

			SyncLinesWithOrder();
		}

		// Scans the price list in order and returns the allowance of the first entry for this
		// product that matches the client's price level or the client itself. Returns 0 when no
		// entry matches.
		double GetAllowanceForLine(Product product, Client client)
		{
			foreach (var item in ProductPrice.Pricelist)
			{
				if (item.IsBasedOnPriceLevel && item.ProductId == product.ProductId && item.PriceLevelId == client.PriceLevel)
					return item.Allowance;

				if (!item.IsBasedOnPriceLevel && item.ProductId == product.ProductId && item.ClientId == client.ClientId)
					return item.Allowance;
			}

			return 0;
		}

		// A row accepts a detail when the products match and the row is either unbound or already
		// bound to that same detail. So when two details share a product, the first one binds the
		// row and the second gets a new row of its own.
		bool IsCompatible(OrderDetail orderDetail, OdLine line)
		{
			// is it the same product
			if (line.Product.ProductId != orderDetail.Product.ProductId)
				return false;

			// line not yet bound to a detail
			if (line.OrderDetail == null)
				return true;

			// same objects
			if (line.OrderDetail.OrderDetailId == orderDetail.OrderDetailId)
				return true;

			return false;
		}

		// Details whose id appears as another detail's RelatedOrderDetail are children. Their rows
		// are pulled out of lines before sorting and reinserted afterwards.
		void SyncLinesWithOrder()
		{
			// sort lines first. related lines at the end
			List<OdLine> relatedLinesList = new List<OdLine>();
			// Collects every id that some detail points to, so each child can be recognised in the
			// loop below.
			List<int> relatedODList = order.Details.ToList()
				.Where(x => x.RelatedOrderDetail > 0).Select(x => x.RelatedOrderDetail).ToList();
			foreach (OrderDetail orderDetail in order.Details)
			{
				// find the associated line between existing lines
				OdLine line = lines.FirstOrDefault(x => IsCompatible(orderDetail, x));

				if (line != null)
				{
					line.OrderDetail = orderDetail;

					if (relatedODList.Contains(orderDetail.OrderDetailId))
					{
						//remove from lines and put in relatedLinesList
						lines.Remove(line);
						relatedLinesList.Add(line);
					}

					// Rows matched from history take the detail's pricing and allowance. Rows
					// created from a detail instead get their allowance looked up from the price
					// list.
					line.Price = orderDetail.Price;
					line.Allowance = orderDetail.Allowance;
					line.Discount = orderDetail.Discount;
					line.DiscountType = orderDetail.DiscountType;
				}
				else
				{
					line = orderDetail.CreateLineBasedOnOrderDetail();
					line.Allowance = GetAllowanceForLine(orderDetail.Product, order.Client);

					if (relatedODList.Contains(orderDetail.OrderDetailId))
					{
						//don't add to lines
						relatedLinesList.Add(line);
					}
					else
					{
						lines.Add(line);
					}
				}

				// These values are copied for both matched and new rows, so the saved detail
				// always overrides what the template preloaded.
				line.UoM = orderDetail.UnitOfMeasure;

				line.Qty = orderDetail.Qty;
				line.Lot = orderDetail.Lot;
				line.Comments = orderDetail.Comments;
				line.IsCredit = orderDetail.IsCredit;
				line.Damaged = orderDetail.Damaged;
				line.Price = orderDetail.Price;
				line.Weight = orderDetail.Weight;
				line.FreeItem = orderDetail.IsFreeItem;
			}

			// we need to sort
			lines = SortDetails.SortedDetails(lines, asPresale).ToList();

			// put related lines at the end
			relatedLines.Clear();
			foreach (OdLine relLine in relatedLinesList)
			{
				// Each child's detail id is recorded even when no parent row is found. In that
				// case the child stays out of lines.
				relatedLines.Add(relLine.OrderDetail.OrderDetailId);
				// find the parent line
				for (int j = 0; j < lines.Count; j++)
				{
					OdLine parentLine = lines[j];
					if (parentLine.OrderDetail != null && parentLine.OrderDetail.RelatedOrderDetail == relLine.OrderDetail.OrderDetailId)
					{
						// Inserts the child after the first row whose detail points to it, then
						// stops searching.
						lines.Insert(j + 1, relLine);
						break;
					}
				}
			}

			UpdateUI();
		}

		// Shows a quantity total only when all details share one unit of measure, or when
		// AddQtyTotalRegardlessUoM is set. Otherwise the quantity label is hidden; this method
		// never makes it visible again.
		override protected void UpdateUI()
		{
			try
			{
				IList<OrderDetail> details = order.Details;

				linesNumber.Text = GetString(Resource.String.linesString) + details.Count.ToString(CultureInfo.CurrentCulture);

				bool diffUom = false;

				UnitOfMeasure uom = null;

				// Details without a unit that come before the first detail with a unit do not
				// count as a mix. For example, units [none, Case] give a total, while [Case, none]
				// hide it.
				foreach (OrderDetail item in details)
				{
					if (item.UnitOfMeasure == null && uom != null)
					{
						diffUom = true;
						break;
					}

					if (item.UnitOfMeasure != null && uom == null)
					{
						uom = item.UnitOfMeasure;
					}

					if (item.UnitOfMeasure != null && uom != null && item.UnitOfMeasure.Id != uom.Id)
					{
						diffUom = true;
						break;
					}
				}

				if (!diffUom || Config.AddQtyTotalRegardlessUoM)
				{
					float lqty = 0;

					foreach (OrderDetail item in details)
					{
						// Credits and details for which SkipDetailQty returns true are left out of
						// the quantity.
						if(!item.IsCredit && !item.SkipDetailQty(order))
							lqty += item.Qty;
					}

					qty.Text = GetString(Resource.String.QtyString) + lqty.ToString(CultureInfo.CurrentCulture);
				}
				else
				{
					qty.Visibility = ViewStates.Invisible;
				}

                // Amounts are formatted as currency in the device's current culture.
                subtotalLabel.Text = GetString(Resource.String.subtotalString) + order.CalculateItemCost().ToString("C", CultureInfo.CurrentCulture);
                discountLabel.Text = GetString(Resource.String.DiscountString) + order.CalculateDiscount().ToString("C", CultureInfo.CurrentCulture);
                taxLabel.Text = GetString(Resource.String.taxString) + order.CalculateTax().ToString("C", CultureInfo.CurrentCulture);
                totalLabel.Text = GetString(Resource.String.TotalString) + order.OrderTotalCost().ToString("C", CultureInfo.CurrentCulture);

				if (!string.IsNullOrEmpty(order.PONumber))
				{
					poNumber.Text = GetString(Resource.String.AuthorizationString) + " " + order.PONumber;
				}

				// A Salesman field that is not a number, or names no known salesman, leaves the
				// driver label unchanged instead of stopping the refresh.
				try
				{
					string val = DataAccess.GetSingleUDF("Salesman", order.ExtraFields);
					if (!string.IsNullOrEmpty(val))
					{
						int userId = Convert.ToInt32(val);
						Salesman salesman = Salesman.List.FirstOrDefault(x => x.Id == userId);
						if (salesman != null)
						{
							driverName.Text = GetString(Resource.String.driverTitle) + " " + salesman.Name;
						}
					}
				}
				catch
				{ }

				// The comment is shown only when ViewAllComments is set and the order has a
				// comment. It is hidden only when the flag is off.
				if (Config.ViewAllComments)
				{
					if (!string.IsNullOrEmpty(order.Comments))
					{
						orderComment.Visibility = ViewStates.Visible;
						orderComment.Text = "Order Comment: " + order.Comments;
					}
				}
				else
					orderComment.Visibility = ViewStates.Gone;
			}
			catch (Exception exc)
			{
				// Any failure is reported here. Labels set before the failure keep their new
				// values.
				TrackError(exc);
			}
		}
	}
}
