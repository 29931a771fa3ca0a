/*
 * Lists the lines of one order inside a sent package. It finds the package by the path it was
 * given and the order by its id within that package. It then shows one text row per line of the
 * order, and the client's name becomes the title when the client is known.
 */
using System;
using System.Linq;
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Widget;
using DrameTia;

namespace CalbeRix
{
	/// <summary>
	/// The lines of one order of a sent package (extras packagePath and orderId, the order's number in the package).
	/// </summary>
	[Activity(Label = "@string/sentOrdersInPackage", MainLauncher = false, LaunchMode = LaunchMode.SingleTop)]
	public class SentOrdersOrdersListActivity : ListActivity
	{
		protected override void OnCreate(Bundle bundle)
		{
			base.OnCreate(bundle);

			string packagePath = Intent.GetStringExtra("packagePath");
			int orderId = Intent.GetIntExtra("orderId", 0);

			// First throws when no package has the path, or no order has the id; the path
			// comparison ignores case.
			var package = SentOrderPackage.Packages().First(x => string.Equals(x.PackagePath, packagePath, StringComparison.CurrentCultureIgnoreCase));
			var order = package.PackageOrders().First(x => x.OrderId == orderId);

			var client = Client.Find(order.ClientId);
			if (client != null)
				Title = client.ClientName;

			// Each row is the product name, two spaces, the quantity, " x " and the price in
			// currency format, such as "Cola  3 x $1.50"; credit lines get the credit label
			// appended, and a line without a product starts with the spaces.
			ListAdapter = new ArrayAdapter<string>(this, Android.Resource.Layout.SimpleListItem1, package.SentOrderDetails(order)
				.Select(x => (x.Product != null ? x.Product.Name : string.Empty) + "  " + x.Qty + " x " + x.Price.ToString("C") + (x.IsCredit ? " (" + GetString(Resource.String.credit) + ")" : string.Empty))
				.ToList());
		}
	}
}
