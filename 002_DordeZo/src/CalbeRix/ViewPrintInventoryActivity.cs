/*
 * Shows the inventory of stocked products, with total count and value, and lets the user search,
 * print the list, or scan a product to highlight it. OnCreate builds productList once from
 * Product.Products and hands it to InventoryAdapter. The search narrows the adapter's ProductList
 * to matching items, and a scan restores the full list and highlights the scanned row through
 * currentPos. OnStart registers an ActivityState entry for this activity type, and pressing Back
 * removes it.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Graphics;
using DrameTia;

namespace CalbeRix
{
	/// <summary>
	/// Besides its normal launch, the intent filter lets scan intents with the action below reach
	/// this activity. In single-top mode they arrive through OnNewIntent.
	/// </summary>
	[Activity(Label = "@string/viewPrintInventory", MainLauncher = false, LaunchMode = Android.Content.PM.LaunchMode.SingleTop)]
	[IntentFilter(new[] { ourIntentAction }, Categories = new[] { Intent.CategoryDefault })]
	public class ViewPrintInventoryActivity : ElmetroScannerActivity
	{
		const string ourIntentAction = "elmetro.inventory";
		List<InventoryProd> productList = new List<InventoryProd>();
		Button searchButton;
		InventoryAdapter adapter;
		// Index of the highlighted row in the adapter's list, or -1 for none.
		int currentPos = -1;
		ListView listView;

		#region Activity methods


		// Renders one row per InventoryProd from ProductList, which may be the full productList or
		// a search result.
		class InventoryAdapter : BaseAdapter
		{
			ViewPrintInventoryActivity activity;

			public List<InventoryProd> ProductList { get; set; }

			public InventoryAdapter(ViewPrintInventoryActivity context, List<InventoryProd> list)
			{
				this.activity = context;
                ProductList = list;
			}

			/// <summary>
			/// Row count follows whichever list is assigned, so callers must call
			/// NotifyDataSetChanged after changing ProductList.
			/// </summary>
			public override int Count { get { return ProductList.Count;} } 

			public override Java.Lang.Object GetItem(int position)
			{
				return null;
			}

			public override long GetItemId(int position)
			{
				return position;
			}

			public override View GetView(int position, View convertView, ViewGroup parent)
			{
				var isInflated = convertView == null;
				var view = convertView ?? activity.LayoutInflater.Inflate(Resource.Layout.printinvlayout, parent, false);
				TextView name = view.FindViewById<TextView>(Resource.Id.pName);
				TextView tv5 = view.FindViewById<TextView>(Resource.Id.textView5);
				TextView lots = view.FindViewById<TextView>(Resource.Id.pLot);

				var prod = ProductList[position];

				name.Text = prod.Product.Name;
                // Rounded to Config.Round decimal places for display only. The stored Qty is
                // unchanged.
                tv5.Text = Math.Round(prod.Qty, Config.Round).ToString();

				// The lot text row takes up no space for products that do not use lots.
				if (prod.Product.UseLot)
				{
					lots.Visibility = ViewStates.Visible;
					lots.Text = prod.Lots;
				}
				else {
					lots.Visibility = ViewStates.Gone;
				}

				// Highlighting is by position, so currentPos only has meaning in the list it was
				// set for. The search therefore resets it to -1.
				if (activity.currentPos != -1 && activity.currentPos == position)
				{
					view.SetBackgroundColor(DrameTia.Config.BlueColor);
				}
				else {
					view.SetBackgroundColor(Color.White);
				}

				return view;
			}
		}

		protected override void OnCreate(Bundle bundle)
		{
			base.OnCreate(bundle);

			SetContentView(Resource.Layout.viewprintincvlayout);

			var header = FindViewById<Button>(Resource.Id.headerNextButton);
            listView = FindViewById<ListView>(Resource.Id.listView1);

            TextView tv1 = FindViewById<TextView>(Resource.Id.textView1);
            TextView tv4 = FindViewById<TextView>(Resource.Id.textView4);

			searchButton = FindViewById<Button>(Resource.Id.searchButton);

			double total = 0;
			double totalQty = 0;

            // Keeps Inventory-type products whose stock rounded to Config.Round places is nonzero.
            // For example, with Round = 2, a stock of 0.004 rounds to 0 and is skipped.
            var partialList = DrameTia.Product.Products.Where(x => Math.Round(x.CurrentInventory, DrameTia.Config.Round) != 0 && x.ProductType == ProductType.Inventory).ToList();
			foreach (var prod in DrameTia.SortDetails.SortedDetails(partialList))
			{
				// Products with both CategoryId and RequestedLoadInventory equal to 0 are left
				// out.
				if (prod.CategoryId == 0 && prod.RequestedLoadInventory == 0)
					continue;

				var item = new InventoryProd
				{
					Product = prod,
					Lots = string.Empty
				};

                item.ProdLots = prod.ProductInv.TruckInventories;

				// For lot products, quantity and totals come from the truck lots, not from
				// CurrentInventory. For example, lots of 3 and 2 at PriceLevel0 of 1.5 give Qty 5
				// and add 7.5 to the total.
				if (prod.UseLot)
				{
					var lots = string.Empty;

					foreach (var lot in item.ProdLots)
					{
						// Each lot adds one text line with its lot number and current quantity.
						lots = lots + GetString(Resource.String.lotno) + lot.Lot + "     " + GetString(Resource.String.qty) + lot.CurrentQty.ToString() + "\n";
						totalQty += lot.CurrentQty;
						total += lot.CurrentQty * prod.PriceLevel0;
						item.Qty += lot.CurrentQty;
                    }
                    item.Lots = lots;
				}
				else {
					totalQty += prod.CurrentInventory;
					total += prod.CurrentInventory * prod.PriceLevel0;
					item.Qty = prod.CurrentInventory;
				}
				productList.Add(item);
			}

			if (DrameTia.Config.HidePriceInTransaction)
			{
					tv4.Visibility = ViewStates.Gone;
			}

			tv1.Text = GetString(Resource.String.lblTotalCount) + Math.Round(totalQty, 2).ToString();
			// Formatted as currency for the current culture.
			tv4.Text = GetString(Resource.String.lblTotalCost) + total.ToString("C");

			// The Cyrazo setting blanks the cost text even when it is visible.
			if (DrameTia.Config.Cyrazo)
				tv4.Text = string.Empty;

			adapter = new InventoryAdapter(this, productList);
			listView.Adapter = adapter;

			header.Visibility = DrameTia.Config.PrinterAvailable ? ViewStates.Visible : ViewStates.Invisible;
            // PrintDocument is given Print as the callback and 1 as the number.
            header.Click += delegate { DrameTia.PrinterProvider.PrintDocument(this, Print, 1); };
            
            searchButton.Click += SearchClicked;
		}

		#endregion
		protected override void OnStart()
		{
			base.OnStart();

			// The activity's full type name is the key for its ActivityState entry, so it is added
			// only once.
			var state = ActivityState.GetState(this.GetType().FullName);

			if (state == null)
			{
				state = new ActivityState();
				state.ActivityType = this.GetType().FullName;
				ActivityState.AddState(state);
			}

		}

		protected override void OnResume()
		{
			base.OnResume ();

			// Runs on every resume, including after returning from another screen.
			LoadNextActivity();
		}

		public override bool OnKeyDown([GeneratedEnum] Keycode keyCode, KeyEvent e)
		{
			if (keyCode == Keycode.Back)
			{
				var state = ActivityState.GetState(this.GetType().FullName);

				if (state != null)
				{
					ActivityState.RemoveState(state);
				}

			}

			return base.OnKeyDown(keyCode, e);
		}

        // Prints the list `qty` times. A failed copy does not stop the rest. The method returns an
        // empty string if every copy succeeds, or the printer error text if any fails. It reads
        // Companies[0], so at least one company must exist.
        private string Print(int qty)
        {
			RecordGAEvent("Print button");
			CompanyInfo.SelectedCompany = CompanyInfo.Companies[0];
            var printer = PrinterProvider.CurrentPrinter();
			var success = true;
			for (int i = 0; i < qty; i++)
			{
                if (!printer.PrintInventoryProd(this.productList))
					success = false;
            }
			
			return success ? string.Empty : GetString(Resource.String.printer_error);
        }

		private void SearchClicked(object s, EventArgs e)
		{
			RecordGAEvent("SearchClicked button");

			var layoutInflater = LayoutInflater.From(this);
			var dialogView = layoutInflater.Inflate(Resource.Layout.edittextnumber, null);

			var alert = new AlertDialog.Builder(this);

			var userInput = dialogView.FindViewById<EditText>(Resource.Id.userInput);
			alert.SetView(dialogView);

			var header = dialogView.FindViewById<TextView>(Resource.Id.tvProdName);
			header.Text = GetString(Resource.String.search_product_name);

			userInput.Text = "";

			userInput.SetLines(1);
			userInput.SetMinLines(1);
			userInput.SetMaxLines(1);

			alert.SetCancelable(false);
			alert.SetPositiveButton(GetString(Resource.String.ok), (sender, e1) =>
			{
				var upper = userInput.Text.ToUpper();
				// This is a case-insensitive substring match over the full productList. Empty
				// input matches every product, since Contains("") is true.
				var found = productList.Where(x => x.Product.Name.ToUpper().Contains(upper));
				if (found.Count() > 0)
				{
					currentPos = -1;
					// Only the adapter's list is replaced. productList stays complete for printing
					// and scan lookup.
					adapter.ProductList = found.ToList();
					adapter.NotifyDataSetChanged();
				}
				else
				{
					this.DisplayDialog(GetString(Resource.String.notfound), GetString(Resource.String.nonefound));
				}
			});

			alert.SetNegativeButton(GetString(Resource.String.cancel), (sender, e1) =>
			{
				return;
			});

			var alertDialog = alert.Create();
			alertDialog.Show();
			// Opens the keyboard straight away, so the user can type into the one-line box.
			alertDialog.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);
		}

		public override void OnDecodeData(object sender, EventArgs e)
		{
			// The scanner event may arrive off the UI thread, so the lookup and view updates run
			// on the UI thread. The sender carries the scanned code as a string.
			RunOnUiThread(() =>
			{
				SetScannerWorking();

				string code = (string)sender;

				DrameTia.Product product = this.FindScannedProduct(code);

				if (product != null)
				{
					SetViewToCurrentProduct(product);
				}
				ReleaseScanner();
			});
		}

		// Handles scans delivered as intents, looked up through this activity's intent action.
		void handleDecodeData(Intent i)
		{
			DrameTia.Product product = this.FindScannedProduct(ourIntentAction, i);

			if (product != null)
			{
				SetViewToCurrentProduct(product);
			}
		}

		protected override void OnNewIntent(Intent intent)
		{
			handleDecodeData(intent);
		}

		// Finds the product's index in the full productList. If the product is not listed, nothing
		// changes. Otherwise the method restores the full list to the adapter, undoing any search,
		// and then highlights and scrolls to that row.
		void SetViewToCurrentProduct(DrameTia.Product p)
		{
			var index = -1;
			for (var i = 0; i < productList.Count; i++)
			{
				if (productList[i].Product.ProductId == p.ProductId)
				{
					index = i;
					break;
				}
			}

			if (index == -1)
				return;

			currentPos = index;
			adapter.ProductList = productList;
			listView.Adapter = adapter;
			listView.SetSelection(index);
			adapter.NotifyDataSetChanged();
		}
	}
}
