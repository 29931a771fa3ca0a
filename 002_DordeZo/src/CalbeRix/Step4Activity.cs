/*
 * Shows the phone's Bluetooth address as a Code 128 barcode with the content "#FNI" + address +
 * "#", sized from the screen's horizontal DPI. The address is read by reflection on Android M and
 * later, and from a preference, the adapter, or secure settings on older versions. It is stored in
 * the address field without colons and in upper case. When no address is found, an entry box and a
 * Generate button let the user type one, and the barcode is built from it on click. Next goes to
 * Step5_Activity when the companion app is absent and to Step6Activity otherwise.
 */
using System;
using Android.App;
using Android.Widget;
using Android.OS;
using Android.Graphics;
using Android.Views;
using Android.Bluetooth;
using Java.Lang.Reflect;
using System.Reflection;
using Android.Preferences;
using ZXing;
using DrameTia;
using Android.Content;
using ZXing.Common;
using ZXing.Mobile;

namespace CalbeRix
{	
	[Activity (Label = "@string/setupScanner4", ConfigurationChanges = Android.Content.PM.ConfigChanges.Orientation| Android.Content.PM.ConfigChanges.ScreenSize)]			
	public class Step4Activity : ElmetroActivity
	{
		TextView bluetoothAddress;
		ImageView barcodeImg;
		Bitmap bm;
		Button nextButton;
		LinearLayout checkDigLayout;
		LinearLayout enterAddresslayout;
		EditText enteredAddr;
		Button generateButton;

		protected override void OnCreate (Bundle bundle)
		{
			base.OnCreate (bundle);	

			SetContentView (Resource.Layout.setup_scanner_layout4);		

			//
			// Status view
			//
			bluetoothAddress = FindViewById<TextView> (Resource.Id.bluetox);

			//
			// Barcode view
			//
			barcodeImg = FindViewById<ImageView> (Resource.Id.barcodeImg);

			nextButton = FindViewById<Button> (Resource.Id.nextButton);

			checkDigLayout = FindViewById<LinearLayout>(Resource.Id.checkdigtLayout);

			enterAddresslayout = FindViewById<LinearLayout>(Resource.Id.entertAddressLayout);

			enteredAddr = FindViewById<EditText>(Resource.Id.enteredAddressEdit);

			generateButton = FindViewById<Button>(Resource.Id.generateAddress);

			// The check-digit layout is made visible only when UseUpcCheckDigit is off.
			if (!Config.UseUpcCheckDigit)
			{
				checkDigLayout.Visibility = ViewStates.Visible;
			}

			address = GetBluetoothAddress ();

			if (string.IsNullOrEmpty(address))
			{
				enterAddresslayout.Visibility = ViewStates.Visible;

				generateButton.Click += (object sender, EventArgs e) => 
				{
					// A typed "aa:bb:cc" becomes "AABBCC", the same form GetBluetoothAddress
					// produces.
					address = enteredAddr.Text.Replace(":","");
					address = address.ToUpper();

					bluetoothAddress.Text = GetString (Resource.String.Setup_step3_BT) + " " + address;

					CreateBarcode ();

					if (bm != null){
						barcodeImg.SetImageBitmap (bm);
					}
				};
			}
			else
			{
				bluetoothAddress.Text = GetString (Resource.String.Setup_step3_BT) +" "+address;

				CreateBarcode ();
			}
				
			// When no address was found, CreateBarcode has not run yet, so bm is still null and
			// the image stays empty until Generate is clicked.
			if (bm != null){
				barcodeImg.SetImageBitmap (bm);
			}

			nextButton.Click += new EventHandler (NextClick);
		}

		string address = "";

		string GetBluetoothAddress()
		{
			// An address already held in the field is returned without querying again.
			if (!string.IsNullOrEmpty(address) && address.Length > 0)
				return address;
			
         	string _bdAddress = string.Empty;

			// On API 23 and later, it reads the adapter's private mService field and calls its
			// getAddress method by reflection. Any failure, including a null adapter, leaves the
			// result empty.
			if (Build.VERSION.SdkInt >= BuildVersionCodes.M) {
				BluetoothAdapter bluetoothAdapter = BluetoothAdapter.DefaultAdapter;

				try {

					var adaptorObject = bluetoothAdapter.Class.GetDeclaredField ("mService");
					adaptorObject.Accessible = true;
					var bluetoothService = adaptorObject.Get (bluetoothAdapter);
					if (bluetoothService != null) {
						var token = bluetoothService.Class.GetMethod ("getAddress", new Java.Lang.Class[0]).Invoke(bluetoothService, new Java.Lang.Object[0]);

						if (token != null) {
							_bdAddress = token.ToString ();
							_bdAddress = _bdAddress.Replace (":", "").ToUpper ();
						}
					}


				} catch (Exception) { }
			} 
			else
			{
				
				// On older versions, a stored "bdaddress" preference wins. Only when that
				// preference is absent is the adapter asked. If the adapter reports that fixed
				// value, the secure "bluetooth_address" setting is read instead.
				string retval = PreferenceManager.GetDefaultSharedPreferences (this).GetString ("bdaddress", null);
				if (null == retval)
				{
					var localDeviceAdapter = BluetoothAdapter.DefaultAdapter;

					if (localDeviceAdapter != null) {
						var localDeviceAddress = localDeviceAdapter.Address;
						if (localDeviceAddress.Equals("02:00:00:00:00:00"))
						{
							localDeviceAddress = Android.Provider.Settings.Secure.GetString(ContentResolver,
								"bluetooth_address");
						}

						if (localDeviceAddress != null)
						{
							_bdAddress = localDeviceAddress.Replace(":", "").ToUpper();
						}
					}
				}

				if (null != retval)
				{
					_bdAddress = retval.Replace(":", "").ToUpper();
				}
			}

			return _bdAddress;
		}

		void CreateBarcode()
		{
			Android.Util.DisplayMetrics metrics = new Android.Util.DisplayMetrics ();
			WindowManager.DefaultDisplay.GetMetrics (metrics);
			// For example, an Xdpi of 320 gives an image of 1280 by 320 pixels: 4 inches wide with
			// a height of a quarter of the width.
			int dpi = (int)metrics.Xdpi; 

			//set the content we want to encode in the barcode:
			string encoded = "#FNI"+address+"#";

			//set the size of the barcode image:
			int imgWeight = dpi * 4;
			int imgHeight = imgWeight / 4; 

			//Encode the barcode data
			bm = GetBarcodeCode (encoded, imgHeight, imgWeight);	
		}

		Bitmap GetBarcodeCode(string s,int imgHeight,int imgWeight)
		{
			var writer = new ZXing.MultiFormatWriter();
			// The pixel buffer below is sized from the width and height of the returned matrix.
			BitMatrix result = writer.encode(s, ZXing.BarcodeFormat.CODE_128, imgWeight, imgHeight);
			int width = result.Width;
			int height = result.Height;
			int[] pixels = new int[width * height];
			for (int y = 0; y < height; y++) {
				for (int x = 0; x < width; x++) {
					if (result[x,y]) {
						// Set modules become opaque black and unset modules opaque white. The
						// value parsed as long exceeds the int range, so the unchecked cast keeps
						// the same bits as a negative int.
						pixels [y * width + x] = (int)Convert.ToInt64("ff000000",16);
					} else {
						pixels [y * width + x] = (int)Convert.ToInt64("ffFfFfFf",16);
					}
				}
			}
			Bitmap bitmap = Bitmap.CreateBitmap(width, height, Bitmap.Config.Argb8888);
			// The stride equals the width, which matches the row-major y * width + x indexing used
			// above.
			bitmap.SetPixels(pixels, 0, width, 0, 0, width, height);
			return bitmap;
		}

		protected void NextClick (object o, EventArgs args)
		{
			var socketIsInstalled = "com.socketmobile.companion";

			// When the companion app is not installed, Step5_Activity offers to install it;
			// otherwise that step is skipped.
			var hasSocketInstalled = IsAppInstalled (socketIsInstalled);

			if (!hasSocketInstalled) 
			{
				Intent newIntent = new Intent (this, typeof(Step5_Activity));
				this.StartActivity (newIntent);
			}
			else
			{
				Intent intent = new Intent (this, typeof(Step6Activity));
				this.StartActivity (intent);
			}					
		}		
	}
	
}
