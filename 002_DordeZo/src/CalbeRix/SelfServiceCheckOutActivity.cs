/*
 * Shows the checkout screen for one order and lets the user edit its lines and send it. OnCreate
 * looks the order up by the id passed in the intent, and OnStart then records that id in
 * ActivityState and calls Refresh, which fills the count and money labels and rebuilds the list of
 * lines. The nested LinesAdapter draws each line and edits its quantity through the shared order
 * field. Its position field tells Refresh where to scroll and which row to highlight. Sending
 * checks the configured minimums, asks for confirmation, then saves and sends the order's batch on
 * a thread-pool thread and reports the result on the UI thread.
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
using ElmeTroSharedEnums;
using DrameTia;

namespace CalbeRix
{
    /// <summary>
    /// SingleTop means a new launch while this screen is on top goes to OnNewIntent instead of
    /// creating a second instance; the intent filter lets other code start it by action name.
    /// </summary>
    [Activity(Label = "Checkout", MainLauncher = false, LaunchMode = Android.Content.PM.LaunchMode.SingleTop)]
    [IntentFilter(new[] { "elmetro.SelfServiceCheckOutActivity" }, Categories = new[] { Intent.CategoryDefault })]
    public class SelfServiceCheckOutActivity : ElmetroActivity
    {
        TextView clientName;

        TextView linesTV, qtyTV, termTV, subtotalTV, discountTV, taxTV, totalTV;

        Button sendButton;

        // Extra key used to read the incoming order id, to pass the id on to the catalog,
        // categories and history screens, and as the key in the saved ActivityState.
        public const string orderIdIntent = "orderIdIntent";
        private BarButton historyButton;
        private BarButton catalogButton;
        private BarButton searchButton;
        private BarButton moreButton;

        private ListView listview;

        // Shared by every handler here; the nested adapter reaches it through activity.order.
        Order order;

        LinesAdapter adapter;
        DatePickerDialogFragment dialog;
        // Index into the adapter's name-sorted line list of the line whose quantity was last
        // opened for editing; -1 means none, and Refresh and GetView read it to scroll to and
        // highlight that row.
        protected int position = -1;

        // Lock object taken by SendIt.
        object o = new object();

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            InitializeActivity();

            // Stays 0 when the intent carries no id, and the lookup below is then done with id 0.
            int orderId = 0;

            if (Intent.Extras != null && Intent.Extras.Get(orderIdIntent) != null)
            {
                // Going through Get and ToString converts the extra by its text whatever type it
                // was stored as, for example an int 42 becomes "42" and then 42; text that is not
                // an integer makes Convert.ToInt32 throw.
                orderId = Convert.ToInt32(Intent.Extras.Get(orderIdIntent).ToString());
            }

            order = Order.Orders.FirstOrDefault(x => x.OrderId == orderId);

            clientName.Text = order.Client.ClientName;
            termTV.Text = GetString(Resource.String.Term_) + order.Term;


            // Loads the client's invoices and previously ordered data as soon as the order is
            // known.
            order.Client.EnsureInvoicesAreLoaded();
            order.Client.EnsurePreviouslyOrdered();
        }

        // Must run before any view field is used, which is why OnCreate calls it before setting
        // clientName and termTV.
        void InitializeActivity()
        {
            SetContentView(Resource.Layout.SelfServiceCheckOut);

            clientName = FindViewById<TextView>(Resource.Id.clientNameTextView);
            linesTV = FindViewById<TextView>(Resource.Id.linesTextView);
            qtyTV = FindViewById<TextView>(Resource.Id.qtyTextView);
            termTV = FindViewById<TextView>(Resource.Id.termTextView);
            subtotalTV = FindViewById<TextView>(Resource.Id.subtotalTextView);
            discountTV = FindViewById<TextView>(Resource.Id.discountTextView);
            taxTV = FindViewById<TextView>(Resource.Id.salesTaxTextView);
            totalTV = FindViewById<TextView>(Resource.Id.totalTextView);

            sendButton = FindViewById<Button>(Resource.Id.sendButton);
            sendButton.Click += SendButton_Click;

            historyButton = new BarButton(FindViewById<ImageView>(Resource.Id.historyButtonImage), FindViewById<TextView>(Resource.Id.historyButtonText), FindViewById<LinearLayout>(Resource.Id.historyButtonLayout));
            historyButton.Click += HistoryButton_Click;
            catalogButton = new BarButton(FindViewById<ImageView>(Resource.Id.catalogButtonImage), FindViewById<TextView>(Resource.Id.catalogButtonText), FindViewById<LinearLayout>(Resource.Id.catalogButtonLayout));
            catalogButton.Click += CatalogButton_Click;
            searchButton = new BarButton(FindViewById<ImageView>(Resource.Id.searchButtonImage), FindViewById<TextView>(Resource.Id.searchButtonText), FindViewById<LinearLayout>(Resource.Id.searchButtonLayout));
            searchButton.Click += SearchButton_Click;
            moreButton = new BarButton(FindViewById<ImageView>(Resource.Id.moreButtonImage), FindViewById<TextView>(Resource.Id.moreButtonText), FindViewById<LinearLayout>(Resource.Id.moreButtonLayout));
            moreButton.Click += MoreButton_Click;

            // Invisible keeps the labels' layout space while hiding them; Refresh still writes
            // their text.
            if (Config.HidePriceInSelfService)
            {
                subtotalTV.Visibility = ViewStates.Invisible;
                discountTV.Visibility = ViewStates.Invisible;
                taxTV.Visibility = ViewStates.Invisible;
                totalTV.Visibility = ViewStates.Invisible;
            }

            // Its adapter is assigned later, in Refresh.
            listview = FindViewById<ListView>(Resource.Id.listView);
        }

        // Asks for a search term and opens the catalog with it and the order id; the text is
        // trimmed and lowercased, so "  Milk " is sent as "milk", and an empty entry still opens
        // the catalog.
        private void SearchButton_Click(object sender, EventArgs e)
        {
            LayoutInflater li = LayoutInflater.From(this);
            View promptsView = li.Inflate(Resource.Layout.PromptView, null);

            AlertDialog.Builder alertDialogBuilder = new AlertDialog.Builder(this);
            alertDialogBuilder.SetView(promptsView);

            TextView dialogTitle = promptsView.FindViewById<TextView>(Resource.Id.textDialogTile);
            dialogTitle.Text = GetString(Resource.String.sHintSearchTitle);

            EditText userInput = promptsView.FindViewById<EditText>(Resource.Id.editTextDialogUserInput);
            // The PromptView layout is also used by AddComment, so the field is cleared here
            // before use.
            userInput.Text = "";
            userInput.SetLines(1);
            userInput.SetMinLines(1);
            userInput.SetMaxLines(1);

            alertDialogBuilder.SetCancelable(false);
            alertDialogBuilder.SetPositiveButton(GetString(Resource.String.ok), (sender1, e1) =>
            {
                var search = userInput.Text.ToLowerInvariant().Trim();

                var intent = new Intent(this, typeof(SelfService.SelfServiceCatalogActivity));
                intent.PutExtra("searchIntent", search);
                intent.PutExtra(orderIdIntent, order.OrderId);
                StartActivity(intent);
            });
            alertDialogBuilder.SetNegativeButton(GetString(Resource.String.cancel), (sender1, e1) =>
            {
            });

            AlertDialog alertDialog = alertDialogBuilder.Create();
            alertDialog.Show();
            // Set after Show so the window exists and the keyboard opens with the dialog.
            alertDialog.Window.SetSoftInputMode(SoftInput.StateVisible | SoftInput.AdjustPan);
        }

        // The minimum checks run only when the order has lines, and each one only when its
        // configured value is above 0; with OrderMinimumQty 10 and lines of 3 and 4, the sum 7 is
        // below 10, so the error shows and nothing is sent.
        void SendButton_Click(object sender, EventArgs e)
        {
            //validate minimun qty
            if (order.Details.Count() > 0)
            {
                var qty = order.Details.Sum(x => x.Qty);
                if (Config.OrderMinimumQty > 0 && qty < Config.OrderMinimumQty)
                {
                    this.DisplayDialog(GetString(Resource.String.error), GetString(Resource.String.orderMinimumQtyMsg) + " " + Config.OrderMinimumQty.ToString() + " " + GetString(Resource.String.products));
                    return;
                }

                // Uses OrderTotalCost, the same figure Refresh shows as the total.
                if (Config.OrderMinimumTotalPrice > 0 && order.OrderTotalCost() < Config.OrderMinimumTotalPrice)
                {
                    this.DisplayDialog(GetString(Resource.String.error), GetString(Resource.String.orderMinimumValueMsg) + " " + Config.OrderMinimumTotalPrice.ToString("C"));
                    return;
                }
            }

            // Only the Yes button goes on to SendIt; No and cancelling leave the order as it is.
            var builder = new Android.App.AlertDialog.Builder(this);
            builder.SetMessage(GetString(Resource.String.areyousuretosendorder));
            builder.SetTitle(GetString(Resource.String.confirmation));
            builder.SetPositiveButton(GetString(Resource.String.Yes), (sender1, e1) =>
            {
                SendIt();
            });
            builder.SetNegativeButton(GetString(Resource.String.No), (sender1, e1) =>
            {
            });

            builder.SetCancelable(true);
            AlertDialog diag = builder.Create();
            diag.Show();
        }

        // Shows a modal progress dialog and does the save and send on a thread-pool thread so the
        // UI thread is not blocked; responseMessage is captured by the work item and stays null on
        // success, which is how the finally block tells success from failure.
        void SendIt()
        {
            lock (o)
            {
                ProgressDialog progressDialog = ProgressDialog.Show(this, GetString(Resource.String.sending), GetString(Resource.String.pleasewait_), true);
                string responseMessage = null;

                System.Threading.ThreadPool.QueueUserWorkItem(state =>
                {
                    try
                    {
                        // DateTime.MinValue marks an unset end date, so it is stamped only the
                        // first time the order is sent.
                        if (order.EndDate == DateTime.MinValue)
                        {
                            order.EndDate = DateTime.Now;
                        }

                        // A printed number is generated only for presale orders with the setting
                        // on and no number yet, so sending again keeps the number already given.
                        if (order.AsPresale && Config.GeneratePresaleNumber && string.IsNullOrEmpty(order.PrintedOrderId))
                        {
                            order.PrintedOrderId = InvoiceIdProvider.CurrentProvider().GetId(order);
                        }
                        // The order is saved before its batch is sent.
                        order.Save();

                        // First throws when no batch has the order's BatchId; that exception ends
                        // up in the catch below like any send failure.
                        Batch batch = Batch.List.First(x => x.Id == order.BatchId);
                        DataAccess.SendTheOrders(new[] { batch });
                    }
                    catch (Exception ex)
                    {
                        // Every failure is shown with the same generic message; the exception
                        // itself goes only to the log.
                        responseMessage = this.GetString(Resource.String.failed_error);
                        Logger.CreateLog(ex);
                    }
                    finally
                    {
                        // Runs whether or not an exception was thrown; the result dialog is posted
                        // to the UI thread because Android views must be touched there.
                        RunOnUiThread(() =>
                        {
                            string title = this.GetString(Resource.String.Exception_);
                            bool error = true;

                            // A null or empty message means no exception was caught, so the dialog
                            // switches to the success title and text.
                            if (string.IsNullOrEmpty(responseMessage))
                            {
                                title = this.GetString(Resource.String.successful);
                                responseMessage = this.GetString(Resource.String.success);
                                error = false;
                            }

                            Android.App.AlertDialog.Builder builder = new Android.App.AlertDialog.Builder(this);

                            builder.SetTitle(title);
                            builder.SetMessage(responseMessage);

                            // After a failure OK only closes the dialog and the user stays on
                            // checkout and can send again; after success it leaves for the client
                            // list.
                            builder.SetPositiveButton(this.GetString(Resource.String.ok), (sender1, e1) =>
                            {
                                if (error)
                                    return;

                                GoToClientList();
                            });

                            builder.SetCancelable(false);
                            AlertDialog diag = builder.Create();
                            diag.Show();
                        });

                        // Hides the progress dialog in a second action posted after the result
                        // dialog.
                        RunOnUiThread(() =>
                        {
                            progressDialog.Hide();
                        });
                    }
                });
            }
        }

        // Each entry's index in this list picks the action in the chain below, so the list order
        // and the Which checks must be changed together; for example Which 3 is "View PDF" and
        // calls ViewPdf.
        void MoreButton_Click(object sender, EventArgs e)
        {
            var more = new List<string>();

            more.Add("View Offers");
            more.Add("Select Ship Date");
            more.Add("Add Comment");
            more.Add("View PDF");
            more.Add("Delete Order");

            AlertDialog.Builder builder = new AlertDialog.Builder(this);

            builder.SetTitle("More Options");
            builder.SetItems(more.ToArray(), (s1, e1) =>
            {
                // An index of -1 does not match any entry, so it is ignored.
                if (e1.Which == -1)
                    return;

                if (e1.Which == 0)
                    GoToOffers();
                else if (e1.Which == 1)
                    SelectShipDate();
                else if (e1.Which == 2)
                    AddComment();
                else if (e1.Which == 3)
                    ViewPdf();
                else if (e1.Which == 4)
                    DeleteOrder();

            });
            builder.SetNeutralButton(GetString(Resource.String.cancel), (b, c) =>
            {
                return;
            });

            builder.SetCancelable(false);
            AlertDialog dialog = builder.Create();
            dialog.Show();
        }

        // With exactly one client the order is kept but emptied, saved and redrawn; otherwise its
        // batch (if one matches) and the order are deleted and the screen goes back to the client
        // list.
        void DeleteOrder()
        {
            DisplayDialog(GetString(Resource.String.error), GetString(Resource.String.areyousuredeleteorder), false, GetString(Resource.String.Yes), GetString(Resource.String.No),
                (b, c) =>
                {
                    if (Client.Clients.Count == 1)
                    {
                        order.Details.Clear();
                        order.Save();
                        Refresh();
                    }
                    else
                    {
                        Batch batch = Batch.List.FirstOrDefault(x => x.Id == order.BatchId);
                        if (batch != null)
                            batch.Delete();

                        order.Delete();

                        GoToClientList();
                    }
                },
                null
            );
        }

        // Goes back to the client list, or to the template screen when there is exactly one
        // client.
        void GoToClientList()
        {
            Type type;
            type = typeof(SelfServiceClientListActivity);

            if (Client.Clients.Count == 1)
                type = typeof(SelfServiceTemplateActivity);

            var intent = new Intent(this, type);
            // Drops saved activity states down to the target type, and ClearTop brings an existing
            // instance of it forward and closes the screens above it.
            ActivityState.RemoveStatesUntilGetType(type.FullName);
            intent.AddFlags(ActivityFlags.ClearTop);
            this.StartActivity(intent);

        }

        void ViewPdf()
        {
            PdfHelper.ShowOrderPdf(order, this);
        }

        // The field is filled with the current comments; OK replaces them and saves at once,
        // Cancel changes nothing.
        void AddComment()
        {
            LayoutInflater li = LayoutInflater.From(this);
            View promptsView = li.Inflate(Resource.Layout.PromptView, null);

            AlertDialog.Builder alertDialogBuilder = new AlertDialog.Builder(this);
            alertDialogBuilder.SetView(promptsView);

            EditText userInput = promptsView.FindViewById<EditText>(Resource.Id.editTextDialogUserInput);
            userInput.Text = order.Comments;

            alertDialogBuilder.SetCancelable(false);
            alertDialogBuilder.SetPositiveButton(GetString(Resource.String.ok), (sender, e) =>
            {
                order.Comments = userInput.Text;
                order.Save();
            });

            alertDialogBuilder.SetNegativeButton(GetString(Resource.String.cancel), (sender, e) =>
            {
            });

            var alertDialog = alertDialogBuilder.Create();

            alertDialog.Show();
            alertDialog.Window.SetSoftInputMode(SoftInput.StateVisible | SoftInput.AdjustPan);
        }

        // An unset ship date (year of DateTime.MinValue) opens the picker on today instead.
        void SelectShipDate()
        {
            var date = order.ShipDate;
            if (date.Year == DateTime.MinValue.Year)
                date = DateTime.Now;

            var dialog = new DatePickerDialogFragment(this, date, DateTime.Now);

            // The picked date arrives as the sender and is stored and saved at once.
            dialog.DateSet += (sender, e) =>
            {
                var d = (DateTime)sender;
                order.ShipDate = d;
                order.Save();
            };

            dialog.Show(FragmentManager, null);
        }

        void GoToOffers()
        {
            Intent intent = new Intent(this, typeof(OffersActivity));
            intent.PutExtra("orderId", order.OrderId);
            this.StartActivity(intent);
        }

        // Opens the catalog straight away for the current order.
        void SingleCategoryHandler()
        {
            var intent = new Intent(this, typeof(SelfService.SelfServiceCatalogActivity));
            intent.PutExtra(orderIdIntent, order.OrderId);
            this.StartActivity(intent);
        }

        // With exactly one category the categories list is skipped and the catalog opens directly.
        void CatalogButton_Click(object sender, EventArgs e)
        {
            if (Category.Categories.Count == 1)
            {
                SingleCategoryHandler();
            }
            else
            {
                var intent = new Intent(this, typeof(SelfService.SelfServiceCategoriesActivity));
                intent.PutExtra(orderIdIntent, order.OrderId);
                this.StartActivity(intent);
            }
        }

        // Opens the template screen for the same order.
        void HistoryButton_Click(object sender, EventArgs e)
        {
            var intent = new Intent(this, typeof(SelfServiceTemplateActivity));
            intent.PutExtra(orderIdIntent, order.OrderId);
            this.StartActivity(intent);
        }

        // A state is added only when none exists for this activity type, so it holds the order id
        // of the first start; a state that already exists is left unchanged.
        protected override void OnStart()
        {
            base.OnStart();

            ActivityState state = ActivityState.GetState(this.GetType().FullName);
            if (state == null)
            {
                state = new ActivityState();
                state.ActivityType = this.GetType().FullName;
                state.State[orderIdIntent] = order.OrderId.ToString();
                ActivityState.AddState(state);
            }

            sendButton.Enabled = order.Details.Count > 0;

            Refresh();
        }

        // Runs LoadNextActivity every time the screen comes back into view.
        protected override void OnResume()
        {
            base.OnResume();
            LoadNextActivity();
        }

        // Recomputes every label from the order and builds a new adapter over the lines sorted by
        // product name, so position always refers to that sorted order.
        void Refresh()
        {
            sendButton.Enabled = order.Details.Count > 0;
            linesTV.Text = GetString(Resource.String.Lines_) + order.Details.Count.ToString();
            qtyTV.Text = GetString(Resource.String.Qty_) + order.Details.Sum(x => x.Qty).ToString();
            subtotalTV.Text = GetString(Resource.String.Subtotal_) + order.CalculateItemCost().ToString("C");
            discountTV.Text = GetString(Resource.String.Discount_) + order.CalculateDiscount().ToString("C");
            taxTV.Text = GetString(Resource.String.Tax_) + order.CalculateTax().ToString("C");

            totalTV.Text = GetString(Resource.String.Total_) + order.OrderTotalCost().ToString("C");

            adapter = new LinesAdapter(this, order.Details.OrderBy(x => x.Product.Name).ToList());
            listview.Adapter = adapter;

            // Scrolls to and redraws the remembered row only when one has been set.
            if (position != -1)
            {
                listview.SetSelection(position);
                adapter.NotifyDataSetChanged();
            }
        }

        // FindIndex gives -1 when no line has the product, which Refresh and GetView treat as no
        // row; it is called when the quantity dialog opens, so the next Refresh scrolls to and
        // highlights that line.
        private void SetViewToCurrentProduct(Product prod)
        {
            position = adapter.Source.FindIndex(x => x.Product.ProductId == prod.ProductId);
        }

        // Back leaves at once when the order has no lines and asks first otherwise; it returns
        // true in both cases so the system does not also close the screen.
        public override bool OnKeyDown([GeneratedEnum] Keycode keyCode, KeyEvent e)
        {
            if (keyCode == Keycode.Back)
            {
                if (order.Details.Count == 0)
                {
                    GoToClientList();
                }
                else
                {
                    DisplayDialog(GetString(Resource.String.confirmation), "Are you sure you want to leave the order?", false, GetString(Resource.String.Yes), GetString(Resource.String.No), (b, c) =>
                  {
                      GoToClientList();
                  }, (b, c) =>
                  {

                  });
                }

                return true;
            }
            return base.OnKeyDown(keyCode, e);
        }

        // Only redraws from the order loaded in OnCreate; the new intent's extras are not read.
        protected override void OnNewIntent(Intent intent)
        {
            base.OnNewIntent(intent);
            Refresh();
        }

        // Reuses a shared menu resource and hides its clear item if the resource has one.
        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            MenuInflater.Inflate(Resource.Menu.menu_advlog_sc, menu);

            var clearMenuItem = menu.FindItem(Resource.Id.scAdvMenu_clear);
            if (clearMenuItem != null)
            {
                clearMenuItem.SetVisible(false);
            }

            return true;
        }

        // The Home button is handled as Back, with a null key event that the Back branch does not
        // use; items not handled here return false.
        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            if (item.ItemId == Android.Resource.Id.Home)
            {
                return OnKeyDown(Keycode.Back, null);
            }
            else if (item.ItemId == Resource.Id.scAdvMenu_Config)
            {
                AdvancedLog();

                return true;
            }

            return false;
        }

        // Draws the rows over the sorted list that Refresh passes in; edits made from a row change
        // the activity's order and then call Refresh, which replaces this adapter.
        protected class LinesAdapter : BaseAdapter
        {
            protected SelfServiceCheckOutActivity activity;

            public List<OrderDetail> Source { get; set; }

            public LinesAdapter(SelfServiceCheckOutActivity context, List<OrderDetail> list)
            {
                activity = context;
                Source = list;
            }

            public override int Count
            {
                get
                {
                    return Source.Count;
                }
            }

            public override Java.Lang.Object GetItem(int position)
            {
                return null;
            }

            public override long GetItemId(int position)
            {
                return position;
            }

            /// <summary>
            /// Rows are recycled, so click handlers are attached only when a row is first inflated
            /// to avoid adding them twice, while the Tags are set on every bind so the handlers
            /// always read the line currently shown.
            /// </summary>
            public override View GetView(int position, View convertView, ViewGroup parent)
            {
                bool isNew = convertView == null;

                var view = convertView ?? activity.LayoutInflater.Inflate(Resource.Layout.SelfServiceCheackOutItemTableLayout, parent, false);

                OrderDetail line = Source[position];

                TextView productName = view.FindViewById<TextView>(Resource.Id.productNameTextView2);
                ImageView productImage = view.FindViewById<ImageView>(Resource.Id.myImageView2);
                TextView uomTextView = view.FindViewById<TextView>(Resource.Id.uomnameTextView);
                TextView priceTextView = view.FindViewById<TextView>(Resource.Id.productPriceTextView2);
                TextView qtyTextView = view.FindViewById<TextView>(Resource.Id.productQtyTextView2);
                TextView inStockTextView = view.FindViewById<TextView>(Resource.Id.inStockTextView2);
                Button qtyButton = view.FindViewById<Button>(Resource.Id.qtyButton2);
                LinearLayout actionsLayout = view.FindViewById<LinearLayout>(Resource.Id.actionsLayout);
                NonScrollListView nonScrollLV = view.FindViewById<NonScrollListView>(Resource.Id.promoLinesListView);

                // Price and stock labels are hidden per configuration on every bind.
                if (Config.HidePriceInSelfService)
                    priceTextView.Visibility = ViewStates.Invisible;

                if (Config.HideOHinSelfService)
                    inStockTextView.Visibility = ViewStates.Invisible;

                productName.Text = line.Product.Name;

                if (line.UnitOfMeasure != null)
                {
                    uomTextView.Visibility = ViewStates.Visible;
                    uomTextView.Text = "Unit of Measure: " + line.UnitOfMeasure.Name;
                }
                else
                {
                    uomTextView.Visibility = ViewStates.Invisible;
                }

                priceTextView.Text = line.Price.ToString("C");

                qtyButton.Text = line.Qty.ToString();

                // Stock is shown as available only when current warehouse inventory is above 0;
                // zero or less shows out of stock.
                if (line.Product.CurrentWarehouseInventory > 0)
                {
                    inStockTextView.Text = "In Stock";
                    inStockTextView.SetTextColor(activity.Resources.GetColor(Resource.Color.elmetro_blue));
                }
                else
                {
                    inStockTextView.Text = "Out of Stock";
                    inStockTextView.SetTextColor(activity.Resources.GetColor(Resource.Color.elmetro_red));
                }

                // An image that fails to load is only logged; the row is still returned.
                try
                {
                    var imageStr = ProductImage.GetProductImage(line.Product.ProductId);
                    if (imageStr != null)
                    {
                        Android.Net.Uri imageUri = Android.Net.Uri.FromFile(new Java.IO.File(imageStr));
                        productImage.SetImageURI(imageUri);
                    }
                    else
                    {
                        productImage.SetImageResource(Resource.Drawable.noPictureIcon);
                    }
                }
                catch (Exception ex)
                {
                    Logger.CreateLog(ex);
                }


                // The actions area is hidden on every row.
                actionsLayout.Visibility = ViewStates.Gone;
                productImage.Tag = line;
                qtyButton.Tag = line;

                if (isNew)
                {
                    productImage.Click += ProductImage_Click;
                    qtyButton.Click += QtyButton_Click;
                }

                // Highlights only the row at the activity's remembered position; every other row
                // is reset to white so recycled views do not keep the highlight.
                if (activity.position == position)
                {
                    view.SetBackgroundColor(Config.BlueColor);
                }
                else
                {
                    view.SetBackgroundColor(Android.Graphics.Color.White);
                }

                return view;
            }

            /// <summary>
            /// Asks for a new quantity for the tapped line; the text is parsed as a float and
            /// anything that does not parse leaves 0, so entering "abc" or "0" asks to delete the
            /// line instead of changing it.
            /// </summary>
            void QtyButton_Click(object sender, EventArgs e)
            {
                OrderDetail line = (sender as Button).Tag as OrderDetail;

                AlertDialog.Builder alertDialogBuilder = new AlertDialog.Builder(activity);

                alertDialogBuilder.SetTitle("Edit Qty");
                LayoutInflater li = LayoutInflater.From(activity);
                View promptsView = li.Inflate(Resource.Layout.qtyselectqty, null);

                EditText editText = promptsView.FindViewById<EditText>(Resource.Id.numberEdit);
                editText.Text = line.Qty.ToString();
                editText.SetSelectAllOnFocus(true);
                editText.RequestFocus();

                alertDialogBuilder.SetView(promptsView);
                alertDialogBuilder.SetPositiveButton(activity.GetString(Resource.String.add), (sender1, e1) =>
                {
                    float qty = 0;
                    float.TryParse(editText.Text, out qty);

                    if (qty == 0)
                    {
                        activity.DisplayDialog(activity.GetString(Resource.String.confirmation), "Are you sure you want to delete this item?", false, activity.GetString(Resource.String.Yes), activity.GetString(Resource.String.No), (b, c) =>
                        {
                            // Removing the line changes the order's discounts, so they are
                            // recalculated before saving and redrawing.
                            activity.order.Details.Remove(line);

                            activity.order.RecalculateDiscounts();

                            activity.order.Save();
                            activity.Refresh();
                        }, (b, c) =>
                        {

                        });

                        return;
                    }

                    // Any other value replaces the quantity, and discounts are recalculated before
                    // the order is saved and the screen redrawn.
                    line.Qty = qty;
                    activity.order.RecalculateDiscounts();

                    activity.order.Save();
                    activity.Refresh();
                });

                alertDialogBuilder.SetNegativeButton(activity.GetString(Resource.String.cancel), (sender1, e1) =>
                {

                });

                alertDialogBuilder.SetCancelable(false);
                AlertDialog alertDialog = alertDialogBuilder.Create();

                alertDialog.Show();
                alertDialog.Window.SetSoftInputMode(SoftInput.StateVisible | SoftInput.AdjustPan);

                // Remembered so the next Refresh scrolls to and highlights this product's row.
                activity.SetViewToCurrentProduct(line.Product);
            }

            /// <summary>
            /// Opens the full product image; the using block disposes the intent wrapper once
            /// StartActivity has been called.
            /// </summary>
            void ProductImage_Click(object sender, EventArgs e)
            {
                OrderDetail line = (sender as ImageView).Tag as OrderDetail;

                activity.RecordGAEvent("ViewImage button");

                using (var intent = new Intent(activity, typeof(ProductImageActivity)))
                {
                    intent.PutExtra("productId", line.Product.ProductId);
                    activity.StartActivity(intent);
                }
            }
        }

        // Groups the icon, label and layout of one bottom-bar button; only taps on the layout are
        // passed on, raised as Click with the layout as sender.
        class BarButton
        {
            public BarButton(ImageView img, TextView text, LinearLayout layout)
            {
                Image = img;
                Text = text;
                Layout = layout;

                Layout.Click += Layout_Click;
            }

            /// <summary>
            /// Raises Click only when it has subscribers.
            /// </summary>
            private void Layout_Click(object sender, EventArgs e)
            {
                if (Click != null)
                    Click(sender, e);
            }

            public ImageView Image { get; set; }

            public TextView Text { get; set; }

            public LinearLayout Layout { get; set; }

            public event EventHandler Click;
        }
    }
}
