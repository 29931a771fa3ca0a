// Stand-in for Felipecsl.GifImageViewLibrary.GifImageView (GifImageView): an ImageView that plays a GIF given as
// bytes. The device shows still pictures, so the animation shows the GIF's first frame.
using System;
using Android.Content;
using Android.Graphics;
using Android.Widget;

namespace Felipecsl.GifImageViewLibrary
{
	public class GifImageView : ImageView
	{
		byte[] bytes;

		public GifImageView(Context context) : base(context)
		{
		}

		public void SetBytes(byte[] bytes)
		{
			this.bytes = bytes;
		}

		public void StartAnimation()
		{
			if (bytes != null)
				SetImageBitmap(BitmapFactory.DecodeByteArray(bytes, 0, bytes.Length));
		}
	}
}
