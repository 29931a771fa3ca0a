// Stand-in for Xamarin.Essentials.ShareFile (Xamarin.Essentials): a file on the device, named by its full path.
using System;

namespace Xamarin.Essentials
{
	public class ShareFile
	{
		public ShareFile(string fullPath)
		{
			FullPath = fullPath;
		}

		public string FullPath { get; private set; }
	}
}
