/*
 * Lets the user enter one warranty value per unit of a single consignment order line and stores
 * them on that line. OnCreate finds the order and line from the intent extras and fills the
 * warranties array, either from a comma-separated list or with zeros. It also shows a time limit
 * taken from the client or the product. ChangeQty resizes the array when the quantity field
 * changes, and the nested adapter shows one button per entry and edits it through a dialog.
 * DoneButton_Click rejects zero entries, writes the list into the line's extra fields, saves the
 * order and returns to the consignment screen.
 */
using System;
using System.Linq;
using System.Text;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Locations;

using DrameTia;
using Java.Math;
using Android.Database;
using DrameTia.API;
using Android.Content.PM;
using System.IO;


using Android.Util;
using Plugin.Media;
using ZXing;
using ZXing.Common;
using ZXing.Mobile;
using Android.Graphics;
using MenuItem = Android.Widget.PopupMenu;
using View = Android.Views.View;

namespace CalbeRix
{
	[Activity (Label = "@string/consigmentAdjustment", MainLauncher = false, LaunchMode = LaunchMode.SingleTop)]			
	public class ConsAdjustmentActivity : ElmetroActivity
	{
		TextView productName;
		Button doneButton;
		EditText adjQty;
		ListView list;
		TextView time;
		DrameTia.Order order;
		OrderDetail detail;
		/// <summary>
		/// Matches warranties.Length once OnCreate has run and after each resize.
		/// </summary>
		int qty = 0;
		/// <summary>
		/// One value per unit. A zero means not yet entered, and Done refuses to save while any
		/// zero remains.
		/// </summary>
		int[] warranties;
		ListAdapter adapter;		

		protected override void OnCreate ( Bundle savedInstanceState )
		{			
			base.OnCreate ( savedInstanceState );
			SetContentView ( Resource.Layout.AdjQtyLayout );

			productName = FindViewById<TextView> ( Resource.Id.productNameTextView );
			doneButton = FindViewById<Button> ( Resource.Id.doneButton );
			adjQty = FindViewById<EditText> ( Resource.Id.adjustNumericUpDown );
			list = FindViewById<ListView> ( Resource.Id.adjListView );
			time = FindViewById<TextView> ( Resource.Id.toLoadCurrencyLabel );

			// "adjQty" sets the count only when "adjValue" is empty; otherwise the number of
			// listed values wins.
			int orderId = Intent.GetIntExtra ( "orderId", 0 );
			int detailId = Intent.GetIntExtra ( "detailId", 0 );
			qty = Intent.GetIntExtra ( "adjQty", 0 );
			string value = Intent.GetStringExtra ( "adjValue");

			// If the order or line is missing, the screen logs and leaves at once; GoBack then
			// adds no "lastDetail" extra because detail is still null.
			order = DrameTia.Order.Find ( orderId );
			if ( order == null )
			{
				Logger.CreateLog ( string.Format ( "ConsAdjustmentActivity Null Order with Id={0}", orderId ) );
				GoBack ();
				return;
			}

			detail = order.Details.FirstOrDefault ( x => x.OrderDetailId == detailId );
			if ( detail == null )
			{
				Logger.CreateLog ( string.Format ( "ConsAdjustmentActivity Null OrderDetail with Id={0}", detailId ) );
				GoBack ();
				return;
			}

			productName.Text = detail.Product.Name;

			if ( !string.IsNullOrEmpty ( value ) )
			{
				// For example "3,5,7" gives qty 3 and warranties [3,5,7].
				var warFields = value.Split ( new char[]{ ',' } );
				qty = warFields.Length;
				warranties = new int[qty];

				for ( int i = 0; i < qty; i++ )
					warranties [i] = int.Parse ( warFields [i] );
			}
			else
				warranties = new int[qty];

			// This label text is parsed later in UpdateWarranty as the upper limit for each value.
			if ( Config.WarrantyPerClient && !string.IsNullOrEmpty ( order.Client.NonvisibleExtraPropertiesAsString ) )
			{
				var field = order.GetWarrantyPerClient ( detail.Product );
				if ( field != null )
					time.Text = field.Item2;
			}
			else
			{				
				var field = detail.Product.NonVisibleExtraFields.FirstOrDefault ( x => x.Item1 == "time" );
				if ( field != null )
					time.Text = field.Item2;
			}

			adjQty.Text = qty.ToString ();
			// The handlers are attached after the text is set, so the initial assignment does not
			// run ChangeQty.
			adjQty.TextChanged += ChangeQty;
			doneButton.Click += DoneButton_Click;
			adapter = new ListAdapter ( this, warranties );
			list.Adapter = adapter;

			Intent.Dispose ();
		}


		private void DoneButton_Click ( object sender , EventArgs e )
		{
			// Every unit must have a non-zero value before anything is written.
			if ( adapter.Warranties.Any ( x => x == 0 ) )
			{
				this.DisplayDialog ( GetString ( Resource.String.errorTitle ), GetString ( Resource.String.adjWarranties ) );
				return;
			}


			string wars = "";
			int count = 0;

			// Joins the values with commas and none after the last, e.g. [4,6,2] becomes "4,6,2".
			foreach ( var item in adapter.Warranties )
			{
				wars += item.ToString ();

				if ( count < adapter.Count - 1 )
					wars += ",";
				count++;
			}

			detail.ExtraFields = DataAccess.SyncSingleUDF ( "adjustedQty", wars, detail.ExtraFields );

			// Only the first count of a line marks it set and counted and copies ConsignmentOld
			// into ConsignmentCount. The same flags are mirrored into extra fields when either
			// config option is on.
			if ( !detail.ConsignmentCounted )
			{
				detail.ConsignmentSet = true;
				detail.ConsignmentCounted = true;
				detail.ConsignmentCount = detail.ConsignmentOld;

				if ( Config.ParInConsignment || Config.ConsignmentBeta )
				{
					detail.ExtraFields = DataAccess.SyncSingleUDF ( "set", detail.ConsignmentSet ? "1" : "0", detail.ExtraFields );
					detail.ExtraFields = DataAccess.SyncSingleUDF ( "counted", detail.ConsignmentCounted ? "1" : "0", detail.ExtraFields );
					detail.ExtraFields = DataAccess.SyncSingleUDF ( "count", detail.ConsignmentCount.ToString (), detail.ExtraFields );
				}
			}

			order.Save ();
			GoBack ();
		}


		void ChangeQty ( object sender , Android.Text.TextChangedEventArgs e )
		{
			// A cleared field is ignored, so qty and the list stay as they were until a number is
			// typed.
			if ( string.IsNullOrEmpty ( adjQty.Text ) )
				return;

			int newQty = 0;

			try
			{
				newQty = int.Parse ( adjQty.Text );

				// Shrinking discards every entered value and starts again from zeros. If values
				// were edited, the user must confirm first, and "No" writes the old qty back into
				// the field.
				if ( newQty < qty )
				{
					if ( adapter.Changed )
					{
						this.DisplayDialog ( GetString ( Resource.String.atention ), GetString ( Resource.String.WarningChangeQty ), false, GetString ( Resource.String.yes ), GetString ( Resource.String.no ),
						( object o , DialogClickEventArgs i ) =>
						{
							qty = newQty;
							warranties = new int[qty];
							adapter = new ListAdapter ( this, warranties );
							list.Adapter = adapter;
						},
						( object o , DialogClickEventArgs i ) =>
						{
							// Writing the old qty back fires ChangeQty again with an equal value,
							// which takes the growth branch. That branch keeps the values but
							// marks the new adapter as changed.
							adjQty.Text = qty.ToString ();
						}
						);
					}
					else
					{
						qty = newQty;
						warranties = new int[qty];
						adapter = new ListAdapter ( this, warranties );
						list.Adapter = adapter;
					}
				}
				else
				{
					// Growing or keeping the count preserves the existing values at the front and
					// leaves new slots at zero, e.g. [5,8] with qty 4 becomes [5,8,0,0].
					qty = newQty;
					warranties = new int[newQty];

					for ( int i = 0; i < adapter.Warranties.Length; i++ )
						warranties [i] = adapter.Warranties [i];

					// Passing true means a later shrink asks for confirmation even if no button
					// was edited.
					adapter = new ListAdapter ( this, warranties, true );
					list.Adapter = adapter;
				}
			}			
			catch ( Exception )
			{
				this.DisplayDialog ( GetString ( Resource.String.errorTitle ), GetString ( Resource.String.invalidQty ) );
			}
		}

		private void GoBack ()
		{
			// Returns to the full or the plain consignment screen depending on config. Saved
			// states and activities above it are cleared, and the edited line's id is passed back.
			var gotoType = typeof ( ConsignmentActivity );
			if ( Config.UseFullConsignment )
				gotoType = typeof ( FullConsignmentActivity );

			var intent = new Intent ( this, gotoType );
			ActivityState.RemoveStatesUntilGetType ( gotoType.FullName );
			intent.AddFlags ( ActivityFlags.ClearTop );

			if ( detail != null )
				intent.PutExtra ( "lastDetail" , detail.OrderDetailId );

			StartActivity ( intent );
		}


		/// <summary>
		/// Disposes the view and adapter wrappers and nulls the fields, so later access finds null
		/// instead of disposed objects.
		/// </summary>
		protected override void OnDestroy ()
		{
			base.OnDestroy ();

			if ( productName != null )
				productName.Dispose ();
			productName = null;
			
			if ( doneButton != null )
				doneButton.Dispose ();
			doneButton = null;

			if ( adjQty != null )
				adjQty.Dispose ();
			adjQty = null;

			if ( list != null )
				list.Dispose ();
			list = null;

			if ( time != null )
				time.Dispose ();
			time = null;

			if ( adapter != null )
				adapter.Dispose ();
			adapter = null;

			GC.Collect ();
		}


		/// <summary>
		/// Holds the activity's array by reference, so dialog edits change the same array that Done
		/// reads through Warranties.
		/// </summary>
		private class ListAdapter : BaseAdapter
		{
			ConsAdjustmentActivity activity;
			
			public ListAdapter ( ConsAdjustmentActivity context, int[] ws, bool changed = false )
			{
				Warranties = ws;
				activity = context;
				Changed = changed;
			}

			public int[] Warranties { get; set; }
			public bool Changed { get; set; }

			public override int Count
			{
				get
				{
					return Warranties.Length;
				}
			}

			public override Java.Lang.Object GetItem ( int position )
			{
				return Warranties [position];
			}

			/// <summary>
			/// The id is the stored value, not the position, so equal values share an id.
			/// </summary>
			public override long GetItemId ( int position )
			{
				return Warranties [position];
			}

			public override View GetView ( int position, View convertView, ViewGroup parent )
			{
				bool newView = convertView == null;

				int templateId = Resource.Layout.AdjItemList;
					
				var view = convertView ?? activity.LayoutInflater.Inflate ( templateId, parent, false );
				var text = view.FindViewById<Button> ( Resource.Id.adjItemButton );
				text.Text = Warranties [position].ToString ();
				// The Tag is refreshed on every call because recycled views keep their click
				// handler but show a different position. The handler is attached only to freshly
				// inflated views so it is never added twice.
				text.Tag = position;

				if (newView)
					text.Click += UpdateWarranty;
					
				return view;
			}

			void UpdateWarranty ( object sender , EventArgs e )
			{
				int pos = ( int ) ( sender as Button ).Tag;

				Android.App.AlertDialog.Builder alert = new Android.App.AlertDialog.Builder ( activity );
				alert.SetTitle ( activity.GetString ( Resource.String.consigAdjUndash ) );

				EditText edit = new EditText ( activity );
				edit.Text = Warranties [pos].ToString ();
				edit.SetSelectAllOnFocus ( true );
				edit.InputType = Android.Text.InputTypes.ClassNumber;
				edit.RequestFocus ();

				alert.SetView ( edit );

				alert.SetPositiveButton ( activity.GetString ( Resource.String.update ) , ( sender1 , e1 ) =>
				{
					try
					{
						int val = int.Parse ( edit.Text );
						// Unless past-expiry adjustments are allowed, a value above the limit on
						// the time label is rejected. In per-client mode only the first
						// space-separated token is read, e.g. "12 months" gives 12. A label that
						// cannot be parsed ends in the invalid-input dialog.
						if ( !Config.AllowAdjPastExpDate )
						{
							int diff = 0;

							if ( !Config.WarrantyPerClient )
								diff = int.Parse ( activity.time.Text );
							else
							{
								string[] pastString = activity.time.Text.Split ( new char[]{ ' ' } );

								diff = int.Parse ( pastString [0] );
							}

							if ( val > diff )
							{
								activity.DisplayDialog ( activity.GetString ( Resource.String.errorTitle ), string.Format ( activity.GetString ( Resource.String.warningAdjPastExpDate ), diff ) );
								return;
							}
						}

						// Updates the shared array and the button directly instead of refreshing
						// the list. Setting Changed makes a later shrink ask for confirmation.
						Warranties [pos] = val;
						( sender as Button ).Text = edit.Text;
						Changed = true;
					}			
					catch
					{
						activity.DisplayDialog ( activity.GetString ( Resource.String.errorTitle ), activity.GetString ( Resource.String.InvalidInput ) );                
					}
				} );

				alert.SetNegativeButton ( activity.GetString ( Resource.String.cancel ) , ( sender1 , e1 ) =>
				{
				} );

                // The dialog closes only through its two buttons.
                alert.SetCancelable ( false );

				var dialog = alert.Create ();
				dialog.Show ();
				// Keeps the soft keyboard visible so the number can be typed at once.
				dialog.Window.SetSoftInputMode ( SoftInput.StateAlwaysVisible );
			}

			class T : Java.Lang.Object
			{
				public int Position { get; set; }
				public string Value { get; set; }

			}
		}
	}	    	
}
