// Stand-in for Plugin.Media.Abstractions.MediaFile (Xam.Plugin.Media): the photo the camera stored.
using System;

namespace Plugin.Media.Abstractions
{
	public class MediaFile
	{
		public MediaFile(string path)
		{
			Path = path;
		}

		public string Path { get; private set; }
	}
}
