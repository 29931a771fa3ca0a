// Stand-in for Android.OS.Environment (Mono.Android): the device's external storage: the sdcard folder of its data folder.
using System;
using Android.Content;

namespace Android.OS
{
	public class Environment : Java.Lang.Object
	{
		public static Java.IO.File ExternalStorageDirectory
		{
			get { return new Java.IO.File(Context.Folder("sdcard")); }
		}
	}
}
