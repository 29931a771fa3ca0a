// Stand-in for iText.IO.Image.ImageDataFactory (iText 7): a picture from a file or from its bytes.
using System;
using System.IO;

namespace iText.IO.Image
{
	public static class ImageDataFactory
	{
		public static ImageData Create(string filename)
		{
			return new ImageData(File.ReadAllBytes(filename));
		}

		public static ImageData Create(byte[] bytes)
		{
			return new ImageData(bytes);
		}
	}
}
