// Stand-in for Java.Interop's JniArgumentValue: one argument of a JNI call, a primitive or an object handle in one union.
using System;
using System.Runtime.InteropServices;
using Android.Runtime;

namespace Java.Interop
{
	[StructLayout(LayoutKind.Explicit)]
	public struct JniArgumentValue
	{
		[FieldOffset(0)]
		bool z;
		[FieldOffset(0)]
		sbyte b;
		[FieldOffset(0)]
		int i;
		[FieldOffset(0)]
		IntPtr l;

		public JniArgumentValue(bool value)
		{
			this = default;
			z = value;
		}

		public JniArgumentValue(sbyte value)
		{
			this = default;
			b = value;
		}

		public JniArgumentValue(int value)
		{
			this = default;
			i = value;
		}

		public JniArgumentValue(IntPtr value)
		{
			this = default;
			l = value;
		}

		// The value as the Java method's parameter of the given type receives it.
		internal object ToObject(Type type)
		{
			if (type == typeof(bool))
				return z;
			if (type == typeof(sbyte))
				return b;
			if (type == typeof(int))
				return i;
			return JNIEnv.GetJavaObject(l);
		}
	}
}
