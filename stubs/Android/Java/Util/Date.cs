// Stand-in for Java.Util.Date (Mono.Android): the app only names its namespace; the base of Java.Sql.Timestamp.
using System;

namespace Java.Util
{
	public class Date : Java.Lang.Object
	{
	}
}
