/*
 * Shows an existing order's lines as an editable product template, choosing how the list is filled
 * and which adapter draws it from configuration and from the order itself. OnCreate drives the
 * setup. It reads the order id and presale flag from the intent, loads the order, builds and
 * filters the line list, and binds an adapter. It then shows or hides buttons and may open one or
 * more blocking dialogs to collect data the order still lacks. Those dialogs, the sort picker and
 * the adapter all work on the same order, lines, adapter and asPresale fields, so the order must
 * be loaded before any of them runs. Sorting maps a saved sort key to a label, lets the user pick
 * a criterion, and reorders lines by it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using Android;
using Android.App;
using Android.OS;
using Android.Content;
using Android.Views;
using Android.Widget;
using Android.Media;
using Android.Graphics;
using CalbeRix;
using DrameTia;

namespace CalbeRix
{
    public partial class PreviouslyOrderedTemplateActivity : TemplateActivity
    {
        #region Activity Override Methods
        
        protected override void OnCreate(Bundle bundle)
        {
            // Base setup runs first, then the layout is inflated. InitializeActivity needs that
            // layout to find its views.
            base.OnCreate(bundle);

            SetContentView(Resource.Layout.NewPresaleTemplateLayout);

			InitializeActivity();

            // Zero stays the id when the intent carries none. The lookup below then finds no
            // order, unless an order really has id 0.
            int orderId = 0;
            if (Intent.Extras != null && Intent.Extras.Get(orderIdIntent)!=null)
            {
                // The extra is read through ToString, so it may have been stored as an int or as a
                // numeric string. A non-numeric value makes Convert.ToInt32 throw.
                orderId = Convert.ToInt32(Intent.Extras.Get(orderIdIntent).ToString());
            }

            if (Intent.Extras != null && Intent.Extras.Get(aspreSalesIntent) != null)
            {
                // Any positive value turns presale mode on. For example "1" gives true, while "0"
                // or "-1" gives false.
                asPresale = Convert.ToInt32(Intent.Extras.Get(aspreSalesIntent).ToString())>0;
            }
            else 
            {
                asPresale = false;
            }
       

            order = Order.Orders.FirstOrDefault(x => x.OrderId == orderId);
            // With no matching order the screen cannot work, so it logs, goes back to the main
            // screen and stops before any view that uses order is touched.
            if (order == null)
            {
                string info = "Not found order in Order Template";
                Logger.CreateLog(info);
                GoBackToMainActivity();
                return;
            }
			UpdateTemplateName(order);

            Logger.CreateLog("Activity template with id: " + GetHashCode() + " for order id: " + order.UniqueId);
            
            if(order.Client.ExtraProperties != null)
            {
                // The match ignores case. A client property "vendor" with value "Yes" marks the
                // client as a vendor, and any other value leaves isVendor unchanged.
                var tuple = order.Client.ExtraProperties.FirstOrDefault(x => x.Item1.ToUpperInvariant() == "VENDOR");
                if (tuple != null && tuple.Item2.ToUpperInvariant() == "YES")
                {
                    isVendor = true;
                }
            }

            offers = Offer.GetOffersVisibleToClient(order.Client, false).ToList();

            clientName.Text = order.Client.ClientName;

            if (!order.Client.UseDiscount && !order.Client.UseDiscountPerLine)
            {
                discountLabel.Visibility = ViewStates.Invisible;
            }

            PrepareList();

            var templateLines = lines;
            
            // If the only line is the configured default item, the whole catalogue is shown.
            // Otherwise an order that already has details shows only the lines that carry an
            // OrderDetail. An empty order keeps the full list.
            if (Config.DefaultItem > 0 && order.Details.Count == 1 &&
                order.Details[0].Product.ProductId == Config.DefaultItem)
            {
                whatToViewInList = WhatToViewInList.All;
            }
            else if (order.Details.Count > 0)
            {
                templateLines = lines.Where(x => x.OrderDetail != null).ToList();
                whatToViewInList = WhatToViewInList.Selected;
            }
			
			 // The first matching setting wins. BrilenixCustomization outranks delivery checking,
			 // which outranks allowances, and allowances are skipped in presale mode.
			 if (Config.BrilenixCustomization)
            {
                adapter = new NewListAdapter(this, templateLines, order);
            }
            else if (Config.ScanDeliveryChecking && order.IsDelivery)
            {
                adapter = new DelivCheckingAdapter(this, templateLines, order);
            }
            else if (Config.UseAllowance && !asPresale)
            {
                adapter = new AllowanceListAdapter(this, templateLines, order);
            }
            else
            {
                adapter = new ListAdapter(this, templateLines, order);
            }

            // Order and related lines are set on the adapter only after it is built, and before it
            // is bound to the list.
            adapter.Order = order;
            adapter.RelatedLines = relatedLines;

            AssignAdapter();
						
            addCreditButton.Visibility = !order.IsQuote && order.Client.AllowOneDoc ? ViewStates.Visible : ViewStates.Gone;
            sendOrderButton.Visibility = order.AsPresale ? ViewStates.Visible : ViewStates.Gone; ;
            doneButton.Visibility = order.AsPresale ? ViewStates.Gone : ViewStates.Visible;

            // A locked order keeps its lines visible, but every way of adding or finding products
            // is disabled.
            if (order.Locked())
            {
                categoriesButton.Enabled = false;
                addCreditButton.Enabled = false;
                searchButton.Enabled = false;
                productsButton.Enabled = false;
            }

            isDelivery = RouteEx.ContainsOrder(orderId);

            // Delivery checking by scan hides the product, category and credit buttons, overriding
            // the visibility chosen above.
            if (Config.ScanDeliveryChecking && order.IsDelivery)
            {
                productsButton.Visibility = ViewStates.Gone;
                categoriesButton.Visibility = ViewStates.Gone;
                addCreditButton.Visibility = ViewStates.Gone;
            }

            // The order is marked modified and saved every time this screen opens, even if nothing
            // is changed.
            order.Modified = true;
            order.Save();

            if (!order.AsPresale)
            {
                AddClientPoNumber();
            }

            // DateTime.MinValue is the marker for "no ship date", so the label appears only when a
            // real date is set.
            if (order.AsPresale && order.ShipDate != DateTime.MinValue)
            {
                shipDate.Visibility = ViewStates.Visible;
                shipDate.Text = GetString(Resource.String.shipDe) + order.ShipDate.ToShortDateString();
            }


            // The client's hidden properties are lower-cased before the search, so
            // "ConsumidorFinal=1" also matches.
            if (!order.AsPresale && Config.VelbevikCrap && (order.Client.NonvisibleExtraPropertiesAsString ?? "").ToLowerInvariant().Contains("consumidorfinal=1")) {
                SetNameAndRTN();
            }

            if (order.AsPresale)
            {
                if (!string.IsNullOrEmpty(order.PONumber))
                {
                    poNumber.Text = GetString(Resource.String.po_number) + " " + order.PONumber;
                }

                string mainSalesman = DataAccess.GetSingleUDF("Salesman", order.ExtraFields);
                if (!string.IsNullOrEmpty(mainSalesman))
                {
                    // The Salesman UDF holds a numeric id. A non-numeric value makes
                    // Convert.ToInt32 throw, and an id missing from Salesman.List leaves the
                    // driver label as it was.
                    var driverIdInt = Convert.ToInt32(mainSalesman);
                    var driverMe = Salesman.List.FirstOrDefault(x => x.Id == driverIdInt);

                    if (driverMe != null)
                    {
                        driverName.Text = GetString(Resource.String.driver) + " " + driverMe.Name;
                    }
                }

                // Only one of these three prompts opens per visit. A missing mandatory ship date
                // comes first, then a missing PO number, then salesman selection when no extra
                // fields exist yet.
                if (Config.ShipDateIsMandatory && order.ShipDate == DateTime.MinValue)
                {
                    SetShipDate();
                }
                else if ((Config.POIsMandatory || order.Client.POIsMandatory) && string.IsNullOrEmpty(order.PONumber))
                {
                    GetPONumber();
                }
                else if(Config.SelectDriverFromPresale && string.IsNullOrEmpty(order.ExtraFields))
                {
                    SelectSalesman(order.ShipDate, false);
                }
            }
            
            // The department prompt appears only for non-presale orders that have no department
            // yet, and only when a department list is configured.
            if (!string.IsNullOrEmpty(Config.RenroVoDepartments) && !order.AsPresale && string.IsNullOrEmpty(order.RenroVoDepartment))
            {
                DoRenroVoCustomization();
            }

            if (Config.VelbevikCrap)
            {
                if ((order.Client.NonvisibleExtraPropertiesAsString ?? "").Contains("ventaplanta=1"))
                {
                    if (order.AsPresale || !order.IsDelivery)
                    {
                        // The prompt opens if either the RTN or the RealName key is missing from
                        // the extra fields. A null field set counts as missing both.
                        if (!(order.ExtraFields ?? "").Contains("RTN") || !(order.ExtraFields ?? "").Contains("RealName"))
                        {
                            EnterEditVelbevikValues();
                        }
                    }
                }
            }

            if(Config.BetaFeatures && order.AsPresale)
            {
                try
                {
                    // Inventory is loaded off the UI thread, and the list is then refreshed on the
                    // UI thread. The catch only covers a failure to queue the work. An exception
                    // thrown inside the work item is not caught here.
                    ThreadPool.QueueUserWorkItem((state) => {
                        DataAccessEx.GetInventoryInBackgroundAsync(asPresale);
                        RunOnUiThread(() =>
                        {
                            RefreshList(true);
                        });
                    });
                }
                catch(Exception ex)
                {
                    Logger.CreateLog(ex.ToString());
                }
            }

            // This runs last, so it overrides the view mode chosen earlier whenever the setting is
            // on.
            if (Config.OpenTemplateEmptyByDefault)
            {
                whatToViewInList = WhatToViewInList.Selected;
            }

            Intent.Dispose();
        }

        /// <summary>
        /// Asks for a new client name and RTN, prefilled from values already stored in the order's
        /// UDFs. It saves both only when both are filled in.
        /// </summary>
        void SetNameAndRTN()
        {
            var builder = new AlertDialog.Builder(this);
            builder.SetTitle("Enter new client name and RTN:");

            string realNameAlreadySelected = DataAccess.GetSingleUDF("newclientname", order.ExtraFields);
            string rtnAlreadySelected = DataAccess.GetSingleUDF("rtn", order.ExtraFields);

            LinearLayout linearLayout = new LinearLayout(this);
            linearLayout.Orientation = Android.Widget.Orientation.Vertical;
            EditText clientName = new EditText(this);
            EditText rtn = new EditText(this);
            clientName.SetSelectAllOnFocus(true);
            rtn.SetSelectAllOnFocus(true);
            clientName.Hint = "New Client Name";
            rtn.Hint = "RTN";
            if (!String.IsNullOrEmpty(realNameAlreadySelected)) {
                clientName.Text = realNameAlreadySelected;
            }
            if (!String.IsNullOrEmpty(rtnAlreadySelected)) {
                rtn.Text = rtnAlreadySelected;
            }
            linearLayout.AddView(clientName);
            linearLayout.AddView(rtn);
            builder.SetView(linearLayout);

            // The empty builder handlers only create the buttons. The real handlers are attached
            // after Show, which replaces Android's automatic dismiss, so the dialog stays open
            // until the input is valid.
            builder.SetPositiveButton(this.GetString(Resource.String.ok), delegate (object sender, DialogClickEventArgs e) { });
            builder.SetNegativeButton(this.GetString(Resource.String.cancel), delegate (object sender, DialogClickEventArgs e) { });

            builder.SetCancelable(false);
            var responseDialog = builder.Create();
            responseDialog.Show();
            // Keeps the soft keyboard open so the two fields can be typed into right away.
            responseDialog.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);
            // GetButton returns the buttons only after Show, so this step must follow it.
            Button okButton = responseDialog.GetButton((int)DialogButtonType.Positive);
            Button cancelButton = responseDialog.GetButton((int)DialogButtonType.Negative);

            okButton.Click += (object sender, EventArgs args) =>
            {
                if (!String.IsNullOrEmpty(clientName.Text) && !String.IsNullOrEmpty(rtn.Text))
                {
                    // Each value is merged into the order's extra fields string one key at a time,
                    // and the order is saved before the UI refreshes.
                    order.ExtraFields = DataAccess.SyncSingleUDF("newclientname", clientName .Text, order.ExtraFields);
                    order.ExtraFields = DataAccess.SyncSingleUDF("rtn", rtn.Text, order.ExtraFields);
                    order.Save();

                    UpdateUI();
                    responseDialog.Dismiss();
                }
                else
                {
                    this.DisplayDialog(this.GetString(Resource.String.validation), "Por favor ingrese el nuevo client y RTN para continuar.");
                }
            };

            cancelButton.Click += (object sender, EventArgs args) =>
            {
                // Cancel closes the dialog only when both fields hold text, and it does not save
                // them. Empty fields show the validation message instead.
                if (!String.IsNullOrEmpty(clientName.Text) && !String.IsNullOrEmpty(rtn.Text))
                {
                    responseDialog.Dismiss();
                }
                else
                {
                    this.DisplayDialog(this.GetString(Resource.String.validation), "Por favor ingrese el nuevo client y RTN para continuar.");
                }
            };
        }

        /// <summary>
        /// Makes the user pick one department from the comma-separated configured list and stores
        /// it on the order. The dialog cannot be left without a department.
        /// </summary>
        void DoRenroVoCustomization()
        {
            var builder = new AlertDialog.Builder(this);
            builder.SetTitle("Select Department:");

            // -1 means no item is checked yet. The single-choice callback updates it as the user
            // taps.
            var which = -1;

            var departments = Config.RenroVoDepartments.Split(',').ToList();

            // Split keeps each item exactly as written, so "A, B" gives "A" and " B", spaces
            // included.
            builder.SetSingleChoiceItems(departments.ToArray(), which, (object sender, DialogClickEventArgs e) =>
            {
                which = e.Which;
            });

            builder.SetCancelable(false);
            builder.SetPositiveButton(this.GetString(Resource.String.ok), delegate (object sender, DialogClickEventArgs e) { });
            builder.SetNegativeButton(this.GetString(Resource.String.cancel), delegate (object sender, DialogClickEventArgs e) { });

            var responseDialog = builder.Create();
            responseDialog.Show();

            Button okButton = responseDialog.GetButton((int)DialogButtonType.Positive);
            Button cancelButton = responseDialog.GetButton((int)DialogButtonType.Negative);

            okButton.Click += (object sender, EventArgs args) =>
            {
                // OK does nothing until a department is checked. It then saves and closes the
                // dialog.
                if (which > -1)
                {
                    order.RenroVoDepartment = departments[which];
                    order.Save();
                    responseDialog.Dismiss();
                }                
            };

            cancelButton.Click += (object sender, EventArgs args) =>
            {
                // Cancel may close the dialog only if the order already has a department, which
                // this dialog never sets without OK.
                if (string.IsNullOrEmpty(order.RenroVoDepartment))
                {
                    this.DisplayDialog(this.GetString(Resource.String.validation), "Please select a department to continue.");
                    return;
                }

                responseDialog.Dismiss();
            };
        }
        #endregion

        #region Methods

        /// <summary>
        /// Finds every view that OnCreate and the handlers use, applies the visibility the
        /// configuration asks for, and wires the button handlers. It must run before any of those
        /// fields are read.
        /// </summary>
        private void InitializeActivity()
        {
            listView = FindViewById<ListView>(Resource.Id.listView);
            // These two settings let focusable widgets inside list rows take focus ahead of the
            // row itself.
            listView.DescendantFocusability = DescendantFocusability.AfterDescendants;
            listView.ItemsCanFocus = true;
            clientName = FindViewById<TextView>(Resource.Id.clientName);
            linesNumber = FindViewById<TextView>(Resource.Id.linesNumber);
            qty = FindViewById<TextView>(Resource.Id.qty);
            subtotalLabel = FindViewById<TextView>(Resource.Id.subtotalValue);
            discountLabel = FindViewById<TextView>(Resource.Id.discountValue);
            totalLabel = FindViewById<TextView>(Resource.Id.totalValue);
            taxLabel = FindViewById<TextView>(Resource.Id.taxesValue);
            shipDate = FindViewById<TextView>(Resource.Id.shipDate);
            productsButton = FindViewById<Button>(Resource.Id.productsButton);
            categoriesButton = FindViewById<Button>(Resource.Id.categoriesButton);
            searchButton = FindViewById<Button>(Resource.Id.searchButton);
            addCreditButton = FindViewById<Button>(Resource.Id.addCreditButton);
            doneButton = FindViewById<Button>(Resource.Id.doneButton);
            sendOrderButton = FindViewById<Button>(Resource.Id.sendOrderButton);
            orderComment = FindViewById<TextView>(Resource.Id.orderComment);

            poNumber = FindViewById<TextView>(Resource.Id.poNumber);
            driverName = FindViewById<TextView>(Resource.Id.driverName);

            sortButton = FindViewById<TextView>(Resource.Id.sortButton);

            if (!Config.SelectDriverFromPresale)
            {
                driverName.Visibility = ViewStates.Invisible;
            }

            if (!Config.POIsMandatory)
            {
                poNumber.Visibility = ViewStates.Invisible;
            }

            // Invisible keeps the comment's space in the layout, while Gone removes it.
            if (Config.ViewAllComments)
            {
                orderComment.Visibility = ViewStates.Invisible;
            }
            else
            {
                orderComment.Visibility = ViewStates.Gone;
            }

            if (Config.HidePriceInTransaction)
            {
                subtotalLabel.Visibility = ViewStates.Gone;
                discountLabel.Visibility = ViewStates.Gone;
                totalLabel.Visibility = ViewStates.Gone;
                taxLabel.Visibility = ViewStates.Gone;
            }

            // The label comes from the saved sort key string through the string overload of
            // SortCriteriaName.
            sortButton.Text = GetString(Resource.String.currentSort) + SortCriteriaName(Config.PrintInvoiceSort);

            sortButton.Click += SortButton_Click;

            sendOrderButton.Click += SendOrder_Click;
            productsButton.Click += ViewProd_Click;
            categoriesButton.Click += ViewCats_Click;
            searchButton.Click += Search_Click;
            addCreditButton.Click += AddCredit_Click;
            doneButton.Click += Done_Click;
        }

        /// <summary>
        /// Lists every SortCriteria value in the order Enum.GetValues returns them. The sort dialog
        /// uses the same order for its choices.
        /// </summary>
        List<SortDetails.SortCriteria> CreateSortOptions()
        {
            var sortList = new List<SortDetails.SortCriteria>();

            foreach (var sortEnum in Enum.GetValues(typeof(SortDetails.SortCriteria)))
            {
                sortList.Add((SortDetails.SortCriteria)sortEnum);
            }

            return sortList;
        }

        #region Sort stuff
        /// <summary>
        /// Gives the localized label for a criterion, or an empty string for any value not listed.
        /// </summary>
        string SortCriteriaName(SortDetails.SortCriteria criteria)
        {
            switch (criteria)
            {
                case SortDetails.SortCriteria.ProductName:
                    return GetString(Resource.String.productName);

                case SortDetails.SortCriteria.ProductCode:
                    return GetString(Resource.String.productCode);

                case SortDetails.SortCriteria.Category:
                    return GetString(Resource.String.category);

                case SortDetails.SortCriteria.InStock:
                    return GetString(Resource.String.inStock);

                case SortDetails.SortCriteria.Qty:
                    return GetString(Resource.String.qty);

                case SortDetails.SortCriteria.Descending:
                    return GetString(Resource.String.descending);

                case SortDetails.SortCriteria.OrderOfEntry:
                    return GetString(Resource.String.orderOfEntry);
            }

            return "";
        }

		/// <summary>
		/// Maps a saved short sort key to its label. For example "code" gives the product-code
		/// label, and an unknown key gives an empty string.
		/// </summary>
		string SortCriteriaName(string originalString)
        {
			switch (originalString)
			{
				case "name":
					return GetString(Resource.String.productName);

				case "code":
					return GetString(Resource.String.productCode);

				case "category":
					return GetString(Resource.String.category);

				case "instock":
					return GetString(Resource.String.inStock);

				case "qty":
					return GetString(Resource.String.qty);

				case "desc":
					return GetString(Resource.String.descending);

				case "id":
					return GetString(Resource.String.orderOfEntry);
			}

			return "";
        }

        void SortButton_Click(object sender, EventArgs e)
        {
			AlertDialog.Builder build = new AlertDialog.Builder(this);
			build.SetTitle(GetString(Resource.String.currentSort));

            // The saved key is turned into a criterion, whose numeric value is used as the
            // pre-checked row.
            var which = (int)SortDetails.GetCriteriaFromName(Config.PrintInvoiceSort);

            build.SetSingleChoiceItems(CreateSortOptions().Select(x => SortCriteriaName(x)).ToArray(), which,
				(object b, DialogClickEventArgs f) =>
				{
					which = f.Which;
				});

			build.SetCancelable(false);

			build.SetPositiveButton(GetString(Resource.String.ok), (object h, DialogClickEventArgs i) =>
			{
                // The checked row index is cast straight to the enum, so each row's position must
                // equal its enum value. After saving, the label is re-read from
                // Config.PrintInvoiceSort and the list is refreshed.
                SortDetails.SaveSortCriteria((SortDetails.SortCriteria)which);
                sortButton.Text = GetString(Resource.String.currentSort) + SortCriteriaName(Config.PrintInvoiceSort);
				RefreshList(true);
			});

			build.SetNegativeButton(GetString(Resource.String.cancel), (object l, DialogClickEventArgs p) =>
			{
			});

			AlertDialog alert = build.Create();
			alert.Show();
        }

        /// <summary>
        /// Returns a new sorted list for every criterion named in the switch. Any other criterion
        /// falls back to sorting by product name.
        /// </summary>
        List<OdLine> SortByCriteria(SortDetails.SortCriteria selectedCriteria, List<OdLine> source)
        {
            var returnSource = source;

            switch (selectedCriteria)
            {
                case SortDetails.SortCriteria.ProductName:
                    returnSource = source.OrderBy(x => x.Product.Name).ToList();
                    break;
                case SortDetails.SortCriteria.ProductCode:
                    returnSource = source.OrderBy(x => x.Product.Code).ToList();
                    break;
                case SortDetails.SortCriteria.Category:
                    // Each line is paired with its category name, and a missing category counts as
                    // empty so it sorts first. Rows sort by category name and then by product name
                    // before the lines are taken back out.
                    var query = new List<T>();

                    foreach (var line in returnSource)
                    {
                        var row = new T();
                        var productCategory = Category.Categories.FirstOrDefault(x => x.CategoryId == line.Product.CategoryId);
                        row.CategoryName = productCategory == null ? string.Empty : productCategory.Name;
                        row.Line = line;
                        query.Add(row);
                    }

                    returnSource = query.OrderBy(x => x.CategoryName).ThenBy(x => x.Line.Product.Name).Select(x => x.Line).ToList();
                    break;
                case SortDetails.SortCriteria.Qty:
                    returnSource = source.OrderByDescending(x => x.Qty).ToList();
                    break;
                case SortDetails.SortCriteria.InStock:
                    // Stock is read through GetCurrentInventory, so presale mode sorts by
                    // warehouse stock and the values are rounded the same way they are shown.
                    returnSource = source.OrderByDescending(x => GetCurrentInventory(x.Product)).ToList();
                    break;
                case SortDetails.SortCriteria.Descending:
                    returnSource = source.OrderByDescending(x => x.Product.Name).ToList();
                    break;
                case SortDetails.SortCriteria.OrderOfEntry:
                    // Lines not yet on the order get int.MaxValue, so they come after every
                    // entered line. Entered lines keep their detail-id order.
                    returnSource = source.OrderBy(x => x.OrderDetail == null ? int.MaxValue : x.OrderDetail.OrderDetailId).ToList();
                    break;
                default:
                    returnSource = source.OrderBy(x => x.Product.Name).ToList(); 
                    break;
            }

            return returnSource;
        }
        #endregion

        /// <summary>
        /// Presale mode uses warehouse inventory, and otherwise current inventory is used. The
        /// value is rounded to Config.Round decimals, so 12.3456 with Round 2 gives 12.35.
        /// </summary>
        protected double GetCurrentInventory(Product line)
        {
            double currInv = asPresale ? line.CurrentWarehouseInventory : line.CurrentInventory;
            return Math.Round(currInv, Config.Round);
        }

        void AssignAdapter()
        {
            listView.Adapter = adapter;
        }

        #endregion
    }
}
