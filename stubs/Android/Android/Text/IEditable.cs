// Stand-in for Android.Text.IEditable (Mono.Android): the text of an EditText.
using System;

namespace Android.Text
{
	public interface IEditable
	{
		int Length();

		char CharAt(int index);
	}
}
