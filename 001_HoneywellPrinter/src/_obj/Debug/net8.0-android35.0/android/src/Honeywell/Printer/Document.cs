/*
 * Exposes a Java document class to .NET through JNI. Each property and method packs its arguments
 * as JNI values, calls the Java member by its "name.signature" key through the shared _members
 * table, and converts the result back. Each overridable Java method also has a lazily created
 * delegate getter and an n_ callback, so Java calls on a managed subclass reach the managed
 * override. Local JNI references created for arguments are deleted in finally blocks once the call
 * ends. DocumentInvoker wraps Java instances of the abstract class and supplies the abstract
 * getDocumentData call.
 */
using System;
using System.Collections.Generic;
using Android.Runtime;
using Java.Interop;

namespace Honeywell.Printer
{
	/// <summary>
	/// Binds this abstract type to the existing Java class at this path; DoNotGenerateAcw stops the
	/// build from emitting a second Java wrapper class for it.
	/// </summary>
	[Register("honeywell/printer/Document", DoNotGenerateAcw = true)]
	public abstract class Document : Java.Lang.Object
	{
		/// <summary>
		/// Every field, method and constructor lookup below goes through this table by a
		/// "name.signature" key, and its class reference is what class_ref and ThresholdClass
		/// return.
		/// </summary>
		private static readonly JniPeerMembers _members = new XAPeerMembers("honeywell/printer/Document", typeof(Document));

		/// <summary>
		/// Each cb_ field caches the native-callable delegate for one overridable Java member; it
		/// stays null until its Get...Handler method first runs, and later registrations reuse it.
		/// </summary>
		private static Delegate cb_getDefaultFont;
		private static Delegate cb_setDefaultFont_Ljava_lang_String_;
		private static Delegate cb_getIsLandscapeMode;
		private static Delegate cb_setIsLandscapeMode_Z;
		private static Delegate cb_addToDoc_Ljava_io_ByteArrayOutputStream_B;
		private static Delegate cb_addToDoc_Ljava_io_ByteArrayOutputStream_arrayB;
		private static Delegate cb_addToDoc_Ljava_io_ByteArrayOutputStream_Ljava_lang_String_;
		private static Delegate cb_clear;
		private static Delegate cb_decodeAsExtendedASCII_Ljava_lang_String_;
		private static Delegate cb_getDocumentData;

		/// <summary>
		/// Wraps the nested Java enum. Each static property reads the Java static field of the same
		/// name on every access, so it returns a peer for the Java constant rather than a value
		/// held in C#.
		/// </summary>
		[Register("honeywell/printer/Document$PrintingType", DoNotGenerateAcw = true)]
		protected internal sealed class PrintingType : Java.Lang.Enum
		{
			private static readonly JniPeerMembers _members = new XAPeerMembers("honeywell/printer/Document$PrintingType", typeof(Document.PrintingType));

			/// <summary>
			/// The field key joins the constant name with its JNI type descriptor, which here is
			/// the enum class itself.
			/// </summary>
			[Register("Barcode")]
			public static Document.PrintingType Barcode
			{
				get { return GetValue("Barcode.Lhoneywell/printer/Document$PrintingType;"); }
			}

			[Register("Barcode417")]
			public static Document.PrintingType Barcode417
			{
				get { return GetValue("Barcode417.Lhoneywell/printer/Document$PrintingType;"); }
			}

			[Register("BarcodeAztec")]
			public static Document.PrintingType BarcodeAztec
			{
				get { return GetValue("BarcodeAztec.Lhoneywell/printer/Document$PrintingType;"); }
			}

			[Register("BarcodeQR")]
			public static Document.PrintingType BarcodeQR
			{
				get { return GetValue("BarcodeQR.Lhoneywell/printer/Document$PrintingType;"); }
			}

			[Register("General")]
			public static Document.PrintingType General
			{
				get { return GetValue("General.Lhoneywell/printer/Document$PrintingType;"); }
			}

			[Register("Graphics")]
			public static Document.PrintingType Graphics
			{
				get { return GetValue("Graphics.Lhoneywell/printer/Document$PrintingType;"); }
			}

			[Register("Image")]
			public static Document.PrintingType Image
			{
				get { return GetValue("Image.Lhoneywell/printer/Document$PrintingType;"); }
			}

			[Register("Line")]
			public static Document.PrintingType Line
			{
				get { return GetValue("Line.Lhoneywell/printer/Document$PrintingType;"); }
			}

			/// <summary>
			/// Reads the static object field and wraps it; TransferLocalRef hands the local
			/// reference to the wrapper, so callers never delete it themselves.
			/// </summary>
			private static Document.PrintingType GetValue(string fieldName)
			{
				return Java.Lang.Object.GetObject<Document.PrintingType>(_members.StaticFields.GetObjectValue(fieldName).Handle, JniHandleOwnership.TransferLocalRef);
			}

			internal static IntPtr class_ref
			{
				get { return _members.JniPeerType.PeerReference.Handle; }
			}

			[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
			[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
			public override JniPeerMembers JniPeerMembers
			{
				get { return _members; }
			}

			[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
			[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
			protected override IntPtr ThresholdClass
			{
				get { return _members.JniPeerType.PeerReference.Handle; }
			}

			[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
			[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
			protected override Type ThresholdType
			{
				get { return _members.ManagedPeerType; }
			}

			/// <summary>
			/// Used by the runtime to wrap an existing Java enum object; transfer decides whether
			/// this peer takes over the reference.
			/// </summary>
			internal PrintingType(IntPtr javaReference, JniHandleOwnership transfer)
				: base(javaReference, transfer)
			{
			}

			/// <summary>
			/// Passes name to the Java enum's static valueOf as a new Java string, whose local
			/// reference is deleted in finally even when valueOf throws. The result is typed as
			/// Java.Lang.Enum, so callers cast it to PrintingType.
			/// </summary>
			[Register("valueOf", "(Ljava/lang/String;)Ljava/lang/Enum;", "")]
			public static unsafe Java.Lang.Enum ValueOf(string name)
			{
				IntPtr native_name = JNIEnv.NewString(name);
				try
				{
					JniArgumentValue* args = stackalloc JniArgumentValue[1];
					args[0] = new JniArgumentValue(native_name);
					JniObjectReference result = _members.StaticMethods.InvokeObjectMethod("valueOf.(Ljava/lang/String;)Ljava/lang/Enum;", args);
					return Java.Lang.Object.GetObject<Java.Lang.Enum>(result.Handle, JniHandleOwnership.TransferLocalRef);
				}
				finally
				{
					JNIEnv.DeleteLocalRef(native_name);
				}
			}

			/// <summary>
			/// The Java method takes no arguments, hence the null argument pointer; the returned
			/// Java array becomes a managed PrintingType array in Java's declaration order.
			/// </summary>
			[Register("values", "()[Lhoneywell/printer/Document$PrintingType;", "")]
			public static Document.PrintingType[] Values()
			{
				JniObjectReference result = _members.StaticMethods.InvokeObjectMethod("values.()[Lhoneywell/printer/Document$PrintingType;", null);
				return (Document.PrintingType[])JNIEnv.GetArray(result.Handle, JniHandleOwnership.TransferLocalRef, typeof(Document.PrintingType));
			}
		}

		/// <summary>
		/// Maps the Java static byte-array field EOL; the key suffix [B is the JNI descriptor for
		/// byte[].
		/// </summary>
		[Register("EOL")]
		protected static IList<byte> Eol
		{
			get
			{
				// Wraps the Java array currently stored in the field, taking over the local
				// reference that the field read returned.
				return JavaArray<byte>.FromJniHandle(_members.StaticFields.GetObjectValue("EOL.[B").Handle, JniHandleOwnership.TransferLocalRef);
			}
			set
			{
				// Converts the list into a local Java array, stores it in the static field, then
				// deletes the local reference, because the field keeps its own reference to the
				// array.
				IntPtr native_value = JavaArray<byte>.ToLocalJniHandle(value);
				try
				{
					_members.StaticFields.SetValue("EOL.[B", new JniObjectReference(native_value));
				}
				finally
				{
					JNIEnv.DeleteLocalRef(native_value);
				}
			}
		}

		/// <summary>
		/// RS, GS, ESC and EOT read and write Java static char fields directly, so a set changes
		/// the value that all Java code using the class sees.
		/// </summary>
		[Register("RS")]
		public static char Rs
		{
			get { return _members.StaticFields.GetCharValue("RS.C"); }
			set { _members.StaticFields.SetValue("RS.C", value); }
		}

		[Register("GS")]
		public static char Gs
		{
			get { return _members.StaticFields.GetCharValue("GS.C"); }
			set { _members.StaticFields.SetValue("GS.C", value); }
		}

		[Register("ESC")]
		public static char Esc
		{
			get { return _members.StaticFields.GetCharValue("ESC.C"); }
			set { _members.StaticFields.SetValue("ESC.C", value); }
		}

		[Register("EOT")]
		public static char Eot
		{
			get { return _members.StaticFields.GetCharValue("EOT.C"); }
			set { _members.StaticFields.SetValue("EOT.C", value); }
		}

		/// <summary>
		/// Read-only: the static Java Character array is wrapped on each get, and the property has
		/// no setter to replace it.
		/// </summary>
		[Register("EXTENDED_ASCII")]
		public static IList<Java.Lang.Character> ExtendedAscii
		{
			get
			{
				return JavaArray<Java.Lang.Character>.FromJniHandle(_members.StaticFields.GetObjectValue("EXTENDED_ASCII.[Ljava/lang/Character;").Handle, JniHandleOwnership.TransferLocalRef);
			}
		}

		/// <summary>
		/// Maps the Java instance field m_Document of type ByteArrayOutputStream; each get returns
		/// a peer for whatever stream the field holds at that moment.
		/// </summary>
		[Register("m_Document")]
		protected Java.IO.ByteArrayOutputStream MDocument
		{
			get
			{
				return Java.Lang.Object.GetObject<Java.IO.ByteArrayOutputStream>(_members.InstanceFields.GetObjectValue("m_Document.Ljava/io/ByteArrayOutputStream;", this).Handle, JniHandleOwnership.TransferLocalRef);
			}
			set
			{
				// A local reference to value is made only for the store and deleted right after,
				// since the field then holds the stream by itself.
				IntPtr native_value = JNIEnv.ToLocalJniHandle(value);
				try
				{
					_members.InstanceFields.SetValue("m_Document.Ljava/io/ByteArrayOutputStream;", this, new JniObjectReference(native_value));
				}
				finally
				{
					JNIEnv.DeleteLocalRef(native_value);
				}
			}
		}

		/// <summary>
		/// Raw JNI handle of the Java class, the same one ThresholdClass returns.
		/// </summary>
		internal static IntPtr class_ref
		{
			get { return _members.JniPeerType.PeerReference.Handle; }
		}

		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		public override JniPeerMembers JniPeerMembers
		{
			get { return _members; }
		}

		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		protected override IntPtr ThresholdClass
		{
			get { return _members.JniPeerType.PeerReference.Handle; }
		}

		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		protected override Type ThresholdType
		{
			get { return _members.ManagedPeerType; }
		}

		#region Protected and Private Methods
		/// <summary>
		/// Wraps an existing Java object; transfer says whether this peer now owns the given
		/// reference.
		/// </summary>
		protected Document(IntPtr javaReference, JniHandleOwnership transfer)
			: base(javaReference, transfer)
		{
		}

		/// <summary>
		/// Starts with no handle. If one is already set when the body runs, the Java object exists
		/// and nothing is created.
		/// </summary>
		[Register(".ctor", "()V", "")]
		public Document()
			: base(IntPtr.Zero, JniHandleOwnership.DoNotTransfer)
		{
			if (Handle != IntPtr.Zero)
				return;

			// Passing GetType() lets a managed subclass create an instance of its own Java type,
			// since this abstract class cannot be instantiated itself.
			JniObjectReference instance = _members.InstanceMethods.StartCreateInstance("()V", GetType(), null);
			// The handle must be set before FinishCreateInstance runs the Java no-argument
			// constructor, so that calls made during construction find this peer.
			SetHandle(instance.Handle, JniHandleOwnership.TransferLocalRef);
			_members.InstanceMethods.FinishCreateInstance("()V", this, null);
		}

		/// <summary>
		/// Named in the Register attribute on AddToDoc(stream, sbyte); the runtime calls it when
		/// registering a managed subclass's native methods and gets the cached delegate.
		/// </summary>
		private static Delegate GetAddToDoc_Ljava_io_ByteArrayOutputStream_BHandler()
		{
			if (cb_addToDoc_Ljava_io_ByteArrayOutputStream_B == null)
				cb_addToDoc_Ljava_io_ByteArrayOutputStream_B = JNINativeWrapper.CreateDelegate(new _JniMarshal_PPLB_V(n_AddToDoc_Ljava_io_ByteArrayOutputStream_B));
			return cb_addToDoc_Ljava_io_ByteArrayOutputStream_B;
		}

		/// <summary>
		/// Java-to-managed entry: wraps this and the stream without taking the references, which
		/// belong to the JNI caller, then dispatches virtually so a subclass override runs.
		/// </summary>
		private static void n_AddToDoc_Ljava_io_ByteArrayOutputStream_B(IntPtr jnienv, IntPtr native__this, IntPtr native_dataStream, sbyte data)
		{
			Document document = Java.Lang.Object.GetObject<Document>(jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			Java.IO.ByteArrayOutputStream dataStream = Java.Lang.Object.GetObject<Java.IO.ByteArrayOutputStream>(native_dataStream, JniHandleOwnership.DoNotTransfer);
			document.AddToDoc(dataStream, data);
		}

		[Register("addToDoc", "(Ljava/io/ByteArrayOutputStream;B)V", "GetAddToDoc_Ljava_io_ByteArrayOutputStream_BHandler")]
		protected virtual unsafe void AddToDoc(Java.IO.ByteArrayOutputStream dataStream, sbyte data)
		{
			try
			{
				JniArgumentValue* args = stackalloc JniArgumentValue[2];
				args[0] = new JniArgumentValue(dataStream == null ? IntPtr.Zero : dataStream.Handle);
				args[1] = new JniArgumentValue(data);
				_members.InstanceMethods.InvokeVirtualVoidMethod("addToDoc.(Ljava/io/ByteArrayOutputStream;B)V", this, args);
			}
			finally
			{
				GC.KeepAlive(dataStream);
			}
		}

		private static Delegate GetAddToDoc_Ljava_io_ByteArrayOutputStream_arrayBHandler()
		{
			if (cb_addToDoc_Ljava_io_ByteArrayOutputStream_arrayB == null)
				cb_addToDoc_Ljava_io_ByteArrayOutputStream_arrayB = JNINativeWrapper.CreateDelegate(new _JniMarshal_PPLL_V(n_AddToDoc_Ljava_io_ByteArrayOutputStream_arrayB));
			return cb_addToDoc_Ljava_io_ByteArrayOutputStream_arrayB;
		}

		/// <summary>
		/// After the managed override returns, the possibly changed bytes are copied back into the
		/// Java array, so edits made in place reach the Java caller.
		/// </summary>
		private static void n_AddToDoc_Ljava_io_ByteArrayOutputStream_arrayB(IntPtr jnienv, IntPtr native__this, IntPtr native_dataStream, IntPtr native_data)
		{
			Document document = Java.Lang.Object.GetObject<Document>(jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			Java.IO.ByteArrayOutputStream dataStream = Java.Lang.Object.GetObject<Java.IO.ByteArrayOutputStream>(native_dataStream, JniHandleOwnership.DoNotTransfer);
			byte[] data = (byte[])JNIEnv.GetArray(native_data, JniHandleOwnership.DoNotTransfer, typeof(byte));
			document.AddToDoc(dataStream, data);
			if (data != null)
				JNIEnv.CopyArray(data, native_data);
		}

		[Register("addToDoc", "(Ljava/io/ByteArrayOutputStream;[B)V", "GetAddToDoc_Ljava_io_ByteArrayOutputStream_arrayBHandler")]
		protected virtual unsafe void AddToDoc(Java.IO.ByteArrayOutputStream dataStream, byte[] data)
		{
			IntPtr native_data = JNIEnv.NewArray(data);
			try
			{
				JniArgumentValue* args = stackalloc JniArgumentValue[2];
				args[0] = new JniArgumentValue(dataStream == null ? IntPtr.Zero : dataStream.Handle);
				args[1] = new JniArgumentValue(native_data);
				_members.InstanceMethods.InvokeVirtualVoidMethod("addToDoc.(Ljava/io/ByteArrayOutputStream;[B)V", this, args);
			}
			finally
			{
				if (data != null)
				{
					JNIEnv.CopyArray(native_data, data);
					JNIEnv.DeleteLocalRef(native_data);
				}
				GC.KeepAlive(dataStream);
				GC.KeepAlive(data);
			}
		}

		private static Delegate GetAddToDoc_Ljava_io_ByteArrayOutputStream_Ljava_lang_String_Handler()
		{
			if (cb_addToDoc_Ljava_io_ByteArrayOutputStream_Ljava_lang_String_ == null)
				cb_addToDoc_Ljava_io_ByteArrayOutputStream_Ljava_lang_String_ = JNINativeWrapper.CreateDelegate(new _JniMarshal_PPLL_V(n_AddToDoc_Ljava_io_ByteArrayOutputStream_Ljava_lang_String_));
			return cb_addToDoc_Ljava_io_ByteArrayOutputStream_Ljava_lang_String_;
		}

		/// <summary>
		/// Converts the Java string into a .NET string before calling the managed override; the JNI
		/// references stay owned by the caller.
		/// </summary>
		private static void n_AddToDoc_Ljava_io_ByteArrayOutputStream_Ljava_lang_String_(IntPtr jnienv, IntPtr native__this, IntPtr native_dataStream, IntPtr native_text)
		{
			Document document = Java.Lang.Object.GetObject<Document>(jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			Java.IO.ByteArrayOutputStream dataStream = Java.Lang.Object.GetObject<Java.IO.ByteArrayOutputStream>(native_dataStream, JniHandleOwnership.DoNotTransfer);
			string text = JNIEnv.GetString(native_text, JniHandleOwnership.DoNotTransfer);
			document.AddToDoc(dataStream, text);
		}

		[Register("addToDoc", "(Ljava/io/ByteArrayOutputStream;Ljava/lang/String;)V", "GetAddToDoc_Ljava_io_ByteArrayOutputStream_Ljava_lang_String_Handler")]
		protected virtual unsafe void AddToDoc(Java.IO.ByteArrayOutputStream dataStream, string text)
		{
			IntPtr native_text = JNIEnv.NewString(text);
			try
			{
				JniArgumentValue* args = stackalloc JniArgumentValue[2];
				args[0] = new JniArgumentValue(dataStream == null ? IntPtr.Zero : dataStream.Handle);
				args[1] = new JniArgumentValue(native_text);
				_members.InstanceMethods.InvokeVirtualVoidMethod("addToDoc.(Ljava/io/ByteArrayOutputStream;Ljava/lang/String;)V", this, args);
			}
			finally
			{
				JNIEnv.DeleteLocalRef(native_text);
				GC.KeepAlive(dataStream);
			}
		}

		private static Delegate GetClearHandler()
		{
			if (cb_clear == null)
				cb_clear = JNINativeWrapper.CreateDelegate(new _JniMarshal_PP_V(n_Clear));
			return cb_clear;
		}

		/// <summary>
		/// Java-side clear calls land here and reach the managed Clear, including overrides.
		/// </summary>
		private static void n_Clear(IntPtr jnienv, IntPtr native__this)
		{
			Document document = Java.Lang.Object.GetObject<Document>(jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			document.Clear();
		}

		[Register("clear", "()V", "GetClearHandler")]
		public virtual void Clear()
		{
			_members.InstanceMethods.InvokeVirtualVoidMethod("clear.()V", this, null);
		}

		private static Delegate GetDecodeAsExtendedASCII_Ljava_lang_String_Handler()
		{
			if (cb_decodeAsExtendedASCII_Ljava_lang_String_ == null)
				cb_decodeAsExtendedASCII_Ljava_lang_String_ = JNINativeWrapper.CreateDelegate(new _JniMarshal_PPL_L(n_DecodeAsExtendedASCII_Ljava_lang_String_));
			return cb_decodeAsExtendedASCII_Ljava_lang_String_;
		}

		/// <summary>
		/// The managed result becomes a new Java byte array whose local reference is returned to
		/// Java as the method result.
		/// </summary>
		private static IntPtr n_DecodeAsExtendedASCII_Ljava_lang_String_(IntPtr jnienv, IntPtr native__this, IntPtr native_text)
		{
			Document document = Java.Lang.Object.GetObject<Document>(jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			string text = JNIEnv.GetString(native_text, JniHandleOwnership.DoNotTransfer);
			return JNIEnv.NewArray(document.DecodeAsExtendedASCII(text));
		}

		[Register("decodeAsExtendedASCII", "(Ljava/lang/String;)[B", "GetDecodeAsExtendedASCII_Ljava_lang_String_Handler")]
		protected virtual unsafe byte[] DecodeAsExtendedASCII(string text)
		{
			IntPtr native_text = JNIEnv.NewString(text);
			try
			{
				JniArgumentValue* args = stackalloc JniArgumentValue[1];
				args[0] = new JniArgumentValue(native_text);
				JniObjectReference result = _members.InstanceMethods.InvokeVirtualObjectMethod("decodeAsExtendedASCII.(Ljava/lang/String;)[B", this, args);
				return (byte[])JNIEnv.GetArray(result.Handle, JniHandleOwnership.TransferLocalRef, typeof(byte));
			}
			finally
			{
				JNIEnv.DeleteLocalRef(native_text);
			}
		}

		private static Delegate GetGetDocumentDataHandler()
		{
			if (cb_getDocumentData == null)
				cb_getDocumentData = JNINativeWrapper.CreateDelegate(new _JniMarshal_PP_L(n_GetDocumentData));
			return cb_getDocumentData;
		}

		/// <summary>
		/// Returns the managed subclass's bytes to Java as a new Java array.
		/// </summary>
		private static IntPtr n_GetDocumentData(IntPtr jnienv, IntPtr native__this)
		{
			Document document = Java.Lang.Object.GetObject<Document>(jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			return JNIEnv.NewArray(document.GetDocumentData());
		}

		/// <summary>
		/// Subclasses must supply the document bytes; for Java objects with no managed subclass,
		/// DocumentInvoker makes the call into Java.
		/// </summary>
		[Register("getDocumentData", "()[B", "GetGetDocumentDataHandler")]
		public abstract byte[] GetDocumentData();
		#endregion

		#region Public Properties
		private static Delegate GetGetDefaultFontHandler()
		{
			if (cb_getDefaultFont == null)
				cb_getDefaultFont = JNINativeWrapper.CreateDelegate(new _JniMarshal_PP_L(n_GetDefaultFont));
			return cb_getDefaultFont;
		}

		/// <summary>
		/// Returns the managed font name to Java as a new Java string reference.
		/// </summary>
		private static IntPtr n_GetDefaultFont(IntPtr jnienv, IntPtr native__this)
		{
			Document document = Java.Lang.Object.GetObject<Document>(jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			return JNIEnv.NewString(document.DefaultFont);
		}

		private static Delegate GetSetDefaultFont_Ljava_lang_String_Handler()
		{
			if (cb_setDefaultFont_Ljava_lang_String_ == null)
				cb_setDefaultFont_Ljava_lang_String_ = JNINativeWrapper.CreateDelegate(new _JniMarshal_PPL_V(n_SetDefaultFont_Ljava_lang_String_));
			return cb_setDefaultFont_Ljava_lang_String_;
		}

		/// <summary>
		/// The Java font name is converted before it is assigned, so a subclass's DefaultFont
		/// setter receives a .NET string.
		/// </summary>
		private static void n_SetDefaultFont_Ljava_lang_String_(IntPtr jnienv, IntPtr native__this, IntPtr native_fontName)
		{
			Document document = Java.Lang.Object.GetObject<Document>(jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			string fontName = JNIEnv.GetString(native_fontName, JniHandleOwnership.DoNotTransfer);
			document.DefaultFont = fontName;
		}

		/// <summary>
		/// Each accessor carries its own Register attribute because Java exposes the getter and
		/// setter as two separate methods, each with its own handler.
		/// </summary>
		public virtual unsafe string DefaultFont
		{
			[Register("getDefaultFont", "()Ljava/lang/String;", "GetGetDefaultFontHandler")]
			get
			{
				JniObjectReference result = _members.InstanceMethods.InvokeVirtualObjectMethod("getDefaultFont.()Ljava/lang/String;", this, null);
				// TransferLocalRef lets the conversion delete the Java string's local reference
				// after reading it.
				return JNIEnv.GetString(result.Handle, JniHandleOwnership.TransferLocalRef);
			}
			[Register("setDefaultFont", "(Ljava/lang/String;)V", "GetSetDefaultFont_Ljava_lang_String_Handler")]
			set
			{
				// The Java copy of value is deleted in finally once setDefaultFont returns or
				// throws.
				IntPtr native_value = JNIEnv.NewString(value);
				try
				{
					JniArgumentValue* args = stackalloc JniArgumentValue[1];
					args[0] = new JniArgumentValue(native_value);
					_members.InstanceMethods.InvokeVirtualVoidMethod("setDefaultFont.(Ljava/lang/String;)V", this, args);
				}
				finally
				{
					JNIEnv.DeleteLocalRef(native_value);
				}
			}
		}

		private static Delegate GetGetIsLandscapeModeHandler()
		{
			if (cb_getIsLandscapeMode == null)
				cb_getIsLandscapeMode = JNINativeWrapper.CreateDelegate(new _JniMarshal_PP_Z(n_GetIsLandscapeMode));
			return cb_getIsLandscapeMode;
		}

		/// <summary>
		/// The flag crosses JNI as a plain boolean, so no reference needs converting or freeing.
		/// </summary>
		private static bool n_GetIsLandscapeMode(IntPtr jnienv, IntPtr native__this)
		{
			Document document = Java.Lang.Object.GetObject<Document>(jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			return document.IsLandscapeMode;
		}

		private static Delegate GetSetIsLandscapeMode_ZHandler()
		{
			if (cb_setIsLandscapeMode_Z == null)
				cb_setIsLandscapeMode_Z = JNINativeWrapper.CreateDelegate(new _JniMarshal_PPZ_V(n_SetIsLandscapeMode_Z));
			return cb_setIsLandscapeMode_Z;
		}

		private static void n_SetIsLandscapeMode_Z(IntPtr jnienv, IntPtr native__this, bool isLandscapeMode)
		{
			Document document = Java.Lang.Object.GetObject<Document>(jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			document.IsLandscapeMode = isLandscapeMode;
		}

		/// <summary>
		/// Getter and setter call the Java accessors virtually, so a Java subclass's overrides
		/// apply.
		/// </summary>
		public virtual unsafe bool IsLandscapeMode
		{
			[Register("getIsLandscapeMode", "()Z", "GetGetIsLandscapeModeHandler")]
			get
			{
				return _members.InstanceMethods.InvokeVirtualBooleanMethod("getIsLandscapeMode.()Z", this, null);
			}
			[Register("setIsLandscapeMode", "(Z)V", "GetSetIsLandscapeMode_ZHandler")]
			set
			{
				// A single boolean argument needs no local reference and so no finally block.
				JniArgumentValue* args = stackalloc JniArgumentValue[1];
				args[0] = new JniArgumentValue(value);
				_members.InstanceMethods.InvokeVirtualVoidMethod("setIsLandscapeMode.(Z)V", this, args);
			}
		}
		#endregion

		#region Public Methods
		/// <summary>
		/// Converts input into a local Java reference and regex into a Java string, calls the
		/// static Java matches, and deletes both references in finally. KeepAlive holds input until
		/// its reference is gone.
		/// </summary>
		[Register("matches", "(Ljava/lang/CharSequence;Ljava/lang/String;)Z", "")]
		public static unsafe bool Matches(Java.Lang.ICharSequence input, string regex)
		{
			IntPtr native_input = CharSequence.ToLocalJniHandle(input);
			IntPtr native_regex = JNIEnv.NewString(regex);
			try
			{
				JniArgumentValue* args = stackalloc JniArgumentValue[2];
				args[0] = new JniArgumentValue(native_input);
				args[1] = new JniArgumentValue(native_regex);
				return _members.StaticMethods.InvokeBooleanMethod("matches.(Ljava/lang/CharSequence;Ljava/lang/String;)Z", args);
			}
			finally
			{
				JNIEnv.DeleteLocalRef(native_input);
				JNIEnv.DeleteLocalRef(native_regex);
				GC.KeepAlive(input);
			}
		}

		/// <summary>
		/// Wraps a .NET string in a temporary Java string, with null kept as null, so callers need
		/// no ICharSequence; the temporary is disposed after the result is read.
		/// </summary>
		public static bool Matches(string input, string regex)
		{
			Java.Lang.String javaInput = input == null ? null : new Java.Lang.String(input);
			bool result = Matches(javaInput, regex);
			javaInput?.Dispose();
			return result;
		}
		#endregion
	}

	/// <summary>
	/// Concrete peer for Java objects typed only as the abstract class, so the runtime can wrap
	/// such objects and call getDocumentData on them.
	/// </summary>
	[Register("honeywell/printer/Document", DoNotGenerateAcw = true)]
	internal class DocumentInvoker : Document
	{
		/// <summary>
		/// Its own table, keyed to DocumentInvoker, so ThresholdType reports this class while the
		/// Java class path stays the same.
		/// </summary>
		private static readonly JniPeerMembers _members = new XAPeerMembers("honeywell/printer/Document", typeof(DocumentInvoker));

		/// <summary>
		/// Wraps an existing Java object; this type is created by the runtime when wrapping, not by
		/// constructing a new Java instance.
		/// </summary>
		public DocumentInvoker(IntPtr handle, JniHandleOwnership transfer)
			: base(handle, transfer)
		{
		}

		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		public override JniPeerMembers JniPeerMembers
		{
			get { return _members; }
		}

		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		protected override Type ThresholdType
		{
			get { return _members.ManagedPeerType; }
		}

		[Register("getDocumentData", "()[B", "GetGetDocumentDataHandler")]
		public override byte[] GetDocumentData()
		{
			JniObjectReference result = _members.InstanceMethods.InvokeAbstractObjectMethod("getDocumentData.()[B", this, null);
			return (byte[])JNIEnv.GetArray(result.Handle, JniHandleOwnership.TransferLocalRef, typeof(byte));
		}
	}
}
