// Stand-in for Java.Lang.String (java.lang.String): a .NET string as a Java object and an ICharSequence;
// handed to Java as itself (CharSequence.ToLocalJniHandle).
using Android.Runtime;

namespace Java.Lang
{
	[Register("java/lang/String", DoNotGenerateAcw = true)]
	public sealed class String : Object, ICharSequence
	{
		readonly string value;

		public String(string value)
		{
			this.value = value;
		}

		public override string ToString()
		{
			return value;
		}
	}
}
