// Stand-in for iText.IO.Image.ImageData (iText 7): the bytes of a picture file (PNG, JPEG...).
using System;

namespace iText.IO.Image
{
	public class ImageData
	{
		internal ImageData(byte[] bytes)
		{
			Bytes = bytes;
		}

		internal byte[] Bytes { get; private set; }
	}
}
