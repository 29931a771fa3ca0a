// Stand-in for Java.Sql.Timestamp (Mono.Android): the app only names its namespace or the type itself, with no member.
using System;

namespace Java.Sql
{
	public class Timestamp : Java.Util.Date
	{
	}
}
