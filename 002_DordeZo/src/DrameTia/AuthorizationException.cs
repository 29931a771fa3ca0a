using System;

namespace DrameTia
{
	// the server refused the device's auth string
	public class AuthorizationException : Exception
	{
		public AuthorizationException(string message) : base(message)
		{
		}
	}
}
