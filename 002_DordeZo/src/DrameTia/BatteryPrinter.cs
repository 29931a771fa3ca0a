using System;
using System.Globalization;
using System.Linq;

namespace DrameTia
{
	// The end of day of a company that sells batteries and takes the old ones (cores) back as credit.
	public class BatteryPrinter : ZebraFourInchesPrinter1
	{
		// the truck's settlement with the cores picked up for each product sold
		public bool BatteryInventorySettlement(int index, int count)
		{
			var details = Order.Orders.Where(x => !x.Voided).SelectMany(x => x.Details).ToList();
			Func<Product, double> cores = product => details.Where(x => x.Product == product).Sum(x =>
			{
				double qty;
				return double.TryParse(DataAccess.GetSingleUDF("coreQty", x.ExtraFields), NumberStyles.Float, CultureInfo.InvariantCulture, out qty) ? qty : 0;
			});

			var rows = SortDetails.SortedDetails(DataAccess.ExtendedSendTheLeftOverInventory().Where(x => !x.IsEmpty)).ToList();
			return PrintReport("BATTERY SETTLEMENT", string.Format(CultureInfo.InvariantCulture, "Report {0} of {1}", index, count),
				new[] { "PRODUCT", "BEG+LOAD", "SALES", "CORES", "END" },
				rows.Select(x => new[] { x.Product.Name, (x.BegInv + x.LoadOut).ToString(CultureInfo.CurrentCulture), x.Sales.ToString(CultureInfo.CurrentCulture),
					cores(x.Product).ToString(CultureInfo.CurrentCulture), x.EndInventory.ToString(CultureInfo.CurrentCulture) }),
				new[] { "Totals:", string.Empty, rows.Sum(x => x.Sales).ToString(CultureInfo.CurrentCulture), rows.Sum(x => cores(x.Product)).ToString(CultureInfo.CurrentCulture), string.Empty });
		}
	}
}
