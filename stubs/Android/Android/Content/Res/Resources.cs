// Stand-in for Android.Content.Res.Resources (Mono.Android): the app's resources: strings and colours from values/*.xml, raw files from the resource folders.
using System;
using System.IO;
using Android.Graphics;
using Android.Util;

namespace Android.Content.Res
{
	public class Resources : Java.Lang.Object
	{
		internal Resources()
		{
		}

		// the device's screen: a 720 x 1280 phone at density 2
		public DisplayMetrics DisplayMetrics
		{
			get { return new DisplayMetrics { Density = 2, WidthPixels = 720, HeightPixels = 1280, Xdpi = 320 }; }
		}

		public Configuration Configuration
		{
			get { return new Configuration { SmallestScreenWidthDp = 360 }; }
		}

		public string GetString(int id)
		{
			return ResourceTable.GetString(id);
		}

		// colors.xml: "#RGB", "#RRGGBB", "#AARRGGBB" or a reference to another colour
		public Color GetColor(int id)
		{
			var value = ResourceTable.Value("color", ResourceTable.NameOf(id));
			if (value == null)
				throw new NotFoundException("Color resource ID #0x" + id.ToString("x"));
			var text = value.Value.Trim();
			while (text.StartsWith("@color/") || text.StartsWith("@android:color/"))
				text = ResourceTable.Value("color", text.Substring(text.IndexOf('/') + 1)).Value.Trim();
			if (text.Length == 4)
				text = "#" + text[1] + text[1] + text[2] + text[2] + text[3] + text[3];
			return new Color(Color.ParseColor(text));
		}

		public Stream OpenRawResource(int id)
		{
			return File.OpenRead(ResourceTable.FilePath(id));
		}

		public class NotFoundException : Exception
		{
			public NotFoundException(string message) : base(message)
			{
			}
		}
	}
}
