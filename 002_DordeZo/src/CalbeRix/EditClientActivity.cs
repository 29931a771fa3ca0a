/*
 * Lets the user edit an existing client record. The client id comes from the launching intent, or
 * else from the ActivityState entry for this activity type. OnCreate binds the views through
 * InitializeActivity and then fills them from the client. InitializeActivity also builds one label
 * and input row for each name in Config.NewClientExtraFields. On Save, SaveButton_Click runs its
 * checks and then SaveClient copies the form, including those extra rows, back into the client,
 * calls the static Client.Save and closes the screen. OnStart stores the client id in an
 * ActivityState entry, which is removed again on Back or after a save.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using DrameTia;

namespace CalbeRix
{
	/// <summary>
	/// SingleTop means a launch while this activity is already on top reuses this instance instead
	/// of stacking a new one.
	/// </summary>
	[Activity(Label = "@string/editCustomer", MainLauncher = false, LaunchMode = LaunchMode.SingleTop)]
    public class EditClientActivity : ElmetroActivity
    {
        /// <summary>
        /// Used both as the intent extra key and as the key inside the ActivityState dictionary for
        /// the client id.
        /// </summary>
        public const string clientIdIntent = "clientIdIntent";

        Button saveButton;
        EditText nameText;
        EditText contactText;
        EditText phoneText;
        EditText emailText;
        EditText address1Text;
        EditText address2Text;
        EditText cityText;
        EditText stateText;
        EditText zipText;
        Button rpriceButton;
        EditText licenseText;
        LinearLayout taxLayout;
        CheckBox taxCheckBox;
        EditText taxRateET;

        /// <summary>
        /// Dialogs from the save checks are collected here so OnDestroy can dispose them.
        /// </summary>
        List<AlertDialog> dialogs = new List<AlertDialog>();

        Client client;

        /// <summary>
        /// Set from the client's stored level or from the picker; while null, SaveClient leaves
        /// RetailPriceLevelId unchanged.
        /// </summary>
        RetailPriceLevel selectedPriceLevel;

        int clientId;

        LinearLayout extrafields;
        /// <summary>
        /// Pairs each raw configured field name with its input box; AddRows fills it and SaveClient
        /// reads it.
        /// </summary>
        List<Tuple<string, EditText>> newRows = new List<Tuple<string, EditText>>();

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // An id of 0 counts as none given, so the id stored earlier as a string is used
            // instead, e.g. "42" gives 42.
            clientId = Intent.GetIntExtra(clientIdIntent, 0);
            if (clientId == 0)
            {
                ActivityState state = ActivityState.GetState(GetType().FullName);
                if (state != null && state.State.ContainsKey(clientIdIntent) && state.State[clientIdIntent] != null)
                    clientId = Convert.ToInt32(state.State[clientIdIntent]);
            }

            client = Client.Find(clientId);
            // With no matching client the activity closes before any view is bound; OnDestroy
            // checks saveButton for null to cover this.
            if (client == null)
            {
                Finish();
                return;
            }

            // Must run before the assignments below, since they use the views found there.
            InitializeActivity();

            saveButton = FindViewById<Button>(Resource.Id.saveOrderButton);
            saveButton.Click += SaveButton_Click;

            nameText.Text = client.ClientName;
            contactText.Text = client.ContactName;
            phoneText.Text = client.ContactPhone;

            // The email has no property of its own and lives inside ExtraPropertiesAsString;
            // SaveClient writes it back with SyncSingleUDF.
            var email = DataAccess.GetSingleUDF("email", client.ExtraPropertiesAsString);
            emailText.Text = email;

            // load the address...
            var addr = client.ShipToAddress.Split('|');
            // ShipToAddress holds address1|address2|city|state|zip, and missing trailing parts
            // give empty boxes, e.g. "1 Main St||Springfield" fills address1 and city and leaves
            // the rest empty.
            address1Text.Text = addr.Length > 0 ? addr[0] : "";
            address2Text.Text = addr.Length > 1 ? addr[1] : "";
            cityText.Text = addr.Length > 2 ? addr[2] : "";
            stateText.Text = addr.Length > 3 ? addr[3] : "";
            zipText.Text = addr.Length > 4 ? addr[4] : "";

            // price Level
            RetailPriceLevel priceLevel = RetailPriceLevel.Pricelist.FirstOrDefault(x => x.Id == client.RetailPriceLevelId);
            // If the client's level id isn't in Pricelist, the button keeps its layout text and
            // selectedPriceLevel stays null.
            if (priceLevel != null)
            {
                rpriceButton.Text = priceLevel.Name;
                selectedPriceLevel = priceLevel;
            }

            licenseText.Text = client.LicenceNumber;

            taxCheckBox.Checked = client.Taxable;
            taxRateET.Text = client.TaxRate.ToString();
            // Called directly to match the tax row to the loaded checkbox state; the handler
            // ignores its arguments.
            TaxCheckBox_Click(null, null);
        }

        void InitializeActivity()
        {
            SetContentView(Resource.Layout.EditClientView);
            nameText = FindViewById<EditText>(Resource.Id.ClientNameEditText);
            contactText = FindViewById<EditText>(Resource.Id.ContacttEditText);
            phoneText = FindViewById<EditText>(Resource.Id.PhoneEditText);
            emailText = FindViewById<EditText>(Resource.Id.emailText);
            address1Text = FindViewById<EditText>(Resource.Id.ClientAddressEditText);
            address2Text = FindViewById<EditText>(Resource.Id.ClientAddressEditText2);
            cityText = FindViewById<EditText>(Resource.Id.cityEditText);
            stateText = FindViewById<EditText>(Resource.Id.stateEditText);
            zipText = FindViewById<EditText>(Resource.Id.ClientZipEditText);
            rpriceButton = FindViewById<Button>(Resource.Id.rpbButton);
            rpriceButton.Click += RpriceButton_Click;
            licenseText = FindViewById<EditText>(Resource.Id.taxIdEditText);

            // Extra rows are appended to this scroll content container after the fields defined in
            // the layout.
            extrafields = FindViewById<LinearLayout>(Resource.Id.editClientScrollContent);

            taxLayout = FindViewById<LinearLayout>(Resource.Id.taxRateWrapper);
            taxCheckBox = FindViewById<CheckBox>(Resource.Id.taxableCheckBox);
            taxRateET = FindViewById<EditText>(Resource.Id.taxRateEditText);
            taxCheckBox.Click += TaxCheckBox_Click;

            if (!string.IsNullOrEmpty(Config.NewClientExtraFields))
            {
                AddRows();
            }

        }

        void AddRows()
        {
            newRows = new List<Tuple<string, EditText>>();
            var fieldNames = Config.NewClientExtraFields.Split(',');
            foreach (var fieldName in fieldNames)
            {
                // Empty entries, such as those from "a,,b" or a trailing comma, are skipped.
                if (string.IsNullOrEmpty(fieldName))
                    continue;

                var toDisplay = fieldName;
                toDisplay = toDisplay.Replace('_', ' ');
                // Builds the label with current-culture casing, e.g. "TAX_EXEMPT" becomes "tax
                // exempt" and then "Tax Exempt".
                toDisplay = CultureInfo.CurrentCulture.TextInfo.ToTitleCase(toDisplay.ToLower());

                var layout = new LinearLayout(this);
                layout.LayoutParameters = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
                // The label and input both have zero width with weights 0.2 and 0.8, so they share
                // the row width 1:4.
                layout.WeightSum = 1;

                var layout1Param = new LinearLayout.LayoutParams(0, ViewGroup.LayoutParams.WrapContent);
                layout1Param.Weight = 0.2f;

                TextView text = new TextView(this);
                text.LayoutParameters = layout1Param;
                text.Text = toDisplay;
                layout.AddView(text);

                var layoutParam = new LinearLayout.LayoutParams(0, ViewGroup.LayoutParams.WrapContent);
                layoutParam.Weight = 0.8f;

                var value = string.Empty;
                // The box is prefilled from the client's non-visible extra property of the same
                // name, matched without regard to case; otherwise it starts empty.
                var prop = client.NonVisibleExtraProperties.FirstOrDefault(x => x.Item1.ToLowerInvariant() == fieldName.ToLowerInvariant());
                if (prop != null)
                    value = prop.Item2;

                EditText edit = new EditText(this);
                edit.LayoutParameters = layoutParam;
                edit.Text = value;
                layout.AddView(edit);
                extrafields.AddView(layout);

                // The raw config name is kept, not the display label, so SaveClient writes the
                // value under that name.
                newRows.Add(new Tuple<string, EditText>(fieldName, edit));

            }
        }

        /// <summary>
        /// Checking the box restores the client's stored rate and drops anything typed before.
        /// Unchecking hides the row and sets the text to "0", which SaveClient then parses into
        /// TaxRate.
        /// </summary>
        private void TaxCheckBox_Click(object sender, EventArgs e)
        {
            if (taxCheckBox.Checked)
            {
                taxLayout.Visibility = Android.Views.ViewStates.Visible;
                taxRateET.Text = client.TaxRate.ToString();
            }
            else
            {
                taxLayout.Visibility = Android.Views.ViewStates.Gone;
                taxRateET.Text = "0";
            }
        }


        protected override void OnStart()
        {
            base.OnStart();

            // The entry is created only when none exists for this activity type, so an existing
            // entry keeps the id it stored earlier.
            ActivityState info = ActivityState.GetState(GetType().FullName);
            if (info == null)
            {
                info = new ActivityState();
                info.ActivityType = GetType().FullName;
                info.State[clientIdIntent] = clientId.ToString(CultureInfo.InvariantCulture);
                ActivityState.AddState(info);
            }
        }

        protected override void OnResume()
        {
            base.OnResume();
            // LoadNextActivity is inherited and runs on every resume.
            LoadNextActivity();
        }

        public override bool OnKeyDown([GeneratedEnum] Keycode keyCode, KeyEvent e)
        {
            // Back drops the stored state so a later open doesn't reuse this client id; the key
            // still reaches the base handler.
            if (keyCode == Keycode.Back)
            {
                ActivityState state = ActivityState.GetState(GetType().FullName);
                if (state != null)
                    ActivityState.RemoveState(state);
            }

            return base.OnKeyDown(keyCode, e);
        }

        void RpriceButton_Click(object sender, EventArgs e)
        {
            AlertDialog.Builder builder = new AlertDialog.Builder(this);
            builder.SetTitle(GetString(Resource.String.selectPricingLevel));
            // -1 means no item is preselected in the list.
            int which = -1;

            // The list is sorted by name so that dialog indexes line up with allRPLs; if the
            // current level isn't found, which stays -1.
            var allRPLs = RetailPriceLevel.Pricelist.Select(x => x).OrderBy(x => x.Name).ToList();
            if (selectedPriceLevel != null)
            {
                which = allRPLs.FindIndex(x => x == selectedPriceLevel);
            }

            // Tapping an item only updates the local which; the choice is applied on OK, so Cancel
            // leaves selectedPriceLevel as it was.
            builder.SetSingleChoiceItems(allRPLs.Select(x => x.Name).ToArray(), which, (object sender1, DialogClickEventArgs e1) => { which = e1.Which; });
            builder.SetCancelable(false);

            builder.SetPositiveButton(GetString(Resource.String.ok), (d, x) =>
            {
                if (which > -1)
                {
                    var priceLevel = allRPLs[which];
                    selectedPriceLevel = priceLevel;
                    rpriceButton.Text = selectedPriceLevel.Name;
                }
            });

            builder.SetNegativeButton(GetString(Resource.String.cancel), (d, x) => { });

            AlertDialog alertDialog = builder.Create();
            alertDialog.Show();
        }

        void SaveButton_Click(object sender, EventArgs e)
        {
            RecordGAEvent("Save button");

            // The checks run in order and stop at the first failure with one dialog: empty name,
            // name too long, duplicate name, then bad email.
            if (nameText.Text.Length == 0)
            {
                dialogs.Add(this.DisplayDialog(GetString(Resource.String.error), GetString(Resource.String.provideClientsName)));
                return;
            }

            // A ClientNameMaxSize of 0 or less turns the length limit off.
            if (Config.ClientNameMaxSize > 0)
            {
                if (nameText.Text.Length > Config.ClientNameMaxSize)
                {
                    dialogs.Add(this.DisplayDialog(GetString(Resource.String.error), string.Format(GetString(Resource.String.clientNameMustBeGreatherEqual), Config.ClientNameMaxSize.ToString()) ));
                    return;
                }
            }

            var name = nameText.Text.ToLowerInvariant().Trim();
            // The duplicate check ignores case and surrounding spaces and excludes this client, so
            // renaming "Acme" to " acme " passes.
            var existsClient = Client.Clients.Any(x => x.ClientName.ToLowerInvariant().Trim() == name && x.ClientId != clientId);
            if (existsClient)
            {
                dialogs.Add(this.DisplayDialog(GetString(Resource.String.error), GetString(Resource.String.oneClientExist)));
                return;
            }

            var email = emailText.Text;
            // An empty email is allowed; only a non-empty one is checked.
            if (!string.IsNullOrEmpty(email))
            {
                if (!email.IsValidEmail())
                {
                    this.DisplayDialog(GetString(Resource.String.invalidEmailError), "Invalid Email Address Format");
                    return;
                }
            }

            SaveClient();
        }

        private void SaveClient()
        {
            // Reverses the split in OnCreate by always writing five parts, so an empty form gives
            // "||||".
            client.ShipToAddress = address1Text.Text + "|" + address2Text.Text + "|" + cityText.Text + "|" + stateText.Text + "|" + zipText.Text;

            client.ClientName = nameText.Text;
            client.ContactName = contactText.Text;
            client.ContactPhone = phoneText.Text;

            client.ExtraPropertiesAsString = DataAccess.SyncSingleUDF("email", emailText.Text, client.ExtraPropertiesAsString);

            if (selectedPriceLevel != null)
            {
                client.RetailPriceLevelId = selectedPriceLevel.Id;
            }

            client.LicenceNumber = licenseText.Text;

            // The license is also copied into the non-visible "EIN #" property, but only when it
            // is non-empty; an empty box leaves that property as it was.
            if (!string.IsNullOrEmpty(client.LicenceNumber))
            {
                client.NonvisibleExtraPropertiesAsString = DataAccess.SyncSingleUDF("EIN #", client.LicenceNumber, client.NonvisibleExtraPropertiesAsString);
            }

            client.Taxable = taxCheckBox.Checked;
            float taxRate;
            // The rate is parsed in the current culture, and text that won't parse keeps the
            // previous TaxRate.
            if (float.TryParse(taxRateET.Text, out taxRate))
                client.TaxRate = taxRate;

            foreach (var item in newRows)
            {
                // Empty boxes are skipped, so an existing value for that field stays in place.
                if (!string.IsNullOrEmpty(item.Item2.Text))
                {
                    client.NonvisibleExtraPropertiesAsString = DataAccess.SyncSingleUDF(item.Item1, item.Item2.Text, client.NonvisibleExtraPropertiesAsString);
                }
            }


            client.ChangedInfo = true;

            Client.Save();

            // Clears the stored id so it isn't picked up after the screen closes.
            ActivityState info = ActivityState.GetState(GetType().FullName);
            if (info != null)
                ActivityState.RemoveState(info);

            Finish();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            // A null saveButton means OnCreate returned before binding any view, so there is
            // nothing to release.
            if (saveButton == null)
                return;

            saveButton.Click -= SaveButton_Click;

            saveButton.Dispose();
            nameText.Dispose();
            contactText.Dispose();
            phoneText.Dispose();
            address1Text.Dispose();
            address2Text.Dispose();
            cityText.Dispose();
            stateText.Dispose();
            zipText.Dispose();
            licenseText.Dispose();
            licenseText = null;

            saveButton = null;
            nameText = null;
            contactText = null;
            phoneText = null;
            address1Text = null;
            address2Text = null;
            cityText = null;
            stateText = null;
            zipText = null;

            // Releases the validation dialogs collected in SaveButton_Click.
            foreach (var item in dialogs)
            {
                item.Dispose();
            }

            GC.Collect();
        }
    }
}
