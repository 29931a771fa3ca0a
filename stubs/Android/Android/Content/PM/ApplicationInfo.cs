// Stand-in for Android.Content.PM.ApplicationInfo (Mono.Android): an installed application.
using System;

namespace Android.Content.PM
{
	public class ApplicationInfo : Java.Lang.Object
	{
		public string Name { get; set; }

		public string PackageName { get; set; }
	}
}
