/*
 * Android screen that records three counts per product (full, cold, empty) for one order and
 * stores them in the order's extra fields under the "CensoDeEnvases" key. OnCreate finds the order
 * from the intent's orderId extra and builds one answer per product id in a comma-separated config
 * list. It then overlays counts already saved on the order, adding answers for saved products
 * outside that list. The nested adapter shows each answer and edits it in place through a numeric
 * dialog, and the switch decides whether saving writes those counts or "0". OnStart registers an
 * ActivityState entry holding the order id, and both save and back remove it before finishing.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using DrameTia;

namespace CalbeRix
{
    [Activity(Label = "Censo de Envases", MainLauncher = false, LaunchMode = LaunchMode.SingleInstance)]
    [IntentFilter(new[] { "elmetro.CensoDeEnvases" }, Categories = new[] { "android.intent.category.DEFAULT" })]
    public class NewCensoDeEnvasesActivity : ElmetroActivity
    {
        // Same key for the incoming intent extra and the ActivityState entry written in OnStart,
        // so both carry the order id under one name.
        const string orderIdIntent = "orderId";

        // The adapter receives a sorted copy of this list, but the Answer objects are shared, so
        // dialog edits reach the objects that SaveButton_Click serializes.
        List<Answer> answers = new List<Answer>();

        // True when the order already holds saved counts other than "0"; the switch changes it
        // later, and it selects what Save writes.
        bool useEnvases = false;


        Button saveButton;
        TextView mainTitleLabel;
        TextView secondaryTitleLabel;
        Switch useVRSwitch;
        ListView listView;

        // Stays null when the lookup in OnCreate fails; OnStart checks for that.
        Order order;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            InitializeActivity();

            // Defaults to 0 when the extra is absent; Convert.ToInt32 throws if the extra's text
            // is not an integer.
            int orderId = 0;
            if (Intent.Extras != null && Intent.Extras.Get(orderIdIntent) != null)
            {
                orderId = Convert.ToInt32(Intent.Extras.Get(orderIdIntent).ToString());
            }

            order = Order.Orders.FirstOrDefault(x => x.OrderId == orderId);

            // Logs, returns to the main screen and skips the rest of setup, so the view is never
            // filled.
            if (order == null)
            {
                string msg = "Not found order in Order Template";
                Logger.CreateLog(msg);

                GoBackToMainActivity();

                return;
            }


            // TryParse leaves id at 0 on failure, so blank, non-numeric and "0" entries are
            // skipped alike; "12,abc,0,7" yields products 12 and 7 if both are found.
            var prodIds = Config.VelbevikSurveyProducts.Split(',');
            foreach (var prodId in prodIds)
            {
                var id = 0;
                Int32.TryParse(prodId, out id);

                if (id == 0)
                    continue;

                var prod = Product.Find(id, false);
                if (prod != null)
                {
                    answers.Add(new Answer() { Product = prod });
                }
            }

            var items = DataAccess.ExplodeExtraProperties(order.ExtraFields);
            // Saved format is segments split by '/', each "productId;Full;Cold;Empty"; "0" means
            // the switch was off at the last save.
            var value = DataAccess.GetSingleUDF("CensoDeEnvases", order.ExtraFields);
            if (!string.IsNullOrEmpty(value) && value != "0")
            {
                /*productId;Full;Cold;Empty/ ... n */
                var parts = value.Split('/');
                foreach (var p in parts)
                {
                    var parts2 = p.Split(';');
                    var prodId = Convert.ToInt32(parts2[0]);
                    // Reuses the configured answer for this product, otherwise looks the product
                    // up and appends it so saved products outside the config list still appear;
                    // unknown ids are dropped.
                    var ans = answers.FirstOrDefault(x => x.Product.ProductId == prodId);
                    if (ans == null)
                    {
                        var prod = Product.Find(prodId, false);
                        if (prod == null)
                            continue;


                        ans = new Answer() { Product = prod };
                        answers.Add(ans);
                    }

                    // Indexes follow the save order Full, Cold, Empty: "12;3;1;0" gives Full 3,
                    // Cold 1, Empty 0.
                    ans.Full = Convert.ToDouble(parts2[1]);
                    ans.Cold = Convert.ToDouble(parts2[2]);
                    ans.Empty = Convert.ToDouble(parts2[3]);
                }

                useEnvases = true;
            }


            // The CheckedChange handler is already attached, but it only copies Checked back into
            // useEnvases, which already holds that value.
            useVRSwitch.Checked = useEnvases;

            listView.Visibility = useEnvases ? ViewStates.Visible : ViewStates.Gone;
            // Rows are ordered by product name; the sort does not change the order Save writes in.
            listView.Adapter = new ListAdapter(this, answers.OrderBy(x => x.Product.Name).ToList());

        }

        // Must run before any view field is used; OnCreate calls it first, ahead of the order
        // lookup.
        void InitializeActivity()
        {
            SetContentView(Resource.Layout.NewCensoDeEnvases);

            saveButton = FindViewById<Button>(Resource.Id.saveButton);

            mainTitleLabel = FindViewById<TextView>(Resource.Id.mainTitleLabel);
            secondaryTitleLabel = FindViewById<TextView>(Resource.Id.secondaryLabel);
            useVRSwitch = FindViewById<Switch>(Resource.Id.useVRSwitch);

            listView = FindViewById<ListView>(Resource.Id.listView);

            useVRSwitch.CheckedChange += UseVRSwitch_CheckedChange;
            saveButton.Click += SaveButton_Click;

            
        }

        // Off stores "0", which OnCreate reads as no census; on writes every answer, zeros
        // included, e.g. two answers give "12;3;1;0/7;0;2;5".
        private void SaveButton_Click(object sender, EventArgs e)
        {
            if (!useEnvases)
            {
                order.ExtraFields = DataAccess.SyncSingleUDF("CensoDeEnvases", "0", order.ExtraFields);
                order.Save();
            }
            else
            {
                string value = string.Empty;

                foreach (var a in answers)
                {
                    /*productId;Full;Cold;Empty/ ... n */
                    var str = String.Format("{0};{1};{2};{3}", a.Product.ProductId, a.Full, a.Cold, a.Empty);

                    // A separator goes only between segments, so there is no leading or trailing
                    // '/'.
                    if (value.Length > 0)
                        value += "/";

                    value += str;
                }

                order.ExtraFields = DataAccess.SyncSingleUDF("CensoDeEnvases", value, order.ExtraFields);
                order.Save();
            }

            // Set and saved whichever branch ran, so the survey counts as done even when "0" was
            // stored.
            order.HasVelbevikSurvey = true;
            order.Save();

            // Drops the entry OnStart registered before this screen finishes.
            var state = ActivityState.GetState(this.GetType().FullName);
            if (state != null)
            {
                ActivityState.RemoveState(state);
            }

            Finish();
        }


        private void UseVRSwitch_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            useEnvases = useVRSwitch.Checked;
            listView.Visibility = useEnvases ? ViewStates.Visible : ViewStates.Gone;
        }

        protected override void OnStart()
        {
            base.OnStart();

            // Nothing is registered when the order was not found.
            if (order == null)
                return;

            // Adds an entry only when none exists for this class name, so repeated starts don't
            // add duplicates.
            var state = ActivityState.GetState(GetType().FullName);

            if (state == null)
            {
                state = new ActivityState();
                state.ActivityType = GetType().FullName;
                state.State[orderIdIntent] = order.OrderId.ToString();
                ActivityState.AddState(state);
            }
        }

        protected override void OnResume()
        {
            base.OnResume();

            LoadNextActivity();
        }

        public override bool OnKeyDown(Keycode keyCode, KeyEvent e)
        {
            // Recorded for every key passed here, before the key code is checked.
            RecordGAEvent("back button");

            // Back removes the state entry and finishes without writing the answers to the order,
            // so unsaved edits are lost.
            if (keyCode == Keycode.Back)
            {
                var state = ActivityState.GetState(GetType().FullName);
                if (state != null)
                {
                    ActivityState.RemoveState(state);
                }

                Finish();
                return true;
            }

            return base.OnKeyDown(keyCode, e);
        }

        protected override void OnDestroy()
        {
            // Each view is disposed and its field nulled once the base teardown has run.
            base.OnDestroy();

            if (saveButton != null)
                saveButton.Dispose();

            saveButton = null;

            if (mainTitleLabel != null)
                mainTitleLabel.Dispose();

            mainTitleLabel = null;

            if (secondaryTitleLabel != null)
                secondaryTitleLabel.Dispose();

            secondaryTitleLabel = null;

            if (useVRSwitch != null)
                useVRSwitch.Dispose();

            useVRSwitch = null;

            if (listView != null)
                listView.Dispose();

            listView = null;

            if (useVRSwitch != null)
                useVRSwitch.Dispose();

            useVRSwitch = null;

            // Forces a collection after the views are released.
            System.GC.Collect();
        }


        // Derives from Java.Lang.Object so it can be returned from GetItem and stored in a
        // button's Tag; Total is the sum of the three counts.
        class Answer : Java.Lang.Object
        {
            public Product Product { get; set; }
            public double Full { get; set; }
            public double Empty { get; set; }
            public double Cold { get; set; }

            public double Total
            {
                get
                {
                    return this.Full + this.Empty + this.Cold;
                }
            }
        }

        // Binds the sorted answers to rows; edits go through EditQty and write straight into the
        // shared Answer objects.
        class ListAdapter : BaseAdapter
        {
            NewCensoDeEnvasesActivity activity;
            List<Answer> answers;

            public ListAdapter(NewCensoDeEnvasesActivity context, List<Answer> inventories) : base()
            {
                activity = context;
                answers = inventories;
            }

            public override int Count
            {
                get
                {
                    return answers.Count;
                }
            }

            public override Java.Lang.Object GetItem(int position)
            {
                return answers[position];
            }

            public override long GetItemId(int position)
            {
                // The row position doubles as the item id.
                return position;
            }

            /// <summary>
            /// A recycled convertView keeps its old handlers, so handlers are attached only when a
            /// row is inflated, while Tag is reset on every bind so a click reaches the answer now
            /// shown.
            /// </summary>
            public override View GetView(int position, View convertView, ViewGroup parent)
            {
                bool newView = false;
                View view = convertView;

                if (view == null)
                {
                    newView = true;
                    view = activity.LayoutInflater.Inflate(Resource.Layout.NewCensoItemList, parent, false);
                }

                var ans = answers[position];


                var code = view.FindViewById<TextView>(Resource.Id.inventoryCode);
                var name = view.FindViewById<TextView>(Resource.Id.inventoryName);

                var full = view.FindViewById<Button>(Resource.Id.fullAmount);
                var cold = view.FindViewById<Button>(Resource.Id.availbleAmount);
                var empty = view.FindViewById<Button>(Resource.Id.damagesAmount);

                /*productId;Full;Cold;Empty/ ... n */
                code.Text = ans.Product.Code;
                name.Text = ans.Product.Name;


                full.Text = ans.Full.ToString();
                cold.Text = ans.Cold.ToString();
                empty.Text = ans.Empty.ToString();

                // All three buttons carry the same answer; the click handler picks which count to
                // edit.
                full.Tag = ans;
                cold.Tag = ans;
                empty.Tag = ans;

                if (newView)
                {
                    full.Click += Full_Click;
                    cold.Click += Cold_Click;
                    empty.Click += Empty_Click;
                }


                return view;
            }

            /// <summary>
            /// The type codes passed to EditQty are 0 for Full, 1 for Cold and 2 for Empty.
            /// </summary>
            void Empty_Click(object sender, EventArgs e)
            {
                var b = sender as Button;
                var a = b.Tag as Answer;

                EditQty(a, 2);
            }

            void Cold_Click(object sender, EventArgs e)
            {
                var b = sender as Button;
                var a = b.Tag as Answer;

                EditQty(a, 1);
            }

            void Full_Click(object sender, EventArgs e)
            {
                var b = sender as Button;
                var a = b.Tag as Answer;

                EditQty(a, 0);
            }

            /// <summary>
            /// Opens a dialog prefilled with the chosen count; OK parses the text as a double and
            /// either shows an error, leaving the count unchanged, or stores it and redraws the
            /// list.
            /// </summary>
            void EditQty(Answer answer, int type)
            {
                AlertDialog.Builder alert = new AlertDialog.Builder(activity);

                alert.SetTitle("Ingrese la cantidad");

                LayoutInflater li = LayoutInflater.From(activity);
                View promptsView = li.Inflate(Resource.Layout.changequantity_dialog, null);


                EditText edit1 = promptsView.FindViewById<EditText>(Resource.Id.dialogEditText);

                switch (type)
                {
                    case 0: edit1.Text = answer.Full.ToString(); break;
                    case 1: edit1.Text = answer.Cold.ToString(); break;
                    case 2: edit1.Text = answer.Empty.ToString(); break;
                    default: edit1.Text = "0";break;
                }

                // Selecting all the text lets typing replace the old value instead of appending to
                // it.
                edit1.SetSelectAllOnFocus(true);
                edit1.RequestFocus();

                alert.SetView(promptsView);

                alert.SetPositiveButton(activity.GetString(Resource.String.ok), (sender1, e1) =>
                {
                    double value;
                    if (string.IsNullOrEmpty(edit1.Text) || !double.TryParse(edit1.Text, out value))
                    {
                        activity.DisplayDialog(activity.GetString(Resource.String.error),
                            activity.GetString(Resource.String.invalidvalue));

                        return;
                    }

                    switch (type)
                    {
                        case 0: answer.Full = value; break;
                        case 1: answer.Cold = value; break;
                        case 2: answer.Empty = value; break;
                        default: edit1.Text = "0"; break;
                    }

                    // Redraws the rows so the button now shows the new value.
                    NotifyDataSetChanged();

                });

                alert.SetNegativeButton(activity.GetString(Resource.String.cancel), (sender1, e1) =>
                {
                    return;
                });

                // Tapping outside does not close the dialog, so it only closes through OK or
                // Cancel.
                alert.SetCancelable(false);

                var dialog = alert.Create();

                dialog.Show();
                // Applied after Show so the window exists, bringing up the keyboard and resizing
                // the layout around it.
                dialog.Window.SetSoftInputMode(SoftInput.StateVisible | SoftInput.AdjustResize);
            }
        }
    }
}
