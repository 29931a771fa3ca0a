// Stand-in for Android.Graphics.Bitmap (Mono.Android): an ARGB image in memory, encoded to PNG with ImageSharp.
using System;
using System.IO;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Android.Graphics
{
	public sealed class Bitmap : Java.Lang.Object
	{
		internal Image<Rgba32> Image { get; private set; }

		internal Bitmap(Image<Rgba32> image)
		{
			Image = image;
		}

		public int Width
		{
			get { return Image.Width; }
		}

		public int Height
		{
			get { return Image.Height; }
		}

		public static Bitmap CreateBitmap(int width, int height, Config config)
		{
			return new Bitmap(new Image<Rgba32>(width, height));
		}

		// the ARGB colour of a pixel (read by CalbeRix.BitmapConvertor to turn the company logo into printer dots)
		public int GetPixel(int x, int y)
		{
			var p = Image[x, y];
			return p.A << 24 | p.R << 16 | p.G << 8 | p.B;
		}

		// pixels are ARGB ints, row after row, stride ints apart
		public void SetPixels(int[] pixels, int offset, int stride, int x, int y, int width, int height)
		{
			for (int row = 0; row < height; row++)
			{
				for (int col = 0; col < width; col++)
				{
					uint argb = (uint)pixels[offset + row * stride + col];
					Image[x + col, y + row] = new Rgba32((byte)(argb >> 16), (byte)(argb >> 8), (byte)argb, (byte)(argb >> 24));
				}
			}
		}

		public bool Compress(CompressFormat format, int quality, Stream stream)
		{
			Image.SaveAsPng(stream);
			return true;
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && Image != null)
			{
				Image.Dispose();
				Image = null;
			}
			base.Dispose(disposing);
		}

		public sealed class Config : Java.Lang.Object
		{
			Config()
			{
			}

			public static Config Argb8888 { get; } = new Config();
		}

		public sealed class CompressFormat : Java.Lang.Object
		{
			CompressFormat()
			{
			}

			public static CompressFormat Png { get; } = new CompressFormat();
		}
	}
}
