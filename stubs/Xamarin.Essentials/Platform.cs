// Stand-in for Xamarin.Essentials.Platform (Xamarin.Essentials): the activities hand it the answers to permission
// requests, which it passes to the Essentials calls that asked. No call here asks for a permission, so none waits.
using System;
using Android.Content.PM;

namespace Xamarin.Essentials
{
	public static class Platform
	{
		public static void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
		{
		}
	}
}
