// Stand-in for Android.Runtime.AndroidEnvironment (Mono.Android): tells the app of exceptions it did not catch on the UI thread (the host raises it).
using System;

namespace Android.Runtime
{
	public static class AndroidEnvironment
	{
		public static event EventHandler<RaiseThrowableEventArgs> UnhandledExceptionRaiser;

		internal static void Raise(Exception e)
		{
			var handler = UnhandledExceptionRaiser;
			if (handler != null)
				handler(null, new RaiseThrowableEventArgs(e));
		}
	}
}
