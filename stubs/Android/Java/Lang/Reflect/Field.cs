// Stand-in for Java.Lang.Reflect.Field (Mono.Android): a field found by Class.GetDeclaredField, read with .NET reflection.
using System;
using System.Reflection;

namespace Java.Lang.Reflect
{
	public sealed class Field : Java.Lang.Object
	{
		readonly FieldInfo field;

		internal Field(FieldInfo field)
		{
			this.field = field;
		}

		public bool Accessible { get; set; }

		public Java.Lang.Object Get(Java.Lang.Object obj)
		{
			return Java.Lang.Object.Box(field.GetValue(obj));
		}
	}
}
