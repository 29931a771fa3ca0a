/*
 * Android screen that records that an order got no service. OnCreate finds the order whose id came
 * in the launching intent, makes sure its batch exists, lists the order's stored images and offers
 * either a fixed list of reasons or a free-text field. Photos come from the media plugin and are
 * saved as PNG in the order image store. The nested adapter calls back into ShowImage and
 * DeleteImage. Finishing checks the input, stamps and saves the order, locks the batch and updates
 * today's route. ActivityState holds the order id until the order is finished or dropped as empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Widget;

using DrameTia;

using Plugin.Media;
using Plugin.Media.Abstractions;

using ImageViews.Photo;

namespace CalbeRix
{
	[Activity(Label = "@string/noService", MainLauncher = false, LaunchMode = Android.Content.PM.LaunchMode.SingleTop)]
	[IntentFilter(new string[] { "elmetro.noService" }, 
	              Categories = new[] { "android.intent.category.DEFAULT" })]
	public class NoServiceActivity : ElmetroActivity
	{
		private LinearLayout takeImage;

		private const string orderIdIntent = "orderId";
		private ListView imageList;
		private Button doneButton;
		private EditText reasonText;
		private Button reasonButton;
		// Full file paths, kept in the same order as order.ImageList, so an adapter position
		// indexes both lists.
		List<string> paths = new List<string>();

		private Order order;

		List<Reason> reasons;
		Batch batch;
		Reason selectedReason;

		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
			InitializeActivity();

			int orderId = 0;

			// If the extra is absent, orderId stays 0 and the lookup below searches for id 0.
			if (Intent.Extras != null && Intent.Extras.Get(orderIdIntent) != null)
				orderId = Convert.ToInt32(Intent.Extras.Get(orderIdIntent).ToString());


			// Find the order.
			order = Order.Orders.FirstOrDefault(x => x.OrderId == orderId);
			if (order == null)
			{
				var log1 = "Not found order in No Service activity";
				Logger.CreateLog(log1);

				// Returning here matters because every later step dereferences order.
				GoBackToMainActivity();
				return;
			}

			// Find the batch for this order.
			batch = Batch.List.FirstOrDefault (x => x.Id == order.BatchId);
			// A missing batch is created with the order's BatchId, clocked in now and saved, so
			// Done always has a batch to lock.
			if (batch == null) {
				batch = new Batch (order.Client);
				batch.Id = order.BatchId;
				batch.ClockedIn = DateTime.Now;
				batch.Save ();
			}

			paths = new List<string>();

			List<string> list = new List<string>();
			int count = 1;

			// Show the images
			foreach (var item in order.ImageList)
			{
				var path = System.IO.Path.Combine(Config.OrderImageStorePath, item);

				paths.Add(path);

				list.Add("Capure # " + count.ToString());
				count++;
			}

			imageList.Adapter = new ImageNameAdapter(this, paths);

			reasons = Reason.GetReasonsByType(ReasonType.No_Service);

			// With no configured reasons the user types one, prefilled from the order's existing
			// comments.
			if (reasons.Count == 0)
			{
				// No reason found.
				reasonText.Visibility = Android.Views.ViewStates.Visible;
				reasonButton.Visibility = Android.Views.ViewStates.Gone;

				reasonText.Text = order.Comments ?? "";
			}
			else
			{
				reasonText.Visibility = Android.Views.ViewStates.Gone;
				reasonButton.Visibility = Android.Views.ViewStates.Visible;

				// Preselects the order's stored reason. If none matches, the button is blank and
				// selectedReason stays null, so Done will ask for one.
				selectedReason = reasons.FirstOrDefault(x => x.Id == order.ReasonId);
				reasonButton.Text = selectedReason != null ? selectedReason.Description : "";
			}
		}

		void InitializeActivity()
		{
			SetContentView(Resource.Layout.noservice);
			takeImage = FindViewById<LinearLayout>(Resource.Id.takeImage);

			imageList = FindViewById<ListView>(Resource.Id.imageList);
			doneButton = FindViewById<Button>(Resource.Id.doneButton);
			reasonText = FindViewById<EditText>(Resource.Id.reasonText);
			reasonButton = FindViewById<Button>(Resource.Id.reasonButton);

			doneButton.Click += DoneButton_Click;
			takeImage.Click += TakeImage_Click;
			reasonButton.Click += ReasonButton_Click;
		}

		protected override void OnStart()
		{
			base.OnStart();

			if (order == null)
				return;

			// A state record keyed by this activity's type name stores the order id. It is created
			// only when none exists, so an existing record is kept.
			var savedState = ActivityState.GetState(GetType().FullName);
			if (savedState == null)
			{
				savedState = new ActivityState();
				savedState.ActivityType = GetType().FullName;
				savedState.State[orderIdIntent] = order.OrderId.ToString();
				ActivityState.AddState(savedState);
			}
		}

		public override bool OnKeyDown(Android.Views.Keycode keyCode, Android.Views.KeyEvent e)
		{
			if (keyCode == Android.Views.Keycode.Back)
			{
				// An order that already has a printed id, comments or images goes through Done,
				// which may stop with a dialog. Returning true consumes the key either way.
				if (!IsOrderEmpty())
				{
					DoneButton_Click(null, null);
					return true;
				}
				else
				{
					// An empty order is deleted and its saved state dropped before the default
					// back handling runs.
					order.Delete();

					var state = ActivityState.GetState(GetType().FullName);
					if (state != null)
						ActivityState.RemoveState(state);
				}

				var log = "NoServiceActivity OnKeyDown";
				Logger.CreateLog(log);
			}

			return base.OnKeyDown(keyCode, e);
		}

		bool IsOrderEmpty()
		{
			// Empty means all three are blank; any one of them makes the order non-empty.
			return string.IsNullOrEmpty(order.PrintedOrderId)
				&& string.IsNullOrEmpty(order.Comments)
				&& order.ImageList.Count == 0;
		}

		void ReasonButton_Click(object sender, EventArgs e)
		{
			List<string> reasonList = reasons.Select(x => x.Description).ToList();

			AlertDialog.Builder builder = new AlertDialog.Builder(this);
			builder.SetTitle(GetString(Resource.String.choose_one));
			// -1 means no item starts checked. For example, tapping the third item sets which to 2
			// and OK then assigns reasons[2]. Pressing OK without tapping leaves the current
			// reason unchanged.
			int which = -1;
			builder.SetSingleChoiceItems(reasonList.ToArray(), which, delegate(object sender1, DialogClickEventArgs e1)
			{
				which = e1.Which;
			});
			builder.SetPositiveButton(GetString(Resource.String.ok_text), delegate(object sender1, DialogClickEventArgs e1)
			{
				if (which != -1 && which < reasons.Count)
				{
					selectedReason = reasons[which];
					reasonButton.Text = selectedReason.Description;
				}
			});

			builder.SetNegativeButton(GetString(Resource.String.cancel_text), delegate(object s1, DialogClickEventArgs e1)
			{

			});

			builder.SetCancelable(true);
			var dialog = builder.Create();
			dialog.Show();
		}

		void TakeImage_Click(object sender, EventArgs e)
		{
			TakePhoto();
		}

		// The camera result is awaited on the UI context, so the list and order updates below run
		// after capture. A null file means the capture was cancelled.
		private async void TakePhoto()
		{
			var media = CrossMedia.Current;

			// Take a photo.
			var options = new StoreCameraMediaOptions();
			options.PhotoSize = PhotoSize.Medium;
			options.CompressionQuality = 40;
			options.Name = "myimage.jpg";
			options.Directory = "sample";

			MediaFile file = await media.TakePhotoAsync (options);

			if (file == null)
				return;


			// The captured file is decoded fully into a Bitmap and written again as PNG.
			var bytes = File.ReadAllBytes(file.Path);
			Bitmap sourceBitmap = BitmapFactory.DecodeByteArray(bytes, 0, bytes.Length);

			// The stored name is 32 hex digits with no extension. Only this name goes into
			// ImageList, while paths gets the full path.
			var newPath = Guid.NewGuid().ToString("N");

			var path = System.IO.Path.Combine(Config.OrderImageStorePath, newPath);

			using (var os = new FileStream (path, FileMode.Create)) {
				sourceBitmap.Compress (Bitmap.CompressFormat.Png, 100, os);
				os.Close ();
			}

			order.ImageList.Add(newPath);
			paths.Add(path);
			// The order is saved right away, so a photo stays attached even if Done is never
			// pressed.
			order.Save();

			imageList.Adapter = new ImageNameAdapter(this, paths);

			// The plugin's own copy is removed once the PNG exists.
			if (File.Exists(file.Path))
				File.Delete(file.Path);
		}

		void DoneButton_Click(object sender, EventArgs e)
		{
			int reasonId = 0;
			string reasonDescription = "";

			// Checks run in order: reason first, then the image requirement. Each failure shows a
			// dialog and returns before anything is saved.
			if (reasons.Count == 0)
			{
				if (string.IsNullOrEmpty(reasonText.Text))
				{
					this.DisplayDialog(GetString(Resource.String.info_uppercase), "Please enter the no service reason");
					return;
				}

				reasonDescription = reasonText.Text;
			}
			else
			{
				if (selectedReason == null)
				{
					this.DisplayDialog(GetString(Resource.String.info_uppercase), "Please select the no service reason");
					return;
				}

				reasonId = selectedReason.Id;
				reasonDescription = selectedReason.Description;
			}

			if (Config.ImageInNoServiceMandatory && order.ImageList.Count == 0)
			{
				this.DisplayDialog(GetString(Resource.String.info_uppercase), GetString(Resource.String.image_req));
				return;
			}

			// Assign an id.
			order.PrintedOrderId = InvoiceIdProvider.CurrentProvider().GetId(order);
			order.ReasonId = reasonId;
			order.Comments = reasonDescription;

			// Save the sale.
			order.Save ();

			// The batch is locked and clocked out, then saved separately from the order.
			batch.Status = BatchStatus.Locked;
			batch.ClockedOut = DateTime.Now;
			batch.Save();

			UpdateRoute(true);

			// Go back.
			var savedState = ActivityState.GetState(GetType().FullName);
			if (savedState != null)
				ActivityState.RemoveState(savedState);

			OnBackPressed();
		}

		void UpdateRoute(bool close)
		{
			// Does nothing unless the config flag is set. It then looks for a route dated today
			// whose client matches the order's client. With close true the order's UniqueId is
			// added to that stop; otherwise it is removed.
			if (!Config.CloseRouteInPresale)
				return;

			var route = RouteEx.Routes.FirstOrDefault (x => x.Date.Date == DateTime.Today && x.Client != null 
				&& x.Client.ClientId == order.Client.ClientId);
			if (route == null)
				return;

			if (close)
				route.AddOrderToStop (order.UniqueId);
			else
				route.RemoveOrderFromStop (order.UniqueId);
		}

		public void ShowImage(int position)
		{
			// position comes from the tapped row's tag and indexes paths directly.
			var path = paths[position];

			var intent = new Intent(this, typeof(ViewImageActivity));
			intent.PutExtra(ViewImageActivity.imagePathIntent, path);
			StartActivity(intent);
		}

		public void DeleteImage(int position)
		{
			// After the removal, paths is rebuilt from ImageList and the adapter replaced, so
			// positions match again. For example, deleting position 0 of three images leaves
			// former items 1 and 2 at 0 and 1.
			order.ImageList.RemoveAt(position);

			paths = new List<string>();
			List<string> list = new List<string>();

			int count = 1;
			foreach (var item in order.ImageList)
			{
				var path = System.IO.Path.Combine(Config.OrderImageStorePath, item);

				paths.Add(path);

				list.Add("Capure # " + count.ToString());
				count++;
			}

			imageList.Adapter = new ImageNameAdapter(this, paths);
		}

		private class ImageNameAdapter : BaseAdapter
		{
			NoServiceActivity activity;
			/// <summary>
			/// This is the same list instance the activity passed in. Appends from TakePhoto show
			/// up here, while DeleteImage replaces it with a new adapter.
			/// </summary>
			List<string> paths = new List<string>();

			public ImageNameAdapter(NoServiceActivity activity, List<string> paths)
			{
				this.activity = activity;
				this.paths = paths;
			}

			public override int Count
			{
				get
				{
					return paths.Count;
				}
			}

			public override Java.Lang.Object GetItem(int position)
			{
				return paths[position];
			}

			public override long GetItemId(int position)
			{
				return position;
			}

			public override Android.Views.View GetView(int position, Android.Views.View convertView,
				Android.Views.ViewGroup parent)
			{
				// Handlers are attached only to newly inflated rows. Recycled rows keep theirs,
				// and the Tag is reset on every call, so a click reads the row's current position.
				bool setListener = convertView == null;

				// Create the cell view.
				var row = convertView ?? this.activity.LayoutInflater.Inflate(Resource.Layout.noserviceimagerow, parent, false);

				var img = row.FindViewById<ImageView>(Resource.Id.img);
				var deleteButton = row.FindViewById<Button>(Resource.Id.deleteButton);

				Android.Net.Uri uri = Android.Net.Uri.FromFile(new Java.IO.File(paths[position]));

				img.SetImageURI(uri);
				img.Tag = position;

				deleteButton.Tag = position;

				if (setListener)
				{
					img.Click += Img_Click;
					deleteButton.Click += DeleteButton_Click;
				}

				return row;
			}

			void DeleteButton_Click(object sender, EventArgs e)
			{
				// The position is read when the button is tapped. DeleteImage runs only if the
				// confirmation's positive button is pressed.
				var tag = (int)(sender as Button).Tag;

				activity.DisplayDialog(activity.GetString(Resource.String.warning_uppercase), activity.GetString(Resource.String.delete_image), false, activity.GetString(Resource.String.delete_text).ToUpper(), activity.GetString(Resource.String.cancel_text),
					delegate(object b, DialogClickEventArgs c)
					{
						activity.DeleteImage(tag);
					},
					delegate(object b, DialogClickEventArgs c)
				{

				});
			}

			void Img_Click(object sender, EventArgs e)
			{
				var tag = (int)(sender as ImageView).Tag;
				activity.ShowImage(tag);
			}
		}

		[Activity(Label = "View Image", MainLauncher = false, LaunchMode = Android.Content.PM.LaunchMode.SingleTop)]
		public class ViewImageActivity : ElmetroActivity
		{
			public const string imagePathIntent = "imagePathIntent";

			protected override void OnCreate(Bundle bundle)
			{
				base.OnCreate(bundle);

				SetContentView(Resource.Layout.viewimage);

				// The using block disposes the view wrapper once the image is set. An empty path
				// leaves the view without an image.
				using (PhotoView photoView = FindViewById<PhotoView>(Resource.Id.photo_view))
				{
					string path = "";

					if (Intent.Extras != null && Intent.Extras.Get(imagePathIntent) != null)
						path = Intent.Extras.Get(imagePathIntent).ToString();

					if (!string.IsNullOrEmpty(path))
					{
						Android.Net.Uri uri = Android.Net.Uri.FromFile(new Java.IO.File(path));
						photoView.SetImageURI(uri);
					}
				}
			}
		}
	}
}
