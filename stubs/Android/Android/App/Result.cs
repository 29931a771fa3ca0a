// Stand-in for Android.App.Result (Mono.Android): an activity's result code.
using System;

namespace Android.App
{
	public enum Result
	{
		Canceled = 0,
		Ok = -1
	}
}
