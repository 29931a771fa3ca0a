// Stand-in for Android.Text.SpannableStringBuilder (Mono.Android): the IEditable an EditText hands out.
using System;

namespace Android.Text
{
	public class SpannableStringBuilder : Java.Lang.Object, IEditable
	{
		readonly string text;

		public SpannableStringBuilder(string text)
		{
			this.text = text ?? string.Empty;
		}

		public int Length()
		{
			return text.Length;
		}

		public char CharAt(int index)
		{
			return text[index];
		}

		public override string ToString()
		{
			return text;
		}
	}
}
