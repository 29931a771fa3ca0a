// Stand-in for Java.IO.FileOutputStream (Mono.Android): writes a file of this machine.
using System;
using System.IO;

namespace Java.IO
{
	/// <summary>
	/// A file that can't be opened throws .NET exceptions here, not Java's FileNotFoundException.
	/// </summary>
	public class FileOutputStream : OutputStream
	{
		readonly FileStream stream;

		public FileOutputStream(File file)
		{
			stream = new FileStream(file.AbsolutePath, FileMode.Create, FileAccess.Write);
		}

		public void Write(byte[] buffer, int byteOffset, int byteCount)
		{
			stream.Write(buffer, byteOffset, byteCount);
		}

		public void Close()
		{
			stream.Dispose();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
				stream.Dispose();
			base.Dispose(disposing);
		}
	}
}
