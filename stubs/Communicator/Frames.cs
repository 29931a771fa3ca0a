// Stand-in for the company's server (the "Communicator" the DordeZo app syncs with): the wire.
// Strings and files travel the same way: a 4-byte length (little endian), then the bytes (UTF-8 for strings).
using System;
using System.IO;
using System.Text;

namespace Communicator
{
	public class Frames
	{
		readonly Stream stream;

		public Frames(Stream stream)
		{
			this.stream = stream;
		}

		// null when the app closed the connection
		public byte[] Read()
		{
			var head = ReadBytes(4);
			if (head == null)
				return null;
			return ReadBytes(BitConverter.ToInt32(head, 0)) ?? throw new EndOfStreamException();
		}

		public string ReadString()
		{
			var bytes = Read();
			return bytes == null ? null : Encoding.UTF8.GetString(bytes);
		}

		public void Write(byte[] bytes)
		{
			stream.Write(BitConverter.GetBytes(bytes.Length), 0, 4);
			stream.Write(bytes, 0, bytes.Length);
			stream.Flush();
		}

		public void Write(string text)
		{
			Write(Encoding.UTF8.GetBytes(text));
		}

		byte[] ReadBytes(int count)
		{
			var bytes = new byte[count];
			int read = 0;
			while (read < count)
			{
				int n = stream.Read(bytes, read, count - read);
				if (n == 0)
					return null;
				read += n;
			}
			return bytes;
		}
	}
}
