// Stand-in for Android.Graphics.Color (Mono.Android): an ARGB colour value, written from the app's calls.
using System;
using System.Globalization;

namespace Android.Graphics
{
	public struct Color
	{
		int color;

		public Color(int argb)
		{
			color = argb;
		}

		public Color(int r, int g, int b) : this(r, g, b, 255)
		{
		}

		public Color(int r, int g, int b, int a)
		{
			color = (a & 0xFF) << 24 | (r & 0xFF) << 16 | (g & 0xFF) << 8 | (b & 0xFF);
		}

		public byte A
		{
			get { return (byte)(color >> 24); }
		}

		public byte R
		{
			get { return (byte)(color >> 16); }
		}

		public byte G
		{
			get { return (byte)(color >> 8); }
		}

		public byte B
		{
			get { return (byte)color; }
		}

		public int ToArgb()
		{
			return color;
		}

		// "#RRGGBB" or "#AARRGGBB", as in colors.xml
		public static int ParseColor(string colorString)
		{
			// Only "#RRGGBB" and "#AARRGGBB" pass. Colour names such as "red", which Android's
			// parseColor accepts, throw ArgumentException here. Non-hex digits throw
			// FormatException from long.Parse, which is not an ArgumentException.
			if (string.IsNullOrEmpty(colorString) || colorString[0] != '#' || (colorString.Length != 7 && colorString.Length != 9))
				throw new ArgumentException("Unknown color");
			long value = long.Parse(colorString.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
			if (colorString.Length == 7)
				value |= 0xFF000000;
			return (int)value;
		}

		public override string ToString()
		{
			return string.Format("Color [A={0}, R={1}, G={2}, B={3}]", A, R, G, B);
		}

		public static Color Black
		{
			get { return new Color(unchecked((int)0xFF000000)); }
		}

		public static Color BlueViolet
		{
			get { return new Color(unchecked((int)0xFF8A2BE2)); }
		}

		public static Color DarkOrange
		{
			get { return new Color(unchecked((int)0xFFFF8C00)); }
		}

		public static Color ForestGreen
		{
			get { return new Color(unchecked((int)0xFF228B22)); }
		}

		public static Color Gray
		{
			get { return new Color(unchecked((int)0xFF808080)); }
		}

		public static Color Green
		{
			get { return new Color(unchecked((int)0xFF008000)); }
		}

		public static Color LightGray
		{
			get { return new Color(unchecked((int)0xFFD3D3D3)); }
		}

		public static Color Orange
		{
			get { return new Color(unchecked((int)0xFFFFA500)); }
		}

		public static Color Purple
		{
			get { return new Color(unchecked((int)0xFF800080)); }
		}

		public static Color Red
		{
			get { return new Color(unchecked((int)0xFFFF0000)); }
		}

		public static Color White
		{
			get { return new Color(unchecked((int)0xFFFFFFFF)); }
		}
	}
}
