// Stand-in for Plugin.Media.Abstractions.StoreCameraMediaOptions (Xam.Plugin.Media): where the camera stores the
// photo (Directory, Name), its size and its JPEG quality.
using System;

namespace Plugin.Media.Abstractions
{
	public class StoreCameraMediaOptions
	{
		public StoreCameraMediaOptions()
		{
			PhotoSize = PhotoSize.Full;
			CompressionQuality = 100;
		}

		public string Directory { get; set; }

		public string Name { get; set; }

		public PhotoSize PhotoSize { get; set; }

		public int CompressionQuality { get; set; }
	}
}
