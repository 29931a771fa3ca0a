/*
 * Shows one client's history of par-level entries for one product, optionally narrowed to one
 * department, along with the average Sold figure for each weekday. OnCreate reads the ids from the
 * launching intent's extras and resolves the client and product. If either lookup fails it logs
 * and calls GoBackToMainActivity. Otherwise it filters and orders ParLevelHistory.Histories, then
 * FillDailyAverage turns that list into seven averages shown above the list. InitializeActivity
 * must run before any of this because it binds the view fields the later steps write to, and
 * ListAdapter renders each history entry as one row.
 */
using Android.App;
using Android.Content.PM;
using Android.Content.Res;
using Android.Graphics;
using Android.Net;
using Android.Preferences;
using Android.Support.Design.Widget;
using Android.Support.V4.Content;
using Android.Support.V4.View;
using Android.Support.V4.Widget;
using Android.Support.V7.App;
using Android.Support.V7.Widget;
using Android.Text;
using Android.Text.Style;
using Android.Util;
using Android.Views;
using Android.Views.InputMethods;
using Android.Webkit;
using Android.Widget;
using Java.IO;
using DrameTia;
using SocketMobile.Capture;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using static Android.Views.View;

namespace CalbeRix
{
	/// <summary>
	/// With SingleTop, an intent sent while this activity is already on top of the stack goes to
	/// that instance's OnNewIntent, so OnCreate does not run again and the screen is not reloaded.
	/// </summary>
	[Activity(Label = "Sales History", MainLauncher = false, LaunchMode = LaunchMode.SingleTop)]
    public class SalesHIstoryByDepActivity : ElmetroActivity
    {
		/// <summary>
		/// Extra keys callers use to pass the selection; the product and client values are read
		/// with ToString and parsed as int, so an int or a numeric string both work, while
		/// non-numeric text makes Convert.ToInt32 throw.
		/// </summary>
		public const string productIdIntent = "productIdIntent";
		public const string clientIdIntent = "clientIdIntent";
        public const string departmentIdIntent = "departmentIdIntent";

        TextView productName;
		TextView clientName;
		ListView historyList;
        Button prodDetailsButton;
        Button doneButton;
        LinearLayout averageLayout;

        /// <summary>
        /// Starts empty and is replaced in OnCreate by the filtered, date-descending list that both
        /// the averages and the list adapter use.
        /// </summary>
        List<ParLevelHistory> history = new List<ParLevelHistory>();

        TextView sunday;
        TextView monday;
        TextView tuesday;
        TextView wednesday;
        TextView thursday;
        TextView friday;
        TextView saturday;

        /// <summary>
        /// Rebuilt by FillDailyAverage with an entry for every weekday; OnCreate indexes all seven
        /// keys, so reading it before that call would throw KeyNotFoundException.
        /// </summary>
        Dictionary<DayOfWeek, double> dailyAverages = new Dictionary<DayOfWeek, double>();

        /// <summary>
        /// These stay 0, 0 and "" when the matching extra is absent; for the department, "" means
        /// no department filter.
        /// </summary>
        int prodId;
        int clientId;
        string departmentId;

        protected override void OnCreate(Android.OS.Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            InitializeActivity();

			prodId = 0;
			if (Intent.Extras != null && Intent.Extras.Get(productIdIntent) != null)
			{
				prodId = Convert.ToInt32(Intent.Extras.Get(productIdIntent).ToString());
			}

			clientId = 0;
			if (Intent.Extras != null && Intent.Extras.Get(clientIdIntent) != null)
			{
				clientId = Convert.ToInt32(Intent.Extras.Get(clientIdIntent).ToString());
			}

            departmentId = "";
            if (Intent.Extras != null && Intent.Extras.Get(departmentIdIntent) != null)
            {
                departmentId = Intent.Extras.Get(departmentIdIntent).ToString();
            }

            // The client is checked before the product; each failure path returns right after
            // GoBackToMainActivity so the code below never dereferences a null client or product.
            var client = Client.Find(clientId);
            if (client == null)
            {
                string msg = "Client not found";
                Logger.CreateLog(msg);
                GoBackToMainActivity();
                return;
            }

			var product = Product.Products.FirstOrDefault(x => x.ProductId == prodId);
			if (product == null)
			{
				string msg = "Product not found";
				Logger.CreateLog(msg);
				GoBackToMainActivity();
				return;
			}

            // Keeps only entries matching both the client and the product, newest first, so row 0
            // of the list is the latest entry.
            history = ParLevelHistory.Histories.Where(x => x.Client.ClientId == clientId && x.Product.ProductId == prodId).OrderByDescending(x => x.Date).ToList();

            if (!String.IsNullOrEmpty(departmentId))
            {
                // The department is compared by exact string equality, so case or spacing
                // differences exclude an entry.
                history = history.Where(x => x.Department == departmentId).OrderByDescending(x => x.Date).ToList();
            }

            // Runs after all filtering so the averages cover exactly the rows the list shows.
            FillDailyAverage();

            productName.Text = product.Name;
            clientName.Text = client.ClientName;

            historyList.Adapter = new ListAdapter(this, history);

            // Each average is rounded to two decimals for display, so 10 sold over 3 Tuesdays,
            // 3.3333…, shows as 3.33.
            sunday.Text = Math.Round(dailyAverages[DayOfWeek.Sunday], 2).ToString();
            monday.Text = Math.Round(dailyAverages[DayOfWeek.Monday], 2).ToString();
            tuesday.Text = Math.Round(dailyAverages[DayOfWeek.Tuesday], 2).ToString();
            wednesday.Text = Math.Round(dailyAverages[DayOfWeek.Wednesday], 2).ToString();
            thursday.Text = Math.Round(dailyAverages[DayOfWeek.Thursday], 2).ToString();
            friday.Text = Math.Round(dailyAverages[DayOfWeek.Friday], 2).ToString();
            saturday.Text = Math.Round(dailyAverages[DayOfWeek.Saturday], 2).ToString();
        }

        void FillDailyAverage()
        {
            // Bucket keys 0 through 6 match System.DayOfWeek's numeric values, Sunday being 0; an
            // entry whose DayOfWeek falls outside that range would throw KeyNotFoundException at
            // the Add below.
            var historyByDayOfWeek = new Dictionary<int, List<ParLevelHistory>>();
            historyByDayOfWeek.Add(0, new List<ParLevelHistory>());
            historyByDayOfWeek.Add(1, new List<ParLevelHistory>());
            historyByDayOfWeek.Add(2, new List<ParLevelHistory>());
            historyByDayOfWeek.Add(3, new List<ParLevelHistory>());
            historyByDayOfWeek.Add(4, new List<ParLevelHistory>());
            historyByDayOfWeek.Add(5, new List<ParLevelHistory>());
            historyByDayOfWeek.Add(6, new List<ParLevelHistory>());

            foreach (var line in history)
            {
                historyByDayOfWeek[line.DayOfWeek].Add(line);
            }

            // A fresh dictionary is created on each call, so averages from an earlier history list
            // never linger.
            dailyAverages = new Dictionary<DayOfWeek, double>();

            // Every case does the same computation and differs only in the target key, case n
            // writing (DayOfWeek)n; for example Monday entries with Sold 4, 6 and 5 give 15 / 3 =
            // 5.
            foreach (var key in historyByDayOfWeek)
            {
                switch (key.Key)
                {
                    case 0:
                        {
                            double sold = 0;
                            foreach (var item in key.Value)
                            {
                                sold += item.Sold;
                            }
                            // Because sold is a double the division is not integer division, and a
                            // weekday with no entries gets 0 instead of dividing by zero.
                            dailyAverages[DayOfWeek.Sunday] = key.Value.Count > 0 ? sold / key.Value.Count : 0;
                        }
                        break;
                    case 1:
                        {
                            double sold = 0;
                            foreach (var item in key.Value)
                            {
                                sold += item.Sold;
                            }
                            dailyAverages[DayOfWeek.Monday] = key.Value.Count > 0 ? sold / key.Value.Count : 0;
                        }
                        break;
                    case 2:
                        {
                            double sold = 0;
                            foreach (var item in key.Value)
                            {
                                sold += item.Sold;
                            }
                            dailyAverages[DayOfWeek.Tuesday] = key.Value.Count > 0 ? sold / key.Value.Count : 0;
                        }
                        break;
                    case 3:
                        {
                            double sold = 0;
                            foreach (var item in key.Value)
                            {
                                sold += item.Sold;
                            }
                            dailyAverages[DayOfWeek.Wednesday] = key.Value.Count > 0 ? sold / key.Value.Count : 0;
                        }
                        break;
                    case 4:
                        {
                            double sold = 0;
                            foreach (var item in key.Value)
                            {
                                sold += item.Sold;
                            }
                            dailyAverages[DayOfWeek.Thursday] = key.Value.Count > 0 ? sold / key.Value.Count : 0;
                        }
                        break;
                    case 5:
                        {
                            double sold = 0;
                            foreach (var item in key.Value)
                            {
                                sold += item.Sold;
                            }
                            dailyAverages[DayOfWeek.Friday] = key.Value.Count > 0 ? sold / key.Value.Count : 0;
                        }
                        break;
                    case 6:
                        {
                            double sold = 0;
                            foreach (var item in key.Value)
                            {
                                sold += item.Sold;
                            }
                            dailyAverages[DayOfWeek.Saturday] = key.Value.Count > 0 ? sold / key.Value.Count : 0;
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Inflates the layout and binds every view field; OnCreate writes to these fields after
        /// this, so calling it later would leave them null.
        /// </summary>
        void InitializeActivity()
        {
            SetContentView(Resource.Layout.sales_history);

            productName = FindViewById<TextView>(Resource.Id.textViewProdName);
			clientName = FindViewById<TextView>(Resource.Id.textViewClientName);
			prodDetailsButton = FindViewById<Button>(Resource.Id.buttonProductDetails);
			doneButton = FindViewById<Button>(Resource.Id.buttonDone);
            averageLayout = FindViewById<LinearLayout>(Resource.Id.averageLayout);

            sunday = FindViewById<TextView>(Resource.Id.textViewSundayAverage);
            monday = FindViewById<TextView>(Resource.Id.textViewMondayAverage);
            tuesday = FindViewById<TextView>(Resource.Id.textViewTuesdayAverage);
            wednesday = FindViewById<TextView>(Resource.Id.textViewWednesdayAverage);
            thursday = FindViewById<TextView>(Resource.Id.textViewThursdayAverage);
            friday = FindViewById<TextView>(Resource.Id.textViewFridayAverage);
            saturday = FindViewById<TextView>(Resource.Id.textViewSaturdayAverage);

            // Hides the no-internet frame and the done button and makes the weekday-average row
            // visible, since this screen always computes averages from local history.
            var frame = FindViewById<LinearLayout>(Resource.Id.FrameNoInternet);
            frame.Visibility = ViewStates.Gone;

            averageLayout.Visibility = ViewStates.Visible;

			historyList = FindViewById<ListView>(Resource.Id.listViewHistory);

			doneButton.Visibility = ViewStates.Gone;
        }

        /// <summary>
        /// Adapter with a single row type. GetItem returns null, so row content comes from Lines by
        /// position, and each row's id is its position.
        /// </summary>
        class ListAdapter : BaseAdapter
        {
            protected SalesHIstoryByDepActivity activity;
            public List<ParLevelHistory> Lines { get; set; }

            public ListAdapter(SalesHIstoryByDepActivity context, List<ParLevelHistory> productWithInventoryList)
            {
                // Copies the incoming list, so reassigning the activity's history field later does
                // not change what this adapter shows.
                Lines = productWithInventoryList.ToList();

                activity = context;
            }

            public override int Count
            {
                get { return Lines.Count; }
            }

            public override Java.Lang.Object GetItem(int position)
            {
                return null;
            }

            public override long GetItemId(int position)
            {
                return position;
            }

            public override int ViewTypeCount
            {
                get { return 1; }
            }

            public override int GetItemViewType(int position)
            {
                return 0;
            }

            public override View GetView(int position, View convertView, ViewGroup parent)
            {
                Android.Graphics.Color color = new Android.Graphics.Color(255, 140, 0);

                var firstTime = convertView == null;

                int resource = 0;
                resource = Resource.Layout.sales_history_detail_line;

                // Reuses convertView when the ListView offers one; all six text fields below are
                // overwritten on every call, so a recycled row never keeps values from its
                // previous entry.
                View view = convertView ?? activity.LayoutInflater.Inflate(resource, parent, false);
                
                var line = Lines[position];

                TextView textViewDateOfWeek = view.FindViewById<TextView>(Resource.Id.textViewDateDayOfWeek);
                TextView textViewOldPar = view.FindViewById<TextView>(Resource.Id.textViewOldPar);
                TextView textViewNewPar = view.FindViewById<TextView>(Resource.Id.textViewNewPar);
                TextView textViewCounted = view.FindViewById<TextView>(Resource.Id.textViewCounted);
                TextView textViewSold = view.FindViewById<TextView>(Resource.Id.textViewSold);
                TextView textViewCredit = view.FindViewById<TextView>(Resource.Id.textViewCredit);

                // The stored int weekday is cast to DayOfWeek for its name, so 1 becomes "Monday",
                // followed by a comma and the date's default string form.
                textViewDateOfWeek.Text = ((DayOfWeek)line.DayOfWeek).ToString() + ", " + line.Date.ToString();
                textViewOldPar.Text = line.OldPar.ToString();
                textViewNewPar.Text = line.NewPar.ToString();
                textViewCounted.Text = line.Counted.ToString();
                textViewSold.Text = line.Sold.ToString();
                textViewCredit.Text = line.Credit.ToString();

                return view;
            }
        }
    }
}
