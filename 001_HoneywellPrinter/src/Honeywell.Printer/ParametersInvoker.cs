/*
 * Gives the abstract Parameters type a concrete managed class, so a Java object of that class can
 * be wrapped in managed code even though the base type cannot be instantiated.
 */
using Android.Runtime;
using Java.Interop;
using Java.Lang;
using System;

namespace Honeywell.Printer
{
    [Android.Runtime.Register("honeywell/printer/Parameters", DoNotGenerateAcw = true)]
    internal class ParametersInvoker : Parameters
    {
        /// <summary>
        /// Its own table, keyed to this invoker type, so the peer members and ThresholdType report
        /// the invoker rather than the abstract base.
        /// </summary>
        static readonly JniPeerMembers _members = new XAPeerMembers("honeywell/printer/Parameters", typeof(ParametersInvoker));

        /// <summary>
        /// Only wraps an existing Java object; nothing here creates a new Java instance.
        /// </summary>
        public ParametersInvoker(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer) { }

        [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
        public override global::Java.Interop.JniPeerMembers JniPeerMembers
        {
            get { return _members; }
        }

        [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
        protected override global::System.Type ThresholdType
        {
            get { return _members.ManagedPeerType; }
        }

    }
}
