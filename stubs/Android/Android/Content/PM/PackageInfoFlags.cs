// Stand-in for Android.Content.PM.PackageInfoFlags (Mono.Android): what PackageManager queries return.
using System;

namespace Android.Content.PM
{
	[Flags]
	public enum PackageInfoFlags
	{
		MetaData = 128,
		MatchDefaultOnly = 65536
	}
}
