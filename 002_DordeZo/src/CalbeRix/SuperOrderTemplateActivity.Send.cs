/*
 * Runs the send path of the order screen. A confirmation dialog leads straight to SendIt, or, when
 * presale ship dates are configured, through a date picker (OnDateSet) and an optional driver
 * picker first. The shared fromSend flag tells OnDateSet whether a picked date only updates the
 * ship-date label or continues the send. SendIt saves the sales and credit orders, sends their
 * batch on a thread-pool thread and reports the result on the UI thread; the sent flag makes later
 * calls return early once a send has succeeded. Other members edit comments, ship-via and company
 * through dialogs, open the image and barcode screens, and supply the list adapter for order
 * lines.
 */
using System;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Locations;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using System.Collections.Generic;
using System.Linq;
using DrameTia;
using Xamarin.Essentials;
using static Android.Manifest;
using CalbeRix.Resources;
using System.Security.Cryptography;
using System.Threading;
using Android.Support.V7.App;
using Android.Text;
using Android.Bluetooth;
using System.IO;
using Plugin.Media;
using AlertDialog = Android.App.AlertDialog;

namespace CalbeRix
{
    public partial class SuperOrderTemplateActivity : ElmetroScannerActivity, Android.App.DatePickerDialog.IOnDateSetListener
    {
        /// <summary>
        /// Index in the adapter's source of the product last located by SetViewToCurrentProduct, or
        /// -1 when that product was not found.
        /// </summary>
        int currentPosition = -1;
        List<int> relatedIds = new List<int>();
        /// <summary>
        /// Lock object for SendIt, so only one caller at a time checks the sent flag and queues the
        /// send work.
        /// </summary>
        object o = new object();

        /// <summary>
        /// Android reports months zero-based, so monthOfYear 0 becomes January through the +1.
        /// fromSend decides whether the date only relabels the order or continues the send started
        /// in SendWithShipDate.
        /// </summary>
        public void OnDateSet(DatePicker view, int year, int monthOfYear, int dayOfMonth)
        {
            DateTime d = new DateTime(year, monthOfYear + 1, dayOfMonth);

            if (!fromSend)
            {
                _order.ShipDate = d;
                _credit.ShipDate = d;

                _order.Save();
                _credit.Save();

                // The label is rebuilt only for a real date: the "shipon" text, then the weekday
                // name, then the short date.
                if (_order.ShipDate != DateTime.MinValue)
                    _shipDate.Text = GetString(Resource.String.shipon) + " " + _order.ShipDate.DayOfWeek.ToString() + " " + _order.ShipDate.ToShortDateString();
            }
            else
            {
                // When a driver must be chosen, saving is deferred to the driver dialog, which
                // stores the date together with the driver.
                if (Config.SelectDriverFromPresale)
                    SelectSalesman(d);
                else
                {
                    _order.ShipDate = d;
                    _credit.ShipDate = d;

                    _order.Save();
                    _credit.Save();

                    SendIt();
                }
            }

        }

        /// <summary>
        /// Clears fromSend first, so a later date pick only relabels the order. The driver list is
        /// sorted by name, and the tapped index points into that same sorted copy.
        /// </summary>
        void SelectSalesman(DateTime date)
        {
            fromSend = false;

            AlertDialog.Builder builder = new AlertDialog.Builder(this);
            builder.SetTitle(Resource.String.driver);
            // Stays -1 until a row is tapped, so pressing OK with nothing chosen closes the dialog
            // without saving or sending.
            int which = -1;
            var ordered = Salesman.List.OrderBy(x => x.Name).ToList();

            builder.SetSingleChoiceItems(ordered.Select(x => x.Name).ToArray(), -1, (sender, e) =>
            {
                which = e.Which;
            });

            builder.SetCancelable(false);

            builder.SetPositiveButton(Resource.String.ok, (sender, e) =>
            {
                if (which > -1)
                {
                    _order.ShipDate = date;
                    // Writes the chosen salesman's Id into the "Salesman" extra field of both the
                    // sales and the credit order, with the same ship date.
                    _order.ExtraFields = DataAccess.SyncSingleUDF("Salesman", ordered[which].Id.ToString(), _order.ExtraFields);
                    _credit.ShipDate = date;
                    _credit.ExtraFields = DataAccess.SyncSingleUDF("Salesman", ordered[which].Id.ToString(), _credit.ExtraFields);

                    _order.Save();
                    _credit.Save();

                    SendIt();
                }
            });

            builder.SetNegativeButton(Resource.String.cancel, (sender, e) =>
            {
            });

            AlertDialog alert = builder.Create();
            alert.Show();
        }

        /// <summary>
        /// Entry point for sending. It refuses when neither the sales order nor the credit order
        /// has any detail lines.
        /// </summary>
        void SendOrders()
        {
            if (_order.Details.Count == 0 && _credit.Details.Count == 0)
            {
                this.DisplayDialog(GetString(Resource.String.error), GetString(Resource.String.atleastoneproductorder));
                return;
            }

            AlertDialog.Builder builder = new AlertDialog.Builder(this);
            builder.SetMessage(GetString(Resource.String.sendorderquestion));
            builder.SetTitle(Resource.String.saveandsend);
            builder.SetPositiveButton(Resource.String.yes, (sender1, e1) =>
            {
                if (Config.PresaleShipDate)
                {
                    SendWithShipDate();
                }
                else
                {
                    if (Config.ShipDateIsMandatory)
                    {
                        // Year 1 is the year of DateTime.MinValue, the default value, so it means
                        // no ship date was ever picked.
                        if (_order.ShipDate.Year == 1)
                        {
                            this.DisplayDialog(GetString(Resource.String.error), GetString(Resource.String.orderreqshipdate));
                            return;
                        }
                    }

                    SendIt();
                }
            });
            builder.SetNegativeButton(Resource.String.no, (sender1, e1) =>
            {
            });
            builder.SetCancelable(true);
            var dialog = builder.Create();
            dialog.Show();
        }

        /// <summary>
        /// Loads the salesman list when it is missing or empty. Only an exception from the load
        /// stops the send with a message; otherwise the date picker follows.
        /// </summary>
        private void SendWithShipDate()
        {
            if (Salesman.List == null || Salesman.List.Count == 0)
            {
                try
                {
                    DataAccess.GetSalesmanList();
                }
                catch (Exception)
                {
                    this.DisplayDialog(GetString(Resource.String.info), GetString(Resource.String.requireatleastonesalesman));
                    return;
                }
            }

            // Set before SetShipDate so that the date chosen next makes OnDateSet continue the
            // send instead of only relabeling.
            fromSend = true;
            SetShipDate();
        }

        void SendIt()
        {
            // sent is set only after a successful send in the worker, so any call made after that
            // returns here without sending again.
            lock (o)
            {
                if (sent)
                {
                    Logger.CreateLog("Order already sent");
                    return;
                }

                // The progress dialog opens before the work is queued and is hidden from the
                // finally block, whatever the outcome.
                var dialog1 = ProgressDialog.Show(this, GetString(Resource.String.progresstile), GetString(Resource.String.opimporting), true);
                string responseMessage = null;

                // The save and the network send run off the UI thread; UI updates go back through
                // RunOnUiThread.
                System.Threading.ThreadPool.QueueUserWorkItem(state =>
                {
                    try
                    {                        
                        if (_order.AsPresale)
                            UpdateRoute(true);                    

                        #region EndDate MinValue
                        // Fills in the end time for orders that never got one, so the sent orders
                        // carry a completion time.
                        if (_order.EndDate == DateTime.MinValue)
                            _order.EndDate = DateTime.Now;

                        if (_credit.EndDate == DateTime.MinValue)
                            _credit.EndDate = DateTime.Now;
                        #endregion

                        #region PreSale - Generate Invoice Number
                        // A number is generated only while PrintedOrderId is empty, so a retry
                        // after a failed send keeps the number already assigned.
                        if (_order.AsPresale && Config.GeneratePresaleNumber && string.IsNullOrEmpty(_order.PrintedOrderId))
                            _order.PrintedOrderId = InvoiceIdProvider.CurrentProvider().GetId(_order);
                        if (_credit.AsPresale && Config.GeneratePresaleNumber && string.IsNullOrEmpty(_credit.PrintedOrderId))
                            _credit.PrintedOrderId = InvoiceIdProvider.CurrentProvider().GetId(_credit);
                        #endregion


                        // Saved after the changes above, so the data that is sent includes the end
                        // dates and printed numbers.
                        _order.Save();
                        _credit.Save();                        

                        // Sends only the batch holding this order. First throws when no batch has
                        // that Id, and the catch below handles it like any other failure.
                        DrameTia.DataAccess.SendTheOrders(new Batch[] {Batch.List.First(x => x.Id == _order.BatchId)}, null, !_order.IsProjection, false);
                        
                        // Reached only when every step above has succeeded.
                        sent = true;
                    }
                    catch (Exception err)
                    {
                        // Any non-empty responseMessage marks the run as failed for the UI block
                        // in finally.
                        responseMessage = GetString(Resource.String.orderssent);
                        Logger.CreateLog(err);
                    }
                    finally
                    {
                        RunOnUiThread(() =>
                        {
                            string label = GetString(Resource.String.info);
                            // Starts as a failure; it is cleared only when no exception left a
                            // message.
                            bool error = true;

                            if (String.IsNullOrEmpty(responseMessage))
                            {
                                label = GetString(Resource.String.success);
                                responseMessage = GetString(Resource.String.ordersmadesuccess);
                                error = false;
                            }

                            AlertDialog.Builder builder = new AlertDialog.Builder(this);
                            builder.SetTitle(label);

                            builder.SetMessage(responseMessage);
                            builder.SetPositiveButton(GetString(Resource.String.ok), (sender1, e1) =>
                            {
                                // After success the saved state of this activity is removed and
                                // the screen is left: projections just finish, other orders return
                                // to the main activity. After an error OK only closes the dialog,
                                // so the user can try again.
                                if (!error)
                                {
                                    ActivityState state1 = ActivityState.GetState(GetType().FullName);
                                    if (state1 != null)
                                        ActivityState.RemoveState(state1);

                                    if (!_order.IsProjection)
                                        GoBackToMainActivity();
                                    else
                                        Finish();
                                }
                            });
                            builder.SetCancelable(false);

                            var dialog = builder.Create();
                            dialog.Show();
                        });

                        RunOnUiThread(() =>
                        {
                            // Hidden in a separate UI post after the result dialog has been
                            // queued.
                            dialog1.Hide();
                        });
                    }
                });
            }
        }

        void SelectCompany()
        {
            // The current company is passed as the preselection, or null when CompanyId is 0. The
            // callback copies the chosen company's name and id onto the sales order only.
            this.SelectCompanyDialog(_order.SalesmanId, _order.Client.ClientId, () =>
            {
                _order.CompanyName = CompanyInfo.SelectedCompany.CompanyName;
                _order.CompanyId = CompanyInfo.SelectedCompany.CompanyId;
                _order.Save();
            }, _order.CompanyId == 0 ? null : _order.CompanyId.ToString());
        }

        void ShowCommentsDialog()
        {
            LayoutInflater inflater = LayoutInflater.From(this);
            // Reuses the choose_new_name layout, prefilled with the current comments; OK saves
            // whatever text is in the field.
            View dialog = inflater.Inflate(Resource.Layout.choose_new_name, null);

            Android.App.AlertDialog.Builder builder1 = new Android.App.AlertDialog.Builder(this);
            builder1.SetView(dialog);

            EditText userInput = (EditText)dialog.FindViewById(Resource.Id.entryy);
            userInput.Text = _order.Comments;

            builder1.SetCancelable(false);
            builder1.SetPositiveButton(GetString(Resource.String.ok), (sender, e) =>
            {
                string val = userInput.Text;
                _order.Comments = val;
                _order.Save();
            });
            // Declared before the cancel handler so that lambda can capture it; it is assigned
            // before the dialog can be shown or clicked.
            AlertDialog alertDialog = null;

            builder1.SetNegativeButton(GetString(Resource.String.cancel), (sender, e) =>
            {
                alertDialog.Cancel();
            });
            alertDialog = builder1.Create();

            alertDialog.Show();

            // Applied to the shown dialog's window so the dialog resizes instead of being covered
            // by the soft keyboard.
            alertDialog.Window.SetSoftInputMode(Android.Views.SoftInput.AdjustResize);
        }

        void AddEditShipVia()
        {
            LayoutInflater inflater = LayoutInflater.From(this);
            View dialog = inflater.Inflate(Resource.Layout.choose_new_name, null);

            Android.App.AlertDialog.Builder builder1 = new Android.App.AlertDialog.Builder(this);
            builder1.SetTitle(GetString(Resource.String.change_shipvia));
            builder1.SetView(dialog);

            // The layout's own title is hidden because the dialog title already names the action.
            TextView title = (TextView)dialog.FindViewById(Resource.Id.textView1);
            title.Visibility = ViewStates.Gone;

            EditText userInput = (EditText)dialog.FindViewById(Resource.Id.entryy);

            // Ship-via is kept as the "ShipVia" extra field; the box is prefilled only when one
            // exists.
            string shipVia = DataAccess.GetSingleUDF("ShipVia", _order.ExtraFields);
            if (!String.IsNullOrEmpty(shipVia))
                userInput.Text = shipVia;

            builder1.SetCancelable(false);
            builder1.SetPositiveButton(GetString(Resource.String.ok), (sender, e) =>
            {
                string val = userInput.Text;

                _order.ExtraFields = DataAccess.SyncSingleUDF("ShipVia", val, _order.ExtraFields);
                _order.Save();
            });
            builder1.SetNegativeButton(GetString(Resource.String.cancel), (sender, e) =>
            {
            });

            AlertDialog alertDialog = builder1.Create();
            alertDialog.Show();

            alertDialog.Window.SetSoftInputMode(Android.Views.SoftInput.AdjustResize);
        }

        /// <summary>
        /// Scanner decode events are ignored on this screen.
        /// </summary>
        public override void OnDecodeData(object sender, EventArgs e)
        {            
        }

        /// <summary>
        /// Finds the first line whose ProductId matches prod, sets the adapter again and scrolls to
        /// that line. The adapter is refreshed even when no line matches.
        /// </summary>
        void SetViewToCurrentProduct(List<DrameTia.LineStruct> source, DrameTia.Product prod)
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

            currentPosition = position;
            if (position != -1)
            {
                _listView.Adapter = adapter;
                _listView.SetSelection(position);

            }

            adapter.NotifyDataSetChanged();
        }

        partial class ListAdapter : ElmeTroTemplateAdapter
        {
            public SuperOrderTemplateActivity activity;

            public List<DrameTia.LineStruct> Source { get; set; }
            public DrameTia.SuperOrder Order { get; set; }
            public DrameTia.Order Projection { get; set; }

            public List<int> blockedProds = new List<int>();

            /// <summary>
            /// Wraps the activity's sales and credit orders in one SuperOrder for the rows. The
            /// blocked-product list stays empty when LanteLioCustomization is on.
            /// </summary>
            public ListAdapter(SuperOrderTemplateActivity act, List<DrameTia.LineStruct> s)
            {
                activity = act;
                Source = s;
                Order = new DrameTia.SuperOrder() { Sales = activity._order, Credit = activity._credit };
                Projection = activity._projection;

                if (!Config.LanteLioCustomization)
                {
                    blockedProds = DrameTia.Product.GetBlockedProducts(Order.Client, activity._order, activity._credit);
                }
            }

            public override int Count
            {
                get { return Source.Count; }
            }

            public override Java.Lang.Object GetItem(int position)
            {
                return Source[position];
            }

            /// <summary>
            /// The product id is used as the row id, so each row is identified by its product.
            /// </summary>
            public override long GetItemId(int position)
            {
                return Source[position].Product.ProductId;
            }

            public override View GetView(int position, View convertView, ViewGroup parent)
            {
                // Row building is delegated to GetOrderView.
                return GetOrderView(position, convertView, parent);
            }
        }

        void ViewCapturedImages()
        {
            Intent newAct = new Intent(this, typeof(ViewCapturedImagesActivity));
            // The order id goes to the next screen under the orderIdIntent key; the barcode screen
            // gets it the same way.
            newAct.PutExtra(orderIdIntent, _order.OrderId);
            StartActivity(newAct);
        }


        void GotoBarcodeReader()
        {
            Intent newAct = new Intent(this, typeof(BarcodeReaderActivity));
            newAct.PutExtra(orderIdIntent, _order.OrderId);
            StartActivity(newAct);
        }

        /// <summary>
        /// Pairs an EditText with its Dialog. It derives from Java.Lang.Object, so it can be passed
        /// where a Java object is required.
        /// </summary>
        class T123 : Java.Lang.Object
        {
            public EditText EditText { get; set; }
            public Dialog Dialog { get; set; }
        }
    }
}
