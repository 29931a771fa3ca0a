// Stand-in for Android.Bluetooth.BluetoothDevice (Mono.Android): a remote device known by its address.
using System;

namespace Android.Bluetooth
{
	public sealed class BluetoothDevice : Java.Lang.Object
	{
		internal BluetoothDevice(string address)
		{
			Address = address;
		}

		public string Address { get; private set; }

		/// <summary>
		/// Always null here; Android gives the remote device's name when it is known.
		/// </summary>
		public string Name
		{
			get { return null; }
		}
	}
}
