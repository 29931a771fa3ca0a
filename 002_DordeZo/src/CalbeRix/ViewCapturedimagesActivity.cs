/*
 * Shows the images attached to one order and lets the user add a camera photo, open an image full
 * screen, or delete one. OnCreate reads the order id from the intent extras, finds the order in
 * Order.Orders, and builds `paths` from the order's ImageList. The adapter's rows call back into
 * ShowImage and DeleteImage with their position. TakePhoto and DeleteImage change the order, save
 * it, and give the list a new adapter, so `paths` and ImageList stay index-aligned. The nested
 * ViewImageActivity opens a single image from a path passed in the intent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Widget;
using DrameTia;
using Plugin.Media;
using Plugin.Media.Abstractions;

namespace CalbeRix
{
    [Activity(Label = "Order Images")]
    public class ViewCapturedImagesActivity : ElmetroActivity
    {
        /// <summary>
        /// Full file paths, one per entry of order.ImageList and in the same order, so a list row
        /// position is also an ImageList index.
        /// </summary>
        private List<string> paths = new List<string>();
        private const string orderIdIntent = "orderId";
        private LinearLayout takeImage; private ListView imageList;
        private Button doneButton;
        Order order;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.viewcapturedimages);
            takeImage = FindViewById<LinearLayout>(Resource.Id.takeImage);
            imageList = FindViewById<ListView>(Resource.Id.imagelist);
            doneButton = FindViewById<Button>(Resource.Id.doneButton);
            doneButton.Click += DoneButton_Click;
            // Stays 0 when the intent carries no order id, and the lookup below then searches for
            // OrderId 0.
            var storeString = 0;
            if (Intent.Extras != null && Intent.Extras.Get(orderIdIntent) != null)
            {
                // Convert.ToInt32 throws FormatException if the extra's text is not a whole
                // number.
                storeString = Convert.ToInt32(Intent.Extras.Get(orderIdIntent).ToString());

            }
            order = Order.Orders.FirstOrDefault(x => x.OrderId == storeString);
            if (order == null)
            {
                var LoggerMsg = "Not found order in Order Template";
                Logger.CreateLog(LoggerMsg);
                // Returning here keeps the code below from reading ImageList on a null order.
                GoBackToMainActivity();
                return;
            }
            paths = new List<string>();
            List<string> imgNames = new List<string>();
            var count = 1;
            foreach (var img in order.ImageList)
            {
                // ImageList holds bare file names, which become full paths under
                // Config.OrderImageStorePath.
                paths.Add(System.IO.Path.Combine(Config.OrderImageStorePath, img));
                imgNames.Add("Capure # " + count);
                count++;
            }
            // The adapter keeps this same list instance, so it must be replaced whenever `paths`
            // is reassigned.
            imageList.Adapter = new ImageNameAdapter(this, paths);
            takeImage.Click += TakeImage_Click;
        }

        private void DoneButton_Click(object sender, EventArgs e)
        {
            Finish();
        }

        private void TakeImage_Click(Object sender, EventArgs e)
        {
            TakePhoto();
        }

        /// <summary>
        /// Takes a photo, copies it under a new name in the order image folder, records it on the
        /// order, and refreshes the list. A null result from the camera ends the method with
        /// nothing changed.
        /// </summary>
        private async void TakePhoto()
        {
            var mediaPicker = CrossMedia.Current;

            var cameraOptions = new
             StoreCameraMediaOptions
            {
                PhotoSize = PhotoSize.Medium,
                CompressionQuality = 40,
                Name = "myimage.jpg",
                Directory = "sample"
            };
            var file = await mediaPicker.TakePhotoAsync(cameraOptions);

            if (file == null)
            {
                return;
            }
            // The camera file is decoded into a Bitmap so it can be written again as PNG.
            var byteArray = File.ReadAllBytes(file.Path);
            Bitmap img = BitmapFactory.DecodeByteArray(byteArray, 0, byteArray.Length);
            // The "N" format gives 32 hex digits with no hyphens, and no file extension is added.
            var fileName = Guid.NewGuid().ToString("N");
            var path = System.IO.Path.Combine(Config.OrderImageStorePath, fileName);
            var stream = new FileStream(path, FileMode.Create);
            // PNG is lossless, so Android ignores the quality value of 100 here.
            img.Compress(Bitmap.CompressFormat.Png, 100, stream);
            stream.Close();
            // Adding the name to ImageList and the path to `paths` together keeps their indexes
            // matched before the order is saved and the list redrawn.
            order.ImageList.Add(fileName);
            paths.Add(path);
            order.Save();
            imageList.Adapter = new ImageNameAdapter(this, paths);
            // Removes the camera's own copy once the PNG copy has been stored.
            if (File.Exists(file.Path))
                File.Delete(file.Path);
        }

        /// <summary>
        /// Opens ViewImageActivity for the row's image by passing its absolute path as an extra.
        /// </summary>
        public void ShowImage(int position)
        {
            var path = paths[position];
            Intent intent = new Intent(this, typeof(ViewImageActivity));
            intent.PutExtra(ViewImageActivity.imagePathIntent, path);
            this.StartActivity(intent);
        }

        /// <summary>
        /// Removes the entry at `position` from the order, then rebuilds `paths` from ImageList so
        /// every later row moves down one index. For example, with three images, deleting position
        /// 1 makes the old position 2 become position 1.
        /// </summary>
        public void DeleteImage(int position)
        {
            order.ImageList.RemoveAt(position);
            order.Save();
            paths = new List<string>();
            List<string> imgNames = new List<string>();
            var count = 1;
            foreach (var img in order.ImageList)
            {
                paths.Add(System.IO.Path.Combine(Config.OrderImageStorePath, img));
                imgNames.Add("Capure # " + count);
                count++;
            }
            imageList.Adapter = new ImageNameAdapter(this, paths);
        }

        /// <summary>
        /// Binds each path to a row with a thumbnail and a delete button, and stores the row
        /// position in the views' Tag properties.
        /// </summary>
        class ImageNameAdapter : BaseAdapter
        {
            ViewCapturedImagesActivity activity;
            public ImageNameAdapter(ViewCapturedImagesActivity activity, List<string> paths)
            {
                this.activity = activity;
                this.paths = paths;
            }
            List<string> paths = new List<string>();

            public override int Count { get { return paths.Count; } }

            public override Java.Lang.Object GetItem(int position)
            {
                return paths[position];
            }

            public override long GetItemId(int position)
            {
                return position;
            }

            public override Android.Views.View GetView(int position, Android.Views.View convertView, Android.Views.ViewGroup parent)
            {
                // A null convertView means a new row, and only a new row gets click handlers. A
                // recycled row already has them, and adding them again would fire each click
                // twice.
                var isInflated = convertView == null;
                var view = convertView ?? activity.LayoutInflater.Inflate(Resource.Layout.orderimagelayout, parent, false);
                ImageView img = view.FindViewById<ImageView>(Resource.Id.img);
                Button deleteButton = view.FindViewById<Button>(Resource.Id.deleteButton);
                Android.Net.Uri uri = Android.Net.Uri.FromFile(new Java.IO.File(paths[position]));
                img.SetImageURI(uri);
                // The tags are set again on every bind, because a recycled view may now show a
                // different position.
                img.Tag = position;
                deleteButton.Tag = position;
                if (isInflated)
                {
                    img.Click += Img_Click;
                    deleteButton.Click += DeleteButton_Click;
                }

                return view;

            }

            private void DeleteButton_Click(object sender, EventArgs e)
            {
                // The position is read when the button is clicked and captured for the Yes
                // callback of the confirmation dialog.
                var tag = (int)(sender as Button).Tag;
                activity.DisplayDialog(activity.GetString(Resource.String.Warning), activity.GetString(Resource.String.delete_img_confirmation), false, activity.GetString(Resource.String.yes), activity.GetString(Resource.String.no), (object a, DialogClickEventArgs b) =>
                 {
                     activity.DeleteImage(tag);
                 },
                 (object a, DialogClickEventArgs b) =>
                 {
                     return;
                 });
            }

            private void Img_Click(object sender, EventArgs e)
            {
                var position = (int)(sender as ImageView).Tag;
                activity.ShowImage(position);
            }
        }

        /// <summary>
        /// Shows one image in a PhotoView, taking the image path from the imagePathIntent extra.
        /// </summary>
        [Activity(Label = "View Image", MainLauncher = false, LaunchMode = Android.Content.PM.LaunchMode.SingleTop)]
        public class ViewImageActivity : ElmetroActivity
        {
            public const string imagePathIntent = "imagePathIntent";
            protected override void OnCreate(Bundle bundle)
            {
                base.OnCreate(bundle);
                SetContentView(Resource.Layout.viewimagelayout);
                // The `using` block disposes the managed PhotoView wrapper once its image has been
                // set.
                using (var img = FindViewById<ImageViews.Photo.PhotoView>(Resource.Id.mPhotoView))
                {
                    //Shows image from path sent by caller.
                    var imagePath = "";
                    if (Intent.Extras != null && Intent.Extras.Get(imagePathIntent) != null)
                    {
                        imagePath = Intent.Extras.Get(imagePathIntent).ToString();

                    }
                    // With no path extra, the PhotoView is left empty.
                    if (!string.IsNullOrEmpty(imagePath))
                    {
                        Android.Net.Uri uri = Android.Net.Uri.FromFile(new Java.IO.File(imagePath));
                        img.SetImageURI(uri);
                    }
                }
            }
        }
    }
}
