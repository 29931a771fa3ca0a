/*
 * Shows a client's pictures in a list, lets the user capture new ones with the camera and remove
 * entries, and then hands the list to the client for sending or saving. OnCreate resolves the
 * client from an intent extra and checks connectivity. It then fills the client's image names
 * either through the client's own loader or from a local map file, on a thread-pool worker behind
 * a progress dialog. The activity's paths list and the client's ImageList are matched by index:
 * capture and delete touch both, and the adapter is rebuilt over paths after each change. Each row
 * stores its position in its views' Tag, so the adapter's click handlers call back into ShowImage
 * and DeleteImage with that index.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using DrameTia;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Xamarin.Essentials;

namespace CalbeRix
{
    [Activity(Label = "Client Images")]
    public class ClientImagesActivity : ElmetroActivity
    {
        /// <summary>
        /// Extra key for the client id; OnCreate converts the value through ToString and
        /// Convert.ToInt32, so a numeric string or an int extra both give the id.
        /// </summary>
        public const string clientIdIntent = "clientId";

        LinearLayout takeImage;
        ListView imageList;
        ImageNameAdapter adapter;
        Button doneButton;
        /// <summary>
        /// Full file paths shown in the list, in the same order as client.ImageList; the adapter
        /// keeps a reference to this same list object.
        /// </summary>
        List<string> paths = new List<string>();
        private Client client;

        /// <summary>
        /// Set in OnCreate and re-measured in DeleteImage and DoneButton_Click; SendImages reads
        /// whatever value was stored last.
        /// </summary>
        bool isOnline;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.ClientImagesLayout);

            takeImage = FindViewById<LinearLayout>(Resource.Id.takeImage);
            imageList = FindViewById<ListView>(Resource.Id.listView);
            doneButton = FindViewById<Button>(Resource.Id.doneButton);

            doneButton.Click += DoneButton_Click;
            takeImage.Click += TakeImage_Click;

            // Without the extra, id 0 is passed to Client.Find.
            var c_id = 0;
            if (Intent.Extras != null && Intent.Extras.Get(clientIdIntent) != null)
            {
                c_id = Convert.ToInt32(Intent.Extras.Get(clientIdIntent).ToString());
            }

            client = Client.Find(c_id);

            // Any access level other than None, including Unknown and Local, counts as online
            // here.
            var internet = Xamarin.Essentials.Connectivity.NetworkAccess;
            if (internet != Xamarin.Essentials.NetworkAccess.None)
                isOnline = true;

            if(isOnline)
            {
                LoadImages();
            }
            else
            {
                DoOfflineProcess();
            }
        }

        private void DoOfflineProcess()
        {
            LoadImagesOffline();
        }

        /// <summary>
        /// Rebuilds client.ImageList from the first file in the pictures folder whose name contains
        /// ordersImgMap, instead of asking the client to load it. Each line is read as "id,name"
        /// and only the name is kept; for the line "7,ab12", the entry ab12 is added and is later
        /// shown as ab12.png from the pictures folder.
        /// </summary>
        public void LoadImagesOffline()
        {
            var dialog = ProgressDialog.Show(this, "", "Loading", true);
            System.Threading.ThreadPool.QueueUserWorkItem(delegate (object stt)
            {
                try
                {
                    List<Tuple<int, string>> allClientImages = new List<Tuple<int, string>>();
                    DirectoryInfo directory = new DirectoryInfo(Config.ClientPicturesPath);
                    FileInfo[] Files = directory.GetFiles();
                    var file = Files.FirstOrDefault(x => x.Name.Contains("ordersImgMap"));
                    // With no map file, the whole pictures folder is deleted recursively and the
                    // worker returns; the finally block still runs and builds the list from
                    // whatever client.ImageList holds.
                    if(file == null)
                    {
                        directory.Delete(true);
                        return;
                    }

                    using (StreamReader reader = new StreamReader(Path.Combine(Config.ClientPicturesPath, file.Name)))
                    {                        
                        string line = null;
                        while ((line = reader.ReadLine()) != null)
                        {
                            var splited = line.Split(',');
                            // A non-numeric first field or a line without a comma throws, which
                            // jumps to the catch; ImageList is replaced only after the loop, so it
                            // then keeps its earlier value.
                            allClientImages.Add(new Tuple<int, string>(Convert.ToInt32(splited[0]), splited[1]));
                        }
                    }

                    client.ImageList = new List<string>();
                    foreach (var item in allClientImages)
                    {
                        client.ImageList.Add(item.Item2);
                    }
                }
                catch (Exception ex)
                {
                    Logger.CreateLog(ex);
                }
                finally
                {
                    // Runs whether loading succeeded or failed, so the dialog is hidden in both
                    // cases; list and adapter are changed only here, on the UI thread.
                    RunOnUiThread(() =>
                    {
                        // Stored names have no folder or extension, so each becomes the pictures
                        // folder plus name plus .png, appended in ImageList order.
                        foreach(var i in client.ImageList)
                        {
                            paths.Add(Path.Combine(Config.ClientPicturesPath, i + ".png"));
                        }

                        imageList.Adapter = new ImageNameAdapter(this, paths);

                        dialog.Hide();
                    });
                }
            });        
        }

        private void TakeImage_Click(object sender, EventArgs e)
        {
            TakePhoto();
        }

        /// <summary>
        /// Online path: the client's own LoadClientImages fills ImageList on a worker thread, and
        /// the finally block builds paths from it the same way as the offline path.
        /// </summary>
        private void LoadImages()
        {
            var dialog = ProgressDialog.Show(this, "", "Loading", true);
            System.Threading.ThreadPool.QueueUserWorkItem(delegate (object stt)
            {
                try
                {
                    // ProgressDialog derives from AlertDialog, hence the cast for SetMessage; the
                    // call is posted to the UI thread because the dialog cannot be touched from
                    // the worker.
                    RunOnUiThread(() => { ((AlertDialog)dialog).SetMessage("Getting Client Images..."); });
                    client.LoadClientImages();
                }
                catch(Exception ex)
                {
                    Logger.CreateLog(ex);
                }
                finally
                {
                    RunOnUiThread(() =>
                    {
                        foreach (var i in client.ImageList)
                        {
                            paths.Add(Path.Combine(Config.ClientPicturesPath, i + ".png"));
                        }

                        imageList.Adapter = new ImageNameAdapter(this, paths);

                        dialog.Hide();
                    });
                }
            });
        }

        /// <summary>
        /// Captures a photo with the media plugin into a fixed name in its own folder, re-encodes
        /// it as PNG under a fresh GUID name in the pictures folder, then deletes the plugin's
        /// file. Format N gives 32 hex digits without dashes, so successive captures get distinct
        /// names.
        /// </summary>
        async void TakePhoto()
        {
            var mediaOptions = new Plugin.Media.Abstractions.StoreCameraMediaOptions()
            {
                PhotoSize = Plugin.Media.Abstractions.PhotoSize.Medium,
                CompressionQuality = 40
            };

            mediaOptions.Name = $"myimage.png";
            mediaOptions.Directory = "sample";

            var file = await Plugin.Media.CrossMedia.Current.TakePhotoAsync(mediaOptions);

            // A cancelled capture yields null and leaves both lists unchanged.
            if (file == null)
                return;

            var imageBytes = File.ReadAllBytes(file.Path);
            var bitmap = Android.Graphics.BitmapFactory.DecodeByteArray(imageBytes, 0, imageBytes.Length);

            var filename = $"{System.Guid.NewGuid().ToString("N")}";
            string path = Path.Combine(Config.ClientPicturesPath, filename + ".png");

            using (var os = new FileStream(path, FileMode.Create))
            {
                // Android ignores the quality argument for PNG, which is lossless; only the
                // plugin's compression setting affected the captured file.
                bitmap.Compress(Android.Graphics.Bitmap.CompressFormat.Png, 100, os);
                os.Close();
            }

            // The bare name goes into ImageList and the full path into paths, matching how the
            // load methods build paths.
            client.ImageList.Add(filename);

            paths.Add(path);

            imageList.Adapter = new ImageNameAdapter(this, paths);

            bool exists = System.IO.File.Exists(file.Path);
            if (exists)
                System.IO.File.Delete(file.Path);
        }

        /// <summary>
        /// position comes from the row's Tag and indexes paths directly.
        /// </summary>
        public void ShowImage(int position)
        {
            string path = paths[position];
            var intent = new Intent(this, typeof(ViewCapturedImagesActivity.ViewImageActivity));
            intent.PutExtra("imagePathIntent", path);
            StartActivity(intent);
        }

        /// <summary>
        /// Removal is refused while offline; when online, the entry at the same index is dropped
        /// from both lists so they stay matched. No file on disk is deleted here.
        /// </summary>
        public void DeleteImage(int position)
        {
            var internet = Xamarin.Essentials.Connectivity.NetworkAccess;
            isOnline = internet != Xamarin.Essentials.NetworkAccess.None;

            if(!isOnline)
            {
                this.DisplayDialog(GetString(Resource.String.alert), "Cannot delete client images without internet connection. Please connect to the internet and try again.");
                return;
            }

            client.ImageList.RemoveAt(position);
            paths.RemoveAt(position);
            RefreshListView();
        }        

        /// <summary>
        /// Replaces the adapter with a new one over the same paths list; assigning Adapter already
        /// makes the ListView query it again.
        /// </summary>
        public void RefreshListView()
        {
            imageList.Adapter = new ImageNameAdapter(this, paths);
            (imageList.Adapter as ImageNameAdapter).NotifyDataSetChanged();
        }

        private void DoneButton_Click(object sender, EventArgs e)
        {
            var internet = Xamarin.Essentials.Connectivity.NetworkAccess;
            isOnline = internet != Xamarin.Essentials.NetworkAccess.None;

            SendImages();
        }

        /// <summary>
        /// The Sending or Saving label and SendClientPictures use the connectivity flag measured at
        /// the Done click. The activity finishes only if the call returns without throwing;
        /// otherwise it stays open so the user can retry.
        /// </summary>
        private void SendImages()
        {
            string text = isOnline ? "Sending..." : "Saving...";

            var dialog = ProgressDialog.Show(this, "", text, true);
            System.Threading.ThreadPool.QueueUserWorkItem(delegate (object stt)
            {
                bool sent = false;
                try
                {
                    client.SendClientPictures(isOnline);
                    sent = true;
                }
                catch (Exception ex)
                {
                    Logger.CreateLog(ex);
                }
                finally
                {
                    RunOnUiThread(() => {
                        dialog.Hide();
                        if (sent)
                            Finish();
                        else
                            this.DisplayDialog(GetString(Resource.String.alert), "Could not send client images. Please try again.");
                    });
                }
            });
        }
    }

    /// <summary>
    /// Adapter with one row per path, showing a preview image and a delete button.
    /// </summary>
    class ImageNameAdapter : BaseAdapter
    {
        ClientImagesActivity activity;
        List<string> paths = new List<string>();

        public ImageNameAdapter(ClientImagesActivity activity, List<string> paths)
        {
            this.activity = activity;
            this.paths = paths;
        }

        public override int Count
        {
            get { return paths.Count; }
        }

        public override Java.Lang.Object GetItem(int position)
        {
            return paths[position];
        }

        public override long GetItemId(int position)
        {
            return position;
        }

        /// <summary>
        /// A non-null convertView is a recycled row whose click handlers are already attached, so
        /// handlers are added only when a row is inflated, which avoids duplicate subscriptions.
        /// Tags are rewritten on every call so that a recycled row reports its current position.
        /// </summary>
        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            bool created = convertView == null;
            var view = convertView ?? activity.LayoutInflater.Inflate(
                Resource.Layout.CapturedImagesDetailRowLayout, parent, false);

            var imageView = view.FindViewById<ImageView>(Resource.Id.imageView);
            var button = view.FindViewById<Button>(Resource.Id.deleteButton);            

            Android.Net.Uri uri = Android.Net.Uri.FromFile(new Java.IO.File(paths[position]));
            imageView.SetImageURI(uri);

            imageView.Tag = position;
            button.Tag = position;

            if (created)
            {
                imageView.Click += Img_Click;
                button.Click += DeleteButton_Click;
            }

            return view;
        }

        /// <summary>
        /// Reads the row index from Tag at click time, then asks for confirmation; DeleteImage runs
        /// only in the yes callback, posted to the UI thread.
        /// </summary>
        private void DeleteButton_Click(object sender, EventArgs e)
        {
            int current = (int)(sender as Button).Tag;

            activity.DisplayDialog(activity.GetString(Resource.String.confirmation_title), activity.GetString(Resource.String.delete_img_confirmation), false, activity.GetString(Resource.String.yes), activity.GetString(Resource.String.no), (b, c) =>
            {
                activity.RunOnUiThread(() =>
                {
                    activity.DeleteImage(current);
                });
            },
            (b, c) => { });
        }

        private void Img_Click(object sender, EventArgs e)
        {
            int current = (int)(sender as ImageView).Tag;
            activity.ShowImage(current);
        }
    }
}
