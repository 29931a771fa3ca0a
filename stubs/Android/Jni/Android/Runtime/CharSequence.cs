// Stand-in for Android.Runtime.CharSequence: hands a Java.Lang.ICharSequence to Java.
using System;
using Java.Lang;

namespace Android.Runtime
{
	public static class CharSequence
	{
		public static IntPtr ToLocalJniHandle(ICharSequence value)
		{
			return JNIEnv.NewHandle(value);
		}
	}
}
