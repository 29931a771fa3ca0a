// Stand-in for ImageViews.Photo.PhotoView (PhotoView binding): an ImageView the user can pinch to zoom. The device
// has no fingers to pinch with, so it is the ImageView itself.
using System;
using Android.Content;
using Android.Widget;

namespace ImageViews.Photo
{
	public class PhotoView : ImageView
	{
		public PhotoView(Context context) : base(context)
		{
		}
	}
}
