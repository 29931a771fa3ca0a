using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using DrameTia;

namespace CalbeRix
{
	/// <summary>
	/// Self service with more than one client on the device: the client chosen gets his order (a new one, in a new
	/// batch, when he has none), which opens in the self service template, or in the check out when it has lines.
	/// </summary>
	[Activity(Label = "@string/clients", MainLauncher = false, LaunchMode = Android.Content.PM.LaunchMode.SingleTop)]
	public class SelfServiceClientListActivity : ElmetroActivity
	{
		List<Client> clients;

		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);

			SetContentView(Resource.Layout.SelfServiceClientListLayout);

			clients = Client.Clients.OrderBy(x => x.ClientName).ToList();

			var listView = FindViewById<ListView>(Resource.Id.listView);
			listView.Adapter = new ArrayAdapter<string>(this, Android.Resource.Layout.SimpleListItem1, clients.Select(x => x.ClientName).ToList());
			listView.ItemClick += ListView_ItemClick;
		}

		protected override void OnStart()
		{
			base.OnStart();

			// the clients come right after the login screen that opened them: any screen left open before is done
			if (ActivityState.GetState(GetType().FullName) == null)
			{
				ActivityState.RemoveStatesUntilGetType(typeof(LoginConfigActivity).FullName);
				ActivityState.AddState(new ActivityState { ActivityType = GetType().FullName });
			}
		}

		protected override void OnResume()
		{
			base.OnResume();
			LoadNextActivity();
		}

		public override bool OnKeyDown(Keycode keyCode, KeyEvent e)
		{
			if (keyCode == Keycode.Back)
			{
				var state = ActivityState.GetState(GetType().FullName);
				if (state != null)
					ActivityState.RemoveState(state);
			}

			return base.OnKeyDown(keyCode, e);
		}

		void ListView_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
		{
			var client = clients[e.Position];
			client.EnsureInvoicesAreLoaded();
			client.EnsurePreviouslyOrdered();

			var order = Order.Orders.FirstOrDefault(x => x.Client.ClientId == client.ClientId);
			if (order == null)
			{
				var batch = new Batch(client);
				batch.Client = client;
				batch.ClockedIn = System.DateTime.Now;
				batch.Save();

				order = new Order(client, true)
				{
					AsPresale = true,
					OrderType = OrderType.Order,
					SalesmanId = Config.SalesmanId,
					BatchId = batch.Id
				};

				var companies = SalesmanAvailableCompany.GetCompanies(Config.SalesmanId, client.ClientId);
				if (companies.Count > 0)
				{
					order.CompanyName = companies[0].CompanyName;
					order.CompanyId = companies[0].CompanyId;
				}

				order.Save();
			}

			var intent = new Intent(this, order.Details.Count == 0 ? typeof(SelfServiceTemplateActivity) : typeof(SelfServiceCheckOutActivity));
			intent.PutExtra("orderIdIntent", order.OrderId);
			StartActivity(intent);
		}
	}
}
