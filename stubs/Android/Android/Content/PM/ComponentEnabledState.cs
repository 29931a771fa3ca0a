// Stand-in for Android.Content.PM.ComponentEnabledState (Mono.Android): whether a component is enabled.
using System;

namespace Android.Content.PM
{
	public enum ComponentEnabledState
	{
		Default = 0,
		Enabled = 1,
		Disabled = 2
	}
}
