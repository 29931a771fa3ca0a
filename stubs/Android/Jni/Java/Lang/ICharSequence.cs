// Stand-in for Java.Lang.ICharSequence (java.lang.CharSequence): text handed to Java; Java reads it with ToString().
using Android.Runtime;

namespace Java.Lang
{
	[Register("java/lang/CharSequence", DoNotGenerateAcw = true)]
	public interface ICharSequence
	{
	}
}
