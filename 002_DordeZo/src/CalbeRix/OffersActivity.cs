/*
 * Shows the offers visible to one order's client and lets the user apply one to that order. The
 * order is found by the "orderId" intent extra. RefreshList rebuilds the list from the client's
 * offers, fills in missing products, sorts by product name and applies the search text. Each offer
 * type is drawn its own way in the list. Tapping add either applies the offer at once or asks for
 * a quantity, looks in the shown list for a better offer of the same kind, builds the order
 * details, saves the order and opens the order details screen. OnStart stores an ActivityState
 * record holding the order id, and Back removes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Android.Content.PM;
using Android.App;
using Android.OS;
using Android.Widget;
using Android.Content;
using System.Globalization;
using DrameTia;
using Android.Views;
using static DrameTia.DataAccess;

namespace CalbeRix
{
	[Activity( Label = "@string/offers", MainLauncher = false, LaunchMode = LaunchMode.SingleTop)]
	public class OffersActivity : ElmetroActivity
	{
		/// <summary>
		/// Key for reading the order id extra in OnCreate and for storing it in the ActivityState
		/// record made in OnStart.
		/// </summary>
		const string orderIdIntent = "orderId";
		Order order;
		OffersAdapter adapter;
		TextView clientName;
		ListView detailsList;
		SearchView searchView;
		
		/// <summary>
		/// Holds the sorted and filtered offers currently shown. The best-offer searches scan this
		/// list, so an active search filter limits which alternatives they can find.
		/// </summary>
		List<Offer> offers = new List<Offer>();
		/// <summary>
		/// Current search text. When empty, RefreshList does no filtering.
		/// </summary>
		string templateCriteria = string.Empty;
		protected override void OnCreate (Bundle bundle)
		{
			base.OnCreate (bundle);

			// With no extras, or no "orderId" extra, the id stays 0 and is looked up as-is.
			int orderId = 0;
			if (Intent.Extras != null)
			{
				if (Intent.Extras.Get(orderIdIntent) != null)
					orderId = Convert.ToInt32(Intent.Extras.Get(orderIdIntent).ToString());
			}
			
			order = Order.Orders.FirstOrDefault(x => x.OrderId == orderId);
			
			// Returning before SetContentView leaves every view field null. OnStart's null check
			// on order and the null-conditional disposals in OnDestroy cover this case.
			if (order == null)
			{
				Logger.CreateLog("Order with Id=" + orderId + " not found in OfferActivity");
				GoToOrderActivity();
				return;
			}

			SetContentView (Resource.Layout.offer_layout);			

			clientName = FindViewById<TextView> (Resource.Id.textClientName); 
			detailsList = FindViewById<ListView> (Resource.Id.detailsListView); 
			searchView = FindViewById<SearchView> (Resource.Id.searchView);
			// Each text change stores the new text and rebuilds the whole list.
			searchView.QueryTextChange += SearchBar_QueryTextChange;

			
			clientName.Text = order.Client.ClientName;
			
			RefreshList();
		}
		
		/// <summary>
		/// Builds a new adapter on every call, then swaps it into the ListView only at the end,
		/// after Source is set.
		/// </summary>
		public void RefreshList()
		{
			adapter = new OffersAdapter(this);

			//	Offers --------------------------------------------

			offers = Offer.GetOffersVisibleToClient(order.Client).ToList();
			// Products are loaded before sorting because the OrderBy and the filter read
			// Product.Name.
			foreach(Offer off in offers)
			{
				if (off.Product == null)
					off.Product = Product.Find(off.ProductId);
			}
			offers = offers.OrderBy(x => x.Product.Name).ToList();
			// The match is case-insensitive on name or code. For example, "ab" matches a product
			// named "Cabbage" or one with code "AB12".
			if (!String.IsNullOrEmpty (templateCriteria))
				offers = offers.Where (x => x.Product.Name.ToLower ().Contains (templateCriteria.ToLower ()) || x.Product.Code.ToLower ().Contains (templateCriteria.ToLower ())).ToList ();
			//	---------------------------------------------------
			
			adapter.Source = offers;
			detailsList.Adapter = adapter;
		}
		
		/// <summary>
		/// Any exception while rebuilding is swallowed so typing cannot crash the screen. The
		/// ListView keeps its previous adapter, since that is assigned last.
		/// </summary>
		void SearchBar_QueryTextChange(object sender, SearchView.QueryTextChangeEventArgs e)
		{
			try
			{
				templateCriteria = e.NewText;
				RefreshList();
			}
			catch
			{

			}
		}

		/// <summary>
		/// Binds the Source list to rows. Count reads Source, so Source must be set before the
		/// adapter is attached.
		/// </summary>
		private class OffersAdapter : BaseAdapter
		{
			OffersActivity activity;

			public IList<Offer> Source { get; set; }

			public OffersAdapter(OffersActivity context)
			{
				activity = context;
			}
			
			public override int Count
			{
				get
				{
					return Source.Count;
				}			
			}			

			/// <summary>
			/// Returns no item. Rows and click handlers read the offer from Source or from the
			/// button tag instead.
			/// </summary>
			public override Java.Lang.Object GetItem(int position)
			{
				return null;
			}
			
			/// <summary>
			/// The row id is the offer's OfferId.
			/// </summary>
			public override long GetItemId(int position)
			{
				return Source[position].OfferId;
			}

			/// <summary>
			/// Java.Lang.Object wrapper, needed because View.Tag only accepts Java objects. It
			/// carries the row's Offer to the click handler.
			/// </summary>
			class T : Java.Lang.Object
			{
				public Offer Offer { get; set; }
			}
			
			/// <summary>
			/// Recycled rows reuse convertView. justCreated records whether this call inflated the
			/// view, so the click handler is attached only once per view while the tag is refreshed
			/// on every bind.
			/// </summary>
			public override View GetView(int position, View convertView, ViewGroup parent)
			{
				bool justCreated = convertView == null;
				View view = convertView ?? activity.LayoutInflater.Inflate(Resource.Layout.offer_list_item, parent, false);

				Button addQtyBtn = view.FindViewById<Button> (Resource.Id.addQtyButton); 

				// The nested usings dispose the managed TextView wrappers once binding is done.
				// The button is not disposed because it keeps the tag and the click handler.
				using (TextView productName = view.FindViewById<TextView> (Resource.Id.productName)) {
				using (TextView typeLabel = view.FindViewById<TextView> (Resource.Id.typeLabel)) {
				using (TextView objectiveLabel = view.FindViewById<TextView> (Resource.Id.objectiveLabel)) {
				using (TextView objective = view.FindViewById<TextView> (Resource.Id.objective)) {
				using (TextView getLabel = view.FindViewById<TextView> (Resource.Id.getLabel)) {
				using (TextView get = view.FindViewById<TextView> (Resource.Id.get)) {
				using (TextView fromDate = view.FindViewById<TextView> (Resource.Id.fromDate)) {
				using (TextView toDate = view.FindViewById<TextView> (Resource.Id.toDate)) {
				using (TextView measureLabel = view.FindViewById<TextView> (Resource.Id.measureLabel)) {
				using (TextView measure = view.FindViewById<TextView> (Resource.Id.measure))
				{


				Offer offer = Source [position];

				// The unit label and name appear only when a unit id is set and a matching unit
				// exists. Otherwise both are cleared so a recycled row shows no stale unit.
				if (offer.UnitOfMeasureId > 0) {
					var uom = UnitOfMeasure.List.FirstOrDefault (x => x.Id == offer.UnitOfMeasureId);
					if (uom != null) {
						measureLabel.Text = activity.GetString (Resource.String.Piece);
						measure.Text = uom.Name;
					} else {
						measureLabel.Text = string.Empty;
						measure.Text = string.Empty;
					}
				} else {
					measureLabel.Text = string.Empty;
					measure.Text = string.Empty;
				}
				
				// A minimum start date or a maximum end date means open-ended, and is shown as
				// "-".
				if (offer.FromDate.Date == DateTime.MinValue.Date)
					fromDate.Text = "-";
				else						
					fromDate.Text = offer.FromDate.ToShortDateString ();
				
				if (offer.ToDate.Date == DateTime.MaxValue.Date)
					toDate.Text = "-";
				else						
					toDate.Text = offer.ToDate.ToShortDateString ();

				if (offer.Product == null) {
					offer.Product = Product.Find (offer.ProductId);
				}
				
				if (offer.Product != null)
				{
					productName.Text = offer.Product.Name; 

					// Sets the type, objective and result texts for each offer type. There is no
					// default branch, so for any other type a recycled row keeps its earlier
					// texts.
					switch (offer.Type)
					{				
					case OfferType.NewItem:
						typeLabel.Text = activity.GetString(Resource.String.NewItem );
						objectiveLabel.Text = string.Empty;
						objective.Text = activity.GetString(Resource.String.Price);
						// When HidePriceInTransaction is set, money amounts show as empty text.
						getLabel.Text = (Config.HidePriceInTransaction? "" : Product.GetPriceForProduct(offer.Product, activity.order.Client, false).ToString ("C"));
						break;
					case OfferType.Price:
						typeLabel.Text = activity.GetString(Resource.String.Discount);
						objectiveLabel.Text = (Config.HidePriceInTransaction? "" : Product.GetPriceForProduct(offer.Product, activity.order.Client, false).ToString ("C"));
						objective.Text = activity.GetString(Resource.String.PlusNewPriceSmall );
						getLabel.Text = (Config.HidePriceInTransaction? "" : offer.Price.ToString ("C"));
						break;
					case OfferType.QtyPrice:
						typeLabel.Text = activity.GetString(Resource.String.Mix );
						objectiveLabel.Text = offer.MinimunQty.ToString ();
						objective.Text = activity.GetString(Resource.String.Price);
						getLabel.Text = (Config.HidePriceInTransaction? "" : offer.Price.ToString ("C"));
						break;
					case OfferType.QtyQty:
						typeLabel.Text = activity.GetString(Resource.String.Mix );
						objectiveLabel.Text = offer.MinimunQty.ToString ();
						objective.Text = activity.GetString(Resource.String.QtyFree);
						getLabel.Text = offer.FreeQty.ToString ();
						break;
					case OfferType.QtyQtyPrice:
						typeLabel.Text = activity.GetString(Resource.String.Mix );
						objectiveLabel.Text = offer.MinimunQty.ToString ();
						objective.Text = activity.GetString(Resource.String.Qty )+ offer.FreeQty.ToString ();
						getLabel.Text = (Config.HidePriceInTransaction? "" : activity.GetString(Resource.String.Each ) + offer.Price.ToString ("C"));
						break;
					case OfferType.DiscountQty:
						typeLabel.Text = activity.GetString(Resource.String.Mix );
						objectiveLabel.Text = offer.MinimunQty.ToString ();
						objective.Text = activity.GetString(Resource.String.QtyFree);
						getLabel.Text = offer.FreeQty.ToString ();
						break;
					case OfferType.DiscountAmount:
						typeLabel.Text = activity.GetString(Resource.String.Mix );
						objectiveLabel.Text = offer.MinimunQty.ToString ();
						objective.Text = activity.GetString(Resource.String.Price);
						getLabel.Text = (Config.HidePriceInTransaction? "" : offer.Price.ToString ("C"));
						break;
					case OfferType.Discount:
						typeLabel.Text = activity.GetString(Resource.String.Discount );
						objectiveLabel.Text = (Config.HidePriceInTransaction? "" : Product.GetPriceForProduct(offer.Product, activity.order.Client, false).ToString ("C"));
						objective.Text = activity.GetString(Resource.String.PlusNewPriceSmall );
						getLabel.Text = (Config.HidePriceInTransaction? "" : offer.Price.ToString ("C"));
						break;
					}

					// Offers whose numeric type is 5, 6 or 7 hide the add button and get a name
					// prefix. Every other row shows the button again, which matters for recycled
					// views.
					int[] arrayOfInt = new[] { 5, 6, 7 };
					if (arrayOfInt.Any(x => x == (int)offer.Type))
					{
						addQtyBtn.Visibility = ViewStates.Invisible;
						productName.Text = "MIX & MATCH: " + offer.Product.Name;
					}
					else
					{
						addQtyBtn.Visibility = ViewStates.Visible;
					}

					// The tag is replaced on every bind so a recycled button acts on the offer now
					// in its row.
					addQtyBtn.Tag = new T { Offer = offer };
					if (justCreated)
					{
						addQtyBtn.Click += AddQtyButtonClicked;
					}
				}
					return view;
				}}}}}}}}}}
			}
			
			/// <summary>
			/// Offers other than QtyQty, QtyPrice and QtyQtyPrice are applied directly through
			/// order.AddOffer. These three first ask for a quantity, prefilled with the offer's
			/// minimum.
			/// </summary>
			void AddQtyButtonClicked(object sender, EventArgs e)
			{
				activity.RecordGAEvent("Add Offer selected");
				
				Offer offer = ((sender as Button).Tag as T).Offer;

				if (offer.Type != OfferType.QtyQty && offer.Type != OfferType.QtyPrice && offer.Type != OfferType.QtyQtyPrice)
				{
					activity.AddOfferToOrder(offer);
					return;
				}				

				var alert = new Android.App.AlertDialog.Builder(activity);

				var alertLinearLayout = new Android.Widget.LinearLayout(activity);
				alertLinearLayout.Orientation = Android.Widget.Orientation.Vertical;

				var edit1 = new EditText(activity);
				alert.SetMessage("");
				alert.SetTitle(offer.Product.Name);
				edit1.InputType = Android.Text.InputTypes.ClassNumber | Android.Text.InputTypes.NumberFlagDecimal;
				edit1.Text = offer.MinimunQty.ToString();
				alertLinearLayout.AddView(edit1);
				
				edit1.SetSelectAllOnFocus(true);
				edit1.RequestFocus();
				
				alert.SetView(alertLinearLayout);
				
				alert.SetPositiveButton(activity.GetString( Resource.String.Add ),(sender1, e1) => {
					float qty;
					// The text is parsed in the current culture with thousands separators first,
					// then in the invariant culture. If both fail, qty becomes 0, which then fails
					// the minimum check whenever the minimum is above 0.
					if (!float.TryParse(edit1.Text, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out qty) && !float.TryParse(edit1.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out qty))
						qty = 0;
					
					// A quantity below the minimum only shows a message. Nothing is added.
					if (qty >= offer.MinimunQty) {
						activity.AddOfferToOrder(offer, qty);
					} else {
						activity.DisplayDialog("Alert", "You need to add at least " + offer.MinimunQty.ToString () + " items to qualify for this offer.");
					}
				});
				
				alert.SetNegativeButton( activity.GetString( Resource.String.Cancel),(sender1, e1) => {

				});
				
				// The dialog can't be dismissed by Back or by touching outside. The keyboard is
				// forced visible after Show so the number can be typed at once.
				alert.SetCancelable(false);
                Android.App.AlertDialog dialog = alert.Create();
				dialog.Show();
				dialog.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);
			}
			
		}				

		/// <summary>
		/// Disposes the adapter and view wrappers. The null checks cover the early return in
		/// OnCreate.
		/// </summary>
		protected override void OnDestroy ()
		{
			base.OnDestroy ();
	
			adapter?.Dispose ();
			clientName?.Dispose ();
			detailsList?.Dispose ();
		}
		
		/// <summary>
		/// On Back, this screen's saved state is removed so it is not brought back later.
		/// </summary>
		public override bool OnKeyDown (Keycode keyCode, KeyEvent e)
		{
			if (keyCode == Keycode.Back)
			{
				var state = ActivityState.GetState(GetType().FullName);
				if (state != null)
					ActivityState.RemoveState(state);
			}

			return base.OnKeyDown (keyCode, e);
		}
		
		/// <summary>
		/// Adds a state record with the order id only if none exists for this activity type. It is
		/// skipped when the order was not found.
		/// </summary>
		protected override void OnStart()
		{
			base.OnStart ();

			if (order == null)
				return;

			ActivityState state = ActivityState.GetState(GetType().FullName);
			if (state == null)
			{
				state = new ActivityState(); 
				state.ActivityType = GetType().FullName;
				state.State[orderIdIntent] = order.OrderId.ToString();
				ActivityState.AddState(state);
			}
		}
		
		protected override void OnResume ()
		{
			base.OnResume ();
			LoadNextActivity();
		}
		
		/// <summary>
		/// Self-service path. The state stack is cut back to the client list, or to the login
		/// config screen when there is only one client, and then the checkout screen is opened with
		/// ClearTop.
		/// </summary>
		void GoToOrderSelfService ()
		{			
			Type type = typeof (SelfServiceClientListActivity);
			if (Client.Clients.Count == 1)
				type = typeof (LoginConfigActivity);
			
			ActivityState.RemoveStatesUntilGetType(type.FullName);
			Intent intent = new Intent (this, typeof(SelfServiceCheckOutActivity));
			intent.AddFlags(ActivityFlags.ClearTop);
			if (order != null)
				intent.PutExtra ("orderIdIntent", order.OrderId);
			StartActivity (intent);
		}
		
		/// <summary>
		/// ActivityProvider picks the order details activity type for the client. State records
		/// above that type are removed, and the order id and the id of the last detail are passed
		/// along. If order is null, the id extras are skipped.
		/// </summary>
		void GoToOrderActivity ()
		{
			if (Config.SelfServiceUser || Config.SelfService) {
				GoToOrderSelfService ();
				return;
			}

			Intent intent;
			Type type = ActivityProvider.CreateActivity ("OrderDetailsActivity", order?.Client).GetType ();
			intent = new Intent (this, type);
			ActivityState.RemoveStatesUntilGetType(type.FullName);
			
			intent.AddFlags(ActivityFlags.ClearTop);
			
			if (order != null)
				intent.PutExtra (orderIdIntent, order.OrderId);
			
			if (order != null && order.Details.Count > 0)
				intent.PutExtra ("lastDetail", order.Details [order.Details.Count - 1].OrderDetailId);
			
			StartActivity (intent);			
		}
		
		/// <summary>
		/// order.AddOffer returns an error text. A non-empty text is shown and the user stays here.
		/// Otherwise this navigates like GoToOrderActivity, but always through ActivityProvider,
		/// with no self-service branch.
		/// </summary>
		private void AddOfferToOrder(Offer offer)
		{
			string error = order.AddOffer(offer);
			if (!String.IsNullOrEmpty(error))
			{
				DisplayDialog(GetString(Resource.String.message), error);
				return;
			}

			Intent intent;
			Type type = ActivityProvider.CreateActivity ("OrderDetailsActivity", order.Client).GetType ();
			intent = new Intent (this, type);
			ActivityState.RemoveStatesUntilGetType(type.FullName);
			
			intent.AddFlags(ActivityFlags.ClearTop);
			intent.PutExtra ("orderId", order.OrderId);
			if (order.Details.Count > 0)
				intent.PutExtra ("lastDetail", order.Details [order.Details.Count - 1].OrderDetailId);
			
			StartActivity (intent);
		}
		
		/// <summary>
		/// Only the three quantity-based types reach this method from the dialog. Any other type
		/// does nothing.
		/// </summary>
		private void AddOfferToOrder(Offer offer, float qty)
		{
			switch (offer.Type)
			{
			case (OfferType.QtyQty):
				AddOfferQtyQty(offer, qty);
				break;
			case (OfferType.QtyPrice):
				AddOfferQtyPrice(offer, qty);
				break;
			case (OfferType.QtyQtyPrice):
				AddOfferQtyQtyPrice(offer, qty);
				break;
			default:
				break;
			}
		}
		
		/// <summary>
		/// If a better QtyQtyPrice offer qualifies for qty, the user is asked. Yes applies the
		/// better offer and Cancel applies the chosen one, and either one navigates only if the add
		/// succeeded. responseDialog is assigned before Show, so it is set when a button runs.
		/// </summary>
		private void AddOfferQtyQtyPrice(Offer offer, float qty)
		{
			Offer bestOffer = GetTheBestOfferQtyQtyPrice(offer, qty);
			if (bestOffer.OfferId != offer.OfferId)
			{
				string message = string.Format(GetString(Resource.String.PlusOfferForBuyAddPrice), bestOffer.MinimunQty, bestOffer.FreeQty, bestOffer.Price);
				AlertDialog responseDialog = null;
				var builder = new AlertDialog.Builder (this);
				builder.SetTitle (GetString (Resource.String.Alert));
				builder.SetMessage (GetString (Resource.String.NewOfferFound) + message);
				builder.SetPositiveButton (GetString (Resource.String.Yes), delegate {
					if (AddOfferQtyQtyPriceToOrder(bestOffer, qty))
					{
						responseDialog.CloseOptionsMenu ();
						GoToOrderActivity();
					}
				});
				builder.SetNegativeButton (GetString (Resource.String.Cancel), delegate {
					if (AddOfferQtyQtyPriceToOrder(offer, qty))
					{
						responseDialog.Cancel ();
						GoToOrderActivity();
					}
				});
				builder.SetCancelable (false);
				responseDialog = builder.Create ();
				responseDialog.Show ();
			}
			else
			{
				if (AddOfferQtyQtyPriceToOrder(offer, qty))
					GoToOrderActivity();
			}
		}

		/// <summary>
		/// The free quantity is whole multiples of the minimum times FreeQty. For example, qty 7,
		/// minimum 3 and FreeQty 1 give mult 2 and freeQty 2, so the stock check needs 9. The check
		/// runs only for non-presale orders when inventory is tracked and can't go below zero.
		/// </summary>
		private bool AddOfferQtyQtyPriceToOrder(Offer offer, float qty)
		{
			int mult = (int)(qty / offer.MinimunQty);
			float freeQty = mult * offer.FreeQty;

			if (!order.AsPresale && !Config.CanGoBelow0 && Config.TrackInventory)
			{ 
				if(offer.Product.CurrentInventory < qty + freeQty)
				{
					DisplayDialog(GetString(Resource.String.Alert), GetString(Resource.String.ItemHasLessThanQty));
					return false;
				}
			}

			var price = Product.GetPriceForProduct (offer.Product, order.Client);
			
			UnitOfMeasure uom = null;
			if (offer.UnitOfMeasureId > 0)
			{
				uom = UnitOfMeasure.List.FirstOrDefault(x => x.Id == offer.UnitOfMeasureId);
			}
			
			// The paid line uses the client's price. The bonus line below uses the offer price
			// with ExpectedPrice 0. Each line is deducted from inventory and then added to the
			// order.
			OrderDetail newDet = new OrderDetail(offer.Product, qty, order);
			newDet.Price = price;
			newDet.FromOffer = true;
			newDet.FromOfferType = (int)offer.Type;
			newDet.UnitOfMeasure = uom;
			newDet.ExpectedPrice = price;
			newDet.Comments = String.Format(GetString(Resource.String.FromOfferMsg), offer.ToString());
			
			order.UpdateInventory (newDet, -1);
			
			order.AddDetail(newDet);
			
			OrderDetail newDetFreeItem = new OrderDetail(offer.Product, freeQty, order);
			newDetFreeItem.Price = offer.Price;
			newDetFreeItem.FromOffer = true;
			newDetFreeItem.FromOfferType = (int)offer.Type;
			newDetFreeItem.ExpectedPrice = 0;
			newDetFreeItem.UnitOfMeasure = uom;
			newDetFreeItem.Comments = String.Format(GetString(Resource.String.BonusOfferMsg), offer.ToString());
			
			order.UpdateInventory (newDetFreeItem, -1);
			
			order.AddDetail(newDetFreeItem);
			
			// Links the paid line to its bonus line. The bonus id is read after that line is
			// added, and the link is set before order.Save.
			newDet.OfferDetFreeItem = newDetFreeItem.OrderDetailId;
			
			order.Save ();
			
			return true;
		}
		
		private void AddOfferQtyQty(Offer offer, float qty)
		{
			Offer bestOffer = GetTheBestOfferQtyQty(offer, qty);
			if (bestOffer.OfferId != offer.OfferId)
			{
				string message = string.Format(GetString(Resource.String.PlusOfferForBuyAdd), bestOffer.MinimunQty, bestOffer.FreeQty);
				AlertDialog responseDialog = null;
				var builder = new AlertDialog.Builder (this);
				builder.SetTitle (GetString (Resource.String.Alert));
				builder.SetMessage (GetString (Resource.String.NewOfferFound) + message);
				builder.SetPositiveButton (GetString (Resource.String.Yes), delegate {
					if (AddOfferQtyQtyToOrder(bestOffer, qty))
					{
						responseDialog.CloseOptionsMenu ();
						GoToOrderActivity();
					}
				});
				builder.SetNegativeButton (GetString (Resource.String.Cancel), delegate {
					if (AddOfferQtyQtyToOrder(offer, qty))
					{
						responseDialog.Cancel ();
						GoToOrderActivity();
					}
				});
				builder.SetCancelable (false);
				responseDialog = builder.Create ();
				responseDialog.Show ();
			}
			else
			{
				if (AddOfferQtyQtyToOrder(offer, qty))
					GoToOrderActivity();
			}
		}
		
		/// <summary>
		/// Same steps as the QtyQtyPrice version. The bonus line's Price is 0 instead of the offer
		/// price.
		/// </summary>
		private bool AddOfferQtyQtyToOrder(Offer offer, float qty)
		{
			int mult = (int)(qty / offer.MinimunQty);
			float freeQty = mult * offer.FreeQty;

			if (!order.AsPresale && !Config.CanGoBelow0 && Config.TrackInventory)
			{
				if(offer.Product.CurrentInventory < qty + freeQty)
				{
					DisplayDialog(GetString(Resource.String.Alert), GetString(Resource.String.ItemHasLessThanQty));
					return false;
				}
			}

			var price = Product.GetPriceForProduct (offer.Product, order.Client);
			
			UnitOfMeasure uom = null;
			if (offer.UnitOfMeasureId > 0)
			{
				uom = UnitOfMeasure.List.FirstOrDefault(x => x.Id == offer.UnitOfMeasureId);
			}
			
			OrderDetail newDet = new OrderDetail(offer.Product, qty, order);
			newDet.Price = price;
			newDet.FromOffer = true;
			newDet.FromOfferType = (int)offer.Type;
			newDet.UnitOfMeasure = uom;
			newDet.ExpectedPrice = price;
			newDet.Comments = String.Format(GetString(Resource.String.FromOfferMsg), offer.ToString());
			
			order.UpdateInventory (newDet, -1);
			
			order.AddDetail(newDet);
			
			OrderDetail newDetFreeItem = new OrderDetail(offer.Product, freeQty, order);
			newDetFreeItem.Price = 0;
			newDetFreeItem.FromOffer = true;
			newDetFreeItem.FromOfferType = (int)offer.Type;
			newDetFreeItem.ExpectedPrice = 0;
			newDetFreeItem.UnitOfMeasure = uom;
			newDetFreeItem.Comments = String.Format(GetString(Resource.String.BonusOfferMsg), offer.ToString());
			
			order.UpdateInventory (newDetFreeItem, -1);
			
			order.AddDetail(newDetFreeItem);
			
			newDet.OfferDetFreeItem = newDetFreeItem.OrderDetailId;
			
			order.Save ();
			
			return true;
		}
		
		/// <summary>
		/// Same confirmation flow as AddOfferQtyQtyPrice, using the QtyPrice rule that prefers a
		/// lower price.
		/// </summary>
		private void AddOfferQtyPrice(Offer offer, float qty)
		{
			Offer bestOffer = GetTheBestOfferQtyPrice(offer, qty);
			if (bestOffer.OfferId != offer.OfferId)
			{
				string message = string.Format(GetString(Resource.String.PlusOfferForBuyPrice), bestOffer.MinimunQty, (bestOffer.Price.ToString("C")));
				AlertDialog responseDialog = null;
				var builder = new AlertDialog.Builder (this);
				builder.SetTitle (GetString (Resource.String.Alert));
				builder.SetMessage (GetString (Resource.String.NewOfferFound) + message);
				builder.SetPositiveButton (GetString (Resource.String.Yes), delegate {
					if (AddOfferQtyPriceToOrder(bestOffer, qty))
					{
						responseDialog.CloseOptionsMenu ();
						GoToOrderActivity();
					}
				});
				builder.SetNegativeButton (GetString (Resource.String.Cancel), delegate {
					if (AddOfferQtyPriceToOrder(offer, qty))
					{
						responseDialog.Cancel ();
						GoToOrderActivity();
					}
				});
				builder.SetCancelable (false);
				responseDialog = builder.Create ();
				responseDialog.Show ();
			}
			else
			{
				if (AddOfferQtyPriceToOrder(offer, qty))
				GoToOrderActivity();
			}
		}

		/// <summary>
		/// Creates one line at the offer price. If an existing line has the same product, lot and
		/// price, plus the same unit when a unit is set, the new quantity is merged into it. That
		/// line is removed and added back.
		/// </summary>
		private bool AddOfferQtyPriceToOrder(Offer offer, float qty)
		{
			if (!order.AsPresale && !Config.CanGoBelow0 && Config.TrackInventory)
			{
				if(offer.Product.CurrentInventory < qty)
				{
					DisplayDialog(GetString(Resource.String.Alert), GetString(Resource.String.ItemHasLessThanQty));
					return false;
				}
			}

			UnitOfMeasure uom = null;
			if (offer.UnitOfMeasureId > 0)
			{
				uom = UnitOfMeasure.List.FirstOrDefault(x => x.Id == offer.UnitOfMeasureId);
			}
			
			OrderDetail newDet = new OrderDetail(offer.Product, qty, order);
			newDet.Price = offer.Price;
			newDet.UnitOfMeasure = uom;
			newDet.FromOffer = true;
			newDet.FromOfferType = (int)offer.Type;
			newDet.ExpectedPrice = offer.Price;
			newDet.Comments = GetString(Resource.String.PlusNewPriceSmall) + offer.Price.ToString ("C", CultureInfo.CurrentCulture);

			OrderDetail similarDetail = null;
			if (newDet.UnitOfMeasure != null)
			{
				// When the new line has no unit, the unit of the existing lines is not compared.
				similarDetail = order.Details.FirstOrDefault(x => x.Product.ProductId == newDet.Product.ProductId && x.UnitOfMeasure == newDet.UnitOfMeasure && x.Lot == newDet.Lot && x.Price == newDet.Price);

				if (similarDetail != null)
				{
					order.Details.Remove(similarDetail);
					similarDetail.Qty += newDet.Qty;
				}
			}
			else
			{
				similarDetail = order.Details.FirstOrDefault(x => x.Product.ProductId == newDet.Product.ProductId && x.Lot == newDet.Lot && x.Price == newDet.Price);

				if (similarDetail != null)
				{
					order.Details.Remove(similarDetail);
					similarDetail.Qty += newDet.Qty;
				}
			}
	

			if (similarDetail != null)
			{
				order.AddDetail(similarDetail); 
			}
			else
			{
				order.AddDetail(newDet);
			}

			// Inventory is reduced by the new quantity only, so the quantity already on a merged
			// line is not deducted again.
			order.UpdateInventory (newDet, -1);
			
			order.Save ();
			
			return true;
		}
		
		/// <summary>
		/// Picks the QtyQty offer for the same product with the largest minimum that is still no
		/// more than qty and above the chosen offer's minimum. For example, with the chosen minimum
		/// 3, others at 6 and 12, and qty 8, the result is the offer at 6. If none qualifies, the
		/// chosen offer is returned.
		/// </summary>
		private Offer GetTheBestOfferQtyQty(Offer offer, float qty)
		{
			Offer bestOffer = offer;
			
			foreach (Offer checkOffer in offers)
			{
				if (checkOffer.OfferId == bestOffer.OfferId || (checkOffer.Type != OfferType.QtyQty) || checkOffer.ProductId != offer.ProductId 
				    || (checkOffer.MinimunQty > qty) || (bestOffer.MinimunQty >= checkOffer.MinimunQty || checkOffer.MinimunQty > qty))
					continue;
				
				bestOffer = checkOffer;
			}
			
			return bestOffer;
		}
		
		/// <summary>
		/// Picks the same-product QtyPrice offer with the lowest price among those whose minimum is
		/// no more than qty. It must be strictly cheaper than the current best. For example, with
		/// the chosen offer at $10 and another at $9 with minimum 5, qty 6 gives the $9 offer.
		/// </summary>
		private Offer GetTheBestOfferQtyPrice(Offer offer, float qty)
		{
			Offer bestOffer = offer;
			
			foreach (Offer checkOffer in offers)
			{
				if (checkOffer.OfferId == bestOffer.OfferId || (checkOffer.Type != OfferType.QtyPrice) || checkOffer.ProductId != offer.ProductId 
				    || (checkOffer.MinimunQty > qty) || checkOffer.Price >= bestOffer.Price)
					continue;
				
				bestOffer = checkOffer;
			}
			
			return bestOffer;
		}
		
		/// <summary>
		/// Same rule as GetTheBestOfferQtyQty, applied to QtyQtyPrice offers: the qualifying
		/// minimum closest to qty from below wins.
		/// </summary>
		private Offer GetTheBestOfferQtyQtyPrice(Offer offer, float qty)
		{
			Offer bestOffer = offer;
			
			foreach (Offer checkOffer in offers)
			{
				if (checkOffer.OfferId == bestOffer.OfferId || (checkOffer.Type != OfferType.QtyQtyPrice) || checkOffer.ProductId != offer.ProductId 
				    || (checkOffer.MinimunQty > qty) || (bestOffer.MinimunQty >= checkOffer.MinimunQty || checkOffer.MinimunQty  > qty))
					continue;
				
				bestOffer = checkOffer;
			}
			
			return bestOffer;
		}
	}
}
