/*
 * Wraps a Java connection class so managed code can create it, open or listen on it, read and
 * write bytes, close it, and query its state and configuration text. Each managed member forwards
 * to the Java method of the same name through the shared _members table, turning strings and byte
 * arrays into JNI references and back. The static n_ callbacks and their Get…Handler factories
 * carry calls the other way: when a managed subclass overrides a member, Java invokes the
 * callback, which finds the managed peer and runs the override. Instances come from the static
 * CreateClient and CreateServer factories or from a subclass through the protected constructor.
 */
using System;
using Android.Runtime;
using Java.Interop;

namespace Honeywell.Connection {
	/// <summary>
	/// Maps this type to the named Java class. DoNotGenerateAcw stops the build from emitting a
	/// Java wrapper class for this type, since the Java class already exists.
	/// </summary>
	[global::Android.Runtime.Register ("honeywell/connection/Connection_TCP", DoNotGenerateAcw=true)]
	public class Connection_TCP : global::Honeywell.Connection.ConnectionBase {

		/// <summary>
		/// Hides the base class's class_ref so JNI lookups made through this type resolve against
		/// this Java class rather than the base one.
		/// </summary>
		internal static new IntPtr class_ref {
			get {
				return _members.JniPeerType.PeerReference.Handle;
			}
		}

		/// <summary>Gets information on the public members of the type <c>Honeywell.Connection.Connection_TCP</c>.</summary>
		[global::System.Diagnostics.DebuggerBrowsable (global::System.Diagnostics.DebuggerBrowsableState.Never)]
		[global::System.ComponentModel.EditorBrowsable (global::System.ComponentModel.EditorBrowsableState.Advanced)]
		public override global::Java.Interop.JniPeerMembers JniPeerMembers {
			// Returns the static _members, so base-class invocation helpers resolve method IDs
			// against this class.
			get { return _members; }
		}

		[global::System.Diagnostics.DebuggerBrowsable (global::System.Diagnostics.DebuggerBrowsableState.Never)]
		[global::System.ComponentModel.EditorBrowsable (global::System.ComponentModel.EditorBrowsableState.Advanced)]
		protected override IntPtr ThresholdClass {
			// Both threshold values come from the same _members, so they name this class and its
			// managed type.
			get { return _members.JniPeerType.PeerReference.Handle; }
		}

		[global::System.Diagnostics.DebuggerBrowsable (global::System.Diagnostics.DebuggerBrowsableState.Never)]
		[global::System.ComponentModel.EditorBrowsable (global::System.ComponentModel.EditorBrowsableState.Advanced)]
		protected override global::System.Type ThresholdType {
			get { return _members.ManagedPeerType; }
		}

		/// <summary>
		/// Used by the runtime to wrap an existing Java object without constructing a new one;
		/// transfer says whether this wrapper takes over the incoming reference.
		/// </summary>
		protected Connection_TCP (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer) {}

		[Register (".ctor", "(ZZLjava/lang/String;I)V", "")]
		protected unsafe Connection_TCP (bool isServer, bool isAsync, string targetDevice, int port) : base (IntPtr.Zero, JniHandleOwnership.DoNotTransfer)
		{
			// A non-zero Handle means a Java object already exists and this managed peer is being
			// attached to it, so building another Java object here would create a duplicate.
			if (Handle != IntPtr.Zero)
				return;

			// Java copy of targetDevice as a local reference; the finally block deletes it whether
			// construction succeeds or throws.
			global::System.IntPtr native_targetDevice = global::Android.Runtime.JNIEnv.NewString (targetDevice);
			try {
				// The argument order must follow the JNI signature (ZZLjava/lang/String;I):
				// boolean, boolean, String, int.
				JniArgumentValue* __args = stackalloc JniArgumentValue [4];
				__args [0] = new JniArgumentValue (isServer);
				__args [1] = new JniArgumentValue (isAsync);
				__args [2] = new JniArgumentValue (native_targetDevice);
				__args [3] = new JniArgumentValue (port);
				// GetType() lets a managed subclass be instantiated as its own Java type. The
				// handle is bound to this peer before FinishCreateInstance runs the Java
				// constructor, so any virtual call the constructor makes back into managed code
				// finds this object.
				var __r = _members.InstanceMethods.StartCreateInstance ("(ZZLjava/lang/String;I)V", GetType (), __args);
				SetHandle (__r.Handle, JniHandleOwnership.TransferLocalRef);
				_members.InstanceMethods.FinishCreateInstance ("(ZZLjava/lang/String;I)V", this, __args);
			} finally {
				global::Android.Runtime.JNIEnv.DeleteLocalRef (native_targetDevice);
			}
		}

		/// <summary>
		/// Delegate cached after first use, so each handler below builds its marshalling wrapper
		/// only once.
		/// </summary>
		static Delegate cb_getHasData;
#pragma warning disable 0169
		/// <summary>
		/// Named in the Register attribute on HasData; the runtime calls it when it registers
		/// native methods for a managed subclass that overrides HasData.
		/// </summary>
		static Delegate GetGetHasDataHandler ()
		{
			if (cb_getHasData == null)
				cb_getHasData = JNINativeWrapper.CreateDelegate ((_JniMarshal_PP_Z) n_GetHasData);
			return cb_getHasData;
		}

		/// <summary>
		/// Looks up the managed peer for the Java this without taking ownership of the reference,
		/// then reads the property virtually so a managed override answers the Java caller.
		/// </summary>
		static bool n_GetHasData (IntPtr jnienv, IntPtr native__this)
		{
			global::Honeywell.Connection.Connection_TCP __this = global::Java.Lang.Object.GetObject<global::Honeywell.Connection.Connection_TCP> (jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
			return __this.HasData;
		}
#pragma warning restore 0169

		/// <summary>
		/// Calls the Java getHasData virtually, so an override in a Java subclass, or a managed
		/// override registered through the handler, decides the result.
		/// </summary>
		protected override unsafe bool HasData {
			[Register ("getHasData", "()Z", "GetGetHasDataHandler")]
			get {
				const string __id = "getHasData.()Z";
				try {
					var __rm = _members.InstanceMethods.InvokeVirtualBooleanMethod (__id, this, null);
					return __rm;
				} finally {
				}
			}
		}

		static Delegate cb_getRemoteEnd;
#pragma warning disable 0169
		static Delegate GetGetRemoteEndHandler ()
		{
			if (cb_getRemoteEnd == null)
				cb_getRemoteEnd = JNINativeWrapper.CreateDelegate ((_JniMarshal_PP_L) n_GetRemoteEnd);
			return cb_getRemoteEnd;
		}

		static IntPtr n_GetRemoteEnd (IntPtr jnienv, IntPtr native__this)
		{
			global::Honeywell.Connection.Connection_TCP __this = global::Java.Lang.Object.GetObject<global::Honeywell.Connection.Connection_TCP> (jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
			// Hands Java a new local string reference as the return value.
			return JNIEnv.NewString (__this.RemoteEnd);
		}
#pragma warning restore 0169

		/// <summary>
		/// TransferLocalRef converts the returned Java string and frees its local reference in one
		/// step; a null Java string comes back as null.
		/// </summary>
		public virtual unsafe string RemoteEnd {
			[Register ("getRemoteEnd", "()Ljava/lang/String;", "GetGetRemoteEndHandler")]
			get {
				const string __id = "getRemoteEnd.()Ljava/lang/String;";
				try {
					var __rm = _members.InstanceMethods.InvokeVirtualObjectMethod (__id, this, null);
					return JNIEnv.GetString (__rm.Handle, JniHandleOwnership.TransferLocalRef);
				} finally {
				}
			}
		}

		static Delegate cb_close_Z;
#pragma warning disable 0169
		static Delegate GetClose_ZHandler ()
		{
			if (cb_close_Z == null)
				cb_close_Z = JNINativeWrapper.CreateDelegate ((_JniMarshal_PPZ_V) n_Close_Z);
			return cb_close_Z;
		}

		/// <summary>
		/// Passes the Java caller's isInternalCall flag through unchanged to the managed Close.
		/// </summary>
		static void n_Close_Z (IntPtr jnienv, IntPtr native__this, bool isInternalCall)
		{
			global::Honeywell.Connection.Connection_TCP __this = global::Java.Lang.Object.GetObject<global::Honeywell.Connection.Connection_TCP> (jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
			__this.Close (isInternalCall);
		}
#pragma warning restore 0169

		/// <summary>
		/// Forwards the single boolean to the Java close; nothing is returned and no references
		/// need cleanup.
		/// </summary>
		[Register ("close", "(Z)V", "GetClose_ZHandler")]
		protected override unsafe void Close (bool isInternalCall)
		{
			const string __id = "close.(Z)V";
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [1];
				__args [0] = new JniArgumentValue (isInternalCall);
				_members.InstanceMethods.InvokeVirtualVoidMethod (__id, this, __args);
			} finally {
			}
		}

		static Delegate cb_configCompact;
#pragma warning disable 0169
		static Delegate GetConfigCompactHandler ()
		{
			if (cb_configCompact == null)
				cb_configCompact = JNINativeWrapper.CreateDelegate ((_JniMarshal_PP_L) n_ConfigCompact);
			return cb_configCompact;
		}

		/// <summary>
		/// ConfigCompact, ConfigDetail and ConfigSummary each follow the RemoteEnd pattern: managed
		/// string out as a new Java string, Java string in converted and its local reference freed.
		/// </summary>
		static IntPtr n_ConfigCompact (IntPtr jnienv, IntPtr native__this)
		{
			global::Honeywell.Connection.Connection_TCP __this = global::Java.Lang.Object.GetObject<global::Honeywell.Connection.Connection_TCP> (jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
			return JNIEnv.NewString (__this.ConfigCompact ());
		}
#pragma warning restore 0169

		[Register ("configCompact", "()Ljava/lang/String;", "GetConfigCompactHandler")]
		protected override unsafe string ConfigCompact ()
		{
			const string __id = "configCompact.()Ljava/lang/String;";
			try {
				var __rm = _members.InstanceMethods.InvokeVirtualObjectMethod (__id, this, null);
				return JNIEnv.GetString (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
			}
		}

		static Delegate cb_configDetail;
#pragma warning disable 0169
		static Delegate GetConfigDetailHandler ()
		{
			if (cb_configDetail == null)
				cb_configDetail = JNINativeWrapper.CreateDelegate ((_JniMarshal_PP_L) n_ConfigDetail);
			return cb_configDetail;
		}

		static IntPtr n_ConfigDetail (IntPtr jnienv, IntPtr native__this)
		{
			global::Honeywell.Connection.Connection_TCP __this = global::Java.Lang.Object.GetObject<global::Honeywell.Connection.Connection_TCP> (jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
			return JNIEnv.NewString (__this.ConfigDetail ());
		}
#pragma warning restore 0169

		[Register ("configDetail", "()Ljava/lang/String;", "GetConfigDetailHandler")]
		protected override unsafe string ConfigDetail ()
		{
			const string __id = "configDetail.()Ljava/lang/String;";
			try {
				var __rm = _members.InstanceMethods.InvokeVirtualObjectMethod (__id, this, null);
				return JNIEnv.GetString (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
			}
		}

		static Delegate cb_configSummary;
#pragma warning disable 0169
		static Delegate GetConfigSummaryHandler ()
		{
			if (cb_configSummary == null)
				cb_configSummary = JNINativeWrapper.CreateDelegate ((_JniMarshal_PP_L) n_ConfigSummary);
			return cb_configSummary;
		}

		static IntPtr n_ConfigSummary (IntPtr jnienv, IntPtr native__this)
		{
			global::Honeywell.Connection.Connection_TCP __this = global::Java.Lang.Object.GetObject<global::Honeywell.Connection.Connection_TCP> (jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
			return JNIEnv.NewString (__this.ConfigSummary ());
		}
#pragma warning restore 0169

		[Register ("configSummary", "()Ljava/lang/String;", "GetConfigSummaryHandler")]
		protected override unsafe string ConfigSummary ()
		{
			const string __id = "configSummary.()Ljava/lang/String;";
			try {
				var __rm = _members.InstanceMethods.InvokeVirtualObjectMethod (__id, this, null);
				return JNIEnv.GetString (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
			}
		}

		/// <summary>
		/// Static factory; GetObject returns the managed peer already bound to the returned Java
		/// object if one exists, otherwise it wraps the object with the handle constructor.
		/// </summary>
		[Register ("createClient", "(Ljava/lang/String;I)Lhoneywell/connection/Connection_TCP;", "")]
		public static unsafe global::Honeywell.Connection.Connection_TCP CreateClient (string targetDevice, int port)
		{
			global::System.IntPtr native_targetDevice = global::Android.Runtime.JNIEnv.NewString (targetDevice);
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [2];
				__args [0] = new JniArgumentValue (native_targetDevice);
				__args [1] = new JniArgumentValue (port);
				var __rm = _members.StaticMethods.InvokeObjectMethod ("createClient.(Ljava/lang/String;I)Lhoneywell/connection/Connection_TCP;", __args);
				return global::Java.Lang.Object.GetObject<global::Honeywell.Connection.Connection_TCP> (__rm.Handle, JniHandleOwnership.TransferLocalRef)!;
			} finally {
				global::Android.Runtime.JNIEnv.DeleteLocalRef (native_targetDevice);
			}
		}

		/// <summary>
		/// Same as the two-argument overload, with isAsync appended last to match the signature
		/// order String, int, boolean.
		/// </summary>
		[Register ("createClient", "(Ljava/lang/String;IZ)Lhoneywell/connection/Connection_TCP;", "")]
		public static unsafe global::Honeywell.Connection.Connection_TCP CreateClient (string targetDevice, int port, bool isAsync)
		{
			global::System.IntPtr native_targetDevice = global::Android.Runtime.JNIEnv.NewString (targetDevice);
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [3];
				__args [0] = new JniArgumentValue (native_targetDevice);
				__args [1] = new JniArgumentValue (port);
				__args [2] = new JniArgumentValue (isAsync);
				var __rm = _members.StaticMethods.InvokeObjectMethod ("createClient.(Ljava/lang/String;IZ)Lhoneywell/connection/Connection_TCP;", __args);
				return global::Java.Lang.Object.GetObject<global::Honeywell.Connection.Connection_TCP> (__rm.Handle, JniHandleOwnership.TransferLocalRef)!;
			} finally {
				global::Android.Runtime.JNIEnv.DeleteLocalRef (native_targetDevice);
			}
		}

		/// <summary>
		/// Takes only an int, so no local reference has to be created or deleted around the call.
		/// </summary>
		[Register ("createServer", "(I)Lhoneywell/connection/Connection_TCP;", "")]
		public static unsafe global::Honeywell.Connection.Connection_TCP CreateServer (int port)
		{
			JniArgumentValue* __args = stackalloc JniArgumentValue [1];
			__args [0] = new JniArgumentValue (port);
			var __rm = _members.StaticMethods.InvokeObjectMethod ("createServer.(I)Lhoneywell/connection/Connection_TCP;", __args);
			return global::Java.Lang.Object.GetObject<global::Honeywell.Connection.Connection_TCP> (__rm.Handle, JniHandleOwnership.TransferLocalRef)!;
		}

		static Delegate cb_innerListen;
#pragma warning disable 0169
		static Delegate GetInnerListenHandler ()
		{
			if (cb_innerListen == null)
				cb_innerListen = JNINativeWrapper.CreateDelegate ((_JniMarshal_PP_Z) n_InnerListen);
			return cb_innerListen;
		}

		/// <summary>
		/// Returns the boolean from the managed InnerListen straight to Java; InnerOpen below works
		/// the same way.
		/// </summary>
		static bool n_InnerListen (IntPtr jnienv, IntPtr native__this)
		{
			global::Honeywell.Connection.Connection_TCP __this = global::Java.Lang.Object.GetObject<global::Honeywell.Connection.Connection_TCP> (jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
			return __this.InnerListen ();
		}
#pragma warning restore 0169

		[Register ("innerListen", "()Z", "GetInnerListenHandler")]
		protected override unsafe bool InnerListen ()
		{
			const string __id = "innerListen.()Z";
			try {
				var __rm = _members.InstanceMethods.InvokeVirtualBooleanMethod (__id, this, null);
				return __rm;
			} finally {
			}
		}

		static Delegate cb_innerOpen;
#pragma warning disable 0169
		static Delegate GetInnerOpenHandler ()
		{
			if (cb_innerOpen == null)
				cb_innerOpen = JNINativeWrapper.CreateDelegate ((_JniMarshal_PP_Z) n_InnerOpen);
			return cb_innerOpen;
		}

		static bool n_InnerOpen (IntPtr jnienv, IntPtr native__this)
		{
			global::Honeywell.Connection.Connection_TCP __this = global::Java.Lang.Object.GetObject<global::Honeywell.Connection.Connection_TCP> (jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
			return __this.InnerOpen ();
		}
#pragma warning restore 0169

		[Register ("innerOpen", "()Z", "GetInnerOpenHandler")]
		protected override unsafe bool InnerOpen ()
		{
			const string __id = "innerOpen.()Z";
			try {
				var __rm = _members.InstanceMethods.InvokeVirtualBooleanMethod (__id, this, null);
				return __rm;
			} finally {
			}
		}

		static Delegate cb_innerRead_arrayB;
#pragma warning disable 0169
		static Delegate GetInnerRead_arrayBHandler ()
		{
			if (cb_innerRead_arrayB == null)
				cb_innerRead_arrayB = JNINativeWrapper.CreateDelegate ((_JniMarshal_PPL_I) n_InnerRead_arrayB);
			return cb_innerRead_arrayB;
		}

		/// <summary>
		/// The Java array is copied into a managed byte[] for the override to fill, then copied
		/// back so the Java caller sees the bytes. A null Java array yields a null buffer and skips
		/// the copy back.
		/// </summary>
		static int n_InnerRead_arrayB (IntPtr jnienv, IntPtr native__this, IntPtr native_buffer)
		{
			global::Honeywell.Connection.Connection_TCP __this = global::Java.Lang.Object.GetObject<global::Honeywell.Connection.Connection_TCP> (jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
			byte[]? buffer = (byte[]?) global::Android.Runtime.JNIEnv.GetArray (native_buffer, JniHandleOwnership.DoNotTransfer, typeof (byte));
			int __ret = __this.InnerRead (buffer);
			if (buffer != null)
				global::Android.Runtime.JNIEnv.CopyArray (buffer, native_buffer);
			return __ret;
		}
#pragma warning restore 0169

		[Register ("innerRead", "([B)I", "GetInnerRead_arrayBHandler")]
		protected override unsafe int InnerRead (byte[] buffer)
		{
			const string __id = "innerRead.([B)I";
			// NewArray copies the managed buffer into a fresh Java array. After the Java call the
			// whole array is copied back into buffer, whatever int is returned; for a 512-byte
			// buffer all 512 bytes are copied even if the call returns 10.
			IntPtr native_buffer = global::Android.Runtime.JNIEnv.NewArray (buffer);
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [1];
				__args [0] = new JniArgumentValue (native_buffer);
				var __rm = _members.InstanceMethods.InvokeVirtualInt32Method (__id, this, __args);
				return __rm;
			} finally {
				// Copy-back and local-reference deletion happen only for a non-null buffer.
				if (buffer != null) {
					global::Android.Runtime.JNIEnv.CopyArray (native_buffer, buffer);
					global::Android.Runtime.JNIEnv.DeleteLocalRef (native_buffer);
				}
				// Keeps buffer reachable until the Java call and the copy back have finished.
				global::System.GC.KeepAlive (buffer);
			}
		}

		static Delegate cb_innerWrite_arrayB;
#pragma warning disable 0169
		static Delegate GetInnerWrite_arrayBHandler ()
		{
			if (cb_innerWrite_arrayB == null)
				cb_innerWrite_arrayB = JNINativeWrapper.CreateDelegate ((_JniMarshal_PPL_V) n_InnerWrite_arrayB);
			return cb_innerWrite_arrayB;
		}

		/// <summary>
		/// The array is copied back even after a write, so any change the managed override made to
		/// it reaches the Java caller.
		/// </summary>
		static void n_InnerWrite_arrayB (IntPtr jnienv, IntPtr native__this, IntPtr native_buffer)
		{
			global::Honeywell.Connection.Connection_TCP __this = global::Java.Lang.Object.GetObject<global::Honeywell.Connection.Connection_TCP> (jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
			byte[]? buffer = (byte[]?) global::Android.Runtime.JNIEnv.GetArray (native_buffer, JniHandleOwnership.DoNotTransfer, typeof (byte));
			__this.InnerWrite (buffer);
			if (buffer != null)
				global::Android.Runtime.JNIEnv.CopyArray (buffer, native_buffer);
		}
#pragma warning restore 0169

		[Register ("innerWrite", "([B)V", "GetInnerWrite_arrayBHandler")]
		protected override unsafe void InnerWrite (byte[] buffer)
		{
			const string __id = "innerWrite.([B)V";
			// Same round trip as InnerRead: copy in, Java call, copy back, then delete the local
			// reference.
			IntPtr native_buffer = global::Android.Runtime.JNIEnv.NewArray (buffer);
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [1];
				__args [0] = new JniArgumentValue (native_buffer);
				_members.InstanceMethods.InvokeVirtualVoidMethod (__id, this, __args);
			} finally {
				if (buffer != null) {
					global::Android.Runtime.JNIEnv.CopyArray (native_buffer, buffer);
					global::Android.Runtime.JNIEnv.DeleteLocalRef (native_buffer);
				}
				global::System.GC.KeepAlive (buffer);
			}
		}

		/// <summary>
		/// One table per class, shared by all instances and static calls. It caches JNI method IDs
		/// keyed by strings of the form "name.signature", so every __id above must match a Java
		/// method name and JNI signature exactly or the lookup fails at runtime.
		/// </summary>
		static readonly JniPeerMembers _members =  new XAPeerMembers ("honeywell/connection/Connection_TCP", typeof (Connection_TCP));
	}
}
