/*
 * Lets the user type who signs one or more orders and stores that name on each of them. OnCreate
 * matches the ids in the ordersId extra against Order.Orders and pre-fills the name from the first
 * order found. SaveButton_Click then writes the trimmed name and one shared GUID to every selected
 * order and saves each one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Android.App;
using Android.OS;
using Android.Widget;
using DrameTia;

namespace CalbeRix
{
	/// <summary>
	/// The customer signs the orders of the extra ordersId (their ids, split by commas): the name of who signs is kept
	/// in each order (SignatureName, SignatureUniqueId), which the printed and PDF documents show.
	/// </summary>
	[Activity(Label = "@string/addSignature", MainLauncher = false, LaunchMode = Android.Content.PM.LaunchMode.SingleTop)]
	public class OrderSignatureActivity : ElmetroActivity
	{
		const string ordersIdIntent = "ordersId";

		List<Order> orders;
		EditText signatureName;

		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);

			// A missing extra gives one empty id, which matches no order, so the screen closes
			// below. Ids are compared as invariant-culture strings, so "12,15" selects orders 12
			// and 15 and nothing else.
			var ids = (Intent.GetStringExtra(ordersIdIntent) ?? string.Empty).Split(',');
			orders = Order.Orders.Where(x => ids.Contains(x.OrderId.ToString(CultureInfo.InvariantCulture))).ToList();
			if (orders.Count == 0)
			{
				Logger.CreateLog("OrderSignatureActivity without orders");
				Finish();
				return;
			}

			SetContentView(Resource.Layout.ordersignaturelayout);

			signatureName = FindViewById<EditText>(Resource.Id.OrderSignatureLayoutSignatureName);
			// Only the first order's name is shown, even when the orders were signed apart.
			signatureName.Text = orders[0].SignatureName;

			FindViewById<Button>(Resource.Id.OrderSignatureLayoutClearButton).Click += (sender, e) => signatureName.Text = string.Empty;
			FindViewById<Button>(Resource.Id.OrderSignatureLayoutSaveButton).Click += SaveButton_Click;
		}

		void SaveButton_Click(object sender, EventArgs e)
		{
			RecordGAEvent("Save signature button");

			if (string.IsNullOrWhiteSpace(signatureName.Text))
			{
				this.DisplayDialog(GetString(Resource.String.alert), GetString(Resource.String.nameRequired));
				return;
			}

			// One id for the whole batch ties these orders to the same signature; "N" formats it
			// as 32 hex digits without dashes.
			string uniqueId = Guid.NewGuid().ToString("N");
			foreach (var order in orders)
			{
				// Names made only of whitespace were rejected above, so the stored name is never
				// empty.
				order.SignatureName = signatureName.Text.Trim();
				order.SignatureUniqueId = uniqueId;
				order.Save();
			}

			Finish();
		}
	}
}
