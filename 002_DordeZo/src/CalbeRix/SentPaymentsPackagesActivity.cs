/*
 * Lists the stored payment packages by creation date and opens the payments of the one tapped. The
 * row text and the click lookup both come from sentPackages, so row n on screen is element n of
 * that sequence. The chosen package's path goes as the packagePath extra to
 * SentPaymentsInPackageActivity, which then shows only that package's payments.
 */
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Widget;
using DrameTia;

namespace CalbeRix
{
    [Activity(
        Label = "@string/sentPaymentsPackages", MainLauncher = false,
        LaunchMode = LaunchMode.SingleTop),
    ]
    public class SentPaymentPackagesListActivity : ListActivity
    {
        IEnumerable<SentPaymentPackage> sentPackages;
        IEnumerable<SentPayment> filteredSentPayments;
        List<SentPayment> rawSentPayments;

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            if (ActionBar != null)
            {
                ActionBar.SetIcon(Android.Resource.Color.Transparent);
                ActionBar.SetDisplayHomeAsUpEnabled(true);
            }

            rawSentPayments = new List<SentPayment>();
            if (SentPaymentPackage.Packages().Count > 0)
            {
                foreach (var item in SentPaymentPackage.Packages())
                {
                    foreach (var order in item.PackageContent())
                    {
                        rawSentPayments.Add(order);
                    }
                }
            }

            sentPackages = SentPaymentPackage.Packages();

            // Each row shows the package's CreatedDate in its default string format.
            ListAdapter = new ArrayAdapter<string>(
                this, Android.Resource.Layout.SimpleListItem1, sentPackages.Select(x => x.CreatedDate.ToString()).ToList());

        }

        protected override void OnListItemClick(ListView l, Android.Views.View v, int position, long id)
        {
            var item = sentPackages.ElementAt(position);

            var intent = new Intent(this, typeof(SentPaymentsInPackageActivity));

            intent.PutExtra("packagePath", item.PackagePath);

            StartActivity(intent);
        }

        public override bool OnOptionsItemSelected(Android.Views.IMenuItem item)
        {
            switch (item.ItemId)
            {
                // The action bar's up arrow, enabled in OnCreate, closes this screen.
                case Android.Resource.Id.Home:
                    Finish();
                    return true;
            }

            return false;
        }
    }
}
