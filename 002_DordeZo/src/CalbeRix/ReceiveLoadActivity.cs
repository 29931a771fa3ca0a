/*
 * Lets the user review the quantities requested for a product load, edit the real quantity and
 * lots per product, print the load, and accept it into inventory. OnCreate builds productList from
 * the inventory-type products and shows the lines with a quantity through the nested adapter. It
 * then restores pending edits from Config.AcceptInventoryFile, which SaveState writes as
 * "productId,real" lines. Accepting applies the real quantities to the products, clears
 * DataAccess.PendingLoadToAccept, deletes that file and leaves only the Done button. Done and Back
 * can require a print first, and both remove the ActivityState registered in OnStart.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Globalization;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Graphics;
using DrameTia;

namespace CalbeRix
{
    [Activity (Label = "@string/acceptLoad", MainLauncher = false, LaunchMode = Android.Content.PM.LaunchMode.SingleTop)]			
    public class ReceiveLoadActivity : ElmetroActivity
    {
		/// <summary>
		/// Key used for the intent extra read in OnCreate and for the flag Printit writes into the
		/// saved ActivityState; a value above zero means the load was printed.
		/// </summary>
		private const string printedIntent = "printedIntent";
		/// <summary>
		/// Checked by Done and Back when Config.AcceptLoadPrintRequired is set.
		/// </summary>
		public bool printed = false;
		bool changed = false;
		/// <summary>
		/// Setting true also sets needToSave so SaveState will write the pending file; setting
		/// false leaves needToSave alone, which is why SaveClicked clears it itself.
		/// </summary>
		public bool Changed 
		{ 
			get{
				return changed;
			} 
			set{
                changed = value;
                if (value)
                    needToSave = true;
			}
		}

        Button viewPrintButton;
        Button saveButton;
        Button activeButton;
        Button searchButton;
		Button doneButton;
        ListView listView;
        InventoryAdapter adapter;
        /// <summary>
        /// Starts false because the adapter first shows the filtered list;
        /// ChangeWhatIsListedClicked flips it after each swap.
        /// </summary>
        bool currentlyDisplayingAll;
        /// <summary>
        /// SaveState returns at once while this is false, so leaving without edits never rewrites
        /// the pending file.
        /// </summary>
        bool needToSave;

		/// <summary>
		/// Read by the adapter's GetView to disable the quantity buttons, and passed to the
		/// printer.
		/// </summary>
		public bool ReadOnly { get; set; }

        TextView totalLoad;

		protected override void OnStart()
		{
			base.OnStart();

			// Registers a state keyed by the full type name if none exists yet; Printit later
			// stores the printed flag in it, and Done and Back remove it.
			ActivityState activityState = ActivityState.GetState(this.GetType().FullName);
			if (activityState == null)
			{
				activityState = new ActivityState();
				activityState.ActivityType = this.GetType().FullName;
				ActivityState.AddState(activityState);
			}
		}

		protected override void OnResume()
		{
			base.OnResume();
			searchButton.RequestFocus();
            LoadNextActivity();
        }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

			// The extra is parsed as an integer, so "1" gives true and "0" gives false.
			if (Intent.Extras != null && Intent.Extras.Get(printedIntent) != null)
			{
				printed = Convert.ToInt32(Intent.Extras.Get(printedIntent).ToString()) > 0;
			}

            SetContentView (Resource.Layout.AcceptInventory);

            viewPrintButton = FindViewById<Button>(Resource.Id.viewButton);
            saveButton = FindViewById<Button>(Resource.Id.saveButton);
            activeButton = FindViewById<Button>(Resource.Id.activeButton);
            searchButton = FindViewById<Button>(Resource.Id.searchButton);
            listView = FindViewById<ListView>(Resource.Id.listView);
            totalLoad = FindViewById<TextView>(Resource.Id.totalLoadLabel);
			doneButton = FindViewById<Button>(Resource.Id.doneButton);

			productList = new List<InventoryLine>();
			// Only inventory-type products, taken in name order before SortDetails reorders them.
			foreach (var item in DrameTia.Product.Products.Where(x => x.ProductType == ProductType.Inventory).OrderBy(x => x.Name))
			{
				// Products with CategoryId 0 and no requested load are skipped; Real and Starting
				// both begin at the requested amount, so a line counts as changed exactly when
				// Real differs from Starting.
				if (item.CategoryId != 0 || item.RequestedLoadInventory != 0)
					productList.Add(new InventoryLine() { Product = item, Real = item.RequestedLoadInventory, Starting = item.RequestedLoadInventory});
			}

			productList = SortDetails.SortedDetails(productList).ToList();

            // The shown list holds the same InventoryLine objects as productList, so edits made
            // through the adapter are seen by printing, saving and SaveState.
            var thosethatwhehad = productList.Where(x => (x.Real != 0 || x.Starting != 0)).ToList();

            // Computed here before the pending file is read below, so it sums requested amounts;
            // with requests of 5 and 3 it reads the label text followed by 8.
            totalLoad.Text = GetString(Resource.String.totalLoad) + thosethatwhehad.Sum(x => x.Real);

			// When the load is not editable, every row's quantity button is disabled in GetView.
			if (!Config.AcceptLoadEditable)
				ReadOnly = true;

            adapter = new InventoryAdapter(this, thosethatwhehad);
            listView.Adapter = adapter;
			// Lets the buttons inside each row take focus and clicks instead of the row itself.
			listView.DescendantFocusability = DescendantFocusability.AfterDescendants;
			listView.ItemsCanFocus = true;

            viewPrintButton.Click += PrintClicked;
            saveButton.Click += SaveClicked;
            activeButton.Click += ChangeWhatIsListedClicked;
            searchButton.Click += SearchClicked;
			doneButton.Click += DoneButton_Click;

            //has pending state to load
            file = Config.AcceptInventoryFile;
            bool restored = false;

            if (File.Exists(file))
            {
                using (StreamReader sr = new StreamReader(file))
                {
                    string line = "";
                    while ((line = sr.ReadLine()) != null)
                    {
                        // Each line is "productId,real" in invariant culture; "42,3.5" sets Real
                        // to 3.5 for product 42, and ids not in productList are ignored.
                        var split = line.Split(',');

                        int id = Convert.ToInt32(split[0]);
                        var product = productList.FirstOrDefault(x => x.Product.ProductId == id);
                        if (product != null)
                        {
                            product.Real = Convert.ToSingle(split[1], CultureInfo.InvariantCulture);
                        }
                    }

                    // Set whenever the file exists and was read, even if no line matched a
                    // product.
                    restored = true;
                }
            }

            if (restored)
            {
				this.DisplayDialog(GetString(Resource.String.attention), GetString(Resource.String.previousSessionRestored));
			}
			//ignores any intial value in ui file
            viewPrintButton.Enabled = true;

            // With no load pending, editing, filtering and searching are hidden and only Done is
            // shown, the same layout SaveClicked switches to after accepting.
            if (!DataAccess.PendingLoadToAccept)
            {
                activeButton.Visibility = saveButton.Visibility = searchButton.Visibility = ViewStates.Invisible;
                doneButton.Visibility = ViewStates.Visible;
            }

        }

		void DoneButton_Click(object sender, EventArgs e)
		{
			// Done is refused until a print succeeded when the configuration requires one.
			if (!printed && Config.AcceptLoadPrintRequired)
			{
				this.DisplayDialog(GetString(Resource.String.attention), GetString(Resource.String.printrequired));
				return;
			}

			// Drops the state registered in OnStart before returning to the main screen.
			ActivityState activityState = ActivityState.GetState(this.GetType().FullName);
			if (activityState != null)
				ActivityState.RemoveState(activityState);

			GoBackToMainActivity();
		}

        List<InventoryLine> productList;
        string file;

        void PrintClicked(object s, EventArgs e)
        {
			RecordGAEvent("PrintClicked button");
            PrinterHandler();
        }

        void PrinterHandler()
        {
            // Printit is the print callback; it returns an empty string on success and an error
            // message otherwise.
            PrinterProvider.PrintDocument(this, Printit, 1);
        }

        string Printit(int number)
        {
			// A count below 1 returns the error text without printing anything.
			if (number < 1)
			{
				return GetString(Resource.String.printproblem);
			}

			CompanyInfo.SelectedCompany = CompanyInfo.Companies[0];

            IPrinter printer = PrinterProvider.CurrentPrinter();

            for (int i = 0; i < number; i++)
            {
                // Prints from the full productList, keeping lines with a positive Real or
                // Starting, whatever filter the list view currently shows.
                bool result = printer.PrintAddInventory(productList.Where(x => x.Real > 0 || x.Starting > 0), ReadOnly);

                // When OldPrinter is positive, waits two seconds after each copy.
                if (Config.OldPrinter > 0)
                {
                    System.Threading.Thread.Sleep(2000);
                }

                if (!result)
                    return GetString(Resource.String.printproblem);
                
				// The printed flag is only recorded once the load has been accepted, and it is
				// stored in the activity state so it outlasts this instance.
				if (!DataAccess.PendingLoadToAccept)
				{
					var state = ActivityState.GetState(this.GetType().FullName);
					printed = true;
					state.State[printedIntent] = "1";
					ActivityState.Save();
				}
            }
			
            return String.Empty;
        }

        void ChangeWhatIsListedClicked(object s, EventArgs e)
        {
			RecordGAEvent("ChangeWhatIsListedClicked button");

            List<InventoryLine> list = null;
            string toWrite = "";

            // Swaps between the filtered list (positive Real or Starting) and every product,
            // setting the button text for the other mode.
            if (currentlyDisplayingAll)
            {
                toWrite= GetString(Resource.String.buttonstatushide);
                list = productList.Where(x => (x.Real > 0 || x.Starting > 0)).ToList();
            }
            else
            {
                toWrite = GetString(Resource.String.buttonstatusshow);
                list = productList;

            }

            activeButton.Text = toWrite;
            adapter.Lines = list;
            adapter.NotifyDataSetChanged();

            currentlyDisplayingAll = !currentlyDisplayingAll;
        }

        void SaveClicked(object s, EventArgs e)
        {
			RecordGAEvent("SaveClicked button");

			// Work happens only when the confirmation's OK button is pressed.
			this.DisplayDialog(GetString(Resource.String.confirm), GetString(Resource.String.areyousure), false, GetString(Resource.String.ok), GetString(Resource.String.cancel),
				(sender1, e1) => 
				{
                    foreach (var item in productList)
                    {
                        // Lines with a zero Real are skipped; each other line goes to both
                        // UpdateInventory and AddLoadedInventory with its UoM, lot and expiration.
                        if (item.Real != 0)
                        {
                            item.Product.UpdateInventory(item.Real, item.UoM, item.Lot, item.Expiration, 1);
                            item.Product.AddLoadedInventory(item.Real, item.UoM, item.Lot, item.Expiration);
                        }
                    }

                    // Persists inventory and clears the pending flag, then deletes the pending
                    // file so the next OnCreate has nothing to restore.
                    DataAccessEx.SaveInventory();
                    Logger.CreateLog("Inventory saved");

					DataAccess.PendingLoadToAccept = false;
					Config.SaveAppStatus();

					if (File.Exists(file))
					{
						File.Delete(file);
					}

                    // Cleared directly because setting Changed to false below does not reset it.
                    needToSave = false;

					viewPrintButton.Enabled = true;
					activeButton.Visibility = saveButton.Visibility = searchButton.Visibility = ViewStates.Invisible;
					doneButton.Visibility = ViewStates.Visible;

					// With ReadOnly set, NotifyDataSetChanged makes every row rebuild with its
					// quantity button disabled.
					ReadOnly = true;
					this.Changed = false;

					adapter.NotifyDataSetChanged();
				});
        }

        void SearchClicked(object s, EventArgs e)
        {
			RecordGAEvent("SearchClicked button");

			LayoutInflater inflater = LayoutInflater.From(this);
			View promptView = inflater.Inflate(Resource.Layout.PromptView, null);

			AlertDialog.Builder builder = new AlertDialog.Builder(this);
			builder.SetView(promptView);

			TextView t = promptView.FindViewById<TextView>(Resource.Id.disclaimer);
			t.Text = this.GetString(Resource.String.searchtitlecaption);

			var userInput = promptView.FindViewById<EditText>(Resource.Id.customerNameEditText);
			userInput.Text = "";

			userInput.SetLines(1);
			userInput.SetMinLines(1);
			userInput.SetMaxLines(1);

			builder.SetCancelable(false);
			builder.SetPositiveButton(Resource.String.ok, (sender, e1) => {

				// Case-insensitive substring match over all products, including zero-quantity
				// ones; empty input matches every product, and currentlyDisplayingAll is left
				// unchanged.
				var q = productList.Where(x => x.Product.Name.ToUpper().Contains(userInput.Text.ToUpper()));

				adapter.Lines = q.ToList();
				adapter.NotifyDataSetChanged();
			});

			builder.SetNegativeButton(Resource.String.cancel, (sender, e1) => {
			});

			AlertDialog alertDialog = builder.Create();
			alertDialog.Show();
            alertDialog.Window.SetSoftInputMode(SoftInput.StateVisible);
		}
			

		protected override void OnSaveInstanceState (Bundle outState)
		{
			base.OnSaveInstanceState (outState);
			// Writes the pending edits when Android saves instance state, so a killed activity can
			// restore them in OnCreate.
			SaveState();
		}

		void SaveState()
		{
			if (!needToSave)
				return;

            // Holds the shared file lock while the old file is deleted and rewritten.
            lock (FileOperationsLocker.lockFilesObject)
            {
                if (File.Exists(file))
                {
                    File.Delete(file);
                }

                using (StreamWriter sw = new StreamWriter(file))
                {
                    foreach (var item in productList)
                    {
                        // A line edited to zero whose Starting is zero is not written; product 42
                        // with Real 3.5 becomes "42,3.5".
                        if (item.Real > 0 || item.Starting != 0)
                            sw.WriteLine(String.Format(CultureInfo.InvariantCulture, "{0},{1}", item.Product.ProductId, item.Real));
                    }
                }
            }
		}

		protected override void OnDestroy ()
		{
			base.OnDestroy();

            // Handlers are detached before the views are disposed.
            saveButton.Click -= SaveClicked;
            activeButton.Click -= ChangeWhatIsListedClicked;
            searchButton.Click -= SearchClicked;
            viewPrintButton.Click -= PrintClicked;
			doneButton.Click -= DoneButton_Click;

			listView.Dispose ();
			adapter.Dispose ();
			viewPrintButton.Dispose ();
			saveButton.Dispose ();
			activeButton.Dispose ();
			searchButton.Dispose ();
			doneButton.Dispose ();

			GC.Collect ();
		}

		public override bool OnKeyDown(Keycode keyCode, KeyEvent e)
		{
			if (keyCode == Keycode.Back)
			{
                // With unsaved edits, OK in the dialog writes the pending file, drops the activity
                // state and goes back; no cancel button is passed.
                if (this.Changed)
                {
                    this.DisplayDialog(
                        GetString(Resource.String.attention),
                        GetString(Resource.String.discardchanges),
                        false,
                        GetString(Resource.String.ok),
                        null,
                        (sender1, e1) =>
                        {
                            SaveState();

                            ActivityState activityState = ActivityState.GetState(this.GetType().FullName);
                            if (activityState != null)
                                ActivityState.RemoveState(activityState);

                            this.OnBackPressed();
                        });
                }
                else
                {
					// Without edits, Back follows the same print check as Done, and returning true
					// consumes the key.
					if (!printed && Config.AcceptLoadPrintRequired)
					{
						this.DisplayDialog(GetString(Resource.String.attention), GetString(Resource.String.printrequired));
						return true;
					}

					ActivityState activityState = ActivityState.GetState(this.GetType().FullName);
					if (activityState != null)
						ActivityState.RemoveState(activityState);

					GoBackToMainActivity();
                    return true;
                }
			}

			return base.OnKeyDown(keyCode, e);
		}

        /// <summary>
        /// Binds InventoryLine rows; Lines is replaced by the filter and search handlers, and the
        /// activity reference gives the inflater, ReadOnly and the total label.
        /// </summary>
        class InventoryAdapter : BaseAdapter
        {
            public List<InventoryLine> Lines { get; set; }

            ReceiveLoadActivity activity = null;

            public InventoryAdapter(ReceiveLoadActivity context, List<InventoryLine> productWithInventoryList)
            {
                this.Lines = productWithInventoryList;
                this.activity = context;
            }
            public override int Count
            {
                get
                {
                    return Lines.Count;
                }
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
                // Handlers are attached only to freshly inflated views, since recycled views keep
                // theirs; the row's current data reaches them through the Tag rebuilt on every
                // call.
                var newView = (convertView == null);

                View view = convertView ?? activity.LayoutInflater.Inflate(Resource.Layout.ConvertLoadDetailCell, parent, false);

                var productLabel = view.FindViewById<TextView>(Resource.Id.productLabel);
                var textBox = view.FindViewById<Button>(Resource.Id.editBox);
                var label = view.FindViewById<TextView>(Resource.Id.requestedLabel);
                var lotLabel = view.FindViewById<TextView>(Resource.Id.lotTextView);
                var addLotButton = view.FindViewById<Button>(Resource.Id.addLotButton);

				if (DrameTia.Config.HideProdOnHand)
				{
					label.Visibility = ViewStates.Invisible;
				}

                var oldColor = label.CurrentTextColor;

                var info = Lines[position];

                productLabel.Text = info.Product.Name;

                if (Config.LoadLotInTransfer)
                {
                    // Joins the product's lots with ", " skipping empty entries, so lots "A", ""
                    // and "B" show as "A, B".
                    StringBuilder sb = new StringBuilder();
                    if (info.Product.Lots != null)
                    {
                        foreach (var l in info.Product.Lots)
                        {
                            if (sb.Length > 0 && !String.IsNullOrEmpty(l))
                                sb.Append(", ");

                            if (!String.IsNullOrEmpty(l))
                                sb.Append(l);
                        }
                    }

                    if (lotLabel != null)
                        lotLabel.Text = activity.GetString(Resource.String.lots) + sb.ToString();
                }

				if (activity.ReadOnly)
				{
					textBox.Enabled = false;
				}

                if (newView)
                {
                    textBox.Click += HandleClick;
                    addLotButton.Click += AddLotButton_Click;
                }

                // Real is shown rounded to Config.Round decimals; zero or negative shows "0".
                if (info.Real > 0)
                {
                    textBox.Text = Math.Round(info.Real, Config.Round).ToString();
                }
                else
                    textBox.Text = "0";
				
                // Bundles the row's line and views; the quantity and lot buttons share this
                // object, so their handlers act on the row's current line.
                textBox.Tag = new T
                {
                    InventoryLine = info,
                    TextBox = textBox,
                    Label = label,
                    LotLabel = lotLabel,
                    AddLotButton = addLotButton
                };

                if (addLotButton != null)
                    addLotButton.Tag = textBox.Tag;

                // Red marks a quantity that differs from the starting one.
                if (info.Real != info.Starting)
					label.SetTextColor(Color.Red);
				else
					label.SetTextColor(new Color(1, 124, 186));

                // Shows the product's requested load, rounded to Config.Round decimals.
                label.Text = activity.GetString(Resource.String.requested) + Math.Round(info.Product.RequestedLoadInventory, Config.Round);

                addLotButton.Visibility = lotLabel.Visibility = Config.LoadLotInTransfer ? ViewStates.Visible : ViewStates.Invisible;
                return view;
            }

            /// <summary>
            /// Opens a dialog with three numeric lot fields; OK adds each non-empty entry through
            /// AddLot, rebuilds the lot label and saves the lots.
            /// </summary>
            void AddLotButton_Click(object sender, EventArgs e)
            {
                var button = sender as Button;

                var t = button.Tag as T;

				Android.App.AlertDialog.Builder alert = new Android.App.AlertDialog.Builder(activity);
				LinearLayout layout = new LinearLayout(activity);
				layout.Orientation = Android.Widget.Orientation.Vertical;

				EditText lot1 = new EditText(activity);
				EditText lot2 = new EditText(activity);
				EditText lot3 = new EditText(activity);

				alert.SetMessage("");
				alert.SetTitle(activity.GetString(Resource.String.captext17));
                lot1.InputType = Android.Text.InputTypes.ClassNumber | Android.Text.InputTypes.NumberFlagDecimal;
                lot1.SetSelectAllOnFocus(true);
                lot1.Hint = activity.GetString(Resource.String.lot) + " 1";

                lot2.InputType = Android.Text.InputTypes.ClassNumber | Android.Text.InputTypes.NumberFlagDecimal;
                lot2.SetSelectAllOnFocus(true);
                lot2.Hint = activity.GetString(Resource.String.lot) + " 2";

                lot3.InputType = Android.Text.InputTypes.ClassNumber | Android.Text.InputTypes.NumberFlagDecimal;
                lot3.SetSelectAllOnFocus(true);
                lot3.Hint = activity.GetString(Resource.String.lot) + " 3";

                if (t.InventoryLine.Product.Lots != null)
                {
                    // Prefills up to the first three lots, leaving fields empty for missing or
                    // empty ones.
                    if (t.InventoryLine.Product.Lots.Length >= 1 && !String.IsNullOrEmpty(t.InventoryLine.Product.Lots[0]))
                        lot1.Text = t.InventoryLine.Product.Lots[0];

                    if (t.InventoryLine.Product.Lots.Length >= 2 && !String.IsNullOrEmpty(t.InventoryLine.Product.Lots[1]))
                        lot2.Text = t.InventoryLine.Product.Lots[1];

                    if (t.InventoryLine.Product.Lots.Length >= 3 && !String.IsNullOrEmpty(t.InventoryLine.Product.Lots[2]))
                        lot3.Text = t.InventoryLine.Product.Lots[2];
                }

				layout.AddView(lot1);
                layout.AddView(lot2);
                layout.AddView(lot3);

                alert.SetView(layout);
				alert.SetPositiveButton(activity.GetString(Resource.String.ok), (sender1, e1) =>
				{
					if (!String.IsNullOrEmpty(lot1.Text))
                    {
                        t.InventoryLine.Product.AddLot(lot1.Text);
                    }

                    if (!String.IsNullOrEmpty(lot2.Text))
                    {
                        t.InventoryLine.Product.AddLot(lot2.Text);
                    }

                    if (!String.IsNullOrEmpty(lot3.Text))
                    {
                        t.InventoryLine.Product.AddLot(lot3.Text);
                    }

                    // Rebuilds the label the same way GetView does, skipping empty lots.
                    StringBuilder sb = new StringBuilder();
                    if (t.InventoryLine.Product.Lots != null)
                    {
                        foreach (var l in t.InventoryLine.Product.Lots)
                        {
                            if (sb.Length > 0 && !String.IsNullOrEmpty(l))
                                sb.Append(", ");

                            if (!String.IsNullOrEmpty(l))
                                sb.Append(l);
                        }
                    }

                    if (t.LotLabel != null)
                        t.LotLabel.Text = activity.GetString(Resource.String.lots) + sb.ToString();

                    Product.SaveLots();
				});

				alert.SetNegativeButton(activity.GetString(Resource.String.cancel), (sender1, e1) =>
				{
				});

				alert.SetCancelable(false);
				AlertDialog dialog = alert.Create();
				dialog.Show();
                dialog.Window.SetSoftInputMode(SoftInput.StateVisible);
            }

            /// <summary>
            /// Opens a numeric dialog for the row's real quantity and applies it to the shared
            /// InventoryLine on Done.
            /// </summary>
            void HandleClick(object sender, EventArgs e)
            {
                var textBox = sender as Button;

                var t = textBox.Tag as T;

                Android.App.AlertDialog.Builder alert = new Android.App.AlertDialog.Builder(activity);

                alert.SetMessage(t.InventoryLine.Product.Name);
                alert.SetTitle(activity.GetString(Resource.String.captext18));

                var edit = new EditText(activity);
                edit.Tag = textBox.Tag;

                if (t != null)
                {
                    // Prefills the current real quantity.
                    edit.Text = t.InventoryLine.Real.ToString();
                }

                edit.InputType = Android.Text.InputTypes.ClassNumber | Android.Text.InputTypes.NumberFlagDecimal;
                edit.SetSelectAllOnFocus(true);
                edit.RequestFocus();

                alert.SetView(edit);
                alert.SetPositiveButton(activity.GetString(Resource.String.donebutton), (sender1, e1) =>
                {
                    T t1 = edit.Tag as T;

                    InventoryLine info = t1.InventoryLine;

                    // Non-empty text is parsed with Convert.ToSingle; on success Real takes the
                    // value and the button shows the typed text, otherwise the old value is put
                    // back and an error is shown.
                    if (edit.Text.Length > 0)
                    {
                        try
                        {
							var val = Convert.ToSingle(edit.Text);
							info.Real = val;

							t.TextBox.Text = edit.Text;
                            activity.Changed = true;
						}
						catch
						{
							edit.Text = info.Real.ToString();
							t.TextBox.Text = edit.Text;
                            activity.Changed = true;

							activity.DisplayDialog(activity.GetString(Resource.String.error), activity.GetString(Resource.String.entervalidnumber));
						}
						
                    }
                    else
                    {
						// Clearing the field sets a positive quantity to zero.
						if (info.Real > 0)
						{
							info.Real = 0;
                            activity.Changed = true;
                        }
                    }


                    // Recolors the requested label against Starting, then recomputes the total
                    // over the adapter's current Lines, so lines with Real 2 and 4.5 give 6.5, and
                    // a filter or search limits the sum to shown rows.
                    if (t.InventoryLine.Real != t.InventoryLine.Starting)
                        t1.Label.SetTextColor(Color.Red);
                    else
						t1.Label.SetTextColor(new Color(1, 124, 186));
					
					activity.totalLoad.Text = activity.GetString(Resource.String.totalLoad) + Lines.Sum(x => x.Real);
                });

                alert.SetNegativeButton(activity.GetString(Resource.String.cancel), (sender1, e1) =>
                {

                });

                alert.SetCancelable(false);
                AlertDialog dialog = alert.Create();
                dialog.Show();
                dialog.Window.SetSoftInputMode(SoftInput.StateVisible);
            }
        }

        /// <summary>
        /// Derives from Java.Lang.Object so it can be stored in a view's Tag.
        /// </summary>
        class T : Java.Lang.Object
        {
            public InventoryLine InventoryLine { get; set; }
            public Button TextBox { get; set; }
            public TextView Label { get; set; }
            public TextView LotLabel { get; set; }
            public Button AddLotButton { get; set; }
        }
    }
}
