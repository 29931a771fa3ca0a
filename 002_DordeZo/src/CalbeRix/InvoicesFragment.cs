/*
 * Shows the signed-in user's open invoices that have a positive balance in a list, with five
 * buttons that filter by how many days past due each invoice is: all, 1–30, 31–60, 61–90 and over
 * 90. Each button handler fills one of the shared static lists on Invoice from
 * Invoice.OpenInvoices only when that list is empty, and stores the sum of its balances. It then
 * highlights its own button, restores the look of the previously highlighted one, writes that sum
 * into the total label, and points the adapter at the list. RefreshList only raises a flag; the
 * all-open list is rebuilt on the next OnResume through RefreshUI, which also disables every
 * filter button when DataAccess.CanUseApplication fails. Tapping a row opens
 * InvoiceDetailsActivity for that invoice's id.
 */
using System;
using System.Collections.Generic;
using Android.App;
using Android.OS;
using Android.Views;
using Android.Widget;
using Android.Content;
using Android.Runtime;
using DrameTia;
using ElmetroDelivery_DSD;

namespace CalbeRix
{
    /// <summary>
    /// Fragment that owns the invoice list, its total label and the five aging filter buttons.
    /// </summary>
    public class InvoicesFragment : CalbeRix.MyInvoiceFragment
    {
        /// <summary>
        /// Shows the pending-total caption followed by the currency-formatted sum of the list
        /// currently shown.
        /// </summary>
        TextView totalInList;
        ListView list;
        InvoiceAdapter adapter;
        Button allButton;
        Button from1To30;
        Button from31to60;
        Button from61to90;
        Button plus90;

        /// <summary>
        /// Button currently drawn as selected, kept so the next filter click can set it back to the
        /// transparent style before highlighting the new one.
        /// </summary>
        Button previous;

        /// <summary>
        /// Raised by RefreshList and consumed in RefreshUI, which clears Invoice.AllOpen and
        /// rebuilds it once before lowering the flag.
        /// </summary>
        bool needRefresh;

        public override void RefreshList()
        {
            // Nothing is reloaded here; the rebuild waits for OnResume, so a call while the
            // fragment is paused costs nothing until it becomes visible again.
            needRefresh = true;
        }

        public override void OnLowMemory()
        {
            base.OnLowMemory();

            Logger.CreateLog("Low memory received on " + GetType().FullName);
        }

        public override void OnCreate (Android.OS.Bundle savedInstanceState)
        {
            base.OnCreate (savedInstanceState);
        }

        public override Android.Views.View OnCreateView (Android.Views.LayoutInflater inflater, Android.Views.ViewGroup container, Android.OS.Bundle savedInstanceState)
        {
            base.OnCreateView(inflater, container, savedInstanceState);

            // attachToRoot is false because the fragment machinery adds the returned view to the
            // container itself.
            var view = inflater.Inflate (Resource.Layout.invoices, container, false);

            list = view.FindViewById<ListView>(Resource.Id.listView1);
            totalInList = view.FindViewById<TextView> (Resource.Id.totalInListView);
            

            // The adapter constructor fills Invoice.AllOpen and AllOpenAmount when AllOpen is
            // empty, so the total set a few lines below is already computed.
            adapter = new InvoiceAdapter (Activity);
            
            list.Adapter = adapter;
            
            list.ItemClick += HandleItemClick;

            // Invoice.AllOpenAmount is a double, and "C" formats it with the current culture's
            // currency symbol and decimals.
            totalInList.Text = GetString(Resource.String.invoicespendingtotal) + Invoice.AllOpenAmount.ToString ("C");

            allButton = view.FindViewById<Button>(Resource.Id.button2);
            from1To30 = view.FindViewById<Button>(Resource.Id.button1);
            from31to60 = view.FindViewById<Button>(Resource.Id.button3);
            from61to90 = view.FindViewById<Button>(Resource.Id.button4);
            plus90 = view.FindViewById<Button>(Resource.Id.button5);

            allButton.Click += AllButton_Click;
            from1To30.Click += From1To30_Click;
            from31to60.Click += From31to60_Click;
            from61to90.Click += From61to90_Click;
            plus90.Click += Plus90_Click;

            // The All filter starts out selected, matching the adapter's initial AllOpen source,
            // and previous is seeded with it so the first other click has a button to reset.
            allButton.SetBackgroundResource(Resource.Drawable.greenbutton);
            allButton.SetTextColor(Resources.GetColor(Resource.Color.whiteTextColor));
            previous = allButton;

			// With prices hidden the total label is removed from the layout entirely; OnResume
			// applies the same rule again.
			if (Config.HidePriceInTransaction)
			{
				totalInList.Visibility = ViewStates.Gone;
			}

            return view;
        }

        public override void OnDestroy ()
        {
            base.OnDestroy ();

			// Handlers are detached before the buttons are disposed so no click reaches a disposed
			// wrapper.
			allButton.Click -= AllButton_Click;
			from1To30.Click -= From1To30_Click;
			from31to60.Click -= From31to60_Click;
			from61to90.Click -= From61to90_Click;
			plus90.Click -= Plus90_Click;

            // Dispose releases the managed wrappers around the Java views and the adapter.
            totalInList.Dispose ();

			list.Dispose();

			adapter.Dispose();

			allButton.Dispose ();

			from1To30.Dispose ();

			from31to60.Dispose ();

			from61to90.Dispose ();

			plus90.Dispose ();
            
            GC.Collect();
        }

        enum SelectedOption
        {
            All,
            From1To30,
            From31to60,
            From61to90,
            Plus90
        }

        SelectedOption whatIsVisible;

        void From1To30_Click (object sender, EventArgs e)
        {
            (Activity as ElmetroActivity).RecordGAEvent("Over1 button");

            // The bucket is built only while empty and otherwise reused as is. Days is whole days
            // from DueDate to today, so due 10 days ago gives 10 and lands here, due 30 days ago
            // still lands here, and due today (0) or in the future (negative) is left out of every
            // aging bucket.
            if (Invoice.Over1.Count == 0)
            {
                double tmp = 0;
                for (int i = 0; i < Invoice.OpenInvoices.Count; i++)
                {
                    Invoice iv = Invoice.OpenInvoices[i];
                    if (iv.Balance > 0)
                    {
                        if (DateTime.Today.Subtract(iv.DueDate).Days > 0)
                        {
                            if (DateTime.Today.Subtract(iv.DueDate).Days < 31)
                            {
                                Invoice.Over1.Add(iv);
                                tmp += iv.Balance;
                            }
                        }
                    }
                }
                // The sum covers only the invoices added in this pass, which is also what is shown
                // when the cached list is reused later.
                Invoice.Over1Amount = tmp;
            }

            whatIsVisible = SelectedOption.From1To30;

            // Null only if the view was never created, since OnCreateView seeds previous with
            // allButton.
            if (previous != null)
            {
                previous.SetBackgroundResource(Resource.Drawable.transparentbutton);
                previous.SetTextColor(Android.Graphics.Color.White);
            }

            from1To30.SetBackgroundResource(Resource.Drawable.greenbutton);
            from1To30.SetTextColor(Resources.GetColor(Resource.Color.whiteTextColor));

            previous = from1To30;

            totalInList.Text = GetString(Resource.String.invoicespendingtotal) + Invoice.Over1Amount.ToString("C");

            // The adapter is given the shared static list itself, so anything later added to
            // Invoice.Over1 shows up here after the next notify.
            adapter.Source = Invoice.Over1;
            adapter.NotifyDataSetChanged();
        }

        void From31to60_Click (object sender, EventArgs e)
        {
            (Activity as ElmetroActivity).RecordGAEvent("Over30 button");

            // Same lazy build as the 1–30 bucket with bounds above 30 and below 61: 31 days past
            // due lands here, 60 lands here, 61 goes to the next bucket.
            if (Invoice.Over30.Count == 0)
            {
                double tmp = 0;
                for (int i = 0; i < Invoice.OpenInvoices.Count; i++)
                {
                    Invoice iv = Invoice.OpenInvoices[i];
                    if (iv.Balance > 0)
                    {
                        if (DateTime.Today.Subtract(iv.DueDate).Days > 30)
                        {
                            if (DateTime.Today.Subtract(iv.DueDate).Days < 61)
                            {
                                Invoice.Over30.Add(iv);
                                tmp += iv.Balance;
                            }
                        }
                    }
                }
                Invoice.Over30Amount = tmp;
            }

            whatIsVisible = SelectedOption.From31to60;

            if (previous != null)
            {
                previous.SetBackgroundResource(Resource.Drawable.transparentbutton);
                previous.SetTextColor(Android.Graphics.Color.White);
            }

            from31to60.SetBackgroundResource(Resource.Drawable.greenbutton);
            from31to60.SetTextColor(Resources.GetColor(Resource.Color.whiteTextColor));

            previous = from31to60;

            totalInList.Text = GetString(Resource.String.invoicespendingtotal) + Invoice.Over30Amount.ToString("C");

            adapter.Source = Invoice.Over30;
            adapter.NotifyDataSetChanged();
        }

        void From61to90_Click (object sender, EventArgs e)
        {
            (Activity as ElmetroActivity).RecordGAEvent("Over60 button");

            // Bounds above 60 and below 91, so exactly 90 days past due is still in this bucket.
            if (Invoice.Over60.Count == 0)
            {
                double tmp = 0;
                for (int i = 0; i < Invoice.OpenInvoices.Count; i++)
                {
                    Invoice iv = Invoice.OpenInvoices[i];
                    if (iv.Balance > 0)
                    {
                        if (DateTime.Today.Subtract(iv.DueDate).Days > 60)
                        {
                            if (DateTime.Today.Subtract(iv.DueDate).Days < 91)
                            {
                                Invoice.Over60.Add(iv);
                                tmp += iv.Balance;
                            }
                        }
                    }
                }
                Invoice.Over60Amount = tmp;
            }

            whatIsVisible = SelectedOption.From61to90;

            if (previous != null)
            {
                previous.SetBackgroundResource(Resource.Drawable.transparentbutton);
                previous.SetTextColor(Android.Graphics.Color.White);
            }

            from61to90.SetBackgroundResource(Resource.Drawable.greenbutton);
            from61to90.SetTextColor(Resources.GetColor(Resource.Color.whiteTextColor));

            previous = from61to90;

            totalInList.Text = GetString(Resource.String.invoicespendingtotal) + Invoice.Over60Amount.ToString("C");

            adapter.Source = Invoice.Over60;
            adapter.NotifyDataSetChanged();
        }

        void Plus90_Click (object sender, EventArgs e)
        {
            (Activity as ElmetroActivity).RecordGAEvent("Over90 button");

            // This bucket has no upper bound: anything 91 or more days past due, however old, is
            // included.
            if (Invoice.Over90.Count == 0)
            {
                double tmp = 0;
                for (int i = 0; i < Invoice.OpenInvoices.Count; i++)
                {
                    Invoice iv = Invoice.OpenInvoices[i];
                    if (iv.Balance > 0)
                    {
                        if (DateTime.Today.Subtract(iv.DueDate).Days > 90)
                        {
                            Invoice.Over90.Add(iv);
                            tmp += iv.Balance;
                        }
                    }
                }
                Invoice.Over90Amount = tmp;
            }

            whatIsVisible = SelectedOption.Plus90;

            if (previous != null)
            {
                previous.SetBackgroundResource(Resource.Drawable.transparentbutton);
                previous.SetTextColor(Android.Graphics.Color.White);
            }

            plus90.SetBackgroundResource(Resource.Drawable.greenbutton);
            plus90.SetTextColor(Resources.GetColor(Resource.Color.whiteTextColor));

            previous = plus90;

            totalInList.Text = GetString(Resource.String.invoicespendingtotal) + Invoice.Over90Amount.ToString("C");

            adapter.Source = Invoice.Over90;
            adapter.NotifyDataSetChanged();
        }

        void AllButton_Click (object sender, EventArgs e)
        {
            (Activity as ElmetroActivity).RecordGAEvent("AllOpen button");

            whatIsVisible = SelectedOption.All;

            // AllOpen takes every invoice with a positive balance whatever its due date, including
            // those not yet due that no aging bucket holds.
            if (Invoice.AllOpen.Count == 0)
            {
                double tmp = 0;
                for (int i = 0; i < Invoice.OpenInvoices.Count; i++)
                {
                    Invoice iv = Invoice.OpenInvoices[i];
                    if (iv.Balance > 0)
                    {
                        Invoice.AllOpen.Add(iv);
                        tmp += iv.Balance;
                    }
                }
                Invoice.AllOpenAmount = tmp;
            }

            if (previous != null)
            {
                previous.SetBackgroundResource(Resource.Drawable.transparentbutton);
                previous.SetTextColor(Android.Graphics.Color.White);
            }

            allButton.SetBackgroundResource(Resource.Drawable.greenbutton);
            allButton.SetTextColor(Resources.GetColor(Resource.Color.whiteTextColor));

            previous = allButton;

            totalInList.Text = GetString(Resource.String.invoicespendingtotal) + Invoice.AllOpenAmount.ToString("C");

            adapter.Source = Invoice.AllOpen;
            adapter.NotifyDataSetChanged();
        }

        public override void OnResume ()
        {
            base.OnResume ();

            // RefreshUI runs on every resume, so returning from the details screen or from sign-in
            // re-checks access and, when flagged, rebuilds the all-open list.
            RefreshUI();

            // HidePriceInTransaction wins and removes the label; otherwise HideOpenInvoiceTotal
            // makes it Invisible, which keeps its space in the layout, and only when neither is
            // set is it shown.
            totalInList.Visibility = Config.HidePriceInTransaction ? ViewStates.Gone : (Config.HideOpenInvoiceTotal ? ViewStates.Invisible : ViewStates.Visible);

        }

        void RefreshUI()
        {
            // Without a usable application state the list gets a fresh empty adapter and all
            // filters are disabled; returning here skips clearing needRefresh, so a pending
            // rebuild still happens on a later resume once access is allowed.
            if (!DataAccess.CanUseApplication())
            {
                this.Activity.DisplayDialog(GetString(Resource.String.nouser), GetString(Resource.String.loginpls));

                adapter = new InvoiceAdapter(this.Activity);
                
                adapter.Source = new List<Invoice>();

                totalInList.Text = "";
                list.Adapter = adapter;

                allButton.Enabled = false;
                from1To30.Enabled = false;
                from31to60.Enabled = false;
                from61to90.Enabled = false;
                plus90.Enabled = false;

                return;
            }

            allButton.Enabled = true;
            from1To30.Enabled = true;
            from31to60.Enabled = true;
            from61to90.Enabled = true;
            plus90.Enabled = true;

            // AllOpen is cleared before refilling so a flagged refresh does not append the same
            // invoices twice.
            if (Invoice.AllOpen.Count == 0 || needRefresh)
            {
                double tmp = 0;
                if (Invoice.AllOpen.Count > 0)
                {
                    Invoice.AllOpen.Clear();
                }

                for (int i = 0; i < Invoice.OpenInvoices.Count; i++)
                {
                    Invoice iv = Invoice.OpenInvoices[i];
                    if (iv.Balance > 0)
                    {
                        Invoice.AllOpen.Add(iv);
                        tmp += iv.Balance;
                    }
                }
                Invoice.AllOpenAmount = tmp;
            }

            needRefresh = false;

            totalInList.Text = GetString(Resource.String.invoicespendingtotal) + Invoice.AllOpenAmount.ToString("C");

            // After a resume the list always shows the all-open source, whichever filter was
            // chosen before pausing.
            adapter.Source = Invoice.AllOpen;
            adapter.NotifyDataSetChanged();
        }

        void HandleItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            (Activity as ElmetroActivity).RecordGAEvent("Invoice Selected");
            // Position indexes into whatever list the adapter currently shows, which depends on
            // the last filter clicked.
            InvoiceSelected (e.Position);
        }

        void InvoiceSelected(int position)
        {
            try
            {
                // Indexing Source can throw if the position no longer fits the current list; the
                // catch logs it and the tap does nothing.
                Invoice iv = adapter.Source[position];

                Intent intent1 = new Intent(Activity, typeof(InvoiceDetailsActivity));
                // The details activity receives only the id under the "invoiceId" key and must
                // look the invoice up itself.
                intent1.PutExtra("invoiceId", iv.InvoiceId);

                StartActivity(intent1);
            }
            catch(Exception ex)
            {
                Logger.CreateLog (ex);
            }
        }

        /// <summary>
        /// Adapter that binds invoices from whatever IList is assigned to Source; the fragment
        /// swaps Source and calls NotifyDataSetChanged to change filters.
        /// </summary>
        class InvoiceAdapter : BaseAdapter
        {
            Activity activity;

			public IList<Invoice> Source
            {
                get; set;
            }

			public InvoiceAdapter(Activity context)
            {
                activity = context;

                // Same positive-balance scan as the All button, run here so a newly created
                // adapter never starts with an empty AllOpen while open invoices exist.
                if (Invoice.AllOpen.Count == 0)
                {
                    double tmp = 0;
                    for (int i = 0; i < Invoice.OpenInvoices.Count; i++)
                    {
                        Invoice iv = Invoice.OpenInvoices[i];
                        if (iv.Balance > 0)
                        {
                            Invoice.AllOpen.Add(iv);
                            tmp += iv.Balance;
                        }
                    }
                    Invoice.AllOpenAmount = tmp;
                }

                Source = Invoice.AllOpen;
            }

            public override int Count
            {
                get
                {
                    // Source must be set before the list asks for a count; the constructor
                    // guarantees that.
                    return Source.Count;
                }
            }

            public override Java.Lang.Object GetItem (int position)
            {
                return null;
            }

            public override long GetItemId (int position)
            {
                // The row id is simply its position in the current Source, so ids change when the
                // filter changes.
                return position;
            }

			/// <summary>
			/// Reuses convertView when the list offers a recycled row, otherwise inflates a new
			/// one; the using blocks release the managed wrappers of the subviews after binding
			/// while the views themselves stay in itemView.
			/// </summary>
			public override View GetView(int position, View convertView, ViewGroup parent)
			{
				// Get the current view, or create a new one
				View itemView = convertView ?? activity.LayoutInflater.Inflate (Resource.Layout.invoiceListItem, parent, false);

				// Find references to each subview in the list item's view
				using (var cardTextViewView = itemView.FindViewById<TextView> (Resource.Id.accountname))
				using (var dueDateTextView = itemView.FindViewById<TextView> (Resource.Id.invoicenumber))
				using (var amountTextView = itemView.FindViewById<TextView> (Resource.Id.amountview))
				using (var dateTextView = itemView.FindViewById<TextView> (Resource.Id.invoicenumberempty))
				using (var balanceTextView = itemView.FindViewById<TextView> (Resource.Id.invoicenumberzero))
				{

					// Assign this item's values to the various subviews
					if (Config.HidePriceInTransaction)
					{
						// Amount and balance are removed from the row, not only blanked, when
						// prices are hidden.
						amountTextView.Visibility = ViewStates.Gone;
						balanceTextView.Visibility = ViewStates.Gone;
					}
					
					Invoice inv = Source [position];

					cardTextViewView.Text = inv.Client.ClientName;

					// InvoiceType picks the caption: 1 invoice, 2 cash, 3 credit invoice, anything
					// else order; cash and credit invoice get a trailing colon. For type 2 and
					// number 1234 the text becomes the cash string, a colon, then 1234.
					if (inv.InvoiceType == 1)
						dueDateTextView.Text = activity.GetString(Resource.String.invoice);
					else if (inv.InvoiceType == 2)
						dueDateTextView.Text = activity.GetString(Resource.String.cash) + ":";
					else if (inv.InvoiceType == 3)
						dueDateTextView.Text = activity.GetString(Resource.String.creditinvoice) + ":";
					else
						dueDateTextView.Text = activity.GetString(Resource.String.order);
					
					dueDateTextView.Text += inv.InvoiceNumber;
					
					// Amount is the invoice's total while Balance below is what remains open; both
					// use the culture's currency format, and the due date uses the short date
					// pattern.
					amountTextView.Text = inv.Amount.ToString("C");
					dateTextView.Text = inv.DueDate.ToShortDateString ();
					balanceTextView.Text = inv.Balance.ToString("C");

					// Return reference to the newly populated item's view
					return itemView;
				}
			}

		}
	}
}
