/*
 * Builds the list of clients who still have money open and lets the user pick one to continue to
 * invoice selection for a payment. OnCreate collects open invoices and finished, non-voided
 * orders, subtracts what recorded payments already cover, and keeps each distinct client with a
 * positive remainder, sorted by name. The search view filters originalList into currentList and
 * rebuilds the adapter. A tap maps its position back through currentList, so that list and the
 * adapter must stay in step. OnStart and the Back key add and remove this activity's ActivityState
 * entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DrameTia;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;

namespace CalbeRix
{
    [Activity(Label = "@string/selectCustomerInvoices", LaunchMode = LaunchMode.SingleTop, MainLauncher = false)]
    public class PaymentSelectClientActivity : ElmetroActivity
    {
        private ListView listView;
        private SearchView searchView;
        ArrayAdapter<string> adapter;
        List<Client> originalList;
        List<Client> currentList;
        /// <summary>
        /// One entry per open invoice or unpaid order, so the same client can appear several times
        /// before the Distinct in OnCreate.
        /// </summary>
        List<T> masterList;
        private string templateCriteria = string.Empty;

        /// <summary>
        /// Pairs a client with the amount still open on one invoice or order.
        /// </summary>
        class T
        {
            public Client Client { get; set; }
            public double Open { get; set; }
        }

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            masterList = new List<T>();

            // An invoice is dropped as soon as its id appears in any payment's comma-separated
            // InvoicesId, whatever that payment's amount; for example, "12,15" removes invoices 12
            // and 15.
            for (int i = 0; i < Invoice.OpenInvoices.Count; i++)
            {
                Invoice invoice = Invoice.OpenInvoices[i];

                var openItem = new T() { Client = invoice.Client, Open = invoice.Balance };
                foreach (var x in InvoicePayment.List)
                {
                    if (!string.IsNullOrEmpty(x.InvoicesId))
                    {
                        string invoiceIdString = invoice.InvoiceId.ToString();
                        var array = x.InvoicesId.Split(',');

                        foreach (var id in array)
                        {
                            if (invoiceIdString == id)
                            {
                                openItem = null;
                                break;
                            }
                        }
                    }
                }
                if (openItem != null)
                    masterList.Add(openItem);
            }

            // Orders are paid down by amount rather than by id, unlike invoices above.
            foreach (Order x in Order.Orders.Where(x=>x.Finished && !x.Voided).ToList())
            {
                var openItem = new T() { Client = x.Client, Open = x.OrderTotalCost() };

                foreach (InvoicePayment payment in InvoicePayment.List)
                {
                    // The null check stops further payments from being applied once an earlier one
                    // has settled the order.
                    if (openItem != null && payment.Orders().Count > 0)
                    {
                        string orderIdString = x.OrderId.ToString();

                        foreach (Order paymentOrder in payment.Orders())
                        {
                            if (paymentOrder == x)
                            {
                                // the payment goes to its orders in turn: what the ones before this took isn't for it
                                double paidForOrder = Math.Max(0, payment.TotalPaid - payment.Orders().TakeWhile(o => o != x).Sum(o => o.OrderTotalCost()));
                                // With a payment of 100 over orders A=60 then B=70: for A nothing
                                // comes before, 100 >= 60, so A is dropped; for B, 60 comes
                                // before, paidForOrder is 40, and B's open amount falls from 70 to
                                // 30.
                                if (paidForOrder >= openItem.Open)
                                {
                                    openItem = null;
                                    break;
                                }
                                else
                                    openItem.Open = openItem.Open - paidForOrder;
                            }
                        }
                    }
                }

                // Also excludes orders whose total is zero or less.
                if (openItem != null && openItem.Open > 0)
                    masterList.Add(openItem);
            }

            // The Open > 0 filter also removes invoices with no balance, which were added without
            // that check; Distinct then collapses a client with several open items into one row.
            currentList = originalList = masterList.Where(x=>x.Open > 0).Select(x => x.Client).Distinct().OrderBy(y => y.ClientName).ToList();

            // With credit accounts enabled, every client is listed and the balances computed above
            // are not used.
            if (Config.UseCreditAccount)
            {
                currentList = originalList = Client.Clients.ToList();
            }

            SetContentView(Resource.Layout.PaymentSelectClientLayout);

            listView = FindViewById<ListView>(Resource.Id.listView);

            searchView = FindViewById<Android.Widget.SearchView>(Resource.Id.searchView);

            // Adapter positions equal currentList indexes, which ListView_ItemClick relies on.
            adapter = new ArrayAdapter<string>(this, Android.Resource.Layout.SimpleListItem1, currentList.Select(x=>x.ClientName).ToList());
            listView.Adapter = adapter;

            listView.ItemClick += ListView_ItemClick;

            searchView = FindViewById<SearchView>(Resource.Id.searchView);
            searchView.QueryTextChange += SearchBar_QueryTextChange;
        }

        /// <summary>
        /// Matches the criteria as a case-insensitive substring of ClientName, so "ann" finds
        /// "Joanna". A new adapter is built on each call. Empty criteria restore the full
        /// originalList.
        /// </summary>
        public void RefreshListView()
        {
            string locCriteria = templateCriteria;

            if (!string.IsNullOrEmpty(locCriteria))
            {
                List<Client> tempList = originalList.Where(x => x.ClientName.ToLowerInvariant().Contains(templateCriteria.ToLowerInvariant())).ToList();
                currentList = tempList;
                adapter = new ArrayAdapter<string>(this, Android.Resource.Layout.SimpleListItem1, tempList.Select(x=>x.ClientName).ToList());
                listView.Adapter = adapter;
                adapter.NotifyDataSetChanged();
            }
            else
            {
                // currentList now refers to the same list object as originalList.
                currentList = originalList;
                adapter = new ArrayAdapter<string>(this, Android.Resource.Layout.SimpleListItem1, originalList.Select(x => x.ClientName).ToList());
                listView.Adapter = adapter;
                adapter.NotifyDataSetChanged();
            }
        }

        void SearchBar_QueryTextChange(object sender, SearchView.QueryTextChangeEventArgs e)
        {
            // Any exception raised while filtering is caught and discarded.
            try
            {
                templateCriteria = e.NewText;
                RefreshListView();
            }
            catch (Exception ex)
            {
            }
        }

        public override bool OnKeyDown(Keycode keyCode, KeyEvent e)
        {
            // Removing the entry on Back lets OnStart register a fresh one on the next visit.
            if (keyCode == Keycode.Back)
            {
                ActivityState lastState = ActivityState.GetState(GetType().FullName);
                if (lastState != null)
                    ActivityState.RemoveState(lastState);
            }

            return base.OnKeyDown(keyCode, e);
        }

        protected override void OnStart()
        {
            base.OnStart();

            ActivityState lastState = ActivityState.GetState(GetType().FullName);
            // Adds an entry only when none exists for this type name, so repeated starts keep a
            // single entry.
            if (lastState == null)
            {
                ActivityState state = new ActivityState();
                state.ActivityType = GetType().FullName;
                ActivityState.AddState(state);
            }
        }

        protected override void OnResume()
        {
            base.OnResume();

            // Runs on every resume, including the first one after OnCreate and OnStart.
            LoadNextActivity();
        }

        void ListView_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            RecordGAEvent("ListView_ItemClick selected");

            // The position indexes currentList, which is valid only because the adapter was built
            // from that same list.
            Client selectedClient = currentList[(int)e.Position];
            Intent intent = new Intent(this, typeof(SelectInvoiceActivity));
            // The client id is sent as a string, along with the fromPaymentTabIntent flag.
            intent.PutExtra("clientIdIntent", selectedClient.ClientId.ToString());
            intent.PutExtra("fromPaymentTabIntent", 1);
            StartActivity(intent);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            // The handler is detached before the list view is disposed.
            listView.ItemClick -= ListView_ItemClick;

            listView.Dispose();
            adapter.Dispose();

            System.GC.Collect();
        }

        /// <summary>
        /// Records the analytics event before opening the search prompt.
        /// </summary>
        private void SearchClicked(object sender, EventArgs e)
        {
            RecordGAEvent("Search button");
            ShowSearchDialog();
        }

        private void ShowSearchDialog()
        {
            LayoutInflater li = LayoutInflater.From(this);
            View promptsView = li.Inflate(Resource.Layout.PromptDialog, null);

            AlertDialog.Builder alert = new AlertDialog.Builder(this);
            alert.SetView(promptsView);

            TextView titleText = promptsView.FindViewById<TextView>(Resource.Id.titleTxt);
            titleText.Text = GetString(Resource.String.enterTextCustSearch);

            EditText userInput = promptsView.FindViewById<EditText>(Resource.Id.textBox);
            userInput.Text = "";
            userInput.SetLines(1);
            userInput.SetMinLines(1);
            userInput.SetMaxLines(1);

            alert.SetCancelable(false);
            alert.SetPositiveButton(Resource.String.acceptButton, (senderAlert, args) =>
            {
                // Unlike RefreshListView, this clears and refills the existing adapter in place.
                // It uses culture-sensitive ToUpper matching and ignores the search view's text.
                adapter.Clear();
                string upper = userInput.Text.ToUpper();
                currentList = originalList.Where(x => x.ClientName.ToUpper().Contains(upper)).ToList();
                adapter.AddAll(currentList.Select(x => x.ClientName).ToList());
                adapter.NotifyDataSetChanged();
            });

            // Declared before the cancel handler so the lambda can capture it; Create assigns it
            // before any button can be clicked.
            AlertDialog alertDialog = null;

            alert.SetNegativeButton(Resource.String.cancelButton, (senderAlert, args) =>
            {
                alertDialog.Cancel();
            });
            alertDialog = alert.Create();

            alertDialog.Show();
            alertDialog.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);
        }

        private void SelectInvoice(IEnumerable<Invoice> invoices, Client client)
        {
            AlertDialog.Builder builderSingle = new AlertDialog.Builder(this);
            builderSingle.SetTitle(GetString(Resource.String.selectInvoice)  + client.ClientName);

            // Each row shows the invoice number, short date and balance in currency format, and
            // its index matches the invoice's position in invoices.
            string[] names = invoices.Select(x => string.Format(GetString(Resource.String.invoiceListing), x.InvoiceNumber, x.Date.ToShortDateString(), x.Balance.ToString("C"))).ToArray();

            // One flag per row, starting unchecked and updated as rows are toggled.
            bool[] checkeds = new bool[names.Length];
            builderSingle.SetMultiChoiceItems(names, checkeds, (sender, e) => { checkeds[e.Which] = e.IsChecked; });

            builderSingle.SetPositiveButton(GetString(Resource.String.acceptButton), (sender, e) =>
              {
                  StringBuilder sb = new StringBuilder();

                  // Joins checked invoice ids with commas in list order; checking rows 0 and 2 of
                  // ids 5, 8, 9 gives "5,9", the same format that OnCreate splits from InvoicesId.
                  for (int i = 0; i < checkeds.Length; i++)
                  {
                      if (checkeds[i])
                      {
                          if (sb.Length > 0)
                              sb.Append(",");

                          sb.Append(invoices.ElementAt(i).InvoiceId);
                      }
                  }

                  // If nothing is checked, the dialog closes without navigating.
                  if (sb.Length > 0)
                  {
                      var intent = new Intent(this, typeof(PaymentSetValuesActivity));
                      intent.PutExtra("invoicesId", sb.ToString());
                      intent.PutExtra("goBackToMainActivity", 1);
                      StartActivity(intent);
                  }
              });

            builderSingle.SetNegativeButton(GetString(Resource.String.cancelButton), (sender, e) => { return;});

            AlertDialog dialog = builderSingle.Create();
            builderSingle.SetCancelable(false);
            dialog.Show();
        }
    }
}
