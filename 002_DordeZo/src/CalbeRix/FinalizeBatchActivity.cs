/*
 * Lists the orders whose ids arrive in the ordersId extra and offers four steps on them. OnCreate
 * turns the comma-separated ids into the orders list once. Signature and Payment pass the same id
 * string on to their screens. Print and Done both work on that shared list: Print sends every
 * order to the current printer, and Done finishes the orders and closes the screen.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Widget;
using DrameTia;

namespace CalbeRix
{
	/// <summary>
	/// The last step of the orders of a stop chosen on BatchActivity (extra ordersId, their ids split by commas):
	/// the customer signs them, pays them, they are printed, and Done finishes them.
	/// </summary>
	[Activity(Label = "@string/finalizeBatch", MainLauncher = false, LaunchMode = Android.Content.PM.LaunchMode.SingleTop)]
	public class FinalizeBatchActivity : ElmetroActivity
	{
		const string ordersIdIntent = "ordersId";

		string ordersId;
		List<Order> orders;

		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);

			// A missing extra becomes an empty string, which splits into a single empty id that
			// matches no order, so the list stays empty. Ids are compared as invariant text
			// without trimming: "12,15" finds orders 12 and 15, but "12, 15" misses 15.
			ordersId = Intent.GetStringExtra(ordersIdIntent) ?? string.Empty;
			var ids = ordersId.Split(',');
			orders = Order.Orders.Where(x => ids.Contains(x.OrderId.ToString(CultureInfo.InvariantCulture))).ToList();

			SetContentView(Resource.Layout.finalizebatchlayout);

			FindViewById<ListView>(Resource.Id.listView).Adapter = new ArrayAdapter<string>(this, Android.Resource.Layout.SimpleListItem1,
				orders.Select(x => x.Client.ClientName + " " + x.PrintedOrderId + " " + x.OrderTotalCost().ToString("C")).ToList());

			FindViewById<Button>(Resource.Id.finalizeactivitylayoutSignature).Click += Signature_Click;
			FindViewById<Button>(Resource.Id.finalizeactivitylayoutPayment).Click += Payment_Click;
			FindViewById<Button>(Resource.Id.finalizeactivitylayoutPrint).Click += Print_Click;
			FindViewById<Button>(Resource.Id.finalizeactivitylayoutDone).Click += Done_Click;
		}

		void Signature_Click(object sender, EventArgs e)
		{
			RecordGAEvent("Signature button");
			var intent = new Intent(this, typeof(OrderSignatureActivity));
			intent.PutExtra(ordersIdIntent, ordersId);
			StartActivity(intent);
		}

		void Payment_Click(object sender, EventArgs e)
		{
			RecordGAEvent("Payment button");
			var intent = new Intent(this, typeof(PaymentSetValuesActivity));
			intent.PutExtra(ordersIdIntent, ordersId);
			intent.PutExtra("commingFromFinalize", 1);
			StartActivity(intent);
		}

		void Print_Click(object sender, EventArgs e)
		{
			RecordGAEvent("Print button");
			PrinterProvider.PrintDocument(this, Print, 1);
		}

		/// <summary>
		/// Returns the print_init text when number is below 1 and print_error at the first order
		/// the printer refuses. Once every copy has printed it returns an empty string. With number
		/// 2 and three orders it makes six PrintOrder calls, all orders in turn within each copy.
		/// </summary>
		string Print(int number)
		{
			if (number < 1)
				return GetString(Resource.String.print_init);

			IPrinter printer = PrinterProvider.CurrentPrinter();
			for (int i = 0; i < number; i++)
				foreach (var order in orders)
					if (!printer.PrintOrder(order, !order.Finished))
						return GetString(Resource.String.print_error);

			return string.Empty;
		}

		void Done_Click(object sender, EventArgs e)
		{
			RecordGAEvent("Done button");

			// Voided orders are skipped; each other order is marked finished, stamped with the
			// current time and saved on its own.
			foreach (var order in orders.Where(x => !x.Voided))
			{
				order.Finished = true;
				order.EndDate = DateTime.Now;
				order.Save();
			}

			Finish();
		}
	}
}
