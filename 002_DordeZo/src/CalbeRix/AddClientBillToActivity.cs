/*
 * Android screen for editing a bill-to address: it is prefilled from the launching intent and
 * hands the result back to the caller as one pipe-joined string. OnCreate reads the ship-to and
 * bill-to parts from the intent extras into fields, fills the edit boxes with the bill-to parts,
 * and wires the buttons and checkbox. The checkbox swaps the boxes between the stored ship-to and
 * bill-to values, so text typed before toggling is replaced. Save packs the five boxes into a
 * result extra, and Cancel returns a canceled result.
 */
using System;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Support.V4.Widget;
using Android.Views;
using Android.Widget;

namespace CalbeRix
{
    /// <summary>
    /// With SingleTop, a relaunch while this screen is on top reuses the instance, and OnCreate
    /// does not run again to reread the extras.
    /// </summary>
    [Activity(Label = "@string/addClientBill", MainLauncher = false, LaunchMode = LaunchMode.SingleTop)]
    [IntentFilter(new[] { "elmetro.inventorySummry" }, Categories = new[] { "android.intent.category.DEFAULT" })]
    public class AddClientBillToActivity : ElmetroActivity
    {
        // Extra keys for the ship-to parts. Values are read with Get(...).ToString(), so an extra
        // of any type is accepted as its string form.
        const string address1TextIntent = "address1";
        const string address2TextIntent = "address2";
        const string cityTextIntent = "city";
        const string stateTextIntent = "state";
        const string zipTextIntent = "zipcode";
        // Extra keys for the bill-to parts. These values both prefill the boxes and are restored
        // when the checkbox is unchecked.
        const string billtoaddress1intent = "billtoaddress1";
        const string billtoaddress2intent = "billtoaddress2";
        const string billtocityintent = "billtocity";
        const string billtostateintent = "billtostate";
        const string billtozipcodeintent = "billtozipcode";

        CheckBox checkbox;
        EditText address1, address2, city, state, zipcode;
        Button btnSave, btnCancel;
        // A ship-to or bill-to field stays null when its extra is absent, and the checkbox handler
        // then assigns that null to the box.
        string ShipToAddress1;
        string ShipToAddress2;
        string ShipToCity;
        string ShipToState;
        string ShipToZipCode;
        string BilltoAddress1;
        string BilltoAddress2;
        string BilltoCity;
        string BilltoState;
        string BilltoZipCode;
        string BillToAddress;
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.addclientbillto);

            checkbox = FindViewById<CheckBox>(Resource.Id.checkbox);
            address1 = FindViewById<EditText>(Resource.Id.etAddress1);
            address2 = FindViewById<EditText>(Resource.Id.etAddress2);
            city = FindViewById<EditText>(Resource.Id.etCity);
            state = FindViewById<EditText>(Resource.Id.etState);
            zipcode = FindViewById<EditText>(Resource.Id.etzipcode);
            btnSave = FindViewById<Button>(Resource.Id.save);
            btnCancel = FindViewById<Button>(Resource.Id.btnCancel);

            btnSave.Click += BtnSave_Click;
            btnCancel.Click += BtnCancel_Click;
            checkbox.Click += Checkbox_Click;

            // Each key is checked on its own, so a missing extra leaves only that one field null.
            if (Intent.Extras != null && Intent.Extras.Get(address1TextIntent) != null)
            {
                ShipToAddress1 = Intent.Extras.Get(address1TextIntent).ToString();
            }
            if (Intent.Extras != null && Intent.Extras.Get(address2TextIntent) != null)
            {
                ShipToAddress2 = Intent.Extras.Get(address2TextIntent).ToString();
            }
            if (Intent.Extras != null && Intent.Extras.Get(cityTextIntent) != null)
            {
                ShipToCity = Intent.Extras.Get(cityTextIntent).ToString();
            }
            if (Intent.Extras != null && Intent.Extras.Get(stateTextIntent) != null)
            {
                ShipToState = Intent.Extras.Get(stateTextIntent).ToString();
            }
            if (Intent.Extras != null && Intent.Extras.Get(zipTextIntent) != null)
            {
                ShipToZipCode = Intent.Extras.Get(zipTextIntent).ToString();
            }

            if (Intent.Extras != null && Intent.Extras.Get(billtoaddress1intent) != null)
            {
                BilltoAddress1 = Intent.Extras.Get(billtoaddress1intent).ToString();
            }
            if (Intent.Extras != null && Intent.Extras.Get(billtoaddress2intent) != null)
            {
                BilltoAddress2 = Intent.Extras.Get(billtoaddress2intent).ToString();
            }
            if (Intent.Extras != null && Intent.Extras.Get(billtocityintent) != null)
            {
                BilltoCity = Intent.Extras.Get(billtocityintent).ToString();
            }
            if (Intent.Extras != null && Intent.Extras.Get(billtostateintent) != null)
            {
                BilltoState = Intent.Extras.Get(billtostateintent).ToString();
            }
            if (Intent.Extras != null && Intent.Extras.Get(billtozipcodeintent) != null)
            {
                BilltoZipCode = Intent.Extras.Get(billtozipcodeintent).ToString();
            }

            // Only non-empty bill-to values overwrite a box, so a missing part keeps whatever the
            // layout supplies.
            if (!String.IsNullOrEmpty(BilltoAddress1))
            {
                address1.Text = BilltoAddress1;
            }
            if (!String.IsNullOrEmpty(BilltoAddress2))
            {
                address2.Text = BilltoAddress2;
            }
            if (!String.IsNullOrEmpty(BilltoCity))
            {
                city.Text = BilltoCity;
            }
            if (!String.IsNullOrEmpty(BilltoState))
            {
                state.Text = BilltoState;
            }
            if (!String.IsNullOrEmpty(BilltoZipCode))
            {
                zipcode.Text = BilltoZipCode;
            }
        }

        private void Checkbox_Click(object sender, EventArgs e)
        {
            // Checked already holds the new state when Click fires. Unchecking restores the
            // bill-to values from the intent, not the text the user typed.
            if (checkbox.Checked)
            {
                address1.Text = ShipToAddress1;
                address2.Text = ShipToAddress2;
                city.Text = ShipToCity;
                state.Text = ShipToState;
                zipcode.Text = ShipToZipCode;
            }
            else
            {
                address1.Text = BilltoAddress1;
                address2.Text = BilltoAddress2;
                city.Text = BilltoCity;
                state.Text = BilltoState;
                zipcode.Text = BilltoZipCode;
            }
        }

        private void BtnCancel_Click(object sender, EventArgs e)
        {
            Intent intent = new Intent();
            // The empty intent carries no BillToAddress extra, so the caller gets no address on
            // cancel.
            SetResult(Result.Canceled, intent);
            Finish();
        }

        private void BtnSave_Click(object sender, EventArgs e)
        {
            // Empty parts keep their slot, so positions stay fixed. For example, "12 Main St", "",
            // "Reno", "NV", "89501" becomes "12 Main St||Reno|NV|89501". A "|" typed into a box
            // would add an extra part when the string is split.
            BillToAddress = address1.Text + "|" + address2.Text + "|" + city.Text + "|" + state.Text + "|" + zipcode.Text;

            Intent intent = new Intent();
            // The caller reads the result under this exact key.
            intent.PutExtra("BillToAddress", BillToAddress);
            SetResult(Result.Ok, intent);
            Finish();
        }
    }
}
