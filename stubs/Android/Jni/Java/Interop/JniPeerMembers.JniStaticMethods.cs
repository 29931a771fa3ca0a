// Stand-in for Java.Interop's JniPeerMembers.JniStaticMethods: calls the static methods of the Java class.
using System;
using Android.Runtime;

namespace Java.Interop
{
	public partial class JniPeerMembers
	{
		public sealed class JniStaticMethods
		{
			readonly JniPeerMembers members;

			internal JniStaticMethods(JniPeerMembers members)
			{
				this.members = members;
			}

			public bool InvokeBooleanMethod(string encodedMember, JniArgumentValues parameters)
			{
				return (bool)Invoke(encodedMember, parameters);
			}

			public JniObjectReference InvokeObjectMethod(string encodedMember, JniArgumentValues parameters)
			{
				return new JniObjectReference(JNIEnv.NewHandle(Invoke(encodedMember, parameters)));
			}

			object Invoke(string encodedMember, JniArgumentValues parameters)
			{
				return JniType.Invoke(JniType.GetMethod(members.JniPeerType.JavaClass, encodedMember), null, parameters);
			}
		}
	}
}
