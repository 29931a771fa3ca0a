/*
 * Shows the invoice payments kept on the device in a list and lets the user open, add or send
 * them. OnCreateView wires the list, its adapter and two buttons. OnResume and the end of every
 * send call RefreshUI, which reloads the adapter from InvoicePayment.List so payments saved on
 * other screens appear. Sending runs on a pool thread behind a progress dialog and goes back to
 * the UI thread to report the outcome.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using DrameTia;

namespace CalbeRix
{
	/// <summary>
	/// The payments tab of the main screen: the payments taken and not sent yet (InvoicePayment.List). A row opens the
	/// payment to change it, Add payment asks for the client, Send payments sends them all to the server.
	/// </summary>
	public class PaymentFragment : MyPaymentFragment
	{
		ListView list;
		Button addPayment;
		Button sendPayments;
		PaymentAdapter adapter;

		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			var view = inflater.Inflate(Resource.Layout.paymentfragmentlayout, container, false);

			list = view.FindViewById<ListView>(Resource.Id.PaymentFragmentLayoutList);
			addPayment = view.FindViewById<Button>(Resource.Id.PaymentFragmentLayoutAddPayment);
			sendPayments = view.FindViewById<Button>(Resource.Id.PaymentFragmentLayoutSendPayments);

			// The adapter keeps the activity so it can inflate row layouts.
			adapter = new PaymentAdapter(Activity);
			list.Adapter = adapter;
			list.ItemClick += List_ItemClick;
			addPayment.Click += AddPayment_Click;
			sendPayments.Click += SendPayments_Click;

			return view;
		}

		public override void OnResume()
		{
			base.OnResume();

			RefreshUI();
		}

		void RefreshUI()
		{
			// ToList gives the adapter its own snapshot; the positions List_ItemClick receives
			// index into this snapshot.
			adapter.Payments = InvoicePayment.List.ToList();
			adapter.NotifyDataSetChanged();
			// Sending is disabled while there is nothing to send.
			sendPayments.Enabled = adapter.Payments.Count > 0;
		}

		void List_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
		{
			(Activity as ElmetroActivity).RecordGAEvent("Payment selected");

			// The position picks the same payment that drew the row. The id travels as a string,
			// and goBackToMainActivity 1 makes the edit screen return to the main screen when it
			// closes.
			var payment = adapter.Payments[e.Position];
			var intent = new Intent(Activity, typeof(PaymentSetValuesActivity));
			intent.PutExtra("paymentId", payment.Id.ToString());
			intent.PutExtra("goBackToMainActivity", 1);
			StartActivity(intent);
		}

		void AddPayment_Click(object sender, EventArgs e)
		{
			(Activity as ElmetroActivity).RecordGAEvent("Add payment button");

			// Without a usable login the user is asked to log in and no client picker opens.
			if (!DataAccess.CanUseApplication())
			{
				Activity.DisplayDialog(GetString(Resource.String.nouser), GetString(Resource.String.loginpls));
				return;
			}

			StartActivity(new Intent(Activity, typeof(PaymentSelectClientActivity)));
		}

		void SendPayments_Click(object sender, EventArgs e)
		{
			(Activity as ElmetroActivity).RecordGAEvent("Send payments button");

			// Send runs only from the yes button; the no button has no handler.
			Activity.DisplayDialog(GetString(Resource.String.sendPayments), GetString(Resource.String.areyousure), false, GetString(Resource.String.yes), GetString(Resource.String.no),
				(sender1, e1) => Send(), null);
		}

		void Send()
		{
			// The activity is read once so that the background work and its callback use the same
			// reference.
			var activity = Activity;
			var progressDialog = ProgressDialog.Show(activity, GetString(Resource.String.please_wait), GetString(Resource.String.connectingtoserver), true);
			// The message starts as success and is replaced only when the send throws.
			string message = GetString(Resource.String.paymentsSentSuccessfully);

			ThreadPool.QueueUserWorkItem(state =>
			{
				try
				{
					DataAccess.SendInvoicePaymentsBySource(InvoicePayment.List.ToList(), true);
				}
				catch (Exception ex)
				{
					Logger.CreateLog(ex);
					message = activity.GetString(Resource.String.paymentSendFailed);
				}
				finally
				{
					// Because this sits in finally, the progress dialog is hidden and a result is
					// shown whether the send succeeded or failed. The work is marshalled to the UI
					// thread, and RefreshUI then shows whatever InvoicePayment.List holds after
					// the send.
					activity.RunOnUiThread(() =>
					{
						progressDialog.Hide();
						activity.DisplayDialog(activity.GetString(Resource.String.payments), message);
						RefreshUI();
					});
				}
			});
		}

		/// <summary>
		/// Binds the payments snapshot to row views and reuses convertView when Android passes one.
		/// GetItem returns null, so rows are read from Payments by position, and GetItemId is the
		/// payment id.
		/// </summary>
		class PaymentAdapter : BaseAdapter
		{
			readonly Activity activity;

			public List<InvoicePayment> Payments { get; set; }

			public PaymentAdapter(Activity activity)
			{
				this.activity = activity;
				Payments = new List<InvoicePayment>();
			}

			public override int Count
			{
				get { return Payments.Count; }
			}

			public override Java.Lang.Object GetItem(int position)
			{
				return null;
			}

			public override long GetItemId(int position)
			{
				return Payments[position].Id;
			}

			public override View GetView(int position, View convertView, ViewGroup parent)
			{
				var view = convertView ?? activity.LayoutInflater.Inflate(Resource.Layout.paymentfragmentcelllayout, parent, false);
				var payment = Payments[position];

				// Invoice numbers come first, then printed order ids. For example, invoices 1001
				// and 1002 plus order A7 give "1001, 1002, A7".
				var documents = payment.Invoices().Select(x => x.InvoiceNumber).Concat(payment.Orders().Select(x => x.PrintedOrderId));

				view.FindViewById<TextView>(Resource.Id.PaymentFragmentCellLayoutClientName).Text = payment.Client.ClientName;
				view.FindViewById<TextView>(Resource.Id.PaymentFragmentCellLayoutInvoiceNumber).Text = string.Join(", ", documents);
				view.FindViewById<TextView>(Resource.Id.PaymentFragmentCellLayoutPaidAmount).Text = payment.TotalPaid.ToString("C");
				// Distinct keeps each method once, so two cash components and one check show
				// "Cash, Check".
				view.FindViewById<TextView>(Resource.Id.PaymentFragmentCellLayoutPaymentMethod).Text = string.Join(", ", payment.Components.Select(x => x.PaymentMethod).Distinct());

				return view;
			}
		}
	}
}
