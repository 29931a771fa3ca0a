/*
 * Shows one order line as a checklist, with one row per unit, and lets the user mark units
 * delivered by scanning QR codes of the form "detailId|unitIndex". The checklist is the
 * qtyDelivered array, where 1 means checked. It is seeded from the detail's DeliveryQty or from a
 * comma-separated snapshot in the intent. The same array instance is handed to CheckAdapter, so
 * changes from scans and checkboxes show in the list. Every change rewrites the snapshot in this
 * activity's saved ActivityState. Save copies the flags into the detail, recomputes the delivered
 * quantity, adjusts inventory and saves the order, then returns to order details.
 */
using System;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using DrameTia;
using static DrameTia.DataAccess;
using ElmeTro.Assist;
using Android.Content.PM;
using ElmeTro.Assist;

namespace CalbeRix
{
	[Activity(Label = "Delivery Checking", LaunchMode = LaunchMode.SingleTask, MainLauncher = false)]
	public class DeliveryCheckingActivity : ElmetroScannerActivity
	{
		#region Fields

		/// <summary>
		/// These keys name both the intent extras and the entries in the saved ActivityState
		/// dictionary.
		/// </summary>
		const string orderIdIntent = "orderId";
        const string detailIdIntent = "detailId";
        const string delivValuesIntent = "delivValuesIntent";

		Order order;
		OrderDetail detail;

		Button prodDetButton;
		Button saveButton;

		TextView prodName;
		TextView qtyOrdered;
		TextView delivered;

		ListView listview;

		/// <summary>
		/// One flag per unit: index i is the unit shown and scanned as i + 1.
		/// </summary>
		int[] qtyDelivered;

		CheckAdapter adapter;

		#endregion

		#region Lifecycle
		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);

			InitializeActivity();

			// A missing extra leaves the id at 0.
			int orderId = 0;
			if (Intent.Extras != null && Intent.Extras.Get(orderIdIntent) != null)
				orderId = Convert.ToInt32(Intent.Extras.Get(orderIdIntent).ToString());

			int detId = 0;
			if (Intent.Extras != null && Intent.Extras.Get(detailIdIntent) != null)
				detId = Convert.ToInt32(Intent.Extras.Get(detailIdIntent).ToString());

			order = Order.Find(orderId);

			// Returning early leaves order or detail null; OnStart checks for that before using
			// them.
			if (order == null)
			{
				string message = "Not found order in Delivery Checking";
				Logger.CreateLog(message);
				GoBackToMainActivity();
				return;
			}

			detail = order.Details.FirstOrDefault(x => x.OrderDetailId == detId);

			if (detail == null)
			{
				string message = "Not found orderDetail in Delivery Checking";
				Logger.CreateLog(message);
				GoBackToTemplate();
				return;
			}

			string delivValuesStr = string.Empty;
			if (Intent.Extras != null && Intent.Extras.Get(delivValuesIntent) != null)
				delivValuesStr = Intent.Extras.Get(delivValuesIntent).ToString();

            // A snapshot passed in the intent wins over the stored flags, so unsaved progress
            // comes back. For example, "1,0,1" gives [1,0,1]. Otherwise the flags are copied, so
            // the detail is untouched until Save.
            if (string.IsNullOrEmpty(delivValuesStr))
			{
				qtyDelivered = new int[detail.DeliveryQty.Length];
				Array.Copy(detail.DeliveryQty, qtyDelivered, detail.DeliveryQty.Length);
			}
			else
			{
				var delSplit = delivValuesStr.Split(',');
				qtyDelivered = new int[delSplit.Length];
				for (int i = 0; i < delSplit.Length; i++)
					qtyDelivered[i] = Convert.ToInt32(delSplit[i]);
			}

			prodName.Text = detail.Product.Name;
            qtyOrdered.Text = GetString(Resource.String.ordeline_ord) + detail.Ordered.ToString();
            delivered.Text = GetString(Resource.String.delivered_delivered) + detail.Qty.ToString();

			adapter = new CheckAdapter(this, qtyDelivered);
			listview.Adapter = adapter;
		}

		void InitializeActivity()
		{
			SetContentView(Resource.Layout.DeliveryCheckingActivity);

			this.prodDetButton = this.FindViewById<Button>(Resource.Id.prodDetButton);
			this.prodDetButton.Click += ProdDetButton_Click;

			this.saveButton = this.FindViewById<Button>(Resource.Id.saveButton);
			this.saveButton.Click += SaveButton_Click;

			this.prodName = this.FindViewById<TextView>(Resource.Id.prodName);
			this.qtyOrdered = this.FindViewById<TextView>(Resource.Id.qtyOrdered);
			this.delivered = this.FindViewById<TextView>(Resource.Id.delivered);

			this.listview = this.FindViewById<ListView>(Resource.Id.listView1);
		}

		/// <summary>
		/// Drops the saved states down to the order-details activity and clears the stack above it.
		/// It reopens that activity on this order and passes the current line as "lastDetail".
		/// </summary>
		void GoBackToTemplate()
		{
			Intent viewOrderIntent;
			var type = ActivityProvider.CreateActivity("OrderDetailsActivity").GetType();
			viewOrderIntent = new Intent(this, type);
			ActivityState.RemoveStatesUntilGetType(type.FullName);
			viewOrderIntent.AddFlags(ActivityFlags.ClearTop);
			viewOrderIntent.PutExtra(orderIdIntent, order.OrderId);
			if (detail != null)
				viewOrderIntent.PutExtra("lastDetail", detail.OrderDetailId);
			this.StartActivity(viewOrderIntent);
		}

		/// <summary>
		/// Joins the flags with commas, so [1,0,1] gives "1,0,1". An empty array gives an empty
		/// string, which OnCreate reads as having no snapshot.
		/// </summary>
		string Serialize()
		{
			string sS = string.Empty;

			for (int i = 0; i < qtyDelivered.Length; i++)
			{
				if (!string.IsNullOrEmpty(sS))
					sS += ",";
				sS += qtyDelivered[i].ToString();
			}
			return sS;
		}

		/// <summary>
		/// Recomputes only the on-screen total and the stored snapshot; the detail itself is not
		/// changed here.
		/// </summary>
		void SaveState()
		{
			float delivered = 0;
			for (int i = 0; i < qtyDelivered.Length; i++)
			{
                if (qtyDelivered[i] == 1)
                {
                    // Each checked unit counts 1, except the last unit when Ordered has a
                    // fractional part; then that unit counts only the fraction. With Ordered 2.5
                    // and three checked units, the total is 1 + 1 + 0.5 = 2.5.
                    if (qtyDelivered.Length - 1 == i && detail.Ordered % 1 > 0)
                    {
                        float mod = detail.Ordered - (int)detail.Ordered;
                        delivered += mod;
                    }
                    else
                        delivered += 1;
                }
			}

            this.delivered.Text = GetString(Resource.String.delivered_delivered) + delivered.ToString();

			var state = ActivityState.GetState(this.GetType().FullName);
			if (state != null)
			{
				// The snapshot is written only if OnStart has already registered a state for this
				// activity.
				state.State[delivValuesIntent] = Serialize();
				ActivityState.Save();
			}
		}

		void Save()
		{
			// Copies as many flags as the detail's own array holds.
			Array.Copy(qtyDelivered, detail.DeliveryQty, detail.DeliveryQty.Length);

			float delivered = 0;
            for (int i = 0; i < qtyDelivered.Length; i++)
            {
                if (qtyDelivered[i] == 1)
                {
                    if (qtyDelivered.Length - 1 == i && detail.Ordered % 1 > 0)
                    {
                        float mod = detail.Ordered - (int)detail.Ordered;
                        delivered += mod;
                    }
                    else
                        delivered += 1;
                }
            }
            

			// UpdateInventory is called with 1 on the old Qty and with -1 on the new one, so both
			// quantities pass through it with opposite signs.
			order.UpdateInventory(detail, 1);
			detail.Qty = delivered;
			order.UpdateInventory(detail, -1);
			// With the example above, the comment reads "Delivered 2.5 of 2.5".
			detail.Comments = "Delivered " + delivered.ToString() + " of " + detail.Ordered;
			order.Save();

			GoBackToTemplate();
		}
		#endregion

		#region Activity Override	
		protected override void OnStart()
		{
			base.OnStart();

			// OnCreate may have bailed out and navigated away; there is then nothing to record.
			if (order == null || detail == null)
				return;

			// The state is registered only once, so later starts keep the snapshot that scans have
			// updated since.
			var state = ActivityState.GetState(this.GetType().FullName);
			if (state == null)
			{
				state = new ActivityState();
				state.ActivityType = this.GetType().FullName;
				state.State[orderIdIntent] = order.OrderId.ToString();
				state.State[detailIdIntent] = detail.OrderDetailId.ToString();
				state.State[delivValuesIntent] = Serialize();

				ActivityState.AddState(state);
			}
		}

		public override void OnDecodeData(object sender, EventArgs e)
		{
			
		}

		public override void OnDecodeDataQR(object sender, EventArgs e)
		{
			// The scanner is marked busy here. Every exit below releases it, either directly or
			// from a dialog button, so scanning resumes only after the user answers.
			RunOnUiThread(() =>
				{
					SetScannerWorking();

					string decodeValue = sender is BarcodeDecoder ? ((BarcodeDecoder)sender).Data : string.Empty;
					if (order == null)
					{
						Logger.CreateLog("Null Order. Scanned data = " + decodeValue);

						TrackError(new Exception("Null Order. Scanned data = " + decodeValue));

						ReleaseScanner();
						return;
					}

					if (order.Locked())
					{
						this.DisplayDialog(this.GetString(Resource.String.error_title), this.GetString(Resource.String.posted), (object sender2, DialogClickEventArgs e2) => { ReleaseScanner(); });
						return;
					}

					// Parts that fail to parse become 0. For example, "57|3" targets detail 57,
					// unit 3, which is qtyDelivered[2].
					string[] split = decodeValue.Split('|');
					int detailId = 0;
					int.TryParse(split[0], out detailId);
					int prodIndex = 0;
					int.TryParse(split.Length > 1 ? split[1] : string.Empty, out prodIndex);

					if (detailId != detail.Id)
					{
						this.DisplayDialog(this.GetString(Resource.String.wrong_product), this.GetString(Resource.String.scannedproductnotfound), (object sender2, DialogClickEventArgs e2) => { ReleaseScanner(); });
						return;
					}

					// The unit index counts from 1. An index of 0 or past the end throws, and that
					// case is reported with the same repeated-scan message.
					try
					{
						if (qtyDelivered[prodIndex - 1] == 1)
						{
							this.DisplayDialog(this.GetString(Resource.String.error_title), this.GetString(Resource.String.repeatedscan), (object sender2, DialogClickEventArgs e2) => { ReleaseScanner(); });
							return;
						}
					}
					catch
					{
						this.DisplayDialog(this.GetString(Resource.String.error_title), this.GetString(Resource.String.repeatedscan), (object sender2, DialogClickEventArgs e2) => { ReleaseScanner(); });
						return;
					}

					qtyDelivered[prodIndex - 1] = 1;
					SaveState();
					adapter.NotifyDataSetChanged();

					ReleaseScanner();
				});
		}

		public override bool OnKeyDown(Keycode keyCode, KeyEvent e)
		{
			// Compares the working flags with the detail's stored flags to decide whether there is
			// anything to lose.
			if (keyCode == Keycode.Back)
			{
				bool changes = false;
				for (int i = 0; i < qtyDelivered.Length; i++)
				{
					if (qtyDelivered[i] != detail.DeliveryQty[i])
					{
						changes = true;
						break;
					}
				}

				if (!changes)
				{
					var state = ActivityState.GetState(this.GetType().FullName);
					if (state != null)
						ActivityState.RemoveState(state);

					this.Finish();
					return true;
				}

				// Save goes through Save, which navigates to order details. Discard drops the
				// saved state and closes. In both cases the key is consumed.
				this.DisplayDialog(this.GetString(Resource.String.error_title), this.GetString(Resource.String.delivchng), false, this.GetString(Resource.String.SAVE), this.GetString(Resource.String.DISCARD), (object sender, DialogClickEventArgs e2) => { Save(); }, (object sender, DialogClickEventArgs e2) =>
					{
						var state = ActivityState.GetState(this.GetType().FullName);
						if (state != null)
							ActivityState.RemoveState(state);

						this.Finish();
					});
				return true;
			}

			return base.OnKeyDown(keyCode, e);
		}

		void SaveButton_Click (object sender, EventArgs e)
		{
			// If any unit is unchecked, the user must confirm. The second button does nothing, so
			// the user stays on this screen.
			if (qtyDelivered.Any(x => x == 0))
			{
				this.DisplayDialog(this.GetString(Resource.String.wrong_product), "There are product that have not been checked yet. Do you want to continue?", false, this.GetString(Resource.String.SAVE), this.GetString(Resource.String.DISCARD), (object sender2, DialogClickEventArgs e2) => { Save(); }, (object sender2, DialogClickEventArgs e2) => { });
			}
			else
				Save();
		}

		void ProdDetButton_Click(object sender, EventArgs e)
		{
			RecordGAEvent("View product details button");
			using (var intent = new Intent(this, typeof(ProductDetailsActivity)))
			{
				intent.PutExtra("clientId", order.Client.ClientId);
				intent.PutExtra("productId", detail.Product.ProductId);
				this.StartActivity(intent);
			}
		}
		#endregion

		/// <summary>
		/// Renders the activity's flag array, which it shares rather than copies, so a change made
		/// in either place shows in the other.
		/// </summary>
		class CheckAdapter : BaseAdapter
		{
			DeliveryCheckingActivity activity;
			int[] qtyDelivered;
			public CheckAdapter(DeliveryCheckingActivity deliveryCheckingActivity, int[] qtyDelivered)
			{
				this.activity = deliveryCheckingActivity;
				this.qtyDelivered = qtyDelivered;
			}

			public override int Count
			{
				get 
				{
					return this.qtyDelivered.Length;
				}
			}

			public override Java.Lang.Object GetItem(int position)
			{
				return qtyDelivered[position];
			}

			public override long GetItemId(int position)
			{
				return this.qtyDelivered[position];
			}

			public override View GetView(int position, View convertView, ViewGroup parent)
			{
				// The click handler is attached only to freshly inflated rows, since recycled
				// views already have it. Tag is reset on every bind, so the handler reads the
				// row's current position.
				bool add = convertView == null;

				View view = convertView ?? activity.LayoutInflater.Inflate(Resource.Layout.DeliveryCheckingRow, parent, false);

                TextView who = view.FindViewById<TextView>(Resource.Id.textView1);
				CheckBox check = view.FindViewById<CheckBox>(Resource.Id.checkBox1);



                // The row title gets the unit's 1-based position and the total, such as "3" and
                // "5".
                who.Text = string.Format(activity.GetString(Resource.String.delivery_row_title), (position + 1).ToString(), qtyDelivered.Length.ToString());

				check.Checked = qtyDelivered[position] == 1;
				check.Tag = position;
				if (add)
				{
					check.Click += CheckB_Click;
				}                

				return view;
			}

			/// <summary>
			/// The checkbox has already toggled when Click runs, so Checked is the new state.
			/// </summary>
			void CheckB_Click(object sender, EventArgs e)
			{
				CheckBox cb = sender as CheckBox;
				int position = (int)cb.Tag;

				// Unchecking a scanned unit needs confirmation. Save clears the flag and stores
				// the snapshot; Discard puts the check back.
				if (!cb.Checked)
				{
					this.activity.DisplayDialog(this.activity.GetString(Resource.String.error_title), this.activity.GetString(Resource.String.uncheckneg), 
						false, this.activity.GetString(Resource.String.SAVE), this.activity.GetString(Resource.String.DISCARD), 
						(object sender2, DialogClickEventArgs e2) => { qtyDelivered[position] = 0; activity.SaveState(); cb.Checked = qtyDelivered[position] == 1; },
						(object sender2, DialogClickEventArgs e2) => { cb.Checked = qtyDelivered[position] == 1; });
				}
				else
				{
					// Units cannot be checked by hand, only by scanning, so the box is reset to
					// the stored flag.
					this.activity.DisplayDialog(this.activity.GetString(Resource.String.error_title), this.activity.GetString(Resource.String.uncheckpos));
					cb.Checked = qtyDelivered[position] == 1;
				}
			}
		}



	}
}
