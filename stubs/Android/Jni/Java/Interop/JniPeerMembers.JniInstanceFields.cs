// Stand-in for Java.Interop's JniPeerMembers.JniInstanceFields: reads and writes the fields of a Java object.
using System;
using Android.Runtime;

namespace Java.Interop
{
	public partial class JniPeerMembers
	{
		public sealed class JniInstanceFields
		{
			internal JniInstanceFields()
			{
			}

			public JniObjectReference GetObjectValue(string encodedMember, Java.Lang.Object self)
			{
				object target = JNIEnv.GetJavaObject(self.Handle);
				return new JniObjectReference(JNIEnv.NewHandle(JniType.GetField(target.GetType(), encodedMember).GetValue(target)));
			}

			public void SetValue(string encodedMember, Java.Lang.Object self, JniObjectReference value)
			{
				object target = JNIEnv.GetJavaObject(self.Handle);
				JniType.GetField(target.GetType(), encodedMember).SetValue(target, JNIEnv.GetJavaObject(value.Handle));
			}
		}
	}
}
