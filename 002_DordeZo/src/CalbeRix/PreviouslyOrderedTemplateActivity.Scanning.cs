/*
 * Handles barcode and QR scans on an order screen and turns them into order changes or navigation
 * to other screens. OnDecodeDataQR runs on the UI thread and splits pipe-delimited QR data. It
 * then either opens a delivery check for a detail or stamps a label onto a detail and opens the
 * item editor. HandleScannedProducts routes product lookups to a product list or to
 * ScanSingleProduct, which can add quantity straight into the order, create related lines through
 * AddRelatedItem, and scroll the list to the affected row. All of these share the activity's
 * order, adapter, listView and currentPosition, and the scanner is marked busy at the start and
 * released at the end, either directly or from a warning dialog's callback.
 */
namespace CalbeRix
{
	using Android.App;
	using Android.Content;
	using Android.Content.PM;
	using Android.OS;
	using Android.Views;
	using Android.Widget;
	using DrameTia;
	using static DrameTia.DataAccess;
	using System;
	using System.Collections.Generic;
	using System.Linq;

	public partial class PreviouslyOrderedTemplateActivity : TemplateActivity
	{
		readonly Dictionary<string, TextView> buttons = new Dictionary<string, TextView>();
		/// <summary>
		/// Index of the selected list row; -1 means none, and it is set only by the SetViewTo
		/// methods when a match is found.
		/// </summary>
		int currentPosition = -1;

		/// <summary>
		/// Rows re-sorted after a single-scan add and then searched to select the detail that was
		/// just changed.
		/// </summary>
		private List<OdLine> lines = new List<OdLine>();

		private object o = new object();

		private class T
		{
			public string CategoryName { get; set; }
			public OdLine Line { get; set; }
		}


		private class T123 : Java.Lang.Object
		{
			public EditText EditText { get; set; }
			public Dialog Dialog { get; set; }
		}

		public override void OnDecodeDataQR(object sender, EventArgs e)
		{
			// Everything runs on the UI thread because the handler shows dialogs and starts
			// activities.
			RunOnUiThread(() =>
			{
				SetScannerWorking();

				BarcodeDecoder decoder = sender as BarcodeDecoder;
				string qrValue = decoder.Data;

				if (order == null)
				{
					Logger.CreateLog("Null Order. Scanned data = " + qrValue);
					TrackError(new Exception("Null Order. Scanned data = " + qrValue));
					ReleaseScanner();
					return;
				}

				// For a locked order the scanner stays busy until the warning dialog's callback
				// releases it.
				if (order.Locked())
				{
					this.DisplayDialog(GetString(Resource.String.warning), GetString(Resource.String.lockedOrder),
						(b, c) =>
						{
							ReleaseScanner();
							return;
						});
					return;
				}

				// Fields are separated by '|' and their meaning depends on the branch below.
				var arr = qrValue.Split('|');
				if (Config.ScanDeliveryChecking)
				{
					int index;
					index = 0;
					// TryParse leaves 0 on failure, so a non-numeric first field looks for a
					// detail with Id 0.
					int.TryParse(arr[0], out index);

					int prodId;
					prodId = 0;
					if (arr.Length > 1)
						int.TryParse(arr[1], out prodId);

					// The detail is matched by Id, while the delivery-check screen receives its
					// OrderDetailId; "12|345" selects the detail whose Id is 12, and the second
					// field is parsed but not used further.
					var prod = order.Details.FirstOrDefault(x => x.Id == index);
					if (prod == null)
					{
						this.DisplayDialog(GetString(Resource.String.warning), GetString(Resource.String.qrDoesNotMatch),
						(b, c) =>
						{
							ReleaseScanner();
							return;
						});
						return;
					}

					using (var newIntent = new Intent(this, typeof(DeliveryCheckingActivity)))
					{
						newIntent.PutExtra(orderIdIntent, order.OrderId);
						newIntent.PutExtra("detailId", prod.OrderDetailId);

						StartActivity(newIntent);
					}
				}
				else if (arr.Length > 7 && !order.AsPresale && Config.BarcodeDecoder == 1)
				{
					//we do the OLD QR STUFF HERE
					try
					{
						// This format needs at least 8 fields and reads only fields 1 to 4, 6 and
						// 7. For example, "a|U7|345|L1|2.5|b|3|1.2" gives label U7, product 345,
						// lot L1, qty 2.5, UoM 3 and multiplier 1.2. Any non-numeric number field
						// throws and ends in the catch, which only logs.
						string uniqueId = arr[1];
						int prodId = Convert.ToInt32(arr[2]);
						string lot = arr[3];

						float qty = Convert.ToSingle(arr[4]);

						int uomId = Convert.ToInt32(arr[6]);

						float multiplier = Convert.ToSingle(arr[7]);

						// A label already used on another order that is neither voided nor
						// reshipped blocks the scan, so one physical label maps to at most one
						// live order.
						var anotherOrderWithUnique = Order.Orders.Any(x => x.OrderId != order.OrderId && !x.Voided && !x.Reshipped
							&& x.Details.Any(y => !string.IsNullOrEmpty(y.LabelUniqueId) && y.LabelUniqueId == uniqueId));
						if (anotherOrderWithUnique)
						{

							this.DisplayDialog(GetString(Resource.String.warning), GetString(Resource.String.qrAlreadyInUse), (b, c) =>
							{
								ReleaseScanner();
								return;
							});

							return;
						}

						// Lookup order: first a detail already carrying this label, then an
						// unlabelled detail of the same product, and only then a new detail.
						var det = order.Details.FirstOrDefault(x => !string.IsNullOrEmpty(x.LabelUniqueId) && x.LabelUniqueId == uniqueId);
						if (det == null)
						{
							det = order.Details.FirstOrDefault(x => string.IsNullOrEmpty(x.LabelUniqueId) && x.Product.ProductId == prodId);

							if (det == null)
							{
								Product prod = Product.Find(prodId, false);
								if (prod == null)
								{
									this.DisplayDialog(GetString(Resource.String.warning), GetString(Resource.String.qrDoesNotMatch),
									(b, c) =>
									{
										ReleaseScanner();
										return;
									});
									return;
								}

								// The new detail starts at qty 0 and is credit for Credit or
								// Return orders. It is damaged when the default credit type is
								// "dump" in any case, and its UoM is null if the scanned UoM Id is
								// unknown.
								det = new OrderDetail(prod, 0, order);
								det.IsCredit = order.OrderType == OrderType.Credit || order.OrderType == OrderType.Return;
								det.Damaged = Config.DefaultCreditDetType.ToLower() == "dump";
								det.Lot = lot;
								det.Price = Product.GetPriceForProduct(prod, order.Client, true, true);

								det.UnitOfMeasure = UnitOfMeasure.List.FirstOrDefault(x => x.Id == uomId);
								order.AddDetail(det);
							}
						}

						// Only the first scan of a label stamps the detail, saves the order and
						// passes the scanned amount to the editor. Rescanning a labelled detail
						// opens the editor without an amount.
						bool hadLabel = !string.IsNullOrEmpty(det.LabelUniqueId);
						if (!hadLabel)
						{
							det.LabelUniqueId = uniqueId;
							det.Lot = lot;

							order.Save();
						}

						Intent newIntent = new Intent(this, typeof(AddItemActivity));
						newIntent.PutExtra("orderDetail", det.OrderDetailId);
						newIntent.PutExtra("asCreditItem", det.IsCredit ? "1" : "0");
						newIntent.PutExtra(orderIdIntent, order.OrderId);
						if (!hadLabel)
						{
							// Products sold by weight take the multiplier field and others take
							// the quantity field, formatted with the current culture.
							newIntent.PutExtra("addedFromQrIntent", det.Product.SoldByWeight ? multiplier.ToString() : qty.ToString());
						}

						StartActivity(newIntent);

						// This runs after StartActivity so the list behind the editor is already
						// scrolled to the scanned detail.
						SetViewToCurrentDetail(adapter.Lines, det);
					}
					catch (Exception ex)
					{
						Logger.CreateLog("Scanned data not formated to be read by Old Elmetro Decoder ==> " + ex.ToString());
					}
				}
				else
				{
					// Data that fits neither format is only logged; the scanner is still released
					// below.
					Logger.CreateLog("The QR is not complete " + qrValue);
				}
				// Reached by every path that did not return early, including the catch above.
				ReleaseScanner();
			});
		}

		/// <summary>
		/// Routes the products found for scanned data. A single product goes to ScanSingleProduct,
		/// unless per-UoM listing is on, in which case it opens the product list searched by the
		/// data as a UPC. Several products always open the list so the user can choose. Null, empty
		/// or a single null entry does nothing except release the scanner.
		/// </summary>
		private void HandleScannedProducts(List<Product> products, string data)
		{
			try
			{
				if (products != null && products.Count > 0)
				{
					if (products.Count == 1 && products[0] != null)
					{
						if (Config.ShowProductsPerUoM)
						{
							Intent intent3 = new Intent(this, ActivityProvider.CreateActivity("ProductListActivity").GetType());
							intent3.PutExtra(orderIdIntent, order.OrderId);
							intent3.PutExtra("productSearch", data);
							intent3.PutExtra("comingFromSearch", "yes");
							intent3.PutExtra("isUPC", 1);
							this.StartActivity(intent3);

						}
						else
						{
							ScanSingleProduct(products[0]);
						}

					}
					else if (products.Count > 1)
					{

						Intent intent3 = new Intent(this, ActivityProvider.CreateActivity("ProductListActivity").GetType());
						intent3.PutExtra(orderIdIntent, order.OrderId);
						intent3.PutExtra("productSearch", data);
						intent3.PutExtra("comingFromSearch", "yes");
						intent3.PutExtra("isUPC", 1);
						this.StartActivity(intent3);
					}
				}

				// Exceptions from ScanSingleProduct are caught below, where they are logged and
				// tracked and the scanner is still released.
				ReleaseScanner();
			}
			catch (Exception ex)
			{
				Logger.CreateLog(ex);

				TrackError(ex);

				ReleaseScanner();
			}


		}


		public PreviouslyOrderedTemplateActivity()
		{

		}


		partial class ListAdapter : ElmeTroTemplateAdapter
		{
			/// <summary>
			/// Adapter for the order lines. Rows are addressed by position into Lines, and the
			/// delivery flag is captured once from the order at construction.
			/// </summary>
			protected PreviouslyOrderedTemplateActivity activity;
			bool isDelivery;
			public AlertDialog addDialog;
			AlertDialog discountDialog;

			public List<OdLine> Lines { get; set; }
			public List<int> RelatedLines { get; set; }
			public Order Order { get; set; }

			public ListAdapter(PreviouslyOrderedTemplateActivity context, List<OdLine> productWithInventoryList, Order order)
			{
				// Stores the caller's list reference, so changes the activity makes to that list
				// show up here after NotifyDataSetChanged.
				Lines = productWithInventoryList;
				activity = context;
				Order = order;
				this.isDelivery = order.IsDelivery;
			}

			public override int Count
			{
				get { return Lines.Count; }
			}

			public override Java.Lang.Object GetItem(int position)
			{
				// Returns null because rows are read through Lines by position rather than through
				// GetItem.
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
		}

		/// <summary>
		/// Selects the first row whose detail has the same OrderDetailId. The index is relative to
		/// the given list, which may be a filtered view of the rows. It does nothing for a null
		/// detail, an empty source or no match.
		/// </summary>
		private void SetViewToCurrentDetail(List<OdLine> source, OrderDetail detail)
		{
			if (detail == null || source == null || source.Count == 0)
				return;

			int current = -1;
			for (int index = 0; index < source.Count; index++)
			{
				if (source[index].OrderDetail != null && source[index].OrderDetail.OrderDetailId == detail.OrderDetailId)
				{
					current = index;
					break;
				}
			}

			if (current != -1)
			{
				currentPosition = current;

				listView.Adapter = adapter;
				listView.SetSelection(current);

				adapter.NotifyDataSetChanged();
			}
		}

		/// <summary>
		/// Same as SetViewToCurrentDetail but matches on product Id, so the first row of that
		/// product is selected even if the product has several details.
		/// </summary>
		private void SetViewToCurrentProduct(List<OdLine> source, Product prod)
		{
			int current = -1;
			for (int index = 0; index < source.Count; index++)
			{
				if (source[index].Product.ProductId == prod.ProductId)
				{
					current = index;
					break;
				}
			}

			if (current != -1)
			{
				currentPosition = current;

				listView.Adapter = adapter;
				listView.SetSelection(current);

				adapter.NotifyDataSetChanged();
			}
		}

		void ScanSingleProduct(Product prod)
		{
			if (prod != null)
			{
				// A delivery without delivery scanning opens the item editor for the product.
				if (isDelivery && !Config.DeliveryScanning)
				{

					Type newActivity3 = ActivityProvider.CreateActivity("AddItemActivity").GetType();
					using (Intent intent3 = new Intent(this, newActivity3))
					{
						intent3.PutExtra("orderId", order.OrderId);
						intent3.PutExtra("productId", prod.ProductId);
						this.StartActivity(intent3);
					}

					return;
				}
				else if (isDelivery && Config.DeliveryScanning)
				{
					// With delivery scanning, the matching detail is one with the default UoM that
					// is neither from an offer nor a credit. It is ticked and saved once, and if
					// none matches, the scan falls through to normal handling below.
					UnitOfMeasure uom = prod.UnitOfMeasures.FirstOrDefault(x => x.IsDefault == true);
					OrderDetail det = order.Details.FirstOrDefault(x => x.Product.ProductId == prod.ProductId && !x.FromOffer && !x.IsCredit
						&& x.UnitOfMeasure == uom);

					if (det != null)
					{
						if (!det.DeliveryScanningChecked)
						{
							det.DeliveryScanningChecked = true;
							order.Save();
							RefreshList(true);
						}

						return;
					}
				}

				// In single-stroke mode, products with one UoM are added directly, and products
				// with several UoMs go to the editor so a unit can be chosen.
				if (Config.SingleScanStroke)
				{
					if (prod.UnitOfMeasures.Count > 1)
					{
						Type newActivity3 = ActivityProvider.CreateActivity("AddItemActivity").GetType();
						using (Intent intent3 = new Intent(this, newActivity3))
						{
							intent3.PutExtra("orderId", order.OrderId);
							intent3.PutExtra("productId", prod.ProductId);
							this.StartActivity(intent3);
						}

						return;
					}

					UnitOfMeasure uom = prod.UnitOfMeasures.FirstOrDefault(x => x.IsDefault == true);
					float amount = 1;
					int quantityForPackaging = 1;
					// The amount is the PACKAGING value, defaulting to 1 when missing or not an
					// integer, multiplied by the default UoM conversion. For example, PACKAGING 6
					// with conversion 12 adds 72.
					string strQty = DataAccess.GetSingleUDF("PACKAGING", prod.ExtraPropertiesAsString);
					if (!string.IsNullOrEmpty(strQty))
					{
						try
						{
							quantityForPackaging = Convert.ToInt32(strQty);
						}
						catch
						{
							quantityForPackaging = 1;
						}
					}

					amount = quantityForPackaging;
					if (uom != null)
						amount *= uom.Conversion;

					// When stock may not go negative and inventory is below the amount, only a
					// warning is shown and the product's row is selected.
					if (!Config.CanGoBelow0 && prod.GetInventory(order.AsPresale, true) < amount)
					{
						if (!IsFinishing)
							this.DisplayDialog(GetString(Resource.String.warning),
								GetString(Resource.String.thereIsNot) + prod.Name);
						else
							TrackError(new Exception("activity is finished. PreviouslyOrderedTemplateActivity line:2989"));

						if (whatToViewInList == ToShow.All)
							SetViewToCurrentProduct(adapter.Lines, prod);
						else
							SetViewToCurrentProduct(adapter.Lines.Where(x => x.OrderDetail != null).ToList(), prod);

						return;
					}

					// A matching detail gets its quantity increased. Otherwise a new one is
					// created with the default lot, and its price is scaled by the UoM conversion.
					OrderDetail det = order.Details.FirstOrDefault(x => x.Product.ProductId == prod.ProductId && !x.FromOffer && !x.IsCredit
							&& x.UnitOfMeasure == uom);

					if (det == null)
					{
						det = new OrderDetail(prod, 0, order);
						var lot = prod.ExtraProperties.FirstOrDefault(x => x.Item1 == "DEFAULT_LOT");
						if (lot != null)
							det.Lot = lot.Item2;

						det.UnitOfMeasure = uom;
						det.ExpectedPrice = Product.GetPriceForProduct(prod, order, det.IsCredit, det.Damaged, true);
						if (uom != null)
							det.ExpectedPrice *= uom.Conversion;

						det.Price = det.ExpectedPrice;

						det.DeliveryScanningChecked = true;
						order.AddDetail(det);
					}

					// The quantity change is bracketed by two UpdateInventory calls with opposite
					// signs on the same detail; keep them paired and in this order around any
					// change to Qty.
					order.UpdateInventory(det, +1);
					det.Qty += amount;
					order.UpdateInventory(det, -1);

					// If no linked detail is found, AddRelatedItem may create one; otherwise the
					// linked detail's quantity is set to match.
					var relDet = order.Details.FirstOrDefault(x => det.RelatedOrderDetail == x.OrderDetailId);
					if (relDet == null)
					{
						AddRelatedItem(det);
					}
					else
					{
						relDet.Qty = det.Qty;
					}

					//NOTE: CheckCondition for inverse related
					if (det.Product.NonVisibleExtraFieldsAsString.Length > 0)
					{
						foreach (var kvp in det.Product.NonVisibleExtraFields)
						{
							if (kvp.Item1.ToLowerInvariant() == "independentrelated")
							{
								try
								{
									// Applies only if AddRelatedItem linked nothing. The hidden
									// field holds the product Id, and the new line copies the
									// credit and damaged flags and takes PriceLevel0 times the
									// conversion. Failures are only logged.
									if (det.RelatedOrderDetail == 0)
									{
										int relatedProductId = Convert.ToInt32(kvp.Item2);
										Product relatedProd = Product.Products.FirstOrDefault(x => x.ProductId == relatedProductId);
										OrderDetail addedDetail = new OrderDetail(relatedProd, det.Qty, order);

										addedDetail.Price = relatedProd.PriceLevel0;
										addedDetail.IsCredit = det.IsCredit;
										addedDetail.Damaged = det.Damaged;

										addedDetail.ExpectedPrice = addedDetail.Price;
										addedDetail.FromOffer = false;
										addedDetail.Substracted = true;

										if (det.UnitOfMeasure != null)
										{
											addedDetail.UnitOfMeasure = det.UnitOfMeasure;
											addedDetail.Price = relatedProd.PriceLevel0 * det.UnitOfMeasure.Conversion;
										}

										var lot = relatedProd.ExtraProperties.FirstOrDefault(x => x.Item1 == "DEFAULT_LOT");
										if (lot != null)
											addedDetail.Lot = lot.Item2;

										order.AddDetail(addedDetail);
										det.RelatedOrderDetail = addedDetail.OrderDetailId;
									}
								}
								catch (Exception ex)
								{
									Logger.CreateLog(ex.ToString());
								}
							}
						}
					}

					lastDetail = det;
					order.Save();
					RefreshList(true);
					UpdateUI();
					InvalidateOptionsMenu();

					// The list is re-sorted after RefreshList so the selection index below refers
					// to the current ordering.
					lines = DrameTia.SortDetails.SortedDetails(lines, asPresale).ToList();

					if (whatToViewInList == ToShow.All)
						SetViewToCurrentDetail(lines, det);
					else
						SetViewToCurrentDetail(lines.Where(x => x.OrderDetail != null).ToList(), det);

					return;
				}

				// Outside single-stroke mode the product opens in the catalog, searched by its
				// UPC, or in the item editor.
				Type newActivity = ActivityProvider.CreateActivity("AddItemActivity").GetType();
				if (Config.UseCatalog)
				{
					newActivity = typeof(ProductCatalogActivity);

					Intent intentCatalog = new Intent(this, newActivity);
					intentCatalog.PutExtra("orderId", order.OrderId);
					intentCatalog.PutExtra("productSearch", prod.Upc);
					intentCatalog.PutExtra("comingFromSearch", "yes");
					intentCatalog.PutExtra("isUPC", 1);
					this.StartActivity(intentCatalog);

					return;
				}


				using (Intent intent3 = new Intent(this, newActivity))
				{
					intent3.PutExtra("orderId", order.OrderId);
					intent3.PutExtra("productId", prod.ProductId);
					this.StartActivity(intent3);
				}

				return;
			}
		}

		/// <summary>
		/// Adds or syncs related-item lines. They are disabled for consignment orders, for clients
		/// whose USERELATED is "NO" or "0" in any case, and for credit lines unless allowed by
		/// config.
		/// </summary>
		private void AddRelatedItem(OrderDetail detail)
		{
			bool useRelated = order.OrderType != OrderType.Consignment;
			if (order.Client.ExtraProperties != null)
			{
				var kvp = order.Client.ExtraProperties.FirstOrDefault(x => x.Item1.ToUpperInvariant() == "USERELATED");
				if (kvp != null)
				{
					if (kvp.Item2.ToUpperInvariant() == "NO" || kvp.Item2.ToUpperInvariant() == "0")
						useRelated = false;
				}
			}

			if (useRelated && detail.IsCredit && !Config.AddRelatedItemInCredit)
				useRelated = false;

			if (useRelated && detail.Product.ExtraPropertiesAsString.Length > 0)
			{
				foreach (var kvp in detail.Product.ExtraProperties)
				{
					if (kvp.Item1.ToLowerInvariant() == "relateditem")
					{
						// An unlinked detail gets a new line with the same quantity at PriceLevel0
						// times the conversion, for example 1.5 × 12 = 18. If there are several
						// relateditem entries, later entries find the detail already linked and
						// take the else branch.
						if (detail.RelatedOrderDetail == 0)
						{
							Product relatedProd = DrameTia.Product.Find(Convert.ToInt32(kvp.Item2), true);
							if (relatedProd == null)
							{
								Logger.CreateLog("Related item of product " + Convert.ToInt32(kvp.Item2) + " was not found");
								// If the related product is not found, the method warns the user
								// and stops, so later entries are not processed.
								this.DisplayDialog(GetString(Resource.String.afterSaving), GetString(Resource.String.relatedItemNotFound));

								return;
							}

							OrderDetail addedDetail = new OrderDetail(relatedProd, detail.Qty, order);
							addedDetail.Price = relatedProd.PriceLevel0;
							addedDetail.IsCredit = detail.IsCredit;
							addedDetail.ExpectedPrice = addedDetail.Price;
							addedDetail.FromOffer = false;
							addedDetail.Substracted = true;

							if (detail.UnitOfMeasure != null)
							{
								addedDetail.UnitOfMeasure = detail.UnitOfMeasure;
								addedDetail.Price = relatedProd.PriceLevel0 * detail.UnitOfMeasure.Conversion;
							}

							var lot = relatedProd.ExtraProperties.FirstOrDefault(x => x.Item1 == "DEFAULT_LOT");
							if (lot != null)
								addedDetail.Lot = lot.Item2;

							order.AddDetail(addedDetail);
							detail.RelatedOrderDetail = addedDetail.OrderDetailId;
						}
						else
						{
							var d2 = order.Details.First(x => x.OrderDetailId == detail.RelatedOrderDetail);
							d2.Qty = detail.Qty;
						}
					}
				}
			}
		}
	}
}
