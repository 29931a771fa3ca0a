/*
 * Shows, for one product, how much each client is projected to need before their next service,
 * lets the user edit those quantities per client, and writes the total into a load order. OnCreate
 * resolves the product, client and load order from intent extras. It then either projects for that
 * one client or, with no client, runs SetNextServiceDate on the earliest future route date.
 * GenerateDetailsFromProjection fills ListByClient from sales projections and history. RefreshList
 * first overlays quantities already stored in ClientProjectionDetail.List and binds the adapter,
 * and the adapter's edit dialog writes changes back to that shared list, which SaveButton_Click
 * persists together with the load order line.
 */
using System;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Net;
using Android.OS;
using Android.Provider;
using Android.Runtime;
using Android.Text;
using Android.Text.Method;
using Android.Text.Style;
using Android.Text.Util;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using CalbeRix;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;

namespace DrameTia
{
	/// <summary>
	/// SingleTop launch mode means a relaunch while this activity is on top reuses the existing
	/// instance instead of stacking a new one.
	/// </summary>
	[Activity(Label = "Product Details", MainLauncher = false, LaunchMode = Android.Content.PM.LaunchMode.SingleTop)]
	public class LoadProjectionDetailsActivity : ElmetroActivity
	{
		/// <summary>
		/// Keyed by client id, it holds every history line of the selected product whose projection
		/// was positive, appended by GenerateDetailsFromProjection; the newest three per client
		/// become each row's history.
		/// </summary>
		public Dictionary<int, List<QtyHistoryByDate>> historyDetails = new Dictionary<int, List<QtyHistoryByDate>>();

		InventoryAdapter adapter;
		Button saveButton;
		ListView listView;
		/// <summary>
		/// True until RefreshList runs once; it gates DeserializeFile so stored quantities replace
		/// generated ones only on the first bind, and later edits are not reset.
		/// </summary>
		bool isFirstTime = true;
		/// <summary>
		/// Stays DateTime.MinValue when the nextDeliveryDate extra is absent; it is passed into
		/// every ClientProjectionDetail created here.
		/// </summary>
		DateTime nextDeliveryDate;
		/// <summary>
		/// Rows shown in the list; the adapter holds this same list, so the load total is the sum
		/// of its qty values.
		/// </summary>
		List<ClientProjectionDetail> ListByClient = new List<ClientProjectionDetail>();

		/// <summary>
		/// Distinct clients with a route on the chosen date, filled by GetClientsInRoute; when it
		/// is non-empty, GenerateDetailsFromProjection takes the route-wide path instead of the
		/// single-client path.
		/// </summary>
		List<Client> clientsInRoute = new List<Client>();

		TextView productName;
		TextView oh;
		TextView truckInventory;
		TextView nextServiceDate;
		TextView loadOrderTotal;

		Client selectedClient;
		ClientSalesProjection clientProjection;
		Product selectedProduct;
		/// <summary>
		/// Its UniqueId keys the stored per-client quantities, and its line for the selected
		/// product receives the total on save.
		/// </summary>
		public Order loadOrder;

		/// <summary>
		/// Extra keys read in OnCreate; nextDeliveryDate carries a DateTime tick count.
		/// </summary>
		public const string productIdIntent = "productId";
		public const string clientIdIntent = "clientId";
		public const string nextDeliveryDateIntent = "nextDeliveryDate";
		public const string loadOrderIdIntent = "loadOrderId";

		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);

			// Create your application here
			InitializeActivity();

			// Zero means the extra was absent; an id is looked up only when it is positive.
			int productId = 0;
			int clientId = 0;
			int load = 0;

			// Values go through ToString and Convert, so an extra stored as a string or as a
			// number parses the same way.
			if (Intent.Extras != null && Intent.Extras.Get(productIdIntent) != null)
				productId = Convert.ToInt32(Intent.Extras.Get(productIdIntent).ToString());

			if (Intent.Extras != null && Intent.Extras.Get(clientIdIntent) != null)
				clientId = Convert.ToInt32(Intent.Extras.Get(clientIdIntent).ToString());

			if (Intent.Extras != null && Intent.Extras.Get(loadOrderIdIntent) != null)
				load = Convert.ToInt32(Intent.Extras.Get(loadOrderIdIntent).ToString());

			if (Intent.Extras != null && Intent.Extras.Get(nextDeliveryDateIntent) != null)
				nextDeliveryDate = new DateTime(Convert.ToInt64(Intent.Extras.Get(nextDeliveryDateIntent).ToString()));

			if (productId > 0)
			{
				// FirstOrDefault leaves the field null when no item in the static list has the id.
				selectedProduct = Product.Products.Where(x => x.ProductId == productId).FirstOrDefault();
			}

			if (clientId > 0)
			{
				selectedClient = Client.Clients.Where(x => x.ClientId == clientId).FirstOrDefault();
			}

			if (load > 0)
			{
				loadOrder = Order.Orders.Where(x => x.OrderId == load).FirstOrDefault();
			}

			nextServiceDate.Text = nextDeliveryDate.ToShortDateString();
			productName.Text = selectedProduct.Name;
			// The two inventory labels differ only in the first argument passed to GetInventory.
			oh.Text = "OH: " + selectedProduct.GetInventory(true, false);
			truckInventory.Text = "Truck Inventory: " + selectedProduct.GetInventory(false, false);
			
			// With a client, clientsInRoute is still empty at this point, so
			// GenerateDetailsFromProjection takes its single-client branch; without a cached
			// projection for the client, the list is not bound.
			if (clientId > 0)
			{
				if (clientId > 0)
				{
					clientProjection = ClientSalesProjection.List.Where(x => x.Client.ClientId == selectedClient.ClientId).FirstOrDefault();
				}

				if (clientProjection != null)
				{
					GenerateDetailsFromProjection(nextDeliveryDate); ;
				}
			}
			else
			{
				// Without a client, the screen projects for the whole route on the earliest route
				// date after today; when no such route exists, the list stays unbound.
				DateTime dt = GetBestDateFromNow();
				if (dt != DateTime.MinValue)
				{
					SetNextServiceDate(dt);
				}
			}
		}

		void RefreshList()
		{
			// Runs only before the first bind, so quantities saved earlier for this order replace
			// the freshly projected ones.
			if (isFirstTime)
				DeserializeFile();

			// Each call builds a new adapter over the same ListByClient, so the total below sums
			// exactly what the rows show.
			adapter = new InventoryAdapter(this, ListByClient);
			listView.Adapter = adapter;

			// Lets the quantity button inside each row take focus and receive clicks.
			listView.DescendantFocusability = DescendantFocusability.AfterDescendants;
			listView.ItemsCanFocus = true;

			loadOrderTotal.Text = ListByClient.Sum(x => x.qty).ToString();
		}

		public void GetClientsInRoute(DateTime date)
		{
			// Uses DateTime equality, so only routes whose Date equals date exactly, time part
			// included, are taken.
			var routes = RouteEx.Routes.Where(x => x.Date == date);

			if (routes.Count() > 0)
			{
				// Both lists are emptied before refilling, so rows from an earlier date are
				// dropped before regeneration.
				clientsInRoute.Clear();
				ListByClient.Clear();

				foreach (RouteEx route in routes)
				{
					// Contains keeps each client once, even when several routes on the date point
					// at that client.
					if (!clientsInRoute.Contains(route.Client))
					{
						clientsInRoute.Add(route.Client);
					}
				}
			}
			else
			{
				ListByClient.Clear();
				clientsInRoute.Clear();
				clientsInRoute.Clear();
			}
		}

		//recalculate forecast
		public void GenerateDetailsFromProjection(DateTime date)
		{
			try
			{
				if (clientsInRoute.Count > 0)
				{
					List<ClientSalesProjection> salesProjections = new List<ClientSalesProjection>();

					foreach (var client in clientsInRoute)
					{
						// A cached projection is reused, otherwise one is calculated; a client for
						// which both give null is skipped.
						ClientSalesProjection projection = ClientSalesProjection.List.Where(x => x.Client.ClientId == client.ClientId).FirstOrDefault();
						if (projection == null)
						{
							projection = ClientSalesProjection.CalculateProjection(client);
						}

						if (projection != null)
							salesProjections.Add(projection);
					}

					Dictionary<int, List<NewLoadOrderTemplateActivity.ProductAvgPerClient>> avgPerClientDictionary = new Dictionary<int, List<NewLoadOrderTemplateActivity.ProductAvgPerClient>>();

					foreach (var projection in salesProjections)
					{
						// Earliest route after date for this client; a client without a later
						// route gets no row, because the projection window runs from date to that
						// route's date.
						var nextRoute = RouteEx.Routes.Where(x => x.Date > date && x.Client.ClientId == projection.Client.ClientId).OrderBy(x => x.Date).FirstOrDefault();
						if (nextRoute == null)
							continue;

						// The window is set before this client's history and projection are read.
						projection.SetNextServiceDateForLoad(date, nextRoute.Date);

						var details = projection.GetSalesHistory();

						foreach (var det in details)
						{
							if (det.ProductId == selectedProduct.ProductId)
							{
								// Only history lines of the selected product with a positive
								// projection count toward the row.
								double projectionCount = projection.GetProjectionForProduct(det.Product);
								if (projectionCount > 0)
								{
									if (!historyDetails.ContainsKey(det.ClientId))
									{
										historyDetails.Add(det.ClientId, new List<QtyHistoryByDate>(){new QtyHistoryByDate()
										{ 
											qty = det.Invoice_Qty,
											historyDate = det.When
										}});
									}
									else
									{
										historyDetails[det.ClientId].Add(new QtyHistoryByDate()
										{
											qty = det.Invoice_Qty,
											historyDate = det.When
										});
									}

									// Per client and product, totalAmount adds projectionCount
									// once per matching history line, and totalProjections counts
									// those lines; e.g. two lines with a projection of 4 give 8
									// and 2.
									if (!avgPerClientDictionary.ContainsKey(det.ClientId))
									{
										NewLoadOrderTemplateActivity.ProductAvgPerClient ppc = new NewLoadOrderTemplateActivity.ProductAvgPerClient()
										{
											productId = det.ProductId,
											totalAmount = projectionCount,
											totalProjections = 1,
											client = Client.Find(det.ClientId)
										};

										avgPerClientDictionary.Add(det.ClientId, new List<NewLoadOrderTemplateActivity.ProductAvgPerClient>() { ppc});
									}
									else
									{
										var existingPPC = avgPerClientDictionary[det.ClientId].Where(x => x.productId == det.ProductId).FirstOrDefault();
										if (existingPPC != null)
										{
											existingPPC.totalAmount += projectionCount;
											existingPPC.totalProjections += 1;
										}
										else
										{
											NewLoadOrderTemplateActivity.ProductAvgPerClient ppc = new NewLoadOrderTemplateActivity.ProductAvgPerClient()
											{
												productId = det.ProductId,
												totalAmount = projectionCount,
												totalProjections = 1,
												client = Client.Find(det.ClientId)
											};

											avgPerClientDictionary[det.ClientId].Add(ppc);
										}
									}
								}
							}
						}
					}

					// This second pass turns each accumulated entry for the selected product into
					// a row, rounding avgPerClient to Config.Round decimal places.
					foreach (var listOfPPC in avgPerClientDictionary.Values)
					{
						foreach (var proj in listOfPPC)
						{
							if (proj.productId == selectedProduct.ProductId)
							{
								var roundValue = Math.Round(proj.avgPerClient, Config.Round);

								ClientProjectionDetail det = new ClientProjectionDetail(loadOrder.UniqueId, selectedProduct.ProductId, (float)roundValue, proj.client, nextDeliveryDate);

								// Every client reaching this point has a historyDetails entry,
								// since both dictionaries are filled together in the loop above.
								var history = historyDetails.Where(x => x.Key == proj.client.ClientId).FirstOrDefault();
								// Sorted newest first, so det.history keeps at most the three
								// latest lines, with index 0 the newest; a client with fewer lines
								// gets fewer entries.
								var historicalList = history.Value.OrderByDescending(x => x.historyDate).ToList();
								for (int i = 0; i < 3; i++)
								{
									if (historicalList.Count() > i)
									{
										det.history.Add(new QtyHistoryByDate()
										{
											qty = historicalList[i].qty,
											historyDate = historicalList[i].historyDate
										});
									}
								}

								// Keeps one row per client; a second entry for the same client
								// adds its quantity to the existing row.
								var existing = ListByClient.Where(x => x.client.ClientId == proj.client.ClientId).FirstOrDefault();
								if (existing != null)
								{
									existing.qty += det.qty;
								}
								else
								{
									ListByClient.Add(det);
								}

							}
						}
					}
				}
				else if (clientProjection != null)
				{
					// The single-client path uses the same window as above, but only the first
					// matching history line with a positive projection makes the row, and its
					// value is not rounded.
					var nextRoute = RouteEx.Routes.Where(x => x.Date > date && x.Client.ClientId == selectedClient.ClientId).OrderBy(x => x.Date).FirstOrDefault();

					clientProjection.SetNextServiceDateForLoad(date, nextRoute.Date);

					var details = clientProjection.GetSalesHistory();

					foreach (var det in details)
					{
						if (det.ProductId == selectedProduct.ProductId)
						{
							double projection = clientProjection.GetProjectionForProduct(det.Product);
							if (projection > 0)
							{
								ClientProjectionDetail detail = new ClientProjectionDetail(loadOrder.UniqueId, selectedProduct.ProductId, (float)projection, selectedClient, nextDeliveryDate);
								ListByClient.Add(detail);
								break;// only need one record in this view
							}
						}
					}
				}

				// Reached after either branch, and also when neither applies; it binds whatever
				// ListByClient holds.
				RefreshList();
			}
			catch (Exception ex)
			{
				// Failures here are only logged; no dialog is shown.
				Logger.CreateLog(ex.ToString());
			}
		}

		void SetNextServiceDate(DateTime date)
		{
			// this will run as a thread
			ProgressDialog progress = ProgressDialog.Show(this, GetString(Resource.String.pleasewait),
				"Calculating sales projection", true);

			// Route lookup and window setup run on a pool thread; GenerateDetailsFromProjection is
			// posted back to the UI thread because it binds the ListView.
			System.Threading.ThreadPool.QueueUserWorkItem((object stt) =>
			{
				try
				{
					// With no client, the clients on date are collected first, so generation takes
					// the route-wide path.
					if (selectedClient == null)
					{
						GetClientsInRoute(date);

						RunOnUiThread(() =>
						{
							 GenerateDetailsFromProjection(date);
						});
					}
					else
					{
						// Emptying clientsInRoute makes GenerateDetailsFromProjection take its
						// single-client branch.
						clientsInRoute.Clear();
						clientsInRoute.Clear();

						var nextRoute = RouteEx.Routes.Where(x => x.Date > date && x.Client.ClientId == selectedClient.ClientId).OrderBy(x => x.Date).FirstOrDefault();
						
						clientProjection.SetNextServiceDateForLoad(date, nextRoute.Date);
						
						RunOnUiThread(() =>
						{
							GenerateDetailsFromProjection(date);
						});
					}
				}
				catch (Exception ex)
				{
					TrackError(ex);

					RunOnUiThread(() =>
					{
						progress.Hide();

						this.DisplayDialog(this.GetString(Resource.String.error), "Error calculating the sales projection for the next service date");
					});
				}
				finally
				{
					// Runs on success and on failure; posted UI actions run in order, so on
					// success the hide comes after the list has been generated.
					RunOnUiThread(() =>
					{
						progress.Hide();
					});
				}
			});
		}

		public DateTime GetBestDateFromNow()
		{
			try
			{
				// Only routes strictly after today qualify, so a route dated today is not chosen;
				// DateTime.MinValue signals that none was found or that the lookup failed.
				var route = RouteEx.Routes.Where(x => x.Date > DateTime.Today).OrderBy(x => x.Date).FirstOrDefault();
				if (route != null)
					return route.Date;

				return DateTime.MinValue;
			}
			catch
			{

				return DateTime.MinValue;
			}
		}

		void InitializeActivity()
		{
			SetContentView(Resource.Layout.load_projection_detail);
			saveButton = FindViewById<Button>(Resource.Id.saveBtn);
			listView = FindViewById<ListView>(Resource.Id.listView);

			saveButton.Click += SaveButton_Click;

			loadOrderTotal = FindViewById<TextView>(Resource.Id.loadTotalValue);
			productName = FindViewById<TextView>(Resource.Id.productName);
			oh = FindViewById<TextView>(Resource.Id.ohValue);
			truckInventory = FindViewById<TextView>(Resource.Id.truckInventoryValue);
			loadOrderTotal = FindViewById<TextView>(Resource.Id.loadTotalValue);
			nextServiceDate = FindViewById<TextView>(Resource.Id.nextServiceDateValue);
		}

		void SaveButton_Click(object sender, EventArgs e)
		{
			// Saves every entry in the shared ClientProjectionDetail.List, not only the rows shown
			// on this screen.
			foreach (var item in ClientProjectionDetail.List)
			{
				item.Save();
			}

			// Only an existing line for the product is updated; if the load order has no such
			// line, the order is not saved.
			var found = loadOrder.Details.Where(x => x.Product.ProductId == selectedProduct.ProductId).FirstOrDefault();
			if (found != null)
			{
				// The line quantity becomes the sum of all row quantities; e.g. rows of 2.5 and 4
				// give 6.5.
				found.Qty = (float)ListByClient.Sum(x => x.qty);

				loadOrder.Save();
			}

			Finish();
		}

		void DeserializeFile()
		{
			isFirstTime = false;

			foreach (var item in ListByClient)
			{
				// A stored entry matches on client, product and this load order's UniqueId, and
				// its qty replaces the projected one; rows without a match keep their projection.
				var existingQtyInSerializedFile = ClientProjectionDetail.List.Where(x => x.client.ClientId == item.client.ClientId && x.productId == item.productId && x.orderUniqueId == loadOrder.UniqueId).FirstOrDefault();
				if (existingQtyInSerializedFile != null)
				{
					item.qty = existingQtyInSerializedFile.qty;
				}
			}
		}

		/// <summary>
		/// Binds ListByClient rows to reusable row views, each showing the client, an editable
		/// quantity button and up to three past quantities.
		/// </summary>
		class InventoryAdapter : BaseAdapter
		{
			protected LoadProjectionDetailsActivity activity;

			public List<ClientProjectionDetail> Lines { get; set; }

			public InventoryAdapter(LoadProjectionDetailsActivity context, List<ClientProjectionDetail> details)
			{
				activity = context;
				Lines = details;
			}

			public override int Count
			{
				get { return Lines.Count; }
			}

			public override Java.Lang.Object GetItem(int position)
			{
				// Rows are read from Lines directly, so no item object is exposed.
				return null;
			}

			public override long GetItemId(int position)
			{
				return position;
			}

			public override View GetView(int position, View convertView, ViewGroup parent)
			{
				// convertView is null only for a freshly inflated row, which has no click handler
				// yet.
				bool first = convertView == null;

				var view = convertView ?? activity.LayoutInflater.Inflate(Resource.Layout.load_projection_detail_row, parent, false);
				var clientNameText = view.FindViewById<TextView>(Resource.Id.txtClientName);
				var button = view.FindViewById<Button>(Resource.Id.itemValueBtn);

				var lytHist1 = view.FindViewById<TextView>(Resource.Id.histLytValue1);
				var lytHist2 = view.FindViewById<TextView>(Resource.Id.histLytValue2);
				var lytHist3 = view.FindViewById<TextView>(Resource.Id.histLytValue3);
				var txtDate1 = view.FindViewById<TextView>(Resource.Id.histTxtDate1);
				var txtDate2 = view.FindViewById<TextView>(Resource.Id.histTxtDate2);
				var txtDate3 = view.FindViewById<TextView>(Resource.Id.histTxtDate3);



				ClientProjectionDetail det = Lines[position];

				// The tag ties the button to the row it currently shows, so HandleClick edits the
				// right detail even after the view is reused for another position.
				button.Tag = new T()
				{
					OrderDet = det,
					QtyButton = button
				};

				// All slots are reset to visible first, because a reused view may still carry
				// slots hidden for its previous row.
				lytHist1.Visibility = ViewStates.Visible;
				lytHist2.Visibility = ViewStates.Visible;
				lytHist3.Visibility = ViewStates.Visible;
				txtDate1.Visibility = ViewStates.Visible;
				txtDate2.Visibility = ViewStates.Visible;
				txtDate3.Visibility = ViewStates.Visible;

				// history is newest first, so the slots fill from oldest to newest; e.g. with two
				// entries slot 1 shows history[1], slot 2 shows history[0], and slot 3 is hidden.
				if (det.history.Count() > 2)
				{
					lytHist1.Text = det.history[2].qty.ToString();
					lytHist2.Text = det.history[1].qty.ToString();
					lytHist3.Text = det.history[0].qty.ToString();
					txtDate1.Text = det.history[2].historyDate.ToString("MM/dd/yy");
					txtDate2.Text = det.history[1].historyDate.ToString("MM/dd/yy");
					txtDate3.Text = det.history[0].historyDate.ToString("MM/dd/yy");
				}
				else if (det.history.Count() > 1)
				{
					lytHist3.Visibility = ViewStates.Invisible;
					txtDate3.Visibility = ViewStates.Invisible;
					lytHist1.Text = det.history[1].qty.ToString();
					lytHist2.Text = det.history[0].qty.ToString();
					txtDate1.Text = det.history[1].historyDate.ToString("MM/dd/yy");
					txtDate2.Text = det.history[0].historyDate.ToString("MM/dd/yy");
				}
				else if (det.history.Count() == 1)
				{
					lytHist3.Visibility = ViewStates.Invisible;
					txtDate3.Visibility = ViewStates.Invisible;
					lytHist2.Visibility = ViewStates.Invisible;
					txtDate2.Visibility = ViewStates.Invisible;
					lytHist1.Text = det.history[0].qty.ToString();
					txtDate1.Text = det.history[0].historyDate.ToString("MM/dd/yy");
				}
				else
				{
					lytHist3.Visibility = ViewStates.Invisible;
					txtDate3.Visibility = ViewStates.Invisible;
					lytHist2.Visibility = ViewStates.Invisible;
					txtDate2.Visibility = ViewStates.Invisible;
					lytHist1.Visibility = ViewStates.Invisible;
					txtDate1.Visibility = ViewStates.Invisible;
				}

				button.Text = det.qty.ToString();
				clientNameText.Text = det.client.ClientName;

				// Removing the handler before adding it keeps a single HandleClick subscription on
				// a reused button instead of one per bind.
				if (!first)
					button.Click -= HandleClick;

				button.Click += HandleClick;

				return view;
			}

			/// <summary>
			/// Derives from Java.Lang.Object so an instance can be stored in a View's Tag.
			/// </summary>
			private class T : Java.Lang.Object
			{
				public ClientProjectionDetail OrderDet { get; set; }
				public Button QtyButton { get; set; }
				public TextView Label { get; set; }
			}

			void HandleClick(object sender, EventArgs e)
			{
				var v = sender as Button;

				T orderDet = v.Tag as T;

				AlertDialog.Builder alert = new AlertDialog.Builder(activity);
				alert.SetTitle("Edit Qty for " + orderDet.OrderDet.client.ClientName);

				LayoutInflater factory = LayoutInflater.From(activity);
				View view = factory.Inflate(Resource.Layout.numeric_entry_dialog, null);
				EditText edit1 = view.FindViewById<EditText>(Resource.Id.editTextDialog);

				// Opens a decimal numeric keyboard, which matches the float parse in the OK
				// handler.
				edit1.InputType = Android.Text.InputTypes.ClassNumber | Android.Text.InputTypes.NumberFlagDecimal;

				edit1.Tag = orderDet;
				edit1.Text = orderDet.OrderDet.qty.ToString(CultureInfo.CurrentCulture);

				// Hides the dialog layout's other sections, leaving only the numeric field.
				var btnLayout = view.FindViewById<LinearLayout>(Resource.Id.txtLinesCount).Visibility = ViewStates.Gone;
				var layoutBtnLayout = view.FindViewById<LinearLayout>(Resource.Id.textLayout).Visibility = ViewStates.Gone;
				var palletLayout = view.FindViewById<LinearLayout>(Resource.Id.palletShowLayout);
				palletLayout.Visibility = ViewStates.Gone;
				var boxButtonEdit = view.FindViewById<EditText>(Resource.Id.boxBtnDialog);
				boxButtonEdit.Visibility = ViewStates.Gone;
				var boxButtonLytEdit = view.FindViewById<LinearLayout>(Resource.Id.boxBtnLayout);
				boxButtonLytEdit.Visibility = ViewStates.Gone;
				var unitLibLayout = view.FindViewById<LinearLayout>(Resource.Id.unitLibLayout).Visibility = ViewStates.Gone;

				edit1.SetSelectAllOnFocus(true);
				edit1.RequestFocus();

				alert.SetView(view);
				alert.SetPositiveButton(activity.GetString(Resource.String.ok), delegate(object sender1, DialogClickEventArgs e1)
				{
					float qty = 0;
					// Empty text leaves qty at 0, so clearing the field sets the quantity to zero;
					// text that does not parse in the current culture closes the dialog with
					// nothing changed.
					if (!string.IsNullOrEmpty(edit1.Text) && !float.TryParse(edit1.Text, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out qty))
						return;

					orderDet.OrderDet.qty = qty;

					// Matches on product, client, date and order unique id; an existing stored
					// entry gets the new qty, otherwise this row's own detail is added to the
					// shared list so SaveButton_Click will persist it.
					var matching = ClientProjectionDetail.List.Where(x => x.productId == orderDet.OrderDet.productId && x.client.ClientId == orderDet.OrderDet.client.ClientId && x.when == orderDet.OrderDet.when && x.orderUniqueId == orderDet.OrderDet.orderUniqueId).FirstOrDefault();
					
					if (matching != null)
					{
						matching.qty = qty;
					}
					else
					{
						ClientProjectionDetail.List.Add(orderDet.OrderDet);
					}

					// Rebuilds the adapter and the load total; the stored-quantity overlay does
					// not run again, since isFirstTime is already false once an adapter exists.
					activity.RefreshList();
				});

				alert.SetNegativeButton(activity.GetString(Resource.String.cancel), delegate(object sender1, DialogClickEventArgs e1)
				{
				});


				// The dialog can be closed only through OK or Cancel.
				alert.SetCancelable(false);
				AlertDialog dlg = alert.Create();

				dlg.Show();

				// Set after Show so the keyboard opens with the field and the window pans to keep
				// the field visible.
				dlg.Window.SetSoftInputMode(SoftInput.StateVisible | SoftInput.AdjustPan);
			}
		}
	}
}
