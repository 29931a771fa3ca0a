/*
 * Shows the sent order packages as a list and opens the tapped one in a further screen, passing
 * along its path. Each row shows only the package file's last write time.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Widget;
using DrameTia;

namespace CalbeRix
{
	/// <summary>
	/// The packages of orders already sent (SentOrderPackage.Packages), newest first; a package opens its orders.
	/// </summary>
	[Activity(Label = "@string/sentOrdersPackages", MainLauncher = false, LaunchMode = LaunchMode.SingleTop)]
	public class SentOrdersPackagesActivity : ListActivity
	{
		/// <summary>
		/// Kept so that a tapped position indexes the same list the adapter was built from.
		/// </summary>
		List<SentOrderPackage> sentPackages;

		protected override void OnCreate(Bundle bundle)
		{
			base.OnCreate(bundle);

			sentPackages = SentOrderPackage.Packages();

			ListAdapter = new ArrayAdapter<string>(
				this, Android.Resource.Layout.SimpleListItem1, sentPackages.Select(x => File.GetLastWriteTime(x.PackagePath).ToString()).ToList());
		}

		protected override void OnListItemClick(ListView l, Android.Views.View v, int position, long id)
		{
			var intent = new Intent(this, typeof(SentOrdersOrdersInPackageActivity));
			// The receiving screen finds the package again by this path.
			intent.PutExtra("packagePath", sentPackages[position].PackagePath);
			StartActivity(intent);
		}
	}
}
