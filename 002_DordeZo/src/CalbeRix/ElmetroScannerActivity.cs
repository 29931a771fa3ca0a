using System;
using Android.App;
using Android.Content;
using Android.OS;

namespace CalbeRix
{
	/// <summary>
	/// A screen that reads the barcode scanner. While the screen is in front, each code the scanner decodes
	/// (broadcast with ScanAction, the code in the BarcodeExtra) reaches the screen through OnDecodeData with the code
	/// as sender, or through OnDecodeDataQR with a BarcodeDecoder as sender when the SymbologyExtra says QR.
	/// SetScannerWorking holds the scanner while the screen handles a code, ReleaseScanner lets it read again.
	/// </summary>
	public abstract class ElmetroScannerActivity : ElmetroActivity
	{
		public const string ScanAction = "com.dordezo.SCAN";
		public const string BarcodeExtra = "barcode";
		public const string SymbologyExtra = "symbology";

		// the Socket Mobile Bluetooth scanner, once paired
		public static SocketMobileWorker socketScanner;

		ScanReceiver receiver;
		bool scannerWorking;

		public virtual void OnDecodeData(object sender, EventArgs e)
		{
		}

		public virtual void OnDecodeDataQR(object sender, EventArgs e)
		{
		}

		public void SetScannerWorking()
		{
			scannerWorking = true;
		}

		public void ReleaseScanner()
		{
			scannerWorking = false;
		}

		protected override void OnResume()
		{
			base.OnResume();

			scannerWorking = false;
			if (receiver == null)
			{
				receiver = new ScanReceiver(this);
				RegisterReceiver(receiver, new IntentFilter(ScanAction));
			}
		}

		protected override void OnPause()
		{
			if (receiver != null)
			{
				UnregisterReceiver(receiver);
				receiver = null;
			}

			base.OnPause();
		}

		void Decoded(Intent intent)
		{
			var data = intent.GetStringExtra(BarcodeExtra);
			if (scannerWorking || string.IsNullOrEmpty(data))
				return;

			data = data.Trim();
			if (intent.GetStringExtra(SymbologyExtra) == "QR")
				OnDecodeDataQR(new BarcodeDecoder(data), EventArgs.Empty);
			else
				OnDecodeData(data, EventArgs.Empty);
		}

		class ScanReceiver : BroadcastReceiver
		{
			readonly ElmetroScannerActivity activity;

			public ScanReceiver(ElmetroScannerActivity activity)
			{
				this.activity = activity;
			}

			public override void OnReceive(Context context, Intent intent)
			{
				activity.Decoded(intent);
			}
		}
	}
}
