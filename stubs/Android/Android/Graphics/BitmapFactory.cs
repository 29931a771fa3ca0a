// Stand-in for Android.Graphics.BitmapFactory (Mono.Android): decodes image files (PNG, JPEG, GIF, BMP...) with ImageSharp.
using System;
using System.IO;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Android.Graphics
{
	public class BitmapFactory : Java.Lang.Object
	{
		// like Android, null when the data is not an image
		public static Bitmap DecodeByteArray(byte[] data, int offset, int length)
		{
			return DecodeStream(new MemoryStream(data, offset, length));
		}

		public static Bitmap DecodeStream(Stream stream)
		{
			try
			{
				return new Bitmap(SixLabors.ImageSharp.Image.Load<Rgba32>(stream));
			}
			catch (UnknownImageFormatException)
			{
				return null;
			}
			catch (InvalidImageContentException)
			{
				return null;
			}
		}
	}
}
