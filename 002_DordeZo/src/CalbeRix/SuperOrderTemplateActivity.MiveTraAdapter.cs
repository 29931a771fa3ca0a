/*
 * Part of SuperOrderTemplateActivity holding helpers of the nested ListAdapter and a list adapter
 * subclass that shows template lines with recent quantity history. The helpers keep a second order
 * detail tied to a line through RelatedOrderDetail: they create it, sync its quantity, or delete
 * it together with the line's own detail before saving Projection. MiveTraListAdapter builds each
 * product's history once in its constructor, newest first, and serves Count, GetItem and GetItemId
 * from that list. GetView binds a row and tags each button with the line part it edits, so shared
 * click handlers know what was tapped. Handlers are attached only when a row is first inflated,
 * which keeps recycled rows from gaining duplicates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;
using Android.Views;
using Android.Widget;
using Android.Graphics;
using Symbol.XamarinEMDK.BarcodeProcessing;
using Android.Net;
using Android.Hardware;
using System.IO;
using Java.IO;
using File = Java.IO.File;
using Camera = Android.Hardware.Camera;
using Android.Runtime;
using Android.Media;
using Android.Locations;
using static Android.Locations.LocationManager;
using Xamarin.Essentials;
using Android.Text;
using CalbeRix;
using DrameTia;
using Java.Net;
using Xamarin.Android.Net;
using Android.Util;


namespace CalbeRix
{
	public partial class SuperOrderTemplateActivity : ElmetroScannerActivity, DatePickerDialog.IOnDateSetListener
	{


		enum Filter
		{
			All,
			Added,
			Counted,
			NotCounted,
			MustCount
		}

		partial class ListAdapter : ElmeTroTemplateAdapter
		{
			/// <summary>
			/// Derives from Java.Lang.Object so an instance can be stored as an Android view Tag,
			/// grouping a price field, its line, a unit spinner and a checkbox.
			/// </summary>
			class T1 : Java.Lang.Object
			{
				public EditText PriceET { get; set; }
				public OdLine Line { get; set; }
				public Spinner UoM { get; set; }
				public bool UpdatePrice { get; set; }
				public CheckBox PriceCB { get; set; }
			}

			/// <summary>
			/// Returns true only when the product's "relateditem" property creates or updates a
			/// related detail; the "independentrelated" path and the no-match case both return
			/// false. Only the first "relateditem" entry is acted on, because both of its branches
			/// return.
			/// </summary>
			bool AddUpdateRelatedProjetion(OdLine line)
			{
				bool useRelated = true;

				// The client's USERELATED option is compared upper-cased, so "no", "No" or "0"
				// turn off the relateditem path; a missing option leaves it on.
				if (Projection.Client.ExtraProperties != null)
				{
					var relatedOption = Projection.Client.ExtraProperties.FirstOrDefault(x => x.Item1.ToUpperInvariant() == "USERELATED");

					if (relatedOption != null)
					{
						if (relatedOption.Item2.ToUpperInvariant() == "NO" || relatedOption.Item2.ToUpperInvariant() == "0")
							useRelated = false;
					}
				}

				if (useRelated && line.OrderDetail.Product.ExtraPropertiesAsString.Length > 0)
				{
					foreach (var item in line.OrderDetail.Product.ExtraProperties)
					{
						if (item.Item1.ToLowerInvariant() =="relateditem")
						{
							// A RelatedOrderDetail of 0 means no related detail exists yet, so one
							// is built from the product id held in the property value.
							if (line.OrderDetail.RelatedOrderDetail == 0)
							{
								var prod = Product.Find(Convert.ToInt32(item.Item2), true);
								if (prod == null)
								{
									Logger.CreateLog("Related item of product " + Convert.ToInt32(item.Item2) + " was not found");
									return false;
								}

								// The new detail takes line.Qty and the related product's
								// PriceLevel0, and copies the credit and damaged flags from the
								// line's own detail.
								var orderDetail = new OrderDetail(prod, line.Qty, Projection);
								orderDetail.Price = prod.PriceLevel0;
								orderDetail.IsCredit = line.OrderDetail.IsCredit;
								orderDetail.Damaged = line.OrderDetail.Damaged;
								orderDetail.ExpectedPrice = orderDetail.Price;
								orderDetail.FromOffer = false;
								orderDetail.Substracted = true;

								if (line.UoM != null)
								{
									orderDetail.UnitOfMeasure = line.UoM;
									// Price is scaled by the unit conversion: PriceLevel0 2.50
									// with Conversion 12 gives 30.00.
									orderDetail.Price = prod.PriceLevel0 * line.UoM.Conversion;
								}

								// DEFAULT_LOT is matched case-sensitively, unlike the lower- or
								// upper-cased keys above.
								var defaultlot = prod.ExtraProperties.FirstOrDefault(x => x.Item1 == "DEFAULT_LOT");

								if (defaultlot != null)
								{
									orderDetail.Lot = defaultlot.Item2;
								}

								Projection.AddDetail(orderDetail);

								// Storing the id sends later calls for this line into the update
								// branch instead of adding another detail.
								line.OrderDetail.RelatedOrderDetail = orderDetail.OrderDetailId;
								return true;
							}
							else
							{
								// Updating copies line.OrderDetail.Qty onto the existing related
								// detail.
								var detail = Projection.FindDetail(line.OrderDetail.RelatedOrderDetail);
								detail.Qty = line.OrderDetail.Qty;
								return true;
							}												
						}
					}
				}

				if (line.OrderDetail.Product.NonVisibleExtraFieldsAsString.Length > 0)
				{
					foreach (var item in line.OrderDetail.Product.NonVisibleExtraFields)
					{
						if (item.Item1.ToLowerInvariant() == "independentrelated")
						{
							// Any exception here, such as a non-numeric id or no product with that
							// id, is caught and ignored, so the loop moves on to the next field.
							try
							{
								// Already linked: sync the quantity and continue with the
								// remaining fields rather than returning.
								if (line.OrderDetail.RelatedOrderDetail != 0)
								{
									var related = Projection.FindDetail(line.OrderDetail.RelatedOrderDetail);
									related.Qty = line.OrderDetail.Qty;
									continue;
								}

								int relatedProductId = Convert.ToInt32(item.Item2);

								Product relatedProduct = Product.Products.FirstOrDefault(x=>x.ProductId == relatedProductId);

								var orderDetail = new OrderDetail(relatedProduct, line.OrderDetail.Qty, Projection);
								orderDetail.Price = relatedProduct.PriceLevel0;
								orderDetail.IsCredit = line.OrderDetail.IsCredit;
								orderDetail.Damaged = line.OrderDetail.Damaged;
								orderDetail.ExpectedPrice = orderDetail.Price;
								orderDetail.FromOffer = false;
								orderDetail.Substracted = true;

								// This path takes the unit from line.OrderDetail.UnitOfMeasure,
								// whereas the relateditem path uses line.UoM.
								if (line.OrderDetail.UnitOfMeasure != null)
								{
									orderDetail.UnitOfMeasure = line.OrderDetail.UnitOfMeasure;
									orderDetail.Price = relatedProduct.PriceLevel0 * line.OrderDetail.UnitOfMeasure.Conversion;
								}

								var defaultlot = relatedProduct.ExtraProperties.FirstOrDefault(x => x.Item1 == "DEFAULT_LOT");

								if (defaultlot != null)
								{
									orderDetail.Lot = defaultlot.Item2;
								}

								Projection.AddDetail(orderDetail);

								line.OrderDetail.RelatedOrderDetail = orderDetail.OrderDetailId;

							}
							catch (Exception ex)
							{ 
							}			
						}

					}
				}
				
				return false;
			}

			/// <summary>
			/// Does nothing when the line has no detail; otherwise deletes the related detail
			/// first, since its id is read from the line's own detail, then deletes that detail
			/// too.
			/// </summary>
			private void NextDeliveryQtyDeleteLine(OdLine line)
			{
				if (line.OrderDetail != null)
				{
					if (line.OrderDetail.RelatedOrderDetail > 0)
					{
						var relatedDetail = Projection.FindDetail(line.OrderDetail.RelatedOrderDetail);
						Projection.DeleteDetail(relatedDetail, true);
					}

					
					Projection.DeleteDetail(line.OrderDetail, true);
					// Line defaults are reset before OrderDetail is cleared, then discounts are
					// recalculated so the saved Projection reflects the removal before the list
					// refreshes.
					activity.SetOdLineDefaultValues(line);
					line.OrderDetail = null;
					line.FreeItem = false;

					Projection.RecalculateDiscounts();
					Projection.Save();

					activity.UpdateUi(true);
					NotifyDataSetChanged();
				}
			}

			/// <summary>
			/// Tag holder pairing a line with its lot and expiration buttons.
			/// </summary>
			class T2 : Java.Lang.Object
			{
				public OdLine Line { get; set; }
				public Button LotButton { get; set; }
				public Button Expiration { get; set; }
			}
		}


		class MiveTraListAdapter : SuperOrderTemplateActivity.ListAdapter
		{
			/// <summary>
			/// Pairs a template line with its history as (date, quantity) tuples.
			/// </summary>
			class L
			{
				public LineStruct Line { get; set; }
				public List<Tuple<DateTime, float>> History { get; set; }

				public L()
				{
					History = new List<Tuple<DateTime, float>>();
				}
			}

			/// <summary>
			/// One entry per LineStruct passed to the constructor, in the same order; list
			/// positions index straight into it.
			/// </summary>
			List<L> values;

			public MiveTraListAdapter(SuperOrderTemplateActivity act, List<LineStruct> s)
				: base(act, s)
			{
				values = new List<L>();

				// Get info
				foreach (var item in s)
				{
					// History is limited to the order's client and this product and sorted by When
					// descending, so History[0] is the latest record.
					List<OrderHistory> hists = OrderHistory.History.Where(x => x.ClientId == Order.Client.ClientId && x.ProductId == item.Product.ProductId).OrderByDescending(x => x.When).ToList();
					L l = new L();
					l.Line = item;

					foreach (var history in hists)
					{
						// Remaining quantity is old minus dumps, returns and count, floored at 0:
						// Old 20, Dumps 2, Returns 3, Count 10 gives 5; with Count 18 the result
						// of -3 becomes 0.
						float qty = history.Old_Qty - (history.Dumps_Qty + history.Returns_Qty + history.Count_Qty);
						l.History.Add(new Tuple<DateTime, float>(history.When, (qty > 0 ? qty : 0)));
					}

					values.Add(l);
				}
			}

			public override int Count
			{
				get
				{
					return values.Count;
				}
			}

			public override Java.Lang.Object GetItem(int position)
			{
				return values[position].Line;
			}

			public override long GetItemId(int position)
			{
				// The id is the ProductId, so two lines for one product report the same id.
				return values[position].Line.Product.ProductId;
			}

			public override View GetView(int position, View convertView, ViewGroup parent)
			{
				bool newView = convertView == null;

				View view = convertView ?? activity.LayoutInflater.Inflate(Resource.Layout.mivetra_product_template_item, parent, false);

				var name = view.FindViewById<TextView>(Resource.Id.txtName);
				var prodOnHand = view.FindViewById<TextView>(Resource.Id.txtProdOnHand);
				var prodInventory = view.FindViewById<TextView>(Resource.Id.txtInventory);
				var prodUom = view.FindViewById<TextView>(Resource.Id.txtUom);
				var old = view.FindViewById<TextView>(Resource.Id.txtOld);
				var info = view.FindViewById<Button>(Resource.Id.btnInfo);
				var unitsInStore = view.FindViewById<TextView>(Resource.Id.unitsinStore);
				var damaged = view.FindViewById<Button>(Resource.Id.btnDamagedItem);
				var count = view.FindViewById<Button>(Resource.Id.btnCount);
				var order = view.FindViewById<Button>(Resource.Id.btnOrderItem);

				var orderLayout = view.FindViewById<LinearLayout>(Resource.Id.orderItemLinearLayout);
				var countedLayout = view.FindViewById<LinearLayout>(Resource.Id.countItemLinearLayout);
				var damagedLayout = view.FindViewById<LinearLayout>(Resource.Id.damageItemLinearLayout);
				var headerOrderLayout = view.FindViewById<LinearLayout>(Resource.Id.keyvalueLinearLayout);

				var textViewCount = view.FindViewById<TextView>(Resource.Id.textViewCount);
				var textViewOrder = view.FindViewById<TextView>(Resource.Id.textViewOrder);
				var textViewOrderHeader = view.FindViewById<TextView>(Resource.Id.textViewOrderHeader);
				var nextDeliveryQty = view.FindViewById<TextView>(Resource.Id.txtNextDeliveryQty);

				// prodInventory holds the last-price text, so this setting hides the price.
				if (Config.HidePriceInTransaction)
				{
					prodInventory.Visibility = ViewStates.Gone;
				}

				if (Order.AsPresale)
				{
					textViewOrderHeader.Text = activity.GetString(Resource.String.orderingHeader);
				}
				else
				{
					textViewOrderHeader.Text = activity.GetString(Resource.String.orderingHeaderPrivate);
				}

				var element = values[position];
				var line = element.Line;

				name.Text = line.Product.Name;

				// Presale rows show warehouse stock, other rows on-hand stock; zero or below is
				// red, otherwise RGB(1,124,186).
				if (Order.AsPresale)
				{
					prodOnHand.Text = "Warehouse Inv: " + line.Product.CurrentWarehouseInventory;

					if (line.Product.CurrentWarehouseInventory <= 0)
						prodOnHand.SetTextColor(Android.Graphics.Color.Red);
					else
						prodOnHand.SetTextColor(new Color(1, 124, 186));
				}
				else
				{
					prodOnHand.Text = activity.GetString(Resource.String.productonhand) + line.Product.CurrentInventory.ToString();
					if (line.Product.CurrentInventory <= 0)
						prodOnHand.SetTextColor(Android.Graphics.Color.Red);
					else
						prodOnHand.SetTextColor(new Color(1, 124, 186));
				}

				// Invisible keeps the text's space in the layout, unlike Gone.
				if (Config.HideProdOnHand)
				{
					prodOnHand.Visibility = ViewStates.Invisible;
				}

				// "C" formats the price with the current culture's currency.
				prodInventory.Text = activity.GetString(Resource.String.lastprice) + line.Sold.Price.ToString("C");
				prodUom.Text = line.Sold.UoM != null ? activity.GetString(Resource.String.label_UoM) + line.Sold.UoM.Name : "";

				if (line.Sold.IsPriceFromSpecial)
					prodInventory.SetTextColor(Android.Graphics.Color.Green);
				else
					prodInventory.SetTextColor(Android.Graphics.Color.Black);

				// All sections are made visible on every bind because a recycled row may have been
				// hidden by the projection branch below.
				orderLayout.Visibility = countedLayout.Visibility = damagedLayout.Visibility = headerOrderLayout.Visibility = ViewStates.Visible;

				// Products in blockedProds, and related lines, get all three quantity buttons
				// disabled.
				var restricted = blockedProds.Contains(line.Product.ProductId);

				order.Enabled = !line.IsRelatedLine && !restricted;
				damaged.Enabled = !line.IsRelatedLine && !restricted;
				count.Enabled = !line.IsRelatedLine && !restricted;
				nextDeliveryQty.Text = activity.GetString(Resource.String.nextdeliveryqty) + GetSoldByCustomer(line);
				old.Text = activity.GetString(Resource.String.next_value) + GetNextValue(line);

				// Projection mode overrides the header text set above and hides the info button,
				// editing sections and stock text.
				if (Order.IsProjection)
				{
					textViewOrderHeader.Text = activity.GetString(Resource.String.order_template_savings);
					info.Visibility = ViewStates.Gone;	
					orderLayout.Visibility = countedLayout.Visibility = damagedLayout.Visibility = ViewStates.Invisible;
					prodOnHand.Visibility = ViewStates.Gone;
				}

				float previous = line.Previous;
				float damage = line.Damaged != null ? line.Damaged.Qty : 0;
				float returnQty = line.Returns != null ? line.Returns.Qty : 0;
				// With no counted detail, the count falls back to line.Previous.
				float count1 = line.Counted.OrderDetail != null ? line.Counted.Qty : line.Previous;
				float soldQty = line.Sold != null ? line.Sold.Qty : 0;
				float ordered = line.Ordered != null ? line.Ordered.Qty : 0;
				unitsInStore.Text = previous.ToString();
				// "+" marks a part with no detail yet; otherwise the button shows its quantity.
				damaged.Text = line.Damaged.OrderDetail != null ? damage.ToString() : "+";
				count.Text = line.Counted.OrderDetail != null ? count1.ToString() : "+";
				order.Text = line.Sold.OrderDetail != null ? soldQty.ToString() : "+";

				// Order and damaged both use LineHandler_Click, so the tagged part tells it which
				// one was tapped.
				order.Tag = line.Sold;
				damaged.Tag = line.Damaged;
				info.Tag = line;
				count.Tag = line.Counted;
				name.Tag = line;

				// Recycled rows already have these handlers, so they are attached only on first
				// inflation.
				if (newView)
				{
					order.Click += LineHandler_Click;
					damaged.Click += LineHandler_Click;
					info.Click += More_Click;
					count.Click += CountedButton_Click;
					name.Click += ProdName_Click;
				}

				// The row at activity.currentPosition gets the highlight background; all others,
				// including recycled ones, get the normal one.
				if (activity.currentPosition != -1 && activity.currentPosition == position)
				{
					view.SetBackgroundResource(Resource.Drawable.template_item_current);
				}
				else
					view.SetBackgroundResource(Resource.Drawable.template_item_back);

				// Each required flag sets one text to the disabled colour, and black otherwise, so
				// a recycled row never keeps an old colour.
				if (line.InvoiceRequired == true)
				{
					textViewOrderHeader.SetTextColor(activity.Resources.GetColor(Resource.Color.clr_primary_text_disable_b));
				}
				else
					textViewOrderHeader.SetTextColor(Android.Graphics.Color.Black);

				if (line.DumpRequired == true)
				{
					textViewCount.SetTextColor(activity.Resources.GetColor(Resource.Color.clr_primary_text_disable_b));
				}
				else
					textViewCount.SetTextColor(Android.Graphics.Color.Black);

				if (line.CountRequired == true)
				{
					textViewOrder.SetTextColor(activity.Resources.GetColor(Resource.Color.clr_primary_text_disable_b));
				}
				else
					textViewOrder.SetTextColor(Android.Graphics.Color.Black);

				var table = view.FindViewById<LinearLayout>(Resource.Id.history);
				// The history table is hidden when there are no records.
				table.Visibility = element.History.Count == 0 ? ViewStates.Invisible : ViewStates.Visible;

				var edit = view.FindViewById<TextView>(Resource.Id.edit);
				var text = view.FindViewById<TextView>(Resource.Id.text);
				// Four slots show up to the four newest records as MM/dd and quantity; slots past
				// the record count are blanked.
				edit.Text = element.History.Count > 0 ? element.History[0].Item1.ToString("MM/dd") : "";
				text.Text = element.History.Count > 0 ? element.History[0].Item2.ToString() : "";
				var edit2 = view.FindViewById<TextView>(Resource.Id.edit2);
				var text2 = view.FindViewById<TextView>(Resource.Id.text2);
				edit2.Text = element.History.Count > 1 ? element.History[1].Item1.ToString("MM/dd") : "";
				text2.Text = element.History.Count > 1 ? element.History[1].Item2.ToString() : "";
				var edit3 = view.FindViewById<TextView>(Resource.Id.edit3);
				var text3 = view.FindViewById<TextView>(Resource.Id.text3);
				edit3.Text = element.History.Count > 2 ? element.History[2].Item1.ToString("MM/dd") : "";
				text3.Text = element.History.Count > 2 ? element.History[2].Item2.ToString() : "";
				var edit4 = view.FindViewById<TextView>(Resource.Id.edit4);
				var text4 = view.FindViewById<TextView>(Resource.Id.text4);
				edit4.Text = element.History.Count > 3 ? element.History[3].Item1.ToString("MM/dd") : "";
				text4.Text = element.History.Count > 3 ? element.History[3].Item2.ToString() : "";

				return view;
			}

			protected void More_Click(object sender, EventArgs e)
			{
				// The info button's Tag is the whole LineStruct set in GetView.
				var line = (sender as Button).Tag as LineStruct;

				Android.App.AlertDialog.Builder builder = new Android.App.AlertDialog.Builder(activity);
				builder.SetTitle(activity.GetString(Resource.String.selectoption));

				List<string> modules = new List<string>();
				modules.Add(activity.GetString(Resource.String.productDetails));
				modules.Add(activity.GetString(Resource.String.soldHistory));

				// Delete is offered only for lines that are not related lines.
				if (!line.IsRelatedLine)
					modules.Add(activity.GetString(Resource.String.delete));

				builder.SetItems(modules.ToArray(), (s1, e1) =>
				{
					if (e1.Which == -1)
						return;

					// The choice is matched by label text; any entry other than the first two is
					// delete.
					if (modules[e1.Which] == activity.GetString(Resource.String.productDetails))
					{
						GoToProductDetails(line.Product);
					}
					else if (modules[e1.Which] == activity.GetString(Resource.String.soldHistory))
					{
						GoToSalesHistory(line.Product);
					}
					else
						DeleteLine(line);
				});
				builder.SetNegativeButton(activity.GetString(Resource.String.btn_Cancel), (s1, e1) =>
				{
					return;
				});

				// The dialog is not cancelable, so it closes only through an item or the cancel
				// button.
				builder.SetCancelable(false);
				var alert = builder.Create();
				alert.Show();
			}

			/// <summary>
			/// Shows the same option menu as More_Click, reading the LineStruct from the
			/// product-name TextView's Tag.
			/// </summary>
			protected void ProdName_Click(object sender, EventArgs e)
			{
				var line = (sender as TextView).Tag as LineStruct;

				Android.App.AlertDialog.Builder builder = new Android.App.AlertDialog.Builder(activity);
				builder.SetTitle(activity.GetString(Resource.String.selectoption));

				List<string> modules = new List<string>();
				modules.Add(activity.GetString(Resource.String.productDetails));
				modules.Add(activity.GetString(Resource.String.soldHistory));

				if (!line.IsRelatedLine)
					modules.Add(activity.GetString(Resource.String.delete));

				builder.SetItems(modules.ToArray(), (s1, e1) =>
				{
					if (e1.Which == -1)
						return;

					if (modules[e1.Which] == activity.GetString(Resource.String.productDetails))
					{
						GoToProductDetails(line.Product);
					}
					else if (modules[e1.Which] == activity.GetString(Resource.String.soldHistory))
					{
						GoToSalesHistory(line.Product);
					}
					else
						DeleteLine(line);
				});
				builder.SetNegativeButton(activity.GetString(Resource.String.btn_Cancel), (s1, e1) =>
				{
					return;
				});

				builder.SetCancelable(false);
				var alert = builder.Create();
				alert.Show();
			}
		}
	}
}
