// Stand-in for Android.Content.Context (Mono.Android): what the app asks of its surroundings, answered by the host.
using System;
using System.IO;
using Android.App;
using Android.Content.PM;
using Android.Content.Res;
using Android.Views;

namespace Android.Content
{
	public abstract class Context : Java.Lang.Object
	{
		public const string LocationService = "location";
		public const string WifiService = "wifi";
		public const string NotificationService = "notification";

		static Resources resources;

		public virtual Resources Resources
		{
			get { return resources ?? (resources = new Resources()); }
		}

		public virtual string PackageName
		{
			get { return Host.PackageName; }
		}

		public virtual PackageManager PackageManager
		{
			get { return PackageManager.Instance; }
		}

		public virtual ContentResolver ContentResolver
		{
			get { return ContentResolver.Instance; }
		}

		public virtual Java.IO.File FilesDir
		{
			get { return new Java.IO.File(Folder("files")); }
		}

		public virtual Java.IO.File GetExternalFilesDir(string type)
		{
			return new Java.IO.File(Folder(Path.Combine("sdcard", "Android", "data", Host.PackageName, "files", type ?? "")));
		}

		internal static string Folder(string name)
		{
			var path = Path.Combine(Host.DataFolder, name);
			Directory.CreateDirectory(path);
			return path;
		}

		public string GetString(int resId)
		{
			return Resources.GetString(resId);
		}

		public abstract void StartActivity(Intent intent);

		public void StartActivity(Type type)
		{
			StartActivity(new Intent(this, type));
		}

		public virtual ISharedPreferences GetSharedPreferences(string name, FileCreationMode mode)
		{
			return SharedPreferences.Open(name);
		}

		public virtual Java.Lang.Object GetSystemService(string name)
		{
			switch (name)
			{
				case LocationService:
					return new Android.Locations.LocationManager();
				case WifiService:
					return new Android.Net.Wifi.WifiManager();
				case NotificationService:
					return NotificationManager.Instance;
			}
			return null;
		}

		public virtual void SendBroadcast(Intent intent)
		{
			Host.SendBroadcast(intent);
		}

		public virtual Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter)
		{
			Host.Receivers.Add(new System.Collections.Generic.KeyValuePair<Context, BroadcastReceiver>(this, receiver));
			Host.Filters[receiver] = filter;
			// Always null here, while Android returns the sticky broadcast that matches the
			// filter, if there is one.
			return null;
		}

		public virtual void UnregisterReceiver(BroadcastReceiver receiver)
		{
			// A receiver that was never registered is ignored silently here, while Android throws
			// IllegalArgumentException.
			Host.Receivers.RemoveAll(r => r.Value == receiver);
			Host.Filters.Remove(receiver);
		}
	}
}
