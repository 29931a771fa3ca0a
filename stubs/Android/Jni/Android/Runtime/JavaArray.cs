// Stand-in for Android.Runtime.JavaArray<T>: a Java array seen as an IList<T>; reads and writes reach the Java array itself.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Android.Runtime
{
	public static class JavaArray<T>
	{
		public static IList<T> FromJniHandle(IntPtr handle, JniHandleOwnership transfer)
		{
			IList<T> array = (IList<T>)JNIEnv.GetJavaObject(handle);
			if (transfer == JniHandleOwnership.TransferLocalRef)
				JNIEnv.DeleteLocalRef(handle);
			return array;
		}

		public static IntPtr ToLocalJniHandle(IList<T> value)
		{
			return JNIEnv.NewHandle(value?.ToArray());
		}
	}
}
