// Stand-in for Java.Interop's JniPeerMembers.JniStaticFields: reads and writes the static fields of the Java class.
using System;
using Android.Runtime;

namespace Java.Interop
{
	public partial class JniPeerMembers
	{
		public sealed class JniStaticFields
		{
			readonly JniPeerMembers members;

			internal JniStaticFields(JniPeerMembers members)
			{
				this.members = members;
			}

			public char GetCharValue(string encodedMember)
			{
				return (char)JniType.GetField(members.JniPeerType.JavaClass, encodedMember).GetValue(null);
			}

			public JniObjectReference GetObjectValue(string encodedMember)
			{
				return new JniObjectReference(JNIEnv.NewHandle(JniType.GetField(members.JniPeerType.JavaClass, encodedMember).GetValue(null)));
			}

			public void SetValue(string encodedMember, char value)
			{
				JniType.GetField(members.JniPeerType.JavaClass, encodedMember).SetValue(null, value);
			}

			public void SetValue(string encodedMember, JniObjectReference value)
			{
				JniType.GetField(members.JniPeerType.JavaClass, encodedMember).SetValue(null, JNIEnv.GetJavaObject(value.Handle));
			}
		}
	}
}
