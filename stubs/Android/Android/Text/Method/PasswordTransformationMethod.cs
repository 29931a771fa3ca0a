// Stand-in for Android.Text.Method.PasswordTransformationMethod (Mono.Android): shows a TextView's text as dots.
using System;

namespace Android.Text.Method
{
	public class PasswordTransformationMethod : Java.Lang.Object, ITransformationMethod
	{
		public static PasswordTransformationMethod Instance { get; } = new PasswordTransformationMethod();
	}
}
