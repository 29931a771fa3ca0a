// Stand-in for Android.Content.PM.ResolveInfo (Mono.Android): an activity that answers an Intent.
using System;

namespace Android.Content.PM
{
	public class ResolveInfo : Java.Lang.Object
	{
	}
}
