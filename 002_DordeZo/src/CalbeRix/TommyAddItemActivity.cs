/*
 * Shows one product so the user can add it to an order or edit an existing line of that order.
 * OnCreate reads the order, line and product from intent extras into fields, and OnResume restores
 * the lot text and unit-of-measure selection. The quantity box, free-item, last-sold-price and
 * price-level buttons and the unit spinner all write the shared price field or price label and
 * refresh the total. AddToOrderClicked validates the quantity, then either confirms deleting an
 * existing line at zero or calls RestOfTheAddMethod. That method checks the price, lot and
 * inventory rules, merges into or creates an OrderDetail, adjusts product inventory, adds
 * related-item lines, saves the order and returns to the order screen. OnStart records the intent
 * values in ActivityState so the screen can be rebuilt, and the Back key removes that record.
 */
using Android.OS;
using Android.App;
using Android.Widget;
using Android.Content;
using Android.Util;
using Android.Content.Res;
using System.IO;
using System;
using System.Collections.Generic;
using System.Linq;
using DrameTia;
using System.Globalization;
using Android.Text;
using Android.Views;
using Android.Provider;

namespace CalbeRix
{
	/// <summary>
	/// SingleTop means that a new intent for this activity, arriving while it is already on top,
	/// goes to the running instance instead of stacking a second copy.
	/// </summary>
	[Activity(Label = "@string/addItem", MainLauncher = false, LaunchMode = Android.Content.PM.LaunchMode.SingleTop)]
	public class TommyAddItemActivity : ElmetroActivity
	{
		/// <summary>
		/// Dialogs raised by the add flow are collected here so that OnDestroy can dispose of them.
		/// </summary>
		private List<AlertDialog> dialogs = new List<AlertDialog>();

		const int NumberOfProductProperties = 10;
		
		/// <summary>
		/// Starts true so that spinner_ItemSelected skips one lot selection event while an existing
		/// line is edited, keeping the lot text that OnResume loaded; after that skip it is false.
		/// </summary>
		bool ignoreChange = true;
		List<string> extraFields = new List<string>();

		DrameTia.Order order;
		/// <summary>
		/// Null when a new product is being added, until RestOfTheAddMethod finds a compatible line
		/// or creates one.
		/// </summary>
		DrameTia.OrderDetail orderDetail;
		DrameTia.Product product;
		/// <summary>
		/// Price computed for this product and order when the screen opens (0 for vendors); it is
		/// saved on the line as ExpectedPrice.
		/// </summary>
		double expectedPrice;
		/// <summary>
		/// Price that will be saved; the unit spinner, the last-sold-price button, the free-item
		/// button, the price-level dialog and PriceChanged all overwrite it.
		/// </summary>
		double price;
		/// <summary>
		/// Set by the free-item button. It exempts the line from the minimum-price checks, requires
		/// a comment when Config.FreeItemsNeedComments is set, and triggers the single-free-line
		/// check.
		/// </summary>
		bool freeBox;
		/// <summary>
		/// These keys name the intent extras and are also the keys OnStart writes into
		/// ActivityState.
		/// </summary>
		public const string orderIdIntent = "orderId";
		public const string orderDetailIdIntent = "orderDetail";
		public const string typeIntent = "creditTypeId";
		public const string productIdIntent = "productId";
		public const string asCreditItemIntent = "asCreditItem";
		/// <summary>
		/// True when the type extra is 1, or copied from the line being edited.
		/// </summary>
		bool damaged;
		bool asCreditItem;
		/// <summary>
		/// Holds at most one invoice line, the most recent sale of this product to this client; it
		/// is filled only when Config.UseLSP is set.
		/// </summary>
		IList<InvoiceDetail> source;
		/// <summary>
		/// True when the client has a VENDOR property equal to YES, compared case-insensitively.
		/// Vendors start at price 0, get no unit-based repricing and skip the price checks.
		/// </summary>
		bool isVendor;
		/// <summary>
		/// Together with levelId, decides whether saving writes the chosen level into the order's
		/// Level field.
		/// </summary>
		bool priceChanged;

		ImageView imageView;
		CheckBox oneLineWeightCheckbox;
		TextView productNameLabel;
		EditText qtyLabel;
		Button priceLabel;
		TextView onHandLabel;
		TextView qtyTypeLabel;
		TextView totalLabel;
		EditText commentsLabel;
		Button addToOrderButton;
		Button freeItemButton;
		Spinner previousLot;
		EditText lotEditText;
		Button lspButton;
		Button productDetailsButton;
		LinearLayout addItemActivityLayoutUMOLayout;
		LinearLayout addItemActivityLayoutOnHandLotLayout;
		Spinner addItemActivityLayoutUofM;
		/// <summary>
		/// Set by OnResume when a selection event for the restored unit is still to come; that
		/// event then shows the stored line price instead of recomputing it, and clears the flag.
		/// </summary>
		bool updatePricesAfterSetUom;
		/// <summary>
		/// Becomes true once the unit spinner's handler has run.
		/// </summary>
		bool uomSelectionShown;
		/// <summary>
		/// ProductPrice entries for this product, offered in the price-level dialog.
		/// </summary>
		List<ProductPrice> priceLevels;
		/// <summary>
		/// PriceLevelId of the entry picked in the price-level dialog; it stays 0 until a level is
		/// picked.
		/// </summary>
		int levelId;

		protected override void OnCreate(Bundle bundle)
		{
			base.OnCreate(bundle);

			// Create your application here

			int orderId = 0;
			int orderDetailId = 0;
			int type = 0;
			int productId = 0;

			// Each extra is read as an object and passed through ToString and Convert.ToInt32, so
			// an int extra and a numeric string extra both parse; a missing key leaves the default
			// 0.
			if (Intent.Extras != null && Intent.Extras.Get(orderIdIntent) != null)
			{
				orderId = Convert.ToInt32(Intent.Extras.Get(orderIdIntent).ToString());
			}

			if (Intent.Extras != null && Intent.Extras.Get(orderDetailIdIntent) != null)
			{
				orderDetailId = Convert.ToInt32(Intent.Extras.Get(orderDetailIdIntent).ToString());
			}

			if (Intent.Extras != null && Intent.Extras.Get(typeIntent) != null)
			{
				type = Convert.ToInt32(Intent.Extras.Get(typeIntent).ToString());
			}

			if (Intent.Extras != null && Intent.Extras.Get(asCreditItemIntent) != null)
				asCreditItem = Convert.ToInt32(Intent.Extras.Get(asCreditItemIntent).ToString()) > 0;

			if (Intent.Extras != null && Intent.Extras.Get(productIdIntent) != null)
			{
				productId = Convert.ToInt32(Intent.Extras.Get(productIdIntent).ToString());
			}

			// Only type 1 marks the item as damaged; any other value, including the default 0,
			// does not.
			damaged = (type == 1);

			// If no order has this id, the screen logs and goes back to the main activity before
			// any view is set up.
			order = DrameTia.Order.Orders.FirstOrDefault(x => x.OrderId == orderId);
			
			if (order == null)
			{
				string err = "Not found intent for add item activity";
				Logger.CreateLog(err);
				GoBackToMainActivity();
				return;
			}

			// The vendor flag is read before the views are bound, because it controls whether the
			// price button is enabled.
			if (order.Client.ExtraProperties != null)
			{
				var vendorTuple = order.Client.ExtraProperties.FirstOrDefault(x => x.Item1.ToUpperInvariant() == "VENDOR");
				if (vendorTuple != null && vendorTuple.Item2.ToUpperInvariant() == "YES")
					isVendor = true;
			}

			SetContentView(Resource.Layout.TommyAddItemActivity);

			productNameLabel = FindViewById<TextView>(Resource.Id.addItemActivityLayout_productNameLabel);
			qtyLabel = FindViewById<EditText>(Resource.Id.addItemActivityLayout_qtyLabel);
			priceLabel = FindViewById<Button>(Resource.Id.addItemActivityLayout_priceLabel);
			onHandLabel = FindViewById<TextView>(Resource.Id.addItemActivityLayout_onHandLabel);
			totalLabel = FindViewById<TextView>(Resource.Id.addItemActivityLayout_totalLabel);
			commentsLabel = FindViewById<EditText>(Resource.Id.addItemActivityLayout_commentsLabel);
			addToOrderButton = FindViewById<Button>(Resource.Id.addItemActivityLayout_addToOrderButton);
			freeItemButton = FindViewById<Button>(Resource.Id.addItemActivityLayout_freeItemButton);
			lspButton = FindViewById<Button>(Resource.Id.addItemActivityLayout_lspButton);
			qtyTypeLabel = FindViewById<TextView>(Resource.Id.addItemActivityLayout_qtyTypeLabel);
			oneLineWeightCheckbox = FindViewById<CheckBox>(Resource.Id.addItemActivityLayout_oneLineWeightCheckbox);
			addItemActivityLayoutUMOLayout = FindViewById<LinearLayout>(Resource.Id.addItemActivityLayout_UMOLayout);
			addItemActivityLayoutUofM = FindViewById<Spinner>(Resource.Id.addItemActivityLayout_uOfM);

			imageView = FindViewById<ImageView>(Resource.Id.galleryimage);

			addItemActivityLayoutOnHandLotLayout = FindViewById<LinearLayout>(Resource.Id.addItemActivityLayout_onHandLotLayout);
			previousLot = FindViewById<Spinner>(Resource.Id.addItemActivityLayout_onHandLotPicker);
			lotEditText = FindViewById<EditText>(Resource.Id.addItemActivityLayout_lotEditText);
			lotEditText.Hint = "Enter lot";

			lotEditText.Visibility = Config.UseLot ? ViewStates.Visible : ViewStates.Invisible;

			productDetailsButton = FindViewById<Button>(Resource.Id.addItemActivityLayout_productDetailsButton);

			// The price button is enabled if prices may be changed or increased, or if the client
			// is a vendor; closed orders disable it again further down.
			priceLabel.Enabled = Config.UserCanChangePrices || Config.CanIncreasePrice || isVendor;

			commentsLabel.InputType = Android.Text.InputTypes.TextFlagMultiLine;
			// Free items are offered only on regular orders, and only when the configuration
			// allows them.
			freeItemButton.Visibility = (order.OrderType == OrderType.Order && Config.AllowFreeItems) ? ViewStates.Visible : ViewStates.Invisible;

			// value 8194 allow numbers and decimal point
			qtyLabel.InputType = Android.Text.InputTypes.NumberFlagDecimal | Android.Text.InputTypes.ClassNumber;

			// A positive line id means an existing line is being edited, so the product and the
			// damaged flag come from that line and override the type extra.
			if (orderDetailId > 0)
			{
				orderDetail = order.Details.FirstOrDefault(x => x.OrderDetailId == orderDetailId);

				product = orderDetail.Product;
				damaged = orderDetail.Damaged;

				if (Config.UseLot)
				{
					previousLot.Prompt = lotEditText.Text;
				}
			}
			else
			{
				product = DrameTia.Product.Find(productId, false);
			}

			priceLevels = ProductPrice.Pricelist.Where(x => x.ProductId == product.ProductId).ToList();

			productNameLabel.Text = product.Name;
			onHandLabel.Text = product.CurrentInventory.ToString(CultureInfo.CurrentCulture);

			// For a new line, price and total both start at the computed price with quantity 1.
			// The one-line weight checkbox appears only for products sold by weight.
			if (orderDetail == null)
			{
				expectedPrice = Product.GetPriceForProduct(product, order, asCreditItem, damaged, true);
				if (isVendor)
					expectedPrice = 0;
				price = expectedPrice;
				priceLabel.Text = price.ToString("C");
				totalLabel.Text = price.ToString("C");
				commentsLabel.Text = string.Empty;
				qtyLabel.Text = "1";

				oneLineWeightCheckbox.Visibility = product.SoldByWeight 
					? ViewStates.Visible 
					: ViewStates.Gone;
			}
			else
			{
				oneLineWeightCheckbox.Visibility = ViewStates.Gone;
				expectedPrice = orderDetail.ExpectedPrice;
				priceLabel.Text = orderDetail.Price.ToString("C");
				price = orderDetail.Price;
				qtyLabel.Text = orderDetail.Qty.ToString();
				commentsLabel.Text = orderDetail.Comments;
				totalLabel.Text = (orderDetail.Qty * orderDetail.Price).ToString("C");

				if (orderDetail.Product.SoldByWeight)
				{
					qtyTypeLabel.Text = "Weight";
					qtyLabel.Text = orderDetail.Weight.ToString();
					totalLabel.Text = (orderDetail.Weight * orderDetail.Price).ToString("C");
				}
			}

			// The lot spinner is shown only when lots are in use and the product has a non-null
			// second lot entry, so a product with a single lot gets only the text field.
			previousLot.Visibility = (Config.UseLot && product.Lots != null && product.Lots.Length > 1 && product.Lots[1] != null) ? ViewStates.Visible : ViewStates.Invisible;

			if (Config.UseLot)
			{
				if (previousLot.Visibility == ViewStates.Visible)
				{
					previousLot.ItemSelected += new EventHandler<AdapterView.ItemSelectedEventArgs>(spinner_ItemSelected);

					// Null and empty lot names are left out of the spinner's choices.
					ArrayAdapter<string> spinnerArrayAdapter = new ArrayAdapter<string>(this, Android.Resource.Layout.SimpleSpinnerItem, product.Lots.Where(x => !string.IsNullOrEmpty(x)).ToArray());
					spinnerArrayAdapter.SetDropDownViewResource(Android.Resource.Layout.SimpleSpinnerDropDownItem);
					previousLot.Adapter = spinnerArrayAdapter;
				}
			}
			else
			{
				addItemActivityLayoutOnHandLotLayout.Visibility = ViewStates.Gone;
			}


			lspButton.Visibility = Config.UseLSP ? ViewStates.Visible : ViewStates.Invisible;
			if (Config.UseLSP)
			{
				// Every invoice line for this client and product is fetched, and the newest by
				// Date is kept in source. The button shows that price and gets its click handler
				// only when at least one line exists; otherwise it is hidden.
				IList<InvoiceDetail> data = DrameTia.InvoiceDetail.ClientProduct(order.Client.ClientId, product.ProductId).ToList();

				source = data.OrderByDescending(x => x.Date).Select(x => x).Take(1).ToList();

				if (data != null && data.Count > 0)
				{
					lspButton.Text = "LSP: " + source.ElementAt(0).Price.ToString("C");
					var priceString = source.ElementAt(0).Price;
					lspButton.Click += LastSoldPriceClicked;
				}
				else
					lspButton.Visibility = ViewStates.Invisible;
			}
			else
			{
				lspButton.Visibility = ViewStates.Invisible;
			}

			LinearLayout weightLayout = FindViewById<LinearLayout>(Resource.Id.addItemActivityLayout_weightLayout);
			weightLayout.Visibility = product.SoldByWeight ? ViewStates.Visible : ViewStates.Gone;

			productDetailsButton.Click += ViewProductDetails;
			freeItemButton.Click += FreeItemClicked;
			addToOrderButton.Click += AddToOrderClicked;
			qtyLabel.AfterTextChanged += QtyChanged;

			// The unit spinner is shown only when units exist and the product has a unit family.
			// It lists the family's unit names in List order, and OnResume relies on that same
			// order when it finds a position by index.
			if (UnitOfMeasure.List == null || UnitOfMeasure.List.Count == 0 || string.IsNullOrEmpty(product.UoMFamily))
			{
				addItemActivityLayoutUMOLayout.Visibility = ViewStates.Gone;
			}
			else
			{
				var umoList = UnitOfMeasure.List.Where(x => x.FamilyId == product.UoMFamily);

				addItemActivityLayoutUofM.ItemSelected += addItemActivityLayoutUMOLayout_ItemSelected;

				ArrayAdapter<string> spinnerArrayAdapter = new ArrayAdapter<string>(this, Android.Resource.Layout.SimpleSpinnerItem, umoList.Select(x => x.Name).ToArray());
				spinnerArrayAdapter.SetDropDownViewResource(Android.Resource.Layout.SimpleSpinnerDropDownItem);
				addItemActivityLayoutUofM.Adapter = spinnerArrayAdapter;
			}

			// On dexed, voided or finished orders, the price, quantity, lot, free-item and add
			// controls are disabled, although their handlers stay attached.
			if (order.Dexed || order.Voided || order.Finished)
			{
				priceLabel.Enabled = qtyLabel.Enabled = lotEditText.Enabled = lspButton.Enabled = previousLot.Enabled = freeItemButton.Enabled = addToOrderButton.Enabled = false;
			}

			string rawPath = ProductImage.GetProductImage(product.ProductId);
			if (!string.IsNullOrEmpty(rawPath))
			{
				Android.Net.Uri imageUri = Android.Net.Uri.FromFile(new Java.IO.File(rawPath));
				imageView.SetImageURI(imageUri);
			}
			else
			{
				imageView.Visibility = ViewStates.Gone;
			}

			imageView.Visibility = ViewStates.Gone;

			// Tapping the price opens the price-level chooser; the price is not typed in place.
			priceLabel.Click += ChangePriceClick;

			qtyLabel.SetSelectAllOnFocus(true);
			priceLabel.SetSelectAllOnFocus(true);

			Intent.Dispose();
		}

		/// <summary>
		/// Choosing a unit updates the on-hand text and reprices the item at the computed price
		/// times the unit's conversion, rounded to Config.Round places. For example, a computed
		/// price of 2.50 and a conversion of 12 give 30.00, shown as currency when Round is 2 and
		/// as a plain number otherwise. When updatePricesAfterSetUom is set, the line's stored
		/// price is shown instead and the flag is cleared.
		/// </summary>
		void addItemActivityLayoutUMOLayout_ItemSelected(object sender, AdapterView.ItemSelectedEventArgs e)
		{
			RecordGAEvent("u of m spinner");

			Spinner spinner = (Spinner)sender;
			string selectedUnit = spinner.GetItemAtPosition(e.Position).ToString();
			uomSelectionShown = true;

			if (updatePricesAfterSetUom)
			{
				priceLabel.Text = orderDetail.Price.ToString("C");
				price = orderDetail.Price;
				totalLabel.Text = (orderDetail.Qty * orderDetail.Price).ToString("C");
				updatePricesAfterSetUom = false;
				return;
			}

			UnitOfMeasure uom = null;
			// First throws if no unit in the family has this name; the spinner's names come from
			// the same list.
			uom = UnitOfMeasure.List.First(x => x.Name == selectedUnit && x.FamilyId == product.UoMFamily);

			if (uom.IsBase)
			{
				onHandLabel.Text = product.CurrentInventory.ToString(CultureInfo.CurrentCulture) + " " + uom.Name;
			}
			else
			{
				// Inventory is held in base units and divided by the conversion for display. For
				// example, 48 on hand with a conversion of 12 shows 4 of the chosen unit, followed
				// by 48 in the first unit of the whole list that is marked IsBase.
				UnitOfMeasure baseUOM = UnitOfMeasure.List.First(x => x.IsBase);
				onHandLabel.Text = ((product.CurrentInventory) / uom.Conversion).ToString() + " " + uom.Name + "  ( " + product.CurrentInventory.ToString() + " " + baseUOM.Name + ")";
			}

			// Vendors keep their price; it is not recomputed from the selected unit.
			if (!isVendor)
			{
				var tmpDoubleValue = Math.Round(Product.GetPriceForProduct(product, order, asCreditItem, damaged, true) * uom.Conversion, Config.Round);
				price = tmpDoubleValue;
				if (Config.Round == 2)
					priceLabel.Text = tmpDoubleValue.ToString("C");
				else
					priceLabel.Text = tmpDoubleValue.ToString();
			}
		}

		/// <summary>
		/// State is recorded only if none exists yet for this activity type, so the values from the
		/// first start are kept across later starts. The type is stored as "1" or "0" from damaged,
		/// so an edited damaged line records 1.
		/// </summary>
		protected override void OnStart()
		{
			base.OnStart();

			ActivityState state = ActivityState.GetState(this.GetType().FullName);

			if (state == null)
			{
				state = new ActivityState();
				state.ActivityType = this.GetType().FullName;

				state.State[orderIdIntent] = order.OrderId.ToString();

				if (orderDetail != null)
					state.State[orderDetailIdIntent] = orderDetail.OrderDetailId.ToString();

				state.State[typeIntent] = damaged ? "1" : "0";

				if (product != null)
					state.State[productIdIntent] = product.ProductId.ToString();

				state.State[asCreditItemIntent] = asCreditItem ? "1" : "0";

				ActivityState.AddState(state);
			}
		}

		/// <summary>
		/// The lot text is restored from the edited line, or else from the product's first lot. The
		/// unit spinner is then set to the edited line's unit or, for a new line, to the family's
		/// default unit.
		/// </summary>
		protected override void OnResume()
		{
			base.OnResume();

			if (Config.UseLot)
			{
				if (orderDetail != null)
				{
					lotEditText.Text = orderDetail.Lot;
				}
				else if (product.Lots != null && product.Lots.Length > 0 && product.Lots[0] != null)
				{
					lotEditText.Text = product.Lots[0];
				}
			}

			if (UnitOfMeasure.List != null && UnitOfMeasure.List.Count > 0 && !string.IsNullOrEmpty(product.UoMFamily))
			{
				var umoList = UnitOfMeasure.List.Where(x => x.FamilyId == product.UoMFamily).ToList();

				if (orderDetail != null && orderDetail.UnitOfMeasure != null)
				{
					int k = 0;
					foreach (var item in umoList)
					{
						if (item.Id == orderDetail.UnitOfMeasure.Id)
							break;
						// k ends at umoList.Count when no match is found, and in that case the
						// selection is left unchanged.
						k++;
					}

					// A selection event is expected if the handler has never run, or if the
					// position is actually changing. Setting the position a spinner already holds
					// raises no event on Android. So the flag is raised only when an event will
					// consume it, and a later choice by the user will still reprice.
					bool selectionEventPending = !uomSelectionShown || (k < umoList.Count && addItemActivityLayoutUofM.SelectedItemPosition != k);
					if (k < umoList.Count)
					{
						addItemActivityLayoutUofM.SetSelection(k);
					}

					// The stored price and total are shown at once, whether or not a selection
					// event follows.
					priceLabel.Text = orderDetail.Price.ToString("C");
					price = orderDetail.Price;
					totalLabel.Text = (orderDetail.Qty * orderDetail.Price).ToString("C");

					updatePricesAfterSetUom = selectionEventPending;
				}
				else
				{
					int k = 0;
					foreach (var item in umoList)
					{
						if (item.IsDefault)
							break;
						k++;
					}

					if (k < umoList.Count)
					{
						addItemActivityLayoutUofM.SetSelection(k);
					}
				}
			}

			LoadNextActivity();
		}

		/// <summary>
		/// Pressing Back drops the saved state, so this screen is not rebuilt after leaving it.
		/// </summary>
		public override bool OnKeyDown(Keycode keyCode, KeyEvent e)
		{
			if (keyCode == Keycode.Back)
			{
				ActivityState state = ActivityState.GetState(this.GetType().FullName);
				if (state != null)
					ActivityState.RemoveState(state);
			}

			return base.OnKeyDown(keyCode, e);
		}

		/// <summary>
		/// Detaches the handlers attached in OnCreate, disposes the view wrappers and clears their
		/// fields, then disposes the collected dialogs and forces a collection.
		/// </summary>
		protected override void OnDestroy()
		{
			base.OnDestroy();

			if (productDetailsButton != null)
				productDetailsButton.Click -= ViewProductDetails;

			if (freeItemButton != null)
				freeItemButton.Click -= FreeItemClicked;

			if (previousLot != null)
				previousLot.ItemSelected -= new EventHandler<AdapterView.ItemSelectedEventArgs>(spinner_ItemSelected);

			if (addToOrderButton != null)
				addToOrderButton.Click -= AddToOrderClicked;

			if (qtyLabel != null)
				qtyLabel.AfterTextChanged -= QtyChanged;

			if (lspButton != null)
				lspButton.Click -= LastSoldPriceClicked;

			if (addItemActivityLayoutUofM != null)
				addItemActivityLayoutUofM.ItemSelected -= addItemActivityLayoutUMOLayout_ItemSelected;

			if (productNameLabel != null)
				productNameLabel.Dispose();

			if (qtyLabel != null)
				qtyLabel.Dispose();

			if (priceLabel != null)
				priceLabel.Dispose();

			if (onHandLabel != null)
				onHandLabel.Dispose();

			if (totalLabel != null)
				totalLabel.Dispose();

			if (commentsLabel != null)
				commentsLabel.Dispose();

			if (addToOrderButton != null)
				addToOrderButton.Dispose();

			if (freeItemButton != null)
				freeItemButton.Dispose();

			if (lspButton != null)
				lspButton.Dispose();

			if (previousLot != null)
				previousLot.Dispose();

			if (lotEditText != null)
				lotEditText.Dispose();

			if (productDetailsButton != null)
				productDetailsButton.Dispose();

			if (qtyTypeLabel != null)
				qtyTypeLabel.Dispose();

			if (addItemActivityLayoutUMOLayout != null)
				addItemActivityLayoutUMOLayout.Dispose();

			if (addItemActivityLayoutOnHandLotLayout != null)
				addItemActivityLayoutOnHandLotLayout.Dispose();

			if (addItemActivityLayoutUofM != null)
				addItemActivityLayoutUofM.Dispose();

			if (imageView != null)
				imageView.Dispose();

			addItemActivityLayoutOnHandLotLayout = null;
			addItemActivityLayoutUMOLayout = null;
			addItemActivityLayoutUofM = null;
			productNameLabel = null;
			qtyLabel = null;
			priceLabel = null;
			onHandLabel = null;
			qtyTypeLabel = null;
			totalLabel = null;
			commentsLabel = null;
			addToOrderButton = null;
			freeItemButton = null;
			lspButton = null;
			previousLot = null;
			lotEditText = null;
			productDetailsButton = null;

			foreach (var item in dialogs)
			{
                if (item != null) 
				item.Dispose();
			}

			System.GC.Collect();
		}

		/// <summary>
		/// The click handler is hooked only when source has an entry, so ElementAt(0) exists.
		/// Calling QtyChanged with nulls recomputes the total from the label text. priceChanged is
		/// not set here, so saving will not write a price level.
		/// </summary>
		void LastSoldPriceClicked(object sender, EventArgs e)
		{
			RecordGAEvent("Last sold price button");

			price = source.ElementAt(0).Price;

			priceLabel.Text = price.ToString("C");
			QtyChanged(null, null);
		}

		/// <summary>
		/// When focus leaves the price, the label is reformatted as currency and the total is
		/// recomputed; any text that fails to parse blanks the total.
		/// </summary>
		void PriceFocusChanged(object sender, View.FocusChangeEventArgs e)
		{
			if (!e.HasFocus)
			{
				try
				{
					double tmpPrice = double.Parse(priceLabel.Text, NumberStyles.Currency);
					priceLabel.Text = tmpPrice.ToString("C");
					totalLabel.Text = (tmpPrice * Convert.ToSingle(qtyLabel.Text)).ToString("C");
				}
				catch
				{
					totalLabel.Text = "";
				}

			}
		}

		/// <summary>
		/// Copies the chosen lot into the text field, except for the first event while a line is
		/// being edited.
		/// </summary>
		void spinner_ItemSelected(object sender, AdapterView.ItemSelectedEventArgs e)
		{
			RecordGAEvent("previous lot spinner");

			if (this.ignoreChange && orderDetail != null)
			{
				this.ignoreChange = false;
				return;
			}
			else
			{
				Spinner spinner = (Spinner)sender;
				if (Config.UseLot)
				{
					lotEditText.Text = spinner.GetItemAtPosition(e.Position).ToString();
				}
			}
		}

		/// <summary>
		/// Zeroes the price and refreshes the total; freeBox stays set for the rest of this
		/// screen's life.
		/// </summary>
		void FreeItemClicked(object sender, EventArgs e)
		{
			RecordGAEvent("Free Item button");

			freeBox = true;
			price = 0;
			priceLabel.Text = (0d).ToString("C");
			QtyChanged(null, null);
		}

		/// <summary>
		/// The using block disposes only the managed Intent wrapper; StartActivity has already been
		/// called.
		/// </summary>
		void ViewProductDetails(object sender, EventArgs e)
		{
			RecordGAEvent("View product details button");

			using (Intent productDetailsIntent = new Intent(this, typeof(ProductDetailsActivity)))
			{
				productDetailsIntent.PutExtra("clientId", order.Client.ClientId);
				productDetailsIntent.PutExtra(productIdIntent, product.ProductId);
				StartActivity(productDetailsIntent);
			}
		}

		/// <summary>
		/// On a locked order, this shows a dialog and resets the label to the edited line's price.
		/// An empty label or a lone minus sign clears the total while the user types. Otherwise the
		/// label is parsed as currency; for example, 3.50 with a quantity of 4 gives a total of
		/// 14.00.
		/// </summary>
		void PriceChanged(object sender, AfterTextChangedEventArgs e)
		{
			try
			{
				RecordGAEvent("Price changed");

				if (order.Locked())
				{
					this.DisplayDialog(GetString(Resource.String.errorTitleNotAvailable), GetString(Resource.String.errorEditOrder));
					priceLabel.Text = orderDetail.Price.ToString("C");
					return;
				}

				if (priceLabel.Text.Length == 0)
				{
					totalLabel.Text = string.Empty;
					return;
				}
				else if (priceLabel.Text.Length == 1 && priceLabel.Text == "-")
				{
					totalLabel.Text = string.Empty;
					return;
				}

				try
				{
					price = double.Parse(priceLabel.Text, NumberStyles.Currency);
					totalLabel.Text = (price * Convert.ToSingle(qtyLabel.Text)).ToString("C");
					priceChanged = true;
				}
				catch
				{
					totalLabel.Text = "";
				}
			}
			catch (Exception ex)
			{
				Logger.CreateLog(ex);
			}
		}

		/// <summary>
		/// Detaches itself while it runs, so that resetting the quantity text on a locked order
		/// does not call it again. The finally block reattaches it on every exit, including the
		/// early returns. The total is computed from the price label text, not from the price
		/// field; for example, a label of 2.00 and a quantity of 3 give 6.00. Other handlers call
		/// it directly with nulls after they change the price label.
		/// </summary>
		void QtyChanged(object sender, AfterTextChangedEventArgs e)
		{
			RecordGAEvent("Qty changed");

			try
			{
				qtyLabel.AfterTextChanged -= QtyChanged;

				if (order.Locked())
				{
					this.DisplayDialog(GetString(Resource.String.errorTitleNotAvailable), GetString(Resource.String.errorEditOrderQty));
					qtyLabel.Text = orderDetail.Qty.ToString();
					return;
				}

				if (qtyLabel.Text.Length == 0)
				{
					totalLabel.Text = string.Empty;
					return;
				}
				else if (qtyLabel.Text.Length == 1 && qtyLabel.Text == "-")
				{
					totalLabel.Text = string.Empty;
					return;
				}

				try
				{
					totalLabel.Text = (double.Parse(priceLabel.Text, NumberStyles.Currency) * Convert.ToSingle(qtyLabel.Text)).ToString("C");
				}
				catch
				{
					totalLabel.Text = "";
				}

				return;
			}
			catch { }
			finally
			{
				qtyLabel.AfterTextChanged += QtyChanged;
			}
		}

		/// <summary>
		/// An empty or unparsable quantity shows a dialog. Zero on an existing line asks to delete
		/// it; zero on a new line goes on to RestOfTheAddMethod like any other quantity.
		/// </summary>
		void AddToOrderClicked(object sender, EventArgs e)
		{
			RecordGAEvent("Add to order button");

			if (qtyLabel.Text.Length == 0)
			{
				dialogs.Add(this.DisplayDialog(GetString(Resource.String.errorTitleRequired), GetString(Resource.String.errorQtyNeeded)));
				return;
			}

			float qty = 0;
			try
			{
				qty = Convert.ToSingle(qtyLabel.Text);
			}
			catch
			{
				dialogs.Add(this.DisplayDialog(GetString(Resource.String.errorTitleRequired), GetString(Resource.String.errorQtyNeeded)));
				return;
			}

			if (qty == 0 && orderDetail != null)
			{
				// If the user confirms, the line and its related line are deleted, and the order
				// screen is opened the same way a save would open it.
				dialogs.Add(this.DisplayDialog(GetString(Resource.String.errorTitleNotAvailable), GetString(Resource.String.errorQtyNeeded3), false, GetString(Resource.String.yes), GetString(Resource.String.no), (b, c) =>
				{
					order.DeleteDetail(orderDetail, true);

					if (orderDetail.RelatedOrderDetail != 0)
					{
						DrameTia.OrderDetail detail = order.Details.FirstOrDefault(x => x.OrderDetailId == orderDetail.RelatedOrderDetail);
						if (detail != null)
							order.DeleteDetail(detail, true);
					}

					// Credit items return to the credit section and other items to the activity
					// from the provider, while consignment orders always return to the consignment
					// screen. ClearTop, together with dropping the saved states above that screen,
					// brings back the existing instance instead of stacking a new one.
					Type t;
					if (asCreditItem)
						t = typeof(CreditSectionActivity);
					else
						t = DrameTia.DataAccess.ActivityProvider.CreateActivity("OrderDetailsActivity").GetType();

					if (order.OrderType == OrderType.Consignment)
						t = typeof(ConsignmentActivity);

					Intent intent = new Intent(this, t);
					ActivityState.RemoveStatesUntilGetType(t.FullName);
					intent.AddFlags(ActivityFlags.ClearTop);
					intent.PutExtra(orderIdIntent, order.OrderId);
					intent.PutExtra("lastDetail", orderDetail.OrderDetailId);
					StartActivity(intent);
				}));
				return;
			}

			RestOfTheAddMethod(qty);
		}

		/// <summary>
		/// Runs the free-item comment, price, free-line, zero-price, lot and inventory checks in
		/// that order, and stops at the first one that fails, before anything is changed. It then
		/// updates or creates the line, applies inventory, adds related lines, saves the order and
		/// navigates away.
		/// </summary>
		void RestOfTheAddMethod(float qty)
		{
			if (freeBox && Config.FreeItemsNeedComments && commentsLabel.Text.Length == 0)
			{
				dialogs.Add(this.DisplayDialog(GetString(Resource.String.errorTitleNotAvailable), GetString(Resource.String.errorCommentsRequired)));
				return;
			}

			// verific precio

			float conversion = 1;
			// The conversion is 1 unless the product has a unit family and a unit is selected; for
			// example, 2 units with a conversion of 12 count as 24 base units.
			UnitOfMeasure uom = null;
			if (!string.IsNullOrEmpty(product.UoMFamily) && addItemActivityLayoutUofM.SelectedItem != null)
			{
				uom = UnitOfMeasure.List.First(x => x.Name == addItemActivityLayoutUofM.SelectedItem.ToString() &&
					x.FamilyId == product.UoMFamily);

				conversion = Convert.ToSingle(uom.Conversion);
			}

			// Price limits apply only when not every price is acceptable, the user may change
			// prices, and the client is not a vendor.
			if (!Config.AnyPriceIsAcceptable && Config.UserCanChangePrices && !isVendor)
			{
				if (order.OrderType == OrderType.Order || order.OrderType == OrderType.Consignment)
				{
					// A price below the lowest acceptable price times the conversion is rejected
					// unless the item is a credit, is free, or equals the computed price exactly.
					// For example, a floor of 1.00 with a conversion of 12 rejects 11.50.
					if (!asCreditItem && !freeBox && price < product.LowestAcceptablePrice * conversion && price != Product.GetPriceForProduct(product, order, asCreditItem, damaged, true))
					{
						dialogs.Add(this.DisplayDialog(GetString(Resource.String.errorTitleNotAvailable), GetString(Resource.String.errorPriceLowerThanPermited)));
						return;
					}
				}

				if (order.OrderType == OrderType.Order || order.OrderType == OrderType.Consignment)
				{
					// With CanIncreasePrice, any price under the plain computed price times the
					// conversion is rejected, so the price can only rise.
					if (Config.CanIncreasePrice && price < Product.GetPriceForProduct(product, order, false, false, true) * conversion)
					{
						dialogs.Add(this.DisplayDialog(GetString(Resource.String.errorTitleNotAvailable), GetString(Resource.String.errorPriceLowerThanPermited)));
						return;
					}
				}
			}

			// A product may have only one zero-price line per order; any other zero-price line for
			// it blocks this one, unless the client is a vendor.
			if (freeBox || price == 0)
			{
				if (!isVendor)
				{
					DrameTia.OrderDetail detailTmp = order.Details.FirstOrDefault(x => x.Product.ProductId == product.ProductId && x.Price == 0 && x != orderDetail);
					if (detailTmp != null)
					{
						dialogs.Add(this.DisplayDialog(GetString(Resource.String.errorTitleNotAvailable), GetString(Resource.String.errorFreeProduct)));
						return;
					}
				}
			}

			// A zero price that did not come from the free-item button is rejected, unless any
			// price is acceptable or the client is a vendor.
			if (!freeBox && price == 0 && !Config.AnyPriceIsAcceptable && !isVendor)
			{
				dialogs.Add(this.DisplayDialog(GetString(Resource.String.errorTitleNotAvailable), GetString(Resource.String.priceNotAvailable)));
				return;
			}

			string lot = lotEditText.Text.Trim();
			// A mandatory lot must be entered now, unless the configuration defers it until the
			// order is finalized.
			if (Config.LotIsMandatory && !Config.LotIsMandatoryBeforeFinalize && string.IsNullOrEmpty(lot))
			{
				dialogs.Add(this.DisplayDialog(GetString(Resource.String.errorTitleNotAvailable), GetString(Resource.String.lotNeeded)));
				return;
			}

			// verific inventario
			if (!order.AsPresale && !product.SoldByWeight)
			{
				if (order.OrderType == OrderType.Order && Config.AlwaysAddItemsToOrder && !asCreditItem)
				{
					// When items are always added as new lines, the stock on hand must cover the
					// quantity times the conversion.
					if (Config.TrackInventory && product.CurrentInventory < (qty * conversion) && !Config.CanGoBelow0)
					{
						dialogs.Add(this.DisplayDialog(GetString(Resource.String.errorTitleNotAvailable), GetString(Resource.String.errorInventoryNeeded)));
						return;
					}
				}
				else
				{
					// Otherwise, the line being edited, or the line this entry would merge into,
					// gives its old quantity back first. For example, 5 on hand, an old quantity
					// of 3 and a new quantity of 7 leave 1, which is allowed.
					DrameTia.OrderDetail candidateDetail = order.Details.FirstOrDefault(x => IsCompatible(x, 0, price, product.ProductId, lot, uom));
					if (orderDetail != null)
						candidateDetail = orderDetail;

					if (order.OrderType == OrderType.Order && Config.TrackInventory && !Config.CanGoBelow0 && !asCreditItem)
					{
						float finalInventory = product.CurrentInventory;
						if (candidateDetail != null)
							finalInventory += (candidateDetail.Qty * conversion);

						finalInventory -= (qty * conversion);

						if (finalInventory < 0)
						{
							dialogs.Add(this.DisplayDialog(GetString(Resource.String.errorTitleNotAvailable), GetString(Resource.String.errorInventoryNeeded)));
							return;
						}
					}
				}
			}

			// A new entry for a product not sold by weight merges into a line with the same
			// product, price, lot, unit, damaged flag and credit flag. That line's quantity is
			// then replaced by the entered quantity, which matches the give-back in the inventory
			// check.
			DrameTia.OrderDetail detail = order.Details.FirstOrDefault(x => IsCompatible(x, 0, price, product.ProductId, lot, uom));
			if (detail != null && orderDetail == null && !product.SoldByWeight)
				orderDetail = detail;

			// True only when a brand-new line is created below.
			bool firstDetail = orderDetail == null;


            if (orderDetail == null)
			{
				// A new line takes the product's DEFAULT_LOT if it has one; when lots are in use,
				// the entered lot replaces it further down.
				orderDetail = new DrameTia.OrderDetail(product, qty, order);
				orderDetail.Damaged = damaged;

				var tupleTmp = product.ExtraProperties.FirstOrDefault(x => x.Item1 == "DEFAULT_LOT");
				if (tupleTmp != null)
					orderDetail.Lot = tupleTmp.Item2;

				order.AddDetail(orderDetail);
			}
			else
			{
				// For an existing line, the inventory effect of its old quantity is undone first:
				// a sale puts it back, and a non-damaged credit takes it out. The new quantity is
				// applied further down.
				if (!product.SoldByWeight)
				{
					if (order.OrderType == OrderType.Order && !asCreditItem && !order.AsPresale)
					{
						product.UpdateInventory(orderDetail.Qty, orderDetail.UnitOfMeasure, 1);
					}

					if (order.OrderType == OrderType.Credit || asCreditItem)
					{
						if (!orderDetail.Damaged && !order.AsPresale)
						{
							product.UpdateInventory(orderDetail.Qty, orderDetail.UnitOfMeasure, -1);
						}
					}
				}
			}

			if (!string.IsNullOrEmpty(product.UoMFamily) && addItemActivityLayoutUofM.SelectedItem != null)
			{
				UnitOfMeasure umo = UnitOfMeasure.List.First(x => x.Name == addItemActivityLayoutUofM.SelectedItem.ToString() &&
					x.FamilyId == product.UoMFamily);

				orderDetail.UnitOfMeasure = umo;
			}
			else
			{
				orderDetail.UnitOfMeasure = null;
			}

			// Quantity in base units, used for the inventory update.
			float thisQty = qty * conversion;
			
			if (firstDetail)
			{
				orderDetail.Qty = qty;
			}
			else
			{
				// For an existing weight line, the number entered is its weight.
				if (product.SoldByWeight)
					orderDetail.Weight = qty;
				else
					orderDetail.Qty = qty;
			}


			orderDetail.Price = price;
            // The Level field is written only after a price change, and only when levelId is not
            // -1.
            if (priceChanged && levelId != -1)
            {
                order.ExtraFields = DrameTia.DataAccess.SyncSingleUDF("Level", levelId.ToString(), order.ExtraFields);
            }
			orderDetail.ExpectedPrice = expectedPrice;
			// DexPrice keeps the price rounded to 4 decimals.
			orderDetail.DexPrice = Math.Round(price, 4);
            orderDetail.Comments = commentsLabel.Text;

            if (asCreditItem)
                orderDetail.IsCredit = true;

			if (Config.UseLot)
			{
				orderDetail.Lot = lot;
				// A non-blank lot is also added to the product's lot list.
				if (lot.Length > 0)
					orderDetail.Product.AddLot(lot);
			}

			if (!order.AsPresale)
			{
				// Existing weight lines leave inventory unchanged. Otherwise a sale subtracts the
				// base quantity, and a non-damaged credit adds it back.
				if (!product.SoldByWeight || (product.SoldByWeight && firstDetail))
				{
					if (order.OrderType == OrderType.Order && !asCreditItem)
					{
						product.UpdateInventory(thisQty, null, -1);
					}
					else if (order.OrderType == OrderType.Credit || asCreditItem)
					{
						if (!orderDetail.Damaged)
						{
							product.UpdateInventory(thisQty, null, 1);
						}
					}
				}
			}

			// Unless the one-line checkbox is ticked, a new weight entry of N becomes separate
			// lines of quantity 1. The loop runs while j < qty - 1, so 3 gives the first line plus
			// 2 copies, and 2.5 also gives 2 copies. Copies take DEFAULT_LOT over the copied lot
			// when the product has one.
			if (product.SoldByWeight && !oneLineWeightCheckbox.Checked)
			{
				if (firstDetail)
				{
					orderDetail.Qty = 1;

					var tupleTmp = product.ExtraProperties.FirstOrDefault(x => x.Item1 == "DEFAULT_LOT");
					for (int j = 0; j < qty - 1; ++j)
					{
						DrameTia.OrderDetail tmpDetail = new DrameTia.OrderDetail(product, 1, order);
						tmpDetail.Comments = orderDetail.Comments;
						tmpDetail.Damaged = orderDetail.Damaged;
						tmpDetail.Deleted = orderDetail.Deleted;
						tmpDetail.ExpectedPrice = orderDetail.ExpectedPrice;
						tmpDetail.FromOffer = orderDetail.FromOffer;
						tmpDetail.IsCredit = orderDetail.IsCredit;
						tmpDetail.Lot = orderDetail.Lot;
						tmpDetail.Ordered = orderDetail.Ordered;
						tmpDetail.Price = orderDetail.Price;
						tmpDetail.Qty = orderDetail.Qty;
						tmpDetail.Substracted = orderDetail.Substracted;
						tmpDetail.UnitOfMeasure = orderDetail.UnitOfMeasure;
						tmpDetail.Weight = orderDetail.Weight;

						if (tupleTmp != null)
							tmpDetail.Lot = tupleTmp.Item2;

						order.AddDetail(tmpDetail);
					}
				}
			}

			// Related items are added unless the client's USERELATED property is NO or 0.
			bool relateditem = true;
			if (order.Client.ExtraProperties != null)
			{
				var tuple = order.Client.ExtraProperties.FirstOrDefault(x => x.Item1.ToUpperInvariant() == "USERELATED");
				if (tuple != null)
				{
					if (tuple.Item2.ToUpperInvariant() == "NO" || tuple.Item2.ToUpperInvariant() == "0")
						relateditem = false;
				}
			}

			// Each relateditem property names a product id. A line that has no related line yet
			// gets a new one with the same quantity, priced at level 0 times the unit conversion
			// and marked Substracted, and its id is stored on the main line. An existing related
			// line only gets its quantity synced.
			if (relateditem && orderDetail.Product.ExtraPropertiesAsString.Length > 0)
			{
				foreach (var item in orderDetail.Product.ExtraProperties)
				{
					if (item.Item1.ToLowerInvariant() == "relateditem")
					{
						if (orderDetail.RelatedOrderDetail == 0)
						{
							Product p = Product.Find(Convert.ToInt32(item.Item2), true);
							// A missing related product shows a warning and returns before
							// order.Save and the navigation.
							if (p == null)
							{
								Logger.CreateLog("Related item of product " + Convert.ToInt32(item.Item2) + " was not found");
								this.DisplayDialog(GetString(Resource.String.warning), GetString(Resource.String.errorRelationItem));
								return;
							}

							DrameTia.OrderDetail newDetail = new DrameTia.OrderDetail(p, orderDetail.Qty, order);
							newDetail.Price = p.PriceLevel0;
							newDetail.IsCredit = orderDetail.IsCredit;
							newDetail.ExpectedPrice = newDetail.Price;
							newDetail.FromOffer = false;
							newDetail.Substracted = true;

							if (orderDetail.UnitOfMeasure != null)
							{
								newDetail.UnitOfMeasure = orderDetail.UnitOfMeasure;
								newDetail.Price = p.PriceLevel0 * orderDetail.UnitOfMeasure.Conversion;
							}

							var tupleTmp = p.ExtraProperties.FirstOrDefault(x => x.Item1 == "DEFAULT_LOT");
							if (tupleTmp != null)
								newDetail.Lot = tupleTmp.Item2;

							order.AddDetail(newDetail);
							orderDetail.RelatedOrderDetail = newDetail.OrderDetailId;
						}
						else
						{
							DrameTia.OrderDetail relatedDetail = order.Details.First(x => x.OrderDetailId == orderDetail.RelatedOrderDetail);

							relatedDetail.Qty = orderDetail.Qty;
						}
					}
				}
			}

			// For consignment orders, the entered quantity and price move into the consignment
			// fields and Qty is zeroed.
			if (order.OrderType == OrderType.Consignment)
			{
				orderDetail.ConsignmentNew = orderDetail.Qty;
				orderDetail.ConsignmentNewPrice = orderDetail.Price;
				orderDetail.Price = orderDetail.Price;
				orderDetail.Qty = 0;
				orderDetail.ConsignmentSet = true;
				orderDetail.ConsignmentUpdated = true;
			}

			order.Save();

			Type nextAct;
			if (asCreditItem)
				nextAct = typeof(CreditSectionActivity);
			else
			{
				nextAct = DrameTia.DataAccess.ActivityProvider.CreateActivity("OrderDetailsActivity").GetType();
			}

			if (order.OrderType == OrderType.Consignment)
				nextAct = typeof(ConsignmentActivity);

			Intent i = new Intent(this, nextAct);
			ActivityState.RemoveStatesUntilGetType(nextAct.FullName);
			i.AddFlags(ActivityFlags.ClearTop);
			i.PutExtra(orderIdIntent, order.OrderId);
			i.PutExtra("lastDetail", orderDetail.OrderDetailId);
			StartActivity(i);
		}

		/// <summary>
		/// Decides whether a line can absorb the current entry. The product, exact price, lot
		/// (compared case-insensitively, so a1 matches A1) and the damaged and credit flags must
		/// all match. Units are compared only when both sides have one, so a line without a unit
		/// matches any selected unit.
		/// </summary>
		bool IsCompatible(DrameTia.OrderDetail detail, float qty, double price, int productId, string lot, UnitOfMeasure uom)
		{
			// si no son del mesmo producto
			if (detail == null)
				return false;


			if (detail.Product.ProductId != productId)
				return false;

			// el precio no es el mismo
			if (price != detail.Price)
				return false;

			// el lote no es el mismo
			if (string.Compare(detail.Lot, lot, StringComparison.OrdinalIgnoreCase) != 0)
				return false;

			// verificando el uofm por compatibilidad
			if (uom != null && detail == null)
				return false;

			if (uom != null && detail.UnitOfMeasure != null && uom.Id != detail.UnitOfMeasure.Id)
				return false;

			if (detail.Damaged != damaged)
				return false;

			if (detail.IsCredit != asCreditItem)
				return false;

			return true;

		}

		/// <summary>
		/// On a locked order, or when the product has no price levels, this only shows a dialog.
		/// Otherwise the levels are sorted by price and listed as currency strings. A tap only
		/// records the index, and OK applies it, so pressing OK with nothing picked leaves the
		/// price unchanged. Applying a level sets the price, the total and levelId, and marks the
		/// price as changed.
		/// </summary>
		void ChangePriceClick(object sender, EventArgs e)
		{
			if (order.Locked())
			{
				this.DisplayDialog(GetString(Resource.String.errorTitleNotAvailable), GetString(Resource.String.errorEditOrder));
				if (orderDetail != null)
					priceLabel.Text = orderDetail.Price.ToString("C");
				return;
			}

			if (priceLevels.Count == 0)
			{
				this.DisplayDialog(GetString(Resource.String.errorTitleNotAvailable), GetString(Resource.String.no_pricing));
				return;
			}

			priceLevels = priceLevels.OrderBy(x => x.Price).ToList();
			IEnumerable<string> priceList = priceLevels.Select(x => x.Price.ToString("C"));

			AlertDialog.Builder builder = new AlertDialog.Builder(this);
			builder.SetTitle(GetString(Resource.String.priceLevel));
			int which = -1;

			builder.SetSingleChoiceItems(priceList.ToArray(), -1, (s1, e1) =>
			{
				which = e1.Which;
			});

			builder.SetCancelable(false);
			builder.SetPositiveButton(GetString(Resource.String.ok), (s2, e2) =>
			{
				if (which > -1)
				{
					price = priceLevels[which].Price;
					priceLabel.Text = price.ToString("C");
					float qtyValue;
					if (float.TryParse(qtyLabel.Text, out qtyValue))
						totalLabel.Text = (price * qtyValue).ToString("C");
					else
						totalLabel.Text = "";
                    priceChanged = true;
					levelId = priceLevels[which].PriceLevelId;
				}
			});
			builder.SetNegativeButton(GetString(Resource.String.cancel), (s3, e3) => { });
			AlertDialog dialog = builder.Create();
			dialog.Show();
		}
	}
}
