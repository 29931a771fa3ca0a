using System;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Widget;
using DrameTia;

namespace CalbeRix
{
	/// <summary>
	/// The truck's inventory menu: accept the load, transfer on or off the truck, view and print the inventory, and
	/// its summary. With the extra acceptLoad the load to accept opens at once.
	/// </summary>
	[Activity(Label = "@string/inventory", MainLauncher = false, LaunchMode = Android.Content.PM.LaunchMode.SingleTop)]
	public class InventoryMainActivity : ElmetroActivity
	{
		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);

			SetContentView(Resource.Layout.inventorymainactivitylayout);

			FindViewById<Button>(Resource.Id.InventoryMainActivityAcceptLoad).Click += (sender, e) => Open(typeof(ReceiveLoadActivity));
			FindViewById<Button>(Resource.Id.InventoryMainActivityTransferOn).Click += (sender, e) => Transfer("transferOn");
			FindViewById<Button>(Resource.Id.InventoryMainActivityTransferOff).Click += (sender, e) => Transfer("transferOff");
			FindViewById<Button>(Resource.Id.InventoryMainActivityViewPrintInventory).Click += (sender, e) => Open(typeof(ViewPrintInventoryActivity));
			FindViewById<Button>(Resource.Id.InventoryMainActivityCheckInventory).Click += (sender, e) =>
			{
				// the summary's sales and returns, counted from the orders as the settlement counts them
				Product.AdjustValuesFromOrder(false);
				Open(typeof(CurrentInventorySummaryActivity));
			};

			if (Intent.Extras != null && Intent.Extras.Get("acceptLoad") != null && Convert.ToInt32(Intent.Extras.Get("acceptLoad").ToString()) > 0)
				Open(typeof(ReceiveLoadActivity));
		}

		void Open(Type activity)
		{
			RecordGAEvent(activity.Name + " button");
			StartActivity(new Intent(this, activity));
		}

		void Transfer(string action)
		{
			RecordGAEvent(action + " button");
			var intent = new Intent(this, Config.LoadLotInTransfer ? typeof(TransferOnOffActivity) : typeof(NewTransferActivity));
			intent.PutExtra("action", action);
			StartActivity(intent);
		}
	}
}
