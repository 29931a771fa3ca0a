/*
 * Collects a new client's details on a form and turns them into a saved `Client`. Field values can
 * be restored from Intent extras, and every edit is copied into a shared `ActivityState` entry
 * keyed by the activity's full type name, which is saved straight away. A retail price level is
 * picked in a dialog. A bill-to address comes back from `AddClientBillToActivity` as a '|'-joined
 * string. Saving runs the validations, builds the client, adds and saves it, removes the state
 * entry and finishes; `OnDestroy` then unhooks handlers and disposes views and dialogs.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using Android.App;
using Android.Content;
using Android.Locations;
using Android.OS;
using Android.Runtime;
using Android.Support.V7.App;
using Android.Util;
using Android.Views;
using Android.Widget;
using Android.Text;
using Java.Net;
using Java.IO;
using Android.Views.InputMethods;
using Android.Graphics;
using Android.Provider;
using Android.Graphics.Drawables;
using DrameTia;
using Android.Gms.Common;
using AlertDialog = Android.App.AlertDialog;

namespace CalbeRix
{
	[Activity(Label = "@string/addCustomer", MainLauncher = false, LaunchMode = Android.Content.PM.LaunchMode.SingleTop)]
	public class AddClientActivity : ElmetroActivity
	{
		/// <summary>
		/// Error dialogs opened by the save path are kept here so `OnDestroy` can dispose them.
		/// </summary>
		List<AlertDialog> dialogs = new List<AlertDialog>();

		// Intent variables
		const string nameTextIntent = "nameTextIntent";
		/// <summary>
		/// Each key is read as an Intent extra in `OnCreate` and written as an
		/// `ActivityState.State` key in `UpdateStates`, so the same string names a field in both
		/// places and renaming one breaks the restore for that field.
		/// </summary>
		const string contactTextIntent = "contactTextIntent";
		const string phoneTextIntent = "phoneTextIntent";
		const string emailTextIntent = "emailTextIntent";
		const string address1TextIntent = "address1TextIntent";
		const string address2TextIntent = "address2TextIntent";
		const string cityTextIntent = "cityTextIntent";
		const string stateTextIntent = "stateTextIntent";
		const string zipTextIntent = "zipTextIntent";
		const string licenseTextIntent = "licenseTextIntent";


		/// <summary>
		/// Five '|'-separated parts (address1, address2, city, state, zip), set only when the
		/// bill-to activity returns Ok; while empty, `CreateClient` copies the ship-to string
		/// instead.
		/// </summary>
		string BillToAddress;

		Button saveButton;

		EditText nameText, contactText, phoneText, emailText, address1Text, address2Text,
			cityText, stateText, zipText;
		CheckBox canChangePrices;
		EditText commentText;
		Button billToButton;
		Button rpriceButton;

		EditText licenseText;

		/// <summary>
		/// Stays null until OK is pressed in the price level dialog; while null, `CreateClient`
		/// leaves `RetailPriceLevelId` untouched.
		/// </summary>
		DrameTia.RetailPriceLevel selectedPriceLevel = null;

		LinearLayout taxLayout;
		CheckBox taxCheckBox;
		EditText taxRateET;

		LinearLayout extrafields;
		/// <summary>
		/// Pairs each raw configured field name, underscores and case kept, with its generated
		/// EditText; the raw name becomes the property key in `CreateClient`.
		/// </summary>
		List<Tuple<string, EditText>> newRows = new List<Tuple<string, EditText>>();

		/// <summary>
		/// Extras are copied into the fields before any `AfterTextChanged` handler is attached, so
		/// restoring text does not itself trigger `UpdateStates`.
		/// </summary>
		protected override void OnCreate (Bundle bundle)
		{
			base.OnCreate (bundle);

			SetContentView (Resource.Layout.AddClientLayoutNew);

			nameText = FindViewById<EditText> (Resource.Id.nameText);
			contactText = FindViewById<EditText> (Resource.Id.contactText);
			phoneText = FindViewById<EditText> (Resource.Id.phoneText);
			emailText = FindViewById<EditText> (Resource.Id.emailText);

			address1Text = FindViewById<EditText> (Resource.Id.address1Text);
			address2Text = FindViewById<EditText> (Resource.Id.address2Text);
			cityText = FindViewById<EditText> (Resource.Id.cityText);
			stateText = FindViewById<EditText> (Resource.Id.stateText);
			zipText = FindViewById<EditText> (Resource.Id.zipText);

			canChangePrices = FindViewById<CheckBox> (Resource.Id.checkcanchagePrice);
			commentText = FindViewById<EditText> (Resource.Id.inputComment);
			
			billToButton = FindViewById<Button>(Resource.Id.changeBillingBtn);
			billToButton.Click += BillToButton_Click;

			taxLayout = FindViewById<LinearLayout>(Resource.Id.taxratelayout);
			taxCheckBox = FindViewById<CheckBox>(Resource.Id.taxcheckBox);
			taxRateET = FindViewById<EditText>(Resource.Id.taxRateET);

			extrafields = FindViewById<LinearLayout>(Resource.Id.extrafields);

			rpriceButton = FindViewById<Button>(Resource.Id.rpriceButton);

			licenseText = FindViewById<EditText>(Resource.Id.licenseEinText);


			// Updates the fields if the activity was restarted
			if (Intent.Extras != null && Intent.Extras.Get(licenseTextIntent) != null)
				licenseText.Text = Intent.Extras.Get(licenseTextIntent).ToString();

			if (Intent.Extras != null && Intent.Extras.Get (nameTextIntent) != null)
				nameText.Text = Intent.Extras.Get (nameTextIntent).ToString ();

			if (Intent.Extras != null && Intent.Extras.Get (contactTextIntent) != null)
				contactText.Text = Intent.Extras.Get (contactTextIntent).ToString ();

			if (Intent.Extras != null && Intent.Extras.Get (phoneTextIntent) != null)
				phoneText.Text = Intent.Extras.Get (phoneTextIntent).ToString ();

			if (Intent.Extras != null && Intent.Extras.Get (emailTextIntent) != null)
				emailText.Text = Intent.Extras.Get (emailTextIntent).ToString ();

			if (Intent.Extras != null && Intent.Extras.Get (address1TextIntent) != null)
				address1Text.Text = Intent.Extras.Get (address1TextIntent).ToString ();

			if (Intent.Extras != null && Intent.Extras.Get (address2TextIntent) != null)
				address2Text.Text = Intent.Extras.Get (address2TextIntent).ToString ();

			if (Intent.Extras != null && Intent.Extras.Get (cityTextIntent) != null)
				cityText.Text = Intent.Extras.Get (cityTextIntent).ToString ();

			if (Intent.Extras != null && Intent.Extras.Get (stateTextIntent) != null)
				stateText.Text = Intent.Extras.Get (stateTextIntent).ToString ();

			if (Intent.Extras != null && Intent.Extras.Get (zipTextIntent) != null)
				zipText.Text = Intent.Extras.Get (zipTextIntent).ToString ();

			// Updates the activity state on every keystroke
			nameText.AfterTextChanged += UpdateStates;
			contactText.AfterTextChanged += UpdateStates;
			phoneText.AfterTextChanged += UpdateStates;
			emailText.AfterTextChanged += UpdateStates;
			address1Text.AfterTextChanged += UpdateStates;
			address2Text.AfterTextChanged += UpdateStates;
			cityText.AfterTextChanged += UpdateStates;
			stateText.AfterTextChanged += UpdateStates;
			zipText.AfterTextChanged += UpdateStates;
			rpriceButton.Click += RpriceButton_Click;
			licenseText.AfterTextChanged += UpdateStates;

			saveButton = FindViewById<Button>(Resource.Id.btnSave);
			saveButton.Click += SaveButton_Click;

			// When new clients may not change prices, the row is hidden and the box forced
			// unchecked, so `CreateClient` never writes the pricechangeable property.
			if (!Config.NewClientCanChangePrices) {
				var r = FindViewById<TableRow> (Resource.Id.rowcanchangeprice);
				canChangePrices.Checked = false;
				r.Visibility = ViewStates.Gone;
			}

			taxCheckBox.Click += TaxCheckBox_Click;
			// The handler ignores its arguments, so calling it with nulls applies the initial
			// state: with `DefaultTaxRate` 8.25 the box is checked, the layout shown and the field
			// reads "8.25"; with 0 the layout is hidden and the field reads "0".
			taxCheckBox.Checked = Config.DefaultTaxRate > 0;
			TaxCheckBox_Click(null, null);

			// `NewClientExtraFields` is a comma-separated list of field names; each non-empty name
			// becomes a labelled input row.
			if (!string.IsNullOrEmpty(Config.NewClientExtraFields))
			{
				AddRows();
			}

			nameText.SetSelectAllOnFocus(true);
			contactText.SetSelectAllOnFocus(true);
			phoneText.SetSelectAllOnFocus(true);
			emailText.SetSelectAllOnFocus(true);
			address1Text.SetSelectAllOnFocus(true);
			address2Text.SetSelectAllOnFocus(true);
			cityText.SetSelectAllOnFocus(true);
			stateText.SetSelectAllOnFocus(true);
			zipText.SetSelectAllOnFocus(true);
			licenseText.SetSelectAllOnFocus(true);
			taxRateET.SetSelectAllOnFocus(true);

			Intent.Dispose();
		}

		/// <summary>
		/// Every toggle overwrites the rate field, so a rate typed by hand is replaced by
		/// `Config.DefaultTaxRate` after unchecking and checking again; while unchecked,
		/// `CreateClient` does not read the field.
		/// </summary>
		private void TaxCheckBox_Click(object sender, EventArgs e)
		{
			if (taxCheckBox.Checked)
			{
				taxLayout.Visibility = ViewStates.Visible;
				taxRateET.Text = Config.DefaultTaxRate.ToString();
			}
			else
			{
				taxLayout.Visibility = ViewStates.Gone;
				taxRateET.Text = "0";
			}
		}

		/// <summary>
		/// `which` is captured by both callbacks: tapping an item only records its index, and OK
		/// commits `records[which]`. Example: levels "B" and "A" sort to A, B; tapping B sets which
		/// to 1 and OK selects B. Cancel, or OK with nothing chosen (-1), keeps the previous
		/// selection.
		/// </summary>
		void RpriceButton_Click(object sender, EventArgs e)
		{
			AlertDialog.Builder alert2 = new AlertDialog.Builder(this);
			alert2.SetTitle(this.Resources.GetString(Resource.String.selectoption));

			int which = -1;

			// The list is sorted on every open, and the dialog's indexes refer to this sorted
			// copy.
			var records = RetailPriceLevel.Pricelist.OrderBy(x => x.Name).ToList();

			if (selectedPriceLevel != null)
			{
				// `FindIndex` compares with ==, so the current level is preselected only if the
				// same instance is still in `Pricelist`; otherwise it yields -1 and nothing is
				// preselected.
				which = records.FindIndex(x => x == selectedPriceLevel);
			}

			alert2.SetSingleChoiceItems(records.Select(x => x.Name).ToArray(), which,
				(object f, DialogClickEventArgs g) => { which = g.Which; });

			// With cancel disabled, the dialog closes only through OK or Cancel.
			alert2.SetCancelable (false);
			
			alert2.SetPositiveButton(this.Resources.GetString(Resource.String.ok), (object f, DialogClickEventArgs g) => {
				if (which > -1)
				{
					selectedPriceLevel = records[which];
					rpriceButton.Text = selectedPriceLevel.Name;
			    }
			});
			
			alert2.SetNegativeButton(this.Resources.GetString(Resource.String.cancel), (object f, DialogClickEventArgs g) => {
			});

			AlertDialog alert = alert2.Create();
			alert.Show();
		}

		/// <summary>
		/// Sends the current ship-to fields and, if a bill-to address was already returned, its
		/// parts, so the bill-to screen can prefill both; request code 1234 is the one
		/// `OnActivityResult` checks.
		/// </summary>
		private void BillToButton_Click(object sender, EventArgs e)
		{
			Intent intent = new Intent(this, typeof(AddClientBillToActivity));
			// Send to the activity billto activity the actual shipto address
			intent.PutExtra("address1", address1Text.Text);
			intent.PutExtra("address2", address2Text.Text);
			intent.PutExtra("city", cityText.Text);
			intent.PutExtra("state", stateText.Text);
			intent.PutExtra("zipcode", zipText.Text);
			if (!string.IsNullOrEmpty(BillToAddress))
			{
				try
				{
					// If the stored string has fewer than five parts, indexing throws and the
					// empty catch drops the remaining bill-to extras while keeping those already
					// put. Example: "a|b|c" sends billtoaddress1 through billtocity and stops at
					// split[3].
					var split = BillToAddress.Split('|');
					intent.PutExtra("billtoaddress1", split[0]);
					intent.PutExtra("billtoaddress2", split[1]);
					intent.PutExtra("billtocity", split[2]);
					intent.PutExtra("billtostate", split[3]);
					intent.PutExtra("billtozipcode", split[4]);

				}
				catch { }
			}
			
			StartActivityForResult(intent, 1234);
		}
		
		/// <summary>
		/// Only request 1234 with `Result.Ok` is handled, and `data` is read only then; a cancelled
		/// bill-to screen keeps the earlier `BillToAddress`.
		/// </summary>
		protected override void OnActivityResult (int requestCode, [GeneratedEnum] Result resultCode, Intent data)
		{
			base.OnActivityResult (requestCode, resultCode, data);
			if(requestCode == 1234)
			{
				if(resultCode == Result.Ok)
				{
					BillToAddress = data.GetStringExtra("BillToAddress");
				}
			}
		}

		/// <summary>
		/// Builds one horizontal row per configured field, with the label taking 0.2 and the input
		/// 0.8 of a weight sum of 1 (zero base widths). The label replaces underscores, lowercases
		/// and title-cases the name: "TAX_ID" becomes "TAX ID", then "tax id", then "Tax Id". Empty
		/// entries, as in "a,,b", are skipped.
		/// </summary>
		private void AddRows()
		{
			// The list is recreated, so `CreateClient` reads only the rows added by this call.
			newRows = new List<Tuple<string, EditText>>();

			var fields = Config.NewClientExtraFields.Split(',');
			foreach (var field in fields)
			{
				if (!string.IsNullOrEmpty(field))
				{
					var label = field;
					label = label.Replace('_', ' ');
					label = CultureInfo.CurrentCulture.TextInfo.ToTitleCase(label.ToLower());

					var view = new Android.Widget.LinearLayout(this);
					view.LayoutParameters = new Android.Widget.LinearLayout.LayoutParams(Android.Widget.LinearLayout.LayoutParams.MatchParent,
						Android.Widget.LinearLayout.LayoutParams.WrapContent);
					view.WeightSum = 1;

					var param = new Android.Widget.LinearLayout.LayoutParams(0, Android.Widget.LinearLayout.LayoutParams.WrapContent);
					param.Weight = 0.2f;

					var labelView = new Android.Widget.TextView(this);
					labelView.LayoutParameters = param;
					labelView.Text = label;
					view.AddView(labelView);

					var param2 = new Android.Widget.LinearLayout.LayoutParams(0, Android.Widget.LinearLayout.LayoutParams.WrapContent);
					param2.Weight = 0.8f;

					var editView = new Android.Widget.EditText(this);
					editView.LayoutParameters = param2;
					editView.Text = "";
					view.AddView(editView);

					extrafields.AddView(view);

					newRows.Add(new Tuple<string, EditText>(field, editView));
				}
			}
		}

		/// <summary>
		/// Makes sure a state entry exists for this type name so that `UpdateStates` has somewhere
		/// to write; an entry left from an earlier run is kept as it is.
		/// </summary>
		protected override void OnStart()
		{
			base.OnStart();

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
			LoadNextActivity();
		}

		/// <summary>
		/// Back discards the saved state, so an abandoned form is not restored later; the key is
		/// then passed on to the base handling.
		/// </summary>
		public override bool OnKeyDown([GeneratedEnum] Keycode keyCode, KeyEvent e)
		{
			if (keyCode == Keycode.Back)
			{
				ActivityState activityState = ActivityState.GetState(this.GetType().FullName);

				if (activityState != null)
					ActivityState.RemoveState(activityState);
			}

			return base.OnKeyDown(keyCode, e);
		}

		/// <summary>
		/// On a change in any wired field, the listed fields are all copied at once, not just the
		/// changed one, and persisted through `ActivityState.Save`. If the entry was removed (after
		/// Back or a save), nothing is written.
		/// </summary>
		void UpdateStates(object sender, Android.Text.AfterTextChangedEventArgs e)
		{
			ActivityState activityState = ActivityState.GetState(this.GetType().FullName);

			if (activityState != null)
			{
				activityState.State[contactTextIntent] = contactText.Text;
				activityState.State[phoneTextIntent] = phoneText.Text;
				activityState.State[emailTextIntent] = emailText.Text;
				activityState.State[address1TextIntent] = address1Text.Text;
				activityState.State[address2TextIntent] = address2Text.Text;
				activityState.State[cityTextIntent] = cityText.Text;
				activityState.State[stateTextIntent] = stateText.Text;
				activityState.State[zipTextIntent] = zipText.Text;
				activityState.State[licenseTextIntent] = licenseText.Text;

				ActivityState.Save();
			}
		}

		/// <summary>
		/// The checks run in order and the first failure shows a dialog and stops: blank name, name
		/// longer than `ClientNameMaxSize` (only when that is above 0, so with 30 a 31-character
		/// name fails), invalid email format when one is given, then a duplicate name.
		/// </summary>
		void SaveButton_Click (object sender, EventArgs e)
		{
			RecordGAEvent("Save button");

			// Checks for validations
			if (nameText.Text.Length == 0)
			{
				dialogs.Add(this.DisplayDialog(GetString(Resource.String.error), GetString(Resource.String.clientnamecannotbeblank)));
				return;
			}

			if (Config.ClientNameMaxSize > 0)
			{
				if (nameText.Text.Length > Config.ClientNameMaxSize)
				{
					dialogs.Add(this.DisplayDialog(GetString(Resource.String.error), string.Format(GetString(Resource.String.NameTooBig), Config.ClientNameMaxSize.ToString())));
					return;
				}
			}

			string email = emailText.Text;

			if (!string.IsNullOrEmpty(email))
			{
				bool valid = email.IsValidEmail();

				if (!valid)
				{
					this.DisplayDialog(GetString(Resource.String.validation), "Invalid Email Address Format");
					return;
				}
			}

			// Both sides are lowercased and trimmed, so " Acme " matches an existing "acme".
			string newName = nameText.Text.ToLowerInvariant().Trim();

			if(Client.Clients.Any(x=>x.ClientName.ToLowerInvariant().Trim() == newName))
			{
				dialogs.Add(this.DisplayDialog(GetString(Resource.String.error), GetString(Resource.String.thereisaclientwithsamename)));
				return;
			}

			// creates the new client
			CreateClient ();
		}

		/// <summary>
		/// Fills a new `Client` from the form and stores it. An unparseable tax rate returns before
		/// `AddClient`, discarding the built client and leaving the activity open for correction.
		/// </summary>
		void CreateClient()
		{
			Client client = new Client ();
			client.CategoryId = 0;

			// Empty fields leave empty segments: address1 "1 Main", address2 and city empty, state
			// "TX", zip "75001" gives "1 Main|||TX|75001".
			client.ShipToAddress = address1Text.Text + "|" + address2Text.Text + "|"
				+ cityText.Text + "|" + stateText.Text + "|" + zipText.Text;
			client.ClientId = Client.NextAddedId() - 1;
			client.ClientName = nameText.Text;
			client.Comment = string.Empty;
			client.CommId = string.Empty;
			client.ContactName = contactText.Text;
			client.ContactPhone = phoneText.Text;
			client.DUNS = string.Empty;
			client.Location = string.Empty;
			client.OpenBalance = 0.0d;
			client.OriginalId = string.Empty;
			client.OverCreditLimit = false;
			client.UniqueId = Guid.NewGuid().ToString("N");
			client.PriceLevel = 0;
			client.TaxRate = 0;
			client.Editable = true;

			client.Comment = commentText.Text;

			if(selectedPriceLevel != null)
				client.RetailPriceLevelId = selectedPriceLevel.Id;

			// Write the bill to address if there is some
			if (!string.IsNullOrEmpty(BillToAddress))
			{
				client.BillToAddress = BillToAddress;
			}
			// if the client doesn't have a billto address then by default is the shipto address
			else
			{
				client.BillToAddress = client.ShipToAddress;
			}

			// Each `SyncSingleUDF` call takes the current property string and its result replaces
			// that string, so the later calls below chain onto it in order.
			client.ExtraPropertiesAsString = DrameTia.DataAccess.SyncSingleUDF("email", emailText.Text, client.ExtraPropertiesAsString);

			if(canChangePrices.Checked)
				client.NonvisibleExtraPropertiesAsString = DrameTia.DataAccess.SyncSingleUDF("pricechangeable", "yes", client.NonvisibleExtraPropertiesAsString);
			// uselsp is written as "yes" for every client created here, unlike pricechangeable,
			// which depends on the checkbox.
			client.NonvisibleExtraPropertiesAsString = DrameTia.DataAccess.SyncSingleUDF("uselsp", "yes", client.NonvisibleExtraPropertiesAsString);

			if (taxCheckBox.Checked)
			{
				client.Taxable = true;
				float taxRate;
				// `float.TryParse` without a provider uses the current culture, the same culture
				// that `DefaultTaxRate.ToString()` used to fill the field, so a default such as
				// 8.25 parses back in the same locale.
				if (!float.TryParse(taxRateET.Text, out taxRate))
				{
					dialogs.Add(this.DisplayDialog(GetString(Resource.String.error), "Invalid Tax Rate"));
					return;
				}
				client.TaxRate = taxRate;
			}  
			
			if (Config.NewClientCanHaveDiscount)
			{
				client.ExtraPropertiesAsString = DrameTia.DataAccess.SyncSingleUDF("allowDiscount", "1", client.ExtraPropertiesAsString);
			}

			// Only filled-in extra fields are stored, each under its raw configured name, for
			// example "TAX_ID" rather than the "Tax Id" label.
			foreach (var item in newRows)
			{
				if (!string.IsNullOrEmpty(item.Item2.Text))
					client.NonvisibleExtraPropertiesAsString = DrameTia.DataAccess.SyncSingleUDF(item.Item1, item.Item2.Text, client.NonvisibleExtraPropertiesAsString);
			}

			client.LicenceNumber = licenseText.Text;

			// A non-empty licence is kept both in `LicenceNumber` and as the "EIN #" property.
			if (!string.IsNullOrEmpty(client.LicenceNumber))
			{
				client.NonvisibleExtraPropertiesAsString = DrameTia.DataAccess.SyncSingleUDF("EIN #", client.LicenceNumber,
					client.NonvisibleExtraPropertiesAsString);
			}
			
			// Add the client to the clients list and persist the client to the DB
			Client.AddClient (client);
			Client.Save ();

			// Remove the activity from the stack to prevent the user going backwards on the stack
			ActivityState activityState = ActivityState.GetState(this.GetType().FullName);

			// Removing the entry stops a later visit from restoring this client's values into a
			// fresh form.
			if (activityState != null)
				ActivityState.RemoveState(activityState);

			// Call finish to remove the activity contents from the navigation stack
			Finish ();
		}

		/// <summary>
		/// Detaches the text and click handlers wired in `OnCreate`, disposes those views, the
		/// recorded dialogs and the generated extra-field inputs, then nulls the references.
		/// </summary>
		protected override void OnDestroy()
		{
			base.OnDestroy();
			if (saveButton != null)
			{
				saveButton.Click -= SaveButton_Click;
				saveButton.Dispose();
			}

			if (nameText != null)
			{
				nameText.AfterTextChanged -= UpdateStates;
				nameText.Dispose();
			}

			if (contactText != null)
			{
				contactText.AfterTextChanged -= UpdateStates;
				contactText.Dispose();
			}

			if (phoneText != null)
			{
				phoneText.AfterTextChanged -= UpdateStates;
				phoneText.Dispose();
			}

			if (address1Text != null)
			{
				address1Text.AfterTextChanged -= UpdateStates;
				address1Text.Dispose();
			}

			if (address2Text != null)
			{
				address2Text.AfterTextChanged -= UpdateStates;
				address2Text.Dispose();
			}

			if (cityText != null)
			{
				cityText.AfterTextChanged -= UpdateStates;
				cityText.Dispose();
			}

			if (stateText != null)
			{
				stateText.AfterTextChanged -= UpdateStates;
				stateText.Dispose();
			}

			if (zipText != null)
			{
				zipText.AfterTextChanged -= UpdateStates;
				zipText.Dispose();
			}

			if (licenseText != null)
			{
				licenseText.AfterTextChanged -= UpdateStates;
				licenseText.Dispose();
			}


			saveButton = null;
			nameText = null;
			contactText = null;
			phoneText = null;
			address1Text = null;
			address2Text = null;
			cityText = null;
			stateText = null;
			zipText = null;
			licenseText = null;

			foreach (var item in dialogs)
			{
                if (item != null)
                {
                    item.Dispose();
                }
			}
			dialogs.Clear();
			dialogs = null;

			foreach (var item in newRows)
			{
				if(item != null && item.Item2 != null)
                {
					item.Item2.Dispose();
                }
			}
			newRows.Clear();
			newRows = null;
			System.GC.Collect();
		}
	}
}
