/*
 * Fifth page of the scanner setup wizard. Install opens the companion app's store page with
 * request code 100. When that returns, the page enables Next if the app is now installed. Next
 * opens Step6Activity.
 */
using System;
using Android.App;
using Android.Content;
using Android.Widget;
using Android.OS;
using Android.Content.PM;

namespace CalbeRix
{	
	[Activity (Label = "@string/setupScanner5", ConfigurationChanges = Android.Content.PM.ConfigChanges.Orientation| Android.Content.PM.ConfigChanges.ScreenSize)]
	public class Step5_Activity : ElmetroActivity
	{
		Button installApp;
		Button nextButton;
		
		protected override void OnCreate (Bundle bundle)
		{
			base.OnCreate (bundle);	

			SetContentView (Resource.Layout.setup_scanner_layout5);	

			installApp = FindViewById<Button> (Resource.Id.bttnInstall);
			installApp.Click += InstallApp_Click;

			nextButton = FindViewById<Button> (Resource.Id.nextButton);
			nextButton.Click += NextButton_Click;

		}

		void NextButton_Click (object sender, EventArgs e)
		{
			Intent intent = new Intent (this, typeof(Step6Activity));
			this.StartActivity (intent);
		}

		void InstallApp_Click (object sender, EventArgs e)
		{
			string uri = "com.socketmobile.companion";
			// The page opens through a generic view intent. Request code 100 lets OnActivityResult
			// recognize the return from it.
			StartActivityForResult (new Intent(Intent.ActionView, Android.Net.Uri.Parse("http://play.google.com/store/apps/details?id="+uri)),100);
		}

		protected override void OnActivityResult (int requestCode, Result resultCode, Intent data)
		{
			base.OnActivityResult (requestCode, resultCode, data);

			// The installation is checked again on return, regardless of resultCode. Next is
			// enabled only when the package is found.
			if (requestCode == 100) {

				var installedSk = "com.socketmobile.companion";

				var installed = IsAppInstalled (installedSk);

				if (installed) {

					nextButton.Enabled = true;
				}
			}
		}
	}
}
