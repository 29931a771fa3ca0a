/*
 * Click handlers for the catalog's product list adapter, each reading the row's data object from
 * the clicked view's Tag and passing it to the owning activity. A product name click opens the
 * product details screen directly. When Config.SalesHistoryForCredits is set, it instead shows a
 * dialog offering either details or sales history. Image clicks open the image screen, and
 * category and product row clicks call back into the activity.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.Net;
using Android.OS;
using Android.Util;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using ElmetroMigration;
using DrameTia;

namespace CalbeRix
{
	public partial class CategoriesActivityNewCatalog : ElmetroScannerActivity
	{
		#region ProductListAdapter adapter

		private partial class ProductListAdapter : BaseAdapter
		{
			protected void ProdName_Click(object sender, EventArgs e)
			{
				TextView tv = sender as TextView;
				// The Tag holds the row's OdLine; its Product supplies the id sent to the next
				// screen.
				OdLine line = tv.Tag as OdLine;

				if (Config.SalesHistoryForCredits)
				{
					ProductNamePrompt(line);
				}
				else {
					using (Intent intent = new Intent(activity, typeof(ProductDetailsActivity)))
					{
						intent.PutExtra("clientId", activity.order.Client.ClientId);
						intent.PutExtra("productId", line.Product.ProductId);
						activity.StartActivity(intent);
					}
				}
			}

			protected void ProductNamePrompt(OdLine line) {
				var builder = new AlertDialog.Builder(activity);
				builder.SetTitle(activity.GetString(Resource.String.pick_one));
				var itemsInAlert = new List<string>();
				itemsInAlert.Add(activity.GetString(Resource.String.view_item));
				itemsInAlert.Add(activity.GetString(Resource.String.SalesHistory));

				var items = itemsInAlert;
				// Which is the tapped list index: 0 opens details, and any other index (only 1
				// exists here) opens sales history.
				builder.SetItems(items.ToArray(), new EventHandler<DialogClickEventArgs>((sender1, e1) => {
					if (e1.Which == 0) {
						using (Intent intent = new Intent(activity, typeof(ProductDetailsActivity)))
						{
							intent.PutExtra("clientId", activity.order.Client.ClientId);
							intent.PutExtra("productId", line.Product.ProductId);
							activity.StartActivity(intent);
						}
					}
					else { 
						using(Intent intent = new Intent(activity, typeof(SimpleSalesHistoryActivity))) {
							intent.PutExtra("clientIdIntent", activity.order.Client.ClientId);
							intent.PutExtra(CategoriesActivityNewCatalog.productIdIntent, line.Product.ProductId);
							// Sales history is started for a result with request code 1, unlike
							// the details screen, which returns nothing.
							activity.StartActivityForResult(intent,1);
						}
					}
				}));

				// The empty handler means the button only dismisses the dialog.
				builder.SetNegativeButton(activity.GetString(Resource.String.cancel), new EventHandler<DialogClickEventArgs>((sender1, e1) => {
				}));

				AlertDialog alert = builder.Create();
				builder.SetCancelable(true);
				alert.Show();
			}

			protected void ImageClicked(object sender, EventArgs e)
			{
				OdLine line = null;
				ImageView iv = sender as ImageView;
				if (iv != null)
				{
					line = iv.Tag as OdLine;
				}

				// The event is recorded before the image screen is started.
				activity.RecordGAEvent("ViewImage button");

				using (Intent intent = new Intent(activity, typeof(ProductImageActivity)))
				{
					intent.PutExtra("productId", line.Product.ProductId);
					activity.StartActivity(intent);
				}
			}

			private void View_Click(object sender, EventArgs e)
			{
				View v = sender as View;
				// ObjectTypeHelper turns the view's Tag into a Category before the activity
				// handles the selection.
				Category category = ObjectTypeHelper.ToNetObject<Category>(v.Tag);
				activity.CategorySelected(category);
			}

			private void Product_View_Click(object sender, EventArgs e)
			{
				View v = sender as View;
				// The Tag is converted to a Product the same way, and the activity decides which
				// screen follows.
				Product product = ObjectTypeHelper.ToNetObject<Product>(v.Tag);
				activity.GoToNextActivity(product);
			}

		}

		#endregion

	}
}
