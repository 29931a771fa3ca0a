// Stand-in for Android.Runtime.RaiseThrowableEventArgs (Mono.Android): an exception the app did not catch on the UI thread.
using System;

namespace Android.Runtime
{
	public class RaiseThrowableEventArgs : EventArgs
	{
		public RaiseThrowableEventArgs(Exception e)
		{
			Exception = e;
		}

		public Exception Exception { get; private set; }

	}
}
