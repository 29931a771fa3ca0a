// Stand-in for Android.Runtime.XAPeerMembers: the JniPeerMembers that Xamarin.Android bindings create.
using System;
using Java.Interop;

namespace Android.Runtime
{
	public class XAPeerMembers : JniPeerMembers
	{
		public XAPeerMembers(string jniPeerTypeName, Type managedPeerType)
			: base(jniPeerTypeName, managedPeerType)
		{
		}
	}
}
