/*
 * Shows and edits one client's asset tracking lines (stays, ins, outs) for the client id passed in
 * the "clientId" intent extra. OnCreate looks up the client, works out the crates the client's
 * delivery orders need when crate mode is on, and calls Refresh, which builds the list through
 * CreateList and binds it to the nested adapter. Each row's stays, ins and outs buttons open a
 * numeric dialog that writes into the shared AssetTracking object and calls Refresh(true, false)
 * to save and redraw. The product and search buttons open AssetProductListActivity, and its return
 * arrives through OnNewIntent, which rebuilds the list and scrolls to the chosen product. Back
 * runs the exit checks, writes Ins minus Outs into the delivery order in crate mode, and clears
 * the saved ActivityState.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Text;
using Android.Views;
using Android.Widget;
using DrameTia;
using Console = System.Console;
using ListView = Android.Widget.ListView;
using Object = Java.Lang.Object;
using String = System.String;
using View = Android.Views.View;


namespace CalbeRix
{
	/// <summary>
	/// SingleInstance makes a later StartActivity aimed at this activity reuse the running
	/// instance, so returns from the product list arrive through OnNewIntent rather than OnCreate.
	/// </summary>
	[Activity(Label = "@string/assetTracking", MainLauncher = false, LaunchMode =  Android.Content.PM.LaunchMode.SingleInstance)]
	[IntentFilter(new[] { "elmetro.assetTracking" }, Categories = new[] { "android.intent.category.DEFAULT" })]
	public class AssetTrackingActivity : ElmetroActivity
	{
		// Lines for the current client. They are the same objects held in AssetTracking.List, so
		// edits made through the adapter change the global entries too.
		List<AssetTracking> list = new List<AssetTracking>();

		Button productButton, searchButton, doneButton;
		TextView clientNameTV, dateTV, linesTV, totalCostTV;
		ListView listview;

		// Created only by Refresh when createList is true. Refresh(…, false) and
		// SetViewToCurrentProduct expect it to exist already.
		AssetTrackingAdapter adapter;

		Client client = null;

		// Set once when the activity is created and used as DateVisit for every line that
		// CreateList creates.
		DateTime lastVisit = DateTime.Now;
		int lastProductId = -1;
		// Index of the highlighted row, or -1 for none. GetView reads it to pick the background
		// colour.
		int currentPosition = -1;
		// Stays 0 unless crate mode is on. In crate mode it is the minimum that Ins may take.
		double amountInCrates = 0;

		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);

			InitializeActivity();

			// When the extra is missing the lookup runs with id 0. A null client logs, returns to
			// the main activity and stops before any list is built.
			int clientId = 0;
			if (Intent.Extras != null && Intent.Extras.Get("clientId") != null)
				clientId = Convert.ToInt32(Intent.Extras.Get("clientId").ToString());

			client = DrameTia.Client.Find(clientId);
			if (client == null)
			{
				string err = "Not found intent for asset tracking activity";
				DrameTia.Logger.CreateLog(err);
				GoBackToMainActivity();
				return;
			}

			clientNameTV.Text = client.ClientName;

			if (Config.SensationalAssetTracking) {
				amountInCrates = GetAmountOfInCrates();
			}

			// No save on first display, but the list and the adapter are built.
			Refresh(false, true);
		}

		// Counts the crates needed by every delivery order for this client. Each detail is rounded
		// up to whole crates using the product's "units per crate" field. Example: qty 25 with 12
		// per crate gives Truncate(25/12)=2 plus 1 for the remainder of 1, so 3 crates.
		public double GetAmountOfInCrates() {
			
			double amount = 0;

			foreach (var ord in Order.Orders.Where(x =>  x.IsDelivery && x.Client.ClientId == client.ClientId)) {

				foreach (var detail in ord.Details) {

					string unitsPerCrate = DataAccess.GetSingleUDF("units per crate",detail.Product.NonVisibleExtraFieldsAsString);

					// Products with no field, an unparsable value or a value of zero or less add
					// no crates. TryParse leaves units at 0 on failure.
					if (String.IsNullOrEmpty (unitsPerCrate))
						continue;

					int units = 0;
					int.TryParse (unitsPerCrate, out units);

					if (units <= 0)
						continue;

					// A non-base unit is first converted to base units. Example: qty 2 at
					// conversion 12 is 24 units, and with 10 per crate that gives 2 plus 1 for the
					// remainder of 4, so 3 crates.
					if (detail.UnitOfMeasure != null && !detail.UnitOfMeasure.IsBase) {

						float um = detail.UnitOfMeasure.Conversion;
						float currentQty = detail.Qty * um;

						double totalCrates = Math.Truncate(currentQty / units);

						bool additionalCrate = (currentQty % units) > 0;
						if (additionalCrate)
							totalCrates += 1;

						amount += totalCrates;
					} else { 

						// A base or missing unit uses the quantity as it is.
						double totalCrates = Math.Truncate((double)(detail.Qty / units));
						bool additionalCrate = (detail.Qty % units) > 0;

						if (additionalCrate)
							totalCrates += 1;

						amount += totalCrates;
					}
				}
			}

			return amount;
		}

		private void InitializeActivity()
		{
			SetContentView(Resource.Layout.AssetTrackingActivity);

			productButton = FindViewById<Button>(Resource.Id.productButton);
			searchButton = FindViewById<Button>(Resource.Id.searchButton);
			doneButton = FindViewById<Button>(Resource.Id.doneButton);
			clientNameTV = FindViewById<TextView>(Resource.Id.clientNameTV);
			dateTV = FindViewById<TextView>(Resource.Id.dateTV);
			linesTV = FindViewById<TextView>(Resource.Id.linesTV);
			totalCostTV = FindViewById<TextView>(Resource.Id.totalCostTV);
			listview = FindViewById<ListView>(Resource.Id.listview);

			productButton.Click += ProductButton_Click;
			doneButton.Click += DoneButton_Click;
			searchButton.Click += SearchButton_Click;

			// Hides only the footer total. Rows still show cost text.
			if (Config.HidePriceInTransaction)
				totalCostTV.Visibility = ViewStates.Gone;
		}


		// Prompts for a one-line search term. Cancel does nothing, and OK passes the lowercased,
		// trimmed text to DoSearchResult.
		private void SearchButton_Click(object sender, EventArgs e)
		{
			LayoutInflater inflater = LayoutInflater.From(this);
			View view = inflater.Inflate(Resource.Layout.UserInputDlg, null);
			AlertDialog.Builder alert = new AlertDialog.Builder(this);
			alert.SetView(view);

			TextView msgTxt = view.FindViewById<TextView>(Resource.Id.textViewMessage);
			msgTxt.Text = GetString(Resource.String.assetTrackingSearchTxt);

			EditText userInput = view.FindViewById<EditText>(Resource.Id.textBox12Number);
			userInput.Text = "";
			userInput.SetLines(1);
			userInput.SetMinLines(1);
			userInput.SetMaxLines(1);

			alert.SetCancelable(false);

			alert.SetPositiveButton(GetString(Resource.String.ok), (sender1, e1) =>
			{
				string term = userInput.Text.ToLowerInvariant().Trim();

				DoSearchResult(term);
			});

			alert.SetNegativeButton(GetString(Resource.String.cancel), (sender1, e1) =>
			{

			});

			AlertDialog al = alert.Create();
			al.Show();
			al.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);
		}

		// Matches names case-insensitively and UPCs by plain Contains on the lowered term. No
		// match shows a dialog, one match only highlights that product if it is already a line,
		// and several matches open the product list filtered by the term.
		private void DoSearchResult(string searchedTerm)
		{
			var products = Product.Products;
			var productsFound = products.Where(x => x.Name.ToLowerInvariant().IndexOf(searchedTerm) != -1 || x.Upc.Contains(searchedTerm)).ToList();

			if (productsFound.Count() == 0)
			{
				this.DisplayDialog(GetString(Resource.String.assetTrackingNotFound), GetString(Resource.String.search));
				return;
			}
			else if (productsFound.Count == 1)
			{
				SetViewToCurrentProduct(adapter.Lines, productsFound[0].ProductId);
				return;
			}

			Intent intent = new Intent(this, typeof(AssetProductListActivity));
			intent.PutExtra("clientId", client.ClientId);
			intent.PutExtra("lastProductId", lastProductId);
			intent.PutExtra("search", searchedTerm);

			this.StartActivity(intent);
		}

		private void DoneButton_Click(object sender, EventArgs e)
		{
			// Done goes through the same Back handling, so the stays check and the order update
			// run in both cases.
			OnKeyDown(Keycode.Back, null);
		}

		private void ProductButton_Click(object sender, EventArgs e)
		{
			Intent intent = new Intent(this, typeof(AssetProductListActivity));
			intent.PutExtra("clientId", client.ClientId);
			intent.PutExtra("lastProductId", lastProductId);

			this.StartActivity(intent);
		}

		// OnCreate may have bailed without a client, so nothing is recorded then. Otherwise a
		// state holding the client id is registered once per activity type.
		protected override void OnStart()
		{
			base.OnStart();

			if (client == null)
				return;

			ActivityState state = ActivityState.GetState(this.GetType().FullName);
			if (state == null)
			{
				state = new ActivityState();
				state.ActivityType = this.GetType().FullName;
				state.State["clientId"] = client.ClientId.ToString();
				ActivityState.AddState(state);
			}
		}

		protected override void OnResume()
		{
			base.OnResume();

			LoadNextActivity();
		}

        // Binds AssetTracking lines to row views. It reads and refreshes the owning activity
        // through the activity field.
        class AssetTrackingAdapter : BaseAdapter
        {
            AssetTrackingActivity activity;
			public List<AssetTracking> Lines { get; set; }

            public AssetTrackingAdapter(AssetTrackingActivity context, List<AssetTracking> list)
            {
				Lines = list;
                activity = context;
            }

            public override int Count
            {
                get { return Lines.Count; }
            }

			public override Object GetItem(int position)
			{
				return null;
			}

            public override long GetItemId(int position)
            {
                return position;
            }


			public override View GetView(int position, View convertView, ViewGroup parent)
			{
				// Only newly inflated views get click handlers. Recycled views already have them,
				// and adding them again would stack duplicate handlers.
				bool fillComponents = convertView == null;


				View view = convertView ?? activity.LayoutInflater.Inflate(Resource.Layout.AssetTrackingActivityItem, parent, false);
				var productNameTV = view.FindViewById<TextView>(Resource.Id.productNameTV);
				var onHandTV = view.FindViewById<TextView>(Resource.Id.onHandTV);
				var costTV = view.FindViewById<TextView>(Resource.Id.costTV);
				var onHandValueTV = view.FindViewById<TextView>(Resource.Id.onHandValueTV);
				var lastOnHandTV = view.FindViewById<TextView>(Resource.Id.lastOnHandTV);
				var staysTV = view.FindViewById<Button>(Resource.Id.staysTV);
				var insTV = view.FindViewById<Button>(Resource.Id.insTV);
				var outsTV = view.FindViewById<Button>(Resource.Id.outsTV);
				var nextOHTV = view.FindViewById<TextView>(Resource.Id.nextOHTV);
				var overShortTV = view.FindViewById<TextView>(Resource.Id.overShortTV);
				var overShortValueTV = view.FindViewById<TextView>(Resource.Id.overShortValueTV);

				var linenLayout = view.FindViewById<LinearLayout>(Resource.Id.linearLayout1);

				var line = Lines[position];

				if (Config.SensationalAssetTracking) {
					linenLayout.Visibility = ViewStates.Gone;
				}

				productNameTV.Text = line.Product.Name;
				onHandTV.Text = activity.GetString(Resource.String.onHand) +  line.Product.CurrentInventory.ToString();
				costTV.Text = "Cost: " + line.Cost.ToString("C");
				// OH value is NextOH times Cost. Example: NextOH 4 at cost 2.50 shows 2.50*4 = 10
				// in the current culture's currency format.
				onHandValueTV.Text = "OH Value: " + (line.NextOH * line.Cost).ToString("C");
				lastOnHandTV.Text = line.LastOH.ToString();
				// A button shows "+" until its value has been entered once, which is tracked by
				// the matching Counted flag.
				staysTV.Text = line.Counted ? line.Stays.ToString() : "+";
				insTV.Text = line.InsCounted ? line.Ins.ToString() : "+";
				outsTV.Text = line.OutsCounted ? line.Outs.ToString() : "+";
				nextOHTV.Text = line.NextOH.ToString();
				overShortTV.Text = "Over / Short: " + line.OverShort.ToString();
				overShortValueTV.Text = "Over / Short Value: " + (line.OverShort * line.Cost).ToString("C");

				// The handlers are shared by all rows, so the row's line travels on the view's Tag
				// and is reread on each click.
				staysTV.Tag = line;
				insTV.Tag = line;
				outsTV.Tag = line;
				productNameTV.Tag = line;

				if (fillComponents)
				{
					staysTV.Click += Stays_Click;
					insTV.Click += Ins_Click;
					outsTV.Click += Outs_Click;
					productNameTV.Click += ProductName_Click;
				}

				if (activity.currentPosition != -1 && activity.currentPosition == position)
				{
					view.SetBackgroundColor(Config.BlueColor);
				}
				else 
				{
					view.SetBackgroundColor(Color.White);
				}

				return view;
			}

			void ProductName_Click(object sender, EventArgs e)
			{
			}

			/// <summary>
			/// Edits Stays for the tapped line. On OK it sets Stays and Counted, then saves and
			/// redraws through Refresh(true, false).
			/// </summary>
			void Stays_Click(object sender, EventArgs e)
			{

				var button = sender as Button;

				var line = button.Tag as AssetTracking;

				var alert = new AlertDialog.Builder(activity);
				alert.SetTitle(line.Product.Name);
				LayoutInflater inflater = LayoutInflater.From(activity);
				View view = inflater.Inflate(Resource.Layout.UserInput6NumberDlg, null);

				var title = view.FindViewById<TextView>(Resource.Id.textViewLabId);
				title.Text = "Stays:";

				var qtyTV = view.FindViewById<EditText>(Resource.Id.textBox12Number);
				qtyTV.Text = line.Stays.ToString();
				qtyTV.InputType = InputTypes.ClassNumber | InputTypes.NumberFlagDecimal;
				qtyTV.SetSelectAllOnFocus(true);
				qtyTV.RequestFocus();

				alert.SetView(view);
				alert.SetPositiveButton(activity.GetString(Resource.String.ok), (sender1, e1) =>
				{
					try
					{
						// Text that Convert.ToSingle cannot parse, such as an empty box, throws.
						// The catch then shows the invalid-amount dialog and leaves the line
						// unchanged.
						var realQty = Convert.ToSingle(qtyTV.Text);

						line.Stays = realQty;
						line.Counted = true;

						activity.Refresh(true, false);
					}
					catch (Exception err)
					{
						activity.DisplayDialog( activity.GetString(Resource.String.assetTrackingInvalidAmount), activity.GetString(Resource.String.assetTrackingEnterValidAmount));
						DrameTia.Logger.CreateLog(err);
					} 
				});

				alert.SetNegativeButton(activity.GetString(Resource.String.cancel), (sender1, e1) =>
				{

				});

				alert.SetCancelable(false);

				AlertDialog al = alert.Create();
				al.Show();

				al.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);
			}

			/// <summary>
			/// Same flow as Stays_Click, but it writes Outs and OutsCounted.
			/// </summary>
			void Outs_Click(object sender, EventArgs e)
			{
				var button = sender as Button;

				var line = button.Tag as AssetTracking;

				var alert = new AlertDialog.Builder(activity);
				alert.SetTitle(line.Product.Name);
				LayoutInflater inflater = LayoutInflater.From(activity);
				View view = inflater.Inflate(Resource.Layout.UserInput6NumberDlg, null);

				var title = view.FindViewById<TextView>(Resource.Id.textViewLabId);
				title.Text = "Outs:";

				var qtyTV = view.FindViewById<EditText>(Resource.Id.textBox12Number);
				qtyTV.Text = line.Outs.ToString();
				qtyTV.InputType = InputTypes.ClassNumber | InputTypes.NumberFlagDecimal;
				qtyTV.SetSelectAllOnFocus(true);
				qtyTV.RequestFocus();

				alert.SetView(view);
				alert.SetPositiveButton(activity.GetString(Resource.String.ok), (sender1, e1) =>
				{
					try
					{
						var realQty = Convert.ToSingle(qtyTV.Text);

						line.Outs = realQty;
						line.OutsCounted = true;
						activity.Refresh(true, false);
					}
					catch (Exception err)
					{
						activity.DisplayDialog(activity.GetString(Resource.String.assetTrackingInvalidAmount), activity.GetString(Resource.String.assetTrackingEnterValidAmount));
						DrameTia.Logger.CreateLog(err);
					}
				});

				alert.SetNegativeButton(activity.GetString(Resource.String.cancel), (sender1, e1) =>
				{

				});

				alert.SetCancelable(false);

				AlertDialog al = alert.Create();
				al.Show();

				al.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);
			}

			/// <summary>
			/// Same flow as Stays_Click for Ins, with a crate-mode lower bound checked before any
			/// write.
			/// </summary>
			void Ins_Click(object sender, EventArgs e)
			{
				var button = sender as Button;

				var line = button.Tag as AssetTracking;

				var alert = new AlertDialog.Builder(activity);
				alert.SetTitle(line.Product.Name);
				LayoutInflater inflater = LayoutInflater.From(activity);
				View view = inflater.Inflate(Resource.Layout.UserInput6NumberDlg, null);

				var title = view.FindViewById<TextView>(Resource.Id.textViewLabId);
				title.Text = "Ins:";

				var qtyTV = view.FindViewById<EditText>(Resource.Id.textBox12Number);
				qtyTV.Text = line.Ins.ToString();
				qtyTV.InputType = InputTypes.ClassNumber | InputTypes.NumberFlagDecimal;
				qtyTV.SetSelectAllOnFocus(true);
				qtyTV.RequestFocus();

				alert.SetView(view);
				alert.SetPositiveButton(activity.GetString(Resource.String.ok), (sender1, e1) =>
				{
					try
					{
						var realQty = Convert.ToSingle(qtyTV.Text);

						// Example: with amountInCrates 3, entering 2 is rejected and the line
						// keeps its previous Ins, while 3 or more is accepted.
						if (Config.SensationalAssetTracking && (realQty < activity.amountInCrates)) {
							activity.DisplayDialog(activity.GetString(Resource.String.cantContinue), "The amount of crates in you entered is less than the minimum crates needed for this order.");
							return;
						}

						line.Ins = realQty;
						line.InsCounted = true;
						activity.Refresh(true, false);
					}
					catch (Exception err)
					{
						activity.DisplayDialog(activity.GetString(Resource.String.assetTrackingInvalidAmount), activity.GetString(Resource.String.assetTrackingEnterValidAmount));
						DrameTia.Logger.CreateLog(err);
					}
				});

				alert.SetNegativeButton(activity.GetString(Resource.String.cancel), (sender1, e1) =>
				{

				});

				alert.SetCancelable(false);

				AlertDialog al = alert.Create();
				al.Show();

				al.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);
			}
        }

		// Takes the client's existing lines from AssetTracking.List. If there are none, it seeds
		// one line per product from the latest history record, and in crate mode it falls back to
		// the first Asset product. New lines go into both the local list and the global list.
		void CreateList()
		{
			list = AssetTracking.List.Where(x => x.Client.ClientId == client.ClientId).ToList();

			if (list.Count == 0)
			{
				// The trailing comma keeps client 1 from matching keys of client 12.
				foreach (var kvp in AssetTrackingHistory.AssetTrackingHistories.Where(x => x.Key.StartsWith(client.ClientId.ToString() + ",")))
				{
					var last = kvp.Value.OrderByDescending(x => x.DateVisit).First();

					// A product whose latest NextOH is 0 is not carried forward. Otherwise that
					// NextOH becomes the new line's LastOH.
					if (last != null && last.NextOH != 0)
					{
						var alreadyInList = list.FirstOrDefault(x => x.Product.ProductId == last.Product.ProductId);
						if (alreadyInList == null)
						{
							alreadyInList = new AssetTracking
							{
								Client = client,
								ClientUniqueId = client.UniqueId,
								Product = last.Product,
								Cost = last.Cost,
								DateVisit = lastVisit,
								LastOH = last.NextOH,
								SalesmanId = Config.SalesmanId
							};

							list.Add(alreadyInList);
							AssetTracking.List.Add(alreadyInList);
						}
					}
				}

				// Crate mode with no history still gets one line, using the first product of type
				// Asset, with Ins preset to the crates needed.
				if (list.Count == 0 && Config.SensationalAssetTracking) {

					Product prod = Product.Products.FirstOrDefault (x => x.ProductType == ProductType.Asset);

					if (prod != null) {

						AssetTracking asset = new AssetTracking {
							Client = client,
							ClientUniqueId = client.UniqueId,
							Product = prod,
							Cost = prod.Cost,
							DateVisit = lastVisit,
							LastOH = 0,
							SalesmanId = Config.SalesmanId,
							InsCounted = true,
							Ins =  (float)amountInCrates
						};
							
						list.Add (asset);
						AssetTracking.List.Add (asset);
					}
				}
			}


			// Raises the first line's Ins to the crate minimum when it is at or below it. Example:
			// Ins 1 with amount 3 becomes 3, while Ins 5 stays 5.
			if (Config.SensationalAssetTracking) {
				var item = list.FirstOrDefault ();

				if (item != null && item.Ins <= amountInCrates) {
					item.InsCounted = true;
					item.Ins = (float)amountInCrates;
				}
			}

		}

		// save persists AssetTracking before redrawing. createList picks between rebuilding the
		// list with a new adapter and just notifying the current adapter. The line count and the
		// total of NextOH*Cost are updated in both cases.
		void Refresh(bool save, bool createList)
		{
			if (save)
				AssetTracking.Save();


			if (!createList)
				adapter.NotifyDataSetChanged();
			else
			{
				CreateList();
				adapter = new AssetTrackingAdapter(this, list);
			}

			listview.Adapter = adapter;

			linesTV.Text = "Lines: " + list.Count;
			totalCostTV.Text = "Total Cost: " + list.Sum(x => x.NextOH * x.Cost);
		}

		// Receives the product list's return. A missing extra leaves the id at 0, which does
		// nothing. Otherwise it saves, rebuilds the list from AssetTracking.List, and highlights
		// and scrolls to the product.
		protected override void OnNewIntent(Intent intent)
		{
			lastProductId = 0;
			if (intent.Extras != null && intent.Extras.Get("lastProductId") != null)
				lastProductId = Convert.ToInt32(intent.Extras.Get("lastProductId").ToString());

			if (lastProductId != 0)
			{
				Refresh(true, true);

				SetViewToCurrentProduct(list, lastProductId);
			}
		}

		// A product that is not in source leaves the selection and the highlight as they were.
		// When found, the index is stored for GetView and the list scrolls to it.
		void SetViewToCurrentProduct(List<AssetTracking> source, int prodId)
		{
			int currentPosition = -1;
			for (int i = 0; i < source.Count; i++)
				if (source[i].Product.ProductId == prodId)
				{
					currentPosition = i;
					break;
				}

			if (currentPosition != -1)
			{
				this.currentPosition = currentPosition;
				listview.Adapter = adapter;
				listview.SetSelection(currentPosition);
				adapter.NotifyDataSetChanged();
			}
		}

		// Back first enforces the mandatory stays count. It then drops the lines when none are
		// visited, syncs the delivery order in crate mode, and removes the saved state before the
		// base handling.
		public override bool OnKeyDown(Keycode keyCode, KeyEvent e)
		{
			if (keyCode == Keycode.Back)
			{
				if (list.Count > 0 && Config.AssetStaysMandatory)
				{
					// Only lines carried over with LastOH above 0 have to be counted.
					if (list.Any(x => x.LastOH > 0 && !x.Counted))
					{
						this.DisplayDialog(GetString(Resource.String.cantContinue), "You must count the stays.");
						// Returning false skips the base Back handling, so the activity stays
						// open.
						return false;
					}
				}

				// If no line is visited, the client's lines are removed from the global list. In
				// crate mode the Save that follows runs after the removal.
				if (list.All(x => !x.Visited))
				{
					foreach (var item in list)
						AssetTracking.List.Remove(item);
				}

				if (Config.SensationalAssetTracking) {

					AssetTracking.Save ();

					var ord = Order.Orders.FirstOrDefault (x => x.IsDelivery && x.Client.ClientId == client.ClientId);

					// Uses the client's first delivery order, and only when it contains an asset.
					if (ord != null && ord.ContainsAsset () && AssetTracking.List.Count > 0) {

						AssetTracking currentAsset = AssetTracking.List.FirstOrDefault (x => x.Client.ClientId == client.ClientId);

						var dd = ord.Details.FirstOrDefault (x => x.Product.ProductId == currentAsset.Product.ProductId);

						// The order quantity is the net Ins minus Outs. Example: Ins 5 and Outs 2
						// set the detail, or create one priced at Cost, with qty 3.
						float prodQty = currentAsset.Ins - currentAsset.Outs;
						if (dd != null) {

							dd.Qty = currentAsset.Ins - currentAsset.Outs;

						} else {

							OrderDetail detail = new OrderDetail (currentAsset.Product, prodQty, ord) { Price = currentAsset.Cost, ExpectedPrice = currentAsset.Cost };
							ord.AddDetail (detail);
						}
					}
				}


				// Removes the registered state so this client's screen is not restored later.
				ActivityState state = ActivityState.GetState(this.GetType().FullName);
				if (state != null)
					ActivityState.RemoveState(state);
			}


			return base.OnKeyDown(keyCode, e);
		}
	}
}
