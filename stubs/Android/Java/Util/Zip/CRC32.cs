// Stand-in for Java.Util.Zip.CRC32 (Mono.Android): the app only names its namespace or the type itself, with no member.
using System;

namespace Java.Util.Zip
{
	public class CRC32 : Java.Lang.Object
	{
	}
}
