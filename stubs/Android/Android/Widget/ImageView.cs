// Stand-in for Android.Widget.ImageView (Mono.Android): an image (the device shows only that it is there).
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

		public virtual void SetImageResource(int resId)
		{
		}

		public virtual void SetImageBitmap(Bitmap bm)
		{
		}

		public virtual void SetImageURI(Android.Net.Uri uri)
		{
		}
	}
}
