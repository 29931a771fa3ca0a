// Stand-in for iText.Layout.Element.Image (iText 7): a picture, scaled to fit a box.
using System;
using System.IO;
using iText.IO.Image;
using iText.Layout.Properties;
using PdfSharpCore.Drawing;
using PdfSharpCore.Utils;
using SixLabors.ImageSharp.PixelFormats;
using ImageSource = MigraDocCore.DocumentObjectModel.MigraDoc.DocumentObjectModel.Shapes.ImageSource;

namespace iText.Layout.Element
{
	public class Image : BlockElement
	{
		readonly ImageData data;
		double width;
		double height;
		double paddingLeft;

		public Image(ImageData data)
		{
			this.data = data;
			if (ImageSource.ImageSourceImpl == null)
				ImageSource.ImageSourceImpl = new ImageSharpImageSource<Rgba32>();
			using (var image = Load())
			{
				width = image.PointWidth;
				height = image.PointHeight;
			}
		}

		XImage Load()
		{
			return XImage.FromStream(() => new MemoryStream(data.Bytes));
		}

		public Image ScaleToFit(float fitWidth, float fitHeight)
		{
			double scale = Math.Min(fitWidth / width, fitHeight / height);
			width *= scale;
			height *= scale;
			return this;
		}

		public Image SetPaddingLeft(float padding)
		{
			paddingLeft = padding;
			return this;
		}

		internal override double GetHeight(XGraphics gfx, double areaWidth)
		{
			return height;
		}

		internal override void DrawAt(XGraphics gfx, double x, double y, double areaWidth, HorizontalAlignment alignment)
		{
			double left = x + paddingLeft;
			if ((Alignment ?? alignment) == HorizontalAlignment.CENTER)
				left = x + (areaWidth - width) / 2;
			else if ((Alignment ?? alignment) == HorizontalAlignment.RIGHT)
				left = x + areaWidth - width;
			using (var image = Load())
				gfx.DrawImage(image, left, y, width, height);
		}
	}
}
