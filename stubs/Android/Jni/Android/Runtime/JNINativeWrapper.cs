// Stand-in for Android.Runtime.JNINativeWrapper: wraps the callbacks Java calls back into; here they are used as they are.
using System;

namespace Android.Runtime
{
	public static class JNINativeWrapper
	{
		public static Delegate CreateDelegate(Delegate dlg)
		{
			return dlg;
		}
	}
}
