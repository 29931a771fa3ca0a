// Stand-in for Honeywell's Java class honeywell.connection.ConnectionBase (Java SDK): the public open, write, read
// and close of a connection, each done by what the subclass implements. Members keep their Java names.
using Java.Interop;

namespace honeywell.connection
{
	[JniTypeSignature("honeywell/connection/ConnectionBase")]
	public abstract class ConnectionBase
	{
		public bool open()
		{
			return innerOpen();
		}

		public void write(byte[] buffer)
		{
			innerWrite(buffer);
		}

		public int read(byte[] buffer)
		{
			return innerRead(buffer);
		}

		public void close()
		{
			close(false);
		}

		protected abstract bool getHasData();

		protected abstract void close(bool isInternalCall);

		protected abstract string configCompact();

		protected abstract string configDetail();

		protected abstract string configSummary();

		protected abstract bool innerListen();

		protected abstract bool innerOpen();

		protected abstract int innerRead(byte[] buffer);

		protected abstract void innerWrite(byte[] buffer);
	}
}
