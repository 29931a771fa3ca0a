// Stand-in for Honeywell's Java class honeywell.printer.Parameters (Java SDK): how text is printed: font, size
// multipliers within the printer's bounds, inverse, text encoding. Members keep their Java names.
using System;
using Java.Interop;

namespace honeywell.printer
{
	[JniTypeSignature("honeywell/printer/Parameters")]
	public class Parameters
	{
		string m_Font;
		int m_HorizontalMultiplier = 1;
		int m_VerticalMultiplier = 1;
		bool m_IsInverse;
		string m_TextEncoding;

		public Parameters()
		{
		}

		public string getFont()
		{
			return m_Font;
		}

		protected void setFont(string fontName)
		{
			m_Font = fontName;
		}

		protected void setFont(string fontName, int size)
		{
			m_Font = fontName;
		}

		public int getHorizontalMultiplier()
		{
			return m_HorizontalMultiplier;
		}

		protected void setHorizontalMultiplier(int multiplier, int lowerBound, int upperBound)
		{
			m_HorizontalMultiplier = InBounds(multiplier, lowerBound, upperBound);
		}

		public int getVerticalMultiplier()
		{
			return m_VerticalMultiplier;
		}

		protected void setVerticalMultiplier(int multiplier, int lowerBound, int upperBound)
		{
			m_VerticalMultiplier = InBounds(multiplier, lowerBound, upperBound);
		}

		public bool getIsInverse()
		{
			return m_IsInverse;
		}

		public void setIsInverse(bool isPrintingInverse)
		{
			m_IsInverse = isPrintingInverse;
		}

		public string getTextEncoding()
		{
			return m_TextEncoding;
		}

		public void setTextEncoding(string encoding)
		{
			m_TextEncoding = encoding;
		}

		static int InBounds(int multiplier, int lowerBound, int upperBound)
		{
			if (multiplier < lowerBound || multiplier > upperBound)
				throw new ArgumentOutOfRangeException(nameof(multiplier), multiplier, "Multiplier must be between " + lowerBound + " and " + upperBound);
			return multiplier;
		}
	}
}
