/*
 * Lists a client's open invoices and finished orders, with each item's remaining open amount, so
 * the user can tick some and go on to record a payment. OnCreate reads the client id and two
 * origin flags from the intent, then builds masterList by netting every entry of
 * InvoicePayment.List against each invoice balance or order total, and drops anything already
 * fully paid. The list, the ListAdapter and RefreshTotal all share masterList: ticking a row sets
 * its Checked flag and recomputes the totals. Either button starts PaymentSetValuesActivity,
 * passing the selected ids or the client id.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using DrameTia;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace CalbeRix
{
    [Activity(Label = "@string/selectInvoice", MainLauncher = false, LaunchMode = Android.Content.PM.LaunchMode.SingleTop)]
    public class SelectInvoiceActivity : ElmetroActivity
    {
        /// <summary>
        /// Extra keys, read in OnCreate and written again when PaymentSetValuesActivity is started.
        /// </summary>
        public const string clientIdIntent = "clientIdIntent";
        public const string fromPaymentTabIntent = "fromPaymentTabIntent";
        public const string fromClientDetailsIntent = "fromClientDetailsIntent";
        /// <summary>
        /// One row of the list: exactly one of Order or Invoice is set, Open is what remains after
        /// the payments already recorded, and Checked is the row's selection state.
        /// </summary>
        class T
        {
            public Order Order { get; set; }
            public Invoice Invoice { get; set; }
            public double Open { get; set; }
            public bool Checked { get; set; }
        }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            InitializeActivity();

            // The client id is read through Get(...).ToString(), so an extra stored as either a
            // string or an int is accepted; CreditAccount_Click passes it back as a string.
            // Without the extra, clientId stays 0.
            if (Intent.Extras != null && Intent.Extras.Get(clientIdIntent) != null)
            {
                clientId = Convert.ToInt32(Intent.Extras.Get(clientIdIntent).ToString());
            }

            // Stored as an int flag, where any value above zero means true.
            if (Intent.Extras != null && Intent.Extras.Get(fromPaymentTabIntent) != null)
            {
                fromSelectClient = Intent.GetIntExtra(fromPaymentTabIntent, 0) > 0;
            }

            if (Intent.Extras != null && Intent.Extras.Get(fromClientDetailsIntent) != null)
            {
                fromClientDetails = Intent.GetIntExtra(fromClientDetailsIntent, 0) > 0;
            }

            // InitializeActivity must have run before this point, because the code below writes to
            // views such as invoiceList and addPayment.
            masterList = new List<T>();

            // With credits shown, invoices are processed in ascending balance order, so
            // negative-balance credits come first. The amounts they consume are then charged
            // against later invoices on the same payment, and the result is sorted by date.
            if (Config.ShowInvoicesCreditsInPayments)
            {
                // Maps a payment Id to the absolute amounts of the credits that payment has
                // already absorbed.
                Dictionary<int, List<double>> inUsePayment = new Dictionary<int, List<double>>();

                for (int i = 0; i < Invoice.OpenInvoices.Count; i++)
                {
                    // The sorted copy is rebuilt on each pass and indexed by i. Walking i from 0
                    // visits the invoices from lowest to highest balance.
                    List<Invoice> locals = Invoice.OpenInvoices.OrderBy(x => x.Balance).ToList();

                    Invoice aux = locals[i];
                    if (aux.ClientId != clientId)
                        continue;

                    // Each payment whose comma-separated InvoicesId contains this invoice's id
                    // reduces Open. Setting n to null marks the invoice as settled and ends the
                    // scan.
                    T n = new T() { Invoice = aux, Open = aux.Balance };
                    foreach (var payment in InvoicePayment.List)
                    {
                        if (n == null)
                            break;

                        if (!String.IsNullOrEmpty(payment.InvoicesId))
                        {
                            String[] paymentIds = payment.InvoicesId.Split(',');

                            String compareInvoice = aux.InvoiceId.ToString();

                            foreach (String paymentInvoice in paymentIds)
                            {
                                if (compareInvoice == paymentInvoice)
                                {
                                    // A credit that a payment references is recorded against that
                                    // payment and is not listed. For example, a -30 credit adds 30
                                    // under the payment's Id.
                                    if (n.Open < 0)
                                    {
                                        if (!inUsePayment.Keys.Contains(payment.Id))
                                            inUsePayment.Add(payment.Id, new List<double> { Math.Abs(n.Open) });
                                        else
                                            inUsePayment[payment.Id].Add(Math.Abs(n.Open));

                                        n = null;
                                        break;
                                    }
                                    else if (payment.TotalPaid >= n.Open)
                                    {
                                        n = null;
                                        break;
                                    }
                                    else
                                    {
                                        // Example: the payment above has TotalPaid 50, and a later
                                        // invoice has Open 100. Because 50 < 100, lessUsedAmounts
                                        // is 30, and Open becomes 100 - (50 + 30) = 20.
                                        double lessUsedAmounts = 0;
                                        if (inUsePayment.ContainsKey(payment.Id))
                                        {
                                            lessUsedAmounts = inUsePayment[payment.Id].Sum(x => x);
                                        }

                                        n.Open -= payment.TotalPaid + lessUsedAmounts;
                                    }
                                }
                            }
                        }
                    }

                    // Only rows with a positive remainder, or with a negative one (a credit that
                    // no payment used), are kept. Rows at exactly zero are dropped.
                    if (n != null && n.Open > 0)
                        masterList.Add(n);

                    if (Config.ShowInvoicesCreditsInPayments && n != null && n.Open < 0)
                    {
                        masterList.Add(n);
                    }

                    // Called on each iteration as rows are added. Nothing is checked yet, so only
                    // the balance label gains value.
                    RefreshTotal();
                }

                // Only finished, non-voided orders for this client are candidates, and each starts
                // with its full OrderTotalCost as the open amount.
                List<Order> locals2 = Order.Orders.Where(x => x.Finished && !x.Voided && x.Client.ClientId == clientId).ToList();

                foreach (Order aux in locals2)
                {
                    T n = new T() { Order = aux, Open = aux.OrderTotalCost() };
                    foreach (var payment in InvoicePayment.List)
                    {
                        if (n == null)
                            break;

                        if (payment.Orders().Count > 0)
                        {
                            String compareOrderId = aux.OrderId.ToString();

                            foreach (var paymentOrderId in payment.Orders())
                            {
                                if (paymentOrderId == aux)
                                {
                                    // A payment covers its orders in list order, so this order
                                    // gets what remains after the costs of the orders ahead of it,
                                    // floored at 0. Example: TotalPaid 150 across A(100) then
                                    // B(80) gives B 50, and B's Open becomes 30.
                                    double paidForOrder = Math.Max(0, payment.TotalPaid - payment.Orders().TakeWhile(o => o != aux).Sum(o => o.OrderTotalCost()));
                                    if (paidForOrder >= n.Open)
                                    {
                                        n = null;
                                        break;
                                    }
                                    else
                                        n.Open -= paidForOrder;
                                }
                            }
                        }
                    }

                    if (n != null && n.Open > 0)
                        masterList.Add(n);
                }

                // Newest first. Invoice rows use the invoice date and order rows use the order
                // date.
                masterList = masterList.OrderByDescending(x => x.Order == null ? x.Invoice.Date : x.Order.Date).ToList();

                RefreshTotal();

                invoiceList.Adapter = new ListAdapter(this, masterList);

                // Paying is possible only when at least one row exists.
                addPayment.Enabled = masterList.Count > 0;
            }
            else
            {
                // Without the credits setting, invoices keep the OpenInvoices order, and each
                // referencing payment's TotalPaid is subtracted on its own, with no credit
                // carry-over.
                for (int i = 0; i < Invoice.OpenInvoices.Count; i++)
                {
                    Invoice aux = Invoice.OpenInvoices[i];
                    if (aux.ClientId != clientId)
                        continue;

                    T n = new T() { Invoice = aux, Open = aux.Balance };
                    foreach (var payment in InvoicePayment.List)
                    {
                        if (n == null)
                            break;

                        if (!String.IsNullOrEmpty(payment.InvoicesId))
                        {
                            String[] paymentIds = payment.InvoicesId.Split(',');

                            String compareInvoice = aux.InvoiceId.ToString();

                            foreach (String paymentInvoice in paymentIds)
                            {
                                if (compareInvoice == paymentInvoice)
                                {
                                    // A payment at least as large as the remaining open amount
                                    // marks the invoice settled. Otherwise its TotalPaid is
                                    // subtracted.
                                    if (payment.TotalPaid >= n.Open)
                                    {
                                        n = null;
                                        break;
                                    }
                                    else
                                        n.Open -= payment.TotalPaid;

                                    if (Config.ShowInvoicesCreditsInPayments)
                                    {
                                        n.Open = 0;
                                    }
                                }
                            }
                        }
                    }

                    if (n != null && n.Open > 0)
                        masterList.Add(n);

                    if (Config.ShowInvoicesCreditsInPayments && n != null && n.Open < 0)
                    {
                        masterList.Add(n);
                    }

                    RefreshTotal();
                }

                // Order handling here matches the branch above. This branch does not sort by date.
                List<Order> locals = Order.Orders.Where(x => x.Finished && !x.Voided && x.Client.ClientId == clientId).ToList();

                foreach (Order aux in locals)
                {
                    T n = new T() { Order = aux, Open = aux.OrderTotalCost() };
                    foreach (var payment in InvoicePayment.List)
                    {
                        if (n == null)
                            break;

                        if (payment.Orders().Count > 0)
                        {
                            String compareOrderId = aux.OrderId.ToString();

                            foreach (var paymentOrderId in payment.Orders())
                            {
                                if (paymentOrderId == aux)
                                {
                                    double paidForOrder = Math.Max(0, payment.TotalPaid - payment.Orders().TakeWhile(o => o != aux).Sum(o => o.OrderTotalCost()));
                                    if (paidForOrder >= n.Open)
                                    {
                                        n = null;
                                        break;
                                    }
                                    else
                                        n.Open -= paidForOrder;
                                }
                            }
                        }
                    }

                    if (n != null && n.Open > 0)
                        masterList.Add(n);
                }

                RefreshTotal();

                invoiceList.Adapter = new ListAdapter(this, masterList);

                addPayment.Enabled = masterList.Count > 0;
            }
           
        }

        /// <summary>
        /// Recomputes the four summary labels from masterList. Example: checked rows 100 and -30
        /// plus an unchecked 50 give invoices 100, credits -30, selected 70, and remaining balance
        /// 120 - 70 = 50.
        /// </summary>
        public void RefreshTotal()
        {
            double invT = masterList.Where(x => x.Checked).Where(x => x.Open > 0).Sum(x => x.Open);
            double creT = masterList.Where(x => x.Checked).Where(x => x.Open < 0).Sum(x => x.Open);
            double checkT = masterList.Where(x => x.Checked).Sum(x => x.Open);
            // The unselected part of the client's total open amount.
            double preBalance = masterList.Sum(x => x.Open) - checkT;

            TotalLabel.Text = checkT.ToString("C");
            invoiceTotal.Text = invT.ToString("C");
            creditTotal.Text = creT.ToString("C");
            balanceTotal.Text = preBalance.ToString("C");
        }

        /// <summary>
        /// Binds rows directly to masterList, the same list instance, so Checked changes made here
        /// are seen by RefreshTotal and AddPayment_Click.
        /// </summary>
        class ListAdapter : BaseAdapter
        {
            SelectInvoiceActivity activity;
            List<T> source;
            public ListAdapter(SelectInvoiceActivity context, List<T> invoices)
            {
                this.activity = context;
                source = invoices;
            }

            public override int Count
            {
                get { return source.Count; }
            }

            public override Java.Lang.Object GetItem(int position)
            {
                return null;
            }

            public override long GetItemId(int position)
            {
                return position;
            }

            public override View GetView(int position, View convertView, ViewGroup parent)
            {
                bool newView = convertView == null;

                // Recycled row views are reused and only freshly inflated ones are created here,
                // so the click handler is attached once per view, further down.
                View view = convertView ?? activity.LayoutInflater.Inflate(Resource.Layout.payRow1, parent, false);
                TextView invoiceId = view.FindViewById<TextView>(Resource.Id.invoiceId);
                TextView date = view.FindViewById<TextView>(Resource.Id.date);
                TextView openAmount = view.FindViewById<TextView>(Resource.Id.openAmount);
                CheckBox selected = view.FindViewById<CheckBox>(Resource.Id.checkBox);

                if (Config.HidePriceInTransaction)
                {
                    openAmount.Visibility = ViewStates.Gone;
                }

                // Invoice rows with a negative Open are labelled as credits. Order rows are
                // labelled as credits when their type is Credit or Return.
                T inv = source[position];
                if (inv.Invoice != null)
                {
                    if (inv.Open < 0)
                    {
                        invoiceId.Text = activity.GetString(Resource.String.credit) + " #" + inv.Invoice.InvoiceNumber;
                    }
                    else invoiceId.Text = activity.GetString(Resource.String.invoice_number) + inv.Invoice.InvoiceNumber;
                    date.Text = activity.GetString(Resource.String.date) + inv.Invoice.Date.ToShortDateString();
                }
                else if (inv.Order != null)
                {
                    invoiceId.Text = activity.GetString(Resource.String.invoice_number) + inv.Order.PrintedOrderId;
                    if (inv.Order.OrderType == DrameTia.OrderType.Credit || inv.Order.OrderType == DrameTia.OrderType.Return)
                    {
                        invoiceId.Text = activity.GetString(Resource.String.credit) + inv.Order.PrintedOrderId;
                    }
                    date.Text = activity.GetString(Resource.String.date) + inv.Order.Date.ToShortDateString();
                }
                selected.Checked = inv.Checked;
                openAmount.Text = activity.GetString(Resource.String.balance) + inv.Open.ToString("C");
                // The color is set only for negative amounts and is not reset otherwise.
                if (inv.Open < 0)
                    openAmount.SetTextColor(Android.Graphics.Color.Red);
                // The position is rewritten on every bind, so the handler attached to a recycled
                // checkbox reads the row it currently shows.
                selected.Tag = position;
                if (newView)
                {
                    selected.Click += CheckBox_Click;
                }

                return view;
            }

            /// <summary>
            /// Copies the checkbox state into the row the Tag points to, then refreshes the totals.
            /// </summary>
            void CheckBox_Click(object sender, EventArgs e)
            {
                CheckBox chk = sender as CheckBox;
                int pos = (int)chk.Tag;
                source[pos].Checked = chk.Checked;

                activity.RefreshTotal();
            }
        }

        /// <summary>
        /// Set from the fromPaymentTabIntent extra and forwarded unchanged to
        /// PaymentSetValuesActivity.
        /// </summary>
        bool fromSelectClient;
        Button creditAccount;
        Button addPayment;
        ListView invoiceList;
        bool fromClientDetails;
        List<T> masterList;
        int clientId;
        LinearLayout totalLayout;
        TextView invoiceTotal;
        TextView creditTotal;
        TextView TotalLabel;
        TextView balanceTotal;

        /// <summary>
        /// Inflates the layout, caches the views, and hides controls according to Config. It must
        /// run before any field below is used.
        /// </summary>
        void InitializeActivity()
        {
            SetContentView(Resource.Layout.SelectInvoiceActivity);
            creditAccount = FindViewById<Button>(Resource.Id.creditAccount);
            addPayment = FindViewById<Button>(Resource.Id.addPayment);
            invoiceList = FindViewById<ListView>(Resource.Id.invoiceList);
            totalLayout = FindViewById<LinearLayout>(Resource.Id.totalLayout);
            invoiceTotal = FindViewById<TextView>(Resource.Id.invoiceTotal);
            creditTotal = FindViewById<TextView>(Resource.Id.creditTotal);
            TotalLabel = FindViewById<TextView>(Resource.Id.TotalLabel);
            balanceTotal = FindViewById<TextView>(Resource.Id.balanceTotal);

            // The totals panel appears only when invoices and credits are shown in payments.
            if (!Config.ShowInvoicesCreditsInPayments)
            {
                totalLayout.Visibility = ViewStates.Gone;
            }

            if (Config.HidePriceInTransaction)
            {
                addPayment.Visibility = ViewStates.Gone;
            }

            if (!Config.UseCreditAccount)
            {
                creditAccount.Visibility = ViewStates.Gone;
            }
            
            creditAccount.Click += CreditAccount_Click;
            addPayment.Click += AddPayment_Click;
        }

        /// <summary>
        /// Sends the checked invoice ids and order ids, each as a comma-separated list, to
        /// PaymentSetValuesActivity.
        /// </summary>
        void AddPayment_Click(object sender, EventArgs e)
        {
            StringBuilder listInvoices = new StringBuilder();
            StringBuilder listOrders = new StringBuilder();

            // A selection whose open amounts sum below zero, for example credits outweighing
            // invoices, shows an alert and stops. A sum of exactly zero passes this check.
            if (masterList.Where(x => x.Checked).Sum(x => x.Open) < 0)
            {
                this.DisplayDialog(GetString(Resource.String.alert), "El monto de pago recibido debe superar $0.");
                return;
            }

            foreach (var o in masterList.Where(x => x.Checked))
            {
                if (o.Invoice != null)
                {
                    if (listInvoices.Length > 0)
                        listInvoices.Append(",");

                    listInvoices.Append(o.Invoice.InvoiceId);
                }
                else if (o.Order != null)
                {
                    if (listOrders.Length > 0)
                        listOrders.Append(",");
                    listOrders.Append(o.Order.OrderId);
                }
            }

            // With nothing checked, both lists are empty and no activity is started.
            if (listInvoices.Length > 0 || listOrders.Length > 0)
            {
                Intent intent = new Intent(this, typeof(PaymentSetValuesActivity));
                intent.PutExtra("invoicesId", listInvoices.ToString());
                intent.PutExtra("ordersId", listOrders.ToString());
                intent.PutExtra(fromPaymentTabIntent, fromSelectClient ? 1 : 0);
                intent.PutExtra("goBackToMainActivity", 1);
                // The client-details flag is always sent as 1, whatever this activity received.
                intent.PutExtra(fromClientDetailsIntent, 1);
                StartActivity(intent);
            }
        }

        /// <summary>
        /// Opens PaymentSetValuesActivity with only the client id, without any invoices or orders.
        /// </summary>
        void CreditAccount_Click(object sender, EventArgs e)
        {
            Intent intent = new Intent(this, typeof(PaymentSetValuesActivity));
            intent.PutExtra("goBackToMainActivity", 1);
            intent.PutExtra(clientIdIntent, clientId.ToString());
            intent.PutExtra(fromPaymentTabIntent, fromSelectClient ? 1 : 0);
            intent.PutExtra(fromClientDetailsIntent, 1);
            StartActivity(intent);
        }
    }
}
