// Stand-in for Org.Json.JSONObject (Mono.Android): the app only names its namespace or the type itself, with no member.
using System;

namespace Org.Json
{
	public class JSONObject : Java.Lang.Object
	{
	}
}
