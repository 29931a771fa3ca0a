/*
 * First page of the scanner setup wizard. When it is created, it turns Bluetooth on if the adapter
 * is off. It then copies the bonded devices into the devices field and removes the bond from every
 * device whose name starts with "Socket CHS". The Next button opens Step2Activity. The order
 * matters because UnpairSocket reads the list that AvailableDevices fills.
 */
using System;
using Android.App;
using Android.OS;
using Android.Widget;
using Android.Bluetooth;
using Android.Views;
using System.Collections.Generic;
using Java.Lang.Reflect;
using System.Linq;
using Android.Content;
using DrameTia;

namespace CalbeRix
{
	/// <summary>
	/// AvailableDevices builds one of these for each bonded device, always with Paired set to true.
	/// </summary>
	public class DeviceDescription : Java.Lang.Object
	{
		public string Address 
		{ 
			get;
			set;
		}

		public string Name
		{ 
			get;
			set;
		}

		public bool Paired
		{ 
			get;
			set;
		}
	}

	[Activity (Label = "@string/setupScanner1", MainLauncher = false)]			
	public class SetupScanner : ElmetroActivity
	{		
		BluetoothAdapter bluetoothAdapter;
		List<DeviceDescription> devices;
		Button nextButton;		

		protected override void OnCreate (Bundle bundle)
		{
			base.OnCreate (bundle);	

			SetContentView (Resource.Layout.setup_scanner_layout);		

			//
			// Status view
			//
			nextButton = FindViewById<Button>(Resource.Id.nextButton);

			//
			// check the state of bluetooth
			//
			bluetoothAdapter = BluetoothAdapter.DefaultAdapter;

			EnableBluetooth();

			// This must run before UnpairSocket, which filters this list and would otherwise find
			// it null.
			devices = AvailableDevices();

			UnpairSocket();

			nextButton.Click += new EventHandler(NextButtonClick);			
		}

		protected void NextButtonClick(object o, EventArgs args)
		{
			Intent intent = new Intent(this, typeof(Step2Activity));
			this.StartActivity(intent);
		}

		public List<DeviceDescription> AvailableDevices()
		{
			var devices = new List<DeviceDescription>();

			// A null adapter, as on hardware without Bluetooth, gives an empty list, so
			// UnpairSocket then does nothing.
			if (bluetoothAdapter != null) {
				ICollection<BluetoothDevice> pairedDevices = bluetoothAdapter.BondedDevices;

				foreach (BluetoothDevice dev in pairedDevices)
				{
					devices.Add (new DeviceDescription () { 
						Name = dev.Name, 
						Address = dev.Address,
						Paired = true }
					);
				}
         	}
      
      		return devices;
		}

		public void EnableBluetooth()
		{
			if (bluetoothAdapter != null && !bluetoothAdapter.IsEnabled) {
				bluetoothAdapter.Enable ();
			}
		}

		public void UnpairSocket()
		{
         	var socketName = "Socket CHS";

			// Null names are skipped before StartsWith. The match is a case-sensitive prefix, so
			// "Socket CHS 123" matches but "socket chs" does not.
			var sockets = devices.Where (x => x.Name != null && x.Name.StartsWith (socketName));

			foreach (var device in sockets) 
			{
				UnpairDevice (device.Address);
			}
		}

		void UnpairDevice(string address)
		{
         	try
         	{
            	var device = bluetoothAdapter.GetRemoteDevice (address);
            	// removeBond is looked up by reflection on the device's Java class with no
            	// parameters. Any exception is caught per device and shown as a long toast, so the
            	// remaining devices are still processed.
            	var m = device.Class.GetMethod ("removeBond", (Java.Lang.Class[]) null);
            	m.Invoke (device, (Java.Lang.Object[]) null);
         	}
         	catch (Exception e)
         	{
				Toast.MakeText (this, e.Message, ToastLength.Long).Show ();
         	}
      }
	}	
}
