/*
 * Lets managed code drive a Java connection object whose concrete class exists only on the Java
 * side. Each override forwards to the same-named abstract Java method through JNI, looked up by
 * name and signature in the shared _members table, so the Java subclass's implementation runs.
 * String results are converted from returned local references. Byte buffers are copied into a
 * fresh Java array before the call and back into the managed array afterwards.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using Android.Runtime;
using Java.Interop;

namespace Honeywell.Connection {
	[global::Android.Runtime.RegisterAttribute ("honeywell/connection/ConnectionBase", DoNotGenerateAcw=true)]
	internal class ConnectionBaseInvoker : ConnectionBase {
		/// <summary>
		/// Shared by every instance; resolves Java members for the class path given here, keyed by
		/// strings like "getHasData.()Z".
		/// </summary>
		static readonly JniPeerMembers _members = new XAPeerMembers ("honeywell/connection/ConnectionBase", typeof (ConnectionBaseInvoker));

		/// <summary>
		/// Wraps an existing Java object; transfer says how this wrapper treats the JNI reference
		/// it is handed.
		/// </summary>
		public ConnectionBaseInvoker (IntPtr handle, JniHandleOwnership transfer) : base (handle, transfer)
		{
		}

		[DebuggerBrowsable (DebuggerBrowsableState.Never)]
		[EditorBrowsable (EditorBrowsableState.Never)]
		public override JniPeerMembers JniPeerMembers {
			get { return _members; }
		}

		[DebuggerBrowsable (DebuggerBrowsableState.Never)]
		[EditorBrowsable (EditorBrowsableState.Never)]
		protected override Type ThresholdType {
			get { return _members.ManagedPeerType; }
		}

		protected override bool HasData {
			[Register ("getHasData", "()Z", "GetGetHasDataHandler")]
			get {
				// The "()Z" signature means no arguments and a boolean result.
				return _members.InstanceMethods.InvokeAbstractBooleanMethod ("getHasData.()Z", this, null);
			}
		}

		[Register ("close", "(Z)V", "GetClose_ZHandler")]
		protected override unsafe void Close (bool p0)
		{
			JniArgumentValue* __args = stackalloc JniArgumentValue [1];
			__args [0] = new JniArgumentValue (p0);
			_members.InstanceMethods.InvokeAbstractVoidMethod ("close.(Z)V", this, __args);
		}

		[Register ("configCompact", "()Ljava/lang/String;", "GetConfigCompactHandler")]
		protected override string ConfigCompact ()
		{
			var __rm = _members.InstanceMethods.InvokeAbstractObjectMethod ("configCompact.()Ljava/lang/String;", this, null);
			// TransferLocalRef frees the Java string's local reference once it has been converted
			// to a managed string.
			return JNIEnv.GetString (__rm.Handle, JniHandleOwnership.TransferLocalRef);
		}

		[Register ("configDetail", "()Ljava/lang/String;", "GetConfigDetailHandler")]
		protected override string ConfigDetail ()
		{
			var __rm = _members.InstanceMethods.InvokeAbstractObjectMethod ("configDetail.()Ljava/lang/String;", this, null);
			return JNIEnv.GetString (__rm.Handle, JniHandleOwnership.TransferLocalRef);
		}

		[Register ("configSummary", "()Ljava/lang/String;", "GetConfigSummaryHandler")]
		protected override string ConfigSummary ()
		{
			var __rm = _members.InstanceMethods.InvokeAbstractObjectMethod ("configSummary.()Ljava/lang/String;", this, null);
			return JNIEnv.GetString (__rm.Handle, JniHandleOwnership.TransferLocalRef);
		}

		[Register ("innerListen", "()Z", "GetInnerListenHandler")]
		protected override bool InnerListen ()
		{
			return _members.InstanceMethods.InvokeAbstractBooleanMethod ("innerListen.()Z", this, null);
		}

		[Register ("innerOpen", "()Z", "GetInnerOpenHandler")]
		protected override bool InnerOpen ()
		{
			return _members.InstanceMethods.InvokeAbstractBooleanMethod ("innerOpen.()Z", this, null);
		}

		[Register ("innerRead", "([B)I", "GetInnerRead_arrayBHandler")]
		protected override unsafe int InnerRead (byte[] p0)
		{
			// The Java method works on this copy, not on p0 itself, so bytes it reads into the
			// buffer reach the caller only through the copy-back below.
			IntPtr native_p0 = JNIEnv.NewArray (p0);
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [1];
				__args [0] = new JniArgumentValue (native_p0);
				return _members.InstanceMethods.InvokeAbstractInt32Method ("innerRead.([B)I", this, __args);
			} finally {
				// Runs even if the Java call throws: it copies the Java array back into p0, then
				// releases its local reference.
				if (p0 != null) {
					JNIEnv.CopyArray (native_p0, p0);
					JNIEnv.DeleteLocalRef (native_p0);
				}
				// Keeps p0 reachable until the copy-back has finished.
				GC.KeepAlive (p0);
			}
		}

		[Register ("innerWrite", "([B)V", "GetInnerWrite_arrayBHandler")]
		protected override unsafe void InnerWrite (byte[] p0)
		{
			IntPtr native_p0 = JNIEnv.NewArray (p0);
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [1];
				__args [0] = new JniArgumentValue (native_p0);
				_members.InstanceMethods.InvokeAbstractVoidMethod ("innerWrite.([B)V", this, __args);
			} finally {
				if (p0 != null) {
					// As in InnerRead, any changes the Java side made to the buffer are copied
					// back into p0.
					JNIEnv.CopyArray (native_p0, p0);
					JNIEnv.DeleteLocalRef (native_p0);
				}
				GC.KeepAlive (p0);
			}
		}
	}
}
