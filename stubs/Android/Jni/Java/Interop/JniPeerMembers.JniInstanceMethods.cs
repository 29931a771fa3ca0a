// Stand-in for Java.Interop's JniPeerMembers.JniInstanceMethods: creates Java objects and calls their methods,
// dispatched on the Java object's own class as JNI's virtual calls are.
using System;
using Android.Runtime;

namespace Java.Interop
{
	public partial class JniPeerMembers
	{
		public sealed class JniInstanceMethods
		{
			readonly JniPeerMembers members;

			internal JniInstanceMethods(JniPeerMembers members)
			{
				this.members = members;
			}

			/// <summary>
			/// declaringType is ignored, and the constructor is always looked up on this members'
			/// own Java class, whereas Java.Interop looks it up on the Java class of declaringType.
			/// </summary>
			public JniObjectReference StartCreateInstance(string constructorSignature, Type declaringType, JniArgumentValues parameters)
			{
				Type javaClass = members.JniPeerType.JavaClass;
				object instance = JniType.Invoke(JniType.GetMethod(javaClass, constructorSignature), null, parameters);
				return new JniObjectReference(JNIEnv.NewHandle(instance));
			}

			/// <summary>
			/// The body is empty here because StartCreateInstance has already run the constructor;
			/// Java.Interop runs the constructor in this call when the object was only allocated
			/// and not made with NewObject.
			/// </summary>
			public void FinishCreateInstance(string constructorSignature, Java.Lang.Object self, JniArgumentValues parameters)
			{
			}

			public bool InvokeVirtualBooleanMethod(string encodedMember, Java.Lang.Object self, JniArgumentValues parameters)
			{
				return (bool)Invoke(encodedMember, self, parameters);
			}

			public int InvokeVirtualInt32Method(string encodedMember, Java.Lang.Object self, JniArgumentValues parameters)
			{
				return (int)Invoke(encodedMember, self, parameters);
			}

			public JniObjectReference InvokeVirtualObjectMethod(string encodedMember, Java.Lang.Object self, JniArgumentValues parameters)
			{
				return new JniObjectReference(JNIEnv.NewHandle(Invoke(encodedMember, self, parameters)));
			}

			public void InvokeVirtualVoidMethod(string encodedMember, Java.Lang.Object self, JniArgumentValues parameters)
			{
				Invoke(encodedMember, self, parameters);
			}

			public bool InvokeAbstractBooleanMethod(string encodedMember, Java.Lang.Object self, JniArgumentValues parameters)
			{
				return InvokeVirtualBooleanMethod(encodedMember, self, parameters);
			}

			public int InvokeAbstractInt32Method(string encodedMember, Java.Lang.Object self, JniArgumentValues parameters)
			{
				return InvokeVirtualInt32Method(encodedMember, self, parameters);
			}

			public JniObjectReference InvokeAbstractObjectMethod(string encodedMember, Java.Lang.Object self, JniArgumentValues parameters)
			{
				return InvokeVirtualObjectMethod(encodedMember, self, parameters);
			}

			public void InvokeAbstractVoidMethod(string encodedMember, Java.Lang.Object self, JniArgumentValues parameters)
			{
				InvokeVirtualVoidMethod(encodedMember, self, parameters);
			}

			static object Invoke(string encodedMember, Java.Lang.Object self, JniArgumentValues parameters)
			{
				object target = JNIEnv.GetJavaObject(self.Handle);
				return JniType.Invoke(JniType.GetMethod(target.GetType(), encodedMember), target, parameters);
			}
		}
	}
}
