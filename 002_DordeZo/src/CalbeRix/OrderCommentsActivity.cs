/*
 * Declares an activity that is not the launcher and uses SingleTop launch mode. It adds no
 * behavior beyond its base class's OnCreate.
 */
using DrameTia;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using Android.Content.Res;

namespace CalbeRix
{
	[Activity(Label = "OrderCommentsActivity", MainLauncher = false, LaunchMode = Android.Content.PM.LaunchMode.SingleTop)]
	public class OrderCommentsActivity : ElmetroActivity
	{
		protected override void OnCreate (Bundle bundle)
		{
			base.OnCreate (bundle);
		}

	}
}
