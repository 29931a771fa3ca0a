/*
 * An Android screen for entering per-lot quantities for one consignment order detail, in either
 * counting or picking mode depending on an intent extra. Lots live in one shared dictionary, which
 * the list adapter displays, the add/edit dialog and scanner callbacks modify, and UpdateUI totals
 * and writes to a temp file after each change. On create, that temp file takes priority over the
 * lots already stored on the detail. Saving copies the totals and lots into the detail and saves
 * the order. Leaving deletes the temp file and returns to FullConsignmentActivity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Widget;
using Java.Lang;
using DrameTia;
using CalbeRix;
using System.Globalization;
using SocketMobile.Capture;
using System.IO;
using SocketMobile.Capture.Types;

namespace CalbeRix
{
    [Activity(Label = "@string/consignmentByLot", MainLauncher = false, LaunchMode = LaunchMode.SingleTop, WindowSoftInputMode = SoftInput.StateAlwaysHidden)]
    [IntentFilter(new[] { "elmetro.consinmentLot" }, Categories = new[] { Intent.CategoryDefault })]
    public class ConsignmentByLotActivty : ElmetroScannerActivity
    {
        // Action that HandleDecodeData accepts; it matches the IntentFilter, so when this
        // SingleTop activity is already on top, a scanner intent with this action arrives in
        // OnNewIntent.
        const string ourIntentAction = "elmetro.consinmentLot";
        //Codigos de mensajes de instancia
        public const string ConsignmentOrderIdIntent = "ConsignmentOrderIdIntent";
        public const string ConsignmentOrderDetIdIntent = "ConsignmentOrderDetIdIntent";
        public const string ConsignmentCountingIntent = "ConsignmentCountingIntent";
        Button saveButton;
        Button addButton;
        TextView label;
        TextView value;
        ListView rows;
        TextView comment;

        // Index of the line last added or edited through the dialog; it is reset to -1 when a line
        // is removed.
        int previous = -1;
        ListAdapter adapter;

        // Quantity per lot key. The key is the lot text, or DateTime ticks as text when
        // Config.ConsLotAsDate is set. In picking mode values may be negative, meaning returned
        // units.
        Dictionary<string, float> lots = new Dictionary<string, float>();
        int orderId = 0;
        int orderDetId = 0;
        bool counting = false;
        // Total cached by UpdateUI; the adapter reads it to choose the row icon.
        float currentQty = 0;

        OrderDetail detail = null;
        Order order = null;

        public float TotalQty
        {
            // Signed sum of all lots, e.g. {"A": 3, "B": -5} gives -2.
            get { return lots.Sum(x => x.Value); }
        }

        public string TempFile
        {
            // One file per order, detail and mode, e.g. order 12, detail 5, counting gives
            // temp_ConsignmentLotPath_12_5_1.xml, so picked and counted drafts never overwrite
            // each other.
            get { return System.IO.Path.Combine(Config.DataPath, string.Format(CultureInfo.InvariantCulture, "temp_ConsignmentLotPath_{0}_{1}_{2}.xml", orderId, orderDetId, counting ? 1 : 0)); }
        }

        #region Inherit Methods
        protected override void OnCreate(Bundle savedInstanceState)
        {
            // The extras must be read before InitializeActivity, because the counting flag decides
            // which label and value views it binds.
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.ConsignmentByLotLayout);

            if (Intent.Extras != null)
            {
                if (Intent.Extras.Get(ConsignmentOrderIdIntent) != null)
                {
                    // Going through ToString lets the extra be sent as either a number or a
                    // string; a non-numeric value makes Convert.ToInt32 throw.
                    orderId = System.Convert.ToInt32(Intent.Extras.Get(ConsignmentOrderIdIntent).ToString());
                }
            }

            if (Intent.Extras != null)
            {
                if (Intent.Extras.Get(ConsignmentOrderDetIdIntent) != null)
                {
                    orderDetId = Convert.ToInt32(Intent.Extras.Get(ConsignmentOrderDetIdIntent).ToString());
                }
                }
            if(Intent.Extras != null)
			{
                if(Intent.Extras.Get(ConsignmentCountingIntent) != null)
				{
                    // Any value above zero selects counting mode; zero or a negative value selects
                    // picking.
                    counting = Convert.ToInt32(Intent.Extras.Get(ConsignmentCountingIntent).ToString()) > 0;
                }
            }

            InitializeActivity();

            // If the order or the detail is not found, the activity closes right away and nothing
            // below runs.
            order = Order.Orders.FirstOrDefault(x => x.OrderId == orderId);
            if (order == null)
            {
                Logger.CreateLog("Entered the ConsignmentByLotActivty with a ConsignmentOrder ID that was not found");
                Finish();
                return;
            }
            detail = order.Details.FirstOrDefault(x => x.OrderDetailId == orderDetId);
            if (detail == null)
            {
                Logger.CreateLog("Entered the ConsignmentByLotActivty with a ConsignmentOrderDetail ID that was not found");
                Finish();
                return;
            }

            // A leftover temp file holds unsaved edits from an earlier session and wins over the
            // stored lots. Otherwise the stored lots are copied, so edits don't touch the detail
            // until Save.
            if(!LoadList())
			{
                if (counting)
                    lots = new Dictionary<string, float>(detail.ConsignmentCountedLots);
                else
                    lots = new Dictionary<string, float>(detail.ConsignmentPickedLots);
            }

            // Sets currentQty before the adapter first reads it, and also writes the temp file.
            UpdateUI();
            // The adapter holds this same dictionary instance, so the dialog's edits show up after
            // NotifyDataSetChanged.
            adapter = new ListAdapter(this, lots);
            rows.Adapter = adapter;

            if (!string.IsNullOrEmpty(detail.ConsignmentComment))
            {
                comment.Text = detail.ConsignmentComment;
            }
        }

        // Binds views and click handlers. Counting uses the first label/value pair; picking hides
        // linearLayoutDisp1, shows linearLayoutDisp2 and uses the second pair.
        void InitializeActivity()
        {
            saveButton = FindViewById<Button>(Resource.Id.saveButton);
            addButton = FindViewById<Button>(Resource.Id.addButton);
            saveButton.Click += SaveButton_Click;
            addButton.Click += AddButton_Click;
            if (counting)
            {
                label = FindViewById<TextView>(Resource.Id.operationLabel);
                value = FindViewById<TextView>(Resource.Id.operationValue);
                label.Text = GetString(Resource.String.counted);
            }
            else
            {
                LinearLayout lay1 = FindViewById<LinearLayout>(Resource.Id.linearLayoutDisp1);
                LinearLayout lay2 = FindViewById<LinearLayout>(Resource.Id.linearLayoutDisp2);
                lay1.Visibility = ViewStates.Gone;
                lay2.Visibility = ViewStates.Visible;

                label = FindViewById<TextView>(Resource.Id.operationLabel2);
                value = FindViewById<TextView>(Resource.Id.operationValue2);
            }

            rows = FindViewById<ListView>(Resource.Id.RowsList);

            comment = FindViewById<TextView>(Resource.Id.commentText);
        }

        // Refreshes the displayed total, then persists the draft. Example: with ConsignmentOld 10,
        // a counted total of 12 shows an over-consignment warning with an excess of 2.
        void UpdateUI()
        {

            currentQty = TotalQty;
            if (counting && currentQty > detail.ConsignmentOld)
            {
                this.DisplayDialog(GetString(Resource.String.warning), string.Format(GetString(Resource.String.overConsignment), detail.Product.Name, currentQty - detail.ConsignmentOld));
            }

            value.Text = currentQty.ToString();

            // In picking mode a negative total is shown as a positive returned amount, e.g. -3 is
            // shown as "returned 3".
            if (!counting && currentQty < 0)
            {
                label.Text = GetString(Resource.String.returned);
                value.Text = (currentQty * -1).ToString();
            }
            else if (!counting && currentQty >= 0)
            {
                label.Text = GetString(Resource.String.picked);
            }

            // Every UI refresh rewrites the temp file, so the draft survives the activity being
            // recreated.
            SaveList();
        }
        protected override void OnStart()
        {
            base.OnStart();

            // Records this screen's ids and mode only if no state exists yet for this type; GoBack
            // later removes states back to FullConsignmentActivity.
            var stObj = ActivityState.GetState(this.GetType().FullName);

            if (stObj == null)
            {
                stObj = new ActivityState();
                stObj.ActivityType = this.GetType().FullName;
                stObj.State[ConsignmentOrderIdIntent] = orderId.ToString(CultureInfo.InvariantCulture);
                stObj.State[ConsignmentOrderDetIdIntent] = orderDetId.ToString(CultureInfo.InvariantCulture);
                stObj.State[ConsignmentCountingIntent] = counting ? "1" : "0";
                ActivityState.AddState(stObj);
            }
        }
        protected override void OnResume()
        {
            base.OnResume();

            LoadNextActivity();
        }

        public override bool OnKeyDown(Keycode keyCode, KeyEvent e)
        {
            // Back goes through the unsaved-change check instead of closing directly; returning
            // true consumes the key.
            if (keyCode == Keycode.Back)
            {
                FinishMethod();
                Logger.CreateLog("ClientDetailsActivity OnKeyDown");
                return true;
            }
            return base.OnKeyDown(keyCode, e);
        }

        // Writes the edited lots and derived quantities into the detail and saves the order; the
        // lots are copied so later edits don't alias the stored set.
        void Save()
        {
            detail.ConsignmentComment = comment.Text;

            if (counting)
            {
                detail.ConsignmentCount = TotalQty;
                
                // Example: Old 10, counted 7 gives Qty 3; counted 12 gives -2, which is clamped to
                // 0.
                detail.Qty = detail.ConsignmentOld - detail.ConsignmentCount;
                if (detail.Qty < 0)
                    detail.Qty = 0;

                // Example: counted 7 and picked 4 give New 11; counted 2 and picked -5 give -3,
                // clamped to 0.
                detail.ConsignmentNew = detail.ConsignmentCount + detail.ConsignmentPicked;
                if (detail.ConsignmentNew < 0)
                    detail.ConsignmentNew = 0;

                detail.ConsignmentSet = true;
                detail.ConsignmentCounted = true;
                detail.ConsignmentUpdated = true;
                detail.ConsignmentCountedLots = new Dictionary<string, float>(lots);

                order.Save();
            }
            else
            {
                // Picking keeps the existing count and replaces the picked total, e.g. count 7 and
                // picked -9 give New 0 after clamping.
                detail.ConsignmentPicked = TotalQty;
                detail.ConsignmentNew = detail.ConsignmentCount + detail.ConsignmentPicked;
                if (detail.ConsignmentNew < 0)
                    detail.ConsignmentNew = 0;

                detail.ConsignmentSet = true;
                detail.ConsignmentUpdated = true;
               
                detail.ConsignmentPickedLots = new Dictionary<string, float>(lots);

                order.Save();
            }
        }


        // Finds unsaved changes: the comment differs, the number of lots differs, or any current
        // lot has no exact key and value match in the stored set. With no change it returns
        // directly; otherwise it asks whether to save first, and either answer returns.
        void FinishMethod()
        {
            var savedLots = counting ? detail.ConsignmentCountedLots : detail.ConsignmentPickedLots;
            // A null stored comment counts as empty text, so an untouched empty comment field is
            // not a change.
            bool anyChange = comment.Text != (detail.ConsignmentComment ?? string.Empty) || lots.Count != savedLots.Count;

            foreach (var item in lots)
            {
                if (detail.ConsignmentComment != null && comment.Text.CompareTo(detail.ConsignmentComment) != 0)
                {
                    anyChange = true;
                }

                if (counting)
                {
                    // Floats are compared exactly, so 2.0 against 2.0 matches but any edited
                    // quantity counts as a change.
                    if (detail.ConsignmentCountedLots.Any(x => x.Key == item.Key && x.Value == item.Value))
                        continue;
                    anyChange = true;
                    break;
                }
                else
                {
                    if (detail.ConsignmentPickedLots.Any(x => x.Key == item.Key && x.Value == item.Value))
                        continue;
                    anyChange = true;
                    break;
                }
            }

            if (!anyChange)
            {
                GoBack();
                return;
            }

            this.DisplayDialog(GetString(Resource.String.warning), GetString(Resource.String.customeloaddex29), false, GetString(Resource.String.yes), GetString(Resource.String.no), 
                (object sender, DialogClickEventArgs e) =>
                {
                    Save();
                    GoBack();
                },
                (object sender, DialogClickEventArgs e) =>
                {
                    GoBack();
                }
            );
        }

        // Deletes the draft so the next visit starts from the stored lots, then returns to
        // FullConsignmentActivity with the order and the last product and detail so it can refresh
        // and position itself.
        void GoBack()
        {
            if (File.Exists(TempFile))
            {
                File.Delete(TempFile);
            }

            var customerDetailsType = typeof(FullConsignmentActivity);
            Intent i = new Intent(this, customerDetailsType);
            //Se indica que se quiere borrar cada actividad apilada hasta el tipo de la clase que se da como parámetro
            ActivityState.RemoveStatesUntilGetType(customerDetailsType.FullName);

            // ClearTop brings an existing FullConsignmentActivity back to the front and closes the
            // activities above it.
            i.AddFlags(ActivityFlags.ClearTop);

            i.PutExtra("orderId", order.OrderId);
            i.PutExtra("lastProduct", detail.Product.ProductId);
            i.PutExtra("lastDetail", detail.OrderDetailId);
            i.PutExtra("refresh", "1");
            StartActivity(i);
        }

        #endregion Events
        #region Button Click
        // The save button saves without checking for changes.
        void SaveButton_Click(object sender, EventArgs e)
        {
            Save();
            GoBack();
        }
        #endregion Click
        #region Scanner
        protected override void OnNewIntent(Android.Content.Intent intent)
        {
            base.OnNewIntent(intent);
            // Scanner intents delivered to the running instance go to the same lot handling as
            // OnDecodeData.
            HandleDecodeData(intent);
        }
        #endregion Scanner
        void AddButton_Click(object sender, EventArgs e)
        {
            AddOrEditLine(-1, "", false);
        }

        #region Persistance
        // Returns true whenever the temp file exists. A parse error is logged, the entries read
        // before it are kept, and the result is still true, so the stored lots are not used.
        bool LoadList()
        {
            if(!File.Exists(TempFile))
			{
                return false;
            }

            using (StreamReader sr = new StreamReader(TempFile))
            {
                var line = sr.ReadLine();
                lots = new Dictionary<string, float>();
                try
                {
                    // Expects one line of comma-separated lot:qty pairs, e.g. "A:2,B:-1" gives {A:
                    // 2, B: -1}; empty pieces such as the one after a trailing comma are skipped.
                    var items = line.Split(',').ToList();
                    foreach (var item in items)
                    {
                        if(!string.IsNullOrEmpty(item))
						{
                            var parts = item.Split(':').ToList();
                            var lot = parts[0];
                            var qty = Convert.ToSingle(parts[1]);

                            lots.Add(lot, qty);
						}
                    }
                }
                catch(System.Exception ex)
				{
                    Logger.CreateLog(ex);
				}
                sr.Close();
            }

            return true;
        }

        void SaveList()
        {
            // The file is deleted and written again as a single line on every call.
            if (File.Exists(TempFile))
                File.Delete(TempFile);

            using (var sw = new StreamWriter(TempFile, append: false))
            {
                sw.WriteLine(OrderDetail.GetConsLotsAsString(lots));
                sw.Close();
            }
        }
        #endregion Persistence

        #region miscelaneus
        public override void OnDecodeData(System.Object sender, System.EventArgs e)
        {
            // Runs on the UI thread because the handler changes views and may open a dialog; the
            // scanned text arrives as the sender.
            RunOnUiThread(() =>
            {
                Logger.CreateLog("OrderDetProdActivity OnDecodeData");

                // Paired with the ReleaseScanner calls made once the scan is handled or the dialog
                // closes.
                SetScannerWorking();

                string result = (string)sender;

                HandleScannedLot(result);
            });

        }
        void HandleDecodeData(Android.Content.Intent intent)
        {
            Logger.CreateLog("handleDecodeData called");
            Logger.CreateLog(intent.Action ?? "no action defined");
            if (intent.Action != null && intent.Action.Equals(ourIntentAction))
            {
                // DataWedge puts the decoded barcode text in this extra.
                string result = intent.GetStringExtra("com.motorolasolutions.emdk.datawedge.data_string");

                HandleScannedLot(result);
            }
        }

        // Scans are ignored when lots are dates. A known lot gets one more unit and the screen
        // refreshes; an unknown lot opens the add dialog with that lot and quantity 1. A null scan
        // becomes an empty lot.
        void HandleScannedLot(string lot)
        {
            if(Config.ConsLotAsDate)
            {
                return;
			}

            if (string.IsNullOrEmpty(lot))
                lot = "";

            if (lots.ContainsKey(lot))
            {
                lots[lot]++;
                adapter.NotifyDataSetChanged();
                UpdateUI();
                ReleaseScanner();
            }
            else
            {
                AddOrEditLine(-1, lot, false);
            }
        }

        // Position -1 adds a line; any other position edits that line in dictionary enumeration
        // order, and fromEdit selects the rename and merge handling. Counting accepts non-negative
        // decimals, while picking accepts signed whole numbers, where negatives mean returns.
        void AddOrEditLine(int position, string sugLot, bool fromEdit = false)
        {
            AlertDialog.Builder builder = new AlertDialog.Builder(this);
            if (position == -1)
                builder.SetTitle(GetString(Resource.String.addnew));
            else
                builder.SetTitle(GetString(Resource.String.editQty));

            LayoutInflater inflater = LayoutInflater.From(this);
            View view = inflater.Inflate(Resource.Layout.ItemInputRQP, null);

            EditText editText1 = view.FindViewById<EditText>(Resource.Id.value1);
            if (counting)
            {
                editText1.InputType = Android.Text.InputTypes.ClassNumber | Android.Text.InputTypes.NumberFlagDecimal;
            }
            else
            {
                editText1.InputType = Android.Text.InputTypes.ClassNumber | Android.Text.InputTypes.NumberFlagSigned;
            }

            var udfLay = view.FindViewById<LinearLayout>(Resource.Id.linearLayoutUdf);
            var udfLay2 = view.FindViewById<LinearLayout>(Resource.Id.linearLayoutUdf3);

            Java.Lang.Object editText2 = null;

            string lot = string.Empty;
            if (position > -1)
            {
                // ElementAt follows the dictionary's enumeration order, which is the order the
                // adapter displays.
                lot = lots.ElementAt(position).Key;
                editText1.Text = lots.ElementAt(position).Value.ToString();
            }
            else
            {
                editText1.Text = "1";
                lot = sugLot;
            }

            if (Config.ConsLotAsDate)
            {
                udfLay.Visibility = ViewStates.Gone;
                udfLay2.Visibility = ViewStates.Visible;

                editText2 = view.FindViewById<Button>(Resource.Id.buttonDate);

                DateTime dat = DateTime.Now;
                if (!string.IsNullOrEmpty(lot))
                {
                    // Date lots are stored as DateTime ticks text, so they are turned back into a
                    // date for the button.
                    dat = new DateTime(Convert.ToInt64(lot, CultureInfo.InvariantCulture));
                }

                ((Button)editText2).Text = dat.ToShortDateString();
                ((View)editText2).Tag = position;
                ((View)editText2).Click += SelectDate_Click;
            }
            else
            {
                udfLay.Visibility = ViewStates.Visible;
                udfLay2.Visibility = ViewStates.Gone;

                editText2 = view.FindViewById<EditText>(Resource.Id.value2);
                ((EditText)editText2).SetSelectAllOnFocus(true);
                ((EditText)editText2).Text = lot;
            }

            // These parts of the shared input layout are not used on this screen.
            LinearLayout lay = view.FindViewById<LinearLayout>(Resource.Id.linearLayout3);
            lay.Visibility = ViewStates.Gone;

            var lDisp1 = view.FindViewById<LinearLayout>(Resource.Id.linearLayoutDisp1);
            lDisp1.Visibility = ViewStates.Gone;

            var edDisp1 = view.FindViewById<EditText>(Resource.Id.value0);
            edDisp1.Visibility = ViewStates.Gone;

            editText1.SetSelectAllOnFocus(true);
            editText1.RequestFocus();

            builder.SetView(view);
            builder.SetPositiveButton(GetString(Resource.String.ok), (sender, e) =>
            {
                // The date control is a Button, which is a TextView, so the TextView cast covers
                // both kinds of input.
                lot = Config.UsePairLotQty || Config.ConsLotAsDate ? ((TextView)editText2).Text : ((EditText)editText2).Text;
                if (Config.ConsLotAsDate)
				{
                    DateTime dat = DateTime.Now;
                    // If the text cannot be parsed, TryParse sets dat to DateTime.MinValue and the
                    // key becomes "0".
                    DateTime.TryParse(lot, out dat);
                    lot = dat.Ticks.ToString();
                }

                // An empty lot is refused only when lots are mandatory and the check is not
                // deferred to finalizing.
                if (string.IsNullOrEmpty(lot) && Config.LotIsMandatory && !Config.LotIsMandatoryBeforeFinalize)
                {
                    this.DisplayDialog(GetString(Resource.String.warning), GetString(Resource.String.lotisrequired));
                    return;
                }

                float qty = 0;
                float.TryParse(editText1.Text, out qty);

                // A quantity of zero removes the edited line; in add mode it adds nothing.
                if(qty == 0)
				{
                    if(position != -1)
					{
                        lots.Remove(lots.ElementAt(position).Key);
                        previous = -1;
                        adapter.Lines = lots;
                        adapter.NotifyDataSetChanged();
                        UpdateUI();
					}
                    
                }
                else
                {
                    if (fromEdit)
					{
                        // Renaming a line to a lot that already exists merges the quantities.
                        // Example: editing A (2) to lot B with quantity 3, where B already has 5,
                        // leaves B at 8 and removes A.
                        string keyToChange = lots.ElementAt(position).Key;
                        if (lot != keyToChange)
						{
                            int loc = IndexOf(lot);
                            if(loc != -1)
							{
                                var found = lots.ElementAt(loc);
                                lots[found.Key] = lots[found.Key] + qty;
                                lots.Remove(keyToChange);
                                
                                previous = IndexOf(lot);
                            }
							else
							{
                                lots.Add(lot, qty);
                                lots.Remove(keyToChange);
                                previous = lots.Count - 1;
                            }
                        }
						else
						{
                            // Same lot key: the quantity is replaced, not added.
                            lots[keyToChange] = qty;
						}
					}
					else
					{
                        // Adding to an existing lot adds the quantity, e.g. A at 4 plus 2 gives 6.
                        int loc = IndexOf(lot);
                        if (loc != -1)
                        {
                            var found = lots.ElementAt(loc);
                            lots[found.Key] = lots[found.Key] + qty;
                            previous = loc;
                        }
                        else
                        {
                            lots.Add(lot, qty);
                            previous = lots.Count - 1;
                        }
                    }
                    
                    // UpdateUI then recomputes the total, may show the over-count warning, and
                    // rewrites the temp file.
                    adapter.Lines = lots;
                    adapter.NotifyDataSetChanged();
                    UpdateUI();
                }

                ReleaseScanner();
            });
            builder.SetNegativeButton(GetString(Resource.String.cancel), (sender, e) =>
            {
                ReleaseScanner();
            });
            builder.SetCancelable(false);
            AlertDialog alert = builder.Create();
            alert.Show();
            // Keeps the soft keyboard open while the dialog is shown, since this activity
            // otherwise hides it.
            alert.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);
        }

        // Opens a date picker starting at the button's current date, or today if its text doesn't
        // parse; the chosen date is written back as short date text, which the OK handler parses
        // into ticks.
        private void SelectDate_Click(object sender, EventArgs e)
        {
            Button datePickerButton = sender as Button;

            //check current value in textbox
            DateTime defDate;
            if (!DateTime.TryParse(datePickerButton.Text, out defDate))
            {
                defDate = DateTime.Today;
            }

            DatePickerDialogFragment frag = new DatePickerDialogFragment(this, defDate);
            frag.DateSet += delegate (object sender1, EventArgs e1)
            {
                DateTime date = (DateTime)sender1;
                if (datePickerButton != null)
                    datePickerButton.Text = date.Date.ToShortDateString();
            };
            frag.Show(FragmentManager, null);
        }

        // Linear search that returns a key's position in enumeration order, the same index
        // ElementAt uses, or -1 when the key is absent.
        int IndexOf(string key)
        {
            for (int i = 0; i < lots.Count; i++)
            {
                if (lots.ElementAt(i).Key == key)
                    return i;
            }

            return -1;
        }
        #endregion miscelaneus

        // Shows one row per lot in dictionary order, using the activity's mode and current total
        // for the row icon.
        private class ListAdapter : BaseAdapter
        {
            protected ConsignmentByLotActivty activity;
            public Dictionary<string, float> Lines { get; set; }

            public ListAdapter(ConsignmentByLotActivty context, Dictionary<string, float> lines)
            {
                Lines = lines;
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
                // Rows read their data directly from Lines by position, so no item object is
                // needed.
                return null;
            }

            public override long GetItemId(int position)
            {
                return position;
            }

            public override int ViewTypeCount
            {
                get
                {
                    return 1;
                }
            }

            public override int GetItemViewType(int position)
            {
                return 0;
            }

            public override View GetView(int position, View convertView, ViewGroup parent)
            {
                // A null convertView means a new row view; it is the only case that gets a click
                // handler.
                bool createLay = convertView == null;
                int type = Resource.Layout.ColeBranHeaderRow;

                View cell = convertView ?? activity.LayoutInflater.Inflate(type, parent, false);
                var item = Lines.ElementAt(position);
                TextView col1 = cell.FindViewById<TextView>(Resource.Id.col1);
                TextView col2 = cell.FindViewById<TextView>(Resource.Id.col2);
                Button btnImage = cell.FindViewById<Button>(Resource.Id.btnImage);
                // The icon shows the mode: counting, picking, or returns when the picking total is
                // negative.
                if(activity.counting)
                {
                    btnImage.SetBackgroundResource(Resource.Drawable.QtyEdit);
                }
				else
				{
                    if (activity.currentQty < 0)
                    {
                        btnImage.SetBackgroundResource(Resource.Drawable.returnEdit);
                    }
                    else
                    {
                        btnImage.SetBackgroundResource(Resource.Drawable.PickEdit);
                    }
                }

                col1.Text = item.Value.ToString();
                col2.Text = item.Key;

                // Date lots are stored as ticks text and shown as a short date.
                if (Config.ConsLotAsDate)
				{
                    var date = new DateTime(Convert.ToInt64(item.Key, CultureInfo.InvariantCulture));
                    col2.Text = date.ToShortDateString();
				}

                // The tag is reset on every bind so a reused row edits its current position; the
                // handler is attached only once per inflated view, so reused rows don't collect
                // duplicate handlers.
                btnImage.Tag = position;
                if (createLay)
                    btnImage.Click += Edit_Click;

                return cell;
            }

            /// <summary>
            /// Opens the dialog in edit mode for the tapped row's position.
            /// </summary>
            void Edit_Click(object sender, EventArgs e)
            {
                Java.Lang.Object obj = (sender as Button).Tag;
                int position = (int)obj;

                activity.AddOrEditLine(position, "", true);
            }
        }
    }
}
