// Stand-in for Android.Text.InputTypes (Mono.Android): the input kinds of an EditText, with Android's values.
using System;

namespace Android.Text
{
	[Flags]
	public enum InputTypes
	{
		ClassText = 1,
		ClassNumber = 2,
		ClassPhone = 3,
		TextVariationNormal = 0,
		TextVariationPassword = 128,
		NumberFlagSigned = 4096,
		NumberFlagDecimal = 8192,
		TextFlagMultiLine = 131072
	}
}
