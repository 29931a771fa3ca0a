/*
 * Shows one product's details and its price for a client in a chosen unit of measure. OnCreate
 * looks up the product and the client from the intent, picks the unit of measure and multiplies
 * the client price by the unit's conversion. It then fills the labels and the list of extra
 * properties; a product that is not found closes the screen.
 */
using System;
using System.Linq;
using Android.App;
using Android.OS;
using Android.Widget;
using DrameTia;

namespace CalbeRix
{
	/// <summary>
	/// A product's details (extra productId): code, UPC, packaging, what the truck has, the price for the client (extra
	/// clientId) in the unit of measure chosen on the screen that opened it (extra selectedUoMPosition or selectedUoM),
	/// and its extra properties.
	/// </summary>
	[Activity(Label = "@string/productDetails", MainLauncher = false, LaunchMode = Android.Content.PM.LaunchMode.SingleTop)]
	public class ProductDetailsActivity : ElmetroActivity
	{
		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);

			var product = Product.Find(Intent.GetIntExtra("productId", 0), true);
			if (product == null)
			{
				Logger.CreateLog("ProductDetailsActivity without product");
				Finish();
				return;
			}

			var client = Client.Find(Intent.GetIntExtra("clientId", 0));

			var uoms = product.UnitOfMeasures;
			// The position extra is used when it falls within the product's units. Otherwise the
			// unit is matched by the selectedUoM name, and when neither matches the base price is
			// shown with no unit name.
			int uomPosition = Intent.GetIntExtra("selectedUoMPosition", -1);
			string uomName = Intent.GetStringExtra("selectedUoM");
			var uom = uomPosition >= 0 && uomPosition < uoms.Count ? uoms[uomPosition] : uoms.FirstOrDefault(x => x.Name == uomName);

			double price = Product.GetPriceForProduct(product, client);
			// Example: a price of 2.00 with a unit whose Conversion is 12 shows 24.00 followed by
			// the unit's name.
			if (uom != null)
				price *= uom.Conversion;

			SetContentView(Resource.Layout.productdetailsactivitylayout);

			FindViewById<TextView>(Resource.Id.ProductDetailsName).Text = product.Name;
			FindViewById<TextView>(Resource.Id.ProductDetailsCode).Text = product.Code;
			FindViewById<TextView>(Resource.Id.ProductDetailsUPC).Text = GetString(Resource.String.upcData) + product.Upc;
			FindViewById<TextView>(Resource.Id.ProductDetailsPackaging).Text = GetString(Resource.String.packagingData) + product.Package;
			// On hand shows CurrentInventory rounded to Config.Round decimals.
			FindViewById<TextView>(Resource.Id.ProductDetailsOnHand).Text = GetString(Resource.String.onHandData) + Math.Round(product.CurrentInventory, Config.Round);
			FindViewById<TextView>(Resource.Id.ProductDetailsUnitPrice).Text = GetString(Resource.String.unitPriceData) + price.ToString("C") + (uom != null ? " " + uom.Name : string.Empty);
			FindViewById<ListView>(Resource.Id.ProductDetailsExtraPropertiesList).Adapter = new ArrayAdapter<string>(this, Android.Resource.Layout.SimpleListItem1,
				product.ExtraProperties.Select(x => x.Item1 + ": " + x.Item2).ToList());
		}
	}
}
