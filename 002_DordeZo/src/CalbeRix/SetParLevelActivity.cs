/*
 * Lets the user build a par-level list of product quantities and then print, email or send it. The
 * list starts from the saved DrameTia.ParLevel entries plus every product with a positive
 * CategoryId. Quantities are edited by tapping a row, scanning a barcode or searching. Every edit
 * rewrites a temp file of product-id/quantity pairs, which OnCreate reads back so unsaved work
 * survives a restart. Saving copies each line with a positive quantity into ParLevel.List and
 * persists it; depending on Config it also sends the list, then switches the screen to read-only
 * and records that in ActivityState under savedIntent.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Text;
using Android.Views;
using Android.Widget;

using DrameTia;

namespace CalbeRix
{
	/// <summary>
	/// SingleInstance means a later launch reuses this instance, so scanner intents with the
	/// "elmetro.parlevel" action reach OnNewIntent instead of creating a new activity.
	/// </summary>
	[Activity(Label = "@string/setParLevel", MainLauncher = false, LaunchMode = Android.Content.PM.LaunchMode.SingleInstance)]
	[IntentFilter(new[] { "elmetro.parlevel" }, Categories = new[] { "android.intent.category.DEFAULT" })]
	public class SetParLevelActivity : ElmetroScannerActivity
	{
		// Extra key whose integer value above zero sets canGetOut, which makes Save store the list
		// and close without confirming or sending; OnStart also records it in ActivityState.
		public const string canGetOutIntent = "canGetOutIntent";
		// Used both as an intent extra and as an ActivityState key; the value "1" marks the screen
		// read-only after a successful save.
		const string savedIntent = "printedIntent";
		const string ourIntentAction = "elmetro.parlevel";
		public bool ReadOnly { get; set; }
		// Path of the unsaved-edits file, shared by LoadList and SaveList and deleted after a
		// successful save.
		string tempFile;
		public bool canGetOut = false;

		// Holds default(DateTime) until a date is picked; SetShipDate compares its year with
		// DateTime.MinValue to tell whether one was chosen.
		DateTime setDate;
		Button viewPrintButton;
		Button saveButton;
		Button activeButton;
		Button searchButton;
		Button setDateButton;
		Button sendDataButton;
		Button emailSendButton;
		ListView listView;
		InventoryAdapter adapter;
		// Starts false to match the filtered list the adapter first shows; toggled by
		// ChangeWhatIsListedClicked and read by HandleScannedProduct to pick which list to scroll.
		bool currentlyDisplayingAll;
		DatePickerDialogFragment dialog;
		// Set by the row edit dialog and cleared on save; when true, Back asks for confirmation
		// before closing.
		bool changed;
		// Master list of lines; the adapter shows subsets holding the same InventoryLine objects,
		// so edits made through a row change this list too.
		List<InventoryLine> productList;

		// Fixed path under Config.DataPath, so the same file is found on every launch.
		public static string TempFile()
		{
			return Path.Combine(Config.DataPath, "temp_ParLevelPath.xml");
		}
		// Creates an ActivityState entry for this type only if none exists; an existing entry,
		// including any savedIntent flag, is left untouched.
		protected override void OnStart()
		{
			tempFile = TempFile();
			base.OnStart();
			ActivityState activityState = ActivityState.GetState(GetType().FullName);
			if (activityState == null)
			{
				activityState = new ActivityState();
				activityState.ActivityType = GetType().FullName;
				activityState.State[canGetOutIntent] = canGetOut ? "1" : "0";
				ActivityState.AddState(activityState);
			}
		}

		protected override void OnResume()
		{
			base.OnResume();

			searchButton.RequestFocus();
			LoadNextActivity();
		}

		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
			// Extras are read as text and parsed as integers; any value above zero means true, and
			// a missing extra leaves the default false.
			if (Intent.Extras != null && Intent.Extras.Get(savedIntent) != null)
			{
				ReadOnly = Convert.ToInt32(Intent.Extras.Get(savedIntent).ToString()) > 0;
			}

			if (Intent.Extras != null && Intent.Extras.Get(canGetOutIntent) != null)
			{
				canGetOut = Convert.ToInt32(Intent.Extras.Get(canGetOutIntent).ToString()) > 0;
			}

			SetContentView(Resource.Layout.SetParLevelLayout);

			viewPrintButton = FindViewById<Button>(Resource.Id.view_print_button);
			saveButton = FindViewById<Button>(Resource.Id.save_button);
			activeButton = FindViewById<Button>(Resource.Id.active_button);
			searchButton = FindViewById<Button>(Resource.Id.searchButton);
			setDateButton = FindViewById<Button>(Resource.Id.setDateButton);
			sendDataButton = FindViewById<Button>(Resource.Id.sendDataButton);
			emailSendButton = FindViewById<Button>(Resource.Id.emailSendButton);
			listView = FindViewById<ListView>(Resource.Id.list);

			// Each caption gets a trailing newline; the date caption instead passes the newline as
			// the format argument of its string resource.
			saveButton.Text = saveButton.Text + "\n";
			activeButton.Text = activeButton.Text + "\n";
			searchButton.Text = searchButton.Text + "\n";
			viewPrintButton.Text = viewPrintButton.Text + "\n";
			setDateButton.Text = string.Format(GetString(Resource.String.sdate), '\n');
			sendDataButton.Text = sendDataButton.Text + "\n";
			emailSendButton.Text = emailSendButton.Text + "\n";

			// Send and email stay hidden while editing; only the read-only branch below or a local
			// save can show them.
			sendDataButton.Visibility = emailSendButton.Visibility = ViewStates.Gone;
			if (string.IsNullOrEmpty(Config.InventoryRequestEmail))
			{
				emailSendButton.Enabled = false;
			}

			productList = new List<InventoryLine>();
			// Saved par levels come first, each with Real set to its stored quantity.
			foreach (var prod in DrameTia.ParLevel.List)
			{
				productList.Add(new InventoryLine
				{
					Product = prod.Product,
					Real = prod.Qty
				});
			}

			// For each categorised product already present with a positive quantity, Starting is
			// set to -1 and no line is added; otherwise a line with quantity 0 is appended.
			// Example: saved product 7 with Qty 5 stays as one line marked -1, while unsaved
			// product 8 gets a new zero line.
			foreach (Product p in DrameTia.Product.Products.Where(x => x.CategoryId > 0))
			{
				float real = 0;
				int starting = 0;

				InventoryLine il = productList.FirstOrDefault(x => x.Product.ProductId == p.ProductId);
				if (il != null)
				{
					if (il.Real > 0)
					{
						il.Starting = -1;
						continue;
					}
				}

				productList.Add(new InventoryLine { Product = p, Real = real, Starting = starting });
			}

			// With LoadOrderEmpty set and nothing saved, every quantity is forced to 0.
			if (Config.LoadOrderEmpty && ParLevel.List.Count == 0)
			{
				foreach (var line in productList)
					line.Real = 0;
			}

			// Sorting happens before the temp file is applied; LoadList matches by ProductId, so
			// the order does not affect it.
			productList = SortDetails.SortedDetails(productList).ToList();

			tempFile = TempFile();
			// Quantities from the unsaved-edits file override the values built above.
			if (File.Exists(tempFile))
				LoadList();

			// The first view holds only lines with a positive quantity or marked -1.
			adapter = new InventoryAdapter(this, productList.Where(x => x.Real > 0 || x.Starting == -1).ToList());

			listView.Adapter = adapter;
			// These settings let the quantity button inside each row take focus and clicks.
			listView.DescendantFocusability = DescendantFocusability.AfterDescendants;
			listView.ItemsCanFocus = true;

			viewPrintButton.Click += PrintClicked;
			saveButton.Click += SaveClicked;
			activeButton.Click += ChangeWhatIsListedClicked;
			searchButton.Click += SearchClicked;
			setDateButton.Click += SetDateClicked;
			sendDataButton.Click += SendDataButton_Click;
			emailSendButton.Click += EmailSendButton_Click;

			viewPrintButton.Enabled = true;

			// Read-only hides the editing buttons; send and email become Visible only with
			// Config.SendLoadOrder, otherwise Invisible, which keeps their space in the layout.
			if (ReadOnly)
			{
				viewPrintButton.Enabled = true;
				activeButton.Visibility = saveButton.Visibility = setDateButton.Visibility = searchButton.Visibility = ViewStates.Gone;
				sendDataButton.Visibility = emailSendButton.Visibility = Config.SendLoadOrder ? ViewStates.Visible : ViewStates.Invisible;
			}
		}

		// Builds a plain-text body from DrameTia.ParLevel.List, not productList, so it shows the
		// last stored list rather than unsaved edits.
		void EmailSendButton_Click(object sender, EventArgs e)
		{
			RecordGAEvent("EmailSendButton button");
			if (string.IsNullOrEmpty(Config.InventoryRequestEmail))
			{
				this.DisplayDialog(GetString(Resource.String.error), GetString(Resource.String.voided_lo_warn));
				return;
			}

			// Width to which the total label is left-padded; a 6-character label gets 44 spaces,
			// then the total is appended. Quantities are padded the same way to 20 characters, and
			// new string throws if a text is longer than its width.
			int orderLineSpace = 50;
			var message = new StringBuilder();
			message.Append(GetString(Resource.String.load_order_request));
			message.Append(System.Environment.NewLine);
			message.Append(System.Environment.NewLine);
			message.Append(GetString(Resource.String.date) + DateTime.Now.ToString(CultureInfo.InvariantCulture));
			message.Append(System.Environment.NewLine);
			message.Append(GetString(Resource.String.vendor) + Config.VendorName);
			message.Append(System.Environment.NewLine);
			message.Append(GetString(Resource.String.salesman) + Config.SalesmanId.ToString(CultureInfo.InvariantCulture));
			message.Append(System.Environment.NewLine);
			message.Append(System.Environment.NewLine);

			float total = 0;
			string line = GetString(Resource.String.pqty);
			line = line + new string(' ', 20 - line.Length);
			message.Append(line);
			message.Append(GetString(Resource.String.pitem));
			message.Append(System.Environment.NewLine);

			foreach (var detail in DrameTia.ParLevel.List)
			{
				line = detail.Qty.ToString(CultureInfo.InvariantCulture);
				line = line + new string(' ', 20 - line.Length) + detail.Product.Name;
				message.Append(line);
				message.Append(System.Environment.NewLine);
				total += detail.Qty;
			}

			message.Append(System.Environment.NewLine);
			line = GetString(Resource.String.total);
			line = new string(' ', orderLineSpace - line.Length) + line;
			message.Append(line);
			message.Append(total.ToString(CultureInfo.InvariantCulture));

			// ACTION_SEND with type message/rfc822 lets the user pick a mail client; if none can
			// start, the exception is logged and an error dialog shown.
			Intent emailIntent = new Intent(Intent.ActionSend);
			emailIntent.SetType("message/rfc822");
			emailIntent.PutExtra(Intent.ExtraEmail, new string[] { Config.InventoryRequestEmail });
			emailIntent.PutExtra(Intent.ExtraSubject, string.Format(GetString(Resource.String.loadOrderRequestSubject), Config.VendorName, Config.SalesmanId.ToString(CultureInfo.CurrentCulture)));
			emailIntent.PutExtra(Intent.ExtraText, message.ToString());
			try
			{
				StartActivity(emailIntent);
			}
			catch (Exception exc)
			{
				Logger.CreateLog(exc);
				this.DisplayDialog(GetString(Resource.String.error), GetString(Resource.String.no_client));
			}
		}

		// After a yes answer it rebuilds ParLevel.List from lines with positive quantity and saves
		// it locally before sending, so the local list is kept even if sending fails. On success
		// it marks the state read-only, deletes the temp file and closes.
		void SendDataButton_Click(object sender, EventArgs e)
		{
			RecordGAEvent("SendDataButton button");
			this.DisplayDialog(GetString(Resource.String.title_activity_print_load_order), GetString(Resource.String.on_hand_warn1), false, GetString(Resource.String.yes), GetString(Resource.String.no),
				(sender1, e1) =>
				{
					DrameTia.ParLevel.List.Clear();
					foreach (var line in productList)
					{
						if (line.Real > 0)
							DrameTia.ParLevel.List.Add(new DrameTia.ParLevel() { Product = line.Product, Qty = line.Real });
					}

					DrameTia.ParLevel.SaveList();

					try
					{
						DrameTia.DataAccess.SendParLevel();
						viewPrintButton.Enabled = true;
						activeButton.Visibility = saveButton.Visibility = setDateButton.Visibility = searchButton.Visibility = ViewStates.Gone;
						ReadOnly = true;

						ActivityState activityState = ActivityState.GetState(GetType().FullName);
						activityState.State[savedIntent] = "1";
						ActivityState.Save();

						if (File.Exists(tempFile))
							File.Delete(tempFile);

						FinishMe();
					}
					catch (Exception exc)
					{
						this.DisplayDialog(GetString(Resource.String.error), GetString(Resource.String.conn_server_err));
						DrameTia.Logger.CreateLog(exc);
					}
				}, null);
		}

		void SetDateClicked(object sender, EventArgs e)
		{
			RecordGAEvent("Set Date button");
			SetShipDate();
		}

		void PrintClicked(object s, EventArgs e)
		{
			RecordGAEvent("PrintClicked button");

			PrinterHandler();
		}


		public void SetShipDate()
		{
			// Defaults to tomorrow, or reopens on the previously picked date.
			var dt = DateTime.Today.AddDays(1);
			if (setDate.Year != DateTime.MinValue.Year)
				dt = setDate;
			var dialog = new DatePickerDialogFragment(this, dt);
			dialog.DateSet += (object sender, EventArgs e) =>
			{
				DateTime dt1 = (DateTime)sender;
				setDate = dt1;
			};

			dialog.Show(FragmentManager, null);
		}

		void PrinterHandler()
		{
			// Printit is the callback that does the printing; PrintDocument is passed 1 as the
			// third argument.
			DrameTia.PrinterProvider.PrintDocument(this, Printit, 1);
		}

		// Returns an empty string on success or an error message otherwise. It rebuilds
		// ParLevel.List in memory without saving it, selects the first company and prints number
		// times, stopping at the first failure. Example: number 2 with a failed second print
		// returns printer_error after one copy.
		string Printit(int number)
		{
			if (number < 1)
				return GetString(Resource.String.lo_copy_err);

			DrameTia.ParLevel.List.Clear();
			foreach (var line in productList)
			{
				if (line.Real > 0)
					DrameTia.ParLevel.List.Add(new DrameTia.ParLevel() { Product = line.Product, Qty = line.Real });
			}

			DrameTia.CompanyInfo.SelectedCompany = DrameTia.CompanyInfo.Companies[0];
			IPrinter printer = DrameTia.PrinterProvider.CurrentPrinter();

			for (int i = 0; i < number; i++)
			{
				var ret = printer.PrintOrderLoad(ReadOnly);

				if (!ret)
					return GetString(Resource.String.printer_error);
			}

			return string.Empty;
		}

		void ChangeWhatIsListedClicked(object s, EventArgs e)
		{
			RecordGAEvent("ChangeWhatIsListedClicked button");
			List<InventoryLine> tList;
			string caption;

			if (currentlyDisplayingAll)
			{
				caption = GetString(Resource.String.show_only_on_hand) + "\n";
				// The filtered list is rebuilt on each toggle, so lines whose quantity became
				// positive since the last toggle appear.
				tList = productList.Where(x => x.Real > 0 || x.Starting != 0).ToList();
			}
			else
			{
				caption = GetString(Resource.String.show_all) + "\n";
				tList = productList;
			}

			activeButton.Text = caption;
			adapter.Lines = tList;
			adapter.NotifyDataSetChanged();

			currentlyDisplayingAll = !currentlyDisplayingAll;
		}

		// Three paths: with canGetOut it stores and closes; without SendLoadOrder it confirms,
		// stores locally and goes read-only; otherwise it confirms, stores, sends and goes
		// read-only only if sending succeeds.
		void SaveClicked(object s, EventArgs e)
		{
			RecordGAEvent("SaveClicked button");
			if (canGetOut)
			{
				UpdateLoadOrder();
				FinishMe();
			}
			else
			{
				if (!Config.SendLoadOrder)
				{
					this.DisplayDialog(GetString(Resource.String.title_activity_print_load_order), GetString(Resource.String.par_level_warn), false, GetString(Resource.String.yes), GetString(Resource.String.no),
				(sender1, e1) =>
				{
					// Stores locally only; nothing is sent on this path.
					UpdateLoadOrder();

					viewPrintButton.Enabled = true;
					activeButton.Visibility = saveButton.Visibility = setDateButton.Visibility = searchButton.Visibility = ViewStates.Gone;
					if (Config.SendLoadOrder) 
						sendDataButton.Visibility = emailSendButton.Visibility = ViewStates.Visible;

					ActivityState activityState = ActivityState.GetState(this.GetType().FullName);
					ReadOnly = true;
					activityState.State[savedIntent] = "1";
					ActivityState.Save();

					changed = false;
					if (File.Exists(tempFile))
						File.Delete(tempFile);

					adapter.NotifyDataSetChanged();

				}, null);

					return;
				}

				this.DisplayDialog(GetString(Resource.String.title_activity_print_load_order), GetString(Resource.String.on_hand_warn1), false, GetString(Resource.String.yes), GetString(Resource.String.no),
					(sender1, e1) =>
					{
						DrameTia.ParLevel.List.Clear();
						foreach (var line in productList)
						{
							if (line.Real > 0)
								DrameTia.ParLevel.List.Add(new DrameTia.ParLevel() { Product = line.Product, Qty = line.Real });
						}

						DrameTia.ParLevel.SaveList();
						// changed is cleared before sending, so after a failed send Back closes
						// without asking, and the local list stays saved.
						changed = false;

						try
						{
							DrameTia.DataAccess.SendParLevel();
							viewPrintButton.Enabled = true;
							activeButton.Visibility = saveButton.Visibility = setDateButton.Visibility = searchButton.Visibility = ViewStates.Gone;
							ReadOnly = true;

							ActivityState activityState = ActivityState.GetState(this.GetType().FullName);
							activityState.State[savedIntent] = "1";
							ActivityState.Save();

							if (File.Exists(tempFile))
								File.Delete(tempFile);

							adapter.NotifyDataSetChanged();
						}
						catch (Exception exc)
						{
							this.DisplayDialog(GetString(Resource.String.error), GetString(Resource.String.conn_server_err));
							DrameTia.Logger.CreateLog(exc);
						}
					}, null);
			}
		}

		// Replaces the whole ParLevel list with the lines that have a positive quantity, so lines
		// set to zero drop out, and persists it.
		void UpdateLoadOrder()
		{
			DrameTia.ParLevel.List.Clear();

			foreach (var line in productList)
			{
				if (line.Real > 0)
					DrameTia.ParLevel.List.Add(new DrameTia.ParLevel() { Product = line.Product, Qty = line.Real });
			}

			DrameTia.ParLevel.SaveList();
		}

		// Shows a one-line input dialog; OK filters productList by case-insensitive substring
		// match on the product name, and empty input matches every line. currentlyDisplayingAll is
		// left unchanged.
		void SearchClicked(object s, EventArgs e)
		{
			RecordGAEvent("SearchClicked button");

			LayoutInflater layoutInflater = LayoutInflater.From(this);
			View inputView = layoutInflater.Inflate(Resource.Layout.productsearchlayout, null);

			Android.App.AlertDialog.Builder builder = new Android.App.AlertDialog.Builder(this);
			builder.SetView(inputView);

			TextView tv = inputView.FindViewById<TextView>(Resource.Id.label);
			tv.Text = GetString(Resource.String.search_for_product);
			EditText userInput = inputView.FindViewById<EditText>(Resource.Id.editTextDialogUserInput);
			userInput.Text = "";
			userInput.SetLines(1);
			userInput.SetMinLines(1);
			userInput.SetMaxLines(1);

			builder.SetCancelable(false);
			builder.SetPositiveButton(GetString(Resource.String.ok),
				delegate
				{
					String upper = userInput.Text.ToUpper();

					var tList = productList.Where(x => x.Product.Name.ToUpper().Contains(upper));
					adapter.Lines = tList.ToList();
					adapter.NotifyDataSetChanged();
				});

			builder.SetNegativeButton(GetString(Resource.String.cancel), delegate { return; });

			var dialog = builder.Create();
			dialog.Show();
			dialog.Window.SetSoftInputMode(SoftInput.StateVisible);
		}

		// Unhooks every click handler and disposes the Java-backed views and adapter before
		// forcing a garbage collection.
		protected override void OnDestroy()
		{
			base.OnDestroy();

			saveButton.Click -= SaveClicked;
			activeButton.Click -= ChangeWhatIsListedClicked;
			searchButton.Click -= SearchClicked;
			viewPrintButton.Click -= PrintClicked;
			setDateButton.Click -= SetDateClicked;
			sendDataButton.Click -= SendDataButton_Click;
			emailSendButton.Click -= EmailSendButton_Click;  

			if (dialog != null)
				dialog.Dispose();
			dialog = null;

			setDateButton.Dispose();
			listView.Dispose();
			adapter.Dispose();
			viewPrintButton.Dispose();
			saveButton.Dispose();
			activeButton.Dispose();
			searchButton.Dispose();
			sendDataButton.Dispose();
			emailSendButton.Dispose();

			GC.Collect();
		}

		// Back is consumed by returning true, so the default close never runs; FinishMe closes
		// instead, after confirmation when there are unsaved edits.
		public override bool OnKeyDown([GeneratedEnum] Keycode keyCode, KeyEvent e)
		{
			if (keyCode == Keycode.Back)
			{
				if (changed)
				{
					this.DisplayDialog(GetString(Resource.String.warning), GetString(Resource.String.close_without_save), false, GetString(Resource.String.yes), GetString(Resource.String.no),
									(sender1, e1) =>
									{
										FinishMe();
									}, null);
				}
				else
				{
					FinishMe();
				}

				return true;
			}

			return base.OnKeyDown(keyCode, e);
		}

		// Removing the ActivityState entry lets the next launch start fresh through OnStart.
		void FinishMe()
		{
			ActivityState activityState = ActivityState.GetState(GetType().FullName);
			if (activityState != null)
			{
				ActivityState.RemoveState(activityState);
			}
			Finish();
		}

		// Each line holds a product id and a quantity joined by the U+0014 separator written by
		// SaveList, both parsed with the invariant culture. Example: a line for product 42 with
		// quantity 12.5 sets that line's Real to 12.5. Malformed lines are logged and skipped, and
		// unknown ids are ignored.
		void LoadList()
		{
			if (File.Exists(tempFile))
			{
				using (StreamReader reader = new StreamReader(tempFile))
				{
					String line;
					while ((line = reader.ReadLine()) != null)
					{
						try
						{
							String[] strArr = line.Split('\u0014');
							int productID = Convert.ToInt32(strArr[0], CultureInfo.InvariantCulture);
							float real = Convert.ToSingle(strArr[1], CultureInfo.InvariantCulture);

							InventoryLine line1 = productList.FirstOrDefault(x => x.Product.ProductId == productID);
							if (line1 != null)
							{
								line1.Real = real;
							}
						}
						catch (Exception e)
						{
							Logger.CreateLog(e);
						}
					}

					reader.Close();
				}
			}
		}

		// Holds the shared file lock while rewriting the whole file with only positive quantities,
		// so setting a line to zero removes it from the file.
		public void SaveList()
		{
			lock (FileOperationsLocker.lockFilesObject)
			{
				if (File.Exists(tempFile))
					File.Delete(tempFile);

				using (var printWriter = new StreamWriter(tempFile, false))
				{
					foreach (InventoryLine line in productList)
					{
						if (line.Real > 0)
						{
							printWriter.Write(line.Product.ProductId);
							printWriter.Write('\u0014');
							printWriter.Write(line.Real.ToString(CultureInfo.InvariantCulture));
							printWriter.WriteLine();
						}
					}

					printWriter.Close();
				}
			}
		}

		protected override void OnNewIntent(Intent intent)
		{
			base.OnNewIntent(intent);

			// A scan delivered as an intent goes through the same handling as a decoded barcode.
			handleDecodeData(intent);
		}

		private void handleDecodeData(Intent i)
		{
			Product product = this.FindScannedProduct(ourIntentAction, i, null);
			HandleScannedProduct(product);
		}

		public override void OnDecodeData(object sender, EventArgs e)
		{
			// The decode event is handled on the UI thread, because it touches the adapter and
			// list view; sender carries the barcode text.
			RunOnUiThread(() =>
			{
				string barcode = (string)sender;
				Product product = this.FindScannedProduct(barcode, null);
				HandleScannedProduct(product);
			});
		}

		// A recognised scan adds 1 to that product's quantity (3 becomes 4), rewrites the temp
		// file and scrolls to the product; a null product is ignored, and changed is not set.
		void HandleScannedProduct(Product product)
		{
			if (product != null)
			{
				InventoryLine ill = productList.FirstOrDefault(x => x.Product.ProductId == product.ProductId);
				ill.Real += 1;


				SaveList();

				if (currentlyDisplayingAll)
				{
					SetViewToCurrentProduct(productList, product);
				}
				else
				{
					SetViewToCurrentProduct(productList.Where(x => x.Real > 0 || x.Starting != 0).ToList(), product);
				}
			}
		}

		public SetParLevelActivity()
		{
		}

		// Searches source linearly by ProductId; if found, it makes source the adapter's list,
		// rebinds it and selects that row, otherwise the view is left unchanged.
		void SetViewToCurrentProduct(List<InventoryLine> source, Product prod)
		{
			int position = -1;
			for (int i = 0; i < source.Count; i++)
			{
				if (source[i].Product.ProductId == prod.ProductId)
				{
					position = i;
					break;
				}
			}

			if (position != -1)
			{
				adapter.Lines = source;
				listView.Adapter = adapter;
				listView.SetSelection(position);
				adapter.NotifyDataSetChanged();

			}
		}

		// Binds InventoryLine rows to PaymentDetailLayout, hiding its clear button and total;
		// GetItem returns null, so rows are located by position only.
		class InventoryAdapter : BaseAdapter
		{
			public List<DrameTia.InventoryLine> Lines { get; set; }
			SetParLevelActivity activity;

			public InventoryAdapter(SetParLevelActivity context, List<DrameTia.InventoryLine> productWithInventoryList)
			{
				this.Lines = productWithInventoryList;
				activity = context;
			}

			public override int Count
			{
				get { return Lines.Count; }
			}

			public override Java.Lang.Object GetItem(int position)
			{
				return null;
			}

			public override long GetItemId(int position)
			{
				return position;
			}

			public override View GetView(int position, View convertView, ViewGroup parent)
			{
				// True when the row was just inflated; a recycled row already has HandleClick
				// attached, which is removed before being added again so each button keeps one
				// handler.
				bool cleanContracts = convertView == null;

				var view = convertView ?? activity.LayoutInflater.Inflate(Resource.Layout.PaymentDetailLayout, parent, false);

				var productOHText = view.FindViewById<TextView>(Resource.Id.productText);
				var detailsText = view.FindViewById<Button>(Resource.Id.detailsText);
				var label = view.FindViewById<TextView>(Resource.Id.label);
				var textTotal = view.FindViewById<TextView>(Resource.Id.textTotal);
				var btnClear = view.FindViewById<Button>(Resource.Id.btnClear);

				btnClear.Visibility = ViewStates.Invisible;
				textTotal.Visibility = ViewStates.Invisible;

				if (Config.HideProdOnHand)
					label.Visibility = ViewStates.Invisible;

				var originalColor = label.CurrentTextColor;

				var inventory = Lines[position];

				productOHText.Text = inventory.Product.Name;

				if (activity.ReadOnly)
					detailsText.Enabled = false;

				if (!cleanContracts)
					detailsText.Click -= HandleClick;

				// Zero or negative quantities display as "0".
				if (inventory.Real > 0)
					detailsText.Text = inventory.Real.ToString(CultureInfo.CurrentCulture);
				else
					detailsText.Text = "0";

				// The tag carries the line, its button and its label so the shared HandleClick
				// knows which row was tapped; T derives from Java.Lang.Object because View.Tag
				// holds Java objects.
				detailsText.Tag = new T { InventoryLine = inventory, TextBox = detailsText, Label = label };
				detailsText.Click += HandleClick;

				label.SetTextColor(new Color(1, 124, 186));

				// The label shows Product.CurrentInventory, formatted in the current culture.
				label.Text = activity.GetString(Resource.String.onHand) +
							   (inventory.Product.CurrentInventory).ToString(CultureInfo.CurrentCulture);

				return view;
			}

			/// <summary>
			/// Opens a numeric input dialog for the tapped row's quantity. On save, the text is
			/// parsed, the temp file rewritten, changed set and the list refreshed. Example:
			/// entering 2.5 sets Real to 2.5 and the button text to "2.5".
			/// </summary>
			void HandleClick(object sender, EventArgs e)
			{
				var senderAsButton = sender as Button;
				var t = senderAsButton.Tag as T;
				// Prepare the alert box
				Android.App.AlertDialog.Builder alert = new Android.App.AlertDialog.Builder(activity);

				// Set the message of the box
				alert.SetMessage(t.InventoryLine.Product.Name);

				// Set the header/title of the alert box
				alert.SetTitle(activity.GetString(Resource.String.changeParLevelNeed));

				// Set an EditText view to get user input (e.g. number)
				var edit = new EditText(activity);
				// The editor carries the same tag, and the save handler reads the row through it.
				edit.Tag = senderAsButton.Tag;
				edit.SetSelectAllOnFocus(true);

				if (t != null)
					edit.Text = t.InventoryLine.Real.ToString();

				edit.InputType = InputTypes.NumberFlagDecimal | InputTypes.ClassNumber;

				alert.SetView(edit);

				alert.SetPositiveButton(activity.GetString(Resource.String.save), (sender1, e1) =>
				{
					T thistInI=edit.Tag as T;
					InventoryLine inventory = thistInI.InventoryLine;
					if (edit.Text.Length > 0)
					{
						try
						{
							// Parses with the current culture, unlike the temp file's invariant
							// format; on a parse failure the old value is restored and an error is
							// shown.
							inventory.Real = Convert.ToSingle(edit.Text);

							t.TextBox.Text = edit.Text;
						}
						catch
						{
							edit.Text = inventory.Real.ToString();
							t.TextBox.Text = edit.Text;
							activity.DisplayDialog(activity.GetString(Resource.String.error), activity.GetString(Resource.String.invalidvalue));
						}
					}
					else
					{
						// Empty input clears a positive quantity to 0; a value of zero or less is
						// left as it is.
						if (inventory.Real > 0)
							inventory.Real = 0;
					}

					// The temp file is rewritten after every save press, including one that failed
					// to parse.
					activity.SaveList();

					thistInI.Label.SetTextColor(new Color(1, 124, 186));
					activity.changed = true;

					NotifyDataSetChanged();
				});

				alert.SetNegativeButton(activity.GetString(Resource.String.cancel), (sender1, e1) =>
				{
					return;
				});

				alert.SetCancelable(false);
				var dialog = alert.Create();
				dialog.Show();
				dialog.Window.SetSoftInputMode(SoftInput.StateVisible);


			}

		}

		// Row holder stored in the quantity button's Tag and copied to the edit dialog's EditText.
		class T: Java.Lang.Object
		{
			public DrameTia.InventoryLine InventoryLine { get; set; }
			public Button TextBox { get; set; }
			public TextView Label { get; set; }
		}

	}
}
