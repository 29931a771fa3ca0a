/*
 * Final page of the scanner setup wizard. It plays a GIF read from a raw resource while a new
 * SocketMobileWorker, stored in the static ElmetroScannerActivity.socketScanner, waits for a
 * scanner. On DeviceConnected it hides the connecting layout and shows the ready layout. Finish
 * opens the configuration activity, or its beta variant when BetaConfigurationView is set, after
 * trimming the activity states down to it.
 */
using System;
using Android.App;
using Android.Widget;
using Android.OS;
using Android.Views;
using Android.Content;
using DrameTia;
using Felipecsl.GifImageViewLibrary;
using Android.Content.PM;

namespace CalbeRix
{
	[Activity (Label = "@string/setupScanner6", ConfigurationChanges = Android.Content.PM.ConfigChanges.Orientation| Android.Content.PM.ConfigChanges.ScreenSize)]			
	public class Step6Activity : ElmetroScannerActivity
	{				
		LinearLayout connectingLayout;

		LinearLayout readyLayout;

		GifImageView myGIFImage;

		Button finish;

		protected override void OnCreate (Bundle bundle)
		{
			base.OnCreate (bundle);	

			SetContentView (Resource.Layout.setup_scanner_layout6);		

			//
			// Scanner controller view
			//
			connectingLayout = FindViewById<LinearLayout> (Resource.Id.ConnectingLayout);
			myGIFImage = FindViewById<GifImageView> (Resource.Id.GifImageView);
			readyLayout = FindViewById<LinearLayout> (Resource.Id.ReadyLayout);
			finish = FindViewById<Button> (Resource.Id.finishButton);

			myGIFImage = FindViewById<GifImageView> (Resource.Id.GifImageView);

			System.IO.Stream stream2 = this.Resources.OpenRawResource(Resource.Drawable.blue_anim);

			// The raw stream is read in 16 KB chunks until Read returns 0, then returned as one
			// array.
			byte[] bytes = ConvertByteArray(stream2);

			myGIFImage.SetBytes(bytes);

			myGIFImage.StartAnimation();
			
			finish.Click += Finish_Click;

			// This replaces any earlier static scanner instance. The handler below posts its UI
			// changes with RunOnUiThread, since the event is not assumed to arrive on the UI
			// thread.
			ElmetroScannerActivity.socketScanner = new SocketMobileWorker ();
			ElmetroScannerActivity.socketScanner.DeviceConnected += ConnectedDevice;
		}

		byte[] ConvertByteArray(System.IO.Stream input) {

			byte[] buffer = new byte[16384];
			// MAGIC_NUMBER = buffer size

			using (var ms = new System.IO.MemoryStream()){
				int read;
				while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
				{
				    ms.Write(buffer, 0 , read);
				}

				return ms.ToArray();
			}
		}			

		/// <summary>
		/// Decoded data is deliberately ignored on this page.
		/// </summary>
		public override void OnDecodeData (object sender, EventArgs e)
		{
		}

		protected override void OnStart ()
		{
			base.OnStart ();
		}

		void ConnectedDevice (object sender, EventArgs e)
		{
			RunOnUiThread (() => {
				connectingLayout.Visibility = ViewStates.Gone;
				readyLayout.Visibility = ViewStates.Visible;
			});
		}

		void Finish_Click (object sender, EventArgs e)
		{	
			Type endActivity = typeof(ConfigurationActivity);

			if (Config.BetaConfigurationView) {
				endActivity = typeof(BetaConfigurationActivity);
			}

			Intent intent = new Intent (this, endActivity);

			// Removes the stored states above the target type. ClearTop then brings an existing
			// instance of it forward and closes the activities above it.
			ActivityState.RemoveStatesUntilGetType (endActivity.FullName);

			intent.AddFlags (ActivityFlags.ClearTop);

			this.StartActivity (intent);
		}
	}	
}
