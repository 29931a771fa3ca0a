/*
 * Shows the payments held in stored payment packages as a list with a checkbox on each row, and
 * sends the payments the user picks. OnCreate collects the payments from every package. When the
 * intent carries a package path, it keeps only the payments with that PackagePath. It then hands a
 * newest-first copy to PackageAdapter. The row checkboxes, the select-all box and the send flow
 * all read or change the static MultipleSelectedPayments list. SendPackage checks that list and
 * asks for confirmation. SendIt then sends the package path of each chosen payment and shows one
 * summary dialog.
 */
using System;
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Android.Widget;
using System.Collections.Generic;
using DrameTia;
using System.Linq;

namespace CalbeRix
{
    [Activity(Label = "@string/sentPayments", MainLauncher = false, LaunchMode = LaunchMode.SingleTop)]
    public class SentPaymentsInPackageActivity : ElmetroActivity
    {
        /// <summary>
        /// Shared between the activity and the nested adapter's checkbox handler. Because it is
        /// static it outlives any single activity instance, which is why OnCreate clears it before
        /// the list is shown.
        /// </summary>
        public static List<SentPayment> MultipleSelectedPayments = new List<SentPayment>();

        /// <summary>
        /// Intent extra key for the package path that narrows the list;
        /// SentPaymentPackagesListActivity sets it when a package is tapped.
        /// </summary>
        public const string packageIntent = "packagePath";

        public IList<SentPayment> payments;
        string packagePath;
        ListView list;
        Button sendPackage;
        PackageAdapter adapter;
        CheckBox selectAll;
        SearchView searchbar;

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            payments = new List<SentPayment>();
            // Null when the extra is absent, and then the filter below keeps the payments of every
            // package.
            packagePath = Intent.GetStringExtra(packageIntent);

            if (SentPaymentPackage.Packages().Count > 0)
            {
                foreach (var item in SentPaymentPackage.Packages())
                {
                    foreach (var order in item.PackageContent())
                    {
                        if (packagePath != null && order.PackagePath != packagePath)
                            continue;
                        payments.Add(order);
                    }
                }
            }

            MultipleSelectedPayments.Clear();

            SetContentView(Resource.Layout.SentOrdersInPackage);
            list = FindViewById<ListView>(Resource.Id.packageOrders);
            sendPackage = FindViewById<Button>(Resource.Id.button2);
            selectAll = FindViewById<CheckBox>(Resource.Id.selectAllCheckbox);
            searchbar = FindViewById<SearchView>(Resource.Id.searchView);

            searchbar.QueryTextChange += SearchView_QueryTextChange;
            selectAll.Click += SelectAll_Click;

            // The adapter receives its own sorted copy with the newest payment on top, separate
            // from the payments field.
            adapter = new PackageAdapter(this, payments.OrderByDescending(x => x.Date).ToList());

            list.Adapter = adapter;
            list.ItemClick += SentOrderSelected;
            sendPackage.Click += SendPackage_Click;
        }

        /// <summary>
        /// Rebuilds the candidate list from the stored packages on every text change rather than
        /// narrowing the current list, so deleting characters widens the result again.
        /// </summary>
        private void SearchView_QueryTextChange(object sender, SearchView.QueryTextChangeEventArgs e)
        {
            payments.Clear();

            var textInput = e.NewText;

            List<SentPayment> temporalSentPayments = new List<SentPayment>();
            if (DrameTia.SentPaymentPackage.Packages().Count > 0)
            {
                foreach (var item in DrameTia.SentPaymentPackage.Packages())
                {
                    foreach (var order in item.PackageContent())
                    {
                        if (packagePath != null && order.PackagePath != packagePath)
                            continue;
                        temporalSentPayments.Add(order);
                    }
                }
            }

            adapter = null;
            list = null;
            list = FindViewById<ListView>(Resource.Id.packageOrders);

            // Case-insensitive substring match on the client name; for example, the query "ann"
            // keeps clients named "Joanna" and "ANNE".
            payments = temporalSentPayments.Where(x => x.GetClient.ClientName.Contains(textInput, StringComparison.OrdinalIgnoreCase)).ToList();
            adapter = new PackageAdapter(this, payments.OrderByDescending(x => x.Date).ToList());
            list.Adapter = adapter;
        }

        /// <summary>
        /// Checking the box copies the payments currently listed, including any search filter, into
        /// a new selection list. Unchecking empties the selection and reloads payments from the
        /// packages with the same path filter. Both branches ask the adapter to redraw, so the row
        /// checkboxes follow the selection.
        /// </summary>
        void SelectAll_Click(object sender, EventArgs e)
        {
            if (selectAll.Checked)
            {
                MultipleSelectedPayments = payments.ToList();
                adapter.NotifyDataSetChanged();
            }
            else
            {
                MultipleSelectedPayments.Clear();

                payments.Clear();
                if (DrameTia.SentPaymentPackage.Packages().Count > 0)
                {
                    foreach (var item in DrameTia.SentPaymentPackage.Packages())
                    {
                        foreach (var order in item.PackageContent())
                        {
                            if (packagePath != null && order.PackagePath != packagePath)
                                continue;
                            payments.Add(order);
                        }
                    }
                }

                adapter.NotifyDataSetChanged();
            }
        }

        /// <summary>
        /// Detaches the list and button handlers attached in OnCreate and disposes those views and
        /// the current adapter.
        /// </summary>
        protected override void OnDestroy()
        {
            base.OnDestroy();

            list.ItemClick -= SentOrderSelected;
            sendPackage.Click -= SendPackage_Click;

            list.Dispose();
            sendPackage.Dispose();
            adapter.Dispose();
            GC.Collect();
        }

        void SendPackage_Click(object sender, EventArgs e)
        {
            SendPackage();
        }

        void SentOrderSelected(object sender, AdapterView.ItemClickEventArgs e)
        {

        }

        void SendPackage()
        {
            // With nothing selected, only a warning dialog appears and nothing is sent.
            if (MultipleSelectedPayments.Count == 0)
            {
                this.DisplayDialog(GetString(Resource.String.warning), GetString(Resource.String.sendPackageMessage));
                return;
            }

            RecordGAEvent("SendPackage button");

            AlertDialog.Builder builder = new AlertDialog.Builder(this);
            builder.SetMessage(Resource.String.sendPackageQuestion);
            builder.SetTitle(Resource.String.send);
            // Sending happens only on the yes button; the no button does nothing.
            builder.SetPositiveButton(Resource.String.yes, (sender1, e1) =>
            {
                SendIt();
            });

            builder.SetNegativeButton(Resource.String.no, (sender1, e1) =>
            {
            });


            // The dialog cannot be closed with back or an outside tap, so the user must answer yes
            // or no.
            builder.SetCancelable(false);
            AlertDialog alert = builder.Create();
            alert.Show();
        }

        /// <summary>
        /// Sends each payment on its own. A failure is logged and switches the dialog strings to
        /// the failure texts, but the loop goes on with the rest. The final dialog therefore
        /// reports failure if any single send threw.
        /// </summary>
        void SendIt()
        {
            string success = GetString(Resource.String.success);
            string text = GetString(Resource.String.paymentsSentSuccessfully);

            foreach (SentPayment payment in MultipleSelectedPayments)
            {
                try
                {
                    NetAccess.SendThePayments(payment.PackagePath);
                }
                catch (Exception ex)
                {
                    Logger.CreateLog(ex);

                    success = GetString(Resource.String.sendFailedTitle);
                    text = GetString(Resource.String.paymentSendFailed);
                }
            }

            this.DisplayDialog(success, text);
        }

        /// <summary>
        /// Draws one row per payment in the list it was given: the client name, the payment type,
        /// the amount in the current culture's currency format, and a checkbox that reflects
        /// MultipleSelectedPayments.
        /// </summary>
        class PackageAdapter : BaseAdapter
        {
            Android.App.Activity activity;
            SentPaymentPackage package;
            IList<SentPayment> sentPayments;

            public PackageAdapter(Android.App.Activity context, IList<SentPayment> payments)
            {
                this.activity = context;
                this.sentPayments = payments;
            }

            public override int Count
            {
                get
                {
                    return sentPayments.Count;
                }
            }

            public override Java.Lang.Object GetItem(int position)
            {
                return null;
            }

            public override long GetItemId(int position)
            {
                // The row position serves as the item id.
                return position;
            }

            /// <summary>
            /// Adds or removes the tagged payment in the shared selection to match the checkbox.
            /// The Contains check keeps the same payment from being added twice.
            /// </summary>
            private void Checkbox_Click(object sender, EventArgs e)
            {
                var checkBox = sender as CheckBox;
                var item = (checkBox.Tag as T);
                var orderToAddRemove = item.sentPayment;

                if (orderToAddRemove == null)
                    return;

                try
                {
                    if (checkBox.Checked)
                    {
                        if (!MultipleSelectedPayments.Contains(orderToAddRemove))
                            MultipleSelectedPayments.Add(orderToAddRemove);
                    }
                    else
                    {
                        MultipleSelectedPayments.Remove(orderToAddRemove);
                    }
                }
                catch { }
            }

            /// <summary>
            /// Java object wrapper that lets a SentPayment be stored in a view's Tag.
            /// </summary>
            class T : Java.Lang.Object
            {
                public SentPayment sentPayment { get; set; }
            }

            public override View GetView(int position, View convertView, ViewGroup parent)
            {
                // Reuses the recycled row view when Android supplies one; otherwise it inflates a
                // new row.
                View view = convertView ?? activity.LayoutInflater.Inflate(Resource.Layout.SentOrdersInPackageRow, parent, false);
                using (var header = view.FindViewById<TextView>(Resource.Id.textView1))
                using (var date = view.FindViewById<TextView>(Resource.Id.textView2))
                using (var checkBox = view.FindViewById<CheckBox>(Resource.Id.checkBoxTransfer))
                using (var amount = view.FindViewById<TextView>(Resource.Id.textView4))
                {
                    SentPayment payment = sentPayments[position];
                    // If no client is found for the id, the header shows the unknownClient string
                    // instead.
                    var client = Client.Find(payment.ClientId);

                    header.Text = client == null ? activity.GetString(Resource.String.unknownClient) : client.ClientName;
                    date.Text = payment.PaymentType;
                    amount.Text = payment.Amount.ToString("C");

                    try
                    {
                        // The selection is matched by OrderUniqueId, not by reference, so a row
                        // shows as checked even when the selection holds a different object for
                        // the same order.
                        var pay = MultipleSelectedPayments.Find(x => x.OrderUniqueId == payment.OrderUniqueId);

                        if (pay != null)
                        {
                            checkBox.Checked = true;
                        }
                        else
                        {
                            checkBox.Checked = false;
                        }
                    }
                    catch
                    {
                        checkBox.Checked = false;
                    }
                    // The tag is replaced on every call, so a recycled row's checkbox acts on the
                    // payment it now shows.
                    checkBox.Tag = new T() { sentPayment = payment };
                    checkBox.Click += Checkbox_Click;

                    return view;
                }
            }
        }
    }
}
