// Stand-in for Java.Security.MessageDigest (Mono.Android): the app only names its namespace or the type itself, with no member.
using System;

namespace Java.Security
{
	public abstract class MessageDigest : Java.Lang.Object
	{
	}
}
