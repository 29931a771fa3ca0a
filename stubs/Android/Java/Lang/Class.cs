// Stand-in for Java.Lang.Class (Mono.Android): the class of an object, looked into with .NET reflection.
using System;
using System.Reflection;

namespace Java.Lang
{
	public sealed class Class : Object
	{
		const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

		readonly Type type;

		// made by Java.Lang.Object.Class
		internal Class(Type type)
		{
			this.type = type;
		}

		public Java.Lang.Reflect.Method GetMethod(string name, params Class[] parameterTypes)
		{
			// Also finds non-public methods, unlike Java's getMethod, which finds public ones
			// only.
			var method = type.GetMethod(name, All, null, Array.ConvertAll(parameterTypes ?? new Class[0], x => x.type), null);
			if (method == null)
				throw new NoSuchMethodException(name);
			return new Java.Lang.Reflect.Method(method);
		}

		public Java.Lang.Reflect.Field GetDeclaredField(string name)
		{
			var field = type.GetField(name, All | BindingFlags.DeclaredOnly);
			if (field == null)
				throw new NoSuchFieldException(name);
			return new Java.Lang.Reflect.Field(field);
		}

		public override string ToString()
		{
			return "class " + type.FullName;
		}
	}
}
