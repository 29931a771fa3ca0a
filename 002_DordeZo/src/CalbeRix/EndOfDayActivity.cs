/*
 * Runs the end-of-day close for a route: the driver works through steps (route returns, ending
 * inventory, load order, par levels, clock out, report printing), and each step's handler sets a
 * static flag and writes it to an ActivityState entry through UpdateStatus. OnCreate resets those
 * flags and reads them back from the Intent extras under the same keys, so the screen can resume a
 * half-finished close. The end-of-day button checks the required steps against configuration, then
 * EndOfDayHandler runs SendAll on a worker thread. SendAll performs a fixed series of uploads, and
 * each one records a "sent" marker in the same ActivityState. After a failure, a retry skips the
 * uploads that already succeeded.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Android.App;
using Android.Content;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.OS;

using System.IO;
using Android.Content.PM;
using System.Threading;
using System.Runtime.CompilerServices;
using Android.Content.Res;
using System.Security;
using Android.Provider;

namespace CalbeRix
{
	[Activity(Label = "@string/endOfDayClose", MainLauncher = false, LaunchMode = LaunchMode.SingleInstance)]
	public class EndOfDayActivity : ElmetroActivity
	{
		/// <summary>
		/// Keys shared by the Intent extras read in OnCreate and the ActivityState entries written
		/// by UpdateStatus; each holds "1" or "0" for one end-of-day step.
		/// </summary>
		const string loadOrderIntent = "loadOrderIntent";
		const string parLevelIntent = "parLevelIntent";
		const string routeReturnsIntent = "routeReturnsIntent";
		const string endInventoryIntent = "endInventoryIntent";
		const string canLeaveScreenIntent = "canLeaveScreenIntent";
		const string reportsPrintedIntent = "reportsPrintedIntent";
		const string clockedOutIntent = "clockedOutIntent";
		const string cycleCountIntent = "cycleCountIntent";
		const string sentAllIntent = "sentAllIntent";

		/// <summary>
		/// Keys for per-upload markers kept in the same ActivityState during SendAll; a stored "1"
		/// makes the matching Send method skip its upload on a later attempt.
		/// </summary>
		const string ordersSentIntent = "ordersSentIntent";
		const string paymentsSentIntent = "paymentsSentIntent";
		const string leftOverSentIntent = "leftOverSentIntent";
		const string buildToQtySentIntent = "buildToQtySentIntent";
		const string dayReportSentIntent = "dayReportSentIntent";
		const string loadOrderSentIntent = "loadOrderSentIntent";
		const string parlevelSentIntent = "parlevelSentIntent";
		const string dailyParlevelSentIntent = "dailyParlevelSentIntent";
		const string shipmentClosedIntent = "shipmentClosedIntent";
		const string transfersSentIntent = "transfersSentIntent";


		/// <summary>
		/// The step flags are static, so every instance shares them, and so does the static
		/// UpdateStatus(string); OnCreate resets them before reading the extras.
		/// </summary>
		static bool parLevel = false;
		static bool loadOrder = false;
		static bool routeReturns = false;

		public static bool endInventory = false;
		static bool reportsPrinted = false;
		static bool clockedOut = false;
		static bool cycleCount = true;

		/// <summary>
		/// Gates the Back key in OnKeyDown; every step handler clears it, and within the handlers
		/// only a successful send sets it back to true.
		/// </summary>
		static bool canLeaveScreen = true;
		/// <summary>
		/// Marks a completed send; when it arrives as true in the extras, OnCreate leaves straight
		/// for MainActivity.
		/// </summary>
		static bool sentAll = false;

		Button routeReturnsButton;
		Button endInventoryButton;
		Button cycleCountButton;
		Button printReportsButton;
		Button endOfDayButton;
		Button loadOrderButton;
		Button parLevelButton;
		Button clockOutButton;

		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
			SetContentView(Resource.Layout.EndOfDayActivity);

			// Reset before reading the extras so values left in the static fields by an earlier
			// instance do not carry over; keys missing from the extras keep these defaults.
			sentAll = clockedOut = reportsPrinted = endInventory = routeReturns = loadOrder = parLevel = false;
			canLeaveScreen = cycleCount = true;

			routeReturnsButton = FindViewById<Button>(Resource.Id.routeReturnsButton);
			// The field names and layout ids differ here: the ending-inventory button is the view
			// with id makeLoadButton, and the print button is creditReportButton.
			endInventoryButton = FindViewById<Button>(Resource.Id.makeLoadButton);

			printReportsButton = FindViewById<Button>(Resource.Id.creditReportButton);
			endOfDayButton = FindViewById<Button>(Resource.Id.endOfDayButton);
			loadOrderButton = FindViewById<Button>(Resource.Id.loadOrderButton);
			clockOutButton = FindViewById<Button>(Resource.Id.clockOutButton);
			parLevelButton = FindViewById<Button>(Resource.Id.loadParLevelButton);
			cycleCountButton = FindViewById<Button>(Resource.Id.cycleCountButton);

			routeReturnsButton.Click += routeReturnsButtonHandler;
			endInventoryButton.Click += endInventoryButtonHandler;
			printReportsButton.Click += PrintReportsButtonHandler;
			endOfDayButton.Click += endOfDayButtonHandler;
			loadOrderButton.Click += LoadOrderButtonHandler;
			parLevelButton.Click += ParLevelButton_Click;
			clockOutButton.Click += ClockOutButtonHandler;

			// Each extra is stored as text and parsed with Convert.ToInt32; any value above zero
			// counts as true, so "1" sets the flag and "0" clears it.
			if (Intent.Extras != null && Intent.Extras.Get(endInventoryIntent) != null)
			{
				endInventory = Convert.ToInt32(Intent.Extras.Get(endInventoryIntent).ToString()) > 0;
			}

			if (Intent.Extras != null && Intent.Extras.Get(routeReturnsIntent) != null)
			{
				routeReturns = Convert.ToInt32(Intent.Extras.Get(routeReturnsIntent).ToString()) > 0;
			}

			if (Intent.Extras != null && Intent.Extras.Get(loadOrderIntent) != null)
			{
				loadOrder = Convert.ToInt32(Intent.Extras.Get(loadOrderIntent).ToString()) > 0;
			}

			if (Intent.Extras != null && Intent.Extras.Get(canLeaveScreenIntent) != null)
				canLeaveScreen = Convert.ToInt32(Intent.Extras.Get(canLeaveScreenIntent).ToString()) > 0;

			if (Intent.Extras != null && Intent.Extras.Get(reportsPrintedIntent) != null)
			{
				reportsPrinted = Convert.ToInt32(Intent.Extras.Get(reportsPrintedIntent).ToString()) > 0;
			}

			if (Intent.Extras != null && Intent.Extras.Get(clockedOutIntent) != null)
			{
				clockedOut = Convert.ToInt32(Intent.Extras.Get(clockedOutIntent).ToString()) > 0;
			}

			if (Intent.Extras != null && Intent.Extras.Get(sentAllIntent) != null)
				sentAll = Convert.ToInt32(Intent.Extras.Get(sentAllIntent).ToString()) > 0;

			if (Intent.Extras != null && Intent.Extras.Get(cycleCountIntent) != null)
				cycleCount = Convert.ToInt32(Intent.Extras.Get(cycleCountIntent).ToString()) > 0;



			// Checked before the visibility and automatic route-return steps, so a day that was
			// already sent does not recalculate inventory.
			if (sentAll)
			{
				DrameTia.Logger.CreateLog("EndOfDay go to MainActivity. SentAll=1");
				GoBackToMainActivity();
				return;
			}


			// Visibility follows configuration, and the cycle-count button is hidden in every
			// case.
			parLevelButton.Visibility = DrameTia.Config.SetParLevel ? ViewStates.Visible : ViewStates.Gone;
			clockOutButton.Visibility = DrameTia.Config.UseClockInOut ? ViewStates.Visible : ViewStates.Gone;
			loadOrderButton.Visibility = DrameTia.Config.LoadRequest ? ViewStates.Visible : ViewStates.Gone;
			cycleCountButton.Visibility = ViewStates.Gone;
			printReportsButton.Visibility = DrameTia.Config.DisablePrintEndOfDayReport ? ViewStates.Gone : ViewStates.Visible;
			routeReturnsButton.Visibility = DrameTia.Config.DisableRouteReturn ? ViewStates.Gone : ViewStates.Visible;
			endInventoryButton.Visibility = DrameTia.Config.EmptyTruckAtEndOfDay ? ViewStates.Gone : ViewStates.Visible;


			// With route returns disabled there is no button to do them, so they are calculated
			// from the credit lines; update is false because OnStart, which runs after OnCreate,
			// calls UpdateStatus anyway. When emptying the truck, the ending inventory also counts
			// as done.
			if (!routeReturns && DrameTia.Config.DisableRouteReturn)
			{
				AutoCalculateRouteReturn(false);

				if (DrameTia.Config.EmptyTruckAtEndOfDay)
					endInventory = true;
			}

			// Overrides any restored value: when printing is disabled the step counts as done;
			// otherwise the reports must be printed again in this instance.
			reportsPrinted = DrameTia.Config.DisablePrintEndOfDayReport;
		}

		/// <summary>
		/// Builds one RouteReturnLine per product and lot from the credit details of non-voided
		/// orders, then writes dumps, returns, unload and current inventory back to each product
		/// and saves. Passing update as false skips UpdateStatus for a caller that saves the state
		/// later.
		/// </summary>
		void AutoCalculateRouteReturn(bool update = true)
		{
			List<int> added = new List<int>();
			List<DrameTia.RouteReturnLine> lines = new List<DrameTia.RouteReturnLine>();
			foreach (DrameTia.Order order in DrameTia.Order.Orders)
			{
				if (order.Voided)
					continue;

				foreach (DrameTia.OrderDetail od in order.Details)
				{
					if (!od.IsCredit)
						continue;

					// Products with category 0 and no requested load inventory are skipped, here,
					// in the truck pass and in the negative-inventory check before sending.
					if (od.Product.CategoryId == 0 && od.Product.RequestedLoadInventory == 0)
						continue;

					// Lines are matched on product id and lot; a null lot becomes "", so details
					// with a null lot and details with an empty lot share one line.
					var line = lines.FirstOrDefault(x => x.Product.ProductId == od.Product.ProductId && x.Lot == (od.Lot ?? ""));
					if (line == null)
					{
						line = new DrameTia.RouteReturnLine();
						line.Product = od.Product;
						line.Lot = od.Lot ?? "";
						added.Add(line.Product.ProductId);
						lines.Add(line);
					}

					// Quantities are converted to base units, e.g. 3 cases with a conversion of 12
					// add 36; a detail without a unit of measure counts 1:1.
					float convertion = 1;

					if (od.UnitOfMeasure != null)
						convertion = od.UnitOfMeasure.Conversion;

					if (od.Damaged)
						line.Dumps += od.Qty * convertion;
					else
						line.Returns += od.Qty * convertion;
				}
			}

			// Second pass when emptying the truck: each truck lot joins or creates a line, and its
			// current quantity becomes Unload, clamped at zero (5 stays 5, -2 becomes 0). This
			// lookup matches invLine.Lot as given, with no null normalisation.
			if (DrameTia.Config.EmptyTruckAtEndOfDay)
			{
				foreach (DrameTia.Product product in DrameTia.Product.Products)
				{
					if (product.CategoryId == 0 && product.RequestedLoadInventory == 0)
						continue;

					foreach (DrameTia.TruckInventory invLine in product.ProductInv.TruckInventories)
					{
						var line = lines.FirstOrDefault(x => x.Product.ProductId == product.ProductId && x.Lot == invLine.Lot);
						if (line == null)
						{
							line = new DrameTia.RouteReturnLine();
							line.Product = product;
							line.Lot = invLine.Lot;
							// Expiration is only filled for lines created in this pass; lines that
							// came from credit details keep whatever the new object holds.
							line.Expiration = invLine.Expiration;
							lines.Add(line);
							added.Add(line.Product.ProductId);
						}

						// Assigned rather than added, so if one product lists the same lot twice,
						// the later entry's quantity wins.
						line.Unload = invLine.CurrentQty < 0 ? 0 : invLine.CurrentQty;
					}
				}
			}

			foreach (DrameTia.RouteReturnLine line in lines)
			{
				line.Product.SetOnCreditDump(line.Dumps, line.Lot, line.Expiration);
				line.Product.SetOnCreditReturn(line.Returns, line.Lot, line.Expiration);
				line.Product.SetUnloadInventory(line.Unload, line.Lot, line.Expiration);
				// When emptying the truck, every touched lot is set to zero; otherwise the unload
				// quantity is subtracted from the lot's current inventory.
				if (DrameTia.Config.EmptyTruckAtEndOfDay)
					line.Product.SetCurrentInventory(0, line.Lot, line.Expiration);
				else
				{
					var currInv = line.Product.GetInventory(line.Lot);
					line.Product.SetCurrentInventory(currInv - line.Unload, line.Lot, line.Expiration);
				}
			}

			// Saved once after all lines are applied, so a failure part way leaves earlier
			// products changed only in memory.
			DrameTia.DataAccessEx.SaveInventory();

			// The step counts as done even when no credit lines or truck lots were found.
			routeReturns = true;

			if (update)
				UpdateStatus();
		}

		/// <summary>
		/// Instance shortcut that keys the state by this activity's full type name, the same key
		/// OnStart uses to create the entry.
		/// </summary>
		void UpdateStatus()
		{
			UpdateStatus(this.GetType().FullName);
		}


		/// <summary>
		/// Writes every step flag as "1" or "0" under the keys OnCreate reads, then persists.
		/// Nothing happens when no entry exists for the type yet.
		/// </summary>
		public static void UpdateStatus(string activityType)
		{
			var state = ActivityState.GetState(activityType);
			if (state != null)
			{
				state.State[parLevelIntent] = parLevel ? "1" : "0";
				state.State[loadOrderIntent] = loadOrder ? "1" : "0";
				state.State[routeReturnsIntent] = routeReturns ? "1" : "0";
				state.State[endInventoryIntent] = endInventory ? "1" : "0";
				state.State[reportsPrintedIntent] = reportsPrinted ? "1" : "0";
				state.State[clockedOutIntent] = clockedOut ? "1" : "0";
				state.State[canLeaveScreenIntent] = canLeaveScreen ? "1" : "0";
				state.State[sentAllIntent] = sentAll ? "1" : "0";
				state.State[cycleCountIntent] = cycleCount ? "1" : "0";
				ActivityState.Save();
			}
		}

		public override bool OnCreateOptionsMenu(IMenu menu)
		{
			MenuInflater.Inflate(Resource.Menu.EndOfDay_Menu, menu);
			return true;
		}

		public override bool OnOptionsItemSelected(IMenuItem item)
		{
			switch (item.ItemId)
			{
				case Android.Resource.Id.Home:
					// The toolbar Home button goes through OnKeyDown, so it follows the same
					// canLeaveScreen rule as the Back key.
					return this.OnKeyDown(Keycode.Back, null);

				case Resource.Id.downloaddatamenu:
					// Shows a non-cancelable message while DownloadData runs on the thread pool;
					// the result dialog is built on the UI thread in the finally block.
					var downloadDataDialog = new AlertDialog.Builder(this);
					downloadDataDialog.SetMessage(GetString(Resource.String.downloadingdata));
					downloadDataDialog.SetTitle("");
					downloadDataDialog.SetCancelable(false);
					var download = downloadDataDialog.Create();
					// Stays null on success; the catch block fills it with the error text, and the
					// finally block uses null or empty to pick the success title.
					string responseMessage = null;
					ThreadPool.QueueUserWorkItem(o =>
					{
						try
						{
							DrameTia.DataAccessEx.DownloadData(false, false);
						}
						catch (Exception ex)
						{
							DrameTia.Logger.CreateLog(ex);
							responseMessage = GetString(Resource.String.downloadeerroroccurred);
						}
						finally
						{
							RunOnUiThread(() =>
							{
								string title = GetString(Resource.String.failure);

								if (string.IsNullOrEmpty(responseMessage))
								{
									responseMessage = GetString(Resource.String.datahasbeenupdated);
									title = GetString(Resource.String.success);
								}

								download.Dismiss();

								this.DisplayDialog(title, responseMessage.Replace("(555) 010-0100", "(555) 010-0200"));
							});
						}
					});
					download.Show();

					return true;
				case Resource.Id.Config:
					var config = new Intent(this, typeof(ConfigurationActivity));
					// Opens the beta configuration screen instead when the config flag asks for
					// it.
					if (DrameTia.Config.BetaConfigurationView)
						config = new Intent(this, typeof(BetaConfigurationActivity));
					StartActivity(config);
					return true;
				default:
					return base.OnOptionsItemSelected(item);
			}
		}

		void LoadOrderButtonHandler(object sender, EventArgs e)
		{
			RecordGAEvent("LoadOrderButton button");

			try
			{
				// The step is recorded and saved before the salesman client and load order are
				// looked up.
				loadOrder = true;
				canLeaveScreen = false;
				UpdateStatus();

				// A client whose name starts with "Salesman: " stands for the driver; one is
				// created when none exists.
				DrameTia.Client c = DrameTia.Client.Clients.FirstOrDefault(x => x.ClientName.StartsWith("Salesman: "));
				if (c == null)
				{
					c = DrameTia.Client.CreateSalesmanClient();
				}

				// Reuses the first Load order that is not PendingLoad, so repeated taps open the
				// same order instead of creating new ones.
				DrameTia.Order order = DrameTia.Order.Orders.FirstOrDefault(x => x.OrderType == DrameTia.OrderType.Load && !x.PendingLoad);

				if (order == null)
				{
					order = new DrameTia.Order(c, true);
					order.OrderType = DrameTia.OrderType.Load;
					order.SalesmanId = 0;
				}

				order.Save();

				Intent newOrderActivity = new Intent(this, typeof(NewLoadOrderTemplateActivity));
				// NewLoadOrderTemplateActivity receives only the order id, so the order must be
				// saved first so the other screen can load it.
				newOrderActivity.PutExtra("orderId", order.OrderId);
				StartActivity(newOrderActivity);
			}
			catch (Exception ex)
			{
				DrameTia.Logger.CreateLog(ex);
			}
		}

		void ParLevelButton_Click(object sender, EventArgs e)
		{
			// The flag is set before the par-level screen opens; the end-of-day check later looks
			// at parLevel and at the par-level temp file.
			EndOfDayActivity.parLevel = true;
			canLeaveScreen = false;
			UpdateStatus();
			Intent parLevel = new Intent(this, typeof(SetParLevelActivity));
			StartActivity(parLevel);
		}

		protected void routeReturnsButtonHandler(object sender, EventArgs e)
		{
			RecordGAEvent("routeReturnsButton button");

			// Route returns can be done once per close; a second tap only shows a message.
			if (routeReturns)
			{
				this.DisplayDialog(GetString(Resource.String.appname), GetString(Resource.String.routereturnalreadydone));
				return;
			}

			// When a password is configured, the route-return screen opens only after a
			// case-insensitive match. The dialog can't be dismissed except by OK or Cancel, and
			// Cancel does nothing.
			if (!string.IsNullOrEmpty(DrameTia.Config.RouteReturnPassword))
			{
				string checkPassword = DrameTia.Config.RouteReturnPassword;

				var alert = new AlertDialog.Builder(this);
				alert.SetMessage(Resource.String.enterroutereturnpassword);
				alert.SetTitle(Resource.String.authenticationneeded);

				var edit = new EditText(this);
				edit.InputType = Android.Text.InputTypes.TextVariationPassword;
				edit.TransformationMethod = Android.Text.Method.PasswordTransformationMethod.Instance;
				alert.SetView(edit);
				alert.SetPositiveButton(Resource.String.ok, (sender1, e1) =>
				{
					var typed = edit.Text;
					if (string.Compare(typed, checkPassword, true) == 0)
					{
						GoToRouteReturn();
					}
					else
					{
						this.DisplayDialog(GetString(Resource.String.failure), GetString(Resource.String.incorrectpassword));
					}
				});

				alert.SetNegativeButton(Resource.String.cancel, (sender1, e1) =>
				{
				});

				alert.SetCancelable(false);
				var pwd = alert.Create();
				pwd.Show();
				// Set after Show so the window exists and the keyboard opens for the password
				// field.
				pwd.Window.SetSoftInputMode(SoftInput.StateVisible);
			}
			else
			{
				GoToRouteReturn();
			}
		}

		void GoToRouteReturn()
		{
			Intent intent = new Intent(this, typeof(NewRouteReturnsActivity));
			// Request code 55 ties the result back to OnActivityResult. The flags below are set as
			// soon as the screen starts, not when it returns, so leaving the returns screen still
			// counts the step as done.
			StartActivityForResult(intent, 55);
			routeReturns = true;
			// Emptying the truck makes the ending inventory part of the route return, so it counts
			// as done together with it.
			endInventory = DrameTia.Config.EmptyTruckAtEndOfDay;
			canLeaveScreen = false;

			UpdateStatus();
		}

		protected override void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
		{
			base.OnActivityResult(requestCode, resultCode, data);
			// Only the emptyTruckOptionIntent extra, when above zero, changes anything: it marks
			// the ending inventory done and disables its button. Other results leave the flags as
			// GoToRouteReturn set them.
			if (requestCode == 55)
			{
				var isEmptyTruckOption = false;
				if (data != null && data.Extras != null && data.Extras.Get("emptyTruckOptionIntent") != null)
					isEmptyTruckOption = Convert.ToInt32(data.Extras.Get("emptyTruckOptionIntent").ToString()) > 0;

				if (isEmptyTruckOption)
				{
					endInventory = true;
					endInventoryButton.Enabled = !endInventory;
				}
			}
		}

		protected void endInventoryButtonHandler(object sender, EventArgs e)
		{
			RecordGAEvent("endInventoryButton button");

			if (endInventory)
			{
				this.DisplayDialog(GetString(Resource.String.appname), GetString(Resource.String.endinventoryalreadydone));
				return;
			}

			// Without route returns: if they are mandatory the step stops here; if the truck is
			// emptied they are calculated automatically (with UpdateStatus); otherwise ending
			// inventory goes ahead without them.
			if (!routeReturns)
			{
				if (DrameTia.Config.RouteReturnIsMandatory)
				{
					this.DisplayDialog(GetString(Resource.String.failure), GetString(Resource.String.mustrouteretbeforeei));
					return;
				}
				else if (DrameTia.Config.EmptyTruckAtEndOfDay)
					AutoCalculateRouteReturn();
			}

			// Uses the same prompt text as the route-return password, but compares against
			// AutoEndInventoryPassword, ignoring case, read again when OK is tapped.
			if (!string.IsNullOrEmpty(DrameTia.Config.AutoEndInventoryPassword))
			{
				var alert = new AlertDialog.Builder(this);
				alert.SetMessage(Resource.String.enterroutereturnpassword);
				alert.SetTitle(Resource.String.authenticationneeded);

				var edit = new EditText(this);
				edit.InputType = Android.Text.InputTypes.TextVariationPassword;
				edit.TransformationMethod = Android.Text.Method.PasswordTransformationMethod.Instance;
				alert.SetView(edit);
				alert.SetPositiveButton(Resource.String.ok, (sender1, e1) =>
				{
					var typed = edit.Text;
					if (string.Compare(typed, DrameTia.Config.AutoEndInventoryPassword, true) == 0)
					{
						GoToEndingInventory();
					}
					else
					{
						this.DisplayDialog(GetString(Resource.String.failure), GetString(Resource.String.incorrectpassword));
					}
				});

				alert.SetNegativeButton(Resource.String.cancel, (sender1, e1) =>
				{
				});

				alert.SetCancelable(false);
				var pwd = alert.Create();
				pwd.Show();
				pwd.Window.SetSoftInputMode(SoftInput.StateVisible);
			}
			else
			{
				GoToEndingInventory();
			}
		}

		void GoToEndingInventory()
		{
			// Plain StartActivity with no result; the step is marked done as soon as the screen
			// opens.
			Intent endinv = new Intent(this, typeof(NewEndingInventoryActivity));
			StartActivity(endinv);
			endInventory = true;
			canLeaveScreen = false;

			UpdateStatus();
		}

		protected void ClockOutButtonHandler(object sender, EventArgs e)
		{
			// Clocking out is blocked only when route returns are mandatory and not done yet.
			if (!routeReturns && DrameTia.Config.RouteReturnIsMandatory)
			{
				this.DisplayDialog(GetString(Resource.String.failure), GetString(Resource.String.mustrouteretbeforeeod));
				return;
			}

			// ClockOutConfirmed runs only on OK; Cancel passes null and leaves every flag
			// unchanged.
			this.DisplayDialog(GetString(Resource.String.appname), GetString(Resource.String.areyousureclockout), false, GetString(Resource.String.ok), GetString(Resource.String.cancel),
				ClockOutConfirmed, null);
		}

		private void ClockOutConfirmed(object sender, DialogClickEventArgs e)
		{
			// Closes the salesman session, then disables the button; OnResume keeps it disabled
			// through clockedOut.
			DrameTia.SalesmanSession.CloseSession();
			clockedOut = true;
			canLeaveScreen = false;
			clockOutButton.Enabled = false;

			UpdateStatus();
		}

		protected void PrintReportsButtonHandler(object sender, EventArgs e)
		{
			RecordGAEvent("creditReportButton button");

			// Checks follow the same order as the end-of-day button: route returns (calculated
			// when optional), mandatory ending inventory, then clock out when clock in/out is
			// used.
			if (!routeReturns)
			{
				if (DrameTia.Config.RouteReturnIsMandatory)
				{
					this.DisplayDialog(GetString(Resource.String.failure), GetString(Resource.String.mustdoroutereturnbeforereports));
					return;
				}
				else
					AutoCalculateRouteReturn();
			}

			if (!endInventory && DrameTia.Config.EndingInvIsMandatory)
			{
				this.DisplayDialog(GetString(Resource.String.failure), GetString(Resource.String.mustdoendinventorybeforereports));
				return;
			}

			if (DrameTia.Config.UseClockInOut && !clockedOut)
			{
				this.DisplayDialog(GetString(Resource.String.failure), GetString(Resource.String.mustclockoutbeforereports));
				return;
			}

			// The reports count as printed before the printer is called, and the flag is saved to
			// the state right away.
			reportsPrinted = true;
			canLeaveScreen = false;
			UpdateStatus();

			DrameTia.PrinterProvider.PrintDocument(this, PrintAllReports, 1);
		}

		/// <summary>
		/// Prints number full sets and returns an empty string on success, or error text from the
		/// first report that fails. totalReports counts the reports in one set, and numCopy keeps
		/// counting across sets. For example, with payments and settlement on and 2 sets,
		/// totalReports is 3 and numCopy runs 1 to 6.
		/// </summary>
		string PrintAllReports(int number)
		{
			// A count below one is refused with a message before any printing.
			if (number < 1)
				return GetString(Resource.String.invalidcopies);

			// Makes sure at least one company exists, then selects the first before any report
			// prints.
			if (DrameTia.CompanyInfo.Companies.Count == 0)
				DrameTia.CompanyInfo.Companies.Add(DrameTia.CompanyInfo.CreateDefaultCompany());

			DrameTia.CompanyInfo.SelectedCompany = DrameTia.CompanyInfo.Companies[0];

			int numCopy = 1;

			int totalReports = 1;

			if (DrameTia.Config.PaymentAvailable)
				totalReports++;

			if (DrameTia.Config.UseBattery)
				totalReports++;

			if (DrameTia.Config.PrintInvSettReport)
				totalReports++;

			// The refusal report is added when any non-voided order has IsLoadingError; the count
			// is taken once, before printing starts.
			var totalCount = DrameTia.Order.Orders.Count(x => !x.Voided && x.IsLoadingError);
			if (totalCount > 0)
				totalReports++;

			var printer = DrameTia.PrinterProvider.CurrentPrinter();
			for (int i = 0; i < number; i++)
			{
				if (!printer.PrintOrdersCreatedReport(numCopy, totalReports))
					return GetString(Resource.String.printererror);

				numCopy++;

				if (DrameTia.Config.PaymentAvailable)
				{
					if (!printer.PrintReceivedPaymentsReport(numCopy, totalReports))
						return GetString(Resource.String.printererror);

					numCopy++;
				}

				if (DrameTia.Config.UseBattery)
				{
					// With CoreAsCredit, the battery settlement comes from BatteryPrinter instead
					// of the current printer's battery report.
					if (DrameTia.Config.CoreAsCredit)
					{
						var bp = new DrameTia.BatteryPrinter();
						if (!bp.BatteryInventorySettlement(numCopy, totalReports))
							return GetString(Resource.String.printererror);
					}
					else if (!printer.PrintBatteryEndOfDay(numCopy, totalReports))
						return GetString(Resource.String.printererror);

					numCopy++;
				}

				if (DrameTia.Config.PrintInvSettReport)
				{
					if (!printer.InventorySettlement(numCopy, totalReports))
						return GetString(Resource.String.printererror);

					numCopy++;
				}

				if (totalCount > 0)
				{
					if (!printer.PrintRefusalReport(numCopy, totalReports))
						return GetString(Resource.String.printererror);

					numCopy++;
				}
			}

			return String.Empty;
		}

		protected void endOfDayButtonHandler(object sender, EventArgs e)
		{
			RecordGAEvent("endOfDayButton button");

			// A day that was already sent only shows a dialog, whose button returns to
			// MainActivity.
			if (sentAll)
			{
				this.DisplayDialog(GetString(Resource.String.failure), GetString(Resource.String.endinventoryalreadydone), (object obj, DialogClickEventArgs args) => { GoBackToMainActivity(); });
				return;
			}

			// Each check below shows its own message and returns, so the first missing step stops
			// the send. Optional route returns are calculated automatically here.
			if (!routeReturns)
			{
				if (DrameTia.Config.RouteReturnIsMandatory)
				{
					this.DisplayDialog(GetString(Resource.String.failure), GetString(Resource.String.mustdoroutereturnbeforereturn));

					return;
				}
				else
					AutoCalculateRouteReturn();
			}

			if (!endInventory && DrameTia.Config.EndingInvIsMandatory)
			{
				this.DisplayDialog(GetString(Resource.String.failure), GetString(Resource.String.mustsavendingbeforereturn));

				return;
			}

			if (DrameTia.Config.UseClockInOut && !clockedOut)
			{
				this.DisplayDialog(GetString(Resource.String.failure), GetString(Resource.String.mustclockoutbeforeeod));

				return;
			}

			// When a load is required, the request must be a load order if par levels are off, and
			// a saved par level if they are on.
			if (DrameTia.Config.LoadRequired)
			{
				if (DrameTia.Config.SetParLevel == false && !loadOrder)
				{
					this.DisplayDialog(GetString(Resource.String.failure), GetString(Resource.String.mustsaveorderbeforereturn));
					return;
				}
				else if (DrameTia.Config.SetParLevel && !parLevel)
				{
					this.DisplayDialog(GetString(Resource.String.failure), GetString(Resource.String.mustsaveparlevelbeforereturn));
					return;
				}
			}

			// Even when not required, a par-level temp file left by SetParLevelActivity means
			// unsaved par-level edits, and it blocks the send.
			if (DrameTia.Config.SetParLevel && !parLevel)
			{
				if (File.Exists(SetParLevelActivity.TempFile()))
				{
					this.DisplayDialog(GetString(Resource.String.failure), GetString(Resource.String.unsavedparlevel));
					return;
				}
			}

			// Without printed reports: if printing is required, the send is blocked; otherwise a
			// yes/no warning runs EndOfDayHandler on Yes.
			if (!reportsPrinted)
			{
				if (DrameTia.Config.PrintReportsRequired)
				{
					this.DisplayDialog(GetString(Resource.String.failure), GetString(Resource.String.mustprintsbeforeeod));
					return;
				}

				this.DisplayDialog(GetString(Resource.String.areyousure), GetString(Resource.String.eodareyousure),
					false, GetString(Resource.String.yes), GetString(Resource.String.no),
					EndOfDayHandler, null);
			}
			else
			{
				// When emptying the truck, inventory products with at least one truck lot are
				// checked for negative CurrentInventory; if any is found, a warning with Yes still
				// sends. Exceptions in this check are swallowed and fall through to the normal
				// confirmation.
				if (DrameTia.Config.EmptyTruckAtEndOfDay)
				{
					try
					{
						List<DrameTia.Product> list = new List<DrameTia.Product>();
						var items = DrameTia.Product.Products.Where(x => x.ProductType == DrameTia.ProductType.Inventory).ToList();
						foreach (DrameTia.Product x in items)
						{
							if (x.CategoryId == 0 && x.RequestedLoadInventory == 0)
								continue;

							list.Add(x);
						}

						list = list.Where(x => x.ProductInv.TruckInventories.Count > 0).ToList();
						if (list.Any(x => x.CurrentInventory < 0))
						{
							this.DisplayDialog(GetString(Resource.String.appname), "You have negative inventories in the truck. Would you like to continue sending?", false, GetString(Resource.String.yes), GetString(Resource.String.no),
								EndOfDayHandler, null);

							return;
						}
					}
					catch (Exception)
					{

					}
				}

				this.DisplayDialog(GetString(Resource.String.appname), GetString(Resource.String.abouttosendall), false, GetString(Resource.String.yes), GetString(Resource.String.no),
				EndOfDayHandler, null);
			}
		}

		/// <summary>
		/// Path built when the instance is created; it holds the order totals and settlement rows
		/// between send attempts, and SendAll deletes it once every upload is done.
		/// </summary>
		string @file = Path.Combine(DrameTia.Config.DataPath, "sendAllTempFile");
		void EndOfDayHandler(object sender1, DialogClickEventArgs e1)
		{
			// Indeterminate progress dialog kept on screen while SendAll runs on the thread pool.
			var download = ProgressDialog.Show(this, GetString(Resource.String.endofday), GetString(Resource.String.endofdaymessage), true);

			string responseMessage = null;
			bool errorDownloadingData = false;
			DateTime start = DateTime.Now;
			ThreadPool.QueueUserWorkItem(o =>
			{
				try
				{
					SendAll();

					if (DrameTia.Config.DexAvailable)
					{
						Refresh.RefreshDexLicense(this);
					}

					// Reached only when SendAll did not throw. A throw goes to the catch block,
					// leaves sentAll false and keeps the per-upload markers, so the next attempt
					// resumes after the last finished upload.
					sentAll = true;
					canLeaveScreen = true;
					UpdateStatus();
					DrameTia.DataAccess.PendingLoadToAccept = false;
					DrameTia.DataAccess.ReceivedData = false;
					DrameTia.DataAccess.LastEndOfDay = DateTime.Now;
					DrameTia.Config.SaveAppStatus();
					
				}
				catch (Exception ex)
				{
					RunOnUiThread(() => {
						download.Hide();
					});
					errorDownloadingData = true;
					// The error text joins three resource strings on separate lines.
					responseMessage = GetString(Resource.String.sendingdataerror) + System.Environment.NewLine + GetString(Resource.String.checkinformaccuracy) + System.Environment.NewLine + GetString(Resource.String.sincenotsended);
					DrameTia.Logger.CreateLog(ex);
				}
				finally
				{
					RunOnUiThread(() =>
					{

						string title = GetString(Resource.String.failure);

						if (string.IsNullOrEmpty(responseMessage))
						{
							// On success the elapsed seconds are appended to the finished text,
							// e.g. 12.5 after twelve and a half seconds.
							TimeSpan ts = DateTime.Now.Subtract(start);
							responseMessage = GetString(Resource.String.sendingfinished) + ts.TotalSeconds.ToString();
							title = GetString(Resource.String.success);
						}

						RunOnUiThread(() =>
						{
							download.Hide();
						});

						// If the activity is finishing, no dialog is shown: a successful send
						// still records the last end of day and returns to MainActivity, and a
						// failed one shows nothing.
						if (!this.IsFinishing)
						{
							if (errorDownloadingData)
							{
								this.DisplayDialog(title, responseMessage);
							}
							else
							{
								DrameTia.Config.SaveLastEndOfDay();
								ActivityState state = ActivityState.GetState(this.GetType().FullName);
								// Removing the state on success drops the step flags and every
								// upload marker, so the next close starts from scratch.
								if (state != null)
									ActivityState.RemoveState(state);
								this.DisplayDialog(GetString(Resource.String.endofdaytitle), GetString(Resource.String.eoddone), false, GetString(Resource.String.ok), null, (object obj, DialogClickEventArgs args) => { GoBackToMainActivity(); }, null);
							}
						}
						else
						{
							if (!errorDownloadingData)
							{
								this.TrackError(new Exception("activity is finished. EndOfDayActivity line:540"));
								DrameTia.Config.SaveLastEndOfDay();
								GoBackToMainActivity();
							}
						}
					});
				}
			});
		}

		public override bool OnKeyDown([GeneratedEnum] Keycode keyCode, KeyEvent e)
		{
			// Back is swallowed with a message while a step is in progress; otherwise the state
			// entry is removed before leaving, so the next visit starts fresh.
			if (keyCode == Keycode.Back)
			{
				if (!canLeaveScreen)
				{
					this.DisplayDialog(GetString(Resource.String.appname), GetString(Resource.String.cannotleavedialogsaving));
					return true;
				}

				ActivityState state = ActivityState.GetState(this.GetType().FullName);
				if (state != null)
					ActivityState.RemoveState(state);
			}

			return base.OnKeyDown(keyCode, e);
		}

		protected override void OnStart()
		{
			base.OnStart();

			// Creates the state entry keyed by the full type name if needed, so the UpdateStatus
			// calls in the handlers have an entry to write to.
			ActivityState state = ActivityState.GetState(this.GetType().FullName);
			if (state == null)
			{
				state = new ActivityState();
				state.ActivityType = this.GetType().FullName;
				ActivityState.AddState(state);
			}

			UpdateStatus();
		}

		protected override void OnResume()
		{
			base.OnResume();

			LoadNextActivity();

			// Button states come from the flags, so returning from a step's screen shows which
			// steps are done.
			routeReturnsButton.Enabled = !routeReturns;
			endInventoryButton.Enabled = !endInventory;
			clockOutButton.Enabled = !clockedOut;
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();

			// Detaches the click handlers, disposes the buttons and clears the fields before
			// forcing a collection.
			routeReturnsButton.Click -= routeReturnsButtonHandler;

			endInventoryButton.Click -= endInventoryButtonHandler;

			printReportsButton.Click -= PrintReportsButtonHandler;

			endOfDayButton.Click -= endOfDayButtonHandler;

			loadOrderButton.Click -= LoadOrderButtonHandler;

			clockOutButton.Click -= ClockOutButtonHandler;

			clockOutButton.Dispose();
			routeReturnsButton.Dispose();
			endInventoryButton.Dispose();
			printReportsButton.Dispose();
			endOfDayButton.Dispose();
			loadOrderButton.Dispose();
			clockOutButton = null;
			routeReturnsButton = null;
			endInventoryButton = null;
			printReportsButton = null;
			endOfDayButton = null;

			GC.Collect();
		}

		/// <summary>
		/// Runs the uploads in a fixed order, and each guarded step checks and sets its own marker
		/// in the state. The first upload that fails throws out of SendAll, so later steps and the
		/// cleanup at the end don't run. The state entry must already exist, which OnStart ensures.
		/// </summary>
		void SendAll()
		{
			ActivityState state = ActivityState.GetState(this.GetType().FullName);

			VerifySequence(false);

			DateTime start = DateTime.Now;
			DateTime sWatch = DateTime.Now;

			Dictionary<string, double> ordersTotals = new Dictionary<string, double>();

			// Uses a snapshot of the non-load orders so they can be deleted inside the loop. For a
			// repeated UniqueId, the later order is force-deleted when another order with that id
			// in a different file has the same number of details. For example, A and B share id X
			// with 3 details each: A's total is kept and B is deleted.
			foreach (DrameTia.Order order in DrameTia.Order.Orders.Where(x => x.OrderType != DrameTia.OrderType.Load).ToList())
			{
				string par = order.UniqueId;
				if (ordersTotals.ContainsKey(order.UniqueId))
				{
					DrameTia.Logger.CreateLog("Found two orders with the same UniqueId");
					DrameTia.Order another = DrameTia.Order.Orders.FirstOrDefault(x => x.UniqueId == order.UniqueId && x.Filename != order.Filename);
					if (another != null)
					{
						if (another.Details.Count == order.Details.Count)
						{
							DrameTia.Logger.CreateLog("Will delete the duplicated order as they have the same number of details");
							order.ForceDelete();
						}
					}
				}
				else
				{
					ordersTotals.Add(order.UniqueId, order.OrderTotalCost());
				}
			}


			// Read here only to decide whether the totals must be restored from the temp file.
			bool ordersSent = false;
			if (state.State.ContainsKey(ordersSentIntent))
			{
				ordersSent = state.State[ordersSentIntent] == "1";
			}

			List<DrameTia.InventorySettlementRow> extendedMap = null;

			// Settlement rows are computed before the orders are sent, while the orders still
			// exist.
			extendedMap = DrameTia.DataAccess.ExtendedSendTheLeftOverInventory(true, false);

			// With orders present, the totals and rows are saved to the temp file before sending.
			// With none left but orders already marked as sent, for example after SendLoadOrder
			// deleted them on an earlier attempt, the earlier attempt's data is reloaded for
			// payments and left-over inventory.
			if (ordersTotals.Count > 0)
			{
				SaveInTempFile(ordersTotals, extendedMap);

				SendOrders(state);
				DrameTia.Logger.CreateLog("SendTheOrders took: " + DateTime.Now.Subtract(sWatch).TotalSeconds.ToString());
			}
			else
			{
				if (ordersSent)
				{
					LoadFromTempFile(out ordersTotals, out extendedMap);
				}
			}


			sWatch = DateTime.Now;
			SendInvoicePayments(state, ordersTotals);
			DrameTia.Logger.CreateLog("SendInvoicePayments took: " + DateTime.Now.Subtract(sWatch).TotalSeconds.ToString());

			// The product sort file is sent only with the draggable template and is deleted
			// otherwise; a failed send here is only logged and does not stop SendAll.
			if (File.Exists(DrameTia.Config.ClientProdSortFile))
			{
				if (DrameTia.Config.UseDraggableTemplate)
				{
					SendClientProdSort();
					DrameTia.Logger.CreateLog("Send ClientProdSortFile took: " + DateTime.Now.Subtract(sWatch).TotalSeconds.ToString());
				}
				else
				{
					File.Delete(DrameTia.Config.ClientProdSortFile);
				}
			}
			sWatch = DateTime.Now;
			// Transfers are sent when either the transfer-on or the transfer-off file exists.
			if (File.Exists(DrameTia.Config.TransferOnFile) || File.Exists(DrameTia.Config.TransferOffFile))
			{
				SendTransfers(state);
				DrameTia.Logger.CreateLog("Transfers sent took: " + DateTime.Now.Subtract(sWatch).TotalSeconds.ToString());
			}

			if (DrameTia.Config.ButlerCustomization)
			{
				DrameTia.DataAccess.SendButlerTransfers();
			}

			// Left-over inventory applies only to delivery, and it uses the rows computed or
			// restored above.
			if (DrameTia.Config.Delivery)
			{
				sWatch = DateTime.Now;
				SendTheLeftOverInventory(state, extendedMap);
				DrameTia.Logger.CreateLog("SendTheLeftOverInventory took: " + DateTime.Now.Subtract(sWatch).TotalSeconds.ToString());
			}

			if (DrameTia.BuildToQty.List.Count > 0)
			{
				sWatch = DateTime.Now;
				SendBuildToQty(state);
				DrameTia.Logger.CreateLog("SendBuildToQty took: " + DateTime.Now.Subtract(sWatch).TotalSeconds.ToString());
			}
			sWatch = DateTime.Now;
			SendDayReport(state);
			DrameTia.Logger.CreateLog("SendDayReport took: " + DateTime.Now.Subtract(sWatch).TotalSeconds.ToString());
			sWatch = DateTime.Now;
			SendLoadOrder(state);
			DrameTia.Logger.CreateLog("SendLoadOrder took: " + DateTime.Now.Subtract(sWatch).TotalSeconds.ToString());
			sWatch = DateTime.Now;
			if (DrameTia.Config.SetParLevel)
			{
				SendParLevel(state);
				DrameTia.Logger.CreateLog("SendParLevel took: " + DateTime.Now.Subtract(sWatch).TotalSeconds.ToString());
			}
			sWatch = DateTime.Now;
			if (File.Exists(DrameTia.Config.SavedDailyParLevelFile))
			{
				SendDailyParLevel(state);
				DrameTia.Logger.CreateLog("Send DailyParLevel took: " + DateTime.Now.Subtract(sWatch).TotalSeconds.ToString());
			}

			// This call has no marker, so it runs again on every attempt.
			DrameTia.BackgroundDataSync.SendRoute(true);

			sWatch = DateTime.Now;
			if (DrameTia.Shipment.CurrentShipment != null)
			{
				CloseShipment(state);
				DrameTia.Logger.CreateLog("Close Shipment took: " + DateTime.Now.Subtract(sWatch).TotalSeconds.ToString());
			}

			sWatch = DateTime.Now;
			if (DrameTia.Config.SalesByDepartment)
			{
				if (DrameTia.ClientDepartment.Departments.Any(x => x.Updated == true))
				{
					DrameTia.DataAccess.SendClientDepartments(true);
					DrameTia.Logger.CreateLog("Send ClientDepartments took: " + DateTime.Now.Subtract(sWatch).TotalSeconds.ToString());
				}
			}

			sWatch = DateTime.Now;
			if (DrameTia.Config.AssetTracking)
			{
				DrameTia.DataAccess.SendAssetTracking();
				DrameTia.Logger.CreateLog("Send Asset Tracking took: " + DateTime.Now.Subtract(sWatch).TotalSeconds.ToString());
			}

			// Cleanup runs only after every earlier step succeeded: working files are deleted, the
			// session id is cleared, the ending-inventory flag is reset and product inventory is
			// cleared.
			DrameTia.DataAccess.DeleteTransferFiles();

			if (File.Exists(DrameTia.Config.InventoryStoreFile))
			{
				File.Delete(DrameTia.Config.InventoryStoreFile);
			}

			DrameTia.Logger.CreateLog("SendAll took: " + DateTime.Now.Subtract(start).TotalSeconds.ToString());
			// Sets the clients list's route date to today.
			ClientsFragment.routeDate = DateTime.Today;
			if (File.Exists(DrameTia.Config.DeliveryFile))
				File.Delete(DrameTia.Config.DeliveryFile);

			if (File.Exists(file))
				File.Delete(file);

			if (DrameTia.Config.SyncLoadOnDemand || DrameTia.Config.NewSyncLoadOnDemand)
			{
				if (File.Exists(DrameTia.Config.DeliveryNewClientsFile))
				{
					File.Delete(DrameTia.Config.DeliveryNewClientsFile);
				}
			}

			DrameTia.Config.SessionId = string.Empty;
			DrameTia.Config.SaveSessionId();
			DrameTia.Config.EndingInventoryCounted = false;
			DrameTia.ProductInventory.ClearAll();

			if(System.IO.File.Exists(DrameTia.Config.ClientSalesProjectionFile))
				System.IO.File.Delete(DrameTia.Config.ClientSalesProjectionFile);
		}

		void CloseShipment(ActivityState state)
		{
			// Unlike the other steps, the done flag here is read from the Intent extras, while the
			// outcome is still written to the state markers.
			bool shipmentClosed = false;
			if (Intent.Extras != null && Intent.Extras.Get(shipmentClosedIntent) != null)
				shipmentClosed = Convert.ToInt32(Intent.Extras.Get(shipmentClosedIntent).ToString()) > 0;

			if (!shipmentClosed)
			{
				try
				{
					DrameTia.DataAccess.CloseShipment();
					shipmentClosed = true;
					state.State[shipmentClosedIntent] = "1";
					ActivityState.Save();
				}
				catch (Exception ex)
				{
					TrackError(ex);
					shipmentClosed = false;
					state.State[shipmentClosedIntent] = "0";
					ActivityState.Save();
					throw ex;
				}
			}
		}

		/// <summary>
		/// Marker pattern shared by the Send methods: skip if "1" is stored; after success store
		/// "1" and save; on failure store "0", save and rethrow so SendAll stops and the worker
		/// reports the error.
		/// </summary>
		void SendOrders(ActivityState state)
		{
			bool ordersSent = false;
			if (state.State.ContainsKey(ordersSentIntent))
			{
				ordersSent = state.State[ordersSentIntent] == "1";
			}

			if (!ordersSent)
			{
				try
				{
					DrameTia.DataAccess.SendTheOrders(null, null, true, false);
					ordersSent = true;
					// Route data is cleared only after the orders upload succeeds.
					DrameTia.RouteEx.ClearAll();
					state.State[ordersSentIntent] = "1";
					ActivityState.Save();
				}
				catch (Exception ex)
				{
					TrackError(ex);
					ordersSent = false;
					state.State[ordersSentIntent] = "0";
					ActivityState.Save();
					throw ex;
				}
			}
		}

		/// <summary>
		/// Uses the order totals, which may come from the temp file when the orders were deleted on
		/// an earlier attempt.
		/// </summary>
		void SendInvoicePayments(ActivityState state, Dictionary<string, double> ordersTotals)
		{
			bool paymentsSent = false;
			if (state.State.ContainsKey(paymentsSentIntent))
			{
				paymentsSent = state.State[paymentsSentIntent] == "1";
			}


			if (!paymentsSent)
			{
				try
				{
					DrameTia.DataAccess.SendInvoicePayments(ordersTotals);
					paymentsSent = true;
					state.State[paymentsSentIntent] = "1";
					ActivityState.Save();
				}
				catch (Exception ex)
				{
					TrackError(ex);
					paymentsSent = false;
					state.State[paymentsSentIntent] = "0";
					ActivityState.Save();
					throw ex;
				}
			}
		}

		void SendTheLeftOverInventory(ActivityState state, List<DrameTia.InventorySettlementRow> extendedMap)
		{
			bool leftOverSent = false;
			if (state.State.ContainsKey(leftOverSentIntent))
			{
				leftOverSent = state.State[leftOverSentIntent] == "1";
			}

			if (!leftOverSent)
			{
				try
				{
					DrameTia.DataAccess.SendTheLeftOverInventory(extendedMap);

					// After the left-over upload, the sum of CurrentInventory over all products is
					// reported through BackgroundDataSync.
					float currentInventory = DrameTia.Product.Products.Sum(x => x.CurrentInventory);
					DrameTia.BackgroundDataSync.SendInventory(currentInventory);

					leftOverSent = true;
					state.State[leftOverSentIntent] = "1";
					ActivityState.Save();
				}
				catch (Exception ex)
				{
					TrackError(ex);
					leftOverSent = false;
					state.State[leftOverSentIntent] = "0";
					ActivityState.Save();
					throw ex;
				}
			}
		}

		/// <summary>
		/// Same marker pattern, guarding the build-to-quantity upload; SendAll calls it only when
		/// that list is not empty.
		/// </summary>
		void SendBuildToQty(ActivityState state)
		{
			bool paymentsSent = false;
			if (state.State.ContainsKey(buildToQtySentIntent))
			{
				paymentsSent = state.State[buildToQtySentIntent] == "1";
			}


			if (!paymentsSent)
			{
				try
				{
					DrameTia.DataAccess.SendBuildToQty();
					paymentsSent = true;
					state.State[buildToQtySentIntent] = "1";
					ActivityState.Save();
				}
				catch (Exception ex)
				{
					TrackError(ex);
					paymentsSent = false;
					state.State[buildToQtySentIntent] = "0";
					ActivityState.Save();
					throw ex;
				}
			}
		}

		void SendDayReport(ActivityState state)
		{
			bool dayReportSent = false;
			if (state.State.ContainsKey(dayReportSentIntent))
			{
				dayReportSent = state.State[dayReportSentIntent] == "1";
			}

			if (!dayReportSent)
			{
				try
				{
					// The salesman session is closed here if the driver never clocked out, before
					// the day report is sent.
					if (!DrameTia.SalesmanSession.ClockedOut)
						DrameTia.SalesmanSession.CloseSession();

					DrameTia.DataAccess.SendDayReport();
					dayReportSent = true;
					state.State[dayReportSentIntent] = "1";
					ActivityState.Save();
				}
				catch (Exception ex)
				{
					TrackError(ex);
					dayReportSent = false;
					state.State[dayReportSentIntent] = "0";
					ActivityState.Save();
					throw ex;
				}
			}
		}
		void SendLoadOrder(ActivityState state)
		{
			bool loadOrderSent = false;
			if (state.State.ContainsKey(loadOrderSentIntent))
			{
				loadOrderSent = state.State[loadOrderSentIntent] == "1";
			}


			if (!loadOrderSent)
			{
				try
				{
					// The load-order list is built from the orders, sent, and marked before every
					// order is force-deleted; a copy of the list is iterated so deletion can't
					// change the collection being read.
					DrameTia.LoadOrder.SaveListFromOrders();
					DrameTia.DataAccess.SendLoadOrder();
					loadOrderSent = true;
					state.State[loadOrderSentIntent] = "1";
					ActivityState.Save();

					List<DrameTia.Order> list = new List<DrameTia.Order>(DrameTia.Order.Orders);
					foreach (DrameTia.Order o in list)
					{
						o.ForceDelete();
					}

				}
				catch (Exception ex)
				{
					TrackError(ex);
					loadOrderSent = false;
					state.State[loadOrderSentIntent] = "0";
					ActivityState.Save();
					throw ex;
				}
			}
		}

		void SendParLevel(ActivityState state)
		{
			bool parlevelSent = false;
			if (state.State.ContainsKey(parlevelSentIntent))
			{
				parlevelSent = state.State[parlevelSentIntent] == "1";
			}

			if (!parlevelSent)
			{
				try
				{
					// Par levels are loaded into memory before the upload.
					DrameTia.ParLevel.LoadList();
					DrameTia.DataAccess.SendParLevel();
					parlevelSent = true;
					state.State[parlevelSentIntent] = "1";
					ActivityState.Save();
				}
				catch (Exception ex)
				{
					TrackError(ex);
					parlevelSent = false;
					state.State[parlevelSentIntent] = "0";
					ActivityState.Save();
					throw ex;
				}
			}
		}

		void SendDailyParLevel(ActivityState state)
		{
			bool parlevelSent = false;
			if (state.State.ContainsKey(dailyParlevelSentIntent))
			{
				parlevelSent = state.State[dailyParlevelSentIntent] == "1";
			}

			if (!parlevelSent)
			{
				try
				{
					using (StreamReader sr = new StreamReader(DrameTia.Config.SavedDailyParLevelFile))
					{
						string text = sr.ReadToEnd();
						// An empty daily par-level file counts as sent without any upload.
						if (string.IsNullOrEmpty(text))
						{
							parlevelSent = true;
							state.State[dailyParlevelSentIntent] = "1";
							ActivityState.Save();
							return;
						}
					}

					DrameTia.DataAccess.SendDailyParLevel(true);
					parlevelSent = true;
					state.State[dailyParlevelSentIntent] = "1";
					ActivityState.Save();
				}
				catch (Exception ex)
				{
					TrackError(ex);
					parlevelSent = false;
					state.State[dailyParlevelSentIntent] = "0";
					ActivityState.Save();
					throw ex;
				}
			}
		}

		/// <summary>
		/// Not part of the marker scheme: a failure is logged and swallowed, so it never stops
		/// SendAll.
		/// </summary>
		void SendClientProdSort()
		{
			try
			{
				DrameTia.DataAccess.SendClientProdSort();
			}
			catch (Exception ex)
			{
				DrameTia.Logger.CreateLog("Client Prod Sort cannot be sent");
				DrameTia.Logger.CreateLog(ex);
			}
		}

		/// <summary>
		/// Same marker pattern, guarding the transfers upload.
		/// </summary>
		void SendTransfers(ActivityState state)
		{
			bool transfersSent = false;
			if (state.State.ContainsKey(transfersSentIntent))
			{
				transfersSent = state.State[transfersSentIntent] == "1";
			}


			if (!transfersSent)
			{
				try
				{
					DrameTia.DataAccess.SendTransfers();
					transfersSent = true;
					state.State[transfersSentIntent] = "1";
					ActivityState.Save();
				}
				catch (Exception ex)
				{
					TrackError(ex);
					transfersSent = false;
					state.State[transfersSentIntent] = "0";
					ActivityState.Save();
					throw ex;
				}
			}
		}

		/// <summary>
		/// Overwrites the temp file with two lines, using character 20 as the entry separator. Line
		/// one holds "uniqueId|total" pairs, e.g. two orders give "A|12.5", separator, "B|3". Line
		/// two holds "0|" followed by each row's Serialize output.
		/// </summary>
		void SaveInTempFile(Dictionary<string, double> ordersTotals, List<DrameTia.InventorySettlementRow> extended)
		{
			if (File.Exists(file))
				File.Delete(file);

			using (StreamWriter sw = new StreamWriter(file, false))
			{
				bool first = true;
				foreach (var kp in ordersTotals)
				{
					if (!first)
						sw.Write((char)20);
					else
						first = false;

					sw.Write(kp.Key + "|" + kp.Value.ToString());
				}

				// Each line is terminated even when it is empty, so LoadFromTempFile always finds
				// the rows on the second line.
				sw.WriteLine();

				first = true;
				foreach (var line in extended)
				{
					if (!first)
						sw.Write((char)20);
					else
						first = false;

					sw.Write(0.ToString() + "|" + line.Serialize());
				}

				sw.WriteLine();
			}
		}

		/// <summary>
		/// Reverses SaveInTempFile. A missing file gives empty collections. Only entries with
		/// exactly two parts become totals, and a repeated key would make Dictionary.Add throw.
		/// </summary>
		void LoadFromTempFile(out Dictionary<string, double> ordersTotals, out List<DrameTia.InventorySettlementRow> extendedMap)
		{
			ordersTotals = new Dictionary<string, double>();
			extendedMap = new List<DrameTia.InventorySettlementRow>();
			if (File.Exists(file))
			{
				using (StreamReader sr = new StreamReader(file, false))
				{

					string line = sr.ReadLine();
					if (!string.IsNullOrEmpty(line))
					{
						var tok = line.Split((char)20);
						foreach (var t in tok)
						{
							var token = t.Split('|');
							if (token.Length == 2)
							{
								ordersTotals.Add(token[0], Convert.ToDouble(token[1]));
							}
						}
					}

					line = sr.ReadLine();
					if (!string.IsNullOrEmpty(line))
					{
						var tok = line.Split((char)20);
						foreach (var t in tok)
						{
							// Field 0 is the leading 0 written by SaveInTempFile, field 1 the
							// product id, and fields 2 to 13 the quantities in a fixed order.
							var token = t.Split('|');

							int skipRelated = Convert.ToInt32(token[0]);
							DrameTia.InventorySettlementRow settlement = new DrameTia.InventorySettlementRow();
							int productId = Convert.ToInt32(token[1]);
							settlement.Product = DrameTia.Product.Find(productId, false);
							// Rows whose product id no longer matches a product are dropped.
							if (settlement.Product != null)
							{
								settlement.BegInv = Convert.ToSingle(token[2]);
								settlement.LoadOut = Convert.ToSingle(token[3]);
								settlement.Adj = Convert.ToSingle(token[4]);
								settlement.TransferOn = Convert.ToSingle(token[5]);
								settlement.TransferOff = Convert.ToSingle(token[6]);
								settlement.Sales = Convert.ToSingle(token[7]);
								settlement.Dump = Convert.ToSingle(token[8]);
								settlement.Unload = Convert.ToSingle(token[9]);
								settlement.CreditDump = Convert.ToSingle(token[10]);
								settlement.CreditReturns = Convert.ToSingle(token[11]);
								settlement.EndInventory = Convert.ToSingle(token[12]);
								settlement.DamagedInTruck = Convert.ToSingle(token[13]);

								// Fields 14 to 17 are read only when present, so shorter
								// serialized rows still load with those values left as created.
								if (token.Length > 14)
								{
									settlement.SkipRelated = Convert.ToBoolean(token[14]);
								}

								if (token.Length > 15)
								{
									settlement.Lot = token[15];
								}

								if (token.Length > 16)
								{
									settlement.LoadingError = Convert.ToSingle(token[16]);
								}

								if (token.Length > 17)
								{
									settlement.Reshipped = Convert.ToSingle(token[17]);
								}
								extendedMap.Add(settlement);
							}
						}
					}
				}
			}
		}
	}
}
