/*
 * Second page of the scanner setup wizard. It shows its layout and opens Step3Activity when Next
 * is clicked.
 */
using System;
using Android.App;
using Android.Content;
using Android.Widget;
using Android.OS;

namespace CalbeRix
{
	[Activity (Label = "@string/setupScanner2", MainLauncher = false)]			
	public class Step2Activity : ElmetroActivity
	{
		Button nextButton;
		
		protected override void OnCreate (Bundle bundle)
		{
			base.OnCreate (bundle);	

			SetContentView (Resource.Layout.setup_scanner_layout2);		

			//
			// Status view
			//
			nextButton = FindViewById<Button> (Resource.Id.nextButton);

			// The wizard moves forward only through this button.
			nextButton.Click += new EventHandler (NextButtonClick);

		}

		protected void NextButtonClick (object o, EventArgs args)
		{
			Intent intent = new Intent (this, typeof(Step3Activity));
			this.StartActivity (intent);
		}
	}
}
