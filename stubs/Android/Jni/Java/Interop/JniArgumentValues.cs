// Stand-in helper for Java.Interop's JniArgumentValue* parameters: the arguments of one JNI call. Bindings pass a
// JniArgumentValue* (or null for none); taking them through this class lets calls passing null compile outside unsafe code.
using System;

namespace Java.Interop
{
	public sealed unsafe class JniArgumentValues
	{
		readonly JniArgumentValue* values;

		JniArgumentValues(JniArgumentValue* values)
		{
			this.values = values;
		}

		public static implicit operator JniArgumentValues(JniArgumentValue* values)
		{
			return new JniArgumentValues(values);
		}

		internal object ToObject(int index, Type type)
		{
			return values[index].ToObject(type);
		}
	}
}
