/*
 * Lets the user pick a date range and one of the server reports, then downloads the report and
 * shows it as text. Each list row maps to a DataAccess function that takes a command string and
 * returns the path of a downloaded file. RunReport builds the command from the salesman id and
 * both dates and calls the function on a pool thread. It then reads and deletes the file and shows
 * the text, or an error, on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Android.App;
using Android.OS;
using Android.Widget;
using DrameTia;

namespace CalbeRix
{
	/// <summary>
	/// The reports the server makes of the salesman's work between two dates: a report chosen from the list is
	/// downloaded and shown.
	/// </summary>
	[Activity(Label = "@string/reports", MainLauncher = false, LaunchMode = Android.Content.PM.LaunchMode.SingleTop)]
	public class ReportsActivity : ElmetroActivity
	{
		/// <summary>
		/// Both dates start at today; the buttons show them and PickDate replaces them.
		/// </summary>
		DateTime fromDate = DateTime.Today;
		DateTime toDate = DateTime.Today;
		Button fromButton;
		Button toButton;
		/// <summary>
		/// Each entry pairs a string resource used as the title with its download function. The
		/// list rows are built from these entries in order, so a tapped position picks its entry.
		/// </summary>
		List<KeyValuePair<int, Func<string, string>>> reports;

		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);

			SetContentView(Resource.Layout.reportlayout);

			reports = new List<KeyValuePair<int, Func<string, string>>>
			{
				new KeyValuePair<int, Func<string, string>>(Resource.String.salesReport, DataAccess.GetSalesReport),
				new KeyValuePair<int, Func<string, string>>(Resource.String.showReportWithDet, DataAccess.GetSalesReportWithDetails),
				new KeyValuePair<int, Func<string, string>>(Resource.String.receivedPaymentsReport, DataAccess.GetPaymentsReport),
				new KeyValuePair<int, Func<string, string>>(Resource.String.commissionsReport, DataAccess.GetCommissionReport),
				new KeyValuePair<int, Func<string, string>>(Resource.String.salesCommReport, DataAccess.GetSalesmenCommReport),
				new KeyValuePair<int, Func<string, string>>(Resource.String.salesByProdQtyReport, DataAccess.GetQtyProdSalesReport),
				new KeyValuePair<int, Func<string, string>>(Resource.String.salesByProdCatReport, DataAccess.GetSalesProdCatReport),
				new KeyValuePair<int, Func<string, string>>(Resource.String.transmissionReport, DataAccess.GetTransmissionReport),
				new KeyValuePair<int, Func<string, string>>(Resource.String.loadOrderReport, DataAccess.GetLoadOrderReport)
			};

			fromButton = FindViewById<Button>(Resource.Id.SalesReportFromDate);
			toButton = FindViewById<Button>(Resource.Id.SalesReportToDate);
			// The setter lambda lets one PickDate serve both dates.
			fromButton.Click += (sender, e) => PickDate(fromDate, date => fromDate = date);
			toButton.Click += (sender, e) => PickDate(toDate, date => toDate = date);
			RefreshDates();

			var list = FindViewById<ListView>(Resource.Id.ReportsLayoutList);
			list.Adapter = new ArrayAdapter<string>(this, Android.Resource.Layout.SimpleListItem1, reports.Select(x => GetString(x.Key)).ToList());
			list.ItemClick += (sender, e) => RunReport(reports[e.Position]);
		}

		void RefreshDates()
		{
			fromButton.Text = fromDate.ToShortDateString();
			toButton.Text = toDate.ToShortDateString();
		}

		void PickDate(DateTime current, Action<DateTime> set)
		{
			var dialog = new DatePickerDialogFragment(this, current);
			dialog.DateSet += (sender, e) =>
			{
				set((DateTime)sender);
				RefreshDates();
			};
			dialog.Show(FragmentManager, null);
		}

		void RunReport(KeyValuePair<int, Func<string, string>> report)
		{
			RecordGAEvent(GetString(report.Key) + " report");

			// The command is the salesman id, the from date and the to date joined by "|", all
			// formatted in the invariant culture.
			string command = string.Join("|", Config.SalesmanId.ToString(CultureInfo.InvariantCulture),
				fromDate.ToString(CultureInfo.InvariantCulture), toDate.ToString(CultureInfo.InvariantCulture));
			var progress = ProgressDialog.Show(this, GetString(Resource.String.wait_title), GetString(Resource.String.downloadingReport), true);
			// text stays null unless both the download and the read succeed; the UI step uses this
			// to choose between the report and an error message.
			string text = null;

			ThreadPool.QueueUserWorkItem(state =>
			{
				try
				{
					string file = report.Value(command);
					text = File.ReadAllText(file);
					// The downloaded file is removed as soon as its text has been read.
					File.Delete(file);
				}
				catch (Exception ex)
				{
					Logger.CreateLog(ex);
				}
				finally
				{
					// Because this sits in finally, the progress dialog is hidden and a result is
					// shown on the UI thread whether the download worked or not.
					RunOnUiThread(() =>
					{
						progress.Hide();
						if (text == null)
							this.DisplayDialog(GetString(report.Key), GetString(Resource.String.errorDownloadingReport));
						else
							this.DisplayDialog(GetString(report.Key), text);
					});
				}
			});
		}
	}
}
