/*
 * Runs one inventory transfer screen, moving stock either onto or off the salesman's inventory
 * site, with the direction taken from the "action" intent extra. A product list is built from
 * Product.Products, and quantities are added through barcode scans or quantity dialogs. Each
 * change is rewritten to a per-direction temp file, so a reopened screen reloads the unsaved
 * entries. Saving applies the quantities to inventory through ApplyTransfer and writes a Transfer
 * file through SaveInFinalFile. Submitting also sends that file through DataAccess on a worker
 * thread, while ActivityState records the direction and the saved, sent and read-only flags. A
 * nested adapter shows one row per product, with an inner list of its detail lines.
 */
using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using System.Globalization;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using Android.OS;
using Android.Runtime;
using DrameTia;
using Android.Graphics;
using Android.Text.Method;
using Android.Text;

namespace CalbeRix
{
	/// <summary>
	/// SingleTop means that a new intent sent to this activity while it is on top reaches
	/// OnNewIntent on the existing instance, which is how intent-based scans get to
	/// handleDecodeData.
	/// </summary>
	[Activity (Label = "@string/inventoryTransfer", LaunchMode = LaunchMode.SingleTop, MainLauncher=false)]			
	[IntentFilter(new[] { "elmetro.newtransfer" }, Categories = new[] { Android.Content.Intent.CategoryDefault })]
	public class NewTransferActivity : ElmetroScannerActivity
	{
		// Passed to FindScannedProduct in handleDecodeData when a scan arrives as an intent.
		const string ourIntentAction = "elmetro.transfer";
		// These keys are read from the intent extras in OnCreate and also serve as keys in
		// ActivityState.State, where the value "1" marks a flag as set.
		const string actionIntent = "action";
		const string readOnlyIntent = "readOnlyIntent";
		const string savedIntent = "savedIntent";
		const string sentIntent = "sentIntent";

		// Built in OnCreate, one per direction from the enum name, e.g.
		// "On_temp_LoadOrderPath.xml". Its content is plain lines: the comment first, then one
		// separated record per detail, as written by SaveList and read by LoadList.
		string tempFile;
		public DrameTia.TransferAction transferAction;
		// True while the list shows every product. ChangeWhatIsListedClicked flips it, and the
		// search filter honours it by keeping only lines that have details when it is false.
		bool currentlyDisplayingAll = true;
		// Set whenever a detail is added or edited, or when the temp file was reloaded. It drives
		// the comment requirement on save, back and submit, and the discard prompt on back.
		public bool Changed { get; set; }
		// Once set after saving or submitting, editing buttons are disabled, ApplyTransfer does
		// nothing, and the row adapter shows inventory adjusted by the transferred quantity.
		public bool ReadOnly;
		// Stored as the first line of the temp file. When Config.TransferComment is on and there
		// are changes, it must be non-empty before saving, submitting or leaving.
		string comment = string.Empty;
		// Kept lower-cased so both the search handler and the filter toggle can use a plain
		// Contains test.
		string searchCriteria = "";
		// The other site in ButlerCustomization mode: the source for TransferAction.On and the
		// target for Off. A value of 0 means none was chosen, and SaveClicked then refuses to
		// save.
		int transferTruckSiteId;

		bool printed;
		// Once true, SaveInFinalFile returns at once, so the transfer file is written only once
		// per transfer.
		bool saved;
		bool sent;

		DatePickerDialogFragment dialog;
		// Expiration picked in LotExpClicked. AddNewLot reads it and resets it to MinValue after
		// using it.
		DateTime tempLotExp = DateTime.MinValue;

		// Expiration field of the most recent AddNewLot dialog, which LotExpClicked fills with the
		// picked date.
		EditText lotView;
		// Lot-expiration button of the most recently opened quantity dialog, stored untyped and
		// cast to Button where used. ProductLotButton_Click and AddNewLot write the chosen
		// expiration into it.
		object edit5;

		Spinner routeSpinner;

		Button printerButton;
		Button saveButton;
		Button filterButton;
		SearchView searchView;
		ListView listView;
		InventoryAdapter adapter;
		// Master list with one TransferLine per product. Its Details hold the entered quantities
		// and are what gets saved, printed and applied. The adapter's Lines may be a filtered
		// subset of it.
		List<TransferLine> productList;

		// Order matters: the direction must be known before tempFile is named and before the list
		// is built. In ButlerCustomization mode the site must be chosen before CreateProductList,
		// because the On branch lists nothing without a site.
		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);

			// The extras must carry "action". Any value other than "transferOn" is treated as
			// TransferAction.Off.
			string stringAction = Intent.Extras.Get(actionIntent).ToString();
			if (stringAction == "transferOn")
				transferAction = DrameTia.TransferAction.On;
			else
				transferAction = DrameTia.TransferAction.Off;

			tempFile = Path.Combine(Config.DataPath, string.Format("{0}_temp_LoadOrderPath.xml", transferAction.ToString()));

			SetContentView(Resource.Layout.NewTransferView);

			// Flags arrive as numeric strings, and any value above zero sets them, e.g. "1" gives
			// true and "0" gives false.
			if (this.Intent.Extras != null && this.Intent.Extras.Get(readOnlyIntent) != null)
				ReadOnly = Convert.ToInt32(this.Intent.Extras.Get(readOnlyIntent).ToString()) > 0;

			if (this.Intent.Extras != null && this.Intent.Extras.Get(savedIntent) != null)
				saved = Convert.ToInt32(this.Intent.Extras.Get(savedIntent).ToString()) > 0;

			if (this.Intent.Extras != null && this.Intent.Extras.Get(sentIntent) != null)
				sent = Convert.ToInt32(this.Intent.Extras.Get(sentIntent).ToString()) > 0;

			routeSpinner = FindViewById<Spinner>(Resource.Id.routeSpinner);

			printerButton = FindViewById<Button>(Resource.Id.button_printer);
			saveButton = FindViewById<Button>(Resource.Id.save);

			filterButton = FindViewById<Button>(Resource.Id.filterbutton);
			searchView = FindViewById<SearchView>(Resource.Id.searchView);

			listView = FindViewById<ListView>(Resource.Id.list);
			filterButton.Text = GetString(Resource.String.showonlyitems);


			// The route spinner is used only in ButlerCustomization mode; otherwise
			// transferTruckSiteId stays 0 and the branch site is used when saving.
			if (Config.ButlerCustomization)
			{
				routeSpinner.Visibility = ViewStates.Visible;
				// PopulateSpinners leaves the trailing prompt entry selected; the code below may
				// replace that with the site from an earlier transfer file.
				PopulateSpinners();

				if (transferAction == TransferAction.Off)
				{
					// When an Off transfer file already exists, the third field of its first line
					// is read as a site id and matched to a truck so that the same destination is
					// preselected.
					if (File.Exists(Config.TransferOffFile))
					{
						using (StreamReader reader = new StreamReader(Config.TransferOffFile))
						{
						 	var strippedLine = reader.ReadLine();
							var parts = strippedLine.Split('\u0014');

							var transferOffTruckString = parts[2];
							var transferOffTruck = Convert.ToInt32(transferOffTruckString, (IFormatProvider)CultureInfo.InvariantCulture);
							transferTruckSiteId = transferOffTruck;
							try
							{
								// Selecting the matching truck by name raises
								// RouteSpinner_ItemSelected, which resolves the name back to a
								// site id and rebuilds the list.
								var truckToGo = Truck.Trucks.FirstOrDefault(x => x.InventorySiteId == transferTruckSiteId);
								if (truckToGo != null)
								{
									SelectRouteByName(truckToGo.Name);
								}
							} catch { }
						}
					}
				}
				else
				{
					// For an existing On transfer file, the second field of its first line is read
					// as the site id instead.
					if (File.Exists(Config.TransferOnFile))
					{
						using (StreamReader reader = new StreamReader(Config.TransferOnFile))
						{
							var strippedLine = reader.ReadLine();
							var parts = strippedLine.Split('\u0014');

							var transferOffTruckString = parts[1];
							var transferOffTruck = Convert.ToInt32(transferOffTruckString, (IFormatProvider)CultureInfo.InvariantCulture);
							transferTruckSiteId = transferOffTruck;
							try
							{
								var truckToGo = Truck.Trucks.FirstOrDefault(x => x.InventorySiteId == transferTruckSiteId);
								if (truckToGo != null)
								{
									SelectRouteByName(truckToGo.Name);
								}
							}
							catch { }
						}
					}
				}
			}

			// GET THE PRODUCT LIST
			CreateProductList();

			// The initial order is by product name, which differs from RefreshList's
			// inventory-first order.
			productList = productList.OrderBy(x => x.Product.Name).ToList();

			// IF TEMP FILE EXISTS USE IT THE DATA
			if (File.Exists(tempFile))
			{
				// Reloaded entries are unsaved work, so Changed is set and the comment and discard
				// prompts apply.
				LoadList();
				Changed = true;
			}
				


			if (transferAction == TransferAction.Off)
				SetTitle(Resource.String.transferOff);
			else
				SetTitle(Resource.String.transferOn);

			// The adapter receives the productList reference itself, so it starts unfiltered and
			// sees detail edits made on those lines.
			adapter = new InventoryAdapter (this, productList);
			listView.Adapter = adapter;
			// AfterDescendants lets the quantity buttons inside each row take focus and clicks
			// instead of the row swallowing them.
			listView.DescendantFocusability = DescendantFocusability.AfterDescendants;
			listView.ItemsCanFocus = true;
			printerButton.Click += new EventHandler(PrintClicked);
			saveButton.Click += new EventHandler(SaveClicked);
			filterButton.Click += new EventHandler(ChangeWhatIsListedClicked);

			printerButton.Enabled = true;
			

			// In read-only mode only printing stays available. Changed is cleared so that leaving
			// does not ask about unsaved changes, even though a temp file was found.
			if (ReadOnly) {
				printerButton.Enabled = true;
				filterButton.Enabled = saveButton.Enabled = false;
				Changed = false;
			}

			searchView.SetIconifiedByDefault(true);
			searchView.QueryTextChange += SearchBar_QueryTextChange;
		}

		// Rebuilds the list after the site changes, overlays the temp file, then orders by current
		// inventory, highest first, then by name; e.g. A(5), B(0), C(5) becomes A, C, B. The new
		// adapter shows the full list regardless of the filter toggle.
		public void RefreshList()
		{
			CreateProductList();

			productList = productList.OrderBy(x => x.Product.Name).ToList();

			// IF TEMP FILE EXISTS USE IT THE DATA
			if (File.Exists(tempFile))
			{
				LoadList();
				Changed = true;
			}

			productList = productList.OrderByDescending(x => x.Product.CurrentInventory).ThenBy(x => x.Product.Name).ToList();

			adapter = new InventoryAdapter (this, productList);
			listView.Adapter = adapter;
		}

		// Filters the master list, not the adapter's current lines, so shortening the query widens
		// the results again; e.g. "cola" matches "Diet Cola" because both sides are lower-cased.
		void SearchBar_QueryTextChange(object sender, SearchView.QueryTextChangeEventArgs e)
		{
			searchCriteria = e.NewText.ToLowerInvariant();

			var listTofilter = productList;
			if (!currentlyDisplayingAll)
				listTofilter = listTofilter.Where(x => x.Details.Count > 0).ToList();

			adapter.Lines = listTofilter.Where (x => (x.Product.Name.ToLowerInvariant()).Contains (searchCriteria)).ToList ();
			adapter.NotifyDataSetChanged ();
		}

		// Registers an ActivityState for this type holding the direction when none exists yet. The
		// save and submit paths later call GetState and write flags into it without checking for
		// null, so they rely on this entry being present.
		protected override void OnStart()
		{
			base.OnStart();

			ActivityState state = ActivityState.GetState(this.GetType().FullName);

			if (state == null)
			{
				state = new ActivityState();
				state.ActivityType = this.GetType().FullName;
				var stringAction = Intent.Extras.Get(actionIntent).ToString();
				state.State[actionIntent] = stringAction;
				ActivityState.AddState(state);
			}

		}

		protected override void OnResume()
        {
            base.OnResume();
            LoadNextActivity();
        }

        // Two branches. In ButlerCustomization On mode, every product is listed, but only once a
        // source site is chosen; before that the list is empty. Otherwise only inventory-type
        // products with a category above 0 are listed.
        void CreateProductList()
		{
			productList = new List<TransferLine>();

			if (Config.ButlerCustomization && transferAction == TransferAction.On)
			{
				if (transferTruckSiteId > 0)
				{
					foreach (Product p in Product.Products)
					{
						// The line's default unit is the product's base unit, or null when it has
						// none.
						var um = p.UnitOfMeasures.FirstOrDefault(x => x.IsBase);
						productList.Add(new TransferLine() { Product = p, UoM = um });
					}
				}
			}
			else
			{
				foreach (var product in Product.Products.Where(x => x.CategoryId > 0 && x.ProductType == ProductType.Inventory))
				{
					// IF IT IS AN EXISTENT LOAD THIS PRODUCT HAS THE CAPACITY OF GO BELOW 0
					if (transferAction == TransferAction.Off && product.CurrentInventory <= 0 && !Config.CanGoBelow0)
						continue;

					var um = product.UnitOfMeasures.FirstOrDefault(x => x.IsBase);

					productList.Add (new TransferLine () { Product = product, UoM = um });
				}
			}
		}

		// Builds the site choices: the salesman's warehouse name, then the trucks linked to the
		// same warehouse location, excluding the salesman's own site. The prompt goes last; e.g.
		// routes 10, 11 and 12 all linked to one location, with salesman site 10, give the
		// warehouse name, truck 11, truck 12 and the prompt.
		public void PopulateSpinners()
		{
			var locationList = new List<string>();

			int salesmanSiteId = 0;
			var salesmanPosieble = Salesman.List.FirstOrDefault(x => x.Id == Config.SalesmanId);
			if (salesmanPosieble != null)
				salesmanSiteId = salesmanPosieble.InventorySiteId;

			var possibleRouteSiteIds = new List<int>();

			var salesmanWarehouse = RoutesWarehouseRelation.List.FirstOrDefault(x => x.RouteSiteId == salesmanSiteId);

			if (salesmanWarehouse != null)
			{
				locationList.Add(salesmanWarehouse.LocateName);
				// Collects every route site linked to the same warehouse location; only trucks on
				// those sites are offered.
				possibleRouteSiteIds.AddRange(RoutesWarehouseRelation.List.Where(x => x.LocationSiteId == salesmanWarehouse.LocationSiteId).Select(x => x.RouteSiteId));
			}


			foreach (var truck in Truck.Trucks)
			{
				if (truck.InventorySiteId == salesmanSiteId)
					continue;

				if (possibleRouteSiteIds.Any(x => x == truck.InventorySiteId))
					locationList.Add(truck.Name);
			}

			if (transferAction == TransferAction.On)
				locationList.Add("Select a Site to transfer from...");
			else
				locationList.Add("Select a Site to transfer to...");

			BottleLoginActivity.SpinnerAdapter route = new BottleLoginActivity.SpinnerAdapter(this, Resource.Layout.simple_spinner_item, locationList);
			route.SetDropDownViewResource(Android.Resource.Layout.SimpleSpinnerDropDownItem);
			routeSpinner.Adapter = route;

			// The handler is attached here, so it is in place before SelectRouteByName in OnCreate
			// changes the selection.
			routeSpinner.ItemSelected += RouteSpinner_ItemSelected;

			// The prompt sits last, so selecting it means no site is chosen and
			// transferTruckSiteId is left as it was.
			routeSpinner.SetSelection(locationList.Count - 1);

		}

		// Linear search by the entry's text; the first exact match wins, and with no match the
		// selection is left unchanged.
		private void SelectRouteByName(string name)
		{
			for (int i = 0; i < routeSpinner.Count; i++)
			{
				var entry = routeSpinner.GetItemAtPosition(i);
				if (entry != null && entry.ToString() == name)
				{
					routeSpinner.SetSelection(i);
					return;
				}
			}
		}

		// Maps the selected label back to a site id. The warehouse name gives its LocationSiteId
		// and a truck name gives the truck's site. The prompt matches neither, so nothing changes.
		void RouteSpinner_ItemSelected(object sender, AdapterView.ItemSelectedEventArgs e)
		{
			var routeName = routeSpinner.SelectedItem.ToString();

			var salesmanSiteId = 0;
			var salesmanPosieble = Salesman.List.FirstOrDefault(x => x.Id == Config.SalesmanId);
			if (salesmanPosieble != null)
				salesmanSiteId = salesmanPosieble.InventorySiteId;

			var possibleRouteSiteIds = new List<int>();


			var salesmanWarehouse = RoutesWarehouseRelation.List.FirstOrDefault(x => x.RouteSiteId == salesmanSiteId);

			// The warehouse entry is checked first, so a truck with the same name as the warehouse
			// is never reached.
			if (salesmanWarehouse != null && salesmanWarehouse.LocateName == routeName)
			{
				transferTruckSiteId = salesmanWarehouse.LocationSiteId;
				RefreshList();
				return;
			}


			var truck = Truck.Trucks.FirstOrDefault(x => x.Name == routeName);
			if (truck != null)
			{
				// A truck with no site id yields 0, which SaveClicked treats as no site chosen.
				transferTruckSiteId = truck.InventorySiteId.GetValueOrDefault();

				RefreshList();
			}
		}

		void PrintClicked (object s, EventArgs e1)
        {
			RecordGAEvent("PrintClicked button");

			// Print is passed as the callback, and it receives the requested copy count.
			PrinterProvider.PrintDocument(this, Print, 2);
		}

		// Returns an empty string on success or the error text to show. Each detail becomes an
		// InventoryLine whose Real is the entered quantity and whose Starting is the truck
		// quantity for the same lot, divided by the detail's unit conversion; e.g. 24 units with a
		// conversion of 12 gives Starting 2.
		string Print(int number)
		{
			if (number < 1)
				return GetString(Resource.String.wrongPrinterCopiesQty);

			// Prints under the first company in CompanyInfo.Companies.
			CompanyInfo.SelectedCompany = CompanyInfo.Companies[0];

			var printer = PrinterProvider.CurrentPrinter();

			var flag = true;

			List<InventoryLine> inventoryLines = new List<InventoryLine>();

			foreach (var transferLine in productList)
			{
				foreach (var detail in transferLine.Details)
				{
					var line = new InventoryLine()
					{
						Product = detail.Product,
						Lot = detail.Lot,
						UoM = detail.UoM,
						Real = detail.Qty
					};

					var truckProduct = transferLine.Product.ProductInv.TruckInventories.FirstOrDefault(x => x.Lot == detail.Lot);
					if (truckProduct != null)
					{
						line.Starting = truckProduct.CurrentQty;
						if (line.UoM != null)
							line.Starting /= line.UoM.Conversion;
					}

					inventoryLines.Add(line);
				}
			}

			// Prints the whole list once per copy and stops at the first copy the printer rejects,
			// returning the error text.
			for (int i = 0; i < number; i++)
			{
				var sentPrint = printer.PrintTransferOnOff(inventoryLines, transferAction == TransferAction.On, ReadOnly, comment);
				if (!sentPrint)
					return GetString(Resource.String.errorPrinting);
				else
					printed = ReadOnly;
			}

			// Reached only when every copy was sent, so printed ends true, which lets the back key
			// pass the PrintIsMandatory check.
			printed = flag;
			return string.Empty;
		}

		// Toggles between all products and only those with entered details, keeping the current
		// search. The button text names the mode the next tap switches to, and the flag is flipped
		// last, so the branch tests the mode being left.
		void ChangeWhatIsListedClicked(object s, EventArgs e)
		{
			RecordGAEvent("ChangeWhatIsListedClicked button");

			string newButtonText;
			List<TransferLine> newList;
			if (currentlyDisplayingAll) {
				
				newButtonText = GetString (Resource.String.showAll);
				newList = productList.Where (x => x.Details.Count > 0 && (x.Product.Name.ToLowerInvariant()).Contains (searchCriteria)).ToList ();
			} else {
				newButtonText = GetString (Resource.String.showonlyitems);
				newList = productList.Where (x => (x.Product.Name.ToLowerInvariant()).Contains (searchCriteria)).ToList ();

			}

			filterButton.Text = newButtonText;
			adapter.Lines = newList;
			adapter.NotifyDataSetChanged ();
			currentlyDisplayingAll = !currentlyDisplayingAll;
		}

		// The picker starts from DateTime.MinValue. DateSet passes the chosen DateTime as sender,
		// which is kept in tempLotExp for AddNewLot and shown in the expiration field.
		void LotExpClicked (object sender, EventArgs e)
		{
			DateTime date = DateTime.MinValue;
			DatePickerDialogFragment frag = new DatePickerDialogFragment (this, date);
			frag.DateSet += delegate(object sender1, EventArgs e1) {
				DateTime tempDate = (DateTime)sender1;
				tempLotExp = tempDate;
				lotView.Text = tempLotExp.ToShortDateString();
			};
			frag.Show(FragmentManager, null);
		}

		// The checks run in order: a missing comment, then a missing site in ButlerCustomization
		// mode, then a password or a confirmation. Each check that shows a dialog returns, so the
		// user must press Save again afterwards.
		void SaveClicked (object s, EventArgs e)
		{            
			RecordGAEvent("SaveClicked button");

			if (Changed && Config.TransferComment && string.IsNullOrEmpty(comment))
			{
				ShowCommentsDialog();
				return;
			}

			if (transferTruckSiteId == 0 && Config.ButlerCustomization)
			{
				var cosito = transferAction == TransferAction.On ? "Source" : "Destination";
				this.DisplayDialog("Alert", "Please enter a " + cosito + " Site" );
				return;
			}

			// The password is compared ignoring case with TransferPassword for On or
			// TransferOffPassword for Off. A match runs the same steps as ContinueSaving without a
			// second confirmation, while a mismatch saves nothing.
			if (Config.TransferPasswordAtSaving) 
			{
				AlertDialog.Builder alert = new AlertDialog.Builder (this);
				alert.SetMessage (GetString(Resource.String.enterpassword));
				alert.SetTitle (this.GetString(Resource.String.confirm_transaction));
				EditText edit = new EditText (this);
				edit.InputType = Android.Text.InputTypes.TextVariationPassword;
				edit.TransformationMethod = PasswordTransformationMethod.Instance;
				alert.SetView (edit);
				alert.SetPositiveButton (GetString(Resource.String.ok), (sender1, e1) => {

					string formatString = edit.Text;
					if (string.Compare(formatString, transferAction==TransferAction.On ? Config.TransferPassword : Config.TransferOffPassword, StringComparison.CurrentCultureIgnoreCase) == 0) {
						ApplyTransfer ();
						SaveInFinalFile ();

						printerButton.Enabled = true;
						filterButton.Enabled = saveButton.Enabled = false;
						ReadOnly = true;
						Changed = false;
						adapter.NotifyDataSetChanged ();

						// DELETE THIS VERY IMPORTANT 
						if (File.Exists(tempFile))
							File.Delete(tempFile);

						// Persisting readOnly as "1" keeps the transfer locked if the screen is
						// rebuilt from the stored state.
						ActivityState state = ActivityState.GetState(this.GetType().FullName);
						state.State[readOnlyIntent] = "1";
						ActivityState.Save();
					} else {
						this.DisplayDialog (GetString(Resource.String.error), GetString(Resource.String.wrongPassword));
					}
				});
				alert.SetNegativeButton (GetString(Resource.String.cancel), (sender1, e1) => {
				});
				alert.SetCancelable (false);

				AlertDialog passAlert = alert.Create ();
				passAlert.Show ();

				// Forces the soft keyboard open so the password can be typed at once.
				passAlert.Window.SetSoftInputMode (SoftInput.StateAlwaysVisible);
			} 
			else 
			{	
				ContinueSaving ();
			}


		}

		// ApplyTransfer must run before ReadOnly is set, because it returns at once when ReadOnly
		// is true. The temp file is deleted afterwards, so a later OnCreate does not reload
		// entries that were already applied to inventory.
		public void ContinueSaving()
		{
			this.DisplayDialog(GetString(Resource.String.warning), GetString(Resource.String.saveConfirmation), false, GetString(Resource.String.yes), GetString(Resource.String.no), (b, c) =>
			{
				ApplyTransfer();
				SaveInFinalFile();

				printerButton.Enabled = true;
				filterButton.Enabled = saveButton.Enabled = false;
				ReadOnly = true;
				Changed = false;
				adapter.NotifyDataSetChanged();

				// DELETE THIS VERY IMPORTANT 
				if (File.Exists(tempFile))
					File.Delete(tempFile);

				ActivityState state = ActivityState.GetState(this.GetType().FullName);
				state.State[readOnlyIntent] = "1";
				ActivityState.Save();
			});
		}

		// Writes the transfer file once; the saved flag blocks repeats. It returns without writing
		// when BranchSiteId is 0 or the salesman is not in Salesman.List.
		void SaveInFinalFile()
		{
			if (saved)
				return;

			if (Config.BranchSiteId == 0)
				return;

			var salesman = Salesman.List.FirstOrDefault(x => x.Id== Config.SalesmanId);
			if (salesman == null) 
				return;			

			int sourceSiteId = 0;
			int targetSiteId = 0;

			var transferDate = DateTime.Now;
			var recapDate = DateTime.Now;

			// By default Off moves stock from the salesman's site to the branch and On moves it
			// the other way.
			if (transferAction == TransferAction.Off) {
				sourceSiteId = salesman.InventorySiteId;
				targetSiteId = Config.BranchSiteId;
			} else {
				sourceSiteId = Config.BranchSiteId;
				targetSiteId = salesman.InventorySiteId;
			}

			// ButlerCustomization replaces the branch with the chosen site; e.g. Off with salesman
			// site 7 and chosen site 12 gives source 7 and target 12.
			if (Config.ButlerCustomization)
			{
				if (transferAction == TransferAction.Off) {
					sourceSiteId = salesman.InventorySiteId;
					targetSiteId = transferTruckSiteId;
				} else {
					sourceSiteId = transferTruckSiteId;
					targetSiteId = salesman.InventorySiteId;
				}
			}

			// The same lock guards SaveList, so the temp file and the transfer file are never
			// written at the same time through these methods.
			lock (FileOperationsLocker.lockFilesObject) {

				var filePath = transferAction == TransferAction.On ? Config.TransferOnFile : Config.TransferOffFile;
				Transfer transfer = new Transfer (transferAction, sourceSiteId, targetSiteId);

				// Butler Off transfers pass their extra fields through DataAccess.SyncSingleUDF
				// with "transferaction"/"butlertransferoff" and keep the returned value.
				if (Config.ButlerCustomization && transferAction == TransferAction.Off)
					transfer.ExtraFields = DataAccess.SyncSingleUDF("transferaction", "butlertransferoff", transfer.ExtraFields);

				foreach (var item in productList) {
					foreach (var det in item.Details) {
						// In Butler mode quantities are converted to base units and sent with unit
						// id 0; e.g. 2 of a unit with conversion 12 becomes 24. Otherwise the
						// entered quantity goes out with its unit id, or 0 when it has none. Both
						// branches use the absolute value.
						if (Config.ButlerCustomization) {
							var conversion = 1.0;
							if (det.UoM != null)
								conversion = det.UoM.Conversion;

							transfer.AddDetail (item.Product.ProductId, Math.Abs(det.Qty*(float)conversion), 0, det.Lot, det.LotExp);
						} else {
							
							transfer.AddDetail (item.Product.ProductId, Math.Abs (det.Qty), det.UoM != null ? det.UoM.Id : 0, det.Lot, det.LotExp);
						}
					}
				}

				// Saving the state marks the transfer as saved across restarts of the screen.
				transfer.SaveInFile ();
				saved = true;
				// SAVE THE STATE OF THE ACTIVITY
				ActivityState state = ActivityState.GetState(this.GetType().FullName);
				state.State[savedIntent] = "1";
				ActivityState.Save();
			}
		}

		// On Back, a missing required comment opens the comment dialog and returns false without
		// passing the key on. If printing is mandatory and not done, the key is consumed. With
		// unsaved changes the user must confirm, and a confirmed exit keeps the temp file so the
		// entries come back next time.
		public override bool OnKeyDown (Keycode keyCode, KeyEvent e)
		{
			if (keyCode == Keycode.Back)
            {
				if(Changed && Config.TransferComment && string.IsNullOrEmpty(comment))
				{
					ShowCommentsDialog();
					return false;
				}

				else if (!printed && Config.PrintIsMandatory)
				{
					this.DisplayDialog(GetString(Resource.String.error), GetString(Resource.String.printmandatory));
					return true;
				}

                else if(Changed)
                {
                    this.DisplayDialog(GetString(Resource.String.exit), GetString(Resource.String.exitwithoutsave), false, GetString(Resource.String.yes), GetString(Resource.String.no), (b, c) =>
                   {
					    ActivityState state = ActivityState.GetState(this.GetType().FullName);
					    if (state != null)
						    ActivityState.RemoveState(state);
					    this.Finish();
                   });

                    return true;
                }

				// With nothing pending the state entry is dropped, so the next visit starts fresh
				// from the intent extras.
				ActivityState state1 = ActivityState.GetState(this.GetType().FullName);
				if (state1 != null)
					ActivityState.RemoveState(state1);
			}

			// Once read-only, any leftover temp file is deleted on any key that reaches this
			// point. The Home menu item calls this method with a null event.
			if (ReadOnly && File.Exists(tempFile))
				File.Delete(tempFile);

			return base.OnKeyDown (keyCode, e);
		}

		// Discard is hidden once read-only, Submit is hidden once sent, and Send is always hidden.
		// SubmitTransfer calls InvalidateOptionsMenu so this method runs again after a send.
		public override bool OnCreateOptionsMenu(IMenu menu)
		{
			MenuInflater.Inflate (Resource.Menu.transfer_save_menu, menu);

			var menuItem = menu.FindItem (Resource.Id.menu_discardlist);
			if (menuItem != null) {
				menuItem.SetVisible (!ReadOnly);
			}
			menuItem = menu.FindItem (Resource.Id.action_submit);
			if (menuItem != null) {
				menuItem.SetVisible (!sent);
			}
			menuItem = menu.FindItem (Resource.Id.action_send);
			if (menuItem != null) {
				menuItem.SetVisible (false);
			}

			return true;
		}

		public override bool OnOptionsItemSelected(IMenuItem item)
		{
			// that's the upper-left target that the ActionBarDrawerToggle listens to.
			if (item.ItemId == Android.Resource.Id.Home)
			{
				// used to manage the backPres
				return OnKeyDown(Keycode.Back, null);
			}
			else if (item.ItemId == Resource.Id.action_send)
			{
				// Builds the same InventoryLine list as Print, with Starting converted into the
				// detail's unit, and hands it to PdfHelper for email.
				RecordGAEvent("menu option Send by email");

				var listToPrint = new List<DrameTia.InventoryLine>();
				foreach (var transferLine in productList)
				{
					foreach (var item2 in transferLine.Details)
					{
						var line = new InventoryLine()
						{
							Product = item2.Product,
							Lot = item2.Lot,
							UoM = item2.UoM,
							Real = item2.Qty
						};

						var truckProduct = transferLine.Product.ProductInv.TruckInventories.FirstOrDefault(x => x.Lot == item2.Lot);
						if (truckProduct != null) {
							line.Starting = truckProduct.CurrentQty;
							if (line.UoM != null)
								line.Starting /= line.UoM.Conversion;
						}
						
						listToPrint.Add(line);
					}
				}

				PdfHelper.SendTransferByEmail(listToPrint, transferAction == DrameTia.TransferAction.On, this);

				return true;
			}
			else if (item.ItemId == Resource.Id.addComment)
			{
				ShowCommentsDialog();
				return true;
			}
			else if (item.ItemId == Resource.Id.menu_discardlist)
			{
				// Discarding deletes the temp file and rebuilds the list in name order with no
				// details. The comment stays in memory.
				this.DisplayDialog(GetString(Resource.String.warning), GetString(Resource.String.clearConfirmation), false, GetString(Resource.String.yes), GetString(Resource.String.no), (b, c) =>
				{
				// SOME CLEANING
				if (File.Exists(tempFile))
					File.Delete(tempFile);
					// REFRESH THE LIST
					CreateProductList();
					productList = productList.OrderBy(x => x.Product.Name).ToList();
					Changed = false;
					adapter = new InventoryAdapter(this, productList);
					listView.Adapter = adapter;
				});
				return true;
            }
            else if (item.ItemId == Resource.Id.action_submit)
            {
				// Submit requires a comment in the same way as Save before asking for
				// confirmation.
				if (Changed && Config.TransferComment && string.IsNullOrEmpty(comment))
				{
					ShowCommentsDialog();
					return true;
				}

				this.DisplayDialog(GetString(Resource.String.exit), GetString(Resource.String.submitConfirmation), false, GetString(Resource.String.yes), GetString(Resource.String.no), (b, c) =>
			    {
					// SEND THE TRANSFER TO THE MOBILE_API
					SubmitTransfer();
				}, (b, c) => { });
                return true;
            }

			return base.OnOptionsItemSelected(item);
		}

        // Runs on a worker thread: it writes the file (a no-op if already saved), sends the
        // per-direction file, then applies the transfer (a no-op if Save already made it
        // read-only). Any exception is logged and turned into an error message. The finally block
        // always reports back on the UI thread.
        void SubmitTransfer()
        {
            ProgressDialog progress = ProgressDialog.Show(this, GetString(Resource.String.transfer), GetString(Resource.String.transferSubmitted), true);
            string responseMessage = null;
            bool errorDownloadingData = false;

			ThreadPool.QueueUserWorkItem(delegate
			{
                try
                {
					// SAVE THE FILE IN LOADORDERS FOLDER
					SaveInFinalFile();

					if (transferAction == DrameTia.TransferAction.On)
					{
						DataAccess.SendTransfer(Config.TransferOnFile);
					}
                    else
                    {
						DataAccess.SendTransfer(Config.TransferOffFile);
					}

					// APPLY TRANSFER TO THE INVENTORY
					ApplyTransfer();
                }
                catch (Exception ex)
                {
					RunOnUiThread(new Action(() => { progress.Hide(); }));
					errorDownloadingData = true;
                    responseMessage = "Error submitting the cycle count" + System.Environment.NewLine + ex.Message;
					Logger.CreateLog(ex);
                }
                finally
                {
                    RunOnUiThread(() =>
                    {
                        // SHOW SOME MSG
						var caption = GetString(Resource.String.error);
                        if (string.IsNullOrEmpty(responseMessage))
                        {
							responseMessage = "Cycle Count submitted successfully.";
							caption = GetString(Resource.String.good);
                        }

						RunOnUiThread(new Action(() => { progress.Hide(); }));
                        // No dialog is shown if the activity is already closing.
                        if (!IsFinishing)
                        {
                            if (errorDownloadingData)
                            {
                                this.DisplayDialog(caption, responseMessage);
                            }
                            else
                            {
								// Only when the success dialog is dismissed does the screen become
								// read-only and sent; sent then hides Submit through
								// InvalidateOptionsMenu.
								this.DisplayDialog(GetString(Resource.String.good), GetString(Resource.String.transferSubmitted), false, GetString(Resource.String.ok), null, (b, c) =>
                                {	
                                    printerButton.Enabled = true;
									filterButton.Enabled = saveButton.Enabled = false;
									ReadOnly = true;
									Changed = false;
									sent = true;
									// SAVE THE STATE OF THE ACTIVITY
									ActivityState state = ActivityState.GetState(this.GetType().FullName);
									state.State[sentIntent] = "1";
									ActivityState.Save();

									adapter.NotifyDataSetChanged();
                                    InvalidateOptionsMenu();
                                }, null);
                            }
                        }

                    });
                }
			});
        }

		// Each detail updates stock with a sign of -1 for Off and +1 for On, and records the same
		// quantity as transferred with the same sign. Inventory is then saved once for all
		// products. It does nothing when read-only, which keeps a saved transfer from being
		// applied twice.
		void ApplyTransfer()
		{
			if (ReadOnly)
				return;

			foreach (var item in productList)
			{
				foreach (var det in item.Details)
				{
					item.Product.UpdateInventory(det.Qty, det.UoM, det.Lot, det.LotExp, transferAction == TransferAction.Off ? -1 : 1);
					item.Product.AddTransferredInventory(det.Qty, det.UoM,  det.Lot, det.LotExp, transferAction == TransferAction.On ? 1 : -1);
				}
			}

			DataAccessEx.SaveInventory();
			Logger.CreateLog("Inventory saved");
		}

		// The field is prefilled with the current comment. OK stores the new text and rewrites the
		// temp file, so the comment survives even when no details exist yet. Cancel leaves the
		// comment unchanged.
		void ShowCommentsDialog()
        {
			var inflater = LayoutInflater.From(this);
			var view = inflater.Inflate(Resource.Layout.CommentsDialog, null, false);
			var builder = new AlertDialog.Builder(this);
			var question = view.FindViewById<TextView>(Resource.Id.label);
			question.Text = GetString(Resource.String.enterComment);
			builder.SetView(view);
			var userInput = view.FindViewById<EditText>(Resource.Id.inputText);
			userInput.Text = comment;

			builder.SetCancelable(false);
			builder.SetPositiveButton(GetString(Resource.String.ok), (sender, e) =>
			{
				comment = userInput.Text;
                SaveList();
			});

			AlertDialog alertDialog = null;

			builder.SetNegativeButton(GetString(Resource.String.cancel), (sender, e) =>
			{
				alertDialog.Cancel();
			});
			alertDialog = builder.Create();
			alertDialog.Show();
			alertDialog.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);
		}

		// Reads the first line as the comment, then one detail per line: product id, quantity, and
		// optionally unit id, lot and expiration ticks. E.g. fields 15, 2.5, 3, A1, 0 give product
		// 15, qty 2.5, unit 3, lot "A1" and LotExp equal to MinValue. A unit id not found in the
		// list becomes null.
		void LoadList()
		{
			if (File.Exists(tempFile))
			{
				using (StreamReader reader = new StreamReader(tempFile))
				{
					string line;
					comment = reader.ReadLine();
        			while ((line = reader.ReadLine()) != null)
        			{
						try
						{
							var strippedLine = line;
							var parts = strippedLine.Split('\u0014');

							var productIdString = parts[0];
							var qtyString = parts[1];

							var productID = Convert.ToInt32(productIdString, (IFormatProvider)CultureInfo.InvariantCulture);
							var qty = Convert.ToSingle(qtyString, (IFormatProvider)CultureInfo.InvariantCulture);

							UnitOfMeasure um = null;
							if (parts.Length > 2)
							{
								var uomIdString = parts[2];
								var uomId = Convert.ToInt32(uomIdString, (IFormatProvider)CultureInfo.InvariantCulture);
								um = UnitOfMeasure.List.FirstOrDefault(x => x.Id == uomId);
							}

							var lot = "";
							if (parts.Length > 3)
							{
								lot = parts[3];
							}

							DateTime date = DateTime.MinValue;
							if (parts.Length > 4)
							{
								date = new DateTime(Convert.ToInt64(parts[4]));
							}

							// Entries for products not in the current list are dropped, and a
							// malformed line is logged and skipped without stopping the load.
							var line1 = productList.FirstOrDefault(x => x.Product.ProductId == productID);
							if (line1 != null) {
								var det = new TransferLineDet ();
								det.Product = line1.Product;
								det.Qty = qty;
								det.UoM = um;
								det.Lot = lot;
								det.LotExp = date;

								line1.Details.Add (det);
							}
						}
						catch(Exception ex)
						{
							Logger.CreateLog(ex);
						}
				}

					reader.Close();
				}
			}
		}

		// Rewrites the whole temp file from productList on every change, in the exact field order
		// LoadList expects. A LotExp of MinValue writes 0 ticks and reads back as MinValue.
		public void SaveList()
		{
			lock (FileOperationsLocker.lockFilesObject) {

				if (File.Exists (tempFile))
					File.Delete (tempFile);;

				using (StreamWriter writer = new StreamWriter (tempFile, false)) {

					writer.WriteLine(comment);

					foreach (var line in productList) {
						foreach (var item in line.Details) {
							writer.Write (item.Product.ProductId);
							writer.Write ('\u0014');
							writer.Write (item.Qty.ToString(CultureInfo.InvariantCulture));
							writer.Write('\u0014');
							writer.Write(item.UoM != null ? item.UoM.Id: 0);
							writer.Write ('\u0014');
							writer.Write(item.Lot);
							writer.Write('\u0014');
							writer.Write(item.LotExp.Ticks);
							writer.WriteLine ();
						}
					}

					writer.Close ();
				}
			}
		}

        // With SingleTop, scans sent as intents arrive here instead of starting a new instance.
        protected override void OnNewIntent(Intent intent)
        {
            base.OnNewIntent(intent);
            handleDecodeData(intent);
        }

        void handleDecodeData(Intent i)
        {
			// THIS IS FOR A TRANSFER
			var product = this.FindScannedProduct(ourIntentAction, i, null);

			HandleScannedProduct(product);
		}

		// The barcode comes in as the sender string. The scanner is marked busy during the lookup
		// and released afterwards, all on the UI thread because the handling opens dialogs and
		// touches views.
		public override void OnDecodeData(object sender, EventArgs e)
		{
			RunOnUiThread(() => 
			{
				SetScannerWorking ();
				string barcode = (string)sender;

				var product = this.FindScannedProduct(barcode, null);

				HandleScannedProduct(product);

				ReleaseScanner ();
			});
		}

		// A null product is ignored. Lot-tracked products open the quantity dialog because a lot
		// must be chosen; any other product gets 1 added to a detail: the base-unit one first,
		// then one with no unit, and otherwise a new one in the line's default unit.
		public void HandleScannedProduct(Product product)
		{
			if (product != null)
			{
				// FIND THE PRODUCT IN THE CURRENTLIST
				var transferLine = productList.FirstOrDefault(x => x.Product.ProductId == product.ProductId);

				if (transferLine != null)
				{
					if (transferLine.Product.UseLot)
					{
						ShowQtyDialog(transferLine);
					}
					else
					{
						var line = transferLine.Details.FirstOrDefault(x => x.UoM != null && x.UoM.IsBase);
						if (line == null)
						{
							line = transferLine.Details.FirstOrDefault(x => x.UoM == null);
							if (line == null)
							{
								line = new TransferLineDet() { Product = transferLine.Product, UoM = transferLine.UoM };
								transferLine.Details.Add(line);
							}
						}

						// E.g. details of 2 cases and 3 base units become 2 cases and 4 base units
						// after a scan. The temp file is rewritten right away.
						line.Qty++;
						Changed = true;
						SaveList();

						SetViewToCurrentProduct(adapter.Lines, transferLine.Product);
					}
				}
				else
				{
					// Products that CreateProductList left out, such as out-of-stock items on Off,
					// end up here.
					this.DisplayDialog(GetString(Resource.String.warning), string.Format(GetString(Resource.String.productNotFound), product.Name));
				}
			}
		}

		// Searches the adapter's visible lines, which may be filtered, for the product. When
		// found, it stores the index, rebinds the adapter and scrolls to it. If the product is not
		// visible, nothing changes.
		void SetViewToCurrentProduct(List<TransferLine> source, Product prod)
		{
			var position = -1;
			for (int i = 0; i < source.Count; i++)
			{
				if (source[i].Product.ProductId == prod.ProductId)
				{
					position = i;
					break;
				}
			}

			if (position != -1 && listView != null)
			{
				currentPosition = position;
				listView.Adapter = adapter;
				listView.SetSelection(position);
				adapter.NotifyDataSetChanged();
			}
		}

		// Both adapters paint a row blue when their own position equals this value.
		int currentPosition = -1;

		#region Dialogs

		// Opens a dialog that adds a quantity to a product. The unit spinner lists the product's
		// unit family and preselects the line's unit or the family default. Lot-tracked products
		// show a lot button, plus an expiration button when Config.UseLotExpiration is set.
		public void ShowQtyDialog(TransferLine inventoryLine)
		{
            AlertDialog.Builder builder = new AlertDialog.Builder(this);
            builder.SetTitle(inventoryLine.Product.Name);

			LayoutInflater inflater = LayoutInflater.From (this);
			View view = inflater.Inflate(Resource.Layout.CustomAlert, null);

			EditText edit1 = view.FindViewById<EditText> (Resource.Id.edit1);
			edit1.InputType = Android.Text.InputTypes.ClassNumber | InputTypes.NumberFlagDecimal;
			edit1.Text = "1";

			LinearLayout caseLayout = view.FindViewById<LinearLayout> (Resource.Id.caseLayout);

			LinearLayout lotLayout = view.FindViewById<LinearLayout> (Resource.Id.lotLayout);
			Button edit2 = null;

			LinearLayout lotExpLayout = view.FindViewById<LinearLayout> (Resource.Id.lotExpLayout);
			lotExpLayout.Visibility = ViewStates.Gone;

			if (inventoryLine.Product.UseLot) {

				caseLayout.Visibility = ViewStates.Gone;
				lotLayout.Visibility = ViewStates.Visible;

				edit2 = view.FindViewById<Button> (Resource.Id.lotEdit);
				edit2.Text = "";
				edit2.Tag = inventoryLine.Product.ProductInv;
				edit2.Click += ProductLotButton_Click;

				if (Config.UseLotExpiration) {
					lotExpLayout.Visibility = ViewStates.Visible;
					edit5 = view.FindViewById<Button>(Resource.Id.lotExpEdit);
					DateTime date = DateTime.MinValue;
					((Button)edit5).Text = date != DateTime.MinValue ? date.ToShortDateString() : "";
					((Button)edit5).Tag = inventoryLine;
				}

			} else {
				caseLayout.Visibility = ViewStates.Gone;
				lotLayout.Visibility = ViewStates.Gone;
			}

			var productEdit = view.FindViewById<EditText>(Resource.Id.upcLayout);
			productEdit.Visibility = ViewStates.Gone;

			var productNameLayout = view.FindViewById<LinearLayout>(Resource.Id.productNameLayout);
			productNameLayout.Visibility = ViewStates.Gone;

			var uomLayout = view.FindViewById<LinearLayout>(Resource.Id.uomLayout);
			Spinner uomSpinner = null;
			if (!string.IsNullOrEmpty(inventoryLine.Product.UoMFamily))
			{
				var myUmList = UnitOfMeasure.List.Where(x => x.FamilyId == inventoryLine.Product.UoMFamily).ToList();
				if (myUmList.Count > 0)
				{
					uomSpinner = view.FindViewById<Spinner>(Resource.Id.unitUomSpinner);
					var adapter = new ArrayAdapter<string>(this, Android.Resource.Layout.SimpleSpinnerItem, myUmList.Select(x => x.Name).ToArray());
					adapter.SetDropDownViewResource(Android.Resource.Layout.SimpleSpinnerDropDownItem);
					uomSpinner.Adapter = adapter;

					if (inventoryLine.UoM != null)
					{
						var index = myUmList.FindIndex(x => x.Id == inventoryLine.UoM.Id);
						if (index != -1)
							uomSpinner.SetSelection(index);
					}
					else
					{
						var index = myUmList.FindIndex(x => x.IsDefault);
						if (index != -1)
							uomSpinner.SetSelection(index);
					}
				}
				else
					uomLayout.Visibility = ViewStates.Gone;
			}
			else
			{
				uomLayout.Visibility = ViewStates.Gone;
			}

			if (!Config.CanChangeUoMInTransfer && uomSpinner != null)
				uomSpinner.Enabled = false;

			edit1.SetSelectAllOnFocus(true);

			edit1.RequestFocus();
			builder.SetView(view);

			builder.SetPositiveButton(GetString(Resource.String.ok),
			(sender1, e1) => {
				// Non-numeric input, or a unit name not found by First, throws and shows the
				// invalid-value message. The quantity is made non-negative with Math.Abs.
				try {
					// GIVE ME THE QTY
					var qty = Math.Abs( Convert.ToSingle (edit1.Text));

					// GIVE ME THE CONVERSION
					var convertedQty = qty;

					// GIVE ME THE LOT
					var lot = "";
					if (edit2 != null)
						lot = edit2.Text;

					// GIVE ME THE DATE
					var expDate = DateTime.MinValue;

					// The expiration comes from the truck inventory entry with the same non-empty
					// lot, not from the expiration button.
					if (Config.UseLotExpiration && inventoryLine.Product != null)
					{
						var available = new List<TruckInventory>(inventoryLine.Product.ProductInv.TruckInventories);
						var product = available.Where(x => x.Lot == lot && !string.IsNullOrEmpty(x.Lot)).FirstOrDefault();
						if (product != null && product.Expiration != DateTime.MinValue)
							expDate = product.Expiration;
					}

					// GIVE ME THE UoM
					UnitOfMeasure unit = null;
					if (uomSpinner != null)
					{
						var selectedUnit = uomSpinner.GetItemAtPosition(uomSpinner.SelectedItemPosition).ToString();

						unit = UnitOfMeasure.List.First(x => x.Name == selectedUnit && x.FamilyId == inventoryLine.Product.UoMFamily);
					}

					if (unit != null)
					{
						convertedQty = qty*unit.Conversion;
					}

					// The check is made in base units against CurrentInventory minus
					// QtyTransferred; e.g. stock 10, QtyTransferred 4 and a unit conversion of 2
					// allow 3 (6 units) but reject 4 (8 units).
					if (transferAction == TransferAction.Off && convertedQty > inventoryLine.Product.CurrentInventory - inventoryLine.QtyTransferred && !Config.CanGoBelow0 )
					{
						this.DisplayDialog(GetString(Resource.String.error), string.Format(GetString(Resource.String.invalidTransferValue), inventoryLine.Product.CurrentInventory));
						return;
					}

					// A detail with the same lot and unit id (no unit counts as 0) is merged by
					// adding quantities in the entered unit, and its expiration is left as is;
					// e.g. 2 cases of lot "A1" plus 3 cases gives 5.
					var existingLine = inventoryLine.Details.FirstOrDefault(x => x.Lot == lot &&
																				(x.UoM != null ? x.UoM.Id : 0) == (unit != null ? unit.Id : 0));

					// SEE IF THIS LINE ALREADY EXIST
					if (existingLine != null)
						existingLine.Qty = existingLine.Qty + qty;

					else
						inventoryLine.Details.Add(new TransferLineDet() { Product = inventoryLine.Product, Qty = qty, UoM = unit, Lot = lot, LotExp= expDate});

					Changed = true;
					SaveList();

					SetViewToCurrentProduct(adapter.Lines, inventoryLine.Product);
				}
				catch
				{
					this.DisplayDialog(GetString(Resource.String.error), GetString(Resource.String.invalid_value));
				}
			});
			builder.SetNegativeButton(GetString(Resource.String.cancel),
			(sender1, e1) => {
			});
			builder.SetCancelable(false);
			AlertDialog dialog = builder.Create();
			dialog.Show();
			dialog.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);
		}

		// Edits one detail in place; the button's Tag carries the detail and transLine is its
		// parent. A quantity of 0 removes the detail without any stock check. Otherwise quantity,
		// unit, lot and expiration are replaced, with no merging into another detail that has the
		// same lot and unit.
		public void ShowEditQtyDialog(Button sender, TransferLine transLine)
		{
			var inventoryLine = sender.Tag as TransferLineDet;

			AlertDialog.Builder builder = new AlertDialog.Builder(this);
            builder.SetTitle(inventoryLine.Product.Name);

			LayoutInflater inflater = LayoutInflater.From (this);
			View view = inflater.Inflate(Resource.Layout.CustomAlert, null);

			EditText edit1 = view.FindViewById<EditText> (Resource.Id.edit1);
			edit1.InputType = Android.Text.InputTypes.ClassNumber | InputTypes.NumberFlagDecimal;
			edit1.Text = inventoryLine.Qty.ToString();

			LinearLayout caseLayout = view.FindViewById<LinearLayout> (Resource.Id.caseLayout);

			LinearLayout lotLayout = view.FindViewById<LinearLayout> (Resource.Id.lotLayout);
			Button edit2 = null;

			LinearLayout lotExpLayout = view.FindViewById<LinearLayout> (Resource.Id.lotExpLayout);
			lotExpLayout.Visibility = ViewStates.Gone;

			if (inventoryLine.Product.UseLot) {
				caseLayout.Visibility = ViewStates.Gone;
				lotLayout.Visibility = ViewStates.Visible;

				edit2 = view.FindViewById<Button> (Resource.Id.lotEdit);
				edit2.Text = inventoryLine.Lot;
				edit2.Tag = inventoryLine.Product.ProductInv;
				edit2.Click += ProductLotButton_Click;

				if (Config.UseLotExpiration) {
					lotExpLayout.Visibility = ViewStates.Visible;
					edit5 = view.FindViewById<Button>(Resource.Id.lotExpEdit);
					// If reading the expiration throws, the button is shown empty.
					DateTime date;
					try {
						date = inventoryLine.LotExp;
					} catch {
						date = DateTime.MinValue;
					}
					((Button)edit5).Text = date != DateTime.MinValue ? date.ToShortDateString() : "";
					((Button)edit5).Tag = inventoryLine;
				}

			} else {
				caseLayout.Visibility = ViewStates.Gone;
				lotLayout.Visibility = ViewStates.Gone;
			}

			var productEdit = view.FindViewById<EditText>(Resource.Id.upcLayout);
			productEdit.Visibility = ViewStates.Gone;

			var productNameLayout = view.FindViewById<LinearLayout>(Resource.Id.productNameLayout);
			productNameLayout.Visibility = ViewStates.Gone;

			var uomLayout = view.FindViewById<LinearLayout>(Resource.Id.uomLayout);
			Spinner uomSpinner = null;
			if (!string.IsNullOrEmpty(inventoryLine.Product.UoMFamily))
			{
				var myUMList = UnitOfMeasure.List.Where(x => x.FamilyId == inventoryLine.Product.UoMFamily).ToList();
				if (myUMList.Count > 0)
				{
					uomSpinner = view.FindViewById<Spinner>(Resource.Id.unitUomSpinner);
					var adapter = new ArrayAdapter<string>(this, Android.Resource.Layout.SimpleSpinnerItem, myUMList.Select(x => x.Name).ToArray());
					adapter.SetDropDownViewResource(Android.Resource.Layout.SimpleSpinnerDropDownItem);
					uomSpinner.Adapter = adapter;

					if (inventoryLine.UoM != null)
					{
						var index = myUMList.FindIndex(x => x.Id == inventoryLine.UoM.Id);
						if (index != -1)
							uomSpinner.SetSelection(index);
					}
					else
					{
						var index = myUMList.FindIndex(x => x.IsDefault);
						if (index != -1)
							uomSpinner.SetSelection(index);
					}
				}
				else
					uomLayout.Visibility = ViewStates.Gone;
			}
			else
			{
				uomLayout.Visibility = ViewStates.Gone;
			}

			if (!Config.CanChangeUoMInTransfer && uomSpinner != null)
				uomSpinner.Enabled = false;

			edit1.SetSelectAllOnFocus(true);

			edit1.RequestFocus();
			builder.SetView(view);

						builder.SetPositiveButton(GetString(Resource.String.ok),
			(sender1, e1) => {
				try {
					// GIVE ME THE QTY
					var qty = Math.Abs(Convert.ToSingle ( edit1.Text));
					if (qty == 0)
					{
						transLine.Details.Remove(inventoryLine);
					}
					else
					{
						// The detail's current quantity, in base units, is added back to the limit
						// because it is being replaced.
						var currentQty = inventoryLine.Qty;
						var baseQty = currentQty;

						if (inventoryLine.UoM != null)
							baseQty = baseQty*(float)inventoryLine.UoM.Conversion;

						var convertedQty = qty;

						// GIVE ME THE LOT
						var lot = "";
						if (edit2 != null)
							lot = edit2.Text;

						// GIVE ME THE DATE
						var expDate = DateTime.MinValue;

						if (Config.UseLotExpiration && inventoryLine.Product != null)
						{
							var available = new List<TruckInventory>(inventoryLine.Product.ProductInv.TruckInventories);
							var product = available.Where(x => x.Lot == lot && !string.IsNullOrEmpty(x.Lot)).FirstOrDefault();
							if (product != null && product.Expiration != DateTime.MinValue)
								expDate = product.Expiration;
						}

						// GIVE ME THE UoM
						UnitOfMeasure unit = null;
						if (uomSpinner != null)
						{
							var selectedUnit = uomSpinner.GetItemAtPosition(uomSpinner.SelectedItemPosition).ToString();

							unit = UnitOfMeasure.List.First(x => x.Name == selectedUnit && x.FamilyId == inventoryLine.Product.UoMFamily);
						}

						if (unit != null)
						{
							convertedQty = qty * unit.Conversion;
						}

						
						// E.g. CurrentInventory 10, QtyTransferred 8 and a detail of 4 base units
						// give a limit of 6: entering 6 is accepted and 7 is rejected.
						if (transferAction == TransferAction.Off && convertedQty > inventoryLine.Product.CurrentInventory - transLine.QtyTransferred + baseQty && !Config.CanGoBelow0)
						{
							this.DisplayDialog(GetString(Resource.String.error), string.Format(GetString(Resource.String.invalidTransferValue), inventoryLine.Product.CurrentInventory));
							return;
						}

						inventoryLine.LotExp = expDate;
						inventoryLine.Qty = qty;
						inventoryLine.UoM = unit;
						inventoryLine.Lot = lot;
					}					

					Changed = true;
					SaveList();

					SetViewToCurrentProduct(adapter.Lines, inventoryLine.Product);
				}
				catch
				{
					this.DisplayDialog(GetString(Resource.String.error), GetString(Resource.String.invalid_value));
				}
			});
			builder.SetNegativeButton(GetString(Resource.String.cancel),
			(sender1, e1) => {
			});
			builder.SetCancelable(false);
			AlertDialog dialog = builder.Create();
			dialog.Show();
			dialog.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);
		}

        // Lists the product's truck lots with expiration and quantity. For On, a "new lot" entry
        // is put first and preselected, and choosing it opens AddNewLot; any other pick is shifted
        // down by one to index availableLots. For Off nothing is preselected, so OK without a
        // choice changes nothing.
        protected void ProductLotButton_Click(object sender, EventArgs e)
        {
            ProductInventory inventory = (ProductInventory)(sender as Button).Tag;

            var availableLots = new List<TruckInventory> (inventory.TruckInventories);

            List<string> lotList = availableLots.Select(x => ((Context)this).GetString(Resource.String.numlot) + x.Lot + "    Exp: " + (x.Expiration != DateTime.MinValue ? x.Expiration.ToShortDateString() : string.Empty) + "\n" + ((Context)this).GetString(Resource.String.curQty) + x.CurrentQty).ToList();

            AlertDialog.Builder builder = new AlertDialog.Builder(this);
            builder.SetTitle(GetString(Resource.String.chosenlot));

            int which = -1;
            if (transferAction == TransferAction.On)
            {
                lotList.Insert(0, GetString(Resource.String.newLot));
                which = 0;
            }

			// The click handler updates the captured index, which the OK handler reads.
			builder.SetSingleChoiceItems(lotList.ToArray(), which, (s1, e1) => which=e1.Which);

            builder.SetCancelable(false);
			builder.SetPositiveButton(this.GetString(Resource.String.ok), (s2, e2) => {

				if (transferAction == TransferAction.On)
				{
					if (which == 0)
					{
						AddNewLot (availableLots, inventory.ProductId, sender as Button);
						return;
					} 
					else
						which--;
				}

				if (which > -1)
				{
					(sender as Button).Text = availableLots[which].Lot;

					if (Config.UseLotExpiration) {
						DateTime date = availableLots[which].Expiration;
						// Warns when another lot expires earlier than the chosen one, ignoring
						// lots with no expiration; e.g. lots expiring in 5 and 9 days, with the
						// 9-day lot picked. The chosen lot is already applied. "No" reopens the
						// chooser built from the same builder.
						var existingLot = availableLots.OrderBy(x => x.Expiration).Where(x => x.Expiration != DateTime.MinValue).FirstOrDefault();
						if (existingLot != null) {
							if (existingLot.Expiration < date) {
								this.DisplayDialog(GetString(Resource.String.warning), GetString (Resource.String.thereisalotwithlowerexpirationdate) + "(" + GetString(Resource.String.lotnumber) + ":" + availableLots [which].Lot + " Exp:" + availableLots [which].Expiration.ToShortDateString () + "). "+GetString (Resource.String.proceedanyway), false, GetString(Resource.String.yes), GetString(Resource.String.no), (b, c) => {}, (b, c) => {
									AlertDialog retryDialog = builder.Create();
									retryDialog.Show ();
								});
							}
						}

						// The chosen lot's expiration goes into the current dialog's expiration
						// button, and it is cleared when the lot has none.
						if (date != DateTime.MinValue) {
							((Button)(edit5)).Text = date.ToShortDateString();
						} else
							((Button)(edit5)).Text = "";
					}
				}
			});

			builder.SetNegativeButton(GetString(Resource.String.cancel), (s3, e3) => {

			});

			AlertDialog dialog = builder.Create();
			dialog.Show();
		}

		// Asks for a new lot, which must be non-empty and not already an existing lot. The
		// duplicate check uses the text as typed, while the lot is stored lower-cased, e.g. "AB12"
		// is saved as "ab12".
		protected void AddNewLot(List<TruckInventory> availableLots, int productId, Button b)
		{
			AlertDialog.Builder builder = new AlertDialog.Builder(this);
			builder.SetMessage("");

			var MyLayout = new LinearLayout(this);
			MyLayout.Orientation = Orientation.Vertical;

			var edit1 = new EditText(this);
			builder.SetTitle(GetString(Resource.String.enterlotnumber));
			edit1.InputType = Android.Text.InputTypes.ClassText;
			MyLayout.AddView(edit1);

			if (Config.UseLotExpiration) {

				var MyLayout1 = new LinearLayout(this);
				MyLayout.Orientation = Orientation.Vertical;
                
				// Not focusable, so tapping opens the date picker instead of the keyboard.
				lotView = new EditText(this);
				lotView.SetFocusable(Android.Views.ViewFocusability.NotFocusable);
				lotView.Hint = "Enter lot expiration:";
				lotView.Click += LotExpClicked;
				MyLayout1.AddView(lotView);
				MyLayout.AddView(MyLayout1);

			} 

			builder.SetView(MyLayout);

			builder.SetPositiveButton(GetString(Resource.String.ok),
					 (sender1, e1) =>
					 {
						 if (string.IsNullOrEmpty(edit1.Text))
						 {
							 this.DisplayDialog(GetString(Resource.String.error), GetString(Resource.String.lotisrequired));
						 }
						 else if (availableLots.FirstOrDefault(x => x.Lot == edit1.Text) != null )
						 {
							 this.DisplayDialog(GetString(Resource.String.error), GetString(Resource.String.lotalreadyexists));
						 }
						 else
						 {
							 var lowerLot = edit1.Text.ToLowerInvariant();
							 TruckInventory truckInventory = null;

							 if (Config.UseLotExpiration) 
							 {
							 	// Uses the date picked in LotExpClicked, shows it on the quantity
							 	// dialog's expiration button, and resets it so the next new lot
							 	// starts empty.
							 	if(tempLotExp != DateTime.MinValue)
							 	{
							 		truckInventory = new TruckInventory() {Lot = lowerLot, Expiration = tempLotExp};
                                    ((Button)(edit5 as Button)).Text = tempLotExp.ToShortDateString();
                                    tempLotExp = DateTime.MinValue;
                                } 
							 	else 
							 	{
							 		truckInventory = new TruckInventory() {Lot = lowerLot};
							 	}
							 } 
							 else 
							 {
							 	truckInventory = new TruckInventory() {Lot = lowerLot};
							 }

							 // The lot is added to the product's shared ProductInventory, so later
							 // lot lists and expiration lookups include it. The lot button's text
							 // becomes the value the quantity dialog reads as the lot.
							 var inv = ProductInventory.GetInventoryForProduct(productId);
							 inv.TruckInventories.Add(truckInventory);
							 ((Button)b).Text = lowerLot;
						 }
					 }
			);

			builder.SetNegativeButton(GetString(Resource.String.cancel),
			  (sender1, e1) =>
			  {

			  }
			);
			builder.SetCancelable(false);
			AlertDialog dialog = builder.Create();
			dialog.Show();

			dialog.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);
		}


		#endregion

		// Detaching a new EventHandler for the same method and instance removes the one added in
		// OnCreate, since delegates compare equal by target and method. The views and the adapter
		// are disposed afterwards.
		protected override void OnDestroy()
		{
			base.OnDestroy();

			saveButton.Click -= new EventHandler(SaveClicked);
			filterButton.Click -= new EventHandler(ChangeWhatIsListedClicked);
			printerButton.Click -= new EventHandler(PrintClicked);

			listView.Dispose();
			adapter.Dispose();

			printerButton.Dispose ();
			saveButton.Dispose ();
			filterButton.Dispose ();
			searchView.Dispose ();

			GC.Collect();
		}

		// Row adapter over TransferLine items. Lines can be swapped for a filtered list, followed
		// by NotifyDataSetChanged.
		class InventoryAdapter: BaseAdapter
		{
			public List<TransferLine> Lines {get;set;}

			NewTransferActivity activity;

			public InventoryAdapter (NewTransferActivity  context, List<TransferLine> productWithInventoryList)
			{
				Lines = productWithInventoryList;
				activity = context;
			}

			public override int Count
			{
				get { return Lines.Count; }
			}

			// if you want to have a strongly typed ProductWithInventory instance to work with.
			public override Java.Lang.Object  GetItem (int position)
			{
				// Returns no item, so the rows read Lines directly by position.
				return null;
			}

			// return the row id if you need it.
			public override long GetItemId (int position)
			{
				    return position;
			}

			// Create a new View for displaying this items data, or
			// re-use an existing one from convertView.

			public override View GetView (int position, View convertView, ViewGroup parent)
			{
				// The click handler is attached only to a freshly inflated view. Recycled views
				// keep their single handler and just get a new Tag, so one tap never opens two
				// dialogs.
				bool firstTime = convertView == null;
				View view = convertView ?? activity.LayoutInflater.Inflate (Resource.Layout.NewTransferListViewItem, parent, false);

				TextView buttonDesc  = view.FindViewById<TextView> (Resource.Id.ftitle);
				TextView currentInvTextView = view.FindViewById<TextView> (Resource.Id.tiProdPrice4);
				TextView startingInvTextView = view.FindViewById<TextView> (Resource.Id.tiProdPrice2);
				TextView uomTextView = view.FindViewById<TextView> (Resource.Id.expCategory);
				Button addQtyButton = view.FindViewById<Button> (Resource.Id.verButton);
				var lv = view.FindViewById<NonScrollListView>(Resource.Id.productListEditInv);

				var item = Lines[position];

				var multiplier = activity.transferAction == TransferAction.Off ? -1 : 1;

				buttonDesc.Text = item.Product.Name; // USE THE FRIENDLY PRODUCT NAME

				// In read-only mode the first figure subtracts the transferred quantity times the
				// direction sign; e.g. On with CurrentInventory 10 and QtyTransferred 4 shows 6.
				// The second figure is always the raw CurrentInventory.
				var currentInventory = Math.Round(item.Product.CurrentInventory, Config.Round);

					if(activity.ReadOnly)
						currentInventory = Math.Round(item.Product.CurrentInventory - (item.QtyTransferred * multiplier), Config.Round);

				currentInvTextView.Text = activity.GetString(Resource.String.curInventory) + " " + currentInventory.ToString ();
				startingInvTextView.Text = activity.GetString(Resource.String.startingInventory) + " " + Math.Round (item.Product.CurrentInventory, Config.Round).ToString();


					if (activity.ReadOnly)
						addQtyButton.Enabled = false;

				addQtyButton.Tag = item;

				if(firstTime)
				addQtyButton.Click += new EventHandler(AddQtyButtonClicked);

					// Products at or below zero stock are shown in red, and the others in RGB (1,
					// 124, 186).
					if (item.Product.CurrentInventory <= 0)
					{
						currentInvTextView.SetTextColor(Color.Red);
				    }
					else
					{
						currentInvTextView.SetTextColor(new Color(1, 124, 186));
					}

					if (item.UoM != null)
					{
						uomTextView.Text = activity.GetString(Resource.String.selectedUoM) + item.UoM.Name;
						uomTextView.Visibility = ViewStates.Visible;
					}
					else
						uomTextView.Visibility = ViewStates.Invisible;

				if (activity.currentPosition == position)
					view.SetBackgroundColor(Config.BlueColor);
				else
					view.SetBackgroundColor(Color.White);

				// A new inner adapter is bound on each call over the line's own Details list, so
				// detail edits appear on the next bind.
				lv.Adapter = new InventoryAdapter1(activity, item);

				return view;
			}

			void AddQtyButtonClicked (object sender, EventArgs e)
			{
				Button b = sender as Button;
				var line = b.Tag as TransferLine;
				activity.ShowQtyDialog (line);
			}


			/// <summary>
			/// Lists the detail lines of one product. Each button shows the quantity and opens
			/// ShowEditQtyDialog with the parent line, which is needed for removal and the stock
			/// check.
			/// </summary>
			class InventoryAdapter1 : BaseAdapter
			{
				public TransferLine TransLine { get; set; }
				public List<TransferLineDet> Lines { get; set; }

				NewTransferActivity activity;

				public InventoryAdapter1(NewTransferActivity context, TransferLine line)
				{
					TransLine = line;
					Lines = line.Details;
					activity = context;
				}

				public override int Count
				{
					get { return Lines.Count; }
				}

				// if you want to have a strongly typed ProductWithInventory instance to work with.
				public override Java.Lang.Object GetItem(int position)
				{
					return null;
				}

				// return the row id if you need it.
				public override long GetItemId(int position)
				{
						return position;
				}

				// Create a new View for displaying this items data, or
				// re-use an existing one from convertView.

				public override View GetView(int position, View convertView, ViewGroup parent)
				{
					bool firstTime = convertView == null;
					View view = convertView ?? activity.LayoutInflater.Inflate(Resource.Layout.NewTransferDetailListViewItem, parent, false);

					TextView uomTextView = view.FindViewById<TextView>(Resource.Id.tiProdPrice4);
					TextView lotTextView = view.FindViewById<TextView>(Resource.Id.tiSubTitle);
					Button addQtyButton = view.FindViewById<Button>(Resource.Id.verButton);

					var item = Lines[position];

					if (activity.ReadOnly)
						addQtyButton.Enabled = false;

					addQtyButton.Text = item.Qty.ToString();
					addQtyButton.Tag = item;

					if (firstTime)
						addQtyButton.Click += new EventHandler(EditQtyButtonClicked);

					if (item.UoM != null)
					{
						uomTextView.Text = activity.GetString(Resource.String.selectedUoM) + item.UoM.Name;
						uomTextView.Visibility = ViewStates.Visible;
					}
					else
						uomTextView.Visibility = ViewStates.Invisible;

					// The lot label is filled only for lot-tracked products.
					lotTextView.Text = item.Product.UseLot ? "Lot: " + item.Lot : "";

					if (activity.currentPosition == position)
						view.SetBackgroundColor(Config.BlueColor);
					else
						view.SetBackgroundColor(Color.White);

					return view;
				}

				void EditQtyButtonClicked(object sender, EventArgs e)
				{
					activity.ShowEditQtyDialog(sender as Button, TransLine);
				}
			}
		}

	}
}
