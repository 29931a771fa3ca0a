// Stand-in for Java.Lang.Character (java.lang.Character): a boxed char, its own Java object.
using Android.Runtime;

namespace Java.Lang
{
	[Register("java/lang/Character", DoNotGenerateAcw = true)]
	public sealed class Character : Object
	{
		readonly char value;

		public Character(char value)
		{
			this.value = value;
			SetHandle(JNIEnv.NewHandle(this), JniHandleOwnership.TransferLocalRef);
		}

		public char CharValue()
		{
			return value;
		}

		public override string ToString()
		{
			return value.ToString();
		}
	}
}
