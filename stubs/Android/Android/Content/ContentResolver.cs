// Stand-in for Android.Content.ContentResolver (Mono.Android): opens the content a Uri names (files of the device).
using System;
using System.IO;

namespace Android.Content
{
	public class ContentResolver : Java.Lang.Object
	{
		internal static readonly ContentResolver Instance = new ContentResolver();

		ContentResolver()
		{
		}

		public Stream OpenInputStream(Android.Net.Uri uri)
		{
			return File.OpenRead(uri.Path ?? uri.ToString());
		}
	}
}
