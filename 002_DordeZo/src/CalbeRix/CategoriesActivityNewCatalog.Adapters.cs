/*
 * Binds catalog data to nested Android list rows for the order screen. SublistAdapter renders a
 * mixed list of Category headers and CatalogItem rows. Each header holds a NonScrollListView fed
 * by ProductListAdapter with the category's products, after the activity's SyncWithOrder or
 * SyncWithOrderperUoM has turned them into catalog items. Each product row in turn holds a
 * NonScrollListView fed by ListOdLineAdapter over that item's order lines. All adapters read the
 * shared activity.order, activity.position and Config flags to decide text and visibility. Clicks
 * go back to activity handlers or start detail, image and sales-history activities keyed by
 * product and client ids.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using Android.Animation;
using Android.Annotation;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using ImageViews.Photo;
using DrameTia;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Plugin.Media;
using Xamarin.Essentials;
using Uri = Android.Net.Uri;
using Android.Graphics.Text;
using Refractored.Controls;
using Java.Util;

namespace CalbeRix
{
    public partial class CategoriesActivityNewCatalog : ElmetroScannerActivity
	{
        partial class ListAdapter : BaseAdapter
        {
            /// <summary>
            /// Deriving from Java.Lang.Object lets an instance be stored in View.Tag, which only
            /// accepts Java objects; it groups a CategoryItem with its arrow image, sublist and
            /// products.
            /// </summary>
            class T : Java.Lang.Object
            {
                public List<CatalogItem> Products { get; set; }
                public CategoryItem Item { get; set; }
                public ImageView Image { get; set; }
                public NonScrollListView List { get; set; }
            }

            class T1 : Java.Lang.Object
            {
                public List<CatalogItem> Products { get; set; }
                public Category Item { get; set; }
                public ImageView Image { get; set; }
                public NonScrollListView List { get; set; }
            }
        }

        /// <summary>
        /// Renders one flat list whose elements are either Category headers or CatalogItem rows,
        /// choosing the layout and binding from each element's runtime type.
        /// </summary>
        class SublistAdapter : BaseAdapter
        {
            protected CategoriesActivityNewCatalog activity;
            /// <summary>
            /// Elements that are not a Category are handled by the CatalogItem branch of GetView.
            /// </summary>
            public List<object> Source { get; set; }

            public SublistAdapter(CategoriesActivityNewCatalog context, List<object> source)
            {
                activity = context;
                Source = source;
            }

            public override int Count
            {
                get { return Source.Count; }
            }

            public override Java.Lang.Object GetItem(int position)
            {
                return Source[position].ToJavaObject();
            }

            public override int ViewTypeCount
            {
                // Matches GetItemViewType: 0 for Category headers (SimpleRowLayout), 1 for
                // everything else (CategoryLayout); ListView only recycles a convertView of the
                // same type, so a header layout is never rebound as a product row.
                get { return 2; }
            }

            public override int GetItemViewType(int position)
            {
                return Source[position] is Category ? 0 : 1;
            }

            public override long GetItemId(int position)
            {
                // The id is just the index, so ids do not stay attached to an element when Source
                // changes.
                return position;
            }

            public override View GetView(int position, View convertView, ViewGroup parent)
            {
                try
                {
                    if (Source[position] is Category)
                    {
                        bool newView = convertView == null;
                        Category cat = Source[position] as Category;
                        var view = (convertView ?? activity.LayoutInflater.Inflate(Resource.Layout.SimpleRowLayout, parent, false));

                        LinearLayout layout = view.FindViewById<LinearLayout>(Resource.Id.itemHeaderLayout);
                        TextView textView = view.FindViewById<TextView>(Resource.Id.simpleRowLayoutTextView);
                        textView.Text = cat.Name;

                        NonScrollListView list_view = view.FindViewById<NonScrollListView>(Resource.Id.subListView);
                        var prods = new List<CatalogItem>();
                        // Lazy query over the global Product.Products; each Count() below
                        // enumerates it again rather than reusing a cached list.
                        var result = Product.Products.Where(x => x.CategoryId == cat.CategoryId);
                        // The Config flag decides which activity method turns the raw products
                        // into CatalogItems; the result feeds both the nested adapter and the
                        // header tag.
                        if (Config.ShowProductsPerUoM)
                        {
                            prods = activity.SyncWithOrderperUoM(result.ToList());
                        }
                        else
                        {
                            prods = activity.SyncWithOrder(result.ToList());
                        }

                        // The sublist is shown only when the category has products and was left
                        // expanded; for example, 3 products with Expanded false gives Gone, so the
                        // arrow below points down.
                        list_view.Visibility = result.Count() > 0 && cat.Expanded ? ViewStates.Visible : ViewStates.Gone;

                        ImageView image = view.FindViewById<ImageView>(Resource.Id.expandImageView);
                        // With no products the arrow is hidden, and a header click then selects
                        // the category instead of toggling (see Layout_Click).
                        image.Visibility = result.Count() > 0 ? ViewStates.Visible : ViewStates.Gone;

                        // A new adapter is built on every bind, so the nested rows reflect the
                        // order as it is now.
                        list_view.Adapter = new ProductListAdapter(activity, prods.ToList());

                        // The tag is rewritten on every bind, so a recycled header always points
                        // Layout_Click at the category it currently shows.
                        layout.Tag = new T1() { Item = cat, Image = image, List = list_view, Products = prods.ToList() };
                        if (list_view.Visibility == ViewStates.Gone)
                            image.SetImageResource(Resource.Drawable.expand_arrow_down);
                        else
                            image.SetImageResource(Resource.Drawable.collapse_arrow_up);

                        // The handler is attached only when the view is first inflated; because it
                        // reads layout.Tag at click time, one subscription per view serves every
                        // category the view is later recycled for.
                        if (convertView == null)
                            layout.Click += Layout_Click;

                        return view;
                    }

                    // Every element that is not a Category is bound here as a product row.
                    bool newView1 = convertView == null;

                    var line = Source[position] as CatalogItem;
                    var view1 = (convertView ?? activity.LayoutInflater.Inflate(Resource.Layout.CategoryLayout, parent, false));

                    LinearLayout layout1 = view1.FindViewById<LinearLayout>(Resource.Id.layout1);
                    layout1.Visibility = ViewStates.Visible;

                    ImageView imageView1 = view1.FindViewById<ImageView>(Resource.Id.productImage);
                    TextView textView1 = view1.FindViewById<TextView>(Resource.Id.row_text3);
                    TextView textView2 = view1.FindViewById<TextView>(Resource.Id.row_text2);
                    TextView textView3 = view1.FindViewById<TextView>(Resource.Id.textView3);
                    LinearLayout layout12 = view1.FindViewById<LinearLayout>(Resource.Id.avgSaleLayout);
                    TextView textView4 = view1.FindViewById<TextView>(Resource.Id.avg_sale_tv);
                    TextView textView5 = view1.FindViewById<TextView>(Resource.Id.textViewOnPO);
                    Button button = view1.FindViewById<Button>(Resource.Id.cat_add);
                    TextView textView6 = view1.FindViewById<TextView>(Resource.Id.expectedPriceTv);
                    TextView textView7 = view1.FindViewById<TextView>(Resource.Id.weightTv);
                    NonScrollListView listView = view1.FindViewById<NonScrollListView>(Resource.Id.linesListView);

                    // Hides the total, the expected price and the average-sale text together.
                    if (Config.HidePriceInTransaction)
                    {
                        textView3.Visibility = ViewStates.Gone;
                        textView6.Visibility = ViewStates.Gone;
                        textView4.Visibility = ViewStates.Gone;
                    }

                    // Invisible rather than Gone keeps the on-hand slot's space in the row layout.
                    if (Config.HideProdOnHand)
                    {
                        textView1.Visibility = ViewStates.Invisible;
                    }

                    if (Config.AddInventoryOnPo)
                    {
                        textView5.Visibility = ViewStates.Visible;
                        textView5.Text = "Incoming: " + line.Product.OnPO.ToString();
                    }
                    else
                    {
                        textView5.Visibility = ViewStates.Invisible;
                    }
                    // Set image
                    try
                    {
                        // A null path means the product has no stored image; images are also never
                        // shown for Load orders.
                        string image = ProductImage.GetProductImage(line.Product.ProductId);
                        if (image != null && activity.order.OrderType != OrderType.Load)
                        {
                            Uri uri = Uri.FromFile(new Java.IO.File(image));
                            imageView1.SetImageURI(uri);
                            imageView1.Visibility = ViewStates.Visible;
                        }
                        else
                        {
                            // Clearing to transparent and hiding stops a recycled row from still
                            // showing the previous product's picture.
                            imageView1.SetImageResource(Android.Resource.Color.Transparent);
                            imageView1.Visibility = ViewStates.Gone;
                        }
                    }
                    catch (Exception ex1)
                    {
                        // An image failure is only logged, and the rest of the row is still bound.
                        Logger.CreateLog(ex1);
                    }

                    textView2.Text = line.Product.Name;
                    // Default on-hand text, expressed in the line's unit of measure through
                    // GetProdOnHand.
                    textView1.Text = activity.GetString(Resource.String.onhand) + activity.GetProdOnHand(line.Product, line.Line.UoM).ToString();

                    // Load orders replace that text with truck and warehouse stock, divided by the
                    // UoM conversion and rounded to Config.Round places; e.g. 125 units with
                    // Conversion 12 and Round 2 gives 10.42.
                    if (activity.order.OrderType == OrderType.Load)
                    {
                        double warehouse = line.Product.CurrentWarehouseInventory;
                        double truckInventory = line.Product.CurrentInventory;
                        if (line.Line.UoM != null)
                        {
                            warehouse = Math.Round(warehouse / line.Line.UoM.Conversion, Config.Round);
                            truckInventory = Math.Round(truckInventory / line.Line.UoM.Conversion, Config.Round);
                        }

                        textView1.Text = "Truck OH: " + truckInventory.ToString();

                        // Inside this Load branch the first test is false, so the warehouse figure
                        // is appended only when HideWarehouseOHInLoad is false.
                        if (activity.order.OrderType != OrderType.Load || Config.HideWarehouseOHInLoad == false)
                            textView1.Text += "   Warehouse OH: " + warehouse.ToString();
                    }

                    // Blank for Load orders; otherwise the label plus the product's order total,
                    // formatted as currency for the current culture.
                    textView3.Text = activity.order.OrderType == OrderType.Load ? "" : activity.GetString(Resource.String.total) + activity.GetTotalForProduct(line.Product).ToString("C");

                    if (Config.ShowAvgInCatalog)
                    {
                        layout12.Visibility = ViewStates.Visible;
                        textView4.Text = line.Line.AvgSale.ToString("C");
                    }
                    else
                        layout12.Visibility = ViewStates.Gone;

                    if (line.Line.UoM != null)
                    {
                        textView7.Visibility = ViewStates.Visible;
                        // weightTv is reused to show the UoM name and is hidden when the line has
                        // none.
                        textView7.Text = activity.GetString(Resource.String.uom) + line.Line.UoM.Name;
                    }
                    else
                        textView7.Visibility = ViewStates.Gone;

                    textView6.Text = activity.order.OrderType == OrderType.Load ? "" : activity.GetString(Resource.String.expected_price) + line.Line.ExpectedPrice.ToString("C");

                    // The OdLine is stored on each clickable control so the shared handlers can
                    // recover the line from the sender.
                    button.Tag = line.Line;
                    imageView1.Tag = line.Line;
                    textView2.Tag = line.Line;

                    // A recycled view already carries these handlers, so they are removed before
                    // re-adding; otherwise each rebind would add another subscription and one tap
                    // would fire the handler several times.
                    if (!newView1)
                    {
                        button.Click -= activity.AddButton_Click;
                        imageView1.Click -= ImageClicked;
                        textView2.Click -= ProdName_Click;
                    }
                    button.Click += activity.AddButton_Click;
                    imageView1.Click += ImageClicked;
                    textView2.Click += ProdName_Click;

                    // Highlights the row at activity.position; the white branch is needed because
                    // a recycled view may still carry the highlight.
                    if (activity.position == position)
                    {
                        view1.SetBackgroundColor(Config.BlueColor);
                    }
                    else
                    {
                        view1.SetBackgroundColor(Android.Graphics.Color.White);
                    }

                    // Each product row nests its order lines (line.Values) in a ListOdLineAdapter
                    // built fresh on every bind.
                    listView.Adapter = new ListOdLineAdapter(activity, line.Values);

                    return view1;
                }
                catch (Exception ex)
                {
                    return null;
                }
            }

            /// <summary>
            /// Recovers the OdLine from the tapped name; with SalesHistoryForCredits it offers a
            /// menu, otherwise it opens product details directly with the client and product ids.
            /// </summary>
            protected void ProdName_Click(object sender, EventArgs e)
            {
                OdLine line = (sender as TextView).Tag as OdLine;

                if (Config.SalesHistoryForCredits)
                    ProductNamePrompt(line);
                else
                {
                    using (Intent newIntent = new Intent(activity, typeof(ProductDetailsActivity)))
                    {
                        newIntent.PutExtra("clientId", activity.order.Client.ClientId);
                        newIntent.PutExtra("productId", line.Product.ProductId);
                        activity.StartActivity(newIntent);
                    }
                }
            }

            /// <summary>
            /// Two-item dialog: details opens ProductDetailsActivity; sales history opens
            /// SimpleSalesHistoryActivity for a result with request code 1, which returns to the
            /// activity's result callback.
            /// </summary>
            protected void ProductNamePrompt(OdLine line)
            {
                Android.App.AlertDialog.Builder menu = new Android.App.AlertDialog.Builder(activity);
                menu.SetTitle(activity.GetString(Resource.String.prompt_title));

                List<string> items = new List<string>();
                items.Add(activity.GetString(Resource.String.menu_details));
                items.Add(activity.GetString(Resource.String.menu_sales_history));

                List<string> options = items;

                menu.SetItems(options.ToArray(), delegate (object sender1, DialogClickEventArgs e1)
                {
                    // Which is the index into options: 0 is details, any other index is sales
                    // history.
                    if (e1.Which == 0)
                    {
                        using (Intent newIntent = new Intent(activity, typeof(ProductDetailsActivity)))
                        {
                            newIntent.PutExtra("clientId", activity.order.Client.ClientId);
                            newIntent.PutExtra("productId", line.Product.ProductId);
                            activity.StartActivity(newIntent);
                        }
                    }
                    else
                    {
                        // The history screen is given its client id under "clientIdIntent" and its
                        // product id under the activity's productIdIntent key, not under the keys
                        // used for details.
                        using (Intent newIntent = new Intent(activity, typeof(SimpleSalesHistoryActivity)))
                        {
                            newIntent.PutExtra("clientIdIntent", activity.order.Client.ClientId);
                            newIntent.PutExtra(CategoriesActivityNewCatalog.productIdIntent, line.Product.ProductId);
                            activity.StartActivityForResult(newIntent, 1);
                        }
                    }
                });

                // The empty delegate only gives the dialog a cancel button; Android dismisses the
                // dialog on its own when a button is pressed.
                menu.SetNegativeButton(activity.GetString(Resource.String.cancel), delegate (object sender1, DialogClickEventArgs e1)
                {
                });

                AlertDialog dialog = menu.Create();
                menu.SetCancelable(true);
                dialog.Show();
            }

            /// <summary>
            /// Records an analytics event through the activity, then opens ProductImageActivity for
            /// the product on the tapped image's OdLine.
            /// </summary>
            protected void ImageClicked(object sender, EventArgs e)
            {
                OdLine line = null;

                ImageView imageView = sender as ImageView;
                if (imageView != null)
                    line = imageView.Tag as OdLine;

                activity.RecordGAEvent("ViewImage button");

                using (Intent newIntent = new Intent(activity, typeof(ProductImageActivity)))
                {
                    newIntent.PutExtra("productId", line.Product.ProductId);
                    activity.StartActivity(newIntent);
                }
            }

            /// <summary>
            /// Header tap: a category with no products is handed to CategorySelected; otherwise the
            /// sublist is toggled with a height animation and the new state is saved on
            /// Category.Expanded, so the next GetView restores it.
            /// </summary>
            void Layout_Click(object sender, EventArgs e)
            {
                LinearLayout layout = sender as LinearLayout;

                var tag = layout.Tag as T1;

                if (tag.Products.Count == 0)
                {
                    activity.CategorySelected(tag.Item);
                    return;
                }

                if (tag.List.Visibility.Equals(ViewStates.Gone))
                {
                    tag.Item.Expanded = true;
                    tag.List.Visibility = ViewStates.Visible;
                    tag.Image.SetImageResource(Resource.Drawable.collapse_arrow_up);

                    // Measuring with UNSPECIFIED specs lets the list report its full content
                    // height, which becomes the animation's target.
                    int measureSpec = View.MeasureSpec.MakeMeasureSpec(0, MeasureSpecMode.Unspecified);
                    int heightSpec = View.MeasureSpec.MakeMeasureSpec(0, MeasureSpecMode.Unspecified);
                    tag.List.Measure(measureSpec, heightSpec);

                    var animator = SlideAnimator(0, tag.List.MeasuredHeight, tag.List);
                    animator.Start();
                }
                else
                {
                    tag.Item.Expanded = false;
                    // Collapse starts from the height measured in the last layout pass and shrinks
                    // to 0.
                    var fromHeight = tag.List.MeasuredHeight;
                    tag.Image.SetImageResource(Resource.Drawable.expand_arrow_down);
                    var animator = SlideAnimator(fromHeight, 0, tag.List);
                    animator.Start();
                    // Gone is applied only after the animation ends; setting it earlier would hide
                    // the list before the shrink could be seen.
                    animator.AnimationEnd += (IntentSender, arg) =>
                    {
                        tag.List.Visibility = ViewStates.Gone;
                    };
                }
            }

            /// <summary>
            /// Returns an unstarted animator that steps an int from start to end and writes each
            /// value into the list's layout height; e.g. 0 to 300 grows the list from collapsed to
            /// 300 px.
            /// </summary>
            private ValueAnimator SlideAnimator(int start, int end, NonScrollListView list)
            {
                ValueAnimator animator = ValueAnimator.OfInt(start, end);
                animator.Update += (object sender, ValueAnimator.AnimatorUpdateEventArgs e) =>
                {
                    // Update Height   
                    int value = (int)animator.AnimatedValue;

                    ViewGroup.LayoutParams layoutParams = list.LayoutParameters;
                    layoutParams.Height = value;
                    // Reassigning LayoutParameters makes the view request a new layout; changing
                    // the Height field alone would not redraw it.
                    list.LayoutParameters = layoutParams;
                };
                return animator;
            }

            /// <summary>
            /// Converts the tapped view's tag back to a Category and passes it to the activity's
            /// CategorySelected.
            /// </summary>
            void View_Click(object sender, EventArgs e)
            {
                var view = sender as View;
                var category = view.Tag.ToNetObject<Category>();
                activity.CategorySelected(category);
            }

            /// <summary>
            /// Converts the tapped view's tag back to a Product and passes it to GoToNextActivity.
            /// </summary>
            void Product_View_Click(object sender, EventArgs e)
            {
                var view = sender as View;
                var product = view.Tag.ToNetObject<Product>();

                activity.GoToNextActivity(product);
            }

            /// <summary>
            /// Java-side holder that can be stored in a view tag, grouping a CategoryItem with its
            /// arrow image and sublist.
            /// </summary>
            class T : Java.Lang.Object
            {
                public CategoryItem Item { get; set; }
                public ImageView Image { get; set; }
                public NonScrollListView List { get; set; }
            }

            /// <summary>
            /// Header tag read by Layout_Click: the category, its arrow image, its sublist and the
            /// products it holds.
            /// </summary>
            class T1 : Java.Lang.Object
            {
                public List<CatalogItem> Products { get; set; }
                public Category Item { get; set; }
                public ImageView Image { get; set; }
                public NonScrollListView List { get; set; }
            }
        }

        /// <summary>
        /// Renders one row per OrderDetail line under a product; the quantity button hands the line
        /// to the activity's EditButton_Click.
        /// </summary>
        class ListOdLineAdapter : BaseAdapter
        {
            CategoriesActivityNewCatalog activity;
            public List<OdLine> Source { get; set; }

            /// <summary>
            /// Replaces the list only; nothing here calls NotifyDataSetChanged.
            /// </summary>
            public void UpdateSource(List<OdLine> source)
            {
                Source = source;
            }

            public ListOdLineAdapter(CategoriesActivityNewCatalog context, List<OdLine> source)
            {
                activity = context;
                UpdateSource(source);
            }

            public override int Count
            {
                get { return Source.Count; }
            }

            public override int ViewTypeCount
            {
                get { return 2; }
            }

            public override Java.Lang.Object GetItem(int position)
            {
                return 0;
            }

            public override long GetItemId(int position)
            {
                return position;
            }

            public override View GetView(int position, View convertView, ViewGroup parent)
            {
                bool newView = convertView == null;
                OdLine line = Source[position];
                var view = (convertView ?? activity.LayoutInflater.Inflate(Resource.Layout.CategoryLineLayout, parent, false));
                LinearLayout layout = view.FindViewById<LinearLayout>(Resource.Id.headerLayout);
                layout.Visibility = ViewStates.Visible;
                TextView creditView = view.FindViewById<TextView>(Resource.Id.idCredit);
                TextView priceTv = view.FindViewById<TextView>(Resource.Id.idPriceTv);
                TextView lotTv = view.FindViewById<TextView>(Resource.Id.idlotTv);
                TextView uomTv = view.FindViewById<TextView>(Resource.Id.idUoMTv);
                LinearLayout weightLayout = view.FindViewById<LinearLayout>(Resource.Id.idweighLayout);
                TextView textView4 = view.FindViewById<TextView>(Resource.Id.idWeightEditText);
                Button button = view.FindViewById<Button>(Resource.Id.minusButton);

                // Price is blank for Load orders, otherwise it is shown as currency.
                priceTv.Text = activity.order.OrderType == OrderType.Load ? "" : activity.GetString(Resource.String.price) + line.Price.ToString("C");

                if (line.UoM != null)
                {
                    uomTv.Text = activity.GetString(Resource.String.uom) + line.UoM.Name;
                }
                else
                    uomTv.Visibility = ViewStates.Invisible;

                if (line.IsCredit)
                {
                    // Credit lines read credit plus damaged or saleable, drawn in orange (255,
                    // 140, 0); non-credit lines hide the label but keep its space.
                    creditView.Text = activity.GetString(Resource.String.credit) + (line.Damaged ? activity.GetString(Resource.String.damaged) : activity.GetString(Resource.String.saleable));
                    creditView.SetTextColor(new Android.Graphics.Color(255, 140, 0));
                }
                else
                {
                    creditView.Visibility = ViewStates.Invisible;
                }

                // Lot text appears only when the line has a lot number.
                if (string.IsNullOrEmpty(line.Lot))
                {
                    lotTv.Visibility = ViewStates.Invisible;
                }
                else
                {
                    lotTv.Text = activity.GetString(Resource.String.lot_) + line.Lot;
                }

                // Weight is quantity times unit weight and is shown only for presale orders of
                // products sold by weight; e.g. Qty 3 and Weight 2.5 gives 7.5, while Weight 0
                // falls back to 3.
                double weight = line.Qty * line.Product.Weight;
                if (activity.order.AsPresale && line.Product.SoldByWeight)
                {
                    weightLayout.Visibility = ViewStates.Visible;
                    if (line.Product.Weight == 0) //set weight to qty if weight is 0
                        weight = line.Qty;

                    textView4.Text = weight.ToString();
                }
                else
                {
                    weightLayout.Visibility = ViewStates.Gone;
                }

                // The button shows the quantity, or "+" when it is zero.
                if (line.Qty != 0)
                {
                    button.Text = line.Qty.ToString();
                }
                else
                {
                    button.Text = "+";
                }

                // EditButton_Click finds the line through this tag; the handler is removed before
                // being re-added so a recycled row keeps a single subscription.
                button.Tag = line;
                if (!newView)
                {
                    button.Click -= activity.EditButton_Click; //so we don't add the Click handler more than once
                }

                button.Click += activity.EditButton_Click;

                // Applied after the price text is set, so a hidden price stays hidden whatever
                // value was written.
                if (Config.HidePriceInTransaction)
                    priceTv.Visibility = ViewStates.Gone;

                return view;
            }

        }

        partial class ProductListAdapter : BaseAdapter
		{
			/// <summary>
			/// Binds the catalog items inside an expanded category with the same row layout and
			/// rules as SublistAdapter's product branch, wiring ImageClicked and ProdName_Click to
			/// the image and the name.
			/// </summary>
			protected CategoriesActivityNewCatalog activity;
			public List<CatalogItem> Source { get; set; }

			public ProductListAdapter(CategoriesActivityNewCatalog context, List<CatalogItem> source)
			{
				activity = context;
				Source = source;
			}

			public override int Count
			{
				get { return Source.Count; }
			}

			public override Java.Lang.Object GetItem(int position)
			{
				return Source[position].ToJavaObject();
			}

			public override long GetItemId(int position)
			{
				return position;
			}

			/// <summary>
			/// Binds one product row from a recycled or newly inflated CategoryLayout.
			/// </summary>
			public override View GetView(int position, View convertView, ViewGroup parent)
			{
				try
				{
					CatalogItem item = Source[position];

					bool newView = convertView == null;
					var view = (convertView ?? activity.LayoutInflater.Inflate(Resource.Layout.CategoryLayout, parent, false));

					LinearLayout layout = view.FindViewById<LinearLayout>(Resource.Id.layout1);
					layout.Visibility = ViewStates.Visible;

					ImageView image = view.FindViewById<ImageView>(Resource.Id.productImage);
					TextView nameTv = view.FindViewById<TextView>(Resource.Id.row_text2);
					TextView onHandTv = view.FindViewById<TextView>(Resource.Id.row_text3);
					TextView totalTv = view.FindViewById<TextView>(Resource.Id.textView3);
					LinearLayout avgSaleLayout = view.FindViewById<LinearLayout>(Resource.Id.avgSaleLayout);
					TextView avgSaleTv = view.FindViewById<TextView>(Resource.Id.avg_sale_tv);
					TextView textViewOnPO = view.FindViewById<TextView>(Resource.Id.textViewOnPO);
					Button addButton = view.FindViewById<Button>(Resource.Id.cat_add);
					TextView expectedTv = view.FindViewById<TextView>(Resource.Id.expectedPriceTv);
					TextView weightTv = view.FindViewById<TextView>(Resource.Id.weightTv);
					NonScrollListView listView = view.FindViewById<NonScrollListView>(Resource.Id.linesListView);

					// Same price and on-hand hiding flags as the mixed list, so both lists look
					// alike under one configuration.
					if (Config.HidePriceInTransaction)
					{
						totalTv.Visibility = ViewStates.Gone;
						expectedTv.Visibility = ViewStates.Gone;
						avgSaleTv.Visibility = ViewStates.Gone;
					}

					if (Config.HideProdOnHand)
					{
						onHandTv.Visibility = ViewStates.Invisible;
					}

					if (Config.AddInventoryOnPo)
					{
						textViewOnPO.Visibility = ViewStates.Visible;
						textViewOnPO.Text = "Incoming: " + item.Product.OnPO.ToString();
					}
					else
					{
						textViewOnPO.Visibility = ViewStates.Invisible;
					}
					// Set image
					try
					{
						// No image path, or a Load order, gives a transparent, hidden image so
						// recycled rows do not show stale pictures.
						string imagePath = ProductImage.GetProductImage(item.Product.ProductId);
						if (imagePath != null && activity.order.OrderType != OrderType.Load)
						{
							Uri uri = Uri.FromFile(new Java.IO.File(imagePath));

							image.SetImageURI(uri);
							image.Visibility = ViewStates.Visible;
						}
						else
						{
							image.SetImageResource(global::Android.Resource.Color.Transparent);
							image.Visibility = ViewStates.Gone;
						}
					}
					catch (Exception ex1)
					{
						Logger.CreateLog(ex1);
					}

					nameTv.Text = item.Product.Name;
					onHandTv.Text = activity.GetString(Resource.String.onhand) + activity.GetProdOnHand(item.Product, item.Line.UoM).ToString();

					// For Load orders, truck and warehouse stock are converted into the line's UoM
					// and rounded to Config.Round places, replacing the plain on-hand text.
					if (activity.order.OrderType == OrderType.Load)
					{
						double warehouse = item.Product.CurrentWarehouseInventory;
						double truckInventory = item.Product.CurrentInventory;
						if (item.Line.UoM != null)
						{
							warehouse = Math.Round(warehouse / item.Line.UoM.Conversion, Config.Round);
							truckInventory = Math.Round(truckInventory / item.Line.UoM.Conversion, Config.Round);
						}

						onHandTv.Text = "Truck OH: " + truckInventory.ToString();

						if (activity.order.OrderType != OrderType.Load || Config.HideWarehouseOHInLoad == false)
							onHandTv.Text += "   Warehouse OH: " + warehouse.ToString();
					}

					// Total and expected price are blanked for Load orders and otherwise formatted
					// as currency.
					totalTv.Text = activity.order.OrderType == OrderType.Load ? "" : activity.GetString(Resource.String.total) + activity.GetTotalForProduct(item.Product).ToString("C");

					if (Config.ShowAvgInCatalog)
					{
						avgSaleLayout.Visibility = ViewStates.Visible;
						avgSaleTv.Text = item.Line.AvgSale.ToString("C");
					}
					else
						avgSaleLayout.Visibility = ViewStates.Gone;

					if (item.Line.UoM != null)
					{
						weightTv.Visibility = ViewStates.Visible;
						weightTv.Text = activity.GetString(Resource.String.uom) + item.Line.UoM.Name;
					}
					else
						weightTv.Visibility = ViewStates.Gone;

					expectedTv.Text = activity.order.OrderType == OrderType.Load ? "" : activity.GetString(Resource.String.expected_price) + item.Line.ExpectedPrice.ToString("C");

					// Tags hold the OdLine for the add, image and name handlers.
					addButton.Tag = item.Line;
					image.Tag = item.Line;
					nameTv.Tag = item.Line;

					// Handlers are detached from recycled views before being re-attached, so each
					// tap fires once.
					if (!newView)
					{
						addButton.Click -= activity.AddButton_Click;
						image.Click -= ImageClicked;
						nameTv.Click -= ProdName_Click;
					}
					addButton.Click += activity.AddButton_Click;
					image.Click += ImageClicked;
					nameTv.Click += ProdName_Click;

					// Row highlight follows activity.position and is reset to white for every
					// other row.
					if (activity.position == position)
					{
						view.SetBackgroundColor(Config.BlueColor);
					}
					else
					{
						view.SetBackgroundColor(Android.Graphics.Color.White);
					}

					// The item's order lines are shown in a nested ListOdLineAdapter created on
					// every bind.
					listView.Adapter = new ListOdLineAdapter(activity, item.Values);

					return view;
				}
				catch (Exception ex)
				{
					return null;
				}
			}
		}
	}
}
