// Stand-in for Xamarin.Essentials.Share (Xamarin.Essentials): opens the system's share sheet for a file. Here the
// share sheet is another app's screen: the request is kept in Requests and its SEND intent goes to the device.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Android.App;
using Android.Content;

namespace Xamarin.Essentials
{
	public static class Share
	{
		// every file the app asked to share, in order
		public static readonly List<ShareFileRequest> Requests = new List<ShareFileRequest>();

		public static Task RequestAsync(ShareFileRequest request)
		{
			Requests.Add(request);

			var intent = new Intent(Intent.ActionSend);
			intent.PutExtra(Intent.ExtraStream, request.File.FullPath);
			intent.PutExtra(Intent.ExtraSubject, request.Title);
			Application.Context.StartActivity(Intent.CreateChooser(intent, request.Title));

			return Task.CompletedTask;
		}
	}
}
