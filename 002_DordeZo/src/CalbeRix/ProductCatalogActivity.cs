/*
 * Lists the products that can go into one order and lets the user set each one's quantity.
 * OnCreate loads the order and narrows the products by order type, category, scanned id or search
 * text. Tapping a product opens a quantity dialog that adds, changes or removes that product's
 * line, updates inventory, saves the order and redraws the list. The Add button returns to the
 * order's screen and passes the last line that was touched.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Text;
using Android.Widget;
using DrameTia;

namespace CalbeRix
{
	/// <summary>
	/// The products of a category (extra CategoryId), of a search (productSearch, by UPC when isUPC) or the one scanned
	/// (fromScannerIdIntent), to put in the order (extra orderId) with their quantity: as credits with asCreditItem.
	/// Done goes back to the order's screen with the last line changed.
	/// </summary>
	[Activity(Label = "@string/productCatalog", MainLauncher = false, LaunchMode = Android.Content.PM.LaunchMode.SingleTop)]
	public class ProductCatalogActivity : ElmetroActivity
	{
		Order order;
		bool asCreditItem;
		List<Product> products;
		ListView listView;
		/// <summary>
		/// The line most recently changed; it is null after a delete, and GoBackToOrder sends 0 in
		/// that case.
		/// </summary>
		OrderDetail lastDetail;

		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);

			// An id that matches no order sends the user back to the main screen.
			order = Order.Find(Convert.ToInt32(Intent.Extras.Get("orderId").ToString()));
			if (order == null)
			{
				Logger.CreateLog("ProductCatalogActivity without order");
				GoBackToMainActivity();
				return;
			}

			// Numeric extras may arrive as int or string, so each is read through ToString. A flag
			// counts as set only above zero, and a missing CategoryId or fromScannerIdIntent means
			// 0, which applies no filter.
			asCreditItem = Intent.Extras.Get("asCreditItem") != null && Convert.ToInt32(Intent.Extras.Get("asCreditItem").ToString()) > 0;
			int categoryId = Intent.Extras.Get("CategoryId") != null ? Convert.ToInt32(Intent.Extras.Get("CategoryId").ToString()) : 0;
			int scannedId = Intent.Extras.Get("fromScannerIdIntent") != null ? Convert.ToInt32(Intent.Extras.Get("fromScannerIdIntent").ToString()) : 0;
			string search = Intent.GetStringExtra("productSearch");
			bool isUpc = Intent.Extras.Get("isUPC") != null && Convert.ToInt32(Intent.Extras.Get("isUPC").ToString()) > 0;

			// Load orders list every product whose CategoryId is not 0, limited to the given
			// category when there is one and sorted by name. Other orders take the list Product
			// builds for the order and the credit mode.
			if (order.OrderType == OrderType.Load)
				products = Product.Products.Where(x => x.CategoryId != 0 && (categoryId == 0 || x.CategoryId == categoryId)).OrderBy(x => x.Name).ToList();
			else
				products = Product.GetProductListForOrder(order, asCreditItem, categoryId);

			// A scanned product takes precedence over a search. A UPC search needs an exact match,
			// and a text search uses MatchInName.
			if (scannedId > 0)
				products = products.Where(x => x.ProductId == scannedId).ToList();
			else if (!string.IsNullOrEmpty(search))
				products = isUpc ? products.Where(x => x.Upc == search).ToList() : products.Where(x => x.MatchInName(search)).ToList();

			SetContentView(Resource.Layout.productcatalogimageactivitylayout);

			listView = FindViewById<ListView>(Resource.Id.ProductCatalogImageActivityLayoutSearchList);
			// Rows are built from products in order, so the position picks the product.
			listView.ItemClick += (sender, e) => SetQty(products[e.Position]);
			FindViewById<Button>(Resource.Id.ProductCatalogImageActivityLayoutAdd).Click += (sender, e) => GoBackToOrder();

			RefreshList();
		}

		/// <summary>
		/// A matching line has the same product and credit mode and is not damaged, so damaged
		/// lines of the same product are never edited here.
		/// </summary>
		OrderDetail FindDetail(Product product)
		{
			return order.Details.FirstOrDefault(x => x.Product == product && x.IsCredit == asCreditItem && !x.Damaged);
		}

		void RefreshList()
		{
			listView.Adapter = new ArrayAdapter<string>(this, Android.Resource.Layout.SimpleListItem1, products.Select(x =>
			{
				var detail = FindDetail(x);
				// Each row shows the name and the inventory rounded to Config.Round decimals. It
				// adds the price except on load orders, and the quantity when the order already
				// has a line for the product.
				return x.Name + "  " + GetString(Resource.String.onHandData) + Math.Round(x.GetInventory(order.AsPresale), Config.Round)
					+ (order.OrderType == OrderType.Load ? string.Empty : "  " + Product.GetPriceForProduct(x, order, asCreditItem).ToString("C"))
					+ (detail != null ? "  " + GetString(Resource.String.qtyData) + detail.Qty : string.Empty);
			}).ToList());
		}

		void SetQty(Product product)
		{
			// A locked order opens no dialog.
			if (order.Locked())
				return;

			var detail = FindDetail(product);
			var edit = new EditText(this);
			edit.InputType = InputTypes.ClassNumber | InputTypes.NumberFlagDecimal;
			edit.Text = detail != null ? detail.Qty.ToString(CultureInfo.CurrentCulture) : string.Empty;

			var builder = new AlertDialog.Builder(this);
			builder.SetTitle(product.Name);
			builder.SetMessage(GetString(Resource.String.qty));
			builder.SetView(edit);
			builder.SetPositiveButton(GetString(Resource.String.ok), (sender, e) =>
			{
				float qty;
				// Zero is accepted and removes an existing line; negative numbers and text that
				// does not parse are rejected.
				if (!float.TryParse(edit.Text, NumberStyles.Any, CultureInfo.CurrentCulture, out qty) || qty < 0)
				{
					this.DisplayDialog(GetString(Resource.String.alert), GetString(Resource.String.only_numbers));
					return;
				}

				if (detail != null)
				{
					// UpdateInventory is called with 1 on the line as it was before the change,
					// and again without it on the line after the change.
					order.UpdateInventory(detail, 1);
					if (qty == 0)
					{
						order.DeleteDetail(detail);
						detail = null;
					}
					else
						detail.Qty = qty;
				}
				else if (qty > 0)
				{
					// A new line takes the price for this order and credit mode, and ExpectedPrice
					// starts at that same price.
					detail = new OrderDetail(product, qty, order);
					detail.IsCredit = asCreditItem;
					detail.Price = Product.GetPriceForProduct(product, order, asCreditItem);
					detail.ExpectedPrice = detail.Price;
					order.AddDetail(detail);
				}

				order.UpdateInventory(detail);
				order.Save();
				// After a delete this stores null, so the order screen gets 0 as the last line.
				lastDetail = detail;
				RefreshList();
			});
			builder.SetNegativeButton(GetString(Resource.String.cancel), (sender, e) => { });
			builder.Create().Show();
		}

		void GoBackToOrder()
		{
			Type type;
			// Load orders return to the load template and credit items to the credit section. Any
			// other order goes to the activity that ActivityProvider creates for
			// "OrderDetailsActivity".
			if (order.OrderType == OrderType.Load)
				type = typeof(NewLoadOrderTemplateActivity);
			else if (asCreditItem)
				type = typeof(CreditSectionActivity);
			else
				type = DataAccess.ActivityProvider.CreateActivity("OrderDetailsActivity").GetType();

			// The saved activity states above the target screen are dropped, and ClearTop brings
			// back the target screen with the order id and the last line.
			ActivityState.RemoveStatesUntilGetType(type.FullName);
			var intent = new Intent(this, type);
			intent.AddFlags(ActivityFlags.ClearTop);
			intent.PutExtra("orderId", order.OrderId);
			intent.PutExtra("lastDetail", lastDetail != null ? lastDetail.OrderDetailId : 0);
			StartActivity(intent);
			Finish();
		}
	}
}
