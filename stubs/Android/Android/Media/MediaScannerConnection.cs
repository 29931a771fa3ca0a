// Stand-in for Android.Media.MediaScannerConnection (Mono.Android): the app only names its namespace or the type itself, with no member.
using System;

namespace Android.Media
{
	public class MediaScannerConnection : Java.Lang.Object
	{
	}
}
