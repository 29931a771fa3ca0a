// Stand-in for Android.Widget.ImageView (Mono.Android): an image; the device shows the file of a picture set by its URI.
using System;
using Android.Content;
using Android.Graphics;
using Android.Util;
using Android.Views;

namespace Android.Widget
{
	public class ImageView : View
	{
		public ImageView(Context context) : base(context)
		{
		}

		public ImageView(Context context, IAttributeSet attrs) : base(context, attrs)
		{
		}

		// the stand-in's own: the picture's URI while one set by SetImageURI is shown
		public Android.Net.Uri ImageUri { get; private set; }

		public virtual void SetImageResource(int resId)
		{
			ImageUri = null;
		}

		public virtual void SetImageBitmap(Bitmap bm)
		{
			ImageUri = null;
		}

		public virtual void SetImageURI(Android.Net.Uri uri)
		{
			ImageUri = uri;
		}
	}
}
