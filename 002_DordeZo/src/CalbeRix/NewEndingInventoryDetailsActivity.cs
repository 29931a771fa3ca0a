/*
 * Shows the lot rows of one grouped cycle-count line for ending inventory, and lets the user add
 * lot rows and set each row's quantity. The static line must be set before the activity starts,
 * because OnCreate binds its Details list straight to the nested adapter. The add-row dialog and
 * the quantity dialog both change line.Details or its items in place, then call UpdateUI so the
 * ListView redraws. Back returns to NewEndingInventoryActivity and clears the activities above it.
 */
using System;
using System.Text;
using System.Linq;
using System.Collections.Generic;

using Android.App;
using Android.OS;
using Android.Views;
using Android.Content;
using Android.Widget;
using Android.Graphics;
using DrameTia;
using CalbeRix;
using ElmetroMigration;


namespace CalbeRix
{
	[IntentFilter(new [] { "elmetro.endinvdetails" }, Categories=new string[]{"android.intent.category.DEFAULT"})]
	[Activity (Label = "@string/endInventory", MainLauncher = false, LaunchMode = Android.Content.PM.LaunchMode.SingleInstance)]
	public class NewEndingInventoryDetailsActivity : ElmetroActivity
	{
		TextView productName;
		Button addRow;
		ListView listView;
		// Shared static state that the caller must assign before this activity is created, since
		// OnCreate reads it without a null check; every edit made here lands in this object's
		// Details list.
		public static CCGroupedTemplateLine line;

		ListAdapter adapter;

		protected override void OnCreate (Bundle savedInstanceState)
		{
			base.OnCreate (savedInstanceState);

			// Set our view from its layout resource.
			InitializeActivity ();

			productName.Text = line.Product.Name;


			adapter = new ListAdapter (this, line.Details);
			listView.Adapter = adapter;

			// Only lot-tracked products can get new rows; for other products the button stays
			// disabled.
			addRow.Enabled = line.Product.UseLot;
		}

		void InitializeActivity ()
		{
			SetContentView (Resource.Layout.NewEndingInventoryDetailsView);

			productName = FindViewById<TextView> (Resource.Id.productName);

			listView = FindViewById<ListView> (Resource.Id.listView);

			addRow = FindViewById<Button> (Resource.Id.addRow);
			addRow.Click += AddRow_Click;
		}

		void AddRow_Click (object sender, EventArgs e)
		{
			AlertDialog.Builder builder = new AlertDialog.Builder (this);
			builder.SetTitle (line.Product.Name);

			LayoutInflater inflater = LayoutInflater.From (this);
			View layout = inflater.Inflate (Resource.Layout.NewEndInvLinesDlgLayout, null);

			LinearLayout lotLayout = layout.FindViewById<LinearLayout> (Resource.Id.linearLayoutLot);
			lotLayout.Visibility = line.Product.UseLot ? ViewStates.Visible : ViewStates.Gone;
			var edit1 = layout.FindViewById<EditText> (Resource.Id.edittext1);
			edit1.SetSelectAllOnFocus (true);
			LinearLayout expLayout = layout.FindViewById<LinearLayout> (Resource.Id.linearLayoutExp);
			// The expiration section needs both lot tracking on the product and lot expiration
			// turned on in Config.
			expLayout.Visibility = line.Product.UseLot && Config.UseLotExpiration ? ViewStates.Visible : ViewStates.Gone;

			Button datePicker = layout.FindViewById<Button> (Resource.Id.datePicker);
			// The button's Tag holds the chosen expiration as ticks, and MinValue ticks mean no
			// date was picked yet; the OK handler tests for that value.
			datePicker.Tag = DateTime.MinValue.Ticks;

			datePicker.Click += DatePicker_Click;

			edit1.RequestFocus ();

			builder.SetView (layout);

			// Each failed check shows a message and returns, but the AlertDialog button has
			// already closed the dialog, so the user must tap Add again and retype the lot.
			builder.SetPositiveButton (GetString (Resource.String.ok), delegate (object sender1, DialogClickEventArgs e1) {
				if (string.IsNullOrEmpty(edit1.Text))
				{
					this.DisplayDialog (GetString (Resource.String.msgboxtitle), GetString (Resource.String.msgboxtitlelottextempty));
					return;
				}

				// Stored lots are lowercased when added, so the input is lowercased before
				// comparing; "AB1" and "ab1" count as the same lot.
				if (line.Details.FirstOrDefault(x => x.Lot == edit1.Text.ToLowerInvariant()) != null)
				{
					this.DisplayDialog (GetString (Resource.String.msgboxtitle), GetString (Resource.String.msgboxtitlelotalreadyinperhiss));
					return;
				}

				string lot = edit1.Text.ToLowerInvariant();
				var exp = new DateTime ((long)datePicker.Tag);

				// An expiration is required only when Config.UseLotExpiration is on; otherwise exp
				// stays DateTime.MinValue and is stored that way.
				if (exp == DateTime.MinValue && Config.UseLotExpiration) {
					this.DisplayDialog (GetString (Resource.String.msgboxtitle), "You must enter an expiration date");
					return;
				}

					
				// The new item gets no quantity or UoM here, so its row shows "+" until a quantity
				// is entered.
				CycleCountItem item = new CycleCountItem 
				{
					Product = line.Product,
					Lot = lot, 
					Expiration = exp
				};

				line.Details.Add (item);
				UpdateUI ();
			});

			builder.SetNegativeButton (GetString (Resource.String.cancel), delegate(object sender1, DialogClickEventArgs e1) {
			});

			builder.SetCancelable (false);

			AlertDialog dlg = builder.Create();
			dlg.Show();
			// Forces the soft keyboard open so the focused lot field can be typed into right away.
			dlg.Window.SetSoftInputMode (SoftInput.StateVisible);
		}

		void DatePicker_Click (object sender, EventArgs e)
		{
			var datePicker = (sender as Button);
			var date = new DateTime ((long)datePicker.Tag);

			var fragment = new DatePickerDialogFragment (this, date);

			// The fragment passes the picked DateTime as sender; writing it back to both Text and
			// Tag makes the next open start from that date and lets the OK handler read it.
			fragment.DateSet += (object sender1, EventArgs e1) => {
				var newDate = (DateTime)sender1;

				datePicker.Text = newDate.ToShortDateString ();
				datePicker.Tag = newDate.Ticks;
			};

			fragment.Show (this.FragmentManager, null);
		}

		void UpdateUI ()
		{
			// Lines already refers to line.Details, so this assignment only matters if the list
			// object is swapped; NotifyDataSetChanged is what redraws the rows.
			adapter.Lines = line.Details;

			adapter.NotifyDataSetChanged ();
		}

		public override bool OnKeyDown (Keycode keyCode, KeyEvent e)
		{
			if (keyCode == Keycode.Back) {
				Intent mIntent = new Intent (this, typeof(NewEndingInventoryActivity));


				// Trims the saved activity states back to NewEndingInventoryActivity before
				// ClearTop brings it to the front; the key still goes to base.OnKeyDown
				// afterwards.
				ActivityState.RemoveStatesUntilGetType (typeof(NewEndingInventoryActivity).FullName);
				mIntent.AddFlags (ActivityFlags.ClearTop);
				this.StartActivity (mIntent);
			}
		

			return base.OnKeyDown (keyCode, e);
		}

		class ListAdapter : BaseAdapter
		{
			public List<CycleCountItem> Lines { get; set; }

			NewEndingInventoryDetailsActivity activity;

			public ListAdapter (NewEndingInventoryDetailsActivity context, List<CycleCountItem> list)
			{
				this.Lines = list;

				activity = context;
			}

			public override int Count
			{
				get { return Lines.Count; }
			}

			/// <summary>
			/// Rows never go through GetItem; GetView reads items straight from Lines by position.
			/// </summary>
			public override Java.Lang.Object GetItem (int position)
			{
				return null;
			}

			public override long GetItemId (int position)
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

			public override int GetItemViewType (int position)
			{
				return 0;
			}

			public override View GetView (int position, View convertView, ViewGroup parent)
			{
				var createNew = convertView == null;

				int resource = Resource.Layout.NewEndingInentoryDetailsRowLayout;

				var view = convertView ?? activity.LayoutInflater.Inflate(resource, parent, false);

				var productName = view.FindViewById<TextView>(Resource.Id.productName);
				var line = Lines [position];

				var qtyButton = view.FindViewById<Button> (Resource.Id.qtyButton);
				var textViewUOm = view.FindViewById<TextView> (Resource.Id.textViewUom);
				var textViewLot = view.FindViewById<TextView>(Resource.Id.textViewLot);

				productName.Text = line.Product.Name;
				textViewLot.Visibility = !string.IsNullOrEmpty(line.Lot) ? ViewStates.Visible : ViewStates.Gone;
				textViewLot.Text = activity.GetString (Resource.String.lot) + line.Lot;

				textViewUOm.Visibility = line.UoM != null ? ViewStates.Visible : ViewStates.Gone;
				textViewUOm.Text = activity.GetString (Resource.String.UoM) + (line.UoM != null ? line.UoM.Name : "");

				qtyButton.Tag = line;
				// A zero quantity shows "+" as a prompt to enter a count.
				qtyButton.Text = line.Qty != 0 ? line.Qty.ToString () : "+";

				// The handler is attached only to newly inflated views, because recycled views
				// already carry it; since it reads the item from the button's Tag, which is reset
				// on every bind, it always acts on the row shown.
				if (createNew) {
					qtyButton.Click += QtyButton_Click;
				}


				return view;
			}

			void QtyButton_Click(object sender, EventArgs e)
			{
				Button button = sender as Button;
				var line = button.Tag as CycleCountItem;

				AlertDialog.Builder builder = new AlertDialog.Builder (activity);
				builder.SetTitle (line.Product.Name);

				LayoutInflater inflater = LayoutInflater.From (activity);
				View layout = inflater.Inflate (Resource.Layout.QtyFocusedLayout, null);

				TextView t = layout.FindViewById<TextView> (Resource.Id.qtytext);
				EditText edit1 = layout.FindViewById<EditText> (Resource.Id.edittext1);
				edit1.InputType = global::Android.Text.InputTypes.ClassNumber | global::Android.Text.InputTypes.NumberFlagDecimal;
				// The prefill is formatted in the current culture, which float.TryParse also uses
				// below, so an existing value parses back unchanged.
				edit1.Text = line.Qty != 0 ? line.Qty.ToString (System.Globalization.CultureInfo.CurrentCulture) : "";
				// The label switches to weight wording only when the product is both sold and
				// inventoried by weight.
				if (line.Product.SoldByWeight && line.Product.InventoryByWeight)
				{
					t.Text = activity.GetString(Resource.String.newWeight);
				}

				LinearLayout layoutLot =	layout.FindViewById<LinearLayout> (Resource.Id.linearLayoutFourth); 
				LinearLayout layout55 = layout.FindViewById<LinearLayout> (Resource.Id.linearLayout55);
				// The shared quantity layout also has lot, PO, reason and UoM sections; all are
				// hidden, leaving only the quantity field.
				layoutLot.Visibility = ViewStates.Gone;
				layout55.Visibility = ViewStates.Gone;

				LinearLayout layoutPO = layout.FindViewById<LinearLayout> (Resource.Id.linearLayoutThird);
				Button poButton = layout.FindViewById<Button> (Resource.Id.poButton);
				layoutPO.Visibility = ViewStates.Gone;

				EditText editReason = layout.FindViewById<EditText> (Resource.Id.edittext2);
				editReason.Visibility = ViewStates.Gone;

				LinearLayout layout44 = layout.FindViewById<LinearLayout> (Resource.Id.linearLayout44);
				layout44.Visibility = ViewStates.Gone;

				LinearLayout layoutUoM = layout.FindViewById<LinearLayout> (Resource.Id.linearLayoutSeventh);
				layoutUoM.Visibility = ViewStates.Gone;

				edit1.SetSelectAllOnFocus (true);
				edit1.RequestFocus ();

				builder.SetView (layout);

				builder.SetPositiveButton (activity.GetString (Resource.String.ok), delegate (object sender1, DialogClickEventArgs e1) {
					// Empty input stores 0, which clears the quantity and brings back "+";
					// unparseable input returns without changing anything; "2.5" under a
					// dot-decimal culture stores 2.5.
					float qty = 0;
					if (!string.IsNullOrEmpty (edit1.Text) && !float.TryParse (edit1.Text, out qty))
						return;

					line.Qty = qty;

					activity.UpdateUI ();
				});

				builder.SetNegativeButton (activity.GetString (Resource.String.cancel), delegate(object sender1, DialogClickEventArgs e1) {
				});

				builder.SetCancelable (false);

				AlertDialog dlg = builder.Create();
				dlg.Show();
				dlg.Window.SetSoftInputMode (SoftInput.StateVisible);
			}
		}
	}
}
