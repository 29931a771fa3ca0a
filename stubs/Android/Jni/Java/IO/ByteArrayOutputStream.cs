// Stand-in for Java.IO.ByteArrayOutputStream (java.io.ByteArrayOutputStream): bytes written to memory, its own Java object.
using System.IO;
using Android.Runtime;

namespace Java.IO
{
	/// <summary>
	/// Its JNI handle maps to this .NET object itself, not to a Java-side stream.
	/// </summary>
	[Register("java/io/ByteArrayOutputStream", DoNotGenerateAcw = true)]
	public class ByteArrayOutputStream : Java.Lang.Object
	{
		readonly MemoryStream buffer = new MemoryStream();

		public ByteArrayOutputStream()
		{
			SetHandle(JNIEnv.NewHandle(this), JniHandleOwnership.TransferLocalRef);
		}

		public void Write(byte[] bytes)
		{
			buffer.Write(bytes, 0, bytes.Length);
		}

		public void Write(int oneByte)
		{
			buffer.WriteByte((byte)oneByte);
		}

		public void Reset()
		{
			buffer.SetLength(0);
		}

		public byte[] ToByteArray()
		{
			return buffer.ToArray();
		}
	}
}
