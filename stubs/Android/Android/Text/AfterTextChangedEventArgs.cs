// Stand-in for Android.Text.AfterTextChangedEventArgs (Mono.Android): what TextView.AfterTextChanged tells.
using System;

namespace Android.Text
{
	public class AfterTextChangedEventArgs : EventArgs
	{
		public AfterTextChangedEventArgs(IEditable editable)
		{
			Editable = editable;
		}

		public IEditable Editable { get; private set; }
	}
}
