/*
 * Builds or edits one client payment made of components, each holding a method, an amount, a
 * reference and comments, and saves it. OnCreate works out the payment, its invoices, its orders
 * and its client from the intent extras in a fixed order of precedence. It then copies the
 * components, so edits stay on this screen until Save. EditComponent adds, changes or removes a
 * component through a dialog, and each change calls RefreshUI to recompute the open amount, the
 * total paid and the remainder. Save and Delete both leave through Close.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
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
	/// Takes a client's payment: of the invoices (extra invoicesId), of the orders just taken (extra ordersId), on his
	/// account (extra clientIdIntent), or changes a payment already taken (extra paymentId). Each way of paying (cash,
	/// a check with its number...) is a component of the payment; Save keeps it in InvoicePayment.List.
	/// </summary>
	[Activity(Label = "@string/payment", MainLauncher = false, LaunchMode = Android.Content.PM.LaunchMode.SingleTop)]
	public class PaymentSetValuesActivity : ElmetroActivity
	{
		const string paymentIdIntent = "paymentId";
		const string invoicesIdIntent = "invoicesId";
		const string ordersIdIntent = "ordersId";
		const string goBackToMainActivityIntent = "goBackToMainActivity";
		const string clientIdIntent = "clientIdIntent";

		// what goes to the server as the payment method
		static readonly string[] paymentMethods = { "Cash", "Check", "Credit Card", "Money Order", "Transfer" };

		/// <summary>
		/// Null until an existing payment is found or Save creates one. The delete button's
		/// visibility and RefreshUI's exclusion of this payment's own share depend on it.
		/// </summary>
		InvoicePayment payment;
		Client client;
		/// <summary>
		/// Comma-separated invoice ids; Invoices() resolves them against the open invoices each
		/// time it is called.
		/// </summary>
		string invoicesId;
		List<Order> orders = new List<Order>();
		/// <summary>
		/// Working components; the payment only receives this list on Save.
		/// </summary>
		List<PaymentComponent> components;
		bool goBackToMainActivity;

		TextView openAmount;
		TextView totalPaid;
		TextView stillOpen;
		ListView paymentList;

		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);

			// An explicit payment id takes precedence and is matched as an invariant-culture
			// string.
			string paymentId = Intent.GetStringExtra(paymentIdIntent);
			if (!string.IsNullOrEmpty(paymentId))
				payment = InvoicePayment.List.FirstOrDefault(x => x.Id.ToString(CultureInfo.InvariantCulture) == paymentId);

			invoicesId = Intent.GetStringExtra(invoicesIdIntent);
			string ordersId = Intent.GetStringExtra(ordersIdIntent);
			if (!string.IsNullOrEmpty(ordersId))
			{
				var ids = ordersId.Split(',');
				orders = Order.Orders.Where(x => ids.Contains(x.OrderId.ToString(CultureInfo.InvariantCulture))).ToList();
			}

			// A payment already taken for these orders is found by its OrderId, which is the
			// orders' UniqueIds joined in Order.Orders order. For example, orders with UniqueIds a
			// and b match an OrderId of "a,b" but not "b,a".
			if (payment == null && orders.Count > 0)
			{
				string uniqueIds = string.Join(",", orders.Select(x => x.UniqueId));
				payment = InvoicePayment.List.FirstOrDefault(x => x.OrderId == uniqueIds);
			}

			// A found payment overrides the extras: its own invoices, orders and client are used.
			if (payment != null)
			{
				invoicesId = payment.InvoicesId;
				orders = payment.Orders();
				client = payment.Client;
			}

			// The client is found in this order: the first matching open invoice, then the first
			// order, then the clientIdIntent extra parsed as an integer.
			if (client == null)
			{
				var invoice = Invoices().FirstOrDefault();
				if (invoice != null)
					client = invoice.Client;
				else if (orders.Count > 0)
					client = orders[0].Client;
				else
				{
					string clientId = Intent.GetStringExtra(clientIdIntent);
					if (!string.IsNullOrEmpty(clientId))
						client = Client.Find(Convert.ToInt32(clientId, CultureInfo.InvariantCulture));
				}
			}

			// Nothing can be shown or saved without a client, so the screen closes.
			if (client == null)
			{
				Logger.CreateLog("PaymentSetValuesActivity without client");
				Finish();
				return;
			}

			// Any value above zero, whether stored as an int or as a string, turns on the return
			// to the main screen.
			if (Intent.Extras != null && Intent.Extras.Get(goBackToMainActivityIntent) != null)
				goBackToMainActivity = Convert.ToInt32(Intent.Extras.Get(goBackToMainActivityIntent).ToString(), CultureInfo.InvariantCulture) > 0;

			// Each stored component is wrapped in a new PaymentComponent built from it, so the
			// stored payment only changes when Save assigns this list.
			components = payment != null ? payment.Components.Select(x => new PaymentComponent(x)).ToList() : new List<PaymentComponent>();

			SetContentView(Resource.Layout.paymentsetvaluesactivitylayout);

			FindViewById<TextView>(Resource.Id.PaymentSetValuesActivityLayoutClientName).Text = client.ClientName;
			var documents = Invoices().Select(x => x.InvoiceNumber).Concat(orders.Select(x => x.PrintedOrderId)).ToList();
			FindViewById<TextView>(Resource.Id.PaymentSetValuesActivityLayoutDocNumber).Text = GetString(Resource.String.documentsData) + string.Join(", ", documents);
			openAmount = FindViewById<TextView>(Resource.Id.PaymentSetValuesActivityLayoutOpenAmount);
			totalPaid = FindViewById<TextView>(Resource.Id.PaymentSetValuesActivityLayoutTotalPaid);
			stillOpen = FindViewById<TextView>(Resource.Id.PaymentSetValuesActivityLayoutStillOpenAmount);
			paymentList = FindViewById<ListView>(Resource.Id.PaymentSetValuesActivityLayoutPaymentList);

			// Rows are built from components in order, so the tapped position is the component's
			// index.
			paymentList.ItemClick += (sender, e) => EditComponent(components[e.Position]);
			FindViewById<Button>(Resource.Id.PaymentSetValuesActivityLayoutAddPayment).Click += (sender, e) => EditComponent(null);
			FindViewById<Button>(Resource.Id.PaymentSetValuesActivityLayoutSavePayment).Click += SavePayment_Click;
			var deleteButton = FindViewById<Button>(Resource.Id.PaymentSetValuesActivityLayoutDeletePayment);
			deleteButton.Click += DeletePayment_Click;
			// Only an existing payment can be deleted.
			deleteButton.Visibility = payment != null ? ViewStates.Visible : ViewStates.Gone;

			RefreshUI();
		}

		/// <summary>
		/// Returns the open invoices whose ids appear in invoicesId. An empty or null string gives
		/// an empty list, and ids of invoices that are no longer open are dropped.
		/// </summary>
		List<Invoice> Invoices()
		{
			if (string.IsNullOrEmpty(invoicesId))
				return new List<Invoice>();
			var ids = invoicesId.Split(',');
			return Invoice.OpenInvoices.Where(x => ids.Contains(x.InvoiceId.ToString(CultureInfo.InvariantCulture))).ToList();
		}

		void RefreshUI()
		{
			// what other payments already took of an invoice is no longer open, as SelectInvoiceActivity counts it
			double open = Invoices().Sum(x => Math.Max(0, x.Balance - InvoicePayment.List.Where(p => p != payment && p.Invoices().Contains(x)).Sum(p => p.TotalPaid)))
				+ orders.Sum(x => x.OrderTotalCost());
			// Example: an invoice balance of 100 with 30 already taken by another payment counts
			// 70, and an order totalling 50 raises open to 120. Components of 80 then leave 40
			// still open, while paying 150 shows 0 because the remainder is floored at zero.
			double paid = components.Sum(x => x.Amount);

			openAmount.Text = GetString(Resource.String.openData) + open.ToString("C");
			totalPaid.Text = GetString(Resource.String.payments) + ": " + paid.ToString("C");
			stillOpen.Text = GetString(Resource.String.balance) + Math.Max(0, open - paid).ToString("C");

			// The list adapter is rebuilt on every refresh. A reference is shown as " #ref" only
			// when one is set, so a check of 50 with reference 1234 shows "Check: ", then 50 in
			// currency format, then " #1234".
			paymentList.Adapter = new ArrayAdapter<string>(this, Android.Resource.Layout.SimpleListItem1,
				components.Select(x => x.PaymentMethod + ": " + x.Amount.ToString("C") + (string.IsNullOrEmpty(x.Ref) ? "" : " #" + x.Ref)).ToList());
		}

		// a new component when null; Delete takes the component out
		void EditComponent(PaymentComponent component)
		{
			// The dialog's form is inflated without a parent because AlertDialog hosts it.
			var view = LayoutInflater.Inflate(Resource.Layout.paymentsetvaluesactivitylayoutinvoicecell, null);
			var method = view.FindViewById<Spinner>(Resource.Id.PaymentSetValuesCellLayoutPaymentMethodSpinner);
			var amount = view.FindViewById<EditText>(Resource.Id.PaymentSetValuesCellLayoutAmount);
			var checkNumber = view.FindViewById<EditText>(Resource.Id.PaymentSetValuesCellLayoutCheckNumber);
			var comments = view.FindViewById<EditText>(Resource.Id.PaymentSetValuesCellLayoutComments);

			method.Adapter = new ArrayAdapter<string>(this, Android.Resource.Layout.SimpleSpinnerItem, paymentMethods);
			if (component != null)
			{
				// A stored method that is not in the list falls back to the first entry, Cash,
				// because IndexOf returns -1 and Max lifts it to 0.
				method.SetSelection(Math.Max(0, Array.IndexOf(paymentMethods, component.PaymentMethod)));
				amount.Text = component.Amount.ToString(CultureInfo.CurrentCulture);
				checkNumber.Text = component.Ref;
				comments.Text = component.Comments;
			}

			var builder = new AlertDialog.Builder(this);
			builder.SetTitle(GetString(Resource.String.payment));
			builder.SetView(view);
			builder.SetPositiveButton(GetString(Resource.String.ok), (sender, e) =>
			{
				double value;
				// Amounts are parsed in the current culture and must be above zero. On failure an
				// alert is shown and the component is left as it was.
				if (!double.TryParse(amount.Text, NumberStyles.Any, CultureInfo.CurrentCulture, out value) || value <= 0)
				{
					this.DisplayDialog(GetString(Resource.String.alert), GetString(Resource.String.aminvalid));
					return;
				}

				// A new component joins the list only after a valid amount, so cancelling or a bad
				// amount adds nothing.
				if (component == null)
				{
					component = new PaymentComponent();
					components.Add(component);
				}

				// The spinner is filled from paymentMethods, so its position indexes the same
				// array.
				component.PaymentMethod = paymentMethods[method.SelectedItemPosition];
				component.Amount = value;
				component.Ref = checkNumber.Text;
				component.Comments = comments.Text;
				RefreshUI();
			});
			// Delete is offered only when an existing component is being edited.
			if (component != null)
				builder.SetNeutralButton(GetString(Resource.String.delete), (sender, e) =>
				{
					components.Remove(component);
					RefreshUI();
				});
			builder.SetNegativeButton(GetString(Resource.String.cancel), (sender, e) => { });
			builder.Create().Show();
		}

		void SavePayment_Click(object sender, EventArgs e)
		{
			RecordGAEvent("Save payment button");

			// A payment needs at least one component.
			if (components.Count == 0)
			{
				this.DisplayDialog(GetString(Resource.String.alert), GetString(Resource.String.aminvalid));
				return;
			}

			// A new payment records the invoice ids and the orders' UniqueIds, joined in the same
			// order OnCreate uses to find it again.
			if (payment == null)
			{
				payment = new InvoicePayment(client);
				payment.InvoicesId = invoicesId;
				payment.OrderId = orders.Count > 0 ? string.Join(",", orders.Select(x => x.UniqueId)) : null;
			}

			// Assigning the working list replaces the payment's components, removals included.
			payment.Components = components;
			payment.Save();

			Close();
		}

		void DeletePayment_Click(object sender, EventArgs e)
		{
			this.DisplayDialog(GetString(Resource.String.delete), GetString(Resource.String.areYouSureDelete), false, GetString(Resource.String.yes), GetString(Resource.String.no),
				(sender1, e1) =>
				{
					// The payment is set here because the delete button is visible only for an
					// existing payment.
					payment.Delete();
					Close();
				}, null);
		}

		/// <summary>
		/// Returns to the main screen when the opener asked for it, as the payments tab does;
		/// otherwise the screen just finishes.
		/// </summary>
		void Close()
		{
			if (goBackToMainActivity)
				GoBackToMainActivity();
			else
				Finish();
		}
	}
}
