// Stand-in for Java.Util.Logging.Logger (Mono.Android): the app only names its namespace or the type itself, with no member.
using System;

namespace Java.Util.Logging
{
	public class Logger : Java.Lang.Object
	{
	}
}
