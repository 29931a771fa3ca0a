// Stand-in for Java.Lang.Object (Mono.Android): the base of every Java peer, here a plain object.
// A .NET value boxed into an Object (Tag = position, extras read back with Get) keeps that value.
using System;
using System.Globalization;

namespace Java.Lang
{
	public partial class Object : IDisposable
	{
		object boxed;

		public Object()
		{
		}

		internal static Object Box(object value)
		{
			if (value == null || value is Object)
				return (Object)value;
			if (value is string s)
				return new String(s);
			return new Object { boxed = value };
		}

		internal static object Unbox(Object value)
		{
			if (value == null)
				return null;
			if (value is String)
				return value.ToString();
			return value.boxed ?? value;
		}

		public override string ToString()
		{
			if (boxed is bool b)
				return b ? "true" : "false";
			if (boxed != null)
				return Convert.ToString(boxed, CultureInfo.InvariantCulture);
			return base.ToString();
		}

		public override bool Equals(object obj)
		{
			if (boxed != null && obj is Object other)
				return boxed.Equals(other.boxed);
			return base.Equals(obj);
		}

		public override int GetHashCode()
		{
			return boxed != null ? boxed.GetHashCode() : base.GetHashCode();
		}

		// the object's class, to look into with reflection
		public Class Class
		{
			get { return new Class(GetType()); }
		}

		public void Dispose()
		{
			Dispose(true);
		}

		protected virtual void Dispose(bool disposing)
		{
		}

		public static implicit operator Object(string value)
		{
			return Box(value);
		}

		public static implicit operator Object(int value)
		{
			return Box(value);
		}

		public static implicit operator Object(long value)
		{
			return Box(value);
		}

		public static explicit operator long(Object value)
		{
			return Convert.ToInt64(Unbox(value), CultureInfo.InvariantCulture);
		}

		public static explicit operator int(Object value)
		{
			return Convert.ToInt32(Unbox(value), CultureInfo.InvariantCulture);
		}
	}
}
