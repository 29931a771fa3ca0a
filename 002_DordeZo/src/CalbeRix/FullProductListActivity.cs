/*
 * Shows a product catalog list filtered by category, by a search term, or by a scanned code, each
 * read from intent extras in OnCreate. Each filter step that applies assigns a new adapter, so the
 * last one wins. The search dialog later swaps the adapter's list in place. Scanned codes arrive
 * through OnDecodeData, or through OnNewIntent for the custom action, and open the details screen
 * for the matching product. OnStart registers an ActivityState entry keyed by the class's full
 * name, and the Back key removes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Net;
using Android.OS;
using Android.Util;
using Android.Views;
using Android.Widget;
using Java.IO;
using DrameTia;

namespace CalbeRix
{
	/// <summary>
	/// With SingleInstance, the activity runs alone in its own task, and a relaunch hands the new
	/// intent to OnNewIntent instead of creating another instance.
	/// </summary>
	[Activity(Label = "@string/productCatalog", MainLauncher = false, LaunchMode = LaunchMode.SingleInstance)]
	[IntentFilter(new[] { ourIntentAction }, Categories = new[] { Intent.CategoryDefault })]
	public class FullProductListActivity : ElmetroScannerActivity
	{
		// Keys for the intent extras; each value is read with ToString, and the category value is
		// then parsed as an int.
		public const string categoryIdIntent = "categoryIdIntent";
		public const string searchIdIntent = "searchIdIntent";
		public const string fromScannerIntent = "fromScannerIntent";

		// The same action string feeds the intent filter above and is passed to FindScannedProduct
		// in handleDecodeData.
		const string ourIntentAction = "elmetro.productcatalog";

		ListView listView;

		Button searchButton;

		MyAdapter adapter;
		List<Product> products;

		// Set at the end of OnCreate from the screen height and the truncated display density.
		public int dp;
		public int imgHeight;
		// Stays 0 when no category extra is given, which selects every product with a positive
		// CategoryId.
		int categoryId;

		protected override void OnCreate(Bundle bundle)
		{
			base.OnCreate(bundle);

			SetContentView(Resource.Layout.ProductListRowR);

			listView = FindViewById<ListView>(Resource.Id.listView);

			if (Intent.Extras != null && Intent.Extras.Get(categoryIdIntent) != null)
			{
				// Convert.ToInt32 throws a FormatException if the extra's text is not an integer.
				categoryId = Convert.ToInt32(Intent.Extras.Get(categoryIdIntent).ToString());
			}

			string searchIntent = string.Empty;
			if (Intent.Extras != null && Intent.Extras.Get(searchIdIntent) != null)
			{
				searchIntent = Intent.Extras.Get(searchIdIntent).ToString();
			}

			if (categoryId != 0)
			{
				products = Product.Products.Where(x => x.CategoryId == categoryId).ToList().SortedDetails().ToList();
			}
			else
			{
				products = Product.Products.Where(x => x.CategoryId > 0).ToList().SortedDetails().ToList();
			}

			string fromScanner = string.Empty;
			if (Intent.Extras != null && Intent.Extras.Get(fromScannerIntent) != null)
			{
				fromScanner = Intent.Extras.Get(fromScannerIntent).ToString();
			}

			// The search match is a case-insensitive substring test on Name, so the term "mil"
			// matches "Milk 1L".
			if (!string.IsNullOrEmpty(searchIntent))
			{
				var prods = products.Where(x => x.CategoryId > 0);
				var produ = prods.Where(x => x.Name.ToLowerInvariant().Contains(searchIntent.ToLowerInvariant())).ToList();
				adapter = new MyAdapter(this, produ);
				listView.Adapter = adapter;
			}
			else
			{
				adapter = new MyAdapter(this, products.Where(x => x.CategoryId > 0).ToList());
				listView.Adapter = adapter;
			}

			// Applied after the category and search lists, so a scanner extra replaces whichever
			// adapter was bound above.
			if (!string.IsNullOrEmpty(fromScanner))
			{
				var list = this.FindScannedProducts(fromScanner, null);

				adapter = new MyAdapter(this, list.ToList());
				listView.Adapter = adapter;
			}

			searchButton = FindViewById<Button>(Resource.Id.searchButton);
			searchButton.Click += SearchClicked;

			// Worked example: Density 2.0 and HeightPixels 1920 give dp = 1920 / 3 = 640 and
			// imgHeight = 640 - 10 * 3 = 610; a density of 0.75 truncates to 0, so dp equals the
			// full height and imgHeight is 50 pixels less.
			var displayMetrics = new DisplayMetrics ();
			WindowManager.DefaultDisplay.GetMetrics (displayMetrics);
			var delta = (int)displayMetrics.Density;
			dp = displayMetrics.HeightPixels / (delta + 1);
			imgHeight = dp - (10 * (5 - delta));
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();

			// The handler is detached before Dispose so the button no longer references this
			// activity.
			if (searchButton != null)
			{
				searchButton.Click -= SearchClicked;
				searchButton.Dispose();
			}

			searchButton = null;

			if (listView != null)
				listView.Dispose();

			listView = null;

			if (adapter != null)
				adapter.Dispose();

			adapter = null;

			// Forces a full garbage collection right after the views and adapter are released.
			GC.Collect();
		}

		protected override void OnStart()
		{
			base.OnStart();

			// Looks the entry up first, so repeated OnStart calls keep exactly one state per
			// activity type.
			var state = ActivityState.GetState(GetType().FullName);
			if (state == null)
			{
				state = new ActivityState();
				state.ActivityType = GetType().FullName;
				ActivityState.AddState(state);
			}
		}

		protected override void OnResume()
		{
			base.OnResume();
			LoadNextActivity();
		}

		public override bool OnKeyDown(Keycode keyCode, KeyEvent e)
		{
			// Back drops this activity's state entry, then the base class performs the normal back
			// handling.
			if (keyCode == Keycode.Back)
			{
				var state = ActivityState.GetState(GetType().FullName);
				if (state != null)
				{
					ActivityState.RemoveState(state);
				}
			}

			return base.OnKeyDown(keyCode, e);
		}

		void SearchClicked(object sender, EventArgs e)
		{
			RecordGAEvent("Search button");
			ShowSearchDialog();
		}

		// Builds a one-line input dialog; Done replaces the adapter's list and Cancel just closes
		// the dialog.
		void ShowSearchDialog()
		{
			var li = LayoutInflater.From(this);
			var promptsView = li.Inflate(Resource.Layout.UserInputDlg, null);

			var alertDialogBuilder = new AlertDialog.Builder(this);

			alertDialogBuilder.SetView(promptsView);

			var title = promptsView.FindViewById<TextView>(Resource.Id.title);
			title.Text = GetString(Resource.String.searchResult);

			var userInput = promptsView.FindViewById<EditText>(Resource.Id.editTextDialogUserInput);
			userInput.Text = "";
			userInput.SetLines(1);
			userInput.SetMinLines(1);
			userInput.SetMaxLines(1);

			alertDialogBuilder.SetCancelable(false)
				.SetPositiveButton(GetString(Resource.String.done), delegate
				{
// Unlike OnCreate, this filter compares upper-cased text, skips null products, and searches all of
// Product.Products with no category restriction. Empty input matches every product with a positive
// CategoryId, because Contains("") is true.
var uIt = userInput.Text.ToUpper();
products = Product.Products.Where(x1 => (x1 != null && x1.CategoryId > 0 && x1.Name.ToUpper().Contains(uIt))).ToList();
					// The existing adapter is reused; NotifyDataSetChanged makes the ListView
					// redraw with the new list.
					adapter.List = products;
					adapter.NotifyDataSetChanged();
				});

			// The variable is declared first so the Cancel delegate can capture it; Create assigns
			// it before Show, so no click can see null.
			AlertDialog alertDialog = null;

			alertDialogBuilder.SetNegativeButton(GetString(Resource.String.cancel), delegate
			{
				alertDialog.Cancel();
			});

			alertDialog = alertDialogBuilder.Create();

			alertDialog.Show();
			// Opens the soft keyboard at once and resizes the window so the input stays visible.
			alertDialog.Window.SetSoftInputMode(SoftInput.StateVisible | SoftInput.AdjustResize);
		}

		void handleDecodeData(Intent i)
		{
			// Resolves the product from the delivered intent and the custom action, and opens its
			// details screen when a match is found.
			var p = this.FindScannedProduct(ourIntentAction, i, null);
			if (p != null)
			{
var intent = new Intent(this, typeof(ProductDetailsActivity));
intent.PutExtra("productId", p.ProductId);
StartActivity(intent);
			}
		}

		protected override void OnNewIntent(Intent intent)
		{
			handleDecodeData(intent);
			// The intent is disposed once handling is done; nothing keeps it afterwards.
			intent.Dispose();
		}

		// The sender is the scanned code and is cast to string. The work is moved to the UI
		// thread, and the scanner is marked busy until one of the ReleaseScanner calls below.
		public override void OnDecodeData(object sender, EventArgs e)
		{
			RunOnUiThread(() =>
			{
SetScannerWorking();

string code = (string)sender;

var product = this.FindScannedProduct(code, null);
if (product != null)
{
	// With a category filter active, a product from another category only shows a dialog. For
	// example, with categoryId 5, a scanned product in category 7 is rejected and nothing opens.
	if (categoryId > 0)
	{
		var list = Product.Products.Where(x => x.CategoryId == categoryId).ToList();
		if (!list.Any(x=> x.ProductId == product.ProductId))
		{
			this.DisplayDialog(GetString(Resource.String.scanner), GetString(Resource.String.product_not_in_this_list));
			ReleaseScanner();
			return;
		}
	}

	ReleaseScanner();

	var intent = new Intent(this, typeof(ProductDetailsActivity));
	intent.PutExtra("productId", product.ProductId);
	StartActivity(intent);
}
else
{
	ReleaseScanner();
}
			});
		}

		// Rows are identified by position: GetItem returns null, and GetItemId returns the
		// product's ProductId.
		class MyAdapter : BaseAdapter
		{
			FullProductListActivity activity;
			public List<Product> List { get; set; }

			public MyAdapter(FullProductListActivity context, List<Product> list)
			{
				activity = context;
				List = list;
			}

			public override int Count
			{
				get { return List.Count; }
			}

			public override Java.Lang.Object GetItem(int position)
			{
				return null;
			}

			public override long GetItemId(int position)
			{
				return List[position].ProductId;
			}

			/// <summary>
			/// Row data stored in the Tag of the clickable views, so the click handlers can find
			/// the product. Only Line, OnHand, Price and UoM are filled in GetView.
			/// </summary>
			private class T : Java.Lang.Object
			{
				public Product Line { get; set; }
				public TextView OnHand { get; set; }
				public TextView Price { get; set; }
				public TextView Total { get; set; }
				public TextView UoM { get; set; }
				public Button AddLotButton { get; set; }
			}

			public override View GetView(int position, View convertView, ViewGroup parent)
			{
				// True only for a freshly inflated row. Click handlers are attached just then,
				// because a recycled row keeps its subscriptions, while the tag below is renewed
				// on every call.
				bool o = convertView == null;
				View view = convertView ?? activity.LayoutInflater.Inflate(Resource.Layout.ProductItemR, parent, false);

				TextView productNameTextView = view.FindViewById<TextView>(Resource.Id.productName);
				ImageView imageView = view.FindViewById<ImageView>(Resource.Id.imageView);
				TextView priceTextView = view.FindViewById<TextView>(Resource.Id.price);
				TextView packText = view.FindViewById<TextView>(Resource.Id.packText);
				TextView uomText = view.FindViewById<TextView>(Resource.Id.uom);
				TextView caseText = view.FindViewById<TextView>(Resource.Id.caseText);
				TextView onhandTextView = view.FindViewById<TextView>(Resource.Id.onhand);
				TextView packTextView = view.FindViewById<TextView>(Resource.Id.packTextView);
				TextView upcTextView = view.FindViewById<TextView>(Resource.Id.upc);
				TextView ozTextView = view.FindViewById<TextView>(Resource.Id.oz);
				TextView weightTextView = view.FindViewById<TextView>(Resource.Id.tvWeight);
				LinearLayout textLinear = view.FindViewById<LinearLayout>(Resource.Id.avLin);

				if (Config.IsTablet(activity))
				{
					priceTextView.TextSize = packText.TextSize = uomText.TextSize = caseText.TextSize = onhandTextView.TextSize = packTextView.TextSize = upcTextView.TextSize = ozTextView.TextSize = weightTextView.TextSize = 15f;
				}

				if (Config.HidePriceInTransaction)
				{
					priceTextView.Visibility = ViewStates.Gone;
				}

				Product product = List[position];
				productNameTextView.Text = product.Name;
				if (product.Weight > 0)
				{
					weightTextView.Visibility = ViewStates.Visible;
					weightTextView.Text = activity.GetString(Resource.String.weight_label) + product.Weight;
				}
				else
				{
					weightTextView.Visibility = ViewStates.Invisible;
				}

				// TryParse writes 0 to package when Package is not numeric, so the initial 1 does
				// not survive a failed parse.
				double package = 1;
				double.TryParse(product.Package, out package);

				ozTextView.Text = activity.GetString(Resource.String.package_label) + package;
				upcTextView.Text = activity.GetString(Resource.String.upc_label) + product.Upc;
				try
				{
					var pFile = ProductImage.GetProductImage(product.ProductId);
					if (pFile != null)
					{
						var uri = Android.Net.Uri.FromFile(new File(pFile));
						imageView.SetImageURI(uri);
						imageView.Visibility = ViewStates.Visible;
					}
					else
					{
						imageView.SetImageResource(Android.Resource.Color.Transparent);
						imageView.Visibility = ViewStates.Gone;
					}
				}
				catch (Exception ex)
				{
					Logger.CreateLog(ex);
				}
				T tag;

				tag = new T
				{
					Line = product,
					OnHand = onhandTextView,
					Price = priceTextView,
					UoM = uomText
				};

				productNameTextView.Tag = tag;
				textLinear.Tag = tag;

				imageView.Tag = tag;
				if (o)
				{
					textLinear.Click += ProductNameClickedHandler;
					productNameTextView.Click += ProductNameClickedHandler;
					
					imageView.Click += ImageClicked;
				}

				// The quantity shown comes from CurrentInventory when inventory tracking is on,
				// and from CurrentWarehouseInventory otherwise.
				var qty = Config.TrackInventory ? product.CurrentInventory : product.CurrentWarehouseInventory;

				onhandTextView.Text = activity.GetString(Resource.String.opmainline50025) + qty.ToString(System.Globalization.CultureInfo.CurrentCulture);
				priceTextView.Text = activity.GetString(Resource.String.price_) + product.PriceLevel0.ToString("C");

				var uoms = product.UnitOfMeasures;

				// With one unit of measure, only its name is shown, and only if it is the base
				// unit. With several, the largest-conversion unit becomes the primary line. For
				// example, with base conversion 1, case conversion 12, qty 48 and price 2.00, the
				// primary line shows on hand 4 at 24.00, and the secondary line shows 48 at 2.00.
				if (uoms.Count() > 0)
				{
					if (uoms.Count() == 1)
					{
						caseText.Visibility = packText.Visibility = packTextView.Visibility = Android.Views.ViewStates.Gone;

						var uom = uoms.FirstOrDefault(x => x.IsBase);

						if (uom != null)
						{
							uomText.Visibility = Android.Views.ViewStates.Visible;

							uomText.Text = activity.GetString(Resource.String.uom_label) + uom.Name;
						}
					}
					else
					{
						//find LAST(largest conversion) BASE and MOST conversion
						var smallUom = uoms.FirstOrDefault(x => x.IsBase);
						var uom = uoms.OrderByDescending(x => x.Conversion).FirstOrDefault();

						if (uom != null && uom != smallUom)
						{
							onhandTextView.Text = activity.GetString(Resource.String.opmainline50025) + Math.Round((double)(qty / uom.Conversion), 2).ToString();
							uomText.Text = activity.GetString(Resource.String.uom_label) + uom.Name;
							priceTextView.Text = activity.GetString(Resource.String.price_) + (product.PriceLevel0 * uom.Conversion).ToString("C");

							uomText.Visibility = caseText.Visibility = packText.Visibility = packTextView.Visibility = Android.Views.ViewStates.Visible;

							packTextView.Text = activity.GetString(Resource.String.opmainline50025) + Math.Round((double)(qty / smallUom.Conversion), 2).ToString();

							caseText.Text = activity.GetString(Resource.String.uom_label) + smallUom.Name;
							packText.Text = activity.GetString(Resource.String.price_) + product.PriceLevel0.ToString("C");
						}
						else
						{
							caseText.Visibility = packText.Visibility = packTextView.Visibility = Android.Views.ViewStates.Gone;

							onhandTextView.Text = activity.GetString(Resource.String.opmainline50025) + Math.Round((double)(qty / smallUom.Conversion), 2).ToString();
							uomText.Text = activity.GetString(Resource.String.uom_label) + smallUom.Name;
							priceTextView.Text = activity.GetString(Resource.String.price_) + (product.PriceLevel0 * smallUom.Conversion).ToString("C");
						}
					}
				}
				else
				{
					// Products with no units of measure show no unit or secondary price fields.
					uomText.Visibility = packTextView.Visibility = packText.Visibility = caseText.Visibility = Android.Views.ViewStates.Gone;
				}

				return view;
			}

			/// <summary>
			/// Reads the product from the image's tag and opens ProductImageActivity for its
			/// ProductId; the using block disposes the intent after StartActivity.
			/// </summary>
			void ImageClicked(object sender, EventArgs e)
			{
				T holder = null;
				var view2 = sender as ImageView;
				if (view2 != null)
				{
					holder = view2.Tag as T;
				}

				activity.RecordGAEvent("ViewImage button");
				using (var intent = new Intent(activity, typeof(ProductImageActivity)))
				{
					intent.PutExtra("productId", holder.Line.ProductId);
					activity.StartActivity(intent);
				}
			}

			void ProductNameClickedHandler(object sender, EventArgs e)
			{
				activity.RecordGAEvent("Product name button");

				Product product = null;
				var view = sender as View;
				T holder = null;
				// A LinearLayout is itself a View, so this first branch handles both the name text
				// and the row layout.
				if (view != null)
				{
					holder = view.Tag as T;
				}
				else
				{
					var linLay = sender as LinearLayout;
					if (linLay != null)
					{
						holder = linLay.Tag as T;
					}
				}
				// Two analytics events are recorded for each tap, one before and one after the
				// holder lookup.
				activity.RecordGAEvent("View product button");

				product = holder.Line;

				Intent i = new Intent(activity, typeof(ProductDetailsActivity));
				i.PutExtra("productId", product.ProductId);
				activity.StartActivity(i);
			}
		}
	}
}
