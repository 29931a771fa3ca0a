/*
 * Shows the per-lot return lines of one grouped product and lets the user add lines and edit their
 * damaged and unload quantities. The product group comes from the static `line` field, which must
 * be set before the activity starts. New lines come either from truck inventory lots not yet on
 * the list or from a lot number typed into a dialog. They are appended to `line.Details`, the same
 * list the adapter reads, and `UpdateUI` redraws the list. Each row's buttons carry a `T` holder
 * in their Tag, so the click handlers can find the row's `RouteReturnLine`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using DrameTia;
using Button = Android.Widget.Button;
using View = Android.Views.View;

namespace CalbeRix;

[Activity(Label = "@string/routeReturns", MainLauncher = false, LaunchMode = LaunchMode.SingleTop)]
[IntentFilter(new[] { "elmetro.routereturndetails" }, Categories = new[] { "android.intent.category.DEFAULT" })]
public class NewRouteReturnDetailsActivity : ElmetroActivity
{
    TextView productName;
    Button addRow;
    ListView listView;

    // Shared with the caller. `OnCreate` dereferences it without a check, and every added or
    // edited line changes its `Details` list in place.
    public static RRGroupedLine line;

    ListAdapter adapter;

    protected override void OnCreate(Bundle savedInstanceState)
    {
        base.OnCreate(savedInstanceState);

        InitializeActivity();

        productName.Text = line.Product.Name;
        // The adapter is given the same list reference as `line.Details`, so later `Add` calls on
        // that list reach the adapter without copying.
        adapter = new ListAdapter(this, line.Details);
        listView.Adapter = adapter;
    }

    private void InitializeActivity()
    {
        SetContentView(Resource.Layout.new_route_return_details_layout);

        productName = FindViewById<TextView>(Resource.Id.productNameTV);
        listView = FindViewById<ListView>(Resource.Id.linesList);
        addRow = FindViewById<Button>(Resource.Id.addRowButton);
        addRow.Click += AddRow_Click;
    }

    void AddRow_Click(object sender, EventArgs e)
    {
        // Builds the lot choices from the product's truck inventory, ordered with the earliest
        // expiration first.
        var availableLots = new List<TruckInventory>(line.Product.ProductInv.TruckInventories)
            .OrderBy(x => x.Expiration).ToList();
        // For each existing detail, the first inventory lot with the same `Lot` string is removed,
        // so lots already on the list are not offered again.
        foreach (var item in line.Details)
        {
            var lot = availableLots.FirstOrDefault(x => x.Lot == item.Lot);
            if (lot != null)
                availableLots.Remove(lot);
        }

        // Each label is the localized lot prefix plus the lot, with "    Exp: " and a short date
        // added only when the expiration is not `DateTime.MinValue`, which marks a lot without a
        // date.
        var lots = availableLots.Select(x => GetString(Resource.String.lotString) + x.Lot + (x.Expiration != DateTime.MinValue ? "    Exp: " + x.Expiration.ToShortDateString() : string.Empty))
            .ToList();

        var builder = new AlertDialog.Builder(this);
        builder.SetTitle(Resource.String.available_lots);

        int which = -1;

        // The "add new lot" entry goes at index 0 and is preselected. Every inventory lot is
        // therefore shifted down by one place in the dialog.
        lots.Insert(0, GetString(Resource.String.addNewLot));
        which = 0;

        builder.SetSingleChoiceItems(lots.ToArray(), which, (s1, e1) => { which = e1.Which; });
        builder.SetCancelable(false);

        builder.SetPositiveButton(GetString(Resource.String.ok), (s2, e2) =>
        {
            if (which > -1)
            {
                // Index 0 opens the manual entry dialog instead of adding a line directly.
                if (which == 0)
                {
                    AddNewLot(line.Product, availableLots);
                    return;
                }

                // Undoes the shift from the inserted entry. For example, choosing item 2 in the
                // dialog picks `availableLots[1]`.
                var lot = availableLots[which - 1].Lot;
                var expDate = availableLots[which - 1].Expiration;
                var newLine = new RouteReturnLine()
                {
                    Product = line.Product,
                    Lot = lot,
                    Expiration = expDate
                };

                line.Details.Add(newLine);
                UpdateUI();
            }
        });

        builder.SetNegativeButton(GetString(Resource.String.cancel_caption), (s3, e3) => { });

        var dialog = builder.Create();
        dialog.Show();
    }

    // Opens a dialog for a typed lot number and an optional expiration date. On OK it checks the
    // input and appends a new `RouteReturnLine` to `line.Details`.
    private void AddNewLot(Product product, List<TruckInventory> availableLots)
    {
        // Create an AlertDialog
        AlertDialog.Builder builder = new AlertDialog.Builder(this);

        builder.SetTitle(product.Name);
        var li = LayoutInflater.From(this);
        var view = li.Inflate(Resource.Layout.add_new_route_return_line, null);
        EditText edit1 = view.FindViewById<EditText>(Resource.Id.lotNumberET);
        edit1.SetSelectAllOnFocus(true);

        var datePickerB = view.FindViewById<Button>(Resource.Id.button1);
        datePickerB.SetTextColor(Android.Graphics.Color.Black);
        // The button's Tag holds the chosen expiration as ticks. `MinValue` ticks mean no date has
        // been picked yet, and `DatePicker_Click` overwrites the value.
        datePickerB.Tag = DateTime.MinValue.Ticks;
        datePickerB.Click += DatePicker_Click;

        var expLayout = view.FindViewById<LinearLayout>(Resource.Id.expirationLayout);
        // The expiration picker is shown only when `Config.UseLotExpiration` is on.
        expLayout.Visibility = Config.UseLotExpiration ? ViewStates.Visible : ViewStates.Gone;

        edit1.RequestFocus();

        builder.SetView(view);

        builder.SetPositiveButton(GetString(Resource.String.ok), (sender1, e1) =>
        {
            // Each failed check shows a warning and returns without adding a line.
            if (string.IsNullOrEmpty(edit1.Text))
            {
                this.DisplayDialog(GetString(Resource.String.warning), GetString(Resource.String.alert_lot_number_cannot_be_empty));
                return;
            }

            // The duplicate check compares the text exactly as typed against the lots still
            // offered, but the stored lot is lowercased further down.
            var lot = availableLots.FirstOrDefault(x => x.Lot == edit1.Text);
            if (lot != null)
            {
                this.DisplayDialog(GetString(Resource.String.warning), GetString(Resource.String.alert_lot_already_exists));
                return;
            }


            var lotString = edit1.Text.ToLowerInvariant();
            var expTicks = (Int64)datePickerB.Tag;
            var expDate = new DateTime(expTicks);
            // When expirations are not in use, an unset date is allowed and stored as `MinValue`,
            // the same "no date" value the lot labels test for.
            if (expDate == DateTime.MinValue && Config.UseLotExpiration)
            {
                this.DisplayDialog(GetString(Resource.String.warning), "You must enter an expiration date");
                return;
            }

            var newLine = new RouteReturnLine()
            {
                Product = line.Product,
                Lot = lotString,
                Expiration = expDate
            };

            line.Details.Add(newLine);

            UpdateUI();
        });

        builder.SetNegativeButton(GetString(Resource.String.cancel_caption), (sender1, e1) => { });

        builder.SetCancelable(false);

        var dialog = builder.Create();
        dialog.Show();
        // Keeps the soft keyboard open so the lot number can be typed right away.
        dialog.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);
    }

    // Opens a date picker that starts from the date stored in the clicked button's Tag. The picked
    // date is written back to the button's text and Tag, where the OK handler of `AddNewLot` reads
    // it.
    void DatePicker_Click(object sender, EventArgs e)
    {
        var datePicker = sender as Button;
        var setDateTime = new DateTime((Int64)datePicker.Tag);

        var frag = new DatePickerDialogFragment(this, setDateTime, DateTime.Today, null);
        frag.DateSet += delegate (object sender1, EventArgs e1)
        {
            // The fragment passes the picked date as the event sender.
            var setDate = ((DateTime)sender1);
            datePicker.Text = setDate.ToShortDateString();
            datePicker.Tag = setDate.Ticks;
        };
        frag.Show(FragmentManager, null);
    }

    void UpdateUI()
    {
        // Reassigns the same list and then asks the ListView to rebind every visible row.
        adapter.Lines = line.Details;
        adapter.NotifyDataSetChanged();
    }

    public override bool OnKeyDown([GeneratedEnum] Keycode keyCode, KeyEvent e)
    {
        // Every key press, Back included, sets the result to Ok before the base handling runs.
        SetResult(Result.Ok);
        return base.OnKeyDown(keyCode, e);
    }

    // Binds `RouteReturnLine` rows with a single view type, using the position as the item id.
    // `GetItem` returns null, so the data can be reached only through `Lines`.
    class ListAdapter : BaseAdapter
    {
        NewRouteReturnDetailsActivity activity;
        public List<RouteReturnLine> Lines { get; set; }
        public ListAdapter(NewRouteReturnDetailsActivity context, List<RouteReturnLine> productWithInventoryList)
        {
            Lines = productWithInventoryList;
            activity = context;
        }

        public override int Count
        {
            get { return Lines.Count; }
        }

        public override Java.Lang.Object GetItem(int position)
        {
            return null;
        }

        public override long GetItemId(int position)
        {
            return position;
        }

        public override int ViewTypeCount => 1;

        public override int GetItemViewType(int position)
        {
            return 0;
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            var reusing = convertView != null;


            var res = Resource.Layout.item_new_route_edit_return;
            // Reuses the recycled row when there is one and inflates a new one otherwise.
            var view = convertView ?? this.activity.LayoutInflater.Inflate(res, parent, false);

            TextView productNameTv = view.FindViewById<TextView>(Resource.Id.productNameTV);
            TextView lotNameTv = view.FindViewById<TextView>(Resource.Id.lotNameTV);

            RouteReturnLine line = Lines[position];

            var unloadButton = view.FindViewById<Button>(Resource.Id.unloadButton);
            var damagedButton = view.FindViewById<Button>(Resource.Id.damagedButton);
            var dumpsTv = view.FindViewById<TextView>(Resource.Id.dumpsTv);
            var returnsTv = view.FindViewById<TextView>(Resource.Id.returnsTv);
            var reshipButton = view.FindViewById<TextView>(Resource.Id.reshipTv);

            // A new holder is built on each bind and attached to the row's views. A click then
            // reads the line currently bound to that row, not the one the row first showed.
            T t = new T()
            {
                Line = line,
                Unload = unloadButton,
                Damaged = damagedButton,
                DumpsTV = dumpsTv,
                ReturnsTV = returnsTv
            };

            unloadButton.Tag = t;
            damagedButton.Tag = t;
            productNameTv.Tag = t;

            productNameTv.Text = line.Product.Name;
            lotNameTv.Text = "Lot: " + line.Lot;
            // Each quantity is rounded to `Config.Round` decimal places for display.
            unloadButton.Text = Math.Round(line.Unload, Config.Round).ToString();
            dumpsTv.Text = Math.Round(line.Dumps, Config.Round).ToString();
            returnsTv.Text = Math.Round(line.Returns, Config.Round).ToString();
            reshipButton.Text = Math.Round(line.Reships, Config.Round).ToString();
            damagedButton.Text = Math.Round(line.DamagedInTruck, Config.Round).ToString();

            // The handlers are method groups, so unsubscribing removes the earlier subscription on
            // a recycled row. Without it, each rebind would add one more handler and a single tap
            // would open several dialogs.
            if (reusing)
            {
                unloadButton.Click -= unloadButtonHandleClick;
                damagedButton.Click -= damagedButtonHandleClick;
            }

            unloadButton.Click += unloadButtonHandleClick;
            damagedButton.Click += damagedButtonHandleClick;

            // The lot label is hidden for products that do not use lots.
            lotNameTv.Visibility = line.Product.UseLot ? ViewStates.Visible : ViewStates.Gone;

            return view;
        }


        /// <summary>
        /// Prompts for the damaged-in-truck quantity of the tapped row. The EditText gets the same
        /// holder as the button, and code 0 tells `SetQtyFromDialog` which field to set.
        /// </summary>
        void damagedButtonHandleClick(object sender, EventArgs e)
        {
            var button = sender as Button;
            var t = button.Tag as T;

            var builder = new AlertDialog.Builder(this.activity);
            builder.SetMessage(t.Line.Product.Name);
            builder.SetTitle(activity.GetString(Resource.String.prompt_damaged));

            EditText edit = new EditText(this.activity);
            edit.Tag = button.Tag;
            edit.Text = t.Line.DamagedInTruck.ToString();
            edit.InputType = Android.Text.InputTypes.ClassNumber | Android.Text.InputTypes.NumberFlagDecimal;
            edit.SetSelectAllOnFocus(true);
            edit.RequestFocus();
            builder.SetView(edit);
            builder.SetPositiveButton(activity.GetString(Resource.String.accept), (sender1, e1) =>
            {
                SetQtyFromDialog(edit, 0, button);
            });

            builder.SetNegativeButton(activity.GetString(Resource.String.cancel_caption), (sender1, e1) => { });

            builder.SetCancelable(false);

            var dialog = builder.Create();
            dialog.Show();
            dialog.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);
        }

        /// <summary>
        /// Same flow as the damaged prompt, but for the unload quantity, sent with code 1.
        /// </summary>
        void unloadButtonHandleClick(object sender, EventArgs e)
        {
            var button = sender as Button;
            var t = button.Tag as T;

            var builder = new AlertDialog.Builder(this.activity);
            builder.SetMessage(t.Line.Product.Name);
            builder.SetTitle(activity.GetString(Resource.String.prompt_unload));

            EditText edit = new EditText(this.activity);
            edit.Tag = button.Tag;
            edit.Text = t.Line.Unload.ToString();
            edit.InputType = Android.Text.InputTypes.ClassNumber | Android.Text.InputTypes.NumberFlagDecimal;
            edit.SetSelectAllOnFocus(true);
            edit.RequestFocus();
            builder.SetView(edit);
            builder.SetPositiveButton(activity.GetString(Resource.String.accept), (sender1, e1) =>
            {
                SetQtyFromDialog(edit, 1, button);
            });

            builder.SetNegativeButton(activity.GetString(Resource.String.cancel_caption), (sender1, e1) => { });

            builder.SetCancelable(false);

            var dialog = builder.Create();
            dialog.Show();
            dialog.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);
        }


        /// <summary>
        /// Parses the dialog text as a float using the current culture. Empty text is ignored, and
        /// text that does not parse shows a warning. A parsed value is stored in the field chosen
        /// by `i` (0 for damaged, 1 for unload) and shown on the button unrounded, until the next
        /// bind rounds it.
        /// </summary>
        void SetQtyFromDialog(object sender, int i, Button button)
        {
            var edit = sender as EditText;
            var t = edit.Tag as T;

            if (edit.Text.Length > 0)
            {
                float result;
                if (!float.TryParse(edit.Text, out result))
                {
                    this.activity.DisplayDialog(this.activity.GetString(Resource.String._warning), this.activity.GetString(Resource.String.only_numbers));
                }
                else
                {
                    switch (i)
                    {
                        case 0:// damaged
                            t.Line.DamagedInTruck = result;
                            break;
                        case 1:// unload
                            t.Line.Unload = result;
                            break;
                    }


                    button.Text = result.ToString();
                }

            }
        }


        /// <summary>
        /// A row holder deriving from `Java.Lang.Object` so it can be stored in an Android view's
        /// Tag.
        /// </summary>
        class T : Java.Lang.Object
        {
            public RouteReturnLine Line { get; set; }
            public Button Unload { get; set; }
            public Button Damaged { get; set; }
            public TextView DumpsTV { get; set; }
            public TextView ReturnsTV { get; set; }
        }
    }
}
