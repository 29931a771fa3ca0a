// Stand-in for Android.Content.ComponentName (Mono.Android): the package and class of an activity.
using System;

namespace Android.Content
{
	public sealed class ComponentName : Java.Lang.Object
	{
		public ComponentName(string pkg, string cls)
		{
			ClassName = cls;
		}

		public ComponentName(Context pkg, string cls) : this(pkg.PackageName, cls)
		{
		}

		internal string ClassName { get; private set; }
	}
}
