// Stand-in for Refractored.Controls.CircleImageView (Refractored.Controls.CircleImageView): an ImageView drawn as a
// circle. One file imports the namespace and uses none of it; the device shows it as the ImageView it is.
using System;
using Android.Content;
using Android.Widget;

namespace Refractored.Controls
{
	public class CircleImageView : ImageView
	{
		public CircleImageView(Context context) : base(context)
		{
		}
	}
}
