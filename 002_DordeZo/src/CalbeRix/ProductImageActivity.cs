/*
 * Shows a product's stored image in a photo view and tracks this screen in the shared
 * ActivityState store. OnCreate reads the product id from the intent, finds the product and its
 * image file, and loads that file; OnStart saves the id under this activity's type name, Back
 * removes it, and OnResume calls LoadNextActivity.
 */
using System;
using System.IO;
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Provider;
using Android.Views;
using Android.Widget;
using ImageViews.Photo;
using DrameTia;

namespace CalbeRix
{
    [Activity(Label = "@string/productImage", LaunchMode = LaunchMode.SingleTask, MainLauncher = false)]
    public class ProductImageActivity : ElmetroActivity
    {
        public const string productIdIntent = "productId";

        Product product;

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            SetContentView(Resource.Layout.ProductImage);
            using (var photo = FindViewById<PhotoView>(Resource.Id.photo))
            {
                int productId = 0;

                // The extra is converted through its string form, so both an int and a numeric
                // string work; without it the id stays 0.
                if (Intent.Extras != null && Intent.Extras.Get(productIdIntent) != null)
                {
                    productId = Convert.ToInt32(Intent.Extras.Get(productIdIntent).ToString());
                }

                // Kept in a field because OnStart, which runs after OnCreate, reads its ProductId.
                product = Product.Find(productId, false);

                var productImage = ProductImage.GetProductImage(productId);

                // With no image path found, the view stays empty.
                if (productImage != null)
                {
                    var imageUri = Android.Net.Uri.FromFile(new Java.IO.File(productImage));
                    photo.SetImageURI(imageUri);
                }
            }
        }

        public override bool OnKeyDown(Keycode keyCode, KeyEvent e)
        {
            // Dropping the saved state here lets the next OnStart build a fresh entry.
            if (keyCode == Keycode.Back)
            {
                ActivityState ampirec = ActivityState.GetState(this.GetType().FullName);

                if (ampirec != null)
                {
                    ActivityState.RemoveState(ampirec);
                }
            }

            return base.OnKeyDown(keyCode, e);
        }

        protected override void OnStart()
        {
            base.OnStart();

            ActivityState ampirec = ActivityState.GetState(this.GetType().FullName);

            // An existing entry is left untouched, so restarting does not overwrite its stored id.
            if (ampirec == null)
            {
                ampirec = new ActivityState();
                ampirec.ActivityType = this.GetType().FullName;
                ampirec.State[productIdIntent] = product.ProductId.ToString();

                ActivityState.AddState(ampirec);
            }
        }

        protected override void OnResume()
        {
            base.OnResume();

            LoadNextActivity();
        }

    }

}
