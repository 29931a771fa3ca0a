/*
 * Runs an Android screen that adds a product line to an order or edits an existing line. OnCreate
 * reads the order, line and product ids from the intent extras and fills the form. OnResume then
 * selects the unit of measure and lot, and the spinner handler reprices the item for the chosen
 * unit. Edits to price and quantity keep the total up to date. The add button first validates
 * quantity and price. RestOfTheAddMethod then checks price floors, free lines, lot and inventory,
 * writes the line (merging into a matching line or creating one), adjusts product inventory, adds
 * related items, saves the order and opens the order, credit or consignment screen. The fields
 * price, freeBox, orderDetail and updatePricesAfterSetUom are shared across these handlers and
 * carry state between them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Net;
using Android.OS;
using Android.Runtime;
using Android.Text;
using Android.Text.Format;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using Java.IO;
using DrameTia;
using static DrameTia.DataAccess;
using Environment = Android.OS.Environment;

namespace CalbeRix
{
	[Activity(Label = "@string/addItem", MainLauncher = false, LaunchMode = Android.Content.PM.LaunchMode.SingleInstance)]
	public class LorsaNexAddItemActivity : ElmetroActivity
	{
		private const int NumberOfProductProperties = 10;

		/// <summary>
		/// Extra keys shared by three places: the incoming intent, the ActivityState record written
		/// in OnStart, and the intent sent to the next screen.
		/// </summary>
		public const string orderIdIntent = "orderId";
		public const string orderDetailIdIntent = "orderDetail";
		public const string typeIntent = "creditTypeId";
		public const string productIdIntent = "productId";
		public const string asCreditItemIntent = "asCreditItem";

		/// <summary>
		/// Every alert shown by the add flow is kept here so OnDestroy can dispose it.
		/// </summary>
		private List<AlertDialog> dialogs = new List<AlertDialog>();

		private Order order;
		private OrderDetail orderDetail;
		private Product product;
		/// <summary>
		/// Price the product would normally sell at. It is stored on the line as ExpectedPrice when
		/// the line is saved.
		/// </summary>
		private double expectedPrice = 0;
		/// <summary>
		/// Working unit price that gets saved on the line. OnCreate seeds it, PriceChanged rewrites
		/// it on every parsable edit, and the UoM handler restores it for an existing line.
		/// </summary>
		private double price = 0;
		/// <summary>
		/// Lets the previous-lot spinner ignore its first ItemSelected event when editing an
		/// existing line, so the line's own lot is not replaced by the first list entry.
		/// </summary>
		bool ignoreChange = true;
		/// <summary>
		/// Set only by the free item button and never cleared. It exempts the line from the
		/// minimum-price rule and the zero-price warning, but makes comments mandatory when
		/// configured.
		/// </summary>
		private bool freeBox = false;
		/// <summary>
		/// True when the type extra is 1. For an existing line it is taken from that line instead.
		/// </summary>
		private bool damaged = false;
		private bool asCreditItem;

		private IList<InvoiceDetail> source;

		ImageView imageView;

		private CheckBox oneLineWeightCheckbox;
		private TextView productNameLabel;
		private EditText qtyLabel;
		private EditText priceLabel;
		private TextView onHandLabel;
		private TextView qtyTypeLabel;
		private TextView totalLabel;
		private EditText commentsLabel;
		private Button addToOrderButton;
		private Button freeItemButton;
		private Spinner previousLot;
		private EditText lotEditText;
		private Button lspButton;
		private Button productDetailsButton;
		private LinearLayout addItemActivityLayoutUMOLayout;
		private LinearLayout addItemActivityLayoutOnHandLotLayout;
		private Spinner addItemActivityLayoutUofM;
		private TextView randomWeightLabel;
		/// <summary>
		/// Set in OnResume when a UoM selection event is still expected for an existing line. The
		/// handler then restores the line's saved price instead of recomputing it from the unit.
		/// </summary>
		bool updatePricesAfterSetUom;
		/// <summary>
		/// Becomes true the first time the UoM spinner reports a selection.
		/// </summary>
		bool uomSelectionShown;
		bool isVendor;

		/// <summary>
		/// True once PriceChanged has parsed an edited price. AddToOrderClicked re-reads the price
		/// field only when this is set.
		/// </summary>
		bool priceChanged;

        private CheckBox taxed;

        protected override void OnCreate(Bundle bundle)
		{
			base.OnCreate(bundle);

			// Extras are converted through ToString, so both int and string values are accepted. A
			// missing extra leaves the id at 0, and a missing asCreditItem extra leaves the field
			// false.
			int orderId = 0;
			int orderDetailId = 0;
            int type = 0;
			int productId = 0;

			if (Intent.Extras != null && Intent.Extras.Get(orderIdIntent) != null)
				orderId = Convert.ToInt32(Intent.Extras.Get(orderIdIntent).ToString());

			if (Intent.Extras != null && Intent.Extras.Get(orderDetailIdIntent) != null)
				orderDetailId = Convert.ToInt32(Intent.Extras.Get(orderDetailIdIntent).ToString());

			if (Intent.Extras != null && Intent.Extras.Get(typeIntent) != null)
				type = Convert.ToInt32(Intent.Extras.Get(typeIntent).ToString());

			if (Intent.Extras != null && Intent.Extras.Get(asCreditItemIntent) != null)
				asCreditItem = Convert.ToInt32(Intent.Extras.Get(asCreditItemIntent).ToString()) > 0;

			if (Intent.Extras != null && Intent.Extras.Get(productIdIntent) != null)
				productId = Convert.ToInt32(Intent.Extras.Get(productIdIntent).ToString());

            // Only type 1 marks the line as damaged. When editing, this value is replaced by the
            // existing line's flag.
            damaged = type == 1;

            // Without a matching order the screen logs and leaves before any layout is set, so
            // none of the view fields are assigned.
            order = Order.Orders.FirstOrDefault(x => x.OrderId == orderId);
			if (order == null)
			{
				// error
				string strError = "Not found intent for add item activity";
				Logger.CreateLog(strError);
				GoBackToMainActivity();
				return;
			}

			// A client counts as a vendor when its extra property VENDOR equals YES, compared
			// case-insensitively. Vendors get a zero starting price, can always edit the price,
			// keep their typed price when the unit changes, and skip the price floor and
			// zero-price checks.
			if (order.Client.ExtraProperties != null)
			{
				var vendorProp = order.Client.ExtraProperties.FirstOrDefault(x => x.Item1.ToUpperInvariant() == "VENDOR");
				if (vendorProp != null && vendorProp.Item2.ToUpperInvariant() == "YES")
					isVendor = true;
			}

			SetContentView(Resource.Layout.addItemActivity);
			productNameLabel = FindViewById<TextView>(Resource.Id.productNameLabel);
			qtyLabel = FindViewById<EditText>(Resource.Id.qtyLabel);
			priceLabel = FindViewById<EditText>(Resource.Id.priceLabel);
			onHandLabel = FindViewById<TextView>(Resource.Id.onHandLabel);
			totalLabel = FindViewById<TextView>(Resource.Id.totalLabel);
			commentsLabel = FindViewById<EditText>(Resource.Id.commentsLabel);
			addToOrderButton = FindViewById<Button>(Resource.Id.addToOrderButton);
			freeItemButton = FindViewById<Button>(Resource.Id.freeItemButton);
			lspButton = FindViewById<Button>(Resource.Id.lspButton);
			qtyTypeLabel = FindViewById<TextView>(Resource.Id.qtyTypeLabel);
			oneLineWeightCheckbox = FindViewById<CheckBox>(Resource.Id.oneLineWeightCheckBox);
			addItemActivityLayoutUMOLayout = FindViewById<LinearLayout>(Resource.Id.addItemActivityLayoutUMOLayout);
			addItemActivityLayoutUofM = FindViewById<Spinner>(Resource.Id.addItemActivityLayoutUofM);
			randomWeightLabel = FindViewById<TextView>(Resource.Id.randomWeightLabel);
			imageView = FindViewById<ImageView>(Resource.Id.imageView1);

			addItemActivityLayoutOnHandLotLayout = FindViewById<LinearLayout>(Resource.Id.addItemActivityLayoutOnHandLotLayout);

            taxed = FindViewById<CheckBox>(Resource.Id.taxedCheckbox);
            taxed.Visibility = ViewStates.Visible;


            previousLot = FindViewById<Spinner>(Resource.Id.previousLot);
			lotEditText = FindViewById<EditText>(Resource.Id.lotEditText);
			lotEditText.Hint = "Enter lot";
			lotEditText.Visibility = Config.UseLot ? ViewStates.Visible : ViewStates.Invisible;
			productDetailsButton = FindViewById<Button>(Resource.Id.productDetailsButton);

			// We must check this for vendors
			priceLabel.Enabled = Config.UserCanChangePrices || Config.CanIncreasePrice || isVendor;
			commentsLabel.InputType = InputTypes.TextFlagMultiLine;
			// The free item button appears only on regular orders when free items are allowed.
			// Invisible still keeps its space in the layout.
			freeItemButton.Visibility = order.OrderType == OrderType.Order && Config.AllowFreeItems ? ViewStates.Visible : ViewStates.Invisible;
			qtyLabel.InputType = InputTypes.NumberFlagDecimal | InputTypes.ClassNumber;
			priceLabel.InputType = InputTypes.NumberFlagDecimal | InputTypes.ClassNumber;
			// A positive line id means an existing line is being edited. The product and damaged
			// flag then come from that line rather than from the productId extra.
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
				product = Product.Find(productId, false);
			}

			productNameLabel.Text = product.Name;
			onHandLabel.Text = (product.CurrentInventory).ToString(CultureInfo.CurrentCulture);

			// New line: the price comes from the product's catalog price for this order and
			// credit/damaged state, and is zero for vendors. The quantity defaults to 1, so the
			// total shown equals the price.
			if (orderDetail == null)
			{
				expectedPrice = Product.GetPriceForProduct(product, order, asCreditItem, damaged, true);
                if (isVendor)
                    expectedPrice = 0;

                price = expectedPrice;
				priceLabel.Text = expectedPrice.ToString("C");
				totalLabel.Text = expectedPrice.ToString("C");
				commentsLabel.Text = string.Empty;
				qtyLabel.Text = "1";

				oneLineWeightCheckbox.Visibility = product.SoldByWeight ? ViewStates.Visible : ViewStates.Gone;

                taxed.Checked = product.Taxable;
			}
			else
			{
				// Existing line: the one-line-weight choice only matters when a line is created,
				// so its checkbox is hidden. Weighted products show and total their Weight, for
				// example weight 2.5 at price 4 gives 10.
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

                taxed.Checked = orderDetail.Taxed;
            }

            // The previous-lot spinner needs at least two lot slots with the second filled. Slot 0
            // is what OnResume uses as the default lot.
            previousLot.Visibility = Config.UseLot && product.Lots != null && product.Lots.Length > 1 && product.Lots[1] != null ? ViewStates.Visible : ViewStates.Invisible;
			if (Config.UseLot)
			{
				if (this.previousLot.Visibility == ViewStates.Visible)
				{
					previousLot.ItemSelected += spinner_ItemSelected;
					// Null or empty lot entries are left out of the spinner list.
					var lotSource = new ArrayAdapter<string>(this, Android.Resource.Layout.SimpleSpinnerItem, product.Lots.Where(x => !string.IsNullOrEmpty(x)).ToArray());
					lotSource.SetDropDownViewResource(Android.Resource.Layout.SimpleSpinnerDropDownItem);
					previousLot.Adapter = lotSource;
				}
			}
			else
			{
				addItemActivityLayoutOnHandLotLayout.Visibility = ViewStates.Gone;
			}

			// Last sold price: the most recent invoice line for this client and product, ordered
			// by Date. Its price is shown on the button, and the click handler is attached only
			// when such a line exists.
			if (Config.UseLSP)
			{
				var prevPrices = InvoiceDetail.ClientProduct(order.Client.ClientId, product.ProductId).ToList();
				source = prevPrices.OrderByDescending(x => x.Date).Select(x => x).Take(1).ToList();
				if (prevPrices != null && prevPrices.Count > 0)
				{
					lspButton.Text = "LSP: " + source.ElementAt(0).Price.ToString("C");
					var val = source.ElementAt(0).Price;
					lspButton.Click += LastSoldPriceClicked;
				}
				else
				{
					lspButton.Visibility = ViewStates.Gone;
				}
			}
			else
			{
				lspButton.Visibility = ViewStates.Gone;
			}

			randomWeightLabel.Visibility = product.SoldByWeight ? ViewStates.Visible : ViewStates.Gone;

			productDetailsButton.Click += ViewProductDetails;
			priceLabel.AfterTextChanged += PriceChanged;
			priceLabel.FocusChange += PriceFocusChanged;
			freeItemButton.Click += FreeItemClicked;
			addToOrderButton.Click += AddToOrderClicked;
			qtyLabel.AfterTextChanged += QtyChanged;

			// we want to cover when there are no UMs at all or there are UMs but the product doesn't have one selected
			if (UnitOfMeasure.List == null || UnitOfMeasure.List.Count == 0 || string.IsNullOrEmpty(product.UoMFamily))
				addItemActivityLayoutUMOLayout.Visibility = ViewStates.Gone;
			else
			{
				// The spinner lists unit names of the product's family in list order. OnResume
				// computes its selection index over the same filtered order.
				var UMs = UnitOfMeasure.List.Where(x => x.FamilyId == product.UoMFamily);
				addItemActivityLayoutUofM.ItemSelected += addItemActivityLayoutUMOLayout_ItemSelected;

				var ums = new ArrayAdapter<string>(this, Android.Resource.Layout.SimpleSpinnerItem, UMs.Select(x => x.Name).ToArray());
				ums.SetDropDownViewResource(Android.Resource.Layout.SimpleSpinnerDropDownItem);
				addItemActivityLayoutUofM.Adapter = ums;
			}

			// Dexed, voided or finished orders make the screen read-only for lot, price, quantity
			// and both add buttons.
			if (order.Dexed || order.Voided || order.Finished)
			{
				lotEditText.Enabled = lspButton.Enabled = previousLot.Enabled = freeItemButton.Enabled = addToOrderButton.Enabled = priceLabel.Enabled 
					= qtyLabel.Enabled = false;
			}

			// Set the image
			string imagePath = ProductImage.GetProductImage(product.ProductId);

			if (!string.IsNullOrEmpty(imagePath)) {
				Android.Net.Uri myUri = Android.Net.Uri.FromFile(new File(imagePath));
				imageView.SetImageURI(myUri);
			}
            else {
            imageView.Visibility = ViewStates.Gone;
            }

        imageView.Visibility = ViewStates.Gone;

			// When there is no last sold price, the whole row holding the button is hidden, not
			// just the button.
			if (lspButton.Visibility == ViewStates.Gone)
			{
				var lSTlayout = FindViewById<LinearLayout>(Resource.Id.lSTlayout);
				lSTlayout.Visibility = ViewStates.Gone;
            }

        // Selecting all text on focus makes typing replace the value instead of appending to it.
        qtyLabel.SetSelectAllOnFocus(true);
        priceLabel.SetSelectAllOnFocus(true);

			Intent.Dispose();
		}

		/// <summary>
		/// Runs for every UoM selection, including those triggered by SetSelection in OnResume. It
		/// refreshes the on-hand text and, for non-vendors, the price for the chosen unit.
		/// </summary>
		private void addItemActivityLayoutUMOLayout_ItemSelected(object sender, AdapterView.ItemSelectedEventArgs e)
		{
			RecordGAEvent("u of m spinner");

			var s = sender as Spinner;

			string selectedUnit = s.GetItemAtPosition(e.Position).ToString();
			uomSelectionShown = true;

			// if we are not receiving an order detail it means we are creating a new item, so we need to update the price based on the new UM
			if (updatePricesAfterSetUom)
			{
				// A selection caused by OnResume for an existing line keeps the saved price. The
				// method returns early, so the unit-based price below does not overwrite it.
				priceLabel.Text = orderDetail.Price.ToString("C");
				price = orderDetail.Price;
				totalLabel.Text = (orderDetail.Qty * orderDetail.Price).ToString("C");
				updatePricesAfterSetUom = false;
				return;
			}

			UnitOfMeasure selectedUOM = null;
			// The lookup matches by name within the product's family, the same filter used to fill
			// the adapter.
			selectedUOM = UnitOfMeasure.List.First((UnitOfMeasure x) => x.Name == selectedUnit && x.FamilyId == product.UoMFamily);

			// Non-base units show inventory divided by Conversion, followed by the base amount.
			// For example, 24 on hand with a Conversion of 12 shows "2" in the chosen unit and "(
			// 24 ...)" in the base unit. The base unit name comes from the first base unit in the
			// whole list, which is not filtered by family.
			if (selectedUOM.IsBase)
			{
				onHandLabel.Text = product.CurrentInventory.ToString(CultureInfo.CurrentCulture) + " " + selectedUOM.Name;
			}
			else
			{
				UnitOfMeasure baseUM = UnitOfMeasure.List.First(x => x.IsBase);
				onHandLabel.Text = (product.CurrentInventory / selectedUOM.Conversion).ToString() + " " + selectedUOM.Name + 
					"  ( " + product.CurrentInventory.ToString() + " " + baseUM.Name + ")";
			}

			if (!isVendor)
			{
				// The unit price is multiplied by Conversion and rounded to Config.Round decimals,
				// so 1.25 per base unit at a conversion of 12 gives 15. Setting the text fires
				// PriceChanged, which updates price and the total.
				var priceForProduct = Math.Round(Product.GetPriceForProduct(product, order, asCreditItem, damaged, true) * selectedUOM.Conversion, Config.Round);
				if (Config.Round == 2)
					priceLabel.Text = priceForProduct.ToString("C");
				else
					priceLabel.Text = priceForProduct.ToString();
			}
		}

		protected override void OnStart()
		{
			base.OnStart();

			// Saves the ids only when no record exists yet for this class. Damaged and credit are
			// stored as "1" or "0", which is the form OnCreate parses back.
			var state = ActivityState.GetState(GetType().FullName);
			if (state == null)
			{
				state = new ActivityState();
				state.ActivityType = GetType().FullName;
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

		protected override void OnResume()
		{
			base.OnResume();

			// This runs on every resume, so the lot field is reset to the line's lot or to the
			// product's first lot.
			if (Config.UseLot)
			{
				if (orderDetail != null)
				{
					lotEditText.Text = orderDetail.Lot;
				}
				else
				{
					if (product.Lots != null && product.Lots.Length > 0 && product.Lots[0] != null)
					{
						lotEditText.Text = product.Lots[0];
					}
				}
			}

			if (UnitOfMeasure.List != null && UnitOfMeasure.List.Count > 0 && !string.IsNullOrEmpty(product.UoMFamily))
			{
				List<UnitOfMeasure> ums = UnitOfMeasure.List.Where(x => x.FamilyId == product.UoMFamily).ToList();

				if (orderDetail != null && orderDetail.UnitOfMeasure != null)
				{
					// Position of the line's unit in the family list. If the unit is not found,
					// index ends at ums.Count and no selection is made.
					var index = 0;
					foreach (var um in ums)
					{
						if (um.Id == orderDetail.UnitOfMeasure.Id)
							break;

						index++;
					}

					// A handler call is still expected if the spinner has never reported a
					// selection, or if SetSelection moves to a different position. Only then is
					// the handler told to restore the saved price.
					bool selectionEventPending = !uomSelectionShown || (index < ums.Count && addItemActivityLayoutUofM.SelectedItemPosition != index);
					if (index < ums.Count)
						addItemActivityLayoutUofM.SetSelection(index);

					priceLabel.Text = orderDetail.Price.ToString("C");
					price = orderDetail.Price;
					totalLabel.Text = (orderDetail.Qty * orderDetail.Price).ToString("C");

					updatePricesAfterSetUom = selectionEventPending;
				}
				else
				{
					// set default
					var index = 0;
					foreach (var um in ums)
					{
						if (um.IsDefault == true)
							break;

						index++;
					}

					if (index < ums.Count)
						addItemActivityLayoutUofM.SetSelection(index);
				}
			}

			LoadNextActivity();
		}

		public override bool OnKeyDown(Keycode keyCode, KeyEvent e)
		{
			if (keyCode == Keycode.Back)
			{
				// On Back, the saved ActivityState record for this class is removed before the
				// default back handling runs.
				var state = ActivityState.GetState(GetType().FullName);
				if (state != null)
				{
					ActivityState.RemoveState(state);
				}
			}

			return base.OnKeyDown(keyCode, e);
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();

			// Handlers are detached before the views are disposed, so no event reaches a disposed
			// wrapper.
			if (productDetailsButton != null)
				productDetailsButton.Click -= ViewProductDetails;

			if (priceLabel != null)
				priceLabel.AfterTextChanged -= PriceChanged;

			if (priceLabel != null)
				priceLabel.FocusChange -= PriceFocusChanged;

			if (freeItemButton != null)
				freeItemButton.Click -= FreeItemClicked;

			if (previousLot != null)
				previousLot.ItemSelected -= spinner_ItemSelected;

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

			foreach (var dialog in dialogs)
			{
				if (dialog != null)
				{
					var disposing = dialog;
					disposing.Dispose();
				}
			}

			GC.Collect();
		}

		/// <summary>
		/// The button is wired only when source has an entry. Setting the text runs PriceChanged,
		/// which stores the price and marks it changed; QtyChanged then recomputes the total.
		/// </summary>
		private void LastSoldPriceClicked(object sender, EventArgs e)
		{
			RecordGAEvent("Last sold price button");
			var priceC = source.ElementAt(0).Price;
			priceLabel.Text = priceC.ToString("C");
			QtyChanged(null, null);
		}

		private void PriceFocusChanged(object sender, View.FocusChangeEventArgs e)
		{
			// When the price field loses focus, the value is reformatted as currency and the total
			// is recomputed. Unparsable input blanks the total.
			if (!e.HasFocus)
			{
				try
				{
					var p = Double.Parse(priceLabel.Text, NumberStyles.Currency);

					priceLabel.Text = p.ToString("C");
					totalLabel.Text = (p * Convert.ToSingle(qtyLabel.Text)).ToString("C");
				}
				catch
				{
					totalLabel.Text = "";
					return;
				}
			}
		}
		
		void spinner_ItemSelected(object sender, AdapterView.ItemSelectedEventArgs e)
		{
			RecordGAEvent("previous lot spinner");

			// When editing, the first event is the spinner's initial selection and is ignored.
			// Later picks copy the chosen lot into the lot field.
			if (ignoreChange && orderDetail != null)
			{
				ignoreChange = false;
				return;
			}
			var spinner = (Spinner)sender;

			if (Config.UseLot)
				lotEditText.Text = spinner.GetItemAtPosition(e.Position).ToString();
		}

		private void FreeItemClicked(object sender, EventArgs e)
		{
			RecordGAEvent("Free Item button");

			// Free lines go through the price field, so PriceChanged sets price to 0. freeBox
			// stays set even if a price is typed afterwards.
			freeBox = true;
			priceLabel.Text = ((Double)(0)).ToString("C");
			QtyChanged(null, null);
		}

		private void ViewProductDetails(object sender, EventArgs e)
		{
			RecordGAEvent("View product details button");
			using (var activity = new Intent(this, typeof(ProductDetailsActivity)))
			{
				activity.PutExtra("clientId", order.Client.ClientId);
				activity.PutExtra(productIdIntent, product.ProductId);
				StartActivity(activity);
			}
		}

		private void PriceChanged(object sender, Android.Text.AfterTextChangedEventArgs e)
		{
			try
			{
				RecordGAEvent("Price changed");

				// The handler is detached while it runs, so its own writes to the field do not
				// re-enter it. The finally block reattaches it on every path.
				priceLabel.AfterTextChanged -= PriceChanged;

				// On a locked order the typed price is reverted to the line's price, or to the
				// current working price for a new line.
				if (order.Locked())
				{
					this.DisplayDialog(GetString(Resource.String.warning), GetString(Resource.String.priceIsBlocked));
					priceLabel.Text = orderDetail != null ? orderDetail.Price.ToString("C") : price.ToString("C");
					return;
				}

				// An empty field or a lone minus sign is treated as input still in progress. The
				// total is blanked and price is left unchanged.
				if (priceLabel.Text.Length == 0)
				{
					totalLabel.Text = string.Empty;
					return;
				}

				if (priceLabel.Text.Length == 1 && priceLabel.Text == "-")
				{
					totalLabel.Text = string.Empty;
					return;
				}

				try
				{
					// NumberStyles.Currency accepts the symbol added by "C" formatting. For
					// example, "$2.50" with a quantity of "4" gives a total of $10.00.
					price = Double.Parse(priceLabel.Text, NumberStyles.Currency);

					totalLabel.Text = (price * Convert.ToSingle(qtyLabel.Text)).ToString("C");

					priceChanged = true;
				}
				catch
				{
					totalLabel.Text = "";
					return;
				}
			}
			catch
			{ }
			finally
			{
				priceLabel.AfterTextChanged += PriceChanged;
			}
		}

		private void QtyChanged(object sender, Android.Text.AfterTextChangedEventArgs e)
		{
			RecordGAEvent("Qty changed");

			try
			{
				// Detached for the same reason as in PriceChanged. A locked order reverts the
				// quantity to the line's quantity, or to "1" for a new line.
				qtyLabel.AfterTextChanged -= QtyChanged;

				if (order.Locked())
				{
					this.DisplayDialog(GetString(Resource.String.warning), GetString(Resource.String.qtyIsBlocked));
					qtyLabel.Text = orderDetail != null ? orderDetail.Qty.ToString() : "1";
					return;
				}

				if (qtyLabel.Text.Length == 0)
				{
					totalLabel.Text = string.Empty;
					return;
				}

				if (qtyLabel.Text.Length == 1 && qtyLabel.Text == "-")
				{
					totalLabel.Text = string.Empty;
					return;
				}

				try
				{
					// The total is computed from the price text, not the price field. A failed
					// parse of either value blanks the total.
					totalLabel.Text = (Double.Parse(priceLabel.Text, NumberStyles.Currency) * Convert.ToSingle(qtyLabel.Text)).ToString("C");
				}
				catch
				{
					totalLabel.Text = "";
					return;
				}
			}
			catch
			{ }
			finally
			{
				qtyLabel.AfterTextChanged += QtyChanged;
			}
		}

		private void AddToOrderClicked(object sender, EventArgs e)
		{
			RecordGAEvent("Add to order button");

			// Empty or non-numeric quantities are rejected with the quantity alert before any
			// price is read.
			if (qtyLabel.Text.Length == 0)
			{
				dialogs.Add(this.DisplayDialog(GetString(Resource.String.alert), GetString(Resource.String.quantity)));
				return;
			}

			float qty = 0;
			try
			{
				qty = Convert.ToSingle(qtyLabel.Text);
			}
			catch
			{
				dialogs.Add(this.DisplayDialog(GetString(Resource.String.alert), GetString(Resource.String.quantity)));
				return;
			}

			try
			{
				// Without an edit the price set in OnCreate or by the UoM handler is used. Only an
				// edited price is re-read from the field.
				if (priceChanged)
					price = Double.Parse(priceLabel.Text, NumberStyles.Currency);

			}
			catch
			{
				dialogs.Add(this.DisplayDialog(GetString(Resource.String.alert), GetString(Resource.String.validPrice)));
				return;
			}

			// A zero quantity on an existing line asks for confirmation, then deletes the line and
			// its related line. A zero quantity on a new line continues into the normal add path.
			if (qty == 0 && orderDetail != null)
			{
				dialogs.Add(this.DisplayDialog(GetString(Resource.String.warning), GetString(Resource.String.deleteItemRequest),
					false, GetString(Resource.String.no), GetString(Resource.String.yes),
					(object dialogSender, DialogClickEventArgs args) =>
					{
						order.DeleteDetail(orderDetail, true);

						if (orderDetail.RelatedOrderDetail != 0)
						{
							OrderDetail rod = order.Details.FirstOrDefault(x => x.OrderDetailId == orderDetail.RelatedOrderDetail);
							if (rod != null)
								order.DeleteDetail(rod, true);
						}
						// Destination screen: the credit section for credit items, otherwise the
						// order details screen from ActivityProvider; consignment orders always go
						// to the consignment screen. ClearTop together with
						// RemoveStatesUntilGetType drops the screens stacked above the
						// destination.
						Type type;
						if (asCreditItem)
							type = typeof(CreditSectionActivity);
						else
							type = ActivityProvider.CreateActivity("OrderDetailsActivity").GetType();

						if (order.OrderType == OrderType.Consignment)
							type = typeof(ConsignmentActivity);

						Intent nextActivity = new Intent(this, type);
						ActivityState.RemoveStatesUntilGetType(type.FullName);
						nextActivity.AddFlags(ActivityFlags.ClearTop);
						nextActivity.PutExtra(orderIdIntent, order.OrderId);
						nextActivity.PutExtra("lastDetail", orderDetail.OrderDetailId);
						StartActivity(nextActivity);

						return;
					}));

				return;
			}

			RestOfTheAddMethod(qty);
		}

		/// <summary>
		/// Runs the checks in order and stops at the first failure with an alert. Only after every
		/// check passes does it write the line, adjust inventory, add related lines, save and
		/// navigate.
		/// </summary>
		private void RestOfTheAddMethod(float qty)
		{
			if (freeBox && Config.FreeItemsNeedComments && commentsLabel.Text.Length == 0)
			{
				// free box comments are mandatory
				dialogs.Add(this.DisplayDialog(GetString(Resource.String.warning), GetString(Resource.String.freeBoxComment)));
				return;
			}

			// We need to verify the factor if there is one selected
			float factor = 1f;
			UnitOfMeasure uom = null;
			if (!string.IsNullOrEmpty(product.UoMFamily) && addItemActivityLayoutUofM.SelectedItem != null)
			{
				uom = UnitOfMeasure.List.First((UnitOfMeasure x) => x.Name == addItemActivityLayoutUofM.SelectedItem.ToString() && x.FamilyId == product.UoMFamily);
				factor = Convert.ToSingle(uom.Conversion);
			}

			// Check if the price is valid
			if (!Config.AnyPriceIsAcceptable && Config.UserCanChangePrices && !isVendor)
			{
				if (order.OrderType == OrderType.Order || order.OrderType == OrderType.Consignment)
				{
					if (!asCreditItem && !freeBox && price < product.LowestAcceptablePrice * factor &&
						price != Product.GetPriceForProduct(product, order, asCreditItem, damaged, true))
					{
						dialogs.Add(this.DisplayDialog(GetString(Resource.String.alert), GetString(Resource.String.priceIsLowerTheMinimal)));
						return;
					}
				}

				if (order.OrderType == OrderType.Order || order.OrderType == OrderType.Consignment)
				{
					if (Config.CanIncreasePrice && price < Product.GetPriceForProduct(product, order, false, false, true) * factor)
					{
						dialogs.Add(this.DisplayDialog(GetString(Resource.String.alert), GetString(Resource.String.priceIsLowerTheMinimal)));
						return;
					}
				}
			}

			// check if free box
			if (freeBox || price == 0)
			{
				if (!isVendor)
				{
					var freeBoxOrderDetail = order.Details.FirstOrDefault(x => x.Product.ProductId == product.ProductId && x.Price == 0 && x != orderDetail);
					if (freeBoxOrderDetail != null)
					{
						dialogs.Add(this.DisplayDialog(GetString(Resource.String.warning), GetString(Resource.String.theresAFreeBox)));
						return;
					}
				}
			}


			// A zero price is only allowed when it comes from the free button, when any price is
			// acceptable, or for vendors.
			if (!freeBox && price == 0)
				if (!Config.AnyPriceIsAcceptable && !isVendor)
				{
					dialogs.Add(this.DisplayDialog(GetString(Resource.String.warning), GetString(Resource.String.priceMustBeGreaterThan0)));
					return;
				}

			var lot = lotEditText.Text.Trim();

			// Missing lots are rejected here only when the lot is mandatory and not deferred until
			// finalize.
			if (Config.LotIsMandatory && !Config.LotIsMandatoryBeforeFinalize && string.IsNullOrEmpty(lot))
			{
				dialogs.Add(this.DisplayDialog(GetString(Resource.String.warning), GetString(Resource.String.lotRequired)));
				return;
			}

			// Inventory is checked only for non-presale orders and products not sold by weight. In
			// the always-add path, on-hand plus the edited line's quantity must cover the new
			// quantity: 5 on hand, an old quantity of 2 and a new quantity of 8 gives 7, which is
			// less than 8, so it is rejected.
			if (!order.AsPresale && !product.SoldByWeight)
			{
				if (order.OrderType == OrderType.Order && Config.AlwaysAddItemsToOrder && !asCreditItem)
				{
					// If track inventory and we don't allow negative values, we need to verify we have inventory available
					if (Config.TrackInventory && product.CurrentInventory + (orderDetail != null ? orderDetail.Qty * factor : 0) < qty * factor && !Config.CanGoBelow0)
					{
						dialogs.Add(this.DisplayDialog(GetString(Resource.String.warning), GetString(Resource.String.noInventory)));
						return;
					}
				}
				else
				{
					// If track inventory and we don't allow negative values, we need to verify we have inventory available, if this is an update we need to ignore the current value
					OrderDetail detail = order.Details.FirstOrDefault(x => IsCompatible(x, 0, price, product.ProductId, lot, uom, taxed.Checked));
					if (orderDetail != null)
						detail = orderDetail;

					if (order.OrderType == OrderType.Order && Config.TrackInventory && !Config.CanGoBelow0 && !asCreditItem)
					{
						float available = product.CurrentInventory;
						if (detail != null)
							available += detail.Qty * factor;

						available -= qty * factor;

						if (available < 0)
						{
							dialogs.Add(this.DisplayDialog(GetString(Resource.String.warning), GetString(Resource.String.noInventory)));
							return;
						}
					}
				}
			}


			// here we should check if there is one line that has the same price 
			// if the order detail is null we should look for a possible duplicated line to add the new qty to
			// if the order detail is not null we should look for a second order detail line that looks like the one that its been edited
			OrderDetail compatible = order.Details.FirstOrDefault(x => IsCompatible(x, 0, price, product.ProductId, lot, uom, taxed.Checked));
			if (compatible != null)
				if (orderDetail == null && !product.SoldByWeight)
					orderDetail = compatible;

			// Records whether the line was created here. This decides qty versus weight, whether
			// to split weighted lines, and how inventory is adjusted for weighted products.
			bool orderDetailIsNull = orderDetail == null;

			if (orderDetail == null)
			{
				// A new line takes the product's DEFAULT_LOT extra property as its lot. With
				// UseLot on, that lot is replaced by the lot field further down.
				orderDetail = new OrderDetail(product, qty, order);
				orderDetail.Damaged = damaged;
				var defaultLot = product.ExtraProperties.FirstOrDefault(x => x.Item1 == "DEFAULT_LOT");
				if (defaultLot != null)
					orderDetail.Lot = defaultLot.Item2;
				order.AddDetail(orderDetail);
			}
			else
			{
				// Update inventory
				if (!product.SoldByWeight)
				{
					if (order.OrderType == OrderType.Order && !asCreditItem && !order.AsPresale)
					{
						product.UpdateInventory(orderDetail.Qty, orderDetail.UnitOfMeasure, 1);
					}
					else if ((order.OrderType == OrderType.Credit || asCreditItem) && !order.AsPresale)
					{
						if (!orderDetail.Damaged)
						{
							product.UpdateInventory(orderDetail.Qty, orderDetail.UnitOfMeasure, -1);
						}
					}
				}
			}


			if (!string.IsNullOrEmpty(product.UoMFamily) && addItemActivityLayoutUofM.SelectedItem != null)
			{
				UnitOfMeasure um = UnitOfMeasure.List.First((UnitOfMeasure x) => x.Name == addItemActivityLayoutUofM.SelectedItem.ToString() && x.FamilyId == product.UoMFamily);
				orderDetail.UnitOfMeasure = um;
			}
			else
			{
				orderDetail.UnitOfMeasure = null;
			}

			// Quantity converted to base units, used for the inventory update below.
			float qtyToUpDate = qty * factor;

			// New lines always store qty. Existing weighted lines store the value as Weight.
			if (orderDetailIsNull)
			{
				orderDetail.Qty = qty;
			}
			else
			{
				if (product.SoldByWeight)
				{
					orderDetail.Weight = qty;
				}
				else
				{
					orderDetail.Qty = qty;
				}
			}

			orderDetail.Price = price;
			orderDetail.Taxed = taxed.Checked;
			orderDetail.ExpectedPrice = expectedPrice;
			// DexPrice is the same price rounded to 4 decimals.
			orderDetail.DexPrice = System.Math.Round(price, 4);
			orderDetail.Comments = commentsLabel.Text;


			if (asCreditItem)
				orderDetail.IsCredit = true;

			// A non-empty lot is also added to the product's lot list.
			if (Config.UseLot)
			{
				orderDetail.Lot = lot;
				if (lot.Length > 0)
					orderDetail.Product.AddLot(lot);
			}

			// Update inventory
			if (!order.AsPresale)
			{
				// Regular orders subtract base units and non-damaged credits add them. Weighted
				// products are adjusted only when the line was just created.
				if (!product.SoldByWeight || (product.SoldByWeight & orderDetailIsNull))
				{
					if (order.OrderType == OrderType.Order && !asCreditItem)
					{
						product.UpdateInventory(qtyToUpDate, null, -1);
					}
					else if (order.OrderType == OrderType.Credit || asCreditItem)
					{
						if (!orderDetail.Damaged)
						{
							product.UpdateInventory(qtyToUpDate, null, 1);
						}
					}
				}
			}

			// A new weighted line is split into one line of Qty 1 per unit: the original plus
			// copies while i < qty - 1. A qty of 3 gives 2 copies, 3 lines in total.
			if (product.SoldByWeight && !oneLineWeightCheckbox.Checked)
			{
				// here the order detail was created with 0 weight
				// we want to split the its qty in one line for each weight unit
				if (orderDetailIsNull)
				{
					orderDetail.Qty = 1;
					List<Tuple<string, string>> list = product.ExtraProperties;
					var defaultLot = list.FirstOrDefault(x => x.Item1 == "DEFAULT_LOT");
					
					for (int i = 0; i < (qty - 1); i++)
					{
						OrderDetail newlyAdded = new OrderDetail(product, 1, order);
						newlyAdded.Comments = orderDetail.Comments;
						newlyAdded.Damaged = orderDetail.Damaged;
						newlyAdded.Deleted = orderDetail.Deleted;
						newlyAdded.ExpectedPrice = orderDetail.ExpectedPrice;
						newlyAdded.FromOffer = orderDetail.FromOffer;
						newlyAdded.IsCredit = orderDetail.IsCredit;
						newlyAdded.Lot = orderDetail.Lot;
						newlyAdded.Ordered = orderDetail.Ordered;
						newlyAdded.Price = orderDetail.Price;
						newlyAdded.Qty = orderDetail.Qty;
						newlyAdded.Substracted = orderDetail.Substracted;
						newlyAdded.UnitOfMeasure = orderDetail.UnitOfMeasure;
						newlyAdded.Weight = orderDetail.Weight;
						if (defaultLot != null)
						{
							newlyAdded.Lot = defaultLot.Item2;
						}
						order.AddDetail(newlyAdded);
					}
				}
			}

			// Related items are added unless the client's USERELATED property is NO or 0.
			bool showRelated = true;
			if (order.Client.ExtraProperties != null)
			{
				var related = order.Client.ExtraProperties.FirstOrDefault(x => x.Item1.ToUpperInvariant() == "USERELATED");
				if (related != null)
				{
					if (related.Item2.ToUpperInvariant() == "NO" || related.Item2.ToUpperInvariant() == "0")
						showRelated = false;
				}
			}

			if (showRelated && orderDetail.Product.ExtraPropertiesAsString.Length > 0)
			{
				// Each "relateditem" property either creates a linked line or syncs the quantity
				// of the one already linked. A new linked line uses PriceLevel0, times Conversion
				// when the main line has a unit. A product that cannot be found shows an error and
				// returns without saving or navigating.
				foreach (var it in orderDetail.Product.ExtraProperties)
				{
					if (it.Item1.ToLowerInvariant() == "relateditem")
					{
						if (orderDetail.RelatedOrderDetail == 0)
						{
							var related = Product.Find(Convert.ToInt32(it.Item2), true);

							if (related == null)
							{
								Logger.CreateLog("Related item of product " + Convert.ToInt32(it.Item2) + " was not found");
								this.DisplayDialog(GetString(Resource.String.error), GetString(Resource.String.couldNotBeFound));
								return;
							}

							OrderDetail od = new OrderDetail(related, orderDetail.Qty, order);
							od.Price = related.PriceLevel0;
							od.IsCredit = orderDetail.IsCredit;
							od.ExpectedPrice = od.Price;
							od.FromOffer = false;
							od.Substracted = true;

							if (orderDetail.UnitOfMeasure != null)
							{
								od.UnitOfMeasure = orderDetail.UnitOfMeasure;
								od.Price = related.PriceLevel0 * orderDetail.UnitOfMeasure.Conversion;
							}

							var defaultLot = related.ExtraProperties.FirstOrDefault(x => x.Item1 == "DEFAULT_LOT");
							if (defaultLot != null)
							{
								od.Lot = defaultLot.Item2;
							}

							order.AddDetail(od);

							orderDetail.RelatedOrderDetail = od.OrderDetailId;
						}
						else
						{
							OrderDetail odl = order.Details.First(x => x.OrderDetailId == orderDetail.RelatedOrderDetail);
							odl.Qty = orderDetail.Qty;
						}
					}
				}

			}


			// if we are adding an item to a consignment order, the qty should go on the new, price and really qty should go as zero
			if (order.OrderType == OrderType.Consignment)
			{
				// On consignment orders the entered quantity and price move into ConsignmentNew
				// fields, and Qty is left at zero.
				orderDetail.ConsignmentNew = orderDetail.Qty;
				orderDetail.ConsignmentNewPrice = orderDetail.Price;
				orderDetail.Price = orderDetail.Price;
				orderDetail.Qty = 0;
				orderDetail.ConsignmentSet = true;
				orderDetail.ConsignmentUpdated = true;
			}

			// Saves the order, then opens the same destination the deletion path uses, passing the
			// saved line's id as lastDetail.
			order.Save();

			Type type;
			if (asCreditItem)
				type = typeof(CreditSectionActivity);
			else
				type = ActivityProvider.CreateActivity("OrderDetailsActivity").GetType();

			if (order.OrderType == OrderType.Consignment)
				type = typeof(ConsignmentActivity);

			Intent nextActivity = new Intent(this, type);
			ActivityState.RemoveStatesUntilGetType(type.FullName);
			nextActivity.AddFlags(ActivityFlags.ClearTop);
			nextActivity.PutExtra(orderIdIntent, order.OrderId);
			nextActivity.PutExtra("lastDetail", orderDetail.OrderDetailId);
			this.StartActivity(nextActivity);
			return;
		}

		/// <summary>
		/// Two lines match when product id and price are exactly equal, lots are equal ignoring
		/// case, and the damaged, credit and taxed flags agree. Units are compared only when both
		/// sides have one, so a line without a unit matches any selected unit.
		/// </summary>
		bool IsCompatible(OrderDetail detail, float qty, double price, int productId, string lot, UnitOfMeasure uom, bool taxed)
		{
			if (detail == null)
				return false;
			
			if (detail.Product.ProductId != productId)
				return false;

			if (price != detail.Price)
				return false;

			if (string.Compare(detail.Lot, lot, StringComparison.OrdinalIgnoreCase) != 0)
				return false;

			if (uom != null && detail == null)
				return false;

			if (uom != null && detail.UnitOfMeasure != null)
			{
				if (uom.Id != detail.UnitOfMeasure.Id)
					return false;
			}

			if (detail.Damaged != damaged)
				return false;

			if (detail.IsCredit != asCreditItem)
				return false;

            if (detail.Taxed != taxed)
                return false;

            return true;
		}
	}
}
