/*
 * Edits the lines of one product within one order, split by kind. A line can be a sale, a damaged
 * credit or a good credit. Each line has a quantity, a weight when the product is sold by weight,
 * and a lot when the product uses lots. Every change adjusts inventory through the order, saves
 * the order and rebuilds the list. Done and Back return to the order's template with ClearTop and
 * pass along the id of the last line shown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using DrameTia;

namespace CalbeRix
{
	/// <summary>
	/// The lines of one product of an order that is sold by weight or by lot (extras orderId, productIdIntent,
	/// itemTypeIntent: 0 sale, 1 damaged credit, 2 good credit): each line has its quantity, weight and lot. Done goes back
	/// to the order's template (the credit template when fromCreditTemplateIntent is 1).
	/// </summary>
	[Activity(Label = "@string/addSalesItems", MainLauncher = false, LaunchMode = Android.Content.PM.LaunchMode.SingleTop)]
	public class NewOrdertemplateDetailsActivity : ElmetroActivity
	{
		Order order;
		Product product;
		bool isCredit;
		bool damaged;
		bool fromCreditTemplate;
		ListView listView;
		List<OrderDetail> lines;

		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);

			// The orderId and productIdIntent extras must be present; only itemTypeIntent may be
			// missing, and it then means a sale.
			order = Order.Find(Convert.ToInt32(Intent.Extras.Get("orderId").ToString()));
			product = Product.Find(Convert.ToInt32(Intent.Extras.Get("productIdIntent").ToString()));
			int itemType = Intent.Extras.Get("itemTypeIntent") != null ? Convert.ToInt32(Intent.Extras.Get("itemTypeIntent").ToString()) : 0;
			isCredit = itemType > 0;
			damaged = itemType == 1;
			// Read as a string extra, so only the string "1" selects the credit template.
			fromCreditTemplate = Intent.GetStringExtra("fromCreditTemplateIntent") == "1";

			if (order == null || product == null)
			{
				Logger.CreateLog("NewOrdertemplateDetailsActivity without order or product");
				Finish();
				return;
			}

			SetContentView(Resource.Layout.newTemplateDetailsLayout);

			FindViewById<TextView>(Resource.Id.productNameTV).Text = product.Name;
			listView = FindViewById<ListView>(Resource.Id.listView);
			listView.ItemClick += (sender, e) => EditLine(lines[e.Position]);
			var addButton = FindViewById<Button>(Resource.Id.addRowButton);
			addButton.Click += (sender, e) => EditLine(null);
			// A locked order cannot take new lines. EditLine also returns early on a locked order,
			// so taps on existing lines do nothing either.
			addButton.Enabled = !order.Locked();
			FindViewById<Button>(Resource.Id.doneButton).Click += (sender, e) => GoBackToTemplate();

			RefreshList();
		}

		void RefreshList()
		{
			// For credits the damaged flag must match too; for sales, Damaged is not checked.
			lines = order.Details.Where(x => x.Product == product && x.IsCredit == isCredit && (!isCredit || x.Damaged == damaged)).ToList();
			listView.Adapter = new ArrayAdapter<string>(this, Android.Resource.Layout.SimpleListItem1, lines.Select(x => GetString(Resource.String.qtyData) + x.Qty
				+ (product.SoldByWeight ? "  " + GetString(Resource.String.weightData) + x.Weight : string.Empty)
				+ (string.IsNullOrEmpty(x.Lot) ? string.Empty : "  " + GetString(Resource.String.lot) + x.Lot)
				+ "  " + x.Price.ToString("C")).ToList());
		}

		// a new line when null; Delete takes the line out of the order
		void EditLine(OrderDetail detail)
		{
			if (order.Locked())
				return;

			var view = LayoutInflater.Inflate(Resource.Layout.newTemplateDetailsAddDialog, null);
			var qty = view.FindViewById<EditText>(Resource.Id.qtyEditText);
			var weight = view.FindViewById<EditText>(Resource.Id.idWeightEditText);
			var lot = view.FindViewById<EditText>(Resource.Id.lotEditText);
			weight.Visibility = product.SoldByWeight ? ViewStates.Visible : ViewStates.Gone;
			lot.Visibility = product.UseLot || product.UseLotAsReference ? ViewStates.Visible : ViewStates.Gone;
			if (detail != null)
			{
				qty.Text = detail.Qty.ToString(CultureInfo.CurrentCulture);
				weight.Text = detail.Weight.ToString(CultureInfo.CurrentCulture);
				lot.Text = detail.Lot;
			}

			var builder = new AlertDialog.Builder(this);
			builder.SetTitle(product.Name);
			builder.SetView(view);
			builder.SetPositiveButton(GetString(Resource.String.ok), (sender, e) =>
			{
				float q, w = 0;
				// The quantity must parse and be above zero. Weight is parsed only for products
				// sold by weight; otherwise the weight becomes the quantity, so qty 3 stores
				// weight 3.
				if (!float.TryParse(qty.Text, NumberStyles.Any, CultureInfo.CurrentCulture, out q) || q <= 0
					|| (product.SoldByWeight && !float.TryParse(weight.Text, NumberStyles.Any, CultureInfo.CurrentCulture, out w)))
				{
					this.DisplayDialog(GetString(Resource.String.alert), GetString(Resource.String.only_numbers));
					return;
				}

				if (detail == null)
				{
					// A new line starts at quantity 0 and takes its price from the product, the
					// order and the credit kind. ExpectedPrice copies that price.
					detail = new OrderDetail(product, 0, order);
					detail.IsCredit = isCredit;
					detail.Damaged = damaged;
					detail.Price = Product.GetPriceForProduct(product, order, isCredit, damaged);
					detail.ExpectedPrice = detail.Price;
					order.AddDetail(detail);
				}
				else
					order.UpdateInventory(detail, 1);

				detail.Qty = q;
				detail.Weight = product.SoldByWeight ? w : q;
				detail.Lot = lot.Text;
				order.UpdateInventory(detail);
				order.Save();
				RefreshList();
			});
			if (detail != null)
				builder.SetNeutralButton(GetString(Resource.String.delete), (sender, e) =>
				{
					// Offered only for an existing line; the line is removed from the order and
					// the order is saved.
					order.DeleteDetail(detail, true);
					order.Save();
					RefreshList();
				});
			builder.SetNegativeButton(GetString(Resource.String.cancel), (sender, e) => { });
			builder.Create().Show();
		}

		public override bool OnKeyDown(Keycode keyCode, KeyEvent e)
		{
			if (keyCode == Keycode.Back)
			{
				GoBackToTemplate();
				// Back goes to the template the same way Done does and consumes the key.
				return true;
			}

			return base.OnKeyDown(keyCode, e);
		}

		void GoBackToTemplate()
		{
			var template = fromCreditTemplate ? typeof(NewCreditTemplateActivity) : typeof(NewOrderTemplateActivity);
			// Drops the saved activity states back to the template's entry before reopening it.
			ActivityState.RemoveStatesUntilGetType(template.FullName);

			var intent = new Intent(this, template);
			intent.AddFlags(ActivityFlags.ClearTop);
			intent.PutExtra("orderId", order.OrderId);
			// lines is the list as last rebuilt, so lastDetail is the final line shown, if any.
			if (lines.Count > 0)
				intent.PutExtra("lastDetail", lines.Last().OrderDetailId);
			StartActivity(intent);
			Finish();
		}
	}
}
