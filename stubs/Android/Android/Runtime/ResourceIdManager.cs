// Stand-in for Android.Runtime.ResourceIdManager (Mono.Android): updates resource ids at start (they are fixed here).
using System;

namespace Android.Runtime
{
	public static class ResourceIdManager
	{
		public static void UpdateIdValues()
		{
		}
	}
}
