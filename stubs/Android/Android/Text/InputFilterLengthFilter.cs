// Stand-in for Android.Text.InputFilterLengthFilter (Mono.Android): caps the length of an EditText's text.
using System;

namespace Android.Text
{
	public class InputFilterLengthFilter : Java.Lang.Object, IInputFilter
	{
		public InputFilterLengthFilter(int max)
		{
		}
	}
}
