/*
 * Runs the app's main tabbed screen. Clients is always the first tab, followed by invoices,
 * transactions and payments tabs whose fragment classes are picked from Config flags. The options
 * menu shows items according to Config, and each selection passes its checks (authorization,
 * received data, deactivation, pending work) before it opens another activity or starts a job.
 * Long jobs such as sync, sending, end of day, sign-out and load lookup run on ThreadPool threads
 * behind a progress dialog. Each job records a failure in a captured responseMessage, where null
 * means success, and posts its result dialog back with RunOnUiThread. Sync runs from
 * MenuHandlerSyncData through an optional salesman picker, DownloadData and FinishDownloadData,
 * and can end in accepting a load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Android.App;
using Android.Graphics.Drawables;
using Android.Views;
using Android.Widget;
using System.IO;
using System.Threading.Tasks;
using Android.Content;
using DrameTia;
using Android.Locations;
using LocationManager = Android.Locations.LocationManager;

namespace CalbeRix
{
	/// <summary>
	/// This activity is not the launcher, so another activity starts it. SingleTop makes an intent
	/// that arrives while this screen is on top reuse the running instance instead of stacking a
	/// new one.
	/// </summary>
	[Activity(Label = "Elmetro", MainLauncher = false, LaunchMode = Android.Content.PM.LaunchMode.SingleTop)]
	public class MainActivity : CalbeRix.ElmetroScannerActivity
	{
		/// <summary>
		/// Holds the bundle passed to OnCreate, and later the outState written by
		/// OnSaveInstanceState. OnResume reads its "tab" int to reselect the last tab.
		/// </summary>
		Android.OS.Bundle bundle1;
		/// <summary>
		/// Key in this activity's ActivityState.State dictionary. SetClockedoutState writes "1",
		/// ClockBackIn writes "0", and OnCreate treats only "1" as clocked out.
		/// </summary>
		const string clockedOutIntent = "clockedOutIntent";
		public static bool FromEndOfDay { get; set; }
		/// <summary>
		/// Intent extra key. OnCreate converts its value to an int, and any value above zero starts
		/// a sync as soon as the screen is created.
		/// </summary>
		public const string DownloadDataIntent = "DownloadDataIntent";

		/// <summary>
		/// Restored from ActivityState in OnCreate, so a clock-out survives a restart of the
		/// activity. When it is true, the blocking clocked-out dialog is shown again.
		/// </summary>
		bool clockedOut;
		/// <summary>
		/// Set by AddClient and consumed by OnResume, which then returns to the clients tab and
		/// reloads its list so the new client appears.
		/// </summary>
		bool needToRefreshList;

		/// <summary>
		/// clientFragment is created once in OnCreate and kept for the activity's lifetime. The
		/// three fields below it are replaced with new instances every time RefreshTab rebuilds the
		/// tabs.
		/// </summary>
		ClientsFragment clientFragment;
		MyTransactionsFragment ordersFragment;
		MyInvoiceFragment invoicesFragment;
		MyPaymentFragment paymentFragment;

		/// <summary>
		/// Static flag. When OnStart finds it set, it refreshes only the client and invoice lists
		/// instead of rebuilding every tab, then clears it.
		/// </summary>
		public static bool deliveryOnDemand;

		/// <summary>
		/// With TimeSheetCustomization on, the saved session file is loaded into the shared
		/// DrameTia.Session before the menu is inflated. Any failure while reading it is swallowed,
		/// so the menu is still shown.
		/// </summary>
		public override bool OnCreateOptionsMenu(IMenu menu)
		{
			if (Config.TimeSheetCustomization)
			{
				try
				{
					if (File.Exists(Path.Combine(Config.SessionPath, "SessionFile.cvs")))
					{
						var path = Path.Combine(Config.SessionPath, "SessionFile.cvs");
						DrameTia.Session session = new DrameTia.Session();
						session.LoadFromFile(path);

						if (session != null)
							DrameTia.Session.session = session;
					}
				}
				catch
				{
				}
			}

			// Returning true lets the inflated menu be displayed.
			MenuInflater.Inflate(Resource.Menu.main_menu, menu);
			return true;
		}

		/// <summary>
		/// Runs before the menu is shown, and again after InvalidateOptionsMenu (which DownloadData
		/// calls), so item visibility follows the current Config values. Each lookup is
		/// null-checked, so a menu layout without an item does not throw.
		/// </summary>
		public override bool OnPrepareOptionsMenu(IMenu menu)
		{
			base.OnPrepareOptionsMenu(menu);

			var menuItem = menu.FindItem(Resource.Id.main_menu_add_clint);
			if (menuItem != null)
				menuItem.SetVisible(Config.CanAddClient);

			menuItem = menu.FindItem(Resource.Id.main_menu_clock_out);
			if (menuItem != null)
				menuItem.SetVisible(Config.UseClockInOut);

			menuItem = menu.FindItem(Resource.Id.main_menu_inventory);
			if (menuItem != null)
				menuItem.SetVisible(Config.TrackInventory && !Config.HideProdOnHand);

			menuItem = menu.FindItem(Resource.Id.main_menu_end_of_day);
			if (menuItem != null)
				menuItem.SetVisible(Config.TrackInventory);

			menuItem = menu.FindItem(Resource.Id.main_menu_send_all);
			if (menuItem != null)
			{
				// This pairs with MenuHandlerSendAll. Without inventory tracking the item runs end
				// of day. With tracking it is shown only for presale and is retitled, because it
				// then sends presale orders only.
				menuItem.SetVisible(!Config.TrackInventory || Config.PreSale);
				if (Config.TrackInventory && Config.PreSale)
					menuItem.SetTitle(GetString(Resource.String.send_all_presale_orders));
			}

			menuItem = menu.FindItem(Resource.Id.main_menu_product_catalog);
			if (menuItem != null)
				menuItem.SetVisible(Config.ProductCatalog);

			menuItem = menu.FindItem(Resource.Id.main_menu_sent_payments);
			if (menuItem != null)
				menuItem.SetVisible(!Config.HidePriceInTransaction);

			menuItem = menu.FindItem(Resource.Id.main_menu_timesheet);
			if (menuItem != null)
				menuItem.SetVisible(Config.TimeSheetCustomization);

			// Kept in a static field so other code can reach the item. It is hidden here and
			// hidden again in OnStart.
			notificationIcon = menu.FindItem(Resource.Id.main_menu_update);
			if (notificationIcon != null)
				notificationIcon.SetVisible(false);

			// Accept load is offered only after data has been received, with either load-on-demand
			// mode on, and not for presale-only setups. OnStart repeats the same expression to
			// refresh the item.
			acceptLoadMenuItem = menu.FindItem(Resource.Id.main_menu_accept_load);
			if (acceptLoadMenuItem != null)
				acceptLoadMenuItem.SetVisible(DataAccess.ReceivedData && (Config.SyncLoadOnDemand || Config.NewSyncLoadOnDemand) && !Config.OnlyPresale);

			menuItem = menu.FindItem(Resource.Id.main_menu_routeManage);
			if (menuItem != null)
				menuItem.SetVisible(Config.RouteManagement);

			return true;
		}

		/// <summary>
		/// The action bar's Home button is routed to the Back-key logic, so it also returns to the
		/// clients tab or asks to exit.
		/// </summary>
		public override bool OnOptionsItemSelected(IMenuItem item)
		{
			if (item.ItemId == Android.Resource.Id.Home)
				return OnKeyDown(Keycode.Back, null);

			// Most cases log an event with RecordGAEvent, then check the preconditions for that
			// action, show an error dialog and stop on the first one that fails.
			switch (item.ItemId)
			{
				case Resource.Id.main_menu_add_clint:
					RecordGAEvent("mainMenuAddClient menu");
					if (!DataAccess.CanUseApplication())
					{
						this.DisplayDialog(GetString(Resource.String.error), GetString(Resource.String.deactivated));
						return true;
					}
					AddClient();
					return true;
				case Resource.Id.main_menu_clock_out:
					RecordGAEvent("mainMenuClockOut menu");
					ClockOutHandler();
					return true;
				case Resource.Id.main_menu_sync_miframe_data:
					RecordGAEvent("mainMenuSyncData menu");
					// Syncing is refused while DataAccess reports that end of day is still
					// required.
					if (DataAccess.MustEndOfDay())
					{
						this.DisplayDialog(GetString(Resource.String.error), GetString(Resource.String.must_end_of_day));
						return true;
					}
					MenuHandlerSyncData();
					return true;

				// End of day is checked in this order: data has been received, authorization is
				// valid, the route is complete when required, and no transfer is pending. Only
				// when all pass does the confirmation dialog in MenuHandlerReports appear.
				case Resource.Id.main_menu_end_of_day:
					if (!DataAccess.ReceivedData)
					{
						this.DisplayDialog(GetString(Resource.String.error), GetString(Resource.String.must_sync_data));
						return true;
					}

					if (Config.AuthorizationFailed)
					{
						this.DisplayDialog(GetString(Resource.String.alert), GetString(Resource.String.invalid_auth_code));
						return true;
					}

					if (Config.MustCompleteRoute && AnyRouteNotClose())
					{
						this.DisplayDialog(GetString(Resource.String.error), GetString(Resource.String.must_complete_route));
						return true;
					}

					if (Config.ExistPendingTransfer)
					{
						// After the warning, the pending transfer is resumed. The on-transfer temp
						// file is checked first, so when both files exist the transferOn flow
						// wins. LoadLotInTransfer picks TransferOnOffActivity instead of
						// NewTransferActivity, and the "action" extra tells that screen which
						// direction to run.
						this.DisplayDialog(GetString(Resource.String.warning), GetString(Resource.String.pendingTransfer), (o, args) =>
						{
							string fileTransferOn = System.IO.Path.Combine(Config.DataPath, $"On_temp_LoadOrderPath.xml");
							if (System.IO.File.Exists(fileTransferOn))
							{
								Intent intent = new Intent(this, typeof(NewTransferActivity));
								if (Config.LoadLotInTransfer)
									intent = new Intent(this, typeof(TransferOnOffActivity));

								intent.PutExtra("action", "transferOn");
								StartActivity(intent);

								return;
							}

							string fileTransferOff = System.IO.Path.Combine(Config.DataPath, $"Off_temp_LoadOrderPath.xml");
							if (System.IO.File.Exists(fileTransferOff))
							{
								Intent intent = new Intent(this, typeof(NewTransferActivity));
								if (Config.LoadLotInTransfer)
									intent = new Intent(this, typeof(TransferOnOffActivity));

								intent.PutExtra("action", "transferOff");
								StartActivity(intent);
							}
						});

						return true;
					}

					RecordGAEvent("mainMenuReports menu");
					MenuHandlerReports();
					return true;
				case Resource.Id.main_menu_send_all:
					RecordGAEvent("mainMenuSendAll menu");
					if (Config.AuthorizationFailed)
					{
						this.DisplayDialog(GetString(Resource.String.alert), GetString(Resource.String.invalid_auth_code));
						return true;
					}
					MenuHandlerSendAll();
					return true;
				case Resource.Id.main_menu_show_sent:
					RecordGAEvent("mainMenuSentOders menu");
					if (Config.AuthorizationFailed)
					{
						this.DisplayDialog(GetString(Resource.String.alert), GetString(Resource.String.invalid_auth_code));
						return true;
					}
					MenuHandlerSentOrders();
					// These two cases break instead of returning, so the base handler is also
					// called after the activity is started.
					break;
				case Resource.Id.main_menu_sent_payments:
					RecordGAEvent("mainMenuSentOders menu");
					if (Config.AuthorizationFailed)
					{
						this.DisplayDialog(GetString(Resource.String.alert), GetString(Resource.String.invalid_auth_code));
						return true;
					}
					MenuHandlerSentPayments();
					break;
				case Resource.Id.main_menu_product_catalog:
					RecordGAEvent("mainMenuProductCatalog menu");
					if (!DataAccess.CanUseApplication())
					{
						this.DisplayDialog(GetString(Resource.String.error), GetString(Resource.String.deactivated));
						return true;
					}
					MenuHandlerProductCatalog();
					return true;
				case Resource.Id.main_menu_inventory:
					if (!DataAccess.CanUseApplication())
					{
						this.DisplayDialog(GetString(Resource.String.error), GetString(Resource.String.deactivated));
						return true;
					}
					if (!DataAccess.ReceivedData)
					{
						this.DisplayDialog(GetString(Resource.String.error), GetString(Resource.String.deactivated));
					}
					else
					{
						RecordGAEvent("mainMenuInventory menu");
						Intent intent3 = new Intent(this, typeof(InventoryMainActivity));
						StartActivity(intent3);
					}
					return true;
				case Resource.Id.main_menu_configuration:
					RecordGAEvent("mainMenuConfiguration menu");
					MenuHandlerConfiguration();
					return true;
				case Resource.Id.main_menu_update_images:
					RecordGAEvent("mainMenUpdateProductsImages menu");
					MenuHandlerUpdateProdutImages();
					return true;
				case Resource.Id.main_menu_about:
					RecordGAEvent("mainMenuAbout menu");
					// Opens the vendor page in whatever app handles a view intent for the parsed
					// URI.
					string url = "http://www.vendor.example";
					Intent intent1 = new Intent(Intent.ActionView);
					Android.Net.Uri uri = Android.Net.Uri.Parse(url);
					intent1.SetData(uri);
					StartActivity(intent1);
					return true;
				case Resource.Id.main_menu_show_reports:
					RecordGAEvent("mainMenuShowReports menu");
					Intent intent2 = new Intent(this, typeof(ReportsActivity));
					StartActivity(intent2);
					return true;
				case Resource.Id.main_menu_accept_load:
					RecordGAEvent("mainMenuAcceptLoad menu");
					if (!DataAccess.CanUseApplication())
					{
						this.DisplayDialog(GetString(Resource.String.error), GetString(Resource.String.deactivated));
						return true;
					}
					AcceptLoad();
					return true;
				case Resource.Id.main_menu_timesheet:
					Intent intent4 = new Intent(this, typeof(TimeSheetActivity));

					StartActivity(intent4);
					return true;
				case Resource.Id.main_menu_signoff:
					{
						RecordGAEvent("mainMenuSignOut menu");
						MenuHandlerSignOut();

						return true;
					}
				case Resource.Id.main_menu_routeManage:
					{
						Intent intent6 = new Intent(this, typeof(ManageRouteActivity));
						StartActivity(intent6);

						return true;
					}
			}

			return base.OnOptionsItemSelected(item);
		}

		/// <summary>
		/// Sign-out is refused while anything is unsent. The count is the orders that are NoService
		/// or have at least one detail, plus every invoice payment. For example, two orders with
		/// details and one payment give 3, which blocks sign-out.
		/// </summary>
		private void MenuHandlerSignOut()
		{
			int countNoSentOrders = (from x in Order.Orders where (x.OrderType == OrderType.NoService || x.Details.Count() > 0) select x).Count() + InvoicePayment.List.Count;

			if (countNoSentOrders > 0)
			{
				this.DisplayDialog(GetString(Resource.String.warning), "You must send all transactions before signing out");
				return;
			}

			// Written on the worker thread and read in the finally block on the UI thread to
			// choose the login screen. It is captured before Config is cleared.
			bool isButler = false;
			var progress = ProgressDialog.Show(this, GetString(Resource.String.wait_title), "Signing out", true);
			ThreadPool.QueueUserWorkItem(o =>
			{
				try
				{
					// These settings are read before the reset so they can be written back
					// afterwards: accepted terms, the login flag, the gateway addresses, the port
					// and the salesman id.
					isButler = Config.ButlerCustomization;
					var acceptedTerms = Config.AcceptedTermsAndConditions;
					var enableLogin = Config.EnableLogin;
					var ipAddress = Config.IPAddressGateway;
					var lanAddress = Config.LanAddress;
					var port = Config.Port;
					var salesmanId = Config.SalesmanId;

					// The backup is forced before any data or settings are cleared.
					BackgroundDataSync.ForceBackup();


					// The order matters here. State and settings are wiped, Config and
					// DataAccessEx are re-initialized, and only then are the kept values assigned
					// and saved. If they were saved before Initialize, the kept values could be
					// lost.
					ActivityState.RemoveAll();
					Config.ClearSettings();
					DataAccess.ClearData();
					Config.Initialize();
					DataAccessEx.Initialize();

					Config.AcceptedTermsAndConditions = acceptedTerms;
					Config.EnableLogin = enableLogin;
					Config.IPAddressGateway = ipAddress;
					Config.LanAddress = lanAddress;
					Config.Port = port;
					Config.SalesmanId = salesmanId;

					Config.ButlerSignedIn = false;
					Config.SaveSettings();

				}
				catch (Exception ex)
				{
					RunOnUiThread(() =>
					{
						progress.Hide();
						this.DisplayDialog(GetString(Resource.String.alert), "An error ocurred trying to sing out. Please try again.");
					});
				}
				finally
				{
					// Runs after success or failure, so the user always leaves this screen. Butler
					// mode goes to BottleLoginActivity. Otherwise the restored EnableLogin chooses
					// between LoginActivity and LoginConfigActivity.
					RunOnUiThread(() =>
					{
						progress.Hide();
						if (isButler)
						{
							StartActivity(typeof(BottleLoginActivity));
							return;
						}

						if (Config.EnableLogin)
						{
							StartActivity(typeof(LoginActivity));
							return;
						}
						else
						{
							StartActivity(typeof(LoginConfigActivity));
							return;
						}
					});
				}
			});
		}

		private void MenuHandlerSentPayments()
		{
			Intent intent = new Intent(this, typeof(SentPaymentsInPackageActivity));
			StartActivity(intent);
		}

		/// <summary>
		/// The confirmation cannot be cancelled. Yes calls SetClockedoutState, and No does nothing.
		/// </summary>
		private void ClockOutHandler()
		{
			this.DisplayDialog(GetString(Resource.String.clock_out_salesman), GetString(Resource.String.are_you_sure_clock_out),
				false, GetString(Resource.String.yes), GetString(Resource.String.no), SetClockedoutState, null);
		}

		/// <summary>
		/// Closes the salesman session and saves "1" under clockedOutIntent, so OnCreate shows the
		/// clocked-out dialog again after a restart.
		/// </summary>
		void SetClockedoutState(object sender, DialogClickEventArgs e)
		{
			SalesmanSession.CloseSession();
			clockedOut = true;
			ActivityState state = ActivityState.GetState(GetType().FullName);
			state.State[clockedOutIntent] = "1";
			ActivityState.Save();

			DisplayClockedoutDialog();
		}

		/// <summary>
		/// A dialog that cannot be cancelled and has a single "clock back in" button. Its negative
		/// text is empty, so only the clock-in path is offered.
		/// </summary>
		void DisplayClockedoutDialog()
		{
			this.DisplayDialog(GetString(Resource.String.warning), GetString(Resource.String.salesman_clocked_out),
				false, GetString(Resource.String.clock_back_in), "",
				new EventHandler<DialogClickEventArgs>(SetClockInState), null);
		}

		/// <summary>
		/// Answering No brings the clocked-out dialog back, so the screen cannot be used until the
		/// user confirms the clock-in.
		/// </summary>
		private void SetClockInState(object sender, DialogClickEventArgs e)
		{
			this.DisplayDialog(GetString(Resource.String.warning), GetString(Resource.String.confirm_clock_in),
				false, GetString(Resource.String.yes), GetString(Resource.String.no), ClockBackIn, (o, args) => { DisplayClockedoutDialog(); });

		}

		/// <summary>
		/// Mirrors SetClockedoutState: it starts the session again and saves "0", so a restart no
		/// longer shows the clocked-out dialog.
		/// </summary>
		private void ClockBackIn(object sender, DialogClickEventArgs e)
		{
			SalesmanSession.StartSession();
			clockedOut = false;
			ActivityState state = ActivityState.GetState(GetType().FullName);
			state.State[clockedOutIntent] = "0";
			ActivityState.Save();
		}

		private void MenuHandlerProductCatalog()
		{
			Intent intent = new Intent(this, typeof(FullCategoryActivity));
			StartActivity(intent);
		}

		private void MenuHandlerSentOrders()
		{
			Intent intent = new Intent(this, typeof(SentOrdersPackagesActivity));
			StartActivity(intent);
		}

		/// <summary>
		/// Refreshes the product image map on a worker thread. A null responseMessage after the
		/// work means success, and any exception is logged and replaced with the server connection
		/// error text.
		/// </summary>
		private void MenuHandlerUpdateProdutImages()
		{
			var progress = ProgressDialog.Show(this, GetString(Resource.String.wait_title), GetString(Resource.String.validating_images), true);

			string responseMessage = null;

			ThreadPool.QueueUserWorkItem(state =>
			{
				try
				{
					DataAccess.UpdateProductImagesMap();
				}
				catch (Exception ex)
				{
					RunOnUiThread(() =>
					{
						progress.Hide();
					});

					Logger.CreateLog(ex);

					responseMessage = GetString(Resource.String.server_connection_error);
				}
				finally
				{
					RunOnUiThread(() =>
					{
						string text = GetString(Resource.String.alert);

						// No error was recorded, so the dialog uses the success title and the
						// sync-successful message.
						if (string.IsNullOrEmpty(responseMessage))
						{
							responseMessage = GetString(Resource.String.data_sync_successfull);
							text = GetString(Resource.String.success);
						}

						RunOnUiThread(() =>
						{
							progress.Hide();
						});

						this.DisplayDialog(text, responseMessage.Replace("(555)-010-0100", "(555) 010-0199"));
					});
				}
			});
		}

		/// <summary>
		/// Without inventory tracking, "send all" means the full end-of-day send. With tracking,
		/// only presale orders are sent.
		/// </summary>
		private void MenuHandlerSendAll()
		{
			Logger.CreateLog($"called MenuHandlerSendAll");

			if (!Config.TrackInventory)
			{
				EndOfDay();
				return;
			}

			SendAllPresaleOrders();
		}

		/// <summary>
		/// Both orders and batches are deferred LINQ queries. They are evaluated again each time
		/// they are enumerated, by the count, the foreach, and the Select and SendTheOrders calls
		/// on the worker thread, each time against the current Order.Orders and Batch.List.
		/// </summary>
		void SendAllPresaleOrders()
		{
			var orders = Order.Orders.Where(x => x.AsPresale && (x.OrderType == OrderType.NoService || x.Details.Count > 0));

			if (orders.Count() == 0)
			{
				this.DisplayDialog(GetString(Resource.String.warning), GetString(Resource.String.no_orders_to_send));
				return;
			}

			// Only batches that contain at least one of the orders being sent are included.
			var batches = Batch.List.Where(x => orders.Any(y => y.BatchId == x.Id));

			// Each order is completed before sending. An unset EndDate (DateTime.MinValue) is
			// stamped with the current time, a presale order without a printed id gets one when
			// GeneratePresaleNumber is on, and then the order is saved.
			foreach (var item in orders)
			{
				if (item.EndDate == DateTime.MinValue)
					item.EndDate = DateTime.Now;

				if (item.AsPresale && Config.GeneratePresaleNumber && string.IsNullOrEmpty(item.PrintedOrderId))
				{
					item.PrintedOrderId = InvoiceIdProvider.CurrentProvider().GetId(item);
				}

				item.Save();
			}

			var progress = ProgressDialog.Show(this, GetString(Resource.String.wait_title), GetString(Resource.String.sending_the_orders), true);

			string responseMessage = null;

			ThreadPool.QueueUserWorkItem(state =>
			{
				try
				{
					DataAccess.SendTheOrders(batches, orders.Select(x => x.OrderId.ToString()).ToList(), true, false);
				}
				catch (Exception ex)
				{
					responseMessage = GetString(Resource.String.generic_error);
					Logger.CreateLog(ex);
				}
				finally
				{
					RunOnUiThread(() =>
					{
						string text = GetString(Resource.String.alert);

						if (string.IsNullOrEmpty(responseMessage))
						{
							text = GetString(Resource.String.success);
							responseMessage = GetString(Resource.String.data_sync_successfull);
						}

						var builder = new AlertDialog.Builder(this);
						builder.SetTitle(text);
						builder.SetMessage(responseMessage);
						builder.SetPositiveButton(GetString(Resource.String.ok), (sender1, e1) =>
						{
							// Tab index 2 is the transactions tab when the invoices tab is present
							// (0 clients, 1 invoices, 2 transactions). Only that list is refreshed
							// when the dialog is dismissed.
							if (ActionBar.SelectedNavigationIndex == 2)
								ordersFragment.RefreshUI();
						});
						builder.SetCancelable(false);
						var dialog = builder.Create();
						dialog.Show();
					});

					RunOnUiThread(() =>
					{
						progress.Hide();
					});
				}
			});
		}

		/// <summary>
		/// Asks for confirmation first. Only Yes moves on to ContinueEndOfDay, and the dialog
		/// cannot be cancelled.
		/// </summary>
		private void EndOfDay()
		{
			var start = DateTime.Now;

			Logger.CreateLog("End of day called");
			AlertDialog.Builder builder1 = new AlertDialog.Builder(this);
			var msg = GetString(Resource.String.are_you_sure_end_of_day);
			builder1.SetMessage(msg);
			builder1.SetTitle(GetString(Resource.String.warning));
			builder1.SetPositiveButton(GetString(Resource.String.yes), (sender1, e1) =>
			{
				ContinueEndOfDay();
			});
			builder1.SetNegativeButton(GetString(Resource.String.no), (sender1, e1) =>
			{
			});
			builder1.SetCancelable(false);
			var dialog = builder1.Create();
			dialog.Show();
		}

		/// <summary>
		/// On a worker thread, this deletes the orders described by the comment inside, sends
		/// everything, refreshes the DEX license when available, and records LastEndOfDay before
		/// saving the app status. Any failure becomes the generic error message.
		/// </summary>
		private void ContinueEndOfDay()
		{
			var progress = ProgressDialog.Show(this, GetString(Resource.String.wait_title), GetString(Resource.String.sending_the_data), true);

			string responseMessage = null;

			ThreadPool.QueueUserWorkItem(state =>
			{
				try
				{
					// remove none tracking inventory and non sent orders
					foreach (var item in Order.Orders.ToArray())
					{
						// The condition matches orders that are not NoService, have no details and
						// do have a printed id. DownloadData deletes the same empty orders only
						// when they have no printed id.
						if (item.OrderType != OrderType.NoService && item.Details.Count() == 0 && !string.IsNullOrEmpty(item.PrintedOrderId))
						{
							item.Delete();
						}
					}

					DataAccess.SendAll();
					if (Config.DexAvailable)
						Refresh.RefreshDexLicense(this);

					DataAccess.LastEndOfDay = DateTime.Now;
					Config.SaveAppStatus();
				}
				catch (Exception ex)
				{
					responseMessage = GetString(Resource.String.generic_error);
					Logger.CreateLog(ex);
				}
				finally
				{
					RunOnUiThread(() =>
					{
						progress.Hide();
					});

					// Runs after success or failure, on the worker thread. When no session id
					// exists, a new GUID is generated and saved.
					if (string.IsNullOrEmpty(Config.SessionId))
					{
						Config.SessionId = Guid.NewGuid().ToString();
						Config.SaveSessionId();
					}

					RunOnUiThread(() =>
					{
						string text = GetString(Resource.String.alert);

						if (string.IsNullOrEmpty(responseMessage))
						{
							text = GetString(Resource.String.success);
							responseMessage = GetString(Resource.String.data_sync_successfull);
						}

						var builder = new AlertDialog.Builder(this);
						builder.SetTitle(text);
						builder.SetMessage(responseMessage);
						// Defaults are reset only after the user acknowledges the result.
						builder.SetPositiveButton(GetString(Resource.String.ok), (sender1, e1) =>
						{
							SetDefaultsAfterSendAll();
						});
						builder.SetCancelable(false);
						var dialog = builder.Create();
						dialog.Show();
					});
				}
			});
		}

		/// <summary>
		/// Returns to the clients tab and clears ReceivedData. From then on, end of day, inventory
		/// and the accept-load item stay blocked until the next sync. The status is saved and the
		/// other tabs are rebuilt.
		/// </summary>
		private void SetDefaultsAfterSendAll()
		{
			ActionBar.SetSelectedNavigationItem(0);
			DataAccess.ReceivedData = false;
			Config.SaveAppStatus();
			RefreshTab(true);
			ActionBar.Tab tab = ActionBar.GetTabAt(0);
			ActionBar.SelectTab(tab);
		}

		private void AddClient()
		{
			needToRefreshList = true;
			Intent intent = new Intent(this, typeof(AddClientActivity));
			StartActivity(intent);
		}

		/// <summary>
		/// existingCount counts unsent work the same way sign-out does. An inventory change is
		/// ignored when UpdateInventoryRegardless is set. If the user confirms syncing with changed
		/// inventory, DownloadData gets false, so inventory is not overwritten. Master devices and
		/// supervisors pick a salesman first; everyone else downloads directly.
		/// </summary>
		private void MenuHandlerSyncData()
		{
			var existingCount = (from x in Order.Orders where (x.OrderType == OrderType.NoService || x.Details.Count() > 0) select x).Count() + InvoicePayment.List.Count;

			bool inventoryModified = ProductInventory.CurrentInventories.Values.Any(x => x.InventoryChanged);

			if (inventoryModified && Config.UpdateInventoryRegardless)
				inventoryModified = false;

			if (Config.TrackInventory && inventoryModified)
			{
				this.DisplayDialog(GetString(Resource.String.error), GetString(Resource.String.modified_inventory_question), false, GetString(Resource.String.yes), GetString(Resource.String.no),
					(sender, e) => { DownloadData(!inventoryModified); }, null);
			}
			else if (Config.MasterDevice || Config.SupervisorId > 0)
			{
				try
				{
					List<Salesman> salesmen = null;
					// The supervisor's "supervisorsm" UDF holds comma-separated salesman ids. For
					// example, "12,15" selects salesmen whose Id text equals "12" or "15", and the
					// supervisor is placed first in the list.
					var supervisor = Salesman.List.FirstOrDefault(x => x.Id == Config.SupervisorId);
					if (supervisor != null && !string.IsNullOrEmpty(supervisor.ExtraProperties))
					{
						var val = DataAccess.GetSingleUDF("supervisorsm", supervisor.ExtraProperties);

						if (!string.IsNullOrEmpty(val))
						{
							var ids = val.Split(',').ToList();

							salesmen = Salesman.List.Where(x => ids.Contains(x.Id.ToString())).ToList();

							salesmen.Insert(0, supervisor);
						}
					}

					if (salesmen == null)
					{
						// Fallback list: every salesman with any of the Driver, Presale or DSD
						// role bits, sorted by name, with the current salesman moved to the top.
						SalesmanRole selectedRole = SalesmanRole.Driver | SalesmanRole.Presale | SalesmanRole.DSD;

						var cashSalesmen = Salesman.List.Where(x => (x.Roles & selectedRole) > 0).OrderBy(x => x.Name).ToList();

						var thsSalesman = Salesman.List.FirstOrDefault(x => x.Id == Config.SalesmanId);

						if (cashSalesmen.Contains(thsSalesman))
							cashSalesmen.Remove(thsSalesman);

						cashSalesmen.Insert(0, thsSalesman);

						SelectSalesmanToSync(existingCount == 0, !inventoryModified, cashSalesmen);
					}
					else
						SelectSalesmanToSync(existingCount == 0, !inventoryModified, salesmen);
				}
				catch (Exception ex)
				{
					// Any failure while building the list falls back to a plain download for the
					// current salesman.
					Logger.CreateLog("Error with MasterDeviceKey => " + ex.ToString());
					DownloadData(!inventoryModified);
				}

			}
			else
			{
				DownloadData(!inventoryModified);
			}
		}

		/// <summary>
		/// An empty list skips the picker. `which` starts at -1 and stays there until an item is
		/// tapped, so OK does nothing without a selection. Switching to a different salesman is
		/// refused while unsent work exists (canSync false). The chosen id is written to
		/// Config.SalesmanId before DownloadData, so the download fetches that salesman's data.
		/// </summary>
		void SelectSalesmanToSync(bool canSync, bool updateInventory, List<Salesman> salesmen = null)
		{
			if (salesmen.Count == 0)
			{
				DownloadData(updateInventory);
				return;
			}

			var builder = new AlertDialog.Builder(this);
			builder.SetTitle(GetString(Resource.String.choose_device_to_sync));

			int which = -1;

			if (salesmen == null)
			{
				salesmen = Salesman.List.OrderBy(x => x.Name).ToList();
			}

			builder.SetSingleChoiceItems(salesmen.Select(x => x.Name).ToArray(), -1, (sender, e) => { which = e.Which; });

			AlertDialog responseDialog = null;
			builder.SetCancelable(false);
			builder.SetPositiveButton(GetString(Resource.String.ok), (sender, e) =>
			{
				if (which > -1)
				{
					if (Config.SalesmanId != salesmen[which].Id && !canSync)
					{
						this.DisplayDialog(GetString(Resource.String.warning), GetString(Resource.String.must_send_orders_before_syncs));
						return;
					}

					Config.SalesmanId = salesmen[which].Id;

					if (responseDialog != null)
						responseDialog.Cancel();

					DownloadData(updateInventory);
				}
			});
			builder.SetNegativeButton(GetString(Resource.String.cancel), (sender, e) => { });
			responseDialog = builder.Create();
			responseDialog.Show();
		}

		/// <summary>
		/// Prevents a second live-data refresh from starting while one is still running. It is
		/// reset in the worker's finally block.
		/// </summary>
		bool isRunning;

		/// <summary>
		/// Downloads products, then clients, in the background. Errors are only logged, and the
		/// flag is cleared whatever the outcome.
		/// </summary>
		public void BackgroundUpdateLiveData()
		{
			if (isRunning)
				return;

			isRunning = true;

			ThreadPool.QueueUserWorkItem(state =>
			{
				try
				{
					DataAccessEx.DownloadProducts();
					DataAccessEx.DownloadClients();
				}
				catch (Exception ex)
				{
					Logger.CreateLog("Error getting topic or downloading static data " + ex.ToString());
				}
				finally
				{
					isRunning = false;
				}
			});
		}

		protected override void OnResume()
		{
			base.OnResume();

			if (Config.EnableLiveData)
				BackgroundUpdateLiveData();

			try
			{
				// Set by AddClient. The clients tab is selected before its list is refreshed, so
				// the refresh applies to the visible fragment.
				if (needToRefreshList)
				{
					ActionBar.Tab tab = ActionBar.GetTabAt(0);
					ActionBar.SelectTab(tab);

					clientFragment.RefreshList(true, true);
					needToRefreshList = false;
				}

				// Reselects the tab saved in bundle1, which comes from OnCreate or from the latest
				// OnSaveInstanceState.
				if (bundle1 != null)
				{
					ActionBar.SelectTab(ActionBar.GetTabAt(bundle1.GetInt("tab")));
				}
			}
			catch (Exception ex)
			{
				this.DisplayDialog("Alert", "An unexpected error occurred. If you dont have any orders or payments on device, please clear data and re-sync");
				Logger.CreateLog(ex.ToString());
			}

			LoadNextActivity();
		}

		/// <summary>
		/// Static flag. It is set at the start of DownloadData and set back to false in the
		/// worker's last UI callback, after the result is handled.
		/// </summary>
		public static bool DataDownloading;

		/// <summary>
		/// In non-delivery mode with MustSendOrdersFirst, any unsent order stops the sync. Next,
		/// the clients tab is selected and empty, unprinted, non-NoService orders are deleted. The
		/// worker then checks authorization and sync attempts, throwing so that both show as error
		/// messages, before running the download.
		/// </summary>
		void DownloadData(bool updateInventory)
		{
			DataDownloading = true;
			try
			{
				var beginDate = DateTime.Now;

				if (!Config.Delivery)
				{
					if (Config.MustSendOrdersFirst)
					{
						if ((from x in Order.Orders where (x.OrderType == OrderType.NoService || x.Details.Count() > 0) select x).Count() > 0)
						{
							this.DisplayDialog(GetString(Resource.String.warning), GetString(Resource.String.must_send_orders_before_synching));
							return;
						}
					}
				}

				ActionBar.Tab tab1 = ActionBar.GetTabAt(0);
				ActionBar.SelectTab(tab1);

				foreach (var item in Order.Orders.ToArray())
				{
					if (item.OrderType != OrderType.NoService && item.Details.Count() == 0 && string.IsNullOrEmpty(item.PrintedOrderId))
					{
						item.Delete();
					}
				}

				string responseMessage = null;
				bool errorDownloadingData = false;
				var progress = ProgressDialog.Show(this, GetString(Resource.String.wait_title), GetString(Resource.String.syncing_data), true);

				ThreadPool.QueueUserWorkItem(state =>
				{
					try
					{
						DataAccess.CheckAuthorization();
						if (Config.AuthorizationFailed)
							throw new Exception(GetString(Resource.String.invalid_auth_code));

						if (!DataAccess.CheckSyncAuthInfo())
							throw new Exception(GetString(Resource.String.exceeded_attempts));

						Logger.CreateLog($"called MenuHandlerSyncData");
						// The second argument is true when inventory is not tracked or the caller
						// allowed an update. For example, TrackInventory true and updateInventory
						// false give false, so inventory is kept.
						responseMessage = DataAccessEx.DownloadData(true, !Config.TrackInventory || updateInventory);

						// Set only when OnCreate received DownloadDataIntent. The vendor name is
						// taken from the synced salesman before anything that needs it is
						// downloaded.
						if (downloadDataAutomatically)
						{
							// Trying to assign the vendor so that when signature is download me, 
							// the VendorName option is already set
							var salesman = Salesman.List.FirstOrDefault(x => x.Id == Config.SalesmanId);
							if (salesman != null)
							{
								Config.VendorName = salesman.Name;
								Config.SaveSystemSettings();
							}
						}
					}
					catch (Exception ex)
					{
						RunOnUiThread(() =>
						{
							progress.Hide();
						});

						errorDownloadingData = true;

						Logger.CreateLog(ex);
						var responseMessageTmp = ex.Message;

						// Server messages containing "Invalid auth info" are replaced with the
						// localized invalid-auth text.
						if (responseMessageTmp.Contains("Invalid auth info"))
						{
							responseMessageTmp = GetString(Resource.String.invalid_auth_code);
						}

						responseMessage = responseMessageTmp.Replace("(555)-010-0100", " (555) 010-0199");
					}
					finally
					{
						RunOnUiThread(() =>
						{
							string text = GetString(Resource.String.error);
							if (string.IsNullOrEmpty(responseMessage))
							{
								var time = DateTime.Now.Subtract(beginDate);
								responseMessage = GetString(Resource.String.data_sync_successfull);
								text = GetString(Resource.String.success);
								Logger.CreateLog(GetString(Resource.String.total_time_downloading_data) + time.TotalSeconds.ToString());
							}

							RunOnUiThread(() =>
							{
								progress.Hide();
							});

							// The tabs are rebuilt with messages shown only on success, and the
							// menu is invalidated so items that depend on ReceivedData update.
							RefreshTab(!errorDownloadingData);
							InvalidateOptionsMenu();

							// With NewSyncLoadOnDemand and route orders waiting, the result dialog
							// is skipped and the accept-load flow starts right away.
							if (Config.NewSyncLoadOnDemand && DataAccess.RouteOrdersCount > 0)
							{
								FinishDownloadData(errorDownloadingData, updateInventory);
								DataDownloading = false;
								return;
							}

							this.DisplayDialog(text, responseMessage, (o, args) =>
							{
								FinishDownloadData(errorDownloadingData, updateInventory);
							});

							DataDownloading = false;
						});
					}
				});
			}
			catch (Exception ex)
			{
				// Catches only failures on the UI thread before the worker is queued. Worker
				// exceptions are handled inside the worker.
				TrackError(ex);
			}
		}

		/// <summary>
		/// After a successful sync this starts the salesman session. Route orders under
		/// NewSyncLoadOnDemand go to today's accept-load. Otherwise, when a tracked load is
		/// pending, it is accepted automatically or handed to InventoryMainActivity with acceptLoad
		/// set to 1.
		/// </summary>
		void FinishDownloadData(bool errorDownloadingData, bool updateInventory)
		{
			if (!errorDownloadingData)
				SalesmanSession.StartSession();

			if (!errorDownloadingData && Config.NewSyncLoadOnDemand && DataAccess.RouteOrdersCount > 0)
			{
				GoToAcceptLoad(DateTime.Now);
				return;
			}

			if (!errorDownloadingData && Config.TrackInventory && updateInventory && DataAccess.PendingLoadToAccept)
			{
				if (Config.AutoAcceptLoad)
				{
					foreach (var item in Product.Products)
					{
						// Each product with a requested load is applied twice, to current and to
						// loaded inventory. For example, a requested 5 calls UpdateInventory(5,
						// null, 1) and AddLoadedInventory(5, null). The pending flag is cleared
						// and the status and inventory are saved afterwards.
						if (item.RequestedLoadInventory > 0)
						{
							item.UpdateInventory(item.RequestedLoadInventory, null, 1);
							item.AddLoadedInventory(item.RequestedLoadInventory, null);
						}
					}

					DataAccess.PendingLoadToAccept = false;
					Config.SaveAppStatus();
					DataAccessEx.SaveInventory();
				}
				else
				{
					Intent i = new Intent(this, typeof(InventoryMainActivity));
					i.PutExtra("acceptLoad", 1);
					StartActivity(i);
				}
			}
		}

		/// <summary>
		/// Removes every tab after index 0, so the clients tab and its fragment stay. It refreshes
		/// the clients list, creates new invoice, transaction and payment fragments, and adds their
		/// tabs back according to HideInvoicesAndBalance, PaymentAvailable and
		/// HidePriceInTransaction.
		/// </summary>
		void RefreshTab(bool displayMessage)
		{
			while (ActionBar.TabCount > 1)
			{
				ActionBar.RemoveTabAt(1);
			}

			clientFragment.RefreshList(true, displayMessage);

			if (Config.BetaFragments)
			{
				invoicesFragment = new NewInvoiceFragment();
				ordersFragment = new NewTransactionsFragment();
				paymentFragment = new NewPaymentFragment();
			}
			else
			{
				invoicesFragment = new InvoicesFragment();
				ordersFragment = new OrdersFragment();
				paymentFragment = new PaymentFragment();
			}

			if (!Config.HideInvoicesAndBalance)
			{
				AddTab(GetString(Resource.String.invoices), Resource.Drawable.DollarIcon, invoicesFragment);
			}

			AddTab(GetString(Resource.String.transactions), Resource.Drawable.tab_attend, ordersFragment);

			if (Config.PaymentAvailable && !Config.HidePriceInTransaction)
			{
				AddTab(GetString(Resource.String.payments), Resource.Drawable.DollarIcon, paymentFragment);
			}
		}

		/// <summary>
		/// Confirms that the day should end. Yes continues to ContinueHandlerReports, and No does
		/// nothing.
		/// </summary>
		private void MenuHandlerReports()
		{
			this.DisplayDialog(GetString(Resource.String.error), GetString(Resource.String.confirm_end_day), false, GetString(Resource.String.yes), GetString(Resource.String.no),
				(sender, e) => { ContinueHandlerReports(); }, (sender, e) => { }
			);
		}

		/// <summary>
		/// With MustEndOrders, the first order that is not a Load, not finished, not voided, not
		/// presale and has details stops end of day. That order's client name, and its printed
		/// number when present, are shown. Only the first such order is reported.
		/// </summary>
		private void ContinueHandlerReports()
		{
			foreach (var item in Order.Orders)
			{
				if (item.OrderType != OrderType.Load && Config.MustEndOrders && !item.Finished && !item.Voided && !item.AsPresale && item.Details.Count > 0)
				{
					var msg = GetString(Resource.String.verify_order_status) + (item.Client != null ? item.Client.ClientName : GetString(Resource.String.general_no_client));
					if (!String.IsNullOrEmpty(item.PrintedOrderId))
						msg += Environment.NewLine + GetString(Resource.String.order_number_dots) + item.PrintedOrderId;
					this.DisplayDialog(GetString(Resource.String.alert), msg);
					return;
				}
			}

			Intent intent = new Intent(this, typeof(EndOfDayActivity));
			StartActivity(intent);
		}

		/// <summary>
		/// Chooses the beta configuration screen when BetaConfigurationView is on.
		/// </summary>
		private void MenuHandlerConfiguration()
		{
			Intent intent = new Intent(this, typeof(ConfigurationActivity));
			if (Config.BetaConfigurationView)
				intent = new Intent(this, typeof(BetaConfigurationActivity));

			StartActivity(intent);
		}

		/// <summary>
		/// These three handlers only log. OnCreate subscribes them to the Android, AppDomain and
		/// TaskScheduler exception events.
		/// </summary>
		void HandleUnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			Logger.CreateLog("From HandleUnhandledException");
			Logger.CreateLog(e.ExceptionObject as Exception);
		}

		void AndroidEnvironment_UnhandledExceptionRaiser(object sender, Android.Runtime.RaiseThrowableEventArgs e)
		{
			Logger.CreateLog("From AndroidEnvironment_UnhandledExceptionRaiser");
			Logger.CreateLog(e.Exception);
		}

		void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
		{
			Logger.CreateLog("From TaskScheduler_UnobservedTaskException");
			Logger.CreateLog(e.Exception);
		}

		/// <summary>
		/// True when the intent asked for an automatic sync. Besides starting the sync in OnCreate,
		/// it makes DownloadData store the salesman's name as VendorName.
		/// </summary>
		bool downloadDataAutomatically;

		protected override void OnCreate(Android.OS.Bundle bundle)
		{
			base.OnCreate(bundle);

			// Kept so OnResume can restore the selected tab.
			bundle1 = bundle;

			try
			{
				// A failure while setting up app services or the notification channel is logged
				// and does not stop the screen from loading.
				Firebase.FirebaseApp.InitializeApp(Android.App.Application.Context);
				DrameTia.AdnroidNotification.CreateNotificationChannel();
			}
			catch (Exception ex)
			{
				Logger.CreateLog(ex.ToString());
			}

			try
			{
				// The lookup can fail when no state or key exists yet. The exception is ignored
				// and clockedOut stays false.
				ActivityState state = ActivityState.GetState(GetType().FullName);
				clockedOut = state.State[clockedOutIntent] == "1";
			}
			catch
			{ }


			downloadDataAutomatically = false;
			if (((Intent.Extras != null) && (Intent.Extras.Get(DownloadDataIntent) != null)))
			{
				// The extra's value is converted through ToString and Convert.ToInt32. For
				// example, "1" gives true and "0" gives false.
				downloadDataAutomatically = Convert.ToInt32(Intent.Extras.Get(DownloadDataIntent).ToString()) > 0;
			}

			// log on thread exceptions
			Android.Runtime.AndroidEnvironment.UnhandledExceptionRaiser += AndroidEnvironment_UnhandledExceptionRaiser;
			AppDomain.CurrentDomain.UnhandledException += HandleUnhandledException;
			TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;

			SetContentView(Resource.Layout.Main);
			ActionBar.NavigationMode = Android.App.ActionBarNavigationMode.Tabs;

			Application.SetTheme(Android.Resource.Style.ThemeHoloLight);

			// Clients must be tab 0. The Back key, DownloadData, SetDefaultsAfterSendAll and
			// RefreshTab all rely on index 0 being this tab.
			clientFragment = new ClientsFragment();
			AddTab(GetString(Resource.String.clients), Resource.Drawable.tab_list, clientFragment);

			if (Config.BetaFragments)
			{
				invoicesFragment = new NewInvoiceFragment();
				ordersFragment = new NewTransactionsFragment();
			}
			else
			{
				invoicesFragment = new InvoicesFragment();
				ordersFragment = new OrdersFragment();
			}

			// The invoices tab is added here without checking HideInvoicesAndBalance. The
			// RefreshTab call in OnStart then applies that setting.
			AddTab(GetString(Resource.String.invoices), Resource.Drawable.DollarIcon, invoicesFragment);

			AddTab(GetString(Resource.String.transactions), Resource.Drawable.tab_attend, ordersFragment);

			if (Config.PaymentAvailable)
			{
				if (Config.BetaFragments)
					paymentFragment = new NewPaymentFragment();
				else
					paymentFragment = new PaymentFragment();
				AddTab(GetString(Resource.String.payments), Resource.Drawable.DollarIcon, paymentFragment);
			}

			if (bundle != null)
			{
				ActionBar.SelectTab(ActionBar.GetTabAt(bundle.GetInt("tab")));
			}

			if (clockedOut)
			{
				DisplayClockedoutDialog();
			}

			// The update check does network and file I/O, so it runs on a background thread and
			// shows its prompt through RunOnUiThread.
			var thread = new global::System.Threading.Thread(new ThreadStart(() => { CheckUpdate(); }));
			thread.IsBackground = true;
			thread.Start();

			if (downloadDataAutomatically)
			{
				// Any dialog open on the clients fragment is closed before the automatic sync
				// opens its own dialogs.
				if (clientFragment != null)
					clientFragment.HideCurrentDialog();

				MenuHandlerSyncData();
			}


			if (Config.EnableLiveData)
			{
				DataAccessEx.GetTopic();
			}
		}

		/// <summary>
		/// Creates this activity's ActivityState record the first time, storing the visible tab.
		/// After that it either refreshes only the lists (deliveryOnDemand) or rebuilds the tabs,
		/// and updates the two menu items it keeps references to.
		/// </summary>
		protected override void OnStart()
		{
			base.OnStart();

			try
			{
				ActivityState activityState = ActivityState.GetState(GetType().FullName);
				if (activityState == null)
				{
					activityState = new ActivityState();

					activityState.ActivityType = GetType().FullName;
					activityState.State["VisibleTab"] = ActionBar.SelectedNavigationIndex.ToString();
					ActivityState.AddState(activityState);
				}

				if (deliveryOnDemand)
				{
					clientFragment.RefreshList(true, true);
					invoicesFragment.RefreshList();
					deliveryOnDemand = false;
				}
				else
				{
					RefreshTab(true);
				}

				if (notificationIcon != null)
					notificationIcon.SetVisible(false);

				if (acceptLoadMenuItem != null)
					acceptLoadMenuItem.SetVisible(DataAccess.ReceivedData && (Config.SyncLoadOnDemand || Config.NewSyncLoadOnDemand) && !Config.OnlyPresale);

			}
			catch (Exception ex)
			{
				Logger.CreateLog(ex);
			}
		}

		/// <summary>
		/// Saves the selected tab index and keeps outState in bundle1, so OnResume can reselect the
		/// same tab.
		/// </summary>
		protected override void OnSaveInstanceState(Android.OS.Bundle outState)
		{
			outState.PutInt("tab", ActionBar.SelectedNavigationIndex);
			base.OnSaveInstanceState(outState);
			this.bundle1 = outState;
		}

		/// <summary>
		/// A null fragment adds no tab. Selecting a tab removes whatever fragment is in
		/// fragment_container and adds this tab's fragment. Unselecting removes it, so only one
		/// fragment is attached at a time.
		/// </summary>
		private void AddTab(string tabText, int iconResourceId, Fragment view)
		{
			if (view == null)
				return;

			ActionBar.Tab tab = this.ActionBar.NewTab().SetCustomView(Resource.Layout.customtab);

			TextView text = tab.CustomView.FindViewById(Resource.Id.tabtext1) as TextView;
			ImageView icon = tab.CustomView.FindViewById(Resource.Id.tabicon1) as ImageView;

			text.SetText(tabText, TextView.BufferType.Normal);
			icon.SetImageResource(iconResourceId);

			tab.TabSelected += delegate (object sender, ActionBar.TabEventArgs e)
			{
				Fragment prev = FragmentManager.FindFragmentById(Resource.Id.fragment_container);
				if (prev != null)
					e.FragmentTransaction.Remove(prev);

				e.FragmentTransaction.Add(Resource.Id.fragment_container, view);
			};
			tab.TabUnselected += delegate (object sender, ActionBar.TabEventArgs e)
			{
				e.FragmentTransaction.Remove(view);
			};
			this.ActionBar.AddTab(tab);
		}


		/// <summary>
		/// Back and Escape never leave the screen directly. From a tab other than clients they
		/// return to tab 0. On tab 0 they ask for confirmation, then call FinishAffinity, which
		/// also finishes the activities below this one in its task.
		/// </summary>
		public override bool OnKeyDown(Keycode keyCode, KeyEvent e)
		{
			if (keyCode == Keycode.Back || keyCode == Keycode.Escape)
			{
				if (this.ActionBar.SelectedNavigationIndex == 0)
				{
					this.DisplayDialog(GetString(Resource.String.error), GetString(Resource.String.confirm_exit),
						false, GetString(Resource.String.yes), GetString(Resource.String.no), (sender1, e1) => { this.FinishAffinity(); }, null
					);
					return true;
				}
				else
				{
					this.ActionBar.SetSelectedNavigationItem(0);
					return true;
				}
			}

			return base.OnKeyDown(keyCode, e);
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();

			Logger.CreateLog("MainActivity destroyed");
		}

		protected override void OnStop()
		{
			base.OnStop();

			Logger.CreateLog("MainActivity OnStop");
		}

		/// <summary>
		/// Scanner decode events are ignored on this screen.
		/// </summary>
		public override void OnDecodeData(object sender, EventArgs e)
		{
		}

		public static IMenuItem notificationIcon;
		IMenuItem acceptLoadMenuItem;

		/// <summary>
		/// Offers an update only when a newer version exists and the last check was at least two
		/// days ago. The check time is written as an OLE Automation date after the prompt is shown,
		/// whatever the user answers, but only when the version file already exists.
		/// </summary>
		void CheckUpdate()
		{
			if (ExistsUpdate() && NeedUpdate())
			{
				RunOnUiThread(() =>
				{
					AlertDialog.Builder builder = new AlertDialog.Builder(this);
					builder.SetTitle(GetString(Resource.String.update_title));
					builder.SetMessage(GetString(Resource.String.update_available));
					builder.SetCancelable(false);
					builder.SetPositiveButton(GetString(Resource.String.update), (sender, e) =>
					{
						GetUpdate();
					});

					builder.SetNegativeButton(GetString(Resource.String.remind_later), (sender1, e1) =>
					{
					});
					builder.Show();

					if (File.Exists(DrameTia.Config.VersionFile))
					{
						using (StreamWriter whenChecked = new StreamWriter(DrameTia.Config.VersionFile, false))
						{
							whenChecked.WriteLine("LastChecked={0}", DateTime.Now.ToOADate());
						}
					}
				});
			}
		}

		/// <summary>
		/// Reads the version list line by line. Each line is "package=version", and the last line
		/// whose key equals PackageName wins. Both versions must parse as integers: for example,
		/// current "41" against listed "42" returns true. A dotted VersionName, a network error or
		/// a malformed line returns false.
		/// </summary>
		private bool ExistsUpdate()
		{
			try
			{
				var current = PackageManager.GetPackageInfo(PackageName, 0).VersionName;

				var newVersion = current;
				string packageVersion = null;

				using (var client =
				   new System.Net.WebClient())
				{
					var result = client.DownloadString("https://www.vendor.example/androidex.txt");

					if (!string.IsNullOrEmpty(result))
					{
						result = result.Replace("\r\n", "|");
						var tokens = result.Split('|');
						foreach (var item in tokens)
						{
							var spl = item.Split('=');
							if (spl[0] != PackageName)
								continue;

							packageVersion = spl[1];
						}
					}
				}

				if (!string.IsNullOrEmpty(packageVersion))
					newVersion = packageVersion;

				return Int32.Parse(current) < Int32.Parse(newVersion);
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Opens the store app's page through the market scheme. If no app handles that intent, it
		/// falls back to the web store page.
		/// </summary>
		private void GetUpdate()
		{
			try
			{
				StartActivity(new Intent(Intent.ActionView, Android.Net.Uri.Parse("market://details?id=" + PackageName)));
			}
			catch (ActivityNotFoundException)
			{
				StartActivity(new Intent(Intent.ActionView, Android.Net.Uri.Parse("https://play.google.com/store/apps/details?id=" + PackageName)));
			}
		}

		/// <summary>
		/// A missing version file is created empty and the method returns true, so the first run
		/// always prompts. Otherwise the first line containing '=' decides: checked 3 days ago
		/// gives true, 1.5 days gives false. A file with no such line, or one that fails to parse,
		/// gives false.
		/// </summary>
		private bool NeedUpdate()
		{
			if (!File.Exists(DrameTia.Config.VersionFile))
			{
				try
				{
					using (File.Create(DrameTia.Config.VersionFile))
					{
						return true;
					}
				}
				catch
				{
					return false;
				}
			}

			try
			{
				using (StreamReader sr = new StreamReader(DrameTia.Config.VersionFile))
				{
					string line;

					while (!String.IsNullOrEmpty(line = sr.ReadLine()))
					{
						string[] tokens = line.Split('=');

						if (tokens.Length > 1)
						{
							DateTime when = DateTime.FromOADate(Convert.ToDouble(tokens[1]));
							return DateTime.Now.Subtract(when).TotalDays >= 2;
						}
					}
				}
			}
			catch
			{
			}

			return false;
		}

		/// <summary>
		/// Walks the routes in Stop order and skips any dated after tomorrow. Routes that are not
		/// from delivery, and routes with no order, count only when dated today. Entries with no
		/// client, on the route or its order, are skipped.
		/// </summary>
		private bool AnyRouteNotClose()
		{
			var today = DateTime.Today;

			List<int> closed = new List<int>();

			foreach (var item in RouteEx.Routes.OrderBy(x => x.Stop))
			{
				if (item == null)
					continue;

				if (item.Date.Date > today.AddDays(1))
					continue;

				if (!item.FromDelivery)
				{
					if (item.Date.Date != today)
						continue;
				}

				if (item.Order == null)
				{
					if (item.Date.Date != today)
						continue;
				}

				var client = item.Client != null ? item.Client : item.Order?.Client;
				if (client == null)
					continue;

				// A client counts as finished once one of its entries, earlier in stop order, is
				// closed. For example, stop 1 closed and stop 2 open gives no return, but stop 1
				// open returns true before stop 2 is seen.
				if (item.Closed && !closed.Contains(client.ClientId))
				{
					closed.Add(client.ClientId);
				}
				else if (!item.Closed && !closed.Contains(client.ClientId))
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// When AddInventoryPassword is set, a masked password prompt appears first and the
		/// keyboard is forced open. The password is compared ignoring case under the current
		/// culture, and only a match continues.
		/// </summary>
		private void AcceptLoad()
		{
			if (!string.IsNullOrEmpty(Config.AddInventoryPassword))
			{
				var builder1 = new AlertDialog.Builder(this);
				builder1.SetMessage(GetString(Resource.String.enter_management_password));
				builder1.SetTitle(GetString(Resource.String.armored_pickup));

				var edit = new EditText(this);
				edit.InputType = Android.Text.InputTypes.TextVariationPassword;
				edit.TransformationMethod = Android.Text.Method.PasswordTransformationMethod.Instance;

				builder1.SetView(edit);

				builder1.SetPositiveButton(GetString(Resource.String.ok), (sender1, e1) =>
				{
					var pass = edit.Text;

					if (string.Compare(pass, Config.AddInventoryPassword, StringComparison.CurrentCultureIgnoreCase) == 0)
					{
						ContinueAcceptLoad();
						return;
					}
					else
					{
						this.DisplayDialog(GetString(Resource.String.alert), GetString(Resource.String.incorrect_password));
					}
				});

				builder1.SetNegativeButton(GetString(Resource.String.cancel), (sender1, e1) =>
				{
				});
				builder1.SetCancelable(false);
				var dialog = builder1.Create();
				dialog.Show();
				dialog.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);
			}
			else
			{
				ContinueAcceptLoad();
			}
		}

		/// <summary>
		/// With ShowAllAvailableLoads, today's pending loads are fetched and the list opens.
		/// Otherwise the user picks a date and GoToAcceptLoad is called. The DateSet sender is the
		/// chosen DateTime.
		/// </summary>
		private void ContinueAcceptLoad()
		{
			if (Config.ShowAllAvailableLoads)
			{
				var progress = ProgressDialog.Show(this, GetString(Resource.String.wait_title), GetString(Resource.String.syncing_data), true);

				string responseMessage = null;
				var date = DateTime.Today;

				ThreadPool.QueueUserWorkItem(state =>
				{
					try
					{
						DataAccess.GetPendingLoadOrders(date, true);
					}
					catch (Exception ex)
					{
						Logger.CreateLog(ex);
						RunOnUiThread(() =>
						{
							progress.Hide();
						});

						responseMessage = GetString(Resource.String.no_data_or_error_to_server);
					}
					finally
					{
						RunOnUiThread(() =>
						{
							if (!string.IsNullOrEmpty(responseMessage))
							{
								this.DisplayDialog(GetString(Resource.String.alert), responseMessage);
								return;
							}

							Intent intent = new Intent(this, typeof(AcceptLoadOrderList));
							// The date is passed as its Ticks in string form, so the list activity
							// can rebuild the exact date.
							intent.PutExtra("loadDate", date.Ticks.ToString());
							StartActivity(intent);
						});

						RunOnUiThread(() =>
						{
							progress.Hide();
						});
					}
				});

				return;
			}

			var now = DateTime.Today;
			var datePicker = new DatePickerDialogFragment(this, now);
			datePicker.DateSet += (sender, e) =>
			{
				var currentDate = (DateTime)sender;
				GoToAcceptLoad(currentDate);
			};
			datePicker.Show(FragmentManager, null);
		}

		/// <summary>
		/// GetPendingLoadOrders reports whether the loads are only quotes. If so, no list is opened
		/// and the tabs are rebuilt instead. After a failure onlyQuotes stays false, so the error
		/// message is shown.
		/// </summary>
		void GoToAcceptLoad(DateTime date)
		{
			bool onlyQuotes = false;
			var progress = ProgressDialog.Show(this, GetString(Resource.String.wait_title), GetString(Resource.String.syncing_data), true);

			string responseMessage = null;

			ThreadPool.QueueUserWorkItem(state =>
			{
				try
				{
					onlyQuotes = DataAccess.GetPendingLoadOrders(date, Config.ShowAllAvailableLoads);
				}
				catch (Exception ex)
				{
					Logger.CreateLog(ex);
					RunOnUiThread(() =>
					{
						progress.Hide();
					});

					responseMessage = GetString(Resource.String.no_data_or_error_to_server);
				}
				finally
				{
					RunOnUiThread(() =>
					{
						if (!onlyQuotes)
						{
							if (!string.IsNullOrEmpty(responseMessage))
							{
								this.DisplayDialog(GetString(Resource.String.alert), responseMessage);
								return;
							}

							Intent intent = new Intent(this, typeof(AcceptLoadOrderList));
							intent.PutExtra("loadDate", date.Ticks.ToString());
							StartActivity(intent);
						}
						else
						{
							RefreshTab(false);
						}
					});

					RunOnUiThread(() =>
					{
						progress.Hide();
					});
				}
			});
		}
	}
}
