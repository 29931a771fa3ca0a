using System;
using System.Linq;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using DordeZo;

namespace DrameTia
{
	// what the order templates do when the salesman enters a quantity for a line
	public static class UtilAdd
	{
		static void Warn(Activity activity, int title, int message)
		{
			var builder = new AlertDialog.Builder(activity);
			builder.SetTitle(activity.GetString(title));
			builder.SetMessage(activity.GetString(message));
			builder.SetPositiveButton(activity.GetString(Resource.String.ok), (sender, e) => { });
			builder.Show();
		}

		// checks the values against the company's rules (lowest price, no free price, lot, inventory on the truck)
		// and gives back the line with them; null, after telling the salesman why, when they can't be taken
		public static OdLine Add(Activity activity, Order order, OdLine line, float qty, double price, UnitOfMeasure uom, string lot, DateTime lotExp,
			string comments, bool freeItem, bool damaged, bool isVendor, bool isDelivery, List<OdLine> allList = null)
		{
			var product = line.Product;
			// The factor turns one unit of the chosen measure into base units. Prices and
			// quantities are compared after this scaling.
			float factor = uom != null ? uom.Conversion : 1;
			bool isCredit = line.IsCredit;
			if (freeItem)
				price = 0;

			// The floor scales with the unit: a lowest price of 5 for a case of 12 is 60. The
			// product's own price for the order is always accepted, even below the floor.
			if (!Config.AnyPriceIsAcceptable && Config.UserCanChangePrices && !isVendor && !isCredit && !freeItem
				&& (order.OrderType == OrderType.Order || order.OrderType == OrderType.Consignment)
				&& price < product.LowestAcceptablePrice * factor && price != Product.GetPriceForProduct(product, order, isCredit, damaged, true) * factor)
			{
				Warn(activity, Resource.String.alert, Resource.String.priceIsLowerTheMinimal);
				return null;
			}

			// A zero price passes only for free items, vendors and credits, or when any price is
			// acceptable.
			if (!freeItem && price == 0 && !Config.AnyPriceIsAcceptable && !isVendor && !isCredit)
			{
				Warn(activity, Resource.String.warning, Resource.String.priceMustBeGreaterThan0);
				return null;
			}

			// The lot is checked here only when it isn't left for finalizing, and only for
			// positive quantities.
			if (Config.LotIsMandatory && !Config.LotIsMandatoryBeforeFinalize && qty > 0 && string.IsNullOrEmpty(lot))
			{
				Warn(activity, Resource.String.warning, Resource.String.lotRequired);
				return null;
			}

			// a delivery brings its goods on the truck already
			if (!order.AsPresale && !isCredit && !isVendor && !isDelivery && !product.SoldByWeight && order.OrderType == OrderType.Order
				&& Config.TrackInventory && !Config.CanGoBelow0)
			{
				// The quantity this line already had saved goes back into what is available. Other
				// unsaved lines of the same product are taken out. For example, 10 on the truck
				// plus 2 saved cases of 6 gives 22. Another new line of 5 leaves 17, so 3 cases
				// (18) are refused.
				float available = product.CurrentInventory;
				if (line.OrderDetail != null)
					available += line.OrderDetail.Qty * (line.OrderDetail.UnitOfMeasure != null ? line.OrderDetail.UnitOfMeasure.Conversion : 1);
				if (allList != null)
				{
					foreach (var other in allList.Where(x => x != line && !x.IsCredit && x.OrderDetail == null && x.Product.ProductId == product.ProductId))
						available -= other.Qty * (other.UoM != null ? other.UoM.Conversion : 1);
				}

				if (available - qty * factor < 0)
				{
					Warn(activity, Resource.String.warning, Resource.String.noInventory);
					return null;
				}
			}

			// A new line is given back, and the line passed in isn't changed.
			return new OdLine
			{
				Product = product,
				OrderDetail = line.OrderDetail,
				Offer = line.Offer,
				IsCredit = isCredit,
				Damaged = damaged,
				Qty = qty,
				Price = price,
				ExpectedPrice = line.ExpectedPrice,
				UoM = uom,
				Lot = lot ?? string.Empty,
				LotExp = lotExp,
				Comments = comments ?? string.Empty,
				FreeItem = freeItem,
				Discount = line.Discount,
				DiscountType = line.DiscountType,
				ReasonId = line.ReasonId,
				Weight = line.Weight,
				IsPriceFromSpecial = line.IsPriceFromSpecial
			};
		}

		// the product becomes a consignment line of the order (at its price and par 0)
		static OrderDetail AddConsignmentDetail(Product product, Order order)
		{
			// An existing non-credit line for the product is reused, so the product is never added
			// twice.
			var detail = order.Details.FirstOrDefault(x => x.Product.ProductId == product.ProductId && !x.IsCredit);
			if (detail != null)
				return detail;

			detail = new OrderDetail(product, 0, order);
			detail.Price = Product.GetPriceForProduct(product, order, false, false, true);
			detail.ExpectedPrice = detail.Price;
			detail.ConsignmentNewPrice = detail.Price;
			detail.ConsignmentSalesItem = false;
			detail.AdjustExtraFieldForConsignment();
			order.AddDetail(detail);
			// The order is saved before the screen shows the line.
			order.Save();
			return detail;
		}

		// adds the line and goes back to the consignment screen, on the line
		public static void AddNewLineInConsignment(Activity activity, Product product, Order order, Type consignmentActivity)
		{
			var detail = AddConsignmentDetail(product, order);

			var intent = new Intent(activity, consignmentActivity);
			// ClearTop brings back the consignment screen already in the stack instead of opening
			// another one on top.
			intent.AddFlags(ActivityFlags.ClearTop);
			intent.PutExtra("ConsignmentOrderIdIntent", order.OrderId);
			intent.PutExtra("lastDetail", detail.OrderDetailId);
			activity.StartActivity(intent);
			activity.Finish();
		}

		// adds the line to the consignment screen that asked for it
		public static void AddNewLineInConsignment(Activity activity, Product product, Order order, Action refresh, Action<OrderDetail> showDetail)
		{
			var detail = AddConsignmentDetail(product, order);
			refresh();
			showDetail(detail);
		}
	}
}
