// Stand-in for Android.Content.ContextWrapper (Mono.Android): a context that starts activities through the host.
using System;
using Android.App;

namespace Android.Content
{
	public class ContextWrapper : Context
	{
		public override void StartActivity(Intent intent)
		{
			Host.Post(() => ActivityStack.Launch(intent, null, -1));
		}

		// themes change nothing on the device
		public virtual void SetTheme(int resid)
		{
		}
	}
}
