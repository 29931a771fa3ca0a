// Stand-in for Java.Lang.Reflect.Method (Mono.Android): a method found by Class.GetMethod, called with .NET reflection.
using System;
using System.Reflection;

namespace Java.Lang.Reflect
{
	public sealed class Method : Java.Lang.Object
	{
		readonly MethodInfo method;

		internal Method(MethodInfo method)
		{
			this.method = method;
		}

		public Java.Lang.Object Invoke(Java.Lang.Object receiver, params Java.Lang.Object[] args)
		{
			var values = Array.ConvertAll(args ?? new Java.Lang.Object[0], Java.Lang.Object.Unbox);
			return Java.Lang.Object.Box(method.Invoke(receiver, values));
		}
	}
}
