// Stand-in for Android.Runtime.GeneratedEnumAttribute (Mono.Android): marks enum parameters of bound methods.
using System;

namespace Android.Runtime
{
	[AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
	public class GeneratedEnumAttribute : Attribute
	{
	}
}
