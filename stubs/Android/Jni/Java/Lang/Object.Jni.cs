// Stand-in for Java.Lang.Object's JNI side (Mono.Android): the peer's handle to its Java object, its JniPeerMembers,
// and GetObject, which gives the managed peer of a Java object (one peer per Java object).
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using Android.Runtime;
using Java.Interop;

namespace Java.Lang
{
	public partial class Object
	{
		static readonly JniPeerMembers _members = new XAPeerMembers("java/lang/Object", typeof(Object));
		static readonly ConditionalWeakTable<object, Object> peers = new ConditionalWeakTable<object, Object>();

		IntPtr handle;

		public Object(IntPtr handle, JniHandleOwnership transfer)
		{
			SetHandle(handle, transfer);
		}

		public IntPtr Handle
		{
			get { return handle; }
		}

		public virtual JniPeerMembers JniPeerMembers
		{
			get { return _members; }
		}

		protected virtual IntPtr ThresholdClass
		{
			get { return IntPtr.Zero; }
		}

		protected virtual Type ThresholdType
		{
			get { return typeof(Object); }
		}

		// The peer keeps its own reference to the Java object and becomes that object's peer.
		protected void SetHandle(IntPtr value, JniHandleOwnership transfer)
		{
			object java = JNIEnv.GetJavaObject(value);
			handle = JNIEnv.NewHandle(java);
			if (transfer == JniHandleOwnership.TransferLocalRef)
				JNIEnv.DeleteLocalRef(value);
			if (java != null && java != this)
				peers.AddOrUpdate(java, this);
		}

		public static T GetObject<T>(IntPtr handle, JniHandleOwnership transfer) where T : class
		{
			T peer = (T)(object)GetPeer(JNIEnv.GetJavaObject(handle), typeof(T));
			if (transfer == JniHandleOwnership.TransferLocalRef)
				JNIEnv.DeleteLocalRef(handle);
			return peer;
		}

		public static T GetObject<T>(IntPtr jnienv, IntPtr handle, JniHandleOwnership transfer) where T : class
		{
			return GetObject<T>(handle, transfer);
		}

		internal static Object GetPeer(object java, Type type)
		{
			if (java == null)
				return null;
			if (java is Object self)
				return self;
			if (peers.TryGetValue(java, out Object peer))
				return peer;
			object[] arguments = { JNIEnv.NewHandle(java), JniHandleOwnership.TransferLocalRef };
			return (Object)Activator.CreateInstance(JniType.GetPeerType(java, type), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, arguments, null);
		}
	}
}
