/*
 * Opens the camera scanner for one order, turns the scanned code into a product and adds one unit
 * of it to the order. It then returns to the order's screen with the changed line identified.
 * OnCreate loads the order from the orderId extra and starts Scan. Scan finds the product, calls
 * AddToOrder, and opens the credit screen or the details screen depending on the order type. Every
 * failure path ends the activity, either directly or from a dialog's callback.
 */
using System;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using DrameTia;
using ZXing.Mobile;

using Android.Support.V7.App;

namespace CalbeRix
{
    [Activity(Label = "Barcode Reader", Theme = "@style/AppTheme")]
    public class BarcodeReaderActivity : AppCompatActivity
    {
        const string orderIdIntent = "orderId";

        Order order;
        bool credit;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            int orderId = 0;
            if (Intent.Extras != null && Intent.Extras.Get(orderIdIntent) != null)
                orderId = Convert.ToInt32(Intent.Extras.Get(orderIdIntent).ToString());

            order = Order.Orders.FirstOrDefault(x => x.OrderId == orderId);
            if (order == null)
            {
                Logger.CreateLog("Not found order in Barcode Reader");
                Finish();
                return;
            }

            // Return orders are treated like credits: lines are matched and added with IsCredit
            // set, inventory is not checked, and the credit screen is opened afterwards.
            credit = order.OrderType == OrderType.Credit || order.OrderType == OrderType.Return;
            Scan();
        }

        async void Scan()
        {
            var scanner = new MobileBarcodeScanner();
            var result = await scanner.Scan();

            // the camera was closed without a code
            if (result == null)
            {
                Finish();
                return;
            }

            var product = this.FindScannedProduct(result.Text, order);
            if (product == null)
            {
                this.DisplayDialog(GetString(Resource.String.atention), GetString(Resource.String.noproductsfound), (sender, e) => Finish());
                return;
            }

            var detail = AddToOrder(product);
            // AddToOrder has already shown a dialog whose callback finishes the activity, so
            // nothing more is done here.
            if (detail == null)
                return;

            // back to the order's screen, which shows the line
            var type = DataAccess.ActivityProvider.CreateActivity(credit ? "OrderCreditActivity" : "OrderDetailsActivity", order.Client).GetType();
            var intent = new Intent(this, type);
            ActivityState.RemoveStatesUntilGetType(type.FullName);
            intent.AddFlags(ActivityFlags.ClearTop);
            intent.PutExtra(orderIdIntent, order.OrderId);
            intent.PutExtra("lastDetail", detail.OrderDetailId);
            StartActivity(intent);
        }

        // one more of the product in its default unit, as a scan in the order screen adds it (a credit's line is a credit)
        OrderDetail AddToOrder(Product product)
        {
            // neededQty is counted in base units: a default unit with conversion 12 needs 12 in
            // inventory, and without a default unit it is 1.
            UnitOfMeasure defaultUoM = product.UnitOfMeasures.FirstOrDefault(x => x.IsDefault);
            float neededQty = 1;
            if (defaultUoM != null)
                neededQty *= defaultUoM.Conversion;

            // Only non-credit lines are checked against inventory; a credit or return line is
            // added regardless of stock.
            if (!credit && product.GetInventory(order.AsPresale, true) < neededQty)
            {
                this.DisplayDialog(GetString(Resource.String.atention), GetString(Resource.String.notinventofitem) + product.Name, (sender, e) => Finish());
                return null;
            }

            // Lines are matched on both product and credit flag, so one product can have a sale
            // line and a credit line in the same order.
            OrderDetail detail = order.Details.FirstOrDefault(x => x.Product.ProductId == product.ProductId && x.IsCredit == credit);
            if (detail == null)
            {
                detail = new OrderDetail(product, 0, order);
                detail.UnitOfMeasure = defaultUoM;
                detail.IsCredit = credit;
                // The price is multiplied by the unit's conversion, so a price of 2 with
                // conversion 12 gives 24 per default unit.
                detail.ExpectedPrice = Product.GetPriceForProduct(product, order, detail.IsCredit, detail.Damaged, true);
                if (defaultUoM != null)
                    detail.ExpectedPrice *= defaultUoM.Conversion;
                detail.Price = detail.ExpectedPrice;
                order.AddDetail(detail);
            }
            else
            {
                // For an existing line, inventory is updated with 1 before the quantity changes
                // and with -1 after it; a new line only gets the -1 call.
                order.UpdateInventory(detail, 1);
            }

            float increment = 1;
            // Keeps the added amount equal to one default unit when the existing line uses another
            // unit. For example, default conversion 12 over line conversion 6 adds 2 of the line's
            // unit.
            if (detail.UnitOfMeasure != null && defaultUoM != null && detail.UnitOfMeasure.Id != defaultUoM.Id)
                increment = defaultUoM.Conversion / detail.UnitOfMeasure.Conversion;

            detail.Qty += increment;
            order.UpdateInventory(detail, -1);
            order.Save();
            return detail;
        }
    }
}
