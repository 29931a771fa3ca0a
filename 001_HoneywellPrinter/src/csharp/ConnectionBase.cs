/*
 * Managed wrapper of the Java class honeywell/connection/ConnectionBase: each public method
 * forwards through JNI to the Java method of the same name and signature, found in _members by the
 * id string "name.signature". The protected abstract members carry Register attributes naming the
 * Java methods and signatures they stand for, for subclasses to implement. Read and Write copy the
 * byte array into a Java array for the call and back into the caller's array after it.
 */
using System;
using Android.Runtime;
using Java.Interop;

namespace Honeywell.Connection {
	[global::Android.Runtime.Register ("honeywell/connection/ConnectionBase", DoNotGenerateAcw=true)]
	public abstract class ConnectionBase : global::Java.Lang.Object {

		/// <summary>
		/// The JNI handle of the Java class, taken from the shared _members.
		/// </summary>
		internal static IntPtr class_ref {
			get {
				return _members.JniPeerType.PeerReference.Handle;
			}
		}

		/// <summary>Gets information on the public members of the type <c>Honeywell.Connection.ConnectionBase</c>.</summary>
		[global::System.Diagnostics.DebuggerBrowsable (global::System.Diagnostics.DebuggerBrowsableState.Never)]
		[global::System.ComponentModel.EditorBrowsable (global::System.ComponentModel.EditorBrowsableState.Advanced)]
		public override global::Java.Interop.JniPeerMembers JniPeerMembers {
			get { return _members; }
		}

		/// <summary>
		/// ThresholdClass and ThresholdType give Java.Lang.Object this binding's own Java class and
		/// managed type.
		/// </summary>
		[global::System.Diagnostics.DebuggerBrowsable (global::System.Diagnostics.DebuggerBrowsableState.Never)]
		[global::System.ComponentModel.EditorBrowsable (global::System.ComponentModel.EditorBrowsableState.Advanced)]
		protected override IntPtr ThresholdClass {
			get { return _members.JniPeerType.PeerReference.Handle; }
		}

		[global::System.Diagnostics.DebuggerBrowsable (global::System.Diagnostics.DebuggerBrowsableState.Never)]
		[global::System.ComponentModel.EditorBrowsable (global::System.ComponentModel.EditorBrowsableState.Advanced)]
		protected override global::System.Type ThresholdType {
			get { return _members.ManagedPeerType; }
		}

		/// <summary>
		/// Wraps an existing Java object; transfer says how ownership of that handle passes to this
		/// wrapper.
		/// </summary>
		protected ConnectionBase (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer) {}

		protected abstract bool HasData {
			[Register ("getHasData", "()Z", "GetGetHasDataHandler")] get;
		}

		/// <summary>
		/// The Java signature (Z)V takes a boolean, which keeps this apart from the public
		/// no-argument close()V.
		/// </summary>
		[Register ("close", "(Z)V", "GetClose_ZHandler")]
		protected abstract void Close (bool isInternalCall);

		[Register ("configCompact", "()Ljava/lang/String;", "GetConfigCompactHandler")]
		protected abstract string ConfigCompact ();

		[Register ("configDetail", "()Ljava/lang/String;", "GetConfigDetailHandler")]
		protected abstract string ConfigDetail ();

		[Register ("configSummary", "()Ljava/lang/String;", "GetConfigSummaryHandler")]
		protected abstract string ConfigSummary ();

		[Register ("innerListen", "()Z", "GetInnerListenHandler")]
		protected abstract bool InnerListen ();

		[Register ("innerOpen", "()Z", "GetInnerOpenHandler")]
		protected abstract bool InnerOpen ();

		[Register ("innerRead", "([B)I", "GetInnerRead_arrayBHandler")]
		protected abstract int InnerRead (byte[] buffer);

		[Register ("innerWrite", "([B)V", "GetInnerWrite_arrayBHandler")]
		protected abstract void InnerWrite (byte[] buffer);

		[Register ("open", "()Z", "")]
		public unsafe bool Open ()
		{
			const string __id = "open.()Z";
			try {
				// Invoked virtually, so a Java override of open runs; its boolean result comes
				// back unchanged.
				var __rm = _members.InstanceMethods.InvokeVirtualBooleanMethod (__id, this, null);
				return __rm;
			} finally {
			}
		}

		[Register ("read", "([B)I", "")]
		public unsafe int Read (byte[] buffer)
		{
			const string __id = "read.([B)I";
			// NewArray makes a Java byte array holding the managed buffer's contents, as a local
			// reference that has to be deleted afterwards.
			IntPtr native_buffer = global::Android.Runtime.JNIEnv.NewArray (buffer);
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [1];
				__args [0] = new JniArgumentValue (native_buffer);
				var __rm = _members.InstanceMethods.InvokeVirtualInt32Method (__id, this, __args);
				return __rm;
			} finally {
				if (buffer != null) {
					// Copying back after the call lets the bytes the Java read placed in its array
					// appear in the caller's buffer; this happens only for a non-null buffer.
					global::Android.Runtime.JNIEnv.CopyArray (native_buffer, buffer);
					global::Android.Runtime.JNIEnv.DeleteLocalRef (native_buffer);
				}
				// Keeps buffer reachable until the JNI call and the copy back are over.
				global::System.GC.KeepAlive (buffer);
			}
		}

		[Register ("write", "([B)V", "")]
		public unsafe void Write (byte[] buffer)
		{
			const string __id = "write.([B)V";
			IntPtr native_buffer = global::Android.Runtime.JNIEnv.NewArray (buffer);
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [1];
				__args [0] = new JniArgumentValue (native_buffer);
				_members.InstanceMethods.InvokeVirtualVoidMethod (__id, this, __args);
			} finally {
				if (buffer != null) {
					// Write copies back the same way, so a Java change to the array reaches the
					// caller's buffer too.
					global::Android.Runtime.JNIEnv.CopyArray (native_buffer, buffer);
					global::Android.Runtime.JNIEnv.DeleteLocalRef (native_buffer);
				}
				global::System.GC.KeepAlive (buffer);
			}
		}

		[Register ("close", "()V", "")]
		public unsafe void Close ()
		{
			const string __id = "close.()V";
			try {
				_members.InstanceMethods.InvokeVirtualVoidMethod (__id, this, null);
			} finally {
			}
		}

		/// <summary>
		/// Built once for the Java type name; every member above uses it for the class handle and
		/// the method lookups.
		/// </summary>
		static readonly JniPeerMembers _members = new XAPeerMembers ("honeywell/connection/ConnectionBase", typeof (ConnectionBase));
	}
}
