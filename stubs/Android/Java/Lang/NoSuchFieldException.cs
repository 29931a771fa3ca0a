// Stand-in for Java.Lang.NoSuchFieldException (Mono.Android): thrown by Class.GetDeclaredField.
using System;

namespace Java.Lang
{
	public class NoSuchFieldException : System.Exception
	{
		public NoSuchFieldException(string message) : base(message)
		{
		}
	}
}
