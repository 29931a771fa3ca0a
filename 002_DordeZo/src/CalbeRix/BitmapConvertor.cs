using System;
using Android.Graphics;

namespace CalbeRix
{
	// Turns a picture (the company logo) into the printer's dots: one bit a pixel, 1 for a dark one, the leftmost
	// pixel in the byte's high bit, row after row. Width and height are cut down to whole multiples of 32 pixels,
	// so a row is (width / 32 * 32) / 8 bytes and there are height / 32 * 32 rows, as DataAccess keeps them.
	public class BitmapConvertor
	{
		// a pixel is dark below this brightness (0-255) when none is given; a transparent one is never dark
		const int DefaultThreshold = 128;

		public byte[] convertBitmap(Bitmap inputBitmap, int? threshold)
		{
			int width = inputBitmap.Width / 32 * 32;
			int height = inputBitmap.Height / 32 * 32;
			int rowBytes = width / 8;
			int limit = threshold ?? DefaultThreshold;

			var data = new byte[rowBytes * height];
			for (int y = 0; y < height; y++)
			{
				for (int x = 0; x < width; x++)
				{
					var color = new Color(inputBitmap.GetPixel(x, y));
					int brightness = (color.R * 299 + color.G * 587 + color.B * 114) / 1000;
					if (color.A >= 128 && brightness < limit)
						data[y * rowBytes + x / 8] |= (byte)(0x80 >> (x % 8));
				}
			}
			return data;
		}
	}
}
