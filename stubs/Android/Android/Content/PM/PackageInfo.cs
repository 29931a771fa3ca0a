// Stand-in for Android.Content.PM.PackageInfo (Mono.Android): an installed package and its version.
using System;

namespace Android.Content.PM
{
	public class PackageInfo : Java.Lang.Object
	{

		public string VersionName { get; set; }
	}
}
