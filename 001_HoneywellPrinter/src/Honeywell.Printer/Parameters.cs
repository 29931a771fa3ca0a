/*
 * Exposes a Java printer-parameters class to managed code and lets managed subclasses override its
 * members. In one direction, each property or method looks up its Java method through the shared
 * _members table by name and JNI signature, then calls it, converting strings to and from JNI
 * local references. In the other direction, the Register attributes on accessors and methods name
 * a handler that lazily builds and caches a delegate to an n_ callback. When Java calls an
 * overridden method, that callback finds the managed peer for the incoming reference and forwards
 * to the virtual member. The font and multiplier setters are protected, so in managed code only
 * subclasses can call them.
 */
using Android.Runtime;
using Java.Interop;
using Java.Lang;
using System;

namespace Honeywell.Printer
{
    /// <summary>
    /// Binds this type to the Java class path given here; DoNotGenerateAcw means no Java wrapper
    /// class is produced for this type itself, because the Java class already exists.
    /// </summary>
    [Android.Runtime.Register("honeywell/printer/Parameters", DoNotGenerateAcw = true)]
    public abstract class Parameters : Java.Lang.Object
    {
        /// <summary>
        /// One table per type, keyed to the Java class name and this managed type; every call below
        /// resolves its Java method from it with a "name.signature" string, for example
        /// "getFont.()Ljava/lang/String;".
        /// </summary>
        static readonly JniPeerMembers _members = new XAPeerMembers("honeywell/printer/Parameters", typeof(Parameters));

        /// <summary>
        /// Raw JNI class reference for the bound Java class, read from the same peer table.
        /// </summary>
        internal static new IntPtr class_ref
        {
            get { return _members.JniPeerType.PeerReference.Handle; }
        }

        /// <summary>
        /// Returning this table makes the base object route its own JNI calls through the Java
        /// class bound here.
        /// </summary>
        [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
        public override global::Java.Interop.JniPeerMembers JniPeerMembers
        {
            get { return _members; }
        }

        /// <summary>
        /// ThresholdClass and ThresholdType report the Java class and managed type this binding was
        /// made for, which the runtime uses when deciding how to dispatch calls on an instance.
        /// </summary>
        [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
        protected override IntPtr ThresholdClass
        {
            get { return _members.JniPeerType.PeerReference.Handle; }
        }

        [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
        protected override global::System.Type ThresholdType
        {
            get { return _members.ManagedPeerType; }
        }

        /// <summary>
        /// Wraps a Java object that already exists instead of creating one; transfer says whether
        /// this wrapper takes over the given JNI reference.
        /// </summary>
        protected Parameters(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        /// <summary>
        /// Maps to the Java no-argument constructor; the empty handler name means there is no
        /// callback to register for it.
        /// </summary>
        [Android.Runtime.Register(".ctor", "()V", "")]
        public unsafe Parameters() : base(IntPtr.Zero, JniHandleOwnership.DoNotTransfer)
        {
            // A non-zero handle here means a Java object already exists and is being paired with
            // this managed object, so returning early avoids creating a second Java instance.
            if (Handle != IntPtr.Zero)
                return;

            try
            {
                // Construction starts for GetType() rather than for this base type, so a managed
                // subclass gets an instance of its own Java counterpart class.
                var __id = _members.InstanceMethods.StartCreateInstance("()V", GetType(), null);
                // The handle must be set before FinishCreateInstance runs the Java constructor, so
                // a callback that the constructor makes into an overridden member can find this
                // managed peer; TransferLocalRef hands the local reference over to this object.
                SetHandle(__id.Handle, JniHandleOwnership.TransferLocalRef);
                _members.InstanceMethods.FinishCreateInstance("()V", this, null);
            }
            finally
            {
            }
        }

        /// <summary>
        /// Cached callback delegate for getFont, shared by all instances; it stays null until the
        /// runtime asks for it through the handler named in the getter's Register attribute.
        /// </summary>
        static Delegate cb_getFont;
        /// <summary>
        /// The runtime calls this when wiring Java's getFont to a managed override; the first call
        /// wraps n_GetFont in a delegate, and later calls reuse the cached one.
        /// </summary>
        static Delegate GetGetFontHandler()
        {
            if (cb_getFont == null)
                cb_getFont = JNINativeWrapper.CreateDelegate(new _JniMarshal_PP_L(n_GetFont));
            return cb_getFont;
        }

        /// <summary>
        /// Runs when Java calls getFont on an object whose managed type overrides Font.
        /// DoNotTransfer leaves the incoming reference with the caller, and NewString returns a new
        /// Java string reference as the result.
        /// </summary>
        static IntPtr n_GetFont(IntPtr jnienv, IntPtr native__this)
        {
            var __this = Java.Lang.Object.GetObject<Parameters>(jnienv, native__this, JniHandleOwnership.DoNotTransfer);
            return JNIEnv.NewString(__this.Font);
        }

        // Metadata.xml XPath method reference: path="/api/package[@name='honeywell.printer']/class[@name='Parameters']/method[@name='getFont' and count(parameter)=0]"
        public virtual unsafe string Font
        {
            [Register("getFont", "()Ljava/lang/String;", "GetGetFontHandler")]
            get
            {
                try
                {
                    // Calls getFont on this instance; the returned reference is a local one owned
                    // here.
                    JniObjectReference __result = _members.InstanceMethods.InvokeVirtualObjectMethod("getFont.()Ljava/lang/String;", this, null);
                    // TransferLocalRef converts the Java string and releases the local reference
                    // in the same step, so no reference is left behind on each call.
                    return JNIEnv.GetString(__result.Handle, JniHandleOwnership.TransferLocalRef);
                }
                finally
                {
                }
            }
        }

        static Delegate cb_getHorizontalMultiplier;
        static Delegate GetGetHorizontalMultiplierHandler()
        {
            if (cb_getHorizontalMultiplier == null)
                cb_getHorizontalMultiplier = JNINativeWrapper.CreateDelegate(new _JniMarshal_PP_I(n_GetHorizontalMultiplier));
            return cb_getHorizontalMultiplier;
        }

        /// <summary>
        /// Same pattern as the font callback, but for an int result, which crosses JNI without any
        /// conversion or reference handling.
        /// </summary>
        static int n_GetHorizontalMultiplier(IntPtr jnienv, IntPtr native__this)
        {
            var __this = Java.Lang.Object.GetObject<Parameters>(jnienv, native__this, JniHandleOwnership.DoNotTransfer);
            return __this.HorizontalMultiplier;
        }

        // Metadata.xml XPath method reference: path="/api/package[@name='honeywell.printer']/class[@name='Parameters']/method[@name='getHorizontalMultiplier' and count(parameter)=0]"
        public virtual unsafe int HorizontalMultiplier
        {
            [Register("getHorizontalMultiplier", "()I", "GetGetHorizontalMultiplierHandler")]
            get
            {
                try
                {
                    // Ints come back as plain values, so unlike the string getters there is no
                    // reference to release.
                    var __rm = _members.InstanceMethods.InvokeVirtualInt32Method("getHorizontalMultiplier.()I", this, null);
                    return __rm;
                }
                finally
                {
                }
            }
        }

        /// <summary>
        /// The getter and setter of IsInverse each have their own cached delegate, because Java
        /// sees them as two separate methods.
        /// </summary>
        static Delegate cb_getIsInverse;
        static Delegate GetGetIsInverseHandler()
        {
            if (cb_getIsInverse == null)
                cb_getIsInverse = JNINativeWrapper.CreateDelegate(new _JniMarshal_PP_Z(n_GetIsInverse));
            return cb_getIsInverse;
        }

        /// <summary>
        /// Returns the managed property value directly; a JNI boolean needs no conversion step.
        /// </summary>
        static bool n_GetIsInverse(IntPtr jnienv, IntPtr native__this)
        {
            var __this = Java.Lang.Object.GetObject<Parameters>(jnienv, native__this, JniHandleOwnership.DoNotTransfer);
            return __this.IsInverse;
        }

        static Delegate cb_setIsInverse_Z;
        static Delegate GetSetIsInverse_ZHandler()
        {
            if (cb_setIsInverse_Z == null)
                cb_setIsInverse_Z = JNINativeWrapper.CreateDelegate(new _JniMarshal_PPZ_V(n_SetIsInverse_Z));
            return cb_setIsInverse_Z;
        }

        /// <summary>
        /// Called by Java's setIsInverse on an overriding managed type; it assigns through the
        /// property so that the managed setter runs.
        /// </summary>
        static void n_SetIsInverse_Z(IntPtr jnienv, IntPtr native__this, bool isPrintingInverse)
        {
            var __this = Java.Lang.Object.GetObject<Parameters>(jnienv, native__this, JniHandleOwnership.DoNotTransfer);
            __this.IsInverse = isPrintingInverse;
        }

        // Metadata.xml XPath method reference: path="/api/package[@name='honeywell.printer']/class[@name='Parameters']/method[@name='getIsInverse' and count(parameter)=0]"
        // Metadata.xml XPath method reference: path="/api/package[@name='honeywell.printer']/class[@name='Parameters']/method[@name='setIsInverse' and count(parameter)=1 and parameter[1][@type='boolean']]"
        public virtual unsafe bool IsInverse
        {
            [Register("getIsInverse", "()Z", "GetGetIsInverseHandler")]
            get
            {
                try
                {
                    var __rm = _members.InstanceMethods.InvokeVirtualBooleanMethod("getIsInverse.()Z", this, null);
                    return __rm;
                }
                finally
                {
                }
            }
            [Register("setIsInverse", "(Z)V", "GetSetIsInverse_ZHandler")]
            set
            {
                try
                {
                    // One slot for the single boolean parameter in the (Z)V signature; the stack
                    // buffer lives only for the duration of this call.
                    JniArgumentValue* __args = stackalloc JniArgumentValue[1];
                    __args[0] = new JniArgumentValue(value);
                    _members.InstanceMethods.InvokeVirtualVoidMethod("setIsInverse.(Z)V", this, __args);
                }
                finally
                {
                }
            }
        }

        static Delegate cb_getTextEncoding;
        static Delegate GetGetTextEncodingHandler()
        {
            if (cb_getTextEncoding == null)
                cb_getTextEncoding = JNINativeWrapper.CreateDelegate(new _JniMarshal_PP_L(n_GetTextEncoding));
            return cb_getTextEncoding;
        }

        /// <summary>
        /// The text encoding callback follows the font callback: it reads the managed property and
        /// returns a new Java string.
        /// </summary>
        static IntPtr n_GetTextEncoding(IntPtr jnienv, IntPtr native__this)
        {
            var __this = Java.Lang.Object.GetObject<Parameters>(jnienv, native__this, JniHandleOwnership.DoNotTransfer);
            return JNIEnv.NewString(__this.TextEncoding);
        }

        static Delegate cb_setTextEncoding_Ljava_lang_String_;
        static Delegate GetSetTextEncoding_Ljava_lang_String_Handler()
        {
            if (cb_setTextEncoding_Ljava_lang_String_ == null)
                cb_setTextEncoding_Ljava_lang_String_ = JNINativeWrapper.CreateDelegate(new _JniMarshal_PPL_V(n_SetTextEncoding_Ljava_lang_String_));
            return cb_setTextEncoding_Ljava_lang_String_;
        }

        /// <summary>
        /// The incoming Java string stays owned by the caller (DoNotTransfer); only a managed copy
        /// reaches the setter.
        /// </summary>
        static void n_SetTextEncoding_Ljava_lang_String_(IntPtr jnienv, IntPtr native__this, IntPtr native_encoding)
        {
            var __this = Java.Lang.Object.GetObject<Parameters>(jnienv, native__this, JniHandleOwnership.DoNotTransfer);
            var encoding = JNIEnv.GetString(native_encoding, JniHandleOwnership.DoNotTransfer);
            __this.TextEncoding = encoding;
        }

        // Metadata.xml XPath method reference: path="/api/package[@name='honeywell.printer']/class[@name='Parameters']/method[@name='getTextEncoding' and count(parameter)=0]"
        // Metadata.xml XPath method reference: path="/api/package[@name='honeywell.printer']/class[@name='Parameters']/method[@name='setTextEncoding' and count(parameter)=1 and parameter[1][@type='java.lang.String']]"
        public virtual unsafe string TextEncoding
        {
            [Register("getTextEncoding", "()Ljava/lang/String;", "GetGetTextEncodingHandler")]
            get
            {
                try
                {
                    JniObjectReference __result = _members.InstanceMethods.InvokeVirtualObjectMethod("getTextEncoding.()Ljava/lang/String;", this, null);
                    return JNIEnv.GetString(__result.Handle, JniHandleOwnership.TransferLocalRef);
                }
                finally
                {
                }
            }
            [Register("setTextEncoding", "(Ljava/lang/String;)V", "GetSetTextEncoding_Ljava_lang_String_Handler")]
            set
            {
                // Creates a Java string local reference before the call. The finally block deletes
                // it whether or not the Java setter throws, so repeated sets do not leave local
                // references behind.
                IntPtr native_encoding = JNIEnv.NewString(value);
                try
                {
                    JniArgumentValue* __args = stackalloc JniArgumentValue[1];
                    __args[0] = new JniArgumentValue(native_encoding);
                    _members.InstanceMethods.InvokeVirtualVoidMethod("setTextEncoding.(Ljava/lang/String;)V", this, __args);
                }
                finally
                {
                    JNIEnv.DeleteLocalRef(native_encoding);
                }
            }
        }

        static Delegate cb_getVerticalMultiplier;
        static Delegate GetGetVerticalMultiplierHandler()
        {
            if (cb_getVerticalMultiplier == null)
                cb_getVerticalMultiplier = JNINativeWrapper.CreateDelegate(new _JniMarshal_PP_I(n_GetVerticalMultiplier));
            return cb_getVerticalMultiplier;
        }

        /// <summary>
        /// Mirrors the horizontal callback: reads the overridden VerticalMultiplier and returns it
        /// to Java as an int.
        /// </summary>
        static int n_GetVerticalMultiplier(IntPtr jnienv, IntPtr native__this)
        {
            var __this = Java.Lang.Object.GetObject<Parameters>(jnienv, native__this, JniHandleOwnership.DoNotTransfer);
            return __this.VerticalMultiplier;
        }

        // Metadata.xml XPath method reference: path="/api/package[@name='honeywell.printer']/class[@name='Parameters']/method[@name='getVerticalMultiplier' and count(parameter)=0]"
        public virtual unsafe int VerticalMultiplier
        {
            [Register("getVerticalMultiplier", "()I", "GetGetVerticalMultiplierHandler")]
            get
            {
                try
                {
                    var __rm = _members.InstanceMethods.InvokeVirtualInt32Method("getVerticalMultiplier.()I", this, null);
                    return __rm;
                }
                finally
                {
                }
            }
        }

        /// <summary>
        /// Cache for the one-argument setFont callback, kept apart from the two-argument one.
        /// </summary>
        static Delegate cb_setFont_Ljava_lang_String_;
        static Delegate GetSetFont_Ljava_lang_String_Handler()
        {
            if (cb_setFont_Ljava_lang_String_ == null)
                cb_setFont_Ljava_lang_String_ = JNINativeWrapper.CreateDelegate(new _JniMarshal_PPL_V(n_SetFont_Ljava_lang_String_));
            return cb_setFont_Ljava_lang_String_;
        }

        /// <summary>
        /// Forwards Java's one-argument setFont to the protected virtual overload, so a managed
        /// override receives the call.
        /// </summary>
        static void n_SetFont_Ljava_lang_String_(IntPtr jnienv, IntPtr native__this, IntPtr native_fontName)
        {
            var __this = Java.Lang.Object.GetObject<Parameters>(jnienv, native__this, JniHandleOwnership.DoNotTransfer);
            var fontName = JNIEnv.GetString(native_fontName, JniHandleOwnership.DoNotTransfer);
            __this.SetFont(fontName);
        }

        // Metadata.xml XPath method reference: path="/api/package[@name='honeywell.printer']/class[@name='Parameters']/method[@name='setFont' and count(parameter)=1 and parameter[1][@type='java.lang.String']]"
        [Register("setFont", "(Ljava/lang/String;)V", "GetSetFont_Ljava_lang_String_Handler")]
        protected virtual unsafe void SetFont(string? fontName)
        {
            // In managed code only subclasses can call this. The font name goes to Java as a local
            // string reference, which the finally block releases.
            IntPtr native_fontName = JNIEnv.NewString(fontName);
            try
            {
                JniArgumentValue* __args = stackalloc JniArgumentValue[1];
                __args[0] = new JniArgumentValue(native_fontName);
                _members.InstanceMethods.InvokeVirtualVoidMethod("setFont.(Ljava/lang/String;)V", this, __args);
            }
            finally
            {
                JNIEnv.DeleteLocalRef(native_fontName);
            }
        }

        /// <summary>
        /// A separate cache from the one-argument overload, because the two setFont methods differ
        /// only in JNI signature and each needs its own callback.
        /// </summary>
        static Delegate cb_setFont_Ljava_lang_String_I;
        static Delegate GetSetFont_Ljava_lang_String_IHandler()
        {
            if (cb_setFont_Ljava_lang_String_I == null)
                cb_setFont_Ljava_lang_String_I = JNINativeWrapper.CreateDelegate(new _JniMarshal_PPLI_V(n_SetFont_Ljava_lang_String_I));
            return cb_setFont_Ljava_lang_String_I;
        }

        /// <summary>
        /// Converts the name to a managed string and passes the size unchanged to the two-argument
        /// managed overload.
        /// </summary>
        static void n_SetFont_Ljava_lang_String_I(IntPtr jnienv, IntPtr native__this, IntPtr native_fontName, int size)
        {
            var __this = Java.Lang.Object.GetObject<Parameters>(jnienv, native__this, JniHandleOwnership.DoNotTransfer);
            var fontName = JNIEnv.GetString(native_fontName, JniHandleOwnership.DoNotTransfer);
            __this.SetFont(fontName, size);
        }

        // Metadata.xml XPath method reference: path="/api/package[@name='honeywell.printer']/class[@name='Parameters']/method[@name='setFont' and count(parameter)=2 and parameter[1][@type='java.lang.String'] and parameter[2][@type='int']]"
        [Register("setFont", "(Ljava/lang/String;I)V", "GetSetFont_Ljava_lang_String_IHandler")]
        protected virtual unsafe void SetFont(string? fontName, int size)
        {
            IntPtr native_fontName = JNIEnv.NewString(fontName);
            try
            {
                // The argument order must match (Ljava/lang/String;I)V: the font name first, then
                // the size.
                JniArgumentValue* __args = stackalloc JniArgumentValue[2];
                __args[0] = new JniArgumentValue(native_fontName);
                __args[1] = new JniArgumentValue(size);
                _members.InstanceMethods.InvokeVirtualVoidMethod("setFont.(Ljava/lang/String;I)V", this, __args);
            }
            finally
            {
                JNIEnv.DeleteLocalRef(native_fontName);
            }
        }

        /// <summary>
        /// Callback cache for the three-int horizontal multiplier setter.
        /// </summary>
        static Delegate cb_setHorizontalMultiplier_III;
        static Delegate GetSetHorizontalMultiplier_IIIHandler()
        {
            if (cb_setHorizontalMultiplier_III == null)
                cb_setHorizontalMultiplier_III = JNINativeWrapper.CreateDelegate(new _JniMarshal_PPIII_V(n_SetHorizontalMultiplier_III));
            return cb_setHorizontalMultiplier_III;
        }

        /// <summary>
        /// Passes Java's three ints unchanged to the managed override, in the same order.
        /// </summary>
        static void n_SetHorizontalMultiplier_III(IntPtr jnienv, IntPtr native__this, int multiplier, int lowerBound, int upperBound)
        {
            var __this = Java.Lang.Object.GetObject<Parameters>(jnienv, native__this, JniHandleOwnership.DoNotTransfer);
            __this.SetHorizontalMultiplier(multiplier, lowerBound, upperBound);
        }

        // Metadata.xml XPath method reference: path="/api/package[@name='honeywell.printer']/class[@name='Parameters']/method[@name='setHorizontalMultiplier' and count(parameter)=3 and parameter[1][@type='int'] and parameter[2][@type='int'] and parameter[3][@type='int']]"
        [Register("setHorizontalMultiplier", "(III)V", "GetSetHorizontalMultiplier_IIIHandler")]
        protected virtual unsafe void SetHorizontalMultiplier(int multiplier, int lowerBound, int upperBound)
        {
            try
            {
                // Three int slots in the order of (III)V: multiplier, lower bound, upper bound. No
                // bound checks are made here; the values go to Java unchanged.
                JniArgumentValue* __args = stackalloc JniArgumentValue[3];
                __args[0] = new JniArgumentValue(multiplier);
                __args[1] = new JniArgumentValue(lowerBound);
                __args[2] = new JniArgumentValue(upperBound);
                _members.InstanceMethods.InvokeVirtualVoidMethod("setHorizontalMultiplier.(III)V", this, __args);
            }
            finally
            {
            }
        }

        /// <summary>
        /// Callback cache for the three-int vertical multiplier setter.
        /// </summary>
        static Delegate cb_setVerticalMultiplier_III;
        static Delegate GetSetVerticalMultiplier_IIIHandler()
        {
            if (cb_setVerticalMultiplier_III == null)
                cb_setVerticalMultiplier_III = JNINativeWrapper.CreateDelegate(new _JniMarshal_PPIII_V(n_SetVerticalMultiplier_III));
            return cb_setVerticalMultiplier_III;
        }

        static void n_SetVerticalMultiplier_III(IntPtr jnienv, IntPtr native__this, int multiplier, int lowerBound, int upperBound)
        {
            var __this = Java.Lang.Object.GetObject<Parameters>(jnienv, native__this, JniHandleOwnership.DoNotTransfer);
            __this.SetVerticalMultiplier(multiplier, lowerBound, upperBound);
        }

        // Metadata.xml XPath method reference: path="/api/package[@name='honeywell.printer']/class[@name='Parameters']/method[@name='setVerticalMultiplier' and count(parameter)=3 and parameter[1][@type='int'] and parameter[2][@type='int'] and parameter[3][@type='int']]"
        [Register("setVerticalMultiplier", "(III)V", "GetSetVerticalMultiplier_IIIHandler")]
        protected virtual unsafe void SetVerticalMultiplier(int multiplier, int lowerBound, int upperBound)
        {
            try
            {
                // Same argument layout as the horizontal setter, but it calls
                // setVerticalMultiplier.
                JniArgumentValue* __args = stackalloc JniArgumentValue[3];
                __args[0] = new JniArgumentValue(multiplier);
                __args[1] = new JniArgumentValue(lowerBound);
                __args[2] = new JniArgumentValue(upperBound);
                _members.InstanceMethods.InvokeVirtualVoidMethod("setVerticalMultiplier.(III)V", this, __args);
            }
            finally
            {
            }
        }

    }
}
