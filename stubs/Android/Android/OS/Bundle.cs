// Stand-in for Android.OS.Bundle (Mono.Android): a map of named values (an Intent's extras, a saved state).
using System;
using System.Collections.Generic;

namespace Android.OS
{
	public sealed class Bundle : Java.Lang.Object
	{
		internal readonly Dictionary<string, object> Values = new Dictionary<string, object>();

		public Bundle()
		{
		}

		public Java.Lang.Object Get(string key)
		{
			object value;
			return Values.TryGetValue(key, out value) ? Java.Lang.Object.Box(value) : null;
		}

		public int GetInt(string key)
		{
			object value;
			return Values.TryGetValue(key, out value) && value is int i ? i : 0;
		}

		public void PutInt(string key, int value)
		{
			Values[key] = value;
		}
	}
}
