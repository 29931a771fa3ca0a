/*
 * Shows the orders inside one sent-order package, chosen by a path passed in the launching intent,
 * and lets the user resend that package. OnCreate finds the package by a case-insensitive path
 * match and loads its orders into one list, which the nested adapter and the click handler share,
 * so list positions index the same orders. OnStart records the path in an ActivityState entry
 * keyed by the activity's type name, and the Back key removes it. Resending runs on the calling
 * thread and reports the result in a dialog, while the static SendAll sends every order file in
 * the configured folder on parallel background threads.
 */
using System;
using System.IO;
using System.Text;
using System.Data;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;

using Android.App;
using Android.Content;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.OS;
using System.Threading;
using Environment = System.Environment;
using DrameTia;
using static DrameTia.MyExtensions;

namespace CalbeRix
{
	
	[Activity(Label = "@string/sentOrdersInPackage", MainLauncher = false, LaunchMode=Android.Content.PM.LaunchMode.SingleTop)]			
	public class SentOrdersOrdersInPackageActivity : ElmetroActivity
	{
		/// <summary>
		/// Extra key used both to read the package path here and to pass it on to the order detail
		/// activity.
		/// </summary>
		const string pathIntent = "packagePath";

		string packagePath;
		SentOrderPackage package;
		IList<SentOrder> orders;

		ListView orderList;
		Button sendPackage;
		PackageAdapter adapter;

		protected override void OnCreate(Bundle bundle)
		{
			base.OnCreate(bundle);

			packagePath = Intent.GetStringExtra(pathIntent);
			package = SentOrderPackage.Packages().First(x => string.Equals(x.PackagePath, packagePath, StringComparison.CurrentCultureIgnoreCase));
			orders = package.PackageOrders().ToList();

			SetContentView(Resource.Layout.sentOrdersOrdersInPackage);

			orderList = FindViewById<ListView>(Resource.Id.orderList);
			sendPackage = FindViewById<Button>(Resource.Id.sentPackageButton);

			orderList.ItemClick += SentOrderSelected;
			sendPackage.Click += SendPackage_Click;

            adapter = new PackageAdapter(this, package, orders);
			orderList.Adapter = adapter;
		}

		protected override void OnStart()
		{
			
			base.OnStart();
			var state = ActivityState.GetState(GetType().FullName);
			// State is only created when none exists for this type, so an existing entry keeps
			// whatever path it already holds.
			if (state == null) {
				state = new ActivityState();
				state.ActivityType = GetType().FullName;
				state.State[pathIntent] = packagePath;
				ActivityState.AddState(state);
			}
		}

		protected override void OnResume()
		{
			base.OnResume();

			LoadNextActivity();
		}

		public override bool OnKeyDown([GeneratedEnum] Keycode keyCode, KeyEvent e)
		{
			// Saved state is dropped only on Back, and leaving by any other route keeps the entry.
			if (keyCode == Keycode.Back)
			{
				var lastState = ActivityState.GetState(GetType().FullName);

				if (lastState != null)
				{
					ActivityState.RemoveState(lastState);
				}
			}

			return base.OnKeyDown(keyCode, e);
		}
		
		protected override void OnDestroy()
		{
			base.OnDestroy();

			// Handlers are unsubscribed before the views and adapter they are attached to are
			// disposed.
			orderList.ItemClick -= SentOrderSelected;
			sendPackage.Click -= SendPackage_Click;

			orderList.Dispose();
			sendPackage.Dispose();
			adapter.Dispose();
			System.GC.Collect();
		}

		void SendPackage_Click(object sender, EventArgs e)
		{
			SendPackage();
		}

		void SentOrderSelected(object sender, AdapterView.ItemClickEventArgs e)
		{
			RecordGAEvent ("SentOrderSelected button");
			// e.Position indexes the same orders list the adapter draws from, so the tapped row
			// and the order line up.
			var order = orders[e.Position];
			var client = Client.Find(order.ClientId);
			// Only a lookup by ClientId counts here, so a row whose name the adapter found by
			// unique id still leads to the error dialog.
			if (client != null)
			{
                var intent = new Intent(this, typeof(SentOrdersOrdersListActivity));
				intent.PutExtra(pathIntent, package.PackagePath);
				intent.PutExtra("orderId", order.OrderId);
				StartActivity(intent);
            }
            else
				this.DisplayDialog(GetString(Resource.String.error), GetString(Resource.String.clientNoLongerExists));
		}

		void SendPackage()
		{
			RecordGAEvent ("SendPackage button");
			// The send runs only in the Yes callback, and cancel has a null callback, so it does
			// nothing.
			this.DisplayDialog(GetString(Resource.String.transmitOrdersConfirmation), GetString(Resource.String.confirm),
				false, GetString(Resource.String.yes), GetString(Resource.String.cancel), (sender1, e1) =>
				{
					SendIt();
				}, null);
		}

		public static void SendAll()
		{
			try
			{
				var threads = new List<Thread>();
				var files = Directory.GetFiles(Config.OrderPath);
				for (var i = 0; i < files.Length; i++)
				{
					var file = files[i];
					// Skips any path containing ".signature" after its first character, such as
					// "a.signature.zip", because signature archives are sent along with their
					// order file.
					if (file.IndexOf(".signature") > 0)
						continue;

					ThreadStart start = () =>
					{
						try
						{
						// Each order file is zipped to a fresh temp name with ".zip" appended, for
						// example "tmp1.tmp" becomes "tmp1.tmp.zip".
						var filePath = Path.GetTempFileName() + ".zip";
						DataAccess.ZipFile(file, filePath);

						NetAccess.SendTheOrders(filePath);
						
						var onlyName = Path.GetFileNameWithoutExtension(file);
						// For "/x/order1.zip" this looks for "/x/order1.signature.zip" in the same
						// folder.
						var signaturePath = Path.Combine(Path.GetDirectoryName(file), onlyName + ".signature.zip");
						if (File.Exists(signaturePath))
						{
							NetAccess.SendTheSignatures(signaturePath);
						}
						}
						catch (Exception ex)
						{
							// A failure is logged inside its own thread, so the other files keep
							// sending.
							Logger.CreateLog(ex);
						}
					};

					var thread = new Thread(start);
					thread.IsBackground = true;
					threads.Add(thread);
					thread.Start();
				}

				// Joining every thread means the final log line is written only after all sends
				// have finished, whether they succeeded or not.
				foreach (var t in threads)
				{
					t.Join();
				}

				Logger.CreateLog("sent ALL files");
			}
			catch (Exception ex)
			{
				Logger.CreateLog(ex);
			}
		}

		void SendIt()
		{
			var message = GetString(Resource.String.orderSentOk);
			var title = GetString(Resource.String.success);

			try
			{
				// The package file is sent as it is, without the zip step SendAll performs.
				NetAccess.SendTheOrders(packagePath);
				var onlyName = Path.GetFileNameWithoutExtension(packagePath);
				var signaturePath = Path.Combine(Path.GetDirectoryName(packagePath), onlyName + ".signature.zip");
				if (File.Exists(signaturePath))
				{
					NetAccess.SendTheSignatures(signaturePath);
				}
			}
			catch (Exception ex)
			{
				// An exception from either the orders or the signatures switches the dialog to the
				// error text, even when the orders themselves went through.
				Logger.CreateLog(ex);

				message = GetString(Resource.String.errorSendingOrders);
				title = GetString(Resource.String.error);
			}

			this.DisplayDialog(title, message);
		}

		class PackageAdapter : BaseAdapter
		{
			Activity activity;
			SentOrderPackage package;

			IList<SentOrder> orders;

			public PackageAdapter(Activity context, SentOrderPackage package, IList<SentOrder> orders)
			{
				this.activity = context;

				this.package = package;
				this.orders = orders;
			}

			public override int Count { get { return orders.Count; } }

			public override Java.Lang.Object GetItem(int position)
			{
				return null;
			}

			public override long GetItemId(int position)
			{
				return position;
			}

			public override Android.Views.View GetView(int position, View convertView, ViewGroup parent)
			{
				// A recycled row view is reused when one is given, and a new one is inflated only
				// otherwise.
				var view = convertView ?? activity.LayoutInflater.Inflate(Resource.Layout.sentOrdersOrderItem, parent, false);

				// The using blocks release only the managed TextView wrappers, and the views
				// themselves stay in the returned row.
				using (var clientName = view.FindViewById<TextView>(Resource.Id.clientNameTextView_)) {
				
					using (var typeView = view.FindViewById<TextView>(Resource.Id.orderTypeTextView_)) {
					
						using (var totalPrice = view.FindViewById<TextView>(Resource.Id.totalPriceTextView_)) {

							if (Config.HidePriceInTransaction)
								totalPrice.Visibility = ViewStates.Gone;

							var order = orders[position];

							var client = Client.Find(order.ClientId);

							// When the ClientId lookup fails, the client is matched by the order's
							// unique client id instead.
							if (client == null)
								client = Client.Clients.FirstOrDefault(x => x.UniqueId == order.ClientUniqueId);

							clientName.Text = client == null ? activity.GetString(Resource.String.clientNotExist) : client.ClientName;

							typeView.Text = MyExtensions.ToString(order.OrderType, activity, false);

							// Sums Qty times Price over the order's details and formats the total
							// as currency, for example 2×1.50 + 1×3 = 6, shown as "$6.00" under
							// en-US.
							totalPrice.Text = package.SentOrderDetails(order).Sum(x => x.Qty * x.Price).ToString("C", CultureInfo.CurrentCulture);

							return view;
						}
					}
				}
			}
		}

    }
}
