/*
 * Drives clock-in, breaks and clock-out for a work session held in the static Session state, which
 * outlives any one instance of this activity. OnCreate rebuilds the button states from that state.
 * With no session, only clock-in is enabled; with an open break, only end-break; otherwise
 * clock-out and start-break. A one-second timer refreshes the elapsed time on the UI thread.
 * Clock-out sends the session file, archives it under SentSessions and then clears all session
 * state, while the nested adapter lists whatever currentDetails points at.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using DrameTia;

namespace CalbeRix
{
	[Activity(Label = "@string/timeSheetActivity", MainLauncher = false, LaunchMode =Android.Content.PM.LaunchMode.SingleInstance)]
	public class TimeSheetActivity : ElmetroActivity
	{
		// UI Components
		Button clockIn;
		Button clockOut;
		Button startBreak;
		Button endBreak;
		TextView sessionInfo;
		TextView sessionDuration;
		TextView greeting;
		ListView listView;
		/// <summary>
		/// Reads its rows from this activity's currentDetails field, so that field must be
		/// reassigned before NotifyDataSetChanged whenever Session.sessionDetails is replaced.
		/// </summary>
		TimeSheetAdapter adapter;

		// Other Data
		List<SessionDetails> currentDetails;

		// Timer
		System.Timers.Timer timer;

		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
			SetContentView(Resource.Layout.TimeSheet);

			// UI
			this.clockIn = FindViewById<Button>(Resource.Id.clockIn);
			this.clockOut = FindViewById<Button>(Resource.Id.clockOut);
			this.startBreak = FindViewById<Button>(Resource.Id.startBreak);
			this.endBreak = FindViewById<Button>(Resource.Id.endBreak);
			this.sessionInfo = FindViewById<TextView>(Resource.Id.sessionInfo);
			this.sessionDuration = FindViewById<TextView>(Resource.Id.sessionDuration);
			this.greeting = FindViewById<TextView>(Resource.Id.greetings);
			this.listView = FindViewById<ListView>(Resource.Id.datax);

			// Events
			this.clockIn.Click += ClockIn_Click;
			this.clockOut.Click += ClockOut_Click;
			this.startBreak.Click += StartBreak_Click;
			this.endBreak.Click += EndBreak_Click;

			// Default Setting
			this.clockIn.Enabled = false;
			this.clockOut.Enabled = false;
			this.startBreak.Enabled = false;
			this.endBreak.Enabled = false;
			greeting.Text = GetString(Resource.String.GreetingsCaption) + " " + Config.VendorName;

			// Starts the timer here only for a session already in progress; ClockIn_Click starts
			// it otherwise, and its null check prevents a second timer.
			if (Session.session != null && timer == null)
			{
				timer = new System.Timers.Timer(1000);
				timer.Elapsed += Timer_Elapsed;
				timer.AutoReset = true;
				timer.Start();
			}

			if (Session.session == null)
			{
				this.clockIn.Enabled = true;
			}
			else
			{
				// Rebuilds the customer visit rows from Batch before the break scan below.
				GenerateSessionDetails();

				// Load the current
				this.sessionInfo.Text = GetString(Resource.String.SI_ClockIn) + ": " + Session.session.ClockIn.ToShortTimeString();

				foreach (var item in Session.sessionDetails)
				{
					if (item.detailType == SessionDetails.SessionDetailType.Break)
					{
						// An end time with zero ticks is the default DateTime and marks a break
						// still open; it becomes selectedDetail so EndBreak_Click can close it,
						// and if several are open the last one wins.
						if (item.endTime.Ticks <= 0)
						{
							this.endBreak.Enabled = true;
							Session.selectedDetail = item;
							this.sessionInfo.Text = GetString(Resource.String.SI_OnBreak);
						}
					}
				}
				
				// Only the loop above enables endBreak, so clock-out and new breaks stay disabled
				// during an open break.
				if (!this.endBreak.Enabled)
				{
					this.clockOut.Enabled = true;
					this.startBreak.Enabled = true;
				}
			}

			// Assigned after GenerateSessionDetails, because that method replaces
			// Session.sessionDetails with a new sorted list.
			currentDetails = Session.sessionDetails;
			this.adapter = new TimeSheetAdapter(this);
			this.listView.Adapter = adapter;
		}

		private void GenerateSessionDetails()
		{
			// Iterates a copy, so DeleteDetail can change Session.sessionDetails without breaking
			// this enumeration.
			var customerVisitDetails = Session.sessionDetails.ToList();

			// Drops earlier customer visit rows so that regenerating from Batch does not duplicate
			// them; break rows are kept.
			foreach (var item in customerVisitDetails)
			{
				if (item.detailType == SessionDetails.SessionDetailType.CustomerVisit)
					Session.session.DeleteDetail(item);
			}

			foreach (var item in Batch.List)
			{
				SessionDetails detail = new SessionDetails(item.Client.ClientId, SessionDetails.SessionDetailType.CustomerVisit);
				detail.startTime = item.ClockedIn;
				detail.endTime = item.ClockedOut;

				// Orders sorted newest EndDate first: the first gives the end coordinates and the
				// last gives the start, so orders ending at 10:00 and 12:00 put the start at the
				// 10:00 order and the end at the 12:00 order. A batch without orders leaves its
				// coordinates unset.
				var aux1 = item.Orders().OrderByDescending(x => x.EndDate).ToList();
				if (aux1.Count > 0)
				{
					detail.endLatitude = aux1.FirstOrDefault().Latitude;
					detail.endLongitude = aux1.FirstOrDefault().Longitude;
					detail.startLatitude = aux1.LastOrDefault().Latitude;
					detail.startLongitude = aux1.LastOrDefault().Longitude;
				}

				Session.session.AddDetail(detail);
			}

			// OrderBy with ToList yields a new list, so earlier references to the old list no
			// longer follow later changes.
			Session.sessionDetails = Session.sessionDetails.OrderBy(x => x.startTime).ToList();
		}

		private void Timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
			// The timer fires off the UI thread, so views are touched only inside RunOnUiThread.
			RunOnUiThread(() => {
			if (Session.session != null)
			{
				try
				{
					// TimeSpan.Hours holds only 0 to 23, so a 25h 3m 4s session shows 01:03:04.
					var time = DateTime.Now - Session.session.ClockIn;
					sessionDuration.Text = GetString(Resource.String.SD_Duration) + ": " + (string.Format("{0:00}:{1:00}:{2:00}", time.Hours, time.Minutes, time.Seconds));
				}
				catch
				{
					sessionDuration.Text = GetString(Resource.String.SD_ClockOut) + ": " + DateTime.Now.ToShortTimeString();
				}
			}
			});
		}

		void ClockIn_Click(object sender, EventArgs e)
		{
			if (Session.session == null)
			{
				adapter.NotifyDataSetChanged();

				var session = new Session(Config.SalesmanId, DateTime.Now);
				Session.session = session;
				Session.session.StartLatitude = DataAccess.LastLatitude;
				Session.session.StartLongitude = DataAccess.LastLongitude;

				this.clockIn.Enabled = false;
				this.clockOut.Enabled = true;
				this.startBreak.Enabled = true;
				this.endBreak.Enabled = false;

				if (timer == null)
				{
					timer = new System.Timers.Timer(1000);
					timer.Elapsed += Timer_Elapsed;
					timer.AutoReset = true;
					timer.Start();
				}

				this.sessionInfo.Text = GetString(Resource.String.SI_ClockIn) + ": " + session.ClockIn.ToShortTimeString();
				// Saves only after the start coordinates are set.
				Session.session.Save();
			}
		}

		void ClockOut_Click(object sender, EventArgs e)
		{
			// Check if the user can clock out(fullfill the criteria)
			if (Order.Orders.Count() > 0)
			{
				// Clock-out is refused while any order exists, and the session is left untouched.
				Toast.MakeText(this, GetString(Resource.String.TS_DisableClockOut), ToastLength.Short).Show();
				return;
			}

			// The end coordinates and ClockOut are set before sending, so they remain set if the
			// send fails and the session stays open; a later attempt overwrites them.
			Session.session.EndLatitude = DataAccess.LastLatitude;
			Session.session.EndLongitude = DataAccess.LastLongitude;

			Session.session.ClockOut = DateTime.Now;

			try
			{
				// A false result keeps the session active and shows the toast in the else branch.
				var status = DataAccess.SendCurrentSession(Path.Combine(Config.SessionPath, "SessionFile.cvs"));

				if (status) 
				{
					// Copy the file
					// Check if the directory exists
					var path = Path.Combine(Config.SessionPath, "SentSessions");
					if (!Directory.Exists(path))    
					{
						Directory.CreateDirectory(path);
					}

					// Check if the files exist
					bool flag1 = Directory.Exists(path);
					bool flag2 = File.Exists(Path.Combine(Config.SessionPath, "SessionFile.cvs"));

					if (flag1 && flag2)
					{

						string sourceFile = Path.Combine(Config.SessionPath, "SessionFile.cvs");
						// The new GUID in the name keeps repeated archives of the same session id
						// apart, since File.Copy without overwrite throws when the target exists.
						string destFile = Path.Combine(path, "lastSessionFileSave_id" + Session.session.SessionUniqueId + "_" + Guid.NewGuid().ToString() + ".cvs");

						File.Copy(sourceFile, destFile); // Copy file

						// Deleting after the copy leaves no pending session file in SessionPath.
						File.Delete(Path.Combine(Config.SessionPath, "SessionFile.cvs"));
					}

					// Update the UI
					this.sessionInfo.Text = GetString(Resource.String.SI_ClockIn) + ": " + Session.session.ClockIn.ToShortTimeString();
					this.sessionDuration.Text = GetString(Resource.String.SD_ClockOut) + ": " + Session.session.ClockOut.ToShortTimeString();

					// Session.session is nulled last, because ClearDetails is called through it.
					Session.selectedDetail = null;
					Session.sessionDetails.Clear();
					Session.session.ClearDetails();
					Session.session = null;

					// Empties the list the adapter reads, so it shows no rows.
					currentDetails.Clear();

					this.clockOut.Enabled = false;
					this.startBreak.Enabled = false;
					this.endBreak.Enabled = false;
					this.clockIn.Enabled = true;
				}
				else
				{
					Toast.MakeText(this, GetString(Resource.String.SessionFileCouldntBeSaved), ToastLength.Long).Show();
				}
			}
			catch(Exception ex)
			{
				// Exceptions are only logged; steps already done, such as the copied file or
				// cleared state, are not undone.
				Logger.CreateLog("Error in the clock out: " + ex.Message);
			}
		}

		void StartBreak_Click(object sender, EventArgs e)
		{
			try
			{
				if (Session.session != null)
				{
					// Client id 0 marks a break row, which the adapter labels with the lockout
					// caption.
					var sessionDetail = new SessionDetails(0, SessionDetails.SessionDetailType.Break);
					sessionDetail.startTime = DateTime.Now;
					sessionDetail.startLatitude = DataAccess.LastLatitude;
					sessionDetail.startLongitude = DataAccess.LastLongitude;

					Session.session.AddDetail(sessionDetail);
					// Remembers the open break so that EndBreak_Click can close it.
					Session.selectedDetail = sessionDetail;

					this.startBreak.Enabled = false;
					this.endBreak.Enabled = true;
					this.clockOut.Enabled = false;
					this.clockIn.Enabled = false;

					this.sessionInfo.Text = GetString(Resource.String.SI_OnBreak);

					Session.session.Save();

					// Update list
					currentDetails = Session.sessionDetails;
					adapter.NotifyDataSetChanged();
				}
			}
			catch(Exception ex)
			{
				Logger.CreateLog("Error in the start break: " + ex.Message);
			}
		}

		void EndBreak_Click(object sender, EventArgs e)
		{
			try
			{
				if (Session.session != null)
				{
					var d = Session.selectedDetail;
					// Only a break selected by StartBreak_Click or OnCreate is closed; otherwise
					// the click does nothing.
					if (d != null && d.detailType == SessionDetails.SessionDetailType.Break)
					{
						var currentTime = DateTime.Now;

						// Passes the end time and end coordinates of the open break to the
						// session.
						Session.session.EditDetail(d, currentTime, DataAccess.LastLatitude, DataAccess.LastLongitude);

						Session.selectedDetail = null;
						this.sessionInfo.Text = "";

						this.endBreak.Enabled = false;
						this.startBreak.Enabled = true;
						this.clockOut.Enabled = true;

						Session.session.Save();

						// Update List
						currentDetails = Session.sessionDetails;
						adapter.NotifyDataSetChanged();
					}
				}
			}
			catch(Exception ex)
			{
				Logger.CreateLog("Error in the end break: " + ex.Message);
			}
		}

		private class TimeSheetAdapter : BaseAdapter
		{
			TimeSheetActivity activity;
			public TimeSheetAdapter(TimeSheetActivity context)
			{
				this.activity = context;
			}

			public override int Count
			{
				get
				{
					// The row count follows currentDetails directly.
					return activity.currentDetails.Count;
				}
			}

			public override Java.Lang.Object GetItem(int position)
			{
				// GetView reads rows from currentDetails by position, so no item object is
				// returned.
				return null;
			}

			public override long GetItemId(int position)
			{
				return position;
			}

			public override bool IsEnabled(int position)
			{
				// Every row is disabled, so tapping a row does nothing.
				return false;
			}

			public override View GetView(int position, View convertView, ViewGroup parent)
			{
                // Reuses a recycled row when one is given, otherwise inflates a new one.
                View row = convertView ?? activity.LayoutInflater.Inflate(Resource.Layout.TimeSheetAdapter, parent, false);

				using (var customerName = row.FindViewById<TextView>(Resource.Id.customerName))
				using (var start = row.FindViewById<TextView>(Resource.Id.start))
				using (var end = row.FindViewById<TextView>(Resource.Id.end))
				using (var total = row.FindViewById<TextView>(Resource.Id.total))
				{
					var curr = activity.currentDetails[position];

					if (curr.clientId == 0)
					{
						customerName.Text = activity.GetString(Resource.String.TS_LockoutClient);
					}
					else
					{
						customerName.Text = Client.Find(curr.clientId).ClientName;
					}
					start.Text = curr.startTime.ToShortTimeString();

					// An open detail shows the ongoing caption and an empty total; a closed one
					// shows its duration, so 09:15 to 10:40 gives 01:25:00.
					if (curr.endTime.Ticks <= 0)
					{
						end.Text = activity.GetString(Resource.String.SD_OnGoing);
						total.Text = "";
					}
					else
					{
						end.Text = curr.endTime.ToShortTimeString();
						var time = curr.endTime - curr.startTime;
						total.Text = string.Format("{0:00}:{1:00}:{2:00}", time.Hours, time.Minutes, time.Seconds);
					}

					return row;
				}
			}
		}
	}
}
