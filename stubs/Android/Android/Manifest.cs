// Stand-in for Android.Manifest (Mono.Android): the permission names the app asks for.
using System;

namespace Android
{
	public sealed class Manifest
	{
		public sealed class Permission
		{
			public const string AccessFineLocation = "android.permission.ACCESS_FINE_LOCATION";
			public const string Camera = "android.permission.CAMERA";
			public const string ReadExternalStorage = "android.permission.READ_EXTERNAL_STORAGE";
			public const string WriteExternalStorage = "android.permission.WRITE_EXTERNAL_STORAGE";
		}
	}
}
