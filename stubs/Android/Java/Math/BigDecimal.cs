// Stand-in for Java.Math.BigDecimal (Mono.Android): the app only names its namespace or the type itself, with no member.
using System;

namespace Java.Math
{
	public class BigDecimal : Java.Lang.Object
	{
	}
}
