// Stand-in for Xam.Plugin.Media's camera (CrossMedia.Current): takes a photo with the device's camera and stores it
// as Directory/Name in the app's Pictures folder, made smaller and compressed as the options ask.
using System;
using System.IO;
using System.Threading.Tasks;
using Android.App;
using Plugin.Media.Abstractions;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Processing;

namespace Plugin.Media
{
	public class MediaImplementation
	{
		public Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options)
		{
			string picture = CrossMedia.NextPhotoPath;
			CrossMedia.NextPhotoPath = null;

			// the user closed the camera without a picture
			if (string.IsNullOrEmpty(picture))
				return Task.FromResult<MediaFile>(null);

			string folder = Path.Combine(Application.Context.GetExternalFilesDir("Pictures").AbsolutePath, options.Directory);
			Directory.CreateDirectory(folder);
			string path = Path.Combine(folder, options.Name);

			using (var image = Image.Load(picture))
			{
				if (options.PhotoSize == PhotoSize.Medium)
					image.Mutate(x => x.Resize(image.Width / 2, image.Height / 2));

				image.SaveAsJpeg(path, new JpegEncoder { Quality = options.CompressionQuality });
			}

			return Task.FromResult(new MediaFile(path));
		}
	}
}
