// Stand-in for Android.Views.Display (Mono.Android): the device's screen.
using System;
using Android.Util;

namespace Android.Views
{
	public class Display : Java.Lang.Object
	{
		internal Display()
		{
		}

		/// <summary>
		/// Sets only four fields, unlike Android, which fills every field.
		/// </summary>
		public void GetMetrics(DisplayMetrics outMetrics)
		{
			var metrics = Android.App.Host.Application.Resources.DisplayMetrics;
			outMetrics.Density = metrics.Density;
			outMetrics.WidthPixels = metrics.WidthPixels;
			outMetrics.HeightPixels = metrics.HeightPixels;
			outMetrics.Xdpi = metrics.Xdpi;
		}
	}
}
