// Stand-in for Android.Net.Wifi.WifiInfo (Mono.Android), written from the app's calls.
using System;

namespace Android.Net.Wifi
{
	public class WifiInfo : Java.Lang.Object
	{
		internal WifiInfo(string ssid)
		{
			SSID = ssid;
		}

		public string SSID { get; private set; }
	}
}
