// Stand-in for Android.Bluetooth.BluetoothAdapter (Mono.Android): this machine has no Bluetooth, so there is no adapter.
using System;
using System.Collections.Generic;

namespace Android.Bluetooth
{
	public sealed class BluetoothAdapter : Java.Lang.Object
	{
		// null, as on a device without Bluetooth
		public static BluetoothAdapter DefaultAdapter
		{
			get { return null; }
		}

		public string Address
		{
			get { return "02:00:00:00:00:00"; }
		}

		public bool IsEnabled
		{
			get { return false; }
		}

		public ICollection<BluetoothDevice> BondedDevices
		{
			get { return new List<BluetoothDevice>(); }
		}

		public bool Enable()
		{
			return false;
		}

		public BluetoothDevice GetRemoteDevice(string address)
		{
			return new BluetoothDevice(address);
		}
	}
}
