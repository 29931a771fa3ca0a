// Stand-in for Android.Content.PM.Permission (Mono.Android): whether a permission is granted.
using System;

namespace Android.Content.PM
{
	public enum Permission
	{
		Granted = 0
	}
}
