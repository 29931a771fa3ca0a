/*
 * Shows the products an order can contain as a scrollable catalog and lets the user add, change or
 * remove order quantities from it. OnCreate reads the order, category and search text from the
 * intent extras, PrepareList turns the product list into OdLine rows and attaches the order's
 * existing details to them, and Refresh wraps the output of Filter and Sort in a new adapter.
 * Config.UseElmetroAdvancedCatalog picks the row style: LinesAdapter keeps a list of details per
 * product, one per unit of measure, while AdvancedLinesAdapter ties each row to at most one
 * OrderDetail edited with plus and minus buttons. Every edit recalculates discounts, saves the
 * order and calls Refresh.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using CalbeRix;
using DrameTia;
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Graphics;

namespace SelfService
{
	[Activity(Label = "@string/products", MainLauncher = false, LaunchMode = Android.Content.PM.LaunchMode.SingleTop)]
	[IntentFilter(new[] { "elmetro.SelfServiceCatalogActivity" }, Categories = new[] { "android.intent.category.DEFAULT" })]
	public class SelfServiceCatalogActivity : ElmetroActivity
	{
		// Text typed into the search view; PrepareList and Filter both keep only products whose
		// name contains it, ignoring case.
		private string searchCriteria = "";
		// Full row set built by PrepareList; Filter narrows a copy of it, so changing filters or
		// sort does not rebuild it.
		private List<OdLine> lines = new List<OdLine>();

		private TextView clientName;
		private TextView categoryName;
		private ListView listview;
		private SearchView searchview;
		private TextView filter;
		private TextView sortBy;
		// Index into the current adapter's Source of the row drawn highlighted; -1 means no row is
		// highlighted.
		private int position = -1;

		// Extra keys read in OnCreate and written into the saved ActivityState in OnStart, so a
		// restored activity gets the same order, category and search.
		public const string orderIdIntent = "orderIdIntent";
		public const string categoryIdIntent = "categoryIdIntent";
		public const string searchIntent = "searchIntent";

		Order order;
		Category category;
		// Bit mask of FilterCatalogBy values; 0 means no filter is applied.
		int currentFilter;
		LinesAdapter adapter;
		// Search text passed in through the intent; it is cleared as soon as the user types in the
		// search view, so only one of the two searches drives PrepareList from then on.
		string fromSearch = "";

		// Simple catalog adapter: each row shows one product and, under it, a nested list of the
		// order details already made for that product.
		protected class LinesAdapter : BaseAdapter
		{
			protected SelfServiceCatalogActivity activity;

			public List<OdLine> Source { get; set; }

			public LinesAdapter(SelfServiceCatalogActivity context, List<OdLine> list)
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
				// Returns null rather than wrapping the OdLine; the code in this file reads rows
				// from Source directly.
				return null;
			}

			public override long GetItemId(int position)
			{
				return position;
			}

			public override Android.Views.View GetView(int position, Android.Views.View convertView, Android.Views.ViewGroup parent)
			{
				// A recycled view already has its click handlers, so this flag is used below to
				// attach them only once per inflated view.
				bool convertViewWasNull = convertView == null;
				var view = convertView ?? activity.LayoutInflater.Inflate(Resource.Layout.selfserviceproductcell, parent, false);

				var line = Source[position];
				var nameLabel = view.FindViewById<TextView>(Resource.Id.productName);
				var imageLabel = view.FindViewById<ImageView>(Resource.Id.image);
				var uomLabel = view.FindViewById<TextView>(Resource.Id.uomName);
				var priceLabel = view.FindViewById<TextView>(Resource.Id.priceLabel);
				var inStockLabel = view.FindViewById<TextView>(Resource.Id.inStock);
				var qtyPanel = view.FindViewById<LinearLayout>(Resource.Id.qtyPanel);
				var qtyButton = view.FindViewById<Button>(Resource.Id.qtyButton);
				var lines = view.FindViewById<CalbeRix.NonScrollListView>(Resource.Id.lines);

				// Hiding uses Invisible rather than Gone, so the label keeps its space and the
				// cell layout stays the same.
				if (Config.HidePriceInSelfService)
					priceLabel.Visibility = Android.Views.ViewStates.Invisible;

				if (Config.HideOHinSelfService)
					inStockLabel.Visibility = Android.Views.ViewStates.Invisible;

				nameLabel.Text = line.Product.Name;

				if (line.UoM != null)
				{
					uomLabel.Visibility = Android.Views.ViewStates.Visible;
					uomLabel.Text = "Unit of Measure: " + line.UoM.Name;
				}
				else
					uomLabel.Visibility = Android.Views.ViewStates.Invisible;

				// "C" formats with the current culture's currency symbol and decimals.
				priceLabel.Text = line.Price.ToString("C");

				if (line.Product.CurrentWarehouseInventory > 0)
				{
					inStockLabel.Text = "In Stock";
					inStockLabel.SetTextColor(activity.Resources.GetColor(Resource.Color.AndroidWhite));
				}
				else
				{
					inStockLabel.Text = "Out of Stock";
					inStockLabel.SetTextColor(activity.Resources.GetColor(Resource.Color.product_not_in_stock));
				}

				// Any failure loading the image is logged and the row is still returned, so one
				// bad file does not break the list.
				try
				{
					var image = ProductImage.GetProductImage(line.Product.ProductId);
					if (image != null)
					{
						var uri = Android.Net.Uri.FromFile(new Java.IO.File(image));
						imageLabel.SetImageURI(uri);
					}
					else
					{
						imageLabel.SetImageResource(Resource.Drawable.noimageavailable);
					}
				}
				catch (Exception e)
				{
					Logger.CreateLog(e);
				}

				// The nested list gets a fresh DetailsLineAdapter on every bind so it always
				// reflects the current line's details.
				if (line.Details.Count == 0)
					qtyPanel.Visibility = Android.Views.ViewStates.Gone;
				else {
					qtyPanel.Visibility = Android.Views.ViewStates.Visible;
					lines.Adapter = new DetailsLineAdapter(activity, line);
				}
                // Tags are reset on every bind, recycled or not, so the handlers attached once
                // below always read the line now shown in this view.
                imageLabel.Tag = line;
				qtyButton.Tag = line;
				if (convertViewWasNull)
				{
					imageLabel.Click += ProductImage_Click;
					qtyButton.Click += QtyButton_Click;
				}
				// position is set by SetCurrentFocus when a row is edited, so the last edited
				// product stays highlighted after the list is rebuilt.
				if (activity.position == position)
					view.SetBackgroundColor(Config.BlueColor);
				else
					view.SetBackgroundColor(Color.White);

				return view;
			}

			/// <summary>
			/// Opens an "Add Item" dialog for the tapped product with a quantity (default 1), an
			/// optional unit-of-measure picker and a comment.
			/// </summary>
			void QtyButton_Click(object sender, EventArgs e)
			{
				var line = (sender as TextView).Tag as OdLine;
				AlertDialog.Builder alert = new AlertDialog.Builder(activity);
				alert.SetTitle("Add Item");
				LayoutInflater inflater = LayoutInflater.From(activity);
				View view = inflater.Inflate(Resource.Layout.SelfServicePlusMinusButtons, null);
				var editText = view.FindViewById<EditText>(Resource.Id.editText);
				editText.Text = "1";

				var uomButton = view.FindViewById<Button>(Resource.Id.uomButton);
				var uomLayout = view.FindViewById<LinearLayout>(Resource.Id.uomLayout);

				// The button's tag carries the chosen unit and the list to pick from, so
				// UomView_Click can change the selection and the OK handler can read it back.
				if (line.Product.UnitOfMeasures.Count == 0)
				{
					uomLayout.Visibility = Android.Views.ViewStates.Gone;
					uomButton.Tag = new T();
				}
				else
				{
					uomLayout.Visibility = Android.Views.ViewStates.Visible;
					uomButton.Text = line.UoM != null ? line.UoM.Name : string.Empty;
					uomButton.Tag = new T { SelectedUoM = line.UoM, List = line.Product.UnitOfMeasures };

					// The view is inflated fresh for each dialog, so this handler is never
					// attached twice to the same button.
					uomButton.Click += UomView_Click;
				}

				var comment = view.FindViewById<EditText>(Resource.Id.comment);

				editText.SetSelectAllOnFocus(true);
				editText.RequestFocus();
				alert.SetView(view);

				alert.SetPositiveButton(activity.GetString(Resource.String.ok), (sender1, e1) =>
				{
					// Text that does not parse leaves count at 0, and 0 closes the dialog without
					// changing the order.
					float count = 0;
					float.TryParse(editText.Text, out count);
					if (count == 0)
						return;

					var uom = (uomButton.Tag as T).SelectedUoM;
					// A missing unit is treated as id 0 on both sides of the lookup below, so
					// unit-less details match each other.
					var uomId = uom != null ? uom.Id : 0;

					// Adding the same product in a unit it already has increases that detail's
					// quantity instead of creating a second one.
					var detail = line.Details.FirstOrDefault(x => (x.UnitOfMeasure != null ? x.UnitOfMeasure.Id : 0) == uomId);

					if (detail == null)
					{
						detail = new OrderDetail(line.Product, 0, activity.order);

						activity.order.AddDetail(detail);

						// line.Price is for line.UoM; dividing by its conversion gives the
						// base-unit price and multiplying by the chosen unit's conversion gives
						// that unit's price. Example: price 24 for a unit with conversion 12 gives
						// 2 per base unit, and a chosen unit with conversion 6 gives 12.
						var p = line.Price;
						var p1 = line.ExpectedPrice;

						if (line.UoM != null)
						{
							p = p / line.UoM.Conversion;
							p1 = p1 / line.UoM.Conversion;
						}

						if (uom != null)
						{
							p = p * uom.Conversion;
							p1 = p1 * uom.Conversion;
						}

						detail.Price = p;
						detail.ExpectedPrice = p1;

						detail.UnitOfMeasure = uom;

						// The comment is stored only when the detail is created; adding to an
						// existing detail keeps its old comment.
						detail.Comments = comment.Text;

						line.Details.Add(detail);
					}
					
					detail.Qty = detail.Qty + count;

					// Discounts are recalculated before saving so the stored order matches the new
					// quantities.
					activity.order.RecalculateDiscounts();
					activity.order.Save();

                    NotifyDataSetChanged();
					// Refresh replaces the list adapter, which redraws all rows including the
					// highlighted one.
					activity.Refresh();
				});
				alert.SetNegativeButton(activity.GetString(Resource.String.cancel), (sender1, e1) =>
				 {
					 return;
				 });
				alert.SetCancelable(false);
				var dialog = alert.Create();

				dialog.Show();
				dialog.Window.SetSoftInputMode(Android.Views.SoftInput.StateVisible | Android.Views.SoftInput.AdjustResize);
				// Records the row to highlight once the list is rebuilt after OK.
				activity.SetCurrentFocus(line.Product);
			}

			/// <summary>
			/// Shows the product's units as a pick list and stores the chosen one in the button's
			/// tag and text; dismissing with no pick (-1) keeps the old choice.
			/// </summary>
			private void UomView_Click(object sender, EventArgs e)
			{

				var uomButton = sender as Button;
				T tag = (uomButton.Tag as T);
				AlertDialog.Builder alertUom = new AlertDialog.Builder(activity);
				alertUom.SetTitle(activity.GetString(Resource.String.chooseuom));
				alertUom.SetItems(tag.List.Select(x => x.Name).ToArray(),
					(s1, e1) =>
					{
						if (e1.Which != -1)
						{
							var selectedUom = tag.List[e1.Which];

							tag.SelectedUoM = selectedUom;
							uomButton.Text = selectedUom.Name;
						}
					});
				alertUom.SetCancelable(false);

				AlertDialog alert2 = alertUom.Create();
				alert2.Show();
			}

			/// <summary>
			/// Opens the product image screen for the row whose image was tapped, passing its
			/// product id.
			/// </summary>
			void ProductImage_Click(object sender, EventArgs e)
			{
				OdLine line = (sender as ImageView).Tag as OdLine;
				var imageView = sender as ImageView;
				if (imageView != null)
					line = imageView.Tag as OdLine;

				activity.RecordGAEvent("ViewImage button");

				// The managed Intent wrapper is disposed once StartActivity has been called with
				// it.
				using (var intent = new Intent(activity, typeof(ProductImageActivity)))
				{
					intent.PutExtra("productId", line.Product.ProductId);
					activity.StartActivity(intent);
				}
			}

			/// <summary>
			/// Java object so it can be stored in a View's Tag; holds the unit chosen in the add
			/// dialog and the units to choose from.
			/// </summary>
			private class T : Java.Lang.Object
			{
				public UnitOfMeasure SelectedUoM { get; set; }

				public List<UnitOfMeasure> List { get; set; }
			}

			/// <summary>
			/// Binds the details of one OdLine, one row per unit of measure, each with its own
			/// quantity button.
			/// </summary>
			protected class DetailsLineAdapter : BaseAdapter
			{
				protected SelfServiceCatalogActivity activity;

				public OdLine Line { get; set; }
				protected List<OrderDetail> Source { get; set; }

				public DetailsLineAdapter(SelfServiceCatalogActivity context, OdLine line)
				{
					activity = context;

					Line = line;
					Source = line.Details;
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

				public override Android.Views.View GetView(int position, Android.Views.View convertView, Android.Views.ViewGroup parent)
				{
					bool convertViewWasNull = convertView == null;
					var view = convertView ?? activity.LayoutInflater.Inflate(Resource.Layout.selfserviceproductdetailcell, parent, false);

					var line = Source[position];
					var uomLabel = view.FindViewById<TextView>(Resource.Id.uomName);
					var priceLabel = view.FindViewById<TextView>(Resource.Id.priceLabel);
					var qtyButton = view.FindViewById<Button>(Resource.Id.qtyButton);

					if (line.UnitOfMeasure != null)
					{
						uomLabel.Visibility = Android.Views.ViewStates.Visible;
						uomLabel.Text = activity.GetString(Resource.String.uom) + line.UnitOfMeasure.Name;

						bool valueSetted;
						// The price shown is recomputed for this unit rather than read from the
						// detail's stored Price.
						var price = Product.GetPriceForProduct(line.Product, activity.order, out valueSetted, false, false, line.UnitOfMeasure); 
						priceLabel.Visibility = Android.Views.ViewStates.Visible;
						priceLabel.Text = activity.GetString(Resource.String.price) + price.ToString("C");
					}
					else
					{
						uomLabel.Visibility = Android.Views.ViewStates.Invisible;
						priceLabel.Visibility = Android.Views.ViewStates.Invisible;
					}

					qtyButton.Text = line.Qty.ToString();
					qtyButton.Tag = line;

					// Same once-per-inflated-view rule as in LinesAdapter.GetView, so recycled
					// cells do not stack handlers.
					if (convertViewWasNull)
					{
						qtyButton.Click += QtyButton_Click1;
					}

					return view;
				}

				/// <summary>
				/// Lets the user type a new absolute quantity for one detail; 0 or unparseable text
				/// asks to delete it.
				/// </summary>
				void QtyButton_Click1(object sender, EventArgs e)
				{
					var line = (sender as TextView).Tag as OrderDetail;
					AlertDialog.Builder alert = new AlertDialog.Builder(activity);
					alert.SetTitle("Edit Qty");
					LayoutInflater inflater = LayoutInflater.From(activity);
					View view = inflater.Inflate(Resource.Layout.editTextLayout, null);
					var editText = view.FindViewById<EditText>(Resource.Id.claimTxt);
					editText.Text = line.Qty.ToString();

					editText.SetSelectAllOnFocus(true);
					editText.RequestFocus();
					alert.SetView(view);

					alert.SetPositiveButton(activity.GetString(Resource.String.ok), (sender1, e1) =>
					{
						float count = 0;
						float.TryParse(editText.Text, out count);
						if (count == 0)
						{
							activity.DisplayDialog(activity.GetString(Resource.String.question), "Are you sure you want to delete this item?", false, activity.GetString(Resource.String.yes), activity.GetString(Resource.String.no), (b, c) =>
							{
								// The detail is removed both from the line's list and from the
								// order, so neither the row nor the saved order keeps it.
								Line.Details.Remove(line);
								activity.order.Details.Remove(line);
								activity.order.RecalculateDiscounts();
								activity.order.Save();
						  
                                NotifyDataSetChanged();
								activity.Refresh();
							}, (b, c) =>
							{
								return;
							});
							// Returns right away so the quantity is not set to 0 while the delete
							// confirmation is still open.
							return;
						}

						// Replaces the quantity; unlike the add dialog, this does not add to the
						// old value.
						line.Qty = count;

						activity.order.RecalculateDiscounts();
						activity.order.Save();

                        NotifyDataSetChanged();
						activity.Refresh();
					});
					alert.SetNegativeButton(activity.GetString(Resource.String.cancel), (sender1, e1) =>
					{
						return;
					});
					alert.SetCancelable(false);

					var dialog = alert.Create();

					dialog.Show();
					dialog.Window.SetSoftInputMode(Android.Views.SoftInput.StateVisible | Android.Views.SoftInput.AdjustResize);
					activity.SetCurrentFocus(line.Product);
				}
			}
		}

		// Catalog adapter used when Config.UseElmetroAdvancedCatalog is set: each row holds at
		// most one OrderDetail in line.OrderDetail and mirrors its quantity in line.Qty.
		protected class AdvancedLinesAdapter : LinesAdapter
		{
			public AdvancedLinesAdapter(SelfServiceCatalogActivity activity, List<OdLine> list) : base(activity, list)
			{
			}

			public override Android.Views.View GetView(int position, Android.Views.View convertView, Android.Views.ViewGroup parent)
			{
				bool convertViewWasNull = convertView == null;
				var view = convertView ?? activity.LayoutInflater.Inflate(Resource.Layout.selfserviceadvcatalogcell, parent, false);

				var line = Source[position];
				var nameLabel = view.FindViewById<TextView>(Resource.Id.productName);
				var imageLabel = view.FindViewById<ImageView>(Resource.Id.image);
				var uomLabel = view.FindViewById<TextView>(Resource.Id.uomName);
				var priceLabel = view.FindViewById<TextView>(Resource.Id.priceLabel);
				var inStockLabel = view.FindViewById<TextView>(Resource.Id.inStock);
				var minusBtn = view.FindViewById<Button>(Resource.Id.minusbtn);
				var plusBtn = view.FindViewById<Button>(Resource.Id.plusbtn);
				var qtyText = view.FindViewById<TextView>(Resource.Id.qty);

				if (Config.HidePriceInSelfService)
					priceLabel.Visibility = Android.Views.ViewStates.Invisible;

				if (Config.HideOHinSelfService)
					inStockLabel.Visibility = Android.Views.ViewStates.Invisible;

				nameLabel.Text = line.Product.Name;

				if (line.UoM != null)
				{
					uomLabel.Visibility = Android.Views.ViewStates.Visible;
					uomLabel.Text = "Unit of Measure: " + line.UoM.Name;
				}
				else
					uomLabel.Visibility = Android.Views.ViewStates.Invisible;

				priceLabel.Text = line.Price.ToString("C");

				if (line.Product.CurrentWarehouseInventory > 0)
				{
					inStockLabel.Text = "In Stock";
					inStockLabel.SetTextColor(activity.Resources.GetColor(Resource.Color.AndroidWhite));
				}
				else
				{
					inStockLabel.Text = "Out of Stock";
					inStockLabel.SetTextColor(activity.Resources.GetColor(Resource.Color.product_not_in_stock));
				}

				// line.Qty is kept equal to line.OrderDetail.Qty by every handler below, and is 0
				// when there is no detail.
				qtyText.Text = line.Qty.ToString();

                try
                {
					var image = ProductImage.GetProductImage(line.Product.ProductId);
					if (image != null)
					{
						var uri = Android.Net.Uri.FromFile(new Java.IO.File(image));
						imageLabel.SetImageURI(uri);
					}
					else
					{
						imageLabel.SetImageResource(Resource.Drawable.noimageavailable);
					}
				}
				catch (Exception e)
				{
					Logger.CreateLog(e);
				}

				plusBtn.Tag = line;
				minusBtn.Tag = line;
				imageLabel.Tag = line;
				qtyText.Tag = line;

				// Handlers are attached only when the view was inflated here, since the tags set
				// above already point recycled views at the current line.
				if (convertViewWasNull)
				{
					plusBtn.Click += PlusButton_Click;
					minusBtn.Click += MinusButton_Click;
					imageLabel.Click += ProductImage_Click;
					qtyText.Click += Qty_Click;
				}

				if (activity.position == position)
					view.SetBackgroundColor(Config.BlueColor);
				else
					view.SetBackgroundColor(Color.White);

				return view;
			}

			/// <summary>
			/// Sets the row's quantity to a typed value, creating the OrderDetail if needed; 0 or
			/// unparseable text asks to remove it.
			/// </summary>
			void Qty_Click(object sender, EventArgs e)
			{
				var line = (sender as TextView).Tag as OdLine;
				AlertDialog.Builder alert = new AlertDialog.Builder(activity);
				alert.SetTitle("Edit Qty");
				LayoutInflater inflater = LayoutInflater.From(activity);
				View view = inflater.Inflate(Resource.Layout.editTextLayout, null);
				var editText = view.FindViewById<EditText>(Resource.Id.claimTxt);
				editText.Text = line.Qty.ToString();

				editText.SetSelectAllOnFocus(true);
				editText.RequestFocus();
				alert.SetView(view);

				alert.SetPositiveButton(activity.GetString(Resource.String.ok), (sender1, e1) =>
				{
					float count = 0;
					float.TryParse(editText.Text, out count);
					if (count == 0)
					{
						activity.DisplayDialog(activity.GetString(Resource.String.question), "Are you sure you want to delete this item?", false, activity.GetString(Resource.String.yes), activity.GetString(Resource.String.no), (b, c) =>
						{
							// Removing clears the detail from the order, drops the link and resets
							// Qty, so the row goes back to "not in order".
							activity.order.Details.Remove(line.OrderDetail);
							line.OrderDetail = null;
							line.Qty = 0;

							activity.order.RecalculateDiscounts();
							activity.order.Save();

                            NotifyDataSetChanged();
							activity.Refresh();
						}, (b, c) =>
						{
							return;
						});
						return;
					}

					// A new detail takes the row's current price, expected price and unit, which
					// PrepareList already scaled to that unit.
					if (line.OrderDetail == null)
					{
						line.OrderDetail = new OrderDetail(line.Product, 0, activity.order);
						activity.order.AddDetail(line.OrderDetail);
						line.OrderDetail.Price = line.Price;
						line.OrderDetail.ExpectedPrice = line.ExpectedPrice;
						line.OrderDetail.UnitOfMeasure = line.UoM;
					}

					// Qty is copied back from the detail so both stay equal.
					line.OrderDetail.Qty = count;
					line.Qty = line.OrderDetail.Qty;
					activity.order.RecalculateDiscounts();
					activity.order.Save();

                    NotifyDataSetChanged();
					activity.Refresh();
				});
				alert.SetNegativeButton(activity.GetString(Resource.String.cancel), (sender1, e1) =>
				{
					return;
				});
				alert.SetCancelable(false);

				var dialog = alert.Create();

				dialog.Show();
				dialog.Window.SetSoftInputMode(Android.Views.SoftInput.StateVisible | Android.Views.SoftInput.AdjustResize);
				activity.SetCurrentFocus(line.Product);
			}

			void ProductImage_Click(object sender, EventArgs e)
			{
				OdLine line = (sender as ImageView).Tag as OdLine;
				var imageView = sender as ImageView;
				if (imageView != null)
					line = imageView.Tag as OdLine;

				activity.RecordGAEvent("ViewImage button");

				using (var intent = new Intent(activity, typeof(ProductImageActivity)))
				{
					intent.PutExtra("productId", line.Product.ProductId);
					activity.StartActivity(intent);
				}
			}

			/// <summary>
			/// Lowers the row's quantity by one; at 0 nothing changes, and reaching 0 removes the
			/// detail from the order.
			/// </summary>
			void MinusButton_Click(object sender, EventArgs e)
			{
				OdLine line = (sender as Button).Tag as OdLine;

				// Focus is recorded before the early return, so even a no-op tap highlights the
				// row.
				activity.SetCurrentFocus(line.Product);

				if (line.Qty == 0)
					return;

				line.OrderDetail.Qty--;
				line.Qty = line.OrderDetail.Qty;

				// Example: a quantity of 1 becomes 0 here, so the detail is removed and
				// line.OrderDetail is cleared.
				if (line.Qty == 0)
				{
					activity.order.Details.Remove(line.OrderDetail);
					line.OrderDetail = null;
				}

				activity.order.RecalculateDiscounts();
				activity.order.Save();

                NotifyDataSetChanged();
				activity.Refresh();
			}

			/// <summary>
			/// Raises the row's quantity by one, creating the OrderDetail on the first tap with the
			/// row's price and unit.
			/// </summary>
			void PlusButton_Click(object sender, EventArgs e)
			{
				OdLine line = (sender as Button).Tag as OdLine;

				activity.SetCurrentFocus(line.Product);

				if (line.OrderDetail == null)
				{
					line.OrderDetail = new OrderDetail(line.Product, 0, activity.order);
					activity.order.AddDetail(line.OrderDetail);
					line.OrderDetail.Price = line.Price;
					line.OrderDetail.ExpectedPrice = line.ExpectedPrice;
					line.OrderDetail.UnitOfMeasure = line.UoM;
				}

				line.OrderDetail.Qty++;
				line.Qty = line.OrderDetail.Qty;

				activity.order.RecalculateDiscounts();
				activity.order.Save();

                NotifyDataSetChanged();
				activity.Refresh();
			}
		}

		// Setup order matters: the views must exist before the labels are filled, and PrepareList
		// must build lines before Refresh reads them.
		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);

			InitializeActivity();

			int orderId = 0;

			if (Intent.Extras != null && Intent.Extras.Get(orderIdIntent) != null)
			{
				// Extras are read through ToString and Convert, so both numeric and string extras
				// are accepted.
				orderId = Convert.ToInt32(Intent.Extras.Get(orderIdIntent).ToString());
			}

			int c = 0;

			if (Intent.Extras != null && Intent.Extras.Get(categoryIdIntent) != null)
			{
				c = Convert.ToInt32(Intent.Extras.Get(categoryIdIntent).ToString());
			}

			fromSearch = "";
			if (Intent.Extras != null && Intent.Extras.Get(searchIntent) != null)
			{
				fromSearch = Intent.Extras.Get(searchIntent).ToString();
			}

			order = Order.Orders.FirstOrDefault(x => x.OrderId == orderId);
			// With no category extra, c stays 0 and PrepareList passes 0 as the category id when
			// category is null.
			category = Category.Find(c);

			clientName.Text = order.Client.ClientName;
			categoryName.Text = category != null ? category.Name : "";

			PrepareList();

			Refresh();
		}

		// Inflates the layout, caches the views and hooks search, filter and sort events; it must
		// run before any field it sets is used.
		void InitializeActivity()
		{
			SetContentView(Resource.Layout.SelfService_SelfServiceCatalog);

			clientName = FindViewById<TextView>(Resource.Id.clientName);
			categoryName = FindViewById<TextView>(Resource.Id.categoryName);
			listview = FindViewById<ListView>(Resource.Id.listview);
			searchview = FindViewById<SearchView>(Resource.Id.searchview);
			filter = FindViewById<TextView>(Resource.Id.filter);
			sortBy = FindViewById<TextView>(Resource.Id.sortBy);

			// Starts as an icon and expands when tapped.
			searchview.SetIconifiedByDefault(true);
			searchview.QueryTextChange += SearchBar_QueryTextChange;
			filter.Click += Filter_Click;
			sortBy.Click += SortBy_Click;
		}

		// Stores the order, category and search for this activity type once; an existing state is
		// left as is.
		protected override void OnStart()
		{
			base.OnStart();

			var state = ActivityState.GetState(GetType().FullName);
			if (state == null)
			{
				state = new ActivityState();
				state.ActivityType = GetType().FullName;
				// order is set in OnCreate, which runs before OnStart.
				state.State[orderIdIntent] = order.OrderId.ToString();

				if (category != null)
					state.State[categoryIdIntent] = category.CategoryId.ToString();

				state.State[searchIntent] = fromSearch;

				ActivityState.AddState(state);
			}
		}

		protected override void OnResume()
		{
			base.OnResume();

			LoadNextActivity();
		}

		// Builds a new adapter over the filtered and sorted rows instead of updating the old one,
		// so every call reflects the current filter, sort and search.
		void Refresh()
		{
			if (Config.UseElmetroAdvancedCatalog)
				adapter = new AdvancedLinesAdapter(this, Filter());
			else
				adapter = new LinesAdapter(this, Filter());

			listview.Adapter = adapter;
		}

		// Rebuilds lines from scratch: one row per product for the order and category, priced and
		// matched to the client's history, then joined with the order's existing details, narrowed
		// by search and sorted.
		private void PrepareList()
		{
			lines = new List<OdLine>();

			var productsList = Product.GetProductListForOrder(order, false, category != null ? category.CategoryId : 0);

			// The client's history dictionary is loaded once and cached on the client, so later
			// rebuilds reuse it.
			if (order.Client.ClientProductHistory == null)
				order.Client.ClientProductHistory = InvoiceDetail.GetProductHistoryDictionary(order.Client, false);

			Dictionary<Product, List<InvoiceDetail>> historyDict = order.Client.ClientProductHistory;

			foreach (var p in productsList)
			{
				// ExpectedPrice starts as the regular product price; History starts empty so the
				// filters can read its Count for products never bought.
				var line = new OdLine
				{
					Product = p,
					ExpectedPrice = Product.GetPriceForProduct(p, order, false, false, true),
					IsHeader = true,
					History = new List<InvoiceDetail>()
				};
				// Keys are matched by ProductId, not by reference, so a different Product object
				// for the same id still finds its history.
				var key = historyDict.Keys.FirstOrDefault(x => x.ProductId == p.ProductId);

				if (key != null)
					line.History = historyDict[key].OrderByDescending(x => x.Date).ToList();

				double offerPrice = 0;

				// A client special price, when present, replaces the displayed price; the expected
				// price is still kept beside it.
				if (Offer.ProductHasSpecialPriceForClient(p, order.Client, out offerPrice, null))
				{
                    line.Price = offerPrice;
					line.IsPriceFromSpecial = true;
				}
				else
				{
                    line.Price = line.ExpectedPrice;
					line.IsPriceFromSpecial = false;
				}

				// Prices above are per base unit; multiplying by the default unit's conversion
				// gives the unit price. Example: base price 2 with a default unit of conversion 12
				// shows 24.
				line.UoM = p.UnitOfMeasures.FirstOrDefault(x => x.IsDefault);

				if (line.UoM != null)
				{
					line.ExpectedPrice *= line.UoM.Conversion;
					line.Price *= line.UoM.Conversion;
				}

				lines.Add(line);
			}

			//Marry
			foreach (OrderDetail item in order.Details)
			{
				// Joins existing order details to rows by product id; products not in the list
				// leave their details unshown here.
				OdLine line = lines.FirstOrDefault(x => x.Product.ProductId == item.Product.ProductId);

				if (line != null)
				{
					// In advanced mode the row takes the detail's price, unit and quantity; a
					// later detail for the same product replaces an earlier one.
					if (Config.UseElmetroAdvancedCatalog)
					{
						line.OrderDetail = item;
						line.Price = item.Price;
						line.ExpectedPrice = item.ExpectedPrice;
						line.UoM = item.UnitOfMeasure;
						line.Qty = item.Qty;

						double offerPrice = 0;
						if (Offer.ProductHasSpecialPriceForClient(line.Product, order.Client, out offerPrice, item.UnitOfMeasure))
						{
							// The row counts as special-priced only if the detail's stored price
							// still equals the current offer price for that unit.
							line.IsPriceFromSpecial = item.Price == offerPrice;
						}	
						else
						{
							line.IsPriceFromSpecial = false;
						}
					}
					else
						line.Details.Add(item);
				}
			}

			//search
			if (!string.IsNullOrEmpty(fromSearch))
			{
				// Both searches compare lowercase invariant text, so matching ignores case.
				lines = lines.Where(x => x.Product.Name.ToLowerInvariant().Contains(fromSearch.ToLowerInvariant())).ToList();
			}

			if (!string.IsNullOrEmpty(searchCriteria))
			{
				lines = lines.Where(x => x.Product.Name.ToLowerInvariant().Contains(searchCriteria.ToLowerInvariant())).ToList();
			}

			lines = SortDetails.SortedDetails(lines, true).ToList();
		}

		// Typing replaces the intent search with the typed text and rebuilds the rows, which also
		// refreshes prices and joined details.
		void SearchBar_QueryTextChange(object sender, SearchView.QueryTextChangeEventArgs e)
		{
			fromSearch = "";
			searchCriteria = e.NewText;
			PrepareList();
			Refresh();
		}

		// Flag values are distinct powers of two, so any combination fits in currentFilter and
		// each one is tested with a bitwise AND.
		private enum FilterCatalogBy
		{
			In_Stock = 2,
			Not_In_Order = 4,
			In_Order = 8,
			Previously_Ordered = 16,
			Never_Ordered = 32,
			In_Offer = 64,
		}

		// Shows a checkbox dialog prefilled from currentFilter; only the Filter button writes the
		// new mask, so Clear followed by Cancel keeps the old filter.
		void Filter_Click(object sender, EventArgs e)
		{
			AlertDialog.Builder alert = new AlertDialog.Builder(this);
			LayoutInflater inflater = LayoutInflater.From(this);
			View view = inflater.Inflate(Resource.Layout.selfservicefilterdialog, null);
			var clear = view.FindViewById<Button>(Resource.Id.clear);
			var inStock = view.FindViewById<CheckBox>(Resource.Id.inStock);
			var notInOrder = view.FindViewById<CheckBox>(Resource.Id.notInOrder);
			var inOrder = view.FindViewById<CheckBox>(Resource.Id.inOrder);
			var prevOrdered = view.FindViewById<CheckBox>(Resource.Id.prevOrdered);
			var neverOrdered = view.FindViewById<CheckBox>(Resource.Id.neverOrdered);
			var inOffer = view.FindViewById<CheckBox>(Resource.Id.inOffer);

			// When stock on hand is hidden the in-stock box is hidden too, but a bit already set
			// in currentFilter still shows as checked and is kept when Filter is pressed.
			if (Config.HideOHinSelfService)
				inStock.Visibility = Android.Views.ViewStates.Gone;

			clear.Click += (b, c) =>
			{
				inStock.Checked = false;
				notInOrder.Checked = false;
				inOrder.Checked = false;
				prevOrdered.Checked = false;
				neverOrdered.Checked = false;
				inOffer.Checked = false;
			};

			inStock.Checked = (currentFilter & (int)FilterCatalogBy.In_Stock) > 0;
			notInOrder.Checked = (currentFilter & (int)FilterCatalogBy.Not_In_Order) > 0;
			inOrder.Checked = (currentFilter & (int)FilterCatalogBy.In_Order) > 0;
			prevOrdered.Checked = (currentFilter & (int)FilterCatalogBy.Previously_Ordered) > 0;
			neverOrdered.Checked = (currentFilter & (int)FilterCatalogBy.Never_Ordered) > 0;
			inOffer.Checked = (currentFilter & (int)FilterCatalogBy.In_Offer) > 0;

			alert.SetView(view);

			alert.SetPositiveButton("Filter", (sender1, e1) =>
			{
				// The mask is rebuilt from the boxes, e.g. In Stock and In Offer give 2 + 64 = 66.
				currentFilter = 0;

				if (inStock.Checked)
					currentFilter += (int)FilterCatalogBy.In_Stock;

				if (notInOrder.Checked)
					currentFilter += (int)FilterCatalogBy.Not_In_Order;

				if (inOrder.Checked)
					currentFilter += (int)FilterCatalogBy.In_Order;

				if (prevOrdered.Checked)
					currentFilter += (int)FilterCatalogBy.Previously_Ordered;

				if (neverOrdered.Checked)
					currentFilter += (int)FilterCatalogBy.Never_Ordered;

				if (inOffer.Checked)
					currentFilter += (int)FilterCatalogBy.In_Offer;

				// Refresh reapplies the filters to the existing lines without calling PrepareList.
				Refresh();
			});

			alert.SetNegativeButton(GetString(Resource.String.cancel), (b, c) => { });
			alert.SetCancelable(false);

			var dialog = alert.Create();
			dialog.Show();
			dialog.Window.SetSoftInputMode(Android.Views.SoftInput.StateVisible | Android.Views.SoftInput.AdjustResize);
		}

		// Applies each checked flag in turn to a copy of lines, so flags combine as AND; checking
		// both In Order and Not In Order, or Previously and Never Ordered, yields an empty list.
		List<OdLine> Filter()
		{
			var source = lines;

			//in stock
			if ((currentFilter & (int)FilterCatalogBy.In_Stock) > 0)
			{
				source = source
					.Where(x => x.Product.CurrentWarehouseInventory > 0)
					.ToList();
			}

			//not in order
			if ((currentFilter & (int)FilterCatalogBy.Not_In_Order) > 0)
			{
				// What counts as "in order" depends on the catalog mode: a linked OrderDetail in
				// advanced mode, any nested detail otherwise.
				source = source
					.Where(x => (Config.UseElmetroAdvancedCatalog ? x.OrderDetail == null : x.Details.Count == 0))
					.ToList();
			}

			//in order
			if ((currentFilter & (int)FilterCatalogBy.In_Order) > 0)
			{
				source = source
					.Where(x => (Config.UseElmetroAdvancedCatalog ? x.OrderDetail != null : x.Details.Count > 0))
					.ToList();
			}

			//previously ordered
			if ((currentFilter & (int)FilterCatalogBy.Previously_Ordered) > 0)
			{
				source = source
					.Where(x => x.History.Count > 0)
					.ToList();
			}

			//never ordered
			if ((currentFilter & (int)FilterCatalogBy.Never_Ordered) > 0)
			{
				source = source
					.Where(x => x.History.Count == 0)
					.ToList();
			}

			//in offer
			if ((currentFilter & (int)FilterCatalogBy.In_Offer) > 0)
			{
				// These are deferred queries, so the Where and Select over the offers are
				// enumerated again for every line tested below.
				var prods = source.Select(x => x.Product.ProductId);
				var prodsWithOffer = Offer.GetOffersVisibleToClient(order.Client, false)
					.Where(x => prods.Contains(x.ProductId))
					.Select(x => x.ProductId);

				source = source
					.Where(x => prodsWithOffer.Contains(x.Product.ProductId))
					.ToList();
			}

			if (!string.IsNullOrEmpty(searchCriteria))
			{
				source = source
					.Where(x => x.Product.Name.ToLowerInvariant().Contains(searchCriteria.ToLowerInvariant()))
					.ToList();
			}

			return Sort(source);
		}

		enum SortBy
		{
			ProductName,
			Category,
			InSock
		}

		// Orders the filtered rows by currentSort and returns a new list; unknown values fall back
		// to name order.
		private List<OdLine> Sort(List<OdLine> lines)
		{
			switch (currentSort)
			{
				case SortBy.ProductName:
					return lines.OrderBy(x => x.Product.Name).ToList();

				case SortBy.Category:

					// Pairs each row with its category name, empty when the category is not found,
					// so those rows sort first.
					var list = new List<T>();

					foreach (var od in lines)
					{
						var o = new T();
						var cat = Category.Categories.FirstOrDefault(x => x.CategoryId == od.Product.CategoryId);
						o.CategoryName = cat == null ? string.Empty : cat.Name;
						o.Line = od;
						list.Add(o);
					}

					return list.OrderBy(x => x.CategoryName).ThenBy(x => x.Line.Product.Name).Select(x => x.Line).ToList();

				case SortBy.InSock:
					// OrderBy on a bool puts false first, so products with no inventory come
					// before those in stock.
					return lines.OrderBy(x => x.Product.CurrentWarehouseInventory > 0).ToList();

				default:
					return lines.OrderBy(x => x.Product.Name).ToList();
			}
		}

		SortBy currentSort = SortBy.ProductName;

		// Pair of category name and row used only for the category sort.
		private class T
		{
			public string CategoryName { get; set; }

			public OdLine Line { get; set; }
		}

		void SortBy_Click(object sender, EventArgs e)
		{
			// The list index chosen is cast straight to SortBy, so these labels must stay in the
			// enum's order; removing the last entry when stock is hidden keeps the first two
			// indexes valid.
			var values = new List<string>() {
				"Product Name",
				"Category",
				"In Stock",
			};

			if (Config.HideOHinSelfService)
				values.RemoveAt(2);

			AlertDialog.Builder alert = new AlertDialog.Builder(this);
			alert.SetTitle(GetString(Resource.String.sortby));
			alert.SetItems(values.ToArray(),
				(s1, e1) =>
				{
					if (e1.Which != -1)
					{
						currentSort = (SortBy)e1.Which;
						sortBy.Text = GetString(Resource.String.sortby) + values[e1.Which];
						Refresh();
					}
				});
			alert.SetNeutralButton(GetString(Resource.String.cancel), (b, c) => { });
			alert.SetCancelable(false);

			AlertDialog alert2 = alert.Create();
			alert2.Show();
		}

		// Finds the product's row in the current adapter, scrolls to it and redraws so it shows
		// highlighted; a product not in the list leaves position at -1 and nothing moves.
		private void SetViewToCurrentProduct(Product prod)
		{
			position = adapter.Source.FindIndex(x => x.Product.ProductId == prod.ProductId);

			if (position != -1)
			{
				listview.SetSelection(position);
				adapter.NotifyDataSetChanged();
			}
		}

		// Only records the index; the highlight appears on the next redraw, which the edit
		// handlers trigger with Refresh.
		private void SetCurrentFocus(Product prod)
		{
			position = adapter.Source.FindIndex(x => x.Product.ProductId == prod.ProductId);
		}

		public override bool OnCreateOptionsMenu(IMenu menu)
		{
			MenuInflater.Inflate(Resource.Menu.SettleAndReturnsCompanyMenu, menu);
			return true;
		}

		public override bool OnOptionsItemSelected(IMenuItem item)
		{
			// The Up button goes through OnKeyDown as Back so the saved state is removed the same
			// way.
			if (item.ItemId == Android.Resource.Id.Home)
				return OnKeyDown(Android.Views.Keycode.Back, null);

			if (item.ItemId == Resource.Id.bug) //log
			{
				AdvancedLog();
				return true;
			}

			if (item.ItemId == Resource.Id.close)
			{
				GotoCheckOut();
				return true;
			}

			return false;
		}

		// Drops saved activity states back to the client list, or to the login screen when there
		// is only one client, then opens checkout for this order with ClearTop.
		private void GotoCheckOut()
		{
			Type t = typeof(SelfServiceClientListActivity);

			if (Client.Clients.Count == 1)
				t = typeof(LoginConfigActivity);

			ActivityState.RemoveStatesUntilGetType(t.FullName);

			Intent intent = new Intent(this, typeof(SelfServiceCheckOutActivity));
			intent.AddFlags(ActivityFlags.ClearTop);
			intent.PutExtra(SelfServiceCatalogActivity.orderIdIntent, order.OrderId);
			StartActivity(intent);
		}

		public override bool OnKeyDown(Android.Views.Keycode keyCode, Android.Views.KeyEvent e)
		{
			// Leaving with Back removes this activity's saved state so it is not restored later.
			if (keyCode == Android.Views.Keycode.Back)
			{
				var state = ActivityState.GetState(GetType().FullName);

				if (state != null)
					ActivityState.RemoveState(state);
			}

			return base.OnKeyDown(keyCode, e);
		}
	}
}
