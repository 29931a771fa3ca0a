// Stand-in for the Android window manager (not an Android type): gives the app the device's display.
using System;

namespace Android.Views
{
	internal class DeviceWindowManager : Java.Lang.Object, IWindowManager
	{
		public Display DefaultDisplay
		{
			get { return new Display(); }
		}
	}
}
