// Stand-in for Java.Interop's JniTypeSignatureAttribute: marks a class that plays a Java class in the stand-in,
// under its JNI name (e.g. "honeywell/printer/Document"); JniType finds these classes by it.
using System;

namespace Java.Interop
{
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
	public sealed class JniTypeSignatureAttribute : Attribute
	{
		public JniTypeSignatureAttribute(string simpleReference)
		{
			SimpleReference = simpleReference;
		}

		public string SimpleReference { get; }
	}
}
