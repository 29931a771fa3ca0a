/*
 * Runs an ending-inventory count on an Android scanner screen. It builds count lines for inventory
 * products, one per product or one per lot or unit depending on the active customization. The user
 * edits quantities by tapping rows or scanning barcodes, and the counted quantities are then
 * written back as current inventory. The working list lives in a static field shared with the row
 * adapter and is written to a file after every edit, so OnCreate can resume an interrupted count
 * instead of rebuilding it. Filter derives the visible rows from that list and must run after any
 * change to it. Saving asks for confirmation and, if configured, a password; pressing Back
 * discards the list, the file and the activity state.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;
using Android.Runtime;
using Android.Text;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using CalbeRix;
using DrameTia;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace CalbeRix
{
    /// <summary>
    /// SingleTask means an intent aimed at a running instance goes to OnNewIntent instead of
    /// creating a second screen. The intent filter lets the screen be started by its action string
    /// rather than by class.
    /// </summary>
    [Activity(Label = "@string/endInventory", MainLauncher = false, LaunchMode = LaunchMode.SingleTask)]
    [IntentFilter(new[] { "elmetro.endinv" }, Categories = new[] { Intent.CategoryDefault })]
    public class NewEndingInventoryActivity : ElmetroScannerActivity
    {
        // Views cached by InitializeActivity and used by the handlers below.
        SearchView searchView;
        Button printButton;
        Button filterButton;
        Button saveButton;
        ListView listView;

        // Row adapter; after the first Filter call its Lines holds a filtered copy, not list
        // itself.
        ListAdapter adapter;

        const string ourIntentAction = "elmetro.endinv";
        // Lower-cased search text. Filter keeps rows whose lower-cased product name contains it,
        // so the initial empty value keeps every row.
        string searchCriteria = "";

        // Line whose row was last highlighted by a quantity dialog; the adapter's click handler
        // clears its CurrentFocus before highlighting the next one.
        CCTemplateLine previous;

        // Path of the working file that SaveList rewrites and LoadState reads; it is deleted when
        // the count is committed or abandoned.
        string fileName;
        // Set once the count is committed; GetView reads it to disable every quantity button.
        public bool validated;

        // true shows every row, false hides rows whose Qty is zero; FilterButton_Click flips it.
        bool showingAll;


        // Key under which SaveInventoryAction marks the activity state read-only with the value
        // "1".
        const string readOnlyIntent = "readOnlyIntent";

        // Static, so the list outlives a single activity instance and is shared with the nested
        // adapter. OnCreate always replaces it, through LoadState or PrepareList, before the
        // adapter is built.
        static List<CCTemplateLine> list = new List<CCTemplateLine>();

        // Order matters here: views must exist before the adapter is bound, and the adapter must
        // exist before Filter, which writes to adapter.Lines.
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            InitializeActivity();

            fileName = System.IO.Path.Combine(Config.DataPath, "endingInventory.xml");

            // An existing file means an unfinished count, so its quantities are restored rather
            // than regenerated from current stock.
            if (File.Exists(fileName))
                LoadState();
            else
                PrepareList();

            adapter = new ListAdapter(this, list);

            listView.Adapter = adapter;

            // Trace of the toggle: showingAll starts false and FilterButton_Click below flips it,
            // so by default the screen opens showing all rows. With the Butler customization it is
            // preset true, so the screen opens showing only non-zero rows.
            if (Config.ButlerCustomization)
                showingAll = true;

            Filter();

            // This label is replaced right away by FilterButton_Click, which sets it to match the
            // flipped value.
            filterButton.Text = showingAll ? GetString(Resource.String.showing_all) : GetString(Resource.String.showing_nonzero);

            // Null sender and args are fine because the handler reads neither.
            FilterButton_Click(null, null);

            Intent.Dispose();
        }

        // Inflates the layout, caches the views and wires the handlers; the print button is always
        // hidden on this screen.
        void InitializeActivity()
        {
            SetContentView(Resource.Layout.EndingInventory);

            searchView = FindViewById<SearchView>(Resource.Id.main_toolbar_search);
            printButton = FindViewById<Button>(Resource.Id.printButton);
            filterButton = FindViewById<Button>(Resource.Id.filterButton);
            saveButton = FindViewById<Button>(Resource.Id.saveButton);
            listView = FindViewById<ListView>(Resource.Id.list);

            printButton.Visibility = ViewStates.Gone;

            saveButton.Text = GetString(Resource.String.save_uppercase);
            saveButton.Click += SaveButton_Click;
            filterButton.Click += FilterButton_Click;


            searchView.SetQueryHint(GetString(Resource.String.search));
            searchView.SetIconifiedByDefault(true);
            searchView.QueryTextChange += SearchBar_QueryTextChange;
        }

        protected override void OnStart()
        {
            base.OnStart();

            // Ensures an ActivityState keyed by this type's full name exists. SaveInventoryAction
            // indexes that state without a null check and relies on this having run.
            var state = ActivityState.GetState(GetType().FullName);

            if (state == null)
            {
                state = new ActivityState() { ActivityType = GetType().FullName };
                ActivityState.AddState(state);
            }
        }

        protected override void OnResume()
        {
            base.OnResume();

            LoadNextActivity();
        }

        // Builds a fresh list from current stock for inventory products whose category id is above
        // zero. The Sellara and Butler customizations delegate to their own generators and return
        // early.
        void PrepareList()
        {
            list = new List<CCTemplateLine>();

            if (Config.SellaraCustomization)
            {
                list = GenerateSellaraLines();
                return;
            }

            if (Config.ButlerCustomization)
            {
                list = GenerateButlerLines();
                return;
            }

            var prods = Product.Products.Where(x => x.ProductType == ProductType.Inventory && x.CategoryId > 0);

            foreach (Product p in prods)
            {
                CCTemplateLine newLine = null;

                // Products with lots or any units get one grouped line. With EmptyEndingInventory,
                // each lot row or each unit gets a zero detail; otherwise each truck-inventory row
                // is copied with its current quantity under the base unit.
                if (p.UseLot || p.UnitOfMeasures.Count > 0)
                {
                    newLine = new CCGroupedTemplateLine() { Product = p, UoM = p.UnitOfMeasures.FirstOrDefault(x => x.IsBase) };

                    list.Add(newLine);

                    if (Config.EmptyEndingInventory)
                    {
                        if (p.UseLot)
                        {
                            foreach (var det in p.ProductInv.TruckInventories)
                            {
                                CycleCountItem detail = new CycleCountItem(){Product = p, Qty = 0, Lot = det.Lot, UoM = p.UnitOfMeasures.FirstOrDefault(x => x.IsBase)};
                                (newLine as CCGroupedTemplateLine).Details.Add(detail);
                            }
                        }
                        else
                        {
                            foreach (var unit in p.UnitOfMeasures)
                            {
                                CycleCountItem detail = new CycleCountItem() { Product = p, Qty = 0, Lot = "", UoM = unit };
                                (newLine as CCGroupedTemplateLine).Details.Add(detail);
                            }
                        }
                    }
                    else
                    {
                        foreach (var det in p.ProductInv.TruckInventories)
                        {
                            CycleCountItem detail = new CycleCountItem(){Product = p, Qty = det.CurrentQty, Lot = det.Lot, UoM = p.UnitOfMeasures.FirstOrDefault(x => x.IsBase)};
                            (newLine as CCGroupedTemplateLine).Details.Add(detail);
                        }
                    }
                }
                else
                {
                    // Products with neither lots nor units get one single line seeded from
                    // CurrentInventory, or zero when the count must start empty. With no units
                    // FirstOrDefault yields null, so UoM stays null and the row hides its unit
                    // label.
                    var qty = p.CurrentInventory;
                    if (Config.EmptyEndingInventory)
                        qty = 0;

                    var det = new CycleCountItem(){
                        Product = p,
                        Qty = qty,
                        UoM = p.UnitOfMeasures.FirstOrDefault(x => x.IsBase)
                    };

                    newLine = new CCSingleTemplateLine() { 
                        Product = p,
                        Detail = det,
                        UoM = p.UnitOfMeasures.FirstOrDefault(x => x.IsBase)
                    };

                    list.Add(newLine);
                }
            }

            // Sorted by product name so rows appear alphabetically; LoadState applies the same
            // ordering.
            list = list.OrderBy(x => x.Product.Name).ToList();
        }

        // Same product selection as PrepareList, but it emits only single lines, one per lot, unit
        // or truck-inventory row. Every row is therefore edited directly in the quantity dialog
        // rather than through the details screen.
        public List<CCTemplateLine> GenerateButlerLines()
        {
            List<CCTemplateLine> lines = new List<CCTemplateLine>();

            var prods = Product.Products.Where(x => x.ProductType == ProductType.Inventory && x.CategoryId > 0);

            foreach (Product p in prods)
            {
                if (p.UseLot || p.UnitOfMeasures.Count > 0)
                {
                    if (Config.EmptyEndingInventory)
                    {
                        if (p.UseLot)
                        {
                            foreach (var det in p.ProductInv.TruckInventories)
                            {
                                var detail = new CycleCountItem { Product = p, Qty = 0, Lot = det.Lot, UoM = p.UnitOfMeasures.FirstOrDefault(x => x.IsBase) };
                                var newLine = new CCSingleTemplateLine { Product = p, Detail = detail, UoM = p.UnitOfMeasures.FirstOrDefault(x => x.IsBase) };
                                lines.Add(newLine);
                            }
                        }
                        else
                        {
                            foreach (var unit in p.UnitOfMeasures)
                            {
                                var detail = new CycleCountItem() { Product = p, Qty = 0, Lot = "", UoM = unit };
                                var newLine = new CCSingleTemplateLine() { Product = p, Detail = detail, UoM = unit };
                                lines.Add(newLine);
                            }
                        }
                    }
                    else
                    {
                        foreach (var det in p.ProductInv.TruckInventories)
                        {
                            // When this flag is set, each truck-inventory row is split into whole
                            // default units and leftover pieces, and one line is added per unit of
                            // measure: the default unit gets the box count and every other unit
                            // gets the remainder. Example: CurrentQty 27 with a default Conversion
                            // of 12 gives Floor(27/12)=2 and Round(27 % 12)=3. The default-unit
                            // line shows 2, each other unit shows 3, and the row's lot is not
                            // copied onto these items.
                            if (DrameTia.Config.ButlerCustomization)
                            {
                                // Get box quantity and pieces quantity
                                double boxQty = 0;

                                UnitOfMeasure unit = p.UnitOfMeasures.FirstOrDefault(x => x.IsDefault);

                                boxQty = Math.Floor(det.CurrentQty / unit.Conversion);
                                double piecesQty = Math.Round(det.CurrentQty % unit.Conversion, 0);
                                // Clamps negative box counts to zero. Floor produces them for a
                                // negative quantity: -5 with Conversion 12 gives -1 boxes, which
                                // becomes 0, while pieces stays -5.
                                boxQty = boxQty >= 1 ? boxQty : 0;

                                foreach (UnitOfMeasure piece in p.UnitOfMeasures)
                                {
                                    CycleCountItem detailBoxes = null;

                                    if (piece.IsDefault)
                                    {
                                        detailBoxes = new CycleCountItem { Product = p, Qty = (float)boxQty, UoM = piece };
                                    }
                                    else
                                    {
                                        detailBoxes = new CycleCountItem { Product = p, Qty = (float)piecesQty, UoM = piece };
                                    }

                                    CCSingleTemplateLine newLineBoxes = new CCSingleTemplateLine{ Product = p, Detail = detailBoxes, UoM = piece };

                                    lines.Add(newLineBoxes);
                                }
                            }
                            else
                            {
                                // Otherwise each row keeps its lot and current quantity under the
                                // base unit.
                                CycleCountItem detail = new CycleCountItem { Product = p, Qty = det.CurrentQty, Lot = det.Lot, UoM = p.UnitOfMeasures.FirstOrDefault(x => x.IsBase) };
                                var newLine = new CCSingleTemplateLine { Product = p, Detail = detail, UoM = p.UnitOfMeasures.FirstOrDefault(x => x.IsBase) };
                                lines.Add(newLine);
                            }
                        }
                    }
                }
                else
                {
                    // Same single-line rule as PrepareList for products without lots or units.
                    var qty = p.CurrentInventory;
                    if (Config.EmptyEndingInventory)
                        qty = 0;

                    var det = new CycleCountItem{
                        Product = p,
                        Qty = qty,
                        UoM = p.UnitOfMeasures.FirstOrDefault(x => x.IsBase)
                    };

                    var newLine = new CCSingleTemplateLine{ 
                        Product = p,
                        Detail = det,
                        UoM = p.UnitOfMeasures.FirstOrDefault(x => x.IsBase)
                    };

                    lines.Add(newLine);
                }
            }

            lines = lines.OrderBy(x => x.Product.Name).ToList();

            return lines;
        }

        // Builds zero-quantity single lines regardless of EmptyEndingInventory. Lot products get
        // one line per truck-inventory row and unit, and other products one line per unit. A
        // product with no units still gets one line whose UoM is null. The inner
        // SellaraCustomization check means nothing is added when that flag is off.
        public List<CCTemplateLine> GenerateSellaraLines()
        {
            List<CCTemplateLine> lines = new List<CCTemplateLine>();

            var prods = Product.Products.Where(x => x.ProductType == ProductType.Inventory && x.CategoryId > 0);

            foreach (Product p in prods)
            {
                CCTemplateLine newLine = null;

                if (Config.SellaraCustomization)
                {
                    if (p.UseLot)
                    {
                        foreach (var det in p.ProductInv.TruckInventories)
                        {
                            // With no units FirstOrDefault returns null, so this line carries only
                            // the lot.
                            if (p.UnitOfMeasures.Count == 0)
                            {
                                CycleCountItem detail = new CycleCountItem() { Product = p, Qty = 0, Lot = det.Lot, UoM = p.UnitOfMeasures.FirstOrDefault(x => x.IsBase) };
                                newLine = new CCSingleTemplateLine() { Product = p, Detail = detail, UoM = p.UnitOfMeasures.FirstOrDefault(x => x.IsBase) };
                                lines.Add(newLine);
                            }
                            else
                            {
                                foreach (var unit in p.UnitOfMeasures)
                                {
                                    CycleCountItem detail = new CycleCountItem() { Product = p, Qty = 0, Lot = det.Lot, UoM = unit };
                                    newLine = new CCSingleTemplateLine() { Product = p, Detail = detail, UoM = unit };
                                    lines.Add(newLine);
                                }

                            }
                        }

                    }
                    else
                    {
                        if (p.UnitOfMeasures.Count == 0)
                        {
                            CycleCountItem detail = new CycleCountItem() { Product = p, Qty = 0, UoM = p.UnitOfMeasures.FirstOrDefault(x => x.IsBase) };
                            newLine = new CCSingleTemplateLine() { Product = p, Detail = detail, UoM = p.UnitOfMeasures.FirstOrDefault(x => x.IsBase) };
                            lines.Add(newLine);
                        }
                        else
                        {
                            foreach (var unit in p.UnitOfMeasures)
                            {
                                CycleCountItem detail = new CycleCountItem() { Product = p, Qty = 0, UoM = unit };
                                newLine = new CCSingleTemplateLine() { Product = p, Detail = detail, UoM = unit };
                                lines.Add(newLine);
                            }
                        }
                    }
                }
            }

            lines = lines.OrderBy(x => x.Product.Name).ToList();

            return lines;
        }

        // Called after every quantity edit. It persists the whole list first so a restart can
        // resume through LoadState, then refreshes the visible rows.
        void UpdateUI()
        {
            SaveList();

            Filter();
        }

        // Rewrites the file from scratch; each line writes its own record through Serialize, in
        // list order.
        void SaveList()
        {
            if (File.Exists(fileName))
                File.Delete(fileName);

            using (StreamWriter writer = new StreamWriter(fileName))
            {
                foreach (var l in list)
                {
                    l.Serialize(writer);
                }
            }
        }

        // Rebuilds list from the working file, one record per text line. Records are regrouped by
        // product id unless a customization that uses only single lines is active.
        void LoadState()
        {
            list = new List<CCTemplateLine>();

            if (!File.Exists(fileName))
                return;

            using (StreamReader reader = new StreamReader(fileName))
            {
                while (!reader.EndOfStream)
                {
                    string line = reader.ReadLine();
                    // Fields are separated by the DC4 control character: product id and quantity,
                    // then optionally lot, expiration ticks and unit id. They are read by
                    // position, so a later field needs every earlier one present.
                    string[] parts = line.Split((char)(20)); // DC4

                    int pId = Convert.ToInt32(parts[0]);
                    // Convert.ToSingle parses with the current culture, so the device's decimal
                    // separator applies.
                    float qty = Convert.ToSingle(parts[1]);
                    string lot = "";

                    if (parts.Length > 2)
                        lot = parts[2];

                    var p = Product.Products.FirstOrDefault(x => x.ProductId == pId);
                    // Records whose product is no longer in Product.Products are skipped.
                    if (p == null)
                        continue;

                    var detail = new CycleCountItem(){ Product = p, Qty = qty, Lot = lot };

                    if (parts.Length > 3)
                    {
                        // Expiration is stored as DateTime ticks.
                        detail.Expiration = new DateTime(Convert.ToInt64(parts[3]));
                    }

                    if (parts.Length > 4)
                    {
                        int uomId = Convert.ToInt32(parts[4]);

                        // An unknown unit id leaves UoM null.
                        detail.UoM = p.UnitOfMeasures.FirstOrDefault(x => x.Id == uomId);
                    }

                    // Sellara and Butler keep each record as its own single line, matching how
                    // their generators build the list.
                    if (Config.SellaraCustomization || Config.ButlerCustomization)
                    {
                        var singleLine = new CCSingleTemplateLine(){ Product = p, Detail = detail, UoM = detail.UoM };
                        list.Add(singleLine);
                        continue;
                    }

                    // Later records for a product already seen are appended to its grouped line. A
                    // further record for a single-line product is dropped, because neither branch
                    // handles it.
                    var newLine = list.FirstOrDefault(x => x.Product.ProductId == pId);

                    if (newLine == null)
                    {
                        // On reload, a grouped line is created for lot products or products with
                        // more than one unit; a product with exactly one unit and no lots becomes
                        // a single line here.
                        if (p.UseLot || p.UnitOfMeasures.Count > 1)
                        {
                            newLine = new CCGroupedTemplateLine() { Product = p, UoM = p.UnitOfMeasures.FirstOrDefault(x => x.IsBase) };
                            (newLine as CCGroupedTemplateLine).Details.Add(detail);
                        }
                        else
                        {
                            newLine = new CCSingleTemplateLine() { Product = p, Detail = detail, UoM = p.UnitOfMeasures.FirstOrDefault(x => x.IsBase) };
                        }

                        list.Add(newLine);
                    }
                    else if (newLine is CCGroupedTemplateLine)
                    {
                        (newLine as CCGroupedTemplateLine).Details.Add(detail);
                    }
                }
            }

            list = list.OrderBy(x => x.Product.Name).ToList();


        }

        void SearchBar_QueryTextChange(object sender, Android.Widget.SearchView.QueryTextChangeEventArgs e)
        {
            // Lower-cased once so Filter can compare it against lower-cased names; every keystroke
            // refilters.
            searchCriteria = e.NewText.ToLower();

            Filter();
        }

        // Flips the mode, refilters, then labels the button with the mode now shown.
        void FilterButton_Click(object sender, EventArgs e)
        {
            showingAll = !showingAll;

            Filter();

            if (!showingAll)
            {
                filterButton.Text = GetString(Resource.String.showing_nonzero);
            }
            else
            {
                filterButton.Text = GetString(Resource.String.showing_all);
            }
        }

        // Copies matching rows from list into adapter.Lines; list itself is never reordered or
        // shrunk here. In non-zero mode a row with Qty 0 is hidden even when it matches the
        // search.
        void Filter()
        {
            if (!showingAll)
            {
                var query = list.Where(x => x.Product.Name.ToLower().Contains(searchCriteria) && x.Qty != 0);
                adapter.Lines = query.ToList();
            }
            else
            {
                var query = list.Where(x => x.Product.Name.ToLower().Contains(searchCriteria));
                adapter.Lines = query.ToList();
            }

            adapter.NotifyDataSetChanged();
        }

        protected override void OnNewIntent(Intent intent)
        {
            base.OnNewIntent(intent);

            // Because of SingleTask, an intent that returns to this screen lands here. Saving and
            // refiltering picks up any change made to the shared line objects while another screen
            // had them.
            UpdateUI();
        }

        // Yes continues to ContinueSaving; No closes the dialog and leaves the count editable.
        void SaveButton_Click(object sender, EventArgs e)
        {
            this.DisplayDialog(GetString(Resource.String.saveInventory),
                    GetString(Resource.String.askEndInventory),false,
                    GetString(Resource.String.yes),
                    GetString(Resource.String.no),
                    (b, c) =>
                    {
                        ContinueSaving();
                    },
                    (b, c) =>
                    {
                    });
        }

        // When Config.InventoryPassword is set, asks for it in a non-cancellable dialog with a
        // masked field. The match ignores case under the current culture, and a mismatch shows an
        // error without saving. With no password configured it saves straight away.
        void ContinueSaving()
        {
            // Validate password
            if (!string.IsNullOrEmpty(Config.InventoryPassword))
            {
                AlertDialog.Builder builder = new AlertDialog.Builder(this);
                builder.SetMessage(GetString(Resource.String.EnterPassword));
                builder.SetTitle(GetString(Resource.String.saveInventory));

                EditText edit = new EditText(this);

                edit.InputType = InputTypes.TextVariationPassword;
                edit.TransformationMethod = Android.Text.Method.PasswordTransformationMethod.Instance;

                builder.SetView(edit);

                builder.SetPositiveButton(GetString(Resource.String.Ok), (sender1, e1) => {
                    string password = edit.Text;

                    if (string.Compare(password, Config.InventoryPassword, StringComparison.CurrentCultureIgnoreCase) == 0)
                        SaveInventoryAction();
                    else
                        this.DisplayDialog(GetString(Resource.String.Error), GetString(Resource.String.Wrongpassword));
                });
                builder.SetNegativeButton(GetString(Resource.String.Cancel), (sender1, e1) => { });
                builder.SetCancelable(false);

                var dlg = builder.Create();
                dlg.Show();
                // Keeps the keyboard open so the password can be typed without first tapping the
                // field.
                dlg.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);
            }
            else
            {
                SaveInventoryAction();
            }
        }

        // Commits the count. validated, the read-only flag and EndingInventoryCounted are set
        // before the try block, so they stay set even if writing inventory throws and the error is
        // only tracked.
        void SaveInventoryAction()
        {
            var state = ActivityState.GetState(GetType().FullName);
            validated = true;

            state.State[readOnlyIntent] = "1";
            ActivityState.Save();

            Config.EndingInventoryCounted = true;

            try
            {
                if (!Config.SellaraCustomization)
                {
                    // Single lines set inventory from their detail. Grouped lot products make one
                    // call per detail, so each lot gets its own quantity. Grouped non-lot products
                    // make one call with the line's Qty, no lot and DateTime.MinValue as
                    // expiration.
                    foreach (var l in list)
                    {

                        if (l is CCSingleTemplateLine)
                        {
                            var single = l as CCSingleTemplateLine;
                            l.Product.SetCurrentInventory(single.Detail.Qty, single.Detail.Lot, single.Detail.Expiration);
                        }
                        else
                        {
                            var grouped = l as CCGroupedTemplateLine;

                            if (l.Product.UseLot)
                            {
                                foreach (var det in grouped.Details)
                                {   
                                    l.Product.SetCurrentInventory(det.Qty, det.Lot, det.Expiration);
                                }

                                continue;
                            }

                            l.Product.SetCurrentInventory(grouped.Qty, "", DateTime.MinValue);
                        }
                    }
                }
                else
                {
                    // This branch commits only single lines, converting non-base units to base.
                    // For example, 3 counted in a unit with Conversion 12 is written as 36. A line
                    // with a null or base UoM passes its quantity unchanged.
                    foreach (var l in list)
                    {

                        if (l is CCSingleTemplateLine)
                        {
                            var single = l as CCSingleTemplateLine;
                            float adjQty = single.Detail.Qty;

                            if (l.UoM != null && !l.UoM.IsBase)
                            {
                                adjQty *= l.UoM.Conversion;
                            }

                            l.Product.SetCurrentInventory(adjQty, single.Detail.Lot, single.Detail.Expiration);
                        }
                    }
                }

                // Writes the updated inventory, then deletes the working file so the next OnCreate
                // starts a new count instead of resuming this one.
                DataAccessEx.SaveInventory();

                // Delete temp file
                if (File.Exists(fileName))
                    File.Delete(fileName);

                validated = true;
                // Refreshes rows so GetView disables every quantity button now that validated is
                // true.
                adapter.NotifyDataSetChanged();

                this.DisplayDialog(GetString(Resource.String.Congratulations), GetString(Resource.String.endInvCompleted), (b, c) =>
                {
                    // The activity state is removed only after the user dismisses the dialog, and
                    // then the screen closes.
                    if (state != null)
                        ActivityState.RemoveState(state);
                    Finish();
                });

            }
            catch (Exception ex)
            {
                TrackError(ex);
            }
        }

        // Back is always consumed and replaced by a confirmation. Confirming discards the count:
        // the shared list, the end-of-day flag, EndingInventoryCounted, the working file and the
        // activity state, and then the screen closes. Other keys pass to the base class.
        public override bool OnKeyDown([GeneratedEnum] Keycode keyCode, Android.Views.KeyEvent e)
        {
            //Confirm unsaved work
            if (keyCode == Keycode.Back)
            {
                this.DisplayDialog(GetString(Resource.String.saveInventory),
                    GetString(Resource.String.endInvCancelCount), false, 
                    GetString(Resource.String.yes),
                    GetString(Resource.String.cancel),
                    (b, c) =>
                    {
                        // Remove stuffs
                        list.Clear();
                        EndOfDayActivity.endInventory = false;
                        EndOfDayActivity.UpdateStatus(typeof(EndOfDayActivity).FullName);
                        Config.EndingInventoryCounted = false;

                        if (File.Exists(fileName))
                            File.Delete(fileName);

                        ActivityState state = ActivityState.GetState(GetType().FullName);

                        if (state != null)
                            ActivityState.RemoveState(state);

                        Finish();
                    },
                    (b, c) =>
                    {
                        //Continue work.
                    });
                // Returned before the user answers, so Back never closes the screen by itself.
                return true;
            }
            return base.OnKeyDown(keyCode, e);
        }

        // Scanner callbacks pass the barcode as the sender. Work moves to the UI thread because it
        // may open dialogs or start activities. The scanner is released on both the success and
        // the failure path, so scanning is not left blocked.
        public override void OnDecodeData(object sender, EventArgs e)
        {
            ((Activity)this).RunOnUiThread(() => {
                string barcode = (string)sender;
                SetScannerWorking();
                try
                {
                    Product p = this.FindScannedProduct(barcode, null);
                    HandleScannedProduct(p);

                    ReleaseScanner();
                }
                catch (Exception ex)
                {
                    DrameTia.Logger.CreateLog(ex);
                    TrackError(ex);

                    ReleaseScanner();
                }
            });
        }

        // With Sellara, a scanned product opens the quantity dialog for a matching line.
        // Otherwise, or if no line matched, a grouped line opens the details screen, and a single
        // line is left unchanged.
        void HandleScannedProduct(DrameTia.Product product)
        {
            if (Config.SellaraCustomization)
            {
                // Get default unit
                UnitOfMeasure defUom = null;

                // Example: a product with units piece and box, where box is the default, jumps to
                // its box line. A product with one unit skips the default lookup and takes its
                // first line.
                if (product.UnitOfMeasures.Count > 1)
                    defUom = product.UnitOfMeasures.FirstOrDefault(x => x.IsDefault);

                CCTemplateLine prodInfo = null;

                if (defUom != null)
                    prodInfo = list.FirstOrDefault(x => x.Product.ProductId == product.ProductId && x.UoM.Id == defUom.Id);
                else
                    prodInfo = list.FirstOrDefault(x => x.Product.ProductId == product.ProductId);
                
                if (prodInfo != null)
                {
                    if(Config.SellaraCustomization)
                        QtyButton_Click(prodInfo);
                    return;
                }
            }

            var lineInfo = list.FirstOrDefault(x => x.Product.ProductId == product.ProductId);

            if (lineInfo != null && lineInfo is CCGroupedTemplateLine)
            {
                Intent intent = new Intent(this, typeof(NewEndingInventoryDetailsActivity));
                // The grouped line is handed over through a static field, set before
                // StartActivity.
                NewEndingInventoryDetailsActivity.line = lineInfo as CCGroupedTemplateLine;
                StartActivity(intent);
            }

        }

        // Scan-driven version of the adapter's quantity dialog: the same layout with the lot, date
        // and expiration sections hidden, and the same parse-and-save on OK.
        private void QtyButton_Click(CCTemplateLine line)
        {
            AlertDialog.Builder builder = new AlertDialog.Builder(this);
            builder.SetTitle(line.Product.Name);

            LayoutInflater inflater = LayoutInflater.From(this);

            View view = inflater.Inflate(Resource.Layout.EditQtyWithLoteView, null);
            TextView editLabel = view.FindViewById<TextView>(Resource.Id.txtMissing);
            EditText edit = view.FindViewById<EditText>(Resource.Id.txtMissingQty);

            // Signed decimal input lets counts be negative or fractional.
            edit.InputType = (Android.Text.InputTypes)(Android.Text.InputTypes.ClassNumber | Android.Text.InputTypes.NumberFlagDecimal | Android.Text.InputTypes.NumberFlagSigned);
            // A zero quantity shows an empty field instead of 0.
            edit.Text = (line.Qty != 0) ? line.Qty.ToString(CultureInfo.CurrentCulture) : "";

            // Weight-tracked products relabel the field as weight; the value is stored in the same
            // Qty either way.
            if (line.Product.SoldByWeight && line.Product.InventoryByWeight)
                editLabel.Text = GetString(Resource.String.weight);

            LinearLayout mfgDateLayout = view.FindViewById<LinearLayout>(Resource.Id.mfgDateLayout);
            LinearLayout prodDateLayout = view.FindViewById<LinearLayout>(Resource.Id.prodDateLayout);

            mfgDateLayout.Visibility = ViewStates.Gone;
            prodDateLayout.Visibility = ViewStates.Gone;

            LinearLayout lllay = view.FindViewById<LinearLayout>(Resource.Id.lotView);
            Button addLotButton = view.FindViewById<Button>(Resource.Id.addLot);
            lllay.Visibility = ViewStates.Gone;
            EditText lotEdit = view.FindViewById<EditText>(Resource.Id.lot);
            lotEdit.Visibility = ViewStates.Gone;

            LinearLayout expLay = view.FindViewById<LinearLayout>(Resource.Id.expLay);
            expLay.Visibility = ViewStates.Gone;

            LinearLayout prodlay = view.FindViewById<LinearLayout>(Resource.Id.expLay1);
            prodlay.Visibility = ViewStates.Gone;

            edit.SetSelectAllOnFocus(true);
            edit.RequestFocus();

            builder.SetView(view);
            builder.SetPositiveButton(GetString(Resource.String.ok), (sender1, e1) => {
                float value;
                // TryParse uses the current culture and leaves value at 0 on failure, so
                // unparsable text sets the quantity to zero. In a comma-decimal culture, "1,5"
                // becomes 1.5.
                float.TryParse(edit.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out value);

                (line as CCSingleTemplateLine).Detail.Qty = value;
                UpdateUI();
            });
            builder.SetNegativeButton(GetString(Resource.String.cancel), (sender1, e1) => { });
            builder.SetCancelable(false);

            var dlg = builder.Create();
            dlg.Show();
            dlg.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);

            // Highlights the row through CurrentFocus and records it in previous so the next
            // adapter click can clear it.
            line.CurrentFocus = true;
            previous = line;
        }

        // Binds Lines to EndingInventoryItem rows and reacts when a row's quantity button is
        // tapped.
        class ListAdapter : BaseAdapter
        {
            public List<CCTemplateLine> Lines { get; set; }
            NewEndingInventoryActivity activity;

            public ListAdapter(NewEndingInventoryActivity context, List<CCTemplateLine> list)
            {
                // Starts with the full list; Filter later replaces Lines with filtered copies.
                Lines = list;
                activity = context;
            }

            public override int Count
            {
                get { return Lines.Count; }
            }

            public override Java.Lang.Object GetItem(int position)
            {
                // GetView reads Lines directly, so no Java object is returned per item.
                return null;
            }

            public override long GetItemId(int position)
            {
                // Position serves as the id, so ids shift whenever filtering changes which rows
                // are shown.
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

            /// <summary>
            /// Reuses convertView when possible and rebinds every field, because a recycled row
            /// still shows the previous line's data.
            /// </summary>
            public override View GetView(int position, View convertView, ViewGroup parent)
            {
                bool newItem = convertView == null;

                int itemRowLayout = Resource.Layout.EndingInventoryItem;

                View view = convertView ?? activity.LayoutInflater.Inflate(
                    itemRowLayout, parent, false);

                var nameView = view.FindViewById<TextView>(Resource.Id.productName);

                var line = Lines[position];

                Button qtyView = view.FindViewById<Button>(Resource.Id.itemQty);
                TextView uomView = view.FindViewById<TextView>(Resource.Id.productUOM);
                TextView priceView = view.FindViewById<TextView>(Resource.Id.vendorCode);

                nameView.Text = line.Product.Name;

                // Quick hack to hide
                priceView.Visibility = ViewStates.Gone;

                // Rows whose line has no unit hide the unit label.
                uomView.Visibility = line.UoM != null ? ViewStates.Visible : ViewStates.Gone;
                uomView.Text = activity.GetString(Resource.String.uom) + ((line.UoM != null) ? line.UoM.Name : "");

                // Buttons stay disabled once the count is committed.
                qtyView.Enabled = !activity.validated;
                // The Tag carries the current line, so the single click handler attached at
                // inflation finds the right line after the row is recycled.
                qtyView.Tag = line;
                // Zero shows as a plus sign; other values use the default ToString formatting.
                qtyView.Text = line.Qty != 0 ? line.Qty.ToString() : "+";
                // The handler is attached only to freshly inflated rows, so a recycled row never
                // gets a second handler.
                if (newItem)
                    qtyView.Click += QtyButton_Click;

                // Both branches are needed, since a recycled view may still carry an earlier
                // highlight.
                if (line.CurrentFocus)
                    view.SetBackgroundColor(Config.BlueColor);
                else
                    view.SetBackgroundColor(Android.Graphics.Color.White);

                return view;
            }

            /// <summary>
            /// Clears the previous highlight, then sends grouped lines to the details screen and
            /// edits single lines in a dialog.
            /// </summary>
            void QtyButton_Click(object sender, EventArgs e)
            {
                if (activity.previous != null)
                    activity.previous.CurrentFocus = false;

                Button button = sender as Button;
                CCTemplateLine line = button.Tag as CCTemplateLine;

                if (line is CCGroupedTemplateLine)
                {
                    GroupedQtyButton(line);
                    return;
                }

                AlertDialog.Builder builder = new AlertDialog.Builder(activity);
                builder.SetTitle(line.Product.Name);

                LayoutInflater inflater = LayoutInflater.From(activity);

                View view = inflater.Inflate(Resource.Layout.EditQtyWithLoteView, null);
                TextView editLabel = view.FindViewById<TextView>(Resource.Id.txtMissing);
                EditText edit = view.FindViewById<EditText>(Resource.Id.txtMissingQty);

                edit.InputType = (Android.Text.InputTypes)(Android.Text.InputTypes.ClassNumber | Android.Text.InputTypes.NumberFlagDecimal | Android.Text.InputTypes.NumberFlagSigned);

                // A zero quantity shows an empty field instead of 0.
                edit.Text = (line.Qty != 0) ? line.Qty.ToString(CultureInfo.CurrentCulture) : "";

                if (line.Product.SoldByWeight && line.Product.InventoryByWeight)
                    editLabel.Text = activity.GetString(Resource.String.weight);

                LinearLayout mfgDateLayout = view.FindViewById<LinearLayout>(Resource.Id.mfgDateLayout);
                LinearLayout prodDateLayout = view.FindViewById<LinearLayout>(Resource.Id.prodDateLayout);

                mfgDateLayout.Visibility = ViewStates.Gone;
                prodDateLayout.Visibility = ViewStates.Gone;

                LinearLayout lllay = view.FindViewById<LinearLayout>(Resource.Id.lotView);
                Button addLotButton = view.FindViewById<Button>(Resource.Id.addLot);
                lllay.Visibility = ViewStates.Gone;
                EditText lotEdit = view.FindViewById<EditText>(Resource.Id.lot);
                lotEdit.Visibility = ViewStates.Gone;

                LinearLayout expLay = view.FindViewById<LinearLayout>(Resource.Id.expLay);
                expLay.Visibility = ViewStates.Gone;

                LinearLayout prodlay = view.FindViewById<LinearLayout>(Resource.Id.expLay1);
                prodlay.Visibility = ViewStates.Gone;

                edit.SetSelectAllOnFocus(true);
                edit.RequestFocus();

                builder.SetView(view);
                builder.SetPositiveButton(activity.GetString(Resource.String.ok), (sender1, e1) => {
                    float value;
                    // Same parsing rule as the scan dialog: unparsable text becomes 0.
                    float.TryParse(edit.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out value);

                    (line as CCSingleTemplateLine).Detail.Qty = value;
                    // UpdateUI saves the list and rebuilds the visible rows, so entering 0 in
                    // non-zero mode removes this row from view.
                    activity.UpdateUI();
                });
                builder.SetNegativeButton(activity.GetString(Resource.String.cancel), (sender1, e1) => { });
                builder.SetCancelable(false);

                var dlg = builder.Create();
                dlg.Show();
                dlg.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);

                // The highlight set here is cleared by the next click through activity.previous.
                line.CurrentFocus = true;
                activity.previous = line;
            }

            /// <summary>
            /// Hands the grouped line over through the details activity's static field before
            /// starting it.
            /// </summary>
            void GroupedQtyButton(CCTemplateLine line)
            {
                Intent intent = new Intent(activity, typeof(NewEndingInventoryDetailsActivity));
                NewEndingInventoryDetailsActivity.line = line as CCGroupedTemplateLine;
                activity.StartActivity(intent);
            }

        }
    }
}
