// Stand-in for Plugin.Media.CrossMedia (Xam.Plugin.Media): the entry to the device's camera. The camera here is
// the device's: NextPhotoPath is the picture file its next shot takes; while it is null the user cancels the camera.
using System;

namespace Plugin.Media
{
	public static class CrossMedia
	{
		static MediaImplementation current;

		// the picture file the camera's next shot takes (JPEG, PNG...), set by the device or a test; one shot uses it up
		public static string NextPhotoPath;

		public static MediaImplementation Current
		{
			get
			{
				if (current == null)
					current = new MediaImplementation();
				return current;
			}
		}
	}
}
