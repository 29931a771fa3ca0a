// Stand-in for Android.Runtime.JNIEnv: JNI references are handles into one table of Java objects.
// Java strings are .NET strings, Java arrays .NET arrays, Java objects the stand-in's classes (see JniType),
// and Java.Lang.Object's own classes such as ByteArrayOutputStream are their own Java objects.
using System;
using System.Collections.Generic;

namespace Android.Runtime
{
	public static class JNIEnv
	{
		static readonly Dictionary<IntPtr, object> references = new Dictionary<IntPtr, object>();
		static long lastHandle;

		internal static IntPtr NewHandle(object value)
		{
			if (value == null)
				return IntPtr.Zero;
			lock (references)
			{
				IntPtr handle = new IntPtr(++lastHandle);
				references[handle] = value;
				return handle;
			}
		}

		internal static object GetJavaObject(IntPtr handle)
		{
			if (handle == IntPtr.Zero)
				return null;
			lock (references)
			{
				if (!references.TryGetValue(handle, out object value))
					throw new ArgumentException("Invalid JNI reference: " + handle);
				return value;
			}
		}

		public static void DeleteLocalRef(IntPtr handle)
		{
			lock (references)
				references.Remove(handle);
		}

		public static IntPtr NewString(string text)
		{
			return NewHandle(text);
		}

		public static string GetString(IntPtr handle, JniHandleOwnership transfer)
		{
			object value = GetJavaObject(handle);
			if (transfer == JniHandleOwnership.TransferLocalRef)
				DeleteLocalRef(handle);
			return value?.ToString();
		}

		public static IntPtr ToLocalJniHandle(Java.Lang.Object value)
		{
			return value == null ? IntPtr.Zero : NewHandle(GetJavaObject(value.Handle));
		}

		// A Java array holds its own copy of the elements.
		public static IntPtr NewArray<T>(T[] array)
		{
			return NewHandle(array?.Clone());
		}

		public static void CopyArray<T>(IntPtr source, T[] destination)
		{
			Array.Copy((Array)GetJavaObject(source), destination, destination.Length);
		}

		public static void CopyArray<T>(T[] source, IntPtr destination)
		{
			Array.Copy(source, (Array)GetJavaObject(destination), source.Length);
		}

		public static Array GetArray(IntPtr handle, JniHandleOwnership transfer, Type elementType)
		{
			Array java = (Array)GetJavaObject(handle);
			if (transfer == JniHandleOwnership.TransferLocalRef)
				DeleteLocalRef(handle);
			if (java == null)
				return null;
			Array array = Array.CreateInstance(elementType, java.Length);
			for (int i = 0; i < java.Length; i++)
			{
				object item = java.GetValue(i);
				array.SetValue(typeof(Java.Lang.Object).IsAssignableFrom(elementType) ? Java.Lang.Object.GetPeer(item, elementType) : item, i);
			}
			return array;
		}
	}
}
