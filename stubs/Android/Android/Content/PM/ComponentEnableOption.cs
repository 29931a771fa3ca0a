// Stand-in for Android.Content.PM.ComponentEnableOption (Mono.Android): options of SetComponentEnabledSetting.
using System;

namespace Android.Content.PM
{
	[Flags]
	public enum ComponentEnableOption
	{
		DontKillApp = 1
	}
}
