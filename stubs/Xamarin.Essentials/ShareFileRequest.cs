// Stand-in for Xamarin.Essentials.ShareFileRequest (Xamarin.Essentials): what Share.RequestAsync shares.
using System;

namespace Xamarin.Essentials
{
	public class ShareFileRequest
	{
		public string Title { get; set; }

		public ShareFile File { get; set; }
	}
}
