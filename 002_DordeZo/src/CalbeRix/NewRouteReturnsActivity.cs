/*
 * Builds the end-of-day route return per product and lot, then writes it into the truck inventory.
 * CreateLines merges credit lines from non-voided orders with the lots the truck still holds. The
 * result is grouped by product for the list. The detail screen receives a group through a static
 * field and edits those same line objects, so the list is rebuilt when it returns. Save applies
 * every line, saves the inventory once, and reports through the result whether every truck lot is
 * now at zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Widget;
using DrameTia;

namespace CalbeRix
{
	/// <summary>
	/// The route return of the end of the day: for each product, what came back on credits (returns and dumps) and what
	/// leaves the truck (unload, damaged in the truck), lot by lot in NewRouteReturnDetailsActivity. Save puts it in
	/// the truck's inventory; the result says (emptyTruckOptionIntent) whether the truck is left empty.
	/// </summary>
	[Activity(Label = "@string/routeReturns", MainLauncher = false, LaunchMode = Android.Content.PM.LaunchMode.SingleTop)]
	public class NewRouteReturnsActivity : ElmetroActivity
	{
		List<RRGroupedLine> groups;
		ListView listView;

		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);

			SetContentView(Resource.Layout.routereturnsactivitylayout);

			groups = CreateLines().GroupBy(x => x.Product).Select(x => new RRGroupedLine { Product = x.Key, Details = x.ToList() })
				.OrderBy(x => x.Product.Name).ToList();

			listView = FindViewById<ListView>(Resource.Id.RouteReturnsActivityLayoutProductList);
			listView.ItemClick += ListView_ItemClick;
			FindViewById<Button>(Resource.Id.RouteReturnsActivityLayoutSave).Click += Save_Click;

			RefreshList();
		}

		// the credits taken per product and lot, and the lots the truck still has
		List<RouteReturnLine> CreateLines()
		{
			var lines = new List<RouteReturnLine>();
			foreach (var od in Order.Orders.Where(x => !x.Voided).SelectMany(x => x.Details).Where(x => x.IsCredit))
			{
				// Products with CategoryId 0 and no requested load inventory are left out here and
				// in the truck pass below.
				if (od.Product.CategoryId == 0 && od.Product.RequestedLoadInventory == 0)
					continue;

				// Lines are keyed by product id and lot; a missing lot counts as "".
				var line = lines.FirstOrDefault(x => x.Product.ProductId == od.Product.ProductId && x.Lot == (od.Lot ?? ""));
				if (line == null)
				{
					line = new RouteReturnLine { Product = od.Product, Lot = od.Lot ?? "", Expiration = od.LotExpiration };
					lines.Add(line);
				}

				// Quantities are converted to base units: 2 of a unit with Conversion 12 count as
				// 24.
				float qty = od.Qty * (od.UnitOfMeasure != null ? od.UnitOfMeasure.Conversion : 1);
				if (od.Damaged)
					line.Dumps += qty;
				else
					line.Returns += qty;
			}

			foreach (var product in Product.Products.Where(x => x.CategoryId != 0 || x.RequestedLoadInventory != 0))
			{
				foreach (var lot in product.ProductInv.TruckInventories.Where(x => x.CurrentQty > 0))
				{
					var line = lines.FirstOrDefault(x => x.Product.ProductId == product.ProductId && x.Lot == lot.Lot);
					if (line == null)
					{
						line = new RouteReturnLine { Product = product, Lot = lot.Lot, Expiration = lot.Expiration };
						lines.Add(line);
					}

					// With EmptyTruckAtEndOfDay set, the whole remaining lot is unloaded: a lot
					// with 5 left gets Unload 5.
					if (Config.EmptyTruckAtEndOfDay)
						line.Unload = lot.CurrentQty;
				}
			}

			return lines;
		}

		void RefreshList()
		{
			listView.Adapter = new ArrayAdapter<string>(this, Android.Resource.Layout.SimpleListItem1, groups.Select(x => x.Product.Name
				+ "  " + GetString(Resource.String.returns) + ": " + Math.Round(x.Details.Sum(y => y.Returns), Config.Round)
				+ "  " + GetString(Resource.String.dump) + ": " + Math.Round(x.Details.Sum(y => y.Dumps), Config.Round)
				+ "  " + GetString(Resource.String.unload) + ": " + Math.Round(x.Details.Sum(y => y.Unload), Config.Round)).ToList());
		}

		void ListView_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
		{
			// The group is handed over through a static field, not the intent; the detail screen
			// changes these same line objects.
			NewRouteReturnDetailsActivity.line = groups[e.Position];
			StartActivityForResult(new Intent(this, typeof(NewRouteReturnDetailsActivity)), 1);
		}

		protected override void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
		{
			base.OnActivityResult(requestCode, resultCode, data);
			// Rebuilt whatever the result code, since edits are made in place on the shared lines.
			RefreshList();
		}

		void Save_Click(object sender, EventArgs e)
		{
			RecordGAEvent("Save route returns button");

			foreach (var line in groups.SelectMany(x => x.Details))
			{
				line.Product.SetOnCreditDump(line.Dumps, line.Lot, line.Expiration);
				line.Product.SetOnCreditReturn(line.Returns, line.Lot, line.Expiration);
				line.Product.SetUnloadInventory(line.Unload, line.Lot, line.Expiration);
				line.Product.ProductInv.GetLot(line.Lot, line.Expiration).DamagedInTruck = line.DamagedInTruck;
				// The lot's new current quantity is its inventory minus what is unloaded and what
				// is damaged in the truck: 10 − 4 − 1 leaves 5.
				line.Product.SetCurrentInventory(line.Product.GetInventory(line.Lot) - line.Unload - line.DamagedInTruck, line.Lot, line.Expiration);
			}

			DataAccessEx.SaveInventory();

			// True only when every lot of every product is at zero or below. With no products at
			// all it is also true.
			bool emptyTruck = Product.Products.All(x => x.ProductInv.TruckInventories.All(y => y.CurrentQty <= 0));
			var result = new Intent();
			result.PutExtra("emptyTruckOptionIntent", emptyTruck ? 1 : 0);
			SetResult(Result.Ok, result);
			Finish();
		}
	}
}
