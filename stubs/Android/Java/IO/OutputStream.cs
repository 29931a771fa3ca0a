// Stand-in for Java.IO.OutputStream (Mono.Android), written from the app's calls.
using System;

namespace Java.IO
{
	public abstract class OutputStream : Java.Lang.Object
	{
	}
}
