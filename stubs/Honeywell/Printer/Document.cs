// Stand-in for Honeywell's Java class honeywell.printer.Document (Java SDK): a print job's bytes, kept in a
// ByteArrayOutputStream; text is written in the printer's extended ASCII (code page 437). Members keep their Java names.
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Java.Interop;
using Java.IO;
using Java.Lang;

namespace honeywell.printer
{
	[JniTypeSignature("honeywell/printer/Document")]
	public class Document
	{
		public static char RS = (char)0x1E;
		public static char GS = (char)0x1D;
		public static char ESC = (char)0x1B;
		public static char EOT = (char)0x04;
		protected static byte[] EOL = { 0x0D, 0x0A };

		// The characters of the codes 128 to 255.
		public static readonly Character[] EXTENDED_ASCII = CodePage437().Select(c => new Character(c)).ToArray();

		protected ByteArrayOutputStream m_Document = new ByteArrayOutputStream();
		string m_DefaultFont;
		bool m_IsLandscapeMode;

		public Document()
		{
		}

		public string getDefaultFont()
		{
			return m_DefaultFont;
		}

		public void setDefaultFont(string fontName)
		{
			m_DefaultFont = fontName;
		}

		public bool getIsLandscapeMode()
		{
			return m_IsLandscapeMode;
		}

		public void setIsLandscapeMode(bool isLandscapeMode)
		{
			m_IsLandscapeMode = isLandscapeMode;
		}

		protected void addToDoc(ByteArrayOutputStream dataStream, sbyte data)
		{
			dataStream.Write(data);
		}

		protected void addToDoc(ByteArrayOutputStream dataStream, byte[] data)
		{
			dataStream.Write(data);
		}

		protected void addToDoc(ByteArrayOutputStream dataStream, string text)
		{
			dataStream.Write(decodeAsExtendedASCII(text));
		}

		public void clear()
		{
			m_Document.Reset();
		}

		// ASCII stays as it is, a character of EXTENDED_ASCII becomes its code, anything else '?'.
		protected byte[] decodeAsExtendedASCII(string text)
		{
			byte[] codes = new byte[text.Length];
			for (int i = 0; i < text.Length; i++)
			{
				int index = Array.FindIndex(EXTENDED_ASCII, c => c.CharValue() == text[i]);
				codes[i] = text[i] < 128 ? (byte)text[i] : index >= 0 ? (byte)(128 + index) : (byte)'?';
			}
			return codes;
		}

		public byte[] getDocumentData()
		{
			return m_Document.ToByteArray();
		}

		// Like Java's String.matches: the whole input must match.
		public static bool matches(ICharSequence input, string regex)
		{
			return Regex.IsMatch(input.ToString(), "^(?:" + regex + ")\\z");
		}

		static string CodePage437()
		{
			Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
			return Encoding.GetEncoding(437).GetString(Enumerable.Range(128, 128).Select(i => (byte)i).ToArray());
		}

		[JniTypeSignature("honeywell/printer/Document$PrintingType")]
		public sealed class PrintingType
		{
			public static readonly PrintingType Barcode = new PrintingType("Barcode");
			public static readonly PrintingType Barcode417 = new PrintingType("Barcode417");
			public static readonly PrintingType BarcodeAztec = new PrintingType("BarcodeAztec");
			public static readonly PrintingType BarcodeQR = new PrintingType("BarcodeQR");
			public static readonly PrintingType General = new PrintingType("General");
			public static readonly PrintingType Graphics = new PrintingType("Graphics");
			public static readonly PrintingType Image = new PrintingType("Image");
			public static readonly PrintingType Line = new PrintingType("Line");

			readonly string m_Name;

			PrintingType(string name)
			{
				m_Name = name;
			}

			public static PrintingType[] values()
			{
				return new[] { Barcode, Barcode417, BarcodeAztec, BarcodeQR, General, Graphics, Image, Line };
			}

			public static PrintingType valueOf(string name)
			{
				// An unknown name throws System.ArgumentException here, where a Java enum's
				// valueOf throws IllegalArgumentException. A null name also gives
				// ArgumentException here, instead of Java's NullPointerException.
				return values().FirstOrDefault(v => v.m_Name == name) ?? throw new ArgumentException("No enum constant honeywell.printer.Document.PrintingType." + name);
			}
		}
	}
}
