using System;

namespace DrameTia
{
	// carries a plain .NET object where Android wants a Java object, as a view's tag
	public static class ObjectTypeHelper
	{
		class JavaHolder : Java.Lang.Object
		{
			public object Value;
		}

		public static Java.Lang.Object ToJavaObject<T>(this T value)
		{
			return new JavaHolder { Value = value };
		}

		public static T ToNetObject<T>(this Java.Lang.Object value)
		{
			var holder = value as JavaHolder;
			return holder == null ? default(T) : (T)holder.Value;
		}
	}
}
