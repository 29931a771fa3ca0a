// Stand-in for Android.Util.IAttributeSet (Mono.Android): the XML attributes a view is inflated with.
using System;

namespace Android.Util
{
	public interface IAttributeSet
	{
	}
}
