using System;
using Android.Content;
using DrameTia;

namespace CalbeRix
{
	/// <summary>
	/// Asks the DEX software (VersatileDEX) to renew its licence, at the end of the day, after everything was sent.
	/// The DEX software checks the licence with its maker; the app only asks.
	/// </summary>
	public static class Refresh
	{
		public const string DexPackage = "com.vms.android.VersatileDEX";
		public const string RefreshLicenseAction = "com.vms.android.VersatileDEX.ACTION_REFRESH_LICENSE";

		public static void RefreshDexLicense(Context context)
		{
			var intent = new Intent(RefreshLicenseAction);
			intent.SetPackage(DexPackage);
			intent.PutExtra("salesmanId", Config.SalesmanId);
			intent.PutExtra("deviceId", Config.DeviceId);
			context.SendBroadcast(intent);

			Logger.CreateLog("DEX license refresh asked");
		}
	}
}
