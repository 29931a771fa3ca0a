/*
 * Android screen for adding a product line to an order, or editing an existing line. The user sets
 * unit of measure, quantity, unit or per-pound price, a free-item flag and a comment. OnCreate
 * reads ids from the intent extras and finds the order, the optional existing detail and the
 * product. It seeds the working fields from the detail or from the product defaults, fills the
 * views, and then attaches the text-change handlers. Each later edit goes through Refresh, which
 * recomputes weight, price and totals. The add button runs checks in order (zero quantity,
 * duplicate free item, price floor, credit limit, inventory), writes the detail, saves the order
 * and returns to the order screen.
 */
using System;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using DrameTia;
using Android.Widget;
using Android.Content.PM;

namespace CalbeRix
{
	/// <summary>
	/// SingleTop means a launch while this screen is already on top reuses the instance instead of
	/// stacking a second one.
	/// </summary>
	[Activity(Label = "@string/addItem", MainLauncher = false, LaunchMode = LaunchMode.SingleTop)]
	public class BrivovexAddItemActivity : ElmetroActivity
	{
		/// <summary>
		/// Extra keys used when this screen is launched; OnStart stores the same keys in
		/// ActivityState, and orderIdIntent is reused when navigating back to the order screen.
		/// </summary>
		public const string orderIdIntent = "orderId";
		public const string orderDetailIdIntent = "orderDetail";
		public const string typeIntent = "creditTypeId";
		public const string productIdIntent = "productId";
		public const string asCreditItemIntent = "asCreditItem";

		Button productDetailsButton;
		Button addItemButton;
		TextView productNameTV, randomWeightTV, inventoryTV;
		Spinner uomSpinner;
		TextView avgWeightTV;
		EditText qtyET;
		TextView totalAvgWeightTV, costTV, priceLabel;
		EditText priceLbET;
		CheckBox freeItemCB;
		TextView priceTV, totalAmountTV;
		EditText commentET;

		/// <summary>
		/// damaged is true only when the type extra equals 1; asCreditItem is true for any positive
		/// asCreditItem extra.
		/// </summary>
		bool asCreditItem, damaged;

		Order order;
		OrderDetail orderDetail;
		Product product;

		/// <summary>
		/// Set when the client has an extra property VENDOR with value YES, compared
		/// case-insensitively; vendors skip the price-floor checks in AddItemButton_Click.
		/// </summary>
		bool isVendor;

		/// <summary>
		/// Working values: priceLb is the price per weight or unit, price = priceLb * avgWeight,
		/// totalAmount = qty * price, and avgWeight is product weight times the current UoM
		/// conversion.
		/// </summary>
		UnitOfMeasure currentUoM;
		float avgWeight;
		float qty;
		float totalAvgWeight;
		double cost;
		double priceLb;
		bool freeItem;
		double price;
		double totalAmount;
		bool canChangePrice;

		/// <summary>
		/// Static, so it is shared across instances; SelectedUoM is forwarded to the product
		/// details screen.
		/// </summary>
		public static string SelectedUoM;
		public static int SelectedUoMPosition;

		bool cashWeight;

		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);

			// Must run first because it binds the view fields that the rest of OnCreate writes to.
			InitializeActivity();

			// Each extra is read through ToString and Convert.ToInt32, and a missing extra leaves
			// 0; an orderDetailId of 0 finds no detail, so the screen adds a new line.
			int orderId = 0;
			if (Intent.Extras != null && Intent.Extras.Get(orderIdIntent) != null)
			{
				orderId = Convert.ToInt32(Intent.Extras.Get(orderIdIntent).ToString());
			}

			int orderDetailId = 0;
			if (Intent.Extras != null && Intent.Extras.Get(orderDetailIdIntent) != null)
			{
				orderDetailId = Convert.ToInt32(Intent.Extras.Get(orderDetailIdIntent).ToString());
			}

			int type = 0;
			if (Intent.Extras != null && Intent.Extras.Get(typeIntent) != null)
			{
				type = Convert.ToInt32(Intent.Extras.Get(typeIntent).ToString());
			}

			asCreditItem = false;
			if (Intent.Extras != null && Intent.Extras.Get(asCreditItemIntent) != null)
			{
				asCreditItem = Convert.ToInt32(Intent.Extras.Get(asCreditItemIntent).ToString()) > 0;
			}

			int productId = 0;
			if (Intent.Extras != null && Intent.Extras.Get(productIdIntent) != null)
			{
				productId = Convert.ToInt32(Intent.Extras.Get(productIdIntent).ToString());
			}

			damaged = (type == 1);

			// Without an order nothing below can work, so it logs, returns to the main screen and
			// returns early.
			order = Order.Orders.FirstOrDefault(x => x.OrderId == orderId);
			if (order == null)
			{
				string msg = "Not found intent for add item activity";
				Logger.CreateLog(msg);
				GoBackToMainActivity();
				return;
			}

			// The product id wins; the existing detail's product is only a fallback, and the
			// screen exits only when both are missing.
			orderDetail = order.Details.FirstOrDefault(x => x.OrderDetailId == orderDetailId);
			product = Product.Find(productId);
			if (product == null)
			{
				if (orderDetail == null)
				{
					string msg = "Not found intent for add item activity";
					Logger.CreateLog(msg);
					GoBackToMainActivity();
					return;
				}
				else
					product = orderDetail.Product;

			}

			if (order.Client.ExtraProperties != null)
			{
				Tuple<string, string> extraProp = order.Client.ExtraProperties.FirstOrDefault(x => x.Item1.ToUpperInvariant() == "VENDOR");
				if (extraProp != null && extraProp.Item2.ToUpperInvariant() == "YES")
					isVendor = true;
			}

			// A cashweight field equal to "1" switches the labels to weight wording; a missing or
			// empty field leaves cashWeight false.
			var cash = DrameTia.DataAccess.GetSingleUDF("cashweight", product.NonVisibleExtraFieldsAsString);
			if (!string.IsNullOrEmpty(cash))
			{
				cashWeight = cash == "1";
			}

			canChangePrice = Config.CanChangePrice(order, product, asCreditItem);

			productNameTV.Text = product.Name;
			randomWeightTV.Visibility = product.SoldByWeight ? ViewStates.Visible : ViewStates.Gone;


			// Editing path: with Weight 2.5, Qty 4 and Price 7.5, totalAvgWeight is 10 and
			// totalAmount is 30.
			if (orderDetail != null)
			{
				currentUoM = orderDetail.UnitOfMeasure;
				avgWeight = orderDetail.Weight;
				qty = orderDetail.Qty;
				totalAvgWeight = avgWeight * qty;
				priceLb = orderDetail.ListPrice;
				price = orderDetail.Price;
				freeItem = orderDetail.IsFreeItem;

				totalAmount = qty * price;
			}
			else
			{
				// New-line path: with product weight 2, default UoM conversion 12 and client price
				// 1.5, avgWeight is 24, price is 36 and totalAmount is 36 for qty 1; without a
				// default UoM the conversion step is skipped.
				currentUoM = product.UnitOfMeasures.FirstOrDefault(x => x.IsDefault);
				avgWeight = (float)product.Weight;
				if (currentUoM != null)
					avgWeight *= currentUoM.Conversion;
				qty = 1;
				totalAvgWeight = avgWeight * qty;
				priceLb = Product.GetPriceForProduct(product, order.Client, asCreditItem, damaged);
				price = priceLb * avgWeight;
				freeItem = false;

				totalAmount = qty * price;
			}
			// Per-unit floor; AddItemButton_Click multiplies it by avgWeight before comparing it
			// with price.
			cost = product.LowestAcceptablePrice;

			if (product.UnitOfMeasures.Count > 0)
			{
				uomSpinner.Enabled = Config.CanChangeUoM;
				// The adapter lists names in the same order as product.UnitOfMeasures, so
				// IndexOf(currentUoM) picks the matching row; the handler maps a selection back to
				// the UoM by name.
				var adapter = new ArrayAdapter<string>(this, Android.Resource.Layout.SimpleSpinnerItem, product.UnitOfMeasures.Select(x => x.Name).ToArray());
				adapter.SetDropDownViewResource(Android.Resource.Layout.SimpleSpinnerDropDownItem);
				uomSpinner.Adapter = adapter;
				uomSpinner.SetSelection(product.UnitOfMeasures.IndexOf(currentUoM));
				uomSpinner.ItemSelected += UomSpinner_ItemSelected;
			}
			else
			{
				uomSpinner.Enabled = false;
			}

			freeItemCB.Enabled = Config.AllowFreeItems;
			priceLbET.Enabled = !freeItem && canChangePrice;

			// Presale orders show warehouse inventory. A non-base UoM converts from base units: 48
			// on hand with conversion 12 shows 4. The result is rounded to Config.Round decimals.
			double totalInv = order.AsPresale ? product.CurrentWarehouseInventory : product.CurrentInventory;
			if (currentUoM != null && !currentUoM.IsBase)
				totalInv /= currentUoM.Conversion;
			totalInv = Math.Round(totalInv, Config.Round);
			inventoryTV.Text = "Available Inventory: " + totalInv;

			avgWeightTV.Text = (cashWeight ? "Avg Wgt: " : "Units: ") + avgWeight;
			qtyET.Text = qty.ToString();
			totalAvgWeightTV.Text = (cashWeight ? "Total Avg Wgt: " : "Total Units: ") + totalAvgWeight;
			costTV.Text = cost.ToString("C");
			priceLbET.Text = priceLb.ToString();
			priceTV.Text = price.ToString("C");
			freeItemCB.Checked = freeItem;
			totalAmountTV.Text = "Total Amount: " + totalAmount.ToString("C");
			commentET.Text = orderDetail != null ? orderDetail.Comments : "";

			priceLabel.Text = cashWeight ? "Price (LB):" : "Price (Unit):";

			// Attached last, so setting the initial texts above does not fire Refresh.
			qtyET.TextChanged += QtyET_TextChanged;
			priceLbET.TextChanged += PriceLbET_TextChanged;
		}

		private void InitializeActivity()
		{
			SetContentView(Resource.Layout.BrivovexAddItemScreen);

			productDetailsButton = FindViewById<Button>(Resource.Id.productDetailsButton);
			addItemButton = FindViewById<Button>(Resource.Id.addItemButton);
			productNameTV = FindViewById<TextView>(Resource.Id.productNameTV);
			randomWeightTV = FindViewById<TextView>(Resource.Id.randomWeightTV);
			inventoryTV = FindViewById<TextView>(Resource.Id.inventoryTV);
			uomSpinner = FindViewById<Spinner>(Resource.Id.uomSpinner);
			avgWeightTV = FindViewById<TextView>(Resource.Id.avgWeightTV);
			qtyET = FindViewById<EditText>(Resource.Id.qtyET);
			totalAvgWeightTV = FindViewById<TextView>(Resource.Id.totalAvgWeightTV);
			costTV = FindViewById<TextView>(Resource.Id.costTV);
			priceLabel = FindViewById<TextView>(Resource.Id.priceLabel);
			priceLbET = FindViewById<EditText>(Resource.Id.priceLbET);
			freeItemCB = FindViewById<CheckBox>(Resource.Id.freeItemCB);
			priceTV = FindViewById<TextView>(Resource.Id.priceTV);
			totalAmountTV = FindViewById<TextView>(Resource.Id.totalAmountTV);
			commentET = FindViewById<EditText>(Resource.Id.commentET);

			productDetailsButton.Click += ProductDetailsButton_Click;
			addItemButton.Click += AddItemButton_Click;
			freeItemCB.Click += FreeItemCB_Click;

			qtyET.SetSelectAllOnFocus(true);
			priceLbET.SetSelectAllOnFocus(true);
		}

		protected override void OnStart()
		{
			base.OnStart();

			// One state record per activity type; it is created on the first start and left
			// unchanged on later starts.
			var state = ActivityState.GetState(GetType().FullName);

			if (state == null)
			{
				state = new ActivityState();
				state.ActivityType = GetType().FullName;
				state.State[orderIdIntent] = order.OrderId.ToString();
				if (orderDetail != null)
					state.State[orderDetailIdIntent] = orderDetail.OrderDetailId.ToString();
				state.State[typeIntent] = damaged ? "1" : "0";
				state.State[asCreditItemIntent] = asCreditItem ? "1" : "0";
				if (product != null)
					state.State[productIdIntent] = product.ProductId.ToString();

				ActivityState.AddState(state);
			}
		}

		protected override void OnResume()
		{
			base.OnResume();
			LoadNextActivity();
		}

		public override bool OnKeyDown(Android.Views.Keycode keyCode, Android.Views.KeyEvent e)
		{
			// Backing out discards this screen's stored state, then the key is passed to the base
			// for normal handling.
			if (keyCode == Keycode.Back)
			{
				var state = ActivityState.GetState(GetType().FullName);
				if (state != null)
					ActivityState.RemoveState(state);
			}

			return base.OnKeyDown(keyCode, e);
		}

		void FreeItemCB_Click(object sender, EventArgs e)
		{
			freeItem = freeItemCB.Checked;
			// Unchecking restores the detail's list price, or the client price for a new line;
			// setting priceLbET.Text also fires PriceLbET_TextChanged.
			if (freeItem)
				priceLb = 0;
			else if (orderDetail != null)
				priceLb = orderDetail.ListPrice;
			else
				priceLb = Product.GetPriceForProduct(product, order.Client, asCreditItem, damaged);

			priceLbET.Text = priceLb.ToString();

			// Refresh also re-evaluates whether the price field is editable now that freeItem
			// changed.
			Refresh();
		}

		void PriceLbET_TextChanged(object sender, Android.Text.TextChangedEventArgs e)
		{
			priceLb = 0;
			// TryParse yields 0 for empty or unparseable text, so clearing the field sets the
			// price to zero.
			double.TryParse(priceLbET.Text, out priceLb);

			Refresh();
		}

		void QtyET_TextChanged(object sender, Android.Text.TextChangedEventArgs e)
		{
			qty = 0;
			// An empty field gives qty 0, which AddItemButton_Click treats as a request to remove
			// an existing line or rejects for a new one.
			float.TryParse(qtyET.Text, out qty);

			Refresh();
		}

		void ProductDetailsButton_Click(object sender, EventArgs e)
		{
			RecordGAEvent("View product details button");

			using (var intent = new Intent(this, typeof(ProductDetailsActivity)))
			{
				intent.PutExtra("clientId", order.Client.ClientId);
				intent.PutExtra(productIdIntent, product.ProductId);
				intent.PutExtra("selectedUoM", SelectedUoM);
				StartActivity(intent);
			}
		}

		/// <summary>
		/// avgWeight is recomputed from product weight and the current UoM, not kept from the
		/// detail's stored Weight. With weight 2, conversion 1, qty 3 and priceLb 4, price is 8 and
		/// the total is 24.
		/// </summary>
		void Refresh()
		{
			avgWeight = (float)product.Weight;
			if (currentUoM != null)
				avgWeight *= currentUoM.Conversion;

			totalAvgWeight = avgWeight * qty;
			price = priceLb * avgWeight;
			totalAmount = qty * price;

			avgWeightTV.Text = (cashWeight ? "Avg Wgt: " : "Units: ") + avgWeight;
			totalAvgWeightTV.Text = (cashWeight ? "Total Avg Wgt: " : "Total Units: ") + totalAvgWeight;
			priceTV.Text = price.ToString("C");
			totalAmountTV.Text = "Total Amount: " + totalAmount.ToString("C");

			priceLbET.Enabled = !freeItem && canChangePrice;
		}

		void UomSpinner_ItemSelected(object sender, AdapterView.ItemSelectedEventArgs e)
		{
			var selectedUnit = uomSpinner.GetItemAtPosition(e.Position).ToString();
			// If no name matches, currentUoM becomes null and Refresh treats the conversion as 1.
			currentUoM = product.UnitOfMeasures.FirstOrDefault(x => x.Name == selectedUnit);
			double totalInv = order.AsPresale ? product.CurrentWarehouseInventory : product.CurrentInventory;
			if (currentUoM != null && !currentUoM.IsBase)
				totalInv /= currentUoM.Conversion;
			totalInv = Math.Round(totalInv, Config.Round);
			inventoryTV.Text = "Available Inventory: " + totalInv;

			Refresh();
		}

		void AddItemButton_Click(object sender, EventArgs e)
		{
			RecordGAEvent("Add to order button");

			// An existing line set to zero opens a dialog; its callback deletes the detail and
			// returns to the order screen, and the other choice has no callback, so the user stays
			// here.
			if (orderDetail != null && qty == 0)
			{
				this.DisplayDialog(GetString(Resource.String.warning), GetString(Resource.String.qtyZeroExisitingLine), false, GetString(Resource.String.remove), GetString(Resource.String.edit), (o, c) =>
				{
					order.DeleteDetail(orderDetail, true);

					Type activityClass;

					if (asCreditItem)
						activityClass = DrameTia.DataAccess.ActivityProvider.CreateActivity("OrderCreditActivity").GetType();
					else
						activityClass = DrameTia.DataAccess.ActivityProvider.CreateActivity("OrderDetailsActivity", order.Client).GetType();

					Intent intent = new Intent(this, activityClass);

					// Drops stored states above the target and uses ClearTop so the existing order
					// screen is resumed; lastDetail carries the affected detail id.
					ActivityState.RemoveStatesUntilGetType(activityClass.FullName);
					intent.AddFlags(ActivityFlags.ClearTop);
					intent.PutExtra(orderIdIntent, order.OrderId);
					intent.PutExtra("lastDetail", orderDetail.OrderDetailId);

					StartActivity(intent);
				}, null);

				return;
			}

			if (orderDetail == null && qty == 0)
			{
				this.DisplayDialog(GetString(Resource.String.warning), "Quantity must be greater than zero.");
				return;
			}

			// Converts qty to base units for the inventory check; with no UoM, one unit counts as
			// one base unit.
			float conv = currentUoM != null ? currentUoM.Conversion : 1;

			if (freeItem)
			{
				// Another line of the same product priced at zero counts as an existing free item;
				// the current detail is excluded, so editing one's own free line passes.
				var itemInOrder = order.Details.FirstOrDefault(x => x != orderDetail && x.Product.ProductId == product.ProductId && x.Price == 0);
				if (itemInOrder != null)
				{
					this.DisplayDialog(GetString(Resource.String.warning), GetString(Resource.String.freeItemExists));
					return;
				}

				if (Config.FreeItemsNeedComments && commentET.Text.Length == 0)
				{
					this.DisplayDialog(GetString(Resource.String.warning), GetString(Resource.String.freeItemExistsComment));
					return;
				}
			}

			// Skipped entirely when any price is allowed or the client is a vendor; free items
			// skip it too. With cost 3 and avgWeight 2, the floor is 6, so a price of 5.5 is
			// rejected. Credit lines skip only the floor comparisons.
			if (!Config.AnyPriceIsAcceptable && !isVendor)
			{
				double listPrice = Product.GetPriceForProduct(product, order, asCreditItem, damaged, true) * avgWeight;
				double lowestAcceptablePrice = cost * avgWeight;
				if (!freeItem)
				{
					if (!asCreditItem)
					{
						if (price < lowestAcceptablePrice)
						{
							this.DisplayDialog(GetString(Resource.String.warning), GetString(Resource.String.priceLessThanCost));
							return;
						}
						else if (Config.CanIncreasePrice && price < listPrice)
						{
							this.DisplayDialog(GetString(Resource.String.warning), GetString(Resource.String.priceLessThanCost));
							return;
						}
					}

					// A zero price passes only when the computed list price is also zero.
					if (price == 0 && price != listPrice)
					{
						this.DisplayDialog(GetString(Resource.String.warning), GetString(Resource.String.zeroPriceNotAllowed));
						return;
					}
				}
			}

			// Any positive excess blocks the add and is shown formatted as currency.
			double overCreditLimit = order.Client.GetOverCreditLimit(orderDetail, totalAmount, asCreditItem, order.AsPresale);
			if (overCreditLimit > 0)
			{
				this.DisplayDialog(GetString(Resource.String.warning), string.Format(GetString(Resource.String.overCreditLimitBy), overCreditLimit.ToString("C")));
				return;
			}

			// Runs in presale only if CheckInventoryInPreSale is set, otherwise when inventory is
			// tracked; credit lines and configs allowing negative stock skip it.
			if (Config.CheckInventoryInPreSale || (!order.AsPresale && Config.TrackInventory))
			{
				if (!asCreditItem && !Config.CanGoBelow0)
				{
					double totalInventory = order.AsPresale ? product.CurrentWarehouseInventory : product.CurrentInventory;
					// The line's previous quantity is added back so it is not counted twice. For
					// example, 10 on hand plus a previous 2 at conversion 6 gives 22; a new qty 3
					// at conversion 6 takes 18, leaving 4, which passes.
					if (orderDetail != null)
					{
						float prevQty = orderDetail.Qty;
						if (orderDetail.UnitOfMeasure != null)
							prevQty *= orderDetail.UnitOfMeasure.Conversion;

						// Products both sold and stocked by weight count weight instead of units;
						// outside presale the stored weight is multiplied by qty.
						if (product.SoldByWeight && product.InventoryByWeight)
						{
							prevQty = orderDetail.Weight;
							if (!order.AsPresale)
								prevQty *= orderDetail.Qty;
						}

						totalInventory += prevQty;
					}

					if (product.SoldByWeight && product.InventoryByWeight)
						totalInventory -= totalAvgWeight;
					else
						totalInventory -= qty * conv;

					if (totalInventory < 0)
					{
						this.DisplayDialog(GetString(Resource.String.warning), GetString(Resource.String.outOfInventory));
						return;
					}
				}
			}

			// The detail is created and added only after every check has passed, so a rejected add
			// leaves the order unchanged.
			if (orderDetail == null)
			{
				orderDetail = new OrderDetail(product, qty, order);
				orderDetail.IsCredit = asCreditItem;
				orderDetail.Damaged = damaged;
				order.AddDetail(orderDetail);
			}

			orderDetail.Qty = qty;
			orderDetail.Weight = avgWeight;
			orderDetail.UnitOfMeasure = currentUoM;
			orderDetail.ListPrice = priceLb;
			// ExpectedPrice always comes from client pricing times avgWeight, independent of the
			// edited Price.
			orderDetail.ExpectedPrice = Product.GetPriceForProduct(product, order.Client, asCreditItem, damaged) * avgWeight;
			orderDetail.Price = price;
			orderDetail.Comments = commentET.Text;

			// Saved before navigating away so the order screen sees the change.
			order.Save();



			Type activityClass2;

			// Same return target as the remove path: the credit screen for credit lines, otherwise
			// the order details screen.
			if (asCreditItem)
				activityClass2 = DrameTia.DataAccess.ActivityProvider.CreateActivity("OrderCreditActivity").GetType();
			else
				activityClass2 = DrameTia.DataAccess.ActivityProvider.CreateActivity("OrderDetailsActivity", order.Client).GetType();

			Intent intent2 = new Intent(this, activityClass2);

			ActivityState.RemoveStatesUntilGetType(activityClass2.FullName);
			intent2.AddFlags(ActivityFlags.ClearTop);
			intent2.PutExtra(orderIdIntent, order.OrderId);
			intent2.PutExtra("lastDetail", orderDetail.OrderDetailId);

			StartActivity(intent2);
		}
	}
}
