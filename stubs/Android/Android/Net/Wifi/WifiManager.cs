// Stand-in for Android.Net.Wifi.WifiManager (Mono.Android): this machine is on no Wi-Fi network.
using System;

namespace Android.Net.Wifi
{
	public class WifiManager : Java.Lang.Object
	{
		// made by Context.GetSystemService(Context.WifiService)
		internal WifiManager()
		{
		}

		// what Android answers when no Wi-Fi network is joined
		public WifiInfo ConnectionInfo
		{
			get { return new WifiInfo("<unknown ssid>"); }
		}
	}
}
