// Stand-in for Java.Lang.NoSuchMethodException (Mono.Android): thrown by Class.GetMethod.
using System;

namespace Java.Lang
{
	public class NoSuchMethodException : System.Exception
	{
		public NoSuchMethodException(string message) : base(message)
		{
		}
	}
}
